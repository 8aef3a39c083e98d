// Stand-in for Grasshopper: data trees (GH_Path, GH_Structure<T>).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public sealed class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        private readonly int[] _indices;

        public GH_Path(params int[] indices) => _indices = indices == null || indices.Length == 0 ? new[] { 0 } : (int[]) indices.Clone();
        public GH_Path(GH_Path other) : this(other._indices) { }

        public int[] Indices => (int[]) _indices.Clone();
        public int Length => _indices.Length;
        public int this[int index] => _indices[index];

        public GH_Path AppendElement(int index) => new GH_Path(_indices.Concat(new[] { index }).ToArray());

        public int CompareTo(GH_Path other)
        {
            if (other is null) return 1;
            for (int i = 0; i < Math.Min(_indices.Length, other._indices.Length); i++)
                if (_indices[i] != other._indices[i]) return _indices[i].CompareTo(other._indices[i]);
            return _indices.Length.CompareTo(other._indices.Length);
        }

        public bool Equals(GH_Path other) => other is object && CompareTo(other) == 0;
        public override bool Equals(object obj) => obj is GH_Path p && Equals(p);
        public override int GetHashCode() => _indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", _indices) + "}";
    }

    public interface IGH_Structure
    {
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        IList get_Branch(int index);
        IEnumerable AllData(bool skipNulls);
    }

    public class GH_Structure<T> : IGH_Structure, GH_ISerializable, IEnumerable<T> where T : IGH_Goo
    {
        private readonly SortedList<GH_Path, List<T>> m_data = new SortedList<GH_Path, List<T>>();

        public GH_Structure() { }

        public GH_Structure(GH_Structure<T> other, bool shallowCopy)
        {
            if (other == null) return;
            foreach (var pair in other.m_data)
                m_data.Add(new GH_Path(pair.Key), shallowCopy ? new List<T>(pair.Value)
                    : pair.Value.Select(item => item == null ? item : (T) item.Duplicate()).ToList());
        }

        public int PathCount => m_data.Count;
        public int DataCount => m_data.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;
        public IList<GH_Path> Paths => m_data.Keys.ToList();
        public List<T> this[GH_Path path] => get_Branch(path) as List<T>;

        public IList get_Branch(GH_Path path) => m_data.TryGetValue(path, out var list) ? list : null;
        public IList get_Branch(int index) => m_data.Values[index];

        private IEnumerable<T> Items() => m_data.Values.SelectMany(b => b);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!m_data.TryGetValue(path, out var list))
                m_data.Add(new GH_Path(path), list = new List<T>());
            return list;
        }

        public void Append(T data) => Append(data, new GH_Path(0));
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public void Insert(T data, GH_Path path, int index)
        {
            var list = EnsurePath(path);
            while (list.Count < index) list.Add(default);
            if (index < list.Count) list[index] = data;
            else list.Add(data);
        }

        public void MergeStructure(GH_Structure<T> other)
        {
            foreach (var pair in other.m_data) AppendRange(pair.Value, pair.Key);
        }

        public void Clear() => m_data.Clear();

        public void Flatten() => Flatten(new GH_Path(0));

        public void Flatten(GH_Path path)
        {
            var all = Items().ToList();
            m_data.Clear();
            EnsurePath(path).AddRange(all);
        }

        public void Graft(bool ignoreEmpty)
        {
            var old = m_data.ToList();
            m_data.Clear();
            foreach (var pair in old)
            {
                if (pair.Value.Count == 0 && !ignoreEmpty) EnsurePath(pair.Key);
                for (int i = 0; i < pair.Value.Count; i++) Append(pair.Value[i], pair.Key.AppendElement(i));
            }
        }

        /// <summary>
        /// Unlike Grasshopper's Simplify, this one takes no GH_SimplificationMode argument. It
        /// removes the leading indices that all paths share, but always leaves at least one index.
        /// For example, paths {0;1;0} and {0;1;1} have a shared length of 3, so the loop stops at
        /// leading = 2, and the paths become {0} and {1}.
        /// </summary>
        public void Simplify()
        {
            if (m_data.Count == 0) return;
            var keys = m_data.Keys.ToList();
            int shared = keys.Min(k => k.Length);
            int leading = 0;
            while (leading < shared - 1 && keys.All(k => k[leading] == keys[0][leading])) leading++;
            if (leading == 0) return;
            var old = m_data.ToList();
            m_data.Clear();
            foreach (var pair in old) AppendRange(pair.Value, new GH_Path(pair.Key.Indices.Skip(leading).ToArray()));
        }

        public void Reverse()
        {
            foreach (var list in m_data.Values) list.Reverse();
        }

        public GH_Structure<T> Duplicate() => new GH_Structure<T>(this, false);

        public IEnumerable AllData(bool skipNulls) => skipNulls ? Items().Where(x => x != null) : Items();

        public IEnumerator<T> GetEnumerator() => Items().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => $"Tree (PathCount={PathCount}, DataCount={DataCount})";

        public bool Write(GH_IWriter writer)
        {
            writer.SetInt32("PathCount", m_data.Count);
            for (int p = 0; p < m_data.Count; p++)
            {
                var branch = writer.CreateChunk("Path", p);
                branch.SetString("Path", string.Join(";", m_data.Keys[p].Indices));
                var list = m_data.Values[p];
                branch.SetInt32("Count", list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    var item = branch.CreateChunk("Item", i);
                    if (list[i] == null) continue;
                    item.SetString("TypeName", list[i].GetType().FullName);
                    list[i].Write(item);
                }
            }
            return true;
        }

        public bool Read(GH_IReader reader)
        {
            m_data.Clear();
            int paths = reader.GetInt32("PathCount");
            for (int p = 0; p < paths; p++)
            {
                var branch = reader.FindChunk("Path", p);
                var text = branch.GetString("Path");
                var path = new GH_Path(text.Split(';').Select(int.Parse).ToArray());
                var list = EnsurePath(path);
                int count = branch.GetInt32("Count");
                for (int i = 0; i < count; i++)
                {
                    var item = branch.FindChunk("Item", i);
                    T goo = default;
                    if (item != null && item.ItemExists("TypeName"))
                    {
                        var type = FindGooType(item.GetString("TypeName"));
                        if (type != null && Activator.CreateInstance(type) is T created && created.Read(item)) goo = created;
                    }
                    list.Add(goo);
                }
            }
            return true;
        }

        private static Type FindGooType(string name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type;
                try
                {
                    type = assembly.GetType(name, false);
                }
                catch (Exception)
                {
                    continue;
                }
                if (type != null && typeof(IGH_Goo).IsAssignableFrom(type)) return type;
            }
            return null;
        }
    }
}
