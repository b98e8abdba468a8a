/*
 * Builds the text values a diary entry can use from the local player's profile stats. Each value
 * goes into the caller's dictionary under a fixed key, and only when it is positive or over its
 * threshold, so a missing key means nothing to report. Get and Total read one counter from the
 * first stats table. Enemies reads the per-enemy kill table, keyed by "$" plus a token. Num, Count
 * and Times format the numbers, with word forms taken through Lang, and all of FillIn runs inside
 * one Lang.Phrase scope.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WeldaVex
{
    // The stats a diary entry may ask for: the player's own numbers, read at the moment — deaths,
    // tombs, kills, how long the streak was, how far he's travelled. Everything is read from the
    // player's profile.
    internal static class Stats
    {
        // The stat keys for a diary entry.
        internal static void Fill(Dictionary<string, string> v, Diary.Summary s)
        {
            // The disposable from Lang.Phrase() stays open for every Lang.T, Lang.F and Lang.P
            // call made while filling, and it is disposed when FillIn returns or throws.
            using (Lang.Phrase()) FillIn(v, s);
        }

        private static void FillIn(Dictionary<string, string> v, Diary.Summary s)
        {
            // With no game instance or no profile, nothing is added and v keeps only what the
            // caller put in.
            var prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (prof == null) return;

            var deaths = Get(prof, PlayerStatType.Deaths);
            // Count joins the spaced number with the word form that Lang.P picks from a three-way,
            // pipe-separated set.
            if (deaths > 0) v["deaths_all"] = Count(deaths, Lang.T("смерть|смерті|смертей"));

            // The count for the cause of the last death.
            var byCause = CauseDeaths(prof, s.LastDeathCause);
            // CauseDeaths returns 0 for a null or unknown cause, so then no "cause_times" key is
            // written.
            if (byCause > 0) v["cause_times"] = Times(byCause);

            // The last argument picks the format: true gives a number plus the "times" word
            // through Times, and false gives the bare spaced number.
            Put(v, "tombs_times", Get(prof, PlayerStatType.TombstonesOpenedOwn), true);
            Put(v, "bosses_all", Get(prof, PlayerStatType.BossKills), false);
            Put(v, "kills_all", Get(prof, PlayerStatType.EnemyKills), false);
            Put(v, "trees_all", Get(prof, PlayerStatType.Tree), false);
            Put(v, "mines_all", Get(prof, PlayerStatType.Mines), false);
            Put(v, "fish_all", Get(prof, PlayerStatType.Fish), false);
            Put(v, "fish_lost", Get(prof, PlayerStatType.FishLost), false);
            Put(v, "built_all", Get(prof, PlayerStatType.BuildPlaced), false);
            Put(v, "portals_times", Get(prof, PlayerStatType.PortalsUsed), true);
            Put(v, "sleep_all", Get(prof, PlayerStatType.Sleep), false);
            Put(v, "food_all", Get(prof, PlayerStatType.FoodEaten), false);
            Put(v, "berries_all", Get(prof, PlayerStatType.BerriesEatenFromBush), false);
            Put(v, "jumps_all", Get(prof, PlayerStatType.Jumps), false);

            var streak = Get(prof, PlayerStatType.LongestDaysStreak);
            if (streak > 0) v["streak_max"] = Count(streak, Lang.T("день|дні|днів"));

            // Integer division by 3600, with the result labelled in hours: 7199 gives 1, and
            // anything under 3600 gives 0 and so no key.
            var baseH = Get(prof, PlayerStatType.TimeInBase) / 3600;
            if (baseH > 0) v["base_hours"] = Lang.F("{0} год", Num(baseH));

            // Distances use the float from Total, not the truncated int, and Km drops anything
            // under 100.
            Km(v, "km_all", Total(prof, PlayerStatType.DistanceTraveled));
            Km(v, "air_km", Total(prof, PlayerStatType.DistanceAir));
            Km(v, "sail_km", Total(prof, PlayerStatType.DistanceSail));

            // Kills by name: the player's own tally of the last killer's kind and of the record kill.
            var enemies = Enemies(prof);
            // Both lookups share the one kill table. A null table or an empty token adds nothing.
            Enemy(v, enemies, "killer_kills", s.LastKiller);
            Enemy(v, enemies, "top_kills", s.TopKill);
        }

        internal static int Get(PlayerProfile prof, PlayerStatType t)
        {
            // The cast truncates, so a stored 12.9 reads as 12.
            return (int)Total(prof, t);
        }

        private static float Total(PlayerProfile prof, PlayerStatType t)
        {
            // Only the first table in m_playerStats is read. A null or empty array, a null first
            // entry, or any exception from the indexer all read as 0.
            try
            {
                var stats = prof.m_playerStats;
                if (stats != null && stats.Length > 0 && stats[0] != null) return stats[0][t];
            }
            catch
            {
                return 0f;
            }
            return 0f;
        }

        private static Dictionary<string, float> Enemies(PlayerProfile prof)
        {
            // Same guards as Total but with no try. A null return is the "no table" signal that
            // Kills and Enemy check.
            if (prof.m_playerStats == null || prof.m_playerStats.Length == 0 || prof.m_playerStats[0] == null) return null;
            var arr = prof.m_playerStats[0].m_enemyStats;
            return arr != null && arr.Length > 0 ? arr[0] : null;
        }

        // How many times the player has put this enemy down. Keyed by the token ("$enemy_x"),
        // not the display name, which depends on the language.
        internal static int Kills(string token)
        {
            var prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            var enemies = prof != null ? Enemies(prof) : null;
            if (enemies == null || string.IsNullOrEmpty(token)) return 0;
            float n;
            // The stored keys carry a leading "$" that the caller leaves off. A fractional tally
            // truncates.
            return enemies.TryGetValue("$" + token, out n) ? (int)n : 0;
        }

        private static void Enemy(Dictionary<string, string> v, Dictionary<string, float> enemies, string key, string token)
        {
            if (enemies == null || string.IsNullOrEmpty(token)) return;
            float n;
            // A tally below 1 is treated as no kills, so 0.5 adds nothing.
            if (enemies.TryGetValue("$" + token, out n) && n >= 1f) v[key] = Num((int)n);
        }

        // How often the player has died that way — the count for each cause of death.
        private static int CauseDeaths(PlayerProfile prof, string cause)
        {
            // Maps a death-cause name to the sum of the profile counters that belong to it. Names
            // are compared with exact case, and null falls to default.
            switch (cause)
            {
                case "creature":  return Get(prof, PlayerStatType.DeathByEnemyHit);
                case "Fall":      return Get(prof, PlayerStatType.DeathByFall);
                case "Drowning":
                // Both names give the same total, drowning plus water deaths, so either cause
                // reports the combined count.
                case "Water":     return Get(prof, PlayerStatType.DeathByDrowning) + Get(prof, PlayerStatType.DeathByWater);
                case "Burning":
                case "CinderFire":
                case "AshlandsLava":
                // Any of the four fire and lava names sums all four burning-type counters.
                case "AshlandsOcean": return Get(prof, PlayerStatType.DeathByBurning) + Get(prof, PlayerStatType.DeathByCinderFire) + Get(prof, PlayerStatType.DeathByAshlandsLava) + Get(prof, PlayerStatType.DeathByAshlandsOcean);
                case "Poisoned":  return Get(prof, PlayerStatType.DeathByPoisoned);
                case "Freezing":  return Get(prof, PlayerStatType.DeathByFreezing);
                case "Tree":      return Get(prof, PlayerStatType.DeathByTree);
                default:          return 0;
            }
        }

        private static void Put(Dictionary<string, string> v, string key, int n, bool times)
        {
            // Zero or negative values add no key.
            if (n > 0) v[key] = times ? Times(n) : Num(n);
        }

        private static void Km(Dictionary<string, string> v, string key, float meters)
        {
            // Composer.Distance does the formatting, so 99.9 gives nothing and 100 gives a key.
            if (meters >= 100f) v[key] = Composer.Distance(meters);
        }

        // 59 418: thousands split by a no-break space.
        private static string Num(int n)
        {
            // "#,0" with invariant culture puts in commas, which are then swapped for U+00A0:
            // 59418 becomes "59,418" and then "59 418".
            return n.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", "\u00A0");
        }

        private static string Count(int n, string forms)
        {
            // The word form is chosen from n itself, not from the formatted text.
            return Num(n) + " " + Lang.P(n, forms);
        }

        private static string Times(int n)
        {
            return Count(n, Lang.T("раз|рази|разів"));
        }
    }
}
