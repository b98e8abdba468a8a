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

        void Leave(string name) { _g.Type("/leave " + name); Game.Run(() => ZNet.instance.m_adminList.Remove("remote-" + name)); }

        [Fact] // J11, J56
        public void Gather_AtANightFire_TheRavensOfTwoPlayersFlyToTheRow()
        {
            Meet("Gunnar", 100, true);
            try
            {
                Game.Run(() => { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.9f; });
                _g.Type("/build fire_pit", "/wait 45");
                // Ravens busy in a talk don't come, and the director holds the fireside while anyone speaks: wait that out.
                for (int i = 0; i < 60 && !(CrossTalk.CanTalk(P, false) && CrossTalk.CanTalk(P, true) && CrossTalk.CanTalk(Other("Gunnar"), true) && !Cozy.Quieted); i++) _g.Type("/wait 1");
                Game.Run(() => Director.Reset());
                Assert.Contains("[console] Gather: they fly.", _g.Type("raven gather", "/wait 2"));
                Assert.True(Gathering.Sent(false) && Gathering.Sent(true));
            }
            finally
            {
                Game.Run(() => { EnvMan.instance.m_debugTimeOfDay = false; foreach (var f in Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None)) if (Utils.DistanceXZ(f.transform.position, P.transform.position) < 10f) ZNetScene.instance.Destroy(f.gameObject); });   // the fire it built, not a story place's
                _g.Type("/wait 3");
                Game.Run(() => Gathering.Reset());
                Leave("Gunnar");
            }
        }

        [Fact] // J11, J45, J56
        public void Share_OurFedRaven_CarriesFoodToAJoinedPlayersHungryRaven()
        {
            // His client seats his hungry Munin and publishes the hunger; then ours is seated; the pair are friends.
            Meet("Hakon", 10, false);
            try
            {
                _g.Type("raven bond Hakon m friend", "/as Hakon raven bond Ragnar h friend", "/wait 10");   // each side's view, each on his own machine
                // No share in a fight: a creature a blow of an earlier test turned on us is sent off.
                Game.Run(() => { foreach (var c in Character.GetAllCharacters().Where(c => c.GetBaseAI() != null && c.GetBaseAI().IsAlerted()).ToList()) ZNetScene.instance.Destroy(c.gameObject); });
                // A raven busy with an idle act does not give: wait till Hugin sits calm.
                for (int i = 0; i < 30 && !Shoulder.Settled(P, false, 3f); i++) _g.Type("/wait 1");
                var o = _g.Type("raven share", "/wait 15");
                // His side's view of ours reaches us as a note now and then: ask again a little later.
                for (int i = 0; i < 4 && !o.Contains("[console] Share: off to a friend."); i++) o += _g.Type("/wait 10", "raven share", "/wait 15");
                Assert.Contains("[console] Share: off to a friend.", o);
                Assert.Contains("Хугін відніс поїсти Муніну гравця Hakon", o);
            }
            finally { Leave("Hakon"); }
        }

        [Fact] // J11, J56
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

        [Fact] // J42, J59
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
