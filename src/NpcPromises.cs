/*
 * Keeps each NPC's promises from players as one delimited string in the NPC's locker. The string
 * is parsed into Promise records on every read and written back whole after each change. Dialogue
 * deeds, the console command and build events never edit it directly: they send text acts that
 * only the owning instance applies in Act. Tick, throttled per NPC, settles each promise against
 * its Kind as kept, voided or expired, and remembers kept or broken ones. Themes, Tasks and Yours
 * read the same string to nag past the halfway point and to list open promises.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class NpcPromises
    {
        /// <summary>
        /// Shared last option of every nag node: it ends the talk in a cold tone and leaves the
        /// promise untouched.
        /// </summary>
        private const string Busy = "> Мені зараз не до того. => end !tone cold\n";

        /// <summary>
        /// One nag node per promise kind, named with the same keys as Kinds. "Remember" gives 2
        /// patience. "Couldn't manage" passes that kind to the unpromise deed, takes 2 patience and
        /// leads to c_released; Act also applies the TakenBack attitude change.
        /// </summary>
        private const string Talk =
            "[talk common +]\n" +
            "@c_promise_nag_request\n" +
            "{concern}\n" +
            "> Пам'ятаю. Принесу. => c_heard !patience 2\n" +
            "> Не вийшло. Вибач. => c_released !unpromise request !patience -2\n" +
            Busy +
            "@c_promise_nag_goal\n" +
            "{concern}\n" +
            "> Пам'ятаю. Ще думаю. => c_heard !patience 2\n" +
            "> Не вийшло. Вибач. => c_released !unpromise goal !patience -2\n" +
            Busy +
            "@c_promise_nag_mood\n" +
            "{concern}\n" +
            "> Пам'ятаю. Зроблю. => c_heard !patience 2\n" +
            "> Не вийшло. Вибач. => c_released !unpromise mood !patience -2\n" +
            Busy +
            "@c_promise_nag_arc\n" +
            "{concern}\n" +
            "> Пам'ятаю. Ще не було нагоди. => c_heard !patience 2\n" +
            "> Не вийшло. Вибач. => c_released !unpromise arc !patience -2\n" +
            Busy +
            "@c_promise_nag_food\n" +
            "{concern}\n" +
            "> Пам'ятаю. Принесу. => c_heard !patience 2\n" +
            "> Не вийшло. Вибач. => c_released !unpromise food !patience -2\n" +
            Busy +
            "@c_promise_nag_pay\n" +
            "{concern}\n" +
            "> Пам'ятаю. Заплачу. => c_heard !patience 2\n" +
            "> Не вийшло. Вибач. => c_released !unpromise pay !patience -2\n" +
            Busy +
            "@c_released\n" +
            "{@promise_released}\n" +
            "> {@say_ok} => start\n";

        /// <summary>
        /// A missing or empty value means no promises; Parse skips any malformed record in it.
        /// </summary>
        internal static readonly int KPromise = "RavenWatch_npcPromise".GetStableHashCode(); // гравець|вид|арг|коли|did;...

        /// <summary>
        /// Seconds between checks of one NPC; Tick spreads this to 16–24 s with a random factor.
        /// </summary>
        internal static float LookEvery = 20f;
        /// <summary>
        /// Attitude change that Act applies to the player only when a withdrawal actually removes a
        /// promise.
        /// </summary>
        internal static float TakenBack = -2f;
        /// <summary>
        /// Weight of a nag theme when NpcVoice.Asked is set; NagSaid is used otherwise.
        /// </summary>
        internal static float NagAsked = 58f;
        internal static float NagSaid = 30f;
        /// <summary>
        /// The mood kind's May requires mood strictly below this value.
        /// </summary>
        internal static float MoodFine = 45f;  // вище — він уже не "не до того", обіцянка не годиться

        /// <summary>
        /// Keys here are both the stored Sort and the dialogue argument; Act rejects unknown keys
        /// and Tick drops them. Tick checks Kept before Void, so Void matters only for a promise
        /// not yet kept. goal keeps on this player's goal_done since the promise, or on a player-0
        /// entry once Did is set; without Did that entry voids it. mood stores the Why code, and
        /// once the cause is gone Did decides kept or void. arc voids when the stage moves on.
        /// </summary>
        internal static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>
        {
            { "request", new Kind
              {
                  ArgNow = a => NpcRequests.UntilOf(a).ToString(CultureInfo.InvariantCulture),
                  Due = (a, x) =>
                  {
                      // Request ends at the deadline stored in Arg when it parses and lies after
                      // Since, else three days after Since. Void drops it when the request's
                      // current deadline differs from the stored one while the stored one is still
                      // ahead.
                      long f;
                      // With a 1800 s day and Since 5000: Arg "9000" gives 9000, while Arg "4000"
                      // or unparsable gives 5000 + 3*1800 = 10400.
                      return long.TryParse(x.Arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out f) && f > x.Since
                          ? f : x.Since + 3d*Day;
                  },
                  Kept = (a, x) => Since(NpcMemory.Find(a, "request_done", x.Player), x),
                  Void = (a, x) =>
                      NpcRequests.UntilOf(a).ToString(CultureInfo.InvariantCulture) != x.Arg
                      && long.TryParse(x.Arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out long fr)
                      && NpcRescue.Now < fr,
              } },
            { "goal", new Kind
              {
                  Days = 8,
                  May = NpcGoals.ForYou,
                  ArgNow = GoalKind,
                  Deed = (a, x, made) => x.Arg == "bed" && made.GetComponent<Bed>() != null,
                  Kept = (a, x) => Since(NpcMemory.Find(a, "goal_done", x.Player), x)
                      || (x.Did && Since(NpcMemory.Find(a, "goal_done", 0), x)),
                  Void = (a, x) => GoalKind(a) != x.Arg
                      || Since(NpcMemory.Find(a, "goal_done", 0), x),
              } },
            { "mood", new Kind
              {
                  May = a => NpcToil.Mood(a) < MoodFine && Yours(a),
                  ArgNow = a => WhyNow(a).ToString(CultureInfo.InvariantCulture),
                  Deed = MoodDeed,
                  Kept = (a, x) => x.Did && CauseGone(a, x),
                  Void = (a, x) => !x.Did && CauseGone(a, x),
              } },
            { "arc", new Kind
              {
                  ArgNow = NpcArcs.StageOf,
                  Kept = (a, x) => x.Did,
                  Void = (a, x) => NpcArcs.StageOf(a) != x.Arg, // стадію вже минули без нього
              } },
            { "food", new Kind
              {
                  Days = 1.5f, // їдять не днями: комора одна
                  NoBlame = true,
                  May = a => NpcHunger.IsHungry(a) && NpcMeals.NothingToEat(a),
                  Kept = (a, x) => NpcResident.Is(a) && !NpcHunger.IsHungry(a),
                  Void = (a, x) => !NpcResident.Is(a),
              } },
            { "pay", new Kind
              {
                  Days = 6,
                  NoBlame = true,
                  May = a => NpcToil.Unpaid(a) >= 1 && BoxShort(a),
                  Kept = (a, x) => NpcResident.Is(a) && NpcToil.Unpaid(a) == 0,
                  Void = (a, x) => !NpcResident.Is(a),
              } },
        };

        /// <summary>
        /// XZ radius around the NPC's bed in which a built structural piece counts as the deed for
        /// a BedOpen mood promise.
        /// </summary>
        internal static float RoofNear = 12f;

        /// <summary>
        /// Since is NpcRescue.Now truncated when the promise is added. Did is set by a promisedid
        /// act: it decides the outcome for mood and arc, and lets a player-0 goal_done count for
        /// goal.
        /// </summary>
        internal sealed class Promise
        {
            public long Player;
            public long Since;
            public bool Did;
            public string Sort = "";
            public string Arg = "";
        }

        /// <summary>
        /// Tick calls Kept without a null check, so every kind must set it. A null May allows the
        /// promise, a null ArgNow stores "", a null Due uses Days times the day length, and a null
        /// Deed means building never marks it. NoBlame kinds leave no memory of the player,
        /// whatever the outcome.
        /// </summary>
        internal sealed class Kind
        {
            public Func<NpcActor, Promise, bool> Kept;
            public Func<NpcActor, Promise, bool> Void;
            public Func<NpcActor, bool> May;
            public Func<NpcActor, string> ArgNow;
            public Func<NpcActor, Promise, double> Due;
            public Func<NpcActor, Promise, Piece, bool> Deed;
            public bool NoBlame;
            public float Days = 3f;
        }

        // Скарбничка повна = НПС нічого не винен, а "поповніть" звучить бридко.
        private static bool BoxShort(NpcActor a)
        {
            // Without a heart object this returns false, so a pay promise can't be made.
            GameObject box = NpcKit.Find(NpcKit.GetRef(a.Zdo, NpcResident.KHeart));
            NpcHeart h = box != null ? box.GetComponent<NpcHeart>() : null;
            return h != null && h.Coins < NpcToil.Wage(a);
        }
        /// <summary>
        /// Per-NPC Time.time before which Tick skips; Forget removes the entry on unload.
        /// </summary>
        private static readonly Dictionary<NpcActor, float> Next = new Dictionary<NpcActor, float>();

        private static readonly string[] TalkWords = Lang.Keys(
            "Пам'ятаю. Заплачу.", "Мені зараз не до того.");

        // --- причина, чому він у біді ---
        private static int WhyNow(NpcActor a)
        {
            // Returns 0 when the NPC has no ZDO.
            return a.Zdo != null ? NpcLocker.Int(a.Zdo, NpcToil.KWhy, 0) : 0;
        }

        private static string GoalKind(NpcActor a)
        {
            NpcGoals.Goal g = NpcGoals.Of(a);
            // Empty when there is no goal, so a goal promise made then is voided as soon as a goal
            // appears.
            return g != null ? g.Kind : "";
        }

        private static bool Yours(NpcActor a)
        {
            NpcToil.Why w = (NpcToil.Why)WhyNow(a);
            // These are the three reasons MoodDeed and CauseGone handle, so only they allow a mood
            // promise.
            return w == NpcToil.Why.NoBed || w == NpcToil.Why.NoFire || w == NpcToil.Why.BedOpen;
        }

        private static NpcToil.Why WhyOf(Promise x)
        {
            int v;
            // Unparsable Arg gives None, which MoodDeed treats as no deed and CauseGone as already
            // resolved.
            return int.TryParse(x.Arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
                ? (NpcToil.Why)v : NpcToil.Why.None;
        }

        private static bool MoodDeed(NpcActor a, Promise x, Piece made)
        {
            switch (WhyOf(x))
            {
                case NpcToil.Why.NoBed: return made.GetComponent<Bed>() != null;
                case NpcToil.Why.NoFire: return made.GetComponent<Fireplace>() != null;
                case NpcToil.Why.BedOpen:
                    GameObject bed = NpcKit.Find(NpcLocker.Ref(a.Zdo, NpcResident.KBed));
                    // Any WearNTear piece counts: 10 m from the bed yes, 13 m no; an unfound bed
                    // means no.
                    return bed != null && made.GetComponent<WearNTear>() != null
                        && Utils.DistanceXZ(bed.transform.position, made.transform.position) <= RoofNear;
                default: return false;
            }
        }

        private static bool CauseGone(NpcActor a, Promise x)
        {
            // For None or any other reason this returns true, so the promise settles on the next
            // Tick: kept if Did, voided otherwise.
            switch (WhyOf(x))
            {
                case NpcToil.Why.NoBed: return NpcLocker.HasRef(a.Zdo, NpcResident.KBed);
                case NpcToil.Why.NoFire: return NpcPlaces.AnyFire(a);
                case NpcToil.Why.BedOpen:
                    GameObject bed = NpcKit.Find(NpcLocker.Ref(a.Zdo, NpcResident.KBed));
                    // If the bed object can't be found, the cause is gone only when the bed
                    // reference is gone too; otherwise it asks for a roof half a unit above the
                    // bed.
                    return bed == null
                        ? !NpcLocker.HasRef(a.Zdo, NpcResident.KBed)
                        : NpcToil.Roof(bed.transform.position + Vector3.up * 0.5f);
                default: return true;
            }
        }

        internal static void Built(Player p, Piece made)
        {
            if (p == null || made == null) return;
            foreach (NpcActor a in NpcActor.Live)
            {
                // Only NPCs whose home lies within 50 m XZ of the new piece are checked.
                if (a == null || Utils.DistanceXZ(NpcRules.Home(a), made.transform.position) > 50f)
                    continue;
                Given(a, p, made);
            }
        }

        internal static void Given(NpcActor a, Player p, Piece made)
        {
            if (a == null || p == null || made == null) return;
            string raw = NpcLocker.Get(a, KPromise);
            if (string.IsNullOrEmpty(raw)) return;
            long who = p.GetPlayerID();
            foreach (Promise x in Parse(raw))
            {
                // One piece can mark several promises of this player at once.
                if (x.Player != who || x.Did || !Kinds.TryGetValue(x.Sort, out Kind meta)
                    || meta.Deed == null || !meta.Deed(a, x, made)) continue;
                Did(a, p, x.Sort);
            }
        }

        internal static void Did(NpcActor a, Player p, string kind)
        {
            if (a == null || p == null) return;
            // Sent as an act, so the Did flag is set in Act under its owner and sender checks.
            a.Act("promisedid " + Id(p.GetPlayerID()) + " " + kind);
        }

        internal static List<KeyValuePair<string, long>> Yours(NpcActor a, Player p)
        {
            List<KeyValuePair<string, long>> l = new List<KeyValuePair<string, long>>();
            string raw = a != null && p != null ? NpcLocker.Get(a, KPromise) : null;
            if (string.IsNullOrEmpty(raw)) return l;
            foreach (Promise x in Parse(raw))
            {
                // Value is seconds left until End; it is negative when End is past but Tick hasn't
                // settled the promise yet.
                if (x.Player != p.GetPlayerID() || x.Did
                    || !Kinds.TryGetValue(x.Sort, out Kind _)) continue;
                NpcRequests.Request rq = x.Sort == "request" ? NpcRequests.Of(a) : null;
                string words = x.Sort == "request"
                    ? (rq != null ? Lang.F("принести: {0}",
                        NpcRequests.Words(rq.Item, rq.Count)) : Lang.T("принести те, що просив|просила"))
                    : x.Sort == "goal" ? Lang.T("допомогти з мрією")
                    : x.Sort == "mood" ? Lang.T("зробити щось, щоб полегшало")
                    : x.Sort == "food" ? Lang.T("щоб у коморі була їжа")
                    : x.Sort == "pay" ? Lang.T("поповнити скарбничку")
                    : Lang.T("сказати за нього|неї слово");
                l.Add(new KeyValuePair<string, long>(a.Form(words),
                    (long)(End(Kinds[x.Sort], a, x) - NpcRescue.Now)));
            }
            return l;
        }

        private static bool Since(NpcMemory.Entry e, Promise x)
        {
            // Memory entries older than the promise don't count toward keeping it.
            return e != null && e.At >= x.Since;
        }

        private static double End(Kind k, NpcActor a, Promise x)
        {
            // Food with Since 10000 and a 1800 s day ends at 10000 + 1.5*1800 = 12700.
            return k.Due == null ? x.Since + k.Days * Day : k.Due(a, x);
        }
        /// <summary>
        /// Falls back to 1800 s when EnvMan has no instance.
        /// </summary>
        private static float Day { get { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f; } }
        private static string Id(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        private static List<Promise> Parse(string s)
        {
            List<Promise> l = new List<Promise>();
            foreach (string part in s.Split(';'))
            {
                string[] f = part.Split('|');
                Promise x = new Promise();
                // Records with fewer than four fields, or an unparsable player or time, are
                // skipped; "" gives an empty list.
                if (f.Length < 4 || !long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x.Player)
                    || !long.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out x.Since)) continue;
                x.Sort = f[1];
                x.Arg = f[2];
                // Only an exact fifth field "did" sets the flag.
                x.Did = f.Length > 4 && f[4] == "did";
                l.Add(x);
            }
            return l;
        }

        private static void Write(NpcActor a, List<Promise> l)
        {
            List<string> s = new List<string>();
            // Same field order that Parse expects.
            foreach (Promise x in l) s.Add(Id(x.Player) + "|" + x.Sort + "|" + x.Arg + "|" + Id(x.Since) + (x.Did ? "|did" : ""));
            NpcLocker.Set(a, KPromise, string.Join(";", s.ToArray()));
        }

        internal static bool Has(NpcActor a, long player, string kind)
        {
            string raw = NpcLocker.Get(a, KPromise);
            // Also counts promises already marked Did.
            return !string.IsNullOrEmpty(raw) && Parse(raw).Exists(x => x.Player == player && x.Sort == kind);
        }

        // --- провід ---

        private static void Act(NpcActor a, string[] w)
        {
            // Ignored unless this instance owns the NPC and SentBy accepts the id.
            if (w.Length < 3 || !a.Owned || !long.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long who)
                || !NpcActor.SentBy(who)) return;
            string raw = NpcLocker.Get(a, KPromise);
            // Null stops here, but an empty string goes on as an empty list so the first promise
            // can be added.
            if (raw == null) return;
            List<Promise> l = Parse(raw);
            if (w[0] == "promisedid")
            {
                // The add branch allows one promise per player and kind, so Find sees the only
                // match.
                Promise x = l.Find(p => p.Player == who && p.Sort == w[2]);
                if (x != null && !x.Did)
                {
                    x.Did = true;
                    Write(a, l);
                    Npcs.Log(a.Id + ": you did what you promised (" + w[2] + ", " + who + ")");
                }
            }
            else if (w[0] == "unpromise")
            {
                // Withdrawing nothing returns before the attitude change.
                if (l.RemoveAll(p => p.Player == who && p.Sort == w[2]) == 0) return;
                Write(a, l);
                NpcAttitude.Add(a, who, TakenBack, 100f);
            }
            else if (Kinds.TryGetValue(w[2], out Kind meta)
                && (meta.May == null || meta.May(a)) && !l.Exists(p => p.Player == who && p.Sort == w[2]))
            {
                // Arg captures the state at promise time, which Kept, Void and Due compare against
                // later.
                l.Add(new Promise { Player = who, Sort = w[2], Arg = meta.ArgNow != null ? meta.ArgNow(a) : "",
                    Since = (long)NpcRescue.Now });
                Write(a, l);
                Npcs.Log(a.Id + ": you promised (" + w[2] + ", " + who + ")");
            }
        }

        internal static void Tick(NpcActor a)
        {
            if (Next.TryGetValue(a, out float at) && Time.time < at) return;
            Next[a] = Time.time + LookEvery * UnityEngine.Random.Range(0.8f, 1.2f);
            string raw = NpcLocker.Get(a, KPromise);
            if (string.IsNullOrEmpty(raw)) return;
            List<Promise> l = Parse(raw);
            bool changed = false;
            foreach (Promise x in l.ToArray())
            {
                if (!Kinds.TryGetValue(x.Sort, out Kind k)) { l.Remove(x); changed = true; continue; }
                // Kept is evaluated first so a promise that was kept is never removed silently by
                // Void.
                bool done = k.Kept(a, x);
                if (!done && k.Void != null && k.Void(a, x)) { l.Remove(x); changed = true; continue; }
                if (done || NpcRescue.Now > End(k, a, x))
                {
                    l.Remove(x); changed = true;
                    // Expiry after the player did his part, or of a NoBlame kind, drops the
                    // promise with no memory.
                    if (!done && (x.Did || k.NoBlame)) continue;
                    if (k.NoBlame)
                    {
                        // Reaching here means a NoBlame promise was kept; the phrase is spoken
                        // only if the promising player is within 20 m.
                        Player near = Player.GetClosestPlayer(a.transform.position, 20f);
                        if (near != null && near.GetPlayerID() == x.Player)
                            NpcPhrases.SayOr(a, "promise_eased_" + x.Sort, Lang.T("Ну от, полегшало."), null, NpcActor.Voice.Event);
                        Npcs.Log(a.Id + ": your promise (" + x.Sort + ") came about (by whom: unknown — nothing remembered)");
                        continue;
                    }
                    // Only blame kinds are remembered and told home; the thanks line needs a kept
                    // promise and the promiser within 20 m.
                    NpcMemory.Remember(a, done ? "promise_kept" : "promise_broken", x.Player, "");
                    NpcMemory.TellHome(a, done ? "heard_kept" : "heard_broken", x.Player, "");
                    Player close = done ? Player.GetClosestPlayer(a.transform.position, 20f) : null;
                    if (close != null && close.GetPlayerID() == x.Player)
                        NpcPhrases.SayOr(a, "promise_kept_now", Lang.T("Слова дотримано. Я не забуду."), null, NpcActor.Voice.Event);
                    Npcs.Log(a.Id + ": your promise (" + x.Sort + ") " + (done ? "kept" : "broken"));
                }
            }
            // Written once after the loop, however many promises changed.
            if (changed) Write(a, l);
        }

        internal static void Forget(NpcActor a)
        {
            Next.Remove(a);
        }

        private static void Themes(NpcActor a, Player p, List<KeyValuePair<string, float>> themes)
        {
            string raw = NpcLocker.Get(a, KPromise);
            if (string.IsNullOrEmpty(raw)) return;
            foreach (Promise x in Parse(raw))
            {
                if (x.Player != p.GetPlayerID() || x.Did || !Kinds.TryGetValue(x.Sort, out Kind k)) continue;
                // Nags only after the midpoint: Since 10000 with End 12700 starts nagging after
                // 11350.
                if (NpcRescue.Now <= (x.Since + End(k, a, x)) / 2d) continue;
                themes.Add(new KeyValuePair<string, float>("promise_nag_" + x.Sort,
                    NpcVoice.Asked ? NagAsked : NagSaid));
            }
        }

        private static void Tasks(NpcActor a, Player p, List<string> l)
        {
            string raw = NpcLocker.Get(a, KPromise);
            if (string.IsNullOrEmpty(raw)) return;
            foreach (Promise x in Parse(raw))
            {
                // Only goal, mood, food and pay get a line here.
                if (x.Player != p.GetPlayerID() || x.Did) continue;
                if (x.Sort == "goal")
                    l.Add(Grammar.Fix(Lang.T("ти обіця{в|ла}: допомогти з мрією"), p));
                else if (x.Sort == "mood")
                    l.Add(Grammar.Fix(Lang.T("ти обіця{в|ла}: щось зробити, щоб полегшало"), p));
                else if (x.Sort == "food")
                    l.Add(Grammar.Fix(Lang.T("ти обіця{в|ла}: щоб у коморі була їжа"), p));
                else if (x.Sort == "pay")
                    l.Add(Grammar.Fix(Lang.T("ти обіця{в|ла}: поповнити скарбничку"), p));
            }
        }

        internal static void Wire()
        {
            // All three act names go to Act, which branches on w[0].
            NpcActor.Acts["promise"] = Act;
            NpcActor.Acts["unpromise"] = Act;
            NpcActor.Acts["promisedid"] = Act;
            NpcActor.Ticks.Add(Tick);
            NpcActor.Unloaded.Add(Forget);
            NpcVoice.Sources.Add(Themes);
            NpcTalk.More.Add(Talk);
            NpcMenu.Tasks.Add(Tasks);
            // w[1] is the kind. If the player has a "word" thread, patience is given back by
            // WordEases and a note is written.
            NpcTalk.Deeds["promise"] = delegate (NpcActor a, Player p, string[] w)
            {
                if (w.Length < 2) return;
                a.Act("promise " + Id(p.GetPlayerID()) + " " + w[1]);
                if (NpcThreads.Has(a, p.GetPlayerID(), "word"))
                {
                    NpcPatience.Spend(a, p, -NpcThreads.WordEases);
                    RavenBook.TalkNote(a.Form(Lang.F("{0}: вірить тобі на слово", a.Name)), true);
                }
            };
            NpcTalk.Deeds["unpromise"] = delegate (NpcActor a, Player p, string[] w)
            {
                if (w.Length > 1) a.Act("unpromise " + Id(p.GetPlayerID()) + " " + w[1]);
            };
            Npcs.Commands["promise"] = delegate (Player p, NpcActor who, string[] a, Vector3 aim)
            {
                // "clear" writes the locker directly; any other fourth argument is sent as the
                // kind of a promise act.
                if (a.Length > 3 && a[3] == "clear")
                {
                    NpcLocker.Set(who, KPromise, "");
                    return "Обіцянки знято.";
                }
                if (a.Length > 3)
                {
                    who.Act("promise " + Id(p.GetPlayerID()) + " " + a[3]);
                    return "Сказано.";
                }
                return who.Name + ": " + (NpcLocker.Get(who, KPromise) ?? "шафка ще не тут");
            };
        }

        internal static void Register()
        {
            StoryCond.Register("promised", new StoryCond.Kind
            {
                Usage = "promised <вид>   (ти йому це пообіцяв: request, goal, mood, arc, food, pay)",
                Min = 1,
                Test = delegate (Player p, string[] w)
                {
                    // True for any stored promise of that kind from this player to the NPC in the
                    // current talk, including ones marked Did.
                    return NpcTalk.Him != null && p != null && Has(NpcTalk.Him, p.GetPlayerID(), w[1]);
                },
            });
        }
    }
}
