/*
 * Exports Grasshopper data into a new in-memory Rhino.FileIO.File3dm and writes that to disk,
 * instead of baking into the open document. The base export class calls InitializeExport first,
 * then ExportSingleObject once per item, PreExportCheck before writing, WriteFile to save, and
 * PostExport to dispose. Items are turned into geometry, added to the file and, when their
 * attributes ask for it, get their object material index. Flags set while adding (referenced ids,
 * texts, blocks) become information messages when the file is written, and the write log is kept
 * for GetLog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino;
using Rhino.Collections;
using Rhino.Render;
using Grasshopper.Kernel.Types;
using System.Windows.Forms;
using GH_IO.Serialization;

using File = System.IO.File;
using Path = System.IO.Path;
using Pancake.Attributes;
using Pancake.Dataset;
using Pancake.Interfaces;
using Pancake.Utility;
using Pancake.Utility.AttributeInterop;
using Pancake.Helper;

namespace Pancake.Component
{
  [ComponentCategory("output", 1)]
  public class pcExport3DM : pcAbstractExport
  {
    #region OVERRIDES

    public override ExportContextType Type
    {
      get
      {
        return ExportContextType.RhinoDocToFile3dm;
      }
    }

    public override RhinoDoc ActiveRhinoDoc
    {
      get
      {
        return _activeDoc;
      }
    }

    public override Rhino.FileIO.File3dm ActiveFile3dm
    {
      get
      {
        return _activeFileDoc;
      }
    }

    public override string LocalizedName
    {
      get
      {
        return Strings.Export3DM;
      }
    }

    public override string LocalizedDescription
    {
      get
      {
        return Strings.Export3DMDescription;
      }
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

    protected override void RegisterAdditionalInputParams()
    {
      inpIndVersion = this.AddParam("version4", 0, GH_ParamAccess.item);
    }

    protected override Bitmap LightModeIcon
    {
      get { return ComponentIcon.RhinoExport; }
    }


    public override Guid ComponentGuid
    {
      get
      {
        return new Guid("24042ba4-51b9-42d6-a264-2eb6e701c115");
      }
    }

    protected override string GetLog()
    {
      return _errorLog;
    }


    protected override string DefaultLayerName { get { return "Default"; } }

    /// <summary>
    /// Each export starts from a new File3dm and cleared flags, so objects, flags and the log from
    /// one run never reach the next file. The layer named by DefaultLayerName is found or created
    /// before any object is added.
    /// </summary>
    protected override void InitializeExport()
    {
      _activeFileDoc = new Rhino.FileIO.File3dm();
      _activeDoc = RhinoDocServer.ActiveDoc;
      _errorLog = "";

      _guidExist = false;
      _textObjIncluded = false;
      _instObjIncluded = false;
      _containGroupDefinition = false;

      CopySettings();

      Rhino.DocObjects.Layer tmpl;
      RhinoUtility.FindOrCreateLayer(_activeFileDoc, DefaultLayerName, out tmpl, false, "::");
    }

    /// <summary>
    /// With no active document, settings come from CallingDocumentConfiguration.DefaultInstance,
    /// and only when IsSet is true; otherwise the new file keeps its own defaults. With an active
    /// document, its configuration is always copied.
    /// </summary>
    private void CopySettings()
    {
      if (_activeDoc == null)
      {
        var c = CallingDocumentConfiguration.DefaultInstance;
        if (c.IsSet)
          c.ApplyTo(_activeFileDoc);
      }
      else
      {
        CallingDocumentConfiguration.CreateFrom(_activeDoc).ApplyTo(_activeFileDoc);
      }
    }

    /// <summary>
    /// Shared end point for every geometry path. Null geometry returns false with no message. An
    /// unhandled type or an exception adds an error naming the runtime type and returns false, so
    /// one bad item does not stop the others.
    /// </summary>
    private bool ExportGeometry(object geo, ObjectAttributes attr)
    {
      if (geo == null)
        return false;

      // These flags are set before the add is tried, so a text or block that then fails to add
      // still triggers its warning in WriteFile.
      if (geo is TextEntity)
        _textObjIncluded = true;

      if (geo is InstanceReferenceGeometry)
        _instObjIncluded = true;

      try
      {
        ICollection<Guid> guids;
        if (!RhinoUtility.AddGeometry(_activeFileDoc, geo, attr, _activeDoc, out guids))
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, string.Format(Strings.UnrecognizedType0, geo.GetType().FullName));
          return false;
        }

        // AddGeometry returns ids in the file, not in the active document, so the material index
        // is applied through SetMaterialIndex to each returned id.
        if (attr.MaterialSource == ObjectMaterialSource.MaterialFromObject)
        {
          foreach (var item in guids)
          {
            SetMaterialIndex(item, attr.MaterialIndex);
          }
        }
      }
      catch(Exception)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, string.Format(Strings.Adding0Failed, geo.GetType().FullName));
        return false;
      }
      return true;
    }

    private bool ExportGuid(Guid guid, ObjectAttributes attr)
    {
      // Guid inputs refer to objects in the active document. With no active document, or an id
      // that cannot be found, it returns false without any message.
      var obj = _activeDoc?.Objects.Find(guid);
      if (obj == null)
        return false;
      _guidExist = true;
      return ExportRhinoObject(obj, attr);
    }

    private bool ExportRhinoObject(RhinoObject obj, ObjectAttributes attr)
    {
      return ExportGeometry(obj.Geometry, attr);
    }

    /// <summary>
    /// Inputs are tested in a fixed order: context-aware bakable objects, Rhino objects or their
    /// wrappers, Grasshopper geometric goo, GH_Guid references, then plain GeometryBase. The first
    /// match decides the path; anything else returns false.
    /// </summary>
    protected override bool ExportSingleObject(object obj, ObjectAttributes attr, int index)
    {
      var iob = obj as IBakableWithContext;
      if(iob != null)
      {
        Guid guid;
        // A bakable item adds itself through this component and returns one id, which gets the
        // same material handling as ExportGeometry.
        if (!iob.BakeGeometry(this, attr, out guid))
          return false;
        if (attr.MaterialSource == ObjectMaterialSource.MaterialFromObject)
        {
          SetMaterialIndex(guid, attr.MaterialIndex);
        }
        return true;
      }

      if (GooHelper.IsInstanceOrWrapper<RhinoObject>(obj))
      {
        var rObj = GooHelper.GetInstance<RhinoObject>(obj);
        return ExportRhinoObject(rObj, attr);
      }

      var gr = obj as IGH_GeometricGoo;
      if (gr != null)
      {
        var geo = gr.ScriptVariable();
        return ExportGeometry(geo, attr);
      }

      var gi = obj as GH_Guid;
      if (gi != null)
      {
        return ExportGuid(gi.Value, attr);
      }

      var geometry = obj as GeometryBase;
      if (geometry != null)
      {
        return ExportGeometry(geometry, attr);
      }

      return false;
    }

    /// <summary>
    /// Looks the id up in the file being built. An id that is not found is ignored, and any
    /// exception is swallowed, so a material problem never fails the export.
    /// </summary>
    private void SetMaterialIndex(Guid guid, int materialIndex)
    {
      try
      {
        var obj = _activeFileDoc.Objects.FindId(guid);
        if (obj != null)
        {
          var attr = obj.Attributes;
          attr.MaterialSource = ObjectMaterialSource.MaterialFromObject;
          attr.MaterialIndex = materialIndex;
        }
      }
      catch (Exception) { }
    }

    /// <summary>
    /// The messages below only inform; they never stop the write. The version input is read again
    /// here because PreExportCheck validated it but did not keep it.
    /// </summary>
    protected override bool WriteFile(string filePath)
    {
      _activeFileDoc.Notes.Notes = "PancakeGH 3DM Exporter";
      _activeFileDoc.Notes.IsVisible = false;

      int versionIn = 0;
      DataAccess.GetData(inpIndVersion, ref versionIn);

      if (_guidExist)
      {
        if (CopyAttributes)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
            Strings.InputContainsReferencedGeometriesNotAllAttributesAreSupportedCarefullyCheckTheOutputFile);
        }
        else
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, 
            Strings.InputContainsReferencedGeometriesTheirAttributesAreErasedIfYouDLikeToPreserveAttributesRightClickAndClickCopyAttributes);
        }
      }

      if(_textObjIncluded)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
          Strings.InputContainsTextsTheyWereReconstructedDueToAPILimitationCarefullyCheckTheOutputFile);
      }

      if(_instObjIncluded)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
          Strings.InputContainsBlocksBlocksWereReconstructedAndNestedBlocksWereExplodedIfExistCarefullyCheckTheOutputFile);
      }

      if (_containGroupDefinition)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
          Strings.Rhino5DoesnTSupportExportWithGroups);
      }

      // WriteWithLog's log output goes straight into _errorLog, which GetLog returns after the
      // export.
      return _activeFileDoc.WriteWithLog(filePath, versionIn, out _errorLog);
    }

    /// <summary>
    /// Index of the version input, filled in by RegisterAdditionalInputParams; -1 until then.
    /// </summary>
    private int inpIndVersion = -1;

    /// <summary>
    /// Disposes the file and drops both document references so no native File3dm outlives the
    /// export; the ?. covers a run where InitializeExport never created one.
    /// </summary>
    protected override void PostExport()
    {
      _activeFileDoc?.Dispose();
      _activeFileDoc = null;
      _activeDoc = null;
    }
    #endregion

    /// <summary>
    /// A version of 0 skips the range check. Any other value must lie between 2 and
    /// RhinoApp.ExeVersion; for example, 1 or a value above the running Rhino version adds a
    /// warning and cancels the export before the base checks run.
    /// </summary>
    protected override bool PreExportCheck(List<object> geoList, List<DelayedAttribute> objAttrList)
    {
      int versionIn = 0;
      DataAccess.GetData(inpIndVersion, ref versionIn);

      if (versionIn != 0)
      {
        if(versionIn < 2 || versionIn > RhinoApp.ExeVersion)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.VersionIsUnsupported);
          return false;
        }
      }

      return base.PreExportCheck(geoList, objAttrList);
    }

    protected override bool IsObjectAttributeSupported
    {
      get
      {
        return true;
      }
    }

    private Rhino.RhinoDoc _activeDoc;
    private Rhino.FileIO.File3dm _activeFileDoc;
    private string _errorLog = "";
    private bool _guidExist = false;
    private bool _textObjIncluded = false;
    private bool _instObjIncluded = false;
    private bool _containGroupDefinition = false;
  }
}
