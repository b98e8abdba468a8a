using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Хугін's every-day cares: what the player does the whole game long — building, farming,
    /// work, fights, travel, mead, trophies and sleep — earns him power, capped per in-game day.
    /// </summary>
    // Older copy; 006_WeldaVex/src/HuginChores.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal static class HuginChores
    {
        private const string SleptKey = "RavenWatch_sleptDay";
        private const string CraftKey = "RavenWatch_craft";
        private const string FarmKey = "RavenWatch_farm";
        private const string WorkKey = "RavenWatch_work";
        private const string FightKey = "RavenWatch_fight";
        private const string MeadKey = "RavenWatch_mead";
        private const string TrophyKey = "RavenWatch_trophy";
        private const string WalkKey = "RavenWatch_walk";

        // Sleep: once per in-game day, a share of the max power plus trust.
        internal static float SleepShare = 0.15f, SleepTrust = 10f;
        internal static float CraftPerDay = 50f, FarmPerDay = 50f, WorkPerDay = 40f;   // chores, per day per type
        internal static float FightPerDay = 50f;                          // fight chores, per day
        internal static int HitsPerPoint = 6;                             // enemy hits per fight chore
        internal static float HurtPerPoint = 30f;                         // damage taken per fight chore
        internal static float SailMeters = 200f;                          // per point
        internal static float WalkMeters = 500f, WalkPerDay = 30f;        // travel chore
        internal static float MeadPerDay = 10f;
        internal static float TrophyPerDay = 10f;
        private static int _hits;
        private static float _hurt;
        private static float _walked, _sailed;
        private static bool _wasSleeping;
        private static int _sleptFrom = -1;

        private static readonly HashSet<PlayerStatType> Craft = new HashSet<PlayerStatType>
        {
            PlayerStatType.CraftsOrUpgrades,
            (PlayerStatType)111,
        };
        private static readonly HashSet<PlayerStatType> Work = new HashSet<PlayerStatType>
        {
            PlayerStatType.Tree,       // trees felled
            PlayerStatType.Logs,       // logs split
            PlayerStatType.Mines,      // rocks broken
        };
        private static readonly HashSet<PlayerStatType> Farm = new HashSet<PlayerStatType>
        {
            (PlayerStatType)123, (PlayerStatType)124, (PlayerStatType)125, (PlayerStatType)126,
            PlayerStatType.BeesHarvested, PlayerStatType.SapHarvested,
        };

        private static int Day() { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; }

        internal static void OnStat(PlayerStatType stat, float amount, bool cheated)
        {
            if (cheated) return;
            // Forwarded before any filtering so Beast sees every real hit.
            if (stat == PlayerStatType.EnemyHits) Beast.OnHit();

            if (stat == PlayerStatType.DistanceSail)
            {
                _sailed += Mathf.Max(0f, amount);
                // A positive step guards the loop, which would spin forever at zero; a long leg
                // can earn several points at once.
                if (SailMeters > 0f) while (_sailed >= SailMeters)
                {
                    _sailed -= SailMeters;
                    Power.Earn(false, NightBonus(), Lang.T("плавання"));
                }
                return;
            }

            if (stat == PlayerStatType.DistanceWalk || stat == PlayerStatType.DistanceRun)
            {
                _walked += Mathf.Max(0f, amount);
                // Walking and running share one meter count.
                if (WalkMeters > 0f) while (_walked >= WalkMeters)
                {
                    _walked -= WalkMeters;
                    Chore(WalkKey, WalkPerDay);
                }
                return;
            }

            if (Craft.Contains(stat))
            { Chore(CraftKey, CraftPerDay); return; }
            if (Farm.Contains(stat))
            { Chore(FarmKey, FarmPerDay); return; }
            if (Work.Contains(stat))
            { Chore(WorkKey, WorkPerDay); return; }
            // Counted as two work chores.
            if ((int)stat == 160) { Chore(WorkKey, WorkPerDay); Chore(WorkKey, WorkPerDay); return; }
            if (stat == PlayerStatType.EnemyHits && HitsPerPoint > 0)
                if (++_hits >= HitsPerPoint) { _hits = 0; Chore(FightKey, FightPerDay, munin: true); }
        }

        /// <summary>Night multiplier for chores; 1 by day.</summary>
        private static float NightBonus()
        {
            return EnvMan.instance != null && EnvMan.IsNight() ? Power.NightMul : 1f;
        }

        /// <summary>A parry landed — two fight chores.</summary>
        internal static void OnParry()
        {
            Chore(FightKey, FightPerDay, munin: true);
            Chore(FightKey, FightPerDay, munin: true);
        }

        /// <summary>Mead drunk — two mead chores.</summary>
        internal static void OnMead()
        {
            Chore(MeadKey, MeadPerDay, munin: true);
            Chore(MeadKey, MeadPerDay, munin: true);
        }

        /// <summary>A boss trophy.</summary>
        internal static void OnTrophy()
        {
            Chore(TrophyKey, TrophyPerDay, munin: true);
        }

        internal static void OnHurt(float damage)
        {
            if (damage <= 0f || HurtPerPoint <= 0f) return;
            _hurt += damage;
            // Large hits pay out several chores, e.g. 95 damage at 30 per point gives three and
            // keeps 5.
            while (_hurt >= HurtPerPoint)
            {
                _hurt -= HurtPerPoint;
                Chore(FightKey, FightPerDay, munin: true);
            }
        }

        internal static void OnPlanted() { Chore(FarmKey, FarmPerDay); }

        /// <summary>What earned the reward, as shown with it.</summary>
        private static string Why(string key)
        {
            if (key == CraftKey) return Lang.T("ремесло");
            if (key == FarmKey) return Lang.T("господарство");
            if (key == WorkKey) return Lang.T("робота");
            if (key == FightKey) return Lang.T("бій");
            if (key == MeadKey) return Lang.T("медовуха");
            if (key == TrophyKey) return Lang.T("трофей");
            if (key == WalkKey) return Lang.T("подорож");
            return null;
        }

        private static void Chore(string key, float perDay, bool munin = false)
        {
            var p = Player.m_localPlayer;
            // Does nothing with no local player, no custom data or a zero cap.
            if (p == null || p.m_customData == null || perDay <= 0f) return;

            int day = Day();
            int storedDay = -1; float done = 0f;
            string raw;
            if (p.m_customData.TryGetValue(key, out raw))
            {
                var parts = raw.Split(':');
                // Stored as "day:count" in invariant culture so it parses the same in any locale;
                // a malformed value counts as fresh.
                if (parts.Length == 2 && int.TryParse(parts[0], out storedDay))
                    float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out done);
            }
            // A stored day after the current one is kept, not reset, so the count is not lost.
            if (storedDay < day) done = 0f;                 // a fresh day resets the count
            if (done >= perDay) return;                     // capped for today

            // Max keeps the later day if the stored one is ahead.
            p.m_customData[key] = Mathf.Max(storedDay, day) + ":" + (done + 1f).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Munin chores earn a flat 1; others get the night multiplier.
            Power.Earn(munin, munin ? 1f : NightBonus(), Why(key));
        }

        /// <summary>Called on the local player. Sleep counts on waking, once the in-game day
        /// has moved on, and at most once per day.</summary>
        internal static void Tick(Player p)
        {
            bool now = p.IsSleeping();
            if (now && !_wasSleeping) _sleptFrom = Day();
            // Only a sleep spanning a day change counts; a nap within the same day earns nothing.
            if (!now && _wasSleeping && _sleptFrom >= 0 && Day() > _sleptFrom) Slept(p);
            _wasSleeping = now;
        }

        /// <summary>Rest time shortened by comfort: divided by 1 + comfort / 15.</summary>
        internal static float RestSeconds(Player p, float baseSeconds)
        {
            int comfort = RawComfort.Of(p);
            // Negative comfort is treated as zero; comfort 15 halves the time.
            return baseSeconds / (1f + Mathf.Max(0, comfort) / 15f);
        }

        private static void Slept(Player p)
        {
            int day = Day();
            int seen;
            string raw;
            // The per-day guard is saved with the player, so reloading cannot earn sleep twice in
            // a day.
            if (p.m_customData.TryGetValue(SleptKey, out raw) && int.TryParse(raw, out seen) && seen >= day) return;
            p.m_customData[SleptKey] = day.ToString();
            Power.Earn(false, Mathf.Round(Power.MaxWorn(false) * SleepShare), Lang.T("сон"));
            Trust.Deed(false, SleepTrust, Lang.T("сон"));
        }

        internal static void Reset()
        {
            _wasSleeping = false;
            _sleptFrom = -1;
            _sailed = 0f;
            _walked = 0f;
            _hits = 0;
            _hurt = 0f;
        }
    }
#endif

    /// <summary>Feeds every player stat increment to the chores and nicknames.</summary>
    [HarmonyPatch(typeof(PlayerProfile), "IncrementStat")]
    internal static class ChoreStatPatch
    {
        static void Postfix(PlayerStatType stat, float amount, bool cheated)
        {
            HuginChores.OnStat(stat, amount, cheated);
            Nicks.OnStat(stat, amount, cheated);
        }
    }

    /// <summary>
    /// Planting pays a farm chore only for the local player and only for pieces with a Plant
    /// component.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class ChorePlantPatch
    {
        static void Postfix(Player __instance, Piece piece, bool cheated)
        {
            if (cheated || piece == null || __instance != Player.m_localPlayer) return;
            if (piece.GetComponent<Plant>() != null) HuginChores.OnPlanted();   // saplings, not walls
        }
    }
}
