/*
 * Flies a raven out along the owner's flat heading, starting from where the first Step found them,
 * up to a reach from Orders.ScoutReach. It then hands over to an embedded FollowPlan. The start
 * point, direction, side axis and reach are captured once after Begin, so the run keeps its line
 * while the owner turns. On arrival it notifies Orders once and switches the motor's plan name to
 * the follower's.
 */
using UnityEngine;

namespace WeldaVex
{
    // Flies out along the owner's heading as far as its reach, wandering a
    // little to the sides, then turns back and follows them.
    internal sealed class ScoutRunPlan : FlightPlan
    {
        internal static float Up = 6f;
        internal static float Wander = 2.5f;
        internal static float Carrot = 12f;
        internal static float Pace = 0.85f;

        private readonly FollowPlan _after = new FollowPlan();

        private Vector3 _from;
        private Vector3 _dir;
        private Vector3 _side;
        private float _reach;
        private bool _set;
        private bool _there;

        internal override string Name => Orders.Plans[3];

        internal override void Begin()
        {
            _set = false;
            _there = false;
            _after.Begin();
        }

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            return pin.Player.transform.position + facing * new Vector3(0f, Up, 10f);
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            if (!_set)
            {
                _set = true;
                _from = pin.Player.transform.position;
                _dir = facing * Vector3.forward;
                _dir.y = 0f;
                // A facing that points straight up or down leaves no flat heading, so world
                // forward is used instead.
                _dir = _dir.sqrMagnitude > 0.0001f ? _dir.normalized : Vector3.forward;
                _side = Vector3.Cross(Vector3.up, _dir);
                _reach = Orders.ScoutReach(pin.Player, pin.Munin);
            }
            if (_there)
            {
                // From here on, every Step reports the follower's name to the motor.
                m.SetPlan(_after.Name);
                _after.Step(m, pin, facing, carry, dt);
                return;
            }
            Vector3 at = pin.transform.position;
            float made = Vector3.Dot(at - _from, _dir);
            float t = pin.Clock + pin.Ring;
            // The aim stays Carrot units past the progress made, capped at the reach: with 5 made
            // and a reach of 30 it aims at 17. Backward progress counts as zero.
            float get = Mathf.Min(_reach, Mathf.Max(0f, made) + Carrot);
            Vector3 next = _from + _dir * get + _side * ((Mathf.PerlinNoise(t * 0.15f, pin.Ring) - 0.5f) * 2f * Wander);
            // Height is Up over the higher of the start height and the ground under the aim point,
            // plus noise of up to 0.75 either way.
            next.y = Mathf.Max(_from.y, FlightPlan.Ground(next)) + Up + (Mathf.PerlinNoise(pin.Ring, t * 0.2f) - 0.5f) * 1.5f;
            m.Steer(next, m.Body != null ? m.Body.Style.Top * Pace : 8f, false, 0f, dt, Vector3.zero, 1f);
            m.Finish(dt);
            // Arrival counts from 1.5 short of the reach, because the aim point never goes past
            // the reach.
            if (made >= _reach - 1.5f)
            {
                _there = true;
                Orders.ScoutTurned(pin.Player, pin.Munin);
            }
        }
    }
}
