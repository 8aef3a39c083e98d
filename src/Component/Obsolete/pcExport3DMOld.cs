/*
 * Exports items to a 3DM file by building an in-memory File3dm for each export and writing it with
 * a chosen file version. InitializeExport creates the file, captures the active Rhino document and
 * copies its settings into the file. It also creates a Default layer. Each item goes through
 * ExportSingleObject, which resolves Rhino objects, goo wrappers, ids or raw geometry down to
 * ExportGeometry. The file and the captured document are shared by the layer helpers, are used by
 * WriteFile and are released in PostExport. Flags set while items are added decide which remarks
 * WriteFile shows before it writes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Grasshopper.Kernel;
using Rhino.FileIO;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Pancake.Utility;
using Pancake.Attributes;
using Pancake.Dataset;
using Grasshopper.Kernel.Types;
using Pancake.ExportUtility;

namespace Pancake.Component.Obsolete
{
    [ComponentCategory("output", 1)]
    public class pcExport3DMOld : pcAbstractExportOld
    {
        /// <summary>
        /// Stays -1 until RegisterAdditionalInputParams runs. PreExportCheck and WriteFile both
        /// read the version input through this index.
        /// </summary>
        private int inpIndVersion = -1;
        /// <summary>
        /// Filled by the out parameter of WriteWithLog, returned by GetLog, and reset to empty at
        /// the start of each export.
        /// </summary>
        private string _errorLog = "";

        private File3dm _activeFileDoc;
        private RhinoDoc _activeDoc;

        /// <summary>
        /// Set by ExportGuid only when an id resolves to an object in the active document.
        /// WriteFile then adds a remark about referenced geometry.
        /// </summary>
        private bool _guidExist;
        private bool _textObjIncluded;
        private bool _instObjIncluded;
        private bool _containGroupDefinition;

        #region pcFlexComponent override
        public override string LocalizedName => Strings.Export3DM;

        public override string LocalizedDescription => Strings.Export3DMDescription;

        protected override void RegisterAdditionalInputParams()
        {
            // A value of 0 skips the range check in PreExportCheck and is passed unchanged to
            // WriteWithLog.
            inpIndVersion = AddParam("version4", 0);
        }

        protected override bool IsExportLogSupported => true;

        protected override Bitmap LightModeIcon => ComponentIcon.RhinoExport;

        public override Guid ComponentGuid => new Guid("04042ba4-51b9-42d6-a264-2eb6e701c115");

        protected override string GetLog()
        {
            return _errorLog;
        }

        protected override string DefaultLayerName => @"Default";

        /// <summary>
        /// The layer path is always created in the file. The active document is consulted only when
        /// that call created at least one layer. The same path is then found or created there, and
        /// its settings are copied onto the new file layer. The return value is always the file
        /// layer id.
        /// </summary>
        protected override Guid CreateDocumentLayer(string layerPath)
        {
            var created = RhinoUtility.FindOrCreateLayer(_activeFileDoc,
                layerPath, out var anyCreated, out var _);

            // A path that already existed in the file keeps its current settings and gets no
            // second copy.
            if (anyCreated && !(_activeDoc is null))
            {
                var layerId = RhinoUtility.FindOrCreateLayer(_activeDoc,
                    layerPath, out var layerIndex, out var _, out var _, true);
                if (!layerId.Equals(Guid.Empty))
                {
                    AttributeCopier.CopyLayerSettings(_activeDoc.Layers[layerIndex],
                        _activeFileDoc.AllLayers.FindId(created),
                        _activeDoc, _activeFileDoc);
                }
            }

            return created;
        }

        protected override int FindDocumentLayerIndex(Guid layerUid)
        {
            var layer = _activeFileDoc.AllLayers.FindId(layerUid);
            // -1 signals that the id is not a layer of the file being built.
            if (layer is null) return -1;
            return layer.Index;
        }

        protected override void InitializeExport()
        {
            // A new file per export, so objects, layers, flags and log text from an earlier run do
            // not carry over.
            _activeFileDoc = new File3dm();
            _activeDoc = RhinoDocServer.ActiveDoc;
            _errorLog = "";
            _guidExist = false;
            _textObjIncluded = false;
            _instObjIncluded = false;
            _containGroupDefinition = false;
            CopySettings();

            // Matches DefaultLayerName, so items with no layer have a target in the file.
            RhinoUtility.FindOrCreateLayer(_activeFileDoc, @"Default");
        }

        private void CopySettings()
        {
            // With no active document, the default configuration is applied only if it is set.
            // Otherwise the file keeps the settings File3dm starts with.
            if (_activeDoc is null)
            {
                var dfInst = CallingDocumentConfiguration.DefaultInstance;
                if (dfInst.IsSet) dfInst.ApplyTo(_activeFileDoc);
            }
            else
            {
                CallingDocumentConfiguration.CreateFrom(_activeDoc).ApplyTo(_activeFileDoc);
            }
        }

        /// <summary>
        /// Returns false for null input, for a type AddGeometry rejects, and when adding throws;
        /// the last two raise a warning. The text and block flags are set before the add, so they
        /// stay set even if the add fails.
        /// </summary>
        private bool ExportGeometry(object geo, ObjectAttributes attr)
        {
            if (geo is null) return false;
            if (geo is TextEntity) _textObjIncluded = true;
            if (geo is InstanceReferenceGeometry) _instObjIncluded = true;
            AttributeCopier.Polish(attr, _activeDoc, _activeFileDoc, true);

            try
            {
                // One input can yield several objects in the file, so the added ids come back as a
                // collection.
                if (!_activeFileDoc.AddGeometry(geo, attr, _activeDoc, out var added))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        string.Format(Strings.UnrecognizedType0, geo.GetType().FullName));
                    return false;
                }

                // The material index is written again onto each object the add produced, for
                // attributes that take their material from the object.
                if (attr.MaterialSource == ObjectMaterialSource.MaterialFromObject)
                {
                    foreach (var guid in added)
                    {
                        SetMaterialIndex(guid, attr.MaterialIndex);
                    }
                }
            }
            catch (Exception)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    string.Format(Strings.Adding0Failed, geo.GetType().FullName));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ids missing from the active document, or given with no active document, fail without a
        /// warning and do not set _guidExist.
        /// </summary>
        private bool ExportGuid(Guid guid, ObjectAttributes attr)
        {
            var obj = _activeDoc?.Objects.Find(guid);
            if (obj is null) return false;
            _guidExist = true;

            return ExportRhinoObject(obj, attr);
        }

        private bool ExportRhinoObject(RhinoObject obj, ObjectAttributes attr)
        {
            return ExportGeometry(obj.Geometry, attr);
        }

        /// <summary>
        /// Checks run in a fixed order: a RhinoObject or its wrapper, then geometric goo unwrapped
        /// through ScriptVariable, then GH_Guid, then raw GeometryBase. Anything else returns false
        /// with no warning.
        /// </summary>
        protected override bool ExportSingleObject(object obj, ObjectAttributes attr, string layerName, int index)
        {
            if (GooHelper.IsInstanceOrWrapper<RhinoObject>(obj))
            {
                var rhobj = GooHelper.GetInstance<RhinoObject>(obj);
                return ExportRhinoObject(rhobj, attr);
            }
            if (obj is IGH_GeometricGoo geometricGoo)
            {
                return ExportGeometry(geometricGoo.ScriptVariable(), attr);
            }
            if (obj is GH_Guid guid)
            {
                return ExportGuid(guid.Value, attr);
            }
            if (obj is GeometryBase geo)
            {
                return ExportGeometry(geo, attr);
            }

            return false;
        }

        /// <summary>
        /// An id not found in the file is a no-op, and any exception is swallowed, so a material
        /// failure never fails the export of that object.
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
            catch (Exception)
            {
            }
        }

        protected override bool WriteFile(string filePath)
        {
            _activeFileDoc.Notes.Notes = @"PancakeGH 3DM Exporter";
            _activeFileDoc.Notes.IsVisible = false;

            var version = 0;
            // The version is read again at write time rather than kept from PreExportCheck.
            DataAccess.GetData(inpIndVersion, ref version);

            if (_guidExist)
            {
                // The wording of the referenced-geometry remark depends on whether attributes are
                // copied.
                if (CopyAttributes)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        Strings.InputContainsReferencedGeometriesNotAllAttributesAreSupportedCarefullyCheckTheOutputFile);
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        Strings.InputContainsReferencedGeometriesTheirAttributesAreErasedIfYouDLikeToPreserveAttributesRightClickAndClickCopyAttributes);
                }
            }

            if (_textObjIncluded)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        Strings.InputContainsTextsTheyWereReconstructedDueToAPILimitationCarefullyCheckTheOutputFile);
            }
            if (_instObjIncluded)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        Strings.InputContainsBlocksBlocksWereReconstructedAndNestedBlocksWereExplodedIfExistCarefullyCheckTheOutputFile);
            }

            if (_containGroupDefinition)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, Strings.Rhino5DoesnTSupportExportWithGroups);
            }

            // The write result is the export result, and the log text it produces is kept for
            // GetLog.
            return _activeFileDoc.WriteWithLog(filePath, version, out _errorLog);
        }

        protected override void PostExport()
        {
            // The null-conditional covers a PostExport that runs with no file created.
            _activeFileDoc?.Dispose();
            _activeFileDoc = null;
            _activeDoc = null;
        }

        protected override bool PreExportCheck(IList<object> geoList, IList<string> layerList,
            IList<object> objAttrList)
        {
            var version = 0;
            DataAccess.GetData(inpIndVersion, ref version);

            // Version 0 passes without a check. Any other value must lie from 2 up to the running
            // Rhino's major version. For example, with ExeVersion 7, version 8 or 1 gives an
            // error, while 5 goes on to the base checks.
            if (version != 0)
                if (version < 2 || version > RhinoApp.ExeVersion)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.VersionIsUnsupported);
                    return false;
                }

            return base.PreExportCheck(geoList, layerList, objAttrList);
        }

        protected override bool IsLayerSupported => true;

        protected override bool IsObjectAttributeSupported => true;
        #endregion
    }
}
