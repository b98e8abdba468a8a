/*
 * Meets shipped NPC settlers as a player does: spawn them by console command, look at them, press
 * keys and click reply lines whose text the host prints as "Text: …". Replies are matched on that
 * printed text, and each test removes all settlers in finally so the next one starts from none.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace WeldaVex.Tests
{
    // NPC settlers, their action ring and the shipped story (res/npc, res/quests, res/scenes), as a player meets them.
    [Collection("game")]
    public sealed class NpcTests
    {
        readonly Game _g;
        public NpcTests(Game g) { _g = g; }

        // A fresh settler from the shipped template, talked to with E; returns what the talk showed.
        string Talk() => _g.Type("raven npc removeall", "raven npc spawn poselenets", "/wait 2", "/look RavenWatch_npc", "/key E", "/wait 1");

        /// <summary>
        /// Returns the first capture group, or "" when the pattern does not match.
        /// </summary>
        static string Pick(string o, string pattern) => Regex.Match(o, pattern).Groups[1].Value;

        [Fact]
        public void Settler_SentToTheHeart_LivesThere()
        {
            // Without the wait the new Heart would not yet be in the census, and the settler would
            // have nowhere to be sent.
            _g.Type("/build RavenWatch_heart_sertse_oseli", "/wait 25"); // the world's census of Hearts is walked every 20 s
            try
            {
                Assert.Contains("Живи на моїй базі й працюй зі мною.", Talk());
                var o = _g.Type("/click Живи на моїй базі й працюй зі мною.", "/wait 1");
                // "сама?" matches both the masculine and the feminine form of the line.
                o = _g.Type("/click " + Pick(o, @"Text: (Іди сама? до оселі\.)"), "/wait 1");
                // Captures the destination label and its distance in metres, which together make
                // the clickable line.
                var m = Regex.Match(o, @"Text: (До «[^»]*») <size=80%>(\(\d+ м\))");
                o = _g.Type("/click " + m.Groups[1].Value + " " + m.Groups[2].Value, "/wait 5", "raven npc list");
                // Either gender form of the verb and either place wording is accepted.
                Assert.Matches("(Оселився|Оселилася) (біля Серця оселі|в оселі)", o);
                Assert.Contains("poselenets · ", o);
                Assert.Contains("мешканець", o);
            }
            finally { _g.Type("/key Escape", "raven npc removeall"); }
        }

        [Fact]
        public void HeartQuest_StartsWhenAHeartStands_AndPlaysItsScene()
        {
            // forget clears the quest so building the Heart starts it anew.
            var o = _g.Type("raven story forget sertse_oseli", "/build RavenWatch_heart_sertse_oseli", "/wait 6");
            Assert.Contains("quest sertse_oseli → active", o);
            Assert.Contains("Серце оселі ожило.", o); // the scene's one line, as a subtitle
            // The quest is done once its scene has played.
            Assert.Equal("done", Story.Quest(Player.m_localPlayer, "sertse_oseli"));
        }

        [Fact]
        public void AstrayOne_IsLedOut_AndOnlyThenMayBeHired()
        {
            try
            {
                var o = _g.Type("raven npc removeall", "raven npc rescue astray", "/wait 2", "/look RavenWatch_npc", "/key E", "/wait 1");
                Assert.Contains("Text: Ось ти де! Ходімо звідси.", o);
                // While in need the settler offers no hiring line.
                Assert.DoesNotContain("Живи на моїй базі", o); // no hiring while in need
                o = _g.Type("/click Ось ти де! Ходімо звідси.", "/wait 2");
                Assert.Contains("poselenets: saved", o);
                // Once led out, the same talk offers hiring.
                Assert.Contains("Text: Живи на моїй базі й працюй зі мною.", o);
            }
            finally { _g.Type("/key Escape", "/look", "raven npc removeall"); }
        }

        [Fact]
        public void GiftsKey_OverAHiredSettler_OpensHisActionRing()
        {
            try
            {
                Talk();
                // Hires the settler, tells him to follow and closes the talk.
                _g.Type("/click Живи на моїй базі й працюй зі мною.", "/wait 1", "/click Ходімо зі мною.", "/wait 1", "/key Escape");
                var o = _g.Type("/look RavenWatch_npc", "/key Q", "/wait 1");
                // Q over a hired settler opens his action ring.
                Assert.True(NpcMenu.IsOpen);
                Assert.Contains("Оселити тут", o);
                Assert.Contains("Накази", o);
                _g.Type("/key Q");
                // Q again closes it.
                Assert.False(NpcMenu.IsOpen);
            }
            finally { _g.Type("/look", "raven npc removeall"); }
        }
    }
}
