/*
 * Exercises the raven mod's Book of Ravens, its key bindings, the orders and gifts rings, the
 * radial menu group, the raven tooltip, server settings sent to a joining player, the icon copies
 * and the admin window's mute tick, all through the shared Game fixture. Each test feeds console
 * commands and scripted actions (lines starting with "/", such as /key, /click, /wait, /spawn) to
 * Game.Type and checks the text it returns or the static state of the mod's classes. Being in the
 * "game" collection, these tests run one at a time over one world, so each begins from a known
 * raven state through Hugin() or Munin() and puts keys, windows and forms back in finally blocks
 * so later tests start the same way.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // The Book of Ravens, its keys, the rings, the radial group, the tooltip, and the server's
    // settings and mute as a joined player and the admin window see them.
    [Collection("game")]
    public sealed class BookTests
    {
        /// <summary>
        /// Shared by every test in the "game" collection; Type runs its lines in order and returns
        /// text that the asserts search for screen, centre and log lines.
        /// </summary>
        readonly Game _g;
        public BookTests(Game g) { _g = g; }

        // An awake Hugin alone on the shoulder (the book is then the player's), arrived, with no window open.
        string Hugin()
        {
            string o = "";
            var munin = RavenSeat.On(Player.m_localPlayer, true);
            if (munin != null) Game.Run(() => RavenSeat.TakeOff(Player.m_localPlayer, munin, false));   // a Munin left by an earlier test changes the book's and the rings' pages
            // A raven is given and used only when none is worn, so a Hugin kept from an earlier
            // test is reused rather than added to.
            if (Trust.Worn(false) == null) o += _g.Type("raven give hugin", "/use RavenWatch_Hugin");
            // Trust 1 is what makes the first page read level 1 of 7, as the book test asserts.
            o += _g.Type("raven trust h 1", "raven power h 100", "/wait 20");
            // Open windows and a leftover hover are cleared so the keys B, J and Q pressed by the
            // tests reach the mod and not a window or a hovered thing.
            if (RavenBook.IsOpen) RavenBook.Close();
            if (OrdersMenu.IsOpen) OrdersMenu.CloseNow();
            if (StoreGui.IsVisible()) StoreGui.instance.Hide();   // a trader or a hover left by another test
            Player.m_localPlayer.SetHoverObject(null);
            return o;
        }

        [Fact]
        public void RavenBook_OpensWithItsTabs_AndTurnsItsPages()
        {
            Hugin();
            // Tabs are found and clicked by their shown Ukrainian labels, so rewording the book
            // breaks these asserts.
            var o = _g.Type("raven book", "/click Ворони");
            Assert.True(RavenBook.IsOpen);
            // Only texts active in the hierarchy count, so labels on hidden pages cannot satisfy
            // the tab asserts.
            var shown = Object.FindObjectsOfType<TMPro.TMP_Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text).ToList();
            Assert.Contains("КНИГА ВОРОНІВ", shown);
            foreach (var tab in new[] { "Ворони", "Дари", "Розвиток", "Образ", "Шлях Одіна", "Сага" }) Assert.Contains(tab, shown);
            Assert.Contains("[screen] Text: Рівень 1/7", o);
            o = _g.Type("/click Дари");
            Assert.Contains("[screen] Text: Клавіші", o);
            Assert.Contains("[screen] Text: Думка Хугіна", o);
            RavenBook.Close();
        }

        [Fact]
        public void KeyB_TogglesTheBook()
        {
            Hugin();
            _g.Type("/key B");
            Assert.True(RavenBook.IsOpen);
            // The second press of the same key closes what the first opened.
            _g.Type("/key B");
            Assert.False(RavenBook.IsOpen);
        }

        [Fact]
        public void KeyJ_OpensAndClosesTheOrdersRing_KeyQ_TheGiftsCircle()
        {
            Hugin();
            // J and Q open the same OrdersMenu; the two rings are told apart only by their centre
            // text.
            var o = _g.Type("/key J");
            Assert.True(OrdersMenu.IsOpen);
            Assert.Contains("НАЗАД", o);   // the orders ring's centre calls the ravens back
            _g.Type("/key J");
            Assert.False(OrdersMenu.IsOpen);
            o = _g.Type("/key Q");
            Assert.True(OrdersMenu.IsOpen);
            Assert.Contains("Накази", o);   // the gifts circle's centre opens the orders
            _g.Type("/key Q");
            Assert.False(OrdersMenu.IsOpen);
        }

        [Fact]
        public void KeyQ_GivesWayToWhatTheHoveredThingDoesWithQ()
        {
            Hugin();
            var sign = new GameObject("RenameMe");
            sign.AddComponent<RenameHint>();
            // Hovering a thing whose text offers a Q action must leave Q to that thing, so the
            // ring stays shut.
            Player.m_localPlayer.SetHoverObject(sign);
            try
            {
                _g.Type("/key Q");
                Assert.False(OrdersMenu.IsOpen);
            }
            finally { Player.m_localPlayer.SetHoverObject(null); Object.Destroy(sign); }
        }

        /// <summary>
        /// The smallest Hoverable whose hover text offers a bold Q action.
        /// </summary>
        sealed class RenameHint : MonoBehaviour, Hoverable
        {
            public string GetHoverText() => "Вовк\n[<b>Q</b>] Перейменувати";
            public string GetHoverName() => "Вовк";
        }

        [Fact]
        public void AKeySetInTheBooksFooter_FiresItsGift()
        {
            Hugin();
            try
            {
                // Clicking the gift's key field puts it into listening, shown by its prompt; the
                // next key pressed becomes its binding.
                var o = _g.Type("raven book", "/click Дари", "/click Думка Хугіна");
                Assert.Contains("[screen] Text: Натисни клавішу…", o);
                o = _g.Type("/key K");
                Assert.Equal(KeyCode.K, RavenKeys.Get("thought").MainKey);
                Assert.Contains("[screen] Text: K\n", o);
                // The book is closed and the cooldowns let off before K is pressed, so the press
                // fires the gift rather than going to the book.
                _g.Type("/key B", "raven ready", "/wait 1");
                Assert.False(RavenBook.IsOpen);
                o = _g.Type("/key K", "/wait 2");
                Assert.Contains("Хугін</color></b><b><color=#6EC1FF>:</color></b>", o);
                // A positive time left on "thought" shows the gift actually ran.
                Assert.True(RavenSkills.LeftOf("thought") > 0f);
                Assert.False(RavenVoice.Available);   // no voice engine here: the line shows, silent
            }
            finally { RavenKeys.Set("thought", KeyboardShortcut.Empty); if (RavenBook.IsOpen) RavenBook.Close(); }
        }

        // An awake Munin on the shoulder at trust 6 with his strength full, his cooldowns let off, facing straight ahead.
        void Munin()
        {
            if (Trust.Worn(true) == null) _g.Type("raven give munin", "/use RavenWatch_Munin");
            // Trust 6 and full strength, then ready twice waited out, so any gift bound in the
            // test can fire at once.
            _g.Type("raven trust m 6", "raven power m 300", "/wait 20", "raven ready", "/wait 10");
            if (RavenBook.IsOpen) RavenBook.Close();
            // Turned to the identity rotation and looking forward, so the boar spawned next lands
            // in the crosshair.
            Game.Run(() => { Player.m_localPlayer.transform.rotation = Quaternion.identity; Player.m_localPlayer.SetLookDir(Vector3.forward); });
        }

        [Fact] // Munin's taming from its key finds the boar in the crosshair and flies to its head
        public void MuninsTaming_FromItsKey_FindsTheBoarAhead()
        {
            Munin();
            // The binding is set straight through RavenKeys rather than the book; finally clears
            // it so K is free for the next test.
            RavenKeys.Set("mtame", new KeyboardShortcut(KeyCode.K));
            try
            {
                var o = _g.Type("/spawn Boar", "/key K", "/wait 1");
                Assert.Contains("[centre] Мунін летить приборкувати: ", o);
                Assert.True(Tame.Mine());
            }
            finally
            {
                RavenKeys.Set("mtame", KeyboardShortcut.Empty);
                // Boars are destroyed through ZNetScene, so their networked objects go with them.
                Game.Run(() => { foreach (var b in Object.FindObjectsOfType<Character>().Where(c => c.name.StartsWith("Boar")).ToList()) ZNetScene.instance.Destroy(b.gameObject); });
                _g.Type("/wait 8", "raven ready");
            }
        }

        [Fact] // Munin's beast form from its key grows the player, with no fault at its burning eyes
        public void MuninsBeast_FromItsKey_Grows()
        {
            Munin();
            RavenKeys.Set("mberserk", new KeyboardShortcut(KeyCode.K));
            try
            {
                var o = _g.Type("/key K", "/wait 3");
                // The returned game output is the assert's message, so a failure shows what the
                // game printed.
                Assert.True(Beast.On(), o);
                Assert.DoesNotContain("Exception", o);
            }
            finally { RavenKeys.Set("mberserk", KeyboardShortcut.Empty); Game.Run(() => Beast.End(Player.m_localPlayer, true)); _g.Type("/wait 3", "raven ready"); }
        }

        [Fact] // Munin on the shoulder swells with the beast, and the player shrinks all the way back when it ends
        public void MuninsBeast_SwellsMunin_AndEndsAtThePlayersOwnSize()
        {
            Munin();
            RavenKeys.Set("mberserk", new KeyboardShortcut(KeyCode.K));
            try
            {
                // lossyScale is the world scale, so Munin's model grows both with its own swelling
                // and with the player it sits on; with a bird of 0.4 the later check needs more
                // than 0.6.
                float bird = Shoulder.ModelOf(Player.m_localPlayer, true).transform.lossyScale.x;
                var o = _g.Type("/key K", "/wait 3");
                Assert.True(Player.m_localPlayer.transform.localScale.x > 1.5f, o);
                Assert.True(Shoulder.ModelOf(Player.m_localPlayer, true).transform.lossyScale.x > bird * 1.5f, o);
                Game.Run(() => Beast.End(Player.m_localPlayer, true));
                _g.Type("/wait 5");
                // An exact compare: the player must shrink back to precisely 1, not merely near
                // it.
                Assert.Equal(1f, Player.m_localPlayer.transform.localScale.x);
            }
            finally { RavenKeys.Set("mberserk", KeyboardShortcut.Empty); Game.Run(() => Beast.End(Player.m_localPlayer, true)); _g.Type("/wait 3", "raven ready"); }
        }

        [Fact] // Odin's Wings from a gift key lift the player; Crouch is held off in the air
        public void OdinsWings_FromItsKey_LiftThePlayer_AndCrouchWaitsForTheGround()
        {
            Hugin();
            try
            {
                // Hugin is raised to trust 6 and readied before the flight key is bound.
                _g.Type("raven trust h 6", "/wait 12", "raven ready");
                RavenKeys.Set("hflight", new KeyboardShortcut(KeyCode.K));
                var o = _g.Type("/key K", "/wait 1");
                Assert.True(OdinWings.InAir(), o);
                // Left Control in the air must not crouch; after OdinWings.Reset the same key
                // does.
                _g.Type("/key LeftControl");
                Assert.False(Player.m_localPlayer.IsCrouching());
                OdinWings.Reset();
                _g.Type("/key LeftControl");
                Assert.True(Player.m_localPlayer.IsCrouching());   // on foot it crouches
            }
            finally { if (Player.m_localPlayer.IsCrouching()) _g.Type("/key LeftControl"); RavenKeys.Set("hflight", KeyboardShortcut.Empty); OdinWings.Reset(); }
        }

        [Fact]
        public void RadialMenu_RavensGroup_ListsTheBookTheCirclesAndHuginsGifts_AndOpensTheBook()
        {
            Hugin();
            var o = _g.Type("/key G");
            Assert.Contains("[screen] Name: Ворони", o);
            o = _g.Type("/click Ворони");
            Assert.Contains("[screen] Name: Книга воронів", o);
            Assert.Contains("[screen] Name: Дари", o);
            Assert.Contains("[screen] Name: Накази", o);
            Assert.Contains("[screen] Name: Думка Хугіна", o);
            // Hugin's Thought entry shows its strength cost of 1 as its subtext.
            Assert.Contains("[screen] Sub: −1 сили", o);
            _g.Type("/click Книга воронів");
            Assert.True(RavenBook.IsOpen);
            // Opening the book from the radial menu also leaves the radial.
            Assert.False(Hud.InRadial());
            RavenBook.Close();
        }

        [Fact]
        public void RavenTooltip_ShowsRankOwnerAndStrength()
        {
            Hugin();
            string tip = Trust.Worn(false).GetTooltip();
            // The owner is asserted by the local player's name.
            Assert.Contains("Вірний: Ragnar", tip);
            Assert.Contains("Сила: <color=orange>", tip);
            // The sleeping mark must be absent, since Hugin() wakes him.
            Assert.DoesNotContain("Спить", tip);
        }

        [Fact]
        public void AJoiningPlayer_GetsTheServersSettings()
        {
            var o = _g.Type("/join Sigrun");
            // The player leaves before the asserts, so a failing assert cannot leave him joined.
            _g.Type("/leave Sigrun");
            Assert.Contains("Server settings: ", o);
            Assert.Contains("values from the server", o);
        }

        [Fact] // A value of `5. Raven items` set otherwise in the joined player's own file follows the server on his client (Haldor's price)
        public void AJoiningPlayersOwnConfig_FollowsTheServersSyncedValues()
        {
            // A config folder of the joining client's own, written before he joins so his client
            // loads it.
            string dir = Path.Combine(BepInEx.Paths.GameRootPath, "clients", "Torvald", "BepInEx", "config");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "valsarel.ravenwatch.cfg"), "[5. Raven items]\nHugin price = 777\n");
            var o = _g.Type("/join Torvald");
            try
            {
                Assert.Contains("[Torvald] [info] RavenWatch: Server settings: ", o);
                Assert.Contains(" values from the server, 1 differ from your file", o);
                // His own file asks 777 coins; Haldor asks him the server's 1500.
                Assert.DoesNotContain("$msg_bought", _g.Type("/as Torvald /spawn Coins 900", "/as Torvald /wait 1", "/as Torvald /buy RavenWatch_Hugin"));
                Assert.Contains("[Torvald] [centre] $msg_bought Ворон Хугін", _g.Type("/as Torvald /spawn Coins 700", "/as Torvald /wait 1", "/as Torvald /buy RavenWatch_Hugin"));
            }
            finally { _g.Type("/leave Torvald"); }
        }

        [Fact] // The book's icon copies whose source sprite is gone are dropped now and then: the copy asked for at that moment stays
        public void IconCopies_DroppingThoseOfGoneSprites_KeepsTheNewCopy()
        {
            // A fresh 8 by 8 sprite each call, so every copy has its own source.
            static Sprite New() => Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
            var made = new System.Collections.Generic.List<Sprite>();
            // Copies are made from a sprite destroyed straight after, so a later drop finds a gone
            // source to clear.
            Game.Run(() => { var gone = New(); BookArt.Smooth(gone); BookArt.Blurred(gone); Object.Destroy(gone); });
            _g.Type("/wait 0.1");
            // 200 new sprites and two copies each, 400 in all; a drop running among them must not
            // remove a copy just asked for.
            Game.Run(() => { for (int i = 0; i < 200; i++) { var s = New(); made.Add(BookArt.Smooth(s)); made.Add(BookArt.Blurred(s)); } });
            _g.Type("/wait 0.1");
            // Unity's != counts a destroyed copy as null, so any dropped copy fails here.
            Assert.All(made, s => Assert.True(s != null));
        }

        [Fact]
        public void AdminWindowTick_MutesAndUnmutesAPlayer_InMutedPlayersTxt()
        {
            string file = Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch", "muted_players.txt");
            // A player counts as muted when muted_players.txt has a line starting with "host".
            bool Listed() => File.Exists(file) && File.ReadAllLines(file).Any(l => l.StartsWith("host"));
            // The starting state is recorded because each click flips it, so the test holds
            // whether or not the player began muted.
            bool was = Listed();
            // Insert opens the admin window.
            var o = _g.Type("/key Insert", "/click без воронів", "/wait 1");
            Assert.Contains(was ? "Ragnar: ворони знову прилітають." : "Ragnar: ворони вимкнені.", o);
            Assert.Equal(!was, Listed());
            Assert.Equal(!was, Mute.SelfMuted);
            o = _g.Type("/click без воронів", "/wait 1");
            Assert.Contains(was ? "Ragnar: ворони вимкнені." : "Ragnar: ворони знову прилітають.", o);
            Assert.Equal(was, Listed());
            // After two flips the file is back where it began; if that was muted, a third click
            // unmutes so the test ends with the player not muted.
            if (Listed()) _g.Type("/click без воронів", "/wait 1");
            _g.Type("/click Закрити");
            Assert.False(Mute.SelfMuted);
        }
    }
}
