/*
 * Exercises the story system, NPCs, map marks and the developer windows by typing console commands
 * and matching the replies, which mix Ukrainian game text with tagged lines such as [window],
 * [screen] and [console]. Author mode depends on the blueprints folder under config/RavenWatch.
 * WithStory points story/source.txt at a temporary folder holding one test file, reloads scenes
 * and NPCs, then removes the pointer and reloads again. Window commands toggle, so when the first
 * command closes a window left open by an earlier test it is sent once more. Tests that open,
 * spawn or build something mostly undo it before they end.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Xunit;

namespace WeldaVex.Tests
{
    // Story, NPCs, locations, map marks and the developer windows, typed as an admin would.
    [Collection("game")]
    public sealed class StoryTests
    {
        readonly Game _g;
        public StoryTests(Game g) { _g = g; }

        static string Mod => Path.Combine(Paths.ConfigPath, "RavenWatch");

        // Author mode is the folder config/RavenWatch/blueprints, made or removed by hand (each test that makes it removes it after).
        static void Author(bool on)
        {
            string d = Path.Combine(Mod, "blueprints");
            if (on) Directory.CreateDirectory(d);
            else if (Directory.Exists(d)) Directory.Delete(d, true);
        }

        // The author's own story folder (named in config/RavenWatch/story/source.txt) with one file of a
        // kind (npc, quests); runs the lines with it read, then goes back to the built-in files.
        string WithStory(string kind, string text, params string[] lines)
        {
            // The process id keeps this folder apart from another test run's, and each call
            // rewrites rs.txt in it.
            string src = Path.Combine(Path.GetTempPath(), "rs_story_" + Environment.ProcessId);
            Directory.CreateDirectory(Path.Combine(src, kind));
            File.WriteAllText(Path.Combine(src, kind, "rs.txt"), text);
            string file = Path.Combine(Mod, "story", "source.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, src);
            // Both reloads run before the test lines so the new file is read. The reload in
            // finally brings back the built-in files once source.txt is gone.
            try { return _g.Type("raven story scene reload", "raven npc reload") + _g.Type(lines); }
            finally { File.Delete(file); _g.Type("raven story scene reload", "raven npc reload"); }
        }

        [Fact]
        public void Story_FlagsNumbersAndQuests_AreSetOnTheCharacter()
        {
            // Setting 3 and then adding +2 must leave rs_count at 5.
            var o = _g.Type("raven story flag rs_seen", "raven story var rs_count 3", "raven story var rs_count +2", "raven story quest rs_road active");
            Assert.Contains("прапорці: ", o);
            Assert.Contains("rs_seen", o);
            Assert.Contains("rs_count=5", o);
            Assert.Contains("rs_road active", o);
            // An unknown state is refused with a usage line listing the allowed states.
            Assert.Contains("Стан: active | done | failed | -", _g.Type("raven story quest rs_road maybe"));
        }

        [Fact] // «before» takes the thing alone, its metres left to the defaults
        public void Condition_BeforeAThing_NeedsNoMetres()
        {
            Assert.DoesNotContain("мало слів", _g.Type("raven story check before hall"));
        }

        [Fact] // a text read first for the world (where it cannot hold) still holds for the player
        public void Condition_ReadForTheWorldFirst_StillHoldsForThePlayer()
        {
            bool me = false;
            // The first call has no player and true as its last argument. The second must still
            // judge the negated flag true for the local player, so the first result must not carry
            // over to it.
            Game.Run(() => { StoryCond.Holds(null, "!flag rs_cache_never", null, true);
                             me = StoryCond.Holds(Player.m_localPlayer, "!flag rs_cache_never", null, false); });
            Assert.True(me);
        }

        [Fact]
        public void Quest_FromTheStoryFiles_StartsJumpsAndIsForgotten()
        {
            // Stage go waits on a flag that is never set, so the quest stays there until jump
            // moves it to end. Forget then leaves it not started.
            var o = WithStory("quests", "[quest rs_road]\nname: Дорога\n[stage go]\ngoal: Дійди до каменю\nwait: flag rs_never\n[stage end]\ngoal: Кінець\n",
                "raven story start rs_road", "/wait 1", "raven story jump rs_road end", "/wait 1", "raven story forget rs_road");
            Assert.Contains("rs_road: active · go — Дійди до каменю", o);
            Assert.Contains("rs_road: done", o);
            Assert.Contains("rs_road: не почато", o);
        }

        [Fact] // a server quest's stage with ways waits for a way and goes where that way leads
        public void ServerQuest_AStageWithWays_GoesByTheWayTaken()
        {
            // Setting rs_ways_left sends the pick stage along the left way to went_left. Both went
            // stages wait on a flag that is never set, so the quest is still there when the quests
            // are listed.
            var o = WithStory("quests", "[quest rs_ways]\nname: Розвилка\nowner: server\n[stage pick]\nchoice: rs_ways_pick\n"
                + "[way left]\ngoal: Ліворуч\nwait: flag rs_ways_left\nnext: went_left\n[way right]\ngoal: Праворуч\nwait: flag rs_ways_right\nnext: went_right\n"
                + "[stage went_right]\ngoal: Праворуч\nwait: flag rs_never\n[stage went_left]\ngoal: Ліворуч\nwait: flag rs_never\n",
                "raven story start rs_ways", "/wait 2", "raven story flag rs_ways_left", "/wait 3", "raven story quests");
            Assert.Contains("rs_ways: active · went_left", o);
        }

        [Fact]
        public void Scene_PlaysItsStepsToTheEnd()
        {
            // Six seconds covers the one-second fade out, wait and fade in. Flagging rs_after
            // afterwards prints the flag list, which must then hold the flag set by the scene's
            // last step.
            var o = WithStory("scenes", "[scene rs_show]\nbars on\nmsg Сцена іде\nfade out 1\nwait 1\nfade in 1\nbars off\ndo flag rs_scene_seen\n",
                "raven story scene rs_show", "/wait 6", "raven story flag rs_after");
            Assert.Contains("Сцена «rs_show» пішла.", o);
            Assert.Contains("[centre] Сцена іде", o);
            Assert.Matches(@"прапорці: .*rs_scene_seen", o);
        }

        [Fact] // A scene's step walks the player to its place
        public void Scene_WalksThePlayerToItsPlace()
        {
            var o = WithStory("scenes", "[scene rs_walk]\nplayer go sky 1\n", "raven story scene rs_walk", "/wait 20");
            // The walk report must show the player standing under one metre from the spot, and no
            // HELD line may appear.
            Assert.Matches(@"walked \d+\.\d m in [0-9.]+ s; stands 0\.\d\d m from the spot", o);
            Assert.DoesNotContain("HELD", o);
        }

        [Fact]
        public void AuthorTools_SleepWithoutTheBlueprintsFolder()
        {
            // With the folder removed, each author command must answer that its tool sleeps.
            Author(false);
            var o = _g.Type("raven story", "raven hall", "raven blueprint list");
            Assert.Contains("Вікно сюжету спить: немає теки", o);
            Assert.Contains("Вікно локацій спить", o);
            Assert.Contains("Креслення сплять", o);
        }

        [Fact]
        public void StoryWindow_OpensFromTheConsole_AndF9ClosesIt()
        {
            Author(true);
            try
            {
                var o = _g.Type("raven story ui", "/wait 1");
                // If the window was left open, the first command has closed it, so the command is
                // sent once more.
                if (o.Contains("Вікно сюжету закрито")) o = _g.Type("raven story ui", "/wait 1");
                Assert.Contains("Вікно сюжету відкрито", o);
                Assert.Contains("[window] Ворони: сюжет", o);
                _g.Type("/key F9", "/wait 1");
                // Opening again after F9 proves that F9 had closed the window, and the command
                // that follows closes it for the next tests.
                Assert.Contains("Вікно сюжету відкрито", _g.Type("raven story ui")); // F9 had closed it
                _g.Type("raven story ui");
            }
            finally { Author(false); }
        }

        [Fact]
        public void LocationsWindow_F10_ShowsTheAuthorsLocations()
        {
            Author(true);
            try
            {
                // One location is written into the blueprints list, and the scenes are reloaded so
                // F10 shows it.
                File.WriteAllText(Path.Combine(Mod, "blueprints", "locations.list.txt"), "loc rs_hall\n");
                _g.Type("raven story scene reload");
                var o = _g.Type("/key F10", "/wait 1");
                if (!o.Contains("[window] Локації сюжету")) o = _g.Type("/key F10", "/wait 1");
                Assert.Contains("[window] Локації сюжету: rs_hall", o);
                Assert.DoesNotContain("Exception", o);
                // raven hall toggles the same window, so here it closes it.
                Assert.Contains("Вікно «Локації сюжету» закрито", _g.Type("raven hall"));
            }
            finally { Author(false); _g.Type("raven story scene reload"); }   // the shipped places again
        }

        [Fact]
        public void Blueprint_LevelsTheGround_AndPutsItBack()
        {
            Author(true);
            try
            {
                // Nothing is built within 20 m, so saving is refused. The ground is then levelled
                // with 3 and the change undone.
                Assert.Contains("У колі 20 м немає жодного будівельного елемента", _g.Type("raven blueprint save rs_none"));
                Assert.Contains("земля вирівняна", _g.Type("raven blueprint ground 3"));
                Assert.Contains("Земля — як була.", _g.Type("raven blueprint ground undo"));
            }
            finally { Author(false); }
        }

        [Fact]
        public void Npc_SpawnsFromTheAuthorsFile_AndIsPinnedOnTheMap()
        {
            var o = WithStory("npc", "[npc rs_folk]\nname: Рагна\nbody: human\n", "raven npc spawn rs_folk", "/wait 2", "raven npc list");
            Assert.Contains("З'явився: rs_folk", o);
            Assert.Contains("[screen] name: Рагна", o);
            Assert.Contains("rs_folk — Рагна · human", o);
            // At least one NPC must be alive nearby, since the count must start with a digit from
            // 1 to 9.
            Assert.Matches(@"Живі поруч \([1-9]", o);
            _g.Type("raven npc removeall");
        }

        [Fact]
        public void Rescue_PutsAPersonInNeedNearby_WithAMapMark()
        {
            // removeall is typed inside the story run, before the built-in files come back.
            var o = WithStory("npc", "[npc rs_settler]\nname: Поселенець\ngenerated: yes\n", "raven npc rescue astray", "/wait 3", "raven npc list", "raven npc removeall");
            Assert.Contains("Людина в біді (заблукали) — 12 м звідси.", o);
            Assert.Contains("[screen] name: Людина в біді: заблукали", o);
            Assert.Matches(@"rs_settler · \d+ м · мій · Scene", o); // the one in need came to life and keeps its scene
        }

        [Fact]
        public void TestWindow_OpensOnTheAskedTab_AndCloses()
        {
            var o = _g.Type("raven sounds", "/wait 1");
            // Same toggle as the story window: a window left open is closed by the first command,
            // so the command is sent again.
            if (o.Contains("Тестове вікно закрито")) o = _g.Type("raven sounds", "/wait 1");
            Assert.Contains("Тестове вікно: Звуки", o);
            Assert.Contains("[window] Ворони: тест", o);
            Assert.Contains("Оновити список", o);   // the Sounds tab's own panel
            Assert.Contains("Тестове вікно закрито.", _g.Type("raven sounds"));
        }

        [Fact]
        public void Workshop_TabShowsTheWorkshop()
        {
            var o = _g.Type("raven workshop", "/wait 1");
            if (o.Contains("Тестове вікно закрито")) o = _g.Type("raven workshop", "/wait 1");
            Assert.Contains("Тестове вікно: Майстерня", o);
            Assert.Contains("Майстерня воронів", o);
            Assert.DoesNotContain("Exception", o);
            _g.Type("raven workshop");
        }

        [Fact] // A model of a game part, named in its field, is saved as models/<name>.txt
        public void Workshop_AModelOfAGamePart_IsNamedAndSaved()
        {
            string file = Path.Combine(Mod, "models", "rs_model.txt");
            var o = _g.Type("raven workshop", "/wait 1");
            if (o.Contains("Тестове вікно закрито")) o = _g.Type("raven workshop", "/wait 1");
            try
            {
                // The workshop must list its parts as two positive counts.
                Assert.Matches(@"[1-9]\d* з [1-9]\d*\. Клік — додати", o);
                // Saving a new model with no name is refused.
                Assert.Contains("Спершу дай моделі назву.", _g.Type("/click Нова", "/click Зберегти", "/wait 1"));
                // The part is added, the name field is clicked and typed into, and then the save
                // button is clicked under its starred label.
                o = _g.Type("/click Amber", "/click Назва", "/type rs_model", "/click Зберегти *", "/wait 1");
                Assert.Contains("Збережено: rs_model.txt", o);
                // The saved file must list the Amber part.
                Assert.Contains("part Amber ", File.ReadAllText(file));
            }
            finally { File.Delete(file); _g.Type("/click Нова", "raven workshop"); }
        }

        [Fact] // The raven's body is read for its zones and bones, and its icon is made from the model
        public void Looks_DiagAndBones_ReadTheRavensBody()
        {
            // Three reports come from one run: body size and share, bone zones such as Neck on
            // body and Jaw on beak, and the icon rebuild for Hugin.
            var o = _g.Type("raven looks diag", "raven looks bones", "raven icons");
            Assert.Matches(@"Хугін: \d+×\d+, тіло [0-9.,]+%", o);
            Assert.Contains("Neck=body", o);
            Assert.Contains("Jaw=beak", o);
            Assert.Contains("Hugin: ok", o);
        }

        [Fact]
        public void Perf_ReportsTheFrameCostAfterTenSeconds()
        {
            // Eleven seconds outlasts the ten-second measure, so the average frame cost is
            // printed.
            var o = _g.Type("raven perf", "/wait 11");
            Assert.Contains("Міряю 10 с", o);
            Assert.Matches(@"\[console\] RavenWatch: у середньому [0-9.]+ мс на кадр", o);
        }

        [Fact]
        public void DevReports_StudioNetsizeJoltAudio()
        {
            // The studio folder is made before the studio report is asked for.
            Directory.CreateDirectory(Path.Combine(Mod, "studio"));
            var o = _g.Type("raven studio", "raven netsize", "raven jolt report", "raven audio");
            Assert.Contains("Студія працює", o);
            Assert.Matches(@"\d+ Б, [0-9.,]+ КБ/с у русі", o);
            // Jolt measuring is off, so its report refuses.
            Assert.Contains("Не міряю: raven jolt on.", o);
            Assert.Contains("Нічого не звучить.", o);
        }

        [Fact]
        public void StoryScene_AJoinedPlayerBeside_SeesItsFirstLine()
        {
            // The second player is joined only when not already present.
            if (ZNet.instance.GetPeerByPlayerName("Bjorn") == null) _g.Type("/join Bjorn", "/wait 3");
            // Hearts loaded before the test are noted, so only the one built here is destroyed
            // afterwards.
            var hearts = NpcHeart.Loaded.ToList();
            try
            {
                // Forgetting the heart's story first lets its scene play again when the heart is
                // built.
                var o = _g.Type("raven story forget sertse_oseli", "/build RavenWatch_heart_sertse_oseli", "/wait 6");
                Assert.Contains("[Bjorn] Серце оселі ожило.", o);   // the scene's first line, on his screen too
            }
            finally
            {
                _g.Type("/leave Bjorn");
                Game.Run(() => { foreach (var h in NpcHeart.Loaded.Except(hearts).ToList()) ZNetScene.instance.Destroy(h.gameObject); });
            }
        }
    }
}
