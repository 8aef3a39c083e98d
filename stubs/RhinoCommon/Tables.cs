// Stand-in for Rhino (RhinoCommon): the in-memory tables of a RhinoDoc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// Three members here; RhinoCommon also has Undeleted and Sorted, among others.
    /// </summary>
    public enum InstanceDefinitionTableEventType { Added = 0, Deleted = 1, Modified = 3 }

    public class InstanceDefinitionTableEventArgs : EventArgs
    {
        internal InstanceDefinitionTableEventArgs(InstanceDefinitionTableEventType type, InstanceDefinition newState)
        {
            EventType = type; NewState = newState;
        }
        public InstanceDefinitionTableEventType EventType { get; }
        public InstanceDefinition NewState { get; }
    }

    /// <summary>
    /// Carries no data here; RhinoCommon's version reports the event type, the layer index and the
    /// old and new layer states.
    /// </summary>
    public class LayerTableEventArgs : EventArgs
    {
    }

    public abstract class RhinoDocCommonTable<T> : IEnumerable<T> where T : ModelComponent
    {
        internal readonly List<T> Items = new List<T>();
        internal RhinoDocCommonTable(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
        public int Count => Items.Count;
        public T this[int index] => index >= 0 && index < Items.Count ? Items[index] : null;
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Stores a copy of the component at the next index; gives it a fresh id when its own is taken.</summary>
        internal T Store(T component)
        {
            var c = (T)component.CopyComponent();
            c.Index = Items.Count;
            if (c.Id == Guid.Empty || Items.Any(i => i.Id == c.Id)) c.Id = Guid.NewGuid();
            c.IsDeleted = false;
            Items.Add(c);
            return c;
        }

        internal T FindLiveName(string name) => Items.FirstOrDefault(i => !i.IsDeleted && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class LayerTable : RhinoDocCommonTable<Layer>
    {
        internal LayerTable(RhinoDoc doc) : base(doc) { }

        public int CurrentLayerIndex { get; private set; }
        public Layer CurrentLayer => this[CurrentLayerIndex];

        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name) || layer.Name.Contains("::")) return -1;
            if (Items.Any(l => !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
                return -1;
            var stored = Store(layer);
            stored.Lookup = FindId;
            RhinoDoc.RaiseLayerEvent(Document);
            return stored.Index;
        }

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer == null || layer.IsDeleted) return false;
            CurrentLayerIndex = layerIndex;
            RhinoDoc.RaiseLayerEvent(Document);
            return true;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            var layer = Items.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return layer?.Index ?? notFoundReturnValue;
        }

        public Layer FindId(Guid layerId) => Items.FirstOrDefault(l => l.Id == layerId && !l.IsDeleted);

        /// <summary>Refuses the current layer, a layer with objects and a layer with live sub-layers.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer == null || layer.IsDeleted || layerIndex == CurrentLayerIndex) return false;
            if (Document.Objects.Any(o => o.Attributes.LayerIndex == layerIndex)) return false;
            if (Items.Any(l => !l.IsDeleted && l.ParentLayerId == layer.Id)) return false;
            layer.IsDeleted = true;
            RhinoDoc.RaiseLayerEvent(Document);
            return true;
        }
    }

    public sealed class MaterialTable : RhinoDocCommonTable<Material>
    {
        internal MaterialTable(RhinoDoc doc) : base(doc) { }
        public int Add(Material material) => Store(material).Index;
        public int Find(string materialName, bool ignoreDeletedMaterials) =>
            Items.FirstOrDefault(m => (!ignoreDeletedMaterials || !m.IsDeleted) && m.Name == materialName)?.Index ?? -1;
    }

    public sealed class LinetypeTable : RhinoDocCommonTable<Linetype>
    {
        internal LinetypeTable(RhinoDoc doc) : base(doc) { }
        public int Add(Linetype linetype) => linetype == null || FindLiveName(linetype.Name) != null ? -1 : Store(linetype).Index;
        public int Find(string name) => FindLiveName(name)?.Index ?? -1;
        public Linetype FindName(string name) => FindLiveName(name);
    }

    public sealed class HatchPatternTable : RhinoDocCommonTable<HatchPattern>
    {
        internal HatchPatternTable(RhinoDoc doc) : base(doc) { }
        public int Add(HatchPattern pattern) => pattern == null || FindLiveName(pattern.Name) != null ? -1 : Store(pattern).Index;
        public HatchPattern FindName(string name) => FindLiveName(name);
    }

    public sealed class DimStyleTable : RhinoDocCommonTable<DimensionStyle>
    {
        internal DimStyleTable(RhinoDoc doc) : base(doc) { }
        public int Add(DimensionStyle dimstyle, bool reference) => dimstyle == null || FindLiveName(dimstyle.Name) != null ? -1 : Store(dimstyle).Index;
        public DimensionStyle FindName(string name) => FindLiveName(name);
    }

    public sealed class InstanceDefinitionTable : RhinoDocCommonTable<InstanceDefinition>
    {
        internal InstanceDefinitionTable(RhinoDoc doc) : base(doc) { }

        /// <summary>
        /// The description argument is ignored here, whereas Rhino stores it on the new definition.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrEmpty(name) || Find(name) != null) return -1;
            var def = Store(new InstanceDefinition { Name = name });
            def.Document = Document;
            def.Objects = MakeObjects(basePoint, geometry, attributes);
            RhinoDoc.RaiseInstanceDefinitionEvent(Document, InstanceDefinitionTableEventType.Added, def);
            return def.Index;
        }

        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry) =>
            Add(name, description, basePoint, geometry, null);

        private List<RhinoObject> MakeObjects(Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
            var list = new List<RhinoObject>();
            int i = 0;
            foreach (var g in geometry)
            {
                var a = (i < attrs.Count ? attrs[i] : null)?.Duplicate() ?? Document.CreateDefaultAttributes();
                a.ObjectId = Guid.NewGuid();
                var copy = g.Duplicate();
                if (basePoint != Point3d.Origin) copy.Translate(Point3d.Origin - basePoint);
                list.Add(RhinoObject.Create(Document, copy, a));
                i++;
            }
            return list;
        }

        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
        {
            var def = this[idefIndex];
            if (def == null || def.IsDeleted) return false;
            def.Objects = MakeObjects(Point3d.Origin, newGeometry, newAttributes);
            RhinoDoc.RaiseInstanceDefinitionEvent(Document, InstanceDefinitionTableEventType.Modified, def);
            return true;
        }

        public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
        {
            var def = this[idefIndex];
            if (def == null || def.IsDeleted) return false;
            var refs = Document.Objects.OfType<InstanceObject>().Where(o => o.ParentId == def.Id).Select(o => o.Id).ToList();
            if (refs.Count > 0)
            {
                if (!deleteReferences) return false;
                Document.Objects.Delete(refs, true);
            }
            def.IsDeleted = true;
            RhinoDoc.RaiseInstanceDefinitionEvent(Document, InstanceDefinitionTableEventType.Deleted, def);
            return true;
        }

        public bool Delete(InstanceDefinition idef) => idef != null && Delete(idef.Index, false, true);

        public InstanceDefinition Find(string instanceDefinitionName) => FindLiveName(instanceDefinitionName);
        public InstanceDefinition Find(Guid instanceId, bool ignoreDeletedInstanceDefinitions) =>
            Items.FirstOrDefault(d => d.Id == instanceId && (!ignoreDeletedInstanceDefinitions || !d.IsDeleted));
        public InstanceDefinition FindId(Guid id) => Find(id, true);

        public string GetUnusedInstanceDefinitionName(string root)
        {
            root = string.IsNullOrEmpty(root) ? "Block" : root;
            if (Find(root) == null) return root;
            for (int i = 1; ; i++)
            {
                var name = root + " " + i.ToString("00");
                if (Find(name) == null) return name;
            }
        }
    }

    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            var a = attributes?.Duplicate() ?? Document.CreateDefaultAttributes();
            if (a.ObjectId == Guid.Empty || FindId(a.ObjectId) != null) a.ObjectId = Guid.NewGuid();
            var obj = RhinoObject.Create(Document, geometry.Duplicate(), a);
            _objects.Add(obj);
            return obj.Id;
        }

        public Guid Add(GeometryBase geometry) => Add(geometry, null);
        public Guid AddExtrusion(Extrusion extrusion, ObjectAttributes attributes) => Add(extrusion, attributes);

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            var def = Document.InstanceDefinitions[instanceDefinitionIndex];
            if (def == null || def.IsDeleted) return Guid.Empty;
            return Add(new InstanceReferenceGeometry(def.Id, instanceXform), attributes);
        }

        public RhinoObject FindId(Guid id) => id == Guid.Empty ? null : _objects.FirstOrDefault(o => o.Id == id);
        public RhinoObject Find(Guid objectId) => FindId(objectId);

        public bool Delete(Guid objectId, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null) return false;
            _objects.Remove(obj);
            obj.IsDeleted = true;
            obj.Selected = false;
            return true;
        }

        public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.ToList().Count(id => Delete(id, quiet));

        public bool Select(Guid objectId) => FindId(objectId)?.Select(true) == 1;
        public int Select(IEnumerable<Guid> objectIds) => objectIds.Count(Select);

        /// <summary>
        /// ignorePersistentSelections is ignored here; every selected object is cleared and
        /// counted.
        /// </summary>
        public int UnselectAll(bool ignorePersistentSelections)
        {
            int n = 0;
            foreach (var o in _objects.Where(o => o.Selected)) { o.Selected = false; n++; }
            return n;
        }

        public int UnselectAll() => UnselectAll(false);

        /// <summary>
        /// Both flags are ignored here; in Rhino they decide whether lights and grips are included.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => o.Selected).ToList();

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Document strings; a key of the form "section\entry" belongs to a section.</summary>
    public sealed class StringTable
    {
        private readonly List<KeyValuePair<string, string>> _entries = new List<KeyValuePair<string, string>>();
        internal StringTable() { }
        internal IEnumerable<KeyValuePair<string, string>> Entries => _entries;

        public string GetValue(string key)
        {
            var i = IndexOf(key);
            return i < 0 ? null : _entries[i].Value;
        }

        public string GetValue(string section, string entry) => GetValue(section + "\\" + entry);

        public string SetString(string key, string value)
        {
            var i = IndexOf(key);
            var old = i < 0 ? null : _entries[i].Value;
            if (string.IsNullOrEmpty(value))
            {
                if (i >= 0) _entries.RemoveAt(i);
            }
            else if (i < 0) _entries.Add(new KeyValuePair<string, string>(key, value));
            else _entries[i] = new KeyValuePair<string, string>(key, value);
            return old;
        }

        public string SetString(string section, string entry, string value) => SetString(section + "\\" + entry, value);

        public string[] GetSectionNames() =>
            _entries.Select(e => e.Key).Where(k => k.Contains("\\")).Select(k => k.Substring(0, k.IndexOf('\\'))).Distinct().ToArray();

        public string[] GetEntryNames(string section) =>
            _entries.Select(e => e.Key).Where(k => k.StartsWith(section + "\\", StringComparison.Ordinal)).Select(k => k.Substring(section.Length + 1)).ToArray();

        private int IndexOf(string key) => _entries.FindIndex(e => e.Key == key);
    }
}
