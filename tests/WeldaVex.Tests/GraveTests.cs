using Xunit;

namespace WeldaVex.Tests
{
    [Collection("game")]
    public sealed class GraveTests
    {
        readonly Game _g;
        public GraveTests(Game g) { _g = g; }

        [Fact]
        public void Death_TrustedRavenStaysOnTheShoulderOfTheRespawnedPlayer()
        {
            _g.Type("raven give hugin", "/use RavenWatch_Hugin", "/wait 3", "raven trust hugin 3");
            var dead = Player.m_localPlayer;
            var o = _g.Type("/die", "/wait 2", "raven info", "raven give munin");
            Assert.True(dead.IsDead());
            Assert.NotSame(dead, Player.m_localPlayer);
            Assert.False(Player.m_localPlayer.IsDead());
            Assert.Contains("[console] Хугін: благо", o);
            Assert.DoesNotContain("На тобі немає воронів", o);
            Assert.Contains("[console] Видано: Ворон Мунін", o);
        }
    }
}
