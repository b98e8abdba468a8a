using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex {
  // Trust and power the player earns just by living, and a rest that is shorter for
  // a nicer place to sleep.
  internal static class HuginChores {
    internal static float SleepShare = 0.15f, SleepTrust = 10f;
    internal static float CraftPerDay = 50f, FarmPerDay = 50f, WorkPerDay = 40f, FightPerDay = 50f;
    internal static int HitsPerPoint = 6;
    internal static float HurtPerPoint = 30f;
    internal static float SailMeters = 200f;

    private const string CraftKey = "RavenWatch_craft";
    private const string FarmKey = "RavenWatch_farm";
    private const string WorkKey = "RavenWatch_work";
    private const string FightKey = "RavenWatch_fight";
    private const string MeadKey = "RavenWatch_mead";
    private const string TrophyKey = "RavenWatch_trophy";
    private const string WalkKey = "RavenWatch_walk";

    // Game stat counters grouped by the chore they stand for.
    private static readonly HashSet<PlayerStatType> Craft = new HashSet<PlayerStatType> {
      (PlayerStatType)1, (PlayerStatType)111,
    };
    private static readonly HashSet<PlayerStatType> Work = new HashSet<PlayerStatType> {
      (PlayerStatType)28, (PlayerStatType)36, (PlayerStatType)38,
    };
    private static readonly HashSet<PlayerStatType> Farm = new HashSet<PlayerStatType> {
      (PlayerStatType)123, (PlayerStatType)124, (PlayerStatType)125,
      (PlayerStatType)126, (PlayerStatType)76, (PlayerStatType)77,
    };

    internal static float WalkMeters = 500f;
    internal static float WalkPerDay = 30f;
    internal static float MeadPerDay = 10f;
    internal static float TrophyPerDay = 10f;

    private static int _hits;
    private static float _hurt;
    private static float _walked;
    private static float _sailed;

    private static int Day() { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; }

    // Turns the game's own stat counters into chores; cheated increments count for nothing.
    internal static void OnStat(PlayerStatType stat, float amount, bool cheated) {
      if (cheated) return;
      // Sailing: every SailMeters sailed earns a point of power, more at night.
      if (stat == (PlayerStatType)19) {
        _sailed += Mathf.Max(0f, amount);
        // The loop pays every full SailMeters in one long increment and keeps the remainder; a
        // zero SailMeters never loops.
        while (SailMeters > 0f && _sailed >= SailMeters) { _sailed -= SailMeters; Power.Earn(false, NightBonus(), "плавання", false); }
        return;
      }
      // Walking or running: every WalkMeters is one travel chore.
      if (stat == (PlayerStatType)17 || stat == (PlayerStatType)18) {
        _walked += Mathf.Max(0f, amount);
        while (WalkMeters > 0f && _walked >= WalkMeters) { _walked -= WalkMeters; Chore(WalkKey, WalkPerDay); }
        return;
      }
      if (Craft.Contains(stat)) { Chore(CraftKey, CraftPerDay); return; }
      if (Farm.Contains(stat)) { Chore(FarmKey, FarmPerDay); return; }
      if (Work.Contains(stat)) { Chore(WorkKey, WorkPerDay); return; }
      // This stat counts as two work chores, each still under the daily cap.
      if ((int)stat == 160) { Chore(WorkKey, WorkPerDay); Chore(WorkKey, WorkPerDay); return; }
      // Every HitsPerPoint enemy hits are one fight chore.
      if (stat == (PlayerStatType)5 && HitsPerPoint > 0 && ++_hits >= HitsPerPoint) {
        _hits = 0;
        Chore(FightKey, FightPerDay, true);
      }
    }

    private static float NightBonus() {
      if (EnvMan.instance == null || !EnvMan.IsNight()) return 1f;
      return Power.NightMul;
    }

    internal static void OnParry() { Chore(FightKey, FightPerDay, true); Chore(FightKey, FightPerDay, true); }
    internal static void OnMead() { Chore(MeadKey, MeadPerDay, true); Chore(MeadKey, MeadPerDay, true); }
    internal static void OnTrophy() { Chore(TrophyKey, TrophyPerDay, true); }

    internal static void OnHurt(float damage) {
      if (damage <= 0f || HurtPerPoint <= 0f) return;
      _hurt += damage;
      // Large damage pays several points at once; the remainder carries to the next hit.
      while (_hurt >= HurtPerPoint) {
        _hurt -= HurtPerPoint;
        Chore(FightKey, FightPerDay, true);
      }
    }

    internal static void OnPlanted() {
      Chore(FarmKey, FarmPerDay);
    }

    // The reason shown with the power a chore earns.
    private static string Why(string key) {
      if (key == CraftKey) return "ремесло";
      if (key == FarmKey) return "господарство";
      if (key == WorkKey) return "робота";
      if (key == FightKey) return "бій";
      if (key == MeadKey) return "медовуха";
      if (key == TrophyKey) return "трофей";
      if (key == WalkKey) return "подорож";
      return null;
    }

    private static void Chore(string key, float perDay) {
      Chore(key, perDay, false);
    }

    // A chore earns a point at most perDay times a day, stored as "day:count" under
    // its key. Munin's points are plain; Hugin's get the night bonus.
    private static void Chore(string key, float perDay, bool munin) {
      Player p = Player.m_localPlayer;
      if (p == null || p.m_customData == null || perDay <= 0f) return;
      int day = Day();
      int have = -1;
      float got = 0f;
      string raw;
      if (p.m_customData.TryGetValue(key, out raw)) {
        var x = raw.Split(':');
        // Malformed text leaves have at -1, which makes the day look new.
        if (x.Length == 2 && int.TryParse(x[0], out have)) float.TryParse(x[1], NumberStyles.Float, CultureInfo.InvariantCulture, out got);
      }
      // A stored day earlier than today resets the count.
      if (have < day) got = 0f;
      if (got >= perDay) return;
      // Max keeps the stored day from moving backward, for example "12:3" after the fourth chore
      // becomes "12:4".
      p.m_customData[key] = Mathf.Max(have, day) + ":" + (got + 1f).ToString(CultureInfo.InvariantCulture);
      Power.Earn(munin, munin ? 1f : NightBonus(), Why(key), false);
    }

    // Sleeping through the night: the day changed while the character slept.
    private static bool _wasSleeping;
    private static int _sleptFrom = -1;
    private const string SleptKey = "RavenWatch_sleptDay";

    internal static void Tick(Player p) {
      bool sleeping = p.IsSleeping();
      if (sleeping && !_wasSleeping) _sleptFrom = Day();
      // Only a sleep that spans a day change counts.
      if (!sleeping && _wasSleeping && _sleptFrom >= 0 && Day() > _sleptFrom) Slept(p);
      _wasSleeping = sleeping;
    }

    private static void Slept(Player p) {
      int day = Day();
      int done;
      string raw;
      // Paid at most once per day even if the player sleeps again.
      if (p.m_customData.TryGetValue(SleptKey, out raw) && int.TryParse(raw, out done) && done >= day) return;
      p.m_customData[SleptKey] = day.ToString();
      // Once a day: a share of the most power Hugin can hold, and some trust.
      Power.Earn(false, Mathf.Round(Power.MaxWorn(false) * SleepShare), "сон", false);
      Trust.Deed(false, SleepTrust, "сон");
    }

    // A rest is shorter the more comfortable the place: the wait is divided by
    // 1 + comfort / 15.
    internal static float RestSeconds(Player p, float baseSeconds) {
      int comfort = p != null ? p.GetComfortLevel() : 0;
      // With comfort 15 a 60 second rest becomes 30; negative comfort is treated as zero.
      return baseSeconds / (1f + Mathf.Max(0, comfort) / 15f);
    }

    internal static void Reset() {
      _wasSleeping = false;
      _sleptFrom = -1;
      _sailed = 0f;
      _walked = 0f;
      _hits = 0;
      _hurt = 0f;
    }
  }

  [HarmonyPatch(typeof(PlayerProfile), "IncrementStat")]
  internal static class ChoreStatPatch {
    private static void Postfix(PlayerStatType stat, float amount, bool cheated) {
      HuginChores.OnStat(stat, amount, cheated);
      Nicks.OnStat(stat, amount, cheated);
    }
  }

  // A placed piece that is a plant counts as farming.
  [HarmonyPatch(typeof(Player), "PlacePiece")]
  internal static class ChorePlantPatch {
    private static void Postfix(Player __instance, Piece piece, bool cheated) {
      if (cheated || piece == null || __instance != Player.m_localPlayer) return;
      if (piece.GetComponent<Plant>() != null) HuginChores.OnPlanted();
    }
  }
}
