/*
 * Decides whether a passing encounter between the local player and another player should set off a
 * short exchange between their ravens, then builds, broadcasts and plays it. Seen runs on each
 * sighting and tracks per-pair state in Last, Inside and PairAt. Once an encounter passes the
 * range, pause, speed and chance gates, Throw chooses a speaker and listener, and Theme picks the
 * topic. Send serializes the same ravens and lines for other clients, whose OnPass rebuilds and
 * checks them before handing them to Show. Show gates on distance to the local player and starts
 * the Play coroutine, which shows the lines one after another.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // A word in passing: when two players run past each other, one raven drops a
    // line to the other player's raven, and now and then the other one replies.
    //
    // Theme, checked in order (most with a chance):
    //   the addressed player is badly hurt                     : "hurt"
    //   the addressed raven has a nickname                     : "nick"
    //   the addressed raven sits alone on the shoulders        : "alone"
    //   the addressed player holds a weapon                    : "weapon"
    //   rain or storm                                          : "wet"
    //   both ravens are of the same kind                       : "kin"
    //   night                                                  : "night"
    //   they have talked a lot / never before                  : "pals" / "stranger"
    //   both run the same way / against each other             : "race" / "toward"
    //   only the addressed one runs / otherwise                : "rush" / "lead"
    //
    // A reply picks its ^theme lines. Each pair and any pair wait a while before
    // the next word; the lines are sent to the other players as well.
    internal static class PassTalk
    {
        /// <summary>
        /// Runtime switches: Chance is the roll once a running pass qualifies, and PairMinutes is
        /// multiplied by AnyPause, so 10 gives a 600-second wait per pair.
        /// </summary>
        internal static bool Enabled = true;
        internal static float Chance = 0.30f;
        internal static float PairMinutes = 10f;

        /// <summary>
        /// Where and when the other player was last seen; the next call uses it to estimate that
        /// player's speed.
        /// </summary>
        private struct Sighting
        {
            public Vector3 Pos;
            public float At;
        }

        /// <summary>
        /// Last sighting per pair id, overwritten on every call to Seen.
        /// </summary>
        private static readonly Dictionary<long, Sighting> Last = new Dictionary<long, Sighting>();
        /// <summary>
        /// Pair ids already counted as in earshot during the current stay, so one approach produces
        /// at most one attempt.
        /// </summary>
        private static readonly HashSet<long> Inside = new HashSet<long>();
        /// <summary>
        /// Time of the last exchange per pair, set by Throw or Shared and compared against
        /// PairMinutes * AnyPause.
        /// </summary>
        private static readonly Dictionary<long, float> PairAt = new Dictionary<long, float>();

        /// <summary>
        /// Starts far in the past so the first exchange after load is not held back by AnyPause.
        /// </summary>
        private static float _lastAny = -999f;

        private const float Range = 8f;             // metres: close enough to make out words
        private const float Fast = 3.5f;            // m/s either side: moving, not ambling
        private const float AnyPause = 60f;         // seconds between passing talks, any pair
        private const float BackChance = 0.30f;     // a reply comes now and then

        // called on each sighting of another player
        internal static void Seen(Player p, Player o, long id, float d, float now,
            bool owed)
        {
            if (!Enabled || !CrossTalk.Decides(p, o)) return;
            // A sighting within the last 1.6 s counts as continuous tracking; without one the
            // speed of o cannot be estimated.
            bool had = Last.TryGetValue(id, out Sighting prev) && now - prev.At < 1.6f;
            Vector3 whereO = o.transform.position;
            Last[id] = new Sighting { Pos = whereO, At = now };
            if (!had) Inside.Remove(id);            // a fresh sighting after a gap
            if (d > Range) { Inside.Remove(id); return; }
            // The id is claimed before the pause and chance checks below, so a rejected encounter
            // is not retried until the pair leaves Range or goes unseen for 1.6 s.
            if (!Inside.Add(id)) return;            // once, when they come into earshot
            if (owed || Senses.OnShip) return;      // outgoing talk waiting, or on a ship
            if (now - _lastAny < AnyPause) return;
            if (PairAt.TryGetValue(id, out float pat) &&
                now - pat < PairMinutes * AnyPause) return;   // this pair talks now and then
            // Only horizontal speed counts, so jumping or falling does not make a player look like
            // they are running.
            Vector3 vP = p.GetVelocity(); vP.y = 0f;
            // The divisor is at least 0.5 s: moving 1 m in 0.2 s gives 2 m/s, not 5 m/s. On a
            // first sighting o is treated as standing still.
            Vector3 vO = had
                ? (whereO - prev.Pos) / Mathf.Max(0.5f, now - prev.At)
                : Vector3.zero;
            vO.y = 0f;
            bool runP = vP.magnitude >= Fast;
            bool runO = vO.magnitude >= Fast;
            if (!runP && !runO) return;
            if (Random.value >= Chance) return;
            if (Senses.Ready && Senses.Fight) return;
            // A dot product above 0.5 means the headings are less than 60 degrees apart; it is
            // only tested when both are running.
            bool sameWay = runP && runO && Vector3.Dot(vP.normalized, vO.normalized) > 0.5f;
            Throw(p, o, id, runP, runO, sameWay);
        }

        // starts this pair's pause
        internal static void Shared(long id)
        {
            // Lets another part of the program start this pair's pause. Note that it uses
            // Time.time.
            PairAt[id] = Time.time;
        }

        private static void Throw(Player p, Player o, long id,
            bool iRun, bool theyRun, bool sameWay)
        {
            if (Plugin.Instance == null || Cozy.Quieted) return;
            List<CrossTalk.Who> mine = Ravens(p);
            List<CrossTalk.Who> theirs = Ravens(o);
            if (mine.Count == 0 || theirs.Count == 0) return;
            // Either side may speak first, and the running flags are swapped to match, so Theme
            // always sees speaker a and listener b.
            bool fromMe = Random.value < 0.5f;
            CrossTalk.Who a = Pick(fromMe ? mine : theirs);
            CrossTalk.Who b = Pick(fromMe ? theirs : mine);
            bool mineRuns = fromMe ? iRun : theyRun;
            bool theirsRuns = fromMe ? theyRun : iRun;
            string theme = Theme(p, o, a, b, mineRuns, theirsRuns, sameWay);
            List<CrossTalk.Line> lines = new List<CrossTalk.Line>();
            List<CrossTalk.Who> whos = new List<CrossTalk.Who> { a, b };
            string say = CrossTalk.Say(a, b, "x_pass_" + theme);
            // With no line for the theme, the method leaves before either pause is set, so a later
            // pass can try again.
            if (string.IsNullOrEmpty(say)) return;
            // Who and To index into whos: 0 is the speaker a and 1 is the listener b.
            lines.Add(new CrossTalk.Line { Who = 0, To = 1, Text = say });
            if (Random.value < BackChance)
            {
                // The reply receives the theme as an extra argument to Say, so it can answer the
                // opening line's topic.
                string back = CrossTalk.Say(b, a, "x_pass_back", theme);
                if (!string.IsNullOrEmpty(back)) lines.Add(new CrossTalk.Line { Who = 1, To = 0, Text = back });
            }
            // Both pauses start only once a line actually exists.
            PairAt[id] = Time.time;
            _lastAny = Time.time;
            Send(whos, lines);
            // The local copy is shown directly, because OnPass ignores messages from its own
            // session.
            Show(whos, lines);
        }

        // what the first raven talks about to the second
        private static string Theme(Player p, Player o, CrossTalk.Who a, CrossTalk.Who b,
            bool aRuns, bool bRuns, bool sameWay)
        {
            // Every check looks at the listener's player. The first passing check wins, so earlier
            // themes take precedence.
            Player he = b.P;
            // For hurt, nick and alone the roll runs only when the condition holds. For weapon,
            // wet and pals/stranger the roll comes first, so the condition is only evaluated when
            // the roll succeeds.
            if (he.GetHealthPercentage() < 0.35f && Roll(0.50f)) return "hurt";
            if (Nicks.Of(he, b.Munin, out _, out _, out Nicks.Kind nickKind) &&
                nickKind >= Nicks.Kind.Simple && Roll(0.45f)) return "nick";
            // The listener counts as alone when no model is found for the other raven on the same
            // shoulders.
            if (Shoulder.ModelOf(he, !b.Munin) == null && Roll(0.35f)) return "alone";
            if (Roll(BackChance) && AboutTalk.Held(he, out Skills.SkillType wp) != null &&
                wp != Skills.SkillType.Pickaxes) return "weapon";
            if (Roll(0.25f))
            {
                // Weather is read from the local player's surroundings, not the listener's.
                RavenTalk.Sky(Senses.Underground, Senses.Indoors, Senses.Biome,
                    out bool rain, out _, out bool storm, out _);
                if (rain || storm) return "wet";
            }
            if (a.Munin == b.Munin && Roll(0.25f)) return "kin";
            if (EnvMan.IsNight() && Roll(0.20f)) return "night";
            if (Roll(BackChance))
            {
                int met = CrossTalk.TalksWith(p, o);
                // One to four earlier talks matches neither case, so the method falls through to
                // the running themes.
                if (met >= 5) return "pals";
                if (met == 0) return "stranger";
            }
            // The fallback always returns a theme. For example, if the speaker runs and the
            // listener does not, the result is lead; if only the listener runs, it is rush.
            if (aRuns && bRuns) return sameWay ? "race" : "toward";
            return bRuns ? "rush" : "lead";
        }

        private static bool Roll(float chance) => Random.value < chance;

        /// <summary>
        /// Returns zero to two entries, one for each raven that CrossTalk.CanTalk allows, with the
        /// level floored at 1.
        /// </summary>
        private static List<CrossTalk.Who> Ravens(Player pl)
        {
            List<CrossTalk.Who> whos = new List<CrossTalk.Who>(2);
            for (int k = 0; k < 2; k++)
            {
                bool munin = k == 1;
                if (!CrossTalk.CanTalk(pl, munin)) continue;
                whos.Add(new CrossTalk.Who { P = pl, Munin = munin, Level = Mathf.Max(1, Shoulder.LevelOn(pl, munin)) });
            }
            return whos;
        }

        /// <summary>
        /// The list must not be empty; callers check Count first.
        /// </summary>
        private static CrossTalk.Who Pick(List<CrossTalk.Who> list) =>
            list[Random.Range(0, list.Count)];

        // word in passing on demand: throws a line pair now so a player can see it;
        // theme optional, otherwise a random one
        internal static string Force(Player p, string theme)
        {
            if (p == null || Plugin.Instance == null) return "Нема гравця.";
            string[] themes = { "rush", "lead", "toward", "race", "weapon", "night",
                "pals", "stranger", "nick", "kin", "alone", "hurt", "wet" };
            if (string.IsNullOrEmpty(theme) || System.Array.IndexOf(themes, theme) < 0)
                theme = themes[Random.Range(0, themes.Length)];
            Player other = null;
            // Picks the nearest other player with at least one raven, within 30 m.
            float best = 30f;
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == p || Ravens(o).Count == 0) continue;
                float d = Vector3.Distance(o.transform.position, p.transform.position);
                if (d < best) { best = d; other = o; }
            }
            List<CrossTalk.Who> mine = Ravens(p);
            List<CrossTalk.Who> theirs = other != null ? Ravens(other) : new List<CrossTalk.Who>();
            CrossTalk.Who a, b;
            if (theirs.Count > 0 && mine.Count > 0)
            {
                a = Pick(mine);
                b = Pick(theirs);
            }
            else if (mine.Count == 2)
            {
                a = mine[0];
                b = mine[1];
            }
            else
            {
                return "Потрібен гравець із воронами поруч або обидва твої ворони на плечах.";
            }
            List<CrossTalk.Who> whos = new List<CrossTalk.Who> { a, b };
            List<CrossTalk.Line> lines = new List<CrossTalk.Line>();
            string say = CrossTalk.Say(a, b, "x_pass_" + theme);
            if (string.IsNullOrEmpty(say)) return "Нема фраз для «" + theme + "».";
            lines.Add(new CrossTalk.Line { Who = 0, To = 1, Text = say });
            string back = CrossTalk.Say(b, a, "x_pass_back", theme);
            if (!string.IsNullOrEmpty(back)) lines.Add(new CrossTalk.Line { Who = 1, To = 0, Text = back });
            Send(whos, lines);
            Show(whos, lines);
            return "Слово мимохідь: " + theme + ". Теми: rush, lead, toward, race, weapon, night, pals, stranger, nick, kin, alone, hurt, wet.";
        }

        private const string Rpc = "RavenWatch_Pass";

        /// <summary>
        /// ZRoutedRpc.instance is used without a null check, so this must run after it exists.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnPass);
        }

        /// <summary>
        /// The layout is a raven count, then a ZDOID and a bool per raven, then a line count, then
        /// two ints and a string per line. OnPass reads the fields in this exact order.
        /// </summary>
        private static void Send(List<CrossTalk.Who> whos, List<CrossTalk.Line> lines)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(whos.Count);
            foreach (CrossTalk.Who w in whos) { pkg.Write(w.P.GetZDOID()); pkg.Write(w.Munin); }
            pkg.Write(lines.Count);
            foreach (CrossTalk.Line l in lines) { pkg.Write(l.Who); pkg.Write(l.To); pkg.Write(l.Text); }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pkg);
        }

        private static void OnPass(long sender, ZPackage pkg)
        {
            // The sender already showed these lines through Throw or Force.
            if (Player.m_localPlayer == null || sender == ZDOMan.GetSessionID()) return;
            try
            {
                // Counts are capped at 2, matching the pair and reply that Throw produces.
                int count = Mathf.Min(pkg.ReadInt(), 2);
                List<CrossTalk.Who> whos = new List<CrossTalk.Who>(count);
                for (int k = 0; k < count; k++)
                {
                    ZDOID id = pkg.ReadZDOID();
                    bool munin = pkg.ReadBool();
                    Player pl = null;
                    foreach (Player o in Player.GetAllPlayers())
                        if (o != null && o.GetZDOID() == id) { pl = o; break; }
                    // If any raven's player is not loaded locally, or is flagged by Shadow, the
                    // whole message is dropped.
                    if (pl == null || Shadow.Flagged(pl)) return;
                    whos.Add(new CrossTalk.Who { P = pl, Munin = munin });
                }
                int nl = Mathf.Min(pkg.ReadInt(), 2);
                List<CrossTalk.Line> lines = new List<CrossTalk.Line>(nl);
                for (int k = 0; k < nl; k++)
                {
                    CrossTalk.Line l = new CrossTalk.Line
                    {
                        Who = pkg.ReadInt(),
                        To = pkg.ReadInt(),
                        Text = CrossTalk.Clean(pkg.ReadString()),
                    };
                    // Each line's indices must point into whos and its cleaned text must not be
                    // empty; otherwise nothing is shown.
                    if (l.Who < 0 || l.Who >= whos.Count || l.To < 0 || l.To >= whos.Count ||
                        l.Text.Length == 0) return;
                    lines.Add(l);
                }
                Show(whos, lines);
            }
            catch (System.Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("A word in passing could not be read: " + e.Message);
            }
        }

        private static void Show(List<CrossTalk.Who> whos, List<CrossTalk.Line> lines)
        {
            Player local = Player.m_localPlayer;
            if (local == null || Plugin.Instance == null || lines.Count == 0) return;
            // too far from the local player: nothing to show
            float near = Vector3.Distance(local.transform.position,
                whos[0].P.transform.position);
            if (near > 30f) return;
            float total = 0f;
            // The chat is quieted for the total reading time, capped at 8 s: lines of 3 s and 4 s
            // give 7 s, and two 5-second lines give 8 s.
            foreach (CrossTalk.Line l in lines) total += RavenSpeech.ReadSeconds(l.Text);
            Cozy.Quiet(Mathf.Min(total, 8f));
            foreach (CrossTalk.Who w in whos)
                if (w.P == local) { Director.Spoke(Director.Voice.Event, Mathf.Min(total, 8f)); break; }
            Plugin.Instance.StartCoroutine(Play(whos, lines));
        }

        // lines follow each other 1.4 seconds apart
        private static IEnumerator Play(List<CrossTalk.Who> whos, List<CrossTalk.Line> lines)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0) yield return new WaitForSeconds(1.4f);
                CrossTalk.Line l = lines[i];
                CrossTalk.Who w = whos[l.Who], to = whos[l.To];
                // If either player has been destroyed since the exchange started, the remaining
                // lines are skipped.
                if (w.P == null || to.P == null) break;
                RavenSpeech.ShowShoulder(w.P, w.Munin, RavenSpeech.ReadSeconds(l.Text), l.Text);
                GameObject model = Shoulder.ModelOf(w.P, w.Munin);
                ShoulderLife.TalkOn(model != null ? model.GetComponentInChildren<Animator>() : null);
                CrossBubble.ChatLine(w, to, l.Text);
            }
        }
    }
}
