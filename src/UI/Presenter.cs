/*
 * Opens the plugin's Eto and WinForms windows and keeps three Grasshopper menu items in step with
 * state held elsewhere. The menu item fields are assigned outside this class, and each method that
 * touches one does nothing while its field is still null. The version item update is sent to the
 * document editor's UI thread before it changes text and colours. The plugin manager window is
 * kept in a field so only one exists, and OnPluginManagerClose must clear that field when the
 * window closes. The transfer window is modal and hands its selection back through an out
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Gradient;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Pancake.Dataset;
using Pancake.UI.EtoForms;
using Pancake.Utility;
using Action = System.Action;

namespace Pancake.UI
{
    class Presenter
    {
        #region MENU ITEMS

        /// <summary>
        /// Stays null until outside code assigns it, which is why every method here checks it
        /// before use and can safely run before the menu is built.
        /// </summary>
        internal static ToolStripMenuItem MnuEnableWatermark;
        internal static ToolStripMenuItem MnuEnableWatermarkRhino;
        internal static ToolStripMenuItem MnuUpdateVersion;
        #endregion



        public static void ShowReportWindow(string report, bool wrap = false)
        {
            var f = new ReportUi();
            f.SetContent(report, wrap);
            // Setting Owner to the Grasshopper window ties the report window to it, and the window
            // is shown without blocking the caller.
            f.Owner = EtoExtensions.GetGrasshopperWindowAsEto();
            f.Show();
        }


        public static void SetWatermarkStatus(bool enabled)
        {
            if (MnuEnableWatermark != null)
                MnuEnableWatermark.Checked = enabled;
        }

        public static void SetWatermarkStatusRhino(bool enabled)
        {
            if (MnuEnableWatermarkRhino != null)
                MnuEnableWatermarkRhino.Checked = enabled;
        }


        public static void ShowUnblockForm(List<string> displayName, List<string> values,
            Action<IList<string>> action, Action<bool> autoUnblock)
        {
            var f = new UnblockUi
            {
                FProcess = action,
                FAutoUnblock = autoUnblock
            };
            // values is read at the same positions as displayName, so it needs at least as many
            // entries; any extra entries are ignored.
            for (var i = 0; i < displayName.Count; i++) f.AddFile(displayName[i], values[i]);
            f.Show();
        }


        internal static void UpdateVersionItem(Pancake.PancakeMgr.Updater.LocalVersionStatus status, string verStr)
        {
            // With no menu item yet, or no version string, the call returns and the item keeps its
            // current look.
            if (MnuUpdateVersion is null) return;
            if (verStr is null) return;
            // WinForms controls must be changed on the thread that created them, so calls from
            // another thread go through a blocking Invoke on the editor.
            if (Instances.DocumentEditor.InvokeRequired)
                Instances.DocumentEditor.Invoke((Action)(() => UpdateVersionItemDispatch(status, verStr)));
            else
                UpdateVersionItemDispatch(status, verStr);
        }

        private static void UpdateVersionItemDispatch(Pancake.PancakeMgr.Updater.LocalVersionStatus status, string verStr)
        {
            // Any status other than these three leaves the item unchanged.
            switch (status)
            {
                case Pancake.PancakeMgr.Updater.LocalVersionStatus.Latest:
                    MnuUpdateVersion.Text = Strings.YouAreUsingTheLatestVersion;
                    break;
                case Pancake.PancakeMgr.Updater.LocalVersionStatus.NeedToUpdate:
                    MnuUpdateVersion.Text = string.Format(Strings.Presenter_UpdateVersionItemDispatch_New_version__0__is_available_, verStr);
                    // A new Font is built from the item's current font with only the style changed
                    // to bold.
                    MnuUpdateVersion.Font = new Font(MnuUpdateVersion.Font, FontStyle.Bold);
                    MnuUpdateVersion.ForeColor = Color.White;
                    MnuUpdateVersion.BackColor = Color.Green;
                    break;
                case Pancake.PancakeMgr.Updater.LocalVersionStatus.Nightly:
                    // Apart from the menu look, this case also sets the PreRelease configuration
                    // flag.
                    Config.PreRelease = true;
                    MnuUpdateVersion.Text = Strings.YouAreUsingAPreReleaseBuild;
                    MnuUpdateVersion.Font = new Font(MnuUpdateVersion.Font, FontStyle.Bold);
                    MnuUpdateVersion.ForeColor = Color.White;
                    MnuUpdateVersion.BackColor = Color.DarkOrange;
                    break;
            }
        }




        private static FormPluginManager _pluginManager;

        public static void ShowPluginManagerWindow(IList<string> names, IList<string> searchKey, IList<Bitmap> pluginIcons,
            IList<List<KeyValuePair<string, string>>> pluginInfo,
            IList<List<KeyValuePair<string, string>>> pluginFiles,
            IList<List<KeyValuePair<string, string>>> pluginObjs,
            IList<string> versions,
            IList<string> authors,
            Action<FormPluginManager, string, int, string, string, int> procedure = null)
        {
            // One manager window at a time: an open one is brought to front as it is.
            if (_pluginManager != null)
            {
                _pluginManager.Activate();
                return;
            }
            var form = _pluginManager = new FormPluginManager { procedure = procedure };
            // Every list is indexed by i up to names.Count, so each one needs at least that many
            // entries. For example, with two names and one version, the loop fails at i = 1. The
            // same i is also passed as the plugin's index.
            for (var i = 0; i < names.Count; i++)
            {
                form.AddPlugin(searchKey[i], names[i], pluginIcons[i], versions[i], authors[i], i);
                form.AddPluginInfo(names[i], pluginInfo[i], pluginFiles[i], pluginObjs[i], i);
            }
            form.Show(Instances.DocumentEditor);
        }

        /// <summary>
        /// If this is not called when the manager form closes, ShowPluginManagerWindow keeps
        /// activating the old form instead of building a new one.
        /// </summary>
        internal static void OnPluginManagerClose() => _pluginManager = null;

        public static void ShowUndoHistoryWindow(List<Grasshopper.Kernel.Undo.GH_UndoRecord> records, Guid current,
            Action<Guid, Action> reload, Func<Grasshopper.Kernel.Undo.GH_UndoRecord, ICollection<KeyValuePair<string, string>>> details)
        {
            new FormUndoHistory(records, current, reload, details).Show(Instances.DocumentEditor);
        }

        internal enum TransferWindowResult
        {
            Cancelled = 0,
            SaveToFile,
            LoadFromFile
        }

        internal static TransferWindowResult ShowTransferWindow(IEnumerable<Modules.TransferSetting.Base> providers,
            out IEnumerable<Modules.TransferSetting.Base> selectedProviders)
        {
            using (var form = new FormTransferSetting())
            {
                form.AddSettings(providers);
                form.ShowModal(EtoExtensions.GetGrasshopperWindowAsEto());
                var r = form.Result;
                // Only the two action results return a selection. Cancelled, or any other value,
                // gives a null selection.
                if (r == TransferWindowResult.LoadFromFile || r == TransferWindowResult.SaveToFile)
                {
                    // ToArray copies the selection while the form is still alive, before the using
                    // block disposes it.
                    selectedProviders = form.GetSelectedSettings().ToArray();
                    return form.Result;
                }
                else
                {
                    selectedProviders = null;
                    return TransferWindowResult.Cancelled;
                }

            }
        }

        internal enum AdjustSizeOperation
        {
            Decrease = 0,
            Reset = 1,
            Increase = 2
        }

        /// <summary>
        /// 显示 Form AdjustSize
        /// </summary>
        internal static void ShowFormAdjustSize()
        {
            PersistentEtoForm<AdjustSizeUi>.Show(null, null);
        }

        /// <summary>
        /// 显示 Form ShowPortabilityReport
        /// </summary>
        internal static void ShowPortabilityReport()
        {
            // With no active canvas, or a canvas with no document, nothing is shown; the
            // null-conditional covers both cases.
            if (Instances.ActiveCanvas?.Document == null) return;
            PersistentEtoForm<FormPortabilityReport>.Show(null, null);
        }
    }
}
