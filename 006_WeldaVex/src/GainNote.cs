/*
 * Collects strength and trust gains for two raven slots and shows each slot's total as one
 * top-left message once Seconds have passed since its first gain. Strength and Trust feed Add,
 * Tick must be called repeatedly to flush slots that are due, and Reset drops everything pending.
 */
using UnityEngine;

namespace WeldaVex
{
    internal static class GainNote
    {
        internal static bool On = true;
        internal static float Seconds = 3f;

        private sealed class Pending
        {
            public float Strength;
            public float Trust;
            public string Why;
            public bool Mixed;
            /// <summary>
            /// -1 means nothing is pending; Add stamps the time of the first gain, and Tick
            /// restores -1 after flushing.
            /// </summary>
            public float Since = -1f;
        }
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
            // Calls where both amounts are zero or negative are dropped, so they neither start the
            // timer nor record a reason.
            if (!On || (strength <= 0f && trust <= 0f)) return;
            Pending n = Notes[munin ? 1 : 0];
            if (n.Since < 0f) n.Since = Time.time;
            n.Strength += Mathf.Max(0f, strength);
            n.Trust += Mathf.Max(0f, trust);
            if (string.IsNullOrEmpty(why)) return;
            // The first non-empty reason is kept; any different later one only sets Mixed, which
            // Line shows as a trailing ellipsis.
            if (n.Why == null) n.Why = why;
            else if (n.Why != why) n.Mixed = true;
        }

        internal static void Tick(Player p)
        {
            for (int munin = 0; munin < 2; munin++)
            {
                Pending n = Notes[munin];
                if (n.Since < 0f || Time.time - n.Since < Seconds) continue;
                string line = Line(munin == 1, n);
                // The slot is cleared even when Line returns null or p is null, so that batch is
                // discarded.
                n.Strength = n.Trust = 0f; n.Since = -1f;
                n.Why = null; n.Mixed = false;
                if (line != null && p != null)
                    p.Message(MessageHud.MessageType.TopLeft, line, 0, RavenItem.Icon(munin == 1), false);
            }
        }

        internal static void Reset()
        {
            foreach (Pending n in Notes)
            {
                n.Strength = n.Trust = 0f; n.Since = -1f;
                n.Why = null; n.Mixed = false;
            }
        }

        private static string Line(bool munin, Pending n)
        {
            int s = Mathf.RoundToInt(n.Strength);
            // E.g. strength 0.4 with trust 0.03 gives s = 0 and tr = false, so no line is made.
            bool tr = n.Trust >= 0.05f;
            if (s <= 0 && !tr) return null;
            string line = Plugin.RavenName(munin);
            if (s > 0) line += Lang.F(" +{0} сили", s);
            if (tr) line += Lang.F("{0} +{1} довіри", s > 0 ? "," : "", Num(n.Trust));
            if (n.Why != null) line += " · " + Grammar.Fix(n.Why) + (n.Mixed ? "…" : "");
            return line;
        }

        private static string Num(float v)
        {
            if (v >= 10f) return Lang.Num(Mathf.Round(v), "0");
            return Lang.Num(v, "0.#");
        }
    }
}
