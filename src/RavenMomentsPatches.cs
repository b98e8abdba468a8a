/*
 * Harmony patches that report game events near the local player to Memory. These events are fall
 * damage, a nearby taming, setting a spawn point, a tombstone boost and picking up a listed metal
 * for the first time. Patches that resolve their target by name use Prepare, so Harmony skips them
 * when the method or a needed field is missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Патчі нових моментів: важке падіння, приручення, дім, могила, метал.

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class FallMemoryPatch
    {
        /// <summary>
        /// Highest altitude reached since leaving the ground, used to derive the fall height.
        /// </summary>
        private static readonly FieldInfo MaxAir = AccessTools.Field(typeof(Character), "m_maxAirAltitude");

        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null || hit.m_hitType != HitData.HitType.Fall) return;
                if (__instance != Player.m_localPlayer || MaxAir == null) return;
                // The height fallen is the peak minus the current height, e.g. peak 50 and landing
                // at 38 gives 12.
                float from = (float)MaxAir.GetValue(__instance) - __instance.transform.position.y;
                Memory.OnFall(from);
            }
            catch (Exception e) { PatchGuard.Fail("FallMemoryPatch", e); }
        }
    }

    [HarmonyPatch]
    internal static class TameMemoryPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Tameable), "Tame");
        }
        /// <summary>
        /// Returning false makes Harmony skip this patch instead of failing.
        /// </summary>
        private static bool Prepare() { return TargetMethod() != null; }

        private static void Postfix(Tameable __instance)
        {
            Player lp = Player.m_localPlayer;
            if (lp == null || __instance == null) return;
            // Only tames within 30 units of the local player are remembered.
            if (Vector3.Distance(lp.transform.position, __instance.transform.position) > 30f) return;
            Character c = __instance.GetComponent<Character>();
            if (c != null) Memory.OnTame(HitInfo.Token(c));
        }
    }

    [HarmonyPatch]
    internal static class HomeMemoryPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(PlayerProfile), "SetCustomSpawnPoint");
        }
        private static bool Prepare() { return TargetMethod() != null; }

        private static void Postfix()
        {
            Memory.OnHome(Player.m_localPlayer);
        }
    }

    [HarmonyPatch]
    internal static class TombMemoryPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(TombStone), "GiveBoost");
        }
        private static bool Prepare() { return TargetMethod() != null; }

        private static void Postfix()
        {
            Memory.OnTomb();
        }
    }

    [HarmonyPatch]
    internal static class MetalMemoryPatch
    {
        private static readonly FieldInfo Known = AccessTools.Field(typeof(Player), "m_knownMaterial");

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Player), "AddKnownItem");
        }
        private static bool Prepare() { return TargetMethod() != null && Known != null; }

        /// <summary>
        /// Runs as a Prefix so the known set is checked before AddKnownItem changes it. Metals are
        /// matched by prefab name, and first discovery by the shared item name.
        /// </summary>
        private static void Prefix(Player __instance, ItemDrop.ItemData item)
        {
            if (__instance != Player.m_localPlayer || item == null
                || item.m_dropPrefab == null || item.m_shared == null) return;
            string dropName = item.m_dropPrefab.name;
            if (!Memory.Metals.ContainsKey(dropName)) return;
            var known = Known.GetValue(__instance) as HashSet<string>;
            if (known != null && known.Contains(item.m_shared.m_name)) return;
            Memory.OnMetal(__instance, dropName);
        }
    }
}
