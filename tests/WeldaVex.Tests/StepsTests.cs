/*
 * Checks that each kind of errand step counts from a real act in the world. Give drops any errand
 * and hands out a new one from near the origin with the random modifier chances forced to zero,
 * then teleports the player to the point stored in the named slot. The test acts there and reads
 * the replies, and Done waits, drops the errand, returns to the origin and proves that none is
 * left. Kill replaces combat with one overwhelming hit credited to the player's ZDOID, so the game
 * treats the death as the player's kill.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // The steps of Odin's errands, made to count by what the player does in the world.
    [Collection("game")]
    public sealed class StepsTests
    {
        readonly Game _g;
        public StepsTests(Game g) { _g = g; }

        static Player P => Player.m_localPlayer;

        /// <summary>
        /// Puts the player on the ground at x, z, taking the height from the zone system's ground
        /// height at that spot.
        /// </summary>
        static void Go(float x, float z) => Game.Run(() => P.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z));

        // Gives the errand from the start of the world with no modifier rolled on top, then walks to the place in its slot.
        string Give(string id, string slot)
        {
            Go(2f, 2f);
            float one = ErrandMods.RandomOne, two = ErrandMods.RandomTwo, sure = ErrandMods.SureChance;
            // The chances are zeroed before giving and restored in finally even when typing fails.
            // This way no rolled modifier changes what the step needs, and later tests keep the
            // real chances.
            ErrandMods.RandomOne = ErrandMods.RandomTwo = ErrandMods.SureChance = 0f;
            string o;
            try { o = _g.Type("raven errand drop", "raven errand give " + id); }
            finally { ErrandMods.RandomOne = one; ErrandMods.RandomTwo = two; ErrandMods.SureChance = sure; }
            // A null slot leaves the player near the origin, for steps that can be done anywhere.
            if (slot != null) { ErrandSteps.Point(Errands.Of(P).Slot[slot], out Vector3 at); Go(at.x, at.z); }
            return o;
        }

        // A blow from the player that kills (there is no attack action).
        static string Kill(Character c) => Game.Run(() => c.Damage(new HitData { m_damage = { m_damage = 100000f }, m_attacker = P.GetZDOID() }));

        string Done(string id)
        {
            var o = _g.Type("/wait 3", "raven errand drop");
            Go(2f, 2f);
            // Dropping must leave no errand at all, whatever happened during the test.
            Assert.Null(Errands.Of(P));
            return o;
        }

        [Fact]
        public void Read_TheRunestoneAtTheMark_Counts()
        {
            Give("starter_runestone", "place");
            // E is pressed while looking at the spawned runestone at the errand's place.
            var o = _g.Type("/wait 2", "/spawn Runestone", "/look Runestone", "/key E", "/wait 1");
            Assert.Contains("counted for Ragnar: starter_runestone step 1", o);
            Assert.Contains("Доручення «Рунний камінь» виконано", o);
            Done("starter_runestone");
        }

        [Fact]
        public void Clear_TheCryptOnceItsFoeIsDead_Counts()
        {
            Game.Run(() => P.m_customData.Remove("RavenWatch_fought"));
            Give("starter_crypt", "place");
            // With the single greydwarf spawned, the errand report must show one foe left.
            var o = _g.Type("/spawn Greydwarf", "/wait 3", "raven errand");
            Assert.Contains("Зачисть це місце — ще ворогів: 1", o);
            o = Kill(Object.FindObjectsOfType<Character>().Last(c => c.name.StartsWith("Greydwarf"))) + _g.Type("/wait 3");
            Assert.Contains("Доручення «Старий склеп» виконано", o);
            Done("starter_crypt");
        }

        [Fact]
        public void Champion_KilledWhereItRises_Counts()
        {
            Give("starter_champion", "boss");
            _g.Type("/wait 3");
            // After the walk to the boss slot, the nearest living non-player counts as the
            // champion, and it must have risen within 30 m.
            var boss = Object.FindObjectsOfType<Character>().Where(c => !c.IsPlayer() && !c.IsDead()).OrderBy(c => Vector3.Distance(c.transform.position, P.transform.position)).First();
            Assert.True(Vector3.Distance(boss.transform.position, P.transform.position) < 30f);
            var o = Kill(boss) + _g.Type("/wait 2");
            Assert.Contains("Доручення «Ватажок» виконано", o);
            Done("starter_champion");
        }

        [Fact]
        public void Destroy_ANestBrokenNearby_Counts()
        {
            Give("m_nests", null);
            _g.Type("/build Spawner_GreydwarfNest", "/wait 2");
            // The nest built a moment ago is destroyed through ZNetScene, and one of three must
            // then be counted.
            Game.Run(() => ZNetScene.instance.Destroy(Object.FindObjectsOfType<Piece>().Last(v => v.name.StartsWith("Spawner_GreydwarfNest")).gameObject));
            Assert.Contains("Зруйнуй: гніздо грейдворфів — 1/3", _g.Type("/wait 2", "raven errand"));
            Done("m_nests");
        }

        [Fact]
        public void Rest_SittingByAFireAtNightWithTheRaven_Counts()
        {
            // Only Hugin worn (every raven worn must be on the shoulder), flown in; and night, whatever the clock says.
            Game.Run(Game.NoRavens);
            _g.Type("raven ready");
            Give("h_fire", null);
            _g.Seat(false, 3);
            try
            {
                Game.Clock(0.9f);
                _g.Type("/build fire_pit", "/wait 2");
                Game.Run(() => P.StartEmote("sit", false));
                // 140 seconds of sitting covers the 120 seconds the step needs, leaving room for
                // the progress line at 10 seconds and the completion message.
                var o = _g.Type("/wait 140");
                Game.Run(() => P.StopEmote());
                Assert.Contains("Посидь уночі біля вогню з воронами на плечах — 10/120 с", o);
                Assert.Contains("Доручення «Вогонь і ворони» виконано", o);
            }
            finally
            {
                Game.Clock(null); Game.Run(() => { foreach (var f in Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None)) if (Utils.DistanceXZ(f.transform.position, P.transform.position) < 10f) ZNetScene.instance.Destroy(f.gameObject); });   // the fire it built, not a story place's
            }
            Done("h_fire");
        }

        [Fact]
        public void Riddle_TheAnswerGivenFromTheNestBowl_Counts()
        {
            _g.Type("raven errand drop", "raven give munin", "/use RavenWatch_Munin", "/wait 3", "raven trust munin 2", "/wait 10");
            // PlacePiece is non-public, so it is called through reflection to place the nest four
            // metres to the player's left as if built, with the last two flags false and true.
            var place = typeof(Player).GetMethod("PlacePiece", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            Game.Run(() => place.Invoke(P, new object[] { ZNetScene.instance.GetPrefab("RavenWatch_nest_hnizdo_odina").GetComponent<Piece>(), P.transform.position - P.transform.right * 4f, Quaternion.identity, false, true }));
            var nest = Object.FindObjectsOfType<NestView>().Last();
            Game.Run(() => P.Interact(nest.gameObject, false, true));
            _g.Type("/wait 10", "raven errand give golden_riddle", "raven nest ready", "raven nest come", "/wait 15");
            // The riddle step tells which prefab answers it and how many are needed, and that many
            // are spawned at the player so they can be offered.
            var r = Errands.Of(P); var q = ((RiddleStep)r.Current).Of(r);
            _g.Type("/spawn " + q.Prefab + " " + q.Count, "/wait 1");
            // The bowl zone of the nest (the model has none yet), E on it, Shift+click on the answer, then the give button.
            var bowl = new GameObject("box:bowl").AddComponent<NestBowl>();
            bowl.View = nest;
            // Shift stays held across the wait and the button invoke, and is released only after
            // the give, together with removing the bowl and closing the window.
            Game.Run(() => { bowl.Interact(P, false, false); HostLoop.Hold(KeyCode.LeftShift); });
            _g.Type("/wait 1");
            // The drag button whose prefab is the answer is pressed by invoking its onClick
            // directly.
            Game.Run(() => Object.FindObjectsOfType<RavenBook.NwDrag>().First(d => d.Prefab == q.Prefab).GetComponent<UnityEngine.UI.Button>().onClick.Invoke());
            var o = _g.Type("/click Віддати Одіну", "/wait 2");
            Game.Run(() => { HostLoop.Release(KeyCode.LeftShift); Object.Destroy(bowl.gameObject); RavenBook.CloseNestWindow(); });
            Assert.Contains("Одін усміхнувся: відгадано.", o);
            Assert.Contains("Доручення «Загадка Одіна» виконано", o);
            Done("golden_riddle");
            // Sends the ravens back to roost after Munin was readied for this test.
            _g.Type("raven roost", "/wait 5");
        }
    }
}
