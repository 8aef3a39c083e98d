/*
 * Wraps a Rhino extrusion for Grasshopper, either as a copy held in memory or as a reference by
 * the id of a Rhino document object. Referenced values are loaded and duplicated from the document
 * through LoadGeometry, and only their id is written when saving, so Read can restore a value only
 * by loading it again from the document. The clipping box is computed on first use and the shaded
 * mesh on the first shaded draw; ClearCaches drops both. Transform returns a new unreferenced goo.
 */
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Pancake.Utility;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Pancake.Geometry
{
    /// <summary>
    /// An extrusion held by copy, or by the id of a document object that is loaded on demand. The
    /// clipping box and the shaded preview mesh are cached until ClearCaches or a transform.
    /// </summary>
    public sealed class ExtrusionGoo : GH_GeometricGoo<Extrusion>, IGH_BakeAwareData, IGH_PreviewData
    {
        public ExtrusionGoo()
        {
        }

        public ExtrusionGoo(Guid referenceId)
        {
            ReferenceID = referenceId;
            // The result is ignored, so when no matching extrusion is found the value stays null
            // while the id is kept.
            LoadGeometry();
        }

        public ExtrusionGoo(Extrusion extrusion)
        {
            // The instance is kept as given, not duplicated, and no reference id is set.
            m_value = extrusion;
        }

        public override bool IsValid => Value != null && Value.IsValid;
        public override string TypeName => "Extrusion";
        public override string TypeDescription => "Extrusion geometry";

        /// <summary>
        /// Shares the cached clipping box instead of computing its own.
        /// </summary>
        public override BoundingBox Boundingbox => ClippingBox;

        public BoundingBox ClippingBox
        {
            get
            {
                if (_clippingBox.HasValue) return _clippingBox.Value;

                // The accurate box is used; a null value caches BoundingBox.Empty, which is then
                // returned until the cache is cleared.
                var bb = Value?.GetBoundingBox(true) ?? BoundingBox.Empty;
                _clippingBox = bb;
                return bb;
            }
        }

        public override bool LoadGeometry(RhinoDoc doc)
        {
            // Fails on a null document, an unknown id or an object whose geometry is not an
            // extrusion; the copy keeps later transforms away from the document object.
            var ext = (doc?.Objects.FindId(ReferenceID)?.Geometry as Extrusion)?.Duplicate() as Extrusion;
            if (ext is null) return false;
            m_value = ext;
            // The box of the old geometry no longer applies, so it is computed again on the next
            // request.
            _clippingBox = null;
            return true;
        }

        public override IGH_GeometricGoo DuplicateGeometry()
        {
            // The reference id is carried over, so a duplicate of referenced geometry stays
            // referenced.
            return new ExtrusionGoo(m_value?.Duplicate() as Extrusion) { ReferenceID = ReferenceID };
        }

        public override IGH_Goo Duplicate() => DuplicateGeometry();

        public override BoundingBox GetBoundingBox(Transform xform)
        {
            // Not cached, since the box depends on the transform.
            return Value?.GetBoundingBox(xform) ?? BoundingBox.Empty;
        }

        /// <summary>
        /// Gives an unreferenced copy; an extrusion that cannot take the transform gives null.
        /// </summary>
        public override IGH_GeometricGoo Transform(Transform xform)
        {
            // The transform runs on a duplicate, so this goo and any referenced document object
            // are left unchanged.
            if (!(Value?.Duplicate() is Extrusion dup)) return null;
            if (!dup.Transform(xform)) return null;
            return new ExtrusionGoo(dup);
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) =>
            throw new NotSupportedException("Extrusions cannot be morphed.");

        public override string ToString()
        {
            if (Value is null) return "Null extrusion";
            return IsReferencedGeometry ? "Referenced extrusion" : "Extrusion";
        }

        public override bool CastFrom(object source)
        {
            if (source is Extrusion ext)
            {
                m_value = ext;
                return true;
            }

            if (GooHelper.TryGetGuid(source, out var guid))
            {
                ReferenceID = guid;
                return LoadGeometry();
            }

            // Tried before the generic cast so that referenced geometry keeps its link to the
            // document object.
            if (source is IGH_GeometricGoo geoGoo && geoGoo.IsReferencedGeometry)
            {
                ReferenceID = geoGoo.ReferenceID;
                if (LoadGeometry()) return true;
                // On a failed load the id is cleared, so a value obtained by the cast below counts
                // as unreferenced.
                ReferenceID = Guid.Empty;
            }

            if (GooHelper.TryGetOrCastToInstance(source, out Extrusion other))
            {
                m_value = other;
                return true;
            }

            return false;
        }

        public override object ScriptVariable() => Value;

        public override void ClearCaches()
        {
            base.ClearCaches();
            _clippingBox = null;
            _previewMesh = null;
        }

        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            if (Value is null)
            {
                obj_guid = default;
                return false;
            }

            // Null attributes fall back to the document defaults; an empty id from Rhino counts as
            // failure.
            obj_guid = doc.Objects.AddExtrusion(Value, att ?? doc.CreateDefaultAttributes());
            return obj_guid != Guid.Empty;
        }

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            var ext = Value;
            if (ext is null) return;
            // Skips the draw when the cached box lies outside the view.
            if (!args.Pipeline.IsVisible(ClippingBox)) return;

            args.Pipeline.DrawExtrusionWires(ext, args.Color);
        }

        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
            // Pipelines without shading draw wires only, so no mesh is made for them.
            if (!args.Pipeline.SupportsShading) return;
            var ext = Value;
            if (ext is null) return;
            if (!args.Pipeline.IsVisible(ClippingBox)) return;

            // The mesh is built once and reused; if meshing fails it stays null and is tried again
            // on the next draw.
            if (_previewMesh is null)
                _previewMesh = Mesh.CreateFromSurface(ext);
            if (_previewMesh is null) return;

            args.Pipeline.DrawMeshShaded(_previewMesh, args.Material);
        }

        private const string StorageRefId = "RefID";

        public override bool Read(GH_IReader reader)
        {
            var guid = default(Guid);
            // A missing key fails the read.
            if (!reader.TryGetGuid(StorageRefId, ref guid)) return false;

            ReferenceID = guid;
            return LoadGeometry();
        }

        /// <summary>
        /// Like block instances, copied extrusions write nothing and do not survive save and
        /// reload.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            if (IsReferencedGeometry)
                writer.SetGuid(StorageRefId, ReferenceID);

            return true;
        }

        private BoundingBox? _clippingBox;
        private Mesh _previewMesh;
    }
}
