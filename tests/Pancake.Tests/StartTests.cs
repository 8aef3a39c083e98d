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
    }
}
