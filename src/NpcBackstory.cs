/*
 * Gives NPCs a backstory: a hand-written Def.Story when one exists, or else a story built from
 * seeded phrase themes for generated settlers. Ensure stamps the locker with a "made;kind" marker,
 * and after that Text rebuilds the same story every time, because each phrase is chosen from a
 * seed taken from the NPC's ZDO. A full build caches the set of phrase keys it used as StoryFacts,
 * which Fact and Knack query, rebuilding whenever the cache is missing or belongs to a different
 * marker. Rest returns only the later part of the story, and Secret gives a separate steady
 * phrase.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WeldaVex
{
    internal static class NpcBackstory
    {
        /// <summary>
        /// Locker key for the story marker; an empty value means no generated story exists.
        /// </summary>
        internal static readonly int KStory = StringExtensionMethods.GetStableHashCode("RavenWatch_npcStory");

        /// <summary>
        /// Optional themes; Text keeps a seeded subset of these whose size depends on how chatty
        /// the NPC is.
        /// </summary>
        private static readonly string[] Extras = { "story_dream", "story_friend", "story_thing", "story_skill", "story_scar", "story_ravens", "story_wish" };

        /// <summary>
        /// Writes the marker only once, for owned, generated NPCs that belong to a settlement, and
        /// stores their rescue kind after the semicolon.
        /// </summary>
        internal static void Ensure(NpcActor a)
        {
            ZDO party = a != null ? a.Zdo : null;
            if (party == null || !a.Owned || a.Def == null || !a.Def.Generated || NpcLocker.Text(party, KStory, "").Length > 0 || NpcSettlers.Of(a) == null)
                return;
            NpcLocker.Put(party, KStory, "made;" + party.GetString(NpcRescue.KKind, ""));
        }

        /// <summary>
        /// StoryFacts is filled only by a full Text build, so one is forced when the cache is
        /// missing or was built from a different marker.
        /// </summary>
        internal static bool Fact(NpcActor a, string fact)
        {
            if ((UnityEngine.Object)a == (UnityEngine.Object)null || a.Zdo == null)
                return false;
            string made = NpcLocker.Text(a.Zdo, KStory, "");
            if (made.Length == 0)
                return false;
            if (a.StoryFacts == null || a.StoryFactsOf != made)
                Text(a, true);
            return a.StoryFacts != null && a.StoryFacts.Contains(fact);
        }

        /// <summary>
        /// Adds up every "knack_&lt;key&gt;_&lt;n&gt;" fact as n/100. For example, knack_smith_25
        /// and knack_smith_10 together give 0.35; no such facts give 0.
        /// </summary>
        internal static float Knack(NpcActor a, string key)
        {
            if ((UnityEngine.Object)a == (UnityEngine.Object)null || a.Def == null || !a.Def.Generated || a.Zdo == null)
                return 0f;
            string made = NpcLocker.Text(a.Zdo, KStory, "");
            if (made.Length == 0)
                return 0f;
            if (a.StoryFacts == null || a.StoryFactsOf != made)
                Text(a, true);
            if (a.StoryFacts == null)
                return 0f;
            float knack = 0f;
            string pref = "knack_" + key + "_";
            foreach (string f in a.StoryFacts)
            {
                if (f.StartsWith(pref, StringComparison.Ordinal) && int.TryParse(f.Substring(pref.Length), out int need))
                    knack += need / 100f;
            }
            return knack;
        }

        internal static bool Has(NpcActor a)
        {
            if (a == null || a.Def == null)
                return false;
            return !string.IsNullOrEmpty(a.Def.Story) || (a.Zdo != null && NpcLocker.Text(a.Zdo, KStory, "").Length > 0);
        }

        /// <summary>
        /// A full build adds the optional themes and refreshes the fact cache; a short build gives
        /// only the arrival and memory pieces.
        /// </summary>
        internal static string Text(NpcActor a, bool full)
        {
            return Text(a, full, false);
        }

        /// <summary>
        /// The full story without its opening arrival and memory pieces, and empty for NPCs with a
        /// hand-written story.
        /// </summary>
        internal static string Rest(NpcActor a)
        {
            return Text(a, true, true);
        }

        private static string Text(NpcActor a, bool full, bool restOnly)
        {
            if (a == null || a.Def == null)
                return "";
            if (!string.IsNullOrEmpty(a.Def.Story))
                return restOnly ? "" : a.Form(Lang.T(a.Def.Story));
            ZDO party = a.Zdo;
            string made = party != null ? NpcLocker.Text(party, KStory, "") : "";
            if (made.Length == 0)
                return "";
            // The seed depends only on the ZDO, so every rebuild picks the same pieces and the
            // same phrases.
            int seed = (int)NpcKit.Seed(party) * -2048144777;
            StringBuilder sb = new StringBuilder();
            // StoryBegin and StoryEnd bracket the build, and the finally block makes sure StoryEnd
            // runs even if composing throws.
            NpcPhrases.StoryBegin();
            try
            {
                Piece(sb, a, "story_came", seed);
                Piece(sb, a, "story_memory", seed);
                // The opening pieces are still composed before being cleared, so their phrase keys
                // remain among the used facts.
                if (restOnly)
                    sb.Length = 0;
                if (full)
                {
                    float chatty = NpcPersona.Of(a).Chatty;
                    // Chattiness sets how many optional themes are kept: below 0.35 gives 1, above
                    // 0.65 gives 3, and anything in between, including 0.35 and 0.65 exactly,
                    // gives 2.
                    int extra = chatty < 0.35f ? 1 : chatty > 0.65f ? 3 : 2;
                    List<string> keep = new List<string>(Extras);
                    // Removal uses the same seed, so the same themes survive on every build.
                    System.Random pick = new System.Random(seed);
                    while (keep.Count > extra)
                        keep.RemoveAt(pick.Next(keep.Count));
                    // Kept themes are told in a fixed order: dream, life, the four fact themes,
                    // mark, then ravens and wish.
                    if (keep.Contains("story_dream"))
                        Piece(sb, a, "story_dream", seed);
                    Piece(sb, a, "story_life", seed);
                    string[] facts = { "story_friend", "story_thing", "story_skill", "story_scar" };
                    for (int i = 0; i < facts.Length; i++)
                    {
                        string theme = facts[i];
                        if (keep.Contains(theme))
                            Piece(sb, a, theme, seed);
                    }
                    Piece(sb, a, "story_mark", seed);
                    string[] lasts = { "story_ravens", "story_wish" };
                    for (int i = 0; i < lasts.Length; i++)
                    {
                        string theme = lasts[i];
                        if (keep.Contains(theme))
                            Piece(sb, a, theme, seed);
                    }
                    // The text after the marker's semicolon picks a trouble theme for this NPC's
                    // rescue kind.
                    int sep = made.IndexOf(';');
                    string head = sep >= 0 ? made.Substring(sep + 1) : "";
                    if (head.Length > 0)
                        Piece(sb, a, "story_trouble_" + head, seed);
                }
            }
            finally
            {
                // Only a full build replaces the cache, so a short call cannot leave StoryFacts
                // incomplete.
                HashSet<string> used = NpcPhrases.StoryEnd();
                if (full)
                {
                    a.StoryFacts = used;
                    a.StoryFactsOf = made;
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Only generated NPCs with a marker have a secret; the theme name is mixed into the seed,
        /// giving one fixed phrase.
        /// </summary>
        internal static string Secret(NpcActor a)
        {
            if (a == null || a.Def == null || !a.Def.Generated || a.Zdo == null || NpcLocker.Text(a.Zdo, KStory, "").Length == 0)
                return "";
            int seed = (int)NpcKit.Seed(a.Zdo) * -2048144777;
            return NpcPhrases.ComposeSteady(a, "story_secret", seed ^ "story_secret".GetStableHashCode()) ?? "";
        }

        /// <summary>
        /// Each theme's hash is mixed into the seed so that different themes do not share a phrase
        /// choice; empty phrases are skipped.
        /// </summary>
        private static void Piece(StringBuilder sb, NpcActor a, string theme, int seed)
        {
            string phrase = NpcPhrases.ComposeSteady(a, theme, seed ^ theme.GetStableHashCode());
            if (!string.IsNullOrEmpty(phrase))
                sb.Append(phrase).Append(' ');
        }
    }
}
