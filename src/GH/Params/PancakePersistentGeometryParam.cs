/*
 * Base for geometry parameters whose name, description, exposure and icon come from a localisation
 * helper rather than the empty instance description passed to Grasshopper. Each object counts as
 * created in the ribbon until AddedToDocument runs. That flag selects how the light-mode icon is
 * translated and drives IsInDocument.
 */
using System. Drawing;
using System. Drawing.Drawing2D;
using System. Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel. Types;
using Grasshopper.Kernel.Attributes;
using Pancake.Interfaces;
using Pancake.UI;
using Pancake.Utility;

namespace Pancake.GH.Params
{

	public abstract class PancakePersistentGeometryParam<T> : GH_PersistentGeometryParam<T>, IPancakeDocObject where T : class, IGH_GeometricGoo
	{
		public abstract string LocalizedName { get; }
		public abstract string LocalizedDescription { get; }

		public PancakePersistentGeometryParam() : base(new GH_InstanceDescription(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty))
		{
			// Built after the base constructor from this object. Exposure and the Helper property
			// delegate to it.
			localizedDocObjectHelper = LocalizedDocObjectHelper.CreateFrom(this);
		}

		public virtual string LocalizedNickname => GetType().Name;
		public string? LastSaveLocalization => GetValue(SettingLastSaveLocal, (string?) null);
		public virtual bool Obsecure => false;
		public override GH_Exposure Exposure => localizedDocObjectHelper.Exposure;
		ILocalizedDocObjectHelper IPancakeDocObject.Helper => localizedDocObjectHelper;

		void IPancakeDocObject.SaveCurrentLangIfNot()
		{
			// Records the current language only when none is stored yet, so the first saved
			// localisation is kept.
			if (string.IsNullOrEmpty(LastSaveLocalization))
				SetValue(SettingLastSaveLocal, GlobalizationResolver.CurrentLanguageTraits);
		}

		protected virtual Bitmap? LightModeIcon => null;

		protected sealed override Bitmap Icon
			=> DocObjectIconUtility.TranslateLightModeIcon(this, LightModeIcon, _isCreatedInRibbonTab);

		public override void AddedToDocument(GH_Document document)
		{
			// Cleared before the base call, so from here on IsInDocument is true.
			_isCreatedInRibbonTab = false;
			base.AddedToDocument(document);
		}

		public bool IsInDocument => !_isCreatedInRibbonTab;
		public virtual bool IsBetaOnly => false;
		
		bool _isCreatedInRibbonTab = true;
		const string SettingLastSaveLocal = "LastSaveLocalization";
		readonly ILocalizedDocObjectHelper localizedDocObjectHelper;
	}
}
