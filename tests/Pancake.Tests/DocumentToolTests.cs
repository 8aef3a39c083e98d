/*
 * Tests Pancake's document tools against a live Grasshopper and Rhino host: hang protection with
 * emergency saves, the settings control for it, unblocking of marked libraries and the folder
 * monitor, version watermarks in Grasshopper and Rhino files, cluster operations, undo of
 * internalize and downgrade, the document lock and the document walkers, logging, group naming,
 * SmartSense and panel font sizes. Static settings on HangDetector, Unblock, ClusterOp and
 * LogUtility are saved before a test changes them and restored in finally blocks, and the
 * VersionTrack switches are left off, because the Host collection shares all of them. Dialogs are
 * answered through HostUi.Answer, and documents on the canvas come from HostUi.OnCanvas and
 * HostUi.Cluster.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Pancake.Component;
using Pancake.Dataset;
using Pancake.GH;
using Pancake.GH.Settings;
using Pancake.GH.Tweaks;
using Pancake.GH.Upgrader;
using Pancake.Helper;
using Pancake.UI;
using Pancake.Utility;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Pancake.Tests
{
    /// <summary>
    /// Shares the Host collection, so these tests never run alongside the others that change the
    /// same statics and the active canvas.
    /// </summary>
    [Collection("Host")]
    public class DocumentToolTests
    {
        /// <summary>
        /// Covers private static and instance members alike, so one set of flags reaches any field
        /// or method these tests touch.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Taking the fixture ties the class to the shared host; nothing else is done with it.
        /// </summary>
        public DocumentToolTests(HostFixture host)
        {
        }

        /// <summary>
        /// Looks only on the runtime type, unlike the base-type fallback in the core tests, and
        /// casts the value; when no such field exists GetField returns null and the call throws a
        /// NullReferenceException.
        /// </summary>
        private static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Private).GetValue(owner);

        /// <summary>A param that carries a downgradable component's id, so its swap fails.</summary>
        private class NotPlainComponent : Param_GenericObject
        {
            public override Guid ComponentGuid => new ExportTXTUpgrader().UpgradeTo;
        }

        [Fact]
        public void HangProtectionSavesEmergencyCopyAndWarnsWhenItIsOpened()
        {
            // The document gets a path in the temp folder so that the sub-folder strategy has a
            // folder to save beside.
            var folder = Path.GetDirectoryName(HostFixture.TempFile("x"));
            var doc = new GH_Document { FilePath = Path.Combine(folder, "model.gh") };
            doc.AddObject(new Param_Number(), false);
            var saved = Path.Combine(folder, "EmergencySave", "model_PancakeEmergency.gh");
            // Every static changed below is captured as one tuple and restored as one in finally.
            var (old, idling, location, designated) = (HangDetector._monitor, HangDetector._forceIdlingApproach, HangDetector.SaveLocation, HangDetector.AlternativeFolder);
            HangDetector._forceIdlingApproach = true;
            HangDetector.SaveLocation = HangDetector.SaveLocationStrategy.SubFolder;
            // The installed monitor is replaced by one that watches the current thread and calls
            // EmergencySave, using the short duration set on the next line.
            var monitor = HangDetector._monitor = new ThreadMonitor(System.Threading.Thread.CurrentThread, HangDetector.EmergencySave);
            monitor.SetDuration(50, 0, 0);
            try
            {
                monitor.Run();
                Instances.DocumentServer.AddDocument(doc);
                Instances.ActiveCanvas.Document = doc;
                // The solution handler waits until the emergency file exists, so the solution
                // cannot finish until the monitor has saved while the thread is busy.
                doc.SolutionStart += (s, e) => HostUi.WaitFor(() => File.Exists(saved));
                doc.NewSolution(false);

                // The designated location with no folder chosen keeps the document's own folder.
                (HangDetector.SaveLocation, HangDetector.AlternativeFolder) = (HangDetector.SaveLocationStrategy.DesignatedLocation, null);
                // Called directly with a null argument, EmergencySave still saves the active
                // document.
                HangDetector.EmergencySave(null);
                Assert.True(File.Exists(Path.Combine(folder, "model_PancakeEmergency.gh")));
            }
            finally
            {
                // The monitor is cancelled first, then every static is put back.
                monitor.Cancel();
                (HangDetector._monitor, HangDetector._forceIdlingApproach, HangDetector.SaveLocation, HangDetector.AlternativeFolder) = (old, idling, location, designated);
            }
            Assert.True(File.Exists(saved));
            // A .txt written beside the save holds diagnostic text that names the approach used.
            Assert.Contains("Idling approach", File.ReadAllText(Path.ChangeExtension(saved, ".txt")));

            var io = new GH_DocumentIO();
            Assert.True(io.Open(saved));
            try
            {
                // Adding the recovered document asks a single recovery warning and leaves
                // solutions disabled.
                var asked = HostUi.Answer(() => Instances.DocumentServer.AddDocument(io.Document), DialogResult.Yes);
                Assert.Equal(Strings.DocServerAddEvent_OpenRecoveryWarning, asked.Single());
                Assert.False(GH_Document.EnableSolutions);
                // Solutions are switched back on before the plain copy is added, so the next
                // checks show that an ordinary file neither asks nor disables them.
                GH_Document.EnableSolutions = true;
                var plain = HostFixture.TempFile("plain.gh");
                Assert.True(new GH_DocumentIO(doc).SaveQuiet(plain));
                Assert.Empty(HostUi.Answer(() => Instances.DocumentServer.AddDocument(Reopen(plain)), DialogResult.Yes));
                Assert.True(GH_Document.EnableSolutions);
            }
            finally
            {
                // The global switch is restored whatever failed, since the later tests need
                // solutions.
                GH_Document.EnableSolutions = true;
            }
        }

        /// <summary>
        /// Loads a file into a new document without adding it to the document server, leaving that
        /// step to the caller.
        /// </summary>
        private static GH_Document Reopen(string path)
        {
            var io = new GH_DocumentIO();
            Assert.True(io.Open(path));
            return io.Document;
        }

        [Fact]
        public void HangDetectorControlWritesTheSaveSettings()
        {
            // The control reads its starting state from these statics, so they are set before it
            // is created.
            var (location, diag, designated) = (HangDetector.SaveLocation, HangDetector.AlsoSaveDiagnosticInfo, HangDetector.AlternativeFolder);
            var chosen = HostFixture.Root;
            (HangDetector.SaveLocation, HangDetector.AlternativeFolder) = (HangDetector.SaveLocationStrategy.DesignatedLocation, chosen);
            try
            {
                using (var control = new HangDetectorControl())
                {
                    Assert.Equal(chosen, Field<TextBox>(control, "textBox1").Text);
                    // Checking a radio button runs its handler at once, which updates HangDetector
                    // and writes the config; the sub-folder choice is stored as "2", and the
                    // browse button is enabled only for the designated location.
                    Field<RadioButton>(control, "radioButton3").Checked = true;
                    Assert.Equal(HangDetector.SaveLocationStrategy.SubFolder, HangDetector.SaveLocation);
                    Assert.Equal("2", Config.Read("HangSaveLocation", ""));
                    Assert.False(Field<Button>(control, "button1").Enabled);
                    Field<RadioButton>(control, "radioButton2").Checked = true;
                    Assert.Equal(HangDetector.SaveLocationStrategy.DesignatedLocation, HangDetector.SaveLocation);
                    Assert.True(Field<Button>(control, "button1").Enabled);
                    Assert.Equal(chosen, HangDetector.AlternativeFolder);
                    // Switching to the original location and back to the designated one keeps the
                    // chosen folder both in memory and in config.
                    Field<RadioButton>(control, "radioButton1").Checked = true;
                    Assert.Equal(HangDetector.SaveLocationStrategy.OriginalLocation, HangDetector.SaveLocation);
                    Field<RadioButton>(control, "radioButton2").Checked = true;
                    Assert.Equal(chosen, HangDetector.AlternativeFolder);
                    Assert.Equal(chosen, Config.Read("HangAltFolder", ""));
                    var box = Field<CheckBox>(control, "checkBox1");
                    // The box is flipped from whatever state it had, and Read is given the
                    // opposite as default, so a missing key would fail the check.
                    box.Checked = !box.Checked;
                    Assert.Equal(box.Checked, HangDetector.AlsoSaveDiagnosticInfo);
                    Assert.Equal(box.Checked, Config.Read("HangSaveDiagInfo", !box.Checked));
                }
            }
            finally
            {
                (HangDetector.SaveLocation, HangDetector.AlsoSaveDiagnosticInfo, HangDetector.AlternativeFolder) = (location, diag, designated);
            }
        }

        /// <summary>
        /// Uses Reflection.Emit to write an assembly with one empty module as name.gha in folder
        /// and returns its full path: a loadable library file that contains no types.
        /// </summary>
        private static string BuildLibrary(string folder, string name)
        {
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, folder);
            builder.DefineDynamicModule(name, name + ".gha");
            builder.Save(name + ".gha");
            return Path.Combine(folder, name + ".gha");
        }

        [Fact]
        public void UnblockRemovesZoneMarksOfLibrariesAndLoadsTheGha()
        {
            // Test files go into the folder Unblock scans, under unique names so they cannot clash
            // with files already there.
            var folder = Unblock.ComponentPath;
            var gha = BuildLibrary(folder, "Blocked" + Guid.NewGuid().ToString("N"));
            var native = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".dll");
            var clean = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".dll");
            // Two plain dlls: one is marked now, the other only later, when the folder monitor is
            // tested.
            File.WriteAllBytes(native, new byte[] { 1, 2, 3 });
            File.WriteAllBytes(clean, new byte[] { 1, 2, 3 });
            // Writing to path:Zone.Identifier creates the NTFS alternate data stream that marks a
            // file as downloaded, leaving the file's own content unchanged.
            foreach (var file in new[] { gha, native }) File.WriteAllText(file + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3");

            // The shared folder may hold other files, so the scan result is narrowed to the three
            // created here; only the two marked ones are reported.
            Assert.Equal(new[] { gha, native }.OrderBy(f => f), Unblock.CheckBlockedFilesInFolder(folder).Where(f => f == gha || f == native || f == clean).OrderBy(f => f));

            var auto = Unblock.AutoUnblock;
            Unblock.AutoUnblock = true;
            try
            {
                // The report window is an Eto window, which cannot open here.
                Assert.Contains("ReportUi", Record.Exception(Unblock.CheckGhaPath)?.ToString() ?? "no report");
            }
            finally
            {
                Unblock.AutoUnblock = auto;
            }
            // Although showing the report throws, auto-unblock has already removed both marks and
            // loaded the gha.
            Assert.False(File.Exists(gha + ":Zone.Identifier") || File.Exists(native + ":Zone.Identifier"));
            Assert.Contains(Instances.ComponentServer.Libraries, l => l.Location == gha);

            // The folder monitor re-checks a new file only while it is switched on.
            _ = Instances.DocumentEditor.Handle; // as when shown
            // Called by hand once the handle exists, the handler starts watching the component
            // folder.
            Unblock.OnDocumentEditorShown(Instances.DocumentEditor, EventArgs.Empty);
            // Because Private includes static members, a throwaway instance is enough to read the
            // watcher field.
            var watcher = Field<GH_FileWatcher>(new Unblock(), "_watcher");
            Assert.Equal(Path.GetFullPath(folder), Path.GetFullPath(watcher.Path));
            // The change handler is invoked by reflection so that its switch can be tested without
            // waiting for file events.
            var onNewFile = typeof(Unblock).GetMethod("OnFileChangeSimple", Private);
            File.WriteAllText(clean + ":Zone.Identifier", "ZoneId=3");
            var monitor = Unblock.UnblockMonitor;
            try
            {
                // With the monitor off the handler leaves the mark in place.
                Unblock.UnblockMonitor = false;
                onNewFile.Invoke(null, new object[] { clean });
                Assert.True(File.Exists(clean + ":Zone.Identifier"));
                Unblock.UnblockMonitor = true;
                Unblock.AutoUnblock = true;
                var dropped = BuildLibrary(folder, "Dropped" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(dropped + ":Zone.Identifier", "ZoneId=3");
                // The sleep blocks this thread, and the next check shows that no unblocking
                // happened meanwhile.
                System.Threading.Thread.Sleep(500);
                Assert.True(File.Exists(dropped + ":Zone.Identifier")); // the check waits for the editor's UI thread
                // Once WaitFor lets the queued check run, it removes the dropped library's mark
                // and the clean file's later mark, and the library is loaded exactly once.
                HostUi.WaitFor(() => !File.Exists(dropped + ":Zone.Identifier"));
                Assert.False(File.Exists(clean + ":Zone.Identifier"));
                Assert.Single(Instances.ComponentServer.Libraries, l => l.Location == dropped);
            }
            finally
            {
                // The watcher is disposed before the switches are restored, so no further file
                // events reach the handler.
                watcher.Dispose();
                Unblock.UnblockMonitor = monitor;
                Unblock.AutoUnblock = auto;
            }
        }

        [Fact]
        public void VersionWatermarkRecordsChangesRhinoSaveAndOpenAndReportsHistory()
        {
            var user = ProjectHelper.Author;
            // The scribble already holds a watermark: the header line, then entries of three lines
            // each, an action, a value and an author.
            var mark = new GH_Scribble { Text = "[PancakeVersion]\r\ncreate_new\r\n100\r\nalice\r\n", Font = new System.Drawing.Font("Arial", 0.0001f) };
            var doc = new GH_Document();
            doc.AddObject(mark, false);
            typeof(VersionTrack).GetField("_lastModified", Private).SetValue(null, new DateTime(2018, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            // Showing the document records an open entry by the current user, and adding an object
            // then records a modified entry.
            Instances.ActiveCanvas.Document = doc;
            Assert.True(VersionTrack.Enabled);
            doc.AddObject(new Param_Number(), false);
            var lines = mark.Text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal(new[] { "[PancakeVersion]", "create_new", "100", "alice", "open" }, lines.Take(5));
            Assert.Equal(new[] { user, "modified", user }, new[] { lines[6], lines[7], lines[9] });

            var io = new GH_DocumentIO(doc);
            var ghPath = HostFixture.TempFile("tracked.gh");
            Assert.True(io.SaveQuiet(ghPath) && io.Open(ghPath));
            Instances.ActiveCanvas.Document = io.Document;
            // The watermark of the reopened document is read from a private static, and its
            // history is analysed against a path with no file.
            var history = (VersionTrack.WatermarkString)typeof(VersionTrack).GetField("_ghWaterMark", Private).GetValue(null);
            var report = (string)typeof(VersionTrack).GetMethod("AnalyzeVersionTree", Private).Invoke(null, new object[] { history.GetVersionHistory(), HostFixture.TempFile("none.gh") });
            // Each report line carries the author and the action separated by ", ", for the
            // original entry and for the new one.
            Assert.Contains(", alice, create_new", report);
            Assert.Contains(", " + user + ", modified", report);

            var culture = CultureInfo.CurrentCulture;
            try
            {
                // Writing under de-DE and reading back under en-US checks that stored times do not
                // depend on culture; every parsed time has to fall within the last minute.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                var written = new VersionTrack.WatermarkString("[PancakeVersion]");
                written.InitExisting("");
                var text = written.GetCurrent();
                CultureInfo.CurrentCulture = new CultureInfo("en-US");
                written.InitExisting(text);
                Assert.All(written.GetVersionHistory(), v => Assert.InRange(v.UtcTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            var active = RhinoDoc.ActiveDoc;
            var path = HostFixture.TempFile("tracked.3dm");
            try
            {
                // Saving a headless Rhino document stores the watermark in its document strings,
                // section Pancake, key VersionTrack, ending with a modified entry whose value is
                // made of digits and dots and whose author is the current user.
                VersionTrack.EnabledRhino = true;
                var rhino = RhinoDoc.CreateHeadless(null);
                rhino.SaveAs(path);
                Assert.StartsWith("[PancakeVersionRhino]\r\n", rhino.Strings.GetValue("Pancake", "VersionTrack"));
                Assert.Matches(@"\r\nmodified\r\n[\d.]+\r\n" + System.Text.RegularExpressions.Regex.Escape(user) + @"\r\n$", rhino.Strings.GetValue("Pancake", "VersionTrack"));
                VersionTrack.EnabledRhino = false;
                // Opening a file that carries the watermark turns Rhino tracking on, and opening
                // one without it turns tracking off.
                RhinoDoc.Open(path, out _);
                Assert.True(VersionTrack.EnabledRhino);
                VersionTrack.EnabledRhino = false;
                RhinoDoc.CreateHeadless(null).SaveAs(path = HostFixture.TempFile("untracked.3dm"));
                VersionTrack.EnabledRhino = true;
                RhinoDoc.Open(path, out _);
                Assert.False(VersionTrack.EnabledRhino);
            }
            finally
            {
                // Restores the active Rhino document and leaves both tracking switches off for
                // later tests.
                RhinoDoc.ActiveDoc = active;
                VersionTrack.Enabled = VersionTrack.EnabledRhino = false;
            }
        }

        [Fact]
        public void ClusterSelectionRulesAndMergeOutsideClusterAndDifferentSources()
        {
            var internalCluster = HostUi.Cluster().cluster;
            var referenced = HostUi.Cluster().cluster;
            // syncreferenced marks the second cluster as referenced, the kind SkipReferenced
            // leaves out.
            referenced.Synchronisation = GH_Synchronisation.syncreferenced;
            var doc = HostUi.OnCanvas(internalCluster, referenced, new Param_Number());
            var skip = ClusterOp.SkipReferenced;
            try
            {
                ClusterOp.SkipReferenced = true;
                // With nothing selected, every eligible cluster is returned and all is true;
                // passing true as the third argument brings the referenced cluster back; selecting
                // one narrows the result to it and makes all false.
                Assert.Equal(new[] { internalCluster }, ClusterOp.GetAppliedCluster(doc, out var all));
                Assert.True(all);
                Assert.Equal(new[] { internalCluster, referenced }, ClusterOp.GetAppliedCluster(doc, out _, true));
                referenced.Attributes.Selected = true;
                Assert.Equal(new[] { referenced }, ClusterOp.GetAppliedCluster(doc, out all, true));
                Assert.False(all);
            }
            finally
            {
                ClusterOp.SkipReferenced = skip;
            }

            // Called without a cluster, the merge only shows a message saying it works inside a
            // cluster.
            Assert.Equal(Strings.ClusterOp_MergeDuplicatedInputs_InClusterOnly, HostUi.Answer(ClusterOp.MergeDuplicatedInputs).Single());

            var (hookA, hookB) = (new GH_ClusterInputHook(), new GH_ClusterInputHook());
            var (cluster, inner) = HostUi.Cluster(hookA, hookB);
            var outer = new GH_Document();
            var (first, second) = (new Param_Number(), new Param_Number());
            foreach (var obj in new IGH_DocumentObject[] { first, second, cluster }) outer.AddObject(obj, false);
            // The two cluster inputs are fed from different outer params, so they are not
            // duplicates: the call returns true, yet both input hooks remain.
            cluster.Params.Input[0].AddSource(first);
            cluster.Params.Input[1].AddSource(second);
            Assert.True(ClusterOp.MergeDuplicatedInputs(cluster));
            Assert.Equal(2, inner.Objects.OfType<GH_ClusterInputHook>().Count());
        }

        [Fact]
        public void InternalizeAndDowngradeAreUndoneByTheirUndoRecords()
        {
            // A Rhino curve supplies the reference id. One param holds that curve alone; the other
            // holds a point that refers to the same id and also has a wire.
            var curve = new LineCurve(new Point3d(0, 0, 0), new Point3d(4, 5, 6));
            var id = RhinoDoc.ActiveDoc.Objects.Add(curve);
            var loose = new Param_Geometry();
            loose.SetPersistentData(new GH_Curve(curve) { ReferenceID = id });
            var wired = new Param_Geometry();
            wired.SetPersistentData(new GH_Point(new Point3d(4, 5, 6)) { ReferenceID = id });
            wired.AddSource(new Param_Geometry());
            var doc = HostUi.OnCanvas();
            // With no object list, or an empty one, the call returns null and leaves solutions and
            // events enabled.
            Assert.Null(InternalizeGeo.Internalize(false, null));
            Assert.Null(InternalizeGeo.Internalize(false, new IGH_DocumentObject[0]));
            Assert.True(GH_Document.EnableSolutions && doc.RaiseEvents);
            doc = HostUi.OnCanvas(loose, wired);

            // Only the unwired param is internalized; the wired one keeps its referenced data.
            var result = InternalizeGeo.Internalize(false, null).Value;
            Assert.Equal(new IGH_DocumentObject[] { loose }, result.SuccessfulDocumentObjects);
            Assert.Equal(new[] { id }, result.SuccessfulGeometry);
            Assert.True(((IGH_GeometricGoo)wired.PersistentData.AllData(true).Cast<object>().Single()).IsReferencedGeometry);
            // One undo brings back the referenced curve with its original id and geometry, for
            // example a bounding box max at the endpoint 4,5,6.
            doc.UndoServer.Undo();
            var restored = (GH_Curve)loose.PersistentData.AllData(true).Cast<object>().Single();
            Assert.Equal((id, new Point3d(4, 5, 6)), (restored.ReferenceID, restored.Boundingbox.Max));

            string path;
            (doc, path) = ComponentTests.KeyToFile(new pcAssocToKv().ComponentGuid, new pcExportTXT().ComponentGuid);
            HostUi.Answer(() => Downgrade.DowngradeComponents(doc));
            File.Delete(path);
            doc.UndoServer.Undo();
            Assert.Equal(new[] { typeof(Param_GenericObject), typeof(pcAssocToKv), typeof(pcExportTXT) }, doc.Objects.Select(o => o.GetType()));
            Assert.Equal(ComponentTests.Utf8Key, File.ReadAllBytes(path).Take(5));

            // A param carrying a downgradable component's id makes the swap fail, so the message
            // reports 0 successful and 1 failed and no undo record is left.
            doc = HostUi.OnCanvas(new NotPlainComponent());
            var shown = HostUi.Answer(() => Downgrade.DowngradeComponents(doc));
            Assert.Equal(string.Format(Strings.Downgrade_DowngradeComponents__0__successful___1__failed_, 0, 1), shown.Single());
            Assert.Empty(doc.UndoServer.UndoNames);
        }

        [Fact]
        public void DocLockPausesTheDocumentAndWalkingEntersClusters()
        {
            var innerParam = new Param_Number();
            var (cluster, _) = HostUi.Cluster(innerParam);
            var top = new Param_Number();
            var doc = new GH_Document();
            doc.AddObject(top, false);
            doc.AddObject(cluster, false);

            // With true the lock stops both document events and solutions, and disposing it turns
            // them back on; with false only events are paused.
            using (new GhDocLock(doc, true))
            {
                Assert.False(doc.RaiseEvents || GH_Document.EnableSolutions);
            }
            Assert.True(doc.RaiseEvents && GH_Document.EnableSolutions);
            using (new GhDocLock(doc, false))
                Assert.True(GH_Document.EnableSolutions && !doc.RaiseEvents);

            var visited = new List<IGH_DocumentObject>();
            // WalkThroughDocument visits only top-level objects, while ObjectsRecursive also
            // enters clusters unless the predicate refuses; with c == outer it enters outer but
            // not the nested cluster inside it.
            GhAction.WalkThroughDocument(doc, visited.Add);
            Assert.Equal(new IGH_DocumentObject[] { top, cluster }, visited);
            Assert.Equal(new IGH_DocumentObject[] { top, cluster, innerParam }, doc.ObjectsRecursive());
            Assert.Equal(new IGH_DocumentObject[] { top, cluster }, doc.ObjectsRecursive(c => false));
            var (nested, _) = HostUi.Cluster(new Param_Number());
            var (outer, _) = HostUi.Cluster(nested);
            Assert.Equal(new IGH_DocumentObject[] { outer, nested }, HostUi.OnCanvas(outer).ObjectsRecursive(c => c == outer));
            // Each Param_Number is removed through the document it belongs to, which deletes both
            // the top-level one and the one inside the cluster and leaves only the cluster.
            GhAction.FilterWalkThroughDocument(doc, o => o is Param_Number, o => o.OnPingDocument().RemoveObject(o, false), true);
            Assert.Equal(new IGH_DocumentObject[] { cluster }, doc.ObjectsRecursive());

            // An undo record that holds an UndoBlocker refuses to undo: it shows a message naming
            // the action and leaves the objects as they were.
            doc.UndoUtil.RecordEvent("Blocked", new[] { new UndoBlocker("Merge cluster inputs") });
            var shown = HostUi.Answer(doc.UndoServer.Undo);
            Assert.Contains(string.Format(Strings.UndoBlocker_Message, "Merge cluster inputs"), shown.Single());
            Assert.Equal(new IGH_DocumentObject[] { cluster }, doc.Objects);
        }

        [Fact]
        public void LogWritesEntriesFromTheMinimumLevelToTheTempLog()
        {
            var (enabled, level) = (LogUtility.Enabled, LogUtility.MinimumLogLevel);
            try
            {
                // With Warning as the minimum, information entries are dropped, while warnings and
                // errors are written as "] [Level]: message".
                LogUtility.Enabled = true;
                LogUtility.MinimumLogLevel = LogLevel.Warning;
                // A unique tag finds this run's entries in a log that other tests may also write
                // to.
                var tag = Guid.NewGuid().ToString("N");
                LogUtility.Information("info " + tag);
                LogUtility.Warning("warn " + tag);
                LogUtility.Error("error " + tag);
                // The log sits in the temp path and is named after the current process id.
                Assert.Equal(Path.Combine(PathHelper.GetTempPath(), $"Pancake.{System.Diagnostics.Process.GetCurrentProcess().Id}.log"), LogUtility.GetLogPath());
                // Mono shares no write stream with readers: the log is closed (it reopens on the next entry).
                typeof(LogUtility).GetField("_writer", Private).SetValue(null, null);
                ((FileStream)typeof(LogUtility).GetField("_stream", Private).GetValue(null)).Dispose();
                typeof(LogUtility).GetField("_stream", Private).SetValue(null, null);
                var text = File.ReadAllText(LogUtility.GetLogPath());
                Assert.DoesNotContain("info " + tag, text);
                Assert.Contains("] [Warning]: warn " + tag, text);
                Assert.Contains("] [Error]: error " + tag, text);
                // Enabling the log also stored EnableLog as True in config.
                Assert.Equal("True", Config.Read("EnableLog", ""));
            }
            finally
            {
                (LogUtility.Enabled, LogUtility.MinimumLogLevel) = (enabled, level);
            }
        }

        [Fact]
        public void GroupIsNamedByNicknameNoteSingleOrMostWiredComponent()
        {
            var doc = new GH_Document();
            // Creates a group with blank nickname and description over the given objects, all
            // added to one document so that wires can be drawn between them.
            GH_Group Group(params IGH_DocumentObject[] objects)
            {
                var group = new GH_Group { NickName = "", Description = "" };
                foreach (var obj in objects)
                {
                    doc.AddObject(obj, false);
                    group.AddObject(obj.InstanceGuid);
                }
                doc.AddObject(group, false);
                return group;
            }

            // The checks below show the naming order: a scribble's text, then a nickname over a
            // description, a lone cluster among plain params, the generic "Group" for several
            // unwired clusters, and otherwise the most wired one.
            Assert.Equal("Walls", GroupManager.DescribeGroup(Group(new GH_Scribble { Text = "no" }, new GH_Scribble { Text = "Walls" })));
            var named = Group(new Param_Number());
            named.Description = "Inputs";
            Assert.Equal("Inputs", GroupManager.DescribeGroup(named));
            named.NickName = "Sizes";
            Assert.Equal("Sizes", GroupManager.DescribeGroup(named));
            Assert.Equal("Cluster", GroupManager.DescribeGroup(Group(new GH_Cluster(), new Param_Number(), new Param_Number())));
            Assert.Equal("Group", GroupManager.DescribeGroup(Group(new GH_Cluster(), new GH_Cluster())));

            var (a, b) = (HostUi.Cluster(new GH_ClusterInputHook(), new GH_ClusterOutputHook()).cluster, HostUi.Cluster(new GH_ClusterInputHook(), new GH_ClusterOutputHook()).cluster);
            var hub = Group(a, b);
            // Four sources wired into a's input make it the most connected, so the name is a's
            // followed by ", etc.".
            var sources = Enumerable.Range(0, 4).Select(i => new Param_Number()).ToList();
            foreach (var source in sources)
            {
                doc.AddObject(source, false);
                a.Params.Input[0].AddSource(source);
            }
            Assert.Equal(a.Name + ", etc.", GroupManager.DescribeGroup(hub));
        }

        [Fact]
        public void SmartSenseTellsHowAParamGetsItsValue()
        {
            // The upstream cluster passes its input to its output, and both the downstream cluster
            // and a loose param read from that output.
            var (upstream, downstream) = (HostUi.Cluster(new GH_ClusterInputHook(), new GH_ClusterOutputHook()).cluster, HostUi.Cluster(new GH_ClusterInputHook()).cluster);
            var doc = new GH_Document();
            var floating = new Param_Number();
            var (panel, slider) = (new GH_Panel(), new GH_NumberSlider());
            foreach (var obj in new IGH_DocumentObject[] { floating, panel, slider, upstream, downstream }) doc.AddObject(obj, false);
            ((Param_GenericObject)upstream.Params.Input[0]).SetPersistentData(1.0);
            downstream.Params.Input[0].AddSource(upstream.Params.Output[0]);
            floating.AddSource(upstream.Params.Output[0]);
            doc.NewSolution(true);

            // Results as asserted: the wired loose param counts as not pre-filled, a panel as
            // fixed input and a slider as dynamic input.
            Assert.Equal(SmartSense.PreFillType.NotPreFilled, SmartSense.DetermineParamPreFilled(floating));
            Assert.Equal(SmartSense.PreFillType.ByFixedInput, SmartSense.DetermineParamPreFilled(panel));
            Assert.Equal(SmartSense.PreFillType.ByDynamicInput, SmartSense.DetermineParamPreFilled(slider));
            // The downstream queries list only what is wired directly to the output, in wiring
            // order: the downstream cluster's input first, then the loose param.
            Assert.Equal(new GH_Component[] { downstream }, SmartSense.GetDirectlyAffectedDownstreamComponents(upstream.Params.Output[0]));
            Assert.Equal(new IGH_Param[] { downstream.Params.Input[0], floating }, SmartSense.GetDirectlyAffectedDownstreamParams(upstream.Params.Output[0]));
            // A cluster input holding persistent data counts as fixed, and one fed by a wire as
            // dynamic.
            Assert.Equal(SmartSense.PreFillType.ByFixedInput, SmartSense.DetermineParamPreFilled(upstream.Params.Input[0]));
            Assert.Equal(SmartSense.PreFillType.ByDynamicInput, SmartSense.DetermineParamPreFilled(downstream.Params.Input[0]));
            ((Param_GenericObject)upstream.Params.Input[0]).ClearPersistentData();
            doc.NewSolution(true);
            Assert.Equal(SmartSense.PreFillType.NotPreFilled, SmartSense.DetermineParamPreFilled(upstream.Params.Input[0]));
        }

        [Fact]
        public void PanelFontSizesScaleStepAndReset()
        {
            var panels = new[] { new GH_Panel(), new GH_Panel() };
            var doc = HostUi.OnCanvas(panels);
            // The first panel keeps the default font and the second gets 10 pt, so multiplying by
            // 1.5 gives 12 and 15 and shows that the default is 8 pt.
            panels[1].Properties.Font = GH_FontServer.NewFont(GH_FontServer.Console, 10f);

            DocFormatter.MultiplyPanelSizes(doc, 1.5);
            Assert.Equal(new[] { 12f, 15f }, panels.Select(p => p.Properties.Font.SizeInPoints));
            // Increase and Decrease act on every panel of the active document and move to the next
            // even size: 12 becomes 14 and 15 becomes 16, then back down to 12 and 14.
            DocFormatter.AdjustSize(Presenter.AdjustSizeOperation.Increase);
            Assert.Equal(new[] { 14f, 16f }, panels.Select(p => p.Properties.Font.SizeInPoints));
            DocFormatter.AdjustSize(Presenter.AdjustSizeOperation.Decrease);
            Assert.Equal(new[] { 12f, 14f }, panels.Select(p => p.Properties.Font.SizeInPoints));
            DocFormatter.AdjustSize(Presenter.AdjustSizeOperation.Reset);
            // Reset sets every panel to 8 divided by the system scale, compared to three decimal
            // places.
            var size = (float)(8 / UiHelper.GetSystemScale());
            Assert.All(panels, p => Assert.Equal(size, p.Properties.Font.Size, 3));
        }
    }
}
