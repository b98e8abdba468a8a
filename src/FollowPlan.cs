using UnityEngine;

namespace WeldaVex
{
    // Where a raven belongs unless given something to do. It trails the owner
    // with a slow irregular wobble, and settles into a circle over their head
    // while they carry little.
    internal sealed class FollowPlan : FlightPlan
    {
        internal static float StillRadiusHugin = 2.6f;
        internal static float StillRadiusMunin = 3.4f;
        internal static float StillSpeedHugin = 4.2f;
        internal static float StillSpeedMunin = 5f;
        internal static float HeavyUp = 2.4f;
        internal static float HeavySide = 0.75f;
        internal static float HeavyBack = 0.7f;
        internal static float HeavyPace = 0.85f;

        private float _still;

        internal override string Name => "слідом";

        internal override void Begin()
        {
            _still = 0f;
        }

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            return Trail(pin, facing);
        }

        private static Vector3 Trail(ShoulderPin pin, Quaternion facing)
        {
            // A slow wobble of its own, so it does not hang rigidly in place.
            float t = pin.Clock + pin.Ring;
            // The three sine rates differ, so the wobble does not repeat on a short cycle. Adding
            // Ring to the clock offsets each raven's phase.
            Vector3 loop = facing * new Vector3(Mathf.Sin(t * 0.4f) * 0.8f, Mathf.Sin(t * 0.55f) * 0.5f, Mathf.Sin(t * 0.3f) * 0.6f);
            // While Odin's wings are shown it keeps up and behind them instead
            // of out to the side.
            bool wings = OdinWings.Shown(pin.Player);
            // Munin sits on the opposite side from Hugin, mirrored by the sign of the sideways
            // offset.
            Vector3 loaded = facing * (wings ? new Vector3(pin.Munin ? -0.9f : 0.9f, 0.4f, -1.6f) : new Vector3(pin.Munin ? -1.2f : 1.2f, 0f, 0f));
            return pin.HoverPoint(facing) + loaded + facing * new Vector3(0f, ShoulderPin.OutUp, -ShoulderPin.OutBack) + loop;
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            if (PairFx.Loaded(pin.Player))
            {
                Heavy(m, pin, facing, carry, dt);
                return;
            }
            float load = carry.magnitude;
            // It only settles while carrying little and while no Odin's wings are shown.
            bool idle = load < 1.5f && !OdinWings.Shown(pin.Player);
            // The blend into settling rises at 0.6 per second and falls at 1.5, so it takes about
            // 1.7 seconds to settle fully and about 0.7 to break off.
            _still = Mathf.MoveTowards(_still, idle ? 1f : 0f, dt * (idle ? 0.6f : 1.5f));
            Vector3 aim = Trail(pin, facing);
            // The further behind it falls, the faster it flies to catch up.
            float apart = Vector3.Distance(pin.transform.position, aim);
            // Speed never drops below 4, grows with the carry vector's length, and gains up to 80%
            // once it is more than 3 units from its aim, reaching the full boost at 11. A carry
            // length of 2 at 7 units apart gives max(4, 3.8) * 1.4 = 5.6.
            float speed = Mathf.Max(4f, load * 1.15f + 1.5f) * (1f + Mathf.Clamp01((apart - 3f) / 8f) * 0.8f);
            // The tiny threshold skips the circle blend once the settle value has fully decayed.
            if (_still > 0.001f)
            {
                // Settled, it circles above their head at a wider radius.
                bool mun = pin.Munin;
                Vector3 head = pin.Player.transform.position + Vector3.up * (mun ? 2.9f : 2.4f);
                Vector3 spot = CirclePlan.Ring(pin.transform.position, head, mun ? StillRadiusMunin : StillRadiusHugin, 40f, mun ? -1f : 1f);
                // The blend weight goes through S rather than straight from the settle value, so
                // the aim and speed shift by S of the settle amount.
                float k = S(_still);
                aim = Vector3.Lerp(aim, spot, k);
                speed = Mathf.Lerp(speed, mun ? StillSpeedMunin : StillSpeedHugin, k);
            }
            // It turns smoothly only while less than half settled.
            m.Steer(aim, speed, _still < 0.5f, 0f, dt, carry, 1f);
            m.Finish(dt);
        }

        // Something weighty is on them. It rides up over a shoulder with a slow
        // bob instead of circling around them.
        private void Heavy(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            // Resetting the settle value here means it has to build up again from zero after the
            // load is gone.
            _still = 0f;
            float t = pin.Clock + pin.Ring;
            Vector3 flat = facing * Vector3.forward;
            flat.y = 0f;
            // A facing that points straight up or down has no flat heading, so it falls back to
            // the raw facing instead of normalizing a zero vector.
            Quaternion look = flat.sqrMagnitude > 0.001f ? Quaternion.LookRotation(flat.normalized) : facing;
            float bob = Mathf.Sin(t * 2.3f) * 0.12f + PairFx.Dip(pin.Player, pin.Munin);
            Vector3 spot = pin.Player.transform.position + look * new Vector3(pin.Munin ? -HeavySide : HeavySide, 0f, -HeavyBack)
                + Vector3.up * (HeavyUp + bob);
            float load = carry.magnitude;
            float gap = Vector3.Distance(pin.transform.position, spot);
            // The catch-up boost starts at 2 units away and doubles the speed by 8; HeavyPace then
            // scales the whole result.
            float speed = Mathf.Max(3f, load * 1.1f + 1f) * HeavyPace * (1f + Mathf.Clamp01((gap - 2f) / 6f));
            m.Steer(spot, speed, true, 0f, dt, carry, 1f);
            m.Body.WingMode = 2;
            m.Finish(dt);
        }
    }
}
