/*
 * Plays a settlement's Heart, the settlers' phrase book, a hungry rescue, a story place, the vigil
 * and guide errands, the body clips and author mode through the shared game host. Tests type
 * console commands and keys, then match the printed text. Every test that spawns settlers, builds
 * pieces or moves the player undoes it in finally, because the host and world carry over to the
 * next test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // A settlement's Heart, the settlers' phrase book, a hungry one in need, the story place, the vigil and follow
    // errands, the body clips and author mode, as a player meets them.
    [Collection("game")]
    public sealed class PlacesTests
    {
        readonly Game _g;
        public PlacesTests(Game g) { _g = g; }

        static Player P => Player.m_localPlayer;

        [Fact]
        public void Heart_ShiftE_NamesIt_E_ShowsItsBoard_AndASettlerIsOfferedIt()
        {
            _g.Type("/build RavenWatch_heart_sertse_oseli", "/wait 1");
            try
            {
                // Shift+E on the Heart renames it; the next look finds it under its new name, and
                // E opens its board.
                var o = _g.Type("/look Серце оселі", "/key LeftShift+E", "/type Вороняча Оселя", "/key Return", "/look Вороняча Оселя", "/key E", "/wait 1");
                Assert.Contains("Text: ВОРОНЯЧА ОСЕЛЯ", o);   // its board, under its new name
                Assert.Contains("Text: Назва поселення", o);
                // The wait lets the Heart census pick up the renamed Heart before a settler is
                // offered it.
                _g.Type("/key Escape", "/wait 25");       // the world's census of Hearts is walked every 20 s
                o = _g.Type("raven npc removeall", "raven npc spawn poselenets", "/wait 2", "/look RavenWatch_npc", "/key E", "/wait 1",
                            "/click Живи на моїй базі й працюй зі мною.", "/wait 1");
                // The regex accepts either gender form of the "go to the settlement" line.
                o = _g.Type("/click " + Regex.Match(o, @"Text: (Іди сама? до оселі\.)").Groups[1].Value, "/wait 1");
                Assert.Contains("Text: До «Вороняча Оселя»", o);
            }
            finally
            {
                _g.Type("/key Escape", "/look", "raven npc removeall");
                // ToList takes a copy first, so destroying Hearts does not change the list being
                // walked.
                Game.Run(() => { foreach (var h in NpcHeart.Loaded.Where(h => h.Name == "Вороняча Оселя").ToList()) ZNetScene.instance.Destroy(h.gameObject); });
            }
        }

        [Fact]
        public void Settler_Replies_ArePhrasesOfTheBook()
        {
            try
            {
                var o = _g.Type("raven npc removeall", "raven npc spawn poselenets", "/wait 2", "/look RavenWatch_npc", "/key E", "/wait 1");
                // The player's side of the reply comes from the say_bye phrase, not a fixed
                // string.
                Assert.Contains("Text: Бувай.", o);                        // {@say_bye}, the player's side
                o = _g.Type("/click Живи на моїй базі й працюй зі мною.", "/wait 1");
                Assert.Contains("Text: «Добре, піду до тебе. А куди?»", o); // {@hire_yes}, his
                // «…» must not appear, so the settler's line came from the book.
                Assert.DoesNotContain("«…»", o);
            }
            finally { _g.Type("/key Escape", "/look", "raven npc removeall"); }
        }

        [Fact]
        public void Rescue_Hungry_IsFedADish_AndSaved()
        {
            var bag = P.GetInventory();
            // Every CookedMeat is removed first, so the settler starts with no dish on offer.
            Game.Run(() => { foreach (var it in bag.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "CookedMeat").ToList()) bag.RemoveItem(it); });
            try
            {
                var o = _g.Type("raven npc removeall", "raven npc rescue hungry", "/wait 2");
                Assert.Contains("Людина в біді (голодує)", o);
                Assert.Contains("in need («hungry»), 0 foes", o);
                o = _g.Type("/look RavenWatch_npc", "/key E", "/wait 1");
                // With no dish the player can only promise food.
                Assert.Contains("Text: Зачекай, я принесу тобі поїсти.", o);   // no dish in the bag
                Assert.DoesNotContain("Живи на моїй базі", o);
                // Spawning CookedMeat gives the player a dish, and a new talk offers it.
                o = _g.Type("/key Escape", "/spawn CookedMeat", "/wait 1", "/look RavenWatch_npc", "/key E", "/wait 1");
                o = _g.Type("/click Ось, поїж.", "/wait 2");
                Assert.Contains("poselenets: saved", o);
                // Feeding consumes the only CookedMeat.
                Assert.DoesNotContain(bag.GetAllItems(), i => i.m_dropPrefab != null && i.m_dropPrefab.name == "CookedMeat");
            }
            finally { _g.Type("/key Escape", "/look", "raven npc removeall"); }
        }

        [Fact]
        public void StoryPlace_IsBuiltWhereTheWorldPlacedIt_ShowsItsPin_AndKeepsRaidsOff()
        {
            var was = P.transform.position;
            try
            {
                // Thirty seconds let the place be built around the player before where reports it.
                var o = _g.Type("raven story tp hall", "/wait 30", "raven story where hall");
                Assert.Contains("hall: ", o);
                Assert.Contains(", 0 м від тебе", o);
                // The place's KeyBuilt global key marks it as built.
                Assert.True(ZoneSystem.instance.GetGlobalKey(Locs.Get("hall").KeyBuilt), o);
                // A fire_pit piece must stand within six units of the player.
                Assert.Contains(Object.FindObjectsOfType<Piece>(), pc => pc.name.StartsWith("fire_pit") && Utils.DistanceXZ(pc.transform.position, P.transform.position) < 6f);
                Assert.Contains(Object.FindObjectsOfType<TMPro.TMP_Text>(), t => t.text == "Вогнище Варти");   // its map pin
                // A raid looks for its spot near the players: none is given to it here.
                var points = typeof(RandEventSystem).GetMethod("GetValidEventPoints", BindingFlags.Instance | BindingFlags.NonPublic);
                List<Vector3> got = null;
                // GetValidEventPoints is private and reached by reflection; it gets a blank
                // RandomEvent and the current player list. The printed log is kept in o.
                o = Game.Run(() => got = (List<Vector3>)points.Invoke(RandEventSystem.instance, new object[] { new RandomEvent(), ZNet.instance.GetPlayerList() }));
                // No spot is offered, because the only one found lies in a story place.
                Assert.Empty(got);
                Assert.Contains("Raid: 1 spot(s) in a place of the story not offered to it", o);
            }
            finally { Game.Run(() => P.transform.position = was); _g.Type("/wait 1"); }
        }

        [Fact]
        public void Errands_OfTheVigil_AndOfTheGuide_AreBuiltIn()
        {
            // Any running errand is dropped so the list and gives below start clean.
            _g.Type("raven errand drop");
            try
            {
                var list = _g.Type("raven errand list");
                Assert.Contains("h_guide — Хугін знає дорогу · hugin", list);
                Assert.Contains("m_guide — Мунін веде на звіра · munin", list);
                Assert.Contains("h_vigil — Варта біля каменя · hugin", list);
                var o = _g.Type("raven errand give m_vigil", "raven errand");
                Assert.Contains("Дано: m_vigil.", o);
                Assert.Contains("Нічна варта (Мунін)", o);
                Assert.Contains("Вартуй уночі в рунному колі — 3 хв", o);
                // Each step's first entry names its kind; the vigil must hold a "hold" step.
                Assert.Contains(Errands.Of(P).Def.Steps, s => s[0] == "hold");
                // Two seconds let the guide's route to the runestone be laid out before it is
                // read.
                o = _g.Type("raven errand drop", "raven errand give h_guide", "/wait 2", "raven errand");
                Assert.Contains("Хугін знає дорогу (Хугін)", o);              // its route laid out to the runestone
                Assert.Contains("Дійди до рунного кілка на місці старту й скажи ворону «Веди мене»", o);
                Assert.Contains("Дійди до позначеного на мапі каменя й прочитай його", o);
                // The guide errand must include a "follow" step.
                Assert.Contains(Errands.Of(P).Def.Steps, s => s[0] == "follow");
            }
            finally { _g.Type("raven errand drop"); }
        }

        [Fact]
        public void Stage_ListsTheClipsTheCodePlays_AndPlaysOne()
        {
            var o = _g.Type("raven stage");
            foreach (var clip in new[] { "fate_offer_r", "fire_warm", "wash_raven", "wings_takeoff", "wings_land", "wings_beat", "wings_brake", "arm_hold_l", "feed_r", "pair_load", "beast_wake" })
                Assert.Matches(@"Кліпи: .*\b" + clip + @"\b", o);
            Assert.Contains("На сцені: wings_brake ×1", _g.Type("raven stage wings_brake"));
            // Stopping the stage removes the playing clip.
            Assert.Contains("Сцену знято.", _g.Type("/wait 1", "raven stage stop"));
        }

        [Fact]
        public void AuthorMode_TheFolder_OpensTheWindows_AndBlueprintsAreSavedPlacedAndUndone()
        {
            var was = P.transform.position;
            // Author mode reads Blueprint.Root, so the folder is made first and deleted in
            // finally.
            Directory.CreateDirectory(Blueprint.Root);
            try
            {
                // 150 units along z, the perch and blueprint have room and cannot catch pieces
                // built elsewhere.
                Game.Run(() => P.transform.position = was + new Vector3(0f, 0f, 150f));   // ground where nothing is built yet
                _g.Type("/wait 1");
                var o = _g.Type("raven story ui", "/wait 1");
                Assert.Contains("Вікно сюжету відкрито.", o);
                Assert.Contains("[window] Ворони: сюжет", o);
                _g.Type("/key F9");
                Assert.Contains("Вікно «Локації сюжету» відкрито (F10).", _g.Type("raven hall"));
                _g.Type("/key F10");                                                                       // F10 shuts it
                // F10 toggles the window: the first press shuts it, the second opens it.
                Assert.Contains("[window] Локації сюжету", _g.Type("/key F10"));                           // and opens it
                Assert.Contains("Вікно «Локації сюжету» закрито.", _g.Type("raven hall"));
                // The one perch built here is what the blueprint saves.
                _g.Type("/build RavenWatch_perch_zherdyna");
                Assert.Contains("Креслення «wv_test» збережено: 1 елементів", _g.Type("raven blueprint save wv_test 3"));
                Assert.Contains("wv_test — 1 елементів", _g.Type("raven blueprint list"));
                Assert.Contains("Креслення «wv_test» поставлено: 1 елементів", _g.Type("raven blueprint place wv_test", "/wait 3"));
                // undo removes the one placed element.
                Assert.Contains("Прибрано 1 елементів «wv_test»", _g.Type("raven blueprint undo", "/wait 2"));
            }
            finally
            {
                Game.Run(() =>
                {
                    // Perches within ten units are destroyed; ToList copies them before
                    // destruction.
                    foreach (var pc in Object.FindObjectsOfType<Piece>().Where(pc => pc.name.StartsWith("RavenWatch_perch_zherdyna") && Utils.DistanceXZ(pc.transform.position, P.transform.position) < 10f).ToList())
                        ZNetScene.instance.Destroy(pc.gameObject);
                    P.transform.position = was;
                });
                // Removes the folder and everything saved in it.
                Directory.Delete(Blueprint.Root, true);
                _g.Type("/wait 1");
            }
            // With the folder gone, list reports that there is none.
            Assert.Contains("Креслення сплять: немає теки", _g.Type("raven blueprint list"));
        }
    }
}
