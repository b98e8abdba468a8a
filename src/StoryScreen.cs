/*
 * A single persistent IMGUI overlay that draws cinematic bars, a black fade, a caption and a goal
 * block. The static setters only record targets, and they call Need to create the one instance
 * when something must show. Update eases the bar, fade and goal amounts toward those targets in
 * unscaled time. OnGUI draws from the eased amounts, so changes slide in rather than snap. Held
 * and Dark report the targets, not the eased amounts, so the player is held as soon as bars or
 * black are asked for.
 */
using System;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
internal class StoryScreen : MonoBehaviour
{
    internal static float BarShare = 0.11f;          // each bar's share of the screen height
    /// <summary>
    /// Time for the bars to slide fully in or out.
    /// </summary>
    internal static float BarSeconds = 0.8f;
    private static string _sub = "";
    internal static Color NameGold = new Color(0.86f, 0.74f, 0.5f);
    private static string _subRich = "";             // the line as it draws: name in gold
    private static float _subUntil;
    /// <summary>
    /// Fade clamps this to at least 0.05 s, so the rate in Update never divides by zero.
    /// </summary>
    private static float _fadeSec = 1f;
    private static string _goalTitle = "";
    private static StoryScreen _inst;
    private static bool _bars;
    /// <summary>
    /// Eased 0..1 amount of the bars; drawn bar height scales with it.
    /// </summary>
    private static float _barNow;

    private Texture2D _black;
    private GUIStyle _style, _shadow;
    private static float _fadeNow, _fadeTo;          // amount of black, and where it is going
    private static float _goalShown, _goalAt;        // the goal block's own on/off and when the goal last changed

    /// <summary>
    /// The object survives scene loads, so it is made once and then reused; Reset clears its state
    /// but never destroys it.
    /// </summary>
    private static void Need()
    {
        if (_inst != null) return;
        GameObject go = new GameObject("RavenWatch_StoryScreen");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _inst = go.AddComponent<StoryScreen>();
    }

    /// <summary>
    /// True as soon as black is the target (above half), even before the screen has darkened.
    /// </summary>
    internal static bool Held => _bars || _fadeTo > 0.5f;
    /// <summary>
    /// Ignored while StoryScenes.Watching; only turning the bars on creates the overlay.
    /// </summary>
    internal static void Bars(bool on) { if (StoryScenes.Watching) return; if (on) Need(); _bars = on; }

    // put a caption up for a while; an empty text clears it
    internal static void Sub(string text, float seconds) { Sub("", text, seconds); }
    /// <summary>
    /// For who "Guard" and text "Halt", the plain line is "Guard: Halt". The rich line wraps
    /// "Guard:" in a color tag made from NameGold. The caption lasts until the given number of
    /// unscaled seconds from now.
    /// </summary>
    internal static void Sub(string who, string text, float seconds)
    {
        Need();
        who = who ?? ""; text = text ?? "";
        _sub = who.Length > 0 ? who + ": " + text : text;
        _subRich = who.Length > 0
            ? "<color=#" + UnityEngine.ColorUtility.ToHtmlStringRGB(NameGold) + ">" + who + ":</color> " + text
            : text;
        _subUntil = Time.unscaledTime + seconds;
    }

    /// <summary>
    /// Leaves the goal alone, and lets the current black ease back to clear instead of cutting it.
    /// </summary>
    internal static void Reset()
    { _bars = false; _sub = ""; _subRich = ""; _subUntil = 0f; _fadeTo = 0f; }

    private static string _goal = "";
    internal static bool Dark => _fadeTo > 0.5f;
    internal static float Black => _fadeNow;
    /// <summary>
    /// Full black to clear takes the given seconds, since Update moves the amount by 1/_fadeSec per
    /// second.
    /// </summary>
    internal static void Fade(bool black, float seconds)
    { if (StoryScenes.Watching) return; if (black) Need(); _fadeTo = black ? 1f : 0f;
      _fadeSec = Mathf.Max(0.05f, seconds); }

    internal static void Goal(string title, string goal)
    {
        goal = goal ?? "";
        // An unchanged goal returns early, so the pulse is not restarted every time the same goal
        // is set.
        if (goal == _goal && title == _goalTitle) return;
        if (goal.Length > 0) Need();
        _goalTitle = title ?? ""; _goal = goal;
        _goalAt = Time.unscaledTime;                     // the pulse, and nothing else, when it changes
        _goalShown = 0f;
    }

    private void Update()
    {
        // With BarSeconds 0.8, the bars go from hidden to full in 0.8 s of unscaled time.
        _barNow = Mathf.MoveTowards(_barNow, _bars ? 1f : 0f, Time.unscaledDeltaTime / Mathf.Max(0.05f, BarSeconds));
        _fadeNow = Mathf.MoveTowards(_fadeNow, _fadeTo, Time.unscaledDeltaTime / _fadeSec);
        // the goal shows only with no bars, the HUD up and no menu, inventory or map open
        bool shows = _goal.Length > 0 && _barNow <= 0.001f && Hud.instance != null
                     && Hud.instance.IsVisible() && !InventoryGui.IsVisible()
                     && !Minimap.IsOpen() && !Menu.IsVisible();
        // The goal block fades in or out over 0.6 s.
        _goalShown = Mathf.MoveTowards(_goalShown, shows ? 1f : 0f, Time.unscaledDeltaTime / 0.6f);
    }

    private void OnGUI()
    {
        // Drawn first, so the fade and bars drawn after it cover it.
        if (_goalShown > 0.001f) DrawGoal();

        if (_fadeNow > 0.001f)
        {
            if (_black == null) _black = Plugin.Solid(Color.black);
            Color keep = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, _fadeNow);
            // A lower GUI.depth draws on top of other OnGUI scripts, so the fade sits just above
            // the bars at -1000.
            GUI.depth = -1001;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _black);
            GUI.color = keep;
        }

        // Nothing more to draw when the bars are gone and no caption is live.
        if (_barNow <= 0.001f && (_sub.Length == 0 || Time.unscaledTime > _subUntil)) return;
        if (_black == null) _black = Plugin.Solid(Color.black);
        GUI.depth = -1000;

        // At 1080 px high with the bars fully in, each bar is 1080 × 0.11 = 118.8 px.
        float h = Screen.height * BarShare * _barNow;
        if (h > 0.5f)
        {
            GUI.DrawTexture(new Rect(0, 0, Screen.width, h), _black);
            GUI.DrawTexture(new Rect(0, Screen.height - h, Screen.width, h), _black);
        }

        if (_sub.Length == 0 || Time.unscaledTime > _subUntil) return;
        if (_style == null)      // made on the first line with the game's own skin loaded
        {
            _style = new GUIStyle(GUI.skin.label)
            { alignment = TextAnchor.MiddleCenter, wordWrap = true,
              fontSize = Mathf.RoundToInt(Screen.height * 0.028f), richText = true };
            _style.normal.textColor = new Color(0.95f, 0.92f, 0.85f);
            // the shadow draws the plain line, without the name's color
            _shadow = new GUIStyle(_style) { richText = false };
            _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
        }
        // The caption fades out over its last 0.4 s: with 0.2 s left, its alpha is 0.5.
        float a = Mathf.Clamp01((_subUntil - Time.unscaledTime) / 0.4f);
        // The caption band is at least 9% of the height, or the whole lower bar if that is taller,
        // and spans the middle 76% of the width.
        float band = Mathf.Max(h, Screen.height * 0.09f);
        Rect r = new Rect(Screen.width * 0.12f, Screen.height - band, Screen.width * 0.76f, band);
        Color kept = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, a);
        // The shadow is the plain line offset by 2 px, drawn before the colored line.
        GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), _sub, _shadow);
        GUI.Label(r, _subRich, _style);
        GUI.color = kept;
    }

    private GUIStyle _goalStyle, _goalHead;

    /// <summary>
    /// A shared buffer, so the corner query allocates nothing per frame.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    // the lowest screen edge of the status effect icons, so the goal hangs below them
    private static float BelowEffects()
    {
        // With no status-effect root, 0 lets DrawGoal fall back to 34% of the screen height.
        RectTransform root = Hud.instance != null ? Hud.instance.m_statusEffectListRoot : null;
        if (root == null) return 0f;
        float bottom = 0f;
        for (int i = 0; i < root.childCount; i++)
        {
            RectTransform c = root.GetChild(i) as RectTransform;
            if (c == null || !c.gameObject.activeInHierarchy) continue;
            c.GetWorldCorners(Corners);                               // bl, tl, tr, br — screen space
            // Corners[0] is the bottom-left corner with y counted from the screen bottom;
            // subtracting it from Screen.height gives the GUI's top-down y.
            bottom = Mathf.Max(bottom, Screen.height - Corners[0].y);
        }
        if (bottom <= 0f) return 0f;
        return bottom + Screen.height * 0.008f;
    }

    private void DrawGoal()
    {
        if (_goalStyle == null)
        {
            // At 1080 px high, the body is 21 px and the heading 18 px.
            int size = Mathf.RoundToInt(Screen.height * 0.019f);
            _goalStyle = new GUIStyle(GUI.skin.label)
            { alignment = TextAnchor.UpperRight, wordWrap = true, fontSize = size };
            _goalHead = new GUIStyle(_goalStyle)
            { fontSize = Mathf.RoundToInt(size * 0.85f), fontStyle = FontStyle.Bold };
        }
        float w = Screen.width * 0.20f;
        // Right-aligned in a column 20% of the width, with a 1.2% right margin.
        float x = Screen.width - w - Screen.width * 0.012f;
        float y = Mathf.Max(Screen.height * 0.34f, BelowEffects());  // below the status effects, never over them
        float seen = Mathf.Clamp01(1f - (Time.unscaledTime - _goalAt) / 4f);   // 1 right after a change
        Color kept = GUI.color;
        float k = _goalShown;
        // The title's alpha is scaled by the eased amount and brightens from 0.75 to full during
        // the pulse after a change.
        Shadowed(new Rect(x, y, w, _goalHead.fontSize * 1.6f), _goalTitle, _goalHead, new Color(0.86f, 0.70f, 0.36f, k * (0.75f + 0.25f * seen)));
        // The body color eases from a dim tone toward a warmer full one while the pulse lasts.
        Shadowed(new Rect(x, y + _goalHead.fontSize * 1.5f, w, Screen.height * 0.12f), _goal, _goalStyle,
                 Color.Lerp(new Color(0.9f, 0.88f, 0.82f, k * 0.85f), new Color(1f, 0.93f, 0.7f, k), seen));
        GUI.color = kept;
    }

    /// <summary>
    /// The styles are cached and shared, so the text color is set for the shadow, then the text,
    /// and then restored.
    /// </summary>
    private static void Shadowed(Rect r, string text, GUIStyle style, Color c)
    {
        if (string.IsNullOrEmpty(text)) return;
        Color keep = style.normal.textColor;
        style.normal.textColor = new Color(0f, 0f, 0f, c.a * 0.8f);
        GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, style);
        style.normal.textColor = c;
        GUI.Label(r, text, style);
        style.normal.textColor = keep;
    }
}
}
