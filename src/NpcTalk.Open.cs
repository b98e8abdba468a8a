using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The story layer: talks with NPCs, played in the raven book, whose lines
    /// can give and take items, bonds, memories and quests.
    /// </summary>
    internal static partial class NpcTalk
    {
        internal static void Register()
        {
            // Register can be called on every Open; the flag makes the levers, deeds, places and
            // conditions wire up only once, so repeated calls never register twice.
            if (_registered) return;
            _registered = true;
            NpcLevers.Register();
            NpcMemory.Register();
            NpcAttitude.Register();
            NpcPatience.Register();
            NpcFavours.Register();
            NpcAway.Register();
            NpcPromises.Register();
            NpcArcs.Register();
            NpcTasks.Register();
            NpcThreads.Register();
            Deeds["ravenreply"] = RavenReply;
            Places[Homes] = ShowHomes;
            Places[DressPlace] = (Player p) => { ShowDress(p, null); };
            WireAbout();
            WireRecall();
            WireGift();
            WireSway();
            WireDoor();
            WireAsk();

            // hired at all (someone's) vs hired by you
            StoryCond.Register("hired", new StoryCond.Kind
            {
                Usage = "hired   (його хтось найняв)",
                Test = (Player p, string[] a) => Him != null && Hirer(Him) != 0
            });
            StoryCond.Register("mine", new StoryCond.Kind
            {
                Usage = "mine   (його найняв ти)",
                Test = (Player p, string[] a) => Him != null && p != null
                    && Hirer(Him) == p.GetPlayerID()
            });

            // lives on the base
            StoryCond.Register("resident", new StoryCond.Kind
            {
                Usage = "resident   (живе на базі)",
                Test = (Player p, string[] a) => Him != null && NpcResident.Is(Him)
            });

            StoryCond.Register("hasfood", new StoryCond.Kind
            {
                Usage = "hasfood   (у тебе є готова їжа)",
                Test = (Player p, string[] a) =>
                    p != null && NpcMeals.Plainest(p.GetInventory()) != null
            });
            StoryCond.Register("hasmead", new StoryCond.Kind
            {
                Usage = "hasmead   (у тебе є лікувальний мед)",
                Test = (Player p, string[] a) => NpcVitals.Mead(p) != null
            });
            StoryCond.Register("hasitemof", new StoryCond.Kind
            {
                Usage = "hasitemof   (у тебе його загублена річ)",
                Test = (Player p, string[] a) => NpcRescueSite.LostThing(p, Him) != null
            });

            // in trouble, or just rescued and not hired yet
            StoryCond.Register("rescue", new StoryCond.Kind
            {
                Usage = "rescue   (у халепі чи щойно врятований, ще не найнятий)",
                Test = (Player p, string[] a) => NpcRescueTalk.State(Him) != null
            });

            StoryCond.Register("hasstory", new StoryCond.Kind
            {
                Usage = "hasstory   (має що розповісти про себе)",
                Test = (Player p, string[] a) => NpcBackstory.Has(Him)
            });
            StoryCond.Register("hasneed", new StoryCond.Kind
            {
                Usage = "hasneed   (він про щось просить)",
                Test = (Player p, string[] a) => NpcRequests.Of(Him) != null
            });
            StoryCond.Register("hasrequest", new StoryCond.Kind
            {
                Usage = "hasrequest   (у тебе є те, що він просить)",
                Test = (Player p, string[] a) => NpcRequests.CanGive(p, Him)
            });
            StoryCond.Register("job", new StoryCond.Kind
            {
                Usage = "job <id>   (його робота)",
                Min = 1,
                Test = (Player p, string[] a) => Him != null
                    && Him.Worker != null && Him.Worker.JobId == a[1]
            });
            Deeds["tone"] = Tone;
            StoryCond.Register("daypart", new StoryCond.Kind
            {
                Usage = "daypart morning|day|evening|night",
                Min = 1,
                Test = (Player p, string[] a) => NpcVoice.DayPart() == a[1]
            });
            StoryCond.Register("weather", new StoryCond.Kind
            {
                Usage = "weather clear|rain|snow|storm|fog",
                Min = 1,
                Test = (Player p, string[] a) => NpcVoice.Weather()
                    == (a[1] == "clear" ? "" : a[1])
            });
            StoryCond.Register("folk", new StoryCond.Kind
            {
                Usage = "folk <id>   (в його оселі хтось має цю роботу)",
                Min = 1,
                Test = (Player p, string[] a) => HomeHasJob(Him, a[1])
            });
            StoryCond.Register("raid", new StoryCond.Kind
            {
                Usage = "raid   (набіг довкола його оселі)",
                Test = (Player p, string[] a) => NpcNews.RaidNear(Him)
            });
            // A condition never fakes truth: no level → the if holds nobody.
            StoryCond.Register("mood", new StoryCond.Kind
            {
                // Only NPCs in a base feel a mood at all
                Usage = "mood low|mid|high   (його настрій: < 35 · 35–70 · > 70)",
                Min = 1,
                Check = (string[] w) => (w[1] == "low" || w[1] == "mid" || w[1] == "high")
                    ? null : "mood low|mid|high",
                Test = (Player p, string[] a) =>
                {
                    // Non-residents have no mood, so every mood check is false for them, "mid"
                    // included.
                    if (Him == null || !NpcResident.Is(Him)) return false;
                    float m = NpcToil.Mood(Him);
                    // Boundaries: 35 and 70 are both "mid".
                    return a[1] == "low" ? m < 35f
                        : a[1] == "high" ? m > 70f : m >= 35f && m <= 70f;
                }
            });
            StoryCond.Register("hungry", new StoryCond.Kind
            {
                Usage = "hungry   (він голодний)",
                Test = (Player p, string[] a) => NpcHunger.IsHungry(Him)
            });
            StoryCond.Register("tired", new StoryCond.Kind
            {
                Usage = "tired   (він утомлений: від 60)",
                Test = (Player p, string[] a) => Him != null && NpcToil.Tired(Him) >= 60f
            });
            StoryCond.Register("hurt", new StoryCond.Kind
            {
                Usage = "hurt   (він поранений: менше 60% здоров'я, при тямі)",
                Test = (Player p, string[] a) =>
                {
                    Character c = Him != null ? Him.GetComponent<Character>() : null;
                    // A downed NPC is never "hurt", whatever his health.
                    return c != null && !NpcVitals.IsDown(Him) && c.GetHealthPercentage() < 0.6f;
                }
            });
            StoryCond.Register("seated", new StoryCond.Kind
            {
                Usage = "seated   (він сидить)",
                Test = (Player p, string[] a) => NpcMind.SeatedOf(Him)
            });

            // What the writer's story tags him with — see NpcBackstory.Fact.
            StoryCond.Register("fact", new StoryCond.Kind
            {
                Usage = "fact <слово>   (що каже про нього його історія: кульгає, зорі, боїться_води, оповідач…)",
                Min = 1,
                Test = (Player p, string[] a) => Him != null
                    && NpcBackstory.Fact(Him, a[1])
            });

            // His job, and whether he's about it this minute
            StoryCond.Register("hasjob", new StoryCond.Kind
            {
                Usage = "hasjob   (він має роботу)",
                Test = (Player p, string[] a) => Him != null
                    && Him.Worker != null && Him.Worker.Works
            });
            StoryCond.Register("working", new StoryCond.Kind
            {
                Usage = "working   (він зараз при роботі)",
                Test = (Player p, string[] a) => Him != null
                    && NpcMind.LayerNow(Him) == NpcMind.Layer.Job
            });
            StoryCond.Register("feel", new StoryCond.Kind
            {
                Usage = "feel fright|joy|awe|grief   (що він відчуває зараз)",
                Min = 1,
                Test = (Player p, string[] a) =>
                {
                    string k; float s;
                    return Him != null && NpcFeel.Of(Him, out k, out s) && k == a[1];
                }
            });
            StoryCond.Register("friendnear", new StoryCond.Kind
            {
                Usage = "friendnear   (поруч, до 10 м, той, кого він любить)",
                Test = (Player p, string[] a) =>
                    FriendNear(Him) != null
            });
        }

        /// <summary>The NPC they bond with, standing close right now.</summary>
        internal static NpcActor FriendNear(NpcActor a)
        {
            if (a == null) return null;
            var near = new List<NpcActor>();
            // 100 is the squared distance, so friends within 10 m count.
            foreach (NpcActor c in NpcActor.Live)
                if (c != null && c != a
                    && (c.transform.position - a.transform.position).sqrMagnitude < 100f)
                    near.Add(c);
            return near.Count > 0 ? NpcAttitude.Friend(a, near) : null;
        }

        // whether anyone living in his home has this job
        static bool HomeHasJob(NpcActor a, string job)
        {
            ZDOID home = a != null ? NpcKit.GetRef(a.Zdo, NpcResident.KHeart) : ZDOID.None;
            // With no NPC the home is ZDOID.None, and the answer depends on Residents of None.
            foreach (NpcActor c in NpcHeart.Residents(home))
                if (c != null && c.Worker != null && c.Worker.JobId == job) return true;
            return false;
        }

        internal static long Hirer(NpcActor a) =>
            a == null || a.Zdo == null ? 0 : a.Zdo.GetLong(KHired, 0L);
        internal static bool Hired(NpcActor a) => Hirer(a) != 0;
        static string ReadKey(string talk, string place) =>
            "talked_" + talk + "_" + place;
        internal static void Note(string talk, string place) =>
            Noted.Add(talk + " " + place);
        // Read at this place.
        internal static bool Heard(Player p, string talk, string place) =>
            Story.Flag(p, ReadKey(talk, place));

        // Read at any place of this talk.
        internal static bool HeardAny(Player p, string talk)
        {
            if (p == null) return false;
            string want = ReadKey(talk, "");
            foreach (string f in Story.Of(p).Flags)
                if (f.StartsWith(want, System.StringComparison.Ordinal)) return true;
            return false;
        }

        // Whether this answer or any of its fallbacks holds for the player: its conditions
        // are met, or it is a once-only answer the player has already read.
        static bool AboveHolds(Answer a, Player p)
        {
            // Walks the whole fallback chain; a once-only fallback the player has already read
            // still counts as holding, so the answer above it stays hidden.
            for (Answer b = a; b != null; b = b.Else)
                if (StoryCond.All(p, b.When) ||
                    (b.Once && _talk != null && Story.Flag(p, ReadKey(_talk.Id, b.To))))
                    return true;
            return false;
        }

        // Whether the answer can be offered right now.
        static bool Offered(Answer a, Player p) =>
            StoryCond.All(p, a.When) &&
            !(a.Once && _talk != null && Story.Flag(p, ReadKey(_talk.Id, a.To)));

        internal static bool Open(NpcActor a, Player p) => Open(a, p, null);
        static bool Open(NpcActor a, Player p, System.Action<Player> first)
        {
            if (a == null || p == null || a.Def == null) return false;
            Register();
            // Resolved live and every time
            Talk def = Find(a.Def.TalkId);
            if (def == null && a.Def.Talk.Length > 0)
                Npcs.Log(a.Id + ": no talk «" + a.Def.Talk + "»");
            // A talk with no "start" node cannot be shown, so the NPC simply has no dialogue.
            if (def == null || !def.Nodes.ContainsKey("start")) return false;
            // Any open talk is closed before the checks below, so even a scene or a busy NPC ends
            // the previous dialogue.
            Close();
            // True is returned while a scene plays or the NPC is in one, so the caller treats the
            // interaction as handled without a talk opening.
            if (ScenePlaying || InScene(a)) return true;

            if (Busy(a, p)) return true;

            With = a;
            _talk = def;
            _greeted = false;
            // The open and last-touched times start equal; _greeted and _nextHold reset so nothing
            // carries over from an earlier talk.
            _openedAt = _touched = Time.time;
            _nextHold = 0f;
            if (first != null) first(p);
            else
            {
                if (Minded) Mind(p);
                Show("start", p);
            }
            // The camera turns to them, if the talk is still with them.
            if (With == a) TalkCamera.Begin(a);
            // They look at one another for the whole talk
            if (With == a) StoryLook.Talk(a.GetComponent<Character>());
            // The NPC is ordered to face the player even when the talk closed straight away.
            a.Order("look " + NpcKit.Ref(p.GetZDOID()));
            // Only a plain hello is raised as a talk event
            if (first == null) StoryBus.Raise("npc_talk", a.Def.Id, 0, a.transform.position);
            return true;
        }

        // Is there anything new enough to say unprompted? Without it the NPC's
        // start node stays untouched.
        static bool Minded => _talk != null && _talk.Nodes.ContainsKey("c_any");

        // The heaviest concern from OpenAt up that they have a line for is the one they open with.
        static void Mind(Player p)
        {
            _mind = NpcVoice.Concerns(With, p);
            _top = null;
            // Until they've been rescued they have nothing of their own to raise.
            if (NpcRescueTalk.State(With) != null) return;
            // Concerns are taken in their order and the scan stops at the first below OpenAt, so
            // the opener is the first one at or above OpenAt that has a line.
            foreach (NpcVoice.Concern c in _mind)
            {
                if (c.Weight < OpenAt) break;
                if (Line(c.Theme, p) != null) { _top = c; break; }
            }
        }
        // What this NPC would say about this theme just now — none where they haven't
        // anything. Cached per talk.
        static string Line(string theme, Player p)
        {
            string s;
            if (_lines.TryGetValue(theme, out s)) return s;
            s = NpcPhrases.Compose(With, theme, p);
            // An empty composition is cached as null so the theme is not composed again during
            // this talk.
            if (string.IsNullOrEmpty(s)) s = null;
            _lines[theme] = s;
            return s;
        }
        // His own wording for this worry, else the group's, else the general one.
        static Node WorryNode(string theme)
        {
            Node n;
            // Lookup order: c_<theme>, then c_<group>, then c_any; null only when none exist.
            if (_talk.Nodes.TryGetValue("c_" + theme, out n)) return n;
            NpcVoice.Group g = NpcVoice.GroupOf(theme);
            if (g != null && _talk.Nodes.TryGetValue("c_" + g.Id, out n)) return n;
            return _talk.Nodes.TryGetValue("c_any", out n) ? n : null;
        }

        static void Show(string node, Player p)
        {
            Node n = null;
            // Out is checked before anything else so running out of patience never shows a normal
            // node.
            if (node == Out) { ShowOut(p); return; }

            // Private, in this order, and only where a dialogue is open:
            //   places    — home, dress and the like
            //   c:<theme> — raised worry; their own wording, else the group's, else c_any
            // then the NPC's node
            System.Action<Player> place;
            // Places are only used while a talk and speaker are set, and they draw their own
            // board, so the node text below is skipped.
            if (_talk != null && With != null && Places.TryGetValue(node, out place))
            {
                _youSaid = null;
                place(p);
                return;
            }
            string worry = node.StartsWith(Worry, System.StringComparison.Ordinal)
                ? node.Substring(Worry.Length) : null;
            if (_talk != null && worry != null) n = WorryNode(worry);
            // "end", a closed talk, or a node found neither as a worry nor by name all close the
            // dialogue.
            if (node == "end" || _talk == null || With == null
                || n == null && !_talk.Nodes.TryGetValue(node, out n))
            {
                Close();
                return;
            }

            bool fresh = node == "start";
            float pat = -1f, atk = -1f, asp = -1f;
            string tip = Minded ? NpcPatience.Tip(With, p, out pat, out atk, out asp) : null;
            _pat = pat;
            // Fresh talk: he may shut the door before anything is said
            string seal = fresh ? Shut(With, p, atk) : null;

            // The relation card, kept for a seal's warmth
            RavenBook.TalkRel rel = Minded ? Relation(p, tip, asp, atk) : null;
            _rel = rel;

            if (seal != null)
            {
                ShowDoor(p, seal, rel);
                return;
            }

            // He opens on his top concern, once per talk.
            bool opener = fresh && !_greeted && _top != null;
            string about;
            if (worry != null)
            {
                string worded = NpcPhrases.Compose(With, worry, p);
                // A fresh wording of the theme, else the cached line.
                about = string.IsNullOrEmpty(worded) || worded == Line(worry, p)
                    ? (Line(worry, p) ?? "…") : worded;
                _concern = about;
                Told(p, With, worry);
            }
            else if (opener)
            {
                _concern = Line(_top.Theme, p);
                Told(p, With, _top.Theme);
                // When this concern was ignored lately, a reproach is put before the opener.
                if (IgnoredLately(With, p, _top.Theme))
                    _prefix = NpcPhrases.Compose(With, "concern_ignored", p);
            }

            // After the raven: what it brought back is read first, then his own worry.
            bool said2 = _instead != null;
            // After the raven, its news moves into the prefix so his pending worry can still be
            // said as the main line; otherwise the news replaces the node text.
            if (said2 && _afterRaven && fresh && Minded && _top != null && !_topDone
                && NpcRescueTalk.State(With) == null)
            {
                _prefix = _prefix != null ? _prefix + " " + _instead : _instead;
                _instead = null;
            }
            _afterRaven = false;
            // Priority: raven news, then the opener, then an untold tale on the Tales node, then a
            // still-pending worry, then the node's own text.
            string text = _instead ?? (opener ? _concern
                : node == Tales && Minded ? Untold(n, p)
                : (fresh && Minded && _top != null && !_topDone
                    && NpcRescueTalk.State(With) == null)
                    ? StillOnMind(p) : Fill(Lang.T(n.Says), p));

            // An opener on a greeting node counts as the greeting.
            if (opener && n.Says.Contains("{greet}")) _greeted = true;
            // A row waiting for its words gets what is read now
            if (_keepWords != null)
            {
                // only a short line is kept
                _keepWords.Words = text != null && text.Length <= 160
                    ? Clean(text, 160) : "";
                SaveRows(p);
                _keepWords = null;
            }

            // The lines only, not their choices.
            var speech = new List<RavenBook.TalkSay>();
            if (_prefix != null)
                speech.AddRange(RavenBook.Says(NpcBody.Spoken(With, _prefix)));
            speech.AddRange(RavenBook.Says(NpcBody.Spoken(With, text)));
            _instead = null;
            _prefix = null;

            // The book's rows and the answers stay apart, so an answer that turns out
            // unreachable here can simply not be drawn — and the rows can be counted.
            var rows = new List<RavenBook.TalkRow>();
            var ans = new List<Answer>();
            bool stuck = NpcRescueTalk.State(With) != null;   // in a rescue: nothing else he can be asked
            if (fresh && Minded && _top != null && !_topDone && !stuck)
            {
                Node wn = WorryNode(_top.Theme);
                if (wn != null)
                    foreach (Answer a in Mixed(wn))
                        AddRow(rows, ans, a, p, 0);
            }

            // A few of his other concerns, as many as he is chatty.
            if (fresh && Minded && !stuck
                && (pat >= NpcPatience.Dry || Bond(p, "dream") > 0))
            {
                float chat = NpcPersona.Of(With).Chatty;
                // Chatty above 0.65 offers three extra concerns, below 0.35 one, else two.
                int more = chat > 0.65f ? 3 : chat < 0.35f ? 1 : 2;
                int mn = 0;
                foreach (NpcVoice.Concern c in _mind)
                {
                    if (mn >= more) break;
                    // The opener, concerns below MindAt and themes with no group are left out of
                    // the extras.
                    if (c == _top || c.Weight < MindAt) continue;
                    if (NpcVoice.GroupOf(c.Theme) == null) continue;
                    string s = Line(c.Theme, p);
                    if (s == null) continue;
                    var a = new Answer { Text = s, To = Worry + c.Theme };
                    if (RepeatOff(a, p)) continue;
                    ans.Add(a);
                    rows.Add(new RavenBook.TalkRow { Text = s, Ring = 1 });
                    mn++;
                }
            }

            RavenBook.TalkScrap thing = fresh && !stuck ? Scrap(p, rows, ans) : null;
            // While his own worry is on the board, he wants it heard first
            bool seek = fresh && !stuck && Minded && Insists(p)
                && rows.Exists(delegate (RavenBook.TalkRow r) { return r.Ring == 0; });
            foreach (Answer a in Mixed(n))
            {
                // With a request scrap shown, node answers that go to "need" or give the request
                // are skipped, since the scrap already offers them.
                if (thing != null && (a.To == "need" || a.Acts.Exists(delegate (string v) {
                    return v.StartsWith("giverequest", System.StringComparison.Ordinal);
                }))) continue;
                int rowsBefore = rows.Count;
                AddRow(rows, ans, a, p, fresh && !stuck ? 2 : 0);
                // other chat waits until he has been heard
                if (seek && rows.Count > rowsBefore && !Essential(a) && !rows[rowsBefore].Off)
                {
                    rows[rowsBefore].Off = true;
                    rows[rowsBefore].Tip = With.Form(Lang.F(
                        "Спершу вислухай: {0} хоче поговорити про своє.", With.Name));
                }
            }
            // What presses him, said right after his first line.
            List<RavenBook.TalkSay> press = null;
            if (_cutNext != null)
                press = new List<RavenBook.TalkSay> { _cutNext };
            else if (!said2)
                press = Cut(n, node, worry, opener, rows, ans, p);
            if (press == null && !said2) press = Third(node, worry, opener, p);
            _cutNext = null;
            if (press != null)
                speech.InsertRange(Mathf.Min(1, speech.Count), press);
            // What an answer said about them last, shown above the rows (never read)
            string said = fresh ? null : _youSaid;
            _youSaid = null;
            // With every answer filtered out, a lone "…" that ends the talk keeps the board from
            // being empty.
            if (ans.Count == 0) // everything reachable here was said already
            {
                ans.Add(new Answer { Text = "…", To = "end" });
                rows.Add(new RavenBook.TalkRow { Text = "…" });
            }

            // Locals are captured so the pick callback keeps this board's lists even after Show
            // runs again.
            List<Answer> keep = ans;
            List<RavenBook.TalkRow> keepRows = rows;
            RavenBook.ShowTalk(With.Name, speech, rows, (int i) => Pick(keep, keepRows, i, node),
                delegate () { Close(); }, rel, thing, fresh, said);
            // A greeting node marks the greeting as done after the board is shown, whatever line
            // was used.
            if (n.Says.Contains("{greet}")) _greeted = true;
        }

        /// <summary>How many things the NPC has it in them to say at all now.</summary>
        static int TalesKnown(NpcActor a) =>
            Mathf.RoundToInt(Mathf.Lerp(6f, 20f, NpcPersona.Of(a).Chatty));

        // A tale not yet told to this player: each told one is kept as a short hash,
        // and the list starts over after TalesAgain days.
        static string Untold(Node n, Player p)
        {
            Row r = PutRow(p, "k", With, "");
            // The told-tales list is wiped when the row belongs elsewhere or is older than
            // TalesAgain in-game days; with TalesAgain 3, that is 3 × 24 game hours after the last
            // tale.
            if (Elsewhere(r) || NowSec - r.At > TalesAgain * 24f * GameHour)
                r.Words = "";
            var told = new List<string>(r.Words.Split(new[] { ',' },
                System.StringSplitOptions.RemoveEmptyEntries));
            // Up to eight draws of the node's text, stopping once the NPC has told as many tales
            // as he knows; a draw whose hash is already listed is skipped, so a node with few
            // distinct lines can run out and fall to "tale_none".
            for (int i = 0; i < 8 && told.Count < TalesKnown(With); i++)
            {
                string tale = Fill(Lang.T(n.Says), p);
                // Only the low 24 bits of the stable hash are kept, written as six hex digits, so
                // the list in the row stays short; two different tales can share a key and one
                // would then count as told.
                string key = (StringExtensionMethods.GetStableHashCode(tale) & 0xFFFFFF).ToString("x6");
                if (told.Contains(key)) continue;
                told.Add(key);
                r.Words = string.Join(",", told.ToArray());
                r.At = NowSec;
                SaveRows(p);
                return tale;
            }
            return NpcPhrases.Compose(With, "tale_none", p)
                ?? With.Form(Lang.T("Та я тобі вже все розповів|розповіла."));
        }

        // His request, as a scrap on the board: hand it over when you carry enough,
        // else promise to bring it.
        static RavenBook.TalkScrap Scrap(Player p, List<RavenBook.TalkRow> rows, List<Answer> ans)
        {
            NpcRequests.Request req = NpcRequests.Of(With);
            if (req == null || p == null) return null;
            bool promised = NpcPromises.Has(With, p.GetPlayerID(), "request");
            int carried = NpcRequests.Carried(p, With);
            var scrap = new RavenBook.TalkScrap
            {
                Item = req.Item,
                Words = NpcRequests.Words(req.Item, req.Count),
                Pay = NpcRequests.PayWords(req),
                Left = NpcRescue.Left(req.Until - NowSec).TrimEnd('.'),
                Promised = promised
            };
            // Carrying the full count offers the handover; otherwise a promise, shown only if none
            // is already made.
            string say = carried >= req.Count
                ? Lang.T("Ось те, що ти просив|просила.") : Lang.T("Принесу.");
            if (carried >= req.Count)
            {
                var give = new Answer { Text = say, To = "thanks" };
                give.Acts.Add("giverequest");
                ans.Add(give);
                rows.Add(new RavenBook.TalkRow
                {
                    Text = With.Form(say), Ring = 3, Scrap = true,
                    Have = carried + " / " + req.Count
                });
            }
            else if (!promised)
            {
                var promise = new Answer { Text = say, To = "start" };
                promise.Acts.Add("promise request");
                ans.Add(promise);
                rows.Add(new RavenBook.TalkRow
                {
                    Text = say, Ring = 3, Scrap = true,
                    Have = carried > 0 ? carried + " / " + req.Count : null
                });
            }
            return scrap;
        }

        // An answer that moves the story: it asks for a step or quest, or raises one.
        static bool IsStory(Answer a)
        {
            foreach (Cond c in a.When)
                if (!c.Not && c.A.Length > 0 && (c.A[0] == "step" || c.A[0] == "quest"))
                    return true;
            foreach (string act in a.Acts)
                if (act.StartsWith("raise", System.StringComparison.Ordinal)
                    || act.StartsWith("quest", System.StringComparison.Ordinal))
                    return true;
            return false;
        }

        static void AddRow(List<RavenBook.TalkRow> rows, List<Answer> ans, Answer a,
            Player p, int ring)
        {
            string tip = null;
            bool off = false;

            // Where a fallback of this answer holds, the fallback is drawn instead.
            if (a.Else != null && AboveHolds(a.Else, p)) return;
            if (!Offered(a, p))
            {
                // A failed answer is drawn dim only when it is marked Dim and the only failing
                // conditions are patience, mayask or angry; anything else hides it.
                if (!a.Dim || !DimOnly(a, p)) return;
                // Short of the patience it needs: shown dim, with what it takes
                off = true;
                tip = DimTip(a, p);
            }
            else if (RepeatOff(a, p))
            {
                // Repeats on the NPC's own board are simply not drawn.
                if (ring == 2) return;
                off = true;
                tip = RepeatTip(a, p);
            }
            else if (Promises(a) && Bond(p, "word") < 0)
            {
                off = true;
                tip = With.Form(Lang.T("Не вірить твоїм обіцянкам: ти вже не дотрима{в|ла} слова."));
            }

            string text = Fill(Lang.T(OneOf(a.Text)), p);
            if (string.IsNullOrEmpty(text)) return;

            foreach (RavenBook.TalkRow r in rows)
                if (r.Text == text) return; // two nodes must not say it twice
            ans.Add(a);
            rows.Add(new RavenBook.TalkRow
            {
                Text = text, Ring = ring, Off = off, Tip = tip, Story = IsStory(a)
            });
        }

        // The air a warm-toned answer carries, if any.
        static string AirOf(Answer a)
        {
            foreach (string act in a.Acts)
                if (act.StartsWith("tone warm ", System.StringComparison.Ordinal))
                    foreach (string w in act.Split(' '))
                        if (System.Array.IndexOf(NpcNature.Airs, w) >= 0) return w;
            return null;
        }

        /// <summary>His node's answers, with those that carry an air rotated among their
        /// places by the day: the boards don't all open on the same line on two visits running.</summary>
        static List<Answer> Mixed(Node n)
        {
            List<int> aired = null;
            for (int i = 0; i < n.Answers.Count; i++)
                if (AirOf(n.Answers[i]) != null)
                {
                    if (aired == null) aired = new List<int>();
                    aired.Add(i);
                }
            // Fewer than two aired answers, or an NPC with no Zdo, leaves the node's order as
            // written, since there is nothing to rotate or no seed.
            if (aired == null || aired.Count < 2 || With == null || With.Zdo == null)
                return n.Answers;
            // The shift is a day-seeded number in [0,1) times the count of aired answers; with 3
            // aired answers and a hash of 0.7, shift is 2, so each aired slot takes the answer two
            // places on, wrapping round.
            int shift = (int)(NpcNature.H(NpcKit.Seed(With.Zdo), n.Id + Today) * aired.Count)
                % aired.Count;
            if (shift == 0) return n.Answers;
            // A copy is rotated so the node's own Answers list keeps its authored order for the
            // next visit.
            var mixed = new List<Answer>(n.Answers);
            for (int i = 0; i < aired.Count; i++)
                mixed[aired[i]] = n.Answers[aired[(i + shift) % aired.Count]];
            return mixed;
        }

        // Their own farewell and welcome from the phrase bank, else plain ones.
        internal static string Bye(NpcActor a, Player p)
        {
            string s = NpcPhrases.Compose(a, "say_bye", p);
            return string.IsNullOrEmpty(s) ? Lang.T("Бувай.") : s;
        }
        internal static string Welcome(NpcActor a, Player p)
        {
            string s = NpcPhrases.Compose(a, "say_welcome", p);
            return string.IsNullOrEmpty(s) ? Lang.T("Нема за що.") : s;
        }

        // A node can offer several wordings of one reply ('A||B').
        static string OneOf(string text)
        {
            if (text.IndexOf("||", System.StringComparison.Ordinal) < 0) return text;
            string[] opts = text.Split(new[] { "||" }, System.StringSplitOptions.RemoveEmptyEntries);
            // Empty parts between separators are dropped and the pick is uniform among the rest.
            return opts[Random.Range(0, opts.Length)].Trim();
        }

        // Shown dim when only patience, asking or anger hold it back; the other
        // conditions are tested without a speaker.
        static bool DimOnly(Answer a, Player p)
        {
            // Speaker is cleared for the test and put back in finally, so a throwing condition
            // never leaves the talk without its speaker.
            NpcActor save = Speaker;
            Speaker = null;
            try
            {
                foreach (Cond c in a.When)
                    if (!c.Test(p) && c.A.Length > 0 && c.A[0] != "patience"
                        && c.A[0] != "mayask" && c.A[0] != "angry") return false;
            }
            finally { Speaker = save; }
            return true;
        }

        // Why a dim answer is dim: he's too angry, or the patience it asks for and where it stands now.
        static string DimTip(Answer a, Player p)
        {
            if (NpcPatience.Angry(With))
                return With.Form(Lang.T("Він|Вона надто злий|зла, щоб про це говорити."));
            float bar = NpcPatience.AskFrom(With, p);
            float v;
            foreach (Cond c in a.When)
                if (c.A.Length > 1 && c.A[0] == "patience" &&
                    (c.A.Length == 2 || c.A[1] == ">=" || c.A[1] == ">")
                    && float.TryParse(c.A[c.A.Length - 1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v))
                    bar = v;
            return With.Form(Lang.F("Для цього потрібно більше терпіння разом: від {0} (зараз {1}).",
                Mathf.RoundToInt(bar), Mathf.RoundToInt(_pat)));
        }

        // When patience runs out: a last line and a goodbye.
        static void ShowOut(Player p)
        {
            string say = NpcPhrases.Compose(With, "patience_out", p) ?? With.Form(Lang.T("Годі. Мені час."));
            float pat, asp, atk;
            // The out values are passed to Relation in this order, asp before atk, unlike in Show.
            string tip = NpcPatience.Tip(With, p, out pat, out asp, out atk);
            // The walk-off is recorded before the last board is drawn; any pick or close then just
            // ends the talk.
            WalkedOff(p);
            string who = With.Name;
            var speech = NpcBody.Spoken(With, say);
            var rows = new List<RavenBook.TalkRow> { new RavenBook.TalkRow { Text = Bye(With, p) } };
            RavenBook.ShowTalk(who, speech, rows, (int i) => Close(), delegate () { Close(); },
                Relation(p, tip, atk, asp), (RavenBook.TalkScrap)null);
        }
    }
}
