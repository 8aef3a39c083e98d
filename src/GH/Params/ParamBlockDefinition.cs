/*
 * Parameter for block definitions, listed in the geometry category. Instance inputs, wrapped or
 * raw, are reduced to their definition, and strings are resolved through the current UI document.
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
	[ComponentCategory("geometry", 0)]
	public sealed class ParamBlockDefinition : PancakeParam<BlockDefinitionGoo>
	{
		public override string LocalizedName => "Block Definition";
		public override string LocalizedDescription => "Represents a block definition.";
		public override string LocalizedNickname => "BlkDef";
		public override Guid ComponentGuid => new Guid("{D1ADC99D-EA27-4845-85E4-938C2AFAC576}");
		protected override Bitmap? LightModeIcon => ComponentIcon.BlkDef;

		protected override BlockDefinitionGoo PreferredCast(object? data)
		{
			// Every accepted input is converted with AsGoo, and unrecognised data yields null.
			return data switch
			{
				BlockDefinition blkDef => blkDef.AsGoo(),
				BlockInstanceGoo inst => inst.Value.Definition.AsGoo(),
				BlockInstance inst => inst.Definition.AsGoo(),
				GH_String str => BlockDefinitionInDoc.FromCurrentUiDoc(str.Value).AsGoo(),
				string str => BlockDefinitionInDoc.FromCurrentUiDoc(str).AsGoo(),
				_ => null
			};
		}
	}
}
