/*
 * Now and then has a worn raven bring back an item: Hugin brings food for the current biome, Munin
 * meat or fish, and either may bring a rarer coin or amber find. After applies hard bars, then
 * softer situational bars, a daily cap and a chance roll scaled by character, quirks, perks, breed
 * and habits. It then picks a rare find before the biome pool and hands the item to
 * RavenFetch.Hold, or lets Munin eat it, before speaking a tagged line. The day's count lives in
 * the item's custom data as "day;count". Prefab lists are resolved lazily against ObjectDB, and
 * Force skips the odds, soft bars and daily count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The raven brings a trifle from the wild — now and then, on his own. Hugin out scouting
    /// pulls plants and mushrooms by the biome he's in; Munin meat and fish. Never in a fight,
    /// never inside. A small stake, two or three times a day — a surprise, not a routine.
    /// </summary>
    internal static class RavenLoot
    {
        internal const string Key = "RavenWatch_loot";
        /// <summary>
        /// Chance is the per-call base probability. MeatEaten is the odds that Munin eats ordinary
        /// meat instead of bringing it. FishMax is the weight cap for fish.
        /// </summary>
        internal static float Chance = 0.25f, MeatEaten = 0.15f, FishMax = 2.5f;
        internal static int PerDay = 3;
        /// <summary>
        /// Source tables are filtered by Make once ObjectDB is ready; the resolved lists, not
        /// these, are used for picking.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, Find[]> HuginSrc =
            new Dictionary<Heightmap.Biome, Find[]> {
                { Heightmap.Biome.Meadows,       new[] { F("Raspberry", 1, 3), F("Mushroom", 1, 2), F("Honey", 1, 1) } },
                { Heightmap.Biome.BlackForest,   new[] { F("Blueberries", 1, 3), F("MushroomYellow", 1, 2), F("Carrot", 1, 2), F("Raspberry", 1, 2) } },
                { Heightmap.Biome.Swamp,         new[] { F("MushroomYellow", 1, 2), F("Blueberries", 1, 2), F("Turnip", 1, 2) } },
                { Heightmap.Biome.Mountain,      new[] { F("Onion", 1, 2), F("MushroomBlue", 1, 1) } },
                { Heightmap.Biome.Plains,        new[] { F("Cloudberry", 1, 3), F("Honey", 1, 1) } },
                { Heightmap.Biome.Mistlands,     new[] { F("MushroomJotunPuffs", 1, 2), F("MushroomMagecap", 1, 2), F("RoyalJelly", 1, 2) } },
                { Heightmap.Biome.AshLands,      new[] { F("Vineberry", 1, 3), F("MushroomSmokePuff", 1, 2), F("Fiddleheadfern", 1, 2) } },
            };
        private static readonly Dictionary<Heightmap.Biome, Find[]> MuninSrc =
            new Dictionary<Heightmap.Biome, Find[]> {
                { Heightmap.Biome.Meadows,       new[] { F("RawMeat", 1, 1), F("DeerMeat", 1, 1), F("NeckTail", 1, 1), F("Fish1", 1, 1) } },
                { Heightmap.Biome.BlackForest,   new[] { F("RawMeat", 1, 1), F("DeerMeat", 1, 1), F("Fish2", 1, 1) } },
                { Heightmap.Biome.Swamp,         new[] { F("NeckTail", 1, 1), F("Fish5", 1, 1) } },
                { Heightmap.Biome.Mountain,      new[] { F("WolfMeat", 1, 1), F("Fish4_cave", 1, 1) } },
                { Heightmap.Biome.Plains,        new[] { F("LoxMeat", 1, 1), F("DeerMeat", 1, 1), F("Fish7", 1, 1) } },
                { Heightmap.Biome.Mistlands,     new[] { F("HareMeat", 1, 1), F("BugMeat", 1, 1), F("Fish9", 1, 1) } },
                { Heightmap.Biome.AshLands,      new[] { F("AsksvinMeat", 1, 1), F("VoltureMeat", 1, 1), F("Fish11", 1, 1) } },
            };
        // rare finds — any biome, smaller odds
        private static readonly Find[] Rare =
            { F("Coins", 3, 15), F("Amber", 1, 1), F("AmberPearl", 1, 1) };
        /// <summary>
        /// Entries are matched to Rare by index and tried cumulatively in After.
        /// </summary>
        private static readonly float[] RareChance = { 0.03f, 0.01f, 0.005f };

        /// <summary>
        /// Shared stays null until the prefab resolves, and After discards a rare find whose Shared
        /// is null.
        /// </summary>
        private sealed class Find
        {
            public string Prefab;
            public int Min, Max;
            public bool Fish;
            public ItemDrop.ItemData.SharedData Shared;
        }

        private static Find F(string prefab, int min, int max)
        {
            // Fish is derived from the prefab name prefix and affects Munin's weight filter and
            // the spoken tag.
            return new Find { Prefab = prefab, Min = min, Max = max, Fish = prefab.StartsWith("Fish") };
        }

        // resolved lists are built once, after ObjectDB is ready — never cached empty, since
        // players can log in before prefabs finish loading
        private static Dictionary<Heightmap.Biome, List<Find>> _hugin;
        private static Dictionary<Heightmap.Biome, List<Find>> _munin;

        private static bool Ready()
        {
            // A non-null _hugin means resolution has already happened.
            if (_hugin != null) return true;
            // Returns false without caching while ObjectDB has no items, so a later call can
            // retry.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0) return false;
            _hugin = Make(HuginSrc, false);
            _munin = Make(MuninSrc, true);
            // Rare entries whose prefab is unknown keep a null Shared.
            foreach (Find f in Rare) f.Shared = Shared(f.Prefab);
            return true;
        }

        private static Dictionary<Heightmap.Biome, List<Find>> Make(Dictionary<Heightmap.Biome, Find[]> src, bool munin)
        {
            var outDict = new Dictionary<Heightmap.Biome, List<Find>>();
            var skipped = new List<string>();
            foreach (KeyValuePair<Heightmap.Biome, Find[]> kv in src)
            {
                var keep = new List<Find>();
                foreach (Find f in kv.Value)
                {
                    ItemDrop.ItemData.SharedData sd = Shared(f.Prefab);
                    // Hugin keeps only items with food value; Munin keeps every known non-fish
                    // item, and fish only up to FishMax weight.
                    bool ok = sd != null && (munin ? !f.Fish || sd.m_weight <= FishMax : sd.m_food > 0f);
                    if (ok)
                    {
                        f.Shared = sd;
                        keep.Add(f);
                    }
                    else if (!skipped.Contains(f.Prefab)) skipped.Add(f.Prefab);
                }
                // A biome whose entries all fail still gets an empty list, which After treats as
                // nothing to bring.
                outDict[kv.Key] = keep;
            }
            // Each rejected prefab is logged once per call, with its reason left general.
            if (skipped.Count > 0 && Plugin.Instance != null)
                Plugin.Instance.Log("Raven loot: " + (munin ? "Munin" : "Hugin") + " leaves out " +
                                    string.Join(", ", skipped.ToArray()) + " (unknown, not food, or a fish too heavy)");
            return outDict;
        }

        private static ItemDrop.ItemData.SharedData Shared(string prefab)
        {
            GameObject o = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop d = o != null ? o.GetComponent<ItemDrop>() : null;
            return d != null ? d.m_itemData.m_shared : null;
        }

        internal static bool After(Player p, bool munin)
        {
            return After(p, munin, false);
        }

        // sure — a «ворон прийшов» order shot the odds; only the hard bars hold then
        private static bool After(Player p, bool munin, bool sure)
        {
            // These hard bars hold even for forced runs.
            if (p == null || p.IsDead() || !ReferenceEquals(p, Player.m_localPlayer) || !Ready()) return false;
            if (!sure && (Senses.Fight || Senses.Underground || Senses.Indoors)) return false;

            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            // A Satiety zone of 1 or less counts as hungry and stops the hunt.
            if (item == null || Satiety.Zone(item) <= 1) return false;   // hungry ravens don't hunt
            if (RavenFetch.Carrying(munin)) return false;                // one bird, one job at a time
            if (!sure && Quirks.AsleepForScout(p, munin)) return false;  // and a quirk of theirs

            // Without EnvMan the day is 0, so counts are still compared consistently.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            int treats = Count(item, day);
            // A normal run fails once PerDay finds are recorded for today, or when the scaled roll
            // misses.
            if (!sure && (treats >= PerDay || UnityEngine.Random.value >= Chance * Mul(item, munin)))
                return false;
            bool hi = Norov.HasQuirk(item, "magpie");

            // rare find first — any biome, any hour
            Find f = null;
            // A single roll walks the cumulative odds. With no magpie quirk and a breed multiplier
            // of 1, rr below 0.03 gives coins, 0.03 to 0.04 amber, and 0.04 to 0.045 a pearl. The
            // magpie quirk doubles each band.
            float rr = UnityEngine.Random.value;
            for (int i = 0; i < Rare.Length; i++)
            {
                float c = RareChance[i] * (hi ? 2f : 1f) * BreedTraits.RareMulOf(item);
                if (rr < c) { f = Rare[i]; break; }
                rr -= c;
            }
            // An unresolved rare find falls back to the biome pool.
            if (f != null && f.Shared == null) f = null;
            bool rare = f != null;

            if (f == null)
            {
                List<Find> pool;
                // With no resolved pool for the current biome, nothing is brought and the day's
                // count is untouched.
                if (!(munin ? _munin : _hugin).TryGetValue(Senses.Biome, out pool) || pool.Count == 0) return false;
                f = pool[UnityEngine.Random.Range(0, pool.Count)];
            }

            // Random.Range on ints excludes the upper bound, hence the +1; Raspberry 1..3 yields
            // 1, 2 or 3.
            int count = UnityEngine.Random.Range(f.Min, f.Max + 1);
            // The extra item applies only to biome finds with a Max above 1 and a worn level of at
            // least 5.
            if (!rare && f.Max > 1 && Trust.LevelWorn(munin) >= 5)
                count += 1;          // old hands — a bit more

            string loot = Lang.Game(f.Shared.m_name);
            // Eaten meat skips Hold but still counts toward the day and gets its own line.
            bool eaten = munin && !rare && !f.Fish && UnityEngine.Random.value < MeatEaten;
            // If RavenFetch.Hold refuses, the run fails before anything is recorded.
            if (!eaten && !RavenFetch.Hold(p, munin, f.Prefab, count)) return false;
            // Forced runs leave the daily counter alone.
            if (!sure)
                item.m_customData[Key] = day.ToString(CultureInfo.InvariantCulture) + ";" +
                                         (treats + 1).ToString(CultureInfo.InvariantCulture);
            Speak(p, munin, eaten ? "loot_eaten" : rare ? "loot_rare" : munin ? (f.Fish ? "loot_fish" : "loot_meat") : "loot_food", loot);
            return true;
        }

        /// <summary>
        /// Returns 0 when the value is missing, malformed or from another day, so the count resets
        /// each in-game day.
        /// </summary>
        private static int Count(ItemDrop.ItemData item, int day)
        {
            string v;
            if (!item.m_customData.TryGetValue(Key, out v) || string.IsNullOrEmpty(v)) return 0;
            string[] pts = v.Split(';');
            int d, n;
            if (pts.Length != 2 || !int.TryParse(pts[0], out d) || d != day) return 0;
            return int.TryParse(pts[1], out n) ? n : 0;
        }

        /// <summary>
        /// The multiplier is a product. A curious raven with the magpie quirk gets 1.4 × 1.2 =
        /// 1.68, then breed and habit factors; with Chance 0.25 that is 0.42 before them.
        /// </summary>
        private static float Mul(ItemDrop.ItemData item, bool munin)
        {
            float m = 1f;
            Norov.Character ch = Norov.CharOf(item);
            if (ch != null)
                m *= ch.Id == "curious" ? 1.4f : ch.Id == "wanderer" ? 1.3f :
                     ch.Id == "fidget" || ch.Id == "huntsman" ? 1.2f : ch.Id == "sweettooth" ? 1.1f :
                     ch.Id == "tender" ? 0.9f : ch.Id == "homebody" ? 0.7f : ch.Id == "calm" ? 0.8f : 1f;
            if (Norov.HasQuirk(item, "magpie")) m *= 1.2f;
            if (Norov.HasQuirk(item, "thief")) m *= 1.3f;
            if (!munin && Perks.Has("picker")) m *= 1.5f;
            if (munin && (Perks.Has("scav") || Perks.Has("hunter"))) m *= 1.5f;
            return m * BreedTraits.LootMulOf(item) * Habits.LootMul(item);
        }

        private static void Speak(Player p, bool munin, string tag, string thing)
        {
            // The line is skipped when Director does not allow an event voice; otherwise the
            // speaking time is reported back.
            if (!Director.May(Director.Voice.Event)) return;
            string line = Satiety.Say(p, munin, tag, "thing", thing);
            if (String.IsNullOrEmpty(line)) return;
            RavenSkills.SayFromShoulder(p, munin, line);
            Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(line));
        }

        /// <summary>
        /// Calls After with sure set, so only the hard bars and the item pick can fail.
        /// </summary>
        internal static string Force(Player p, bool munin)
        {
            if (!Ready()) return Lang.T("Предмети гри ще не готові.");
            if (!After(p, munin, true))
                return Lang.T("Нічого: ворон не на плечі, голодний, уже несе щось, або в цьому біомі нема здобичі.");
            return Lang.F("{0} щось несе (біом: {1}).", Plugin.RavenName(munin), Senses.Biome);
        }
    }

    /// <summary>
    /// Raven loyalty. When a raven-keeper with a high-enough level dies wearing their bird, the
    /// raven doesn't go into the grave — Huginn/Muninn takes flight as if called, with a line.
    /// A quiet extra reward for people who care.
    /// </summary>
}
