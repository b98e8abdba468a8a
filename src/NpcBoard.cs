/*
 * Builds the settlement board for one heart. Make takes a Look snapshot of the residents and the
 * base: average mood, open requests, beds, fires, food days and pay ahead. Troubles then fills it
 * with ranked to-do rows. Show turns that snapshot into a RavenBook.Board with a status word, a
 * to-do note, a store note and tabs. Each tab's page is built by a delegate. Clickable rows carry
 * Actions from ToPeople, ToSpot or ToChest, which hide the sheet and point at positions. The
 * static _edgesFor field is shared by ShowEdges and the EdgesWhenReady coroutine, which waits for
 * the base edges to be computed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Дошка оселі: що треба зробити, мешканці, справи, життя оселі й місця.
    internal static class NpcBoard
    {
        private const int TodoMost = 10; // найбільше пунктів у «Треба зробити»
        /// <summary>
        /// Life walks the list from NpcAttitude.Ties in the order it is returned and stops after
        /// this many entries.
        /// </summary>
        private const int TiesMost = 8; // найбільше ланок і подій на «Життя оселі»
        /// <summary>
        /// Passed to NpcMemory.HomeEvents as the number of home events to fetch for the "сталося"
        /// group.
        /// </summary>
        private const int EventsMost = 7;
        /// <summary>
        /// Places stops adding rows once this many are listed; residents without a favourite spot
        /// do not use up a slot.
        /// </summary>
        private const int PlacesMost = 10; // найбільше улюблених місць на дошці
        /// <summary>
        /// Deadline in seconds, counted from Time.time when EdgesWhenReady starts. It polls every
        /// half second, so it makes at most about 120 polls.
        /// </summary>
        private const float EdgesWait = 60f; // скільки чекати, щоб порахувати межі
        internal const float Every = 5f;
        /// <summary>
        /// Null means no EdgesWhenReady coroutine is running. A second request while one is waiting
        /// only swaps the target, because the loop reads this field rather than its own argument.
        /// </summary>
        private static NpcBase _edgesFor = null; // чиї межі ще рахуються

        /// <summary>
        /// Make records its whole run under this id, Troubles included.
        /// </summary>
        private static readonly int PerfLook = NpcPerf.Id("heart: look (дошка)");

        // Один рядок «Треба зробити».
        internal sealed class Trouble
        {
            public string Text = "";
            public string Sub = "";
            public string Far = "";
            public int Tone; // 0 згодом, 2 важливо, 3 горить
            public string Tip;
            public Action Go = null;
        }

        // Знімок стану оселі для дошки — рахується один раз на показ.
        internal sealed class Look
        {
            /// <summary>
            /// Filled once by Make from NpcHeart.Residents; every later count in the snapshot is
            /// taken over this same list.
            /// </summary>
            public List<NpcActor> Who = new List<NpcActor>();
            public List<Trouble> Troubles = new List<Trouble>();
            public int Asks;
            public int Coins;
            /// <summary>
            /// Beds counts Bed components inside the base, while HasBed counts residents whose data
            /// holds a bed reference. The two can differ, and Places shows both.
            /// </summary>
            public int Beds;
            public int HasBed;
            public int Burning;
            public int Fires;
            public bool BaseReady;
            /// <summary>
            /// Food days, set only when the base is ready and someone lives here; otherwise it
            /// stays 0.
            /// </summary>
            public float Days;
            public NpcToil.PayLook Pay;
            /// <summary>
            /// Average resident mood, or 60 when nobody lives here.
            /// </summary>
            public float Mood;
            /// <summary>
            /// Highest Tone among the troubles, or 0 when the list is empty.
            /// </summary>
            public int Worst { get { int t = 0; foreach (Trouble x in Troubles) { if (x.Tone > t) { t = x.Tone; } } return t; } }
            /// <summary>
            /// To-do rows plus residents with an open request.
            /// </summary>
            public int Notes { get { return Troubles.Count + Asks; } }
        }

        // window: рахувати межі й запаси навіть тоді, коли мешканців ще нема.
        internal static Look Make(NpcHeart h, bool window = false)
        {
            // Start time for the PerfLook measurement taken just before returning.
            long t0 = NpcPerf.Now();
            Look l = new Look{Who = NpcHeart.Residents(h.Id), Coins = h.Coins};
            float sum = 0f;
            foreach (NpcActor x in l.Who) {
                sum += NpcToil.Mood(x);
                if (NpcRequests.Of(x) != null) { l.Asks++; }
                if (NpcLocker.HasRef(x.Zdo, NpcResident.KBed)) { l.HasBed++; }
            }
            // Example: two residents at moods 20 and 40 give 30. With no residents, 60 is used
            // instead of dividing by zero.
            l.Mood = l.Who.Count > 0 ? sum / (float)l.Who.Count : 60f;
            // The base lookup is skipped when nobody lives here, unless window is set. b is then
            // null and BaseReady false, so Days, Beds, Fires and Burning all stay 0.
            NpcBase b = l.Who.Count > 0 || window ? NpcBase.For(h.transform.position) : null;
            l.BaseReady = b != null && b.Ready;
            if (l.BaseReady) {
                if (l.Who.Count > 0) { l.Days = NpcMeals.DaysOf(NpcMeals.Supply(b), l.Who); }
                List<Component> beds = b.Things(typeof(Bed));
                List<Component> fires = b.Things(typeof(Fireplace));
                l.Beds = beds == null ? 0 : beds.Count;
                l.Fires = fires == null ? 0 : fires.Count;
                // Counts lit fireplaces. The cast is checked because Things returns plain
                // Components.
                if (fires != null) { foreach (Component c in fires) { Fireplace f = c as Fireplace; if (f != null && f.IsBurning()) { l.Burning++; } } }
            }
            l.Pay = NpcToil.PayAhead(l.Who, l.Coins);
            // Must run last, because Troubles reads Days, BaseReady, Fires and Burning from the
            // snapshot filled above.
            Troubles(h, l, b);
            NpcPerf.Add(PerfLook, t0);
            return l;
        }

        // Імена рядком через кому — «Голодують: Астрид, Тюр».
        private static string Names(List<NpcActor> who)
        {
            List<string> n = new List<string>();
            foreach (NpcActor x in who) { n.Add(x.Name); }
            return string.Join(", ", n.ToArray());
        }

        // Показує людей зі списку, знятого наперед.
        private static Action ToPeople(List<NpcActor> who)
        {
            // The list is copied when the action is built, so later changes to the caller's list
            // do not change who the click shows.
            List<NpcActor> all = new List<NpcActor>(who);
            return delegate
            {
                RavenBook.HideSheet(); List<NpcMenu.Point> points = new List<NpcMenu.Point>();
                foreach (NpcActor x in all)
                {
                    // Residents removed before the click are skipped through Unity's null check.
                    if (x != null) { points.Add(new NpcMenu.Point{At = x.transform.position, On = x.transform, What = x.Name}); }
                }
                NpcMenu.ShowPlaces(points);
            };
        }

        /// <summary>
        /// The position is captured by value when the row is built, so the click points where the
        /// spot was at that moment.
        /// </summary>
        private static Action ToSpot(Vector3 at, string what)
        {
            return delegate { RavenBook.HideSheet(); NpcMenu.ShowPlace(at, null, what); };
        }

        private static Action ToChest(Container c, string what)
        {
            // A missing container yields a null action, so the row gets no arrow or click.
            return c == null ? null : ToSpot(c.transform.position, what);
        }

        // Мешканці з однією бідою — один рядок; клік покаже, хто саме.
        private static void Group(Look l, int tone, List<NpcActor> who, string text, string sub, string tip)
        {
            // An empty bucket adds no row. This keeps the fixed order of the rows that remain.
            if (who.Count == 0) { return; }
            l.Troubles.Add(new Trouble{Tone = tone, Text = Lang.F(text, Names(who)), Sub = sub, Tip = tip, Go = ToPeople(who)});
        }

        // Що в оселі не так — у порядку, який підказує, за що братися спершу.
        private static void Troubles(NpcHeart h, Look l, NpcBase b)
        {
            // One pass over the residents sorts each of them into buckets; the rows are then added
            // in priority order below.
            List<NpcActor> starving = new List<NpcActor>(), down = new List<NpcActor>(), dark = new List<NpcActor>(), low = new List<NpcActor>();
            List<NpcActor> noBed = new List<NpcActor>(), full = new List<NpcActor>(), idle = new List<NpcActor>(), nowork = new List<NpcActor>();
            List<NpcActor> unpaid = new List<NpcActor>(), moodWhy = new List<NpcActor>();
            List<string> why = new List<string>(), needMiss = new List<string>();
            foreach (NpcActor x in l.Who)
            {
                // Starving and hungry are exclusive, so a starving resident is not also listed as
                // hungry.
                if (NpcHunger.IsStarving(x)) { starving.Add(x); }
                else if (NpcHunger.IsHungry(x)) { low.Add(x); }
                if (NpcVitals.IsDown(x)) { down.Add(x); }
                float mood = NpcToil.Mood(x);
                // Below 15 the resident is at the edge; from 15 up to 30 they are unhappy, and
                // their reason word goes into the tip. Example: mood 22 for a resident with a
                // reason gives a tip line "Name: reason".
                if (mood < 15f) { dark.Add(x); }
                else if (mood < 30f) { moodWhy.Add(x); string word = NpcToil.WhyWord(x); why.Add(x.Name + (word.Length > 0 ? ": " + x.Form(word) : "")); }
                if (!NpcLocker.HasRef(x.Zdo, NpcResident.KBed)) { noBed.Add(x); }
                // Matched against the resident's current status text, not a stored flag.
                if (x.StatusNow.Contains("ящик повний")) { full.Add(x); }
                // Unpaid is only checked for residents who work, so an idle resident never counts
                // as unpaid.
                if (x.Worker == null || !x.Worker.Works) { idle.Add(x); }
                else if (NpcToil.Unpaid(x) > 0) { unpaid.Add(x); }
                List<string> nu = NpcWorker.Lacks(x);
                // A non-null result means tools or materials are lacking; its entries are joined
                // with "; " into the tip.
                if (nu != null) { nowork.Add(x); needMiss.Add(x.Name + ": " + string.Join("; ", nu.ToArray())); }
            }
            Group(l, 3, starving, Lang.K("Голодують: {0}"), Lang.T("без їжі кинуть роботу, а згодом підуть"), null);
            Group(l, 3, down, Lang.K("Без тями: {0}"), Lang.T("постав на ноги медовухою зцілення"), null);
            Group(l, 3, dark, Lang.K("На межі: {0}"), Lang.T("якщо нічого не зміниться, підуть"), null);
            NpcRescue.Short sh = NpcRescue.BoardShort(h.Zdo, h.transform.position);
            if (sh != null) { l.Troubles.Add(new Trouble{Tone = 2, Text = sh.Text, Far = sh.Left, Go = ToSpot(sh.At, Lang.T("Людина в біді"))}); }

            // Обіцянки, строк яких спливає менш ніж за день.
            Player pl = Player.m_localPlayer;
            // Falls back to 1800 seconds for the day length when EnvMan is not available.
            float day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            foreach (NpcActor x in l.Who)
            {
                foreach (KeyValuePair<string, long> pr in NpcPromises.Yours(x, pl))
                {
                    // The promise's remaining value is compared directly with one day length; only
                    // promises due within that window make a row.
                    if (pr.Value < day) { l.Troubles.Add(new Trouble{Tone = 2, Text = Lang.F("Обіцянка: {0}, {1}", x.Name, pr.Key), Far = NpcRescue.Left(pr.Value), Go = ToPeople(new List<NpcActor>{x})}); }
                }
            }

            // Стіл їдальні, що зник.
            if (l.Who.Count > 0 && !h.DiningId.IsNone() && h.Dining == null) { l.Troubles.Add(new Trouble{Tone = 2, Text = Lang.T("Нема столу їдальні: обери інший")}); }

            // A cook exists if any resident's worker has the job id "cook".
            bool cook = l.Who.Exists(delegate(NpcActor x) { return x.Worker != null && x.Worker.JobId == "cook"; });
            // Days at or below 0 gives "nothing to eat", with a click to the dining table if one
            // is set. Above 0 but below 1 gives the milder row instead.
            if (l.Who.Count > 0 && l.BaseReady && l.Days <= 0f) { l.Troubles.Add(new Trouble{Tone = 2, Text = Lang.T("Нема що їсти"), Sub = NpcMeals.Why(b), Go = h.Dining != null ? ToSpot(h.Dining.position, Lang.T("Їдальня")) : null}); }
            else if (l.Who.Count > 0 && l.BaseReady && l.Days < 1f) { l.Troubles.Add(new Trouble{Tone = 2, Text = Lang.T("Їжі менше ніж на день")}); }
            // A missing cook is only reported while food is short. Example: Days 0.5 with no cook
            // gives both "less than a day" and "no cook".
            if (l.Who.Count > 0 && l.BaseReady && l.Days < 1f && !cook) { l.Troubles.Add(new Trouble{Tone = 2, Text = Lang.T("Бракує кухаря")}); }
            Group(l, 2, low, Lang.K("Голодні: {0}"), "", null);
            Group(l, 2, unpaid, Lang.K("Без платні: {0}"), "", Lang.T("Поклади монети в скарбничку."));
            // Group has just appended the unpaid row as the last item, so its click is redirected
            // to the coin box. The count check keeps this from overwriting another row when no row
            // was added.
            if (unpaid.Count > 0) { l.Troubles[l.Troubles.Count - 1].Go = ToChest(h.Box, Lang.T("Скарбничка")); }
            Group(l, 2, moodWhy, Lang.K("Невдоволені: {0}"), "", why.Count > 0 ? string.Join("\n", why.ToArray()) : null);
            Group(l, 2, nowork, Lang.K("Нема чим працювати: {0}"), "", needMiss.Count > 0 ? string.Join("\n", needMiss.ToArray()) : null);
            Group(l, 0, noBed, Lang.K("Без ліжка: {0}"), "", Lang.T("Збудуй ліжко й дай його: Q на людині → Оселя → Ліжко."));
            // Each full chest gets its own row, so the click can lead to that worker's chest.
            foreach (NpcActor x in full) { l.Troubles.Add(new Trouble{Tone = 0, Text = Lang.F("Ящик повний: {0}", x.Name), Go = x.Worker != null ? ToChest(x.Worker.Chest, Lang.F("Ящик: {0}", x.Name)) : null}); }
            Group(l, 0, idle, Lang.K("Без роботи: {0}"), "", Lang.T("Дай роботу: Q на людині → Робота."));
            // When every fire is out, the click points at the first fireplace the base lists.
            if (l.BaseReady && l.Fires > 0 && l.Burning == 0 && l.Who.Count > 0) { Component fire = b.Things(typeof(Fireplace))[0]; l.Troubles.Add(new Trouble{Tone = 0, Text = Lang.T("Згасли всі вогнища"), Go = ToSpot(fire.transform.position, Lang.T("Вогнище"))}); }
            // Ten residents is the limit, the same figure shown in the count text in Show.
            if (l.Who.Count >= 10) { l.Troubles.Add(new Trouble{Tone = 0, Text = Lang.T("Місця більше нема")}); }
        }

        // Настрій дошки — 0 спокійно, 1 добре, 2 нарікають, 3 на межі.
        private static int StateRank(Look l)
        {
            // A burning trouble or mood below 30 gives rank 3. An important trouble or mood below
            // 45 gives rank 2. Otherwise mood 60 or more gives 1, and less gives 0. Example: no
            // troubles and mood 50 give 0.
            int worst = l.Worst;
            if (worst == 3 || l.Mood < 30f) { return 3; }
            if (worst == 2 || l.Mood < 45f) { return 2; }
            return l.Mood >= 60f ? 1 : 0;
        }
        internal static string StateWord(Look l)
        {
            if (l.Who.Count == 0) { return Lang.T("щойно збудована"); }
            switch (StateRank(l)) { case 3: return Lang.T("на межі"); case 2: return Lang.T("нарікають"); case 1: return Lang.T("живуть добре"); default: return Lang.T("живуть спокійно"); }
        }
        private static int StateTone(Look l)
        {
            // -2 marks an empty home. Ranks 0 and 1 both map to tone 1.
            if (l.Who.Count == 0) { return -2; }
            int r = StateRank(l);
            return r == 3 ? 3 : r == 2 ? 2 : 1;
        }

        // Чому саме такий настрій: спершу важливе й те, що горить, потім — що добре.
        private static string StateTip(Look l)
        {
            if (l.Who.Count == 0) { return Lang.T("Ще ніхто тут не живе."); }
            List<string> why = new List<string>();
            // Takes up to four rows of tone 2 or higher, in list order. Since the burning groups
            // are added first, they come before the important ones.
            foreach (Trouble t in l.Troubles) { if (t.Tone >= 2 && why.Count < 4) { why.Add("− " + t.Text); } }
            // The positive line appears only with no serious troubles, a bed for every resident
            // and nobody hungry.
            if (why.Count == 0 && l.HasBed == l.Who.Count && !l.Who.Exists(delegate(NpcActor a) { return NpcHunger.IsHungry(a); })) { why.Add("+ " + Lang.T("усі ситі й мають ліжко")); }
            if (l.Burning > 0) { why.Add("+ " + Lang.T("вогнища горять")); }
            // Shown when someone is paid and the coming pay is fully covered.
            if (l.Pay.Workers > 0 && l.Pay.Short == 0) { why.Add("+ " + Lang.T("на платню вистачає")); }
            return string.Join("\n", why.ToArray());
        }

        // На скільки днів вистачить їжі — одним словом.
        private static string DaysWord(float days) { return days >= 1f ? Lang.F("на {0}", Lang.N(Mathf.FloorToInt(days), "день|дні|днів")) : Lang.T("менше ніж на день"); }

        /// <summary>
        /// Dot -1 is the default, used for rows without a colour mark.
        /// </summary>
        private static RavenBook.BoardRow Row(string label, string text, int dot = -1, string far = "") { return new RavenBook.BoardRow{Label = label, Text = text, Dot = dot, Far = far}; }

        // Відкриває дошку на потрібній сторінці, і ще раз — коли сервер скаже, хто далеко.
        internal static void Show(NpcHeart h, int tab = 0)
        {
            if (h == null) { return; }
            // window is true, so the base edges and stock are computed even before anyone moves
            // in.
            Look l = Make(h, true);
            h.Know();
            // Stay keeps the board open only while the heart object still exists.
            RavenBook.Board b = new RavenBook.Board{Title = h.Title, Open = tab, Stay = delegate { return h != null; }};
            // Recounted each time the delegate runs, not taken from the snapshot.
            b.CountNow = delegate { return Lang.F("{0} із {1} мешканців", NpcHeart.HowMany(h.Id), 10); };
            b.Mood = StateWord(l);
            b.MoodTone = StateTone(l);
            b.MoodTip = StateTip(l);
            b.Notes.Add(Todo(l));
            // The store note is shown only once someone lives here.
            if (l.Who.Count > 0) { b.Notes.Add(Store(l, h)); }
            b.Dining = h.DiningState();
            b.Choose = delegate { RavenBook.HideSheet(); h.PickDining(); };
            b.Remove = delegate { RavenBook.HideSheet(); h.ClearDining(); };
            Transform dt = h.Dining;
            if (dt != null) { b.ShowTable = ToSpot(dt.position, Lang.T("Їдальня")); }
            NpcBase nb = NpcBase.For(h.transform.position);
            // The base is looked up once, when the board opens; the edges button then works on
            // that object.
            b.Edges = delegate { RavenBook.HideSheet(); ShowEdges(nb); };
            b.Rename = delegate { RavenBook.HideSheet(); h.AskName(); };
            // The people, deeds and life tabs appear only when residents are present or far-away
            // ones are known.
            bool people = l.Who.Count > 0 || NpcHeart.FarOf(h.Id, l.Who).Count > 0;
            if (people)
            {
                b.Tabs.Add(new RavenBook.BoardTab{Title = Lang.T("МЕШКАНЦІ"), Page = delegate { return People(h, b); }});
                // Counted once here, so the number in the tab title stays as it was until Show
                // runs again.
                int open = DeedsCount(h, l);
                b.Tabs.Add(new RavenBook.BoardTab{Title = open > 0 ? Lang.T("ТВОЇ СПРАВИ") + " · " + open : Lang.T("ТВОЇ СПРАВИ"), Page = delegate { return Deeds(h, b); }});
                b.Tabs.Add(new RavenBook.BoardTab{Title = Lang.T("ЖИТТЯ ОСЕЛІ"), Page = delegate { return Life(h); }});
            }
            // The places tab is always added, even for an empty home.
            b.Tabs.Add(new RavenBook.BoardTab{Title = Lang.T("МІСЦЯ"), Page = delegate { return Places(h, l); }});
            RavenBook.ShowBoard(b);

            // Хто далеко від оселі, знає лише сервер: коли відповість, дошку перебудовано, якщо склад змінився.
            int farWas = NpcHeart.FarOf(h.Id, l.Who).Count;
            // Runs when the server answers with the resident entries. Each check below recomputes
            // from fresh data.
            NpcHeart.Ask(delegate(List<NpcHeart.Entry> list)
            {
                // The heart may have been destroyed while waiting for the answer.
                if (h == null) { return; }
                List<NpcActor> now = NpcHeart.Residents(h.Id);
                bool still = now.Count > 0 || NpcHeart.FarOf(h.Id, now).Count > 0;
                // When the home switches between having people and not, the set of tabs no longer
                // fits. The board is then rebuilt on the first tab, but only if it is still open.
                if (still != people)
                {
                    if (RavenBook.BoardOpen(b)) { Show(h, 0); }
                    return;
                }
                // Same tabs but a different number of far-away residents, so only the pages are
                // refreshed.
                if (NpcHeart.FarOf(h.Id, now).Count != farWas) { RavenBook.BoardRefresh(b); }
            });
        }

        private static RavenBook.BoardNote Todo(Look l)
        {
            RavenBook.BoardNote n = new RavenBook.BoardNote{Title = Lang.T("ТРЕБА ЗРОБИТИ")};
            // For an empty home the note becomes a short guide. Any troubles are listed flat, in
            // stored order and without tone groups.
            if (l.Who.Count == 0)
            {
                n.Title = Lang.T("МЕШКАНЦІ");
                RavenBook.BoardGroup g = new RavenBook.BoardGroup{Text = Lang.T("Ще ніхто тут не живе. Найми когось і вибери цю оселю або оселі тут того, хто вже з тобою.")};
                foreach (Trouble t in l.Troubles) { g.Rows.Add(new RavenBook.BoardRow{Text = t.Text, Far = t.Far, Click = t.Go, Arrow = t.Go != null}); }
                n.Groups.Add(g);
                return n;
            }
            if (l.Troubles.Count == 0) { n.Groups.Add(new RavenBook.BoardGroup{Text = Lang.T("Поки тихо: усе гаразд.")}); return n; }
            // Indexed by tone. Slot 1 is empty because no trouble uses that tone.
            string[] heads = new string[] {Lang.T("згодом"), "", Lang.T("важливо"), Lang.T("горить")};
            int shown = 0;
            // Groups are emitted from most urgent to least urgent.
            int[] tones = new int[] {3, 2, 0};
            foreach (int tone in tones)
            {
                RavenBook.BoardGroup g = new RavenBook.BoardGroup{Head = heads[tone], Level = tone, Diamond = true};
                foreach (Trouble t in l.Troubles)
                {
                    // The loop continues rather than breaks, so the shared cap holds across groups
                    // while the count stays exact.
                    if (t.Tone != tone || shown >= TodoMost) { continue; }
                    g.Rows.Add(new RavenBook.BoardRow{Text = t.Text, Sub = t.Sub, Far = t.Far, Tip = t.Tip, Click = t.Go, Arrow = t.Go != null});
                    shown++;
                }
                if (g.Rows.Count > 0) { n.Groups.Add(g); }
            }
            // Some troubles did not fit under the cap.
            if (l.Troubles.Count > shown)
            {
                List<string> rest = new List<string>();
                int left = 0;
                int[] keep = new int[] {3, 2, 0};
                foreach (int tone in keep)
                {
                    // Walks the troubles in the same tone order and skips the first shown ones.
                    // Example: 13 troubles with 10 shown put the last three into the tip.
                    foreach (Trouble t in l.Troubles) { if (t.Tone == tone) { if (left++ >= shown) { rest.Add(t.Text); } } }
                }
                n.Groups[n.Groups.Count - 1].Rows.Add(new RavenBook.BoardRow{Text = Lang.F("і ще {0}", l.Troubles.Count - shown), Ink = 3, Tip = string.Join("\n", rest.ToArray())});
            }
            return n;
        }

        private static RavenBook.BoardNote Store(Look l, NpcHeart h)
        {
            RavenBook.BoardNote n = new RavenBook.BoardNote{Title = Lang.T("КОМОРА І СКАРБНИЧКА")};
            RavenBook.BoardGroup g = new RavenBook.BoardGroup();
            if (l.BaseReady)
            {
                // The dot is 3 under one day of food, 2 under three days, and 1 otherwise.
                // Example: 2.4 days reads as two days with dot 2.
                RavenBook.BoardRow food = Row(Lang.T("їжа"), l.Days <= 0f ? Lang.T("нема готових страв") : DaysWord(l.Days), l.Days < 1f ? 3 : l.Days < 3f ? 2 : 1);
                food.TipHead = Lang.T("ЗАПАС ПРОТИ ТОГО, СКІЛЬКИ З'ЇДАЮТЬ");
                food.Tip = Lang.T("Лише готові страви у звичайних скринях оселі: сирого не їдять, особисті скрині не чіпають.");
                g.Rows.Add(food);
            }
            bool cook = l.Who.Exists(delegate(NpcActor x) { return x.Worker != null && x.Worker.JobId == "cook"; });
            if (!cook) { RavenBook.BoardRow r = Row(Lang.T("кухня"), Lang.T("бракує кухаря"), 2); r.Tip = Lang.T("Без кухаря їдять лише те готове, що покладеш сам{|а}."); g.Rows.Add(r); }
            // When pay falls short, coins are shown as held out of needed. The dot is 2 when
            // short, 1 when someone is paid, and -1 when nobody is.
            RavenBook.BoardRow coin = Row(Lang.T("монети"), l.Pay.Short > 0 ? Lang.F("{0} із {1}", l.Coins, l.Pay.Sum) : l.Coins.ToString(), l.Pay.Short > 0 ? 2 : l.Pay.Workers > 0 ? 1 : -1);
            // The tip states the pay total over a fixed five days against the coins in the box.
            if (l.Pay.Workers > 0) { coin.TipHead = Lang.T("СКАРБНИЧКА"); coin.Tip = Lang.F("За {0} усім разом: {1}. У скарбничці: {2}.", Lang.N(Mathf.RoundToInt(5f), "день|дні|днів"), Lang.N(l.Pay.Sum, "монета|монети|монет"), l.Coins); }
            coin.Click = ToChest(h.Box, Lang.T("Скарбничка"));
            g.Rows.Add(coin);
            // A negative NextIn means no pay is coming, so the row is omitted.
            if (l.Pay.NextIn >= 0L) { g.Rows.Add(Row(Lang.T("платня"), Lang.F("за {0}: {1}", NpcRescue.Left(l.Pay.NextIn), l.Pay.Next))); }
            if (l.Pay.Short > 0)
            {
                // The row shows the first pay that will not be covered. Its tip gives the missing
                // amount and the time until then.
                RavenBook.BoardRow lb = Row(Lang.T("не вистачить"), l.Pay.FirstShort, 3);
                lb.Tip = Lang.F("Бракує {0}. Перша така платня за {1}.", Lang.N(l.Pay.Short, "монети|монет|монет"), NpcRescue.Left(l.Pay.ShortIn));
                g.Rows.Add(lb);
            }
            n.Groups.Add(g);
            return n;
        }

        private static RavenBook.BoardPage People(NpcHeart h, RavenBook.Board b)
        {
            RavenBook.BoardPage page = new RavenBook.BoardPage{People = new List<RavenBook.BoardPerson>()};
            List<NpcActor> who = NpcHeart.Residents(h.Id);
            Player p = Player.m_localPlayer;
            foreach (NpcActor x in who)
            {
                // Copied for the click closure below, which opens this resident's profile.
                NpcActor person = x;
                // With no local player the attitude falls back to "even".
                string att = p == null ? "even" : NpcAttitude.Level(x, p);
                int rest;
                string rw = NpcToil.RestWord(x, out rest);
                float mood = NpcToil.Mood(x);
                bool works = x.Worker != null && x.Worker.Works;
                bool down = NpcVitals.IsDown(x);
                string mtip = NpcToil.MoodTip(x);
                List<NpcMemory.Line> recent = NpcMemory.OfYou(x, p);
                // The tip joins hunger, rest and mood words, an optional mood reason, and the
                // newest memory of the player. That memory is marked "−" if it is against them and
                // "+" otherwise. A click hint closes the tip.
                string tip = NpcHunger.Word(x) + " · " + rw + " · " + NpcToil.MoodWord(x) + (mtip.Length > 0 ? "\n" + mtip : "") + (recent.Count > 0 ? "\n" + (recent[0].Against ? "− " : "+ ") + recent[0].Text : "") + "\n<i><color=#8a3416>" + Lang.T("клік: відкрити вдачу") + "</color></i>";
                page.People.Add(new RavenBook.BoardPerson
                {
                    Name = x.Name,
                    Job = (works ? x.Form(Jobs.Word(x.Worker.JobId)) : Lang.T("без роботи")) + (down ? " · " + Lang.T("без тями") : ""),
                    JobBad = !works || down,
                    Food = NpcHunger.Tone(x) == 0 ? 1 : NpcHunger.Tone(x),
                    Rest = rest == 0 ? 1 : rest,
                    Mood = mood < 30f ? 3 : mood < 45f ? 2 : 1,
                    You = NpcAttitude.Word(att),
                    YouRank = NpcAttitude.Rank(att),
                    TipHead = Lang.F("ЧОМУ · {0}", x.Name),
                    Tip = tip,
                    Click = delegate { if (person != null) { NpcProfile.Show(person, h.Title, delegate { Show(h, b.Open); }); } }
                });
            }
            // Far residents get a plain entry, with no mood or food state and no click.
            foreach (NpcHeart.Folk f in NpcHeart.FarOf(h.Id, who))
            {
                page.People.Add(new RavenBook.BoardPerson
                {
                    Name = NpcActor.Shown(f.Name),
                    Job = (f.Job.Length > 0 ? Jobs.Word(f.Job) + " · " : "") + Lang.T("далеко"),
                    Far = true,
                    You = "",
                    Tip = Lang.T("Зараз далеко від оселі: як почувається, стане видно, коли повернеться.")
                });
            }
            RavenBook.BoardGroup jobs = new RavenBook.BoardGroup{Head = Lang.T("робота")};
            List<string> missing = new List<string>();
            // Only cook and guard are checked as missing roles.
            foreach (string job in new string[] {"cook", "guard"})
            {
                if (who.Exists(delegate(NpcActor x) { return x.Worker != null && x.Worker.JobId == job; })) { continue; }
                missing.Add(Jobs.Word(job));
            }
            List<string> idle = new List<string>();
            foreach (NpcActor x in who) { if (x.Worker == null || !x.Worker.Works) { idle.Add(x.Name); } }
            if (missing.Count > 0) { RavenBook.BoardRow r = Row(Lang.T("нема"), string.Join(", ", missing.ToArray()), 2); r.Tip = Lang.T("Без кухаря їдять лише те готове, що покладеш сам{|а}. Без вартового оселю ніхто не стереже."); jobs.Rows.Add(r); }
            // Dot -2 gives the idle list a neutral mark.
            if (idle.Count > 0) { jobs.Rows.Add(Row(Lang.T("без роботи"), string.Join(", ", idle.ToArray()), -2)); }
            if (jobs.Rows.Count > 0) { page.Groups.Add(jobs); }
            return page;
        }

        /// <summary>
        /// Counts the same items Deeds lists (promises, open requests, small tasks, dreams and the
        /// story card) but not the rumour. The number on the tab matches those rows.
        /// </summary>
        private static int DeedsCount(NpcHeart h, Look l)
        {
            int n = 0;
            Player p = Player.m_localPlayer;
            foreach (NpcActor x in l.Who)
            {
                n += NpcPromises.Yours(x, p).Count; // обіцянки, що ще тиснуть
                NpcRequests.Request req0 = NpcRequests.Of(x);
                // A request is left out once the player has promised to handle it, because it is
                // then counted as a promise.
                if (req0 != null && (p == null || !NpcPromises.Has(x, p.GetPlayerID(), "request"))) { n++; }
                if (NpcGoals.ForYou(x)) { n++; }
                n += NpcTasks.Yours(x, p).Count;
            }
            if (StoryCard(h) != null) { n++; }
            return n;
        }

        // Те, що зараз у сюжеті, — до межі досяжності (50 м), щоб пункт не вів у ліс.
        private static RavenBook.BoardRow StoryCard(NpcHeart h)
        {
            Player p = Player.m_localPlayer;
            StoryQuests.QuestDef q;
            StoryQuests.StageDef st;
            Vector3 mark;
            // No player, no active story stage, or no map mark all mean there is no card.
            if (p == null || !StoryQuests.Now(p, out q, out st) || !StoryQuests.MarkAt(q, st, out mark)) { return null; }
            // Distance is measured on the ground plane only, so height is ignored.
            if (Utils.DistanceXZ(mark, h.transform.position) > 50f) { return null; }
            string text = StoryQuests.GoalText(st);
            // An empty goal text also yields no card.
            return string.IsNullOrEmpty(text) ? null : new RavenBook.BoardRow{Text = text, Arrow = true, Click = ToSpot(mark, Lang.T("Сюжет"))};
        }

        private static RavenBook.BoardPage Deeds(NpcHeart h, RavenBook.Board b)
        {
            RavenBook.BoardPage page = new RavenBook.BoardPage();
            Player p = Player.m_localPlayer;
            RavenBook.BoardRow story = StoryCard(h);
            if (story != null) { RavenBook.BoardGroup sg = new RavenBook.BoardGroup{Head = Lang.T("сюжет")}; sg.Rows.Add(story); page.Groups.Add(sg); }
            RavenBook.BoardGroup promises = new RavenBook.BoardGroup{Head = Lang.T("обіцянки")};
            RavenBook.BoardGroup asks = new RavenBook.BoardGroup{Head = Lang.T("прохання")};
            RavenBook.BoardGroup tasks = new RavenBook.BoardGroup{Head = Lang.T("дрібні справи")};
            RavenBook.BoardGroup goals = new RavenBook.BoardGroup{Head = Lang.T("мрії")};
            foreach (NpcActor x in NpcHeart.Residents(h.Id))
            {
                NpcActor person = x;
                Action open = ToPeople(new List<NpcActor>{x});
                foreach (KeyValuePair<string, long> pr in NpcPromises.Yours(x, p))
                {
                    promises.Rows.Add(new RavenBook.BoardRow{Label = x.Name, Text = pr.Key, Far = pr.Value > 0L ? Lang.F("лишилось {0}", NpcRescue.Left(pr.Value)) : "", Dot = 2, Click = open, Arrow = true});
                }
                NpcRequests.Request req = NpcRequests.Of(x);
                if (req != null && (p == null || !NpcPromises.Has(x, p.GetPlayerID(), "request")))
                {
                    // The link shows "can give" when the player has everything, otherwise
                    // carried/needed, for example "2 / 5", and nothing when none is carried.
                    int mine = NpcRequests.Carried(p, x);
                    bool ready = NpcRequests.CanGive(p, x);
                    // Time left is the request's deadline minus the current time.
                    asks.Rows.Add(new RavenBook.BoardRow{Label = x.Name, Text = NpcRequests.Words(req.Item, req.Count), Sub = Lang.F("віддячить: {0}", NpcRequests.PayWords(req)), Far = NpcRescue.Left(req.Until - (long)NpcRescue.Now), Link = ready ? Lang.T("можна віддати") : mine > 0 ? mine + " / " + req.Count : "", Click = open, Arrow = true});
                }
                foreach (KeyValuePair<string, long> tk in NpcTasks.Yours(x, p))
                {
                    tasks.Rows.Add(new RavenBook.BoardRow{Label = x.Name, Text = tk.Key, Far = Lang.F("лишилось {0}", NpcRescue.Left(tk.Value)), Click = open, Arrow = true});
                }
                if (NpcGoals.ForYou(x))
                {
                    goals.Rows.Add(new RavenBook.BoardRow{Label = x.Name, Text = x.Form(NpcGoals.Card(x)), Far = NpcGoals.CardSince(x), Click = delegate { if (person != null) { NpcProfile.Show(person, h.Title, delegate { Show(h, b.Open); }); } }});
                }
            }
            // Groups are added in this fixed order, and empty ones are skipped.
            foreach (RavenBook.BoardGroup g in new RavenBook.BoardGroup[] {promises, asks, tasks, goals}) { if (g.Rows.Count > 0) { page.Groups.Add(g); } }
            string rumour = h.RumourLine();
            // The rumour is shown only while no info string is stored on the heart under KInfo.
            if (rumour != null && h.Zdo != null && h.Zdo.GetString(NpcRescue.KInfo, "").Length == 0) { RavenBook.BoardGroup rg = new RavenBook.BoardGroup{Head = Lang.T("чутки")}; rg.Rows.Add(Row("", rumour)); page.Groups.Add(rg); }
            // A placeholder line keeps the page from being blank.
            if (page.Groups.Count == 0) { page.Groups.Add(new RavenBook.BoardGroup{Text = Lang.T("Поки нічого не чекає на тебе.")}); }
            return page;
        }

        private static RavenBook.BoardPage Life(NpcHeart h)
        {
            RavenBook.BoardPage page = new RavenBook.BoardPage();
            List<NpcActor> who = NpcHeart.Residents(h.Id);
            RavenBook.BoardGroup peace = new RavenBook.BoardGroup{Head = Lang.T("дружать")};
            RavenBook.BoardGroup foes = new RavenBook.BoardGroup{Head = Lang.T("сваряться")};
            RavenBook.BoardGroup done = new RavenBook.BoardGroup{Head = Lang.T("сталося")};
            List<NpcAttitude.Tie> ties = NpcAttitude.Ties(who);
            // Takes at most TiesMost pairs, in the order Ties returns them.
            for (int i = 0; i < ties.Count && i < TiesMost; i++)
            {
                NpcAttitude.Tie t = ties[i];
                string pair = Lang.F("{0} і {1}", t.A.Name, t.B.Name);
                // Quarrels get the red dot and their reason; friendships get a "close" note when
                // Close is set.
                if (t.Foes) { foes.Rows.Add(Row("", pair, 3, t.Why)); }
                else { peace.Rows.Add(Row("", pair, -1, t.Close ? Lang.T("близькі") : "")); }
            }
            // Each event shows its text and how long ago it happened.
            foreach (KeyValuePair<string, long> ev in NpcMemory.HomeEvents(who, EventsMost)) { done.Rows.Add(Row("", ev.Key, -1, NpcMemory.Ago(ev.Value))); }
            foreach (RavenBook.BoardGroup g in new RavenBook.BoardGroup[] {peace, foes, done}) { if (g.Rows.Count > 0) { page.Groups.Add(g); } }
            if (page.Groups.Count == 0) { page.Groups.Add(new RavenBook.BoardGroup{Text = Lang.T("Поки нічого такого: живуть собі.")}); }
            return page;
        }

        private static RavenBook.BoardPage Places(NpcHeart h, Look l)
        {
            RavenBook.BoardPage page = new RavenBook.BoardPage();
            RavenBook.BoardGroup main = new RavenBook.BoardGroup();
            NpcBase b = NpcBase.For(h.transform.position);
            // The base is looked up again here; the counts below still come from the snapshot
            // taken in Show.
            if (b != null && b.Ready)
            {
                List<Component> fires = b.Things(typeof(Fireplace));
                // The dot is -2 with no fires, 3 when all are out, 2 when only some burn, and 1
                // when all burn. Example: 1 of 3 burning gives 2.
                RavenBook.BoardRow fire = Row(Lang.T("вогнища"), l.Fires == 0 ? Lang.T("нема") : Lang.F("горить {0} із {1}", l.Burning, l.Fires), l.Fires == 0 ? -2 : l.Burning == 0 ? 3 : l.Burning < l.Fires ? 2 : 1);
                if (fires != null && fires.Count > 0) { fire.Link = Lang.T("показати"); fire.Click = ToSpot(fires[0].transform.position, Lang.T("Вогнище")); }
                main.Rows.Add(fire);
                // The dot is 2 while the bed owners are fewer than the residents.
                main.Rows.Add(Row(Lang.T("ліжка"), l.Beds == 0 ? Lang.T("нема") : Lang.F("{0}, своє мають {1}", l.Beds, l.HasBed), l.Beds == 0 ? -2 : l.HasBed < l.Who.Count ? 2 : 1));
            }
            RavenBook.BoardRow chest = Row(Lang.T("скарбничка"), Lang.N(h.Coins, "монета|монети|монет"), -1);
            if (h.Box != null) { chest.Link = Lang.T("показати"); chest.Click = ToChest(h.Box, Lang.T("Скарбничка")); }
            main.Rows.Add(chest);
            page.Groups.Add(main);
            RavenBook.BoardGroup fav = new RavenBook.BoardGroup{Head = Lang.T("улюблені місця")};
            foreach (NpcActor x in l.Who)
            {
                // Stops once the cap is reached. Residents without a favourite spot are passed
                // over and use no slot.
                if (fav.Rows.Count >= PlacesMost) { break; }
                Vector3 at;
                if (!NpcPlaces.Favourite(x, out at)) { continue; }
                Vector3 spot = at;
                fav.Rows.Add(new RavenBook.BoardRow{Label = x.Name, Text = Lang.T("своє місце"), Link = Lang.T("показати"), Click = ToSpot(spot, x.Form(Lang.F("Місце, де любить бувати {0}", x.Name)))});
            }
            if (fav.Rows.Count > 0) { page.Groups.Add(fav); }
            return page;
        }

        // Межі оселі — вогниками на землі й позначками на мапі.
        private static void ShowEdges(NpcBase b)
        {
            Player p = Player.m_localPlayer;
            if (b == null) { return; }
            // The base edges are not ready yet. The player gets a message, and a waiting coroutine
            // is started.
            if (!b.Ready)
            {
                if (p != null) { p.Message(MessageHud.MessageType.Center, Lang.T("Межі рахуються — покажу, щойно будуть."), 0, null); }
                // A coroutine is started only if none is running; otherwise the running one picks
                // up the new target through _edgesFor.
                bool idle = _edgesFor == null;
                _edgesFor = b;
                if (idle && Plugin.Instance != null) { Plugin.Instance.StartCoroutine(EdgesWhenReady(b)); }
                return;
            }
            b.Show(30f);
            if (p != null) { p.Message(MessageHud.MessageType.Center, Lang.T("Межі оселі: золоті вогники на землі й позначки на мапі."), 0, null); }
        }

        private static IEnumerator EdgesWhenReady(NpcBase b)
        {
            float until = Time.time + EdgesWait;
            // Polls _edgesFor rather than b, so a newer request replaces the target mid-wait.
            while (_edgesFor != null && !_edgesFor.Ready && Time.time < until)
            {
                // Requests the base again at its centre on every poll.
                NpcBase.For(_edgesFor.Centre);
                yield return new WaitForSeconds(0.5f);
            }
            NpcBase got = _edgesFor;
            // Cleared before showing, so a later request starts a fresh coroutine.
            _edgesFor = null;
            Player p = Player.m_localPlayer;
            if (got == null || p == null) { yield break; }
            // A ready base calls ShowEdges again, which now takes its display branch; otherwise
            // the player is told the edges could not be computed.
            if (got.Ready) { ShowEdges(got); }
            else { p.Message(MessageHud.MessageType.Center, Lang.T("Межі оселі не вдалося порахувати."), 0, null); }
        }
    }
}
