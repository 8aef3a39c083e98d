/*
 * Serves as the generic base for Pancake's persistent parameters. The base class receives an empty
 * description, while names, exposure and icon come from the abstract members and a localization
 * helper built from this instance. The helper is reached through the interface. The language in
 * use is recorded the first time SaveCurrentLangIfNot runs, and the icon depends on whether the
 * object has been added to a document.
 */
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Pancake.Interfaces;
using Pancake.Utility;

namespace Pancake.GH.Params
{
    /// <summary>
    /// Base for localized non-geometry parameters, the counterpart of
    /// <see cref="PancakePersistentGeometryParam{T}"/>. Values are never prompted for.
    /// </summary>
    public abstract class PancakeParam<T> : GH_PersistentParam<T>, IPancakeDocObject where T : class, IGH_Goo
    {
        public abstract string LocalizedName { get; }
        public abstract string LocalizedDescription { get; }

        /// <summary>
        /// All five description strings are empty here, and the localized members supply the
        /// visible text.
        /// </summary>
        protected PancakeParam() : base(new GH_InstanceDescription(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty))
        {
            _localizedDocObjectHelper = LocalizedDocObjectHelper.CreateFrom(this);
        }

        public virtual string LocalizedNickname => GetType().Name;
        /// <summary>
        /// Stays null until SaveCurrentLangIfNot has stored a language.
        /// </summary>
        public string LastSaveLocalization => GetValue(SettingLastSaveLocal, (string)null);
        public virtual bool Obsecure => false;
        public override GH_Exposure Exposure => _localizedDocObjectHelper.Exposure;
        ILocalizedDocObjectHelper IPancakeDocObject.Helper => _localizedDocObjectHelper;

        void IPancakeDocObject.SaveCurrentLangIfNot()
        {
            // Only the first call stores a language; later calls keep that value even if the
            // language changes.
            if (string.IsNullOrEmpty(LastSaveLocalization))
                SetValue(SettingLastSaveLocal, GlobalizationResolver.CurrentLanguageTraits);
        }

        protected virtual Bitmap LightModeIcon => null;

        protected sealed override Bitmap Icon
            => DocObjectIconUtility.TranslateLightModeIcon(this, LightModeIcon, _isCreatedInRibbonTab);

        public override void AddedToDocument(GH_Document document)
        {
            // The flag starts true and turns false once the object joins a document, which changes
            // what the icon translation receives.
            _isCreatedInRibbonTab = false;
            base.AddedToDocument(document);
        }

        /// <summary>
        /// Both prompts cancel, so values can only come from wires or stored data.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;

        bool _isCreatedInRibbonTab = true;
        const string SettingLastSaveLocal = "LastSaveLocalization";
        readonly ILocalizedDocObjectHelper _localizedDocObjectHelper;
    }
}
