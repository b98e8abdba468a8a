/*
 * Recolours the raven's body textures according to looks, which are either built-in text specs or
 * optional per-file specs, and hands out material copies that wear them. Paint turns a look into a
 * Painted set: it reads the raven's own texture once through SourceOf, shades each zone of
 * LookDiag's zone map between a dark and a light colour, and builds an emission texture for eyes
 * and glow. Fit then carries these textures and the look's sheen and spark settings onto the
 * material copies that Dress asks for. Painted sets are shared through Use and Drop reference
 * counts and a cache keyed by raven and look code. Save, Delete and every change to Live bump
 * Version, and ForGuide keys its cached answer on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace WeldaVex
{
    /// Raven looks: colour schemes per body zone, plus glowing eyes, glow, sheen and sparks.
    ///   BepInEx/config/RavenWatch/looks/*.txt  -- one look per file
    /// Built-in looks always exist; file looks are added when tuning is wanted.
    internal static class RavenLooks
    {
        /// Bumped whenever a look file is written or deleted.
        internal static int Version;

        /// <summary>
        /// Parsed once, on the first request, and then reused, so every caller receives this same
        /// list instance.
        /// </summary>
        private static List<Look> _builtin;

        /// <summary>
        /// The creature material found by SparkTemplate, whose noise glow texture sparks borrow; it
        /// stays null until one is found.
        /// </summary>
        private static Material _spark;

        /// The config folder: BepInEx/config/RavenWatch/looks/*.txt.
        internal static string Dir => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "looks");

        /// File looks are only read when tuning is wanted.
        internal static bool FromFiles => Outfits.TuningWanted;

        /// Built into the plugin, so there is always something to choose from.
        internal static List<Look> BuiltinLooks()
        {
            if (_builtin != null)
            {
                return _builtin;
            }
            _builtin = new List<Look>();
            foreach (string text in Builtin)
            {
                // The fallback id comes from the text's own "id:" line. When there are several
                // such lines the last one wins, and when there is none the fallback stays empty.
                string fallback = "";
                string[] array = text.Split('\n');
                for (int i = 0; i < array.Length; i++)
                {
                    if (array[i].StartsWith("id:"))
                    {
                        fallback = array[i].Substring(3).Trim();
                    }
                }
                _builtin.Add(Look.Parse(text, fallback));
            }
            return _builtin;
        }

        /// Every look in the config folder; a file that cannot be read is logged and skipped.
        internal static List<Look> FileLooks()
        {
            List<Look> list = new List<Look>();
            try
            {
                if (!Directory.Exists(Dir))
                {
                    return list;
                }
                // Only .txt files directly in the folder are read. A file's name without its
                // extension is the fallback id, and its last write time becomes SavedAt, which
                // ForGuide uses to pick the newest guide look.
                foreach (string s in Directory.GetFiles(Dir, "*.txt"))
                {
                    try
                    {
                        Look look = Look.Parse(System.IO.File.ReadAllText(s), Path.GetFileNameWithoutExtension(s));
                        look.SavedAt = System.IO.File.GetLastWriteTimeUtc(s);
                        list.Add(look);
                    }
                    catch (System.Exception ex)
                    {
                        // A bad file is logged and skipped so the rest still load. The outer catch
                        // covers listing the folder itself and returns whatever was gathered up to
                        // that point.
                        if (Plugin.Instance != null)
                        {
                            Plugin.Instance.LogError("Raven look " + s + ": " + ex.Message);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.LogError("Raven looks folder: " + ex.Message);
                }
            }
            return list;
        }

        /// Write one to the folder. A look without an id gets one from its name, numbered when the file already exists.
        internal static void Save(Look l)
        {
            // The folder is created first, so the write below does not depend on it already
            // existing.
            Directory.CreateDirectory(Dir);
            // Numbering example: if IdFor gives "frost" and frost.txt exists, frost_2 is tried,
            // then frost_3, until a free name is found. The chosen id is written back onto the
            // look, so later saves of the same look overwrite the same file.
            if (string.IsNullOrEmpty(l.Id))
            {
                string baseId = Perches.IdFor(l.Name);
                string text = baseId;
                int num = 2;
                while (System.IO.File.Exists(Path.Combine(Dir, text + ".txt")))
                {
                    text = baseId + "_" + num;
                    num++;
                }
                l.Id = text;
            }
            System.IO.File.WriteAllText(Path.Combine(Dir, l.Id + ".txt"), l.Code());
            // The Version bump makes ForGuide reread the folder on its next call.
            Version++;
        }

        /// Get rid of a look's file.
        internal static void Delete(Look l)
        {
            string text = Path.Combine(Dir, l.Id + ".txt");
            if (System.IO.File.Exists(text))
            {
                System.IO.File.Delete(text);
            }
            // Version is bumped even when no file existed, so the guide answer is rebuilt either
            // way.
            Version++;
        }

        /// <summary>
        /// The Version at which _guide was last worked out. Version starts at 0, so starting this
        /// at -1 forces the first ForGuide call to compute.
        /// </summary>
        private static int _guideAt = -1;

        /// The look marked for the guide: the newest such file, else the built-in one, else nothing.
        internal static Look ForGuide()
        {
            // Changes made to the folder other than through Save, Delete or Live are only picked
            // up once Version next changes.
            if (_guideAt == Version)
            {
                return _guide;
            }
            _guideAt = Version;
            _guide = null;
            if (FromFiles)
            {
                List<Look> list = FileLooks();
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].For == "guide")
                    {
                        // Among files marked for the guide, the one with the latest write time
                        // wins; when times are equal, the one earlier in the listing stays.
                        if (_guide == null || list[i].SavedAt > _guide.SavedAt)
                        {
                            _guide = list[i];
                        }
                    }
                }
            }
            // Built-in looks are consulted only when no guide file was found or files are not
            // being read, and the first built-in marked for the guide is taken.
            if (_guide == null)
            {
                List<Look> list2 = BuiltinLooks();
                for (int j = 0; j < list2.Count; j++)
                {
                    if (list2[j].For == "guide")
                    {
                        _guide = list2[j];
                        break;
                    }
                }
            }
            return _guide;
        }

        private static Look _guide;

        /// A body material: one using the creature shader.
        internal static bool IsBody(Material m)
        {
            // The test goes by shader name alone, so any material on that shader counts, whatever
            // its textures.
            return m != null && m.shader != null && m.shader.name == "Custom/Creature";
        }

        /// Put a look on: a shared, cached set of paintings out of the look. Null: nothing worth doing.
        internal static Painted Use(Look look, bool munin)
        {
            if (look == null)
            {
                return null;
            }
            // The key is a prefix for munin or not, plus the look's code. Two looks with identical
            // code therefore share one painted set, while the same look painted for each raven
            // gets two separate sets.
            string text = (munin ? "m|" : "h|") + look.Code(false);
            if (!Cache.TryGetValue(text, out Painted painted))
            {
                // Idle sets are evicted before the new one is added, so the new set is never among
                // those freed.
                Evict();
                painted = new Painted();
                if (!Paint(painted, look, munin))
                {
                    // A failed painting frees whatever textures it made and caches nothing, so the
                    // next Use tries again; Problem holds the reason.
                    painted.Free();
                    return null;
                }
                Cache[text] = painted;
            }
            // Each successful Use counts one user, and callers pair it with one Drop. Only sets at
            // zero users can be evicted.
            painted.Users++;
            return painted;
        }

        /// Give a set of copies back.
        internal static void Drop(Painted p)
        {
            // Null and already idle sets are ignored so the count never goes below zero; the set
            // itself stays cached.
            if (p != null && p.Users > 0)
            {
                p.Users--;
            }
        }

        /// Unused sets stay cached, but once there are IdleKept of them they are all freed.
        private static void Evict()
        {
            List<string> list = new List<string>();
            foreach (KeyValuePair<string, Painted> item in Cache)
            {
                if (item.Value.Users <= 0)
                {
                    list.Add(item.Key);
                }
            }
            // Example with IdleKept at 4: three idle sets are left alone, but when a fourth turns
            // idle the next Evict frees all four at once.
            if (list.Count < IdleKept)
            {
                return;
            }
            foreach (string item2 in list)
            {
                // Free destroys the copies and textures. Only sets with no counted users reach
                // this point.
                Cache[item2].Free();
                Cache.Remove(item2);
            }
        }

        /// <summary>
        /// Backing field of Live; assignments go through the Live setter, which bumps Version.
        /// </summary>
        private static Look _live;

        /// The look open in the rune panel's editor, worn as it is being changed; null when none.
        internal static Look Live { get { return _live; } set { _live = value; Version++; } }

        /// <summary>
        /// A null or empty id never has a file; otherwise the result is just whether &lt;id&gt;.txt
        /// exists in Dir.
        /// </summary>
        internal static bool HasFile(string id) { return !string.IsNullOrEmpty(id) && System.IO.File.Exists(Path.Combine(Dir, id + ".txt")); }
        internal static bool IsBuiltin(string id) { return BuiltinLooks().Exists(l => l.Id == id); }

        /// Every look -- files first, then the built-in ones -- each id only once.
        internal static List<Look> AllLooks()
        {
            List<Look> list = new List<Look>();
            HashSet<string> done = new HashSet<string>();
            // The look being edited, when there is one, stands in for its saved self.
            if (_live != null && done.Add(_live.Id)) list.Add(_live);
            // A file look that shares the live look's id is skipped, and so is any built-in whose
            // id a file already supplied.
            if (FromFiles)
            {
                foreach (Look l in FileLooks())
                {
                    if (done.Add(l.Id))
                    {
                        list.Add(l);
                    }
                }
            }
            foreach (Look l in BuiltinLooks())
            {
                if (done.Add(l.Id))
                {
                    list.Add(l);
                }
            }
            return list;
        }

        /// The body materials swapped for painted copies, everything else kept as it is.
        internal static Material[] Dress(Painted p, Material[] originals)
        {
            // The returned array is new and has the same length. Its non-body entries are the very
            // same material objects as in originals.
            Material[] array = new Material[originals.Length];
            for (int i = 0; i < originals.Length; i++)
            {
                array[i] = (IsBody(originals[i]) ? MatOf(p, originals[i]) : originals[i]);
            }
            return array;
        }

        private static Material MatOf(Painted p, Material orig)
        {
            // Copies are kept per original material within the set, so every renderer that shares
            // an original also shares one copy. A destroyed copy compares equal to null and is
            // made again.
            if (p.Mats.TryGetValue(orig, out Material value) && value != null)
            {
                return value;
            }
            value = new Material(orig);
            value.name = orig.name + " (look)";
            // HideAndDontSave keeps the copy out of the hierarchy and out of scene saving;
            // Painted.Free destroys it.
            value.hideFlags = HideFlags.HideAndDontSave;
            p.Mats[orig] = value;
            Fit(value, orig, p);
            return value;
        }

        /// Carry the painted pictures and the look's settings into a copy; whatever the look leaves off comes from the original.
        private static void Fit(Material material, Material m, Painted p)
        {
            Look look = p.Look;
            if (look == null)
            {
                return;
            }
            // When a painted texture exists its colours are already final, so the tint is set to
            // white to leave them unchanged. Otherwise both texture and tint stay the original's.
            material.mainTexture = p.Main != null ? p.Main : m.mainTexture;
            if (material.HasProperty("_Color"))
            {
                material.color = (p.Main != null ? Color.white : m.color);
            }
            if (material.HasProperty("_EmissionMap"))
            {
                if (p.Emi != null)
                {
                    material.SetTexture("_EmissionMap", p.Emi);
                    // The emission texture stores eyes and glow scaled relative to the stronger of
                    // the two, and this multiplier restores that strongest power. Example: eye
                    // power 4 and glow power 2 give 4 here; eyes are painted at weight 1 and glow
                    // at 0.5, so glow ends at 2.
                    float num = Mathf.Max((look.EyesOn ? look.EyePower : 0f), (look.GlowOn ? look.GlowPower : 0f));
                    material.SetColor("_EmissionColor", Color.white * num);
                }
                else
                {
                    // Without painted emission, the original's map and colour are put back. This
                    // matters when Paint refits a copy that earlier had emission.
                    material.SetTexture("_EmissionMap", m.GetTexture("_EmissionMap"));
                    material.SetColor("_EmissionColor", m.GetColor("_EmissionColor"));
                }
            }
            if (material.HasProperty("_MetalColor"))
            {
                // Each of these four values comes from the look only while sheen is on, and from
                // the original otherwise.
                material.SetColor("_MetalColor", look.SheenOn ? look.Sheen : m.GetColor("_MetalColor"));
                material.SetFloat("_Metallic", look.SheenOn ? look.Metal : m.GetFloat("_Metallic"));
                material.SetFloat("_MetalGloss", look.SheenOn ? look.MetalGloss : m.GetFloat("_MetalGloss"));
                material.SetFloat("_Glossiness", look.SheenOn ? look.Gloss : m.GetFloat("_Glossiness"));
            }
            if (material.HasProperty("_NoiseGlowEnabled"))
            {
                /// Sparks: the noise glow of a creature material that has one, switched and coloured.
                Material sparkTemplate = SparkTemplate();
                // Sparks need both the look's switch and a found template, because the noise
                // texture is taken from the template.
                bool flag = look.SparksOn && sparkTemplate != null;
                material.SetFloat("_NoiseGlowEnabled", flag ? 1f : m.GetFloat("_NoiseGlowEnabled"));
                if (flag)
                {
                    foreach (string largeKeywords in SparkKeywords)
                    {
                        material.EnableKeyword(largeKeywords);
                    }
                    material.SetTexture("_NoiseGlowTex", sparkTemplate.GetTexture("_NoiseGlowTex"));
                    material.SetColor("_NoiseGlowColor", look.Sparks * look.SparkPower);
                    material.SetFloat("_NoiseGlowSize", look.SparkSize);
                    material.SetFloat("_NoiseGlowEdge", look.SparkEdge);
                }
                else
                {
                    // With sparks off, keywords that the original has off are switched off again,
                    // which undoes an earlier refit that enabled them. Keywords the original has
                    // on stay on.
                    foreach (string largeKeywords2 in SparkKeywords)
                    {
                        if (!m.IsKeywordEnabled(largeKeywords2))
                        {
                            material.DisableKeyword(largeKeywords2);
                        }
                    }
                    material.SetTexture("_NoiseGlowTex", m.GetTexture("_NoiseGlowTex"));
                    material.SetColor("_NoiseGlowColor", m.GetColor("_NoiseGlowColor"));
                }
            }
        }

        /// Paint a look's pictures: each zone's colours between its dark and light shade by brightness,
        /// the emission from eyes and glow. False (with Problem set) when the raven's pictures cannot be read.
        internal static bool Paint(Painted p, Look l, bool munin)
        {
            // A null source means SourceOf has already set Problem.
            Source source = SourceOf(munin);
            if (source == null)
            {
                return false;
            }
            // The zone map holds one byte per pixel, in the same order as the source pixels, so
            // its size must match the raven picture.
            byte[] zones = LookDiag.Zones(munin, out int w, out int h, out string problem);
            if (zones == null)
            {
                Problem = problem;
                return false;
            }
            if (w != source.W || h != source.H)
            {
                Problem = Lang.T("карта зон і картинка різного розміру");
                return false;
            }
            // Reused textures of the wrong size are destroyed here and made again below.
            if (p.Main != null && (p.Main.width != w || p.Main.height != h))
            {
                UnityEngine.Object.Destroy(p.Main);
                p.Main = null;
            }
            if (p.Emi != null && (p.Emi.width != w || p.Emi.height != h))
            {
                UnityEngine.Object.Destroy(p.Emi);
                p.Emi = null;
            }
            p.Munin = munin;
            p.Look = l.Copy();
            bool anyZone = false;
            // Entry 0 is not consulted, because zone 0 pixels are treated as zone 1. The main
            // picture is painted only when some zone from 1 upward is switched on.
            for (int i = 1; i < l.Zones.Length; i++)
            {
                anyZone |= l.Zones[i].On;
            }
            if (anyZone)
            {
                if (p.Main == null)
                {
                    p.Main = NewPic(w, h);
                }
                Color32[] pixels = new Color32[w * h];
                for (int i = 0; i < pixels.Length; i++)
                {
                    int zone = zones[i] != 0 ? zones[i] : 1;
                    Look.Part part = l.Zones[zone];
                    Color32 c = source.Main[i];
                    if (!part.On)
                    {
                        pixels[i] = c;
                    }
                    else
                    {
                        // Worked example: zone Lo 0.2, Hi 0.6 and pixel luminance 0.5 give t =
                        // 0.75. A Relief of 0.8 turns that into 0.7, so the tone lies 70% of the
                        // way from Dark to Light. Mix then blends this tone over the original
                        // colour. The 0.02 floor on span avoids dividing by a near-zero range.
                        float lum = Lum(c);
                        float span = Mathf.Max(0.02f, source.Hi[zone] - source.Lo[zone]);
                        float t = Mathf.Clamp01((lum - source.Lo[zone]) / span);
                        t = Mathf.Lerp(0.5f, t, part.Relief);
                        Color tone = Color.Lerp(part.Dark, part.Light, t);
                        Color mixed = Color.Lerp(c, tone, part.Mix);
                        // Alpha is taken from the original pixel, so transparent cut-outs survive
                        // the recolouring.
                        pixels[i] = new Color32(B(mixed.r * 255f), B(mixed.g * 255f), B(mixed.b * 255f), c.a);
                    }
                }
                p.Main.SetPixels32(pixels);
                // Apply(true) rebuilds the mipmaps the texture was created with.
                p.Main.Apply(true);
            }
            else if (p.Main != null)
            {
                // When no zone is on, the painted main texture is dropped so Fit falls back to the
                // original's.
                UnityEngine.Object.Destroy(p.Main);
                p.Main = null;
            }
            if (l.EyesOn || l.GlowOn)
            {
                if (p.Emi == null)
                {
                    p.Emi = NewPic(w, h);
                }
                // The 0.001 floor keeps both weights finite when both powers are zero.
                float top = Mathf.Max(0.001f, Mathf.Max(l.EyesOn ? l.EyePower : 0f, l.GlowOn ? l.GlowPower : 0f));
                float eyeWeight = l.EyesOn ? l.EyePower / top : 0f;
                float glowWeight = l.GlowOn ? l.GlowPower / top : 0f;
                Color32[] glow = new Color32[w * h];
                for (int i = 0; i < glow.Length; i++)
                {
                    Color c;
                    // Zone 4 pixels take the eye colour, brightened by the original emission: that
                    // pixel's luminance over EmiMax, times 1.4, clamped to 1. Example: EmiMax 0.5
                    // and luminance 0.3 give 0.84, and where the original emission is black the
                    // eye stays dark.
                    if (zones[i] == 4)
                    {
                        c = l.EyesOn ? l.Eyes * eyeWeight * Mathf.Clamp01(Lum(source.Emi[i]) / Mathf.Max(0.01f, source.EmiMax) * 1.4f) : Color.black;
                    }
                    else
                    {
                        int zone = zones[i] != 0 ? zones[i] : 1;
                        // Other pixels glow in step with their brightness within their zone's
                        // range, from 35% at the darkest to 100% at the brightest.
                        float t = Mathf.Clamp01((Lum(source.Main[i]) - source.Lo[zone]) / Mathf.Max(0.02f, source.Hi[zone] - source.Lo[zone]));
                        c = l.GlowOn ? l.Glow * glowWeight * (0.35f + 0.65f * t) : Color.black;
                    }
                    glow[i] = new Color32(B(c.r * 255f), B(c.g * 255f), B(c.b * 255f), 255);
                }
                p.Emi.SetPixels32(glow);
                p.Emi.Apply(true);
            }
            else if (p.Emi != null)
            {
                UnityEngine.Object.Destroy(p.Emi);
                p.Emi = null;
            }
            // Material copies made earlier for this set are refitted, so repainting a set updates
            // the renderers already wearing it.
            foreach (KeyValuePair<Material, Material> pair in p.Mats)
            {
                Fit(pair.Value, pair.Key, p);
            }
            Problem = "";
            return true;
        }

        /// The raven's own body picture and emission, read once per raven, with each zone's brightness range (5th to 95th percentile).
        private static Source SourceOf(bool munin)
        {
            // Only successful reads are cached; a failure stores nothing, so the next call reads
            // again.
            if (Sources.TryGetValue(munin, out Source source))
            {
                return source;
            }
            Raven raven = Shoulder.Template(munin);
            Material body = null;
            if (raven != null && raven.m_visual != null)
            {
                // When several body materials are found, the last one met is used.
                foreach (Renderer renderer in raven.m_visual.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (IsBody(material))
                        {
                            body = material;
                        }
                    }
                }
            }
            if (body == null || body.mainTexture == null)
            {
                Problem = Lang.T("не знайшов матеріал ворона");
                return null;
            }
            // The textures from LookDiag.Read are destroyed in the finally block; only their pixel
            // arrays are kept in Source.
            Texture2D main = LookDiag.Read(body.mainTexture, 1024);
            if (main == null)
            {
                Problem = Lang.T("картинку ворона не прочитано");
                return null;
            }
            // Without an emission map, Emi stays all black (default Color32) and EmiMax stays 0.
            Texture2D emission = LookDiag.Read(body.HasProperty("_EmissionMap") ? body.GetTexture("_EmissionMap") : null, 1024);
            try
            {
                source = new Source
                {
                    W = main.width,
                    H = main.height,
                    Main = main.GetPixels32()
                };
                source.Emi = new Color32[source.Main.Length];
                if (emission != null)
                {
                    Color32[] emiPixels = emission.GetPixels32();
                    for (int y = 0; y < source.H; y++)
                    {
                        for (int x = 0; x < source.W; x++)
                        {
                            // Nearest-sample resampling of the emission onto the main picture's
                            // size, using integer division. Example: with emission 512 wide and
                            // main 1024 wide, x 1023 reads column 1023*512/1024 = 511.
                            Color32 c = emiPixels[y * emission.height / source.H * emission.width + x * emission.width / source.W];
                            source.Emi[y * source.W + x] = c;
                            source.EmiMax = Mathf.Max(source.EmiMax, Lum(c));
                        }
                    }
                }
                // If the zone map is missing or a different size, no histogram gets entries, and
                // every zone's range becomes 0 to 1.
                byte[] zones = LookDiag.Zones(munin, out int zw, out int zh, out string problem);
                int count = LookDiag.ZoneNames.Length;
                source.Lo = new float[count];
                source.Hi = new float[count];
                int[][] histograms = new int[count][];
                for (int i = 0; i < count; i++)
                {
                    histograms[i] = new int[256];
                }
                if (zones != null && zones.Length == source.Main.Length)
                {
                    for (int i = 0; i < source.Main.Length; i++)
                    {
                        // Pixels with alpha below 128 are left out so transparent areas do not
                        // skew the ranges.
                        if (source.Main[i].a >= 128)
                        {
                            int zone = zones[i] != 0 ? zones[i] : 1;
                            histograms[zone][Mathf.Clamp((int)(Lum(source.Main[i]) * 255f), 0, 255)]++;
                        }
                    }
                }
                for (int i = 0; i < count; i++)
                {
                    int total = 0;
                    foreach (int n in histograms[i])
                    {
                        total += n;
                    }
                    if (total == 0)
                    {
                        source.Lo[i] = 0f;
                        source.Hi[i] = 1f;
                    }
                    else
                    {
                        int sum = 0;
                        int lo = -1;
                        int hi = 255;
                        // Example with 200 counted pixels: lo is the first bin where the running
                        // sum reaches 10, and hi is the first bin where it reaches 190. Each bin
                        // is one 1/255 step of luminance.
                        for (int b = 0; b < 256; b++)
                        {
                            sum += histograms[i][b];
                            if (lo < 0 && sum >= total * 0.05f)
                            {
                                lo = b;
                            }
                            if (sum >= total * 0.95f)
                            {
                                hi = b;
                                break;
                            }
                        }
                        source.Lo[i] = lo / 255f;
                        // Hi is kept at least one bin above Lo, so a zone's range is never zero
                        // wide.
                        source.Hi[i] = Mathf.Max(lo + 1, hi) / 255f;
                    }
                }
                Sources[munin] = source;
                return source;
            }
            finally
            {
                UnityEngine.Object.Destroy(main);
                if (emission != null)
                {
                    UnityEngine.Object.Destroy(emission);
                }
            }
        }

        /// A creature material with noise glow switched on, looked for at most every 30 seconds until found;
        /// its noise keywords are what sparks switch on.
        internal static Material SparkTemplate()
        {
            // Because _sparkLookedAt starts at -100, the first call scans at once. Once a material
            // is found, it is returned without any further scanning.
            if (_spark != null || Time.unscaledTime - _sparkLookedAt < 30f)
            {
                return _spark;
            }
            _sparkLookedAt = Time.unscaledTime;
            // The keyword list is rebuilt from scratch on each scan.
            SparkKeywords.Clear();
            foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
            {
                // A template must use the creature shader, have a noise glow texture, and have
                // noise glow switched on (0.5 or more).
                if (material != null && material.shader != null && material.shader.name == "Custom/Creature" && material.HasProperty("_NoiseGlowTex") && material.GetTexture("_NoiseGlowTex") != null && !(material.GetFloat("_NoiseGlowEnabled") < 0.5f))
                {
                    _spark = material;
                    break;
                }
            }
            if (_spark != null)
            {
                foreach (string keyword in _spark.shaderKeywords)
                {
                    if (keyword.ToUpperInvariant().Contains("NOISE"))
                    {
                        SparkKeywords.Add(keyword);
                    }
                }
            }
            // When no keyword is found, one default keyword is used so that sparks still have
            // something to switch on.
            if (SparkKeywords.Count == 0)
            {
                SparkKeywords.Add("_NOISEGLOWENABLED_ON");
            }
            if (Plugin.Instance != null && _spark != null)
            {
                Plugin.Instance.Log("Raven looks: sparks from " + _spark.name + " (" + _spark.GetTexture("_NoiseGlowTex").name + "), keywords " + string.Join(" ", _spark.shaderKeywords));
            }
            return _spark;
        }

        internal static Texture2D NewPic(int w, int h)
        {
            // The texture is RGBA32 with mipmaps and linear set to false, so it holds sRGB colour.
            // Clamp wrapping stops bilinear sampling at one edge from taking colour from the
            // opposite edge.
            Texture2D pic = new Texture2D(w, h, TextureFormat.RGBA32, true, false);
            pic.hideFlags = HideFlags.HideAndDontSave;
            pic.filterMode = FilterMode.Bilinear;
            pic.wrapMode = TextureWrapMode.Clamp;
            return pic;
        }

        /// The zone map as a picture, each zone in its own colour, with the raven's own transparency.
        internal static Texture2D ZonePic(bool munin)
        {
            // Results are cached per raven, and a destroyed picture compares equal to null and is
            // rebuilt.
            if (ZonePics.TryGetValue(munin, out Texture2D pic) && pic != null)
            {
                return pic;
            }
            byte[] zones = LookDiag.Zones(munin, out int w, out int h, out string problem);
            if (zones == null)
            {
                return null;
            }
            Source source = SourceOf(munin);
            // The source is used only for alpha, and only when it has the same size; otherwise
            // every pixel is opaque.
            if (source != null && (source.W != w || source.H != h))
            {
                source = null;
            }
            pic = NewPic(w, h);
            // Point filtering keeps hard borders between the zone colours.
            pic.filterMode = FilterMode.Point;
            Color32[] pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++)
            {
                int zone = zones[i] != 0 ? zones[i] : 1;
                Color32 c = LookDiag.ZoneColor(zone);
                c.a = source != null ? source.Main[i].a : (byte)255;
                pixels[i] = c;
            }
            pic.SetPixels32(pixels);
            pic.Apply(true);
            ZonePics[munin] = pic;
            return pic;
        }

        private static float Lum(Color32 c)
        {
            // Uses Rec. 709 luma weights and gives a result from 0 to 1: pure green at 255 gives
            // 0.7152, and white gives 1.
            return (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f;
        }

        private static byte B(float v)
        {
            // Rounds first and then clamps: 300.4 gives 255, and -2 gives 0.
            return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255);
        }

        /// <summary>
        /// Each string is a look spec for Look.Parse. The first is marked "for: guide", which
        /// ForGuide falls back to, and the ids also decide which file looks override these in
        /// AllLooks.
        /// </summary>
        private static readonly string[] Builtin = new string[]
        {
            "id: provodnyk\nname: Провідник\nfor: guide\nzone body 140204 9E1620 100 80\nzone head 140204 A8182A 100 80\nzone beak 1E140C 7A5A34 100 70\nzone eyes 3A1A08 FFC060 100 60\nzone wings 120204 9A1420 100 80\nzone tips 080102 5E0A12 100 80\nzone tail 0A0102 6A0C16 100 80\nzone legs 141010 4A3A34 100 70\neyes FFB040 4\nsheen FF6A50 0.55 0.7 0.25\nthing head 0 -0.068 0.012 125 5 5 0.348 0.327 0.362 - - - GemstoneRed\n",
            "id: v_siaivo\nname: Північне сяйво\nfor: bind\ndesc: пір'я переливається зеленим і фіолетовим, як небо над Далекою північчю\nzone body 061A16 30D0A0 100 80\nzone head 0A1420 40A0E0 100 80\nzone beak 101418 405060 100 70\nzone eyes 000A20 A0FFE0 100 60\nzone wings 080A1A 8060E0 100 80\nzone tips 040A10 30E0C0 100 80\nzone tail 060418 6040C0 100 80\nzone legs 101418 304048 100 70\neyes A0FFE0 5\nsparks 60FFD0 2.5 3 0.2\n",
            "id: v_albinos\nname: Білий ворон\nfor: bind\ndesc: рідкісний білий ворон із червоними очима\nzone body 9A9A96 F4F4F0 100 80\nzone head A0A09C F8F8F4 100 80\nzone beak 806A5A E0C0A0 100 70\nzone eyes 300000 FF3030 100 60\nzone wings 909090 F0F0EC 100 80\nzone tips 8A8A86 E8E8E4 100 80\nzone tail 8A8A86 ECECE8 100 80\nzone legs 806A5A D0B090 100 70\neyes FF3030 4\n",
            "id: v_odin\nname: Ворон Одіна\nfor: bind\ndesc: чорне пір'я з золотими краями, очі як два сонця\nzone body 020202 1A1A1A 100 80\nzone head 020202 202020 100 80\nzone beak 2A1A04 C09030 100 70\nzone eyes 2A1A00 FFE060 100 60\nzone wings 020202 181818 100 80\nzone tips 2A1A04 E0B040 100 80\nzone tail 020202 141414 100 80\nzone legs 1A1004 8A6A20 100 70\neyes FFE060 6\nsheen FFD060 0.8 0.8 0.5\n",
            "id: f_inii\nname: Іній\nfor: rune\ndesc: пір'я вкрите інеєм, очі крижано-сині\nzone body 1A2230 9FB8D0 100 80\nzone head 1A2230 B8CCE0 100 80\nzone beak 2A2A30 8A8A96 100 70\nzone eyes 0A1830 80C8FF 100 60\nzone wings 141C28 A8C4DC 100 80\nzone tips 0A0E18 E8F2FF 100 80\nzone tail 0A0E18 7A90A8 100 80\nzone legs 202428 6A7078 100 70\neyes 60B8FF 4\nsheen C0E0FF 0.5 0.7 0.3\n",
            "id: f_popil\nname: Попіл\nfor: rune\ndesc: сіре, як згасле вогнище, з жаринами в очах\nzone body 2A2A2A 9A9A96 100 80\nzone head 333333 B0B0AC 100 80\nzone beak 1A1A1A 5A5A5A 100 70\nzone eyes 1A0A00 FF7A20 100 60\nzone wings 202020 8A8A86 100 80\nzone tips 101010 505050 100 80\nzone tail 151515 6A6A66 100 80\nzone legs 202020 4A4A4A 100 70\neyes FF7A20 3\n",
            "id: f_zoloto\nname: Золото Одіна\nfor: rune\ndesc: золоте пір'я з полиском, очі світлі, як мед\nzone body 2A1A04 D8A840 100 80\nzone head 2A1A04 E8C060 100 80\nzone beak 3A2A10 C09040 100 70\nzone eyes 2A1A00 FFF0A0 100 60\nzone wings 241604 C89830 100 80\nzone tips 140C02 806010 100 80\nzone tail 1A1004 A07820 100 80\nzone legs 3A2A10 8A6A30 100 70\neyes FFE080 4\nsheen FFD060 0.7 0.75 0.4\n",
            "id: f_krov\nname: Кров\nfor: rune\ndesc: темно-червоне пір'я й червоні очі\nzone body 140202 7A0A0E 100 80\nzone head 1A0204 8A1014 100 80\nzone beak 100808 4A2020 100 70\nzone eyes 200000 FF2020 100 60\nzone wings 100102 6A080C 100 80\nzone tips 080000 3A0406 100 80\nzone tail 0A0001 4A0608 100 80\nzone legs 140808 3A1A1A 100 70\neyes FF2020 5\nsheen 8A1010 0.4 0.6 0.3\n",
            "id: f_moh\nname: Мох\nfor: rune\ndesc: зелено-буре пір'я, як мох на старому дубі\nzone body 141A0A 5A7A30 100 80\nzone head 182010 6A8A3A 100 80\nzone beak 2A2010 7A6A40 100 70\nzone eyes 102000 A0FF60 100 60\nzone wings 101808 4A6A28 100 80\nzone tips 080C04 2A3A14 100 80\nzone tail 0A1006 3A5A20 100 80\nzone legs 1A1A10 4A4A30 100 70\neyes A0FF60 3\n",
            "id: f_nich\nname: Ніч\nfor: rune\ndesc: пір'я синє, як нічне небо, з фіолетовим полиском\nzone body 06060E 2A2A5A 100 80\nzone head 08081A 3A3A7A 100 80\nzone beak 0A0A14 2A2A40 100 70\nzone eyes 0A0020 C080FF 100 60\nzone wings 04040C 24245A 100 80\nzone tips 020208 14143A 100 80\nzone tail 040410 1A1A4A 100 80\nzone legs 0A0A14 202034 100 70\neyes B070FF 4\nsheen 7060FF 0.5 0.7 0.3\n",
            "id: f_burya\nname: Буря\nfor: rune\ndesc: пір'я кольору грозової хмари, в очах блискавка\nzone body 1A2026 6A7A8A 100 80\nzone head 1E242A 7A8A9A 100 80\nzone beak 1A1A20 4A5060 100 70\nzone eyes 001830 60D0FF 100 60\nzone wings 161C22 5A6A7A 100 80\nzone tips 0A1014 30404A 100 80\nzone tail 101418 405060 100 80\nzone legs 1A1E22 3A4048 100 70\neyes 70D8FF 5\nsparks 80C8FF 2 3 0.2\n",
            "id: f_sontse\nname: Сонце\nfor: rune\ndesc: пір'я теплого бурштину, очі як полудень\nzone body 2A1006 D06A20 100 80\nzone head 301408 E08030 100 80\nzone beak 3A2A10 C0A060 100 70\nzone eyes 301000 FFE060 100 60\nzone wings 280E04 C05A18 100 80\nzone tips 1A0802 803A10 100 80\nzone tail 200A04 A04A14 100 80\nzone legs 3A2010 806040 100 70\neyes FFD040 4\n"
        };

        /// The raven's own pictures, read once per raven.
        private static readonly Dictionary<bool, Source> Sources = new Dictionary<bool, Source>();

        /// Painted sets, keyed by raven and look code.
        private static readonly Dictionary<string, Painted> Cache = new Dictionary<string, Painted>();

        /// Why the last painting failed; empty when it worked.
        internal static string Problem = "";

        /// How many idle painted sets may pile up before they are freed.
        internal static int IdleKept = 4;

        /// <summary>
        /// Unscaled time of the last spark scan; SparkTemplate scans again only after 30 seconds
        /// have passed since this.
        /// </summary>
        private static float _sparkLookedAt = -100f;

        /// The keywords sparks switch on.
        private static readonly List<string> SparkKeywords = new List<string>();

        /// <summary>
        /// ZonePic's results per raven; an entry is rebuilt only once its texture has been
        /// destroyed.
        /// </summary>
        private static readonly Dictionary<bool, Texture2D> ZonePics = new Dictionary<bool, Texture2D>();

        /// A painted look: its pictures and the material copies carrying them, shared by its users.
        internal class Painted
        {
            /// <summary>
            /// The painted main picture, or null when no zone is on, in which case copies keep the
            /// original's.
            /// </summary>
            public Texture2D Main;

            /// <summary>
            /// The painted emission picture, or null when neither eyes nor glow is on.
            /// </summary>
            public Texture2D Emi;

            public bool Munin;

            /// <summary>
            /// The look as it was painted; Fit reads its settings from here rather than from the
            /// caller's look.
            /// </summary>
            public Look Look;

            /// <summary>
            /// Counted up by Use and down by Drop; Evict frees sets that are at zero or below.
            /// </summary>
            public int Users;

            /// <summary>
            /// Releases everything the set owns. Each material copy and the emission texture go
            /// through EyeGlow.Release before being destroyed, while Users and Look are left as
            /// they were.
            /// </summary>
            internal void Free()
            {
                foreach (Material material in Mats.Values)
                {
                    if (material != null)
                    {
                        EyeGlow.Release(material);
                        UnityEngine.Object.Destroy(material);
                    }
                }
                Mats.Clear();
                if (Main != null)
                {
                    UnityEngine.Object.Destroy(Main);
                }
                if (Emi != null)
                {
                    EyeGlow.Release((Texture)Emi);
                    UnityEngine.Object.Destroy(Emi);
                }
                Main = Emi = null;
            }

            /// <summary>
            /// Maps each original body material to its painted copy, filled on demand by MatOf and
            /// refitted by Paint.
            /// </summary>
            public readonly Dictionary<Material, Material> Mats = new Dictionary<Material, Material>();
        }

        /// <summary>
        /// Pixels of one raven's body texture, read by SourceOf and reused for every look painted
        /// on that raven.
        /// </summary>
        private class Source
        {
            public Color32[] Main;

            /// <summary>
            /// The emission, resampled to the main picture's size.
            /// </summary>
            public Color32[] Emi;

            public int W;

            public int H;

            /// <summary>
            /// The brightest emission luminance, used in Paint to normalise eye brightness.
            /// </summary>
            public float EmiMax;

            /// <summary>
            /// Per-zone luminance at the 5th percentile (Lo) and 95th percentile (Hi), from 0 to 1,
            /// indexed by zone number.
            /// </summary>
            public float[] Lo;

            public float[] Hi;
        }
    }
}
