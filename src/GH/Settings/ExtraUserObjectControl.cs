/*
 * Settings panel for editing the extra folders that UserObjectLoader searches for user objects. On
 * Load the list view is filled from UserObjectLoader.ExtraFolders. The two buttons remove the
 * selected rows or add a folder, and a double-click replaces one row's path. Edits live only in
 * the list view until the control's handle is destroyed, when SaveSettings writes every row's text
 * back through SetExtraFolders.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Pancake.Dataset;
using Pancake.Helper;
using Pancake.UI;
using Linq = System.Linq.Enumerable;

namespace Pancake.GH.Settings
{
    public class ExtraUserObjectControl : UserControl
    {
        private IContainer components;
        private TableLayoutPanel tableLayoutPanel1;
        private ListView listView1;
        private Label label1;
        private FlowLayoutPanel flowLayoutPanel1;
        private Button button1;
        private Button button2;

        public ExtraUserObjectControl()
        {
            InitializeComponent();
        }

        private void ExtraUserObjectControl_Load(object sender, EventArgs e)
        {
            // Clearing first keeps the list a copy of the stored folders even if Load runs more
            // than once.
            listView1.Items.Clear();
            foreach (var f in UserObjectLoader.ExtraFolders) listView1.Items.Add(f);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // This is the only place the list is stored, so every change, including in-place label
            // edits (LabelEdit is on), is kept only when the panel goes away.
            SaveSettings();
            base.OnHandleDestroyed(e);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // ToArray copies the selection first, because removing items changes SelectedItems
            // while it is being enumerated.
            foreach (var item in listView1.SelectedItems.OfType<ListViewItem>().ToArray())
                listView1.Items.Remove(item);
        }

        private void SaveSettings()
        {
            // Stores the text of each row in display order, with any duplicates kept.
            UserObjectLoader.SetExtraFolders(listView1.Items.OfType<ListViewItem>().Select(it => it.Text));
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // In alternative mode the user picks a .ghuser file and its containing folder is
            // added; otherwise a folder browser is used. A cancelled dialog adds nothing.
            if (Config.AlternativeMode)
            {
                var file = UiHelper.OpenFileDialog(Strings.ChooseAFolderToInclude, "*.ghuser|*.ghuser");
                if (string.IsNullOrEmpty(file)) return;
                listView1.Items.Add(Path.GetDirectoryName(file));
            }
            else
            {
                var path = UiHelper.FolderBrowserDialog(Strings.ChooseAFolderToInclude);
                if (string.IsNullOrEmpty(path)) return;
                listView1.Items.Add(path);
            }
        }

        private void listView1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Acts only when exactly one row is selected; the new path replaces that row's text
            // and is saved later with the rest.
            if (listView1.SelectedItems.Count == 1)
            {
                var li = listView1.SelectedItems[0];
                var path = UiHelper.FolderBrowserDialog(Strings.ChooseAFolderToInclude);
                if (string.IsNullOrEmpty(path)) return;
                li.Text = path;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(ExtraUserObjectControl));
            tableLayoutPanel1 = new TableLayoutPanel();
            listView1 = new ListView();
            label1 = new Label();
            flowLayoutPanel1 = new FlowLayoutPanel();
            button1 = new Button();
            button2 = new Button();
            tableLayoutPanel1.SuspendLayout();
            flowLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(tableLayoutPanel1, "tableLayoutPanel1");
            tableLayoutPanel1.Controls.Add(listView1, 0, 1);
            tableLayoutPanel1.Controls.Add(label1, 0, 0);
            tableLayoutPanel1.Controls.Add(flowLayoutPanel1, 1, 0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // listView1
            // 
            tableLayoutPanel1.SetColumnSpan(listView1, 2);
            resources.ApplyResources(listView1, "listView1");
            listView1.FullRowSelect = true;
            listView1.GridLines = true;
            listView1.HideSelection = false;
            listView1.LabelEdit = true;
            listView1.Name = "listView1";
            listView1.UseCompatibleStateImageBehavior = false;
            listView1.View = View.List;
            listView1.MouseDoubleClick += listView1_MouseDoubleClick;
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // flowLayoutPanel1
            // 
            flowLayoutPanel1.Controls.Add(button1);
            flowLayoutPanel1.Controls.Add(button2);
            resources.ApplyResources(flowLayoutPanel1, "flowLayoutPanel1");
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            // 
            // button1
            // 
            resources.ApplyResources(button1, "button1");
            button1.Name = "button1";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            // 
            // button2
            // 
            resources.ApplyResources(button2, "button2");
            button2.Name = "button2";
            button2.UseVisualStyleBackColor = true;
            button2.Click += button2_Click;
            // 
            // ExtraUserObjectControl
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(tableLayoutPanel1);
            DoubleBuffered = true;
            Name = "ExtraUserObjectControl";
            Load += ExtraUserObjectControl_Load;
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            flowLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
