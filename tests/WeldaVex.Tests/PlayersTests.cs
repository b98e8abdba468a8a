using System.Linq;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // Ravens among players (a joined player's own client played with /as), the chase, mockery, graves and the omen.
    [Collection("game")]
    public sealed class PlayersTests
    {
        readonly Game _g;
        public PlayersTests(Game g) { _g = g; }

        static Player P => Player.m_localPlayer;
        static Player Other(string name) => Player.GetAllPlayers().First(o => o.GetPlayerName() == name);

        // Our shoulders and bag emptied of ravens, then Hugin seated, trusted and fed.
        void Hugin()
        {
            Game.Run(() =>
            {
                foreach (var m in new[] { false, true }) { var on = RavenSeat.On(P, m); if (on != null) RavenSeat.TakeOff(P, on, false); }
                foreach (var it in P.GetInventory().GetAllItems().ToList())
                    if (it.m_dropPrefab != null && it.m_dropPrefab.name.StartsWith("RavenWatch_")) P.GetInventory().RemoveItem(it);
                Plugin.Instance.RemoveOurTexts();
            });
            _g.Type("raven ready", "raven give hugin", "/use RavenWatch_Hugin", "raven trust hugin 5", "raven sat 100 hugin", "/wait 15");
        }

        // A player joins, his own client seats his Munin (published on his character), then ours is seated
        // (one machine keeps one player's seats, so ours come after his).
        void Meet(string name, bool hisRaven)
        {
            _g.Type("/join " + name);
            Game.Run(() => Other(name).transform.position = P.transform.position + P.transform.right * 3f);
            if (hisRaven)
                _g.Type("/as " + name + " raven give munin", "/as " + name + " /use RavenWatch_Munin", "/as " + name + " raven trust munin 5",
                    "/as " + name + " raven sat 100 munin", "/as " + name + " /wait 15");   // his Munin's fly-in done
            Hugin();
        }

        // The joined player leaves: his character and his peer are gone.
        void Leave(string name) => Game.Run(() =>
        {
            ZNetScene.instance.Destroy(Other(name).gameObject);
            ZNet.instance.GetPeers().RemoveAll(p => p.m_playerName == name);
        });

        [Fact] // J56, J11
        public void JoinedPlayersRaven_IsSeen_AndBondsWithOurs()
        {
            Meet("Bjorn", true);
            try
            {
                Assert.Contains("[console] Хугін → Bjorn Мунін: ", _g.Type("raven bond"));
                Assert.Contains("[console] Твої ворони до Мунін: 60.", _g.Type("raven bond Bjorn m friend"));
                Assert.Equal(Bonds.State.Pals, Bonds.StateOf(Bonds.PairScore(P, false, Other("Bjorn"), true)));
            }
            finally { Leave("Bjorn"); }
        }

        [Fact] // J57, J11
        public void ChaseInvite_GoesToTheJoinedPlayer_AndHisClientAnswers()
        {
            Meet("Astrid", true);
            try
            {
                for (int i = 0; i < 30 && !JointPlay.CanPlayWith(Other("Astrid")); i++) _g.Type("/wait 1");
                var o = _g.Type("raven joint invite Astrid", "/wait 1");
                Assert.Contains("[console] Хугін кличе Astrid в догонялки. Чекаємо відповіді…", o);
                Assert.Contains("[centre] ", o.Substring(o.IndexOf("Чекаємо")));
                Assert.False(JointPlay.Waiting);
            }
            finally { Leave("Astrid"); }
        }

        [Fact] // J57
        public void ChaseAccept_WithoutAnInvite_SaysItIsGone()
        {
            Meet("Sigrid", false);
            try { Assert.Contains("[console] Запрошення вже минуло.", _g.Type("/as Sigrid raven joint accept")); }
            finally { Leave("Sigrid"); }
        }

        [Fact] // J58, J11
        public void Mockery_OfAJoinedPlayer_IsToldOnHisScreen()
        {
            Meet("Ulf", false);
            try
            {
                _g.Type("raven victim stop");
                var o = _g.Type("raven victim Ulf", "/wait 2");
                Assert.Contains("[console] Хугін дражнить Ulf.", o);
                Assert.Contains("[centre] Хугін гравця Ragnar обрав тебе жертвою. Тримайся.", o);
                Assert.Contains("[console] Глузування скінчилося.", _g.Type("raven victim stop"));
                Assert.Contains("[console] Ніхто нікого не дражнить.", _g.Type("raven victim stop"));
            }
            finally { Leave("Ulf"); }
        }

        static void NoGraves() => Game.Run(() => { foreach (var t in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(t.gameObject); });

        // Dies with Hugin worn: the last-chance gift is off, and Loyal's chance forced (0: to the grave, 1: stays).
        string Die(float loyal)
        {
            Hugin();
            NoGraves();
            bool last = LastChance.Enabled; float c = Loyal.Chance, top = Loyal.ChanceTop;
            try
            {
                LastChance.Enabled = false; Loyal.Chance = Loyal.ChanceTop = loyal;
                var o = _g.Type("/die");
                // Back by the grave, wherever the respawn put us.
                Game.Run(() => { var t = Object.FindAnyObjectByType<TombStone>(); if (t != null) P.transform.position = t.transform.position + Vector3.right * 2f; });
                return o + _g.Type("/wait 5");
            }
            finally { LastChance.Enabled = last; Loyal.Chance = c; Loyal.ChanceTop = top; }
        }

        [Fact] // J59
        public void Death_RavenWaitsOnTheGrave_AndOpeningItTakesHimBack()
        {
            Die(0f);
            var grave = Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single();
            Assert.Contains(grave.GetComponent<Container>().GetInventory().GetAllItems(), i => RavenItem.IsRaven(i, out bool m) && !m);
            Assert.True(GraveRavens.HasBird(grave));
            Assert.Null(RavenSeat.On(P, false));
            _g.Type("/look Player_tombstone", "/key E", "/wait 5");
            Assert.NotNull(RavenSeat.On(P, false));
        }

        [Fact] // J59
        public void Death_AStrangerAtTheGrave_IsPecked()
        {
            Die(0f);
            _g.Type("/join Eirik");
            Game.Run(() => Other("Eirik").transform.position = P.transform.position + Vector3.forward * 2f);
            try
            {
                float hp = Other("Eirik").GetHealth();
                var o = _g.Type("/as Eirik /look Player_tombstone", "/as Eirik /key E");
                Assert.Contains("[centre] Хугін: «", o);
                Assert.True(Other("Eirik").GetHealth() < hp);
            }
            finally { Game.Run(() => InventoryGui.instance.Hide()); Leave("Eirik"); NoGraves(); }
        }

        [Fact] // J59
        public void Death_ALoyalRaven_StaysOnTheShoulder()
        {
            Assert.Contains("Хугін stays on the shoulder after the death", Die(1f));
            Assert.NotNull(RavenSeat.On(P, false));
        }

        // Tomorrow morning comes with Hugin worn, the omen rolls forced through its settings.
        string Morning(float chance, float bad)
        {
            Hugin();
            float first = Omen.ChanceFirst, top = Omen.ChanceTop, was = Omen.BadChance;
            try
            {
                Omen.ChanceFirst = Omen.ChanceTop = chance; Omen.BadChance = bad;
                long len = EnvMan.instance.m_dayLengthSec;
                Game.Run(() => { P.m_customData.Remove("RavenWatch_omenDay"); ZNet.instance.SetNetTime(((long)(ZNet.instance.GetTimeSeconds() / len) + 1) * len + 0.2 * len); });
                return _g.Type("/wait 30");
            }
            finally { Omen.ChanceFirst = first; Omen.ChanceTop = top; Omen.BadChance = was; }
        }

        [Fact] // J60
        public void MorningOmen_ABadSign_IsForetold()
        {
            Assert.Contains("Недобрий знак: загинеш до ранку — ворони втратять менше довіри.", Morning(100f, 100f));
            Assert.True(P.m_customData.ContainsKey("RavenWatch_badOmen"));
        }

        [Fact] // J60
        public void MorningOmen_HuginMayKeepQuiet()
        {
            Morning(0f, 0f);
            Assert.Contains("Хугін сьогодні змовчав.", Omen.TodayText(P));
        }
    }
}
