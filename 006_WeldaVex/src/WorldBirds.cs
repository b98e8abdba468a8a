/*
 * Keeps a registry of flying birds and finds the nearest one to a player. A Harmony postfix on the
 * bird's Awake, or on Start if there is no Awake, adds each new bird to All. Near then scans that
 * list.
 */
using System.Collections.Generic;
using System.Reflection; // для Prepare()
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

internal static class WorldBirds
{
    internal static float Range = 40f; // наскільки далеко бачить ворон

    internal static readonly List<RandomFlyingBird> All = new List<RandomFlyingBird>();

    /// <summary>
    /// Returns true with the network ID of the closest active bird within Range that has a valid
    /// ZNetView. It returns false when no bird qualifies.
    /// </summary>
    internal static bool Near(Player p, out ZDOID id)
    {
        id = ZDOID.None;
        // Unity-destroyed birds compare equal to null, so they are pruned before the scan.
        All.RemoveAll(new System.Predicate<RandomFlyingBird>((RandomFlyingBird b) => b == null));
        // Squared limit. It shrinks to each accepted bird's distance, so only nearer birds replace
        // it. With Range 40 the limit is 1600; a bird at 30 m sets it to 900, and a later bird at
        // 35 m (1225) is skipped.
        float num = Range * Range;
        foreach (RandomFlyingBird item in All)
        {
            if (!item.gameObject.activeInHierarchy)
            {
                continue;
            }
            float sqrMagnitude = (item.transform.position - p.transform.position).sqrMagnitude;
            if (sqrMagnitude >= num)
            {
                continue;
            }

            ZNetView component = item.GetComponent<ZNetView>();
            if (!(component == null) && component.IsValid())
            {
                num = sqrMagnitude;
                id = component.GetZDO().m_uid;
            }
        }

        return id != ZDOID.None;
    }
}

[HarmonyPatch]
internal static class WorldBirdsPatch
{
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(typeof(RandomFlyingBird), "Awake") ?? AccessTools.Method(typeof(RandomFlyingBird), "Start");
    }

    /// <summary>
    /// Returning false makes Harmony skip this patch when neither method exists.
    /// </summary>
    private static bool Prepare()
    {
        return TargetMethod() != null;
    }

    private static void Postfix(RandomFlyingBird __instance)
    {
        // The Contains check keeps a bird from being listed twice.
        if (!(__instance == null) && !WorldBirds.All.Contains(__instance))
        {
            WorldBirds.All.Add(__instance);
        }
    }
}
