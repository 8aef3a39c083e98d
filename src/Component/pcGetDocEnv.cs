/*
 * Outputs a serialized snapshot of the active Rhino document's settings as one string. Each solve
 * builds a CallingDocumentConfiguration from the active UI document, serializes it with
 * SimpleSerializer and sets it on the single output. The optional refresh input is never read;
 * giving it a new value only makes Grasshopper solve again.
 */
using System;
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render.Fields;
using Rhino.UI;
using Rhino.UI.Gumball;

using Pancake.Utility;
using Pancake.Utility.SimpleJsonSerializer;

using Pancake.Attributes;
using Pancake.Dataset;

namespace Pancake.Component {
  [ComponentCategory("output", 0)]
  public class pcGetDocEnv : PancakeComponent {

    public override string LocalizedName { get; } = "Get Document Environment";

    public override string LocalizedDescription { get; } = "Gather information about the current document so that it can be used elsewhere.";

    /// <summary>
    /// Grasshopper identifies saved instances by this GUID, so changing it orphans existing
    /// definitions.
    /// </summary>
    public override Guid ComponentGuid => Guid.Parse("{CCCD5809-C42A-46D1-878E-5486A270993F}");

    protected override void RegisterInputs() {
      this.AddParam("refresh", GH_ParamAccess.item);
      this.LastAddedParameter.Optional = true;
    }

    protected override void RegisterOutputs() {
      AddParam<Param_String>("docenv", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA) {
      var doc = Utility.RhinoDocServer.ActiveUiDoc;
      // With no UI document, the output stays unset and only the error is shown.
      if (doc == null) {
        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Cannot gather information under headless mode.");
        return;
      }

      var obj = CallingDocumentConfiguration.CreateFrom(doc);

      var packed = SimpleSerializer.Serialize(obj);

      // Index 0 is the docenv output, the only one registered.
      DA.SetData(0, packed);

    }

    protected override System.Drawing.Bitmap LightModeIcon => ComponentIcon.GetDocEnv;

  }
}
