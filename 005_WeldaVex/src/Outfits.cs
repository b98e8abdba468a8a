using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Outfits for the ravens: the game's helmets that have an attach point, and the Workshop's
    /// pieces, worn on the head, the neck, the back or the legs. What a raven may wear depends on
    /// its trust level and on what Odin gave it; pieces from the Workshop are put on from the
    /// player's bag. What the ravens wear is written on the player's ZDO for the other players.
    ///
    /// How each piece sits ships with the mod and can be tuned in the book (tab Вбрання); the
    /// tuned fits are kept in outfits.txt.
    /// </summary>
    internal static class Outfits
    {
        /// <summary>
        /// Slot numbers index DataKey, SlotTitles and SlotWhere, and give the order of the '|'
        /// parts in Code.
        /// </summary>
        internal const int Head = 0, Neck = 1, Back = 2, Legs = 3, Slots = 4;

        // saved on the raven's item: what it wears in each slot
        static readonly string[] DataKey = { "RavenWatch_OutfitHead", "RavenWatch_OutfitNeck",
            "RavenWatch_OutfitBack", "RavenWatch_OutfitLegs" };
        internal static readonly string[] SlotTitles = { "На голову", "На шию", "На спину", "На лапи" };
        internal static readonly string[] SlotWhere = { "голова", "шия", "спина", "лапи" };

        /// <summary>Only the items the game had when the session started; what was added since
        /// is left out of the catalogue.</summary>
        internal static bool VanillaOnly = true;

        // bumped when a fit or the catalogue changes: dressed ravens dress again
        internal static int Version = 1;
        internal const string KeyH = "RavenWatch_OutfitH";
        internal const string KeyM = "RavenWatch_OutfitM";

        /// <summary>The trust level from which a raven wears anything.</summary>
        internal const int WardrobeLevel = 3;
        /// <summary>From this level on Odin gives nothing more.</summary>
        internal const int TopLevel = 7;

        /// <summary>The fits that ship with the mod, by prefab name; "head" and "neck" are the
        /// fallbacks for any piece without its own.</summary>
        static readonly Dictionary<string, Fit> Builtin = new Dictionary<string, Fit>
        {
            // the fallbacks
            { "head", new Fit(1.000f,  0.000f, 0.250f,  0.000f, 0f,   0f, 0f) },
            { "neck", new Fit(0.600f,  0.000f, 0.000f,  0.000f, 0f,   0f, 0f) },
            // the game's helmets
            { "HelmetBerserkerUndead", new Fit(1.464f,  0.000f, 0.750f, -0.050f, -20f, 0f, 0f) },
            { "HelmetBronze", new Fit(1.210f,  0.000f, 0.400f,  0.100f,  -30f, 0f, 0f) },
            { "HelmetIron",   new Fit(1.210f,  0.000f, 0.400f,  0.100f,  -30f, 0f, 0f) },
            { "HelmetCelebration", new Fit(1.464f,  0.000f, 0.250f,  0.000f, -10f, 0f, 0f) },
            { "HelmetCrownofValheim", new Fit(1.331f,  0.000f, 0.400f,  0.100f,  -30f, 0f, 0f) },
            { "HelmetDNMage", new Fit(1.464f, 0.000f, 0.400f,  0.050f,  -50f, 0f, 0f) },
            { "HelmetDrake", new Fit(1.464f,  0.000f, 0.300f,  0.100f,  -30f, 0f, 0f) },
            { "HelmetDverger", new Fit(1.100f,  0.000f, 0.450f,  0.150f,  0f,   0f, 0f) },
            { "HelmetFishingHat", new Fit(1.210f,  0.000f, 0.350f,  0.050f,  -30f, 0f, 0f) },
            { "HelmetHat4", new Fit(1.772f, 0.000f, 0.300f, 0.000f, -10f, 0f, 0f) },
            { "HelmetHat9", new Fit(1.772f, 0.000f, 0.300f, 0.000f, -10f, 0f, 0f) },
            { "HelmetHat7", new Fit(1.464f, 0.000f, 0.300f, 0.050f, -10f, 0f, 0f) },
            { "HelmetMidsummerCrown", new Fit(1.000f, 0.000f, 0.350f,  0.050f,  -10f, 0f, 0f) },
            { "HelmetPointyHat", new Fit(1.000f,  0.000f, 0.350f,  0.000f,  -40f, 0f, 0f) },
            { "HelmetRootCrown", new Fit(1.464f,  0.000f, 0.300f,  0.150f,  -30f, 0f, 0f) },
            { "HelmetStrawHat", new Fit(1.210f,  0.000f, 0.450f,  0.100f,  -10f, 0f, 0f) },
            { "HelmetSweatBand", new Fit(1.331f,  0.000f, 0.300f,  0.100f,  -20f, 0f, 0f) },
            { "HelmetYule", new Fit(1.331f,  0.000f,  0.400f,  0.050f,  -20f, 0f, 0f) },
            { "HelmetHat3", new Fit(1.331f,  0.000f, 0.400f,  0.100f,  0.000f,  0f, 0f) },
            { "HelmetHat8", new Fit(1.331f,  0.000f, 0.350f,  0.100f, -10f, 0f, 0f) },
            { "HelmetHat10", new Fit(1.331f, 0.000f, 0.350f,  0.100f, 0.000f,  0f, 0f) },
            { "HelmetCarapace", new Fit(1.772f,  0.000f, 0.450f, -0.050f, -30f, 0f, 0f) },
            { "SilverNecklace", new Fit(0.878f, 0.000f, 0.000f, 0.300f, 60f, 0f, 0f) },
            // the Workshop's pieces
            { "gear_moneta_na_udachu", new Fit(1f, 0.000f, 0.005f, 0.004f, 5f, 0f, 0f){SX=1, SY=1, SZ=0.587f} },
            { "gear_sumka_dlia_hoduvannia", new Fit(1.000f, 0.0f, -0.105f, -0.042f, 5f, 0f, 1f){SX=1.093f, SY=0.571f, SZ=1.061f} },
            { "gear_holova_valkirii", new Fit(0.623f, 0.000f, -0.020f, 0.005f, 35f, 0f, 0f) },
            { "gear_kihti_komara", new Fit(1f, -0.010f, 0.002f, -0.020f, 0f, 0f, 0f){SX=1f, SY=1f, SZ=0.971f} },
            { "gear_spiral_zakhystu", new Fit(1.000f, 0.000f, 0.030f, -0.003f, -13f, 0f, 0f){SX=1, SY=1.081f, SZ=0.701f} },
            { "gear_holova_iahluta", new Fit(0.642f, 0.008f, -0.001f, -0.030f, -26f, 0f, -4f) },
            { "gear_kaptur_avanhardu", new Fit(0.396f, 0.020f, 0.010f, 0.010f, 29f, 0f, 0f){SX=0.837f, SY=1.974f, SZ=0.863f} },
            { "gear_kaptur_odina", new Fit(0.388f, -0.057f, 0f, -0.010f, 10f, 1f, 15f){SX=1.23f, SY=1.093f, SZ=1.305f} },
            { "gear_dzvinkyi_oshyinyk", new Fit(0.699f, 0.000f, 0.035f, 0.028f, 16f, 0f, -2f) },
            { "gear_zakhysnyi_osheinyk", new Fit(0.811f, 0.000f, 0.026f, 0.004f, 6f, 0f, 0f) },
            { "gear_kihtiaste_namysto", new Fit(0.388f, 0.000f, -0.005f, 0.045f, -30f, 0f, 0f){SX=1f, SY=1.194f, SZ=1f} },
            { "gear_kholodnyi_medalion", new Fit(0.751f, 0f, -0.390f, 0.100f, -8f, 0f, 0f){SX=1.513f, SY=1.093f, SZ=1.126f} },
            { "gear_korona_vidom", new Fit(0.407f, 0.003f, 0.007f, 0.000f, -2f, -1f, -6f){SX=0.78f, SY=1.161f, SZ=0.836f} },
        };

        // open from this trust level on
        static readonly Dictionary<string, int> UnlockAt = new Dictionary<string, int>
        {
            { "HelmetHat4", 3 }, { "HelmetHat9", 3 }, { "HelmetHat10", 3 }, { "HelmetHat7", 3 },
            { "HelmetSweatBand", 3 },
            { "HelmetBronze", 4 }, { "HelmetIron", 4 },
            { "HelmetDrake", 5 }, { "HelmetCarapace", 5 },
            { "HelmetCrownofValheim", 6 },
        };
        // what Odin may give, by level
        static readonly Dictionary<string, int> GiftPool = new Dictionary<string, int>
        {
            { "HelmetStrawHat", 3 }, { "HelmetFishingHat", 3 }, { "HelmetHat3", 3 },
            { "HelmetHat8", 3 }, { "HelmetCelebration", 3 }, { "HelmetMidsummerCrown", 3 },
            { "HelmetPointyHat", 3 }, { "HelmetYule", 3 },
            { "HelmetDverger", 4 }, { "HelmetBerserkerUndead", 4 }, { "HelmetRootCrown", 4 },
            { "gear_holova_iahluta", 5}, { "gear_holova_valkirii", 5 },
            { "HelmetDNMage", 6 }, { "gear_korona_vidom", 6 }, { "gear_kaptur_odina", 6 },
        };

        // ----- what the raven can be given -----

        internal sealed class Entry
        {
            public string Prefab;
            public string Name;
            public int Slot;
            public Sprite Icon;
            public GameObject Source;  // the helmet's attach object
            public RavenGear.Item Gear; // a piece from the Workshop
        }

        internal sealed class Fit
        {
            public float S = 1f, X, Y, Z, RX, RY, RZ;
            public float SX = 1f, SY = 1f, SZ = 1f; // the size along the piece's own axes
            public bool Ok;
            public Fit(float s, float x, float y, float z, float rx, float ry, float rz)
            { S = s; X = x; Y = y; Z = z; RX = rx; RY = ry; RZ = rz; }
            public Fit() { } // a Workshop piece as it was made
            public Fit Copy() { return (Fit)MemberwiseClone(); }
        }

        /// <summary>
        /// Only Workshop pieces worn on the head count here; the game's helmets are excluded.
        /// </summary>
        internal static bool OwnHat(Entry e) { return e != null && e.Gear != null && e.Slot == Head; }

        // a Workshop piece has no game icon of its own: its thumbnail comes from the Workshop
        internal static Sprite IconOf(Entry e)
        {
            return e == null ? null : (e.Gear != null ? RavenGear.IconOf(e.Gear) : e.Icon);
        }
        internal static int SlotOfGear(string slot)
        {
            // Any slot name other than legs, neck or head goes on the back.
            return slot == "legs" ? Legs : (slot == "neck" ? Neck : (slot == "head" ? Head : Back));
        }

        // the book's tuning switch; tuning works only for the local admin
        internal static bool TuningWanted;

        // the book shows what the player sees rather than the tuner's view
        internal static bool PlayerView;

        /// <summary>
        /// Tuning counts only for the local admin and not while the book shows the player's view;
        /// TuningAllowed ignores that view.
        /// </summary>
        internal static bool Tuning { get { return TuningWanted && !PlayerView && Plugin.IsLocalAdmin(); } }
        internal static bool TuningAllowed { get { return TuningWanted && Plugin.IsLocalAdmin(); } }

        // what the book lists: the pieces with a shipped fit and the Workshop's pieces;
        // everything else only while tuning
        internal static bool Listed(Entry e)
        {
            // Outside tuning, a game helmet is listed only with a shipped fit; Workshop pieces
            // need to be shipped or FromFiles on.
            return e != null && (Tuning || Builtin.ContainsKey(e.Prefab)
                || (e.Gear != null && (e.Gear.BuiltIn || Perches.FromFiles)));
        }

        /// <summary>Whether this one is open for the raven's wearing at this level.</summary>
        internal static bool IsOpen(ItemDrop.ItemData item, Entry e)
        {
            if (e == null) return false;
            if (Tuning) return true;
            if (OwnHat(e))
            {
                // the Workshop's hats: only the shipped ones, by level or as Odin's gift
                if (!e.Gear.BuiltIn) return false;
                // A hat with an unlock level opens by level alone; any other hat opens only once
                // given.
                int l2; if (UnlockAt.TryGetValue(e.Prefab, out l2)) return Trust.SettledLevel(item) >= l2;
                return Gifts(item).Contains(e.Prefab);
            }
            if (e.Gear != null)
            {
                // the other Workshop pieces: by their wear level, once owned
                if ((e.Gear.BuiltIn || Perches.FromFiles) && Trust.SettledLevel(item) >= GearFx.WearLevel(e.Prefab))
                    return RavenGear.Owned(item, e.Gear);
                return false;
            }
            // A game helmet without a shipped fit is never open outside tuning.
            if (!Builtin.ContainsKey(e.Prefab)) return false;
            int lvl = Trust.SettledLevel(item), need;
            if (UnlockAt.TryGetValue(e.Prefab, out need)) return lvl >= need;
            return Gifts(item).Contains(e.Prefab);
        }

        // ----- what Odin gave (a list of prefab names, saved on the raven) -----

        const string GiftsKey = "RavenWatch_OutfitGifts";
        // a gift waiting for the book to show it
        const string NewGiftKey = "RavenWatch_OutfitNew";
        const string SeenKey = "RavenWatch_OutfitSeen";
        const string PaidKey = "RavenWatch_OutfitPaid"; // per slot: put on from the player's bag

        static List<string> Gifts(ItemDrop.ItemData item)
        {
            var list = new List<string>();
            string raw;
            if (item != null && item.m_customData != null && item.m_customData.TryGetValue(GiftsKey, out raw))
                foreach (string s in raw.Split(','))
                    if (s.Trim().Length > 0) list.Add(s.Trim());
            return list;
        }

        /// <summary>Odin picks a gift the raven has not had yet, from its own level or the nearest
        /// one below that still has any; below the wardrobe and from the top level on, nothing.</summary>
        internal static void OdinGift(bool munin, ItemDrop.ItemData item)
        {
            if (item == null) return;
            int lvl = Trust.Level(item);
            if (lvl < WardrobeLevel || lvl >= TopLevel) return;
            var have = Gifts(item);
            var picks = new List<string>();
            // It walks down from the raven's level to the first level with anything left; levels
            // below WardrobeLevel are never used.
            for (int l = lvl; l >= WardrobeLevel && picks.Count == 0; l--)
                foreach (var p in GiftPool)
                {
                    if (p.Value != l || have.Contains(p.Key)) continue;
                    var e = Find(p.Key);
                    if (e == null) continue;
                    // Only pieces with a shipped fit or shipped Workshop hats may be given.
                    if (!Builtin.ContainsKey(p.Key) && !(OwnHat(e) && e.Gear.BuiltIn)) continue;
                    picks.Add(p.Key);
                }
            if (picks.Count == 0) return;
            // Random.Range with ints leaves out its upper bound, so every pick can come up.
            string pick = picks[UnityEngine.Random.Range(0, picks.Count)];
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // The pick only waits under NewGiftKey; it joins the gift list and is put on when the
            // book takes it.
            item.m_customData[NewGiftKey] = pick;
            if (Plugin.Instance != null)
                Plugin.Instance.Log(Plugin.RavenName(munin) + " will get " + pick + " from Odin (level " + lvl + ")");
        }

        internal static int UnlockLevel(Entry e)
        {
            int l; return (e != null && UnlockAt.TryGetValue(e.Prefab, out l)) ? l : 0;
        }
        static List<string> Seen(ItemDrop.ItemData item)
        {
            var list = new List<string>();
            string raw;
            if (item != null && item.m_customData != null && item.m_customData.TryGetValue(SeenKey, out raw))
                foreach (string s in raw.Split(','))
                    if (s.Trim().Length > 0) list.Add(s.Trim());
            return list;
        }
        /// <summary>Open, and the player has not seen it yet — the mark on it.</summary>
        internal static bool IsNew(ItemDrop.ItemData item, Entry e)
        {
            return item != null && !Tuning && IsOpen(item, e) && !Seen(item).Contains(e.Prefab);
        }
        /// <summary>Whether a raven has anything open that its player has not seen yet.</summary>
        internal static bool AnyNew(ItemDrop.ItemData item)
        {
            // Below the wardrobe level nothing counts as new, even when a Workshop piece would be
            // open.
            if (item == null || Tuning || Trust.SettledLevel(item) < WardrobeLevel) return false;
            var seen = Seen(item);
            foreach (Entry e in Catalog())
                if (Listed(e) && IsOpen(item, e) && !seen.Contains(e.Prefab)) return true;
            return false;
        }
        /// <summary>A raven seen for the first time starts with what is already open marked as seen.</summary>
        internal static void SeenStart(ItemDrop.ItemData item)
        {
            if (item == null || Tuning) return;
            if (item.m_customData != null && item.m_customData.ContainsKey(SeenKey)) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // An empty Seen entry marks the raven as started, so later openings show as new and
            // this never runs again.
            item.m_customData[SeenKey] = "";
            if (Trust.SettledLevel(item) >= WardrobeLevel) MarkSeen(item);
        }
        /// <summary>Marks everything open as seen.</summary>
        internal static void MarkSeen(ItemDrop.ItemData item)
        {
            if (item == null || Tuning) return;
            var seen = Seen(item);
            bool any = false;
            foreach (Entry e in Catalog())
                if (Listed(e) && IsOpen(item, e) && !seen.Contains(e.Prefab)) { seen.Add(e.Prefab); any = true; }
            // Nothing is written when there was nothing to add.
            if (!any) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[SeenKey] = string.Join(",", seen.ToArray());
        }
        /// <summary>The book takes a waiting gift off the raven: the piece's name once, or null.</summary>
        internal static string TakeNewGift(ItemDrop.ItemData item)
        {
            string raw;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(NewGiftKey, out raw)) return null;
            // The waiting gift is removed first, so a name no longer in the catalogue is dropped,
            // not kept.
            item.m_customData.Remove(NewGiftKey);
            var e = Find(raw);
            if (e == null) return null;
            var list = Gifts(item);
            if (!list.Contains(raw)) list.Add(raw);
            item.m_customData[GiftsKey] = string.Join(",", list.ToArray());
            // Taking the gift also replaces whatever the raven wore in that slot.
            item.m_customData[DataKey[e.Slot]] = raw; // given and worn
            return e.Name;
        }

        // ----- the catalogue: the game's own helmets and the Workshop's pieces -----

        static List<Entry> _catalog;
        static ObjectDB _catalogDb;
        static readonly Dictionary<string, Entry> ByPrefab = new Dictionary<string, Entry>();
        // the game's own items, as they were when first seen
        static readonly HashSet<string> Vanilla = new HashSet<string>();
        internal static void Snapshot(ObjectDB db)
        {
            // Taken once per session; later ObjectDBs with added items never grow the set.
            if (Vanilla.Count > 0 || db == null || db.m_items == null) return; // taken once
            foreach (var o in db.m_items) if (o != null) Vanilla.Add(o.name);
        }
        static int _gearSeen = -1; // the Workshop's version the catalogue is made of

        /// <summary>Built anew when the ObjectDB or the Workshop's list changes: the game's helmets
        /// that have an attach point, then the Workshop's pieces, ordered by slot and name.</summary>
        internal static List<Entry> Catalog()
        {
            var db = ObjectDB.instance;
            var gear = RavenGear.Items();
            // The cached list is reused while the ObjectDB is the same one, or gone, and the
            // Workshop's version has not moved.
            if (_catalog != null && (db == null || db == _catalogDb) && _gearSeen == RavenGear.Version) return _catalog;
            _gearSeen = RavenGear.Version;
            _catalog = new List<Entry>();
            ByPrefab.Clear();
            _catalogDb = db;
            if (db == null) return _catalog;

            var skipped = new List<string>();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                if (go == null) continue;
                // Vanilla filtering applies only once a snapshot exists; before that every item is
                // taken.
                if (VanillaOnly && Vanilla.Count > 0 && !Vanilla.Contains(go.name)) continue;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                Entry e = null;
                if (s.m_itemType == ItemDrop.ItemData.ItemType.Helmet)
                {
                    Transform attach = null, skin = null;
                    for (int ci = 0; ci < go.transform.childCount; ci++)
                    {
                        Transform c = go.transform.GetChild(ci);
                        if (c.name == "attach") attach = c;
                        else if (c.name == "attach_skin") skin = c;
                    }
                    // Helmets without an "attach" child are left out; those with only
                    // "attach_skin" are just logged as worn over the skin.
                    if (attach == null)
                    {
                        if (skin != null) skipped.Add(go.name); // worn over the skin
                        continue;
                    }
                    e = new Entry { Slot = Head, Source = attach.gameObject };
                }
                if (e == null) continue;
                e.Prefab = go.name;
                e.Name = Localization.instance != null ? Localization.instance.Localize(s.m_name) : s.m_name;
                e.Icon = s.m_icons != null && s.m_icons.Length > 0 ? s.m_icons[0] : null;
                _catalog.Add(e);
                ByPrefab[e.Prefab] = e;
            }

            // a prefix_name copy of an item already listed is left out
            var copies = new List<string>();
            // A name like "X_HelmetIron" is dropped when "HelmetIron" is listed; a leading or
            // trailing '_' is never counted as a prefix.
            _catalog.RemoveAll(delegate(Entry e)
            {
                int under = e.Prefab.IndexOf('_');
                if (under <= 0 || under >= e.Prefab.Length - 1 || !ByPrefab.ContainsKey(e.Prefab.Substring(under + 1))) return false;
                copies.Add(e.Prefab);
                ByPrefab.Remove(e.Prefab);
                return true;
            });
            // the Workshop's pieces
            foreach (var it in gear)
            {
                var e = new Entry { Prefab = it.Key, Name = it.Name, Slot = SlotOfGear(it.Slot), Gear = it };
                _catalog.Add(e);
                ByPrefab[e.Prefab] = e;
            }
            // A rebuilt catalogue may change entries, so dressed ravens dress again.
            Version++;
            // Ordered by slot, then by name ordinally, so the order does not depend on the
            // culture.
            _catalog.Sort((a, b) => a.Slot != b.Slot ? a.Slot.CompareTo(b.Slot)
                : string.Compare(a.Name, b.Name, StringComparison.Ordinal));

            if (Plugin.Instance != null)
            {
                var sb = new StringBuilder("Raven outfits (" + (VanillaOnly ? "game's own items only" : "all items")
                    + ", " + Vanilla.Count + " game items known):");
                foreach (Entry e in _catalog) sb.Append(' ').Append(e.Prefab).Append(e.Slot == Neck ? "(neck)" : "");
                if (copies.Count > 0) sb.Append(". Left out, copies of other pieces: ").Append(string.Join(" ", copies.ToArray()));
                if (skipped.Count > 0) sb.Append(". Left out, worn over the skin: ").Append(string.Join(" ", skipped.ToArray()));
                Plugin.Instance.Log(sb.ToString());
            }
            return _catalog;
        }

        internal static Entry Find(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            Catalog(); // makes sure the dictionary is built
            Entry e;
            return ByPrefab.TryGetValue(prefab, out e) ? e : null;
        }

        // ----- what a raven has on, per place -----

        internal static string Worn(ItemDrop.ItemData item, int slot)
        {
            string v;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(DataKey[slot], out v) ? v : "";
        }

        internal static void Choose(bool munin, int slot, string prefab)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (item == null) return;
            // Clearing a slot is always allowed; putting something on needs it open.
            if (!string.IsNullOrEmpty(prefab) && !IsOpen(item, Find(prefab))) return;
            Player p = Player.m_localPlayer;
            // A piece from the bag must come back first; if the bag is full the choice is
            // cancelled with a message.
            if (Paid(item, slot))
            {
                // a piece put on from the bag goes back into it first
                string why = TakeOff(p, munin, slot);
                if (why != null)
                {
                    if (p != null) p.Message(MessageHud.MessageType.Center, why, 0, null, false);
                    return;
                }
            }
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // The pouch spills only when the slot really changes.
            if (Worn(item, slot) != (prefab ?? "")) RavenPouch.Spill(p, item, slot);
            if (string.IsNullOrEmpty(prefab)) item.m_customData.Remove(DataKey[slot]);
            else item.m_customData[DataKey[slot]] = prefab;
            Refresh(munin, item);
        }

        /// <summary>The player's record and the raven's model follow the new clothes.</summary>
        static void Refresh(bool munin, ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            ItemDrop.ItemData h, m;
            RavenItem.Worn(p, out h, out m);
            Publish(p, h, m);
            Dress(Shoulder.LocalModel(munin), Code(item));
        }

        /// <summary>Takes off what was put on from the bag, on the neck, back and legs, and
        /// empties the pouch.</summary>
        internal static void StripCrafted(ItemDrop.ItemData raven)
        {
            if (raven == null || raven.m_customData == null) return;
            // The head is never stripped: Workshop hats are open by level or as a gift, never put
            // on from the bag.
            for (int s = Neck; s < Slots; s++)
                if (Paid(raven, s)) { raven.m_customData.Remove(DataKey[s]); raven.m_customData.Remove(PaidKey + s); }
            RavenPouch.SetInRaven(raven, null);
        }

        internal static bool Paid(ItemDrop.ItemData raven, int slot)
        {
            string v;
            return raven != null && raven.m_customData != null && raven.m_customData.TryGetValue(PaidKey + slot, out v) && v == "1";
        }

        internal static ItemDrop.ItemData InBag(Player p, Entry e)
        {
            if (p == null || e == null || e.Gear == null) return null;
            string pref = RavenGear.PrefabOf(e.Prefab);
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == pref) return it;
            return null;
        }

        internal static int CountInBag(Player p, Entry e)
        {
            if (p == null || e == null || e.Gear == null) return 0;
            string pref = RavenGear.PrefabOf(e.Prefab);
            int n = 0;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == pref) n += it.m_stack;
            return n;
        }

        internal static string CanPutOn(Player p, bool munin, Entry e)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            if (p == null || e == null || e.Gear == null || e.Slot == Head)
                return "Це не надягають.";
            if (item == null) return Plugin.RavenName(munin) + " не сидить у тебе на плечі.";
            if (Trust.Stranger(item, p)) return Plugin.RavenName(munin) + " не твій: не дасться вдягти.";
            int need = GearFx.WearLevel(e.Prefab);
            if (!Tuning && Trust.SettledLevel(item) < need)
                return Plugin.RavenName(munin) + (need > WardrobeLevel ? " ще не дасться вдягти таку річ: вона — з " : " ще не дається вбирати: спорядження — з ") + need + "-го рівня довіри.";
            return null;
        }

        /// <summary>Puts a Workshop piece from the player's bag on the raven; what was worn in that
        /// slot comes off into the bag first. <paramref name="thing"/> is the stack the player
        /// picked, if it is still in the bag.</summary>
        internal static string PutOn(Player p, bool munin, Entry e, ItemDrop.ItemData thing = null)
        {
            string err = CanPutOn(p, munin, e);
            if (err != null) return err;
            ItemDrop.ItemData item = Trust.Worn(munin);
            // The stack the player picked is used while it is still in the bag; otherwise the
            // first matching stack.
            if (thing == null || !p.GetInventory().ContainsItem(thing)) thing = InBag(p, e);
            if (thing == null) return "У сумці нема: " + e.Name + ".";
            // one at a time from a stack: the rest stays with the player
            ItemDrop.ItemData buy = thing.Clone();
            buy.m_stack = 1;

            // The piece leaves the bag before the old one comes off, so the old one can use its
            // slot.
            p.GetInventory().RemoveItem(thing, 1);
            if (Worn(item, e.Slot).Length > 0)
            {
                string why = TakeOff(p, munin, e.Slot);
                // If the old piece cannot come off, the one taken is put back in the bag and the
                // raven stays as it was.
                if (why != null) { p.GetInventory().AddItem(buy); return why; }
            }
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[DataKey[e.Slot]] = e.Prefab;
            item.m_customData[PaidKey + e.Slot] = "1";

            if (RavenGear.IsPouch(e.Prefab))
            {
                RavenPouch.SpillItem(p, buy);
                // A pouch empties what it held into the bag; the stack left in the bag is emptied
                // too, with no player.
                if (p.GetInventory().ContainsItem(thing)) RavenPouch.SpillItem(null, thing);
            }
            Refresh(munin, item);
            GearFx.PutOnSay(p, munin, e.Prefab);
            return null;
        }

        /// <summary>Takes off what is worn in the slot; a piece put on from the bag goes back into
        /// it, refused while the bag is full.</summary>
        internal static string TakeOff(Player p, bool munin, int slot)
        {
            ItemDrop.ItemData item = Trust.Worn(munin);
            string pref = Worn(item, slot);
            if (item == null || pref.Length == 0) return null;
            if (p != null && Trust.Stranger(item, p))
                return Plugin.RavenName(munin) + " не твій: не дасться роздягти.";
            if (Paid(item, slot))
            {
                ObjectDB db = ObjectDB.instance;
                // The piece is rebuilt from its prefab, so anything stored on the worn copy does
                // not come back.
                GameObject prefab = db != null ? db.GetItemPrefab(RavenGear.PrefabOf(pref)) : null;
                if (prefab == null) return "Цю річ зараз не зняти: її нема в цій грі.";
                // A full bag refuses the take-off even when a matching stack could hold one more.
                if (p == null || !p.GetInventory().HaveEmptySlot())
                    return "Нема місця в сумці, щоб зняти річ із ворона.";
                // one at a time
                ItemDrop.ItemData back = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                back.m_dropPrefab = prefab;
                back.m_stack = 1;
                back.m_worldLevel = (byte)Game.m_worldLevel;
                p.GetInventory().AddItem(back);
                RavenPouch.Spill(p, item, slot);
            }
            else RavenPouch.Spill(p, item, slot);
            item.m_customData.Remove(DataKey[slot]);
            item.m_customData.Remove(PaidKey + slot);
            Refresh(munin, item);
            return null;
        }

        // ----- what the others see -----

        /// <summary>What a raven wears, slot by slot, joined by '|'; only open pieces count.</summary>
        internal static string Code(ItemDrop.ItemData item)
        {
            if (item == null) return "";
            string c = WornOpen(item, Head);
            for (int s = Neck; s < Slots; s++) c += "|" + WornOpen(item, s);
            return c;
        }

        internal static string WornOpen(ItemDrop.ItemData item, int slot)
        {
            string pref = Worn(item, slot);
            // Pieces no longer open are left out of the code, so others never see what the raven
            // may not wear.
            return pref.Length > 0 && IsOpen(item, Find(pref)) ? pref : "";
        }

        /// <summary>Writes both ravens' outfits on the player's ZDO for the other players; only
        /// what changed is set.</summary>
        internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            ZDO z = NetFlag.Zdo(p, true);
            if (z == null) return;
            string h = Code(hugin), m = Code(munin);
            // Only changed values are set, so an unchanged outfit does not rewrite the ZDO.
            if (z.GetString(KeyH, "") != h) z.Set(KeyH, h);
            if (z.GetString(KeyM, "") != m) z.Set(KeyM, m);
        }

        // ----- putting it all on, on the raven's model -----

        class State : MonoBehaviour { public int Version; public string Code = ""; }
        internal class Piece : MonoBehaviour { }

        internal static void Dress(GameObject raven, string code)
        {
            if (raven == null) return;
            if (code == null) code = "";
            State st = raven.GetComponent<State>();
            if (st == null)
            {
                // A raven never dressed and wearing nothing gets no State component at all.
                if (code.Replace("|", "").Length == 0) return;
                st = raven.AddComponent<State>();
            }
            // A raven is redone only when its code or the global Version has changed; otherwise
            // Dress costs nothing.
            if (st.Code == code && st.Version == Version) return;
            st.Code = code;
            st.Version = Version;
            Undress(raven);
            string[] parts = code.Split('|');
            for (int s = Head; s < Slots; s++)
            {
                // A code with fewer parts than slots leaves the missing slots empty, and names not
                // in the catalogue are skipped.
                Entry e = parts.Length > s ? Find(parts[s]) : null;
                if (e != null) PutOn(raven, e);
            }
        }

        internal static void Undress(GameObject raven)
        {
            // Pieces are found by their marker component, including inactive ones;
            // DestroyImmediate removes them before the new ones are added in the same call.
            foreach (Piece p in raven.GetComponentsInChildren<Piece>(true))
                if (p != null) GameObject.DestroyImmediate(p.gameObject);
        }

        internal static void Forget(GameObject raven)
        {
            if (raven == null) return;
            Undress(raven);
            State st = raven.GetComponent<State>();
            if (st != null) GameObject.DestroyImmediate(st);
        }

        static void PutOn(GameObject raven, Entry e)
        {
            try
            {
                if (e.Gear != null)
                {
                    RavenGear.PutOn(raven, e.Gear, FitFor(e, RavenGear.IsMunin(raven)));
                    return;
                }
                // a hat rides the jaw, placed from the neck; a necklace sits on the upper spine
                Transform anchor = FindBone(raven, e.Slot == Head ? "Neck" : "Spine1");
                Transform bone = e.Slot == Head ? FindBone(raven, "Jaw") : anchor;
                if (bone == null) bone = anchor;
                if (bone == null) return;
                GameObject piece = e.Slot == Head ? CopyAttach(e.Source) : CopyMeshes(e.Source);
                if (piece == null) return;
                piece.name = "RavenWatch_Outfit_" + e.Prefab;
                piece.AddComponent<Piece>();
                piece.transform.SetParent(bone, false);
                Place(raven, bone, anchor, piece.transform, FitFor(e));
                // Every child takes the raven's layer so the copy is drawn and culled with the
                // raven.
                foreach (Transform t in piece.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = raven.layer;
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven outfit " + e.Prefab + " failed: " + ex.Message);
            }
        }

        /// <summary>A copy of the helmet's attach object; colliders, bodies, net views and lights
        /// are taken off.</summary>
        static GameObject CopyAttach(GameObject source)
        {
            // The copy is made active even when the helmet's attach object was inactive.
            GameObject go = UnityEngine.Object.Instantiate(source);
            go.SetActive(true);
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            foreach (Rigidbody r in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(r);
            foreach (ZNetView z in go.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.Destroy(z);
            // These light helpers are matched by type name and removed at once, before the lights
            // themselves are switched off.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && (mb.GetType().Name == "LightLod" || mb.GetType().Name == "LightFlicker"))
                    UnityEngine.Object.DestroyImmediate(mb);
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
            return go;
        }

        /// <summary>The item's meshes as bare copies, wherever they sit, with the far LODs left
        /// out; null when there are none.</summary>
        static GameObject CopyMeshes(GameObject source)
        {
            GameObject go = new GameObject("Meshes");
            int n = 0;
            var skip = new HashSet<Renderer>();
            foreach (LODGroup lg in source.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = lg.GetLODs();
                // LOD 0 stays; renderers from LOD 1 on are skipped so the far copies are not drawn
                // over the near one.
                for (int i = 1; i < lods.Length; i++) // only the nearest LOD is copied
                    if (lods[i].renderers != null)
                        foreach (Renderer r in lods[i].renderers) if (r != null) skip.Add(r);
            }
            foreach (MeshRenderer rend in source.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (skip.Contains(rend)) continue;
                MeshFilter mf = rend.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                GameObject m = new GameObject(rend.name);
                m.transform.SetParent(go.transform, false);
                // the mesh's place relative to the source's root
                m.transform.localPosition = source.transform.InverseTransformPoint(rend.transform.position);
                m.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * rend.transform.rotation;
                m.transform.localScale = Divide(rend.transform.lossyScale, source.transform.lossyScale);
                m.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var r2 = m.AddComponent<MeshRenderer>();
                r2.sharedMaterials = rend.sharedMaterials;
                n++;
            }
            // With no meshes the empty root is destroyed and the caller places nothing.
            if (n == 0) { UnityEngine.Object.Destroy(go); return null; }
            return go;
        }

        static Vector3 Divide(Vector3 a, Vector3 b)
        {
            // Each divisor is clamped to at least 0.0001.
            return new Vector3(a.x / Mathf.Max(0.0001f, b.x), a.y / Mathf.Max(0.0001f, b.y), a.z / Mathf.Max(0.0001f, b.z));
        }

        static Transform FindBone(GameObject raven, string name)
        {
            foreach (Transform t in raven.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>The share of a raven's head that a piece of size 1 takes.</summary>
        internal static float HeadShare = 0.4f;
        const float HumanHead = 0.22f;   // the head the game's hats are made for
        const float KnownHead = 6.646f;  // the head length used when the bones are rescaled
        static readonly Dictionary<string, float> Units = new Dictionary<string, float>();

        static void Place(GameObject raven, Transform bone, Transform anchor, Transform piece, Fit f)
        {
            Transform R = raven.transform;
            float u = HeadLength(raven, R);
            // the bone's rest rotation in the raven's root, and the anchor's offset from it
            Quaternion rootRest = RestInRoot(raven, bone);
            Vector3 anchorInRoot = anchor != bone && anchor != null
                ? RestPosInRoot(raven, anchor) - RestPosInRoot(raven, bone) : Vector3.zero;
            // the raven's model faces the other way: turns and offsets are read as the player sees them
            Quaternion worn = Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(f.RX, f.RY, f.RZ);
            // Both scales are clamped to at least 0.0001, so a collapsed bone or root never
            // divides by zero.
            float crown = Mathf.Max(0.0001f, bone.lossyScale.x / Mathf.Max(0.0001f, R.lossyScale.x));
            Vector3 offset = anchorInRoot + (Quaternion.Euler(0f, 180f, 0f)
                * new Vector3(f.X, f.Y, f.Z) * u);
            // The offset is brought into the bone's rest frame and divided by the bone's scale
            // relative to the root; with crown 2, an offset of 0.1 becomes 0.05 in the bone's
            // local units.
            piece.localPosition = Quaternion.Inverse(rootRest) * offset / crown;
            piece.localRotation = Quaternion.Inverse(rootRest) * worn;
            // the bone's own scale is divided out
            piece.localScale = Vector3.one * (f.S * u * HeadShare / HumanHead) / crown;
        }

        /// <summary>The length of a raven's head from the neck to the tip of the jaw, measured once
        /// per mesh.</summary>
        static float HeadLength(GameObject raven, Transform root)
        {
            var skin = raven.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // The cache is keyed by the skinned mesh's name, so ravens that share a mesh measure
            // once; without a skin, the object's name is the key.
            string key = skin != null && skin.sharedMesh != null ? skin.sharedMesh.name : raven.name;
            float u;
            if (Units.TryGetValue(key, out u)) return u;
            Transform neck = FindBone(raven, "Neck"), jaw = FindBone(raven, "Jaw1_end");
            // Without both bones a fixed 0.3 is used, and it is not cached, so the next call
            // measures again.
            if (neck == null || jaw == null) return 0.3f;
            // Only bones between the jaw tip and the root are checked; any local scale more than
            // 0.02 away from 1 means the measured distance would be off, so the known length is
            // used instead.
            for (Transform t = jaw; t != null && t != root; t = t.parent)
            {
                Vector3 ls = t.localScale;
                if (Mathf.Abs(ls.x - 1f) > 0.02f || Mathf.Abs(ls.y - 1f) > 0.02f || Mathf.Abs(ls.z - 1f) > 0.02f)
                    return KnownHead; // a bone along the way was rescaled
            }
            u = Vector3.Distance(root.InverseTransformPoint(neck.position), root.InverseTransformPoint(jaw.position));
            // A near-zero distance means the bones sit on top of each other; that result is not
            // cached either.
            if (u < 0.001f) return KnownHead;
            Units[key] = u;
            // The measured length changes every placed piece, so raising Version makes Dress redo
            // ravens whose code has not changed.
            Version++; // dressed ravens dress again with the measured length
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Raven head length for outfits (" + key + "): " + u.ToString("0.###", CultureInfo.InvariantCulture));
            return u;
        }

        // the bone's rest rotation in the raven's root, from the skin's bind pose
        static Quaternion RestInRoot(GameObject raven, Transform bone)
        {
            try
            {
                foreach (var sr in raven.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (sr.sharedMesh == null || sr.bones == null) continue;
                    int i = Array.IndexOf(sr.bones, bone);
                    Matrix4x4[] pose = i >= 0 ? sr.sharedMesh.bindposes : null;
                    if (pose == null || i >= pose.Length) continue;
                    // The inverse bind pose gives the bone's rest transform in the skin's space,
                    // so the fit does not follow the animation's current pose.
                    Quaternion body = pose[i].inverse.rotation;
                    Quaternion skin = Quaternion.Inverse(raven.transform.rotation) * sr.transform.rotation;
                    return skin * body;
                }
            }
            catch (Exception) { }
            // When no skin lists this bone, the bone's current rotation is used, which follows the
            // pose the animation is in at that moment.
            return Quaternion.Inverse(raven.transform.rotation) * bone.rotation;
        }

        // the bone's rest position in the raven's root, from the skin's bind pose
        static Vector3 RestPosInRoot(GameObject raven, Transform bone)
        {
            try
            {
                foreach (var sr in raven.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (sr.sharedMesh == null || sr.bones == null) continue;
                    int i = Array.IndexOf(sr.bones, bone);
                    Matrix4x4[] pose = i >= 0 ? sr.sharedMesh.bindposes : null;
                    if (pose == null || i >= pose.Length) continue;
                    Matrix4x4 m = pose[i].inverse;
                    Vector3 inSkin = m.MultiplyPoint3x4(Vector3.zero);
                    // The rest point is taken from skin space to world space and then into the
                    // raven's root.
                    return (raven.transform.worldToLocalMatrix * sr.transform.localToWorldMatrix).MultiplyPoint3x4(inSkin);
                }
            }
            catch (Exception) { }
            // Falls back to the bone's current position when no skin lists it.
            return raven.transform.InverseTransformPoint(bone.position);
        }

        // ----- the fits: shipped, and tuned in outfits.txt -----

        static string FitFile { get { return Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "outfits.txt"); } }

        // the tuned fits, read from outfits.txt on first use
        static Dictionary<string, Fit> _fits;

        static Dictionary<string, Fit> Fits()
        {
            if (_fits != null) return _fits;
            _fits = new Dictionary<string, Fit>();
            try
            {
                if (File.Exists(FitFile))
                    foreach (string raw in File.ReadAllLines(FitFile))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        string[] parts = line.Substring(eq + 1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        var v = new float[10];
                        int n = 0;
                        // A line needs at least seven numbers; three more set the axis sizes, and
                        // a word "ok" right after the numbers marks it approved.
                        for (; n < parts.Length && n < 10; n++)
                            if (!float.TryParse(parts[n], NumberStyles.Float, CultureInfo.InvariantCulture, out v[n])) break;
                        // Lines with fewer than seven numbers are skipped; a line with 8 or 9
                        // numbers keeps the axis sizes at 1.
                        if (n < 7) continue;
                        var f = new Fit(v[0], v[1], v[2], v[3], v[4], v[5], v[6]);
                        if (n >= 10) { f.SX = v[7]; f.SY = v[8]; f.SZ = v[9]; }
                        f.Ok = parts.Length > n && parts[n].ToLowerInvariant() == "ok";
                        // A later line with the same name replaces an earlier one.
                        _fits[line.Substring(0, eq).Trim()] = f;
                    }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Could not read outfits.txt: " + e.Message);
            }
            return _fits;
        }

        // the tuned fit, then the shipped one, then the fallback for the slot
        internal static Fit FitFor(Entry e)
        {
            Fit f;
            if (Fits().TryGetValue(e.Prefab, out f)) return f;
            if (Builtin.TryGetValue(e.Prefab, out f)) return f;
            // A Workshop piece never takes the head or neck fallback; it keeps the size it was
            // made with.
            if (e.Gear != null) return EmptyFit; // a Workshop piece not tuned sits as it was made
            string fallback = e.Slot == Head ? "head" : "neck";
            if (Fits().TryGetValue(fallback, out f)) return f;
            return Builtin[fallback];
        }
        static readonly Fit EmptyFit = new Fit();

        // a raven's own fit first, then the shared one
        internal static Fit FitFor(Entry e, bool munin)
        {
            Fit f;
            string key = RavenKey(e, munin);
            if (Fits().TryGetValue(key, out f)) return f;
            if (Builtin.TryGetValue(key, out f)) return f;
            return FitFor(e);
        }

        // the one raven's own fit for this piece: the same name with @h/@m after it
        internal static string RavenKey(Entry e, bool munin) { return e.Prefab + (munin ? "@m" : "@h"); }

        internal static bool Separate(Entry e, bool munin)
        {
            string k = RavenKey(e, munin);
            return Fits().ContainsKey(k) || Builtin.ContainsKey(k);
        }

        // what tuning changes: the raven's own fit if it has one, the shared one otherwise
        static string EditKey(Entry e, bool munin) { return Separate(e, munin) ? RavenKey(e, munin) : e.Prefab; }

        // shipped with the mod
        internal static bool Released(Entry e)
        {
            return Builtin.ContainsKey(e.Prefab);
        }

        internal static bool Ready(Entry e)
        {
            Fit f;
            // A tuned fit counts only once approved; without one, a piece counts as ready if it
            // ships with the mod.
            return Fits().TryGetValue(e.Prefab, out f) ? f.Ok : Released(e);
        }

        internal static bool Ready(Entry e, bool munin)
        {
            if (!Separate(e, munin)) return Ready(e);
            Fit f;
            // A raven's own fit that ships with the mod and has no tuned line counts as ready.
            return !Fits().TryGetValue(RavenKey(e, munin), out f) || f.Ok;
        }

        internal static void Approve(Entry e) { Approve(e, false); }

        internal static void Approve(Entry e, bool munin)
        {
            if (e == null) return;
            Fit f = FitFor(e, munin).Copy();
            f.Ok = true;
            // Approving writes a copy of the fit in use, so even a shipped fit is stored in the
            // file with "ok".
            Fits()[EditKey(e, munin)] = f;
            Save();
        }

        internal static string Status(Entry e) { return Status(e, false); }

        internal static string Status(Entry e, bool munin)
        {
            Fit f;
            string whose = Separate(e, munin) ? ", лише для " + (munin ? "Муніна" : "Хугіна") : "";
            return Fits().TryGetValue(EditKey(e, munin), out f)
                ? (f.Ok ? "готова, чекає в мод" : "підганяється, ще не «Готово»") + whose
                : (Builtin.ContainsKey(EditKey(e, munin)) ? "готова, вже в моді" + whose
                : (e.Gear != null ? "як зроблено в Майстерні"
                   : "спільна для всіх " + (e.Slot == Head ? "шапок" : "намист")));
        }

        internal static void Nudge(Entry e, Action<Fit> change) { Nudge(e, change, false); }

        internal static void Nudge(Entry e, Action<Fit> change, bool munin)
        {
            if (e == null) return;
            // A nudge starts from the fit in use and is never approved until Готово again.
            Fit f = FitFor(e, munin).Copy();
            change(f);
            f.Ok = false;
            Fits()[EditKey(e, munin)] = f;
            Save();
            Version++;
        }

        internal static void ResetFit(Entry e) { ResetFit(e, false); }

        internal static void ResetFit(Entry e, bool munin)
        {
            // Only a tuned line can be reset; shipped fits stay, and nothing is saved when there
            // was no line.
            if (e == null || !Fits().Remove(EditKey(e, munin))) return;
            Save();
            Version++;
        }

        internal static void SetSeparate(Entry e, bool munin, bool own)
        {
            if (e == null || own == Separate(e, munin)) return;
            string k = RavenKey(e, munin);
            // Turning off a raven's own fit removes only the tuned line; a shipped own fit still
            // stays separate.
            if (own) { Fit f = FitFor(e).Copy(); f.Ok = false; Fits()[k] = f; } // from where it stands, needing a "Готово" of its own
            else Fits().Remove(k); // back to the shared one
            Save();
            Version++;
        }

        internal static void CopyToOther(Entry e, bool munin)
        {
            if (e == null) return;
            Fit f = FitFor(e, munin).Copy();
            f.Ok = false;
            // The copy always goes to the other raven's own key, so that raven becomes separate.
            Fits()[RavenKey(e, !munin)] = f;
            Save();
            Version++;
        }

        static void Save()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# How the ravens' outfits sit: name = size x y z rx ry rz [sx sy sz]");
                sb.AppendLine("# A head piece: size 1 = a raven's head; x right, y up, z towards the beak, in the raven's head lengths; turns in degrees.");
                sb.AppendLine("# A thing from the Workshop (gear_…): size × its own, x y z in metres, turns in degrees, in the Workshop's frame; sx sy sz its size along each axis.");
                sb.AppendLine("# name@h / name@m: for Hugin / Munin only. 'head' and 'neck' are for every piece without its own line. Tuned in the book (tab Вбрання); 'ok' at the end = approved with Готово.");
                foreach (var kv in Fits())
                {
                    Fit f = kv.Value;
                    // Axis sizes are written only when one of them differs from 1, which keeps
                    // plain lines seven numbers long.
                    bool free = Mathf.Abs(f.SX - 1f) > 0.0001f || Mathf.Abs(f.SY - 1f) > 0.0001f || Mathf.Abs(f.SZ - 1f) > 0.0001f;
                    sb.AppendLine(kv.Key + " = " + F(f.S) + " " + F(f.X) + " " + F(f.Y) + " " + F(f.Z) + " "
                        + F(f.RX) + " " + F(f.RY) + " " + F(f.RZ) + (free ? " " + F(f.SX) + " " + F(f.SY) + " " + F(f.SZ) : "") + (f.Ok ? " ok" : ""));
                }
                // The folder is made if missing; the whole file is rewritten on every save.
                Directory.CreateDirectory(Path.GetDirectoryName(FitFile));
                File.WriteAllText(FitFile, sb.ToString());
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Could not write outfits.txt: " + e.Message);
            }
        }

        internal static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        internal static string Describe(Fit f)
        {
            return "розмір " + F(f.S) + " · вбік " + F(f.X) + " · вгору " + F(f.Y) + " · вперед " + F(f.Z)
                + " · нахил " + F(f.RX) + "° · поворот " + F(f.RY) + "° · крен " + F(f.RZ) + "°";
        }
    }
}
