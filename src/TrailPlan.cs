using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The default: ride just off your shoulder, drifting along with your pace.
    /// </summary>
    internal sealed class TrailPlan : FlightPlan
    {
        internal override string Name { get { return "за тобою"; } }

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        { return pin.HoverPoint(facing) + facing * new Vector3(0f, ShoulderPin.FollowUp, -ShoulderPin.FollowBack); }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            // The pair holds one shoulder each, a little to either side of the same point behind you.
            var off = facing * new Vector3(pin.Munin ? -0.35f : 0.35f, 0f, 0f);
            var t = pin.HoverPoint(facing) + facing * new Vector3(0f, ShoulderPin.FollowUp, -ShoulderPin.FollowBack) + off;
            // At least 6, otherwise 1.3 × the carry plus 2, so the birds keep up as you run
            // faster.
            m.Steer(t, Mathf.Max(6f, carry.magnitude * 1.3f + 2f), true, 0f, dt, carry);
            m.Finish(dt, 0f);
        }
    }
}
