using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Runs after the player places a piece. Cheated placements and pieces placed by
    // anyone other than the local player are ignored, so only real plantings count.
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class ChorePlantPatch
    {
        private static void Postfix(Player __instance, Piece piece, bool cheated)
        {
            // Cheated placements, null pieces and placements by other players are skipped, so only
            // the local player's real plantings count.
            if (cheated || piece == null || __instance != Player.m_localPlayer) return;
            // Only pieces carrying a Plant component count as a planting.
            if (piece.GetComponent<Plant>() != null) HuginChores.OnPlanted();
        }
    }
}
