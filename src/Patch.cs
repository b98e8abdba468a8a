/*
 * Hooks the game's Chat through Harmony so that a talker with raven speech counts as having a
 * visible dialog, and clearing that talker's NPC text also clears its raven speech.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(Chat), nameof(Chat.IsDialogVisible))]
    internal static class RavenSpeechVisiblePatch
    {
        static void Postfix(GameObject talker, ref bool __result)
        {
            if (!__result && RavenSpeech.Has(talker)) __result = true;
        }
    }

    [HarmonyPatch(typeof(Chat), nameof(Chat.ClearNpcText), new Type[] { typeof(GameObject) })]
    internal static class RavenSpeechClearPatch
    {
        static void Prefix(GameObject talker) { RavenSpeech.Clear(talker); }
    }
}
