/*
 * Builds small Grasshopper documents from test components and parameters with chosen persistent
 * data, solves them, and checks what the portability checkers report. Single checkers run through
 * Check, which lists one checker's AnalyzeDocument entries. The first test instead opens the
 * report window from the editor menu and reads the entries it shows. A component's id decides
 * which checks pick it up, so the tests pair the Addition, Multiplication and DataOutput ids, or a
 * random id, with the inputs each check looks for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Pancake.Geometry;
using Pancake.GH.Params;
using Pancake.Modules.PortabilityChecker;
using Pancake.UI.EtoForms;
using Rhino.Geometry;
using Xunit;

namespace Pancake.Tests
{
    [Collection("Host")]
    public class PortabilityTests
    {
        /// <summary>
        /// Ids the checks single out. The quantity check reports Addition and Multiplication
        /// components that have quantity inputs. The referenced-geometry check files DataOutput
        /// inputs under their own section.
        /// </summary>
        private static readonly Guid Addition = new Guid("a0d62394-a118-422d-abb3-6af115c75b25");
        private static readonly Guid Multiplication = new Guid("e44c1bd7-72cc-4697-80c9-02787baf7bb4");
        private static readonly Guid DataOutput = new Guid("dcd23728-8e0e-4241-94b3-7cc3985031dd");

        /// <summary>
        /// Asking for the fixture makes xUnit create the shared host before these tests run;
        /// nothing else is taken from it.
        /// </summary>
        public PortabilityTests(HostFixture host)
        {
        }

        /// <summary>A component that stands for any host component: its id and inputs are given.</summary>
        private sealed class Component : GH_Component
        {
            private readonly Guid _id;

            public Component(Guid id, params IGH_Param[] inputs) : base("Checked", "Chk", "", "Test", "Test")
            {
                _id = id;
                // Inputs keep the order given, and checkers number them in that order, counting
                // from 1.
                foreach (var input in inputs) Params.RegisterInputParam(input);
            }

            public override Guid ComponentGuid => _id;
            /// <summary>
            /// Left empty because inputs come from the constructor and there are no outputs.
            /// SolveInstance does nothing, so a solution only collects each input's data.
            /// </summary>
            protected override void RegisterInputParams(GH_InputParamManager pManager) { }
            protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
            protected override void SolveInstance(IGH_DataAccess DA) { }
        }

        /// <summary>
        /// Each helper makes an unwired parameter of one type with the given items as persistent
        /// data. With no items it stays empty until a wire is added.
        /// </summary>
        private static IGH_Param Generic(string nickName, params object[] data)
        {
            var param = new Param_GenericObject { NickName = nickName };
            param.SetPersistentData(data);
            return param;
        }

        private static IGH_Param Geometry(string nickName, params object[] data)
        {
            var param = new Param_Geometry { NickName = nickName };
            param.SetPersistentData(data);
            return param;
        }

        private static IGH_Param Extrusion(string nickName, params object[] data)
        {
            var param = new ParamExtrusion { NickName = nickName };
            param.SetPersistentData(data);
            return param;
        }

        /// <summary>
        /// Internalized sets no ReferenceID, while ReferencedExtrusion and Referenced set a fresh
        /// random one. Only that separates referenced data from internalized data here.
        /// </summary>
        private static ExtrusionGoo Internalized() => new ExtrusionGoo(Rhino.Geometry.Extrusion.Create(new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)), 2, false));
        private static ExtrusionGoo ReferencedExtrusion() => new ExtrusionGoo(Rhino.Geometry.Extrusion.Create(new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)), 2, false)) { ReferenceID = Guid.NewGuid() };
        private static GH_Point Referenced() => new GH_Point(new Point3d(1, 2, 3)) { ReferenceID = Guid.NewGuid() };

        /// <summary>
        /// NewSolution(true) expires and solves every added object at once, so each parameter holds
        /// its collected data before a checker reads the document.
        /// </summary>
        private static GH_Document Solved(params IGH_DocumentObject[] objects)
        {
            var doc = new GH_Document();
            foreach (var obj in objects) doc.AddObject(obj, false);
            doc.NewSolution(true);
            return doc;
        }

        /// <summary>
        /// The entries are copied into a list so a test can count and search them more than once.
        /// </summary>
        private static List<ResultEntry> Check<TChecker>(GH_Document doc) where TChecker : Base, new()
            => new TChecker().AnalyzeDocument(doc).ToList();

        /// <summary>
        /// Puts one object for each checker into the active document, opens the report through its
        /// menu item and expects every finding in the form's grid.
        /// </summary>
        [Fact]
        public void PortabilityReportListsWhatTheCheckersFindInTheActiveDocument()
        {
            var internalized = Extrusion("E", Internalized());
            var quantity = new Component(Addition, Generic("A", new GhQuantity(2)), Generic("B", new GH_Number(1)));
            var referenced = new Component(Guid.NewGuid(), Geometry("G", Referenced()));
            var pancake = Instances.ComponentServer.EmitObject("Get Document Environment");
            var doc = Solved(internalized, quantity, referenced, pancake);

            List<FormPortabilityReport> windows = null;
            // The report reads the active document, so the click runs inside WithActiveDocument.
            // It also runs under the test Eto platform, which records the windows it shows.
            Ui.WithActiveDocument(doc, () =>
                windows = EtoTestPlatform.WindowsShownBy<FormPortabilityReport>(() => Ui.Click(Strings.CoreMenu_AddMenuFeatures_CheckPortabilityOfThisDocument)));
            var form = Assert.Single(windows);
            try
            {
                var results = form.Results;
                // The grid's DataStore must be the very list the form exposes as Results.
                Assert.Same(results, Ui.Field<Eto.Forms.GridView<ResultEntry>>(form, "_grid").DataStore);
                Assert.Contains(results, r => r.Object == internalized && r.Section == new InternalizedGeometryLocator().GetSectionName());
                Assert.Contains(results, r => r.Object == quantity && r.Section == Strings.QuantityIssues);
                Assert.Contains(results, r => r.Object == referenced && r.Section == Strings.UsesReferencedGeometry);
                Assert.Contains(results, r => r.Object == pancake && r.Section == Strings._3rdPartyComponents);
                Assert.Contains(results, r => r.Section == Strings.ReferencedFiles && r.Name == "Pancake.dll");
                // The plug-in component is reported once, with its ObjectId equal to its
                // InstanceGuid.
                Assert.Equal(new[] { pancake.InstanceGuid }, results.Where(r => r.Object == pancake).Select(r => r.ObjectId));
            }
            finally
            {
                // The test platform closes no window by itself, so Closed is raised here even when
                // an assertion fails.
                EtoTestPlatform.RaiseClosed(form);
            }
        }

        [Fact]
        public void InternalizedGeometryIsLocatedInUnwiredGeometryInputs()
        {
            // source holds internalized data itself. wired only gets data through its wire, so it
            // has none of its own to report.
            var source = Extrusion("S", Internalized());
            var wired = Extrusion("W");
            wired.AddSource(source);
            // component's inputs are 1 and 3 internalized, 2 referenced, 4 wired and 5 a plain
            // number. clean and referencedParam hold only referenced or wired data.
            var component = new Component(Guid.NewGuid(), Extrusion("A", Internalized()), Extrusion("B", ReferencedExtrusion()),
                Extrusion("C", Internalized()), wired, Generic("D", new GH_Number(1)));
            var clean = new Component(Guid.NewGuid(), Extrusion("R", ReferencedExtrusion()), wired);
            var referencedParam = Extrusion("P", ReferencedExtrusion());
            var results = Check<InternalizedGeometryLocator>(Solved(source, component, clean, referencedParam));

            Assert.Equal(2, results.Count);
            // Positions count from 1 and are joined by a comma and space, as in Input 1, 3.
            Assert.Equal("Input 1, 3", results.Single(r => r.Object == component).Description);
            Assert.Equal(source.Name, results.Single(r => r.Object == source).Name);
        }

        [Fact]
        public void QuantityOperatorsAreFlaggedOncePerComponent()
        {
            // twice has two quantity inputs yet gets one entry. numbers has no quantities, and
            // otherComponent's id is not singled out, so neither is reported.
            var twice = new Component(Multiplication, Generic("A", new GhQuantity(2)), Generic("B", new GhQuantity(3)));
            var numbers = new Component(Addition, Generic("A", new GH_Number(2)), Generic("B", new GH_Number(3)));
            var otherComponent = new Component(Guid.NewGuid(), Generic("A", new GhQuantity(2)));
            var results = Check<QuantityOpCheck>(Solved(twice, numbers, otherComponent));

            var entry = Assert.Single(results);
            Assert.Same(twice, entry.Object);
            Assert.Equal(Strings.FollowingQuantityInvolvedOperatorsWillOnlyWorkOnRhino6, entry.Description);
        }

        [Fact]
        public void ReferencedGeometryInUnwiredInputsIsFlagged()
        {
            // Expected entries are source, twice (once for two referenced inputs) and output.
            // floatingWired and wired get referenced data only through wires.
            var source = Geometry("S", Referenced());
            var wired = Geometry("W");
            wired.AddSource(source);
            var floatingWired = Geometry("F");
            floatingWired.AddSource(source);
            var twice = new Component(Guid.NewGuid(), Geometry("A", Referenced()), Geometry("B", Referenced()));
            var onlyWired = new Component(Guid.NewGuid(), wired, Geometry("I", new GH_Point(new Point3d(1, 1, 1))));
            var output = new Component(DataOutput, Geometry("X", new GH_Point(new Point3d(1, 1, 1))), Geometry("Y", Referenced()));
            var results = Check<ReferencedGeometryChecker>(Solved(source, floatingWired, twice, onlyWired, output));

            Assert.Equal(3, results.Count);
            Assert.Equal(Strings.UsesReferencedGeometry, results.Single(r => r.Object == source).Section);
            Assert.Equal(Strings.UsesReferencedGeometry, results.Single(r => r.Object == twice).Section);
            var dataOutput = results.Single(r => r.Object == output);
            // A DataOutput input with referenced data goes to its own section, named by the
            // input's nickname.
            Assert.Equal((Strings.ReferencedGeometryInDataOutput, "Y"), (dataOutput.Section, dataOutput.Name));
        }

        [Fact]
        public void ThirdPartyLibrariesAndTheirFilesAreListed()
        {
            var first = Instances.ComponentServer.EmitObject("Get Document Environment");
            var second = Instances.ComponentServer.EmitObject("Get Document Environment");
            // The panel and the random-id component give no component entries, so only the two
            // plug-in components appear, in document order.
            var results = Check<ThirdPartyLibrary>(Solved(first, second, new GH_Panel(), new Component(Guid.NewGuid())));

            var components = results.Where(r => r.Section == Strings._3rdPartyComponents).ToList();
            Assert.Equal(new[] { first, second }, components.Select(r => r.Object));
            Assert.All(components, r => Assert.Equal(Strings.FromThirdParty + "Pancake", r.Description));
            // Two components of one library still give a single library entry.
            var library = Assert.Single(results, r => r.Section == Strings._3rdPartyLibraries);
            Assert.Equal(("Pancake", new PancakeInfo().Description), (library.Name, library.Description));
            var files = results.Where(r => r.Section == Strings.ReferencedFiles).Select(r => r.FilePath).ToList();
            // Files are full paths in the test output folder, and each path is listed once.
            Assert.Contains(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pancake.dll"), files);
            Assert.Contains(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Eto.dll"), files);
            Assert.Equal(files.Count, files.Distinct().Count());
        }
    }
}
