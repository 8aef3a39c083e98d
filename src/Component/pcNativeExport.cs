/*
 * Exports Grasshopper data through Rhino's own file writers by staging it in the active Rhino
 * document. Each input item is either baked into the document or, if it already lives there,
 * referenced by its id. All collected ids are then selected, a format-specific exporter writes
 * them, the baked objects are deleted again and the document state is optionally restored. The
 * expected sequence is InitializeExport, ExportSingleObject for each item, WriteFile, then
 * PostExport, all sharing the id lists and the document fields. The file also holds an exporter
 * that calls a Rhino file-export plug-in by reflection, a component that aborts the solution on a
 * condition, and a superseded text importer.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Pancake.Attributes;
using Pancake.Dataset;
using Pancake.Helper;
using Pancake.Interfaces;
using Pancake.Utility;
using Pancake.Utility.EventInterop;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Pancake.Component
{
    [ComponentCategory("output", 1)]
    public abstract class pcNativeExport : pcAbstractExport
    {
        /// <summary>
        /// Set in InitializeExport and cleared in PostExport; between the two it is the document
        /// that objects are baked into, selected in and deleted from.
        /// </summary>
        private RhinoDoc _activeDoc;
        /// <summary>
        /// Snapshot taken only when RestoreState is on; RestoreDocState consumes it and sets it
        /// back to null.
        /// </summary>
        private RhinoDocState _docState;
        /// <summary>
        /// Component id compared against the sources of the OK input; a source with this id makes
        /// PreCheckBeforeSolveInstance fail.
        /// </summary>
        private static readonly Guid _buttonGuid = new Guid("{A8B97322-2D53-47cd-905E-B932C3CCD74E}");
        /// <summary>
        /// Concatenation of the baked ids followed by the referenced ids, built in WriteFile and
        /// used for selection.
        /// </summary>
        private List<Guid> _guidList = new List<Guid>();
        /// <summary>
        /// Ids of objects that already exist in the document; they are selected for export but
        /// never deleted.
        /// </summary>
        private List<Guid> _refGuidList = new List<Guid>();
        /// <summary>
        /// Ids of objects created by this component, deleted again after writing whether or not the
        /// export succeeded.
        /// </summary>
        private List<Guid> _bakedGuidList = new List<Guid>();

        /// <summary>
        /// Both flags are set while items are collected and only turn into warnings in WriteFile.
        /// </summary>
        private bool _containVisibilityDefinition;
        private bool _containInstObjNotCopy;

        /// <summary>
        /// Called from WriteFile once the collected objects are selected; the return value becomes
        /// the export result unless cleanup fails.
        /// </summary>
        protected abstract bool InvokeExport(string filepath, RhinoDoc doc, IGH_DataAccess access);

        protected abstract string FormatName { get; }
        public override ExportContextType Type
        {
            get
            {
                return ExportContextType.ActiveRhinoDoc;
            }
        }

        public override RhinoDoc ActiveRhinoDoc
        {
            get
            {
                return _activeDoc;
            }
        }

        /// <summary>
        /// Does nothing without a document or when RestoreState is off, leaving _docState null so
        /// that restoring is skipped.
        /// </summary>
        protected virtual void SaveDocState()
        {
            if (_activeDoc == null) return;
            if (!RestoreState) return;
            _docState = RhinoDocState.Create(_activeDoc);
        }

        /// <summary>
        /// Returns true when there is nothing to restore. If RestoreState was switched off after
        /// the snapshot, the snapshot is discarded unrestored. Every path clears _docState, so no
        /// snapshot carries over to the next run.
        /// </summary>
        protected virtual bool RestoreDocState()
        {
            if (_docState == null) return true;
            if (!RestoreState)
            {
                _docState = null;
                return true;
            }
            bool res = _docState.RestoreState();
            _docState = null;
            return res;
        }

        #region Overrides

        public override string LocalizedDescription
        {
            get { return string.Format(Strings.NativeExportDesc, FormatName); }
        }

        public override string LocalizedName
        {
            get { return string.Format(Strings.NativeExport, FormatName); }
        }

        /// <summary>
        /// A headless Rhino may have no active document, so one is created here, and the calling
        /// document configuration is applied to it only if it has been set.
        /// </summary>
        private static void HeadlessModeWorkaround()
        {
            if (!RhinoApp.IsRunningHeadless)
            {
                return;
            }

            RhinoDocServer.CreateHeadlessActiveDoc();
            if (!CallingDocumentConfiguration.DefaultInstance.IsSet)
            {
                return;
            }

            CallingDocumentConfiguration.DefaultInstance.ApplyTo(RhinoDocServer.ActiveDoc);
        }

        /// <summary>
        /// The headless workaround must run before ActiveDoc is read, because it may create that
        /// document; SaveDocState comes last because it returns early while _activeDoc is null.
        /// </summary>
        protected override void InitializeExport()
        {
            _containVisibilityDefinition = false;
            _containInstObjNotCopy = false;

            HeadlessModeWorkaround();
            _activeDoc = RhinoDocServer.ActiveDoc;
            _guidList.Clear();
            _refGuidList.Clear();
            _bakedGuidList.Clear();
            SaveDocState();
        }

        /// <summary>
        /// The checks run in order and the first match wins: context-aware bakables, GH_Guid
        /// references, bake-aware goo, raw geometry, then wrapped Rhino objects. Anything else
        /// returns false.
        /// </summary>
        protected override bool ExportSingleObject(object obj, ObjectAttributes attr, int index)
        {
            // Every hidden or locked object is recorded and forced to Normal mode, since a hidden
            // or locked object cannot be selected and would be silently skipped by a
            // selection-based export.
            if (attr.Mode == ObjectMode.Hidden || attr.Mode == ObjectMode.Locked)
            {
                _containVisibilityDefinition = true;
                attr.Mode = ObjectMode.Normal;
            }

            if(obj is IBakableWithContext bakable)
            {
                // Objects baked this way are tracked for later deletion, like every other baked
                // object.
                if (!bakable.BakeGeometry(this, attr, out Guid guidObj)) return false;
                _bakedGuidList.Add(guidObj);
                return true;
            }

            if (obj is GH_Guid goo)
            {
                var guid = goo.Value;
                // The id is not checked against the document here; an unknown id only shows later
                // as a selection count smaller than the id count.
                _refGuidList.Add(guid);
                return true;
            }

            if (obj is IGH_BakeAwareData bakeAware)
            {
                // Exceptions thrown while baking become a warning and a false result instead of
                // ending the export.
                try
                {
                    if (!bakeAware.BakeGeometry(_activeDoc, attr, out var guidObj))
                    {
                        return false;
                    }

                    _bakedGuidList.Add(guidObj);
                }
                catch (Exception)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, string.Format(Strings.Adding0Failed, bakeAware.GetType().FullName));
                    return false;
                }
                return true;
            }

            if(obj is GeometryBase geometry)
            {
                // Objects.Add signals failure with Guid.Empty rather than an exception.
                var guidObj = _activeDoc.Objects.Add(geometry, attr);
                if (guidObj == Guid.Empty)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, string.Format(Strings.Adding0Failed, geometry.GetType().FullName));
                    return false;
                }
                _bakedGuidList.Add(guidObj);
                return true;
            } 

            if (GooHelper.IsInstanceOrWrapper<RhinoObject>(obj))
            {
                var rhObj = GooHelper.GetInstance<RhinoObject>(obj);
                _refGuidList.Add(rhObj.Id);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Example: 3 baked and 2 referenced ids give 5 ids. If one reference no longer exists,
        /// Select returns 4, which gives a warning but still exports; if it returns 0, nothing is
        /// exported and the baked objects are removed. A failed cleanup turns even a successful
        /// export into false.
        /// </summary>
        protected override bool WriteFile(string filePath)
        {
            _guidList.AddRange(_bakedGuidList);
            _guidList.AddRange(_refGuidList);

            if (_containVisibilityDefinition)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.DueToPancakeSMethodVisibilityHiddenLockedCannotBeExportedWithThisComponent);
            }
            if (_containInstObjNotCopy)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.ReferencedInstanceObjectsMustHaveAttributesCopiedFromTheDocument);
            }
            // Clearing the selection first keeps objects the user had selected out of the file.
            _activeDoc.Objects.UnselectAll();
            var sel_cnt = _activeDoc.Objects.Select(_guidList);
            bool res;
            if (sel_cnt == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.UnexpectedErrorNothingToExport);
                res = false;
                DeleteObjectsFromFile(_activeDoc, _bakedGuidList);
            }
            else
            {
                if (sel_cnt < _guidList.Count)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.LessObjectsAreSelected);
                }
                res = InvokeExport(filePath, _activeDoc, DataAccess);
                if (!DeleteObjectsFromFile(_activeDoc, _bakedGuidList))
                {
                    res = false;
                }
            }

            return res;
        }

        /// <summary>
        /// State is restored while the document is still available, before the reference is dropped
        /// and any headless document is released. The lists are emptied so no ids are held between
        /// runs.
        /// </summary>
        protected override void PostExport()
        {
            RestoreDocState();
            _activeDoc = null;
            RhinoDocServer.DropHeadlessActiveDocIfRequired();
            _guidList.Clear();
            _refGuidList.Clear();
            _bakedGuidList.Clear();
        }

        /// <summary>
        /// An empty list counts as success. Delete returns how many objects it removed, and any
        /// shortfall is reported as an error because those objects remain in the document.
        /// </summary>
        protected virtual bool DeleteObjectsFromFile(RhinoDoc doc, ICollection<Guid> guidList)
        {
            if (guidList.Count == 0) return true;
            var res = doc.Objects.Delete(guidList, true);
            if (res < guidList.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.SomeObjectsCannotBeRemovedDuringCleanupAndMayRemainInTheDocument);
                return false;
            }

            return true;
        }

        protected override bool PreCheckBeforeSolveInstance()
        {
            if (Params.Input[inpIndOK].Sources.Any(p => p.ComponentGuid.Equals(_buttonGuid)))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.DoNotUseTheVanillaButtonUseTrueOnlyButtonFromPancakeOrToggleButton);
                return false;
            }

            return base.PreCheckBeforeSolveInstance();
        }

        /// <summary>
        /// Instance objects referenced without copying attributes are switched to copying, and a
        /// warning is flagged. The method returns true in both branches, so no object is rejected
        /// here.
        /// </summary>
        protected override bool CheckRhObjOverride(RhinoObject obj, ref bool copyAttributes)
        {
            if (obj is InstanceObject && !copyAttributes)
            {
                copyAttributes = true;
                _containInstObjNotCopy = true;
                return true;
            }

            return true;
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            // The checked state mirrors RestoreState, and clicking the item toggles it.
            var it = Menu_AppendItem(menu, Strings.CleanUpLayers, MnuCleanupLayers, true, RestoreState);
            it.ToolTipText = Strings.OnceEnabledLayersCreatedByPancakeWillBeRemovedAfterTheExport;

            base.AppendAdditionalMenuItems(menu);
        }

        private void MnuCleanupLayers(object sender, EventArgs e)
        {
            RestoreState = !RestoreState;
        }

        /// <summary>
        /// The setting is persisted through GetValue/SetValue and defaults to false.
        /// </summary>
        private const string ConfigRestoreState = "RestoreState";
        public virtual bool RestoreState
        {
            get
            {
                return GetValue(ConfigRestoreState, false);
            }
            set
            {
                SetValue(ConfigRestoreState, value);
            }
        }

        /// <summary>
        /// Warns when state is not restored while a layer event monitor exists. Event broadcasting
        /// is paused for the solve and resumed in AfterSolveInstance, which is sealed so subclasses
        /// cannot skip the unpause.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            if (!RestoreState)
                if (EventBroadcasterHub.ExistsMonitorComponent<RhinoLayerEventHandler>())
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.TheCurrentLayerIsNotPreservedWhichMayLeadToIssuesInCurrentLayer);
                }
            EventBroadcasterHub.Pause();
        }

        protected sealed override void AfterSolveInstance()
        {
            EventBroadcasterHub.Unpause();
            base.AfterSolveInstance();
        }

        #endregion Overrides
    }

    public abstract class pcNativeExportRhIop : pcNativeExport
    {
        /// <summary>
        /// Captured in the constructor through the virtual FormatName, so a subclass's FormatName
        /// must not depend on state set in that subclass's own constructor.
        /// </summary>
        private readonly string _format;
        private Guid _guid;
        private readonly int _index;
        public override string LocalizedNickname
        {
            get
            {
                return "pcExport" + FormatName;
            }
        }

        public pcNativeExportRhIop(Guid pluginGuid, int typeIndex = 0) : base()
        {
            _format = FormatName;
            _guid = pluginGuid;
            _index = typeIndex;
        }

        /// <summary>
        /// Calls the plug-in's WriteFile by name through reflection, passing the stored type index.
        /// If RhinoResultRetriever cannot tell success from the returned value, a warning is added
        /// and the call is treated as successful.
        /// </summary>
        protected virtual bool InvokeExportFunction(FileExportPlugIn exporter, string filepath, int index, RhinoDoc doc, FileWriteOptions options)
        {
            var result = ReflectionHelper.InvokeForeignMethod(exporter, "WriteFile", new object[] { filepath, _index, doc, options });
            var success = RhinoResultRetriever.IsSuccessful(result);

            if (success == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Unable to retrieve the result. Please check with the author.");
                return true;
            }

            return success.Value;
        }

        /// <summary>
        /// The plug-in is looked up by id and, if absent, loaded and looked up again. Load
        /// exceptions and a missing or non-export plug-in each produce an error and false.
        /// </summary>
        protected override bool InvokeExport(string filepath, RhinoDoc doc, IGH_DataAccess access)
        {
            FileExportPlugIn exporter;
            try
            {
                exporter = PlugIn.Find(_guid) as FileExportPlugIn;

                if (exporter == null)
                {
                    if (!PlugIn.LoadPlugIn(_guid))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, string.Format(Strings.TheExporterPluginFor0DoesnTExist, _format));
                        return false;
                    }

                    exporter = PlugIn.Find(_guid) as FileExportPlugIn;
                }
            }
            catch (Exception)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, string.Format(Strings.UnexpectedErrorWhenLoadingTheExporterFor0, _format));
                return false;
            }

            if (exporter == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, string.Format(Strings.CannotLoadTheExporterPluginFor0, _format));
                return false;
            }

            // Selected-only writing is requested only outside headless mode, where the selection
            // made in WriteFile limits the output; dialogs and input are suppressed so the export
            // runs without user interaction.
            var opts = new FileWriteOptions();
            if (!RhinoApp.IsRunningHeadless)
                opts.WriteSelectedObjectsOnly = true;
            opts.SuppressDialogBoxes = true;
            WIPHelper.SuppressAllInput(opts);

            try
            {
                return InvokeExportFunction(exporter, filepath, _index, doc, opts);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.ErrorDuringInvocation + "\r\n" + ex.ToString());
                return false;
            }
        }
    }

    /// <summary>
    /// A true condition asks the active canvas document to abort the solution and leaves the output
    /// unset; without a canvas nothing happens. A false or missing condition copies the optional
    /// tree through unchanged.
    /// </summary>
    [ComponentCategory("logic", 0)]
    public class pcAbort : PancakeComponent
    {
        public override string LocalizedName => Strings.Abort;

        public override string LocalizedDescription => Strings.AbortTheComputationIfTheFirstInputIsFalse;

        public override Guid ComponentGuid => new Guid("{9CA18FF9-94B8-403B-A25C-39098ECA0EB9}");

        protected override void RegisterInputs()
        {
            AddParam<Param_Boolean>("condition", GH_ParamAccess.item);
            AddParam<Param_GenericObject>("passthrough", GH_ParamAccess.tree);
            // Applies to the passthrough input, the parameter added last.
            LastAddedParameter.Optional = true;
        }

        protected override void RegisterOutputs()
        {
            AddParam<Param_GenericObject>("passthrough", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var condition = false;
            DA.GetData(0, ref condition);

            if (condition)
            {
                Grasshopper.Instances.ActiveCanvas?.Document?.RequestAbortSolution();
            }
            else
            {
                if (DA.GetDataTree(1, out GH_Structure<IGH_Goo> passthrough))
                    DA.SetDataTree(0, passthrough);
            }

        }

        protected override Bitmap LightModeIcon => ComponentIcon.Stop;
    }

    /// <summary>
    /// Superseded variant that registers only a file path input and an encoding input with the
    /// default "utf-8".
    /// </summary>
    [ComponentCategory("input", 1)]
    [SupersededByBeta]
    public class pcImportTXTOld : pcImportTXT
    {
        public override Guid ComponentGuid => new Guid("{49602452-908A-4FDA-992E-CB8C4E2D62F2}");

        protected override void RegisterInputs()
        {
            AddParam<Param_FilePath>("file", GH_ParamAccess.item);
            AddParam("encoding", "utf-8");
        }
    }
}
