/*
 * Flies one raven model from take-off to landing, with one motor per model. Launch creates the
 * FlightBody and, for most plans, starts a crouching hold on the spot. After that, each frame
 * either Steer (free flight toward an aim) or Drive (a spring that follows a given way point)
 * moves the bird, and Home runs Steer plus Finish until the landing may begin. Steer adds the aim
 * blend, choreography offsets, pair separation, wind gusts and avoidance to the aim, then clips
 * the move against colliders and keeps the bird above water. Static fields hold the shared tuning:
 * ToBuilt resets it, Save writes it to flight.txt, and Load reads it back and bumps the version
 * counters so cached styles rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    // How a raven flies: the take-off crouch, steering toward an aim, driven following,
    // avoidance of walls, ground, water and the other bird, and the landing; plus the
    // flight tuning kept in the config folder.
    internal sealed class RavenMotor
    {
        /// <summary>
        /// Built-in defaults that ToBuilt copies back into BlendSeconds, Spread, NervesWeight,
        /// LookAhead, PushStrength and GroundClear.
        /// </summary>
        private const float BuiltBlend = 0.6f;
        private const float BuiltSpread = 0.08f;
        private const float BuiltNerves = 0.35f;
        private const float BuiltLook = 0.6f;
        private const float BuiltPush = 4f;
        private const float BuiltClear = 1.5f;

        /// <summary>
        /// Increased by ToBuilt and by a successful Load. Style compares it with _styleVer, so
        /// every motor rebuilds its cached personal style after the tuning changes.
        /// </summary>
        internal static int Version;

        internal FlightBody Body;
        internal string Plan = "";
        internal bool Diving { get { return _diving; } }
        /// <summary>
        /// Length of the current smoothed avoidance offset; zero when nothing is being dodged.
        /// </summary>
        internal float Avoiding { get { return _push.magnitude; } }
        internal FlightStyle StyleNow { get { return Style(); } }
        // The aim point the raven is pursuing right now (blended while the plan changes).
        internal Vector3 Aim { get { return _aimShown; } }

        /// <summary>
        /// _life is null for a model without ShoulderLife, so every use of it below is guarded.
        /// </summary>
        private readonly Transform _t;
        private readonly ShoulderLife _life;
        private readonly bool _munin;
        private readonly Player _owner;
        private Vector3 _aimShown;
        private Vector3 _blendFrom;
        private bool _aimSet;
        /// <summary>
        /// Starts far in the past, so Airborne is false until Launch, Steer or Drive stamps the
        /// frame.
        /// </summary>
        private int _lastFrame = -100;
        private float _clock;
        /// <summary>
        /// -1 means no aim blend is running; SetPlan sets it to the current _clock.
        /// </summary>
        private float _blendAt = -1f;
        private float _wavePh;
        private Vector3 _push;
        private Vector3 _pushWant;
        private float _probeAt;
        /// <summary>
        /// Minimum height for the aim: ground clearance under the last probed aim. It is
        /// float.MinValue until the first probe, so no lift is applied before then.
        /// </summary>
        private float _aimFloor = float.MinValue;
        /// <summary>
        /// Landing flare. Finish moves it toward the wanted value at 3 per second, so going from 0
        /// to 1 takes a third of a second.
        /// </summary>
        internal float Flare;

        private FlightStyle _style;
        /// <summary>
        /// A single reused style that Effective overwrites and returns each frame, so no new style
        /// is allocated per frame.
        /// </summary>
        private readonly FlightStyle _eff = new FlightStyle();
        /// <summary>
        /// Last situation Direct acted on. -2 means none yet, so the next real situation always
        /// triggers a pick; -3 means the landing's arrival template has been requested.
        /// </summary>
        private int _sit = -2;
        /// <summary>
        /// Cache keys for _style. The norov key starts at -2, which NorovIndex never returns, so
        /// the first check cannot match.
        /// </summary>
        private int _styleVer = -1, _styleLevel = -1, _styleNorov = -2;
        private int _styleNerves = -1;
        // -1 = none. Cached a second.
        private int _norov = -1;
        private float _norovAt = -1f;
        private FlightCharacter _char;
        private int _charVer = -1, _charLevel = -1, _charNorov = -2;
        /// <summary>
        /// _clock time when Direct may next switch the choreography template.
        /// </summary>
        private float _nextPick;
        private float _driveAge;      // driven follow: time since the drive began
        /// <summary>
        /// Frame of the last Drive call. A gap of more than two frames starts a new drive.
        /// </summary>
        private int _driveFrame = -100;
        /// <summary>
        /// Body rotation without the shoulder mounting offset, taken when the drive began. The
        /// turn-in slerps from it.
        /// </summary>
        private Quaternion _driveFrom = Quaternion.identity;
        private bool _diving;
        private float _divingSince;
        /// <summary>
        /// Way point history (count, last position, last velocity), used to estimate the way
        /// point's own velocity and acceleration by finite differences.
        /// </summary>
        private int _wayFrames;
        private Vector3 _wayPrev;
        private Vector3 _wayVel;
        internal LandStyle LandNow;
        /// <summary>
        /// Take-off style chosen by BeginTakeoff. It stays set after the push, and Launch uses it
        /// to re-aim a hold that is still running.
        /// </summary>
        private TakeoffStyle _take;
        private float _holdFrom;       // when the take-off hold began
        /// <summary>
        /// -1 means no hold. Otherwise it is the _clock time at which Push releases the bird.
        /// </summary>
        private float _holdUntil = -1f;
        /// <summary>
        /// Velocity the body receives at the push, already turned by ClearWay.
        /// </summary>
        private Vector3 _launchVel;
        private Vector3 _anchorPos;    // the hold is anchored to the owner when close to them
        private Quaternion _anchorRot;
        private bool _anchorOwner;
        private float _holdYaw;        // take-off: the yaw the hold turns toward the clear way
        /// <summary>
        /// The other bird of the same owner, looked up again at most every half second
        /// (_partnerAt).
        /// </summary>
        private RavenMotor _partner;
        private float _partnerAt;
        /// <summary>
        /// Wind samples are static, so both birds, and all owners, share one wind ramp.
        /// </summary>
        private static float _windFrom, _windTo;
        /// <summary>
        /// Zero until Mask first builds the layer mask.
        /// </summary>
        private static int _mask;

        internal static float BlendSeconds = 0.6f;
        internal static float Spread = 0.08f;
        internal static float NervesWeight = 0.35f;

        internal static bool AvoidOn = true;
        internal static float LookAhead = 0.6f;
        internal static float PushStrength = 4f;
        internal static float GroundClear = 1.5f;
        internal static float ProbeRadius = 0.45f;
        internal static float BodyRadius = 0.14f;
        internal static float ProbeMinReach = 2f;
        internal static float ProbeMaxReach = 12f;
        internal static float ProbeInterval = 0.08f;
        internal static float OwnerQuiet = 3f;           // within this of the owner, nothing to dodge
        internal static float FarProbe = 60f;            // farther than this from the local player, no probing
        internal static float DiveHold = 0.6f;           // a dive state is held at least this long

        internal static float DriveTop = 25f;
        internal static float DriveFollow = 7f;          // spring frequency of the driven follow
        internal static float DriveAccel = 80f;          // acceleration limit of the driven follow
        internal static float DriveTurnIn = 0.4f;        // seconds the bird turns into the driven look
        internal static float FigureRadius = 0.25f;

        internal static float CrouchLean = 8f;           // degrees forward under the crouch
        internal static float TakeoffClear = 2.2f;
        internal static float LaunchAvoid = 0.5f;
        /// <summary>
        /// Yaw offsets, in degrees, that ClearWay tries in this order. Their signs are mirrored
        /// when the take-off veers left.
        /// </summary>
        private static readonly float[] Tries = { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 135f, -135f, 180f };
        internal static float PairGap = 1.2f;            // closer than this, they part
        internal static float PairPush = 2f;             // metres per second to the open side

        internal static float WindEffect = 1f;      // scales the whole weather
        internal static float WindFrom = 0.35f;     // strength above which the body feels a gust
        internal static float GustMetres = 2.4f;    // full strength, metres of sway
        internal static float WindEvery = 2f;       // the wind is re-measured this often
        private static float _windAt = -100f;
        private static Vector3 _windDir = Vector3.forward;
        /// <summary>
        /// Shared result buffer for every sphere sweep. A sweep reports at most 32 colliders.
        /// </summary>
        private static readonly RaycastHit[] ProbeHits = new RaycastHit[32];
        internal static float WaterClear = 0.3f;
        internal static float WaterBrake = 2.5f;

        /// <summary>
        /// Copies of the live flight values, taken when this type initialises. ToBuilt writes them
        /// back.
        /// </summary>
        private static readonly FlightStyle HuginBuilt = Copy(RavenFlight.Hugin);
        private static readonly FlightStyle MuninBuilt = Copy(RavenFlight.Munin);
        private static readonly FlightCharacter HuginCharBuilt = RavenFlight.HuginChar.Copy();
        private static readonly FlightCharacter MuninCharBuilt = RavenFlight.MuninChar.Copy();
        /// <summary>
        /// The public instance fields of FlightCharacter. Save, Load and PutChar walk them by
        /// reflection, and Save unboxes each value as a float.
        /// </summary>
        private static readonly FieldInfo[] CharFields =
            typeof(FlightCharacter).GetFields(BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// Private: motors are obtained through Of.
        /// </summary>
        private RavenMotor(Transform t, ShoulderLife life, bool munin, Player owner)
        {
            _t = t;
            _life = life;
            _munin = munin;
            _owner = owner;
        }

        /// <summary>
        /// Returns the motor cached on the model's ShoulderLife, creating it on first use. In that
        /// case ShoulderLife's own Munin and Player flags override the arguments (the argument
        /// owner is used only when life.Player is null). A model without ShoulderLife gets a new,
        /// uncached motor on each call; a null model gives null.
        /// </summary>
        internal static RavenMotor Of(GameObject model, bool munin, Player owner)
        {
            if (model == null) return null;
            var life = model.GetComponent<ShoulderLife>();
            if (life == null) return new RavenMotor(model.transform, null, munin, owner);
            if (life.Motor == null)
                life.Motor = new RavenMotor(model.transform, life, life.Munin,
                    life.Player != null ? life.Player : owner);
            return life.Motor;
        }

        /// <summary>
        /// Three frames of grace: the flight ends for this check once Launch, Steer and Drive have
        /// gone unrun for more than three frames, or when Grounded clears Body.
        /// </summary>
        internal bool Airborne { get { return Body != null && Time.frameCount - _lastFrame <= 3; } }

        /// <summary>
        /// True only for the local player's own bird in the plan "пікірування", when the dive test
        /// is pose-only and a dive test name is set. While it holds, the wave, HoldDivePose and
        /// Effective's template scaling are skipped.
        /// </summary>
        internal bool DivePoseTest
        {
            get
            {
                return FlightTemplates.DiveTestPoseOnly && FlightTemplates.DiveTestName.Length > 0 && Plan == "пікірування"
                    && _owner != null && ReferenceEquals(_owner, Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Starts or continues a flight and returns whether it was fresh. A fresh flight gets a new
        /// FlightBody and reset state; a bird already airborne keeps its body and only starts a new
        /// leg. Either way, the landing choice is dropped and style, character and acceleration
        /// factor are refreshed.
        /// </summary>
        internal bool Launch(Vector3 vel, string plan, float accelMul)
        {
            bool fresh = !Airborne;
            if (fresh)
            {
                Body = new FlightBody(_t, _life, _munin, vel, plan);
                _aimSet = false;
                _push = _pushWant = Vector3.zero;
                Flare = 0f;
                _sit = -2;
                _diving = false;
                _divingSince = _clock;
                // The plan "приліт" enters without the take-off preparation.
                if (_life != null && plan != "приліт")
                    _life.PrepareTakeoff();
            }
            else Body.NewLeg();
            LandNow = null;
            Body.Land = null;
            Body.Style = Style();
            Body.Char = Char();
            Body.AccelMul = accelMul;
            // Only a fresh flight with a plan other than "приліт" or "перегляд" crouches first.
            // Other fresh flights clear any old hold. A relaunch during a running hold re-aims the
            // pending launch velocity with the same veer and push.
            if (fresh && plan != "приліт" && plan != "перегляд") BeginTakeoff(vel, plan);
            else if (fresh) _holdUntil = -1f;
            else if (_holdUntil >= 0f && _take != null)
                _launchVel = ClearWay(Quaternion.AngleAxis(_take.Veer, Vector3.up) * vel * _take.Push);
            // SetPlan runs last, so a plan change blends from the aim shown before this launch.
            SetPlan(plan);
            _lastFrame = Time.frameCount;
            return fresh;
        }

        // The launch vector of a fresh flight: partly the way the sit already faces,
        // partly toward the aim, with an upward lift and some of the owner's motion.
        internal Vector3 TakeoffVelocity(Vector3 aim, Vector3 carry, string plan)
        {
            var toAim = aim - _t.position;
            toAim = Vector3.ProjectOnPlane(toAim, Vector3.up);
            if (toAim.sqrMagnitude > 1e-4f) toAim = toAim.normalized;
            // Facing of the bird on the shoulder, with the mounting rotation removed.
            var sit = _t.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation))
                * Vector3.forward;
            var sitFlat = Vector3.ProjectOnPlane(sit, Vector3.up);
            sit = sitFlat.normalized;
            // A sit facing straight up or down flattens to zero, and world forward stands in for
            // it.
            if (sit.sqrMagnitude < 1e-4f) sit = Vector3.forward;
            if (toAim.sqrMagnitude < 1e-4f) toAim = sit;
            // Turns only 40% (quick plans) or 28% of the way from the sit facing toward the aim,
            // so the launch mostly follows where the bird already looks.
            if (sit.sqrMagnitude > 1e-4f) toAim = Vector3.Slerp(sit, toAim, FlightBody.QuickLaunch(plan) ? 0.4f : 0.28f).normalized;
            bool quick = FlightBody.QuickLaunch(plan);
            var v = toAim * (quick ? 2.5f : 1.6f) + Vector3.up * (quick ? 3f : 2.7f) + carry * 0.35f;
            return Vector3.ClampMagnitude(v, quick ? 4.6f : 4.1f);
        }

        /// <summary>
        /// Ends the flight: Body becomes null, so Airborne turns false, and the choreography mix
        /// and take-off pose are released.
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
            if (_life != null)
            {
                _life.Mix.Clear();
                _life.FinishTakeoff();
            }
        }

        // Entering a dive needs more speed than staying in one; either change waits DiveHold.
        private void TrackDive()
        {
            if (Body == null) { _diving = false; return; }
            bool want = _diving ? Body.Speed > 5.5f && Body.Vel.y < -1f
                                : Body.Speed > 7f && Body.Vel.y < -2.5f;
            // The DiveHold wait counts from the last switch (or from launch), so a flicker shorter
            // than 0.6 s cannot change the state.
            if (want != _diving && _clock - _divingSince >= DiveHold)
            {
                _diving = want;
                _divingSince = _clock;
            }
        }

        /// <summary>
        /// A null plan is stored as "". When an aim was already shown, the aim blends from it to
        /// the new aim over BlendSeconds.
        /// </summary>
        internal void SetPlan(string plan)
        {
            if (plan == Plan) return;
            Plan = plan ?? "";
            if (_aimSet) { _blendFrom = _aimShown; _blendAt = _clock; }
        }

        /// <summary>
        /// Cached per motor and rebuilt only when Version, level, norov index or nerves change.
        /// Nerves are compared in hundredths, so a change under 0.005 keeps the cached style.
        /// </summary>
        private FlightStyle Style()
        {
            int level = _life != null ? _life.Level : 1;
            int n = NorovIndex();
            float nv = _life != null ? _life.Nerves : 1f;
            int nvq = Mathf.RoundToInt(nv * 100f);
            if (_style != null && _styleVer == Version && _styleLevel == level
                && _styleNorov == n && _styleNerves == nvq) return _style;
            // The salt is fixed per bird and owner: the 64-bit player ID is folded to 32 bits and
            // times 31 is added to 7 or 3, so each owner's birds fly slightly differently but the
            // same every session. Integer overflow wraps.
            int salt = _munin ? 7 : 3;
            // Any exception from the ID lookup leaves the base salt.
            try { if (_owner != null) { var id = _owner.GetPlayerID(); salt = (int)(id ^ (id >> 32)) * 31 + salt; } }
            catch { }
            _style = RavenFlight.Personal(_munin, salt, nv);
            _styleVer = Version; _styleLevel = level; _styleNorov = n; _styleNerves = nvq;
            return _style;
        }

        /// <summary>
        /// Queries the norov index at most once per second of game time; the first call always
        /// queries.
        /// </summary>
        private int NorovIndex()
        {
            if (Time.time >= _norovAt)
            {
                _norovAt = Time.time + 1f;
                _norov = Norov.IndexOnPlayer(_owner, _munin);
            }
            return _norov;
        }

        // The character the steering reads, cached while its inputs stay the same.
        internal FlightCharacter Char()
        {
            int level = _life != null ? _life.Level : 1;
            int n = NorovIndex();
            if (_char == null || _charVer != RavenFlight.CharVersion
                || _charLevel != level || _charNorov != n)
            {
                _char = RavenFlight.CharFor(_munin, level, n >= 0 ? Norov.Characters[n] : null);
                _charVer = RavenFlight.CharVersion; _charLevel = level; _charNorov = n;
            }
            return _char;
        }

        /// <summary>
        /// Moves the body one frame toward aim and returns the remaining distance to the raw aim,
        /// not the blended or offset one. During a take-off hold it only poses the crouch. In the
        /// frame the hold ends, Push releases the bird and steering continues in that same frame.
        /// </summary>
        internal float Steer(Vector3 aim, float speed, bool arrive, float sharp, float dt, Vector3 carry, float avoid, bool pursueTarget = false)
        {
            _lastFrame = Time.frameCount;
            _clock += dt;
            if (Body == null) return 0f;
            if (_holdUntil >= 0f)
            {
                if (_clock < _holdUntil)
                {
                    HoldStep();
                    return Vector3.Distance(_t.position, aim);
                }
                Push();
            }
            // Rebuilds the style only after a tuning change; Effective reads _style.
            if (_styleVer != Version) Style();
            Body.Char = Char();
            // Direct may request a new template on the mix before Effective reads the mix's scale
            // factors.
            Direct();
            Body.Style = Effective();

            Vector3 a = aim;
            if (_blendAt >= 0f)
            {
                // Smoothstep blend. Example: with BlendSeconds 0.6, at 0.15 s u is 0.25 and eases
                // to about 0.16; at 0.3 s it is 0.5.
                float u = (_clock - _blendAt) / Mathf.Max(0.05f, BlendSeconds);
                if (u >= 1f) _blendAt = -1f;
                else
                {
                    u = u * u * (3f - 2f * u);
                    a = Vector3.Lerp(_blendFrom, aim, u);
                }
            }
            // The shown aim excludes the wave, wobble, separation, gust and avoidance offsets
            // added below.
            _aimShown = a;
            _aimSet = true;

            // Once the flight is older than LaunchAvoid, nothing is dodged within OwnerQuiet of
            // the owner.
            if (_owner != null && Body.Age > LaunchAvoid
                && (_t.position - _owner.transform.position).sqrMagnitude < OwnerQuiet * OwnerQuiet)
                avoid = 0f;
            var local = Player.m_localPlayer;
            // Birds of other players that are farther than FarProbe from the local player do no
            // avoidance probing.
            if (avoid > 0f && _owner != null && local != null && !ReferenceEquals(_owner, local)
                && (_t.position - local.transform.position).sqrMagnitude > FarProbe * FarProbe)
                avoid = 0f;
            // The final approach flies straight: no avoidance, no push left over, and no gust.
            if (Body.Final)
            {
                avoid = 0f;
                _push = Vector3.zero;
                Body.Gust = 0f;
            }
            else
            {
                // The choreography: waving and a wobble away from the owner.
                var mix = _life != null ? _life.Mix : null;
                float w = mix != null && !DivePoseTest ? mix.Wave : 0f;
                if (w > 0.01f)
                {
                    _wavePh += dt * mix.WaveHz;
                    // Vertical sine offset of height w. Munin runs 0.27 of a cycle ahead, so the
                    // two birds do not bob in step.
                    a += Vector3.up * Mathf.Sin((_wavePh + (_munin ? 0.27f : 0f)) * Mathf.PI * 2f) * w;
                }
                float jerk = Body.Char.Wobble;
                if (jerk > 0.01f && _owner != null)
                {
                    // The wobble fades in with distance from the owner: zero within 1.5 m, full
                    // from 4.5 m. At 3 m it is half.
                    jerk *= Mathf.Clamp01(((_t.position - _owner.transform.position).magnitude - 1.5f) / 3f);
                    float f = _munin ? 11.3f : 4.1f;
                    // Perlin noise shifted to about -0.5..0.5 per axis, with the vertical part at
                    // 60%. Each bird gets a different noise row.
                    a += new Vector3(Mathf.PerlinNoise(_clock * 0.9f, f) - 0.5f,
                        (Mathf.PerlinNoise(f, _clock * 0.7f) - 0.5f) * 0.6f,
                        Mathf.PerlinNoise(_clock * 0.8f + 3f, f + 2f) - 0.5f) * (2f * jerk);
                }
            }
            if (!Body.Final)
            {
                a += Separate();
                a += Gusts(dt);
            }
            // Avoid also runs on the final approach, where avoid is zero: its push then decays and
            // the aim floor lift is multiplied away.
            a += Avoid(a, avoid, dt, pursueTarget);
            var beforePos = _t.position;
            Body.Toward(a, speed, arrive, sharp, dt, carry);
            Vector3 hit;
            // The body moves freely first; the move is then cut at the first collider, and the
            // body is told the surface normal (held in hit) to slide along.
            var moved = ClearMove(beforePos, _t.position, out hit);
            if (moved != _t.position)
            {
                _t.position = moved;
                Body.Slide(hit);
            }
            KeepOutOfWater(dt);
            return Vector3.Distance(_t.position, aim);
        }

        // Follows a given way point with a spring (fed by the way point's own velocity and
        // acceleration); true while the move was not cut short by an obstacle.
        internal bool Drive(Vector3 pos, Quaternion look, float dt, int wings = 0)
        {
            _lastFrame = Time.frameCount;
            _clock += dt;
            if (Body == null) return true;
            if (_holdUntil >= 0f)
            {
                if (_clock < _holdUntil)
                {
                    HoldStep();
                    return true;
                }
                Push();
            }
            var from = _t.position;
            // The target stays WaterClear above the water level except on the final approach.
            if (!Body.Final && ZoneSystem.instance != null)
                pos.y = Mathf.Max(pos.y, ZoneSystem.instance.m_waterLevel + WaterClear);
            // After a gap of more than two frames, the way point history is reset and seeded with
            // the body's velocity, so the first frame does not read a jump from an old way point
            // as speed.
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
            Vector3 to = pos;
            if (dt > 0f)
            {
                // First frame: the seeded velocity. From the second frame the velocity is a
                // difference, and from the third frame the acceleration is too.
                var wayVel = _wayFrames > 0 ? (pos - _wayPrev) / dt : _wayVel;
                var wayAcc = _wayFrames > 1 ? (wayVel - _wayVel) / dt : Vector3.zero;
                _wayPrev = pos;
                _wayVel = wayVel;
                _wayFrames++;
                float k = DriveFollow;
                var vel = Body.Vel;
                var force = wayAcc + (pos - from) * (k * k) + (wayVel - vel) * (2f * k);
                vel += Vector3.ClampMagnitude(force, DriveAccel) * dt;
                to = from + vel * dt;
            }
            Vector3 normal;
            var moved = ClearMove(from, to, out normal);
            // Clear when the clipped move ends within 2 cm of the spring's target.
            bool clear = (moved - to).sqrMagnitude < 0.0004f;
            // The body is told the velocity actually travelled, capped at DriveTop.
            if (dt > 0f) Body.Drove(Vector3.ClampMagnitude((moved - from) / dt, DriveTop), dt);
            // Only the plan "пікірування" runs the choreography while driven, so dive tracking and
            // templates keep updating.
            if (Plan == "пікірування") Direct();
            _t.position = moved;
            KeepOutOfWater(dt);
            // The facing eases from the drive's starting rotation to look over DriveTurnIn seconds
            // (smoothstep), then follows look exactly; the shoulder mounting offset is then put
            // back.
            float turn = Smooth(_driveAge / Mathf.Max(0.01f, DriveTurnIn));
            _t.rotation = (turn >= 1f ? look : Quaternion.Slerp(_driveFrom, look, turn)) * Quaternion.Euler(Shoulder.Rotation);
            _aimShown = moved;
            _aimSet = true;
            _blendAt = -1f;
            // The wing mode applies only to this one Wings call and is reset to 0 at once.
            Body.Synced();
            Body.Gust = 0f;
            Body.WingMode = wings;
            Body.Wings(dt, 0f);
            Body.WingMode = 0;
            HoldDivePose();
            return clear;
        }

        /// <summary>
        /// Sweeps a FigureRadius sphere along the segment. The result is true when avoidance is
        /// off, when the owner is another player far from the local one, or when the segment is
        /// shorter than 1 cm.
        /// </summary>
        internal bool WayClear(Vector3 from, Vector3 to)
        {
            if (!AvoidOn) return true;
            var local = Player.m_localPlayer;
            if (_owner != null && local != null && !ReferenceEquals(_owner, local)
                && (_t.position - local.transform.position).sqrMagnitude > FarProbe * FarProbe)
                return true;
            var way = to - from;
            float len = way.magnitude;
            if (len < 0.01f) return true;
            RaycastHit hit;
            return !Probe(from, way / len, len, FigureRadius, _t, _owner != null ? _owner.transform : null, out hit);
        }

        /// <summary>
        /// Does nothing while the take-off hold runs.
        /// </summary>
        internal void Finish(float dt, float flareWant)
        {
            if (Body == null || _holdUntil >= 0f) return;
            Flare = Mathf.MoveTowards(Flare, flareWant, dt * 3f);
            Body.Face(dt, Flare);
            Body.Wings(dt, Flare);
            HoldDivePose();
        }

        // A dive shows its pose by the bird's own downward speed.
        private void HoldDivePose()
        {
            if (!DivePoseTest && _life != null && Plan == "пікірування" && Body != null && Body.Vel.y < -0.5f)
                _life.Flight.Dive = Mathf.Max(_life.Flight.Dive, Mathf.Clamp01((-Body.Vel.y - 0.5f) / 3f));
        }

        /// <summary>
        /// Steers toward the seat and returns true once landing may begin. The plan "приліт" is
        /// kept; every other plan becomes "додому". With a pre-landing point, the bird first flies
        /// there, and coming within 0.35 m of it marks the final approach.
        /// </summary>
        internal bool Home(Vector3 seat, Player owner, float speed, float dt, bool wave, float seed, bool hasPre, Vector3 pre)
        {
            SetPlan(Plan == "приліт" ? "приліт" : "додому");
            if (Body == null) return true;
            var fin = Landing();
            float left = Vector3.Distance(_t.position, seat);
            Vector3 aim;
            if (hasPre && !Body.Final)
            {
                aim = pre;
                if (Vector3.Distance(_t.position, pre) < 0.35f) Body.MarkFinal();
            }
            else aim = Body.HomeAim(seat, owner);
            // On the final approach FlyFix corrects the aim; before it an optional wave offsets
            // it.
            if (Body.Final) aim += RavenFlight.FlyFix(left, owner);
            else if (wave) aim += Body.Wave(left, seed);
            if (owner != null && ReferenceEquals(owner, Player.m_localPlayer))
                RavenFlight.Note(_munin, left, Body.Speed, Body.Final);
            float d = Vector3.Distance(_t.position, aim);
            // The flare grows as the aim nears. Example: with the landing's flare distance 2, 0.5
            // m from the aim gives 0.75.
            float flare = Body.Final ? Mathf.Clamp01(1f - d / Mathf.Max(0.5f, fin.Flare)) : 0f;
            var v = owner != null ? owner.GetVelocity() : Vector3.zero;
            if (owner != null)
            {
                float toOwner = Vector3.Distance(_t.position, owner.transform.position);
                // Turns the bird toward the owner's facing on the final approach or inside
                // TurnFrom, with a weight that grows as the bird closes in.
                if (Body.Final || toOwner < RavenFlight.TurnFrom)
                    Body.FaceHint(owner.transform.forward, 1f - Mathf.Min(d, toOwner) / RavenFlight.TurnFrom);
            }
            // Sharpness 2 only in the last 4 m of the final approach. The owner's velocity is
            // carried so the bird keeps pace with a moving owner.
            float s = Steer(aim, speed, true, Body.Final && d < 4f ? 2f : 0f, dt, v, 1f);
            Finish(dt, flare);
            return ReadyToLand(s, v);
        }

        /// <summary>
        /// Chosen once per flight: LandNow is cleared by Launch and Grounded, and the pick is
        /// stored on the body.
        /// </summary>
        internal LandStyle Landing()
        {
            if (LandNow == null) LandNow = Landings.Pick(_owner, _munin, Char());
            if (Body != null) Body.Land = LandNow;
            return LandNow;
        }

        /// <summary>
        /// The body must accept the distance and carry first; then the landing timing must allow
        /// touching down.
        /// </summary>
        internal bool ReadyToLand(float left, Vector3 carry)
        {
            if (Body == null) return true;
            if (!Body.CanLand(left, carry)) return false;
            return MayTouchNow();
        }

        /// <summary>
        /// The lead time scales inversely with the landing clip rate, with the rate floored at 0.3.
        /// Example: rate 0.5 doubles LandLeadSeconds. On success the chosen landing is handed to
        /// ShoulderLife for the touchdown.
        /// </summary>
        internal bool MayTouchNow()
        {
            var land = Landing();
            if (!Landings.MayTouch(_owner, _munin, land, ShoulderLife.LandLeadSeconds / Mathf.Max(0.3f, land.ClipRate)))
                return false;
            if (_life != null) _life.NextLand = land;
            if (AnimDirector.LogOn) AnimDirector.Note(_t.gameObject, "landing: " + land.Describe());
            return true;
        }

        internal bool Holding { get { return _holdUntil >= 0f && Body != null; } }
        internal TakeoffStyle TakeoffNow { get { return _take; } }
        internal Vector3 LaunchVel { get { return _launchVel; } }

        // The take-off: a crouching hold on the spot first, then the push along a clear way.
        private void BeginTakeoff(Vector3 vel, string plan)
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
            Body.Vel = Vector3.zero;
            if (_life != null) _life.TakeoffHold(_take.Hold, _take.Crouch, _take.Unfold);
            if (AnimDirector.LogOn)
                AnimDirector.Note(_t.gameObject, "take-off (" + plan + "): " + _take.Describe());
        }

        private void HoldStep()
        {
            // u is progress through the crouch. The dip smoothsteps to 1 over the first 70%, then
            // eases back to 0.65. Example: u 0.35 gives Smooth(0.5) = 0.5. After the crouch time u
            // stays 1, so the dip holds at 0.65 until the push.
            float u = Mathf.Clamp01((_clock - _holdFrom) / Mathf.Max(0.01f, _take.Crouch));
            float dip = u < 0.7f ? Smooth(u / 0.7f) : 1f - 0.35f * Smooth((u - 0.7f) / 0.3f);
            bool onOwner = _anchorOwner && _owner != null;
            var pos = onOwner ? _owner.transform.TransformPoint(_anchorPos) : _anchorPos;
            var rot = onOwner ? _owner.transform.rotation * _anchorRot : _anchorRot;
            var body = rot * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            _t.position = pos - Vector3.up * (_take.Depth * dip);
            // Turns toward the yaw ClearWay picked, clamped to ±90° even when ClearWay chose up to
            // 180°.
            float yaw = Mathf.Clamp(_holdYaw, -90f, 90f) * Smooth(u);
            _t.rotation = Quaternion.AngleAxis(yaw, Vector3.up)
                * Quaternion.AngleAxis(CrouchLean * dip, body * Vector3.right) * rot;
            _aimShown = _t.position;
            _aimSet = true;
        }

        /// <summary>
        /// Ends the hold and gives the body its launch velocity. Synced is called after the body is
        /// moved directly.
        /// </summary>
        private void Push()
        {
            _holdUntil = -1f;
            Body.Vel = _launchVel;
            Body.Synced();
        }

        // Turns the launch vector to the first free direction (by Tries); straight up if none.
        private Vector3 ClearWay(Vector3 v)
        {
            _holdYaw = 0f;
            if (!AvoidOn) return v;
            var local = Player.m_localPlayer;
            if (_owner != null && local != null && !ReferenceEquals(_owner, local)
                && (_t.position - local.transform.position).sqrMagnitude > FarProbe * FarProbe)
                return v;
            var flat = new Vector3(v.x, 0f, v.z);
            float len = flat.magnitude;
            if (len < 0.05f) return v;
            var dir = flat / len;
            var from = _t.position + Vector3.up * 0.05f;
            var owner = _owner != null ? _owner.transform : null;
            float side = _take != null && _take.Veer < 0f ? -1f : 1f;
            RaycastHit hit;
            foreach (float t in Tries)
            {
                float yaw = t * side;
                var way = (Quaternion.AngleAxis(yaw, Vector3.up) * dir * len + Vector3.up * v.y).normalized;
                if (!Probe(from, way, TakeoffClear, BodyRadius * 1.5f, _t, owner, out hit))
                {
                    _holdYaw = yaw;
                    return Quaternion.AngleAxis(yaw, Vector3.up) * v;
                }
            }
            if (!Probe(from, Vector3.up, TakeoffClear, BodyRadius * 1.5f, _t, owner, out hit))
                return Vector3.up * v.magnitude + dir * 0.3f;
            return v;
        }

        // Soft parting between the two birds of one owner.
        private Vector3 Separate()
        {
            if (_owner == null || PairGap <= 0f) return Vector3.zero;
            if (Time.time >= _partnerAt)
            {
                _partnerAt = Time.time + 0.5f;
                var model = Shoulder.ModelOf(_owner, !_munin);
                var life = model != null ? model.GetComponent<ShoulderLife>() : null;
                _partner = life != null ? life.Motor : null;
            }
            // No parting from a partner that is grounded or on its final approach.
            if (_partner == null || !_partner.Airborne || _partner.Body == null || _partner.Body.Final)
                return Vector3.zero;
            var apart = _t.position - _partner._t.position;
            float dist = apart.magnitude;
            if (dist >= PairGap) return Vector3.zero;
            // Birds at the same spot part along each bird's own right axis, with Munin taking the
            // negative side.
            apart = dist > 0.01f ? apart / dist : (_munin ? -1f : 1f) * _t.right;
            float strength = 1f - dist / PairGap;
            return (apart * PairPush + Vector3.up * (_munin ? -0.4f : 0.4f)) * strength;
        }

        /// <summary>
        /// Static and shared. Re-sampled every WindEvery seconds, and the returned value ramps
        /// linearly from the previous sample to the new one over that interval. The first sample
        /// ramps up from zero, and a missing EnvMan or any exception counts as no wind. The result
        /// is scaled by WindEffect.
        /// </summary>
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
                        if (EnvMan.instance != null)
                        {
                            _windTo = EnvMan.instance.GetWindIntensity();
                            _windDir = EnvMan.instance.GetWindDir();
                        }
                        else _windTo = 0f;
                    }
                    catch { _windTo = 0f; }
                }
                float u = Mathf.Clamp01((Time.time - _windAt) / Mathf.Max(0.1f, WindEvery));
                return Mathf.Lerp(_windFrom, _windTo, u) * WindEffect;
            }
        }

        private Vector3 Gusts(float dt)
        {
            // Maps the wind above WindFrom to 0..1. Example: WindFrom 0.35 and wind 0.675 give
            // 0.5.
            float g = Mathf.Clamp01((Wind - WindFrom) / Mathf.Max(0.05f, 1f - WindFrom));
            // Fades like the wobble: nothing within 1.5 m of the owner, full from 4.5 m.
            if (_owner != null)
                g *= Mathf.Clamp01(((_t.position - _owner.transform.position).magnitude - 1.5f) / 3f);
            // Gust is stored on the body even below the threshold, so the body always sees the
            // current strength.
            Body.Gust = g;
            if (g <= 0.01f) return Vector3.zero;
            float seed = _munin ? 7.7f : 2.3f;
            float along = Mathf.PerlinNoise(_clock * 0.8f, seed) - 0.5f;
            float up = Mathf.PerlinNoise(seed, _clock * 1.1f) - 0.5f;
            var dir = new Vector3(_windDir.x, 0f, _windDir.z);
            if (dir.sqrMagnitude > 1e-4f) dir.Normalize();
            // Sway of up to half of GustMetres along the flattened wind direction, and up to a
            // quarter of it vertically.
            return (dir * along * GustMetres + Vector3.up * up * GustMetres * 0.5f) * g;
        }

        /// <summary>
        /// Smoothstep on x clamped to 0..1: 0 at 0, 0.5 at 0.5, 1 at 1, with zero slope at both
        /// ends.
        /// </summary>
        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // Picks the flight choreography: the landing's arrival, a forced or test template,
        // or a random one per situation, switched now and then.
        private void Direct()
        {
            var mix = _life != null ? _life.Mix : null;
            if (mix == null) return;
            TrackDive();
            if (Body != null && Body.Final && LandNow != null && Plan != "перегляд")
            {
                if (_sit != -3)
                {
                    _sit = -3;
                    mix.Request(LandNow.Arrive);
                }
                return;
            }
            // Order of precedence: preview force, then dive test for the local bird's dive
            // (situation 9), then the general force name for the local bird. A forced template is
            // requested again on every frame its situation is valid.
            FlightTemplate forced = Plan == "перегляд" ? FlightTemplates.PreviewForce : null;
            int sit = FlightTemplates.SitOf(this);
            bool mine = _owner != null && ReferenceEquals(_owner, Player.m_localPlayer);
            if (Plan == "пікірування" && mine && FlightTemplates.DiveTestName.Length > 0)
            {
                forced = FlightTemplates.Find(FlightTemplates.DiveTestName);
                sit = 9;
            }
            if (forced == null && FlightTemplates.ForceName.Length > 0 && mine)
                forced = FlightTemplates.Find(FlightTemplates.ForceName);
            if (forced != null && sit >= 0)
            {
                mix.Request(forced);
                _sit = sit;
                return;
            }
            // A new situation picks a template at once and schedules the next switch between
            // SwitchMin and SwitchMax seconds, scaled by the character's SwitchMul.
            if (sit != _sit)
            {
                _sit = sit;
                mix.Request(FlightTemplates.Pick(sit, _munin, null));
                _nextPick = _clock + UnityEngine.Random.Range(FlightTemplates.SwitchMin, FlightTemplates.SwitchMax) * Char().SwitchMul;
                return;
            }
            if (sit < 0 || _clock < _nextPick) return;
            var ch = Char();
            _nextPick = _clock + UnityEngine.Random.Range(FlightTemplates.SwitchMin, FlightTemplates.SwitchMax) * ch.SwitchMul;
            // At each scheduled switch, the current template is kept with probability KeepChance
            // plus the character's KeepAdd, clamped to 0..1.
            if (UnityEngine.Random.value < Mathf.Clamp01(FlightTemplates.KeepChance + ch.KeepAdd)) return;
            var next = FlightTemplates.Pick(sit, _munin, mix.Wanted);
            // In situation 9 an empty pick is not requested, so the dive keeps its template.
            if (next != null || sit != 9) mix.Request(next);
        }

        // The style scaled by the active template, within the character's limits.
        private FlightStyle Effective()
        {
            var s = _style ?? Style();
            var mix = _life != null ? _life.Mix : null;
            if (mix == null || !mix.Active || DivePoseTest) return s;
            var ch = Char();
            float pace = Mathf.Min(mix.Speed, ch.TplSpeed);
            _eff.Cruise = s.Cruise * pace;
            _eff.Top = s.Top * pace;
            _eff.Accel = s.Accel * Mathf.Lerp(1f, pace, 0.5f);
            _eff.Turn = s.Turn * Mathf.Min(mix.Turn, ch.TplTurn);
            _eff.Bank = s.Bank * Mathf.Min(mix.Bank, ch.TplBank);
            _eff.Glide = Mathf.Clamp01(s.Glide * mix.Glide);
            _eff.Beat = s.Beat * Mathf.Min(mix.Beat, ch.TplBeat);
            return _eff;
        }

        /// <summary>
        /// Built on first use and cached for as long as it is non-zero.
        /// </summary>
        internal static int Mask
        {
            get
            {
                if (_mask == 0)
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return _mask;
            }
        }

        /// <summary>
        /// Always false while avoidance is switched off; trigger colliders are ignored.
        /// </summary>
        internal static bool Walled(Vector3 from, Vector3 to)
        {
            return AvoidOn && Physics.Linecast(from, to, Mask, QueryTriggerInteraction.Ignore);
        }

        // The nearest solid hit of a sphere sweep, the bird and its owner excluded.
        private static bool Probe(Vector3 origin, Vector3 direction, float reach, float radius, Transform bird, Transform owner, out RaycastHit nearest)
        {
            nearest = default(RaycastHit);
            int count = Physics.SphereCastNonAlloc(origin, radius, direction, ProbeHits, reach, Mask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                var col = ProbeHits[i].collider;
                if (col == null || col.transform.IsChildOf(bird)) continue;
                if (owner != null && col.transform.IsChildOf(owner)) continue;
                // Overlaps at the start of the sweep report no point.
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
        /// Below the final approach, the bird is kept WaterClear above the water level. Descent is
        /// limited to WaterBrake times the height above that floor: 1 m above allows at most 2.5
        /// down, and at or below the floor no descent at all. A bird already below rises at 6 times
        /// its depth, but at least 1.5: 0.5 m under gives 3.
        /// </summary>
        private void KeepOutOfWater(float dt)
        {
            if (Body == null || Body.Final || ZoneSystem.instance == null) return;
            float floor = ZoneSystem.instance.m_waterLevel + WaterClear;
            var p = _t.position;
            float above = p.y - floor;
            if (Body.Vel.y < 0f)
                Body.Vel.y = Mathf.Max(Body.Vel.y, -Mathf.Max(0f, above) * WaterBrake);
            if (above < 0f)
            {
                p.y = Mathf.MoveTowards(p.y, floor, Mathf.Max(1.5f, -above * 6f) * dt);
                _t.position = p;
            }
        }

        // Stops a move at the first obstacle and slides the rest along its surface.
        private Vector3 ClearMove(Vector3 from, Vector3 to, out Vector3 normal)
        {
            normal = Vector3.zero;
            var step = to - from;
            float len = step.magnitude;
            if (!AvoidOn || len < 0.001f) return to;
            if (Body != null && Body.Final) return to;
            var owner = _owner != null ? _owner.transform : null;
            RaycastHit hit;
            if (!Probe(from, step / len, len, BodyRadius, _t, owner, out hit)) return to;
            normal = hit.normal;
            var stop = from + step / len * Mathf.Max(0f, hit.distance - 0.05f);
            var slide = Vector3.ProjectOnPlane(to - stop, normal);
            float slideLen = slide.magnitude;
            if (slideLen < 0.001f || Probe(stop, slide / slideLen, slideLen, BodyRadius, _t, owner, out hit))
                return stop;
            return stop + slide;
        }

        // The avoidance push: probes ahead (and to the sides and up when blocked), keeps
        // clear of the ground, and lifts an aim that is below the ground clearance.
        private Vector3 Avoid(Vector3 aim, float weight, float dt, bool pursueTarget)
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
                var pos = _t.position;
                var vel = Body.Vel;
                float speed = vel.magnitude;
                var toAim = (aim - pos).normalized;
                // When pursuing, the bird looks toward the aim; otherwise along its velocity above
                // speed 1, else toward the aim. An aim at the bird's own position gives a zero
                // direction and skips the forward probe.
                var ahead = pursueTarget && toAim.sqrMagnitude > 0.5f ? toAim : speed > 1f ? vel / speed : toAim;
                // Example: at speed 10 with LookAhead 0.6 the reach is 6 m. Speed 2 gives 1.2,
                // raised to ProbeMinReach 2; speed 25 gives 15, capped at ProbeMaxReach 12.
                float reach = Mathf.Clamp(speed * LookAhead, ProbeMinReach, ProbeMaxReach);
                var owner = _owner != null ? _owner.transform : null;
                RaycastHit hit;
                if (ahead.sqrMagnitude > 0.5f && Probe(pos, ahead, reach, ProbeRadius, _t, owner, out hit))
                {
                    // close runs from 0 at the far end of the reach up to 1 at contact, so nearer
                    // obstacles push harder.
                    float close = 1f - hit.distance / reach;
                    var right = Vector3.Cross(Vector3.up, ahead).normalized;
                    if (right.sqrMagnitude < 0.01f) right = _t.right;
                    RaycastHit leftHit, rightHit, upHit;
                    bool leftBlocked = Probe(pos, Quaternion.AngleAxis(-35f, Vector3.up) * ahead, reach, ProbeRadius, _t, owner, out leftHit);
                    bool rightBlocked = Probe(pos, Quaternion.AngleAxis(35f, Vector3.up) * ahead, reach, ProbeRadius, _t, owner, out rightHit);
                    // Left and right probes turn 35° in yaw; this one tilts the look 35° upward
                    // about the sideways axis.
                    bool upBlocked = Probe(pos, Quaternion.AngleAxis(-35f, right) * ahead, reach, ProbeRadius, _t, owner, out upHit);
                    float leftFree = leftBlocked ? leftHit.distance : reach;
                    float rightFree = rightBlocked ? rightHit.distance : reach;
                    float upFree = upBlocked ? upHit.distance : reach;
                    // The side with more free room wins when it is ahead by more than 0.15 m. On a
                    // near tie Hugin goes right and Munin left, so the two split.
                    bool goRight = rightFree > leftFree + 0.15f || Mathf.Abs(rightFree - leftFree) <= 0.15f && !_munin;
                    var side = goRight ? right : -right;
                    var off = Vector3.ProjectOnPlane(hit.normal, ahead);
                    if (off.sqrMagnitude < 0.01f) off = Vector3.up;
                    Vector3 push;
                    // A pursuing bird climbs when there is at least 0.5 m more room upward than to
                    // either side.
                    if (pursueTarget && upFree > Mathf.Max(leftFree, rightFree) + 0.5f)
                        push = (Vector3.up * 0.8f + side * 0.2f).normalized;
                    else
                        push = (side + off.normalized * 0.35f + Vector3.up * 0.35f).normalized;
                    _pushWant += push * PushStrength * close;
                }
                float ground = Floor(pos);
                if (pos.y < ground + GroundClear)
                    _pushWant += Vector3.up * Mathf.Min(PushStrength, (ground + GroundClear - pos.y) * 2f);
                // The aim floor is refreshed only at probe time; the lift below uses it every
                // frame.
                _aimFloor = Floor(aim) + GroundClear;
            }
            _push = Vector3.Lerp(_push, _pushWant * weight, Mathf.Clamp01(dt * 5f));
            var lift = aim.y < _aimFloor ? Vector3.up * (_aimFloor - aim.y) * weight : Vector3.zero;
            return _push + lift;
        }

        // The highest of ground, water and anything solid just below the point.
        private static float Floor(Vector3 p)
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

        /// <summary>
        /// A RavenWatch folder under the BepInEx config path, holding flight.txt.
        /// </summary>
        internal static string FilePath
        {
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "flight.txt"); }
        }

        /// <summary>
        /// Copies every public instance field of FlightCharacter from one object to the other by
        /// reflection.
        /// </summary>
        private static void PutChar(FlightCharacter to, FlightCharacter from)
        {
            foreach (var field in CharFields)
                field.SetValue(to, field.GetValue(from));
        }

        /// <summary>
        /// Copies the seven style fields; Put below writes them into an existing object.
        /// </summary>
        private static FlightStyle Copy(FlightStyle s)
        {
            return new FlightStyle
            {
                Cruise = s.Cruise, Top = s.Top, Accel = s.Accel, Turn = s.Turn,
                Bank = s.Bank, Glide = s.Glide, Beat = s.Beat
            };
        }

        private static void Put(FlightStyle to, FlightStyle from)
        {
            to.Cruise = from.Cruise;
            to.Top = from.Top;
            to.Accel = from.Accel;
            to.Turn = from.Turn;
            to.Bank = from.Bank;
            to.Glide = from.Glide;
            to.Beat = from.Beat;
        }

        // Back to the built-in flight values.
        internal static void ToBuilt()
        {
            Put(RavenFlight.Hugin, HuginBuilt);
            Put(RavenFlight.Munin, MuninBuilt);
            PutChar(RavenFlight.HuginChar, HuginCharBuilt);
            PutChar(RavenFlight.MuninChar, MuninCharBuilt);
            RavenFlight.CharVersion++;
            BlendSeconds = BuiltBlend;
            Spread = BuiltSpread;
            NervesWeight = BuiltNerves;
            AvoidOn = true;
            LookAhead = BuiltLook;
            PushStrength = BuiltPush;
            GroundClear = BuiltClear;
            FlightBody.LaunchSeconds = 1.2f;
            FlightBody.BendLimit = true;
            FlightBody.Coast = 0.35f;
            Landings.MaxHold = 0.8f;
            Landings.TogetherChance = 0.25f;
            Landings.ApartMin = 0.25f;
            Landings.ApartMax = 0.7f;
            Landings.LeaveApartMin = 0.12f;
            Landings.LeaveApartMax = 0.4f;
            Landings.LandBeatHz = 5f;
            CrouchLean = 8f;
            DriveFollow = 7f;
            DriveAccel = 80f;
            DriveTurnIn = 0.4f;
            FlightTemplates.On = true;
            FlightTemplates.SwitchMin = 3f;
            FlightTemplates.SwitchMax = 8f;
            FlightTemplates.KeepChance = 0.35f;
            FlightTemplates.NoneWeight = 1f;
            FlightTemplates.BlendSeconds = 0.8f;
            ShoulderPin.FlyInUp = 5f;
            ShoulderPin.FlyInBack = 4f;
            ShoulderPin.FlyInSide = 3f;
            ShoulderPin.FlyInSpeed = 7f;
            ShoulderPin.ArriveWake = 0.3f;
            ShoulderPin.FlyInSeconds = 1.6f;
            Version++;
        }

        /// <summary>
        /// One key=value line per setting, in invariant culture with up to three decimals: 1.23456
        /// is written as 1.235. Per-bird keys are prefixed with "hugin." or "munin."; character
        /// fields become "c." plus the lower-cased field name. Booleans are written as 1 or 0. The
        /// log line repeats every line except the header.
        /// </summary>
        internal static void Save()
        {
            var inv = CultureInfo.InvariantCulture;
            Func<float, string> num = x => x.ToString("0.###", inv);
            var lines = new List<string>
            {
                "# RavenWatch: the ravens' flight (test window, tab «Політ»). Delete the file for the built-in values."
            };
            foreach (bool munin in new[] { false, true })
            {
                var s = RavenFlight.For(munin);
                string p = munin ? "munin." : "hugin.";
                lines.Add(p + "cruise=" + num(s.Cruise));
                lines.Add(p + "top=" + num(s.Top));
                lines.Add(p + "accel=" + num(s.Accel));
                lines.Add(p + "turn=" + num(s.Turn));
                lines.Add(p + "bank=" + num(s.Bank));
                lines.Add(p + "glide=" + num(s.Glide));
                lines.Add(p + "beat=" + num(s.Beat));
                var ch = RavenFlight.CharOf(munin);
                foreach (var field in CharFields)
                    lines.Add(p + "c." + field.Name.ToLowerInvariant() + "=" + num((float)field.GetValue(ch)));
            }
            lines.Add("blend=" + num(BlendSeconds));
            lines.Add("spread=" + num(Spread));
            lines.Add("nerves=" + num(NervesWeight));
            lines.Add("launch=" + num(FlightBody.LaunchSeconds));
            lines.Add("avoid=" + (AvoidOn ? "1" : "0"));
            lines.Add("look=" + num(LookAhead));
            lines.Add("push=" + num(PushStrength));
            lines.Add("clear=" + num(GroundClear));
            lines.Add("flyin.up=" + num(ShoulderPin.FlyInUp));
            lines.Add("flyin.back=" + num(ShoulderPin.FlyInBack));
            lines.Add("flyin.side=" + num(ShoulderPin.FlyInSide));
            lines.Add("flyin.speed=" + num(ShoulderPin.FlyInSpeed));
            lines.Add("tpl.on=" + (FlightTemplates.On ? "1" : "0"));
            lines.Add("tpl.min=" + num(FlightTemplates.SwitchMin));
            lines.Add("tpl.max=" + num(FlightTemplates.SwitchMax));
            lines.Add("tpl.keep=" + num(FlightTemplates.KeepChance));
            lines.Add("tpl.none=" + num(FlightTemplates.NoneWeight));
            lines.Add("tpl.blend=" + num(FlightTemplates.BlendSeconds));
            lines.Add("bend=" + (FlightBody.BendLimit ? "1" : "0"));
            lines.Add("coast=" + num(FlightBody.Coast));
            lines.Add("land.maxhold=" + num(Landings.MaxHold));
            lines.Add("land.together=" + num(Landings.TogetherChance));
            lines.Add("land.apartmin=" + num(Landings.ApartMin));
            lines.Add("land.apartmax=" + num(Landings.ApartMax));
            lines.Add("leave.apartmin=" + num(Landings.LeaveApartMin));
            lines.Add("leave.apartmax=" + num(Landings.LeaveApartMax));
            lines.Add("land.beathz=" + num(Landings.LandBeatHz));
            lines.Add("takeoff.lean=" + num(CrouchLean));
            lines.Add("drive.follow=" + num(DriveFollow));
            lines.Add("drive.accel=" + num(DriveAccel));
            lines.Add("drive.turnin=" + num(DriveTurnIn));
            lines.Add("flyin.wake=" + num(ShoulderPin.ArriveWake));
            lines.Add("flyin.pace=" + num(ShoulderPin.FlyInSeconds));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines.ToArray());
            if (Plugin.Instance != null)
                Plugin.Instance.Log("Raven flight tuning saved: " + string.Join(" ", lines.GetRange(1, lines.Count - 1).ToArray()));
        }

        /// <summary>
        /// A missing file changes nothing. Blank lines, lines starting with '#', lines without a
        /// key before '=' and values that are not numbers are skipped, as are unknown keys.
        /// Booleans are true above 0.5 and coast is clamped to 0.05..1. Both version counters
        /// increase once the whole file has been read. An exception stops reading at that line and
        /// is logged.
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
                    float v;
                    if (!float.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        continue;
                    var style = key.StartsWith("munin.") ? RavenFlight.Munin
                        : key.StartsWith("hugin.") ? RavenFlight.Hugin : null;
                    // Both prefixes are six characters long, so Substring(6) removes either one.
                    string name = style != null ? key.Substring(6) : key;
                    if (style != null && name.StartsWith("c."))
                    {
                        // Character keys go to the character of the bird named by the prefix,
                        // matched against the lower-cased field names.
                        var ch = RavenFlight.CharOf(ReferenceEquals(style, RavenFlight.Munin));
                        foreach (var field in CharFields)
                            if (field.Name.ToLowerInvariant() == name.Substring(2))
                                field.SetValue(ch, v);
                    }
                    else if (style != null)
                    {
                        switch (name)
                        {
                            case "cruise": style.Cruise = v; break;
                            case "top": style.Top = v; break;
                            case "accel": style.Accel = v; break;
                            case "turn": style.Turn = v; break;
                            case "bank": style.Bank = v; break;
                            case "glide": style.Glide = v; break;
                            case "beat": style.Beat = v; break;
                        }
                    }
                    else
                    {
                        switch (name)
                        {
                            case "blend": BlendSeconds = v; break;
                            case "spread": Spread = v; break;
                            case "nerves": NervesWeight = v; break;
                            case "launch": FlightBody.LaunchSeconds = v; break;
                            case "avoid": AvoidOn = v > 0.5f; break;
                            case "look": LookAhead = v; break;
                            case "push": PushStrength = v; break;
                            case "clear": GroundClear = v; break;
                            case "flyin.up": ShoulderPin.FlyInUp = v; break;
                            case "flyin.back": ShoulderPin.FlyInBack = v; break;
                            case "flyin.side": ShoulderPin.FlyInSide = v; break;
                            case "tpl.on": FlightTemplates.On = v > 0.5f; break;
                            case "tpl.min": FlightTemplates.SwitchMin = v; break;
                            case "tpl.max": FlightTemplates.SwitchMax = v; break;
                            case "tpl.keep": FlightTemplates.KeepChance = v; break;
                            case "tpl.none": FlightTemplates.NoneWeight = v; break;
                            case "tpl.blend": FlightTemplates.BlendSeconds = v; break;
                            case "bend": FlightBody.BendLimit = v > 0.5f; break;
                            case "coast": FlightBody.Coast = Mathf.Clamp(v, 0.05f, 1f); break;
                            case "land.maxhold": Landings.MaxHold = v; break;
                            case "land.together": Landings.TogetherChance = v; break;
                            case "land.apartmin": Landings.ApartMin = v; break;
                            case "land.apartmax": Landings.ApartMax = v; break;
                            case "leave.apartmin": Landings.LeaveApartMin = v; break;
                            case "leave.apartmax": Landings.LeaveApartMax = v; break;
                            case "land.beathz": Landings.LandBeatHz = v; break;
                            case "takeoff.lean": CrouchLean = v; break;
                            case "drive.follow": DriveFollow = v; break;
                            case "drive.accel": DriveAccel = v; break;
                            case "drive.turnin": DriveTurnIn = v; break;
                            case "flyin.speed": ShoulderPin.FlyInSpeed = v; break;
                            case "flyin.wake": ShoulderPin.ArriveWake = v; break;
                            case "flyin.pace": ShoulderPin.FlyInSeconds = v; break;
                        }
                    }
                }
                Version++;
                RavenFlight.CharVersion++;
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Raven flight tuning loaded from flight.txt");
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Raven flight tuning unreadable: " + e.Message);
            }
        }
    }
}
