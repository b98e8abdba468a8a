using System.Linq;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // Shoulder life, arm perch, outings and loot, wishes and habits of the seated ravens.
    [Collection("game")]
    public sealed class LifeTests
    {
        readonly Game _g;
        public LifeTests(Game g) { _g = g; }

        static Player P => Player.m_localPlayer;

        // Both ravens seated on the shoulders, trusted and fed.
        void Seat()
        {
            foreach (var n in new[] { "hugin", "munin" })
                if (RavenSeat.On(P, n == "munin") == null)
                    _g.Type("raven give " + n, "/use RavenWatch_" + char.ToUpper(n[0]) + n.Substring(1), "/wait 3");
            _g.Type("raven trust hugin 5", "raven trust munin 5", "raven sat 100 hugin", "raven sat 100 munin", "/wait 20");
        }

        [Fact]
        public void ShoulderLife_SitAndAnimLog_ShowWhatTheRavensDo()
        {
            Seat();
            bool was = AnimDirector.LogOn;
            var o = _g.Type("raven sit", "raven anim log", "/wait 30");
            if (was) o += _g.Type("raven anim log", "/wait 30");
            Assert.Contains("[console] Система сидіння:", o);
            Assert.Contains("[console] Режисер анімацій (лог увімкнено).", o);
            Assert.Contains("  Хугін: ", o);
            Assert.True(AnimDirector.LogOn);
            _g.Type("raven anim log");
        }

        [Fact]
        public void ArmPerch_FromTheRing_PutsTheRavenOnTheArm()
        {
            Seat();
            Game.Run(() => ArmPerch.Act(P, true, ArmPerch.ActToggle));
            _g.Type("/wait 3");
            Assert.True(ArmPerch.Holding(P, true));
            Game.Run(() => ArmPerch.Act(P, true, ArmPerch.ActToggle));
            _g.Type("/wait 3");
            Assert.False(ArmPerch.Holding(P, true));
        }

        [Fact]
        public void GameEmote_GetsARavenLine()
        {
            _g.Seat(false, 5);
            float was = EmoteTalk.Chance, pause = EmoteTalk.KindPauseMinutes;
            EmoteTalk.Chance = 1f; EmoteTalk.OursUntil = 0f; EmoteTalk.KindPauseMinutes = 0f;   // no pause left by an earlier wave
            string o = "";
            try
            {
                _g.Type("/wait 60");
                // A word said between the emote and its own holds it back: wave again.
                for (int k = 0; k < 3 && !o.Contains("[screen] text: <b><color="); k++)
                {
                    _g.Quiet();   // no raven's word showing: it would hold the emote's back
                    Game.Run(() => { P.StopEmote(); P.StartEmote("wave"); });
                    o = _g.Type("/wait 5");
                }
            }
            finally { EmoteTalk.Chance = was; EmoteTalk.KindPauseMinutes = pause; Game.Run(() => P.StopEmote()); }
            Assert.Contains("[screen] text: <b><color=", o);
        }

        [Fact]
        public void Loot_RavenBringsSomethingToTheBag()
        {
            Seat();
            int before = P.GetInventory().GetAllItems().Count;
            var o = _g.Type("raven loot", "/wait 40");
            Assert.Contains("[console] Хугін щось несе (біом: ", o);
            Assert.Contains("[corner] Хугін приніс: ", o);
            Assert.True(P.GetInventory().GetAllItems().Count >= before);
        }

        [Fact]
        public void WorldVisit_AFedRaven_ReadsANearSignAloud()
        {
            float mul = WorldVisit.Mul;
            bool rough = Gutter.On;
            var was = P.transform.position;
            Sign sign = null;
            string o;
            string text = "Тут живе Рагнар " + System.Guid.NewGuid().ToString("N").Substring(0, 4);
            try
            {
                WorldVisit.Mul = 0f;   // no visit of its own choosing meanwhile
                Gutter.On = false;     // Munin's rough voice off: its chance word could fall inside the sign's words
                Game.Clock(0.5f);   // by day: a raven sleeps at night
                Seat();
                P.transform.position = new Vector3(60f, ZoneSystem.instance.GetGroundHeight(new Vector3(60f, 0f, -60f)), -60f);   // away from what other tests put down
                _g.Type("/build sign");
                sign = Object.FindObjectsByType<Sign>(FindObjectsSortMode.None).OrderBy(s => (s.transform.position - P.transform.position).sqrMagnitude).First();
                sign.SetText(text);
                _g.Seat(true, 5);
                Game.Run(() => RavenSeat.TakeOff(P, RavenSeat.On(P, false), false));   // Hugin in the bag: his own word (the arm's opening) would hold Munin's back
                // Munin's own arm news (its opening, then the newest trick) said first: said on the sign, they would hold the reading back.
                var munin = RavenSeat.On(P, true);
                bool Told() => munin.m_customData.ContainsKey("RavenWatch_armTold")
                    && (munin.m_customData.TryGetValue("RavenWatch_armTricksTold", out var tricks) ? int.Parse(tricks) : 0) >= ArmTricks.Open(munin);
                for (int k = 0; k < 60 && !Told(); k++) { if (k % 15 == 14) Director.Reset(); _g.Type("/wait 1"); }   // a line of his just spoken holds the news back
                Outing.LastAt = -1000f; Director.Reset();   // no order just given, no line just spoken
                o = _g.Type("raven world munin");
                for (int k = 0; k < 6 && o.Contains("не готовий"); k++) { _g.Type("/wait 10"); Outing.LastAt = -1000f; Director.Reset(); o = _g.Type("raven world munin"); }   // busy with a move of his own
                o += _g.Type("/wait 60");   // the stay ends, Munin is back on the shoulder (a word just spoken holds the reading back till its gap ends)
            }
            finally
            {
                P.transform.position = was;
                Game.Clock(null);
                WorldVisit.Mul = mul; Gutter.On = rough;
                if (sign != null) Object.Destroy(sign.gameObject);
            }
            Assert.Contains("[console] Мунін летить: табличка «" + text + "».", o);
            Assert.True(System.Text.RegularExpressions.Regex.IsMatch(o, @"\[screen\] text: .*Мунін.*«" + text + "»"), o);
        }

        [Fact]
        public void Outing_FishingByDeepWater_BringsAFishToTheBag()
        {
            Game.Clock(0.5f);
            Seat();
            var was = P.transform.position;
            P.transform.position = new Vector3(-157f, ZoneSystem.instance.GetGroundHeight(new Vector3(-157f, 0f, 0f)), 0f);   // a shore: deep water within 6 m
            foreach (var f in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == "Fish1").ToList()) P.GetInventory().RemoveItem(f);   // one in the bag: none brought
            _g.Type("raven sat 80 hugin", "raven sat 80 munin", "/wait 20");
            WorldVisit.Mul = 1f;   // fishing is a visit of the ravens' own: on for this test
            var o = _g.Type("raven bath fish", "/wait 40");
            WorldVisit.Mul = 0f;
            P.transform.position = was;
            Game.Clock(null);
            var fish = P.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Fish1");
            if (fish != null) P.GetInventory().RemoveItem(fish);
            Assert.Contains("[console] off fishing", o);
            Assert.Matches(@"\[corner\] (Хугін|Мунін) приніс: \$animal_fish1\.", o);
            Assert.NotNull(fish);
        }

        [Fact]
        public void WishesAndHabits_ReportAndMeadMakesTipsy()
        {
            Seat();
            Assert.Contains("[console] Хугін: nothing leaning", _g.Type("raven habits clear", "raven habits"));
            Assert.Contains("[console] Хугін sipped: tipsy for ", _g.Type("raven mead"));
            Assert.Contains("[console] Хугін: dirt ", _g.Type("raven bath"));
            Assert.Contains("Типи: want show revenge hunt", _g.Type("raven request clear", "raven request"));
        }
    }
}
