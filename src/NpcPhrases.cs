/*
 * Part of the dweller phrase book: it resets the cached book and the memory of what was said, runs
 * a diagnostic that composes every theme a dweller has and logs the results, and collects the set
 * told between StoryBegin and StoryEnd. It also reads the " ^" marks trailing a line and chooses
 * the random source, which is the shared Rng unless a seeded one is set for a test.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    internal static partial class NpcPhrases
    {
        internal static void Reload() { _book = null; Recent.Clear(); Conds.Clear(); OwnConds.Clear(); Said.Clear(); Heard.Clear(); YouSaid.Clear(); }

        /// Tries every theme of the dweller n times and writes what comes out to the log.
        internal static string Sample(NpcActor a, Player p, int n)
        {
            if (a == null || p == null) return "Ні.";
            List<string> themes = new List<string>();
            // With no Def the prefix is a control character, so keys are kept as they stand unless
            // they begin with it.
            string own = a.Def != null ? a.Def.Id + ":" : "\u0001";
            foreach (string key in B.Templates.Keys)
            {
                string theme = key.StartsWith(own, StringComparison.Ordinal) ? key.Substring(own.Length) : key;
                // Keys still holding ':' are skipped, so only plain themes and this dweller's own
                // count; with Id "smith", "smith:greet" becomes "greet" while "baker:greet" is
                // dropped.
                if (theme.IndexOf(':') < 0 && !themes.Contains(theme)) themes.Add(theme);
            }
            themes.Sort(StringComparer.Ordinal);
            StringBuilder sb = new StringBuilder("[npc words] " + a.Name + " (" + a.Id + "), themes " + themes.Count + "\n");
            // Trying is saved and restored in finally, so a failing Compose cannot leave it
            // switched on.
            bool wasTrying = Trying;
            Trying = true;
            int silent = 0, broken = 0;
            try
            {
                foreach (string theme in themes)
                {
                    sb.Append(theme).Append(':');
                    bool any = false;
                    for (int k = 0; k < n; k++)
                    {
                        string line;
                        try { line = Compose(a, theme, p); }
                        catch (Exception ex) { line = "FAILED: " + ex.Message; }
                        if (string.IsNullOrEmpty(line)) continue;
                        any = true;
                        // A leftover brace or a caught exception counts as broken, and " !!" is
                        // written just before that line.
                        if (line.Contains("{") || line.StartsWith("FAILED", StringComparison.Ordinal)) { broken++; sb.Append(" !!"); }
                        sb.Append(" | ").Append(line.Replace('\n', ' '));
                    }
                    // A theme is silent only when all n tries gave null or empty.
                    if (!any) { silent++; sb.Append(" (nothing now)"); }
                    sb.Append('\n');
                }
            }
            finally { Trying = wasTrying; }
            Npcs.Log(sb.ToString());
            return a.Name + ": themes " + themes.Count + ", nothing now " + silent + ", broken lines " + broken + " (all of them: the log, «[npc words]»)";
        }

        internal static void StoryBegin() { _told = new HashSet<string>(); }

        /// <summary>
        /// Calling this without StoryBegin returns a fresh empty set, and the stored set is always
        /// cleared.
        /// </summary>
        internal static HashSet<string> StoryEnd()
        {
            HashSet<string> told = _told;
            _told = null;
            return told ?? new HashSet<string>();
        }

        /// The marks after " ^" at the end of a line.
        private static List<string> MarksOf(string line)
        {
            List<string> marks = new List<string>();
            // For "Hi ^a ^b" the search finds " ^" at 2 and takes "a", then finds it at 5 and
            // takes "b", giving ["a","b"].
            int i = line.IndexOf(" ^", StringComparison.Ordinal);
            while (i >= 0)
            {
                int end = line.IndexOf(' ', i + 2);
                marks.Add(end < 0 ? line.Substring(i + 2) : line.Substring(i + 2, end - i - 2));
                i = end < 0 ? -1 : line.IndexOf(" ^", end, StringComparison.Ordinal);
            }
            return marks;
        }

        private static string Unmark(string line)
        {
            int i = line.IndexOf(" ^", StringComparison.Ordinal);
            // Everything from the first " ^" on is cut, including all marks.
            return i >= 0 ? line.Substring(0, i) : line;
        }

        private static double Next() { return _steady == null ? Rng.NextDouble() : _steady.NextDouble(); }

        private static int Next(int n) { return _steady == null ? Rng.Next(n) : _steady.Next(n); }

        /// Test: composes a template over steady words, word for word as Compose builds it.
        internal static string ComposeSteady(NpcActor a, string theme, int seed)
        {
            // The player is passed as null, and finally clears _steady so later draws return to
            // Rng even if Compose throws.
            _steady = new System.Random(seed);
            try { return Compose(a, theme, null); }
            finally { _steady = null; }
        }
    }
}
