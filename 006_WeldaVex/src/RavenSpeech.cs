/*
 * Shows timed speech cards for in-world talkers on a screen overlay and builds the sprites and
 * fonts those cards draw with. RavenSpeech is the static entry point: Show and ShowShoulder start
 * voice playback through RavenVoice, then hand the text to the single lazily created SpeechHost,
 * which owns every live SpeechCard. The voice callback can run later, so the card it should extend
 * is captured through a local that is filled after the host returns it. Each frame SpeechHost
 * drops dead cards, stacks docked cards below the hotbar, pushes overlapping free cards apart and
 * marks all but the newest docked card as older.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static class RavenSpeech
    {
        internal static bool Enabled = true;

        /// <summary>
        /// Each speaker kind pairs a hex color string for rich text with a matching frame Color;
        /// the guide kind also has a fixed title.
        /// </summary>
        internal const string HuginName = "#6EC1FF";
        internal static readonly Color HuginFrame = new Color(0.30f, 0.62f, 0.95f, 1f);
        internal const string MuninName = "#FF6A55";
        internal static readonly Color MuninFrame = new Color(0.90f, 0.22f, 0.20f, 1f);
        internal const string GuideName = "#FFB84D";
        internal const string GuideTitle = "Провідник";
        internal static readonly Color GuideFrame = new Color(0.95f, 0.66f, 0.18f, 1f);
        internal static readonly Color Edge = new Color(1f, 1f, 1f, 0.06f);

        internal const float MaxWidth = 470f;
        internal const float FadeFrom = 25f;
        internal const float DockAlpha = 0.82f;
        internal const float FarFrom = 20f;
        internal const float FarAlpha = 0.5f;
        internal const float FadeTo = 70f;
        internal const float WorldMul = 1.25f;
        internal const float HoldMax = 15f;
        internal const string NameTone = "#D9C7A0";

        /// <summary>
        /// Scratch list reused by MarkNames on every call; it is cleared first, so nothing carries
        /// over between calls.
        /// </summary>
        private static readonly List<string> Names = new List<string>();

        /// <summary>
        /// Private MessageHud field read by reflection in Font(); if the field is not found this
        /// stays null and Font() returns null.
        /// </summary>
        private static readonly FieldInfo CenterText = AccessTools.Field(typeof(MessageHud), "m_messageCenterText");
        /// <summary>
        /// Buffers reused by HotbarBottomLeft so each call allocates nothing.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly List<Graphic> Parts = new List<Graphic>(64);
        /// <summary>
        /// Starts far in the past so the first HotbarRoot fallback search runs at once instead of
        /// waiting out the 10-second throttle.
        /// </summary>
        private static float _barLooked = -999f;
        internal const float Radius = 24f;
        /// <summary>
        /// Outline thickness, in texture pixels, that Rounded cuts out of the filled shape to make
        /// the ring.
        /// </summary>
        private const int Fine = 4;
        private static SpeechHost _host;

        /// <summary>
        /// Created on first access as a persistent object that survives scene loads, and reused
        /// after that; Has and Clear read _host directly, so they never create it.
        /// </summary>
        internal static SpeechHost Host
        {
            get
            {
                if (_host != null)
                {
                    return _host;
                }

                GameObject go = new GameObject("RavenWatch_Speech");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _host = go.AddComponent<SpeechHost>();
                return _host;
            }
        }

        /// <summary>
        /// The card local is declared before Say so the callback can capture it. If Say runs that
        /// callback before ShowNow assigns the card, Voiced receives null and returns false. When
        /// Say returns true the card is switched to its typing mode. With dockable false no player
        /// is passed to VoiceOf.
        /// </summary>
        internal static void Show(GameObject talker, Vector3 offset, float range, float seconds,
            bool munin, string name, string text, bool dockable)
        {
            if (talker == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            int voice = RavenVoice.VoiceOf(dockable ? Player.m_localPlayer : null, munin, talker);
            SpeechCard card = null;
            bool voiced = RavenVoice.Say(talker, munin, voice, text, s => Voiced(card, seconds, s));
            card = ShowNow(talker, offset, range, seconds, munin, name, text, dockable);
            if (voiced && card != null)
            {
                card.Typing();
            }
        }

        /// <summary>
        /// Range falls back to FadeTo when it is zero or negative and is capped at FadeTo. The
        /// duration is at least 1.5 s and at least the reading time. For example, range 0 gives 70,
        /// and seconds 2 with a 110-character text gives max(2, 13) = 13.
        /// </summary>
        private static SpeechCard ShowNow(GameObject talker, Vector3 offset, float range,
            float seconds, bool munin, string name, string text, bool dockable)
        {
            if (talker == null)
            {
                return null;
            }

            float far = range > 0f ? range : FadeTo;
            return RavenSpeech.Host.Show(talker, offset, Mathf.Min(far, FadeTo),
                Mathf.Max(Mathf.Max(1.5f, seconds), ReadSeconds(text)), munin, name, text, dockable);
        }

        /// <summary>
        /// Runs when the voice reports its length in seconds. It reveals the text over that time
        /// and extends the card to the larger of 60% of the reading time and the sound plus 1.5 s.
        /// For example, seconds 5, reading 13 and sound 9 give max(7.8, 10.5) = 10.5. It returns
        /// false for a missing card or one that is already ending.
        /// </summary>
        private static bool Voiced(SpeechCard card, float seconds, float sound)
        {
            if (card == null || card.Ending)
            {
                return false;
            }

            card.Reveal(sound);
            card.Extend(Mathf.Max(Mathf.Max(seconds, ReadSeconds(card.Text)) * 0.6f, sound + 1.5f));
            return true;
        }

        /// <summary>
        /// Rich-text tags are removed before counting, so markup adds no time. The result is 3 s
        /// plus one second per 11 characters, clamped to 7 to 35 s. For example, 44 characters
        /// gives 7, 110 gives 13, and 500 gives 35.
        /// </summary>
        internal static float ReadSeconds(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0f;
            }

            int chars = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "").Length;
            return Mathf.Clamp(3f + chars / 11f, 7f, 35f);
        }

        /// <summary>
        /// Works like Show, but the player is both talker and voice owner. The card is anchored
        /// above the player and docks only for the local player.
        /// </summary>
        internal static void ShowShoulder(Player who, bool munin, float seconds, string text)
        {
            if (who == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            SpeechCard card = null;
            bool voiced = RavenVoice.Say(who.gameObject, munin,
                RavenVoice.VoiceOf(who, munin, who.gameObject), text, s => Voiced(card, seconds, s));
            card = ShowShoulderNow(who, munin, seconds, text);
            if (voiced && card != null)
            {
                card.Typing();
            }
        }

        /// <summary>
        /// Unlike ShowNow there is no 1.5 s floor, and the range is always FadeTo. Follow is set
        /// after creation, so the card can track whatever Shoulder.SpeakerOf returns for this
        /// player and kind.
        /// </summary>
        private static SpeechCard ShowShoulderNow(Player who, bool munin, float seconds, string text)
        {
            if (who == null)
            {
                return null;
            }

            SpeechCard card = RavenSpeech.Host.Show(who.gameObject, new Vector3(0f, 2.3f, 0f), FadeTo,
                Mathf.Max(seconds, ReadSeconds(text)), munin, Nicks.Title(who, munin), text, who == Player.m_localPlayer);
            if (card != null)
            {
                card.Follow = () => Shoulder.SpeakerOf(who, munin);
            }

            return card;
        }

        /// <summary>
        /// Wraps known player names in a NameTone color tag. The names come from all players plus
        /// the local profile, each at least two non-space characters long and without duplicates.
        /// </summary>
        internal static string MarkNames(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            Names.Clear();
            foreach (Player player in Player.GetAllPlayers())
            {
                string nick = player != null ? player.GetPlayerName() : null;
                if (!string.IsNullOrEmpty(nick) && nick.Trim().Length >= 2 && !Names.Contains(nick))
                {
                    Names.Add(nick);
                }
            }

            if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
            {
                string mine = Game.instance.GetPlayerProfile().GetName();
                if (!string.IsNullOrEmpty(mine) && mine.Trim().Length >= 2 && !Names.Contains(mine))
                {
                    Names.Add(mine);
                }
            }

            if (Names.Count == 0)
            {
                return text;
            }

            // Longest names go first. Once a long name is wrapped, a shorter name inside it
            // follows the '>' of the tag, and the lookbehind rejects that match. So with "Anna"
            // and "Ann", only "Anna" gets colored.
            Names.Sort(delegate(string a, string b) { return b.Length.CompareTo(a.Length); });
            try
            {
                foreach (string nick in Names)
                {
                    // The name is escaped so regex symbols in it match literally. The lookbehind
                    // rejects matches after letters, digits, '>', '=' or '#', which skips hex
                    // values and tag attributes. The lookahead rejects matches before letters,
                    // digits or '<', which keeps already-wrapped names from being wrapped again.
                    text = System.Text.RegularExpressions.Regex.Replace(text,
                        @"(?<![\p{L}\p{N}>=#])" + System.Text.RegularExpressions.Regex.Escape(nick) + @"(?![\p{L}\p{N}<])",
                        "<color=" + NameTone + ">$0</color>");
                }
            }
            catch
            {
            }

            return text;
        }

        internal static bool Has(GameObject talker)
        {
            return _host != null && _host.Has(talker);
        }

        internal static void Clear(GameObject talker)
        {
            if (_host != null)
            {
                _host.Clear(talker);
            }
        }

        private static Sprite _fill;
        private static Sprite _ring;
        private static Sprite _glow;
        private static Sprite _arrow;
        private static bool _talmeVikFontsLooked;
        private static FieldInfo _talmeVikRegular;
        private static FieldInfo _talmeVikBold;
        private static bool _hotLooked;
        private static FieldInfo _talmeVikHotbar;
        private static FieldInfo _talmeVikLayer;
        private static HotkeyBar _bar;

        /// <summary>
        /// Filled and ring sprites are built once and cached in static fields.
        /// </summary>
        internal static Sprite Fill()
        {
            if (_fill == null)
            {
                _fill = Rounded(false);
            }

            return _fill;
        }

        internal static Sprite Ring()
        {
            if (_ring == null)
            {
                _ring = Rounded(true);
            }

            return _ring;
        }

        /// <summary>
        /// Builds a 256-pixel white rounded square nine-slice sprite with a corner radius of 96
        /// texture pixels (Radius × 4).
        /// </summary>
        private static Sprite Rounded(bool outline)
        {
            const float r = Radius * 4f;
            Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    // Each pixel is measured against the nearest point of the inner square [96,
                    // 160]. Inside that square the distance is 0, and in the corner regions it is
                    // the distance to the corner center, which rounds the corners.
                    float cx = Mathf.Clamp(x + 0.5f, r, 256f - r);
                    float cy = Mathf.Clamp(y + 0.5f, r, 256f - r);
                    float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                    // This gives a one-pixel antialiased edge: alpha is 1 up to radius − 0.5 and 0
                    // beyond radius + 0.5.
                    float a = Mathf.Clamp01(r - d + 0.5f);
                    if (outline)
                    {
                        // Subtracting a shape that is Fine pixels smaller leaves a 4-pixel ring
                        // along the edge.
                        a -= Mathf.Clamp01(r - Fine - d + 0.5f);
                    }

                    px[y * 256 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
                }
            }

            tex.SetPixels32(px);
            // Makes mipmaps and frees the CPU copy, so the pixels cannot be read back afterwards.
            tex.Apply(true, true);
            // The 104-pixel slice border covers the full corner arc plus margin, so stretching the
            // sprite only scales its straight middle parts.
            float border = r + 8f;
            return Sprite.Create(tex, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f), 400f,
                0u, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }

        internal static Sprite Glow()
        {
            if (_glow != null)
            {
                return _glow;
            }

            Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] p = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float dx = (x + 0.5f) / 128f * 2f - 1f;
                    float dy = (y + 0.5f) / 128f * 2f - 1f;
                    // Uses a 4-norm distance, so the glow has rounded-square falloff instead of a
                    // circular one. It is fully opaque out to d = 0.35 and fades smoothly to zero
                    // at the edge (d = 1).
                    float d = Mathf.Pow(Mathf.Pow(Mathf.Abs(dx), 4f) + Mathf.Pow(Mathf.Abs(dy), 4f), 0.25f);
                    float a = 1f - Mathf.SmoothStep(0.35f, 1f, d);
                    p[y * 128 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
                }
            }

            t.SetPixels32(p);
            t.Apply(false, true);
            _glow = Sprite.Create(t, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
            return _glow;
        }

        internal static Sprite Arrow()
        {
            if (_arrow != null)
            {
                return _arrow;
            }

            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] p = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float u = (x + 0.5f) / 32f;
                    // u runs left to right from 0 to 1, and v is the distance from the horizontal
                    // middle line, scaled to 0..1. Pixels count as inside when v < 1 − u, which
                    // draws a triangle that is full height on the left and tapers to a point at
                    // the right edge.
                    float v = Mathf.Abs(((y + 0.5f) / 32f) - 0.5f) * 2f;
                    float depth = 1f - u;
                    // The factor of 16 gives about one pixel of antialiasing on the slanted edges.
                    // The u × 32 term halves the alpha of the leftmost column.
                    float a = Mathf.Clamp01((depth - v) * 32f * 0.5f + 0.5f) * Mathf.Clamp01(u * 32f);
                    p[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }

            t.SetPixels32(p);
            t.Apply(false, true);
            _arrow = Sprite.Create(t, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            return _arrow;
        }

        /// <summary>
        /// The font type and its static fields are looked up by name only once. Bold falls back to
        /// the regular field when there is no bold one. Null comes back when a field is missing,
        /// has another type, or cannot be read.
        /// </summary>
        private static TMPro.TMP_FontAsset TalmeVikFont(bool bold)
        {
            if (!_talmeVikFontsLooked)
            {
                _talmeVikFontsLooked = true;
                try
                {
                    Type fonts = AccessTools.TypeByName("VeltatiaLUI.Theme.Fonts");
                    if (fonts != null)
                    {
                        _talmeVikRegular = AccessTools.Field(fonts, "Regular");
                        _talmeVikBold = AccessTools.Field(fonts, "Bold");
                    }
                }
                catch
                {
                    _talmeVikBold = null;
                    _talmeVikRegular = null;
                }
            }

            FieldInfo f = bold ? (_talmeVikBold ?? _talmeVikRegular) : _talmeVikRegular;
            if (f == null || f.FieldType != typeof(TMPro.TMP_FontAsset))
            {
                return null;
            }

            try
            {
                return f.GetValue(null) as TMPro.TMP_FontAsset;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers the font found by TalmeVikFont and otherwise uses the font of the game's center
        /// message text. It can still return null when MessageHud is not present.
        /// </summary>
        internal static TMPro.TMP_FontAsset Font(bool bold)
        {
            TMPro.TMP_FontAsset s = TalmeVikFont(bold);
            return s != null ? s : Font();
        }

        internal static TMPro.TMP_FontAsset Font()
        {
            TMPro.TMP_Text center = MessageHud.instance != null && CenterText != null
                ? CenterText.GetValue(MessageHud.instance) as TMPro.TMP_Text
                : null;
            return center != null ? center.font : null;
        }

        /// <summary>
        /// Returns the lowest left corner over every active, enabled and visible graphic under the
        /// hotbar. Graphics with alpha 0.01 or less are ignored, because transparent parts would
        /// pull the anchor away from what is drawn.
        /// </summary>
        internal static bool HotbarBottomLeft(out Vector2 at)
        {
            at = Vector2.zero;
            RectTransform panel = HotbarRoot();
            if (panel == null || !panel.gameObject.activeInHierarchy)
            {
                return false;
            }

            float minX = float.MaxValue;
            float minY = float.MaxValue;
            bool any = false;
            panel.GetComponentsInChildren(false, Parts);
            foreach (Graphic g in Parts)
            {
                if (g == null || !g.enabled || g.color.a <= 0.01f)
                {
                    continue;
                }

                g.rectTransform.GetWorldCorners(Corners);
                minX = Mathf.Min(minX, Corners[0].x);
                minY = Mathf.Min(minY, Corners[0].y);
                any = true;
            }

            if (!any)
            {
                return false;
            }

            at = new Vector2(minX, minY);
            return true;
        }

        /// <summary>
        /// Prefers the layer of a hotbar element found by reflection on a HUD type, as long as that
        /// layer is active. Otherwise it falls back to the game's HotkeyBar. A failed search for
        /// the bar is retried at most every 10 s of unscaled time, and a found bar stays cached.
        /// </summary>
        private static RectTransform HotbarRoot()
        {
            if (!_hotLooked)
            {
                _hotLooked = true;
                try
                {
                    Type hud = AccessTools.TypeByName("VeltatiaLUI.Hud.HudRoot");
                    _talmeVikHotbar = hud != null ? AccessTools.Field(hud, "_elHotbar") : null;
                    _talmeVikLayer = _talmeVikHotbar != null
                        ? AccessTools.Field(_talmeVikHotbar.FieldType, "Layer")
                        : null;
                }
                catch
                {
                    _talmeVikHotbar = null;
                    _talmeVikLayer = null;
                }
            }

            if (_talmeVikHotbar != null && _talmeVikLayer != null)
            {
                try
                {
                    object el = _talmeVikHotbar.GetValue(null);
                    RectTransform layer = el != null ? _talmeVikLayer.GetValue(el) as RectTransform : null;
                    if (layer != null && layer.gameObject.activeInHierarchy)
                    {
                        return layer;
                    }
                }
                catch
                {
                }
            }

            if (_bar == null && Time.unscaledTime - _barLooked > 10f)
            {
                _barLooked = Time.unscaledTime;
                _bar = UnityEngine.Object.FindFirstObjectByType<HotkeyBar>();
            }

            return _bar != null && _bar.isActiveAndEnabled ? _bar.transform as RectTransform : null;
        }
    }

    /// <summary>
    /// Owns the overlay canvas and the list of live cards, in the order they were created.
    /// </summary>
    internal sealed class SpeechHost : MonoBehaviour
    {
        private readonly List<SpeechCard> _cards = new List<SpeechCard>();
        /// <summary>
        /// Limit that applies separately to docked cards and to non-dockable (foreign) cards.
        /// </summary>
        internal const int MaxForeign = 3;
        private readonly List<SpeechCard> _over = new List<SpeechCard>();
        private Canvas _canvas;
        private float _hotCheck;
        private Vector2 _hotAt;
        private bool _hotFound;

        /// <summary>
        /// Scales the canvas by screen height against a 1080-pixel reference, so Scale is height ÷
        /// 1080; a 1440-pixel-high screen gives about 1.33.
        /// </summary>
        private void Awake()
        {
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 5;
            CanvasScaler sc = gameObject.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1920f, 1080f);
            sc.matchWidthOrHeight = 1f;
        }

        internal float Scale
        {
            get { return _canvas != null ? _canvas.scaleFactor : 1f; }
        }

        /// <summary>
        /// Cards that are ending do not count, so a talker whose card is fading out reports false.
        /// </summary>
        internal bool Has(GameObject talker)
        {
            foreach (SpeechCard card in _cards)
            {
                if (card.Talker == talker && !card.Ending)
                {
                    return true;
                }
            }

            return false;
        }

        internal void Clear(GameObject talker)
        {
            foreach (SpeechCard card in _cards)
            {
                if (card.Talker == talker)
                {
                    card.End();
                }
            }
        }

        /// <summary>
        /// Non-dockable cards stay longer, 1.25 times the given time. The same talker, kind and
        /// text still showing just gets more time and the same card back. Any other card from that
        /// talker and kind is ended before the new one is added.
        /// </summary>
        internal SpeechCard Show(GameObject talker, Vector3 offset, float range, float seconds,
            bool munin, string name, string text, bool dockable)
        {
            if (!dockable)
            {
                seconds *= RavenSpeech.WorldMul;
            }

            foreach (SpeechCard held in _cards)
            {
                if (held.Talker == talker && held.IsMunin == munin && held.Text == text && !held.Ending)
                {
                    held.Extend(seconds);
                    return held;
                }
            }

            foreach (SpeechCard card in _cards)
            {
                if (card.Talker == talker && card.IsMunin == munin)
                {
                    card.End();
                }
            }

            SpeechCard made = SpeechCard.Make(transform, munin, name, text);
            made.Talker = talker;
            made.Offset = offset;
            made.Range = range;
            made.Dockable = dockable;
            made.Extend(seconds);
            _cards.Add(made);
            // Both lists are in creation order, so the oldest docked and then the oldest foreign
            // cards are ended until each group is back to MaxForeign.
            while (CountDocked() > MaxForeign)
            {
                OldestDocked().End();
            }

            while (CountForeign() > MaxForeign)
            {
                OldestForeign().End();
            }

            return made;
        }

        /// <summary>
        /// Spreads out free-floating cards that are visible (Over) and neither docked nor ending.
        /// Target is their top edge, and the card extends H downward. Cards are sorted by bottom
        /// edge, and each one is raised above any earlier card it overlaps.
        /// </summary>
        private void Spread(float s)
        {
            _over.Clear();
            foreach (SpeechCard c in _cards)
            {
                if (!c.Dead && c.Over && !c.Docked && !c.Ending)
                {
                    _over.Add(c);
                }
            }

            if (_over.Count < 2)
            {
                return;
            }

            _over.Sort(delegate(SpeechCard a, SpeechCard b)
            {
                return (a.Target.y - a.H).CompareTo(b.Target.y - b.H);
            });

            float gap = 6f * s;
            // Each card gets up to as many passes as there are cards, because lifting it past one
            // card can make it overlap another. For example, o.Target.y 300 and c.Target.y 320
            // with c.H 40 and gap 6 overlap, so c moves to 346 and its bottom rests at 306.
            for (int i = 1; i < _over.Count; i++)
            {
                SpeechCard c = _over[i];
                for (int k = 0; k < _over.Count; k++)
                {
                    bool moved = false;
                    for (int j = 0; j < i; j++)
                    {
                        SpeechCard o = _over[j];
                        bool ox = c.Target.x < o.Target.x + o.W && o.Target.x < c.Target.x + c.W;
                        bool oy = c.Target.y - c.H < o.Target.y + gap && o.Target.y - o.H < c.Target.y;
                        if (ox && oy)
                        {
                            c.Target = new Vector2(c.Target.x, o.Target.y + gap + c.H);
                            moved = true;
                        }
                    }

                    if (!moved)
                    {
                        break;
                    }
                }
            }
        }

        private int CountForeign()
        {
            int n = 0;
            foreach (SpeechCard c in _cards)
            {
                if (!c.Dockable && !c.Ending)
                {
                    n++;
                }
            }

            return n;
        }

        private SpeechCard OldestForeign()
        {
            foreach (SpeechCard c in _cards)
            {
                if (!c.Dockable && !c.Ending)
                {
                    return c;
                }
            }

            return null;
        }

        private int CountDocked()
        {
            int n = 0;
            foreach (SpeechCard c in _cards)
            {
                if (c.Docked && !c.Ending)
                {
                    n++;
                }
            }

            return n;
        }

        private SpeechCard OldestDocked()
        {
            foreach (SpeechCard c in _cards)
            {
                if (c.Docked && !c.Ending)
                {
                    return c;
                }
            }

            return null;
        }

        /// <summary>
        /// Cards are hidden while the inventory, map, menu or store is open or the game is paused.
        /// </summary>
        private static bool Hidden()
        {
            return InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()
                || StoreGui.IsVisible() || Game.IsPaused();
        }

        private void Update()
        {
            if (_cards.Count == 0)
            {
                return;
            }

            bool hidden = Hidden();
            // Locating the hotbar walks all its graphics, so the result is refreshed only every
            // half second of unscaled time.
            if (Time.unscaledTime >= _hotCheck)
            {
                _hotCheck = Time.unscaledTime + 0.5f;
                _hotFound = RavenSpeech.HotbarBottomLeft(out _hotAt);
            }

            float s = Scale;
            // Docked cards start 10 scaled units below the hotbar's lower-left corner. Without a
            // hotbar they start 32 units from the left and 150 units below the top of the screen.
            Vector2 start = _hotFound
                ? new Vector2(_hotAt.x, _hotAt.y - 10f * s)
                : new Vector2(32f * s, Screen.height - 150f * s);
            Camera cam = Utils.GetMainCamera();
            float dockY = start.y;
            for (int i = 0; i < _cards.Count; i++)
            {
                SpeechCard c = _cards[i];
                if (c.Dead)
                {
                    UnityEngine.Object.Destroy(c.gameObject);
                    // Removing a card at index i shifts the next card into that slot, so i is
                    // stepped back to avoid skipping it.
                    _cards.RemoveAt(i);
                    i--;
                    continue;
                }

                c.Place(cam, hidden, new Vector2(start.x, dockY), s);
                if (!c.Dead && c.Docked && !c.Ending)
                {
                    // Each docked, live card moves the next docked slot down by its height plus 8,
                    // scaled.
                    dockY -= (c.Height + 8f) * s;
                }
            }

            // Spread runs after every card is placed, because it works on the Target positions
            // Place sets, and before Move uses them.
            Spread(s);
            foreach (SpeechCard c in _cards)
            {
                if (!c.Dead)
                {
                    c.Move(hidden, s);
                }
            }

            // Only the newest docked card that is not ending stays current; every other docked
            // card is marked Older.
            SpeechCard last = null;
            foreach (SpeechCard c in _cards)
            {
                if (c.Docked && !c.Ending)
                {
                    last = c;
                }
            }

            foreach (SpeechCard c in _cards)
            {
                c.Older = c.Docked && last != null && c != last;
            }
        }
    }
}
