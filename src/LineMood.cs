using System;
using System.Collections.Generic;

/* LineMood - what kind of line is on screen right now.
 *
 * It does not speak. It only says what kind of line the speaker is about to
 * give, so the face keeps up: this feels, that triumphs, the other goes stiff.
 * The choice is a comparison on the line's own tag against small word lists,
 * nothing written out for it, nothing chosen by the game.
 *
 * The order of the lists is the order of the truths: a line that warns is not
 * a good thing, so warns comes before it. */
namespace WeldaVex
{
    internal static class LineMood
    {
        /* The mood the next thing said wears. */
        internal const int Neutral = 0, Fail = 1, Win = 2, Talk = 3, Sincere = 4;
        internal static int Now;

        /* Reads the tag the cue already carries and writes its mood into Now. */
        internal static void For(string tag) { Now = Of(tag); }

        /* The list itself, kept apart from the reader so a caller can ask for
         * a tag's mood without writing it into Now. The answer is the same for
         * a tag every time, so it is asked once and kept. */
        internal static int Of(string tag)
        {
            // Null and empty tags return before the lookup, since a dictionary cannot take a null
            // key; they are never stored.
            if (string.IsNullOrEmpty(tag)) return Neutral;
            if (Known.TryGetValue(tag, out int m)) return m;
            m = Find(tag);
            // Every distinct tag asked for stays in Known for the life of the process.
            Known[tag] = m;
            return m;
        }

        static int Find(string t)
        {
            // Sincere is tested first because its exact tags also begin with later prefixes:
            // bond_friend_died would match bond_ and turn into Talk if this block came after.
            if (Starts(t, "mem_", "grave_", "fate_", "guest_", "nick_", "breed_reveal_")
                || Is(t, "loyal", "petted", "awake", "heal", "bond_friend_died", "bond_friend_hurt", "people_respect_died", "people_respect_back", "stranger_death", "errand_failed", "habit_lost"))
                return Sincere;
            if (Starts(t, "dlg_", "x_", "about_", "bond_", "pair_", "perch_", "chase_", "joint_", "victim_", "people_")
                || Is(t, "cut_in", "stranger_talk", "again_lead"))
                return Talk;
            // Fail comes before Win for the same reason: hstrike_miss and mstrike_miss begin with
            // hstrike and mstrike and would otherwise read as wins.
            if (Starts(t, "death", "fall", "judge_tip_")
                || Is(t, "near_death", "sh_near_death", "sh_fall", "encumbered", "escaped", "flee", "broke", "freezing", "poisoned", "burning", "portal_ore", "hstrike_miss", "mstrike_miss", "stranger_peck", "judge_1", "judge_2", "lastchance", "hungry", "hungry_bad", "hungry_ask_again", "starve_peck", "home_forgotten", "home_broken", "revenge_late", "revenge_gone"))
                return Fail;
            if (Starts(t, "kill", "sh_kill", "build", "craft", "cook", "smelt", "ferment", "repair", "chop", "mine", "pick", "plant", "loot", "trade", "fav_", "fed", "trophy", "hstrike", "mstrike")
                || Is(t, "boss", "sh_boss", "strike_boss", "strike_stronger", "sh_build", "sh_smelt", "sh_plant", "sh_trade", "sh_trophy_hang", "fish", "fish_again", "tame", "mtame_done", "level", "levelup", "judge_4", "judge_5", "errand_done", "revenge_paid", "parry", "dodge", "beast_kill"))
                return Win;
            // An unmatched tag falls to Neutral, and that answer is kept like any other.
            return Neutral;
        }

        static bool Starts(string t, params string[] heads)
        {
            // The match is ordinal and case-sensitive, so "Kill_x" does not count as a kill.
            foreach (string h in heads) if (t.StartsWith(h, StringComparison.Ordinal)) return true;
            return false;
        }

        static bool Is(string t, params string[] tags)
        {
            foreach (string g in tags) if (t == g) return true;
            return false;
        }

        static readonly Dictionary<string, int> Known = new Dictionary<string, int>();
    }
}
