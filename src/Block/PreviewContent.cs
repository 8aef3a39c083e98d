/*
 * Holds preview geometry for a block as one combined mesh plus arrays of curves, points and lines,
 * along with a clipping box that is computed when needed. The box is computed on first read and
 * cached. Translate shifts the cached box, while Transform and Clear drop it so the next read
 * computes it again.
 */
using Pancake.Utility;
using Pancake.Modules;

namespace Pancake.Block
{
    public class PreviewContent
    {
        public Rhino.Geometry.Mesh CombinedMesh;
        public Rhino.Geometry.Curve[] Curves;
        public Rhino.Geometry.Point3d[] Points;
        public Rhino.Geometry.Line[] Lines;
        private System.Nullable<Rhino.Geometry.BoundingBox> _clipBox;
        /// <summary>
        /// Computed on first read and stored in _clipBox.
        /// </summary>
        private Rhino.Geometry.BoundingBox ClippingBox
        {
            get
            {
                if (_clipBox is null)
                {
                    var b = ComputeClipBox();
                    _clipBox = b;
                    return b;
                }

                return _clipBox.Value;
            }
            set
            {
                _clipBox = value;
            }
        }
        /// <summary>
        /// True only after the box has been read or set, not merely because geometry exists.
        /// </summary>
        public bool IsClippingBoxAvailable => _clipBox is not null;

        /// <summary>
        /// The union of the bounding boxes of the mesh and of each array. A null part is passed as
        /// a null box.
        /// </summary>
        private Rhino.Geometry.BoundingBox ComputeClipBox()
        {
            var res = Rhino.Geometry.BoundingBox.Empty;
            res.Union(CombinedMesh?.GetBoundingBox(false));
            res.Union(Curves?.GetGroupBoundingBox());
            res.Union(Points?.GetGroupBoundingBox());
            res.Union(Lines?.GetGroupBoundingBox());
            return res;
        }

        /// <summary>
        /// Disposes the mesh and every non-null curve, then nulls all parts and the cached box, so
        /// the instance can be refilled.
        /// </summary>
        public void Clear()
        {
            CombinedMesh?.Dispose();
            if (this.Curves is not null)
            foreach (var item in Curves)
            {
                item?.Dispose();
            }

            CombinedMesh = null;
            Curves = null;
            Points = null;
            Lines = null;
            _clipBox = null;
        }

        /// <summary>
        /// The cached clipping box is not carried over, so the copy computes its own box on first
        /// read.
        /// </summary>
        public PreviewContent Duplicate()
        {
            return new PreviewContent()
            {
                CombinedMesh = this.CombinedMesh.CloneShallow(),
                Curves = this.Curves.CloneShallow(),
                Points = this.Points.CloneValueArray(),
                Lines = this.Lines.CloneValueArray(),   
            };
        }

        public PreviewContent TranslateDuplicate(Rhino.Geometry.Vector3d vec)
        {
            var res = this.Duplicate();
            res.Translate(vec);
            return res;
        }

        public PreviewContent TransformDuplicate(Rhino.Geometry.Transform xform)
        {
            var res = this.Duplicate();
            res.Transform(xform);
            return res;
        }

        /// <summary>
        /// Moving the box's corners by the same vector keeps it exact without recomputing: Min
        /// (0,0,0) and Max (1,1,1) moved by (2,0,0) become (2,0,0) and (3,1,1).
        /// </summary>
        public void Translate(Rhino.Geometry.Vector3d vec)
        {
            CombinedMesh?.Translate(vec);
            Curves.Translate(vec);
            Points.Translate(vec);
            Lines.Translate(vec);
            if (_clipBox is not null)
            {
                var clipbox = _clipBox.Value;
                clipbox.Min += vec;
                clipbox.Max += vec;
                _clipBox = clipbox;
            }
        }

        public void Transform(Rhino.Geometry.Transform xform)
        {
            this.CombinedMesh?.Transform(xform);
            Curves.Transform(xform);
            Points.Transform(xform);
            Lines.Transform(xform);
            // A general transform can rotate or scale, so the old box no longer bounds the
            // geometry and is dropped.
            _clipBox = null;
        }
    }
}
