/*
 * Dialog for choosing entries to unblock. The caller sets StrEntries, StrValues and the two
 * callbacks before showing it. On Shown every entry is listed unchecked. The first button passes
 * the values of the checked rows to FProcess and closes. The second button, after a yes/no
 * confirmation, calls FAutoUnblock(true) and passes every value to FProcess.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Rhino;

namespace Pancake.UI
{
    public class FormUnblock : Form
    {
        internal Action<IList<string>> FProcess;
        internal Action<bool> FAutoUnblock;
        /// <summary>
        /// StrEntries and StrValues are matched by index: row i shows StrEntries[i] and yields
        /// StrValues[i], so StrValues needs at least as many items as StrEntries.
        /// </summary>
        internal List<string> StrEntries;
        internal List<string> StrValues;

        private IContainer components;
        private Button button1;
        private CheckedListBox checkedListBox1;
        private Label label1;
        private Button button2;
        private TableLayoutPanel tableLayoutPanel1;
        private FlowLayoutPanel flowLayoutPanel1;

        public FormUnblock()
        {
            InitializeComponent();
            Icon = ComponentIcon.PancakeLogo;
        }

        private void FormUnlock_Load(object sender, EventArgs e)
        {
            Icon = ComponentIcon.PancakeLogo;
        }

        private void FormUnlock_Shown(object sender, EventArgs e)
        {
            checkedListBox1.Items.Clear();
            // Rows are rebuilt each time the form is shown, so the lists must be set before then.
            foreach (var item in StrEntries) checkedListBox1.Items.Add(item, false);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // With nothing checked FProcess is skipped and the form only closes. With rows 0 and 2
            // checked, FProcess receives [StrValues[0], StrValues[2]].
            if (checkedListBox1.CheckedItems.Count != 0)
            {
                var list = new List<string>();
                for (var i = 0; i < checkedListBox1.Items.Count; i++)
                    if (checkedListBox1.GetItemChecked(i))
                        list.Add(StrValues[i]);

                FProcess?.Invoke(list);
            }

            Close();
        }

        private void button2_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(Strings.UnblockNotice, "Pancake", MessageBoxButtons.YesNo) !=
                DialogResult.Yes)
                return;
            FAutoUnblock?.Invoke(true);

            // Unlike the first button, this leaves the form open.
            FProcess?.Invoke(StrValues);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(FormUnblock));
            button1 = new Button();
            checkedListBox1 = new CheckedListBox();
            label1 = new Label();
            button2 = new Button();
            tableLayoutPanel1 = new TableLayoutPanel();
            flowLayoutPanel1 = new FlowLayoutPanel();
            tableLayoutPanel1.SuspendLayout();
            flowLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // button1
            // 
            resources.ApplyResources(button1, "button1");
            button1.Name = "button1";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            // 
            // checkedListBox1
            // 
            resources.ApplyResources(checkedListBox1, "checkedListBox1");
            checkedListBox1.FormattingEnabled = true;
            checkedListBox1.Name = "checkedListBox1";
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // button2
            // 
            resources.ApplyResources(button2, "button2");
            button2.Name = "button2";
            button2.UseVisualStyleBackColor = true;
            button2.Click += button2_Click;
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(tableLayoutPanel1, "tableLayoutPanel1");
            tableLayoutPanel1.Controls.Add(label1, 0, 0);
            tableLayoutPanel1.Controls.Add(checkedListBox1, 0, 1);
            tableLayoutPanel1.Controls.Add(flowLayoutPanel1, 0, 2);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // flowLayoutPanel1
            // 
            resources.ApplyResources(flowLayoutPanel1, "flowLayoutPanel1");
            flowLayoutPanel1.Controls.Add(button1);
            flowLayoutPanel1.Controls.Add(button2);
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            // 
            // FormUnblock
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(tableLayoutPanel1);
            DoubleBuffered = true;
            Name = "FormUnblock";
            Load += FormUnlock_Load;
            Shown += FormUnlock_Shown;
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            flowLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
