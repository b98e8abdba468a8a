using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Keeps raids and random events out of the places of the story: a point is
    /// refused when it lies within a place's no-build radius or reach, plus a
    /// margin.
    /// </summary>
    internal static class LocNoRaid
    {
        /// <summary>
        /// How far beyond a place's own radius events are still kept out.
        /// </summary>
        internal static float RaidClear = 40f;

        /// <summary>Is the point in a place of the story's own.</summary>
        internal static bool At(Vector3 point)
        {
            foreach (Loc l in Locs.All)
            {
                // A place with no known position on the map cannot refuse any point.
                if (!l.Where(out Vector3 at, out Quaternion place)) continue;
                float within = Mathf.Max(l.NoBuild, l.Reach()) + RaidClear;
                // Only the horizontal distance counts: a place with radius 20 keeps events out to
                // 60 units at any height.
                if (Utils.DistanceXZ(point, at) < within) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// RandEventSystem.GetValidEventPoints is where raids and the game's random
    /// events get their spots; the ones in a place of the story are removed.
    /// </summary>
    [HarmonyPatch(typeof(RandEventSystem), "GetValidEventPoints")]
    internal static class LocNoRaidPatch
    {
        private static void Postfix(List<Vector3> __result)
        {
            try
            {
                // A null or empty list is left as it is.
                if (__result == null || __result.Count == 0) return;
                int before = __result.Count;
                // Removed in place from the list the game gets back, so the refused spots are
                // never offered to it.
                __result.RemoveAll(LocNoRaid.At);
                if (__result.Count != before && Plugin.Instance != null)
                    Plugin.Instance.Log("Raid: " + (before - __result.Count) + " spot(s) in a place of the story not offered to it");
            }
            catch (System.Exception e) { PatchGuard.Fail("LocNoRaidPatch", e); }
        }
    }
}
