/*
 * Runs conversations between the ravens of nearby players and shows them to everyone around. Each
 * Tick publishes the local player's raven availability as bit flags on its network object. Once a
 * second it then scans other players, tracks who was seen and who is still owed a greeting, and
 * tries a boss talk, a meeting talk and a fireside talk, in that order. Start picks the speaking
 * ravens, Make builds their lines from Plan steps through Compose, and Send broadcasts them over a
 * routed RPC while Play shows bubbles locally. Receiving clients check the packet in OnTalk before
 * calling Play, and when the local player takes part, Play stores what was learned about the
 * others in the player's custom data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{

    /// <summary>
    /// Розмови воронів між гравцями. Коли двоє гравців із воронами на плечах зустрічаються, сидять
    /// біля вогню чи щойно здолали боса, їхні ворони обмінюються кількома репліками з фраз, а розмова
    /// розсилається всім через RPC. Не частіше одної розмови на GapMinutes хвилин. Не говоримо з
    /// гравцем, що мертвий, спить чи вже зайнятий розмовою.
    ///
    /// Що ворони пам'ятають про кожного гравця (скільки говорили, як звали воронів) — у даних гравця.
    /// <see cref="Make"/> складає розмову з кроків, <see cref="Chatty"/> — шанс, що вона триває далі.
    /// </summary>
    internal static class CrossTalk
    {
        /// <summary>
        /// Key of an int on the player's network object: bit 1 means talks are enabled, bit 2 means
        /// the raven with munin false can talk, bit 4 means the raven with munin true can talk.
        /// </summary>
        internal const string FlagKey = "RavenWatch_Cross";
        const string Rpc = "RavenWatch_CrossTalk";
        /// <summary>
        /// Custom-data key for the per-player memory string that Kin parses and Keep writes.
        /// </summary>
        const string KinKey = "RavenWatch_kin";

        /// <summary>
        /// When false, Publish writes 0, so other clients see no ravens here, and Tick and Boss do
        /// nothing.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Converted to seconds in Tick; a boss talk needs only half of it, so 180 s with the
        /// default of 6.
        /// </summary>
        internal static float GapMinutes = 6f;           // хвилин між розмовами
        internal const float MeetRange = 12f;            // "ми зустрілись" — зблизька
        internal const float ApartRange = 40f;           // далі цього гравець уже не поруч
        /// <summary>
        /// A player unseen for more than 15 * 60 = 900 s is owed a fresh greeting when seen again.
        /// </summary>
        internal const float GoneMinutes = 15f;          // стільки не бачились — знову винні привітання
        /// <summary>
        /// Tick drops a greeting that has waited longer than this without a meeting within
        /// MeetRange.
        /// </summary>
        internal const float OwedSeconds = 180f;         // стільки секунд привітання ще чекає
        /// <summary>
        /// Starts equal to MeetRange and is read as minutes, so a successful fireside talk blocks
        /// the next one for 12 * 60 = 720 s.
        /// </summary>
        internal static float FireMinutes = MeetRange;
        internal const float FireRange = 8f;
        internal const float BossRange = 30f;
        /// <summary>
        /// A client not taking part but within this distance of the conversation's centre is
        /// quieted by Cozy.Quiet for the talk's duration.
        /// </summary>
        internal const float HearRange = 30f;
        /// <summary>
        /// Caps the line count read from the network; Make stops at the same number, 6.
        /// </summary>
        internal const int MaxLines = 6;
        /// <summary>
        /// Upper limit on ravens in one conversation, both when building it in Start and when
        /// reading it in OnTalk.
        /// </summary>
        internal const int MaxRavens = 4;
        /// <summary>
        /// From this many recorded talks on, greet becomes pals, and a failed rename falls back to
        /// pals.
        /// </summary>
        internal const int PalsAt = 5;
        const int MaxText = 400;

        // коли кожного гравця востаннє бачили поруч
        static readonly Dictionary<long, float> SeenAt = new Dictionary<long, float>();
        // кому ще винні привітання — і з якого часу
        static readonly Dictionary<long, float> Owed = new Dictionary<long, float>();
        /// <summary>
        /// Empty substitution map that Say passes to Compose in place of boss creature words.
        /// </summary>
        static readonly Dictionary<string, string> NoBoss = new Dictionary<string, string>();
        /// <summary>
        /// Only these kinds are accepted by Make, OnTalk and Force.
        /// </summary>
        static readonly HashSet<string> Scenes = new HashSet<string>
            { "intro", "greet", "pals", "boss", "fire", "rename", "about" };

        /// <summary>
        /// Next time Tick may do its scan, which keeps the scan to once per second.
        /// </summary>
        static float _lookAt;
        /// <summary>
        /// _lastCross is when the local player last took part in a talk; -999 lets the first gap
        /// check pass at startup. _busyUntil blocks starting while a nearby talk is still playing.
        /// </summary>
        static float _lastCross = -999f, _busyUntil;
        /// <summary>
        /// Earliest time for the next fireside attempt.
        /// </summary>
        static float _fireNext;
        /// <summary>
        /// Time when a pending boss talk expires; -1 means none is pending.
        /// </summary>
        static float _bossUntil = -1f;
        /// <summary>
        /// Null means no boss talk pending; an empty string means one is pending without a creature
        /// token.
        /// </summary>
        static string _boss;
        /// <summary>
        /// True only while Make runs, and read by Compose for every line.
        /// </summary>
        static bool _gossip;
        // хто щойно почав розмову локально — чужий шепіт тоді не смикає його рядки з бульбашок
        static float _startedAt = -999f;
        static readonly List<Player> Started = new List<Player>();

        // ворони, що беруть участь: хто на плечах + який
        internal sealed class Who
        {
            /// <summary>
            /// OnTalk leaves Level at 0, while Add always sets at least 1.
            /// </summary>
            public Player P;
            public bool Munin;    // true — Muninn
            public int Level;
        }

        // що вони пам'ятають один про одного (на гравця)
        sealed class Rec { public int N; public int Day; public string H = ""; public string M = ""; }

        /// <summary>
        /// Who and To are indices into the list of ravens that goes with the lines.
        /// </summary>
        internal struct Line { public int Who; public int To; public string Text; }
        /// <summary>
        /// Chance is checked against Random.value; To of -1 means answer whoever joined last.
        /// </summary>
        struct Step { public int Who; public int To; public string Tag; public float Chance; }

        // котрий ворон змінив ім'я (для розмови rename)
        static bool _renamedMunin;

        /// <summary>
        /// A raven counts as available only if one sits on that shoulder and every Trust check on
        /// it passes.
        /// </summary>
        static bool Ok(Player p, bool munin)
        {
            var it = RavenSeat.On(p, munin);
            return it != null && Trust.Active(it) && !Trust.Away(it)
                && !Trust.Stranger(it, p) && !Trust.Hostile(it);
        }

        /// <summary>
        /// Example: enabled with only the munin raven available gives 1 | 4 = 5. The value is
        /// written only when it differs, so an unchanged state does not touch the network object.
        /// </summary>
        static void Publish(Player p)
        {
            var z = NetFlag.Zdo(p, true);
            if (z == null) return;
            int v   = Enabled ? 1 | (Ok(p, false) ? 2 : 0) | (Ok(p, true) ? 4 : 0) : 0;
            if (z.GetInt(FlagKey, 0) != v) z.Set(FlagKey, v);
        }

        /// <summary>
        /// A player without a network object reads as 0, meaning disabled with no ravens.
        /// </summary>
        static int Flags(Player o)
        { var z = NetFlag.Zdo(o, false); return z != null ? z.GetInt(FlagKey, 0) : 0; }

        /// <summary>
        /// Checks the owner's own state, the published bit, whether either bubble system is busy,
        /// and finally the settle check. That check gets 4 for the local player and 2 for others as
        /// its third argument.
        /// </summary>
        static bool Can(Player o, bool munin)
        {
            if (o == null || o.IsDead() || o.IsSleeping()) return false;
            if ((Flags(o) & (munin ? 4 : 2)) == 0)          return false;
            if (o != Player.m_localPlayer && Shadow.Flagged(o)) return false;
            if (global::TalkBubble.Playing(o) || CrossBubble.Busy(o)) return false;
            // Shadow.Flagged is skipped for the local player.
            return Shoulder.Settled(o, munin, o == Player.m_localPlayer ? 4f : 2f);
        }

        static void Add(List<Who> list, Player o)
        {
            // Adds up to two entries per player, the munin-false raven first.
            foreach (bool munin in new[] { false, true })
                if (Can(o, munin))
                    list.Add(new Who { P = o, Munin = munin,
                                       Level = Mathf.Max(1, Shoulder.LevelOn(o, munin)) });
        }

        // ---------- диригент ----------

        internal static void Tick(Player p)
        {
            if (p == null) return;
            Publish(p);
            float now = Time.time;
            if (!Enabled || now < _lookAt) return;
            // Throttles everything below to once per second; Publish above still runs every call.
            _lookAt = now + 1f;

            // An expired boss window is dropped here even if no talk happened.
            if (_bossUntil > 0f && now > _bossUntil) { _bossUntil = -1; _boss = null; }

            Player meet = null; bool anyNear = false;
            foreach (var other in Player.GetAllPlayers())
            {
                if (other == null || other == p || (Flags(other) & 1) == 0) continue;
                long oid = other.GetPlayerID();
                // Players without an ID are skipped, because ID 0 cannot key SeenAt, Owed or the
                // memory string.
                if (oid == 0) continue;
                float d = Vector3.Distance(other.transform.position, p.transform.position);
                if (d > ApartRange) continue;
                anyNear = true;
                // Example: last seen 1000 s ago, which is over 900, so the greeting clock restarts
                // at now.
                if (!SeenAt.TryGetValue(oid, out float last) || now - last > GoneMinutes * 60f)
                    Owed[oid] = now;
                SeenAt[oid] = now;
                // The last argument tells PassTalk whether a greeting from the last 180 s is still
                // pending for this player.
                PassTalk.Seen(p, other, oid, d, now,
                              Owed.TryGetValue(oid, out float owed) && now - owed <= OwedSeconds);
                // Only the first qualifying player within 12 m becomes the meeting partner, and
                // only if Decides gives this side the start, so the other client waits. A greeting
                // older than 180 s is dropped instead.
                if (meet == null && d <= MeetRange
                    && Owed.TryGetValue(oid, out float meant))
                    // привітання, що надто запізнилось, забуваємо
                    if (now - meant > OwedSeconds)         Owed.Remove(oid);
                    else if (Decides(p, other))            meet = other;
            }
            // Nobody with ravens enabled within 40 m means nothing to start.
            if (!anyNear) return;
            if (p.IsDead() || p.IsSleeping() || now < _busyUntil
             || global::TalkBubble.Playing(p) || CrossBubble.Busy(p)) return;
            // Blocks talks during combat: Senses is used when ready (fight, attacking or health
            // below 35%), otherwise any enemy within 25 m.
            if (Senses.Ready ? Senses.Fight || Senses.Attacking || Senses.Health01 < 0.35f
                             : BaseAI.HaveEnemyInRange(p, p.transform.position, 25f)) return;

            float gap   = now - _lastCross;
            float gapS  = GapMinutes * 60f;

            // The boss talk comes first and needs only half the gap. On success the pending boss
            // state is cleared so it is not started again.
            if (_boss != null && gap >= gapS * 0.5f && Director.May(Director.Voice.Event)
             && Nearest(p, BossRange) is Player from
             && Start(p, from, "boss", _boss, BossRange, true))
            { _boss = null; _bossUntil = -1f; RavenTalk.Forget("boss"); return; }

            // The meeting talk needs the full gap. A coin flip picks whose ravens open, and on
            // success the greeting is no longer owed.
            if (meet != null && gap >= gapS && Director.May(Director.Voice.Event)
             && Start(p, meet, Kind(p, meet), null, MeetRange,
                      ((UnityEngine.Random.value < 0.5f))))
            { Owed.Remove(meet.GetPlayerID()); return; }

            // The fireside talk needs Cozy.Cosy and its own timer as well as the gap.
            if (Cozy.Cosy && now >= _fireNext && gap >= gapS && Director.May(Director.Voice.Fireside))
            {
                var near = Nearest(p, FireRange);
                // Returning without moving _fireNext retries on the next second.
                if (near == null) return;
                // поруч є гравець із воронами, що сам веде розмову, — лишаємо її йому
                foreach (var o in Player.GetAllPlayers())
                    if (o != null && o != p && (Flags(o) & 7) > 1 && !Decides(p, o)
                     && Vector3.Distance(o.transform.position, p.transform.position) <= FireRange)
                        return;
                // Success waits FireMinutes; failure retries in 30 s.
                if (Start(p, near, "fire", null, FireRange,
                          (UnityEngine.Random.value < 0.5f)))
                    _fireNext = now + FireMinutes * 60f;
                else
                    _fireNext = now + 30f;
            }
        }

        internal static void Boss(string token)
        {
            if (!Enabled) return;
            // A null or empty token becomes "", which still marks a boss talk as pending, though
            // Make then adds no creature words.
            _boss = string.IsNullOrEmpty(token) ? "" : token;
            // The boss talk may start any time in the next 120 s.
            _bossUntil = Time.time + 120f;
            var me = Player.m_localPlayer;
            if (me != null && AnyRavensNear(me, BossRange)) RavenTalk.Forget("boss");
        }

        static bool AnyRavensNear(Player p, float range)
        {
            // True when another player within range has at least one raven bit set.
            foreach (var o in Player.GetAllPlayers())
                if (o != null && o != p && (Flags(o) & 7) > 1
                 && Vector3.Distance(o.transform.position, p.transform.position) <= range)
                    return true;
            return false;
        }

        static Player Nearest(Player p, float range)
        {
            // Starting from range means only players at or within it are found; with <= a later
            // player at equal distance wins.
            Player best = null; float bd = range;
            foreach (var o in Player.GetAllPlayers())
            {
                if (o == null || o == p || (Flags(o) & 1) == 0) continue;
                // Skips players neither of whose ravens can talk now.
                if (!Can(o, false) && !Can(o, true)) continue;
                float d = Vector3.Distance(o.transform.position, p.transform.position);
                if (d <= bd) { bd = d; best = o; }
            }
            return best;
        }

        // ---- що ворони пам'ятають про кожного (на гравця, у його даних)

        static Dictionary<long, Rec> Kin(Player p)
        {
            // Parses "id:count:day:H:M" entries separated by ';'. Entries with fewer than three
            // fields or unparsable numbers are skipped, and missing names become "".
            var d = new Dictionary<long, Rec>();
            if (p == null || !p.m_customData.TryGetValue(KinKey, out string s)) return d;
            foreach (var part in s.Split(';'))
            {
                var f = part.Split(':');
                if (f.Length < 3) continue;
                if (!long.TryParse(f[0], out long id) || !int.TryParse(f[1], out int n)
                 || !int.TryParse(f[2], out int day)) continue;
                d[id] = new Rec { N = n, Day = day,
                                  H = f.Length > 3 ? f[3] : "", M = f.Length > 4 ? f[4] : "" };
            }
            return d;
        }

        // зарахувати розмову з кожним із цих гравців
        static void Met(Player p, List<Player> players)
        {
            // Each player gets +1 talk, capped at 9999, and today's day. Raven names are refreshed
            // only when currently known, so a null from Known keeps the old name.
            var kin = Kin(p);
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            foreach (var o in players)
            {
                if (!kin.TryGetValue(o.GetPlayerID(), out var r)) r = new Rec();
                r.N   = Mathf.Min(r.N + 1, 9999);
                r.Day = day;
                r.H   = Known(o, false) ?? r.H;
                r.M   = Known(o, true) ?? r.M;
                kin[o.GetPlayerID()] = r;
            }
            Keep(p, kin);
        }

        // задати число розмов із гравцем напряму
        internal static void Befriend(Player p, long id, int talks)
        {
            // Overwrites the count rather than adding to it, and stamps the current day.
            var kin = Kin(p);
            if (!kin.TryGetValue(id, out var r)) r = new Rec();
            r.N = talks; r.Day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            kin[id] = r;
            Keep(p, kin);
        }

        static void Keep(Player p, Dictionary<long, Rec> kin)
        {
            // Sorts by day, newest first, and keeps 60 entries. Example: 61 entries drop one from
            // the oldest day, and List.Sort is unstable, so which of several equal days goes is
            // not fixed.
            var list = new List<KeyValuePair<long, Rec>>(kin);
            list.Sort((a, b) => b.Value.Day.CompareTo(a.Value.Day));
            var sb = new StringBuilder();
            for (int i = 0; i < list.Count && i < 60; i++)   // гравець у кастомних даних — не база
            {
                if (sb.Length > 0) sb.Append(';');
                var r = list[i].Value;
                sb.Append(list[i].Key).Append(':').Append(r.N).Append(':').Append(r.Day)
                  .Append(':').Append(Safe(r.H)).Append(':').Append(Safe(r.M));
            }
            p.m_customData[KinKey] = sb.ToString();
        }

        // роздільники прибираємо, щоб не зламати запис
        static string Safe(string s) => string.IsNullOrEmpty(s) ? ""
                                      : s.Replace(":", "").Replace(";", "");

        static string Known(Player o, bool munin)
        {
            // Null when Nicks.Of finds no name, which callers read as "unknown" rather than
            // "renamed".
            return Nicks.Of(o, munin, out var name, out _, out var kind)
                ? Safe(name) : null;
        }

        static int Talks(Player p, Player o)
            => Kin(p).TryGetValue(o.GetPlayerID(), out var r) ? r.N : 0;

        /// <summary>
        /// Вид зустрічі: вперше — intro; якщо ворон того гравця тепер зветься інакше — rename;
        /// інакше greet, а після PalsAt розмов — pals.
        /// </summary>
        static string Kind(Player p, Player o)
        {
            // No record, or a count of 0, means these players never talked.
            if (!Kin(p).TryGetValue(o.GetPlayerID(), out var r) || r.N <= 0) return "intro";
            // ворона того гравця тепер звуть інакше, ніж ми запам'ятали
            foreach (bool munin in new[] { false, true })
            {
                // Rename needs both a remembered and a current name that differ, and that raven
                // must be able to talk now. _renamedMunin tells Start which raven it was.
                string was = munin ? r.M : r.H, now = Known(o, munin);
                if (!string.IsNullOrEmpty(was) && !string.IsNullOrEmpty(now) && was != now
                 && Can(o, munin))
                { _renamedMunin = munin; return "rename"; }
            }
            return r.N < PalsAt ? "greet" : "pals";   // друзі — далі вже фрази друзів
        }

        // спробувати одну розмову: mine — ворони цього гравця, his — того; mineFirst — чиї ворони починають
        static bool Start(Player me, Player other, string kind, string boss,
                          float range, bool mineFirst)
        {
            // Make needs the plugin's phrase directory, so nothing can start without it.
            if (Plugin.Instance == null) return false;
            var mine = new List<Who>();
            var his  = new List<Who>();
            var near = new List<Who>();
            Add(mine, me);
            Add(his, other);
            // rename: починає наш ворон, говорить до перейменованого
            if (kind == "rename")
            {
                // Narrows the other side to the renamed raven and makes ours open. If that raven
                // is gone, the kind falls back to greet or pals by talk count.
                var right = his.FindAll(w => w.Munin == _renamedMunin);
                if (right.Count > 0) { his = right; mineFirst = true; }
                else kind = Talks(me, other) >= PalsAt ? "pals" : "greet";
            }
            // Each side needs at least one available raven.
            if (mine.Count == 0 || his.Count == 0) return false;

            // Bystanders within max(range, 12 m) may join with any of their available ravens.
            foreach (var o in Player.GetAllPlayers())
            {
                if (o == null || o == me || o == other || (Flags(o) & 1) == 0) continue;
                if (Vector3.Distance(o.transform.position, me.transform.position)
                    <= Mathf.Max(range, MeetRange))
                    Add(near, o);
            }
            Shuffle(mine); Shuffle(near);
            if (kind != "rename") Shuffle(his);

            // Example: mineFirst false makes his[0] open, addressing mine[0].
            Who s0 = mineFirst ? mine[0] : his[0];
            Who to = mineFirst ? his[0]  : mine[0];
            var whos = new List<Who> { s0, to };
            // Spare ravens of the two players go after the shuffled bystanders, so bystanders get
            // the extra slots first. Example: two ravens each and no bystanders give s0, to,
            // mine[1], his[1].
            foreach (var w in mine) if (w != s0 && w != to) near.Add(w);   // решта моїх — на плечах у мене
            foreach (var w in his)  if (w != s0 && w != to) near.Add(w);
            foreach (var w in near) if (whos.Count < MaxRavens) whos.Add(w);

            var lines = Make(kind, whos, boss);
            if (lines == null) return false;

            // Recorded before sending so OnTalk can match a colliding remote talk against these
            // players.
            Started.Clear();
            foreach (var w in whos) Started.Add(w.P);
            _startedAt = Time.time;
            Send(kind, whos, lines);
            Play(kind, whos, lines);
            return true;
        }

        /// <summary>
        /// Fisher–Yates shuffle; j may equal i, so every order is equally likely.
        /// </summary>
        static void Shuffle(List<Who> l)
        {
            for (int i = l.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (l[i], l[j]) = (l[j], l[i]);
            }
        }

        // шанс, що розмова триває далі: відповідь тому, хто вклинився, і закриття
        static float Chatty(string kind) =>
            kind == "pals" || kind == "intro" ? 0.65f
                                              : kind == "fire" ? 0.75f : 0.55f;

        // кроки розмови: відкриття, відповідь, вклинювання третього й четвертого, закриття
        static List<Step> Plan(string kind, int n, float chatty)
        {
            // With two ravens: open, reply, close. With three, a join by index 2 and a join_reply
            // are added before the close; with four, a second join by index 3.
            var r = new List<Step>();
            r.Add(new Step { Who = 0, To = 1, Tag = "x_" + kind + "_open", Chance = 1f });
            r.Add(new Step { Who = 1, To = 0, Tag = "x_" + kind + "_reply", Chance = 1f });
            if (n >= 3)
            {
                // The third raven addresses one of the first two.
                r.Add(new Step { Who = 2, To = UnityEngine.Random.Range(0, 2),
                                 Tag = "x_" + kind + "_join", Chance = 0.85f });
                // The fourth raven addresses the third half the time, otherwise one of the first
                // two.
                if (n >= 4)
                    r.Add(new Step { Who = 3, To = UnityEngine.Random.value < 0.5f ? 2 : UnityEngine.Random.Range(0, 2),
                                     Tag = "x_" + kind + "_join", Chance = 0.75f });
                // One of the first two answers the last joiner; Make fills in the target and skips
                // the step if nobody joined.
                r.Add(new Step { Who = UnityEngine.Random.Range(0, 2), To = -1,
                                 Tag = "x_join_reply", Chance = chatty });
            }
            r.Add(new Step { Who = 0, To = 1, Tag = "x_" + kind + "_close", Chance = chatty });
            return r;
        }

        // ---------- розмова: читаємо рядки з фраз ворона ----------

        static List<Line> Make(string kind, List<Who> whos, string bossToken)
        {
            // Unknown kinds give null, which makes Start and Force report failure.
            if (!Scenes.Contains(kind)) return null;
            string dir = Plugin.Instance.PhraseDir;
            var boss = new Dictionary<string, string>();
            // Creature words are added only for a non-empty token.
            if (kind == "boss" && !string.IsNullOrEmpty(bossToken))
                Composer.CreatureForms(dir, boss, "boss", bossToken);

            var lines = new List<Line>();
            var said  = new List<string>();
            string want = null;            // нитка розмови
            // Index of the last raven that joined, or -1.
            int join = -1;
            // чи додавати плітки в цю розмову
            _gossip = Gossip.ForceNext || (UnityEngine.Random.value < Gossip.Chance);
            Gossip.ForceNext = false;
            try
            {
                foreach (var st in Plan(kind, whos.Count, Chatty(kind)))
                {
                    // Stops at six lines, the same as MaxLines.
                    if (lines.Count >= 6) break;
                    bool isJoin = st.Tag.EndsWith("_join");
                    bool reply  = st.Tag == "x_join_reply";
                    if (reply && join < 0) continue;
                    // Open and reply have chance 1, which Random.value never exceeds. A failed
                    // close ends the talk, while a failed join or reply skips only that step.
                    if (UnityEngine.Random.value > st.Chance) { if (!isJoin && !reply) break; continue; }
                    int to = reply ? join : st.To;
                    // Steps naming a raven the list lacks, or a raven talking to itself, are
                    // skipped.
                    if (st.Who >= whos.Count || to < 0 || to >= whos.Count || to == st.Who) continue;

                    Patterns.ThreadWant = want;
                    string line = null;
                    // Up to four tries for a line that does not echo earlier ones; after the
                    // fourth the last try is kept even if it echoes.
                    for (int a = 0; a < 4; a++)
                    {
                        line = Compose(dir, whos[st.Who], whos[to], st.Tag, boss);
                        if (string.IsNullOrEmpty(line) || !Echoes(line, said)) break;
                    }
                    // An empty mandatory line (open or reply) cancels the whole conversation; an
                    // optional one is skipped.
                    if (string.IsNullOrEmpty(line)) { if (st.Chance >= 1f) return null; continue; }
                    // ThreadNext always moves the thread on, while ThreadGot only sets it when no
                    // thread is chosen yet.
                    if (Patterns.ThreadNext != null) want = Patterns.ThreadNext;
                    else if (want == null && Patterns.ThreadGot != null) want = Patterns.ThreadGot;
                    lines.Add(new Line { Who = st.Who, To = to, Text = line });
                    said.Add(line);
                    if (isJoin) join = st.Who;
                }
            }
            finally { Patterns.ThreadWant = null; _gossip = false; }
            // Fewer than two lines means no conversation.
            return lines.Count >= 2 ? lines : null;
        }

        // фраза ворона, з ім'ям того, до кого йдеться, і його ворона
        static string Compose(string dir, Who s, Who to, string tag, Dictionary<string, string> boss)
        {
            // Copies the boss map so per-line keys are not written into the shared one.
            var lv = new Dictionary<string, string>(boss);
            lv["name"]   = s.P.GetPlayerName();
            lv["friend"] = to.P.GetPlayerName();
            lv["raven"]  = Nicks.Name(to.P, to.Munin);
            lv["addr"]   = Nicks.Call(to.P, to.Munin);
            lv["me"]     = Nicks.Name(s.P, s.Munin);
            lv["kin"]    = Plugin.RavenName(to.Munin);
            // Gossip keys about the speaker start with g_my_, those about the addressee with
            // g_their_.
            if (_gossip)
            {
                Gossip.Fill(lv, s.P, s.Munin, "g_my_", dir);
                Gossip.Fill(lv, to.P, to.Munin, "g_their_", dir);
            }
            return Composer.ComposeCross(dir, s.Munin, tag, s.Level,
                                         Grammar.Female(s.P), Grammar.Female(to.P), lv,
                                         Voice.CodeOn(s.P, s.Munin), false);
        }

        // чи повторює рядок три слова поспіль із уже сказаного
        static bool Echoes(string line, List<string> said)
        {
            // Compares word trigrams padded with spaces, so only whole words match. Example: "The
            // fire is warm" against said "by the fire is" matches " the fire is ". Lines under
            // three words never echo.
            var w = Words(line);
            for (int i = 0; i + 2 < w.Length; i++)
            {
                string g = " " + w[i] + " " + w[i + 1] + " " + w[i + 2] + " ";
                foreach (var s in said)
                    if ((" " + string.Join(" ", Words(s)) + " ").Contains(g)) return true;
            }
            return false;
        }

        /// <summary>
        /// Lowercases and keeps only letters and both apostrophe forms; digits and punctuation
        /// become separators.
        /// </summary>
        static string[] Words(string s)
        {
            var b = new StringBuilder(s.Length);
            string low = s.ToLowerInvariant();
            for (int i = 0; i < low.Length; i++)
            {
                char c = low[i];
                b.Append(char.IsLetter(c) || c == '\'' || c == '’' ? c : ' ');
            }
            return b.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // чи може цей ворон зараз говорити
        internal static bool CanTalk(Player o, bool munin) => Can(o, munin);

        // хто з двох гравців починає розмову: менший ID, а з манекеном — завжди ми
        internal static bool Decides(Player me, Player other)
        {
            // Equal IDs make both sides false, so neither starts.
            if (Dummy.Is(other)) return true;
            return me.GetPlayerID() < other.GetPlayerID();
        }

        // одна фраза ворона до іншого, з заданою ниткою розмови
        internal static string Say(Who s, Who to, string tag, string thread)
        {
            // Sets the thread only for this one line and clears it afterwards.
            if (Plugin.Instance == null) return null;
            Patterns.ThreadWant = thread;
            try   { return Compose(Plugin.Instance.PhraseDir, s, to, tag, NoBoss); }
            finally { Patterns.ThreadWant = null; }
        }

        // скільки разів цей гравець говорив із тим
        internal static int TalksWith(Player p, Player o) => Talks(p, o);

        // готова розмова: надіслати всім і показати тут
        internal static void Script(string kind, List<Who> whos, List<Line> lines)
        {
            // Shows nothing unless there are at least two lines.
            if (whos == null || lines == null || lines.Count < 2) return;
            Send(kind, whos, lines);
            Play(kind, whos, lines);
        }

        // ---------- RPC: усі бачать і чують ----------

        internal static void Register()
        {
            // Must run once the routed RPC instance exists, or OnTalk never receives anything.
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnTalk);
        }

        // відправляємо вид розмови, хто її почав, ворона кожного (ZDOID і котрий) і рядки
        static void Send(string kind, List<Who> whos, List<Line> lines)
        {
            // The order written here (kind, starter ID, raven count, each raven's ZDOID and munin
            // bool, line count, each line's who, to and text) must match the reading order in
            // OnTalk.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);  // хто почав
            pkg.Write(whos.Count);
            foreach (var w in whos) { pkg.Write(w.P.GetZDOID()); pkg.Write(w.Munin); }
            pkg.Write(lines.Count);
            foreach (var l in lines) { pkg.Write(l.Who); pkg.Write(l.To); pkg.Write(l.Text); }
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        }

        static void OnTalk(long sender, ZPackage pkg)
        {
            if (Player.m_localPlayer == null) return;
            // The sender's own packet is skipped by session ID, because Play already ran for it.
            if (sender == ZDOMan.GetSessionID()) return;   // свою розмову вже показали в Play
            try
            {
                string kind = pkg.ReadString();
                long started = pkg.ReadLong();
                // Unknown kinds are rejected before anything else is read.
                if (!Scenes.Contains(kind)) return;
                // Counts are capped so a packet cannot build an oversized conversation.
                int n = Mathf.Min(pkg.ReadInt(), MaxRavens);
                var whos = new List<Who>();
                for (int i = 0; i < n; i++)
                {
                    var id = pkg.ReadZDOID();
                    bool munin = pkg.ReadBool();
                    Player p = null;
                    foreach (var o in Player.GetAllPlayers())
                        if (o != null && o.GetZDOID() == id) { p = o; break; }
                    whos.Add(new Who { P = p, Munin = munin });
                }
                int m = Mathf.Min(pkg.ReadInt(), MaxLines);
                var lines = new List<Line>();
                for (int i = 0; i < m; i++)
                    lines.Add(new Line
                    {
                        Who  = pkg.ReadInt(),
                        To   = pkg.ReadInt(),
                        Text = Clean(pkg.ReadString())
                    });
                // If any raven's owner is not loaded, or any index or text is invalid, the whole
                // talk is dropped.
                foreach (var w in whos) if (w.P == null) return;    // когось не знайшли — мовчимо
                foreach (var l in lines)
                    if (l.Who < 0 || l.Who >= whos.Count
                     || l.To  < 0 || l.To  >= whos.Count || l.Text.Length == 0) return;
                if (lines.Count < 2) return;
                // ми самі щойно почали розмову з кимось із них, і наш ID менший — лишаємо свою
                if (Time.time - _startedAt < 3f && started > Player.m_localPlayer.GetPlayerID())
                    foreach (var w in whos) if (Started.Contains(w.P)) return;
                Play(kind, whos, lines);
            }
            catch (Exception e) { Log("Ravens' talk could not be read: " + e.Message); }
        }

        // прибрати розмітку й обрізати задовгий текст
        internal static string Clean(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            // Removing angle brackets stops received text from forming markup tags in the bubbles.
            t = t.Replace("<", "").Replace(">", "").Trim();
            return t.Length > MaxText ? t.Substring(0, MaxText) : t;
        }

        // показати розмову бульбашками; якщо ми в ній — запам'ятати, з ким говорили
        static void Play(string kind, List<Who> whos, List<Line> lines)
        {
            var me = Player.m_localPlayer;
            if (me == null || lines.Count == 0) return;
            // Distance is measured to the average position of all participants; beyond 100 m
            // nothing is shown.
            Vector3 at = Vector3.zero;
            foreach (var w in whos) at += w.P.transform.position;
            at /= whos.Count;
            float dist = Vector3.Distance(me.transform.position, at);
            if (dist > 100f) return;
            bool localInvolved = false;
            var others = new List<long>();
            var close  = new List<Player>();
            // Collects each other player once, even when both of their ravens take part.
            foreach (var w in whos)
            {
                if (w.P == me) { localInvolved = true; continue; }
                if (others.Contains((long)w.P.GetPlayerID())) continue;
                others.Add(w.P.GetPlayerID());
                close.Add(w.P);
            }
            // Example: two lines with Pace 3 each give 2 + 2 * (3.6 + 1.2) = 11.6 s.
            float busy = 2f;
            foreach (var l in lines) busy += TalkBubble.Pace(l.Text) * 1.2f + 1.2f;
            List<long> keep = null;
            if (localInvolved)
            {
                Met(me, close);
                // Lists the other players whose raven name has reached at least the Called kind.
                keep = new List<long>();
                foreach (var w in whos)
                {
                    if (w.P == me) continue;
                    if (!Nicks.Of(w.P, w.Munin, out _, out _, out var nk) || nk < Nicks.Kind.Called)
                        continue;
                    if (!keep.Contains(w.P.GetPlayerID())) keep.Add(w.P.GetPlayerID());
                }
                // Called once for each local raven taking part, and only when some other player
                // took part too.
                foreach (var w in whos)
                    if (w.P == me && others.Count > 0) Nicks.OnTalk(me, w.Munin, others, keep);
                _lastCross = Time.time;
                Director.Spoke(kind == "fire" ? Director.Voice.Fireside : Director.Voice.Private, busy);
                // з цими гравцями вже поговорили — привітання більше не винні
                foreach (long id in others) { Owed.Remove(id); PassTalk.Shared(id); }
                // A boss talk started by someone else still clears the local pending boss talk.
                if (kind == "boss") { _boss = null; _bossUntil = -1f; RavenTalk.Forget("boss"); }
            }
            else if (dist < HearRange) Cozy.Quiet(busy);
            // Any client within 40 m, taking part or not, waits until the talk ends before
            // starting its own.
            if (dist < ApartRange) _busyUntil = Time.time + busy;
            CrossBubble.Play(whos, lines, localInvolved);
        }

        // показати розмову заданого виду: з гравцем поруч або своїми двома воронами
        internal static string Force(Player p, string kind)
        {
            if (p == null) return "Нема гравця.";
            if (!Scenes.Contains(kind)) return "Види: intro, greet, pals, boss, fire, rename.";
            // A boss kind without a pending token uses a fixed default token.
            string boss = kind == "boss" ? (string.IsNullOrEmpty(_boss) ? "$enemy_eikthyr" : _boss) : null;
            var other = Nearest(p, BossRange);
            // With nobody within 30 m, the talk is shown with the player's own two ravens, which
            // both need to be available.
            if (other == null)
            {
                var solo = new List<Who>();
                Add(solo, p);
                if (solo.Count < 2) return "Поруч нема гравця з воронами, а для показу самому потрібні обидва твої ворони на плечах.";
                var same = Make(kind, solo, boss);
                if (same == null) return "Не склалося: нема фраз для «" + kind + "».";
                // Still sent and played like any other talk, so nearby clients see it too.
                Send(kind, solo, same);
                Play(kind, solo, same);
                return "Показ розмови «" + kind + "» твоїми воронами (поруч нікого).";
            }
            // The opening side is chosen by a coin flip, as in a normal meeting.
            if (!Start(p, other, kind, boss, BossRange, ((UnityEngine.Random.value < 0.5f))))
                return "Не склалося: ворони не на плечах або нема фраз.";
            return "Розмова «" + kind + "» з " + other.GetPlayerName() + ".";
        }

        static void Log(string s)
        {
            // Messages are dropped when the plugin instance is missing.
            if (Plugin.Instance != null) Plugin.Instance.Log(s);
        }
    }
}
