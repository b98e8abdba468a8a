/*
 * Works out what an NPC cook does next and which dishes he prefers. A cached book, rebuilt when
 * the ZNet instance changes, reads every food-making cooking-station conversion and every enabled
 * recipe from the game's scene and object database. Of then gathers the racks, ovens and matching
 * tools within Reach of the cook's crate into a Kitchen. Tiers splits that kitchen's dishes into
 * three ranks by food value, and the rank a player picks in the menu is stored on the NPC's ZDO
 * and read back by Tier. Next tries, in order, taking finished food off, urgent fire fuel, oven
 * fuel and a new dish, each returned as an errand whose Use callback runs at the station, while
 * Lacks puts into words why nothing gets cooked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>What a cook should spend their day making: the game's own dishes, at the racks, ovens
    /// and tools next to the crate he cooks from, starting with the kind of dish he was told to make first.</summary>
    internal static class NpcKitchen
    {
        /// <summary>
        /// One dish the kitchen can craft at a table-like station: the recipe, the food that ends
        /// up eaten, and the station name and minimum level it needs.
        /// </summary>
        internal sealed class Made
        {
            public Recipe R;
            /// <summary>
            /// For a dough recipe this is the baked result that comes off the rack, not what the
            /// recipe itself yields.
            /// </summary>
            public ItemDrop Food;
            public string Station = "";
            /// <summary>
            /// At least 1, even when the recipe asks for level 0.
            /// </summary>
            public int Level = 1;
            /// <summary>
            /// True when the recipe yields a dough that still has to go onto a rack or oven before
            /// it is food.
            /// </summary>
            public bool Bakes;
        }
        /// <summary>
        /// Lookup tables built from the game's databases, keyed by the items' and stations' shared
        /// m_name strings rather than by prefab names.
        /// </summary>
        private sealed class Book
        {
            /// <summary>
            /// Raw input name to the food a rack turns it into; when several stations convert the
            /// same input, the first one found wins.
            /// </summary>
            public readonly Dictionary<string, ItemDrop> Baked = new Dictionary<string, ItemDrop>();
            public readonly List<Made> Recipes = new List<Made>();
            /// <summary>
            /// Food value of every known dish, from racks and recipes alike; a name being present
            /// here is what makes it a dish.
            /// </summary>
            public readonly Dictionary<string, float> Worth = new Dictionary<string, float>();
            /// <summary>
            /// Names of the crafting stations that have at least one dish recipe; only tools with
            /// these names are collected into a kitchen.
            /// </summary>
            public readonly HashSet<string> Tools = new HashSet<string>();
            /// <summary>
            /// Names of recipe outputs that are not food yet but go onto a rack.
            /// </summary>
            public readonly HashSet<string> Doughs = new HashSet<string>();
        }
        /// <summary>
        /// The stations found near one pantry crate, rebuilt on every call to Of.
        /// </summary>
        internal sealed class Kitchen
        {
            public Container Pantry;
            public readonly List<CookingStation> Racks = new List<CookingStation>();
            public readonly List<CraftingStation> Tools = new List<CraftingStation>();
        }

        /// <summary>
        /// Matched against a tool's m_name to choose the stirring animation.
        /// </summary>
        private const string Cauldron = "$piece_cauldron";
        /// <summary>
        /// Index of the highest rank; ranks run from 0 to Best, so there are Best + 1 ranks in all.
        /// </summary>
        private const int Best = 2;

        // How far from the cook's crate a rack, an oven or a tool still counts as his kitchen.
        internal static float Reach = 15f;
        // How close a fire has to be to a station that needs one for the cook to tend it.
        internal static float FireNear = 3f;
        /// <summary>
        /// How long a crafted dish takes at the tool; Craft turns it into a count of Use steps.
        /// </summary>
        internal static float CraftSeconds = 8f;
        /// <summary>
        /// ZDO key under which each cook's chosen rank is stored, offset by one (see Tier and
        /// Deeds).
        /// </summary>
        internal static readonly int KTier = StringExtensionMethods.GetStableHashCode("RavenWatch_npcCookTier");

        // ——— which dishes they will make first ——————————————————————————————————

        private static readonly string[] TierTitles =
        {
            Lang.K("Прості страви"),
            Lang.K("Середні страви"),
            Lang.K("Найкращі страви"),
        };
        /// <summary>
        /// Shown in the rank buttons above the list of this kitchen's dishes of that rank; indexed
        /// like TierTitles.
        /// </summary>
        private static readonly string[] TierDescs =
        {
            Lang.K("Спершу найпростіше з того, що вміє кухня: інгредієнтів іде менше, а їжа скромніша."),
            Lang.K("Спершу страви середньої руки: ні найдешевші, ні найдорожчі."),
            Lang.K("Спершу найкраще, що можна зварити на цій кухні з того, що є."),
        };

        private static float WorthOf(ItemDrop.ItemData it)
        {
            // A plain sum of the three food values, so a dish giving 30, 20 and 0 is worth 50.
            return it.m_shared.m_food + it.m_shared.m_foodStamina + it.m_shared.m_foodEitr;
        }
        private static string NameOf(ItemDrop d)
        {
            return d.m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// The cached book and the ZNet instance it was built for; any other instance forces a
        /// rebuild.
        /// </summary>
        private static Book _book;
        private static object _bookWorld;

        /// <summary>Every dish in the game's own databases: what comes off a rack or an oven, and
        /// what a table or a cooking station will make. Another mod's new dish is found here the
        /// same way, which is the whole point of reading these lists instead of keeping one of our own.</summary>
        private static Book B
        {
            get
            {
                if (_book != null && ReferenceEquals(_bookWorld, ZNet.instance)) return _book;
                var b = new Book();
                // Too early to read the databases: an empty book is returned and nothing is
                // cached.
                if (ZNetScene.instance == null || ObjectDB.instance == null) return b;
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    CookingStation cs = prefab != null ? prefab.GetComponent<CookingStation>() : null;
                    if (cs == null || cs.m_conversion == null) continue;
                    foreach (CookingStation.ItemConversion c in cs.m_conversion)
                    {
                        if (c == null || c.m_from == null || c.m_to == null) continue;
                        // Only conversions whose result feeds somebody count; anything else a
                        // station converts is ignored.
                        if (c.m_to.m_itemData.m_shared.m_food <= 0f) continue;
                        // If two stations take the same raw item, the first one met keeps it.
                        if (!b.Baked.ContainsKey(NameOf(c.m_from))) b.Baked[NameOf(c.m_from)] = c.m_to;
                        b.Worth[NameOf(c.m_to)] = WorthOf(c.m_to.m_itemData);
                    }
                }
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    // A recipe needs a station and ingredients to count; hand crafting is not cook
                    // work.
                    if (r == null || !r.m_enabled || r.m_item == null || r.m_craftingStation == null
                        || r.m_resources == null || r.m_resources.Length == 0) continue;
                    ItemDrop.ItemData.SharedData shared = r.m_item.m_itemData.m_shared;
                    ItemDrop dish = null;
                    bool bakes = false;
                    // A food consumable is a dish in itself; otherwise a result that a rack takes
                    // as input is a dough, and the dish is what comes off the rack.
                    if (shared.m_food > 0f && shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                        dish = r.m_item;
                    else if (b.Baked.TryGetValue(shared.m_name, out ItemDrop off)) { dish = off; bakes = true; }
                    if (dish == null) continue;
                    b.Recipes.Add(new Made { R = r, Station = r.m_craftingStation.m_name,
                        Level = Mathf.Max(1, r.m_minStationLevel), Food = dish, Bakes = bakes });
                    b.Worth[NameOf(dish)] = WorthOf(dish.m_itemData);
                    b.Tools.Add(r.m_craftingStation.m_name);
                    if (bakes) b.Doughs.Add(shared.m_name);
                }
                if (b.Worth.Count == 0) return b;   // the scene is not loaded yet; look again next time
                // Cached only once something was found, and tied to the current ZNet instance.
                _book = b;
                _bookWorld = ZNet.instance;
                Npcs.Log("kitchen: " + b.Worth.Count + " dishes in the game's lists (" + b.Baked.Count
                         + " off a rack or an oven, " + b.Recipes.Count + " recipes at " + b.Tools.Count
                         + " tools: " + string.Join(", ", new List<string>(b.Tools).ToArray()) + ")");
                return b;
            }
        }

        /// <summary>
        /// True for rack results and recipe dishes alike; the call may rebuild the book.
        /// </summary>
        internal static bool IsDish(string name) { return B.Worth.ContainsKey(name); }

        /// <summary>The cook's kitchen: only what is stood close to the crate he cooks from, because
        /// a kitchen he cannot walk out of before breakfast is a kitchen of somebody else's base.</summary>
        internal static Kitchen Of(NpcWorker w, Container pantry)
        {
            // Null only for a missing cook or crate; a kitchen with nothing nearby is returned
            // empty.
            if (w == null || pantry == null) return null;
            var k = new Kitchen { Pantry = pantry };
            Vector3 there = pantry.transform.position;
            Book b = B;
            // Distances are measured on the ground plane, so height is ignored.
            foreach (CookingStation c in w.InBase<CookingStation>())
                if (c != null && Utils.DistanceXZ(c.transform.position, there) <= Reach) k.Racks.Add(c);
            // Tables are kept only when some dish recipe names them, while a cooking station is
            // kept whatever it converts.
            foreach (CraftingStation c in w.InBase<CraftingStation>())
                if (c != null && b.Tools.Contains(c.m_name) && Utils.DistanceXZ(c.transform.position, there) <= Reach)
                    k.Tools.Add(c);
            return k;
        }

        private static bool HasTool(Kitchen k, string station, int level)
        {
            // Any one tool of that name at the needed level is enough.
            foreach (CraftingStation t in k.Tools)
                if (t.m_name == station && t.GetLevel(true) >= level) return true;
            return false;
        }

        /// <summary>Whether a rack or an oven in this kitchen takes this dough.</summary>
        private static bool BakesHere(Kitchen k, string dough)
        {
            foreach (CookingStation r in k.Racks)
                foreach (CookingStation.ItemConversion c in r.m_conversion)
                    if (c != null && c.m_from != null && c.m_to != null && NameOf(c.m_from) == dough) return true;
            return false;
        }

        /// <summary>What this kitchen can make, and how it ranks among what it can make here: three ranks by
        /// how much the result feeds somebody, an even split.</summary>
        internal static Dictionary<string, int> Tiers(Kitchen k)
        {
            // Dish name to food value; each dish is counted once, however many stations make it.
            var all = new Dictionary<string, float>();
            Book b = B;
            foreach (CookingStation r in k.Racks)
                foreach (CookingStation.ItemConversion c in r.m_conversion)
                {
                    if (c == null || c.m_from == null || c.m_to == null) continue;
                    // Baked results are skipped here because the dough recipe adds them below, and
                    // only when its tool and a matching rack exist.
                    if (!b.Worth.ContainsKey(NameOf(c.m_to)) || b.Doughs.Contains(NameOf(c.m_from))) continue;
                    all[NameOf(c.m_to)] = b.Worth[NameOf(c.m_to)];
                }
            foreach (Made m in b.Recipes)
            {
                if (!HasTool(k, m.Station, m.Level)) continue;
                if (m.Bakes && !BakesHere(k, NameOf(m.R.m_item))) continue;
                all[NameOf(m.Food)] = b.Worth[NameOf(m.Food)];
            }
            var sorted = new List<KeyValuePair<string, float>>(all);
            // Ascending by food value, with ties broken by name, so equal dishes always land in
            // the same order.
            sorted.Sort((x, y) => x.Value == y.Value
                ? string.CompareOrdinal(x.Key, y.Key) : x.Value.CompareTo(y.Value));
            var t = new Dictionary<string, int>();
            // An even split by position: five dishes at i = 0..4 give ranks 0, 0, 1, 1, 2, while
            // two dishes give 0 and 1, leaving the top rank empty.
            for (int i = 0; i < sorted.Count; i++) t[sorted[i].Key] = i * (Best + 1) / sorted.Count;
            return t;
        }

        internal static int Tier(NpcActor a)
        {
            ZDO z = a != null ? a.Zdo : null;
            // The rank is stored plus one, and a missing value reads as Best + 1. A cook who was
            // never told therefore starts with the best dishes, and out-of-range values are
            // clamped to 0..Best.
            return Mathf.Clamp((z != null ? NpcLocker.Int(z, KTier, Best + 1) : Best + 1) - 1, 0, Best);
        }

        internal static NpcMenu.Button Button()
        {
            // Shown only for cooks; its description gives the current rank in lower case, and it
            // opens the three rank buttons.
            return new NpcMenu.Button
            {
                Order = 99, Title = Lang.K("Що готувати"), Icon = "n-dishes",
                Shown = a => a.Worker != null && a.Worker.JobId == "cook",
                Desc = a => Lang.F("Зараз: {0}. Готує все, що лежить у його скрині; це лише каже, з чого починати. Решта піде на простіше.", Lang.T(TierTitles[Tier(a)]).ToLowerInvariant()),
                Sub = a => Ring(),
            };
        }

        // Built once: the same three buttons serve every cook.
        private static List<NpcMenu.Button> _ring;

        private static List<NpcMenu.Button> Ring()
        {
            if (_ring != null) return _ring;
            _ring = new List<NpcMenu.Button>();
            for (int i = 0; i <= Best; i++)
            {
                // A copy made on each pass, because the lambdas below would otherwise all read the
                // one loop variable, which ends at Best + 1.
                int tier = i;
                // A press is passed through NpcMenu.OnOwner as the "cooktier" deed, with the rank
                // written as invariant-culture text for Deeds to parse.
                _ring.Add(new NpcMenu.Button
                {
                    Order = i, Title = TierTitles[tier], Icon = "n-cook", Stay = true,
                    Desc = a => Lang.T(TierDescs[tier]) + "\n" + Menu(a, tier),
                    Now = a => Tier(a) == tier,
                    Do = (a, p) => NpcMenu.OnOwner(a, "cooktier", p.transform.position,
                        tier.ToString(CultureInfo.InvariantCulture)),
                });
            }
            return _ring;
        }

        private static string Menu(NpcActor a, int tier)
        {
            NpcWorker w = a.Worker;
            // Uses the cook's assigned crate; with no worker or crate there is no kitchen to list.
            Kitchen k = w != null ? Of(w, w.Chest) : null;
            if (k == null) return Lang.T("Комори звідси не видно.");
            var names = new List<string>();
            foreach (KeyValuePair<string, int> m in Tiers(k))
                if (m.Value == tier) names.Add(Localization.instance != null ? Localization.instance.Localize(m.Key) : m.Key);
            if (names.Count == 0) return Lang.T("На цій кухні таких страв поки нема: бракує знаряддя.");
            // Sorted for reading, then cut to the first eight names with a count of the rest
            // appended; eleven names show eight plus "3 more".
            names.Sort(StringComparer.CurrentCulture);
            int rest = Math.Max(0, names.Count - 8);
            if (rest > 0) names.RemoveRange(8, rest);
            return Lang.F("На цій кухні це: {0}", string.Join(", ", names.ToArray())) + (rest > 0 ? " " + Lang.F("і ще {0}", rest) : "") + ".";
        }

        internal static void Deeds()
        {
            // Handles the rank pressed in Ring. A busy NPC refuses with a message, and text that
            // is not a whole number from 0 to Best is dropped with a null result.
            NpcMenu.Deeds["cooktier"] = delegate (NpcActor a, Vector3 _, string arg)
            {
                string refuse = NpcKit.Busy(a);
                if (refuse != null) return refuse;
                int n;
                if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)
                    || n < 0 || n > Best) return null;
                // Stored as n + 1 to match how Tier reads it.
                NpcLocker.Put(a.Zdo, KTier, n + 1);
                // Reset after the write, so whatever the worker does next is chosen with the new
                // rank.
                if (a.Worker != null) a.Worker.Reset();
                return Lang.F("Готуватиме: {0}.", Lang.T(TierTitles[n]).ToLowerInvariant());
            };
        }

        // ——— what to do next ————————————————————————————————————————————————

        internal static NpcWorker.Errand Next(NpcWorker w)
        {
            // Built around ChestNow; no crate means no errand at all.
            Kitchen k = Of(w, w.ChestNow);
            if (k == null) return null;
            // Sets Why, the reason kept for an idle cook.
            if (k.Racks.Count == 0 && k.Tools.Count == 0) { w.Why = Lang.K("біля комори нема кухонного знаряддя"); return null; }
            NpcWorker.Errand take = TakeOff(w, k);               // the pot boiled dry costs more than the walk
            if (take != null) return take;
            // Only fires that a rack or tool of this kitchen needs are passed in, and a non-urgent
            // refuel is held back until last.
            NpcWorker.Errand fuel = Stoker.Fuel(w, Fires(w, k));  // a cold fire ruins what is in it
            if (fuel != null && fuel.Urgent) return fuel;
            take = OvenFuel(w, k);                                // and unlike a fire it lasts: fetched without pressing
            if (take != null) return take;
            take = Cook(w, k);                                    // flour, boiled water, a finished steak turned into soup
            if (take != null) return take;
            // Why is set only when nothing at all is due; a non-urgent refuel may still be
            // returned.
            if (fuel == null) w.Why = Lang.K("нема з чого готувати");
            return fuel;
        }

        private static List<Fireplace> Fires(NpcWorker w, Kitchen k)
        {
            var fires = new List<Fireplace>();
            // A fire counts when it lies within FireNear of any rack or tool here that needs fire.
            foreach (Fireplace fire in w.InBase<Fireplace>())
            {
                if (fire == null) continue;
                bool needed = false;
                foreach (CookingStation s in k.Racks)
                    if (s.m_requireFire && Utils.DistanceXZ(s.transform.position, fire.transform.position) <= FireNear) { needed = true; break; }
                if (!needed)
                    foreach (CraftingStation t in k.Tools)
                        if (t.m_craftRequireFire && Utils.DistanceXZ(t.transform.position, fire.transform.position) <= FireNear) { needed = true; break; }
                if (needed) fires.Add(fire);
            }
            return fires;
        }

        private static bool Done(CookingStation s, string item)
        {
            // An empty slot reads as an empty string and is never done.
            if (item.Length == 0) return false;
            // Burnt food also counts as done, so it gets taken off and frees its slot; the slot
            // string is compared with prefab names.
            if (s.m_overCookedItem != null && item == s.m_overCookedItem.name) return true;
            foreach (CookingStation.ItemConversion c in s.m_conversion)
                if (c != null && c.m_to != null && c.m_to.name == item) return true;
            return false;
        }

        private static bool FireLit(CookingStation s)
        {
            if (!s.m_requireFire) return true;
            // IsFireLit is called through Harmony's Traverse, and any failure counts as unlit, so
            // the cook is not sent there.
            try { return Traverse.Create(s).Method("IsFireLit").GetValue<bool>(); } catch { return false; }
        }

        private static bool Hot(CookingStation s, ZDO z)
        {
            // Fuel-burning ovens are hot while their ZDO fuel is above zero; other stations need a
            // lit fire.
            return s.m_useFuel ? z.GetFloat(ZDOVars.s_fuel, 0f) > 0f : FireLit(s);
        }

        /// <summary>The station's own check, as the game makes it: close to a fire when it needs one,
        /// under enough roof when it needs one over its head. He is not sent to a thing the game will refuse.</summary>
        private static bool Usable(CraftingStation s)
        {
            // Uses the game's burning-area test at the station's position.
            if (s.m_craftRequireFire && !EffectArea.IsPointPlus025InsideBurningArea(s.transform.position)) return false;
            return !s.m_craftRequireRoof || Roofed(s);
        }

        private static bool Roofed(CraftingStation s)
        {
            if (s.m_roofCheckPoint == null) return true;     // the game treats no anchor as indoors too
            float cover;
            bool underRoof;
            Cover.GetCoverForPoint(s.m_roofCheckPoint.position, out cover, out underRoof);
            // Needs the point to be under a roof with at least 70% cover.
            return underRoof && cover >= 0.7f;
        }

        private static NpcWorker.Errand TakeOff(NpcWorker w, Kitchen k)
        {
            foreach (CookingStation s in k.Racks)
            {
                ZNetView nv = s.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || s.m_slots == null) continue;
                ZDOID home = nv.GetZDO().m_uid;
                // Skips racks that another worker has reserved.
                if (!Reserve.IsFree(home, w.Me)) continue;
                ZDO z = nv.GetZDO();
                int done = 0;
                for (int i = 0; i < s.m_slots.Length; i++)
                    if (Done(s, z.GetString("slot" + i, ""))) done++;
                if (done == 0) continue;
                // Everything that can come off this rack, for the errand to pick up.
                var collect = new HashSet<string>();
                foreach (CookingStation.ItemConversion c in s.m_conversion)
                    if (c != null && c.m_to != null) collect.Add(c.m_to.name);
                if (s.m_overCookedItem != null) collect.Add(s.m_overCookedItem.name);
                // Each Use call removes one item. With two done, the calls count 2→1 and 1→0 while
                // removing, and the third call ends the errand; so does a rack that is no longer
                // valid.
                int left = done;
                return new NpcWorker.Errand { Target = home, At = s.transform.position, Near = 1.6f, Collect = collect,
                    Word = Lang.K("знімає готове"),
                    Use = (wk, e) => { if (left-- <= 0 || !nv.IsValid()) return true;
                        nv.InvokeRPC("RPC_RemoveDoneItem", wk.Pos, 1); return false; } };
            }
            return null;
        }

        private static NpcWorker.Errand OvenFuel(NpcWorker w, Kitchen k)
        {
            foreach (CookingStation s in k.Racks)
            {
                // Only racks that burn fuel and name a fuel item are considered.
                if (!s.m_useFuel || s.m_fuelItem == null) continue;
                ZNetView nv = s.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                ZDO z = nv.GetZDO();
                ZDOID home = z.m_uid;
                if (!Reserve.IsFree(home, w.Me)) continue;
                // Skipped while within two units of full: with a maximum of 10, fuel above 8 is
                // left alone.
                if (z.GetFloat(ZDOVars.s_fuel, 0f) > s.m_maxFuel - 2) continue;
                string fuel = NameOf(s.m_fuelItem);
                // The fuel must be in hand or in the cook's crate.
                if (w.Carrying(fuel) + w.InChest(fuel) <= 0) continue;
                // Count fills the gap after rounding up, so a maximum of 10 with fuel at 7.5 gives
                // 10 - 8 = 2. Use stops once fuel is above max - 1 or when no fuel can be spent.
                return new NpcWorker.Errand { Target = home, At = s.transform.position, Near = 1.8f,
                    Move = "feed_fire", Take = fuel, Count = s.m_maxFuel - Mathf.CeilToInt(z.GetFloat(ZDOVars.s_fuel, 0f)),
                    Word = Lang.K("підкладає дрова в піч"),
                    Use = (wk, e) => { if (!nv.IsValid() || z.GetFloat(ZDOVars.s_fuel, 0f) > s.m_maxFuel - 1 || !wk.Spend(fuel)) return true;
                        nv.InvokeRPC("RPC_AddFuel"); return false; } };
            }
            return null;
        }

        /// <summary>Dishes of the rank the cook was told come first, then by how much they feed somebody
        /// (the least first for the simple rank). A dough that is already made goes before everything,
        /// because it was made to be baked.</summary>
        private static float Rank(Dictionary<string, int> tiers, string dish, int told, bool begun)
        {
            int mine;
            // A dish not ranked in this kitchen is treated as rank 0, and an unknown worth as 0.
            if (!tiers.TryGetValue(dish, out mine)) mine = 0;
            float worth;
            if (!B.Worth.TryGetValue(dish, out worth)) worth = 0f;
            // place is 0 for the rank the cook was told. Told 2 orders ranks 2, 1, 0; told 0
            // orders 0, 1, 2; told 1 orders 1, 0, 2.
            int place = told == Best ? Best - mine
                : told == 0 ? mine
                : mine == 1 ? 0 : (mine == 0 ? 1 : Best);
            // Each step of place is worth 10000 and a begun dough 100000, so food value only
            // breaks ties while it stays under 10000, and with rank 0 told the least food wins.
            // For example, told 0 and a rank-0 dish worth 30 scores 20000 - 30 = 19970.
            return (begun ? 100000f : 0f) + (Best - place) * 10000f + (told == 0 ? -worth : worth);
        }

        /// <summary>What a recipe takes out of these hands, or null when they are short of something.
        /// "Only one of" is satisfied by any one of the group; the rest are all spent.</summary>
        private static List<KeyValuePair<string, int>> Needs(Recipe r, Func<string, int> have)
        {
            var pay = new List<KeyValuePair<string, int>>();
            foreach (Piece.Requirement q in r.m_resources)
            {
                // Empty or zero-amount requirements are ignored.
                if (q == null || q.m_resItem == null || q.m_amount <= 0) continue;
                string name = NameOf(q.m_resItem);
                bool held = have(name) >= q.m_amount;
                if (r.m_requireOnlyOneIngredient)
                {
                    if (!held) continue;   // any later one of the group will do
                    pay.Add(new KeyValuePair<string, int>(name, q.m_amount));
                    // For an only-one recipe, the first group member held in full is the whole
                    // cost.
                    return pay;
                }
                // For a normal recipe, one short ingredient rules the recipe out.
                if (!held) return null;
                pay.Add(new KeyValuePair<string, int>(name, q.m_amount));
            }
            // Null when no group member was held, or when nothing at all was required.
            return r.m_requireOnlyOneIngredient || pay.Count == 0 ? null : pay;
        }

        private static NpcWorker.Errand Cook(NpcWorker w, Kitchen k)
        {
            Book b = B;
            Dictionary<string, int> tiers = Tiers(k);
            int told = Tier(w.Actor);
            // Counts what is in hand plus what is in the crate.
            Func<string, int> have = n => w.Carrying(n) + w.InChest(n);
            // Rack and recipe candidates compete on the same Rank scale. A later one must score
            // strictly higher, so ties stay with the first found and racks win ties against
            // recipes.
            float best = float.MinValue;
            // Only the winner's errand is built, after both loops.
            Func<NpcWorker.Errand> build = null;
            foreach (CookingStation s in k.Racks)
            {
                ZNetView nv = s.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || s.m_slots == null) continue;
                ZDO z = nv.GetZDO();
                ZDOID home = z.m_uid;
                // A rack must be unreserved and hot before its conversions are considered.
                if (!Reserve.IsFree(home, w.Me) || !Hot(s, z)) continue;
                int free = 0;
                // Empty slots are counted from the ZDO's slot strings, and a full rack is passed
                // over.
                for (int i = 0; i < s.m_slots.Length; i++)
                    if (z.GetString("slot" + i, "").Length == 0) free++;
                if (free == 0) continue;
                foreach (CookingStation.ItemConversion cv in s.m_conversion)
                {
                    if (cv == null || cv.m_from == null || cv.m_to == null) continue;
                    if (!b.Worth.ContainsKey(NameOf(cv.m_to))) continue;   // only what comes off as a dish
                    if (have(NameOf(cv.m_from)) <= 0) continue;
                    // A raw item that is a dough gets the begun bonus, so made dough is baked
                    // before anything else.
                    float rank = Rank(tiers, NameOf(cv.m_to), told, b.Doughs.Contains(NameOf(cv.m_from)));
                    if (rank <= best) continue;
                    best = rank;
                    // Per-candidate copies for the closure.
                    var c = cv;
                    var st = s;
                    int room = free;
                    build = () => Onto(st, nv, z, home, c, room);
                }
            }
            foreach (Made m in b.Recipes)
            {
                if (m.Bakes && !BakesHere(k, NameOf(m.R.m_item))) continue;
                // Rank is checked before tools and ingredients are searched, so most recipes are
                // rejected cheaply.
                float rank = Rank(tiers, NameOf(m.Food), told, false);
                if (rank <= best) continue;
                CraftingStation tool = null;
                // Takes the first tool with this name that is unreserved, at the needed level, and
                // usable right now.
                foreach (CraftingStation t in k.Tools)
                {
                    if (t.m_name != m.Station) continue;
                    ZNetView nvt = t.GetComponent<ZNetView>();
                    if (nvt == null || !nvt.IsValid() || !Reserve.IsFree(nvt.GetZDO().m_uid, w.Me)) continue;
                    if (t.GetLevel(true) < m.Level || !Usable(t)) continue;
                    tool = t;
                    break;
                }
                if (tool == null) continue;
                // Null when the hands and crate are short of something.
                List<KeyValuePair<string, int>> need = Needs(m.R, have);
                if (need == null) continue;
                best = rank;
                var md = m;
                var at = tool;
                build = () => Craft(md, at, need);
            }
            return build != null ? build() : null;
        }

        private static NpcWorker.Errand Onto(CookingStation s, ZNetView nv, ZDO z, ZDOID home, CookingStation.ItemConversion c, int free)
        {
            string raw = NameOf(c.m_from);
            // RPC_AddItem takes the prefab name, while Spend uses the item's m_name.
            string prefab = c.m_from.name;
            // Count is the number of free slots seen when the rack was chosen. Use rechecks for an
            // empty slot on every call and stops when none is left, when the rack is gone, or when
            // no raw item can be spent.
            return new NpcWorker.Errand { Target = home, At = s.transform.position, Near = 1.6f, Take = raw, Count = free,
                Word = B.Doughs.Contains(raw) ? Lang.K("ставить у піч") : Lang.K("кладе м'ясо"), Move = "feed_fire",
                Use = (wk, e) => {
                    bool room = false;
                    for (int i = 0; i < s.m_slots.Length; i++) if (z.GetString("slot" + i, "").Length == 0) { room = true; break; }
                    if (!nv.IsValid() || !room || !wk.Spend(raw)) return true;
                    nv.InvokeRPC("RPC_AddItem", prefab, false);
                    return false;
                } };
        }

        private static NpcWorker.Errand Craft(Made m, CraftingStation tool, List<KeyValuePair<string, int>> need)
        {
            ZNetView nv = tool.GetComponent<ZNetView>();
            // Each Use call is one step: 8 seconds gives ceil(8 / 0.7) = 12 steps, and never fewer
            // than 2.
            int steps = Mathf.Max(2, Mathf.CeilToInt(CraftSeconds / 0.7f));
            return new NpcWorker.Errand { Target = nv.GetZDO().m_uid, At = tool.transform.position, Near = 1.8f, Also = need,
                Word = Lang.K("готує страву"), Move = tool.m_name == Cauldron ? "stir" : null,
                Use = (wk, e) => {
                    if (tool == null || !Usable(tool)) return true;   // the fire went out or the weather came in
                    tool.PokeInUse();        // a pan someone is standing at is a pan in use
                    if (--steps > 0) return false;
                    // After the last step, every ingredient must be in hand in full, or the errand
                    // ends without crafting.
                    foreach (KeyValuePair<string, int> p in need)
                        if (wk.Carrying(p.Key) < p.Value) return true;
                    // Only-one recipes add the chosen ingredient's extra amount plus a quality
                    // bonus: amount 1, quality 3 and multiplier 1 add ceil(2 × 1 × 1) = 2.
                    int n = m.R.m_amount;
                    if (m.R.m_requireOnlyOneIngredient)
                    {
                        foreach (Piece.Requirement q in m.R.m_resources)
                            if (q != null && q.m_resItem != null && NameOf(q.m_resItem) == need[0].Key)
                                { n += q.m_extraAmountOnlyOneIngredient; break; }
                        n += Mathf.CeilToInt((wk.QualityOf(need[0].Key) - 1) * m.R.m_amount * m.R.m_qualityResultAmountMultiplier);
                    }
                    // Ingredients are spent one at a time, then at least one result is received.
                    foreach (KeyValuePair<string, int> p in need)
                        for (int i = 0; i < p.Value; i++) wk.Spend(p.Key);
                    wk.Receive(m.R.m_item.gameObject, Mathf.Max(1, n));
                    tool.m_craftItemDoneEffects.Create(tool.transform.position, tool.transform.rotation, null, 1f);
                    // Dough is not counted as a made dish; the baked food comes off a rack later.
                    e.Made = !m.Bakes;
                    return true;
                } };
        }

        /// <summary>Why a cook with stock has no supper yet, in his own words.</summary>
        internal static void Lacks(NpcWorker w, List<string> into)
        {
            // Uses the assigned crate; with none there is nothing to explain.
            Container box = w.Chest;
            if (box == null) return;
            Kitchen k = Of(w, box);
            if (k.Racks.Count == 0 && k.Tools.Count == 0) { into.Add(Lang.F("біля комори (до {0} м) нема кухонного знаряддя: решітки, печі чи казана", Mathf.RoundToInt(Reach))); return; }
            Book b = B;
            int off = 0, ready = 0;
            // Each rack counts as ready when hot and as off otherwise.
            foreach (CookingStation s in k.Racks)
            {
                var nv = s.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && Hot(s, nv.GetZDO())) ready++;
                else off++;
            }
            // An unusable tool adds its own reason: no roof when it needs one and lacks it,
            // otherwise no fire.
            foreach (CraftingStation t in k.Tools)
                if (Usable(t)) ready++; else { off++;
                    string tn = Localization.instance != null ? Localization.instance.Localize(t.m_name) : t.m_name;
                    into.Add(t.m_craftRequireRoof && !Roofed(t) ? Lang.F("{0}: потрібен дах над ним", tn) : Lang.F("{0}: потрібен вогонь під ним", tn)); }
            // The general no-fire line is added only when nothing is ready and no other reason was
            // given before.
            if (ready == 0 && off > 0 && into.Count == 0) into.Add(Lang.T("на кухні ніде не горить вогонь"));
            // Ingredients are read from Source, not from the crate the kitchen was found around.
            Container pantry = w.Source;
            if (pantry == null) return;
            Inventory inv = pantry.GetInventory();
            if (inv == null) return;
            Func<string, int> have = n => inv.CountItems(n, -1, true);
            // Turns true once anything here can be cooked from what is in stock.
            bool raw = false;
            foreach (CookingStation s in k.Racks)
                foreach (CookingStation.ItemConversion c in s.m_conversion)
                    if (c != null && c.m_from != null && c.m_to != null && b.Worth.ContainsKey(NameOf(c.m_to))
                        && have(NameOf(c.m_from)) > 0) raw = true;
            var missing = new List<string>();
            foreach (Made m in b.Recipes)
            {
                if (Needs(m.R, have) == null) continue;
                // A recipe with enough stock and its tool, plus a rack for any dough, means
                // cooking is possible.
                if (HasTool(k, m.Station, m.Level) && (!m.Bakes || BakesHere(k, NameOf(m.R.m_item)))) { raw = true; continue; }
                string what = (Localization.instance != null ? Localization.instance.Localize(m.Station) : m.Station)
                              + (m.Level > 1 ? " " + Lang.F("(рівень {0})", m.Level) : "");
                // When the tool is there, only the oven for the dough is missing.
                if (m.Bakes && HasTool(k, m.Station, m.Level)) what = Lang.T("піч");
                // At most three distinct missing stations are named.
                if (!missing.Contains(what) && missing.Count < 3) missing.Add(what);
            }
            if (missing.Count > 0)
                into.Add(Lang.F("з цих інгредієнтів вийшло б більше, якби на кухні було: {0}", string.Join(", ", missing.ToArray())));
            // The closing line depends on whether a separate Supply crate is set.
            if (!raw) into.Add(w.Supply != null ? Lang.T("у скрині інгредієнтів нема з чого готувати") : Lang.T("у коморі нема сирого: поклади туди або дай окрему скриню інгредієнтів"));
        }
    }
}
