/*
 * Runs the choices in a talk window with a host and the checks that go with them. ShowHomes waits
 * for the list of known homes, then offers the nearest ones as hire-and-travel answers. Pick
 * re-checks a chosen answer, settles or brushes off the host's top concern, and counts plain
 * questions asked again; repeats cost patience and attitude in steps, decaying one count per game
 * hour. It runs the answer's acts, with kind words counted once per theme a day, and then shows
 * the next node. Close resets all shared talk state and Tick calls it when the talk can't go on;
 * Fill fills placeholders, and Walk goes breadth-first over a whole tale for a report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The talking window with a host: answers picked, repeated questions counted, kind words counted once a day, lines filled in with the host's state, and a walk over a whole tale for checking it.
    /// </summary>
    internal static partial class NpcTalk
    {
        static void ShowHomes(Player p)
        {
            // The host is captured here so that the callback below can tell whether the window was
            // closed or moved to another host in the meantime.
            NpcActor who = With;
            // A placeholder window stands while the list is fetched; picking its single row does
            // nothing.
            RavenBook.ShowTalk(who.Name, Lang.T("Зараз пригадаю, які оселі знаю…"), new List<string> { "…" }, i => { }, Close);
            NpcHeart.Ask(list =>
            {
                // The answer may arrive after the talk ended or changed hosts; it is then dropped.
                if (With != who || who == null || Player.m_localPlayer == null) { return; }
                Vector3 me = Player.m_localPlayer.transform.position;
                // Nearest first, by horizontal distance from the local player.
                list.Sort((x, y) => Utils.DistanceXZ(x.Pos, me).CompareTo(Utils.DistanceXZ(y.Pos, me)));
                var ans = new List<Answer>();
                var texts = new List<string>();
                // RemoveAll returns how many were dropped, and that count later picks the "all
                // homes are full" words when nothing is left.
                int full = list.RemoveAll(e => e.Folk.Count >= MostListed);   // full homes are not offered
                foreach (NpcHeart.Entry h in list)
                {
                    // The "follow" answer is added after the loop, so the window shows at most
                    // nine rows.
                    if (ans.Count >= 8) { break; }           // 8 offers on a screen
                    // Examples: 1234 m gives 1.234 km, shown as "1.2 км"; 640 m gives 0.64 km,
                    // below 1, so it is shown as "640 м".
                    float km = Utils.DistanceXZ(h.Pos, me) / 1000f;
                    var go = new Answer { To = "end", Acts = { "hire", "travel " + Npcs.V(h.Pos) + " heart " + NpcKit.Ref(h.Id) } };
                    // While the host is already hired the answer stops holding, and Pick's Offered
                    // check turns it away.
                    go.When.AddRange(StoryCond.Parse("!hired", null));
                    ans.Add(go);
                    texts.Add(Lang.F("До «{0}»", h.Name) + " <size=80%>(" + (km >= 1f ? Lang.F("{0} км", km.ToString("0.#")) : Lang.F("{0} м", Mathf.RoundToInt(km * 1000f))) + ")</size>");
                }
                var follow = new Answer { To = "end", Acts = { "hire", "follow" } };
                follow.When.AddRange(StoryCond.Parse("!hired", null));
                ans.Add(follow);
                texts.Add(Lang.T("Ні, ходімо зі мною."));
                // Three cases: homes to offer, none left only because all were full, or no homes
                // known at all.
                string words = list.Count > 0 ? who.Form(Lang.T("Куди саме? Скажи — дійду сам|сама."))
                    : full > 0 ? Lang.T("В усіх осель, які знаю, уже повно людей. Хіба що зі мною.")
                    : Lang.T("Я не знаю жодної оселі. Постав «Серце оселі» й дай йому назву — тоді й скажеш, куди йти.");
                var keep = ans;
                // Pick runs here without rows and with an empty source node, so the ring checks on
                // "start" never apply.
                RavenBook.ShowTalk(who.Name, words, texts, i => Pick(keep, i), Close);
            });
        }

        /// <summary>
        /// Without rows, no row can be off, the ring is 0, and a stale answer falls back to
        /// "start".
        /// </summary>
        static void Pick(List<Answer> ans, int i) { Pick(ans, null, i, ""); }
        static void Pick(List<Answer> ans, List<RavenBook.TalkRow> rows, int i, string from)
        {
            Player p = Player.m_localPlayer;
            // A missing player or host, or an index outside the answers, ends the talk instead of
            // acting.
            if (p == null || With == null || i < 0 || i >= ans.Count) { Close(); return; }
            if (rows != null && i < rows.Count && rows[i].Off) { IdleStir(); return; }   // a row turned off: ignore it, the window stays
            string back = IdleBack(p);      // the window stood: the keepwords go out with the next words, not as an aside
            Answer a = ans[i];
            // _youSaid is left null when the player picked through a ring 1 row.
            _youSaid = rows != null && i < rows.Count && rows[i].Ring != 1 ? rows[i].Text : null;   // the line the player chose, unless a ring 1 row
            // Offered is checked again because conditions may have changed while the window stood
            // open.
            if (!Offered(a, p))   // the lines were shown a while ago — gone meanwhile is gone
            {
                Npcs.Log(With.Id + ": «" + a.Text + "» no longer holds (the window stood open a while)");
                _prefix = back;
                // The node the answer came from is shown again, or "start" when there is none or
                // it was the door place.
                Show(from.Length > 0 && from != DoorPlace ? from : "start", p);
                return;
            }
            // The ring comes from the picked row, and is 0 when rows were not passed.
            int ring = rows != null && i < rows.Count ? rows[i].Ring : 0;
            // A ring 0 pick on "start" while a top concern stands marks that concern as settled.
            if (from == "start" && ring == 0 && _top != null)   // solved
            {
                _topDone = true;
                Answered(p);
            }
            // A ring 2 pick on "start" may be brushed off, at most once per talk, since Brushes
            // checks _brushed.
            if (from == "start" && ring == 2 && Brushes(a))   // "later, then"
            {
                _brushed = true;
                _prefix = BrushWords(p);
            }
            // Both once-only answers and noted targets set the same flag, under ReadKey of the
            // tale and the target.
            if (_talk != null && (a.Once || Noted.Contains(_talk.Id + " " + a.To)))
            {
                Story.SetFlag(p, ReadKey(_talk.Id, a.To), true);   // a note or a spent line has a say in the next interaction (same flag for both)
            }
            // Repeat runs only for plain answers; see Counts.
            bool counts = Counts(a);
            if (counts) { Repeat(a, p); }
            // A pending sway is kept only while the chosen answer itself carries a "sway " act.
            if (!a.Acts.Exists(x => x.StartsWith("sway ", StringComparison.Ordinal))) { _sway = null; }
            // WarmedToday runs before the acts because it marks the day itself, and a second call
            // would always say yes.
            bool warm = WarmedToday(a, ring, from, p);
            foreach (string act in a.Acts)
            {
                // Only the kind acts are skipped; every other act of the answer still runs.
                if (warm && Warms(act)) { continue; }    // no more than one kind word per theme per day
                Do(act, p);
            }
            // The host walks off only when all of these hold: Minded, a counted or ring 1 pick
            // that doesn't end the talk, no "life" bond, patience below Out, and a WalksOff chance
            // roll.
            if (Minded && (counts || ring == 1) && a.To != "end"
                && Bond(p, "life") <= 0 && NpcPatience.ToYou(With, p) < NpcPatience.Out
                && UnityEngine.Random.value < WalksOff)
            {
                // Pending remarks are dropped so the walk-off node isn't prefixed by them.
                _instead = null; _prefix = null;
                Show(Out, p);
                return;
            }
            // The idle keepwords come before any remark already set, such as brush-off or repeat
            // words.
            if (back != null) { _prefix = _prefix != null ? back + " " + _prefix : back; }
            Show(a.To, p);
        }

        /// <summary>An act that is kind to the host: a warm tone, or an attitude or patience nudge going up.</summary>
        static bool Warms(string act)
        {
            // Examples: "tone warm" and "attitude 2" count as kind; "attitude -1", "patience 0"
            // and a bare "tone" don't.
            var word = act.Split(' ');
            if (word.Length > 1 && word[0] == "tone" && word[1] == "warm") { return true; }
            // The invariant culture parses "0.5" the same on any system locale.
            if (word.Length > 1 && (word[0] == "attitude" || word[0] == "patience") && float.TryParse(word[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float n) && n > 0f) { return true; }
            return false;
        }

        /// <summary>Whether a kind word on this theme was already counted today; marks the day if not.</summary>
        static bool WarmedToday(Answer a, int ring, string from, Player p)
        {
            // The theme is the node name after the Worry prefix, or the top concern's theme for a
            // ring 0 pick on "start"; otherwise there is no theme and nothing is limited.
            string theme = from.StartsWith(Worry, StringComparison.Ordinal) ? from.Substring(Worry.Length) : from == "start" && ring == 0 && _top != null ? _top.Theme : null;
            if (theme == null || !a.Acts.Exists(Warms)) { return false; }
            int day = Today;
            Row r = FindRow(p, "g", With, theme);
            // "g" rows keep the day number in Count: on day 12 a row holding 12 means a kind word
            // was already counted. A row that Elsewhere flags is treated as absent.
            if (r != null && !Elsewhere(r) && r.Count == day) { return true; }
            // The first kind word of the day claims the day and returns false, so its acts still
            // run.
            r = PutRow(p, "g", With, theme); r.Count = day; r.At = NowSec; SaveRows(p); return false;
        }

        /// <summary>
        /// Needs _top to be set. It also stores the concern line in _concern, which {concern} in
        /// Fill reads later.
        /// </summary>
        static string StillOnMind(Player p)
        {
            string say = NpcPhrases.Compose(With, "concern_back", p) ?? With.Form(Lang.T("Так от, про що я…"));
            string words = NpcPhrases.Compose(With, _top.Theme, p);
            _concern = !string.IsNullOrEmpty(words) ? words : _lines[_top.Theme];
            return say + " " + _concern;
        }

        static string BrushWords(Player p)
        {
            string say = NpcPhrases.Compose(With, "brushoff", p) ?? With.Form(Lang.T("Потім про це."));
            string words = NpcPhrases.Compose(With, _top.Theme, p);
            // The theme words are added only when they differ from the stored concern line, so the
            // same line isn't said twice.
            return string.IsNullOrEmpty(words) || words == _lines[_top.Theme] ? say : say + " " + words;
        }

        static bool Brushes(Answer a)
        {
            // No brush-off once the concern was settled or brushed, when it weighs under MindAt,
            // or when it has no stored line.
            if (_top == null || _topDone || _brushed || _top.Weight < MindAt || !_lines.ContainsKey(_top.Theme) || _lines[_top.Theme] == null) { return false; }
            if (NotCounted.Contains(a.To)) { return false; }
            var tones = NpcPhrases.Tones(With);
            // Hosts with a «боязк» tone never brush off, hosts with «бурч» always do, and others
            // do on half the picks.
            if (tones.Contains("боязк")) { return false; }
            return tones.Contains("бурч") || UnityEngine.Random.value < 0.5f;
        }

        static bool Counts(Answer a)
        {
            // Only a plain question counts: no acts, not once-only, and not going to NotCounted, a
            // place, a "c_" node, or a story node directly or further down the tale.
            return a.Acts.Count == 0 && !a.Once && !NotCounted.Contains(a.To) && !Places.ContainsKey(a.To) && !a.To.StartsWith("c_", StringComparison.Ordinal) && !IsStory(a) && !LeadsToStory(a.To);
        }

        /// <summary>
        /// The answer is cached per target in the tale's Leads, so each node is searched only once.
        /// </summary>
        static bool LeadsToStory(string to) { if (_talk == null) { return false; } return _talk.Leads.TryGetValue(to, out bool lead) ? lead : _talk.Leads[to] = Leads(to, new HashSet<string>()); }

        static bool Leads(string to, HashSet<string> seen)
        {
            // The seen set stops cycles, and "start" and "end" end a branch without counting as
            // story.
            if (to == "start" || to == "end" || !seen.Add(to) || !_talk.Nodes.TryGetValue(to, out Node node)) { return false; }
            foreach (Answer an in node.Answers) { if (IsStory(an) || Leads(an.To, seen)) { return true; } }
            return false;
        }

        static string Sig(NpcActor a, string to)
        {
            // A worry node is counted under its own name, whatever the host's state.
            if (to.StartsWith(Worry, StringComparison.Ordinal)) { return to; }   // a turning point is keyed by its node alone
            NpcFeel.Of(a, out string band, out float gr);
            // Mood goes in steps of 25: for target "ask", mood 60 (step 2), hungry, not tired, at
            // work and band B give "ask.2hwB". The same question asked in another state is counted
            // apart.
            return to + "." + Mathf.FloorToInt(NpcToil.Mood(a) / 25f) + (NpcHunger.IsHungry(a) ? "h" : "") + (NpcToil.Tired(a) >= BrushAt ? "t" : "") + (NpcMind.LayerNow(a) == NpcMind.Layer.Job ? "w" : "") + band;
        }

        /// <summary>The key a repeated question is counted under: the tale, the target node and the host's state.</summary>
        static string RepeatKey(Answer an) { return _talk.Id + "." + Sig(With, an.To); }

        /// <summary>How often the question was asked lately, one time forgotten per game hour.</summary>
        static int Lately(Row r) { return r != null && !Elsewhere(r) ? Mathf.Max(0, r.Count - Mathf.FloorToInt((NowSec - r.At) / GameHour)) : 0; }
        /// <summary>
        /// Hosts with a «бурч» tone shut a question after 3 recent asks, others after 4.
        /// </summary>
        static int OffAt(NpcActor a) { return NpcPhrases.Tones(a).Contains("бурч") ? 3 : 4; }
        /// <summary>
        /// Worry nodes can be shut too, though they are not counted by Counts.
        /// </summary>
        static bool RepeatOff(Answer a, Player p) { return (Counts(a) || a.To.StartsWith(Worry, StringComparison.Ordinal)) && Lately(FindRow(p, "r", With, RepeatKey(a))) >= OffAt(With); }
        /// <summary>
        /// Example: 5 recent asks with a limit of 4 give 2 hours; after two game hours the count is
        /// 3, under the limit again.
        /// </summary>
        static string RepeatTip(Answer a, Player p) { Row r = FindRow(p, "r", With, RepeatKey(a)); int h = Mathf.Max(1, Lately(r) - OffAt(With) + 1); return With.Form(Lang.F("Не хоче знову про це говорити (ще ~{0} год).", h)); }

        /// <summary>A question asked again: from the second time a remark, then annoyance that costs patience, and at the worst step a drop in attitude, once a day.</summary>
        static void Repeat(Answer an, Player p)
        {
            // The count decays first and then grows: Lately of the old row plus this ask.
            Row r = PutRow(p, "r", With, RepeatKey(an));
            int n = Lately(r) + 1;
            r.Count = n;
            r.At = NowSec;
            // The step starts at the count; from the second ask, tone, chattiness and low patience
            // shift it, but never below 2.
            int step = n;
            if (n >= 2)
            {
                var tones = NpcPhrases.Tones(With);
                if (tones.Contains("бурч")) { step++; }
                if (tones.Contains("весел") || NpcPersona.Of(With).Chatty > 0.7f) { step--; }
                if (NpcPatience.Of(With, p) < NpcPatience.Out) { step++; }
                step = Mathf.Max(2, step);
            }
            // The first ask costs nothing; a second-step ask to a host with a «стар» tone is let
            // off with a third chance.
            if (step == 1 || (step == 2 && NpcPhrases.Tones(With).Contains("стар") && UnityEngine.Random.value < 0.33f))
            {
                if (step == 2) { _prefix = NpcPhrases.Compose(With, "repeat_old", p); }   // the words make the mood: an old one about the run of them, not the anger at one more
                // _keepWords holds the row so that the words said now can be stored on it for
                // later remarks.
                _keepWords = r; SaveRows(p); return;
            }
            bool dear = NpcAttitude.Level(With, p) == "close";
            if (step == 2)
            {
                string word = NpcPhrases.Compose(With, "repeat_1", p) ?? With.Form(Lang.T("Я ж казав|казала."));
                // When the row already holds earlier words, the remark and those words replace the
                // node's words; otherwise the remark only prefixes them.
                if (r.Words.Length > 0) { _instead = word + " " + r.Words; } else { _prefix = word; }
            }
            else
            {
                // Step 4 and above use the "repeat_3" words. Example: a third ask (step 3) to a
                // «бурч» host with low patience becomes step 5.
                _instead = Harder(step >= 4 ? "repeat_3" : "repeat_2", dear, p);
            }
            // Patience spent grows with the step: 2 at step 2, 5 at step 3, and 10 beyond.
            NpcPatience.Spend(With, p, step == 2 ? 2f : step == 3 ? 5f : 10f);
            // Annoyance is added from step 3: 3 at step 3, 8 beyond.
            if (step >= 3) { NpcPatience.Irritate(With, p, step == 3 ? 3f : 8f); }
            if (step >= 4)
            {
                // One "a" row per host and player, with an empty key, holds the day the attitude
                // last dropped.
                Row rid = PutRow(p, "a", With, "");
                int day = Today;
                if (rid.Count != day) { rid.Count = day; NpcAttitude.Tell(With, p.GetPlayerID(), -3f, 100f); }   // once a day
                rid.At = NowSec;
            }
            SaveRows(p);
            Npcs.Log(With.Id + ": asked again «" + an.To + "» (" + n + " lately, step " + step + ")");
        }

        /// <summary>The annoyed words for a step, the close-friend version first. If the third step's words are missing, the second step's are used.</summary>
        static string Harder(string theme, bool dear, Player p)
        {
            string words = null;
            if (dear) { words = NpcPhrases.Compose(With, theme + "_close", p); }
            if (string.IsNullOrEmpty(words)) { words = NpcPhrases.Compose(With, theme, p); }
            // Falling back to "repeat_2" can't loop, since only "repeat_3" falls back.
            if (string.IsNullOrEmpty(words) && theme == "repeat_3") { return Harder("repeat_2", dear, p); }
            return !string.IsNullOrEmpty(words) ? words : With.Form(Lang.T("Я ж казав|казала."));
        }

        /// <summary>The host is held by a running scene this tick.</summary>
        static bool InScene(NpcActor a) { return StoryScenes.Holder(a) != 0; }

        /// <summary>A scene is playing anywhere right now.</summary>
        internal static bool ScenePlaying { get { return StoryScenes.Playing.Length > 0; } }

        /// <summary>Another player is already talking to the host: the window stays shut and a message says who.</summary>
        internal static bool Busy(NpcActor a, Player p)
        {
            ZDOID held = NpcMind.HeldBy(a);
            // Nobody holding the host, or the asking player holding it, means not busy.
            if (held.IsNone() || held == p.GetZDOID()) { return false; }
            string name = null;
            // The holder is looked up among the known players to show a name; the last match wins.
            foreach (Player other in Player.GetAllPlayers()) { if (other != null && other.GetZDOID() == held) { name = other.GetPlayerName(); } }
            // A holder who isn't among the known players doesn't block the talk.
            if (name == null) { return false; }
            if (MessageHud.instance != null) { MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Lang.F("{0} зараз розмовляє з: {1}", a.Name, name)); }
            return true;
        }

        internal static void Close()
        {
            Player p = Player.m_localPlayer;
            MarkIgnored(p);            // first, while the talk is still set
            RavenBook.FlushTalkNotes(p);
            // The hold that Tick keeps renewing is released for this player.
            if (With != null && p != null) { With.Act("unhold " + NpcKit.Ref(p.GetZDOID())); }
            TalkCamera.End();              // the cutscene camera off
            StoryLook.TalkEnd();           // the host looks around again
            IdleOff();
            NpcFavours.DressFor = null;
            With = null;
            _talk = null;
            RavenBook.HideTalk();
            // Every per-talk field goes back to its empty state, so the next talk, with any host,
            // starts fresh.
            _mind = new List<NpcVoice.Concern>(); _lines.Clear(); _top = null; _topDone = _brushed = false; _prefix = _instead = _concern = _youSaid = null; _keepWords = null; _pat = -1f;
            _cutRolled = false; _cutNext = null; _afterRaven = false;
            _thirdRolled = false; _sway = null;
            _doorOpened = false; _sorryTried = false; _doorNoted = false; _doorWhy = null; _rel = null;
        }
        internal static void Tick()
        {
            if (_talk == null) { return; }
            Player p = Player.m_localPlayer;
            // The talk ends beyond 8 m, when the player dies, when the host is down or died, after
            // a foe hurt someone since it opened, or during any scene.
            if (With == null || p == null || p.IsDead() || Vector3.Distance(p.transform.position, With.transform.position) > 8f
                || NpcVitals.IsDown(With) || NpcRescueHits.Died(With) || Senses.HurtByFoeAt > _openedAt || ScenePlaying || InScene(With)) { Close(); return; }
            // While the idle handling takes the tick, looking around and the hold renewal wait.
            if (IdleTick(p)) { return; }
            StoryLook.Tick(p);
            // The hold is sent again every 2 seconds of game time while the talk lasts.
            if (Time.time >= _nextHold) { _nextHold = Time.time + 2f; With.Act("hold " + NpcKit.Ref(p.GetZDOID())); }   // keep the host held
        }

        static string Fill(string s, Player p)
        {
            if (string.IsNullOrEmpty(s)) { return s; }
            s = NpcPhrases.Inline(With, s, p);
            NpcDef d = With.Def;
            // {greet} is tried in order: the again-greeting once greeted, then the rescue
            // greeting, then a random greeting from the definition. Each step runs only if the
            // placeholder is still there.
            if (_greeted && s.Contains("{greet}")) { s = s.Replace("{greet}", Again(p)); }
            if (s.Contains("{greet}"))
            {
                string swim = NpcRescueTalk.Greet(With);
                if (swim != null) { s = s.Replace("{greet}", swim); }
            }
            if (s.Contains("{thanks}")) { s = s.Replace("{thanks}", NpcRescueTalk.Thanks()); }
            if (s.Contains("{plea_more}")) { s = s.Replace("{plea_more}", NpcRescueTalk.More(With) ?? Lang.T("Та вже нічого.")); }
            if (s.Contains("{greet}"))
            {
                // A definition with no greetings falls back to a fixed line.
                s = s.Replace("{greet}", d.Greet.Count > 0 ? NpcPhrases.Inline(With, Lang.T(d.Greet[UnityEngine.Random.Range(0, d.Greet.Count)]), p) : Lang.T("Чого тобі?"));
            }
            if (s.Contains("{concern}")) { s = s.Replace("{concern}", _concern ?? "…"); }
            // Words maps further placeholders to functions of the host and the player; only those
            // present are computed.
            foreach (var kv in Words) { if (s.Contains(kv.Key)) { s = s.Replace(kv.Key, kv.Value(With, p)); } }
            if (s.Contains("{doing}")) { s = s.Replace("{doing}", Doing(With)); }
            if (s.Contains("{jobwords}"))
            {
                // The job phrase is used only while the worker is actually working; otherwise, or
                // when it's missing, a fixed line is used.
                s = s.Replace("{jobwords}", With.Worker != null && With.Worker.Works ? NpcPhrases.Compose(With, "work_" + With.Worker.JobId, p) ?? Lang.T("Робота як робота.") : Lang.T("Робота як робота."));
            }
            if (s.Contains("{story_short}")) { string a = NpcBackstory.Text(With, false); s = s.Replace("{story_short}", a.Length > 0 ? a : Lang.T("Більше й казати нічого.")); }
            if (s.Contains("{story_more}")) { string a = NpcBackstory.Rest(With); s = s.Replace("{story_more}", a.Length > 0 ? a : Lang.T("Більше й казати нічого.")); }
            if (s.Contains("{story}")) { s = s.Replace("{story}", NpcBackstory.Text(With, true)); }
            if (s.Contains("{request}")) { s = s.Replace("{request}", NpcRequests.Text(With)); }
            if (s.Contains("{reward}")) { s = s.Replace("{reward}", NpcRequests.LastPaid); }
            // Names go in last, so that names put in by earlier steps are not filled again.
            s = s.Replace("{npc}", With.Name).Replace("{name}", p.GetPlayerName());
            // The grammar fix runs on the full text before the host's Form is applied.
            return With.Form(Grammar.Fix(s, p));
        }

        static string Again(Player p)
        {
            string need = NpcRescueTalk.State(With);   // a host still in need greets again its own way
            // A host whose rescue state is set and isn't "saved" uses the "talk_again_need"
            // phrases.
            string s = NpcPhrases.Compose(With, need != null && need != "saved" ? "talk_again_need" : "talk_again", p);
            return string.IsNullOrEmpty(s) ? "…" : s;
        }

        /// <summary>What the host is up to, in its own words: a low mood, hunger, tiredness or a good mood first, then its work or idleness.</summary>
        static string Doing(NpcActor a)
        {
            NpcWorker w = a.Worker;
            Player p = Player.m_localPlayer;
            var picks = new List<string>();
            if (NpcResident.Is(a))
            {
                float mood = NpcToil.Mood(a);
                // At most one state phrase, in this order: mood under OpenAt, hunger, tiredness at
                // BrushAt or more, mood over 75.
                if (mood < OpenAt) { picks.Add("how_low"); }
                else if (NpcHunger.IsHungry(a)) { picks.Add("how_hungry"); }
                else if (NpcToil.Tired(a) >= BrushAt) { picks.Add("how_tired"); }
                else if (mood > 75f) { picks.Add("how_good"); }
            }
            // A work, idle or free phrase always follows, as a fallback when the state phrase
            // composes to nothing.
            picks.Add(w != null && w.Works ? "how_work" : NpcResident.Is(a) ? "how_idle" : "how_free");
            foreach (string id in picks)
            {
                string s = NpcPhrases.Compose(a, id, p);
                if (!string.IsNullOrEmpty(s))
                {
                    string theme = NpcVoice.LowTheme(a);
                    string level = NpcAttitude.Level(a, p);
                    // A low-mood answer adds the reason's words, unless the low theme is plain
                    // "mood_low" or the host is hostile or cold to the player.
                    if (id == "how_low" && theme != "mood_low" && level != "hostile" && level != "cold")
                    {
                        string docs = NpcPhrases.Compose(a, theme, p);   // why the host is low
                        if (!string.IsNullOrEmpty(docs)) { s = s + " " + docs; }
                    }
                    return s;
                }
            }
            // Fixed lines are used only when none of the picked phrases composes.
            if (w != null && w.Works) { return Lang.F("Я — {0}. Роблю своє.", Jobs.Word(w.JobId)); }
            return NpcResident.Is(a) ? Lang.T("Живу, ходжу, дивлюсь. Дай мені роботу — не відмовлюсь.") : Lang.T("Та нічого. Йду, куди веде дорога.");
        }

        /// <summary>Every node a host could say, walked from start, with the words that came out. Problems counted: missing places, failed fills and "{…}" left in the words.</summary>
        internal static string Walk(NpcActor a, Player p)
        {
            if (a == null || p == null || a.Def == null) { return "Ні."; }
            // Tales are registered before the lookup, so Find can see them.
            Register();
            Talk tale = Find(a.Def.TalkId);
            if (tale == null) { return a.Id + ": no talk" + (a.Def.Talk.Length > 0 ? " «" + a.Def.Talk + "»" : " (written by hand: it only greets)"); }
            // The walk borrows the live talk fields, so Fill and Offered run as if this host were
            // being talked to.
            NpcActor was = With;
            With = a;
            Talk before = _talk;
            _talk = tale;
            bool trying = NpcPhrases.Trying;
            NpcPhrases.Trying = true;   // no patience is spent asking the tale new questions
            var say = new StringBuilder("[talk walk] " + a.Name + " (" + a.Id + ", talk «" + tale.Id + "»)\n");
            int wrong = 0;
            try
            {
                // A tale with a "c_any" node also gets the patience and the list of concerns; "*"
                // marks a personal one.
                if (tale.Nodes.ContainsKey("c_any"))
                {
                    say.Append("patience ").Append(Mathf.RoundToInt(NpcPatience.Of(a, p))).Append(" (").Append(NpcPatience.Level(NpcPatience.Of(a, p))).Append(")\nmind:");
                    foreach (NpcVoice.Concern c in NpcVoice.Concerns(a, p)) { say.Append(' ').Append(c.Theme).Append('=').Append(Mathf.RoundToInt(c.Weight)).Append(c.Personal ? "*" : ""); }
                    say.Append('\n');
                }
                // Breadth-first from "start": each node is enqueued once, and only real tale
                // nodes, not "end" or places.
                var seen = new HashSet<string> { "start" };
                var q = new Queue<string>();
                q.Enqueue("start");
                while (q.Count > 0)
                {
                    string at = q.Dequeue();
                    // A target that passed the check but isn't in the tale is reported and
                    // counted.
                    if (!tale.Nodes.TryGetValue(at, out Node node)) { say.Append('@').Append(at).Append(": NO SUCH PLACE\n"); wrong++; continue; }
                    string words;
                    // A fill that throws is reported in place of the words, and the walk goes on.
                    try { words = Fill(Lang.T(node.Says), p); } catch (Exception e) { words = "FILL FAILED: " + e.Message; wrong++; }
                    say.Append('@').Append(at).Append(": ").Append(words.Replace('\n', ' ')).Append('\n');
                    foreach (RavenLine rl in node.Ravens) { say.Append("   ~ ").Append(rl.Who).Append(rl.Aloud ? " aloud: " : " aside: ").Append(rl.Text).Append('\n'); }
                    if (words.Contains("{")) { say.Append("   ! a {…} left in its words\n"); wrong++; }
                    foreach (Answer an in node.Answers)
                    {
                        // ">" marks an answer that would be offered now; an answer with an Else
                        // holds only while its Else doesn't.
                        bool holds = Offered(an, p) && (an.Else == null || !AboveHolds(an.Else, p));
                        bool ok = an.To == "end" || Places.ContainsKey(an.To) || tale.Nodes.ContainsKey(an.To);
                        if (!ok) { wrong++; }
                        string text;
                        try { text = Fill(Lang.T(an.Text), p); } catch (Exception e) { text = "FILL FAILED: " + e.Message; wrong++; }
                        say.Append("   ").Append(holds ? "> " : "x ").Append(text).Append(" => ").Append(an.To).Append(ok ? "" : " (NO SUCH PLACE)");
                        if (an.Acts.Count > 0) { say.Append("  [").Append(string.Join(", ", an.Acts.ToArray())).Append(']'); }
                        say.Append('\n');
                        if (ok && an.To != "end" && !Places.ContainsKey(an.To) && seen.Add(an.To)) { q.Enqueue(an.To); }
                    }
                }
                // Nodes not reached from "start" are listed but not counted as problems.
                var lost = new List<string>();
                foreach (string at in tale.Nodes.Keys) { if (!seen.Contains(at)) { lost.Add(at); } }
                if (lost.Count > 0) { say.Append("never reached from start: ").Append(string.Join(", ", lost.ToArray())).Append('\n'); }
            }
            finally
            {
                // Restored even when the walk throws, so a live talk is left as it was.
                With = was;
                _talk = before;
                NpcPhrases.Trying = trying;
            }
            Npcs.Log(say.ToString());
            // The count covers missing targets, failed fills and leftover braces.
            return a.Name + ": " + tale.Nodes.Count + " places, problems " + wrong + " (the whole walk: the log, «[talk walk]»)";
        }
    }
}
