/*
 * Drives the plug-in's export and import components through HostFixture.Solve against the one
 * Rhino document shared by the Host collection. Each test then checks the written 3dm file with
 * File3dm.Read, along with the document's object and layer counts. Emit looks up each component by
 * GUID and places it in a fresh Grasshopper document, so a solve has a document to run in. Solve
 * sets persistent data, so values given in one call stay on the component for the next; several
 * tests rely on this and change one input per step. Tests that alter document settings or add
 * objects restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Pancake.Component;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace Pancake.Tests
{
    /// <summary>
    /// Joining the Host collection gives every test class the same HostFixture instance, and xUnit
    /// runs tests of one collection one after another rather than in parallel.
    /// </summary>
    [Collection("Host")]
    public class ExportImportTests
    {
        /// <summary>
        /// Component GUIDs handed to Emit; the overwrite theory runs the same steps against both
        /// export ids.
        /// </summary>
        private const string Export3dmId = "24042ba4-51b9-42d6-a264-2eb6e701c115";
        private const string Export3dmOldId = "04042ba4-51b9-42d6-a264-2eb6e701c115";
        private const string ExportAsId = "22ca115e-7f41-494d-8be6-0499d1b9ffff";
        private const string ImportFromId = "E3949B20-209D-4266-9576-D09C2B3B9CB8";

        /// <summary>
        /// Every test needs the library loaded into the component server, so a failed load fails
        /// each test here at construction.
        /// </summary>
        public ExportImportTests(HostFixture host) => Assert.True(host.Loaded);

        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        /// <summary>
        /// The component gets its own new GH_Document so that OnPingDocument inside Solve finds a
        /// document to solve; nothing else shares it.
        /// </summary>
        internal static IGH_Component Emit(string id)
        {
            var component = (IGH_Component)Instances.ComponentServer.EmitObject(new Guid(id));
            new GH_Document().AddObject(component, false);
            return component;
        }

        /// <summary>
        /// Unwraps Grasshopper goo into its script value so tests compare plain values such as bool
        /// or string; Single throws unless the output holds exactly one item.
        /// </summary>
        internal static object Single(Dictionary<string, List<object>> outputs, string nickname)
            => outputs[nickname].Select(o => o is IGH_Goo goo ? goo.ScriptVariable() : o).Single();

        /// <summary>
        /// Appends the first six hex digits of a new GUID, e.g. "Walls" plus six characters, so
        /// layer names never clash across tests that share the Rhino document.
        /// </summary>
        private static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 6);

        private static object[] TwoGeometries() => new object[] { new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), new Rhino.Geometry.Point(new Point3d(1, 2, 3)) };

        /// <summary>
        /// Resolves only one parent level: a layer under "Exp" gives "Exp::Walls", while deeper
        /// nesting would still show just the immediate parent. With no parent found, the bare name
        /// is returned.
        /// </summary>
        private static string LayerPath(File3dm file, int index)
        {
            var layer = file.AllLayers.FindIndex(index);
            var parent = file.AllLayers.FindId(layer.ParentLayerId);
            return parent == null ? layer.Name : parent.Name + "::" + layer.Name;
        }

        [Fact]
        public void Export3dmWritesGeometryWithAttributesLayersAndSettingsAtChosenVersion()
        {
            // The active document is shared by all tests, so its tolerance and units are saved
            // here and put back in finally.
            var (tolerance, units) = (Doc.ModelAbsoluteTolerance, Doc.ModelUnitSystem);
            Doc.ModelAbsoluteTolerance = 0.025;
            Doc.ModelUnitSystem = UnitSystem.Inches;
            try
            {
                var path = HostFixture.TempFile("dir/export.3dm");
                var walls = Unique("Walls");
                // The two attribute items pair with the two geometries: the first names a nested
                // layer path, and the second is null, so that object takes the component's
                // fallback layer checked below.
                var outputs = HostFixture.Solve(Emit(Export3dmId), ("Geometry", TwoGeometries()),
                    ("Attributes", new object[] { "Exp::" + walls, null }), ("File Location", new object[] { path }),
                    ("Version", new object[] { 5 }), ("Export", new object[] { true }));

                Assert.Equal(true, Single(outputs, "OK"));
                Assert.Equal("", Single(outputs, "L"));
                // The first text line of the 3dm header must end with a tab and the chosen
                // version, 5.
                Assert.EndsWith("\t5", File.ReadLines(path).First());
                var file = File3dm.Read(path);
                Assert.Equal((0.025, UnitSystem.Inches), (file.Settings.ModelAbsoluteTolerance, file.Settings.ModelUnitSystem));
                Assert.Equal(("PancakeGH 3DM Exporter", false), (file.Notes.Notes, file.Notes.IsVisible));
                var objects = file.Objects.ToList();
                Assert.IsType<LineCurve>(objects[0].Geometry);
                Assert.Equal(new Point3d(1, 2, 3), ((Rhino.Geometry.Point)objects[1].Geometry).Location);
                // Expected layers follow object order: the given path for the line, then
                // "PancakeDefault" for the point that had null attributes.
                Assert.Equal(new[] { "Exp::" + walls, "PancakeDefault" }, objects.Select(o => LayerPath(file, o.Attributes.LayerIndex)));
                Assert.NotNull(file.AllLayers.FindName("Default"));
                Assert.All(objects, o => Assert.Equal("*", o.Attributes.GetUserString("_PancakeGenerated")));
            }
            finally
            {
                Doc.ModelAbsoluteTolerance = tolerance;
                Doc.ModelUnitSystem = units;
            }
        }

        [Theory]
        [InlineData(Export3dmId)]
        [InlineData(Export3dmOldId)]
        public void Export3dmRefusesExistingFileUnlessOverwriteAndWritesNothingWhileExportIsFalse(string id)
        {
            var component = Emit(id);
            var path = HostFixture.TempFile("guarded.3dm");
            // Export is not set yet, so the solve must produce no OK item and must not create the
            // file.
            var outputs = HostFixture.Solve(component, ("Geometry", TwoGeometries()), ("File Location", new object[] { path }));
            Assert.Empty(outputs["OK"]);
            Assert.False(File.Exists(path));

            File.WriteAllText(path, "keep");
            // Geometry and path persist from the previous solve; only Export changes. The existing
            // file must survive untouched, with an error reported.
            outputs = HostFixture.Solve(component, ("Export", new object[] { true }));
            Assert.Equal(false, Single(outputs, "OK"));
            Assert.NotEmpty(HostFixture.Messages(component, GH_RuntimeMessageLevel.Error));
            Assert.Equal("keep", File.ReadAllText(path));

            // Adding Overwrite on top of the persisted inputs lets the write replace the file,
            // which must then contain both objects.
            outputs = HostFixture.Solve(component, ("Overwrite", new object[] { true }));
            Assert.Equal(true, Single(outputs, "OK"));
            Assert.Equal(2, File3dm.Read(path).Objects.Count);

            // A version above the running Rhino's must fail; either a warning or an error is
            // accepted.
            outputs = HostFixture.Solve(component, ("Version", new object[] { RhinoApp.ExeVersion + 1 }));
            Assert.Equal(false, Single(outputs, "OK"));
            Assert.NotEmpty(HostFixture.Messages(component, GH_RuntimeMessageLevel.Warning).Concat(HostFixture.Messages(component, GH_RuntimeMessageLevel.Error)));
        }

        [Fact]
        public void Export3dmOldPutsObjectsOnLayerInputWithDocumentLayerSettingsAndKeepsGivenAttributes()
        {
            var path = HostFixture.TempFile("old.3dm");
            var (parent, red) = (Unique("OldExp"), Unique("Red"));
            // Builds parent and child layers in the document, the child red, so the test can check
            // that the exported layer copies the document layer's color.
            Doc.Layers.Add(new Layer { Name = red, Color = Color.Red, ParentLayerId = Doc.Layers[Doc.Layers.Add(new Layer { Name = parent })].Id });
            // One attribute item serves both geometries. Its LayerIndex of 0 must be overridden by
            // the Layer input, while its name is kept.
            var named = new ObjectAttributes { Name = "n1", LayerIndex = 0 };
            var outputs = HostFixture.Solve(Emit(Export3dmOldId), ("Geometry", TwoGeometries()), ("Attributes", new object[] { named }),
                ("Layer", new object[] { parent + "::" + red }), ("File Location", new object[] { path }),
                ("Version", new object[] { 4 }), ("Export", new object[] { true }));

            Assert.Equal(true, Single(outputs, "OK"));
            var file = File3dm.Read(path);
            Assert.Equal(new[] { "n1", "n1" }, file.Objects.Select(o => o.Attributes.Name));
            Assert.All(file.Objects, o => Assert.Equal(parent + "::" + red, LayerPath(file, o.Attributes.LayerIndex)));
            Assert.Equal(Color.Red.ToArgb(), file.AllLayers.FindIndex(file.Objects.First().Attributes.LayerIndex).Color.ToArgb());
            Assert.NotNull(file.AllLayers.FindName("Default"));
        }

        [Fact]
        public void ExportAsBakesSelectsRunsExportCommandAndCleansUp()
        {
            var component = (pcNativeExport)Emit(ExportAsId);
            var path = HostFixture.TempFile("as.3dm");
            var layer = Unique("AsLayer");
            var before = Doc.Objects.Count();
            var layersBefore = Doc.Layers.Count(l => !l.IsDeleted);
            // With RestoreState on, the component is expected to leave no baked objects or new
            // layers behind; the count checks below verify this.
            component.RestoreState = true;
            var outputs = HostFixture.Solve(component, ("Geometry", TwoGeometries()), ("Attributes", new object[] { "ExpAs::" + layer }),
                ("File Location", new object[] { path }), ("Options", new object[] { "Version=6" }), ("Export", new object[] { true }));

            Assert.Equal(true, Single(outputs, "OK"));
            // Expected command: options after the verb, the quoted path, then the terminator.
            Assert.Equal("_-Export Version=6 \"" + path + "\" _EnterEnd", Single(outputs, "Cmd"));
            var file = File3dm.Read(path);
            Assert.Equal(2, file.Objects.Count);
            Assert.Contains(file.AllLayers, l => l.Name == layer);
            Assert.Equal(before, Doc.Objects.Count());
            Assert.Equal(layersBefore, Doc.Layers.Count(l => !l.IsDeleted));

            path = HostFixture.TempFile("as.obj");
            outputs = HostFixture.Solve(component, ("File Location", new object[] { path }), ("Pre-options", new object[] { "Pre" }));
            // Pre-options go before the quoted path, and the Options value persisted from the
            // first solve follows it, leaving two spaces before _EnterEnd.
            Assert.Equal("_-Export Pre \"" + path + "\" Version=6  _EnterEnd", Single(outputs, "Cmd"));
            Assert.True(File.Exists(path));

            path = HostFixture.TempFile("both.3dm");
            // This solve still carries the persisted Pre-options and Options with a .3dm path, and
            // the test expects an error.
            HostFixture.Solve(component, ("File Location", new object[] { path }));
            Assert.NotEmpty(HostFixture.Messages(component, GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void ExportAsReportsFailureWhenCommandLeavesNoFile()
        {
            var component = Emit(ExportAsId);
            var blocker = HostFixture.TempFile("file");
            // Uses an existing plain file as a directory name, so no file can be created beneath
            // it and the export command leaves nothing behind.
            File.WriteAllText(blocker, "");
            var before = Doc.Objects.Count();
            var outputs = HostFixture.Solve(component, ("Geometry", TwoGeometries()),
                ("File Location", new object[] { Path.Combine(blocker, "x.3dm") }), ("Export", new object[] { true }));
            Assert.Equal(false, Single(outputs, "OK"));
            Assert.NotEmpty(HostFixture.Messages(component, GH_RuntimeMessageLevel.Warning));
            // Even on failure, no baked objects may remain in the document.
            Assert.Equal(before, Doc.Objects.Count());
        }

        [Fact]
        public void ExportAsWritesEveryHiddenOrLockedObject()
        {
            var path = HostFixture.TempFile("hidden.3dm");
            var before = Doc.Objects.Count();
            // The two attributes put one object in hidden mode and one in locked mode; both must
            // still reach the file.
            var outputs = HostFixture.Solve(Emit(ExportAsId), ("Geometry", TwoGeometries()),
                ("Attributes", new object[] { new ObjectAttributes { Mode = ObjectMode.Hidden }, new ObjectAttributes { Mode = ObjectMode.Locked } }),
                ("File Location", new object[] { path }), ("Export", new object[] { true }));
            Assert.Equal(true, Single(outputs, "OK"));
            Assert.Equal(2, File3dm.Read(path).Objects.Count);
            Assert.Equal(before, Doc.Objects.Count());
        }

        [Fact]
        public void ImportFromBringsExportedFileIntoDocumentAndOutputsIt()
        {
            var path = HostFixture.TempFile("import.3dm");
            var (a, b) = (Unique("ImpA"), Unique("ImpB"));
            // The two plain strings become the layer names of the two exported objects and are
            // read back through the import.
            HostFixture.Solve(Emit(Export3dmId), ("Geometry", TwoGeometries()), ("Attributes", new object[] { a, b }),
                ("File Location", new object[] { path }), ("Export", new object[] { true }));
            var component = Emit(ImportFromId);
            var before = Doc.Objects.Select(o => o.Id).ToList();
            try
            {
                var outputs = HostFixture.Solve(component, ("File", new object[] { path }), ("Import", new object[] { true }));
                Assert.IsType<LineCurve>(outputs["G"].OfType<IGH_Goo>().First().ScriptVariable());
                Assert.Equal(new[] { a, b }, outputs["L"].Select(o => o.ToString()));
                var ids = outputs["ID"].Select(o => (Guid)((IGH_Goo)o).ScriptVariable()).ToList();
                Assert.Equal(2, outputs["A"].Count);
                // Except keeps the document's enumeration order, so the imported ids must match
                // the new document objects in order as well as in content.
                Assert.Equal(ids, Doc.Objects.Select(o => o.Id).Except(before));

                // The file persists from the previous solve. Filtering on b imports only the
                // object on that layer, which adds one more object, three in total.
                outputs = HostFixture.Solve(component, ("Layer Filter", new object[] { b }));
                Assert.Equal(new[] { b }, outputs["L"].Select(o => o.ToString()));
                Assert.Equal(3, Doc.Objects.Count() - before.Count);

                // A double quote in the file name must make the import fail with an error and add
                // nothing, so the count stays at three.
                var quoted = HostFixture.TempFile("q\"uote.3dm");
                File.Copy(path, quoted);
                outputs = HostFixture.Solve(component, ("File", new object[] { quoted }), ("Layer Filter", new object[0]));
                Assert.Empty(outputs["G"]);
                Assert.NotEmpty(HostFixture.Messages(component, GH_RuntimeMessageLevel.Error));
                Assert.Equal(3, Doc.Objects.Count() - before.Count);
            }
            finally
            {
                // Deletes every object the imports added, whether or not an assertion failed.
                Doc.Objects.Delete(Doc.Objects.Select(o => o.Id).Except(before).ToList(), true);
            }
        }

        [Fact]
        public void GetDocEnvGivesActiveDocumentSettingsAsJsonOrErrorWithoutDocument()
        {
            var component = Emit("CCCD5809-C42A-46D1-878E-5486A270993F");
            var rhino = Doc;
            var units = rhino.ModelUnitSystem;
            rhino.ModelUnitSystem = UnitSystem.Feet;
            try
            {
                var json = (string)Single(HostFixture.Solve(component), "Env");
                Assert.StartsWith("{", json);
                // The JSON must contain the tolerance in round-trip form with the invariant
                // culture, so the number matches exactly.
                Assert.Contains("\"ModelAbsoluteTolerance\":" + rhino.ModelAbsoluteTolerance.ToString("R", System.Globalization.CultureInfo.InvariantCulture), json);
                Assert.Contains("\"ModelAngleToleranceRadians\":", json);
                Assert.Contains("\"ModelUnitSystem\":\"Feet\"", json);
                Assert.Contains("\"IsSet\":true", json);

                // Without an active document, the Env output must be empty and an error raised;
                // finally restores the document.
                RhinoDoc.ActiveDoc = null;
                Assert.Empty(HostFixture.Solve(component, ("Refresh", new object[] { 1 }))["Env"]);
                Assert.NotEmpty(HostFixture.Messages(component, GH_RuntimeMessageLevel.Error));
            }
            finally
            {
                RhinoDoc.ActiveDoc = rhino;
                rhino.ModelUnitSystem = units;
            }
        }
    }
}
