/*
 * Flies the two ravens' game of tag around a player, one call of Step per bird per frame. Step
 * first asks JointPlay whether this bird is in a chase shared with another player's birds; if so,
 * PairStep runs it. Otherwise the owner's ChaseGame records this bird's position, velocity and
 * time seen, so the other bird can read them. A remote player's bird with a fresh network report
 * only follows that report. Otherwise the chaser steers at a point ahead of the runner while the
 * runner flies a ring or a traced shape; catches swap roles, and in a shared chase only the host
 * calls them.
 */
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The two ravens play tag around you: one runs a ring or a figure, the other hunts it,
    /// and a catch swaps the roles.
    /// </summary>
    internal sealed class ChasePlan : FlightPlan
    {
        /// <summary>
        /// Shape numbers run 0 to 3. Shape() draws 0 and 3 with its default loop, but Step flies
        /// shape 0 through CirclePlan.Ring instead.
        /// </summary>
        internal const int Shapes = 4;

        /// <summary>
        /// Ring radii are in world units. ChaseGame never lets the wall-shrunk radius drop below
        /// RingTight.
        /// </summary>
        internal static float RingMin = 6f;
        internal static float RingMax = 10f;
        internal static float RingTight = 3.5f;
        internal static float Height = 3.5f;
        internal static float Swing = 1.2f;
        /// <summary>
        /// The runner flies at this share of its cruise speed, plus the start-of-round burst.
        /// </summary>
        internal static float FleeShare = 0.85f;
        /// <summary>
        /// The chaser wants the runner's speed + Edge + EdgeGrow per second since the swap. For
        /// example, 8 + 2 + 0.2 × 5 s = 11.
        /// </summary>
        internal static float EdgeMin = 1.2f;
        internal static float EdgeMax = 3f;
        internal static float EdgeGrow = 0.2f;
        /// <summary>
        /// Seconds of relative velocity the chaser leads its aim by.
        /// </summary>
        internal static float Lead = 0.5f;
        /// <summary>
        /// A catch needs the birds within 1.5 units, and no sooner than 3 s into the round.
        /// </summary>
        internal static float CatchAt = 1.5f;
        internal static float CatchAfter = 3f;
        internal static float Burst = 0.3f;
        internal static float BurstSeconds = 1.5f;
        /// <summary>
        /// Maximum blend of the chaser's aim toward the cut point, without and with a traced shape.
        /// </summary>
        internal static float CutIn = 0.25f;
        internal static float ShapeCut = 0.4f;
        /// <summary>
        /// LiftClear is the clearance kept over the highest ground. Lift is capped at LiftMax and
        /// eased at LiftSpeed per second.
        /// </summary>
        internal static float LiftClear = 1.6f;
        internal static float LiftMax = 7f;
        internal static float LiftSpeed = 1.5f;
        /// <summary>
        /// Shared-chase speed shares of the slower bird's top speed. After PairCatchUpAfter
        /// seconds, the chaser gains PairCatchUp per second, up to PairCatchUpMax extra.
        /// </summary>
        internal static float PairRun = 0.85f;
        internal static float PairChase = 0.95f;
        internal static float PairGive = 0.8f;
        internal static float PairCatchUpAfter = 10f;
        internal static float PairCatchUp = 0.15f;
        internal static float PairCatchUpMax = 5f;
        /// <summary>
        /// Tuning for following a reported bird: extra lead time, gap gain, avoidance weight,
        /// latency cap and top-speed multiple.
        /// </summary>
        internal static float FollowLead = 0.15f;
        internal static float FollowGain = 2.5f;
        internal static float FollowAvoid = 0.3f;
        internal static float FollowAhead = 0.4f;
        internal static float FollowMax = 1.6f;

        internal override string Name { get { return Orders.Plans[14]; } }

        /// <summary>
        /// Takes off 4 units to the player's side at ring height; munin goes to the left, hugin to
        /// the right.
        /// </summary>
        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        { return pin.Player.transform.position + facing * new Vector3(pin.Munin ? -4f : 4f, Height, 0f); }

        /// <summary>How far the ring must rise to clear the highest ground found at its centre,
        /// half way out and just beyond its rim.</summary>
        internal static float RoofLift(Vector3 mid, float ring)
        {
            // Starts at float.MinValue so the code can tell when no probe hit anything.
            float top = float.MinValue;
            // 17 probes: index 0 at the centre, 1–8 at half the radius every 45°, and 9–16 just
            // past the rim, turned 22.5° so they fall between the inner spokes.
            for (int i = 0; i < 17; i++)
            {
                float reach = i == 0 ? 0f : i <= 8 ? ring * 0.5f : ring + 1.5f;
                var probe = mid + Quaternion.AngleAxis(i * 45f + (i > 8 ? 22.5f : 0f), Vector3.up) * Vector3.forward * reach;
                // Each ray starts 30 units above the probe point and reaches 15 below it.
                if (Physics.Raycast(probe + Vector3.up * 30f, Vector3.down, out var hit, 45f, RavenMotor.Mask, QueryTriggerInteraction.Ignore))
                    top = Mathf.Max(top, hit.point.y);
            }
            // Nothing found below, so there is nothing to clear.
            if (top == float.MinValue) return 0f;
            // The floor is the lowest point the default loop reaches, since its rise swings ±2.2
            // around Height. For example, with mid.y = 0 the floor is 1.3; a roof at 4 gives a
            // lift of 4 + 1.6 − 1.3 = 4.3.
            float floor = mid.y + Height - 2.2f;
            return Mathf.Clamp(top + LiftClear - floor, 0f, LiftMax);
        }

        /// <summary>Any shape but the current one.</summary>
        internal static int NextShape(int now)
        {
            // The integer Random.Range excludes its upper bound, so this draws 0..2. Numbers from
            // the current shape upward shift up one; for example, with now = 2 the draws 0, 1, 2
            // become 0, 1, 3.
            int next = Random.Range(0, Shapes - 1);
            return next < now ? next : next + 1;
        }

        /// <summary>The point at phase <paramref name="ph"/> on a shape laid along the axis.</summary>
        internal static Vector3 Shape(int shape, Vector3 centre, Vector3 axis, float ring, float ph)
        {
            // The drawn radius is clamped to 3–8 here, whatever the ring says.
            float r = Mathf.Clamp(ring, 3f, 8f);
            // Horizontal direction at right angles to the axis.
            var side = Vector3.Cross(Vector3.up, axis);
            float along, across, rise;
            switch (shape)
            {
                // Figure eight: one swing along the axis per 2π, with the sideways sweep and rise
                // at double frequency.
                case 1:
                    along = Mathf.Sin(ph) * r * 1.2f;
                    across = Mathf.Sin(2f * ph) * r * 0.55f;
                    rise = Mathf.Sin(2f * ph) * 0.6f;
                    break;
                case 2:
                    // Along uses half the phase, so this figure repeats only every 4π.
                    along = Mathf.Sin(ph * 0.5f) * r * 1.3f;
                    across = Mathf.Sin(ph * 2.5f) * r * 0.45f;
                    rise = Mathf.Sin(ph * 1.25f) * 0.5f;
                    break;
                default:
                    // Plain loop with a vertical swing of 2.2, twice per lap.
                    along = Mathf.Cos(ph) * r;
                    across = Mathf.Sin(ph) * r;
                    rise = Mathf.Sin(2f * ph) * 2.2f;
                    break;
            }
            return centre + Vector3.up * (Height + rise) + axis * along + side * across;
        }

        /// <summary>The phase angle of a point around the centre, measured from the axis.</summary>
        internal static float ShapeAt(Vector3 centre, Vector3 axis, Vector3 at)
        {
            var side = Vector3.Cross(Vector3.up, axis);
            var off = at - centre;
            // Inverts the default loop's cos/sin placement. The figures use it only as their
            // starting phase.
            return Mathf.Atan2(Vector3.Dot(off, side), Vector3.Dot(off, axis));
        }

        private static Vector3 OnShape(int shape, Vector3 centre, Vector3 axis, float ring, float dir, ref float phase, ref bool on, Vector3 at, float speed, float dt)
        {
            // PhaseOn is cleared each round, so the first call latches the phase from where the
            // bird already is.
            if (!on) { phase = ShapeAt(centre, axis, at); on = true; }
            // Advances by distance over an effective radius of at least 3 × 1.3. For example,
            // speed 6, ring 5 and dt 0.02 give 0.12 / 6.5 ≈ 0.018 rad.
            phase += dir * speed * dt / (Mathf.Max(3f, ring) * 1.3f);
            // Aims 0.6 rad ahead of its own phase, in the round's direction.
            return Shape(shape, centre, axis, ring, phase + dir * 0.6f);
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            int slot;
            // A shared chase takes over completely.
            var pair = JointPlay.ChaseOf(pin.Player, pin.Munin, out slot);
            if (pair != null) { PairStep(m, pin, pair, slot, carry, dt); return; }

            var g = ChaseGame.Of(pin.Player);
            int mine = pin.Munin ? 1 : 0;
            int other = 1 - mine;
            var at = pin.transform.position;
            g.Pos[mine] = at;
            g.Vel[mine] = m.Body != null ? m.Body.Vel : carry;
            g.Seen[mine] = Time.time;
            // The floor of 0.1 keeps the later speed / pace divisions finite.
            float pace = m.Body != null ? Mathf.Max(0.1f, m.Body.Pace) : 1f;
            bool local = pin.Player == Player.m_localPlayer;
            // Another player's bird with a fresh report mirrors it instead of playing locally.
            if (!local && g.Heard(mine))
            {
                Follow(m, at, g.NetPos[mine], g.NetVel[mine], g.NetAt[mine], RavenFlight.For(pin.Munin).Top * FollowMax, pace, carry, dt);
                m.Finish(dt, 0f);
                return;
            }
            // Only birds of the local player broadcast; Send throttles itself.
            if (local) g.Send(mine, at, g.Vel[mine]);

            var style = m.Body != null ? m.Body.Style : RavenFlight.For(pin.Munin);
            // If the other bird has not been seen for 0.5 s, even the chaser behaves as a runner.
            bool seen = Time.time - g.Seen[other] < 0.5f;
            float since = Time.time - g.SwappedAt;
            var centre = pin.Player.transform.position + Vector3.up * g.LiftNow;
            if (seen && g.MuninChases == pin.Munin)
            {
                var rel = g.Vel[other] - carry;
                // Uses the relative velocity when it exceeds 0.5 units/s; otherwise points
                // straight at the runner.
                var ahead = rel.sqrMagnitude > 0.25f ? rel.normalized : (g.Pos[other] - at).normalized;
                var aim = g.Pos[other] + rel * Lead + ahead * 1.5f;
                float gap = (g.Pos[other] - at).magnitude;
                bool riding = g.Shape != 0 && g.PhaseOn[other];
                // The cut point is 0.9 rad ahead of the runner's phase, or the point at ring
                // height above the centre.
                var cut = riding ? Shape(g.Shape, centre, g.Axis, g.RingNow, g.Phase[other] + g.Dir * 0.9f) : centre + Vector3.up * Height;
                // The blend is zero up to a 3-unit gap and full from 8. For example, a 5.5 gap
                // with no shape gives 0.25 × 0.5 = 0.125.
                aim = Vector3.Lerp(aim, cut, (riding ? ShapeCut : CutIn) * Mathf.Clamp01((gap - 3f) / 5f));
                float want = g.Flee[other] + g.Edge + Mathf.Max(0f, since) * EdgeGrow;
                // Flee holds speeds already multiplied by pace, so dividing by pace brings this
                // back to the units the runner passes to Steer.
                float speed = Mathf.Min(want, Mathf.Max(style.Top * 1.2f * pace, g.Flee[other] + EdgeMax)) / pace;
                m.Steer(aim, speed, false, 1f, dt, carry, 1f, false);
                if (since > CatchAfter && (g.Pos[other] - at).sqrMagnitude < CatchAt * CatchAt) g.Swap();
            }
            else
            {
                // Only the runner's step advances the ring draw.
                g.Breathe(pin.Player, dt);
                float run = style.Cruise * FleeShare * (1f + Burst * (1f - S(since / BurstSeconds)));
                // Stored with pace applied, for the chaser's speed sum.
                g.Flee[mine] = run * pace;
                Vector3 aim;
                if (g.Shape == 0)
                {
                    float clock = pin.Clock + pin.Ring;
                    // Shape 0 circles via CirclePlan, bobbing by Swing on the pin's clock.
                    aim = CirclePlan.Ring(at, centre + Vector3.up * (Height + Mathf.Sin(clock * 0.5f) * Swing), g.RingNow, 45f, g.Dir);
                }
                else
                    aim = OnShape(g.Shape, centre, g.Axis, g.RingNow, g.Dir, ref g.Phase[mine], ref g.PhaseOn[mine], at, run * pace, dt);
                m.Steer(aim, run, false, 0f, dt, carry, 1f, false);
            }
            m.Finish(dt, 0f);
        }

        /// <summary>A chase shared between two players' birds; the host decides the catches.</summary>
        private void PairStep(RavenMotor m, ShoulderPin pin, JointPlay.Game g, int me, Vector3 carry, float dt)
        {
            int other = 1 - me;
            var at = pin.transform.position;
            g.Pos[me] = at;
            g.Vel[me] = m.Body != null ? m.Body.Vel : carry;
            g.Seen[me] = Time.time;
            Vector3 centre;
            // Falls back to the pin's player when no shared centre is available.
            if (!g.Middle(out centre)) centre = pin.Player.transform.position;
            var axis = g.Axis();
            bool seen = Time.time - g.Seen[other] < 0.5f;
            float since = Time.time - g.SwappedAt;
            float pace = m.Body != null ? Mathf.Max(0.1f, m.Body.Pace) : 1f;
            g.Breathe(centre, dt);
            bool local = pin.Player == Player.m_localPlayer;
            if (!local && g.Heard(me))
            {
                PairFollow(m, g, me, at, pace, carry, since, dt);
                return;
            }
            if (local) JointPlay.Send(g, me, at, g.Vel[me]);

            centre += Vector3.up * g.LiftNow;
            // Uses reported speeds when positive; otherwise this bird's own top speed with pace
            // applied.
            float mySpeed = g.Speed[me] > 0f ? g.Speed[me] : RavenFlight.For(pin.Munin).Top * pace;
            float theirSpeed = g.Speed[other] > 0f ? g.Speed[other] : mySpeed;
            // On a traced shape both birds use the slower speed, so they keep matched.
            float top = g.Shape != 0 ? Mathf.Min(mySpeed, theirSpeed) : mySpeed;
            // Since can be negative when SwappedAt lies ahead, so the chaser waits until the grace
            // has passed.
            if (seen && g.Chaser == me && since > 0f)
            {
                var rel = g.Vel[other] - carry;
                var ahead = rel.sqrMagnitude > 0.25f ? rel.normalized : (g.Pos[other] - at).normalized;
                var aim = g.Pos[other] + rel * Lead + ahead * 1.5f;
                float gap = (g.Pos[other] - at).magnitude;
                bool riding = g.Shape != 0 && g.PhaseOn[other];
                var cut = riding ? Shape(g.Shape, centre, axis, g.RingNow, g.Phase[other] + g.Dir * 0.9f) : centre + Vector3.up * Height;
                aim = Vector3.Lerp(aim, cut, (riding ? ShapeCut : CutIn) * Mathf.Clamp01((gap - 3f) / 5f));
                // For example, top 10 and 20 s into the round give 9.5 + (20 − 10) × 0.15 = 11.
                // The extra reaches its cap of 5 at about 43 s.
                float speed = top * PairChase + Mathf.Min(PairCatchUpMax, Mathf.Max(0f, since - PairCatchUpAfter) * PairCatchUp);
                m.Steer(aim, speed / pace, false, 1f, dt, carry, 1f, false);
                // Only the host reports catches, and not while one is already pending.
                if (g.Host && !g.Pending && since > CatchAfter && (g.Pos[other] - at).sqrMagnitude < CatchAt * CatchAt)
                    JointPlay.HostCaught(g, me);
            }
            else
            {
                float run = top * PairRun * (1f + Burst * (1f - S(Mathf.Max(0f, since) / BurstSeconds)));
                // The bird named by Give runs no faster than 0.95 × 0.8 = 0.76 of the other's
                // speed.
                if (g.Give == me) run = Mathf.Min(run, theirSpeed * PairChase * PairGive);
                Vector3 aim;
                if (g.Shape == 0)
                {
                    float clock = pin.Clock + pin.Ring;
                    aim = CirclePlan.Ring(at, centre + Vector3.up * (Height + Mathf.Sin(clock * 0.5f) * Swing), g.RingNow, 45f, g.Dir);
                }
                else
                    aim = OnShape(g.Shape, centre, axis, g.RingNow, g.Dir, ref g.Phase[me], ref g.PhaseOn[me], at, run, dt);
                m.Steer(aim, run / pace, false, 0f, dt, carry, 1f, false);
            }
            m.Finish(dt, 0f);
        }

        /// <summary>A bird another player flies: follow their report, and still let the host call a catch.</summary>
        private void PairFollow(RavenMotor m, JointPlay.Game g, int me, Vector3 at, float pace, Vector3 carry, float since, float dt)
        {
            int other = 1 - me;
            // The follow cap includes the largest catch-up, so a mirrored chaser can keep pace.
            float top = (g.Speed[me] > 0f ? g.Speed[me] : RavenFlight.For(g.Munin[me]).Top) * FollowMax + PairCatchUpMax;
            Follow(m, at, g.NetPos[me], g.NetVel[me], g.NetAt[me], top, pace, carry, dt);
            // Catches stay host-decided even for birds the host only mirrors.
            if (g.Host && !g.Pending && g.Chaser == me && since > CatchAfter && Time.time - g.Seen[other] < 0.5f
                && (g.Pos[other] - at).sqrMagnitude < CatchAt * CatchAt)
                JointPlay.HostCaught(g, me);
            m.Finish(dt, 0f);
        }

        /// <summary>Steer toward where a reported bird should be by now.</summary>
        private static void Follow(RavenMotor m, Vector3 at, Vector3 pos, Vector3 vel, float sentAt, float top, float pace, Vector3 carry, float dt)
        {
            // Extrapolation never looks more than FollowAhead seconds past the report.
            float late = Mathf.Min(Time.time - sentAt, FollowAhead);
            var ahead = pos + vel * (late + FollowLead);
            var heading = vel.sqrMagnitude > 0.25f ? vel.normalized : (ahead - at).normalized;
            float gap = Vector3.Distance(at, ahead);
            // Closes the gap at FollowGain per unit. For example, speed 5 with a gap of 2 gives
            // 10, capped at top.
            float speed = Mathf.Min(vel.magnitude + gap * FollowGain, top);
            // Aims 0.8 past the predicted point along its heading, with weaker avoidance so the
            // bird keeps to the track.
            m.Steer(ahead + heading * 0.8f, speed / pace, false, 1f, dt, carry, FollowAvoid, false);
        }
    }
}
