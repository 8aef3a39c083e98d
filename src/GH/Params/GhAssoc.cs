/*
 * Keeps names and values in two parallel lists. Add and Read are the only mutators and keep the
 * lists the same length. Names may be null or repeat, since nothing checks them. GetNamedValues
 * yields the pairs lazily in insertion order. Duplicate rebuilds the association entry by entry,
 * and Write/Read store a count followed by one chunk per entry.
 */
using System.Collections.Generic;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;
using Pancake.Utility;

namespace Pancake.GH.Params
{
    /// <summary>
    /// Ordered list of named values; values may be nested GhAssoc, GhAtomList, geometry or
    /// primitives.
    /// </summary>
    public sealed class GhAssoc : IGH_Goo
    {
        /// <summary>
        /// The name at index i belongs to the value at index i.
        /// </summary>
        private readonly List<string> _names;
        private readonly List<object> _values;

        public GhAssoc() : this(0)
        {
        }

        public GhAssoc(int capacity)
        {
            _names = new List<string>(capacity);
            _values = new List<object>(capacity);
        }

        public int Length => _values.Count;

        public void Add(string name, object value)
        {
            _names.Add(name);
            _values.Add(value);
        }

        public IEnumerable<KeyValuePair<string, object>> GetNamedValues()
        {
            for (var i = 0; i < _values.Count; i++)
                yield return new KeyValuePair<string, object>(_names[i], _values[i]);
        }

        public bool IsValid => true;
        public string IsValidWhyNot => string.Empty;
        public string TypeName => "Assoc";
        public string TypeDescription => "Ordered named values.";

        public IGH_Goo Duplicate()
        {
            var dup = new GhAssoc(Length);
            for (var i = 0; i < _values.Count; i++)
                dup.Add(_names[i], GooHelper.DuplicateIfPossible(_values[i]));
            return dup;
        }

        public IGH_GooProxy EmitProxy() => null;

        /// <summary>
        /// Always false, so no other value is ever converted into an association through this
        /// method.
        /// </summary>
        public bool CastFrom(object source) => false;

        public bool CastTo<T>(out T target)
        {
            // Succeeds only for types this object already is, such as GhAssoc, IGH_Goo or object.
            if (this is T me)
            {
                target = me;
                return true;
            }

            target = default;
            return false;
        }

        public object ScriptVariable() => this;

        public override string ToString() => $"Assoc ({Length})";

        public bool Write(GH_IWriter writer)
        {
            writer.SetInt32("Count", Length);
            for (var i = 0; i < _values.Count; i++)
            {
                var chunk = writer.CreateChunk("Item" + i);
                // A null name is stored as an empty string. After a round trip it reads back as ""
                // rather than null, so pcAssocToKv's index fallback no longer applies to it.
                chunk.SetString("Name", _names[i] ?? string.Empty);
                GooHelper.WriteObject(chunk, _values[i]);
            }

            return true;
        }

        public bool Read(GH_IReader reader)
        {
            // Clearing first makes Read replace the contents instead of appending to them.
            _names.Clear();
            _values.Clear();
            var count = reader.GetInt32("Count");
            for (var i = 0; i < count; i++)
            {
                // The chunk names "Item0", "Item1" and so on must match the ones Write creates.
                var chunk = reader.FindChunk("Item" + i);
                Add(chunk.GetString("Name"), GooHelper.ReadObject(chunk));
            }

            return true;
        }
    }
}
