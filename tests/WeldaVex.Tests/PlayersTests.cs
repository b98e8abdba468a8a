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

        // Our shoulders and bag emptied of ravens, then Hugin seated, trusted and of a biddable quirk, and stuffed as his raven is (a
        // hungrier one moves the bond by itself).
        void Hugin()
        {
            Game.Run(() => { Game.NoRavens(); Plugin.Instance.RemoveOurTexts(); });
            _g.Type("raven ready");
            _g.Seat(false, 5);
            _g.Type("raven sat 100 hugin");
        }

        // A player joins beside us (the server's admin list names him), his own client seats his Munin (published
        // on his character; of a quirk that never keeps him from an order), then ours is seated. No foe of an
        // earlier test is left about: one near keeps his client in a fight, too busy for a chase.
        void Meet(string name, bool hisRaven)
        {
            Game.Run(() => { foreach (var c in Character.GetAllCharacters().ToList()) if (c.GetComponent<MonsterAI>() != null && BaseAI.IsEnemy(P, c)) ZNetScene.instance.Destroy(c.gameObject); });
            Game.Run(() => ZNet.instance.m_adminList.Add("remote-" + name));
            _g.Type("/join " + name);
            if (hisRaven)
                _g.Type("/as " + name + " raven give munin", "/as " + name + " /use RavenWatch_Munin", "/as " + name + " raven trust munin 5",
                    "/as " + name + " raven sat 100 munin", "/as " + name + " raven norov munin - - grumbler", "/as " + name + " /wait 15");   // his Munin's fly-in done
            Hugin();
        }

        // "Talks with other players ravens" off on our side (we start the pair's scenes): no greeting of the newcomer
        // busies the beaks or moves the bond at a time the talk of earlier tests decides. Gives back the old value.
        static bool NoCrossTalk() { bool was = CrossTalk.Enabled; CrossTalk.Enabled = false; return was; }

        // His client has our seated Hugin's id (our bonds, published every few seconds, reach it): only then can
        // his Munin's view of ours be set.
        void HeKnowsOurHugin(string name)
        {
            for (int i = 0; i < 30 && !_g.Type("/as " + name + " raven bond").Contains("[" + name + "] [console] Мунін → Ragnar Хугін: "); i++) _g.Type("/wait 1");
        }

        // The joined player quits: his character and his peer are gone.
        void Leave(string name) { _g.Type("/leave " + name); Game.Run(() => ZNet.instance.m_adminList.Remove("remote-" + name)); }

        [Fact]
        public void JoinedPlayersRaven_IsSeen_AndBondsWithOurs()
        {
            Meet("Bjorn", true);
            try
            {
                _g.Type("raven breed h none");   // a plain Hugin: an albino's bond moves half as fast again, past the 60 asked
                Assert.Contains("[console] Хугін → Bjorn Мунін: ", _g.Type("raven bond"));
                Assert.Contains("[console] Твої ворони до Мунін: 60.", _g.Type("raven bond Bjorn m friend"));
                HeKnowsOurHugin("Bjorn");
                _g.Type("/as Bjorn raven breed m none", "/as Bjorn raven bond Ragnar h friend", "/wait 10");   // his plain Munin's own view of ours, on his client
                Assert.Equal(Bonds.State.Pals, Bonds.StateOf(Bonds.PairScore(P, false, Other("Bjorn"), true)));
                Assert.Contains("[Bjorn] [console] Мунін: благо ", _g.Type("/as Bjorn /wait 2", "/as Bjorn raven info"));   // his own client keeps his raven
            }
            finally { Leave("Bjorn"); }
        }

        [Fact]
        public void ChaseInvite_GoesToTheJoinedPlayer_AndHisClientAnswers()
        {
            bool talk = NoCrossTalk();
            Meet("Astrid", true);
            try
            {
                for (int i = 0; i < 60 && !JointPlay.CanPlayWith(Other("Astrid")); i++) _g.Type("/wait 1");
                _g.Type("raven bond Astrid m friend");   // our view of his Munin a friend's: a raven won't play with one he counts a foe
                var o = _g.Type("raven joint invite Astrid", "/wait 1");
                Assert.Contains("[console] Хугін кличе Astrid в догонялки. Чекаємо відповіді…", o);
                Assert.Contains("[Astrid] [screen] Text: Ragnar кличе: Хугін хоче погратися з твоїм вороном.", o);
                Assert.Contains("[centre] Astrid: ні, без догонялок.", _g.Type("/as Astrid /click Ні", "/wait 1"));
                Assert.False(JointPlay.Waiting);
            }
            finally { CrossTalk.Enabled = talk; Leave("Astrid"); }
        }

        [Fact] // Our Hugin and a joined player's Munin play it out, each on his own machine; the winner may earn coins (ours forced)
        public void Chase_WithAJoinedPlayersRaven_RunsToItsEnd()
        {
            bool talk = NoCrossTalk();
            Meet("Solveig", true);
            float coin = JointPlay.CoinChance;
            try
            {
                JointPlay.CoinChance = 1f;
                for (int i = 0; i < 60 && !JointPlay.CanPlayWith(Other("Solveig")); i++) _g.Type("/wait 1");
                _g.Type("raven bond Solveig m friend");   // our view of his Munin a friend's: a raven won't play with one he counts a foe
                HeKnowsOurHugin("Solveig");
                _g.Type("/as Solveig raven bond Ragnar h friend");   // and his Munin's of ours, on his client: he weighs both views when he accepts
                var o = _g.Type("raven joint invite Solveig", "/wait 1");
                o += _g.Type("/as Solveig /click Мунін", "/wait 2");
                Assert.True(o.Contains("[corner] Хугін: Догонялки"), o);
                for (int i = 0; i < 40 && !o.Contains("[Solveig] [centre] Догонялки: твій"); i++) o += _g.Type("/wait 10");
                var end = System.Text.RegularExpressions.Regex.Match(o, @"\[centre\] Догонялки: твій Хугін — (\d+), Мунін гравця Solveig — (\d+)");
                Assert.True(end.Success, o);
                Assert.Contains("[Solveig] [centre] Догонялки: твій Мунін — ", o);
                int ours = int.Parse(end.Groups[1].Value), his = int.Parse(end.Groups[2].Value);
                if (ours > his) Assert.Contains("[corner] За перемогу в догонялках: ", o);
                Assert.True(JointPlay.RecordWith(P, false, Other("Solveig"), out _, out int wins, out int losses) || ours == his);
                Assert.Equal(ours > his ? 1 : 0, wins); Assert.Equal(ours < his ? 1 : 0, losses);
            }
            finally { JointPlay.CoinChance = coin; CrossTalk.Enabled = talk; Leave("Solveig"); }
        }

        [Fact] // A joined player not on the server's admin list is told so by the server, and refused
        public void AJoinedNonAdmin_IsRefusedTheCommandAndThePanel()
        {
            _g.Type("/join Ingrid");
            try
            {
                Assert.Contains("[Ingrid] [console] raven: лише для адміна сервера", _g.Type("/as Ingrid raven give munin"));
                Assert.Contains("[Ingrid] [centre] Панель воронів — лише для адміна сервера", _g.Type("/as Ingrid /key Insert"));
            }
            finally { Leave("Ingrid"); }
        }

        [Fact] // Our Hugin, in the necklace and Odin's gift, perched: a joined player's own client sees him and what he wears
        public void OurPerchedRaven_AndWhatItWears_AreSeenOnAJoinedPlayersClient()
        {
            Hugin();
            try
            {
                Assert.Contains("[host] crafted RavenWatch_gear_kihtiaste_namysto", _g.Type("/spawn Wood 20", "/build RavenWatch_table_voroniachyi_stil", "/look RavenWatch_table", "/key E", "/craft RavenWatch_gear_kihtiaste_namysto", "/key Escape"));
                Game.Run(() => ZNetScene.instance.Destroy(Object.FindObjectsOfType<Piece>().Last(v => v.name.StartsWith("RavenWatch_table_")).gameObject));
                _g.Type("/use RavenWatch_gear_kihtiaste_namysto", "/wait 3");   // our Hugin wears the necklace
                Assert.Contains("[console] Одін передав Хугін: ", _g.Type("raven gift h"));
                Assert.Contains("Хугін полетів на жердину.", _g.Type("/build RavenWatch_perch_zherdyna", "/look RavenWatch_perch_zherdyna", "/key E", "/wait 10"));
                _g.Type("/join Ulla", "/as Ulla /wait 3");
                var o = _g.Type("/as Ulla /look RavenWatch_perch_zherdyna");
                Assert.Contains("[Ulla] <color=#9A9A9A>Хугін гравця Ragnar</color>", o);
                Assert.Contains("[Ulla] [host] it wears gear_kihtiaste_namysto", o);
            }
            finally
            {
                Leave("Ulla");
                _g.Type("raven roost", "/wait 5");
                Game.Run(() => { foreach (var v in Object.FindObjectsByType<PerchView>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(v.gameObject); });
            }
        }

        [Fact] // A joined player's Munin strikes a foe, then our Hugin strikes it too (each from his Q ring): the pack's double strike
        public void PackDoubleStrike_OurRavenFollowsAJoinedPlayersRaven()
        {
            bool talk = NoCrossTalk();
            Meet("Bjorn", true);
            float gap = Pack.PackSeconds, pals = Pack.GoChancePals, close = Pack.GoChanceClose;
            Character foe = null;
            try
            {
                Pack.PackSeconds = 30f;   // the two clients take turns on the host's input
                Pack.GoChancePals = Pack.GoChanceClose = 0f;   // the foe hears us beside it: no pack run of its own takes the beaks meanwhile
                HeKnowsOurHugin("Bjorn");
                _g.Type("raven breed h none", "raven bond Bjorn m friend", "raven power h 100",
                    "/as Bjorn raven breed m none", "/as Bjorn raven bond Ragnar h friend", "/as Bjorn raven power m 100", "/wait 10");
                _g.Type("/spawn Greydwarf 1 100", "/wait 1");   // of a level that both blows land on alive
                foe = Object.FindObjectsOfType<Character>().Last(c => c.name.StartsWith("Greydwarf"));
                var o = _g.Type("/as Bjorn /key Q", "/as Bjorn /wait 1", "/as Bjorn /mouse 781 640", "/as Bjorn /wait 0.3", "/as Bjorn /mouse 790 658", "/as Bjorn /wait 0.3",
                    "/as Bjorn /mouse click", "/as Bjorn /wait 3");
                Assert.Contains("[Bjorn] [screen] Name: Мунін в атаці", o);
                o = _g.Type("/key Q", "/wait 1", "/mouse 781 640", "/wait 0.3", "/mouse 790 658", "/wait 0.3", "/mouse click", "/wait 3");
                for (int i = 0; i < 12 && !o.Contains("[corner] Удар в очі: $enemy_greydwarf"); i++) o += _g.Type("/wait 1");   // a foe on the move is a longer flight
                Assert.True(o.Contains("[corner] Удар в очі: $enemy_greydwarf"), o);
                o += _g.Type("raven bond");
                Assert.Contains("[console] Хугін → Bjorn Мунін: 62", o);   // the pair's bond grows by the pack's blow
            }
            finally
            {
                Pack.PackSeconds = gap; Pack.GoChancePals = pals; Pack.GoChanceClose = close; CrossTalk.Enabled = talk;
                _g.Type("/mouse 0 0", "/as Bjorn /mouse 0 0");
                Leave("Bjorn");
                if (foe != null) Game.Run(() => { if (foe != null) ZNetScene.instance.Destroy(foe.gameObject); });
            }
        }

        [Fact] // A joined player's blow goes to the creature's owner (us); we finish it, and his Munin gets a helper's share
        public void KillCredit_ReachesAJoinedHelper()
        {
            Meet("Helga", true);
            try
            {
                _g.Type("/spawn Greydwarf", "/wait 1");
                var o = _g.Type("/as Helga /hit Greydwarf 5", "/wait 1", "/hit Greydwarf 100000", "/wait 2", "/as Helga /wait 2");
                Assert.Contains("[Helga] [host] hit Greydwarf", o);
                Assert.Contains("[Helga] [corner] Мунін +", o);
                Assert.Contains("· enemy_greydwarf", o.Substring(o.IndexOf("[Helga] [corner] Мунін +")));
            }
            finally { Leave("Helga"); }
        }

        [Fact] // A joined player casts wings II (two gold runes from his book) beside us: our wind trail is half of HIS wing speed
        public void WindTrail_OfAJoinedPlayer_IsHalfHisWingSpeed()
        {
            Meet("Gudrun", true);
            try
            {
                _g.Type("/as Gudrun raven runes gold 2", "/as Gudrun raven book", "/as Gudrun /click Шлях Одіна");
                for (int i = 0; i < 2; i++) _g.Type("/as Gudrun /click вільна", "/as Gudrun /click Мунін (" + i + "/5)", "/as Gudrun /click Попутний вітер", "/as Gudrun /click Так, назавжди");
                var o = _g.Type("/as Gudrun /key Escape", "/as Gudrun raven power m 100", "/as Gudrun raven ready", "/as Gudrun /key Q", "/as Gudrun /wait 1",
                    "/as Gudrun /mouse 687 659", "/as Gudrun /wait 0.3", "/as Gudrun /mouse click", "/wait 2");   // the wings from his Q ring
                Assert.Contains("[Gudrun] [screen] Name: Попутний вітер", o);
                float speed = 0f;
                Game.Run(() => speed = P.GetSEMan().GetStatusEffect(Twists.TrailName.GetStableHashCode()) is SE_Stats se ? se.m_speedModifier : -1f);
                Assert.Equal(0.3f, speed, 3);   // his 50% × 1.2 at trust 5, halved (ours, with no Munin worn, would give 0.25)
            }
            finally { _g.Type("/as Gudrun /mouse 0 0"); Leave("Gudrun"); }
        }

        [Fact]
        public void ChaseAccept_WithoutAnInvite_SaysItIsGone()
        {
            Meet("Sigrid", false);
            try { Assert.Contains("[console] Запрошення вже минуло.", _g.Type("/as Sigrid raven joint accept")); }
            finally { Leave("Sigrid"); }
        }

        [Fact]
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

        [Fact]
        public void Death_CostsTheWornRavensTrust_AndGivesMuninStrength()
        {
            Hugin();
            NoGraves();
            _g.Type("raven give munin", "/use RavenWatch_Munin", "raven sat 100 munin", "/wait 3",
                "raven trust hugin 3 50", "raven trust munin 3 50", "raven power munin 10");
            var hugin = RavenSeat.On(P, false);
            var munin = RavenSeat.On(P, true);
            bool last = LastChance.Enabled; float c = Loyal.Chance, top = Loyal.ChanceTop, gap = Power.DeathGainMinutes;
            string o;
            try
            {
                LastChance.Enabled = false; Loyal.Chance = Loyal.ChanceTop = 1f; Power.DeathGainMinutes = 0f;
                o = _g.Type("/die", "/wait 5");
            }
            finally { LastChance.Enabled = last; Loyal.Chance = c; Loyal.ChanceTop = top; Power.DeathGainMinutes = gap; }
            Assert.Matches(@"\[corner\] Мунін \+[\d,]+ сили · смерть", o);
            Assert.DoesNotContain("довіри · смерть", o);
            Assert.True(Trust.Points(hugin) < 50f, "Хугін: " + Trust.Points(hugin));
            Assert.True(Trust.Points(munin) < 50f, "Мунін: " + Trust.Points(munin));
            Assert.True(Power.Get(munin) > 10f);
        }

        [Fact]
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

        [Fact]
        public void Death_AStrangerAtTheGrave_IsPecked()
        {
            Die(0f);
            _g.Type("/join Eirik", "/wait 1");
            try
            {
                // Our grave, with the raven in it, as his client sees it: his E there earns him the peck.
                var o = _g.Type("/as Eirik /look Player_tombstone", "/as Eirik /key E");
                Assert.Contains("[Eirik] [centre] Хугін: «", o);
            }
            finally { Game.Run(() => InventoryGui.instance.Hide()); Leave("Eirik"); NoGraves(); }
        }

        [Fact]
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

        [Fact]
        public void MorningOmen_ABadSign_IsForetold()
        {
            Assert.Contains("Недобрий знак: загинеш до ранку — ворони втратять менше довіри.", Morning(100f, 100f));
            Assert.True(P.m_customData.ContainsKey("RavenWatch_badOmen"));
        }

        [Fact]
        public void MorningOmen_HuginMayKeepQuiet()
        {
            Morning(0f, 0f);
            Assert.Contains("Хугін сьогодні змовчав.", Omen.TodayText(P));
        }
    }
}
