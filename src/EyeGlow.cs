/*
 * Raises or lowers how brightly the brightest spots of a model's emission texture glow at each
 * level. It does this by swapping each renderer's materials for copies that carry a rewritten
 * emission texture and a scaled emission colour. Apply walks the renderers, maps each material
 * back to its untouched original and asks CopyFor for a copy at the level's share. CopyFor finds
 * the emission properties through Find, then EyesAt reads the texture on the GPU through Pixels,
 * picks out the brightest points and builds the new texture. Copies, made textures, read pixels
 * and rejected textures sit in static dictionaries keyed by instance ID and share, and only the
 * two Release overloads destroy the copies and made textures.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using TMPro;
using System.Globalization;
using System.Text;

namespace WeldaVex
{
    /// <summary>
    /// How bright the raven's eyes glow at each level: the eyes are found in the
    /// emission picture and brightened or dimmed there, the body left as it is.
    /// </summary>
    internal static class EyeGlow
    {
        /// <summary>
        /// Text form of the default levels, with the same eight values ByLevel starts with.
        /// </summary>
        internal const string DefaultList = "5, 30, 30, 47.5, 65, 82.5, 100, 130";

        /// <summary>
        /// Glow in percent of the original, one entry per level; Share clamps the level into this
        /// array, so a level past the end takes the last value (130 by default) and a negative
        /// level takes the first.
        /// </summary>
        internal static float[] ByLevel = new float[]{5, 30, 30, 47.5f, 65, 82.5f, 100, 130};
        /// <summary>
        /// A negative value means no override; zero or more replaces every level's value in Share.
        /// </summary>
        internal static float Override = -1f;
        internal static int Version = 1;

        /// <summary>
        /// Per-shader caches of colour and texture property names containing emis, filled by Find
        /// and never cleared.
        /// </summary>
        private static readonly Dictionary<Shader, string[]> Props = new Dictionary<Shader, string[]>();
        private static readonly Dictionary<Shader, string[]> TexProps = new Dictionary<Shader, string[]>();
        /// <summary>
        /// Downscaled pixels of each emission texture and the size they were read at, both filled
        /// by Pixels; the pixels are dropped once a texture has been made from them, while the size
        /// stays.
        /// </summary>
        private static readonly Dictionary<Texture, Color32[]> Read = new Dictionary<Texture, Color32[]>();
        private static readonly Dictionary<Texture, Vector2Int> ReadSize = new Dictionary<Texture, Vector2Int>();
        // A picture with no eyes in it (or one that could not be read) is
        // never asked again.
        private static readonly HashSet<Texture> NoEyes = new HashSet<Texture>();
        /// <summary>
        /// Rewritten emission textures keyed by the source's instance ID, a colon and the share,
        /// for example 12345:0.475.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Made = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Latest status of the eye search, set by CopyFor, EyesAt and Pixels and reported by
        /// Describe.
        /// </summary>
        internal static string Last = "ще не пробував";
        /// <summary>
        /// Maps each copy back to the material it was made from, so Apply and Original never make a
        /// copy of a copy.
        /// </summary>
        private static readonly Dictionary<Material, Material> OriginalOf = new Dictionary<Material, Material>();
        /// <summary>
        /// Material copies keyed by the original's instance ID and the share, in the same form as
        /// Made's keys.
        /// </summary>
        private static readonly Dictionary<string, Material> Copies =
            new Dictionary<string, Material>();

        /// <summary>
        /// A 2048×1024 texture is read at 512×256.
        /// </summary>
        private const int MaxSide = 512;        // the largest side a picture is read at

        // Brightness as a part of the picture's brightest point: below EyeFrom
        // a point keeps its glow, from EyeFull up it takes the full share.
        // MostEyes is both the threshold of a lit point and the largest part
        // of the picture that may count as eyes.
        private const float EyeFrom = 0.45f;
        private const float EyeFull = 0.6f;
        private const float MostEyes = 0.02f;

        /// <summary>
        /// Parses a comma-separated list with the invariant culture, so the decimal mark is a dot:
        /// "5, x, -3, 47.5" gives 5, 0, 47.5, because unparsable entries are skipped and negatives
        /// are raised to zero.
        /// </summary>
        internal static void SetList(string list)
        {
            var parts = new List<float>();
            foreach (string raw in (list ?? "").Split(','))
            {
                float f;
                if (float.TryParse(raw.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out f)) parts.Add(Mathf.Max(0f, f));
            }
            // A null, empty or wholly unparsable list keeps the previous levels.
            if (parts.Count > 0) ByLevel = parts.ToArray();
            // Version rises even when the list was kept.
            Version++;
        }

        /// <summary>
        /// Returns the glow as a fraction where 1 is the original brightness. With the default
        /// list, level 3 gives 47.5 / 100 = 0.475, level 9 is clamped to index 7 and gives 1.3, and
        /// an override of 50 gives 0.5 at any level.
        /// </summary>
        internal static float Share(int level)
        {
            if (Override >= 0f) return Override / 100f;
            // SetList never stores an empty array, so one can only come from direct assignment; it
            // means original brightness.
            if (ByLevel.Length == 0) return 1f;
            return ByLevel[Mathf.Clamp(level, 0, ByLevel.Length - 1)] / 100f;
        }

        // The untouched material behind a worn copy.
        internal static Material Original(Material m)
        {
            Material o;
            // Anything that is not a known copy, null included, is returned as it is.
            return m != null && OriginalOf.TryGetValue(m, out o) ? o : m;
        }

        /// <summary>
        /// Destroys every copy made from m and drops entries whose copy is already destroyed, so a
        /// later Apply builds fresh copies; renderers wearing a destroyed copy are not changed
        /// here.
        /// </summary>
        internal static void Release(Material m)
        {
            if (m == null) return;
            var drop = new List<string>();
            // Keys are gathered first because a Dictionary cannot be changed while it is being
            // enumerated.
            foreach (var kv in Copies)
                if (kv.Value == null
                    || (OriginalOf.TryGetValue(kv.Value, out var o) && o == m))
                    drop.Add(kv.Key);
            foreach (string k in drop)
            {
                Material copy = Copies[k];
                Copies.Remove(k);
                if (copy != null)
                {
                    OriginalOf.Remove(copy);
                    UnityEngine.Object.Destroy(copy);
                }
            }
        }

        /// <summary>
        /// Destroys the textures made from t at every share and forgets its read pixels, size and
        /// no-eyes mark, so t is examined again on its next use.
        /// </summary>
        internal static void Release(Texture t)
        {
            if (t == null) return;
            // The trailing colon keeps ID 12 from matching the keys of ID 123.
            string mine = t.GetInstanceID() + ":";
            var drop = new List<string>();
            foreach (string k in Made.Keys) if (k.StartsWith(mine)) drop.Add(k);
            foreach (string k in drop)
            {
                if (Made[k] != null) UnityEngine.Object.Destroy(Made[k]);
                Made.Remove(k);
            }
            Read.Remove(t);
            ReadSize.Remove(t);
            NoEyes.Remove(t);
        }

        // Only the Raven's own parts: particles, effects, outfit pieces and
        // carried items keep their materials.  At full share the originals
        // come back.
        internal static void Apply(GameObject go, int level)
        {
            if (go == null) return;
            float share = Share(level);
            // A share within 0.001 of 1, such as level 6's 100 in the default list, puts the
            // originals back instead of making copies.
            bool restore = Mathf.Abs(share - 1f) < 0.001f;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                // A renderer under any of these components is skipped, however deep it sits.
                if (r.GetComponentInParent<FxOn>() != null) continue;
                if (r.GetComponentInParent<Outfits.Piece>() != null) continue;
                if (r.GetComponentInParent<RavenFetch.Carried>() != null) continue;
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    Material original;
                    // Going back through OriginalOf means a renderer already wearing a copy for
                    // another share gets a copy of the original, so shares never compound.
                    if (!OriginalOf.TryGetValue(m, out original)) original = m;
                    Material want = restore ? original : CopyFor(original, share);
                    // Only changed slots lead to the assignment below, and sharedMaterials is read
                    // and set as a whole array once per renderer.
                    if (want != m)
                    {
                        mats[i] = want;
                        changed = true;
                    }
                }
                if (changed) r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Returns m itself whenever no eye copy can be made: no shader, no emission colour
        /// property, no emission texture, or no eyes found in that texture.
        /// </summary>
        private static Material CopyFor(Material m, float share)
        {
            if (m.shader == null) return m;
            string[] props = EmissionProps(m.shader);
            if (props.Length == 0) return m;
            // The first emission picture the material has, and the property
            // that holds it.
            string texProp = null;
            Texture src = null;
            // The first texture property, in shader order, that holds a texture wins; the copy
            // changes only that one property.
            foreach (string name in Textures(m.shader))
            {
                src = m.GetTexture(name);
                if (src != null) { texProp = name; break; }
            }
            if (src == null)
            {
                Last = "у матеріалі " + m.name + " світіння без картинки — очі не відділити";
                return m;
            }
            // A copy already made for this material and share is reused.
            string key = m.GetInstanceID() + ":" + share.ToString("0.###",
                CultureInfo.InvariantCulture);
            if (Copies.TryGetValue(key, out Material done) && done != null) return done;
            float boost;
            // boost comes back from EyesAt and scales the colours below, so the texture and the
            // colour together give the share.
            Texture2D eyes = EyesAt(src, share, out boost);
            if (eyes == null) return m;
            var copy = new Material(m);
            copy.name = m.name + "_RavenEyes";
            // HideAndDontSave keeps Unity from unloading or saving the copy; Release(Material) is
            // what destroys it.
            copy.hideFlags = HideFlags.HideAndDontSave;
            copy.SetTexture(texProp, eyes);
            // Each emission colour is scaled by boost with its alpha kept; at share 0.475 boost is
            // 1 and the colours stay as they are.
            foreach (string p in props)
            {
                Color c = m.GetColor(p);
                copy.SetColor(p, new Color(c.r * boost, c.g * boost, c.b * boost, c.a));
            }
            Copies[key] = copy;
            OriginalOf[copy] = m;
            return copy;
        }

        // From the picture itself: points above EyeFrom of the brightest point
        // rise towards the share, the rest stays; everything is divided by the
        // boost that goes into the emission colour instead.  Returns null when
        // no eyes stand out.
        private static Texture2D EyesAt(Texture src, float share, out float boost)
        {
            // boost is at least 1 so the texture's bytes never need to rise above 255. For share
            // 1.3, a body point gets 1/1.3 ≈ 0.77 in the texture and 1.3 in the colour, so it ends
            // at its original glow. A full eye point gets 1.3/1.3 = 1 and ends 1.3 times brighter.
            boost = Mathf.Max(1f, share);
            // Checked before the cache, so a texture that was already rejected costs nothing.
            if (NoEyes.Contains(src)) return null;
            string key = src.GetInstanceID() + ":" + share.ToString("0.###",
                CultureInfo.InvariantCulture);
            if (Made.TryGetValue(key, out Texture2D done) && done != null) return done;
            Color32[] px = Pixels(src);
            if (px == null) return null;
            Vector2Int size = ReadSize[src];

            // Despite its name, this holds the highest luminance in the picture, the peak that
            // every threshold below is scaled by.
            float darkest = 0f;
            for (int i = 0; i < px.Length; i++)
            {
                float v0 = Lum(px[i]);
                if (v0 > darkest) darkest = v0;
            }
            // lit counts points brighter than MostEyes; eyish counts points at or above EyeFull of
            // the peak.
            int lit = 0, eyish = 0;
            for (int i = 0; i < px.Length; i++)
            {
                float v = Lum(px[i]);
                if (v > MostEyes) lit++;
                if (v >= darkest * EyeFull) eyish++;
            }
            // Rejected when the peak is under 0.05, when nothing is lit, or when too many points
            // are eye-bright. A 512×512 read has 262144 points, so more than 5242 eyish points
            // means the bright area is too large to be eyes. The texture is then skipped until
            // Release(Texture).
            if (darkest < 0.05f || lit == 0 || eyish > px.Length * MostEyes)
            {
                NoEyes.Add(src);
                Last = "на картинці світіння " + src.name + " очі не виділяються (найяскравіше "
                    + darkest.ToString("0.##", CultureInfo.InvariantCulture) + ", «очей» "
                    + eyish + " з " + lit + " світних точок) — ворон лишається рідним";
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven eye glow: " + Last);
                return null;
            }

            var copy = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                // The result is 0 at or below 45% of the peak, 1 at or above 60%, and linear
                // between. With a peak of 0.8 the edges are 0.36 and 0.48, so a point at 0.42 gets
                // 0.5.
                float into = Mathf.InverseLerp(darkest * EyeFrom,
                    darkest * EyeFull, Lum(px[i]));
                // Continuing that example at share 0.3 (boost 1), the factor is Lerp(1, 0.3, 0.5)
                // = 0.65, so the point keeps 65% of its colour; alpha is never scaled.
                float factor = Mathf.Lerp(1f, share, into) / boost;
                Color32 c = px[i];
                copy[i] = new Color32(B(c.r * factor), B(c.g * factor),
                    B(c.b * factor), c.a);
            }
            // Mip levels are made only when the source has them, and the source's colour space and
            // sampling settings are copied so the new texture samples like the one it replaces.
            bool mips = src.mipmapCount > 1;
            var made = new Texture2D(size.x, size.y, TextureFormat.RGBA32, mips, !Srgb(src));
            made.name = src.name + "_RavenEyes";
            made.hideFlags = HideFlags.HideAndDontSave;
            made.wrapMode = src.wrapMode;
            made.filterMode = src.filterMode;
            made.anisoLevel = src.anisoLevel;
            made.mipMapBias = src.mipMapBias;
            made.SetPixels32(copy);
            // The second argument frees the CPU copy of the pixels after upload, so the made
            // texture cannot be read back.
            made.Apply(mips, true);
            Made[key] = made;
            // A different share for the same source therefore reads the picture through Pixels
            // again.
            Read.Remove(src);   // the read pixels are no longer needed
            Last = "очі знайдено на " + src.name + ": " + eyish + " з " + lit + " світних точок"
                + ", картинка " + size.x + "×" + size.y + " (" + src.graphicsFormat
                + ", " + (Srgb(src) ? "sRGB" : "лінійна")
                + ", рівнів " + src.mipmapCount
                + ", " + src.filterMode + ", гра в " + QualitySettings.activeColorSpace + ")";
            if (Plugin.Instance != null) Plugin.Instance.Log("Raven eye glow: " + Last
                + ", share " + share.ToString("0.###", CultureInfo.InvariantCulture));
            return made;
        }

        // The picture scaled down to at most MaxSide on a side.  Done on the
        // GPU, so the raw file never has to be readable; null on any setback,
        // the glow left alone.
        private static Color32[] Pixels(Texture src)
        {
            Color32[] done;
            // A null cached by an earlier failure is returned as well, though EyesAt already stops
            // at NoEyes.
            if (Read.TryGetValue(src, out done)) return done;
            RenderTexture small = null, old = RenderTexture.active;
            try
            {
                // Only shrinks: 2048×1024 gives scale 0.25 and 512×256, while a 300×200 picture
                // stays at scale 1.
                float scale = Mathf.Min(1f, MaxSide / (float)Mathf.Max(src.width, src.height));
                // Each side is at least 4 points, so a 2×2 picture is read as 4×4.
                int w = Mathf.Max(4, Mathf.RoundToInt(src.width * scale));
                int h = Mathf.Max(4, Mathf.RoundToInt(src.height * scale));
                bool colorSpace = Srgb(src);
                // The temporary target and the readback texture both use the source's colour
                // space, so the values are not converted on the way.
                small = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                    colorSpace ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
                // The blit scales the picture on the GPU, and ReadPixels copies from the active
                // render target; that is why active is switched here and restored in finally.
                Graphics.Blit(src, small);
                RenderTexture.active = small;
                var again = new Texture2D(w, h, TextureFormat.RGBA32, false, !colorSpace);
                again.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                again.Apply();
                done = again.GetPixels32();
                UnityEngine.Object.Destroy(again);
                ReadSize[src] = new Vector2Int(w, h);
            }
            catch (Exception e)
            {
                // Any failure marks the texture in NoEyes and caches null, so it is not read again
                // until Release(Texture).
                done = null;
                NoEyes.Add(src);
                Last = "не вдалося прочитати картинку світіння: " + e.Message;
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven eye glow: " + Last);
            }
            finally
            {
                RenderTexture.active = old;
                if (small != null) RenderTexture.ReleaseTemporary(small);
            }
            Read[src] = done;
            return done;
        }

        /// <summary>
        /// Rounds and clamps into a byte: 300.4 gives 255 and -2 gives 0.
        /// </summary>
        private static byte B(float v)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255);
        }

        // The picture's own colour space — reading without it shifts the
        // colours and nothing finds the eyes.
        private static bool Srgb(Texture t)
        {
            // If the format cannot be checked, the picture is treated as sRGB.
            try { return UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(t.graphicsFormat); }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Relative luminance with the Rec. 709 weights, from 0 for black to 1 for white.
        /// </summary>
        private static float Lum(Color32 c)
        {
            return (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f;
        }

        // The emission colour properties of a shader, found by name.
        private static string[] EmissionProps(Shader sh)
        {
            return Find(sh, Props, ShaderPropertyType.Color);
        }

        private static string[] Textures(Shader sh)
        {
            return Find(sh, TexProps, ShaderPropertyType.Texture);
        }

        /// <summary>
        /// Collects the names of a shader's properties of the given type whose lower-case name
        /// contains emis, so _EmissionColor and _EmissiveMap both match. The result is cached per
        /// shader in the given dictionary, and an empty result is cached as well.
        /// </summary>
        private static string[] Find(Shader sh, Dictionary<Shader, string[]> cache,
            ShaderPropertyType type)
        {
            string[] cached;
            if (cache.TryGetValue(sh, out cached)) return cached;
            var found = new List<string>();
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                if (sh.GetPropertyType(i) != type) continue;
                string name = sh.GetPropertyName(i);
                if (name.ToLowerInvariant().Contains("emis")) found.Add(name);
            }
            cached = found.ToArray();
            cache[sh] = cached;
            return cached;
        }

        // Every raven part, its material, shader, keywords and every property
        // with its value go to the log; the emission ones come back as the answer.
        internal static string Describe()
        {
            // Tries LocalModel(false), then LocalModel(true), then the template's m_visual, and
            // keeps the first one found.
            GameObject visual = Shoulder.LocalModel(false);
            if (visual == null) visual = Shoulder.LocalModel(true);
            Raven raven = Shoulder.Template(false);
            if (visual == null && raven != null) visual = raven.m_visual;
            if (visual == null) return "Не знайшов модель ворона: надягни ворона або підійди до Хугіна.";
            var sb = new StringBuilder("Raven materials (" + visual.name + "):");
            var emission = new List<string>();
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    Shader sh = m.shader;
                    sb.Append("\n  ").Append(r.name).Append(" / ").Append(m.name)
                        .Append(" / shader ").Append(sh != null ? sh.name : "none");
                    sb.Append("\n    keywords: ").Append(string.Join(" ", m.shaderKeywords));
                    if (sh == null) continue;
                    for (int i = 0; i < sh.GetPropertyCount(); i++)
                    {
                        string p = sh.GetPropertyName(i);
                        ShaderPropertyType t = sh.GetPropertyType(i);
                        sb.Append("\n    ").Append(p).Append(" (").Append(t).Append(")");
                        if (t == ShaderPropertyType.Color)
                            sb.Append(" = ").Append(m.GetColor(p));
                        else if (t == ShaderPropertyType.Float || t == ShaderPropertyType.Range)
                            sb.Append(" = ").Append(m.GetFloat(p).ToString(CultureInfo.InvariantCulture));
                        else if (t == ShaderPropertyType.Texture)
                        {
                            Texture tex = m.GetTexture(p);
                            sb.Append(" = ").Append(tex != null
                                ? tex.name + " " + tex.width + "x" + tex.height : "none");
                        }
                    }
                    // Identical lines are kept once, so a material shared by several renderers is
                    // listed once.
                    foreach (string p in EmissionProps(sh))
                    {
                        string line = m.name + ": " + p + " " + m.GetColor(p);
                        if (!emission.Contains(line)) emission.Add(line);
                    }
                }
            }
            // The full dump goes only to the log; the returned text holds just the emission
            // colours, Last and the current levels or override.
            if (Plugin.Instance != null)
                Plugin.Instance.Log(sb.ToString() + "\n  eye glow: " + Last);
            string state = Override >= 0f
                ? "зараз очі всім " + Override.ToString("0.#", CultureInfo.InvariantCulture)
                    + "% (raven eyes off — назад до рівнів)"
                : "зараз за рівнями: " + Levels();
            if (emission.Count == 0) return "Параметра світіння в матеріалі ворона не знайшов. "
                + "Усе про матеріали — у лозі BepInEx (Raven materials).";
            return "Світіння: " + string.Join("; ", emission.ToArray())
                + ". Очі: " + Last + ". " + state
                + ". Подробиці — у лозі BepInEx (Raven materials).";
        }

        /// <summary>
        /// Formats ByLevel to one decimal, with index 0 under its own label and the rest as level
        /// and percent, for example 1: 30%.
        /// </summary>
        internal static string Levels()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < ByLevel.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(i == 0 ? "сплячий " : i + ": ")
                    .Append(ByLevel[i].ToString("0.#", CultureInfo.InvariantCulture))
                    .Append('%');
            }
            return sb.ToString();
        }
    }
}
