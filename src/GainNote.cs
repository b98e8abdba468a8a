/*
 * Collects strength and trust gains into one pending note per raven, slot 1 for Munin and slot 0
 * for the other, and shows each note as a single top-left message once it has been open for
 * Seconds. Strength and Trust only feed Add. Tick is called again and again with the local player:
 * it checks each slot's age, builds the text with Line, clears the slot and sends the message.
 * Reset empties both slots and shows nothing.
 */
using UnityEngine;

namespace WeldaVex
{
    /// <summary>One line on screen, a moment after any strength or trust
    /// lands. Amounts for the same raven within a few seconds add to one
    /// line. The line keeps the first reason and is marked when other
    /// reasons joined.</summary>
    internal static class GainNote
    {
        internal static bool On = true;
        internal static float Seconds = 3f;

        private sealed class Pending
        {
            public float Strength, Trust;
            public string Why;
            public bool Mixed;
            /// <summary>
            /// -1 marks an empty slot; otherwise this is the Time.time of the first gain collected
            /// into it.
            /// </summary>
            public float Since = -1f;
        }

        private static readonly Pending[] Notes =
            { new Pending(), new Pending() };

        internal static void Strength(bool munin, float amount, string why)
        { Add(munin, amount, 0f, why); }

        internal static void Trust(bool munin, float amount, string why)
        { Add(munin, 0f, amount, why); }

        private static void Add(bool munin, float strength, float trust,
            string why)
        {
            // A pair with nothing positive is dropped, so a note never opens for nothing. A pair
            // such as (5, -2) still counts, with its negative part clamped to zero below.
            if (!On || (strength <= 0f && trust <= 0f)) return;
            Pending n = Notes[munin ? 1 : 0];
            // The timer starts at the first gain only, so later gains join the same line without
            // pushing its display back.
            if (n.Since < 0f) n.Since = Time.time;
            n.Strength += Mathf.Max(0f, strength);
            n.Trust += Mathf.Max(0f, trust);
            if (string.IsNullOrEmpty(why)) return;
            // The first non-empty reason is kept; a different later reason only sets Mixed, which
            // Line shows as a trailing ellipsis.
            if (n.Why == null) n.Why = why;
            else if (n.Why != why) n.Mixed = true;
        }

        internal static void Tick(Player p)
        {
            for (int i = 0; i < 2; i++)
            {
                Pending n = Notes[i];
                // With Seconds 3, a note opened at time 10 is shown on the first tick at or after
                // 13.
                if (n.Since < 0f || Time.time - n.Since < Seconds) continue;
                string line = Line(i == 1, n);
                // The slot is cleared even when the line is null or no player is given, so nothing
                // carries over into the next note.
                n.Strength = n.Trust = 0f;
                n.Since = -1f;
                n.Why = null;
                n.Mixed = false;
                if (line != null && p != null)
                    p.Message(MessageHud.MessageType.TopLeft,
                        line, 0, RavenItem.Icon(i == 1));
            }
        }

        internal static void Reset()
        {
            foreach (Pending n in Notes)
            {
                n.Strength = n.Trust = 0f;
                n.Since = -1f;
                n.Why = null;
                n.Mixed = false;
            }
        }

        private static string Line(bool munin, Pending n)
        {
            // Strength rounds to whole points, so 0.4 shows no strength part. Trust below 0.05
            // counts as none; if both vanish, nothing is shown.
            int s = Mathf.RoundToInt(n.Strength);
            bool trust = n.Trust >= 0.05f;
            if (s <= 0 && !trust) return null;
            string line = Plugin.RavenName(munin);
            if (s > 0) line += Lang.F(" +{0} сили", s);
            if (trust)
                line += Lang.F("{0} +{1} довіри",
                    s > 0 ? "," : "", Num(n.Trust));
            if (n.Why != null)
                line += " · " + Grammar.Fix(n.Why) + (n.Mixed ? "…" : "");
            return line;
        }

        private static string Num(float v)
        {
            // Trust of 10 or more rounds to a whole number; smaller values keep at most one
            // decimal, so 2.46 gives 2.5 and 2.0 gives 2.
            return v >= 10f ? Lang.Num(Mathf.Round(v), "0") : Lang.Num(v, "0.#");
        }
    }
}
