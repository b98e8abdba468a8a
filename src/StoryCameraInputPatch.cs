/*
 * While StoryCamera.TakesPlayer is true, these two Harmony postfixes hold the player. One forces
 * PlayerController.TakeInput to report false, and the other hides the HUD after every Hud.Update.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
// While a shot holds the camera or the screen is held, the character takes no input.
[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class StoryCameraInputPatch
{
    private static void Postfix(ref bool __result)
    {
        try { if (StoryCamera.TakesPlayer) __result = false; }
        catch (Exception e) { PatchGuard.Fail("StoryCameraInputPatch", e); }
    }
}

// ... and the HUD stays out of the picture.
[HarmonyPatch(typeof(Hud), "Update")]
internal static class StoryCameraHudPatch
{
    private static readonly Action<Hud, bool> SetVisible = Hide();

    /// <summary>
    /// Binds the private Hud.SetVisible once; if it is missing or won't bind, null makes the
    /// postfix do nothing.
    /// </summary>
    private static Action<Hud, bool> Hide()
    {
        MethodInfo m = AccessTools.Method(typeof(Hud), "SetVisible");
        try
        {
            return m != null ? (Action<Hud, bool>)Delegate.CreateDelegate(typeof(Action<Hud, bool>), m) : null;
        }
        catch (Exception e)
        {
            Story.Log("camera: Hud.SetVisible not usable, the HUD stays in shots: " + e.Message);
            return null;
        }
    }

    private static void Postfix(Hud __instance)
    {
        // Runs after each Hud.Update, so the hide is applied again on every frame the player is
        // held.
        if (!StoryCamera.TakesPlayer || SetVisible == null) return;
        try { SetVisible(__instance, false); }
        catch (Exception e) { PatchGuard.Fail("StoryCameraHudPatch", e); }
    }
}
}
