/*
 * Drives the admin console's raven verbs and the send window through the shared Game fixture, then
 * checks the lines tagged console, chat or a player's name in the text Type returns. All tests
 * share one game, so the helpers make sure Hugin is worn or a player is joined before relying on
 * it. Finally blocks make joined players leave and put the window back, so later tests find the
 * same state.
 */
using System.Linq;
using WeldaVex;
using Xunit;

namespace WeldaVex.Tests
{
    // The admin's "raven ..." console verbs and the "send a raven" window.
    [Collection("game")]
    public sealed class AdminTests
    {
        readonly Game _g;
        /// <summary>
        /// xUnit hands every test class in the game collection the same Game instance, so whatever
        /// one test changes in the world carries into the next.
        /// </summary>
        public AdminTests(Game g) { _g = g; }

        // Hugin on the local player's shoulder, bought from the console if he has none on.
        ItemDrop.ItemData Hugin()
        {
            RavenItem.Worn(Player.m_localPlayer, out var h, out _);
            // If none is worn, the /use line puts the new Hugin on, and the three-second wait
            // gives that time before Worn is asked again; Assert.NotNull fails the test if he
            // still isn't there.
            if (h == null) { _g.Type("raven give hugin", "/use RavenWatch_Hugin", "/wait 3"); RavenItem.Worn(Player.m_localPlayer, out h, out _); }
            Assert.NotNull(h);
            return h;
        }

        // A player joined on his own client; what his bag holds is read there (/use says when it lacks the thing).
        void Joined(string name) { if (ZNet.instance.GetPeerByPlayerName(name) == null) _g.Type("/join " + name); }
        /// <summary>
        /// /as runs /use on that player's client, and the absence of the "no … in the bag" line is
        /// taken as proof he holds it; any other reply counts as holding.
        /// </summary>
        bool Has(string name, string prefab) => !_g.Type("/as " + name + " /use " + prefab).Contains("[host] no " + prefab + " in the bag");

        [Fact]
        public void RemoteRun_RunsOnThatPlayerAndAnswersInConsoleAndChat()
        {
            Joined("Bjorn");
            try
            {
                // @Bjorn runs the command on Bjorn's client, and the one-second wait lets his
                // answer reach both the host console and chat, each prefixed with his name.
                var o = _g.Type("raven give hugin @Bjorn", "/wait 1");
                Assert.Contains("[console] [Bjorn] Видано: Ворон Хугін ×1", o);
                Assert.Contains("[chat] [Bjorn] Видано: Ворон Хугін ×1", o);
                Assert.True(Has("Bjorn", "RavenWatch_Hugin"));
            }
            finally { _g.Type("/leave Bjorn"); }
        }

        [Fact]
        public void RemoteRun_ToAnAbsentPlayer_IsRefused()
        {
            // No answer window left open by an earlier remote command: the host's own reply must come inside this one's.
            HarmonyLib.AccessTools.Field(typeof(Commands), "_answerUntil").SetValue(null, -1f);
            Assert.Contains("[console] raven: гравця Nobody немає на сервері", _g.Type("raven info @Nobody", "/wait 1"));
        }

        [Fact]
        public void Give_PutsTheNamedRavenInTheBag()
        {
            var bag = Player.m_localPlayer.GetInventory();
            // Counting before and after keeps the check right even when earlier tests left Munins
            // in the bag: asking for 2 must raise the count by exactly 2.
            int before = bag.CountItems("$rw_item_munin");
            Assert.Contains("[console] Видано: Ворон Мунін ×2", _g.Type("raven give munin 2"));
            Assert.Equal(before + 2, bag.CountItems("$rw_item_munin"));
            // With no count given, the reply shows one raven given.
            Assert.Contains("[console] Видано: Ворон Хугін ×1", _g.Type("raven give hugin"));
        }

        [Fact]
        public void Inspect_ShowsPerksCooldownsAndResets()
        {
            Hugin();
            // All five verbs run in one Type call, so each assertion below only needs its text
            // somewhere in the combined output, in any order.
            var o = _g.Type("raven info", "raven perks", "raven ready", "raven director", "raven sit");
            Assert.Contains("[console] Хугін: благо ", o);
            Assert.Contains("Перезарядки: Думка Хугіна готова", o);
            Assert.Contains("Хугін, блага: skill, stealth", o);
            Assert.Contains("[console] Перезарядки дарів і образи воронів", o);
            Assert.Contains("[console] Режисер: за 10 хв сказано", o);
            Assert.Contains("[console] Система сидіння:", o);
        }

        [Fact]
        public void Progression_SetsStrengthTrustAndTraining()
        {
            var h = Hugin();
            // h picks Hugin: power sets strength 40, trust sets level 3 with 5 points, and train
            // sets training 12, which the reply shows against a cap of 30.
            var o = _g.Type("raven power h 40", "raven trust h 3 5", "raven train h 12");
            Assert.Contains("[console] Сила — Хугін: 40", o);
            Assert.Contains("[console] Хугін: довіра рівня 3, очки 5/", o);
            Assert.Contains("[console] Хугін: вишкіл 12/30", o);
            // Trust and Strike read the values back from the item, so this checks what was stored,
            // not only what was printed.
            Assert.Equal(3, Trust.Level(h));
            Assert.Equal(12, Strike.Level(h));
        }

        [Fact]
        public void Gift_BelowTrustThree_IsRefused()
        {
            Hugin();
            // Trust 2 is set first, so the gift request falls below the levels 3 to 6 named in the
            // refusal.
            var o = _g.Type("raven trust h 2", "raven gift h");
            Assert.Contains("[console] Дарунки від Одіна бувають на рівнях 3–6, а в Хугін 2-й.", o);
        }

        [Fact]
        public void Character_SetsPerksAndWingTempo()
        {
            var h = Hugin();
            var o = _g.Type("raven perk h carry noise", "raven wing h 1.05");
            Assert.Contains("до вантажопідйомності, тягар +", o);
            Assert.Contains("[console] Хугін: темп 1.05", o);
            // The stored RavenWatch_bonus string must begin with carry=, the first perk named in
            // the command.
            Assert.StartsWith("carry=", h.m_customData["RavenWatch_bonus"]);
        }

        [Fact]
        public void Hunger_SetsSatietyAndStarves()
        {
            var h = Hugin();
            _g.Type("raven trust h 1");
            Assert.Contains("[console] Хугін: ситість 40 (просить їсти), улюблена: ", _g.Type("raven sat 40 h"));
            Assert.Contains("[console] Хугін голодує (ситість 0)", _g.Type("raven starve h"));
            // Satiety.Value reads the item, so 0 shows that starve stored the value and did not
            // only print it.
            Assert.Equal(0f, Satiety.Value(h));
            // Satiety goes back to 60 so that later tests sharing this Hugin don't find him
            // starving.
            _g.Type("raven sat 60 h");
        }

        [Fact]
        public void Memory_ForgetGuideAndWipe()
        {
            Joined("Sigrid");
            try
            {
                // forget and guide run on the host, while give and wipe carry @Sigrid and run on
                // her client, where wipe acts only with yes.
                var o = _g.Type("raven forget meadows", "raven guide", "raven give hugin @Sigrid", "/wait 1", "raven wipe yes @Sigrid", "/wait 1");
                Assert.Contains("Meadows: спогадів воронів", o);
                Assert.Contains("гра забула біом: так", o);   // he stands in the meadows, so the game knew them
                Assert.Contains("[console] Провідник розповість усе знову", o);
                Assert.Contains("[console] [Sigrid] Хугін: забрано воронів ", o);
                // After wipe yes, her bag on her own client no longer holds a Hugin.
                Assert.False(Has("Sigrid", "RavenWatch_Hugin"));
            }
            finally { _g.Type("/leave Sigrid"); }
        }

        [Fact]
        public void Wipe_WithoutYes_OnlyExplains()
        {
            Hugin();
            // Without yes, wipe only prints its usage line, and the worn Hugin is still found
            // afterwards.
            Assert.Contains("[console] raven wipe yes — стерти", _g.Type("raven wipe"));
            RavenItem.Worn(Player.m_localPlayer, out var h, out _);
            Assert.NotNull(h);
        }

        [Fact]
        public void SendWindow_SendsARavenToTheChosenPlayer()
        {
            Joined("Bjorn");
            try
            {
                // Insert toggles the window, so it is pressed only when the window is closed; on
                // an open window it would shut it.
                if (!Plugin.Instance.WindowOpen) _g.Type("/key Insert");
                // The clicks pick Bjorn, press the send button carrying his name, wait for the
                // answer and close; the window's texts come out in the output joined by |.
                var o = _g.Type("/click Bjorn", "/click Надіслати: Bjorn", "/wait 3", "/click Закрити");
                Assert.Contains("Надіслати ворона | Кому:", o);
                // On a host the server answers at once, and its answer stays in the window.
                Assert.Contains("Надіслати: Bjorn | Хугін вирушив. | Закрити", o);
                // Bjorn's own client logs the visit, which proves the raven reached him and not
                // only that the host's window said so.
                Assert.Contains("[Bjorn] [info] RavenWatch: Raven visit from server: Hugin", o);
            }
            finally { _g.Type("/leave Bjorn"); }
        }

        [Fact] // The title and the text typed into the window's fields are what Munin says
        public void SendWindow_TheTypedTitleAndText_AreWhatMuninSays()
        {
            if (!Plugin.Instance.WindowOpen) _g.Type("/key Insert");
            try
            {
                // Clear empties both fields first. Then the mode that waits for E, Munin and
                // Ragnar are picked, and each field is clicked before /type so the text goes into
                // that field.
                _g.Type("/click Очистити", "/click Звичайний (чекає на E)", "/click Мунін", "/click Ragnar",
                    "/click Над головою (порожньо — випадкова фраза Муніна):", "/type Слухай, Рагнаре",
                    "/click Після розмови (порожньо — випадкова фраза Муніна):", "/type Іди додому.");
                // Thirty seconds give Munin time to arrive, E starts the talk, and ten more
                // seconds let the line after the talk show.
                var o = _g.Type("/click Надіслати: Ragnar", "/click Закрити", "/wait 30", "/key E", "/wait 10");
                // The title and the text come out as one line, colour tags around the colon
                // included, so a change in that markup fails this check.
                Assert.Contains("Слухай, Рагнаре</color></b><b><color=#FF6A55>:</color></b> Іди додому.", o);
            }
            finally
            {
                // The close click in the try may have shut the window, so it is opened again if
                // needed before being reset.
                if (!Plugin.Instance.WindowOpen) _g.Type("/key Insert");
                _g.Type("/click Хугін", "/click Очистити", "/click Закрити");   // the window as it was: Hugin, empty fields
            }
        }
    }
}
