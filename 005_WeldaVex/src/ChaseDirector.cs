using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// One pair's chase round: who chases whom, which way round, when the sides swap, and how
    /// much room the birds keep from each other around the owner.
    sealed class ChaseGame
    {
        /// Who chases whom NOW; the sides swap each round.
        internal bool MuninChases;

        /// When the current round began.
        internal float SwappedAt;

        /// The catcher's distance for the next landing; chosen at the start of each round.
        internal float Edge;

        /// The band kept between the birds, bounded by the free space around the owner.
        internal float Ring;

        /// The same band as the birds follow it: eased towards Ring.
        internal float RingNow;

        /// When the owner's surroundings are probed next (every 3 s).
        private float _lookAt;

        /// The pair's game for this player. A game that has not been seen for a second is
        /// started afresh.
        private static readonly List<ChaseGame> Games = new List<ChaseGame>(2);
        /// <summary>
        /// Looks up the owner's game and drops games whose owner is gone, walking backwards so
        /// RemoveAt does not skip an entry. If neither bird has been seen for more than a second,
        /// the game restarts; both Seen start at -100, so a new game always starts.
        /// </summary>
        internal static ChaseGame Of(Player owner)
        {
            ChaseGame game = null;
            for (int n = Games.Count - 1; n >= 0; n--)
            {
                if (Games[n].Owner == null) { Games.RemoveAt(n); continue; }
                if (Games[n].Owner == owner) game = Games[n];
            }
            if (game == null) { game = new ChaseGame { Owner = owner }; Games.Add(game); }
            // Seen is read but never written here, so callers must stamp Seen[k] each frame or the
            // game restarts on every call.
            if (Time.time - Mathf.Max(game.Seen[0], game.Seen[1]) > 1f) game.Start();
            return game;
        }

        internal Player Owner;

        /// Which way the round runs; flipped at every swap.
        internal float Dir = 1f;

        internal readonly Vector3[] Pos = new Vector3[2];
        internal readonly Vector3[] Vel = new Vector3[2];
        internal readonly float[] Seen = { -100f, -100f };
        internal readonly float[] Flee = { 8f, 8f };

        /// <summary>
        /// A fresh game picks a random chaser and direction and starts at the tight ring. The first
        /// round gets 1.5 s more than a swapped one.
        /// </summary>
        void Start()
        {
            MuninChases = Random.value < 0.5f;
            Dir = Random.value < 0.5f ? 1f : -1f;
            Ring = RingNow = ChasePlan.RingTight;
            // A zero look time makes the next Breathe probe at once.
            _lookAt = 0f; // a new round, a fresh look round
            Round();
            SwappedAt += 1.5f;
        }

        /// <summary>
        /// The chaser and the direction flip together. The caught side reported is the one that
        /// chased before the flip.
        /// </summary>
        internal void Swap()
        {
            bool was = MuninChases;
            MuninChases = !MuninChases;
            Dir = -Dir;
            Round();
            Orders.ChaseCaught(Owner, was);
        }

        void Round()
        {
            SwappedAt = Time.time;
            Edge = Random.Range(ChasePlan.EdgeMin, ChasePlan.EdgeMax);
        }

        internal void Breathe(Player owner, float dt)
        {
            if (Time.time >= _lookAt && owner != null)
            {
                _lookAt = Time.time + 3f;
                // Probe eight directions around the owner and keep the ring inside the free space.
                var centre = owner.transform.position + Vector3.up * ChasePlan.Height;
                // A random wanted ring, then shortened by any wall hit. Example: a wanted ring of
                // 4 m and a hit at 3 m gives 3 - 1.5 = 1.5 m.
                float near = Random.Range(ChasePlan.RingMin, ChasePlan.RingMax), far = near;
                for (int i = 0; i < 8; i++)
                {
                    var dir = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                    // The ray reaches 1.5 m past the ring, so a wall just outside it still pulls
                    // the ring in by that margin.
                    if (Physics.Raycast(centre, dir, out var hit, near + 1.5f, RavenMotor.Mask,
                                        QueryTriggerInteraction.Ignore))
                        far = Mathf.Min(far, hit.distance - 1.5f);
                }
                // The result never drops below RingTight, even when walls are closer than that.
                Ring = Mathf.Max(ChasePlan.RingTight, far);
            }
            // Eases at 1.2 m/s, so a 2.4 m change in Ring takes two seconds to follow.
            RingNow = Mathf.MoveTowards(RingNow, Ring, dt * 1.2f);
        }
    }

    /// Follows behind the owner, a little to its own side.
    internal sealed class TrailPlan : FlightPlan
    {
        internal override string Name { get { return "за тобою"; } }
        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            return pin.HoverPoint(facing) + facing * new Vector3(0f, ShoulderPin.FollowUp,
                                                                 -ShoulderPin.FollowBack);
        }
        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing,
                                    Vector3 carry, float dt)
        {
            // A little to his own side, so that the two of them are not in one place.
            var side = facing * new Vector3(pin.Munin ? -0.35f : 0.35f, 0f, 0f);
            var goal = pin.HoverPoint(facing) + facing * new Vector3(0f, ShoulderPin.FollowUp,
                                                                     -ShoulderPin.FollowBack) + side;
            // The pace never falls below 6 and grows with the carried speed. Example: a carry of
            // 10 m/s gives 10*1.3+2 = 15.
            m.Steer(goal, Mathf.Max(6f, carry.magnitude * 1.3f + 2f), true,
                    0f, dt, carry, 1f, false);
            m.Finish(dt, 0f);
        }
    }
}
