/*
 * Imports a file by scripting Rhino's _-Import command with the path and an optional option
 * string, or, when running headless, through WIPHelper.ImportToDoc. The base import class calls
 * PreCheckBeforeSolveInstance and then InvokeImport, with layer filtering, layer output and
 * attribute output all enabled. A static flag rejects new solves while any instance waits for an
 * import to finish.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.Commands;
using Grasshopper.Kernel.Parameters;
using Pancake.Attributes;
using Pancake.Utility;
using Pancake.Helper;
using System.Drawing;

namespace Pancake.Component
{
  [ComponentCategory("input", 0)]
  [Beta]
  public class pcImportFrom : pcNativeImport
  {
    #region OVERRIDes

    const string _mruDisplayString = "PancakeImportFrom";
    public override string LocalizedName
    {
      get { return Strings.ImportFrom; }
    }

    public override string LocalizedDescription
    {
      get { return Strings.ImportGeometriesFromARhinoSupportedFormatThisComponentRelysOnRhinoSImportCommand
; }
    }

    public override string FormatName
    {
      get { return "*"; }
    }

    public override System.Guid ComponentGuid
    {
      get { return new System.Guid("{E3949B20-209D-4266-9576-D09C2B3B9CB8}"); }
    }

    protected override string GetFilterString()
    {
      return Param_FilePath.AllFilesFilter;
    }

    protected override bool IsLayerFilterSupported()
    {
      return true;
    }

    protected override bool IsLayerOutputSupported()
    {
      return true;
    }

    protected override bool IsAttributesOutputSupported()
    {
      return true;
    }

    protected override Bitmap LightModeIcon
    {
      get { return ComponentIcon.Import; }
    }

    protected override bool IsHeadlessDocSupported
    {
      get { return true; }
    }

    /// <summary>
    /// Static, so it is shared by every pcImportFrom instance; while one waits in InvokeImport, the
    /// others return false silently from PreCheckBeforeSolveInstance.
    /// </summary>
    private static readonly AtomicBool Running = new AtomicBool(false);

    private int inpIndOpt;

    protected override void RegisterAdditionalInputParams()
    {
      inpIndOpt = AddParam("option8", "", GH_ParamAccess.item);
    }

    protected override bool InvokeImport(string file, RhinoDoc doc, Rhino.FileIO.FileReadOptions options, IGH_DataAccess DA)
    {
      string opt = "";
      DA.GetData(inpIndOpt, ref opt);

      if (IsHeadlessMode)
      {
        // Options cannot be passed in headless mode; an error is shown, but the import still runs
        // without them.
        if(opt.Length != 0)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.ExperimentalModeDoesnTSupportImportOptions);
        }
        return Helper.WIPHelper.ImportToDoc(doc, file);
      }

      // The path is wrapped in double quotes in the script, so a quote inside it would end the
      // path early; such paths are rejected.
      if (file != null && file.IndexOf('"') >= 0)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.InvalidCharactersInTheFilepath);
        return false;
      }

      string cmd = "_-Import \"" + file + "\" " + opt + " _EnterEnd _EnterEnd";

      // The script waits for Rhino to finish, then always returns true, so a failed import inside
      // Rhino is not reported here.
      Running.Value = true;
      RhinoApp.RunScript(cmd, _mruDisplayString, true);
      while (Rhino.Commands.Command.InScriptRunnerCommand())
        RhinoApp.Wait();
      Running.Value = false;

      return true;
    }

    protected override bool PreCheckBeforeSolveInstance(IGH_DataAccess DA)
    {
      if (Running.Value)
      {
        return false;
      }
      return base.PreCheckBeforeSolveInstance(DA);
    }

    #endregion
  }
}
