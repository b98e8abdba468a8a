/*
 * Chases the prey transform that Outing.Prey returns, at the body's top speed, aiming ahead of it
 * by its estimated velocity times Lead. The prey is looked up once, on the first Step after Begin,
 * and kept after that. Its velocity comes from how far it moved between consecutive Steps.
 */
using UnityEngine;

namespace WeldaVex
{
    // A dive onto the prey the outing picked, leading it by its speed.
    internal sealed class HuntPlan : FlightPlan
    {
        internal static float Lead = 0.5f;

        private Transform _prey;
        private Vector3 _was;
        private bool _looked;
        private bool _wasSet;

        internal override string Name => "полювання";

        internal override void Begin()
        {
            _looked = false;
            _wasSet = false;
            _prey = null;
        }

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            Transform was = Outing.Prey(pin.Player, pin.Munin);
            // With no prey found, it takes off toward a point six units over the owner.
            return was != null ? was.position : pin.Player.transform.position + Vector3.up * 6f;
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            if (!_looked)
            {
                _looked = true;
                _prey = Outing.Prey(pin.Player, pin.Munin);
            }
            Vector3 get;
            if (_prey != null)
            {
                Vector3 now = _prey.position;
                // The first Step after finding prey has no earlier position, so velocity is zero
                // then, and a zero dt also gives zero.
                Vector3 speed = _wasSet && dt > 0f ? (now - _was) / dt : Vector3.zero;
                _was = now;
                _wasSet = true;
                // Velocity is capped at 20 units per second, so with Lead 0.5 the lead is at most
                // 10 units; prey moving at 8 units per second is led by 4.
                get = now + Vector3.ClampMagnitude(speed, 20f) * Lead;
            }
            else
            {
                // Without prey it circles at height over the owner instead of diving at nothing.
                get = pin.Player.transform.position + Vector3.up * 6f + facing * (Quaternion.Euler(0f, Time.time * 40f, 0f) * Vector3.forward) * 5f;
            }
            m.Steer(get, m.Body != null ? m.Body.Style.Top : 12f, false, 0f, dt, carry, 1f);
            m.Finish(dt);
        }
    }
}
