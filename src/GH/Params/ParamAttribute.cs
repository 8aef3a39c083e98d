/*
 * Parameter for Rhino object attributes that wraps incoming ObjectAttributes in a GhObjAttr bound
 * to the active UI document.
 */
using System;
using System.Drawing;
using Pancake.GH.Attribute;
using Pancake.UI;
using Pancake.Utility;
using Rhino.DocObjects;
using GH_Exposure = Grasshopper.Kernel.GH_Exposure;
using GH_ParameterSide = Grasshopper.Kernel.GH_ParameterSide;

namespace Pancake.GH.Params
{
	public class ParamAttribute : PancakeParam<GhObjAttr>
	{
		protected override Bitmap? LightModeIcon => ComponentIcon.ParamAttr;
		public override string LocalizedNickname => "ObjAttr";
		public override string LocalizedName => "Attribute";
		public override string LocalizedDescription => "Represents attributes that can be applied to Rhino geometry";
		public override Guid ComponentGuid => new Guid("{684DA57F-94D5-4649-B063-CBF060A4FAB3}");
		
		protected override GhObjAttr PreferredCast(object? data)
		{
			// Accepts attributes given directly or reachable through a cast. Anything else yields
			// null.
			var objAtt = GooHelper.GetOrCastToInstance<ObjectAttributes>(data);
			return (objAtt is not null) ? new GhObjAttr(RhinoDocServer.ActiveUiDoc, objAtt) : null!;
		}

		/// <summary>
		/// Default values are blank GhObjAttr instances.
		/// </summary>
		protected override GhObjAttr InstantiateT() => new GhObjAttr();
	}
}
