/*
 * Defines a Grasshopper parameter holding extrusion goo, with picking, baking, viewport preview
 * and a cached clipping box. A static flag shared by both getters picks reference or copy mode.
 * The flag flips whenever the user chooses the Mode option and is kept between prompts. Bake,
 * preview, bounding box and cache clearing read the branches through GetInternalData and fall back
 * to enumerating m_data when it returns null. ClearData clears item caches and resets the cached
 * box before the base drops the data.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Drawing;
using Pancake.Geometry;
using Pancake.Utility;

namespace Pancake.GH.Params
{
    [Attributes.VisibleGeometricComponent]
    [Attributes.ComponentCategory("geometry", 2)]
    public sealed class ParamExtrusion : PancakePersistentGeometryParam<ExtrusionGoo>, IGH_BakeAwareObject, IGH_PreviewObject
    {
        /// <summary>
        /// Cached result of ComputeClippingBox, filled on first read and reset by ClearData, so new
        /// data gets a new box.
        /// </summary>
        private BoundingBox? _clippingBox;
        protected override Bitmap LightModeIcon => ComponentIcon.ParamExtrusion;

        public override Guid ComponentGuid => new Guid("B2543384-7E9A-4D8B-A84E-99C53095B146");

        /// <summary>
        /// This parameter is baking capable.
        /// </summary>
        public bool IsBakeCapable => !m_data.IsEmpty;

        /// <summary>
        /// All Extrusions are visible.
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// This parameter is previewable.
        /// </summary>
        public bool IsPreviewCapable => true;

        /// <summary>
        /// Calculates the bounding box of the preview. If the parameter is empty,
        /// <see cref="BoundingBox.Empty"/> will be returned.
        /// </summary>
        /// <returns>Type: BoundingBox</returns>
        public BoundingBox ClippingBox => _clippingBox ?? (_clippingBox = ComputeClippingBox()).Value;

        private BoundingBox ComputeClippingBox()
        {
            // An empty parameter returns BoundingBox.Empty at once. Otherwise the result is the
            // union of every non-null item box that is valid.
            if (m_data.IsEmpty) return BoundingBox.Empty;
            var box = BoundingBox.Empty;
            if (m_data.GetInternalData<ExtrusionGoo>() is { } internalStructure)
            {
                foreach (var kvp in internalStructure)
                foreach (var item in kvp.Value)
                    ComputeClippingBoxSubProcedure(in item, ref box);
            }
            else
            {
                foreach (var item in m_data)
                    ComputeClippingBoxSubProcedure(in item, ref box);
            }

            return box;
        }

        /// <summary>
        /// The item is passed as a read-only reference and the running box by reference. Each call
        /// can only grow the box.
        /// </summary>
        private static void ComputeClippingBoxSubProcedure(in ExtrusionGoo item, ref BoundingBox box)
        {
            if (item is null) return;
            var bbox = item.ClippingBox;
            // Invalid boxes, for example from items with no geometry box, are skipped so they
            // cannot distort the union.
            if (!bbox.IsValid) return;
            box.Union(bbox);
        }

        public override string LocalizedName => "Extrusion";
        public override string LocalizedDescription => "Contains a collection of Extrusions";
        public override string LocalizedNickname => "Ext";

        protected override ExtrusionGoo InstantiateT() => new ExtrusionGoo();

        // Prompt for a single extrusion
        protected override GH_GetterResult Prompt_Singular(ref ExtrusionGoo value)
        {
            // A null result from the getter, returned on any outcome other than a pick, maps to
            // cancel.
            value = ExtrusionGetter.GetExtrusion();
            return value != null ? GH_GetterResult.success : GH_GetterResult.cancel;
        }

        // Prompt for multiple extrusions
        protected override GH_GetterResult Prompt_Plural(ref List<ExtrusionGoo> values)
        {
            var items = ExtrusionGetter.GetExtrusions();

            // A null or empty pick cancels without touching values. Otherwise the items are
            // appended to an existing list, or a new one is made.
            if (items == null || items.Count == 0)
                return GH_GetterResult.cancel;

            if (values == null)
                values = new List<ExtrusionGoo>(items);
            else
                values.AddRange(items);

            return GH_GetterResult.success;
        }

        static class ExtrusionGetter
        {
            /// <summary>
            /// Static, so the single and multiple getters share one mode. The choice lasts for the
            /// lifetime of the type, not just one prompt.
            /// </summary>
            static bool _reference = true;

            public static ExtrusionGoo GetExtrusion()
            {
                GetObject go;

                // A new GetObject is built on each pass. After the mode flips, the prompt text and
                // the Mode option's label both show the new mode.
                while (true)
                {
                    go = new GetObject();
                    if (_reference)
                    {
                        go.SetCommandPrompt("Extrusion to reference");
                        go.AddOption("Mode", "Reference");
                    }
                    else
                    {
                        go.SetCommandPrompt("Extrusion to copy");
                        go.AddOption("Mode", "Copy");
                    }

                    go.GeometryFilter = Rhino.DocObjects.ObjectType.Extrusion;

                    switch (go.Get())
                    {
                        case GetResult.Option:
                            // Choosing the option flips the mode and prompts again without
                            // returning.
                            _reference = !_reference;
                            continue;
                        case GetResult.Object:
                        {
                            // Reference mode stores the object id. Copy mode takes the object's
                            // geometry, and the as cast gives null if it is not an Extrusion.
                            return _reference
                                ? new ExtrusionGoo(go.Object(0).ObjectId)
                                : new ExtrusionGoo(go.Object(0).Geometry() as Extrusion);
                        }
                        // Cancel or any other result returns null.
                        default:
                            return null;
                    }
                }
            }

            // Multiple extrusion selection
            public static List<ExtrusionGoo> GetExtrusions()
            {
                GetObject go;

                while (true)
                {
                    go = new GetObject();

                    if (_reference)
                    {
                        go.SetCommandPrompt("Extrusions to reference");
                        go.AddOption("Mode", "Reference");
                    }
                    else
                    {
                        go.SetCommandPrompt("Extrusions to copy");
                        go.AddOption("Mode", "Copy");
                    }

                    go.GeometryFilter = Rhino.DocObjects.ObjectType.Extrusion;

                    // A minimum of 1 and a maximum of 0 ask for at least one extrusion with no
                    // upper limit.
                    switch (go.GetMultiple(1, 0))
                    {
                        case GetResult.Option:
                            // 切换模式
                            _reference = !_reference;
                            continue;
                        case GetResult.Object:
                        {
                            var list = new List<ExtrusionGoo>();
                            for (var i = 0; i <= go.ObjectCount - 1; i++)
                            {
                                // The mode cannot change inside this loop, so all items in one
                                // pick share reference or copy mode.
                                if (_reference)
                                    list.Add(new ExtrusionGoo(go.Object(i).ObjectId));
                                else
                                    list.Add(new ExtrusionGoo(go.Object(i).Geometry() as Extrusion));
                            }

                            return list;
                        }
                        default:
                            return null;
                    }
                }
            }
        }

        public void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids)
        {
            BakeGeometry(doc, null, obj_ids);
        }

        public void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            // Unlike the block instance parameter, this bakes straight into doc with no temporary
            // bake context.
            if (m_data.IsEmpty) return;
            if (m_data.GetInternalData<ExtrusionGoo>() is { } structureData)
            {
                foreach (var kvp in structureData)
                {
                    // Called with each branch's item count before that branch's adds. The fallback
                    // path calls it once with the total data count.
                    obj_ids.EnsureExtraCapacity(kvp.Value.Count);
                    foreach (var goo in kvp.Value)
                    {
                        // 处理单个 extGoo
                        if (goo is null) continue;

                        // Only items whose bake reports success add an id.
                        if (goo.BakeGeometry(doc, att, out var extId))
                            obj_ids.Add(extId);
                    }
                }
            }
            else
            {
                obj_ids.EnsureExtraCapacity(m_data.DataCount);
                foreach (var goo in m_data)
                {
                    // 处理单个 extGoo
                    if (goo is null) continue;

                    if (goo.BakeGeometry(doc, att, out var extId))
                        obj_ids.Add(extId);
                }
            }
        }

        public void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (m_data.IsEmpty || Locked) return;

            // The wire colour depends on whether the top-level attributes are selected.
            var arg = new GH_PreviewWireArgs(
                args.Viewport, 
                args.Display, 
                Attributes.GetTopLevel.Selected ? args.WireColour_Selected : args.WireColour, 
                args.DefaultCurveThickness);

            // The branch loop and the enumerator fallback draw the same non-null items. The
            // fallback runs only when GetInternalData returns null.
            if (m_data.GetInternalData<ExtrusionGoo>() is { } internalData)
            {
                foreach (var kvp in internalData)
                foreach (var goo in kvp.Value)
                    goo?.DrawViewportWires(arg);
            }
            else
            {
                foreach (var goo in m_data)
                    goo?.DrawViewportWires(arg);
            }
        }

        public void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            // Nothing is drawn when the parameter is empty or locked.
            if (m_data.IsEmpty || Locked) return;

            var args2 = new GH_PreviewMeshArgs(
                args.Viewport,
                args.Display,
                Attributes.GetTopLevel.Selected ? args.ShadeMaterial_Selected : args.ShadeMaterial,
                args.MeshingParameters);
            

            // The mesh material was chosen by selection state above, and each non-null item draws
            // its own meshes with it.
            if (m_data.GetInternalData<ExtrusionGoo>() is { } internalData)
            {
                foreach (var kvp in internalData)
                foreach (var goo in kvp.Value)
                    goo?.DrawViewportMeshes(args2);
            }
            else
            {
                foreach (var goo in m_data)
                    goo?.DrawViewportMeshes(args2);
            }
        }


        public override void ClearData()
        {
            // Item caches are cleared while the items can still be reached. The box is reset so
            // the next ClippingBox read recomputes it from the new data.
            ClearInternalCaches();
            _clippingBox = null;
            base.ClearData();
        }

        private void ClearInternalCaches()
        {
            // When GetInternalData returns null, no item caches are cleared; there is no
            // enumerator fallback here.
            if (m_data.GetInternalData<ExtrusionGoo>() is not { } internalStructure)
                return;

            foreach (var kvp in internalStructure)
            foreach (var goo in kvp.Value)
                goo?.ClearCaches();
        }

        /// <summary>
        /// The collection management menu is not offered for this parameter.
        /// </summary>
        protected override void Menu_AppendManageCollection(System.Windows.Forms.ToolStripDropDown menu)
        {
        }
    }
}
