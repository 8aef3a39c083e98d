/*
 * Outputs the name and full path of the active document's current layer. It does not override the
 * event filter, so every event the hub forwards to it triggers a recompute.
 */
using System;
using Grasshopper.Kernel;
using Pancake.GH.Params;
using Rhino;
using Rhino.Commands;
using Pancake.Attributes;
using Pancake.Dataset;
using Pancake.Utility;
using Grasshopper.Kernel.Parameters;
using System.Drawing;

namespace Pancake.Component.EventComponent
{
    [ComponentCategory("logic",0)]
    public class pcCurrentLayer : pcEventComponent
    {
        public override string LocalizedName => Strings.CurrentLayer;
        public override string LocalizedDescription => Strings.RetrieveTheNameAndFullpathOfTheCurrentLayer;
        public override Guid ComponentGuid => new Guid("{EF8A8E3F-1472-4E57-8143-BCCCDFC8D1B4}");
        protected override void RegisterInputs()
        {
        }

        protected override void RegisterOutputs()
        {
            AddParam<Param_String>("layername", GH_ParamAccess.item);
            AddParam<Param_String>("layerfullpath", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Null-conditional access sends a missing document, layer table or current layer to
            // the warning branch.
            var clayer = RhinoDocServer.ActiveDoc?.Layers?.CurrentLayer;
            if (clayer == null)
            {
                // No data is set here, so both outputs stay empty for this solution, unlike
                // pcCurrentDoc which writes empty strings.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.CurrentLayerDoesnTExist);
                return;
            }

            DA.SetData(0, clayer.Name);
            DA.SetData(1, clayer.FullPath);
        }

        protected override System.Drawing.Bitmap Icon => ComponentIcon.WhichLayer;
    }
}
