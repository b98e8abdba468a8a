/*
 * Drives the raven mod's errands, trial, teleports, runes, binds, outfits, keepsakes and placed
 * pieces through the shared game host. Each test types console commands with _g.Type, reads back
 * the text they print, and checks the state the mod keeps on the local player. Direct calls into
 * game objects go through Game.Run, and "/wait n" lines give timed behaviour, such as a raven
 * flying in, room to finish. All tests share one host through the "game" collection, so the
 * constructor's Clear and each test's closing commands (Shut, errand drop, roost, runes reset)
 * leave the world ready for the next test.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // Errands, Odin's nest, the trial, teleports, runes, binds, outfits, keepsakes, perches,
    // home and the feeder, run through the host.
    [Collection("game")]
    public sealed class ErrandTests
    {
        readonly Game _g;
        /// <summary>
        /// xUnit builds a new instance for every test, so Clear in the constructor gives each test
        /// the same starting state.
        /// </summary>
        public ErrandTests(Game g) { _g = g; Clear(); }

        static Player P => Player.m_localPlayer;

        // No errand or trial running, both shoulders empty, no raven in the bag.
        void Clear()
        {
            // The commands run in order within one Type call. "raven roost" brings back a raven
            // left on a perch, and the wait gives that time before Game.NoRavens strips the
            // shoulders and bag.
            _g.Type("raven errand drop", "raven trial reset", "raven roost", "/wait 3");
            Game.Run(Game.NoRavens);
        }

        /// <summary>
        /// The item prefab is built by capitalising the first letter, so "hugin" becomes
        /// RavenWatch_Hugin; who must not be empty. The raven is given, used from the bag to seat
        /// it, given three seconds, then set to the trust level. Returns all printed output.
        /// </summary>
        string Seat(string who, int trust)
            => _g.Type("raven give " + who, "/use RavenWatch_" + char.ToUpper(who[0]) + who.Substring(1), "/wait 3", "raven trust " + who + " " + trust);

        // The trial and the nest open book windows: closed again for the other tests.
        static void Shut() => Game.Run(() => { if (RavenBook.IsOpen) RavenBook.Close(); RavenBook.CloseNestWindow(); });

        /// <summary>
        /// Counts bag slots, not stack sizes: a stack of 20 counts as 1. Items with no drop prefab
        /// are skipped.
        /// </summary>
        static int Count(string prefab) => P.GetInventory().GetAllItems().Count(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        // What the hammer does when the player places a piece: a copy of the piece in the world.
        static T Build<T>(string prefab, Vector3 offset) where T : Component
        {
            var piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
            // PlacePiece is not public, so it is reached by reflection; the call fails if the
            // method is not found.
            var place = typeof(Player).GetMethod("PlacePiece", BindingFlags.Instance | BindingFlags.NonPublic);
            // The piece goes at the player's position plus offset with no rotation; the two
            // trailing flags are passed unchanged.
            Game.Run(() => place.Invoke(P, new object[] { piece, P.transform.position + offset, Quaternion.identity, false, true }));
            // Picks the last object of type T whose name starts with the prefab name, and throws
            // if there is none.
            return Object.FindObjectsOfType<T>().Last(v => v.name.StartsWith(prefab));
        }

        [Fact]
        public void Errand_GivenByARaven_StepsForward_AndIsDone()
        {
            // Both commands run in one call, so o holds the reply to the give and the errand's
            // description.
            var o = _g.Type("raven errand give starter_hunt", "raven errand");
            Assert.Contains("Дано: starter_hunt.", o);
            Assert.Contains("приніс доручення від Одіна: «Ловці в лісі»", o);
            Assert.Equal("starter_hunt", Errands.Of(P).Def.Id);
            // starter_hunt has a single step, so passing it finishes the errand and Errands.Of
            // goes back to null.
            o = _g.Type("raven errand step");
            Assert.Contains("Крок пройдено.", o);
            Assert.Contains("Доручення «Ловці в лісі» виконано", o);
            Assert.Null(Errands.Of(P));
        }

        [Fact] // Loot step, errand marks
        public void Errand_LootPickedUpByHand_CountsAndIsMarkedInTheBag()
        {
            _g.Type("raven errand give h_ooze");
            // Twenty Ooze are dropped at the player's feet; the one-second wait lets the player
            // pick them up by hand, which is what the loot step counts.
            Game.Run(() => Object.Instantiate(ZNetScene.instance.GetPrefab("Ooze"), P.transform.position, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = 20);
            var o = _g.Type("/wait 1", "raven errand");
            Assert.Contains("Віддай у чашу гнізда", o);
            // Single throws if the pickup split the Ooze over several slots or left none.
            var ooze = P.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "Ooze");
            Assert.True(ErrandMark.Live(ooze));
            // The mark image only exists in the inventory grid, so the inventory is shown with no
            // container before the active RavenWatch_ErrandMark image is looked for.
            Game.Run(() => InventoryGui.instance.Show(null));
            _g.Type("/wait 1");
            Assert.Contains(Object.FindObjectsOfType<UnityEngine.UI.Image>(), i => i.name == "RavenWatch_ErrandMark" && i.gameObject.activeSelf);
            Game.Run(() => InventoryGui.instance.Hide());
            _g.Type("raven errand drop");
            // Dropping the errand clears the mark on the very item that had it.
            Assert.False(ErrandMark.Live(ooze));
            // Removing the loot keeps later counts in the shared bag unaffected.
            Game.Run(() => P.GetInventory().RemoveItem(ooze));
        }

        [Fact]
        public void Errand_StepLines_AreInThePlayersForm()
        {
            _g.Type("raven errand give h_ooze");
            try
            {
                // Player model 0 gives the masculine form of the step line.
                Assert.Contains("• Добудь сам: ", _g.Type("raven errand"));
                Game.Run(() => P.SetPlayerModel(1));
                // Model 1 gives the feminine form. The finally block puts model 0 back and drops
                // the errand even if an assertion fails.
                Assert.Contains("• Добудь сама: ", _g.Type("raven errand"));
            }
            finally { Game.Run(() => P.SetPlayerModel(0)); _g.Type("raven errand drop"); }
        }

        [Fact]
        public void Errand_UnknownId_IsRefused()
        {
            Assert.Contains("Нема доручення «nosuch» (raven errand list).", _g.Type("raven errand give nosuch"));
            // A refused give must not leave an errand running.
            Assert.Null(Errands.Of(P));
        }

        [Fact]
        public void Home_TakesThePlayerToTheWorldStart_AndBackReturns()
        {
            var was = P.transform.position;
            // With no bed set, home goes to the world's origin; only X and Z are checked, within
            // one unit, because the ground height varies.
            Assert.Contains("Ліжка нема — до початку світу: 0 0. raven back — назад.", _g.Type("raven home"));
            Assert.True(new Vector2(P.transform.position.x, P.transform.position.z).magnitude < 1f);
            Assert.Contains("Назад: ", _g.Type("raven back"));
            // back must return to within one unit of where the player stood before home.
            Assert.True(Vector3.Distance(was, P.transform.position) < 1f);
        }

        [Fact]
        public void Tree_ListsTheRavenTreesTheServerPlaced_AndGoesToOne()
        {
            var o = _g.Type("raven tree");
            Assert.Contains("Воронячі дерева (", o);
            Assert.Contains("Mountain", o);
            // "icy" must land on a tree in the Mountain biome; back then returns the player for
            // the other tests.
            o = _g.Type("raven tree go icy");
            Assert.Equal(Heightmap.Biome.Mountain, WorldGenerator.instance.GetBiome(P.transform.position));
            _g.Type("raven back");
        }

        [Fact]
        public void Favour_SetsWhatOdinLeansTo()
        {
            var o = _g.Type("raven favour blood 60");
            Assert.Contains("Кров 60", o);
            Assert.Contains("Одін схиляється до: полювання й битви.", o);
            // Setting blood back to 0 keeps the favour from tilting later tests.
            _g.Type("raven favour blood 0");
        }

        [Fact]
        public void Trial_Done_GivesTheRaven()
        {
            // Giving trial_hugin starts the trial, which the trial report shows as running.
            var o = _g.Type("raven errand give trial_hugin", "raven trial");
            Assert.Contains("триває: True", o);
            o = _g.Type("raven trial done", "/wait 2");
            Assert.Contains("Одін дотримав слова: Хугін тепер твій.", o);
            Assert.Equal("done", Trial.State(P));
            // Clear emptied the bag of ravens, so exactly one Hugin item means the trial itself
            // paid it out.
            Assert.Equal(1, Count("RavenWatch_Hugin"));
            // The trial opens book windows, and they would stay open for the next test otherwise.
            Shut();
        }

        [Fact]
        public void Trial_OutOfTime_Fails_AndOdinLeaves()
        {
            _g.Type("raven errand give trial_munin");
            var o = _g.Type("raven trial fail", "/wait 2");
            Assert.Contains("Випробування провалено: час вийшов. Одін пішов.", o);
            Assert.Equal("failed", Trial.State(P));
            // A failed trial pays nothing, so the bag still holds no Munin.
            Assert.Equal(0, Count("RavenWatch_Munin"));
            Shut();
        }

        [Fact]
        public void Runes_OpenStarGoldNotch_AndReset()
        {
            // Resetting first makes the single open below the only lit rune, which the count 1/24
            // relies on.
            _g.Type("raven runes reset");
            var o = _g.Type("raven runes open");
            Assert.Contains("Руна загорілась: ", o);
            // The rune's name is the text after "Відкрито: " up to the next full stop.
            var rune = o.Split("Відкрито: ")[1].Split('.')[0];
            Assert.Contains(rune + ": 2 іскри", _g.Type("raven runes star " + rune + " 2"));
            Assert.Contains("Золотих рун: 2", _g.Type("raven runes gold 2"));
            Assert.Contains("Зарубок +1. Різа 1/5.", _g.Type("raven runes notch"));
            Assert.Contains("відкрито 1/24", _g.Type("raven runes"));
            // Reset and the report run in one call, so the report already shows 0/24.
            Assert.Contains("відкрито 0/24", _g.Type("raven runes reset", "raven runes"));
        }

        [Fact]
        public void Bind_MadeFromLitRunes_FiresAndUnweaves()
        {
            _g.Type("raven runes reset");
            // Runes are lit until one gives Baldr's or Heimdall's look (a bind needs one) beside another.
            var lit = Enumerable.Range(0, 24).Select(_ => _g.Type("raven runes open").Split("rune ")[1].Split(" opened with «")).Select(x => (Rune: x[0], Look: x[1].Split('»')[0])).ToList();
            // The key rune is the first whose look lacks the f_ prefix. The second rune is the
            // first with a different look: with (a, f_x), (b, y), (c, y), the key is b and the
            // second is a.
            var key = lit.First(r => !r.Look.StartsWith("f_"));
            var o = _g.Type("raven bind make icy " + key.Rune + " " + lit.First(r => r.Look != key.Look).Rune);
            Assert.Contains("Сплетено: ", o);
            Assert.NotEqual("", RuneBook.Of(P).Bind);
            // A rune that is not lit is refused by name.
            Assert.Contains("Руна «nosuch» не горить", _g.Type("raven bind make icy nosuch"));
            Assert.Contains("В'язь вимкнено.", _g.Type("raven bind off"));
            Assert.Contains("В'язь увімкнено.", _g.Type("raven bind on"));
            Assert.Contains("В'язь розплетено.", _g.Type("raven bind clear"));
            Assert.Contains("В'язі нема.", _g.Type("raven bind"));
            // Reset so the lit runes and bind do not carry into other tests.
            _g.Type("raven runes reset");
        }

        [Fact]
        public void Wear_ListsTheRuneLooks_AndOpensTheRuneWorkshop()
        {
            Assert.Contains("Фрея (f, 8): f_inii", _g.Type("raven wear list"));
            Assert.Contains("Тестове вікно: Руни.", _g.Type("raven wear ui"));
            // Typed again so the workshop window does not stay open after the test.
            _g.Type("raven wear ui");
        }

        [Fact]
        public void Gift_OdinDressesTheRavenInAHat()
        {
            // Trust 3 is given before asking for a gift.
            Seat("hugin", 3);
            var o = _g.Type("raven gift h");
            Assert.Contains("Одін передав Хугін: $item_helmet_strawhat.", o);
            // RavenSeat.On with false gives Hugin's shoulder; slot 0 of his outfit must hold the
            // straw hat.
            Assert.Equal("HelmetStrawHat", Outfits.Worn(RavenSeat.On(P, false), 0));
        }

        [Fact]
        public void LostKeepsakes_AreItemsOfTheGame()
        {
            // Each keepsake must exist as an item in ObjectDB, as a prefab in ZNetScene, and
            // localise to its shown name.
            foreach (var (prefab, name) in new[] { ("RavenWatch_LostNecklace", "Загублене намисто"), ("RavenWatch_LostCharm", "Загублений оберіг"), ("RavenWatch_LostPearl", "Загублена перлина") })
            {
                var go = ObjectDB.instance.GetItemPrefab(prefab);
                Assert.NotNull(go);
                Assert.Equal(name, Localization.instance.Localize(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
                Assert.NotNull(ZNetScene.instance.GetPrefab(prefab));
            }
        }

        [Fact]
        public void Hammer_BuildsAPerch_TheRavenFliesToIt_AndRoostCallsItBack()
        {
            // The hammer's build table must offer the perch, Odin's nest and the feeder.
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Select(p => p.name).ToList();
            Assert.Contains("RavenWatch_perch_zherdyna", table);
            Assert.Contains("RavenWatch_nest_hnizdo_odina", table);
            Assert.Contains("RavenWatch_feeder_hodivnytsia", table);
            Seat("hugin", 2);
            // Ten seconds let the seated raven fly in to the shoulder before it is sent anywhere.
            _g.Type("/wait 10");
            // The perch is placed three units in front of the player.
            var perch = Build<PerchView>("RavenWatch_perch_zherdyna", P.transform.forward * 3f);
            // Interact without the modifier sends Hugin; the reply and the next ten seconds are
            // read together.
            var o = Game.Run(() => P.Interact(perch.gameObject, false, false)) + _g.Type("/wait 10");
            Assert.Contains("Хугін полетів на жердину.", o);
            Assert.True(Perches.On(RavenSeat.On(P, false)));
            // roost calls back the one raven sitting on a perch.
            Assert.Contains("Покликано з жердин: 1.", _g.Type("raven roost"));
        }

        [Fact]
        public void Nest_OdinComesToTheRavens_AndTheBowlOffersHisWill()
        {
            Seat("munin", 2);
            _g.Type("/wait 10");
            // The nest goes four units to the player's left so it does not overlap the player.
            var nest = Build<NestView>("RavenWatch_nest_hnizdo_odina", -P.transform.right * 4f);
            // The third argument true is the Munin modifier, so Munin, not Hugin, flies into the
            // nest.
            var o = Game.Run(() => P.Interact(nest.gameObject, false, true)) + _g.Type("/wait 10");
            Assert.Contains("Мунін полетів у гніздо.", o);
            // ready and come bring Odin; fifteen seconds give him time to arrive before the nest's
            // state is read.
            o = _g.Type("raven nest ready", "raven nest come", "/wait 15", "raven nest");
            Assert.Contains("Над гніздом золоте сяйво: Одін змилувався.", o);
            Assert.Contains("Одін над гніздом", o);
            // The bowl zone of the nest (the model has none yet, so one is put on here).
            var bowl = new GameObject("box:bowl").AddComponent<NestBowl>();
            // The bowl finds its nest through View, so it is linked before use.
            bowl.View = nest;
            o = Game.Run(() => bowl.Interact(P, false, false)) + _g.Type("/wait 1");
            Assert.Contains("Прийняти волю Одіна", o);
            Object.Destroy(bowl.gameObject);
            Shut();
            // Munin is still in the nest, so he is called back for the tests after this one.
            _g.Type("raven roost", "/wait 5");
        }

        [Fact]
        public void HomeKey_LeavesTheRavenAtHome_AndTheFeederShowsItsCard()
        {
            Seat("munin", 2);
            _g.Type("/wait 10");
            var perch = Build<PerchView>("RavenWatch_perch_zherdyna", P.transform.forward * 5f);
            var feeder = Build<FeederView>("RavenWatch_feeder_hodivnytsia", P.transform.forward * 6f);
            // Shift and the home key (R) while the player looks at the perch.
            Game.Run(() => P.SetHoverObject(perch.gameObject));
            var o = _g.Type("/key LeftShift+R", "/wait 15");
            Game.Run(() => P.SetHoverObject(null));
            Assert.Contains("Мунін лишився вдома на «Жердина».", o);
            // On with true gives Munin's shoulder, which is empty while he stays at home.
            Assert.Null(RavenSeat.On(P, true));
            o = Game.Run(() => P.Interact(feeder.gameObject, false, false)) + _g.Type("/wait 1");
            // The feeder shows the card of the raven left at home.
            Assert.True(FeederUi.Showing(feeder));
            Assert.Contains("Name: Мунін", o);
            // The feeder card is closed by hiding the inventory screen.
            Game.Run(() => InventoryGui.instance.Hide());
            // E with the Munin modifier on the perch takes him back home.
            Game.Run(() => P.Interact(perch.gameObject, false, true));
            _g.Type("/wait 10");
            // After the modifier interaction Munin is back on the shoulder.
            Assert.NotNull(RavenSeat.On(P, true));
        }
    }
}
