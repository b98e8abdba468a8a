/*
 * Keeps each NPC's feelings toward players and toward other NPCs as scores from −100 to 100,
 * stored as one locker string per actor, and turns them into levels, phrases, quarrels and
 * peace-making. Changes go out as action words through a.Act ("attitude …", "quarrel …"). Act and
 * QuarrelAct parse those word layouts and write only on an owned actor; Add reads the list,
 * applies the change, trims it and writes it back. Scores drift toward zero after a few idle game
 * days, worked out on each read rather than stored. Tick drives idle quarrels and teasing, while
 * Values, Themes, Ties and Variant feed dialogue and story code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    internal static class NpcAttitude
    {
        /// <summary>
        /// Locker key for the attitude string, whose entries have the form "key=value@day" joined
        /// by ';'.
        /// </summary>
        internal static readonly int KAttitude = "RavenWatch_npcAttitude".GetStableHashCode();
        /// <summary>
        /// Most player entries (positive keys) kept per actor after Trim.
        /// </summary>
        private const int Most = 8;
        /// <summary>
        /// Most NPC entries (negative keys from PersonKey) kept per actor after Trim.
        /// </summary>
        private const int MostPeople = 12;
        /// <summary>
        /// Gain from a once-per-day sighting in SawYou, which also passes SeenUpTo as the cap.
        /// </summary>
        private const float Seen = 2f;
        private const float SeenUpTo = 30f;
        /// <summary>
        /// Idle game days before drift starts; after that a score moves one point per day toward
        /// zero.
        /// </summary>
        private const int DriftAfter = 5;
        /// <summary>
        /// Most entries in the per-actor quarrel-day map in QuarrelAct.
        /// </summary>
        private const int QuarrelKeep = 12;

        /// <summary>
        /// One parsed attitude entry: target key, stored score and the game day it was last changed
        /// (the drift base).
        /// </summary>
        private sealed class Feel { public long Player; public float Value; public long Day; }

        /// <summary>
        /// Locker key for the "who=day" map that allows one quarrel per other NPC per game day.
        /// </summary>
        internal static readonly int KQuarrel = "RavenWatch_npcQuarrel".GetStableHashCode();

        /// <summary>
        /// Feud cache keyed by heart, rebuilt after FeudFor seconds and cleared as a whole once it
        /// holds more than 64 hearts.
        /// </summary>
        private static readonly Dictionary<ZDOID, FeudKept> Feuds
            = new Dictionary<ZDOID, FeudKept>();
        private sealed class FeudKept { public float At; public string A, B; public NpcActor WithA, WithB; }
        /// <summary>
        /// Range of the pair score from Fit, which also caps how warm TellPerson can make one NPC
        /// toward another.
        /// </summary>
        internal static float PairLeast = 0f;
        internal static float PairMost = 80f;

        /// <summary>
        /// Base quarrel penalty, scaled in QuarrelAct from 1.5x (worst fit) down to 0.5x (best
        /// fit).
        /// </summary>
        internal static float QuarrelBy = 10f;
        /// <summary>
        /// Base seconds between Tick runs per actor, jittered by 0.8–1.2, so 45 gives 36–54
        /// seconds.
        /// </summary>
        internal static float LazyEvery = 45f;

        internal static float LazyNear = 12f;

        internal static float LazyChance = 0.3f;

        /// <summary>
        /// Next allowed Tick time per actor; Forget removes an actor's entry.
        /// </summary>
        private static readonly Dictionary<NpcActor, float> NextLazy = new Dictionary<NpcActor, float>();

        internal static float TeaseNear = 8f;

        internal static float TeaseChance = 0.2f;

        /// <summary>
        /// Reply text left for the caller by MakePeace and MadePeace; reset at the start of every
        /// MakePeace call.
        /// </summary>
        internal static string PeaceSaid = "";

        /// <summary>
        /// Gain for the one who is asked to make peace; PeaceBack is the smaller gain for the other
        /// side.
        /// </summary>
        internal static float PeaceBy = 12f;

        internal static float PeaceBack = 6f;

        internal static float FeudFor = 30f;

        /// <summary>
        /// Returns the drifted score toward a key, or 0 when the locker has no data or there is no
        /// entry.
        /// </summary>
        internal static float Of(NpcActor a, long player)
        {
            List<Feel> all = Read(a);
            if (all == null) return 0f;
            Feel f = all.Find(x => x.Player == player);
            return f != null ? Drifted(f) : 0f;
        }

        /// <summary>
        /// Maps an NPC to a negative key so NPC entries share storage with positive player IDs.
        /// Seed is non-negative (it is assigned to uint in Fit), so -1 - seed is at most -1 and can
        /// never collide with 0, the "no key" value.
        /// </summary>
        internal static long PersonKey(NpcActor o)
        {
            if (o == null || o.Zdo == null) return 0L;
            return -1L - NpcKit.Seed(o.Zdo);
        }

        internal static float OfPerson(NpcActor a, NpcActor o)
        {
            long key = PersonKey(o);
            return key != 0L ? Of(a, key) : 0f;
        }

        /// <summary>
        /// Raises a's feeling toward o, capped at their pair Fit, so friendship between two NPCs
        /// cannot pass what Fit allows.
        /// </summary>
        internal static void TellPerson(NpcActor a, NpcActor o, float by)
        {
            long key = PersonKey(o);
            if (key != 0L) Tell(a, key, by, Fit(a, o));
        }

        /// <summary>
        /// Gives a pair score in [PairLeast, PairMost]. The two seeds are ordered low/high before
        /// hashing, so the hashed part is the same whichever actor comes first; h % 1000 / 999 maps
        /// to 0..1 and then lerps across the range. NpcNature.Match then shifts it by up to the
        /// whole range before clamping: a hash fraction of 0.5 with Match 0.25 gives 40 + 20 = 60.
        /// </summary>
        internal static float Fit(NpcActor a, NpcActor o)
        {
            if (a == null || o == null || a.Zdo == null || o.Zdo == null) return PairLeast;
            uint sa = NpcKit.Seed(a.Zdo), so = NpcKit.Seed(o.Zdo);
            uint lo = sa < so ? sa : so;
            uint hi = sa < so ? so : sa;
            uint h = lo * 2654435761u ^ hi * 2246822519u;
            h ^= h >> 15;
            h *= 739982445u;
            h ^= h >> 12;
            return Mathf.Clamp(Mathf.Lerp(PairLeast, PairMost, (h % 1000u) / 999f)
                + NpcNature.Match(a, o) * (PairMost - PairLeast), PairLeast, PairMost);
        }

        /// <summary>
        /// Sends a "quarrel &lt;ref&gt; &lt;why&gt;" action for a against o; QuarrelAct reads w[1]
        /// as the other NPC's ref and w[2] as the reason.
        /// </summary>
        internal static void Quarrel(NpcActor a, NpcActor o, string why)
        {
            if (a == null || o == null || a == o || o.Zdo == null || string.IsNullOrEmpty(why)) return;
            a.Act("quarrel " + NpcKit.Ref(o.Zdo.m_uid) + " " + why);
        }

        /// <summary>
        /// Applies a quarrel at most once per game day per other NPC, then lowers a's feeling
        /// toward o and records a memory of kind "quarrel_&lt;why&gt;" about o.
        /// </summary>
        internal static void QuarrelAct(NpcActor a, string[] w)
        {
            if (w.Length < 3 || a == null || !a.Owned) return;
            GameObject go = NpcKit.Find(NpcKit.Parse(w[1]));
            NpcActor o = go != null ? go.GetComponent<NpcActor>() : null;
            if (o == null || o == a) return;
            string s = NpcLocker.Get(a, KQuarrel);
            // No quarrel map in the locker means nothing is applied at all, not even the score
            // change.
            if (s == null) return;
            long key = PersonKey(o);
            long today = Today();
            Dictionary<long, long> days = new Dictionary<long, long>();
            // Entries that fail to parse are dropped here and so vanish when the map is written
            // back.
            foreach (string e in s.Split(';'))
            {
                int eq = e.IndexOf('=');
                long who, day;
                if (eq > 0
                    && long.TryParse(e.Substring(0, eq), NumberStyles.Integer, CultureInfo.InvariantCulture, out who)
                    && long.TryParse(e.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out day))
                    days[who] = day;
            }
            long had;
            if (days.TryGetValue(key, out had) && had == today) return;
            days[key] = today;
            // Keeps at most QuarrelKeep entries by dropping the oldest day other than the current
            // one; with 13 entries the single oldest other key goes.
            while (days.Count > QuarrelKeep)
            {
                long oldest = long.MaxValue, drop = 0L;
                foreach (KeyValuePair<long, long> kv in days)
                    if (kv.Key != key && kv.Value < oldest) { oldest = kv.Value; drop = kv.Key; }
                days.Remove(drop);
            }
            List<string> parts = new List<string>();
            foreach (KeyValuePair<long, long> kv in days)
                parts.Add(kv.Key.ToString(CultureInfo.InvariantCulture) + "=" + kv.Value.ToString(CultureInfo.InvariantCulture));
            NpcLocker.Set(a, KQuarrel, string.Join(";", parts.ToArray()));

            // A worse fit makes a bigger penalty: Fit 0 gives 10 × 1.5 = 15, Fit 40 gives 10, and
            // Fit 80 gives 5.
            float by = QuarrelBy * Mathf.Lerp(1.5f, 0.5f, Mathf.InverseLerp(PairLeast, PairMost, Fit(a, o)));
            Add(a, key, -by, 100f);
            NpcMemory.Remember(a, "quarrel_" + w[2], 0L, o.Key);
            Npcs.Log(a.Id + ": quarrels with " + o.Id + " (" + w[2] + ", −"
                + by.ToString("0", CultureInfo.InvariantCulture) + ")");
        }

        /// <summary>
        /// Runs at most once per jittered interval per actor. It may tease first, and then a
        /// diligent worker who is visible and on the job may scold one lazy neighbour.
        /// </summary>
        internal static void Tick(NpcActor a)
        {
            float soon;
            if (NextLazy.TryGetValue(a, out soon) && Time.time < soon) return;

            // Crude bound on the throttle map; clearing it only lets actors run one tick early.
            if (NextLazy.Count > 256) NextLazy.Clear();

            NextLazy[a] = Time.time + LazyEvery * UnityEngine.Random.Range(0.8f, 1.2f);

            Tease(a);
            if (a.Mind == null || a.Worker == null
                || !a.Worker.Works
                || a.Mind.NowLayer != NpcMind.Layer.Job
                || NpcPersona.Of(a).Diligence < 0.65f
                || !NpcClock.Seen(a)) return;

            // Only the first resident who passes all checks is considered. The method returns
            // after that one whether or not the LazyChance roll starts a quarrel.
            foreach (NpcActor o in NpcHeart.Residents(NpcKit.GetRef(a.Zdo, NpcResident.KHeart)))
            {
                if (o == null || o == a || !o.Owned
                    || o.Mind == null || o.Worker == null) continue;
                if (!o.Worker.Works || !o.Mind.AtLeisure
                    || NpcToil.Tired(o) >= 60f || NpcPersona.Of(o).Laziness < 0.55f
                    || Utils.DistanceXZ(o.transform.position, a.transform.position) > LazyNear) continue;

                if (UnityEngine.Random.value < LazyChance)
                {
                    Quarrel(a, o, "work");
                }
                return;
            }
        }

        /// <summary>
        /// A bully at leisure who is visible, free to speak and standing on free floor picks the
        /// first nearby coward, lazy or loner resident. It says a tease line, gestures if it can,
        /// and the teased one then quarrels with the bully, so it is the victim's feeling that
        /// drops.
        /// </summary>
        private static void Tease(NpcActor a)
        {
            if (!NpcNature.Is(a, "bully")
                || a.Mind == null || !a.Mind.AtLeisure ||
                !NpcClock.Seen(a)
                || !NpcVoice.Free(a)
                || !NpcActor.FloorFree(a.transform.position, a, null) ||
                UnityEngine.Random.value > TeaseChance) return;

            foreach (NpcActor o in
                NpcHeart.Residents(NpcKit.GetRef(a.Zdo, NpcResident.KHeart)))
            {
                if (o == null || o == a || Utils.DistanceXZ(o.transform.position, a.transform.position) > TeaseNear) continue;
                if (!NpcNature.Is(o, "coward") && !NpcNature.Is(o, "lazy") && !NpcNature.Is(o, "loner")) continue;
                NpcPhrases.SayOr(a, "nature_bully_tease", "", new Dictionary<string, string> { { "other", o.Name } },
                    NpcActor.Voice.Unasked);
                if (a.Body != null && a.Body.ClipFree && a.Mind != null && !a.Mind.SeatedNow)
                {
                    a.Mind.Face(o.transform.position);
                    a.Body.Clip("fist_palm", 0f);
                }
                // Arguments are reversed on purpose: o is the one who resents a.
                Quarrel(o, a, "teased");
                return;
            }
        }
        internal static void Forget(NpcActor a){NextLazy.Remove(a);}
        /// <summary>
        /// Answers a player asking a to make up with whoever a last quarrelled with. It refuses
        /// when that NPC cannot be found among the residents, when patience with the player is
        /// below Dry, or on a roll (35% success for a gruff tone, 75% otherwise); a refusal costs 4
        /// patience.
        /// </summary>
        internal static void MakePeace(NpcActor a, Player p, string[] w)
        {
            PeaceSaid = "…";
            if (a == null || p == null) return;
            NpcActor o;
            NpcMemory.Entry last = LastQuarrel(a, out o);
            if (last == null)
            {
                PeaceSaid = NpcPhrases.Compose(a, "peace_none", p)
                    ?? a.Form(Lang.T("Та ми й не сварилися."));
                return;
            }
            Dictionary<string, string> v = new Dictionary<string, string>();
            v["other"] = NpcActor.Shown(last.What);

            bool gruff = NpcPhrases.Tones(a).Contains("бурч");
            if (o == null || NpcPatience.Of(a, p) < NpcPatience.Dry
                || UnityEngine.Random.value > (gruff ? 0.35f : 0.75f))
            {
                PeaceSaid = NpcPhrases.Compose(a, "peace_no", p, v)
                    ?? a.Form(Lang.T("Ні. Хай спершу перше слово скаже."));
                NpcPatience.Spend(a, p, 4f);
                if (o != null) NpcTalk.SwayOn("peace");
                return;
            }
            MadePeace(a, o, last, p);
        }

        /// <summary>
        /// Finds the newest "quarrel_*" memory across all memory kinds, then resolves its subject
        /// among the same heart's residents. o stays null if the subject is no longer one of them,
        /// and the last matching resident wins.
        /// </summary>
        internal static NpcMemory.Entry LastQuarrel(NpcActor a, out NpcActor o)
        {
            o = null;
            NpcMemory.Entry pick = null;
            foreach (string k in NpcMemory.Kinds.Keys)
            {
                if (!k.StartsWith("quarrel_", StringComparison.Ordinal)) continue;
                NpcMemory.Entry e = NpcMemory.Find(a, k, 0L);
                if (e != null && (pick == null || e.At > pick.At)) pick = e;
            }
            if (pick == null) return null;
            foreach (NpcActor f in NpcHeart.Residents(NpcKit.GetRef(a.Zdo, NpcResident.KHeart)))
                if (f != null && f != a && f.Key == pick.What) o = f;
            return pick;
        }

        /// <summary>
        /// Requires a non-null o, since o.Id is read for the log.
        /// </summary>
        internal static void MadePeace(NpcActor a, NpcActor o, NpcMemory.Entry last, Player p)
        {
            MakeUp(a, o, last.Kind);

            Dictionary<string, string> v = new Dictionary<string, string>();
            v["other"] = NpcActor.Shown(last.What);
            PeaceSaid = NpcPhrases.Compose(a, "peace_yes", p, v)
                ?? a.Form(Lang.T("Ну… гаразд. Спробую."));
            Npcs.Log(a.Id + ": makes it up with " + o.Id + " (asked)");
        }

        /// <summary>
        /// Both sides warm up, each capped by Fit: a by PeaceBy and o by PeaceBack. Then the
        /// quarrel memory of that kind is dropped via a "forget" action.
        /// </summary>
        internal static void MakeUp(NpcActor a, NpcActor o, string quarrelKind)
        {
            TellPerson(a, o, PeaceBy);
            TellPerson(o, a, PeaceBack);
            a.Act("forget " + quarrelKind);
        }

        /// <summary>
        /// Fills dialogue variables: friend and foe among heart residents, a warm NPC within 10 m,
        /// and any feud between two others. Thresholds start at 25 and −15, and &gt;= / &lt;= let a
        /// later equal score replace an earlier one.
        /// </summary>
        internal static void Values(NpcActor a, Player to, Dictionary<string, string> v)
        {
            ZDOID heart = NpcKit.GetRef(a.Zdo, NpcResident.KHeart);
            if (heart.IsNone()) return;

            List<Feel> over = Read(a);
            if (over != null && over.Count > 0)
            {
                NpcActor friend = null, foe = null;
                float best = 25f, worst = -15f;
                foreach (NpcActor o in NpcHeart.Residents(heart))
                {
                    if (o == null || o == a) continue;
                    long key = PersonKey(o);
                    Feel f = key != 0L ? over.Find(x => x.Player == key) : null;
                    if (f == null) continue;
                    float val = Drifted(f);
                    if (val >= best) { best = val; friend = o; }
                    if (val <= worst) { worst = val; foe = o; }
                }
                if (friend != null) v["friend"] = friend.Name;
                if (foe != null) v["foe"] = foe.Name;

                NpcActor near = null; float nearBest = 25f;
                foreach (NpcActor o in NpcActor.Live)
                {
                    if (o == null || o == a) continue;
                    // Compares squared distance to 10² so no square root is needed.
                    if ((o.transform.position - a.transform.position).sqrMagnitude >= 10f * 10f) continue;
                    long key = PersonKey(o);
                    Feel f = key != 0L ? over.Find(x => x.Player == key) : null;
                    if (f == null) continue;
                    float val = Drifted(f);
                    if (val >= nearBest) { nearBest = val; near = o; }
                }
                if (near != null) v["friend_near"] = near.Name;
            }

            string fx, fz;
            if (Feud(heart, a, out fx, out fz)) { v["feud_a"] = fx; v["feud_b"] = fz; }
        }

        /// <summary>
        /// Adds a "feud" theme with weight 20 when a feud exists that a is not part of.
        /// </summary>
        internal static void Themes(NpcActor a, Player p, List<KeyValuePair<string, float>> themes)
        {
            string x, z;
            ZDOID heart = NpcKit.GetRef(a.Zdo, NpcResident.KHeart);
            if(Feud(heart, a, out x, out z)) themes.Add(new KeyValuePair<string, float>("feud", 20f));
        }
        /// <summary>
        /// Returns a cached feud for the heart, rebuilding it after FeudFor seconds. The rebuild
        /// takes the first resident, in list order, who holds a drifted score of −15 or lower
        /// toward another resident. A result with no feud is cached too, so a new feud can take up
        /// to 30 s to show.
        /// </summary>
        private static bool Feud(ZDOID heart, NpcActor me, out string a, out string b)
        {
            a = b = null;
            if (heart.IsNone()) return false;
            FeudKept fd;
            if (!Feuds.TryGetValue(heart, out fd) || Time.time - fd.At > FeudFor)
            {
                if (Feuds.Count > 64) Feuds.Clear();
                fd = new FeudKept { At = Time.time };
                List<NpcActor> all = new List<NpcActor>(NpcHeart.Residents(heart));
                for (int i = 0; i < all.Count && fd.A == null; i++)
                {
                    NpcActor x = all[i];
                    List<Feel> mine = x != null ? Read(x) : null;
                    if (mine == null) continue;
                    foreach (Feel e in mine)
                    {
                        if (e.Player >= 0L || Drifted(e) > -15f) continue;
                        NpcActor o = all.Find(z => z != null && z != x && PersonKey(z) == e.Player);
                        if (o == null) continue;
                        fd.A = x.Name; fd.B = o.Name; fd.WithA = x; fd.WithB = o;
                        break;
                    }
                }
                Feuds[heart] = fd;
            }
            // An actor is never told about its own feud.
            if (fd.A == null || fd.WithA == me || fd.WithB == me) return false;
            a = fd.A; b = fd.B; return true;
        }

        /// <summary>
        /// Picks the candidate a feels warmest toward, needing at least 25; ties go to the later
        /// candidate.
        /// </summary>
        internal static NpcActor Friend(NpcActor a, IEnumerable<NpcActor> among)
        {
            NpcActor best = null;
            float v = 25f;
            foreach (NpcActor o in among)
            {
                if (o == null || o == a) continue;
                float x = OfPerson(a, o);
                if (x >= v) { v = x; best = o; }
            }
            return best;
        }

        /// <summary>
        /// Bands: −50 and below is hostile, below −15 is cold, 60 and up is close, 25 and up is
        /// warm, anything else is even. So −15 is even and −15.5 is cold.
        /// </summary>
        internal static string Level(float v)
        {
            if (v <= -50f) return "hostile";
            if (v < -15f) return "cold";
            if (v >= 60f) return "close";
            if (v >= 25f) return "warm";
            return "even";
        }
        internal static string Level(NpcActor a, Player p)
        {
            if (p == null) return "even";
            return Level(Of(a, p.GetPlayerID()));
        }

        /// <summary>
        /// Picks the level's localized adjective; the '|' separated variants are passed to a.Form
        /// to choose from, or returned whole when there is no actor.
        /// </summary>
        internal static string Adjective(NpcActor a, string level)
        {
            string m;
            switch (level)
            {
                case "hostile": m = Lang.T("ворожий|ворожа"); break;
                case "cold": m = Lang.T("холодний|холодна"); break;
                case "warm": m = Lang.T("теплий|тепла"); break;
                case "close": m = Lang.T("близький|близька"); break;
                default: m = Lang.T("рівний|рівна"); break;
            }
            return a != null ? a.Form(m) : m;
        }
        internal static string Word(string level)
        {
            switch (level)
            {
                case "hostile": return Lang.T("ворожо");
                case "cold": return Lang.T("холодно");
                case "warm": return Lang.T("тепло");
                case "close": return Lang.T("близько");
                default: return Lang.T("рівно");
            }
        }
        /// <summary>
        /// Orders levels from 0 (hostile) to 4 (close); any unknown string ranks as even (2).
        /// </summary>
        internal static int Rank(string level)
        {
            switch (level)
            {
                case "hostile": return 0;
                case "cold": return 1;
                case "warm": return 3;
                case "close": return 4;
                default: return 2;
            }
        }


        internal sealed class Tie { public NpcActor A, B; public bool Foes; public bool Close; public string Why = ""; }

        /// <summary>
        /// Lists the notable pairs among folk. A pair is foes if either side is at −15 or lower,
        /// and close friends if both are at 60 or more (warm pairs need 25 on both sides). Foes
        /// come first, then close pairs; List.Sort is unstable, so order within a group is not
        /// kept.
        /// </summary>
        internal static List<Tie> Ties(List<NpcActor> folk)
        {
            List<Tie> ties = new List<Tie>();
            List<List<Feel>> byP = new List<List<Feel>>();
            // Each attitude list is parsed once up front rather than once per pair.
            foreach (NpcActor x in folk) byP.Add(x != null ? Read(x) : null);
            for (int i = 0; i < folk.Count; i++)
                for (int j = i + 1; j < folk.Count; j++)
                {
                    NpcActor x = folk[i], y = folk[j];
                    if (x == null || y == null) continue;
                    float ij = Toward(byP[i], y), ji = Toward(byP[j], x);
                    if (ij <= -15f || ji <= -15f)
                        ties.Add(new Tie { A = x, B = y, Foes = true,
                            Why = QuarrelWord(ij <= ji ? x : y, ij <= ji ? y : x) });
                    else if (ij >= 25f && ji >= 25f)
                        ties.Add(new Tie { A = x, B = y, Close = ij >= 60f && ji >= 60f });
                }
            ties.Sort((x, y) => x.Foes != y.Foes ? y.Foes.CompareTo(x.Foes) : y.Close.CompareTo(x.Close));
            return ties;
        }

        /// <summary>
        /// Drifted score from an already parsed list, or 0 when there is no list or no entry.
        /// </summary>
        private static float Toward(List<Feel> mine, NpcActor o)
        {
            long key = PersonKey(o);
            Feel f = mine != null && key != 0L ? mine.Find(x => x.Player == key) : null;
            return f != null ? Drifted(f) : 0f;
        }

        /// <summary>
        /// Returns the localized reason for a's newest quarrel memory about o, or "" when there is
        /// none or its kind is not mapped.
        /// </summary>
        internal static string QuarrelWord(NpcActor a, NpcActor o)
        {
            NpcMemory.Entry last = null;
            foreach (NpcMemory.Entry e in NpcMemory.About(a, 0L))
                if (e.Kind.StartsWith("quarrel_", StringComparison.Ordinal) && e.What == o.Key
                    && (last == null || e.At > last.At)) last = e;
            if (last == null) return "";
            switch (last.Kind)
            {
                case "quarrel_food": return Lang.T("через останню миску");
                case "quarrel_place": return Lang.T("через своє місце");
                case "quarrel_work": return Lang.T("через те, хто скільки працює");
                case "quarrel_table": return Lang.T("слово за слово за столом");
                case "quarrel_raid": return Lang.T("через набіг: один сховався");
                case "quarrel_pay": return Lang.T("через платню");
                case "quarrel_teased": return Lang.T("через кпини при всіх");
                case "quarrel_butted": return Lang.T("бо пхає носа в чужу розмову");
                case "quarrel_gossip": return Lang.T("через плітки за спиною");
                default: return "";
            }
        }

        /// <summary>
        /// Encodes a change as an "attitude &lt;key&gt; &lt;by&gt; [cap]" action; the cap is only
        /// written when it is below 100, and a zero change sends nothing.
        /// </summary>
        internal static void Tell(NpcActor a, long player, float by, float upTo = 100f)
        {
            if (a == null || player == 0L || by == 0f) return;
            a.Act("attitude " + player.ToString(CultureInfo.InvariantCulture) + " "
                + by.ToString("0.#", CultureInfo.InvariantCulture)
                + (upTo < 100f ? " " + upTo.ToString("0.#", CultureInfo.InvariantCulture) : ""));
        }

        /// <summary>
        /// Drift is applied to the old score before adding, and Day is set to today, so any change
        /// restarts the idle-day count. A gain stops at upTo but never lowers a score already above
        /// it: now 28, by +5, cap 30 gives 30, while now 40 stays 40. A loss only stops at −100.
        /// </summary>
        internal static void Add(NpcActor a, long player, float by, float upTo = 100f)
        {
            if (a == null || !a.Owned || player == 0L) return;
            List<Feel> all = Read(a);
            if (all == null) return;
            long today = Today();
            Feel f = all.Find(x => x.Player == player);
            if (f == null) { f = new Feel { Player = player }; all.Add(f); }
            float now = Drifted(f);
            f.Value = by > 0f ? Mathf.Max(now, Mathf.Min(now + by, upTo))
                              : Mathf.Max(-100f, now + by);
            f.Value = Mathf.Clamp(f.Value, -100f, 100f);
            f.Day = today;
            // Marks the entry just changed so Trim cannot evict it while writing.
            _touched = f;
            Write(a, all);
            _touched = null;
            if (Level(now) != Level(f.Value))
            {
                Npcs.Log(a.Id + ": feels " + Level(f.Value) + " to " + player + " (" + Mathf.RoundToInt(f.Value) + ")");
                // Story events fire only for players (positive keys) and only when the level band
                // changes.
                if (player > 0L) StoryBus.Raise("npc_attitude_" + Level(f.Value), a.Id,
                    Mathf.RoundToInt(f.Value), a.transform.position);
            }
        }

        /// <summary>
        /// Parses the word layout from Tell: w[1] is the key, w[2] the change and optional w[3] the
        /// cap.
        /// </summary>
        internal static void Act(NpcActor a, string[] w)
        {
            long player;
            float by;
            float upTo = 100f;
            if (w.Length < 3
                || !long.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out player)
                || !float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out by)) return;
            if (w.Length > 3) float.TryParse(w[3], NumberStyles.Float, CultureInfo.InvariantCulture, out upTo);
            Add(a, player, by, upTo);
        }

        /// <summary>
        /// Gives a player the Seen gain, capped at SeenUpTo, at most once per game day. Any change
        /// already made that day, not only a sighting, also blocks it because the Day stamp
        /// matches.
        /// </summary>
        internal static void SawYou(NpcActor a, Player p)
        {
            if (a == null || p == null || !a.Owned) return;
            List<Feel> all = Read(a);
            if (all == null) return;
            Feel f = all.Find(x => x.Player == p.GetPlayerID());
            if (f != null && f.Day == Today()) return;
            Add(a, p.GetPlayerID(), Seen, SeenUpTo);
        }

        /// <summary>
        /// Swaps a phrase theme for a level-specific one, such as "back_warm", with odds of 90% for
        /// hostile, 75% cold, 70% close and 50% warm. Even always keeps the plain theme, and "how_"
        /// themes change only when cold or hostile.
        /// </summary>
        internal static string Variant(NpcActor a, Player to, string theme)
        {
            if (to == null) return null;
            string level = Level(a, to);
            if (level == "even") return null;
            float odds = level == "hostile" ? 0.9f : level == "cold" ? 0.75f : level == "close" ? 0.7f : 0.5f;
            if (UnityEngine.Random.value > odds) return null;
            if (NpcPhrases.Yours(theme)) return theme + "_" + level;
            if (theme.StartsWith("how_", StringComparison.Ordinal))
                return level == "hostile" || level == "cold" ? "how_" + level : null;
            switch (theme)
            {
                case "see_player": case "back": case "about_you": case "talk_invite":
                case "talk_again": case "hire_yes": case "fire_ask": case "request_thanks":
                    return theme + "_" + level;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Adds the "npcattitude" story condition, which compares the rounded score of an NPC
        /// toward the player.
        /// </summary>
        internal static void Register()
        {
            StoryCond.Register("npcattitude", new StoryCond.Kind
            {
                Usage = "npcattitude [>=|<|…] N [npc]   (як він до тебе: −100…100; тепло ≥ 25, рідні ≥ 60, холодно < −15, ворожо ≤ −50)",
                Min = 1,
                Check = w => StoryCond.CmpCheck(w, 1),
                Test = (p, w) =>
                {
                    string last = w[w.Length - 1];
                    int ignore;
                    // A last word that is not a number or a comparison operator is read as an NPC
                    // name; otherwise the NPC currently in talk is used.
                    NpcActor one = w.Length > 2 && !int.TryParse(last, out ignore)
                        && !last.StartsWith(">") && !last.StartsWith("<") && !last.StartsWith("=")
                        ? NpcLevers.Who(w, w.Length - 1) : NpcTalk.Him;
                    return one != null && p != null
                        && StoryCond.Compare(Mathf.RoundToInt(Of(one, p.GetPlayerID())), w, 1);
                },
            });
        }

        /// <summary>
        /// Text listing of every entry with its drifted score and level.
        /// </summary>
        internal static string Describe(NpcActor a)
        {
            List<Feel> all = Read(a);
            if (all == null) return Lang.T("Шафка ще не тут.");
            if (all.Count == 0) return a.Name + ": " + Lang.T("до всіх рівно.");
            List<string> b = new List<string>();
            foreach (Feel f in all) b.Add(f.Player + " " + Mathf.RoundToInt(Drifted(f)) + " (" + Level(Drifted(f)) + ")");
            return a.Name + ": " + string.Join(", ", b.ToArray());
        }

        /// <summary>
        /// Game day index as the clock divided by the day length, with 1800 s used when EnvMan is
        /// not present.
        /// </summary>
        private static long Today()
        {
            float len = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            return (long)(NpcRescue.Now / len);
        }

        /// <summary>
        /// Drift is worked out from the stored day, never stored itself. With score 40 last changed
        /// on day 10 and today day 20, the gap is 20 − 10 − 5 = 5, giving 35; −30 would give −25.
        /// It never crosses zero.
        /// </summary>
        private static float Drifted(Feel f)
        {
            long gap = Today() - f.Day - DriftAfter;
            if (gap <= 0L) return f.Value;
            if (f.Value > 0f) return Mathf.Max(0f, f.Value - gap);
            return Mathf.Min(0f, f.Value + gap);
        }

        /// <summary>
        /// Returns null when the locker has no value, and an empty list for an empty string.
        /// Entries without '=' or with '@' missing or before '=' are skipped; a bad key drops the
        /// entry, while a bad value or day leaves 0.
        /// </summary>
        private static List<Feel> Read(NpcActor a)
        {
            string s = NpcLocker.Get(a, KAttitude);
            if (s == null) return null;
            List<Feel> l = new List<Feel>();
            foreach (string e in s.Split(';'))
            {
                int eq = e.IndexOf('='), at = e.IndexOf('@');
                if (eq < 0 || at < eq) continue;
                Feel f = new Feel();
                if (long.TryParse(e.Substring(0, eq), NumberStyles.Integer,
                                  CultureInfo.InvariantCulture, out f.Player))
                {
                    float.TryParse(e.Substring(eq + 1, at - eq - 1), NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out f.Value);
                    long.TryParse(e.Substring(at + 1), NumberStyles.Integer,
                                  CultureInfo.InvariantCulture, out f.Day);
                    l.Add(f);
                }
            }
            return l;
        }

        /// <summary>
        /// Trims each group before saving, and scores are rounded to whole numbers on save, so
        /// fractional changes do not carry over between calls.
        /// </summary>
        private static void Write(NpcActor a, List<Feel> l)
        {
            Trim(l, true, Most);
            Trim(l, false, MostPeople);
            List<string> parts = new List<string>();
            foreach (Feel f in l) parts.Add(f.Player.ToString(CultureInfo.InvariantCulture)
                + "=" + Mathf.RoundToInt(f.Value).ToString(CultureInfo.InvariantCulture)
                + "@" + f.Day.ToString(CultureInfo.InvariantCulture));
            NpcLocker.Set(a, KAttitude, string.Join(";", parts.ToArray()));
        }

        /// <summary>
        /// While the group (players when players is true, otherwise non-positive keys) is over its
        /// limit, drops the entry with the weakest drifted feeling, skipping the one just changed.
        /// It stops if only that entry is left to remove.
        /// </summary>
        private static void Trim(List<Feel> l, bool players, int most)
        {
            while (l.FindAll(x => (x.Player > 0L) == players).Count > most)
            {
                Feel worst = null;
                foreach (Feel f in l)
                    if ((f.Player > 0L) == players && !ReferenceEquals(f, _touched)
                        && (worst == null || Mathf.Abs(Drifted(f)) < Mathf.Abs(Drifted(worst)))) worst = f;
                if (worst == null) return;
                l.Remove(worst);
            }
        }
        private static Feel _touched;
    }
}
