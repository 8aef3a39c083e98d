// Stand-in for Rhino (RhinoCommon): runtime base, ArchivableDictionary, and the display, input, UI and plug-in
// classes, which only do what runs without Rhino (picking is cancelled, drawing draws nothing).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.Runtime
{
    [Serializable]
    public abstract class CommonObject : IDisposable
    {
        /// <summary>The object this one belongs to (for attributes: their RhinoObject).</summary>
        internal object m__parent;
        internal object Parent { get => m__parent; set => m__parent = value; }

        public bool Disposed { get; private set; }
        /// <summary>
        /// Dispose only sets the flag in this stub, while RhinoCommon releases the native object
        /// behind the managed one.
        /// </summary>
        public void Dispose() { Disposed = true; }

        internal void ResetCommon()
        {
            m__parent = null;
            Disposed = false;
        }
    }
}

namespace Rhino.Collections
{
    /// <summary>Named values; sequences are kept as arrays, geometry and dictionaries as copies.</summary>
    public class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();

        public int Count => _items.Count;

        public object this[string key]
        {
            get => _items.FirstOrDefault(i => i.Key == key).Value;
            set => Set(key, value);
        }

        public bool Set(string key, object value)
        {
            if (key == null || value == null) return false;
            var stored = Store(value);
            if (stored == null) return false;
            var i = _items.FindIndex(p => p.Key == key);
            if (i < 0) _items.Add(new KeyValuePair<string, object>(key, stored));
            else _items[i] = new KeyValuePair<string, object>(key, stored);
            return true;
        }

        private static object Store(object value)
        {
            switch (value)
            {
                case GeometryBase g: return g.Duplicate();
                case ArchivableDictionary d: return d.Clone();
                case string _: return value;
                case bool[] _: case int[] _: case double[] _: case string[] _: case Guid[] _: return ((Array)value).Clone();
                case IEnumerable<bool> e: return e.ToArray();
                case IEnumerable<int> e: return e.ToArray();
                case IEnumerable<double> e: return e.ToArray();
                case IEnumerable<string> e: return e.ToArray();
                case IEnumerable<Guid> e: return e.ToArray();
                case bool _: case int _: case double _: case Guid _: case Color _: case Point3d _: case Vector3d _:
                case Interval _: case Line _: case Plane _: case Transform _: case MeshingParameters _:
                    return value;
                default: return null;
            }
        }

        public ArchivableDictionary Clone()
        {
            var d = new ArchivableDictionary();
            foreach (var p in _items) d.Set(p.Key, p.Value);
            return d;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void WriteData(Rec r)
        {
            r.Add(_items.Count);
            foreach (var p in _items)
            {
                r.Add(p.Key);
                WriteValue(r, p.Value);
            }
        }

        internal void ReadData(Rec r)
        {
            _items.Clear();
            int n = r.Int();
            for (int i = 0; i < n; i++)
            {
                var key = r.Str();
                _items.Add(new KeyValuePair<string, object>(key, ReadValue(r)));
            }
        }

        private static void WriteValue(Rec r, object value)
        {
            switch (value)
            {
                case bool b: r.Add("b"); r.Add(b); break;
                case int i: r.Add("i"); r.Add(i); break;
                case double d: r.Add("d"); r.Add(d); break;
                case string s: r.Add("s"); r.Add(s); break;
                case Guid g: r.Add("g"); r.Add(g); break;
                case Color c: r.Add("c"); r.Add(c); break;
                case Point3d p: r.Add("p"); r.Add(p); break;
                case Vector3d v: r.Add("v"); r.Add(new Point3d(v)); break;
                case Interval n: r.Add("n"); r.Add(n.T0); r.Add(n.T1); break;
                case Line l: r.Add("l"); r.Add(l.From); r.Add(l.To); break;
                case Plane p: r.Add("P"); r.Add(p.Origin); r.Add(new Point3d(p.XAxis)); r.Add(new Point3d(p.YAxis)); break;
                case Transform t: r.Add("t"); for (int k = 0; k < 16; k++) r.Add(t[k / 4, k % 4]); break;
                case MeshingParameters _: r.Add("M"); break;
                case ArchivableDictionary d: r.Add("D"); d.WriteData(r); break;
                case GeometryBase g: r.Add("G"); r.Add(g.GetType().Name); g.WriteData(r); break;
                case Array a:
                    r.Add("A");
                    r.Add(a.GetType().GetElementType().FullName);
                    r.Add(a.Length);
                    foreach (var e in a) WriteValue(r, e);
                    break;
            }
        }

        private static object ReadValue(Rec r)
        {
            switch (r.Str())
            {
                case "b": return r.Bool();
                case "i": return r.Int();
                case "d": return r.Double();
                case "s": return r.Str();
                case "g": return r.Guid();
                case "c": return r.Color();
                case "p": return r.Point();
                case "v": return new Vector3d(r.Point());
                case "n": return new Interval(r.Double(), r.Double());
                case "l": return new Line(r.Point(), r.Point());
                case "P": return new Plane(r.Point(), new Vector3d(r.Point()), new Vector3d(r.Point()));
                case "t":
                    var t = new Transform();
                    for (int k = 0; k < 16; k++) t[k / 4, k % 4] = r.Double();
                    return t;
                case "M": return new MeshingParameters();
                case "D":
                    var d = new ArchivableDictionary();
                    d.ReadData(r);
                    return d;
                case "G":
                    var g = GeometryBase.Create(r.Str());
                    g.ReadData(r);
                    return g;
                case "A":
                    var type = Type.GetType(r.Str());
                    var array = Array.CreateInstance(type, r.Int());
                    for (int k = 0; k < array.Length; k++) array.SetValue(ReadValue(r), k);
                    return array;
                default: throw new FormatException("Unknown value kind in dictionary.");
            }
        }
    }
}

namespace Rhino.Display
{
    public enum PointStyle
    {
        ControlPoint = 0, RoundControlPoint = 1, Simple = 2, X = 3, RoundActivePoint = 4, ActivePoint = 5, Square = 6, Circle = 7,
    }

    public class DisplayMaterial
    {
    }

    public class RhinoViewport
    {
    }

    /// <summary>No viewport exists without Rhino: everything is visible and nothing is drawn.</summary>
    public class DisplayPipeline
    {
        public bool SupportsShading => true;
        /// <summary>
        /// RhinoCommon tests the box against the view frustum. This stub reports a box as visible
        /// whenever it is valid, so only an invalid box counts as hidden.
        /// </summary>
        public bool IsVisible(BoundingBox bbox) => bbox.IsValid;
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawExtrusionWires(Extrusion extrusion, Color color) { }
        public void DrawLine(Line line, Color color, int thickness) { }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
    }
}

namespace Rhino.Input
{
    public enum GetResult
    {
        Cancel = 1, Option = 3, Object = 12,
    }
}

namespace Rhino.Input.Custom
{
    /// <summary>Interactive picking; without a Rhino UI every prompt ends in Cancel.</summary>
    public class GetObject
    {
        private readonly List<ObjRef> _picked = new List<ObjRef>();
        public ObjectType GeometryFilter { get; set; }
        public int ObjectCount => _picked.Count;
        public void SetCommandPrompt(string prompt) { }
        public int AddOption(string englishOption, string englishOptionValue) => 1;
        public Rhino.Input.GetResult Get() => Rhino.Input.GetResult.Cancel;
        public Rhino.Input.GetResult GetMultiple(int minimumNumber, int maximumNumber) => Rhino.Input.GetResult.Cancel;
        public ObjRef Object(int index) => _picked[index];
    }
}

namespace Rhino.PlugIns
{
    /// <summary>No plug-in is loaded without Rhino.</summary>
    public abstract class PlugIn
    {
        public static PlugIn Find(Guid pluginId) => null;
        public static bool LoadPlugIn(Guid pluginId) => false;
    }

    public abstract class FileExportPlugIn : PlugIn
    {
    }
}

namespace Rhino.UI
{
    public class MouseCallbackEventArgs : EventArgs
    {
    }

    /// <summary>No Rhino view raises mouse events here; the handlers run only when called.</summary>
    public abstract class MouseCallback
    {
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
    }
}

namespace Rhino.UI.Gumball
{
    public enum GumballMode { None = 0 }
}

namespace Rhino.Render
{
    public abstract class RenderContent
    {
    }
}

namespace Rhino.Render.Fields
{
    public abstract class Field
    {
    }
}
