/*
 * Flight behaviours for a companion bird: every plan works out a target point each frame, passes
 * it to RavenMotor.Steer with a speed, then calls Finish. TakeoffAim gives the first point after
 * launch, and Begin resets per-run state. Plans read the ShoulderPin for the player, the hover
 * point, the Munin flag and pin.Ring, which is added to Time.time and used as a noise seed so each
 * bird's wobble is shifted. ScoutPlan and ScoutRunPlan hand over to an embedded FollowPlan once
 * their run is done, so Begin must run before a plan is reused.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using ZThread = System.Threading.Thread;

namespace WeldaVex;

internal abstract class FlightPlan
{
    internal abstract string Name { get; }
    internal abstract void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt);
    /// <summary>
    /// The default takeoff point is 5 units ahead of the player and 4 up, rotated by the player's
    /// facing.
    /// </summary>
    internal virtual Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing) => pin.Player.transform.position + facing * (Vector3.forward * 5f + Vector3.up * 4f);
    internal virtual void Begin() { }
    /// <summary>
    /// Smoothstep on a clamped input, for example 0.5 gives 0.5 and 0.25 gives 0.15625, so blends
    /// ease in and out.
    /// </summary>
    protected static float S(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

protected static float Ground(Vector3 at)
{
    // Falls back to 20 below the query point if ZoneSystem is missing or throws.
    float g = at.y - 20f;
    // Taking the larger of ground and water level keeps targets above the water surface.
    try { if (ZoneSystem.instance != null) g = Mathf.Max(ZoneSystem.instance.GetGroundHeight(at), ZoneSystem.instance.m_waterLevel); }
    catch { }
    return g;
}
}

sealed class FollowPlan : FlightPlan
{
    /// <summary>
    /// Orbit radius and speed used when the player stands still, with Munin circling wider and
    /// faster.
    /// </summary>
    internal static float StillRadiusHugin = 2.6f, StillRadiusMunin = 3.4f, StillSpeedHugin = 4.2f, StillSpeedMunin = 5f;
    /// <summary>
    /// 0 while the player moves and 1 once they have been still long enough, eased between the two.
    /// </summary>
    private float _still;
    internal override string Name => "слідом";
    internal override void Begin() => _still = 0f;
    internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing) => Trail(pin, facing);

    private static Vector3 Trail(ShoulderPin pin, Quaternion facing)
    {
        float t = Time.time + pin.Ring;
        Vector3 tremor = facing * new Vector3(Mathf.Sin(t * 0.4f) * 0.8f, Mathf.Sin(t * 0.55f) * 0.5f, Mathf.Sin(t * 0.3f) * 0.6f);
        Vector3 side = facing * new Vector3(pin.Munin ? -1.2f : 1.2f, 0f, 0f);
        Vector3 back = facing * new Vector3(0f, ShoulderPin.OutUp, -ShoulderPin.OutBack);
        return pin.HoverPoint(facing) + side + back + tremor;
    }

    internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
    {
        float spd = carry.magnitude;
        // Below a carry speed of 1.5 it rises at 0.6 per second (full after about 1.7 s);
        // otherwise it falls at 1.5 per second, so the bird leaves the orbit quicker than it
        // enters it.
        _still = Mathf.MoveTowards(_still, spd < 1.5f ? 1f : 0f, dt * (spd < 1.5f ? 0.6f : 1.5f));
        Vector3 aim = Trail(pin, facing);
        float gap = Vector3.Distance(pin.transform.position, aim);
        // Speed grows with both player speed and gap: at spd 6 the base is max(4, 8.4) = 8.4, and
        // a gap of 11 or more multiplies it by 1.8, giving 15.12.
        float chase = Mathf.Max(4f, spd * 1.15f + 1.5f) * (1f + Mathf.Clamp01((gap - 3f) / 8f) * 0.8f);
        if (_still > 0.001f)
        {
            bool mu = pin.Munin;
            Vector3 focus = pin.Player.transform.position + Vector3.up * (mu ? 2.9f : 2.4f);
            // The orbit point is 40 degrees ahead on a circle around a spot above the player's
            // head, with Munin going the opposite way.
            Vector3 ring = CirclePlan.Ring(pin.transform.position, focus, mu ? StillRadiusMunin : StillRadiusHugin, 40f, mu ? -1f : 1f);
            float b = S(_still);
            aim = Vector3.Lerp(aim, ring, b);
            chase = Mathf.Lerp(chase, mu ? StillSpeedMunin : StillSpeedHugin, b);
        }
        // The boolean is true only in the first half of the still blend.
        m.Steer(aim, chase, _still < 0.5f, 0f, dt, carry);
        m.Finish(dt);
    }

}

sealed class CirclePlan : FlightPlan
{
    internal static float RingMin = 3f, RingMax = 5f;
    internal static float WideMin = 5f, WideMax = 8f;
    internal override string Name => "коло";
    internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing) => Aim(pin);

    private static Vector3 Aim(ShoulderPin pin)
    {
        bool mu = pin.Munin;
        float t = Time.time + pin.Ring;
        bool wide = Outing.IsWide(pin.OutMode);
        Vector3 focus = pin.Player.transform.position + Vector3.up * (wide ? (mu ? 5.5f : 6.5f) : (mu ? 3.6f : 4.2f));
        // Perlin noise slowly drifts the radius within the chosen range, and Munin samples it
        // faster.
        float r = wide
            ? Mathf.Lerp(WideMin, WideMax, Mathf.PerlinNoise(t * (mu ? 0.12f : 0.07f), pin.Ring))
            : Mathf.Lerp(RingMin, RingMax, Mathf.PerlinNoise(t * (mu ? 0.18f : 0.1f), pin.Ring));
        float dir = Outing.Clockwise(pin.OutMode) ? 1f : -1f;
        float lead = Mathf.Sin(t * (mu ? 0.7f : 0.45f)) * (mu ? 0.6f : 1f) + Mathf.Sin(t * 1.9f) * 0.15f;
        return Ring(pin.transform.position, focus, r, mu ? 40f : 32f, dir) + Vector3.up * lead;
    }

    /// <summary>
    /// Takes the bird's horizontal bearing around mid and returns the point r away at that bearing
    /// plus lead degrees in direction dir. The target therefore always sits ahead of the bird on
    /// the circle and pulls it around, at mid's height.
    /// </summary>
    internal static Vector3 Ring(Vector3 at, Vector3 mid, float r, float lead, float dir)
    {
        Vector3 from = at - mid;
        float theta = Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg;
        return mid + Quaternion.AngleAxis(theta + dir * lead, Vector3.up) * (Vector3.forward * r);
    }

    internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
    {
        bool mu = pin.Munin;
        Vector3 aim = Aim(pin);
        m.Steer(aim, m.Body.Style.Cruise * (mu ? 0.8f : 0.65f), false, 0f, dt, carry);
        m.Finish(dt);
    }
}

sealed class ScoutPlan : FlightPlan
{
    private readonly FollowPlan _along = new FollowPlan();
    /// <summary>
    /// Set once the outbound leg ends, and stays set until Begin.
    /// </summary>
    private bool _back;
    internal override string Name => "розвідка";
    internal override void Begin() { _back = false; _along.Begin(); }
    internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing) => Target(pin, facing);

    private Vector3 Target(ShoulderPin pin, Quaternion facing)
    {
        float t = Time.time + pin.Ring;
        // The point sways up to 3 units sideways while staying ScoutAhead in front of the player
        // and ScoutUp above.
        return pin.Player.transform.position + facing * new Vector3(Mathf.Sin(t * 0.8f) * 3f, 0f, ShoulderPin.ScoutAhead) + Vector3.up * ShoulderPin.ScoutUp;
    }

    internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
    {
        if (!_back)
        {
            Vector3 aim = Target(pin, facing);
            float left = m.Steer(aim, m.Body.Style.Top, false, 0f, dt, carry);
            m.Finish(dt);
            float ahead = Vector3.Dot(pin.transform.position - pin.Player.transform.position, facing * Vector3.forward);
            // Turns back when the value Steer returns drops under 4, or when the bird has passed
            // ScoutAhead along the player's facing.
            if (left < 4f || ahead > ShoulderPin.ScoutAhead) _back = true;
        }
        else
        {
            Vector3 home = pin.HoverPoint(facing) + Vector3.up * 1.5f;
            // Within 8 units of home it behaves like following; further away it flies straight
            // home at top speed.
            if (Vector3.Distance(pin.transform.position, home) < 8f) _along.Step(m, pin, facing, carry, dt);
            else { m.Steer(home, m.Body.Style.Top, false, 0f, dt, carry); m.Finish(dt); }
        }
    }
}

sealed class ScoutRunPlan : FlightPlan
{
    internal static float Up = 6f, Wander = 2.5f, Carrot = 12f, Pace = 0.85f;
    private readonly FollowPlan _after = new FollowPlan();
    private Vector3 _from, _dir, _side;
    private float _reach;
    private bool _set, _there;
    internal override string Name => Orders.Plans[3];
    internal override void Begin() { _set = false; _there = false; _after.Begin(); }
    internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing) => pin.Player.transform.position + facing * new Vector3(0f, Up, 10f);

    internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
    {
        if (!_set)
        {
            // Start point, direction and reach are captured once, so the player turning later does
            // not bend the run.
            _set = true;
            _from = pin.Player.transform.position;
            _dir = facing * Vector3.forward; _dir.y = 0f;
            // The fallback direction covers a facing that points straight up or down.
            _dir = _dir.sqrMagnitude > 0.0001f ? _dir.normalized : Vector3.forward;
            _side = Vector3.Cross(Vector3.up, _dir);
            _reach = Orders.ScoutReach(pin.Player, pin.Munin);
        }
        // After arrival it reports the follow plan's name to the motor each frame and delegates to
        // it.
        if (_there) { m.SetPlan(_after.Name); _after.Step(m, pin, facing, carry, dt); return; }
        Vector3 at = pin.transform.position;
        float along = Vector3.Dot(at - _from, _dir);
        float t = Time.time + pin.Ring;
        // The carrot target is Carrot beyond the bird's progress along the run, capped at the
        // reach, and negative progress counts as 0. With a reach of 50, progress 20 gives 32 and
        // progress 45 gives 50. The side offset is within ±Wander.
        Vector3 want = _from + _dir * Mathf.Min(_reach, Mathf.Max(0f, along) + Carrot) + _side * ((Mathf.PerlinNoise(t * 0.15f, pin.Ring) - 0.5f) * 2f * Wander);
        // Height is Up above the higher of the start height and the ground, with ±0.75 noise.
        want.y = Mathf.Max(_from.y, Ground(want)) + Up + (Mathf.PerlinNoise(pin.Ring, t * 0.2f) - 0.5f) * 1.5f;
        // Carry is zero here, and speed falls back to 8 when there is no Body.
        m.Steer(want, m.Body != null ? m.Body.Style.Top * Pace : 8f, false, 0f, dt, Vector3.zero);
        m.Finish(dt);
        // The run ends 1.5 short of the reach. ScoutTurned fires once because _there stays true
        // until Begin.
        if (along >= _reach - 1.5f) { _there = true; Orders.ScoutTurned(pin.Player, pin.Munin); }
    }
}

sealed class HoverPlan : FlightPlan
{
    private Vector3 _spot, _spotNow;
    private float _spotNext;
    private Quaternion _airRot;
    private bool _airSet;
    internal override string Name => "танець";
    internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing) => pin.HoverPoint(facing);

    internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
    {
        if (Time.time >= _spotNext)
        {
            // A new offset is picked every 3 to 6 seconds, and x is mirrored for Munin so the
            // birds lean to opposite sides.
            _spotNext = Time.time + UnityEngine.Random.Range(3f, 6f);
            float side = pin.Munin ? -1f : 1f;
            _spot = new Vector3(UnityEngine.Random.Range(-0.15f, 0.35f) * side, UnityEngine.Random.Range(-0.1f, 0.35f), UnityEngine.Random.Range(-0.4f, 0.3f));
        }
        // It eases toward the new offset at 0.35 units per second instead of jumping.
        _spotNow = Vector3.MoveTowards(_spotNow, _spot, dt * 0.35f);
        m.Steer(pin.HoverPoint(facing) + facing * _spotNow, 3f, true, 0f, dt, carry);
        m.Body.FaceHint(pin.Player.transform.forward, 1f);
        m.Finish(dt);
        // Clearing _airSet makes the next pose start fresh instead of slerping from a stale
        // rotation.
        if (m.Holding) { _airSet = false; return; }
        float swim = (m.Body.Vel - carry).magnitude;
        // The weight is 1 at a relative speed of 0.5 or less, 0 at 2.5 or more, and 0.5 at 1.5.
        AliveInAir(pin, facing, 1f - Mathf.Clamp01((swim - 0.5f) / 2f));
    }

    // жива посадка: не статуя, а птах
    private void AliveInAir(ShoulderPin pin, Quaternion facing, float k)
    {
        if (k <= 0.001f) { _airSet = false; return; }
        float t = Time.time;
        // A phase offset for Munin so the two birds do not sway in step.
        float part = pin.Munin ? 3.7f : 0f;
        float yaw = (Mathf.PerlinNoise(t * 0.18f, part) - 0.5f) * 70f;
        float rock = Mathf.Sin(t * 0.9f + part) * 5f + Mathf.Sin(t * 2.3f + part * 1.3f) * 2f;
        // The nod rate comes from ShoulderLife, chosen by its HoverVanilla switch.
        float nod = Mathf.Sin(t * (ShoulderLife.HoverVanilla ? ShoulderLife.BeatHz : ShoulderLife.HoverHz) * Mathf.PI * 2f + part) * 2.5f;
        Quaternion aim = facing * Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(rock, Vector3.forward) * Quaternion.AngleAxis(nod, Vector3.right) * Quaternion.Euler(Shoulder.Rotation);
        // The first frame snaps to the pose; later frames follow it at 3 times deltaTime.
        _airRot = _airSet ? Quaternion.Slerp(_airRot, aim, Mathf.Clamp01(Time.deltaTime * 3f)) : aim;
        _airSet = true;
        // k blends between the motor's rotation and the lively pose.
        pin.transform.rotation = Quaternion.Slerp(pin.transform.rotation, _airRot, k);
    }
}
