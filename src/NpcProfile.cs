/*
 * Builds and opens an NPC's character sheet in the RavenBook UI, starting from a single menu
 * button. Show fills in the header text, status marks, resident cards and an attitude bar. It then
 * adds tabs whose rows come from delegates, so each tab's content is built only when the sheet
 * asks for it. Other code can extend the thoughts tab by adding entries to the static More and
 * Rows lists. The daily, ties and backstory tabs appear only when the NPC qualifies, and tie rows
 * can open another NPC's sheet with a back action that reopens this one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class NpcProfile
    {
        /// <summary>
        /// Cap on memory lines in the thoughts tab: with eight memories of the player, only the
        /// first five are listed.
        /// </summary>
        private const int MemoriesMost = 5;
        /// <summary>
        /// Worries stops once two quoted concern lines are collected, so the thoughts tab shows at
        /// most two.
        /// </summary>
        private const int WorriesMost = 2;
        /// <summary>
        /// Thoughts calls each hook once per build, in list order. A hook that returns null or an
        /// empty string adds nothing; any other result becomes a dream row after going through
        /// a.Form.
        /// </summary>
        internal static readonly List<Func<NpcActor, string>> More =
            new List<Func<NpcActor, string>>();
        /// <summary>
        /// Thoughts appends the rows from each hook after the dream rows and before the memories.
        /// The player argument is Player.m_localPlayer, which can be null.
        /// </summary>
        internal static readonly List<Func<NpcActor, Player, List<RavenBook.SheetRow>>> Rows =
            new List<Func<NpcActor, Player, List<RavenBook.SheetRow>>>();

        /// <summary>
        /// Yields one button. Its Do opens the sheet for the chosen actor and returns null, and
        /// AnyTime is set to true.
        /// </summary>
        internal static IEnumerable<NpcMenu.Button> MenuButtons()
        {
            yield return new NpcMenu.Button
            {
                Order = 5,
                Title = Lang.K("Вдача"),
                Desc = (NpcActor a) => Lang.T("Яка це людина: як почувається, що думає про тебе, чим живе."),
                Icon = "n-persona",
                AnyTime = true,
                Do = (NpcActor a, Player p) => { Show(a); return null; }
            };
        }

        /// <summary>
        /// Opens the sheet with no back button: the back word becomes an empty string and the back
        /// action stays null.
        /// </summary>
        internal static void Show(NpcActor a)
        {
            Show(a, null, null);
        }

        /// <summary>
        /// Returns without showing anything if the actor or its Def is null. The sheet stays open
        /// only while the actor and its Zdo exist.
        /// </summary>
        internal static void Show(NpcActor a, string backWord, Action back)
        {
            if (a == null || a.Def == null) return;
            Player me = Player.m_localPlayer;
            // Being hired or being a resident decides whether the attitude bar and the daily tab
            // appear.
            bool talk = NpcTalk.Hired(a);
            // Filled the first time the thoughts tab asks for rows, then reused by later rebuilds
            // of that tab through the closure below.
            List<string> worries = null;
            RavenBook.Sheet s = new RavenBook.Sheet
            {
                Title = a.Name,
                Who = Who(a),
                Now = a.StatusText ?? "",
                Stay = () => a != null && a.Zdo != null,
                BackWord = backWord ?? "",
                Back = back
            };
            Marks(a, s.Marks);
            if (NpcResident.Is(a)) Cards(a, s.Cards);
            // With no local player there is no attitude bar. Worries also returns an empty list in
            // that case.
            if (me != null)
            {
                if (talk || NpcResident.Is(a))
                {
                    string level = NpcAttitude.Level(a, me);
                    // The score is mapped linearly onto 0..1 for the bar: -100 gives 0, 0 gives
                    // 0.5 and 40 gives 0.7.
                    s.Above.Add(RavenBook.SheetRow.Attitude(NpcAttitude.Word(level), NpcAttitude.Rank(level),
                        (NpcAttitude.Of(a, me.GetPlayerID()) + 100f) / 200f,
                        Lang.T("ЧОМУ · ДО ТЕБЕ"),
                        AttitudeTip(a, level)));
                }
            }
            // The ??= pattern computes worries lazily, once per opened sheet.
            s.Tabs.Add(new RavenBook.SheetTab { Title = Lang.T("ДУМКИ"),
                Rows = () => Thoughts(a, worries ?? (worries = Worries(a, me))) });
            if (talk || NpcResident.Is(a))
                s.Tabs.Add(new RavenBook.SheetTab { Title = Lang.T("ПОБУТ"), Rows = () => Daily(a) });
            s.Tabs.Add(new RavenBook.SheetTab { Title = Lang.T("ВДАЧА"), Rows = () => Ways(a) });
            // HasOwn is checked when the sheet opens. Own builds its rows only when the tab is
            // shown and gets the sheet so it can pass on its back settings.
            if (HasOwn(a)) s.Tabs.Add(new RavenBook.SheetTab { Title = Lang.T("СВОЇ"),
                Rows = () => Own(a, s) });
            if (NpcBackstory.Has(a)) s.Tabs.Add(new RavenBook.SheetTab { Title = Lang.T("ІСТОРІЯ"), Rows = () => Past(a) });
            RavenBook.ShowSheet(s);
        }

        /// <summary>
        /// Builds up to two lines. The first holds age in winters, body word and gait, joined with
        /// dots; the second holds job and home status. The whole text then goes through a.Form.
        /// </summary>
        private static string Who(NpcActor a)
        {
            NpcPersona p = NpcPersona.Of(a);
            NpcSettlers.Look l = NpcSettlers.Of(a);
            string line = Dots(
                l != null ? Lang.N(NpcSettlers.Winters(a, l.Age), "зима|зими|зим") : "",
                NpcPersona.BodyWord(p),
                NpcGait.Word(a));
            List<string> ways = new List<string>();
            // The job word is shown only while the worker is actually working, not merely because
            // it has a job id.
            if (a.Worker != null && a.Worker.Works) ways.Add(Jobs.Word(a.Worker.JobId));
            NpcHeart h = NpcResident.HeartOf(a);
            // The heart's title wins over the plain resident text, which in turn wins over the
            // hired-but-homeless text. Only one of the three is added.
            if (h != null) ways.Add(h.Title);
            else if (NpcResident.Is(a)) ways.Add(Lang.T("живе на базі"));
            else if (NpcTalk.Hired(a)) ways.Add(Lang.T("найнятий|найнята, ще без дому"));
            // The second line and its newline are added only when ways has entries, so the text
            // never ends in a stray newline.
            return a.Form((line + (ways.Count > 0 ? "\n" + string.Join(" · ", ways.ToArray()) : "")));
        }

        /// <summary>
        /// Drops null and empty parts before joining, so no separator is doubled: Dots("", "a",
        /// null, "b") gives "a · b".
        /// </summary>
        private static string Dots(params string[] parts)
        {
            List<string> kept = new List<string>();
            foreach (string p in parts) if (!string.IsNullOrEmpty(p)) kept.Add(p);
            return string.Join(" · ", kept.ToArray());
        }

        /// <summary>
        /// Tone 3 marks being knocked out or hurt, tone 1 marks joy and tone 2 marks any other
        /// current feeling.
        /// </summary>
        private static void Marks(NpcActor a, List<RavenBook.SheetMark> l)
        {
            if (NpcVitals.IsDown(a)) l.Add(new RavenBook.SheetMark
            {
                Text = Lang.T("без тями"), Tone = 3,
                Tip = Lang.T("Лежить без тями: нічого не робить і не говорить, поки не отямиться.")
            });
            string feel; float duration;
            // Known feel keys are fright, joy and grief. Any other key falls through to the last
            // wording.
            if (NpcFeel.Of(a, out feel, out duration))
                l.Add(new RavenBook.SheetMark
                {
                    Text = a.Form(feel == "fright" ? Lang.T("наляканий|налякана") :
                        feel == "joy" ? Lang.T("радіє") :
                        feel == "grief" ? Lang.T("сумує") : Lang.T("вражений|вражена")),
                    Tone = feel == "joy" ? 1 : 2,
                    Tip = Lang.T("Що ця людина відчуває саме зараз. Минає само за кілька хвилин.")
                });
            string hurt = HealthWord(a);
            // The hurt mark is skipped while the NPC is knocked out, because that mark is already
            // shown.
            if (hurt != null && !NpcVitals.IsDown(a)) l.Add(new RavenBook.SheetMark
            {
                Text = hurt, Tone = 3,
                Tip = Lang.T("Ця людина поранена: здоров'я не повне.")
            });
        }

        /// <summary>
        /// Adds three labelled cards, hunger, tiredness and mood, each with a heading and a tip.
        /// Show calls this only for residents.
        /// </summary>
        private static void Cards(NpcActor a, List<RavenBook.SheetMark> l)
        {
            l.Add(new RavenBook.SheetMark
            {
                Label = Lang.T("голод"), Text = NpcHunger.Word(a), Tone = NpcHunger.Tone(a),
                TipHead = Lang.T("ГОЛОД"),
                Tip = Lang.T("Голод росте, поки людина на ногах (за важкою роботою швидше), і минає від страви з комори оселі. Голодна працює повільніше й бурчить, дуже голодна кидає роботу, а довго без їжі йде з оселі.")
            });
            int restTone;
            string rest = NpcToil.RestWord(a, out restTone);
            l.Add(new RavenBook.SheetMark
            {
                Label = Lang.T("втома"), Text = rest, Tone = restTone,
                TipHead = Lang.T("ВТОМА"),
                Tip = Lang.T("Втома росте за роботою (за важкою швидше). Знесилена людина кидає роботу й сідає перепочити: на лаві чи біля вогню відпочиває найшвидше, на землі повільно, а вночі добре висипається у своєму ліжку.")
            });
            float mood = NpcToil.Mood(a);
            // An empty mood tip falls back to a generic text below. The mood value picks the tone:
            // below 30 gives 3, from 30 up to 45 gives 2, from 45 up gives 1, so a mood of 40 gets
            // tone 2.
            string moodTip = NpcToil.MoodTip(a);
            l.Add(new RavenBook.SheetMark
            {
                Label = Lang.T("настрій"), Text = NpcToil.MoodWord(a),
                Tone = mood < 30f ? 3 : mood < 45f ? 2 : 1,
                TipHead = Lang.T("ЧОМУ · НАСТРІЙ"),
                Tip = moodTip.Length > 0 ? moodTip : Lang.T("Зараз ніщо особливо не тисне й нічим особливим не тішить.")
            });
        }

        /// <summary>
        /// An actor with no Character component counts as fully healthy. At 95% health or more the
        /// wording is null, callers read null as unhurt, and 60% gives the lighter wording.
        /// </summary>
        private static string HealthWord(NpcActor a)
        {
            Character ch = a.GetComponent<Character>();
            float hp = ch != null ? ch.GetHealthPercentage() : 1f;
            return a.Form(hp >= 0.95f ? null : hp >= 0.5f ? Lang.T("трохи поранений|поранена") : Lang.T("тяжко поранений|поранена"));
        }

        /// <summary>
        /// The level keys recognised are close, warm, cold and hostile. Any other level gets the
        /// neutral explanation, and a general line listing the five levels is always put first.
        /// </summary>
        private static string AttitudeTip(NpcActor a, string level)
        {
            string why = level == "close" ? Lang.T("Близькій людині можна довірити прохання й таємниці.")
                : level == "warm" ? Lang.T("Довіряє тобі: говорить і про своє.")
                : level == "cold" ? Lang.T("Не довіряє: про своє не говоритиме.")
                : level == "hostile" ? Lang.T("Ворогує: на добре слово не чекай.")
                : Lang.T("Поки просто знає тебе. Що зробиш для нього|неї, те й запам'ятає.");
            return a.Form(Lang.T("Одне з п'яти: ворожо · холодно · рівно · тепло · близько.") + "\n" + why);
        }

        /// <summary>
        /// Row order: a heading if there are worries or dreams, then the worries, the dream rows,
        /// the hook rows, and finally a memory heading with up to MemoriesMost memories.
        /// </summary>
        private static List<RavenBook.SheetRow> Thoughts(NpcActor a, List<string> mind)
        {
            List<RavenBook.SheetRow> rows = new List<RavenBook.SheetRow>();
            Player me = Player.m_localPlayer;
            List<string> mind2 = new List<string>();
            foreach (Func<NpcActor, string> f in More)
            {
                string t = f(a);
                if (!string.IsNullOrEmpty(t)) mind2.Add(a.Form(t));
            }
            // The heading depends only on worries and dreams; rows added by hooks do not trigger
            // it.
            if (mind.Count > 0 || mind2.Count > 0)
                rows.Add(RavenBook.SheetRow.Label(Lang.T("на думці")));
            foreach (string m in mind) rows.Add(RavenBook.SheetRow.Mind(m));
            foreach (string m in mind2) rows.Add(RavenBook.SheetRow.Pair(Lang.T("мрія"), m, 0,
                Lang.T("Чого ця людина хоче для себе. Збудеться — зрадіє й запам'ятає, хто допоміг; довго не збувається — відпустить її."),
                null, NpcGoals.CardSince(a)));
            foreach (Func<NpcActor, Player, List<RavenBook.SheetRow>> f in Rows)
                rows.AddRange(f(a, me));
            {
                List<NpcMemory.Line> mem = NpcMemory.OfYou(a, me);
                if (mem.Count > 0) rows.Add(RavenBook.SheetRow.Label(Lang.T("пам'ятає про тебе")));
                for (int i = 0; i < mem.Count && i < MemoriesMost; i++)
                    rows.Add(RavenBook.SheetRow.Line(mem[i].Text, !mem[i].Against,
                        NpcMemory.Ago(mem[i].At)));
                // The placeholder appears only when every earlier source, the hooks included,
                // added nothing.
                if (rows.Count == 0)
                    rows.Add(RavenBook.SheetRow.Plain(a.Form(Lang.T("Поки нічого не каже й нічого не пам'ятає про тебе."))));
                return rows;
            }
        }

        /// <summary>
        /// Goes through the player-related concerns in order. Themes starting with goal_ (ordinal
        /// match) are skipped, and a concern whose composed line is empty is not counted toward the
        /// cap. Each kept line is wrapped in guillemets.
        /// </summary>
        private static List<string> Worries(NpcActor a, Player me)
        {
            List<string> outs = new List<string>();
            if (me == null) return outs;
            foreach (NpcVoice.Concern c in NpcVoice.Concerns(a, me))
            {
                // The cap is checked before each concern, so the loop stops as soon as WorriesMost
                // lines are collected.
                if (outs.Count >= WorriesMost) break;
                if (!c.Theme.StartsWith("goal_", StringComparison.Ordinal))
                {
                    string line = NpcPhrases.Compose(a, c.Theme, me);
                    if (!string.IsNullOrEmpty(line)) outs.Add("«" + line + "»");
                }
            }
            return outs;
        }

        /// <summary>
        /// Collects every trait into one chip row. The add helper skips empty labels and runs the
        /// label through Lang.T and a.Form; a tip goes through a.Form only when it is given.
        /// </summary>
        private static List<RavenBook.SheetRow> Ways(NpcActor a)
        {
            NpcPersona p = NpcPersona.Of(a);
            List<RavenBook.SheetMark> chips = new List<RavenBook.SheetMark>();
            Action<string, string> add = delegate(string said, string why) {
                if (!string.IsNullOrEmpty(said))
                    chips.Add(new RavenBook.SheetMark { Text = a.Form(Lang.T(said)),
                        Tip = string.IsNullOrEmpty(why) ? null : a.Form(why) });
            };
            // A nature marked Plain gets no chip.
            if (p.Nature != null && !p.Nature.Plain)
                add(p.Nature.Word, Lang.T(p.Nature.Tip));
            string tip;
            // A trait gets a chip only outside its middle band: Chatty 0.2 gives the low word, 0.5
            // gives nothing and 0.8 gives the high word.
            string w = Band(p.Chatty, 0.35f, 0.65f,
                Lang.K("мовчазний|мовчазна"),
                Lang.K("Говорить мало: рідко вітається й рідко заводить розмову, без питання здебільшого мовчить."),
                Lang.K("балакучий|балакуча"),
                Lang.K("Любить поговорити: охоче вітається й частіше заводить розмову, навіть коли не питають."),
                out tip);
            add(w, tip);
            w = Band(p.Bravery, 0.35f, 0.65f,
                Lang.K("боязкий|боязка"),
                Lang.K("Небезпеки боїться: тікає від ворога раніше й не підпускає його близько."),
                Lang.K("сміливий|смілива"),
                Lang.K("Небезпеки не боїться: тікає від ворога пізніше й підпускає його ближче."),
                out tip);
            add(w, tip);
            w = Band(p.Diligence, 0.35f, 0.65f,
                Lang.K("неквапливий|некваплива"),
                Lang.K("Працює неквапом: повільніше робить кожну справу й довше переводить подих."),
                Lang.K("старанний|старанна"),
                Lang.K("Працює рівно: швидше робить кожну справу й коротше переводить подих."),
                out tip);
            add(w, tip);
            // Laziness uses lower bounds than the other traits: 0.25 and 0.6 instead of 0.35 and
            // 0.65.
            w = Band(p.Laziness, 0.25f, 0.6f,
                Lang.K("невтомний|невтомна"),
                Lang.K("Рідко відволікається: примхи майже не відривають цю людину від роботи."),
                Lang.K("лінькуватий|лінькувата"),
                Lang.K("Часто відволікається: примхи частіше відривають цю людину від роботи."),
                out tip);
            add(w, tip);
            w = Band(p.Curiosity, 0.35f, 0.65f,
                Lang.K("сам|сама у собі"),
                Lang.K("Мало дивиться довкола: помічає людей лише зовсім поруч."),
                Lang.K("усе помічає"),
                Lang.K("Усе бачить: помічає людей здалеку й роздивляється їх."),
                out tip);
            add(w, tip);
            float wake, sleep;
            NpcResident.DayOf(a, out wake, out sleep);
            // Chrono below -0.7 gives the lark word, above 0.7 the owl word, and anything between
            // the ordinary-day word. The tip shows the wake and sleep times from DayOf, formatted
            // by Clock.
            add(p.Chrono < -0.7f ? Lang.K("жайворонок") : p.Chrono > 0.7f
                    ? Lang.K("сова") : Lang.K("звичайний день"),
                Lang.F("Встає о {0}, лягає о {1}.", Clock(wake), Clock(sleep)));
            add(Fight(a, out tip), tip);
            // Only settlers get the persuasion, favoured-words and talk-style chips. The last two
            // are added only when their lookup returns something.
            if (a.Def.Settler)
                chips.Add(new RavenBook.SheetMark { Text = Lang.F("переконати: {0}",
                        NpcNature.WayWord(NpcNature.BestWay(a))),
                    Tip = a.Form(Lang.T("Що найкраще діє, коли треба вмовити цю людину: лишитися, помиритися, зробити те, про що просиш.")) });
            if (a.Def.Settler)
            {
                string air = NpcNature.BestAir(a);
                if (air != null)
                    chips.Add(new RavenBook.SheetMark { Text = Lang.F("до душі: {0}", NpcNature.AirWord(air)),
                        Tip = a.Form(Lang.T("Яке добре слово ця людина приймає найкраще. Сказане інакше може й зачепити.")) });
            }
            if (a.Def.Settler)
            {
                string talk = TalkWord(a);
                if (talk != null) chips.Add(new RavenBook.SheetMark { Text = a.Form(Lang.T(talk)),
                    Tip = a.Form(Lang.T("Як ця людина тримає розмову: коли не хоче говорити, чи вимагає спершу вислухати своє, чи довго пам'ятає, що її не вислухали.")) });
            }
            {
                // The knack chip is always added last. It is capitalised and flagged Hot.
                string knack = NpcKnack.Describe(a);
                chips.Add(new RavenBook.SheetMark { Text = Capital(a.Form(knack)), Hot = true,
                TipHead = Lang.T("ХИСТ"),
                Tip = a.Form(Lang.T("Хист: до чого ця людина має руку. Що вдається, робить швидше (вартовий бачить далі, у бою б'є сильніше); що не її, робить повільніше.")) });
                return new List<RavenBook.SheetRow> { RavenBook.SheetRow.Chips(chips) };
            }
        }

        /// <summary>
        /// Takes every tie among the residents of the heart referenced on the actor's Zdo and keeps
        /// those where the actor is either side.
        /// </summary>
        private static List<NpcAttitude.Tie> TiesOf(NpcActor a)
        {
            return NpcAttitude.Ties(NpcHeart.Residents(NpcKit.GetRef(a.Zdo, NpcResident.KHeart)))
                .FindAll(delegate(NpcAttitude.Tie t) { return t.A == a || t.B == a; });
        }

        /// <summary>
        /// Decides whether the ties tab appears: a favourite place, or at least one tie, is enough.
        /// </summary>
        private static bool HasOwn(NpcActor a)
        {
            Vector3 at;
            if (NpcPlaces.Favourite(a, out at)) return true;
            return TiesOf(a).Count > 0;
        }

        /// <summary>
        /// Foes get tone 3 and friends or close ties get tone 1. Clicking a row opens the other
        /// NPC's sheet with this NPC's name as the back word.
        /// </summary>
        private static List<RavenBook.SheetRow> Own(NpcActor a, RavenBook.Sheet from)
        {
            List<RavenBook.SheetRow> rows = new List<RavenBook.SheetRow>();
            foreach (NpcAttitude.Tie t in TiesOf(a))
            {
                NpcActor other = t.A == a ? t.B : t.A;
                Action open = delegate {
                    if (other != null) {
                        // Back reopens this sheet with its original back word and action, so each
                        // back step goes up one level. If A was opened from the menu and B from
                        // A's tab, back on B reopens A, and A has no back.
                        void back()
                        {
                            Show(a, from.BackWord, from.Back);
                        }
                        Show(other, a.Name, back);
                    }
                };
                rows.Add(t.Foes
                    ? RavenBook.SheetRow.Pair(Lang.T("не терпить"), other.Name + (t.Why.Length > 0 ? " — " + t.Why : ""), 3,
                        Lang.T("Ці двоє ворогують. Помирити їх можна в розмові.\nНатисни — картка цієї людини."), open)
                    : RavenBook.SheetRow.Pair(t.Close ? Lang.T("близькі") : Lang.T("дружать"), other.Name, 1,
                        t.Close ? Lang.T("Найближчі одне одному: тягнуться одне до одного, а коли хтось із них піде, інший сумуватиме.\nНатисни — картка цієї людини.")
                                : Lang.T("Ці двоє дружать: охоче проводять час поруч.\nНатисни — картка цієї людини."), open));
            }
            Vector3 spot;
            // The place row is added after all tie rows. Its click hides the sheet and shows the
            // stored spot labelled with the NPC's name.
            if (NpcPlaces.Favourite(a, out spot))
            {
                Vector3 at = spot;
                rows.Add(RavenBook.SheetRow.Pair(Lang.T("своє місце"), Lang.T("показати"), 0,
                    Lang.T("Де ця людина найбільше любить бувати: що частіше тут буває, то більше любить.\nНатисни, щоб показати."),
                    () => {
                        RavenBook.HideSheet();
                        NpcMenu.ShowPlace(at, null,
                            a.Form(Lang.F("Місце, де любить бувати {0}", a.Name)));
                    }));
            }
            return rows;
        }

        /// <summary>
        /// Both outputs come from the same comparisons. A value exactly at lo or hi counts as the
        /// middle and gives null for both the word and the tip.
        /// </summary>
        private static string Band(float v, float lo, float hi, string low, string lowTip,
            string high, string highTip, out string tip)
        {
            tip = v < lo ? Lang.T(lowTip) : v > hi ? Lang.T(highTip) : null;
            return v < lo ? low : v > hi ? high : null;
        }

        /// <summary>
        /// Upper-cases only the first character, using invariant rules; null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string Capital(string s)
        {
            return string.IsNullOrEmpty(s) ? s : s.Substring(0, 1).ToUpperInvariant() + s.Substring(1);
        }

        /// <summary>
        /// Wraps hours into [0,24) and rounds to whole minutes. The modulo 1440 turns rounding up
        /// to 24:00 into "0:00": 6.5 gives "6:30" and -1 gives "23:00".
        /// </summary>
        private static string Clock(float h)
        {
            h = Mathf.Repeat(h, 24f);
            int m = Mathf.RoundToInt(h * 60f) % 1440;
            return (m / 60) + ":" + (m % 60).ToString("00");
        }

        /// <summary>
        /// Checked in a fixed priority, so only the first match counts: insist 1.4 with door 1.5
        /// yields the insist wording. Returns a key for the caller's Lang.T, or null when no
        /// threshold is met.
        /// </summary>
        private static string TalkWord(NpcActor a)
        {
            float door = NpcNature.TalkBy(a, "door");
            float insist = NpcNature.TalkBy(a, "insist");
            float grudge = NpcNature.TalkBy(a, "grudge");
            if (insist >= 1.3f) return Lang.K("спершу про своє");
            if (door >= 1.2f) return Lang.K("легко замикається");
            if (grudge >= 1.3f) return Lang.K("довго пам'ятає");
            if (door <= 0.7f) return Lang.K("говорить і не в настрої");
            return null;
        }

        /// <summary>
        /// Recognised modes are flee, wary, defend and hunt. Any other value, null included, gets
        /// the stay-out-of-fights wording and tip.
        /// </summary>
        private static string Fight(NpcActor a, out string tip)
        {
            string m = NpcNature.FightNow(a);
            if (m == "flee")
            {
                tip = Lang.T("Коли поруч ворог, тікає й ховається, у бій не йде.");
                return Lang.K("у бою тікає");
            }
            if (m == "wary")
            {
                tip = Lang.T("Ця людина в бій не йде, але б'ється, коли ворог наздогнав і тікати нікуди.");
                return Lang.K("у бою відбивається, загнаний|загнана");
            }
            if (m == "defend")
            {
                tip = Lang.T("Стає до бою, коли ворог нападає на оселю чи на своїх, і виходить у набіг.");
                return Lang.K("у бою захищає своїх");
            }
            if (m == "hunt")
            {
                tip = Lang.T("Ця людина йде на ворога, щойно побачить, не чекаючи, поки той нападе, і виходить у набіг.");
                return Lang.K("сам|сама шукає ворогів");
            }
            tip = Lang.T("У бій не втручається.");
            return Lang.K("осторонь бою");
        }

        /// <summary>
        /// Lists every job except the current one for which WhyNot gives a reason. The value shows
        /// the job words joined by commas, and the tip holds one line per job in the form "Job:
        /// reason".
        /// </summary>
        private static RavenBook.SheetRow WontRow(NpcActor a)
        {
            string now = a.Worker != null ? a.Worker.JobId : "";
            List<string> bad = new List<string>();
            List<string> lines = new List<string>();
            foreach (Job j in Jobs.All)
            {
                if (j.Id == now) continue;
                string m = NpcWorker.WhyNot(a, j);
                if (m != null) { string w = Jobs.Word(j.Id); bad.Add(w); lines.Add(Capital(w) + ": " + m); }
            }
            // When no job is refused, the row says so and its tip states that any job will be
            // taken.
            if (bad.Count == 0) return RavenBook.SheetRow.Pair(Lang.T("не візьметься"), Lang.T("такої роботи нема"), 0,
                Lang.T("Візьметься за будь-яку роботу, яку їй даси."));
            return RavenBook.SheetRow.Pair(Lang.T("не візьметься"), string.Join(", ", bad.ToArray()), 0,
                string.Join("\n", lines.ToArray()));
        }

        /// <summary>
        /// Builds the daily rows in a fixed order: job, tasks, refusals, craft, bed, chest,
        /// supplies, wage and health. At the end every right-hand text goes through a.Form once.
        /// </summary>
        private static List<RavenBook.SheetRow> Daily(NpcActor a)
        {
            List<RavenBook.SheetRow> rows = new List<RavenBook.SheetRow>();
            NpcWorker w = a.Worker;
            bool works = w != null && w.Works;
            rows.Add(RavenBook.SheetRow.Pair(Lang.T("робота"),
                works ? Jobs.Word(w.JobId) : Lang.T("без роботи"), works ? 0 : 2,
                works ? Lang.T("Що ця людина робить для оселі. Змінити: Q → Робота.")
                      : Lang.T("Живе тут, але для оселі нічого не робить: удень походжає базою. Дати роботу: Q → Робота.")));
            if (works)
            {
                List<string> lacks = NpcWorker.Lacks(a);
                // The current status text is appended to the tip only while the NPC's active mind
                // layer is Job.
                string now = NpcMind.LayerNow(a) == NpcMind.Layer.Job ? (a.StatusText ?? "") : "";
                // A null lacks list means nothing is missing and gets tone 1. One missing item is
                // shown directly; with three, the row shows the count and the tip lists all three.
                rows.Add(RavenBook.SheetRow.Pair(Lang.T("справи"),
                    lacks == null ? Lang.T("усе гаразд") : lacks.Count == 1 ? lacks[0] : Lang.F("бракує: {0}", lacks.Count),
                    lacks == null ? 1 : 2, (lacks == null ? Lang.T("Для роботи має все потрібне.")
                        : Lang.T("Чого бракує для роботи:") + "\n— " + string.Join("\n— ", lacks.ToArray()))
                        + (now.Length > 0 ? "\n" + Lang.F("Зараз: {0}", now) : "")));
            }
            if (a.Def != null && a.Def.Settler) rows.Add(WontRow(a));
            if (works && a.Def != null && a.Def.Generated)
                rows.Add(RavenBook.SheetRow.Pair(Lang.T("ремесло"), a.Form(NpcToil.CraftWord(a)), 0,
                    a.Form(NpcToil.CraftTip(a))));
            if (NpcResident.Is(a))
            {
                // The bed row can be clicked only when a bed is referenced and its position
                // resolves, because Point returns null otherwise.
                bool hasBed = NpcLocker.HasRef(a.Zdo, NpcResident.KBed);
                rows.Add(RavenBook.SheetRow.Pair(Lang.T("ліжко"), hasBed ? Lang.T("є") : Lang.T("нема"),
                    hasBed ? 1 : 3, hasBed ? Lang.T("Своє ліжко: уночі в ньому добре висипається, а ліжко під дахом піднімає настрій.\nНатисни, щоб показати.")
                           : Lang.T("Без свого ліжка настрій гірший. Збудуй ліжко й дай його: Q → Оселя → Ліжко."),
                    hasBed ? Point(NpcKit.WhereIs(NpcLocker.Ref(a.Zdo, NpcResident.KBed)),
                        a.Form(Lang.F("Ліжко: {0}", a.Name))) : null));
            }
            // For the cook job the chest row uses the pantry wording and label; other jobs get the
            // generic chest text.
            if (w != null && !w.ChestId.IsNone()) rows.Add(RavenBook.SheetRow.Pair(w.JobId == "cook" ? Lang.T("комора") : Lang.T("ящик"),
                w.JobId == "cook" ? Lang.T("тримає") : Lang.T("є"), 1,
                w.JobId == "cook" ? Lang.T("Комора кухаря: сюди кухар кладе готові страви, звідси їдять мешканці оселі. Кухня — знаряддя довкола неї.\nНатисни, щоб показати.")
                                  : Lang.T("Ящик для роботи: туди складає зроблене чи зібране й звідти бере потрібне.\nНатисни, щоб показати."),
                Point(NpcKit.WhereIs(w.ChestId),
                    a.Form(w.JobId == "cook" ? Lang.T("Комора") : Lang.F("Ящик: {0}", a.Name)))));
            if (w != null && !w.SupplyId.IsNone()) rows.Add(RavenBook.SheetRow.Pair(Lang.T("інгредієнти"), Lang.T("є"), 1,
                Lang.T("Скриня інгредієнтів: з неї кухар бере все для страв і пальне.\nНатисни, щоб показати."),
                Point(NpcKit.WhereIs(w.SupplyId), a.Form(Lang.F("Інгредієнти: {0}", a.Name)))));
            if (works)
            {
                // A negative unpaid value means no pay has been received yet (tone 0), zero means
                // paid on time (tone 1) and a positive value means pay is owed (tone 3).
                int unpaid = NpcToil.Unpaid(a);
                rows.Add(RavenBook.SheetRow.Pair(
                    Lang.T("платня"), unpaid < 0 ? Lang.T("ще не отримував|отримувала") : unpaid == 0 ? Lang.T("платять вчасно") : Lang.T("не заплатили"),
                    unpaid <= 0 ? (unpaid == 0 ? 1 : 0) : 3,
                    Lang.F("{0} раз на {1}.", Lang.N(NpcToil.Wage(a), "монета|монети|монет"),
                        Lang.N(Mathf.RoundToInt(5f), "день|дні|днів"))));
            }
            string hurt = HealthWord(a);
            // The health row appears only for hired NPCs. A null hurt word means full health.
            if (NpcTalk.Hired(a)) rows.Add(RavenBook.SheetRow.Pair(Lang.T("здоров'я"), hurt ?? a.Form(Lang.T("цілий|ціла")), hurt != null ? 3 : 1,
                hurt != null ? Lang.T("Ця людина поранена: здоров'я не повне.") : Lang.T("Ран нема: здоров'я повне.")));
            foreach (RavenBook.SheetRow r in rows) r.Right = a.Form(r.Right);
            return rows;
        }

        /// <summary>
        /// Returns no action for a null position, which leaves the row unclickable. Otherwise the
        /// action hides the sheet and shows the captured position with the given label.
        /// </summary>
        private static Action Point(Vector3? at, string what)
        {
            if (at == null) return null;
            return delegate {
                RavenBook.HideSheet();
                NpcMenu.ShowPlace(at.Value, null, what);
            };
        }

        /// <summary>
        /// Returns one fold row: the short backstory text is shown first, and the rest appears
        /// behind the expand button.
        /// </summary>
        private static List<RavenBook.SheetRow> Past(NpcActor a)
        {
            string show = NpcBackstory.Text(a, false);
            string rest = NpcBackstory.Rest(a);
            List<RavenBook.SheetRow> rows = new List<RavenBook.SheetRow>();
            rows.Add(RavenBook.SheetRow.Fold(show, Lang.T("Розкажи більше"), rest));
            return rows;
        }
    }
}
