/*
 * Keeps backup copies of raven items in the player's profile data and removes outdated duplicates.
 * Each raven carries an id and a generation number in its custom data. The profile stores a packed
 * copy, the newest generation and the day of the last restore for each id, and the world records
 * generations as global keys. Tick runs every two seconds: it crumbles stale or twin ravens in the
 * pack, on the shelf and in an open chest into feathers, gives new ravens an id, and periodically
 * refreshes their copies. Restore and FromCopy rebuild a raven with a generation past every
 * recorded one, which makes older copies stale on the next scan. BandFill redraws text quads
 * clipped to a horizontal band, with alpha fading in steps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace WeldaVex
{
    // The smith's keeping. An item keeps two numbers: the key it was sealed under,
    // and the key of the world it was sealed in. When a restored raven is worn, the
    // one the maker forgot struts next to it with no owner and no voice.
    //
    // So the numbers for the same raven are compared across the world's memory and
    // the profile's, and whichever has moved ahead is the one at your shoulder. The
    // other puts a handful of feathers on the ground and is gone.
    internal static class Backup
    {
        /// <summary>
        /// Time.time before which Tick returns at once; each scan pushes it two seconds ahead. It
        /// is static, so all players share one timer.
        /// </summary>
        static float _nextScan;
        /// <summary>
        /// Reflection handle on InventoryGui's current container field; if it is null, Tick skips
        /// chests entirely.
        /// </summary>
        private static readonly FieldInfo OpenContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        /// <summary>
        /// Minutes between periodic saves; Tick clamps the value to at least one minute.
        /// </summary>
        internal static float SaveMinutes = 30f;
        /// <summary>
        /// Days after a restore during which Ravens reports a wait and Restore refuses.
        /// </summary>
        internal static int RestoreDays = 5;

        // ---- The copy --------------------------------------------------------

        private const string IdKey = "RavenWatch_id";
        /// <summary>
        /// Stored on the item as a decimal string; Gen reads a missing or unparsable value as 1.
        /// </summary>
        private const string GenKey = "RavenWatch_gen";
        /// <summary>
        /// Readers take the colour from the first character and unpack everything after the first
        /// two characters.
        /// </summary>
        private const string CopyPrefix = "RavenWatch_copy_";   // profile: "h;…" or "m;…"
        private const string GenPrefix = "RavenWatch_gen_";     // profile: newest generation per raven
        private const string BackPrefix = "RavenWatch_back_";   // profile: day of the last restore

        /// <summary>
        /// -1 means unset; the first Tick sets it 60 s ahead, so the first periodic save comes a
        /// minute after the first scan.
        /// </summary>
        private static float _nextSave = -1f;
        private const string Worn = "RavenWatch_worn";

        private static string Get(ItemDrop.ItemData item, string key)
        {
            // A missing item, missing data or missing key all give null, so callers treat them
            // alike as no value.
            if (item == null || item.m_customData == null) return null;
            string value;
            return item.m_customData.TryGetValue(key, out value) ? value : null;
        }

        internal static string Id(ItemDrop.ItemData item) { return Get(item, IdKey); }

        internal static int Gen(ItemDrop.ItemData item)
        {
            int g;
            // The default of 1 matches the value written when a raven is first kept.
            return int.TryParse(Get(item, GenKey), out g) ? g : 1;
        }

        internal static string Pack(ItemDrop.ItemData item)
        {
            return Pack(item.m_customData);
        }

        // ---- Copies kept away from the bird ----------------------------------

        internal static string Pack(Dictionary<string, string> data)
        {
            // Each pair becomes "key:value" in Base64, and pairs are joined by commas; for example
            // {"a":"b"} packs to "YQ==:Yg==". Null values are packed as empty strings.
            var parts = new List<string>();
            foreach (var kv in data) parts.Add(B64(kv.Key) + ":" + B64(kv.Value ?? ""));
            return string.Join(",", parts.ToArray());
        }

        internal static Dictionary<string, string> Unpack(string text)
        {
            var data = new Dictionary<string, string>();
            // Null or empty text gives an empty dictionary, not null.
            if (string.IsNullOrEmpty(text)) return data;
            foreach (string part in text.Split(','))
            {
                int c = part.IndexOf(':');
                // A piece with no colon, or with nothing before it, is skipped.
                if (c <= 0) continue;
                // A key that appears twice keeps its later value.
                try { data[UnB64(part.Substring(0, c))] = UnB64(part.Substring(c + 1)); }
                catch { /* garbled piece; the rest is still good */ }
            }
            return data;
        }

        // Keys and values are stored as Base64, so the separators above never clash with their text.
        private static string B64(string s) { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)); }
        /// <summary>
        /// Throws FormatException on text that is not Base64; Unpack catches this per piece.
        /// </summary>
        private static string UnB64(string s) { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s)); }

        // ---- The two generations ---------------------------------------------

        private static int ProfileGen(Player p, string id)
        {
            string text;
            int g;
            // Returns 0 when there is no player or no parsable entry, so any item generation of 1
            // or more is ahead of it.
            return p != null && p.m_customData.TryGetValue(GenPrefix + id, out text)
                && int.TryParse(text, out g) ? g : 0;
        }

        private static string WorldKey(string id, int gen)
        {
            // Lower-cased to match WorldGen's prefix; for example id "AbC" at generation 3 gives
            // "rw_abc_g3".
            return ("rw_" + id + "_g" + gen).ToLowerInvariant();
        }

        internal static int WorldGen(string id)
        {
            // Without a zone system the world reports 0 and never marks a raven stale.
            if (ZoneSystem.instance == null) return 0;
            string prefix = ("rw_" + id + "_g").ToLowerInvariant();
            int best = 0;
            foreach (string k in ZoneSystem.instance.GetGlobalKeys())
            {
                if (k == null || !k.StartsWith(prefix)) continue;
                // Some worlds append a timer after a space, so cut there before reading the number.
                int g;
                // Returns the highest generation found; for example, keys "rw_abc_g2" and
                // "rw_abc_g5 120" give 5. Tails that are not numbers are ignored.
                if (int.TryParse(k.Substring(prefix.Length).Split(' ')[0], out g) && g > best) best = g;
            }
            return best;
        }

        // Is this worn/carried item a stale arrival?
        private static bool Stale(ItemDrop.ItemData item, Player p)
        {
            string id = Id(item);
            // Ravens with no id are never stale.
            if (string.IsNullOrEmpty(id)) return false;
            int seen = Gen(item);
            // A raven is stale if it is behind the world's newest generation, or if it is p's own
            // and behind the profile's. For example, an item at generation 2 with a world key at 3
            // is stale.
            return seen < WorldGen(id) || (Mine(item, p) && seen < ProfileGen(p, id));
        }

        private static bool Mine(ItemDrop.ItemData item, Player p)
        {
            // Saving, first-time keeping and profile-based staleness all depend on this check.
            return Trust.Active(item) && Trust.IsOwner(item, p);
        }

        // ---- Watching the worn raven ------------------------------------------

        internal static void Tick(Player p)
        {
            // Nothing happens without a living player, or before the next scan is due.
            if (p == null || p.IsDead() || Time.time < _nextScan) return;
            _nextScan = Time.time + 2f;

            var inv = p.GetInventory();
            // Save overwrites the kept copy unconditionally, so crumbling first keeps a removed
            // raven's data from replacing it.
            Crumble(p, inv, true);

            var chest = OpenContainer != null && InventoryGui.instance != null
                ? OpenContainer.GetValue(InventoryGui.instance) as Container : null;
            // Chests are scanned with own false, so the shelf is not added and nothing is
            // unequipped.
            if (chest != null && chest.GetInventory() != null) Crumble(p, chest.GetInventory(), false);

            if (_nextSave < 0f) _nextSave = Time.time + 60f;
            bool save = Time.time >= _nextSave;
            // For example, SaveMinutes 30 sets the next save 1800 s later; zero or negative values
            // give 60 s.
            if (save) _nextSave = Time.time + Mathf.Max(1f, SaveMinutes) * 60f;

            var all = new List<ItemDrop.ItemData>(inv.GetAllItems());
            all.AddRange(RavenSeat.Shelved(p));
            foreach (var item in all)
            {
                bool m;
                // Only ravens owned by p under active trust are kept or saved.
                if (!RavenItem.IsRaven(item, out m) || !Mine(item, p)) continue;
                if (string.IsNullOrEmpty(Id(item)))
                {
                    // Keeping it for the first time is not wear, so no wait is owed to it.
                    item.m_customData[IdKey] = Guid.NewGuid().ToString("N").Substring(0, 12);
                    item.m_customData[GenKey] = "1";
                    // Saved at once rather than waiting for the interval.
                    Save(p, item);
                }
                else if (save) Save(p, item);
            }
        }

        private static void Crumble(Player p, Inventory inv, bool own)
        {
            List<ItemDrop.ItemData> stale = null;
            // Tracks ids within this one scan, so twins are found only inside the same inventory,
            // plus the shelf when own is true.
            var seen = new HashSet<string>();
            var all = new List<ItemDrop.ItemData>(inv.GetAllItems());
            if (own) all.AddRange(RavenSeat.Shelved(p)); // a stale shelf is checked too

            foreach (var item in all)
            {
                bool m;
                if (!RavenItem.IsRaven(item, out m)) continue;
                string id = Id(item);
                // The first raven with an id is kept, and every later one with that id counts as a
                // twin. For example, with two "abc" ravens, the second crumbles.
                bool twin = id != null && !seen.Add(id);
                if (twin || Stale(item, p))
                {
                    if (stale == null) stale = new List<ItemDrop.ItemData>();
                    stale.Add(item);
                }
            }
            if (stale == null) return;

            foreach (var item in stale)
            {
                if (own && item.m_equipped)
                {
                    // The flag is cleared in finally, so it does not stay set if unequipping
                    // throws.
                    RavenSeat.Crumbling = true;
                    try { p.UnequipItem(item, false); }
                    finally { RavenSeat.Crumbling = false; }
                }
                // Shelved ravens are forgotten from the shelf instead of being removed from the
                // inventory.
                if (RavenSeat.OnShelf(item)) RavenSeat.Forget(item);
                else inv.RemoveItem(item);

                // Each crumbled raven adds a stack of 3 Feathers to the same inventory; if the
                // prefab is missing, nothing is added.
                var feathers = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Feathers") : null;
                var drop = feathers != null ? feathers.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    var f = drop.m_itemData.Clone();
                    f.m_dropPrefab = feathers;
                    f.m_stack = 3;
                    inv.AddItem(f);
                }
            }

            // One message is shown per scan, however many ravens crumbled.
            RavenMsg.Center(p, Lang.T("Цей ворон був лише відлунням:\nсправжній уже повернувся. Лишилось пір'я."), 1);
        }

        internal static void Save(Player p, ItemDrop.ItemData item)
        {
            string id = Id(item);
            // Nothing is written for a missing player, a raven with no id, or one that is not p's.
            if (p == null || string.IsNullOrEmpty(id) || !Mine(item, p)) return;

            bool munin;
            // The out flag picks the 'm' or 'h' tag; the return value is not used here.
            RavenItem.IsRaven(item, out munin);
            p.m_customData[CopyPrefix + id] = (munin ? "m" : "h") + ";" + Pack(item);

            // The profile generation only rises: with the profile at 4 and the item at 3, it stays
            // 4.
            if (ProfileGen(p, id) < Gen(item)) p.m_customData[GenPrefix + id] = Gen(item).ToString();
        }

        // ---- The profile's share ----------------------------------------------

        // Is there at least one kept copy of a raven of this color?
        internal static bool HasCopy(Player p, bool munin)
        {
            if (p == null) return false;
            // The colour is matched by the tag at the start of the stored value.
            string want = munin ? "m;" : "h;";
            foreach (var kv in p.m_customData)
                if (kv.Key.StartsWith(CopyPrefix) && kv.Value.StartsWith(want)) return true;
            return false;
        }

        // Scatters all kept copies of a color.
        internal static int ForgetKind(Player p, bool munin)
        {
            if (p == null) return 0;
            string want = munin ? "m;" : "h;";
            var ids = new List<string>();
            // Ids are gathered first because removing entries from the dictionary while
            // enumerating it would throw.
            foreach (var kv in p.m_customData)
                if (kv.Key.StartsWith(CopyPrefix) && kv.Value.StartsWith(want)) ids.Add(kv.Key.Substring(CopyPrefix.Length));
            foreach (string id in ids)
            {
                p.m_customData.Remove(CopyPrefix + id);
                p.m_customData.Remove(GenPrefix + id);
                p.m_customData.Remove(BackPrefix + id);
            }
            // Removes the copy, generation and restore day for each match, and returns how many
            // ravens were forgotten.
            return ids.Count;
        }

        // Keeps a copy read back from elsewhere; the next save still updates it.
        internal static void SaveData(Player p, string id, bool munin, Dictionary<string, string> data)
        {
            if (p == null || string.IsNullOrEmpty(id) || data == null) return;
            p.m_customData[CopyPrefix + id] = (munin ? "m" : "h") + ";" + Pack(data);
            int g;
            string gen;
            // The profile generation is raised only when the data carries a parsable, higher
            // generation.
            if (data.TryGetValue(GenKey, out gen) && int.TryParse(gen, out g) && ProfileGen(p, id) < g)
                p.m_customData[GenPrefix + id] = g.ToString();
        }

        // The raven with this lifeline, wherever it is: worn, in the pack, or on its shelf.
        internal static ItemDrop.ItemData With(Player p, string id)
        {
            if (p == null || string.IsNullOrEmpty(id)) return null;
            // The inventory is searched before the shelf; the first match wins, and null means
            // neither holds it.
            foreach (var it in p.GetInventory().GetAllItems()) if (Id(it) == id) return it;
            foreach (var it in RavenSeat.Shelved(p)) if (Id(it) == id) return it;
            return null;
        }

        // Is a remote raven one the world has moved past?
        internal static bool Stale(Dictionary<string, string> data)
        {
            string id;
            if (data == null || !data.TryGetValue(IdKey, out id) || string.IsNullOrEmpty(id)) return false;
            string text;
            int gen;
            // A missing generation reads as 1, as in Gen; only the world is compared here, not the
            // profile.
            if (!data.TryGetValue(GenKey, out text) || !int.TryParse(text, out gen)) gen = 1;
            return gen < WorldGen(id);
        }

        // Rebuilds a raven of your own from its kept copy, bumped past every world and profile that has
        // seen it.
        internal static ItemDrop.ItemData FromCopy(Player p, string id)
        {
            string text;
            if (p == null || string.IsNullOrEmpty(id) || !p.m_customData.TryGetValue(CopyPrefix + id, out text)) return null;
            // The tag decides which prefab is cloned.
            bool munin = text.StartsWith("m");
            var oj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(munin ? "RavenWatch_Munin" : "RavenWatch_Hugin") : null;
            var drop = oj != null ? oj.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = oj;
            item.m_stack = 1;
            item.m_equipped = false;
            // Skips the tag and ';'; Math.Min keeps shorter text from throwing.
            item.m_customData = Unpack(text.Substring(Math.Min(2, text.Length)));
            // For example, item 2, profile 3 and world 4 give 5, one past the highest generation
            // seen anywhere.
            int g = Mathf.Max(Mathf.Max(Gen(item), ProfileGen(p, id)), WorldGen(id)) + 1;
            item.m_customData[IdKey] = id;
            item.m_customData[GenKey] = g.ToString();
            // Recording the new generation in both the profile and the world makes every earlier
            // copy stale. Unlike Restore, this takes no price, sets no wait and strips nothing.
            p.m_customData[GenPrefix + id] = g.ToString();
            if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(WorldKey(id, g));
            return item;
        }

        // ---- Asking for another ---------------------------------------------

        internal sealed class Lost
        {
            public string Id;
            public bool Munin;
            public int Level;
            public Dictionary<string, string> Data;
            ItemDrop.ItemData _copy;
            /// <summary>
            /// Builds a bare ItemData once, sharing the same Data dictionary rather than a copy of
            /// it.
            /// </summary>
            public ItemDrop.ItemData Copy
            {
                get { if (_copy == null) _copy = new ItemDrop.ItemData { m_customData = Data }; return _copy; }
            }
            public bool WithYou;
            public Trust.Step Price;
            public int DaysLeft;
        }

        // Everything you can still ask for.
        internal static List<Lost> Ravens(Player p)
        {
            var all = new List<Lost>();
            if (p == null) return all;
            var have = new HashSet<string>();
            // Ids of ravens already present, used for WithYou; the set is also handed to Home.Ids.
            foreach (var it in p.GetInventory().GetAllItems()) { string i = Id(it); if (i != null) have.Add(i); }
            foreach (var it in RavenSeat.Shelved(p)) { string i = Id(it); if (i != null) have.Add(i); }
            Home.Ids(p, have);
            int today = Memory.Day();
            foreach (var kv in p.m_customData)
            {
                if (!kv.Key.StartsWith(CopyPrefix)) continue;
                var l = new Lost();
                l.Id = kv.Key.Substring(CopyPrefix.Length);
                l.Munin = kv.Value.StartsWith("m");
                var data = Unpack(kv.Value.Substring(Math.Min(2, kv.Value.Length)));
                string ls;
                // A missing or unparsable trust level gives 1.
                l.Level = data.TryGetValue("RavenWatch_trustLevel", out ls) && int.TryParse(ls, out l.Level) ? l.Level : 1;
                l.Data = data;
                l.WithYou = have.Contains(l.Id);
                var steps = Trust.Steps();
                // Level 1 picks the first step and higher levels are clamped to the last; with no
                // steps, Price is null.
                l.Price = steps.Count > 0 ? steps[Mathf.Clamp(l.Level - 1, 0, steps.Count - 1)] : null;
                // A raven never restored before has no wait.
                string bd;
                int back;
                // For example, restored on day 10 with RestoreDays 5 and today 12, DaysLeft is 3.
                // A recorded day later than today gives 0.
                l.DaysLeft = p.m_customData.TryGetValue(BackPrefix + l.Id, out bd) && int.TryParse(bd, out back) && back <= today
                    ? Mathf.Max(0, back + RestoreDays - today) : 0;
                all.Add(l);
            }
            // Hugin entries come first because false sorts before true.
            all.Sort((a, b) => a.Munin.CompareTo(b.Munin));
            return all;
        }

        // Writes the chosen copy into your own data again, in the same pouch, and raises its generation.
        internal static string Restore(Player p, string id)
        {
            // Each check below returns a message without changing anything, in this order: copy,
            // already present, wait, stones, price, space.
            var l = Ravens(p).Find(x => x.Id == id);
            if (l == null) return Lang.T("Копії цього ворона нема.");
            string name = Plugin.RavenName(l.Munin);
            if (l.WithYou) return Lang.F("{0} і так з тобою.", name);
            if (l.DaysLeft > 0) return Lang.F("{0} ще не відійшов від минулого повернення.\nСпробуй через {1} дн.", name, l.DaysLeft);
            if (!Trust.AtStones(p)) return Lang.T("Повернути ворона можна лише біля Жертовних каменів.");
            if (l.Price == null || Trust.Have(p, l.Price.Prefab) < l.Price.Count)
                return Lang.F("Потрібно: {0}.", l.Price != null ? Lang.F("{0} ×{1} (є {2})", l.Price.Name, l.Price.Count, Trust.Have(p, l.Price.Prefab)) : Lang.T("трофеї боса"));
            if (!p.GetInventory().HaveEmptySlot()) return Lang.T("У сумці нема місця для ворона.");

            var oj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(l.Munin ? "RavenWatch_Munin" : "RavenWatch_Hugin") : null;
            var drop = oj != null ? oj.GetComponent<ItemDrop>() : null;
            string text;
            // The copy text is read again so the raven is rebuilt from the stored string.
            if (drop == null || !p.m_customData.TryGetValue(CopyPrefix + id, out text)) return Lang.T("Не вдалося повернути ворона.");

            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = oj;
            item.m_stack = 1;
            item.m_equipped = false;
            item.m_customData = Unpack(text.Substring(Math.Min(2, text.Length)));
            // The same generation rule as in FromCopy: one past the item, the profile and the
            // world.
            int g = Mathf.Max(Mathf.Max(Gen(item), ProfileGen(p, id)), WorldGen(id)) + 1;
            item.m_customData[IdKey] = id;
            item.m_customData[GenKey] = g.ToString();
            // The worn marker and other state-bound data are dropped before the raven is handed
            // back.
            item.m_customData.Remove(Worn);
            Outfits.StripCrafted(item);
            Home.Strip(item.m_customData);
            Trust.Returned(item);
            Memory.Forget(item);

            // If adding fails, this returns before the price, generation or day is committed.
            if (!p.GetInventory().AddItem(item)) return Lang.T("У сумці нема місця для ворона.");

            // The price is paid, and the world moves on to this generation.
            p.GetInventory().RemoveItem(Trust.FindName(p, l.Price.Prefab), l.Price.Count, -1, false);
            p.m_customData[GenPrefix + id] = g.ToString();
            p.m_customData[BackPrefix + id] = Memory.Day().ToString();
            // With the profile and the world moved to g, the next Tick crumbles any older copy.
            if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(WorldKey(id, g));
            // Rewrites the kept copy from the restored item.
            Save(p, item);
            RuneBook.Lost(p, id);
            Home.Forget(p, id);

            RitualFx.Play(p, l.Munin, l.Price.Prefab);
            Vector3 at = p.transform.position + Vector3.up * 1.2f;
            // The ring appears 1.2 units above the player, and its second colour depends on which
            // raven returned.
            LastChance.Ring(at, new Color(1f, 0.9f, 0.6f, 1f), l.Munin ? new Color(0.7f, 0.1f, 0.1f, 1f) : new Color(0.3f, 0.5f, 0.9f, 1f));
            return Lang.F("{0} повернувся.\nВін у сумці: посади його на плече.", name);
        }
    }

    // Rendering for the band: only the strip of text between two heights is drawn, from the left edge up to
    // the fade width, split into twelve steps whose alpha falls off from full at the left to nothing at the
    // end of the fade.
    [RequireComponent(typeof(UnityEngine.UI.Graphic))]
    internal sealed class BandFill : UnityEngine.UI.BaseMeshEffect
    {
        /// <summary>
        /// Number of alpha segments across the fade width.
        /// </summary>
        private const int Steps = 12;
        /// <summary>
        /// One static buffer shared by all instances, cleared on each call.
        /// </summary>
        private static readonly List<UIVertex> In = new List<UIVertex>();
        /// <summary>
        /// _top and _bottom are distances down from the rect's top edge; _fade is the ramp width.
        /// </summary>
        private float _top, _bottom, _fade = 200f;

        internal void Set(float top, float bottom, float fade)
        {
            // Changes under 0.01 are ignored, so the mesh is not rebuilt for them.
            if (Mathf.Abs(top - _top) < 0.01f && Mathf.Abs(bottom - _bottom) < 0.01f && Mathf.Abs(fade - _fade) < 0.01f) return;
            _top = top; _bottom = bottom; _fade = fade;
            if (graphic != null) graphic.SetVerticesDirty();
        }

        private float Strength(float fromLeft)
        {
            float s = Mathf.Clamp01(fromLeft / Mathf.Max(1f, _fade));
            // For example, with fade 200 and fromLeft 100, s is 0.5 and the strength is 0.5^1.8,
            // about 0.287.
            return Mathf.Pow(1f - s, 1.8f);
        }

        public override void ModifyMesh(UnityEngine.UI.VertexHelper vh)
        {
            if (!IsActive()) return;
            In.Clear(); vh.GetUIVertexStream(In);
            // The original vertices are copied and the mesh is cleared, so only the quads
            // generated below are drawn.
            vh.Clear();

            var r = ((RectTransform)transform).rect;
            float top = r.yMax - _top;
            float bottom = r.yMax - _bottom;
            float left = r.xMin;
            float rampEnd = r.xMin + Mathf.Max(1f, _fade);
            float step = Mathf.Max(1f, _fade) / Steps;
            // The stream holds six vertices per quad (two triangles); a trailing partial group is
            // ignored.
            for (int i = 0; i + 5 < In.Count; i += 6)
            {
                // Corners by position rather than the order the text wrote them in.
                UIVertex lo = In[i], hi = In[i];
                for (int k = 1; k < 6; k++)
                {
                    UIVertex v = In[i + k];
                    if (v.position.x <= lo.position.x && v.position.y <= lo.position.y) lo = v;
                    // lo ends as the vertex at or below and left of all the others seen, and hi as
                    // the one at or above and right.
                    if (v.position.x >= hi.position.x && v.position.y >= hi.position.y) hi = v;
                }
                float loX = lo.position.x, hiX = hi.position.x;
                float loY = lo.position.y, hiY = hi.position.y;
                // Degenerate quads are skipped, which also avoids dividing by zero in the lerps
                // below.
                if (hiX - loX < 0.0001f || hiY - loY < 0.0001f) continue;

                float start = Mathf.Max(loX, left);
                float bandTop = Mathf.Max(loY, bottom), bandBottom = Mathf.Min(hiY, top);
                float right = Mathf.Min(hiX, rampEnd);
                // The quad is clipped to the band vertically and to the ramp horizontally; nothing
                // is emitted if nothing is left.
                if (right <= start || bandBottom <= bandTop) continue;

                float bandV0 = Mathf.Lerp(lo.uv0.y, hi.uv0.y, (bandTop - loY) / (hiY - loY));
                // V is interpolated at the clipped heights, so the glyph texture is not stretched.
                float bandV1 = Mathf.Lerp(lo.uv0.y, hi.uv0.y, (bandBottom - loY) / (hiY - loY));
                for (float x = start; x < right - 0.0001f; )
                {
                    // Next step boundary, measured from left. For example, with step 20 and x 35,
                    // floor(1.75)+1 gives 40. At x 40 the epsilon makes it 60 rather than 40
                    // again.
                    float nx = Mathf.Min(right, left + (Mathf.Floor((x - left) / step + 0.0001f) + 1f) * step);
                    float u0 = Mathf.Lerp(lo.uv0.x, hi.uv0.x, (x - loX) / (hiX - loX));
                    float u1 = Mathf.Lerp(lo.uv0.x, hi.uv0.x, (nx - loX) / (hiX - loX));
                    // Both edges take lo's colour; only alpha varies along the ramp.
                    Color32 c0 = Fade(lo.color, Strength(x - left));
                    Color32 c1 = Fade(lo.color, Strength(nx - left));
                    int b = vh.currentVertCount;
                    vh.AddVert(Vert(x, bandTop, u0, bandV0, c0));
                    vh.AddVert(Vert(x, bandBottom, u0, bandV1, c0));
                    vh.AddVert(Vert(nx, bandBottom, u1, bandV1, c1));
                    vh.AddVert(Vert(nx, bandTop, u1, bandV0, c1));
                    vh.AddTriangle(b, b + 1, b + 2);
                    // Two triangles per segment, over its four corners.
                    vh.AddTriangle(b + 2, b + 3, b);
                    x = nx;
                }
            }
        }

        /// <summary>
        /// Scales only alpha, rounding to the nearest byte.
        /// </summary>
        private static Color32 Fade(Color32 c, float k) { c.a = (byte)Mathf.RoundToInt(c.a * k); return c; }

        private static UIVertex Vert(float x, float y, float u, float v, Color32 c)
        {
            var vt = UIVertex.simpleVert;
            vt.position = new Vector3(x, y, 0f);
            vt.uv0 = new Vector2(u, v);
            vt.color = c;
            return vt;
        }
    }
}
