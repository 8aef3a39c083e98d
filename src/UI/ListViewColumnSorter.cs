/*
 * Compares two list view rows by the text in column SortColumn, ignoring case under the current
 * culture, and flips the sign for descending order; with order None every pair compares equal.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace Pancake.UI
{
    /// <summary>
    /// Orders list view rows by the text of one column.
    /// </summary>
    internal class ListViewColumnSorter : IComparer
    {
        public int SortColumn { get; set; }

        public SortOrder Order { get; set; } = SortOrder.None;

        public int Compare(object x, object y)
        {
            if (Order == SortOrder.None) return 0;
            var result = string.Compare(CellText(x as ListViewItem), CellText(y as ListViewItem), StringComparison.CurrentCultureIgnoreCase);
            return Order == SortOrder.Descending ? -result : result;
        }

        /// <summary>
        /// A row lacking that column, or an object that is not a ListViewItem, counts as empty
        /// text, so it comes first when ascending.
        /// </summary>
        private string CellText(ListViewItem item)
            => item != null && SortColumn < item.SubItems.Count ? item.SubItems[SortColumn].Text : "";
    }
}
