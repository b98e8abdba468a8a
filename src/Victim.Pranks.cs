/*
 * Runs one raven's mock session against a nearby target. Start gathers weighted candidates around
 * the player, rolls one, and Begin fills the shared session _s with its end time and a possible
 * prank and prophecy. While _s is set, Tick calls Run, which checks the session still stands, lets
 * Watch turn the target's changes into events, drives the perch-and-peck prank, and has Jeer pick
 * and say a tagged line through Make. Stop clears _s before anything else, then brings the raven
 * back, says closing lines, may schedule later gossip and publishes the idle state. Two routed
 * RPCs carry the start and end news and the pecks to the target's own client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // The mocking: start, lines, prank, finish, and the network side.
    internal static partial class Victim
    {
        /// <summary>
        /// Returns false and changes nothing when the player is dead or in bed, when Senses reports
        /// a fight or sleep, or when neither raven passes Free. When both ravens are free, Munin
        /// (munin true) jeers 60% of the time; otherwise the one that is free jeers. _picking keeps
        /// that choice so Reason can read the standing of the chosen raven.
        /// </summary>
        static bool Start(Player p, bool own, string who)
        {
            if (p.IsDead() || p.InBed()) return false;
            if (Senses.Ready && (Senses.Fight || Senses.Sleeping)) return false;
            bool other = Free(p, false), myraven = Free(p, true);
            if (!other && !myraven) return false;
            bool munin = other && myraven ? UnityEngine.Random.value < 0.6f : myraven;
            _picking = munin;
            List<Cand> cand = new List<Cand>();
            // A self-mock has a single candidate, the player, so the roll below always picks it.
            if (own) cand.Add(new Cand { K = Kind.Own, C = p, Name = p.GetPlayerName(), Female = Grammar.Female(p), W = 1f });
            else Candidates(p, munin, other && myraven, who, cand);
            if (cand.Count == 0) return false;
            float total = 0f;
            foreach (Cand x in cand) total += x.W;
            // Weighted roll, for example a neutral player (4) and a tamed beast (1.5): total 5.5,
            // value 0.7 gives 3.85, and subtracting 4 goes below zero, so the player is picked.
            float roll = UnityEngine.Random.value * total;
            // The last candidate is the fallback in case float rounding leaves the roll just above
            // zero after the whole list.
            Cand pick = cand[cand.Count - 1];
            foreach (Cand x in cand) { roll -= x.W; if (roll <= 0f) { pick = x; break; } }
            // A raven candidate carries the name of the raven being mocked, so the jeerer becomes
            // the raven not named there.
            if (pick.K == Kind.Raven) munin = pick.Name != Plugin.RavenName(true);
            Begin(p, munin, pick);
            return true;
        }

        // players, tamed beasts, traders, the other raven
        static void Candidates(Player p, bool munin, bool both, string who, List<Cand> c)
        {
            // Filters players by alive, unflagged by Shadow, within Range, not refusing and, when
            // a name is given, by a case-insensitive name match. Beasts, traders and the other
            // raven join only with no name or with the matching keyword.
            Vector3 at = p.transform.position;
            string want = who != null ? who.ToLowerInvariant() : null;
            // A null who means any kind of target may be picked.
            bool any = want == null;
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == p || o.IsDead()) continue;
                if (Shadow.Flagged(o)) continue;
                if (Vector3.Distance(at, o.transform.position) > Range) continue;
                if (NetFlag.Get(o, NoMockKey)) continue;
                if (!any && o.GetPlayerName().ToLowerInvariant() != want) continue;
                // Base weight 4 scaled by GrudgeWeight, so a hated player weighs 20 and an adored
                // one 0.8.
                c.Add(new Cand { K = Kind.Player, C = o, Name = o.GetPlayerName(), Female = Grammar.Female(o),
                    W = 4f * GrudgeWeight(p, munin, o) });
            }
            if (any || want == "beast")
            {
                foreach (Character ch in Character.GetAllCharacters())
                {
                    // Only tamed, living non-player characters in range count as beasts.
                    if (ch == null || ch.IsPlayer()) continue;
                    if (!ch.IsTamed() || ch.IsDead()) continue;
                    if (Vector3.Distance(at, ch.transform.position) > Range) continue;
                    c.Add(new Cand { K = Kind.Beast, C = ch, Name = SitOn.NameOf(ch), Female = BeastFemale(ch),
                        W = 1.5f });
                }
            }
            if (any || want == "trader")
            {
                foreach (Trader t in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
                {
                    if (t == null || Vector3.Distance(at, t.transform.position) > Range) continue;
                    // A trader has no Character, so it is tracked only through its transform in
                    // At.
                    string raw = t.m_name ?? "";
                    c.Add(new Cand { K = Kind.Trader, At = t.transform, Name = Lang.Game(raw),
                        Female = raw.Contains("hildir") || raw.Contains("bogwitch"), W = 2f });
                }
            }
            if (any || want == "raven")
            {
                // The other raven is a candidate only when both ravens are free, which lets it
                // speak back in Bicker.
                if (both) c.Add(new Cand { K = Kind.Raven, Name = Plugin.RavenName(!munin), Female = false, W = 1f });
            }
        }

        /// <summary>
        /// Grammatical gender of a tamed beast, read from its lowercased prefab name.
        /// </summary>
        static bool BeastFemale(Character b)
        {
            string n = Utils.GetPrefabName(b.gameObject).ToLowerInvariant();
            return n.Contains("hen") || n.Contains("chicken");
        }

        /// <summary>
        /// Builds the session and announces it. Until is MinMinutes to MaxMinutes minutes away,
        /// with the upper bound raised to MinMinutes if set lower, so the defaults give 180 to 600
        /// s. The first line comes 1.5 s after the start.
        /// </summary>
        static void Begin(Player p, bool munin, Cand v)
        {
            float now = Time.time;
            _s = new Session { Kind = v.K, Munin = munin, Char = v.C, At = v.At,
                Name = v.Name, Female = v.Female };
            _s.Until = now + UnityEngine.Random.Range(MinMinutes, Mathf.Max(MinMinutes, MaxMinutes)) * 60f;
            _s.NextLine = now + 1.5f;
            // For a target with a Character, its current health, height and position become the
            // baselines that Watch compares against.
            if (v.C != null)
            {
                _s.Hp = v.C.GetHealthPercentage();
                _s.Y0 = _s.Y1 = v.C.transform.position.y;
                _s.StillAt = v.C.transform.position;
                _s.StillSince = now;
            }
            _s.Reason = Reason(p, v);
            // whether this session gets a prank is decided here
            if (v.K == Kind.Player || v.K == Kind.Beast || v.K == Kind.Own)
            {
                // The prank time lands between 30% and 70% of the remaining session, for example
                // 190 to 310 s when now is 100 and Until is 400.
                if (UnityEngine.Random.value < PrankChance) _s.PrankAt = now + (_s.Until - now) * UnityEngine.Random.Range(0.3f, 0.7f);
            }
            if (v.K == Kind.Player || v.K == Kind.Own || v.K == Kind.Beast)
            {
                // Only the non-Munin raven (munin false) foretells, so it must be free. ProphecyAt
                // falls between 40 s and 40% of the remaining time, at least 45 s, so 40 to 120 s
                // for a 300 s session.
                if (Free(p, false) && UnityEngine.Random.value < ProphecyChance)
                {
                    _s.ProphecyAt = now + UnityEngine.Random.Range(40f,
                        Mathf.Max(45f, (_s.Until - now) * 0.4f));
                    // A beast is never foretold a fall and the player's own session is never
                    // foretold death; player targets may get any of the three.
                    string[] pool = v.K == Kind.Beast
                        ? new[] { "hurt", "death" }
                        : v.K == Kind.Own
                            ? new[] { "hurt", "fall" }
                            : new[] { "hurt", "fall", "death" };
                    _s.Prophecy = pool[UnityEngine.Random.Range(0, pool.Length)];
                }
            }
            string name = Plugin.RavenName(munin);
            RavenMsg.Center(p, v.K == Kind.Own
                ? Lang.F("{0} обрав жертвою… тебе", name)
                : Lang.F("{0} обрав собі жертву: {1}", name, v.Name), 1);
            // the marked player hears about it
            if (v.K == Kind.Player) Tell(v.C as Player, p, munin, true);
            Log("Raven victim: " + name + " mocks " + v.K + " «" + v.Name + "» (" + _s.Reason + ") for "
                + Mathf.RoundToInt(_s.Until - now) + " s" + (_s.PrankAt > 0f ? ", prank" : "")
                + (_s.Prophecy != null && _s.ProphecyAt > 0f ? ", prophecy " + _s.Prophecy : ""));
        }

        // how much the raven wants this player as a victim, by its standing with them
        static float GrudgeWeight(Player p, bool munin, Player o)
        {
            // The multiplier applied to the base weight of 4 in Candidates; other states keep 1.
            switch (People.StateTo(p, munin, o))
            {
                case People.State.Hate: return 5f;
                case People.State.Dislike: return 2.5f;
                case People.State.Respect: return 0.4f;
                case People.State.Adore: return 0.2f;
                default: return 1f;
            }
        }

        // a grudge starts a mock on that player at once, unless one is running or they refuse
        internal static bool Grudge(Player p, Player o)
        {
            // Returns false when a session is already running or the target refuses. Passing the
            // name as a filter means only a player with that name can be picked, unless the name
            // equals one of the keywords beast, trader or raven.
            if (_s != null || p == null || o == null) return false;
            if (NetFlag.Get(o, NoMockKey)) return false;
            return Start(p, false, o.GetPlayerName());
        }

        // "any" | "grudge" | "hit" | "weak" | "noraven" | "envy" | "random"
        static string Reason(Player p, Cand v)
        {
            // Any target that is not another player gets the reason "any". The checks below run in
            // order, and the first match wins.
            if (v.K != Kind.Player) return "any";
            Player o = (Player)v.C;
            if (People.StateTo(p, _picking, o) == People.State.Hate) return "grudge";
            if (AboutTalk.StruckLately(o)) return "hit";
            if (o.GetHealthPercentage() < 0.4f) return "weak";
            bool envy = Shoulder.ModelOf(o, false) != null || Shoulder.ModelOf(o, true) != null;
            // A target without any raven model on either shoulder gets "random" 60% of the time
            // and "noraven" otherwise.
            if (!envy) return UnityEngine.Random.value < 0.6f ? "random" : "noraven";
            string title;
            Nicks.Kind other;
            // "envy" needs one of the target's ravens to carry a nickname of the Legend kind; a
            // raven without one falls back to "random".
            foreach (bool m in new[] { false, true })
                if (Nicks.Of(o, m, out title, out title, out other) && other == Nicks.Kind.Legend) return "envy";
            return "random";
        }

        /// <summary>
        /// A single tick of a running session. The checks at the top end it: death or a missing or
        /// inactive seat stops it silently; time up or a lost beast stops it with closing lines;
        /// losing the mocked raven stops it silently. While perched, the session outlives Until
        /// until Prank sends the raven back.
        /// </summary>
        static void Run(Player p)
        {
            Session s = _s;
            float now = Time.time;
            if (p.IsDead()) { Stop(p, false); return; }
            ItemDrop.ItemData seat = RavenSeat.On(p, s.Munin);
            if (seat == null || !Trust.Active(seat)) { Stop(p, false); return; }
            if (now >= s.Until && s.Spot == null) { Stop(p, true); return; }
            if (s.Kind == Kind.Beast && s.Char == null) { Stop(p, true); return; }
            if (s.Kind == Kind.Raven && RavenSeat.On(p, !s.Munin) == null) { Stop(p, false); return; }
            Watch(p, s);
            // Run keeps working on its local copy s, so this check ends the tick if the session
            // has been cleared in the meantime.
            if (_s == null) return;
            Prank(p, s);
            if (s.Spot != null) return;   // perched on the victim: the prank runs the show
            // the prophecy, once, when its time comes
            if (s.ProphecyAt > 0f && now >= s.ProphecyAt && Free(p, false) && Near(p, s)
                && !Hushed(p))
            {
                // Setting ProphecyAt to -1 marks the prophecy as spoken; Event and Stop check this
                // before judging whether it came true.
                s.ProphecyAt = -1f;
                Foretell(p, s);
                return;
            }
            // Line pacing: 6 s retries while hushed or in a fight, 10 s while the raven is not
            // free, and otherwise EveryMin to EveryMax, by default 55 to 85 s.
            if (now < s.NextLine) return;
            // hold the tongue while hushed, or in a fight unless mocking its own player
            if (Hushed(p) || (Senses.Ready && Senses.Fight && s.Kind != Kind.Own))
            { s.NextLine = now + 6f; return; }
            if (!Free(p, s.Munin)) { s.NextLine = now + 10f; return; }
            s.NextLine = now + UnityEngine.Random.Range(EveryMin, EveryMax);

            Jeer(p, s);
        }

        // hushed, or a human voice is already speaking
        static bool Hushed(Player p) { return RavenSkills.Hushed(p) || RavenSpeech.Has(p.gameObject); }

        /// <summary>
        /// Own and raven targets are always near. Otherwise the distance is stored in s.Dist, which
        /// Prank and Watch use later.
        /// </summary>
        static bool Near(Player p, Session s)
        {
            if (s.Kind == Kind.Own || s.Kind == Kind.Raven) return true;
            // a target not currently loaded counts as far away
            Vector3 at = s.Char != null ? s.Char.transform.position
                : s.At != null ? s.At.position : p.transform.position + Vector3.up * 999f;
            s.Dist = Vector3.Distance(p.transform.position, at);
            return s.Dist <= Range;
        }

        // one exchange: news of the target, a tease, or — when the target's gone — gossip, then the end
        static void Jeer(Player p, Session s)
        {
            // Out of range, a player or beast target gets at most two gossip lines, and the
            // session ends after 150 s away. Other kinds say nothing and end after 60 s away.
            float now = Time.time;
            bool near = Near(p, s);
            string fam = Fam(s.Kind);
            if (!near)
            {
                // OutSince holds the moment the target left range; it goes back to -1 once the
                // target is close again.
                if (s.OutSince < 0f) s.OutSince = now;
                // an NPC or a raven has no news to follow — the hour closes there
                if (s.Kind != Kind.Player && s.Kind != Kind.Beast) { if (now - s.OutSince > 60f) Stop(p, true); return; }
                if (s.Gossips >= 2 || now - s.OutSince > 150f) { Stop(p, true); return; }
                // Gossip prefers a tag for the most recent event seen, with the generic gossip tag
                // as the spare. Only lines actually found count toward the limit of two.
                string seen0 = s.Seen.Count > 0 ? s.Seen[s.Seen.Count - 1] : null;
                string ev = Make(p, s.Munin, s, seen0 != null ? "victim_gossip_" + seen0 : null, "victim_gossip");
                if (ev == null) return;
                s.Gossips++;
                Say(p, s, ev, false);
                return;
            }
            s.OutSince = -1f;
            // The first line opens with the reason, for example "victim_start_grudge" for a player
            // or "victim_beast_start". Later lines use the current event if it is under 12 s old,
            // for example "victim_ev_fall", and tease otherwise.
            string tag = s.Lines == 0
                ? (s.Kind == Kind.Player ? "victim_start_" + s.Reason : fam + "_start")
                : (s.Ev != null && now - s.EvAt < 12f ? fam + "_ev_" + s.Ev : fam + "_tease");
            string line = Make(p, s.Munin, s, tag,
                s.Lines == 0 ? (s.Kind == Kind.Player ? "victim_start_random" : fam + "_tease") : fam + "_tease");
            if (line == null) return;
            // The event is cleared once its tag was chosen, even if Make fell back to the spare.
            if (s.Ev != null && tag.Contains("_ev_")) s.Ev = null;   // the news goes once
            s.Lines++;
            s.LastLine = now;

            // Quarrel and Bicker speak the line themselves as part of an exchange; Say runs only
            // when neither takes it.
            if (s.Kind == Kind.Player && Quarrel(p, s, line)) return;
            if (s.Kind == Kind.Raven && UnityEngine.Random.value < RavenAnswer && Bicker(p, s, line)) return;
            Say(p, s, line, true);
        }

        /// <summary>
        /// The tag prefix for each target kind; every tag Jeer, HeadLine and Stop build starts with
        /// it.
        /// </summary>
        static string Fam(Kind k)
        {
            switch (k)
            {
                case Kind.Own: return "victim_own";
                case Kind.Beast: return "victim_beast";
                case Kind.Trader: return "victim_trader";
                case Kind.Raven: return "victim_raven";
                default: return "victim";
            }
        }

        // the tag first, then the spare
        static string Make(Player p, bool munin, Session s, string tag, string spare)
        {
            // Without the plugin instance there is no phrase directory, so no line can be made.
            if (Plugin.Instance == null) return null;
            string dir = Plugin.Instance.PhraseDir;
            ItemDrop.ItemData it = RavenSeat.On(p, munin);
            // Trust level is at least 1, and 1 when the raven is not seated.
            int lv = it != null ? Mathf.Max(1, Trust.Level(it)) : 1;
            // the player, the victim and the other raven for the line's placeholders
            Dictionary<string, string> extra = new Dictionary<string, string>();
            extra["name"] = p.GetPlayerName();
            extra["friend"] = s.Name;
            extra["raven"] = Plugin.RavenName(!munin);
            // Tries the specific tag first, then the spare. It returns null only when both give
            // nothing, and callers then skip that line.
            foreach (string t in new[] { tag, spare })
            {
                if (t == null) continue;
                string one = Composer.ComposeCross(dir, munin, t, lv, Grammar.Female(p), s.Female, extra,
                    Voice.Code(it), true);
                if (!string.IsNullOrEmpty(one)) return one;
            }
            return null;
        }

        static void Say(Player p, Session s, string line, bool act)
        {
            Say(p, s, s.Munin, line, act);
        }

        // said by a given raven
        static void Say(Player p, Session s, bool munin, string line, bool act)
        {
            // Three zero-width spaces are prepended to the line before it is shown.
            string text = "\u200B\u200B\u200B" + line;
            // perched on the victim, the line comes from there
            if (s.Spot != null && munin == s.Munin) s.Spot.SayHere(0, Grammar.Fix(text, p));
            else RavenSkills.SayFromShoulder(p, munin, text);
            // Reports the speech to Director with the line's reading time.
            Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(line));
            Laugh(p, munin);
            if (act && s.Spot == null)
            {
                ShoulderLife f = Shoulder.LocalLife(munin);
                // The shoulder animation plays only for shoulder lines with act set: the first act
                // 75% of the time, the second otherwise.
                if (f != null) f.Act(UnityEngine.Random.value < 0.75f ? "Дражнить" : "Штурхає", 0f);
            }
        }

        // a caw or three after a line
        static void Laugh(Player p, bool munin)
        {
            if (Plugin.Instance == null) return;
            Plugin.Instance.StartCoroutine(LaughRun(p, munin));
        }

        static IEnumerator LaughRun(Player p, bool munin)
        {
            // Munin caws lower (0.95) than the other raven (1.35). Each later caw is higher and
            // quieter, ×1.12 and then ×1.2, and a third comes 40% of the time.
            float pitch = munin ? 0.95f : 1.35f;
            ScreamFx.CawAll(p, munin, pitch, 0.45f);
            yield return new WaitForSeconds(0.28f);
            // The player may be gone after the wait, so each caw after a yield checks again.
            if (p != null) ScreamFx.CawAll(p, munin, pitch * 1.12f, 0.4f);
            if (UnityEngine.Random.value < 0.4f)
            {
                yield return new WaitForSeconds(0.26f);
                if (p != null) ScreamFx.CawAll(p, munin, pitch * 1.2f, 0.35f);
            }
        }

        // a player victim's own raven may answer back, and ours may retort
        static bool Quarrel(Player p, Session s, string line)
        {
            // Runs with QuarrelChance, and only if one of the target's ravens can talk. With both
            // able, Munin answers 55% of the time. Returns false when no opening line is found, so
            // Jeer says the line plainly.
            Player pl = s.Char as Player;
            if (pl == null || UnityEngine.Random.value >= QuarrelChance) return false;
            List<int> arrived = new List<int>();
            foreach (bool m in new[] { false, true }) if (CrossTalk.CanTalk(pl, m)) arrived.Add(m ? 1 : 0);
            if (arrived.Count == 0) return false;
            bool her = arrived.Count == 1 ? arrived[0] == 1 : UnityEngine.Random.value < 0.55f;
            ItemDrop.ItemData it = RavenSeat.On(p, s.Munin);
            // Speaker 0 is our jeering raven, and speaker 1 is the target's raven; the CrossTalk
            // lines below refer to these indices.
            CrossTalk.Who a = new CrossTalk.Who { P = p, Munin = s.Munin,
                Level = it != null ? Mathf.Max(1, Trust.Level(it)) : 1 };
            CrossTalk.Who b = new CrossTalk.Who { P = pl, Munin = her, Level = Mathf.Max(1, Shoulder.LevelOn(pl, her)) };
            string dir = Plugin.Instance.PhraseDir;
            // Placeholders from the answering raven's side: "name" is the target and "friend" is
            // our player. The retort dictionary below swaps them.
            Dictionary<string, string> x = new Dictionary<string, string>();
            x["name"] = pl.GetPlayerName();
            x["friend"] = p.GetPlayerName();
            x["raven"] = Nicks.Name(p, s.Munin);
            x["addr"] = Nicks.Call(p, s.Munin);
            x["me"] = Nicks.Name(pl, her);
            string opening = Composer.ComposeCross(dir, her, "victim_back", b.Level, Grammar.Female(pl),
                Grammar.Female(p), x, Voice.CodeOn(pl, her), false);
            if (string.IsNullOrEmpty(opening)) return false;
            List<CrossTalk.Line> lines = new List<CrossTalk.Line>();
            lines.Add(new CrossTalk.Line { Who = 0, To = 1, Text = "\u200B\u200B\u200B" + line });
            lines.Add(new CrossTalk.Line { Who = 1, To = 0, Text = opening });
            // Our raven retorts 60% of the time, if a retort line is found.
            if (UnityEngine.Random.value < 0.6f)
            {
                Dictionary<string, string> y = new Dictionary<string, string>();
                y["name"] = p.GetPlayerName();
                y["friend"] = pl.GetPlayerName();
                y["raven"] = Nicks.Name(pl, her);
                y["addr"] = Nicks.Call(pl, her);
                y["me"] = Nicks.Name(p, s.Munin);
                string retort = Composer.ComposeCross(dir, s.Munin, "victim_retort", a.Level, Grammar.Female(p),
                    Grammar.Female(pl), y, Voice.Code(it), false);
                if (!string.IsNullOrEmpty(retort))
                    lines.Add(new CrossTalk.Line { Who = 0, To = 1, Text = "\u200B\u200B\u200B" + retort });
            }
            CrossTalk.Script("victim", new List<CrossTalk.Who> { a, b }, lines);
            Laugh(p, s.Munin);
            return true;
        }

        // — a raven mocking a raven: the other one answers in its own voice
        static bool Bicker(Player p, Session s, string line)
        {
            // The mocked raven answers only if it is seated and active; Free is not required here.
            bool other = !s.Munin;
            ItemDrop.ItemData it = RavenSeat.On(p, other);
            if (it == null || !Trust.Active(it)) return false;
            // A throwaway session names the jeering raven as the target, so the answer's
            // placeholders and gender point at it.
            string answer = Make(p, other, new Session { Kind = Kind.Raven,
                Name = Plugin.RavenName(s.Munin), Female = false }, "victim_raven_back", null);
            if (answer == null) return false;
            List<TalkBubble.Line> two = new List<TalkBubble.Line>();
            two.Add(new TalkBubble.Line { Munin = s.Munin, Text = line });
            two.Add(new TalkBubble.Line { Munin = other, Text = answer });
            TalkBubble.Play(p, two, true);
            // others hear the exchange too
            RavenTalk.Send(p, two);
            // Director is held for the summed pace of both bubbles plus 2 s.
            float span = 0f;
            foreach (TalkBubble.Line l in two) span += TalkBubble.Pace(l.Text);
            Director.Spoke(Director.Voice.Event, span + 2f);
            Laugh(p, s.Munin);
            ShoulderLife f = Shoulder.LocalLife(s.Munin);
            if (f != null) f.Act("Дражнить", 0f);
            return true;
        }

        // — what the shoulder knows of its victim
        static void Watch(Player p, Session s)
        {
            // Raven and trader targets have no state to follow. For players and beasts, this
            // compares the character with the last call and raises events through Event, which
            // throttles repeats.
            if (s.Kind == Kind.Raven || s.Kind == Kind.Trader) return;
            float now = Time.time;
            Character c = s.Char;
            // a player whose character is gone: likely dead if it was low; look for them again by name
            if (s.Kind == Kind.Player && c == null)
            {
                // A player who vanished while present, under 40% health and within Range + 15 m is
                // taken as dead. The search below then finds them again by name and resets the
                // baselines.
                if (s.Present && s.Hp < 0.4f && s.Dist < Range + 15f) Event(p, s, "death");
                s.Present = false;
                foreach (Player o in Player.GetAllPlayers())
                {
                    if (o == null || o == p || o.GetPlayerName() != s.Name) continue;
                    s.Char = o;
                    break;
                }
                if (s.Char != null)
                {
                    s.Present = true;
                    s.Hp = s.Char.GetHealthPercentage();
                    s.Y0 = s.Y1 = s.Char.transform.position.y;
                    s.StillAt = s.Char.transform.position;
                    s.StillSince = now;
                }
                return;
            }
            // A beast that is gone is handled by Run, which ends the session.
            if (c == null) return;
            Vector3 at = c.transform.position;
            s.Dist = Vector3.Distance(p.transform.position, at);
            if (c.IsDead())
            {
                // Present makes death count once, until the character is found again.
                if (s.Present) Event(p, s, "death");
                s.Present = false;
                return;
            }
            float hp = c.GetHealthPercentage();
            // A drop of at least 0.12 since the last call is a hurt, for example 0.80 to 0.65.
            if (s.Hp - hp >= 0.12f) Event(p, s, "hurt");
            // Speed treats calls as 0.5 s apart and is 0 on the first sample. A flee needs health
            // under 0.35, speed over 5 and an enemy within 20 m.
            float speed = s.Prev == Vector3.zero ? 0f : Vector3.Distance(s.Prev, at) / 0.5f;
            s.Prev = at;
            bool fight = BaseAI.HaveEnemyInRange(c, at, 20f);
            if (hp < 0.35f && speed > 5f) { if (fight) Event(p, s, "flee"); }
            s.Hp = hp;

            float y = at.y;
            // Y0 holds the height from two calls back, because of the shift below, so a fall is a
            // drop of more than 5 m across two samples.
            if (s.Y0 - y > 5f && y < 3000f) Event(p, s, "fall");
            s.Y0 = s.Y1; s.Y1 = y;
            // enemies close by: a fight
            if (fight && BaseAI.HaveEnemyInRange(c, at, 8f)) Event(p, s, "fight");
            // standing still for more than 40 s: idle
            if ((at - s.StillAt).sqrMagnitude > 1.5f) { s.StillAt = at; s.StillSince = now; }
            if (now - s.StillSince > 40f) { Event(p, s, "idle"); s.StillSince = now; }

            Player hr = c as Player;
            if (hr == null) return;
            if (hr.InBed()) Event(p, s, "sleep");
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Swimming means 1.1 to 30 m below the water level, which defaults to 30 without
            // ZoneSystem. For the local player it also needs IsSwimming.
            if (y < water - 1.1f && y > water - 30f) { if (hr != p || hr.IsSwimming()) Event(p, s, "swim"); }
            // emotes and the hammer in hand, from the character's synced fields
            ZNetView zn = hr.GetComponent<ZNetView>();
            ZDO z = zn != null && zn.IsValid() ? zn.GetZDO() : null;
            if (z == null) return;
            int em = z.GetInt(ZDOVars.s_emoteID, 0);
            // Emote starts at -1, so the first reading only stores the id. Later, a changed id
            // with a non-empty emote string is an emote event.
            if (s.Emote >= 0 && em != s.Emote && z.GetString(ZDOVars.s_emote, "").Length > 0) Event(p, s, "emote");
            s.Emote = em;
            // Fires on every call while the hammer is held; Event's 40 s throttle limits it.
            if (z.GetInt(ZDOVars.s_rightItem, 0) == HammerHash) Event(p, s, "build");
        }

        /// <summary>
        /// Death may repeat after 5 s, other events after 40 s. A new event replaces the current
        /// one when there is none, when the current one is over 12 s old, or when the new one
        /// weighs at least as much. Seen keeps each event once, with the latest at the end.
        /// </summary>
        static void Event(Player p, Session s, string ev)
        {
            float now = Time.time;
            float was;
            if (s.EvLast.TryGetValue(ev, out was) && now - was < (ev == "death" ? 5f : 40f)) return;
            s.EvLast[ev] = now;
            int old = s.Ev == null ? -1 : Weight(s.Ev);
            if (s.Ev == null || now - s.EvAt > 12f || Weight(ev) >= old) { s.Ev = ev; s.EvAt = now; }
            s.Seen.Remove(ev);
            s.Seen.Add(ev);
            // Weighty events move the next line earlier, but no earlier than 2.5 s from now or 14
            // s after the last line. For example, LastLine 100, now 105 and NextLine 170 give 114.
            if (Weight(ev) >= 2) s.NextLine = Mathf.Min(s.NextLine, Mathf.Max(now + 2.5f, s.LastLine + 14f));
            // Checked only after the prophecy was spoken and before it came true. A foretold hurt
            // is also fulfilled by a fall or a death.
            if (s.Prophecy != null && s.ProphecyAt < 0f && !s.ProphecyTrue)
            {
                if (ev == s.Prophecy || (s.Prophecy == "hurt" && (ev == "fall" || ev == "death")))
                {
                    s.ProphecyTrue = true;
                    if (Free(p, false))
                    {
                        string f = Make(p, false, s, "victim_prophecy_true", null);
                        if (f != null) { Say(p, s, false, f, false); Trust.Deed(false, ProphecyTrust, Lang.T("пророцтво")); }
                    }
                }
            }
        }

        /// <summary>
        /// Event weights: death 3, fall, hurt and flee 2, all others 1.
        /// </summary>
        static int Weight(string ev)
        {
            if (ev == "death") return 3;
            if (ev == "fall" || ev == "hurt" || ev == "flee") return 2;
            return 1;
        }

        /// <summary>
        /// Said by the non-Munin raven. If no line is found, the prophecy is dropped so that
        /// neither Event nor Stop will refer to it. A spoken one holds off the next jeer for at
        /// least 25 s.
        /// </summary>
        static void Foretell(Player p, Session s)
        {
            string tag = s.Prophecy == "death" ? "victim_prophecy_death"
                : s.Prophecy == "fall" ? "victim_prophecy_fall" : "victim_prophecy_hurt";
            string line = Make(p, false, s, tag, null);
            if (line == null) { s.Prophecy = null; return; }
            Say(p, s, false, line, false);
            s.NextLine = Mathf.Max(s.NextLine, Time.time + 25f);
        }

        // the prank: the raven perches on the victim (spot 3 on a beast, 0 otherwise), pecks and
        // jeers from there for a while, then flies back to the shoulder
        static void Prank(Player p, Session s)
        {
            // While perched, the raven flies back when the item or spot is lost, when it has not
            // reached the spot within 6 s, when time runs out, when the player dies or when a
            // fight starts. Pecks and perch lines begin only once it sits settled on the spot.
            float now = Time.time;
            ItemDrop.ItemData it = RavenSeat.On(p, s.Munin);
            if (s.Spot != null)
            {
                bool here = it == null || !s.Spot.Valid
                    || (!Perches.OnSpot(it) && now - s.PrankFrom > 6f);
                if (here || now >= s.PrankUntil || p.IsDead() || (Senses.Ready && Senses.Fight))
                { Back(p, s); return; }
                if (!Perches.OnSpot(it) || !s.Spot.Settled(0)) return;
                // On landing, PrankUntil moves from the ReachSeconds flight limit to HeadSeconds
                // of sitting, 60 s by default.
                if (!s.OnHead) { s.OnHead = true; s.PrankUntil = now + HeadSeconds; s.NextHeadLine = now + 0.8f; }
                Character target = s.Kind == Kind.Own ? (Character)p : s.Char;
                if (target != null)
                {
                    Vector3 at = target.transform.position;
                    // A target shift of more than 2.5 m between calls counts as moving, which
                    // HeadLine uses to pick a moving tag.
                    if (s.HeadPrev != Vector3.zero && (at - s.HeadPrev).magnitude > 2.5f) s.MovedAt = now;
                    s.HeadPrev = at;
                }
                if (now >= s.NextPeck)
                {
                    // Pecks come every PeckEvery plus 0 to 1.5 s, so 2.2 to 3.7 s by default.
                    s.NextPeck = now + PeckEvery + UnityEngine.Random.Range(0f, 1.5f);
                    ZDO z = s.Spot.Zdo;
                    // Only the owner of the spot's ZDO raises its peck counter.
                    if (z != null && s.Spot.Owner) z.Set("RavenWatch_peck", z.GetInt("RavenWatch_peck", 0) + 1);
                    // The player's own pecks land locally, a player target's go through the RPC to
                    // their client, and a beast only gets the counter.
                    if (s.Kind == Kind.Own) Pecked(p, PeckDamage);
                    else if (s.Kind == Kind.Player) SendPeck(s.Char as Player);
                }
                if (now >= s.NextHeadLine) HeadLine(p, s, now);
                return;
            }
            // Not perched yet: waits for PrankAt, retrying each call while conditions fail, and
            // gives up 90 s after it. Once the attempt is made, PrankAt becomes -1 and there is
            // only one try per session.
            if (s.PrankAt < 0f || now < s.PrankAt) return;
            if (it == null || !Free(p, s.Munin) || !Shoulder.Settled(p, s.Munin, 2f) || s.Char == null || s.Char.IsDead()
                || s.Dist > 20f || (Senses.Ready && (Senses.Fight || Senses.Underground || Senses.Swimming)))
            { if (now > s.PrankAt + 90f) s.PrankAt = -1f; return; }
            s.PrankAt = -1f;
            PerchView sp;
            // The spot index is 3 on a beast and 0 on any other target.
            int head = s.Kind == Kind.Beast ? 3 : 0;
            // SitOn.Go returns a reason string on failure; the attempt is then logged and dropped.
            string no = SitOn.Go(p, s.Munin, s.Char, false, head, out sp);
            if (no != null || sp == null) { Log("Raven victim: no prank (" + (no ?? "no spot") + ")"); return; }
            s.Spot = sp; s.PrankFrom = now;
            // ReachSeconds bounds the flight to the target. NextPeck set to now allows the first
            // peck as soon as the raven lands.
            s.PrankUntil = now + ReachSeconds; s.NextPeck = now; s.OnHead = false; s.HeadLines = 0;
            Laugh(p, s.Munin);
        }

        // a line from the perch, unless someone nearby is talking
        static void HeadLine(Player p, Session s, float now)
        {
            Vector3 at = s.Spot != null ? s.Spot.transform.position : p.transform.position;
            bool talk;
            // Retries every 1.2 s while quieted, while a raven voice is busy, or while chat
            // bubbles show within QuietRange.
            if (Cozy.Quieted || RavenVoice.Busy(p, out talk) || TalkNear(at, QuietRange))
            { s.NextHeadLine = now + 1.2f; return; }
            bool moved = now - s.MovedAt < 2.5f;
            string fam = Fam(s.Kind);
            // The moving tag is used only after the first perch line, with the prank tag as the
            // spare. If nothing is found, the next try comes in 5 s.
            string line = Make(p, s.Munin, s,
                moved && s.HeadLines > 0 ? fam + "_head_move" : fam + "_head", fam + "_prank");
            if (line == null) { s.NextHeadLine = now + 5f; return; }
            s.HeadLines++;
            Say(p, s, line, false);
            // A laugh follows the 1st, 3rd, 5th line and so on.
            if (s.HeadLines % 2 == 1) Laugh(p, s.Munin);
            // The next line follows after 85% of the reading time plus 0.4 to 1.4 s.
            s.NextHeadLine = now + RavenSpeech.ReadSeconds(line) * 0.85f + UnityEngine.Random.Range(0.4f, 1.4f);
        }

        // chat bubbles near the spot, read from the chat's private lists
        static bool TalkNear(Vector3 at, float r)
        {
            if (Chat.instance == null) return false;
            // The private Chat fields are looked up once; a null result simply makes Near return
            // false.
            if (!_textsLooked)
            {
                _textsLooked = true;
                _worldTexts = AccessTools.Field(typeof(Chat), "m_worldTexts");
                _npcTexts = AccessTools.Field(typeof(Chat), "m_npcTexts");
            }
            try
            {
                // World texts carry a position, NPC texts a GameObject. Any reflection error is
                // swallowed and counts as no talk.
                if (Near(_worldTexts, "m_position", at, r)) return true;
                if (Near(_npcTexts, "m_go", at, r)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Caches field lookups by type name and field name. Whatever AccessTools returns is
        /// cached, null included, so a missing field is looked up only once.
        /// </summary>
        static System.Reflection.FieldInfo FieldOf(Type t, string field)
        {
            string key = t.FullName + "." + field;
            System.Reflection.FieldInfo f;
            if (!Fields.TryGetValue(key, out f)) { f = AccessTools.Field(t, field); Fields[key] = f; }
            return f;
        }

        static bool Near(System.Reflection.FieldInfo list, string field, Vector3 at, float r)
        {
            // Entries whose field is neither a Vector3 nor a GameObject are skipped. Distance is
            // compared squared against r.
            System.Collections.IList l = list != null ? list.GetValue(Chat.instance) as System.Collections.IList : null;
            if (l == null) return false;
            foreach (object o in l)
            {
                if (o == null) continue;
                System.Reflection.FieldInfo f = FieldOf(o.GetType(), field);
                object v = f != null ? f.GetValue(o) : null;
                Vector3 at2;
                if (v is Vector3) at2 = (Vector3)v;
                else
                {
                    GameObject go = v as GameObject;
                    if (go == null) continue;
                    at2 = go.transform.position;
                }
                if ((at2 - at).sqrMagnitude < r * r) return true;
            }
            return false;
        }

        /// <summary>
        /// Clears Spot before calling the raven back, so Run, Say and Stop treat the session as
        /// unperched from here on. The next jeer waits at least 8 s.
        /// </summary>
        static void Back(Player p, Session s)
        {
            ItemDrop.ItemData it = RavenSeat.On(p, s.Munin);
            s.Spot = null;
            // back to the shoulder, with a pause before the next line
            if (it != null) Perches.CallQuiet(p, it, s.Munin);
            s.NextLine = Mathf.Max(s.NextLine, Time.time + 8f);
        }

        // — the hour's end
        static void Stop(Player p, bool spoken)
        {
            // _s is cleared first, so a second call does nothing and Tick sees no session. A
            // perched raven is always called back.
            Session s = _s;
            _s = null;
            if (s == null) return;
            if (s.Spot != null) Back(p, s);
            if (p != null)
            {
                if (spoken && !p.IsDead())
                {
                    // The closing line is said when the raven is free and the target near, or when
                    // the target is the other raven. Later lines then wait for its reading time
                    // plus 2 s, or 2 s without one.
                    float end = 2f;
                    if (Free(p, s.Munin) && (s.Kind == Kind.Raven || Near(p, s)))
                    {
                        string fin = Make(p, s.Munin, s, Fam(s.Kind) + "_end", null);
                        if (fin != null) { Say(p, s, fin, false); end = RavenSpeech.ReadSeconds(fin) + 2f; }
                    }
                    // An unfulfilled spoken prophecy is called false by Munin if free, or else
                    // called a miss by the other raven, after the closing line.
                    if (s.Prophecy != null && s.ProphecyAt < 0f && !s.ProphecyTrue)
                    {
                        bool myraven = Free(p, true);
                        string tag = myraven ? "victim_prophecy_false" : "victim_prophecy_miss";
                        string f = Make(p, myraven, s, tag, null);
                        if (f != null && (myraven || Free(p, false)))
                            Plugin.Instance.StartCoroutine(Later(p, myraven, f, end));
                    }
                    // some gossip about the victim later on
                    if ((s.Kind == Kind.Player || s.Kind == Kind.Beast) && s.Seen.Count > 0 && UnityEngine.Random.value < GossipAfter)
                    {
                        // Gossip falls due 120 to 360 s later, about a random event seen. Tick
                        // retries it for a 600 s window.
                        _gossipAt = Time.time + UnityEngine.Random.Range(120f, 360f);
                        _gossipUntil = _gossipAt + 600f;
                        _gossipName = s.Name; _gossipFemale = s.Female; _gossipMunin = s.Munin; _gossipKind = s.Kind;
                        _gossipEv = s.Seen[UnityEngine.Random.Range(0, s.Seen.Count)];
                    }
                }
            }
            // The end news goes to a player target even on a silent stop; Publish then writes the
            // idle mock state.
            if (s.Kind == Kind.Player) Tell(s.Char as Player, p, s.Munin, false);
            if (p != null) Publish(p);
            Log("Raven victim: the spell over (" + s.Lines + " jeers)");
        }

        // a line said after a delay
        static IEnumerator Later(Player p, bool munin, string line, float after)
        {
            // The player may have died or been hushed during the wait, so the line is dropped in
            // that case.
            yield return new WaitForSeconds(after);
            if (p == null || p.IsDead() || Hushed(p)) yield break;
            RavenSkills.SayFromShoulder(p, munin, "\u200B\u200B\u200B" + line);
            Laugh(p, munin);
        }

        // gossip about a past victim; done once said, or when the victim is close by
        static bool LateGossip(Player p)
        {
            // False means try again later (Tick retries in 45 s). True ends the gossip: silently
            // if the victim is within Range, and also when no line is found.
            if (!Free(p, _gossipMunin) || Hushed(p) || (Senses.Ready && Senses.Fight) || !Director.May(Director.Voice.Shoulder)) return false;
            foreach (Player o in Player.GetAllPlayers())
                if (o != null && o.GetPlayerName() == _gossipName
                    && Vector3.Distance(o.transform.position, p.transform.position) < Range) return true;
            Session s = new Session { Kind = _gossipKind, Munin = _gossipMunin, Name = _gossipName, Female = _gossipFemale };
            string line = Make(p, s.Munin, s, "victim_gossip_" + _gossipEv, "victim_gossip");
            if (line != null) Say(p, s, line, false);
            return true;
        }

        /// <summary>
        /// Needs ZRoutedRpc.instance to exist.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnTold);
            ZRoutedRpc.instance.Register<float>(PeckRpc, OnPeck);
        }

        // a peck: a little health off, never fatal, with the damage number shown
        static void Pecked(Player me, float dmg)
        {
            // Skips a peck that would leave 1 health or less, for example 1.8 health against 1
            // damage.
            if (me == null || me.IsDead() || dmg <= 0f || me.GetHealth() <= dmg + 1f) return;
            me.SetHealth(me.GetHealth() - dmg);
            if (DamageText.instance != null)
                DamageText.instance.ShowText(HitData.DamageModifier.Normal, me.GetTopPoint(), dmg, true);
        }

        // the peck is landed by the client that owns the victim
        static void SendPeck(Player victim)
        {
            // Sent to the owner of the victim's ZDO, whose client applies the damage in OnPeck.
            if (victim == null || PeckDamage <= 0f || ZRoutedRpc.instance == null || Dummy.Is(victim)) return;
            ZNetView nv = victim.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), PeckRpc, PeckDamage);
        }

        // landed here only if the sender's perch follows this player, not too often, and never
        // on a player who refuses being mocked
        static readonly Dictionary<long, float> PeckedAt = new Dictionary<long, float>();
        /// <summary>
        /// Ignores its own session's RPCs and pecks when LetOthers is off. Each sender is limited
        /// to one peck per PeckMinGap. Damage is clamped to the local PeckDamage.
        /// </summary>
        static void OnPeck(long sender, float dmg)
        {
            Player me = Player.m_localPlayer;
            if (me == null || sender == ZDOMan.GetSessionID() || (LetOthers != null && !LetOthers.Value)) return;
            float at;
            if (PeckedAt.TryGetValue(sender, out at) && Time.time - at < PeckMinGap) return;
            bool mine = false;
            ZDOID me0 = me.GetZDOID();
            foreach (PerchView v in PerchView.All)
            {
                // A peck lands only if some spot owned by the sender follows the local player.
                if (v == null || !v.IsSpot || v.Zdo == null || v.Zdo.GetOwner() != sender) continue;
                SpotFollow sf = v.GetComponent<SpotFollow>();
                if (sf != null && sf.Target == me0) { mine = true; break; }
            }
            if (!mine) return;
            PeckedAt[sender] = Time.time;
            // The per-sender map is simply cleared once it holds more than 16 senders.
            if (PeckedAt.Count > 16) PeckedAt.Clear();
            Pecked(me, Mathf.Clamp(dmg, 0f, PeckDamage));
        }

        // start/end news to the victim's client
        static void Tell(Player victim, Player p, bool munin, bool start)
        {
            if (victim == null || p == null || ZRoutedRpc.instance == null || Dummy.Is(victim)) return;
            ZNetView nv = victim.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // Written as name, raven, start; OnTold reads them in that order.
            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetPlayerName());
            pkg.Write(munin);
            pkg.Write(start);
            ZRoutedRpc.instance.InvokeRoutedRPC(nv.GetZDO().GetOwner(), Rpc, pkg);
        }

        static void OnTold(long sender, ZPackage pkg)
        {
            string who = pkg.ReadString();
            bool munin = pkg.ReadBool();
            bool start = pkg.ReadBool();
            Player me = Player.m_localPlayer;
            if (me == null) return;
            string raven = Plugin.RavenName(munin);
            // the victim remembers who mocked them
            if (start) Bonds.OnMocked(who, munin);
            RavenMsg.Center(me, start
                ? Lang.F("{0} гравця {1} обрав тебе жертвою. Тримайся.", raven, who)
                : Lang.F("{0} гравця {1} відчепився від тебе.", raven, who), 1);
        }

        // — console: raven victim [me|name|beast|trader|raven|any|stop]
        internal static string Cmd(Player p, string[] a)
        {
            // The argument after the command word picks the action. "me" mocks the player, "any"
            // picks freely, and any other words, joined, become the name filter, which also takes
            // the keywords beast, trader and raven. With no argument, it shows the countdowns to
            // the day's planned mocks.
            if (p == null) return Lang.T("Нема гравця.");
            string what = a.Length > 1 ? a[1] : "";
            if (what.ToLowerInvariant() == "stop")
            {
                if (_s == null) return Lang.T("Ніхто нікого не дражнить.");
                Stop(p, true);
                return Lang.T("Глузування скінчилося.");
            }
            if (_s != null)
                return Lang.F("{0} дражнить {1} ще {2} с ({3} разів). raven victim stop — кінець.",
                    Plugin.RavenName(_s.Munin), _s.Name, Mathf.CeilToInt(_s.Until - Time.time), _s.Lines);
            // The countdowns show a dash when no mock is planned.
            if (what.Length == 0 && a.Length == 1)
                return Lang.F("Сьогодні: інших {0}, тебе {1}. raven victim me|[ім'я]|beast|trader|raven|any — почати зараз.",
                    _otherAt > 0f ? Lang.F("за {0} с", Mathf.CeilToInt(_otherAt - Time.time)) : "—",
                    _ownAt > 0f ? Lang.F("за {0} с", Mathf.CeilToInt(_ownAt - Time.time)) : "—");
            bool own = what.ToLowerInvariant() == "me";
            string name = own || what.ToLowerInvariant() == "any"
                ? null : string.Join(" ", a, 1, a.Length - 1);
            bool someone = Free(p, false) || Free(p, true);
            if (!someone) return Lang.F("Немає вільного ворона на плечі (довіра {0}+, ситий).", MinLevel);
            if (!Start(p, own, name)) return Lang.T("Нема кого дражнити поруч (або зараз не час: бій, сон).");
            return Lang.F("{0} дражнить {1}.", Plugin.RavenName(_s.Munin), _s.Name);
        }

        /// <summary>
        /// Own marks a session whose target is the player carrying the raven.
        /// </summary>
        internal enum Kind { Player, Own, Beast, Trader, Raven }

        /// <summary>
        /// A weighted candidate. C is null for traders and ravens, and At is set only for traders.
        /// W is the weight in Start's roll.
        /// </summary>
        sealed class Cand
        {
            public Kind K;
            public Character C;
            public Transform At;
            public string Name;
            public bool Female;
            public float W;
        }

        /// <summary>
        /// Runs when Tick sees a different player. _day at -1 lets Roll check the new day, and the
        /// -1 times drop the plans.
        /// </summary>
        static void Reset()
        {
            _s = null;
            _day = -1;
            _otherAt = _ownAt = _gossipAt = -1f;
        }

        /// <summary>
        /// Writes only while the plugin instance exists.
        /// </summary>
        static void Log(string s)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log(s);
        }
    }
}
