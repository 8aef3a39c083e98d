/*
 * Windows Forms dialog over a list of undo records given by the caller. The caller also supplies a
 * function that gives the details of a record, and the procedure run on double-click. Choosing a
 * record fills the details list. A double-click passes the record's Guid and FillRecords to the
 * reload procedure, so it can call back and refill the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel.Undo;

namespace Pancake.UI
{
    /// <summary>
    /// Lists undo records (the current one in bold) and shows the details of the chosen one.
    /// Double-clicking a record hands its id to the reload procedure.
    /// </summary>
    internal class FormUndoHistory : Form
    {
        private readonly List<GH_UndoRecord> _records;
        private readonly Guid _current;
        /// <summary>
        /// Given the chosen record's Guid and FillRecords; may be null, and a double-click then
        /// does nothing.
        /// </summary>
        private readonly Action<Guid, Action> _reload;
        private readonly Func<GH_UndoRecord, ICollection<KeyValuePair<string, string>>> _details;
        private readonly ListView _listRecords = NewList();
        /// <summary>
        /// Both lists are built by NewList before the constructor body, so the constructor only
        /// adds columns and handlers.
        /// </summary>
        private readonly ListView _listDetails = NewList();

        public FormUndoHistory(List<GH_UndoRecord> records, Guid current, Action<Guid, Action> reload,
            Func<GH_UndoRecord, ICollection<KeyValuePair<string, string>>> details)
        {
            _records = records;
            _current = current;
            _reload = reload;
            _details = details;

            Text = Strings.CoreMenu_AddMenuFeatures_Undo_history;
            Icon = ComponentIcon.PancakeLogo;
            ClientSize = new Size(640, 400);
            StartPosition = FormStartPosition.CenterParent;

            _listRecords.Columns.Add(Strings.Name);
            _listRecords.Columns.Add(Strings.Time);
            // The details list gets two header-less columns, one for the key and one for the
            // value.
            _listDetails.Columns.Add("");
            _listDetails.Columns.Add("");
            _listDetails.HeaderStyle = ColumnHeaderStyle.None;
            _listRecords.SelectedIndexChanged += (sender, e) => ShowDetails();
            _listRecords.DoubleClick += (sender, e) =>
            {
                // The list allows only a single selection, so this check is about whether any row
                // is selected.
                if (_listRecords.SelectedItems.Count == 1)
                    _reload?.Invoke(((GH_UndoRecord)_listRecords.SelectedItems[0].Tag).Guid, FillRecords);
            };

            // The left panel holds the records and the right panel holds the details of the chosen
            // one.
            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 300 };
            split.Panel1.Controls.Add(_listRecords);
            split.Panel2.Controls.Add(_listDetails);
            Controls.Add(split);
            // Filling at the end also shows the details of the preselected current record.
            FillRecords();
        }

        private static ListView NewList() => new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false
        };

        private void FillRecords()
        {
            // Clearing first lets FillRecords run again, from the reload callback, without adding
            // rows twice.
            _listRecords.Items.Clear();
            foreach (var record in _records)
            {
                var item = new ListViewItem(record.Name) { Tag = record };
                item.SubItems.Add(record.Time.ToString("G"));
                // The row is matched by Guid against the id fixed at construction and is bold and
                // preselected.
                if (record.Guid == _current)
                {
                    item.Font = new Font(_listRecords.Font, FontStyle.Bold);
                    item.Selected = true;
                }
                _listRecords.Items.Add(item);
            }
            _listRecords.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            // Setting Selected may not raise the change handler while filling, so details are
            // filled here directly.
            ShowDetails();
        }

        private void ShowDetails()
        {
            _listDetails.Items.Clear();
            // With no selected row the details stay empty.
            if (_listRecords.SelectedItems.Count != 1) return;
            foreach (var pair in _details((GH_UndoRecord)_listRecords.SelectedItems[0].Tag))
                _listDetails.Items.Add(pair.Key).SubItems.Add(pair.Value);
            _listDetails.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
        }
    }
}
