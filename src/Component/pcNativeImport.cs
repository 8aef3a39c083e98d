/*
 * Provides an abstract import pipeline. A derived class names the format and answers the
 * capability hooks. From those answers the base registers parameters and records the index where
 * each one landed. In SolveInstance it imports through InvokeImport, compares the document's
 * object ids before and after, and outputs whatever appeared. Registration must run before
 * solving: every index starts at -1 and an optional one stays -1 when its hook returns false, and
 * that is how SolveInstance knows which steps to skip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Pancake.GH.Attribute;
using Pancake.Utility;
using Rhino;
using Rhino.FileIO;

namespace Pancake.Component
{
    /// <summary>
    /// Base of components that import a file into a Rhino document through InvokeImport and
    /// output the objects that came in: geometry, ids and, where supported, layers and attributes.
    /// </summary>
    public abstract class pcNativeImport : PancakeComponent
    {
        /// <summary>
        /// A value of -1 means the parameter was never registered.
        /// </summary>
        private int inpIndFile = -1;
        private int inpIndLayerFilter = -1;
        private int inpIndImport = -1;
        private int outIndGeometry = -1;
        private int outIndGuid = -1;
        private int outIndLayer = -1;
        private int outIndAttr = -1;

        public abstract string FormatName { get; }

        protected virtual string GetFilterString()
        {
            // For example, FormatName "DWG" gives the filter "DWG|*.dwg".
            return FormatName + "|*." + FormatName.ToLowerInvariant();
        }

        /// <summary>
        /// These hooks are consulted only while parameters are registered.
        /// </summary>
        protected virtual bool IsLayerFilterSupported() => false;
        protected virtual bool IsLayerOutputSupported() => false;
        protected virtual bool IsAttributesOutputSupported() => false;
        protected virtual bool IsHeadlessDocSupported => false;
        protected virtual void RegisterAdditionalInputParams() { }
        protected abstract bool InvokeImport(string file, RhinoDoc doc, FileReadOptions options, IGH_DataAccess DA);
        protected virtual bool PreCheckBeforeSolveInstance(IGH_DataAccess DA) => true;

        /// <summary>
        /// True while importing into a headless document instead of the one in the user interface.
        /// </summary>
        protected bool IsHeadlessMode => RhinoApp.IsRunningHeadless;

        protected override void RegisterInputs()
        {
            inpIndFile = AddParam<Param_FilePath>("file", GH_ParamAccess.item);
            ((Param_FilePath)LastAddedParameter).FileFilter = GetFilterString();
            if (IsLayerFilterSupported())
            {
                inpIndLayerFilter = AddParam<Param_String>("layerfilter", GH_ParamAccess.list);
                // Leaving the filter empty is allowed, and an empty filter keeps every imported
                // object.
                LastAddedParameter.Optional = true;
            }
            // Extra inputs go in here so that import is always registered last.
            RegisterAdditionalInputParams();
            inpIndImport = AddParam("import", false, GH_ParamAccess.item);
        }

        protected override void RegisterOutputs()
        {
            outIndGeometry = AddParam<Param_Geometry>("importedgeometry", GH_ParamAccess.list);
            outIndGuid = AddParam("importedguid", GH_ParamAccess.list);
            if (IsLayerOutputSupported())
                outIndLayer = AddParam<Param_String>("importedlayer", GH_ParamAccess.list);
            if (IsAttributesOutputSupported())
                outIndAttr = AddParam("importedattr", GH_ParamAccess.list);
        }

        /// <summary>
        /// Objects present after the import but not before it are what came in. With a layer
        /// filter, the new objects on other layers are removed from the document again.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string file = null;
            var import = false;
            DA.GetData(inpIndFile, ref file);
            DA.GetData(inpIndImport, ref import);
            // Nothing runs and no output is set until import is true.
            if (!import) return;
            // A derived class can stop the solve here, before any document is touched.
            if (!PreCheckBeforeSolveInstance(DA)) return;

            if (IsHeadlessMode)
            {
                if (!IsHeadlessDocSupported)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Headless mode is not supported.");
                    return;
                }
                // Pairs with DropHeadlessActiveDocIfRequired at the end of a successful solve.
                RhinoDocServer.CreateHeadlessActiveDoc();
            }

            var doc = RhinoDocServer.ActiveDoc;
            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No active document.");
                return;
            }

            // These ids are the snapshot that the post-import comparison tests against.
            var before = new HashSet<Guid>(doc.Objects.Select(o => o.Id));
            if (!InvokeImport(file, doc, new FileReadOptions(), DA))
                return;
            // Each object whose id was not in the snapshot counts as imported.
            var imported = doc.Objects.Where(o => !before.Contains(o.Id)).ToList();

            if (inpIndLayerFilter >= 0)
            {
                var filter = new List<string>();
                DA.GetDataList(inpIndLayerFilter, filter);
                if (filter.Count != 0)
                {
                    // Names are compared case-insensitively against each layer's full path, so a
                    // nested layer must be given with its parents, as in "Parent::Child".
                    var allowed = new HashSet<string>(filter, StringComparer.OrdinalIgnoreCase);
                    var outside = imported.Where(o => !allowed.Contains(doc.Layers[o.Attributes.LayerIndex].FullPath)).ToList();
                    // The second argument makes the deletion quiet. Deleted objects are also
                    // dropped from the output lists.
                    doc.Objects.Delete(outside.Select(o => o.Id), true);
                    imported = imported.Except(outside).ToList();
                }
            }

            // The geometry is duplicated so the output does not hold the document object's own
            // instance.
            DA.SetDataList(outIndGeometry, imported.Select(o => o.Geometry.Duplicate()));
            DA.SetDataList(outIndGuid, imported.Select(o => o.Id));
            if (outIndLayer >= 0)
                DA.SetDataList(outIndLayer, imported.Select(o => doc.Layers[o.Attributes.LayerIndex].FullPath));
            if (outIndAttr >= 0)
                DA.SetDataList(outIndAttr, imported.Select(o => new GhObjAttr(doc, o.Attributes)));
            RhinoDocServer.DropHeadlessActiveDocIfRequired();
        }
    }
}
