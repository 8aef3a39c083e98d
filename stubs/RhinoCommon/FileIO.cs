// Stand-in for Rhino (RhinoCommon): File3dm kept in memory and saved as a plain text file of the stand-in's own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Geometry
{
    public class InstanceDefinitionGeometry : ModelComponent
    {
        /// <summary>The definition's objects when it lives in a File3dm.</summary>
        internal List<Rhino.FileIO.File3dmObject> FileContent = new List<Rhino.FileIO.File3dmObject>();
    }
}

namespace Rhino.FileIO
{
    /// <summary>One line of the text format: tab-separated, escaped fields read back in order.</summary>
    internal sealed class Rec
    {
        private readonly List<string> _fields;
        private int _pos;
        public Rec(string tag) { _fields = new List<string> { tag }; }
        private Rec(List<string> fields) { _fields = fields; _pos = 1; }
        public string Tag => _fields[0];

        public void Add(string s) => _fields.Add(s == null ? "\\0" : s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"));
        public void Add(double d) => _fields.Add(d.ToString("R", CultureInfo.InvariantCulture));
        public void Add(int i) => _fields.Add(i.ToString(CultureInfo.InvariantCulture));
        public void Add(bool b) => _fields.Add(b ? "1" : "0");
        public void Add(Guid g) => _fields.Add(g.ToString());
        public void Add(Color c) => Add(c.ToArgb());
        public void Add(Point3d p) { Add(p.X); Add(p.Y); Add(p.Z); }

        public string Str()
        {
            var s = _fields[_pos++];
            if (s == "\\0") return null;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                var c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        public double Double() => double.Parse(_fields[_pos++], CultureInfo.InvariantCulture);
        public int Int() => int.Parse(_fields[_pos++], CultureInfo.InvariantCulture);
        public bool Bool() => _fields[_pos++] == "1";
        public Guid Guid() => System.Guid.Parse(_fields[_pos++]);
        public Color Color() => System.Drawing.Color.FromArgb(Int());
        public Point3d Point() => new Point3d(Double(), Double(), Double());

        public override string ToString() => string.Join("\t", _fields);
        public static Rec Parse(string line) => new Rec(line.Split('\t').ToList());
    }

    /// <summary>
    /// This stub carries no settings. RhinoCommon's FileReadOptions holds the flags for open,
    /// import and reference modes.
    /// </summary>
    public class FileReadOptions
    {
    }

    public class FileWriteOptions
    {
        public bool SuppressDialogBoxes { get; set; }
        public bool SuppressAllInput { get; set; }
        public bool WriteSelectedObjectsOnly { get; set; }
    }

    public class File3dmSettings
    {
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
        public double ModelRelativeTolerance { get; set; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    }

    public class File3dmNotes
    {
        public string Notes { get; set; } = "";
        public bool IsVisible { get; set; }
    }

    public class File3dmObject
    {
        internal File3dmObject(GeometryBase geometry, ObjectAttributes attributes) { Geometry = geometry; Attributes = attributes; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; }
        public Guid Id => Attributes.ObjectId;
        public string Name => Attributes.Name;
    }

    public class File3dmCommonComponentTable<T> : IEnumerable<T> where T : ModelComponent
    {
        internal readonly List<T> Items = new List<T>();
        public int Count => Items.Count;
        public T this[int index] => Items[index];
        public T FindIndex(int index) => index >= 0 && index < Items.Count ? Items[index] : null;
        public T FindId(Guid id) => Items.FirstOrDefault(i => i.Id == id);
        public T FindName(string name) => Items.FirstOrDefault(i => !i.IsDeleted && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Adds a copy of the component at the next index.</summary>
        public void Add(T value) => Store((T)value.CopyComponent());

        internal T Store(T c)
        {
            c.Index = Items.Count;
            if (c.Id == Guid.Empty || FindId(c.Id) != null) c.Id = Guid.NewGuid();
            if (c is Layer layer) layer.Lookup = id => FindId(id) as Layer;
            Items.Add(c);
            return c;
        }

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class File3dmInstanceDefinitionTable : File3dmCommonComponentTable<InstanceDefinitionGeometry>
    {
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrEmpty(name) || FindName(name) != null) return -1;
            var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
            var def = Store(new InstanceDefinitionGeometry { Name = name });
            int i = 0;
            foreach (var g in geometry)
            {
                var a = (i < attrs.Count ? attrs[i] : null)?.Duplicate() ?? new ObjectAttributes();
                a.ObjectId = Guid.NewGuid();
                var copy = g.Duplicate();
                if (basePoint != Point3d.Origin) copy.Translate(Point3d.Origin - basePoint);
                def.FileContent.Add(new File3dmObject(copy, a));
                i++;
            }
            return def.Index;
        }
    }

    public class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        private readonly File3dm _parent;
        internal readonly List<File3dmObject> Items = new List<File3dmObject>();
        internal File3dmObjectTable(File3dm parent) { _parent = parent; }
        public int Count => Items.Count;

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            var a = attributes?.Duplicate() ?? new ObjectAttributes();
            if (a.ObjectId == Guid.Empty || FindId(a.ObjectId) != null) a.ObjectId = Guid.NewGuid();
            Items.Add(new File3dmObject(geometry.Duplicate(), a));
            return a.ObjectId;
        }

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var def = _parent.AllInstanceDefinitions.FindIndex(instanceDefinitionIndex);
            return def == null ? Guid.Empty : Add(new InstanceReferenceGeometry(def.Id, instanceXform), attributes);
        }

        public File3dmObject FindId(Guid id) => Items.FirstOrDefault(o => o.Id == id);

        public IEnumerator<File3dmObject> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class File3dm : IDisposable
    {
        private const string Header = "#RhinoStandIn3dm";

        public File3dm()
        {
            Objects = new File3dmObjectTable(this);
        }

        public File3dmSettings Settings { get; } = new File3dmSettings();
        public File3dmNotes Notes { get; set; } = new File3dmNotes();
        public File3dmObjectTable Objects { get; }
        public File3dmCommonComponentTable<Layer> AllLayers { get; } = new File3dmCommonComponentTable<Layer>();
        public File3dmCommonComponentTable<Material> AllMaterials { get; } = new File3dmCommonComponentTable<Material>();
        public File3dmCommonComponentTable<Linetype> AllLinetypes { get; } = new File3dmCommonComponentTable<Linetype>();
        public File3dmCommonComponentTable<HatchPattern> AllHatchPatterns { get; } = new File3dmCommonComponentTable<HatchPattern>();
        public File3dmCommonComponentTable<DimensionStyle> AllDimStyles { get; } = new File3dmCommonComponentTable<DimensionStyle>();
        public File3dmInstanceDefinitionTable AllInstanceDefinitions { get; } = new File3dmInstanceDefinitionTable();
        /// <summary>Document strings, kept in order.</summary>
        internal List<KeyValuePair<string, string>> Strings = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// This does nothing here, because the stub holds only managed lists. RhinoCommon's File3dm
        /// releases its native openNURBS model when it is disposed.
        /// </summary>
        public void Dispose() { }

        public bool Write(string path, int version) => WriteWithLog(path, version, out _);

        /// <summary>
        /// This writes a header line with the version, which becomes 7 when the version is zero or
        /// less, followed by tab-separated text records. It does not write the binary 3dm format
        /// that RhinoCommon writes, so Rhino itself cannot open the result. I/O and argument errors
        /// return false and put the exception message in errorLog.
        /// </summary>
        public bool WriteWithLog(string path, int version, out string errorLog)
        {
            errorLog = "";
            try
            {
                var lines = new List<string> { Header + "\t" + (version <= 0 ? 7 : version).ToString(CultureInfo.InvariantCulture) };
                lines.AddRange(ToRecords().Select(r => r.ToString()));
                File.WriteAllLines(path, lines, new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                errorLog = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// This only loads files whose first line starts with this stub's header, so a binary 3dm
        /// file written by Rhino gives null here. I/O and parse errors also give null.
        /// </summary>
        public static File3dm Read(string path)
        {
            try
            {
                var lines = File.ReadAllLines(path, Encoding.UTF8);
                if (lines.Length == 0 || !lines[0].StartsWith(Header, StringComparison.Ordinal)) return null;
                var file = new File3dm();
                file.FromRecords(lines.Skip(1).Where(l => l.Length > 0).Select(Rec.Parse));
                return file;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException
                                       || ex is NotSupportedException || ex is FormatException || ex is ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        private IEnumerable<Rec> ToRecords()
        {
            var r = new Rec("settings");
            r.Add(Settings.ModelAbsoluteTolerance); r.Add(Settings.ModelAngleToleranceRadians);
            r.Add(Settings.ModelRelativeTolerance); r.Add((int)Settings.ModelUnitSystem);
            yield return r;
            r = new Rec("notes");
            r.Add(Notes?.IsVisible ?? false); r.Add(Notes?.Notes ?? "");
            yield return r;
            foreach (var s in Strings)
            {
                r = new Rec("string");
                r.Add(s.Key); r.Add(s.Value);
                yield return r;
            }
            foreach (var l in AllLayers)
            {
                r = Component("layer", l);
                r.Add(l.ParentLayerId); r.Add(l.Color); r.Add(l.IsVisible);
                r.Add(l.IsLocked); r.Add(l.LinetypeIndex); r.Add(l.RenderMaterialIndex);
                yield return r;
            }
            foreach (var m in AllMaterials)
                yield return Component("material", m);
            foreach (var l in AllLinetypes)
                yield return Component("linetype", l);
            foreach (var h in AllHatchPatterns)
                yield return Component("hatchpattern", h);
            foreach (var d in AllDimStyles)
                yield return Component("dimstyle", d);
            foreach (var d in AllInstanceDefinitions)
            {
                r = Component("idef", d);
                r.Add(d.FileContent.Count);
                yield return r;
                foreach (var o in d.FileContent) yield return ObjectRecord("idefobject", o);
            }
            foreach (var o in Objects) yield return ObjectRecord("object", o);
        }

        private static Rec Component(string tag, ModelComponent c)
        {
            var r = new Rec(tag);
            r.Add(c.Id); r.Add(c.Name); r.Add(c.IsDeleted);
            return r;
        }

        private static Rec ObjectRecord(string tag, File3dmObject o)
        {
            var r = new Rec(tag);
            WriteAttributes(r, o.Attributes);
            r.Add(o.Geometry.GetType().Name);
            o.Geometry.WriteData(r);
            return r;
        }

        private void FromRecords(IEnumerable<Rec> records)
        {
            InstanceDefinitionGeometry currentDef = null;
            foreach (var r in records)
            {
                switch (r.Tag)
                {
                    case "settings":
                        Settings.ModelAbsoluteTolerance = r.Double(); Settings.ModelAngleToleranceRadians = r.Double();
                        Settings.ModelRelativeTolerance = r.Double(); Settings.ModelUnitSystem = (UnitSystem)r.Int();
                        break;
                    case "notes":
                        Notes = new File3dmNotes { IsVisible = r.Bool(), Notes = r.Str() };
                        break;
                    case "string":
                        Strings.Add(new KeyValuePair<string, string>(r.Str(), r.Str()));
                        break;
                    case "layer":
                        var layer = ReadComponent(r, new Layer());
                        layer.ParentLayerId = r.Guid(); layer.Color = r.Color();
                        layer.IsVisible = r.Bool(); layer.IsLocked = r.Bool();
                        layer.LinetypeIndex = r.Int(); layer.RenderMaterialIndex = r.Int();
                        AllLayers.Store(layer);
                        break;
                    case "material":
                        AllMaterials.Store(ReadComponent(r, new Material()));
                        break;
                    case "linetype":
                        AllLinetypes.Store(ReadComponent(r, new Linetype()));
                        break;
                    case "hatchpattern":
                        AllHatchPatterns.Store(ReadComponent(r, new HatchPattern()));
                        break;
                    case "dimstyle":
                        AllDimStyles.Store(ReadComponent(r, new DimensionStyle()));
                        break;
                    case "idef":
                        currentDef = ReadComponent(r, new InstanceDefinitionGeometry());
                        AllInstanceDefinitions.Store(currentDef);
                        break;
                    case "idefobject":
                        currentDef?.FileContent.Add(ReadObject(r));
                        break;
                    case "object":
                        Objects.Items.Add(ReadObject(r));
                        break;
                }
            }
        }

        private static T ReadComponent<T>(Rec r, T c) where T : ModelComponent
        {
            c.Id = r.Guid(); c.Name = r.Str(); c.IsDeleted = r.Bool();
            return c;
        }

        private static File3dmObject ReadObject(Rec r)
        {
            var a = ReadAttributes(r);
            var g = GeometryBase.Create(r.Str());
            g.ReadData(r);
            return new File3dmObject(g, a);
        }

        private static void WriteAttributes(Rec r, ObjectAttributes a)
        {
            r.Add(a.ObjectId); r.Add(a.Name); r.Add(a.LayerIndex); r.Add(a.MaterialIndex); r.Add((int)a.MaterialSource);
            r.Add(a.ObjectColor); r.Add((int)a.ColorSource); r.Add(a.LinetypeIndex); r.Add((int)a.LinetypeSource);
            r.Add(a.PlotColor); r.Add((int)a.PlotColorSource); r.Add(a.PlotWeight); r.Add((int)a.PlotWeightSource);
            r.Add((int)a.Mode); r.Add(a.CastsShadows); r.Add(a.ReceivesShadows);
            var groups = a.GetGroupList() ?? new int[0];
            r.Add(groups.Length);
            foreach (var g in groups) r.Add(g);
            var strings = a.GetUserStrings();
            r.Add(strings.Count);
            foreach (string key in strings.AllKeys) { r.Add(key); r.Add(strings[key]); }
            a.UserDictionary.WriteData(r);
        }

        private static ObjectAttributes ReadAttributes(Rec r)
        {
            var a = new ObjectAttributes
            {
                ObjectId = r.Guid(), Name = r.Str(), LayerIndex = r.Int(), MaterialIndex = r.Int(), MaterialSource = (ObjectMaterialSource)r.Int(),
                ObjectColor = r.Color(), ColorSource = (ObjectColorSource)r.Int(), LinetypeIndex = r.Int(), LinetypeSource = (ObjectLinetypeSource)r.Int(),
                PlotColor = r.Color(), PlotColorSource = (ObjectPlotColorSource)r.Int(), PlotWeight = r.Double(), PlotWeightSource = (ObjectPlotWeightSource)r.Int(),
                Mode = (ObjectMode)r.Int(), CastsShadows = r.Bool(), ReceivesShadows = r.Bool(),
            };
            int n = r.Int();
            for (int i = 0; i < n; i++) a.AddToGroup(r.Int());
            n = r.Int();
            for (int i = 0; i < n; i++) a.SetUserString(r.Str(), r.Str());
            a.UserDictionary.ReadData(r);
            return a;
        }

        /// <summary>A snapshot of the document (or of its selected objects) as a File3dm.</summary>
        internal static File3dm FromDocument(RhinoDoc doc, bool selectedOnly)
        {
            var f = new File3dm();
            f.Settings.ModelAbsoluteTolerance = doc.ModelAbsoluteTolerance;
            f.Settings.ModelAngleToleranceRadians = doc.ModelAngleToleranceRadians;
            f.Settings.ModelRelativeTolerance = doc.ModelRelativeTolerance;
            f.Settings.ModelUnitSystem = doc.ModelUnitSystem;
            f.Strings.AddRange(doc.Strings.Entries);
            foreach (var l in doc.Layers) f.AllLayers.Store((Layer)l.CopyComponent());
            foreach (var m in doc.Materials) f.AllMaterials.Store((Material)m.CopyComponent());
            foreach (var l in doc.Linetypes) f.AllLinetypes.Store((Linetype)l.CopyComponent());
            foreach (var h in doc.HatchPatterns) f.AllHatchPatterns.Store((HatchPattern)h.CopyComponent());
            foreach (var d in doc.DimStyles) f.AllDimStyles.Store((DimensionStyle)d.CopyComponent());
            foreach (var d in doc.InstanceDefinitions)
            {
                var def = new InstanceDefinitionGeometry { Id = d.Id, Name = d.Name, IsDeleted = d.IsDeleted };
                def.FileContent.AddRange(d.Objects.Select(o => new File3dmObject(o.GeometryData.Duplicate(), o.Attributes.Duplicate())));
                f.AllInstanceDefinitions.Store(def);
            }
            foreach (var o in doc.Objects)
                if (!selectedOnly || o.Selected) f.Objects.Items.Add(new File3dmObject(o.GeometryData.Duplicate(), o.Attributes.Duplicate()));
            return f;
        }

        /// <summary>
        /// Adds the file's content to the document: components are matched by name (layers by full path) or added,
        /// attribute indices and block references are moved to the document's, and the objects are added.
        /// With wholeDocument the settings, notes and strings are taken too.
        /// </summary>
        internal void MergeInto(RhinoDoc doc, bool wholeDocument)
        {
            if (wholeDocument)
            {
                doc.ModelAbsoluteTolerance = Settings.ModelAbsoluteTolerance;
                doc.ModelAngleToleranceRadians = Settings.ModelAngleToleranceRadians;
                doc.ModelRelativeTolerance = Settings.ModelRelativeTolerance;
                doc.ModelUnitSystem = Settings.ModelUnitSystem;
                foreach (var s in Strings) doc.Strings.SetString(s.Key, s.Value);
            }
            var layerMap = new Dictionary<int, int>();
            var layerIds = new Dictionary<Guid, Guid>();
            foreach (var l in AllLayers.Where(l => !l.IsDeleted).OrderBy(l => l.FullPath.Split(new[] { "::" }, StringSplitOptions.None).Length))
            {
                int index = doc.Layers.FindByFullPath(l.FullPath, -1);
                if (index < 0)
                {
                    var copy = (Layer)l.CopyComponent();
                    copy.ParentLayerId = layerIds.TryGetValue(l.ParentLayerId, out var p) ? p : Guid.Empty;
                    index = doc.Layers.Add(copy);
                }
                if (index < 0) continue;
                layerMap[l.Index] = index;
                layerIds[l.Id] = doc.Layers[index].Id;
            }
            var materialMap = MapByName(AllMaterials, n => doc.Materials.Find(n, true), m => doc.Materials.Add(m));
            var linetypeMap = MapByName(AllLinetypes, n => doc.Linetypes.Find(n), l => doc.Linetypes.Add(l));
            MapByName(AllHatchPatterns, n => doc.HatchPatterns.FindName(n)?.Index ?? -1, h => doc.HatchPatterns.Add(h));
            MapByName(AllDimStyles, n => doc.DimStyles.FindName(n)?.Index ?? -1, d => doc.DimStyles.Add(d, false));

            var idefIds = new Dictionary<Guid, Guid>();
            var newDefs = new List<InstanceDefinitionGeometry>();
            foreach (var d in AllInstanceDefinitions.Where(d => !d.IsDeleted))
            {
                var existing = doc.InstanceDefinitions.Find(d.Name);
                if (existing != null) { idefIds[d.Id] = existing.Id; continue; }
                idefIds[d.Id] = doc.InstanceDefinitions.FindId(d.Id) == null ? d.Id : Guid.NewGuid();
                newDefs.Add(d);
            }

            GeometryBase Geometry(GeometryBase g) =>
                g is InstanceReferenceGeometry r && idefIds.TryGetValue(r.ParentIdefId, out var id) ? new InstanceReferenceGeometry(id, r.Xform) : g;

            ObjectAttributes Attributes(ObjectAttributes a)
            {
                a = a.Duplicate();
                a.LayerIndex = layerMap.TryGetValue(a.LayerIndex, out var li) ? li : doc.Layers.CurrentLayerIndex;
                if (materialMap.TryGetValue(a.MaterialIndex, out var mi)) a.MaterialIndex = mi;
                if (linetypeMap.TryGetValue(a.LinetypeIndex, out var lti)) a.LinetypeIndex = lti;
                return a;
            }

            foreach (var d in newDefs)
            {
                int index = doc.InstanceDefinitions.Add(d.Name, null, Point3d.Origin,
                    d.FileContent.Select(o => Geometry(o.Geometry)), d.FileContent.Select(o => Attributes(o.Attributes)));
                if (index >= 0) doc.InstanceDefinitions[index].Id = idefIds[d.Id];
            }
            foreach (var o in Objects) doc.Objects.Add(Geometry(o.Geometry), Attributes(o.Attributes));
        }

        private static Dictionary<int, int> MapByName<T>(File3dmCommonComponentTable<T> table, Func<string, int> find, Func<T, int> add) where T : ModelComponent
        {
            var map = new Dictionary<int, int>();
            foreach (var c in table.Where(c => !c.IsDeleted))
            {
                int index = find(c.Name);
                if (index < 0) index = add(c);
                if (index >= 0) map[c.Index] = index;
            }
            return map;
        }
    }
}
