using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Swallows the "Hide" button while the home key is held and the player
    // looks at a perch, or for a few seconds after the home key marked it.
    [HarmonyPatch(typeof(ZInput), "GetButtonDown", new System.Type[] { typeof(string) })]
    internal static class HomeKeyPatch
    {
        private static void Postfix(string __0, ref bool __result)
        {
            // Only a Hide press that would register is considered.
            if (!__result || __0 != "Hide") return;
            try
            {
                // Once a press is swallowed, every later query for Hide in the same frame is
                // swallowed too.
                if (Home.HideEaten == Time.frameCount)
                {
                    __result = false;
                    return;
                }
                Player me = Player.m_localPlayer;
                KeyboardShortcut key = RavenKeys.Get("home");
                bool looking = me != null && key.MainKey != KeyCode.None && RavenKeys.Held(key.MainKey)
                               && Home.LookingAtPerch(me);
                // Unscaled time, so pause or slowed time does not stretch the 3 s window.
                bool recent = Home.HideMark > 0f && Time.unscaledTime - Home.HideMark < 3f;
                if (!looking && !recent)
                {
                    Home.HideLeaked(me, key);
                    return;
                }
                __result = false;
                // Clearing the mark lets each mark swallow one press.
                Home.HideMark = 0f;
                Home.HideEaten = Time.frameCount;
            }
            catch
            {
            }
        }
    }
}
