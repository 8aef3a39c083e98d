/*
 * Builds the plug-in's drop-down in the Grasshopper editor's menu strip and wires each entry to
 * its action. Entries are grouped into submenus; plain items call an action on click, and toggle
 * items flip their own tick before passing the new state on. Some items are stored on Presenter,
 * so code elsewhere can change their tick or text later. The watermark handlers flip the
 * VersionTrack state and report it through Presenter. The transfer entry finds the settings
 * providers by reflection, lets the user pick some, and saves them to or loads them from a zip
 * bundle.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Pancake.Dataset;
using Pancake.GH.Tweaks;
using Pancake.Helper;
using Pancake.PancakeMgr;

namespace Pancake.UI
{
    /// <summary>
    /// The plug-in's menu in the Grasshopper editor's menu strip.
    /// </summary>
    internal class CoreMenu
    {
        /// <summary>
        /// Config key for the language choice; the toggle writes it, and the text asking for a
        /// restart implies it is read at startup.
        /// </summary>
        private const string ConfigAlwaysEnglish = "AlwaysEnglish";
        /// <summary>
        /// Description and pattern are split by the bar, so the save and open dialogs offer only
        /// .zip files.
        /// </summary>
        private const string BundleFilter = "*.zip|*.zip";

        private ToolStripMenuItem _menu;

        public void RegisterMenu()
        {
            var strip = Instances.DocumentEditor?.MainMenuStrip;
            // No editor strip means the editor is not up yet, and an existing _menu means the menu
            // was already added, so calling this again adds no second copy.
            if (strip == null || _menu != null) return;

            _menu = new ToolStripMenuItem(string.Format(Strings.CoreMenu_AddMenuFeatures_Pancake_for_GH__0_, Updater.CoreVersion.ToString(3)));

            var exchange = AddSubMenu(_menu, Strings.CoreMenu_AddMenuFeatures_PrepareForExchange);
            AddItem(exchange, Strings.CoreMenu_AddMenuFeatures_CheckPortabilityOfThisDocument, Presenter.ShowPortabilityReport);
            AddItem(exchange, Strings.CoreMenu_AddMenuFeatures_InternalizeReferencedGeometry, () => InternalizeGeo.InternalizeInteractive());
            AddItem(exchange, Strings.CoreMenu_AddMenuFeatures_DowngradeComponentsToR5Version, () => Downgrade.DowngradeComponents());

            var version = AddSubMenu(_menu, Strings.CoreMenu_AddMenuFeatures_VersionTrackingControl);
            // The item is kept on Presenter so the watermark status can be set from there; its
            // tick starts at the current tracking state.
            Presenter.MnuEnableWatermark = AddItem(version, Strings.CoreMenu_AddMenuFeatures_EnableVersionWatermarkInGH, ToggleWatermark);
            Presenter.MnuEnableWatermark.Checked = VersionTrack.Enabled;
            Presenter.MnuEnableWatermarkRhino = AddItem(version, Strings.CoreMenu_AddMenuFeatures_EnableVersionWatermarkInRhino, ToggleWatermarkRhino);
            Presenter.MnuEnableWatermarkRhino.Checked = VersionTrack.EnabledRhino;
            version.DropDownItems.Add(new ToolStripSeparator());
            AddItem(version, Strings.CoreMenu_AddMenuFeatures_RemoveVersionWatermarkInGH, RemoveWatermark);
            AddItem(version, Strings.CoreMenu_AddMenuFeatures_RemoveVersionWatermarkInRhino, RemoveWatermarkRhino);
            AddItem(version, Strings.CoreMenu_AddMenuFeatures_ShowVersionHistory, VersionTrack.ShowVersionHistory);

            var cluster = AddSubMenu(_menu, Strings.CoreMenu_AddMenuFeatures_ClusterOperations);
            AddItem(cluster, Strings.CoreMenu_AddMenuFeatures_RefreshNicknamesOfParameters, ClusterOp.RefreshNicknames);
            AddItem(cluster, Strings.CoreMenu_AddMenuFeatures_MergeIdenticalInputs, ClusterOp.MergeDuplicatedInputs);
            cluster.DropDownItems.Add(new ToolStripSeparator());
            // The lambda writes straight to the static flag, so the tick and
            // ClusterOp.SkipReferenced stay in step.
            AddToggle(cluster, Strings.CoreMenu_AddMenuFeatures_KeepReferencedFilesUnchanged, ClusterOp.SkipReferenced, on => ClusterOp.SkipReferenced = on);

            var utilities = AddSubMenu(_menu, Strings.CoreMenu_AddMenuFeatures_Utilities);
            AddItem(utilities, Strings.CoreMenu_AddMenuFeatures_Undo_history, () => UndoHistory.ShowUndoHistoryUI());
            AddItem(utilities, Strings.AdjustFontSizes, DocFormatter.ShowPanelFontSizeAdjuster);
            AddItem(utilities, Strings.CoreMenu_AddMenuFeatures_Transfer_settings, ShowTransferWindow);

            var tweaks = AddSubMenu(_menu, Strings.CoreMenu_AddMenuFeatures_Tweaks);
            // The tick starts from the running detector's state, not from the stored config key,
            // and SwitchHangProtection changes both.
            AddToggle(tweaks, Strings.CoreMenu_AddMenuFeatures_EnableHangProtection, HangDetector.Enabled, SwitchHangProtection);
            AddToggle(tweaks, Strings.CoreMenu_AddMenuFeatures_EnableFileBlockMonitor, Unblock.UnblockMonitor, on => Unblock.UnblockMonitor = on);
            // No text key names this item; the setting is read by GlobalizationResolver at the next start.
            AddToggle(tweaks, "Always English", Config.Read(ConfigAlwaysEnglish, false), on =>
            {
                Config.Write(ConfigAlwaysEnglish, on);
                UiHelper.Information(Strings.CoreMenu_mnuAlwaysEnglish_Click_TheSettingWillTakeEffectAfterYouRestartRhino);
            });

            _menu.DropDownItems.Add(new ToolStripSeparator());
            AddItem(_menu, Strings.CoreMenu_AddMenuFeatures_ManageAddons, DependencyWalker.ShowPluginManager);
            // Kept on Presenter, which the background update check calls when it has a result.
            Presenter.MnuUpdateVersion = AddItem(_menu, Strings.CoreMenu_AddMenuFeatures_CheckNewVersion, Updater.CheckNewerVersion);

            // Added only after every submenu is filled, so the strip shows a complete menu.
            strip.Items.Add(_menu);
        }

        private static ToolStripMenuItem AddSubMenu(ToolStripMenuItem parent, string text)
        {
            var item = new ToolStripMenuItem(text);
            parent.DropDownItems.Add(item);
            return item;
        }

        private static ToolStripMenuItem AddItem(ToolStripMenuItem parent, string text, Action action)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (sender, e) => action();
            parent.DropDownItems.Add(item);
            return item;
        }

        /// <summary>
        /// Checked item that flips its tick and passes the new state on.
        /// </summary>
        private static void AddToggle(ToolStripMenuItem parent, string text, bool initial, Action<bool> onChange)
        {
            // The tick is not bound to the setting; its start value is passed in and then changed
            // only by clicks on this item.
            var item = new ToolStripMenuItem(text) { Checked = initial };
            item.Click += (sender, e) =>
            {
                // The tick flips first, so onChange gets the new state: a click on an unticked
                // item passes true.
                item.Checked = !item.Checked;
                onChange(item.Checked);
            };
            parent.DropDownItems.Add(item);
        }

        private static void ToggleWatermark()
        {
            // Turning tracking off shows a warning and leaves existing watermarks alone.
            if (VersionTrack.Enabled)
            {
                VersionTrack.Enabled = false;
                UiHelper.Information(Strings.CoreMenu_mnuEnableVersionWaterstamp_Click_WarningDisableGH);
            }
            else
            {
                VersionTrack.Enabled = true;
                // Turning tracking on watermarks the open document at once, under a lock on that
                // document; with no open canvas only the flag changes.
                var doc = Instances.ActiveCanvas?.Document;
                if (doc != null)
                    using (new GhDocLock(doc, true))
                        VersionTrack.EnsureWatermark(doc);
            }
            // The menu tick is set from the flag after the change, not assumed.
            Presenter.SetWatermarkStatus(VersionTrack.Enabled);
        }

        private static void ToggleWatermarkRhino()
        {
            // Unlike the Grasshopper toggle, the Rhino one shows its warning only when the state
            // ends up off.
            VersionTrack.EnabledRhino = !VersionTrack.EnabledRhino;
            if (!VersionTrack.EnabledRhino)
                UiHelper.Information(Strings.CoreMenu_mnuEnableVersionWaterstampRhino_Click_WarningDisableRhino);
            Presenter.SetWatermarkStatusRhino(VersionTrack.EnabledRhino);
        }

        /// <summary>
        /// Tracking stops too, or the next change would add the watermark back.
        /// </summary>
        private static void RemoveWatermark()
        {
            VersionTrack.RemoveWatermark();
            VersionTrack.Enabled = false;
            Presenter.SetWatermarkStatus(false);
        }

        private static void RemoveWatermarkRhino()
        {
            VersionTrack.RemoveWatermarkRhino();
            VersionTrack.EnabledRhino = false;
            Presenter.SetWatermarkStatusRhino(false);
            // The Rhino removal also shows a warning after tracking is turned off.
            UiHelper.Information(Strings.CoreMenu_mnuRemoveVersionWaterstampRhino_Click_WarningRemove);
        }

        /// <summary>
        /// Switches the running monitor and keeps the choice for the next start.
        /// </summary>
        private static void SwitchHangProtection(bool on)
        {
            // The choice is stored before the hot switch, so it applies at the next start even
            // when switching the running detector fails.
            Config.Write("EnableHangProtection", on);
            if (!HangDetector.ChangeState(on))
                UiHelper.Information(Strings.CoreMenu_mnuHangProtection_Click_HotSwitchingFail);
            else if (!on)
                UiHelper.Information(Strings.CoreMenu_mnuHangProtection_Click_InfoDisableHang);
        }

        private static void ShowTransferWindow()
        {
            // Every concrete subclass of Base in the assembly is created once per opening, so a
            // new provider appears in the window without being listed here.
            var providers = typeof(Modules.TransferSetting.Base).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(Modules.TransferSetting.Base)))
                .Select(t => (Modules.TransferSetting.Base)Activator.CreateInstance(t))
                .ToList();
            switch (Presenter.ShowTransferWindow(providers, out var selected))
            {
                case Presenter.TransferWindowResult.SaveToFile:
                    // A null path means the user cancelled the dialog, and nothing is written.
                    var target = UiHelper.SaveFileDialog(Strings.SavePackedSettings, BundleFilter);
                    if (target == null) return;
                    try
                    {
                        Modules.TransferSetting.Bundle.Save(target, selected);
                        UiHelper.Information(Strings.SettingsSuccesfullySaved);
                    }
                    catch (Exception)
                    {
                        // The exception's text is not shown; the user gets only the generic
                        // message.
                        UiHelper.MinorError("Pancake.TransferSetting.Save", Strings.CannotSaveSettings);
                    }
                    break;
                case Presenter.TransferWindowResult.LoadFromFile:
                    var source = UiHelper.OpenFileDialog(Strings.OpenPackedSettings, BundleFilter);
                    // Loading overwrites files, so it goes on only after a file is chosen and the
                    // user confirms.
                    if (source == null || !UiHelper.AskYesNo(Strings.AllExistingFilesAndSettingsWillBeOverridedOnlyTheChosenItemsWillBeAffected)) return;
                    try
                    {
                        // Load returns true when a restart is needed to apply the settings; for
                        // example, a Grasshopper settings provider marked as needing a restart
                        // gives the restart message.
                        UiHelper.Information(Modules.TransferSetting.Bundle.Load(source, selected)
                            ? Strings.NeedRestartRhinoGrasshopperApplyImportedSettings
                            : Strings.SettingsSuccesfullyApplied);
                    }
                    catch (Exception e)
                    {
                        // Unlike saving, the exception's own text is shown, such as the refusal to
                        // overwrite existing library files.
                        UiHelper.MinorError("Pancake.TransferSetting.Load", e.Message);
                    }
                    break;
            }
        }
    }
}
