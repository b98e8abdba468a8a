using System.Linq;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // Ravens of several players at a night fire, food shared with a joined player's raven, and blood revenge.
    [Collection("game")]
    public sealed class GatherTests
    {
        readonly Game _g;
        public GatherTests(Game g) { _g = g; }

        static Player P => Player.m_localPlayer;
        static Player Other(string name) => Player.GetAllPlayers().First(o => o.GetPlayerName() == name);

        // Our bag and shoulders emptied of ravens, then the named ones bought, seated, trusted and fed.
        void Ours(params string[] names)
        {
            Game.Run(() =>
            {
                Game.NoRavens();
                Plugin.Instance.RemoveOurTexts();
            });
            foreach (var n in names) _g.Type("raven give " + n, "/use RavenWatch_" + (n == "hugin" ? "Hugin" : "Munin"), "raven trust " + n + " 5", "raven sat 100 " + n);
            _g.Type("/wait 15");
        }

        // A player joins beside us (the server's admin list names him), his client seats his Munin (fed to `sat`) and
        // publishes its hunger (his `raven share`); then ours are seated.
        void Meet(string name, int sat, bool both)
        {
            Game.Run(() => ZNet.instance.m_adminList.Add("remote-" + name));
            _g.Type("/join " + name);
            string a = "/as " + name + " ";
            _g.Type(a + "raven give munin", a + "/use RavenWatch_Munin", a + "raven trust munin 5", a + "raven sat " + sat + " munin", a + "/wait 6", a + "raven share");
            if (both) Ours("hugin", "munin"); else Ours("hugin");
        }

        // What the share looks at, for a failure's message.
        static string Why(string name) { var h = Other(name); var r = RavenSeat.On(P, false); return "victim " + Victim.Busy + " visiting " + Bonds.Visiting + " settled " + Shoulder.Settled(P, false, 3f) + " sat " + Satiety.Value(r) + " away " + Trust.Away(r) + " perch " + Perches.On(r) + " sulk " + Quirks.Sulk(P, false) + " hungry " + Share.HungryOn(h, true) + " his " + (Shoulder.ModelOf(h, true) != null) + " pair " + Bonds.PairScore(P, false, h, true) + " dist " + Vector3.Distance(h.transform.position, P.transform.position) + " sit " + SitOn.WhyNot(h) + " shadow " + Shadow.Flagged(h); }

        void Leave(string name) { _g.Type("/leave " + name); Game.Run(() => ZNet.instance.m_adminList.Remove("remote-" + name)); }

        [Fact]
        public void Gather_AtANightFire_TheRavensOfTwoPlayersFlyToTheRow()
        {
            Meet("Gunnar", 100, true);
            try
            {
                Game.Clock(0.9f);
                _g.Type("/build fire_pit", "/wait 45");
                // Ravens busy in a talk don't come, and the director holds the fireside while anyone speaks: wait that out.
                for (int i = 0; i < 60 && !(CrossTalk.CanTalk(P, false) && CrossTalk.CanTalk(P, true) && CrossTalk.CanTalk(Other("Gunnar"), true) && !Cozy.Quieted); i++) _g.Type("/wait 1");
                Game.Run(() => Director.Reset());
                Assert.Contains("[console] Gather: they fly.", _g.Type("raven gather", "/wait 2"));
                Assert.True(Gathering.Sent(false) && Gathering.Sent(true));
            }
            finally
            {
                Game.Clock(null); Game.Run(() => { foreach (var f in Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None)) if (Utils.DistanceXZ(f.transform.position, P.transform.position) < 10f) ZNetScene.instance.Destroy(f.gameObject); });   // the fire it built, not a story place's
                _g.Type("/wait 3");
                Game.Run(() => Gathering.Reset());
                Leave("Gunnar");
            }
        }

        [Fact]
        public void Share_OurFedRaven_CarriesFoodToAJoinedPlayersHungryRaven()
        {
            // His client seats his hungry Munin and publishes the hunger; then ours is seated; the pair are friends.
            Meet("Hakon", 10, false);
            bool mock = Victim.Enabled, bonds = Bonds.Enabled;
            try
            {
                // A raven busy mocking someone (a day's roll, or an earlier test's) sends nobody on a visit: no mockery now.
                Victim.Enabled = false;
                // Nor does one that flew off on a visit of his own (a roll of the bonds' tick): no such visits now.
                Bonds.Enabled = false;
                _g.Type("raven victim stop");
                // Each side's view, each on his own machine; his view of ours reaches us in his note: set both till the pair reads as friends.
                for (int i = 0; i < 6 && (i == 0 || Bonds.PairScore(P, false, Other("Hakon"), true) < Bonds.FriendAt); i++) _g.Type("raven bond Hakon m friend", "/as Hakon raven bond Ragnar h friend", "/wait 10");
                // No share in a fight: a creature a blow of an earlier test turned on us is sent off.
                Game.Run(() => { foreach (var c in Character.GetAllCharacters().Where(c => c.GetBaseAI() != null && c.GetBaseAI().IsAlerted()).ToList()) ZNetScene.instance.Destroy(c.gameObject); });
                var o = "";
                // A visit that does not land in time ends with no gift: share again.
                for (int i = 0; i < 4 && !o.Contains("Хугін відніс поїсти Муніну гравця Hakon"); i++)
                {
                    // His Munin's hunger as his client publishes it, his Munin on his shoulder, and ours back from any visit and sitting calm (an idle act keeps him from giving).
                    for (int k = 0; k < 90 && !(Share.HungryOn(Other("Hakon"), true) && Shoulder.ModelOf(Other("Hakon"), true) != null && !Bonds.Visiting && Shoulder.Settled(P, false, 3f)); k++) _g.Type("/wait 1");
                    o += _g.Type("raven share", "/wait 15");
                }
                Assert.True(o.Contains("[console] Share: off to a friend."), Why("Hakon"));
                Assert.Contains("Хугін відніс поїсти Муніну гравця Hakon", o);
            }
            finally { Victim.Enabled = mock; Bonds.Enabled = bonds; Leave("Hakon"); }
        }

        [Fact]
        public void Pass_OurRavenThrowsAWordToAJoinedPlayersRaven()
        {
            Meet("Leif", 100, false);
            try
            {
                // Ravens busy in a talk (their meeting) may not take a word: wait it out.
                for (int i = 0; i < 60 && !(CrossTalk.CanTalk(P, false) && CrossTalk.CanTalk(Other("Leif"), true)); i++) _g.Type("/wait 1");
                Assert.Contains("[console] Слово мимохідь: night.", _g.Type("raven pass night"));
            }
            finally { Leave("Leif"); }
        }

        [Fact]
        public void BloodRevenge_KillingTheKiller_GivesTheSkillsBack()
        {
            Ours("munin");
            bool last = LastChance.Enabled; float c = Loyal.Chance, top = Loyal.ChanceTop;
            try
            {
                LastChance.Enabled = false; Loyal.Chance = Loyal.ChanceTop = 1f;
                Game.Run(() => P.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 20f);
                Assert.Contains("[centre] Кровна помста: Мунін позначив сірокарлика.", _g.Type("/die Greydwarf", "/wait 8"));
                Assert.True(P.GetSkills().GetSkillLevel(Skills.SkillType.Swords) < 20f);
                // We strike the marked killer down beside him.
                var foe = Object.FindObjectsByType<Character>(FindObjectsSortMode.None).First(x => x.GetComponent<ZNetView>().GetZDO().GetLong(BloodRevenge.ZdoBy, 0L) == P.GetPlayerID());
                var o = Game.Run(() => { P.transform.position = foe.transform.position + Vector3.right * 2f; var hit = new HitData(1e4f); hit.SetAttacker(P); foe.Damage(hit); });
                Assert.Contains("[centre] Кровну помсту здійснено!", o);
                Assert.Equal(20f, P.GetSkills().GetSkillLevel(Skills.SkillType.Swords));
            }
            finally
            {
                LastChance.Enabled = last; Loyal.Chance = c; Loyal.ChanceTop = top;
                Game.Run(() => { foreach (var t in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(t.gameObject); });
            }
        }
    }
}
