// Stand-in for Rhino (RhinoCommon): geometry objects kept as plain in-memory data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Rhino.FileIO;
using Rhino.Runtime;

namespace Rhino.Geometry
{
    [Serializable]
    public abstract class GeometryBase : CommonObject, ISerializable
    {
        /// <summary>Serialized through GeometrySurrogate, which carries the text record of the geometry.</summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            var r = new Rec(GetType().Name);
            WriteData(r);
            info.SetType(typeof(GeometrySurrogate));
            info.AddValue("data", r.ToString());
        }

        public virtual bool IsValid => true;

        /// <summary>Moves every defining point of the geometry through the function.</summary>
        internal abstract void MapPoints(Func<Point3d, Point3d> f);
        internal abstract IEnumerable<Point3d> DefiningPoints();
        /// <summary>Replaces reference-type members by copies after MemberwiseClone.</summary>
        internal virtual void CloneData() { }
        internal abstract void WriteData(Rec r);
        internal abstract void ReadData(Rec r);

        public virtual bool Transform(Transform xform)
        {
            MapPoints(p => xform * p);
            return true;
        }

        public bool Translate(Vector3d translationVector) => Transform(Geometry.Transform.Translation(translationVector));

        /// <summary>
        /// The accurate argument is ignored in this stub. The box always encloses the defining
        /// points, such as control points, mesh vertices or extrusion profile corners. RhinoCommon
        /// computes a tighter box when accurate is true.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(DefiningPoints());
        public virtual BoundingBox GetBoundingBox(Transform xform) => new BoundingBox(DefiningPoints().Select(p => xform * p));

        public virtual GeometryBase Duplicate()
        {
            var g = (GeometryBase)MemberwiseClone();
            g.ResetCommon();
            g.CloneData();
            return g;
        }

        /// <summary>
        /// In RhinoCommon, DuplicateShallow gives a light copy that shares the underlying data
        /// until one of them is changed. This stub instead makes the same full copy as Duplicate.
        /// </summary>
        public GeometryBase DuplicateShallow() => Duplicate();

        internal static GeometryBase Create(string kind)
        {
            switch (kind)
            {
                case nameof(Point): return new Point(Point3d.Origin);
                case nameof(LineCurve): return new LineCurve(new Line());
                case nameof(PolylineCurve): return new PolylineCurve(new Point3d[0]);
                case nameof(NurbsCurve): return new NurbsCurve(3, 0);
                case nameof(Mesh): return new Mesh();
                case nameof(Brep): return new Brep();
                case nameof(Extrusion): return new Extrusion();
                case nameof(Hatch): return new Hatch();
                case nameof(TextEntity): return new TextEntity();
                case nameof(InstanceReferenceGeometry): return new InstanceReferenceGeometry(Guid.Empty, Geometry.Transform.Identity);
                default: throw new NotSupportedException("Unknown geometry kind " + kind);
            }
        }
    }

    [Serializable]
    internal sealed class GeometrySurrogate : ISerializable, IObjectReference
    {
        private readonly string _data;
        private GeometrySurrogate(SerializationInfo info, StreamingContext context) { _data = info.GetString("data"); }
        public void GetObjectData(SerializationInfo info, StreamingContext context) => throw new NotSupportedException();
        public object GetRealObject(StreamingContext context)
        {
            var r = Rec.Parse(_data);
            var g = GeometryBase.Create(r.Tag);
            g.ReadData(r);
            return g;
        }
    }

    [Serializable]
    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override bool IsValid => Location.IsValid;
        internal override void MapPoints(Func<Point3d, Point3d> f) => Location = f(Location);
        internal override IEnumerable<Point3d> DefiningPoints() { yield return Location; }
        internal override void WriteData(Rec r) => r.Add(Location);
        internal override void ReadData(Rec r) => Location = r.Point();
    }

    [Serializable]
    public abstract class Curve : GeometryBase
    {
        public Point3d PointAtStart => DefiningPoints().FirstOrDefault();
        public Point3d PointAtEnd => DefiningPoints().LastOrDefault();
        public bool IsClosed => DefiningPoints().Count() > 2 && PointAtStart == PointAtEnd;
        public Curve DuplicateCurve() => (Curve)Duplicate();
        internal override void WriteData(Rec r)
        {
            var pts = DefiningPoints().ToList();
            r.Add(pts.Count);
            foreach (var p in pts) r.Add(p);
        }
        internal List<Point3d> ReadPoints(Rec r)
        {
            var n = r.Int();
            var pts = new List<Point3d>(n);
            for (int i = 0; i < n; i++) pts.Add(r.Point());
            return pts;
        }
    }

    [Serializable]
    public class LineCurve : Curve
    {
        public LineCurve(Line line) { Line = line; }
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
        public Line Line { get; set; }
        public override bool IsValid => Line.IsValid;
        internal override void MapPoints(Func<Point3d, Point3d> f) => Line = new Line(f(Line.From), f(Line.To));
        internal override IEnumerable<Point3d> DefiningPoints() { yield return Line.From; yield return Line.To; }
        internal override void ReadData(Rec r) { var p = ReadPoints(r); Line = new Line(p[0], p[1]); }
    }

    [Serializable]
    public class PolylineCurve : Curve
    {
        private Polyline _points;
        public PolylineCurve(IEnumerable<Point3d> points) { _points = new Polyline(points); }
        public override bool IsValid => _points.Count >= 2;
        internal override void MapPoints(Func<Point3d, Point3d> f) { for (int i = 0; i < _points.Count; i++) _points[i] = f(_points[i]); }
        internal override IEnumerable<Point3d> DefiningPoints() => _points;
        internal override void CloneData() => _points = _points.Duplicate();
        internal override void ReadData(Rec r) => _points = new Polyline(ReadPoints(r));
    }

    [Serializable]
    public class NurbsCurve : Curve
    {
        private List<Point3d> _points;
        public NurbsCurve(int degree, int pointCount)
        {
            Degree = degree;
            _points = Enumerable.Repeat(Point3d.Origin, pointCount).ToList();
        }
        public int Degree { get; private set; }
        public override bool IsValid => _points.Count > Degree;
        internal static NurbsCurve Sample(Func<double, Point3d> at, double t0, double t1, int segments)
        {
            var c = new NurbsCurve(1, segments + 1);
            for (int i = 0; i <= segments; i++) c._points[i] = at(t0 + (t1 - t0) * i / segments);
            return c;
        }
        internal override void MapPoints(Func<Point3d, Point3d> f) { for (int i = 0; i < _points.Count; i++) _points[i] = f(_points[i]); }
        internal override IEnumerable<Point3d> DefiningPoints() => _points;
        internal override void CloneData() => _points = new List<Point3d>(_points);
        internal override void WriteData(Rec r) { r.Add(Degree); base.WriteData(r); }
        internal override void ReadData(Rec r) { Degree = r.Int(); _points = ReadPoints(r); }
    }

    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
    }

    public class MeshVertexList : List<Point3f>
    {
        public new int Add(Point3f p) { base.Add(p); return Count - 1; }
        public int Add(double x, double y, double z) => Add(new Point3f((float)x, (float)y, (float)z));
        public int Add(Point3d p) => Add(p.X, p.Y, p.Z);
    }

    public class MeshFaceList : List<MeshFace>
    {
        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));
        public int AddFace(MeshFace face) { Add(face); return Count - 1; }
    }

    public class MeshingParameters
    {
        public static MeshingParameters Default => new MeshingParameters();
    }

    [Serializable]
    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; private set; } = new MeshVertexList();
        public MeshFaceList Faces { get; private set; } = new MeshFaceList();
        public override bool IsValid => Vertices.Count > 0 && Faces.Count > 0;

        public void Append(Mesh other)
        {
            if (other == null) return;
            int offset = Vertices.Count;
            Vertices.AddRange(other.Vertices);
            foreach (var f in other.Faces) Faces.Add(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
        }

        /// <summary>Drops vertices no face uses.</summary>
        public bool Compact()
        {
            var used = new SortedSet<int>(Faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }));
            var map = new Dictionary<int, int>();
            var verts = new MeshVertexList();
            foreach (var i in used) map[i] = verts.Add(Vertices[i]);
            var faces = new MeshFaceList();
            foreach (var f in Faces) faces.Add(new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]));
            Vertices = verts;
            Faces = faces;
            return true;
        }

        public Mesh DuplicateMesh() => (Mesh)Duplicate();

        /// <summary>
        /// The three counts are ignored in this stub: every box gives its 8 corners and 6 quad
        /// faces. RhinoCommon splits each side into the given numbers of faces.
        /// </summary>
        public static Mesh CreateFromBox(Box box, int xCount, int yCount, int zCount)
        {
            var m = new Mesh();
            foreach (var c in box.GetCorners()) m.Vertices.Add(c);
            m.Faces.AddFace(0, 3, 2, 1);
            m.Faces.AddFace(4, 5, 6, 7);
            m.Faces.AddFace(0, 1, 5, 4);
            m.Faces.AddFace(1, 2, 6, 5);
            m.Faces.AddFace(2, 3, 7, 6);
            m.Faces.AddFace(3, 0, 4, 7);
            return m;
        }

        /// <summary>
        /// The meshing parameters are ignored here, unlike in RhinoCommon. The result is a
        /// one-element array holding a copy of the Brep's stored face mesh, or null when the Brep
        /// or that mesh is null.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) =>
            brep?.Shape == null ? null : new[] { brep.Shape.DuplicateMesh() };

        public static Mesh CreateFromSurface(Surface surface) => surface?.ToMesh();

        internal override void MapPoints(Func<Point3d, Point3d> f)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                var p = f(Vertices[i]);
                Vertices[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            }
        }

        internal override IEnumerable<Point3d> DefiningPoints() => Vertices.Select(v => (Point3d)v);

        internal override void CloneData()
        {
            var v = new MeshVertexList();
            v.AddRange(Vertices);
            var f = new MeshFaceList();
            f.AddRange(Faces);
            Vertices = v;
            Faces = f;
        }

        internal override void WriteData(Rec r)
        {
            r.Add(Vertices.Count);
            foreach (var v in Vertices) r.Add(v);
            r.Add(Faces.Count);
            foreach (var f in Faces) { r.Add(f.A); r.Add(f.B); r.Add(f.C); r.Add(f.D); }
        }

        internal override void ReadData(Rec r)
        {
            Vertices = new MeshVertexList();
            Faces = new MeshFaceList();
            int n = r.Int();
            for (int i = 0; i < n; i++) Vertices.Add(r.Point());
            n = r.Int();
            for (int i = 0; i < n; i++) Faces.AddFace(r.Int(), r.Int(), r.Int(), r.Int());
        }
    }

    [Serializable]
    public abstract class Surface : GeometryBase
    {
        internal abstract Mesh ToMesh();
    }

    /// <summary>A solid or polysurface; the stand-in keeps its shape as a mesh of its faces.</summary>
    [Serializable]
    public class Brep : GeometryBase
    {
        internal Mesh Shape = new Mesh();
        public override bool IsValid => Shape.IsValid;
        internal override void MapPoints(Func<Point3d, Point3d> f) => Shape.MapPoints(f);
        internal override IEnumerable<Point3d> DefiningPoints() => Shape.DefiningPoints();
        internal override void CloneData() => Shape = Shape.DuplicateMesh();
        internal override void WriteData(Rec r) => Shape.WriteData(r);
        internal override void ReadData(Rec r) => Shape.ReadData(r);
    }

    /// <summary>A planar profile swept along a straight path.</summary>
    [Serializable]
    public class Extrusion : Surface
    {
        private List<Point3d> _profile = new List<Point3d>();
        public Point3d PathStart { get; private set; }
        public Point3d PathEnd { get; private set; }
        public bool IsCapped { get; private set; }
        public override bool IsValid => _profile.Count >= 2 && PathStart != PathEnd;

        /// <summary>
        /// The path always runs along the world Z axis from the curve's first defining point,
        /// whereas RhinoCommon extrudes along the normal of the curve's plane. A non-closed curve
        /// is never capped, even when cap is true.
        /// </summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            var pts = planarCurve.DefiningPoints().ToList();
            var e = new Extrusion { _profile = pts, IsCapped = cap && planarCurve.IsClosed };
            e.PathStart = pts.Count > 0 ? pts[0] : Point3d.Origin;
            e.PathEnd = e.PathStart + Vector3d.ZAxis * height;
            return e;
        }

        internal override Mesh ToMesh()
        {
            var m = new Mesh();
            var v = PathEnd - PathStart;
            foreach (var p in _profile) m.Vertices.Add(p);
            foreach (var p in _profile) m.Vertices.Add(p + v);
            int n = _profile.Count;
            for (int i = 0; i + 1 < n; i++) m.Faces.AddFace(i, i + 1, n + i + 1, n + i);
            if (IsCapped && n > 3)
            {
                for (int i = 1; i + 2 < n; i++)
                {
                    m.Faces.AddFace(0, i + 1, i);
                    m.Faces.AddFace(n, n + i, n + i + 1);
                }
            }
            return m;
        }

        internal override void MapPoints(Func<Point3d, Point3d> f)
        {
            for (int i = 0; i < _profile.Count; i++) _profile[i] = f(_profile[i]);
            PathStart = f(PathStart);
            PathEnd = f(PathEnd);
        }

        internal override IEnumerable<Point3d> DefiningPoints()
        {
            var v = PathEnd - PathStart;
            return _profile.Concat(_profile.Select(p => p + v));
        }

        internal override void CloneData() => _profile = new List<Point3d>(_profile);

        internal override void WriteData(Rec r)
        {
            r.Add(PathStart); r.Add(PathEnd); r.Add(IsCapped);
            r.Add(_profile.Count);
            foreach (var p in _profile) r.Add(p);
        }

        internal override void ReadData(Rec r)
        {
            PathStart = r.Point(); PathEnd = r.Point(); IsCapped = r.Bool();
            int n = r.Int();
            _profile = new List<Point3d>();
            for (int i = 0; i < n; i++) _profile.Add(r.Point());
        }
    }

    [Serializable]
    public class Hatch : GeometryBase
    {
        private List<Point3d> _boundary = new List<Point3d>();
        public Point3d BasePoint { get; set; }
        public override bool IsValid => _boundary.Count >= 3;

        internal override void MapPoints(Func<Point3d, Point3d> f)
        {
            for (int i = 0; i < _boundary.Count; i++) _boundary[i] = f(_boundary[i]);
            BasePoint = f(BasePoint);
        }

        internal override IEnumerable<Point3d> DefiningPoints() => _boundary;
        internal override void CloneData() => _boundary = new List<Point3d>(_boundary);

        internal override void WriteData(Rec r)
        {
            r.Add(BasePoint);
            r.Add(_boundary.Count);
            foreach (var p in _boundary) r.Add(p);
        }

        internal override void ReadData(Rec r)
        {
            BasePoint = r.Point();
            int n = r.Int();
            _boundary = new List<Point3d>();
            for (int i = 0; i < n; i++) _boundary.Add(r.Point());
        }
    }

    [Serializable]
    public abstract class AnnotationBase : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        internal override void MapPoints(Func<Point3d, Point3d> f)
        {
            var p = Plane;
            var o = f(p.Origin);
            Plane = new Plane(o, f(p.Origin + p.XAxis) - o, f(p.Origin + p.YAxis) - o);
        }
        internal override IEnumerable<Point3d> DefiningPoints() { yield return Plane.Origin; }
        internal override void WriteData(Rec r)
        {
            r.Add(Plane.Origin); r.Add(new Point3d(Plane.XAxis)); r.Add(new Point3d(Plane.YAxis));
        }
        internal override void ReadData(Rec r)
        {
            Plane = new Plane(r.Point(), new Vector3d(r.Point()), new Vector3d(r.Point()));
        }
    }

    [Serializable]
    public class TextEntity : AnnotationBase
    {
    }

    [Serializable]
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }
        public Guid ParentIdefId { get; private set; }
        public Transform Xform { get; private set; }
        public override bool IsValid => ParentIdefId != Guid.Empty && Xform.IsValid;

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }

        internal override void MapPoints(Func<Point3d, Point3d> f)
        {
            var o = Xform * Point3d.Origin;
            Xform = Geometry.Transform.Translation(f(o) - o) * Xform;
        }

        /// <summary>Yields the definition's geometry when the reference lives in a document.</summary>
        internal Func<IEnumerable<GeometryBase>> Resolve;

        internal override IEnumerable<Point3d> DefiningPoints()
        {
            var xform = Xform;
            var content = Resolve?.Invoke();
            if (content == null) return new[] { xform * Point3d.Origin };
            return content.SelectMany(g => g.DefiningPoints()).Select(p => xform * p).ToList();
        }

        internal override void WriteData(Rec r)
        {
            r.Add(ParentIdefId);
            for (int i = 0; i < 16; i++) r.Add(Xform[i / 4, i % 4]);
        }

        internal override void ReadData(Rec r)
        {
            ParentIdefId = r.Guid();
            var t = new Transform();
            for (int i = 0; i < 16; i++) t[i / 4, i % 4] = r.Double();
            Xform = t;
        }
    }

    public abstract class SpaceMorph
    {
        public abstract Point3d MorphPoint(Point3d point);

        public bool Morph(GeometryBase geometry)
        {
            if (geometry == null) return false;
            geometry.MapPoints(MorphPoint);
            return true;
        }
    }

    public enum MeshType
    {
        Render = 1,
    }
}
