/*
 * Checks the Guide raven's first talk after its quiet time and the corner lines that report a
 * raven's gains, driving the shared game host by console commands. Data reads the local player's
 * custom data and returns "" when the key is absent.
 */
using Xunit;

namespace WeldaVex.Tests
{
    // The Guide raven and the gain notes in the top-left corner, run through the host.
    [Collection("game")]
    public sealed class GuideTests
    {
        readonly Game _g;
        public GuideTests(Game g) { _g = g; }

        static string Data(string key) => Player.m_localPlayer.m_customData.TryGetValue(key, out var v) ? v : "";

        [Fact]
        public void RavenGuide_GuideComesAfterTheQuietTime_AndIsToldOnce()
        {
            float quiet = Guide.QuietSeconds;
            // QuietSeconds is static and shared by every test, so the old value is saved and put
            // back in finally.
            Guide.QuietSeconds = 120f;   // the quiet time, shortened from its half hour
            try
            {
                // 120 seconds of waiting reach the shortened quiet time; the further 30 give the
                // guide room to speak.
                var o = _g.Type("raven give hugin", "/use RavenWatch_Hugin", "/wait 2", "raven guide", "/wait 120", "/wait 30");
                Assert.Contains("Провідник розповість усе знову", o);
                Assert.Contains("[screen] text: <b><color=#FFB84D>Провідник</color>", o);
                Assert.NotEqual("", Data("RavenWatch_guideDone"));
                // Another minute with no guide card shows the talk is given only once.
                Assert.DoesNotContain("Провідник</color>", _g.Type("/wait 60"));
            }
            finally { Guide.QuietSeconds = quiet; }
        }

        [Fact]
        public void Deed_ShowsOneGainLineInTheCorner()
        {
            // Power is set to 0 so the gain counted below starts from nothing.
            _g.Type("raven give munin", "/use RavenWatch_Munin", "/wait 2", "raven trust munin 1", "raven power munin 0", "/wait 1");
            // Two trophies in a row must show as one combined line of +2, not two lines of +1.
            Game.Run(() => { HuginChores.OnTrophy(); HuginChores.OnTrophy(); });
            var o = _g.Type("/wait 5");
            Assert.Contains("[corner] Мунін +2 сили", o);
        }
    }
}
