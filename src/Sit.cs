/*
 * Keeps the ravens' sitting parameters tunable through a plain key=value text file, and finds
 * their sit animation clips and bones. SitSystem snapshots the style fields, chance and cooldown
 * arrays and scalar globals when the class is first initialized, so ToBuilt can copy them back in
 * place. Save writes the live values under lowercase keys, and Load parses the same keys. SitClips
 * sorts an animator controller's clips into seven slots by name and caches the result per
 * controller. RavenBones keeps the clone transforms whose parent chain, up to the root, uses names
 * found in the raven templates' visuals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Sitting tuning from "config/RavenWatch/sit.txt" (floats through the invariant culture).
    /// <para>Save writes the same text file <see cref="Load"/> expects.</para>
    /// </summary>
    internal static class SitSystem
    {
        /// <summary>
        /// Lives under BepInEx's config directory; Save creates the RavenWatch folder when it is
        /// absent.
        /// </summary>
        internal static string FilePath => Path.Combine(Path.Combine(Paths.ConfigPath,
            "RavenWatch"), "sit.txt");

        // Raven-side constants, tunable from the file.
        internal static float FadeIn = 0.35f;
        internal static float FadeOut = 0.45f;
        internal static float TalkFadeIn = 0.15f;
        /// <summary>
        /// Saved and loaded under the key "far", at index 14 of the globals array.
        /// </summary>
        internal static float FarMetres = 50f;
        // Copies of the built-in values.
        private static readonly FieldInfo[] StyleFields =
            typeof(SitBodyStyle).GetFields(BindingFlags.Public | BindingFlags.Instance);
        /// <summary>
        /// The snapshots are taken once, on first use of SitSystem. ToBuilt therefore restores
        /// whatever these members held then, not values changed later by Load.
        /// </summary>
        private static readonly SitBodyStyle HuginBuilt = SitBody.HuginStyle.Copy();
        private static readonly SitBodyStyle MuninBuilt = SitBody.MuninStyle.Copy();
        /// <summary>
        /// Clone gives separate arrays, so later writes into SitDirector's arrays leave these
        /// snapshots untouched.
        /// </summary>
        private static readonly float[] HChanceBuilt = (float[])SitDirector.HuginChance.Clone();
        private static readonly float[] MChanceBuilt = (float[])SitDirector.MuninChance.Clone();
        private static readonly float[] CooldownBuilt = (float[])SitDirector.Cooldown.Clone();
        /// <summary>
        /// GlobalNames, Globals and SetGlobals share positions: index 8 is "fadein" and FadeIn in
        /// each. A new global must go at the same position in all three.
        /// </summary>
        private static readonly float[] GlobalsBuilt = Globals();
        private static readonly string[] GlobalNames =
        {
            "trustgrip", "maxaccel", "windfrom", "windfull", "habitin", "habitout",
            "habitgrip", "windwings", "fadein", "fadeout", "talkfadein",
            "doing.h", "doing.m", "curious", "far"
        };

        /// <summary>
        /// Builds a fresh array on each call, so Load can edit its copy while Save reads the
        /// current values.
        /// </summary>
        private static float[] Globals() => new[]
        {
            SitBody.TrustGrip, SitBody.MaxAccel, SitBody.WindFrom, SitBody.WindFull,
            SitBody.HabitIn, SitBody.HabitOut, SitBody.HabitGrip, SitBody.WindWings,
            FadeIn, FadeOut, TalkFadeIn, SitDirector.DoingEveryHugin, SitDirector.DoingEveryMunin,
            SitDirector.WorkCuriousSeconds, FarMetres
        };

        /// <summary>
        /// Expects at least 15 entries in the Globals order; a shorter array throws before the
        /// later members are set.
        /// </summary>
        private static void SetGlobals(float[] v)
        {
            SitBody.TrustGrip = v[0]; SitBody.MaxAccel = v[1];
            SitBody.WindFrom = v[2]; SitBody.WindFull = v[3];
            SitBody.HabitIn = v[4]; SitBody.HabitOut = v[5];
            SitBody.HabitGrip = v[6]; SitBody.WindWings = v[7];
            FadeIn = v[8]; FadeOut = v[9]; TalkFadeIn = v[10];
            SitDirector.DoingEveryHugin = v[11]; SitDirector.DoingEveryMunin = v[12];
            SitDirector.WorkCuriousSeconds = v[13]; FarMetres = v[14];
        }

        /// <summary>Return to the built-in parameters of this build.</summary>
        internal static void ToBuilt()
        {
            // Reflection copies every public instance field from the snapshots back into the live
            // style objects.
            foreach (var f in StyleFields)
            {
                f.SetValue(SitBody.HuginStyle, f.GetValue(HuginBuilt));
                f.SetValue(SitBody.MuninStyle, f.GetValue(MuninBuilt));
            }
            // Copies the snapshot's length, which assumes the live arrays are still at least that
            // long.
            Array.Copy(HChanceBuilt, SitDirector.HuginChance, HChanceBuilt.Length);
            Array.Copy(MChanceBuilt, SitDirector.MuninChance, MChanceBuilt.Length);
            Array.Copy(CooldownBuilt, SitDirector.Cooldown, CooldownBuilt.Length);
            SetGlobals(GlobalsBuilt);
        }

        /// <summary>
        /// Dump the current parameters to <see cref="FilePath"/> for tuning by hand.
        /// </summary>
        internal static void Save()
        {
            // The invariant culture always writes a dot as the decimal mark, matching the parse in
            // Load.
            var inv = CultureInfo.InvariantCulture;
            var lines = new List<string>
            {
                "# RavenWatch: how the ravens sit (test window, tab «Сидіння»). Delete the file for the built-in values."
            };
            // false comes first, so Hugin's block is written before Munin's.
            foreach (var munin in new[] { false, true })
            {
                var style = SitBody.StyleOf(munin);
                // Each value is cast to float, so every public instance field of SitBodyStyle must
                // be a float. The key is the lowercased field name: a field named Grip gives
                // "hugin.grip".
                foreach (var f in StyleFields)
                    lines.Add((munin ? "munin." : "hugin.") + f.Name.ToLowerInvariant() + "="
                        + ((float)f.GetValue(style)).ToString("0.####", inv));
                var chance = munin ? SitDirector.MuninChance : SitDirector.HuginChance;
                // Index 0 is skipped here and rejected in Load, so chance0 and cooldown0 never
                // reach the file. "0.###" keeps three decimals: 0.12345 is written as 0.123.
                for (var i = 1; i < chance.Length; i++)
                    lines.Add((munin ? "munin." : "hugin.") + "chance" + i + "="
                        + chance[i].ToString("0.###", inv));
            }
            for (var i = 1; i < SitDirector.Cooldown.Length; i++)
                lines.Add("cooldown" + i + "=" + SitDirector.Cooldown[i].ToString("0.###", inv));
            // The loop length comes from the values, so GlobalNames must be at least as long as
            // Globals.
            var g = Globals();
            for (var i = 0; i < g.Length; i++)
                lines.Add(GlobalNames[i] + "=" + g[i].ToString("0.####", inv));

            // Exceptions from these calls are not caught here, unlike in Load, and any existing
            // file is replaced.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines.ToArray());
            if (Plugin.Instance != null) Plugin.Instance.Log("Raven sitting tuning saved: " + FilePath);
        }

        /// <summary>
        /// Read the parameters from <see cref="FilePath"/>. Keys are flat: "munin.grip",
        /// "hugin.goscale", "far", "talkfadein", "hugin.chance3", "cooldown2" - any field name
        /// of <see cref="SitBodyStyle"/> works for a raven. Broken lines are skipped; without
        /// a file the built-in values stay.
        /// </summary>
        internal static void Load()
        {
            try
            {
                // A missing file returns before any change and logs nothing.
                if (!File.Exists(FilePath)) return;
                // Globals are edited in this working copy and applied together after the loop.
                // Style fields, chances and cooldowns are written into the live objects line by
                // line.
                var g = Globals();
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    var eq = line.IndexOf('=');
                    // Skips lines with no '=' (eq is -1) and lines with an empty key (eq is 0).
                    if (eq <= 0) continue;
                    var key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    // A value that does not parse skips the line. NumberStyles.Float also accepts
                    // exponents, so "1e-2" reads as 0.01.
                    if (!float.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var v)) continue;
                    var munin = key.StartsWith("munin.");
                    var side = munin || key.StartsWith("hugin.");
                    // "munin." and "hugin." are both six characters, so Substring(6) strips either
                    // prefix.
                    var name = side ? key.Substring(6) : key;
                    // "hugin.chance3" gives ci = 3. A bare "hugin.chance" fails the integer parse
                    // and falls through to the style-field search.
                    if (side && name.StartsWith("chance") && int.TryParse(name.Substring(6), out var ci))
                    {
                        var chance = munin ? SitDirector.MuninChance : SitDirector.HuginChance;
                        // Out-of-range indices, including 0 and negatives, are dropped.
                        if (ci <= 0 || ci >= chance.Length) continue;
                        chance[ci] = v;
                        continue;
                    }
                    if (side)
                    {
                        // A name that matches no field changes nothing and is not reported.
                        foreach (var f in StyleFields)
                            if (f.Name.ToLowerInvariant() == name)
                                f.SetValue(SitBody.StyleOf(munin), v);
                    }
                    else if (name.StartsWith("cooldown") && int.TryParse(name.Substring(8), out ci))
                    {
                        // "cooldown" has eight letters, so "cooldown2" gives index 2. Cooldown
                        // only has unprefixed keys; "hugin.cooldown2" goes to the style-field
                        // branch instead.
                        if (ci > 0 && ci < SitDirector.Cooldown.Length) SitDirector.Cooldown[ci] = v;
                    }
                    else
                    {
                        // "doing.h" finds index 11; unknown keys leave the working copy as it was.
                        var gi = Array.IndexOf(GlobalNames, name);
                        if (gi >= 0) g[gi] = v;
                    }
                }
                // Runs even when no global key was read, which just writes back the current
                // values.
                SetGlobals(g);
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven sitting tuning loaded from sit.txt");
            }
            catch (Exception e)
            {
                // A failure part-way through keeps the style, chance and cooldown edits already
                // made, but SetGlobals is never reached.
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven sitting tuning unreadable: " + e.Message);
            }
        }

        /// <summary>Where each raven sits, for the test console.</summary>
        internal static string Report(Player p)
        {
            var sb = new StringBuilder(Lang.T("Система сидіння:"));
            foreach (var munin in new[] { false, true })
            {
                // Hugin is listed first. When LifeOf gives null, a fixed translated text stands in
                // for SitInfo.
                var life = Shoulder.LifeOf(p, munin);
                sb.Append("\n  ").Append(munin ? Lang.T("Мунін: ") : Lang.T("Хугін: "))
                  .Append(life != null ? life.SitInfo : Lang.T("не на плечі"));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// The raven's sit animations, told apart by the clip name and cached per animator controller.
    /// </summary>
    internal static class SitClips
    {
        /// <summary>
        /// Slots: 0 idle, 1–3 idle2–idle4, 4 talk, 5 turnleft, 6 turnright. The log prints each
        /// slot through a cast to SitClip.
        /// </summary>
        internal const int Count = 7;

        /// <summary>
        /// Entries are never removed, and a controller with no matching clips still caches an
        /// all-null array.
        /// </summary>
        private static readonly Dictionary<RuntimeAnimatorController, AnimationClip[]> Found =
            new Dictionary<RuntimeAnimatorController, AnimationClip[]>();

        /// <summary>The raven's sit clips of this animator (null entries - no such animation), or null.</summary>
        internal static AnimationClip[] Of(Animator a)
        {
            // A missing animator or controller returns null without caching.
            if (a == null || a.runtimeAnimatorController == null) return null;
            var controller = a.runtimeAnimatorController;
            if (Found.TryGetValue(controller, out var cached)) return cached;
            cached = new AnimationClip[Count];
            foreach (var c in controller.animationClips)
            {
                if (c == null) continue;
                var n = c.name.ToLowerInvariant();
                // Names are lowercased first, so "Raven_Idle3" lands in slot 2. A name that
                // contains "talk" but ends in "idle" goes to slot 0, because the idle tests come
                // first. The turn names must match exactly.
                var i = n.EndsWith("idle2") ? 1 : n.EndsWith("idle3") ? 2 : n.EndsWith("idle4") ? 3
                    : n.EndsWith("idle") ? 0 : n.Contains("talk") ? 4
                    : n == "turnleft" ? 5 : n == "turnright" ? 6 : -1;
                // The first clip found for a slot wins; later matches are ignored.
                if (i >= 0 && cached[i] == null) cached[i] = c;
            }
            Found[controller] = cached;
            // The log runs once per controller, since cached lookups return earlier.
            if (Plugin.Instance != null)
            {
                var sb = new System.Text.StringBuilder("Sitting clips:");
                for (var i = 0; i < Count; i++)
                    sb.Append(' ').Append((SitClip)i).Append('=').Append(cached[i] != null
                        ? cached[i].name + " " + cached[i].length.ToString("0.00") + " s" : "none");
                Plugin.Instance.Log(sb.ToString());
            }
            return cached;
        }

        /// <summary>The raven has at least its own idle.</summary>
        internal static bool Ready(Animator a)
        {
            var clips = Of(a);
            // Only the plain idle in slot 0 is required.
            return clips != null && clips[0] != null;
        }
    }

    /// <summary>
    /// Which bones of the raven are picked out: bones of the clone whose names occur in the
    /// raven template's visual, skipping our own "RavenWatch_" attachments. When fewer than
    /// eight match, all bones but ours are taken.
    /// </summary>
    internal static class RavenBones
    {
        /// <summary>
        /// Index 0 is Hugin and index 1 is Munin. A null result is not stored, so it is rebuilt on
        /// the next call.
        /// </summary>
        private static readonly HashSet<string>[] Names = new HashSet<string>[2];

        internal static List<Transform> Of(Transform root, bool munin)
        {
            var bones = new List<Transform>();
            if (root == null) return bones;
            var names = NamesOf(munin);
            // Includes inactive objects and the root itself, which always passes Is because the
            // walk stops at the root.
            var all = root.GetComponentsInChildren<Transform>(true);
            foreach (var t in all) if (Is(t, root, names)) bones.Add(t);
            // If the name filter keeps fewer than eight transforms while the clone has at least
            // eight, the filter is dropped. Every transform outside RavenWatch_ branches is then
            // taken.
            if (names != null && bones.Count < 8 && all.Length >= 8)
            {
                bones.Clear();
                foreach (var t in all) if (Is(t, root, null)) bones.Add(t);
            }
            return bones;
        }

        internal static bool Is(Transform t, Transform root, bool munin) => Is(t, root, NamesOf(munin));

        /// <summary>The named bone of our raven's clone (Head, LPauldron and so on).</summary>
        internal static Transform Find(Transform root, string name, bool anyCase = false)
        {
            if (root == null || string.IsNullOrEmpty(name)) return null;
            var cmp = anyCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Always uses Hugin's set, which also holds Munin's names when that template is
            // available.
            var names = NamesOf(false);
            var all = root.GetComponentsInChildren<Transform>(true);
            foreach (var t in all)
                if (string.Equals(t.name, name, cmp) && Is(t, root, names)) return t;
            // Second pass without the name filter, for clones whose names do not match the
            // templates.
            if (names != null)
                foreach (var t in all)
                    if (string.Equals(t.name, name, cmp) && Is(t, root, null)) return t;
            return null;
        }

        private static bool Is(Transform t, Transform root, HashSet<string> names)
        {
            // Every transform from t up to, but not including, root must pass both tests.
            for (var x = t; x != null && x != root; x = x.parent)
            {
                if (x.name.StartsWith("RavenWatch_", StringComparison.Ordinal)) return false;
                if (names != null && !names.Contains(x.name)) return false;
            }
            return true;
        }

        private static HashSet<string> NamesOf(bool munin)
        {
            var i = munin ? 1 : 0;
            if (Names[i] != null) return Names[i];
            var set = new HashSet<string>();
            // Merges both templates' names, own side first. If the raven's own template or visual
            // is missing, it returns null and caches nothing; a missing other side is just
            // skipped.
            foreach (var m in new[] { munin, !munin })
            {
                var t = Shoulder.Template(m);
                if (t == null || t.m_visual == null) { if (m != munin) continue; return null; }
                foreach (var b in t.m_visual.GetComponentsInChildren<Transform>(true))
                    set.Add(b.name);
            }
            Names[i] = set;
            return set;
        }
    }
}
