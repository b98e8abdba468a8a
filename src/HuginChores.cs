using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Counters on the game's own stats — crafting, farming, work, fighting, travel, mead, trophies and sleep —
    // each granting points through Power.Earn, up to a cap per day and trade.
    internal static class HuginChores
    {
        const string SleptKey = "RavenWatch_sleptDay", CraftKey = "RavenWatch_craft", FarmKey = "RavenWatch_farm",
                     WorkKey = "RavenWatch_work", FightKey = "RavenWatch_fight", MeadKey = "RavenWatch_mead",
                     TrophyKey = "RavenWatch_trophy", WalkKey = "RavenWatch_walk", HelpKey = "RavenWatch_help",
                     SagaKey = "RavenWatch_saga", MeatKey = "RavenWatch_meat", HomeKey = "RavenWatch_home", HarshKey = "RavenWatch_harsh";

        internal static float SleepShare = 0.15f, SleepTrust = 10f, CraftPerDay = 50f, FarmPerDay = 50f, WorkPerDay = 40f, FightPerDay = 50f,
            SailMeters = 200f, WalkPerDay = 30f, WalkMeters = 500f,  // "just walk" — 500 m a point, 30 a day
            MeadPerDay = 10f,
            TrophyPerDay = 10f, HelpPerDay = 30f, SagaPerDay = 10f, MeatPerDay = 10f, HomePerDay = 20f, HarshPerDay = 20f;

        internal static int HitsPerPoint = 6;
        internal static float HurtPerPoint = 30f;   // damage taken per point
        static int _hits, _mead;
        static float _hurt, _walked, _sailed;

        static readonly HashSet<PlayerStatType> Craft = new HashSet<PlayerStatType> { PlayerStatType.CraftsOrUpgrades, PlayerStatType.UpgradesFromStation };
        static readonly HashSet<PlayerStatType> Work = new HashSet<PlayerStatType> { PlayerStatType.Tree, PlayerStatType.Logs, PlayerStatType.Mines };   // trees felled, logs split, rocks mined
        static readonly HashSet<PlayerStatType> Farm = new HashSet<PlayerStatType> { PlayerStatType.PickedItems, PlayerStatType.PickedHerbs,
                                                                                     PlayerStatType.PlantedTurnip, PlayerStatType.PlantedSeeds,
                                                                                     PlayerStatType.BeesHarvested, PlayerStatType.SapHarvested };

        static bool _wasSleeping;
        static int _sleptFrom = -1;

        static int Day() { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; }

        internal static void OnStat(PlayerStatType stat, float amount, bool cheated)
        {
            if (cheated) return;

            if (stat == PlayerStatType.EnemyHits) Beast.OnHit();   // hits landed
            // Sailing is its own counter, paid straight through Power.Earn with no day cap.
            if (stat == PlayerStatType.DistanceSail)
            {
                _sailed += Mathf.Max(0f, amount);
                // A loop, because one large increment can be worth several points; the SailMeters
                // > 0 check keeps it from running forever.
                while (SailMeters > 0f && _sailed >= SailMeters) { _sailed -= SailMeters; Power.Earn(false, NightBonus(), Lang.T("плавання")); }
            }
            else if (stat == PlayerStatType.DistanceWalk || stat == PlayerStatType.DistanceRun)
            {
                _walked += Mathf.Max(0f, amount);
                while (WalkMeters > 0f && _walked >= WalkMeters) { _walked -= WalkMeters; Chore(WalkKey, WalkPerDay); }
            }
            else if (Craft.Contains(stat)) Chore(CraftKey, CraftPerDay);
            else if (Farm.Contains(stat)) Chore(FarmKey, FarmPerDay);
            else if (Work.Contains(stat)) Chore(WorkKey, WorkPerDay);
            else if (stat == PlayerStatType.PlantedSaplings) { Chore(WorkKey, WorkPerDay); Chore(WorkKey, WorkPerDay); }   // saplings are the forest refilling
            else if (stat == PlayerStatType.EnemyHits)
            {
                // The hit counter starts again after every point, so leftover hits are never lost
                // until Reset.
                if (HitsPerPoint > 0 && ++_hits >= HitsPerPoint) { _hits = 0; Chore(FightKey, FightPerDay, true); }
            }
        }

        // Evenings pay better.
        static float NightBonus()
        {
            return EnvMan.instance != null && EnvMan.IsNight() ? Power.NightMul : 1f;
        }

        /// <summary>
        /// A parry is paid two fight points against the day cap.
        /// </summary>
        internal static void OnParry() { Chore(FightKey, FightPerDay, true); Chore(FightKey, FightPerDay, true); }   // the block is more work than the hit turned away

        internal static void OnMead() { Chore(MeadKey, MeadPerDay, true); Chore(MeadKey, MeadPerDay, true); }
        internal static void OnTrophy() { Chore(TrophyKey, TrophyPerDay, true); }

        // Damage taken, one point per HurtPerPoint.
        internal static void OnHurt(float damage)
        {
            if (damage <= 0f || HurtPerPoint <= 0f) return;
            _hurt += damage;
            while (_hurt >= HurtPerPoint) { _hurt -= HurtPerPoint; Chore(FightKey, FightPerDay, true); }
        }

        internal static void OnPlanted() { Chore(FarmKey, FarmPerDay); }

        // Foes a raven's gift has touched (blinded, marked, shadowed): their deaths are shared deeds,
        // a fight chore each, two for a boss.
        static readonly HashSet<ZDOID> Helped = new HashSet<ZDOID>();
        internal static void NoteHelp(ZDOID id) { if (!id.IsNone()) Helped.Add(id); }
        internal static void OnKilled(ZDOID id, bool boss) { if (!Helped.Remove(id)) return; Chore(HelpKey, HelpPerDay, true); if (boss) Chore(HelpKey, HelpPerDay, true); }

        // A judged fight: four stars earn a chore, five two.
        internal static void OnFightJudged(int stars) { for (int i = 3; i < stars; i++) Chore(SagaKey, SagaPerDay, true); }
        internal static void OnMeat() { Chore(MeatKey, MeatPerDay, true); }
        internal static void OnDefended() { Chore(HomeKey, HomePerDay, true); }
        internal static void OnHarshKill() { Chore(HarshKey, HarshPerDay, true); }

        // Why this grant happened, in the player's own words.
        static string Why(string key)
        {
            return key == CraftKey ? Lang.T("ремесло") : key == FarmKey ? Lang.T("господарство") : key == WorkKey ? Lang.T("робота") : key == FightKey ? Lang.T("бій") : key == MeadKey ? Lang.T("медовуха") : key == TrophyKey ? Lang.T("трофей") : key == WalkKey ? Lang.T("подорож")
                : key == HelpKey ? Lang.T("бій разом із вороном") : key == SagaKey ? Lang.T("бій як у сагах") : key == MeatKey ? Lang.T("м'ясна страва")
                : key == HomeKey ? Lang.T("захист дому") : key == HarshKey ? Lang.T("бій у лиху годину") : null;
        }

        // Remembered as "day:count" in the player's own custom data — the character survives restarts.
        static void Chore(string key, float perDay) { Chore(key, perDay, false); }
        // `munin`: which raven the grant is said by; Munin's grants get no night bonus.
        static void Chore(string key, float perDay, bool munin)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null || perDay <= 0f) return;
            // got stays -1 when there is no record yet, which the new-day check below treats as an
            // earlier day.
            int day = Day(), got = -1;
            float done = 0f;
            string raw;
            if (p.m_customData.TryGetValue(key, out raw))
            {
                string[] sp = raw.Split(':');
                // Invariant culture, so a decimal written on one locale still parses on another.
                if (sp.Length == 2 && int.TryParse(sp[0], out got)) float.TryParse(sp[1], NumberStyles.Float, CultureInfo.InvariantCulture, out done);
            }
            // A new day clears the tally; an older or broken record counts as nothing done.
            if (got < day) done = 0f;
            if (done >= perDay) return;

            // Max keeps the stored day from going backwards when Day() reads 0 without EnvMan.
            p.m_customData[key] = Mathf.Max(got, day) + ":" + (done + 1f).ToString(CultureInfo.InvariantCulture);
            Power.Earn(munin, munin ? 1f : NightBonus(), Why(key));
        }

        // A night slept through is paid once a day, on waking.
        internal static void Tick(Player p)
        {
            bool sleep = p.IsSleeping();
            if (sleep && !_wasSleeping) _sleptFrom = Day();
            // Pays only when the in-game day has moved on since falling asleep; a nap on the same
            // day earns nothing.
            if (!sleep && _wasSleeping && _sleptFrom >= 0 && Day() > _sleptFrom) Slept(p);
            _wasSleeping = sleep;
        }

        static void Slept(Player p)
        {
            int day = Day(), got;
            string raw;
            // At most once per day, even if sleep happens twice.
            if (p.m_customData.TryGetValue(SleptKey, out raw) && int.TryParse(raw, out got) && got >= day) return;
            p.m_customData[SleptKey] = day.ToString();
            // A share of the current maximum, not a flat amount.
            Power.Earn(false, Mathf.Round(Power.MaxWorn(false) * SleepShare), Lang.T("сон"));
            Trust.Deed(false, SleepTrust, Lang.T("сон"));
        }

        // Good bedding shortens the wait: halves at comfort 15.
        internal static float RestSeconds(Player p, float baseSeconds)
        {
            int c = RawComfort.Of(p);
            // Negative comfort is treated as 0; comfort 30 cuts the wait to a third.
            return baseSeconds / (1f + Mathf.Max(0, c) / 15f);
        }

        /// <summary>
        /// Fractional progress toward the next point is discarded here, not saved.
        /// </summary>
        internal static void Reset() { _wasSleeping = false; _sleptFrom = -1; _sailed = 0f; _walked = 0f; _hits = 0; _hurt = 0f; Helped.Clear(); }   // progress lives on the character; these are per-run trackers
    }

    // Older copy; 002_WeldaVex/src/HuginChores.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    [HarmonyPatch(typeof(PlayerProfile), "IncrementStat")]
    static class ChoreStatPatch
    {
        /// <summary>
        /// Harmony matches these parameters to IncrementStat's own by name.
        /// </summary>
        static void Postfix(PlayerStatType stat, float amount, bool cheated)
        { HuginChores.OnStat(stat, amount, cheated); Nicks.OnStat(stat, amount, cheated); }
    }
#endif
}
