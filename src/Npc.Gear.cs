/*
 * Harmony patches hand Container Save and Load to the NpcGear registered for that container in
 * NpcGear.Boxes, leaving other containers to the game, and make IsWeaponLoaded report true for
 * humanoids that NpcActor.Of resolves.
 */
using System; using HarmonyLib; using UnityEngine;

namespace WeldaVex {

    // ------------------------------------------------------------------ persistence (Container.Save/Load redirected to the NPC's gear)

    [HarmonyPatch(typeof(Container), "Save")]
    internal static class NpcGearKeepPatch {
        private static bool Prefix(Container __instance) {
            NpcGear gear;
            // Returning false skips the game's Save, so the gear's Keep replaces it; checking
            // Count first avoids a lookup when no gear is registered.
            if (NpcGear.Boxes.Count == 0 || !NpcGear.Boxes.TryGetValue(__instance, out gear)) return true;
            gear.Keep();
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), "Load")]
    internal static class NpcGearReadPatch {
        private static bool Prefix(Container __instance) {
            NpcGear gear;
            if (NpcGear.Boxes.Count == 0 || !NpcGear.Boxes.TryGetValue(__instance, out gear)) return true;
            gear.Read();
            return false;
        }
    }

    // ------------------------------------------------------------------ Valheim treats npcs as loaded weapon bearers

    [HarmonyPatch(typeof(Humanoid), "IsWeaponLoaded")]
    internal static class NpcLoadedPatch {
        private static void Postfix(Humanoid __instance, ref bool __result) {
            // Only turns false into true; the cast makes the null test use Unity's equality, and
            // an exception keeps the game's result.
            try { if (!__result && NpcActor.Live.Count > 0 && (UnityEngine.Object)NpcActor.Of(__instance) != null) __result = true; }
            catch (Exception ex) { PatchGuard.Fail("NpcLoadedPatch", ex); }
        }
    }
}
