// Stand-in for GH_IO (Grasshopper file I/O): in-memory chunks of named, typed items, with an XML form.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace GH_IO
{
    public interface GH_ISerializable
    {
        bool Write(Serialization.GH_IWriter writer);
        bool Read(Serialization.GH_IReader reader);
    }
}

namespace GH_IO.Serialization
{
    /// <summary>
    /// Declares only a part of GH_IO's reader: getters and try-getters for other item types, such
    /// as points, rectangles and arrays of numbers, are absent here, unlike GH_IO, which has them.
    /// </summary>
    public interface GH_IReader
    {
        List<GH_Item> Items { get; }
        bool ItemExists(string itemName);
        GH_IReader FindChunk(string chunkName);
        GH_IReader FindChunk(string chunkName, int chunkIndex);
        bool GetBoolean(string itemName);
        int GetInt32(string itemName);
        double GetDouble(string itemName);
        float GetSingle(string itemName);
        string GetString(string itemName);
        Guid GetGuid(string itemName);
        Guid GetGuid(string itemName, int itemIndex);
        DateTime GetDate(string itemName);
        Color GetDrawingColor(string itemName);
        byte[] GetByteArray(string itemName);
        bool TryGetBoolean(string itemName, ref bool value);
        bool TryGetInt32(string itemName, ref int value);
        bool TryGetDouble(string itemName, ref double value);
        bool TryGetString(string itemName, ref string value);
        bool TryGetGuid(string itemName, ref Guid value);
    }

    /// <summary>
    /// Declares only a part of GH_IO's writer: setters for other item types, such as points,
    /// rectangles and arrays of numbers, are absent here, unlike GH_IO, which has them.
    /// </summary>
    public interface GH_IWriter
    {
        GH_IWriter CreateChunk(string chunkName);
        GH_IWriter CreateChunk(string chunkName, int chunkIndex);
        void SetBoolean(string itemName, bool itemValue);
        void SetInt32(string itemName, int itemValue);
        void SetDouble(string itemName, double itemValue);
        void SetSingle(string itemName, float itemValue);
        void SetString(string itemName, string itemValue);
        void SetGuid(string itemName, Guid itemValue);
        void SetGuid(string itemName, int itemIndex, Guid itemValue);
        void SetDate(string itemName, DateTime itemValue);
        void SetDrawingColor(string itemName, Color itemValue);
        void SetByteArray(string itemName, byte[] itemValue);
    }

    /// <summary>
    /// Holds only a subset of GH_IO's item types, keeping their numbers; types such as points,
    /// rectangles and number arrays have no member here.
    /// </summary>
    public enum GH_Types
    {
        unset = 0, gh_bool = 1, gh_byte = 2, gh_int32 = 3, gh_int64 = 4, gh_single = 5, gh_double = 6, gh_decimal = 7,
        gh_date = 8, gh_guid = 9, gh_string = 10, gh_bytearray = 20, gh_drawing_color = 36,
    }

    /// <summary>One named (and indexed) value in a chunk.</summary>
    public sealed class GH_Item
    {
        public GH_Item(string name, int index, GH_Types type, object value)
        {
            Name = name;
            Index = index;
            Type = type;
            InternalData = value;
        }

        public string Name { get; }
        public int Index { get; }
        public bool HasIndex => Index >= 0;
        public GH_Types Type { get; }
        public object InternalData { get; }

        internal string ToText()
        {
            switch (InternalData)
            {
                case byte[] bytes: return Convert.ToBase64String(bytes);
                case DateTime date: return date.ToString("o", CultureInfo.InvariantCulture);
                case Color color: return color.ToArgb().ToString(CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return InternalData?.ToString() ?? string.Empty;
            }
        }

        internal static object FromText(GH_Types type, string text)
        {
            var c = CultureInfo.InvariantCulture;
            switch (type)
            {
                case GH_Types.gh_bool: return bool.Parse(text);
                case GH_Types.gh_byte: return byte.Parse(text, c);
                case GH_Types.gh_int32: return int.Parse(text, c);
                case GH_Types.gh_int64: return long.Parse(text, c);
                case GH_Types.gh_single: return float.Parse(text, c);
                case GH_Types.gh_double: return double.Parse(text, c);
                case GH_Types.gh_decimal: return decimal.Parse(text, c);
                case GH_Types.gh_date: return DateTime.Parse(text, c, DateTimeStyles.RoundtripKind);
                case GH_Types.gh_guid: return new Guid(text);
                case GH_Types.gh_bytearray: return Convert.FromBase64String(text);
                case GH_Types.gh_drawing_color: return Color.FromArgb(int.Parse(text, c));
                default: return text;
            }
        }
    }

    /// <summary>A chunk: items plus child chunks. Serves both as reader and as writer.</summary>
    public class GH_Chunk : GH_IReader, GH_IWriter
    {
        private readonly List<GH_Item> _items = new List<GH_Item>();
        private readonly List<GH_Chunk> _chunks = new List<GH_Chunk>();

        public GH_Chunk(string name) : this(name, -1) { }

        public GH_Chunk(string name, int index)
        {
            Name = name;
            Index = index;
        }

        public string Name { get; }
        public int Index { get; }
        public int ItemCount => _items.Count;
        public int ChunkCount => _chunks.Count;
        public List<GH_Item> Items => new List<GH_Item>(_items);

        public override string ToString() => Index >= 0 ? $"{Name}({Index})" : Name;

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public GH_Item FindItem(string itemName) => _items.FirstOrDefault(i => Same(i.Name, itemName) && !i.HasIndex)
                                                   ?? _items.FirstOrDefault(i => Same(i.Name, itemName));
        public GH_Item FindItem(string itemName, int itemIndex) => _items.FirstOrDefault(i => Same(i.Name, itemName) && i.Index == itemIndex);
        public bool ItemExists(string itemName) => FindItem(itemName) != null;

        public GH_IReader FindChunk(string chunkName) => _chunks.FirstOrDefault(c => Same(c.Name, chunkName));
        public GH_IReader FindChunk(string chunkName, int chunkIndex) => _chunks.FirstOrDefault(c => Same(c.Name, chunkName) && c.Index == chunkIndex);

        public GH_IWriter CreateChunk(string chunkName) => CreateChunk(chunkName, -1);

        public GH_IWriter CreateChunk(string chunkName, int chunkIndex)
        {
            var chunk = new GH_Chunk(chunkName, chunkIndex);
            _chunks.Add(chunk);
            return chunk;
        }

        internal GH_Chunk AddChunk(GH_Chunk chunk)
        {
            _chunks.Add(chunk);
            return chunk;
        }

        internal IEnumerable<GH_Chunk> ChildChunks => _chunks;

        internal void Set(string name, int index, GH_Types type, object value)
        {
            _items.RemoveAll(i => Same(i.Name, name) && i.Index == index);
            _items.Add(new GH_Item(name, index, type, value));
        }

        private T Get<T>(GH_Item item, string name)
        {
            if (item == null)
                throw new KeyNotFoundException($"Item '{name}' does not exist in chunk '{Name}'.");
            if (item.InternalData is T value) return value;
            return (T) Convert.ChangeType(item.InternalData, typeof(T), CultureInfo.InvariantCulture);
        }

        private bool TryGet<T>(string name, ref T value)
        {
            var item = FindItem(name);
            if (item == null) return false;
            try
            {
                value = Get<T>(item, name);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void SetBoolean(string itemName, bool itemValue) => Set(itemName, -1, GH_Types.gh_bool, itemValue);
        public void SetInt32(string itemName, int itemValue) => Set(itemName, -1, GH_Types.gh_int32, itemValue);
        public void SetDouble(string itemName, double itemValue) => Set(itemName, -1, GH_Types.gh_double, itemValue);
        public void SetSingle(string itemName, float itemValue) => Set(itemName, -1, GH_Types.gh_single, itemValue);
        public void SetString(string itemName, string itemValue) => Set(itemName, -1, GH_Types.gh_string, itemValue);
        public void SetGuid(string itemName, Guid itemValue) => Set(itemName, -1, GH_Types.gh_guid, itemValue);
        public void SetGuid(string itemName, int itemIndex, Guid itemValue) => Set(itemName, itemIndex, GH_Types.gh_guid, itemValue);
        public void SetDate(string itemName, DateTime itemValue) => Set(itemName, -1, GH_Types.gh_date, itemValue);
        public void SetDrawingColor(string itemName, Color itemValue) => Set(itemName, -1, GH_Types.gh_drawing_color, itemValue);
        public void SetByteArray(string itemName, byte[] itemValue) => Set(itemName, -1, GH_Types.gh_bytearray, itemValue);

        public bool GetBoolean(string itemName) => Get<bool>(FindItem(itemName), itemName);
        public int GetInt32(string itemName) => Get<int>(FindItem(itemName), itemName);
        public double GetDouble(string itemName) => Get<double>(FindItem(itemName), itemName);
        public float GetSingle(string itemName) => Get<float>(FindItem(itemName), itemName);
        public string GetString(string itemName) => Get<string>(FindItem(itemName), itemName);
        public Guid GetGuid(string itemName) => Get<Guid>(FindItem(itemName), itemName);
        public Guid GetGuid(string itemName, int itemIndex) => Get<Guid>(FindItem(itemName, itemIndex), itemName);
        public DateTime GetDate(string itemName) => Get<DateTime>(FindItem(itemName), itemName);
        public Color GetDrawingColor(string itemName) => Get<Color>(FindItem(itemName), itemName);
        public byte[] GetByteArray(string itemName) => Get<byte[]>(FindItem(itemName), itemName);

        public bool TryGetBoolean(string itemName, ref bool value) => TryGet(itemName, ref value);
        public bool TryGetInt32(string itemName, ref int value) => TryGet(itemName, ref value);
        public bool TryGetDouble(string itemName, ref double value) => TryGet(itemName, ref value);
        public bool TryGetString(string itemName, ref string value) => TryGet(itemName, ref value);
        public bool TryGetGuid(string itemName, ref Guid value) => TryGet(itemName, ref value);
    }
}
