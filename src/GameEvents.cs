/*
 * Three Harmony patches pass world edits on to NpcBase and LocParts. A Piece that wakes or is
 * destroyed sends its position to NpcBase.Touched with radius 6 and to LocParts.PieceChanged. A
 * heightmap poke that is not paint-only sends the heightmap position and half its world width to
 * NpcBase.LandTouched. Each patch catches its own exceptions and reports them to PatchGuard.Fail
 * under the patch name.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(Piece), "Awake")]
    static class NpcBasePieceIn
    {
        static void Postfix(Piece __instance)
        {
            try
            {
                // Skipped while ZNetView.m_forceDisableInit is set.
                if (!(ZNetView.m_forceDisableInit)) { NpcBase.Touched(__instance.transform.position, 6f); LocParts.PieceChanged(__instance.transform.position); }
            }
            catch (Exception e) { PatchGuard.Fail("NpcBasePieceIn", e); }
        }
    }

    [HarmonyPatch(typeof(Piece), "OnDestroy")]
    static class NpcBasePieceOut
    {
        /// <summary>
        /// Resolved once per class load; NameToLayer gives -1 when no such layer exists.
        /// </summary>
        private static readonly int Ghost = LayerMask.NameToLayer("ghost");

        static void Prefix(Piece __instance)
        {
            try
            {
                // Ghost-layer pieces are skipped.
                if (__instance.gameObject.layer != Ghost) { NpcBase.Touched(__instance.transform.position, 6f); LocParts.PieceChanged(__instance.transform.position); }
            }
            catch (Exception e) { PatchGuard.Fail("NpcBasePieceOut", e); }
        }
    }

    [HarmonyPatch(typeof(Heightmap), "Poke")]
    static class NpcBaseLand
    {
        static void Postfix(Heightmap __instance, bool paintOnly)
        {
            try
            {
                // Paint-only pokes are skipped; for m_width 64 and m_scale 1 the radius is 32.
                if (!paintOnly) NpcBase.LandTouched(__instance.transform.position, __instance.m_width * __instance.m_scale * 0.5f);
            }
            catch (Exception e) { PatchGuard.Fail("NpcBaseLand", e); }
        }
    }
}
