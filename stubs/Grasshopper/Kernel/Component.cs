// Stand-in for Grasshopper: components, their parameter server and managers, and the data access that drives SolveInstance.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        private GH_ComponentParamServer _params;

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        protected override void PostConstructor()
        {
            _params = new GH_ComponentParamServer(this);
            base.PostConstructor();
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        public GH_ComponentParamServer Params => _params;
        public string Message { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        public override void ClearData()
        {
            base.ClearData();
            foreach (var param in _params.Input.Concat(_params.Output)) param.ClearData();
        }

        public override void IsolateObject()
        {
            foreach (var param in _params.Input.Concat(_params.Output)) param.IsolateObject();
        }

        internal override IEnumerable<IGH_ActiveObject> DownstreamObjects()
            => _params.Output.SelectMany(p => p.Recipients).Select(TopLevelOf);

        public override void CollectData()
        {
            if (Phase == GH_SolutionPhase.Collected || Phase == GH_SolutionPhase.Computed) return;
            Phase = GH_SolutionPhase.Collecting;
            foreach (var param in _params.Input) param.CollectData();
            foreach (var param in _params.Input)
                foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning })
                    foreach (var text in param.RuntimeMessages(level)) AddRuntimeMessage(level, text);
            Phase = GH_SolutionPhase.Collected;
        }

        public override void ComputeData()
        {
            if (Phase == GH_SolutionPhase.Computed) return;
            Phase = GH_SolutionPhase.Computing;
            foreach (var output in _params.Output) output.ClearData();
            var missing = _params.Input.Where(p => !p.Optional && p.VolatileData.IsEmpty).ToList();
            foreach (var param in missing)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {param.NickName} failed to collect data");
            if (missing.Count == 0)
            {
                BeforeSolveInstance();
                var access = new GH_ComponentDataAccess(this);
                access.Run(SolveInstance);
                AfterSolveInstance();
            }
            foreach (var output in _params.Output) output.Phase = GH_SolutionPhase.Computed;
            Phase = RuntimeMessageLevel == GH_RuntimeMessageLevel.Error ? GH_SolutionPhase.Failed : GH_SolutionPhase.Computed;
        }

        public override bool Write(GH_IWriter writer)
        {
            var server = writer.CreateChunk("ParameterData");
            server.SetInt32("InputCount", _params.Input.Count);
            server.SetInt32("OutputCount", _params.Output.Count);
            for (int i = 0; i < _params.Input.Count; i++) WriteParam(_params.Input[i], server.CreateChunk("InputParam", i));
            for (int i = 0; i < _params.Output.Count; i++) WriteParam(_params.Output[i], server.CreateChunk("OutputParam", i));
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            var server = reader.FindChunk("ParameterData");
            if (server != null)
            {
                ReadParams(_params.Input, server, "InputCount", "InputParam", true);
                ReadParams(_params.Output, server, "OutputCount", "OutputParam", false);
                (this as IGH_VariableParameterComponent)?.VariableParameterMaintenance();
            }
            return base.Read(reader);
        }

        private static void WriteParam(IGH_Param param, GH_IWriter chunk)
        {
            chunk.SetString("TypeName", param.GetType().AssemblyQualifiedName);
            param.Write(chunk);
        }

        /// <summary>Reads saved parameters into the present ones; a variable component gets its saved parameter list back.</summary>
        private void ReadParams(List<IGH_Param> list, GH_IReader server, string countName, string chunkName, bool input)
        {
            int count = list.Count;
            if (this is IGH_VariableParameterComponent) server.TryGetInt32(countName, ref count);
            for (int i = 0; i < count; i++)
            {
                var chunk = server.FindChunk(chunkName, i);
                if (chunk == null) continue;
                if (i >= list.Count || list[i].GetType().AssemblyQualifiedName != chunk.GetString("TypeName"))
                {
                    var type = GH_Document.FindType(chunk.GetString("TypeName"));
                    if (type == null || !(Activator.CreateInstance(type) is IGH_Param created)) continue;
                    if (i < list.Count) Unregister(list[i], input);
                    if (input) _params.RegisterInputParam(created, i);
                    else _params.RegisterOutputParam(created, i);
                }
                list[i].Read(chunk);
            }
            while (list.Count > count) Unregister(list[list.Count - 1], input);
        }

        private void Unregister(IGH_Param param, bool input)
        {
            if (input) _params.UnregisterInputParameter(param);
            else _params.UnregisterOutputParameter(param);
        }
    }

    public class GH_ComponentParamServer
    {
        public GH_ComponentParamServer(IGH_Component owner) => Owner = owner;

        public IGH_Component Owner { get; }
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param param) => RegisterInputParam(param, Input.Count);

        public bool RegisterInputParam(IGH_Param param, int index)
        {
            if (param == null || Input.Contains(param)) return false;
            Input.Insert(Math.Min(Math.Max(index, 0), Input.Count), param);
            Link(param);
            return true;
        }

        public bool RegisterOutputParam(IGH_Param param) => RegisterOutputParam(param, Output.Count);

        public bool RegisterOutputParam(IGH_Param param, int index)
        {
            if (param == null || Output.Contains(param)) return false;
            Output.Insert(Math.Min(Math.Max(index, 0), Output.Count), param);
            Link(param);
            return true;
        }

        public bool UnregisterInputParameter(IGH_Param param) => UnregisterInputParameter(param, true);
        public bool UnregisterInputParameter(IGH_Param param, bool isolate) => Unregister(Input, param, isolate);
        public bool UnregisterOutputParameter(IGH_Param param) => UnregisterOutputParameter(param, true);
        public bool UnregisterOutputParameter(IGH_Param param, bool isolate) => Unregister(Output, param, isolate);

        private void Link(IGH_Param param)
        {
            if (Owner.Attributes == null) Owner.CreateAttributes();
            param.Attributes = new GH_LinkedParamAttributes(param, Owner.Attributes);
        }

        private static bool Unregister(List<IGH_Param> list, IGH_Param param, bool isolate)
        {
            if (!list.Remove(param)) return false;
            if (isolate) param.IsolateObject();
            param.Attributes = new GH_FloatingParamAttributes(param);
            return true;
        }

        public void OnParametersChanged() => Owner.OnObjectChanged(GH_ObjectEventType.Layout);
    }

    /// <summary>
    /// Only boolean, integer and text parameters have their own Add methods here, while
    /// Grasshopper's manager also has methods for numbers, points, curves and many other types.
    /// </summary>
    public abstract class GH_ParamManager
    {
        private readonly GH_Component _owner;
        private readonly bool _input;

        protected GH_ParamManager(GH_Component owner, bool input)
        {
            _owner = owner;
            _input = input;
        }

        private List<IGH_Param> List => _input ? _owner.Params.Input : _owner.Params.Output;

        public int AddParameter(IGH_Param param)
        {
            if (_input) _owner.Params.RegisterInputParam(param);
            else _owner.Params.RegisterOutputParam(param);
            return List.IndexOf(param);
        }

        public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
        {
            param.Name = name;
            param.NickName = nickname;
            param.Description = description;
            param.Access = access;
            return AddParameter(param);
        }

        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access)
            => AddParameter(new Param_Boolean(), name, nickname, description, access);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access)
            => AddParameter(new Param_Integer(), name, nickname, description, access);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
            => AddParameter(new Param_String(), name, nickname, description, access);
    }

    public class GH_InputParamManager : GH_ParamManager
    {
        public GH_InputParamManager(GH_Component owner) : base(owner, true) { }
    }

    public class GH_OutputParamManager : GH_ParamManager
    {
        public GH_OutputParamManager(GH_Component owner) : base(owner, false) { }
    }

    /// <summary>Feeds SolveInstance one iteration at a time (longest list matching) and collects what it sets.</summary>
    internal sealed class GH_ComponentDataAccess : IGH_DataAccess
    {
        private readonly GH_Component _owner;
        private int _branch, _item, _itemCount;
        private GH_Path _path;

        public GH_ComponentDataAccess(GH_Component owner) => _owner = owner;

        public int Iteration { get; private set; }

        private List<IGH_Param> Inputs => _owner.Params.Input;
        private List<IGH_Param> Outputs => _owner.Params.Output;

        public void Run(Action<IGH_DataAccess> solve)
        {
            var drivers = Inputs.Where(p => p.Access != GH_ParamAccess.tree).ToList();
            var master = drivers.OrderByDescending(p => p.VolatileData.PathCount).FirstOrDefault();
            int branches = master == null ? 1 : Math.Max(1, master.VolatileData.PathCount);
            var document = _owner.OnPingDocument();
            for (_branch = 0; _branch < branches; _branch++)
            {
                _path = master != null && master.VolatileData.PathCount > 0
                    ? master.VolatileData.Paths[Math.Min(_branch, master.VolatileData.PathCount - 1)]
                    : new GH_Path(0);
                var items = drivers.Where(p => p.Access == GH_ParamAccess.item).Select(p => Branch(p).Count).DefaultIfEmpty(1).Max();
                _itemCount = Math.Max(1, items);
                for (_item = 0; _item < _itemCount; _item++)
                {
                    if (document != null && document.AbortRequested) return;
                    try
                    {
                        solve(this);
                    }
                    catch (Exception ex)
                    {
                        _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message);
                    }
                    Iteration++;
                }
            }
        }

        private IList Branch(IGH_Param param)
        {
            var tree = param.VolatileData;
            if (tree.PathCount == 0) return new object[0];
            return tree.get_Branch(Math.Min(_branch, tree.PathCount - 1)) ?? new object[0];
        }

        private bool Convert<T>(object item, out T result)
        {
            result = default;
            if (item == null) return false;
            if (item is T direct)
            {
                result = direct;
                return true;
            }
            if (item is IGH_Goo goo)
            {
                if (goo.CastTo(out result)) return true;
                var raw = goo.ScriptVariable();
                if (raw is T value)
                {
                    result = value;
                    return true;
                }
            }
            var type = typeof(T);
            if (typeof(IGH_Goo).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var target = (IGH_Goo) Activator.CreateInstance(type);
                if (target.CastFrom(item))
                {
                    result = (T) target;
                    return true;
                }
            }
            else if (type == typeof(IGH_Goo) || type == typeof(IGH_GeometricGoo))
            {
                if (GH_Convert.ToGoo(item) is T wrapped)
                {
                    result = wrapped;
                    return true;
                }
            }
            var from = item is IGH_Goo g ? g.TypeName : item.GetType().Name;
            _owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid cast: {from} » {type.Name}");
            return false;
        }

        /// <summary>
        /// Takes inputs by index only, while Grasshopper's IGH_DataAccess also has overloads that
        /// find the parameter by name.
        /// </summary>
        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= Inputs.Count) return false;
            var branch = Branch(Inputs[index]);
            if (branch.Count == 0) return false;
            var item = Inputs[index].Access == GH_ParamAccess.item ? branch[Math.Min(_item, branch.Count - 1)] : branch[0];
            if (!Convert(item, out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= Inputs.Count || list == null) return false;
            var branch = Branch(Inputs[index]);
            if (branch.Count == 0) return false;
            foreach (var item in branch)
            {
                if (Convert(item, out T value)) list.Add(value);
                else if (item == null && !typeof(T).IsValueType) list.Add(default);
            }
            return true;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = null;
            if (index < 0 || index >= Inputs.Count) return false;
            var data = Inputs[index].VolatileData;
            if (data is GH_Structure<T> same)
            {
                tree = same;
                return true;
            }
            tree = new GH_Structure<T>();
            foreach (var path in data.Paths)
            {
                var target = tree.EnsurePath(path);
                foreach (var item in data.get_Branch(path))
                    target.Add(Convert(item, out T value) ? value : default);
            }
            return true;
        }

        public bool SetData(int paramIndex, object data)
        {
            if (paramIndex < 0 || paramIndex >= Outputs.Count) return false;
            var output = Outputs[paramIndex];
            if (output.Access == GH_ParamAccess.item) return output.AddVolatileData(_path, _item, data);
            output.AddVolatileDataList(OutputPath(), new[] { data });
            return true;
        }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            if (paramIndex < 0 || paramIndex >= Outputs.Count) return false;
            Outputs[paramIndex].AddVolatileDataList(OutputPath(), data);
            return true;
        }

        private GH_Path OutputPath() => _itemCount > 1 ? _path.AppendElement(_item) : _path;

        public bool SetDataTree(int paramIndex, IGH_Structure tree)
        {
            if (paramIndex < 0 || paramIndex >= Outputs.Count) return false;
            Outputs[paramIndex].AddVolatileDataTree(tree);
            return true;
        }
    }
}
