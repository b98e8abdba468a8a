/*
 * Finds the networked flying bird closest to a player: a Harmony postfix on the bird's Awake, or
 * Start if Awake is absent, registers each instance in a shared list that Near prunes and scans.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

/// <summary>Жива карта пернатих у світі: найближчий RandomFlyingBird у межах Range.</summary>
internal static class WorldBirds
{
  internal static float Range = 40f;
  internal static readonly List<RandomFlyingBird> All = new();

  internal static bool Near(Player p, out ZDOID id)
  {
    id = ZDOID.None;
    All.RemoveAll(b => b == null); // знищені — геть зі списку
    // The bound starts at Range squared, so only birds strictly inside Range count; for example,
    // Range 40 gives 1600, and a valid bird at 30 m lowers the bound to 900.
    float best = Range * Range;
    foreach (var b in All)
    {
      if (!b.gameObject.activeInHierarchy) continue;
      float d = (b.transform.position - p.transform.position).sqrMagnitude;
      if (d >= best) continue;
      var nv = b.GetComponent<ZNetView>();
      if (nv == null || !nv.IsValid()) continue;
      best = d; id = nv.GetZDO().m_uid;
    }
    return id != ZDOID.None;
  }
}

/// <summary>Реєстр пернатих: Awake (або Start) → у реєстр.</summary>
[HarmonyPatch]
internal static class WorldBirdsPatch
{
  private static System.Reflection.MethodBase TargetMethod() =>
    AccessTools.Method(typeof(RandomFlyingBird), "Awake")
    ?? AccessTools.Method(typeof(RandomFlyingBird), "Start");

  /// <summary>
  /// Patching is skipped when neither method exists.
  /// </summary>
  private static bool Prepare() => TargetMethod() != null;

  private static void Postfix(RandomFlyingBird __instance)
  {
    if (__instance != null && !WorldBirds.All.Contains(__instance)) WorldBirds.All.Add(__instance);
  }
}
