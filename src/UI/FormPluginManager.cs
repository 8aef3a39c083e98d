/*
 * Shows a plugin list on the left that a search box filters, and on the right shows the selected
 * plugin's info, file and object pairs in three detail lists. Callers fill the form with
 * AddPlugin, which adds a tile and stores its key, name, icon flag, version and author at the same
 * index in parallel lists, and with AddPluginInfo, which stores the detail pairs under the plugin
 * name. Each edit of the search box rebuilds the tiles from those parallel lists. Selecting a tile
 * looks up its text in the detail dictionary. Double-clicking a detail row hands the selection to
 * the procedure callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pancake.GH;
using Pancake.Helper;
using Pancake.Utility;

namespace Pancake.UI
{
    public class FormPluginManager : Form
    {
        /// <summary>
        /// Invoked on a detail row double-click with this form, the selected tile's text, the list
        /// id from BindSortEvent (1 info, 2 files, 3 objects), the row's first and second column
        /// text, and 0.
        /// </summary>
        public Action<FormPluginManager, string, int, string, string, int> procedure;

        /// <summary>
        /// Keyed by plugin name, the same text AddPlugin gives the tile. The info, obj, file and
        /// delayload searches index this with _nameCache[i], so each name passed to AddPlugin needs
        /// an entry here before those searches run, because the indexer throws on a missing key.
        /// </summary>
        private Dictionary<string, PluginInfo> _infos = new Dictionary<string, PluginInfo>();

        private double _scale = 1;

        private bool _stopEvent;

        /// <summary>
        /// These five lists are parallel: index i in each describes the same plugin, in AddPlugin
        /// order. The search loop reads all of them at the same i, so they must keep equal lengths.
        /// </summary>
        private readonly List<string> _keyCache = new List<string>();
        private readonly List<string> _nameCache = new List<string>();
        private readonly List<bool> _iconCache = new List<bool>();

        /// <summary>
        /// Raw version and author text, kept empty instead of replaced by
        /// "N/A", so version: and author: searches test the real value.
        /// </summary>
        private readonly List<string> _versions = new List<string>();
        private readonly List<string> _authors = new List<string>();

        private IContainer components;
        private SplitContainer splitContainer1;
        private TableLayoutPanel tableLayoutPanel2;
        private ListView listView1;
        private ColumnHeader columnHeader5;
        private ColumnHeader columnHeader6;
        private ColumnHeader columnHeader7;
        private TextBox textBox1;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private ListView listView2;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private TabPage tabPage2;
        private ListView listView3;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private TabPage Objects;
        private ListView listView4;
        private ColumnHeader columnHeader8;
        private ColumnHeader columnHeader9;

        /// <summary>
        /// Scales the designer tile size of 448x100 by _scale/2.5. For example, at a scale of 1.25
        /// the tiles become 224x50.
        /// </summary>
        public FormPluginManager()
        {
            InitializeComponent();
            Icon = ComponentIcon.PancakeLogo;
            _scale = UiHelper.GetSystemScale();
            listView1.TileSize = new Size(Convert.ToInt32(listView1.TileSize.Width * _scale / 2.5),
                Convert.ToInt32(listView1.TileSize.Height * _scale / 2.5));
        }

        public void AddPluginInfo(string name, IEnumerable<KeyValuePair<string, string>> info,
            IEnumerable<KeyValuePair<string, string>> file, IEnumerable<KeyValuePair<string, string>> objs, int id = -1)
        {
            // Uses the same fallback as AddPlugin, so both methods produce the same key when given
            // the same id. A repeated name overwrites the earlier entry.
            if (string.IsNullOrWhiteSpace(name)) name = string.Format("<Unknown> {0}", id);
            _infos[name] = new PluginInfo
            {
                Infos = new List<KeyValuePair<string, string>>(info),
                Files = new List<KeyValuePair<string, string>>(file),
                Objects = new List<KeyValuePair<string, string>>(objs)
            };
        }

        /// <summary>
        /// The three lists fill listView2, listView3 and listView4 when the plugin is selected.
        /// </summary>
        public struct PluginInfo
        {
            public List<KeyValuePair<string, string>> Infos;
            public List<KeyValuePair<string, string>> Files;
            public List<KeyValuePair<string, string>> Objects;
        }

        private void FormPluginManager_Load(object sender, EventArgs e)
        {
            Icon = ComponentIcon.PancakeLogo;
            UiHelper.SetCueBanner(textBox1.Handle, Strings.FormPluginManager_FormPluginManager_Load_Search);
        }

        private void FormPluginManager_Shown(object sender, EventArgs e)
        {
            listView2.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            listView3.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            listView4.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            // The info list gets double-click handling but no column sorting, so it keeps
            // insertion order. The file and object lists sort on column click.
            BindSortEvent(listView2, 1, false);
            BindSortEvent(listView3, 2);
            BindSortEvent(listView4, 3);
        }

        /// <summary>
        /// Maps 0 to the tiles, 1 to info and 2 to files. Any other id, including 3 for objects,
        /// gives null.
        /// </summary>
        public ListView GetListView(int id)
        {
            switch (id)
            {
                case 0:
                    return listView1;
                case 1:
                    return listView2;
                case 2:
                    return listView3;
            }

            return null;
        }

        /// <summary>
        /// searchKey becomes the item's Name, which is used to restore the selection after
        /// filtering. name becomes both the tile text and its image key.
        /// </summary>
        public void AddPlugin(string searchKey, string name, Bitmap icon = null, string version = "", string author = "",
            int id = -1)
        {
            if (string.IsNullOrWhiteSpace(name)) name = string.Format("<Unknown> {0}", id);

            _keyCache.Add(searchKey);
            _nameCache.Add(name);

            ListViewItem a;
            if (icon == null)
            {
                a = listView1.Items.Add(searchKey, name, "");
                _iconCache.Add(false);
            }
            else
            {
                // The image list is created on the first icon, with square images of 24 times the
                // scale; at 1.5 that is 36 px.
                if (listView1.LargeImageList == null)
                {
                    listView1.LargeImageList = new ImageList();
                    var s = Convert.ToInt32(24 * _scale);
                    listView1.LargeImageList.ImageSize = new Size(s, s);
                }

                listView1.LargeImageList.Images.Add(name, icon);
                a = listView1.Items.Add(searchKey, name, name);
                _iconCache.Add(true);
            }

            _versions.Add(version);
            _authors.Add(author);
            a.SubItems.Add(version == "" ? "N/A" : version);
            a.SubItems.Add(author == "" ? "N/A" : author);
        }

        /// <summary>
        /// A leading '!' inverts the result. The next character then picks the test: '=' for
        /// equals, '[' for starts with, ']' for ends with, '+' for contains, and anything else
        /// tests whether the text contains the whole pattern. '+' lets a search begin with an
        /// operator character, so "+=x" looks for "=x". An empty pattern, or "!" alone, gives false
        /// even when inverted. For example, "![abc" against "abcd" finds the prefix, and the
        /// inversion turns that into false.
        /// </summary>
        private bool MatchString(string pattern, string test)
        {
            var invert = false;
            if (pattern.Length <= 0) return false;
            if (pattern[0] == '!')
            {
                pattern = pattern.Substring(1);
                invert = true;
            }

            if (pattern.Length <= 0) return false;

            var tar = pattern.Substring(1);
            switch (pattern[0])
            {
                case '=':
                    return test.Equals(tar, StringComparison.CurrentCulture) ^ invert;
                case '[':
                    return test.StartsWith(tar, StringComparison.CurrentCulture) ^ invert;
                case ']':
                    return test.EndsWith(tar, StringComparison.CurrentCulture) ^ invert;
                case '+':
                    return test.Contains(tar) ^ invert;
                default:
                    return test.Contains(pattern) ^ invert;
            }
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            var keyRaw = textBox1.Text;
            // Lowercasing here and on every tested value makes all searches case-insensitive.
            var key = keyRaw.ToLowerInvariant();
            _stopEvent = true;

            // Captures the selected keys before Clear so the matching rows can be reselected after
            // the rebuild.
            var itemsString = listView1.SelectedItems.OfType<ListViewItem>().Select(x => x.Name).ToArray();
            listView1.Items.Clear();

            for (var i = 0; i < _keyCache.Count; i++)
            {
                // Only an exactly empty box shows everything. A single space still goes through
                // the name search.
                var flag = keyRaw == "";
                if (!flag)
                {
                    var cmd = "";
                    var aftercmd = "";

                    // Splits at the first colon only. For "a:b" the command is "a", which is
                    // unknown, so it falls back to a name search for the whole text "a:b".
                    var tIndex = key.IndexOf(":", StringComparison.Ordinal);
                    if (tIndex != -1)
                    {
                        cmd = key.Substring(0, tIndex);
                        aftercmd = key.Substring(tIndex + 1);
                    }

                    switch (cmd)
                    {
                        case "all":
                            // Lets a name search contain a colon. For "all:a:b" the name is tested
                            // for "a:b".
                            flag = MatchString(aftercmd, _nameCache[i].ToLowerInvariant());
                            break;
                        case "author":
                            flag = MatchString(aftercmd, _authors[i].ToLowerInvariant());
                            break;
                        case "ver":
                        case "version":
                            flag = MatchString(aftercmd, _versions[i].ToLowerInvariant());
                            break;
                        case "info":
                            // Expects info:key:value, with both parts matched against the same
                            // pair. For example, "info:=version:[1" matches a pair whose key
                            // equals "version" and whose value starts with "1". Without a second
                            // colon it falls back to a name search. An empty part, or no matching
                            // pair, leaves flag false and skips the fallback.
                            tIndex = aftercmd.IndexOf(":", StringComparison.Ordinal);
                            if (tIndex == -1)
                            {
                                cmd = "";
                                break;
                            }

                            cmd = aftercmd.Substring(0, tIndex);
                            aftercmd = aftercmd.Substring(tIndex + 1);
                            if (cmd == "" || aftercmd == "" ||
                                !_infos[_nameCache[i]].Infos.Any(x =>
                                    MatchString(cmd, x.Key.ToLowerInvariant()) &&
                                    MatchString(aftercmd, x.Value.ToLowerInvariant())))
                                break;
                            flag = true;
                            break;
                        case "obj":
                        case "docobj":
                        case "object":
                            flag = _infos[_nameCache[i]].Objects.Any(x =>
                                MatchString(aftercmd, x.Key.ToLowerInvariant()) ||
                                MatchString(aftercmd, x.Value.ToLowerInvariant()));
                            break;
                        case "file":
                            flag = _infos[_nameCache[i]].Files.Any(x => MatchString(aftercmd, x.Value.ToLowerInvariant()));
                            break;
                        case "delayload":
                            var target = _infos[_nameCache[i]];
                            // Requires at most one file entry, an info pair of LoadingMechanism
                            // equal to "COFF", and CoreLibrary equal to "false". Unlike the other
                            // filters, these values are compared exactly and case-sensitively.
                            flag = target.Files.Count <= 1 &&
                                   target.Infos.Any(t => t.Key == Strings.LoadingMechanism && t.Value == "COFF") &&
                                   target.Infos.Any(t => t.Key == Strings.CoreLibrary && t.Value == "false");
                            break;
                        // These commands sit inside the loop but run on the first plugin's pass
                        // only. The list stays filtered by the name test: cmd is left unchanged,
                        // so flag stays false.
                        case "optimizer":
                            // TextChanged fires on every edit, so this runs whenever the text
                            // becomes exactly "optimizer:setall", including when the user deletes
                            // back to that text.
                            switch (aftercmd)
                            {
                                case "setall" when i == 0:
                                    // The result of SetAllLoadMechanism is stored with
                                    // WriteMechanismChangedNames, and unsetall reads it back for
                                    // UnsetAllLoadMechanism, so the two commands are paired
                                    // through that store.
                                    var prev = StartupOptimizer.SetAllLoadMechanism();
                                    StartupOptimizer.WriteMechanismChangedNames(prev);
                                    break;
                                case "unsetall" when i == 0:
                                    var curr = StartupOptimizer.ReadMechanismChangedNames();
                                    StartupOptimizer.UnsetAllLoadMechanism(curr);
                                    break;
                            }

                            break;
                        case "debug":
                            switch (aftercmd)
                            {
                                case "loadtime" when i == 0:
                                    UiHelper.Information(PancakePriority.LoadTime.ToString());
                                    break;
                            }

                            break;
                        case "guidlist" when i == 0:
                            UiHelper.Information(string.Join("\r\n",
                                Grasshopper.Instances.ComponentServer.Libraries.Select(lib =>
                                    $"{lib.Name} {lib.Id}")));
                            // Clearing the box raises TextChanged again. That nested call rebuilds
                            // the list with an empty search while this loop is still running.
                            textBox1.Text = "";
                            cmd = "";
                            break;

                        default:
                            cmd = "";
                            break;
                    }

                    // An unknown command, no colon, or info without a second colon all end up
                    // here. The full lowercase text is then matched against the name.
                    if (cmd == "")
                        flag = MatchString(key, _nameCache[i].ToLowerInvariant());
                }

                if (flag)
                {
                    // An icon flag reuses the image that AddPlugin stored under the plugin name.
                    var n = _iconCache[i] ? listView1.Items.Add(_keyCache[i], _nameCache[i], _nameCache[i]) : listView1.Items.Add(_keyCache[i], _nameCache[i], "");
                    if (itemsString.Contains(_keyCache[i]))
                        n.Selected = true;
                    n.SubItems.Add(_versions[i] == "" ? "N/A" : _versions[i]);
                    n.SubItems.Add(_authors[i] == "" ? "N/A" : _authors[i]);
                }
            }

            _stopEvent = false;
        }

        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Deselection also raises this event. When nothing is selected, the method returns
            // before clearing, so the detail lists keep the last plugin's rows.
            if (listView1.SelectedItems.Count == 0) return;
            // The tile text is the plugin name and therefore the _infos key. A missing key leaves
            // all three lists empty.
            var key = listView1.SelectedItems[0].Text;

            listView2.Items.Clear();
            listView3.Items.Clear();
            listView4.Items.Clear();

            if (!_infos.ContainsKey(key)) return;

            var t = _infos[key];

            foreach (var pair in t.Infos)
                listView2.Items.Add(pair.Key).SubItems.Add(pair.Value);
            foreach (var pair in t.Files)
                listView3.Items.Add(pair.Key).SubItems.Add(pair.Value);
            foreach (var pair in t.Objects)
                listView4.Items.Add(pair.Key).SubItems.Add(pair.Value);

            listView2.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            listView3.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            listView4.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
        }

        /// <summary>
        /// Each list gets its own ListViewColumnSorter. Clicking the same column again flips the
        /// order, and clicking a new column sorts ascending.
        /// </summary>
        private void BindSortEvent(ListView lv, int id, bool allowSort = true)
        {
            if (allowSort)
            {
                var lvwColumnSorter = new ListViewColumnSorter();
                lv.ListViewItemSorter = lvwColumnSorter;
                lv.ColumnClick += (sender, e) =>
                {
                    if (e.Column == lvwColumnSorter.SortColumn)
                        lvwColumnSorter.Order = lvwColumnSorter.Order == SortOrder.Ascending
                            ? SortOrder.Descending
                            : SortOrder.Ascending;
                    else
                    {
                        lvwColumnSorter.SortColumn = e.Column;
                        lvwColumnSorter.Order = SortOrder.Ascending;
                    }

                    lv.Sort();
                };
            }

            lv.DoubleClick += (sender, e) =>
            {
                // Requires a selected tile and exactly one selected detail row. Every row added in
                // listView1_SelectedIndexChanged has two columns, so SubItems[1] exists.
                if (listView1.SelectedItems.Count <= 0 || lv.SelectedItems.Count != 1) return;
                procedure?.Invoke(this, listView1.SelectedItems[0].Text, id, lv.SelectedItems[0].SubItems[0].Text,
                    lv.SelectedItems[0].SubItems[1].Text, 0);
            };
        }

        private void FormPluginManager_FormClosed(object sender, FormClosedEventArgs e)
        {
            Presenter.OnPluginManagerClose();
        }

        private void listView2_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void listView2_DoubleClick(object sender, EventArgs e)
        {
            if (!Dataset.Config.DevMode) return;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The split container holds the search box and tile list on the left and the tab control
        /// on the right. The tabs are ordered info, objects, then files, so the second tab holds
        /// listView4 and the third holds listView3. Text and sizes come from resources.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(FormPluginManager));
            splitContainer1 = new SplitContainer();
            tableLayoutPanel2 = new TableLayoutPanel();
            listView1 = new ListView();
            columnHeader5 = new ColumnHeader();
            columnHeader6 = new ColumnHeader();
            columnHeader7 = new ColumnHeader();
            textBox1 = new TextBox();
            tabControl1 = new TabControl();
            tabPage1 = new TabPage();
            listView2 = new ListView();
            columnHeader1 = new ColumnHeader();
            columnHeader2 = new ColumnHeader();
            Objects = new TabPage();
            listView4 = new ListView();
            columnHeader8 = new ColumnHeader();
            columnHeader9 = new ColumnHeader();
            tabPage2 = new TabPage();
            listView3 = new ListView();
            columnHeader3 = new ColumnHeader();
            columnHeader4 = new ColumnHeader();
            ((ISupportInitialize)splitContainer1).BeginInit();
            splitContainer1.Panel1.SuspendLayout();
            splitContainer1.Panel2.SuspendLayout();
            splitContainer1.SuspendLayout();
            tableLayoutPanel2.SuspendLayout();
            tabControl1.SuspendLayout();
            tabPage1.SuspendLayout();
            Objects.SuspendLayout();
            tabPage2.SuspendLayout();
            SuspendLayout();

            resources.ApplyResources(splitContainer1, "splitContainer1");
            splitContainer1.Name = "splitContainer1";
            splitContainer1.Panel1.Controls.Add(tableLayoutPanel2);
            splitContainer1.Panel2.Controls.Add(tabControl1);

            resources.ApplyResources(tableLayoutPanel2, "tableLayoutPanel2");
            tableLayoutPanel2.Controls.Add(listView1, 0, 1);
            tableLayoutPanel2.Controls.Add(textBox1, 0, 0);
            tableLayoutPanel2.Name = "tableLayoutPanel2";

            listView1.Columns.AddRange(new[] { columnHeader5, columnHeader6, columnHeader7 });
            resources.ApplyResources(listView1, "listView1");
            listView1.FullRowSelect = true;
            listView1.GridLines = true;
            listView1.HideSelection = false;
            listView1.MultiSelect = false;
            listView1.Name = "listView1";
            listView1.TileSize = new Size(448, 100);
            listView1.UseCompatibleStateImageBehavior = false;
            listView1.View = View.Tile;
            listView1.SelectedIndexChanged += listView1_SelectedIndexChanged;

            resources.ApplyResources(columnHeader5, "columnHeader5");
            resources.ApplyResources(columnHeader6, "columnHeader6");
            resources.ApplyResources(columnHeader7, "columnHeader7");

            resources.ApplyResources(textBox1, "textBox1");
            textBox1.Name = "textBox1";
            textBox1.TextChanged += textBox1_TextChanged;

            tabControl1.Controls.Add(tabPage1);
            tabControl1.Controls.Add(Objects);
            tabControl1.Controls.Add(tabPage2);
            resources.ApplyResources(tabControl1, "tabControl1");
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;

            tabPage1.Controls.Add(listView2);
            resources.ApplyResources(tabPage1, "tabPage1");
            tabPage1.Name = "tabPage1";
            tabPage1.UseVisualStyleBackColor = true;

            listView2.Columns.AddRange(new[] { columnHeader1, columnHeader2 });
            resources.ApplyResources(listView2, "listView2");
            listView2.FullRowSelect = true;
            listView2.GridLines = true;
            listView2.HideSelection = false;
            listView2.Name = "listView2";
            listView2.UseCompatibleStateImageBehavior = false;
            listView2.View = View.Details;
            listView2.SelectedIndexChanged += listView2_SelectedIndexChanged;
            listView2.DoubleClick += listView2_DoubleClick;

            resources.ApplyResources(columnHeader1, "columnHeader1");
            resources.ApplyResources(columnHeader2, "columnHeader2");

            Objects.Controls.Add(listView4);
            resources.ApplyResources(Objects, "Objects");
            Objects.Name = "Objects";
            Objects.UseVisualStyleBackColor = true;

            listView4.Columns.AddRange(new[] { columnHeader8, columnHeader9 });
            resources.ApplyResources(listView4, "listView4");
            listView4.FullRowSelect = true;
            listView4.GridLines = true;
            listView4.HideSelection = false;
            listView4.Name = "listView4";
            listView4.UseCompatibleStateImageBehavior = false;
            listView4.View = View.Details;

            resources.ApplyResources(columnHeader8, "columnHeader8");
            resources.ApplyResources(columnHeader9, "columnHeader9");

            tabPage2.Controls.Add(listView3);
            resources.ApplyResources(tabPage2, "tabPage2");
            tabPage2.Name = "tabPage2";
            tabPage2.UseVisualStyleBackColor = true;

            listView3.Columns.AddRange(new[] { columnHeader3, columnHeader4 });
            resources.ApplyResources(listView3, "listView3");
            listView3.FullRowSelect = true;
            listView3.GridLines = true;
            listView3.HideSelection = false;
            listView3.Name = "listView3";
            listView3.UseCompatibleStateImageBehavior = false;
            listView3.View = View.Details;

            resources.ApplyResources(columnHeader3, "columnHeader3");
            resources.ApplyResources(columnHeader4, "columnHeader4");

            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(splitContainer1);
            DoubleBuffered = true;
            Name = "FormPluginManager";
            FormClosed += FormPluginManager_FormClosed;
            Load += FormPluginManager_Load;
            Shown += FormPluginManager_Shown;

            splitContainer1.Panel1.ResumeLayout(false);
            splitContainer1.Panel2.ResumeLayout(false);
            ((ISupportInitialize)splitContainer1).EndInit();
            splitContainer1.ResumeLayout(false);
            tableLayoutPanel2.ResumeLayout(false);
            tableLayoutPanel2.PerformLayout();
            tabControl1.ResumeLayout(false);
            tabPage1.ResumeLayout(false);
            Objects.ResumeLayout(false);
            tabPage2.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
