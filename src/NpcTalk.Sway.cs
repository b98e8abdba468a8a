using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal static partial class NpcTalk
    {
        /// <summary>The node's own raven lines first, then a made-up cut. Null when no raven speaks.</summary>
        private static List<RavenBook.TalkSay> Cut(
            NpcTalk.Node n, string node, string worry, bool opening,
            List<RavenBook.TalkRow> rows, List<Answer> ans, Player p)
        {
            // The node's own raven lines first, each once per player.
            for (int i = 0; i < n.Ravens.Count; i++)
            {
                RavenLine d = n.Ravens[i];
                string at = ReadKey(_talk.Id, "raven_" + n.Id + "_" + i);
                if (Story.Flag(p, at) || !StoryCond.All(p, d.When)) continue;
                bool melt;
                if (!Present(p, d.Who, out melt)) continue;
                // The flag is set before the line is spoken, so the line cannot come up again even
                // if the talk breaks off.
                Story.SetFlag(p, at, true);
                return Speak(p, melt, Grammar.Fix(Lang.T(d.Text), p), d.Aloud, rows, ans, node);
            }

            // A made-up cut is tried only when none of the node's lines passed its flag, its
            // conditions and its raven check.
            return Made(node, worry, opening, rows, ans, p);
        }

        private static List<RavenBook.TalkSay> Made(
            string node, string worry, bool opening, List<RavenBook.TalkRow> rows,
            List<Answer> ans, Player p)
        {
            // One roll per talk. The checks before `_cutRolled` is set, such as no raven or the
            // cooldown, leave the chance open for a later node.
            if (_cutRolled || !Minded || Plugin.Instance == null)
                return null;
            // Only at the opening, on a worry or at a cut place, and never in a rescue.
            if ((!opening && worry == null && !CutPlaces.Contains(node))
                || NpcRescueTalk.State(With) != null)
                return null;
            if (Cozy.Quieted) { CutWhy("another raven is speaking"); return null; }

            bool munin;
            // A current worry outranks the talk's top theme, and that theme is used only at the
            // opening.
            string theme = worry ?? (opening && _top != null ? _top.Theme : null);
            NpcVoice.Group group = theme != null ? NpcVoice.GroupOf(theme) : null;

            // A personal worry is his own: no raven remarks on it.
            if (group != null && group.Personal)
            {
                CutWhy("its own (" + group.Id + ")");
                return null;
            }

            // The cooldown is per talked-with actor, keyed by his seed.
            uint key = SeedOf(With);
            if (!RavenHere(p, "any", out munin))
            {
                CutWhy(WhyNoRaven(p));
                return null;
            }

            float done;
            if (CutAfter.TryGetValue(key, out done) && Time.time < done)
            {
                CutWhy("not again so soon");
                return null;
            }
            // This is set before the roll, so a failed roll also uses up this talk's chance.
            _cutRolled = true;

            if (UnityEngine.Random.value >= CutChance)
            {
                CutWhy("the roll");
                return null;
            }
            // The tag decides which raven phrases are asked for. If there are no words for it, the
            // cooldown is left unset.
            string tag = CutTag(theme, group, munin);
            string line = Plugin.Instance.ComposeTagged(p, munin, tag);
            if (string.IsNullOrEmpty(line))
            {
                CutWhy("no words for " + tag);
                return null;
            }
            // A crude cap: past 128 entries every cooldown is dropped at once, not just the stale
            // ones.
            if (CutAfter.Count > 128) CutAfter.Clear();
            // The cooldown starts only once a line was actually found and will be spoken.
            CutAfter[key] = Time.time + CutEvery;

            NpcMemory.Tell(With, RavenMocked, p.GetPlayerID(), "");
            return Speak(p, munin, line, true, rows, ans, node);
        }

        /// <summary>
        /// What about his trouble the raven says: the theme itself, the theme
        /// without its "low_" prefix, the theme's group, or anything at all.
        /// </summary>
        private static string CutTag(string theme, NpcVoice.Group g, bool munin)
        {
            if (theme != null)
            {
                // Fallback order, e.g. theme "low_cold": "ppl_low_cold", then "ppl_cold", then
                // "ppl_" plus the group id, then "ppl_any". "ppl_any" is returned unchecked, and
                // an empty compose is handled by the caller.
                if (Patterns.Has(Plugin.Instance.PhraseDir, munin, "ppl_" + theme))
                    return "ppl_" + theme;
                if (theme.StartsWith("low_", StringComparison.Ordinal)
                    && Patterns.Has(Plugin.Instance.PhraseDir, munin, "ppl_" + theme.Substring(4)))
                    return "ppl_" + theme.Substring(4);
            }
            return g != null && Patterns.Has(Plugin.Instance.PhraseDir, munin, "ppl_" + g.Id)
                ? "ppl_" + g.Id : "ppl_any";
        }

        private static void CutWhy(string why)
        {
            Npcs.Log(With.Id + ": no raven in this talk: " + why);
        }

        /// <summary>
        /// What "no raven" in this talk comes down to, for the log: no book,
        /// no raven on the shoulder, a raven that is not yours, away or asleep.
        /// </summary>
        private static string WhyNoRaven(Player p)
        {
            if (!RavenBook.Given(p)) return "no book yet";
            ItemDrop.ItemData onM = RavenSeat.On(p, true);
            ItemDrop.ItemData onH = RavenSeat.On(p, false);
            if (onM == null && onH == null) return "none on the shoulder";

            // Hugin's seat first, then Munin's.
            ItemDrop.ItemData bird = onH ?? onM;
            // Active bird: a stranger's gives "not yours", an away one gives "away", otherwise
            // "?". An inactive bird gives "asleep".
            return Trust.Active(bird) ? Trust.Stranger(bird, p) ? "not yours"
                : Trust.Away(bird) ? "away" : "?" : "asleep";
        }

        private static List<RavenBook.TalkSay> Speak(
            Player p, bool munin, string line, bool aloud, List<RavenBook.TalkRow> rows,
            List<Answer> ans, string node)
        {
            Voice(p, munin, line);
            List<RavenBook.TalkSay> said = new List<RavenBook.TalkSay>();
            said.Add(new RavenBook.TalkSay
            {
                Kind = aloud ? 2 : 3,
                Name = Plugin.RavenName(munin),
                Text = line,
                Munin = munin,
            });

            // What he says back to the raven; without it there is nothing to answer.
            string back = aloud ? NpcPhrases.Compose(With, "raven_said", p) : null;
            // If he says nothing back, no reply rows are added and nothing is locked.
            if (string.IsNullOrEmpty(back))
                return said;
            said.Add(new RavenBook.TalkSay { Kind = 0, Text = NpcBody.Spoken(With, back), ToRaven = true });

            // Inserted at 0, 1 and 2, the raven replies lead the list in the order shut, agree,
            // skip.
            Reply(rows, ans, 0, Lang.T(munin ? "Замовкни, Муніне." : "Замовкни, Хугіне."), "shut", munin, node);
            Reply(rows, ans, 1, Lang.T("Він має рацію."), "agree", munin, node);
            Reply(rows, ans, 2, Lang.T("Не зважай на нього."), "skip", munin, node);
            // This runs after the inserts. Ring 5 rows are skipped, so only the raven replies stay
            // open.
            Lock(rows, Plugin.RavenName(munin));
            return said;
        }

        /// <summary>
        /// The raven is answered first: every other answer waits until then.
        /// </summary>
        private static void Lock(List<RavenBook.TalkRow> rows, string raven)
        {
            string why = Lang.F(
                "Спершу відповідай ворону: {0} чекає.", raven);
            // Rows already off keep their own tip, and the wait tip goes only on the ones disabled
            // here.
            foreach (RavenBook.TalkRow r in rows)
                if (r.Ring != 5 && !r.Off)
                {
                    r.Off = true;
                    r.Tip = why;
                }
        }

        private static void Reply(List<RavenBook.TalkRow> rows, List<Answer> ans,
            int at, string text, string kind, bool munin, string node)
        {
            Answer a = new Answer { Text = text, To = node };
            a.Acts.Add("ravenreply " + kind + " " + (munin ? 1 : 0));
            // `ans` and `rows` get the same index, so the two lists stay parallel. Every insert
            // must touch both.
            ans.Insert(at, a);
            rows.Insert(at, new RavenBook.TalkRow { Text = text, Ring = 5 });
        }

        private static void Voice(Player p, bool munin, string line)
        {
            RavenVoice.Say(p.gameObject, munin, RavenVoice.VoiceOf(p, munin, p.gameObject),
                line, s => With != null, null, 0f);
            Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(line));
        }

        /// <summary>
        /// You told the raven off in the NPC's dialogue: the raven's trust
        /// takes the hit, and the note says how.
        /// </summary>
        private static void RavenHurt(Player p, bool munin, float points)
        {
            bool dropped;
            ItemDrop.ItemData ib = RavenSeat.On(p, munin);
            // Three outcomes: trust lost, a streak at top trust reset, or no change.
            float lost = Trust.Offend(ib, points, out dropped);
            if (lost > 0f)
                RavenBook.TalkNote(Lang.F("{0}: довіра до тебе падає", Plugin.RavenName(munin)), false);
            else if (dropped)
                RavenBook.TalkNote(Lang.F("{0} образився: дні на найвищій довірі почнуться заново", Plugin.RavenName(munin)), false);
            else
            {
                // The "no change" note is shown only for an active, present bird of your own.
                // Otherwise the note is silent.
                if (ib != null && Trust.Active(ib) && !Trust.Away(ib) && !Trust.Stranger(ib, p))
                    RavenBook.TalkNote(Lang.F("{0} образився, але довіра не змінилась", Plugin.RavenName(munin)), false);
            }
        }

        private static void RavenReply(NpcActor a, Player p, string[] w)
        {
            // `w[1]` is the reply kind and `w[2]` is "1" for Munin. Anything shorter is ignored.
            if (w.Length < 3) return;
            bool munin = w[2] == "1";

            // The raven cuts in once only, whatever the answer.
            _afterRaven = true;

            // The NPC takes the answer as a tone toward himself; the raven
            // has the last word on it.
            string isAbout = null;
            // "skip" and any unknown kind both go to the default.
            switch (w[1])
            {
                case "shut":
                    _instead = NpcPhrases.Compose(a, "raven_shut", p);
                    // Telling the raven off reads to him as warmth toward himself, while the
                    // raven's trust pays for it.
                    Tone(a, p, new[] { "tone", "warm" });
                    RavenHurt(p, munin, ShutTrust);
                    isAbout = "ppl_shut";
                    break;
                case "agree":
                    _instead = NpcPhrases.Compose(a, "raven_agree", p);
                    // Siding with the raven reads to him as rude, weighted per raven.
                    Tone(a, p, new[] { "tone", "rude",
                        (munin ? AgreeMunin : AgreeHugin).ToString(CultureInfo.InvariantCulture) });
                    if (Trust.Talked(munin) > 0f)
                        RavenBook.TalkNote(Lang.F("{0}: довіра до тебе росте", Plugin.RavenName(munin)), true);
                    isAbout = "ppl_agree";
                    break;
                default:
                    _instead = NpcPhrases.Compose(a, "raven_skip", p);
                    RavenHurt(p, munin, SkipTrust);
                    isAbout = "ppl_skip";
                    break;
            }
            if (isAbout == null || Plugin.Instance == null) return;
            string cut = Plugin.Instance.ComposeTagged(p, munin, isAbout);
            if (string.IsNullOrEmpty(cut)) return;
            Voice(p, munin, cut);
            // The raven's last word is kept for the next book entry, not returned here.
            _cutNext = new RavenBook.TalkSay
            {
                Kind = 3, Name = Plugin.RavenName(munin), Text = cut, Munin = munin,
            };
        }

        /// <summary>
        /// What he remembers you did together (a kit put in his hands, his
        /// thanks, a request granted): only the ones he has words for.
        /// </summary>
        private static List<NpcMemory.Entry> SharedOf(NpcActor a, Player p)
        {
            List<NpcMemory.Entry> got = new List<NpcMemory.Entry>();
            if (a == null || p == null) return got;

            long player = p.GetPlayerID();
            foreach (NpcMemory.Entry e in NpcMemory.About(a, player))
                if (e.Player == player && Array.IndexOf(Shared, e.Kind) >= 0
                    && NpcPhrases.Has(a, "recall_" + e.Kind))
                    got.Add(e);
            return got;
        }

        /// <summary>When the memory was made, cut down to an int.</summary>
        private static int Moment(NpcMemory.Entry e)
        {
            // Keeps the low 31 bits so the value is never negative, e.g. 0x100000005 gives 5. It
            // is compared against the stored row count.
            return (int)((e.At & 0x7FFFFFFFL));
        }

        /// <summary>
        /// Something you did together comes up. Brought up again within a
        /// day, he says so and it costs patience; the same memory once more
        /// later gives nothing new.
        /// </summary>
        private static void Recall(NpcActor a, Player p, string[] w)
        {
            RecallSaid = "…";
            List<NpcMemory.Entry> left = SharedOf(a, p);
            if (left.Count == 0) return;

            // The one recalled longest ago, never-recalled ones first.
            NpcMemory.Entry what = null;
            // Never-recalled or elsewhere rows score -1, so they beat any stamped time. On ties
            // the first entry stays.
            long best = long.MaxValue;
            foreach (NpcMemory.Entry e in left)
            {
                Row own = FindRow(p, "m", a, e.Kind);
                long said = own == null || Elsewhere(own) ? -1 : own.At;
                if (said < best)
                {
                    best = said;
                    what = e;
                }
            }
            // `what` is set here because `left` is non-empty and every score is below
            // `long.MaxValue`.
            Row r = FindRow(p, "m", a, what.Kind);
            // Within 24 game hours it costs 2 patience, and the row is not restamped, so the
            // window runs from the earlier recall.
            if (r != null && !Elsewhere(r) && NowSec - r.At < 24f * GameHour)
            {
                RecallSaid = NpcPhrases.Compose(a, "recall_again", p) ?? a.Form(Lang.T("Ми ж про це вже згадували."));
                NpcPatience.Spend(a, p, 2f);
                return;
            }

            // The same memory as last time: said, but nothing warmer for it.
            bool fresh = r == null || Elsewhere(r) || r.Count != Moment(what);
            // The row is restamped even when the memory is not fresh, which restarts the 24-hour
            // window.
            r = PutRow(p, "m", a, what.Kind);
            r.At = NowSec;
            r.Count = Moment(what);
            SaveRows(p);

            RecallSaid = NpcPhrases.Compose(a, "recall_" + what.Kind, p) ?? "…";
            if (!fresh) return;

            // Liking, patience and the warmer note are given only for a fresh memory.
            NpcAttitude.Tell(a, p.GetPlayerID(), RecallWarm, 100f);
            NpcPatience.Spend(a, p, -TonePatience);
            Warmer(a);
            Npcs.Log(a.Id + ": recalls «" + what.Kind + "» with you");
        }

        private static void WireRecall()
        {
            Deeds["recall"] = Recall;
            Words["{recall}"] = (a, p) => RecallSaid;
            StoryCond.Register("shared", new StoryCond.Kind
            {
                Usage = "shared   (він пам'ятає щось, що ви пережили разом, і має про це слова)",
                Test = (p, w) =>
                {
                    return SharedOf(Him, p).Count > 0;
                },
            });
        }

        internal static void SwayOn(string what) { _sway = what; }

        /// <summary>
        /// The persuasion answers under "{sway}": one per value it can be
        /// argued with, each leading to "swayed".
        /// </summary>
        private static string SwayAnswers(string what)
        {
            StringBuilder b = new StringBuilder();
            // Each entry is "value:text". E.g. "fear:Text" for "favour" gives "> Text => swayed
            // ?swayable favour !sway fear favour".
            foreach (string line in SwayText[what])
            {
                int at = line.IndexOf(':');
                b.Append("> ").Append(line.Substring(at + 1))
                    .Append(" => swayed ?swayable ").Append(what)
                    .Append(" !sway ").Append(line.Substring(0, at)).Append(' ').Append(what)
                    .Append('\n');
            }
            return b.ToString();
        }

        private static bool Swayable(NpcActor a, Player p, string what)
        {
            if (a == null || p == null) return false;
            if (what == "leave")
            {
                Row r = FindRow(p, "s", a, "leave");
                // "leave" needs him to be leaving and no try within the last `SwayAgain` game
                // hours.
                return NpcToil.Leaving(a) && (r == null || Elsewhere(r) || NowSec - r.At >= SwayAgain * GameHour);
            }
            // "peace" and "favour" need a pending persuasion in this very talk with him.
            return _sway != null && With == a
                && (what == "peace" ? _sway == "peace" : _sway.StartsWith("favour ", StringComparison.Ordinal));
        }

        private static void Sway(NpcActor a, Player p, string[] w)
        {
            SwaySaid = "…";
            if (a == null || p == null || w.Length < 3 || !Swayable(a, p, w[2])) return;
            string val = w[1], what = w[2];

            // What the favour was about; the persuasion is used up either way.
            string under = what == "favour" ? _sway.Substring("favour ".Length) : null;
            _sway = null;
            // The leave row is stamped before the roll, so a failed try also starts the wait.
            if (what == "leave")
            {
                Row r = PutRow(p, "s", a, "leave");
                r.At = NowSec;
                SaveRows(p);
            }

            // The value argued with sets the odds; the warmer and more
            // patient he is toward you, the better.
            float by = NpcNature.SwayBy(a, val);
            // E.g. base times `by` = 0.5, attitude 50 (×1.5), patience 50 (×0.9) gives 0.675, kept
            // within 0.05 and `SwayMost`. At attitude -100 the attitude factor is 0, so the floor
            // of 0.05 applies.
            float chance = Mathf.Clamp(SwayBase * by
                * (1f + NpcAttitude.Of(a, p.GetPlayerID()) / 100f)
                * Mathf.Lerp(0.6f, 1.2f, NpcPatience.Of(a, p) / 100f),
                0.05f, SwayMost);
            bool said = UnityEngine.Random.value < chance;
            Npcs.Log(a.Id + ": talked round by " + val + " (" + what + ", "
                + Mathf.RoundToInt(chance * 100f) + "%): " + (said ? "yes" : "no"));

            if (!said)
            {
                // A value he takes badly doubles the patience cost. Fear taken badly also
                // irritates him.
                bool sharp = by < SwayWrong;
                NpcPatience.Spend(a, p, SwayCost * (sharp ? 2f : 1f));
                if (sharp && val == "fear")
                    NpcPatience.Irritate(a, p, SwayThreatIrk);
                SwaySaid = NpcPhrases.Compose(a, sharp ? "sway_wrong" : "sway_no", p) ?? a.Form(Lang.T("Ні. Не переконаєш."));
                return;
            }

            string yes = NpcPhrases.Compose(a, what == "leave" ? "sway_stay" : "sway_yes", p) ?? a.Form(Lang.T("Ну… гаразд."));
            NpcActor with;
            NpcMemory.Entry ago;
            switch (what)
            {
                case "leave":
                    // He was leaving: he stays.
                    a.Act("stay");
                    NpcMemory.Tell(a, "stayed", p.GetPlayerID(), "");
                    SwaySaid = yes;
                    break;
                case "peace":
                    ago = NpcAttitude.LastQuarrel(a, out with);
                    // With no quarrel to mend, he just agrees, with no peace note.
                    if (ago == null || with == null) { SwaySaid = yes; break; }
                    NpcAttitude.MadePeace(a, with, ago, p);
                    SwaySaid = yes + " " + NpcAttitude.PeaceSaid;
                    break;
                default:
                    NpcFavours.Grant(a, p, under);
                    SwaySaid = yes + " " + NpcFavours.Said;
                    break;
            }
        }

        private static void WireSway()
        {
            Deeds["sway"] = Sway;
            Words["{sway}"] = (a, p) => SwaySaid;
            StoryCond.Register("swayable", new StoryCond.Kind
            {
                Usage = "swayable favour|peace|leave   (його можна спробувати переконати: щойно відмовив у проханні, не хоче миритися, зібрався піти)",
                Min = 1,
                Test = (p, w) =>
                {
                    return Swayable(Him, p, w[1]);
                },
            });
            // The persuasion answers join every talk; they show only while
            // a persuasion is waiting.
            More.Add("[talk common +]\n"
                + "@favour +\n" + SwayAnswers("favour")
                + "@c_peace +\n" + SwayAnswers("peace")
                + "@c_leaving\n{concern}\n" + SwayAnswers("leave")
                + "> Що тебе гнітить? => how\n"
                + "> Іди, якщо хочеш. || Тримати не буду. => end !tone cold\n"
                + "@swayed\n{sway}\n"
                + "> То що ж тобі вдягти? => dress ?dressok\n"
                + "> {@say_ok} => start\n"
                + "> {@say_bye} => end\n");
        }

        // MID-CONVERSATION CUT: THE COMPANION STEPS IN

        /// <summary>
        /// A neighbour from the same settlement, close by and with strong
        /// feelings about the one you talk with, butts in: a friendly or a
        /// hostile remark, and maybe an answer back.
        /// </summary>
        private static List<RavenBook.TalkSay> Third(string node, string worry, bool opening, Player p)
        {
            if (_thirdRolled || !Minded || With == null || p == null
                || NpcRescueTalk.State(With) != null
                || (!opening && worry == null && !CutPlaces.Contains(node)))
                return null;
            // Neighbour lookups are throttled even before any roll.
            if (Time.time - _thirdLookAt < ThirdLookEvery) return null;
            _thirdLookAt = Time.time;
            float feels;
            NpcActor b = Neighbour(With, p, out feels);
            if (b == null) return null;
            string pair = Pair(With, b);
            float done;
            if (ThirdAfter.TryGetValue(pair, out done) && Time.time < done) return null;
            // The talk's chance is used up only once a neighbour and no pair cooldown were found.
            _thirdRolled = true;
            if (UnityEngine.Random.value >= ThirdChance) return null;

            // Fond of him, or at daggers with him: two voices either way.
            string feel = feels >= 25f ? "third_friend" : "third_foe";
            string line = NpcPhrases.Compose(b, feel, p,
                new Dictionary<string, string> { { "other", With.Name } });
            if (string.IsNullOrEmpty(line)) return null;
            if (ThirdAfter.Count > 128) ThirdAfter.Clear();
            ThirdAfter[pair] = Time.time + ThirdEvery;

            List<RavenBook.TalkSay> got = Others(b, line);

            // What the talked-with says back, at him rather than at the raven.
            string back = NpcPhrases.Compose(With, "third_reply_" + feel.Substring(6), p,
                new Dictionary<string, string> { { "other", b.Name } });
            if (!string.IsNullOrEmpty(back))
                got.Add(new RavenBook.TalkSay
                {
                    Kind = 0, Text = NpcBody.Spoken(With, back),
                });

            // A hostile cut always adds a quarrel. A friendly one warms both sides at most once a
            // day.
            if (feel == "third_foe")
                NpcAttitude.Quarrel(With, b, "butted");
            else if (WarmPair(With, b))
            {
                NpcAttitude.TellPerson(With, b, ThirdWarm);
                NpcAttitude.TellPerson(b, With, ThirdWarm);
            }
            Npcs.Log(With.Id + ": " + b.Id + " butts into the talk (" + feel.Substring(6) + ")");
            return got;
        }

        /// <summary>
        /// One remark of the second actor, said aloud over his head and
        /// shown in the book.
        /// </summary>
        private static List<RavenBook.TalkSay> Others(NpcActor b, string line)
        {
            string spoken = NpcBody.Spoken(b, line);
            b.Say(spoken, Player.m_localPlayer, NpcActor.Voice.Over, false);
            List<RavenBook.TalkSay> got = new List<RavenBook.TalkSay>();
            got.Add(new RavenBook.TalkSay { Kind = 4, Name = b.Name, Text = spoken });
            return got;
        }

        /// <summary>The one of their settlement the talked-with is likeliest to butt in.</summary>
        private static NpcActor Neighbour(NpcActor a, Player p, out float to)
        {
            to = 0f;
            // An actor with no settlement heart has no neighbours.
            ZDOID heart = a.Zdo != null ? NpcKit.GetRef(a.Zdo, NpcResident.KHeart) : ZDOID.None;
            if (heart.IsNone()) return null;
            NpcActor won = null;
            foreach (NpcActor b in NpcHeart.Residents(heart))
            {
                if (b == null || b == a || b.Def == null || !b.Def.Settler
                    || Utils.DistanceXZ(b.transform.position, a.transform.position) > ThirdNear
                    || Utils.DistanceXZ(b.transform.position, p.transform.position) > ThirdHear
                    || !NpcVoice.FreeAnywhere(b))
                    continue;

                // The strongest feeling wins, and there has to be one:
                // a chap with no opinion about him has nothing to say.
                float feel = NpcAttitude.OfPerson(b, a);
                // Feelings between -15 and 25 are not strong enough. Of the rest, the strongest by
                // size wins, and on ties the earlier one stays.
                if (feel < 25f && feel > -15f) continue;
                if (Mathf.Abs(feel) <= Mathf.Abs(to)) continue;
                to = feel;
                won = b;
            }
            return won;
        }

        /// <summary>
        /// A pair warms to each other at most once a day this way.
        /// </summary>
        private static bool WarmPair(NpcActor a, NpcActor b)
        {
            int day = Today;
            int said;
            string k = Pair(a, b);
            if (PairWarmed.TryGetValue(k, out said) && said == day) return false;
            // Past 256 pairs the whole map is dropped, so a pair may warm twice that day.
            if (PairWarmed.Count > 256) PairWarmed.Clear();
            PairWarmed[k] = day;
            return true;
        }

        private static string Pair(NpcActor a, NpcActor b)
        {
            uint x = SeedOf(a), y = SeedOf(b);
            // The key does not depend on order: seeds 7 and 3 both give "3:7".
            return x < y ? x + ":" + y : y + ":" + x;
        }

        /// <summary>First time today for the whole talk, by story clock.</summary>
        private static bool FirstToday(NpcActor a, Player p, string row)
        {
            if (DoneToday(a, p, row)) return false;
            Row r = PutRow(p, "g", a, row);
            // The count holds the story day, and `DoneToday` compares against it.
            r.Count = Today;
            r.At = NowSec;
            SaveRows(p);
            return true;
        }

        private static bool DoneToday(NpcActor a, Player p, string row)
        {
            Row r = FindRow(p, "g", a, row);
            return r != null && !Elsewhere(r) && r.Count == Today;
        }

        /// <summary>
        /// A note in the book that his attitude toward you grows warmer.
        /// </summary>
        private static void Warmer(NpcActor a)
        {
            RavenBook.TalkNote(Lang.F("{0}: ставлення до тебе теплішає", a.Name), true);
        }

        private static void Colder(NpcActor a, bool sharp)
        {
            RavenBook.TalkNote(sharp
                ? Lang.F("{0}: ставлення до тебе різко гіршає", a.Name)
                : Lang.F("{0}: ставлення до тебе гіршає", a.Name),
                false);
        }

        /// <summary>
        /// Chatty spirits warm quicker, grumpy ones slower.
        /// </summary>
        private static float Warmth(NpcActor a)
        {
            HashSet<string> tones = NpcPhrases.Tones(a);
            // Both traits together give 0.6 × 1.3 = 0.78.
            return (tones.Contains("бурч") ? 0.6f : 1f)
                * (NpcPersona.Of(a).Chatty > 0.6f ? 1.3f : 1f);
        }

        /// <summary>How hard a cold or rude word lands: chatty, cheery, grumpy, brave.</summary>
        private static float Hurt(NpcActor a, bool rude)
        {
            HashSet<string> tones = NpcPhrases.Tones(a);
            // E.g. chatty and brave, taking a rude word: 1.4 × 1.3 = 1.82. Cheery and grumpy
            // together give 0.7 × 0.5 = 0.35 for a cold word.
            float f = NpcPersona.Of(a).Chatty > 0.6f ? 1.4f : 1f;
            if (tones.Contains("весел")) f *= 0.7f;
            if (tones.Contains("бурч"))
                f *= rude ? 1.2f : 0.5f;
            if (rude && tones.Contains("смілив")) f *= 1.3f;
            return f;
        }

        /// <summary>
        /// A kind word in a manner he does not take to: it costs patience,
        /// the book says why, and he may answer it in his own words.
        /// </summary>
        private static void Missed(NpcActor a, Player p, string air, float weight)
        {
            NpcPatience.Spend(a, p, MissPatience * weight);
            string gave = air == "soft"
                ? Lang.F("{0} не любить, коли з ним|нею панькаються", a.Name)
                : air == "joke"
                    ? Lang.F("{0}: йому|їй зараз не до жартів", a.Name)
                    : Lang.F("{0}: для нього|неї це надто різко", a.Name);
            // Form picks his or her word out of the "him|her" pairs.
            RavenBook.TalkNote(a.Form(gave), false);

            // His own words replace the answer only when he is the one being talked with.
            if (a != With) return;
            string instead = NpcPhrases.Compose(a, "take_miss_" + air, p);
            if (!string.IsNullOrEmpty(instead))
                _instead = instead;
        }

        private static void Tone(NpcActor a, Player p, string[] w)
        {
            if (a == null || p == null || w.Length < 2) return;

            // A number weighs the tone; an air is the manner of it. No air:
            // it always lands.
            float weight = 1f;
            string air = null;
            // Words from index 2 on are weights or airs. A later number overrides an earlier one.
            for (int i = 2; i < w.Length; i++)
            {
                if (float.TryParse(w[i], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float v))
                {
                    weight = v;
                    continue;
                }
                if (Array.IndexOf(NpcNature.Airs, w[i]) >= 0)
                {
                    air = w[i];
                    continue;
                }
                Npcs.Log("talk: tone «" + w[i] + "» is no air (soft blunt joke) and no number");
            }

            switch (w[1])
            {
                case "warm":
                    // Patience every time, liking once a day.
                    float taken = air == null ? 1f : NpcNature.TakesBy(a, air);
                    // A manner he takes too badly gives no warmth at all, only the miss.
                    if (taken <= TakeMiss) { Missed(a, p, air, weight); break; }
                    float warm = Warmth(a) * weight * taken;
                    NpcPatience.Spend(a, p, -TonePatience * warm);
                    // Patience comes every time, liking once a day, through the same row.
                    bool first = FirstToday(a, p, ToneRow);
                    if (first)
                        NpcAttitude.Tell(a, p.GetPlayerID(), ToneWarm * warm, 100f);
                    if (taken >= TakeHit)
                        RavenBook.TalkNote(a.Form(first
                            ? Lang.F("{0}: такі слова йому|їй до душі, ставлення до тебе теплішає", a.Name)
                            : Lang.F("{0}: такі слова йому|їй до душі", a.Name)), true);
                    else if (first)
                        Warmer(a);
                    break;
                case "cold":
                    // A cold word costs patience every time, but the note shows once a day. A rude
                    // word notes every time.
                    NpcPatience.Spend(a, p, ToneCold * Hurt(a, false) * weight);
                    NpcMemory.Tell(a, "brushed_off", p.GetPlayerID(), "");
                    if (FirstToday(a, p, ColdRow)) Colder(a, false);
                    break;
                case "rude":
                    float rude = Hurt(a, true) * weight;
                    NpcPatience.Irritate(a, p, ToneIrk * rude);
                    NpcAttitude.Tell(a, p.GetPlayerID(), -ToneRude * rude, 100f);
                    NpcMemory.Tell(a, "insulted", p.GetPlayerID(), "");
                    Colder(a, true);
                    break;
                default:
                    Npcs.Log("talk: no tone «" + w[1] + "»");
                    break;
            }
        }
    }
}
