/*
 * Runs a chase game between the ravens of two players over routed RPCs. Invite sends an
 * invitation, OnInvite shows it, and Accept or Decline answers it; OnAnswer on the inviter's
 * client then rolls the length, first chaser, shape, give and direction and broadcasts the start.
 * Every client that receives the start keeps a Game in the shared Games dictionary, with the
 * inviter in slot 0 as host. Tick, run with the local player, lapses invitations and on the host
 * ends games when a player is gone, dead, too far, recalled or out of time. Catches and endings
 * come only from the host and are applied when their broadcast arrives, after which OnEnd records
 * the result, changes the bond and may pay coins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// A chase game between the ravens of two players. One player invites, the other
    /// answers, and the inviter's client hosts the game: it counts the catches, ends the
    /// game and sends the results. Each side then records the match, strengthens the bond
    /// and may get a coin reward for a win.
    internal static class JointPlay
    {
        /// <summary>
        /// One chase as each client that received its start keeps it. Slot 0 is the inviter, who
        /// hosts, and slot 1 the invited player; every two-element array holds one value per slot.
        /// </summary>
        internal sealed class Game
        {
            /// <summary>
            /// Ten hex characters from a fresh Guid rolled by the host; it is the key in Games and
            /// the first field of every game packet.
            /// </summary>
            public string Id;
            public readonly long[] Pid = new long[2];
            public readonly bool[] Munin = new bool[2];
            public readonly string[] Name = new string[2];
            /// <summary>
            /// Set only from the host's catch and end packets, each clamped to 0..99.
            /// </summary>
            public readonly int[] Score = new int[2];
            /// <summary>
            /// Length of the game, clamped to 30..300 on arrival; the host ends the game once this
            /// much time has passed since StartedAt.
            /// </summary>
            public float Seconds;
            /// <summary>
            /// Only shape 0 can ever get a give; see Give.
            /// </summary>
            public int Give = -1; // the slot the give goes to this round; -1 = none
            /// <summary>
            /// Each bird's SpeedOf, taken once when the start arrives.
            /// </summary>
            public readonly float[] Speed = new float[2];
            /// <summary>
            /// Local time the start packet arrived; every elapsed-time check in Tick and OnEnd
            /// counts from it.
            /// </summary>
            public float StartedAt;
            public readonly float[] Phase = new float[2];
            /// <summary>
            /// Both cleared by Round at the start of each round.
            /// </summary>
            public readonly bool[] PhaseOn = new bool[2];
            /// <summary>
            /// Slot that chases this round; after a catch the catcher runs, so this becomes the
            /// other slot.
            /// </summary>
            public int Chaser;
            /// <summary>
            /// Always 1 or -1; flipped on every catch.
            /// </summary>
            public float Dir = 1f;
            public float Ring = 7f;
            public float RingNow = 3.5f;
            public int Shape;
            public bool Ended;
            /// <summary>
            /// Peer that sent the start; catch and end packets from any other peer are dropped.
            /// </summary>
            public long HostPeer;
            /// <summary>
            /// When the current round began; pushed far into the future while a catch is on its
            /// way, which is what Pending tests.
            /// </summary>
            public float SwappedAt;
            public readonly Vector3[] Pos = new Vector3[2];
            public readonly Vector3[] Vel = new Vector3[2];
            public readonly float[] Seen = new[] { -100f, -100f };
            /// The birds as their owners' clients last sent them, and when.
            public readonly Vector3[] NetPos = new Vector3[2];
            public readonly Vector3[] NetVel = new Vector3[2];
            /// <summary>
            /// Starts at -100 so Heard is false until the first flight packet for that slot
            /// arrives.
            /// </summary>
            public readonly float[] NetAt = new[] { -100f, -100f };
            /// <summary>
            /// Shared by both slots, so Send throttles per game rather than per bird.
            /// </summary>
            public float SentAt = -100f;
            /// When the ring is next fitted to walls and roof.
            public float LookAt;
            /// <summary>
            /// Target extra height from ChasePlan.RoofLift; LiftNow eases toward it in Breathe.
            /// </summary>
            public float Lift;
            public float LiftNow;
            private readonly Player[] _p = new Player[2];
            /// <summary>
            /// Frame number of the last Breathe, so a second call within the same frame does
            /// nothing and the easing is not applied twice.
            /// </summary>
            private int _breathed = -1;

            /// <summary>
            /// True while the owner's last flight packet for this slot is under FlyFresh seconds
            /// old; with 1.5 s, a packet heard at t=10 keeps the bird heard until just before
            /// t=11.5.
            /// </summary>
            internal bool Heard(int slot) { return Time.time - NetAt[slot] < FlyFresh; }

            /// <summary>
            /// Returns the cached player of a slot while it still carries that slot's id, otherwise
            /// searches all players again; null when that player is not loaded here.
            /// </summary>
            internal Player P(int i)
            {
                // Unity's overloaded null check also treats a destroyed player as null, so a
                // despawned player forces a fresh search.
                if (_p[i] != null && _p[i].GetPlayerID() == Pid[i])
                {
                    return _p[i];
                }
                _p[i] = null;
                foreach (Player o in Player.GetAllPlayers())
                {
                    if (o != null && o.GetPlayerID() == Pid[i])
                    {
                        _p[i] = o;
                        break;
                    }
                }
                return _p[i];
            }

            /// <summary>
            /// Slot 0 is checked first; -1 means the player is not in this game.
            /// </summary>
            internal int SlotOf(long pid)
            {
                return Pid[0] == pid ? 0 : Pid[1] == pid ? 1 : -1;
            }

            /// <summary>
            /// True only on the client of slot 0, the inviter, which counts catches and sends the
            /// end.
            /// </summary>
            internal bool Host
            {
                get
                {
                    Player me = Player.m_localPlayer;
                    return me != null && me.GetPlayerID() == Pid[0];
                }
            }

            /// <summary>
            /// Midpoint of the two players; returns false with mid at zero when either one is not
            /// loaded.
            /// </summary>
            internal bool Middle(out Vector3 mid)
            {
                Player a = P(0), b = P(1);
                mid = Vector3.zero;
                if (a == null || b == null)
                {
                    return false;
                }
                mid = (a.transform.position + b.transform.position) * 0.5f;
                return true;
            }

            /// Starts a new round.
            internal void Round()
            {
                // Rounds are timed from SwappedAt; setting it to now also clears Pending.
                SwappedAt = Time.time;
                PhaseOn[0] = PhaseOn[1] = false;
            }

            /// The flattened line between the two players, or forward when they stand together.
            internal Vector3 Axis()
            {
                Player a = P(0), b = P(1);
                Vector3 d = a != null && b != null ? b.transform.position - a.transform.position : Vector3.forward;
                d.y = 0f;
                // A squared length under 0.25, that is less than half a unit apart on the flat,
                // gives no usable direction, so forward is returned.
                return d.sqrMagnitude > 0.25f ? d.normalized : Vector3.forward;
            }
            /// <summary>
            /// True only while HostCaught's value of now plus 1000 stands; OnStart's now plus 1.5
            /// and Round's now stay far below the 100 second margin.
            /// </summary>
            internal bool Pending { get { return SwappedAt > Time.time + 100f; } }

            /// Fits the ring to walls and roof around the middle every three seconds and
            /// eases the current ring and lift toward it.
            internal void Breathe(Vector3 mid, float dt)
            {
                if (_breathed == Time.frameCount)
                {
                    return;
                }
                _breathed = Time.frameCount;
                // The raycasts run at most once every three seconds, while the easing below runs
                // on every call.
                if (Time.time >= LookAt)
                {
                    LookAt = Time.time + 3f;
                    // The wanted size cycles with shape and total score: shape 2 with scores 2 and
                    // 1 gives 0.74 + 0.63 = 1.37, repeated to 0.37, so 37% of the way from RingMin
                    // to RingMax.
                    float want = Mathf.Lerp(ChasePlan.RingMin, ChasePlan.RingMax,
                        Mathf.Repeat(Shape * 0.37f + (Score[0] + Score[1]) * 0.21f, 1f));
                    float fit = want;
                    Lift = ChasePlan.RoofLift(mid, want);
                    // Rays start at the height the birds fly, roof lift included.
                    Vector3 mouth = mid + Vector3.up * (ChasePlan.Height + Lift);
                    RaycastHit hit;
                    // Eight flat rays, one every 45 degrees; any wall closer than want plus 1.5
                    // shrinks the ring to leave 1.5 units of clearance from it.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 far = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                        if (Physics.Raycast(mouth, far, out hit, want + 1.5f, RavenMotor.Mask, QueryTriggerInteraction.Ignore))
                        {
                            fit = Mathf.Min(fit, hit.distance - 1.5f);
                        }
                    }
                    // RingTight is the floor, so a cramped spot never shrinks the ring below it.
                    Ring = Mathf.Max(ChasePlan.RingTight, fit);
                }
                // The ring eases by 1.2 units per second and the lift by ChasePlan.LiftSpeed, so
                // changes never jump.
                RingNow = Mathf.MoveTowards(RingNow, Ring, dt * 1.2f);
                LiftNow = Mathf.MoveTowards(LiftNow, Lift, dt * ChasePlan.LiftSpeed);
            }
        }

        /// <summary>
        /// An invitation sent, received or just accepted; Until is the time it lapses.
        /// </summary>
        private sealed class Ask
        {
            public string Id;
            public long Pid;
            public string Name;
            public bool Munin;
            public float Until;
        }

        /// <summary>
        /// RPC names registered by Register; a packet's field order must match between its sender
        /// and its handler.
        /// </summary>
        private const string InviteRpc = "RavenWatch_JInvite";
        private const string AnswerRpc = "RavenWatch_JAnswer";
        private const string StartRpc = "RavenWatch_JStart";
        private const string CatchRpc = "RavenWatch_JCatch";
        private const string EndRpc = "RavenWatch_JEnd";
        private const string LeftRpc = "RavenWatch_JLeft";
        private const string FlyRpc = "RavenWatch_JFly";
        /// <summary>
        /// Tunables read where used; distances are in world units and times in seconds of
        /// Time.time.
        /// </summary>
        internal static float InviteSeconds = 20f;
        /// <summary>
        /// Beyond this distance Accept refuses and the host ends a running game as far.
        /// </summary>
        internal static float MaxApart = 25f;
        internal static float ChaseMin = 90f;
        internal static float ChaseMax = 150f;
        /// <summary>
        /// Invite refuses when the target is farther away than this.
        /// </summary>
        internal static float StartRange = 20f;
        internal static float CoinChance = 0.4f;
        internal static float FriendGain = 5f;
        /// <summary>
        /// Every game whose start this client kept, including games it only watches; ended games
        /// stay until the next Prune.
        /// </summary>
        private static readonly Dictionary<string, Game> Games = new Dictionary<string, Game>();
        /// <summary>
        /// Scratch list so Prune never removes from Games while enumerating it.
        /// </summary>
        private static readonly List<string> Gone = new List<string>();
        /// <summary>
        /// Snapshot of Games for Tick, so the dictionary may change while the games are processed.
        /// </summary>
        private static readonly List<Game> Ticking = new List<Game>();
        /// <summary>How long a refused inviter is answered "no" without asking.</summary>
        internal static float QuietSeconds = 30f;
        /// <summary>
        /// _out is the invitation this client sent, _in the one it received, and _accepted the
        /// received one it agreed to and now waits to see started.
        /// </summary>
        private static Ask _out, _in, _accepted;
        private static bool _acceptedMunin;
        private static long _quietPid;
        private static float _quietUntil;
        /// <summary>
        /// Peer that sent _in; every answer to it goes back there.
        /// </summary>
        private static long _inPeer;
        /// <summary>
        /// Keys for the per-rival ledger on the raven's item and for the day;count of coin rewards
        /// on the player.
        /// </summary>
        internal const string RecordKey = "RavenWatch_chases";
        internal const string CoinsKey = "RavenWatch_chaseCoins";
        // The give goes only to the faster bird when it runs, and only when the two
        // speeds differ enough.
        internal static float GiveChance = 0.3f;
        /// <summary>
        /// Minimum speed difference, measured as a fraction of the slower bird's speed.
        /// </summary>
        internal static float GiveGap = 0.08f;
        internal static int CoinMin = 30;
        internal static int CoinMax = 100;
        /// <summary>
        /// Coin rewards allowed per in-game day.
        /// </summary>
        internal static int CoinsPerDay = 3;
        /// <summary>
        /// Most rival entries kept in one ledger.
        /// </summary>
        private const int RecordMax = 40;

        /// <summary>How often a bird's flight is sent, how long it counts as fresh and
        /// how far away players receive it.</summary>
        internal static float FlyEvery = 0.1f;
        internal static float FlyFresh = 1.5f;
        internal static float FlyRange = 100f;

        /// <summary>
        /// Decides whether this round's runner gets a give: only in shape 0, only when the runner
        /// is the faster bird, and only when the speeds differ by at least GiveGap of the slower
        /// one. With speeds 10 and 9 the gap is 1/9, about 0.11, so a running slot 0 gets it with
        /// chance GiveChance; with 10 and 9.5 the gap is about 0.053 and nobody does.
        /// </summary>
        private static int Give(Player a, bool ma, Player b, bool mb, int shape, int runner)
        {
            if (shape != 0 || a == null || b == null)
            {
                return -1;
            }
            float sa = SpeedOf(a, ma), sb = SpeedOf(b, mb);
            // Max(0.1, ...) keeps the division finite when a speed is zero.
            if (Mathf.Abs(sa - sb) / Mathf.Max(0.1f, Mathf.Min(sa, sb)) < GiveGap
                || (sa > sb ? 0 : 1) != runner)
            {
                return -1;
            }
            return UnityEngine.Random.value < GiveChance ? runner : -1;
        }

        /// <summary>
        /// Enemy state comes from the bond score between these two birds.
        /// </summary>
        private static bool Enemies(Player me, bool myMunin, Player o, bool theirMunin)
        {
            return Bonds.StateOf(Bonds.PairScore(me, myMunin, o, theirMunin)) == Bonds.State.Enemy;
        }

        /// <summary>
        /// An outgoing invitation blocks another until it lapses or is answered.
        /// </summary>
        internal static bool Waiting { get { return _out != null && Time.time < _out.Until; } }

        /// <summary>
        /// Checks the local player and the target, sends the invitation to the peer owning the
        /// target's player object, and remembers it in _out; the returned text is shown in every
        /// case.
        /// </summary>
        internal static string Invite(Player t, bool myMunin)
        {
            Player me = Player.m_localPlayer;
            if (me == null || t == null)
            {
                return Lang.T("Нема кого кликати.");
            }
            if (!CanPlayWith(t))
            {
                return Lang.F("{0}: нема ворона, що міг би грати.", t.GetPlayerName());
            }
            string why = WhyNot(me, myMunin);
            if (why != null)
            {
                return Plugin.RavenName(myMunin) + ": " + why;
            }
            if (Vector3.Distance(me.transform.position, t.transform.position) > StartRange)
            {
                return Lang.T("Підійди ближче.");
            }
            if (Waiting)
            {
                return Lang.F("Уже чекаєш відповіді від {0}.", _out.Name);
            }
            // When every raven of the other player is an enemy of this one, there is no play.
            bool seen = false, all = true;
            // Holds the last enemy side found, used only for the refusal line.
            bool other = false;
            bool[] sides = new[] { false, true };
            foreach (bool theirs in sides)
            {
                if (Shoulder.ModelOf(t, theirs) != null)
                {
                    seen = true;
                    if (!Enemies(me, myMunin, t, theirs))
                    {
                        all = false;
                    }
                    else
                    {
                        other = theirs;
                    }
                }
            }
            // When the target shows no raven model at all, seen stays false and the invitation
            // still goes out.
            if (seen && all)
            {
                Line(me, myMunin, t, other, "joint_refuse", null);
                return Lang.F("{0} не хоче гратися з воронами гравця {1}.",
                    Plugin.RavenName(myMunin), t.GetPlayerName());
            }
            // Zero means the target has no valid network view, so there is no peer to address.
            long peer = PeerOf(t);
            if (peer == 0 || ZRoutedRpc.instance == null)
            {
                return Lang.T("Не вийшло надіслати.");
            }
            // The inviter waits two seconds longer than the invitee's window so an answer given at
            // the last moment still matches.
            _out = new Ask { Id = Guid.NewGuid().ToString("N").Substring(0, 10),
                Pid = t.GetPlayerID(), Name = t.GetPlayerName(), Munin = myMunin,
                Until = Time.time + InviteSeconds + 2f };
            ZPackage pkg = new ZPackage();
            pkg.Write(_out.Id);
            pkg.Write(me.GetPlayerID());   // who asks
            pkg.Write(me.GetPlayerName());
            pkg.Write(myMunin);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, InviteRpc, pkg);
            return Lang.F("{0} кличе {1} в догонялки. Чекаємо відповіді…", Plugin.RavenName(myMunin), t.GetPlayerName());
        }

        /// <summary>
        /// Handles an invitation on the invited client. It drops one whose sender is not the peer
        /// owning the named player, answers at once when the inviter was refused lately or this
        /// player is dead, busy or without a raven free for the game, and otherwise stores it in
        /// _in and shows it.
        /// </summary>
        private static void OnInvite(long sender, ZPackage pkg)
        {
            string id = pkg.ReadString();
            long pid = pkg.ReadLong();
            string name = Clean(pkg.ReadString());
            bool munin = pkg.ReadBool();
            Player me = Player.m_localPlayer;
            // An invitation carrying the local player's own id, or coming from a peer that does
            // not own that player, is ignored without any answer.
            if (me == null || pid == me.GetPlayerID() || sender != PeerOf(FindPid(pid)))
            {
                return;
            }
            // Refused lately: answer no without asking again.
            if (pid == _quietPid && Time.time < _quietUntil) { Answer(sender, id, false, false, "no"); return; }
            // Busy covers fighting or sleeping as Senses reports them, an own game in progress,
            // and another received invitation that has not lapsed.
            string busy = me.IsDead() ? "dead"
                : (Senses.Ready && (Senses.Fight || Senses.Sleeping)
                || Mine() != null || (_in != null && Time.time < _in.Until)) ? "busy" : null;
            // Either raven may be the one that accepts, so only both being unable counts as
            // noraven.
            bool canFly = WhyNot(me, false) == null || WhyNot(me, true) == null;
            if (busy == null && !canFly)
            {
                busy = "noraven";
            }
            if (busy != null)
            {
                Answer(sender, id, false, false, busy);
                return;
            }
            _in = new Ask { Id = id, Pid = pid, Name = name, Munin = munin, Until = Time.time + InviteSeconds };
            _inPeer = sender;
            RavenBook.ShowInvite(name, munin, InviteSeconds);
            ScreamFx.CawAll(me, munin, munin ? 0.95f : 1.3f, 0.5f);
        }

        /// <summary>
        /// Accepts _in with the chosen raven. It returns text to show on a local problem, and null
        /// once an answer has gone out, whether a yes or an enemy no.
        /// </summary>
        internal static string Accept(bool myMunin)
        {
            Player me = Player.m_localPlayer;
            Ask a = _in;
            if (me == null || a == null || Time.time > a.Until)
            {
                RavenBook.HideInvite();
                return Lang.T("Запрошення вже минуло.");
            }
            string why = WhyNot(me, myMunin);
            if (why != null)
            {
                return Plugin.RavenName(myMunin) + ": " + why;
            }
            Player t = FindPid(a.Pid);
            // A player out of reach is answered as a refusal with reason far, which also clears
            // _in.
            if (t == null || Vector3.Distance(t.transform.position, me.transform.position) > MaxApart)
            {
                Decline("far");
                return Lang.T("Гравець надто далеко.");
            }
            // _in is cleared before the bond check, so an enemy refusal also uses up the
            // invitation.
            _in = null;
            RavenBook.HideInvite();
            if (Enemies(me, myMunin, t, a.Munin))
            {
                Line(me, myMunin, t, a.Munin, "joint_refuse", null);
                Answer(_inPeer, a.Id, false, myMunin, "enemy");
                return null;
            }
            // The start must arrive within 15 seconds and name this same raven, or OnStart ignores
            // it.
            _accepted = a;
            _accepted.Until = Time.time + 15f;
            _acceptedMunin = myMunin;
            Answer(_inPeer, a.Id, true, myMunin, "");
            return null;
        }

        /// <summary>
        /// Clears _in and sends a refusal; only reason no starts the quiet period, so time and far
        /// do not.
        /// </summary>
        internal static void Decline(string why)
        {
            Ask a = _in;
            _in = null;
            RavenBook.HideInvite();
            if (a != null)
            {
                if (why == "no")
                {
                    _quietPid = a.Pid;
                    _quietUntil = Time.time + QuietSeconds;
                }
                Answer(_inPeer, a.Id, false, false, why ?? "no");
            }
        }

        /// <summary>
        /// Reports the pending received invitation and its seconds left; false once it has lapsed,
        /// even while _in is still set.
        /// </summary>
        internal static bool Invited(out string name, out bool munin, out float left)
        {
            name = _in != null ? _in.Name : "";
            munin = _in != null && _in.Munin;
            left = _in != null ? _in.Until - Time.time : 0f;
            return _in != null && left > 0f;
        }

        /// <summary>
        /// Writes id, yes, munin, why and its own player id in the order OnAnswer reads them; a
        /// zero peer or missing RPC instance sends nothing.
        /// </summary>
        private static void Answer(long peer, string id, bool yes, bool munin, string why)
        {
            if (ZRoutedRpc.instance == null || peer == 0)
            {
                return;
            }
            Player me = Player.m_localPlayer;
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(yes);
            pkg.Write(munin);
            pkg.Write(why ?? "");
            pkg.Write(me != null ? me.GetPlayerID() : 0L);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, AnswerRpc, pkg);
        }

        /// <summary>
        /// Runs on the inviter. It takes an answer only when it matches _out's id and player and
        /// comes from that player's peer. A no becomes a message chosen by its reason; a yes rolls
        /// the game and broadcasts the start with the inviter in slot 0.
        /// </summary>
        private static void OnAnswer(long sender, ZPackage pkg)
        {
            string id = pkg.ReadString();
            bool yes = pkg.ReadBool();
            // Which raven of the answering player plays.
            bool theirMunin = pkg.ReadBool();
            string why = pkg.ReadString();
            long pid = pkg.ReadLong();
            Player me = Player.m_localPlayer;
            Ask a = _out;
            if (me == null || a == null || a.Id != id || a.Pid != pid || sender != PeerOf(FindPid(pid)))
            {
                return;
            }
            // Any matching answer uses up the invitation, yes or no.
            _out = null;
            if (!yes)
            {
                string msg = why == "enemy"
                    ? Lang.F("Ворон гравця {0} не хоче гратися з твоїм.", a.Name)
                    : why == "busy" || why == "dead" ? Lang.F("{0} зараз не до догонялок.", a.Name)
                    : why == "noraven" ? Lang.F("У {0} нема вільного ворона.", a.Name)
                    : why == "far" ? Lang.F("{0} надто далеко.", a.Name)
                    : Lang.F("{0}: ні, без догонялок.", a.Name);
                me.Message(MessageHud.MessageType.Center, msg);
                return;
            }
            Player t = FindPid(pid);
            // The inviter's own raven is checked again, since it may have taken up something else
            // while waiting.
            string h = WhyNot(me, a.Munin);
            if (t == null || h != null)
            {
                me.Message(MessageHud.MessageType.Center, h != null ? Plugin.RavenName(a.Munin) + ": " + h : Lang.T("Гравця вже нема поруч."));
                return;
            }
            ZPackage start = new ZPackage();
            start.Write(Guid.NewGuid().ToString("N").Substring(0, 10));
            start.Write(me.GetPlayerID());
            start.Write(me.GetPlayerName());
            start.Write(a.Munin);
            start.Write(pid);
            start.Write(a.Name);
            start.Write(theirMunin);
            // A random float between ChaseMin and ChaseMax; OnStart clamps it to 30..300.
            start.Write(UnityEngine.Random.Range(ChaseMin, ChaseMax));
            int chaser = UnityEngine.Random.value < 0.5f ? 0 : 1;
            // Unity's integer Range excludes the upper bound, so shapes 0 to 3.
            int shape = UnityEngine.Random.Range(0, 4);
            start.Write(chaser);
            start.Write(shape);
            // The first round's runner is the slot that does not chase.
            start.Write(Give(me, a.Munin, t, theirMunin, shape, 1 - chaser));
            start.Write(UnityEngine.Random.value < 0.5f ? 1f : -1f);
            if (ZRoutedRpc.instance != null)
            {
                // Peer 0 sends to everybody, the inviter's own client included, so the host builds
                // its Game in OnStart like every other client.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, StartRpc, start);
            }
        }

        /// <summary>
        /// Builds a Game from the start broadcast on every client. The packet must come from the
        /// peer owning slot 0, and that player must be within 120 units of the local one; the
        /// invited client also needs a matching recent acceptance. Watchers only store the game,
        /// while players hand their raven the game as order 14 and report cannot when that fails.
        /// </summary>
        private static void OnStart(long sender, ZPackage pkg)
        {
            // The whole packet is read before any check, since the optional direction sits at its
            // end.
            Game g = new Game();
            g.Id = pkg.ReadString();
            g.Pid[0] = pkg.ReadLong();
            g.Name[0] = Clean(pkg.ReadString());
            g.Munin[0] = pkg.ReadBool();
            g.Pid[1] = pkg.ReadLong();
            g.Name[1] = Clean(pkg.ReadString());
            g.Munin[1] = pkg.ReadBool();
            g.Seconds = Mathf.Clamp(pkg.ReadSingle(), 30f, 300f);
            g.Chaser = Mathf.Clamp(pkg.ReadInt(), 0, 1);
            g.Shape = Mathf.Clamp(pkg.ReadInt(), 0, 3);
            g.Give = Mathf.Clamp(pkg.ReadInt(), -1, 1);
            g.StartedAt = Time.time;
            g.Round();
            // The first round starts 1.5 seconds after the start arrives.
            g.SwappedAt += 1.5f;

            // A packet without the direction gets one rolled here.
            g.Dir = pkg.GetPos() < pkg.Size() ? (pkg.ReadSingle() < 0f ? -1f : 1f) : (UnityEngine.Random.value < 0.5f ? 1f : -1f);
            g.HostPeer = sender; // only the host may send catches and the end
            Player me = Player.m_localPlayer;
            // A second start for a game already held is ignored.
            if (me == null || Games.ContainsKey(g.Id))
            {
                return;
            }
            Player owner = g.P(0);
            if (owner == null || sender != PeerOf(owner) || Vector3.Distance(owner.transform.position, me.transform.position) > 120f)
            {
                return;
            }
            int slot = g.SlotOf(me.GetPlayerID());
            if (slot == 1) // the invited side plays only a game it has just accepted
            {
                Ask ok = _accepted;
                // Checks the inviter's id, the 15 second window, and that the raven named in the
                // start is the one that accepted.
                if (ok == null || ok.Pid != g.Pid[0] || Time.time > ok.Until || _acceptedMunin != g.Munin[1])
                {
                    return;
                }
                _accepted = null;
            }
            // Ended games are dropped before the new one is added.
            Prune();
            Games[g.Id] = g;
            for (int i = 0; i < 2; i++)
            {
                g.Speed[i] = SpeedOf(g.P(i), g.Munin[i]);
            }
            // Watchers stop here, with the game stored but no order and no line.
            if (slot < 0)
            {
                return;
            }
            // The play is given to the bird as an order for the length of the game.
            if (!Orders.GiveFor(me, g.Munin[slot], 14, g.Seconds + 10f))
            {
                // On the host Left calls End directly; on the guest it reports cannot to the host.
                Left(g, "cannot");
                return;
            }
            Player friend = g.P(1 - slot);
            if (friend != null)
            {
                Line(me, g.Munin[slot], friend, g.Munin[1 - slot], "joint_start", null);
            }
        }

        /// <summary>
        /// Removes every ended game from Games, going through the Gone list so the dictionary is
        /// not changed while enumerated.
        /// </summary>
        private static void Prune()
        {
            Gone.Clear();
            foreach (KeyValuePair<string, Game> kv in Games)
            {
                if (kv.Value.Ended)
                {
                    Gone.Add(kv.Key);
                }
            }
            foreach (string id in Gone)
            {
                Games.Remove(id);
            }
        }

        /// <summary>
        /// Called on the host when a catch happens. It leaves the scores untouched, broadcasts the
        /// new scores, next shape and give, and leaves the round pending until its own broadcast
        /// returns through OnCatch. The catcher is passed as the runner for the give because the
        /// catcher runs next round.
        /// </summary>
        internal static void HostCaught(Game g, int catcher)
        {
            if (g == null || g.Ended || !g.Host)
            {
                return;
            }
            g.SwappedAt = Time.time + 1000f; // pending until the catch comes back
            int shape = ChasePlan.NextShape(g.Shape);
            if (ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(g.Id);
                pkg.Write(catcher);
                pkg.Write(g.Score[0] + (catcher == 0 ? 1 : 0));
                pkg.Write(g.Score[1] + (catcher == 1 ? 1 : 0));
                pkg.Write(shape);
                pkg.Write(Give(g.P(0), g.Munin[0], g.P(1), g.Munin[1], shape, catcher));
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, CatchRpc, pkg);
            }
        }

        /// <summary>
        /// Applies a catch from the host on every client holding the game: scores, the other slot
        /// as chaser, shape, give, a flipped direction and a new round. The two players then get a
        /// score message, and a line from the catcher's side always and from the caught side in 35%
        /// of catches.
        /// </summary>
        private static void OnCatch(long sender, ZPackage pkg)
        {
            string id = pkg.ReadString();
            int catcher = Mathf.Clamp(pkg.ReadInt(), 0, 1);
            int s0 = Mathf.Clamp(pkg.ReadInt(), 0, 99);
            int s1 = Mathf.Clamp(pkg.ReadInt(), 0, 99);
            int shape = Mathf.Clamp(pkg.ReadInt(), 0, 3);
            int give = Mathf.Clamp(pkg.ReadInt(), -1, 1);
            Game g;
            if (!Games.TryGetValue(id, out g) || g.Ended || sender != g.HostPeer)
            {
                return;
            }
            g.Score[0] = s0;
            g.Score[1] = s1;
            g.Chaser = 1 - catcher; // the catcher runs next round
            g.Shape = shape;
            g.Give = give;
            g.Dir = -g.Dir;
            g.Round();

            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }
            int slot = g.SlotOf(me.GetPlayerID());
            if (slot < 0)
            {
                return;
            }
            Player other = g.P(1 - slot);
            Dictionary<string, string> x = new Dictionary<string, string>();
            // The score is written from the local side first, for example 3:2 when this bird has
            // 3.
            x["score"] = g.Score[slot] + ":" + g.Score[1 - slot];
            if (slot == catcher)
            {
                if (other != null)
                {
                    Line(me, g.Munin[slot], other, g.Munin[1 - slot], "joint_catch", x);
                }
            }
            else if (other != null && UnityEngine.Random.value < 0.35f)
            {
                Line(me, g.Munin[slot], other, g.Munin[1 - slot], "joint_caught", x);
            }
            me.Message(MessageHud.MessageType.TopLeft, Lang.F("Догонялки: {0} {1} — {2} {3}",
                Plugin.RavenName(g.Munin[slot]), g.Score[slot], g.Score[1 - slot], g.Name[1 - slot]));
        }

        /// <summary>
        /// The local player leaves a game. On the host the game simply ends with the reason;
        /// otherwise the reason goes to the host's peer, and nothing is sent when that peer is
        /// unknown.
        /// </summary>
        private static void Left(Game g, string why)
        {
            Player me = Player.m_localPlayer;
            if (g == null || me == null)
            {
                return;
            }
            if (g.Host)
            {
                End(g, why); // the host leaving ends the game for both
                return;
            }
            Player host = g.P(0);
            long peer = PeerOf(host);
            if (peer == 0 || ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(g.Id);
            pkg.Write(why);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, LeftRpc, pkg);
        }

        /// <summary>
        /// Only the host acts, and only on a packet from the guest's peer; any reason except cannot
        /// becomes left.
        /// </summary>
        private static void OnLeft(long sender, ZPackage pkg)
        {
            string id = pkg.ReadString();
            string why = pkg.ReadString();
            Game g;
            if (Games.TryGetValue(id, out g) && !g.Ended && g.Host && sender == PeerOf(g.P(1)))
            {
                End(g, why == "cannot" ? why : "left");
            }
        }

        /// <summary>
        /// Broadcasts the final scores and reason without marking anything; Ended is set in OnEnd
        /// on every client, the host's included. An empty reason means the game ran its full time.
        /// </summary>
        private static void End(Game g, string why)
        {
            if (g == null || g.Ended)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(g.Id);
            pkg.Write(g.Score[0]);
            pkg.Write(g.Score[1]);
            pkg.Write(why ?? "");
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, EndRpc, pkg);
            }
        }

        /// <summary>
        /// Closes a game on every client holding it, taking scores and reason from the host's
        /// packet. A player releases the chase order and, when the game ran its time, sees the
        /// score, hears a won, lost or draw line, and gets the result in the ledger, bond log and
        /// journal, plus a bond gain unless enemies and, on a win, Nicks.OnChaseWin and Reward.
        /// </summary>
        private static void OnEnd(long sender, ZPackage pkg)
        {
            string id = pkg.ReadString();
            int s0 = Mathf.Clamp(pkg.ReadInt(), 0, 99);
            int s1 = Mathf.Clamp(pkg.ReadInt(), 0, 99);
            string why = pkg.ReadString();
            Game g;
            if (!Games.TryGetValue(id, out g) || g.Ended || sender != g.HostPeer)
            {
                return;
            }
            g.Ended = true;
            // Example: a 120 second game ending with no reason after 100 seconds is early, since
            // 100 is below 110; it then shows as interrupted and records nothing.
            if (why.Length == 0 && Time.time - g.StartedAt < g.Seconds - 10f) // ended well before its time
            {
                why = "early";
            }
            g.Score[0] = s0;
            g.Score[1] = s1;
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }
            int slot = g.SlotOf(me.GetPlayerID());
            if (slot < 0)
            {
                return;
            }
            bool munin = g.Munin[slot];
            // Order 14 is the chase order given in OnStart, and it is returned only while the
            // raven still holds it.
            if (Orders.Of(me, munin) == 14)
            {
                Orders.ReturnQuiet(me, munin);
            }
            Player other = g.P(1 - slot);
            int mine = g.Score[slot], theirs = g.Score[1 - slot];
            // Interrupted games only show their reason, with no record, bond change, journal entry
            // or reward.
            if (why.Length > 0)
            {
                me.Message(MessageHud.MessageType.Center, Lang.F("Догонялки перервано: {0}", WhyWord(why)));
                return;
            }
            me.Message(MessageHud.MessageType.Center, Lang.F("Догонялки: твій {0} — {1}, {2} гравця {3} — {4}",
                Plugin.RavenName(munin), mine, Plugin.RavenName(g.Munin[1 - slot]), g.Name[1 - slot], theirs));
            Dictionary<string, string> x = new Dictionary<string, string>();
            x["score"] = mine + ":" + theirs;
            if (other != null)
            {
                Line(me, munin, other, g.Munin[1 - slot],
                    mine > theirs ? "joint_won" : mine < theirs ? "joint_lost" : "joint_draw", x);
            }
            // Every finished chase is recorded and, unless the birds are enemies, strengthens the bond.
            string rid = other != null ? Bonds.RidOf(other, g.Munin[1 - slot]) : "";
            Record(RavenSeat.On(me, munin), rid, mine > theirs, mine < theirs);
            if (other != null)
            {
                BondLog.Note(RavenSeat.On(me, munin), other, g.Munin[1 - slot], -1);
            }
            // The bond gain is skipped for enemies, while the ledger and bond log entries are
            // still written.
            if (other != null && Bonds.StateOf(Bonds.PairScore(me, munin, other, g.Munin[1 - slot])) != Bonds.State.Enemy)
            {
                Bonds.Change(me, munin, other, g.Munin[1 - slot], FriendGain);
            }
            ItemDrop.ItemData jitem = RavenSeat.On(me, munin);
            if (jitem != null)
            {
                RavenJournal.Note(me, jitem, Lang.F("догонялки з вороном гравця {0}: {1}:{2}", g.Name[1 - slot], mine, theirs));
            }
            // A draw rewards nobody.
            if (mine > theirs)
            {
                Nicks.OnChaseWin(me, munin);
                Reward(me);
            }
        }

        /// <summary>
        /// Unknown reasons, early included, show as a plain stop.
        /// </summary>
        private static string WhyWord(string why)
        {
            switch (why)
            {
                case "far": return Lang.T("гравці розійшлися");
                case "gone": return Lang.T("гравця вже нема");
                case "dead": return Lang.T("хтось загинув");
                case "left": return Lang.T("ворона покликали назад");
                case "cannot": return Lang.T("ворон не зміг злетіти");
                default: return Lang.T("гру зупинено");
            }
        }

        /// <summary>
        /// Pays a win with chance CoinChance, at most CoinsPerDay times per in-game day, counting
        /// in the player's custom data as day;count. On day 12 with 12;2 stored and a limit of 3,
        /// one more reward can come and the entry becomes 12;3; a stored day other than today
        /// counts as zero.
        /// </summary>
        private static void Reward(Player me)
        {
            // Without an environment manager every reward counts toward day 0.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            int count = 0;
            string entry;
            string[] parts;
            if (me.m_customData.TryGetValue(CoinsKey, out entry))
            {
                parts = entry.Split(';');
                int d;
                if (parts.Length == 2 && int.TryParse(parts[0], out d) && d == day)
                {
                    int.TryParse(parts[1], out count);
                }
            }
            if (count >= CoinsPerDay || UnityEngine.Random.value >= CoinChance)
            {
                return;
            }
            // Unity's integer Range excludes the maximum, hence the +1: 30 to 100 coins by
            // default.
            int amount = UnityEngine.Random.Range(CoinMin, CoinMax + 1);
            me.m_customData[CoinsKey] = day.ToString(CultureInfo.InvariantCulture) + ";" + (count + 1).ToString(CultureInfo.InvariantCulture);
            GameObject pfb = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (pfb == null)
            {
                return;
            }
            Errands.Give(me, pfb, amount);
            me.Message(MessageHud.MessageType.TopLeft, Lang.F("За перемогу в догонялках: {0}", Lang.N(amount, "")));
        }

        /// <summary>The per-rival ledger on the item: "rid=wins:losses" entries joined
        /// by ';', the latest rival first, at most RecordMax entries.</summary>
        private static void Record(ItemDrop.ItemData item, string rid, bool won, bool lost)
        {
            if (item == null || string.IsNullOrEmpty(rid))
            {
                return;
            }
            // Reads the whole ledger, adds a win or a loss for this rival (neither on a draw), and
            // writes it back with this rival first and the others after in dictionary order. From
            // a=1:0;b=0:2, a win against b writes b=1:2;a=1:0.
            Dictionary<string, int[]> book = Records(item);
            int[] r;
            if (!book.TryGetValue(rid, out r))
            {
                r = new int[2];
                book[rid] = r;
            }
            if (won)
            {
                r[0]++;
            }
            if (lost)
            {
                r[1]++;
            }
            StringBuilder b = new StringBuilder();
            b.Append(rid).Append('=').Append(r[0]).Append(':').Append(r[1]);
            // n counts entries written, the rival's own as the first, so at most RecordMax are
            // kept and the rest are dropped.
            int n = 1;
            foreach (KeyValuePair<string, int[]> kv in book)
            {
                if (kv.Key == rid)
                {
                    continue;
                }
                if (++n > RecordMax)
                {
                    break;
                }
                b.Append(';').Append(kv.Key).Append('=').Append(kv.Value[0]).Append(':').Append(kv.Value[1]);
            }
            item.m_customData[RecordKey] = b.ToString();
        }

        /// <summary>
        /// Parses the ledger into rival id to wins and losses, skipping entries with no name before
        /// '=', no ':' after it, or counts that are not numbers; a name seen twice keeps its last
        /// counts.
        /// </summary>
        private static Dictionary<string, int[]> Records(ItemDrop.ItemData item)
        {
            Dictionary<string, int[]> book = new Dictionary<string, int[]>();
            string text;
            if (item == null || !item.m_customData.TryGetValue(RecordKey, out text) || string.IsNullOrEmpty(text))
            {
                return book;
            }
            foreach (string entry in text.Split(';'))
            {
                int eq = entry.IndexOf('='), col = entry.LastIndexOf(':');
                int w, l;
                if (eq > 0 && col > eq && int.TryParse(entry.Substring(eq + 1, col - eq - 1), out w)
                    && int.TryParse(entry.Substring(col + 1), out l))
                {
                    book[entry.Substring(0, eq)] = new[] { w, l };
                }
            }
            return book;
        }

        /// <summary>Wins and losses of this bird against one rival.</summary>
        internal static bool ChaseWith(ItemDrop.ItemData item, string rid, out int wins, out int losses)
        {
            // Returns false with both counts zero when there is no item, no rival id or no entry
            // for it.
            wins = losses = 0;
            int[] r;
            if (item == null || string.IsNullOrEmpty(rid) || !Records(item).TryGetValue(rid, out r))
            {
                return false;
            }
            wins = r[0];
            losses = r[1];
            return true;
        }

        /// <summary>This bird's record against the raven of another player it played
        /// most with.</summary>
        internal static bool RecordWith(Player me, bool myMunin, Player o, out bool theirMunin, out int wins, out int losses)
        {
            theirMunin = false;
            wins = losses = 0;
            // Both of the other player's ravens are looked up; the one with more decided games is
            // chosen and a tie keeps the first. Draws add to neither count, so a rival met only in
            // draws gives false.
            Dictionary<string, int[]> book = Records(RavenSeat.On(me, myMunin));
            if (book.Count == 0 || o == null)
            {
                return false;
            }
            int most = 0;
            bool[] sides = new[] { false, true };
            foreach (bool theirs in sides)
            {
                int[] r;
                if (book.TryGetValue(Bonds.RidOf(o, theirs), out r) && r[0] + r[1] > most)
                {
                    most = r[0] + r[1];
                    theirMunin = theirs;
                    wins = r[0];
                    losses = r[1];
                }
            }
            return most > 0;
        }

        /// <summary>
        /// Forgets all games, invitations and the quiet player; no answer is sent for a pending
        /// invitation.
        /// </summary>
        internal static void Reset()
        {
            Games.Clear();
            _accepted = null;
            _out = null;
            _in = null;
            _quietPid = 0;
            RavenBook.HideInvite();
        }

        /// <summary>
        /// Run with the local player: lapses invitations, prunes ended games and walks the live
        /// ones. Only the host judges a game; a guest watches only its own raven's order and a late
        /// timeout.
        /// </summary>
        internal static void Tick(Player me)
        {
            if (me == null || (Games.Count == 0 && _in == null && _out == null))
            {
                return;
            }
            if (_in != null && Time.time > _in.Until)
            {
                Decline("time");
            }
            if (_out != null && Time.time > _out.Until)
            {
                me.Message(MessageHud.MessageType.TopLeft, Lang.F("{0}: відповіді на догонялки нема.", _out.Name));
                _out = null;
            }
            Prune();
            Ticking.Clear();
            Ticking.AddRange(Games.Values);
            foreach (Game g in Ticking)
            {
                if (g.Ended)
                {
                    continue;
                }
                int slot = g.SlotOf(me.GetPlayerID());
                // After a 4 second grace, a player whose raven no longer holds order 14 leaves the
                // game.
                if (slot >= 0 && Time.time - g.StartedAt > 4f && Orders.Of(me, g.Munin[slot]) != 14)
                {
                    Left(g, "left");
                    if (!g.Host)
                    {
                        g.Ended = true; // the host's own `End` will also reach us
                    }
                    continue;
                }
                if (!g.Host)
                {
                    // A guest that never hears the end gives up 30 seconds after the game's
                    // length.
                    if (Time.time - g.StartedAt > g.Seconds + 30f)
                    {
                        g.Ended = true;
                    }
                    continue;
                }
                Player a = g.P(0), b = g.P(1);
                // The host ends for the first reason found: a player not loaded, a death, more
                // than MaxApart apart, or after 6 seconds the guest's raven without order 14.
                string why = a == null || b == null ? "gone"
                    : a.IsDead() || b.IsDead() ? "dead"
                    : Vector3.Distance(a.transform.position, b.transform.position) > MaxApart ? "far"
                    : Time.time - g.StartedAt > 6f && Orders.Of(b, g.Munin[1]) != 14 ? "left"
                    : null;
                if (why != null)
                {
                    End(g, why);
                    continue;
                }
                // Time up ends with an empty reason, which OnEnd counts as a finished game.
                if (Time.time - g.StartedAt >= g.Seconds)
                {
                    End(g, "");
                }
            }
        }

        /// <summary>A line said by this player's raven about the other player's raven.</summary>
        private static void Line(Player me, bool munin, Player o, bool theirMunin, string tag, Dictionary<string, string> extra)
        {
            if (Plugin.Instance == null || me == null || o == null)
            {
                return;
            }
            // The extra values are copied, so the caller's dictionary stays unchanged.
            Dictionary<string, string> vars = extra != null ? new Dictionary<string, string>(extra) : new Dictionary<string, string>();
            vars["name"] = me.GetPlayerName();
            vars["friend"] = o.GetPlayerName();         // the other bird's owner
            vars["raven"] = Nicks.Name(o, theirMunin);  // the other bird
            vars["addr"] = Nicks.Call(o, theirMunin);
            vars["me"] = Nicks.Name(me, munin);         // my bird
            {
                // The phrase level comes from Trust.LevelWorn and is at least 1.
                int level = Mathf.Max(1, Trust.LevelWorn(munin));
                string text = Composer.ComposeCross(Plugin.Instance.PhraseDir, munin, tag, level,
                    Grammar.Female(me), Grammar.Female(o), vars, Voice.CodeOn(me, munin), false);
                if (!string.IsNullOrEmpty(text))
                {
                    RavenSkills.SayFromShoulder(me, munin, text);
                }
            }
        }

        /// <summary>
        /// Needs ZRoutedRpc.instance to exist when called.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(InviteRpc, OnInvite);
            ZRoutedRpc.instance.Register<ZPackage>(AnswerRpc, OnAnswer);
            ZRoutedRpc.instance.Register<ZPackage>(StartRpc, OnStart);
            ZRoutedRpc.instance.Register<ZPackage>(CatchRpc, OnCatch);
            ZRoutedRpc.instance.Register<ZPackage>(EndRpc, OnEnd);
            ZRoutedRpc.instance.Register<ZPackage>(LeftRpc, OnLeft);
            ZRoutedRpc.instance.Register<ZPackage>(FlyRpc, OnFly);
        }

        /// <summary>
        /// The owner peer of the player's network object; 0 stands for no valid view, and every
        /// caller here treats it as unknown.
        /// </summary>
        internal static long PeerOf(Player o)
        {
            ZNetView nview = o != null ? o.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() ? nview.GetZDO().GetOwner() : 0L;
        }

        /// <summary>
        /// Names from packets lose angle brackets so they cannot carry rich-text tags, become ?
        /// when empty, and are cut to 32 characters.
        /// </summary>
        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "?";
            }
            s = s.Replace("<", "").Replace(">", "");
            return s.Length <= 32 ? s : s.Substring(0, 32);
        }

        private static Player FindPid(long pid)
        {
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o != null && o.GetPlayerID() == pid)
                {
                    return o;
                }
            }
            return null;
        }

        /// <summary>
        /// Console subcommands: invite with a player name and an optional raven letter, accept, no,
        /// and by default a list of held games. a[1] is the subcommand; an argument starting with m
        /// picks munin true, anything else false.
        /// </summary>
        internal static string Cmd(Player me, string[] a)
        {
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "games";
            if (sub == "invite" && a.Length > 2)
            {
                Player t = null;
                // Names match ignoring case; when several match, the last one found is used.
                foreach (Player o in Player.GetAllPlayers())
                {
                    if (o != null && o != me && o.GetPlayerName().ToLowerInvariant() == a[2].ToLowerInvariant())
                    {
                        t = o;
                    }
                }
                return t == null ? Lang.F("Нема гравця «{0}» поруч.", a[2])
                    : Invite(t, a.Length > 3 && a[3].ToLowerInvariant().StartsWith("m"));
            }
            if (sub == "accept")
            {
                return Accept(a.Length > 2 && a[2].ToLowerInvariant().StartsWith("m")) ?? Lang.T("Прийнято.");
            }
            if (sub == "no")
            {
                Decline("no");
                return Lang.T("Відхилено.");
            }
            StringBuilder sb = new StringBuilder();
            foreach (Game g in Games.Values)
            {
                sb.Append(g.Id).Append(": ").Append(g.Name[0]).Append(' ').Append(g.Score[0]).Append(" — ")
                    .Append(g.Score[1]).Append(' ').Append(g.Name[1]).Append(g.Ended ? " (кінець)" : "").Append('\n');
            }
            return sb.Length > 0 ? sb.ToString().TrimEnd() : Lang.T("Ігор нема. raven joint invite [гравець] [h|m] · accept [h|m] · no");
        }

        /// Sends this bird's flight to the players near it, at most every FlyEvery seconds.
        internal static void Send(Game g, int slot, Vector3 pos, Vector3 vel)
        {
            // One throttle per game: a call within FlyEvery of the last send, for either slot, is
            // dropped.
            if (g == null || ZRoutedRpc.instance == null || Time.time - g.SentAt < FlyEvery)
            {
                return;
            }
            g.SentAt = Time.time;
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }
            // The package is built once, for the first recipient, and reused for the rest.
            ZPackage pkg = null;
            foreach (Player o in Player.GetAllPlayers())
            {
                // Every other player within FlyRange of the bird gets it, watchers included.
                if (o == null || o == me || Vector3.Distance(o.transform.position, pos) > FlyRange)
                {
                    continue;
                }
                long peer = PeerOf(o);
                if (peer == 0)
                {
                    continue;
                }
                if (pkg == null)
                {
                    pkg = new ZPackage();
                    pkg.Write(g.Id);
                    pkg.Write(slot);
                    pkg.Write(pos);
                    pkg.Write(vel);
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, FlyRpc, pkg);
            }
        }

        /// A bird's flight as its owner's client sent it.
        private static void OnFly(long sender, ZPackage pkg)
        {
            string id = pkg.ReadString();
            int slot = pkg.ReadInt();
            Vector3 pos = pkg.ReadVector3(), vel = pkg.ReadVector3();
            Game g;
            // The whole packet is read first; bad slots and unknown or ended games are then
            // dropped.
            if (slot < 0 || slot > 1 || !Games.TryGetValue(id, out g) || g.Ended)
            {
                return;
            }
            Player own = g.P(slot);
            if (own == null || sender != PeerOf(own)) // a bird's flight comes only from its owner
            {
                return;
            }
            g.NetPos[slot] = pos;
            g.NetVel[slot] = vel;
            g.NetAt[slot] = Time.time;
        }

        /// <summary>The live game this player's raven plays in, and its slot there, or null.</summary>
        internal static Game ChaseOf(Player owner, bool munin, out int slot)
        {
            slot = -1;
            if (owner == null)
            {
                return null;
            }
            long pid = owner.GetPlayerID();
            // Returns the first live game where this player plays with that raven; slot stays -1
            // when there is none.
            foreach (Game g in Games.Values)
            {
                if (g.Ended)
                {
                    continue;
                }
                int s = g.SlotOf(pid);
                if (s >= 0 && g.Munin[s] == munin)
                {
                    slot = s;
                    return g;
                }
            }
            return null;
        }

        internal static bool InGame(Player owner, bool munin)
        {
            int slot;
            return ChaseOf(owner, munin, out slot) != null;
        }

        /// <summary>The live game the local player takes part in, or null.</summary>
        internal static Game Mine()
        {
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return null;
            }
            // Ended games still waiting for Prune do not count.
            foreach (Game g in Games.Values)
            {
                if (!g.Ended && g.SlotOf(me.GetPlayerID()) >= 0)
                {
                    return g;
                }
            }
            return null;
        }

        /// <summary>Whether another living player has a raven on the shoulder that can talk.</summary>
        internal static bool CanPlayWith(Player t)
        {
            // Excludes the local player and dead players; either raven on the shoulder that
            // CrossTalk lets talk is enough.
            if (t == null || t == Player.m_localPlayer || t.IsDead())
            {
                return false;
            }
            bool[] sides = new[] { false, true };
            foreach (bool munin in sides)
            {
                if (Shoulder.ModelOf(t, munin) != null && CrossTalk.CanTalk(t, munin))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// True when the server counts more than one player.
        /// </summary>
        internal static bool Others
        {
            get { return ZNet.instance != null && ZNet.instance.GetNrOfPlayers() > 1; }
        }

        /// <summary>
        /// Any own live game blocks both ravens, whatever munin is; otherwise Orders decides about
        /// order 14.
        /// </summary>
        internal static string WhyNot(Player me, bool munin)
        {
            if (Mine() != null)
            {
                return Lang.T("уже грає");
            }
            return Orders.Why(me, munin, 14);
        }

        /// <summary>The bird's top speed times what its wearer has earned.</summary>
        internal static float SpeedOf(Player owner, bool munin)
        {
            // Flight top speed for that raven kind, scaled by Wing's factor for this owner.
            return RavenFlight.For(munin).Top * Wing.Of(owner, munin);
        }
    }
}
