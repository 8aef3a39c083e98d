using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Grasshopper;

namespace Pancake.UI
{
    /// <summary>
    /// Message boxes and pickers shown over the Grasshopper editor.
    /// </summary>
    internal static class UiHelper
    {
        private static string Title => Strings.UiHelper_PancakeTitle;
        private static string TitleError => Strings.UiHelper_PancakeTitleError;

        public static void Information(string text)
        {
            MessageBox.Show(Instances.DocumentEditor, text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool AskYesNo(string question)
        {
            return MessageBox.Show(Instances.DocumentEditor, question, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        public static void MinorError(string id, string message)
        {
            MessageBox.Show(Instances.DocumentEditor, message + Environment.NewLine + Environment.NewLine + id, TitleError,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void ErrorReport(string id)
        {
            MessageBox.Show(Instances.DocumentEditor, string.Format(Strings.UiHelper_ErrorReport_Template, id), TitleError,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Warns that the action cannot be undone; false means the user cancelled.
        /// </summary>
        public static bool UndoWarning(string text)
        {
            return MessageBox.Show(Instances.DocumentEditor, string.Format(Strings.UiHelper_UndoWarning_Template, text), Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;
        }

        /// <summary>
        /// Returns the chosen folder, or null when cancelled.
        /// </summary>
        public static string FolderBrowserDialog(string title)
        {
            using (var dialog = new FolderBrowserDialog { Description = title })
            {
                return dialog.ShowDialog(Instances.DocumentEditor) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Returns the chosen file, or null when cancelled. The filter uses the WinForms form, e.g. "*.ghuser|*.ghuser".
        /// </summary>
        public static string OpenFileDialog(string title, string filter)
        {
            using (var dialog = new OpenFileDialog { Title = title, Filter = filter })
            {
                return dialog.ShowDialog(Instances.DocumentEditor) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        /// <summary>
        /// Returns the file to write, or null when cancelled. The filter uses the WinForms form.
        /// </summary>
        public static string SaveFileDialog(string title, string filter)
        {
            using (var dialog = new SaveFileDialog { Title = title, Filter = filter })
            {
                return dialog.ShowDialog(Instances.DocumentEditor) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        public static void OpenFolder(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        /// <summary>
        /// Screen scale relative to 96 dpi, e.g. 1.25 at 120 dpi.
        /// </summary>
        public static double GetSystemScale()
        {
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                return g.DpiX / 96.0;
            }
        }

        private const int EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Grey hint text in an empty text box. Does nothing off Windows.
        /// </summary>
        public static void SetCueBanner(IntPtr hwnd, string text)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            SendMessage(hwnd, EM_SETCUEBANNER, (IntPtr)1, text);
        }
    }
}
