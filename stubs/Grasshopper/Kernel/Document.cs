// Stand-in for Grasshopper: the document that holds objects and runs solutions, and GH_Convert.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public class GH_Document : GH_ISerializable
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private GH_UndoServer _undoServer;
        private bool _solving, _abort, _pending, _pendingExpireAll;

        public GH_Document() => UndoUtil = new GH_UndoUtil(this);

        public static bool EnableSolutions { get; set; } = true;

        public Guid DocumentID { get; private set; } = Guid.NewGuid();
        public string FilePath { get; set; }
        public bool IsFilePathDefined => !string.IsNullOrEmpty(FilePath);
        public IGH_DocumentOwner Owner { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Nested { get; set; }
        public bool RaiseEvents { get; set; } = true;
        public bool IsModified { get; set; }
        public GH_ProcessStep SolutionState { get; private set; } = GH_ProcessStep.PostProcess;
        public bool AbortRequested => _abort;
        public int SolutionCount { get; private set; }

        public IList<IGH_DocumentObject> Objects => new ReadOnlyCollection<IGH_DocumentObject>(_objects);
        public IEnumerable<IGH_ActiveObject> ActiveObjects() => _objects.OfType<IGH_ActiveObject>();

        public GH_UndoServer UndoServer => _undoServer ?? (_undoServer = new GH_UndoServer(this));
        public GH_UndoUtil UndoUtil { get; }

        public event EventHandler<GH_SolutionEventArgs> SolutionStart;
        public event EventHandler<GH_SolutionEventArgs> SolutionEnd;
        public event EventHandler<GH_DocObjectEventArgs> ObjectsAdded;
        public event EventHandler<GH_DocObjectEventArgs> ObjectsDeleted;

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, _objects.Count);

        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj == null || _objects.Contains(obj)) return false;
            if (FindObject(obj.InstanceGuid, false) != null) obj.NewInstanceGuid();
            if (obj.Attributes == null) obj.CreateAttributes();
            _objects.Insert(Math.Min(Math.Max(index, 0), _objects.Count), obj);
            if (obj is GH_DocumentObject docObject) docObject.DocumentInternal = this;
            obj.AddedToDocument(this);
            IsModified = true;
            if (update && obj is IGH_ActiveObject active) active.ClearData();
            if (RaiseEvents) ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(this, new[] { obj }));
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update) => RemoveObjects(new[] { obj }, update) > 0;

        public int RemoveObjects(IEnumerable<IGH_DocumentObject> objects, bool update)
        {
            var removed = new List<IGH_DocumentObject>();
            var affected = new List<IGH_ActiveObject>();
            foreach (var obj in objects.ToList())
            {
                if (obj == null || !_objects.Remove(obj)) continue;
                foreach (var param in ParamsOf(obj))
                {
                    affected.AddRange(param.Recipients.Select(GH_ActiveObject.TopLevelOf));
                    param.IsolateObject();
                }
                obj.RemovedFromDocument(this);
                if (obj is GH_DocumentObject docObject) docObject.DocumentInternal = null;
                removed.Add(obj);
            }
            if (removed.Count == 0) return 0;
            IsModified = true;
            foreach (var obj in affected.Where(o => _objects.Contains(o))) obj.ExpireSolution(false);
            if (RaiseEvents) ObjectsDeleted?.Invoke(this, new GH_DocObjectEventArgs(this, removed));
            if (update) NewSolution(false);
            return removed.Count;
        }

        private static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj)
        {
            if (obj is IGH_Param param) return new[] { param };
            if (obj is IGH_Component component) return component.Params.Input.Concat(component.Params.Output).ToList();
            return Enumerable.Empty<IGH_Param>();
        }

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var obj in _objects)
            {
                if (obj.InstanceGuid == id) return obj;
                if (topLevelOnly || !(obj is IGH_Component)) continue;
                var param = ParamsOf(obj).FirstOrDefault(p => p.InstanceGuid == id);
                if (param != null) return param;
            }
            return null;
        }

        public List<IGH_DocumentObject> SelectedObjects() => _objects.Where(o => o.Attributes != null && o.Attributes.Selected).ToList();

        public void DestroyAttributeCache()
        {
            foreach (var obj in _objects) obj.Attributes?.ExpireLayout();
        }

        public void DestroyObjectTable() { }

        /// <summary>
        /// Both methods do nothing in this stub and always return 0. In Grasshopper they close or
        /// update the document's subsidiary documents.
        /// </summary>
        public int CloseAllSubsidiaries() => 0;
        public int UpdateAllSubsidiaries() => 0;

        public void RequestAbortSolution()
        {
            if (_solving) _abort = true;
        }

        public void ExpireSolution()
        {
            foreach (var obj in ActiveObjects()) obj.ClearData();
        }

        public void NewSolution(bool expireAllObjects)
        {
            if (_solving)
            {
                _pending = true;
                _pendingExpireAll |= expireAllObjects;
                return;
            }
            if (!EnableSolutions || !Enabled) return;
            _solving = true;
            try
            {
                do
                {
                    _pending = false;
                    _abort = false;
                    if (_pendingExpireAll) expireAllObjects = true;
                    _pendingExpireAll = false;
                    RunSolution(expireAllObjects);
                    expireAllObjects = false;
                }
                while (_pending && EnableSolutions && Enabled);
            }
            finally
            {
                _solving = false;
                _abort = false;
                SolutionState = GH_ProcessStep.PostProcess;
            }
        }

        private void RunSolution(bool expireAllObjects)
        {
            var watch = Stopwatch.StartNew();
            SolutionState = GH_ProcessStep.PreProcess;
            var args = new GH_SolutionEventArgs(this);
            if (RaiseEvents) SolutionStart?.Invoke(this, args);
            if (expireAllObjects) ExpireSolution();
            SolutionState = GH_ProcessStep.Process;
            var visiting = new HashSet<IGH_ActiveObject>();
            foreach (var obj in ActiveObjects().ToList())
            {
                if (_abort) break;
                Solve(obj, visiting);
            }
            SolutionCount++;
            SolutionState = GH_ProcessStep.PostProcess;
            args.Duration = watch.Elapsed.TotalMilliseconds;
            if (RaiseEvents) SolutionEnd?.Invoke(this, args);
        }

        /// <summary>Solves the upstream objects first (wire order), then the object itself.</summary>
        private void Solve(IGH_ActiveObject obj, HashSet<IGH_ActiveObject> visiting)
        {
            if (_abort || obj.Phase == GH_SolutionPhase.Computed || obj.Phase == GH_SolutionPhase.Failed) return;
            if (obj.Locked || !visiting.Add(obj)) return;
            var inputs = obj is IGH_Component component ? component.Params.Input : obj is IGH_Param param ? new List<IGH_Param> { param } : new List<IGH_Param>();
            foreach (var upstream in inputs.SelectMany(p => p.Sources).Select(GH_ActiveObject.TopLevelOf).Distinct().ToList())
                if (!ReferenceEquals(upstream, obj)) Solve(upstream, visiting);
            if (_abort) return;
            obj.CollectData();
            obj.ComputeData();
        }

        /// <summary>
        /// The chunk names and layout here belong to this stub, and the stub's own Read expects
        /// them. This is not the archive layout of a .gh file written by Grasshopper.
        /// </summary>
        public bool Write(GH_IWriter writer)
        {
            writer.SetGuid("DocumentID", DocumentID);
            writer.SetInt32("ObjectCount", _objects.Count);
            for (int i = 0; i < _objects.Count; i++)
            {
                var chunk = writer.CreateChunk("Object", i);
                chunk.SetGuid("GUID", _objects[i].ComponentGuid);
                chunk.SetString("Name", _objects[i].Name);
                chunk.SetString("TypeName", _objects[i].GetType().AssemblyQualifiedName);
                _objects[i].Write(chunk.CreateChunk("Container"));
            }
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            Guid id = Guid.Empty;
            if (reader.TryGetGuid("DocumentID", ref id)) DocumentID = id;
            int count = reader.GetInt32("ObjectCount");
            var loaded = new List<IGH_DocumentObject>();
            for (int i = 0; i < count; i++)
            {
                var chunk = reader.FindChunk("Object", i);
                var type = FindType(chunk.GetString("TypeName")) ?? FindObjectType(chunk.GetGuid("GUID"));
                if (type == null || !(Activator.CreateInstance(type) is IGH_DocumentObject obj)) continue;
                obj.Read(chunk.FindChunk("Container"));
                AddObject(obj, false);
                loaded.Add(obj);
            }
            foreach (var param in loaded.SelectMany(ParamsOf))
            {
                if (!(param is IGH_PendingSources pending) || pending.PendingSources == null) continue;
                foreach (var sourceId in pending.PendingSources)
                    if (FindObject(sourceId, false) is IGH_Param source) param.AddSource(source);
                pending.PendingSources = null;
            }
            return true;
        }

        /// <summary>Finds a type by its assembly-qualified name, also among assemblies loaded from a file.</summary>
        internal static Type FindType(string assemblyQualifiedName)
        {
            if (string.IsNullOrEmpty(assemblyQualifiedName)) return null;
            var type = Type.GetType(assemblyQualifiedName, false);
            if (type != null) return type;
            var fullName = assemblyQualifiedName.Split(',')[0].Trim();
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName, false)).FirstOrDefault(t => t != null);
        }

        private static Type FindObjectType(Guid componentGuid)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types)
                {
                    if (type.IsAbstract || !typeof(IGH_DocumentObject).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null) continue;
                    try
                    {
                        if (((IGH_DocumentObject) Activator.CreateInstance(type)).ComponentGuid == componentGuid) return type;
                    }
                    catch (Exception)
                    {
                        // objects that cannot be made without a host are skipped
                    }
                }
            }
            return null;
        }

        public class GH_UndoUtil
        {
            private readonly GH_Document _document;

            internal GH_UndoUtil(GH_Document document) => _document = document;

            public Guid RecordEvent(string name, IEnumerable<IGH_UndoAction> actions)
            {
                var record = new GH_UndoRecord(name, actions);
                _document.UndoServer.PushUndoRecord(record);
                return record.Guid;
            }
        }
    }

    public static class GH_Convert
    {
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case bool b: return new GH_Boolean(b);
                case int i: return new GH_Integer(i);
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case string s: return new GH_String(s);
                case Guid id: return new GH_Guid(id);
                case System.Drawing.Color c: return new GH_Colour(c);
                case Interval interval: return new GH_Interval(interval);
                case Types.UVInterval uv: return new GH_Interval2D(uv);
                case Point3d p: return new GH_Point(p);
                case Vector3d v: return new GH_Vector(v);
                case Line l: return new GH_Line(l);
                case Plane pl: return new GH_Plane(pl);
                case Box box: return new GH_Box(box);
                case Circle circle: return new GH_Circle(circle);
                case Arc arc: return new GH_Arc(arc);
                case Rectangle3d rectangle: return new GH_Rectangle(rectangle);
                case Curve curve: return new GH_Curve(curve);
                case Mesh mesh: return new GH_Mesh(mesh);
                case Brep brep: return new GH_Brep(brep);
                case Rhino.Geometry.Point point: return new GH_Point(point.Location);
                case GeometryBase geometry: return new GH_GeometryGoo(geometry);
                default: return new GH_ObjectWrapper(data);
            }
        }

        public static IGH_GeometricGoo ToGeometricGoo(object data)
        {
            if (data is IGH_GeometricGoo geo) return geo;
            if (data is IGH_Goo goo) data = goo.ScriptVariable();
            return ToGoo(data) as IGH_GeometricGoo;
        }

        public static GeometryBase ToGeometryBase(object data)
        {
            if (data is IGH_Goo goo) data = goo.ScriptVariable();
            switch (data)
            {
                case GeometryBase geometry: return geometry;
                case Point3d p: return new Rhino.Geometry.Point(p);
                case Line l: return new LineCurve(l);
                case Circle c: return c.ToNurbsCurve();
                case Arc a: return a.ToNurbsCurve();
                case Rectangle3d r: return r.ToPolyline().ToPolylineCurve();
                default: return null;
            }
        }

        public static bool ToMesh_Secondary(object data, ref Mesh mesh)
        {
            if (data is IGH_Goo goo) data = goo.ScriptVariable();
            switch (data)
            {
                case Mesh m:
                    mesh = m;
                    return true;
                case Box box:
                    mesh = Mesh.CreateFromBox(box, 1, 1, 1);
                    return mesh != null;
                case Brep brep:
                    var parts = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
                    if (parts == null || parts.Length == 0) return false;
                    mesh = new Mesh();
                    foreach (var part in parts) mesh.Append(part);
                    return true;
                case Surface surface:
                    mesh = Mesh.CreateFromSurface(surface);
                    return mesh != null;
                default:
                    return false;
            }
        }
    }
}
