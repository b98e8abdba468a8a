/*
 * Keeps, for each settler, a book of threads that tie it to individual players, stored as text in
 * two NpcLocker fields: one for the threads, one for when each gift was last given. Memories
 * reported through NpcMemory.Taken tie, cut or mend threads by matching them against the Kinds
 * table, and each change is logged and raised on the StoryBus. On a throttled per-actor tick, a
 * resident settler near a player it has a tied thread with may give that thread's gift, limited by
 * a cooldown per player and gift. The same threads are read back for talk, the profile sheet, a
 * console command and a story condition; Wire and Register hook all of this up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Those who end up part of your day have binds to you. «Bind» is not sentiment (that is
    /// <see cref="NpcAttitude"/>): the settler who hates you could still be tied to you. A settler
    /// keeps a book, written in by what <see cref="NpcMemory.Taken"/> sees, so nothing has to watch.
    /// </summary>
    internal static class NpcThreads
    {
        /// <summary>
        /// Cap on strands kept per settler, counted across all players together; Write trims down
        /// to it.
        /// </summary>
        private const int Most = 30;
        /// <summary>
        /// Locker keys are stable hashes of fixed names, so the same field is found in every
        /// session; KThreads holds the strands, KGiven the gift stamps.
        /// </summary>
        internal static readonly int KThreads = "RavenWatch_npcThreads".GetStableHashCode();
        internal static readonly int KGiven = "RavenWatch_npcThreadGifts".GetStableHashCode();
        /// <summary>
        /// Seconds between a settler's looks for a gift, jittered by Tick to 80–120%, so 48 to 72
        /// seconds at the default.
        /// </summary>
        internal static float LookEvery = 60f;
        /// <summary>
        /// Radius in which Tick looks for the nearest player to give to.
        /// </summary>
        internal static float GiftNear = 15f;

        /// <summary>
        /// A memory in From ties a thread once its count reaches Need, one in Cuts cuts it, and one
        /// in Mends ties it again only if it is cut; fired is in every Cuts list, so that memory
        /// cuts every thread the player holds with the settler.
        /// </summary>
        internal static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>
        {
            { "life", new Kind { Id = "life", Word = Lang.K("життя"),
                From = new[] { "rescued", "revived" }, Cuts = new[] { "fired" } } },
            { "word", new Kind { Id = "word", Word = Lang.K("слово"),
                From = new[] { "promise_kept" }, Cuts = new[] { "promise_broken", "fired" } } },
            { "dream", new Kind { Id = "dream", Word = Lang.K("мрія"),
                From = new[] { "goal_done" }, Cuts = new[] { "fired" } } },
            { "hand", new Kind { Id = "hand", Word = Lang.K("рука"),
                From = new[] { "request_done" }, Need = 3, Cuts = new[] { "clothes_taken", "fired" } } },
            { "time", new Kind { Id = "time", Word = Lang.K("час"),
                From = new[] { "secret_told" }, Cuts = new[] { "insulted", "fired" } } }
        };

        internal sealed class Kind
        {
            public string Id = "";
            public string Word = "";
            public string[] From = new string[0];
            public string[] Cuts = new string[0];
            public string[] Mends = new string[0];
            /// <summary>
            /// Compared with the count passed along with a memory; 1 ties on the first.
            /// </summary>
            public int Need = 1;
        }

        /// <summary>
        /// One thread between this settler and one player: Sort is the Kind id, Source the memory
        /// that last tied or cut it, At the NpcRescue.Now stamp of that change.
        /// </summary>
        internal sealed class Strand
        {
            public long Player;
            public long At;
            public bool Cut;
            public string Sort = "";
            public string Source = "";
        }

        /// <summary>Adds a memory that ties a thread of the given kind, or only mends it once cut.</summary>
        internal static void TiedBy(string thread, string memory, bool onlyMends)
        {
            // The dictionary indexer throws for an unknown id, so only ids in Kinds can be passed;
            // a memory already listed is not added twice.
            Kind k = Kinds[thread];
            var l = new List<string>(onlyMends ? k.Mends : k.From);
            if (!l.Contains(memory)) l.Add(memory);
            // The new array replaces From or Mends for every later Taken call.
            if (onlyMends) k.Mends = l.ToArray(); else k.From = l.ToArray();
        }

        private static List<Strand> Parse(string s)
        {
            // Reads records player,sort,source,at with an optional fifth field c for a cut thread,
            // split by semicolons; a record with under four fields or a non-integer player or time
            // is dropped, and null or empty gives an empty list.
            var l = new List<Strand>();
            if (string.IsNullOrEmpty(s)) return l;
            foreach (string x in s.Split(';'))
            {
                string[] f = x.Split(',');
                var t = new Strand();
                if (f.Length >= 4 && long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out t.Player)
                    && long.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out t.At))
                {
                    t.Sort = f[1]; t.Source = f[2]; t.Cut = f.Length > 4 && f[4] == "c";
                    l.Add(t);
                }
            }
            return l;
        }

        private static void Write(NpcActor a, List<Strand> l)
        {
            while (l.Count > Most)
            {
                // What has held a long time goes first; a cut thread goes before one that is there.
                Strand o = null;
                foreach (Strand s in l)
                    if (o == null || (s.Cut && !o.Cut) || (s.Cut == o.Cut && s.At < o.At)) o = s;
                l.Remove(o);
            }
            var b = new List<string>();
            // Written back in the same record format Parse reads.
            foreach (Strand s in l) b.Add(s.Player.ToString(CultureInfo.InvariantCulture) + "," + s.Sort + "," + s.Source
                + "," + s.At.ToString(CultureInfo.InvariantCulture) + (s.Cut ? ",c" : ""));
            NpcLocker.Set(a, KThreads, string.Join(";", b.ToArray()));
        }

        internal static bool Has(NpcActor a, long player, string kind)
        {
            // True only for a tied thread; a cut one counts as absent here.
            return State(a, player, kind) > 0;
        }

        internal static int State(NpcActor a, long player, string kind)
        {
            // Returns 1 for tied, -1 for cut and 0 when there is no strand or no actor; the first
            // matching strand decides.
            foreach (Strand s in Parse(a != null ? NpcLocker.Get(a, KThreads) : null))
                if (s.Player == player && s.Sort == kind) return s.Cut ? -1 : 1;
            return 0;
        }

        /// <summary>
        /// What binds them, when they SPEAK. The same words the book shows, so the game and a reader
        /// of the book hear the same thing.
        /// </summary>
        internal static List<RavenBook.TalkKnot> Knots(NpcActor a, Player p)
        {
            var l = new List<RavenBook.TalkKnot>();
            // Non-settlers and missing arguments give an empty list.
            if (a == null || p == null || a.Def == null || !a.Def.Settler) return l;
            List<Strand> mine = Parse(NpcLocker.Get(a, KThreads)).FindAll(delegate (Strand x) { return x.Player == p.GetPlayerID(); });
            foreach (Kind k in Kinds.Values)
            {
                Strand s = mine.Find(delegate (Strand e) { return e.Sort == k.Id; });
                if (s == null) continue;
                string[] does;
                Does.TryGetValue(k.Id, out does);
                string deed = NpcMemory.LineOf(a, p, s.Source) ?? "";
                // Only the first letter is raised; the rest stays as LineOf gave it.
                if (deed.Length > 0) deed = char.ToUpper(deed[0]) + deed.Substring(1);
                // Index 0 of a Does pair is the tied text and 1 the cut text; dream and hand have
                // no cut text, so a cut thread of theirs shows an empty Does.
                string what = does != null ? does[s.Cut ? 1 : 0] : null;
                l.Add(new RavenBook.TalkKnot
                {
                    Word = Lang.T(k.Word),
                    Cut = s.Cut,
                    Deed = deed,
                    Does = what != null ? a.Form(Lang.T(what)) : ""
                });
            }
            return l;
        }

        // ------------------------------------------------------------------ signs

        private static void Taken(NpcActor a, string memory, long player, int count)
        {
            if (a.Def == null || !a.Def.Settler) return;
            foreach (Kind k in Kinds.Values)
            {
                // The branches are checked in order per kind. For hand, the request_done that
                // arrives with count 3 ties; with counts 1 and 2 nothing happens, as request_done
                // is in neither Cuts nor Mends.
                if (Array.IndexOf(k.From, memory) >= 0 && count >= k.Need) Set(a, player, k.Id, memory, false);
                else if (Array.IndexOf(k.Cuts, memory) >= 0) Set(a, player, k.Id, memory, true);
                // Made good: a mend ties again a thread that was cut.
                else if (Array.IndexOf(k.Mends, memory) >= 0 && Cut(a, player, k.Id)) Set(a, player, k.Id, memory, false);
            }
        }

        private static bool Cut(NpcActor a, long player, string kind)
        {
            // True only when the strand exists and is cut, which is what lets a mend act.
            foreach (Strand s in Parse(NpcLocker.Get(a, KThreads)))
                if (s.Player == player && s.Sort == kind) return s.Cut;
            return false;
        }

        private static void Set(NpcActor a, long player, string kind, string source, bool cut)
        {
            string was = NpcLocker.Get(a, KThreads);
            // A null book from the locker means nothing is written; the console command reports
            // that same case when it reads null.
            if (was == null) return;
            var l = Parse(was);
            Strand s = l.Find(delegate (Strand e) { return e.Player == player && e.Sort == kind; });
            // Skips a no-op: cutting a thread that was never tied, or setting a strand to the
            // state it already has, so a cut is only recorded and raised after a tie.
            if (s == null ? cut : s.Cut == cut) return;
            if (s == null) l.Add(s = new Strand { Player = player, Sort = kind });
            // Every change moves At to now, which decides which strand Write drops first and the
            // order in Rows.
            s.Source = source; s.Cut = cut; s.At = (long)NpcRescue.Now;
            Write(a, l);
            Npcs.Log(a.Id + ": thread «" + kind + "» " + (cut ? "cut" : "tied") + " with " + player + " (" + source + ")");
            StoryBus.Raise(cut ? "npc_thread_cut" : "npc_thread_tied", a.Id, 0, a.transform.position);
        }

        /// <summary>
        /// Drops an unloaded actor's tick schedule so Next does not keep it.
        /// </summary>
        private static void Forget(NpcActor a) { Next.Remove(a); }

        // ------------------------------------------------------------------ looking

        private static readonly Dictionary<NpcActor, float> Next = new Dictionary<NpcActor, float>();
        private static void Tick(NpcActor a)
        {
            // The next look time is set before the other checks, so a settler that is busy or has
            // no player near still waits a full interval.
            if (Next.TryGetValue(a, out float t) && Time.time < t) return;
            Next[a] = Time.time + LookEvery * UnityEngine.Random.Range(0.8f, 1.2f);
            string b = NpcLocker.Get(a, KThreads);
            // Only a resident with a non-empty book, a mind below the Settled layer and a free
            // voice goes on to look for a player.
            if (string.IsNullOrEmpty(b) || !NpcResident.Is(a) || a.Mind == null || a.Mind.NowLayer >= NpcPlan.Settled
                || !NpcVoice.Free(a)) return;
            Player p = Player.GetClosestPlayer(a.transform.position, GiftNear);
            if (p == null) return;
            long w = p.GetPlayerID();
            foreach (Gift g in Gifts)
            {
                if (!Has(a, w, g.Thread)) continue;
                // Cooldown: with Days 3 and the fallback day of 1800, a gift waits 5400 on the
                // NpcRescue.Now clock after its stamp; a gift never stamped reads 0 and is free at
                // once.
                if ((long)NpcRescue.Now - GivenAt(a, w, g.Id) < g.Days * Day) continue;
                if (!g.Try(a, p)) continue;
                Stamp(a, w, g.Id);
                Npcs.Log(a.Id + ": gift of its thread: " + g.Id + " (" + w + ")");
                // At most one gift per look; the first in Gifts that succeeds wins.
                break;
            }
        }

        private static float Day
        {
            // Falls back to 1800 seconds when no EnvMan instance exists.
            get { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f; }
        }

        // ------------------------------------------------------------------ the gifts

        internal sealed class Gift { public string Id = ""; public string Thread = ""; public float Days = 3f; public Func<NpcActor, Player, bool> Try; }

        /// <summary>
        /// Vouch looks for another settler within VouchNear whose attitude to the player is below
        /// VouchBelow, so with 0 any negative attitude counts.
        /// </summary>
        internal static float VouchBelow = 0f, VouchNear = 12f;
        /// <summary>
        /// Tried in list order by Tick; each gift needs its Thread tied between settler and player,
        /// and Try returns true only if it gave.
        /// </summary>
        internal static readonly List<Gift> Gifts = new List<Gift>
        {
            new Gift { Id = "vouch", Thread = "word", Days = 3f, Try = Vouch }
        };

        internal static float CutDoor = 1.3f;
        internal static float WordEases = 4f;
        internal static float HandEases = 15f;
        internal static float CutInsist = 1.3f;

        /// <summary>
        /// Per kind, the tied text then the cut text shown by Knots; null means nothing is said for
        /// that state.
        /// </summary>
        private static readonly Dictionary<string, string[]> Does = new Dictionary<string, string[]>
        {
            { "life", new[] { Lang.K("Тобі не відмовить у розмові ніколи."), Lang.K("Зачиняється перед тобою легше.") } },
            { "word", new[] { Lang.K("Твоя обіцянка його|її заспокоює."), Lang.K("Не вірить твоїм обіцянкам.") } },
            { "dream", new[] { Lang.K("Розповідає більше навіть не в настрої."), null } },
            { "hand", new[] { Lang.K("Попросити про щось можна раніше."), null } },
            { "time", new[] { Lang.K("Не вимагає спершу вислухати своє."), Lang.K("Вимагає вислухати своє раніше.") } }
        };

        private static bool Vouch(NpcActor a, Player p)
        {
            long w = p.GetPlayerID();
            // Candidates are residents of the same heart as this settler, found through its KHeart
            // ref.
            foreach (NpcActor o in NpcHeart.Residents(NpcKit.GetRef(a.Zdo, NpcResident.KHeart)))
            {
                if (o == null || o == a || o.Def == null || !o.Def.Settler || Utils.DistanceXZ(o.transform.position, a.transform.position) > VouchNear) continue;
                if (NpcAttitude.Of(o, w) >= VouchBelow) continue;
                NpcPhrases.SayOr(a, "thread_vouch",
                    a.Form(Lang.F("{0}, годі. За цю людину я ручаюся.", o.Name)),
                    new Dictionary<string, string> { { "other", o.Name } }, NpcActor.Voice.Event);
                // The other settler is told a vouched memory naming the player and this settler's
                // key; only the first candidate found is spoken for per call.
                NpcMemory.Tell(o, "vouched", w, a.Key);
                return true;
            }
            return false;
        }

        private static long GivenAt(NpcActor a, long player, string gift)
        {
            // Stamps are player,gift,time records split by semicolons. The key ends in a comma, so
            // player 12 does not match 123 and a gift id cannot match a longer one; no stamp or an
            // unparsable one gives 0.
            string s = NpcLocker.Get(a, KGiven);
            if (string.IsNullOrEmpty(s)) return 0;
            string key = player.ToString(CultureInfo.InvariantCulture) + "," + gift + ",";
            foreach (string x in s.Split(';'))
                if (x.StartsWith(key, StringComparison.Ordinal) && long.TryParse(x.Substring(key.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out long t)) return t;
            return 0;
        }

        private static void Stamp(NpcActor a, long player, string gift)
        {
            string key = player.ToString(CultureInfo.InvariantCulture) + "," + gift + ",";
            var b = new StringBuilder();
            // Rebuilds the records without this player's old stamp for the gift and appends the
            // new one at the end, so each pair keeps one stamp.
            foreach (string x in (NpcLocker.Get(a, KGiven) ?? "").Split(';'))
                if (x.Length > 0 && !x.StartsWith(key, StringComparison.Ordinal)) b.Append(x).Append(';');
            NpcLocker.Set(a, KGiven, b.Append(key).Append(((long)NpcRescue.Now).ToString(CultureInfo.InvariantCulture)).ToString());
        }

        // ------------------------------------------------------------------ the book

        private static List<RavenBook.SheetRow> Rows(NpcActor a, Player me)
        {
            // Builds the viewing player's part of the profile sheet: a heading, then one line per
            // thread.
            var l = new List<RavenBook.SheetRow>();
            if (me == null) return l;
            List<Strand> mine = Parse(NpcLocker.Get(a, KThreads)).FindAll(delegate (Strand x) { return x.Player == me.GetPlayerID(); });
            if (mine.Count == 0) return l;
            // Tied threads first, cut after; within each group the newest change first.
            mine.Sort(delegate (Strand x, Strand y) { return x.Cut != y.Cut ? (x.Cut ? 1 : -1) : y.At.CompareTo(x.At); });
            l.Add(RavenBook.SheetRow.Label(Lang.T("що вас пов'язує")));
            foreach (Strand s in mine)
            {
                // A strand whose kind is not in Kinds is skipped.
                Kind k; if (!Kinds.TryGetValue(s.Sort, out k)) continue;
                string why = NpcMemory.LineOf(a, me, s.Source) ?? "";
                l.Add(RavenBook.SheetRow.Line(s.Cut ? Lang.F("обірвано · {0}: {1}", Lang.T(k.Word), why) : Lang.F("{0}: {1}", Lang.T(k.Word), why), !s.Cut, NpcMemory.Ago(s.At)));
            }
            return l;
        }

        private static string Cmd(NpcActor a, string[] w)
        {
            // Expects tie or cut at w[3] and the kind at w[4]; any other form shows the raw book
            // string, or a note when the locker gives null.
            if (w.Length > 4 && (w[3] == "tie" || w[3] == "cut"))
            {
                // Only the owning side writes; otherwise NpcKit.Busy's message, or a fixed one, is
                // returned.
                if (!a.Owned) return NpcKit.Busy(a) ?? "Його веде інша гра.";
                if (!Kinds.ContainsKey(w[4])) return "raven npc thread <хто> tie|cut " + string.Join("|", new List<string>(Kinds.Keys).ToArray());
                Player p = Player.m_localPlayer;
                if (p == null) return "Нема гравця.";
                // Acts for the local player with source console; Set's no-op rules still apply, so
                // cutting an untied thread changes nothing.
                Set(a, p.GetPlayerID(), w[4], "console", w[3] == "cut");
                return "Сказано.";
            }
            return a.Name + ": " + (NpcLocker.Get(a, KThreads) ?? "шафка ще не тут");
        }

        internal static void Wire()
        {
            // Hooks the memory listener, the per-actor tick and unload, the profile rows and the
            // console command; TiedBy here changes the shared hand kind, so gift_liked ties it
            // under hand's Need of 3.
            NpcMemory.Taken.Add(Taken);
            // What a free gift can leave behind: you did not ask, and it costs her nothing to give.
            TiedBy("hand", "gift_liked", false);
            NpcActor.Ticks.Add(Tick);
            NpcActor.Unloaded.Add(Forget);
            NpcProfile.Rows.Add(Rows);
            Npcs.Commands["thread"] = delegate (Player p, NpcActor who, string[] w, Vector3 aim) { return Cmd(who, w); };
        }

        /// <summary>
        /// A condition on a word: «між вами є ця нитка», between the player and the settler
        /// being spoken to (<see cref="NpcTalk"/>).
        /// </summary>
        internal static void Register()
        {
            // Reads the settler being talked to from NpcTalk.Him and is true only for a tied
            // thread; with no conversation or an unknown kind the test is false.
            StoryCond.Register("thread", new StoryCond.Kind
            {
                Usage = "thread <вид>   (між вами є ця нитка: life, word, dream, hand, time)",
                Min = 1,
                Test = delegate (Player p, string[] w)
                {
                    return NpcTalk.Him != null && p != null && Has(NpcTalk.Him, p.GetPlayerID(), w[1]);
                }
            });
        }
    }
}
