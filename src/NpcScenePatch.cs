using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

// Registers the NPC prefab with the scene when it loads.
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class NpcScenePatch
{
    /// <summary>
    /// Runs after the scene's own Awake; a failed registration is logged so the scene still
    /// finishes loading.
    /// </summary>
    private static void Postfix(ZNetScene __instance)
    {
        try { Npcs.Register(__instance); }
        catch (Exception e) { Npcs.Log("register: " + e); }
    }
}
