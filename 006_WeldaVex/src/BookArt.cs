/*
 * Builds and caches every visual the book uses: pictures and fonts from resources embedded in the
 * assembly, plus sprites computed pixel by pixel from distance functions. Embedded PNGs are
 * decoded into Textures, then wrapped as plain, nine-sliced, brush or portrait sprites. Drawn
 * shapes all pass through one sprite maker that caches by a string key. Fonts are built once from
 * TTF files copied to the BepInEx cache folder and chained through fallback tables. Game icons get
 * smoothed or blurred copies through temporary RenderTextures, kept in caches keyed by the source
 * sprite that are pruned once the source is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using HarmonyLib;
using TMPro;

namespace WeldaVex
{
    // The ravens' own pages: the pictures, fonts, inks and procedurally drawn sprites the book is made of.
    internal static class BookArt
    {
        /// <summary>
        /// Hex strings kept as text alongside the parsed colours below, for places that need the
        /// colour as a string.
        /// </summary>
        internal const string GoldHex = "#E6C77C";
        internal const string GoldInkHex = "#7a5514";
        internal const string GoodHex = "#2f5a2a";
        internal const string BadHex = "#8E1E1E";
        internal const string MutedHex = "#8c7a5c";
        internal const string InkSoftHex = "#5a3c22";

        /// <summary>
        /// Sizes in layout units; the drawn sprites multiply them by Fine to get texels, so a
        /// TornBorder of 12 becomes a 48-texel slice border.
        /// </summary>
        internal const float BrushEnd = 36f;
        internal const float Fine = 4f;
        internal const float TornBorder = 12f;
        internal const float TornTile = 64f;
        internal const int TornVariants = 6;
        internal const float CornerSize = 22f;

        /// <summary>
        /// Parsed once when the class initialises; a malformed string would show up as magenta
        /// rather than throw.
        /// </summary>
        internal static readonly Color Ink = C("#3a2414");
        internal static readonly Color InkSoft = C("#5a3c22");
        internal static readonly Color Brown = C("#6a4a2a");
        internal static readonly Color Caption = C("#7a5a32");
        internal static readonly Color GoldInk = C("#7a5514");
        internal static readonly Color Initial = C("#94681c");
        internal static readonly Color Good = C("#2f5a2a");
        internal static readonly Color Bad = C("#8E1E1E");
        internal static readonly Color Gold = C("#E6C77C");
        internal static readonly Color Paper = C("#f0e6cc");
        internal static readonly Color PaperDim = C("#c9bc9e");
        internal static readonly Color Muted = C("#8c7a5c");
        internal static readonly Color Munin = C("#C2503A");
        internal static readonly Color MuninDark = C("#7a2414");
        internal static readonly Color Hugin = C("#6FA8D6");
        internal static readonly Color HuginInk = C("#2a5a86");
        internal static readonly Color HuginDark = C("#2a4a6a");
        internal static readonly Color Card = new Color(0.98f, 0.93f, 0.81f, 0.8f);
        internal static readonly Color CardLine = new Color(0.227f, 0.141f, 0.078f, 0.55f);
        internal static readonly Color TipBg = C("#15110c");
        internal static readonly Color TipLine = C("#6a5430");
        internal static readonly Color TipInk = C("#e8dcc0");

        /// <summary>
        /// Looked up once by reflection; if the method is not found it stays null and Texture
        /// returns null for every picture.
        /// </summary>
        static readonly MethodInfo LoadImage = AccessTools.Method(typeof(ImageConversion), "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
        /// <summary>
        /// Failed loads are stored as null values, so a missing picture is not looked up again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Keyed by the game's sprite; Prune removes entries whose key sprite has been destroyed.
        /// </summary>
        static readonly Dictionary<Sprite, Sprite> Smoothed = new Dictionary<Sprite, Sprite>();
        static readonly Dictionary<Sprite, Sprite> BlurredOf = new Dictionary<Sprite, Sprite>();

        /// <summary>
        /// Null until Fonts has run, and stay null for any font whose creation failed.
        /// </summary>
        internal static TMP_FontAsset Heading, Body, Italic, Runic;
        /// <summary>
        /// Set before any work, so a failed attempt is not repeated on later calls.
        /// </summary>
        static bool _fontsTried;

        // A colour from hex text, or magenta when the text is not a colour.
        internal static Color C(string hex)
        {
            return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.magenta;
        }

        /// <summary>
        /// Color is a struct, so the caller's value is untouched and only the returned copy has the
        /// new alpha.
        /// </summary>
        internal static Color A(Color c, float a) { c.a = a; return c; }

        internal static Color RavenInk(bool munin) { return munin ? BookArt.Munin : HuginInk; }

        // --- embedded pictures --------------------------------------------------------------------

        static byte[] Resource(string name)
        {
            // Returns null when no resource has that name.
            using (Stream stream = typeof(BookArt).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                int read = 0;
                // Stream.Read may return fewer bytes than asked, so reading loops until the buffer
                // is full or the stream stops giving data; bytes past an early stop stay zero.
                while (read < bytes.Length)
                {
                    int got = stream.Read(bytes, read, bytes.Length - read);
                    if (got <= 0) break;
                    read += got;
                }
                return bytes;
            }
        }

        internal static Texture2D Texture(string name, bool readable = false)
        {
            // A readable copy gets its own key, so one name can be cached both with and without a
            // CPU-side pixel copy.
            string key = readable ? name + ":r" : name;
            if (Textures.TryGetValue(key, out var tex)) return tex;
            tex = null;
            try
            {
                byte[] bytes = Resource("RavenWatch.book." + name + ".png");
                if (bytes != null && LoadImage != null)
                {
                    // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                    // image it decodes.
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Trilinear;
                    if (!(bool)LoadImage.Invoke(null, new object[] { tex, bytes }))
                    {
                        UnityEngine.Object.Destroy(tex);
                        tex = null;
                    }
                    else
                    {
                        // Builds the mip chain and, unless a readable texture was asked for, frees
                        // the CPU copy; Portrait needs that copy for GetPixels32.
                        tex.Apply(true, !readable);
                    }
                }
            }
            catch (Exception e)
            {
                Log("picture " + name + ": " + e.Message);
                tex = null;
            }
            // Stores the outcome even when it is null, so a failure is cached like a success.
            Textures[key] = tex;
            return tex;
        }

        internal static Sprite Picture(string name)
        {
            if (Sprites.TryGetValue(name, out var sprite)) return sprite;
            var tex = Texture(name);
            // Centre pivot, 100 pixels per unit and a full-rect mesh, the same settings every
            // sprite in this class uses.
            sprite = tex != null
                ? Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect)
                : null;
            if (sprite != null) sprite.hideFlags = HideFlags.HideAndDontSave;
            Sprites[name] = sprite;
            return sprite;
        }

        internal static Sprite Sliced(string name, float border)
        {
            string key = "sliced:" + name;
            if (Sprites.TryGetValue(key, out var sprite)) return sprite;
            var tex = Texture(name);
            // The border is doubled into texels: a border of 12 gives 24-texel slices on each of
            // the four sides.
            float b = border * 2f;
            sprite = tex != null
                ? Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(b, b, b, b))
                : null;
            if (sprite != null) sprite.hideFlags = HideFlags.HideAndDontSave;
            Sprites[key] = sprite;
            return sprite;
        }

        internal static Sprite Brush(string name)
        {
            string key = "brush:" + name;
            if (Sprites.TryGetValue(key, out var sprite)) return sprite;
            var tex = Texture(name);
            // Vector4 borders run left, bottom, right, top, so only the two ends are fixed at
            // BrushEnd and the middle stretches horizontally.
            sprite = tex != null
                ? Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(BrushEnd, 0f, BrushEnd, 0f))
                : null;
            if (sprite != null) sprite.hideFlags = HideFlags.HideAndDontSave;
            Sprites[key] = sprite;
            return sprite;
        }

        // The raven's portrait cut to a disc; Munin's is mirrored so the two face each other.
        internal static Sprite Portrait(bool munin)
        {
            string key = munin ? "portrait:m" : "portrait:h";
            if (Sprites.TryGetValue(key, out var sprite)) return sprite;
            sprite = null;
            try
            {
                // Asks for the readable texture because the pixels are read back on the CPU below.
                var tex = Texture(munin ? "portrait-munin" : "portrait-huginn", true);
                if (tex != null)
                {
                    // The width is used for both sides, so the portrait image is taken to be
                    // square.
                    int size = tex.width;
                    Color32[] src = tex.GetPixels32();
                    var dst = new Color32[size * size];
                    float half = size / 2f;
                    for (int y = 0; y < size; y++)
                    {
                        for (int x = 0; x < size; x++)
                        {
                            // Munin's pixel is read from column size-1-x, which mirrors the
                            // picture horizontally while it is cut.
                            Color32 px = src[y * size + (munin ? size - 1 - x : x)];
                            float dist = Mathf.Sqrt((x + 0.5f - half) * (x + 0.5f - half) + (y + 0.5f - half) * (y + 0.5f - half));
                            // Alpha falls to zero over one texel at the disc's rim: with size 256
                            // the half is 128, so a texel centre at distance 127.7 keeps 0.3 of
                            // its alpha.
                            px.a = (byte)(px.a * Mathf.Clamp01(half - dist));
                            dst[y * size + x] = px;
                        }
                    }
                    var cut = NewTex(size, size, true);
                    cut.SetPixels32(dst);
                    cut.Apply(true, true);
                    sprite = Sprite.Create(cut, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
                    sprite.hideFlags = HideFlags.HideAndDontSave;
                }
            }
            catch (Exception e)
            {
                Log("portrait: " + e.Message);
            }
            // Cached even when null, so a portrait that failed once is not rebuilt.
            Sprites[key] = sprite;
            return sprite;
        }

        // --- fonts ---------------------------------------------------------------------------------

        internal static void Fonts(TMP_FontAsset game)
        {
            if (_fontsTried) return;
            _fontsTried = true;
            try
            {
                // Points TextMeshPro's private mobile SDF shader reference at the first shader
                // found: the desktop distance-field shader, then the mobile one, then whatever
                // shader the game's font material uses.
                FieldInfo shaderRef = AccessTools.Field(typeof(ShaderUtilities), "k_ShaderRef_MobileSDF");
                Shader shader = Shader.Find("TextMeshPro/Distance Field");
                if (shader == null) shader = Shader.Find("TextMeshPro/Mobile/Distance Field");
                if (shader == null && game != null && game.material != null) shader = game.material.shader;
                if (shaderRef != null && shader != null) shaderRef.SetValue(null, shader);
            }
            catch (Exception e)
            {
                Log("font shader: " + e.Message);
            }

            // Each font gets the game's font as its first fallback inside Make, so glyphs it lacks
            // are drawn by the game's font.
            Heading = Make("Forum-Regular.ttf", game);
            Body = Make("Alegreya-Regular.ttf", game);
            Italic = Make("Alegreya-Italic.ttf", game);
            Runic = Make("NotoSansRunic-Regular.ttf", game);

            try
            {
                // Slot 4 of the weight table is where TMP looks for the normal weight's italic, so
                // italic text in Body is drawn from the Italic asset instead of being slanted.
                if (Body != null && Italic != null && Body.fontWeightTable != null && Body.fontWeightTable.Length > 4)
                    Body.fontWeightTable[4].italicTypeface = Italic;
            }
            catch { }

            if (Runic != null)
            {
                // Runic is appended after the game font already in each table, and is never added
                // twice.
                foreach (var font in new[] { Heading, Body, Italic })
                {
                    if (font == null) continue;
                    if (font.fallbackFontAssetTable == null) font.fallbackFontAssetTable = new List<TMP_FontAsset>();
                    if (!font.fallbackFontAssetTable.Contains(Runic)) font.fallbackFontAssetTable.Add(Runic);
                }
            }

            // Logs which fonts loaded; the last part is logged only when both Heading and Body
            // failed.
            Log("fonts: " + (Heading != null ? "Forum " : "") + (Body != null ? "Alegreya " : "")
                + (Italic != null ? "Alegreya-Italic " : "") + (Runic != null ? "Runic" : "")
                + (Heading == null && Body == null ? "none, the game's own" : ""));
        }

        /// <summary>
        /// Returns null when the resource is missing or any step throws; the caller then leaves
        /// that font null.
        /// </summary>
        static TMP_FontAsset Make(string file, TMP_FontAsset fallback)
        {
            try
            {
                byte[] bytes = Resource("RavenWatch.fonts." + file);
                if (bytes == null) return null;
                // The TTF is written to disk because this CreateFontAsset overload reads a file
                // path; it is rewritten only when absent or when its size differs from the
                // embedded bytes.
                string dir = Path.Combine(Paths.CachePath, "RavenWatch-fonts");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, file);
                if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
                    File.WriteAllBytes(path, bytes);

                // Dynamic SDF asset from face 0, sampled at 72 points with 8 texels of padding
                // into a 2048x2048 atlas.
                TMP_FontAsset font = TMP_FontAsset.CreateFontAsset(path, 0, 72, 8, GlyphRenderMode.SDFAA, 2048, 2048);
                if (font == null) return null;
                font.name = "RavenWatch-" + Path.GetFileNameWithoutExtension(file);
                // Lets TMP add further atlas textures when the first one fills, not stop adding
                // glyphs.
                font.isMultiAtlasTexturesEnabled = true;
                if (fallback != null)
                    font.fallbackFontAssetTable = new List<TMP_FontAsset> { fallback };
                font.hideFlags = HideFlags.HideAndDontSave;
                if (font.material != null)
                {
                    font.material.hideFlags = HideFlags.HideAndDontSave;
                    font.material.name = font.name + " Material";
                }
                try
                {
                    // Zeroes the two private hash fields after the rename; a missing field is
                    // skipped and any reflection error is swallowed.
                    FieldInfo field = AccessTools.Field(typeof(TMP_FontAsset), "m_MaterialHashCode");
                    if (field != null) field.SetValue(font, 0);
                    field = AccessTools.Field(typeof(TMP_FontAsset), "m_HashCode");
                    if (field != null) field.SetValue(font, 0);
                }
                catch { }
                try
                {
                    // Registers the asset so rich-text font tags can find it by name; a failure
                    // here only loses that and still returns the font.
                    MaterialReferenceManager.AddFontAsset(font);
                }
                catch (Exception e)
                {
                    Log("font " + file + " <font> tag: " + e.Message);
                }
                return font;
            }
            catch (Exception e)
            {
                Log("font " + file + ": " + e.Message);
                return null;
            }
        }

        // --- sprites drawn here ----------------------------------------------------------------------

        static Texture2D NewTex(int w, int h, bool mips = false)
        {
            // Sizes below 1 are raised to 1, so a zero width still makes a valid texture.
            var tex = new Texture2D(Mathf.Max(1, w), Mathf.Max(1, h), TextureFormat.RGBA32, mips);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = mips ? FilterMode.Trilinear : FilterMode.Bilinear;
            return tex;
        }

        /// <summary>
        /// Draws a sprite once by calling pixel at every texel centre, so pixel (0,0) is sampled at
        /// (0.5,0.5); every drawn shape below goes through here.
        /// </summary>
        static Sprite Make(string key, int w, int h, Func<float, float, Color> pixel, Vector4 border, bool mips = false, TextureWrapMode wrap = TextureWrapMode.Clamp)
        {
            // Unlike the picture caches, a null entry counts as a miss and is redrawn.
            if (Sprites.TryGetValue(key, out var sprite) && sprite != null) return sprite;
            var tex = NewTex(w, h, mips);
            // Overrides the clamp set by NewTex; Dash passes Repeat so its texture tiles.
            tex.wrapMode = wrap;
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = pixel(x + 0.5f, y + 0.5f);
            tex.SetPixels(pixels);
            // Uploads, builds mips when asked, and drops the CPU copy, so these textures are not
            // readable afterwards.
            tex.Apply(mips, true);
            sprite = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, border);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            Sprites[key] = sprite;
            return sprite;
        }

        // Signed distance to a rounded box; with topOnly only the upper corners are rounded.
        static float BoxDistance(float x, float y, float w, float h, float r, bool topOnly)
        {
            // Texture rows count upward from the bottom, so the lower half gets radius 0 and keeps
            // square corners.
            float radius = topOnly && y < h / 2f ? 0f : r;
            float dx = Mathf.Abs(x - w / 2f) - (w / 2f - radius);
            float dy = Mathf.Abs(y - h / 2f) - (h / 2f - radius);
            // Negative inside, zero on the edge, positive outside. For w=h=20 and r=5 at the
            // centre (10,10), dx=dy=-5, giving 0 + -5 - 5 = -10: ten texels inside.
            return new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
        }

        internal static Sprite Round(float r, bool topOnly = false)
        {
            // The texture is just big enough for the two corners plus a small straight middle: r=6
            // gives n=16 and slice borders of 7, so the sprite stretches without distorting its
            // corners.
            int n = Mathf.CeilToInt(r) * 2 + 4;
            float b = Mathf.Ceil(r) + 1f;
            // The key is built with the current culture's number format, and alpha 0.5-d blends
            // the edge over one texel.
            return Make($"round:{r}{(topOnly ? "t" : "")}", n, n, (x, y) => new Color(1f, 1f, 1f,
                Mathf.Clamp01(0.5f - BoxDistance(x, y, n, n, r, topOnly))), new Vector4(b, b, b, b));
        }

        internal static Sprite Frame(float r, float width)
        {
            int n = Mathf.CeilToInt(Mathf.Max(r, width)) * 2 + 4;
            float b = Mathf.Ceil(Mathf.Max(r, width)) + 1f;
            return Make($"frame:{r}:{width}", n, n, (x, y) =>
            {
                var d = BoxDistance(x, y, n, n, r, false);
                // The first factor cuts off outside the box and the second cuts off deeper than
                // width inside it, leaving a band about width texels thick along the edge.
                return new Color(1, 1, 1, Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(0.5f + d + width));
            }, new Vector4(b, b, b, b));
        }

        // The same shapes on a supersampled, mipmapped texture.
        internal static Sprite RoundFine(float r, bool topOnly = false)
        {
            // Four times the resolution: r=6 gives R=24, n=56 and borders of 26, and the edge is
            // blurred over two texels so the mipmaps downscale it smoothly.
            const int s = 4; float R = r * s; int n = Mathf.CeilToInt(R) * 2 + 8; float b = Mathf.Ceil(R) + 2f;
            return Make($"roundF:{r}{(topOnly ? "t" : "")}", n, n, (x, y) => new Color(1, 1, 1,
                Mathf.Clamp01((0.5f - BoxDistance(x, y, n, n, R, topOnly)) / 2f)), new Vector4(b, b, b, b), true);
        }

        internal static Sprite FrameFine(float r, float width, bool topOnly = false)
        {
            // Both radius and line width are scaled by 4, so a width of 1 is a band of about 4
            // texels.
            const int s = 4; float R = r * s; float W = width * s;
            int n = Mathf.CeilToInt(Mathf.Max(R, W)) * 2 + 8; float b = Mathf.Ceil(Mathf.Max(R, W)) + 2f;
            return Make($"frameF:{r}:{width}{(topOnly ? "t" : "")}", n, n, (x, y) =>
            {
                var d = BoxDistance(x, y, n, n, R, topOnly);
                return new Color(1, 1, 1,
                    Mathf.Clamp01((0.5f - d) / 2f) * Mathf.Clamp01((0.5f + d + W) / 2f));
            }, new Vector4(b, b, b, b), true);
        }

        // --- parchment -------------------------------------------------------------------------------

        static readonly float[][] TornPhase = {
            new float[] {0.300f, 2.100f, 4.400f, 1.200f, 5.000f },
            new float[] {3.900f, 0.700f, 2.800f, 5.500f, 1.900f },
            new float[] {1.600f, 4.900f, 0.200f, 3.300f, 0.900f },
            new float[] {5.200f, 3.100f, 1.700f, 0.400f, 4.100f } };

        /// <summary>
        /// When torn, the inset is a sum of four sines with one period per 256 texels plus a narrow
        /// spike from a sine raised to the 16th power. The sines add up to at most 1.77, so arc
        /// lies between 1.23 and 4.77, and the result lies between about 4.9 and 30.3 texels. An
        /// untorn sheet is inset a flat 8.
        /// </summary>
        static float TornIn(float t, int side, bool torn, int v)                        // depth of edge `side` at position t
        {
            if (!torn) return 8f;
            float u = t / 256f * Mathf.PI * 2f;
            // The phase row is chosen by side plus variant, so each edge of each variant gets a
            // different set of phases.
            var p = TornPhase[(side + v) & 3];
            float seed = v * 2.39996f;                                                 // the golden angle: each sheet its own hand
            float arc = 3f + 0.9f * Mathf.Sin(u + p[0] + seed) + 0.55f * Mathf.Sin(3 * u + p[1] + seed * 2) + 0.22f * Mathf.Sin(7 * u + p[2] + seed * 3)
                          + 0.10f * Mathf.Sin(17 * u + p[3] + seed);
            float catchy = Mathf.Max(0f, Mathf.Sin(u + p[4] + seed * 1.5f));
            return 4f * (arc + 2.8f * Mathf.Pow(catchy, 16f));
        }

        // The sheet's cut as a distance field: zero on the boundary, positive inside it, corners cut at 45 degrees.
        static float PaperDepth(float x, float y, int n, bool torn, int v)
        {
            // Positions along each edge are shifted by 48 texels before the noise is sampled.
            float clip = TornBorder * 4;
            // Each term is the distance to one edge minus that edge's inset; the smallest wins, so
            // the depth is measured from the nearest edge.
            float d = Mathf.Min(Mathf.Min(x - TornIn(y - clip, 0, torn, v), n - x - TornIn(y - clip, 1, torn, v)),
                                Mathf.Min(y - TornIn(x - clip, 2, torn, v), n - y - TornIn(x - clip, 3, torn, v)));
            // Corner cut of 36 texels for torn sheets and 20 for plain ones; the 0.7071 factor
            // turns x+y into a true distance from the 45-degree line.
            float corner = 4f * (torn ? 9f : 5f);
            const float diag = 0.7071f;
            d = Mathf.Min(d, Mathf.Min((x + y - corner) * diag, (n - x + y - corner) * diag));
            return Mathf.Min(d, Mathf.Min((x + (n - y) - corner) * diag, (n - x + (n - y) - corner) * diag));
        }

        static Sprite PaperSprite(string key, bool torn, float line, int v)
        {
            // 88 units at Fine 4 gives a 352-texel square with 48-texel slice borders, so the
            // sheet nine-slices to any size while its torn edges keep their shape.
            int n = Mathf.RoundToInt(88f * Fine);
            float b = TornBorder * Fine;
            float w = line * Fine;
            return Make(key, n, n, (x, y) =>
            {
                float depth = PaperDepth(x, y, n, torn, v);
                // Alpha rises over two texels around depth 0, from depth -1 to depth 1.
                float alpha = Mathf.Clamp01((depth + 1f) / 2f);
                if (line > 0f)
                    return new Color(1f, 1f, 1f, alpha * Mathf.Clamp01((w - depth + 1f) / 2f));
                // Smoothstep rim over 24 texels of depth for torn sheets and 16 for plain ones.
                float rim = Mathf.Clamp01(depth / (4f * (torn ? 6f : 4f)));
                rim = rim * rim * (3f - 2f * rim);
                // Perlin grain of plus or minus 0.025, slightly stronger in blue.
                float grain = (Mathf.PerlinNoise(x * 0.09f, y * 0.09f) - 0.5f) * 0.05f;
                // The edge is darker on torn sheets: it starts 35% of the way from tan to white,
                // against 80% on a plain sheet.
                float floor = torn ? 0.35f : 0.8f;
                Color c = Color.Lerp(new Color(0.84f, 0.72f, 0.55f), Color.white, floor + (1f - floor) * rim);
                return new Color(c.r + grain, c.g + grain, c.b + grain * 1.3f, alpha);
            }, new Vector4(b, b, b, b), true);
        }

        internal static Sprite TornFill(int v)
        {
            // Clearing the sign bit makes negative seeds land in range as well: -1 becomes
            // int.MaxValue, and int.MaxValue % 6 is 1.
            v = (v & int.MaxValue) % TornVariants;
            return PaperSprite("torn:" + v, true, 0f, v);
        }

        internal static Sprite TornLine(float width, int v)
        {
            v = (v & int.MaxValue) % TornVariants;
            // Widths are snapped to a line of 1 or 2, so each variant has at most two outline
            // sprites.
            float line = width < 1.25f ? 1f : 2f;
            return PaperSprite("tornline:" + line + ":" + v, true, line, v);
        }

        /// <summary>
        /// Recomputed only on the first read; later reads return the cached sprite from Make.
        /// </summary>
        internal static Sprite SheetFill => PaperSprite("sheet", false, 0f, 0);

        // --- small pieces ----------------------------------------------------------------------------

        internal static Sprite Lock => Make("lock", 64, 64, (x, y) =>
        {
            // The body is a 44x32 rounded box covering x 10 to 54 and y 4 to 36.
            float body = BoxDistance(x - 10f, y - 4f, 44f, 32f, 5f, false);
            float ring = Mathf.Sqrt((x - 32f) * (x - 32f) + (y - 36f) * (y - 36f));
            // Above y 34 the shackle is an arc of radius 13 around (32,36); below that it is two
            // bars at x 19 and 45, each 7 texels thick.
            float shackle = y >= 34f ? Mathf.Abs(ring - 13f) - 3.5f : Mathf.Abs(Mathf.Abs(x - 32f) - 13f) - 3.5f;
            // Below y 30 the shackle is dropped so its legs end inside the body.
            if (y < 30f) shackle = 99f;
            float alpha = Mathf.Clamp01(0.5f - Mathf.Min(body, shackle));
            float keyhole = Mathf.Sqrt((x - 32f) * (x - 32f) + (y - 22f) * (y - 22f)) - 4f;
            // The keyhole, a radius-4 disc at (32,22), is cut out only where the body is drawn.
            if (body < 0f) alpha *= Mathf.Clamp01(keyhole + 0.5f);
            return new Color(1f, 1f, 1f, alpha);
        }, Vector4.zero, true);

        internal static Sprite PhotoCorner(int corner)
        {
            int n = Mathf.RoundToInt(CornerSize * Fine);
            Color dark = C("#6a4a26");
            Color mid = C("#a07a48");
            Color lit = C("#c9a36a");
            return Make("photocorner:" + corner, n, n, (x, y) =>
            {
                // Corner 0 is top-left, 1 top-right, 2 bottom-right and 3 bottom-left: u and v are
                // flipped so they always measure inward from that corner's two edges.
                float u = corner == 0 || corner == 3 ? x : n - x;
                float v = corner == 0 || corner == 1 ? n - y : y;
                float diag = n - (u + v);
                // The shape is the triangle where u+v stays under n (88 texels), with alpha fading
                // over two texels along the diagonal and along both outer edges.
                float alpha = Mathf.Clamp01((diag + 1f) / 2f) * Mathf.Clamp01((Mathf.Min(u, v) + 1f) / 2f);
                // The colour darkens within 10 texels of the outer edges, then a highlight is laid
                // near the diagonal, strongest at 8.8 texels inside it and gone at 4.8 texels
                // either side.
                Color c = Color.Lerp(mid, dark, Mathf.Clamp01(1f - Mathf.Min(u, v) / 10f) * 0.6f);
                c = Color.Lerp(c, lit, Mathf.Clamp01(1f - Mathf.Abs(diag - 8.8f) / 4.8f) * 0.8f);
                c.a = alpha * 0.96f;
                return c;
            }, Vector4.zero, true);
        }

        // A game icon redrawn onto its own mipmapped texture, so it stays smooth when scaled down.
        internal static Sprite Smooth(Sprite s)
        {
            // Returns the input untouched when it is null, has no texture, or is packed with
            // rotation, since only a plain rectangle is copied here.
            if (s == null || s.texture == null || (s.packed && s.packingRotation != SpritePackingRotation.None)) return s;
            if (Smoothed.TryGetValue(s, out var smooth) && smooth != null) return smooth;

            RenderTexture rt = null;
            RenderTexture active = RenderTexture.active;
            try
            {
                Texture src = s.texture;
                Rect r = s.textureRect;
                int w = Mathf.Max(1, Mathf.RoundToInt(r.width));
                int h = Mathf.Max(1, Mathf.RoundToInt(r.height));
                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // Scale and offset are in UV units, so the blit copies only the sprite's rectangle
                // from a possibly shared atlas into the temporary texture.
                Graphics.Blit(src, rt, new Vector2(r.width / src.width, r.height / src.height), new Vector2(r.x / src.width, r.y / src.height));
                RenderTexture.active = rt;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, true, false);
                tex.hideFlags = HideFlags.HideAndDontSave;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 4;
                // ReadPixels reads from the active RenderTexture, which is why rt was made active
                // just before.
                tex.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
                tex.Apply(true, true);
                // Keeps the source's pixels per unit, but the pivot becomes the centre whatever
                // the source used.
                smooth = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), s.pixelsPerUnit, 0u, SpriteMeshType.FullRect);
                smooth.hideFlags = HideFlags.HideAndDontSave;
            }
            catch (Exception e)
            {
                Log("smooth icon " + s.name + ": " + e.Message);
                // On failure the original sprite is cached as its own copy, so it is returned from
                // then on and not retried.
                smooth = s;
            }
            finally
            {
                // Restores the previously active RenderTexture and releases the temporary texture
                // whether or not the copy succeeded.
                RenderTexture.active = active;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }

            // Pruning runs only when the count is exactly a multiple of 64 from 128 up; if pruning
            // at 128 frees nothing, the next insert makes 129 and the next check happens at 192.
            if (Smoothed.Count >= 128 && Smoothed.Count % 64 == 0)
                Prune(Smoothed);
            Smoothed[s] = smooth;
            return smooth;
        }

        // A heavily blurred copy of an icon, for a soft backdrop behind it.
        internal static Sprite Blurred(Sprite s)
        {
            if (s == null || s.texture == null) return s;
            if (BlurredOf.TryGetValue(s, out var blurred) && blurred != null) return blurred;

            RenderTexture first = null, second = null, third = null;
            RenderTexture active = RenderTexture.active;
            try
            {
                Texture src = s.texture;
                Rect r = s.textureRect;
                // The blur comes from resampling: the icon is shrunk to 24 then 12 texels with
                // bilinear filtering, then stretched to 64, so every result is 64x64 at 100 pixels
                // per unit.
                first = RenderTexture.GetTemporary(24, 24, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                second = RenderTexture.GetTemporary(12, 12, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                third = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                first.filterMode = second.filterMode = third.filterMode = FilterMode.Bilinear;
                Graphics.Blit(src, first, new Vector2(r.width / src.width, r.height / src.height), new Vector2(r.x / src.width, r.y / src.height));
                Graphics.Blit(first, second);
                Graphics.Blit(second, third);
                RenderTexture.active = third;
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true, false);
                tex.hideFlags = HideFlags.HideAndDontSave;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Trilinear;
                tex.ReadPixels(new Rect(0f, 0f, 64f, 64f), 0, 0, false);
                tex.Apply(true, true);
                blurred = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
                blurred.hideFlags = HideFlags.HideAndDontSave;
            }
            catch (Exception e)
            {
                Log("blur icon " + s.name + ": " + e.Message);
                // As in Smooth, a failure caches the source itself, so the unblurred icon is
                // returned from then on.
                blurred = s;
            }
            finally
            {
                RenderTexture.active = active;
                if (first != null) RenderTexture.ReleaseTemporary(first);
                if (second != null) RenderTexture.ReleaseTemporary(second);
                if (third != null) RenderTexture.ReleaseTemporary(third);
            }

            // Unlike Smooth, pruning runs on every insert once 32 entries are held.
            if (BlurredOf.Count >= 32)
                Prune(BlurredOf);
            BlurredOf[s] = blurred;
            return blurred;
        }

        // Drops the entries whose source sprite has been destroyed, with the copies made of them.
        static void Prune(Dictionary<Sprite, Sprite> cache)
        {
            var dead = new List<Sprite>();
            foreach (var pair in cache)
                if (pair.Key == null) dead.Add(pair.Key);
            foreach (var key in dead)
            {
                Sprite copy = cache[key];
                cache.Remove(key);
                // The copy's texture was made here, so it is destroyed along with the copy.
                if (copy != null && copy.texture != null) UnityEngine.Object.Destroy(copy.texture);
                if (copy != null) UnityEngine.Object.Destroy(copy);
            }
        }

        /// <summary>
        /// A 128-texel disc of radius 63.5 with a one-texel edge.
        /// </summary>
        internal static Sprite Circle => Make("circle", 128, 128, (x, y) =>
            new Color(1f, 1f, 1f, Mathf.Clamp01(63.5f - Mathf.Sqrt((x - 64f) * (x - 64f) + (y - 64f) * (y - 64f)))),
            Vector4.zero, true);

        internal static Sprite Ring(float k)
        {
            // k is the ring's thickness as a fraction of the 512-texel width: k=0.1 puts the inner
            // edge at 204.3, leaving a band of about 51 texels.
            float inner = 255.5f - 512f * k;
            // The key rounds k to four decimals, so values that differ only beyond that share the
            // sprite drawn first.
            return Make("ring:" + k.ToString("0.####", CultureInfo.InvariantCulture), 512, 512, (x, y) =>
            {
                float d = Mathf.Sqrt((x - 256f) * (x - 256f) + (y - 256f) * (y - 256f));
                return new Color(1f, 1f, 1f, Mathf.Clamp01(255.5f - d) * Mathf.Clamp01(d - inner));
            }, Vector4.zero, true);
        }

        internal static Sprite Glow => Make("glow", 128, 128, (x, y) =>
        {
            float d = Mathf.Clamp01(Mathf.Sqrt((x - 64f) * (x - 64f) + (y - 64f) * (y - 64f)) / 64f);
            // Alpha falls off with the square of the distance and reaches zero at radius 64.
            return new Color(1f, 1f, 1f, (1f - d) * (1f - d));
        }, Vector4.zero, true);

        internal static Sprite SoftDisc => Make("softdisc", 64, 64, (x, y) =>
        {
            float d = Mathf.Sqrt((x - 32f) * (x - 32f) + (y - 32f) * (y - 32f)) / 32f;
            // Black with a squared falloff scaled by 1.6, so values above 1 near the centre are
            // clamped when stored as RGBA32.
            return new Color(0f, 0f, 0f, Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d) * 1.6f);
        }, Vector4.zero, false);

        internal static Sprite Seal(Color light, Color dark)
        {
            // Keyed by both colours, so each pair gets its own seal.
            string key = "seal:" + ColorUtility.ToHtmlStringRGBA(light) + ColorUtility.ToHtmlStringRGBA(dark);
            Color edge = C("#14100a");
            float far = Mathf.Sqrt(0.82000005f) * 192f;
            return Make(key, 192, 192, (x, y) =>
            {
                float dx = x - 96f;
                float dy = y - 96f;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                float lx = x - 72.96f;
                // The gradient is measured from a point left of and above the centre, with y
                // flipped so the offset counts from the top; past 0.6 of the normalised distance
                // the dark colour blends on toward the edge colour.
                float ly = 192f - y - 65.28f;
                float g = Mathf.Sqrt(lx * lx + ly * ly) / far;
                Color c = g < 0.6f ? Color.Lerp(light, dark, g / 0.6f) : Color.Lerp(dark, edge, (g - 0.6f) / 0.4f);
                // A band just inside the rim is darkened by 18%.
                if (96f - d < 11.16279f) c = Color.Lerp(c, Color.black, 0.18f);
                // Alpha fades over one texel at radius 96.
                c.a = Mathf.Clamp01(95.5f - d + 0.5f);
                return c;
            }, Vector4.zero, true);
        }

        internal static Sprite Porthole
        {
            get
            {
                Color top = C("#2a3442");
                Color bottom = C("#121820");
                Color dark = C("#3a2414");
                Color band = C("#c8ae7a");
                return Make("porthole", 352, 352, (x, y) =>
                {
                    float d = Mathf.Sqrt((x - 176f) * (x - 176f) + (y - 176f) * (y - 176f));
                    // Beyond radius 176 the texel is fully transparent.
                    if (d > 176f) return new Color(0f, 0f, 0f, 0f);
                    Color c;
                    if (d > 165f)
                    {
                        // The rim from 165 to 176 is dark, with a light band between 168 and 174.
                        c = d > 174f || d < 168f ? dark : band;
                    }
                    else
                    {
                        float lx = x - 176f;
                        float ly = 352f - y - 143f;
                        // Inside, the colour blends from top to bottom with distance from a point
                        // 143 texels below the top edge.
                        c = Color.Lerp(top, bottom, Mathf.Clamp01(Mathf.Sqrt(lx * lx + ly * ly) / 231f));
                        // Within 40 texels of the rim the glass is darkened, up to 70% toward
                        // black.
                        float shade = Mathf.Clamp01(1f - (165f - d) / 40f);
                        c = Color.Lerp(c, Color.black, 0.7f * shade * shade);
                    }
                    c.a = Mathf.Clamp01(176.5f - d);
                    return c;
                }, Vector4.zero, true);
            }
        }

        internal static Sprite Dash(bool across)
        {
            if (!across)
                return Make("dash-v", 4, 10, (x, y) => new Color(1f, 1f, 1f, y < 6f && x > 1f && x < 3.5f ? 1f : 0f),
                    Vector4.zero, false, TextureWrapMode.Repeat);
            return Make("dash-h", 10, 4, (x, y) => new Color(1f, 1f, 1f, x < 6f && y > 1f && y < 3.5f ? 1f : 0f),
                Vector4.zero, false, TextureWrapMode.Repeat);
        }

        internal static Sprite Fade(bool toRight)
        {
            return Make(toRight ? "fade-r" : "fade-l", 64, 2, (x, y) =>
                new Color(1f, 1f, 1f, toRight ? x / 64f : 1f - x / 64f), Vector4.zero, false);
        }

        internal static Sprite Fade2 => Make("fade-2", 64, 2, (x, y) =>
            new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Min(x, 64f - x) / 9.6f)), Vector4.zero, false);

        internal static Sprite Marker => Make("marker", 32, 96, (x, y) =>
        {
            const float cx = 16f;
            const float top = 92f;
            float below = top - 12f - y;
            // The head is a diamond centred at (16,80), 11 texels wide and 12 high on each side of
            // the centre; multiplying by 9 gives it a sharp edge.
            float diamond = Mathf.Abs(x - cx) / 11f + Mathf.Abs(y - (top - 12f)) / 12f;
            float alpha = Mathf.Clamp01((1f - diamond) * 9f);
            if (below > 0f && y > 2f)
            {
                // Below the head a tail tapers from a half-width of 3.2 to 1.2 and stops 2 texels
                // above the bottom.
                float half = Mathf.Lerp(3.2f, 1.2f, Mathf.Clamp01(below / (top - 14f)));
                alpha = Mathf.Max(alpha, Mathf.Clamp01(half - Mathf.Abs(x - cx) + 0.5f));
            }
            return new Color(1f, 1f, 1f, alpha);
        }, Vector4.zero, true);

        internal static Sprite Stripe => Make("stripe", 8, 16, (x, y) =>
        {
            // The first and last columns are clear and the next ones half-filled, so the bar is
            // about 6 texels wide with soft sides.
            float across = Mathf.Clamp01(Mathf.Min(x - 1f, 7f - x));
            float along = Mathf.Clamp01(Mathf.Min(y, 16f - y) / 2f);
            return new Color(1f, 1f, 1f, across * along);
        }, new Vector4(0f, 4f, 0f, 4f), true);

        /// <summary>
        /// Two segments meeting at (26,18).
        /// </summary>
        internal static Sprite Check => Strokes("check", new float[] { 12f, 34f, 26f, 18f, 26f, 18f, 52f, 48f });

        internal static Sprite Cross => Strokes("cross", new float[] { 16f, 16f, 48f, 48f, 16f, 48f, 48f, 16f });

        // Segments given as ax, ay, bx, by in fours, stroked round.
        static Sprite Strokes(string key, float[] s)
        {
            return Make(key, 64, 64, (x, y) =>
            {
                float d = 1e9f;
                // Only complete groups of four are read; any values left over are ignored.
                for (int i = 0; i + 3 < s.Length; i += 4)
                    d = Mathf.Min(d, Segment(x, y, s[i], s[i + 1], s[i + 2], s[i + 3]));
                // Every segment is stroked with a radius of 4.5 and a one-texel soft edge.
                return new Color(1f, 1f, 1f, Mathf.Clamp01(4.5f - d));
            }, Vector4.zero, true);
        }

        static float Segment(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax;
            float dy = by - ay;
            // t is the projection of the point onto the segment, clamped so that points beyond
            // either end measure to the nearest endpoint.
            float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy));
            float ex = px - (ax + dx * t);
            float ey = py - (ay + dy * t);
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        static void Log(string s)
        {
            // Messages are dropped when no plugin instance exists.
            if (Plugin.Instance != null) Plugin.Instance.Log("Book of ravens " + s);
        }
    }
}
