/*
 * Keeps, for each story NPC, named sets of spots it moves between, and turns the current set into
 * places for NpcActor. The chosen set name lives in world text under live_<who> and defaults to
 * home. Parse reads one spot line, and Why checks a set name against a person's spots. Places
 * filters the current set's spots by hour, distance from home and presence, then adds a fetch
 * place when the person carries a prop that is lying somewhere.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // Де живе герой сюжету: набір місць (spot), за якими ходить NpcActor.
    internal static class StoryLife
    {
        internal const string Default = "home";
        internal const string Usage = "npc <хто> live <набір місць>";

        /// <summary>
        /// HourFrom below 0 means no hours limit; Min and Max come from stay, Want from want.
        /// </summary>
        internal sealed class Spot
        {
            public string Set = "";
            public string Thing = "";
            public string By = "";
            public string Kind = "";
            public bool Sit;
            public string Clip = "";
            public string From = "";
            public string Out = "";
            public float HourFrom = -1f;
            public float HourTo = -1f;
            public float Min;
            public float Max;
            public float Want;
        }

        private static string Key(string who) { return "live_" + who; }

        internal static string SetOf(string who)
        {
            string s = StoryWorld.Text(Key(who));
            return string.IsNullOrEmpty(s) ? Default : s;
        }

        internal static void Set(string who, string set)
        {
            StoryWorld.SetText(Key(who), set);
        }

        private static StoryPeople.Person Of(string npc)
        {
            foreach (StoryPeople.Person p in StoryPeople.All) if (p.Npc == npc) return p;
            return null;
        }

        private static readonly char[] Spaces = new char[] { ' ', '\t' };

        /// <summary>
        /// Returns null when the person has spots in that set, otherwise a message for the console.
        /// </summary>
        internal static string Why(string who, string set)
        {
            StoryPeople.Person p = Of(who);
            if (p == null) return "npc live: «" + who + "» не людина сюжету (assets/story/people)";
            foreach (Spot s in p.Spots) if (s.Set == set) return null;
            return "npc live: у «" + who + "» нема місць «" + set + "»";
        }

        /// <summary>
        /// Line form is set, thing, optional by place, then kind, followed by sit, clip, from, out,
        /// hours, stay and want in any order, each but sit with a value, e.g. home bench by door
        /// &lt;kind&gt; sit hours 8-20. by is taken only when two more fields follow it; otherwise
        /// by is read as the kind. An unknown word, a missing value, or both sit and clip fail with
        /// why set.
        /// </summary>
        internal static Spot Parse(string v, out string why)
        {
            why = null;
            string[] f = v.Split(Spaces, System.StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 3) { why = "spot: <набір> <місце> <вид> …"; return null; }
            Spot s = new Spot { Set = f[0], Thing = f[1] };
            int i = 2;
            if (f[i] == "by" && i + 2 < f.Length) { s.By = f[i + 1]; i += 2; }
            s.Kind = f[i++];
            if (!NpcPlaces.Kinds.ContainsKey(s.Kind)) { why = "нема виду «" + s.Kind + "»"; return null; }
            while (i < f.Length)
            {
                if (f[i] == "sit") { s.Sit = true; i++; continue; }
                if (i + 1 >= f.Length) { why = "«" + f[i] + "» без значення"; return null; }
                string w = f[i + 1];
                switch (f[i])
                {
                    case "clip": s.Clip = w; break;
                    case "from": s.From = w; break;
                    case "out": s.Out = w; break;
                    case "hours":
                        if (!Range(w, out s.HourFrom, out s.HourTo)) { why = "погані години «" + w + "»"; return null; }
                        break;
                    case "stay":
                        if (!Range(w, out s.Min, out s.Max)) { why = "поганий час «" + w + "»"; return null; }
                        break;
                    case "want":
                        if (!float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out s.Want)) { why = "погане число «" + w + "»"; return null; }
                        break;
                    default: why = "невідоме слово «" + f[i] + "»"; return null;
                }
                i += 2;
            }
            if (s.Sit && s.Clip.Length > 0) { why = "або sit, або clip"; return null; }
            return s;
        }

        /// <summary>
        /// Splits at the first dash, which must not be the first character: 8-20 gives 8 and 20,
        /// while a leading minus fails.
        /// </summary>
        private static bool Range(string v, out float a, out float b)
        {
            a = b = 0f;
            int d = v.IndexOf('-');
            return d > 0 && float.TryParse(v.Substring(0, d), NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                        && float.TryParse(v.Substring(d + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out b);
        }

        /// <summary>
        /// Start is inclusive, end exclusive: 22-6 accepts 23 and 3 but not 6.
        /// </summary>
        private static bool InHours(Spot s, float hour)
        {
            if (s.HourFrom < 0f) return true;
            if (s.HourFrom <= s.HourTo) return hour >= s.HourFrom && hour < s.HourTo;
            return hour >= s.HourFrom || hour < s.HourTo;   // 22-6 — через північ
        }

        /// <summary>
        /// The stand point is worked out from the by place if it resolves, else from the NPC's own
        /// position; if StandBy finds none, a point 1.5 m to the side of the thing is used.
        /// </summary>
        private static Vector3 Stand(Spot s, Vector3 at, Vector3 me, bool clip)
        {
            Vector3 from = me;
            Vector3 by;
            if (s.By.Length > 0 && StoryWhere.Find(s.By, out by)) from = by;
            if (!StoryWhere.StandBy(s.Thing, from, at, clip, out by)) return NpcPlaces.Side(at, from, 1.5f);
            return by;
        }

        /// <summary>
        /// Spots and fetch points farther than this from home, on the ground plane, are skipped.
        /// </summary>
        internal static float Reach = 50f;

        /// <summary>
        /// Returns null for a non-story NPC, or one with no spots and no carry.
        /// </summary>
        internal static List<NpcPlaces.Place> Places(NpcActor a)
        {
            StoryPeople.Person p = Of(a.Id);
            if (p == null || (p.Spots.Count == 0 && p.Carry == null)) return null;
            string set = SetOf(a.Id);
            // Game clock shifted by the persona's Chrono and wrapped to 0..24: day fraction 0.25
            // with Chrono 2 gives hour 4. Without EnvMan it is noon.
            float hour = EnvMan.instance != null ? Mathf.Repeat(EnvMan.instance.GetDayFraction() * 24f - NpcPersona.Of(a).Chrono, 24f) : 12f;
            Vector3 home = NpcRules.Home(a);
            Vector3 me = a.transform.position;
            List<NpcPlaces.Place> res = NpcPlaces.Begin();
            foreach (Spot s in p.Spots)
            {
                if (s.Set != set || !InHours(s, hour)) continue;
                Vector3 at;
                if (!StoryWhere.Standing(s.Thing, out at)) continue;
                if (Utils.DistanceXZ(at, home) > Reach) continue;
                if (LocState.Absent(StoryWhere.Piece(s.Thing))) continue;
                bool clip = s.Clip.Length > 0;
                // Copies fixed for the Stand lambda, which runs later with the NPC's position at
                // that time.
                Spot spot = s;
                Vector3 thing = at;
                NpcPlaces.Place pl = NpcPlaces.Spot(s.Kind, NpcPlaces.Side(at, me, 1.5f), at + Vector3.up * 0.5f, at);
                pl.Stand = () => Stand(spot, thing, a.transform.position, clip);
                pl.Sit = s.Sit;
                pl.Extra = s.Want;
                pl.Min = s.Min;
                pl.Max = s.Max;
                pl.Clip = s.Clip;
                pl.From = s.From;
                pl.Out = s.Out;
                // Clip spots need an exact stand point.
                pl.Exact = clip;
            }
            if (p.Carry != null)
            {
                Quaternion rot;
                bool inside;
                // A prop lying inside is fetched only when MayFetch allows it.
                if (StoryProps.Lying(a, out Vector3 lie, out rot, out inside) && (!inside || StoryProps.MayFetch(a)))
                {
                    if (Utils.DistanceXZ(lie, home) <= Reach)
                    {
                        NpcPlaces.Place fetch = NpcPlaces.Spot("fetch", NpcPlaces.Side(lie, me, 0.6f), lie + Vector3.up * 0.3f, lie);
                        StoryProps.Ask carry = p.Carry;
                        fetch.Stand = () => NpcPlaces.Side(lie, a.transform.position, 0.6f);
                        fetch.Exact = true;
                        fetch.Extra = StoryProps.FetchWant;
                        // Runs when the NPC reaches the fetch place, and picks the prop up.
                        fetch.There = who => StoryProps.PickUp(who, carry, true);
                    }
                }
            }
            return res;
        }
    }
}
