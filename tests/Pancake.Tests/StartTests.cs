/*
 * Checks plug-in start-up in two ways. Inside the shared host, it checks that loading finished,
 * start-up events ran, a component is found by name and a menu was added. In a separate process,
 * it runs the example host under Mono with a component name and reads its output.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Grasshopper;
using Xunit;

namespace Pancake.Tests
{
    [Collection("Host")]
    public class StartTests
    {
        private readonly HostFixture _host;

        public StartTests(HostFixture host) => _host = host;

        [Fact]
        public void PluginLoadsAndRegistersItsObjectsAndMenu()
        {
            Assert.True(_host.Loaded);
            Assert.True(PancakePriority.StartupEventsProcessed);
            Assert.True(PancakePriority.LoadTime >= 0);
            Assert.NotNull(Instances.ComponentServer.FindObjectType("Get Document Environment"));
            var menu = Instances.DocumentEditor.MainMenuStrip.Items.Cast<System.Windows.Forms.ToolStripItem>();
            Assert.Contains(menu, i => i.Text.StartsWith("Pancake"));
        }

        [Fact]
        public void ExampleHostLoadsThePluginAndRunsAComponent()
        {
            // Goes four folders up from the test output to reach the example host's Debug build.
            var host = Path.GetFullPath(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory,
                "../../../../example/PancakeHost/bin/Debug/PancakeHost.exe"));
            // UseShellExecute must be off for the output and error streams to be redirected.
            var start = new ProcessStartInfo("mono", $"\"{host}\" \"Get Document Environment\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                // Mono's X11 back end now and then warns of the display's locale modifiers; that is not the plug-in's.
                var errors = process.StandardError.ReadToEnd().Replace("Could not set X locale modifiers\n", "");
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                // Success means exit code 0, no other error text, and JSON-style keys for the
                // document's tolerance and unit system.
                Assert.Equal("", errors);
                Assert.Contains("\"ModelAbsoluteTolerance\":", output);
                Assert.Contains("\"ModelUnitSystem\":", output);
            }
        }
    }
}
