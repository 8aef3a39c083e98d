/*
 * Holds an in-memory block definition built from Grasshopper geometry and exports it to a Rhino
 * document or a File3dm. Create splits the input into plain geometry and nested block instances,
 * each with its own parallel attribute list. It also computes the bounding box and assigns a
 * runtime id, and equality and hashing rest on that id alone. Preview data is derived from the
 * same lists: a lazily cached merged mesh, plus curves, lines and points gathered from the
 * definition and its nested instances. ApplyTo chooses the document or File3dm construction path
 * by context type; each path resolves name conflicts by strategy, builds geometry and attributes,
 * adds the definition and records its index and id. CleanAnonymousBlocks deletes generated
 * anonymous definitions that are no longer used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Pancake.GH.Attribute;
using Pancake.GH.Params;
using Pancake.Helper;
using Pancake.Interfaces;
using Pancake.Utility;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using InstanceDefinitionTable = Rhino.DocObjects.Tables.InstanceDefinitionTable;

namespace Pancake.Block
{
    public sealed class BlockDefinitionVirtual : BlockDefinition, IEquatable<BlockDefinitionVirtual>
    {
        /// <summary>
        /// Anonymous definitions are named with this prefix on export, and CleanAnonymousBlocks
        /// matches it with an ordinal StartsWith to find what it may delete.
        /// </summary>
        public const string AnonymousBlockNamePrefix = "_PancakeAnonymousBlock ";

        /// <summary>
        /// Set only by Create; while null, BoundingBox reports BoundingBox.Unset.
        /// </summary>
        private BoundingBox? _bbox;

        /// <summary>
        /// Geometry and GeometryAttributes are filled in step by Create and read with one shared
        /// index in GenerateGeometryAndAttributes, so they must keep the same length and order.
        /// </summary>
        internal List<IGH_GeometricGoo> Geometry { get; } = new List<IGH_GeometricGoo>();

        /// <summary>
        /// Paired the same way with NestedBlockAttributes: entry i of one list belongs to entry i
        /// of the other.
        /// </summary>
        internal List<BlockInstance> NestedBlockInstances { get; } = new List<BlockInstance>();

        internal List<GhObjAttr> GeometryAttributes { get; } = new List<GhObjAttr>();
        internal List<GhObjAttr> NestedBlockAttributes { get; } = new List<GhObjAttr>();

        /// <summary>
        /// Instances come only from Create, which sets the bounding box and UniqueRuntimeId.
        /// </summary>
        private BlockDefinitionVirtual()
        {
        }

        public override BoundingBox BoundingBox => _bbox ?? BoundingBox.Unset;

        /// <summary>
        /// Items held in memory report no attributes and an empty in-definition GUID.
        /// </summary>
        public override IEnumerable<InBlockGeometry> GetInsideGeometry() =>
            Geometry.Select(x => new InBlockGeometry
            {
                Geometry = (GeometryBase)x.ScriptVariable(),
                Attributes = null,
                InDefinitionGuid = Guid.Empty
            });

        public override IEnumerable<InBlockNestedBlock> GetNestedBlocks() =>
            NestedBlockInstances.Select(x => new InBlockNestedBlock
            {
                NestedBlock = x,
                Attributes = null,
                InDefinitionGuid = Guid.Empty
            });

        private const string Unnamed = "<Anonymous>";
        private string _name;

        /// <summary>
        /// The fallback text appears only here; IsAnonymous and ToString test _name itself, so a
        /// definition reported as "&lt;Anonymous&gt;" is still anonymous on export.
        /// </summary>
        public override string Name => _name ?? Unnamed;

        /// <summary>
        /// Passing null makes the definition anonymous again, so export will generate a prefixed
        /// name for it.
        /// </summary>
        public void SetName(string newName)
        {
            _name = newName;
        }

        private Mesh _previewMesh;

        /// <summary>
        /// The merged mesh is built on first request and then reused; nothing in this class clears
        /// it, so it reflects the contents at that first call.
        /// </summary>
        public override Mesh GetPreviewMesh()
        {
            if (_previewMesh != null)
                return _previewMesh;

            GeneratePreviewMesh();
            return _previewMesh;
        }

        /// <summary>
        /// Meshes each plain item, skips those Conversion.CreateMesh cannot mesh, appends each
        /// nested instance's preview mesh, then merges everything into one mesh.
        /// </summary>
        private void GeneratePreviewMesh()
        {
            var meshes = new List<Mesh>();

            foreach (var geo in Geometry)
            {
                var mesh = Conversion.CreateMesh(geo);
                if (mesh != null)
                    meshes.Add(mesh);
            }

            int blocksCount = NestedBlockInstances.Count;
            for (int i = 0; i < blocksCount; i++)
            {
                var mesh = NestedBlockInstances[i].GetPreviewMesh();
                if (mesh != null)
                    meshes.Add(mesh);
            }

            _previewMesh = Conversion.MergeMeshes(meshes);

            meshes.Clear();
        }

        public override string ToString()
        {
            if (_name == null)
                return "Anonymous Block Definition";
            return "Virtual Block Definition: " + _name;
        }

        public string Description { get; set; }

        /// <summary>
        /// geometryAttributes may be null; otherwise it must match geometry in length or an
        /// InvalidOperationException is thrown. Example: inputs [curve, block instance, brep] with
        /// attributes [a, b, c] give Geometry [curve, brep] with [a, c] and NestedBlockInstances
        /// [instance] with [b].
        /// </summary>
        public static BlockDefinitionVirtual Create([NotNull] List<IGH_GeometricGoo> geometry,
            [CanBeNull] List<GhObjAttr> geometryAttributes)
        {
            if (geometry == null)
                throw new ArgumentNullException(nameof(geometry));

            // Starts empty, and each valid box is unioned in. With no valid item it stays Empty,
            // so BoundingBox returns Empty rather than Unset.
            var bb = BoundingBox.Empty;

            var blockDef = new BlockDefinitionVirtual();

            var hasGeoAttr = geometryAttributes != null;

            if (hasGeoAttr && geometry.Count != geometryAttributes.Count)
                throw new InvalidOperationException("Length of attributes mismatches.");

            for (int i = 0; i < geometry.Count; i++)
            {
                var goo = geometry[i];
                var attr = hasGeoAttr ? geometryAttributes[i] : null;

                // Block instance goo goes to the nested list and is exported as an instance
                // reference; every other goo is treated as plain geometry.
                if (goo is BlockInstanceGoo blk)
                {
                    blockDef.NestedBlockInstances.Add(blk.Value);
                    blockDef.NestedBlockAttributes.Add(attr);
                }
                else
                {
                    blockDef.Geometry.Add(goo);
                    blockDef.GeometryAttributes.Add(attr);
                }
            }


            // Items with invalid boxes are left out so they cannot distort the union.
            foreach (IGH_GeometricGoo geo in blockDef.Geometry)
            {
                var geoBbox = geo.Boundingbox;
                if (geoBbox.IsValid)
                    bb.Union(geoBbox);
            }

            foreach (var nestedBlock in blockDef.NestedBlockInstances)
            {
                var blockBB = nestedBlock.GetBoundingBox();
                if (blockBB.IsValid)
                    bb.Union(blockBB);
            }


            blockDef._bbox = bb;
            // A fresh id per Create means two definitions with identical content still compare
            // unequal.
            blockDef.UniqueRuntimeId = RandomNameGenerator.GenerateUniqueRuntimeId();
            return blockDef;
        }

        /// <summary>
        /// Combines this definition's curves, lines and points with those of each nested instance's
        /// definition, moved by that instance's Xform, so nested wires and points preview in place.
        /// </summary>
        public override PreviewContent GetPreviewContentObject()
        {
            var content = new PreviewContent();
            GetExtraPreviewObjects(out var crvs, out var lines, out var pts);
            foreach (var nested in NestedBlockInstances)
            {
                nested.Definition.GetExtraPreviewObjects(out var crvs2, out var lines2, out var pts2);
                crvs2 = crvs2.CloneTransformed(nested.Xform);
                lines2.TransformDispatched(nested.Xform);
                pts2.TransformDispatched(nested.Xform);
                ListExtensions.LazyAddRange(ref crvs, crvs2);
                ListExtensions.LazyAddRange(ref lines, lines2);
                ListExtensions.LazyAddRange(ref pts, pts2);
            }

            // Empty lists become null, so consumers see null whenever a kind of object is absent.
            content.Curves = crvs.NullIfEmpty();
            content.Points = pts.NullIfEmpty();
            content.Lines = lines.NullIfEmpty();
            return content;
        }

        /// <summary>
        /// Each output list stays null until its first matching item. Points, lines and curve-like
        /// goo are gathered; any other goo type is skipped here and appears only in the preview
        /// mesh.
        /// </summary>
        public override void GetExtraPreviewObjects(out List<Curve> listOfCrvs, out List<Line> listOfLines,
            out List<Point3d> listOfPts)
        {
            listOfCrvs = null;
            listOfLines = null;
            listOfPts = null;
            foreach (IGH_GeometricGoo goo in Geometry)
            {
                if (goo is GH_Point g_p)
                {
                    ListExtensions.LazyAdd(ref listOfPts, g_p.Value);
                    continue;
                }

                if (goo is GH_Line g_l)
                {
                    ListExtensions.LazyAdd(ref listOfLines, g_l.Value);
                    continue;
                }

                if (goo is GH_Curve g_c)
                {
                    // A shallow duplicate puts a separate curve object in the list rather than the
                    // goo's own instance.
                    ListExtensions.LazyAdd(ref listOfCrvs, g_c.Value.DuplicateShallow() as Curve);
                    continue;
                }

                if (goo is GH_Arc g_a)
                {
                    // Arcs, circles and rectangles are converted to curves so that all curve-like
                    // items share one curve list.
                    ListExtensions.LazyAdd(ref listOfCrvs, g_a.Value.ToNurbsCurve());
                    continue;
                }

                if (goo is GH_Circle g_ci)
                {
                    ListExtensions.LazyAdd(ref listOfCrvs, g_ci.Value.ToNurbsCurve());
                    continue;
                }

                if (goo is GH_Rectangle g_r)
                {
                    ListExtensions.LazyAdd(ref listOfCrvs, g_r.Value.ToPolyline().ToPolylineCurve());
                    continue;
                }
            }
        }

        public bool IsAnonymous => _name == null;

        #region Nominal ID cannot be changed

        /// <summary>
        /// Assigned in Create and the only value used by Equals and GetHashCode.
        /// </summary>
        public ulong UniqueRuntimeId { get; private set; }

        public override string ReferenceIdentifier => null;

        public override bool IsReferenced => false;

        public override string TypeName => null;

        /// <summary>
        /// The doc argument is not used; the target document comes from the current export context.
        /// </summary>
        protected override InstanceDefinition ConstructForGeneralBaking(RhinoDoc doc)
        {
            return ConstructInDoc(ExportContextUtility.CurrentContext);
        }

        private InstanceDefinition ConstructInDoc([NotNull] IExportContext context)
        {
            // ActiveRhinoDoc contexts write to the active document, and any other context type
            // passed here writes to TargetRhinoDoc.
            var doc = context.Type == ExportContextType.ActiveRhinoDoc
                ? context.ActiveRhinoDoc
                : context.TargetRhinoDoc;
            InstanceDefinitionTable insTable = doc.InstanceDefinitions;

            // Falls back to the default strategy when the context gives none.
            var strategy = context?.ConflictStrategy ?? ExportContextUtility.DefaultConflictStrategy;

            string name;
            // Anonymous definitions always receive an unused prefixed name, so they never reach
            // conflict handling.
            if (IsAnonymous)
            {
                name = FindNextAvailableAnonymousName(insTable);
            }
            else
            {
                name = Name;
                var oldDef = insTable.Find(name);
                if (oldDef != null)
                {
                    // The conflict is reported first, whatever the strategy; the switch then
                    // decides the outcome.
                    context?.ErrorHost?.ReportNameConflict(nameof(BlockDefinitionVirtual), name, strategy);
                    switch (strategy)
                    {
                        case ConflictResolvingStrategy.Rename:
                            // Rhino's table supplies an unused name derived from the wanted one.
                            name = insTable.GetUnusedInstanceDefinitionName(name);
                            break;

                        case ConflictResolvingStrategy.Overwrite:
                        {
                            // A referenced definition cannot be modified, so the conflict is
                            // reported as unresolvable and null is returned.
                            if (oldDef.IsReference)
                            {
                                context?.ErrorHost?.ReportUnresolvableNameConflict(nameof(BlockDefinitionVirtual), name,
                                    strategy, "A same-named block is referenced. It cannot be overwritten.");
                                return null;
                            }

                            var index = oldDef.Index;

                            GenerateGeometryAndAttributes(context, out var geos, out var attribs);
                            // Items without their own attributes get the same defaults as on the
                            // add path below.
                            FillDefaultAttributes(attribs, doc.CreateDefaultAttributes);

                            // The existing definition keeps its index and receives the new
                            // geometry and attributes.
                            insTable.ModifyGeometry(index, geos, attribs);

                            return insTable[index];
                        }

                        case ConflictResolvingStrategy.UseExisting:
                        {
                            if (oldDef.IsReference)
                            {
                                context?.ErrorHost?.ReportUnresolvableNameConflict(nameof(BlockDefinitionVirtual), name,
                                    strategy, "A same-named block is referenced. It cannot be overwritten.");
                                return null;
                            }

                            // The existing definition is returned as is, and none of this
                            // definition's geometry is built.
                            return oldDef;
                        }

                        // Both return null, so ApplyTo records no index or id.
                        case ConflictResolvingStrategy.Ignore:
                        case ConflictResolvingStrategy.Abort:
                            return null;
                    }
                }
            }

            GenerateGeometryAndAttributes(context, out var geos2, out var attribs2);
            FillDefaultAttributes(attribs2, doc.CreateDefaultAttributes);

            // New definitions use the origin as base point and an empty description when
            // Description is null.
            int index2 = insTable.Add(name, Description ?? string.Empty, Point3d.Origin, geos2, attribs2);
            return insTable[index2];
        }

        /// <summary>
        /// Mirrors ConstructInDoc for a File3dm, with these differences: Rename appends a random
        /// suffix to the name, Overwrite is always reported as unresolvable, UseExisting returns
        /// the match without checking whether it is referenced, and missing attributes default to
        /// new ObjectAttributes.
        /// </summary>
        private InstanceDefinitionGeometry ConstructInFile3dm([NotNull] IExportContext context)
        {
            var file3dm = context?.ActiveFile3dm;
            var insTable = file3dm?.AllInstanceDefinitions;

            var strategy = context?.ConflictStrategy ?? ExportContextUtility.DefaultConflictStrategy;

            string name;
            if (IsAnonymous)
            {
                name = FindNextAvailableAnonymousName(insTable);
            }
            else
            {
                name = Name;
                var existed = insTable.FindName(name);
                if (existed != null)
                {
                    context?.ErrorHost?.ReportNameConflict(nameof(BlockDefinitionVirtual), name, strategy);
                    switch (strategy)
                    {
                        case ConflictResolvingStrategy.Rename:
                            // The taken name itself becomes the prefix, so the result is that name
                            // followed directly by a RandomNameGenerator.Generate16 string, with
                            // no separating space.
                            name = FindNextAvailableAnonymousName(insTable, name);
                            break;

                        case ConflictResolvingStrategy.Overwrite:
                            // CCL does not expose API to modify instance definitions in CommonComponentTable<File3dmObject>.
                            // So currently it is not supported.
                            context?.ErrorHost?.ReportUnresolvableNameConflict(nameof(BlockDefinitionVirtual), name,
                                strategy, "Overwriting block is not supported by File3dm.");
                            return null;

                        case ConflictResolvingStrategy.UseExisting:
                        {
                            return existed;
                        }


                        case ConflictResolvingStrategy.Ignore:
                        case ConflictResolvingStrategy.Abort:
                            return null;
                    }
                }
            }

            GenerateGeometryAndAttributes(context, out var geos, out var attribs);
            FillDefaultAttributes(attribs, () => new ObjectAttributes());

            int index = insTable.Add(name, Description ?? string.Empty, Point3d.Origin, geos, attribs);
            return insTable[index];
        }

        /// <summary>
        /// Replaces only null entries. A single default object is created on the first null and
        /// shared by every null slot, with its layer index set to 0.
        /// </summary>
        private static void FillDefaultAttributes(List<ObjectAttributes> attribs, Func<ObjectAttributes> createDefault)
        {
            ObjectAttributes createdAttributes = null;
            for (int i = 0; i < attribs.Count; i++)
                if (attribs[i] == null)
                {
                    if (createdAttributes == null)
                        createdAttributes = createDefault();
                    // We don't know why it must be on the first layer.
                    // Without setting it, some plugins freaking fail.
                    createdAttributes.LayerIndex = 0;
                    attribs[i] = createdAttributes;
                }
        }

        /// <summary>
        /// Builds the lists passed to the instance definition table: plain geometry first, then
        /// instance references, each paired with its constructed attributes. An item that cannot be
        /// converted is reported and skipped together with its attribute, so both output lists stay
        /// aligned.
        /// </summary>
        private void GenerateGeometryAndAttributes([CanBeNull] IExportContext context, out List<GeometryBase> geos,
            out List<ObjectAttributes> attributes)
        {
            var geosInner = new List<GeometryBase>();
            var attributesInner = new List<ObjectAttributes>();

            geos = geosInner;
            attributes = attributesInner;

            // Both lists are sized for the case where every item converts.
            geosInner.Capacity = attributesInner.Capacity = Geometry.Count + NestedBlockInstances.Count;

            for (int i = 0; i < Geometry.Count; i++)
            {
                var v = Geometry[i];
                var a = GeometryAttributes[i];

                // Items that may carry lazy attributes get EnsureReferenceIndex(context) run on
                // those attributes before anything is constructed.
                if (v is IMayContainLazyObject lazy)
                {
                    var lazyAttr = lazy.GetLazyAttributeIfAvailable();
                    lazyAttr?.EnsureReferenceIndex(context);
                }

                // The script value is used directly when it is already a GeometryBase; otherwise
                // GH_Convert tries to convert it, and a null result is reported and skipped.
                var data = v.ScriptVariable();
                if (!(data is GeometryBase g))
                {
                    g = GH_Convert.ToGeometryBase(data);
                    if (g == null)
                    {
                        context?.ErrorHost.ReportInvalidGeometryObject(data);
                        continue;
                    }
                }

                geosInner.Add(g);
                attributesInner.Add(a?.Construct(context));
            }

            for (int i = 0; i < NestedBlockInstances.Count; i++)
            {
                var b = NestedBlockInstances[i];
                var a = NestedBlockAttributes[i];

                // A nested virtual definition gets EnsureReferenceIndex(context) before its
                // SessionGuid is read for the reference below.
                if (b.Definition is BlockDefinitionVirtual blockDef)
                    blockDef.EnsureReferenceIndex(context);

                // A definition without a SessionGuid cannot be referenced, so it is reported and
                // its instance dropped.
                var guid = b.Definition?.SessionGuid;
                if (!guid.HasValue)
                {
                    context?.ErrorHost.ReportInvalidDefinition(b.Definition);
                    continue;
                }

                // The nested instance is exported as a reference to its definition's GUID,
                // carrying the instance transform.
                var insR = new InstanceReferenceGeometry(guid.Value, b.Xform);
                geosInner.Add(insR);
                attributesInner.Add(a?.Construct(context));
            }
        }


        /// <summary>
        /// For document tables, Rhino's GetUnusedInstanceDefinitionName produces the free name from
        /// the prefix.
        /// </summary>
        private static string FindNextAvailableAnonymousName(InstanceDefinitionTable idefTable,
            string prefix = AnonymousBlockNamePrefix)
        {
            return idefTable.GetUnusedInstanceDefinitionName(prefix);
        }

        /// <summary>
        /// For File3dm tables, up to 100 random suffixes are tried after the prefix, and the first
        /// unused name is returned; if all 100 are taken, InvalidOperationException is thrown.
        /// </summary>
        private static string FindNextAvailableAnonymousName(File3dmInstanceDefinitionTable idefTable,
            string prefix = AnonymousBlockNamePrefix)
        {
            const int TryCount = 100;
            for (int i = 0; i < TryCount; i++)
            {
                var name = prefix + RandomNameGenerator.Generate16();
                if (idefTable.FindName(name) == null)
                    return name;
            }

            throw new InvalidOperationException(
                $"Cannot find a good anonymous name after {TryCount} times. Something goes wrong.");
        }

        #endregion


        /// <summary>
        /// Hashing matches Equals: both use only UniqueRuntimeId.
        /// </summary>
        public override int GetHashCode()
        {
            return UniqueRuntimeId.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is BlockDefinitionVirtual v && Equals(v);
        }

        public bool Equals(BlockDefinitionVirtual other)
        {
            return this.UniqueRuntimeId == other.UniqueRuntimeId;
        }


        // For ExportCommand

        public override void ApplyTo(IExportContext context)
        {
            // Both document context types go through ConstructInDoc and RhinoDocToFile3dm goes
            // through ConstructInFile3dm; on success the created or reused definition's index and
            // id are stored. Any other context type does nothing.
            switch (context.Type)
            {
                case ExportContextType.ActiveRhinoDoc:
                {
                    var idef = ConstructInDoc(context);
                    if (idef != null)
                    {
                        _inDocIndex = idef.Index;
                        _inDocGuid = idef.Id;
                    }

                    break;
                }

                case ExportContextType.RhinoDocToRhinoDoc:
                {
                    var idef = ConstructInDoc(context);
                    if (idef != null)
                    {
                        _inDocIndex = idef.Index;
                        _inDocGuid = idef.Id;
                    }

                    break;
                }

                case ExportContextType.RhinoDocToFile3dm:
                {
                    var idef = ConstructInFile3dm(context);
                    if (idef != null)
                    {
                        _inDocIndex = idef.Index;
                        _inDocGuid = idef.Id;
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Collects live, non-reference, non-system definitions whose names start with the
        /// anonymous prefix, orders them with BlockDependencyWalker, and deletes those no longer in
        /// use.
        /// </summary>
        public static void CleanAnonymousBlocks(RhinoDoc doc)
        {
            List<InstanceDefinition> anonymousBlocks = null;
            foreach (var idef in doc.InstanceDefinitions)
            {
                if (idef.IsDeleted || idef.IsReference || idef.IsSystemComponent)
                    continue;
                var name = idef.Name;
                if (string.IsNullOrEmpty(name))
                    continue;
                if (name.StartsWith(AnonymousBlockNamePrefix, StringComparison.Ordinal))
                    ListExtensions.LazyAdd(ref anonymousBlocks, idef);
            }

            // Returns early when no prefixed definition was found, so the walker never runs.
            if (anonymousBlocks.IsEmpty())
                return;

            var walker = new BlockDependencyWalker();
            walker.Calculate(anonymousBlocks);
            var list = walker.ResultInDocBlocks;
            // ResultInDocBlocks is walked from its last entry to its first; each entry is looked
            // up again, and only definitions for which InUse(2) is false are deleted.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var del = list[i];
                var idef = doc.InstanceDefinitions.Find(del, true);
                if (idef != null)
                    if (!idef.InUse(2))
                        doc.InstanceDefinitions.Delete(idef);
            }
        }
    }
}
