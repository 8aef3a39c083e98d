using System;

namespace Pancake.GH.Params
{
    /// <summary>
    /// A list of plain values kept inside a GhAssoc.
    /// </summary>
    public sealed class GhAtomList
    {
        private readonly object[] _items;

        public GhAtomList(Array items)
        {
            _items = new object[items.Length];
            Array.Copy(items, _items, items.Length);
        }

        public int Length => _items.Length;

        /// <summary>
        /// Null when the list is empty or starts with null.
        /// </summary>
        public Type FirstElementType => _items.Length > 0 ? _items[0]?.GetType() : null;

        /// <summary>
        /// Throws InvalidCastException (or NullReferenceException for a null value item) when an
        /// element is not a T.
        /// </summary>
        public T[] ToArray<T>()
        {
            var result = new T[_items.Length];
            for (var i = 0; i < _items.Length; i++)
                result[i] = (T)_items[i];
            return result;
        }

        public override string ToString() => $"List ({Length})";
    }
}
