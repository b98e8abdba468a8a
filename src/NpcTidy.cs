/*
 * Sorts dropped items into twelve kinds and keeps, for each worker, a bit mask of the kinds it
 * leaves on the ground, edited through a ring of toggle buttons. KindOf turns a drop's prefab name
 * into a kind index, trying a fixed name table first, then the item type, then fragments of the
 * name, and caches each answer by name. The ring buttons send a "tidy" deed carrying the kind
 * index to the owner, and the handler that Deeds registers flips that bit in the actor's ZDO, so
 * Deeds must run before any toggle can work. Claimed separately tells whether a drop lies at the
 * output of a smelter, fermenter or beehive in the base, using a list of spots per base that is
 * rebuilt at most once every ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Which kinds of things a cleaner or a servant tidies. By default it picks up anything that is on the
    /// ground; call a kind off and it walks past that kind and picks up something else instead.
    /// </summary>
    internal static class NpcTidy
    {
        private const float ByStation = 3.5f;
        /// <summary>
        /// Seconds that SpotsOf reuses a base's cached spot list before it scans the base again.
        /// </summary>
        private const float LookAgain = 10f;

        /// <summary>What to leave, one bit to a kind; 0 takes all.</summary>
        internal static readonly int KOff = "RavenWatch_npcTidyOff".GetStableHashCode();

        /// <summary>
        /// One entry of the kind table; its position in Kinds is the bit number used in the mask.
        /// </summary>
        internal sealed class Kind
        {
            /// <summary>
            /// Must match a string returned by Sort, or Index files the item under the last kind.
            /// </summary>
            public string Id;
            public string Title;
            public string Icon;
            public string Desc;
        }

        /// <summary>
        /// Order is part of the saved data: bit i of the stored mask means Kinds[i], so reordering
        /// or inserting entries changes what masks already saved in the world mean. Twelve entries
        /// fit well inside the int mask.
        /// </summary>
        internal static readonly Kind[] Kinds = new[]
        {
            new Kind { Id = "wood",    Title = Lang.K("Деревина"), Icon = "n-t-wood",
                Desc = Lang.K("Дерево, тонке дерево, колоди, кора, чорне й іггдрасилеве дерево.") },
            new Kind { Id = "stone",   Title = Lang.K("Камінь"), Icon = "n-t-stone",
                Desc = Lang.K("Камінь, кремінь, обсидіан, кришталь, мармур, граустен.") },
            new Kind { Id = "ore",     Title = Lang.K("Руда й метал"), Icon = "n-t-ore",
                Desc = Lang.K("Руда, брухт, злитки, цвяхи.") },
            new Kind { Id = "fuel",    Title = Lang.K("Паливо й смола"), Icon = "n-t-fuel",
                Desc = Lang.K("Смола, вугілля, дьоготь, сік.") },
            new Kind { Id = "hide",    Title = Lang.K("Шкури й тканини"), Icon = "n-t-hide",
                Desc = Lang.K("Шкіра, шкури, льон, джут, тканини.") },
            new Kind { Id = "beast",   Title = Lang.K("Здобич зі звірів"), Icon = "n-t-beast",
                Desc = Lang.K("Пір'я, кістки, ікла, хітин, слиз, нутрощі й таке інше з тварин і потвор.") },
            new Kind { Id = "plant",   Title = Lang.K("Рослини й насіння"), Icon = "n-t-plant",
                Desc = Lang.K("Насіння, будяк, кульбаба, льон, ячмінь, коренеплоди.") },
            new Kind { Id = "food",    Title = Lang.K("Їжа"), Icon = "n-t-food",
                Desc = Lang.K("Страви, медовухи, ягоди, гриби, сире м'ясо й риба.") },
            new Kind { Id = "trophy",  Title = Lang.K("Трофеї"), Icon = "n-t-trophy",
                Desc = Lang.K("Трофеї звірів і потвор.") },
            new Kind { Id = "gear",    Title = Lang.K("Спорядження"), Icon = "n-t-gear",
                Desc = Lang.K("Зброя, обладунки, щити, інструменти, стріли.") },
            new Kind { Id = "value",   Title = Lang.K("Цінності"), Icon = "n-t-value",
                Desc = Lang.K("Монети, бурштин, перли, рубіни, намиста.") },
            new Kind { Id = "other",   Title = Lang.K("Інше"), Icon = "n-t-other",
                Desc = Lang.K("Усе, що не підпадає під інші: ключові речі, ядра сурлінгів тощо.") }
        };

        /// <summary>The prefabs that are what they look like, which is nearly all of them.</summary>
        private static readonly Dictionary<string, string> Named = new Dictionary<string, string>();

        /// <summary>
        /// Writes each name into Named with plain assignment, so a name listed under two kinds
        /// keeps the last one given.
        /// </summary>
        private static void N(string kind, params string[] names)
        {
            foreach (string n in names) Named[n] = kind;
        }

        /// <summary>
        /// Fills Named before any member of the class is used, so KindOf never sees an empty table.
        /// </summary>
        static NpcTidy()
        {
            N("wood",  "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood", "Ashwood");
            N("stone", "Stone", "Flint", "Obsidian", "Crystal", "BlackMarble", "Grausten");
            N("ore",   "CopperOre", "TinOre", "IronOre", "SilverOre", "BlackMetalScrap", "IronScrap", "CopperScrap",
                       "BronzeScrap", "FlametalOre", "FlametalOreNew", "Copper", "Tin", "Bronze", "Iron", "Silver",
                       "BlackMetal", "Flametal", "FlametalNew", "BronzeNails", "IronNails");
            N("fuel",  "Resin", "Coal", "Tar", "Sap", "Eitr", "Bitumen");
            N("hide",  "LeatherScraps", "DeerHide", "TrollHide", "WolfPelt", "LoxPelt", "ScaleHide", "AskHide",
                       "BjornHide", "Linen", "JuteRed", "JuteBlue", "CeramicPlate");
            N("beast", "Feathers", "BoneFragments", "Guck", "Ooze", "Chitin", "Entrails", "Bloodbag", "WolfFang",
                       "WolfClaw", "Needle", "Carapace", "Mandible", "HardAntler", "WitheredBone", "FreezeGland",
                       "Wishbone", "Royaljelly", "MorgenSinew", "MorgenHeart", "CharredBone",
                       "AsksvinCarrionNeck", "AsksvinCarrionPelvic", "AsksvinCarrionRibcage", "AsksvinCarrionSkull",
                       "VoltureEgg", "Bilebag", "ProustitePowder");
            N("plant", "Thistle", "Dandelion", "Flax", "Barley", "CarrotSeeds", "TurnipSeeds", "OnionSeeds",
                       "BeechSeeds", "FirCone", "PineCone", "BirchSeeds", "AncientSeed", "Carrot", "Turnip", "Onion",
                       "SeedCarrot", "SeedTurnip", "SeedOnion", "Fiddleheadfern", "SmokePuff", "MushroomJotunPuffs",
                       "MushroomMagecap", "VineberrySeeds");
            N("food",  "RawMeat", "DeerMeat", "NeckTail", "FishRaw", "LoxMeat", "SerpentMeat", "WolfMeat", "BugMeat",
                       "HareMeat", "ChickenMeat", "ChickenEgg", "BoneMawSerpentMeat", "AsksvinMeat", "VoltureMeat");
            N("value", "Coins", "Amber", "AmberPearl", "Ruby", "SilverNecklace", "GoldRubyRing");
        }

        /// <summary>Which kind each thing carries. Cached by prefab, because it is asked on every pick, by every
        /// servant, against everything on the ground, for an answer that never changes.</summary>
        private static readonly Dictionary<string, int> Sorted = new Dictionary<string, int>();

        /// <summary>
        /// Returns a kind index, never a missing value: an unknown item ends up as the last kind.
        /// For example, "Wood(Clone)" is trimmed to "Wood", found in Named as "wood", and gives
        /// index 0.
        /// </summary>
        internal static int KindOf(ItemDrop d)
        {
            // Spawned copies carry a "(Clone)" suffix; stripping it lets every copy share one
            // cache entry and match the Named keys.
            string name = d.gameObject.name.Replace("(Clone)", "").Trim();
            int k;
            if (Sorted.TryGetValue(name, out k)) return k;

            // With no item data the item type cannot be read, and Sort falls back to the name
            // alone.
            k = Index(Sort(name, d.m_itemData != null ? d.m_itemData.m_shared : null));
            // Keeps the cache bounded by dropping all entries once it holds more than 2000; they
            // are rebuilt one by one on later calls.
            if (Sorted.Count > 2000) Sorted.Clear();
            Sorted[name] = k;

            return k;
        }

        /// <summary>The position of a kind, so a bit means one kind to every part of the mod.</summary>
        private static int Index(string id)
        {
            // Linear search over twelve entries; any id not found goes to the last kind, "other".
            for (int i = 0; i < Kinds.Length; i++) if (Kinds[i].Id == id) return i;
            return Kinds.Length - 1;
        }

        /// <summary>
        /// The first match wins, so the order of the tests decides the kind: the name table beats
        /// the item type, and the item type beats the name fragments.
        /// </summary>
        private static string Sort(string name, ItemDrop.ItemData.SharedData s)
        {
            string named;
            if (Named.TryGetValue(name, out named)) return named;

            // Only trophies, consumables and fish, and the listed equippable or tool types are
            // decided here; any other item type falls through to the name tests.
            if (s != null)
            {
                switch (s.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Trophy: return "trophy";
                    case ItemDrop.ItemData.ItemType.Consumable:
                    case ItemDrop.ItemData.ItemType.Fish:
                        return "food";
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.Bow:
                    case ItemDrop.ItemData.ItemType.Shield:
                    case ItemDrop.ItemData.ItemType.Helmet:
                    case ItemDrop.ItemData.ItemType.Chest:
                    case ItemDrop.ItemData.ItemType.Ammo:
                    case ItemDrop.ItemData.ItemType.Legs:
                    case ItemDrop.ItemData.ItemType.Hands:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.Torch:
                    case ItemDrop.ItemData.ItemType.Shoulder:
                    case ItemDrop.ItemData.ItemType.Utility:
                    case ItemDrop.ItemData.ItemType.Tool:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    case ItemDrop.ItemData.ItemType.Trinket:
                        return "gear";
                }
            }

            // Fragment tests run top to bottom, so a name holding both "log" and "scrap" becomes
            // wood before the ore test is reached.
            string n = name.ToLowerInvariant();
            if (n.Contains("wood") || n.Contains("log") || n.Contains("bark")) return "wood";
            // A name ending in "core" is kept out of ore and goes on to the later tests.
            if ((n.EndsWith("ore") && !n.EndsWith("core")) || n.Contains("scrap") || n.Contains("ingot") || n.Contains("bar") ||
                n.Contains("nails")) return "ore";
            if (n.Contains("stone") || n.Contains("marble") || n.Contains("crystal")) return "stone";
            if (n.Contains("resin") || n.Contains("coal") || n.Contains("tar")) return "fuel";
            if (n.Contains("hide") || n.Contains("pelt") || n.Contains("leather") || n.Contains("linen") ||
                n.Contains("cloth")) return "hide";
            if (n.Contains("seed") || n.Contains("cone")) return "plant";
            if (n.Contains("meat") || n.Contains("fish")) return "food";
            if (n.Contains("trophy")) return "trophy";
            if (n.Contains("bone") || n.Contains("feather") || n.Contains("fang") || n.Contains("claw") ||
                n.Contains("tooth")) return "beast";
            if (n.Contains("coin") || n.Contains("gem") || n.Contains("ruby") || n.Contains("amber")) return "value";
            return "other";
        }

        /// <summary>
        /// The mask of kinds to leave; a null actor, a missing ZDO or an unset value all give 0,
        /// meaning everything is taken.
        /// </summary>
        internal static int Off(NpcActor a)
        {
            ZDO z = a != null ? a.Zdo : null;
            return z == null ? 0 : NpcLocker.Int(z, KOff, 0);
        }

        internal static bool Takes(NpcActor a, int kind)
        {
            // Tests bit `kind`. Example: mask 5 (binary 101) with kind 2 gives 5 & 4 = 4, not 0,
            // so ore is left; kind 1 gives 5 & 2 = 0, so stone is taken.
            return (Off(a) & (1 << kind)) == 0;
        }

        internal static void Deeds()
        {
            // Unparsable text, or an index outside 0 to 11, returns null and changes nothing; the
            // argument is parsed with the invariant culture to match how the ring buttons format
            // it.
            NpcMenu.Deeds["tidy"] = (a, at, arg) =>
            {
                int k;
                if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out k) ||
                    k < 0 || k >= Kinds.Length) return null;
                return Toggle(a, k);
            };
        }

        /// <summary>
        /// Returns the text shown to the player: the busy message if the actor is busy, otherwise
        /// the kind's title and its new state.
        /// </summary>
        private static string Toggle(NpcActor a, int kind)
        {
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;

            // XOR flips only this kind's bit. Example: mask 5 with kind 0 gives 4, so wood is
            // taken again.
            int off = Off(a) ^ (1 << kind);
            // The new mask is stored before the worker is reset, so whatever runs after the reset
            // reads the updated value.
            NpcLocker.Put(a.Zdo, KOff, off);
            if (a.Worker != null) a.Worker.Reset();
            return Lang.T(Kinds[kind].Title) + ": " +
                   ((off & (1 << kind)) == 0 ? Lang.T("прибирає") : Lang.T("не чіпає"));
        }

        internal static NpcMenu.Button Button()
        {
            // Shown only to cleaners and servants, and highlighted while at least one kind is
            // switched off.
            return new NpcMenu.Button
            {
                Order = 95,
                Title = Lang.K("Що прибирати"),
                Icon = "n-tidy",
                Shown = a => a.Worker != null && (a.Worker.JobId == "cleaner" || a.Worker.JobId == "servant"),
                Desc = a =>
                {
                    int off = 0;
                    // Counts cleared kinds one by one with Takes, reading the mask once per kind.
                    for (int i = 0; i < Kinds.Length; i++) if (!Takes(a, i)) off++;
                    if (off != 0) return Lang.F("Не чіпає {0} з {1} видів речей.", off, Kinds.Length);
                    return Lang.T("Прибирає все. Відкрий, щоб вибрати, чого не чіпати.");
                },
                Now = a => Off(a) != 0,
                Sub = a => Ring()
            };
        }

        /// <summary>
        /// Builds a fresh list of twelve buttons each time the submenu opens, one for each kind in
        /// table order.
        /// </summary>
        private static List<NpcMenu.Button> Ring()
        {
            var r = new List<NpcMenu.Button>();
            for (int i = 0; i < Kinds.Length; i++)
            {
                // The lambdas below would share the single loop variable, which ends at
                // Kinds.Length and would then index past the table; this copy gives each button
                // its own kind.
                int k = i;
                r.Add(new NpcMenu.Button
                {
                    Order = i,
                    Title = Kinds[k].Title,
                    Icon = Kinds[k].Icon,
                    Stay = true,
                    Desc = a => Lang.T(Kinds[k].Desc) + "\n" +
                                (Takes(a, k) ? Lang.T("Прибирає. Натисни — не чіпатиме.") : Lang.T("Не чіпає. Натисни — прибиратиме.")),
                    Now = a => Takes(a, k),
                    Do = (a, p) => NpcMenu.OnOwner(a, "tidy", p.transform.position, k.ToString(CultureInfo.InvariantCulture))
                });
            }
            // Stay is true on every button, and each Do sends the kind index as invariant text
            // under "tidy", which is the format the Deeds handler parses.
            return r;
        }

        /// <summary>Where a production building leaves its output, and the names of what it makes.</summary>
        private sealed class Spot
        {
            /// <summary>
            /// Output point of the station, or its own position when it has none.
            /// </summary>
            public Vector3 At;
            /// <summary>
            /// Plain prefab names without "(Clone)", compared against the trimmed drop name in
            /// Claimed.
            /// </summary>
            public HashSet<string> Made;
        }

        /// <summary>
        /// Keyed by the base centre rounded on x and z; each value holds the time of the scan and
        /// the spots it found.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<float, List<Spot>>> Spots =
            new Dictionary<string, KeyValuePair<float, List<Spot>>>();

        /// <summary>
        /// True only when the drop's name is among a spot's products and the drop lies within 3.5
        /// units of that spot, compared as squared distance against 12.25; a drop 3 units away
        /// gives 9 and counts, one 4 units away gives 16 and does not.
        /// </summary>
        internal static bool Claimed(NpcBase b, Vector3 me, ItemDrop d)
        {
            if (b == null || d == null) return false;

            List<Spot> spots = SpotsOf(b, me);
            if (spots.Count == 0) return false;

            string name = d.gameObject.name.Replace("(Clone)", "").Trim();
            Vector3 at = d.transform.position;

            foreach (Spot s in spots)
            {
                if (!s.Made.Contains(name)) continue;
                if ((at - s.At).sqrMagnitude < 3.5f * 3.5f) return true;
            }
            return false;
        }

        /// <summary>Where this base cooks and brews, worked out the first time anyone asks and not again
        /// for ten seconds, so a handful of servants do not walk the base every few moments apiece.</summary>
        private static List<Spot> SpotsOf(NpcBase b, Vector3 me)
        {
            // Two bases whose centres round to the same x and z share one cache entry.
            string key = Mathf.RoundToInt(b.Centre.x) + "," + Mathf.RoundToInt(b.Centre.z);
            KeyValuePair<float, List<Spot>> c;
            if (Spots.TryGetValue(key, out c) && Time.time - c.Key < LookAgain) return c.Value;

            var spots = new List<Spot>();
            bool cook = false, brew = false;
            // Smelters are listed only if a resident smelter works within 50 units of the base
            // centre, and fermenters and beehives only if a keeper does; with neither, the list
            // stays empty and Claimed returns false.
            foreach (NpcActor a in NpcActor.Live)
            {
                if (a == null || a.Worker == null || !NpcResident.Is(a)) continue;
                if (Utils.DistanceXZ(NpcRules.Home(a), b.Centre) > 50f) continue;
                string j = a.Worker.JobId;
                if (j == "smelter") cook = true;
                else if (j == "keeper") brew = true;
            }

            if (cook)
                foreach (Smelter x in NpcWorker.InBaseOf<Smelter>(b, me))
                {
                    var made = new HashSet<string>();
                    foreach (Smelter.ItemConversion c2 in x.m_conversion)
                        if (c2 != null && c2.m_to != null) made.Add(c2.m_to.gameObject.name);
                    spots.Add(new Spot
                        { At = x.m_outputPoint != null ? x.m_outputPoint.position : x.transform.position, Made = made });
                }

            if (brew)
            {
                foreach (Fermenter f in NpcWorker.InBaseOf<Fermenter>(b, me))
                {
                    var made = new HashSet<string>();
                    foreach (Fermenter.ItemConversion f2 in f.m_conversion)
                        if (f2 != null && f2.m_to != null) made.Add(f2.m_to.gameObject.name);
                    spots.Add(new Spot
                        { At = f.m_outputPoint != null ? f.m_outputPoint.position : f.transform.position, Made = made });
                }
                // A beehive's spot holds just its honey item, placed at its spawn point when it
                // has one.
                foreach (Beehive h in NpcWorker.InBaseOf<Beehive>(b, me))
                    if (h.m_honeyItem != null)
                        spots.Add(new Spot
                        {
                            At = h.m_spawnPoint != null ? h.m_spawnPoint.position : h.transform.position,
                            Made = new HashSet<string> { h.m_honeyItem.gameObject.name }
                        });
            }

            // Bounds the cache by dropping every base's entry once it holds more than 50; the
            // current base is stored again right after.
            if (Spots.Count > 50) Spots.Clear();
            Spots[key] = new KeyValuePair<float, List<Spot>>(Time.time, spots);
            return spots;
        }
    }
}
