using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // The comfort level as the game itself works it out. Other mods may change the result of
    // SE_Rested.CalculateComfortLevel; an early postfix records the value while we are asking, and
    // that value is returned instead of whatever came back after every patch had run.
    internal static class RawComfort
    {
        // Nothing recorded yet.
        private const int None = int.MinValue;
        /// <summary>
        /// At is not re-entrant: a nested call would reset _seen and clear _asking for the outer
        /// call.
        /// </summary>
        private static bool _asking;
        private static int _seen;

        internal static int At(bool roof, Vector3 pos)
        {
            _asking = true;
            // The sentinel tells "the postfix never ran" apart from any real level, so the patched
            // result is used as a fallback.
            _seen = None;
            try
            {
                int named = SE_Rested.CalculateComfortLevel(roof, pos);
                // Falls back to the value after all patches when the postfix did not run.
                return _seen == None ? named : _seen;
            }
            finally
            {
                // Cleared in finally, so a throw inside the game call cannot leave later calls
                // recording.
                _asking = false;
            }
        }

        // The raw comfort where the player stands; 0 without a player.
        internal static int Of(Player p)
        {
            return p == null ? 0 : At(p.InShelter(), p.transform.position);
        }

        // Called by the postfix with the result it saw; kept only while At is asking.
        internal static void Seen(int value)
        {
            if (_asking)
            {
                _seen = value;
            }
        }
    }

    // Runs early and before the named mod's patch, so it sees the comfort level before that mod changes it.
    [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.CalculateComfortLevel), new[] { typeof(bool), typeof(Vector3) })]
    internal static class RawComfortPatch
    {
        // Priority 800 runs this postfix ahead of normal ones, and HarmonyBefore also orders it
        // before the named patch.
        [HarmonyPriority(800), HarmonyBefore("treextr.pathofvalheiman")]
        private static void Postfix(int __result)
        {
            RawComfort.Seen(__result);
        }
    }
}
