/*
 * Exports geometry through Rhino's own scripted _-Export command, so the output format follows the
 * file extension. PreCheckBeforeSolveInstance builds the command from the path, the options and
 * the pre-options and publishes it on an output, and InvokeExport runs it after the base class has
 * put the objects into the document. Normally the component waits for the command and then checks
 * that the file exists. In compatible mode it starts the command without waiting, adds _Delete to
 * it, and skips its own success check and object removal. A static flag rejects new solves while
 * any instance of this class waits on a command.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Commands;
using Rhino;
using Rhino.DocObjects;
using Pancake.Attributes;
using Pancake.Utility;
using Pancake.Utility.AttributeInterop;
using Pancake.Helper;
using System.Windows.Forms;
using Grasshopper.Kernel.Parameters;
using GH_IO.Serialization;
using System.IO;
using System.Runtime.InteropServices;
using static Pancake.Helper.FileFormatResolver;

namespace Pancake.Component
{
  [ComponentCategory("output", 0)]
  public class pcExportAs : pcNativeExport
  {
    public pcExportAs()
    {
    }

    #region OVERRIDES
    /// <summary>
    /// Passed as the second argument of RhinoApp.RunScript every time this component runs its
    /// export script.
    /// </summary>
    private const string _mruDisplayString = "PancakeExportAs";
    protected override string FormatName { get { return ""; } }


    public override string LocalizedName
    {
      get
      {
        return Strings.ExportAs;
      }
    }

    public override string LocalizedDescription
    {
      get
      {
        return Strings.ExportAsDesc;
      }
    }

    /// <summary>
    /// Static, so one instance waiting in InvokeExport blocks every pcExportAs instance in
    /// PreCheckBeforeSolveInstance until the command ends.
    /// </summary>
    static readonly AtomicBool Running = new AtomicBool(false);

    /// <summary>
    /// Saved with the document as "CompMode" and toggled from the context menu.
    /// </summary>
    internal bool _compatibleMode = false;
    private int inpIndOpt;
    private int inpIndPreOpt;
    private int outIndCmd;

    protected override void RegisterAdditionalInputParams()
    {
      inpIndOpt = AddParam("options", "", GH_ParamAccess.item);
      inpIndPreOpt = AddParam("pre-options", "", GH_ParamAccess.item);
    }

    protected override bool IsExportLogSupported
    {
      get
      {
        return true;
      }
    }

    protected override bool IsExportOptionSupported
    {
      get
      {
        return true;
      }
    }

    protected override void RegisterAdditionalOutputParams()
    {
      outIndCmd = AddParam<Param_String>("exportcommand");
    }

    protected override bool IsObjectAttributeSupported
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// _calculatedCmd carries the command from PreCheckBeforeSolveInstance to InvokeExport within
    /// the same iteration. _runCount counts iterations in one solution and is reset in
    /// BeforeSolveInstance.
    /// </summary>
    private string _calculatedCmd = "";
    private int _runCount = 0;

    protected override void BeforeSolveInstance()
    {
      base.BeforeSolveInstance();
      _runCount = 0;
    }

    /// <summary>
    /// Runs once per iteration, before any object is added. Returning false cancels only that
    /// iteration.
    /// </summary>
    protected override bool PreCheckBeforeSolveInstance()
    {
      var da = DataAccess;
      if(Running.Value)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.DoNotOperateGrasshopperOrRhinoDuringExportOtherwiseTheProgramMayBeFreezed);
        return false;
      }

      _runCount++;

      // Compatible mode does not wait for the command, so only the first export target of a
      // solution is allowed; every later one warns and stops.
      if (_compatibleMode && _runCount > 1)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.MultipleTargetExportCannotBeUsedInCompatibleMode);
        return false;
      }

      var file = "";
      var opt = "";
      var popt = "";
      da.GetData(inpIndFile, ref file);
      da.GetData(inpIndOpt, ref opt);
      da.GetData(inpIndPreOpt, ref popt);

      // The fisrt extension check
      // rh -> (opt, popt), other->(opt)
      string extstr = null;
      try
      {
        // Path.GetExtension throws ArgumentException on invalid path characters, which is reported
        // here as an error instead of failing the solve.
        extstr = System.IO.Path.GetExtension(file);
      }
      catch(ArgumentException)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.InvalidCharactersInTheFilepath);
        return false;
      }
      // For .3dm files the options go before the path. A lone opt is moved to popt; if both are
      // given, opt is dropped with an error and popt is kept. The extension test ignores case, so
      // ".3DM" behaves the same.
      if (extstr != null && extstr.ToLowerInvariant() == ".3dm")
      {
        // when Rhino -> Set popt to opt, and clear opt
        if (string.IsNullOrEmpty(popt) && !string.IsNullOrEmpty(opt))
        {
          popt = opt;
          opt = "";
        }
        if(!string.IsNullOrEmpty(popt) && !string.IsNullOrEmpty(opt))
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.WhenExportingRhinoFileYouCannotUsePreOptAndOptAtTheSameTime);
          opt = "";
        }
      }


      // Null becomes empty and both strings are trimmed. A non-empty popt gets a trailing space
      // and a non-empty opt gets spaces on both sides. For example, file out.dwg with opt "a b"
      // gives: _-Export "out.dwg" a b  _EnterEnd (with two spaces before _EnterEnd).
      if (string.IsNullOrEmpty(popt)) popt = "";
      if (string.IsNullOrEmpty(opt)) opt = "";
      popt = popt.Trim();
      opt = opt.Trim();

      if (popt != "")
        popt = popt + " ";
      if (opt != "")
        opt = " " + opt + " ";

      _calculatedCmd = "_-Export " + popt + "\"" + file + "\"" + opt + " _EnterEnd";
      da.SetData(outIndCmd, _calculatedCmd);

      // Checked after the command is published, so the exportcommand output is still set when
      // another command blocks the export.
      if (Command.InCommand())
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.AnotherRhinoCommandIsRunningExportAborted);
        return false;
      }
      return base.PreCheckBeforeSolveInstance(); 
    }


    private bool CheckFileExists(string filePath)
    {
      if(!File.Exists(filePath) && !ExistGltfFile(filePath))
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.ExportFailedSeeRhinoCommandHistoryForMoreInformation);
        return false;
      }
      return true;
    }


    /// <summary>
    /// Without a UI, Rhino is never scripted: WIPHelper.Export writes the file and its existence is
    /// then checked.
    /// </summary>
    protected override bool InvokeExport(string filePath, RhinoDoc doc, IGH_DataAccess DA)
    {
      if (RhinoApp.IsRunningHeadless)
      {
        if (!Helper.WIPHelper.Export(doc, filePath))
          return false;
        return CheckFileExists(filePath);
      }
      if (_compatibleMode)
      {
        // Compatible mode appends _Delete to the script, returns at once and always reports
        // success, so no check of the output file follows.
        _calculatedCmd = _calculatedCmd + " _Delete";
        RhinoApp.RunScript(_calculatedCmd, _mruDisplayString, true);
        return true;
      }

      // Running stays true while RhinoApp.Wait pumps messages until the script runner finishes.
      // Success is judged only by whether the file exists afterwards.
      Running.Value = true;
      RhinoApp.RunScript(_calculatedCmd, _mruDisplayString, true);
      while (Command.InScriptRunnerCommand())
        RhinoApp.Wait();
      Running.Value = false;

      return CheckFileExists(filePath);
    }

    /// <summary>
    /// Used when the target ends in .glb but only a .gltf appears. For example, "model.glb" loses
    /// its last character to give "model.gl", then "tf" is added, so "model.gltf" is checked.
    /// </summary>
    private bool ExistGltfFile(string filePath)
    {
      if (!filePath.EndsWith(".glb", StringComparison.OrdinalIgnoreCase))
        return false;
      return File.Exists(filePath.Substring(0, filePath.Length - 1) + "tf");
    }

    /// <summary>
    /// In compatible mode the component does not remove the objects itself; it returns true so the
    /// export still counts as done.
    /// </summary>
    protected override bool DeleteObjectsFromFile(RhinoDoc doc, ICollection<Guid> guidList)
    {
      // In compatible mode, we cannot run Delete command
      if (_compatibleMode)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
          Strings.CompatibleModeIsOnPancakeCannotDetermineIfTheExportIsSuccessfulSeeCommandHistoryForMoreInfoCheckYourOutputFileCarefully);
        return true;
      }
      return base.DeleteObjectsFromFile(doc, guidList);
    }

    /// <summary>
    /// The id check applies only to compatible mode. The layer check below runs only when exporting
    /// into the active Rhino document and a UI document exists; otherwise, or with no attributes,
    /// it passes.
    /// </summary>
    protected override bool PreExportCheck(List<object> geoList, List<DelayedAttribute> objAttrList)
    {
      // Cannot use GUIDs
      if (_compatibleMode)
      {
        if(geoList.Any(t => t is GH_Guid))
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.GuidReferencesCannotBeUsedInCompatibleMode);
          return false;
        }
      }

      // Check if the referenced layer is unavailable
      // Note: This function only valid if exporting to Rhino docs
      var doc = RhinoDocServer.ActiveUiDoc;
      if (doc == null || Type != ExportContextType.ActiveRhinoDoc)
      {
        return true;
      }

      if(objAttrList == null || objAttrList.Count <= 0)
      {
        return true;
      }

      // Each layer index is checked once, and each layer name is resolved to an index once, so
      // repeated attributes cost nothing. An index outside 0..Count-1, or a layer that is locked,
      // hidden or a reference layer, adds a warning and cancels the export, since objects could
      // not be put there.
      int cnt = doc.Layers.Count;
      var layerChecked = new HashSet<int>();
      var layerFullPathChecked = new HashSet<string>();
      foreach(var attr in objAttrList)
      {
        string layername;
        int index;
        IdentifierType idType = attr.GetLayerIdentifier(out index, out layername);
        if (idType == IdentifierType.None)
          continue;
        if(idType == IdentifierType.Name)
        {
          // If this name had been checked, then skip
          if (!layerFullPathChecked.Add(layername))
            continue;
          // If layer does not exist, then skip (to create a new layer)
          index = doc.Layers.FindByFullPath(layername, -1);
          if (index == -1)
            continue;
        }
        if(layerChecked.Add(index))
        {
          if(index < 0 || index >= cnt)
          {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Invalid layer index {index} in ObjAttr.");
            return false;
          }
          var layer = doc.Layers[index];
          if(layer.IsLocked || !layer.IsVisible || layer.IsReference)
          {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Target layer {layer.FullPath} is locked, invisible or referenced.");
            return false;
          }
        }
      }
      return true;
    }

    protected override Bitmap LightModeIcon
    {
      get { return ComponentIcon.ExportAs; }
    }


    public override Guid ComponentGuid
    {
      get
      {
        return new Guid("22ca115e-7f41-494d-8be6-0499d1b9ffff");
      }
    }

    /// <summary>
    /// A missing key or a read error leaves compatible mode off. The component message is refreshed
    /// before the base class reads the rest.
    /// </summary>
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
      try
      {
        if(!reader.TryGetBoolean("CompMode", ref _compatibleMode))
        {
          _compatibleMode = false;
        }
      }
      catch(Exception)
      {
        _compatibleMode = false;
      }
      UpdateMessage();
      return base.Read(reader);
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
      writer.SetBoolean("CompMode", _compatibleMode);
      return base.Write(writer);
    }

    private ToolStripMenuItem _mnuCompMode;
    /// <summary>
    /// The menu item is created each time the menu opens, so its check mark always matches
    /// _compatibleMode.
    /// </summary>
    public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
    {
      base.AppendAdditionalMenuItems(menu);

      _mnuCompMode = Menu_AppendItem(menu, Strings.CompatibleMode, MnuClicked);
      _mnuCompMode.Checked = _compatibleMode;
      _mnuCompMode.ToolTipText = Strings.OnceEnabledThereWillBeNoChanceExportFreezingGrasshopper;
    }

    /// <summary>
    /// Flips the mode, updates the message shown on the component and recomputes the solution so
    /// the new mode applies at once.
    /// </summary>
    private void MnuClicked(object sender, EventArgs e)
    {
      if (_mnuCompMode == null)
                return;
      _mnuCompMode.Checked = !_mnuCompMode.Checked;

      _compatibleMode = _mnuCompMode.Checked;
      UpdateMessage();
      ExpireSolution(true);
    }

    private void UpdateMessage()
    {
      if(_compatibleMode)
      {
        Message = Strings.CompatibleMode;
        return;
      }
      Message = "";
    }

    // Check whether the file format is valid for particular geometry types
    // i.e. STEP/IGES, Plane/Line/Points/... where there is some conversion
    // Locale -> SupportedFilter list
    protected override bool IsGeometrySupported(ObjectType type, string extension)
    {
      // STEP and IGES targets reject meshes; every other type and extension passes. The comparison
      // is case-sensitive and expects a leading dot.
      if(extension == ".step" || extension == ".stp" || extension == ".iges" || extension == ".igs")
      {
        if (type == ObjectType.Mesh)
          return false;
        return true;
      }
      return true;
    }

    #endregion
  }
}
