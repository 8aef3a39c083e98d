// Stand-in for Rhino (RhinoCommon): document components and object attributes as plain data.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.DocObjects
{
    /// <summary>
    /// Only three of the RhinoCommon object type flags are declared here; the values match
    /// RhinoCommon, but RhinoCommon also has others such as Point, Curve and Brep.
    /// </summary>
    [Flags]
    public enum ObjectType : uint
    {
        Mesh = 0x20, InstanceReference = 0x1000, Extrusion = 0x40000000,
    }

    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectLinetypeSource { LinetypeFromLayer = 0, LinetypeFromObject = 1, LinetypeFromParent = 3 }
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }
    public enum ObjectPlotColorSource { PlotColorFromLayer = 0, PlotColorFromObject = 1, PlotColorFromDisplay = 2, PlotColorFromParent = 3 }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }
    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2, InstanceDefinitionObject = 3 }

    public abstract class ModelComponent : CommonObject
    {
        private Guid _id = Guid.NewGuid();
        public virtual Guid Id { get => _id; set => _id = value; }
        public int Index { get; set; } = -1;
        public virtual string Name { get; set; } = "";
        public bool IsDeleted { get; internal set; }
        public bool IsSystemComponent { get; internal set; }
        public bool IsReference { get; internal set; }

        internal ModelComponent CopyComponent()
        {
            var c = (ModelComponent)MemberwiseClone();
            c.ResetCommon();
            return c;
        }
    }

    public class Layer : ModelComponent
    {
        /// <summary>Finds the parent layer by id; set by the table that holds the layer.</summary>
        internal Func<Guid, Layer> Lookup;

        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public int LinetypeIndex { get; set; } = -1;
        public int RenderMaterialIndex { get; set; } = -1;

        public string FullPath
        {
            get
            {
                var path = Name;
                var seen = new HashSet<Guid> { Id };
                var parentId = ParentLayerId;
                while (parentId != Guid.Empty && Lookup != null && seen.Add(parentId))
                {
                    var parent = Lookup(parentId);
                    if (parent == null) break;
                    path = parent.Name + "::" + path;
                    parentId = parent.ParentLayerId;
                }
                return path;
            }
        }

        public void CopyAttributesFrom(Layer otherLayer)
        {
            Name = otherLayer.Name;
            Color = otherLayer.Color;
            IsVisible = otherLayer.IsVisible;
            IsLocked = otherLayer.IsLocked;
            LinetypeIndex = otherLayer.LinetypeIndex;
            RenderMaterialIndex = otherLayer.RenderMaterialIndex;
        }

        public override string ToString() => FullPath;
    }

    public class Material : ModelComponent
    {
        public bool IsDefaultMaterial => Index < 0 && Name == "";

        public void Default()
        {
            Name = "";
        }
    }

    public class Linetype : ModelComponent
    {
        public void Default()
        {
            Name = "Continuous";
        }
    }

    public class HatchPattern : ModelComponent
    {
    }

    public class DimensionStyle : ModelComponent
    {
    }

    public class InstanceDefinition : InstanceDefinitionGeometry
    {
        internal RhinoDoc Document;
        internal List<RhinoObject> Objects = new List<RhinoObject>();

        public RhinoObject[] GetObjects() => Objects.ToArray();

        /// <summary>0: used by top-level objects; 1 and above: also by objects inside other definitions.</summary>
        public bool InUse(int wheresToCheck)
        {
            if (Document == null) return false;
            bool Refers(RhinoObject o) => o is InstanceObject io && io.ParentId == Id;
            if (Document.Objects.Any(Refers)) return true;
            if (wheresToCheck < 1) return false;
            return Document.InstanceDefinitions.Any(d => d != this && !d.IsDeleted && d.Objects.Any(Refers));
        }
    }

    public class ObjectAttributes : CommonObject
    {
        private NameValueCollection _userStrings = new NameValueCollection();
        private List<int> _groups = new List<int>();

        public Guid ObjectId { get; set; }
        public string Name { get; set; } = "";
        public int LayerIndex { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; }
        public int LinetypeIndex { get; set; } = -1;
        public ObjectLinetypeSource LinetypeSource { get; set; }
        public Color PlotColor { get; set; } = Color.Black;
        public ObjectPlotColorSource PlotColorSource { get; set; }
        public double PlotWeight { get; set; }
        public ObjectPlotWeightSource PlotWeightSource { get; set; }
        public ObjectMode Mode { get; set; }
        public bool CastsShadows { get; set; } = true;
        public bool ReceivesShadows { get; set; } = true;
        public ArchivableDictionary UserDictionary { get; private set; } = new ArchivableDictionary();

        public int[] GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();
        public void AddToGroup(int groupIndex)
        {
            if (groupIndex >= 0 && !_groups.Contains(groupIndex)) _groups.Add(groupIndex);
        }

        public int UserStringCount => _userStrings.Count;
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) _userStrings.Remove(key);
            else _userStrings[key] = value;
            return true;
        }
        public string GetUserString(string key) => _userStrings[key];
        public NameValueCollection GetUserStrings() => new NameValueCollection(_userStrings);

        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a.ResetCommon();
            a._userStrings = new NameValueCollection(_userStrings);
            a._groups = new List<int>(_groups);
            a.UserDictionary = UserDictionary.Clone();
            return a;
        }
    }

    public class RhinoObject : ModelComponent
    {
        private ObjectAttributes _attributes;
        internal GeometryBase GeometryData;

        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            GeometryData = geometry;
            Attributes = attributes ?? new ObjectAttributes();
            if (Attributes.ObjectId == Guid.Empty) Attributes.ObjectId = Guid.NewGuid();
        }

        internal static RhinoObject Create(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            switch (geometry)
            {
                case InstanceReferenceGeometry _: return new InstanceObject(doc, geometry, attributes);
                case Mesh _: return new MeshObject(doc, geometry, attributes);
                default: return new RhinoObject(doc, geometry, attributes);
            }
        }

        public RhinoDoc Document { get; internal set; }
        public override Guid Id { get => Attributes.ObjectId; set => Attributes.ObjectId = value; }
        internal bool Selected;

        public ObjectAttributes Attributes
        {
            get => _attributes;
            set
            {
                var id = _attributes?.ObjectId ?? Guid.Empty;
                _attributes = value.Duplicate();
                if (id != Guid.Empty) _attributes.ObjectId = id;
                _attributes.Parent = this;
            }
        }

        /// <summary>Like RhinoCommon, hands out a copy: changing it does not change the object.</summary>
        public GeometryBase Geometry => WithResolver(GeometryData.Duplicate());

        /// <summary>Like Rhino, a hidden or locked object cannot be selected.</summary>
        public int Select(bool on) { Selected = on && !IsDeleted && Attributes.Mode == ObjectMode.Normal; return Selected ? 1 : 0; }

        internal GeometryBase WithResolver(GeometryBase g)
        {
            if (g is InstanceReferenceGeometry r && Document != null)
                r.Resolve = () => Document.InstanceDefinitions.FindId(r.ParentIdefId)?.Objects.Select(o => o.WithResolver(o.GeometryData));
            return g;
        }

        public virtual Mesh[] GetMeshes(MeshType meshType)
        {
            switch (GeometryData)
            {
                case Mesh m: return new[] { m.DuplicateMesh() };
                case Brep b: return new[] { b.Shape.DuplicateMesh() };
                case Surface s: return new[] { s.ToMesh() };
                default: return new Mesh[0];
            }
        }

        /// <summary>
        /// The okToCreate argument is ignored in this stub, because GetMeshes always builds meshes
        /// from the geometry. In RhinoCommon, GetMeshes returns only render meshes that already
        /// exist, and okToCreate decides whether missing ones are created.
        /// </summary>
        public static ObjRef[] GetRenderMeshes(IEnumerable<RhinoObject> rhinoObjects, bool okToCreate, bool returnAllObjects)
        {
            var list = new List<ObjRef>();
            foreach (var o in rhinoObjects)
            {
                var meshes = o.GetMeshes(MeshType.Render);
                if (meshes.Length == 0 && returnAllObjects) list.Add(new ObjRef(o, null));
                foreach (var m in meshes) list.Add(new ObjRef(o, m));
            }
            return list.ToArray();
        }

        public static bool GetTightBoundingBox(IEnumerable<RhinoObject> rhinoObjects, out BoundingBox boundingBox)
        {
            boundingBox = BoundingBox.Empty;
            foreach (var o in rhinoObjects) boundingBox.Union(o.Geometry.GetBoundingBox(true));
            return boundingBox.IsValid;
        }
    }

    public class MeshObject : RhinoObject
    {
        internal MeshObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
        internal Guid ParentId => ((InstanceReferenceGeometry)GeometryData).ParentIdefId;
        public Transform InstanceXform => ((InstanceReferenceGeometry)GeometryData).Xform;
        public Point3d InsertionPoint => InstanceXform * Point3d.Origin;
        public InstanceDefinition InstanceDefinition => Document?.InstanceDefinitions.FindId(ParentId);

        /// <summary>Meshes of the definition objects, moved by the instance transform.</summary>
        public override Mesh[] GetMeshes(MeshType meshType)
        {
            var def = InstanceDefinition;
            if (def == null) return new Mesh[0];
            var xform = InstanceXform;
            var list = new List<Mesh>();
            foreach (var o in def.Objects)
                foreach (var m in o.GetMeshes(meshType))
                {
                    m.Transform(xform);
                    list.Add(m);
                }
            return list.ToArray();
        }
    }

    public class ObjRef
    {
        private readonly RhinoObject _object;
        private readonly Mesh _mesh;
        internal ObjRef(RhinoObject rhinoObject, Mesh mesh) { _object = rhinoObject; _mesh = mesh; }
        public Guid ObjectId => _object?.Id ?? Guid.Empty;
        public GeometryBase Geometry() => _object?.Geometry;
        public Mesh Mesh() => _mesh ?? _object?.Geometry as Mesh;
    }
}
