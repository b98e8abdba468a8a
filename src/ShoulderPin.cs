/*
 * Keeps the raven's transform attached to a player bone every late frame and moves it through its
 * flight states. By default it sits on the shoulder seat, and it can blend onto a forearm perch. A
 * landing, a timed settle, a delayed fly-in arc or an air flight can each override that pose.
 * Place is the single per-frame entry: it first computes the seat pose, then lets AirStep, the
 * land step, the settle blend and the fly-in arc overwrite it in that order, and the air and land
 * steps return early. The fields _airMode (0 seated, 1 fly-in flight, 2 hover, 3 outing, 4 order),
 * _landOn, _arriveStart and _arriveWaiting hold the shared state; Yield and OnDisable clear it.
 * Arrive, ArriveFrom, LandFrom and ComeBack start transitions, and AirStep ends a flight by
 * calling ComeBack.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Pins the raven to its handler's shoulder each late frame and drives its
    // fly-in, landing, settling, arm perch and air flights.
    internal class ShoulderPin : MonoBehaviour, IRavenUser
    {
        /// <summary>
        /// A FlyInSeconds of zero or less makes Arrive do nothing and makes ComeBack always land
        /// directly. Arrive also scales each fly-in's length from this value.
        /// </summary>
        internal static float FlyInSeconds = 1.6f;
        /// <summary>
        /// Metre offsets of the fly-in start from the player (up, back, sideways). Arrive adds a
        /// random -1 to 1.5 to each one, so with these values up ranges 4 to 6.5 m, back 3 to 5.5 m
        /// and side 2 to 4.5 m.
        /// </summary>
        internal static float FlyInUp = 5f, FlyInBack = 4f, FlyInSide = 3f;
        /// <summary>
        /// Seconds into the visible arc after which Place hands the flight to the motor: no earlier
        /// than ArriveWake, and no later than ArriveWakeMax even if the animator is still in an
        /// "away" state.
        /// </summary>
        internal static float ArriveWake = 0.3f, ArriveWakeMax = 1f;

        /// <summary>
        /// Set by Arrive and ArriveFrom. The Arriving getter clears it lazily once nothing
        /// arrival-related is active any more.
        /// </summary>
        bool _arrival;
        /// <summary>
        /// Static scratch list shared by every pin, so Place can collect renderers without
        /// allocating. It is cleared after each use so it never holds references between frames.
        /// </summary>
        private static readonly List<Renderer> Pieces = new List<Renderer>();
        /// <summary>
        /// Set by Arrive. LateUpdate calls Outfits.Redress once, as soon as Arriving reports false.
        /// </summary>
        bool _redress;
        /// <summary>
        /// -1 means inactive; otherwise the Time.time at which the arc or the settle began. While a
        /// fly-in is waiting, _arriveStart lies in the future.
        /// </summary>
        float _arriveStart = -1f, _settleStart = -1f;
        float _arriveLen = 1.6f, _arriveArc = 0.6f;
        internal Player Player;
        internal Transform Bone;
        internal bool Munin;
        internal ShoulderLife Life;
        internal static float FlyInSpeed = 7f;
        /// <summary>
        /// Distance from the player when the fly-in was handed to the motor. It widens the far-away
        /// snap limit and lengthens the homing timeout in AirStep.
        /// </summary>
        float _arriveFar;
        Vector3 _arcPrev;
        /// <summary>
        /// _airPos and _airTurn carry the airborne pose from frame to frame, because Place
        /// overwrites the transform with the seat pose before AirStep runs.
        /// </summary>
        Quaternion _airTurn = Quaternion.identity;
        Vector3 _from;
        /// <summary>
        /// _landFresh asks Place to capture the landing offsets on the first land frame, once that
        /// frame's seat pose is known.
        /// </summary>
        bool _landOn, _landFresh;
        /// <summary>
        /// Smoothed vertical lift from ShoulderFit. _liftSet is false only before the first frame,
        /// when the lift snaps straight to its target.
        /// </summary>
        float _lift;
        bool _liftSet;
        /// <summary>
        /// Seat position after lift and arm blending, recorded before PinNudge and before any
        /// flight or landing overrides the transform.
        /// </summary>
        internal Vector3 SeatNow;
        /// <summary>
        /// Refreshed to Time.time on every frame with a landing, a flight or an arc, so Time.time -
        /// CalmSince measures how long the raven has been still.
        /// </summary>
        internal float CalmSince;
        Vector3 _landFrom, _landOff;
        Quaternion _landRot, _landTurn;
        Vector3 _settleFrom, _settleOff;
        Quaternion _settleRot;
        float _settleLen;
        bool _settleFresh;
        float _bodyYaw;
        bool _met;
        /// <summary>
        /// _quietAnim, _quietAudio and _quietSmoke are filled by the grounded path of ArriveFrom.
        /// QuietSmoke keeps them muted until _quietSmokeUntil.
        /// </summary>
        Animator _quietAnim;
        AudioSource[] _quietAudio;
        List<ParticleSystem> _quietSmoke;
        float _quietSmokeUntil;
        bool _arriveWaiting;
        /// <summary>
        /// Renderers switched off by ArriveHide. Only these are switched back on, so renderers that
        /// were already off stay off.
        /// </summary>
        List<Renderer> _hidden;
        Animator _arriveAnim;
        /// <summary>
        /// Time after which the hover request is polled again. Polling happens at most every 0.25
        /// s.
        /// </summary>
        float _hoverCheck;
        bool _hoverWant;
        /// <summary>
        /// Arm-perch blend weight from 0 (shoulder) to 1 (on the forearm), ramped in ArmStep.
        /// </summary>
        internal float ArmW;
        float _armCheck, _armLook, _armSide;
        /// <summary>
        /// Flag mask from ArmPerch.Bits, polled at most every 0.1 s. ArmStep tests it with
        /// ArmPerch.Bit(Munin, n) for n = 1, 4, 16 and 64.
        /// </summary>
        int _armBits;
        /// <summary>
        /// Time.time at which ArmW last reached 1, and the time flag 4 was first seen. Both are -1
        /// until set; StagedSeen goes back to -1 when flag 4 clears.
        /// </summary>
        internal float ArmFullAt = -1f;
        internal float StagedSeen = -1f;
        bool _armLeft;
        /// <summary>
        /// Forearm and hand bones of the arm on the raven's own side, the same bones of the
        /// opposite arm (suffix O), and the Spine2 chest bone used by Ride.
        /// </summary>
        Transform _fore, _hand, _foreO, _handO, _chest;
        float _chestCheck;
        /// <summary>
        /// Slowly following rest rotation of the raven bone relative to the chest. Ride measures
        /// sway as the deviation from this rest.
        /// </summary>
        Quaternion _rideRest;
        bool _rideSet;
        internal float RideAngle;
        bool _bodyYawSet;
        /// <summary>
        /// Frame on which _bodyYaw was last written. If Place skipped frames, the yaw snaps instead
        /// of easing from a stale value.
        /// </summary>
        int _bodyYawFrame;
        RavenMotor _motor;
        int _airMode;
        /// <summary>
        /// _ordNow is the last polled order number; _ordMode is the order whose plan is actually
        /// flying. The two differ while a trick finishes its figure.
        /// </summary>
        int _ordNow, _ordMode;
        float _airSince;
        Vector3 _airPos;
        /// <summary>
        /// -1 means no follow decision has been made yet. Following sets it on its next call, and 0
        /// means "do not follow".
        /// </summary>
        float _followUntil = -1f;
        /// <summary>
        /// _outNow is the last polled outing number; _outMode is the outing plan in flight.
        /// BeginOrder sets _outMode to 2 as well.
        /// </summary>
        int _outNow, _outMode;
        float _outCheck, _outEnd = -1f;
        /// <summary>
        /// Ring radius passed to motor.Home. It is taken from Orders or Outing when an order or
        /// outing starts.
        /// </summary>
        float _ring;
        float _hoverEnd = -1f;
        float _homeSince = -1f;
        float _lingerUntil = -1f;
        /// <summary>
        /// Each plan is created once per pin and reused. Callers call Begin before stepping a plan
        /// they switch to.
        /// </summary>
        readonly HoverPlan _hover = new HoverPlan();
        readonly FollowPlan _follow = new FollowPlan();
        readonly CirclePlan _circle = new CirclePlan();
        readonly ScoutPlan _scout = new ScoutPlan();
        readonly ScoutRunPlan _orderScout = new ScoutRunPlan();
        /// <summary>
        /// Indexed by order number. A slot holds a plan only where Orders.IsTrick is true.
        /// </summary>
        readonly TrickPlan[] _tricks = MakeTricks();
        readonly TrailPlan _trail = new TrailPlan();
        readonly ChasePlan _chase = new ChasePlan();
        readonly FetchPlan _fetch = new FetchPlan();
        readonly ShipPlan _ship = new ShipPlan();
        readonly BeastPlan _beast = new BeastPlan();
        readonly HuntPlan _hunt = new HuntPlan();
        readonly FishPlan _fish = new FishPlan();
        internal bool Arriving
        {
            get
            {
                // The arrival counts as over once it is not waiting, has no arc running, is not
                // landing and is not in fly-in flight (mode 1). The flag is cleared here, on read.
                if (_arrival && !_arriveWaiting && _arriveStart < 0f && !_landOn && _airMode != 1) _arrival = false;
                return _arrival;
            }
        }
        Quaternion _rideNow = Quaternion.identity;
        /// <summary>
        /// Stops every pin-driven motion so another controller can take the raven. If a visible arc
        /// was running, it first stores the animator's current state hash in Life.PendingState so
        /// that the pose can be resumed.
        /// </summary>
        public void Yield()
        {
            // Hovering is cleared only when a flight was actually running.
            if (_airMode != 0 && Life != null) Life.Hovering = false;
            if (_arriveStart >= 0f && !_arriveWaiting && Life != null)
            {
                Animator wanim = _arriveAnim != null ? _arriveAnim : GetComponentInChildren<Animator>();
                if (wanim != null && wanim.enabled && wanim.isInitialized) Life.PendingState = wanim.GetCurrentAnimatorStateInfo(0).fullPathHash;
            }
            _airMode = 0;
            _landOn = false;
            _arriveStart = -1f;
            _arrival = false;
            // A fly-in that was still waiting has its hidden renderers restored; otherwise the
            // raven would stay invisible.
            if (_arriveWaiting)
            {
                _arriveWaiting = false;
                ArriveHide(false);
            }
        }

        /// <summary>
        /// Uses -1 as the clip position, which Life.BeginLand receives unchanged.
        /// </summary>
        internal void LandFrom(Vector3 from, Quaternion rot)
        {
            LandFrom(from, rot, -1f);
        }

        // Close by and in the open, he lands straight from where he is;
        // otherwise he vanishes in a puff and flies in again.
        internal void ComeBack(Vector3 from, Quaternion rot)
        {
            // Lands directly when the raven is within LandFar (4 m) with no wall in between, or
            // when there is no bone or the fly-in is disabled. For example, a raven 3 m off in the
            // open lands, while one 10 m away, or behind a wall, puffs out at its position and
            // flies in again.
            if (Bone == null || FlyInSeconds <= 0f || (Vector3.Distance(from, Bone.position) <= LandFar
                && !RavenMotor.Walled(from, Bone.position)))
            {
                LandFrom(from, rot);
                return;
            }
            Raven tmpl = Shoulder.Template(Munin);
            if (tmpl != null && tmpl.m_despawnEffect != null)
                RavenFx.Own(tmpl.m_despawnEffect, from, Quaternion.identity, null, 0.6f, -1);
            Shoulder.PuffNote(Player, Munin, "came back " + Mathf.RoundToInt(Vector3.Distance(from, Bone.position)) + " m off the shoulder: gone in a puff, flies in again");
            // Grounds the motor before the new fly-in starts, so the old flight stops driving the
            // body.
            if (Life != null && Life.Motor != null) Life.Motor.Grounded();
            Arrive();
        }

        // clipAt is the position inside the land clip to start from.
        internal void LandFrom(Vector3 from, Quaternion rot, float clipAt)
        {
            // Claims the animation under RavenAct.Land and grounds the motor.
            AnimDirector.Take(gameObject, RavenAct.Land, this, "landing");
            if (Life != null) Motor.Grounded();
            ShoulderFit.Again(Player);
            // If there is no Life, or BeginLand refuses, a 0.3 s positional settle replaces the
            // land clip and Life is told to settle later.
            if (Life == null || !Life.BeginLand(clipAt))
            {
                SettleFrom(from, rot, 0.3f);
                if (Life != null) Life.SettleLater();
                return;
            }
            // Only the world pose is stored here. Place converts it into seat-relative offsets on
            // the first land frame, so the landing follows the seat as the player moves.
            _landFrom = from;
            _landRot = rot;
            _landFresh = true;
            _landOn = true;
            // Re-arms Meet so that it fires once per landing. Clearing the settle and the arc
            // makes sure that Place's land branch is the only one acting.
            _met = false;
            _settleStart = -1f;
            _arriveStart = -1f;
        }

        internal bool InAir { get { return _airMode != 0 || _arriveStart >= 0f; } }
        internal bool OutAway { get { return _airMode == 3 || _airMode == 4; } }
        internal bool Landing { get { return _landOn; } }

        /// <summary>
        /// Five correction offsets, keyed at u = 0, 0.25, 0.5, 0.75 and 1, applied in facing space
        /// during a landing.
        /// </summary>
        internal static readonly Vector3[] LandFixes = new Vector3[5];
        internal static float LandFar = 4f, LandTurnRate = 1.4f;

        internal static Vector3 LandFix(float u)
        {
            // Piecewise-linear lookup. For u = 0.6, k = 2.4, so i = 2, j = 3, and the result lies
            // 40 % of the way from LandFixes[2] to LandFixes[3]. At u = 1, i = j = 4, which
            // returns the last key.
            float k = Mathf.Clamp01(u) * 4f;
            int i = Mathf.Min((int)k, 4), j = Mathf.Min(i + 1, 4);
            return Vector3.Lerp(LandFixes[i], LandFixes[j], k - i);
        }

        /// <summary>
        /// Blends from a given pose back to the seat over at least 0.05 s. Place converts the start
        /// into an offset on its first frame and lengthens the blend by the rotation still to
        /// cover.
        /// </summary>
        internal void SettleFrom(Vector3 from, Quaternion rot, float seconds)
        {
            _settleFrom = from;
            _settleRot = rot;
            _settleFresh = true;
            _settleStart = Time.time;
            _settleLen = Mathf.Max(0.05f, seconds);
            // Stops any arc so the settle is not overwritten later in the same Place call.
            _arriveStart = -1f;
        }

        // The flight starts behind and above the player, pulled in out of walls.
        internal void Arrive()
        {
            // Does nothing without a player or with the fly-in disabled; in that case _arrival is
            // never set.
            if (Player == null || FlyInSeconds <= 0f) return;
            _arrival = true;
            _redress = true;
            Vector3 fwd = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized;
            // Cross(up, forward) is the player's right, so Hugin starts on the right side and
            // Munin on the mirrored left.
            Vector3 side = Vector3.Cross(Vector3.up, fwd) * (Munin ? -1f : 1f);
            _from = Player.transform.position + Vector3.up * (FlyInUp + UnityEngine.Random.Range(-1f, 1.5f))
                - fwd * (FlyInBack + UnityEngine.Random.Range(-1f, 1.5f))
                + side * (FlyInSide + UnityEngine.Random.Range(-1f, 1.5f));
            Vector3 eye = Player.GetEyePoint();
            Vector3 to = _from - eye;
            // Sphere-casts (radius 0.2) from the eye toward the start point. On a hit, the start
            // moves to 0.4 m short of the wall, but never closer than 0.8 m to the eye.
            if (to.sqrMagnitude > 0.01f && Physics.SphereCast(eye, 0.2f, to.normalized,
                out RaycastHit wall, to.magnitude, RavenMotor.Mask, QueryTriggerInteraction.Ignore))
                _from = eye + to.normalized * Mathf.Max(0.8f, wall.distance - 0.4f);
            // With FlyInSeconds 1.6, the arc lasts 1.36 to 1.92 s, and its height peaks between
            // 0.35 and 1 m.
            _arriveLen = FlyInSeconds * UnityEngine.Random.Range(0.85f, 1.2f);
            _arriveArc = UnityEngine.Random.Range(0.35f, 1f);
            // The start lies in the future: Munin waits 0.4 to 1.2 s and Hugin 0 to 0.4 s. While
            // waiting, Place holds the hidden raven at _from.
            _arriveStart = Time.time + (Munin ? UnityEngine.Random.Range(0.4f, 1.2f) : UnityEngine.Random.Range(0f, 0.4f));
            _arriveWaiting = true;
            ArriveHide(true);
            AnimDirector.Take(gameObject, RavenAct.Land, this, "fly-in");
        }

        /// <summary>
        /// Sends the raven home from a perch elsewhere. Without a player or Life it falls back to
        /// Arrive. An airborne raven is launched with its own velocity if it moves faster than 0.5
        /// m/s; otherwise it gets 2 m/s straight up and counts as starting from still.
        /// </summary>
        internal void ArriveFrom(Vector3 perch, Quaternion rot, Vector3 vel, bool same, bool inAir)
        {
            if (Player == null || Life == null) { Arrive(); return; }
            _arrival = true;
            if (inAir)
            {
                bool moving = vel.sqrMagnitude > 0.25f;
                ArriveFlight(perch, rot, moving ? vel : Vector3.up * 2f, !moving);
                return;
            }
            // LearnIdle returns 0 when it has no hash. The fallback table is indexed 0 for Munin
            // and 1 for Hugin.
            int awake = ShoulderLife.LearnIdle(Munin);
            if (awake == 0) awake = ShoulderLife.KnownIdle[Munin ? 0 : 1];
            // The existing animator, inactive children included, is reused only when the caller
            // says this is the same object.
            Animator sops = same ? GetComponentInChildren<Animator>(true) : null;
            if (sops != null && awake != 0)
            {
                sops.enabled = true;
                sops.applyRootMotion = false;
                // Events are switched off while the idle pose is forced by Play and Update(0), so
                // the snap fires no clip events; the previous setting is then restored.
                bool fe0 = sops.fireEvents;
                sops.fireEvents = false;
                sops.Play(awake, 0, 0f);
                sops.Update(0f);
                sops.fireEvents = fe0;
                Perches.Reveal(gameObject, false);
                // Removes the fixed seat rotation from rot to get the bird's real forward,
                // flattened onto the ground plane.
                Vector3 tmSl = Vector3.ProjectOnPlane(rot * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation)) * Vector3.forward, Vector3.up);
                Vector3 offS = tmSl.normalized;
                // 0 within 2 m of the player, 1 at 10 m or more. At 6 m it is 0.5.
                float wS = Mathf.Clamp01((Vector3.Distance(perch, Player.transform.position) - 2f) / 8f);
                Vector3 backS = Vector3.ProjectOnPlane(Player.transform.position - perch, Vector3.up).normalized;
                // Turns the launch direction toward the player: fully at close range (t = 1), and
                // only 40 % of the way at 10 m or more (t = 0.4).
                if (backS.sqrMagnitude > 0.01f) { Vector3 bdS = Vector3.Slerp(offS, backS, 1f - wS * 0.6f); offS = bdS.normalized; }
                // Launch velocity is 1.2 m/s horizontally plus 0.9 to 2.2 m/s up, rising with
                // distance.
                ArriveFlight(perch, rot, offS * 1.2f + Vector3.up * Mathf.Lerp(0.9f, 2.2f, wS), true);
                return;
            }
            // Fallback for a fresh or unknown animator: rebind, then either snap to the idle state
            // or fire "teleportin" and advance it six one-second steps so it finishes at once.
            Animator anim = GetComponentInChildren<Animator>();
            if (anim != null)
            {
                anim.enabled = true;
                anim.applyRootMotion = false;
                // Events stay off after this block. QuietSmoke switches them back on through
                // _quietAnim once the 2.5 s window ends.
                anim.fireEvents = false;
                _quietAnim = anim;
                anim.Rebind();
                anim.Update(0f);
                int idleHash = ShoulderLife.LearnIdle(Munin);
                if (idleHash == 0) idleHash = ShoulderLife.KnownIdle[Munin ? 0 : 1];
                if (idleHash != 0)
                {
                    anim.Play(idleHash, 0, 0f);
                    anim.Update(0f);
                    Perches.Reveal(gameObject, false);
                }
                else
                {
                    anim.SetTrigger("teleportin");
                    for (int i = 0; i < 6; i++) anim.Update(1f);
                }
            }
            // Mute the teleportin appear smoke AND audio until the raven is visible again.
            _quietSmoke = new List<ParticleSystem>();
            // Only particle systems that AppearMute.OwnSmoke accepts are collected. Every child
            // AudioSource is muted for the same window.
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                if (AppearMute.OwnSmoke(ps)) _quietSmoke.Add(ps);
            _quietSmokeUntil = Time.time + 2.5f;
            _quietAudio = GetComponentsInChildren<AudioSource>(true);
            // The first muting pass runs here; Place repeats it every frame until the window
            // expires.
            QuietSmoke();
            {
                Vector3 tm = Vector3.ProjectOnPlane(rot * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation)) * Vector3.forward, Vector3.up);
                Vector3 off = tm.normalized;
                // A plain launch: 1.2 m/s along the bird's flat forward plus 2.2 m/s up, treated
                // as from still.
                ArriveFlight(perch, rot, off * 1.2f + Vector3.up * 2.2f, true);
            }
        }

        /// <summary>
        /// Per-frame muting while _quietSmoke is non-null. After the deadline it drops the list,
        /// re-enables animator events and returns without stopping anything.
        /// </summary>
        void QuietSmoke()
        {
            if (Time.time > _quietSmokeUntil)
            {
                _quietSmoke = null;
                if (_quietAnim != null) _quietAnim.fireEvents = true;
                _quietAnim = null;
                return;
            }
            foreach (ParticleSystem ps in _quietSmoke)
                if (ps != null && (ps.isPlaying || ps.particleCount > 0)) { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); ps.Clear(true); }
            if (_quietAudio != null)
                foreach (AudioSource src in _quietAudio)
                    if (src != null && src.isPlaying) src.Stop();
        }

        /// <summary>
        /// Hiding records only renderers that were enabled. Restoring switches on just those and
        /// drops the list.
        /// </summary>
        void ArriveHide(bool hide)
        {
            if (hide)
            {
                _hidden = new List<Renderer>();
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                    if (r.enabled) { r.enabled = false; _hidden.Add(r); }
            }
            else if (_hidden != null)
            {
                foreach (Renderer r in _hidden) if (r != null) r.enabled = true;
                _hidden = null;
            }
        }

        /// <summary>
        /// True while layer 0 of the animator is in a state tagged "away", or is transitioning into
        /// one. It is false whenever there is no usable animator, so the arc is then handed over as
        /// soon as ArriveWake passes.
        /// </summary>
        bool StillHidden()
        {
            if (_arriveAnim == null) _arriveAnim = GetComponentInChildren<Animator>();
            Animator a = _arriveAnim;
            if (a == null || !a.enabled || !a.isInitialized) return false;
            AnimatorStateInfo st = a.GetCurrentAnimatorStateInfo(0);
            if (!st.IsTag("away"))
                return a.IsInTransition(0) && a.GetNextAnimatorStateInfo(0).IsTag("away");
            return true;
        }

        internal static float OutUp = 1f, OutBack = 2f;

        void ArriveFlight(Vector3 pos, Quaternion rot, Vector3 vel)
        {
            ArriveFlight(pos, rot, vel, false);
        }

        /// <summary>
        /// Ends any arc and hands the arrival to the motor as air mode 1 at the given pose. From
        /// then on AirStep homes it to the seat. Body.Airborne is called only when Launch succeeds
        /// and the raven was not starting from still.
        /// </summary>
        void ArriveFlight(Vector3 pos, Quaternion rot, Vector3 vel, bool fromStill)
        {
            _arriveStart = -1f;
            _arriveFar = Player != null ? Vector3.Distance(pos, Player.transform.position) : 0f;
            Animator a = _arriveAnim != null ? _arriveAnim : GetComponentInChildren<Animator>();
            // Stores the current animator state so Life can continue the pose under the motor.
            if (a != null && a.enabled && a.isInitialized) Life.PendingState = a.GetCurrentAnimatorStateInfo(0).fullPathHash;
            AnimDirector.Take(gameObject, RavenAct.Arrive, this, "fly-in: the motor");
            transform.position = pos;
            transform.rotation = rot;
            _airMode = 1;
            _airSince = Time.time;
            _airPos = pos;
            _airTurn = rot;
            _homeSince = -1f;
            if (Motor.Launch(vel, "приліт", 1f) && !fromStill) Motor.Body.Airborne();
        }

        /// <summary>
        /// Runs after the animation update, so the bone position Place reads is this frame's final
        /// pose.
        /// </summary>
        internal void LateUpdate()
        {
            if (Player == null || Bone == null) return;
            long t0 = Perf.On ? Perf.Now : 0L;
            Place();
            // The outfit is redressed once, after the fly-in has completely finished.
            if (_redress && !Arriving)
            {
                _redress = false;
                Outfits.Redress(gameObject);
            }
            if (Perf.On) Perf.Add(t0, 1);
        }

        void Place()
        {
            // Keeps the appear smoke and audio muted during the window started by ArriveFrom.
            if (_quietSmoke != null) QuietSmoke();
            if (_landOn || _airMode != 0 || _arriveStart >= 0f) CalmSince = Time.time;
            Vector3 flat = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up);
            // When the player looks straight up or down, the flat forward vanishes; the frame is
            // skipped and the last pose is kept.
            if (flat.sqrMagnitude < 0.0001f) return;
            Quaternion facing = Quaternion.LookRotation(flat.normalized, Vector3.up);
            // Roll about the forward axis: positive MuninTilt for Munin, negative HuginTilt for
            // Hugin.
            float tilt = Munin ? Shoulder.MuninTilt : -Shoulder.HuginTilt;
            float yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            // When Life reports SitNew, it decides the yaw. Otherwise the yaw eases toward the
            // player's heading by the turn rate times deltaTime (clamped to 1), but only if it was
            // set within the last 3 frames; after a gap it snaps.
            if (Life != null && Life.SitNew) _bodyYaw = Life.SitYaw(yaw);
            else _bodyYaw = _bodyYawSet && Time.frameCount - _bodyYawFrame < 3
                ? Mathf.LerpAngle(_bodyYaw, yaw, Mathf.Clamp01(Time.deltaTime * (Munin ? Shoulder.TurnFollowMunin : Shoulder.TurnFollowHugin)))
                : yaw;
            _bodyYawSet = true;
            _bodyYawFrame = Time.frameCount;
            Quaternion ride = Ride();
            // Seat rotation is a fraction RideTilt of the chest sway, then body yaw, then the side
            // roll, then the fixed model correction.
            transform.rotation = Quaternion.Slerp(Quaternion.identity, ride, Shoulder.RideTilt) * Quaternion.Euler(0f, _bodyYaw, 0f)
                * Quaternion.AngleAxis(tilt, Vector3.forward) * Quaternion.Euler(Shoulder.Rotation);
            float big = Player != null ? Player.transform.localScale.x : 1f;
            Quaternion rideLift = RideGain(ride, Shoulder.RideLift);
            // The seat offset is turned by the sway scaled by RideLift, so the seat swings with
            // the upper body.
            transform.position = Bone.position + rideLift * Shoulder.SeatOff(Player, Munin);
            bool flying = _airMode != 0 || _arriveStart >= 0f;
            long t0 = Perf.On ? Perf.Now : 0L;
            // While flying, the lift target is 0, so the raven does not lift off a seat it is not
            // on.
            float want = flying ? 0f : ShoulderFit.Lift(Player, Munin, transform.position);
            if (Perf.On) Perf.Step("pin: ShoulderFit.Lift", t0);
            // The lift eases at 1 m/s while flying or landing and 0.6 m/s otherwise. Going from 0
            // to 0.12 at rest takes 0.2 s.
            _lift = _liftSet ? Mathf.MoveTowards(_lift, want, Time.deltaTime * (flying || _landOn ? 1f : 0.6f)) : want;
            _liftSet = true;
            transform.position += Vector3.up * (_lift - Shoulder.PerchDrop);
            // May pull the raven onto the forearm before SeatNow is recorded.
            ArmStep(big);
            SeatNow = transform.position;
            // PinNudge applies only to a raven that is sitting on the shoulder, not flying,
            // landing or on the arm.
            if (!flying && !_landOn && Life != null && ArmW <= 0f) transform.position += Life.PinNudge;
            if (Life != null)
            {
                long t1 = Perf.On ? Perf.Now : 0L;
                // True means the flight owns the transform this frame, so Life.Apply runs and
                // Place stops.
                bool air = AirStep(facing);
                if (Perf.On) Perf.Step("pin: AirStep", t1);
                if (air)
                {
                    long t2 = Perf.On ? Perf.Now : 0L;
                    Life.Apply();
                    if (Perf.On) Perf.Step("pin: Life.Apply (air)", t2);
                    return;
                }
            }
            if (_landOn && Life != null)
            {
                Quaternion seatRot = transform.rotation;
                if (_landFresh)
                {
                    // The start offset and turn are stored in seat space. Scaling the offset by 1
                    // - k then brings the raven into a seat that may itself be moving.
                    _landOff = Quaternion.Inverse(seatRot) * (_landFrom - transform.position);
                    _landTurn = Quaternion.Inverse(seatRot) * _landRot;
                    _landFresh = false;
                }
                float k;
                bool going = Life.StepLand(out k);
                // Meet fires once, on the first frame where the land progress reaches MeetAt
                // (0.8).
                if (!_met && k >= MeetAt)
                {
                    _met = true;
                    Meet();
                }
                transform.position += seatRot * (_landOff * (1f - k)) + facing * LandFix(Life.LandU);
                // The rotation finishes before the position: with LandTurnRate 1.4 it reaches the
                // seat rotation at k ≈ 0.71.
                transform.rotation = Quaternion.Slerp(seatRot * _landTurn, seatRot, Mathf.Clamp01(k * LandTurnRate));
                if (!going)
                {
                    _landOn = false;
                    // Animation control is released only when StepLand reports the landing
                    // finished.
                    AnimDirector.Release(gameObject, this);
                }
                return;
            }
            if (_settleStart >= 0f)
            {
                if (_settleFresh)
                {
                    _settleOff = _settleFrom - transform.position;
                    _settleFresh = false;
                    // The settle gets 0.35 s more per 180° of turn: a 90° difference turns a 0.3 s
                    // settle into 0.475 s.
                    _settleLen += Quaternion.Angle(_settleRot, transform.rotation) / 180f * 0.35f;
                }
                float s = (Time.time - _settleStart) / _settleLen;
                if (s >= 1f)
                {
                    _settleStart = -1f;
                    // Release is skipped when a landing has started in the meantime, because the
                    // landing owns the animation.
                    if (!_landOn) AnimDirector.Release(gameObject, this);
                }
                else
                {
                    // Smoothstep easing: s = 0.25 gives e ≈ 0.156, and s = 0.5 gives e = 0.5.
                    // Unlike the land branch, the settle falls through to the later steps.
                    float e = s * s * (3f - 2f * s);
                    transform.position += _settleOff * (1f - e);
                    transform.rotation = Quaternion.Slerp(_settleRot, transform.rotation, e);
                }
            }
            if (_arriveStart >= 0f && _arriveWaiting)
            {
                if (Time.time < _arriveStart)
                {
                    transform.position = _from;
                    if (_hidden != null)
                    {
                        // Any renderer switched on since the fly-in hid the raven is hidden and
                        // recorded too, so it is restored together with the rest.
                        GetComponentsInChildren<Renderer>(true, Pieces);
                        foreach (Renderer r in Pieces)
                            if (r.enabled) { r.enabled = false; _hidden.Add(r); }
                        Pieces.Clear();
                    }
                    return;
                }
                // Start of the visible arc: reveal, puff at the start, let appear effects play for
                // the arc plus 1.5 s, and put the animator on its perch state.
                _arriveWaiting = false;
                ArriveHide(false);
                Raven tmpl = Shoulder.Template(Munin);
                if (tmpl != null && tmpl.m_despawnEffect != null)
                    RavenFx.Own(tmpl.m_despawnEffect, _from, Quaternion.identity, null, 0.7f, -1);
                AppearMute.Allow(gameObject, _arriveLen + 1.5f);
                Shoulder.Perch(GetComponentInChildren<Animator>(), true);
                // Resetting the start to now makes the arc progress begin at 0 instead of counting
                // the waiting time.
                _arriveStart = Time.time;
                _arcPrev = _from;
            }
            if (_arriveStart >= 0f)
            {
                float u = (Time.time - _arriveStart) / _arriveLen;
                if (u >= 1f)
                {
                    _arriveStart = -1f;
                    if (!_landOn) AnimDirector.Release(gameObject, this);
                }
                else
                {
                    // Ease-out: at u = 0.5, v = 0.75, so most of the distance is covered early.
                    float v = 1f - (1f - u) * (1f - u);
                    // The seat is this frame's freshly computed seat pose, so the arc ends on a
                    // player who keeps moving.
                    Vector3 seat = transform.position;
                    // A sine hump adds height, peaking at _arriveArc when v = 0.5 and zero at both
                    // ends.
                    Vector3 at = Vector3.Lerp(_from, seat, v) + Vector3.up * Mathf.Sin(v * Mathf.PI) * _arriveArc;
                    Vector3 heading = Vector3.ProjectOnPlane(seat - at, Vector3.up);
                    // The facing is updated only while the seat is more than 2 cm away
                    // horizontally, which avoids an unstable look direction at the end.
                    if (heading.sqrMagnitude > 0.0004f)
                        transform.rotation = Quaternion.LookRotation(heading.normalized, Vector3.up) * Quaternion.Euler(Shoulder.Rotation);
                    transform.position = at;
                    if (Life != null) Life.HoldPerchRoots();
                    // Finite-difference velocity of the arc. It becomes the launch velocity at
                    // handover, so the motor continues the same motion.
                    Vector3 arcVel = Time.deltaTime > 0f ? (at - _arcPrev) / Time.deltaTime : Vector3.zero;
                    _arcPrev = at;
                    float since = Time.time - _arriveStart;
                    // With the default values the handover happens between 0.3 and 1 s, which is
                    // shorter than any arc Arrive produces, so the motor normally finishes the
                    // approach.
                    if (Life != null && since >= ArriveWake && (!StillHidden() || since >= ArriveWakeMax))
                        ArriveFlight(at, transform.rotation, arcVel);
                    return;
                }
            }
            // Reached when sitting, on the arm, settling, or after an arc ends. Life then animates
            // the raven on top of this pose.
            if (Life != null)
            {
                long t3 = Perf.On ? Perf.Now : 0L;
                Life.Apply();
                if (Perf.On) Perf.Step("pin: Life.Apply", t3);
            }
        }

        /// <summary>
        /// Triggers the player's "shoulder_meet_" gesture at the moment the landing meets the
        /// shoulder.
        /// </summary>
        void Meet()
        {
            if (Player != null) BodyClips.Gesture(Player, Munin, "shoulder_meet_");
        }

        /// <summary>
        /// Blends the raven between the shoulder seat and a forearm perch according to ArmPerch
        /// flags. It also crosses to the other arm, turns to face across the arm or toward the
        /// head, and hops while changing.
        /// </summary>
        void ArmStep(float big)
        {
            if (Time.time >= _armCheck)
            {
                _armCheck = Time.time + 0.1f;
                _armBits = ArmPerch.Bits(Player);
            }
            // Flag 1 asks for the arm perch. Flag 4 only starts or clears the StagedSeen time.
            bool onArm = (_armBits & ArmPerch.Bit(Munin, 1)) != 0;
            if ((_armBits & ArmPerch.Bit(Munin, 4)) == 0) StagedSeen = -1f;
            else if (StagedSeen < 0f) StagedSeen = Time.time;
            float was = ArmW;
            // ArmW moves over HopSeconds (at least 0.05 s) in either direction.
            ArmW = Mathf.MoveTowards(ArmW, onArm ? 1f : 0f, Time.deltaTime / Mathf.Max(0.05f, ArmPerch.HopSeconds));
            if (ArmW >= 1f && was < 1f) ArmFullAt = Time.time;
            // A flap is played only on the grounded raven, at the moment it leaves the shoulder
            // (ArmW rises from 0) or leaves the arm (ArmW falls from 1).
            if (Life != null && !InAir && (was <= 0f && ArmW > 0f || was >= 1f && ArmW < 1f))
                Life.Flap(ArmPerch.HopSeconds * 0.8f);
            bool otherArm = (_armBits & ArmPerch.Bit(Munin, 64)) != 0;
            // The crossing to the other arm (flag 64) takes 1.6 times the hop time.
            _armSide = Mathf.MoveTowards(_armSide, otherArm ? 1f : 0f, Time.deltaTime / Mathf.Max(0.05f, ArmPerch.HopSeconds * 1.6f));
            if (Life != null) Life.ArmLevel = ArmW * ArmW * (3f - 2f * ArmW);
            // Off the arm, the look and side blends reset, so the next perch starts on the raven's
            // own arm facing forward.
            if (ArmW <= 0f)
            {
                _armLook = 0f;
                _armSide = 0f;
                if (Life != null) Life.ArmHand = null;
                return;
            }
            // Without all four arm bones the arm perch is cancelled for this frame.
            if (!ArmBones())
            {
                ArmW = 0f;
                return;
            }
            if (Life != null) Life.ArmHand = _armSide < 0.5f ? _handO : _hand;
            float w = ArmW * ArmW * (3f - 2f * ArmW);
            float side = _armSide * _armSide * (3f - 2f * _armSide);
            // The perch sits a fraction Along of the way from the forearm bone to the hand.
            Vector3 perch = Vector3.Lerp(_fore.position, _hand.position, ArmPerch.Along);
            if (_armSide > 0f)
                perch = Vector3.Lerp(perch, Vector3.Lerp(_foreO.position, _handO.position, ArmPerch.Along), side)
                    + Vector3.up * (Mathf.Sin(_armSide * Mathf.PI) * ArmPerch.HopUp * 1.5f * big);
            perch += Vector3.up * (ArmPerch.SeatUp * big);
            // A yaw offset that flips sign from one arm to the other. Left is read from the bone
            // name in ArmBones.
            float yaw = _bodyYaw + Mathf.Lerp(_armLeft ? -ArmPerch.Yaw : ArmPerch.Yaw, _armLeft ? ArmPerch.Yaw : -ArmPerch.Yaw, side);
            Vector3 along = Vector3.Lerp(_hand.position - _fore.position, _handO.position - _foreO.position, side);
            along.y = 0f;
            if (ArmPerch.Across > 0f && along.sqrMagnitude > 0.0001f)
            {
                // Of the two horizontal perpendiculars to the forearm, the one pointing toward the
                // player is used, and the yaw moves toward it by the Across fraction.
                Vector3 across = Vector3.Cross(Vector3.up, along);
                Vector3 toPlayer = Player.transform.position - perch;
                toPlayer.y = 0f;
                if (Vector3.Dot(across, toPlayer) < 0f) across = -across;
                yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(across.x, across.z) * Mathf.Rad2Deg, ArmPerch.Across);
            }
            bool look = (_armBits & ArmPerch.Bit(Munin, 16)) != 0;
            // Flag 16 turns the raven toward the player's head. The blend takes 0.4 s each way.
            _armLook = Mathf.MoveTowards(_armLook, look ? 1f : 0f, Time.deltaTime * 2.5f);
            if (_armLook > 0f)
            {
                Vector3 toHead = Player.GetHeadPoint() - perch;
                toHead.y = 0f;
                if (toHead.sqrMagnitude > 0.0001f)
                    yaw = Mathf.LerpAngle(yaw, Mathf.Atan2(toHead.x, toHead.z) * Mathf.Rad2Deg, _armLook * _armLook * (3f - 2f * _armLook));
            }
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(Shoulder.Rotation);
            // A hop arc peaks at ArmW = 0.5 and is zero on the shoulder and fully on the arm.
            float hop = Mathf.Sin(ArmW * Mathf.PI) * ArmPerch.HopUp * big;
            transform.position = Vector3.Lerp(transform.position, perch, w) + Vector3.up * hop;
            transform.rotation = Quaternion.Slerp(transform.rotation, turn, w);
        }

        /// <summary>
        /// The bones are cached once all four are found; until then the lookup repeats on every
        /// call. The bone name decides which arm counts as the raven's own.
        /// </summary>
        bool ArmBones()
        {
            if (_fore != null && _hand != null && _foreO != null && _handO != null) return true;
            _armLeft = Bone != null && Bone.name.StartsWith("Left");
            _fore = BodyClips.SkeletonBone(Player, null, _armLeft ? "LeftForeArm" : "RightForeArm");
            _hand = BodyClips.SkeletonBone(Player, null, _armLeft ? "LeftHand" : "RightHand");
            _foreO = BodyClips.SkeletonBone(Player, null, _armLeft ? "RightForeArm" : "LeftForeArm");
            _handO = BodyClips.SkeletonBone(Player, null, _armLeft ? "RightHand" : "LeftHand");
            return _fore != null && _hand != null && _foreO != null && _handO != null;
        }

        /// <summary>
        /// Scales a rotation's angle by k while keeping its axis, taking the short way round. For
        /// example, 200° becomes -160° first, and 20° with k = 0.5 gives 10°.
        /// </summary>
        static Quaternion RideGain(Quaternion q, float k)
        {
            float angle;
            Vector3 axis;
            q.ToAngleAxis(out angle, out axis);
            if (angle > 180f) angle -= 360f;
            if (Mathf.Abs(angle) < 0.001f) return Quaternion.identity;
            return Quaternion.AngleAxis(angle * k, axis);
        }

        // The raven's bone rotation relative to the player's upper chest, eased
        // toward a slowly following rest and capped softly at Shoulder.RideMax.
        Quaternion Ride()
        {
            if (Bone == null || Player == null) return Quaternion.identity;
            // The cached chest is checked once per second and dropped if it no longer belongs to
            // the player, for example after a rebuilt model.
            if (_chest != null && Time.time >= _chestCheck)
            {
                _chestCheck = Time.time + 1f;
                if (!_chest.IsChildOf(Player.transform)) _chest = null;
            }
            if (_chest == null)
            {
                Animator anim = Player.GetComponentInChildren<Animator>();
                _chest = BodyClips.SkeletonBone(Player, anim != null ? anim.transform : Player.transform, "Spine2");
            }
            if (_chest == null) return Quaternion.identity;
            Quaternion local = Quaternion.Inverse(_chest.rotation) * Bone.rotation;
            float dt = Time.deltaTime;
            // On the first call, or with no elapsed time, the rest is taken as the current
            // rotation and no sway is returned.
            if (!_rideSet || dt <= 0f)
            {
                _rideRest = local;
                _rideSet = true;
                _rideNow = Quaternion.identity;
                return _rideNow;
            }
            // The rest follows the live rotation exponentially: after RideSettle seconds it has
            // covered about 63 % of the gap.
            _rideRest = Quaternion.Slerp(_rideRest, local, 1f - Mathf.Exp(-dt / Shoulder.RideSettle));
            // The deviation from rest, expressed in world space so that the seat can be rotated by
            // it.
            Quaternion off = _chest.rotation * (local * Quaternion.Inverse(_rideRest)) * Quaternion.Inverse(_chest.rotation);
            float angle;
            Vector3 axis;
            off.ToAngleAxis(out angle, out axis);
            if (angle > 180f) angle -= 360f;
            // A soft cap via tanh: with RideMax 20, a 20° deviation gives about 15.2° and a 60°
            // deviation about 19.9°, never more than RideMax.
            float capped = Shoulder.RideMax * (float)System.Math.Tanh(angle / Shoulder.RideMax);
            Quaternion target = Mathf.Abs(angle) < 0.01f ? Quaternion.identity : Quaternion.AngleAxis(capped, axis);
            // The output eases toward the capped sway at rate RideFollow. RideAngle reports the
            // capped target, not the eased value.
            _rideNow = Quaternion.Slerp(_rideNow, target, 1f - Mathf.Exp(-dt * Shoulder.RideFollow));
            RideAngle = capped;
            return _rideNow;
        }

        /// <summary>
        /// Resets arm state so a re-enabled raven starts on the shoulder, and polls the arm flags
        /// on the next frame.
        /// </summary>
        void OnEnable()
        {
            CalmSince = Time.time;
            ArmW = 0f;
            _armSide = 0f;
            _armCheck = 0f;
        }

        /// <summary>
        /// Restores animator events, clears Life's ground pose values, resets the hover plan and
        /// drops any flight or landing, so a disabled raven leaves nothing half-running.
        /// </summary>
        void OnDisable()
        {
            if (_quietAnim != null)
            {
                _quietAnim.fireEvents = true;
                _quietAnim = null;
            }
            if (Life != null)
            {
                Life.OnFloor = false;
                Life.GroundCrouch = 0f;
                Life.GroundLiftL = Life.GroundLiftR = 0f;
            }
            _hover.Begin();
            if (_airMode != 0 && Life != null) Life.Hovering = false;
            _airMode = 0;
            _landOn = false;
        }

        /// <summary>
        /// Maps an order number to its plan: 1, 2, 3 and 14 to 17 have fixed plans, and every other
        /// number indexes the trick table.
        /// </summary>
        FlightPlan OrderPlan(int o)
        {
            if (o == 1) return _follow;
            if (o == 2) return _circle;
            if (o == 3) return _orderScout;
            if (o == 14) return _chase;
            if (o == 15) return _fetch;
            if (o == 16) return _ship;
            if (o == 17) return _beast;
            return _tricks[o];
        }

        /// <summary>
        /// Maps an outing number to its plan. Any number other than 1, 6, 7 and 8 flies the circle
        /// plan.
        /// </summary>
        FlightPlan OutPlan(int mode)
        {
            if (mode == 8) return _fish;
            if (mode == 7) return _hunt;
            if (mode == 6) return _scout;
            if (mode == 1) return _follow;
            return _circle;
        }

        /// <summary>
        /// Switches to the current order's plan, resets the outing and homing timers, takes the
        /// order's ring, and launches with a takeoff velocity built from the plan's aim and the
        /// player's velocity.
        /// </summary>
        void BeginOrder(Vector3 carry, Quaternion facing)
        {
            _ordMode = _ordNow;
            _outEnd = -1f;
            _homeSince = -1f;
            _airSince = Time.time;
            _outMode = 2;
            _ring = Orders.RingOf(Player, Munin);
            _clock0 = -1.0; // this sit's flight clock starts now
            FlightPlan p = OrderPlan(_ordMode);
            p.Begin();
            Motor.Launch(Motor.TakeoffVelocity(p.TakeoffAim(this, facing), carry, p.Name), p.Name, 1f);
        }

        internal float Ring { get { return _ring; } }
        double _clock0 = -1.0;
        /// <summary>
        /// Seconds measured from _clock0, which is set to the start of the current hour of the net
        /// clock when unset or when the net clock goes backwards. At 7300 s, _clock0 becomes 7200
        /// and Clock returns 100, so pins reading the same net clock within one hour get the same
        /// value.
        /// </summary>
        internal float Clock
        {
            get
            {
                double now = SitNet.Seconds; // net clock
                if (_clock0 < 0.0 || now < _clock0) _clock0 = System.Math.Floor(now / 3600.0) * 3600.0;
                return (float)(now - _clock0);
            }
        }

        internal int OutMode { get { return _outMode; } }
        /// <summary>
        /// Created lazily on first use and then reused.
        /// </summary>
        internal RavenMotor Motor
        {
            get
            {
                if (_motor == null) _motor = RavenMotor.Of(gameObject, Munin, Player);
                return _motor;
            }
        }

        /// <summary>
        /// Decides once per reset: if the player is moving faster than 2 m/s, the raven follows for
        /// FollowMin to FollowMax seconds; otherwise it does not follow. During that time it keeps
        /// following only while the speed stays above 1 m/s.
        /// </summary>
        bool Following(Vector3 carry)
        {
            float dist = carry.magnitude;
            if (_followUntil < 0f) _followUntil = dist > 2f ? Time.time + UnityEngine.Random.Range(FollowMin, FollowMax) : 0f;
            return Time.time < _followUntil && dist > 1f;
        }

        /// <summary>
        /// Runs one air frame and returns false when the raven is not flying, so Place goes on with
        /// the landing, settle or seat. Orders take priority over hovering and outings, and
        /// finished flights home to the seat and hand over to ComeBack.
        /// </summary>
        bool AirStep(Quaternion facing)
        {
            float dt = Time.deltaTime;
            Vector3 before = transform.position;
            Quaternion turn = transform.rotation;

            if (Time.time >= _hoverCheck)
            {
                // Hover is wanted while Shoulder.Hovering or Fireside.Down reports so. It is
                // polled every 0.25 s.
                _hoverCheck = Time.time + 0.25f;
                _hoverWant = Shoulder.Hovering(Player) || Fireside.Down(Player, Munin);
            }
            Vector3 vel = Player.GetVelocity();
            if (Time.time >= _outCheck)
            {
                _outCheck = Time.time + 0.25f;
                _outNow = Outing.Of(Player, Munin);
                _ordNow = Orders.Of(Player, Munin);
            }
            RavenMotor motor = Motor;
            // An order that arrives during a hover or an outing takes over at once. A grounded
            // hover first lifts off.
            if ((_airMode == 2 || _airMode == 3) && _ordNow != 0
                && AnimDirector.Take(gameObject, RavenAct.Command, this, "order: " + Orders.Names[_ordNow]))
            {
                if (_airMode == 2) _hover.TakeOff(motor, this, vel);
                _airMode = 4; // an order supersedes the hover dance and the outing
                long t10 = Perf.On ? Perf.Now : 0L;
                BeginOrder(vel, facing);
                if (Perf.On) Perf.Step("air: BeginOrder", t10);
            }
            if (_airMode == 0)
            {
                // A running arc counts as ending, so no new flight starts until it hands over.
                bool ending = _arriveStart >= 0f;
                // While ArmPerch asks the raven to wait, a pending order or outing does not launch
                // it.
                if ((_ordNow != 0 || _outNow != 0) && !_landOn && !ending && ArmPerch.Waiting(this)) return false;
                if (_ordNow != 0 && !_landOn && !ending
                    && AnimDirector.Take(gameObject, RavenAct.Command, this, "order: " + Orders.Names[_ordNow]))
                {
                    _airMode = 4;
                    _airPos = before;
                    _airTurn = turn;
                    long t10 = Perf.On ? Perf.Now : 0L;
                    BeginOrder(vel, facing);
                    if (Perf.On) Perf.Step("air: BeginOrder", t10);
                }
                else if (_hoverWant && !ending)
                {
                    // Hovering needs the Hover claim on the animation; if it is refused, the raven
                    // stays seated.
                    if (!AnimDirector.Take(gameObject, RavenAct.Hover, this, "dance")) return false;
                    _airMode = 2;
                    _airSince = Time.time;
                    _airPos = before;
                    _airTurn = turn;
                    _hover.Begin();
                    motor.Launch(motor.TakeoffVelocity(_hover.TakeoffAim(this, facing), vel, _hover.Name), _hover.Name, 1f);
                }
                else if (_outNow != 0 && !_landOn && !ending
                    && AnimDirector.Take(gameObject, RavenAct.Outing, this, _outNow == 1 ? "outing: along" : _outNow == 6 ? "outing: scouting" : "outing: circling"))
                {
                    _airMode = 3;
                    _airSince = Time.time;
                    _airPos = before;
                    _airTurn = turn;
                    _outMode = _outNow;
                    _outEnd = -1f;
                    _ring = Outing.RingOf(Player, Munin);
                    _clock0 = -1.0;
                    FlightPlan p = OutPlan(_outMode);
                    p.Begin();
                    motor.Launch(motor.TakeoffVelocity(p.TakeoffAim(this, facing), vel, p.Name), p.Name, 1f);
                }
                else return false;
            }
            // Restores the carried air pose over the seat pose Place wrote this frame.
            transform.position = _airPos;
            transform.rotation = _airTurn;
            if (motor.Body == null && !_hover.OnGround) motor.Launch(vel, "", 1f);
            // Too far from the player: snap back behind and above him.
            float far = _airMode == 1 ? Mathf.Max(FarAway, _arriveFar + 30f) : FarAway;
            Vector3 gap = _airPos - Player.transform.position;
            if (gap.sqrMagnitude > far * far)
            {
                Vector3 fwd = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up);
                Vector3 fl = fwd.normalized;
                // Snaps to 5 m above and 6 m behind the player and matches the player's velocity.
                _airPos = Player.transform.position + Vector3.up * 5f - fl * 6f;
                transform.position = _airPos;
                if (motor.Body != null) motor.Body.Vel = vel;
            }
            bool hovering = _hoverWant;
            // A hover request takes over a fly-in, a finished order with no figure left, or an
            // ended outing.
            if (hovering && (_airMode == 1 || (_airMode == 4 && _ordNow == 0 && !Finishing) || (_airMode == 3 && _outNow == 0)))
            {
                if (AnimDirector.Take(gameObject, RavenAct.Hover, this, "dance"))
                {
                    _airMode = 2;
                    _lingerUntil = -1f;
                    _homeSince = -1f;
                    _hoverEnd = -1f;
                    _followUntil = -1f;
                    _hover.Begin();
                    if (motor.Body != null) motor.Body.NewLeg();
                }
            }
            if (_airMode == 2 && hovering) _lingerUntil = -1f;
            else if (_airMode == 2 && _lingerUntil < 0f) _lingerUntil = Time.time + (Munin ? UnityEngine.Random.Range(0.3f, 1.4f) : UnityEngine.Random.Range(0f, 0.6f));
            bool lingering = _airMode == 2 && (hovering || Time.time < _lingerUntil);
            // The homing timer is held at -1 while the raven is still busy, so the 25 s limit
            // counts only time spent homing.
            if (lingering || _airMode == 3 && _outNow != 0 || _airMode == 4 && (_ordNow != 0 || Finishing)
                || (_airMode == 2 && _followUntil > Time.time)) _homeSince = -1f;
            // Once not lingering, a grounded hover or hover mode lifts off before homing or
            // trailing.
            if (!lingering && _hover.OnGround) _hover.TakeOff(motor, this, vel);
            else if (!lingering && _airMode == 2) _hover.TakeOff(motor, this, vel);
            if (lingering)
            {
                _hoverEnd = -1f;
                _followUntil = -1f;
                motor.SetPlan(_hover.Name);
                long t13 = Perf.On ? Perf.Now : 0L;
                _hover.Step(motor, this, facing, vel, dt);
                if (Perf.On) Perf.Step("air: _hover.Step", t13);
            }
            else if (_airMode == 4 && (_ordNow != 0 || Finishing))
            {
                // A trick that is mid-figure is not interrupted by a different order; the switch
                // waits until the figure ends.
                bool fin = Orders.IsTrick(_ordMode) && _tricks[_ordMode] != null && _tricks[_ordMode].InFigure;
                if (_ordNow != 0 && _ordNow != _ordMode && !fin)
                {
                    _ordMode = _ordNow;
                    _outEnd = -1f;
                    OrderPlan(_ordMode).Begin();
                }
                FlightPlan q = OrderPlan(_ordMode);
                motor.SetPlan(q.Name);
                long t12 = Perf.On ? Perf.Now : 0L;
                q.Step(motor, this, facing, vel, dt);
                if (Perf.On) Perf.Step("air: plan.Step", t12);
            }
            else if (_airMode == 3 && _outNow != 0)
            {
                FlightPlan q = OutPlan(_outMode);
                motor.SetPlan(q.Name);
                long t12 = Perf.On ? Perf.Now : 0L;
                q.Step(motor, this, facing, vel, dt);
                if (Perf.On) Perf.Step("air: plan.Step", t12);
            }
            else if (_airMode == 2 && Following(vel))
            {
                motor.SetPlan(_trail.Name);
                long t13 = Perf.On ? Perf.Now : 0L;
                _trail.Step(motor, this, facing, vel, dt);
                if (Perf.On) Perf.Step("air: _trail.Step", t13);
            }
            else
            {
                // Homing starts here. ArmPerch is told only when the raven returns from an outing
                // or an order.
                if (_homeSince < 0f) { _homeSince = Time.time; if (_airMode == 3 || _airMode == 4) ArmPerch.Homing(this); }
                // Returning from a hover first flies to a point 0.7 m behind and 0.5 m above the
                // seat, for at most 1.5 s, and then marks the final leg.
                bool finishing = _airMode == 2 && !motor.Body.Final;
                Vector3 endpoint = Vector3.zero;
                if (finishing)
                {
                    if (_hoverEnd < 0f) _hoverEnd = Time.time;
                    Vector3 fwd = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized;
                    endpoint = before - fwd * 0.7f + Vector3.up * 0.5f;
                    if (Time.time - _hoverEnd > 1.5f) { motor.Body.MarkFinal(); finishing = false; }
                }
                if (_airMode == 3 || _airMode == 4) { if (_outEnd < 0f) _outEnd = Time.time; }
                // Homing speed is based on 7 m/s after outings and orders and on FlyInSpeed during
                // a fly-in, each given the time since homing or flight began; a hover returns at a
                // flat 4 m/s.
                float speed = _airMode == 3 || _airMode == 4 ? motor.Body.HomeSpeed(7f, vel, Time.time - _outEnd)
                    : _airMode == 1 ? motor.Body.HomeSpeed(FlyInSpeed, vel, Time.time - _airSince)
                    : 4f;
                // The raven lands when Home reports arrival, when the motor is stuck, or after 25
                // s of homing. A fly-in gets an extra arrival distance / 7 s, so 70 m adds 10 s.
                if (motor.Home(before, Player, speed, dt, false, _ring, finishing, endpoint) || motor.Stuck || Time.time - _homeSince > 25f + (_airMode == 1 ? _arriveFar / 7f : 0f))
                {
                    if (ShoulderLife.LogLandings && ReferenceEquals(Player, Player.m_localPlayer) && Plugin.Instance != null)
                        Plugin.Instance.Log("Landing (pin " + _airMode + "): facing " + Mathf.RoundToInt(motor.Body.YawOff(Player.transform.forward)) + "° off the owner's way, " + Mathf.RoundToInt(Vector3.Distance(transform.position, before) * 100f) + " cm from the seat, speed " + motor.Body.Speed.ToString("0.0"));
                    Vector3 floorPos = transform.position;
                    Quaternion floorRot = transform.rotation;
                    // Only for the local player, after more than TiredAfter seconds of outing or
                    // order: with TiredChance (70 %) the sit director gets a wish lasting 0.6 to
                    // 1.4 s.
                    if ((_airMode == 3 || _airMode == 4) && Time.time - _airSince > TiredAfter && Life != null && Life.SitNew && ReferenceEquals(Player, Player.m_localPlayer) && UnityEngine.Random.value < TiredChance)
                        Life.SitDirectorNow.Want("Захекався", UnityEngine.Random.Range(0.6f, 1.4f), 6f);
                    _airMode = 0;
                    _homeSince = -1f;
                    // Puts the transform back on the seat pose before ComeBack, so a landing or
                    // settle it starts works from the seat in this same Place call.
                    transform.position = before;
                    transform.rotation = turn;
                    ComeBack(floorPos, floorRot);
                    return false;
                }
            }
            // Stores the pose the plan produced, for the next frame.
            _airPos = transform.position;
            _airTurn = transform.rotation;
            return true;
        }

        // The hover point over the player's shoulder, following his facing,
        // with a slow bob and a sideways drift.
        internal Vector3 HoverPoint(Quaternion facing)
        {
            float fy = Player.transform.position.y + 1.55f * Player.transform.localScale.y;
            float growth = Life != null ? Shoulder.SizeFor(Life.Level) : 1f;
            float inward = Mathf.Lerp(HoverSide, HoverSideTop, Mathf.InverseLerp(Mathf.Clamp(Shoulder.SmallestShare, 0.1f, 1f), 1f, growth));
            Vector3 focus = facing * new Vector3((Munin ? -inward : inward), 0f, -0.05f);
            // the two ravens drift out of phase
            float ph = Munin ? 2.1f : 0f;
            // Two sines are summed, the second 1.73 times faster at 40 % amplitude, so with
            // DriftUp 0.12 the bob stays within ±0.168 m. Munin's phase is shifted by 2.1 rad.
            float bob = Mathf.Sin(Time.time * DriftHz * Mathf.PI * 2f + ph) * DriftUp
                      + Mathf.Sin(Time.time * DriftHz * 1.73f * Mathf.PI * 2f + ph * 1.7f) * DriftUp * 0.4f;
            // The sideways and fore-aft sway uses its own frequencies (0.61 and 0.83 times
            // DriftHz), so the path does not repeat quickly.
            Vector3 sway = facing * new Vector3(Mathf.Sin(Time.time * DriftHz * 0.61f * Mathf.PI * 2f + ph) * DriftSide,
                0f, Mathf.Sin(Time.time * DriftHz * 0.83f * Mathf.PI * 2f + ph * 0.5f) * DriftSide);
            return new Vector3(Player.transform.position.x, fy + HoverHeight + bob, Player.transform.position.z)
                + focus + sway;
        }

        // How the raven moves while it stays:
        internal static float HoverHeight = 0.65f, HoverSide = 0.72f, HoverSideTop = 0.95f, DriftUp = 0.12f, DriftSide = 0.06f, DriftHz = 0.35f;
        /// <summary>
        /// Land progress at which Meet fires, and the seconds of outing or order after which a
        /// landing may count as tired.
        /// </summary>
        internal static float MeetAt = 0.8f;
        internal static float TiredAfter = 25f;
        internal static float TiredChance = 0.7f;
        /// <summary>
        /// Airborne distance from the player beyond which AirStep snaps the raven back.
        /// </summary>
        internal static float FarAway = 150f;
        internal static float ScoutAhead = 24f;
        internal static float ScoutUp = 5f;
        internal static float FollowMin = 2.5f;
        internal static float FollowMax = 4f;
        internal static float FollowUp = 0.35f;
        internal static float FollowBack = 0.9f;

        /// <summary>
        /// Builds 18 slots for order numbers 0 to 17. Only trick numbers get a plan; the others
        /// stay null.
        /// </summary>
        static TrickPlan[] MakeTricks()
        {
            TrickPlan[] arr = new TrickPlan[18];
            for (int i = 0; i < 18; i++)
                if (Orders.IsTrick(i)) arr[i] = new TrickPlan(i);
            return arr;
        }
        /// <summary>
        /// True after a trick order is withdrawn while its figure is still running. The order
        /// branch keeps flying it until InFigure turns false.
        /// </summary>
        bool Finishing { get { return _airMode == 4 && _ordNow == 0 && Orders.IsTrick(_ordMode) && _tricks[_ordMode] != null && _tricks[_ordMode].InFigure; } }
        /// <summary>
        /// Remaining figure amount of the active trick. It is 0 outside order mode, for orders that
        /// are not tricks, or when the slot is empty.
        /// </summary>
        internal float FigureLeft { get { return _airMode != 4 || !Orders.IsTrick(_ordMode) || _tricks[_ordMode] == null ? 0f : _tricks[_ordMode].Left; } }
    }
}
