/*
 * Binds the ravens' own keyboard shortcuts into the mod's config, then checks them every frame and
 * fires the matching book, ring, perch, order, trick or ability action. Bind fills the shared
 * Entries table, and every other member reads keys from it through Get, so Bind must run before
 * Update does anything. Update walks a fixed priority list of menu and perch keys, where the first
 * one that acts returns, and then sends the remaining ability, order and trick keys through a
 * most-modifiers-wins selection. The rest of the class helps the rebind screens: it builds
 * readable key labels and lists clashes with the mod's other keys, the game's buttons and other
 * plugins' key settings, both cached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace WeldaVex
{
    // Own LOCAL keys for the ravens, kept in this mod's config file (F1).
    // A right click on a ring piece writes its key here. Keys never take
    // anything away from the game or other mods: a key used elsewhere too
    // does both, and Clashes lists where else it is used.
    internal static class RavenKeys
    {
        /// <summary>
        /// Fixed ids of the single keys, used as keys into Entries and matched by Name and
        /// ClearRaven.
        /// </summary>
        internal const string BookId = "book";
        internal const string OrdersId = "orders";
        internal const string GiftsId = "gifts";
        internal const string PerchHId = "perchH";
        internal const string PerchMId = "perchM";
        internal const string PerchBothId = "perchBoth";
        internal const string HereHId = "hereH";
        internal const string HereMId = "hereM";
        internal const string HomeId = "home";

        /// <summary>
        /// How long, in unscaled seconds, a Clashes result is reused before it is searched again.
        /// </summary>
        private const float ClashSeconds = 10f;

        /// <summary>
        /// Order numbers that get their own per-raven key; each one also indexes OrderEnglish and
        /// Orders.NamesSrc.
        /// </summary>
        internal static readonly int[] KeyedOrders = { 1, 2, 3 };
        /// <summary>
        /// Indexed by order number, so slot 0 stays blank and orders 1 to 3 take the next three
        /// names.
        /// </summary>
        private static readonly string[] OrderEnglish = { "", "beside", "circle", "fly around" };
        /// <summary>
        /// Indexed by trick number; the first four slots are blank, and a trick number outside the
        /// table's 14 slots would throw when Bind builds its setting name.
        /// </summary>
        private static readonly string[] TrickEnglish =
            { "", "", "", "", "barrel roll", "loop", "dive", "figure eight", "candle", "falling leaf",
              "Immelmann", "hammerhead", "low pass", "waves" };

        /// <summary>
        /// Builds an order's entry id, for example OrderId(true, 2) gives "orderM2"; Bind, Acts and
        /// Name all rebuild ids this way, so they stay in step.
        /// </summary>
        internal static string OrderId(bool munin, int order) { return (munin ? "orderM" : "orderH") + order; }
        internal static string TrickId(bool munin, int order) { return (munin ? "trickM" : "trickH") + order; }

        /// <summary>
        /// Every bound shortcut by id; empty until Bind runs, which Update checks before doing
        /// anything.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<KeyboardShortcut>> Entries =
            new Dictionary<string, ConfigEntry<KeyboardShortcut>>();

        // Shift, Ctrl and Alt on both sides, and AltGr.
        private static readonly KeyCode[] Modifiers =
        {
            KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.AltGr
        };

        /// <summary>
        /// Creates or loads every raven key setting and stores each one in Entries under its id; it
        /// has to run once before Get, Set, Update or Clashes return anything but empty.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Raven keys live in their own group of F1. Ability keys start
            // empty; the book, orders and gifts keys default to B, J and Q.
            foreach (RavenAbility a in RavenAbilities.All)
                if (!a.Passive && !RavenAbilities.Stub(a))
                    Entries[a.Id] = Plugin.Instance.Hide("6. Keys",
                        (a.Munin ? "Munin " : "Hugin ") + (a.Id == "mthought" ? "thought" : a.Id),
                        KeyboardShortcut.Empty,
                        "Key for " + a.Name + ". Easiest to set in game: right click the piece in the gifts circle"
                        + " (Q) or the orders circle (J). Never takes a key away from the game or other mods:"
                        + " a key used elsewhere too does both.");
            // The book key is bound before the revision check below, because that repair reads and
            // may rewrite it.
            Entries[BookId] = cfg.Bind("6. Keys", "Book of ravens", new KeyboardShortcut(KeyCode.B),
                "Key that opens the Book of ravens directly (B unless changed). Easiest to set in game: right"
                + " click the piece in the gifts circle (Q) or the orders circle (J). Never takes a key away from"
                + " the game or other mods: a key used elsewhere too does both.");
            // Repaired exactly once per file (revision, hidden): an empty
            // book key gets B back. A book key someone sets afterwards stays
            // theirs.
            var kRev = Plugin.Instance.Hide("6. Keys", "Keys revision", 0,
                "Internal: which default keys this file already got. Do not change.");
            // The revision value runs the repair only while it is below 1 and then sets it to 1,
            // so a later choice to leave the book unbound survives every later start.
            if (kRev.Value < 1)
            {
                if (Entries[BookId].Value.MainKey == KeyCode.None)
                    Entries[BookId].Value = new KeyboardShortcut(KeyCode.B);
                kRev.Value = 1;
            }
            Entries[OrdersId] = cfg.Bind("6. Keys", "Raven orders", new KeyboardShortcut(KeyCode.J),
                "Key for the orders ring (fly beside, circle, scout, tricks, come back): hold it, point,"
                + " let go; a short tap leaves it open. Also in G → Ravens → Orders. Easiest to set in game:"
                + " right click the piece in the gifts circle (Q) or the orders circle (J). Never takes a key away"
                + " from the game or other mods: a key used elsewhere too does both.");
            Entries[GiftsId] = cfg.Bind("6. Keys", "Raven gifts", new KeyboardShortcut(KeyCode.Q),
                "Key for the gifts circle (strikes, scouting, light, scream...; its centre opens the orders):"
                + " hold it, point, let go; a short tap leaves it open. Gives way while you build (the game and"
                + " build mods use Q there) and while you look at something that has its own use on this key"
                + " (renaming a tamed animal with Zen mods' Q). Easiest to set in game: right click the piece in"
                + " the gifts circle (Q) or the orders circle (J). Never takes a key away"
                + " from the game or other mods: a key used elsewhere too does both.");
            // One hidden setting per raven for each keyed order, Hugin first; their ids come from
            // OrderId, so "orderH1" through "orderM3".
            foreach (bool mm in new[] { false, true })
            {
                foreach (int order in KeyedOrders)
                    Entries[OrderId(mm, order)] = Plugin.Instance.Hide("6. Keys", (mm ? "Munin" : "Hugin")
                        + " order " + OrderEnglish[order], KeyboardShortcut.Empty,
                        "Key for the order «" + Lang.En(Orders.NamesSrc[order])
                        + "». Easiest to set in game: J, right click the order. Easiest to set in game: right"
                        + " click the piece in the gifts circle (Q) or the orders circle (J). Never takes a key away"
                        + " from the game or other mods: a key used elsewhere too does both.");
            }
            Entries[PerchHId] = Plugin.Instance.Hide("6. Keys", "Hugin perch", KeyboardShortcut.Empty,
                "Key that sends Hugin to the nearest perch (20 m, seen) or calls him back from it. Easiest to set"
                + " in game: right click the piece in the gifts circle (Q) or the orders circle (J). Never takes a key away"
                + " from the game or other mods: a key used elsewhere too does both.");
            Entries[PerchMId] = Plugin.Instance.Hide("6. Keys", "Munin perch", KeyboardShortcut.Empty,
                "Key that sends Munin to the nearest perch (20 m, seen) or calls him back from it. Easiest to set"
                + " in game: right click the piece in the gifts circle (Q) or the orders circle (J). Never takes a key away"
                + " from the game or other mods: a key used elsewhere too does both.");
            Entries[HereHId] = Plugin.Instance.Hide("6. Keys", "Hugin there", KeyboardShortcut.Empty,
                "Key for the context order (There): what fits where you look - Hugin sits on the player or tamed"
                + " animal you look at, fetches the small thing, sits on that perch or on top of that building;"
                + " or comes back from where he sits. Easiest to set"
                + " in game: right click the piece in the gifts circle (Q) or the orders circle (J). Never takes a key away"
                + " from the game or other mods: a key used elsewhere too does both.");
            Entries[HereMId] = Plugin.Instance.Hide("6. Keys", "Munin there", KeyboardShortcut.Empty,
                "Key for the context order (There): what fits where you look - Munin sits on the player or tamed"
                + " animal you look at, fetches the small thing, sits on that perch or on top of that building;"
                + " or comes back from where he sits. Easiest to set"
                + " in game: right click the piece in the gifts circle (Q) or the orders circle (J). Never takes a key away"
                + " from the game or other mods: a key used elsewhere too does both.");
            Entries[PerchBothId] = Plugin.Instance.Hide("6. Keys", "Both ravens perch", KeyboardShortcut.Empty,
                "Key that sends both ravens to the nearest perches, or calls back those sitting there. Easiest to"
                + " set in game: right click the piece in the gifts circle (Q) or the orders circle (J). Never takes a key away"
                + " from the game or other mods: a key used elsewhere too does both.");
            // The home key defaults to R; its Shift variant is read in Update, not stored as a
            // separate setting.
            Entries[HomeId] = cfg.Bind("6. Keys", "Raven home", new KeyboardShortcut(KeyCode.R),
                "Key that leaves Hugin at home on the perch you look at (on a guard perch: on guard); with Shift"
                + " held, Munin. Takes the game's R (hide weapons) only while you look at a perch. Never takes a key"
                + " away from the game or other mods elsewhere: a key used elsewhere too does both.");
            // Each raven gets one trick setting per entry in Orders.Tricks, and the setting name
            // takes the English label from TrickEnglish by trick number.
            foreach (bool mm in new[] { false, true })
                foreach (int trick in Orders.Tricks)
                    Entries[TrickId(mm, trick)] = Plugin.Instance.Hide("6. Keys", (mm ? "Munin" : "Hugin")
                        + " trick " + TrickEnglish[trick], KeyboardShortcut.Empty,
                        "Key for the trick «" + Lang.En(Orders.NamesSrc[trick])
                        + "». Easiest to set in game: J, right click the trick. Easiest to set in game: right click the piece"
                        + " in the gifts circle (Q) or the orders circle (J). Never takes a key away from the game"
                        + " or other mods: a key used elsewhere too does both.");
        }

        /// <summary>
        /// An id with no setting, such as a stub ability or a call made before Bind, reads as the
        /// empty shortcut instead of throwing.
        /// </summary>
        internal static KeyboardShortcut Get(string id)
        {
            ConfigEntry<KeyboardShortcut> c;
            return Entries.TryGetValue(id, out c) ? c.Value : KeyboardShortcut.Empty;
        }

        /// <summary>
        /// Unknown ids are ignored, but the clash cache is flushed in every case, because any
        /// change to an own key can change the clash lists of the other ids.
        /// </summary>
        internal static void Set(string id, KeyboardShortcut k)
        {
            ConfigEntry<KeyboardShortcut> c;
            if (Entries.TryGetValue(id, out c))
                c.Value = k;
            ClashCache.Clear();
        }

        // R in the rebind menu: every raven function back to no key (the book,
        // orders and gifts keys keep theirs).
        internal static void ClearRaven()
        {
            // Only the value of each entry is replaced, so the Entries dictionary is not modified
            // while it is enumerated.
            foreach (var e in Entries)
                if (e.Key != BookId && e.Key != OrdersId && e.Key != GiftsId)
                    e.Value.Value = KeyboardShortcut.Empty;
            ClashCache.Clear();
        }

        /// <summary>
        /// Turns a key id into the text the menus show. It tries the fixed ids, then the generated
        /// order, perch, there and trick ids, then ability ids, and finally returns the id itself.
        /// </summary>
        internal static string Name(string id)
        {
            if (id == BookId)
                return Lang.T("Книга воронів");
            if (id == OrdersId)
                return Lang.T("Накази воронам");
            if (id == GiftsId)
                return Lang.T("Дари воронів");
            foreach (bool mm in new[] { false, true })
                foreach (int order in KeyedOrders)
                    if (id == OrderId(mm, order))
                        return (mm ? Lang.T("Мунін: ") : Lang.T("Хугін: ")) + Orders.Names[order];
            if (id == PerchHId)
                return Lang.T("Хугін: жердина");
            if (id == PerchMId)
                return Lang.T("Мунін: жердина");
            if (id == PerchBothId)
                return Lang.T("Обидва: жердина");
            if (id == HereHId)
                return Lang.T("Хугін: туди");
            if (id == HereMId)
                return Lang.T("Мунін: туди");
            foreach (bool mm in new[] { false, true })
                foreach (int trick in Orders.Tricks)
                    if (id == TrickId(mm, trick))
                        return (mm ? Lang.T("Мунін: ") : Lang.T("Хугін: ")) + Orders.Names[trick];
            // Ability ids are checked last, so an ability whose id matched a generated order or
            // trick id would show the order's name.
            foreach (RavenAbility a in RavenAbilities.All)
                if (a.Id == id) return a.Name;
            return id;
        }

        // One closure per key that fires something, built once.
        private sealed class KeyAct
        {
            internal string Id;
            internal Action Act;
        }

        /// <summary>
        /// Built lazily on the first Update that reaches the action loop and then kept for the rest
        /// of the session.
        /// </summary>
        private static List<KeyAct> _acts;

        /// <summary>
        /// Collects one action per non-passive ability and per keyed order and trick for both
        /// ravens. Stub abilities are included too, but since they have no setting their key reads
        /// empty and never fires.
        /// </summary>
        private static List<KeyAct> Acts()
        {
            if (_acts != null) return _acts;
            _acts = new List<KeyAct>();
            foreach (RavenAbility a in RavenAbilities.All)
            {
                if (a.Passive) continue;
                // A per-iteration copy, so each delegate keeps its own ability rather than sharing
                // a variable.
                RavenAbility ab = a;
                _acts.Add(new KeyAct { Id = a.Id, Act = delegate { RavenSkills.Use(ab); } });
            }
            foreach (bool mm in new[] { false, true })
            {
                foreach (int o in KeyedOrders)
                {
                    int order = o;
                    // The order closures capture mm and the copied order number; for example the
                    // entry "orderM2" calls GiveOrder(true, 2).
                    _acts.Add(new KeyAct { Id = OrderId(mm, o), Act = delegate { GiveOrder(mm, order); } });
                }
                foreach (int t in Orders.Tricks)
                {
                    int order = t;
                    _acts.Add(new KeyAct { Id = TrickId(mm, t), Act = delegate { GiveOrder(mm, order); } });
                }
            }
            return _acts;
        }

        /// <summary>
        /// Sends the order only while a local player exists, so a key pressed during loading or in
        /// the main menu does nothing.
        /// </summary>
        private static void GiveOrder(bool munin, int order)
        {
            Player p = Player.m_localPlayer;
            if (p != null) Orders.Give(p, munin, order);
        }

        // Every frame. Not while you type or while a key is being bound.
        internal static void Update()
        {
            // No settings yet means Bind has not run, and Get would return empty keys anyway.
            if (Entries.Count == 0)
                return;
            // Skips the frame in which a key is being captured or was just bound, so the key press
            // that set a binding does not also trigger it.
            if (RavenBook.Capturing || RavenBook.JustBound)
                return;
            if (OrdersMenu.Capturing || OrdersMenu.JustBound)
                return;
            if (Typing())
                return;
            // The gifts key over an NPC who takes orders opens (or closes) his action ring instead.
            if (Pressed(Get(GiftsId)) && !OrdersMenu.IsOpen && (NpcMenu.IsOpen || Free())
                && NpcMenu.Key(Get(GiftsId).MainKey))
                return;
            Player p = Player.m_localPlayer;
            // Without a bond, at most one of three things happens: the book closes, the book
            // opens, or the orders ring closes. Every later key is skipped.
            if (!Trust.Bonded(p))
            {
                // Without a bond only the book key works (if the book was
                // given), and open rings can still be closed.
                if (RavenBook.IsOpen && Pressed(Get(BookId)))
                {
                    RavenBook.Close();
                    return;
                }
                // Opening needs the book to have been given, the screen to be free, the player not
                // to be building, and the hovered object not to use the same key.
                if (Pressed(Get(BookId)) && RavenBook.Given(p) && Free() && !p.InPlaceMode()
                    && !GivesWay(Get(BookId).MainKey))
                {
                    RavenBook.Open();
                    return;
                }
                // Both ring keys can close an open ring here, so a ring that was left open can
                // still be dismissed after the bond is gone.
                if (OrdersMenu.IsOpen && (Pressed(Get(OrdersId)) || Pressed(Get(GiftsId))))
                    OrdersMenu.CloseNow();
                return;
            }
            // True while the player is building and none of the mod's own screens are open; in
            // that state the book and orders keys yield to the game.
            bool gameUsesKey = p != null && p.InPlaceMode() && !RavenBook.IsOpen && !OrdersMenu.IsOpen;
            // While the orders ring is open the book key switches straight
            // over to the book.
            if (Pressed(Get(BookId)) && OrdersMenu.IsOpen && !RavenBook.IsOpen)
            {
                OrdersMenu.CloseNow();
                RavenBook.Open();
                return;
            }
            if (Pressed(Get(BookId)))
            {
                // An open book always closes on its key, whatever else is on screen; opening needs
                // a free screen and a key that nothing in the world is claiming.
                if (RavenBook.IsOpen || (Free() && !gameUsesKey
                    && !GivesWay(Get(BookId).MainKey)))
                {
                    RavenBook.Toggle();
                    return;
                }
            }
            // The keys are checked in a fixed order: book, orders, gifts, then the perch, there
            // and home keys. When two of them share a main key, the first one that acts wins and
            // the later ones are not reached in that frame.
            if (Pressed(Get(OrdersId)))
            {
                // The ring opens (and closes) on its own key.
                if (OrdersMenu.IsOpen || (Free() && !gameUsesKey
                    && !GivesWay(Get(OrdersId).MainKey)))
                {
                    OrdersMenu.OpenByKey(Get(OrdersId).MainKey, false);
                    return;
                }
            }
            // The gifts key does not test gameUsesKey; building is still covered, because GivesWay
            // returns true in place mode.
            if (Pressed(Get(GiftsId)))
            {
                // The gifts key gives way while building and wherever the
                // hovered thing uses the same key (GivesWay).
                if (OrdersMenu.IsOpen || (Free() && !GivesWay(Get(GiftsId).MainKey)))
                {
                    OrdersMenu.OpenByKey(Get(GiftsId).MainKey, true);
                    return;
                }
            }
            // The player is read again because this branch and the earlier checks reach different
            // code, and Free() below also needs a non-null player.
            p = Player.m_localPlayer;
            if (p != null && Free())
            {
                if (Pressed(Get(PerchBothId)))
                {
                    Perches.OrderBoth(p);
                    return;
                }
                if (Pressed(Get(PerchHId)))
                {
                    Perches.Order(p, false);
                    return;
                }
                if (Pressed(Get(PerchMId)))
                {
                    Perches.Order(p, true);
                    return;
                }
                if (Pressed(Get(HereHId)))
                {
                    Perches.OrderHere(p, false);
                    return;
                }
                if (Pressed(Get(HereMId)))
                {
                    Perches.OrderHere(p, true);
                    return;
                }
                // The home key leaves Hugin at the perch looked at, Munin with Shift held; away
                // from a perch it does nothing here.
                if (Pressed(Get(HomeId)) && Home.Key(p, Held(KeyCode.LeftShift) || Held(KeyCode.RightShift)))
                    return;
            }
            // Of all actions whose key is down, those with the most modifiers
            // fire, so Ctrl+B does not also fire a plain B.
            Hit.Clear();
            // Starting below zero lets a shortcut with no modifiers, count 0, win when it is the
            // only one held.
            int best = -1;
            List<KeyAct> list = Acts();
            for (int i = 0; i < list.Count; i++)
                Consider(Get(list[i].Id), list[i].Act, ref best);
            // The winners are worked out first and only fired if the screen is still free, so an
            // open menu suppresses the whole batch rather than some of it.
            if (Hit.Count == 0 || !Free())
                return;
            // Every action tied for the highest modifier count fires, so two abilities bound to
            // exactly the same shortcut both run.
            foreach (Action act in Hit) act();
        }

        private static readonly List<Action> Hit = new List<Action>();

        /// <summary>
        /// Keeps Hit holding the actions of the highest modifier count seen so far. Example: with B
        /// and Ctrl+B bound and Ctrl+B pressed, both match, since Pressed ignores extra modifiers;
        /// B sets best to 0, then Ctrl+B's count of 1 clears Hit and leaves only its own action, in
        /// either order.
        /// </summary>
        private static void Consider(KeyboardShortcut k, Action act, ref int best)
        {
            if (!Pressed(k)) return;
            int c = Count(k);
            if (c > best) { best = c; Hit.Clear(); }
            if (c == best) Hit.Add(act);
        }

        // A key ZInput does not know throws there; it is skipped from then on.
        private static readonly HashSet<KeyCode> Unknown = new HashSet<KeyCode>();

        /// <summary>
        /// Read through reflection; if the game has no such field this is null, and FindClashes
        /// then skips the game's buttons.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ButtonsField =
            HarmonyLib.AccessTools.Field(typeof(ZInput), "m_buttons");

        /// <summary>
        /// Also resolved through reflection; when it is null no key path is built and the
        /// game-button search is skipped.
        /// </summary>
        private static readonly System.Reflection.MethodInfo KeyPath =
            HarmonyLib.AccessTools.Method(typeof(ZInput), "KeyCodeToPath");

        /// <summary>
        /// Set on the first failure, so later failures in any button or frame are not logged at
        /// all.
        /// </summary>
        private static bool _toldUnreadable;

        // Logs only the first failure to read the game's key list.
        private static void Unreadable(string button, Exception ex)
        {
            if (_toldUnreadable) return;
            _toldUnreadable = true;
            // Reflection calls wrap the real error in TargetInvocationException, so the inner one
            // is logged when it exists, because it names the actual cause.
            Exception root = ex is TargetInvocationException && ex.InnerException != null
                ? ex.InnerException : ex;
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Raven keys: game key " + (button ?? "list")
                    + " unreadable (" + root.GetType().Name + ": " + root.Message
                    + "), told once");
        }

        /// <summary>
        /// Keyed by id plus the shortcut text, so rebinding a key also misses the old cache entry;
        /// each value holds the time it was stored and the clash list.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<float, List<string>>> ClashCache =
            new Dictionary<string, KeyValuePair<float, List<string>>>();

        /// <summary>
        /// Names of hovered objects whose hint has already been logged by GivesWay, so each name is
        /// logged only once per session.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        // Key labels cached per id until the key changes.
        private static readonly Dictionary<string, KeyValuePair<KeyboardShortcut, string>> Labels =
            new Dictionary<string, KeyValuePair<KeyboardShortcut, string>>();

        /// <summary>
        /// True on the frame the main key goes down while every listed modifier is held. Extra
        /// modifiers are not rejected, which is why Update's selection prefers the shortcut with
        /// the most modifiers.
        /// </summary>
        private static bool Pressed(KeyboardShortcut k)
        {
            if (!Down(k.MainKey)) return false;
            foreach (KeyCode m in k.Modifiers)
                if (!Held(m)) return false;
            return true;
        }

        /// <summary>
        /// Counts by enumerating, since the modifier sequence is read here only through foreach; an
        /// empty shortcut counts 0.
        /// </summary>
        private static int Count(KeyboardShortcut k)
        {
            int c = 0;
            foreach (KeyCode m in k.Modifiers)
                c++;
            return c;
        }

        /// <summary>
        /// A key that once made ZInput throw goes into Unknown and reads as not pressed from then
        /// on, so the exception is paid at most once per key.
        /// </summary>
        internal static bool Down(KeyCode k)
        {
            if (k == KeyCode.None || Unknown.Contains(k)) return false;
            try { return ZInput.GetKeyDown(k, false); }
            catch { Unknown.Add(k); return false; }
        }

        internal static bool Held(KeyCode k)
        {
            if (k == KeyCode.None || Unknown.Contains(k)) return false;
            try { return ZInput.GetKey(k, false); }
            catch { Unknown.Add(k); return false; }
        }

        // Whether ZInput accepts this key at all.
        internal static bool Known(KeyCode k)
        {
            try { ZInput.GetKey(k, false); return true; }
            catch { return false; }
        }

        // An IMGUI text field or a focused TMP input field has the keyboard.
        private static bool Typing()
        {
            // The IMGUI focus check runs only once WsStage reports ready; the TMP check below runs
            // in either case.
            if (WsStage.Ready && GUIUtility.keyboardControl != 0)
                return true;
            EventSystem es = EventSystem.current;
            GameObject go = es != null ? es.currentSelectedGameObject : null;
            if (go == null) return false;
            TMP_InputField f = go.GetComponent<TMP_InputField>();
            return f != null && f.isFocused;
        }

        // A plain key belongs to the world while building, while looking at
        // a tamed animal or a station of TalmeVik's UI mod on its key, or when
        // the hover text shows this key.
        private static bool GivesWay(KeyCode key)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            if (p.InPlaceMode()) return true;
            GameObject hover = p.GetHoverObject();
            if (hover == null) return false;
            Tameable tame = hover.GetComponentInParent<Tameable>();
            if (tame != null && tame.IsTamed())
                return true;
            if (TalmeVikHolds(key, hover))
                return true;
            // The hover text plus the HUD's hover name, searched for the key.
            Hoverable hoverable = hover.GetComponentInParent<Hoverable>();
            string hint = null;
            // A hoverable that throws while building its text is treated as having no hint,
            // instead of breaking the key check.
            try { hint = hoverable != null ? hoverable.GetHoverText() : null; }
            catch { }
            string name = Hud.instance != null && Hud.instance.m_hoverName != null
                && Hud.instance.m_hoverName.gameObject.activeInHierarchy
                ? Hud.instance.m_hoverName.text : null;
            // The HUD name is appended only when it differs from the hint, so the same text is not
            // searched twice.
            if (!string.IsNullOrEmpty(name) && name != hint)
                hint = (hint ?? "") + "\n" + name;
            if (string.IsNullOrEmpty(hint))
                return false;
            string ks = KeyName(key);
            // Cheapest test first: the key's name in bold, as in "<b>Q</b>", compared without
            // case.
            if (hint.IndexOf("<b>" + ks + "</b>", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // A tag whose name attribute is the key, or the key as a whole
            // word in the text without markup.
            if (ks.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(hint,
                "<[^>]*name\\s*=\\s*[\"']?" + System.Text.RegularExpressions.Regex.Escape(ks) + "[\"'\\s>]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return true;
            // Tags become spaces so the whole-word test below cannot join words across markup.
            // Example: "[<b>E</b>] Use" becomes "[ E ] Use", and E matches as a word, while the E
            // inside "Use" does not, because a letter comes before it.
            string flat = System.Text.RegularExpressions.Regex.Replace(hint, "<[^>]*>", " ");
            if (ks.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(flat,
                "(?<![\\p{L}\\d])" + System.Text.RegularExpressions.Regex.Escape(ks) + "(?![\\p{L}\\d])"))
                return true;
            // Not found: logged once per hovered object; the game's rename
            // word in the hint still counts.
            if (Plugin.Instance != null && Logged.Add(hover.name))
                Plugin.Instance.Log("Raven keys: " + ks + " not found in the hint of " + hover.name + ": " + flat.Replace("\n", " | "));
            // A rename entry the game cannot translate comes back starting with "[" and is
            // rejected, so an untranslated placeholder never matches the hint.
            string rename = Localization.instance != null ? Lang.Game("$hud_rename") : null;
            return !string.IsNullOrEmpty(rename) && !rename.StartsWith("[")
                && hint.IndexOf(rename, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // TalmeVik's UI mod: its smelter window key, looked up once, holds the
        // key while a smelter, fireplace or cooking station is hovered.
        private static ConfigEntryBase _talmeVikSmelter;
        private static bool _talmeVikLooked;
        private static bool TalmeVikHolds(KeyCode key, GameObject h)
        {
            // The flag is set before the try, so a failed or empty lookup is not repeated on later
            // frames.
            if (!_talmeVikLooked)
            {
                _talmeVikLooked = true;
                try
                {
                    PluginInfo si;
                    if (Chainloader.PluginInfos.TryGetValue("talmeVik.valheim.ui", out si)
                        && si.Instance != null)
                        foreach (ConfigDefinition d in si.Instance.Config.Keys)
                            if (d.Section == "Keys" && d.Key == "SmelterWindow")
                            { _talmeVikSmelter = si.Instance.Config[d]; break; }
                }
                catch (Exception ex)
                { if (Plugin.Instance != null) Plugin.Instance.Log("Raven keys: TalmeVik UI keys not read: " + ex.Message); }
            }
            if (_talmeVikSmelter == null || h == null) return false;
            // The value is read on every call, so a change to the other plugin's setting takes
            // effect at once; both KeyboardShortcut and plain KeyCode settings are accepted.
            object v = _talmeVikSmelter.BoxedValue;
            KeyCode smelter = v is KeyboardShortcut ? ((KeyboardShortcut)v).MainKey
                : v is KeyCode ? (KeyCode)v : KeyCode.None;
            if (smelter != key) return false;
            return h.GetComponentInParent<Smelter>() != null
                || h.GetComponentInParent<Fireplace>() != null
                || h.GetComponentInParent<CookingStation>() != null;
        }

        // The player is alive and no menu, chat, map, store or text window
        // has the screen.
        private static bool Free()
        {
            Player p = Player.m_localPlayer;
            // The book being open counts as busy, so the plain keys and the action loop stay quiet
            // while it is shown.
            if (p == null || p.IsDead() || RavenBook.IsOpen) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()) return false;
            if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return false;
            // Also blocks the game's radial menu and free-fly camera, which keep the keyboard for
            // themselves.
            if (Hud.InRadial() || GameCamera.InFreeFly()) return false;
            return true;
        }

        internal static string LabelOf(string id)
        {
            KeyboardShortcut k = Get(id);
            KeyValuePair<KeyboardShortcut, string> o;
            // Reuses the cached text only while the stored shortcut equals the current one, so a
            // rebinding builds a new label on the next call.
            if (Labels.TryGetValue(id, out o) && o.Key.Equals(k)) return o.Value;
            string text = Label(k);
            Labels[id] = new KeyValuePair<KeyboardShortcut, string>(k, text);
            return text;
        }

        /// <summary>
        /// Modifiers come first and the main key last, joined by "+": LeftControl plus B gives
        /// "Ctrl+B".
        /// </summary>
        internal static string Label(KeyboardShortcut k)
        {
            // An unbound key shows a dash.
            if (k.MainKey == KeyCode.None)
                return "—";
            List<string> parts = new List<string>();
            foreach (KeyCode m in k.Modifiers)
                parts.Add(KeyName(m));
            parts.Add(KeyName(k.MainKey));
            return string.Join("+", parts.ToArray());
        }

        /// <summary>
        /// Gives a short key name. Digit keys become their number, for example Alpha3 gives "3" and
        /// Keypad3 gives "Num 3", and keys not listed fall back to the enum name.
        /// </summary>
        internal static string KeyName(KeyCode k)
        {
            // Digits read "3" and the keypad "Num 3", not "Alpha3"/"Keypad3".
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return "" + (k - KeyCode.Alpha0);
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return "Num " + (k - KeyCode.Keypad0);
            if (k >= KeyCode.Mouse2 && k <= KeyCode.Mouse6) return Lang.F("Миша {0}", (int)k - 323 + 1);
            switch (k)
            {
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftAlt: case KeyCode.RightAlt: case KeyCode.AltGr: return "Alt";
                case KeyCode.Space: return Lang.T("Пробіл");
                case KeyCode.BackQuote: return "`";
                case KeyCode.Return: return "Enter";
                case KeyCode.Minus: return "-";
                case KeyCode.Equals: return "=";
                case KeyCode.LeftBracket: return "[";
                case KeyCode.RightBracket: return "]";
                case KeyCode.Semicolon: return ";";
                case KeyCode.Quote: return "'";
                case KeyCode.Backslash: return "\\";
                case KeyCode.Comma: return ",";
                case KeyCode.Period: return ".";
                case KeyCode.Slash: return "/";
                default: return k.ToString();
            }
        }

        /// <summary>
        /// Broader than the Modifiers table: the Command and Windows keys also count here.
        /// </summary>
        internal static bool IsModifier(KeyCode k)
        {
            return Array.IndexOf(Modifiers, k) >= 0
                || k == KeyCode.LeftCommand || k == KeyCode.RightCommand
                || k == KeyCode.LeftWindows || k == KeyCode.RightWindows;
        }

        // The modifiers held right now (Shift, Ctrl, Alt, either side),
        // reported as their left key; the pair that includes except is left out.
        internal static KeyCode[] HeldModifiers(KeyCode except)
        {
            List<KeyCode> mods = new List<KeyCode>();
            foreach (KeyCode pair in new[] { KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.LeftAlt })
            {
                KeyCode other = pair == KeyCode.LeftControl ? KeyCode.RightControl
                    : pair == KeyCode.LeftShift ? KeyCode.RightShift : KeyCode.RightAlt;
                if (pair != except && other != except && (Held(pair) || Held(other)))
                    mods.Add(pair);
            }
            return mods.ToArray();
        }

        /// <summary>
        /// Returns a new copy every time, so callers can change the list without touching the
        /// cached one.
        /// </summary>
        internal static List<string> Clashes(string id)
        {
            // Results are cached for a few seconds per id and key; own key
            // changes (Set) flush the cache.
            string ck = id + "|" + Get(id).ToString();
            KeyValuePair<float, List<string>> ci;
            // The second time check makes an entry whose time lies ahead of the current unscaled
            // time count as stale instead of valid.
            if (ClashCache.TryGetValue(ck, out ci)
                && Time.unscaledTime - ci.Key < ClashSeconds && Time.unscaledTime >= ci.Key)
                return new List<string>(ci.Value);
            List<string> found = FindClashes(id);
            ClashCache[ck] = new KeyValuePair<float, List<string>>(Time.unscaledTime, found);
            return new List<string>(found);
        }

        /// <summary>
        /// Gathers clashes by main key only, leaving modifiers out. An unbound key returns an empty
        /// list, while a bound key is checked against the mod's own keys, the hotbar, the game's
        /// buttons and other plugins' settings.
        /// </summary>
        private static List<string> FindClashes(string id)
        {
            List<string> found = new List<string>();
            KeyboardShortcut k = Get(id);
            if (k.MainKey == KeyCode.None)
                return found;
            KeyCode key = k.MainKey;
            // Our own other keys.
            foreach (KeyValuePair<string, ConfigEntry<KeyboardShortcut>> o in Entries)
            {
                if (o.Key == id)
                    continue;
                KeyboardShortcut s = o.Value.Value;
                // Two own settings clash when they share a main key, even if their modifiers
                // differ.
                if (s.MainKey == key)
                    found.Add(Lang.F("ця ж книга: {0}", Name(o.Key)));
            }
            // The game's hotbar keys 1-8.
            if (key >= KeyCode.Alpha1 && key <= KeyCode.Alpha8)
                found.Add(Lang.F("гра: панель швидкого доступу {0}", key - KeyCode.Alpha0));
            // The game's own buttons (joystick buttons skipped).
            try
            {
                // Turns the key into the game's input path and compares it with each button's
                // display path; if either reflection handle is missing, this part is skipped.
                string path = KeyPath != null
                    ? KeyPath.Invoke(null, new object[] { key, false }) as string : null;
                System.Collections.IDictionary buttons = ButtonsField != null && ZInput.instance != null
                    ? ButtonsField.GetValue(ZInput.instance) as System.Collections.IDictionary : null;
                if (!string.IsNullOrEmpty(path) && buttons != null)
                    foreach (System.Collections.DictionaryEntry de in buttons)
                    {
                        string button = de.Key as string;
                        // Joystick buttons and empty entries are skipped, since only keyboard
                        // clashes are listed.
                        if (button == null || button.StartsWith("Joy", StringComparison.OrdinalIgnoreCase)
                            || de.Value == null)
                            continue;
                        string shown;
                        try
                        {
                            MethodInfo gap = HarmonyLib.AccessTools.Method(de.Value.GetType(), "GetActionPath");
                            shown = gap != null ? gap.Invoke(de.Value, new object[] { true }) as string : null;
                        }
                        catch (Exception caught) { Unreadable(button, caught); continue; }
                        if (!string.Equals(shown, path, StringComparison.OrdinalIgnoreCase)) continue;
                        found.Add(Lang.F("гра: {0}", GameName(button)));
                    }
            }
            catch (Exception ex)
            { Unreadable(null, ex); }
            // Other mods' KeyboardShortcut and KeyCode settings.
            try
            {
                foreach (PluginInfo p in Chainloader.PluginInfos.Values)
                {
                    // The mod's own plugin is left out, because its keys were already compared
                    // through Entries above.
                    if (p == null || p.Instance == null || p.Instance is Plugin)
                        continue;
                    // Each plugin is read in its own pass, but one throwing plugin ends the whole
                    // loop through the outer catch, and the plugins before it stay in the list.
                    foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> e in p.Instance.Config)
                    {
                        object v = e.Value != null ? e.Value.BoxedValue : null;
                        KeyCode value = v is KeyboardShortcut ? ((KeyboardShortcut)v).MainKey
                            : v is KeyCode ? (KeyCode)v : KeyCode.None;
                        if (value == KeyCode.None || value != key)
                            continue;
                        found.Add(p.Metadata.Name + ": " + e.Key.Key);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Raven keys: other mods' keys unreadable: " + ex.Message);
            }
            return found;
        }

        /// <summary>
        /// Uses the game's translated settings label for a button when one exists; a result
        /// starting with "[" or "$" is treated as untranslated, and the raw button name is
        /// returned.
        /// </summary>
        private static string GameName(string button)
        {
            // The game's localized settings name for the button, if it has one.
            if (Localization.instance != null)
            {
                string width = Lang.Game("$settings_" + button.ToLowerInvariant());
                if (!string.IsNullOrEmpty(width) && !width.StartsWith("[") && !width.StartsWith("$"))
                    return width;
            }
            return button;
        }

    }
}
