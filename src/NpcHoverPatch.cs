/*
 * Three Harmony postfixes change what the game shows for NPC folk. Hover text and hover name are
 * replaced by the actor's own, and the enemy bar over immortal folk is hidden in the cases below.
 * Each one reports exceptions to PatchGuard.Fail and assigns __result last, so a throw leaves the
 * game's value in place.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

// Folk supply their own hover text and hover name.
[HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
internal static class NpcHoverTextPatch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        // With no live folk the lookup is skipped.
        if (NpcActor.Live.Count == 0) return;
        try
        {
            // A null from Of keeps the game's own text.
            var actor = NpcActor.Of(__instance);
            if (actor != null) __result = actor.GetHoverText();
        }
        catch (Exception e) { PatchGuard.Fail(nameof(NpcHoverTextPatch), e); }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
internal static class NpcHoverNamePatch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        if (NpcActor.Live.Count == 0) return;
        try
        {
            var actor = NpcActor.Of(__instance);
            if (actor != null) __result = actor.GetHoverName();
        }
        catch (Exception e) { PatchGuard.Fail(nameof(NpcHoverNamePatch), e); }
    }
}

// The enemy bar is hidden over immortal folk, unless they are in need and
// not down.
[HarmonyPatch(typeof(EnemyHud), "TestShow")]
internal static class NpcHudPatch
{
    private static void Postfix(Character c, ref bool __result)
    {
        try
        {
            // Only a bar the game already means to show is reconsidered, so this patch never turns
            // one on.
            if (__result && c != null && NpcActor.Live.Count > 0 && NpcActor.Immortal(c))
            {
                if (!NpcRescueHits.InNeed(NpcActor.Of(c)) || NpcVitals.IsDown(c)) __result = false;
            }
        }
        catch (Exception e) { PatchGuard.Fail(nameof(NpcHudPatch), e); }
    }
}
