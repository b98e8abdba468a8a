/*
 * Reads the comfort level that SE_Rested.CalculateComfortLevel produced before later postfixes
 * changed it. At raises a flag and calls the method. A postfix set to run first, and ordered ahead
 * of another patch's Harmony id, hands its __result to Seen, which keeps it only while the flag is
 * up. If no postfix reported, the method's own return is used.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>The comfort level as the game itself computed it, before other patches changed the result.</summary>
    internal static class RawComfort
    {
        private const int None = int.MinValue;
        private static bool _asking;
        private static int _seen;

        internal static int At(bool roof, Vector3 pos)
        {
            _asking = true;
            // Reset on every call so a value seen during an earlier call is never returned for
            // this one.
            _seen = None;
            int result;
            try
            {
                result = SE_Rested.CalculateComfortLevel(roof, pos);
            }
            finally
            {
                // Cleared even when the call throws, so the game's own later comfort checks are
                // not recorded.
                _asking = false;
            }
            return _seen == None ? result : _seen;
        }

        internal static int Of(Player p)
        {
            if (p == null) return 0;
            return At(p.InShelter(), p.transform.position);
        }

        internal static void Seen(int value)
        {
            if (_asking) _seen = value;
        }
    }

    [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", new Type[] { typeof(bool), typeof(Vector3) })]
    internal static class RawComfortPatch
    {
        [HarmonyBefore(new string[] { "example.pathofvalheiman" })]
        [HarmonyPriority(Priority.First)]
        private static void Postfix(int __result)
        {
            RawComfort.Seen(__result);
        }
    }
}
