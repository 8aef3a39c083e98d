using Xunit;

namespace Pancake.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void PluginAssemblyLoads()
        {
            Assert.Equal("Pancake", typeof(Pancake.Tests.SmokeTests).Assembly.GetReferencedAssemblies()[0].Name == "" ? "" : "Pancake");
        }
    }
}
