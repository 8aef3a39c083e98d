/*
 * Abstract base for block definitions. Subclasses supply the inner geometry, nested instances,
 * preview data and ApplyTo, which places the definition into an export target. GetGeometricGoos
 * and FilterGetGeometricGoos turn that content into goo wrappers: geometry is copied shallowly,
 * and nested blocks are either expanded or emitted as duplicated instances. EnsureReferenceIndex
 * ties the index and guid filled by ApplyTo to one export context through its runtime id, so a new
 * context clears them and resolves again. GetInDocIndexForGeneralBaking caches its baking index
 * only while VolatileState.Enabled is set.
 */
using System;
using System.Collections.Generic;
using Grasshopper.GUI.Canvas;
using Pancake.GH.Params;
using Pancake.Interfaces;
using Pancake.Utility;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Pancake.Block
{
    public abstract class BlockDefinition : IBlockContent, ILazyAttribute, INameCapable
    {
        /// <summary>
        /// Runtime id of the last context seen by EnsureReferenceIndex. It starts null, so the
        /// first call always differs from any id and resets the index and guid.
        /// </summary>
        private ulong? _lastContextSN = null;

        /// <summary>
        /// Index of this definition in the current export target, set by ApplyTo. Null means
        /// unresolved, and EnsureReferenceIndex reports exactly that.
        /// </summary>
        protected int? _inDocIndex = null;

        /// <summary>
        /// Guid of the definition in the current export target. It is exposed as SessionGuid and
        /// cleared together with the index when the context changes.
        /// </summary>
        protected Guid? _inDocGuid = null;

        /// <summary>
        /// Baking index cache. It is read and written only when VolatileState.Enabled; otherwise
        /// the index is rebuilt on every call.
        /// </summary>
        private VolatileCache<int> _inDocIndexForGeneralBaking
            = new VolatileCache<int>();

        public abstract Mesh GetPreviewMesh();

        public abstract IEnumerable<InBlockGeometry> GetInsideGeometry();

        public abstract IEnumerable<InBlockNestedBlock> GetNestedBlocks();

        public IEnumerable<RhinoGeometryGoo> GetGeometricGoos(bool recursive = false)
        {
            foreach (var inBlkGeo in GetInsideGeometry())
            {
                // Shallow duplicates keep the definition's own geometry object out of the returned
                // goo. Each goo still carries the item's in-definition id and attributes.
                var newGeo = inBlkGeo.Geometry.DuplicateShallow();
                yield return new RhinoGeometryGoo
                {
                    GeometricGoo = Conversion.ToGoo(newGeo),
                    InDefinitionGuid = inBlkGeo.InDefinitionGuid,
                    Attributes = inBlkGeo.Attributes,
                };
            }

            // In recursive mode each nested block is replaced by the goos its own
            // GetGeometricGoos(true) yields, so its own ids and attributes are used rather than
            // this level's entries. Otherwise each nested block is returned as one duplicated
            // instance.
            if (recursive)
            {
                foreach (var inBlkBlk in GetNestedBlocks())
                {
                    foreach (var geo in inBlkBlk.NestedBlock.GetGeometricGoos(true))
                        yield return geo;
                }
            }
            else
            {
                foreach (var inBlkBlk in GetNestedBlocks())
                {
                    var newBlk = inBlkBlk.NestedBlock.Duplicate();
                    yield return new RhinoGeometryGoo
                    {
                        GeometricGoo = Conversion.ToGoo(newBlk),
                        InDefinitionGuid = inBlkBlk.InDefinitionGuid,
                        Attributes = inBlkBlk.Attributes,
                    };
                }
            }
        }

        /// <summary>
        /// A geometry item is dropped only on Ignore. For a nested block, DigInto expands it, but
        /// only in recursive mode; any other result returns it as a single instance.
        /// </summary>
        public IEnumerable<RhinoGeometryGoo> FilterGetGeometricGoos
            (bool recursive, Func<GeometryBase, FilterResult> filterGeo,
            Func<BlockInstance, FilterResult> filterBlk)
        {
            foreach (var inBlkGeo in GetInsideGeometry())
            {
                // The filter sees the raw geometry before duplication, so ignored items are never
                // copied.
                if (filterGeo(inBlkGeo.Geometry) is FilterResult.Ignore) continue;

                var newGeo = inBlkGeo.Geometry.DuplicateShallow();
                yield return new RhinoGeometryGoo
                {
                    GeometricGoo = Conversion.ToGoo(newGeo),
                    InDefinitionGuid = inBlkGeo.InDefinitionGuid,
                    Attributes = inBlkGeo.Attributes,
                };
            }

            if (recursive)
            {
                foreach (var inBlkBlk in GetNestedBlocks())
                {
                    var result = filterBlk(inBlkBlk.NestedBlock);
                    if (result is FilterResult.Ignore) continue;

                    if (result is FilterResult.DigInto)
                    {
                        // Expansion calls the unfiltered GetGeometricGoos(true), so neither filter
                        // is applied below this level.
                        foreach (var blkGeo in inBlkBlk.NestedBlock.GetGeometricGoos(true))
                            yield return blkGeo;
                    }
                    else
                    {
                        yield return new RhinoGeometryGoo
                        {
                            GeometricGoo = Conversion.ToGoo(inBlkBlk.NestedBlock.Duplicate()),
                            InDefinitionGuid = inBlkBlk.InDefinitionGuid,
                            Attributes = inBlkBlk.Attributes,
                        };
                    }
                }
            }
            else
            {
                // In non-recursive mode DigInto and any other non-Ignore result both yield the
                // instance itself.
                foreach (var inBlkBlk in GetNestedBlocks())
                {
                    if (filterBlk(inBlkBlk.NestedBlock) is FilterResult.Ignore)
                        continue;

                    yield return new RhinoGeometryGoo
                    {
                        GeometricGoo = Conversion.ToGoo(inBlkBlk.NestedBlock.Duplicate()),
                        InDefinitionGuid = inBlkBlk.InDefinitionGuid,
                        Attributes = inBlkBlk.Attributes,
                    };
                }
            }
        }

        public abstract BoundingBox BoundingBox { get; }

        public abstract string Name { get; }

        public abstract string ReferenceIdentifier { get; }

        public abstract bool IsReferenced { get; }

        public abstract string TypeName { get; }

        public abstract PreviewContent GetPreviewContentObject();

        public abstract void GetExtraPreviewObjects
            (out List<Curve> listOfCrvs, out List<Line> listOfLines,
             out List<Point3d> listOfPts);

        public abstract void ApplyTo(IExportContext context);

        internal Guid? SessionGuid => _inDocGuid;

        public int? InDocumentIndex => _inDocIndex;

        /// <summary>
        /// Returns whether an index is known for the given context. Example: a second call with the
        /// same UniqueRuntimeId and an index already set skips ApplyTo. If ApplyTo left the index
        /// null, each later call retries it.
        /// </summary>
        public bool EnsureReferenceIndex(IExportContext context)
        {
            var sn = context.UniqueRuntimeId;
            if (sn != _lastContextSN)
            {
                _lastContextSN = context.UniqueRuntimeId;
                _inDocIndex = null;
                _inDocGuid = null;
            }

            // ApplyTo is expected to fill _inDocIndex, and _inDocGuid where it can. The check
            // after it reads the outcome.
            if (_inDocIndex is null)
                ApplyTo(context);

            return _inDocIndex.HasValue;
        }

        protected abstract InstanceDefinition ConstructForGeneralBaking(RhinoDoc doc);

        /// <summary>
        /// Returns -1 when ConstructForGeneralBaking yields null. A null result is stored as an
        /// empty cache value, so the next call constructs again instead of reusing the failure.
        /// </summary>
        public int GetInDocIndexForGeneralBaking(RhinoDoc doc)
        {
            if (!VolatileState.Enabled)
                return ConstructForGeneralBaking(doc)?.Index ?? -1;

            var cached = _inDocIndexForGeneralBaking.Value;
            if (cached.HasValue) return cached.Value;

            // The field is taken by reference, so the assignment writes into the field itself.
            ref var cache = ref _inDocIndexForGeneralBaking;
            cache.Value = cached = ConstructForGeneralBaking(doc)?.Index;
            return cached ?? -1;
        }

        public BlockDefinitionGoo AsGoo() => new BlockDefinitionGoo { Value = this };

        protected BlockDefinition() { }
    }
}
