using System;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// HOW a raven aims itself while she is beside you instead of on a
    /// shoulder. The rules of flying (pulling strength, pacing, the bank) are
    /// the motor's and the same for all of them; what differs is only WHERE
    /// she wants to be at a given moment.
    /// </summary>
    internal abstract class FlightPlan
    {
        internal abstract string Name { get; }

        /// <summary>Steers her for this frame.</summary>
        internal abstract void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt);

        /// <summary>Where her first flight from the shoulder aims.</summary>
        internal virtual Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            return pin.Player.transform.position + facing * (Vector3.forward * 5f + Vector3.up * 4f);
        }

        /// <summary>A flight is starting — clear whatever it kept between its orders.</summary>
        internal virtual void Begin() { }

        /// <summary>
        /// Smoothstep: clamps x to 0..1, then eases in and out. For example, 0.5 gives 0.5 and 0.25
        /// gives 0.15625, with a flat slope at both ends.
        /// </summary>
        protected static float S(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        /// <summary>The ground (or water) under a point, so she flies over it and not in it.</summary>
        protected static float Ground(Vector3 at)
        {
            // Fallback when there is no zone system or it throws: 20 below the point itself.
            // Callers that take the max with their own floor never sink under that floor.
            float g = at.y - 20f;
            try
            {
                // Water counts as ground, so a point over a lake gets the water surface rather
                // than the lake bed.
                if (ZoneSystem.instance != null)
                    g = Mathf.Max(ZoneSystem.instance.GetGroundHeight(at), ZoneSystem.instance.m_waterLevel);
            }
            catch { }
            return g;
        }
    }

    /// <summary>
    /// Behind you, eyes forward. While you stand still she eases into a slow
    /// orbit around you and back out once you move on.
    /// </summary>
    internal sealed class FollowPlan : FlightPlan
    {
        private float _still;
        internal static float StillRadiusHugin = 2.6f;
        internal static float StillRadiusMunin = 3.4f;
        internal static float StillSpeedHugin = 4.2f;
        internal static float StillSpeedMunin = 5f;

        internal override string Name { get { return "слідом"; } }
        internal override void Begin() { _still = 0f; }

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            return Trail(pin, facing);
        }

        private static Vector3 Trail(ShoulderPin pin, Quaternion facing)
        {
            // pin.Ring offsets the time, so two ravens sharing a pattern do not breathe in step.
            float t = Time.time + pin.Ring;
            Vector3 breath = facing * new Vector3(
                Mathf.Sin(t * 0.4f) * 0.8f,
                Mathf.Sin(t * 0.55f) * 0.5f,
                Mathf.Sin(t * 0.3f) * 0.6f);
            // With the wings shown she keeps up and back from his side;
            // otherwise she stays out to the side of her shoulder.
            Vector3 outout = facing * (OdinWings.Shown(pin.Player)
                ? new Vector3(pin.Munin ? -0.9f : 0.9f, 0.4f, -1.6f)
                : new Vector3(pin.Munin ? -1.2f : 1.2f, 0f, 0f));
            return pin.HoverPoint(facing) + outout + facing * new Vector3(0f, ShoulderPin.OutUp, -ShoulderPin.OutBack) + breath;
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            float ws = carry.magnitude;
            // Standing still (and no wings shown) blends her into the orbit.
            bool turning = ws < 1.5f && !OdinWings.Shown(pin.Player);
            // Easing in takes about 1.7 s (rate 0.6) and easing out about 0.7 s (rate 1.5).
            // Leaving the orbit is quicker than settling into it.
            _still = Mathf.MoveTowards(_still, turning ? 1f : 0f, dt * (turning ? 0.6f : 1.5f));

            Vector3 trail = Trail(pin, facing);
            float dist = Vector3.Distance(pin.transform.position, trail);
            // The floor is 4. Above that, for example, a walk speed of 6 gives 6 × 1.15 + 1.5 =
            // 8.4.
            float cruise = Mathf.Max(4f, ws * 1.15f + 1.5f);
            // Catch-up boost: none within 3 of the trail point, rising to +80% at 11 or more. For
            // example, at dist 7 with cruise 4: 4 × 1.4 = 5.6.
            float speed = cruise * (1f + Mathf.Clamp01((dist - 3f) / 8f) * 0.8f);

            if (_still > 0.001f)
            {
                // Hugin circles one way, Munin the other, a little higher and
                // wider. She eases into each orbit and back out with _still.
                bool munin = pin.Munin;
                Vector3 focus = pin.Player.transform.position + Vector3.up * (munin ? 2.9f : 2.4f);
                // Munin gets a negative direction, so the two ravens circle opposite ways.
                Vector3 stillTarget = CirclePlan.Ring(pin.transform.position, focus,
                    munin ? StillRadiusMunin : StillRadiusHugin, 40f, munin ? -1f : 1f);
                float k = S(_still);
                trail = Vector3.Lerp(trail, stillTarget, k);
                speed = Mathf.Lerp(speed, munin ? StillSpeedMunin : StillSpeedHugin, k);
            }

            // The third argument is true only while she is less than half blended into the orbit.
            m.Steer(trail, speed, _still < 0.5f, 0f, dt, carry);
            m.Finish(dt, 0f);
        }
    }

    /// <summary>
    /// She circles above you, in a close or a wide ring, turning the way the
    /// outing mode asks.
    /// </summary>
    internal sealed class CirclePlan : FlightPlan
    {
        internal static float RingMin = 3f, RingMax = 5f, WideMin = 5f, WideMax = 8f;

        internal override string Name { get { return "коло"; } }

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing) { return Aim(pin); }

        private static Vector3 Aim(ShoulderPin pin)
        {
            bool munin = pin.Munin;
            float t = Time.time + pin.Ring;
            bool wide = Outing.IsWide(pin.OutMode);
            Vector3 mid = pin.Player.transform.position + Vector3.up * (wide ? (munin ? 5.5f : 6.5f) : (munin ? 3.6f : 4.2f));
            float r = wide
                ? Mathf.Lerp(WideMin, WideMax, Mathf.PerlinNoise(t * (munin ? 0.12f : 0.07f), pin.Ring))
                : Mathf.Lerp(RingMin, RingMax, Mathf.PerlinNoise(t * (munin ? 0.18f : 0.1f), pin.Ring));
            float dir = Outing.Clockwise(pin.OutMode) ? 1f : -1f;
            float ph = Mathf.Sin(t * (munin ? 0.7f : 0.45f)) * (munin ? 0.6f : 1f) + Mathf.Sin(t * 1.9f) * 0.15f;
            return Ring(pin.transform.position, mid, r, munin ? 40f : 32f, dir) + Vector3.up * ph;
        }

        internal static Vector3 Ring(Vector3 at, Vector3 mid, float r, float lead, float dir)
        {
            Vector3 off = at - mid;
            // Her current bearing from the middle, in degrees, measured around the y axis from +z.
            float cur = Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg;
            // The target is placed `lead` degrees further along the ring than she is now, so she
            // is always chasing the next arc. A dir of -1 turns the other way. For example, at
            // bearing 90 with lead 40 and dir 1, she aims at 130.
            Quaternion bank = Quaternion.AngleAxis(cur + dir * lead, Vector3.up);
            // The target sits at the ring's radius regardless of how far she is from the middle.
            // Her height is taken from mid, not from her own.
            return mid + bank * (Vector3.forward * r);
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            bool munin = pin.Munin;
            Vector3 aim = Aim(pin);
            // Pacing is a share of her own cruise speed; the bank is the motor's.
            m.Steer(aim, m.Body.Style.Cruise * (munin ? 0.8f : 0.65f), false, 0f, dt, carry);
            m.Finish(dt, 0f);
        }
    }

    /// <summary>
    /// Scouting AHEAD: out in front of where her user is looking, then back to
    /// the shoulder. Once she is near home again the ordinary follow takes
    /// over. It keeps state from one frame to the next (whether she has
    /// turned back), so it is a plan and not a spot.
    /// </summary>
    internal sealed class ScoutPlan : FlightPlan
    {
        private readonly FollowPlan _along = new FollowPlan();
        private bool _back;

        internal override string Name { get { return "розвідка"; } }
        internal override void Begin() { _back = false; _along.Begin(); }

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing) { return Target(pin, facing); }

        private Vector3 Target(ShoulderPin pin, Quaternion facing)
        {
            float t = Time.time + pin.Ring;
            return pin.Player.transform.position
                + facing * new Vector3(Mathf.Sin(t * 0.8f) * 3f, 0f, ShoulderPin.ScoutAhead)
                + Vector3.up * ShoulderPin.ScoutUp;
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            if (!_back)
            {
                Vector3 target = Target(pin, facing);
                float left = m.Steer(target, m.Body.Style.Top, false, 0f, dt, carry);
                m.Finish(dt, 0f);
                float ahead = Vector3.Dot(pin.transform.position - pin.Player.transform.position,
                    facing * Vector3.forward);
                // Close to the target, or already further out than it, the
                // job is done and she turns back.
                if (left < 4f || ahead > ShoulderPin.ScoutAhead) _back = true;
                return;
            }

            Vector3 spot = pin.HoverPoint(facing) + Vector3.up * 1.5f;
            // Within 8 of home she switches to the follow. Past that she heads straight home at
            // top speed.
            if (Vector3.Distance(pin.transform.position, spot) < 8f)
            {
                // Home: the usual follow.
                _along.Step(m, pin, facing, carry, dt);
                return;
            }
            // Still coming round: head for her shoulder at top speed, so she
            // reads as HURRYING back and not wandering off.
            m.Steer(spot, m.Body.Style.Top, false, 0f, dt, carry);
            m.Finish(dt, 0f);
        }
    }

    /// <summary>
    /// A straight scouting run along the way her user was LOOKING when she
    /// was sent, at a set height over the ground, then the ordinary follow.
    /// </summary>
    internal sealed class ScoutRunPlan : FlightPlan
    {
        internal static float Up = 6f, Wander = 2.5f, Carrot = 12f, Pace = 0.85f;
        private readonly FollowPlan _after = new FollowPlan();
        private Vector3 _from, _dir, _side;
        private float _reach;
        private bool _set, _there;

        internal override string Name { get { return Orders.Plans[3]; } }
        internal override void Begin() { _set = false; _there = false; _after.Begin(); }
        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing) { return pin.Player.transform.position + facing * new Vector3(0f, Up, 10f); }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            // The way is fixed at the moment she is sent: ahead where her user
            // was looking, and how far she may go.
            if (!_set)
            {
                _set = true;
                _from = pin.Player.transform.position;
                // The way is flattened to the horizontal. Looking straight up or down would leave
                // almost nothing, so it falls back to world forward.
                _dir = facing * Vector3.forward; _dir.y = 0f;
                _dir = _dir.sqrMagnitude > 0.0001f ? _dir.normalized : Vector3.forward;
                _side = Vector3.Cross(Vector3.up, _dir);
                _reach = Orders.ScoutReach(pin.Player, pin.Munin);
            }
            // The plan name is switched over to the follow's, but this object keeps stepping the
            // follow itself.
            if (_there) { m.SetPlan(_after.Name); _after.Step(m, pin, facing, carry, dt); return; }

            // How far along the way she has come, and a point a little ahead
            // of her so she keeps her pace instead of slowing to it.
            Vector3 pos = pin.transform.position;
            float along = Vector3.Dot(pos - _from, _dir);
            float t = Time.time + pin.Ring;
            // The carrot is capped at _reach, so near the end she aims at the end itself. A
            // negative along, when she is still behind the start, counts as 0. For example, with
            // along 5, Carrot 12 and _reach 40, she aims 17 out.
            Vector3 p = _from + _dir * Mathf.Min(_reach, Mathf.Max(0f, along) + Carrot)
                + _side * ((Mathf.PerlinNoise(t * 0.15f, pin.Ring) - 0.5f) * 2f * Wander);
            // She never flies lower than the height she was sent from, even over a dip. Up and a
            // ±0.75 Perlin drift are added on top.
            p.y = Mathf.Max(_from.y, Ground(p)) + Up + (Mathf.PerlinNoise(pin.Ring, t * 0.2f) - 0.5f) * 1.5f;

            // Carry is passed as zero, so the run does not move with the player. Top speed is 8
            // when there is no body.
            m.Steer(p, m.Body != null ? m.Body.Style.Top * Pace : 8f, false, 0f, dt, Vector3.zero);
            m.Finish(dt, 0f);

            // The 1.5 margin lets her count as arrived even if she never quite reaches _reach.
            // ScoutTurned fires once only, because _there then short-circuits every later frame.
            if (along >= _reach - 1.5f) { _there = true; Orders.ScoutTurned(pin.Player, pin.Munin); }
        }
    }

    /// <summary>
    /// FETCH: over the spot captured at takeoff, then down ONTO the ground
    /// until she has grabbed the item.
    /// </summary>
    internal sealed class FetchPlan : FlightPlan
    {
        internal static float Above = 1.6f, Low = 0.35f, Down = 2.5f, Peck = 2.5f;
        private int _phase;
        private float _lowAt;
        private Vector3 _to;
        private bool _toSet;

        internal override string Name { get { return Orders.Plans[15]; } }
        internal override void Begin() { _phase = 0; _toSet = false; }
        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing) { return RavenFetch.Target(pin.Player, pin.Munin) + Vector3.up * (Above + 2f); }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            // The fetch spot is locked on the first frame, so the owner
            // walking on before the fetch completes doesn't drag it away.
            if (!_toSet) { _to = RavenFetch.Target(pin.Player, pin.Munin); _toSet = true; }
            Vector3 at = _to;
            Vector3 p = pin.transform.position;
            if (_phase == 0)
            {
                Vector3 over = at + Vector3.up * Above;
                m.Steer(over, m.Body != null ? m.Body.Style.Cruise : 8f, true, 0f, dt, Vector3.zero);
                m.Finish(dt, 0f);
                // A phase is never set back to 0 inside a flight. Only Begin resets it.
                if (Vector3.Distance(p, over) < 1.5f) { _phase = 1; _lowAt = Time.time; }
                return;
            }
            // She comes down ONTO the item and stays there.
            Vector3 low = at + Vector3.up * Low;
            // Once in phase 1 or 2 she keeps steering onto the low point every frame. Phase 2 only
            // stops further grab attempts.
            m.Steer(low, Down, true, 0f, dt, Vector3.zero, 0.3f, false);
            m.Finish(dt, 0.6f);
            // Grab once she is down, or after a short wait at most.
            if (_phase == 1 && (Vector3.Distance(p, low) < 0.6f || Time.time - _lowAt > Peck))
            {
                // A failed grab leaves phase 1, so it is retried every frame after that.
                if (RavenFetch.Grab(pin.Player, pin.Munin)) _phase = 2;
            }
        }
    }

    /// <summary>
    /// HUNT: she chases the prey picked when the flight starts at top speed,
    /// or, with none near, circles high over her user.
    /// </summary>
    internal sealed class HuntPlan : FlightPlan
    {
        // How far ahead of the target she is flying, in seconds of its own
        // speed, so she tracks a moving target rather than where it WAS.
        internal static float Lead = 0.5f;
        private Transform _prey;
        private Vector3 _was;
        private bool _looked, _wasSet;

        internal override string Name { get { return "полювання"; } }
        internal override void Begin() { _looked = false; _wasSet = false; _prey = null; }

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            Transform prey = Outing.Prey(pin.Player, pin.Munin);
            return prey != null ? prey.position : pin.Player.transform.position + Vector3.up * 6f;
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            // She aims at where the prey is AND, a little, where it is going,
            // from its speed since the last frame.
            if (!_looked)
            {
                _looked = true;
                // Prey is chosen once per flight. If it is destroyed later, Unity's null check
                // sends her to the circling branch.
                _prey = Outing.Prey(pin.Player, pin.Munin);
            }
            Vector3 aim;
            if (_prey != null)
            {
                Vector3 p = _prey.position;
                // The first frame has no previous position, so velocity is zero. A dt of zero is
                // also guarded so there is no divide.
                Vector3 vel = (_wasSet && dt > 0f) ? (p - _was) / dt : Vector3.zero;
                _was = p; _wasSet = true;
                // Velocity is clamped to 20, so the lead is at most 10 units ahead. Teleports and
                // spikes cannot fling her aim.
                aim = p + Vector3.ClampMagnitude(vel, 20f) * Lead;
            }
            else
            {
                aim = pin.Player.transform.position + Vector3.up * 6f
                    + facing * (Quaternion.Euler(0f, Time.time * 40f, 0f) * Vector3.forward) * 5f;
            }
            float speed = m.Body != null ? m.Body.Style.Top : 12f;
            m.Steer(aim, speed, false, 0f, dt, carry);
            m.Finish(dt, 0f);
        }
    }

    /// <summary>
    /// Hover: she hangs near her shoulder point, drifting between little spots
    /// in the air. While she floats and is not held, she is given a slow living
    /// sway that fades as she picks up speed.
    /// </summary>
    internal sealed class HoverPlan : FlightPlan
    {
        private Vector3 _spot, _spotNow;
        private float _spotNext;
        private Quaternion _airRot;
        private bool _airSet;

        internal override string Name { get { return "танець"; } }
        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            return pin.HoverPoint(facing);
        }
        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            // A new spot every few seconds on each side — they stop mirroring and
            // wander off centre.
            if (Time.time >= _spotNext)
            {
                // Each raven redraws its spot every 3 to 6 s, at random, so the two fall out of
                // step.
                _spotNext = Time.time + UnityEngine.Random.Range(3f, 6f);
                float side = pin.Munin ? -1f : 1f;
                // The x range is skewed outward (-0.15..0.35) and mirrored by side, so each leans
                // to her own side.
                _spot = new Vector3(
                    UnityEngine.Random.Range(-0.15f, 0.35f) * side,
                    UnityEngine.Random.Range(-0.1f, 0.35f),
                    UnityEngine.Random.Range(-0.4f, 0.3f));
            }
            // The spot is only ever approached at 0.35 per second, so each redraw glides over
            // rather than jumping.
            _spotNow = Vector3.MoveTowards(_spotNow, _spot, dt * 0.35f);

            m.Steer(pin.HoverPoint(facing) + facing * _spotNow, 3f, true, 0f, dt, carry);
            // She looks where HER USER is looking, so she doesn't spin around
            // and sit backward while you watch.
            m.Body.FaceHint(pin.Player.transform.forward, 1f);
            m.Finish(dt, 0f);

            // While held, the sway is dropped and _airSet cleared, so the next sway starts fresh
            // without slerping from a stale rotation.
            if (m.Holding) { _airSet = false; return; }

            float ws = (m.Body.Vel - carry).magnitude;
            // Full sway at or below 0.5 relative speed, fading to none at 2.5.
            AliveInAir(pin, facing, 1f - Mathf.Clamp01((ws - 0.5f) / 2f));
        }

        /// <summary>
        /// Her hovering while you stand still, given life: a slow Perlin-walked
        /// scan yaw, a roll bob from two sines, and a small pitch tip at the
        /// hover rate, blended onto her rotation by k.
        /// </summary>
        private void AliveInAir(ShoulderPin pin, Quaternion facing, float k)
        {
            // Clearing _airSet here means the sway snaps to its pattern when it resumes instead of
            // easing from an old rotation.
            if (k <= 0.001f) { _airSet = false; return; }

            float t = Time.time;
            // A time offset for Munin, so the two ravens do not sway in mirror step.
            float o = pin.Munin ? 3.7f : 0f;
            float scan = (Mathf.PerlinNoise(t * 0.18f, o) - 0.5f) * 70f;
            float bob = Mathf.Sin(t * 0.9f + o) * 5f + Mathf.Sin(t * 2.3f + o * 1.3f) * 2f;
            float tip = Mathf.Sin(t * (ShoulderLife.HoverVanilla ? ShoulderLife.BeatHz : ShoulderLife.HoverHz) * Mathf.PI * 2f + o) * 2.5f;
            Quaternion look = facing * Quaternion.AngleAxis(scan, Vector3.up)
                * Quaternion.AngleAxis(bob, Vector3.forward)
                * Quaternion.AngleAxis(tip, Vector3.right)
                * Quaternion.Euler(Shoulder.Rotation);
            // The first frame takes the look directly. After that it eases at about 3× per second
            // of frame time.
            _airRot = _airSet ? Quaternion.Slerp(_airRot, look, Mathf.Clamp01(Time.deltaTime * 3f)) : look;
            _airSet = true;
            pin.transform.rotation = Quaternion.Slerp(pin.transform.rotation, _airRot, k);
        }
    }
}
