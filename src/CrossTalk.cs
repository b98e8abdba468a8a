/*
 * Runs spoken exchanges between the ravens of nearby players and keeps them in step across the
 * network. Tick publishes the local player's raven flags on its network object, then at most once
 * a second scans the other flagged players. It tracks who has returned after a long absence and
 * starts at most one scene per scan, trying boss, then reunion, then fireside. Start picks the
 * speakers, Make turns a randomized step plan into lines through Compose, and Send broadcasts the
 * lines while Play shows them locally; OnTalk replays scenes sent by other clients. All state is
 * static and shared: timers, the seen and owed maps, and a per-player kin record kept as a
 * delimited string in custom data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    internal static class CrossTalk
    {
        /// <summary>
        /// Bit field on each player's network object, as written by Publish: 1 means the feature is
        /// on, 2 means the first raven (munin false) can talk, 4 means the second raven (munin
        /// true) can.
        /// </summary>
        internal const string FlagKey = "RavenWatch_Cross";
        /// <summary>
        /// Name of the routed RPC; Register binds it to OnTalk and Send invokes it.
        /// </summary>
        const string Rpc = "RavenWatch_CrossTalk";

        /// <summary>
        /// Custom-data key for the kin string that Keep writes and Kin parses.
        /// </summary>
        const string KinKey = "RavenWatch_kin";

        /// <summary>
        /// Distances are in world units. MeetRange limits reunion scenes and is the smallest
        /// gathering radius in Start; beyond ApartRange Tick ignores a player, and Play only sets
        /// the busy lock within it.
        /// </summary>
        internal const float MeetRange = 12f;
        internal const float ApartRange = 40f;
        /// <summary>«Давно» — 15 хв гри. Коротше — крок не варт голосу.</summary>
        internal const float GoneMinutes = 15f;
        /// <summary>
        /// Seconds after a player turns up during which a reunion scene is still owed to them.
        /// </summary>
        internal const float OwedSeconds = 180f;
        internal const float FireRange = 8f;
        internal const float BossRange = 30f;
        internal const float HearRange = 30f;

        /// <summary>
        /// MaxText caps the length of received text in Clean, MaxLines caps the lines per scene,
        /// and MaxRavens caps the speakers per scene.
        /// </summary>
        internal const int MaxText = 400, MaxLines = 6, MaxRavens = 4;

        /// <summary>
        /// Kin talk count at which Kind picks "pals" rather than "greet".
        /// </summary>
        internal const int PalsAt = 5;

        internal static bool Enabled = true;
        /// <summary>
        /// Minimum gap between scenes. Boss scenes wait GapMinutes*30 seconds, which is half the
        /// gap, and the others wait GapMinutes*60; with 6 that is 180 s and 360 s.
        /// </summary>
        internal static float GapMinutes = 6f;

        /// <summary>
        /// Maps a player id to the Time.time it was last seen within ApartRange.
        /// </summary>
        static readonly Dictionary<long, float> SeenAt = new Dictionary<long, float>();
        /// <summary>
        /// Maps a player id to the time from which that player is owed a reunion scene.
        /// </summary>
        static readonly Dictionary<long, float> Owed = new Dictionary<long, float>();
        /// <summary>
        /// _lookAt limits the Tick scan to once a second, _lastCross is the time of the last scene
        /// that involved the local player, and _busyUntil blocks new scenes while one is playing.
        /// </summary>
        static float _lookAt, _lastCross = -999f, _busyUntil = 0f;
        /// <summary>
        /// Earliest Time.time at which a fireside scene may start again.
        /// </summary>
        static float _fireNext;
        internal static float FireMinutes = MeetRange;

        static string _boss;
        /// <summary>
        /// The pending boss token is "" when Boss received none, so it is still non-null and the
        /// boss scene still fires; _bossUntil clears it 120 s later.
        /// </summary>
        static float _bossUntil = -1f;

        /// <summary>
        /// _startedAt and Started record when, and with which players, the local Start last ran, so
        /// OnTalk can resolve two scenes that begin at the same moment.
        /// </summary>
        static float _startedAt = -999f;

        static readonly List<Player> Started = new List<Player>();

        /// <summary>
        /// Which raven Kind found renamed, read afterwards by Start.
        /// </summary>
        static bool _renamedMunin;

        /// <summary>
        /// Kinds that Start, Make and Force accept; OnTalk also admits the Scripted kinds from the
        /// network.
        /// </summary>
        static readonly HashSet<string> Scenes = new HashSet<string> {
            "intro", "greet", "pals", "boss", "fire", "rename", "about"
        };

        static readonly HashSet<string> Scripted = new HashSet<string> { "victim", "bfriend", "benemy" };

        /// <summary>
        /// Set once per Make call so every line of a scene either fills gossip placeholders or
        /// leaves them out; it is reset in Make's finally block.
        /// </summary>
        static bool _gossip;

        /// <summary>
        /// True only when this side's raven exists and passes every Trust check.
        /// </summary>
        static bool Ok(Player p, bool munin)
        {
            ItemDrop.ItemData raven = RavenSeat.On(p, munin);
            return raven != null && Trust.Active(raven) && !Trust.Away(raven) && !Trust.Stranger(raven, p) && !Trust.Hostile(raven);
        }

        /// <summary>
        /// Writes the flag only when it has changed, which avoids a network write on every tick.
        /// Example: enabled with only the second raven able to talk gives 1|4 = 5, and disabled
        /// gives 0.
        /// </summary>
        static void Publish(Player p)
        {
            ZDO z = NetFlag.Zdo(p, true);
            if (z == null) return;
            int f = Enabled ? 1 | (Ok(p, false) ? 2 : 0) | (Ok(p, true) ? 4 : 0) : 0;
            if (z.GetInt(FlagKey, 0) != f) z.Set(FlagKey, f);
        }

        /// <summary>
        /// Returns 0 when the player has no network object, which reads as "feature off".
        /// </summary>
        static int Flags(Player o) { ZDO z = NetFlag.Zdo(o, false); return z == null ? 0 : z.GetInt(FlagKey, 0); }

        /// <summary>
        /// The raven bit is read from the network flags even for the local player. The local
        /// player's raven must be settled on the shoulder for 4 seconds, another player's for 2, as
        /// passed to Shoulder.Settled.
        /// </summary>
        static bool Can(Player o, bool munin)
        {
            if (o == null || o.IsDead() || o.IsSleeping()) return false;
            if ((Flags(o) & (munin ? 4 : 2)) == 0) return false;
            if (o != Player.m_localPlayer && Shadow.Flagged(o)) return false;
            if (TalkBubble.Playing(o) || CrossBubble.Busy(o)) return false;
            if (!Shoulder.Settled(o, munin, o == Player.m_localPlayer ? 4f : 2f)) return false;
            return true;
        }

        /// <summary>
        /// Publish runs on every call, while the scan below is throttled by _lookAt.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (p == null) return;
            Publish(p);
            float now = Time.time;
            if (!Enabled || now < _lookAt) return;
            _lookAt = now + 1f;
            // The pending boss scene expires once its 120 s window has passed.
            if (_bossUntil > 0f && now > _bossUntil) { _bossUntil = -1f; _boss = null; }

            Player near = null;
            bool far = false;
            foreach (Player o in Player.GetAllPlayers())
            {
                // Skips players whose flag bit 1 is off, meaning the feature is off on their side.
                if (o == null || o == p || (Flags(o) & 1) == 0) continue;
                long id = o.GetPlayerID();
                if (id == 0) continue;

                float d = Vector3.Distance(o.transform.position, p.transform.position);
                if (d > ApartRange) continue;
                // far becomes true if at least one flagged player is within ApartRange; without
                // one, the rest of Tick is skipped.
                far = true;

                // A player never seen, or unseen for more than 900 seconds (fifteen minutes),
                // becomes owed a reunion from now on.
                if (!SeenAt.TryGetValue(id, out float was) || now - was > 900f) Owed[id] = now;
                SeenAt[id] = now;

                bool hungry = Owed.TryGetValue(id, out float o1) && now - o1 <= OwedSeconds;
                PassTalk.Seen(p, o, id, d, now, hungry);

                // near is the first owed player within MeetRange for whom Decides holds, so only
                // the side with the lower player id starts the reunion. Stale debts are dropped
                // here.
                if (near == null && d <= MeetRange && Owed.TryGetValue(id, out float ow))
                {
                    if (now - ow > OwedSeconds) Owed.Remove(id);
                    else if (Decides(p, o)) near = o;
                }
            }
            if (!far) return;

            // The local player must be awake, idle and free of other speech before any scene can
            // start.
            if (p.IsDead() || p.IsSleeping() || now < _busyUntil || TalkBubble.Playing(p) || CrossBubble.Busy(p))
                return;
            // Uses the Senses combat state when it is ready; otherwise it checks for an enemy
            // within 25 units.
            if (Senses.Ready ? Senses.Fight || Senses.Attacking || Senses.Health01 < 0.35f
                             : BaseAI.HaveEnemyInRange(p, p.transform.position, 25f))
                return;

            float since = now - _lastCross;

            // 1) Бос.
            if (_boss != null && since >= GapMinutes * 30f && Director.May(Director.Voice.Event))
            {
                Player b = Nearest(p, BossRange);
                if (b != null && Start(p, b, "boss", _boss, BossRange, true))
                {
                    // A boss scene that starts clears the token so it plays once, and forgets the
                    // solo boss remark.
                    _boss = null; _bossUntil = -1f;
                    RavenTalk.Forget("boss");
                    return;
                }
            }

            // 2) Так бачились давно.
            if (near != null && since >= GapMinutes * 60f && Director.May(Director.Voice.Event))
            {
                string kind = Kind(p, near);
                if (Start(p, near, kind, null, MeetRange, UnityEngine.Random.value < 0.5f))
                {
                    Owed.Remove(near.GetPlayerID());
                    return;
                }
            }

            // 3) При вогні.
            if (Cozy.Cosy && now >= _fireNext && since >= GapMinutes * 60f && Director.May(Director.Voice.Fireside))
            {
                Player ally = Nearest(p, FireRange);
                if (ally == null) return;
                // If any other player with a raven within FireRange is one the other side leads
                // (Decides false), this side stays quiet. (Flags & 7) <= 1 means neither raven bit
                // is set.
                foreach (Player o in Player.GetAllPlayers())
                {
                    if (o == null || o == p) continue;
                    if ((Flags(o) & 7) <= 1) continue;
                    if (Decides(p, o)) continue;
                    if (Vector3.Distance(o.transform.position, p.transform.position) <= FireRange) return;
                }
                // After a successful fireside scene the next waits FireMinutes minutes; after a
                // failed attempt it is retried in 30 seconds.
                if (Start(p, ally, "fire", null, FireRange, UnityEngine.Random.value < 0.5f))
                    _fireNext = now + FireMinutes * 60f;
                else
                    _fireNext = now + 30f;
            }
        }

        /// <summary>
        /// Records a boss event for Tick to voice as a cross scene; the token is later expanded by
        /// Composer.CreatureForms.
        /// </summary>
        internal static void Boss(string token)
        {
            if (!Enabled) return;
            _boss = string.IsNullOrEmpty(token) ? "" : token;
            People.OnBoss();
            _bossUntil = Time.time + 120f;
            Player me = Player.m_localPlayer;
            // When other ravens are within HearRange, the local raven's own boss remark is
            // forgotten.
            if (me != null && AnyRavensNear(me, HearRange)) RavenTalk.Forget("boss");
        }

        /// <summary>
        /// True if any other player with at least one raven bit set is within range.
        /// </summary>
        static bool AnyRavensNear(Player p, float range)
        {
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == p || (Flags(o) & 7) <= 1) continue;
                if (Vector3.Distance(o.transform.position, p.transform.position) <= range) return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the closest flagged player within range who has at least one raven able to talk.
        /// Because the test is &lt;=, a later player at the same distance replaces an earlier one.
        /// </summary>
        static Player Nearest(Player p, float range)
        {
            Player best = null;
            float d = range;
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == p || (Flags(o) & 1) == 0) continue;
                if (!Can(o, false) && !Can(o, true)) continue;
                float dd = Vector3.Distance(o.transform.position, p.transform.position);
                if (dd <= d) { d = dd; best = o; }
            }
            return best;
        }

        /// <summary>
        /// Parses rows of the form id:count:day[:H[:M]] separated by ';'. Rows with fewer than
        /// three fields or bad numbers are skipped, and a repeated id overwrites the earlier row.
        /// For example "42:3:17" gives id 42 with N 3, Day 17 and empty names.
        /// </summary>
        static Dictionary<long, Rec> Kin(Player p)
        {
            Dictionary<long, Rec> m = new Dictionary<long, Rec>();
            if (p == null || !p.m_customData.TryGetValue(KinKey, out string raw)) return m;
            foreach (string row in raw.Split(';'))
            {
                string[] f = row.Split(':');
                if (f.Length < 3 || !long.TryParse(f[0], out long id) || !int.TryParse(f[1], out int n) || !int.TryParse(f[2], out int day))
                    continue;
                m[id] = new Rec { N = n, Day = day, H = f.Length > 3 ? f[3] : "", M = f.Length > 4 ? f[4] : "" };
            }
            return m;
        }

        /// <summary>The ravens this side has talked with, most recent first: name and how often.</summary>
        internal static List<string> KinLines(Player p, bool munin)
        {
            List<string> lines = new List<string>();
            foreach (Rec r in Kin(p).Values.OrderByDescending(r => r.Day))
            {
                string name = munin ? r.M : r.H;
                if (name.Length > 0) lines.Add(Lang.F("{0} · розмов: {1}", name, r.N));
            }
            return lines;
        }

        /// <summary>
        /// Raises each listed player's count by one, capped at 9999, and stamps the current day (0
        /// without EnvMan). A name is replaced only when Known returns one, so the last known name
        /// survives.
        /// </summary>
        static void Met(Player p, List<Player> players)
        {
            Dictionary<long, Rec> m = Kin(p);
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            foreach (Player o in players)
            {
                if (!m.TryGetValue(o.GetPlayerID(), out Rec r)) r = new Rec();
                r.N = Mathf.Min(r.N + 1, 9999);
                r.Day = day;
                r.H = Known(o, false) ?? r.H;
                r.M = Known(o, true) ?? r.M;
                m[o.GetPlayerID()] = r;
            }
            Keep(p, m);
        }

        /// <summary>Команда SetKin: приятелів з рахунком count ПРЯМО до PalsAt.</summary>
        internal static void Befriend(Player p, long id, int talks)
        {
            Dictionary<long, Rec> m = Kin(p);
            if (!m.TryGetValue(id, out Rec r)) r = new Rec();
            r.N = talks;
            r.Day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            m[id] = r;
            Keep(p, m);
        }

        /// <summary>
        /// Writes only the 60 records with the latest Day, so older acquaintances drop out of the
        /// saved string.
        /// </summary>
        static void Keep(Player p, Dictionary<long, Rec> kin)
        {
            List<KeyValuePair<long, Rec>> all = new List<KeyValuePair<long, Rec>>(kin);
            all.Sort((a, b) => b.Value.Day.CompareTo(a.Value.Day));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < all.Count && i < 60; i++)
            {
                if (sb.Length > 0) sb.Append(';');
                Rec r = all[i].Value;
                sb.Append(all[i].Key).Append(':').Append(r.N).Append(':').Append(r.Day).Append(':')
                  .Append(Safe(r.H)).Append(':').Append(Safe(r.M));
            }
            p.m_customData[KinKey] = sb.ToString();
        }

        /// <summary>
        /// Strips the ':' and ';' separators so that a name cannot break the row format that Kin
        /// parses.
        /// </summary>
        static string Safe(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace(":", "").Replace(";", "");

        /// <summary>
        /// Returns null when Nicks has no given name, and Met then keeps the old name.
        /// </summary>
        static string Known(Player o, bool munin)
        {
            if (!Nicks.Of(o, munin, out string given, out _, out _)) return null;
            return Safe(given);
        }

        static int Talks(Player p, Player o)
        {
            return Kin(p).TryGetValue(o.GetPlayerID(), out Rec r) ? r.N : 0;
        }

        /// <summary>
        /// Returns "intro" when there is no record or the count is 0. It returns "rename" when a
        /// stored name differs from the current one and that raven can talk, checking the
        /// munin-false side first; otherwise it returns pals or greet by count.
        /// </summary>
        static string Kind(Player p, Player o)
        {
            if (!Kin(p).TryGetValue(o.GetPlayerID(), out Rec r) || r.N <= 0) return "intro";
            foreach (bool munin in new bool[] { false, true })
            {
                string old = munin ? r.M : r.H;
                string now = Known(o, munin);
                if (!string.IsNullOrEmpty(old) && !string.IsNullOrEmpty(now) && old != now && Can(o, munin))
                { _renamedMunin = munin; return "rename"; }
            }
            return r.N >= PalsAt ? "pals" : "greet";
        }

        // ============================================================== ЗБІРКА РЕПЛІК

        static bool Start(Player me, Player other, string kind, string boss, float range, bool mineFirst)
        {
            if (Plugin.Instance == null) return false;

            List<Who> mine = new List<Who>(), his = new List<Who>(), rest = new List<Who>();
            Add(mine, me); Add(his, other);
            // For a rename scene only the renamed raven speaks for the other side and the local
            // side opens. If that raven is unavailable, the scene falls back to pals or greet.
            if (kind == "rename")
            {
                List<Who> only = his.FindAll(w => w.Munin == _renamedMunin);
                if (only.Count > 0) { his = only; mineFirst = true; }
                else kind = Talks(me, other) >= PalsAt ? "pals" : "greet";
            }
            if (mine.Count == 0 || his.Count == 0) return false;

            // Bystanders within the larger of range and MeetRange go into rest.
            foreach (Player o in Player.GetAllPlayers())
                if (o != null && o != me && o != other && (Flags(o) & 1) != 0
                    && Vector3.Distance(o.transform.position, me.transform.position) <= Mathf.Max(range, MeetRange))
                    Add(rest, o);

            Shuffle(mine); Shuffle(rest);
            if (kind != "rename") Shuffle(his);

            // The first two speakers are one raven from each side. The remaining seats, up to
            // MaxRavens, go to bystanders first and then to leftover ravens of the two sides. With
            // 2+2 ravens and one bystander raven, the bystander takes seat three, one leftover
            // takes seat four, and the last is dropped.
            Who first = mineFirst ? mine[0] : his[0];
            Who other0 = mineFirst ? his[0] : mine[0];
            List<Who> who = new List<Who> { first, other0 };
            List<Who> order = new List<Who>();
            order.AddRange(rest);
            foreach (Who w in mine) if (w != first && w != other0) order.Add(w);
            foreach (Who w in his) if (w != first && w != other0) order.Add(w);
            foreach (Who w in order) if (who.Count < MaxRavens) who.Add(w);

            List<Line> lines = null;
            // Make is randomized and returns null on failure, so up to three attempts are made.
            for (int i = 0; i < 3 && lines == null; i++) lines = Make(kind, who, boss);
            if (lines == null) return false;

            // Remembered for the same-moment check in OnTalk.
            Started.Clear();
            foreach (Who w in who) Started.Add(w.P);
            _startedAt = Time.time;
            Send(kind, who, lines);
            Play(kind, who, lines);
            return true;
        }

        /// <summary>
        /// Fisher–Yates shuffle; Random.Range with int bounds excludes the maximum, hence i + 1.
        /// </summary>
        static void Shuffle(List<Who> l)
        {
            for (int i = l.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                Who t = l[i]; l[i] = l[j]; l[j] = t;
            }
        }

        /// <summary>
        /// One speaking raven. When P is null, the properties fall back to the stored Owner, Nick,
        /// Call, Female and Voice fields.
        /// </summary>
        internal sealed class Who
        {
            public Player P; public bool Munin;
            public int Level;
            public string Owner = "";
            public string OwnerName => P != null ? P.GetPlayerName() : (Owner ?? "");
            public string Nick, Call;
            public string NickName => P != null ? Nicks.Name(P, Munin) : (Nick ?? Plugin.RavenName(Munin));
            public string CallName => P != null ? Nicks.Call(P, Munin) : (Call ?? Nick ?? Plugin.RavenName(Munin));
            public bool Female;
            public bool IsFemale => P != null ? Grammar.Female(P) : Female;
            public int Voice = -1;
            public int VoiceCode => P != null ? WeldaVex.Voice.CodeOn(P, Munin) : Voice;
        }

        // ============================================================== МАЛЮНОК РОЗМОВИ

        static float Chatty(string kind)
        {
            switch (kind)
            {
                case "fire": return 0.75f;
                case "intro": case "pals": return 0.65f;
                default: return 0.55f;
            }
        }

        /// <summary>
        /// With n = 4 the plan is: open 0→1, reply 1→0, join 2→0 or 1 (0.85), join 3→2 or 0 or 1
        /// (0.75), a join reply by 0 or 1 whose listener Make resolves later, then close 0→1. With
        /// n = 2 only open, reply and close remain.
        /// </summary>
        static List<Step> Plan(string kind, int n, float chatty)
        {
            List<Step> p = new List<Step>();
            p.Add(new Step { Who = 0, To = 1, Tag = "x_" + kind + "_open", Chance = 1f });
            p.Add(new Step { Who = 1, To = 0, Tag = "x_" + kind + "_reply", Chance = 1f });
            if (n >= 3)
            {
                p.Add(new Step { Who = 2, To = UnityEngine.Random.Range(0, 2), Tag = "x_" + kind + "_join", Chance = 0.85f });
                if (n >= 4)
                {
                    p.Add(new Step { Who = 3, To = UnityEngine.Random.value < 0.5f ? 2 : UnityEngine.Random.Range(0, 2),
                                     Tag = "x_" + kind + "_join", Chance = 0.75f });
                }
                p.Add(new Step { Who = UnityEngine.Random.Range(0, 2), To = -1, Tag = "x_join_reply", Chance = chatty });
            }
            p.Add(new Step { Who = 0, To = 1, Tag = "x_" + kind + "_close", Chance = chatty });
            return p;
        }

        static List<Line> Make(string kind, List<Who> whos, string bossToken)
        {
            if (!Scenes.Contains(kind)) return null;
            string dir = Plugin.Instance.PhraseDir;

            Dictionary<string, string> boss = new Dictionary<string, string>();
            if (kind == "boss" && !string.IsNullOrEmpty(bossToken))
                Composer.CreatureForms(dir, boss, "boss", bossToken);

            List<Line> lines = new List<Line>();
            List<string> said = new List<string>();
            string thread = null;
            int yied = -1;
            // Gossip is decided once per scene, and a forced gossip request is used up here.
            _gossip = Gossip.ForceNext || UnityEngine.Random.value < Gossip.Chance;
            Gossip.ForceNext = false;
            try
            {
            foreach (Step st in Plan(kind, whos.Count, Chatty(kind)))
            {
                if (lines.Count >= MaxLines) break;
                bool joiner = st.Tag.EndsWith("_join");
                bool reply = st.Tag == "x_join_reply";
                // A join reply is skipped when nobody joined; yied holds the index of the last
                // joiner.
                if (reply && yied < 0) continue;

                // A non-join step is forced when the previous line asks a question, or when a
                // joiner has spoken and this step is the reply or the close.
                bool force = !joiner && ((said.Count > 0 && RavenTalk.Asks(said[said.Count - 1])) ||
                                         (yied >= 0 && (reply || st.Tag.EndsWith("_close"))));
                if (!force && UnityEngine.Random.value > st.Chance)
                {
                    // A failed chance on open, reply or close ends the scene there; optional joins
                    // and join replies are only skipped.
                    if (!joiner && !reply) break;
                    continue;
                }

                int s = st.Who;
                int to = reply ? yied : st.To;
                // Steps whose indices do not fit this many speakers, or that address the speaker
                // itself, are dropped.
                if (s >= whos.Count || to < 0 || to >= whos.Count || to == s) continue;
                // A join reply must come from a different owner than the joiner's, so the speaker
                // switches to the other of the first two.
                if (reply && SameOwner(whos[s], whos[to])) { s = 1 - s; if (s == to || SameOwner(whos[s], whos[to])) continue; }
                // A joiner addressing its own owner's raven is redirected to an earlier speaker
                // with a different owner.
                if (joiner && SameOwner(whos[s], whos[to])) { to = Other(whos, s, to); if (to < 0) continue; }
                if (joiner && lines.Count > 0 && SameOwner(whos[s], whos[lines[lines.Count - 1].Who])) continue;

                // Passes the conversation thread to Patterns so that later lines stay on the same
                // topic.
                Patterns.ThreadWant = thread;
                string text = null;
                // Up to four compositions are tried to avoid a line that repeats three words
                // already said.
                for (int tries = 0; tries < 4; tries++)
                {
                    text = Compose(dir, whos[s], whos[to], st.Tag, boss);
                    if (string.IsNullOrEmpty(text) || !Echoes(text, said)) break;
                }
                if (!string.IsNullOrEmpty(text))
                {
                    if (Patterns.ThreadNext != null) thread = Patterns.ThreadNext;
                    else if (thread == null && Patterns.ThreadGot != null) thread = Patterns.ThreadGot;
                }
                if (string.IsNullOrEmpty(text))
                {
                    // Empty text skips an optional step but voids the whole scene on a mandatory
                    // step (Chance 1).
                    if (st.Chance < 1f) continue;
                    return null;
                }

                lines.Add(new Line { Who = s, To = to, Text = text });
                said.Add(text);
                if (joiner) yied = s;
            }
            }
            finally
            {
                Patterns.ThreadWant = null;
                _gossip = false;
            }

            // Fewer than two lines counts as failure, which the callers' retry loops rely on.
            return lines.Count < 2 ? null : lines;
        }

        /// <summary>
        /// Compares players when both are present, otherwise owner names; an empty name never
        /// matches.
        /// </summary>
        static bool SameOwner(Who a, Who b)
        {
            if (a.P != null && b.P != null) return a.P == b.P;
            string x = a.OwnerName, y = b.OwnerName;
            return x.Length > 0 && x == y;
        }

        /// <summary>
        /// Returns the first index before who that is not was and has a different owner, or -1.
        /// </summary>
        static int Other(List<Who> whos, int who, int was)
        {
            for (int i = 0; i < who; i++)
                if (i != was && !SameOwner(whos[who], whos[i])) return i;
            return -1;
        }

        static string Compose(string dir, Who s, Who to, string tag, Dictionary<string, string> boss)
        {
            // The boss forms are copied so that per-line fills never change the shared dictionary.
            Dictionary<string, string> fills = new Dictionary<string, string>(boss);
            if (s.OwnerName.Length > 0) fills["name"] = s.OwnerName;
            if (to.OwnerName.Length > 0) fills["friend"] = to.OwnerName;
            fills["raven"] = to.NickName;
            fills["addr"] = to.CallName;
            fills["me"] = s.NickName;
            fills["kin"] = Plugin.RavenName(to.Munin);

            if (_gossip && s.P != null && to.P != null)
            {
                Gossip.Fill(fills, s.P, s.Munin, "g_my_", dir);
                Gossip.Fill(fills, to.P, to.Munin, "g_their_", dir);
            }

            return Composer.ComposeCross(dir, s.Munin, tag, s.Level, s.IsFemale, to.IsFemale, fills, s.VoiceCode, false);
        }

        // ============================================================== ПОВТОРИ

        static bool Echoes(string line, List<string> said)
        {
            string[] w = Words(line);
            for (int i = 0; i + 2 < w.Length; i++)
            {
                string tri = " " + w[i] + " " + w[i + 1] + " " + w[i + 2] + " ";
                foreach (string old in said)
                    if ((" " + string.Join(" ", Words(old)) + " ").Contains(tri)) return true;
            }
            return false;
        }

        /// <summary>
        /// Lowercases the text and keeps only letters and both apostrophe forms, so punctuation
        /// does not affect Echoes.
        /// </summary>
        static string[] Words(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            string lo = s.ToLowerInvariant();
            foreach (char c in lo) sb.Append(char.IsLetter(c) || c == '\'' || c == '\u2019' ? c : ' ');
            return sb.ToString().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static bool CanTalk(Player o, bool munin) { return Can(o, munin); }

        /// <summary>
        /// The lower player id leads; a dummy counterpart is always led by this side.
        /// </summary>
        internal static bool Decides(Player me, Player other) => Dummy.Is(other) || me.GetPlayerID() < other.GetPlayerID();

        /// <summary>
        /// Adds one Who per raven that can talk, with a level of at least 1.
        /// </summary>
        static void Add(List<Who> list, Player o)
        {
            foreach (bool munin in new bool[] { false, true })
                if (Can(o, munin))
                    list.Add(new Who { P = o, Munin = munin, Level = Mathf.Max(1, Shoulder.LevelOn(o, munin)) });
        }

        /// <summary>
        /// Composes one line without boss fills; the thread hint is cleared even if Compose throws.
        /// </summary>
        internal static string Say(Who s, Who to, string tag, string thread = null)
        {
            if (Plugin.Instance == null) return null;
            Patterns.ThreadWant = thread;
            try { return Compose(Plugin.Instance.PhraseDir, s, to, tag, NoBoss); }
            finally { Patterns.ThreadWant = null; }
        }

        internal static int TalksWith(Player p, Player o) => Talks(p, o);

        static readonly Dictionary<string, string> NoBoss = new Dictionary<string, string>();

        /// <summary>
        /// Plays a fireside scene for a given group, setting _lastCross and the fireside timer even
        /// when the local player is not in it.
        /// </summary>
        internal static bool Gather(List<Who> whos)
        {
            if (Plugin.Instance == null || whos == null || whos.Count < 2) return false;
            List<Line> lines = null;
            for (int i = 0; i < 3 && lines == null; i++) lines = Make("fire", whos, null);
            if (lines == null) return false;
            _lastCross = Time.time;
            _fireNext = Time.time + FireMinutes * 60f;
            Send("fire", whos, lines);
            Play("fire", whos, lines);
            return true;
        }

        /// <summary>
        /// Only builds lines; nothing is sent or played.
        /// </summary>
        internal static List<Line> PerchMake(string kind, List<Who> whos)
        {
            if (Plugin.Instance == null || whos == null || whos.Count < 2) return null;
            List<Line> lines = null;
            for (int i = 0; i < 3 && lines == null; i++) lines = Make(kind, whos, null);
            return lines;
        }

        /// <summary>
        /// Sends and plays lines built elsewhere, requiring at least two.
        /// </summary>
        internal static void Script(string kind, List<Who> whos, List<Line> lines)
        {
            if (whos == null || lines == null || lines.Count < 2) return;
            Send(kind, whos, lines);
            Play(kind, whos, lines);
        }

        /// <summary>
        /// Shows a scene to the local player when the speakers' average position is within 100
        /// units.
        /// </summary>
        static void Play(string kind, List<Who> whos, List<Line> lines)
        {
            Player me = Player.m_localPlayer;
            if (me == null || lines.Count == 0) return;

            Vector3 where = Vector3.zero;
            foreach (Who w in whos) where += w.P.transform.position;
            where /= whos.Count;
            float dist = Vector3.Distance(me.transform.position, where);
            if (dist > 100f) return;

            bool mine = false;
            List<long> got = new List<long>();
            List<Player> others = new List<Player>();
            // others holds the distinct players besides the local one, deduplicated by id since
            // one player can field two ravens.
            foreach (Who w in whos)
            {
                if (w.P == me) { mine = true; continue; }
                if (got.Contains(w.P.GetPlayerID())) continue;
                got.Add(w.P.GetPlayerID());
                others.Add(w.P);
            }

            // Estimated playing time: 2 s plus, for each line, 1.2 times its pace plus 1.2. Two
            // lines with pace 3 give 2 + 2 × 4.8 = 11.6 s.
            float life = 2f;
            foreach (Line l in lines) life += TalkBubble.Pace(l.Text) * 1.2f + 1.2f;

            // When a local raven took part: update kin, report talk partners to Nicks (pals are
            // those with a nickname of kind Deed or higher), restart the gap, clear debts and
            // clear a boss scene.
            if (mine)
            {
                Met(me, others);
                List<long> pals = new List<long>();
                foreach (Who w in whos)
                {
                    if (w.P == me || !Nicks.Of(w.P, w.Munin, out _, out _, out Nicks.Kind kim) || kim < Nicks.Kind.Deed) continue;
                    if (!pals.Contains(w.P.GetPlayerID())) pals.Add(w.P.GetPlayerID());
                }
                foreach (Who w in whos)
                    if (w.P == me && others.Count > 0) Nicks.OnTalk(me, w.Munin, got, pals);
                _lastCross = Time.time;
                Director.Spoke(Director.Voice.Event, life);
                foreach (long id in got) { Owed.Remove(id); PassTalk.Shared(id); }
                if (kind == "boss") { _boss = null; _bossUntil = -1f; RavenTalk.Forget("boss"); }
            }
            else if (dist < 30f)
                Cozy.Quiet(life);

            if (dist < ApartRange) _busyUntil = Time.time + life;
            // A failure in Bonds is logged so that the bubbles still play.
            try { Bonds.OnTalk(kind, whos); } catch (Exception e) { Log("Bonds: " + e.Message); }
            CrossBubble.Play(whos, lines, mine);
        }

        /// <summary>
        /// Forces a scene of the given kind and returns a status text. With no partner within 30
        /// units, both of the player's own ravens must be on the shoulders.
        /// </summary>
        internal static string Force(Player p, string kind)
        {
            if (p == null) return Lang.T("Нема гравця.");
            if (!Scenes.Contains(kind)) return Lang.T("Види: intro, greet, pals, boss, fire, rename.");
            // Without a pending boss token, a fixed default token is used for the boss scene.
            string token = kind == "boss" ? (string.IsNullOrEmpty(_boss) ? "$enemy_eikthyr" : _boss) : null;

            Player other = Nearest(p, 30f);
            if (other == null)
            {
                List<Who> mine = new List<Who>();
                Add(mine, p);
                if (mine.Count < 2) return Lang.T("Поруч нема гравця з воронами, а для показу самому потрібні обидва твої ворони на плечах.");
                List<Line> just = null;
                for (int i = 0; i < 3 && just == null; i++) just = Make(kind, mine, token);
                if (just == null) return Lang.F("Не склалося: нема фраз для «{0}».", kind);
                Send(kind, mine, just);
                Play(kind, mine, just);
                return Lang.F("Показ розмови «{0}» твоїми воронами (поруч нікого).", kind);
            }
            if (!Start(p, other, kind, token, 30f, UnityEngine.Random.value < 0.5f))
                return Lang.T("Не склалося: ворони не на плечах або нема фраз.");
            return Lang.F("Розмова «{0}» з {1}.", kind, other.GetPlayerName());
        }

        static void Log(string s) { if (Plugin.Instance != null) Plugin.Instance.Log(s); }

        // ============================================================== МЕРЕЖА

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnTalk);
        }

        /// <summary>
        /// Packet order: kind, source player id, speaker count, then a ZDOID and munin pair per
        /// speaker, then the line count and a who, to and text triple per line. OnTalk reads the
        /// same order.
        /// </summary>
        static void Send(string kind, List<Who> whos, List<Line> lines)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            ZPackage p = new ZPackage();
            p.Write(kind);
            p.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
            p.Write(whos.Count);
            foreach (Who w in whos) { p.Write(w.P.GetZDOID()); p.Write(w.Munin); }
            p.Write(lines.Count);
            foreach (Line l in lines) { p.Write(l.Who); p.Write(l.To); p.Write(l.Text); }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, p);
        }

        static void OnTalk(long sender, ZPackage pkg)
        {
            // Skips the sender's own broadcast, which it has already played.
            if (Player.m_localPlayer == null || sender == ZDOMan.GetSessionID()) return;
            try
            {
                string kind = pkg.ReadString();
                long source = pkg.ReadLong();
                if (!Scenes.Contains(kind) && !Scripted.Contains(kind)) return;

                // Counts are capped so that a packet cannot claim more speakers or lines than a
                // scene allows.
                int cnt = Mathf.Min(pkg.ReadInt(), MaxRavens);
                List<Who> whos = new List<Who>();
                for (int i = 0; i < cnt; i++)
                {
                    ZDOID z = pkg.ReadZDOID();
                    bool munin = pkg.ReadBool();
                    Player p = null;
                    foreach (Player o in Player.GetAllPlayers())
                        if (o != null && o.GetZDOID() == z) { p = o; break; }
                    whos.Add(new Who { P = p, Munin = munin });
                }
                int linesn = Mathf.Min(pkg.ReadInt(), MaxLines);
                List<Line> lines = new List<Line>();
                for (int i = 0; i < linesn; i++)
                {
                    lines.Add(new Line { Who = pkg.ReadInt(), To = pkg.ReadInt(), Text = Clean(pkg.ReadString()) });
                }

                // The scene is dropped unless every speaker is present locally and every line
                // index and text is valid.
                foreach (Who w in whos) if (w.P == null) return;
                foreach (Line l in lines)
                    if (l.Who < 0 || l.Who >= whos.Count || l.To < 0 || l.To >= whos.Count || l.Text.Length == 0)
                        return;
                if (lines.Count < 2) return;

                // If the local side started a scene within the last 3 seconds and the sender's id
                // is higher, an incoming scene sharing a participant is dropped and the local one
                // stands.
                if (Time.time - _startedAt < 3f && source > Player.m_localPlayer.GetPlayerID())
                    foreach (Who w in whos) if (Started.Contains(w.P)) return;

                Play(kind, whos, lines);
            }
            catch (Exception e)
            {
                Log("Ravens' talk could not be read: " + e.Message);
            }
        }

        /// <summary>
        /// Who and To are indices into the scene's speaker list.
        /// </summary>
        internal struct Line { public int Who; public int To; public string Text; }

        struct Step { public int Who; public int To; public string Tag; public float Chance; }

        /// <summary>
        /// Removes angle brackets, which Unity rich text uses for tags, then trims and truncates to
        /// MaxText characters.
        /// </summary>
        internal static string Clean(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            t = t.Replace("<", "").Replace(">", "").Trim();
            return t.Length <= MaxText ? t : t.Substring(0, MaxText);
        }

        // ============================================================== ЗБЕРІГІ

        sealed class Rec { public int N, Day; public string H = "", M = ""; }
    }
}
