/*
 * Provides a base for exporters that go through the live Rhino document instead of a separate
 * file. Items are baked or added into the active document, or recorded by id when they reference
 * existing objects. WriteFile selects all of those objects, hands the document to the subclass's
 * InvokeExport, and then deletes only the objects this component added. With RestoreState on, a
 * snapshot of the document state is taken in InitializeExport and restored in PostExport. In
 * headless mode a temporary active document is created first and dropped in PostExport. The event
 * broadcaster is paused for the length of each solve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Pancake.Attributes;
using Pancake.Dataset;
using Pancake.Utility;
using Pancake.Utility.EventInterop;
using Grasshopper.Kernel.Types;

namespace Pancake.Component.Obsolete
{
    [ComponentCategory("output", 1)]
    public abstract class pcNativeExportOld : pcAbstractExportOld
    {
        /// <summary>
        /// Filled only in WriteFile with the baked ids followed by the referenced ids, and used for
        /// selection.
        /// </summary>
        private List<Guid> _guidList = new List<Guid>();
        /// <summary>
        /// Ids of objects that already existed in the document. They are selected for export but
        /// never deleted.
        /// </summary>
        private List<Guid> _refGuidList = new List<Guid>();
        /// <summary>
        /// Ids of objects this component added to the document. Every path that ends an export with
        /// them deletes them again.
        /// </summary>
        private List<Guid> _bakedGuidList = new List<Guid>();
        /// <summary>
        /// A source component with this id on the OK input makes PreCheckBeforeSolveInstance fail.
        /// </summary>
        private static readonly Guid _buttonGuid = new Guid("{A8B97322-2D53-47cd-905E-B932C3CCD74E}");
        private RhinoDoc _activeDoc;
        private RhinoDocState _docState;
        /// <summary>
        /// Only the first LayerSelectedEvent of an export changes the current layer.
        /// InitializeExport clears this flag.
        /// </summary>
        private bool _layerSelected;

        private bool _containVisibilityDefinition;
        private bool _containInstObjNotCopy;
        private bool _containCopyAndOverrideLayer;

        #region abstract overrides
        protected abstract bool InvokeExport(string filepath, RhinoDoc doc, IGH_DataAccess access);

        protected abstract string FormatName { get; }

        protected virtual void SaveDocState()
        {
            // A snapshot is taken only when there is an active document and RestoreState is on.
            if (_activeDoc is null) return;
            if (!RestoreState) return;
            _docState = RhinoDocState.Create(_activeDoc);
        }

        protected virtual bool RestoreDocState()
        {
            // With no snapshot, restoring counts as success.
            if (_docState is null) return true;
            // If RestoreState was switched off after the snapshot, the snapshot is dropped
            // unrestored. Every path clears _docState, so a snapshot is restored at most once.
            if (!RestoreState) { _docState = null; return true; }
            var result = _docState.RestoreState();
            _docState = null;
            return result;
        }

        public override string LocalizedDescription => string.Format(Strings.NativeExportDesc, FormatName);
        public override string LocalizedName => string.Format(Strings.NativeExport, FormatName);

        protected override Guid CreateDocumentLayer(string layerPath)
        {
            return RhinoUtility.FindOrCreateLayer(_activeDoc, layerPath);
        }

        protected override int FindDocumentLayerIndex(Guid layerUid)
        {
            var layer = _activeDoc.Layers.FindId(layerUid);
            if (layer is null) return -1;
            return layer.Index;
        }

        /// <summary>
        /// In headless mode an active document is created and the default configuration is applied
        /// to it if set. PostExport drops it through DropHeadlessActiveDocIfRequired.
        /// </summary>
        private static void HeadlessModeWorkaround()
        {
            if (!RhinoApp.IsRunningHeadless) return;
            RhinoDocServer.CreateHeadlessActiveDoc();
            if (CallingDocumentConfiguration.DefaultInstance.IsSet)
                CallingDocumentConfiguration.DefaultInstance.ApplyTo(RhinoDocServer.ActiveDoc);
        }

        protected override void InitializeExport()
        {
            _containVisibilityDefinition = false;
            _containCopyAndOverrideLayer = false;
            _containInstObjNotCopy = false;
            // Must run before ActiveDoc is read, so _activeDoc is set in headless mode.
            HeadlessModeWorkaround();
            _activeDoc = RhinoDocServer.ActiveDoc;
            _guidList.Clear();
            _refGuidList.Clear();
            _bakedGuidList.Clear();
            // Comes after _activeDoc is assigned, because SaveDocState returns early when it is
            // null.
            SaveDocState();
            _layerSelected = false;
        }

        protected override void LayerSelectedEvent(int index)
        {
            if (!_layerSelected)
            {
                _activeDoc.Layers.SetCurrentLayerIndex(index, true);
                _layerSelected = true;
            }
        }

        protected override bool ExportSingleObject(object obj, ObjectAttributes attr, string layerName, int index)
        {
            if (!_containVisibilityDefinition)
            {
                // Hidden or locked mode is noted for every item, including ids that are only
                // recorded, and leads to one warning in WriteFile.
                if (attr.Mode == ObjectMode.Hidden || attr.Mode == ObjectMode.Locked)
                {
                    _containVisibilityDefinition = true;
                }
            }

            // The id is recorded without checking that it exists. A missing object shows up later
            // as a smaller selection count in WriteFile.
            if (obj is GH_Guid objGuid)
            {
                var guid = objGuid.Value;
                _refGuidList.Add(guid);
                return true;
            }
            // Checked before GeometryBase, so wrapped data bakes itself through its own
            // BakeGeometry.
            if (obj is IGH_BakeAwareData iBakable)
            {
                try
                {
                    if (!iBakable.BakeGeometry(_activeDoc, attr, out var guid))
                        return false;
                    _bakedGuidList.Add(guid);
                }
                catch (Exception)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        string.Format(Strings.Adding0Failed, iBakable.GetType().FullName));
                    return false;
                }
                return true;
            }
            if (obj is GeometryBase geo)
            {
                var guid = _activeDoc.Objects.Add(geo, attr);
                // Guid.Empty from Objects.Add means nothing was added.
                if (guid == Guid.Empty)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        string.Format(Strings.Adding0Failed, geo.GetType().FullName));
                    return false;
                }
                _bakedGuidList.Add(guid);
                return true;
            }
            if (GooHelper.IsInstanceOrWrapper<RhinoObject>(obj))
            {
                _refGuidList.Add(GooHelper.GetInstance<RhinoObject>(obj).Id);
                return true;
            }
            return false;
        }

        protected override bool WriteFile(string filePath)
        {
            // The two lists are combined here, after all items have been processed.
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
            if (_containCopyAndOverrideLayer)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.CopyAttributesAndOverrideLayerCannotBeEnabledAtTheSameTimeInThisComponentOverridenLayersAreIgnored);
            }

            // Deselect all first
            _activeDoc.Objects.UnselectAll(false);
            // Select returns how many of the ids it selected. With 0 the baked objects are deleted
            // and the export fails. A smaller count than the list, such as 4 of 5 when one
            // referenced id is missing, only warns.
            var sel = _activeDoc.Objects.Select(_guidList);
            if (sel == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.UnexpectedErrorNothingToExport);
                DeleteObjectsFromFile(_activeDoc, _bakedGuidList);
                return false;
            }

            if (sel < _guidList.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Strings.LessObjectsAreSelected);
            }
            var result = InvokeExport(filePath, _activeDoc, DataAccess);
            // A cleanup failure turns an otherwise successful export into a failure.
            if (!DeleteObjectsFromFile(_activeDoc, _bakedGuidList))
                result = false;
            return result;
        }

        protected override void PostExport()
        {
            // State is restored before the headless document is dropped, while _activeDoc has not
            // yet been cleared in the document server.
            RestoreDocState();
            _activeDoc = null;
            RhinoDocServer.DropHeadlessActiveDocIfRequired();
            _guidList.Clear();
            _refGuidList.Clear();
            _bakedGuidList.Clear();
        }

        protected virtual bool DeleteObjectsFromFile(RhinoDoc doc, ICollection<Guid> guidList)
        {
            // An empty list succeeds without calling Delete.
            if (guidList.Count == 0) return true;
            // Fewer deletions than ids means some added objects stay in the document, which is
            // reported as an error.
            if (doc.Objects.Delete(guidList, true) < guidList.Count)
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

        protected override bool CheckRhObjOverride(RhinoObject obj, ref bool copyAttributes)
        {
            // Instance objects are forced to copy attributes, and the warning flag is set. The
            // early return skips the override-layer check for them.
            if (obj is InstanceObject)
            {
                if (!copyAttributes)
                {
                    copyAttributes = true;
                    _containInstObjNotCopy = true;
                    return true;
                }
            }
            // With a Single or List layer input, overriding the layer while copying attributes is
            // flagged for a warning. Every path still returns true.
            if (OverrideLayer && copyAttributes)
            {
                if (LayerStatus == ListCorrespondingMode.Single ||
                    LayerStatus == ListCorrespondingMode.List)
                {
                    _containCopyAndOverrideLayer = true;
                    return true;
                }
            }

            return true;
        }
        #endregion

        #region menu item register

        public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            if (IsLayerSupported)
            {
                // The menu item appears only when layers are supported, and its check state
                // mirrors RestoreState.
                Menu_AppendItem(menu, Strings.CleanUpLayers, MnuCleanupLayers, true, RestoreState)
                   .ToolTipText = Strings.OnceEnabledLayersCreatedByPancakeWillBeRemovedAfterTheExport;
            }
            base.AppendAdditionalMenuItems(menu);
        }

        void MnuCleanupLayers(Object sender, EventArgs e)
        {
            RestoreState = !RestoreState;
        }
        #endregion

        #region values
        private const string ConfigRestoreState = "RestoreState";
        public virtual bool RestoreState 
        {
            get
            {
                // Reads false whenever layers are unsupported, even if true was stored. Defaults
                // to false.
                return IsLayerSupported && GetValue(ConfigRestoreState, false);
            }
            set
            {
                SetValue(ConfigRestoreState, value);
            }
        }
        #endregion

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Warns only when the current layer is not preserved and a layer-event monitor exists.
            if (!RestoreState && EventBroadcasterHub.ExistsMonitorComponent<RhinoLayerEventHandler>() && IsLayerSupported)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    Strings.TheCurrentLayerIsNotPreservedWhichMayLeadToIssuesInCurrentLayer);
            EventBroadcasterHub.Pause();
        }

        /// <summary>
        /// Sealed, so the Unpause that matches the Pause in BeforeSolveInstance always runs before
        /// the base method.
        /// </summary>
        protected sealed override void AfterSolveInstance()
        {
            EventBroadcasterHub.Unpause();
            base.AfterSolveInstance();
        }
    }
}
