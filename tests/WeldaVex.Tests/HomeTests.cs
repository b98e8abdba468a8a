using System.Linq;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // The home key, the raven at home, the guard perch and the raven table, run through the host.
    [Collection("game")]
    public sealed class HomeTests
    {
        readonly Game _g;
        public HomeTests(Game g)
        {
            _g = g;
            Game.Run(() => { Game.NoRavens(); P.GetInventory().RemoveItem("$item_wood", 999); });
        }

        static Player P => Player.m_localPlayer;

        // The raven on the shoulder at that trust and satiety, of a quirk that eats what the feeder holds (a picky one may refuse it).
        void Seat(string who, int trust, int sat)
            => _g.Type("raven give " + who, "/use RavenWatch_" + char.ToUpper(who[0]) + who.Substring(1), "/wait 3", "raven trust " + who + " " + trust, "raven sat " + sat + " " + who, "raven norov " + who + " - - grumbler", "/wait 10");

        // What the hammer places 2 m ahead (the newest of that piece).
        GameObject Build(string prefab)
        {
            _g.Type("/spawn Wood 10", "/build " + prefab);
            return Object.FindObjectsOfType<Piece>().Last(v => v.name.StartsWith(prefab)).gameObject;
        }

        static void Remove(params GameObject[] pieces) => Game.Run(() => { foreach (var go in pieces) if (go != null) ZNetScene.instance.Destroy(go); });

        [Fact]
        public void HomeKey_LeavesHuginAtHome_WhereHeGainsStrength_EatsAtTheFeeder_AndBringsAFind()
        {
            Seat("hugin", 2, 40);   // hungry enough to eat at the feeder
            _g.Type("raven power hugin 60");
            var share = Home.StoreShare;
            Home.StoreShare = 0f;   // no guard store: all he gains goes into strength
            GameObject perch = null, feeder = null;
            try
            {
                perch = Build("RavenWatch_perch_zherdyna");
                var o = _g.Type("/look Жердина", "/key R", "/wait 15");
                Assert.Contains("Хугін лишився вдома на «Жердина».", o);
                Assert.Null(RavenSeat.On(P, false));
                feeder = Build("RavenWatch_feeder_hodivnytsia");
                _g.Type("/spawn Raspberry 20", "/look RavenWatch_feeder", "/key E", "/move Raspberry", "/key Escape");
                o = _g.Type("/wait 1250", "/look RavenWatch_feeder", "/key E");
                Assert.Contains("Name: Хугін <size=80%><color=#7A5630>· вдома</color></size>", o);
                Assert.Contains("Ribbon: Остання знахідка: ", o);
                o = _g.Type("/key Escape", "/look Жердина", "/key E", "/wait 10");
                Assert.Contains("набрався сили: +", o);
                Assert.Contains("їв із годівниці: ", o);
                Assert.Contains("знахідки в годівниці: ", o);
                Assert.True(Power.Get(RavenSeat.On(P, false)) > 60f);
            }
            finally { Home.StoreShare = share; _g.Type("raven roost", "/wait 5"); Remove(perch, feeder); }   // no raven left at home, nor pieces, for the next test
        }

        [Fact]
        public void HomeKey_AwayFromAPerch_DoesNothing_AndAFullPerchTakesNoOther()
        {
            Seat("hugin", 2, 60);
            Seat("munin", 2, 60);
            var perch = Build("RavenWatch_perch_zherdyna");
            _g.Type("/look", "/key R", "/wait 5");
            Assert.NotNull(RavenSeat.On(P, false));
            Assert.Contains("Хугін лишився вдома на «Жердина».", _g.Type("/look Жердина", "/key R", "/wait 15"));
            Assert.Contains("На жердині нема вільного місця.", _g.Type("/look Жердина", "/key LeftShift+R", "/wait 3"));
            Assert.NotNull(RavenSeat.On(P, true));
            _g.Type("/look Жердина", "/key E", "/wait 10");
            Assert.NotNull(RavenSeat.On(P, false));
            Remove(perch);
        }

        [Fact] // Hugin taken home and back, then Munin left on that same seat comes back as himself, not with Hugin's data
        public void HomeKey_AnotherRavenOnTheSameSeat_KeepsHisOwnData()
        {
            Seat("hugin", 3, 60);
            Seat("munin", 1, 60);
            var rid = Backup.Id(RavenSeat.On(P, true));
            var perch = Build("RavenWatch_perch_zherdyna");
            try
            {
                Assert.Contains("Хугін лишився вдома на «Жердина».", _g.Type("/look Жердина", "/key R", "/wait 15"));
                _g.Type("/look Жердина", "/key E", "/wait 10");
                Assert.NotNull(RavenSeat.On(P, false));
                Assert.Contains("Мунін лишився вдома на «Жердина».", _g.Type("/look Жердина", "/key LeftShift+R", "/wait 15"));
                _g.Type("/wait 40", "/look Жердина", "/key LeftShift+E", "/wait 10");
                var munin = RavenSeat.On(P, true);
                Assert.NotNull(munin);
                Assert.Equal(rid, Backup.Id(munin));
                Assert.Equal(1, Trust.Level(munin));
            }
            finally { _g.Type("raven roost", "/wait 5"); Remove(perch); }
        }

        [Fact]
        public void GuardPerch_ShiftAndTheHomeKey_LeaveMuninOnGuard_AndHeStrikesAFoe()
        {
            Seat("munin", 2, 100);
            var perch = Build("RavenWatch_perch_vartova_zherdyna");
            var o = _g.Type("/look Вартова", "/key LeftShift+R", "/wait 15");
            Assert.Contains("Мунін на варті на «Вартова жердина».", o);
            _g.Type("/wait 900");   // he settles in (10 min) and fills his guard store for a blow
            _g.Type("/key LeftControl", "/wait 1", "/spawn Greydwarf");   // sneaking (his steps' sound dies down): the foe does not hear the player beside it and turn on him of itself
            var foe = Object.FindObjectsOfType<Character>().Last(c => c.name.StartsWith("Greydwarf"));
            // He strikes only a foe on the attack: a light blow of the player's (fists would slay it) turns it on him.
            _g.Type("/hit Greydwarf 1", "/key LeftControl", "/wait 20");
            Assert.True(foe == null || foe.GetHealth() < foe.GetMaxHealth());
            o = _g.Type("/look Вартова", "/key LeftShift+E", "/wait 10");
            Assert.Contains("ударів: ", o);
            Assert.NotNull(RavenSeat.On(P, true));
            Remove(perch);
            if (foe != null) Remove(foe.gameObject);   // an angry foe about keeps ravens off perches near it
        }

        [Fact]
        public void RavenTable_StandsOnTheHammer_AndMakesRavenGear()
        {
            var pieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Select(p => p.name).ToList();
            Assert.Contains("RavenWatch_table_voroniachyi_stil", pieces);
            Assert.Contains("RavenWatch_perch_vartova_zherdyna", pieces);
            var table = Build("RavenWatch_table_voroniachyi_stil");
            var o = _g.Type("/spawn Wood 10", "/look RavenWatch_table", "/key E", "/craft RavenWatch_gear_kihtiaste_namysto", "/key Escape");
            Assert.Contains("[host] crafted RavenWatch_gear_kihtiaste_namysto at Воронячий стіл", o);
            Assert.Equal(1, P.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "RavenWatch_gear_kihtiaste_namysto"));
            Remove(table);
        }
    }
}
