using System.Collections.Generic;

namespace Pancake.Utility
{
    /// <summary>
    /// Adds to a list that is created on the first add, so an empty result stays null.
    /// </summary>
    public static class ListExtensions
    {
        public static void LazyAdd<T>(ref List<T> list, T item)
        {
            if (list is null) list = new List<T>();
            list.Add(item);
        }

        public static void LazyAddRange<T>(ref List<T> list, List<T> items)
        {
            if (items is null || items.Count == 0) return;
            if (list is null) list = new List<T>(items.Count);
            list.AddRange(items);
        }
    }
}
