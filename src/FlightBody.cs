/*
 * Flies one body through the air frame by frame. Toward steers the shared velocity toward a target
 * and moves the transform, with a launch ease-in, arrival braking, curved wide turns and a
 * turn-rate cap. Face then turns yaw, bank and pitch from that velocity and the smoothed
 * acceleration, and writes the rotation. Wings picks a wing-beat rate and copies flight state into
 * the ShoulderLife. HomeAim, CanLand, NewLeg and Unfinal hold the approach state: a hover spot,
 * then a spot over the seat, then a staggered readiness to land. _age advances in Toward and
 * Drove, but _clock advances only in Wings, so landing waits, waves and play rolls stall if Wings
 * is not called.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace WeldaVex
{
    // The body in the air: its own velocity, thrust kept apart from velocity so a hard turn doesn't stop it on the spot, bank into the turn, beat by need.
    internal sealed class FlightBody
    {
        /// <summary>
        /// Moved and rotated directly; its rotation carries the fixed Shoulder.Rotation offset,
        /// which is stripped when reading the heading and reapplied at the end of Face.
        /// </summary>
        private readonly Transform _t;
        private readonly ShoulderLife _life;
        private FlightStyle _s;
        /// <summary>
        /// Set once from the plan in the constructor; _age is compared with it for the speed
        /// ease-in in Toward and the launch beats in Wings.
        /// </summary>
        internal float LaunchDuration { get; private set; }
        /// <summary>
        /// The static tuning fields below are shared by every instance, so changing one changes all
        /// birds at once.
        /// </summary>
        internal static float LaunchSeconds = 1.2f;
        internal static float TurnBelow = 0.8f;
        internal static float GustRoll = 6f;
        internal static float BrakeGain = 3f;
        internal static float Coast = 0.35f;
        internal static float HoverBeat = 1.15f;
        /// <summary>
        /// Used only when Land is null, and always scaled by _approachK in HomeAim.
        /// </summary>
        internal static float ApproachBack = 0.3f;
        internal static float ApproachUp = 0.7f;
        internal static float ApproachSide = 1.6f;
        internal static bool BendLimit = true;
        internal static float BendFloor = 3f;
        /// <summary>
        /// Example: chasing 7 gives (7 - 4) / 6 = 0.5, times ChaseBoost 0.7, so HomeSpeed is
        /// multiplied by 1.35.
        /// </summary>
        internal static float ChaseFrom = 4f;
        internal static float ChaseFull = 10f;
        internal static float ChaseBoost = 0.7f;
        /// <summary>
        /// Approach scale from start distance: 2 or less gives 0.3, 6 gives Lerp(0.3, 1, 0.5) =
        /// 0.65, and 10 or more gives 1.
        /// </summary>
        internal static float NearApproach = 0.3f;
        internal static float NearFrom = 2f;
        internal static float FarFrom = 10f;
        internal static float FinalReach = 6f;
        internal static float LandReach = 0.45f;
        internal static float HoverStill = 1.8f;
        internal static float HoverTurned = 35f;
        internal static float HoverWait = 0.8f;
        internal static float LandAbove = 0.3f;
        internal static float LandBehind = 0.4f;
        internal static float LandOut = 0.2f;
        internal static float RecoverSeconds = 0.4f;
        internal static float KickSeconds = 0.12f;
        internal static float PlayRollSeconds = 0.7f;
        internal static float PlayFlipSeconds = 1.1f;
        internal static float NoBackAngle = 95f;
        internal static float NoBackFrom = 0.6f;
        /// <summary>
        /// AccelMul scales pull fully and turn rate halfway; Pace scales both the wanted speed and
        /// pull.
        /// </summary>
        internal float AccelMul = 1f;
        internal float Pace = 1f;
        internal float Speed { get { return Vel.magnitude; } }
        internal float Age { get { return _age; } }
        // Only the component into the surface is removed; motion away from it stays.
        internal void Slide(Vector3 normal)
        {
            // The removal is exact only for a unit normal; a near-zero normal is ignored.
            if (normal.sqrMagnitude < 0.0001f) return;
            float into = Vector3.Dot(Vel, normal);
            if (into < 0f) Vel -= normal * into;
        }

        // A vertical bob that fades in as the distance grows from 4 to 10.
        internal Vector3 Wave(float near, float seed)
        {
            // Example: a distance of 7 gives k = 0.5, so the bob height is 0.5 for one bird and
            // 0.3 for the _munin one. The phase runs on _clock.
            float k = Mathf.Clamp01((near - 4f) / 6f);
            if (k <= 0f) return Vector3.zero;
            float span = _munin ? 0.6f : 1f;
            float freq = _munin ? 0.6f : 0.4f;
            return Vector3.up * Mathf.Sin((_clock + seed) * freq * Mathf.PI * 2f) * span * k;
        }
        internal FlightStyle Style
        {
            get { return _s; }
            // A null assignment is ignored and the current style is kept.
            set { if (value != null) _s = value; }
        }
        /// <summary>
        /// World velocity in units per second. Toward, Drove, Slide and kicks write it; Face and
        /// Wings read it.
        /// </summary>
        internal Vector3 Vel;
        /// <summary>
        /// Acceleration smoothed at a rate of 8 per second. It drives bank in Face and thrust in
        /// Wings.
        /// </summary>
        private Vector3 _acc;
        private float _bank;
        private float _pitch;
        private float _yaw;
        /// <summary>
        /// Yaw speed in degrees per second, changed by at most Char.TurnAccel per second.
        /// </summary>
        private float _yawRate;
        private bool _wasCurvedTurn;
        /// <summary>
        /// Random radius scale, picked once at the start of each bending turn and kept until the
        /// turn ends.
        /// </summary>
        private float _curveRadiusScale = 1f;
        private bool _gliding;
        private bool _working;
        /// <summary>
        /// The _clock time at which the next glide-or-flap decision is made.
        /// </summary>
        private float _cycleUntil;
        private float _clock;
        /// <summary>
        /// When set, steady beats replace the glide cycle in Wings.
        /// </summary>
        internal bool NoGlide;

        // A new leg resets the arrival: a still one side must not look landed on the next.
        internal void NewLeg()
        {
            // _approachK is not cleared here, so the approach scale chosen on the first HomeAim
            // carries into later legs.
            _final = false;
            _nearSince = -1f;
            _hintYaw = float.NaN;
            _hintWeight = 0f;
            _seatYaw = float.NaN;
            ResetLandWait();
        }
        private float _age;
        private bool _final;
        private float _hintWeight;
        /// <summary>
        /// NaN means no hint; it is always tested with float.IsNaN.
        /// </summary>
        private float _hintYaw = float.NaN;
        private float _seatYaw = float.NaN;
        private readonly bool _munin;
        /// <summary>
        /// Extra launch beat strength: 1 for quick plans, 0.3 for the slower group, 0.6 for the
        /// rest.
        /// </summary>
        private float _launchBeat;
        internal float Gust;
        internal float Drunk;
        internal LandStyle Land;
        internal FlightCharacter Char;
        private float _landStagger;
        private float _recover;
        private Vector3 _kickTo;
        private float _kickLeft;
        private float _kickRate;
        /// <summary>
        /// 1 is a full roll; any other value is a tilt to 170 degrees and back.
        /// </summary>
        private int _playKind;
        /// <summary>
        /// 1 forces a glide, 2 forces hard beats, and any other value leaves the choice to Wings.
        /// </summary>
        internal int WingMode;
        /// <summary>
        /// Negative means not chosen yet; HomeAim sets it on first use.
        /// </summary>
        private float _approachK = -1f;
        private float _nearSince = -1f;
        private float _landReadyAt = -1f;
        private Quaternion _heldRot = Quaternion.identity;
        /// <summary>
        /// Starting at -10 keeps Playing false at first, since 0 - (-10) is already past any play
        /// length near 1 second.
        /// </summary>
        private float _playAt = -10f;
        private float _playLen = 1f;

        internal static bool QuickLaunch(string plan)
        {
            return plan == "удар" || plan == "купол" || plan == "пікірування" || plan == "бочка" || plan == "петля";
        }

        internal static float LaunchDurationFor(string plan)
        {
            // Example with LaunchSeconds 1.2: the slower group gets 1.74 s, quick plans 0.78 s,
            // and others 1.2 s. The result is clamped to 0.2 to 3 s.
            float k = (plan == "слідом" || plan == "коло" || plan == "танець" || plan == "на жердину") ? 1.45f
                : QuickLaunch(plan) ? 0.65f : 1f;
            return Mathf.Clamp(LaunchSeconds * k, 0.2f, 3f);
        }

        internal FlightBody(Transform t, ShoulderLife life, bool munin, Vector3 vel, string plan)
        {
            _t = t;
            _life = life;
            _s = RavenFlight.For(munin);
            Char = RavenFlight.CharOf(munin);
            Vel = vel;
            _munin = munin;
            ResetLandWait();
            LaunchDuration = LaunchDurationFor(plan);
            _launchBeat = QuickLaunch(plan) ? 1f : (plan == "слідом" || plan == "коло" || plan == "танець") ? 0.3f : 0.6f;
            // Removes the shoulder-offset rotation to recover the body's own heading; yaw 0 points
            // along +z.
            Quaternion shoulder = t.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 f = shoulder * Vector3.forward;
            _yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            // The first glide-or-flap decision is delayed by a random 0.6 to 1.2 s.
            _cycleUntil = Random.Range(0.6f, 1.2f);
        }
        internal float Toward(Vector3 target, float speed, bool arrive, float sharp, float dt) { return Toward(target, speed, arrive, sharp, dt, Vector3.zero); }
  
        // Carry: extra motion added on top of the desired velocity, not braked away.
        internal float Toward(Vector3 target, float speed, bool arrive, float sharp, float dt, Vector3 carry)
        {
            // Zero dt changes nothing and returns early, so the later division by dt cannot divide
            // by zero.
            if (dt <= 0f) return Vector3.Distance(_t.position, target);
            _age += dt;
            // A running kick overrides steering until it runs out.
            if (_kickLeft > 0f)
            {
                // If the kick runs out in this frame, control falls through to normal steering,
                // starting from the kicked velocity.
                _kickLeft -= dt;
                Vel = Vector3.MoveTowards(Vel, _kickTo, _kickRate * dt);
                if (_kickLeft > 0f)
                {
                    _acc = Vector3.Lerp(_acc, Vector3.zero, Mathf.Clamp01(dt * 8f));
                    _t.position += Vel * dt;
                    return Vector3.Distance(_t.position, target);
                }
            }
            // Speed eases in over the launch.
            float q = Mathf.Clamp01(_age / Mathf.Max(0.1f, LaunchDuration));
            q = q * q * (3f - 2f * q);
            const float minFrac = 0.45f;
            float scale = Mathf.Lerp(minFrac, 1f, q);
            speed *= scale * Pace;
            Vector3 to = target - _t.position;
            float dist = to.magnitude;
            // Arrive: speed falls with √distance so it stops on the spot.
            float desired = speed;
            if (arrive)
                desired = Mathf.Min(speed, Mathf.Sqrt(2f * _s.Accel * (dist < 2f ? 0.4f : 0.7f) * Mathf.Max(0f, dist - 0.05f)) + 0.1f);
            // Almost there: crawl the rest, and cancel the leftover so it can't carry past.
            if (arrive && dist < 3f)
                desired = Mathf.Min(desired, dist * BrakeGain + 0.05f);
            // BendSpeed returns float.MaxValue when it sets no cap. With BrakeGain 3, distance 1
            // caps speed at 3.05.
            desired = Mathf.Min(desired, BendSpeed(to, dist, carry, sharp, arrive));
            // Carry is added after every speed cap, so arrival never brakes it.
            Vector3 des = (dist > 0.001f ? to / dist * desired : Vector3.zero) + carry;
            // Maximum velocity change per second. It is raised 1.8 times within 3 units of arrival
            // and by half for each unit of sharp.
            float pull = _s.Accel * (arrive && dist < 3f ? 1.8f : 1f) * (1f + sharp * 0.5f) * Mathf.Lerp(0.5f, 1f, q) * AccelMul * Pace;
            // Wide turns at speed are flown as a curve of some radius instead of braking on the spot.
            Vector3 wantV = Vector3.ProjectOnPlane(Vel, Vector3.up);
            Vector3 wantD = Vector3.ProjectOnPlane(des - carry, Vector3.up);
            bool curved = sharp < 1f && wantV.sqrMagnitude > 0.25f && wantD.sqrMagnitude > 0.25f;
            // Turn amount from the horizontal angle between velocity and wish: 65 degrees gives 0,
            // 110 gives 0.5, and 155 gives 1.
            float turnN = curved ? Mathf.InverseLerp(65f, 155f, Vector3.Angle(wantV, wantD)) : 0f;
            // A curve is flown only when sharp is under 1, both horizontal speeds exceed 0.5, and
            // the angle passes about 66 degrees. It is not flown in the last 3 units of an
            // arrival.
            bool bending = curved && turnN > 0.01f && (!arrive || dist > 3f);
            if (bending && !_wasCurvedTurn) _curveRadiusScale = Random.Range(0.85f, 1.15f);
            _wasCurvedTurn = bending;
            Vector3 after;
            if (bending)
            {
                float cur = Vel.magnitude;
                // In free flight speed stays at least cur * turnN, so a near reversal keeps speed
                // instead of stopping.
                float wantS = arrive ? des.magnitude : Mathf.Max(des.magnitude, cur * turnN);
                float spd = Mathf.MoveTowards(cur, wantS, (wantS < cur && !arrive && sharp <= 0f ? pull * Coast : pull) * dt);
                // Angular rate is speed over radius. Example: speed 10 on radius 5 gives 2 rad/s,
                // about 114.6 degrees per second.
                float r = Mathf.Lerp(Char.CurveMin, Char.CurveMax, turnN) * _curveRadiusScale;
                float gainDeg = spd / Mathf.Max(0.1f, r) * Mathf.Rad2Deg;
                Vector3 dir = Vector3.RotateTowards(Vel.normalized, des.normalized, gainDeg * Mathf.Deg2Rad * dt, pull * dt);
                after = dir * spd;
            }
            else
            {
                // Closes the velocity gap over 0.25 s, with the change capped at pull.
                Vector3 dv = Vector3.ClampMagnitude((des - Vel) / 0.25f, pull) * dt;
                // In free flight speed along the heading is shed only slowly (coasting).
                if (!arrive && sharp <= 0f && Vel.sqrMagnitude > 1f)
                {
                    Vector3 ahead = Vel.normalized;
                    float along = Vector3.Dot(dv, ahead);
                    float coast = pull * Coast * dt;
                    // Braking along the current heading is limited to pull * Coast per second;
                    // sideways change is untouched.
                    if (along < -coast) dv -= ahead * (along + coast);
                }
                after = Vel + dv;
            }
            float nv = after.magnitude;
            // Non-curved steering is also held to the TurnNow rate, but only above a new speed of
            // 2 and a current speed of 1.
            if (!bending && nv > 2f && Vel.sqrMagnitude > 1f)
            {
                float turn = TurnNow(nv, sharp) * Mathf.Deg2Rad * dt;
                float speedDt = pull * dt;
                after = Vector3.RotateTowards(Vel, after, turn, speedDt);
            }
            // Dividing by dt is valid because of the early return for dt <= 0.
            _acc = Vector3.Lerp(_acc, (after - Vel) / dt, Mathf.Clamp01(dt * 8f));
            Vel = after;
            _t.position += Vel * dt;
            return Vector3.Distance(_t.position, target);
        }
        // Turn rate cap in °/s: faster when slow, higher when sharp, eased in over the first 0.85 s.
        private float TurnNow(float sp, float sharp)
        {
            // Below speed 2 the base rate is multiplied by 2.5; at Top it is multiplied by 1.
            float fastTurn = _s.Turn * (1f + sharp) * Mathf.Lerp(2.5f, 1f, Mathf.InverseLerp(2f, _s.Top, sp)) * Mathf.Lerp(1f, AccelMul, 0.5f);
            float cap = Mathf.Lerp(Char.TurnCap, Char.SharpCap, Mathf.Clamp01(sharp * 0.5f));
            float launchRamp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_age / 0.85f));
            // For the first 0.85 s the rate starts at 0.55 times its value and the cap starts at
            // 90 degrees per second; both ramp to full.
            return Mathf.Min(fastTurn * Mathf.Lerp(0.55f, 1f, launchRamp), Mathf.Lerp(90f, cap, launchRamp));
        }
        // Caps speed so the turn toward the target still fits before reaching it.
        private float BendSpeed(Vector3 to, float dist, Vector3 carry, float sharp, bool arrive)
        {
            if (!BendLimit || sharp >= 1f || (arrive && dist < 3f) || dist < 0.5f) return float.MaxValue;
            Vector3 need = Vel - carry;
            float sp = need.magnitude;
            if (sp < 1f) return float.MaxValue;
            float ang = Vector3.Angle(need, to);
            if (ang < 5f || ang > 65f) return float.MaxValue;
            // Speed at which that turn just fits, given the turn rate at the current speed.
            float holdTurn = dist / (2f * Mathf.Sin(ang * Mathf.Deg2Rad));
            return Mathf.Max(BendFloor, holdTurn * TurnNow(sp, sharp) * Char.Bend * Mathf.Deg2Rad);
        }
        // Outruns the owner, and speeds up further the farther it has to chase.
        internal float HomeSpeed(float baseSpeed, Vector3 ownerVel, float chasing = 0f)
        {
            // Example: an owner moving at 4 needs at least 4 * 1.25 + 3 = 8.
            float s = Mathf.Max(baseSpeed, ownerVel.magnitude * 1.25f + 3f);
            return s * (1f + Mathf.Clamp01((chasing - ChaseFrom) / Mathf.Max(0.1f, ChaseFull - ChaseFrom)) * ChaseBoost);
        }
        internal bool Final { get { return _final; } }

        // A hover spot behind and beside the owner until close enough, then the spot over the seat.
        internal Vector3 HomeAim(Vector3 shoulder, Player owner)
        {
            // With no owner the body goes straight to final, and OverSeat returns the spot
            // directly above the seat.
            if (owner == null) _final = true;
            if (_final) return OverSeat(shoulder, owner);
            Vector3 back = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up).normalized;
            // Sideways axis whose sign depends on the bird, so the two birds approach from
            // opposite sides.
            Vector3 out_ = Vector3.Cross(Vector3.up, back) * (_munin ? -1f : 1f);
            float lb = Land != null ? Land.Back : ApproachBack;
            float lu = Land != null ? Land.Up : ApproachUp;
            float ls = Land != null ? Land.Side : ApproachSide;
            // Scaled by how far away it starts: close in, a tighter approach. Kept once chosen.
            if (_approachK < 0f)
                _approachK = Mathf.Lerp(NearApproach, 1f, Mathf.Clamp01((Vector3.Distance(_t.position, shoulder) - NearFrom) / Mathf.Max(0.1f, FarFrom - NearFrom)));
            lb *= _approachK; lu *= _approachK; ls *= _approachK;
            Vector3 hover = shoulder - back * lb + Vector3.up * lu + out_ * ls;
            // Already within reach with a clear line to the seat and behind the owner: go for the seat.
            Vector3 toSh = _t.position - shoulder;
            bool near = toSh.sqrMagnitude < FinalReach * FinalReach && !RavenMotor.Walled(_t.position, shoulder + Vector3.up * LandAbove);
            // Goes final when more than half a unit behind the shoulder along the owner's facing.
            if (near && Vector3.Dot(toSh, back) < -0.5f) _final = true;
            if (Vector3.Distance(_t.position, hover) < 1f) _final = true;
            // The hover spot behind a wall while the seat is in reach: skip the hover.
            if (!_final) { if (near && RavenMotor.Walled(shoulder, hover)) _final = true; }
            return _final ? OverSeat(shoulder, owner) : hover;
        }
        internal void Unfinal()
        {
            _final = false;
            _nearSince = -1f;
            ResetLandWait();
        }
        internal float YawOff(Vector3 forward)
        {
            return Mathf.Abs(Mathf.DeltaAngle(_yaw, Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg));
        }
        /// <summary>
        /// Final spot: LandAbove up, LandBehind back along the owner's facing, and LandOut to this
        /// bird's side.
        /// </summary>
        private Vector3 OverSeat(Vector3 seat, Player owner)
        {
            if (owner == null) return seat + Vector3.up * LandAbove;
            Vector3 back = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up).normalized;
            Vector3 out_ = Vector3.Cross(Vector3.up, back) * (_munin ? -1f : 1f);
            return seat + Vector3.up * LandAbove - back * LandBehind + out_ * LandOut;
        }

        // Ready to land once close, still and facing the seat, or after staying near long enough; a small random stagger follows.
        internal bool CanLand(float left, Vector3 ownerVel)
        {
            // The near timer starts when under 1.5 units from the seat and clears at 1.5 or more.
            // Staying near past HoverWait is enough even without being still.
            if (left >= 1.5f) _nearSince = -1f;
            else if (_nearSince < 0f) _nearSince = _clock;
            float near = _nearSince < 0f ? 0f : _clock - _nearSince;
            float rel = (Vel - ownerVel).magnitude;
            float turn = float.IsNaN(_seatYaw) ? 0f : Mathf.Abs(Mathf.DeltaAngle(_yaw, _seatYaw));
            bool ok = (left < LandReach && rel < HoverStill && turn < HoverTurned) || near > HoverWait;
            if (!_final || !ok) return false;
            // The ready time is fixed at the first ok frame and only ResetLandWait clears it, so a
            // brief loss of ok does not restart the stagger.
            if (_landReadyAt < 0f) _landReadyAt = _clock + _landStagger;
            return _clock >= _landReadyAt;
        }
        private void ResetLandWait()
        {
            _landReadyAt = -1f;
            // Random landing delay: up to 0.2 s for the _munin bird, 0.15 s for the other.
            _landStagger = Random.Range(0f, _munin ? 0.2f : 0.15f);
        }
        internal void Synced()
        {
            // Reads the pose back from the transform after it was held, so flight resumes from
            // where the body actually is.
            Quaternion q = _t.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 f = q * Vector3.forward;
            if (new Vector2(f.x, f.z).sqrMagnitude > 0.0001f)
                _yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            Vector3 up = q * Vector3.up;   // was it rolled (banked into a turn or diving) while glued
            // Euler pitch and roll are trusted only while fairly upright; otherwise bank and pitch
            // restart at zero.
            if (up.y > 0.3f) { Vector3 e = q.eulerAngles; _pitch = -Mathf.DeltaAngle(0f, e.x); _bank = -Mathf.DeltaAngle(0f, e.z); }
            else { _bank = 0f; _pitch = 0f; }
            _yawRate = 0f;
            _heldRot = q;
            // Makes Face ease from the held pose over RecoverSeconds.
            _recover = 1f;
        }
        internal void Drove(Vector3 vel, float dt)
        {
            if (dt <= 0f) return;
            _age += dt;
            // The velocity is set from outside. Acceleration is still smoothed for bank and wings,
            // and it is clamped at 60.
            _acc = Vector3.ClampMagnitude(Vector3.Lerp(_acc, (vel - Vel) / dt, Mathf.Clamp01(dt * 8f)), 60f);
            Vel = vel;
        }

        // Dropped already moving: skips the launch ease-in, straight to free flight.
        internal void Airborne() { _age = LaunchDuration; }

        internal void MarkFinal() { _final = true; }

        // Pushed back against its own velocity and up.
        internal void Bounce(float back, float up) { Kick(-Vel * back + Vector3.up * up); }

        // A short push: velocity eases to the target over KickSeconds.
        internal void Kick(Vector3 to)
        {
            _kickTo = to;
            _kickLeft = KickSeconds;
            // A constant rate that reaches the target in KickSeconds. Example: a change of 6 over
            // 0.12 s gives 50 per second.
            _kickRate = (to - Vel).magnitude / Mathf.Max(0.01f, KickSeconds);
        }

        // A facing wanted for the next Face, also kept as the seat's facing.
        internal void FaceHint(Vector3 forward, float weight = 1f)
        {
            Vector3 f = new Vector3(forward.x, 0f, forward.z);
            if (f.sqrMagnitude < 0.0001f) return;
            _hintYaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            _hintWeight = Mathf.Clamp01(weight);
            _seatYaw = _hintYaw;
        }

        /// <summary>
        /// Measured on _clock, so it needs Wings to advance.
        /// </summary>
        internal bool Playing { get { return _clock - _playAt < _playLen; } }
        internal void Play(int kind)
        {
            if (Playing) return;                   // one at a time
            _playKind = kind;
            _playAt = _clock;
            _playLen = kind == 1 ? PlayRollSeconds : PlayFlipSeconds;
        }
        private float PlayRoll()
        {
            float t = (_clock - _playAt) / _playLen;
            if (t <= 0f || t >= 1f) return 0f;
            float e = t * t * (3f - 2f * t);
            // One unbroken turn, the side set by which bird it is.
            if (_playKind == 1) return e * 360f * (_munin ? -1f : 1f);
            // Bell curve: rises over 0 to 0.35, holds until 0.6, and falls back by 1.
            float bell = t < 0.35f ? Mathf.SmoothStep(0f, 1f, t / 0.35f) : t < 0.6f ? 1f : Mathf.SmoothStep(1f, 0f, (t - 0.6f) / 0.4f);
            return bell * 170f * (_munin ? 1f : -1f);
        }
        internal void Face(float dt, float flare)
        {
            Vector3 hv = new Vector3(Vel.x, 0f, Vel.z);
            float spd = hv.magnitude;
            // Movement weight: 0 at horizontal speed 0.5, 1 at 3.
            float mv = Mathf.Clamp01((spd - 0.5f) / 2.5f);
            float move = spd > 0.01f ? Mathf.Atan2(hv.x, hv.z) * Mathf.Rad2Deg : _yaw;
            float target = Mathf.LerpAngle(_yaw, move, mv);
            // A hinted facing wins when slow.
            float hintA = 0f;
            // Hint freedom: 1 up to TurnBelow, falling to 0 at TurnBelow + 2.2.
            float free = 1f - Mathf.Clamp01((spd - TurnBelow) / 2.2f);
            if (!float.IsNaN(_hintYaw))
            {
                // The hint gets at least 1 - mv, so a nearly stopped body takes the hinted facing
                // fully.
                hintA = Mathf.Max(_hintWeight * free, 1f - mv);
                target = Mathf.LerpAngle(target, _hintYaw, hintA);
            }
            // Never flies backwards at speed: pulled back toward the motion.
            float away = Mathf.Abs(Mathf.DeltaAngle(target, move));
            float blend;
            if (away > NoBackAngle && spd > NoBackFrom)
            {
                // Example: speed 1.0 and 115 degrees off the motion give 0.5 * 0.5 = 0.25 of the
                // way back to the motion.
                blend = Mathf.Clamp01((spd - NoBackFrom) / 0.8f) * Mathf.Clamp01((away - NoBackAngle) / 40f);
                target = Mathf.LerpAngle(target, move, blend);
                hintA *= 1f - blend;
            }
            // Ramp the first ~0.85s to the class cap.
            float spin = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_age / 0.85f));
            // Caps scale with TurnCap / 175. At 175 the cap ramps from 90 to 240 degrees per
            // second, and up to 420 with a full hint.
            float maxRate = Char.TurnCap / 175f;
            float cap = Mathf.Lerp(90f, 240f, spin) * maxRate;
            cap = Mathf.Lerp(cap, 420f * maxRate, hintA);
            float need = Mathf.DeltaAngle(_yaw, target);
            float sg = Mathf.Sign(need);
            // The rate from which TurnAccel can still stop within the remaining angle, from v =
            // sqrt(2 a angle).
            float brake = Mathf.Sqrt(Mathf.Max(0f, 2f * Char.TurnAccel * Mathf.Abs(need)));
            float wanted = sg == 0f ? 0f : sg * Mathf.Min(cap, brake);
            _yawRate = Mathf.MoveTowards(_yawRate, wanted, Char.TurnAccel * dt);
            float turn = _yawRate * dt;
            // On overshoot, snaps to the target and stops spinning, so there is no oscillation.
            if (Mathf.Abs(turn) > Mathf.Abs(need))
            {
                _yaw = target;
                _yawRate = 0f;
            }
            else
                _yaw = Mathf.Repeat(_yaw + turn + 180f, 360f) - 180f;
            // Consumed: asked again the next frame if the intent means it.
            _hintYaw = float.NaN;
            _hintWeight = 0f;
            Vector3 side = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
            float lateral = Vector3.Dot(_acc, side);
            float fl = flare * flare * (3f - 2f * flare);
            // Bank follows the sideways acceleration against gravity. Example: a lateral 9.81
            // gives 45 * 1.3 = 58.5 degrees before the clamp to Bank; the flare fades it out.
            float want = Mathf.Clamp(Mathf.Atan2(lateral, 9.81f) * Mathf.Rad2Deg * 1.3f, -_s.Bank, _s.Bank) * (1f - fl);
            _bank = Mathf.Lerp(_bank, want, Mathf.Clamp01(dt * (Char.BankEase + fl * 5f)));
            // Pitch from the climb angle, with horizontal speed floored at 1.5. It is limited to
            // -40 to 28, and the flare adds up to 20.
            float climb = (Mathf.Clamp(Mathf.Atan2(Vel.y, Mathf.Max(spd, 1.5f)) * Mathf.Rad2Deg * 0.7f, -40f, 28f) + flare * 20f) * (1f - fl);
            _pitch = Mathf.Lerp(_pitch, climb, Mathf.Clamp01(dt * (Char.PitchEase + fl * 5f)));
            float twitch = (Char.Twitch + Gust * GustRoll + Drunk * Mead.RollDegrees) * (1f - fl);
            float tw = 0f, ty = 0f;
            if (twitch > 0.05f)
            {
                float seed = _munin ? 5.3f : 1.7f;
                // Perlin noise in 0 to 1 is mapped to a roll of plus or minus twitch and a yaw of
                // half that. The seed differs per bird.
                tw = (Mathf.PerlinNoise(_clock * 1.6f, seed) - 0.5f) * 2f * twitch;
                ty = (Mathf.PerlinNoise(seed, _clock * 1.3f) - 0.5f) * twitch;
            }
            // Fade the scripted roll out over the flare, or the body lands upside down: ease back to the upright seat.
            Quaternion body = Quaternion.Euler(-_pitch, _yaw + ty, -_bank - tw - PlayRoll() * (1f - fl));
            if (_recover > 0f)
            {
                _recover = Mathf.Max(0f, _recover - dt / Mathf.Max(0.05f, RecoverSeconds));
                float h = _recover * _recover * (3f - 2f * _recover);
                body = Quaternion.Slerp(body, _heldRot, h);
            }
            // Reapplies the shoulder offset stripped when reading yaw.
            _t.rotation = body * Quaternion.Euler(Shoulder.Rotation);
        }
        internal void Wings(float dt, float flare)
        {
            // Without a ShoulderLife nothing is written and _clock does not advance.
            if (_life == null) return;
            _clock += dt;
            float spd = Vel.magnitude;
            float thrust = spd > 0.1f ? Vector3.Dot(_acc, Vel / spd) : 0f;
            // Effort sums the climb, forward thrust, flare, 0.6 below speed 4, and gust. Example:
            // level cruise at speed 8 with no thrust or gust gives 0.
            float effort = Mathf.Clamp01(Vel.y / 3f) + Mathf.Clamp01(thrust / (_s.Accel * 0.5f)) + flare + (spd < 4f ? 0.6f : 0f) + Gust * 0.35f;
            float beat;
            // Branches are checked in order and the first match sets the beat.
            if (_life.Motor != null && _life.Motor.DivePoseTest) { _working = false; _gliding = false; beat = _s.Beat; }
            else if (WingMode == 1) { _working = false; _gliding = true; beat = Mathf.Max(_s.Beat * 0.8f, 0.45f); }
            else if (WingMode == 2) { _working = true; _gliding = false; beat = _s.Beat * 1.7f; }
            // Landing flare.
            else if (flare > 0.5f) { _working = false; _gliding = false; beat = _s.Beat * HoverBeat; }
            // Launch: strong beats easing off over the launch.
            else if (_age < LaunchDuration && _life.Flight.Dive < 0.25f) { _working = false; _gliding = false; float q = Mathf.Clamp01(_age / Mathf.Max(0.1f, LaunchDuration)); float le = q * q * (3f - 2f * q); beat = _s.Beat * (1.1f + _launchBeat * 0.55f * (1f - le)); }
            // Diving: wings mostly still.
            else if (_life.Flight.Dive > 0.25f || (Vel.y < -2.5f && spd > 7f)) { _working = false; _gliding = false; beat = _s.Beat * 0.28f; }
            else if (effort > 0.35f) { _working = true; _gliding = false; beat = _s.Beat * (1f + Mathf.Clamp01(effort) * 0.8f); }
            else if (NoGlide) { _working = false; _gliding = false; beat = _s.Beat; }
            else
            {
                // On leaving hard work, the current state is held for 0.8 to 1.5 s before the next
                // decision.
                if (_working) { _working = false; _cycleUntil = _clock + Random.Range(0.8f, 1.5f); }
                // Glide odds by temper; gusts cut them.
                if (_clock >= _cycleUntil) { _gliding = !_gliding && Random.value < (_s.Glide + 0.2f) * (1f - Gust * 0.6f); _cycleUntil = _clock + (_gliding ? Random.Range(0.6f, 1.4f) * (0.6f + _s.Glide) : Random.Range(0.9f, 1.8f) * (1.4f - _s.Glide)); }
                beat = _gliding ? Mathf.Max(_s.Beat * 0.8f, 0.45f) : _s.Beat;
            }
            // The flap rate eases toward the chosen beat by 4 per second, so mode changes never
            // jump.
            _life.FlapRate = Mathf.MoveTowards(_life.FlapRate, beat, dt * 4f);
            _life.Flare = flare;
            _life.Flight.Effort = Mathf.Clamp01(effort);
            _life.Flight.Climb = Mathf.Clamp(Vel.y / 3f, -1f, 1f);
            _life.Flight.Thrust = spd > 0.5f ? Mathf.Clamp(Vector3.Dot(_acc, Vel / spd) / Mathf.Max(1f, _s.Accel), -1f, 1f) : 0f;
            // Dive is 0 unless sinking faster than 1.5 at a speed over 5. It is full at a sink of
            // 5.5 and a speed of 9.
            _life.Flight.Dive = (_life.Motor != null && _life.Motor.DivePoseTest) ? 0f
                : Mathf.Clamp01((-Vel.y - 1.5f) / 4f) * Mathf.Clamp01((spd - 5f) / 4f);
            _life.Flight.Bank = _bank;
            _life.Flight.MaxBank = _s.Bank;
        }
    }
}
