using System;
using HarmonyLib;

namespace WeldaVex
{
    // ── The card's thing with the music.
    //
    // The game's own track roll (MusicMan.UpdateCurrentMusic) stands down
    // while the card holds the music; its ambience and sound effects are
    // passed through Audio as well

    [HarmonyPatch(typeof(MusicMan), "UpdateCurrentMusic")]
    internal static class AudioMusicPick
    {
        /// <summary>
        /// Returning false skips the game's own track choice for as long as the music is held.
        /// </summary>
        private static bool Prefix() { return !Audio.MusicHeld; }
    }

    [HarmonyPatch(typeof(MusicMan), "Update")]
    internal static class AudioMusicMix
    {
        private static void Postfix(MusicMan __instance)
        {
            // Every hook catches its own error, so a fault in Audio never breaks the game's
            // update.
            try { Audio.GameMusicAfter(__instance); }
            catch (Exception e) { PatchGuard.Fail("AudioMusicMix", e); }
        }
    }

    [HarmonyPatch(typeof(AudioMan), "Update")]
    internal static class AudioAmbientUpdate
    {
        private static void Prefix()
        {
            try { Audio.AmbientBefore(); }
            catch (Exception e) { PatchGuard.Fail("AudioAmbientUpdate", e); }
        }

        private static void Postfix(AudioMan __instance)
        {
            try { Audio.AmbientAfter(__instance); }
            catch (Exception e) { PatchGuard.Fail("AudioAmbientUpdate", e); }
        }
    }

    // the ambience is also handled around FixedUpdate
    [HarmonyPatch(typeof(AudioMan), "FixedUpdate")]
    internal static class AudioAmbientFixed
    {
        private static void Prefix()
        {
            try { Audio.AmbientBefore(); }
            catch (Exception e) { PatchGuard.Fail("AudioAmbientFixed", e); }
        }

        private static void Postfix(AudioMan __instance)
        {
            try { Audio.AmbientAfter(__instance); }
            catch (Exception e) { PatchGuard.Fail("AudioAmbientFixed", e); }
        }
    }

    [HarmonyPatch(typeof(AudioMan), "UpdateRandomAmbient")]
    internal static class AudioRandomAmbient
    {
        /// <summary>
        /// When false, the game's random ambience is not rolled at all.
        /// </summary>
        private static bool Prefix() { return Audio.RandomAmbience; }
    }

    [HarmonyPatch(typeof(AudioMan), "UpdateLavaAmbient")]
    internal static class AudioLavaAmbient
    {
        private static bool Prefix() { return Audio.RandomAmbience; }
    }

    // a sound effect the game asks to play is refused when Audio.MayPlay says no
    [HarmonyPatch(typeof(AudioMan), "RequestPlaySound")]
    internal static class AudioGate
    {
        private static bool Prefix(ZSFX sfx, ref bool __result)
        {
            try
            {
                if (Audio.MayPlay(sfx)) return true;
                // A skipped original returns the default; __result is set to false so the caller
                // sees the sound as refused.
                __result = false;
                return false;
            }
            catch (Exception e) { PatchGuard.Fail("AudioGate", e); return true; }
        }
    }

    // the sound slider of the game's settings tab was moved
    [HarmonyPatch(typeof(AudioMan), "SetSFXVolume")]
    internal static class AudioSlider
    {
        private static void Postfix(float vol)
        {
            try { Audio.SliderMoved(vol); }
            catch (Exception e) { PatchGuard.Fail("AudioSlider", e); }
        }
    }

    // the ear is the camera: after the game has placed the listener
    [HarmonyPatch(typeof(GameCamera), "UpdateListner")]
    internal static class AudioEar
    {
        private static void Postfix(GameCamera __instance)
        {
            try { Audio.ListenerAfter(__instance); }
            catch (Exception e) { PatchGuard.Fail("AudioEar", e); }
        }
    }
}
