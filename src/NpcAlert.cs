using UnityEngine;

namespace WeldaVex
{
    /// Whether someone is shaken right now: in a fight, frightened, or fought not long ago.
    internal static class NpcAlert
    {
        /// How long after a fight someone still counts as shaken, in seconds.
        internal static float AfterFight = 8f;

        internal static bool On(NpcActor a)
        {
            if (!a) return false;
            // Someone in a fight plan counts as shaken whatever their feelings say.
            if (NpcMind.LayerNow(a) == NpcMind.Layer.Fight) return true;
            if (NpcFeel.Of(a, out string k, out _) && k == "fright") return true;
            // FoughtOf is compared as time since the last fight, so it counts only within
            // AfterFight seconds.
            return NpcMind.FoughtOf(a, out _, out _) < AfterFight;
        }
    }
}
