using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Icons of the ravens, their gifts and effects: the player's own PNG in config/RavenWatch/icons
    /// first, then the mod's embedded RavenWatch.icons.&lt;name&gt;.png. A gift with no picture
    /// of its own gets a plain round badge in its raven's colour.
    /// </summary>
    internal static class AbilityIcons
    {
        static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        /// <summary>Pictures are read again on the next ask (ones already shown stay).</summary>
        internal static void Reload() { Cache.Clear(); }

        static byte[] Bytes(string name)
        {
            string file = Path.Combine(RavenItem.IconDir, name + ".png");
            if (File.Exists(file)) return File.ReadAllBytes(file);
            using (Stream s = typeof(AbilityIcons).Assembly.GetManifestResourceStream("RavenWatch.icons." + name + ".png"))
            {
                if (s == null) return null;
                var b = new byte[s.Length];
                s.Read(b, 0, b.Length);
                return b;
            }
        }

        static Sprite Make(Texture2D t)
        {
            t.wrapMode = TextureWrapMode.Clamp;
            var s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }

        /// <summary>The picture of that name, or null when there is none.</summary>
        internal static Sprite Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Cache.TryGetValue(name, out Sprite got)) return got;
            got = null;
            try
            {
                byte[] b = Bytes(name);
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (b != null && ImageConversion.LoadImage(t, b)) got = Make(t);
                else Object.Destroy(t);
            }
            catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Icon " + name + ": " + e.Message); }
            Cache[name] = got;
            return got;
        }

        /// <summary>A round badge in the raven's colour (Hugin blue, Munin red), lighter when sitting.</summary>
        static Sprite Badge(bool munin, bool sit)
        {
            string key = "badge:" + munin + sit;
            if (Cache.TryGetValue(key, out Sprite got) && got != null) return got;
            const int n = 64;
            Color ink = munin ? new Color(0.78f, 0.2f, 0.18f) : new Color(0.22f, 0.42f, 0.8f);
            if (sit) ink = Color.Lerp(ink, Color.white, 0.35f);
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = new Vector2(x + 0.5f - n / 2f, y + 0.5f - n / 2f).magnitude;
                    Color c = d < n / 2f - 6f ? ink : Color.Lerp(ink, Color.black, 0.5f);
                    c.a = Mathf.Clamp01(n / 2f - 1f - d);
                    px[y * n + x] = c;
                }
            t.SetPixels(px);
            t.Apply();
            return Cache[key] = Make(t);
        }

        /// <summary>The icon of a gift or raven: its own, its sitting one when asked, else the
        /// raven's, else a badge.</summary>
        internal static Sprite For(string id, bool munin = false, bool sit = false) =>
            (sit ? Get(id + "_sit") : null) ?? Get(id) ?? Get(munin ? "munin" : "hugin") ?? Badge(munin, sit);

        /// <summary>The icon of a status effect a gift puts on you; strong ones are Munin's.</summary>
        internal static Sprite ForEffect(string id, bool strong = false, bool sit = false) => For(id, strong, sit);
    }
}
