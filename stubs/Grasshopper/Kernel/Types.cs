// Stand-in for Grasshopper: data types ("goo") wrapping values and geometry, with their casts.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using GH_IO;
using GH_IO.Serialization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_GooProxy
    {
    }

    public interface IGH_Goo : GH_ISerializable
    {
        bool IsValid { get; }
        string IsValidWhyNot { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        IGH_GooProxy EmitProxy();
        bool CastFrom(object source);
        bool CastTo<T>(out T target);
        object ScriptVariable();
        string ToString();
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        Guid ReferenceID { get; set; }
        bool IsReferencedGeometry { get; }
        bool IsGeometryLoaded { get; }
        bool LoadGeometry();
    }

    public struct UVInterval
    {
        public UVInterval(Interval u, Interval v)
        {
            U = u;
            V = v;
        }

        public Interval U { get; set; }
        public Interval V { get; set; }
        public override string ToString() => $"u:{{{U.T0} To {U.T1}}} v:{{{V.T0} To {V.T1}}}";
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo() { }
        protected GH_Goo(T internal_data) => m_value = internal_data;

        public virtual T Value
        {
            get => m_value;
            set => m_value = value;
        }

        public virtual bool IsValid => m_value != null;
        public virtual string IsValidWhyNot => IsValid ? string.Empty : $"{TypeName} is not valid.";
        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public abstract IGH_Goo Duplicate();
        public override string ToString() => m_value?.ToString() ?? "Null";
        public virtual IGH_GooProxy EmitProxy() => null;
        public virtual bool CastFrom(object source) => false;

        public virtual bool CastTo<Q>(ref Q target)
        {
            if (m_value is Q direct)
            {
                target = direct;
                return true;
            }
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(Q)) && !typeof(Q).IsAbstract && !typeof(Q).IsInterface
                && typeof(Q).GetConstructor(Type.EmptyTypes) != null && !(typeof(Q) == GetType()))
            {
                var goo = (IGH_Goo) Activator.CreateInstance(typeof(Q));
                if (goo.CastFrom(m_value))
                {
                    target = (Q) goo;
                    return true;
                }
            }
            if ((typeof(Q).IsPrimitive || typeof(Q) == typeof(string)) && m_value is IConvertible convertible)
            {
                try
                {
                    target = (Q) convertible.ToType(typeof(Q), CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        bool IGH_Goo.CastTo<Q>(out Q target)
        {
            target = default;
            if (this is Q self)
            {
                target = self;
                return true;
            }
            return CastTo(ref target);
        }

        public virtual object ScriptVariable() => m_value;
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T internal_data) : base(internal_data) { }

        public abstract BoundingBox Boundingbox { get; }
        public abstract BoundingBox GetBoundingBox(Transform xform);
        public abstract IGH_GeometricGoo DuplicateGeometry();
        public abstract IGH_GeometricGoo Transform(Transform xform);
        public abstract IGH_GeometricGoo Morph(SpaceMorph xmorph);
        public virtual Guid ReferenceID { get; set; }
        public virtual bool IsReferencedGeometry => ReferenceID != Guid.Empty;
        public virtual bool IsGeometryLoaded => m_value != null;
        public virtual void ClearCaches() { }
        public bool LoadGeometry() => LoadGeometry(RhinoDoc.ActiveDoc);

        public virtual bool LoadGeometry(RhinoDoc doc)
        {
            if (IsGeometryLoaded) return true;
            var geometry = doc?.Objects.FindId(ReferenceID)?.Geometry;
            return geometry != null && CastFrom(geometry.Duplicate());
        }

        public override IGH_Goo Duplicate() => DuplicateGeometry();
    }

    internal static class GooCast
    {
        public static object Unwrap(object source) => source is IGH_Goo goo ? goo.ScriptVariable() : source;

        public static bool ToDouble(object source, out double value)
        {
            value = 0;
            switch (Unwrap(source))
            {
                case double d: value = d; return true;
                case int i: value = i; return true;
                case float f: value = f; return true;
                case long l: value = l; return true;
                case bool b: value = b ? 1 : 0; return true;
                case string s: return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                                      || double.TryParse(s, out value);
                default: return false;
            }
        }

        public static bool ToBoolean(object source, out bool value)
        {
            value = false;
            switch (Unwrap(source))
            {
                case bool b: value = b; return true;
                case int i: value = i != 0; return true;
                case double d: value = d != 0; return true;
                case string s:
                    switch (s.Trim().ToLowerInvariant())
                    {
                        case "true": case "yes": case "y": case "1": value = true; return true;
                        case "false": case "no": case "n": case "0": value = false; return true;
                        default: return false;
                    }
                default: return false;
            }
        }

        public static BoundingBox Box(GeometryBase geometry, bool accurate) => geometry?.GetBoundingBox(accurate) ?? BoundingBox.Empty;
    }

    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
        public override bool IsValid => m_value != null;
        public override string TypeName => m_value?.GetType().Name ?? "Null";
        public override string TypeDescription => "A wrapper around an arbitrary object";
        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(m_value);

        public override bool CastFrom(object source)
        {
            m_value = source is GH_ObjectWrapper wrapper ? wrapper.m_value : source;
            return true;
        }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() : base(string.Empty) { }
        public GH_String(string value) : base(value) { }
        public override bool IsValid => m_value != null;
        public override string TypeName => "Text";
        public override string TypeDescription => "Represents a list of characters";
        public override IGH_Goo Duplicate() => new GH_String(m_value);
        public override string ToString() => m_value ?? string.Empty;

        public override bool CastFrom(object source)
        {
            var raw = GooCast.Unwrap(source);
            if (raw == null) return false;
            m_value = raw is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : raw.ToString();
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetString("String", m_value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = reader.GetString("String");
            return true;
        }
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override bool IsValid => !double.IsNaN(m_value);
        public override string TypeName => "Number";
        public override string TypeDescription => "Represents a double precision floating point value";
        public override IGH_Goo Duplicate() => new GH_Number(m_value);
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);

        public override bool CastFrom(object source)
        {
            if (!GooCast.ToDouble(source, out var value)) return false;
            m_value = value;
            return true;
        }

        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q) == typeof(int) || typeof(Q) == typeof(GH_Integer))
            {
                if (Math.Abs(m_value - Math.Round(m_value)) > 1e-9) return false;
                target = typeof(Q) == typeof(int) ? (Q) (object) (int) Math.Round(m_value) : (Q) (object) new GH_Integer((int) Math.Round(m_value));
                return true;
            }
            return base.CastTo(ref target);
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDouble("number", m_value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = reader.GetDouble("number");
            return true;
        }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Integer";
        public override string TypeDescription => "Represents a 32-bit integer";
        public override IGH_Goo Duplicate() => new GH_Integer(m_value);
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);

        public override bool CastFrom(object source)
        {
            var raw = GooCast.Unwrap(source);
            if (raw is string s && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                m_value = parsed;
                return true;
            }
            if (!GooCast.ToDouble(raw, out var value) || double.IsNaN(value) || Math.Abs(value) > int.MaxValue) return false;
            m_value = (int) Math.Round(value);
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("number", m_value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = reader.GetInt32("number");
            return true;
        }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Boolean";
        public override string TypeDescription => "Represents a boolean state";
        public override IGH_Goo Duplicate() => new GH_Boolean(m_value);
        public override string ToString() => m_value ? "True" : "False";

        public override bool CastFrom(object source)
        {
            if (!GooCast.ToBoolean(source, out var value)) return false;
            m_value = value;
            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("boolean", m_value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = reader.GetBoolean("boolean");
            return true;
        }
    }

    public class GH_Guid : GH_Goo<Guid>
    {
        public GH_Guid() { }
        public GH_Guid(Guid value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Guid";
        public override string TypeDescription => "Represents a globally unique identifier";
        public override IGH_Goo Duplicate() => new GH_Guid(m_value);
        public override string ToString() => m_value.ToString();

        public override bool CastFrom(object source)
        {
            if (source is IGH_GeometricGoo geo && geo.IsReferencedGeometry)
            {
                m_value = geo.ReferenceID;
                return true;
            }
            switch (GooCast.Unwrap(source))
            {
                case Guid id: m_value = id; return true;
                case string s when Guid.TryParse(s, out var parsed): m_value = parsed; return true;
                default: return false;
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetGuid("guid", m_value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = reader.GetGuid("guid");
            return true;
        }
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Colour";
        public override string TypeDescription => "Represents an ARGB colour";
        public override IGH_Goo Duplicate() => new GH_Colour(m_value);
        public override string ToString() => $"{m_value.A},{m_value.R},{m_value.G},{m_value.B}";

        public override bool CastFrom(object source)
        {
            switch (GooCast.Unwrap(source))
            {
                case Color c: m_value = c; return true;
                case int argb: m_value = Color.FromArgb(argb); return true;
                case string s:
                    // Only known colour names are accepted from text in this stub, so input like
                    // "255,0,0" fails to cast; Grasshopper itself also turns comma-separated
                    // channel values into a colour.
                    var c2 = Color.FromName(s.Trim());
                    if (!c2.IsKnownColor) return false;
                    m_value = c2;
                    return true;
                default: return false;
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDrawingColor("color", m_value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = reader.GetDrawingColor("color");
            return true;
        }
    }

    public class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval() { }
        public GH_Interval(Interval value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Domain";
        public override string TypeDescription => "Represents a numeric domain";
        public override IGH_Goo Duplicate() => new GH_Interval(m_value);
        public override string ToString() => $"{m_value.T0} To {m_value.T1}";

        public override bool CastFrom(object source)
        {
            var raw = GooCast.Unwrap(source);
            if (raw is Interval i)
            {
                m_value = i;
                return true;
            }
            if (!(raw is string) && GooCast.ToDouble(raw, out var d))
            {
                m_value = new Interval(0, d);
                return true;
            }
            return false;
        }
    }

    public class GH_Interval2D : GH_Goo<UVInterval>
    {
        public GH_Interval2D() { }
        public GH_Interval2D(UVInterval value) : base(value) { }
        public override bool IsValid => m_value.U.IsValid && m_value.V.IsValid;
        public override string TypeName => "Domain²";
        public override string TypeDescription => "Represents a two-dimensional numeric domain";
        public override IGH_Goo Duplicate() => new GH_Interval2D(m_value);
        public override string ToString() => m_value.ToString();

        public override bool CastFrom(object source)
        {
            if (!(GooCast.Unwrap(source) is UVInterval uv)) return false;
            m_value = uv;
            return true;
        }
    }

    public class GH_Point : GH_GeometricGoo<Point3d>, IGH_BakeAwareData
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Point";
        public override string TypeDescription => "Contains a single 3D point";
        public override string ToString() => "{" + m_value + "}";
        public override BoundingBox Boundingbox => new BoundingBox(m_value, m_value);
        public override BoundingBox GetBoundingBox(Transform xform) => ((GH_Point) Transform(xform)).Boundingbox;
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Point(m_value) { ReferenceID = ReferenceID };

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            var p = m_value;
            p.Transform(xform);
            return new GH_Point(p);
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => new GH_Point(xmorph.MorphPoint(m_value));

        public override bool CastFrom(object source)
        {
            switch (GooCast.Unwrap(source))
            {
                case Point3d p: m_value = p; return true;
                case Vector3d v: m_value = new Point3d(v); return true;
                case Rhino.Geometry.Point pt: m_value = pt.Location; return true;
                default: return false;
            }
        }

        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            obj_guid = doc.Objects.Add(new Rhino.Geometry.Point(m_value), att);
            return obj_guid != Guid.Empty;
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDouble("X", m_value.X);
            writer.SetDouble("Y", m_value.Y);
            writer.SetDouble("Z", m_value.Z);
            if (IsReferencedGeometry) writer.SetGuid("RefID", ReferenceID);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = new Point3d(reader.GetDouble("X"), reader.GetDouble("Y"), reader.GetDouble("Z"));
            if (reader.ItemExists("RefID")) ReferenceID = reader.GetGuid("RefID");
            return true;
        }
    }

    public class GH_Vector : GH_GeometricGoo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Vector";
        public override string TypeDescription => "Contains a single 3D vector";
        public override string ToString() => "{" + m_value + "}";
        public override BoundingBox Boundingbox => new BoundingBox(Point3d.Origin, new Point3d(m_value));
        public override BoundingBox GetBoundingBox(Transform xform) => ((GH_Vector) Transform(xform)).Boundingbox;
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Vector(m_value);

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            var v = m_value;
            v.Transform(xform);
            return new GH_Vector(v);
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => DuplicateGeometry();

        public override bool CastFrom(object source)
        {
            switch (GooCast.Unwrap(source))
            {
                case Vector3d v: m_value = v; return true;
                case Point3d p: m_value = new Vector3d(p); return true;
                default: return false;
            }
        }
    }

    public class GH_Line : GH_GeometricGoo<Line>, IGH_BakeAwareData
    {
        public GH_Line() { }
        public GH_Line(Line value) : base(value) { }
        public override bool IsValid => m_value.From.IsValid && m_value.To.IsValid;
        public override string TypeName => "Line";
        public override string TypeDescription => "Contains a single line segment";
        public override string ToString() => "Line (L:" + m_value.Length.ToString(CultureInfo.InvariantCulture) + ")";
        public override BoundingBox Boundingbox => m_value.BoundingBox;
        public override BoundingBox GetBoundingBox(Transform xform) => ((GH_Line) Transform(xform)).Boundingbox;
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Line(m_value) { ReferenceID = ReferenceID };

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            var line = m_value;
            line.Transform(xform);
            return new GH_Line(line);
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
            => new GH_Line(new Line(xmorph.MorphPoint(m_value.From), xmorph.MorphPoint(m_value.To)));

        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            obj_guid = doc.Objects.Add(new LineCurve(m_value), att);
            return obj_guid != Guid.Empty;
        }

        public override bool CastFrom(object source)
        {
            switch (GooCast.Unwrap(source))
            {
                case Line l: m_value = l; return true;
                case LineCurve lc: m_value = lc.Line; return true;
                default: return false;
            }
        }
    }

    public class GH_Plane : GH_GeometricGoo<Plane>
    {
        public GH_Plane() : base(Plane.WorldXY) { }
        public GH_Plane(Plane value) : base(value) { }
        public override bool IsValid => m_value.Origin.IsValid;
        public override string TypeName => "Plane";
        public override string TypeDescription => "Contains a 3D plane";
        public override string ToString() => "Plane (O:" + m_value.Origin + ")";
        public override BoundingBox Boundingbox => new BoundingBox(m_value.Origin, m_value.Origin);
        public override BoundingBox GetBoundingBox(Transform xform) => ((GH_Plane) Transform(xform)).Boundingbox;
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Plane(m_value);

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            var plane = m_value;
            plane.Transform(xform);
            return new GH_Plane(plane);
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => DuplicateGeometry();

        public override bool CastFrom(object source)
        {
            if (!(GooCast.Unwrap(source) is Plane plane)) return false;
            m_value = plane;
            return true;
        }
    }

    public class GH_Box : GH_GeometricGoo<Box>
    {
        public GH_Box() { }
        public GH_Box(Box value) : base(value) { }
        public override bool IsValid => m_value.BoundingBox.IsValid;
        public override string TypeName => "Box";
        public override string TypeDescription => "Contains an oriented box";
        public override string ToString() => "Box";
        public override BoundingBox Boundingbox => m_value.BoundingBox;

        public override BoundingBox GetBoundingBox(Transform xform)
        {
            var box = Boundingbox;
            box.Transform(xform);
            return box;
        }

        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Box(m_value);

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            var plane = m_value.Plane;
            plane.Transform(xform);
            return new GH_Box(new Box(plane, m_value.X, m_value.Y, m_value.Z));
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => DuplicateGeometry();

        public override bool CastFrom(object source)
        {
            switch (GooCast.Unwrap(source))
            {
                case Box b: m_value = b; return true;
                case BoundingBox bb: m_value = new Box(bb); return true;
                default: return false;
            }
        }
    }

    /// <summary>Shared plumbing of the goo types whose value is a curve shape kept as a struct.</summary>
    public abstract class GH_CurveShapeGoo<T> : GH_GeometricGoo<T>, IGH_BakeAwareData
    {
        protected GH_CurveShapeGoo() { }
        protected GH_CurveShapeGoo(T value) : base(value) { }
        protected abstract Curve ToCurve();
        public override BoundingBox Boundingbox => GooCast.Box(ToCurve(), true);
        public override BoundingBox GetBoundingBox(Transform xform) => Transform(xform).Boundingbox;
        public override IGH_GeometricGoo Transform(Transform xform) => new GH_Curve(ToCurve()).Transform(xform);
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => new GH_Curve(ToCurve()).Morph(xmorph);

        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            obj_guid = doc.Objects.Add(ToCurve(), att);
            return obj_guid != Guid.Empty;
        }

        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q).IsAssignableFrom(typeof(GH_Curve)))
            {
                target = (Q) (object) new GH_Curve(ToCurve());
                return true;
            }
            if (typeof(Q).IsAssignableFrom(typeof(Curve)) && typeof(Q) != typeof(object))
            {
                target = (Q) (object) ToCurve();
                return true;
            }
            return base.CastTo(ref target);
        }
    }

    public class GH_Circle : GH_CurveShapeGoo<Circle>
    {
        public GH_Circle() { }
        public GH_Circle(Circle value) : base(value) { }
        public override bool IsValid => m_value.Radius > 0;
        public override string TypeName => "Circle";
        public override string TypeDescription => "Contains a circle";
        public override string ToString() => "Circle (R:" + m_value.Radius.ToString(CultureInfo.InvariantCulture) + ")";
        protected override Curve ToCurve() => m_value.ToNurbsCurve();
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Circle(m_value);

        public override bool CastFrom(object source)
        {
            if (!(GooCast.Unwrap(source) is Circle c)) return false;
            m_value = c;
            return true;
        }
    }

    public class GH_Arc : GH_CurveShapeGoo<Arc>
    {
        public GH_Arc() { }
        public GH_Arc(Arc value) : base(value) { }
        public override bool IsValid => m_value.Radius > 0;
        public override string TypeName => "Arc";
        public override string TypeDescription => "Contains a circular arc";
        public override string ToString() => "Arc (R:" + m_value.Radius.ToString(CultureInfo.InvariantCulture) + ")";
        protected override Curve ToCurve() => m_value.ToNurbsCurve();
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Arc(m_value);

        public override bool CastFrom(object source)
        {
            if (!(GooCast.Unwrap(source) is Arc a)) return false;
            m_value = a;
            return true;
        }
    }

    public class GH_Rectangle : GH_CurveShapeGoo<Rectangle3d>
    {
        public GH_Rectangle() { }
        public GH_Rectangle(Rectangle3d value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Rectangle";
        public override string TypeDescription => "Contains a rectangle";
        public override string ToString() => "Rectangle";
        protected override Curve ToCurve() => m_value.ToPolyline().ToPolylineCurve();
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Rectangle(m_value);

        public override bool CastFrom(object source)
        {
            if (!(GooCast.Unwrap(source) is Rectangle3d r)) return false;
            m_value = r;
            return true;
        }
    }

    /// <summary>Shared plumbing of the goo types whose value is a Rhino geometry object.</summary>
    public abstract class GH_GeometryBaseGoo<T> : GH_GeometricGoo<T>, IGH_BakeAwareData where T : GeometryBase
    {
        protected GH_GeometryBaseGoo() { }
        protected GH_GeometryBaseGoo(T value) : base(value) { }
        protected abstract GH_GeometryBaseGoo<T> Create(T value);
        public override bool IsValid => m_value != null;
        public override BoundingBox Boundingbox => GooCast.Box(m_value, true);
        public override BoundingBox GetBoundingBox(Transform xform) => m_value?.GetBoundingBox(xform) ?? BoundingBox.Empty;

        public override IGH_GeometricGoo DuplicateGeometry()
        {
            var copy = Create((T) m_value?.Duplicate());
            copy.ReferenceID = ReferenceID;
            return copy;
        }

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            var copy = (T) m_value?.Duplicate();
            copy?.Transform(xform);
            return Create(copy);
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            var copy = (T) m_value?.Duplicate();
            if (copy != null) xmorph.Morph(copy);
            return Create(copy);
        }

        public override bool CastFrom(object source)
        {
            if (source is IGH_GeometricGoo geo && geo.IsReferencedGeometry) ReferenceID = geo.ReferenceID;
            var raw = GooCast.Unwrap(source);
            if (raw is T value)
            {
                m_value = value;
                return true;
            }
            if (raw is Guid id)
            {
                ReferenceID = id;
                m_value = null;
                return LoadGeometry();
            }
            return false;
        }

        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            obj_guid = m_value == null ? Guid.Empty : doc.Objects.Add(m_value, att);
            return obj_guid != Guid.Empty;
        }

        /// <summary>The geometry goes in its serialized form (the Rhino stand-in's text record of it).</summary>
        public override bool Write(GH_IWriter writer)
        {
            if (m_value != null)
                using (var stream = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(stream, m_value);
                    writer.SetByteArray("Geometry", stream.ToArray());
                }
            if (IsReferencedGeometry) writer.SetGuid("RefID", ReferenceID);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = null;
            if (reader.ItemExists("Geometry"))
                using (var stream = new MemoryStream(reader.GetByteArray("Geometry")))
                    m_value = (T) new BinaryFormatter().Deserialize(stream);
            if (reader.ItemExists("RefID")) ReferenceID = reader.GetGuid("RefID");
            return true;
        }
    }

    public class GH_Curve : GH_GeometryBaseGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }
        public override string TypeName => "Curve";
        public override string TypeDescription => "Contains a curve";
        public override string ToString() => m_value == null ? "Null Curve" : "Curve";
        protected override GH_GeometryBaseGoo<Curve> Create(Curve value) => new GH_Curve(value);

        public override bool CastFrom(object source)
        {
            switch (GooCast.Unwrap(source))
            {
                case Line l: m_value = new LineCurve(l); return true;
                case Circle c: m_value = c.ToNurbsCurve(); return true;
                case Arc a: m_value = a.ToNurbsCurve(); return true;
                case Rectangle3d r: m_value = r.ToPolyline().ToPolylineCurve(); return true;
                default: return base.CastFrom(source);
            }
        }
    }

    public class GH_Mesh : GH_GeometryBaseGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh value) : base(value) { }
        public override string TypeName => "Mesh";
        public override string TypeDescription => "Contains a polygon mesh";
        public override string ToString() => m_value == null ? "Null Mesh" : "Mesh";
        protected override GH_GeometryBaseGoo<Mesh> Create(Mesh value) => new GH_Mesh(value);
    }

    public class GH_Brep : GH_GeometryBaseGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }
        public override string TypeName => "Brep";
        public override string TypeDescription => "Contains a boundary representation";
        public override string ToString() => m_value == null ? "Null Brep" : "Brep";
        protected override GH_GeometryBaseGoo<Brep> Create(Brep value) => new GH_Brep(value);
    }

    public class GH_Surface : GH_GeometryBaseGoo<Brep>
    {
        public GH_Surface() { }
        public GH_Surface(Brep value) : base(value) { }
        public override string TypeName => "Surface";
        public override string TypeDescription => "Contains a single surface";
        public override string ToString() => m_value == null ? "Null Surface" : "Surface";
        protected override GH_GeometryBaseGoo<Brep> Create(Brep value) => new GH_Surface(value);
    }

    /// <summary>Generic geometry: any Rhino geometry object.</summary>
    internal sealed class GH_GeometryGoo : GH_GeometryBaseGoo<GeometryBase>
    {
        public GH_GeometryGoo() { }
        public GH_GeometryGoo(GeometryBase value) : base(value) { }
        public override string TypeName => "Geometry";
        public override string TypeDescription => "Contains a geometry object";
        public override string ToString() => m_value?.GetType().Name ?? "Null Geometry";
        protected override GH_GeometryBaseGoo<GeometryBase> Create(GeometryBase value) => new GH_GeometryGoo(value);
    }
}
