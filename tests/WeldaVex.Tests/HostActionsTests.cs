using System.Linq;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    // Tests reached through the host's player actions: the attack, sitting, held keys, the bag's tooltip, cheats and the world's pieces.
    [Collection("game")]
    public sealed class HostActionsTests : System.IDisposable
    {
        readonly Game _g;
        public HostActionsTests(Game g) { _g = g; }

        // The ravens a test seated are called back from any order (the wings send Hugin along) and come off the shoulders again; the book and the nest window close.
        public void Dispose() => Game.Run(() => { if (RavenBook.IsOpen) RavenBook.Close(); RavenBook.CloseNestWindow(); foreach (var m in new[] { false, true }) { Orders.ReturnQuiet(P, m); var on = RavenSeat.On(P, m); if (on != null) RavenSeat.TakeOff(P, on, false); } });

        static Player P => Player.m_localPlayer;

        static void Home() => Game.Run(() => { P.transform.position = new Vector3(2f, ZoneSystem.instance.GetGroundHeight(new Vector3(2f, 0f, 2f)), 2f); P.transform.rotation = Quaternion.identity; });

        static void Drop(string prefab) => Game.Run(() => { foreach (var i in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToList()) P.GetInventory().RemoveItem(i); });

        [Fact]
        public void HoveringARavenInTheOpenBag_ShowsItsTooltip()
        {
            Game.Run(() => InventoryGui.instance.Hide());
            var o = _g.Type("raven give hugin", "/key Tab", "/hover RavenWatch_Hugin", "/key Tab");
            Drop("RavenWatch_Hugin");
            Assert.Contains("[screen] tooltip: Ворон Хугін", o);
            Assert.Contains("Ворон думки. Правий клік у сумці", o);
            Assert.False(InventoryGui.IsVisible());
        }

        [Fact] // Through the spawn cheat: a spawned mod item, picked up, is used from the bag
        public void ASpawnedModItem_IsUsedFromTheBag()
        {
            Home();
            Game.Run(() => { foreach (var m in new[] { false, true }) { var on = RavenSeat.On(P, m); if (on != null) RavenSeat.TakeOff(P, on, false); } });
            var o = _g.Type("/spawn RavenWatch_item_poklyk_odina", "/wait 2", "/use RavenWatch_item_poklyk_odina");
            Drop("RavenWatch_item_poklyk_odina");
            Assert.DoesNotContain("no RavenWatch_item_poklyk_odina in the bag", o);
            Assert.Contains("Посади ворона на плече", o);   // the stone's own answer with no raven worn
        }

        [Fact] // A kill step counts the player's own blows
        public void TheAttack_KillsABoar_ForAKillStep()
        {
            Home();
            _g.Type("raven errand drop", "raven errand give starter_hunt", "/spawn Boar", "/wait 1", "/look Boar");
            var o = _g.Type("/attack", "/attack", "/attack", "/wait 2", "raven errand");
            _g.Type("raven errand drop");
            Assert.Contains("Убий: $enemy_boar", o);
            Assert.Contains("— 1/40", o);
        }

        [Fact] // A destroy step counts a nest broken by the player's blows
        public void TheAttack_BreaksANest_ForADestroyStep()
        {
            Home();
            _g.Type("raven errand drop", "raven errand give m_nests", "/build Spawner_GreydwarfNest", "/wait 1", "/look Spawner_GreydwarfNest");
            var o = _g.Type("/attack", "/attack", "/wait 2", "raven errand");
            _g.Type("raven errand drop");
            Assert.Contains("Зруйнуй: гніздо грейдворфів — 1/3", o);
            Assert.Null(Object.FindObjectsOfType<Piece>().FirstOrDefault(v => v.name.StartsWith("Spawner_GreydwarfNest")));
        }

        [Fact] // The rest step, sitting on the ground by a fire at night
        public void Sitting_ByAFireAtNight_CountsForARestStep()
        {
            Home();
            Game.Clock(0f);   // midnight: the night doesn't end while he sits
            _g.Seat(false, 3);
            _g.Type("raven errand drop", "raven errand give h_fire");
            _g.Type("/build fire_pit", "/wait 1");
            var o = _g.Type("/sit", "/wait 140", "/sit");
            _g.Type("raven errand drop");
            Remove("fire_pit");   // no fire left by the house to make later tests cosy
            Game.Clock(null);
            Assert.Contains("[host] sitting", o);
            Assert.Contains("Доручення «Вогонь і ворони» виконано", o);
            Assert.False(P.IsSitting());
        }

        [Fact] // E on a chair sits on it; /sit stands up
        public void EOnAChair_SitsOnIt()
        {
            Home();
            _g.Type("/build piece_chair", "/look piece_chair", "/key E");
            Assert.True(P.IsSitting() && P.IsAttached());
            Assert.Contains("[host] standing", _g.Type("/sit"));
            Assert.False(P.IsAttached());
            Game.Run(() => ZNetScene.instance.Destroy(Object.FindObjectsOfType<Chair>().Last().gameObject));
        }

        [Fact] // An emote picked in the G ring starts, and a raven on the shoulder has a word about it
        public void AnEmotePickedInTheRing_GetsARavenLine()
        {
            Home();
            Game.Clock(0.5f);   // by day: a raven sleeps at night
            _g.Seat(false, 3);
            float chance = EmoteTalk.Chance, pause = EmoteTalk.KindPauseMinutes;
            EmoteTalk.Chance = 1f; EmoteTalk.KindPauseMinutes = 0f; EmoteTalk.OursUntil = 0f;
            var line = new System.Text.RegularExpressions.Regex("(Хугін|Мунін)</color></b><b><color=#[0-9A-F]+>:</color></b>");
            string o = "";
            try
            {
                _g.Type("/wait 50");   // 45 s after any other emote word
                // A word still showing, or said between the emote and its word, holds the emote's word back: wait for quiet, and pick it again.
                for (int k = 0; k < 3 && !line.IsMatch(o); k++)
                {
                    _g.Quiet();
                    o = _g.Type("/key G", "/click $emote_wave", "/wait 10");
                    o = o.Substring(o.IndexOf("$emote_wave"));
                }
                Assert.Equal("wave", P.m_nview.GetZDO().GetString(ZDOVars.s_emote, ""));
                Assert.Matches(line, o);   // a word from a raven on the shoulder
                Assert.False(Hud.InRadial());
            }
            finally { EmoteTalk.Chance = chance; EmoteTalk.KindPauseMinutes = pause; Game.Clock(null); Game.Run(() => P.StopEmote()); }
        }

        static float Height => P.transform.position.y - ZoneSystem.instance.GetGroundHeight(P.transform.position);

        [Fact] // Shift held while using raven gear dresses Munin
        public void ShiftAndUseGear_DressesMunin()
        {
            Home();
            _g.Seat(true, 3);
            _g.Type("/spawn Wood 20", "/build RavenWatch_table_voroniachyi_stil", "/look RavenWatch_table", "/key E", "/craft RavenWatch_gear_kihtiaste_namysto", "/key Escape");   // made at a raven table
            Game.Run(() => ZNetScene.instance.Destroy(Object.FindObjectsOfType<Piece>().Last(v => v.name.StartsWith("RavenWatch_table_")).gameObject));
            _g.Type("/hold LeftShift", "/use RavenWatch_gear_kihtiaste_namysto", "/release LeftShift", "/wait 3");
            Assert.Equal("gear_kihtiaste_namysto", Outfits.Worn(RavenSeat.On(P, true), Outfits.Neck));
        }

        [Fact] // E with Shift held on a perch sends Munin there, not Hugin
        public void ShiftAndE_OnAPerch_SendsMunin()
        {
            Home();
            _g.Seat(false, 3); _g.Seat(true, 3);
            _g.Type("/wait 10", "/build RavenWatch_perch_zherdyna", "/wait 1", "/look RavenWatch_perch");
            var o = _g.Type("/hold LeftShift", "/key E", "/release LeftShift", "/wait 5");
            _g.Type("raven roost", "/wait 5");
            Game.Run(() => ZNetScene.instance.Destroy(Object.FindObjectsOfType<Piece>().Last(v => v.name.StartsWith("RavenWatch_perch_")).gameObject));
            Assert.Contains("Мунін полетів на жердину", o);
            Assert.DoesNotContain("Хугін полетів на жердину", o);
        }

        [Fact] // On Odin's Wings, Jump held climbs and Crouch held sinks; the body keeps its speed in the air
        public void OdinsWings_ClimbOnJump_SinkOnCrouch()
        {
            Home();
            _g.Seat(false, 7);
            _g.Type("raven ready", "/key G", "/click Ворони", "/wait 1", "/click Крила Одіна", "/wait 3");
            try
            {
                float lifted = Height;
                _g.Type("/hold Space", "/wait 3", "/release Space", "/wait 1");
                float high = Height;
                _g.Type("/hold LeftControl", "/wait 2", "/release LeftControl");
                Assert.True(lifted > 1f && high > lifted + 5f && Height < high - 3f, lifted + " " + high + " " + Height);
                Assert.Contains("in the air", _g.Type("/where"));
            }
            finally { Game.Run(() => OdinWings.Sink(P)); _g.Type("/wait 20"); }
            Assert.True(P.IsOnGround());
        }

        [Fact] // Jump in the air on Hugin's leap flaps again and lifts higher
        public void Leap_JumpInTheAir_Boosts()
        {
            Home();
            _g.Seat(false, 7);
            _g.Type("raven ready", "/key G", "/click Ворони", "/wait 1", "/click Злет Хугіна", "/wait 2", "/key Space", "/wait 0.5");
            float before = Height;
            _g.Type("/key Space", "/wait 0.5");
            float after = Height;
            Game.Run(() => Leap.Stop(P));
            for (int k = 0; k < 30 && !P.IsOnGround(); k++) _g.Type("/wait 1");
            Assert.True(after > before + 2f, before + " " + after);
            Assert.True(P.IsOnGround());
        }

        static void Go(float x, float z) => Game.Run(() => { P.transform.position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z); P.transform.rotation = Quaternion.identity; });

        // No raven worn, in the bag or perched: a player who never had one.
        void NoRavens()
        {
            _g.Type("raven roost", "/wait 5", "raven errand drop");
            Game.Run(Game.NoRavens);
            _g.Type("raven trial reset");
        }

        static void Remove(string prefabStart) => Game.Run(() => { foreach (var b in Object.FindObjectsOfType<ZNetView>().Where(v => v.name.StartsWith(prefabStart)).ToList()) ZNetScene.instance.Destroy(b.gameObject); });

        [Fact] // The game's tame cheat tames a boar, and the raven plays with the tame beast
        public void TheTameCheat_GivesABeastToPlayWith()
        {
            Home();
            Game.Clock(0.5f);   // by day: a raven sleeps at night
            _g.Seat(false, 3);
            var o = _g.Type("/spawn Boar", "tame", "raven beastplay");
            for (int k = 0; k < 6 && o.Contains("не готовий"); k++) o += _g.Type("/wait 2", "raven beastplay");   // busy with a move of his own
            o += _g.Type("/wait 5");
            Remove("Boar");
            Game.Clock(null);
            Assert.Contains("[console] Tamed 1", o);
            Assert.Contains("Хугін грається з: $enemy_boar", o);
        }

        [Fact] // A boar eats the raspberries dropped before it and, fed, tames; Munin's taming on its head makes it sooner than its 30 minutes
        public void ABoarFedRaspberries_TamesSooner_UnderMuninsTaming()
        {
            Home();
            Game.Clock(0.5f);   // by day: a raven sleeps at night
            _g.Seat(true, 6);
            try
            {
                // Sneaking behind it, as the game's tamer does: a boar that hears or sees the player is alerted and eats nothing.
                var o = _g.Type("raven ready", "/spawn Raspberry 5", "/wait 1", "/key LeftControl", "/spawn Boar", "/drop Raspberry 5", "/wait 12", "/key Q", "/mouse 1100 782", "/mouse click", "/wait 1700");
                Assert.Contains("приручення йде в", o);
                Assert.Contains("[centre] $enemy_boar $hud_tamedone", o);   // about 1800 s fed without him
            }
            finally { _g.Type("/mouse 0 0"); if (P.IsCrouching()) _g.Type("/key LeftControl"); Remove("Boar"); Remove("Raspberry("); Game.Clock(null); }
        }

        [Fact] // After the setkey cheat the trial starts on its own at a nest; the trophy it names is won from the beast and laid in the bowl
        public void AfterEikthyr_TheTrialStartsAtANest_AndEndsWithTheTrophyInTheBowl()
        {
            Home();
            NoRavens();
            try
            {
                Assert.Contains("Setting global key defeated_eikthyr", _g.Type("setkey defeated_eikthyr"));
                foreach (var beast in new[] { "Deer", "Greydwarf" }) _g.Type("/spawn " + beast, "/wait 1", "/look " + beast, "/attack", "/attack", "/wait 2");
                Assert.Equal(1, P.GetInventory().CountItems("$item_trophy_deer"));
                Assert.Equal(1, P.GetInventory().CountItems("$item_trophy_greydwarf"));
                _g.Type("/build RavenWatch_nest_hnizdo_odina", "/wait 1", "/look Чаша");
                Assert.Contains("Ти кличеш Одіна", _g.Type("/key E"));
                Assert.Contains("Одін прийшов", _g.Type("/wait 16"));
                var o = _g.Type("/key E", "/wait 2", "raven errand");
                Assert.Contains("[console] Випробування", o);
                for (int k = 0; k < 3 && !(Errands.Of(P).Current is BringStep); k++) _g.Type("raven errand step", "/wait 1");
                o = _g.Type("/look Чаша", "/key E", "/wait 3");
                Assert.Contains("Одін прийняв.", o);
                Assert.Contains("Одін дотримав слова", o);
            }
            finally
            {
                Game.Run(() => ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr"));
                Remove("RavenWatch_nest_hnizdo_odina");
                NoRavens();
                Game.Run(() => { P.GetInventory().RemoveItem("$item_trophy_deer", 9); P.GetInventory().RemoveItem("$item_trophy_greydwarf", 9); });
            }
        }

        [Fact] // At a workbench, E opens its crafting and the call stone is crafted from its recipe
        public void AtAWorkbench_TheCallStoneIsCrafted()
        {
            Home();
            _g.Type("/build piece_workbench", "/wait 1", "/look piece_workbench", "/key E");
            Assert.Contains("it takes Wood 10", _g.Type("/craft RavenWatch_item_poklyk_odina"));
            Game.Run(() => P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 10));
            var o = _g.Type("/craft RavenWatch_item_poklyk_odina");
            Game.Run(() => InventoryGui.instance.Hide());
            Drop("RavenWatch_item_poklyk_odina");
            Remove("piece_workbench");
            Assert.Contains("[host] crafted RavenWatch_item_poklyk_odina", o);
        }

        [Fact] // Eikthyr's trophy hung on the start temple's stone, the book's wake button raises a sleeping raven
        public void TheTrophyOnTheBossStone_LetsTheBookWakeTheRaven()
        {
            Home();
            NoRavens();
            _g.Type("raven give hugin", "/use RavenWatch_Hugin", "/wait 5");
            for (int k = 0; k < 30 && !Shoulder.Arrived(P, false); k++) _g.Type("/wait 1");
            Game.Run(() => P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("TrophyEikthyr"), 3));
            var stand = Object.FindObjectOfType<BossStone>().m_itemStand;
            bool had = stand.HaveAttachment();
            _g.Type("/look " + (had ? "BossStone" : "itemstand"), "/useon TrophyEikthyr", "/wait 4");
            Assert.True(stand.HaveAttachment());
            var o = _g.Type("raven book", "/click Розбудити", "/wait 3");
            Game.Run(() => RavenBook.Close());
            Assert.Contains("Хугін розплющив очі й упізнав тебе!", o);
            Game.Run(() => P.GetInventory().RemoveItem("$item_trophy_eikthyr", 9));
            NoRavens();
        }

        [Fact] // A sign written on with E, and a raven's world visit reads it aloud
        public void ASignWrittenOn_IsReadAloudByTheRaven()
        {
            Game.Clock(0.5f);   // by day: a raven sleeps at night
            _g.Seat(false, 3);
            Go(120f, -120f);
            _g.Type("/build sign", "/wait 1", "/look sign", "/key E", "/type Тут живе Рагнар", "/key Return");
            Assert.Equal("Тут живе Рагнар", Object.FindObjectsOfType<Sign>().OrderBy(s => (s.transform.position - P.transform.position).sqrMagnitude).First().GetText());   // the one built here (the world may hold others)
            Game.Run(() => P.SetHealth(P.GetMaxHealth()));
            Outing.LastAt = -1000f; Director.Reset();   // no order just given, no line just spoken
            var o = _g.Type("raven world");
            for (int k = 0; k < 6 && (o.Contains("Зараз не можна") || o.Contains("не готовий")); k++) o = _g.Type("/wait 10", "raven world");   // not in a fight, nor right after an order, nor busy with a move of his own
            o += _g.Type("/wait 40");
            Remove("sign");
            Game.Clock(null);
            Home();
            Assert.Contains("табличка «Тут живе Рагнар»", o);
            Assert.Contains("«Тут живе Рагнар».", o);
        }

        [Fact] // The ship: E at the rudder takes the helm, the forward key sets sail, and the player sails with the boat
        public void AtTheRudder_TheForwardKeySetsSail()
        {
            Home();
            _g.Type("/build Karve", "/wait 1", "/look rudder", "/key E", "/key W", "/key W");
            float z = P.transform.position.z;
            _g.Type("/wait 3");
            try
            {
                Assert.True(P.transform.position.z > z + 8f, z + " " + P.transform.position.z);
                Assert.True(Senses.OnShip && Senses.Sailing);
            }
            finally { _g.Type("/key S", "/key S", "/key E", "/wait 1"); Remove("Karve"); Home(); }
            Assert.False(P.IsAttached());
        }

        [Fact] // Sailing with both ravens on the shoulder, now and then they fly their play behind the stern (its chance forced)
        public void Sailing_BothRavensFlyTheShipPlay()
        {
            Home();
            float chance = ShipPlay.Chance, every = ShipPlay.CheckEvery, foreign = ShipPlay.ForeignShare;
            Game.Clock(0.5f);   // by day: a raven sleeps at night
            _g.Seat(false, 5); _g.Seat(true, 5);   // both on the shoulder: the play is the pair's
            try
            {
                ShipPlay.Chance = 1f; ShipPlay.CheckEvery = 5f; ShipPlay.ForeignShare = 0f;
                var o = _g.Type("/build Karve", "/wait 1", "/look rudder", "/key E", "/key W", "/key W");
                for (int i = 0; i < 40 && Orders.Of(P, false) != Orders.Ship; i++) o += _g.Type("/wait 5");
                Assert.Equal(Orders.Ship, Orders.Of(P, false));
                Assert.Equal(Orders.Ship, Orders.Of(P, true));
                Assert.Contains("ship play: own pair", o);   // the pair's own play, flown out
            }
            finally
            {
                ShipPlay.Chance = chance; ShipPlay.CheckEvery = every; ShipPlay.ForeignShare = foreign;
                Game.Clock(null);
                _g.Type("/key S", "/key S", "/key E", "/wait 1");
                Orders.ReturnQuiet(P, false); Orders.ReturnQuiet(P, true);
                Remove("Karve"); Home(); _g.Type("/wait 10");
            }
        }
    }
}
