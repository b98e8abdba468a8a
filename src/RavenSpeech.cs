/*
 * Shows speech cards over talking objects, optionally with a voice, and supplies the reading
 * times, name colouring, generated sprites, fonts and hotbar position those cards use. Show and
 * ShowShoulder ask RavenVoice to speak with a callback and then create the card through the lazily
 * built SpeechHost. When the voice reports its length, Voiced reveals the card and extends its
 * life. Seconds turns text length into a display time from a per-Pace table scaled by ReadScale.
 * Sprites and the hotbar lookup are cached in static fields after first use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static class RavenSpeech
    {
        internal const string HuginName = "#6EC1FF";
        internal const string MuninName = "#FF6A55";
        internal const string GuideName = "#FFB84D";
        internal const string GuideTitle = "Провідник";
        internal static bool Enabled = true;
        internal static readonly Color HuginFrame = new Color(0.30f, 0.62f, 0.95f, 1f);
        internal static readonly Color MuninFrame = new Color(0.90f, 0.22f, 0.20f, 1f);
        internal static readonly Color Edge = new Color(1f, 1f, 1f, 0.06f);
        internal static readonly Color GuideFrame = new Color(0.95f, 0.66f, 0.18f, 1f);
        internal static readonly Color MockFrame = new Color(0.74f, 0.90f, 0.22f, 1f);
        /// <summary>
        /// SpeechHost.Show strips this marker from text before comparing it with the text of
        /// existing cards.
        /// </summary>
        internal const string Mock = "\u200B\u200B\u200B";
        internal const string MockName = "#C4E83A";
        internal const float MaxWidth = 470f;
        /// <summary>
        /// FadeTo is also the largest range a card may get: ShowNow substitutes it for a
        /// non-positive range and caps any larger one to it.
        /// </summary>
        internal const float FadeFrom = 25f, DockAlpha = 0.82f;
        internal const float FarFrom = 20f, FarAlpha = 0.50f, FadeTo = 70f;
        internal const float WorldMul = 1.25f;
        internal const float HoldMax = 15f;
        private const int Fine = 4;
        /// <summary>
        /// Display time is From + Per × character count, clamped to [Least, Most] and then
        /// multiplied by ReadScale.
        /// </summary>
        private struct Rate
        {
            public float From, Per, Least, Most;
            public Rate(float f, float p, float l, float m) { From = f; Per = p; Least = l; Most = m; }
        }
        internal enum Pace
        {
            Card,
            Shout,
            Scene,
            Bubble,
            Bird,
            Chatter
        }
        /// <summary>
        /// Indexed by (int)Pace, so the entry order must match the enum order. Example for Card
        /// with 100 characters: 3 + 100/11 ≈ 12.09, inside 7..35, × 1.1 ≈ 13.3 seconds.
        /// </summary>
        private static readonly Rate[] Rates = {
            new Rate(3f, 1f/11f, 7f, 35f),
            new Rate(4f, 1f/20f, 6f, 18f),
            new Rate(1.2f, 0.060f, 2f, 8f),
            new Rate(2f, 0.060f, 4f, 12f),
            new Rate(2.5f, 0.070f, 4f, 10f),
            new Rate(2.5f, 0.060f, 3f, 6f)
        };
        /// <summary>
        /// Multiplies every result of Seconds and Hold.
        /// </summary>
        internal static float ReadScale = 1.1f;
        internal static float ReadSeconds(string text)
        {
            return Seconds(text, Pace.Card);
        }

        private static SpeechHost _host;
        private static Sprite _fill, _ring, _glow, _arrow;
        private static HotkeyBar _bar;
        /// <summary>
        /// Starts far in the past so the first HotbarRoot call searches at once instead of waiting
        /// out the 10-second gap.
        /// </summary>
        private static float _barLooked = -999f;
        /// <summary>
        /// Scratch list that MarkNames clears and refills on each call.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> Names = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Reflection handle on MessageHud's private centre text, read by Font() to borrow the
        /// game's font.
        /// </summary>
        private static readonly FieldInfo CenterText = AccessTools.Field(typeof(MessageHud), "m_messageCenterText");
        /// <summary>
        /// Reused buffers so HotbarBottomLeft allocates nothing per call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly List<Graphic> Parts = new List<Graphic>(64);
        internal const string NameTone = "#D9C7A0";
        private const string SimpleNickTone = "#C8D0D8";
        internal const float Radius = 24f;

        /// <summary>
        /// Created on first use on a GameObject kept across scene loads; SpeechHost.Awake builds
        /// its canvas.
        /// </summary>
        internal static SpeechHost Host
        {
            get
            {
                if (_host != null) return _host;
                GameObject go = new GameObject("RavenWatch_Speech");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _host = go.AddComponent<SpeechHost>();
                return _host;
            }
        }

        /// <summary>
        /// A talker for which Shared.IsCopy is true gets RavenVoice.BigVoice. Any other talker gets
        /// VoiceOf, which is passed the local player only for dockable cards. No voice plays when
        /// the voice index is negative or the talker carries a Raven component.
        /// </summary>
        internal static void Show(GameObject talker, Vector3 offset, float range, float seconds, bool munin, string name, string text, bool dockable)
        {
            if (talker == null || string.IsNullOrEmpty(text)) return;
            bool copy2;
            int v = Shared.IsCopy(talker, out copy2) ? RavenVoice.BigVoice(munin) : RavenVoice.VoiceOf(dockable ? Player.m_localPlayer : null, munin, talker);
            SpeechCard card = null;
            // The lambda captures the local card, which is assigned only after Say returns, so a
            // callback fired during Say sees null and Voiced returns false.
            bool played = v >= 0 && talker.GetComponent<Raven>() == null && RavenVoice.Say(talker, munin, v, text,
                    delegate(float s) { return Voiced(card, seconds, s); });
            card = ShowNow(talker, offset, range, seconds, munin, name, text, dockable);
            if (played && card != null) card.Typing();
        }

        private static SpeechCard ShowNow(GameObject talker, Vector3 offset, float range, float seconds, bool munin, string name, string text, bool dockable)
        {
            if (talker == null) return null;
            // Example: with range 0 or 100 the card gets 70. With seconds 1 and a 20-character
            // text, time is max(1.5, clamp(3 + 20/11, 7, 35) × 1.1) = 7.7.
            return Host.Show(talker, offset, Mathf.Min(range > 0f ? range : FadeTo, FadeTo), Mathf.Max(Mathf.Max(1.5f, seconds), ReadSeconds(text)), munin, name, text, dockable);
        }

        /// <summary>
        /// Returns false when there is no live card. Otherwise it extends the card to the larger of
        /// 0.6 × max(seconds, reading time) and the sound length + 1.5. Example: seconds 5, reading
        /// time 7.7, sound 4 gives max(4.62, 5.5) = 5.5.
        /// </summary>
        private static bool Voiced(SpeechCard card, float seconds, float sound)
        {
            if (card == null || card.Ending) return false;
            card.Reveal(sound);
            card.Extend(Mathf.Max(Mathf.Max(seconds, ReadSeconds(card.Text)) * 0.6f, sound + 1.5f));
            return true;
        }


        internal static float Seconds(string text, Pace pace)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            // Only Card strips rich-text tags before counting; the other paces count tags as
            // characters.
            int count = pace == Pace.Card ? Regex.Replace(text, "<[^>]*>", "").Length : text.Length;
            Rate r = Rates[(int)pace];
            return Mathf.Clamp(r.From + count * r.Per, r.Least, r.Most) * ReadScale;
        }

        /// <summary>
        /// Scales a fixed duration by the same ReadScale as Seconds.
        /// </summary>
        internal static float Hold(float seconds) { return seconds * ReadScale; }

        /// <summary>
        /// Same voice-then-card order as Show, but the voice is always chosen for the player's own
        /// object.
        /// </summary>
        internal static void ShowShoulder(Player who, bool munin, float seconds, string text)
        {
            if (who == null || string.IsNullOrEmpty(text)) return;
            SpeechCard card = null;
            bool played = RavenVoice.Say(who.gameObject, munin, RavenVoice.VoiceOf(who, munin, who.gameObject), text,
                delegate(float s) { return Voiced(card, seconds, s); });
            card = ShowShoulderNow(who, munin, seconds, text);
            if (played && card != null) card.Typing();
        }

        private static SpeechCard ShowShoulderNow(Player who, bool munin, float seconds, string text)
        {
            if (who == null) return null;
            // The card sits 2.3 units above the player and always uses the full FadeTo range.
            // Unlike ShowNow, time has no 1.5-second floor, and the card is dockable only for the
            // local player.
            SpeechCard card = Host.Show(who.gameObject, Vector3.up * 2.3f, FadeTo, Mathf.Max(seconds, ReadSeconds(text)), munin, Nicks.Title(who, munin), text, who == Player.m_localPlayer);
            // Follow lets the card track whatever Shoulder.SpeakerOf returns instead of the player
            // object.
            if (card != null) card.Follow = delegate () { return Shoulder.SpeakerOf(who, munin); };
            return card;
        }

        /// <summary>
        /// Rejects names under two non-blank characters. Repeats are dropped, so the first tone
        /// registered for a name wins; a player name equal to a nick keeps the nick's colour.
        /// </summary>
        private static void AddName(string n, string tone)
        {
            if (string.IsNullOrEmpty(n) || n.Trim().Length < 2) return;
            foreach (KeyValuePair<string, string> x in Names) if (x.Key == n) return;
            Names.Add(new KeyValuePair<string, string>(n, tone));
        }

        /// <summary>
        /// Wraps every known player name, nick and title in a colour tag. Names are sorted longest
        /// first so a longer name is wrapped before any shorter name it contains.
        /// </summary>
        internal static string MarkNames(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            Names.Clear();
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null) continue;
                // Each player is checked for both the Hugin (false) and Munin (true) nick.
                foreach (bool munin in new[] { false, true })
                {
                    string n, t;
                    Nicks.Kind k;
                    if (!Nicks.Of(pl, munin, out n, out t, out k)) continue;
                    // Simple nicks share a fixed grey; other kinds take the colour Nicks.Hex gives
                    // for their kind.
                    string col = k == Nicks.Kind.Simple ? SimpleNickTone : Nicks.Hex(k);
                    AddName(n, col);
                    AddName(t, col);
                }
                AddName(pl.GetPlayerName(), NameTone);
            }
            // The local profile's name is added even when no player object in the list carries it.
            if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
                AddName(Game.instance.GetPlayerProfile().GetName(), NameTone);
            if (Names.Count == 0) return text;
            Names.Sort(delegate(KeyValuePair<string, string> a, KeyValuePair<string, string> b) { return b.Key.Length.CompareTo(a.Key.Length); });
            try
            {
                // The lookbehind rejects letters, digits, '>', '=' and '#', and the lookahead
                // rejects letters, digits and '<'. This stops text already inside a tag from
                // matching again. Example: "Anna" is wrapped first as "<color=…>Anna</color>"; the
                // "Ann" inside it follows '>' and is skipped. On a regex error the replacements
                // made so far are kept.
                foreach (KeyValuePair<string, string> pr in Names)
                    text = Regex.Replace(text, @"(?<![\p{L}\p{N}>=#])" + Regex.Escape(pr.Key) + @"(?![\p{L}\p{N}<])", "<color=" + pr.Value + ">$0</color>");
            }
            catch { }
            return text;
        }

        internal static bool Has(GameObject talker) { return _host != null && _host.Has(talker); }

        internal static void Clear(GameObject talker) { if (_host != null) _host.Clear(talker); }

        internal static Sprite Fill()
        {
            if (_fill == null) _fill = Rounded(false);
            return _fill;
        }

        internal static Sprite Ring()
        {
            if (_ring == null) _ring = Rounded(true);
            return _ring;
        }

        /// <summary>
        /// Each pixel's distance to the central square [96,160] gives a rounded square with corner
        /// radius 96 and a one-pixel soft edge. Example: pixel (0,128) has d = 95.5 and alpha 1;
        /// pixel (0,0) has d ≈ 135 and alpha 0. The outline subtracts the same shape at radius 92,
        /// leaving a 4-pixel ring.
        /// </summary>
        private static Sprite Rounded(bool outline)
        {
            Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            Color32[] px = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float cx = Mathf.Clamp(x + 0.5f, 96f, 160f);
                    float cy = Mathf.Clamp(y + 0.5f, 96f, 160f);
                    float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                    float a = Mathf.Clamp01(96f - d + 0.5f);
                    if (outline) a -= Mathf.Clamp01(92f - d + 0.5f);
                    px[y * 256 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
                }
            t.SetPixels32(px);
            // Builds mipmaps for trilinear filtering and frees the CPU-side copy of the pixels.
            t.Apply(true, true);
            float b = 104f;
            // The 104-pixel border on each side nine-slices the sprite so the rounded corners keep
            // their size when the card stretches.
            return Sprite.Create(t, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 400f, 0u, SpriteMeshType.FullRect, new Vector4(b, b, b, b));
        }

        /// <summary>
        /// Alpha falls off with a power-4 distance from the centre, which gives a rounded-square
        /// shape. It is 1 up to 0.35 and smoothsteps to 0 at 1. The sprite is built once and
        /// cached.
        /// </summary>
        internal static Sprite Glow()
        {
            if (_glow != null) return _glow;
            Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dx = (x + 0.5f) / 128f * 2f - 1f, dy = (y + 0.5f) / 128f * 2f - 1f;
                    float d = Mathf.Pow(Mathf.Pow(Mathf.Abs(dx), 4f) + Mathf.Pow(Mathf.Abs(dy), 4f), 0.25f);
                    float a = 1f - Mathf.SmoothStep(0.35f, 1f, d);
                    px[y * 128 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255f));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            _glow = Sprite.Create(t, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
            return _glow;
        }

        /// <summary>
        /// A triangle with its base on the left and its tip on the right: a pixel is opaque while
        /// its vertical distance from the middle stays under 1 − v. The last factor halves the
        /// leftmost column, since v × 32 = 0.5 there.
        /// </summary>
        internal static Sprite Arrow()
        {
            if (_arrow != null) return _arrow;
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float v = (x + 0.5f) / 32f;
                    float h = Mathf.Abs((y + 0.5f) / 32f - 0.5f) * 2f;
                    float edge = 1f - v;
                    float a = Mathf.Clamp01((edge - h) * 32f * 0.5f + 0.5f) * Mathf.Clamp01(v * 32f);
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            _arrow = Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            return _arrow;
        }

        /// <summary>
        /// The flag makes the reflection lookup run once, even when the type is absent and both
        /// fields stay null.
        /// </summary>
        private static bool _talmeVikFontsLooked;
        private static FieldInfo _talmeVikRegular;
        private static FieldInfo _talmeVikBold;

        // TalmeVik UI's own font when that mod is there (bold falls back to regular); looked up
        // once by reflection, null without it.
        private static TMP_FontAsset TalmeVikFont(bool bold)
        {
            if (!_talmeVikFontsLooked)
            {
                _talmeVikFontsLooked = true;
                Type fonts = AccessTools.TypeByName("VeltatiaLUI.Theme.Fonts");
                if (fonts != null) { _talmeVikRegular = AccessTools.Field(fonts, "Regular"); _talmeVikBold = AccessTools.Field(fonts, "Bold"); }
            }
            FieldInfo f = bold ? (_talmeVikBold ?? _talmeVikRegular) : _talmeVikRegular;
            // A field of any other type is ignored rather than cast.
            if (f == null || f.FieldType != typeof(TMP_FontAsset)) return null;
            try { return f.GetValue(null) as TMP_FontAsset; }
            catch { return null; }
        }

        /// <summary>
        /// Falls back to the game's font, which can itself be null when MessageHud is missing.
        /// </summary>
        internal static TMP_FontAsset Font(bool bold)
        {
            TMP_FontAsset s = TalmeVikFont(bold);
            return s != null ? s : Font();
        }

        // Внутрішній шрифт гри.
        internal static TMP_FontAsset Font()
        {
            // Null when MessageHud has no instance or the reflected field was not found.
            TMP_Text t = MessageHud.instance != null && CenterText != null ? CenterText.GetValue(MessageHud.instance) as TMP_Text : null;
            return t != null ? t.font : null;
        }

        /// <summary>
        /// Takes the smallest x and y of the bottom-left corners of enabled child graphics on
        /// active objects that are not nearly transparent. Returns false when the bar is missing or
        /// inactive, or when no graphic qualifies.
        /// </summary>
        internal static bool HotbarBottomLeft(out Vector2 at)
        {
            at = Vector2.zero;
            RectTransform root = HotbarRoot();
            if (root == null || !root.gameObject.activeInHierarchy) return false;
            float minX = float.MaxValue, minY = float.MaxValue;
            bool any = false;
            root.GetComponentsInChildren<Graphic>(false, Parts);
            foreach (Graphic g in Parts)
            {
                if (g == null || !g.enabled || g.color.a <= 0.01f) continue;
                g.rectTransform.GetWorldCorners(Corners);
                minX = Mathf.Min(minX, Corners[0].x);
                minY = Mathf.Min(minY, Corners[0].y);
                any = true;
            }
            if (!any) return false;
            at = new Vector2(minX, minY);
            return true;
        }

        private static RectTransform HotbarRoot()
        {
            // While the bar is missing, the scene is searched at most once every 10 seconds.
            if (_bar == null && Time.unscaledTime - _barLooked > 10f)
            {
                _barLooked = Time.unscaledTime;
                _bar = UnityEngine.Object.FindFirstObjectByType<HotkeyBar>();
            }
            if (_bar == null || !_bar.isActiveAndEnabled) return null;
            return _bar.transform as RectTransform;
        }
    }
}
