using HarmonyLib;

namespace WeldaVex
{
    // while building, the game starts without its intro cinematics
    [HarmonyPatch(typeof(CinematicsManager), "Awake")]
    internal static class AuthorNoIntroPatch
    {
        private static void Postfix(CinematicsManager __instance)
        {
            // Only in build mode; otherwise the game's intro settings stay as they are.
            if (!Blueprint.On) return;
            __instance.m_introOnStartup = false;
            __instance.m_introOnNewWorld = false;
        }
    }
}
