using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Tales — moments that happen in the world (story/tales). A tale's moment is found by its
    /// condition; a player within `near` of `at` when it happens learns it, and from then on the
    /// tale spreads like NPC memory does: NPCs nearby saw it, their household heard it, the
    /// player carries it to the NPCs they meet, and far NPCs hear it as a rumour over time.
    /// A moment that was already so before this game watched is old: nobody saw it.
    /// </summary>
    internal static class StoryTales
    {
        internal const string Kind = "tales";
        internal const string Saw = "saw";
        internal const string Heard = "heard";
        internal const string Hearsay = "hearsay";

        private sealed class Tale
        {
            public string Id = "";
            public List<Cond> When;
            public List<Cond> Known;
            public string At = "";
            public float Near = 30f;
            public string Saw = "";
            public string Heard = "";
            public string Hearsay = "";
            // Saga: the chapter whose table lists the tale, the fate and the rumour it settles.
            public string Chapter = "";
            public string Saga = "";
            public string Rumor = "";
            public readonly Dictionary<string, string> As = new Dictionary<string, string>();
        }

        private static List<Tale> _all;

        // Drops the cache so the next use re-reads.
        internal static void Reload()
        {
            _all = null;
        }

        private static List<Tale> All
        {
            get
            {
                if (_all == null) Load();
                return _all;
            }
        }

        internal static readonly List<string> Errors = new List<string>();

        // Every problem found goes to Story.Log, so a bad tale file reads as the author's report.
        private static void Load()
        {
            StoryTrackConds.Register();
            _all = new List<Tale>();
            Errors.Clear();
            foreach (KeyValuePair<string, string> item in StoryFiles.All(Kind))
            {
                Tale current = null;
                foreach (KeyValuePair<int, string> e in StoryFiles.Lines(item.Value))
                {
                    string line = e.Value;
                    string where = item.Key + ":" + e.Key + ": ";
                    if (line.StartsWith("[tale ") && line.EndsWith("]"))
                    {
                        // Drops the "[tale " prefix (6 chars) and the closing "]", so "[tale
                        // flood]" gives "flood".
                        string name = line.Substring(6, line.Length - 7).Trim();
                        current = Story.GoodName(name) ? new Tale { Id = name } : null;
                        if (current == null) Errors.Add(where + "погана назва");
                        else _all.Add(current);
                        continue;
                    }
                    // Lines before the first header or after a bad header are skipped silently
                    // rather than reported for each line.
                    if (current == null) continue;
                    int c = line.IndexOf(':');
                    if (c <= 0) { Errors.Add(where + "рядок без «:»"); continue; }
                    string key = line.Substring(0, c).Trim();
                    string val = line.Substring(c + 1).Trim();
                    // Keys starting with "as " give one NPC's own line; a repeat for the same NPC
                    // id replaces the earlier one.
                    if (key.StartsWith("as ", StringComparison.Ordinal))
                        current.As[key.Substring(3).Trim()] = val;
                    else switch (key)
                    {
                        case "when": current.When = StoryCond.Parse(val, Errors); break;
                        case "known": current.Known = StoryCond.Parse(val, Errors); break;
                        case "at":
                            string[] bits = val.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            current.At = bits.Length > 0 ? bits[0] : "";
                            // A second word sets the radius in metres; a missing or unparsable one
                            // keeps the default of 30.
                            if (bits.Length > 1 && float.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float near))
                                current.Near = near;
                            string why = current.At.Length > 0 ? StoryWhere.Why(current.At) : "нема місця";
                            if (why != null) Errors.Add(where + why);
                            break;
                        // saw, heard and hearsay lines stack, one line each, so several entries
                        // give WordsOf a pool to pick from.
                        case Saw: current.Saw = More(current.Saw, val); break;
                        case Heard: current.Heard = More(current.Heard, val); break;
                        case Hearsay: current.Hearsay = More(current.Hearsay, val); break;
                        case "chapter": current.Chapter = val; break;
                        case "saga": current.Saga = val; break;
                        case "rumor": current.Rumor = val; break;
                        default: Errors.Add(where + "невідоме «" + key + "»"); break;
                    }
                }
            }
            foreach (Tale t in _all)
                if (t.When == null || t.At.Length == 0 || t.Saw.Length == 0)
                    Errors.Add(t.Id + ": треба when, at, saw");
            // Tales lacking when, at or saw are reported above and then dropped, so every tale in
            // use has a place, a condition and at least one saw line.
            _all.RemoveAll(t => t.When == null || t.At.Length == 0 || t.Saw.Length == 0);
            // A saga line books some chapter's table; a missing join is reported with the tale.
            foreach (Tale t in _all)
            {
                // These checks report but keep the tale; only the required fields above remove it.
                if ((t.Saga.Length > 0 || t.Rumor.Length > 0) && t.Chapter.Length == 0)
                    Errors.Add(t.Id + ": є saga:/rumor:, а chapter: нема");
                if (t.Chapter.Length > 0 && !StorySaga.HasChapter(t.Chapter))
                    Errors.Add(t.Id + ": chapter: нема розділу «" + t.Chapter + "» (assets/story/saga)");
                if (t.Rumor.Length > 0 && t.Saga.Length == 0)
                    Errors.Add(t.Id + ": rumor: без saga: (чутку ніхто не розвіє)");
            }
            foreach (string e in Errors) Story.Log("tales: " + e);
            Story.Log("tales: " + _all.Count + " loaded" + (Errors.Count > 0 ? ", " + Errors.Count + " problems" : ""));
        }

        private static string Key(Tale t) { return "tale_" + t.Id; }

        // Var(key) != 0 → the moment happened at that world time (0 = not yet); _at holds
        // "x,y,z" where it happened, or "old" once it was found already so before this game watched.
        private const string Old = "old";

        private static string More(string had, string line)
        {
            return had.Length > 0 ? had + "\n" + line : line;
        }

        // What an NPC says of a moment: its own `as` line, else the tale's hearsay/heard/saw
        // lines by how it knows, picked deterministically per NPC.
        private static string WordsOf(NpcActor a, Tale t, NpcMemory.Entry e)
        {
            string own;
            if (a != null && a.Def != null && t.As.TryGetValue(a.Def.Id, out own))
                return Lang.T(own);
            // Pool choice falls back in order: hearsay lines for hearsay (when any), heard lines
            // for anything not seen (when any), else the saw lines, which loading guarantees are
            // non-empty, so the pool always has at least one entry.
            string[] pool = (e.What == Hearsay && t.Hearsay.Length > 0 ? t.Hearsay : (e.What != Saw && t.Heard.Length > 0 ? t.Heard : t.Saw)).Split('\n');
            // The pick is stable per NPC and tale: the NPC's seed XORed with the tale id's stable
            // hash, modulo the pool size, so the same NPC always tells the same line of a tale.
            // Without an actor or ZDO the seed part is 0 and only the tale id chooses.
            uint h = (uint)((a != null && a.Zdo != null ? (int)NpcKit.Seed(a.Zdo) : 0) ^ t.Id.GetStableHashCode());
            return Lang.T(pool[h % (uint)pool.Length]);
        }

        // A moment counts as watched only once its condition was seen false this long after
        // the first look in this world.
        internal static float Settle = 5f;

        private static readonly HashSet<string> Watched = new HashSet<string>();
        private static readonly HashSet<string> Written = new HashSet<string>();

        // Tales this client has learned in this world; knows_<player> holds them for the save.
        private static readonly HashSet<string> _knownHere = new HashSet<string>();
        // tale_<id>_w<player> — who else stood here when it happened.
        internal static int MaxWitnesses = 8;
        private static object _world;
        private static float _since;
        private static readonly HashSet<string> Brought = new HashSet<string>();
        private static float _nextCarry;

        internal static float Witness = 60f;   // seconds a moment stays fresh enough to be witnessed
        internal static float LookEvery = 5f;   // s, NPC's look at the world
        internal static float CarryNear = 4f;
        internal static float CarryEvery = 3f;
        // How far a rumour has spread: SpreadPerDay metres per game day since the moment,
        // capped at SpreadMost.
        internal static float SpreadPerDay = 300f;
        internal static float SpreadMost = 2000f;

        /// <summary>
        /// The player's look at the world: moments whose condition just came true are marked
        /// as happened, a player near a fresh moment learns it (and is noted as a witness of a
        /// saga tale), and the tales the player knows are carried to nearby NPCs.
        /// </summary>
        internal static void Look(Player p)
        {
            // A new network instance means another world was joined; per-world sets are cleared
            // and the settle clock restarts.
            if (!ReferenceEquals(_world, ZNet.instance))
            {
                _world = ZNet.instance;
                _since = UnityEngine.Time.time;
                // A fresh world: what the last one showed is not this one's.
                Watched.Clear();
                Written.Clear();
                _knownHere.Clear();
            }
            double now = NpcRescue.Now;
            foreach (Tale t in All)
            {
                int at = StoryWorld.Var(Key(t));
                if (at == 0)
                {
                    if (!StoryCond.All(p, t.When))
                    {
                        // Not so (any more): the moment rearms for its next time.
                        Written.Remove(t.Id);
                        _knownHere.Remove(t.Id);
                        if (UnityEngine.Time.time - _since >= Settle) Watched.Add(t.Id);
                        continue;
                    }
                    // Written guards against setting the var twice: the world var may not read
                    // back as set on the next look, so without this a moment could be stamped
                    // again with a later time.
                    if (!Written.Add(t.Id)) continue; // written already, not visible yet
                    // Clamped to at least 1 because 0 means "not yet"; a moment found at world
                    // time 0 would otherwise never count as happened.
                    StoryWorld.SetVar(Key(t), UnityEngine.Mathf.Max(1, (int)now));
                    string prev = StoryWorld.Text(Key(t) + "_at");
                    // Watched is filled only after the condition was seen false at least Settle
                    // seconds after this world was first looked at, so a condition already true at
                    // load lands in the else branch as an old moment.
                    if (Watched.Contains(t.Id))
                    {
                        // Seen not yet so this game: it happens now, pinned where it is.
                        if (prev.Length == 0 || prev == Old)
                            if (StoryWhere.Find(t.At, out Vector3 where))
                                StoryWorld.SetText(Key(t) + "_at", where.x.ToString("0.0", CultureInfo.InvariantCulture) + "," + where.y.ToString("0.0", CultureInfo.InvariantCulture) + "," + where.z.ToString("0.0", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        // Already so before this game watched: an old moment, nobody saw it.
                        if (prev.Length != 0) continue;
                        StoryWorld.SetText(Key(t) + "_at", Old);
                        Story.Log("tales: «" + t.Id + "» was so before this game watched — an old moment, nobody saw it");
                        continue;
                    }
                    // Uses the fresh time so the witness window below applies in this same look
                    // rather than on the next.
                    at = (int)now;
                }
                // Whoever is near a fresh moment learns it.
                if (now - at > Witness) continue;
                if (Knows(p, t.Id)) continue;
                if (!Near(t, p.transform.position)) continue;
                Learned(p, t.Id);
                // A saga tale notes its witnesses, up to MaxWitnesses.
                if (t.Saga.Length > 0 && Witnesses(t, StoryWorld.Texts(Key(t) + WitnessKey), null, null) < MaxWitnesses)
                {
                    StoryWorld.SetText(Key(t) + WitnessKey + p.GetPlayerID().ToString(CultureInfo.InvariantCulture), NameKept(p.GetPlayerName()));
                }
            }
            Carry(p);
        }

        private static string KnowsKey(Player p)
        {
            return "knows_" + p.GetPlayerID().ToString(CultureInfo.InvariantCulture);
        }

        private static bool Knows(Player p, string tale)
        {
            if (_knownHere.Contains(tale)) return true;
            string had = StoryWorld.Text(KnowsKey(p));
            // Stored ids are compared lower-cased, while Learned appends ids as written, so a tale
            // id with capitals is found only through _knownHere within the session.
            return had.Length > 0 && Array.IndexOf(had.Split(','), tale.ToLowerInvariant()) >= 0;
        }

        private static void Learned(Player p, string tale)
        {
            if (Knows(p, tale)) return;
            _knownHere.Add(tale);
            // Appended to what's already there.
            string old = StoryWorld.Text(KnowsKey(p));
            // Every id in _knownHere is merged, not only the new one, so tales learned earlier in
            // the session are written back even if the stored text lost them.
            foreach (string t in _knownHere)
                if (Array.IndexOf(old.Split(','), t.ToLowerInvariant()) < 0) old = old.Length > 0 ? old + "," + t : t;
            StoryWorld.SetText(KnowsKey(p), old);
        }

        // Tales this player knows carry to the resident NPCs near them, and from each on to
        // its household as hearsay.
        private static void Carry(Player p)
        {
            if (UnityEngine.Time.time < _nextCarry) return;
            _nextCarry = UnityEngine.Time.time + CarryEvery;
            Vector3 here = p.transform.position;
            foreach (Tale t in All)
            {
                if (StoryWorld.Var(Key(t)) == 0) continue;
                if (!Where(t, out Vector3 at)) continue;
                if (!Knows(p, t.Id) && !(t.Known != null && StoryCond.All(p, t.Known))) continue;
                foreach (NpcActor a in NpcActor.Live)
                {
                    if (a == null || !NpcResident.Is(a) || a.Zdo == null) continue;
                    if ((a.transform.position - here).sqrMagnitude > CarryNear * CarryNear) continue;
                    // Key is tale id plus NPC seed; Brought stops repeating the memory lookups
                    // every CarryEvery seconds for the same pair. Past 512 entries the whole set
                    // is dropped, which only costs lookups again, since NpcMemory.Find still
                    // prevents retelling.
                    string key = t.Id + " " + NpcKit.Seed(a.Zdo);
                    if (Brought.Contains(key)) continue;
                    if (Brought.Count > 512) Brought.Clear();
                    Brought.Add(key);
                    // An NPC that already remembers the tale in any way keeps that entry, so a
                    // "saw" memory is never downgraded to "heard".
                    if (NpcMemory.Find(a, Key(t), 0L) != null) continue;
                    NpcMemory.Tell(a, Key(t), 0L, Heard);
                    Npcs.Log(a.Id + ": hears «" + t.Id + "» from " + p.GetPlayerName());
                    // Household: the one it's carried to carries it on to its heart.
                    foreach (NpcActor m in NpcHeart.Residents(NpcKit.GetRef(a.Zdo, NpcResident.KHeart)))
                        if (m != null && m != a && NpcMemory.Find(m, Key(t), 0L) == null)
                            NpcMemory.Tell(m, Key(t), 0L, Hearsay);
                }
            }
        }

        // Where the tale's moment is: the pinned "x,y,z" marker (invariant culture), else `at:`.
        private static bool Where(Tale t, out Vector3 at)
        {
            at = Vector3.zero;
            string marker = StoryWorld.Text(Key(t) + "_at");
            // An old moment is nowhere: nobody saw it happen.
            if (marker == Old) return false;
            // Markers are written with invariant culture and one decimal, e.g. "12.5,30.0,-4.1";
            // anything that does not parse as three floats falls back to the tale's `at:` place.
            string[] bits = marker.Split(',');
            if (bits.Length == 3
                && float.TryParse(bits[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float mx)
                && float.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float my)
                && float.TryParse(bits[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float mz))
            {
                at = new Vector3(mx, my, mz);
                return true;
            }
            return StoryWhere.Find(t.At, out at);
        }

        private static bool Near(Tale t, Vector3 pos)
        {
            return Where(t, out Vector3 at) && Vector3.Distance(at, pos) <= t.Near;
        }

        /// <summary>How many witnesses a tale has — and, given a listener, whether they
        /// include that listener; the others' names go into <paramref name="into"/>.
        /// A witness key ends in the player id, so the suffix must start with a digit or '-'.</summary>
        private static int Witnesses(Tale t, List<KeyValuePair<string, string>> texts, string me, Told into)
        {
            // Keys are compared lower-cased against this prefix; the digit-or-'-' check after it
            // keeps a tale whose id extends this one (e.g. "tale_x_w" vs "tale_x_wolf") from being
            // counted.
            string prefix = (Key(t) + WitnessKey).ToLowerInvariant();
            int have = 0;
            foreach (KeyValuePair<string, string> kv in texts)
                if (kv.Key.StartsWith(prefix, StringComparison.Ordinal) && kv.Key.Length != prefix.Length && (char.IsDigit(kv.Key[prefix.Length]) || kv.Key[prefix.Length] == '-')) {
                have++;
                // A match for the asking player sets You instead of listing their own name.
                if (into != null) { if (me != null && kv.Key == prefix + me) into.You = true; else into.Witnesses.Add(NameBack(kv.Value)); }
            }
            return have;
        }

        private const char Cap = '^';

        // Names are kept lower case: a capital becomes ^ and its lower letter, a real ^ is doubled.
        private static string NameKept(string name)
        {
            StringBuilder k = new StringBuilder();
            // Example: "Ann^X" is kept as "^ann^^^x" and NameBack turns it back into "Ann^X".
            // Characters with no lower form stay as they are.
            foreach (char c in name ?? "")
                if (c == '^') k.Append('^').Append('^');
                else if (char.IsUpper(c) && char.ToLowerInvariant(c) != c) k.Append('^').Append(char.ToLowerInvariant(c));
                else k.Append(c);
            return k.ToString();
        }

        private static string NameBack(string kept)
        {
            StringBuilder n = new StringBuilder();
            for (int i = 0; i < kept.Length; i++)
                if (kept[i] == '^' && i + 1 < kept.Length) { i++; n.Append(kept[i] == '^' ? '^' : char.ToUpperInvariant(kept[i])); }
                else n.Append(kept[i]);
            return n.ToString();
        }

        /// <summary>
        /// Saga's ledger: every tale that draws a fate, when it happened, whether the one
        /// asking knows it — and, when asked, who else was there and whether you were among them.
        /// </summary>
        internal sealed class Told
        {
            public string Chapter = "";
            public string Saga = "";
            public string Rumor = "";
            public int Moment;
            public bool Known;
            public bool You;
            public readonly List<string> Witnesses = new List<string>();
        }

        internal static List<Told> Saga(Player p, bool witnesses)
        {
            List<Told> list = new List<Told>();
            // One fetch of the tale texts for the whole table.
            List<KeyValuePair<string, string>> texts = witnesses ? StoryWorld.Texts("tale_") : null;
            foreach (Tale t in All)
            {
                if (t.Saga.Length == 0) continue;
                Told x = new Told { Chapter = t.Chapter, Saga = t.Saga, Rumor = t.Rumor, Moment = StoryWorld.Var(Key(t)) };
                x.Known = x.Moment != 0 && (Knows(p, t.Id) || t.Known != null && StoryCond.All(p, t.Known));
                if (texts != null && x.Moment != 0) Witnesses(t, texts, p.GetPlayerID().ToString(CultureInfo.InvariantCulture), x);
                list.Add(x);
            }
            return list;
        }

        private static readonly Dictionary<NpcActor, float> Next = new Dictionary<NpcActor, float>();
        private static readonly HashSet<string> Ringed = new HashSet<string>();

        /// <summary>
        /// An NPC's look, every LookEvery seconds: a fresh moment within its sphere is seen
        /// and told to its household; an older one may reach it as a rumour (Ring).
        /// </summary>
        internal static void Tick(NpcActor a)
        {
            // Each NPC looks at most once per LookEvery seconds; Forget removes the entry when the
            // NPC is gone so the dictionary doesn't keep it.
            if (Next.TryGetValue(a, out float due) && UnityEngine.Time.time < due) return;
            Next[a] = UnityEngine.Time.time + LookEvery;
            if (All.Count == 0) return;
            double now = NpcRescue.Now;
            foreach (Tale t in All)
            {
                int start = StoryWorld.Var(Key(t));
                if (start == 0) continue; // the moment hasn't happened
                // Past the witness window only the rumour path applies, so a moment can be seen
                // firsthand only in its first Witness seconds.
                if (now - start > Witness) { Ring(a, t, now - start); continue; } // too old to witness: rumour only
                // Any memory other than "saw" is upgraded to "saw" if the NPC is near while the
                // moment is fresh.
                if (NpcMemory.Find(a, Key(t), 0L) is NpcMemory.Entry e && e.What == Saw) continue; // already seen
                if (!Near(t, a.transform.position)) continue;
                NpcMemory.Remember(a, Key(t), 0L, Saw);
                if (Where(t, out Vector3 at)) NpcFeel.Feel(a, "awe", 60f, at + Vector3.up, true);
                foreach (NpcActor other in NpcHeart.Residents(NpcKit.GetRef(a.Zdo, NpcResident.KHeart)))
                    if (other != null && other != a && NpcMemory.Find(other, Key(t), 0L) == null
                        && !Near(t, other.transform.position)) // someone who was there saw it
                        NpcMemory.Tell(other, Key(t), 0L, Heard);
            }
        }

        /// <summary>
        /// A tale's rumour reaches a resident NPC far from it: Hearsay, once per NPC, when the
        /// spread since the moment (<see cref="SpreadPerDay"/> a day, at most
        /// <see cref="SpreadMost"/>) reaches its home.
        /// </summary>
        private static void Ring(NpcActor a, Tale t, double since)
        {
            if (!NpcResident.Is(a)) return;
            string key = t.Id + " " + NpcKit.Seed(a.Zdo);
            if (Ringed.Contains(key)) return;
            if (!Where(t, out Vector3 at)) return;
            // Falls back to 1800 s a day when the environment isn't there. Example: 2 days after
            // the moment, reach is min(2000, 300*2) = 600 m from the NPC's home, on the horizontal
            // plane.
            float day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            float reach = UnityEngine.Mathf.Min(SpreadMost, SpreadPerDay * (float)(since / day));
            if (Utils.DistanceXZ(NpcRules.Home(a), at) > reach) return;
            // The key is added only once the rumour actually reaches the NPC, so a home still out
            // of reach is checked again on later looks.
            if (Ringed.Count > 512) Ringed.Clear();
            Ringed.Add(key);
            if (NpcMemory.Find(a, Key(t), 0L) != null) return; // knows it already
            NpcMemory.Remember(a, Key(t), 0L, Hearsay);
            Npcs.Log(a.Id + ": the rumour of «" + t.Id + "» has reached it (" + UnityEngine.Mathf.RoundToInt(Utils.DistanceXZ(NpcRules.Home(a), at)) + " m off)");
        }

        /// <summary>
        /// An NPC gone: its next look is not held back.
        /// </summary>
        internal static void Forget(NpcActor a)
        {
            Next.Remove(a);
        }

        /// <summary>
        /// The tale an NPC remembers that the player doesn't know yet; one it saw outranks one
        /// it heard, which outranks hearsay.
        /// </summary>
        private static StoryTales.Tale Untold(NpcActor a, Player p, out NpcMemory.Entry e)
        {
            e = null;
            if (a == null || p == null) return null;
            StoryTales.Tale best = null;
            foreach (Tale t in All)
            {
                NpcMemory.Entry m = NpcMemory.Find(a, Key(t), 0L);
                if (m == null || Knows(p, t.Id)) continue;
                if (t.Known != null && StoryCond.All(p, t.Known)) continue;
                // Strictly greater rank replaces the best, so among equal ranks the first tale in
                // load order wins. e is non-null whenever best is set, so Rank(e.What) is reached
                // only after a first pick.
                if (best == null || Rank(m.What) > Rank(e.What)) { best = t; e = m; }
            }
            return best;
        }

        // The tale last offered in talk, learned once it's told.
        private static string _shown = "";

        private const string WitnessKey = "_w"; // tale_<id>_w<player-id>: each player who witnessed it

        private static int Rank(string what) { return what == Saw ? 3 : what == Heard ? 2 : what == Hearsay ? 1 : 0; }

        /// <summary>
        /// Registers the tale conditions (taleuntold, knows), the {tale} talk word, the
        /// taletold deed, and the away-talk source.
        /// </summary>
        internal static void Register()
        {
            StoryCond.Register("taleuntold", new StoryCond.Kind
            {
                Dry = "free", Usage = "taleuntold   (людина, з якою говориш, пам'ятає подію, якої ти не знаєш)",
                Test = (Player p, string[] a) => Untold(NpcTalk.Him, p, out NpcMemory.Entry _) != null,
            });
            // {tale}: what the NPC tells of the tale the player doesn't know yet.
            NpcTalk.Words["{tale}"] = (NpcActor a, Player p) =>
            {
                StoryTales.Tale t = StoryTales.Untold(a, p, out NpcMemory.Entry e);
                // _shown is shared by talk and away-talk: the taletold deed and Told learn
                // whatever tale was shown last, even when it came from another NPC.
                _shown = t != null ? t.Id : "";
                return t != null ? StoryTales.WordsOf(a, t, e) : Lang.T("Та нічого особливого.");
            };
            NpcTalk.Deeds["taletold"] = (NpcActor a, Player p, string[] w) => { if (_shown.Length > 0) StoryTales.Learned(p, _shown); };
            StoryCond.Register("knows", new StoryCond.Kind
            {
                Dry = "me knows:{1} : the tale's moment came and he saw it or was told",
                Usage = "knows <подія>   (подія світу сталася, і гравець її бачив, чув від людини чи знає й так: assets/story/tales)",
                Min = 1, Check = (string[] a) => Story.GoodName(a[1]) ? null : "погана назва події «" + a[1] + "»",
                Test = (Player p, string[] a) =>
                {
                    if (p == null) return false;
                    foreach (Tale t in All)
                        if (t.Id == a[1])
                            return StoryWorld.Var(Key(t)) != 0 && (Knows(p, t.Id) || t.Known != null && StoryCond.All(p, t.Known));
                    return false;
                },
            });
            NpcAway.Sources.Add(new NpcAway.Source()
            {
                Line = (NpcActor a, Player p) =>
                {
                    StoryTales.Tale t = StoryTales.Untold(a, p, out NpcMemory.Entry e);
                    _shown = t != null ? t.Id : "";
                    return t != null ? StoryTales.WordsOf(a, t, e) : null;
                },
                Told = (NpcActor a, Player p) => { if (_shown.Length > 0) StoryTales.Learned(p, _shown); },
            });
        }
    }
}
