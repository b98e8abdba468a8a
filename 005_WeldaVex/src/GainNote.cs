using System;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // Gains in Strength and Trust summed into one line per raven, at most once every few seconds.
    //
    // Every place where the bond moves would be its own line of text, so several of them at
    // once would stack into a list. The amounts add up and are shown together instead.
    internal static class GainNote
    {
        internal static bool On = true;
        internal static float Seconds = 3f;

        private sealed class Pending
        {
            public float Strength, Trust;
            public float Since = -1f;
            // The first cause in the window is named; if other causes followed,
            // it gets an "…".
            public string Why;
            public bool Mixed;
        }
        /// <summary>
        /// Index 0 holds the first raven, index 1 holds munin.
        /// </summary>
        private static readonly Pending[] Notes = { new Pending(), new Pending() };

        internal static void Strength(bool munin, float amount, string why)
        {
            Add(munin, amount, 0f, why);
        }
        internal static void Trust(bool munin, float amount, string why)
        {
            Add(munin, 0f, amount, why);
        }

        private static void Add(bool munin, float strength, float trust, string why)
        {
            // Losses and zero amounts are never shown. A note opens only on a real gain.
            if (!On || (strength <= 0f && trust <= 0f)) return;
            var n = Notes[munin ? 1 : 0];
            // The window starts at the first gain, so a steady stream still shows a line every
            // Seconds instead of waiting forever.
            if (n.Since < 0f) n.Since = Time.time;
            n.Strength += Mathf.Max(0f, strength);
            n.Trust    += Mathf.Max(0f, trust);
            if (string.IsNullOrEmpty(why)) return;
            if (n.Why == null) n.Why = why;
            else if (n.Why != why) n.Mixed = true;
        }

        internal static void Tick(Player p)
        {
            for (int i = 0; i < 2; i++)
            {
                var n = Notes[i];
                // Waits until Seconds have passed since the first gain in the window.
                if (n.Since < 0f || Time.time - n.Since < Seconds) continue;
                // Clear the totals before showing the line.
                string line = Line(i == 1, n);
                n.Strength = n.Trust = 0f;
                n.Since = -1f; n.Why = null; n.Mixed = false;
                if (line != null && p != null)
                    p.Message(MessageHud.MessageType.TopLeft, line, 0, RavenItem.Icon(i == 1), false);
            }
        }

        // Drops anything still pending.
        internal static void Reset()
        {
            foreach (var n in Notes) { n.Strength = n.Trust = 0f; n.Since = -1f; n.Why = null; n.Mixed = false; }
        }

        private static string Line(bool munin, Pending n)
        {
            int s = Mathf.RoundToInt(n.Strength);
            // Trust below 0.05 would print as 0, so it is left out. Strength rounded to 0 is left
            // out too.
            bool t = n.Trust >= 0.05f;
            if (s <= 0 && !t) return null;
            string line = Plugin.RavenName(munin);
            if (s > 0) line += " +" + s + " сили";
            if (t) line += (s > 0 ? "," : "") + " +" + Num(n.Trust) + " довіри";
            if (n.Why != null) line += " · " + Grammar.Fix(n.Why) + (n.Mixed ? "…" : "");
            return line;
        }

        private static string Num(float v)
        {
            // Values of 10 and up show as whole numbers, smaller ones with one decimal. The
            // decimal point becomes a comma, so 2.46 prints as "2,5".
            return (v >= 10f ? Mathf.Round(v).ToString("0", CultureInfo.InvariantCulture)
                             : v.ToString("0.#", CultureInfo.InvariantCulture)).Replace('.', ',');
        }
    }
}
