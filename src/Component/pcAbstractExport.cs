/*
 * Provides the shared flow of components that export geometry to a file. Inputs are registered in
 * a fixed order (geometry, optional object attributes, file path and overwrite or derived file
 * inputs, extra inputs, optional settings, export toggle), and the recorded indices are used later
 * to read them. When the toggle is true, SolveInstance validates the path and items and resolves
 * one attribute per item or one shared by all. It then calls InitializeExport, ExportSingleObject
 * for each item, WriteFile and PostExport. During the export the component is registered through
 * ExportContextUtility, and menu toggles decide whether attributes of referenced Rhino objects
 * replace the supplied ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Pancake.Attributes;
using Pancake.Dataset;
using Pancake.GH.Attribute;
using Pancake.Helper;
using Pancake.Interfaces;
using Pancake.Utility;
using Pancake.Utility.AttributeInterop;
using Rhino.DocObjects;

namespace Pancake.Component
{
    /// <summary>
    /// Derived classes supply the format-specific steps and switch optional inputs and outputs on
    /// through the virtual Supported flags below.
    /// </summary>
    [Beta]
    [ComponentCategory("output", 0)]
    public abstract class pcAbstractExport : PancakeComponent, IExportContext
    {

        /// <summary>
        /// Indices returned by AddParam in RegisterInputs and RegisterOutputs; inputs and outputs
        /// that a derived class does not enable stay at -1.
        /// </summary>
        protected int inpIndGeometry = -1;
        protected int inpIndAttr = -1;
        protected int inpIndFile = -1;
        protected int inpIndOverwrite = -1;
        protected int inpIndOption = -1;
        protected int inpIndOK = -1;
        protected int outIndOK = -1;
        protected int outIndLog = -1;

        private const string ConfigCopyAttributes = "CopyAttributes";
        private const string ConfigTreatGhGeoAsRef = "TreatGhGeoAsRef";

        /// <summary>
        /// Run in this order once validation passes: InitializeExport once, ExportSingleObject per
        /// item with its index (a false return counts the item as skipped), WriteFile once with the
        /// path, which is null when the derived class handles the file, and PostExport in the
        /// finally block.
        /// </summary>
        protected abstract void InitializeExport();
        protected abstract bool ExportSingleObject(object obj, ObjectAttributes attr, int index);
        protected abstract bool WriteFile(string filePath);
        protected abstract void PostExport();

        #region Implementation of IExportContext
        public ulong UniqueRuntimeId { get; protected set; }
        public virtual ExportContextType Type => ExportContextType.Undefined;
        public virtual Rhino.RhinoDoc ActiveRhinoDoc => null;
        public virtual Rhino.RhinoDoc TargetRhinoDoc => null;
        public virtual Rhino.FileIO.File3dm ActiveFile3dm => null;
        /// <summary>
        /// Read by RegisterInputs, RegisterOutputs and SolveInstance to add the attribute, settings
        /// and log parameters, or to let the derived class register its own file inputs.
        /// </summary>
        protected virtual bool IsObjectAttributeSupported => false;
        protected virtual bool IsExportOptionSupported => false;
        protected virtual bool IsExportLogSupported => false;
        protected virtual bool IsFileHandledInDerivedComponent => false;

        /// <summary>
        /// Accepts bakeable Grasshopper data, GUIDs, and Rhino objects or their wrappers; one
        /// rejected item stops the whole export with an error.
        /// </summary>
        protected virtual bool IsValidInput(object x)
        {
            if (x is Grasshopper.Kernel.IGH_BakeAwareData || x is Grasshopper.Kernel.Types.GH_Guid) return true;
            if (GooHelper.IsInstanceOrWrapper<Rhino.DocObjects.RhinoObject>(x)) return true;
            return false;
        }

        /// <summary>
        /// Last veto before any file is deleted or written; DataAccess is available here.
        /// </summary>
        protected virtual bool PreExportCheck(List<object> geoList, List<DelayedAttribute> objAttrList) { return true; }
        protected virtual string GetLog()
        {
            return null;
        }
        /// <summary>
        /// Checked first in SolveInstance, before the export toggle is read; a false return ends
        /// the solve with no outputs set.
        /// </summary>
        protected virtual bool PreCheckBeforeSolveInstance()
        {
            return true;
        }

        protected virtual void RegisterAdditionalInputParams() { }

        protected virtual void RegisterFileInputParams()
        {

        }

        protected virtual void RegisterAdditionalOutputParams() { }

        /// <summary>
        /// Non-null only during PreCheckBeforeSolveInstance and from PreExportCheck until the end
        /// of SolveInstance.
        /// </summary>
        protected IGH_DataAccess DataAccess { get; private set; }
        protected virtual string DefaultLayerName => "PancakeDefault";
        #endregion

        protected override void RegisterInputs()
        {
            // The order here fixes the input layout; everything else uses the stored indices
            // rather than fixed positions.
            inpIndGeometry = AddParam("geometry", GH_ParamAccess.list);

            if (IsObjectAttributeSupported)
            {
                inpIndAttr = AddParam("objattr_new", GH_ParamAccess.list);
                // Optional, so an empty attribute input falls back to the default attribute.
                LastAddedParameter.Optional = true;
            }

            if (IsFileHandledInDerivedComponent)
            {
                RegisterFileInputParams();
            }
            else
            {
                inpIndFile = AddParam<Param_String>("filelocation", GH_ParamAccess.item);
                inpIndOverwrite = AddParam("overwrite", false, GH_ParamAccess.item);
            }

            RegisterAdditionalInputParams();

            if (IsExportOptionSupported)
            {
                inpIndOption = AddParam("ExportSettings", GH_ParamAccess.item);
                LastAddedParameter.Optional = true;
            }
            // The toggle is registered last; nothing is exported unless it is true.
            inpIndOK = AddParam("export", false, GH_ParamAccess.item);
        }

        protected override void RegisterOutputs()
        {
            outIndOK = AddParam<Param_Boolean>("ok", GH_ParamAccess.item);
            if (IsExportLogSupported)
                outIndLog = AddParam<Param_String>("log", GH_ParamAccess.item);
            RegisterAdditionalOutputParams();
        }

        /// <summary>
        /// Check if a list can be correctly corresponded to another one with length n.
        /// </summary>
        private ListCorrespondingMode CheckListLength<T>(List<T> list, int baseListCount, string name)
        {
            // Decides how a list pairs with baseListCount items. An empty list gives Default, and
            // so does one null or empty-string item. One other item gives Single (shared by all),
            // and a list of the same length gives List. Any other length adds an error and gives
            // Failed. With 3 geometries, 2 attributes fail while 1 or 3 pass.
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
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        string.Format(Strings.ListLengthMismatch, name));
                    return ListCorrespondingMode.Failed;
            }
        }

        protected enum ListCorrespondingMode
        {
            /// <summary>
            /// Failed is 0, so a default-initialized value reads as Failed.
            /// </summary>
            Failed = 0,
            Default = 1,
            Single = 2,
            List = 3
        }

        /// <summary>
        /// Broadcasts a one-element array: with length 1 every index returns element 0, otherwise
        /// the index is used directly and must be below the length. Example: [a] gives a for i = 0,
        /// 1, 2; [a, b, c] gives b for i = 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static T GetListItem<T>(T[] list, int index)
        {
            if (list.Length == 1)
                return list[0];
            return list[index];
        }

        /// <summary>
        /// Creates the folder of the target path if it is missing, without throwing. A failed
        /// creation adds an error, and any earlier failure, such as an invalid path, adds a remark;
        /// the caller carries on either way.
        /// </summary>
        internal static void EnsureDirectoryExists(GH_ActiveObject owner, string fullpath)
        {
            // Create the directory
            try
            {
                var dir = Path.GetDirectoryName(fullpath);
                if (!Directory.Exists(dir))
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                    }
                    catch
                    {
                        owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Fail to create the target directory.");
                    }
                }
            }
            catch
            {
                owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Cannot ensure the file can be created.");
            }
        }

        /// <summary>
        /// Set the attributes as the signature made by Pancake.
        /// Additional name parameter will let the user data be set with the name param.
        /// </summary>
        protected internal static void SetSignatureAndBakeName(Rhino.DocObjects.ObjectAttributes attr, string name = null)
        {
            // The marker is a user string on the attributes, "*" when no name is given; the config
            // switch turns marking off for every export.
            if (Config.PreventGeneratingSignature) return;
            attr.SetUserString("_PancakeGenerated", string.IsNullOrEmpty(name) ? "*" : name);
        }

        /// <summary>
        /// Used for every item when no attributes are supplied or the attribute input does not
        /// exist.
        /// </summary>
        protected virtual DelayedAttribute CreateDefaultAttribute()
        {
            return new DelayedAttribute
            {
                RawAttributes = GhObjAttr.Default,
                Type = DelayedAttributeType.PancakeObjAttr
            };
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Data Access for delayed stuff
            DataAccess = DA;
            // Check the component itself
            if (!PreCheckBeforeSolveInstance())
            {
                LogUtility.Warning("AbstractExport: PreCheckBeforeSolveInstance failed.");
                DataAccess = null;
                return;
            }
            // DataAccess was exposed only while the derived pre-check ran and is cleared again
            // here.
            DataAccess = null;
            // Initialize inputs
            string filePath = null;
            var overwrite = false;
            var exec = false;
            // With derived file handling, filePath stays null and overwrite stays false.
            if (!IsFileHandledInDerivedComponent)
            {
                DA.GetData(inpIndFile, ref filePath);
                DA.GetData(inpIndOverwrite, ref overwrite);
            }
            DA.GetData(inpIndOK, ref exec);
            // No export requested, so the solve returns before any output is touched.
            if (!exec) return;
            // Set the default value for outputs
            DA.SetData(outIndOK, false);
            if (IsExportLogSupported)
                DA.SetData(outIndLog, "");
            // Stays true when the derived class handles the file, so the mesh remark is never
            // raised in that case.
            var isMesh = true;

            if (!IsFileHandledInDerivedComponent)
            {
                // Check the extension
                var ext = Path.GetExtension(filePath);
                // isMesh only decides whether a remark is raised for mesh items; the export is
                // attempted anyway.
                isMesh = IsGeometrySupported(ObjectType.Mesh, ext.ToLowerInvariant());

                // Check whether the user wants to overwrite an existing file
                // Terminate if the user doesn't want.
                if (!overwrite && File.Exists(filePath))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        Strings.TargetFileExistsAndOverwriteIsFalse);
                    return;
                }
                // Check for new line character.
                if (filePath.IndexOf("\n", StringComparison.Ordinal) != -1)
                {
                    // A newline in the path is only reported, not rejected.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        Strings.FilePathContainsNewLine);
                }

                // Create the directory guaranteeing the file can be correctly created.
                EnsureDirectoryExists(this, filePath);
            }


            // Geometry
            var geometryList = new List<object>();
            // A false return, for example no data on the input, ends the solve with ok false.
            if (!DA.GetDataList(inpIndGeometry, geometryList))
            {
                LogUtility.Warning("AbstractExport: Geometry list is empty.");
                return;
            }
            var geometryLen = geometryList.Count;
            // Every item is checked before anything is exported or deleted, so one bad item leaves
            // the target file untouched.
            foreach (var item in geometryList)
            {

                if (!IsValidInput(item))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Type " + item?.GetType().Name + " is not supported.");
                    return;
                }
            }

            // Attribute
            var attrList = new List<object>();
            // Stays Default when the component has no attribute input.
            var attrMode = ListCorrespondingMode.Default;
            var delayedAttributes = new List<DelayedAttribute>();
            var defaultDelayed = CreateDefaultAttribute();
            if (IsObjectAttributeSupported)
            {
                DA.GetDataList(inpIndAttr, attrList);
                // Check list length
                attrMode = CheckListLength(attrList, geometryLen,
                    Strings.ObjectAttributes);
                if (attrMode == ListCorrespondingMode.Failed)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Length of the attribute list is invalid. It must be 0, 1, or the same length of geometry.");
                    return;
                }

                // Builds delayed attributes from the raw list, given defaultDelayed; an error
                // message from it ends the solve.
                if (!DelayedAttributeGroup.TryCreateDelayedAttributes(attrList, defaultDelayed, delayedAttributes, out var error))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                    return;
                }
            }

            // Guarantees at least one attribute; a single entry is broadcast to every item by
            // GetListItem.
            if (attrMode == ListCorrespondingMode.Default && delayedAttributes.Count == 0)
                delayedAttributes.Add(defaultDelayed);
            // Set again here and kept until the finally block clears it.
            DataAccess = DA;
            if (!PreExportCheck(geometryList, delayedAttributes))
            {
                LogUtility.Warning("AbstractExport: PreExportCheck failed.");
                DataAccess = null;
                return;
            }
            // Delete
            if (!IsFileHandledInDerivedComponent)
                if (overwrite && File.Exists(filePath))
                    try
                    {
                        // The file is deleted only after all checks passed; a file that still
                        // exists afterwards becomes an IOException so both cases report the same
                        // error.
                        File.Delete(filePath);
                        if (File.Exists(filePath))
                            throw new IOException();
                    }
                    catch (Exception)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            Strings.CannotDeleteTheTargetFile);

                        return;
                    }

            var skipped = 0;
            try
            {
                // Registers this component as the current export context; if another component
                // already holds it, that only causes a remark, and the finally block clears it.
                if (!ExportContextUtility.TrySet(this))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Multiple export components are evaluated at the same time. It may results from misuse. Please check the output carefully.");
                }

                InitializeExport();

                // Translate Object Attributes
                var objAttrList = new ObjectAttributes[delayedAttributes.Count];
                var isObjAttrIntact = new bool[delayedAttributes.Count];
                var attrError = false;
                // All attributes are translated before any item is exported; the first failure
                // stops the export, and the finally block still disposes attributes and calls
                // PostExport.
                for (var index = 0; index < delayedAttributes.Count; index++)
                {
                    if (!delayedAttributes[index].TryGetObjectAttributes(this, out objAttrList[index],
                        out isObjAttrIntact[index]))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            $"Invalid attribute at position {index}. Action terminated.");
                        attrError = true;
                        break;
                    }
                }

                if (attrError)
                {
                    LogUtility.Warning("AbstractExport: ObjAttr transformation failed.");
                    DA = null;
                    return;
                }

                // Loop the geometry list to export each item
                for (var i = 0; i < geometryLen; i++)
                {
                    // Picks the item's own attribute, or the single shared one for every item.
                    var objAttr = GetListItem(objAttrList, i);
                    // An attribute that is not intact, or an intact one that a later item still
                    // shares, is duplicated per item, so the per-object changes below do not leak
                    // into the shared broadcast attribute. The intact one is used as is on its last
                    // use and then disposed by the using block.
                    using (var bufAttr = GetListItem(isObjAttrIntact, i) && (objAttrList.Length != 1 || i == geometryLen - 1) ? objAttr : objAttr.Duplicate())
                    {
                        var item = geometryList[i];
                        // Check if it's a Rhino reference

                        var reference = GooHelper.GetReferenceObject(ActiveRhinoDoc, item, TreatGhGeoAsRef);
                        ObjectAttributes refAttr = null;
                        // A non-null reference means the item refers to a Rhino object;
                        // TreatGhGeoAsRef widens this to Grasshopper geometry.
                        if (reference != null)
                        {
                            // Copied so the derived override can change the choice for this object
                            // only; a false return skips the object.
                            var copyAttributes = CopyAttributes;
                            if (!CheckRhObjOverride(reference, ref copyAttributes))
                            { skipped++; continue; }
                            if (copyAttributes)
                            {
                                // With copying on, the Rhino object itself is exported with a
                                // duplicate of its own attributes; otherwise only its geometry is
                                // exported with the supplied attributes.
                                item = reference;
                                refAttr = reference.Attributes.Duplicate();
                            }
                            else item = reference.Geometry;
                        }

                        // refAttr is now either the duplicate taken from the reference or bufAttr,
                        // and the signature below is written into whichever it is.
                        if (refAttr == null) refAttr = bufAttr;

                        // Mark the object as Pancake generated
                        SetSignatureAndBakeName(refAttr);

                        try
                        {
                            // The remark is added per mesh item, but the item is still passed to
                            // the exporter.
                            if (isMesh == false)
                                if (item is Rhino.Geometry.Mesh || item is Grasshopper.Kernel.Types.GH_Mesh || item is Rhino.DocObjects.MeshObject)
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, Strings.MeshIsNotSupportedByTheTargetFormat);

                            // Objects that cannot be added to the file are counted as skipped.
                            if (!ExportSingleObject(item, refAttr, i)) skipped += 1;
                        }
                        catch (Exception)
                        {
                            // An exception while exporting one item counts it as skipped instead
                            // of stopping the loop.
                            skipped += 1;
                        }

                        // Only the duplicate taken from a reference is disposed here; bufAttr is
                        // disposed by the using block.
                        if (!ReferenceEquals(bufAttr, refAttr))
                        {
                            refAttr?.Dispose();
                        }
                    }
                }

                // WriteFile runs even if every item was skipped, and its result alone becomes the
                // ok output.
                var ok = WriteFile(filePath);
                if (skipped != 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, string.Format(Strings._0ObjectSCannotBeExported, skipped));

                DA.SetData(outIndOK, ok);
                if (IsExportLogSupported)
                {
                    DA.SetData(outIndLog, GetLog());
                }
            }
            catch (Exception e)
            {
                // Unexpected failures surface as an error and, if enabled, in the log output; ok
                // keeps the false set earlier.
                LogUtility.Warning("AbstractExport: Unexpected exception caught: " + e);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Something unexpected occurs. \r\n" + e);
                if (IsExportLogSupported)
                {
                    DA.SetData(outIndLog, e.ToString());
                }
            }
            finally
            {
                // Runs on every exit from the try block, including the attribute-failure return:
                // it releases the context, disposes the delayed attributes and calls PostExport.
                // Early returns before the try skip both InitializeExport and PostExport.
                ExportContextUtility.ClearIfEqualTo(this);
                foreach (var attr in delayedAttributes)
                {
                    attr?.Dispose();
                }
                PostExport();
                DataAccess = null;
            }
        }

        #region Treat GH Geo as Ref
        /// <summary>
        /// Lets derived classes hide the menu item for Grasshopper references.
        /// </summary>
        protected virtual bool IsTreatGhGeoAsRefSupported()
        {
            return true;
        }
        /// <summary>
        /// Called for each referenced Rhino object: returning false skips it, and copyAttributes
        /// can be changed for that object alone.
        /// </summary>
        protected virtual bool CheckRhObjOverride(RhinoObject obj, ref bool copyAttributes)
        {
            return true;
        }
        public virtual bool CopyAttributes
        {
            // Always false when object attributes are unsupported; otherwise it is the stored
            // value, defaulting to IsCopyAttributesFromReferencedGeoAllowed. The setter stores the
            // value even when the getter ignores it.
            get => IsObjectAttributeSupported && GetValue(ConfigCopyAttributes, IsCopyAttributesFromReferencedGeoAllowed);
            set => SetValue(ConfigCopyAttributes, value);
        }
        public virtual bool TreatGhGeoAsRef
        {
            // True only when CopyAttributes is also true, so turning copying off disables it
            // without changing the stored value.
            get => CopyAttributes && GetValue(ConfigTreatGhGeoAsRef, false);
            set => SetValue(ConfigTreatGhGeoAsRef, value);
        }
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            if (IsCopyAttributesFromReferencedGeoAllowed)
            {
                if (IsObjectAttributeSupported)
                    Menu_AppendItem(menu, Strings.CopyAttributesFromRhinoReferences, MnuCopyAttributes, true,
                        CopyAttributes).ToolTipText = Strings.CopyFromRhinoDesc;
                // The Grasshopper-reference item is shown only while copying is on.
                if (IsObjectAttributeSupported && CopyAttributes && IsTreatGhGeoAsRefSupported())
                    Menu_AppendItem(menu, Strings.AlsoCopyAttributesFromGHReferences, MnuTreatGhGeoAsRef, true,
                        TreatGhGeoAsRef).ToolTipText = Strings.CopyAttributesDesc;
            }

            base.AppendAdditionalMenuItems(menu);
        }

        private void MnuTreatGhGeoAsRef(object sender, EventArgs e)
        {
            TreatGhGeoAsRef = !TreatGhGeoAsRef;
            // UpdateMessage also expires the solution, so the change takes effect at once.
            UpdateMessage();
        }

        private void MnuCopyAttributes(object sender, EventArgs e)
        {
            CopyAttributes = !CopyAttributes;
            UpdateMessage();
        }

        public override void AddedToDocument(GH_Document document)
        {
            // Sets the message without expiring the solution, since the component is only being
            // added.
            UpdateMessage(false);
            base.AddedToDocument(document);
        }

        protected virtual bool IsCopyAttributesFromReferencedGeoAllowed => true;

        private void UpdateMessage(bool recompute = true)
        {
            if (IsCopyAttributesFromReferencedGeoAllowed)
            {
                // One of three messages is shown; when copying is not allowed, the message and the
                // solution are left as they are.
                if (!CopyAttributes)
                    Message = Strings.DonTCopyAttributes;
                else
                if (CopyAttributes && !TreatGhGeoAsRef)
                    Message = Strings.CopyAttributesRNfromRHRef;
                else
                if (CopyAttributes && TreatGhGeoAsRef)
                    Message = Strings.CopyAttributesRNfromRHGHRef;
                if (recompute)
                    ExpireSolution(true);
            }
        }
        #endregion

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            FailInUntrusted();
            // A fresh id is generated on every solve.
            UniqueRuntimeId = RandomNameGenerator.GenerateUniqueRuntimeId();
            try
            {
                // Warns when the geometry has several branches but the file input has one item or
                // a different branch count, for example 3 geometry branches against a single file
                // path. Any exception here is swallowed, including the one raised when the file
                // input was never registered and its index is still -1.
                var geoBranchCount = Params.Input[inpIndGeometry].VolatileData.PathCount;
                var fileCount = Params.Input[inpIndFile].VolatileData.DataCount;
                var fileBranchCount = Params.Input[inpIndFile].VolatileData.PathCount;
                if (geoBranchCount != 1 && (fileCount == 1 || fileBranchCount != geoBranchCount))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, Strings.InputGeometryHasDifferentAmountOfBranchesFromThatOfFile);
            }
            catch (Exception)
            {
            }
        }

        protected override void AfterSolveInstance()
        {
            // Releases the export context again in case the solve left it set.
            ExportContextUtility.ClearIfEqualTo(this);
            base.AfterSolveInstance();
        }

        /// <summary>
        /// Accepts everything by default; SolveInstance uses it only to decide on the mesh remark.
        /// </summary>
        protected virtual bool IsGeometrySupported(ObjectType type, string extension)
        {
            return true;
        }

        /// <summary>
        /// A new host wrapping this component is created on each access.
        /// </summary>
        public virtual IExportErrorHost ErrorHost => new ComponentErrorHost(this);
        /// <summary>
        /// Defaults to UseExisting; derived classes may set another strategy.
        /// </summary>
        public virtual ConflictResolvingStrategy ConflictStrategy { get; protected set; } = ConflictResolvingStrategy.UseExisting;
    }
}
