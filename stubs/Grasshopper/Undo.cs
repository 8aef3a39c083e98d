// Stand-in for Grasshopper: the undo server of a document, its records and the object actions.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO;
using GH_IO.Serialization;

namespace Grasshopper.Kernel.Undo
{
    public enum GH_UndoState { undo, redo }

    public interface IGH_UndoAction : GH_ISerializable
    {
        void Undo(GH_Document doc);
        void Redo(GH_Document doc);
        bool ExpiresSolution { get; }
        bool ExpiresDisplay { get; }
        GH_UndoState State { get; }
    }

    public abstract class GH_UndoAction : IGH_UndoAction
    {
        public GH_UndoState State { get; private set; } = GH_UndoState.undo;
        public virtual bool ExpiresSolution => false;
        public virtual bool ExpiresDisplay => true;

        public void Undo(GH_Document doc)
        {
            Internal_Undo(doc);
            State = GH_UndoState.redo;
        }

        public void Redo(GH_Document doc)
        {
            Internal_Redo(doc);
            State = GH_UndoState.undo;
        }

        protected abstract void Internal_Undo(GH_Document doc);
        protected abstract void Internal_Redo(GH_Document doc);

        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;
    }

    /// <summary>A named group of actions that are undone (last first) and redone together.</summary>
    public class GH_UndoRecord
    {
        private readonly List<IGH_UndoAction> _actions = new List<IGH_UndoAction>();

        public GH_UndoRecord(string name)
        {
            Name = name;
            Guid = Guid.NewGuid();
            Time = DateTime.Now;
        }

        public GH_UndoRecord(string name, IGH_UndoAction action) : this(name) => AddAction(action);
        public GH_UndoRecord(string name, IEnumerable<IGH_UndoAction> actions) : this(name) => _actions.AddRange(actions.Where(a => a != null));

        public string Name { get; }
        public Guid Guid { get; }
        public DateTime Time { get; }
        public GH_UndoState State { get; private set; } = GH_UndoState.undo;
        public int ActionCount => _actions.Count;
        public bool ExpiresSolution => _actions.Any(a => a.ExpiresSolution);
        public bool ExpiresDisplay => _actions.Any(a => a.ExpiresDisplay);

        public void AddAction(IGH_UndoAction action)
        {
            if (action != null) _actions.Add(action);
        }

        public void Undo(GH_Document doc)
        {
            for (int i = _actions.Count - 1; i >= 0; i--) _actions[i].Undo(doc);
            State = GH_UndoState.redo;
            if (ExpiresSolution) doc.NewSolution(false);
        }

        public void Redo(GH_Document doc)
        {
            foreach (var action in _actions) action.Redo(doc);
            State = GH_UndoState.undo;
            if (ExpiresSolution) doc.NewSolution(false);
        }
    }

    /// <summary>The undo and redo stacks of one document; the newest record is first in each list.</summary>
    public class GH_UndoServer
    {
        private readonly GH_Document _owner;

        public GH_UndoServer(GH_Document owner) => _owner = owner;

        private List<GH_UndoRecord> UndoRecords { get; } = new List<GH_UndoRecord>();
        private List<GH_UndoRecord> RedoRecords { get; } = new List<GH_UndoRecord>();

        public int MaxRecords { get; set; } = 256;
        public IEnumerable<string> UndoNames => UndoRecords.Select(r => r.Name);
        public event EventHandler UndoStateChanged;

        public void PushUndoRecord(GH_UndoRecord record)
        {
            if (record == null || record.ActionCount == 0) return;
            UndoRecords.Insert(0, record);
            if (UndoRecords.Count > MaxRecords) UndoRecords.RemoveAt(UndoRecords.Count - 1);
            RedoRecords.Clear();
            UndoStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public Guid PushUndoRecord(string name, IGH_UndoAction action)
        {
            var record = new GH_UndoRecord(name, action);
            PushUndoRecord(record);
            return record.Guid;
        }

        /// <summary>
        /// This stub has only Undo: records moved onto the redo list are never taken back, whereas
        /// Grasshopper's undo server also has a public Redo that replays the newest redo record.
        /// </summary>
        public void Undo() => Move(UndoRecords, RedoRecords, true);

        private void Move(List<GH_UndoRecord> from, List<GH_UndoRecord> to, bool undo)
        {
            if (from.Count == 0) return;
            var record = from[0];
            from.RemoveAt(0);
            if (undo) record.Undo(_owner);
            else record.Redo(_owner);
            to.Insert(0, record);
            UndoStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Grasshopper.Kernel.Undo.Actions
{
    /// <summary>Base of actions on one object: finds it again by id and keeps its wires.</summary>
    public abstract class GH_ObjectUndoAction : GH_UndoAction
    {
        private readonly List<KeyValuePair<Guid, Guid>> _wires = new List<KeyValuePair<Guid, Guid>>();

        protected GH_ObjectUndoAction(IGH_DocumentObject obj)
        {
            Object = obj;
            ObjectId = obj.InstanceGuid;
        }

        protected IGH_DocumentObject Object { get; }
        public Guid ObjectId { get; }
        public override bool ExpiresSolution => true;

        protected IGH_DocumentObject Find(GH_Document doc) => doc.FindObject(ObjectId, true) ?? Object;

        /// <summary>Records every wire into and out of the object as (recipient, source) ids.</summary>
        protected void RecordWires()
        {
            _wires.Clear();
            foreach (var param in ParamsOf(Object))
            {
                foreach (var source in param.Sources) _wires.Add(new KeyValuePair<Guid, Guid>(param.InstanceGuid, source.InstanceGuid));
                foreach (var recipient in param.Recipients) _wires.Add(new KeyValuePair<Guid, Guid>(recipient.InstanceGuid, param.InstanceGuid));
            }
        }

        protected void RestoreWires(GH_Document doc)
        {
            foreach (var wire in _wires)
            {
                var recipient = FindParam(doc, wire.Key);
                var source = FindParam(doc, wire.Value);
                if (recipient != null && source != null && !recipient.Sources.Contains(source)) recipient.AddSource(source);
            }
        }

        internal static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj)
        {
            if (obj is IGH_Param param) return new[] { param };
            if (obj is IGH_Component component) return component.Params.Input.Concat(component.Params.Output);
            return Enumerable.Empty<IGH_Param>();
        }

        internal static IGH_Param FindParam(GH_Document doc, Guid id)
            => doc.Objects.SelectMany(ParamsOf).FirstOrDefault(p => p.InstanceGuid == id);
    }

    public class GH_AddObjectAction : GH_ObjectUndoAction
    {
        public GH_AddObjectAction(IGH_DocumentObject obj) : base(obj) { }

        protected override void Internal_Undo(GH_Document doc)
        {
            RecordWires();
            doc.RemoveObject(Find(doc), false);
        }

        protected override void Internal_Redo(GH_Document doc)
        {
            doc.AddObject(Object, false);
            RestoreWires(doc);
        }
    }

    /// <summary>Keeps the written state of the object as it was when recorded; undo adds a copy made from it.</summary>
    public class GH_RemoveObjectAction : GH_ObjectUndoAction
    {
        private readonly GH_Archive _state = new GH_Archive();
        private int _index;

        public GH_RemoveObjectAction(IGH_DocumentObject obj) : base(obj)
        {
            RecordWires();
            _state.WriteObject("Object", obj);
            _index = obj.OnPingDocument()?.Objects.IndexOf(obj) ?? int.MaxValue;
        }

        protected override void Internal_Undo(GH_Document doc)
        {
            if (doc.FindObject(ObjectId, true) == null)
            {
                var copy = (IGH_DocumentObject) Activator.CreateInstance(Object.GetType());
                _state.ReadObject("Object", copy);
                doc.AddObject(copy, false, _index < 0 ? int.MaxValue : _index);
            }
            RestoreWires(doc);
        }

        protected override void Internal_Redo(GH_Document doc)
        {
            RecordWires();
            var target = Find(doc);
            _index = doc.Objects.IndexOf(target);
            doc.RemoveObject(target, false);
        }
    }

    /// <summary>Keeps the written state of an object; undo and redo swap it with the current state.</summary>
    public class GH_GenericObjectAction : GH_ObjectUndoAction
    {
        private GH_Archive _state = new GH_Archive();

        public GH_GenericObjectAction(IGH_DocumentObject obj) : base(obj) => _state.WriteObject("Object", obj);

        protected override void Internal_Undo(GH_Document doc) => Swap(doc);
        protected override void Internal_Redo(GH_Document doc) => Swap(doc);

        private void Swap(GH_Document doc)
        {
            var target = Find(doc);
            var current = new GH_Archive();
            current.WriteObject("Object", target);
            _state.ReadObject("Object", target);
            _state = current;
            target.ExpireSolution(false);
        }
    }
}
