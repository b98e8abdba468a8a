/*
 * Saves, loads and resets the raven sitting tuning. The values live in static fields of SitBody,
 * SitDirector and this class: style fields are reached by reflection, chance and cooldown arrays
 * by index, and fifteen scalars through Globals and SetGlobals, whose order matches GlobalNames.
 * Built copies are taken when this class is first initialized, so ToBuilt restores those numbers
 * rather than any later ones. Save writes key=value lines in invariant culture, Load reads the
 * same keys back, and Report gives one status line per bird.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    // The test window's "Сидіння" page. The sitting numbers of both birds and of the
    // director are kept in sit.txt in the plugin's config folder; a bad line is skipped
    // and a missing file leaves the built-in values.
    internal static class SitSystem
    {
        internal static string FilePath
        {
            get
            {
                return System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "sit.txt");
            }
        }

        // Fade times of the sitting clips in seconds, and the distance in metres past
        // which a body counts as far.
        internal static float FadeIn = 0.35f;
        /// <summary>
        /// Also the fade length that RavenSkeleton.Weight uses for clip ends and cuts.
        /// </summary>
        internal static float FadeOut = 0.45f;
        internal static float TalkFadeIn = 0.15f;
        internal static float FarMetres = 50f;

        // Which value a Setting name reads and writes on a given style.
        private static readonly FieldInfo[] StyleFields = typeof(SitBodyStyle).GetFields(BindingFlags.Public | BindingFlags.Instance);

        // A copy of every value as the build has it, for ToBuilt.
        private static readonly SitBodyStyle HuginBuilt = SitBody.HuginStyle.Copy();
        private static readonly SitBodyStyle MuninBuilt = SitBody.MuninStyle.Copy();
        private static readonly float[] HChanceBuilt = (float[])SitDirector.HuginChance.Clone();
        private static readonly float[] MChanceBuilt = (float[])SitDirector.MuninChance.Clone();
        private static readonly float[] CooldownBuilt = (float[])SitDirector.Cooldown.Clone();
        /// <summary>
        /// Globals reads FadeIn, FadeOut, TalkFadeIn and FarMetres from this class; their
        /// initializers come earlier in the text, so this copy holds their declared values.
        /// </summary>
        private static readonly float[] GlobalsBuilt = Globals();

        /// <summary>
        /// Entry i names Globals()[i] and v[i] in SetGlobals; all three must keep the same order
        /// and length.
        /// </summary>
        private static readonly string[] GlobalNames = new string[]
        {
            "trustgrip", "maxaccel", "windfrom", "windfull",
            "habitin", "habitout", "habitgrip", "windwings",
            "fadein", "fadeout", "talkfadein",
            "doing.h", "doing.m", "curious", "far",
        };

        private static float[] Globals()
        {
            return new float[]
            {
                SitBody.TrustGrip, SitBody.MaxAccel,
                SitBody.WindFrom, SitBody.WindFull,
                SitBody.HabitIn, SitBody.HabitOut, SitBody.HabitGrip,
                SitBody.WindWings,
                FadeIn, FadeOut, TalkFadeIn,
                SitDirector.DoingEveryHugin, SitDirector.DoingEveryMunin, SitDirector.WorkCuriousSeconds, FarMetres,
            };
        }

        private static void SetGlobals(float[] v)
        {
            SitBody.TrustGrip = v[0];
            SitBody.MaxAccel = v[1];
            SitBody.WindFrom = v[2];
            SitBody.WindFull = v[3];
            SitBody.HabitIn = v[4];
            SitBody.HabitOut = v[5];
            SitBody.HabitGrip = v[6];
            SitBody.WindWings = v[7];
            FadeIn = v[8];
            FadeOut = v[9];
            TalkFadeIn = v[10];
            SitDirector.DoingEveryHugin = v[11];
            SitDirector.DoingEveryMunin = v[12];
            SitDirector.WorkCuriousSeconds = v[13];
            FarMetres = v[14];
        }

        // Go back to the build's numbers.
        internal static void ToBuilt()
        {
            // Values are copied field by field into the live style objects, so any holder of
            // HuginStyle or MuninStyle sees the reset.
            foreach (FieldInfo f in StyleFields)
            {
                f.SetValue(SitBody.HuginStyle, f.GetValue(HuginBuilt));
                f.SetValue(SitBody.MuninStyle, f.GetValue(MuninBuilt));
            }
            // Copies into the existing arrays for the same reason, as many entries as each built
            // copy holds.
            System.Array.Copy(HChanceBuilt, SitDirector.HuginChance, HChanceBuilt.Length);
            System.Array.Copy(MChanceBuilt, SitDirector.MuninChance, MChanceBuilt.Length);
            System.Array.Copy(CooldownBuilt, SitDirector.Cooldown, CooldownBuilt.Length);
            SetGlobals(GlobalsBuilt);
        }

        internal static void Save()
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            List<string> lines = new List<string>();
            lines.Add("# RavenWatch: how the ravens sit (test window, tab «Сидіння»). Delete the file for the built-in values.");
            foreach (bool munin in new bool[] { false, true })
            {
                SitBodyStyle s = SitBody.StyleOf(munin);
                foreach (FieldInfo f in StyleFields)
                {
                    // A key is the prefix plus the lower-case field name, such as hugin.hz, with
                    // up to four decimals.
                    lines.Add((munin ? "munin." : "hugin.") + f.Name.ToLowerInvariant() + "=" + ((float)f.GetValue(s)).ToString("0.####", inv));
                }
                float[] chances = munin ? SitDirector.MuninChance : SitDirector.HuginChance;
                // Index 0 of the chance and cooldown arrays is never written, and Load rejects it
                // too.
                for (int i = 1; i < chances.Length; i++)
                {
                    lines.Add((munin ? "munin." : "hugin.") + "chance" + i + "=" + chances[i].ToString("0.###", inv));
                }
            }
            for (int k = 1; k < SitDirector.Cooldown.Length; k++)
            {
                lines.Add("cooldown" + k + "=" + SitDirector.Cooldown[k].ToString("0.###", inv));
            }
            float[] g = Globals();
            for (int i = 0; i < g.Length; i++)
            {
                lines.Add(GlobalNames[i] + "=" + g[i].ToString("0.####", inv));
            }
            // Creates the RavenWatch folder if needed; nothing here catches an IO failure, so it
            // reaches the caller.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            System.IO.File.WriteAllLines(FilePath, lines.ToArray());
            if (Plugin.Instance != null) Plugin.Instance.Log("Raven sitting tuning saved: " + FilePath);
        }

        internal static void Load()
        {
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                // Starts from the current values, so keys missing from the file keep theirs when
                // SetGlobals writes all fifteen back.
                float[] g = Globals();
                foreach (string line in System.IO.File.ReadAllLines(FilePath))
                {
                    string s = line.Trim();
                    if (s.Length == 0 || s[0] == '#') continue;
                    int eq = s.IndexOf('=');
                    // Skips lines with no '=' or with an empty key.
                    if (eq <= 0) continue;
                    string key = s.Substring(0, eq).Trim().ToLowerInvariant();
                    float v;
                    // A value that does not parse skips the line; invariant culture means 0.35 is
                    // read and 0,35 is not.
                    if (!float.TryParse(s.Substring(eq + 1).Trim(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v)) continue;
                    bool munin = key.StartsWith("munin.");
                    bool hugin = key.StartsWith("hugin.");
                    // Both prefixes are six characters long, so Substring(6) strips either one.
                    string name = munin || hugin ? key.Substring(6) : key;
                    if ((munin || hugin) && name.StartsWith("chance"))
                    {
                        int idx;
                        if (!int.TryParse(name.Substring(6), out idx)) continue;
                        float[] chances = munin ? SitDirector.MuninChance : SitDirector.HuginChance;
                        // hugin.chance3 sets HuginChance[3]; an index outside 1 to Length-1 is
                        // ignored.
                        if (idx <= 0 || idx >= chances.Length) continue;
                        chances[idx] = v;
                    }
                    else if (munin || hugin)
                    {
                        foreach (FieldInfo f in StyleFields)
                        {
                            // Matches a field name regardless of case; an unknown name sets
                            // nothing.
                            if (f.Name.ToLowerInvariant() != name) continue;
                            f.SetValue(SitBody.StyleOf(munin), v);
                        }
                    }
                    else if (name.StartsWith("cooldown"))
                    {
                        int k;
                        // "cooldown" is eight characters long, and the number after it is the
                        // index.
                        if (!int.TryParse(name.Substring(8), out k)) continue;
                        if (k > 0 && k < SitDirector.Cooldown.Length) SitDirector.Cooldown[k] = v;
                    }
                    else
                    {
                        // Any other key is looked up as a global name; unknown keys are dropped.
                        int i = Array.IndexOf(GlobalNames, name);
                        if (i >= 0) g[i] = v;
                    }
                }
                SetGlobals(g);
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven sitting tuning loaded from sit.txt");
            }
            catch (Exception e)
            {
                // Style, chance and cooldown values read before the failure are already applied,
                // but the globals are applied only at the end of the loop and so are lost.
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven sitting tuning unreadable: " + e.Message);
            }
        }

        // What each bird is doing about the sitting, one line per bird.
        internal static string Report(Player p)
        {
            StringBuilder s = new StringBuilder("Система сидіння:");
            foreach (bool munin in new bool[] { false, true })
            {
                // Hugin first; a bird without a ShoulderLife gets a fixed fallback text instead of
                // SitInfo.
                ShoulderLife l = Shoulder.LifeOf(p, munin);
                s.Append("\n  ").Append(munin ? "Мунін: " : "Хугін: ")
                 .Append(l != null ? l.SitInfo : "не на плечі");
            }
            return s.ToString();
        }
    }
}
