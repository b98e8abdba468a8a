using UnityEngine;

namespace WeldaVex
{
    /// <summary>The tone of a whisper. Vocabulary lines may start with a tilde and digits —
    /// "~23 text" — naming the speech tiers the line belongs to.</summary>
    internal static class Tone
    {
        /// <summary>
        /// Tier 1 applies until Use is first called.
        /// </summary>
        internal static int Tier = 1;

        /// <summary>True while the bird speaking is the player's own worn one; lines about others clear it.</summary>
        internal static bool Own;

        /// <summary>Picks the tier for the bird now speaking: a hostile bird speaks at tier 1,
        /// any other by its trust level.</summary>
        internal static void Use(bool munin)
        {
            // A hostile bird always speaks at tier 1, whatever its trust level.
            Tier = Trust.Hostile(Trust.Worn(munin)) ? 1 : TierOf(Trust.LevelWorn(munin));
            Own = true;
            // Also sets the manner of speech for the worn voice.
            Manner.Use(Voice.Code(Trust.Worn(munin)), munin, !Trust.Hostile(Trust.Worn(munin)));
        }

        /// <summary>Levels below 4 give tier 1, 4 and 5 give tier 2, 6 and up give tier 3.</summary>
        internal static int TierOf(int level) { return level < 4 ? 1 : level < 6 ? 2 : 3; }

        /// <summary>Checks a vocabulary line against the current tier. True means the line fits
        /// (no marker, or a marker naming this tier); false means it is for another tier or there
        /// is no line. A matching marker is stripped from the line.</summary>
        internal static bool Take(ref string line)
        {
            if (line == null) return false;
            string t = line.TrimStart();
            // A bare "~" or a line without a leading tilde is plain text and fits every tier.
            if (t.Length < 2 || t[0] != '~') return true;
            int i = 1;
            bool here = false;
            while (i < t.Length && char.IsDigit(t[i]))
            {
                // Each digit names a tier, so "~23" fits tiers 2 and 3, and "~1" fits only tier 1.
                if (t[i] - '0' == Tier) here = true;
                i++;
            }
            // A tilde with no digits after it is not a marker, and the line is kept unchanged.
            if (i == 1) return true;
            if (!here) return false;
            // Only a matching line is rewritten, with the marker and the spaces after it removed.
            line = t.Substring(i).TrimStart();
            return true;
        }
    }
}
