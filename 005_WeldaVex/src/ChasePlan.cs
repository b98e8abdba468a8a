using UnityEngine;

namespace WeldaVex
{
    /// One raven chases, the other circles the player. Once the chaser has been close
    /// enough for long enough, the roles swap.
    internal sealed class ChasePlan : FlightPlan
    {
        internal static float RingMin = 6f;
        internal static float RingMax = 10f;
        internal static float RingTight = 3.5f;
        internal static float Height = 3.5f;

        // How far the circling height swings up and down.
        internal static float Swing = 1.2f;

        // How fast the circling raven flies, as a share of its cruise speed.
        internal static float FleeShare = 0.85f;
        internal static float EdgeMin = 1.2f;

        // The chaser's speed edge over the fleeing raven grows the longer the chase runs.
        internal static float EdgeMax = 3f;
        internal static float EdgeGrow = 0.2f;

        // The chaser aims a touch ahead of the fleeing raven, along its motion.
        internal static float Lead = 0.5f;

        // Where control changes hands, and how long after a swap before a catch can count.
        internal static float CatchAt = 1.5f;
        internal static float CatchAfter = 3f;

        // How much faster the fleeing raven runs at first, easing back to FleeShare over BurstSeconds.
        internal static float Burst = 0.3f;
        internal static float BurstSeconds = 1.5f;

        internal override string Name
        {
            get { return Orders.Plans[Orders.Chase]; }
        }

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            return pin.Player.transform.position +
                facing * new Vector3(pin.Munin ? -4f : 4f, Height, 0f);
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing,
            Vector3 carry, float dt)
        {
            ChaseGame g = ChaseGame.Of(pin.Player);
            int me = pin.Munin ? 1 : 0;
            int he = 1 - me;
            Vector3 mine = pin.transform.position;
            // Each raven writes its own slot every tick; the other's data is used only while
            // fresher than 0.5 s.
            g.Pos[me] = mine;
            // Without a body, the carried player motion stands in for the velocity.
            g.Vel[me] = m.Body != null ? m.Body.Vel : carry;
            g.Seen[me] = Time.time;
            FlightStyle s = m.Body != null ? m.Body.Style : RavenFlight.For(pin.Munin);
            bool heIsHere = Time.time - g.Seen[he] < 0.5f;
            float since = Time.time - g.SwappedAt;
            if (heIsHere && g.MuninChases == pin.Munin)
            {
                // Roles are one shared setting, so the pair always agree on who chases.
                Vector3 ahead = g.Vel[he] - carry;
                Vector3 dir = ahead.sqrMagnitude > 0.25f
                    ? ahead.normalized
                    : (g.Pos[he] - mine).normalized;
                Vector3 aim = g.Pos[he] + ahead * Lead + dir * 1.5f;
                // The speed edge grows by EdgeGrow per second since the swap, but is never above
                // 1.2 times top speed.
                float limit = Mathf.Min(g.Flee[he] + g.Edge + Mathf.Max(0f, since) * EdgeGrow, s.Top * 1.2f);
                m.Steer(aim, limit, false, 0f, dt, carry);
                // The CatchAfter delay stops an instant swap back right after a handover.
                if (since > CatchAfter && (g.Pos[he] - mine).sqrMagnitude < CatchAt * CatchAt) g.Swap();
            }
            else
            {
                g.Breathe(pin.Player, dt);
                // The per-raven ring offset keeps the two height swings out of step.
                float now = Time.time + pin.Ring;
                Vector3 c = pin.Player.transform.position +
                    Vector3.up * (Height + Mathf.Sin(now * 0.5f) * Swing);
                Vector3 at = CirclePlan.Ring(mine, c, g.RingNow, 45f, g.Dir);
                // Flees at a share of cruise, with a burst that fades over BurstSeconds after each swap.
                float flee = s.Cruise * FleeShare * (1f + Burst * (1f - S(since / BurstSeconds)));
                // Published so the chaser's speed limit can key off the fleer's pace.
                g.Flee[me] = flee;
                m.Steer(at, flee, false, 0f, dt, carry);
            }
            m.Finish(dt);
        }
    }
}
