/*
 * Tracks when each player was last near a resident or hired NPC and, after a long enough absence,
 * lets that NPC recount what it remembered about the player during the gap. Tick samples nearby
 * players now and then and keeps, for each player, the time they were last near plus the latest
 * absence window, stored as text in the NPC's locker. Window, News and Text read that record back
 * to choose up to Most memory entries to voice, and Told marks them as said. Wire hooks all of
 * this into ticking, unloading, talk words, deeds and story conditions, and Sources lets other
 * code add its own lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    internal static class NpcAway
    {
        /// <summary>
        /// Locker key under which the per-player nearness record is stored as text.
        /// </summary>
        internal static readonly int KAway = StringExtensionMethods.GetStableHashCode("RavenWatch_npcAway");

        /// <summary>
        /// Upper bound on how many memory entries News returns for one telling.
        /// </summary>
        internal static int Most = 3;

        /// <summary>
        /// Extra line providers: Has and Text ask each Line for text, and Told calls each Told
        /// callback after the news is delivered.
        /// </summary>
        internal static readonly List<Source> Sources = new List<Source>();

        /// <summary>
        /// Floor for AwayMin, in the same time units as NpcRescue.Now.
        /// </summary>
        internal static float AwayLeast = 900f;

        /// <summary>
        /// Horizontal (XZ) distance within which a player counts as near the NPC.
        /// </summary>
        internal static float Near = 60f;

        /// <summary>
        /// Base seconds between Tick scans for one NPC, jittered by 0.8 to 1.2 so that NPCs do not
        /// all scan in the same frame.
        /// </summary>
        internal static float LookEvery = 30f;

        /// <summary>
        /// Least time since a player was last recorded as near before Tick updates that player's
        /// record again, so a player who stays close is rewritten only now and then.
        /// </summary>
        internal static float Mark = 600f;
        /// <summary>
        /// Per-NPC Time.time before which Tick does nothing; in memory only, and dropped by Forget
        /// when the NPC unloads.
        /// </summary>
        private static readonly Dictionary<NpcActor, float> NextLook = new Dictionary<NpcActor, float>();

        internal sealed class Source
        {
            public Func<NpcActor, Player, string> Line;
            public Action<NpcActor, Player> Told;
        }

        /// <summary>
        /// Memory kinds never told as away news: kinds flagged Yours, "settled", and any kind
        /// starting with "tale_" or "arc_".
        /// </summary>
        private static bool Skipped(string kind)
        {
            NpcMemory.Kind k = NpcMemory.KindOf(kind);
            if (k != null && k.Yours)
                return true;
            return kind == "settled" || kind.StartsWith("tale_", StringComparison.Ordinal) || kind.StartsWith("arc_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Least absence that counts as being away: a third of the day length, but never below
        /// AwayLeast. With the 1800 fallback this is max(900, 600) = 900; with a 3600-second day it
        /// is 1200.
        /// </summary>
        internal static float AwayMin
        {
            get
            {
                float day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
                return Mathf.Max(AwayLeast, day / 3f);
            }
        }

        /// <summary>
        /// Time excluded by NpcClock.Skipped is left out of the gap. For example, since 1000, now
        /// 3000 and 500 skipped gives 1500, which is at least the default 900, so this counts as
        /// away.
        /// </summary>
        private static bool Away(long since, long now)
        {
            return now - since - NpcClock.Skipped(since, now) >= (long)AwayMin;
        }

        /// <summary>
        /// Parses "player=near,from,to;" entries. Returns null when the locker holds no value at
        /// all, and an empty map for an empty string; any part that fails to parse is dropped
        /// without error.
        /// </summary>
        private static Dictionary<long, Seen> Read(NpcActor a)
        {
            Dictionary<long, Seen> map = new Dictionary<long, Seen>();
            string text = NpcLocker.Get(a, KAway);
            if (string.IsNullOrEmpty(text))
                return text == null ? (Dictionary<long, Seen>)null : map;
            foreach (string part in text.Split(';'))
            {
                int eq = part.IndexOf('=');
                string[] v = eq > 0 ? part.Substring(eq + 1).Split(',') : null;
                Seen s = new Seen();
                if (v != null && v.Length >= 3 && long.TryParse(part.Substring(0, eq), NumberStyles.Integer, CultureInfo.InvariantCulture, out long who)
                    && long.TryParse(v[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Near)
                    && long.TryParse(v[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out s.From)
                    && long.TryParse(v[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out s.To))
                    map[who] = s;
            }
            return map;
        }

        /// <summary>
        /// Runs from NpcActor.Ticks. The timer is set before the ownership and role checks, so NPCs
        /// that fail those checks are throttled as well.
        /// </summary>
        internal static void Tick(NpcActor a)
        {
            if (NextLook.TryGetValue(a, out float next) && Time.time < next)
                return;
            // Keeps the timer map bounded; clearing it only makes every NPC eligible for an
            // immediate scan.
            if (NextLook.Count > 256)
                NextLook.Clear();
            NextLook[a] = Time.time + LookEvery * UnityEngine.Random.Range(0.8f, 1.2f);
            if (!a.Owned || (!NpcResident.Is(a) && !NpcTalk.Hired(a)))
                return;
            Dictionary<long, Seen> seen = null;
            long now = (long)NpcRescue.Now;
            bool stale = false;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || Utils.DistanceXZ(p.transform.position, a.transform.position) > Near)
                    continue;
                if (seen == null)
                {
                    // The locker is read lazily, only once a player is actually near; a null
                    // record ends the scan without writing anything.
                    seen = Read(a);
                    if (seen == null)
                        return;
                }
                long who = p.GetPlayerID();
                // A player seen for the first time gets only a Near time, so From and To stay 0
                // and Window reports no absence yet.
                if (!seen.TryGetValue(who, out Seen s))
                {
                    seen[who] = new Seen { Near = now };
                    stale = true;
                    continue;
                }
                // Within Mark of the last sighting the record is left alone, so Near moves forward
                // at most once per Mark.
                if (now - s.Near < Mark)
                    continue;
                // A long enough gap becomes the new absence window, replacing any earlier one;
                // after a short gap only Near is advanced.
                if (Away(s.Near, now))
                {
                    s.From = s.Near;
                    s.To = now;
                }
                s.Near = now;
                stale = true;
            }
            if (!stale)
                return;
            // Only the MostPlayers (8) most recently near players are written back, newest first,
            // so older players drop out of the record.
            List<KeyValuePair<long, Seen>> keep = new List<KeyValuePair<long, Seen>>(seen);
            keep.Sort((x, y) => y.Value.Near.CompareTo(x.Value.Near));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < keep.Count && i < MostPlayers; i++)
                sb.Append(keep[i].Key.ToString(CultureInfo.InvariantCulture)).Append('=').Append(keep[i].Value.Near.ToString(CultureInfo.InvariantCulture)).Append(',').Append(keep[i].Value.From.ToString(CultureInfo.InvariantCulture)).Append(',').Append(keep[i].Value.To.ToString(CultureInfo.InvariantCulture)).Append(';');
            NpcLocker.Set(a, KAway, sb.ToString());
        }

        internal static void Forget(NpcActor a)
        {
            NextLook.Remove(a);
        }

        /// <summary>
        /// Gives the span to report. If the player has been gone long enough since their last
        /// sighting, the span runs from that sighting to now; otherwise it is the stored From/To
        /// window, valid only when To is set.
        /// </summary>
        private static bool Window(NpcActor a, long player, out long from, out long to)
        {
            from = to = 0;
            Dictionary<long, Seen> seen = Read(a);
            if (seen == null || !seen.TryGetValue(player, out Seen s))
                return false;
            long now = (long)NpcRescue.Now;
            if (Away(s.Near, now))
            {
                from = s.Near;
                to = now;
                return true;
            }
            from = s.From;
            to = s.To;
            return to > 0;
        }

        /// <summary>
        /// Entries qualify if they fall after from and up to to, come after the last away telling,
        /// are not Skipped, have a phrase theme, are not personal unless the NPC trusts the player
        /// and is not angry, and were not voiced lately.
        /// </summary>
        private static List<NpcMemory.Entry> News(NpcActor a, Player p)
        {
            List<NpcMemory.Entry> list = new List<NpcMemory.Entry>();
            long who = p.GetPlayerID();
            if (!Window(a, who, out long from, out long to))
                return list;
            long told = NpcTalk.AwayToldAt(a, p);
            bool trusted = NpcAttitude.Of(a, who) >= NpcVoice.Trusted && !NpcPatience.Angry(a);
            foreach (NpcMemory.Entry e in NpcMemory.About(a, who))
            {
                if (e.At <= from || e.At > to || e.At <= told || Skipped(e.Kind))
                    continue;
                string theme = Theme(a, e.Kind);
                if (theme == null)
                    continue;
                NpcVoice.Group g = NpcVoice.GroupOf("mem_" + e.Kind);
                if (g != null && g.Personal && !trusted)
                    continue;
                if (NpcTalk.ToldLately(a, p, "mem_" + e.Kind))
                    continue;
                list.Add(e);
            }
            // Entries with a higher Weight come first, newer ones break ties, and the list is then
            // cut to Most.
            list.Sort((x, y) =>
            {
                int w = Weight(y.Kind).CompareTo(Weight(x.Kind));
                return w != 0 ? w : y.At.CompareTo(x.At);
            });
            if (list.Count > Most)
                list.RemoveRange(Most, list.Count - Most);
            return list;
        }

        /// <summary>
        /// Kinds unknown to NpcMemory get a middle weight of 5.
        /// </summary>
        private static float Weight(string kind)
        {
            NpcMemory.Kind k = NpcMemory.KindOf(kind);
            return k != null ? k.Weight : 5f;
        }

        /// <summary>
        /// Prefers an away-specific phrase set and falls back to the general memory set; null means
        /// the NPC has no way to voice this kind.
        /// </summary>
        private static string Theme(NpcActor a, string kind)
        {
            if (NpcPhrases.Has(a, "away_" + kind))
                return "away_" + kind;
            return NpcPhrases.Has(a, "mem_" + kind) ? "mem_" + kind : null;
        }

        /// <summary>
        /// Same sources as Text, but it stops at the first non-empty Line and runs News only if
        /// none gave text.
        /// </summary>
        internal static bool Has(NpcActor a, Player p)
        {
            if (a == null || p == null)
                return false;
            for (int i = 0; i < Sources.Count; i++)
            {
                if (Sources[i].Line != null && !string.IsNullOrEmpty(Sources[i].Line(a, p)))
                    return true;
            }
            return News(a, p).Count > 0;
        }

        /// <summary>
        /// Source lines come first, then one phrase per news entry, and the away_intro phrase is
        /// placed in front when it exists. A fixed localized reply is used when nothing applies.
        /// </summary>
        internal static string Text(NpcActor a, Player p)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Sources.Count; i++)
            {
                string line = Sources[i].Line != null ? Sources[i].Line(a, p) : null;
                if (!string.IsNullOrEmpty(line))
                    sb.Append(line).Append(' ');
            }
            List<NpcMemory.Entry> list = News(a, p);
            for (int i = 0; i < list.Count; i++)
            {
                string text = NpcPhrases.Compose(a, Theme(a, list[i].Kind), p);
                if (!string.IsNullOrEmpty(text))
                    sb.Append(text).Append(' ');
            }
            if (sb.Length == 0)
                return a.Form(Lang.T("Та нічого особливого."));
            string intro = NpcPhrases.Compose(a, "away_intro", p);
            return (string.IsNullOrEmpty(intro) ? "" : intro + " ") + sb.ToString().Trim();
        }

        /// <summary>
        /// News is gathered before NpcTalk.AwayTold is called, so the kinds marked here match the
        /// list that Text would build.
        /// </summary>
        private static void Told(NpcActor a, Player p)
        {
            List<NpcMemory.Entry> list = News(a, p);
            for (int i = 0; i < list.Count; i++)
                NpcTalk.MarkTold(p, a, "mem_" + list[i].Kind);
            for (int i = 0; i < Sources.Count; i++)
            {
                if (Sources[i].Told != null)
                    Sources[i].Told(a, p);
            }
            NpcTalk.AwayTold(a, p);
        }

        /// <summary>
        /// Connects the module to NPC ticking and unloading, the {away} text token and the awaytold
        /// deed, then registers the story condition.
        /// </summary>
        internal static void Wire()
        {
            NpcActor.Ticks.Add(Tick);
            NpcActor.Unloaded.Add(Forget);
            NpcTalk.Words["{away}"] = Text;
            NpcTalk.Deeds["awaytold"] = (a, p, w) => Told(a, p);
            Register();
        }

        /// <summary>
        /// The flag keeps the awaynews condition from being registered twice if this runs more than
        /// once.
        /// </summary>
        internal static void Register()
        {
            if (_registered)
                return;
            _registered = true;
            StoryCond.Register("awaynews", new StoryCond.Kind
            {
                Usage = "awaynews   (йому є що розповісти про час, поки тебе не було)",
                Test = (p, w) => Has(NpcTalk.Him, p),
            });
        }

        /// <summary>
        /// One player's record: Near is the last sighting, and From/To is the latest absence
        /// window, with To equal to 0 when there is none.
        /// </summary>
        private sealed class Seen
        {
            public long Near;
            public long From;
            public long To;
        }

        private static bool _registered;
        private const int MostPlayers = 8;
    }
}
