/*
 * Keeps a raven pet seated on its owner's shoulder bone each LateUpdate and runs every departure
 * from that seat and every return to it. Place builds the seat pose from the owner's horizontal
 * facing, a smoothed body yaw, a mirrored offset and an eased lift. It then hands the frame on in
 * priority order: AirStep for flights, the landing blend, the settle ease, and the delayed fly-in
 * arc. Flight state sits in _airMode (0 seated, 1 arrival flight, 2 dance, 3 outing, 4 order) plus
 * time stamps where -1 means unset. AnimDirector.Take claims each phase and AnimDirector.Release
 * gives control back when a landing, settle or arc ends; ComeBack closes a flight by landing
 * nearby or by despawning and re-running Arrive.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // The owner's shoulders. Seat, lift, sway, flight and landing are here.
    internal class ShoulderPin : MonoBehaviour, IRavenUser
    {
        /// <summary>
        /// Set by Arrive and ArriveFrom and cleared lazily by the Arriving getter or by Yield, so
        /// it spans the whole chain of wait, arc, motor flight and landing.
        /// </summary>
        private bool _arrival;
        internal Player Player;
        internal Transform Bone;
        /// <summary>
        /// When true the side is mirrored: the seat offset's x, the roll, the fly-in side vector
        /// and the hover side are negated, and the random delays use different ranges.
        /// </summary>
        internal bool Munin;
        internal ShoulderLife Life;
        /// <summary>
        /// Arc position from the previous frame, used to derive the velocity that is handed to the
        /// motor when the arc gives way to flight.
        /// </summary>
        private Vector3 _arcPrev;
        private Vector3 _from;
        /// <summary>
        /// Landing blend state: the world pose captured at hand-over is turned on the first landing
        /// frame (_landFresh) into seat-relative _landOff and _landTurn, so the blend follows a
        /// moving seat.
        /// </summary>
        private bool _landOn;
        private bool _landFresh;
        private Vector3 _landFrom;
        private Vector3 _landOff;
        private Quaternion _landRot;
        private Quaternion _landTurn;
        /// <summary>
        /// Settle ease state, turned seat-relative on its first frame like the landing fields;
        /// _settleLen can grow on that frame with the turn still to make.
        /// </summary>
        private Vector3 _settleFrom;
        private Vector3 _settleOff;
        private Quaternion _settleRot;
        private float _settleLen;
        private bool _settleFresh;
        /// <summary>
        /// Next time Shoulder.Hovering is polled; polling runs every 0.25 s and _hoverWant holds
        /// the result in between.
        /// </summary>
        private float _hoverCheck;
        private bool _hoverWant;
        /// <summary>
        /// Eased vertical lift above the bone; _liftSet is false only before the first placement,
        /// so that frame snaps to the target instead of easing from zero.
        /// </summary>
        private float _lift;
        private bool _liftSet;
        /// <summary>
        /// Smoothed body yaw in degrees; _bodyYawFrame records the frame it was last written, so
        /// Place can tell continuous placement from a gap.
        /// </summary>
        private float _bodyYaw;
        private bool _bodyYawSet;
        private int _bodyYawFrame;
        private RavenMotor _motor;
        /// <summary>
        /// 0 seated, 1 arrival flight from ArriveFlight, 2 dance, 3 outing, 4 order; every value
        /// other than 0 makes AirStep own the pose.
        /// </summary>
        private int _airMode;
        /// <summary>
        /// _ordNow is the order last polled and _ordMode is the one whose plan is flying; they
        /// differ while a trick figure is allowed to finish.
        /// </summary>
        private int _ordNow;
        private int _ordMode;
        private float _airSince;
        /// <summary>
        /// Flown pose kept between frames, because Place overwrites the transform with the seat
        /// pose before AirStep runs.
        /// </summary>
        private Vector3 _airPos;
        /// <summary>
        /// Outing id as polled (_outNow) and as flown (_outMode); _outCheck is the next poll time
        /// for both outings and orders.
        /// </summary>
        private int _outNow;
        private int _outMode;
        private float _outCheck;
        /// <summary>
        /// Random phase in 0..10, drawn at each outing or order start and passed to the motor's
        /// Home; Ring exposes it to the plans.
        /// </summary>
        private float _ring;

        // Arrival: where it flies in from, how long over, since when; and are we
        // waiting for its own take-off before leaving
        private float _arriveStart = -1f;
        /// <summary>
        /// Start of a running settle ease, or -1 when no settle is running.
        /// </summary>
        private float _settleStart = -1f;
        /// <summary>
        /// Defaults that Arrive overwrites with randomised values before any arc uses them.
        /// </summary>
        private float _arriveLen = 1.6f;
        private float _arriveArc = 0.6f;
        /// <summary>
        /// Shared tuning; FlyInSeconds at or below zero switches the fly-in off both in Arrive and
        /// in ComeBack.
        /// </summary>
        internal static float FlyInSeconds = 1.6f;
        internal static float FlyInUp = 5f;
        internal static float FlyInBack = 4f;
        internal static float FlyInSide = 3f;
        /// <summary>
        /// Minimum arc age before the motor may take over; ArriveWakeMax is the age at which it
        /// takes over even when the body is still in its hidden clip.
        /// </summary>
        internal static float ArriveWake = 0.3f;
        internal static float ArriveWakeMax = 1f;
        /// <summary>
        /// Cruise pace fed to the motor's Home while _airMode is 1.
        /// </summary>
        internal static float FlyInSpeed = 7f;
        /// <summary>
        /// True from Arrive until the delayed start time passes, while the body waits hidden at
        /// _from.
        /// </summary>
        private bool _arriveWaiting;
        /// <summary>
        /// Distance to the owner when the arrival flight began; it widens the far limit and the
        /// home timeout for mode 1.
        /// </summary>
        private float _arriveFar;
        /// <summary>
        /// Shared scratch list for the per-frame renderer sweep during the wait, cleared after each
        /// use so no references stay behind.
        /// </summary>
        private static readonly List<Renderer> Pieces =
            new List<Renderer>();
        /// <summary>
        /// Only the renderers this pin disabled itself, so revealing never turns on one that was
        /// already off.
        /// </summary>
        private List<Renderer> _hidden;
        private Animator _arriveAnim;
        /// <summary>
        /// Drops the flag once no stage of the arrival is left: not waiting, no arc clock, no
        /// landing blend and not in arrival flight.
        /// </summary>
        internal bool Arriving
        {
            get
            {
                if (_arrival && !_arriveWaiting && _arriveStart < 0f && !_landOn
                    && _airMode != 1)
                {
                    _arrival = false;
                }
                return _arrival;
            }
        }

        // The action belongs to somebody else now: take the lag state along, break off again
        public void Yield()
        {
            if (_airMode != 0 && Life != null)
            {
                Life.Hovering = false;
            }
            if (_arriveStart >= 0f && !_arriveWaiting && Life != null)
            {
                Animator s = _arriveAnim != null
                    ? _arriveAnim : GetComponentInChildren<Animator>();
                if (s != null && s.enabled && s.isInitialized)
                {
                    Life.PendingState =
                        s.GetCurrentAnimatorStateInfo(0).fullPathHash;
                }
            }
            _airMode = 0;
            _landOn = false;
            _arriveStart = -1f;
            _arrival = false;
            // A hand-off during the hidden wait must reveal the renderers here, since the wait
            // branch in Place that would do it never runs again.
            if (_arriveWaiting)
            {
                _arriveWaiting = false;
                ArriveHide(false);
            }
        }
        /// <summary>
        /// Return distance beyond which ComeBack despawns and flies in again; LandTurnRate speeds
        /// the landing turn, which at 1.4 ends at landing progress 1/1.4, about 0.71.
        /// </summary>
        internal static float LandFar = 4f;
        internal static float LandTurnRate = 1.4f;

        internal void LandFrom(Vector3 from, Quaternion rot)
        {
            // Passes -1 as the clip position to the full overload.
            LandFrom(from, rot, -1f);
        }

        // Back from a flight: close by it lands, far off it vanishes in a puff and flies in again
        internal void ComeBack(Vector3 from, Quaternion rot)
        {
            if (Bone == null || FlyInSeconds <= 0f
                || Vector3.Distance(from, Bone.position) <= LandFar)
            {
                LandFrom(from, rot);
                return;
            }
            Raven tpl = Shoulder.Template(Munin);
            if (tpl != null && tpl.m_despawnEffect != null)
            {
                tpl.m_despawnEffect.Create(from, Quaternion.identity, null, 0.6f);
            }
            Shoulder.PuffNote(Player, Munin,
                "came back " + Mathf.RoundToInt(Vector3.Distance(from, Bone.position))
                + " m off the shoulder: gone in a puff, flies in again");
            // The motor is grounded before Arrive picks a new start point and hides the body.
            if (Life != null && Life.Motor != null)
            {
                Life.Motor.Grounded();
            }
            Arrive();
        }

        /// <summary>
        /// Claims the Land act, grounds the motor and refits the shoulder; Life.BeginLand decides
        /// between the clip-driven landing blend and a settle ease.
        /// </summary>
        internal void LandFrom(Vector3 from, Quaternion rot, float clipAt)
        {
            AnimDirector.Take(gameObject, RavenAct.Land, this, "landing");
            if (Life != null)
            {
                Motor.Grounded();
            }
            ShoulderFit.Again(Player);
            if (Life == null || !Life.BeginLand(clipAt))
            {
                // no landing clip: ease onto the seat instead
                SettleFrom(from, rot, 0.3f);
                if (Life != null)
                {
                    Life.SettleLater();
                }
                return;
            }
            _landFrom = from;
            _landRot = rot;
            _landFresh = true;
            _landOn = true;
            // Clearing these stops a pending settle or arc from resuming in Place once the landing
            // finishes.
            _settleStart = -1f;
            _arriveStart = -1f;
        }
        internal bool InAir
        {
            // Also true while the fly-in waits hidden, because _arriveStart is already set then.
            get { return _airMode != 0 || _arriveStart >= 0f; }
        }
        internal bool OutAway
        {
            get { return _airMode == 3 || _airMode == 4; }
        }
        internal bool Landing
        {
            get { return _landOn; }
        }
        /// <summary>
        /// A scout plan used by orders only, apart from the _scout instance that outings fly.
        /// </summary>
        private readonly ScoutRunPlan _orderScout = new ScoutRunPlan();
        private readonly TrickPlan[] _tricks = MakeTricks();
        /// <summary>
        /// Fifteen slots indexed by order id; only ids that Orders.IsTrick accepts get a plan, so
        /// every other slot stays null and callers check for null.
        /// </summary>
        private static TrickPlan[] MakeTricks()
        {
            TrickPlan[] t = new TrickPlan[15];
            for (int i = 0; i < 15; i++)
            {
                if (Orders.IsTrick(i))
                {
                    t[i] = new TrickPlan(i);
                }
            }
            return t;
        }
        private Quaternion _airTurn = Quaternion.identity;
        private float _outEnd = -1f;

        /// <summary>
        /// True when the order has been withdrawn but its trick figure is still being flown, so the
        /// order flight continues until the figure completes.
        /// </summary>
        private bool Finishing
        {
            get
            {
                return _airMode == 4 && _ordNow == 0 && Orders.IsTrick(_ordMode)
                    && _tricks[_ordMode] != null && _tricks[_ordMode].InFigure;
            }
        }
        /// <summary>
        /// Time or amount left in the active trick's figure, 0 when no trick order is flying.
        /// </summary>
        internal float FigureLeft
        {
            get
            {
                if (_airMode != 4 || !Orders.IsTrick(_ordMode) ||
                    _tricks[_ordMode] == null)
                {
                    return 0f;
                }
                return _tricks[_ordMode].Left;
            }
        }
        /// <summary>
        /// Ids 1, 2, 3 and 14 map to shared plans; follow and circle are the same instances OutPlan
        /// returns, so orders and outings share their state. Any other id reads the trick table,
        /// which is null for non-trick ids.
        /// </summary>
        private FlightPlan OrderPlan(int o)
        {
            if (o == 1)
            {
                return _follow;
            }
            if (o == 2)
            {
                return _circle;
            }
            if (o == 3)
            {
                return _orderScout;
            }
            if (o == 14)
            {
                return _chase;
            }
            return _tricks[o];
        }
        /// <summary>
        /// Makes the polled order the active one, clears the end-of-pass and home clocks, draws a
        /// new ring phase and launches with a velocity mixed from the plan's aim and the owner's
        /// velocity.
        /// </summary>
        private void BeginOrder(Vector3 carry, Quaternion facing)
        {
            _ordMode = _ordNow;
            _outEnd = -1f;
            _homeSince = -1f;
            _airSince = Time.time;
            _outMode = 2;
            _ring = UnityEngine.Random.Range(0f, 10f);
            FlightPlan p = OrderPlan(_ordMode);
            p.Begin();
            Motor.Launch(
                Motor.TakeoffVelocity(p.TakeoffAim(this, facing), carry, p.Name),
                p.Name, 1f);
        }
        internal float Ring { get { return _ring; } }
        internal int OutMode { get { return _outMode; } }
        /// <summary>
        /// Resolved lazily on first use and cached for the lifetime of the pin.
        /// </summary>
        internal RavenMotor Motor
        {
            get
            {
                if (_motor == null)
                {
                    _motor = RavenMotor.Of(gameObject, Munin, Player);
                }
                return _motor;
            }
        }
        /// <summary>
        /// 6 selects scouting and 1 following; any other id, including 0, falls back to circling.
        /// </summary>
        private FlightPlan OutPlan(int mode)
        {
            if (mode == 6)
            {
                return _scout;
            }
            if (mode == 1)
            {
                return _follow;
            }
            return _circle;
        }
        /// <summary>
        /// Five key offsets over landing progress, applied in the owner's facing frame.
        /// </summary>
        internal static readonly Vector3[] LandFixes = new Vector3[5];

        /// <summary>
        /// Piecewise linear over the keys: u 0.6 gives t 2.4, so keys 2 and 3 are mixed at 0.4; u 1
        /// gives t 4 and key 4 alone, and values outside 0..1 clamp first.
        /// </summary>
        internal static Vector3 LandFix(float u)
        {
            float t = Mathf.Clamp01(u) * 4f;
            int i = Mathf.Min((int)t, 4);
            int j = Mathf.Min(i + 1, 4);
            Vector3 f = Vector3.Lerp(LandFixes[i], LandFixes[j], t - i);
            return f;
        }
        private void OnEnable()
        {
            // Place pushes CalmSince forward on every frame of flight, arc or landing, so it marks
            // the last time the pet was not calm.
            CalmSince = Time.time;
        }

        /// <summary>
        /// Seat position written on every Place, taken before the pin nudge and before any flight,
        /// landing or settle offset.
        /// </summary>
        internal Vector3 SeatNow;
        internal float CalmSince;

        internal void SettleFrom(Vector3 from, Quaternion rot, float seconds)
        {
            _settleFrom = from;
            _settleRot = rot;
            _settleFresh = true;
            _settleStart = Time.time;
            // The 0.05 s floor keeps Place's division by _settleLen finite; the arc clock is
            // cleared so the settle alone moves the body.
            _settleLen = Mathf.Max(0.05f, seconds);
            _arriveStart = -1f;
        }

        // Fly-in: start above, behind and to his side (pulled in when something is in
        // the way), wait hidden for a short delay, then arc onto the shoulder
        internal void Arrive()
        {
            if (Player == null || FlyInSeconds <= 0f)
            {
                return;
            }
            _arrival = true;
            Vector3 f = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, f) * (Munin ? -1f : 1f);
            _from = Player.transform.position + Vector3.up * (FlyInUp + UnityEngine.Random.Range(-1f, 1.5f))
                - f * (FlyInBack + UnityEngine.Random.Range(-1f, 1.5f))
                + side * (FlyInSide + UnityEngine.Random.Range(-1f, 1.5f));
            Vector3 eye = Player.GetEyePoint();
            Vector3 dir = _from - eye;
            RaycastHit h;
            // A sphere cast from the eye pulls the start 0.4 m short of any hit, but never closer
            // than 0.8 m: a hit at 3 m puts the start 2.6 m out.
            if (dir.sqrMagnitude > 0.01f && Physics.SphereCast(
                eye, 0.2f, dir.normalized, out h, dir.magnitude, RavenMotor.Mask,
                QueryTriggerInteraction.Ignore))
            {
                _from = eye + dir.normalized * Mathf.Max(0.8f, h.distance - 0.4f);
            }
            // Arc length is 0.85..1.2 of FlyInSeconds and arc height 0.35..1 m; the start is
            // delayed 0.4..1.2 s for Munin and 0..0.4 s otherwise, so two pets do not arrive
            // together.
            _arriveLen = FlyInSeconds * UnityEngine.Random.Range(0.85f, 1.2f);
            _arriveArc = UnityEngine.Random.Range(0.35f, 1f);
            _arriveStart = Time.time + (Munin ? UnityEngine.Random.Range(0.4f, 1.2f)
                : UnityEngine.Random.Range(0f, 0.4f));
            _arriveWaiting = true;
            ArriveHide(true);
            AnimDirector.Take(gameObject, RavenAct.Land, this, "fly-in");
        }

        // An arrival from where it stood, either still or in mid-air. vel is the carried
        // velocity for the in-mid-air case; same is false when he was not physically here.
        internal void ArriveFrom(Vector3 perch, Quaternion rot, Vector3 vel,
            bool same, bool inAir)
        {
            // Without an owner or a Life there is no flight to hand over to, so the plain hidden
            // fly-in is used.
            if (Player == null || Life == null)
            {
                Arrive();
                return;
            }
            _arrival = true;
            if (inAir)
            {
                // A speed above 0.5 m/s (square 0.25) is carried into the flight; anything slower
                // launches straight up at 2 m/s and counts as starting from still.
                bool fast = vel.sqrMagnitude > 0.25f;
                ArriveFlight(perch, rot,
                    fast ? vel : Vector3.up * 2f, !fast);
                return;
            }
            // the idle he was last showing, kept across spawns
            int kept = ShoulderLife.LearnIdle(Munin);
            if (kept == 0)
            {
                kept = ShoulderLife.KnownIdle[Munin ? 0 : 1];
            }
            Animator a = same ? GetComponentInChildren<Animator>(true) : null;
            if (a != null && kept != 0)
            {
                // he was perched: step into the fresh body's idle
                a.enabled = true;
                a.applyRootMotion = false;
                // Events are muted only around the forced Play and Update(0) and then restored, so
                // the jump into the idle fires none of the clip's events.
                bool ev = a.fireEvents;
                a.fireEvents = false;
                a.Play(kept, 0, 0f);
                a.Update(0f);
                a.fireEvents = ev;
                Perches.Reveal(gameObject, false);
                // Removing the model's fixed Shoulder.Rotation from rot recovers the facing, which
                // is flattened to push the take-off 1.2 m/s forward and 2.2 m/s up.
                Vector3 fwd = Vector3.ProjectOnPlane(
                    rot * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation)) * Vector3.forward,
                    Vector3.up);
                Vector3 ldir = fwd.normalized;
                ArriveFlight(perch, rot, ldir * 1.2f + Vector3.up * 2.2f, true);
            }
            else
            {
                // he was somewhere we could not see
                Animator t = GetComponentInChildren<Animator>();
                if (t != null)
                {
                    t.enabled = true;
                    t.applyRootMotion = false;
                    // Events stay off here until QuietSmoke's deadline passes; _quietAnim is what
                    // lets it, or OnDisable, turn them back on.
                    t.fireEvents = false;
                    _quietAnim = t;
                    t.Rebind();
                    t.Update(0f);
                    // the pet's own arrival: the idle a perched one was last showing if it
                    // has been seen shoulder-side, else "teleportin"
                    kept = ShoulderLife.LearnIdle(Munin);
                    if (kept == 0)
                    {
                        kept = ShoulderLife.KnownIdle[Munin ? 0 : 1];
                    }
                    if (kept != 0)
                    {
                        t.Play(kept, 0, 0f);
                        t.Update(0f);
                        Perches.Reveal(gameObject, false);
                    }
                    else
                    {
                        t.SetTrigger("teleportin");
                        // Six one-second updates push the animator through the teleport-in clip
                        // and its transitions in one frame.
                        for (int i = 0; i < 6; i++)
                        {
                            t.Update(1f);
                        }
                    }
                }
                // take the smoke offline now, in LateUpdate the particles run after us
                _quietSmoke = new List<ParticleSystem>();
                foreach (ParticleSystem q in GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (AppearMute.OwnSmoke(q))
                    {
                        _quietSmoke.Add(q);
                    }
                }
                _quietSmokeUntil = Time.time + 2.5f;
                _quietAudio = GetComponentsInChildren<AudioSource>(true);
                QuietSmoke();
                Vector3 fwd = Vector3.ProjectOnPlane(
                    rot * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation)) * Vector3.forward,
                    Vector3.up);
                Vector3 ldir = fwd.normalized;
                ArriveFlight(perch, rot, ldir * 1.2f + Vector3.up * 2.2f, true);
            }
        }
        private Animator _quietAnim;
        private AudioSource[] _quietAudio;
        private List<ParticleSystem> _quietSmoke;
        private float _quietSmokeUntil;
        /// <summary>
        /// Runs at once from ArriveFrom and then each frame from Place while the list exists; after
        /// the deadline it drops the list and restores animator events, before it stops and clears
        /// live particles and playing audio.
        /// </summary>
        private void QuietSmoke()
        {
            if (Time.time > _quietSmokeUntil)
            {
                _quietSmoke = null;
                if (_quietAnim != null)
                {
                    _quietAnim.fireEvents = true;
                }
                _quietAnim = null;
                return;
            }
            foreach (ParticleSystem q in _quietSmoke)
            {
                if (q != null && (q.isPlaying || q.particleCount > 0))
                {
                    q.Stop(true,
                        ParticleSystemStopBehavior.StopEmittingAndClear);
                    q.Clear(true);
                }
            }
            if (_quietAudio != null)
            {
                foreach (AudioSource a in _quietAudio)
                {
                    if (a != null && a.isPlaying)
                    {
                        a.Stop();
                    }
                }
            }
        }
        /// <summary>
        /// Hiding replaces any earlier record; showing re-enables only the recorded renderers,
        /// skipping destroyed ones, and then forgets them.
        /// </summary>
        private void ArriveHide(bool hide)
        {
            if (hide)
            {
                _hidden = new List<Renderer>();
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r.enabled)
                    {
                        r.enabled = false;
                        _hidden.Add(r);
                    }
                }
                return;
            }
            if (_hidden != null)
            {
                foreach (Renderer r in _hidden)
                {
                    if (r != null)
                    {
                        r.enabled = true;
                    }
                }
                _hidden = null;
            }
        }

        // true when the body is sitting in the cone-away clip (tag "away")
        private bool StillHidden()
        {
            if (_arriveAnim == null)
            {
                _arriveAnim = GetComponentInChildren<Animator>();
            }
            Animator a = _arriveAnim;
            if (a == null || !a.enabled || !a.isInitialized)
            {
                return false;
            }
            AnimatorStateInfo cur = a.GetCurrentAnimatorStateInfo(0);
            if (cur.IsTag("away"))
            {
                return true;
            }
            // A transition already heading into an "away" state also counts as hidden.
            return a.IsInTransition(0) && a.GetNextAnimatorStateInfo(0).IsTag("away");
        }
        private void ArriveFlight(Vector3 pos, Quaternion rot, Vector3 vel)
        {
            ArriveFlight(pos, rot, vel, false);
        }
        /// <summary>
        /// Expects Life to be set, which both callers check; it records the current animator state
        /// for Life, places the body at pos and makes the motor fly mode 1.
        /// </summary>
        private void ArriveFlight(Vector3 pos, Quaternion rot, Vector3 vel,
            bool fromStill)
        {
            _arriveStart = -1f;
            // A missing owner gives 0, which leaves the far limit and the home timeout at their
            // base values.
            _arriveFar = Player != null
                ? Vector3.Distance(pos, Player.transform.position) : 0f;
            Animator p = _arriveAnim != null ? _arriveAnim : GetComponentInChildren<Animator>();
            if (p != null && p.enabled && p.isInitialized)
            {
                Life.PendingState =
                    p.GetCurrentAnimatorStateInfo(0).fullPathHash;
            }
            AnimDirector.Take(gameObject, RavenAct.Arrive, this, "fly-in: the motor");
            transform.position = pos;
            transform.rotation = rot;
            _airMode = 1;
            _airSince = Time.time;
            _airPos = pos;
            _airTurn = rot;
            _homeSince = -1f;
            // The body is marked airborne only when the launch succeeded and the pet was not
            // starting from a perch.
            if (Motor.Launch(vel, "приліт", 1f) && !fromStill)
            {
                // flying toward him, not perched: the body may take off
                Motor.Body.Airborne();
            }
        }

        // Placement reads bones that settled this frame, so it runs in LateUpdate
        internal void LateUpdate()
        {
            if (Player == null || Bone == null)
            {
                return;
            }
            // Timing is taken only when Perf is on, wrapping the whole placement.
            long t0 = Perf.On ? Perf.Now : 0L;
            Place();
            if (Perf.On) Perf.Add(t0);
        }

        // Seat on the shoulder bone, lifted and smoothed; then flight, landing,
        // settling or the fly-in take over from there
        private void Place()
        {
            if (_quietSmoke != null)
            {
                QuietSmoke();
            }
            // Any flight, arc or landing this frame counts as not calm.
            if (_airMode != 0 || _arriveStart >= 0f || _landOn)
            {
                CalmSince = Time.time;
            }
            Vector3 f = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up);
            // When the owner faces straight up or down his forward has no horizontal part, so the
            // frame is skipped instead of building a rotation from a zero vector.
            if (f.sqrMagnitude < 0.0001f)
            {
                return;
            }
            Quaternion facing = Quaternion.LookRotation(f.normalized, Vector3.up);
            float roll = Munin ? Shoulder.MuninTilt : -Shoulder.HuginTilt;
            float rawYaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            // A new sit takes its yaw from Life; placement within the last 3 frames lerps at the
            // follow rate, for example rate 5 at 0.02 s closes 10% of the gap per frame, and a
            // longer gap snaps.
            if (Life != null && Life.SitNew)
            {
                _bodyYaw = Life.SitYaw(rawYaw);
            }
            else if (_bodyYawSet && Time.frameCount - _bodyYawFrame < 3)
            {
                _bodyYaw = Mathf.LerpAngle(_bodyYaw, rawYaw,
                    Mathf.Clamp01(Time.deltaTime * (Munin
                        ? Shoulder.TurnFollowMunin
                        : Shoulder.TurnFollowHugin)));
            }
            else
            {
                // first placement this frame (or a gap): no stale angle to pull from
                _bodyYaw = rawYaw;
            }
            _bodyYawSet = true;
            _bodyYawFrame = Time.frameCount;
            transform.rotation = Quaternion.Euler(0f, _bodyYaw, 0f)
                * Quaternion.AngleAxis(roll, Vector3.forward) * Quaternion.Euler(Shoulder.Rotation);
            // Munin mirrors the offset across the owner's centre line.
            Vector3 offset = Munin
                ? new Vector3(-Shoulder.Offset.x, Shoulder.Offset.y, Shoulder.Offset.z)
                : Shoulder.Offset;
            transform.position = Bone.position + facing * offset;
            // Lift targets 0 in the air and eases at 1 m/s in air or while landing, 0.6 m/s when
            // seated, so a 0.3 m rise from 0 takes 0.5 s.
            bool inAir = _airMode != 0 || _arriveStart >= 0f;
            float rise = inAir ? 0f : ShoulderFit.Lift(Player, Munin, transform.position);
            _lift = _liftSet
                ? Mathf.MoveTowards(_lift, rise, Time.deltaTime * ((inAir || _landOn) ? 1f : 0.6f))
                : rise;
            _liftSet = true;
            transform.position += Vector3.up * (_lift - Shoulder.PerchDrop);
            SeatNow = transform.position;
            // The nudge is added after SeatNow is taken, and only while seated and not landing.
            if (!inAir && !_landOn && Life != null)
            {
                transform.position += Life.PinNudge;
            }
            // When AirStep returns true the flight owns the pose and nothing below runs.
            if (Life != null && AirStep(facing))
            {
                Life.Apply();
                return;
            }
            if (_landOn && Life != null)
            {
                Quaternion now = transform.rotation;
                // World hand-over pose to seat-relative, done once on the first landing frame.
                if (_landFresh)
                {
                    _landOff = Quaternion.Inverse(now) * (_landFrom - transform.position);
                    _landTurn = Quaternion.Inverse(now) * _landRot;
                    _landFresh = false;
                }
                float k;
                bool more = Life.StepLand(out k);
                // Landing progress k runs 0 to 1: the captured offset shrinks to zero while
                // LandFix adds the clip's correction by Life.LandU.
                transform.position += now * (_landOff * (1f - k)) + facing * LandFix(Life.LandU);
                transform.rotation = Quaternion.Slerp(now * _landTurn, now, Mathf.Clamp01(k * LandTurnRate));
                // When StepLand reports no more steps the landing ends here and the act is
                // released.
                if (!more)
                {
                    _landOn = false;
                    AnimDirector.Release(gameObject, this);
                }
                return;
            }
            if (_settleStart >= 0f)
            {
                // The animator wakes reading the spot he was sat at: ease out of that
                // instead of snapping there; the (longer) runway to the wired root posture
                // is carried by the ease below, so the turn does not snap at the end either
                if (_settleFresh)
                {
                    _settleOff = _settleFrom - transform.position;
                    _settleFresh = false;
                    // Each 180° of turn still to make adds 0.35 s, so a 0.3 s settle with a 90°
                    // turn lasts 0.475 s.
                    _settleLen += Quaternion.Angle(_settleRot, transform.rotation) / 180f * 0.35f;
                }
                float k = (Time.time - _settleStart) / _settleLen;
                if (k >= 1f)
                {
                    _settleStart = -1f;
                    if (!_landOn)
                    {
                        AnimDirector.Release(gameObject, this);
                    }
                }
                else
                {
                    // Smoothstep ease: k 0.5 gives e 0.5 and the rate falls to zero at both ends.
                    float e = k * k * (3f - 2f * k);
                    transform.position += _settleOff * (1f - e);
                    transform.rotation = Quaternion.Slerp(_settleRot, transform.rotation, e);
                }
            }
            // The wait stage: hold hidden at the start point until the delayed start time.
            if (_arriveStart >= 0f && _arriveWaiting)
            {
                // Hold still and hidden at the start point until the delayed start
                if (Time.time < _arriveStart)
                {
                    transform.position = _from;
                    if (_hidden != null)
                    {
                        // anything that re-showed a piece during the wait is hidden again
                        GetComponentsInChildren<Renderer>(true, Pieces);
                        foreach (Renderer r in Pieces)
                        {
                            if (r.enabled)
                            {
                                r.enabled = false;
                                _hidden.Add(r);
                            }
                        }
                        Pieces.Clear();
                    }
                    return;
                }
                // Start of the visible arc: reveal, puff at the start point, let appearance
                // effects run for the arc plus 1.5 s and restart the clock at now.
                _arriveWaiting = false;
                ArriveHide(false);
                Raven tpl = Shoulder.Template(Munin);
                if (tpl != null && tpl.m_despawnEffect != null)
                {
                    tpl.m_despawnEffect.Create(_from, Quaternion.identity, null, 0.7f);
                }
                AppearMute.Allow(gameObject, _arriveLen + 1.5f);
                Shoulder.Perch(GetComponentInChildren<Animator>(), true);
                _arriveStart = Time.time;
                _arcPrev = _from;
            }
            if (_arriveStart >= 0f)
            {
                // Ease-out progress: t 0.5 gives k 0.75, so most of the distance is covered early,
                // and the sine lift peaks at k 0.5 with height _arriveArc.
                float t = (Time.time - _arriveStart) / _arriveLen;
                if (t >= 1f)
                {
                    _arriveStart = -1f;
                    if (!_landOn)
                    {
                        AnimDirector.Release(gameObject, this);
                    }
                }
                else
                {
                    float k = 1f - (1f - t) * (1f - t);
                    Vector3 target = transform.position;
                    Vector3 lift = Vector3.up * Mathf.Sin(k * Mathf.PI) * _arriveArc;

                    // turn toward the shoulder along the arc
                    Vector3 flown = target - Vector3.Lerp(_from, target, k) - lift;
                    Vector3 face = Vector3.ProjectOnPlane(flown, Vector3.up);
                    if (face.sqrMagnitude > 0.0004f)
                    {
                        transform.rotation = Quaternion.LookRotation(face.normalized, Vector3.up)
                            * Quaternion.Euler(Shoulder.Rotation);
                    }

                    transform.position = Vector3.Lerp(_from, target, k) + lift;
                    if (Life != null)
                    {
                        Life.HoldPerchRoots();
                    }
                    // A zero frame time gives zero velocity instead of a division by zero.
                    Vector3 vel = Time.deltaTime > 0f
                        ? (transform.position - _arcPrev) / Time.deltaTime : Vector3.zero;
                    _arcPrev = transform.position;

                    // after a short while let him fly the last metres himself — but only
                    // once his body is up, or once he has waited long enough
                    float age = Time.time - _arriveStart;
                    if (Life != null && age >= ArriveWake &&
                        (!StillHidden() || age >= ArriveWakeMax))
                    {
                        ArriveFlight(transform.position, transform.rotation, vel);
                    }
                    return;
                }
            }
            if (Life != null)
            {
                Life.Apply();
            }
        }
        private readonly HoverPlan _hover = new HoverPlan();
        private readonly FollowPlan _follow = new FollowPlan();
        private readonly CirclePlan _circle = new CirclePlan();
        private readonly ScoutPlan _scout = new ScoutPlan();
        private readonly TrailPlan _trail = new TrailPlan();
        private readonly ChasePlan _chase = new ChasePlan();
        /// <summary>
        /// -1 means not decided yet, 0 means decided against following; Following sets it and dance
        /// transitions reset it.
        /// </summary>
        private float _followUntil = -1f;
        internal static float FollowMin = 2.5f;
        internal static float FollowMax = 4f;
        internal static float FollowUp = 0.35f;
        internal static float FollowBack = 0.9f;
        private float _hoverEnd = -1f;

        private float _homeSince = -1f;
        private float _lingerUntil = -1f;
        internal static float HoverHeight = 0.65f;
        internal static float HoverSide = 0.72f;
        internal static float HoverSideTop = 0.95f;
        internal static float DriftUp = 0.12f;
        internal static float DriftSide = 0.06f;
        internal static float DriftHz = 0.35f;
        internal static float FarAway = 150f;
        internal static float OutUp = 1f;
        internal static float OutBack = 2f;
        internal static float ScoutAhead = 24f;
        internal static float ScoutUp = 5f;
        /// <summary>
        /// Decided once: an owner moving over 2 m/s gets a 2.5..4 s trailing window, and it holds
        /// only while his speed stays above 1 m/s, so at 3 m/s it follows and a drop to 0.8 m/s
        /// ends it early.
        /// </summary>
        private bool Following(Vector3 carry)
        {
            float c = carry.magnitude;
            if (_followUntil < 0f)
            {
                _followUntil = c > 2f ? Time.time + UnityEngine.Random.Range(FollowMin, FollowMax) : 0f;
            }
            return Time.time < _followUntil && c > 1f;
        }
        /// <summary>
        /// Restores muted animator events and drops any flight or landing so a re-enabled pin
        /// starts seated.
        /// </summary>
        private void OnDisable()
        {
            if (_quietAnim != null)
            {
                _quietAnim.fireEvents = true;
                _quietAnim = null;
            }
            if (_airMode != 0 && Life != null)
            {
                Life.Hovering = false;
            }
            _airMode = 0;
            _landOn = false;
        }
        /// <summary>
        /// Returns true when a flight owns the pose this frame; false leaves Place to run landing,
        /// settle or arc.
        /// </summary>
        private bool AirStep(Quaternion facing)
        {
            float dt = Time.deltaTime;
            Vector3 pos = transform.position;
            Quaternion turn = transform.rotation;
            if (Time.time >= _hoverCheck)
            {
                _hoverCheck = Time.time + 0.25f;
                _hoverWant = Shoulder.Hovering(Player);
            }

            // The owner's velocity carries into the take-off; outings and orders are
            // polled four times a second
            Vector3 carry = Player.GetVelocity();
            if (Time.time >= _outCheck)
            {
                _outCheck = Time.time + 0.25f;
                _outNow = Outing.Of(Player, Munin);
                _ordNow = Orders.Of(Player, Munin);
            }

            RavenMotor m = Motor;

            // An order takes over a dance or an outing already in the air
            if (_airMode == 2 || _airMode == 3)
            {
                if (_ordNow != 0
                    && AnimDirector.Take(gameObject, RavenAct.Command, this, "order: " + Orders.Names[_ordNow]))
                {
                    _airMode = 4;
                    BeginOrder(carry, facing);
                }
            }
            // From the seat, the priority is an order, then a dance, then an outing; a refused
            // claim or no request leaves the pet seated.
            if (_airMode == 0)
            {
                bool arriving = _arriveStart >= 0f;
                if (_ordNow != 0 && !_landOn && !arriving
                    && AnimDirector.Take(gameObject, RavenAct.Command, this, "order: " + Orders.Names[_ordNow]))
                {
                    _airMode = 4;
                    _airPos = pos;
                    _airTurn = turn;
                    BeginOrder(carry, facing);
                }
                else if (_hoverWant && !arriving)
                {
                    if (!AnimDirector.Take(gameObject, RavenAct.Hover, this, "dance"))
                    {
                        return false;
                    }
                    _airMode = 2;
                    _airSince = Time.time;
                    _airPos = pos;
                    _airTurn = turn;
                    m.Launch(m.TakeoffVelocity(_hover.TakeoffAim(this, facing), carry, _hover.Name),
                        _hover.Name, 1f);
                }
                else if (_outNow != 0 && !_landOn && !arriving)
                {
                    if (AnimDirector.Take(gameObject, RavenAct.Outing, this,
                        _outNow == 1 ? "outing: along"
                        : _outNow == 6 ? "outing: scouting" : "outing: circling"))
                    {
                        _airMode = 3;
                        _airSince = Time.time;
                        _airPos = pos;
                        _airTurn = turn;
                        _outMode = _outNow;
                        _outEnd = -1f;
                        _ring = UnityEngine.Random.Range(0f, 10f);
                        FlightPlan p = OutPlan(_outMode);
                        p.Begin();
                        m.Launch(m.TakeoffVelocity(p.TakeoffAim(this, facing), carry, p.Name),
                            p.Name, 1f);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            // Restore the flown pose over the seat pose that Place just wrote; pos and turn still
            // hold the seat.
            transform.position = _airPos;
            transform.rotation = _airTurn;
            if (m.Body == null)
            {
                // revived without a launch
                m.Launch(carry, "", 1f);
            }

            // Too far from the owner: put him back above and behind
            float farOrigin = _airMode == 1 ? Mathf.Max(FarAway, _arriveFar + 30f) : FarAway;
            Vector3 toPlayer = _airPos - Player.transform.position;
            if (toPlayer.sqrMagnitude > farOrigin * farOrigin)
            {
                Vector3 f = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up);
                Vector3 dir = f.normalized;
                _airPos = Player.transform.position + Vector3.up * 5f - dir * 6f;
                transform.position = _airPos;
                m.Body.Vel = carry;
            }

            // A dance asked for mid-flight takes over an arrival, a finished order
            // or a finished outing
            if (_hoverWant && (_airMode == 1
                || (_airMode == 4 && _ordNow == 0
                    && !Finishing)
                || (_airMode == 3 && _outNow == 0)))
            {
                if (AnimDirector.Take(gameObject, RavenAct.Hover, this, "dance"))
                {
                    _airMode = 2;
                    _lingerUntil = -1f;
                    _homeSince = -1f;
                    _hoverEnd = -1f;
                    _followUntil = -1f;
                    if (m.Body != null)
                    {
                        m.Body.NewLeg();
                    }
                }
            }

            // After a dance ends, linger a moment before heading home
            if (_airMode == 2 && _hoverWant)
            {
                _lingerUntil = -1f;
            }
            else if (_airMode == 2 && _lingerUntil < 0f)
            {
                _lingerUntil = Time.time + (Munin ? UnityEngine.Random.Range(0.3f, 1.4f)
                    : UnityEngine.Random.Range(0f, 0.6f));
            }
            bool dancing = _airMode == 2 && (_hoverWant || Time.time < _lingerUntil);

            // A command flight that still has its order keeps the clock out of the
            // end-of-pass logic below (flying to or past the owner is no measure of
            // being done); figures clear themselves when they finish
            if (dancing || (_airMode == 3 && _outNow != 0)
                || (_airMode == 4 && (_ordNow != 0 || Finishing))
                || (_airMode == 2 && _followUntil > Time.time))
            {
                _homeSince = -1f;
            }

            if (dancing)
            {
                _hoverEnd = -1f;
                _followUntil = -1f;
                m.SetPlan(_hover.Name);
                _hover.Step(m, this, facing, carry, dt);
            }
            else
            {
                // A changed order switches plans only when no trick figure is in progress, so a
                // figure always completes first.
                if (_airMode == 4 && (_ordNow != 0 || Finishing))
                {
                    bool fig = Orders.IsTrick(_ordMode) && _tricks[_ordMode] != null
                        && _tricks[_ordMode].InFigure;
                    if (_ordNow != 0 && _ordNow != _ordMode && !fig)
                    {
                        _ordMode = _ordNow;
                        _outEnd = -1f;
                        OrderPlan(_ordMode).Begin();
                    }
                    FlightPlan p = OrderPlan(_ordMode);
                    m.SetPlan(p.Name);
                    p.Step(m, this, facing, carry, dt);
                }
                else if (_airMode == 3 && _outNow != 0)
                {
                    FlightPlan p = OutPlan(_outMode);
                    m.SetPlan(p.Name);
                    p.Step(m, this, facing, carry, dt);
                }
                else if (_airMode == 2 && Following(carry))
                {
                    m.SetPlan(_trail.Name);
                    _trail.Step(m, this, facing, carry, dt);
                }
                else
                {
                    // Homeward leg: the home clock starts on its first frame.
                    if (_homeSince < 0f)
                    {
                        _homeSince = Time.time;
                    }

                    // Dance turn-off: circle quietly behind the seat for a moment,
                    // then head in on the final leg
                    bool orbit = _airMode == 2 && !m.Body.Final;
                    Vector3 tailTo = Vector3.zero;
                    if (orbit)
                    {
                        if (_hoverEnd < 0f)
                        {
                            _hoverEnd = Time.time;
                        }
                        Vector3 dir = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized;
                        tailTo = pos - dir * 0.7f + Vector3.up * 0.5f;
                        if (Time.time - _hoverEnd > 1.5f)
                        {
                            m.Body.MarkFinal();
                            orbit = false;
                        }
                    }
                    if (_airMode == 3 || _airMode == 4)
                    {
                        if (_outEnd < 0f)
                        {
                            _outEnd = Time.time;
                        }
                    }
                    // Going out, the body carries its spawn speed into the ramp and eases
                    // into the out cruise as the flight runs; arriving, the cruise is
                    // overridden by the fly-in pace
                    float cruise = (_airMode == 3 || _airMode == 4)
                        ? m.Body.HomeSpeed(7f, carry, Time.time - _outEnd)
                        : _airMode == 1
                            ? m.Body.HomeSpeed(FlyInSpeed, carry, Time.time - _airSince)
                            : 4f;
                    // Home ends on the motor's report or on a timeout of 25 s, plus the starting
                    // distance divided by 7 for arrivals, so a 70 m fly-in gets 35 s.
                    if (m.Home(pos, Player, cruise, dt, false, _ring, orbit, tailTo)
                        || Time.time - _homeSince > 25f + (_airMode == 1 ? _arriveFar / 7f : 0f))
                    {
                        if (ShoulderLife.LogLandings
                            && ReferenceEquals(Player, global::Player.m_localPlayer)
                            && Plugin.Instance != null)
                        {
                            Plugin.Instance.Log(
                                "Landing (pin " + _airMode + "): facing "
                                + Mathf.RoundToInt(m.Body.YawOff(Player.transform.forward))
                                + "° off the owner's way, "
                                + Mathf.RoundToInt(Vector3.Distance(transform.position, pos) * 100f)
                                + " cm from the seat, speed "
                                + m.Body.Speed.ToString("0.0"));
                        }

                        // Home: hand the flown pose over to the landing from the seat
                        Vector3 was = transform.position;
                        Quaternion hadTurn = transform.rotation;
                        _airMode = 0;
                        _homeSince = -1f;
                        transform.position = pos;
                        transform.rotation = turn;
                        ComeBack(was, hadTurn);
                        return false;
                    }
                }
            }
            // The flown pose is kept for the next frame's restore.
            _airPos = transform.position;
            _airTurn = transform.rotation;
            return true;
        }

        // Where a dance hovers: above the head, to his side, drifting gently
        internal Vector3 HoverPoint(Quaternion facing)
        {
            // Head height is taken as 1.55 m scaled by the owner's y scale.
            float head = Player.transform.position.y + 1.55f * Player.transform.localScale.y;
            // Larger bodies hover wider: with SmallestShare 0.5 and size 0.75 the mix is 0.5,
            // giving 0.835 m between HoverSide and HoverSideTop.
            float bulk = Life != null ? Shoulder.SizeFor(Life.Level) : 1f;
            float width = Mathf.Lerp(HoverSide, HoverSideTop,
                Mathf.InverseLerp(
                    Mathf.Clamp(Shoulder.SmallestShare, 0.1f, 1f), 1f, bulk));
            Vector3 side = facing * new Vector3(Munin ? -width : width, 0f, -0.05f);
            // Munin's phase offset keeps the two pets from bobbing in step; two sines at unrelated
            // rates keep the drift from looking periodic.
            float np = Munin ? 2.1f : 0f;
            float bob = Mathf.Sin(Time.time * DriftHz * Mathf.PI * 2f + np) * DriftUp
                + Mathf.Sin(Time.time * DriftHz * 1.73f * Mathf.PI * 2f + np * 1.7f) * DriftUp * 0.4f;
            Vector3 wander = facing * new Vector3(
                Mathf.Sin(Time.time * DriftHz * 0.61f * Mathf.PI * 2f + np) * DriftSide,
                0f,
                Mathf.Sin(Time.time * DriftHz * 0.83f * Mathf.PI * 2f + np * 0.5f) * DriftSide);
            return new Vector3(Player.transform.position.x,
                head + HoverHeight + bob, Player.transform.position.z) + side + wander;
        }
    }
}
