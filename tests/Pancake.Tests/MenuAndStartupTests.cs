/*
 * Drives the plug-in's Pancake menu in a live editor and checks what each item changes: cluster
 * parameters, referenced geometry, component versions, watermarks, tweak settings, the update
 * check and document events. HostUi finds menu items by text anywhere in the menu tree. It clicks
 * them while a timer closes every modal dialog with a given answer and keeps the dialogs' texts,
 * which tests compare with resource strings. Most items flip static toggles or Config settings
 * shared by the whole test run, so tests click toggles a second time or use finally blocks to
 * restore the previous state. Canvas documents, clusters and message pumping are set up by HostUi
 * too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Pancake.Component;
using Pancake.Component.EventComponent;
using Pancake.Dataset;
using Pancake.GH.Tweaks;
using Pancake.GH.Upgrader;
using Pancake.Helper;
using Pancake.PancakeMgr;
using Pancake.UI;
using Pancake.Utility.EventInterop;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Pancake.Tests
{
    /// <summary>Drives the editor: menu items by text, modal dialogs answered and their texts kept.</summary>
    internal static class HostUi
    {
        /// <summary>
        /// Single throws when no top-level item, or more than one, starts with "Pancake for GH".
        /// </summary>
        public static ToolStripMenuItem PancakeMenu => Instances.DocumentEditor.MainMenuStrip.Items.OfType<ToolStripMenuItem>()
            .Single(i => i.Text.StartsWith("Pancake for GH"));

        /// <summary>
        /// Walks the tree depth first, listing each item before its submenu items; separators and
        /// other non-menu items are skipped by OfType.
        /// </summary>
        public static IEnumerable<ToolStripMenuItem> AllItems(ToolStripMenuItem root) =>
            root.DropDownItems.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(AllItems(i)));

        /// <summary>
        /// The text must be unique across the whole Pancake menu, since Single throws on zero or
        /// several matches.
        /// </summary>
        public static ToolStripMenuItem Item(string text) => AllItems(PancakeMenu).Single(i => i.Text == text);

        public static List<string> Click(string text, DialogResult answer = DialogResult.OK) => Answer(() => Item(text).PerformClick(), answer);

        /// <summary>Runs the action; every modal dialog it opens is closed with the answer.</summary>
        public static List<string> Answer(Action action, DialogResult answer = DialogResult.OK)
        {
            var texts = new List<string>();
            // A WinForms timer ticks on the UI thread whenever messages are pumped, including
            // inside a modal dialog's own loop. It can therefore close dialogs while the action is
            // still blocked in ShowDialog.
            using (var timer = new Timer { Interval = 20 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        // Message boxes keep their body in a private msgbox_text field, read here
                        // by reflection; other forms fall back to their title. Setting
                        // DialogResult on a modal form closes it.
                        texts.Add(form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form) as string ?? form.Text);
                        form.DialogResult = answer;
                    }
                };
                timer.Start();
                // The action runs synchronously. Dialogs opened after it returns are not seen,
                // because the timer is disposed at the end of the using block.
                action();
            }
            return texts;
        }

        /// <summary>A fresh document shown on the canvas.</summary>
        public static GH_Document OnCanvas(params IGH_DocumentObject[] objects)
        {
            var doc = new GH_Document();
            foreach (var obj in objects) doc.AddObject(obj, false);
            // Menu commands act on the canvas document, so the new document is shown there before
            // a click.
            Instances.ActiveCanvas.Document = doc;
            return doc;
        }

        public static (GH_Cluster cluster, GH_Document inner) Cluster(params IGH_DocumentObject[] inner)
        {
            var cluster = new GH_Cluster();
            // Hooks are added to the cluster's internal document. InternalDocumentModified then
            // tells the cluster of the change, and the tests later read cluster.Params.Input
            // expecting one input per hook.
            var doc = GhCluster.GetInternalDocument(cluster);
            foreach (var obj in inner) doc.AddObject(obj, false);
            cluster.InternalDocumentModified();
            return (cluster, doc);
        }

        public static void WaitFor(Func<bool> condition, int ms = 5000)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Pumps messages every 10 ms until the condition holds or the time runs out. A timeout
            // throws nothing, so callers assert afterwards. With a condition that is always false,
            // it simply pumps for the full time.
            while (!condition() && watch.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }
    }

    [Collection("Host")]
    public class MenuAndStartupTests
    {
        private readonly HostFixture _host;

        public MenuAndStartupTests(HostFixture host) => _host = host;

        [Fact]
        public void PluginLoadsWithoutLoadError()
        {
            Assert.True(_host.Loaded);
            // Reads the private static error list by reflection; it must be null or empty. Load
            // time must lie between 0 and 60 seconds.
            var errors = (List<string>)typeof(PancakePriority).GetField("_errorMsg", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.True(errors == null || errors.Count == 0, errors == null ? "" : string.Join("\n", errors));
            Assert.InRange(PancakePriority.LoadTime, 0, 60000);
            Assert.False(Config.SafeMode);
        }

        [Fact]
        public void SecondCopyLoadedThroughTheServerReportsTheDuplicateWhenTheEditorIsShown()
        {
            // The copy's start-up (safe mode, menu, features) would join the shared editor, so both loads run in a domain of their own.
            var copy = Path.Combine(Directory.CreateDirectory(HostFixture.TempFile("copy")).FullName, "Pancake.dll");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pancake.dll"), copy);
            // The new domain gets the current setup so it resolves Pancake.dll from the same base
            // directory. The copy's path goes in by SetData, and the collected errors come back by
            // GetData.
            var domain = AppDomain.CreateDomain("copy", null, AppDomain.CurrentDomain.SetupInformation);
            domain.SetData("copy", copy);
            domain.DoCallBack(LoadTwiceAndShowEditor);
            Assert.Contains("Pancake are loaded multiple times", (string)domain.GetData("errors"));
            AppDomain.Unload(domain);
        }

        private static void LoadTwiceAndShowEditor()
        {
            var errors = new StringWriter();
            // The duplicate report is read from standard error, which is redirected into a
            // StringWriter before anything loads.
            Console.SetError(errors);
            RhinoDoc.Create(null);
            Instances.ComponentServer.LoadLibrary(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pancake.dll"));
            Instances.ComponentServer.LoadLibrary((string)AppDomain.CurrentDomain.GetData("copy"));
            // Both libraries are loaded first; only showing the editor produces the duplicate
            // message.
            using (var editor = Instances.CreateDocumentEditor())
                editor.Show();
            AppDomain.CurrentDomain.SetData("errors", errors.ToString());
        }

        [Fact]
        public void MenuShowsTheIssueItemsAndNoneWithoutCode()
        {
            // The menu title carries the core version cut to three parts, e.g. 2.3.1.
            Assert.Equal(string.Format(Strings.CoreMenu_AddMenuFeatures_Pancake_for_GH__0_, Updater.CoreVersion.ToString(3)), HostUi.PancakeMenu.Text);
            var texts = HostUi.AllItems(HostUi.PancakeMenu).Select(i => i.Text).ToList();
            foreach (var expected in new[]
            {
                Strings.CoreMenu_AddMenuFeatures_RefreshNicknamesOfParameters, Strings.CoreMenu_AddMenuFeatures_MergeIdenticalInputs,
                Strings.CoreMenu_AddMenuFeatures_KeepReferencedFilesUnchanged, Strings.CoreMenu_AddMenuFeatures_InternalizeReferencedGeometry,
                Strings.CoreMenu_AddMenuFeatures_DowngradeComponentsToR5Version, Strings.CoreMenu_AddMenuFeatures_EnableVersionWatermarkInGH,
                Strings.CoreMenu_AddMenuFeatures_EnableVersionWatermarkInRhino, Strings.CoreMenu_AddMenuFeatures_RemoveVersionWatermarkInGH,
                Strings.CoreMenu_AddMenuFeatures_RemoveVersionWatermarkInRhino, Strings.CoreMenu_AddMenuFeatures_ShowVersionHistory,
                Strings.CoreMenu_AddMenuFeatures_EnableHangProtection, Strings.CoreMenu_AddMenuFeatures_EnableFileBlockMonitor,
                Strings.CoreMenu_AddMenuFeatures_CheckNewVersion, Strings.CoreMenu_AddMenuFeatures_Undo_history,
                Strings.CoreMenu_AddMenuFeatures_ManageAddons, Strings.CoreMenu_AddMenuFeatures_Transfer_settings,
                Strings.CoreMenu_AddMenuFeatures_CheckPortabilityOfThisDocument, Strings.AdjustFontSizes, "Always English",
            })
                Assert.Contains(expected, texts);
            foreach (var absent in new[]
            {
                Strings.CoreMenu_AddMenuFeatures_DocObjectInformation, Strings.CoreMenu_AddMenuFeatures_ListOfCoreComponents,
                Strings.CoreMenu_AddMenuFeatures_OnlineManual, Strings.CoreMenu_AddMenuFeatures_License, Strings.CoreMenu_AddMenuFeatures_Settings,
                Strings.CoreMenu_AddMenuFeatures_EnableDeveloperMode, Strings.CoreMenu_AddMenuFeatures_IncludeComponentsInParamSerach,
                Strings.CoreMenu_AddMenuFeatures_StateSnapshotAndVersion, Strings.CoreMenu_AddMenuFeatures_SelectUpDownStreamOrBoth,
            })
                Assert.DoesNotContain(absent, texts);
            // The update check item must be the very object Presenter keeps, since later tests
            // click it through Presenter.
            Assert.Same(HostUi.Item(Strings.CoreMenu_AddMenuFeatures_CheckNewVersion), Presenter.MnuUpdateVersion);
        }

        [Fact]
        public void RefreshNicknamesItemCopiesHookNamesOntoClusterParams()
        {
            var hook = new GH_ClusterInputHook { NickName = "old" };
            var (cluster, _) = HostUi.Cluster(hook);
            HostUi.OnCanvas(cluster);
            // The hook is changed after the cluster was built, so only the menu item can bring the
            // new name, nickname and description onto the cluster's input.
            hook.Name = "Radius";
            hook.NickName = "R";
            hook.Description = "circle radius";

            HostUi.Click(Strings.CoreMenu_AddMenuFeatures_RefreshNicknamesOfParameters);

            var param = cluster.Params.Input.Single();
            Assert.Equal(("Radius", "R", "circle radius"), (param.Name, param.NickName, param.Description));
        }

        [Fact]
        public void MergeIdenticalInputsItemRewiresDuplicateHookInsideCluster()
        {
            var (hookA, hookB) = (new GH_ClusterInputHook { NickName = "a" }, new GH_ClusterInputHook { NickName = "b" });
            var reader = new Param_GenericObject();
            var (cluster, inner) = HostUi.Cluster(hookA, hookB, reader);
            // Only hookB feeds the reader. Both cluster inputs are then wired to the same outer
            // source, making the two hooks identical inputs.
            reader.AddSource(hookB);
            var source = new Param_Number();
            var outer = new GH_Document();
            outer.AddObject(source, false);
            outer.AddObject(cluster, false);
            foreach (var input in cluster.Params.Input) input.AddSource(source);
            // The click acts on the canvas document, so the inner document is shown there.
            Instances.ActiveCanvas.Document = inner;

            HostUi.Click(Strings.CoreMenu_AddMenuFeatures_MergeIdenticalInputs);

            Assert.DoesNotContain(hookB, inner.Objects);
            Assert.Same(hookA, reader.Sources.Single());

            // Keeping referenced files unchanged is a toggle in both a static and Config. The
            // second click restores the value held before the test.
            var skip = ClusterOp.SkipReferenced;
            HostUi.Click(Strings.CoreMenu_AddMenuFeatures_KeepReferencedFilesUnchanged);
            Assert.Equal(!skip, ClusterOp.SkipReferenced);
            Assert.Equal(!skip, Config.Read("SkipRefCluster", skip));
            HostUi.Click(Strings.CoreMenu_AddMenuFeatures_KeepReferencedFilesUnchanged);
        }

        [Fact]
        public void InternalizeItemInternalizesReferencedGeometryWithUndo()
        {
            var id = RhinoDoc.ActiveDoc.Objects.Add(new Point(new Point3d(1, 2, 3)));
            var param = new Param_Geometry();
            // The persistent point refers to a real Rhino object by its id, which makes the
            // parameter's data referenced geometry.
            param.SetPersistentData(new GH_Point(new Point3d(1, 2, 3)) { ReferenceID = id });
            var doc = HostUi.OnCanvas(param);

            var messages = HostUi.Click(Strings.CoreMenu_AddMenuFeatures_InternalizeReferencedGeometry);

            var goo = (GH_Point)param.PersistentData.AllData(true).Cast<object>().Single();
            Assert.False(goo.IsReferencedGeometry);
            Assert.Equal(new Point3d(1, 2, 3), goo.Value);
            // The one message box reports one success and no failures, and the undo record carries
            // the item's name.
            Assert.Equal(string.Format(Strings.Downgrade_DowngradeComponents__0__successful___1__failed_, 1, 0), messages.Single());
            Assert.Equal("Pancake.Core.InternalizeGeo", doc.UndoServer.UndoNames.First());
        }

        [Fact]
        public void DowngradeItemSwapsComponentsToTheirOlderVersions()
        {
            var (doc, path) = ComponentTests.KeyToFile(new pcAssocToKv().ComponentGuid, new pcExportTXT().ComponentGuid);

            Assert.False(File.Exists(path));
            var messages = HostUi.Click(Strings.CoreMenu_AddMenuFeatures_DowngradeComponentsToR5Version);

            // Skip(1) passes over the document's first object, checking only the two swapped
            // components, in order, against the GUIDs their upgraders list as UpgradeFrom.
            Assert.Equal(new[] { new AssocToKvUpgrader().UpgradeFrom, new ExportTXTUpgrader().UpgradeFrom }, doc.Objects.Skip(1).Select(o => o.ComponentGuid));
            Assert.Equal(string.Format(Strings.Downgrade_DowngradeComponents__0__successful___1__failed_, 2, 0), messages.Single());
            Assert.Equal("Pancake.Core.Downgrade", doc.UndoServer.UndoNames.First());
            // After the swap, solving still writes the file, whose first five bytes must equal
            // Utf8Key.
            doc.NewSolution(true);
            Assert.Equal(ComponentTests.Utf8Key, File.ReadAllBytes(path).Take(5));
        }

        [Fact]
        public void WatermarkItemsAddAndRemoveTheGhScribbleAndSwitchRhinoTracking()
        {
            var doc = HostUi.OnCanvas(new Param_Number());
            // Tracking starts off so the GH item's effect on Presenter's checked state can be
            // seen.
            VersionTrack.Enabled = false;

            HostUi.Click(Strings.CoreMenu_AddMenuFeatures_EnableVersionWatermarkInGH);
            var mark = doc.Objects.OfType<GH_Scribble>().Single();
            // The scribble text starts with the marker and create_new lines and ends with the
            // current user name; a font below 0.1 keeps it practically invisible.
            Assert.StartsWith("[PancakeVersion]\r\ncreate_new\r\n", mark.Text);
            Assert.EndsWith(Environment.UserName + "\r\n", mark.Text);
            Assert.True(mark.Font.Size < 0.1);
            Assert.True(Presenter.MnuEnableWatermark.Checked);

            HostUi.Click(Strings.CoreMenu_AddMenuFeatures_RemoveVersionWatermarkInGH);
            Assert.Empty(doc.Objects.OfType<GH_Scribble>());
            Assert.False(VersionTrack.Enabled);
            Assert.False(Presenter.MnuEnableWatermark.Checked);

            HostUi.Click(Strings.CoreMenu_AddMenuFeatures_EnableVersionWatermarkInRhino);
            Assert.True(VersionTrack.EnabledRhino && Presenter.MnuEnableWatermarkRhino.Checked);
            // A stored watermark string makes the Rhino removal item show its warning, the only
            // dialog expected.
            RhinoDoc.ActiveDoc.Strings.SetString("Pancake", "VersionTrack", "[PancakeVersionRhino]\r\nx");
            var messages = HostUi.Click(Strings.CoreMenu_AddMenuFeatures_RemoveVersionWatermarkInRhino);
            Assert.Equal(Strings.CoreMenu_mnuRemoveVersionWaterstampRhino_Click_WarningRemove, messages.Single());
            Assert.False(VersionTrack.EnabledRhino || Presenter.MnuEnableWatermarkRhino.Checked);
            var (active, path) = (RhinoDoc.ActiveDoc, HostFixture.TempFile("removed.3dm"));
            // Exporting and reopening the document, then returning to the original, must not
            // switch Rhino tracking back on.
            active.Export(path);
            RhinoDoc.Open(path, out _);
            RhinoDoc.ActiveDoc = active;
            Assert.False(VersionTrack.EnabledRhino);
        }

        [Fact]
        public void TweakItemsSwitchHangProtectionBlockMonitorAndLanguage()
        {
            var (old, idling) = (HangDetector._monitor, HangDetector._forceIdlingApproach);
            HangDetector._forceIdlingApproach = true;
            // A monitor with short durations and a no-op callback stands in for the detector's
            // own, so the toggle can be watched without real hang detection. finally cancels it
            // and restores both statics.
            var monitor = new ThreadMonitor(System.Threading.Thread.CurrentThread, st => { });
            monitor.SetDuration(20, 10, 2);
            monitor.Run();
            HangDetector._monitor = monitor;
            try
            {
                // The first click disables protection, stops the monitor, shows one info dialog
                // and stores false. The second click re-enables it without a dialog.
                var messages = HostUi.Click(Strings.CoreMenu_AddMenuFeatures_EnableHangProtection);
                Assert.False(monitor.IsRunning);
                Assert.Equal(Strings.CoreMenu_mnuHangProtection_Click_InfoDisableHang, messages.Single());
                Assert.False(Config.Read("EnableHangProtection", true));
                Assert.Empty(HostUi.Click(Strings.CoreMenu_AddMenuFeatures_EnableHangProtection));
                Assert.True(monitor.IsRunning && Config.Read("EnableHangProtection", false));
            }
            finally
            {
                monitor.Cancel();
                (HangDetector._monitor, HangDetector._forceIdlingApproach) = (old, idling);
            }

            // AutoUnblock is forced on so the test can check that turning the block monitor off
            // also clears it. The second click restores the monitor setting, and AutoUnblock is
            // then reset.
            Unblock.AutoUnblock = true;
            var on = Unblock.UnblockMonitor;
            HostUi.Click(Strings.CoreMenu_AddMenuFeatures_EnableFileBlockMonitor);
            Assert.Equal(!on, Unblock.UnblockMonitor);
            Assert.Equal((!on).ToString(), Config.Read("UnblockMonitor", ""));
            if (on) Assert.False(Unblock.AutoUnblock);
            HostUi.Click(Strings.CoreMenu_AddMenuFeatures_EnableFileBlockMonitor);
            Unblock.AutoUnblock = false;

            var english = Config.Read("AlwaysEnglish", false);
            // The language toggle only saves the setting and shows a restart notice; clicking
            // again puts the setting back.
            var info = HostUi.Click("Always English");
            Assert.Equal(!english, Config.Read("AlwaysEnglish", english));
            Assert.Equal(Strings.CoreMenu_mnuAlwaysEnglish_Click_TheSettingWillTakeEffectAfterYouRestartRhino, info.Single());
            HostUi.Click("Always English");
        }

        [Fact]
        public void CheckNewVersionReadsTheSourceTheSettingNames()
        {
            var item = Presenter.MnuUpdateVersion;
            var source = HostFixture.TempFile("version.txt");
            try
            {
                // With an empty update source, clicking changes nothing. The 300 ms of pumping
                // gives any background work time to touch the item's text.
                Config.Write("UpdateSource", "");
                item.Text = "unchanged";
                HostUi.Answer(item.PerformClick);
                HostUi.WaitFor(() => false, 300);
                Assert.Equal("unchanged", item.Text);

                Config.Write("UpdateSource", source);
                var v = Updater.CoreVersion;
                foreach (var (published, expected) in new[]
                {
                    (new Version(v.Major + 1, 0).ToString(), string.Format(Strings.Presenter_UpdateVersionItemDispatch_New_version__0__is_available_, new Version(v.Major + 1, 0, 0, 0))),
                    (v.ToString(), Strings.YouAreUsingTheLatestVersion),
                    ("0.0.1", Strings.YouAreUsingAPreReleaseBuild),
                })
                {
                    File.WriteAllText(source, published + "\n");
                    item.Text = "unchanged";
                    HostUi.Answer(item.PerformClick);
                    // The item's text is updated after the click returns, so the test pumps
                    // messages until it changes.
                    HostUi.WaitFor(() => item.Text != "unchanged");
                    Assert.Equal(expected, item.Text);
                }
                // The pre-release answer sets Config.PreRelease, which finally resets together
                // with the source.
                Assert.True(Config.PreRelease);
            }
            finally
            {
                Config.Write("UpdateSource", "");
                Config.PreRelease = false;
            }
        }

        [Fact]
        public void EventHubRoutesRhinoOpenSaveAndLayerChangesAndPauses()
        {
            var docComponent = (pcCurrentDoc)Instances.ComponentServer.EmitObject(new pcCurrentDoc().ComponentGuid);
            var layerComponent = (pcCurrentLayer)Instances.ComponentServer.EmitObject(new pcCurrentLayer().ComponentGuid);
            var doc = new GH_Document();
            doc.AddObject(docComponent, false);
            doc.AddObject(layerComponent, false);
            // An initial solve fills both outputs before any events fire.
            doc.NewSolution(true);
            string Out(IGH_Component c) => c.Params.Output[0].VolatileData.AllData(true).Cast<object>().Single().ToString();
            var rhino = RhinoDoc.ActiveDoc;
            try
            {
                var path = HostFixture.TempFile("events.3dm");
                // A headless document is saved first so that opening its file is the event under
                // test; before the open, the document component must not show that file name.
                RhinoDoc.CreateHeadless(null).SaveAs(path);
                Assert.NotEqual(Path.GetFileName(path), Out(docComponent));
                var opened = RhinoDoc.Open(path, out _);
                Assert.Equal(Path.GetFileName(path), Out(docComponent));

                var layer = opened.Layers.Add(new Rhino.DocObjects.Layer { Name = "Walls" });
                opened.Layers.SetCurrentLayerIndex(layer, true);
                Assert.Equal("Walls", Out(layerComponent));

                // While the hub is paused, a current-layer change must leave the output at
                // "Walls"; after Unpause, the same change reaches the component.
                EventBroadcasterHub.Pause();
                opened.Layers.SetCurrentLayerIndex(0, true);
                Assert.Equal("Walls", Out(layerComponent));
                EventBroadcasterHub.Unpause();
                opened.Layers.SetCurrentLayerIndex(0, true);
                Assert.Equal("Default", Out(layerComponent));
            }
            finally
            {
                // Unpauses again in case an assertion failed while paused, then removes the
                // components and restores the original active document.
                EventBroadcasterHub.Unpause();
                doc.RemoveObject(docComponent, false);
                doc.RemoveObject(layerComponent, false);
                RhinoDoc.ActiveDoc = rhino;
            }
        }
    }
}
