using Xunit;

namespace WeldaVex.Tests
{
    [Collection("game")]
    public sealed class ConsoleTests
    {
        readonly Game _g;
        public ConsoleTests(Game g) { _g = g; }

        [Fact]
        public void Help_PrintsThePluginsOwnHelp()
        {
            var o = _g.Type("raven help");
            Assert.Contains("[console] RavenWatch, команди адміна", o);
            Assert.Contains("raven give hugin|munin|stone", o);
        }
    }
}
