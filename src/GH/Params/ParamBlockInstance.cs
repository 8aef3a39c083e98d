/*
 * Defines a Grasshopper parameter that holds block instance goo. It lets the user pick instance
 * references in Rhino, bakes them inside a temporary bake context, and draws their wires and
 * meshes in previews. Bake, preview and cache clearing walk the items through a reflection-built
 * accessor to the structure's internal sorted list. When that accessor is null or throws, they
 * fall back to enumerating m_data. Menu items that prompt for input are added only to parameters
 * that are not outputs.
 */
using System.Collections.Generic;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel.Types;
using Pancake.Block;
using Pancake.Helper;
using Pancake.Utility;

namespace Pancake.GH.Params
{
    [Attributes.ComponentCategory("geometry", 0)]
    public sealed class ParamBlockInstance : PancakePersistentGeometryParam<BlockInstanceGoo>, IGH_BakeAwareObject, IGH_PreviewObject
    {
        public override Guid ComponentGuid => new Guid("B2543384-7E9A-4D8B-A84E-99C53095B147");

        /// <summary>
        /// This parameter is baking capable.
        /// </summary>
        public bool IsBakeCapable => !m_data.IsEmpty;

        /// <summary>
        /// All Block Instances are visible.
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// This parameter is previewable.
        /// </summary>
        public bool IsPreviewCapable => true;


        /// <summary>
        /// Built once per closed generic type and shared by all instances. Every caller checks it
        /// for null and wraps its use in try/catch so the plain enumerator can take over.
        /// </summary>
        private static readonly Func<GH_Structure<BlockInstanceGoo>,
            SortedList<GH_Path, List<BlockInstanceGoo>>> _internalDataAccessor =
            ReflectionHelper.BuildStructureInternalAccessor<BlockInstanceGoo>();


        /// <summary>
        /// Calculates the bounding box of the preview. If the parameter is empty,
        /// <see cref="BoundingBox.Empty"/> will be returned.
        /// </summary>
        /// <returns>Type: BoundingBox</returns>
        public BoundingBox ClippingBox => Preview_ComputeClippingBox();

        public override string LocalizedName => "Block Instance";

        public override string LocalizedDescription => "Represents block instances.";

        public override string LocalizedNickname => "Blk";

        protected override BlockInstanceGoo InstantiateT() => new BlockInstanceGoo();

        // Prompt for a single block reference
        protected override GH_GetterResult Prompt_Singular(ref BlockInstanceGoo value)
        {
            // The getter returns null on any result other than a picked object, and that null maps
            // to cancel.
            value = BlockInstanceGetter.GetBlockInstance();
            return value != null ? GH_GetterResult.success : GH_GetterResult.cancel;
        }

        // Prompt for multiple block references
        protected override GH_GetterResult Prompt_Plural(ref List<BlockInstanceGoo> values)
        {
            var items = BlockInstanceGetter.GetBlockInstances();

            // A null or empty pick cancels and leaves the caller's list untouched. Otherwise the
            // picks are appended to an existing list, or a new list is made.
            if (items == null || items.Count == 0)
                return GH_GetterResult.cancel;

            if (values == null)
                values = new List<BlockInstanceGoo>(items);
            else
                values.AddRange(items);

            return GH_GetterResult.success;
        }

        // 静态类，封装交互逻辑
        static class BlockInstanceGetter
        {
            public static BlockInstanceGoo GetBlockInstance()
            {
                var go = new GetObject();
                // The filter limits picking to instance references, and only the first picked
                // object is used.
                go.GeometryFilter = ObjectType.InstanceReference;
                go.SetCommandPrompt("Block to reference");
                if (go.Get() == GetResult.Object)
                {
                    var blockInstance = BlockInstance.CreateFrom(go.Object(0).ObjectId);
                    return new BlockInstanceGoo { Value = blockInstance };
                }

                return null;
            }

            public static List<BlockInstanceGoo> GetBlockInstances()
            {
                var go = new GetObject();
                go.GeometryFilter = ObjectType.InstanceReference;
                go.SetCommandPrompt("Blocks to reference");
                // With a minimum of 1 and a maximum of 0, RhinoCommon accepts any number of
                // objects as long as there is at least one.
                if (go.GetMultiple(1, 0) == GetResult.Object)
                {
                    var list = new List<BlockInstanceGoo>();
                    int i;
                    // Every selected object is wrapped, in selection order.
                    for (i = 0; i <= go.ObjectCount - 1; i++)
                    {
                        var blockInstance = BlockInstance.CreateFrom(go.Object(i).ObjectId);
                        list.Add(new BlockInstanceGoo { Value = blockInstance });
                    }

                    return list;
                }

                return null;
            }
        }

        public void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids)
        {
            BakeGeometry(doc, null, obj_ids);
        }

        public void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            // The using declaration disposes the context when the method exits, including the
            // early return after the fast path.
            using var _ = new GeneralBakeTemporaryContext(doc);
            // The export context is read after the temporary context has been created and is
            // passed to each item's bake.
            var exportContext = ExportContextUtility.CurrentContext;
            // Items the fast path has reached, so the default loop does not bake them again.
            var reached = 0;

            if (_internalDataAccessor != null)
            {
                try
                {
                    foreach (var kvp in _internalDataAccessor(m_data))
                    {
                        foreach (var goo in kvp.Value)
                        {
                            // 处理单个 BlockInstanceGoo
                            if (goo == null) continue;
                            // The count goes up before the bake call. An item whose bake throws is
                            // therefore counted, and the fallback loop skips it along with the
                            // items before it.
                            reached++;
                            
                            // Only items whose bake reports success add an id.
                            if (goo.BakeGeometry(exportContext, att, out var blockid))
                                obj_ids.Add(blockid);
                        }
                    }

                    // The catch below only swallows the exception. Ids added before a failure stay
                    // in obj_ids, and the default loop goes on after the items already reached.
                    return;
                }
                catch
                {
                }
            }


            // default loop
            foreach (var goo in m_data)
            {
                // 处理单个 BlockInstanceGoo
                if (goo == null) continue;
                // The postfix decrement tests the old value. With 5 non-null items and a throw on
                // the third, reached is 3, so the fallback loop skips three items and bakes the
                // fourth and fifth. This matches only if the enumerator visits non-null items in
                // the same order as the internal lists. Nulls are skipped before this test in both
                // loops, so they never use up a count.
                if (reached-- > 0) continue;
                
                if (goo.BakeGeometry(exportContext, att, out var blockid))
                    obj_ids.Add(blockid);
            }
        }

        public void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Nothing is drawn when the parameter is empty or locked.
            if (m_data.IsEmpty || Locked) return;

            // The wire colour depends on whether the top-level attributes are selected.
            var arg = new GH_PreviewWireArgs(args.Viewport, args.Display,
                Attributes.GetTopLevel.Selected
                    ? args.WireColour_Selected
                    : args.WireColour, args.DefaultCurveThickness);

            if (_internalDataAccessor != null)
            {
                try
                {
                    // No count of reached items is kept here. If an item throws partway through,
                    // the fallback loop draws every item again, including those already drawn.
                    foreach (var kvp in _internalDataAccessor(m_data))
                    foreach (var goo in kvp.Value)
                        goo?.DrawViewportWires(arg);
                    return;
                }
                catch
                {
                    // ignored
                }
            }


            // default loop
            foreach (var goo in m_data)
                goo?.DrawViewportWires(arg);
        }

        public void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (m_data.IsEmpty || Locked) return;
            // Mesh previews use the selected shade material when the top-level attributes are
            // selected, and the normal one otherwise.
            var args2 = new GH_PreviewMeshArgs(args.Viewport, args.Display,
                Attributes.GetTopLevel.Selected
                    ? args.ShadeMaterial_Selected
                    : args.ShadeMaterial, args.MeshingParameters);

            if (_internalDataAccessor != null)
            {
                try
                {
                    foreach (var kvp in _internalDataAccessor(m_data))
                    foreach (var goo in kvp.Value)
                        goo?.DrawViewportMeshes(args2);
                    return;
                }
                catch
                {
                    // ignored
                }
            }


            // default loop
            foreach (var goo in m_data)
                goo?.DrawViewportMeshes(args2);
        }

        public override void ClearData()
        {
            ClearInternalCaches();
            base.ClearData();
        }

        private void ClearInternalCaches()
        {
            // Like the preview and bake paths, a missing or throwing accessor falls back to the
            // enumerator. Caches are cleared before base.ClearData drops the items, because
            // afterwards they can no longer be reached.
            if (_internalDataAccessor != null)
            {
                try
                {
                    // A null internal structure returns at once. In that case no caches are
                    // cleared, and the enumerator fallback below is not used either.
                    if (_internalDataAccessor(m_data) is not { } internalStructure)
                        return;

                    foreach (var kvp in internalStructure)
                    foreach (var goo in kvp.Value)
                        goo?.ClearCaches();
                    return;
                }
                catch
                {
                    // ignored
                }
            }

            // Reached only when the accessor is null or threw.
            foreach (var goo in m_data)
                goo?.ClearCaches();
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            // These wire and data-shaping items are added for every parameter kind, before the
            // point where output parameters return early.
            Menu_AppendWireDisplay(menu);
            Menu_AppendDisconnectWires(menu);
            Menu_AppendPrincipalParameter(menu);
            Menu_AppendReverseParameter(menu);
            Menu_AppendFlattenParameter(menu);
            Menu_AppendGraftParameter(menu);
            Menu_AppendSimplifyParameter(menu);
            Menu_AppendSeparator(menu);

            // Prompting menu items are not added to output parameters.
            if (Kind == GH_ParamKind.output) return;
            Menu_AppendPromptOne(menu);
            Menu_AppendPromptMore(menu);
            Menu_AppendManageCollection(menu);

            Menu_AppendSeparator(menu);
            Menu_AppendDestroyPersistent(menu);
            Menu_AppendExtractParameter(menu);
        }

        /// <summary>
        /// Icon used in light mode.
        /// </summary>
        protected override Bitmap LightModeIcon => ComponentIcon.BlkInst;
    }
}
