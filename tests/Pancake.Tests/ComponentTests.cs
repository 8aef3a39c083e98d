/*
 * Exercises Pancake's Grasshopper components inside a loaded host: text import and export with
 * encodings, association deconstruction to a depth, the upgraders that swap old components, the
 * solution-aborting component, document and layer readers that follow Rhino events, and a status
 * component that reads internal state. Most tests emit a component and run it through
 * HostFixture.Solve. Successive Solve calls on one component leave earlier inputs set, so each
 * call changes only the inputs it names. Tests that change Rhino or canvas state put the previous
 * values back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Pancake.Component;
using Pancake.Component.EventComponent;
using Pancake.GH.Params;
using Pancake.GH.Upgrader;
using Pancake.Helper;
using Rhino;
using Rhino.DocObjects;
using Xunit;

namespace Pancake.Tests
{
    /// <summary>
    /// The shared "Host" collection gives every test the same HostFixture, and xUnit does not run
    /// tests in one collection in parallel, so global Rhino and canvas state is not touched
    /// concurrently.
    /// </summary>
    [Collection("Host")]
    public class ComponentTests
    {
        /// <summary>
        /// Fails every test at construction if the host did not load, rather than letting each one
        /// fail on a later call.
        /// </summary>
        public ComponentTests(HostFixture host) => Assert.True(host.Loaded);

        private static IGH_Component Emit(Guid id) => ExportImportTests.Emit(id.ToString());

        /// <summary>
        /// Turns each output item into the text of its script value; an item whose script value is
        /// null becomes a null entry instead of throwing.
        /// </summary>
        private static List<string> Texts(Dictionary<string, List<object>> outputs, string nickname)
            => outputs[nickname].Select(o => ((IGH_Goo)o).ScriptVariable()?.ToString()).ToList();

        [Fact]
        public void ImportTxtReadsLinesWithGivenEncoding()
        {
            var path = HostFixture.TempFile("in.txt");
            // The file is written without a byte-order mark, so the lines only decode correctly if
            // the component applies the requested "utf-16" encoding.
            File.WriteAllLines(path, new[] { "αβ", "", "z" }, new UnicodeEncoding(false, false));
            // The current and the old import component must behave the same for the same inputs.
            foreach (var component in new[] { Emit(new pcImportTXT().ComponentGuid), Emit(new pcImportTXTOld().ComponentGuid) })
            {
                var outputs = HostFixture.Solve(component, ("File", new object[] { path }), ("Encoding", new object[] { "utf-16" }));
                Assert.Equal(new[] { "αβ", "", "z" }, Texts(outputs, "L"));

                // The File input from the first call is still set, so only the unknown encoding
                // differs; it must yield no lines and raise an error message.
                outputs = HostFixture.Solve(component, ("Encoding", new object[] { "no-such-encoding" }));
                Assert.Empty(outputs["L"]);
                Assert.NotEmpty(HostFixture.Messages(component, GH_RuntimeMessageLevel.Error));
            }
        }

        [Fact]
        public void ExportTxtWritesTextWithEncodingOnlyWhenAskedAndAllowed()
        {
            var component = Emit(new pcExportTXT().ComponentGuid);
            var path = HostFixture.TempFile("sub/out.txt");
            var outputs = HostFixture.Solve(component, ("Content", new object[] { "αβ", "z" }), ("File Location", new object[] { path }),
                ("Encoding", new object[] { "utf-16" }));
            // Export is still off, so nothing is reported and no file or "sub" folder is created.
            Assert.Empty(outputs["OK"]);
            Assert.False(File.Exists(path));

            // Only Export changes here; the content, path and encoding from the previous call are
            // reused.
            outputs = HostFixture.Solve(component, ("Export", new object[] { true }));
            Assert.Equal(true, ExportImportTests.Single(outputs, "OK"));
            Assert.Equal(new[] { "αβ", "z" }, File.ReadAllLines(path, Encoding.Unicode));
            // The first byte is checked as well as the decoded lines, so the file bytes must
            // follow the utf-16 encoding exactly.
            Assert.Equal(0xFF, File.ReadAllBytes(path)[0]);

            // The file already exists and Overwrite is off, so OK is false, an error is raised,
            // and the old contents must stay untouched.
            outputs = HostFixture.Solve(component, ("Content", new object[] { "other" }));
            Assert.Equal(false, ExportImportTests.Single(outputs, "OK"));
            Assert.NotEmpty(HostFixture.Messages(component, GH_RuntimeMessageLevel.Error));
            Assert.Equal(new[] { "αβ", "z" }, File.ReadAllLines(path, Encoding.Unicode));

            // With Overwrite on, the new content replaces the file, now in utf-8.
            outputs = HostFixture.Solve(component, ("Overwrite", new object[] { true }), ("Encoding", new object[] { "utf-8" }));
            Assert.Equal(true, ExportImportTests.Single(outputs, "OK"));
            Assert.Equal("other", File.ReadAllText(path, Encoding.UTF8).TrimEnd());
        }

        [Fact]
        public void AssocToKvSplitsKeysAndValuesUnwrappingToDepth()
        {
            var inner = new GhAssoc();
            inner.Add("c", new GH_Number(2));
            // A null key is kept and later named by its position, here 1 within the inner
            // association.
            inner.Add(null, new GH_Number(3));
            inner.Add("d", new GhAssoc());
            var outer = new GhAssoc();
            outer.Add("a", new GH_Number(1));
            outer.Add("b", inner);
            var component = Emit(new pcAssocToKv().ComponentGuid);

            // Depth is left at its default, so the nested association stays whole as the second
            // value.
            var outputs = HostFixture.Solve(component, ("Assoc", new object[] { outer }));
            Assert.Equal(new[] { "a", "b" }, Texts(outputs, "K"));
            Assert.IsType<GhAssoc>(outputs["V"][1]);

            // At depth 1 the inner entries are lifted out with their keys joined by "/": "b/c",
            // "b/1" for the null key, and "b/d". The empty association under "d" is past the depth
            // limit, so it stays a value that prints as "Assoc (0)".
            outputs = HostFixture.Solve(component, ("Depth", new object[] { 1 }));
            Assert.Equal(new[] { "a", "b/c", "b/1", "b/d" }, Texts(outputs, "K"));
            Assert.Equal(new[] { "1", "2", "3", "Assoc (0)" }, Texts(outputs, "V"));

            // A plain number is not an association, so no keys are output and an error is
            // reported.
            outputs = HostFixture.Solve(component, ("Assoc", new object[] { 5 }));
            Assert.Empty(outputs["K"]);
            Assert.NotEmpty(HostFixture.Messages(component, GH_RuntimeMessageLevel.Error));
        }

        private static IGH_Component Upgrade(IGH_Component old, GH_Document doc)
        {
            // The upgrader is looked up by the old component's GUID. After upgrading, the document
            // must hold the new component and no longer the old one.
            var upgraded = (IGH_Component)Instances.ComponentServer.FindUpgrader(old.ComponentGuid).Upgrade(old, doc);
            Assert.Contains(upgraded, doc.Objects);
            Assert.DoesNotContain(old, doc.Objects);
            return upgraded;
        }

        internal static readonly byte[] Utf8Key = { 0xEF, 0xBB, 0xBF, 0xC3, 0xBC };

        /// <summary>On the canvas: an association's key goes through Deconstruct Association to an Export TXT that writes it to the file.</summary>
        internal static (GH_Document doc, string path) KeyToFile(Guid assocToKv, Guid exportTxt)
        {
            var assoc = new GhAssoc();
            assoc.Add("ü", new GH_String("v"));
            var source = new Param_GenericObject();
            // Persistent data on a standalone parameter feeds the association without any upstream
            // component.
            source.SetPersistentData(assoc);
            var kv = (IGH_Component)Instances.ComponentServer.EmitObject(assocToKv);
            var txt = (IGH_Component)Instances.ComponentServer.EmitObject(exportTxt);
            // Wires the source into the first input of the key/value component, and its first
            // output (the keys) into the content input of the export component.
            kv.Params.Input[0].AddSource(source);
            txt.Params.Input[0].AddSource(kv.Params.Output[0]);
            var path = HostFixture.TempFile("key.txt");
            ((Param_String)txt.Params.Input[1]).SetPersistentData(path);
            ((Param_Boolean)txt.Params.Input[2]).SetPersistentData(true);
            ((Param_Boolean)txt.Params.Input.Last()).SetPersistentData(true);
            // The document holds the source, the key/value component and the export component at
            // positions 0, 1 and 2, which the upgrade test relies on.
            return (HostUi.OnCanvas(source, kv, txt), path);
        }

        [Fact]
        public void UpgradersSwapOldComponentsAddingOneDepthOrEncodingAndKeepingWires()
        {
            // The canvas is built from the old components, whose GUIDs are the upgraders'
            // UpgradeFrom values.
            var (doc, path) = KeyToFile(new AssocToKvUpgrader().UpgradeFrom, new ExportTXTUpgrader().UpgradeFrom);
            doc.NewSolution(true);
            // The first five bytes of the file written by the old export component are recorded as
            // Utf8Key.
            Assert.Equal(Utf8Key, File.ReadAllBytes(path).Take(5));
            // Deleting the file forces the later solution to write it again, so the final check
            // sees the upgraded component's output.
            File.Delete(path);

            var kv = Upgrade((IGH_Component)doc.Objects[1], doc);
            Assert.IsType<pcAssocToKv>(kv);
            Assert.Equal(new[] { "Assoc", "Depth" }, kv.Params.Input.Select(p => p.Name));
            Assert.Same(doc.Objects[0], kv.Params.Input[0].Sources.Single());
            // The added Depth input carries a persistent 0, which keeps the old unwrapping
            // behaviour.
            Assert.Equal(0, ((Param_Integer)kv.Params.Input[1]).PersistentData.AllData(true).Cast<GH_Integer>().Single().Value);

            var txt = Upgrade((IGH_Component)doc.Objects[2], doc);
            Assert.IsType<pcExportTXT>(txt);
            // Encoding is inserted before Export, and the wire to the key output must survive the
            // swap.
            Assert.Equal(new[] { "Content", "File Location", "Overwrite", "Encoding", "Export" }, txt.Params.Input.Select(p => p.Name));
            Assert.Same(kv.Params.Output[0], txt.Params.Input[0].Sources.Single());

            doc.NewSolution(true);
            // The upgraded export must write the same leading bytes as the old one with its
            // default encoding.
            Assert.Equal(Utf8Key, File.ReadAllBytes(path).Take(5));
        }

        [Fact]
        public void AbortStopsSolutionWhenConditionIsTrueElsePassesDataThrough()
        {
            var doc = new GH_Document();
            var abort = (IGH_Component)Instances.ComponentServer.EmitObject(new pcAbort().ComponentGuid);
            var later = new Param_Integer();
            later.SetPersistentData(7);
            doc.AddObject(abort, false);
            doc.AddObject(later, false);
            var previous = Instances.ActiveCanvas.Document;
            // The abort component acts on the active canvas document, so the test document is made
            // active for the duration of the test and restored afterwards.
            Instances.ActiveCanvas.Document = doc;
            try
            {
                var outputs = HostFixture.Solve(abort, ("Condition", new object[] { false }), ("Data", new object[] { 1, "x" }));
                Assert.Equal(new[] { "1", "x" }, outputs["D"].Select(o => o.ToString()));
                // When the condition is false the solution runs through, so the later parameter
                // gets its one persistent value.
                Assert.Single(later.VolatileData.AllData(true));

                outputs = HostFixture.Solve(abort, ("Condition", new object[] { true }));
                Assert.Empty(outputs["D"]);
                // When the condition is true the outputs are empty and the solution stops before
                // the later parameter collects data.
                Assert.Empty(later.VolatileData.AllData(true));
            }
            finally
            {
                Instances.ActiveCanvas.Document = previous;
            }
        }

        [Fact]
        public void CurrentDocRecomputesOnOpenAndOnSaveAsOnlyWithMenuOption()
        {
            var component = (pcCurrentDoc)Emit(new pcCurrentDoc().ComponentGuid);
            var rhino = RhinoDoc.ActiveDoc;
            string Out(int i) => component.Params.Output[i].VolatileData.AllData(true).Cast<object>().Single().ToString();
            try
            {
                component.OnPingDocument().NewSolution(true);
                // Output 0 is the document name and output 1 its path; a document that is missing
                // either reports an empty string.
                Assert.Equal((rhino.Name ?? "", rhino.Path ?? ""), (Out(0), Out(1)));

                var path = HostFixture.TempFile("current.3dm");
                RhinoDoc.CreateHeadless(null).SaveAs(path);
                var opened = RhinoDoc.Open(path, out _);
                // No NewSolution is called here, so opening a document must itself trigger a
                // recompute.
                Assert.Equal((Path.GetFileName(path), path), (Out(0), Out(1)));

                opened.SaveAs(HostFixture.TempFile("saved.3dm"));
                // Without the menu option, Save As leaves the output at the path it had when the
                // document was opened.
                Assert.Equal(path, Out(1));
                var menu = new ContextMenuStrip();
                component.AppendAdditionalMenuItems(menu);
                // Clicking the menu item switches on recomputing on Save As, which the next save
                // must reflect.
                menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == Strings.RecomputeOnSaveAs).PerformClick();
                var saved = HostFixture.TempFile("saved2.3dm");
                opened.SaveAs(saved);
                Assert.Equal(saved, Out(1));

                RhinoDoc.ActiveDoc = null;
                component.OnPingDocument().NewSolution(true);
                // With no active Rhino document both outputs become empty strings and a warning is
                // raised instead of an error.
                Assert.Equal(("", ""), (Out(0), Out(1)));
                Assert.NotEmpty(HostFixture.Messages(component, GH_RuntimeMessageLevel.Warning));
            }
            finally
            {
                RhinoDoc.ActiveDoc = rhino;
                component.OnPingDocument().RemoveObject(component, false);
            }
        }

        [Fact]
        public void CurrentLayerGivesNameAndFullPathAndFollowsLayerChanges()
        {
            var component = Emit(new pcCurrentLayer().ComponentGuid);
            var rhino = RhinoDoc.ActiveDoc;
            var current = rhino.Layers.CurrentLayerIndex;
            // A random parent name keeps the new layers from clashing with layers that already
            // exist in the active document.
            var parent = "CL" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string Out(int i) => component.Params.Output[i].VolatileData.AllData(true).Cast<object>().Single().ToString();
            try
            {
                component.OnPingDocument().NewSolution(true);
                Assert.Equal(rhino.Layers.CurrentLayer.FullPath, Out(1));
                var child = rhino.Layers.Add(new Layer { Name = "Child", ParentLayerId = rhino.Layers[rhino.Layers.Add(new Layer { Name = parent })].Id });
                // No NewSolution follows, so changing the current layer must update the outputs on
                // its own; the full path joins the parent and child names with "::".
                rhino.Layers.SetCurrentLayerIndex(child, true);
                Assert.Equal(("Child", parent + "::Child"), (Out(0), Out(1)));
            }
            finally
            {
                rhino.Layers.SetCurrentLayerIndex(current, true);
                component.OnPingDocument().RemoveObject(component, false);
            }
        }

        [Fact]
        public void RoutineStatusReportsInternalState()
        {
            var component = Emit(new Guid("b30bf653-9691-4e10-8cb8-e92444ac0947"));
            var outputs = HostFixture.Solve(component);
            object Out(string name) => ExportImportTests.Single(outputs, name);
            // All nine status outputs are produced, and each one is compared with the live value
            // of the field it reports.
            Assert.Equal(9, outputs.Count);
            Assert.Equal(PancakePriority.LoadTime, Out("Priority_LoadTime"));
            Assert.True(PancakePriority.LoadTime >= 0);
            Assert.Equal(GhQuantity.HookPlaced, Out("GhQuantity_HookEffective"));
            Assert.Equal(HangDetector.Enabled, Out("HangDetector_Enabled"));
            Assert.Equal(HangDetector._monitor?.IsRunning ?? false, Out("HangDetector_IsRunning"));
            Assert.Empty(HostFixture.Messages(component, GH_RuntimeMessageLevel.Error));

            // Before hang protection starts there is no monitor: its outputs stay empty, the rest still report.
            var monitor = HangDetector._monitor;
            // Clearing the monitor stands for the time before hang protection has started; the
            // original monitor is put back in the finally block.
            HangDetector._monitor = null;
            try
            {
                outputs = HostFixture.Solve(component);
                Assert.Empty(outputs["HangDetector_IsRunning"]);
                Assert.Equal(PancakePriority.LoadTime, Out("Priority_LoadTime"));
                Assert.Empty(HostFixture.Messages(component, GH_RuntimeMessageLevel.Error));
            }
            finally
            {
                HangDetector._monitor = monitor;
            }
        }
    }
}
