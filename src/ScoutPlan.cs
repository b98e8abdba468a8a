/*
 * Sends a raven at top speed to a point ScoutAhead in front of the owner, swaying up to three
 * units sideways, then brings it back. The outward leg ends when the value Steer returns drops
 * below 4, or when the raven is past ScoutAhead along the owner's facing. On the way back it flies
 * to 1.5 units over the hover point. Within 8 units of that point it hands each Step to an
 * embedded FollowPlan, which Begin resets together with the return flag.
 */
using UnityEngine;

namespace WeldaVex
{
    // Flies out ahead of the owner, then comes back and trails them again.
    internal sealed class ScoutPlan : FlightPlan
    {
        internal override string Name => "розвідка";

        private readonly FollowPlan _along = new FollowPlan();
        private bool _back;

        internal override void Begin()
        {
            _back = false;
            _along.Begin();
        }

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            return Target(pin, facing);
        }

        private Vector3 Target(ShoulderPin pin, Quaternion facing)
        {
            float t = pin.Clock + pin.Ring;
            // The target is rebuilt from the owner's current position and facing on every Step, so
            // it moves with them.
            return pin.Player.transform.position + facing * new Vector3(Mathf.Sin(t * 0.8f) * 3f, 0f, ShoulderPin.ScoutAhead)
                   + Vector3.up * ShoulderPin.ScoutUp;
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            if (!_back)
            {
                Vector3 future = Target(pin, facing);
                float there = m.Steer(future, m.Body.Style.Top, false, 0f, dt, carry, 1f);
                m.Finish(dt);
                FlightPlan.MaybePlay(m, pin);
                // Progress is measured from the owner's current position along their facing, not
                // from where the flight began.
                float made = Vector3.Dot(pin.transform.position - pin.Player.transform.position, facing * Vector3.forward);
                if (there < 4f || made > ShoulderPin.ScoutAhead)
                {
                    _back = true;
                }
                return;
            }
            Vector3 home = pin.HoverPoint(facing) + Vector3.up * 1.5f;
            // This test runs on every Step, so if the raven drifts beyond 8 units it goes back to
            // flying straight home at top speed.
            if (Vector3.Distance(pin.transform.position, home) < 8f)
            {
                _along.Step(m, pin, facing, carry, dt);
                return;
            }
            m.Steer(home, m.Body.Style.Top, false, 0f, dt, carry, 1f);
            m.Finish(dt);
        }
    }
}
