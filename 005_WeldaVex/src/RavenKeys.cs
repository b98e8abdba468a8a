/*
 * Keeps the raven keyboard shortcuts as BepInEx config entries, polls them once per frame and runs
 * what they are bound to. Bind fills Entries, and Get, Set, ClearRaven, Update, LabelOf and
 * Clashes all read from it, so Bind must run first; until then Update returns at once. Update
 * handles the book, orders ring and gifts circle keys first, then the perch keys, then every
 * ability, order and trick key, where only the matching shortcuts with the most modifiers fire.
 * Key reads go through ZInput, and keys it throws on are remembered and treated as never pressed.
 * Clashes lists what else uses a key's main key and caches that list for ClashSeconds; any Set or
 * ClearRaven drops the cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using static BepInEx.Configuration.KeyboardShortcut;

namespace WeldaVex
{
    /// The ravens' keys: the Book of ravens on B, the orders ring on J and the gifts circle on Q,
    /// plus an optional key for each gift, order, trick and perch command. A key used elsewhere
    /// too keeps doing that as well.
    internal static class RavenKeys
    {
        /// <summary>
        /// Fixed Entries ids. Order and trick ids are built by OrderId and TrickId instead.
        /// </summary>
        internal const string BookId = "book";
        internal const string OrdersId = "orders";
        internal const string GiftsId = "gifts";
        internal const string PerchHId = "perchH";
        internal const string PerchMId = "perchM";
        internal const string PerchBothId = "perchBoth";
        /// <summary>
        /// How long, in unscaled seconds, a Clashes result is reused before FindClashes runs again.
        /// </summary>
        private const float ClashSeconds = 10f;
        private const string RightClick = "right click the piece in the gifts circle (Q) or the orders circle (J)";
        /// <summary>
        /// Order numbers that get their own key setting. Each also indexes OrderEnglish and
        /// Orders.Names.
        /// </summary>
        internal static readonly int[] KeyedOrders = { 1, 2, 3 };
        /// <summary>
        /// Indexed by order number, so slot 0 is unused. Setting names are built from it, so it
        /// must cover every value in KeyedOrders.
        /// </summary>
        private static readonly string[] OrderEnglish = { "", "beside", "circle", "fly around" };
        /// <summary>
        /// Indexed directly by each value in Orders.Tricks, and the empty leading slots keep that
        /// mapping. Every trick number must be a valid index here.
        /// </summary>
        private static readonly string[] TrickEnglish =
        {
            "", "", "", "", "barrel roll", "loop", "dive", "figure eight", "candle", "falling leaf",
            "Immelmann", "hammerhead", "low pass", "waves"
        };
        /// <summary>
        /// Id to config entry. Only Bind adds to it.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<KeyboardShortcut>> Entries =
            new Dictionary<string, ConfigEntry<KeyboardShortcut>>();
        /// <summary>
        /// Read only by IsModifier.
        /// </summary>
        private static readonly KeyCode[] Modifiers =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.AltGr
        };
        /// <summary>
        /// Scratch list reused by Update each frame. It holds the actions of the pressed shortcuts
        /// that have the most modifiers.
        /// </summary>
        private static readonly List<Action> Hit = new List<Action>();
        /// Keys ZInput refused once; they are not asked for again.
        private static readonly HashSet<KeyCode> Unknown = new HashSet<KeyCode>();

        /// <summary>
        /// Reflection handles into ZInput. FindClashes checks both for null before use.
        /// </summary>
        private static readonly FieldInfo ButtonsField =
            AccessTools.Field(typeof(ZInput), "m_buttons");

        private static readonly MethodInfo KeyPath = AccessTools.Method(typeof(ZInput), "KeyCodeToPath");

        /// <summary>
        /// Per id, the shortcut a label was made from plus its text. LabelOf rebuilds the text only
        /// when the bound shortcut changed.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<KeyboardShortcut, string>> Labels =
            new Dictionary<string, KeyValuePair<KeyboardShortcut, string>>();

        internal static string OrderId(bool munin, int order)
        {
            // Example: OrderId(true, 2) gives "orderM2".
            return (munin ? "orderM" : "orderH") + order;
        }

        internal static string TrickId(bool munin, int order)
        {
            // A prefix separate from OrderId keeps the trick and order ids of the same number
            // apart, e.g. "trickH5" vs "orderH5".
            return (munin ? "trickM" : "trickH") + order;
        }

        /// <summary>
        /// Ties an Entries id to the action Update runs when that id's shortcut is pressed.
        /// </summary>
        private sealed class KeyAct
        {
            internal string Id;
            internal Action Act;
        }

        /// <summary>
        /// Built once by Acts and never rebuilt.
        /// </summary>
        private static List<KeyAct> _acts;

        /// <summary>
        /// Registers every raven key under one config section. The book, orders and gifts keys use
        /// cfg.Bind with defaults B, J and Q; the rest go through Plugin.Instance.Hide with no key.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            const string section = "6. Keys";
            foreach (var a in RavenAbilities.All)
            {
                // Passive and stub abilities get no entry. Get then returns Empty for their ids,
                // so their actions in Acts can never fire.
                if (a.Passive || RavenAbilities.Stub(a)) continue;
                // The setting name is the raven name plus the ability id, except "mthought", which
                // shows as "thought".
                Entries[a.Id] = Plugin.Instance.Hide(section,
                    (a.Munin ? "Munin " : "Hugin ") + (a.Id == "mthought" ? "thought" : a.Id),
                    Empty,
                    "Key for " + a.Name + ". Easiest to set in game: " + RightClick +
                    ". Never takes a key away from the game or other mods: a key used elsewhere too does both.");
            }

            Entries[BookId] = cfg.Bind(section, "Book of ravens", new KeyboardShortcut(KeyCode.B),
                "Key that opens the Book of ravens directly (B unless changed). Easiest to set in game: " +
                RightClick + ". Never takes a key away from the game or other mods: a key used elsewhere too does both.");
            // One-time migration counter stored in the same config file.
            ConfigEntry<int> keysV = Plugin.Instance.Hide(section, "Keys revision", 0,
                "Internal: which default keys this file already got. Do not change.");
            // Only on revision 0, a Book key saved as None is reset to B once. The revision then
            // becomes 1, so a later cleared key stays cleared.
            if (keysV.Value < 1)
            {
                if (Entries[BookId].Value.MainKey == KeyCode.None)
                    Entries[BookId].Value = new KeyboardShortcut(KeyCode.B);
                keysV.Value = 1;
            }
            Entries[OrdersId] = cfg.Bind(section, "Raven orders", new KeyboardShortcut(KeyCode.J),
                "Key for the orders ring (fly beside, circle, scout, tricks, come back): hold it, point, let go; " +
                "a short tap leaves it open. Also in G → Ravens → Накази. Easiest to set in game: " + RightClick + ". " +
                "Never takes a key away from the game or other mods: a key used elsewhere too does both.");
            Entries[GiftsId] = cfg.Bind(section, "Raven gifts", new KeyboardShortcut(KeyCode.Q),
                "Key for the gifts circle (strikes, scouting, light, scream...; its centre opens the orders): hold it, " +
                "point, let go; a short tap leaves it open. Gives way while you build (the game and build mods use Q " +
                "there) and while you look at something that has its own use on this key (renaming a tamed animal with " +
                "Zen mods' Q). Easiest to set in game: " + RightClick + ". Never takes a key away from the game or other mods: " +
                "a key used elsewhere too does both.");
            // One entry per raven and keyed order, named from OrderEnglish.
            foreach (bool munin in new[] { false, true })
            foreach (int order in KeyedOrders)
                Entries[OrderId(munin, order)] = Plugin.Instance.Hide(section,
                    (munin ? "Munin" : "Hugin") + " order " + OrderEnglish[order], Empty,
                    "Key for the order «" + Orders.Names[order] + "». Easiest to set in game: J, right click the order. " +
                    "Easiest to set in game: " + RightClick + ". Never takes a key away from the game or other mods: " +
                    "a key used elsewhere too does both.");
            Entries[PerchHId] = Plugin.Instance.Hide(section, "Hugin perch", Empty,
                "Key that sends Hugin to the nearest perch (20 m, seen) or calls him back from it. Easiest to set in game: " + RightClick + ". " +
                "Never takes a key away from the game or other mods: a key used elsewhere too does both.");
            Entries[PerchMId] = Plugin.Instance.Hide(section, "Munin perch", Empty,
                "Key that sends Munin to the nearest perch (20 m, seen) or calls him back from it. Easiest to set in game: " + RightClick + ". " +
                "Never takes a key away from the game or other mods: a key used elsewhere too does both.");
            Entries[PerchBothId] = Plugin.Instance.Hide(section, "Both ravens perch", Empty,
                "Key that sends both ravens to the nearest perches, or calls back those sitting there. Easiest to set in game: " + RightClick +
                ". Never takes a key away from the game or other mods: a key used elsewhere too does both.");

            // One entry per raven and trick, named from TrickEnglish.
            foreach (bool munin in new[] { false, true })
            foreach (int order in Orders.Tricks)
                Entries[TrickId(munin, order)] = Plugin.Instance.Hide(section,
                    (munin ? "Munin" : "Hugin") + " trick " + TrickEnglish[order], Empty,
                    "Key for the trick «" + Orders.Names[order] + "». Easiest to set in game: J, right click the trick. " +
                    "Easiest to set in game: " + RightClick + ". Never takes a key away from the game or other mods: " +
                    "a key used elsewhere too does both.");
        }

        /// <summary>
        /// An unknown id gives Empty. Its MainKey is None, so Pressed is false and Label shows "—".
        /// </summary>
        internal static KeyboardShortcut Get(string id)
        {
            ConfigEntry<KeyboardShortcut> e;
            return Entries.TryGetValue(id, out e) ? e.Value : Empty;
        }

        /// Stores the key; the cached clash lists go too.
        internal static void Set(string id, KeyboardShortcut k)
        {
            ConfigEntry<KeyboardShortcut> e;
            // An unknown id stores nothing, but the cache is still cleared.
            if (Entries.TryGetValue(id, out e)) e.Value = k;
            // Cache entries are keyed by one id's own shortcut, so a change to any other key would
            // leave them stale; the whole cache goes.
            ClashCache.Clear();
        }

        /// Clears every key except those of the book, the orders ring and the gifts circle.
        internal static void ClearRaven()
        {
            // Also empties ability, order, trick and perch keys, including any later added to
            // Entries.
            foreach (var e in Entries)
                if (e.Key != BookId && e.Key != OrdersId && e.Key != GiftsId)
                    e.Value.Value = Empty;
            ClashCache.Clear();
        }

        /// <summary>
        /// Display name for an id. The fixed ids and order/trick ids come first, then ability
        /// names; anything else returns the id itself.
        /// </summary>
        internal static string Name(string id)
        {
            if (id == BookId) return "Книга воронів";
            if (id == OrdersId) return "Накази воронам";
            if (id == GiftsId) return "Дари воронів";
            foreach (bool munin in new[] { false, true })
                foreach (int order in KeyedOrders)
                    if (id == OrderId(munin, order))
                        return (munin ? "Мунін: " : "Хугін: ") + Orders.Names[order];
            if (id == PerchHId) return "Хугін: жердина";
            if (id == PerchMId) return "Мунін: жердина";
            if (id == PerchBothId) return "Обидва: жердина";
            foreach (bool munin in new[] { false, true })
                foreach (int order in Orders.Tricks)
                    if (id == TrickId(munin, order))
                        return (munin ? "Мунін: " : "Хугін: ") + Orders.Names[order];
            foreach (var a in RavenAbilities.All)
                if (a.Id == id) return a.Name;
            return id;
        }

        /// <summary>
        /// Built on first use. Every non-passive ability gets an act, stubs included, and so does
        /// each keyed order and trick for both ravens.
        /// </summary>
        private static List<KeyAct> Acts()
        {
            if (_acts != null) return _acts;
            _acts = new List<KeyAct>();
            foreach (var a in RavenAbilities.All)
            {
                if (a.Passive) continue;
                // Each lambda captures its own per-iteration copy (ab, o).
                var ab = a;
                _acts.Add(new KeyAct { Id = a.Id, Act = () => RavenSkills.Use(ab) });
            }

            foreach (bool munin in new[] { false, true })
            {
                foreach (int order in KeyedOrders)
                {
                    int o = order;
                    _acts.Add(new KeyAct { Id = OrderId(munin, order), Act = () => GiveOrder(munin, o) });
                }

                foreach (int order in Orders.Tricks)
                {
                    int o = order;
                    _acts.Add(new KeyAct { Id = TrickId(munin, order), Act = () => GiveOrder(munin, o) });
                }
            }
            return _acts;
        }

        /// <summary>
        /// Does nothing when there is no local player.
        /// </summary>
        private static void GiveOrder(bool munin, int order)
        {
            Player me = Player.m_localPlayer;
            if (me != null) Orders.Give(me, munin, order);
        }

        /// <summary>
        /// Per-frame polling. The order of checks is the priority: a branch that fires returns, so
        /// one press triggers at most one menu or perch action.
        /// </summary>
        internal static void Update()
        {
            // Returns with no entries (Bind not run), while either menu is capturing a key or
            // reports JustBound, or while a text field has focus.
            if (Entries.Count == 0 || RavenBook.Capturing || RavenBook.JustBound ||
                OrdersMenu.Capturing || OrdersMenu.JustBound || Typing()) return;

            // Without the bond, the keys only close what is already open.
            Player op = Player.m_localPlayer;
            // Unbonded, only the book key can close an open book, and the orders or gifts key an
            // open ring.
            if (!Trust.Bonded(op))
            {
                if (RavenBook.IsOpen && Pressed(Get(BookId))) RavenBook.Close();
                else if (OrdersMenu.IsOpen && (Pressed(Get(OrdersId)) || Pressed(Get(GiftsId)))) OrdersMenu.CloseNow();
                return;
            }

            // In build mode the book and orders keys cannot open anything, but they can still
            // close what is open.
            bool place = op != null && op.InPlaceMode() && !RavenBook.IsOpen && !OrdersMenu.IsOpen;

            // While the ring is open, the book key closes the ring and opens the book.
            if (Pressed(Get(BookId)) && OrdersMenu.IsOpen && !RavenBook.IsOpen)
            {
                OrdersMenu.CloseNow();
                RavenBook.Open();
                return;
            }
            if (Pressed(Get(BookId)) && (RavenBook.IsOpen || (Free() && !place)))
            {
                RavenBook.Toggle();
                return;
            }
            // Passes the bound main key with false for the orders ring; the gifts branch passes
            // true.
            if (Pressed(Get(OrdersId)) && (OrdersMenu.IsOpen || (Free() && !place)))
            {
                KeyboardShortcut k = Get(OrdersId);
                OrdersMenu.OpenByKey(k.MainKey, false);
                return;
            }
            // Gifts uses GivesWay rather than place, which covers build mode plus hovering things
            // that use the key themselves.
            if (Pressed(Get(GiftsId)) && (OrdersMenu.IsOpen || (Free() && !GivesWay(Get(GiftsId).MainKey))))
            {
                OrdersMenu.OpenByKey(Get(GiftsId).MainKey, true);
                return;
            }

            Player me = Player.m_localPlayer;
            if (me != null && Free())
            {
                // The both-ravens key is checked first, so if it shares a shortcut with a
                // single-raven perch key only it fires.
                if (Pressed(Get(PerchBothId))) { Perches.OrderBoth(me); return; }
                if (Pressed(Get(PerchHId))) { Perches.Order(me, false); return; }
                if (Pressed(Get(PerchMId))) { Perches.Order(me, true); return; }
            }

            // Example: Shift+1 bound to an ability and plain 1 to an order. Pressing Shift+1 makes
            // both Pressed, since extra modifiers are allowed. Counts are 1 and 0, so only the
            // ability runs. Equal counts all run.
            Hit.Clear();
            int best = -1;
            var acts = Acts();
            for (int n = 0; n < acts.Count; n++)
                Consider(Get(acts[n].Id), acts[n].Act, ref best);
            // Free is checked after collecting, so no act runs while the book, a game window or
            // chat is open.
            if (Hit.Count == 0 || !Free()) return;
            foreach (var act in Hit) act();
        }

        /// <summary>
        /// Keeps Hit holding only the acts whose shortcut count equals the highest pressed so far.
        /// A higher count throws away earlier, lower ones.
        /// </summary>
        private static void Consider(KeyboardShortcut k, Action act, ref int best)
        {
            if (!Pressed(k)) return;
            int n = Count(k);
            if (n > best) { best = n; Hit.Clear(); }
            if (n == best) Hit.Add(act);
        }

        internal static bool Down(KeyCode k)
        {
            // A key ZInput threw on once is recorded in Unknown and reads as not down from then
            // on.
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

        /// Whether ZInput accepts the key at all.
        internal static bool Known(KeyCode k)
        {
            try { ZInput.GetKey(k, false); return true; }
            catch { return false; }
        }

        /// The main key went down this frame and every modifier of the shortcut is held.
        private static bool Pressed(KeyboardShortcut k)
        {
            // Only the listed modifiers must be held; extra held ones are not rejected. So B is
            // Pressed during Shift+B, and Consider's modifier count decides between them.
            if (!Down(k.MainKey)) return false;
            foreach (KeyCode m in k.Modifiers)
                if (!Held(m)) return false;
            return true;
        }

        /// <summary>
        /// The number of modifiers is the priority Consider compares.
        /// </summary>
        private static int Count(KeyboardShortcut k)
        {
            int n = 0;
            foreach (KeyCode m in k.Modifiers) n++;
            return n;
        }

        /// True while a text field has keyboard focus.
        private static bool Typing()
        {
            // Imgui focus counts only once WsStage.Ready. Otherwise the focused TMP input field
            // under the EventSystem selection decides.
            if (WsStage.Ready && GUIUtility.keyboardControl != 0) return true;
            EventSystem es = EventSystem.current;
            GameObject g = es != null ? es.currentSelectedGameObject : null;
            if (g == null) return false;
            TMP_InputField f = g.GetComponent<TMP_InputField>();
            return f != null && f.isFocused;
        }

        /// True while building, or while hovering a tamed animal or something whose hover text
        /// names this key or offers renaming.
        private static bool GivesWay(KeyCode key)
        {
            // Yields in build mode, when hovering a tamed creature, or when the hover text shows
            // this key in bold or contains the localized rename word.
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            if (p.InPlaceMode()) return true;
            GameObject h = p.GetHoverObject();
            if (h == null) return false;
            Tameable tameable = h.GetComponentInParent<Tameable>();
            if (tameable != null && tameable.IsTamed()) return true;
            Hoverable hv = h.GetComponentInParent<Hoverable>();
            string text = null;
            // Errors from GetHoverText are swallowed and read as no text.
            try { text = hv != null ? hv.GetHoverText() : null; } catch { }
            if (string.IsNullOrEmpty(text)) return false;
            // Example: with Q bound, the hover text is searched for "<b>Q</b>", ignoring case,
            // using KeyName's spelling.
            if (text.IndexOf("<b>" + KeyName(key) + "</b>", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string rename = Localization.instance != null ? Localization.instance.Localize("$hud_rename") : null;
            // A rename string that is empty or starts with "[" is not searched for.
            return !string.IsNullOrEmpty(rename) && !rename.StartsWith("[") &&
                text.IndexOf(rename, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// False while dead, chatting, or while the book or a game window is open.
        private static bool Free()
        {
            // No local player or a dead one counts as not free, as does the book being open, so
            // the book blocks perch and ability keys.
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead() || RavenBook.IsOpen) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() ||
                InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()) return false;
            if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return false;
            if (Hud.InRadial() || GameCamera.InFreeFly()) return false;
            return true;
        }

        /// The key as a short word, cached per id.
        internal static string LabelOf(string id)
        {
            KeyboardShortcut k = Get(id);
            KeyValuePair<KeyboardShortcut, string> cached;
            // Reused only when the stored shortcut equals the current one, so rebinding refreshes
            // the label on the next call.
            if (Labels.TryGetValue(id, out cached) && cached.Key.Equals(k)) return cached.Value;
            string s = Label(k);
            Labels[id] = new KeyValuePair<KeyboardShortcut, string>(k, s);
            return s;
        }

        /// «Shift+B», «Ctrl+Alt+J» or «J» if that is all there is. No key reads as «—».
        internal static string Label(KeyboardShortcut k)
        {
            // Modifiers come first in their stored order, then the main key, e.g. Ctrl and Alt
            // with J give "Ctrl+Alt+J".
            if (k.MainKey == KeyCode.None) return "—";
            List<string> parts = new List<string>();
            foreach (KeyCode m in k.Modifiers) parts.Add(KeyName(m));
            parts.Add(KeyName(k.MainKey));
            return string.Join("+", parts.ToArray());
        }

        /// The key as a short word: digits, numpad, mouse buttons and punctuation get theirs here.
        internal static string KeyName(KeyCode k)
        {
            // Alpha0 is 48 in Unity's KeyCode, so Alpha7 gives "7".
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return ((int)k - 48).ToString();
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return "Num " + ((int)k - (int)KeyCode.Keypad0);
            // Numbered from Mouse0 as 1, so Mouse2 reads as 3. Mouse0 and Mouse1 fall through to
            // the enum name.
            if (k >= KeyCode.Mouse2 && k <= KeyCode.Mouse6) return "Миша " + ((int)k - (int)KeyCode.Mouse0 + 1);
            switch (k)
            {
                case KeyCode.Return: return "Enter";
                case KeyCode.Space: return "Пробіл";
                case KeyCode.Comma: return ",";
                case KeyCode.Period: return ".";
                case KeyCode.Slash: return "/";
                case KeyCode.Minus: return "-";
                case KeyCode.Equals: return "=";
                case KeyCode.Quote: return "'";
                case KeyCode.BackQuote: return "`";
                case KeyCode.LeftBracket: return "[";
                case KeyCode.RightBracket: return "]";
                case KeyCode.Semicolon: return ";";
                case KeyCode.Backslash: return "\\";
                case KeyCode.LeftShift:
                case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftControl:
                case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                case KeyCode.AltGr: return "Alt";
            }
            // Any other key uses its enum name, e.g. "F5".
            return k.ToString();
        }

        /// Shift, Ctrl, Alt, Command and Windows keys.
        internal static bool IsModifier(KeyCode k)
        {
            // Adds Command and Windows keys to the Modifiers array.
            return Array.IndexOf(Modifiers, k) >= 0 || k == KeyCode.LeftCommand ||
                k == KeyCode.RightCommand || k == KeyCode.LeftWindows || k == KeyCode.RightWindows;
        }

        /// Which of Shift, Ctrl and Alt is held right now on either side, besides the given key.
        internal static KeyCode[] HeldModifiers(KeyCode except)
        {
            // Always reports the left-side code for a held pair. A pair is skipped when except is
            // either side of it, e.g. except RightShift with Shift and Ctrl held gives only
            // LeftControl.
            List<KeyCode> a = new List<KeyCode>();
            foreach (KeyCode k in new[] { KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.LeftAlt })
            {
                KeyCode s = k == KeyCode.LeftControl ? KeyCode.RightControl :
                    (k == KeyCode.LeftAlt ? KeyCode.RightAlt : KeyCode.RightShift);
                if (k != except && s != except && (Held(k) || Held(s))) a.Add(k);
            }
            return a.ToArray();
        }

        /// <summary>
        /// Key "id|shortcut" maps to the unscaled time of the search and its result.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<float, List<string>>> ClashCache =
            new Dictionary<string, KeyValuePair<float, List<string>>>();

        /// What else uses this id's key: our other keys, the quick slots, the game's buttons and
        /// other mods' keys. Cached per key for ClashSeconds.
        internal static List<string> Clashes(string id)
        {
            // The cache key includes the shortcut text, so a key changed straight in the config
            // gets a fresh entry.
            string ckey = id + "|" + Get(id).ToString();
            KeyValuePair<float, List<string>> hit;
            // Valid for ClashSeconds, and a stamp later than now is rejected. A copy is returned
            // so callers cannot change the cached list.
            if (ClashCache.TryGetValue(ckey, out hit) && Time.unscaledTime - hit.Key < ClashSeconds && Time.unscaledTime >= hit.Key)
                return new List<string>(hit.Value);
            List<string> res = FindClashes(id);
            ClashCache[ckey] = new KeyValuePair<float, List<string>>(Time.unscaledTime, res);
            return new List<string>(res);
        }

        // A failure to read the game's keys is logged once only.
        private static bool _toldUnreadable;
        /// <summary>
        /// Logs only the first failure for the whole session. A TargetInvocationException from
        /// reflection is unwrapped to show its inner error.
        /// </summary>
        private static void Unreadable(string button, Exception ex)
        {
            if (_toldUnreadable) return;
            _toldUnreadable = true;
            Exception e = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Raven keys: game key " + (button ?? "list") + " unreadable (" +
                    e.GetType().Name + ": " + e.Message + "), told once");
        }

        /// <summary>
        /// Only main keys are compared, modifiers ignored: Shift+B and B count as a clash. An unset
        /// key has no clashes.
        /// </summary>
        private static List<string> FindClashes(string id)
        {
            List<string> res = new List<string>();
            KeyboardShortcut mine = Get(id);
            if (mine.MainKey == KeyCode.None) return res;
            KeyCode main = mine.MainKey;
            foreach (var e in Entries)
            {
                if (e.Key == id) continue;
                KeyboardShortcut o = e.Value.Value;
                if (o.MainKey == main)
                    res.Add("ця ж книга: " + Name(e.Key));
            }
            // Alpha1 to Alpha8 are reported as quick slot numbers 1 to 8.
            if (main >= KeyCode.Alpha1 && main <= KeyCode.Alpha8)
                res.Add("гра: панель швидкого доступу " + ((int)main - (int)KeyCode.Alpha0));
            // The game's buttons, compared by input path.
            try
            {
                // Turns the main key into a ZInput input path, then compares it with each keyboard
                // button's action path, skipping names starting with "Joy" and null values.
                string mine2 = KeyPath != null ? KeyPath.Invoke(null, new object[] { main, false }) as string : null;
                System.Collections.IDictionary table = ButtonsField != null && ZInput.instance != null
                    ? ButtonsField.GetValue(ZInput.instance) as System.Collections.IDictionary : null;
                if (!string.IsNullOrEmpty(mine2) && table != null)
                    foreach (System.Collections.DictionaryEntry pair in table)
                    {
                        string name = pair.Key as string;
                        if (name == null || name.StartsWith("Joy", StringComparison.OrdinalIgnoreCase) ||
                            pair.Value == null) continue;
                        string path;
                        try
                        {
                            // The method is looked up on each button's runtime type. A failure
                            // skips that button only and is logged through Unreadable.
                            MethodInfo gapContrib = AccessTools.Method(pair.Value.GetType(), "GetActionPath");
                            path = gapContrib != null ? gapContrib.Invoke(pair.Value, new object[] { true }) as string : null;
                        }
                        catch (Exception ex) { Unreadable(name, ex); continue; }
                        if (string.Equals(path, mine2, StringComparison.OrdinalIgnoreCase))
                            res.Add("гра: " + GameName(name));
                    }
            }
            catch (Exception ex) { Unreadable(null, ex); }
            // Other plugins' configs through BepInEx.
            try
            {
                // Looks at other loaded plugins, not this one, and compares config values that are
                // a KeyboardShortcut's main key or a plain KeyCode. Each match is listed as plugin
                // name plus setting key.
                foreach (var info in Chainloader.PluginInfos.Values)
                {
                    if (info == null || info.Instance == null || info.Instance is Plugin) continue;
                    // Any error here ends the scan of other plugins and is logged on every call,
                    // unlike game-button failures.
                    foreach (var e in info.Instance.Config)
                    {
                        object v = e.Value != null ? e.Value.BoxedValue : null;
                        KeyCode kc = v is KeyboardShortcut ? ((KeyboardShortcut)v).MainKey :
                            (v is KeyCode ? (KeyCode)v : KeyCode.None);
                        if (kc != KeyCode.None && kc == main)
                            res.Add(info.Metadata.Name + ": " + e.Key.Key);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven keys: other mods' keys unreadable: " + ex.Message);
            }
            return res;
        }

        /// The game's own name for a button where it has one.
        private static string GameName(string button)
        {
            if (Localization.instance != null)
            {
                // Looks up "$settings_" plus the lowercased button name, and keeps the raw button
                // name when the result is empty or starts with "[" or "$".
                string s = Localization.instance.Localize("$settings_" + button.ToLowerInvariant());
                if (!string.IsNullOrEmpty(s) && !s.StartsWith("[") && !s.StartsWith("$")) return s;
            }
            return button;
        }
    }
}
