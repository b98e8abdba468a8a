/*
 * Keeps other players out of view while a story camera shot runs: their bodies, what Shoulder
 * draws for them, their chat bubbles and their floating names. Begin and End switch it on and off.
 * Tick rescans every half second and records each renderer it turns off, so that Show can turn
 * exactly those back on. The chat and name hiding run as Harmony postfixes after the game's own
 * LateUpdate, reaching private fields by reflection and caching the found fields on first use.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

internal static class StoryAlone
{
    /// <summary>
    /// Only renderers that were on when hidden are listed, so Show never turns on one the game had
    /// off.
    /// </summary>
    private static readonly System.Collections.Generic.List<Renderer> _off =
        new System.Collections.Generic.List<Renderer>();
    private static bool _on;
    /// <summary>
    /// Earliest time of the next rescan; 0 lets the next Tick scan at once.
    /// </summary>
    private static float _next;

    private static readonly FieldInfo FTexts = AccessTools.Field(typeof(Chat), "m_worldTexts");
    /// <summary>
    /// Found from the first list entry's runtime type, since those element types are only reached
    /// through the objects themselves.
    /// </summary>
    private static FieldInfo _talker, _textGui;
    private static readonly FieldInfo FHuds = AccessTools.Field(typeof(EnemyHud), "m_huds");
    private static FieldInfo _gui;

    internal static void Begin() { _on = true; _next = 0f; Tick(); }

    internal static void End() { _on = false; Show(); }

    // The local player's bodies stay; every other player's hidden renderers
    // are put back.
    private static void Show()
    {
        foreach (var r in _off) if (r != null) r.enabled = true;
        _off.Clear();
    }

    /// <summary>
    /// True for every other player whenever it is on, even while the camera is not hiding.
    /// </summary>
    internal static bool Hides(Character c) => _on && c is Player && c != Player.m_localPlayer;

    private static bool Hiding => _on && StoryCamera.Active && !StoryCamera.Leaving;

    internal static void Tick()
    {
        if (!_on) return;
        // Once the camera stops or is leaving, everything is put back and _next is cleared, so
        // hiding resumes at once on return.
        if (!Hiding) { if (_off.Count > 0) Show(); _next = 0f; return; }
        if (Time.time < _next) return;
        // Rescanning catches players who join, or parts that appear, after hiding began.
        _next = Time.time + 0.5f;
        var me = Player.m_localPlayer;
        foreach (var p in Player.GetAllPlayers())
            if (p != null && p != me)
            {
                Hide(p.gameObject);
                // What Shoulder draws for them, on both sides, is hidden too.
                Hide(Shoulder.DrawnOf(p, false));
                Hide(Shoulder.DrawnOf(p, true));
            }
    }

    // Everything the body carries — armour, hair, weapons in the hand.
    private static void Hide(GameObject g)
    {
        if (g == null) return;
        foreach (var r in g.GetComponentsInChildren<Renderer>(true))
            if (r.enabled) { r.enabled = false; _off.Add(r); }
    }

    // Other players' chat bubbles are kept off this screen while hiding.
    internal static void Words(Chat chat)
    {
        if (!Hiding || FTexts == null || ZNet.instance == null) return;
        var texts = FTexts.GetValue(chat) as System.Collections.IList;
        if (texts == null) return;
        var me = ZNet.GetUID();
        foreach (var text in texts)
        {
            if (text == null) continue;
            if (_talker == null) { _talker = AccessTools.Field(text.GetType(), "m_talkerID"); _textGui = AccessTools.Field(text.GetType(), "m_gui"); }
            // The local player's own bubbles are skipped; any other talker's are switched off.
            if (_talker == null || _textGui == null || (long)_talker.GetValue(text) == me) continue;
            var g = _textGui.GetValue(text) as GameObject;
            // Done after every one of the game's passes, not just once.
            if (g != null && g.activeSelf) g.SetActive(false);
        }
    }

    // The same for the floating names over other players.
    internal static void Names(EnemyHud hud)
    {
        if (!Hiding || FHuds == null) return;
        var huds = FHuds.GetValue(hud) as System.Collections.IDictionary;
        if (huds == null) return;
        var me = Player.m_localPlayer;
        foreach (System.Collections.DictionaryEntry e in huds)
        {
            var p = e.Key as Player;
            // Entries for the local player, or with no hud value, are passed over.
            if (p == null || p == me || e.Value == null) continue;
            if (_gui == null) _gui = AccessTools.Field(e.Value.GetType(), "m_gui");
            var g = _gui != null ? _gui.GetValue(e.Value) as GameObject : null;
            if (g != null && g.activeSelf) g.SetActive(false);
        }
    }
}

// The bubbles (Chat.LateUpdate) and the floating names (EnemyHud.LateUpdate)
// are the game's loops, so they are taken after theirs, not beside.
[HarmonyPatch(typeof(Chat), "LateUpdate")]
internal static class StoryAloneChatPatch
{
    private static void Postfix(Chat __instance)
    {
        try { StoryAlone.Words(__instance); }
        catch (System.Exception e) { PatchGuard.Fail("StoryAloneChatPatch", e); }
    }
}

[HarmonyPatch(typeof(EnemyHud), "LateUpdate")]
internal static class StoryAloneHudPatch
{
    private static void Postfix(EnemyHud __instance)
    {
        try { StoryAlone.Names(__instance); }
        catch (System.Exception e) { PatchGuard.Fail("StoryAloneHudPatch", e); }
    }
}
