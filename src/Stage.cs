using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The stage: where you are in the world game — how many of the seven bosses are beaten,
    /// plus Deep North once its key can be read off the prefab. One source for everything that
    /// asks about progress.
    /// </summary>
    internal static class Stage
    {
        /// <summary>The overworld seven, in the order you'd normally meet them.</summary>
        internal static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        /// <summary>Deep North&rsquo;s key, read off the prefab once it loads — null until then, so a miss never fabricates a key.</summary>
        private static string _north;

        /// <summary>How many of the seven bosses you&rsquo;ve beaten, plus Deep North if its key is known and set.</summary>
        internal static int Of(Player p)
        {
            int n = 0;
            foreach (string key in BossKeys) { if (Has(p, key)) { n++; } }
            // Deep North counts only once its key is known, so stage tops out at 7 until the
            // prefab loads.
            if (NorthKey.Length > 0 && Has(p, NorthKey)) { n++; }
            return n;
        }

        /// <summary>Deep North&rsquo;s boss key, once the prefab&rsquo;s at hand; empty until then.</summary>
        internal static string NorthKey
        {
            get
            {
                // Only a found key is cached. Misses return "" and retry on each read.
                if (_north != null) { return _north; }
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("FrozenKing") : null;
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c == null || string.IsNullOrEmpty(c.m_defeatSetGlobalKey)) { return ""; }
                _north = c.m_defeatSetGlobalKey;
                Errands.Log("the Deep North's boss key: «" + _north + "»");
                return _north;
            }
        }

        /// <summary>Which land you're on: Meadows (1) while nothing's beaten, one more for each boss,
        /// up to 7, or 8 once Deep North's key is known.</summary>
        internal static int Land(Player p)
        {
            // Stage 0 gives land 1. The top is 7 until Deep North's key is known, 8 after, so
            // every boss beaten with no known key still reads 7.
            return Mathf.Clamp(Of(p) + 1, 1, NorthKey.Length > 0 ? 8 : 7);
        }

        /// <summary>The next land's biome (None when there's no next one, or it's Deep North and its key isn't known yet).</summary>
        internal static Heightmap.Biome NextLand(Player p)
        {
            int next = Land(p) + 1;
            // From land 7 with no north key this gives None; from 8 it asks BiomeOf(9), which is
            // also None.
            return next == 8 && NorthKey.Length == 0 ? Heightmap.Biome.None : BiomeOf(next);
        }

        /// <summary>A boss key's position in the list (0..6, 7 for Deep North), or -1 for anything else.</summary>
        internal static int IndexOf(string key)
        {
            int i = System.Array.IndexOf(BossKeys, key);
            // The length check stops an empty NorthKey from matching an empty key.
            if (i < 0) { return key == NorthKey && key.Length > 0 ? 7 : -1; }
            return i;
        }

        /// <summary>A biome's land number — Meadows is 1, Deep North is 8, and the rest follow the game's own progression; 0 for anything else.</summary>
        internal static int LandOf(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Meadows: return 1;
                case Heightmap.Biome.BlackForest: return 2;
                case Heightmap.Biome.Swamp: return 3;
                case Heightmap.Biome.Mountain: return 4;
                case Heightmap.Biome.Plains: return 5;
                case Heightmap.Biome.Mistlands: return 6;
                case Heightmap.Biome.AshLands: return 7;
                case Heightmap.Biome.DeepNorth: return 8;
                default: return 0;
            }
        }

        /// <summary>The biome at a land number.</summary>
        internal static Heightmap.Biome BiomeOf(int land)
        {
            switch (land)
            {
                case 1: return Heightmap.Biome.Meadows;
                case 2: return Heightmap.Biome.BlackForest;
                case 3: return Heightmap.Biome.Swamp;
                case 4: return Heightmap.Biome.Mountain;
                case 5: return Heightmap.Biome.Plains;
                case 6: return Heightmap.Biome.Mistlands;
                case 7: return Heightmap.Biome.AshLands;
                case 8: return Heightmap.Biome.DeepNorth;
                default: return Heightmap.Biome.None;
            }
        }

        /// <summary>Freshness when a trophy is given, by age (0 = today, 1, then older): the spread between the ages widens as the level climbs, and a curious one gets a bonus that grows with the level.</summary>
        internal static float Fresh(int age, int level, bool curious)
        {
            // Goes 0 at level 1 up to 1 at level 7, clamped past that. At level 4 it's 0.5: today
            // 1.25, yesterday 0.85, older 0.6; curious multiplies by 1.3.
            float tighten = Mathf.Clamp01((level - 1) / 6f);
            float f = age <= 0 ? 1f + 0.5f * tighten : (age == 1 ? 1f - 0.3f * tighten : 1f - 0.8f * tighten);
            return curious ? f * (1f + 0.6f * tighten) : f;
        }

        /// <summary>Has this boss been beaten — in this world's keys, or among the player's own keys?</summary>
        internal static bool Has(Player p, string key)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) { return true; }
            // A world-wide global key counts first, then the player's own unique key. A null
            // player relies on the world key alone.
            return p != null && p.HaveUniqueKey(key);
        }

        /// <summary>Every key in <paramref name="keys"/> — what an errand&rsquo;s &ldquo;asked for&rdquo; check uses, kept near <see cref="Has"/> so a key list&rsquo;s semantics read in one place.</summary>
        internal static bool HasAll(Player p, List<string> keys)
        {
            // True for an empty list.
            foreach (string key in keys) { if (!Has(p, key)) { return false; } }
            return true;
        }
    }
}
