/*
 * Steers a raven to a target point from RavenFetch in two stages. First it flies at cruise speed
 * to a point Above units over the target. Then it sinks slowly to Low units over the target and
 * keeps trying RavenFetch.Grab there. Begin resets the phase and clears the cached target, so the
 * first Step after Begin reads the target once and keeps it for the rest of the plan. After a
 * successful grab it keeps the same slow, low steer but stops grabbing.
 */
using UnityEngine;

namespace WeldaVex
{
    // Flies up over the chosen container, drops slowly down to its lid and
    // pecks at it until it takes something.
    internal sealed class FetchPlan : FlightPlan
    {
        internal static float Above = 1.6f;
        internal static float Low = 0.35f;
        internal static float Down = 2.5f;
        internal static float Peck = 2.5f;

        /// <summary>
        /// Phase 0 climbs over the target, 1 descends and tries to grab, and 2 holds low after a
        /// grab succeeded.
        /// </summary>
        private int _phase;
        private float _lowAt;
        private Vector3 _to;
        private bool _toSet;

        internal override string Name => Orders.Plans[15];

        internal override void Begin()
        {
            _phase = 0;
            _toSet = false;
        }

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            // With the default Above of 1.6 this aims 3.6 units over the target.
            return RavenFetch.Target(pin.Player, pin.Munin) + Vector3.up * (Above + 2f);
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            if (!_toSet)
            {
                _to = RavenFetch.Target(pin.Player, pin.Munin);
                _toSet = true;
            }
            Vector3 theLid = _to;
            Vector3 at = pin.transform.position;
            if (_phase == 0)
            {
                Vector3 up = theLid + Vector3.up * Above;
                m.Steer(up, m.Body != null ? m.Body.Style.Cruise : 8f, true, 0f, dt, Vector3.zero, 1f);
                m.Finish(dt);
                // Within 1.5 units of the point overhead it starts the descent, and _lowAt starts
                // the Peck timeout.
                if (Vector3.Distance(at, up) < 1.5f)
                {
                    _phase = 1;
                    _lowAt = Time.time;
                }
                return;
            }
            Vector3 down = theLid + Vector3.up * Low;
            m.Steer(down, Down, true, 0f, dt, Vector3.zero, 0.3f);
            m.Finish(dt, 0.6f);
            // Once on the lid, or after trying for long enough, it takes something.
            if (_phase == 1)
            {
                if (Vector3.Distance(at, down) < 0.6f || Time.time - _lowAt > Peck)
                {
                    // A failed grab leaves the phase at 1, so it tries again on each later Step.
                    if (RavenFetch.Grab(pin.Player, pin.Munin))
                    {
                        _phase = 2;
                    }
                }
            }
        }
    }
}
