using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Xunit;

namespace Pancake.Tests
{
    /// <summary>
    /// Loads the plug-in once, the way the host does: an active Rhino document, the library through the
    /// component server, then the editor window with its canvas (CanvasCreated runs the plug-in's start-up).
    /// Settings go to a folder of the test run's own.
    /// </summary>
    public sealed class HostFixture
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "pancake-tests-" + Guid.NewGuid().ToString("N"));

        public HostFixture()
        {
            Environment.SetEnvironmentVariable("PANCAKE_SETTINGS_DIR", Path.Combine(Root, "settings"));
            Environment.SetEnvironmentVariable("GRASSHOPPER_SETTINGS_ROOT", Path.Combine(Root, "grasshopper"));
            Directory.CreateDirectory(Root);

            RhinoDoc.Create(null);
            Loaded = Instances.ComponentServer.LoadLibrary(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pancake.dll"));
            Instances.CreateDocumentEditor();
            Instances.ActiveCanvas.Document = Instances.DocumentServer.AddNewDocument();
        }

        public bool Loaded { get; }

        public static string TempFile(string name) => Path.Combine(Root, Guid.NewGuid().ToString("N") + "-" + name);

        /// <summary>Places a component of the plug-in (by name or nickname) in a new document.</summary>
        public static IGH_Component Place(string name)
        {
            var component = (IGH_Component) Instances.ComponentServer.EmitObject(name);
            var doc = new GH_Document();
            doc.AddObject(component, false);
            return component;
        }

        /// <summary>Gives each named input its values, solves the component's document, returns the outputs by nickname.</summary>
        public static Dictionary<string, List<object>> Solve(IGH_Component component, params (string input, object[] values)[] inputs)
        {
            foreach (var (input, values) in inputs)
            {
                var param = component.Params.Input.First(p => p.Name == input || p.NickName == input);
                param.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) }).Invoke(param, new object[] { values });
            }

            component.OnPingDocument().NewSolution(true);
            return component.Params.Output.ToDictionary(p => p.NickName, p => p.VolatileData.AllData(true).Cast<object>().ToList());
        }

        public static IList<string> Messages(IGH_Component component, GH_RuntimeMessageLevel level) => component.RuntimeMessages(level);
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
