using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// One turn of hugin and munin: who is chasing, how close the ring runs, and which shape
    /// the two of them mean to trace.
    /// ALL STATE PER PLAYER, not shared: each owner keeps their own timeline.
    /// </summary>
    internal sealed class ChaseGame
    {
        internal Player Owner;
        internal bool MuninChases;     // false: hugin chases, munin leads
        internal float SwappedAt;
        internal float Dir = 1f;       // Turn direction this round.
        internal float Edge;           // The chaser's extra speed over the runner this round.
        internal float Ring;           // This round's ring radius, drawn and shrunk to fit the walls.
        internal float RingNow;        // Its current value, eased toward the next.
        internal float Lift;           // How far the ring is raised to clear the roofs below it.
        internal float LiftNow;        // Its climbed height, eased so the plane rises rather than steps.
        internal int Shape;            // What the pair means to trace this round - see ChasePlan.Shape.
        internal Vector3 Axis = Vector3.forward;   // The line under the shapes - from where you were looking.
        internal readonly Vector3[] Pos = new Vector3[2];
        internal readonly Vector3[] Vel = new Vector3[2];
        internal readonly float[] Seen = new[] { -100f, -100f };
        internal readonly float[] Flee = new[] { 8f, 8f };
        /// <summary>How far along the shape each bird has ridden, and whether it is riding one at all.</summary>
        internal readonly float[] Phase = new float[2];
        internal readonly bool[] PhaseOn = new bool[2];
        // The bird as its owner last reported it.
        internal readonly Vector3[] NetPos = new Vector3[2];
        internal readonly Vector3[] NetVel = new Vector3[2];
        internal readonly float[] NetAt = new[] { -100f, -100f };
        internal readonly float[] SentAt = new[] { -100f, -100f };
        private const string PairFlyRpc = "RavenWatch_PairFly";   // The owner's own hugin/munin position - their flight is naturally authoritative.
        private static readonly List<ChaseGame> Games = new List<ChaseGame>(2);
        private float _lookAt;

        /// <summary>The owner's report for this bird is fresh.</summary>
        internal bool Heard(int slot) { return Time.time - NetAt[slot] < JointPlay.FlyFresh; }

        /// <summary>
        /// Returns this owner's game, restarting it when neither bird has stepped for over a
        /// second, so a pair that landed or was away comes back to a fresh round rather than a
        /// stale one.
        /// </summary>
        internal static ChaseGame Of(Player owner)
        {
            var g = Find(owner);
            if (Time.time - Mathf.Max(g.Seen[0], g.Seen[1]) > 1f) g.Start();
            return g;
        }

        private static ChaseGame Find(Player owner)
        {
            ChaseGame g = null;
            // Walks backwards so RemoveAt does not skip an entry; games whose owner is gone (Unity
            // null) are dropped here, and a new game is made for an owner not yet seen.
            for (int i = Games.Count - 1; i >= 0; i--)
            {
                if (Games[i].Owner == null) Games.RemoveAt(i);
                else if (ReferenceEquals(Games[i].Owner, owner)) g = Games[i];
            }
            if (g == null) { g = new ChaseGame { Owner = owner }; Games.Add(g); }
            return g;
        }

        /// <summary>A bird we flew says where it is.</summary>
        internal void Send(int slot, Vector3 pos, Vector3 vel)
        {
            if (ZRoutedRpc.instance == null) return;
            // Rate-limited per bird: at most one report every FlyEvery seconds, whatever the frame
            // rate.
            if (Time.time - SentAt[slot] < JointPlay.FlyEvery) return;
            SentAt[slot] = Time.time;
            var me = Player.m_localPlayer;
            if (me == null) return;
            ZPackage pkg = null;
            foreach (var p in Player.GetAllPlayers())
            {
                // Only players within FlyRange of the bird are sent to; players without a peer id
                // are skipped.
                if (p == null || p == me || Vector3.Distance(p.transform.position, pos) > JointPlay.FlyRange) continue;
                var peer = JointPlay.PeerOf(p);
                if (peer == 0) continue;
                // The package is built once, on the first receiver, and the same one is sent to
                // every peer; if nobody is in range nothing is built or sent.
                if (pkg == null) { pkg = new ZPackage(); pkg.Write(slot); pkg.Write(pos); pkg.Write(vel); }
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, PairFlyRpc, pkg);
            }
        }

        internal static void Register()
        { ZRoutedRpc.instance.Register<ZPackage>(PairFlyRpc, OnFly); }

        private static void OnFly(long sender, ZPackage pkg)
        {
            int slot = pkg.ReadInt();
            var at = pkg.ReadVector3();
            var vel = pkg.ReadVector3();
            // All three values are read before the slot check so the package is consumed in full;
            // an out-of-range slot is then dropped.
            if (slot < 0 || slot > 1) return;
            Player from = null;
            foreach (var p in Player.GetAllPlayers())
            {
                // The sender is matched to a player by peer id; reports from a peer with no player
                // in view are ignored.
                if (p != null && p != Player.m_localPlayer && JointPlay.PeerOf(p) == sender) { from = p; break; }
            }
            if (from == null) return;
            var g = Find(from);
            // Only the report fields are written; the local timeline (who chases, shape, ring)
            // stays this client's own.
            g.NetPos[slot] = at; g.NetVel[slot] = vel; g.NetAt[slot] = Time.time;
        }

        private void Start()
        {
            MuninChases = UnityEngine.Random.value < 0.5f;
            Dir = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            Ring = RingNow = ChasePlan.RingTight;      // The first round begins on a tight ring.
            Shape = UnityEngine.Random.Range(0, ChasePlan.Shapes);
            var f = Owner != null ? Owner.transform.forward : Vector3.forward;
            f.y = 0f;
            Axis = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
            _lookAt = 0f;
            Round();
            // Round() has just set SwappedAt to now, so this puts it 1.5 s ahead; since starts
            // negative and no catch can happen until it exceeds CatchAfter, 4.5 s after start.
            SwappedAt += 1.5f;                         // A short grace before the first catch.
        }
        internal void Swap()
        { var ended = MuninChases; MuninChases = !MuninChases; Dir = -Dir; Shape = ChasePlan.NextShape(Shape); Round(); Orders.ChaseCaught(Owner, ended); }
        private void Round()
        {
            SwappedAt = Time.time;
            Edge = UnityEngine.Random.Range(ChasePlan.EdgeMin, ChasePlan.EdgeMax);
            // Clearing PhaseOn makes OnShape take each bird's phase from its current position on
            // the next step.
            PhaseOn[0] = PhaseOn[1] = false;   // A new shape starts where each bird is - there is no jump at the mark.
        }

        /// <summary>The game breathing: every few seconds a new ring size is drawn, shrunk to
        /// keep clear of walls, and the whole roundabout is lifted over the roofs below it.
        /// The current values ease toward the drawn ones.</summary>
        internal void Breathe(Player owner, float dt)
        {
            if (Time.time >= _lookAt && owner != null)
            {
                // A new ring is drawn at most every 3 s; between draws only the eased values move.
                _lookAt = Time.time + 3f;
                float want = UnityEngine.Random.Range(ChasePlan.RingMin, ChasePlan.RingMax), now = want;
                // Lift the ring over what is actually underneath it - through the centre as well
                // as around the rim.
                Lift = ChasePlan.RoofLift(owner.transform.position, want);
                var op = owner.transform.position + Vector3.up * (ChasePlan.Height + Lift);
                // Eight horizontal rays at 45° steps from the raised ring height; each hit pulls
                // the ring in to 1.5 m short of the wall, e.g. a wall 5 m out on an 8 m draw gives
                // 3.5.
                for (int i = 0; i < 8; i++)
                    if (Physics.Raycast(op, Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward,
                            out var hit, want + 1.5f, RavenMotor.Mask, QueryTriggerInteraction.Ignore))
                        now = Mathf.Min(now, hit.distance - 1.5f);
                // Never tighter than RingTight, even if a wall is closer; the ring may then touch
                // it.
                Ring = Mathf.Max(ChasePlan.RingTight, now);
            }
            // Eases at 1.2 m/s, so a jump from 3.5 to 10 takes about 5.4 s, longer than one draw.
            RingNow = Mathf.MoveTowards(RingNow, Ring, dt * 1.2f);     // Both birds of the round share the same draw.
            LiftNow = Mathf.MoveTowards(LiftNow, Lift, dt * ChasePlan.LiftSpeed);
        }
    }
}
