// Stand-in for Rhino (RhinoCommon): plain value types of Rhino.Geometry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3f p) : this(p.X, p.Y, p.Z) { }
        public Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public void Transform(Transform xform) { this = xform * this; }
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static implicit operator Point3d(Point3f p) => new Point3d(p);
        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Point3f
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool Unitize()
        {
            var l = Length;
            if (l <= 0 || !IsValid) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }
        public void Transform(Transform xform) { this = xform * this; }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.X * t, a.Y * t, a.Z * t);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321E+308;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
    }

    public struct Interval : IEquatable<Interval>
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);
        public bool Equals(Interval other) => this == other;
        public override bool Equals(object obj) => obj is Interval i && this == i;
        public override int GetHashCode() => T0.GetHashCode() ^ (T1.GetHashCode() * 397);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", T0, T1);
    }


    public struct Line : IEquatable<Line>
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1) : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double Length => From.DistanceTo(To);
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });
        public bool Transform(Transform xform) { From = xform * From; To = xform * To; return true; }
        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public bool Equals(Line other) => this == other;
        public override bool Equals(object obj) => obj is Line l && this == l;
        public override int GetHashCode() => From.GetHashCode() ^ (To.GetHashCode() * 397);
        public override string ToString() => From + "," + To;
    }

    public struct Plane : IEquatable<Plane>
    {
        private Point3d _origin;
        private Vector3d _x, _y, _z;
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            _origin = origin;
            _x = xDirection; _x.Unitize();
            _z = Vector3d.CrossProduct(xDirection, yDirection); _z.Unitize();
            _y = Vector3d.CrossProduct(_z, _x); _y.Unitize();
        }
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public Point3d Origin { get => _origin; set => _origin = value; }
        public Vector3d XAxis { get => _x; set => _x = value; }
        public Vector3d YAxis { get => _y; set => _y = value; }
        public Vector3d ZAxis { get => _z; set => _z = value; }
        public Point3d PointAt(double u, double v) => _origin + _x * u + _y * v;
        public bool Transform(Transform xform)
        {
            var o = xform * _origin;
            var x = xform * (_origin + _x) - o;
            var y = xform * (_origin + _y) - o;
            this = new Plane(o, x, y);
            return true;
        }
        public static bool operator ==(Plane a, Plane b) => a._origin == b._origin && a._x == b._x && a._y == b._y && a._z == b._z;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane other) => this == other;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => _origin.GetHashCode() ^ (_z.GetHashCode() * 397);
        public override string ToString() => "Origin=" + _origin + " XAxis=" + _x + ", YAxis=" + _y + ", ZAxis=" + _z;
    }

    public struct BoundingBox
    {
        private Point3d _min, _max;
        public BoundingBox(Point3d min, Point3d max) { _min = min; _max = max; }
        public BoundingBox(IEnumerable<Point3d> points) : this()
        {
            this = Empty;
            foreach (var p in points) Union(p);
        }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);
        public Point3d Min { get => _min; set => _min = value; }
        public Point3d Max { get => _max; set => _max = value; }
        public bool IsValid => _min.IsValid && _max.IsValid && _min.X <= _max.X && _min.Y <= _max.Y && _min.Z <= _max.Z;
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            var a = _min; var b = _max;
            return new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z),
            };
        }
        public void Union(Point3d p)
        {
            if (!p.IsValid) return;
            if (!IsValid) { _min = _max = p; return; }
            _min = new Point3d(Math.Min(_min.X, p.X), Math.Min(_min.Y, p.Y), Math.Min(_min.Z, p.Z));
            _max = new Point3d(Math.Max(_max.X, p.X), Math.Max(_max.Y, p.Y), Math.Max(_max.Z, p.Z));
        }
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Union(other._min);
            Union(other._max);
        }
        public bool Transform(Transform xform)
        {
            if (!IsValid) return false;
            this = new BoundingBox(GetCorners().Select(c => xform * c));
            return true;
        }
        public override string ToString() => _min + " - " + _max;
    }

    public struct Box
    {
        public Box(Plane basePlane, Interval x, Interval y, Interval z) { Plane = basePlane; X = x; Y = y; Z = z; }
        public Box(BoundingBox bbox) : this(Plane.WorldXY, new Interval(bbox.Min.X, bbox.Max.X), new Interval(bbox.Min.Y, bbox.Max.Y), new Interval(bbox.Min.Z, bbox.Max.Z)) { }
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }
        public Point3d PointAt(double x, double y, double z) => Plane.Origin + Plane.XAxis * x + Plane.YAxis * y + Plane.ZAxis * z;
        public Point3d[] GetCorners()
        {
            var x = X; var y = Y; var z = Z;
            return new[]
            {
                PointAt(x.T0, y.T0, z.T0), PointAt(x.T1, y.T0, z.T0), PointAt(x.T1, y.T1, z.T0), PointAt(x.T0, y.T1, z.T0),
                PointAt(x.T0, y.T0, z.T1), PointAt(x.T1, y.T0, z.T1), PointAt(x.T1, y.T1, z.T1), PointAt(x.T0, y.T1, z.T1),
            };
        }
        public BoundingBox BoundingBox => new BoundingBox(GetCorners());
    }

    public struct Circle
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        /// <summary>
        /// This builds the curve with NurbsCurve.Sample over 0 to 2π with a count of 32.
        /// RhinoCommon instead returns an exact rational degree-2 NURBS circle.
        /// </summary>
        public NurbsCurve ToNurbsCurve() => NurbsCurve.Sample(PointAt, 0, 2 * Math.PI, 32);
    }

    public struct Arc
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        /// <summary>
        /// This builds the curve with NurbsCurve.Sample across AngleDomain with a count of 16.
        /// RhinoCommon instead returns an exact rational NURBS arc.
        /// </summary>
        public NurbsCurve ToNurbsCurve() => NurbsCurve.Sample(PointAt, AngleDomain.T0, AngleDomain.T1, 16);
    }

    public struct Rectangle3d
    {
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Point3d Corner(int index)
        {
            switch (index)
            {
                case 0: return Plane.PointAt(X.T0, Y.T0);
                case 1: return Plane.PointAt(X.T1, Y.T0);
                case 2: return Plane.PointAt(X.T1, Y.T1);
                default: return Plane.PointAt(X.T0, Y.T1);
            }
        }
        public Polyline ToPolyline() => new Polyline(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
    }

    /// <summary>
    /// This derives from List&lt;Point3d&gt;, whereas RhinoCommon's Polyline derives from
    /// Point3dList.
    /// </summary>
    public class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
        public Polyline Duplicate() => new Polyline(this);
    }
}
