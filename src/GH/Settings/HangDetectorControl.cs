/*
 * Settings panel for the static HangDetector options. The constructor calls UpdateUI, which copies
 * the save-location strategy into three radio buttons, the designated folder into a read-only box
 * and two flags into check boxes. Each handler writes a user's change straight back to
 * HangDetector. The _inUpdate flag stops those handlers from writing while UpdateUI sets the
 * controls. The browse button is enabled only when the designated location is chosen.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Pancake.Helper;
using Pancake.UI;

namespace Pancake.GH.Settings
{
    public class HangDetectorControl : UserControl
    {
        /// <summary>
        /// True while UpdateUI sets controls; every CheckedChanged handler returns at once while it
        /// is set, so filling the panel never writes back to HangDetector.
        /// </summary>
        private bool _inUpdate;

        private IContainer components;
        private TableLayoutPanel tableLayoutPanel1;
        private RadioButton radioButton1;
        private RadioButton radioButton2;
        private TextBox textBox1;
        private Button button1;
        private Label label1;
        private Button button2;
        private RadioButton radioButton3;
        private CheckBox checkBox1;
        private CheckBox checkBox2;

        public HangDetectorControl()
        {
            InitializeComponent();
            UpdateUI();
        }

        public void UpdateUI()
        {
            _inUpdate = true;
            radioButton1.Checked = false;
            switch (HangDetector.SaveLocation)
            {
                case HangDetector.SaveLocationStrategy.DesignatedLocation:
                    radioButton2.Checked = true;
                    break;
                case HangDetector.SaveLocationStrategy.SubFolder:
                    radioButton3.Checked = true;
                    break;
                // Any other strategy, including OriginalLocation, selects radioButton1.
                default:
                    radioButton1.Checked = true;
                    break;
            }

            button1.Enabled = radioButton2.Checked;
            // The folder box is only refreshed for the designated location; in other modes it
            // keeps whatever it already shows.
            if (radioButton2.Checked) textBox1.Text = HangDetector.AlternativeFolder;

            checkBox1.Checked = HangDetector.AlsoSaveDiagnosticInfo;
            checkBox2.Checked = HangDetector.WarnIfOpenRecovery;

            _inUpdate = false;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            var folder = UiHelper.FolderBrowserDialog(Strings.ChooseAFolderToSaveEmergencyFiles);
            // A cancelled dialog leaves both the stored folder and the box unchanged; a chosen
            // folder is stored at once.
            if (string.IsNullOrEmpty(folder)) return;

            HangDetector.AlternativeFolder = folder;
            textBox1.Text = folder;
        }

        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            // CheckedChanged fires both for the button being cleared and the one being checked;
            // the Checked test lets only the newly checked button act.
            if (_inUpdate) return;
            // Original Location
            if (!radioButton1.Checked) return;

            HangDetector.SaveLocation = HangDetector.SaveLocationStrategy.OriginalLocation;
            HangDetector.AlternativeFolder = null;
            button1.Enabled = false;
        }

        private void radioButton2_CheckedChanged(object sender, EventArgs e)
        {
            if (_inUpdate) return;
            // Designated Location
            if (!radioButton2.Checked) return;

            // The other strategies clear the stored folder, so the folder still shown is stored
            // again, and switching back to a designated location reuses the last chosen folder.
            HangDetector.SaveLocation = HangDetector.SaveLocationStrategy.DesignatedLocation;
            HangDetector.AlternativeFolder = textBox1.Text;
            button1.Enabled = true;
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // Opens the system temp folder in the shell.
            UiHelper.OpenFolder(Path.GetTempPath());
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            if (_inUpdate) return;
            // Written as soon as the box changes; there is no separate apply step.
            HangDetector.AlsoSaveDiagnosticInfo = checkBox1.Checked;
        }

        private void radioButton3_CheckedChanged(object sender, EventArgs e)
        {
            if (_inUpdate) return;
            // Sub Folder
            if (!radioButton3.Checked) return;

            HangDetector.SaveLocation = HangDetector.SaveLocationStrategy.SubFolder;
            HangDetector.AlternativeFolder = null;
            button1.Enabled = false;
        }

        private void checkBox2_CheckedChanged(object sender, EventArgs e)
        {
            if (_inUpdate) return;
            HangDetector.WarnIfOpenRecovery = checkBox2.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(HangDetectorControl));
            tableLayoutPanel1 = new TableLayoutPanel();
            radioButton1 = new RadioButton();
            radioButton2 = new RadioButton();
            textBox1 = new TextBox();
            button1 = new Button();
            label1 = new Label();
            button2 = new Button();
            radioButton3 = new RadioButton();
            checkBox1 = new CheckBox();
            checkBox2 = new CheckBox();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(tableLayoutPanel1, "tableLayoutPanel1");
            tableLayoutPanel1.Controls.Add(radioButton1, 0, 0);
            tableLayoutPanel1.Controls.Add(radioButton2, 0, 2);
            tableLayoutPanel1.Controls.Add(textBox1, 0, 3);
            tableLayoutPanel1.Controls.Add(button1, 1, 3);
            tableLayoutPanel1.Controls.Add(label1, 0, 6);
            tableLayoutPanel1.Controls.Add(button2, 0, 7);
            tableLayoutPanel1.Controls.Add(radioButton3, 0, 1);
            tableLayoutPanel1.Controls.Add(checkBox1, 0, 4);
            tableLayoutPanel1.Controls.Add(checkBox2, 0, 5);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // radioButton1
            // 
            resources.ApplyResources(radioButton1, "radioButton1");
            radioButton1.Checked = true;
            tableLayoutPanel1.SetColumnSpan(radioButton1, 2);
            radioButton1.Name = "radioButton1";
            radioButton1.TabStop = true;
            radioButton1.UseVisualStyleBackColor = true;
            radioButton1.CheckedChanged += radioButton1_CheckedChanged;
            // 
            // radioButton2
            // 
            resources.ApplyResources(radioButton2, "radioButton2");
            tableLayoutPanel1.SetColumnSpan(radioButton2, 2);
            radioButton2.Name = "radioButton2";
            radioButton2.UseVisualStyleBackColor = true;
            radioButton2.CheckedChanged += radioButton2_CheckedChanged;
            // 
            // textBox1
            // 
            resources.ApplyResources(textBox1, "textBox1");
            textBox1.Name = "textBox1";
            textBox1.ReadOnly = true;
            // 
            // button1
            // 
            resources.ApplyResources(button1, "button1");
            button1.Name = "button1";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            tableLayoutPanel1.SetColumnSpan(label1, 2);
            label1.Name = "label1";
            // 
            // button2
            // 
            tableLayoutPanel1.SetColumnSpan(button2, 2);
            resources.ApplyResources(button2, "button2");
            button2.Name = "button2";
            button2.UseVisualStyleBackColor = true;
            button2.Click += button2_Click;
            // 
            // radioButton3
            // 
            resources.ApplyResources(radioButton3, "radioButton3");
            radioButton3.Name = "radioButton3";
            radioButton3.TabStop = true;
            radioButton3.UseVisualStyleBackColor = true;
            radioButton3.CheckedChanged += radioButton3_CheckedChanged;
            // 
            // checkBox1
            // 
            resources.ApplyResources(checkBox1, "checkBox1");
            tableLayoutPanel1.SetColumnSpan(checkBox1, 2);
            checkBox1.Name = "checkBox1";
            checkBox1.UseVisualStyleBackColor = true;
            checkBox1.CheckedChanged += checkBox1_CheckedChanged;
            // 
            // checkBox2
            // 
            resources.ApplyResources(checkBox2, "checkBox2");
            tableLayoutPanel1.SetColumnSpan(checkBox2, 2);
            checkBox2.Name = "checkBox2";
            checkBox2.UseVisualStyleBackColor = true;
            checkBox2.CheckedChanged += checkBox2_CheckedChanged;
            // 
            // HangDetectorControl
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(tableLayoutPanel1);
            Name = "HangDetectorControl";
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
