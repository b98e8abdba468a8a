/*
 * Keeps one small two-person story per home in the main resident's locker as
 * "arc|stage|otherSeed|since" with an optional "|ran" suffix. Of parses that string and Write
 * stores it, and Write also clears the per-home cache and the standing set. Stage changes arrive
 * as actor acts ("arcstart" and "arc") and pass through Go, which runs the stage's Enter hook; an
 * empty or unknown target ends the line. Tick polls each resident every LookEvery seconds, runs
 * the stage's Step and moves to Then after Days game days. Wire hooks all of this into talk,
 * menus, phrases and fleeing, and Register adds the talk conditions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// A little story that happens to two residents of one home, not small talk between them. The line lives in
    /// the main one's locker: which story, which stage, who the other one is, and since when. Each stage has its
    /// talk themes for both sides, a time after which it moves on, and deeds that move between the stages.
    internal static class NpcArcs
    {
        /// <summary>
        /// Memory key written on a win; Tick reads it once per actor into _brave so fleeing stays
        /// scaled after a reload.
        /// </summary>
        private const string Brave = "arc_hidden_brave";
        /// <summary>
        /// One tag reused as the act name, the talk deed, the console command, the promise key and
        /// the owner tag of the whim plan.
        /// </summary>
        private const string Whose = "arc";
        /// <summary>
        /// Reply option that runs the arctry deed (TryAsk) and then shows the node that prints
        /// _reply through {arc_reply}.
        /// </summary>
        private const string Ask = "> Не суди так суворо. Людина злякалась, а не зрадила. => c_arc_reply !arctry\n";
        /// <summary>
        /// The "!arc X hidden_ashamed" deeds pass the current stage as a guard, so StageAct ignores
        /// the choice unless the line is still at hidden_ashamed.
        /// </summary>
        private const string Talk =
            "[talk common +]\n@start +\n?? arcabout hidden_ashamed\n" + Ask +
            "?? arcabout hidden_ask\n" + Ask +
            "@c_arc_hidden_blame\n{concern}\n" + Ask +
            "> Розумію. => c_heard !patience 3\n" +
            "> Мені зараз не до того. => end !tone cold\n" +
            "@c_arc_hidden_ashamed\n{concern}\n" +
            "> Усі колись бояться. Наступного разу станемо разом. => c_arc_back !arc hidden_brave hidden_ashamed !attitude 3 !patience 4\n" +
            "> Наступного разу бийся або йди звідси. => c_arc_push !arc hidden_push hidden_ashamed !attitude -5 !patience -5\n" +
            "> Я поговорю, щоб не тримали на тебе зла. => c_arc_ask !arc hidden_ask hidden_ashamed !promise arc !patience 3\n" +
            "> Мені зараз не до того. => end !tone cold\n" +
            "@c_arc_back\n{@arc_hidden_back}\n> {@say_ok} => start\n" +
            "@c_arc_push\n{@arc_hidden_push}\n> {@say_ok} => start\n" +
            "@c_arc_ask\n{@arc_hidden_ask}\n> {@say_ok} => start\n" +
            "@c_arc_reply\n{arc_reply}\n> {@say_ok} => start\n";

        /// <summary>
        /// Locker key built from a stable hash of a fixed string, so every machine reads the same
        /// slot.
        /// </summary>
        internal static readonly int KArc = "RavenWatch_npcArc".GetStableHashCode();

        /// How often a resident that is on one looks whether anything has changed for them.
        internal static float LookEvery = 5f;

        /// How much the line weighs among the talk themes: when asked about, and when just said.
        internal static float ThemeAsked = 60f;
        /// <summary>
        /// Themes uses ThemeAsked when NpcVoice.Asked is set and ThemeSaid otherwise.
        /// </summary>
        internal static float ThemeSaid  = 28f;

        /// Past this many days with the other one nowhere in the home, the line is let go.
        internal static float GoneDays = 1f;

        /// How much the two think better of each other once the line comes to peace, or to a win.
        internal static float PeaceBy  = 14f;
        /// <summary>
        /// Peace and Won each pass the larger amount with the other one as the first argument of
        /// TellPerson and the smaller amount with the main one.
        /// </summary>
        internal static float PeaceBack = 8f;
        internal static float WinBy    = 22f;
        internal static float WinBack  = 10f;

        /// How far running away is scaled down while standing in a stage, and after a win.
        internal static float FleeLate  = 0.3f;
        /// <summary>
        /// In the flee scale, standing wins over brave: a brave resident in a standing stage gets
        /// 0.3, not 0.7.
        /// </summary>
        internal static float FleeBrave = 0.7f;

        /// How often the other one agrees to make peace when asked: usually, and when grumpy.
        internal static float Yes = 0.75f;
        /// <summary>
        /// Chosen when the other one's tones contain the grumpy marker; a grumpy roll then succeeds
        /// 35% of the time.
        /// </summary>
        internal static float YesGrumpy = 0.35f;
        /// What being turned away costs of the patience (NpcPatience.Spend).
        internal static float RefusedCosts = 4f;

        /// The stages, by name.
        internal static readonly Dictionary<string, Stage> Stages = new Dictionary<string, Stage>();

        /// Someone who stands by now rather than running off.
        internal static bool Stands(NpcActor a) => _standing.Contains(a);

        /// <summary>
        /// Per-home cache of which resident holds the line; cleared in full by Write, TryAsk, the
        /// arc deed and the clear command so the next lookup rescans.
        /// </summary>
        private static readonly Dictionary<ZDOID, Line> _lines = new Dictionary<ZDOID, Line>();
        /// <summary>
        /// Time.time of each actor's next Tick poll.
        /// </summary>
        private static readonly Dictionary<NpcActor, float> Next = new Dictionary<NpcActor, float>();
        /// <summary>
        /// Time.time when the partner was first not found; removed once the partner is found again.
        /// </summary>
        private static readonly Dictionary<NpcActor, float> Missing = new Dictionary<NpcActor, float>();
        private static readonly HashSet<NpcActor> _standing = new HashSet<NpcActor>();
        private static readonly HashSet<NpcActor> _brave = new HashSet<NpcActor>();
        /// <summary>
        /// Actors whose Brave memory has already been checked, so the check runs once per load.
        /// </summary>
        private static readonly HashSet<NpcActor> _read = new HashSet<NpcActor>();
        /// <summary>
        /// Time.time when a raid stage began watching; used to tell whether a flight came after
        /// that point.
        /// </summary>
        private static readonly Dictionary<NpcActor, float> _raidFrom = new Dictionary<NpcActor, float>();

        /// How long one standing by at a raid holds on before looking again.
        internal static float StandFor = 30f;

        /// <summary>
        /// Last answer from TryAsk, shared by every conversation and read by {arc_reply}.
        /// </summary>
        private static string _reply = "";

        /// <summary>
        /// Day length in seconds, or 1800 without an environment; e.g. GoneDays 1 means 1800
        /// seconds.
        /// </summary>
        private static float Day => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;

        /// <summary>
        /// Returns null for a missing, empty or malformed line; e.g.
        /// "hidden|hidden_ask|42|9000|ran" gives Other 42, Since 9000 and Ran true.
        /// </summary>
        internal static Inst Of(NpcActor a)
        {
            string raw = a != null ? NpcLocker.Get(a, KArc) : null;
            if (string.IsNullOrEmpty(raw)) return null;
            string[] parts = raw.Split('|');
            var inst = new Inst();
            if (parts.Length < 4
                || !uint.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out inst.Other)
                || !long.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out inst.Since))
                return null;
            inst.Arc = parts[0];
            inst.Stage = parts[1];
            inst.Ran = parts.Length > 4 && parts[4] == "ran";
            return inst;
        }

        internal static string StageOf(NpcActor a)
        {
            Inst inst = Of(a);
            return inst == null ? "" : inst.Stage;
        }

        /// <summary>
        /// A null Inst stores an empty string, which Of reads as no line; the cache is dropped
        /// because the holder may have changed.
        /// </summary>
        private static void Write(NpcActor a, Inst i)
        {
            _lines.Clear();
            Mark(a, i);
            NpcLocker.Set(a, KArc, i == null ? "" :
                i.Arc + "|" + i.Stage + "|" + i.Other.ToString(CultureInfo.InvariantCulture) + "|" +
                i.Since.ToString(CultureInfo.InvariantCulture) + (i.Ran ? "|ran" : ""));
        }

        /// <summary>
        /// Home reference stored on the resident's ZDO; ZDOID.None when there is no ZDO or no home.
        /// </summary>
        private static ZDOID Heart(NpcActor a)
        {
            if (a == null || a.Zdo == null) return ZDOID.None;
            return NpcKit.GetRef(a.Zdo, NpcResident.KHeart);
        }

        /// <summary>
        /// Finds the partner among the home's residents by seed; null when the partner is not
        /// resident, which Tick counts as missing.
        /// </summary>
        private static NpcActor BySeed(NpcActor near, uint seed)
        {
            foreach (NpcActor r in NpcHeart.Residents(Heart(near)))
                if (r.Zdo != null && NpcKit.Seed(r.Zdo) == seed) return r;
            return null;
        }

        /// <summary>
        /// A cached entry holds until Until, and an entry with a line only while its Main object
        /// still exists; a rebuild takes the first resident that has a line.
        /// </summary>
        private static Line LineAt(ZDOID heart)
        {
            if (_lines.TryGetValue(heart, out Line line) && Time.time < line.Until && (line.I == null || line.Main != null))
                return line;
            line = new Line { Until = Time.time + LookEvery };
            foreach (NpcActor r in NpcHeart.Residents(heart))
            {
                Inst inst = Of(r);
                if (inst != null)
                {
                    line.Main = r;
                    line.I = inst;
                    break;
                }
            }
            return _lines[heart] = line;
        }

        /// <summary>
        /// Answers from the partner's side: returns the main one only when another resident's line
        /// names this actor's seed.
        /// </summary>
        internal static NpcActor MainOf(NpcActor other, out Inst inst)
        {
            inst = null;
            ZDOID heart = Heart(other);
            if (heart.IsNone()) return null;
            Line line = LineAt(heart);
            if (line.I == null || line.Main == other || line.I.Other != NpcKit.Seed(other.Zdo)) return null;
            inst = line.I;
            return line.Main;
        }

        /// <summary>
        /// Works from either side: the partner of the main one, or the main one for the partner.
        /// </summary>
        private static NpcActor Partner(NpcActor a)
        {
            Inst inst = Of(a);
            if (inst != null) return BySeed(a, inst.Other);
            return MainOf(a, out inst);
        }

        /// <summary>
        /// Only queues an "arcstart" act with the partner's reference; StartAct does the checks and
        /// writes the line.
        /// </summary>
        internal static void Begin(NpcActor main, NpcActor other, string arc, string stage)
        {
            if (main == null || other == null || other.Zdo == null) return;
            main.Act("arcstart " + arc + " " + stage + " " + NpcKit.Ref(other.Zdo.m_uid));
        }

        /// <summary>
        /// Returns a reason text or null. A null locker value means the locker is not loaded yet,
        /// while an empty value means no line; an arc already lived and any line elsewhere in the
        /// home both block a start.
        /// </summary>
        private static string WhyNot(NpcActor a, string arc)
        {
            if (!NpcResident.Is(a)) return "не мешканець";
            if (NpcLocker.Get(a, KArc) == null) return "шафка ще не тут";
            if (Of(a) != null) return "у нього вже є лінія";
            if (NpcMemory.Find(a, "arc_" + arc + "_done", 0L) != null) return "цю лінію він уже прожив";
            foreach (NpcActor r in NpcHeart.Residents(Heart(a)))
                if (Of(r) != null) return "на оселі вже йде лінія: " + r.Name;
            return null;
        }

        /// <summary>
        /// Words are [arcstart, arc, stage, ref]; it acts only on the owning copy, and Go fills in
        /// Since.
        /// </summary>
        private static void StartAct(NpcActor a, string[] w)
        {
            if (w.Length < 4 || !a.Owned || WhyNot(a, w[1]) != null) return;
            GameObject go = NpcKit.Find(NpcKit.Parse(w[3]));
            NpcActor other = go != null ? go.GetComponent<NpcActor>() : null;
            if (other == null || other == a || other.Zdo == null) return;
            Npcs.Log(a.Id + ": a small line begins: " + w[1] + " (with " + other.Id + ")");
            Go(a, new Inst { Arc = w[1], Other = NpcKit.Seed(other.Zdo) }, w[2], other);
        }

        /// <summary>
        /// Words are [arc, target, guard?]; with a guard it moves only if the current stage still
        /// equals that guard. An unknown target is ignored here rather than ending the line.
        /// </summary>
        private static void StageAct(NpcActor a, string[] w)
        {
            Inst inst = w.Length > 1 && a.Owned ? Of(a) : null;
            if (inst == null || !Stages.ContainsKey(w[1])) return;
            if (w.Length > 2 && w[2] != inst.Stage) return;
            Go(a, inst, w[1], BySeed(a, inst.Other));
        }

        /// <summary>
        /// An empty or unknown stage ends the line, so stages without Then (e.g. hidden_ashamed)
        /// end once their Days pass. The line is written before Enter runs, so an Enter that calls
        /// End overwrites it.
        /// </summary>
        private static void Go(NpcActor a, Inst i, string stage, NpcActor other)
        {
            if (string.IsNullOrEmpty(stage) || !Stages.TryGetValue(stage, out Stage s))
            {
                End(a, i);
                return;
            }
            i.Stage = stage;
            i.Since = (long)NpcRescue.Now;
            i.Ran = false;
            Write(a, i);
            Npcs.Log(a.Id + ": line " + i.Arc + " at " + stage);
            s.Enter?.Invoke(a, other, i);
        }

        /// <summary>
        /// The arc_&lt;arc&gt;_done memory makes WhyNot refuse that arc for this actor from then
        /// on.
        /// </summary>
        private static void End(NpcActor a, Inst i)
        {
            Write(a, null);
            NpcMemory.Remember(a, "arc_" + i.Arc + "_done", 0L, "");
            Npcs.Log(a.Id + ": line " + i.Arc + " is over");
        }

        /// <summary>
        /// The order matters: throttle, parse, refresh standing, validate, find the partner, run
        /// Step, then check the time.
        /// </summary>
        internal static void Tick(NpcActor a)
        {
            if (Next.TryGetValue(a, out float next) && Time.time < next) return;
            Next[a] = Time.time + LookEvery;
            if (NpcLocker.Get(a, KArc) == null) return;
            if (_read.Add(a) && NpcMemory.Find(a, Brave, 0L) != null) _brave.Add(a);

            Inst inst = Of(a);
            Mark(a, inst);
            if (inst == null) return;
            if (!NpcResident.Is(a) || !Stages.TryGetValue(inst.Stage, out Stage s))
            {
                LetGo(a, inst);
                return;
            }

            NpcActor other = BySeed(a, inst.Other);
            if (other == null)
            {
                // E.g. partner first missing at Time.time 100 with a 1800 s day: the line is let
                // go once Time.time passes 1900.
                if (!Missing.TryGetValue(a, out float since)) Missing[a] = since = Time.time;
                if (Time.time - since > GoneDays * Day) LetGo(a, inst);
                return;
            }
            Missing.Remove(a);

            string was = inst.Stage;
            if (s.Step != null)
            {
                s.Step.Invoke(a, other, inst);
                // After Step moves or ends the line (hidden_leaves ends it), s still holds the old
                // stage's settings, so the timeout is skipped.
                if (inst.Stage != was || Of(a) == null) return;
            }
            // E.g. hidden_ask with Days 4 and a 1800 s day moves to hidden_brave once 7200 have
            // passed since Since.
            if (NpcRescue.Now - inst.Since > s.Days * Day) Go(a, inst, s.Then, other);
        }

        /// <summary>
        /// Writes no done memory, so the same arc can start again later.
        /// </summary>
        private static void LetGo(NpcActor a, Inst i)
        {
            Write(a, null);
            Missing.Remove(a);
            Npcs.Log(a.Id + ": line " + i.Arc + " let go (someone left)");
        }

        /// <summary>
        /// Clears only in-memory state on unload; the locker line stays.
        /// </summary>
        internal static void Forget(NpcActor a)
        {
            Next.Remove(a);
            Missing.Remove(a);
            _standing.Remove(a);
            _brave.Remove(a);
            _read.Remove(a);
            _raidFrom.Remove(a);
        }

        /// <summary>
        /// An actor is in _standing exactly while its stored stage has Stands set.
        /// </summary>
        private static void Mark(NpcActor a, Inst i)
        {
            if (i != null && Stages.TryGetValue(i.Stage, out Stage s) && s.Stands)
            {
                _standing.Add(a);
                return;
            }
            _standing.Remove(a);
        }

        /// <summary>
        /// FoughtOf returns how long ago the last fight was, so a value no larger than the time
        /// since watching began means that fight happened during the raid; with its ran flag it
        /// sets Ran. Once no raid is near, the whim is freed and the line goes to ranTo or
        /// hidden_after_win.
        /// </summary>
        private static void RaidStep(NpcActor a, NpcActor o, Inst i, string ranTo)
        {
            if (!_raidFrom.TryGetValue(a, out float from)) _raidFrom[a] = from = Time.time;
            if (!i.Ran && NpcMind.FoughtOf(a, out bool ran, out _) <= Time.time - from && ran)
            {
                i.Ran = true;
                Write(a, i);
            }
            if (NpcNews.RaidNear(a))
            {
                StandBy(a, o);
                return;
            }
            _raidFrom.Remove(a);
            Release(a);
            Go(a, i, i.Ran ? ranTo : "hidden_after_win", o);
        }

        /// <summary>
        /// Stage graph: ashamed branches by talk to brave, push or ask; ask goes to peace or brave;
        /// brave and push enter their raid stages when a raid is near; a raid ends in a win,
        /// hidden_ran or hidden_leaves.
        /// </summary>
        private static void Hidden()
        {
            // Enter for both raid stages: restarts the raid clock and begins standing by.
            Action<NpcActor, NpcActor, Inst> standUp = (a, o, i) =>
            {
                _raidFrom[a] = Time.time;
                NpcPhrases.SayOr(a, "arc_hidden_stands", Lang.T("Ні. Цього разу я не ховаюсь."), null, NpcActor.Voice.Event);
                StandBy(a, o);
            };

            Stages["hidden_ashamed"] = new Stage { Theme = "arc_hidden_ashamed", OtherTheme = "arc_hidden_blame", Days = 5f };
            Stages["hidden_ask"] = new Stage { Theme = "arc_hidden_waits", OtherTheme = "arc_hidden_blame", Days = 4f, Then = "hidden_brave" };
            Stages["hidden_after_peace"] = new Stage { Theme = "arc_hidden_peace", OtherTheme = "arc_hidden_peace_other", Days = 1.5f, Enter = Peace };
            Stages["hidden_brave"] = new Stage
            {
                Theme = "arc_hidden_ready", Days = 6f, Stands = true,
                Step = (a, o, i) => { if (NpcNews.RaidNear(a)) Go(a, i, "hidden_brave_raid", o); }
            };
            Stages["hidden_push"] = new Stage
            {
                Theme = "arc_hidden_pushed", Days = 6f, Stands = true,
                Step = (a, o, i) => { if (NpcNews.RaidNear(a)) Go(a, i, "hidden_push_raid", o); }
            };
            Stages["hidden_brave_raid"] = new Stage
            {
                Days = 1f, Then = "hidden_after_win", Stands = true, Enter = standUp,
                Step = (a, o, i) => RaidStep(a, o, i, "hidden_ran")
            };
            Stages["hidden_push_raid"] = new Stage
            {
                Days = 1f, Then = "hidden_after_win", Stands = true, Enter = standUp,
                Step = (a, o, i) => RaidStep(a, o, i, "hidden_leaves")
            };
            Stages["hidden_after_win"] = new Stage { Theme = "arc_hidden_wins", OtherTheme = "arc_hidden_respect", Days = 1.5f, Enter = Won };
            Stages["hidden_ran"] = new Stage { Theme = "arc_hidden_ran", OtherTheme = "arc_hidden_blame", Days = 3f };
            Stages["hidden_leaves"] = new Stage
            {
                Enter = (a, o, i) =>
                {
                    NpcPhrases.SayOr(a, "arc_hidden_leaves", Lang.T("Я не з тих, хто б'ється. Піду."), null, NpcActor.Voice.Event);
                    End(a, i);
                    a.Act("unhire");
                }
            };

            // Registers the flee scale once per Hidden call.
            NpcMind.FleeScales.Add(a => _standing.Contains(a) ? FleeLate : _brave.Contains(a) ? FleeBrave : 1f);
        }

        /// <summary>
        /// Extends an existing whim tagged with Whose rather than stacking plans. Otherwise it
        /// follows the partner at a distance of 3 at a run, or idles in place with no partner;
        /// nothing is ordered if TakeWhim refuses.
        /// </summary>
        private static void StandBy(NpcActor a, NpcActor o)
        {
            if (a.Mind == null) return;
            NpcMind.Plan current = a.Mind.Of(NpcMind.Layer.Whim);
            if (current != null && current.Whose == Whose)
            {
                current.Until = Time.time + StandFor;
                return;
            }
            NpcMind.Plan plan = o != null && o.Zdo != null
                ? new NpcMind.Plan { Kind = NpcMind.Task.Follow, Who = o.Zdo.m_uid, Keep = 3f, Run = true }
                : new NpcMind.Plan { Kind = NpcMind.Task.Idle, To = a.transform.position };
            if (!a.Mind.TakeWhim(plan, StandFor, Whose, true)) return;
            a.Order("fight defend", NpcMind.Layer.Whim, Whose);
            Npcs.Log(a.Id + ": stands by " + (o != null ? o.Id : "itself") + " at the raid");
        }

        /// <summary>
        /// Frees the whim layer under the same tag StandBy used.
        /// </summary>
        private static void Release(NpcActor a)
        {
            if (a.Mind != null) a.Order("free", NpcMind.Layer.Whim, Whose);
        }

        /// <summary>
        /// The main one gets joy for 240; the partner part is skipped when the partner is absent.
        /// </summary>
        private static void Peace(NpcActor a, NpcActor o, Inst i)
        {
            NpcFeel.Tell(a, "joy", 240f);
            if (o == null) return;
            NpcAttitude.TellPerson(o, a, PeaceBy);
            NpcAttitude.TellPerson(a, o, PeaceBack);
            o.Act("forget quarrel_raid");
        }

        /// <summary>
        /// The Brave memory survives unloads; Tick's first read restores _brave from it.
        /// </summary>
        private static void Won(NpcActor a, NpcActor o, Inst i)
        {
            NpcMemory.Remember(a, Brave, 0L, "");
            _brave.Add(a);
            NpcFeel.Tell(a, "joy", 420f);
            NpcPhrases.SayOr(a, "arc_hidden_wins", a.Form(Lang.T("Я стояв|стояла! Я не втік|втекла!")), null, NpcActor.Voice.Event);
            if (o == null) return;
            NpcAttitude.TellPerson(o, a, WinBy);
            NpcAttitude.TellPerson(a, o, WinBack);
            o.Act("forget quarrel_raid");
        }

        /// <summary>
        /// The main one gets the stage's Theme and the partner gets OtherTheme; an empty theme adds
        /// nothing.
        /// </summary>
        private static void Themes(NpcActor a, Player p, List<KeyValuePair<string, float>> themes)
        {
            float weight = NpcVoice.Asked ? ThemeAsked : ThemeSaid;
            Stage s;
            Inst inst = Of(a);
            if (inst != null)
            {
                if (Stages.TryGetValue(inst.Stage, out s) && s.Theme.Length > 0)
                    themes.Add(new KeyValuePair<string, float>(s.Theme, weight));
                return;
            }
            if (MainOf(a, out inst) != null && Stages.TryGetValue(inst.Stage, out s) && s.OtherTheme.Length > 0)
                themes.Add(new KeyValuePair<string, float>(s.OtherTheme, weight));
        }

        /// <summary>
        /// Shows a reminder only at hidden_ask and only if the player promised the main one, as the
        /// talk's "!promise arc" records. From the main side it names the partner, and from the
        /// partner side it names the main one.
        /// </summary>
        private static void Tasks(NpcActor a, Player p, List<string> l)
        {
            Inst inst = Of(a);
            NpcActor main = inst != null ? a : MainOf(a, out inst);
            NpcActor other = inst != null && main == a ? BySeed(a, inst.Other) : null;
            if (main == null || inst.Stage != "hidden_ask" || !NpcPromises.Has(main, p.GetPlayerID(), Whose)) return;
            l.Add(main == a
                ? Grammar.Fix(Lang.T("ти обіця{в|ла} поговорити з: ") + (other != null ? other.Name : "…"), p)
                : Grammar.Fix(Lang.T("ти обіця{в|ла} заступитися за: ") + main.Name, p));
        }

        /// <summary>
        /// Called while talking to the partner. Agreeing needs patience at least Dry and a roll
        /// under Yes (0.75) or YesGrumpy (0.35); a refusal costs RefusedCosts patience. Either way
        /// the promise counts as kept and the main one is moved, guarded by the current stage.
        /// </summary>
        private static void TryAsk(NpcActor other, Player p, string[] w)
        {
            NpcActor main = MainOf(other, out Inst inst);
            if (main == null)
            {
                _reply = "…";
                return;
            }
            bool agrees = NpcPatience.Of(other, p) >= NpcPatience.Dry
                && UnityEngine.Random.value < (NpcPhrases.Tones(other).Contains("бурч") ? YesGrumpy : Yes);
            _reply = NpcPhrases.Compose(other, agrees ? "arc_hidden_agrees" : "arc_hidden_refuses", p) ?? "…";
            if (!agrees) NpcPatience.Spend(other, p, RefusedCosts);
            NpcPromises.Did(main, p, Whose);
            main.Act("arc " + (agrees ? "hidden_after_peace" : "hidden_brave") + " " + inst.Stage);
            _lines.Clear();
        }

        /// <summary>
        /// Hidden runs first so Stages is filled before any act or tick can look up a stage.
        /// </summary>
        internal static void Wire()
        {
            Hidden();
            NpcActor.Acts["arcstart"] = StartAct;
            NpcActor.Acts[Whose] = StageAct;
            NpcActor.Ticks.Add(Tick);
            NpcActor.Unloaded.Add(Forget);
            NpcVoice.Sources.Add(new NpcVoice.Source(Themes));
            // Lets phrases use {arc_other} for the partner's name from either side.
            NpcPhrases.ValueSources.Add((a, to, v) =>
            {
                NpcActor partner = Partner(a);
                if (partner != null) v["arc_other"] = partner.Name;
            });
            NpcTalk.More.Add(Talk);
            NpcMenu.Tasks.Add(Tasks);
            NpcTalk.Words["{arc_reply}"] = (a, p) => _reply;
            NpcTalk.Deeds["arctry"] = TryAsk;
            // With no guard word, the current stage is passed, so the move is always guarded.
            NpcTalk.Deeds[Whose] = (a, p, w) =>
            {
                if (w.Length > 1) a.Act("arc " + w[1] + " " + (w.Length > 2 ? w[2] : StageOf(a)));
                _lines.Clear();
            };
            Npcs.Commands[Whose] = Command;
        }

        /// <summary>
        /// With no subcommand it prints the raw locker value. "clear" erases the line without a
        /// done memory; "start" matches the partner by Name or Key (the last match wins); a bare
        /// stage name jumps without a guard.
        /// </summary>
        private static string Command(Player p, NpcActor who, string[] a, Vector3 aim)
        {
            if (a.Length < 4) return who.Name + ": " + (NpcLocker.Get(who, KArc) ?? "шафка ще не тут");
            if (a[3] == "clear")
            {
                NpcLocker.Set(who, KArc, "");
                _lines.Clear();
                return "Лінію знято.";
            }
            if (a[3] == "start" && a.Length > 4)
            {
                NpcActor other = null;
                foreach (NpcActor r in NpcHeart.Residents(Heart(who)))
                    if (r != who && (r.Name == a[4] || r.Key == a[4])) other = r;
                if (other == null) return "Нема такого серед людей цієї оселі: " + a[4];
                string why = WhyNot(who, "hidden");
                if (why != null) return "Лінію не почато: " + why + ".";
                Begin(who, other, "hidden", "hidden_ashamed");
                return "Лінію почато.";
            }
            if (!Stages.ContainsKey(a[3])) return "raven npc arc <хто> [<етап> | clear | start <ім'я другого>]";
            who.Act("arc " + a[3]);
            return "Сказано.";
        }

        /// <summary>
        /// "arc" tests the talked-to actor's own stage; "arcabout" tests it as the partner of
        /// another resident's line.
        /// </summary>
        internal static void Register()
        {
            StoryCond.Register(Whose, new StoryCond.Kind
            {
                Usage = "arc <етап>   (мала лінія цієї людини на цьому етапі)",
                Min = 1,
                Test = (p, w) => StageOf(NpcTalk.Him) == w[1]
            });
            StoryCond.Register("arcabout", new StoryCond.Kind
            {
                Usage = "arcabout <етап>   (ця людина — другий у малій лінії на цьому етапі)",
                Min = 1,
                Test = (p, w) => MainOf(NpcTalk.Him, out Inst inst) != null && inst.Stage == w[1]
            });
        }

        /// <summary>
        /// Other is the partner's seed, Since is when the current stage began, and Ran marks a
        /// flight during the current raid stage.
        /// </summary>
        internal sealed class Inst
        {
            public uint Other;
            public long Since;
            public bool Ran;
            public string Arc = "";
            public string Stage = "";
        }

        /// <summary>
        /// Stands puts the holder in _standing; an empty Then ends the line when Days run out. Days
        /// defaults to 3, but hidden_leaves ends the line in its Enter.
        /// </summary>
        internal sealed class Stage
        {
            public bool Stands;
            public Action<NpcActor, NpcActor, Inst> Enter;
            public Action<NpcActor, NpcActor, Inst> Step;
            public string Theme = "";
            public string OtherTheme = "";
            public string Then = "";
            public float Days = 3f;
        }

        private sealed class Line
        {
            public NpcActor Main;
            public Inst I;
            public float Until;
        }
    }
}
