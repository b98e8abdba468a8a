/*
 * Moves one bird model's transform through every stage of its flight: a crouch before take-off,
 * steered or scripted flight, the way home to a seat on its owner's shoulder, and the gate before
 * it may touch down. Launch creates a FlightBody and may start a crouch hold. Each frame a caller
 * then runs Steer, Drive or Home, usually followed by Finish, and Grounded clears everything on
 * landing. The per-bird style and character are cached and rebuilt only when their inputs change,
 * and flight templates are chosen on the ShoulderLife mix. Every pass keeps the body out of solid
 * geometry and water. The static tuning values are shared by all birds and can be reset to built
 * defaults, saved to a text file or loaded from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WeldaVex
{
    // ---------------------------------------------------------------
    // THE EASE LAYER — one owner for the whole visible body.
    //
    // One body, one motor. The rest of the mod (flight templates, the
    // animator, the wings, the paths, the landing) records what IT
    // would like; this class is the only thing that turns that into
    // motion.
    // ---------------------------------------------------------------
    internal sealed class RavenMotor
    {
        /// <summary>
        /// Bumped by ToBuilt and Load. Style() rebuilds whenever this differs from the value it
        /// cached, so a change in tuning reaches every bird on its next steered frame.
        /// </summary>
        internal static int Version;

        /// <summary>
        /// These are the defaults ToBuilt restores. BuiltNerves is also reused as the weight of the
        /// owner's velocity in TakeoffVelocity, and BuiltClear as the distance from the owner where
        /// the wobble starts to fade in.
        /// </summary>
        private const float BuiltBlend = 0.6f, BuiltSpread = 0.08f, BuiltNerves = 0.35f, BuiltLook = 0.6f,
                            BuiltPush = 4f, BuiltClear = 1.5f;

        readonly Transform _t;
        /// <summary>
        /// Null when the model carries no ShoulderLife. Every template, mix, take-off preparation
        /// and dive-pose step is then skipped.
        /// </summary>
        readonly ShoulderLife _life;
        readonly bool _munin;
        readonly Player _owner;
        /// <summary>
        /// Null while the bird is grounded. Launch creates it and Grounded drops it, and most
        /// methods return early without it.
        /// </summary>
        internal FlightBody Body;

        // what the eye is SHOWN vs what the plan ASKS for
        Vector3 _aimShown, _blendFrom;
        bool _aimSet;
        /// <summary>
        /// _clock advances only by the dt passed to Steer and Drive. Hold, blend, dive and detour
        /// timers are measured against it, so they all pause while the motor is not being driven.
        /// </summary>
        float _clock, _wavePh;

        // the obstacle battle
        Vector3 _push, _pushWant;
        float _probeAt;

        // ---------- trick 9: smart template switching ----------
        internal float Flare;
        FlightStyle _style;
        /// <summary>
        /// -2 is the reset value, so the next Direct pass always requests a template. Direct sets
        /// -3 while the landing arrival template is playing.
        /// </summary>
        int _sit = -2;
        float _nextPick;
        internal bool Diving { get { return _diving; } }
        bool _diving;
        /// <summary>
        /// Clock time of the last change in the diving state. TrackDive allows another change only
        /// DiveHold seconds after it.
        /// </summary>
        float _divingSince;

        // ---------- trick 1: each bird is its own character ----------
        FlightCharacter _char;
        /// <summary>
        /// Cache keys for _style. Nerves are kept as a whole percent, so float jitter below 0.5 %
        /// does not force a rebuild.
        /// </summary>
        int _styleVer = -1, _styleLevel = -1, _styleNorov = -2, _styleNerves = -1;
        int _norov = -1;
        /// <summary>
        /// Time.time at which the cached Norov index expires. Starting at -1 makes the first query
        /// read it at once.
        /// </summary>
        float _norovAt = -1f;
        int _charVer = -1, _charLevel = -1, _charNorov = -2;

        // ---------- drive follow ----------
        int _driveFrame = -100;
        /// <summary>
        /// Drive starts a new run, resetting this and the target history, when more than two frames
        /// have passed since _driveFrame.
        /// </summary>
        float _driveAge;         // seconds since start of this run of driving
        Quaternion _driveFrom = Quaternion.identity;
        // ---------- trick 3: smart wind ----------
        static float _windFrom, _windTo;
        static float _windAt = -100f;
        static Vector3 _windDir = Vector3.forward;
        static int _mask;

        // ---------- trick 8: obstacle detours ----------
        int _wayFrames;
        Vector3 _wayPrev, _wayVel;
        /// <summary>
        /// _wayAt is the index into _way of the current waypoint. _bestD and _bestAt record the
        /// closest seat distance reached and when it was reached, and _blind means the line of
        /// sight to the goal is blocked.
        /// </summary>
        int _wayAt;
        float _bestD;
        float _bestAt;
        bool _blind;
        float _blindSince;
        Vector3 _wayAim;

        // ---------- trick 5: smart landing ----------
        internal LandStyle LandNow;
        /// <summary>
        /// Set by Avoid when a thick probe finds the straight line to the aim free. While it holds,
        /// the obstacle push is scaled down by ClearAvoid.
        /// </summary>
        bool _clearAhead;

        // ---------- trick 10: take-off ----------
        TakeoffStyle _take;
        /// <summary>
        /// _holdUntil below zero means no crouch hold is running. Otherwise it is the clock time
        /// when Push releases the bird.
        /// </summary>
        float _holdFrom, _holdUntil = -1f;
        Vector3 _launchVel, _anchorPos;
        Quaternion _anchorRot;
        /// <summary>
        /// When true, _anchorPos and _anchorRot are in the owner's local space, so the crouching
        /// bird rides along with the moving player.
        /// </summary>
        bool _anchorOwner;
        float _holdYaw;
        RavenMotor _partner;
        float _partnerAt;

        /// <summary>
        /// Frame of the last Launch, Steer or Drive. Airborne reads it.
        /// </summary>
        int _lastFrame = -100;

        /// <summary>
        /// The empty string means grounded. Several branches compare against fixed plan strings
        /// such as "пікірування", "приліт" and "перегляд".
        /// </summary>
        internal string Plan = "";
        /// <summary>
        /// _blendAt below zero means no blend is running. _aimFloor starts at the lowest float, so
        /// Avoid adds no lift before its first probe sets it.
        /// </summary>
        float _blendAt = -1f, _aimFloor = -3.4028235E+38f;

        int _homeFrame = -100;

        /// <summary>
        /// Effective fills and returns this one instance, so its values change whenever Effective
        /// runs again.
        /// </summary>
        readonly FlightStyle _eff = new FlightStyle();
        readonly List<Vector3> _way = new List<Vector3>();

        /// <summary>
        /// Private. Instances come only from Of, which keeps one per ShoulderLife.
        /// </summary>
        RavenMotor(Transform t, ShoulderLife life, bool munin, Player owner)
        {
            _t = t;
            _life = life;
            _munin = munin;
            _owner = owner;
        }

        /// <summary>
        /// The motor is stored on the model's ShoulderLife, so every caller for the same model
        /// shares one motor and its state. The flag and the player saved on that ShoulderLife take
        /// priority over the arguments. A model without ShoulderLife gets a new, unshared motor on
        /// every call.
        /// </summary>
        internal static RavenMotor Of(GameObject model, bool munin, Player owner = null)
        {
            if (model == null) return null;
            var life = model.GetComponent<ShoulderLife>();
            if (life == null) return new RavenMotor(model.transform, null, munin, owner);
            if (life.Motor == null) life.Motor = new RavenMotor(model.transform, life, life.Munin, life.Player != null ? life.Player : owner);
            return life.Motor;
        }

        /// <summary>
        /// True when a body exists and a Launch, Steer or Drive ran within the last three frames.
        /// For example, at frame 100 it is true for a last frame of 97 and false for 96.
        /// </summary>
        internal bool Airborne { get { return Body != null && (Time.frameCount - _lastFrame) <= 3; } }

        // dev test: stay in your own dive line
        internal bool DivePoseTest
        {
            get
            {
                // Requires the dive-test pose flag, a dive test name, the "пікірування" plan, and
                // an owner who is the local player.
                return FlightTemplates.DiveTestPoseOnly && FlightTemplates.DiveTestName.Length > 0 &&
                    Plan == "пікірування" && _owner != null && ReferenceEquals(_owner, Player.m_localPlayer);
            }
        }
        internal float Avoiding { get { return _push.magnitude; } }
        internal FlightStyle StyleNow { get { return Style(); } }
        internal Vector3 Aim { get { return _aimShown; } }

        /// <summary>
        /// Returns true when this call started a new flight from the ground, and false when it only
        /// began a new leg of a flight already running. Either way the landing choice is dropped,
        /// and the style and character are refreshed onto the body.
        /// </summary>
        internal bool Launch(Vector3 vel, string plan, float accelMul = 1f)
        {
            bool from = !Airborne;
            if (from)
            {
                Body = new FlightBody(_t, _life, _munin, vel, plan);
                // Clearing _aimSet makes the SetPlan call below skip the blend, so a fresh flight
                // starts on its real aim.
                _aimSet = false;
                _push = _pushWant = Vector3.zero;
                Flare = 0f;
                _sit = -2;
                _diving = false;
                _divingSince = _clock;
                // The shape is chosen and the shoulder is asked to fold
                // BEFORE the first frame, so no wing sweeps flat out
                // before the fold begins.
                if (_life != null && plan != "приліт")
                    _life.PrepareTakeoff();
            }
            else
            {
                // Already flying: the body keeps its velocity and only starts a new leg.
                Body.NewLeg();
            }
            // Landing() will pick a new landing style for this leg the next time it is asked.
            LandNow = null;
            Body.Land = null;
            Body.Style = Style();
            Body.Char = Char();
            Body.AccelMul = accelMul;
            // Only a fresh launch with a plan other than "приліт" or "перегляд" crouches first.
            // Those two plans fly at once. A relaunch during a running hold keeps the chosen
            // take-off style and only recomputes its launch velocity.
            if (from && plan != "приліт" && plan != "перегляд")
                BeginTakeoff(vel, plan);
            else if (from)
                _holdUntil = -1f;
            else if (_holdUntil >= 0f && _take != null)
                _launchVel = ClearWay(Quaternion.AngleAxis(_take.Veer, Vector3.up) * vel * _take.Push);
            // SetPlan runs after the body is set up, so a mid-air plan change can blend from the
            // last shown aim.
            SetPlan(plan);
            _lastFrame = Time.frameCount;
            return from;
        }

        /// <summary>
        /// The bird's facing is found by undoing the Shoulder.Rotation model offset, and then
        /// flattened. The heading turns only part way toward the aim: 40 % for quick launch plans
        /// and 28 % otherwise.
        /// </summary>
        internal Vector3 TakeoffVelocity(Vector3 aim, Vector3 carry, string plan)
        {
            Vector3 toward = aim - _t.position;
            toward = Vector3.ProjectOnPlane(toward, Vector3.up);
            if (toward.sqrMagnitude > 0.0001f) toward.Normalize();
            Vector3 from = _t.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation)) * Vector3.forward;
            from = Vector3.ProjectOnPlane(from, Vector3.up);
            from = from.normalized;
            // A facing that points straight up or down flattens to nothing, so world forward is
            // used instead. A zero-length aim direction falls back to the facing.
            if (from.sqrMagnitude < 0.0001f) from = Vector3.forward;
            if (toward.sqrMagnitude < 0.0001f) toward = from;
            if (from.sqrMagnitude > 0.0001f)
                toward = Vector3.Slerp(from, toward, FlightBody.QuickLaunch(plan) ? 0.4f : 0.28f).normalized;

            bool quick = FlightBody.QuickLaunch(plan);
            // Quick plans give 2.5 forward and 3 up, about 3.9 m/s before adding 0.35 of the
            // owner's velocity, clamped to 4.6. Other plans give 1.6 and 2.7, about 3.1 m/s,
            // clamped to 4.1.
            Vector3 v = toward * (quick ? 2.5f : 1.6f) + Vector3.up * (quick ? 3f : 2.7f) + carry * BuiltNerves;
            return Vector3.ClampMagnitude(v, quick ? 4.6f : 4.1f);
        }

        /// <summary>
        /// Resets every flight state to grounded, clears the template mix and ends the take-off on
        /// the ShoulderLife.
        /// </summary>
        internal void Grounded()
        {
            _holdUntil = -1f;
            LandNow = null;
            Body = null;
            Plan = "";
            Flare = 0f;
            _aimSet = false;
            _blendAt = -1f;
            _push = _pushWant = Vector3.zero;
            _sit = -2;
            _diving = false;
            if (_life != null) { _life.Mix.Clear(); _life.FinishTakeoff(); }
        }

        // ----- trick 9 support: recent dive -----
        void TrackDive()
        {
            if (Body == null) { _diving = false; return; }
            bool want = _diving
                ? Body.Speed > 5.5f && Body.Vel.y < -1f
                : Body.Speed > 7f && Body.Vel.y < -2.5f;
            if (want != _diving && _clock - _divingSince >= DiveHold)
            {
                _diving = want;
                _divingSince = _clock;
            }
        }

        /// <summary>
        /// The same plan returns at once, so calling this every frame never restarts the blend. A
        /// null plan is stored as "".
        /// </summary>
        internal void SetPlan(string plan)
        {
            if (plan == Plan) return;
            Plan = plan ?? "";
            if (_aimSet) { _blendFrom = _aimShown; _blendAt = _clock; }
        }

        // ------------------------------------------------------------------
        // THE STYLE is rebuilt whenever the Norov, the level, the nerves or
        // the build changes — and only then. ONE Norov value per bird, in
        // one place: Norov.IndexOnPlayer.
        // ------------------------------------------------------------------
        FlightStyle Style()
        {
            int level = _life != null ? _life.Level : 1;
            int norov = NorovIndex();
            float nerves = _life != null ? _life.Nerves : 1f;
            int nervesPct = Mathf.RoundToInt(nerves * 100f);
            if (_style != null && _styleVer == Version && _styleLevel == level && _styleNorov == norov
                && _styleNerves == nervesPct) return _style;
            // The player id is folded to 32 bits, multiplied by 31 and added to a per-bird base of
            // 7 or 3, so each player's two birds get different personal styles. An exception while
            // reading the id leaves the base salt.
            int salt = _munin ? 7 : 3;
            try { if (_owner != null) { long id = _owner.GetPlayerID(); salt = ((int)(id ^ (id >> 32))) * 31 + salt; } }
            catch { }
            _style = RavenFlight.Personal(_munin, salt, nerves);
            _styleVer = Version;
            _styleLevel = level;
            _styleNorov = norov;
            _styleNerves = nervesPct;
            return _style;
        }

        // The player's Norov, read throughout. Cached for a second because it
        // is asked for up to three times a frame, and the answer changes when
        // the player opens a menu, not when the birds fly.
        int NorovIndex()
        {
            // The index is read again at most once per second of game time.
            if (Time.time >= _norovAt) { _norovAt = Time.time + 1f; _norov = Norov.IndexOnPlayer(_owner, _munin); }
            return _norov;
        }

        /// <summary>
        /// Rebuilt when the character version, level or Norov index changes. A negative index
        /// passes a null Norov character to CharFor.
        /// </summary>
        internal FlightCharacter Char()
        {
            int level = _life != null ? _life.Level : 1;
            int norov = NorovIndex();
            if (_char == null || _charVer != RavenFlight.CharVersion || _charLevel != level || _charNorov != norov)
            {
                _char = RavenFlight.CharFor(_munin, level, norov >= 0 ? Norov.Characters[norov] : null);
                _charVer = RavenFlight.CharVersion;
                _charLevel = level;
                _charNorov = norov;
            }
            return _char;
        }

        // ==================================================================
        // THE MOTOR — one body, driven from one place
        // ==================================================================

        internal float Steer(Vector3 aim, float speed, bool arrive, float sharp, float dt, Vector3 carry = default(Vector3),
                             float avoid = 1f, bool pursueTarget = false)
        {
            _lastFrame = Time.frameCount;
            _clock += dt;
            if (Body == null) return 0f;

            // Standing on the shoulder, NOTHING flies.
            if (_holdUntil >= 0f)
            {
                // While the hold runs, the bird stays pinned to its crouch. On the frame it ends,
                // Push gives the launch velocity and steering continues in that same frame.
                if (_clock < _holdUntil) { HoldStep(); return Vector3.Distance(_t.position, aim); }
                Push();
            }

            // Direct chooses the template before Effective scales the style by the mix.
            if (_styleVer != Version) Style();
            Body.Char = Char();
            Direct();
            Body.Style = Effective();

            Vector3 shown = aim;
            if (_blendAt >= 0f)
            {
                // This is a smoothstep over BlendSeconds. With 0.6 s, after 0.15 s b is 0.25,
                // which eases to 0.156. After 0.3 s b is 0.5, which stays 0.5.
                float b = (_clock - _blendAt) / Mathf.Max(0.05f, BlendSeconds);
                if (b >= 1f) _blendAt = -1f;
                else
                {
                    b = b * b * (3f - 2f * b);
                    shown = Vector3.Lerp(_blendFrom, aim, b);
                }
            }
            _aimShown = shown;
            _aimSet = true;
            // Close to its owner the bird does not avoid what he carries:
            // doing so kept it circling him without ever landing on him.
            if (_owner != null && Body.Age > LaunchAvoid)
            {
                Vector3 off = _t.position - _owner.transform.position;
                if (off.sqrMagnitude < OwnerQuiet * OwnerQuiet) avoid = 0f;
            }
            Player localPlayer = Player.m_localPlayer;
            // A bird whose owner is another player, and which is more than FarProbe metres from
            // the local player, does no obstacle probing.
            if (avoid > 0f && _owner != null && localPlayer != null && !ReferenceEquals(_owner, localPlayer)
                && (_t.position - localPlayer.transform.position).sqrMagnitude > FarProbe * FarProbe) avoid = 0f;

            // The final approach is flown exactly, without avoidance or gusts.
            if (Body.Final)
            {
                avoid = 0f;
                _push = Vector3.zero;
                Body.Gust = 0f;
            }
            else
            {
                TemplateMix mix = _life != null ? _life.Mix : null;
                // A vertical sine bob from the template mix. The munin bird runs 0.27 of a cycle
                // ahead, so the pair never bob in step.
                float wave = mix != null && !DivePoseTest ? mix.Wave : 0f;
                if (wave > 0.01f)
                {
                    _wavePh += dt * mix.WaveHz;
                    shown += Vector3.up * Mathf.Sin((_wavePh + (_munin ? 0.27f : 0f)) * Mathf.PI * 2f) * wave;
                }
                float wob = Body.Char.Wobble;
                if (wob > 0.01f && _owner != null)
                {
                    // Wobble is zero within BuiltClear (1.5 m) of the owner and reaches full
                    // strength at 4.5 m. Each axis takes Perlin noise centred on zero, so the
                    // offset reaches about ±wob sideways and ±0.6·wob vertically.
                    wob *= Mathf.Clamp01(((_t.position - _owner.transform.position).magnitude - BuiltClear) / 3f);
                    float ms = _munin ? 11.3f : 4.1f;
                    shown += new Vector3(Mathf.PerlinNoise(_clock * 0.9f, ms) - 0.5f,
                                         (Mathf.PerlinNoise(ms, _clock * 0.7f) - 0.5f) * 0.6f,
                                         Mathf.PerlinNoise(_clock * 0.8f + 3f, ms + 2f) - 0.5f) * (2f * wob);
                }
            }
            if (!Body.Final)
            {
                shown += Separate();
                shown += Gusts(dt);
            }
            // Avoid is called even when avoid is zero, so an old push decays instead of freezing
            // in place.
            shown += Avoid(shown, avoid, dt, pursueTarget);
            // The position before Body.Toward moves the transform. ClearMove tests the whole step
            // from here.
            Vector3 fromPos = _t.position;
            Body.Toward(shown, speed, arrive, sharp, dt, carry);

            // THE BODY NEVER GOES INSIDE THE WORLD.
            var move = ClearMove(fromPos, _t.position, out Vector3 normal);
            if (move != _t.position)
            {
                // The move hit something, so the transform is set back to the stop-and-slide point
                // and the body is told the surface normal.
                _t.position = move;
                Body.Slide(normal);
            }
            KeepOutOfWater(dt);
            return Vector3.Distance(_t.position, aim);
        }

        /// <summary>
        /// Places the bird on a scripted path with a second-order follow and keeps the body's
        /// velocity in sync. Returns true when the move was not cut short by an obstacle, and also
        /// when there is no body or a hold is still running.
        /// </summary>
        internal bool Drive(Vector3 pos, Quaternion look, float dt, int wings = 0)
        {
            _lastFrame = Time.frameCount;
            _clock += dt;
            if (Body == null) return true;
            if (_holdUntil >= 0f)
            {
                if (_clock < _holdUntil) { HoldStep(); return true; }
                Push();
            }
            Vector3 from = _t.position;
            // Except on final approach, the target is kept at least WaterClear above the water
            // level.
            if (!Body.Final && ZoneSystem.instance != null)
                pos.y = Mathf.Max(pos.y, ZoneSystem.instance.m_waterLevel + WaterClear);
            if (Time.frameCount - _driveFrame > 2)
            {
                _wayFrames = 0;
                _wayPrev = pos;
                _wayVel = Body.Vel;
                _driveAge = 0f;
                _driveFrom = _t.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            }
            _driveFrame = Time.frameCount;
            _driveAge += dt;

            // The pose takes DriveTurnIn to come round to. On the first frame
            // `look` can point the other way from where the bird is standing
            // looking — and jumping there is what snapped the head.
            float turn = Mathf.Clamp01(_driveAge / Mathf.Max(0.01f, DriveTurnIn));
            // Smoothstep of the turn fraction. With DriveTurnIn 0.4, the look is halfway round
            // after 0.2 s.
            turn = turn * turn * (3f - 2f * turn);

            // Spring-damper SECOND ORDER system, not first order. The body
            // knows its own velocity and how the target has been moving, and
            // eases into the difference instead of taking every unevenness in
            // the target's position as a jolt.
            Vector3 want = pos;
            if (dt > 0f)
            {
                // Target velocity comes from the frame-to-frame change in position. On the first
                // frame of a run the body's velocity stands in, and acceleration is zero until two
                // samples exist.
                Vector3 targetVel = _wayFrames > 0 ? (pos - _wayPrev) / dt : _wayVel;
                Vector3 targetAcc = _wayFrames > 1 ? (targetVel - _wayVel) / dt : Vector3.zero;
                _wayPrev = pos;
                _wayVel = targetVel;
                _wayFrames++;

                float follow = DriveFollow;
                Vector3 v = Body.Vel;
                // A critically damped spring: ω² pulls toward the target and 2ω matches its
                // velocity. With DriveFollow 7, a target 1 m ahead moving at the bird's speed
                // gives 49 m/s², which is under the DriveAccel clamp of 80.
                Vector3 accel = targetAcc + (pos - from) * (follow * follow) + (targetVel - v) * (2f * follow);
                accel = Vector3.ClampMagnitude(accel, DriveAccel);
                v += accel * dt;
                want = from + v * dt;
            }

            Vector3 move = ClearMove(from, want, out Vector3 normal);
            // Arrived means the cleared move ended within 2 cm of the wanted point; 0.0004 is 0.02
            // squared.
            bool arrived = (move - want).sqrMagnitude < 0.0004f;
            if (dt > 0f)
            {
                // The body is given the velocity actually achieved after the clearance cut, capped
                // at DriveTop.
                Vector3 gone = (move - from) / dt;
                if (gone.magnitude > DriveTop) gone = gone.normalized * DriveTop;
                Body.Drove(gone, dt);
            }
            // Only the dive plan runs template choice while driving.
            if (Plan == "пікірування") Direct();
            _t.position = move;
            KeepOutOfWater(dt);
            // The Shoulder.Rotation offset goes back on after the look, mirroring how _driveFrom
            // had it stripped.
            _t.rotation = (turn >= 1f ? look : Quaternion.Slerp(_driveFrom, look, turn))
                * Quaternion.Euler(Shoulder.Rotation);
            _aimShown = move;
            _aimSet = true;
            _blendAt = -1f;
            Body.Synced();
            Body.Gust = 0f;
            // The wing mode holds for this one Wings call only and is reset, so Steer frames never
            // inherit it.
            Body.WingMode = wings;
            Body.Wings(dt, 0f);
            Body.WingMode = 0;
            HoldDivePose();
            return arrived;
        }

        /// <summary>
        /// True when avoidance is off, when a remote owner's bird is beyond FarProbe of the local
        /// player, or when the segment is under 1 cm long. Otherwise it is a FigureRadius sphere
        /// cast that ignores the bird and its owner.
        /// </summary>
        internal bool WayClear(Vector3 a, Vector3 b)
        {
            if (!AvoidOn) return true;
            Player local = Player.m_localPlayer;
            if (_owner != null && local != null && !ReferenceEquals(_owner, local) && (_t.position - local.transform.position).sqrMagnitude > FarProbe * FarProbe) return true;
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.01f) return true;
            RaycastHit h;
            return !Probe(a, d / len, len, FigureRadius, _t, _owner != null ? _owner.transform : null, out h);
        }

        internal void Finish(float dt, float flareWant = 0f)
        {
            // Does nothing during a crouch hold, because HoldStep owns the pose then.
            if (Body == null || _holdUntil >= 0f) return;
            // Flare moves toward the wanted value by at most 3 per second.
            Flare = Mathf.MoveTowards(Flare, flareWant, dt * 3f);
            Body.Face(dt, Flare);
            Body.Wings(dt, Flare);
            HoldDivePose();
        }

        void HoldDivePose()
        {
            // Dive weight rises from 0 at a fall of 0.5 m/s to 1 at 3.5 m/s. Max keeps any larger
            // value already set this frame.
            if (!DivePoseTest && _life != null && Plan == "пікірування" && Body != null && Body.Vel.y < -0.5f)
                _life.Flight.Dive = Mathf.Max(_life.Flight.Dive, Mathf.Clamp01((-Body.Vel.y - 0.5f) / 3f));
        }

        // Flies the way back to the seat on the owner's shoulder.
        internal bool Home(Vector3 seat, Player owner, float speed, float dt, bool wave, float seed,
                           bool hasPre = false, Vector3 pre = default(Vector3))
        {
            // The "приліт" plan is kept as is. Any other plan becomes "додому".
            SetPlan(Plan == "приліт" ? "приліт" : "додому");
            if (Body == null) return true;
            var land = Landing();
            float seatD = Vector3.Distance(_t.position, seat);
            WatchProgress(seatD);

            // ONE aim per step.
            Vector3 aim;
            Vector3 detour = Vector3.zero;
            // The detour targets a point 0.3 m above the seat. A detour found during the final
            // approach, with the seat more than 3 m away, cancels final so avoidance and gusts
            // return.
            bool round = owner != null && Detour(seat + Vector3.up * 0.3f, owner.transform.position, out detour);
            if (round && Body.Final && seatD > 3f) Body.Unfinal();
            if (round) { aim = detour; speed = Mathf.Min(speed, DetourSpeed); }
            else if (hasPre && !Body.Final)
            {
                aim = pre;
                // Within 0.35 m of the pre-point the body enters final approach, and the next step
                // aims at the seat itself.
                if (Vector3.Distance(_t.position, pre) < 0.35f) Body.MarkFinal();
            }
            else
            {
                aim = Body.HomeAim(seat, owner);
            }
            if (Body.Final) aim += RavenFlight.FlyFix(seatD, owner);
            else if (wave) aim += Body.Wave(seatD, seed);

            if (owner != null && ReferenceEquals(owner, Player.m_localPlayer)) RavenFlight.Note(_munin, seatD, Body.Speed, Body.Final);

            float left = Vector3.Distance(_t.position, aim);
            // Flare is zero until the aim is within land.Flare metres. With a Flare of 2 and 1 m
            // left it is 0.5. The 0.5 floor keeps the divisor from reaching zero.
            float flare = Body.Final ? Mathf.Clamp01(1f - left / Mathf.Max(0.5f, land.Flare)) : 0f;
            Vector3 carry = owner != null ? owner.GetVelocity() : Vector3.zero;
            if (owner != null)
            {
                float ownerD = Vector3.Distance(_t.position, owner.transform.position);
                // The facing hint toward the owner's forward grows as the bird closes within
                // TurnFrom of the owner or of the aim.
                if (!round && (Body.Final || ownerD < RavenFlight.TurnFrom))
                    Body.FaceHint(owner.transform.forward, 1f - Mathf.Min(left, ownerD) / RavenFlight.TurnFrom);
            }
            // Arrival mode is on except while detouring. Sharpness 2 is used only on final within
            // 4 m, and a detour lowers avoidance to DetourAvoid.
            float seatLeft = Steer(aim, speed, !round, Body.Final && left < 4f ? 2f : 0f, dt, carry,
                round ? DetourAvoid : 1f);
            Finish(dt, flare);
            return !round && ReadyToLand(seatLeft, carry);
        }

        /// <summary>
        /// For example: blind, homing within the last three frames, no 0.75 m gain since the later
        /// of the best time and the start of blindness for over StuckSeconds (8 s), and still more
        /// than 1.5 m from the best distance reached.
        /// </summary>
        internal bool Stuck { get { return _blind && Time.frameCount - _homeFrame <= 3 && _clock - Mathf.Max(_bestAt, _blindSince) > StuckSeconds && _bestD > 1.5f; } }
        void WatchProgress(float seatD)
        {
            // After a gap of more than three frames, tracking starts again from the current
            // distance with an empty route.
            if (Time.frameCount - _homeFrame > 3) { _bestD = seatD; _bestAt = _clock; _blind = false; _way.Clear(); _seeAt = _wayAskAt = 0f; }
            _homeFrame = Time.frameCount;
            // Only a gain of more than 0.75 m counts as progress, so hovering in place does not
            // keep resetting the stuck timer.
            if (seatD < _bestD - 0.75f) { _bestD = seatD; _bestAt = _clock; }
        }

        internal bool Round(Vector3 see, Vector3 walkTo, out Vector3 aim)
        {
            WatchProgress(Vector3.Distance(_t.position, see));
            return Detour(see, walkTo, out aim);
        }

        float _seeAt, _wayAskAt;
        /// <summary>
        /// Line of sight to the goal is tested every SeeInterval. While blind, a ground route
        /// toward walkTo is asked for at most once a second, and the aim is the current waypoint.
        /// Returns false when the local player is missing or far away, or when no route exists.
        /// </summary>
        bool Detour(Vector3 see, Vector3 walkTo, out Vector3 aim)
        {
            aim = Vector3.zero;
            if (!DetourOn || !AvoidOn) return false;
            var local = Player.m_localPlayer;
            if (local == null || (_t.position - local.transform.position).sqrMagnitude > FarProbe * FarProbe) return false;
            Vector3 pos = _t.position;
            if (_clock >= _seeAt)
            {
                _seeAt = _clock + SeeInterval;
                bool was = _blind;
                _blind = Physics.Linecast(pos, see, Mask, QueryTriggerInteraction.Ignore);
                // The moment sight is lost, the old route is dropped and _wayAskAt is zeroed, so a
                // new route is asked for in this same call.
                if (_blind && !was) { _way.Clear(); _wayAskAt = 0f; _blindSince = _clock; }
                if (_blind) PickWayPoint(pos);
            }
            if (!_blind) return false;

            if (_clock >= _wayAskAt)
            {
                _wayAskAt = _clock + 1f;
                AskWay(pos, walkTo);
                PickWayPoint(pos);
            }
            if (_way.Count == 0) return false;
            aim = _wayAim;
            return true;
        }

        // The route is asked from the ground below the bird, and every point
        // of it is then lifted off the ground, under any roof above it.
        void AskWay(Vector3 pos, Vector3 to)
        {
            _way.Clear();
            _wayAt = 0;
            if (Pathfinding.instance == null) return;
            // The route starts from the ground hit up to 8 m below the bird, or from the bird
            // itself if nothing is found.
            Vector3 start = Physics.Raycast(pos, Vector3.down, out RaycastHit hh, 8f, Mask, QueryTriggerInteraction.Ignore) ? hh.point : pos;
            try
            {
                // A failed or throwing path query leaves the list empty, so Detour returns false.
                if (!Pathfinding.instance.GetPath(start, to, _way, Pathfinding.AgentType.Humanoid, false, true, false))
                    _way.Clear();
            }
            catch { _way.Clear(); }
            for (int i = 0; i < _way.Count; i++) _way[i] = Lifted(_way[i]);
        }

        /// <summary>
        /// Raises a point by DetourLift, or less under a roof, keeping 0.4 m below it and never
        /// less than 0.5 m. A roof 1.0 m above the probe start gives a lift of 0.6. No hit within
        /// 2.0 m gives the full 1.4.
        /// </summary>
        static Vector3 Lifted(Vector3 p)
        {
            float lift = DetourLift;
            if (Physics.Raycast(p + Vector3.up * 0.2f, Vector3.up, out RaycastHit h, DetourLift + 0.6f, Mask, QueryTriggerInteraction.Ignore))
                lift = Mathf.Clamp(h.distance - 0.4f, 0.5f, DetourLift);
            return p + Vector3.up * lift;
        }

        void PickWayPoint(Vector3 pos)
        {
            if (_way.Count == 0) return;
            while (_wayAt < _way.Count - 1 && (_way[_wayAt] - pos).sqrMagnitude < 1f) _wayAt++;
            int best = _wayAt;
            // Looks up to four points further on and takes the farthest one reachable in an open
            // straight line. It stops at the first blocked one, so the route can never be skipped
            // through a wall.
            for (int i = _wayAt + 1; i < _way.Count && i <= _wayAt + 4; i++)
            {
                if (Physics.Linecast(pos, _way[i], Mask, QueryTriggerInteraction.Ignore)) break;
                best = i;
            }
            _wayAt = best;
            _wayAim = _way[best];
        }

        // ----- trick 5: smart landing -----
        internal LandStyle Landing()
        {
            // Picked once per leg and kept until Launch or Grounded clears LandNow.
            if (LandNow == null) LandNow = Landings.Pick(_owner, _munin, Char());
            if (Body != null) Body.Land = LandNow;
            return LandNow;
        }

        internal bool ReadyToLand(float left, Vector3 carry)
        {
            if (Body == null) return true;
            if (!Body.CanLand(left, carry)) return false;
            return MayTouchNow();
        }

        // The LAST gate: whether THIS landing style may touch THIS spot now.
        // If not, the bird keeps hovering instead of landing.
        internal bool MayTouchNow()
        {
            var touch = Landing();
            if (!Landings.MayTouch(_owner, _munin, touch, ShoulderLife.LandLeadSeconds / Mathf.Max(0.3f, touch.ClipRate))) return false;
            if (_life != null) _life.NextLand = touch;
            if (AnimDirector.LogOn) AnimDirector.Note(_t.gameObject, "landing: " + touch.Describe());
            return true;
        }

        // ==================================================================
        // trick 10: THE RAVENS CROUCH BEFORE THEY FLY
        // A real bird folds its wings and lowers itself before it takes
        // the air. So: crouch HERE, get ready, then fly.
        // ==================================================================
        internal bool Holding { get { return _holdUntil >= 0f && Body != null; } }
        internal TakeoffStyle TakeoffNow { get { return _take; } }
        internal Vector3 LaunchVel { get { return _launchVel; } }

        /// <summary>
        /// The bird is anchored in the owner's space when within 2.5 m of the owner (6.25 is 2.5
        /// squared). Otherwise it is anchored in world space. The launch velocity is checked for
        /// clearance now and stored until Push.
        /// </summary>
        void BeginTakeoff(Vector3 vel, string plan)
        {
            _take = Landings.PickTakeoff(_owner, _munin, Char(), plan);
            _launchVel = ClearWay(Quaternion.AngleAxis(_take.Veer, Vector3.up) * vel * _take.Push);
            _holdFrom = _clock;
            _holdUntil = _clock + _take.Hold;
            _anchorOwner = _owner != null && (_t.position - _owner.transform.position).sqrMagnitude < 6.25f;
            if (_anchorOwner)
            {
                _anchorPos = _owner.transform.InverseTransformPoint(_t.position);
                _anchorRot = Quaternion.Inverse(_owner.transform.rotation) * _t.rotation;
            }
            else
            {
                _anchorPos = _t.position;
                _anchorRot = _t.rotation;
            }
            // Zeroed so the body does not drift while HoldStep pins the transform.
            Body.Vel = Vector3.zero;
            if (_life != null) _life.TakeoffHold(_take.Hold, _take.Crouch, _take.Unfold);
            if (AnimDirector.LogOn) AnimDirector.Note(_t.gameObject, "take-off (" + plan + "): " + _take.Describe());
        }

        // Held stock still. The shoulder is frozen this frame, so hanging
        // the bird on its transform simply lets it move with the player.
        void HoldStep()
        {
            // k is the fraction of the crouch time. w rises smoothly to 1 over the first 70 %,
            // then eases back to 0.65. At k = 0.85 it is 0.825. After the crouch time, k stays at
            // 1, so w holds at 0.65 until the hold ends.
            float k = Mathf.Clamp01((_clock - _holdFrom) / Mathf.Max(0.01f, _take.Crouch));
            float w = k < 0.7f ? Smooth(k / 0.7f) : 1f - 0.35f * Smooth((k - 0.7f) / 0.3f);
            Vector3 origin = _anchorOwner && _owner != null ? _owner.transform.TransformPoint(_anchorPos) : _anchorPos;
            Quaternion basis = _anchorOwner && _owner != null ? _owner.transform.rotation * _anchorRot : _anchorRot;
            Quaternion lookFwd = basis * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            // The bird sinks by the style's Depth scaled by w.
            _t.position = origin - Vector3.up * (_take.Depth * w);
            // Most of the yaw toward the take-off direction lands at the end.
            float yaw = Mathf.Clamp(_holdYaw, -90f, 90f) * Smooth(k);
            _t.rotation = Quaternion.AngleAxis(yaw, Vector3.up)
                * Quaternion.AngleAxis(CrouchLean * w, lookFwd * Vector3.right)
                * basis;
            _aimShown = _t.position;
            _aimSet = true;
        }

        /// <summary>
        /// Ends the hold and gives the body the cleared launch velocity. Synced then aligns the
        /// body with the transform that HoldStep left behind.
        /// </summary>
        void Push()
        {
            _holdUntil = -1f;
            Body.Vel = _launchVel;
            Body.Synced();
        }

        // Rehearse the FIRST metres of the take-off before the raven starts it.
        // The launch ray is tried straight, then veered further and further to
        // either side, and at last straight up; the veer that was applied is
        // kept so the crouch can turn towards it.
        Vector3 ClearWay(Vector3 v)
        {
            _holdYaw = 0f;
            if (!AvoidOn) return v;
            Player local = Player.m_localPlayer;
            if (_owner != null && local != null && !ReferenceEquals(_owner, local)
                && (_t.position - local.transform.position).sqrMagnitude > FarProbe * FarProbe) return v;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            float flatSpeed = flat.magnitude;
            if (flatSpeed < 0.05f) return v;
            Vector3 dir = flat / flatSpeed;
            Vector3 origin = _t.position + Vector3.up * 0.05f;
            Transform owner = _owner != null ? _owner.transform : null;
            // When the style veers left, the yaw signs in Tries are mirrored, so the first side
            // tried matches the veer.
            float side = _take != null && _take.Veer < 0f ? -1f : 1f;
            RaycastHit hit;
            foreach (float tryYaw in Tries)
            {
                float yaw = tryYaw * side;
                // Each ray keeps the launch's vertical part and turns only its horizontal part.
                // The probe reaches TakeoffClear metres with a sphere 1.5 times the body radius.
                Vector3 ray = (Quaternion.AngleAxis(yaw, Vector3.up) * dir * flatSpeed + Vector3.up * v.y).normalized;
                if (!Probe(origin, ray, TakeoffClear, BodyRadius * 1.5f, _t, owner, out hit))
                {
                    _holdYaw = yaw;
                    return Quaternion.AngleAxis(yaw, Vector3.up) * v;
                }
            }
            // Every sideways yaw is blocked, so it tries straight up: the full speed upward plus
            // 0.3 m/s forward. If up is also blocked, the original velocity is returned unchanged.
            if (!Probe(origin, Vector3.up, TakeoffClear, BodyRadius * 1.5f, _t, owner, out hit))
                return Vector3.up * v.magnitude + dir * 0.3f;
            return v;
        }

        // The pair give way to each other when they fly too close.
        Vector3 Separate()
        {
            if (_owner == null || PairGap <= 0f) return Vector3.zero;
            if (Time.time >= _partnerAt)
            {
                _partnerAt = Time.time + 0.5f;
                GameObject other = Shoulder.ModelOf(_owner, !_munin);
                ShoulderLife otherLife = other != null ? other.GetComponent<ShoulderLife>() : null;
                _partner = otherLife != null ? otherLife.Motor : null;
            }
            if (_partner == null || !_partner.Airborne || _partner.Body == null || _partner.Body.Final) return Vector3.zero;
            Vector3 off = _t.position - _partner._t.position;
            float d = off.magnitude;
            if (d >= PairGap) return Vector3.zero;
            // When the birds sit on the same point, they use opposite signs of their right
            // vectors, so they still split apart.
            off = d > 0.01f ? off / d : (_munin ? -1f : 1f) * _t.right;
            float k = 1f - d / PairGap;
            return (off * PairPush + Vector3.up * (_munin ? -0.4f : 0.4f)) * k;
        }

        /// <summary>
        /// Smoothstep of x clamped to 0..1.
        /// </summary>
        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // ----- trick 9: choose the flight template for the situation -----
        void Direct()
        {
            TemplateMix mix = _life != null ? _life.Mix : null;
            if (mix == null) return;
            TrackDive();
            if (Body != null && Body.Final && LandNow != null && Plan != "перегляд")
            {
                if (_sit != -3) { _sit = -3; mix.Request(LandNow.Arrive); }
                return;
            }
            FlightTemplate forced = Plan == "перегляд" ? FlightTemplates.PreviewForce : null;
            int sit = FlightTemplates.SitOf(this);
            bool diveTest = Plan == "пікірування" && _owner != null && ReferenceEquals(_owner, Player.m_localPlayer)
                && FlightTemplates.DiveTestName.Length > 0;
            if (diveTest)
            {
                forced = FlightTemplates.Find(FlightTemplates.DiveTestName);
                // The dive test uses situation 9, so the forced template is requested even if
                // SitOf returned a negative value.
                sit = 9;
            }
            if (forced == null && FlightTemplates.ForceName.Length > 0 && _owner != null && ReferenceEquals(_owner, Player.m_localPlayer))
                forced = FlightTemplates.Find(FlightTemplates.ForceName);
            if (forced != null && sit >= 0)
            {
                mix.Request(forced);
                _sit = sit;
                return;
            }
            if (sit != _sit)
            {
                _sit = sit;
                mix.Request(FlightTemplates.Pick(sit, _munin, null));
                _nextPick = _clock + UnityEngine.Random.Range(FlightTemplates.SwitchMin, FlightTemplates.SwitchMax) * Char().SwitchMul;
                return;
            }
            if (sit < 0 || _clock < _nextPick) return;
            FlightCharacter ch = Char();
            _nextPick = _clock + UnityEngine.Random.Range(FlightTemplates.SwitchMin, FlightTemplates.SwitchMax) * ch.SwitchMul;
            if (UnityEngine.Random.value < Mathf.Clamp01(FlightTemplates.KeepChance + ch.KeepAdd)) return;
            FlightTemplate next = FlightTemplates.Pick(sit, _munin, mix.Wanted);
            // In situation 9 a null pick is not requested, so the template already running
            // continues.
            if (next != null || sit != 9) mix.Request(next);
        }

        // The bird's own style, scaled by the running template within the
        // limits of its character.
        FlightStyle Effective()
        {
            FlightStyle own = _style ?? Style();
            TemplateMix mix = _life != null ? _life.Mix : null;
            if (mix == null || !mix.Active || DivePoseTest) return own;
            FlightCharacter ch = Char();
            float pace = Mathf.Min(mix.Speed, ch.TplSpeed);
            _eff.Cruise = own.Cruise * pace;
            _eff.Top = own.Top * pace;
            _eff.Accel = own.Accel * Mathf.Lerp(1f, pace, 0.5f);
            _eff.Turn = own.Turn * Mathf.Min(mix.Turn, ch.TplTurn);
            _eff.Bank = own.Bank * Mathf.Min(mix.Bank, ch.TplBank);
            _eff.Glide = Mathf.Clamp01(own.Glide * mix.Glide);
            _eff.Beat = own.Beat * Mathf.Min(mix.Beat, ch.TplBeat);
            return _eff;
        }

        internal static int Mask
        {
            get
            {
                // Built at first use and kept once it is non-zero. Every probe in this class uses
                // this layer set.
                if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return _mask;
            }
        }

        internal static bool Walled(Vector3 a, Vector3 b)
        {
            return AvoidOn && Physics.Linecast(a, b, Mask, QueryTriggerInteraction.Ignore);
        }

        // Nearest hit along a sphere cast, ignoring the bird and its owner.
        static bool Probe(Vector3 origin, Vector3 direction, float reach, float radius, Transform bird, Transform owner, out RaycastHit nearest)
        {
            nearest = default(RaycastHit);
            int count = Physics.SphereCastNonAlloc(origin, radius, direction, ProbeHits, reach, Mask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Collider c = ProbeHits[i].collider;
                if (c == null || c.transform.IsChildOf(bird)) continue;
                if (owner != null && c.transform.IsChildOf(owner)) continue;
                if (ProbeHits[i].distance <= 0f && ProbeHits[i].point == Vector3.zero) continue;
                if (ProbeHits[i].distance < best)
                {
                    best = ProbeHits[i].distance;
                    nearest = ProbeHits[i];
                }
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Descent is limited to the height above the surface times WaterBrake: 0.4 m above allows
        /// sinking at 1 m/s at most. Below the surface, the bird rises at max(1.5, depth×6) m/s, so
        /// 0.5 m under rises at 3 m/s.
        /// </summary>
        void KeepOutOfWater(float dt)
        {
            if (Body == null || Body.Final || ZoneSystem.instance == null) return;
            float surface = ZoneSystem.instance.m_waterLevel + WaterClear;
            Vector3 p = _t.position;
            float above = p.y - surface;
            if (Body.Vel.y < 0f)
                Body.Vel.y = Mathf.Max(Body.Vel.y, -Mathf.Max(0f, above) * WaterBrake);
            if (above < 0f)
            {
                p.y = Mathf.MoveTowards(p.y, surface, Mathf.Max(1.5f, -above * 6f) * dt);
                _t.position = p;
            }
        }

        // Stops the move at the first obstacle and slides along it.
        Vector3 ClearMove(Vector3 from, Vector3 to, out Vector3 normal)
        {
            normal = Vector3.zero;
            Vector3 d = to - from;
            float len = d.magnitude;
            if (!AvoidOn || len < 0.001f) return to;
            if (Body != null && Body.Final) return to;
            Transform owner = _owner != null ? _owner.transform : null;
            RaycastHit hit;
            if (!Probe(from, d / len, len, BodyRadius, _t, owner, out hit)) return to;
            normal = hit.normal;
            Vector3 stop = from + d / len * Mathf.Max(0f, hit.distance - 0.05f);
            Vector3 slide = Vector3.ProjectOnPlane(to - stop, normal);
            float slideLen = slide.magnitude;
            if (slideLen < 0.001f || Probe(stop, slide / slideLen, slideLen, BodyRadius, _t, owner, out hit)) return stop;
            return stop + slide;
        }

        // Pushes the aim away from obstacles ahead and above the ground.
        Vector3 Avoid(Vector3 aim, float weight, float dt, bool pursueTarget)
        {
            if (!AvoidOn || weight <= 0.001f)
            {
                _push = Vector3.MoveTowards(_push, Vector3.zero, dt * 6f);
                return _push;
            }
            if (Time.time >= _probeAt)
            {
                _probeAt = Time.time + ProbeInterval;
                _pushWant = Vector3.zero;
                Vector3 pos = _t.position;
                Vector3 vel = Body.Vel;
                float speed = vel.magnitude;
                Vector3 toAim = (aim - pos).normalized;
                // A bird chasing a target probes toward the aim. Otherwise it probes along its
                // velocity above 1 m/s, and toward the aim when slower.
                Vector3 ahead = pursueTarget && toAim.sqrMagnitude > 0.5f ? toAim : speed > 1f ? vel / speed : toAim;
                // For example, 10 m/s with LookAhead 0.6 gives a 6 m reach, kept between 2 and 12
                // m.
                float reach = Mathf.Clamp(speed * LookAhead, ProbeMinReach, ProbeMaxReach);
                Transform owner = _owner != null ? _owner.transform : null;
                RaycastHit hit;
                if (ahead.sqrMagnitude > 0.5f && Probe(pos, ahead, reach, ProbeRadius, _t, owner, out hit))
                {
                    // Nearer hits push harder: a hit 1.5 m away on a 6 m reach gives 0.75.
                    float near = 1f - hit.distance / reach;
                    Vector3 right = Vector3.Cross(Vector3.up, ahead).normalized;
                    if (right.sqrMagnitude < 0.01f) right = _t.right;
                    RaycastHit leftHit, rightHit, upHit;
                    bool leftBlocked = Probe(pos, Quaternion.AngleAxis(-35f, Vector3.up) * ahead, reach, ProbeRadius, _t, owner, out leftHit);
                    bool rightBlocked = Probe(pos, Quaternion.AngleAxis(35f, Vector3.up) * ahead, reach, ProbeRadius, _t, owner, out rightHit);
                    bool upBlocked = Probe(pos, Quaternion.AngleAxis(-35f, right) * ahead, reach, ProbeRadius, _t, owner, out upHit);
                    float leftFree = leftBlocked ? leftHit.distance : reach;
                    float rightFree = rightBlocked ? rightHit.distance : reach;
                    float upFree = upBlocked ? upHit.distance : reach;
                    // The bird goes to the side more than 0.15 m freer. On a tie the non-munin
                    // bird goes right and the munin bird goes left, so the pair split.
                    bool goRight = rightFree > leftFree + 0.15f || Mathf.Abs(rightFree - leftFree) <= 0.15f && !_munin;
                    Vector3 side = goRight ? right : -right;
                    Vector3 away = Vector3.ProjectOnPlane(hit.normal, ahead);
                    if (away.sqrMagnitude < 0.01f) away = Vector3.up;
                    Vector3 dodge;
                    // A chasing bird with at least 0.5 m more free space above climbs almost
                    // straight up.
                    if (pursueTarget && upFree > Mathf.Max(leftFree, rightFree) + 0.5f)
                        dodge = (Vector3.up * 0.8f + side * 0.2f).normalized;
                    else
                        dodge = (side + away.normalized * 0.35f + Vector3.up * 0.35f).normalized;
                    _pushWant += dodge * PushStrength * near;
                }
                Vector3 way = aim - pos;
                float wayLen = way.magnitude;
                // The aim path is checked up to twice ProbeMaxReach. An aim within 0.3 m counts as
                // clear.
                _clearAhead = wayLen < 0.3f || !Probe(pos, way / wayLen, Mathf.Min(wayLen, ProbeMaxReach * 2f), BodyRadius * 1.5f, _t, owner, out hit);
                float floor = Floor(pos);
                // Below ground clearance, the push upward is twice the shortfall, capped at
                // PushStrength. A shortfall of 0.5 m gives 1.
                if (pos.y < floor + GroundClear)
                    _pushWant += Vector3.up * Mathf.Min(PushStrength, (floor + GroundClear - pos.y) * 2f);
                _aimFloor = Floor(aim) + GroundClear;
            }
            // Eases toward the wanted push at 5 per second. While the way to the aim is clear,
            // only ClearAvoid of it applies.
            _push = Vector3.Lerp(_push, _pushWant * weight * (_clearAhead ? ClearAvoid : 1f), Mathf.Clamp01(dt * 5f));
            // Raises an aim that lies below its own floor plus clearance up to that height, scaled
            // by the avoidance weight.
            Vector3 lift = aim.y < _aimFloor ? Vector3.up * (_aimFloor - aim.y) * weight : Vector3.zero;
            return _push + lift;
        }

        // The highest of ground, water and anything solid just below the point.
        static float Floor(Vector3 p)
        {
            float floor = float.MinValue;
            try
            {
                if (ZoneSystem.instance != null)
                    floor = Mathf.Max(ZoneSystem.instance.GetGroundHeight(p), ZoneSystem.instance.m_waterLevel);
            }
            catch { }
            RaycastHit hit;
            if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out hit, GroundClear + 3f, Mask, QueryTriggerInteraction.Ignore))
                floor = Mathf.Max(floor, hit.point.y);
            return floor;
        }

        // ==================================================================
        // TUNING.
        // Defaults are the BUILT behaviour; the test window edits these live.
        // ==================================================================
        internal static float BlendSeconds = BuiltBlend;
        internal static float Spread = BuiltSpread;
        internal static float NervesWeight = BuiltNerves;
        internal static bool AvoidOn = true;
        internal static float LookAhead = BuiltLook;
        internal static float PushStrength = BuiltPush;
        internal static float GroundClear = BuiltClear;
        internal static float ProbeRadius = 0.45f;
        internal static float BodyRadius = 0.14f;
        internal static float ProbeMinReach = 2f;
        internal static float ProbeMaxReach = 12f;
        internal static float ProbeInterval = 0.08f;
        internal static float OwnerQuiet = 3f;
        /// <summary>
        /// The distance in metres from the local player beyond which a remote owner's birds skip
        /// all probing.
        /// </summary>
        internal static float FarProbe = 60f;
        internal static float DiveHold = 0.6f;

        internal static float DriveTop = 25f;
        internal static float DriveFollow = 7f;
        internal static float DriveAccel = 80f;
        internal static float DriveTurnIn = 0.4f;

        // ---------- clearance of the flying figure ----------
        internal static float FigureRadius = 0.25f;

        // ---------- smart detour ----------
        internal static bool DetourOn = true;
        internal static float DetourSpeed = 4.5f;
        internal static float DetourLift = 1.4f;
        internal static float StuckSeconds = 8f;
        internal static float DetourAvoid = 0.3f;
        /// <summary>
        /// Seconds between line-of-sight checks in Detour.
        /// </summary>
        const float SeeInterval = 0.25f;

        // ---------- crouch ----------
        internal static float CrouchLean = 8f;

        // ---------- take-off clearance ----------
        internal static float TakeoffClear = 2.2f;
        internal static float LaunchAvoid = 0.5f;
        /// <summary>
        /// Sides alternate at growing angles, and 180 turns the launch fully around.
        /// </summary>
        private static readonly float[] Tries = { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 135f, -135f, 180f };

        // ---------- paired motion ----------
        internal static float PairGap = 1.2f;
        internal static float PairPush = 2f;

        // ---------- wind ----------
        internal static float WindEffect = 1f;
        internal static float WindFrom = 0.35f;
        internal static float GustMetres = 2.4f;
        internal static float WindEvery = 2f;

        // The game's wind, re-read every WindEvery seconds and eased between readings.
        internal static float Wind
        {
            get
            {
                if (Time.time >= _windAt + WindEvery)
                {
                    _windFrom = _windAt < 0f ? 0f : _windTo;
                    _windAt = Time.time;
                    try
                    {
                        if (EnvMan.instance != null) { _windTo = EnvMan.instance.GetWindIntensity(); _windDir = EnvMan.instance.GetWindDir(); }
                        else _windTo = 0f;
                    }
                    catch { _windTo = 0f; }
                }
                float k = Mathf.Clamp01((Time.time - _windAt) / Mathf.Max(0.1f, WindEvery));
                return Mathf.Lerp(_windFrom, _windTo, k) * WindEffect;
            }
        }

        // The wind varies IN TIME, not in space; it is quiet close to the owner.
        Vector3 Gusts(float dt)
        {
            float gust = Mathf.Clamp01((Wind - WindFrom) / Mathf.Max(0.05f, 1f - WindFrom));
            if (_owner != null)
                gust *= Mathf.Clamp01(((_t.position - _owner.transform.position).magnitude - 1.5f) / 3f);
            Body.Gust = gust;
            if (gust <= 0.01f) return Vector3.zero;
            float seed = _munin ? 7.7f : 2.3f;
            float n1 = Mathf.PerlinNoise(_clock * 0.8f, seed) - 0.5f;
            float n2 = Mathf.PerlinNoise(seed, _clock * 1.1f) - 0.5f;
            Vector3 dir = new Vector3(_windDir.x, 0f, _windDir.z);
            if (dir.sqrMagnitude > 0.0001f) dir.Normalize();
            return (dir * n1 * GustMetres + Vector3.up * n2 * GustMetres * 0.5f) * gust;
        }

        // ---------- collision probes ----------
        static readonly RaycastHit[] ProbeHits = new RaycastHit[32];

        // ---------- ground & water ----------
        internal static float WaterClear = 0.3f;
        internal static float WaterBrake = 2.5f;

        // ---------- avoidance while the way to the aim is clear ----------
        internal static float ClearAvoid = 0.25f;

        /// <summary>
        /// The file sits in a RavenWatch folder under BepInEx's config path.
        /// </summary>
        internal static string FilePath { get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "flight.txt"); } }

        /// <summary>
        /// Save casts each of these fields to float, so every public instance field of
        /// FlightCharacter must be a float.
        /// </summary>
        static readonly FieldInfo[] CharFields = typeof(FlightCharacter).GetFields(BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// Copies taken when the class is first initialised. They keep the values the flight code
        /// had then, which ToBuilt restores later.
        /// </summary>
        static readonly FlightStyle HuginBuilt = Copy(RavenFlight.Hugin);
        static readonly FlightStyle MuninBuilt = Copy(RavenFlight.Munin);
        static readonly FlightCharacter HuginCharBuilt = RavenFlight.HuginChar.Copy();
        static readonly FlightCharacter MuninCharBuilt = RavenFlight.MuninChar.Copy();

        static void PutChar(FlightCharacter to, FlightCharacter from)
        {
            foreach (var f in CharFields) f.SetValue(to, f.GetValue(from));
        }

        static FlightStyle Copy(FlightStyle s)
        {
            return new FlightStyle { Cruise = s.Cruise, Top = s.Top, Accel = s.Accel, Turn = s.Turn, Bank = s.Bank, Glide = s.Glide, Beat = s.Beat };
        }
        static void Put(FlightStyle to, FlightStyle from)
        {
            to.Cruise = from.Cruise; to.Top = from.Top; to.Accel = from.Accel; to.Turn = from.Turn;
            to.Bank = from.Bank; to.Glide = from.Glide; to.Beat = from.Beat;
        }

        // Put every flight knob back to what the mod shipped with.
        internal static void ToBuilt()
        {
            Put(RavenFlight.Hugin, HuginBuilt);
            Put(RavenFlight.Munin, MuninBuilt);
            PutChar(RavenFlight.HuginChar, HuginCharBuilt);
            PutChar(RavenFlight.MuninChar, MuninCharBuilt);
            RavenFlight.CharVersion++;
            BlendSeconds = BuiltBlend; Spread = BuiltSpread; NervesWeight = BuiltNerves;
            AvoidOn = true; LookAhead = BuiltLook; PushStrength = BuiltPush; GroundClear = BuiltClear;
            FlightBody.LaunchSeconds = 1.2f;
            FlightBody.BendLimit = true; FlightBody.Coast = BuiltNerves;
            Landings.MaxHold = 0.8f; Landings.TogetherChance = 0.25f;
            Landings.ApartMin = 0.25f; Landings.ApartMax = 0.7f;
            Landings.LeaveApartMin = 0.12f; Landings.LeaveApartMax = 0.4f;
            Landings.LandBeatHz = 5f; CrouchLean = 8f;
            DriveFollow = 7f; DriveAccel = 80f; DriveTurnIn = 0.4f;
            FlightTemplates.On = true;
            FlightTemplates.SwitchMin = 3f; FlightTemplates.SwitchMax = 8f;
            FlightTemplates.KeepChance = BuiltNerves; FlightTemplates.NoneWeight = 1f;
            FlightTemplates.BlendSeconds = 0.8f;
            ShoulderPin.FlyInUp = 5f; ShoulderPin.FlyInBack = 4f; ShoulderPin.FlyInSide = 3f;
            ShoulderPin.FlyInSpeed = 7f; ShoulderPin.ArriveWake = 0.3f; ShoulderPin.FlyInSeconds = 1.6f;
            Version++;
        }

        /// <summary>
        /// Writes key=value lines with up to three decimals in invariant culture. Both birds'
        /// styles and character fields come first, then the shared knobs, and booleans are written
        /// as 1 or 0. The log line leaves out the header comment.
        /// </summary>
        internal static void Save()
        {
            var inv = CultureInfo.InvariantCulture;
            var lines = new List<string>();
            lines.Add("# RavenWatch: the ravens' flight (test window, tab «Політ»). Delete the file for the built-in values.");
            foreach (bool munin in new[] { false, true })
            {
                var s = RavenFlight.For(munin);
                string p = munin ? "munin." : "hugin.";
                lines.Add(p + "cruise=" + s.Cruise.ToString("0.###", inv));
                lines.Add(p + "top=" + s.Top.ToString("0.###", inv));
                lines.Add(p + "accel=" + s.Accel.ToString("0.###", inv));
                lines.Add(p + "turn=" + s.Turn.ToString("0.###", inv));
                lines.Add(p + "bank=" + s.Bank.ToString("0.###", inv));
                lines.Add(p + "glide=" + s.Glide.ToString("0.###", inv));
                lines.Add(p + "beat=" + s.Beat.ToString("0.###", inv));
                var c = RavenFlight.CharOf(munin);
                foreach (var f in CharFields) lines.Add(p + "c." + f.Name.ToLowerInvariant() + "=" + ((float)f.GetValue(c)).ToString("0.###", inv));
            }
            lines.Add("blend=" + BlendSeconds.ToString("0.###", inv));
            lines.Add("spread=" + Spread.ToString("0.###", inv));
            lines.Add("nerves=" + NervesWeight.ToString("0.###", inv));
            lines.Add("launch=" + FlightBody.LaunchSeconds.ToString("0.###", inv));
            lines.Add("avoid=" + (AvoidOn ? "1" : "0"));
            lines.Add("look=" + LookAhead.ToString("0.###", inv));
            lines.Add("push=" + PushStrength.ToString("0.###", inv));
            lines.Add("clear=" + GroundClear.ToString("0.###", inv));
            lines.Add("flyin.up=" + ShoulderPin.FlyInUp.ToString("0.###", inv));
            lines.Add("flyin.back=" + ShoulderPin.FlyInBack.ToString("0.###", inv));
            lines.Add("flyin.side=" + ShoulderPin.FlyInSide.ToString("0.###", inv));
            lines.Add("flyin.speed=" + ShoulderPin.FlyInSpeed.ToString("0.###", inv));
            lines.Add("tpl.on=" + (FlightTemplates.On ? "1" : "0"));
            lines.Add("tpl.min=" + FlightTemplates.SwitchMin.ToString("0.###", inv));
            lines.Add("tpl.max=" + FlightTemplates.SwitchMax.ToString("0.###", inv));
            lines.Add("tpl.keep=" + FlightTemplates.KeepChance.ToString("0.###", inv));
            lines.Add("tpl.none=" + FlightTemplates.NoneWeight.ToString("0.###", inv));
            lines.Add("tpl.blend=" + FlightTemplates.BlendSeconds.ToString("0.###", inv));
            lines.Add("bend=" + (FlightBody.BendLimit ? "1" : "0"));
            lines.Add("coast=" + FlightBody.Coast.ToString("0.###", inv));
            lines.Add("land.maxhold=" + Landings.MaxHold.ToString("0.###", inv));
            lines.Add("land.together=" + Landings.TogetherChance.ToString("0.###", inv));
            lines.Add("land.apartmin=" + Landings.ApartMin.ToString("0.###", inv));
            lines.Add("land.apartmax=" + Landings.ApartMax.ToString("0.###", inv));
            lines.Add("leave.apartmin=" + Landings.LeaveApartMin.ToString("0.###", inv));
            lines.Add("leave.apartmax=" + Landings.LeaveApartMax.ToString("0.###", inv));
            lines.Add("land.beathz=" + Landings.LandBeatHz.ToString("0.###", inv));
            lines.Add("takeoff.lean=" + CrouchLean.ToString("0.###", inv));
            lines.Add("drive.follow=" + DriveFollow.ToString("0.###", inv));
            lines.Add("drive.accel=" + DriveAccel.ToString("0.###", inv));
            lines.Add("drive.turnin=" + DriveTurnIn.ToString("0.###", inv));
            lines.Add("flyin.wake=" + ShoulderPin.ArriveWake.ToString("0.###", inv));
            lines.Add("flyin.pace=" + ShoulderPin.FlyInSeconds.ToString("0.###", inv));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines.ToArray());
            if (Plugin.Instance != null) Plugin.Instance.Log("Raven flight tuning saved: " + string.Join(" ", lines.GetRange(1, lines.Count - 1).ToArray()));
        }

        /// <summary>
        /// Lines that are blank, start with # or have no key are skipped, and so are values that do
        /// not parse as floats and keys that match nothing. Keys are case-insensitive. Booleans are
        /// true above 0.5, and coast is clamped to 0.05..1.
        /// </summary>
        internal static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string value = line.Substring(eq + 1).Trim();
                    float f;
                    if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) continue;
                    // The prefix picks a live style object, and "munin." and "hugin." are both six
                    // characters long. Values are written straight into the shared styles that
                    // every bird scales from.
                    var who = key.StartsWith("munin.") ? RavenFlight.Munin : (key.StartsWith("hugin.") ? RavenFlight.Hugin : null);
                    string k = who != null ? key.Substring(6) : key;
                    if (who != null && k.StartsWith("c."))
                    {
                        var c = RavenFlight.CharOf(who == RavenFlight.Munin);
                        // Character keys after "c." match a field by its lowercased name.
                        foreach (var fld in CharFields) if (fld.Name.ToLowerInvariant() == k.Substring(2)) fld.SetValue(c, f);
                        continue;
                    }
                    if (who != null) switch (k)
                    {
                        case "cruise": who.Cruise = f; break;
                        case "top": who.Top = f; break;
                        case "accel": who.Accel = f; break;
                        case "turn": who.Turn = f; break;
                        case "bank": who.Bank = f; break;
                        case "glide": who.Glide = f; break;
                        case "beat": who.Beat = f; break;
                    }
                    else switch (k)
                    {
                        case "blend": BlendSeconds = f; break;
                        case "spread": Spread = f; break;
                        case "nerves": NervesWeight = f; break;
                        case "launch": FlightBody.LaunchSeconds = f; break;
                        case "avoid": AvoidOn = f > 0.5f; break;
                        case "look": LookAhead = f; break;
                        case "push": PushStrength = f; break;
                        case "clear": GroundClear = f; break;
                        case "flyin.up": ShoulderPin.FlyInUp = f; break;
                        case "flyin.back": ShoulderPin.FlyInBack = f; break;
                        case "flyin.side": ShoulderPin.FlyInSide = f; break;
                        case "tpl.on": FlightTemplates.On = f > 0.5f; break;
                        case "tpl.min": FlightTemplates.SwitchMin = f; break;
                        case "tpl.max": FlightTemplates.SwitchMax = f; break;
                        case "tpl.keep": FlightTemplates.KeepChance = f; break;
                        case "tpl.none": FlightTemplates.NoneWeight = f; break;
                        case "tpl.blend": FlightTemplates.BlendSeconds = f; break;
                        case "bend": FlightBody.BendLimit = f > 0.5f; break;
                        case "coast": FlightBody.Coast = Mathf.Clamp(f, 0.05f, 1f); break;
                        case "land.maxhold": Landings.MaxHold = f; break;
                        case "land.together": Landings.TogetherChance = f; break;
                        case "land.apartmin": Landings.ApartMin = f; break;
                        case "land.apartmax": Landings.ApartMax = f; break;
                        case "leave.apartmin": Landings.LeaveApartMin = f; break;
                        case "leave.apartmax": Landings.LeaveApartMax = f; break;
                        case "land.beathz": Landings.LandBeatHz = f; break;
                        case "takeoff.lean": CrouchLean = f; break;
                        case "drive.follow": DriveFollow = f; break;
                        case "drive.accel": DriveAccel = f; break;
                        case "drive.turnin": DriveTurnIn = f; break;
                        case "flyin.speed": ShoulderPin.FlyInSpeed = f; break;
                        case "flyin.wake": ShoulderPin.ArriveWake = f; break;
                        case "flyin.pace": ShoulderPin.FlyInSeconds = f; break;
                    }
                }
                // Both versions are bumped, so cached styles and characters rebuild with the
                // loaded values.
                Version++;
                RavenFlight.CharVersion++;
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven flight tuning loaded from flight.txt");
            }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Log("Raven flight tuning unreadable: " + ex.Message); }
        }
    }
}
