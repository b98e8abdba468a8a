using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    // What kind of thing a person feels since a moment they cannot stop
    // thinking about. Afraid of what just came out of the dark, fond of the
    // man who just won the game, awed, grieving. A feeling colours the hour
    // for a while: how strong the mood word runs (NpcGait), whether a worded
    // line is preferred (NpcPhrases), whether the person turns toward what
    // scared them, and a move and a line when it begins. What the feeling is
    // about is a place, remembered on the character, so it reads the same on
    // a host and on a dedicated server and survives a reboot. Time decides:
    // past its time everything here goes away and nobody is owed a line.
    internal static class NpcFeel
    {
        internal const string Fright = "fright";
        internal const string Joy = "joy";
        internal const string Awe = "awe";
        internal const string Grief = "grief";

        private const string Whose = "feel";

        private static readonly int KFeel = StringExtensionMethods.GetStableHashCode("RavenWatch_npcFeel");

        // Which of two to keep: the stronger wins, and while the stronger
        // lasts the weaker is not let back in.
        private static readonly Dictionary<string, int> Rank = new Dictionary<string, int>()
        {
            { Joy, 1 }, { Awe, 2 }, { Grief, 3 }, { Fright, 4 },
        };

        // Within their own strength a feeling shows through the mood word
        // the way joy already does: strong, it opens wide; faint, it is
        // never read at all.
        internal static float FadeShare = 0.3f;

        // How long looking at what the fear came out of is worth, and how
        // long a feeling may be doubled by being felt again.
        internal static float LookFor = 4f;
        internal static float Longest = 2f;
        internal static float Refresh = 0.4f;

        internal static readonly Dictionary<string, string> Moves = new Dictionary<string, string>()
        {
            { Fright, "step_back" },
            { Joy, "fire_laugh_l|fire_laugh_r" },
        };

        private static readonly Dictionary<NpcActor, float> Looking =
            new Dictionary<NpcActor, float>();

        // Within this of where `npc_hit` happened, a person is frightened by
        // it too, even when they were not the one hit.
        internal static float HitNear = 15f;

        internal static void Feel(NpcActor a, string kind, float seconds, Vector3 at, bool look = false)
        {
            // Only the owner writes the feeling, and an unknown kind is dropped before anything is
            // stored or logged.
            if (a == null || !a.Owned || a.Zdo == null || !Rank.ContainsKey(kind)) return;

            double now = NpcRescue.Now;

            string was; float left, whole; Vector3 wasAt;
            // A different, stronger feeling still running keeps out a weaker one; an equal or
            // stronger kind replaces it.
            if (Read(a, out was, out left, out whole, out wasAt) && was != kind &&
                Rank[was] > Rank[kind]) return;

            if (was == kind)
            {
                // Feeling the same thing again adds half its length to what is left, capped at
                // Longest times it: 10 s left plus a 20 s fright gives min(20, 40) = 20 s.
                float upTo = Mathf.Min(left + seconds * 0.5f, seconds * Longest);
                // A repeat that would add less than Refresh of its length (8 s for a 20 s fright)
                // is ignored, so a burst of hits does not rewrite the record each time.
                if (upTo - left < seconds * Refresh) return;
                seconds = Mathf.Max(seconds, upTo);
            }

            // Stored as "kind until whole x y z" in invariant culture so every machine parses it
            // alike; until is on the NpcRescue.Now clock, which lets it outlast a reboot.
            a.Zdo.Set(KFeel, kind + " " +
                (now + seconds).ToString("0", CultureInfo.InvariantCulture) + " " +
                seconds.ToString("0", CultureInfo.InvariantCulture) + " " + Npcs.V(at));

            if (look)
            {
                a.Order("lookat " + Npcs.V(at), NpcMind.Layer.Whim, Whose);
                Looking[a] = Time.time + LookFor;
            }

            Npcs.Log(a.Id + ": feels " + kind + " for " + seconds.ToString("0") + " s");

            // A move and a line come only when the kind changes, not when the same feeling is
            // lengthened.
            if (was != kind) React(a, kind);
        }

        internal static string Variant(NpcActor a, Player to, string theme)
        {
            string kind; float strength;
            // Only a greeting picks a feeling's own line, and only while the feeling runs at least
            // at 0.3 strength.
            if (theme != "see_player" || !Of(a, out kind, out strength) || strength < 0.3f)
                return null;
            return NpcPhrases.Has(a, "feel_" + kind + "_greet") ? "feel_" + kind + "_greet" : null;
        }

        // The kind and how strong, for bodies and gaits to show or ignore.
        internal static bool Of(NpcActor a, out string kind, out float strength)
        {
            kind = "";
            strength = 0f;
            float left, whole;
            Vector3 at;
            if (!Read(a, out kind, out left, out whole, out at)) return false;
            // Strength stays full until the last FadeShare of the whole time, then falls to zero:
            // with 60 s whole and 9 s left, 9 / 18 = 0.5.
            strength = Mathf.Clamp01(left / Mathf.Max(1f, FadeShare * whole));
            return true;
        }

        private static bool Read(NpcActor a, out string kind, out float left, out float whole, out Vector3 at)
        {
            kind = "";
            left = 0f;
            whole = 1f;
            at = Vector3.zero;
            string r = (a != null && a.Zdo != null) ? a.Zdo.GetString(KFeel, "") : "";
            if (r.Length == 0) return false;
            string[] p = r.Split(' ');
            double until;
            // A form without the place is not read at all.
            if (p.Length < 6 ||
                !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out whole) ||
                !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out until))
                return false;
            // Left is counted against the stored end, so a record whose end has passed reads as no
            // feeling at all.
            left = (float)(until - NpcRescue.Now);
            if (left <= 0f || !Rank.ContainsKey(p[0])) return false;
            kind = p[0];
            float ax, ay, az;
            // A place that fails to parse leaves the zero vector, but the feeling itself still
            // counts.
            if (float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out ax) &&
                float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out ay) &&
                float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out az))
                at = new Vector3(ax, ay, az);
            return true;
        }

        // Once seated a person is left alone; the step-back holds them still
        // for the length of its clip, so it ends on time.
        private static void React(NpcActor a, string kind)
        {
            NpcMind m = a.Mind;

            // A trait's own answer to this mood, when it has one, otherwise
            // the shared one a temperament without a name of its own still
            // has.
            string move = NpcNature.Reaction(a, kind);
            if (move == null) Moves.TryGetValue(kind, out move);

            // Only when nothing at Work or above is in charge, the person is not seated, and the
            // body is free to play a clip.
            if (a.Body != null && m != null && m.NowLayer < NpcMind.Layer.Work && !m.SeatedNow &&
                a.Body.ClipFree && move != null)
            {
                string[] set = move.Split('|');
                // A move may list choices split by '|', one picked at random.
                string w = set[UnityEngine.Random.Range(0, set.Length)];
                PAnimClip cl = BodyClips.Find(w);
                // Only fright holds the person still, and only for the length of the clip that
                // actually started.
                if (a.Body.Clip(w, 0f) && kind == Fright && cl != null) m.Still(cl.Length);
            }

            if (kind == Fright || kind == Grief) NpcNature.Comfort(a);

            // The line goes to the nearest player within 15 m; with nobody there or the voice
            // busy, nothing is said.
            Player to = Player.GetClosestPlayer(a.transform.position, 15f);
            if (to == null || !NpcVoice.Free(a)) return;
            string line = NpcPhrases.Compose(a, "feel_" + kind, to);
            if (!string.IsNullOrEmpty(line)) a.Say(line, to, NpcActor.Voice.Unasked);
        }

        internal static void Tick(NpcActor a)
        {
            float until;

            if (Looking.TryGetValue(a, out until) && Time.time >= until)
            {
                Looking.Remove(a);
                a.Order("look none", NpcMind.Layer.Whim, Whose);
            }

            // Clearing an expired record here keeps stale text from being read again on every
            // tick.
            if (a.Zdo == null || a.Zdo.GetString(KFeel, "").Length == 0) return;
            string k;
            float l, w;
            Vector3 p;
            // An unreadable or expired record is wiped to empty.
            if (!Read(a, out k, out l, out w, out p)) a.Zdo.Set(KFeel, "");
        }

        /// <summary>
        /// Drops the pending look so an unloaded actor is not kept in the table.
        /// </summary>
        internal static void Forget(NpcActor a) { Looking.Remove(a); }

        internal static void Tell(NpcActor a, string kind, float seconds)
        {
            if (a != null && Rank.ContainsKey(kind))
                a.Act("feel " + kind + " " + seconds.ToString("0", CultureInfo.InvariantCulture));
        }

        internal static void Wire()
        {
            NpcActor.Ticks.Add(Tick);
            NpcActor.Unloaded.Add(Forget);

            NpcPhrases.Variants.Add(Variant);

            NpcGait.Moods.Add(delegate(NpcActor a, Dictionary<string, float> into) {
                string k; float s;
                if (Of(a, out k, out s)) NpcGait.Wish(into, k, s);
            });

            // Sent by the local clock first and said over afterwards, so
            // whoever misses one lands on the feeling everyone else has.
            NpcActor.Acts[Whose] = delegate(NpcActor a, string[] w) {
                float seconds;
                if (w.Length > 2 && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                    Feel(a, w[1], seconds, a.transform.position, false);
            };

            StoryBus.Listen("NpcFeel", delegate(StoryEvent e) {
                if (e.Name == "npc_hit" && e.HasAt)
                {
                    foreach (NpcActor a in NpcActor.Live)
                    {
                        if (a == null || !a.Owned) continue;
                        float d = Vector3.Distance(a.transform.position, e.At);
                        // The one hit, within 3 m of the blow, fears twice as long; others nearby
                        // fear for 20 s and turn toward the spot.
                        if (a.Id == e.Arg && d < 3f) Feel(a, Fright, 40f, e.At, false);
                        else if (d < HitNear) Feel(a, Fright, 20f, e.At, true);
                    }
                }
                else if (e.Name.StartsWith("npc_remember_news_boss_", StringComparison.Ordinal))
                {
                    // Only the named person, and when a place is given, only within 2 m of it, and
                    // only one of them.
                    foreach (NpcActor a in NpcActor.Live)
                        if (a != null && a.Owned && a.Id == e.Arg &&
                            (!e.HasAt || (a.transform.position - e.At).sqrMagnitude < 4f))
                        { Feel(a, Joy, 90f, a.transform.position, false); break; }
                }
            });
        }
    }
}
