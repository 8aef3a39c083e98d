/*
 * SolveInstance first reads the file, overwrite and export inputs. It then gathers the geometry,
 * layer and attribute lists and checks that each optional list is empty, single, or as long as the
 * geometry list. Each item becomes either plain geometry or a referenced Rhino object with its own
 * attributes, gets a layer from the input, from the attributes or from a default, and is handed to
 * the derived class. Items that are refused or throw are counted rather than ending the run. Three
 * stored settings decide how attributes and layers are chosen, and the context menu toggles them
 * and refreshes the component message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Pancake.Dataset;
using Pancake.Utility;
using Rhino;
using Rhino.DocObjects;

namespace Pancake.Component.Obsolete
{
    /// <summary>
    /// The old form of pcAbstractExport: attributes are plain Rhino attributes and a layer input
    /// puts each object on a layer created by the derived class. Derived classes call
    /// InitializeExport once, then ExportSingleObject for each item, then WriteFile and PostExport.
    /// Obsolete, so its components are hidden but still load from older documents.
    /// </summary>
    [Obsolete]
    public abstract class pcAbstractExportOld : PancakeComponent
    {
        /// <summary>
        /// Indices of the registered parameters. The value -1 marks a parameter that was not
        /// registered, as happens for attributes, layer and log when the matching Is*Supported flag
        /// is false.
        /// </summary>
        protected int inpIndGeometry = -1;
        protected int inpIndAttr = -1;
        protected int inpIndLayer = -1;
        protected int inpIndFile = -1;
        protected int inpIndOverwrite = -1;
        protected int inpIndOK = -1;
        protected int outIndOK = -1;
        protected int outIndLog = -1;

        /// <summary>
        /// Keys under which the three menu settings are stored through GetValue and SetValue.
        /// </summary>
        private const string ConfigCopyAttributes = "CopyAttributes";
        private const string ConfigTreatGhGeoAsRef = "TreatGhGeoAsRef";
        private const string ConfigOverrideLayer = "OverrideLayer";

        protected abstract void InitializeExport();
        /// <summary>
        /// Called once per geometry item, and a false result counts the item as skipped. layerName
        /// is null when the class does not support layers.
        /// </summary>
        protected abstract bool ExportSingleObject(object obj, ObjectAttributes attr, string layerName, int index);
        protected abstract bool WriteFile(string filePath);
        protected abstract void PostExport();
        /// <summary>
        /// Finds or creates the layer with the given full path in the export target.
        /// </summary>
        protected abstract Guid CreateDocumentLayer(string layerPath);
        /// <summary>
        /// Maps the Guid from CreateDocumentLayer to a layer index. A negative result leaves the
        /// attributes' layer index unchanged and raises no LayerSelectedEvent.
        /// </summary>
        protected abstract int FindDocumentLayerIndex(Guid layerUid);

        /// <summary>
        /// Called with the target index of each layer an object is put on.
        /// </summary>
        protected virtual void LayerSelectedEvent(int index) { }

        protected virtual bool IsLayerSupported => false;
        protected virtual bool IsObjectAttributeSupported => false;
        protected virtual bool IsExportLogSupported => false;
        protected virtual string DefaultLayerName => "PancakeDefault";

        /// <summary>
        /// Accepted items are bake-aware data, Grasshopper Guids, and Rhino objects or wrappers of
        /// them. Any other item ends the run with an error before anything is written.
        /// </summary>
        protected virtual bool IsValidInput(object x)
        {
            if (x is IGH_BakeAwareData || x is Grasshopper.Kernel.Types.GH_Guid) return true;
            if (GooHelper.IsInstanceOrWrapper<RhinoObject>(x)) return true;
            return false;
        }

        /// <summary>
        /// PreExportCheck runs after all lists are read, with DataAccess set. Returning false ends
        /// the run before any existing target file is deleted.
        /// </summary>
        protected virtual bool PreExportCheck(IList<object> geoList, IList<string> layerList, IList<object> objAttrList) { return true; }
        protected virtual string GetLog() { return null; }
        protected virtual bool PreCheckBeforeSolveInstance() { return true; }
        protected virtual void RegisterAdditionalInputParams() { }
        /// <summary>
        /// May refuse a referenced Rhino object, which is then counted as skipped, or change
        /// whether its attributes are copied for this item only.
        /// </summary>
        protected virtual bool CheckRhObjOverride(RhinoObject obj, ref bool copyAttributes) { return true; }

        /// <summary>
        /// Set only while the hooks and the export loop run, and null at all other times.
        /// </summary>
        protected IGH_DataAccess DataAccess { get; private set; }

        /// <summary>
        /// How the layer input of the current run corresponds to the geometry list.
        /// </summary>
        protected ListCorrespondingMode LayerStatus { get; private set; } = ListCorrespondingMode.Default;

        /// <summary>
        /// Failed stops the run. Default means no usable data: an empty list, or one null or empty
        /// string. Single applies one value to every item. List pairs values with items by index.
        /// </summary>
        protected enum ListCorrespondingMode
        {
            Failed = 0,
            Default = 1,
            Single = 2,
            List = 3
        }

        protected override void RegisterInputs()
        {
            // Input order depends on the flags: geometry, then attributes and layer if supported,
            // file, overwrite, any extra inputs from the derived class, and export last. Because
            // of this the stored indices must be used, not fixed numbers.
            inpIndGeometry = AddParam("geometry", GH_ParamAccess.list);
            if (IsObjectAttributeSupported)
            {
                inpIndAttr = AddParam("objattr", GH_ParamAccess.list);
                LastAddedParameter.Optional = true;
            }
            if (IsLayerSupported)
            {
                inpIndLayer = AddParam<Param_String>("layer", GH_ParamAccess.list);
                LastAddedParameter.Optional = true;
            }
            inpIndFile = AddParam<Param_String>("filelocation", GH_ParamAccess.item);
            inpIndOverwrite = AddParam("overwrite", false, GH_ParamAccess.item);
            RegisterAdditionalInputParams();
            inpIndOK = AddParam("export", false, GH_ParamAccess.item);
        }

        protected override void RegisterOutputs()
        {
            outIndOK = AddParam<Param_Boolean>("ok", GH_ParamAccess.item);
            if (IsExportLogSupported)
                outIndLog = AddParam<Param_String>("log", GH_ParamAccess.item);
        }

        /// <summary>
        /// A one-item list is Single unless that item is null or an empty string, which counts as
        /// Default. With 5 geometries, a list of 5 is List, while a list of 3 adds an error and
        /// gives Failed.
        /// </summary>
        private ListCorrespondingMode CheckListLength<T>(List<T> list, int baseListCount, string name)
        {
            switch (list.Count)
            {
                case 0:
                    return ListCorrespondingMode.Default;
                case 1:
                    var t = list[0];
                    if (t == null || (typeof(T) == typeof(string) && string.IsNullOrEmpty((string)(object)t))) return ListCorrespondingMode.Default;
                    return ListCorrespondingMode.Single;
                default:
                    if (list.Count == baseListCount) return ListCorrespondingMode.List;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, string.Format(Strings.ListLengthMismatch, name));
                    return ListCorrespondingMode.Failed;
            }
        }

        /// <summary>
        /// Serves both Single and List modes: a one-item list returns its only item for every
        /// index.
        /// </summary>
        private static T GetListItem<T>(IList<T> list, int index)
        {
            return list.Count == 1 ? list[0] : list[index];
        }

        /// <summary>
        /// Returns null for a missing document or an index outside the layer table, which leads the
        /// caller to fall back to the default layer.
        /// </summary>
        private static string GetDocLayerPath(RhinoDoc doc, int index)
        {
            if (doc == null || index < 0 || index >= doc.Layers.Count) return null;
            return doc.Layers[index].FullPath;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // DataAccess is exposed only during the pre-check and is cleared right after it.
            DataAccess = DA;
            if (!PreCheckBeforeSolveInstance())
            {
                DataAccess = null;
                return;
            }
            DataAccess = null;

            string filePath = null;
            var overwrite = false;
            var exec = false;
            DA.GetData(inpIndFile, ref filePath);
            DA.GetData(inpIndOverwrite, ref overwrite);
            DA.GetData(inpIndOK, ref exec);
            // Nothing more is read or written until export is true. The ok output is then set to
            // false first, so any early return reports failure.
            if (!exec) return;
            DA.SetData(outIndOK, false);
            if (IsExportLogSupported)
                DA.SetData(outIndLog, "");

            // An existing file without overwrite stops the run. A path containing a newline only
            // produces a remark. EnsureDirectoryExists from pcAbstractExport is called before the
            // geometry is even read.
            if (!overwrite && File.Exists(filePath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.TargetFileExistsAndOverwriteIsFalse);
                return;
            }
            if (filePath.IndexOf("\n", StringComparison.Ordinal) != -1)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, Strings.FilePathContainsNewLine);
            pcAbstractExport.EnsureDirectoryExists(this, filePath);

            var geometryList = new List<object>();
            // A failed read of the geometry list ends the run with no message. Every item must
            // then pass IsValidInput, or nothing is exported.
            if (!DA.GetDataList(inpIndGeometry, geometryList)) return;
            var geometryLen = geometryList.Count;
            foreach (var item in geometryList)
            {
                if (!IsValidInput(item))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type " + item?.GetType().Name + " is not supported.");
                    return;
                }
            }

            var layerList = new List<string>();
            // LayerStatus is reset on each run, so the mode from an earlier run does not carry
            // over into the hooks.
            LayerStatus = ListCorrespondingMode.Default;
            if (IsLayerSupported)
            {
                DA.GetDataList(inpIndLayer, layerList);
                LayerStatus = CheckListLength(layerList, geometryLen, Strings.Layer);
                if (LayerStatus == ListCorrespondingMode.Failed) return;
            }

            var attrList = new List<object>();
            var attrMode = ListCorrespondingMode.Default;
            var objAttrList = new List<ObjectAttributes>();
            if (IsObjectAttributeSupported)
            {
                DA.GetDataList(inpIndAttr, attrList);
                attrMode = CheckListLength(attrList, geometryLen, Strings.ObjectAttributes);
                if (attrMode == ListCorrespondingMode.Failed) return;
                // Attribute items are cast only when some were given, and a single item that
                // cannot be cast stops the whole run.
                if (attrMode != ListCorrespondingMode.Default)
                {
                    foreach (var item in attrList)
                    {
                        if (!GooHelper.TryGetOrCastToInstance(item, out ObjectAttributes attr) || attr == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.InvalidObjectAttributes);
                            return;
                        }
                        objAttrList.Add(attr);
                    }
                }
            }

            DataAccess = DA;
            // PreExportCheck receives the raw attribute items, not the cast ObjectAttributes list.
            if (!PreExportCheck(geometryList, layerList, attrList))
            {
                DataAccess = null;
                return;
            }

            // The old file is deleted only after every check has passed. A delete that returns but
            // leaves the file in place is turned into an exception, so both cases give the same
            // error.
            if (overwrite && File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                    if (File.Exists(filePath))
                        throw new IOException();
                }
                catch (Exception)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, Strings.CannotDeleteTheTargetFile);
                    DataAccess = null;
                    return;
                }
            }

            var skipped = 0;
            try
            {
                // InitializeExport runs inside the try, so PostExport in the finally block runs
                // even if it throws. Layer indices are cached by name for this run, so each layer
                // path is looked up or created at most once.
                InitializeExport();
                var doc = RhinoDocServer.ActiveDoc;
                var layerIndices = new Dictionary<string, int>();

                for (var i = 0; i < geometryLen; i++)
                {
                    var item = geometryList[i];
                    // Each item gets its own attribute object: a fresh one when no attributes were
                    // given, otherwise a Duplicate of its own entry or of the single shared one.
                    // Every one of these objects is disposed before the loop moves on.
                    var attr = attrMode == ListCorrespondingMode.Default
                        ? new ObjectAttributes()
                        : GetListItem(objAttrList, i).Duplicate();
                    var copied = false;

                    // When the item refers to a Rhino object, that object takes its place. With
                    // CopyAttributes on, the object itself is exported with a duplicate of its
                    // attributes. With it off, only its geometry is exported, with the attributes
                    // from the input.
                    var reference = GooHelper.GetReferenceObject(doc, item, TreatGhGeoAsRef);
                    if (reference != null)
                    {
                        var copyAttributes = CopyAttributes;
                        if (!CheckRhObjOverride(reference, ref copyAttributes))
                        {
                            skipped++;
                            attr.Dispose();
                            continue;
                        }
                        if (copyAttributes)
                        {
                            item = reference;
                            attr.Dispose();
                            attr = reference.Attributes.Duplicate();
                            copied = true;
                        }
                        else item = reference.Geometry;
                    }

                    // The layer input wins over given attributes only while OverrideLayer is on,
                    // and never over attributes copied from a referenced object.
                    string layerName = null;
                    if (IsLayerSupported)
                    {
                        if (!copied && LayerStatus != ListCorrespondingMode.Default &&
                            (OverrideLayer || attrMode == ListCorrespondingMode.Default))
                            layerName = GetListItem(layerList, i);
                        else if (copied || attrMode != ListCorrespondingMode.Default)
                            layerName = GetDocLayerPath(doc, attr.LayerIndex);
                        // With no layer input and no given attributes, or with a layer index
                        // missing from the document, the layer falls back to DefaultLayerName.
                        if (string.IsNullOrEmpty(layerName)) layerName = DefaultLayerName;

                        if (!layerIndices.TryGetValue(layerName, out var layerIndex))
                            layerIndices[layerName] = layerIndex = FindDocumentLayerIndex(CreateDocumentLayer(layerName));
                        if (layerIndex >= 0)
                        {
                            attr.LayerIndex = layerIndex;
                            LayerSelectedEvent(layerIndex);
                        }
                    }

                    // The signature and bake name are set after the layer, just before the derived
                    // class receives the attributes.
                    pcAbstractExport.SetSignatureAndBakeName(attr);
                    try
                    {
                        // A false result and an exception from one item both count as skipped, so
                        // one bad item does not stop the others.
                        if (!ExportSingleObject(item, attr, layerName, i)) skipped++;
                    }
                    catch (Exception)
                    {
                        skipped++;
                    }
                    attr.Dispose();
                }

                // The file is written even when items were skipped. ok reflects only the result of
                // WriteFile, and the skip count becomes a remark.
                var ok = WriteFile(filePath);
                if (skipped != 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, string.Format(Strings._0ObjectSCannotBeExported, skipped));
                DA.SetData(outIndOK, ok);
                if (IsExportLogSupported)
                    DA.SetData(outIndLog, GetLog());
            }
            catch (Exception e)
            {
                // Any other exception, including one from InitializeExport or WriteFile, becomes
                // an error with the full exception text. That text also goes to the log output
                // when there is one, and ok stays false as set earlier.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Something unexpected occurs. \r\n" + e);
                if (IsExportLogSupported)
                    DA.SetData(outIndLog, e.ToString());
            }
            finally
            {
                // PostExport runs after success or failure alike, as soon as the try block has
                // been entered.
                PostExport();
                DataAccess = null;
            }
        }

        #region Menu and settings
        public virtual bool CopyAttributes
        {
            // Each setting depends on a condition. Copying needs attribute support, treating
            // Grasshopper geometry as references needs copying to be on, and overriding needs
            // layer support. A stored true therefore reads false whenever its condition is off.
            get => IsObjectAttributeSupported && GetValue(ConfigCopyAttributes, true);
            set => SetValue(ConfigCopyAttributes, value);
        }

        public virtual bool TreatGhGeoAsRef
        {
            get => CopyAttributes && GetValue(ConfigTreatGhGeoAsRef, false);
            set => SetValue(ConfigTreatGhGeoAsRef, value);
        }

        /// <summary>
        /// On by default: the layer input overrides the layer of the given attributes.
        /// </summary>
        public virtual bool OverrideLayer
        {
            get => IsLayerSupported && GetValue(ConfigOverrideLayer, true);
            set => SetValue(ConfigOverrideLayer, value);
        }

        /// <summary>
        /// The override item is offered only inside the attribute branch, so a class with layers
        /// but no attribute support shows none of these items.
        /// </summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            if (IsObjectAttributeSupported)
            {
                Menu_AppendItem(menu, Strings.CopyAttributesFromRhinoReferences, (s, e) => { CopyAttributes = !CopyAttributes; UpdateMessage(); },
                    true, CopyAttributes).ToolTipText = Strings.CopyFromRhinoDesc;
                if (CopyAttributes)
                    Menu_AppendItem(menu, Strings.AlsoCopyAttributesFromGHReferences, (s, e) => { TreatGhGeoAsRef = !TreatGhGeoAsRef; UpdateMessage(); },
                        true, TreatGhGeoAsRef).ToolTipText = Strings.CopyAttributesDesc;
                if (IsLayerSupported)
                    Menu_AppendItem(menu, Strings.OverrideLayerWithComponentInput, (s, e) => { OverrideLayer = !OverrideLayer; UpdateMessage(); },
                        true, OverrideLayer).ToolTipText = Strings.OverrideLayerDesc;
            }
            base.AppendAdditionalMenuItems(menu);
        }

        public override void AddedToDocument(GH_Document document)
        {
            UpdateMessage(false);
            base.AddedToDocument(document);
        }

        /// <summary>
        /// Builds the message from the three settings. For example, copy on, Grasshopper references
        /// off and override on gives CopyAttributesRNfromRHRef followed by RNOverrideLayer.
        /// AddedToDocument sets the message without recomputing, while menu toggles expire the
        /// solution.
        /// </summary>
        private void UpdateMessage(bool recompute = true)
        {
            if (!IsObjectAttributeSupported) return;
            var message = !CopyAttributes ? Strings.DonTCopyAttributes
                : !TreatGhGeoAsRef ? Strings.CopyAttributesRNfromRHRef
                : Strings.CopyAttributesRNfromRHGHRef;
            if (OverrideLayer) message += Strings.RNOverrideLayer;
            Message = message;
            if (recompute)
                ExpireSolution(true);
        }
        #endregion

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // In untrusted mode this throws before SolveInstance, so no input is read and no file
            // is touched.
            FailInUntrusted();
        }
    }
}
