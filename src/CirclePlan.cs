using UnityEngine;

namespace WeldaVex
{
    // The default flight. Around the owner at ring range, wandering inside it so
    // they do not look to orbit them on a rail.
    internal sealed class CirclePlan : FlightPlan
    {
        internal static float RingMin = 3f;
        internal static float RingMax = 5f;
        internal static float WideMin = 5f;
        internal static float WideMax = 8f;
        internal static float ThermalEvery = 30f;
        internal static float ThermalChanceH = 0.55f;
        internal static float ThermalChanceM = 0.3f;
        internal static float ThermalUp = 7f;
        internal static float ThermalSeconds = 12f;

        private float _lift;

        internal override string Name => "коло";

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            return Aim(pin);
        }

        private static Vector3 Aim(ShoulderPin pin)
        {
            bool m = pin.Munin;
            float t = pin.Clock + pin.Ring;
            bool wide = Outing.IsWide(pin.OutMode);
            Vector3 spot = pin.Player.transform.position + Vector3.up * (wide ? (m ? 5.5f : 6.5f) : (m ? 3.6f : 4.2f));
            float radius = wide
                ? Mathf.Lerp(WideMin, WideMax, Mathf.PerlinNoise(t * (m ? 0.12f : 0.07f), pin.Ring))
                : Mathf.Lerp(RingMin, RingMax, Mathf.PerlinNoise(t * (m ? 0.18f : 0.1f), pin.Ring));
            float dir = Outing.Clockwise(pin.OutMode) ? 1f : -1f;
            // Very slow up-and-down: it reads as flying rather than being pinned to an altitude.
            float drift = Mathf.Sin(t * (m ? 0.7f : 0.45f)) * (m ? 0.6f : 1f) + Mathf.Sin(t * 1.9f) * 0.15f;
            // With room above the owner it climbs higher and widens its circle.
            // It is only ever raised this way, never lowered.
            float roof = ClearSky.Room(pin.Player);
            // Staying 1.5 under the roof keeps it clear of whatever is overhead.
            float cap = Mathf.Min(roof - 1.5f, m ? ClearSky.HighMunin : ClearSky.HighHugin);
            float haveUp = spot.y - pin.Player.transform.position.y;
            // The spot is only ever raised: a cap at or below the current height leaves the spot
            // and radius unchanged.
            if (cap > haveUp)
            {
                // The rise fraction is how much of the step from the current height up to the
                // highest allowed height the cap covers. The 0.1 floor prevents dividing by zero
                // or a negative when already at that height.
                float rise = Mathf.Clamp01((cap - haveUp) / Mathf.Max(0.1f, (m ? ClearSky.HighMunin : ClearSky.HighHugin) - haveUp));
                spot = pin.Player.transform.position + Vector3.up * cap;
                radius = Mathf.Lerp(radius, Mathf.Lerp(ClearSky.RingMin, ClearSky.RingMax, Mathf.PerlinNoise(t * (m ? 0.12f : 0.07f), pin.Ring)), rise);
            }
            Vector3 target = Ring(pin.transform.position, spot, radius, m ? 40f : 32f, dir);
            return target + Vector3.up * drift;
        }

        internal static Vector3 Ring(Vector3 at, Vector3 mid, float r, float lead, float dir)
        {
            Vector3 rel = at - mid;
            // Atan2 of x over z gives the bearing from the centre, measured the same way AngleAxis
            // turns Vector3.forward, so adding the lead moves the target ahead along the circle in
            // the direction dir.
            float ang = Mathf.Atan2(rel.x, rel.z) * Mathf.Rad2Deg;
            return mid + Quaternion.AngleAxis(ang + dir * lead, Vector3.up) * (Vector3.forward * r);
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            bool muninov = pin.Munin;
            // The chance is fixed for each stretch of time and only counts while
            // the owner is in the clear.
            long bucket = (long)(Net / ThermalEvery);
            double into = Net - bucket * ThermalEvery;
            bool roll = FlightPlan.Dice(pin, 3, bucket) < (muninov ? ThermalChanceM : ThermalChanceH) && into < ThermalSeconds
                && ClearSky.Room(pin.Player) > 0f;
            // Lift ramps up over the first 1/1.4 of ThermalSeconds, about 8.6 seconds at 12, and
            // is fully off after that.
            float targetLift = roll ? ThermalUp * Mathf.Clamp01((float)into / ThermalSeconds * 1.4f) : 0f;
            _lift = Mathf.MoveTowards(_lift, targetLift, dt * (roll ? 0.8f : 1.2f));
            // As it rises it also widens its circle and slows down.
            float over = Mathf.Clamp01(_lift / 2f);
            Vector3 spot = Aim(pin) + Vector3.up * _lift;
            if (over > 0f)
            {
                Vector3 p = pin.Player.transform.position;
                Vector3 wide = Vector3.ProjectOnPlane(spot - p, Vector3.up);
                // This pushes the spot outward from the owner on the horizontal plane. Directly
                // overhead the flat offset is zero and normalized stays zero.
                spot += wide.normalized * over * 2.5f;
            }
            m.Steer(spot, m.Body.Style.Cruise * (muninov ? 0.8f : 0.65f) * Mathf.Lerp(1f, 0.75f, over), false, 0f, dt, carry, 1f);
            m.Body.WingMode = roll && over > 0.3f ? 1 : 0;
            m.Finish(dt);
            // No play is started while it rides a thermal.
            if (!roll)
            {
                FlightPlan.MaybePlay(m, pin);
            }
        }
    }
}
