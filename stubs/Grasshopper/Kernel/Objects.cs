// Stand-in for Grasshopper: the document object bases (GH_InstanceDescription, GH_DocumentObject, GH_ActiveObject).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;

namespace Grasshopper.Kernel
{
    public class GH_InstanceDescription : IGH_InstanceDescription
    {
        private Guid _instanceGuid = Guid.NewGuid();

        public GH_InstanceDescription(string name, string nickname, string description, string category, string subcategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subcategory;
        }

        public virtual string Name { get; set; }
        public virtual string NickName { get; set; }
        public virtual string Description { get; set; }
        public virtual string Category { get; set; }
        public virtual string SubCategory { get; set; }
        public Guid InstanceGuid => _instanceGuid;

        public void NewInstanceGuid() => _instanceGuid = Guid.NewGuid();
        public void NewInstanceGuid(Guid uuid) => _instanceGuid = uuid == Guid.Empty ? Guid.NewGuid() : uuid;
    }

    public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        private readonly Dictionary<string, object> _valueTable = new Dictionary<string, object>();
        internal GH_Document DocumentInternal;

        protected GH_DocumentObject(IGH_InstanceDescription tag)
            : this(tag.Name, tag.NickName, tag.Description, tag.Category, tag.SubCategory) { }

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            PostConstructor();
        }

        /// <summary>Runs at the end of construction (before derived constructor bodies), as in Grasshopper.</summary>
        protected virtual void PostConstructor() => CreateAttributes();

        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;
        public virtual GH_Exposure Exposure => GH_Exposure.primary;

        public virtual bool Obsolete => GetType().GetCustomAttributes(typeof(ObsoleteAttribute), true).Length > 0;

        public virtual IGH_Attributes Attributes
        {
            get => m_attributes;
            set => m_attributes = value;
        }

        public virtual void CreateAttributes() => m_attributes = new GH_Attributes<IGH_DocumentObject>(this);

        public event ObjectChangedEventHandler ObjectChanged;

        public virtual void OnObjectChanged(GH_ObjectEventType eventType)
            => ObjectChanged?.Invoke(this, new GH_ObjectChangedEventArgs(this, eventType));

        public GH_Document OnPingDocument()
        {
            if (DocumentInternal != null) return DocumentInternal;
            var top = Attributes?.GetTopLevel?.DocObject;
            return top != null && !ReferenceEquals(top, this) ? top.OnPingDocument() : null;
        }

        public virtual void ExpireSolution(bool recompute)
        {
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void IsolateObject() { }

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click) => Menu_AppendItem(menu, text, click, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled) => Menu_AppendItem(menu, text, click, enabled, false);

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu?.Items.Add(item);
            return item;
        }

        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            if (menu == null) return null;
            if (menu.Items.Count == 0 || menu.Items[menu.Items.Count - 1] is ToolStripSeparator) return null;
            var separator = new ToolStripSeparator();
            menu.Items.Add(separator);
            return separator;
        }

        private T GetStored<T>(string name, T @default) => _valueTable.TryGetValue(name, out var v) && v is T t ? t : @default;
        /// <summary>
        /// Only bool and string values can be stored or read here, unlike Grasshopper's
        /// GH_DocumentObject, which also has GetValue and SetValue overloads for int and double.
        /// </summary>
        public bool GetValue(string name, bool @default) => GetStored(name, @default);
        public string GetValue(string name, string @default) => GetStored(name, @default);
        public void SetValue(string name, bool value) => _valueTable[name] = value;
        public void SetValue(string name, string value) => _valueTable[name] = value;

        public override string ToString() => $"{Name} ({NickName})";

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            writer.SetString("Description", Description);
            var table = writer.CreateChunk("ValueTable");
            foreach (var pair in _valueTable)
            {
                switch (pair.Value)
                {
                    case bool b: table.SetBoolean(pair.Key, b); break;
                    case int i: table.SetInt32(pair.Key, i); break;
                    case double d: table.SetDouble(pair.Key, d); break;
                    case string s: table.SetString(pair.Key, s); break;
                }
            }
            m_attributes?.Write(writer.CreateChunk("Attributes"));
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            Guid id = Guid.Empty;
            if (reader.TryGetGuid("InstanceGuid", ref id)) NewInstanceGuid(id);
            string text = null;
            if (reader.TryGetString("Name", ref text)) Name = text;
            if (reader.TryGetString("NickName", ref text)) NickName = text;
            if (reader.TryGetString("Description", ref text)) Description = text;
            var table = reader.FindChunk("ValueTable");
            if (table != null)
                foreach (var item in table.Items)
                    if (item.InternalData != null) _valueTable[item.Name] = item.InternalData;
            var attributes = reader.FindChunk("Attributes");
            if (attributes != null) m_attributes?.Read(attributes);
            return true;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();
        private bool _locked;

        protected GH_ActiveObject(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public virtual bool Locked
        {
            get => _locked;
            set
            {
                if (_locked == value) return;
                _locked = value;
                OnObjectChanged(GH_ObjectEventType.Enabled);
            }
        }

        public GH_SolutionPhase Phase { get; set; }

        public GH_RuntimeMessageLevel RuntimeMessageLevel
            => _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Key);

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
            => _messages.Where(m => m.Key == level).Select(m => m.Value).ToList();

        public virtual void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!_messages.Any(m => m.Key == level && m.Value == text))
                _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }

        public virtual void ClearRuntimeMessages() => _messages.Clear();

        public virtual void ClearData()
        {
            ClearRuntimeMessages();
            Phase = GH_SolutionPhase.Blank;
        }

        public abstract void CollectData();
        public abstract void ComputeData();

        /// <summary>Objects whose data depend on this one (their data are cleared on expiry).</summary>
        internal abstract IEnumerable<IGH_ActiveObject> DownstreamObjects();

        public override void ExpireSolution(bool recompute)
        {
            var pending = new Stack<IGH_ActiveObject>();
            var seen = new HashSet<IGH_ActiveObject>();
            pending.Push(this);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                if (!seen.Add(current)) continue;
                current.ClearData();
                if (current is GH_ActiveObject active)
                    foreach (var next in active.DownstreamObjects()) pending.Push(next);
            }
            base.ExpireSolution(recompute);
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("Locked", Locked);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            bool locked = false;
            if (reader.TryGetBoolean("Locked", ref locked)) _locked = locked;
            return base.Read(reader);
        }

        /// <summary>The active object that owns <paramref name="param"/>: its component, or itself when floating.</summary>
        internal static IGH_ActiveObject TopLevelOf(IGH_Param param)
            => param.Attributes?.GetTopLevel?.DocObject as IGH_ActiveObject ?? param;
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_Attributes<T> : IGH_Attributes where T : class, IGH_DocumentObject
    {
        private bool _selected;

        public GH_Attributes(T owner) => Owner = owner;

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public IGH_Attributes Parent { get; set; }
        public IGH_Attributes GetTopLevel => Parent == null ? this : Parent.GetTopLevel;
        public bool IsTopLevel => Parent == null;

        public virtual bool Selected
        {
            get => IsTopLevel ? _selected : GetTopLevel.Selected;
            set
            {
                if (IsTopLevel) _selected = value;
                else GetTopLevel.Selected = value;
            }
        }

        public virtual bool HasInputGrip => false;
        public PointF Pivot { get; set; }
        public RectangleF Bounds { get; set; }
        public virtual void ExpireLayout() => Bounds = RectangleF.Empty;
        public virtual void PerformLayout() => Bounds = new RectangleF(Pivot, new SizeF(100, 40));

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetDouble("PivotX", Pivot.X);
            writer.SetDouble("PivotY", Pivot.Y);
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            double x = 0, y = 0;
            if (reader.TryGetDouble("PivotX", ref x) && reader.TryGetDouble("PivotY", ref y)) Pivot = new PointF((float) x, (float) y);
            return true;
        }
    }

    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }
    }

    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param owner) : base(owner) { }
        public override bool HasInputGrip => true;
    }

    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_LinkedParamAttributes(IGH_Param owner, IGH_Attributes parent) : base(owner) => Parent = parent;
        public override bool HasInputGrip => Owner.Kind == GH_ParamKind.input;
    }
}
