// Stand-in for Grasshopper: parameters (GH_Param<T>, GH_PersistentParam<T>, GH_PersistentGeometryParam<T>).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    internal interface IGH_PendingSources
    {
        List<Guid> PendingSources { get; set; }
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_PendingSources where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new GH_Structure<T>();
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        private readonly List<IGH_Param> _recipients = new List<IGH_Param>();
        private GH_DataMapping _mapping;
        private bool _reverse, _simplify;
        List<Guid> IGH_PendingSources.PendingSources { get; set; }
        private List<Guid> PendingSources
        {
            get => ((IGH_PendingSources) this).PendingSources;
            set => ((IGH_PendingSources) this).PendingSources = value;
        }

        protected GH_Param(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_Param(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory) { }

        public override void CreateAttributes() => m_attributes = new GH_FloatingParamAttributes(this);

        public virtual string TypeName => InstantiateT()?.TypeName ?? typeof(T).Name;

        public GH_ParamKind Kind
        {
            get
            {
                var parent = Attributes?.Parent;
                if (parent == null) return GH_ParamKind.floating;
                if (!(parent.DocObject is IGH_Component component)) return GH_ParamKind.unknown;
                if (component.Params.Input.Contains(this)) return GH_ParamKind.input;
                return component.Params.Output.Contains(this) ? GH_ParamKind.output : GH_ParamKind.unknown;
            }
        }

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public IList<IGH_Param> Sources => _sources;
        public int SourceCount => _sources.Count;
        public IList<IGH_Param> Recipients => _recipients;
        public IGH_Structure VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        public GH_DataMapping DataMapping
        {
            get => _mapping;
            set { _mapping = value; OnObjectChanged(GH_ObjectEventType.DataMapping); }
        }

        public bool Reverse
        {
            get => _reverse;
            set { _reverse = value; OnObjectChanged(GH_ObjectEventType.DataMapping); }
        }

        public bool Simplify
        {
            get => _simplify;
            set { _simplify = value; OnObjectChanged(GH_ObjectEventType.DataMapping); }
        }

        public void AddSource(IGH_Param source) => AddSource(source, _sources.Count);

        public void AddSource(IGH_Param source, int index)
        {
            if (source == null || ReferenceEquals(source, this) || _sources.Contains(source)) return;
            _sources.Insert(Math.Min(Math.Max(index, 0), _sources.Count), source);
            if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
            OnObjectChanged(GH_ObjectEventType.Sources);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (source == null || !_sources.Remove(source)) return;
            source.Recipients.Remove(this);
            OnObjectChanged(GH_ObjectEventType.Sources);
        }

        public void RemoveAllSources()
        {
            foreach (var source in _sources.ToList()) RemoveSource(source);
        }

        public void ReplaceSource(IGH_Param oldSource, IGH_Param newSource)
        {
            int index = _sources.IndexOf(oldSource);
            if (index < 0) return;
            RemoveSource(oldSource);
            AddSource(newSource, index);
        }

        public override void IsolateObject()
        {
            RemoveAllSources();
            foreach (var recipient in _recipients.ToList()) recipient.RemoveSource(this);
            _recipients.Clear();
            ClearData();
        }

        public override void ClearData()
        {
            base.ClearData();
            m_data.Clear();
        }

        internal override IEnumerable<IGH_ActiveObject> DownstreamObjects() => _recipients.Select(TopLevelOf);

        protected virtual T InstantiateT()
        {
            var type = typeof(T);
            if (type.IsAbstract || type.IsInterface || type.GetConstructor(Type.EmptyTypes) == null) return null;
            return (T) Activator.CreateInstance(type);
        }

        protected virtual T PreferredCast(object data) => null;

        /// <summary>Casts any data to T the way Grasshopper does when data enter a parameter.</summary>
        internal T CastItem(object data)
        {
            if (data == null) return null;
            if (data is T direct) return direct;
            var preferred = PreferredCast(data);
            if (preferred != null) return preferred;
            if (data is IGH_Goo goo && goo.CastTo(out T converted) && converted != null) return converted;
            var target = InstantiateT();
            if (target != null)
            {
                if (target.CastFrom(data)) return target;
                if (data is IGH_Goo wrapped && target.CastFrom(wrapped.ScriptVariable())) return target;
            }
            var from = data is IGH_Goo g ? g.TypeName : data.GetType().Name;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {from} to {TypeName}");
            return null;
        }

        public override void CollectData()
        {
            if (Phase == GH_SolutionPhase.Collected || Phase == GH_SolutionPhase.Computed) return;
            Phase = GH_SolutionPhase.Collecting;
            m_data.Clear();
            try
            {
                if (_sources.Count > 0) CollectVolatileData_FromSources();
                else CollectVolatileData_Custom();
                PostProcessData();
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message);
            }
            Phase = GH_SolutionPhase.Collected;
        }

        public override void ComputeData() => Phase = GH_SolutionPhase.Computed;

        protected virtual void CollectVolatileData_FromSources()
        {
            foreach (var source in _sources)
            {
                var tree = source.VolatileData;
                foreach (var path in tree.Paths)
                {
                    var branch = m_data.EnsurePath(path);
                    foreach (var item in tree.get_Branch(path)) branch.Add(CastItem(item));
                }
            }
        }

        protected virtual void CollectVolatileData_Custom() { }

        private void PostProcessData()
        {
            if (_mapping == GH_DataMapping.Flatten) m_data.Flatten();
            else if (_mapping == GH_DataMapping.Graft) m_data.Graft(false);
            if (_simplify) m_data.Simplify();
            if (_reverse) m_data.Reverse();
        }

        public bool AddVolatileData(GH_Path path, int index, object data)
        {
            m_data.Insert(CastItem(data), path, index);
            return true;
        }

        public void AddVolatileDataList(GH_Path path, IEnumerable list)
        {
            var branch = m_data.EnsurePath(path);
            if (list == null) return;
            foreach (var item in list) branch.Add(CastItem(item));
        }

        public void AddVolatileDataTree(IGH_Structure tree)
        {
            if (tree == null) return;
            foreach (var path in tree.Paths) AddVolatileDataList(path, tree.get_Branch(path));
        }

        public BoundingBox Preview_ComputeClippingBox()
        {
            var box = BoundingBox.Empty;
            foreach (var goo in m_data.AllData(true).OfType<IGH_GeometricGoo>()) box.Union(goo.Boundingbox);
            return box;
        }

        private ToolStripMenuItem ToggleItem(ToolStripDropDown menu, string text, bool state, Action toggle)
            => Menu_AppendItem(menu, text, (s, e) => { toggle(); ExpireSolution(true); }, true, state);

        /// <summary>
        /// Adds a single item with no click handler in this stub; Grasshopper's version adds a
        /// submenu for choosing the wire display style (default, faint or hidden).
        /// </summary>
        protected void Menu_AppendWireDisplay(ToolStripDropDown menu) => Menu_AppendItem(menu, "Wire Display", null, Kind == GH_ParamKind.input || Kind == GH_ParamKind.floating);
        protected void Menu_AppendDisconnectWires(ToolStripDropDown menu)
            => Menu_AppendItem(menu, "Disconnect", (s, e) => { RemoveAllSources(); ExpireSolution(true); }, SourceCount > 0);
        /// <summary>
        /// The item has no click handler here, so it never makes this input the principal parameter
        /// of its component, unlike Grasshopper, where clicking it does.
        /// </summary>
        protected void Menu_AppendPrincipalParameter(ToolStripDropDown menu) => Menu_AppendItem(menu, "Principal", null, Kind == GH_ParamKind.input);
        protected void Menu_AppendReverseParameter(ToolStripDropDown menu) => ToggleItem(menu, "Reverse", Reverse, () => Reverse = !Reverse);
        protected void Menu_AppendFlattenParameter(ToolStripDropDown menu)
            => ToggleItem(menu, "Flatten", _mapping == GH_DataMapping.Flatten, () => DataMapping = _mapping == GH_DataMapping.Flatten ? GH_DataMapping.None : GH_DataMapping.Flatten);
        protected void Menu_AppendGraftParameter(ToolStripDropDown menu)
            => ToggleItem(menu, "Graft", _mapping == GH_DataMapping.Graft, () => DataMapping = _mapping == GH_DataMapping.Graft ? GH_DataMapping.None : GH_DataMapping.Graft);
        protected void Menu_AppendSimplifyParameter(ToolStripDropDown menu) => ToggleItem(menu, "Simplify", Simplify, () => Simplify = !Simplify);

        public override bool Write(GH_IWriter writer)
        {
            writer.SetInt32("Access", (int) Access);
            writer.SetBoolean("Optional", Optional);
            writer.SetInt32("Mapping", (int) _mapping);
            writer.SetBoolean("Reverse", _reverse);
            writer.SetBoolean("Simplify", _simplify);
            writer.SetInt32("SourceCount", _sources.Count);
            for (int i = 0; i < _sources.Count; i++) writer.SetGuid("Source", i, _sources[i].InstanceGuid);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            int number = 0;
            bool flag = false;
            if (reader.TryGetInt32("Access", ref number)) Access = (GH_ParamAccess) number;
            if (reader.TryGetBoolean("Optional", ref flag)) Optional = flag;
            if (reader.TryGetInt32("Mapping", ref number)) _mapping = (GH_DataMapping) number;
            if (reader.TryGetBoolean("Reverse", ref flag)) _reverse = flag;
            if (reader.TryGetBoolean("Simplify", ref flag)) _simplify = flag;
            PendingSources = new List<Guid>();
            if (reader.TryGetInt32("SourceCount", ref number))
                for (int i = 0; i < number; i++) PendingSources.Add(reader.GetGuid("Source", i));
            return base.Read(reader);
        }
    }

    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        private readonly GH_Structure<T> _persistent = new GH_Structure<T>();

        protected GH_PersistentParam(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory) { }

        public GH_Structure<T> PersistentData => _persistent;

        public void SetPersistentData(params object[] values)
        {
            _persistent.Clear();
            if (values != null)
                foreach (var value in values) _persistent.Append(CastItem(value), new GH_Path(0));
            OnObjectChanged(GH_ObjectEventType.PersistentData);
        }

        public void ClearPersistentData()
        {
            _persistent.Clear();
            OnObjectChanged(GH_ObjectEventType.PersistentData);
        }

        /// <summary>Copies the current data into the persistent data and drops the wires.</summary>
        protected void Menu_InternaliseDataClicked(object sender, EventArgs e)
        {
            var data = m_data.Duplicate();
            RemoveAllSources();
            _persistent.Clear();
            foreach (var path in data.Paths) _persistent.AppendRange(data[path], path);
            OnObjectChanged(GH_ObjectEventType.PersistentData);
            ExpireSolution(true);
        }

        protected abstract GH_GetterResult Prompt_Singular(ref T value);
        protected abstract GH_GetterResult Prompt_Plural(ref List<T> values);

        protected override void CollectVolatileData_Custom()
        {
            foreach (var path in _persistent.Paths)
                m_data.AppendRange(_persistent[path], path);
        }

        private void PromptOne()
        {
            T value = null;
            if (Prompt_Singular(ref value) != GH_GetterResult.success || value == null) return;
            SetPersistentData(value);
            ExpireSolution(true);
        }

        private void PromptMore()
        {
            var values = new List<T>();
            if (Prompt_Plural(ref values) != GH_GetterResult.success || values == null) return;
            SetPersistentData(values.Cast<object>().ToArray());
            ExpireSolution(true);
        }

        protected void Menu_AppendPromptOne(ToolStripDropDown menu) => Menu_AppendItem(menu, $"Set one {TypeName}", (s, e) => PromptOne(), SourceCount == 0);
        protected void Menu_AppendPromptMore(ToolStripDropDown menu) => Menu_AppendItem(menu, $"Set Multiple {TypeName}s", (s, e) => PromptMore(), SourceCount == 0);
        /// <summary>
        /// Always disabled and without a handler in this stub; Grasshopper's version opens an
        /// editor for the persistent values.
        /// </summary>
        protected virtual void Menu_AppendManageCollection(ToolStripDropDown menu) => Menu_AppendItem(menu, "Manage collection", null, false);
        protected void Menu_AppendDestroyPersistent(ToolStripDropDown menu)
            => Menu_AppendItem(menu, "Clear values", (s, e) => { ClearPersistentData(); ExpireSolution(true); }, !_persistent.IsEmpty);
        /// <summary>
        /// Clicking does nothing in this stub; in Grasshopper it creates a floating parameter wired
        /// into this input.
        /// </summary>
        protected void Menu_AppendExtractParameter(ToolStripDropDown menu) => Menu_AppendItem(menu, "Extract parameter", null, Kind == GH_ParamKind.input);

        public override bool Write(GH_IWriter writer)
        {
            _persistent.Write(writer.CreateChunk("PersistentData"));
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            var chunk = reader.FindChunk("PersistentData");
            if (chunk != null) _persistent.Read(chunk);
            return base.Read(reader);
        }
    }

    public abstract class GH_PersistentGeometryParam<T> : GH_PersistentParam<T> where T : class, IGH_GeometricGoo
    {
        protected GH_PersistentGeometryParam(IGH_InstanceDescription tag) : base(tag) { }
    }
}
