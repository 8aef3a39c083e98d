/*
 * Hidden parameter that holds either block instances or block definitions as plain goo. Existing
 * wrappers pass through unchanged, and raw instances and definitions are wrapped. Strings, bare or
 * wrapped, are resolved as definitions through the current UI document. Any other input gives
 * null.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel.Types;
using Pancake.Attributes;
using Pancake.Block;
using Pancake.UI;
using GH_Exposure = Grasshopper.Kernel.GH_Exposure;
using GH_ParameterSide = Grasshopper.Kernel.GH_ParameterSide;

namespace Pancake.GH.Params
{
	public sealed class ParamBlock : PancakeParam<IGH_Goo>
	{
		protected override Bitmap? LightModeIcon => ComponentIcon.ParamBlock;
		public override string LocalizedName => "Block Instance or Definition";
		public override string LocalizedNickname => "BlkInst/Def";
		public override string LocalizedDescription => "";
		public override GH_Exposure Exposure => GH_Exposure.hidden;

		public override Guid ComponentGuid => new Guid("{B1978CC4-1A8C-4038-95C8-972D43D0CCB1}");
		/// <summary>
		/// The default value is one shared placeholder that is never valid, since IGH_Goo itself
		/// can't be instantiated.
		/// </summary>
		protected override IGH_Goo InstantiateT() => Placeholder.Instance;

		protected override IGH_Goo PreferredCast(object? data)
		{
			return data switch
			{
				BlockInstanceGoo instanceGoo => instanceGoo,
				BlockDefinitionGoo defGoo => defGoo,
				BlockInstance inst => new BlockInstanceGoo {Value = inst},
				BlockDefinition def => new BlockDefinitionGoo {Value = def},
				GH_String strGoo => BlockDefinitionInDoc.FromCurrentUiDoc(strGoo.Value).AsGoo(),
				string str => BlockDefinitionInDoc.FromCurrentUiDoc(str).AsGoo(),
				_ => null
			};
		}

		/// <summary>
		/// Singleton goo that is never valid, refuses every cast in both directions and duplicates
		/// to itself.
		/// </summary>
		private class Placeholder : GH_Goo<object>
		{
			public static readonly Placeholder Instance = new Placeholder();
			public override bool IsValid => false;
			public override string TypeName => "Empty Block Goo";
			public override string TypeDescription => "Empty Block Goo";
			public override bool CastFrom(object source) => false;
			public override bool CastTo<Q>(ref Q target) => false;
			public override IGH_Goo Duplicate() => this;
			public override string ToString() => TypeName;
		}
	}
}
