/*
 * Flies one raven through a scripted aerobatic figure chosen by its kind number, then hands it to
 * a follow plan. Step runs three phases: steering toward a start point near the player, flying the
 * figure, and delegating to the FollowPlan once the figure ends, the way ahead is blocked or Drive
 * returns false. Start fixes a local frame, per-run size, tempo and roll variation, and an entry
 * blend. Pos then gives the target at each figure time from Raw's per-kind shape, and Look derives
 * heading, roll and bank from nearby samples of the same path.
 */
using UnityEngine;

namespace WeldaVex
{
    internal sealed class TrickPlan : FlightPlan
    {
        /// <summary>
        /// EntryTau sets how fast the entry offset fades, and EntryMax caps its size.
        /// </summary>
        internal static float EntryTau = 0.6f;
        internal static float EntryMax = 12f;
        internal static float LookAheadSeconds = 0.6f;
        internal static float RollLength = 27f;   // barrel roll
        internal static float LoopRadius = 3.5f;  // loop
        internal static float DiveUp = 7f;        // split-S
        internal static float DiveAhead = 9f;     // split-S: the low turn, ahead of the new line
        internal static float Warp = 0.6f;        // seconds of slow-motion across the entry blend

        /// <summary>
        /// Kind numbers, also used as indices into Orders.Plans by Name.
        /// </summary>
        private const int BarrelRoll = 4;
        private const int Loop = 5;
        private const int SplitS = 6;
        private const int Figure8 = 7;
        private const int Corkscrew = 8;
        private const int FallingLeaf = 9;
        private const int Immelmann = 10;
        private const int Hammerhead = 11;
        private const int Tour = 12;
        private const int Orbit = 13;

        /// <summary>
        /// The barrel roll turns between fractions RollFrom and RollTo of the figure. RollRing is
        /// the roll radius in metres and also the default approach timeout in seconds, and RollEase
        /// is both the Ramp easing fraction and a small height hump.
        /// </summary>
        private const float RollFrom = 0.1f;
        private const float RollTo = 0.9f;
        private const float RollRing = 1.8f;
        private const float RollEase = 0.3f;

        /// <summary>
        /// Hammerhead breakpoints as fractions of the figure: quarter circle to HammerQ, climb to
        /// HammerUp, pivot to HammerTurn, fall to HammerFall, then a quarter circle back.
        /// HammerRise is the climb in metres.
        /// </summary>
        private const float HammerRise = 2.9f;
        private const float HammerQ = 0.196f;
        private const float HammerUp = 0.438f;
        private const float HammerTurn = 0.563f;
        private const float HammerFall = 0.805f;

        /// <summary>
        /// Immelmann breakpoints: straight run to ImIn, half loop of radius ImRad to ImTop,
        /// half-roll done by ImRoll. These three are also reused as plain weights in other figures'
        /// formulas.
        /// </summary>
        private const float ImIn = 0.15f;
        private const float ImTop = 0.6f;
        private const float ImRoll = 0.85f;
        private const float ImRad = 4f;

        /// <summary>
        /// LookWindow is the half-width, in figure seconds, of Look's finite differences; G,
        /// BankAmount and MaxBank turn sideways acceleration into a clamped bank angle.
        /// </summary>
        private const float LookWindow = 0.03f;
        private const float G = 9.81f;
        private const float BankAmount = 1.3f;
        private const float MaxBank = 55f;

        private readonly int _kind;
        private readonly FollowPlan _after = new FollowPlan();
        private readonly Spline _path = new Spline();
        /// <summary>
        /// _phase is 0 while approaching the start point, 1 while flying the figure and 2 once the
        /// follow plan has taken over. _t counts real seconds in the figure, and _tf counts figure
        /// seconds, which run slower at first.
        /// </summary>
        private int _phase;
        private float _t0, _t;
        private float _tf;
        /// <summary>
        /// Origin, forward and side axes fixed at Start; _r is mirrored for the raven flying on the
        /// other side.
        /// </summary>
        private Vector3 _o, _f, _r;
        private Vector3 _drift;
        private Vector3 _low;
        private float _side;
        private float _a0;
        private float _rate0;
        private float _lookAt;
        private float _rollFrom = RollFrom;
        private float _rollTo = RollTo;
        private float _spin = 1f;
        private Vector3 _u = Vector3.up;
        // Player velocity minus the body's at entry: folded into the first stretch of the
        // figure and decaying over EntryTau, so the entry keeps the momentum it came in with.
        private Vector3 _gap;
        private float _len = 2f;
        private float _size = 1f;
        private Vector3 _carry;

        /// <summary>
        /// Gives the value passed to Drive for the fraction u of the figure flown. A hammerhead
        /// gives 1 only while pivoting and falling (u from 0.563 to 0.805) and 2 elsewhere, and
        /// kinds not listed always give 0.
        /// </summary>
        private int Wings(float u)
        {
            switch (_kind)
            {
                case SplitS: return u > 0.6875f ? 2 : 0;
                case Corkscrew: return u < 0.45f ? 2 : 1;
                case FallingLeaf: return u < 0.8f ? 1 : 2;
                case Hammerhead: return (u >= HammerTurn && u < HammerFall) ? 1 : 2;
                case Immelmann: return (u >= ImIn && u < ImTop) ? 2 : 0;
                case BarrelRoll: return (u > _rollFrom + 0.05f && u < _rollTo - 0.05f) ? 1 : 0;
                default: return 0;
            }
        }

        internal TrickPlan(int kind) { _kind = kind; }

        internal override string Name
        {
            get { return Orders.Plans[_kind]; }
        }

        internal bool InFigure
        {
            get { return _phase == 1; }
        }

        internal float Left
        {
            get { return _phase == 1 ? Mathf.Max(0f, _len - _tf) + RollEase : 0f; }
        }

        /// <summary>
        /// _t0 starts the clock for the StartTime timeout, and the follow plan is restarted as
        /// well.
        /// </summary>
        internal override void Begin()
        {
            _phase = 0;
            _t0 = Time.time;
            _after.Begin();
        }

        /// <summary>
        /// Maps u between this run's _rollFrom and _rollTo onto 0..1. It stays 0 before that window
        /// and 1 after it, so the roll happens only inside it.
        /// </summary>
        private float RollTurn(float u)
        {
            return Ramp((u - _rollFrom) / (_rollTo - _rollFrom), RollEase);
        }

        // 0..1 with eased ends over the first and last fraction a, linear in between.
        private static float Ramp(float x, float a)
        {
            // Each end piece has zero slope at its outer edge and slope 1/b where it meets the
            // line, so the joins are smooth. With a = 0.3 and b = 0.7, x = 0.5 gives (0.5 -
            // 0.15)/0.7 = 0.5, and the middle runs at a slope of about 1.43.
            x = Mathf.Clamp01(x);
            float b = 1f - a;
            if (x < a)
            {
                float c = x / a;
                return a * (c * c * c - 0.5f * c * c * c * c) / b;
            }
            if (x > 1f - a)
            {
                float d = (1f - x) / a;
                return 1f - a * (d * d * d - 0.5f * d * d * d * d) / b;
            }
            return (x - 0.5f * a) / b;
        }

        /// <summary>
        /// Figure length in figure seconds at tempo 1, before character tempo and per-run
        /// variation; unknown kinds get 2.
        /// </summary>
        internal static float Length(int kind)
        {
            switch (kind)
            {
                case BarrelRoll: return 4.5f;
                case Loop: return 2.8f;
                case SplitS: return 1.6f;
                case Figure8: return 3.4f;
                case Corkscrew: return 5f;
                case FallingLeaf: return 4.4f;
                case Immelmann: return 4.2f;
                case Hammerhead: return 4f;
                case Tour: return 7f;
                case Orbit: return 9f;
            }
            return 2f;
        }

        // Attached: circles the player itself, so it starts right where it is.
        private static bool Attached(int kind)
        {
            return kind == Orbit;
        }

        /// <summary>
        /// Longest time the approach waits before starting the figure anyway.
        /// </summary>
        internal static float StartTime(int kind)
        {
            if (Attached(kind)) return 0f;
            switch (kind)
            {
                case SplitS:
                case FallingLeaf:
                    return 3f; // these need the height first
                default: return RollRing;
            }
        }

        /// <summary>
        /// Approach timeout, plus length at the fastest character tempo, plus 0.4; a barrel roll at
        /// tempo 1 gives 1.8 + 4.5 + 0.4 = 6.7. The per-run variation from Start is not included.
        /// </summary>
        internal static float Seconds(int kind)
        {
            return StartTime(kind) + Length(kind) * TempoMax + 0.4f;
        }

        private static float TempoMax
        {
            get
            {
                return Mathf.Max(1f, Mathf.Max(RavenFlight.HuginChar.TrickTempo, RavenFlight.MuninChar.TrickTempo));
            }
        }

        /// <summary>
        /// Kinds whose shape is scaled by TrickSize. Split-S aims at a ground-based low point, Tour
        /// at ground-fitted spline points and Orbit at a fixed ring round the player, so these are
        /// left unscaled.
        /// </summary>
        private bool Sized
        {
            get { return _kind != SplitS && _kind != Tour && !Attached(_kind); }
        }

        /// <summary>
        /// Split-S keeps its fixed length because Raw uses absolute seconds for it: a 1.1 s tuck
        /// plus a 0.5 s run, equal to its Length of 1.6.
        /// </summary>
        private bool Timed
        {
            get { return _kind != SplitS; }
        }

        /// <summary>
        /// The side argument mirrors the sideways offset so the two ravens start on opposite sides.
        /// Split-S and the falling leaf start 7 and 8 m up to leave room to drop.
        /// </summary>
        private Vector3 StartAt(Player p, Quaternion facing, float side)
        {
            Vector3 at = p.transform.position;
            switch (_kind)
            {
                case SplitS:
                    return at + Vector3.up * DiveUp + facing * new Vector3(side * 1.5f, 0f, 2f);
                case FallingLeaf:
                    return at + Vector3.up * 8f + facing * new Vector3(side * 1.5f, 0f, 3f);
                case Corkscrew:
                    return at + Vector3.up * 2.5f + facing * new Vector3(side * 1.5f, 0f, 2f);
                case Figure8:
                    return at + Vector3.up * 3.5f + facing * new Vector3(side * 0.5f, 0f, 1f);
                case Tour:
                    return at + Vector3.up * 3f + facing * new Vector3(side * 1f, 0f, 1f);
                default:
                    return at + Vector3.up * 3f + facing * new Vector3(side * 1.2f, 0f, 2f);
            }
        }

        internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing)
        {
            return StartAt(pin.Player, facing, pin.Munin ? -1f : 1f);
        }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing,
            Vector3 carry, float dt)
        {
            Player player = pin.Player;
            float side = pin.Munin ? -1f : 1f;
            // While approaching, the speed limit is 8 when the start is more than 3 m above,
            // otherwise 6, or carry plus 4 if larger; rising 5 m with a carry of 6 gives 10.
            if (_phase == 0)
            {
                bool ready = Attached(_kind);
                if (!ready)
                {
                    Vector3 at = StartAt(player, facing, side);
                    float rise = at.y - pin.transform.position.y;
                    float d = m.Steer(at, Mathf.Max(rise > 3f ? 8f : 6f, carry.magnitude + 4f),
                        false, 1f, dt, carry);
                    m.Finish(dt);
                    // Ready within 1.2 m, or within a fifth of the current speed if that is larger
                    // (2 m at 10), or once StartTime has passed since Begin.
                    ready = d < Mathf.Max(1.2f, m.Body != null ? m.Body.Speed * 0.2f : 0f) ||
                        Time.time - _t0 > StartTime(_kind);
                }
                if (ready) Start(m, pin, facing, side, carry);
                // An attached figure flies this very tick too.
                if (!Attached(_kind)) return;
            }
            // Done or cut short: the follow plan flies on from wherever the raven is.
            if (_phase == 2)
            {
                m.SetPlan(_after.Name);
                _after.Step(m, pin, facing, carry, dt);
                return;
            }
            // _t drives the Warp ease; with _rate0 = 0.4, figure time first advances at 0.4 of
            // real time and reaches full rate by 0.6 s.
            _t += dt;
            _carry = carry;
            // Figure time starts at the pace the raven already has and eases up to full
            // speed over Warp.
            _tf += dt * (_rate0 >= 1f ? 1f
                : Mathf.Lerp(_rate0, 1f, S(_t / Warp)));
            // Orbit gets no drift because its ring already tracks the player's position.
            if (!Attached(_kind)) _drift += carry * dt;

            float len = _len;
            // fl stops at len, so the last tick holds the figure's end point.
            float fl = Mathf.Min(_tf, len);

            // Checks the stretch ahead a few times a second; if something is in the way the
            // figure is cut short and the follow plan takes over.
            if (_tf < len - 0.1f && Time.time >= _lookAt)
            {
                // Samples 0.2, 0.4 and 0.6 figure seconds ahead, clamped to the end, and tests the
                // three legs from the current position. Checks stop in the last 0.1 s of the
                // figure.
                _lookAt = Time.time + 0.1f;
                Vector3 now = pin.transform.position;
                Vector3 a = Pos(Mathf.Min(len, fl + LookAheadSeconds / 3f), pin);
                Vector3 b = Pos(Mathf.Min(len, fl + LookAheadSeconds * 2f / 3f), pin);
                Vector3 c = Pos(Mathf.Min(len, fl + LookAheadSeconds), pin);
                if (!m.WayClear(now, a) || !m.WayClear(a, b) || !m.WayClear(b, c))
                {
                    if (AnimDirector.LogOn) AnimDirector.Note(pin.gameObject, "figure " + Name + " cut short: something ahead");
                    _phase = 2;
                    m.SetPlan(_after.Name);
                    _after.Step(m, pin, facing, carry, dt);
                    return;
                }
            }

            Vector3 target = Pos(fl, pin);
            Quaternion look = Look(fl, pin, target);
            int wings = Wings(fl / len);
            // A false result from Drive ends the figure, and the follow plan takes over on the
            // next Step.
            if (!m.Drive(target, look, dt, wings))
            {
                _phase = 2;
                return;
            }
            if (_tf >= len) _phase = 2;
        }

        private void Start(RavenMotor m, ShoulderPin pin, Quaternion facing, float side,
            Vector3 carry)
        {
            _phase = 1;
            _t = 0f;
            _tf = 0f;
            _drift = Vector3.zero;
            _side = side;
            _carry = carry;
            _gap = Vector3.zero;
            // Zero forces an obstacle check on the first figure tick.
            _lookAt = 0f;
            FlightCharacter ch = m.Char();
            _len = Length(_kind) * (Timed ? ch.TrickTempo : 1f);
            _size = Sized ? ch.TrickSize : 1f;

            // Each run varies size and tempo a little, so no two figures come out the same.
            float vary = ch.TrickVary;
            // have scales size and length together, and move adds up to half as much again to the
            // length, only for sized kinds. With vary 0.1, have 0.05 and move 0.02, size grows by
            // 5% and length by 7%.
            float have = Random.Range(-vary, vary);
            float move = Random.Range(-vary, vary) * 0.5f;
            if (Sized) _size *= 1f + have;
            if (Timed) _len *= 1f + have + (Sized ? move : 0f);

            // The roll window shifts per run: its start by -0.5 to +0.6 times vary and its end by
            // -0.6 to +0.5 times vary. The roll reverses with chance 3·vary, capped at 1, which is
            // 60% at a vary of 0.2.
            _rollFrom = RollFrom + Random.Range(-0.5f, ImTop) * vary;
            _rollTo = RollTo + Random.Range(-0.6f, 0.5f) * vary;
            _spin = Random.value < Mathf.Clamp01(vary * 3f) ? -1f : 1f;

            Transform tr = pin.transform;
            _o = tr.position;
            Vector3 vel = m.Body != null ? m.Body.Vel : Vector3.zero;
            _f = facing * Vector3.forward;
            _r = facing * Vector3.right * side;
            // A loop's plane tilts round the forward axis by up to 100·vary degrees either way.
            _u = _kind == Loop
                ? Quaternion.AngleAxis(Random.Range(-100f, 100f) * vary, _f) * Vector3.up
                : Vector3.up;
            Vector3 off = tr.position - pin.Player.transform.position;
            // Atan2(x, z) gives the bearing that Orbit's (sin, cos) offset reproduces, so the
            // orbit starts at the raven's current bearing round the player.
            _a0 = Mathf.Atan2(off.x, off.z);
            if (_kind == SplitS)
            {
                // The split-S bottom lies 9 m ahead, 1.2 m above the higher of the ground there
                // and 7 m further on.
                _low = _o + _f * DiveAhead;
                float floor = Mathf.Max(Ground(_low), Ground(_low + _f * 7f));
                _low.y = floor + 1.2f;
            }
            if (_kind == Tour)
            {
                // Runs 27 m out low, swings toward the raven's side near 31 m, and comes back 2.5
                // to 5 m over, with each point a set height above Ground.
                _path.Clear();
                _path.Add(_o);
                _path.Add(Over(_o + _f * 5f, 1.4f));
                _path.Add(Over(_o + _f * 12f, 1f));
                _path.Add(Over(_o + _f * 20f, 1f));
                _path.Add(Over(_o + _f * 27f, 1f));
                _path.Add(Over(_o + _f * 31f + _r * 2.5f, 2.5f));
                _path.Add(Over(_o + _f * 28f + _r * 5f, 3.2f));
                _path.Add(Over(_o + _f * 19f + _r * 4f, 2.8f));
                _path.Add(Over(_o + _f * 9f + _r * 2.5f, 2.5f));
                _path.Add(Over(_o + _f * 2f + _r * 1.2f, 3f));
            }

            // d0 is the figure's opening velocity per figure second, taken by a 0.05 s forward
            // difference. _rate0 is the raven's speed over that pace, clamped to 0.35..1, so 4
            // against 10 gives 0.4. Attached figures, and paths slower than 0.5, start at full
            // rate.
            Vector3 p0 = Pos(0f, pin);
            Vector3 d0 = (Pos(0.05f, pin) - p0) / 0.05f;
            float ds0 = d0.magnitude;
            _rate0 = Attached(_kind) || ds0 < 0.5f
                ? 1f : Mathf.Clamp(vel.magnitude / ds0, 0.35f, 1f);
            // The slope of t·exp(-t/EntryTau) is 1 at t = 0, so adding _gap makes the path's
            // opening velocity (vel - carry)/_rate0. At rate _rate0 that matches vel - carry. The
            // term peaks at t = EntryTau at 0.6/e ≈ 0.22 of _gap, at most about 2.6 m.
            _gap = Vector3.ClampMagnitude((vel - carry) / _rate0 - d0, EntryMax);
        }

        private static Vector3 Over(Vector3 at, float h)
        {
            at.y = Ground(at) + h;
            return at;
        }

        private Vector3 Pos(float t, ShoulderPin pin)
        {
            Vector3 p = Raw(t, pin);
            if (_size != 1f)
            {
                // Scaled around the figure's start point.
                Vector3 c = _o + _drift;
                p = c + (p - c) * _size;
            }
            return p + _gap * (t * Mathf.Exp(-t / EntryTau));
        }

        private Vector3 Raw(float t, ShoulderPin pin)
        {
            float len = _len;
            float u = Mathf.Clamp01(t / len);
            Vector3 f = _f;
            Vector3 r = _r;
            Vector3 up = Vector3.up;
            Vector3 o = _o + _drift;
            switch (_kind)
            {
                // Moves 27 m ahead while the offset circles a ring of radius RollRing. Turn 0
                // gives no offset and turn π puts it 3.6 m up; the sideways sign follows _spin.
                case BarrelRoll:
                {
                    float turn = 2f * Mathf.PI * RollTurn(u);
                    return o
                        + f * (RollLength * u)
                        + up * (Mathf.Sin(u * Mathf.PI) * RollEase)
                        + (r * (-_spin * Mathf.Sin(turn)) + up * (1f - Mathf.Cos(turn))) * RollRing;
                }
                case Loop:
                {
                    // th 0 sits at o and th π at the top, 7 m along the tilted _u; the 2.5·u term
                    // puts the exit 2.5 m ahead of the entry.
                    float th = 2f * Mathf.PI * (ImRoll * u + ImIn * S(u));
                    Vector3 v = _u;
                    return o + v * LoopRadius
                        + (f * Mathf.Sin(th) - v * Mathf.Cos(th)) * LoopRadius
                        + f * (2.5f * u);
                }
                case SplitS:
                {
                    // A cubic from the start down to the low turn, then straight on along it.
                    const float tuck = 1.1f;
                    const float run = 0.5f;
                    const float speed = 13.363636f;
                    if (t <= tuck)
                    {
                        // ds runs from 0 to 1 and is the Bézier parameter through four points: the
                        // start, a knee 2 m ahead, an aim point 3.5 m short of the bottom, and the
                        // bottom. After the tuck the raven runs on at 13.36 per second for up to
                        // 0.5 s.
                        float c = t / tuck, ds = 0.4f * c * c + ImTop * c, ss = 1f - ds;
                        Vector3 hold = o, knee = o + f * 2f, back = _low + _drift, aim = back - f * 3.5f;
                        return ss * ss * ss * hold + 3f * ss * ss * ds * knee
                            + 3f * ss * ds * ds * aim + ds * ds * ds * back;
                    }
                    return _low + _drift + f * (speed * Mathf.Min(run, t - tuck));
                }
                case Figure8:
                {
                    // Two 4 m side lobes per sweep, with forward and vertical terms at double
                    // frequency crossing in the middle.
                    float th = 2f * Mathf.PI * u;
                    const float sc = 4f;
                    return o + r * (sc * Mathf.Sin(th))
                        + f * (sc * 0.5f * Mathf.Sin(2f * th))
                        + up * (0.4f * Mathf.Sin(2f * th));
                }
                case Corkscrew:
                {
                    // Two tight turns climbing 12m, then a widening spiral back down.
                    float rc, rl, dp;
                    if (u < 0.45f)
                    {
                        // On the climb, rc reaches 4π, two turns, at a = 1; the descent goes on
                        // from 4π to 6.2π. The centre sits 1.6 m to the side, so rc = 0 at radius
                        // 1.6 is exactly o.
                        float a = u / 0.45f;
                        rc = 4f * Mathf.PI * (a + 0.28f * (a - a * a));
                        rl = 1.6f;
                        dp = 12f * S(a);
                    }
                    else
                    {
                        float a = (u - 0.45f) / 0.55f;
                        rc = 2f * Mathf.PI * (2f + 1.1f * (a + ImTop * (a - a * a)));
                        rl = Mathf.Lerp(1.6f, 4f, S(a * 4f));
                        dp = 12f * (1f - S(a));
                    }
                    Vector3 ro = o + r * 1.6f;
                    return ro - r * (Mathf.Cos(rc) * rl) + f * (Mathf.Sin(rc) * rl) + up * dp;
                }
                case FallingLeaf:
                {
                    // Swaying side to side while sinking, then gliding out forward.
                    float a = Mathf.Min(u, 0.8f) / 0.8f;
                    // drop reaches 1 at a = 1, so the sink is 5.5 m, and sin 4πa gives two full
                    // swings of up to 1.6 m. The glide-out adds 3 m forward by the end and a dip
                    // of at most 0.125 m at b = 0.5.
                    float sway = S(a * 3f) * (1f - S(a));
                    float drop = a * a * (2.64f - 1.64f * a);
                    Vector3 p = o + r * (1.6f * Mathf.Sin(4f * Mathf.PI * a) * sway) + f * (1.2f * a) - up * (5.5f * drop);
                    if (u > 0.8f)
                    {
                        float b = (u - 0.8f) / (1f - 0.8f);
                        p += f * (0.3f * b + 2.7f * b * b) - up * (0.5f * b * (1f - b));
                    }
                    return p;
                }
                case Immelmann:
                {
                    // Straight in, a half loop up, then back out the other way on top.
                    const float run = 27.925268f;
                    // The half loop of radius 4 climbs 8 m from the end of the straight run, and
                    // the exit runs back along -f at the same rate per unit u.
                    if (u < ImIn) return o + f * (run * u);
                    Vector3 top = o + f * (run * ImIn) + up * ImRad;
                    if (u < ImTop)
                    {
                        float th = Mathf.PI * (u - ImIn) / (ImTop - ImIn);
                        return top + (f * Mathf.Sin(th) - up * Mathf.Cos(th)) * ImRad;
                    }
                    return top + up * ImRad - f * (run * (u - ImTop));
                }
                case Hammerhead:
                {
                    // Quarter circle of radius 3 from o to c + 3f, then a 2.9 m climb over 0.242
                    // of u and a hold. After that it falls back, and a final quarter circle over
                    // 0.195 of u ends at c - 3 up, which is o again.
                    Vector3 c = o + up * 3f;
                    if (u < HammerQ)
                    {
                        float th = 0.5f * Mathf.PI * (u / HammerQ);
                        return c + (f * Mathf.Sin(th) - up * Mathf.Cos(th)) * 3f;
                    }
                    if (u < HammerUp)
                    {
                        float a = (u - HammerQ) / 0.242f;
                        return c + f * 3f + up * (HammerRise * (1f - (1f - a) * (1f - a)));
                    }
                    if (u < HammerTurn)
                        return c + f * 3f + up * HammerRise;
                    if (u < HammerFall)
                    {
                        float a = (u - HammerTurn) / (HammerFall - HammerTurn);
                        return c + f * 3f + up * (HammerRise * (1f - a * a));
                    }
                    float th2 = 0.5f * Mathf.PI * ((u - HammerFall) / 0.195f);
                    return c + (f * Mathf.Cos(th2) - up * Mathf.Sin(th2)) * 3f;
                }
                case Tour:
                    return _path.At(u) + _drift;
                case Orbit:
                {
                    Vector3 centre = pin.Player.transform.position;
                    // Sweeps 1.3 turns toward the raven's side on a 3.5 m ring round the player's
                    // current position, bobbing 1.3 m three times per turn around 3 m up.
                    float ang = _a0 + _side * 2f * Mathf.PI * 1.3f * u;
                    return centre + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * 3.5f
                        + up * (3f + 1.3f * Mathf.Sin(3f * (ang - _a0)));
                }
            }
            return o;
        }

        private Quaternion Look(float t, ShoulderPin pin, Vector3 pos)
        {
            float len = _len;
            float u = Mathf.Clamp01(t / len);
            // Heading comes from a central difference over ±LookWindow clamped to the figure,
            // falling back to _f when the difference is zero.
            Vector3 ahead = Pos(Mathf.Max(0f, t - LookWindow), pin);
            Vector3 further = Pos(Mathf.Min(len, t + LookWindow), pin);
            Vector3 down = further - ahead;
            if (down.sqrMagnitude < 0.000001f) down = _f;

            // The carried player motion is added to the heading, capped at half the figure's pace.
            if (!Attached(_kind) && _carry.sqrMagnitude > 0.01f)
            {
                // For example, a pace of 10 keeps at most 5 of the carry.
                float dt = Mathf.Min(len, t + LookWindow) - Mathf.Max(0f, t - LookWindow);
                Vector3 pace = dt > 0.0001f ? down / dt : Vector3.zero;
                down = pace + Vector3.ClampMagnitude(_carry, pace.magnitude * 0.5f);
                if (down.sqrMagnitude < 0.000001f) down = _f;
            }

            Vector3 up = Vector3.up;
            bool banked = true;
            Quaternion banks = Quaternion.identity;
            float bleed = 0f;
            switch (_kind)
            {
                // Unbanked figures set their own up: the roll's up turns with the ring, and loops
                // point up toward their centre.
                case BarrelRoll:
                {
                    float turn = 2f * Mathf.PI * RollTurn(u);
                    up = _r * (_spin * Mathf.Sin(turn)) + Vector3.up * Mathf.Cos(turn);
                    banked = false;
                    break;
                }
                case Loop:
                {
                    float th = 2f * Mathf.PI * (ImRoll * u + ImIn * S(u));
                    up = -(_f * Mathf.Sin(th) - _u * Mathf.Cos(th));
                    banked = false;
                    break;
                }
                case Immelmann:
                {
                    if (u < ImIn) break;
                    if (u < ImTop)
                    {
                        float th = Mathf.PI * (u - ImIn) / (ImTop - ImIn);
                        up = -(_f * Mathf.Sin(th) - Vector3.up * Mathf.Cos(th));
                        banked = false;
                        break;
                    }
                    // Half-roll back upright on top.
                    float roll = S((u - ImTop) / 0.25f);
                    // On top the raven faces back along -f inverted, then rolls 180° about its own
                    // forward axis over 0.25 of u, finishing at ImRoll.
                    return Quaternion.LookRotation(-_f, Vector3.down) *
                        Quaternion.AngleAxis(_side * 180f * roll, Vector3.forward);
                }
                case Hammerhead:
                {
                    Vector3 centre = _o + _drift + Vector3.up * (3f * _size);
                    // On the arcs up points toward the arc centre; the climb is nose up, the pivot
                    // spins 180° about -f, and the fall is nose down.
                    if (u < HammerQ || u >= HammerFall)
                    {
                        up = (centre - pos).normalized;
                        banked = false;
                        break;
                    }
                    if (u < HammerUp)
                        return Quaternion.LookRotation(Vector3.up, -_f);
                    if (u < HammerTurn)
                        return Quaternion.AngleAxis(_side * 180f * S((u - HammerUp) / (HammerTurn - HammerUp)), -_f) *
                            Quaternion.LookRotation(Vector3.up, -_f);
                    return Quaternion.LookRotation(Vector3.down, -_f);
                }
                case FallingLeaf:
                {
                    // Before u = 0.9 a leaf pose yaws up to 22° and rolls up to 28° with the sway,
                    // pitched 10°. bleed is how much of it replaces the glide: outright at 1, by
                    // slerp below.
                    if (u < 0.9f)
                    {
                        float a = Mathf.Min(u / 0.8f, 1f);
                        float sway = Mathf.Cos(4f * Mathf.PI * a) * S(a * 3f) * (1f - S(a));
                        Quaternion heading = Quaternion.LookRotation(
                            Quaternion.AngleAxis(sway * 22f * _side, Vector3.up) * _f, Vector3.up);
                        banks = heading * Quaternion.Euler(-10f, 0f, -sway * 28f * _side);
                        bleed = 1f - S((u - 0.6f) / 0.3f);
                    }
                    break;
                }
            }

            // Within about 11° of parallel, -_f replaces up so LookRotation has a usable
            // reference.
            if (Mathf.Abs(Vector3.Dot(down.normalized, up.normalized)) > 0.98f) up = -_f;
            Quaternion glide = Quaternion.LookRotation(down, up);
            if (banked)
            {
                // A second difference gives the path's acceleration; h keeps the samples inside
                // 0..len, and the ones already taken are reused when t needs no clamping. A
                // sideways 9.81 gives 45°, times 1.3 is 58.5°, clamped to 55°.
                float h = Mathf.Clamp(t, LookWindow, Mathf.Max(LookWindow, len - LookWindow));
                Vector3 w = h == t
                    ? (ahead + further - 2f * pos) / (LookWindow * LookWindow)
                    : (Pos(h - LookWindow, pin) + Pos(h + LookWindow, pin) - 2f * Pos(h, pin)) / (LookWindow * LookWindow);
                float cross = Vector3.Dot(w, glide * Vector3.right);
                float roll = Mathf.Clamp(Mathf.Atan2(cross, G) * Mathf.Rad2Deg * BankAmount, -MaxBank, MaxBank);
                glide *= Quaternion.Euler(0f, 0f, -roll);
            }

            if (bleed > 0f)
            {
                glide = bleed >= 1f ? banks : Quaternion.Slerp(glide, banks, bleed);
            }
            return glide;
        }
    }
}
