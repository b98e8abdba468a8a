/*
 * Moves a bird's transform through the air by steering its velocity toward a target each frame,
 * then derives facing, bank, pitch and wing-beat state from that motion. Toward shapes Vel with a
 * launch ramp, arrival braking, curved turns and a bend-speed cap, and writes the position. Face
 * turns the same velocity and the smoothed acceleration _acc into a rotation, and Wings reads them
 * to pick a flap rate and publish flight values to the ShoulderLife. HomeAim, CanLand and the
 * final flag drive the approach to a seat beside the owner, and NewLeg clears that state for each
 * leg.
 */
using UnityEngine;

namespace WeldaVex
{
  // The motor in the free air: turning, climbing and diving so a raven flies
  // with momentum instead of tracking a point every frame.
  internal sealed class FlightBody
  {
    /// <summary>
    /// Static tuning values, so a change here applies to every instance at once.
    /// </summary>
    internal static float LaunchSeconds = 1.2f;
    internal static float TurnBelow = 0.8f;
    internal static float GustRoll = 6f;
    internal static float BrakeGain = 3f;
    internal static float Coast = 0.35f;
    internal static float HoverBeat = 1.15f;
    internal static float ApproachBack = 0.3f;
    internal static float ApproachUp = 0.7f;
    internal static float ApproachSide = 1.6f;
    internal static bool BendLimit = true;
    internal static float BendFloor = 3f;
    internal static float ChaseFrom = 4f;
    internal static float ChaseFull = 10f;
    internal static float ChaseBoost = 0.7f;
    internal static float LandReach = 0.45f;
    internal static float HoverStill = 1.8f;
    internal static float HoverTurned = 35f;
    internal static float HoverWait = 0.8f;
    internal static float LandAbove = 0.3f;
    internal static float LandBehind = 0.4f;
    internal static float LandOut = 0.2f;
    internal static float RecoverSeconds = 0.4f;
    internal static float KickSeconds = 0.12f;
    /// <summary>
    /// Fixed in the constructor from the plan string; Toward and Wings measure launch progress as
    /// _age over this value.
    /// </summary>
    internal float LaunchDuration { get; private set; }
    internal Vector3 Vel;
    private readonly Transform _t;
    private readonly ShoulderLife _life;
    private FlightStyle _s;
    /// <summary>
    /// Rolled once at the start of each curved turn, so no two curves have exactly the same radius.
    /// </summary>
    private float _curveRadiusScale = 1f;

    internal float Speed => Vel.magnitude;
    private Vector3 _acc;
    private float _bank;
    private float _pitch;
    private float _yaw;
    private float _yawRate;
    /// <summary>
    /// NaN means no hint; Face clears _hintYaw after each use, while _seatYaw keeps its value until
    /// NewLeg.
    /// </summary>
    private float _hintYaw = float.NaN;
    private float _seatYaw = float.NaN;
    private bool _wasCurvedTurn;
    private float _cycleUntil;
    /// <summary>
    /// Advanced only by Wings; CanLand, Wave and the wind noise in Face all read it, so they stand
    /// still on frames where Wings is not called.
    /// </summary>
    private float _clock;
    private bool _gliding;
    private bool _working;
    internal bool NoGlide;
    private float _age;
    internal float Age => _age;
    private bool _final;
    internal bool Final => _final;
    private float _hintWeight;
    private readonly bool _munin;
    private float _launchBeat;
    internal float AccelMul = 1f;
    /// <summary>
    /// -1 means the bird is not within 1.5 m; otherwise it holds the clock time at which it came
    /// that close.
    /// </summary>
    private float _nearSince = -1f;
    private float _landReadyAt = -1f;
    private Quaternion _heldRot = Quaternion.identity;
    internal float Gust;
    internal LandStyle Land;
    internal FlightCharacter Char;
    private float _landStagger;
    private float _recover;
    private Vector3 _kickTo;
    private float _kickLeft;
    private float _kickRate;
    /// <summary>
    /// 1 forces a glide and 2 forces a working beat; any other value leaves Wings to choose
    /// automatically.
    /// </summary>
    internal int WingMode;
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
      // Scales the extra launch flap rate in Wings: 1 for quick plans, 0.3 for the three listed
      // plans, 0.6 otherwise.
      _launchBeat = QuickLaunch(plan) ? 1f
        : plan == "слідом" || plan == "коло" || plan == "танець" ? 0.3f
        : 0.6f;
      // Removes the fixed Shoulder.Rotation offset that Face appends, so yaw is read from the
      // body's own forward.
      Quaternion fwd = t.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
      Vector3 f = fwd * Vector3.forward;
      _yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
      _cycleUntil = Random.Range(0.6f, 1.2f);
    }
    /// <summary>
    /// Removes only the velocity component pointing into a surface; for example Vel (0,-3,2)
    /// against an upward normal gives into -3 and leaves (0,0,2).
    /// </summary>
    internal void Slide(Vector3 normal)
    {
      if (normal.sqrMagnitude < 0.0001f) return;
      float into = Vector3.Dot(Vel, normal);
      if (into < 0f) Vel -= normal * into;
    }
    internal Vector3 Wave(float near, float seed)
    {
      // Fade is 0 at near 4 or less and 1 at 10 or more; near 7 gives 0.5.
      float fade = Mathf.Clamp01((near - 4f) / 6f);
      if (fade <= 0f) return Vector3.zero;
      float amp = _munin ? 0.6f : 1f;
      float rate = _munin ? 0.6f : 0.4f;
      return Vector3.up * Mathf.Sin((_clock + seed) * rate * Mathf.PI * 2f) * amp * fade;
    }
    internal FlightStyle Style
    {
      get => _s;
      // Null assignments are ignored, so a style is always present.
      set { if (value != null) _s = value; }
    }
    internal void NewLeg()
    {
      _final = false;
      _nearSince = -1f;
      _hintYaw = float.NaN;
      _hintWeight = 0f;
      _seatYaw = float.NaN;
      ResetLandWait();
    }
    internal static bool QuickLaunch(string plan)
    {
      return plan == "удар" || plan == "купол" || plan == "пікірування"
        || plan == "бочка" || plan == "петля";
    }
    internal static float LaunchDurationFor(string plan)
    {
      // With LaunchSeconds 1.2 the stretched plans last 1.74 s, quick plans 0.78 s and the rest
      // 1.2 s, all clamped to 0.2–3 s.
      float stretch = plan == "слідом" || plan == "коло" || plan == "танець" || plan == "на жердину" ? 1.45f
        : QuickLaunch(plan) ? 0.65f : 1f;
      return Mathf.Clamp(LaunchSeconds * stretch, 0.2f, 3f);
    }
    internal float Toward(Vector3 target, float speed, bool arrive, float sharp, float dt)
    {
      return Toward(target, speed, arrive, sharp, dt, Vector3.zero);
    }
    internal float Toward(Vector3 target, float speed, bool arrive, float sharp, float dt, Vector3 carry)
    {
      // A zero or negative step changes no state and only reports the distance.
      if (dt <= 0f) return Vector3.Distance(_t.position, target);
      _age += dt;
      // During a kick, steering is skipped and velocity moves linearly toward _kickTo; on the
      // frame the kick runs out, control falls through to normal steering in the same call.
      if (_kickLeft > 0f)
      {
        _kickLeft -= dt;
        Vel = Vector3.MoveTowards(Vel, _kickTo, _kickRate * dt);
        if (_kickLeft > 0f)
        {
          _acc = Vector3.Lerp(_acc, Vector3.zero, Mathf.Clamp01(dt * 8f));
          _t.position += Vel * dt;
          return Vector3.Distance(_t.position, target);
        }
      }
      float launch = Mathf.Clamp01(_age / Mathf.Max(0.1f, LaunchDuration));
      // Smoothstep of launch progress, so speed starts at 45% and eases to full.
      launch = launch * launch * (3f - 2f * launch);
      speed *= Mathf.Lerp(0.45f, 1f, launch);
      Vector3 to = target - _t.position;
      float dist = to.magnitude;
      float goal = speed;
      // Arrival speed follows v = sqrt(2·a·d) + 0.1, using 40% of Accel within 2 m and 70% beyond;
      // Accel 10 at 5 m gives sqrt(69.3) + 0.1 ≈ 8.42.
      if (arrive) goal = Mathf.Min(speed,
        Mathf.Sqrt(2f * _s.Accel * (dist < 2f ? 0.4f : 0.7f) * Mathf.Max(0f, dist - 0.05f)) + 0.1f);
      // Inside 3 m a linear cap takes over; at 1 m with BrakeGain 3 the goal is at most 3.05.
      if (arrive && dist < 3f) goal = Mathf.Min(goal, dist * BrakeGain + 0.05f);
      goal = Mathf.Min(goal, BendSpeed(to, dist, carry, sharp, arrive));
      // Carry is added after every cap, so it is never limited by arrival or bend speed.
      Vector3 want = (dist > 0.001f ? to / dist * goal : Vector3.zero) + carry;
      float accel = _s.Accel * (arrive && dist < 3f ? 1.8f : 1f) * (1f + sharp * 0.5f) * Mathf.Lerp(0.5f, 1f, launch) * AccelMul;
      Vector3 currentFlat = Vector3.ProjectOnPlane(Vel, Vector3.up);
      Vector3 wantFlat = Vector3.ProjectOnPlane(want - carry, Vector3.up);
      // A curved turn needs sharp below 1 and both the current and wanted flat speeds above 0.5
      // m/s.
      bool curvedTurn = sharp < 1f
        && currentFlat.sqrMagnitude > 0.25f
        && wantFlat.sqrMagnitude > 0.25f;
      float turnAngle = curvedTurn ? Vector3.Angle(currentFlat, wantFlat) : 0f;
      // Turns under 65° stay on the plain path; 110° gives curveT 0.5 and 155° or more gives 1.
      float curveT = curvedTurn ? Mathf.InverseLerp(65f, 155f, turnAngle) : 0f;
      bool curve = curvedTurn
        && curveT > 0.01f
        && (!arrive || dist > 3f);
      if (curve && !_wasCurvedTurn)
        _curveRadiusScale = Random.Range(0.85f, 1.15f);
      _wasCurvedTurn = curve;
      Vector3 nextVel;
      if (curve)
      {
        float currentSpeed = Vel.magnitude;
        // Unless arriving, a turn keeps at least currentSpeed × curveT, so a tight reversal holds
        // most of its momentum.
        float targetSpeed = arrive ? want.magnitude
          : Mathf.Max(want.magnitude, currentSpeed * curveT);
        float tangentSpeed = Mathf.MoveTowards(currentSpeed, targetSpeed,
          (targetSpeed < currentSpeed && !arrive && sharp <= 0f ? accel * Coast : accel) * dt);
        float radius = Mathf.Lerp(Char.CurveMin, Char.CurveMax, curveT) * _curveRadiusScale;
        // Angular rate is v/r; 8 m/s on a 4 m radius gives 2 rad/s, about 114.6°/s.
        float rotate = tangentSpeed / Mathf.Max(0.1f, radius) * Mathf.Rad2Deg;
        Vector3 dir = Vector3.RotateTowards(Vel.normalized, want.normalized,
          rotate * Mathf.Deg2Rad * dt, accel * dt);
        nextVel = dir * tangentSpeed;
      }
      else
      {
        // Closes the velocity gap over 0.25 s, limited to accel, then applies one frame of it.
        Vector3 step = Vector3.ClampMagnitude((want - Vel) / 0.25f, accel) * dt;
        if (!arrive && sharp <= 0f && Vel.sqrMagnitude > 1f)
        {
          Vector3 heading = Vel.normalized;
          float along = Vector3.Dot(step, heading);
          float brake = accel * Coast * dt;
          // When cruising without arrival or sharpness, slowing along the heading is limited to
          // accel × Coast, so the bird coasts rather than stopping short.
          if (along < -brake) step -= heading * (along + brake);
        }
        nextVel = Vel + step;
      }
      float sp = nextVel.magnitude;
      // Plain-path turning is capped by TurnNow only once the bird is already moving and the new
      // speed exceeds 2 m/s.
      if (!curve && sp > 2f && Vel.sqrMagnitude > 1f) nextVel = Vector3.RotateTowards(Vel, nextVel,
        TurnNow(sp, sharp) * Mathf.Deg2Rad * dt, accel * dt);
      // Smoothed acceleration feeds the bank in Face and the thrust in Wings.
      _acc = Vector3.Lerp(_acc, (nextVel - Vel) / dt, Mathf.Clamp01(dt * 8f));
      Vel = nextVel;
      _t.position += Vel * dt;
      return Vector3.Distance(_t.position, target);
    }
    private float TurnNow(float sp, float sharp)
    {
      // Turn rate in degrees per second is 2.5× at 2 m/s or less and falls to 1× at Top; over the
      // first 0.85 s it rises from 55% and its cap grows from 90°/s.
      float step = _s.Turn * (1f + sharp) * Mathf.Lerp(2.5f, 1f, Mathf.InverseLerp(2f, _s.Top, sp))
        * Mathf.Lerp(1f, AccelMul, 0.5f);
      float lift = Mathf.Lerp(Char.TurnCap, Char.SharpCap, Mathf.Clamp01(sharp * 0.5f));
      float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_age / 0.85f));
      return Mathf.Min(step * Mathf.Lerp(0.55f, 1f, settle), Mathf.Lerp(90f, lift, settle));
    }
    private float BendSpeed(Vector3 to, float dist, Vector3 carry, float sharp, bool arrive)
    {
      // float.MaxValue means no cap from this method.
      if (!BendLimit || sharp >= 1f || (arrive && dist < 3f) || dist < 0.5f) return float.MaxValue;
      Vector3 along = Vel - carry;
      float sp = along.magnitude;
      if (sp < 1f) return float.MaxValue;
      float turn = Vector3.Angle(along, to);
      if (turn < 5f || turn > 65f) return float.MaxValue;
      // Radius of the arc through the target, r = d / (2 sin θ); d 6 m at 30° gives r 6 m, and
      // speed is r times the turn rate in radians, scaled by Char.Bend and never below BendFloor.
      float radius = dist / (2f * Mathf.Sin(turn * Mathf.Deg2Rad));
      return Mathf.Max(BendFloor, radius * TurnNow(sp, sharp) * Char.Bend * Mathf.Deg2Rad);
    }
    internal float HomeSpeed(float baseSpeed, Vector3 ownerVel, float chasing)
    {
      // Owner speed 4 m/s asks for at least 8 m/s; chasing 7 with the defaults adds half of
      // ChaseBoost, that is 35%.
      float follow = Mathf.Max(baseSpeed, ownerVel.magnitude * 1.25f + 3f);
      return follow * (1f + Mathf.Clamp01((chasing - ChaseFrom) / Mathf.Max(0.1f, ChaseFull - ChaseFrom)) * ChaseBoost);
    }
    internal Vector3 HomeAim(Vector3 shoulder, Player owner)
    {
      // A null owner switches to the final approach before the owner's transform is read.
      if (owner == null) _final = true;
      if (_final) return OverSeat(shoulder, owner);
      Vector3 back = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up).normalized;
      // The side offset is mirrored by the munin flag, so the two birds approach from opposite
      // sides.
      Vector3 side = Vector3.Cross(Vector3.up, back) * (_munin ? -1f : 1f);
      float bk = Land != null ? Land.Back : ApproachBack;
      float up = Land != null ? Land.Up : ApproachUp;
      float sd = Land != null ? Land.Side : ApproachSide;
      Vector3 approach = shoulder - back * bk + Vector3.up * up + side * sd;
      Vector3 fromOwner = _t.position - shoulder;
      // Once the bird is more than 0.5 m behind the shoulder along the owner's facing, the
      // approach point is skipped.
      if (Vector3.Dot(fromOwner, back) < -0.5f) _final = true;
      if (Vector3.Distance(_t.position, approach) < 1f) _final = true;
      if (!_final && RavenMotor.Walled(shoulder, approach)) _final = true;
      if (!_final) return approach;
      return OverSeat(shoulder, owner);
    }
    internal float YawOff(Vector3 forward)
    {
      // Absolute yaw difference in degrees, from 0 to 180.
      return Mathf.Abs(Mathf.DeltaAngle(_yaw, Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg));
    }
    private Vector3 OverSeat(Vector3 seat, Player owner)
    {
      if (owner == null) return seat + Vector3.up * LandAbove;
      Vector3 back = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up).normalized;
      Vector3 side = Vector3.Cross(Vector3.up, back) * (_munin ? -1f : 1f);
      return seat + Vector3.up * LandAbove - back * LandBehind + side * LandOut;
    }
    internal bool CanLand(float left, Vector3 ownerVel)
    {
      // Coming within 1.5 m starts a hold timer, and moving away resets it.
      if (left >= 1.5f) _nearSince = -1f;
      else if (_nearSince < 0f) _nearSince = _clock;
      float held = _nearSince < 0f ? 0f : _clock - _nearSince;
      float matched = (Vel - ownerVel).magnitude;
      float facing = float.IsNaN(_seatYaw) ? 0f : Mathf.Abs(Mathf.DeltaAngle(_yaw, _seatYaw));
      // Landing is allowed when close, speed-matched and turned toward the seat, or after hovering
      // near for HoverWait seconds.
      bool now = (left < LandReach && matched < HoverStill && facing < HoverTurned)
        || held > HoverWait;
      if (!_final || !now) return false;
      // The random stagger is added once; _landReadyAt then stays fixed until ResetLandWait.
      if (_landReadyAt < 0f) _landReadyAt = _clock + _landStagger;
      return _clock >= _landReadyAt;
    }
    private void ResetLandWait()
    {
      _landReadyAt = -1f;
      // Stagger is 0–0.2 s with the munin flag and 0–0.15 s otherwise.
      _landStagger = Random.Range(0f, _munin ? 0.2f : 0.15f);
    }
    /// <summary>
    /// Adopts a rotation set by outside code; _recover starts a blend from it back to the computed
    /// orientation in Face.
    /// </summary>
    internal void Synced()
    {
      Quaternion now = _t.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
      Vector3 f = now * Vector3.forward;
      if (new Vector2(f.x, f.z).sqrMagnitude > 0.0001f) _yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
      Vector3 u = now * Vector3.up;
      // Euler pitch and bank are read only when the body is upright enough; otherwise both reset
      // to level.
      if (u.y > 0.3f)
      {
        Vector3 e = now.eulerAngles;
        _pitch = -Mathf.DeltaAngle(0f, e.x);
        _bank = -Mathf.DeltaAngle(0f, e.z);
      }
      else
      {
        _bank = 0f;
        _pitch = 0f;
      }
      _yawRate = 0f;
      _heldRot = now;
      _recover = 1f;
    }
    internal void Drove(Vector3 vel, float dt)
    {
      if (dt <= 0f) return;
      _age += dt;
      // Velocity set from outside still feeds _acc, clamped to 60 so an abrupt change cannot spike
      // bank or thrust.
      _acc = Vector3.ClampMagnitude(Vector3.Lerp(_acc, (vel - Vel) / dt, Mathf.Clamp01(dt * 8f)), 60f);
      Vel = vel;
    }
    /// <summary>
    /// Skips the launch ramp in Toward and the launch flap case in Wings.
    /// </summary>
    internal void Airborne() { _age = LaunchDuration; }
    internal void MarkFinal() { _final = true; }
    internal void Bounce(float back, float up)
    {
      Kick(-Vel * back + Vector3.up * up);
    }
    internal void Kick(Vector3 to)
    {
      _kickTo = to;
      _kickLeft = KickSeconds;
      // Rate is chosen so the change ends in KickSeconds; a 6 m/s change over 0.12 s is 50 m/s².
      _kickRate = (to - Vel).magnitude / Mathf.Max(0.01f, KickSeconds);
    }
    /// <summary>
    /// The hint lasts one Face call, while the seat yaw stays for the landing check in CanLand.
    /// </summary>
    internal void FaceHint(Vector3 forward, float weight)
    {
      Vector3 flat = new Vector3(forward.x, 0f, forward.z);
      if (flat.sqrMagnitude < 0.0001f) return;
      _hintYaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
      _hintWeight = Mathf.Clamp01(weight);
      _seatYaw = _hintYaw;
    }
    internal void Face(float dt, float flare)
    {
      Vector3 flat = new Vector3(Vel.x, 0f, Vel.z);
      float sp = flat.magnitude;
      // Following the velocity heading fades in from 0 at 0.5 m/s to 1 at 3 m/s.
      float amt = Mathf.Clamp01((sp - 0.5f) / 2.5f);
      float want = sp > 0.01f ? Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg : _yaw;
      float live = Mathf.LerpAngle(_yaw, want, amt);
      float priority = 0f;
      // 1 at or below TurnBelow and 0 at TurnBelow + 2.2 m/s, so hints weigh most while landing.
      float landing = 1f - Mathf.Clamp01((sp - TurnBelow) / 2.2f);
      if (!float.IsNaN(_hintYaw))
      {
        // Hints win when the weight is high while slow, or when speed is too low to define a
        // heading.
        priority = Mathf.Max(_hintWeight * landing, 1f - amt);
        live = Mathf.LerpAngle(live, _hintYaw, priority);
      }
      float ramp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_age / 0.85f));
      float scale = Char.TurnCap / 175f;
      float cap = Mathf.Lerp(90f, 240f, ramp) * scale;
      cap = Mathf.Lerp(cap, 420f * scale, priority);
      float delta = Mathf.DeltaAngle(_yaw, live);
      float sign = Mathf.Sign(delta);
      // Rate that stops exactly on target, sqrt(2·a·θ); TurnAccel 400 with 50° left gives 200°/s.
      float brake = Mathf.Sqrt(Mathf.Max(0f, 2f * Char.TurnAccel * Mathf.Abs(delta)));
      float goal = sign == 0f ? 0f : sign * Mathf.Min(cap, brake);
      _yawRate = Mathf.MoveTowards(_yawRate, goal, Char.TurnAccel * dt);
      float move = _yawRate * dt;
      // If this step would overshoot, yaw snaps to the goal and the rate resets.
      if (Mathf.Abs(move) > Mathf.Abs(delta))
      {
        _yaw = live;
        _yawRate = 0f;
      }
      else
      {
        // Keeps yaw within -180 to 180.
        _yaw = Mathf.Repeat(_yaw + move + 180f, 360f) - 180f;
      }
      _hintYaw = float.NaN;
      _hintWeight = 0f;
      Vector3 dir = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
      float sideG = Vector3.Dot(_acc, dir);
      float stop = flare * flare * (3f - 2f * flare);
      // Bank is atan(side/g) × 1.3, clamped to the style's Bank; a side force of one g gives 58.5°
      // before the clamp.
      float target = Mathf.Clamp(Mathf.Atan2(sideG, 9.81f) * Mathf.Rad2Deg * 1.3f, -_s.Bank, _s.Bank)
        * (1f - stop);
      _bank = Mathf.Lerp(_bank, target, Mathf.Clamp01(dt * (Char.BankEase + stop * 5f)));
      // Climb angle uses at least 1.5 m/s of horizontal speed, so a near-vertical climb or drop
      // does not pitch the bird to extremes.
      float slope = (Mathf.Clamp(Mathf.Atan2(Vel.y, Mathf.Max(sp, 1.5f)) * Mathf.Rad2Deg * 0.7f, -40f, 28f)
        + flare * 20f) * (1f - stop);
      _pitch = Mathf.Lerp(_pitch, slope, Mathf.Clamp01(dt * (Char.PitchEase + stop * 5f)));
      float wind = (Char.Twitch + Gust * GustRoll) * (1f - stop);
      float roll = 0f;
      float turn = 0f;
      if (wind > 0.05f)
      {
        // Different seeds keep the two birds from twitching in step.
        float seed = _munin ? 5.3f : 1.7f;
        roll = (Mathf.PerlinNoise(_clock * 1.6f, seed) - 0.5f) * 2f * wind;
        turn = (Mathf.PerlinNoise(seed, _clock * 1.3f) - 0.5f) * wind;
      }
      Quaternion orient = Quaternion.Euler(-_pitch, _yaw + turn, -_bank - roll);
      if (_recover > 0f)
      {
        _recover = Mathf.Max(0f, _recover - dt / Mathf.Max(0.05f, RecoverSeconds));
        // Smoothstep of the remaining recovery, so the held rotation releases gently over
        // RecoverSeconds.
        float r = _recover * _recover * (3f - 2f * _recover);
        orient = Quaternion.Slerp(orient, _heldRot, r);
      }
      // Reapplies the model offset removed when yaw was read.
      _t.rotation = orient * Quaternion.Euler(Shoulder.Rotation);
    }
    internal void Wings(float dt, float flare)
    {
      if (_life == null) return;
      _clock += dt;
      float sp = Vel.magnitude;
      float thrust = sp > 0.1f ? Vector3.Dot(_acc, Vel / sp) : 0f;
      float need = Mathf.Clamp01(Vel.y / 3f) + Mathf.Clamp01(thrust / (_s.Accel * 0.5f))
        + flare + (sp < 4f ? 0.6f : 0f) + Gust * 0.35f;
      float rate;
      // Only the first matching case sets the rate, so the order of these checks decides priority.
      if (_life.Motor != null && _life.Motor.DivePoseTest)
      {
        _working = false;
        _gliding = false;
        rate = _s.Beat;
      }
      else if (WingMode == 1)
      {
        _working = false;
        _gliding = true;
        rate = Mathf.Max(_s.Beat * 0.8f, 0.45f);
      }
      else if (WingMode == 2)
      {
        _working = true;
        _gliding = false;
        rate = _s.Beat * 1.7f;
      }
      else if (flare > 0.5f)
      {
        _working = false;
        _gliding = false;
        rate = _s.Beat * HoverBeat;
      }
      else if (_age < LaunchDuration && _life.Flight.Dive < 0.25f)
      {
        _working = false;
        _gliding = false;
        float t = Mathf.Clamp01(_age / Mathf.Max(0.1f, LaunchDuration));
        float band = t * t * (3f - 2f * t);
        rate = _s.Beat * (1.1f + _launchBeat * 0.55f * (1f - band));
      }
      else if (_life.Flight.Dive > 0.25f || (Vel.y < -2.5f && sp > 7f))
      {
        _working = false;
        _gliding = false;
        rate = _s.Beat * 0.28f;
      }
      else if (need > 0.35f)
      {
        _working = true;
        _gliding = false;
        rate = _s.Beat * (1f + Mathf.Clamp01(need) * 0.8f);
      }
      else if (NoGlide)
      {
        _working = false;
        _gliding = false;
        rate = _s.Beat;
      }
      else
      {
        // Leaving a working beat delays the next glide choice by 0.8–1.5 s.
        if (_working)
        {
          _working = false;
          _cycleUntil = _clock + Random.Range(0.8f, 1.5f);
        }
        if (_clock >= _cycleUntil)
        {
          // A glide never follows a glide; a higher Glide raises the odds and gusts lower them.
          _gliding = !_gliding && Random.value < (_s.Glide + 0.2f) * (1f - Gust * 0.6f);
          _cycleUntil = _clock + (_gliding ? Random.Range(0.6f, 1.4f) * (0.6f + _s.Glide)
            : Random.Range(0.9f, 1.8f) * (1.4f - _s.Glide));
        }
        rate = _gliding ? Mathf.Max(_s.Beat * 0.8f, 0.45f) : _s.Beat;
      }
      // Flap rate eases toward its target at 4 beats per second each second instead of jumping.
      _life.FlapRate = Mathf.MoveTowards(_life.FlapRate, rate, dt * 4f);
      _life.Flare = flare;
      _life.Flight.Effort = Mathf.Clamp01(need);
      _life.Flight.Climb = Mathf.Clamp(Vel.y / 3f, -1f, 1f);
      _life.Flight.Thrust = sp > 0.5f ? Mathf.Clamp(thrust / Mathf.Max(1f, _s.Accel), -1f, 1f) : 0f;
      // Vel.y -3.5 at 7 m/s gives 0.5 × 0.5 = 0.25.
      _life.Flight.Dive = _life.Motor != null && _life.Motor.DivePoseTest ? 0f
        : Mathf.Clamp01((-Vel.y - 1.5f) / 4f) * Mathf.Clamp01((sp - 5f) / 4f);
      _life.Flight.Bank = _bank;
      _life.Flight.MaxBank = _s.Bank;
    }
  }
}
