/*
 * Builds and caches the art of the book view. Embedded PNG pictures and TTF fonts are read from
 * the assembly's manifest resources, while boards, papers, seals, icons and marks are painted
 * pixel by pixel by lambdas passed to Make and turned into HideAndDontSave sprites. The painted
 * and picture sprites share the Sprites dictionary under prefixed string keys, and source textures
 * sit in Textures, so a repeated request returns the same object. A picture that fails is cached
 * as null in Textures. Heading, Body, Italic and Runic stay null until Fonts runs once with the
 * game's own TMP font, which then serves as their fallback. Each creation is timed through Late
 * and summed until LateTold reports and resets the totals, while Smooth and Blurred copy existing
 * sprites through temporary render textures into caches keyed by the source sprite.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = System.Random;

namespace WeldaVex
{
    // Everything the open book is made of. Pictures and fonts are embedded in the
    // assembly. The papers, boards, seals and marks are drawn here from numbers.
    // Each one is made the first time it is asked for and then cached.
    internal static class BookArt
    {
        /// <summary>
        /// The hex strings are public alongside the parsed Colors below, several of which are built
        /// from these same constants through C.
        /// </summary>
        internal const string GoldHex = "#E6C77C";
        internal const string GoldInkHex = "#7a5514";
        internal const string GoodHex = "#2f5a2a";
        internal const string BadHex = "#8E1E1E";
        internal const string MutedHex = "#8c7a5c";
        internal const string InkSoftHex = "#5a3c22";

        /// <summary>
        /// Parsed once when the class initializes. A hex that ColorUtility cannot read comes out
        /// magenta rather than failing the static constructor.
        /// </summary>
        internal static readonly Color Ink = C("#3a2414");
        internal static readonly Color InkSoft = C(InkSoftHex);
        internal static readonly Color Brown = C("#6a4a2a");
        internal static readonly Color Caption = C("#7a5a32");
        internal static readonly Color GoldInk = C(GoldInkHex);
        internal static readonly Color Initial = C("#94681c");
        internal static readonly Color Good = C(GoodHex);
        internal static readonly Color Bad = C(BadHex);
        internal static readonly Color Gold = C(GoldHex);
        internal static readonly Color Paper = C("#f0e6cc");
        internal static readonly Color PaperDim = C("#c9bc9e");
        internal static readonly Color Muted = C(MutedHex);
        internal static readonly Color Munin = C("#C2503A");
        internal static readonly Color MuninDark = C("#7a2414");
        internal static readonly Color Hugin = C("#6FA8D6");
        internal static readonly Color HuginInk = C("#2a5a86");
        internal static readonly Color HuginDark = C("#2a4a6a");
        /// <summary>
        /// Card and CardLine are given as float channels with partial alpha, so they tint whatever
        /// lies under them instead of covering it.
        /// </summary>
        internal static readonly Color Card = new Color(0.98f, 0.93f, 0.81f, 0.8f);
        internal static readonly Color CardLine = new Color(0.227f, 0.141f, 0.078f, 0.55f);
        internal static readonly Color TipBg = C("#15110c");
        internal static readonly Color TipLine = C("#6a5430");
        internal static readonly Color TipInk = C("#e8dcc0");

        // The size of a brushstroke at the end of a rule
        internal const float BrushEnd = 36f;

        // Fine sprites are drawn at four times the pixels and shown at four times the ppu
        internal const float Fine = 4f;
        /// <summary>
        /// Worked example: RoundFine(6) draws a 24-pixel radius into its texture, and at 400 pixels
        /// per unit it shows at the same size as a 100-ppu sprite with radius 6.
        /// </summary>
        internal const float FinePpu = 400f;
        /// <summary>
        /// TornTile is 64. PaperSprite and PhotoCorner add 24 to it, while Fade, Fade2 and Blurred
        /// use it as their 64-pixel width. TornVariants is the modulus that keeps every variant
        /// number in 0..5.
        /// </summary>
        internal const float TornBorder = 12f;
        internal const float TornTile = 64f;
        internal const int TornVariants = 6;
        internal const float CornerSize = 22f;

        /// <summary>
        /// Returns magenta instead of throwing on a string it cannot parse, so a bad hex shows as
        /// bright magenta on screen.
        /// </summary>
        internal static Color C(string hex) { return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.magenta; }
        /// <summary>
        /// Color is a struct, so this changes and returns a copy and the caller's value is
        /// untouched.
        /// </summary>
        internal static Color A(Color c, float a) { c.a = a; return c; }
        internal static Color RavenInk(bool munin) { return munin ? Munin : HuginInk; }

        /// <summary>
        /// Records one lazy creation, given a Stopwatch timestamp taken before the work. A gap of
        /// Frequency/200 ticks gives 5 ms, which is counted and, being at least 2 ms, also named as
        /// "key 5" while fewer than 12 names are held.
        /// </summary>
        internal static void Late(string what, long from)
        {
            double ms = (Stopwatch.GetTimestamp() - from) * 1000.0 / Stopwatch.Frequency;
            _lateN++;
            _lateMs += ms;
            if (ms >= 2 && LateNames.Count < 12) LateNames.Add(what + " " + ms.ToString("0"));
        }

        /// <summary>
        /// Reports every creation since the previous call and then zeroes the counters, so each
        /// report covers only new work. Nothing made gives "". Three makes totalling 7.4 ms, one of
        /// them slow, read " · made at a click: 3, 7 ms (boardwood 5)".
        /// </summary>
        internal static string LateTold()
        {
            if (_lateN == 0) return "";
            string s = " · made at a click: " + _lateN + ", " + _lateMs.ToString("0") + " ms"
                + (LateNames.Count > 0 ? " (" + string.Join(", ", LateNames.ToArray()) + ")" : "");
            _lateN = 0;
            _lateMs = 0;
            LateNames.Clear();
            return s;
        }

        // The bytes of a resource embedded in this assembly, or null when there is none
        private static byte[] Resource(string name)
        {
            // Stream.Read may return fewer bytes than asked, hence the loop. If the stream ends
            // early, the rest of the array stays zero. A missing resource yields null.
            using (var s = typeof(BookArt).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                var data = new byte[s.Length];
                int read = 0;
                while (read < data.Length)
                {
                    int n = s.Read(data, read, data.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                return data;
            }
        }

        /// <summary>
        /// Looked up through reflection once, at class initialization. If the method is not found,
        /// every picture resolves to null instead of throwing.
        /// </summary>
        private static readonly MethodInfo LoadImage = AccessTools.Method(typeof(ImageConversion),
            "LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        // A picture embedded as PNG. One that cannot be read is null, and is cached as null.
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Readable and unreadable copies are cached apart, under name and name + ":r". Apply(true,
        /// true) frees the CPU-side pixels that GetPixels needs, so both kinds can exist for one
        /// PNG.
        /// </summary>
        internal static Texture2D Texture(string name, bool readable = false)
        {
            string key = readable ? name + ":r" : name;
            if (Textures.TryGetValue(key, out var cached)) return cached;
            cached = null;
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                // The resource name is the folder prefix plus the picture name plus ".png", so
                // Texture("brush-gold") looks for "RavenWatch.book.brush-gold.png".
                byte[] d = Resource("RavenWatch.book." + name + ".png");
                if (d != null && LoadImage != null)
                {
                    // The 2x2 size is only a starting point, since LoadImage resizes the texture
                    // to the PNG's own size.
                    cached = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                    {
                        hideFlags = HideFlags.HideAndDontSave,
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Trilinear
                    };
                    // On success, mipmaps are built and, unless readable was asked for, the CPU
                    // copy is released. On a failed decode the texture is destroyed, and the null
                    // stored below means the decode is never retried.
                    if ((bool)LoadImage.Invoke(null, new object[] { cached, d }))
                        cached.Apply(true, !readable);
                    else { UnityEngine.Object.Destroy(cached); cached = null; }
                }
            }
            catch (Exception e) { Log("picture " + name + ": " + e.Message); cached = null; }
            // Timing and caching happen for failures as well, so a broken picture costs one
            // attempt only.
            Late(name, t0);
            Textures[key] = cached;
            return cached;
        }

        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        private static readonly List<string> LateNames = new List<string>();
        private static int _lateN;
        private static double _lateMs;

        /// <summary>
        /// The whole texture becomes a centred sprite at 100 pixels per unit. The FullRect mesh
        /// keeps the quad rectangular for sliced or tiled drawing. A missing texture is cached as a
        /// null sprite.
        /// </summary>
        internal static Sprite Picture(string name)
        {
            if (Sprites.TryGetValue(name, out var cached)) return cached;
            var t = Texture(name);
            cached = t != null ? Sprite.Create(t, new Rect(0, 0, t.width, t.height),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect) : null;
            if (cached != null) cached.hideFlags = HideFlags.HideAndDontSave;
            Sprites[name] = cached;
            return cached;
        }

        // A picture stretched between its borders, so the corners keep the drawing's own size
        internal static Sprite Sliced(string name, float border, float down = -1f)
        {
            // A negative down means one border on all four sides. The key names down only when it
            // differs, so Sliced("x", 10) and Sliced("x", 10, 10) share one sprite.
            if (down < 0f) down = border;
            string key = "sliced:" + name + (down != border ? ":" + down.ToString(CultureInfo.InvariantCulture) : "");
            if (Sprites.TryGetValue(key, out var cached)) return cached;
            var t = Texture(name);
            // Borders are doubled into texture pixels, in Unity's left, bottom, right, top order.
            // Sliced("x", 10, 6) keeps 20 pixels at left and right and 12 at bottom and top, and
            // stretches only the middle.
            float b = border * 2, d = down * 2;
            cached = t != null ? Sprite.Create(t, new Rect(0, 0, t.width, t.height),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(b, d, b, d)) : null;
            if (cached != null) cached.hideFlags = HideFlags.HideAndDontSave;
            Sprites[key] = cached;
            return cached;
        }

        // A picture whose middle stretches while the two ends stay as they were drawn
        internal static Sprite Brush(string name)
        {
            // Borders of BrushEnd (36) pixels at left and right and none at top and bottom, so
            // stretching lengthens the stroke without squashing its ends.
            string key = "brush:" + name;
            if (Sprites.TryGetValue(key, out var cached)) return cached;
            var t = Texture(name);
            cached = t != null ? Sprite.Create(t, new Rect(0, 0, t.width, t.height),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(BrushEnd, 0, BrushEnd, 0)) : null;
            if (cached != null) cached.hideFlags = HideFlags.HideAndDontSave;
            Sprites[key] = cached;
            return cached;
        }

        internal static Sprite Portrait(bool munin)
        {
            // The portrait cut to a circle, Munin's mirrored
            string key = munin ? "portrait:m" : "portrait:h";
            if (Sprites.TryGetValue(key, out var cached)) return cached;
            cached = null;
            try
            {
                // The readable copy is required because GetPixels32 reads CPU-side pixels.
                var t = Texture(munin ? "portrait-munin" : "portrait-huginn", true);
                if (t != null)
                {
                    // Only the width is read, so the picture is handled as a square of width by
                    // width pixels.
                    int size = t.width;
                    var px = t.GetPixels32();
                    var outp = new Color32[size * size];
                    float mid = size / 2f;
                    for (int y = 0; y < size; y++)
                        for (int x = 0; x < size; x++)
                        {
                            // Munin's copy reads each row from the opposite column, which mirrors
                            // it left to right. Huginn's reads straight across.
                            int sx = munin ? size - 1 - x : x;
                            var p = px[y * size + sx];
                            float r = Mathf.Sqrt((x + 0.5f - mid) * (x + 0.5f - mid) +
                                                 (y + 0.5f - mid) * (y + 0.5f - mid));
                            // Alpha is scaled by mid minus the pixel's distance from the centre,
                            // giving a one-pixel soft rim. For size 256 (mid 128), a pixel 127.5
                            // out keeps half its alpha, and anything 128 or more out goes clear.
                            p.a = (byte)(p.a * Mathf.Clamp01(mid - r));
                            outp[y * size + x] = p;
                        }
                    var sq = NewTex(size, size, true);
                    sq.SetPixels32(outp);
                    // Mipmaps are built and the CPU copy is released, since the cut picture is
                    // only drawn from now on.
                    sq.Apply(true, true);
                    cached = Sprite.Create(sq, new Rect(0, 0, size, size),
                        new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                    cached.hideFlags = HideFlags.HideAndDontSave;
                }
            }
            catch (Exception e) { Log("portrait: " + e.Message); }
            // Any exception leaves null here, and that null is cached too, so a failing portrait
            // is not rebuilt on each call.
            Sprites[key] = cached;
            return cached;
        }

        // The book's own fonts, made once from the embedded files
        internal static TMP_FontAsset Heading, Body, Italic, Runic;

        // The body face as a plain font, for IMGUI
        internal static Font Words
        {
            get
            {
                // The first read makes one attempt. Every later read returns that result,
                // including null after a failure.
                if (_wordsTried) return _words;
                _wordsTried = true;
                try
                {
                    // UnityEngine.Font is built from a path on disk rather than from bytes, which
                    // is why the embedded file is first written out by FontFile.
                    string path = FontFile("Alegreya-Regular.ttf");
                    if (path != null)
                        _words = new Font(path) { hideFlags = HideFlags.HideAndDontSave };
                    Log("IMGUI font: " + (_words != null ? _words.name + ", dynamic " + _words.dynamic : "none"));
                }
                catch (Exception e) { Log("IMGUI font: " + e.Message); }
                return _words;
            }
        }

        // An embedded font written out to the cache folder, rewritten when its size differs
        private static string FontFile(string file)
        {
            // Returns null when the resource is absent, and callers treat that as no font.
            byte[] all = Resource("RavenWatch.fonts." + file);
            if (all == null) return null;
            string dir = Path.Combine(Paths.CachePath, "RavenWatch-fonts");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, file);
            // Only the length is compared. A file that already has the embedded length is left
            // untouched, and a different length is overwritten.
            if (!File.Exists(path) || new FileInfo(path).Length != all.Length)
                File.WriteAllBytes(path, all);
            return path;
        }

        private static bool _fontsTried, _wordsTried;
        private static Font _words;

        internal static void Fonts(TMP_FontAsset game)
        {
            // Runs once. Later calls return at once even if the first attempt produced no fonts.
            if (_fontsTried) return;
            _fontsTried = true;
            // Give TMP's mobile SDF shader reference a shader, falling back to the game font's own
            try
            {
                // A private static field of TMP's ShaderUtilities is set through reflection. The
                // desktop SDF shader is tried first, then the mobile one, then the shader of the
                // game font's material. Failures are logged and font creation still goes ahead.
                var f = AccessTools.Field(typeof(ShaderUtilities), "k_ShaderRef_MobileSDF");
                var sh = Shader.Find("TextMeshPro/Distance Field");
                if (sh == null) sh = Shader.Find("TextMeshPro/Mobile/Distance Field");
                if (sh == null && game != null && game.material != null) sh = game.material.shader;
                if (f != null && sh != null) f.SetValue(null, sh);
            }
            catch (Exception e) { Log("font shader: " + e.Message); }
            // Each font gets the game font as its only fallback, so glyphs missing from an
            // embedded face are looked up there.
            Heading = Make("Forum-Regular.ttf", game);
            Body = Make("Alegreya-Regular.ttf", game);
            Italic = Make("Alegreya-Italic.ttf", game);
            Runic = Make("NotoSansRunic-Regular.ttf", game);
            // The body's italic is the real italic face rather than a slanted regular
            try
            {
                // TMP indexes fontWeightTable by weight divided by 100, so entry 4 is weight 400.
                // Setting its italic face makes italic Body text use the Italic asset. The length
                // check guards the index, and errors are ignored.
                if (Body != null && Italic != null && Body.fontWeightTable != null && Body.fontWeightTable.Length > 4)
                    Body.fontWeightTable[4].italicTypeface = Italic;
            }
            catch { }
            // One rune font behind each of the others
            if (Runic != null)
                foreach (var f in new[] { Heading, Body, Italic })
                {
                    // Runic is added after the game font already in each table, so the game font
                    // is searched first. Contains keeps it from being added twice, and fonts that
                    // failed are skipped.
                    if (f == null) continue;
                    if (f.fallbackFontAssetTable == null) f.fallbackFontAssetTable = new List<TMP_FontAsset>();
                    if (!f.fallbackFontAssetTable.Contains(Runic)) f.fallbackFontAssetTable.Add(Runic);
                }
            // Lists the faces that were made. "none, the game's own" appears only when both
            // Heading and Body are null.
            Log("fonts: " + (Heading != null ? "Forum " : "") + (Body != null ? "Alegreya " : "")
                + (Italic != null ? "Alegreya-Italic " : "") + (Runic != null ? "Runic" : "")
                + (Heading == null && Body == null ? "none, the game's own" : ""));
        }

        // A dynamic SDF font asset from an embedded font file, with the game's font behind it
        private static TMP_FontAsset Make(string file, TMP_FontAsset fallback)
        {
            // CreateFontAsset is called with face 0, 72-point sampling, 8 pixels of padding, SDFAA
            // rendering and a 2048 by 2048 atlas. A null asset or any exception gives null, which
            // Fonts treats as a missing face.
            try
            {
                string path = FontFile(file);
                if (path == null) return null;
                var f = TMP_FontAsset.CreateFontAsset(path, 0, 72, 8,
                    UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 2048, 2048);
                if (f == null) return null;
                // The Alegreya regular file becomes "RavenWatch-Alegreya-Regular", and a <font>
                // tag uses this name.
                f.name = "RavenWatch-" + Path.GetFileNameWithoutExtension(file);
                // When the first atlas fills up, another atlas texture is added instead of glyphs
                // being dropped.
                f.isMultiAtlasTexturesEnabled = true;
                if (fallback != null) f.fallbackFontAssetTable = new List<TMP_FontAsset> { fallback };
                f.hideFlags = HideFlags.HideAndDontSave;
                if (f.material != null) { f.material.hideFlags = HideFlags.HideAndDontSave; f.material.name = f.name + " Material"; }
                try
                {
                    // Two private hash fields are reset to zero through reflection. A missing
                    // field is skipped, and any exception is swallowed so the font is still
                    // returned.
                    var mh = AccessTools.Field(typeof(TMP_FontAsset), "m_MaterialHashCode");
                    if (mh != null) mh.SetValue(f, 0);
                    var h = AccessTools.Field(typeof(TMP_FontAsset), "m_HashCode");
                    if (h != null) h.SetValue(f, 0);
                }
                catch { }
                // So a line can name this font in a <font> tag
                try { MaterialReferenceManager.AddFontAsset(f); } catch (Exception e) { Log("font " + file + " <font> tag: " + e.Message); }
                return f;
            }
            catch (Exception e) { Log("font " + file + ": " + e.Message); return null; }
        }

        private static Texture2D NewTex(int w, int h, bool mips = false)
        {
            // Sizes below one are raised to 1. Mipmapped textures filter trilinearly, the rest
            // bilinearly. Clamp wrap stops edge pixels from bleeding in from the opposite side.
            var t = new Texture2D(Mathf.Max(1, w), Mathf.Max(1, h), TextureFormat.RGBA32, mips);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = mips ? FilterMode.Trilinear : FilterMode.Bilinear;
            return t;
        }

        // A sprite drawn pixel by pixel from a formula, made the first time it is asked for
        // and cached by its key
        private static Sprite Make(string key, int w, int h, Func<float, float, Color> pixel,
            Vector4 border, bool mips = false, TextureWrapMode wrap = TextureWrapMode.Clamp, float ppu = 100f)
        {
            // Only a non-null hit counts as cached. The formula is sampled at pixel centres (x +
            // 0.5, y + 0.5) with y counting up from the bottom row, as Unity textures do, so "top"
            // in these formulas means high y.
            if (Sprites.TryGetValue(key, out var cached) && cached != null) return cached;
            long t0 = Stopwatch.GetTimestamp();
            var tex = NewTex(w, h, mips);
            tex.wrapMode = wrap;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = pixel(x + 0.5f, y + 0.5f);
            tex.SetPixels(px);
            // Builds mipmaps if asked and releases the CPU copy, so these textures cannot be read
            // back with GetPixels.
            tex.Apply(mips, true);
            // The border is given in texture pixels, in left, bottom, right, top order. Pixels per
            // unit default to 100, and FinePpu is passed for the fine sprites.
            cached = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), ppu,
                0, SpriteMeshType.FullRect, border);
            cached.hideFlags = HideFlags.HideAndDontSave;
            Sprites[key] = cached;
            Late(key, t0);
            return cached;
        }

        // Positive outside, negative inside: the distance to the edge of a rounded box.
        // With topOnly the lower corners stay square.
        private static float BoxDistance(float x, float y, float w, float h, float r, bool topOnly)
        {
            // The signed distance to a rounded box of w by h centred in the texture. With topOnly,
            // the lower half (y below h/2) uses radius 0, so only the upper corners round.
            float rr = topOnly && y < h / 2f ? 0f : r;
            // Worked example: w = h = 10, r = 3. At the centre, qx = qy = -2 and the result is -2
            // - 3 = -5. At corner pixel (0.5, 0.5), qx = qy = 2.5, the length 3.54 minus 3 gives
            // 0.54, just outside the box.
            float qx = Mathf.Abs(x - w / 2f) - (w / 2f - rr);
            float qy = Mathf.Abs(y - h / 2f) - (h / 2f - rr);
            return new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude + Mathf.Min(Mathf.Max(qx, qy), 0f) - rr;
        }

        internal static Sprite Round(float r, bool topOnly = false)
        {
            // The texture is twice the radius plus four pixels of margin, and the border covers
            // each whole corner. r = 6 gives a 16-pixel texture with border 7. Alpha 0.5 - d puts
            // half coverage on the exact edge.
            int n = Mathf.CeilToInt(r) * 2 + 4;
            float b = Mathf.Ceil(r) + 1f;
            return Make("round:" + r + (topOnly ? "t" : ""), n, n,
                (x, y) => new Color(1, 1, 1, Mathf.Clamp01(0.5f - BoxDistance(x, y, n, n, r, topOnly))),
                new Vector4(b, b, b, b));
        }

        internal static Sprite Frame(float r, float width)
        {
            // The size follows the larger of radius and line width, so a line thicker than the
            // radius still fits inside the border.
            int n = Mathf.CeilToInt(Mathf.Max(r, width)) * 2 + 4;
            float b = Mathf.Ceil(Mathf.Max(r, width)) + 1f;
            return Make("frame:" + r + ":" + width, n, n, (x, y) =>
            {
                float d = BoxDistance(x, y, n, n, r, false);
                // The first factor keeps pixels inside the outer edge, and the second drops those
                // deeper than width. With width 2, a pixel at d = -1 is fully lit and one at d =
                // -3 is clear.
                return new Color(1, 1, 1, Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(0.5f + d + width));
            }, new Vector4(b, b, b, b));
        }

        internal static Sprite RoundFine(float r, bool topOnly = false)
        {
            // Drawn at four times the radius and shown at 400 ppu. Dividing by two spreads the
            // soft edge over two texture pixels, which is half a shown pixel. r = 6 gives big =
            // 24, n = 56 and border 26.
            float big = r * Fine;
            int n = Mathf.CeilToInt(big) * 2 + 8;
            float b = Mathf.Ceil(big) + 2f;
            return Make("roundF:" + r + (topOnly ? "t" : ""), n, n,
                (x, y) => new Color(1, 1, 1, Mathf.Clamp01((0.5f - BoxDistance(x, y, n, n, big, topOnly)) / 2f)),
                new Vector4(b, b, b, b), true, TextureWrapMode.Clamp, FinePpu);
        }

        internal static Sprite FrameFine(float r, float width, bool topOnly = false)
        {
            // Radius and width are both scaled by Fine, and both edges are softened over two
            // texture pixels, as in RoundFine.
            float big = r * Fine;
            float wide = width * Fine;
            int n = Mathf.CeilToInt(Mathf.Max(big, wide)) * 2 + 8;
            float b = Mathf.Ceil(Mathf.Max(big, wide)) + 2f;
            return Make("frameF:" + r + ":" + width + (topOnly ? "t" : ""), n, n, (x, y) =>
            {
                float d = BoxDistance(x, y, n, n, big, topOnly);
                return new Color(1, 1, 1, Mathf.Clamp01((0.5f - d) / 2f) * Mathf.Clamp01((0.5f + d + wide) / 2f));
            }, new Vector4(b, b, b, b), true, TextureWrapMode.Clamp, FinePpu);
        }

        // c laid over under by its own alpha; the result is opaque
        private static Color Over(Color under, Color c)
        {
            // A lerp by c's alpha. The result is always opaque, so further layers can be stacked
            // on it.
            return new Color(Mathf.Lerp(under.r, c.r, c.a), Mathf.Lerp(under.g, c.g, c.a),
                Mathf.Lerp(under.b, c.b, c.a), 1f);
        }

        // A tapered iron band, with rivets if asked for
        internal static Sprite BoardIron(bool rivets, bool foot = false)
        {
            // The foot variant is 30 by 36 with one rivet, and the full band is 48 by 72 with
            // three.
            int w = foot ? 30 : 48, h = foot ? 36 : 72;
            UnityEngine.Vector2[] at = foot ? new[] { new UnityEngine.Vector2(19.5f, 17.5f) }
                : new[] { new UnityEngine.Vector2(32.5f, 59.5f), new UnityEngine.Vector2(32.5f, 12.5f), new UnityEngine.Vector2(15.5f, 36f) };
            float half = h * 0.5f, point = foot ? 18f : 30f;
            return Make("boardiron:" + rivets + ":" + foot, w, h, (x, y) =>
            {
                float m = 1f - y / h;
                // soft is 0 on the middle row and point on the top and bottom rows. The left edge
                // therefore starts at x = 0 in the middle and moves right towards both ends,
                // forming a point at the left. Alpha ramps over one pixel past that edge.
                float soft = Mathf.Abs(y - half) / half * point;
                if (x <= soft - 1f) return Color.clear;
                // m is 0 on the top row and 1 on the bottom, so the metal shades from light grey
                // at the top to near black at the bottom.
                var c = Stops(m, new[] { 0f, 0.4f, 1f }, new[] { "#8a857a", "#4e4a42", "#24211c" });
                c.a = Mathf.Clamp01(x - soft + 1f);
                // Inside a 2.5-pixel disc around a rivet centre, the rivet colour replaces the
                // band.
                if (rivets) foreach (var r in at)
                    if ((new UnityEngine.Vector2(x, y) - r).sqrMagnitude < 2.5f * 2.5f) return Rivet(x, y, r, 2.5f);
                return c;
            }, Vector4.zero);
        }

        internal static Sprite BoardPlank
        {
            get
            {
                return Make("boardplank", 64, 72, (x, y) =>
                {
                    // t is 0 at the top row, so t * 72 counts rows downward from the top.
                    float t = 1f - y / 72f;
                    var a = Stops(t, new[] { 0f, 0.3f, 0.65f, 1f }, new[] { "#86603e", "#664628", "#4a3119", "#2a1a0c" });
                    // The grain repeats every 12 rows, with a dark line at rows 4 to 5 of each
                    // band and a faint light line at row 11.
                    float by = Mathf.Repeat(t * 72f, 12f);
                    if (by >= 4 && by < 5) a = Over(a, new Color(0.08f, 0.05f, 0.02f, 0.16f));
                    if (by >= 11) a = Over(a, new Color(1f, 0.86f, 0.63f, 0.05f));
                    // The top two rows get a highlight and the bottom three a 45% shadow.
                    if (t * 72f < 2) a = Over(a, new Color(1f, 0.86f, 0.63f, 0.25f));
                    if (t * 72f > 69) a = Over(a, new Color(0f, 0f, 0f, 0.45f));
                    // Dark seams lie within one row of rows 11 and 61 from the top.
                    float gap = Mathf.Min(Mathf.Abs(t * 72f - 11f), Mathf.Abs(t * 72f - 61f));
                    if (gap < 1f) a = Over(a, new Color(0f, 0f, 0f, 0.5f));
                    return a;
                }, Vector4.zero);
            }
        }

        private static Color Rivet(float x, float y, UnityEngine.Vector2 at, float r)
        {
            // The distance is measured from a point 0.32 r up and to the left of the centre, so
            // that side is lightest, and the disc darkens linearly until the distance reaches r.
            return Color.Lerp(C("#d8d0c0"), C("#6e685c"),
                (new UnityEngine.Vector2(x, y) - at + new UnityEngine.Vector2(r * 0.32f, -r * 0.32f)).magnitude / r);
        }

        // How far a point lies inside a box whose sides slope in by `side` towards top and bottom
        private static float Inside(float x, float y, float w, float h, float side)
        {
            // fromEdge is the distance to the top or bottom. across is the distance to the nearer
            // side, shrunk by the inset that grows towards the ends and divided by the slope's
            // length so it is measured square to the slanted side.
            float fromEdge = h * 0.5f - Mathf.Abs(y - h * 0.5f);
            float across = Mathf.Min(x, w - x);
            float slope = side / (h * 0.5f);
            // Worked example for the plaque (96 by 94, side 24): on the middle row the sides lie
            // at x = 0 and 96, and on the top row they are pulled in by 24 pixels each.
            return Mathf.Min(fromEdge, (across - Mathf.Abs(y - h * 0.5f) * slope) / Mathf.Sqrt(1f + slope * slope));
        }

        // A plaque with a gold rim and two rivets; its pointed ends stay as drawn
        internal static Sprite BoardPlaque
        {
            get
            {
                // Depth d from Inside picks the layer: under 3 a gold rim faded by d, to 9 a dark
                // band, to 10.5 a gold line, and beyond that the face, shaded up to depth 14. The
                // left and right borders of BoardPlaqueSide (30) cover the 24-pixel slope and its
                // rim, so stretching widens only the straight middle.
                var rivets = new[] { new UnityEngine.Vector2(8.5f, 46.5f), new UnityEngine.Vector2(86.5f, 46.5f) };
                return Make("boardplaque", 96, 94, (x, y) =>
                {
                    float d = Inside(x, y, 96f, 94f, 24f);
                    float t = 1f - y / 94f;
                    float by = Mathf.Repeat(t * 94f, 10f);
                    if (d <= 0f) return Color.clear;
                    Color c;
                    if (d < 3f)
                    {
                        c = Stops(t, new[] { 0f, 0.4f, 1f }, new[] { "#e0b660", "#b8893e", "#7f4e04" });
                        c.a = Mathf.Clamp01(d);
                    }
                    else if (d < 9f)
                        c = Stops(t, new[] { 0f, 0.55f, 1f }, new[] { "#5e3f22", "#3e2814", "#24160a" });
                    else if (d < 10.5f)
                        return Over(Stops(t, new[] { 0f, 0.55f, 1f }, new[] { "#5e3f22", "#3e2814", "#24160a" }),
                            new Color(0.72f, 0.54f, 0.24f, 0.55f));
                    else
                    {
                        c = Stops(t, new[] { 0f, 0.6f, 1f }, new[] { "#523720", "#36230f", "#22150a" });
                        if (d < 14f) c = Over(c, new Color(0f, 0f, 0f, 0.25f));
                    }
                    // A faint grain line every 10 rows crosses all but the gold rim, and the
                    // rivets at both ends are painted last, over everything.
                    if (d >= 3f && by >= 4f && by < 5f) c = Over(c, new Color(0f, 0f, 0f, 0.13f));
                    foreach (var r in rivets)
                        if ((new UnityEngine.Vector2(x, y) - r).sqrMagnitude < 3.5f * 3.5f) return Rivet(x, y, r, 3.5f);
                    return c;
                }, new Vector4(BoardPlaqueSide, 0f, BoardPlaqueSide, 0f));
            }
        }

        // Six planks with seams, grain and three knots, darkened towards the edges
        internal static Sprite BoardWood
        {
            get
            {
                // Five seam x positions split the width into six planks with their own colours.
                // Each knot is (x, y, radius), stretched 2.4 times taller than it is wide.
                float[] seams = { 75f, 159f, 226f, 314f, 385f };
                Color[] planks = { C("#5c3f24"), C("#4c331d"), C("#614528"), C("#523821"), C("#5a3d22"), C("#48301b") };
                var knots = new[] { new UnityEngine.Vector3(108f, 177f, 7f), new UnityEngine.Vector3(349f, 95f, 6f), new UnityEngine.Vector3(193f, 36f, 5f) };
                return Make("boardwood", 472, 256, (x, y) =>
                {
                    // p counts the seams at or left of x, so x = 100 passes only 75 and takes
                    // plank 1.
                    int p = 0;
                    while (p < seams.Length && x >= seams[p]) p++;
                    var c = planks[p];
                    float t = 1f - y / 256f;
                    // Rows below the top 30% darken progressively, up to 21% at the bottom row.
                    c = Color.Lerp(c, Color.black, Mathf.Max(0, t - 0.3f) * 0.3f);
                    if (Mathf.Repeat(x + y * 0.01f, 9f) < 0.7f) c = Over(c, new Color(0.08f, 0.04f, 0.02f, 0.13f));
                    if (Mathf.Repeat(x - y * 0.012f, 14.5f) < 0.6f) c = Over(c, new Color(0.08f, 0.04f, 0.02f, 0.1f));
                    foreach (var k in knots)
                    {
                        // Inside the knot ellipse (r < 1), a dark core fades outward. From 1 to 4
                        // a weaker sine-shaded ring surrounds it.
                        float kx = (x - k.x) / k.z, ky = (y - k.y) / (k.z * 2.4f), r = kx * kx + ky * ky;
                        if (r < 1f) c = Over(c, new Color(0.12f, 0.07f, 0.03f, Mathf.Lerp(0.85f, 0f, r)));
                        else if (r < 4f) c = Over(c, new Color(0.12f, 0.07f, 0.03f, 0.2f * Mathf.Sin(r)));
                    }
                    foreach (float s in seams)
                    {
                        // Each seam is one dark column just left of it and a half-pixel highlight
                        // just right.
                        if (x >= s - 1f && x < s) c = Over(c, new Color(0.04f, 0.02f, 0.01f, 0.7f));
                        else if (x >= s && x < s + 0.5f) c = Over(c, new Color(1f, 0.86f, 0.67f, 0.1f));
                    }
                    // Within 25 pixels of any edge the wood darkens, by up to 50% at the edge
                    // itself.
                    float eb = Mathf.Min(Mathf.Min(x, 472f - x) / 25f, Mathf.Min(y, 256f - y) / 25f);
                    if (eb < 1f) c = Color.Lerp(c, Color.black, (1f - eb) * 0.5f);
                    // High y is the top row, so the top nine rows darken a further 45% at most.
                    if (256f - y < 9f) c = Color.Lerp(c, Color.black, (9f - (256f - y)) / 9f * 0.45f);
                    return c;
                }, Vector4.zero);
            }
        }

        // A wooden post with one rivet, repeating along its length
        internal static Sprite BoardPost
        {
            get
            {
                // The rivet sits at mid-height. The texture repeats vertically, so it appears once
                // per 168 pixels of post.
                var rivet = new UnityEngine.Vector2(11.5f, 84f);
                return Make("boardpost", 24, 168, (x, y) =>
                {
                    var c = Stops(x / 23f, new[] { 0f, 0.3f, 0.62f, 1f }, new[] { "#3a2412", "#75522f", "#5a3d22", "#22140a" });
                    // The grain's sine has a period of exactly 168 rows, the texture's height, so
                    // the wave meets itself where the post repeats.
                    if (Mathf.Repeat(x + Mathf.Sin(y * 3.1415927f * 2f / 168f) * 0.8f, 5f) < 0.6f) c = Over(c, new Color(0.08f, 0.04f, 0.02f, 0.14f));
                    // A dark row and a light row at the bottom of each tile draw a joint between
                    // repeats.
                    if (y < 2) c = Over(c, new Color(0.04f, 0.02f, 0.01f, 0.7f));
                    else if (y < 3) c = Over(c, new Color(1f, 0.86f, 0.67f, 0.12f));
                    if (x < 1 || x >= 23) c = Over(c, new Color(0.04f, 0.02f, 0.01f, 0.7f));
                    float d = (new UnityEngine.Vector2(x, y) - rivet).magnitude;
                    if (d < 2.5f) return Rivet(x, y, rivet, 2.5f);
                    if (d < 3.6f) c = Over(c, new Color(0.04f, 0.02f, 0.01f, 0.45f));
                    return c;
                }, default, false, TextureWrapMode.Repeat);
            }
        }
        internal static Sprite BoardBeam
        {
            get
            {
                return Make("boardbeam", 64, 36, (x, y) =>
                {
                    // t counts rows from the top. The beam uses the plank's palette with grain
                    // lines every 9 rows, a highlight on the top two rows and a shadow below row
                    // 33.
                    float t = (1f - y / 36f) * 36f;
                    float by = Mathf.Repeat(t, 9f);
                    var c = Stops(t / 36f, new[] { 0f, 0.3f, 0.65f, 1f }, new[] { "#86603e", "#664628", "#4a3119", "#2a1a0c" });
                    if (by >= 3 && by < 4) c = Over(c, new Color(0.08f, 0.05f, 0.02f, 0.16f));
                    if (t < 2) c = Over(c, new Color(1f, 0.86f, 0.63f, 0.25f));
                    if (t > 33) c = Over(c, new Color(0f, 0f, 0f, 0.45f));
                    return c;
                }, Vector4.zero);
            }
        }

        internal static Sprite BoardDash
            => Make("boarddash", 6, 1, (x, y) => { return x < 4 ? Color.white : Color.clear; }, default, false, TextureWrapMode.Repeat);

        internal static Sprite BoardRail
        {
            get
            {
                return Make("boardrail", 4, 10, (x, y) =>
                {
                    // A three-stop metal gradient from lit at the top to dark at the bottom.
                    return Stops(1f - y / 10f, new[] { 0f, 0.5f, 1f }, new[] { "#6e685c", "#3a362f", "#1e1c18" });
                }, Vector4.zero);
            }
        }

        // A plate at the top, then chain rings on a thin rod
        internal static Sprite BoardChain
        {
            get
            {
                return Make("boardchain", 18, 80, (x, y) =>
                {
                    // the plate first
                    float p = 80f - y;
                    // p counts rows from the top. Rows with p above 72 are the top eight rows,
                    // which form the full-width plate.
                    float dx = Mathf.Abs(x - 9f);
                    if (p > 72f) return dx < 9f ? Stops((p - 72f) / 8f, new[] { 0f, 1f }, new[] { "#7a756a", "#2e2b26" }) : Color.clear;
                    // a ring every 24 pixels
                    float v = Mathf.Repeat(p, 24f);
                    // Below the plate the pattern repeats every 24 rows. The first 17 rows of each
                    // period hold a ring, an ellipse 5.5 wide and 8.5 tall with its inner part
                    // cleared. For example, y = 40 gives p = 40 and v = 16, the bottom of the
                    // second ring.
                    if (v < 17f)
                    {
                        float ux = (x - 9f) / 5.5f, uy = (v - 8.5f) / 8.5f, d = ux * ux + uy * uy;
                        return d <= 1f && d > 0.32f ? C("#5e594f") : Color.clear;
                    }
                    // the rod between the rings
                    return Mathf.Abs(x - 9f) < 1.5f ? Color.Lerp(C("#9a948a"), C("#3a3630"), (x - 7.5f) / 3f) : Color.clear;
                }, Vector4.zero);
            }
        }

        // A dark rounded iron square with a lit upper edge
        internal static Sprite IronClose
        {
            get
            {
                var top = C("#5e6062");
                var low = C("#2b2c2e");
                var edge = C("#141517");
                return Make("ironclose", 92, 92, (x, y) =>
                {
                    // A 68-pixel square grown by a radius of 11 gives a 90-pixel rounded square in
                    // the 92-pixel texture. d is its signed distance.
                    float ox = Mathf.Max(Mathf.Abs(x - 46f) - 34f, 0f);
                    float oy = Mathf.Max(Mathf.Abs(y - 46f) - 34f, 0f);
                    float d = Mathf.Sqrt(ox * ox + oy * oy) - 11f;
                    if (d > 0) return Color.clear;
                    // The outer three pixels are a near-black edge, softened only at the outside.
                    // The fill blends from dark at the bottom to lighter at the top, and just
                    // inside the edge on the upper half it is lifted 18% towards white.
                    if (d > -3f) { var e = edge; e.a = Mathf.Clamp01(-d); return e; }
                    var c = Color.Lerp(low, top, y / 92f);
                    if (d > -5f && y > 46f) c = Color.Lerp(c, Color.white, 0.18f);
                    return c;
                }, Vector4.zero, true);
            }
        }

        // Words written in runes, letter by letter
        internal static string RuneWords(string name)
        {
            // Each character found in from is replaced by the character at the same index in to.
            // The two tables are matched purely by position.
            const string from = "абвгґдеєжзиіїйклмнопрстуфхцчшщюяabcdefghijklmnopqrstuvwxyz";
            const string to = "ᚨᛒᚹᚷᚷᛞᛖᛖᛃᛉᛁᛁᛁᛃᚲᛚᛗᚾᛟᛈᚱᛊᛏᚢᚠᚺᛊᚲᛊᛊᚢᚨᚨᛒᚲᛞᛖᚠᚷᚺᛁᛃᚲᛚᛗᚾᛟᛈᚲᚱᛊᛏᚢᚹᚹᛉᛃᛉ";
            var o = new StringBuilder();
            // Null counts as empty, and the lowercasing is culture-invariant, so upper- and
            // lowercase letters share one table entry.
            string s = (name ?? "").ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Characters not in the table are dropped. A space is kept only after something
                // has been written, so leading spaces vanish while later runs of spaces stay.
                int k = from.IndexOf(ch);
                if (k >= 0) o.Append(to[k]);
                else if (ch == ' ' && o.Length > 0) o.Append(' ');
            }
            return o.Length > 0 ? o.ToString() : "";
        }

        // A wooden button: 0 and 1 raised, 2 pressed; the main one gets a gold rim
        internal static Sprite BoardAct(int state, bool main)
        {
            // Three gradient stops per state: 2 is pressed, 1 and 0 are raised. Main buttons get
            // their own set of stops.
            var hex = state == 2 ? (main ? new[] { "#4a3018", "#5a3d1f", "#6a4a26" } : new[] { "#3a2616", "#47301c", "#553a22" })
                    : state == 1 ? (main ? new[] { "#9a7444", "#74522e", "#4e341c" } : new[] { "#8e6a42", "#6a4a2c", "#46301c" })
                    : (main ? new[] { "#8a6438", "#684826", "#46301a" } : new[] { "#7e5a38", "#5e4026", "#3e2818" });
            return Make("boardact:" + state + ":" + main, 64, 46, (x, y) =>
            {
                float t = 1f - y / 46f;
                float e = Mathf.Min(x, 64f - x);
                float py = t * 46f;
                // Raised buttons keep their bottom three rows as a solid dark lip. The face spans
                // 43 rows, and a pressed face spans all 46.
                if (state != 2 && py > 43f) return C("#1e140a");
                float extent = state == 2 ? 46f : 43f;
                float kt = Mathf.Clamp01(py / extent);
                var g = Stops(kt, new[] { 0f, 0.45f, 1f }, hex);
                // A 1.5-pixel dark outline runs around the sides and both ends of the face.
                if (Mathf.Min(e, py < extent ? Mathf.Min(py, extent - py) : 0f) < 1.5f) return C("#1e140a");
                // Raised faces catch light on their top 2.5 rows. Pressed faces are shadowed over
                // their top 5.
                if (state != 2 && py < 2.5f) g = Over(g, new Color(1f, 0.86f, 0.63f, 0.3f));
                if (state == 2 && py < 5f) g = Over(g, new Color(0f, 0f, 0f, 0.5f));
                // A main button's gold rim covers 3.2 pixels inside the outline, followed by a
                // darker band out to 5.
                if (main && Mathf.Min(e, Mathf.Min(py, extent - py)) < 3.2f) g = C("#e8be64");
                else if (main && Mathf.Min(e, Mathf.Min(py, extent - py)) < 5f) g = Over(g, new Color(0.16f, 0.09f, 0.04f, 0.5f));
                // Where the distances to a side and an end add up to less than 10, a diagonal iron
                // cap covers the corner, lighter in the upper half. The 12-pixel border keeps
                // these caps unstretched.
                if (e + Mathf.Min(py, extent - py) < 10f)
                {
                    var top = t < 0.5f ? C("#9a948a") : C("#4e4a42");
                    return Color.Lerp(top, C("#3a3630"), (e + Mathf.Min(py, extent - py)) / 10f);
                }
                return g;
            }, new Vector4(12, 12, 12, 12));
        }

        // A sheet torn along its top edge, one of six seeded tears, shaded towards its edges
        internal static Sprite TalkPaper(int v)
        {
            // Clearing the sign bit keeps the index in 0..5 for any int. For example, -1 becomes
            // 2147483647, which gives 1.
            v = (v & 0x7fffffff) % 6;
            var tear = Tear(v, 512);
            return Make("talkpaper:" + v, 512, 512, (x, y) =>
            {
                // The tear is sampled per column, clamped so x = 511.5 still reads column 511.
                int tx = Mathf.Clamp((int)x, 0, 511);
                float tb = tear[tx];
                // Rows below the tear's depth are clear, so the tear lies along the low rows,
                // inside the 84-pixel bottom border given below, and keeps its shape when the
                // sheet is stretched.
                if (y < tb) return Color.clear;
                float t = x / 512f;
                var c = Stops(t, new[] { 0f, 0.09f, 0.5f, 0.9f, 1f }, new[]
                {
                        "#d3be92", "#e9dbb7", "#efe3c5", "#e7d7b1", "#ccb688"
                    });
                // The first three rows past the tear are a brown edge, blending from dark to
                // light.
                if (y < tb + 3f) return Color.Lerp(C("#6e4f26"), C("#9a7a48"), (y - tb) / 3f);
                float sh = 0f;
                if (Mathf.Repeat(x + y * 0.123f, 7f) < 1f) sh += 0.05f;
                if (Mathf.Repeat(y + x * 0.123f, 11f) < 1f) sh += 0.03f;
                // Two diagonal line patterns and per-pixel hash noise give the paper texture. The
                // same variant always yields the same noise.
                sh += (Hash(tx, (int)y, v) - 0.5f) * 0.03f;
                float fs = Mathf.Min(x, 512f - x);
                // The sides darken within 40 pixels of the edge, the high rows within 18, and the
                // rows near the tear within 70. All are summed and clamped before blending towards
                // brown.
                if (fs < 40f) sh += Mathf.Pow(1f - fs / 40f, 2f) * 0.22f;
                float fb = 512f - y;
                if (fb < 18f) sh += Mathf.Pow(1f - fb / 18f, 2f) * 0.35f;
                float ft = y - tb;
                if (ft < 70f) sh += Mathf.Pow(1f - ft / 70f, 1.6f) * 0.3f;
                return Color.Lerp(c, C("#5a3c1e"), Mathf.Clamp01(sh));
            }, new Vector4(8f, TalkPaperBottom, 8f, 30f));
        }

        /// <summary>
        /// These match the border TalkPaper gives its sprite: 30 at the top, 84 at the bottom and 8
        /// at each side.
        /// </summary>
        internal const float TalkPaperTop = 30f;
        internal const float TalkPaperBottom = 84f;
        internal const float TalkPaperSide = 8f;

        // The depth of the tear along a sheet: a slow wave, two seeded cuts and a few random
        // jags, sampled at 81 points and interpolated across w columns
        private static float[] Tear(int v, int w)
        {
            // The seed depends only on v, and the NextDouble calls come in a fixed order, so each
            // variant always tears the same way. Adding or reordering a call would change every
            // tear.
            var r = new Random(v * 977 + 13);
            float ph = (float)r.NextDouble() * 6f;
            float c1 = 0.15f + (float)r.NextDouble() * 0.2f, d1 = 18f + (float)r.NextDouble() * 10f;
            float c2 = 0.6f + (float)r.NextDouble() * 0.25f, d2 = 24f + (float)r.NextDouble() * 12f;
            var h = new float[81];
            for (int i = 0; i <= 80; i++)
            {
                float u = i / 80f;
                // Each of the 81 samples starts from a depth of 12, moved by two sines and about
                // plus or minus 2.5 of noise.
                float j = 12f + Mathf.Sin(u * 9.3f + ph) * 5f + Mathf.Sin(u * 23.1f + ph * 2f) * 3f
                    + ((float)r.NextDouble() - 0.5f) * 5f;
                foreach (var cut in new[] { new UnityEngine.Vector2(c1, d1), new UnityEngine.Vector2(c2, d2) })
                {
                    // A cut affects samples within 0.055 of its centre, with a parabolic dip of
                    // its depth. Inside 0.01 of the centre only 45% applies, which leaves a small
                    // peak in the middle of the dip.
                    float cm = Mathf.Abs(u - cut.x) / 0.055f;
                    if (cm < 1f) j += cut.y * (1f - cm * cm) * (Mathf.Abs(u - cut.x) < 0.01f ? 0.45f : 1f);
                }
                // About 12% of samples gain 5 to 12 more, and about 6% lose 5. The result never
                // goes below 0.
                if (r.NextDouble() < 0.12) j += 5f + (float)r.NextDouble() * 7f;
                if (r.NextDouble() < 0.06) j -= 5f;
                h[i] = Mathf.Max(0f, j);
            }
            var o = new float[w];
            for (int col = 0; col < w; col++)
            {
                // Columns are spread over the 80 intervals. For w = 512, column 511 gives f = 80
                // and j = 79, and the lerp at 1 returns sample 80.
                float f = col / (float)(w - 1) * 80f;
                int j = Mathf.Min(79, (int)f);
                o[col] = Mathf.Lerp(h[j], h[j + 1], f - j);
            }
            return o;
        }

        internal static Sprite SheetScale
        {
            get
            {
                // The cache is checked before the brush picture is read, so its pixels are fetched
                // only once.
                if (Sprites.TryGetValue("sheetscale", out var cached) && cached != null) return cached;
                var from = Texture("brush-gold", true);
                // Without the brush picture, a round sprite is returned instead. It is not stored
                // under "sheetscale", so the picture is looked up again on the next call.
                if (from == null) return Round(3f);
                var px = from.GetPixels();
                int bw = from.width, bh = from.height;
                return Make("sheetscale", bw, bh, (x, y) =>
                {
                    // Rows are read from the brush's GetPixels array, which runs bottom-up like
                    // Make's y, so the copy keeps the brush's orientation.
                    var o = px[Mathf.Clamp((int)y, 0, bh - 1) * bw + Mathf.Clamp((int)x, 0, bw - 1)];
                    var c = Stops(x / bw, new[] { 0f, 0.3f, 0.5f, 0.75f, 1f },
                        new[] { "#9a2216", "#c97a3a", "#c8b48a", "#8fae5a", "#4f6a2a" }) * Mathf.Clamp((o.r + o.g + o.b) / 1.5f, 0.82f, 1.12f);
                    c.a = o.a;
                    return c;
                }, Vector4.zero);
            }
        }

        internal static Sprite SheetRoll
        {
            // A 4 by 32 strip graded across its height, dark at both edges and light in the
            // middle, for stretching along a roll.
            get { return Make("sheetroll", 4, 32, (x, y) => Stops(y / 32f, new[] { 0f, 0.22f, 0.55f, 0.85f, 1f }, new[] { "#5e4522", "#b89a62", "#f0e3bd", "#d9c48f", "#7a5c30" }), Vector4.zero); }
        }

        internal static Sprite SheetRollEnd
        {
            get
            {
                return Make("sheetrollend", 64, 64, (x, y) =>
                {
                    // The radius is normalised to 31 pixels. The outer tenth is a brown rim faded
                    // over its last pixel, and the paper inside has darker bands every 1/4.2 of
                    // the radius.
                    float dd = Mathf.Sqrt((x - 32f) * (x - 32f) + (y - 32f) * (y - 32f)) / 31f;
                    if (dd > 1f) return Color.clear;
                    if (dd > 0.9f) { var e = C("#6e4f26"); e.a = Mathf.Clamp01((1f - dd) * 31f); return e; }
                    var paper = C("#ecdcb2");
                    return Mathf.Repeat(dd * 4.2f, 1f) < 0.2f ? Color.Lerp(paper, C("#8a6a38"), 0.85f) : paper;
                }, Vector4.zero, true);
            }
        }

        internal static Sprite SheetRollShade
        {
            // Alpha grows with the square of y, from 0 on the bottom row to 0.34 at the top.
            get { return Make("sheetrollshade", 4, 16, (x, y) => new Color(0.16f, 0.09f, 0.03f, 0.34f * (y / 16f) * (y / 16f)), Vector4.zero); }
        }

        // Small marks drawn from numbers rather than from a picture
        internal static Sprite Diamond
        { get { return Make("diamond", 64, 64, (x, y) => { return new Color(1, 1, 1, Mathf.Clamp01(30.5f - Mathf.Abs(x - 32) - Mathf.Abs(y - 32))); }, Vector4.zero, true); } }

        internal static Sprite SheetArrow
        {
            get
            {
                return Make("sheetarrow", 48, 24, (x, y) =>
                {
                    // cy is the distance from the middle row. The shaft runs from x = 5 to 46, and
                    // the head is two lines diverging from (4, 12), so the arrow points left. It
                    // is white so an Image colour can tint it.
                    float cy = Mathf.Abs(y - 12f);
                    // the rule and the head along it, which are one arrow and so one colour
                    bool shaft = cy < 1.3f && x > 5 && x < 46, head = x < 18 && Mathf.Abs(cy - (x - 4) * 0.75f) < 1.4f;
                    return shaft || head ? Color.white : new Color(1, 1, 1, 0);
                }, Vector4.zero, true);
            }
        }

        internal static Sprite SheetShield
        {
            get
            {
                var rivet = C("#b9b9b4");
                var rivetLow = C("#55565a");
                var rim = C("#2f3032");
                var rimHigh = C("#85878a");
                var seam = C("#1b1410");
                var boss = C("#3b3c3f");
                var bossHigh = C("#a3a4a2");
                var red = C("#6d2410");
                var redHigh = C("#a43d1b");
                var wood = C("#5d3d1c");
                var woodHigh = C("#94683a");
                var plank = C("#2a1a0c");
                return Make("sheetshield", 256, 256, (x, y) =>
                {
                    // The shield is a disc of radius 126 in normalised coordinates. hitH goes from
                    // 0 at the bottom to 1 at the top, so every layer is lit from above.
                    float nx = (x - 128f) / 126f, ny = (y - 128f) / 126f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    if (r > 1f) return Color.clear;
                    float hitH = 0.5f + 0.5f * ny;
                    // Eight rivets lie at 22.5 degrees plus multiples of 45 on radius 0.92. They
                    // are tested before the rim, so they sit on top of it.
                    for (int k = 0; k < 8; k++)
                    {
                        float ang = (k + 0.5f) * Mathf.PI / 4f;
                        float rx = Mathf.Cos(ang) * 0.92f, ry = Mathf.Sin(ang) * 0.92f;
                        float rr = Mathf.Sqrt((nx - rx) * (nx - rx) + (ny - ry) * (ny - ry));
                        if (rr < 0.05f) return Color.Lerp(rivet, rivetLow, rr / 0.05f);
                    }
                    // From the outside in: the rim from 0.85 to 1, a seam to 0.82, the face, a
                    // seam from 0.31 to 0.27, and the boss within 0.27.
                    if (r > 0.85f)
                    {
                        var c = Color.Lerp(rim, rimHigh, hitH * (1f - Mathf.Abs(r - 0.925f) * 6f));
                        c.a = Mathf.Clamp01((1f - r) * 126f);
                        return c;
                    }
                    if (r > 0.82f) return seam;
                    if (r < 0.27f) return Color.Lerp(boss, bossHigh, Mathf.Clamp01(hitH * (1f - r * 1.2f) + 0.15f));
                    if (r < 0.31f) return seam;
                    Color faceCol;
                    // The left half is red paint in 7 by 21 pixel hash blocks. The right half is
                    // wood grain in 3 by 40 blocks with a plank line at nx = 0.38, and a centre
                    // line splits the two.
                    if (nx < 0f) faceCol = Color.Lerp(red, redHigh, 0.35f + 0.5f * hitH + 0.15f * Hash((int)(x / 7f), (int)(y / 21f), 3));
                    else
                    {
                        faceCol = Color.Lerp(wood, woodHigh, 0.3f + 0.45f * hitH + 0.25f * Hash((int)(x / 3f), (int)(y / 40f), 5));
                        if (Mathf.Abs(nx - 0.38f) < 0.012f) faceCol = plank;
                    }
                    if (Mathf.Abs(nx) < 0.012f) faceCol = plank;
                    return faceCol;
                }, Vector4.zero, true);
            }
        }

        private static Color Stops(float t, float[] at, string[] hex)
        {
            // A piecewise-linear gradient. A t below the first stop clamps to the first colour and
            // one above the last stop gives the last colour. Stops(0.2, {0, 0.4, 1}, …) lands
            // halfway between the first two colours. Hex strings are parsed on every call.
            for (int i = 1; i < at.Length; i++)
                if (t <= at[i]) return Color.Lerp(C(hex[i - 1]), C(hex[i]), Mathf.InverseLerp(at[i - 1], at[i], t));
            return C(hex[hex.Length - 1]);
        }

        private static float Hash(int x, int y, int s)
        {
            unchecked
            {
                // Integer hash into 0..1, with overflow allowed to wrap. Identical inputs always
                // give the same value, which keeps the painted noise stable between builds of a
                // sprite.
                uint n = (uint)(x * 374761393 + y * 668265263 + s * 2147483647);
                n = (n ^ (n >> 13)) * 1274126177u;
                return ((n ^ (n >> 16)) & 0xffff) / 65535f;
            }
        }

        internal const float BoardPlaqueSide = 30f;
        internal const float BoardActCorner = 12f;

        /// <summary>
        /// Four rows of five phases for TornIn's sines, one row picked by (side + variant) &amp; 3,
        /// so each edge of a variant is shaped differently.
        /// </summary>
        private static readonly float[][] TornPhase =
        {
            new[] { 0.3f, 2.1f, 4.4f, 1.2f, 5.0f },
            new[] { 3.9f, 0.7f, 2.8f, 5.5f, 1.9f },
            new[] { 1.6f, 4.9f, 0.2f, 3.3f, 0.9f },
            new[] { 5.2f, 3.1f, 1.7f, 0.4f, 4.1f }
        };

        // A torn sheet, one of six variants
        internal static Sprite TornFill(int v)
        {
            // The sign bit is cleared before the modulus, as in TalkPaper, so negative variants
            // map into 0..5 too.
            v = (v & 0x7fffffff) % TornVariants;
            return PaperSprite("torn:" + v, true, 0f, v);
        }

        // The outline of a torn sheet, one or two pixels wide
        internal static Sprite TornLine(float width, int v)
        {
            v = (v & 0x7fffffff) % TornVariants;
            // Widths under 1.25 give a one-pixel line and anything else two. Only those two
            // outlines per variant are ever built.
            float line = width < 1.25f ? 1f : 2f;
            return PaperSprite("tornline:" + line + ":" + v, true, line, v);
        }

        // A sheet of paper, or with line > 0 only its outline, drawn at the fine scale
        private static Sprite PaperSprite(string key, bool torn, float line, int v)
        {
            // The texture is (64 + 24) × 4 = 352 pixels, with 48-pixel borders. The 256-pixel
            // middle is exactly one period of TornIn's wave, and w is the line width in fine
            // pixels (2 → 8).
            int size = Mathf.RoundToInt((TornTile + 24f) * Fine);
            float edge = TornTile - 16f;
            float w = line * 4f;
            // Checked before TornEdges, so a cache hit skips building the four edge arrays.
            if (Sprites.TryGetValue(key, out var hit) && hit != null) return hit;
            var edges = TornEdges(size, torn, v);
            return Make(key, size, size, (x, y) =>
            {
                float sh = PaperDepth(x, y, size, torn, edges);
                // f is the coverage, softened over two fine pixels around the edge.
                float f = Mathf.Clamp01((sh + 1f) / 2f);
                if (line > 0)
                    return new Color(1, 1, 1, f * Mathf.Clamp01((w - sh + 1f) / 2f));
                // Depth is normalised over 24 fine pixels for torn sheets and 16 for plain ones,
                // then smoothstepped. Torn sheets start from a deeper tan at the edge (0.35
                // against 0.8) before reaching white.
                float a = Mathf.Clamp01(sh / (4f * (torn ? 6f : 4f)));
                a = a * a * (3f - 2f * a);
                float noise = (Mathf.PerlinNoise(x * 0.09f, y * 0.09f) - 0.5f) * 0.05f;
                float deep = torn ? 0.35f : 0.8f;
                var col = Color.Lerp(new Color(0.84f, 0.72f, 0.55f), Color.white, deep + (1f - deep) * a);
                // Perlin noise of about ±0.025, stronger on blue, breaks up the flat colour. Alpha
                // comes from coverage only.
                return new Color(col.r + noise, col.g + noise, col.b + noise * 1.3f, f);
            }, new Vector4(edge, edge, edge, edge), true, TextureWrapMode.Clamp, FinePpu);
        }

        // The distance inside the sheet: to the nearest of its four edges or its cut corners
        private static float PaperDepth(float x, float y, int n, bool torn, float[][] edges)
        {
            // edges[0] and [1] give the left and right inset per row, and [2] and [3] the bottom
            // and top inset per column. The result is the smallest distance to any of them.
            int ix = (int)x, iy = (int)y;
            float d = Mathf.Min(Mathf.Min(x - edges[0][iy], n - x - edges[1][iy]),
                                Mathf.Min(y - edges[2][ix], n - y - edges[3][ix]));
            // Each corner is cut by a 45-degree line, 36 fine pixels in for torn sheets and 20 for
            // plain ones. For example, a torn sheet at (10, 10) gives (20 − 36) × 0.7071 ≈ −11.3,
            // outside the sheet.
            float dim = 4f * (torn ? 9f : 5f), t = 0.7071f;
            d = Mathf.Min(d, Mathf.Min((x + y - dim) * t, (n - x + y - dim) * t));
            return Mathf.Min(d, Mathf.Min((x + (n - y) - dim) * t, (n - x + (n - y) - dim) * t));
        }

        // How far one edge of the paper is torn in: a few harmonics and a rare deeper
        // scoop, offset by the side and the variant
        private static float TornIn(float u, int side, bool torn, int v)
        {
            // A plain sheet is inset a constant 8 fine pixels, which is 2 shown pixels.
            if (!torn) return 8f;
            // The wave repeats every 256 fine pixels. u is measured from the slice border, so
            // every variant's pattern starts at the same phase where stretching begins.
            float co = TornTile * Fine;
            float a = u / co * Mathf.PI * 2f;
            float[] ph = TornPhase[(side + v) & 3];
            float ph0 = v * 2.39996f;
            float wave = 3f + 0.9f * Mathf.Sin(a + ph[0] + ph0) + 0.55f * Mathf.Sin(3f * a + ph[1] + ph0 * 2f)
                + 0.22f * Mathf.Sin(7f * a + ph[2] + ph0 * 3f) + 0.1f * Mathf.Sin(17f * a + ph[3] + ph0 * 1f);
            float bay = Mathf.Max(0f, Mathf.Sin(a + ph[4] + ph0 * 1.5f));
            // The wave stays near 3 ± 1.9, and the raised sine adds a rare scoop of up to 2.8.
            // Times Fine, the inset runs from about 4.5 to 31 fine pixels.
            return Fine * (wave + 2.8f * Mathf.Pow(bay, 16f));
        }

        private static float[][] TornEdges(int size, bool torn, int v)
        {
            // Samples are shifted by the 48-pixel border so TornIn's u = 0 falls at the edge of
            // the stretchable middle.
            float cut = TornTile - 16f;
            var e = new float[4][];
            for (int s = 0; s < 4; s++)
            {
                e[s] = new float[size];
                for (int i = 0; i < size; i++) e[s][i] = TornIn(i + 0.5f - cut, s, torn, v);
            }
            return e;
        }

        internal static Sprite SheetFill
            => PaperSprite("sheet", false, 0f, 0);

        internal static Sprite Lock
        {
            get
            {
                // A padlock: a rounded body, a shackle above it and a keyhole
                return Make("lock", 64, 64, (x, y) =>
                {
                    // The body is a 44 by 32 box with 5-pixel corners, offset to start at (10, 4).
                    float body = BoxDistance(x - 10f, y - 4f, 44f, 32f, 5f, false);
                    float str = Mathf.Sqrt((x - 32f) * (x - 32f) + (y - 36f) * (y - 36f));
                    // Above y = 34 the shackle is an arc of radius 13 around (32, 36). Below that
                    // it is two bars at x = 32 ± 13, each 7 pixels thick. Under y = 30 it is
                    // switched off, so the bars end just inside the body's top.
                    float shackle = y >= 34f ? (Mathf.Abs(str - 13f) - 3.5f) : (Mathf.Abs(Mathf.Abs(x - 32f) - 13f) - 3.5f);
                    if (y < 30f) shackle = 99f;
                    float a = Mathf.Clamp01(0.5f - Mathf.Min(body, shackle));
                    // A keyhole of radius 4 at (32, 22) is cut out only where the body is, with a
                    // soft half-pixel edge.
                    float notch = Mathf.Sqrt((x - 32f) * (x - 32f) + (y - 22f) * (y - 22f)) - 4f;
                    if (body < 0) a *= Mathf.Clamp01(notch + 0.5f);
                    return new Color(1, 1, 1, a);
                }, Vector4.zero, true);
            }
        }

        // A triangular photo corner, one for each of the four corners
        internal static Sprite PhotoCorner(int corner)
        {
            // Corners 0 to 3 are top left, top right, bottom right and bottom left. px and py are
            // the distances from that corner's two outer edges, and the triangle fills where their
            // sum is under 88.
            int s = Mathf.RoundToInt(TornTile + 24f);
            var wood = C("#6a4a26");
            var mid = C("#a07a48");
            var hi = C("#c9a36a");
            return Make("photocorner:" + corner, s, s,
                (x, y) =>
                {
                    float px = corner == 0 || corner == 3 ? x : s - x;
                    float py = corner == 0 || corner == 1 ? s - y : y;
                    float r = s - (px + py);
                    float f = Mathf.Clamp01((r + 1f) / 2f) * Mathf.Clamp01((Mathf.Min(px, py) + 1f) / 2f);
                    // The colour darkens within 10 pixels of the outer edges, and a highlight band
                    // runs parallel to the long edge about 8.8 pixels inside it. Alpha tops out at
                    // 0.96.
                    var c = Color.Lerp(mid, wood, Mathf.Clamp01(1f - Mathf.Min(px, py) / 10f) * 0.6f);
                    float hd = r - 8.8f;
                    c = Color.Lerp(c, hi, Mathf.Clamp01(1f - Mathf.Abs(hd) / 4.8f) * 0.8f);
                    c.a = f * 0.96f;
                    return c;
                },
                Vector4.zero, true);
        }

        // An icon copied to its own mipmapped texture, so it scales down smoothly.
        // Copies whose source is gone are dropped from time to time.
        internal static Sprite Smooth(Sprite s)
        {
            // Sprites packed with rotation are returned unchanged, since the copy reads the rect
            // unrotated. Null sprites and sprites without a texture are returned as given.
            if (s == null || s.texture == null || (s.packed && s.packingRotation != SpritePackingRotation.None)) return s;
            // A cached copy is reused only if it is still alive. A destroyed copy is rebuilt.
            if (Smoothed.TryGetValue(s, out var cached) && cached != null) return cached;
            long t0 = Stopwatch.GetTimestamp();
            RenderTexture rt = null, prev = RenderTexture.active;
            try
            {
                var tex = s.texture;
                var o = s.textureRect;
                int w = Mathf.Max(1, Mathf.RoundToInt(o.width)), h = Mathf.Max(1, Mathf.RoundToInt(o.height));
                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The blit scales and offsets the whole texture so only the sprite's rect fills
                // the render texture.
                Graphics.Blit(tex, rt, new Vector2(o.width / tex.width, o.height / tex.height),
                    new Vector2(o.x / tex.width, o.y / tex.height));
                RenderTexture.active = rt;
                var sq = new Texture2D(w, h, TextureFormat.RGBA32, true, false)
                {
                    hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear, anisoLevel = 4
                };
                // Reads from RenderTexture.active. The previous active target is restored in
                // finally even when something throws.
                sq.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                sq.Apply(true, true);
                cached = Sprite.Create(sq, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f),
                    s.pixelsPerUnit, 0, SpriteMeshType.FullRect);
                cached.hideFlags = HideFlags.HideAndDontSave;
            }
            catch (Exception e) { Log("smooth icon " + s.name + ": " + e.Message); cached = s; }
            finally
            {
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
            // Cleanup runs when the cache holds at least 128 entries and its count is a multiple
            // of 64. Entries whose source has been destroyed, which Unity's == treats as null, are
            // removed and their copies destroyed.
            if (Smoothed.Count >= 128 && Smoothed.Count % 64 == 0)
            {
                var gone = new List<Sprite>();
                foreach (var kv in Smoothed) if (kv.Key == null) gone.Add(kv.Key);
                foreach (var k in gone)
                {
                    var stale = Smoothed[k]; Smoothed.Remove(k);
                    if (stale != null && stale.texture != null) UnityEngine.Object.Destroy(stale.texture);
                    if (stale != null) UnityEngine.Object.Destroy(stale);
                }
            }
            Smoothed[s] = cached;
            Late("icon " + s.name, t0);
            return cached;
        }

        // An icon blurred by shrinking it to 24 and 12 pixels and scaling it back up to 64
        internal static Sprite Blurred(Sprite s)
        {
            var from = s;
            // Null sprites and sprites without a texture are returned as given.
            if (from == null || from.texture == null) return s;
            if (BlurredOf.TryGetValue(from, out var cached) && cached != null) return cached;
            RenderTexture held = null, low = null, done = null, prev = RenderTexture.active;
            const int S = 24;
            try
            {
                var tex = from.texture;
                var o = from.textureRect;
                held = RenderTexture.GetTemporary(S, S, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                low = RenderTexture.GetTemporary(S / 2, S / 2, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                done = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // Each bilinear step averages neighbours: down to 24 pixels, then to 12, then back
                // up to 64, which blurs the icon.
                held.filterMode = low.filterMode = done.filterMode = FilterMode.Bilinear;
                Graphics.Blit(tex, held, new Vector2(o.width / tex.width, o.height / tex.height),
                    new Vector2(o.x / tex.width, o.y / tex.height));
                Graphics.Blit(held, low);
                Graphics.Blit(low, done);
                RenderTexture.active = done;
                var sq = new Texture2D(64, 64, TextureFormat.RGBA32, true, false)
                {
                    hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear
                };
                // Reads the 64 by 64 result into its own mipmapped texture, and the sprite uses
                // that whole area at 100 pixels per unit.
                sq.ReadPixels(new Rect(0, 0, TornTile, TornTile), 0, 0, false);
                sq.Apply(true, true);
                cached = Sprite.Create(sq, new Rect(0, 0, TornTile, TornTile), new Vector2(0.5f, 0.5f),
                    100f, 0, SpriteMeshType.FullRect);
                cached.hideFlags = HideFlags.HideAndDontSave;
            }
            catch (Exception e) { Log("blur icon " + from.name + ": " + e.Message); cached = s; }
            finally
            {
                RenderTexture.active = prev;
                if (held != null) RenderTexture.ReleaseTemporary(held);
                if (low != null) RenderTexture.ReleaseTemporary(low);
                if (done != null) RenderTexture.ReleaseTemporary(done);
            }
            // Once the cache holds 32 entries, every later call removes entries whose source
            // sprite has been destroyed, and destroys their blurred copies.
            if (BlurredOf.Count >= 32)
            {
                var gone = new List<Sprite>();
                foreach (var kv in BlurredOf) if (kv.Key == null) gone.Add(kv.Key);
                foreach (var k in gone)
                {
                    var stale = BlurredOf[k]; BlurredOf.Remove(k);
                    if (stale != null && stale.texture != null) UnityEngine.Object.Destroy(stale.texture);
                    if (stale != null) UnityEngine.Object.Destroy(stale);
                }
            }
            BlurredOf[from] = cached;
            return cached;
        }

        /// <summary>
        /// Both caches are keyed by the source sprite, so two sprites sharing one texture still get
        /// separate copies.
        /// </summary>
        private static readonly Dictionary<Sprite, Sprite> Smoothed = new Dictionary<Sprite, Sprite>();
        private static readonly Dictionary<Sprite, Sprite> BlurredOf = new Dictionary<Sprite, Sprite>();

        internal static Sprite Circle
        {
            // A disc of radius 63.5 with a one-pixel soft edge, white so it takes any tint.
            get { return Make("circle", 128, 128, (x, y) => { return new Color(1, 1, 1, Mathf.Clamp01(63.5f - Mathf.Sqrt((x - 64) * (x - 64) + (y - 64) * (y - 64)))); }, Vector4.zero, true); }
        }

        // A ring whose width is the fraction k of the sprite's side
        internal static Sprite Ring(float k)
        {
            // The outer edge is at 255.5 and the inner edge is 512 k further in. k = 0.1 gives an
            // inner radius of 204.3, a ring 51.2 pixels wide. The key keeps four decimals, so
            // values that round alike share one sprite.
            float inner = 255.5f - 512 * k;
            return Make("ring:" + k.ToString("0.####", CultureInfo.InvariantCulture), 512, 512, (x, y) =>
            {
                float d = Mathf.Sqrt((x - 256) * (x - 256) + (y - 256) * (y - 256));
                return new Color(1, 1, 1, Mathf.Clamp01(255.5f - d) * Mathf.Clamp01(d - inner));
            }, Vector4.zero, true);
        }

        internal static Sprite Glow
        {
            // Alpha falls with the square of the distance, from 1 at the centre to 0 at radius 64.
            get { return Make("glow", 128, 128, (x, y) => { float d = Mathf.Clamp01(Mathf.Sqrt((x - 64) * (x - 64) + (y - 64) * (y - 64)) / 64f); return new Color(1, 1, 1, (1f - d) * (1f - d)); }, Vector4.zero, true); }
        }

        internal static Sprite SoftDisc
        {
            // Black with (1 − d)² × 1.6 alpha. Values above 1, within about 0.21 of the radius
            // from the centre, are stored as fully opaque in the 8-bit texture.
            get { return Make("softdisc", 64, 64, (x, y) => { float d = Mathf.Sqrt((x - 32) * (x - 32) + (y - 32) * (y - 32)) / 32f; return new Color(0, 0, 0, Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d) * 1.6f); }, Vector4.zero); }
        }

        // A wax seal, lit from the upper left and darkening to its rim
        internal static Sprite Seal(Color light, Color dark)
        {
            // The key holds both colours in RGBA hex, so each colour pair gets its own texture.
            string key = "seal:" + ColorUtility.ToHtmlStringRGBA(light) + ColorUtility.ToHtmlStringRGBA(dark);
            var edge = C("#14100a");
            // far is about 173.9 pixels, the distance the gradient runs from its lit point.
            float far = Mathf.Sqrt(0.82000005f) * 192f;
            return Make(key, 192, 192, (x, y) =>
            {
                float nx = x - 96.0f, ny = y - 96.0f;
                float d = Mathf.Sqrt(nx * nx + ny * ny);
                // The lit point is 72.96 pixels from the left and 65.28 from the top, up and left
                // of centre. Up to 0.6 of far the colour goes from light to dark, then from dark
                // to the near-black edge colour.
                float hx = x - 72.96f, hy = (192f - y) - 65.28f;
                float g = Mathf.Sqrt(hx * hx + hy * hy) / far;
                Color c = g < 0.6f ? Color.Lerp(light, dark, g / 0.6f) : Color.Lerp(dark, edge, (g - 0.6f) / 0.4f);
                float depth = 96f - d;
                // The outer 11.16 pixels are darkened 18%. The alpha edge is softened over one
                // pixel at radius 96.
                if (depth < 11.16279f) c = Color.Lerp(c, Color.black, 0.18f); // the darker rim
                c.a = Mathf.Clamp01(95.5f - d + 0.5f);
                return c;
            }, Vector4.zero, true);
        }

        internal static Sprite Porthole
        {
            get
            {
                var hole = C("#2a3442");
                var blot = C("#121820");
                var dark = C("#3a2414");
                var band = C("#c8ae7a");
                return Make("porthole", 352, 352, (x, y) =>
                {
                    float nx = x - 176f, ny = y - 176f, r = Mathf.Sqrt(nx * nx + ny * ny);
                    if (r > 176f) return new Color(0, 0, 0, 0);
                    // The rim runs from radius 165 to 176: a dark line outside 174 and inside 168,
                    // with a light band between, faded on its last pixel.
                    if (r > 165f) return A(r > 174f || r < 168f ? dark : band, Mathf.Clamp01(176.5f - r));
                    // dy is measured from the top, so the gradient's centre sits 143 pixels down,
                    // above the middle. It darkens outward over 231 pixels.
                    float dx = x - 176f, dy = (352f - y) - 143f;
                    float depth = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / 231f);
                    var c = Color.Lerp(hole, blot, depth);
                    // Within 40 pixels inside the rim the window darkens quadratically, by up to
                    // 70% at the rim.
                    float read = Mathf.Clamp01(1f - (165f - r) / 40f);
                    c = Color.Lerp(c, Color.black, 0.7f * read * read); // shade inside the rim
                    c.a = Mathf.Clamp01(176.5f - r);
                    return c;
                }, Vector4.zero, true);
            }
        }

        // One dash of a dashed line, repeating
        internal static Sprite Dash(bool across)
        {
            // Each tile is one dash six pixels long and 2.5 wide, followed by a four-pixel gap.
            // Repeat wrap makes a stretched Image draw a dashed line along either axis.
            if (!across)
                return Make("dash-v", 4, 10, (x, y) => new Color(1, 1, 1, (y < 6f && x > 1f && x < 3.5f) ? 1f : 0f), default, false, TextureWrapMode.Repeat);
            return Make("dash-h", 10, 4, (x, y) => new Color(1, 1, 1, (x < 6f && y > 1f && y < 3.5f) ? 1f : 0f), default, false, TextureWrapMode.Repeat);
        }

        internal static Sprite Fade(bool toRight)
        {
            // Alpha ramps linearly across the 64 pixels, rising towards the right or the left.
            return Make(toRight ? "fade-r" : "fade-l", 64, 2, (x, y) => new Color(1, 1, 1, toRight ? (x / TornTile) : (1f - x / TornTile)), Vector4.zero);
        }

        // Faded at both ends
        internal static Sprite Fade2
        {
            // Alpha rises over the first 9.6 pixels and falls over the last 9.6.
            get { return Make("fade-2", 64, 2, (x, y) => new Color(1, 1, 1, Mathf.Clamp01(Mathf.Min(x, TornTile - x) / 9.6f)), Vector4.zero); }
        }

        // A map marker: a diamond head on a tapering stem
        internal static Sprite Marker
        {
            get
            {
                return Make("marker", 32, 96, (x, y) =>
                {
                    // The diamond head is centred at (16, 80) and reaches 11 pixels across and 12
                    // up and down. Its edge is sharpened by ×9.
                    float ex = 16f, ey = 92f;
                    float dy = ey - 12f - y, dx = Mathf.Abs(x - ex);
                    float dome = Mathf.Abs(x - ex) / 11f + Mathf.Abs(y - (ey - 12f)) / 12f;
                    float a = Mathf.Clamp01((1f - dome) * 9f);
                    if (dy > 0f && y > 2f)
                    {
                        // Below the head, the stem narrows from a 3.2-pixel half width near the
                        // head to about 1.2 at y = 2, under which nothing is drawn.
                        float half = Mathf.Lerp(3.2f, 1.2f, Mathf.Clamp01(dy / (ey - 14f)));
                        a = Mathf.Max(a, Mathf.Clamp01(half - dx + 0.5f));
                    }
                    return new Color(1, 1, 1, a);
                }, Vector4.zero, true);
            }
        }

        internal static Sprite Stripe
        {
            // A vertical bar from x = 1 to 7 whose ends fade over two rows. The 4-pixel top and
            // bottom borders keep those ends when it stretches.
            get { return Make("stripe", 8, 16, (x, y) => { float a = Mathf.Clamp01(Mathf.Min(x - 1f, 7f - x)); float b = Mathf.Clamp01(Mathf.Min(y, 16f - y) / 2f); return new Color(1, 1, 1, a * b); }, new Vector4(0, 4, 0, 4), true); }
        }

        internal static Sprite Check
            => Strokes("check", 12, 34, 26, 18, 26, 18, 52, 48);

        internal static Sprite Cross
            => Strokes("cross", 16, 16, 48, 48, 16, 48, 48, 16);

        private static Sprite Strokes(string key, params float[] s)
        {
            // each four numbers are one stroke, from (x1, y1) to (x2, y2)
            return Make(key, 64, 64, (x, y) =>
            {
                // Each pixel takes its distance to the nearest stroke. Alpha 4.5 − d gives strokes
                // about nine pixels thick with one soft pixel at each side, and trailing numbers
                // that do not make up a full group of four are ignored.
                float d = 1000000000f;
                for (int i = 0; i + 3 < s.Length; i += 4)
                    d = Mathf.Min(d, Segment(x, y, s[i], s[i + 1], s[i + 2], s[i + 3]));
                return new Color(1, 1, 1, Mathf.Clamp01(4.5f - d));
            }, Vector4.zero, true);
        }

        private static float Segment(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            // The point is projected onto the segment and t is clamped to 0..1, so beyond either
            // end the distance is to that endpoint.
            float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy));
            float ex = px - (ax + dx * t), ey = py - (ay + dy * t);
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Messages get a fixed prefix and are dropped when there is no Plugin instance.
        /// </summary>
        private static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log("Book of ravens " + s); }
    }
}
