using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Logs when a game raven carrying one of our texts arrives or leaves.
// Each line also records the raven's state: whether it is under a roof, the time since its last
// teleport, whether it stands on something, and which text it would show next.
//
// `Raven.Spawn` and `Raven.FlyAway` are patched, so every arrival and departure is seen, whatever
// code started it. Visits with texts that are not ours are not logged.

namespace WeldaVex
{
    internal static class RavenVisitLog
    {
        internal static bool Ours(Raven.RavenText t)
        {
            return t != null && t.m_key != null && t.m_key.StartsWith("WeldaVex_");
        }

        /// <summary>
        /// Looked up once by name; each lookup may be null, and Why then falls back to a default
        /// for that part.
        /// </summary>
        private static readonly FieldInfo SinceTeleport = AccessTools.Field(typeof(Raven), "m_timeSinceTeleport");
        private static readonly FieldInfo Ground = AccessTools.Field(typeof(Raven), "m_groundObject");
        private static readonly MethodInfo UnderRoof = AccessTools.Method(typeof(Raven), "IsUnderRoof");
        private static readonly MethodInfo BestText = AccessTools.Method(typeof(Raven), "GetBestText");

        internal static string Why(Raven r)
        {
            // A reflection failure ends up in the log line instead of escaping into the patched
            // game method.
            try
            {
                // -1 marks a missing field and prints as "-1.0".
                var since = SinceTeleport != null ? (float)SinceTeleport.GetValue(r) : -1f;
                var roof = UnderRoof != null && (bool)UnderRoof.Invoke(r, null);
                // If the field cannot be found, the raven is reported as standing on something.
                var hoisted = Ground == null || (Ground.GetValue(r) as GameObject) != null;
                var text = BestText != null ? BestText.Invoke(r, null) as Raven.RavenText : null;
                return "under roof " + roof + ", " + since.ToString("0.0") + " s since last puff, stands on something "
                    + hoisted + ", next text " + (text != null ? text.m_key : "none");
            }
            catch (Exception e) { return "(" + e.Message + ")"; }
        }

        internal static void Log(string s)
        {
            // Does nothing until the plugin instance exists.
            if (Plugin.Instance != null) Plugin.Instance.Log(s);
        }
    }

    [HarmonyPatch(typeof(Raven), "Spawn")]
    internal static class RavenVisitSpawnLog
    {
        /// <summary>
        /// A prefix, so the state is read before Spawn changes it.
        /// </summary>
        private static void Prefix(Raven __instance, Raven.RavenText text, bool forceTeleport)
        {
            if (!RavenVisitLog.Ours(text)) return;
            RavenVisitLog.Log("Game raven arrives with " + text.m_key + ": "
                + (forceTeleport ? "in a puff (told to)" : "flying in, unless static and under a roof")
                + " — " + RavenVisitLog.Why(__instance));
        }
    }

    [HarmonyPatch(typeof(Raven), "FlyAway")]
    internal static class RavenVisitFlyAwayLog
    {
        // FlyAway can be called again and again for the same raven; a repeat within five seconds is not logged.
        private static Raven _last;
        private static float _at;

        private static void Postfix(Raven __instance, bool forceTeleport, bool __runOriginal)
        {
            // Skip when another prefix stopped FlyAway from running, so only departures that
            // really happened are logged.
            if (!__runOriginal || !RavenVisitLog.Ours(Plugin.CurrentText.Invoke(__instance))) return;
            // The five-second window is per raven: a different raven is logged at once and becomes
            // the new one to compare against.
            if (__instance == _last && Time.time - _at < 5f) return;
            _last = __instance;
            _at = Time.time;
            RavenVisitLog.Log("Game raven leaves: " + (forceTeleport ? "in a puff (told to)" : "flying off, unless under a roof")
                + " — " + RavenVisitLog.Why(__instance));
        }
    }
}
