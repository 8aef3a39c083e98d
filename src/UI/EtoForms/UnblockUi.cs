/*
 * An Eto form that lists files with checkboxes and lets the user unblock the checked ones or turn
 * on automatic unblocking. The caller adds rows through AddFile and sets FProcess and
 * FAutoUnblock. The form shows each row's Name and passes its Value to the callbacks. Unblock
 * passes the values of the checked rows. Always Unblock, after a confirmation box, reports true
 * and passes every row's value. Both buttons close the form once they finish.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
namespace Pancake.UI.EtoForms
{
    internal class UnblockUi : Eto.Forms.Form
    {
        private GridView<SelectableUnblockFile> _listBoxUnblockFiles;
        private Button _buttonAutoUnblock;
        private Button _buttonUnblock;
        /// <summary>
        /// The grid is bound to this collection, so rows added through AddFile after construction
        /// still appear.
        /// </summary>
        private readonly ObservableCollection<SelectableUnblockFile> _files = new ObservableCollection<SelectableUnblockFile>();
        private class SelectableUnblockFile
        {
            public string Name { get; private set; }
            public string Value { get; private set; }
            /// <summary>
            /// The nullable bool fits the checkbox binding, and null counts as unchecked when the
            /// form collects the selection.
            /// </summary>
            public bool? Selected { get; set; } = false;
            public SelectableUnblockFile(string name, string value)
            {
                Name = name;
                Value = value;
            }
        }

        /// <summary>
        /// FProcess is called with a list only when it has at least one entry.
        /// </summary>
        internal Action<IList<string>> FProcess;
        internal Action<bool> FAutoUnblock;
        public UnblockUi()
        {
            InitializeComponents();
        }

        public void AddFile(string name, string value)
        {
            _files.Add(new SelectableUnblockFile(name, value));
        }

        private void InitializeComponents()
        {
            Title = "Unblock files";
            ClientSize = new Size(600, 400);

            _listBoxUnblockFiles = new GridView<SelectableUnblockFile>
            {
                Height = 280,
                DataStore = _files,
            };
            // This checkbox column is editable, so ticking a row writes back into its Selected
            // property.
            _listBoxUnblockFiles.Columns.Add(new GridColumn() {
                HeaderText = "",
                AutoSize = true,
                DataCell = new CheckBoxCell {
                    Binding = Binding.Property<SelectableUnblockFile, bool?>(r => r.Selected)
                },
                Editable = true
            });
            // The file column shows Name only; Value is never displayed.
            _listBoxUnblockFiles.Columns.Add(new GridColumn() {
                HeaderText = "File",
                AutoSize = true,
                DataCell = new TextBoxCell {
                    Binding = Binding.Property<SelectableUnblockFile, string>(r => r.Name)
                }
            });
            _buttonAutoUnblock = new Button() { Text = "Always Unblock", Height = 40 };
            _buttonUnblock = new Button() { Text = "Unblock", Height = 40};
            _buttonAutoUnblock.Click += OnAutoUnblock;
            _buttonUnblock.Click += OnUnblock;

            var layout = new DynamicLayout
            {
                Padding = new Padding(10),
                DefaultSpacing = new Size(5, 5)
            };
            // The outer vertical section holds the notice and the grid. EndBeginVertical then
            // starts a second section for the button row.
            layout.BeginVertical(null, null, true, true);
            layout.AddRow(new Label() {Text = "Always confirm the sources of these files. Don't unlock anything you are unfamiliar with."});
            layout.AddRow(_listBoxUnblockFiles);
            layout.EndBeginVertical(null, null, true, false);

            var buttonLayout = new DynamicLayout();
            buttonLayout.BeginHorizontal(false);
            buttonLayout.BeginVertical(null, null, true, null);
            buttonLayout.Add(_buttonAutoUnblock);
            buttonLayout.EndVertical();
            buttonLayout.BeginVertical(null, null, true, null);
            buttonLayout.Add(_buttonUnblock);
            buttonLayout.EndVertical();
            buttonLayout.EndHorizontal();

            layout.AddRow(buttonLayout);
            layout.EndVertical();
            Content = layout;
        }

        private void OnUnblock(object sender, EventArgs e)
        {
            List<string> list = new List<string>();
            foreach (SelectableUnblockFile file in _files)
            {
                if (file.Selected.GetValueOrDefault())
                {
                    list.Add(file.Value);
                }
            }

            // With nothing selected, no callback runs, but the form still closes.
            if (list.Count > 0)
                FProcess?.Invoke(list);
            Close();
        }

        private void OnAutoUnblock(object sender, EventArgs e)
        {
            // Answering No returns before any callback or Close, so the form stays open.
            if (MessageBox.Show(Strings.UnblockNotice, "Pancake", MessageBoxButtons.YesNo, MessageBoxType.Information) != DialogResult.Yes)
                return;
            FAutoUnblock?.Invoke(true);

            // Every row's value is passed regardless of its checkbox state.
            if (_files.Count > 0)
                FProcess?.Invoke(_files.Select(fi => fi.Value).ToArray());
            Close();
        }
    }
}
