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

        [Fact]
        public void Cells_SetsTheShoulderCellsOfTheOtherUi()
        {
            var o = _g.Type("raven cells 20 99 5");
            Assert.Contains("розмір 20, назовні 30, вниз 5", o);
            Assert.Equal(20f, WeldaVex.TalmeVikShoulders.Size);
        }
    }
}
