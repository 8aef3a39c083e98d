/*
 * Presents a settings page where the user keeps a list of extra folders for user objects, shown in
 * a list box with add and remove buttons. BuildUi lays out the controls and fills the list from
 * UserObjectLoader.ExtraFolders. Every add, remove or double-click edit then writes the whole list
 * back through SetExtraFolders, so the stored folders follow the list's current order and
 * contents.
 */
using Eto.Drawing;
using Eto.Forms;
using Pancake.Helper;
using Pancake.UI;
using Pancake.Dataset;
using System;
using System.IO;
using System.Linq;

namespace Pancake.GH.Settings
{
    public class ExtraUserObject : IPancakeSettingUi
    {
        /// <summary>
        /// Created in BuildUi; every handler and the load and save helpers read it, so BuildUi must
        /// run before any of them.
        /// </summary>
        private ListBox _listUserObjectLocations;

        public bool Visible => true;

        public string Name => Strings.ExtraLocations;

        public string Tooltip => null;


        #region Ui
        public void BuildUi(Panel parentPanel)
        {
            var lbPath = new Label
            {
                Text = "User Objects"
            };
            var btnAdd = new Button
            {
                Text = "+",
                Width = 50
            };
            var btnRemove = new Button
            {
                Text = "-",
                Width = 50
            };
            btnAdd.Click += OnAdd;
            btnRemove.Click += OnDelete;
            _listUserObjectLocations = new ListBox
            {
                Height = 80
            };
            _listUserObjectLocations.MouseDoubleClick += OnListMouseDoubleClick;

            DynamicLayout layout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 10)
            };
            layout.BeginVertical(padding: default, spacing: default, xscale: true);
            layout.Add(
                new TableLayout(
                    new TableRow(
                        lbPath, btnAdd, btnRemove, null
                    )
                )
            );
            layout.Add(_listUserObjectLocations);
            layout.EndVertical();

            // Runs after the list box is assigned above, since loading fills that list.
            LoadSettings();

            parentPanel.Content = layout;
        }

        /// <summary>
        /// Change the selected folder
        /// </summary>
        void OnListMouseDoubleClick(object sender, MouseEventArgs e)
        {
            // With no selection SelectedIndex is negative, so a double-click on empty space does
            // nothing.
            var index = _listUserObjectLocations.SelectedIndex;
            if (index < 0 || index >= _listUserObjectLocations.Items.Count)
                return;
            var item = _listUserObjectLocations.Items[index];

            var path = UiHelper.FolderBrowserDialog(Strings.ChooseAFolderToInclude);
            if (string.IsNullOrEmpty(path)) return;
            // Replaces the entry in place, keeping its position in the saved order.
            item.Text = path;
            SaveSettings();
        }

        void OnAdd(object sender, EventArgs e)
        {
            // In this mode the user picks a .ghuser file instead of a folder, and the file's
            // containing directory is what gets added.
            if (Config.AlternativeMode)
            {
                var path = UiHelper.OpenFileDialog(Strings.ChooseAFolderToInclude, "*.ghuser|*.ghuser");
                if (string.IsNullOrEmpty(path)) return;

                _listUserObjectLocations.Items.Add(Path.GetDirectoryName(path));
            }
            else
            {
                var path = UiHelper.FolderBrowserDialog(Strings.ChooseAFolderToInclude);
                if (string.IsNullOrEmpty(path)) return;

                _listUserObjectLocations.Items.Add(path);
            }
            // Reached only when a path was chosen; a cancelled dialog returns earlier and leaves
            // the setting untouched.
            SaveSettings();
        }

        void OnDelete(object sender, EventArgs e)
        {
            var index = _listUserObjectLocations.SelectedIndex;
            if (index < 0 || index >= _listUserObjectLocations.Items.Count)
                return;
            _listUserObjectLocations.Items.RemoveAt(index);
            SaveSettings();
        }

        private void LoadSettings()
        {
            // Cleared first so repeated loads do not append duplicates of the stored folders.
            _listUserObjectLocations.Items.Clear();
            foreach (var path in UserObjectLoader.ExtraFolders)
            {
                _listUserObjectLocations.Items.Add(path);
            }
        }

        private void SaveSettings()
        {
            // Sends every entry's text in list order, replacing the stored set rather than adding
            // to it.
            UserObjectLoader.SetExtraFolders(_listUserObjectLocations.Items.Select(it => it.Text));
        }
        #endregion

    }
}
