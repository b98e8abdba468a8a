/*
 * Animates a raven sitting on a perch. Update runs Live every frame. Live ticks bathing and, every
 * half second, scans for players and monsters to decide whether the bird is active, asleep,
 * alarmed or looking at something, and starts scripted moments. Apply is called separately with a
 * side axis; it moves the bird and layers sitting, turning, sidling, walking, bathing, spine,
 * wing, head and beak motion onto the found bones. Most timers are Time.time stamps where a
 * negative value means idle. Dice hashes owner, kind, seat, channel and a time slot, so the same
 * inputs always give the same roll. The ISitBird members let a SitDirector read mood and timing,
 * find a partner and play clips.
 */
using UnityEngine;
using System.Collections.Generic;

namespace WeldaVex {
    /// <summary>
    /// Private fields hold per-bird state shared between Live and Apply. The internal fields are
    /// set by other code that places the bird on a perch seat.
    /// </summary>
    internal class PerchLife : MonoBehaviour, ISitBird {
        /// <summary>
        /// Start time of the current bath, or -1 when not bathing. BathW, BathTick, Legs and
        /// WaveLift all test it.
        /// </summary>
        private float _bathFrom = -1f;
        private float _bathLen;
        private float _nextSplash;
        private float _nextDip;
        private float _nextRing;
        private float _nextSpray;
        /// <summary>
        /// Legs paddle while Time.time is below this. Legs pushes it 3 s ahead on every call during
        /// a bath, so paddling fades out only after the bath ends.
        /// </summary>
        private float _paddleUntil = -1f;
        private float _legsW;
        private RavenSkeleton _skel;
        private bool _skelLooked;
        private float _sitBusyUntil;
        private readonly SitDirector _sitDir = new SitDirector();
        private readonly SitPoser _poser = new SitPoser();
        private Player _ownerNow;
        private float _ownerAt = -1f;
        /// <summary>
        /// Second slot of the last StandUp roll and of the last real stand. The very low start
        /// keeps the rest gap from blocking the first stand.
        /// </summary>
        private long _standSec = -1;
        private long _standLast = -100000;

        internal bool Munin;
        internal int Level = 1;
        internal long Owner;
        internal PerchView View;
        internal int Seat;
        internal int VoiceCode = -1;
        internal int Timbre = -1;
        internal PerchPose Pose;
        internal string CharId = "";
        /// <summary>
        /// Time of the last ISitBird act. The -999 start lets BirdMayDo allow an act straight away.
        /// </summary>
        private float _lastAny = -999f;

        private PerchLife.Bone _neck, _jaw, _spine, _wingL, _wingR, _handL, _handR, _tail; private bool _found;
        private PerchLife.Bone[] _all;
        /// <summary>
        /// Current one-shot act (shake or step), with its start and length. _stepX is the current
        /// sideways foot offset along the perch; a Step walks it from _stepFrom to _stepWant.
        /// </summary>
        private PerchLife.Act _act = PerchLife.Act.None; private float _actAt, _actLen; private float _stepX, _stepWant, _stepFrom;
        private float _sidleNow, _sidleWant;
        /// <summary>
        /// Gait works as three parallel lists built by Gait. _gEnd holds cumulative step end times
        /// measured from _gStart, _gAt the position reached at each end, and _gHop whether that
        /// step is a hop.
        /// </summary>
        private int _walkSteps = 2; private int _sidleSeed; private float _sidleUntil = -1f; private readonly List<float> _gEnd = new List<float>(), _gAt = new List<float>(); private readonly List<bool> _gHop = new List<bool>(); private float _gStart, _gFrom;
        private float _sidleTurn = 30f; private float _walkLift = 0.7f; private float _sidleWings; private bool _sidleBack; private float _sidleYaw;
        /// <summary>
        /// _sleepSide picks which way the sleeping head turns. _peekSec and _peekEnd are second
        /// slots used to roll and time short peeks while asleep.
        /// </summary>
        private float _sleepW, _sleepSide = 1f; private long _peekSec = -1; private long _peekEnd = -1; private long _glanceSec = -1; private long _cawSec = -1;
        private float _peckFrom = -1f;
        /// <summary>
        /// Saccade drives awake head motion; _jawLen is the length in seconds of one beak clack.
        /// </summary>
        private readonly Saccade _sac = new Saccade(); private float _jawLen = 0.3f;

        private bool _active; private float _nextScan; private bool _asleep; private bool _ownerWasNear;
        private Transform _look; private float _peckLen; private Vector3 _glance; private long _lookEnd;
        private Character _foe; private Player _stranger;
        private float _yaw, _pitch, _yawMid, _pitchMid;
        private float _jawUntil, _puff, _warm, _warmWant, _warmAt, _lookUp; private Transform _lookWas;
        private float _wakeUntil; private Player _strangerWas;
        private float _sitWant = 1f; private float _standUntil = -1f;
        private float _crouchWant, _turnAt = -1f, _turnSign = 1f, _turnWings, _turnHead; private bool _preview;
        internal bool Stage;
        private Transform _wallFace; private bool _wallFront; private float _wallCheckAt;
        private float _faceCheckAt = -1f; private float _speakUntil = -1f;
        private float _landSayAt = -1f;
        /// <summary>
        /// Shake frequency, amplitude and body share. BirdPlay sets them for both flicks and
        /// shakes; _shBody 0 keeps a flick out of the spine and tail.
        /// </summary>
        private float _shHz = 8f, _shAmp = 1f, _shBody = 1f;
        /// <summary>
        /// Earliest Time.time for each kind of idle moment in Moments. Most are seeded on the first
        /// Moments call.
        /// </summary>
        private float _mCold, _mHeat, _mThunder, _mTuck, _mLookout, _mTurn, _mBored, _mHungry, _mNod, _mFoe;
        private float _drowseUntil; private float _thenAt; private bool _sleepy; private float _sleptAt = -1f;
        private bool _roof, _ash; private float _placeAt;
        private string _then;
        /// <summary>
        /// _ownerGoneAt starts far in the past, so the first greeting already counts as a long
        /// absence in Welcome.
        /// </summary>
        private float _bornAt = -1f; private float _ownerGoneAt = -1000f;
        private int _mDawnDay = -1;
        private WaterVolume _wave; private float _waveStart, _waveFloor; private bool _waveCalm;

        /// <summary>
        /// Repeat calls within 1.5 s of a bath start are ignored. The length is at least 2 s. The
        /// first splash is due after 0.2 s and the first dip after 0.8 s. Without a ZoneSystem the
        /// ground is taken as -10000, which makes the wave floor so low that it never limits
        /// WaveLift.
        /// </summary>
        internal void Bathe(float seconds) {
            if (_bathFrom >= 0 && Time.time - _bathFrom < 1.5f) return;
            _bathFrom = Time.time;
            _bathLen = Mathf.Max(2f, seconds);
            _nextSplash = Time.time + 0.2f;
            _nextDip = Time.time + 0.8f;
            WaveBegin(ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : -10000f);
        }

        /// <summary>
        /// Tunable bath motion: wing flap angle and rate, spine crouch and shiver, and mean gaps
        /// between splashes and dips.
        /// </summary>
        internal static float BathFlapDeg = 55f, BathFlapHz = 5.5f, BathCrouch = 12f, BathShiver = 3f, BathSplashEvery = 1.55f, BathDipEvery = 1.6f;
        internal static float PaddleHz = 1.4f;
        /// <summary>
        /// Per-joint leg paddling: a fixed offset (0) plus a sine of amplitude A. The Lag values
        /// are delays in seconds, turned into a phase by multiplying with the angular rate in
        /// Paddle.
        /// </summary>
        internal static float PadHip0 = 10f, PadHipA = 10f,
            PadKnee0 = -20f, PadKneeA = 14f, PadKneeLag = 0.15f,
            PadAnkle0 = 30f, PadAnkleA = 28f, PadAnkleLag = 0.3f,
            PadToes0 = 15f, PadToesA = 30f;

        /// <summary>
        /// Bath weight from 0 to 1. It rises over the first 0.25 s and falls over the last 0.5 s.
        /// With a 2 s bath, t=0.1 gives min(0.4, 3.8)=0.4 and t=1.8 gives min(7.2, 0.4)=0.4.
        /// </summary>
        private float BathW() {
            if (_bathFrom < 0f) return 0f;
            float t = Time.time - _bathFrom;
            if (t >= _bathLen) return 0f;
            return Mathf.Clamp01(Mathf.Min(t / 0.25f, (_bathLen - t) / 0.5f));
        }

        /// <summary>
        /// Runs from Live every frame. When the bath time is used up it clears the bath and asks
        /// for a shake-off reaction. Otherwise it schedules ripples, spray, splashes and head dips,
        /// each on its own timer. Calm water gets slower, smaller rings and no spray or splashes.
        /// </summary>
        private void BathTick() {
            if (_bathFrom < 0f) return;
            float t = Time.time;
            if (t - _bathFrom >= _bathLen) {
                _bathFrom = -1f;
                if (Composes) _sitDir.React(this, "Обтрушується", 0.1f);
                return;
            }
            // Looks up the water face only when a ring or spray is due. The visual effects
            // themselves are shown only when the local player is within 100 m, but the timers
            // advance either way.
            if (t >= _nextRing || t >= _nextSpray) {
                Player pl = Player.m_localPlayer;
                bool near = pl != null && (pl.transform.position - transform.position).sqrMagnitude < 100f * 100f;
                Vector3 f = WaterFace(WaterFx.FaceAt(transform.position));
                if (t >= _nextRing) {
                    _nextRing = t + (_waveCalm ? Random.Range(1f, 1.6f) : Random.Range(0.5f, 0.85f));
                    if (near) WaterFx.Ring(f, _waveCalm ? Random.Range(0.5f, 0.7f) : Random.Range(0.8f, 1.1f));
                }
                if (t >= _nextSpray) {
                    _nextSpray = t + Random.Range(0.18f, 0.32f);
                    if (near && !_waveCalm) WaterFx.Spray(f, Random.Range(3, 7), 0.8f);
                }
            }
            if (t >= _nextSplash && !_waveCalm) {
                _nextSplash = t + BathSplashEvery * Random.Range(0.7f, 1.3f);
                WorldVisit.SplashSmall(transform.position, Random.value < 0.35f, false);
            }
            // A dip waits while an earlier peck is still running, so the peck is never restarted
            // halfway through.
            if (t >= _nextDip && _peckFrom < 0f) {
                _nextDip = t + BathDipEvery * Random.Range(0.7f, 1.4f);
                Peck(0.9f);
            }
        }

        /// <summary>
        /// Eases the paddle weight up at 4 per second (full in 0.25 s) and down at 1.5 per second
        /// (about 0.67 s). When it reaches zero it clears LegsFree and all eight LegAdd slots once,
        /// then returns.
        /// </summary>
        private void Legs() {
            if (Pose == null) return;
            if (_bathFrom >= 0f) _paddleUntil = Time.time + 3f;
            float want = Time.time < _paddleUntil ? 1f : 0f;
            _legsW = Mathf.MoveTowards(_legsW, want, Time.deltaTime * (want > _legsW ? 4f : 1.5f));
            if (_legsW <= 0f) {
                if (Pose.LegsFree > 0f) { Pose.LegsFree = 0f; System.Array.Clear(Pose.LegAdd, 0, 8); }
                return;
            }
            Pose.LegsFree = _legsW;
            Paddle(0, Time.time, _legsW);
            // The second leg writes slots 4 to 7 and runs half a cycle ahead, at 0.5/PaddleHz
            // seconds. With PaddleHz 1.4 that is about 0.36 s.
            Paddle(4, Time.time + 0.5f / PaddleHz, _legsW);
        }

        /// <summary>
        /// Writes hip, knee, ankle and toe angles into LegAdd slots from..from+3, all scaled by
        /// weight w. The toe term keeps only the positive half of -cos, so the toes curl during
        /// just half of each stroke. At w=1 and phase 0 the hip gets PadHip0, which is 10.
        /// </summary>
        private void Paddle(int from, float t, float w) {
            float a = t * PaddleHz * Mathf.PI * 2f, hz = PaddleHz * Mathf.PI * 2f;
            Pose.LegAdd[from] = w * (PadHip0 + PadHipA * Mathf.Sin(a));
            Pose.LegAdd[from + 1] = w * (PadKnee0 + PadKneeA * Mathf.Sin(a - PadKneeLag * hz));
            Pose.LegAdd[from + 2] = w * (PadAnkle0 + PadAnkleA * Mathf.Sin(a - PadAnkleLag * hz));
            Pose.LegAdd[from + 3] = w * (PadToes0 + PadToesA * Mathf.Max(0f, -Mathf.Cos(a - PadAnkleLag * hz)));
        }

        /// <summary>
        /// Legs runs before the weight test, so the legs can keep paddling after BathW has dropped
        /// to zero. The wings flap between 0 and BathFlapDeg using a sine remapped to 0..1. The
        /// spine crouches and shivers at 13 rad/s.
        /// </summary>
        private void BathPose(Vector3 up, Vector3 fwd, Vector3 side) {
            float w = BathW();
            Legs();
            if (w <= 0f) return;
            float hz = 0.5f + 0.5f * Mathf.Sin(Time.time * BathFlapHz * Mathf.PI * 2f);
            Wing(_wingL, _handL, BathFlapDeg * hz * w, up, fwd, 1f);
            Wing(_wingR, _handR, BathFlapDeg * hz * w, up, fwd, -1f);
            if (_spine != null)
                _spine.T.rotation = Quaternion.AngleAxis((BathCrouch + Mathf.Sin(Time.time * 13f) * BathShiver) * w, side) * _spine.T.rotation;
        }

        internal void JustLanded() {
            _landSayAt = Time.time + Random.Range(2f, 3.5f);
            _ownerWasNear = true;
            _faceCheckAt = Time.time + FaceCheckAfter;
            if (Pose != null) Pose.Sit = 0f;
            _sitWant = 0f;
            _standUntil = Time.time + Dice(21, Minute, StandAfterLandMin, StandAfterLandMax);
            _standLast = Second;
            Settle();
        }

        /// <summary>
        /// Per-frame sit and sleep easing, called from Apply. The animation rate drifts to 0 while
        /// asleep. The sleep weight takes 3 s to fill and 0.8 s to clear.
        /// </summary>
        private void SitStep(float dt) {
            if (Pose != null) Pose.Rate = Mathf.MoveTowards(Pose.Rate, _asleep ? 0f : 1f, dt * 0.7f);
            float was = _sleepW;
            _sleepW = Mathf.MoveTowards(_sleepW, _asleep ? 1f : 0f, dt / (_asleep ? 3f : 0.8f));
            if (was <= 0f && _sleepW > 0f)
                _sleepSide = ((Owner + Seat + (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0)) & 1L) == 0L ? -1f : 1f;
            if (_asleep) {
                long s = Second;
                if (s != _peekSec && s >= _peekEnd) {
                    _peekSec = s;
                    // Rolled at most once per second while not already peeking. The chance is
                    // 2/(25+50) ≈ 0.027, so peeks come about every 37.5 s on average. Dice(5)
                    // gives 1.2–2.5, which rounds to a peek of 1 or 2 seconds.
                    if (Dice(4, s) < 2f / (PeekMin + PeekMax)) _peekEnd = s + Mathf.RoundToInt(Dice(5, s, 1.2f, 2.5f));
                }
            }
            float want = _sitWant;
            // When the stand timer runs out the bird goes back to wanting to sit. The checks after
            // it decide priority: a foe forces standing, but being asleep is applied last and
            // wins.
            if (_standUntil >= 0f && Time.time >= _standUntil) { _standUntil = -1f; _sitWant = want = 1f; }
            if (_foe != null) want = 0f;
            if (_asleep) want = 1f;
            // SitSeconds is the time for a full sit or stand. The 0.05 floor keeps the divisor
            // from reaching zero.
            if (Pose != null) Pose.Sit = Mathf.MoveTowards(Pose.Sit, want, dt / Mathf.Max(0.05f, SitSeconds));
        }

        /// <summary>
        /// Looks for the skeleton only once. _skelLooked is set first, so a missing Animator or
        /// clips is not searched for again. A skeleton is made only when SitClips reports the
        /// Animator ready. Stage, a missing Pose or a neutral pose return false before any lookup.
        /// </summary>
        internal bool Composes { get {
            if (Stage || Pose == null || Pose.Neutral) return false;
            if (!_skelLooked) {
                _skelLooked = true;
                var anim = GetComponentInChildren<Animator>(true);
                if (anim != null && SitClips.Ready(anim)) { _skel = new RavenSkeleton(anim, Munin); _skel.Begin(); }
            }
            return _skel != null;
        } }
        /// <summary>
        /// Uses _skel directly, so callers must have seen Composes return true first. The rate
        /// combines Pose.Rate, which falls to 0 in sleep, with the director's multiplier.
        /// </summary>
        internal void ComposeStep() {
            _skel.Step(Time.deltaTime, Pose.Rate * _sitDir.RateMul, true);
        }
        internal SitDirector SitDirectorNow { get { return _sitDir; } }
        private float SitW { get { return Composes ? _sitDir.ActW : 0f; } }
        /// <summary>
        /// Returns the x value of the current run's pose for the given bone row, scaled by the sit
        /// weight, or 0 when nothing plays. Row 11 feeds crouch in TurnStep and row 10 feeds the
        /// beak in Apply.
        /// </summary>
        private float SitRow(int bone) {
            SitRun run = _sitDir.Run;
            float w = SitW;
            return run != null && w > 0f ? run.Pose(_sitDir.ActT, bone).x * w : 0f;
        }
        bool ISitBird.BirdMunin { get { return Munin; } }
        int ISitBird.BirdLevel { get { return Level; } }
        float ISitBird.BirdNerves { get { return Nerves; } }
        bool ISitBird.BirdAsleep { get { return _asleep; } }
        /// <summary>
        /// Counts as droopy while asleep, alarmed, turning or crouching.
        /// </summary>
        bool ISitBird.BirdDroopy { get { return _asleep || _foe != null || _turnAt >= 0f || _crouchWant > 0f; } }
        float ISitBird.BirdSpeed { get { return 0f; } }
        bool ISitBird.BirdOnPerch { get { return true; } }
        /// <summary>
        /// The owner lookup is cached for one second to avoid a PlayerOf search on every read.
        /// </summary>
        Player ISitBird.BirdOwner { get {
            if (Time.time >= _ownerAt) { _ownerAt = Time.time + 1f; _ownerNow = PerchView.PlayerOf(Owner); }
            return _ownerNow;
        } }
        bool ISitBird.BirdDecides { get { return View != null && View.Owner; } }
        bool ISitBird.BirdHears { get { return false; } }
        string ISitBird.BirdQuirk { get { return ""; } }
        /// <summary>
        /// Read access needs only a View. Write access also needs View.Owner; otherwise it returns
        /// null.
        /// </summary>
        ZDO ISitBird.BirdZdo(bool write) { return View == null || write && !View.Owner ? null : View.Zdo; }
        /// <summary>
        /// Seat is clamped into the four SeatKeys entries, so any seat beyond 3 shares the last
        /// key.
        /// </summary>
        int ISitBird.BirdKey { get { return SeatKeys[Mathf.Clamp(Seat, 0, SeatKeys.Length - 1)]; } }
        /// <summary>
        /// A neighbour counts as partner only if it composes, is awake and has no foe.
        /// </summary>
        ISitBird ISitBird.BirdPartner { get {
            Transform t = View != null ? View.Neighbour(Seat) : null;
            PerchLife p = t != null ? t.GetComponent<PerchLife>() : null;
            return p != null && p.Composes && !p._asleep && p._foe == null ? (ISitBird)p : null;
        } }
        SitDirector ISitBird.BirdDir { get { return _sitDir; } }
        bool ISitBird.BirdHasClip(SitClip k) { return _skel != null && _skel.Has(k); }
        float ISitBird.BirdClipLength(int clip) { return _skel != null && clip >= 0 ? _skel.Length((SitClip)clip) : 0f; }
        /// <summary>
        /// The rest gap is divided by Nerves. For example, a level 1 Hugin has Nerves 1.35, so it
        /// waits 14/1.35 ≈ 10.4 s after its last act, and also until the busy time ends.
        /// </summary>
        bool ISitBird.BirdMayDo() {
            return Time.time - _lastAny >= (Munin ? RestMunin : RestHugin) / Nerves && Time.time >= _sitBusyUntil;
        }
        void ISitBird.BirdDid(float seconds, bool reaction) {
            _lastAny = Time.time;
            _sitBusyUntil = Time.time + seconds;
        }
        void ISitBird.BirdMood(out bool alert, out bool drowsy) {
            alert = _foe != null; drowsy = _asleep;
        }
        /// <summary>
        /// Rolled at most once per second slot, and only while seated, not already standing, awake,
        /// foe-free and not turning. The rest gap is StandRest × 0.6 for Munin or × 1.3 for Hugin,
        /// divided by Nerves; a level 7 Hugin waits 90 × 1.3 / 0.8 ≈ 146 slots. A roll passes 16%
        /// of the time and then stands for StandMin–StandMax seconds.
        /// </summary>
        private void StandUp() {
            if (_sitWant < 1f || _standUntil >= 0f || _asleep || _foe != null || _turnAt >= 0f) return;
            long slot = Second;
            if (slot == _standSec || slot - _standLast < (long)(StandRest * (Munin ? 0.6f : 1.3f) / Nerves)) return;
            _standSec = slot;
            if (Dice(1, slot) > 0.16f) return;
            _standLast = slot;
            _sitWant = 0f;
            _standUntil = Time.time + Dice(2, slot, StandMin, StandMax);
        }
        /// <summary>
        /// Time slots from SitNet.Seconds, so Dice rolls follow that clock rather than Time.time.
        /// </summary>
        private static long Second { get { return (long)SitNet.Seconds; } }
        private static long Minute { get { return (long)(SitNet.Seconds / 60d); } }
        /// <summary>
        /// Combines owner, bird kind, seat, a channel number (what) and a slot. It then runs a
        /// 64-bit xor-shift-multiply mix and returns a value in [0, 1) in steps of 0.00001.
        /// Separate channels give independent rolls within the same slot.
        /// </summary>
        private float Dice(int what, long slot) {
            ulong x = (ulong)(Owner * 73856093L ^ (Munin ? 19349663L : 83492791L))
                ^ ((ulong)(Seat + 1) * 2654435761UL) ^ ((ulong)what * 40503UL) ^ (ulong)(slot * 6700417L);
            x ^= x >> 33; x *= 0xff51afd7ed558ccdUL; x ^= x >> 33; x *= 0xc4ceb9fe1a85ec53UL; x ^= x >> 33;
            return (x % 100000UL) / 100000f;
        }
        /// <summary>
        /// Scales a Dice roll into [min, max). max is never quite reached.
        /// </summary>
        private float Dice(int what, long slot, float min, float max) { return min + Dice(what, slot) * (max - min); }
        /// <summary>
        /// Plays a director run on this bird. age is how far the run has already gone, so _actAt is
        /// moved back by it. A System.Random seeded from the run seed varies size and pace; Munin
        /// gets 8% larger moves and Hugin 5% smaller. gait is the inverse of pace, so faster birds
        /// take shorter acts.
        /// </summary>
        void ISitBird.BirdPlay(SitRun r, float age) {
            if (_skel != null && r.Clip >= 0) _skel.Play((SitClip)r.Clip, SitSystem.FadeIn, age);
            var m = new System.Random(r.Seed * 31 + 7);
            float haz = Munin ? ShoulderLife.MuninPace : ShoulderLife.HuginPace;
            float amp = r.Amp * (1f + ShoulderLife.MannerSize * (float)(m.NextDouble() * 2 - 1)) * (Munin ? 1.08f : 0.95f);
            float hz = haz * (1f + ShoulderLife.MannerPace * (float)(m.NextDouble() * 2 - 1));
            float gait = (1f + ShoulderLife.MannerPace * (float)(m.NextDouble() * 2 - 1)) / haz;
            if (r.T.Flick) {
                _act = PerchLife.Act.Shake; _actAt = Time.time - age; _actLen = ShoulderLife.FlickSeconds * gait;
                _shHz = ShoulderLife.FlickHz * hz; _shAmp = ShoulderLife.FlickAmp * amp; _shBody = 0f;
            } else if (r.T.Shake) {
                _act = PerchLife.Act.Shake; _actAt = Time.time - age; _actLen = ShoulderLife.ShakeSeconds * (0.5f + 0.5f * r.T.ShakeAmp) * gait;
                _shHz = ShoulderLife.ShakeHz * hz; _shAmp = r.T.ShakeAmp * amp; _shBody = 1f;
            } else if (r.T.Step) {
                _act = PerchLife.Act.Step; _actAt = Time.time - age; _stepFrom = _stepX;
                // The step direction comes from seed parity. The span is 3 cm × max(0.6, Amp). If
                // the step would leave ±5 cm it reverses. Example: at _stepX 0.04 a +0.03 step
                // would reach 0.07, so it goes to 0.01. That is 0.03 / 0.012 = 2.5 strides, which
                // rounds up to 3 steps.
                float dir = r.Seed % 2 == 0 ? -1f : 1f, span = 0.03f * Mathf.Max(0.6f, r.Amp);
                if (Mathf.Abs(_stepX + dir * span) > 0.05f) dir = -dir;
                _stepWant = Mathf.Clamp(_stepX + dir * span, -0.05f, 0.05f);
                _walkSteps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(_stepWant - _stepFrom) / WalkStride), 2, 4);
                _actLen = _walkSteps * WalkStepSeconds * gait;
                _walkLift = WalkLift * amp;
            }
            // For a reaching run, both birds sidle toward each other for the same time with the
            // same seed, plus SidleBack seconds of hold.
            if (r.T.Reach > 0f && Mates()) {
                float mine = Mathf.Max(1f, r.Seconds - age) + SidleBack;
                SidleFor(mine, r.Seed, age);
                var other = ((ISitBird)this).BirdPartner as PerchLife;
                if (other != null) other.SidleFor(mine, r.Seed, age);
            }
            // Thunder wakes the bird for 6–12 s. Hunger turns the head to the nearest feeder for 4
            // seconds.
            if (r.T.Name == "Грім") { _asleep = false; _wakeUntil = Mathf.Max(_wakeUntil, Time.time + Dice(20, r.Seed, 6f, 12f)); }
            else if (r.T.Name == "Голодний") { Transform f = NearestFeeder(); if (f != null) { _look = f; _lookEnd = Second + 4; } }
            // Caws only if the run started less than 0.25 s ago, so a bird that picks up a run
            // already in progress stays quiet.
            if (r.Caw && age < 0.25f) Caw(r.CawPitch, r.T.CawVolume);
        }
        internal static int Count { get { return FindObjectsByType<PerchLife>(FindObjectsSortMode.None).Length; } }

        /// <summary>
        /// Runs from 1.35 at level 1 down to 0.8 at level 7 and above; level 4 gives 1.075. Higher
        /// levels therefore rest longer and ease their head more slowly.
        /// </summary>
        private float Nerves { get { return Mathf.Lerp(1.35f, 0.8f, Mathf.Clamp01((Level - 1) / 6f)); } }

        internal bool Active { get { return _active; } }

        /// <summary>
        /// True when the neighbour stands within SidleLevel in height and 5 cm–1.5 m away on the
        /// flat. Its direction must also lie within about 32° (|cos| &gt; 0.85) of the perch face's
        /// right axis, either side.
        /// </summary>
        internal bool Mates() {
            Transform nb = View != null ? View.Neighbour(Seat) : null;
            Transform face = transform.parent;
            if (nb == null || face == null) return false;
            Vector3 to = nb.position - transform.position;
            if (Mathf.Abs(to.y) > SidleLevel) return false;
            Vector3 flat = Vector3.ProjectOnPlane(to, Vector3.up);
            float apart = flat.magnitude;
            if (apart < 0.05f || apart > SidleMaxApart) return false;
            return Mathf.Abs(Vector3.Dot(flat / apart, Vector3.ProjectOnPlane(face.right, Vector3.up).normalized)) > 0.85f;
        }

        internal static bool CanMeet(ISitBird b) {
            PerchLife p = b as PerchLife;
            return p != null && p.Mates();
        }

        /// <summary>
        /// Seeded from the shared run seed plus kind, seat and way (0 for going out, 1 for coming
        /// back). Each bird gets its own gait, but the same inputs always give the same one.
        /// </summary>
        private System.Random SidleDice(int seed, int way) { return new System.Random(seed * 131 + (Munin ? 17 : 3) + Seat * 7 + way * 1009); }
        private static float Roll(System.Random d, float min, float max) { return min + (float)d.NextDouble() * (max - min); }

        /// <summary>
        /// Each bird walks half of the flat gap that exceeds SidleGap, capped at SidleMax; twice
        /// the current offset is added back first. Example: at 1 m apart and offset 0, each walks
        /// (1 − 0.26) × 0.5 = 0.37. Munin starts within 0.25 s, Hugin after 0.2–0.7 s. The walk
        /// back starts at _sidleUntil.
        /// </summary>
        internal void SidleFor(float seconds, int seed, float age) {
            Transform nb = View != null ? View.Neighbour(Seat) : null;
            if (nb == null) return;
            float apart = Vector3.ProjectOnPlane(nb.position - transform.position, Vector3.up).magnitude + Mathf.Abs(_sidleNow) * 2f;
            _sidleWant = Mathf.Clamp((apart - SidleGap) * 0.5f, 0f, SidleMax);
            _sidleSeed = seed;
            System.Random d = SidleDice(seed, 0);
            float delay = Munin ? Roll(d, 0f, 0.25f) : Roll(d, 0.2f, 0.7f);
            // Gait is given the delay minus the time already gone, so the schedule lines up with a
            // run joined late. Adding age back gives the full walk time.
            float walk = Gait(_sidleNow, _sidleWant, delay - age, d) + age;
            _sidleTurn = (Munin ? SidleTurnM : SidleTurnH) * Roll(d, 0.75f, 1.25f);
            _sidleUntil = Time.time + walk + seconds;
            _sidleBack = false;
        }

        /// <summary>
        /// Builds the step schedule into the gait lists and returns delay plus total walk time.
        /// Distances under 5 mm become one 0.01 s entry. A long move may walk 40–65% of the way and
        /// then hop the rest in 0.32 s. Shorter steps take less time, and some steps are followed
        /// by a pause.
        /// </summary>
        private float Gait(float from, float to, float delay, System.Random d) {
            _gEnd.Clear(); _gAt.Clear(); _gHop.Clear();
            _gFrom = from; _gStart = Time.time + delay;
            float dist = Mathf.Abs(to - from);
            if (dist < 0.005f) { _gEnd.Add(0.01f); _gAt.Add(to); _gHop.Add(false); return delay + 0.01f; }
            float stride = (Munin ? GaitStrideM : GaitStrideH) * Roll(d, 0.8f, 1.2f);
            float step = (Munin ? GaitStepM : GaitStepH) * Roll(d, 0.85f, 1.2f);
            bool hop = dist > stride * 1.5f && Roll(d, 0f, 1f) < (Munin ? GaitHopM : GaitHopH);
            float walkTo = hop ? to - (to - from) * Roll(d, 0.35f, 0.6f) : to;
            float at = 0f, pos = from, dir = Mathf.Sign(to - from);
            // Each step is capped at the distance left, so the last step lands exactly on walkTo
            // and the loop ends.
            while (Mathf.Abs(walkTo - pos) > 0.002f) {
                float len = Mathf.Min(Mathf.Abs(walkTo - pos), stride * Roll(d, 0.7f, 1.25f));
                pos += dir * len;
                at += step * Roll(d, 0.8f, 1.25f) * Mathf.Lerp(0.7f, 1f, len / stride);
                _gEnd.Add(at); _gAt.Add(pos); _gHop.Add(false);
                if (Roll(d, 0f, 1f) < (Munin ? 0.12f : 0.25f)) at += GaitPause * Roll(d, 0.5f, 1.6f);
            }
            if (hop) { at += 0.32f; _gEnd.Add(at); _gAt.Add(to); _gHop.Add(true); }
            return delay + at;
        }

        /// <summary>
        /// Called each frame from Apply. It returns the sidle offset along the perch plus a small
        /// vertical bob. Once the hold time has passed it builds the return gait to 0. When the
        /// return is done it clears the schedule.
        /// </summary>
        private Vector3 Sidle(Vector3 along, float dt) {
            if (!_sidleBack && _sidleUntil > 0f && Time.time >= _sidleUntil && _sidleWant > 0f) {
                _sidleBack = true;
                System.Random back = SidleDice(_sidleSeed, 1);
                Gait(_sidleNow, 0f, Munin ? Roll(back, 0f, 0.3f) : Roll(back, 0.1f, 0.6f), back);
            }
            _sidleWings = Mathf.MoveTowards(_sidleWings, 0f, dt * 90f);
            // Returns no offset when there is no schedule, or when the return walk is over and the
            // offset is back at zero.
            if (_gEnd.Count == 0 || _sidleNow == 0f && _sidleBack && Time.time - _gStart > _gEnd[_gEnd.Count - 1]) {
                if (_sidleBack) { _gEnd.Clear(); _sidleWant = 0f; _sidleUntil = -1f; _sidleBack = false; }
                return Vector3.zero;
            }
            float el = Time.time - _gStart, segAt = 0f, segFrom = _gFrom, bob = 0f;
            int seg = 0;
            // Moves to the first step whose end time has not passed yet, carrying along that
            // step's start time and start position.
            for (; seg < _gEnd.Count && el > _gEnd[seg]; seg++) { segAt = _gEnd[seg]; segFrom = _gAt[seg]; }
            float lift = 0f, roll = 0f; bool hop = false, leftFoot = true;
            // Before the start, the offset holds at the starting point; after the last step, it
            // holds at the final point.
            if (el <= 0f || seg >= _gEnd.Count) _sidleNow = seg >= _gEnd.Count ? _gAt[_gAt.Count - 1] : _gFrom;
            else {
                float span = _gEnd[seg] - segAt;
                hop = _gHop[seg];
                float move = Mathf.Min(span, (Munin ? GaitStepM : GaitStepH) * 1.25f + (hop ? 0.32f : 0f));
                // The move takes only the last `move` seconds of each step; the time before it is
                // standing still. Example: Munin move 0.25 s in a 0.5 s step, 0.375 s in, gives u
                // = 0.125 / 0.25 = 0.5, and smoothstep e is 0.5, which is halfway.
                float u = Mathf.Clamp01((el - (_gEnd[seg] - move)) / move), e = u * u * (3f - 2f * u);
                _sidleNow = Mathf.Lerp(segFrom, _gAt[seg], e);
                float arc = u > 0f && u < 1f ? Mathf.Sin(u * Mathf.PI) : 0f;
                leftFoot = seg % 2 == 0;
                if (hop) {
                    lift = arc * 0.9f; bob = arc * 0.035f;
                    if (u > 0.05f && u < 0.2f) _sidleWings = 30f;
                } else {
                    lift = arc * WalkLift; bob = arc * GaitBob;
                    roll = WalkRoll * arc * (leftFoot ? 1f : -1f) * (Munin ? 1.3f : 0.9f);
                }
            }
            Transform nb = View != null ? View.Neighbour(Seat) : null;
            float sign = nb != null && Vector3.Dot(nb.position - transform.position, along) < 0f ? -1f : 1f;
            // Feet and roll are left alone while a Step act or a turn is running, because those
            // write the feet themselves.
            if (Pose != null && _act != PerchLife.Act.Step && _turnAt < 0f) {
                Pose.StepL = hop ? lift : leftFoot ? lift : 0f;
                Pose.StepR = hop ? lift : leftFoot ? 0f : lift;
                Pose.Roll = Mathf.Abs(roll);
            }
            // Goes from 0 to 1 as the outbound walk nears its target. It scales the head turn here
            // and the reach in Apply.
            float close = _sidleWant > 0.01f && !_sidleBack ? Mathf.Clamp01(1f - Mathf.Abs(_sidleWant - _sidleNow) / _sidleWant) : 0f;
            float yaw = 0f;
            if (close > 0f && nb != null) {
                // The angle is measured from the perch normal (along × up) to the neighbour and
                // clamped to this bird's turn limit. It is eased at 60° per second.
                float ang = Vector3.SignedAngle(Vector3.Cross(along, Vector3.up), Vector3.ProjectOnPlane(nb.position - transform.position, Vector3.up), Vector3.up);
                yaw = Mathf.Clamp(ang, -_sidleTurn, _sidleTurn) * close;
            }
            _sidleYaw = Mathf.MoveTowards(_sidleYaw, yaw, dt * 60f);
            if (Pose != null && _turnAt < 0f) Pose.Yaw = _sidleYaw;
            return along * (sign * _sidleNow) + Vector3.up * bob;
        }

        /// <summary>
        /// Starts a head dip lasting at least 0.5 s. A new call restarts any peck already running.
        /// </summary>
        internal void Peck(float seconds) {
            _peckFrom = Time.time;
            _peckLen = Mathf.Max(0.5f, seconds);
        }

        /// <summary>
        /// Ramps up and down over 0.35 s. The value bobs between 0.55 and 1 with |sin|, giving
        /// PeckHz dips per second. It clears itself when the time is up.
        /// </summary>
        private float PeckNow() {
            if (_peckFrom < 0f) return 0f;
            float t = Time.time - _peckFrom;
            if (t >= _peckLen) { _peckFrom = -1f; return 0f; }
            float w = Mathf.Clamp01(Mathf.Min(t, _peckLen - t) / 0.35f);
            return w * (0.55f + 0.45f * Mathf.Abs(Mathf.Sin(t * PeckHz * Mathf.PI)));
        }

        internal bool Asleep { get { return _asleep; } }

        /// <summary>
        /// Priority order: inactive, alarmed, asleep, playing run, standing, sitting. A playing run
        /// shows its own name in lower case rather than a Lang text.
        /// </summary>
        internal string State() {
            if (!_active) return "";
            if (_foe != null) return Lang.T("насторожі");
            if (_asleep) return Lang.T("дрімає");
            if (Composes && _sitDir.Playing) return _sitDir.Run.T.Name.ToLowerInvariant();
            if (Pose != null && Pose.Sit < 0.5f) return Lang.T("стоїть");
            return Lang.T("сидить");
        }

        /// <summary>
        /// Reparents to the new face but keeps the world pose. Step targets and the glance are
        /// negated in x and z, which is a half turn about the vertical. Any sidle is dropped. The
        /// turn direction comes from Dice with the seat's flip state as slot, so a given seat and
        /// flip always turn the same way. Pose.Yaw starts at ±180.
        /// </summary>
        internal void TurnTo(Transform face) {
            transform.SetParent(face, true);
            _stepX = -_stepX; _stepWant = -_stepWant;
            _glance.x = -_glance.x; _glance.z = -_glance.z;
            _sidleUntil = -1f; _gEnd.Clear(); _sidleNow = 0f; _sidleBack = false;
            Perches.Occupant o = View != null ? View.At(Seat) : null;
            _turnSign = Dice(3, o != null && o.Flip ? 1 : 0) < 0.5f ? 1f : -1f;
            _preview = false;
            _turnAt = Time.time;
            if (Pose != null) Pose.Yaw = _turnSign * 180f;
        }

        /// <summary>
        /// Plays the turn animation without reparenting. TurnStep runs it at PerchTurn.Speed, and
        /// in Stage it can freeze at PerchTurn.Hold.
        /// </summary>
        internal void StartPreview(bool left) {
            _turnSign = left ? -1f : 1f;
            _preview = true;
            _turnAt = Time.time;
        }

        /// <summary>
        /// Previews on the nearest perched raven within 30 m of the local player and returns a
        /// status line.
        /// </summary>
        internal static string Preview(bool left) {
            Player pl = Player.m_localPlayer;
            if (pl == null) return "";
            PerchLife best = null; float bd = 30f;
            foreach (PerchLife p in FindObjectsByType<PerchLife>(FindObjectsSortMode.None)) {
                float d = Vector3.Distance(p.transform.position, pl.transform.position);
                if (d < bd) { bd = d; best = p; }
            }
            if (best == null) return Lang.T("Нема ворона на жердині ближче 30 м.");
            best.StartPreview(left);
            return Lang.F("Розворот: {0}, {1} м.", new object[] { best.Munin ? Lang.T("Мунін") : Lang.T("Хугін"), Mathf.RoundToInt(bd) });
        }

        /// <summary>
        /// TurnStep eases Pose.Crouch toward this over 0.25 s. While it is above zero, CanTurn,
        /// Calm and FaceCheck hold back.
        /// </summary>
        internal void Crouch() { _crouchWant = 1f; }

        /// <summary>
        /// Only a share of calls, set by ShoulderLife.SettleChance, queue the settling run.
        /// </summary>
        private void Settle() {
            if (!Composes || Random.value >= ShoulderLife.SettleChance) return;
            _sitDir.Want("Вмощується", 0.3f, 6f);
        }

        internal bool CanTurn { get { return !_asleep && _foe == null && _turnAt < 0f && _crouchWant <= 0f; } }

        /// <summary>
        /// Outside a turn, the crouch is the largest of the eased crouch, the run's row 11 and the
        /// sleep crouch. During a turn, u goes from 0 to 1 over PerchTurn.Seconds. Yaw follows the
        /// stepped curve; lift, crouch and lean follow the key frame and are divided by 100. When u
        /// reaches 1 and no hold applies, all turn fields are cleared.
        /// </summary>
        private void TurnStep(float dt) {
            if (Pose == null) return;
            float crouch = Mathf.MoveTowards(Pose.Crouch, _crouchWant, dt / 0.25f);
            _turnWings = 0f; _turnHead = 0f;
            if (_turnAt < 0f) {
                Pose.Crouch = Mathf.Max(Mathf.Max(crouch, Mathf.Clamp01(SitRow(11))), _sleepW * SleepCrouch);
                Pose.LeanAdd = 0f;
                return;
            }
            bool hold = _preview && Stage && PerchTurn.Hold >= 0f;
            float u = hold ? PerchTurn.Hold : Mathf.Clamp01((Time.time - _turnAt) * (_preview ? PerchTurn.Speed : 1f) / Mathf.Max(0.05f, PerchTurn.Seconds));
            int foot; float stepW;
            float stepU = PerchTurn.Steps(u, out foot, out stepW);
            float yaw = PerchTurn.Sample(stepU).Yaw;
            PerchTurn.Key k = PerchTurn.Sample(u);
            Pose.Yaw = _turnSign * yaw;
            Pose.Lift = k.Lift / 100f;
            Pose.Crouch = Mathf.Max(crouch, k.Crouch / 100f + PerchTurn.StepDip * stepW);
            Pose.LeanAdd = k.Lean;
            // Foot is ±1 from the turn curve. Multiplying by the turn sign mirrors the stepping
            // foot for turns the other way.
            bool leftFoot = foot * _turnSign < 0f;
            Pose.StepL = foot != 0 && leftFoot ? stepW * PerchTurn.StepLift : 0f;
            Pose.StepR = foot != 0 && !leftFoot ? stepW * PerchTurn.StepLift : 0f;
            Pose.Roll = PerchTurn.StepRoll * stepW;
            _turnWings = k.Wings + PerchTurn.StepWings * stepW;
            _turnHead = _turnSign * -k.Head;
            if (u >= 1f && !hold) {
                _turnAt = -1f; _preview = false;
                Pose.Yaw = 0f; Pose.Lift = 0f; Pose.LeanAdd = 0f;
                Pose.StepL = 0f; Pose.StepR = 0f; Pose.Roll = 0f;
            }
        }

        /// <summary>
        /// Runs once, FaceCheckAfter seconds after landing, and only for the local owner within
        /// FaceNear. If the owner is behind the face (more than about 101°, dot &lt; −0.2) and no
        /// wall stands beyond the flipped side, it asks Perches to turn this seat.
        /// </summary>
        private void FaceCheck() {
            if (_faceCheckAt < 0f || Time.time < _faceCheckAt) return;
            _faceCheckAt = -1f;
            Player pl = Player.m_localPlayer;
            if (pl == null || pl.GetPlayerID() != Owner || View == null || _foe != null || _asleep || _turnAt >= 0f || _crouchWant > 0f) return;
            if (Vector3.Distance(pl.transform.position, transform.position) > FaceNear) return;
            Transform face = transform.parent;
            if (face == null) return;
            Vector3 to = pl.transform.position - face.position, fwd = face.forward;
            to.y = 0f; fwd.y = 0f;
            if (to.sqrMagnitude < 0.01f || Vector3.Dot(to.normalized, fwd.normalized) > -0.2f) return;
            Perches.Occupant o = View.At(Seat);
            if (o == null || Perches.WallAhead(View, Seat, !o.Flip)) return;
            Perches.RequestTurn(View, Seat);
        }

        /// <summary>
        /// Moves the beak for 1–8 s. Zeroing _nextScan makes the next Live call scan straight away.
        /// </summary>
        internal void Speak(float seconds) { _speakUntil = Time.time + Mathf.Clamp(seconds, 1f, 8f); _nextScan = 0f; }
        /// <summary>
        /// Ignored while asleep. Looks at the speaker for 1–8 seconds, rounded up.
        /// </summary>
        internal void Listen(Transform speaker, float seconds) {
            if (speaker == null || _asleep) return;
            _look = speaker;
            _lookEnd = Second + Mathf.CeilToInt(Mathf.Clamp(seconds, 1f, 8f));
        }

        /// <summary>
        /// Says the landing line once. Below 1 from Perches.Mul it picks the cold line; otherwise
        /// level 6 and above picks the cosy line, and anything else the plain one.
        /// </summary>
        private void LandSay() {
            if (_landSayAt < 0f || Time.time < _landSayAt || View == null) return;
            _landSayAt = -1f; bool roof; int lv; View.Env(out roof, out lv);
            float coze = Perches.Mul(roof, lv);
            View.Say(Seat, coze < 1f ? "perch_cold" : (lv >= 6 ? "perch_cozy" : "perch_land"), null, 0.75f);
        }

        /// <summary>
        /// Wraps Live in Perf timing; 2 is the slot Perf adds this time to.
        /// </summary>
        private void Update() {
            long _pt = Perf.On ? Perf.Now : 0;
            Live();
            if (Perf.On) Perf.Add(_pt, 2);
        }

        /// <summary>
        /// In Stage the bird is always active and gazes ahead. Otherwise, bathing and the turn
        /// timeout run every frame, and the rest runs every 0.5 s. With no player within Near the
        /// bird goes inactive and drops its act.
        /// </summary>
        private void Live() {
            if (Stage) { _active = true; _glance = new Vector3(0f, 0.2f, 3f); return; }
            LandSay();
            BathTick();
            // Ends a turn 0.5 s past its length even if Apply, where TurnStep would end it, is not
            // being called.
            if (_turnAt >= 0f && !_preview && Time.time - _turnAt > PerchTurn.Seconds + 0.5f && Pose != null) {
                _turnAt = -1f; Pose.Yaw = 0f; Pose.Lift = 0f; Pose.LeanAdd = 0f;
                Pose.StepL = 0f; Pose.StepR = 0f; Pose.Roll = 0f;
            }
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 0.5f;
            _active = false;
            foreach (Player pl in Player.GetAllPlayers())
                if (pl != null && (pl.transform.position - transform.position).sqrMagnitude < Near * Near) { _active = true; break; }
            if (!_active) { _act = PerchLife.Act.None; return; }
            Scan();
            if (_act != PerchLife.Act.None && Time.time - _actAt >= _actLen) _act = PerchLife.Act.None;
            // Only the view's owner starts idle moments; the director tick and stand rolls run on
            // every client that composes.
            if (Composes) {
                _sitDir.Tick(this);
                StandUp();
                if (View != null && View.Owner) Moments();
            }
        }

        /// <summary>
        /// True when the position lies in front of the perch face and a wall stands ahead of this
        /// seat. The wall test is cached for 10 s, or until the parent face changes.
        /// </summary>
        private bool Unseen(Vector3 pos) {
            Transform face = transform.parent;
            if (face == null || View == null) return false;
            if (face != _wallFace || Time.time >= _wallCheckAt) {
                _wallFace = face; _wallCheckAt = Time.time + 10f;
                Perches.Occupant o = View.At(Seat);
                _wallFront = o != null && Perches.WallAhead(View, Seat, o.Flip);
            }
            if (!_wallFront) return false;
            Vector3 out_ = pos - face.position, fwd = face.forward;
            return out_.x * fwd.x + out_.z * fwd.z > 0f;
        }

        /// <summary>
        /// Picks the nearest untamed, living monster within FoeNear that is not behind a wall. It
        /// tracks the owner's arrival and departure, the nearest stranger, sleep, puffing and
        /// warmth, and then chooses what to look at.
        /// </summary>
        private void Scan() {
            Vector3 me = transform.position;
            Character oldFoe = _foe; _foe = null; float best = FoeNear;
            foreach (Character c in Character.GetAllCharacters()) {
                if (c == null) continue;
                float dd = (c.transform.position - me).sqrMagnitude;
                if (dd >= best * best || c.IsPlayer()) continue;
                if (!(c.GetBaseAI() is MonsterAI) || c.IsDead() || c.IsTamed()) continue;
                if (Unseen(c.transform.position)) continue;
                best = Mathf.Sqrt(dd); _foe = c;
            }
            Player owner = PerchView.PlayerOf(Owner);
            bool near = owner != null && Vector3.Distance(owner.transform.position, me) < OwnerNear && !Unseen(owner.transform.position);
            // Greets only on the change from away to near, and not while a foe is present.
            if (near && !_ownerWasNear && _foe == null) {
                Greet(owner);
                _wakeUntil = Time.time + Dice(7, Minute, WakeMin, WakeMax);
                Welcome();
            }
            if (_foe != null && oldFoe == null && View != null) View.Say(Seat, "perch_foe", null, 0.6f);
            if (_ownerWasNear && !near) _ownerGoneAt = Time.time;
            _ownerWasNear = near;
            _stranger = null; float sb = StrangerNear;
            Player carrier = View != null ? View.Carrier : null;
            foreach (Player pl in Player.GetAllPlayers()) {
                // Skips the carrier and anyone with the owner's ID, even when the owner object was
                // not found.
                if (pl == null || pl == owner || pl == carrier || pl.GetPlayerID() == Owner) continue;
                float d = Vector3.Distance(pl.transform.position, me);
                if (d < sb && !Unseen(pl.transform.position)) { sb = d; _stranger = pl; }
            }
            if (_stranger != null && _stranger != _strangerWas) {
                _wakeUntil = Mathf.Max(_wakeUntil, Time.time + Dice(8, Minute, WakeMin, WakeMax));
                if (View != null) View.Say(Seat, "perch_stranger", new Dictionary<string, string> { { "stranger", _stranger.GetPlayerName() } }, 0.5f);
            }
            _strangerWas = _stranger;

            bool night = EnvMan.instance != null && EnvMan.IsNight();
            // A foe keeps pushing the wake deadline forward, so sleep can return only WakeMin
            // seconds after it leaves.
            if (_foe != null) _wakeUntil = Time.time + WakeMin;
            bool asleep = _asleep;
            // At the onset of sleepiness the bird yawns and delays sleep by DrowseSeconds. If
            // sleepiness ends while still night, it queues a shake.
            bool slp = night && SleepsNow();
            if (slp && !_sleepy) Drowse();
            else if (!slp && _sleepy && night) Then("Струшується", 0.5f);
            _sleepy = slp;
            // Sleep needs night, the shift rule, no foe, and both the wake and drowse deadlines
            // passed.
            _asleep = slp && _foe == null && Time.time >= _wakeUntil && Time.time >= _drowseUntil;
            // Waking keeps the bird up for another 15–30 s, so it does not drop straight back to
            // sleep.
            if (asleep && !_asleep) _wakeUntil = Mathf.Max(_wakeUntil, Time.time + Dice(9, Minute, WakeMin, WakeMax));

            // Munin puffs up at strangers. The value moves 0.5 per scan, so it reaches full in
            // about one second.
            _puff = Mathf.MoveTowards(_puff, Munin && _stranger != null ? 1f : 0f, 0.5f);
            // Heat areas are checked every 2 s. Warmth then eases 0.25 per scan.
            if (Time.time >= _warmAt) { _warmAt = Time.time + 2f; _warmWant = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 0.5f) != null ? 1f : 0f; }
            _warm = Mathf.MoveTowards(_warm, _warmWant, 0.25f);

            // Gaze priority: none while asleep, then the foe, then a fresh pick once the old look
            // expires. The pick is a stranger (60%), otherwise the near owner (35%), otherwise the
            // neighbour (15%).
            long t = Second;
            if (_asleep) { _look = null; _lookEnd = 0; }
            else if (_foe != null) _look = _foe.transform;
            else if (t >= _lookEnd || _look == null) {
                if (_stranger != null && Dice(10, t) < 0.6f) { _look = _stranger.transform; _lookEnd = t + Mathf.RoundToInt(Dice(11, t, 2f, 5f)); }
                else if (near && Dice(12, t) < 0.35f) { _look = owner.transform; _lookEnd = t + Mathf.RoundToInt(Dice(13, t, 2f, 4f)); }
                else {
                    Transform nb = View != null ? View.Neighbour(Seat) : null;
                    if (nb != null && Dice(14, t) < 0.15f) { _look = nb; _lookEnd = t + Mathf.RoundToInt(Dice(15, t, 1.5f, 3f)); }
                    else if (t >= _lookEnd) _look = null;
                }
            }
            // With nothing to look at, a new glance point is rolled once per second. The chance is
            // about 42% for Munin and 21% for Hugin. The point is in face space, scaled by 3.
            if (_look == null && !_asleep && t != _glanceSec) {
                _glanceSec = t;
                if (Dice(16, t) < 1f / (4f * (Munin ? 0.6f : 1.2f))) _glance = new Vector3(Dice(17, t, -1f, 1f), Dice(18, t, -0.3f, 0.25f), Dice(19, t, 0.2f, 1f)) * 3f;
            }
            // While a foe is present, Munin caws with a 1-in-6 chance each second.
            if (_foe != null && Munin && t != _cawSec) {
                _cawSec = t;
                if (Dice(22, t) < 1f / 6f) Caw(0.8f, 0.55f);
            }

        }

        /// <summary>
        /// Looks at the owner for 2.5–4 s. It caws lower as Munin and higher as Hugin, and picks
        /// the wake line if asleep.
        /// </summary>
        private void Greet(Player owner) {
            _look = owner.transform;
            _lookEnd = Second + Mathf.RoundToInt(Dice(23, Minute, 2.5f, 4f));
            Caw(Munin ? 0.85f : 1.15f, 0.5f);
            if (View != null) View.Say(Seat, _asleep ? "perch_wake" : "perch_greet", null, 0.6f);
        }

        /// <summary>
        /// Opens the beak for one clack. The sound comes from the neck bone, or 0.2 up from the
        /// bird if no neck was found.
        /// </summary>
        private void Caw(float pitch, float volume) {
            _jawUntil = Time.time + _jawLen;
            Vector3 src = _neck != null ? _neck.T.position : transform.position + Vector3.up * 0.2f;
            ScreamFx.CawAt(transform, src, pitch, volume, true, VoiceCode);
        }

        /// <summary>
        /// Splits the act time into _walkSteps segments. Each segment blends 75% smoothstep with
        /// linear motion. Example: 3 steps at tt 0.5 gives segment 1 at u 0.5, which is the
        /// midpoint. Feet alternate, starting with whichever foot Pose says leads toward the walk
        /// direction.
        /// </summary>
        private void Walk(Vector3 along) {
            float tt = Mathf.Clamp01((Time.time - _actAt) / Mathf.Max(0.05f, _actLen));
            float prog = tt * _walkSteps;
            int seg = Mathf.Min(_walkSteps - 1, (int)prog);
            float u = Mathf.Clamp01(prog - seg), lift = Mathf.Sin(u * Mathf.PI), e = u * u * (3f - 2f * u);
            _stepX = Mathf.Lerp(_stepFrom, _stepWant, (seg + Mathf.Lerp(u, e, 0.75f)) / _walkSteps);
            if (tt >= 1f) _stepX = _stepWant;
            if (Pose == null) return;
            Vector3 dir = along * Mathf.Sign(_stepWant - _stepFrom);
            bool left = Pose.LeftFootToward(dir);
            bool isL = seg % 2 == 0 ? left : !left;
            float amt = tt >= 1f ? 0f : lift * _walkLift;
            Pose.StepL = isL ? amt : 0f; Pose.StepR = isL ? 0f : amt; Pose.Roll = WalkRoll * (tt >= 1f ? 0f : lift);
        }

        /// <summary>
        /// A sine at _shHz times a half-sine envelope over the act length. lag delays it, so spine
        /// and tail trail the neck.
        /// </summary>
        private float ShakeWave(float lag) {
            float t = Time.time - _actAt - lag, len = _actLen;
            if (t <= 0f || t >= len) return 0f;
            return Mathf.Sin(t * _shHz * Mathf.PI * 2f) * Mathf.Sin(t / len * Mathf.PI) * _shAmp;
        }

        /// <summary>
        /// Half-sine envelope from 0 up to 1 and back to 0 over len, counted from _actAt.
        /// </summary>
        private float Env(float len) {
            float t = Mathf.Clamp01((Time.time - _actAt) / Mathf.Max(0.05f, len));
            return Mathf.Sin(t * Mathf.PI);
        }

        /// <summary>
        /// Finds bones on first use. Sit, turn and face checks run before the feet, so the feet see
        /// the current turn state. Position offsets from step, sidle, wave and reach are applied
        /// before the activity check, so they apply even when inactive. Bones are layered onto
        /// their current rotations in a fixed order.
        /// </summary>
        internal void Apply(Vector3 side) {
            if (!_found) Find();
            Transform face = transform.parent;
            Vector3 up = Vector3.up;
            Vector3 fwd = Vector3.Cross(side, up).normalized;
            // Falls back to world forward when side is parallel to up and the cross product is
            // near zero.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            float dt = Time.deltaTime;
            SitStep(dt);
            TurnStep(dt);
            FaceCheck();
            Vector3 along = face != null ? face.right : side;
            if (_act == PerchLife.Act.Step) Walk(along);
            else if (_turnAt < 0f && Pose != null && (Pose.StepL > 0f || Pose.StepR > 0f || Pose.Roll > 0f)) { Pose.StepL = 0f; Pose.StepR = 0f; Pose.Roll = 0f; }
            if (_act != PerchLife.Act.Step) TuckFoot();
            Vector3 off = along * _stepX + Sidle(along, dt) + up * WaveLift();
            // A reaching run leans the bird toward the neighbour. While sidling out, the lean is
            // scaled by how close the walk is to its target.
            float reach = Composes && _sitDir.Run != null ? _sitDir.Run.T.Reach * SitW * (_sidleWant > 0.01f && !_sidleBack ? Mathf.Clamp01(1f - Mathf.Abs(_sidleWant - _sidleNow) / _sidleWant) : 1f) : 0f;
            if (reach > 0.0001f) {
                Transform nb = View != null ? View.Neighbour(Seat) : null;
                Vector3 st = nb != null ? Vector3.ProjectOnPlane(nb.position - transform.position, up) : Vector3.zero;
                if (st.sqrMagnitude > 0.0001f) off += st.normalized * reach;
            }
            transform.position += off;
            if (!_active) return;

            if (_spine != null) {
                float hz = _asleep ? 0.18f : 0.32f, amp = _asleep ? 2f : 1.2f;
                // Base lean is +8° for Munin and −4° for Hugin. Sleep, a foe and puffing add more.
                // The bird also breathes at 0.32 Hz (0.18 Hz asleep). Example: an awake, calm
                // Munin sways 8 ± 1.2°.
                float lean = (Munin ? 8f : -4f) + (_asleep ? SleepHunch : 0f)
                    + (_foe != null ? 6f : 0f) + _puff * 4f;
                lean += Mathf.Sin(Time.time * hz * Mathf.PI * 2f) * amp;
                _spine.T.rotation = Quaternion.AngleAxis(lean, side) * _spine.T.rotation;
                if (_act == PerchLife.Act.Shake)
                    _spine.T.rotation = Quaternion.AngleAxis(ShoulderLife.ShakeDeg * _shBody * ShakeWave(ShoulderLife.ShakeLag), fwd) * _spine.T.rotation;
                float puffy = Mathf.Max(Mathf.Max(_puff, _warm), _sleepW * SleepPuff);
                // Puffing scales the spine up to 6%. Scale is set back to one when puffing fades
                // and again in OnDestroy.
                if (puffy > 0.01f) _spine.T.localScale = Vector3.one * (1f + puffy * 0.06f);
                else if (_spine.T.localScale != Vector3.one) _spine.T.localScale = Vector3.one;
            }

            // Alert, turn and hop wing lifts add up and go to both wings, mirrored.
            float wing = (_foe != null ? AlertWing : 0f) + _turnWings + _sidleWings;
            Wing(_wingL, _handL, wing, up, fwd, 1f);
            Wing(_wingR, _handR, wing, up, fwd, -1f);
            BathPose(up, fwd, side);

            Vector3 target;
            bool faceTarget = false;
            if (_look != null) {
                // The height offset is cached per target: 1.4 above a Character, 0.1 above
                // anything else.
                if (_look != _lookWas) { _lookWas = _look; _lookUp = _look.GetComponent<Character>() != null ? 1.4f : 0.1f; }
                target = _look.position + Vector3.up * _lookUp;
                faceTarget = true;
            } else {
                // With no target, the glance point is taken in the face's local space, or one unit
                // ahead when there is no parent.
                target = face != null ? face.TransformPoint(_glance) : transform.position + fwd;
            }
            SitRun run = Composes ? _sitDir.Run : null;
            // Run look codes: 3 looks at the neighbour, and 4 looks at the point mirrored through
            // the neck, which is away from it. 1 looks at the owner's head and 2 at a spot just in
            // front of the owner; both apply only within Near.
            if (run != null && SitW > 0.3f && run.T.Look > 0 && _neck != null) {
                Transform nb = View != null ? View.Neighbour(Seat) : null;
                var owner = ((ISitBird)this).BirdOwner;
                if (run.T.Look >= 3 && nb != null) {
                    Vector3 flock = nb.position + up * 0.2f;
                    target = run.T.Look == 4 ? _neck.T.position * 2f - flock : flock;
                    faceTarget = true;
                }
                else if (run.T.Look == 1 && owner != null && Vector3.Distance(owner.transform.position, transform.position) < Near) { target = owner.GetHeadPoint(); faceTarget = true; }
                else if (run.T.Look == 2 && owner != null && Vector3.Distance(owner.transform.position, transform.position) < Near) { target = owner.transform.position + owner.transform.forward * 0.55f + up * 0.95f; faceTarget = true; }
            }
            float yawS, pitchS;
            // A sleeping head turns aside by SleepYaw and tucks by SleepHead, both scaled by the
            // sleep weight. A peek faces forward and lifts slightly. The head-burying run fades
            // both away.
            if (_asleep && !faceTarget) {
                bool peek = Second < _peekEnd;
                float buried = run != null && run.T.Name == "Ховає голову" ? SitW : 0f;
                yawS = (peek ? 0f : _sleepSide * SleepYaw * _sleepW) * (1f - buried);
                pitchS = (peek ? 8f : Mathf.Lerp(0f, SleepHead, _sleepW)) * (1f - buried);
            } else if (_neck != null) {
                Vector3 d = target - _neck.T.position, flatD = Vector3.ProjectOnPlane(d, up);
                if (flatD.sqrMagnitude > 0.0001f) {
                    // Pitch comes out positive when the target is below the neck. It is limited to
                    // −40..50°.
                    yawS = Mathf.Clamp(Vector3.SignedAngle(fwd, flatD, up), -RavenHead.YawMost, RavenHead.YawMost);
                    pitchS = Mathf.Clamp(-Mathf.Atan2(d.y, flatD.magnitude) * Mathf.Rad2Deg, -40f, 50f);
                } else { yawS = 0f; pitchS = 0f; }
            } else { yawS = 0f; pitchS = 0f; }
            if (!_asleep) {
                // Awake heads move in saccades. The mid values are copied so that easing starts
                // from the same angles when the bird falls asleep.
                Quaternion se = _sac.Step(Saccade.FromAngles(yawS, pitchS), dt, Munin, Nerves, 1f);
                Saccade.ToAngles(se, out _yaw, out _pitch);
                _yawMid = _yaw; _pitchMid = _pitch;
            } else {
                // Asleep, the head eases in two stages. Example: a level 1 Hugin eases over 0.28 /
                // 1.35 ≈ 0.21 s, so at 60 fps each stage blends about 0.077 per frame. Resetting
                // the saccade means waking starts from the current head angles.
                float ease0 = Munin ? HeadEaseMunin : HeadEaseHugin, ease = ease0 / Nerves;
                float blend = 1f - Mathf.Exp(-dt / Mathf.Max(0.01f, ease));
                _yawMid = Mathf.Lerp(_yawMid, yawS, blend);
                _pitchMid = Mathf.Lerp(_pitchMid, pitchS, blend);
                _yaw = Mathf.Lerp(_yaw, _yawMid, blend);
                _pitch = Mathf.Lerp(_pitch, _pitchMid, blend);
                _sac.Reset(Saccade.FromAngles(_yaw, _pitch));
            }
            float peck = PeckNow();
            if (_neck != null) {
                // A peck fades yaw out and pulls pitch toward PeckDip. The turn head offset is
                // added, and the total is clamped to the head's yaw limit.
                float y = Mathf.Clamp(_yaw * (1f - peck) + _turnHead, -RavenHead.YawMost, RavenHead.YawMost);
                Vector3 axis = Quaternion.AngleAxis(y, up) * side;
                _neck.T.rotation = RavenHead.Limit(Quaternion.AngleAxis(Mathf.Lerp(_pitch, PeckDip, peck), axis) * Quaternion.AngleAxis(y, up), up) * _neck.T.rotation;
            }
            if (_act == PerchLife.Act.Shake) {
                if (_neck != null) _neck.T.rotation = RavenHead.Limit(Quaternion.AngleAxis(ShoulderLife.ShakeNeckDeg * ShakeWave(0f), fwd), up) * _neck.T.rotation;
                if (_tail != null) _tail.T.rotation = Quaternion.AngleAxis(ShoulderLife.ShakeTailDeg * _shBody * ShakeWave(ShoulderLife.ShakeLag * 2f), up) * _tail.T.rotation;
            }

            // The beak opens during the deepest part of a peck: values 0.6–1 map to 0–PeckOpen
            // degrees.
            if (_jaw != null && peck > 0.6f)
                _jaw.T.rotation = Quaternion.AngleAxis((peck - 0.6f) / 0.4f * PeckOpen, side) * _jaw.T.rotation;
            // While speaking and not mid-clack, a new clack starts with probability dt × 7 per
            // frame, about seven per second.
            if (_jaw != null && Time.time < _speakUntil && Time.time >= _jawUntil && Random.value < dt * 7f) _jawUntil = Time.time + _jawLen * Random.Range(0.5f, 1f);
            if (_jaw != null && Time.time < _jawUntil) {
                // A clack opens and closes the beak on a half sine over its remaining time.
                float left = (_jawUntil - Time.time) / _jawLen;
                _jaw.T.rotation = Quaternion.AngleAxis(Mathf.Sin(Mathf.Clamp01(1f - left) * Mathf.PI) * ShoulderLife.ClackOpen, side) * _jaw.T.rotation;
            } else if (_jaw != null && run != null) {
                // Otherwise the run's row 10 opens the beak, pulsing at BeakHz when that is set.
                float chk = Mathf.Max(0f, SitRow(10)), ch = run.T.BeakHz;
                if (chk > 0.01f) _jaw.T.rotation = Quaternion.AngleAxis(chk * (ch > 0f ? 0.55f + 0.45f * Mathf.Sin(Time.time * ch * Mathf.PI * 2f) : 1f), side) * _jaw.T.rotation;
            }
            if (run != null && SitW > 0.001f)
                _poser.Apply(transform, run, _sitDir.ActT, SitW, Quaternion.LookRotation(fwd, up), run.Sign > 0f, !_asleep);
        }

        /// <summary>
        /// sign mirrors the left and right wings. The outer joint bends against the lift. Angles
        /// below 0.1° are skipped.
        /// </summary>
        private static void Wing(PerchLife.Bone w, PerchLife.Bone hand, float deg, Vector3 up, Vector3 fwd, float sign) {
            if (w == null || deg < 0.1f) return;
            w.T.rotation = Quaternion.AngleAxis(deg * 0.35f * sign, fwd) * Quaternion.AngleAxis(deg * sign, up) * w.T.rotation;
            if (hand != null) hand.T.rotation = Quaternion.AngleAxis(-deg * ShoulderLife.WristBend * 1.2f * sign, up) * hand.T.rotation;
        }

        /// <summary>
        /// Puffing changes spine scale, so it is set back to one when the bird is removed.
        /// </summary>
        private void OnDestroy() { if (_spine != null && _spine.T != null) _spine.T.localScale = Vector3.one; }
        /// <summary>
        /// Keeps the first match for each bone. A neck found by either name skips the other tests,
        /// so the same transform is never stored twice.
        /// </summary>
        private void Find() {
            _found = true;
            foreach (Transform t in RavenBones.Of(transform, Munin)) {
                string n = t.name;
                if (_neck == null && (n == "Neck" || n.ToLowerInvariant() == "head")) { _neck = PerchLife.Make(t); continue; }
                if (_jaw == null && n == "Jaw") _jaw = PerchLife.Make(t);
                else if (_spine == null && n == "Spine1") _spine = PerchLife.Make(t);
                else if (_tail == null && n == "Tail") _tail = PerchLife.Make(t);
                else if (_wingL == null && n.ToLowerInvariant() == "wing1.l") _wingL = PerchLife.Make(t);
                else if (_wingR == null && n.ToLowerInvariant() == "wing1.r") _wingR = PerchLife.Make(t);
                else if (_handL == null && n.ToLowerInvariant() == "wing3.l") _handL = PerchLife.Make(t);
                else if (_handR == null && n.ToLowerInvariant() == "wing3.r") _handR = PerchLife.Make(t);
            }
        }

        /// <summary>
        /// Records the local rotation at find time as the rest pose used by ResetBones.
        /// </summary>
        private static PerchLife.Bone Make(Transform t) { return new PerchLife.Bone { T = t, Rest = t.localRotation }; }
        /// <summary>
        /// The bone array is built once, after Find. Missing bones stay null and are skipped.
        /// </summary>
        internal void ResetBones() {
            if (!_found) Find();
            if (_all == null) _all = new PerchLife.Bone[] { _neck, _jaw, _spine, _wingL, _wingR, _handL, _handR, _tail };
            foreach (PerchLife.Bone b in _all) if (b != null) b.T.localRotation = b.Rest;
        }

        internal bool Turning { get { return _turnAt >= 0f; } }
        internal bool Calm { get { return !_asleep && _foe == null && _turnAt < 0f && _crouchWant <= 0f; } }

        /// <summary>
        /// The seat's mode string, empty when no occupant exists; "g" is checked as the guard mode.
        /// </summary>
        private string Mode { get {
            Perches.Occupant o = View != null ? View.At(Seat) : null;
            return o == null ? "" : o.Mode;
        } }

        /// <summary>
        /// Returns the neighbour only when it also has a mode.
        /// </summary>
        private PerchLife Mate() {
            Transform t = View != null ? View.Neighbour(Seat) : null;
            PerchLife p = t != null ? t.GetComponent<PerchLife>() : null;
            return p != null && p.Mode.Length > 0 ? p : null;
        }

        /// <summary>
        /// At night, a seat with no mode always sleeps, and a lone bird sleeps unless guarding. A
        /// pair take turns every ShiftSeconds. Example: with 180 s shifts, during seconds 0–179
        /// shift 0 is even, so the lower seat sleeps; the higher seat sleeps next.
        /// </summary>
        private bool SleepsNow() {
            string mode = Mode;
            if (mode.Length == 0) return true;
            PerchLife mate = Mate();
            if (mate == null) return mode != "g";
            long shift = (long)(SitNet.Seconds / ShiftSeconds);
            return ((shift & 1L) == 0L) == (Seat < mate.Seat);
        }

        /// <summary>
        /// The yawn plays while sleep is held off for DrowseSeconds.
        /// </summary>
        private void Drowse() {
            _drowseUntil = Time.time + DrowseSeconds;
            if (Composes) _sitDir.React(this, "Позіхає", 0.2f);
        }

        /// <summary>
        /// Queues a follow-up run. Moments plays it after the delay, once the director is idle and
        /// the bird is awake.
        /// </summary>
        private void Then(string template, float after) { _then = template; _thenAt = Time.time + after; }

        /// <summary>
        /// Starts at most one idle moment per call. Timers are seeded on the first call. A foe
        /// drops queued follow-ups and repeats alarm reactions. Otherwise, in order: thunder,
        /// queued follow-up, asleep tuck, dawn stretch, cold, heat, then for homed birds only
        /// hunger, night nod, lookout, guard turn and boredom.
        /// </summary>
        private void Moments() {
            if (EnvMan.instance == null || View == null || _sitDir.HoldU >= 0f) return;
            float t = Time.time;
            if (_bornAt < 0f) {
                _bornAt = t;
                _mLookout = t + Random.Range(5f, 20f);
                _mTurn = t + Random.Range(0.5f, 1f) * GuardTurnEvery;
                _mHungry = t + Random.Range(5f, 15f);
                _mNod = t + Random.Range(5f, 20f);
                _mBored = t + Random.Range(10f, 30f);
            }
            string mode = Mode; bool home = mode.Length > 0, guard = mode == "g"; bool m = Munin;
            if (_foe != null) {
                _then = null;
                if (t >= _mFoe) { _mFoe = t + Random.Range(5f, 9f) * (m ? 0.8f : 1.2f); _sitDir.React(this, (m && Random.value < 0.5f) ? "Наїжачився" : "Насторожився", Random.Range(0f, 0.3f)); }
                return;
            }
            // Clearing the foe timer makes the next foe get an immediate reaction.
            _mFoe = 0f;
            // Roof and Ash Lands state are refreshed every 5 s.
            if (t >= _placeAt) { _placeAt = t + 5f; int _l; View.Env(out _roof, out _l); _ash = Heightmap.FindBiome(transform.position) == Heightmap.Biome.AshLands; }
            bool roof = _roof, ash = _ash;
            if (!roof && t >= _mThunder && Quirks.Env().Contains("thunder")) {
                _mThunder = t + Random.Range(15f, 45f);
                // The thunder timer advances even when a sleeping bird does not wake; it wakes
                // only ThunderWakes (35%) of the time.
                if (_asleep && Random.value > ThunderWakes) return;
                _asleep = false; _sitDir.React(this, "Грім", Random.Range(0.1f, 0.3f));
                return;
            }
            // Waits while anything is wanted or playing, so moments never cut each other off.
            if (_sitDir.Wanted != null || _sitDir.Playing) return;
            if (_then != null) {
                if (t >= _thenAt && !_asleep) { _sitDir.React(this, _then, 0.1f); _then = null; }
                return;
            }
            if (_asleep) {
                if (_sleptAt < 0f) _sleptAt = t;
                if (t - _sleptAt > 15f && t >= _mTuck) { _mTuck = t + Random.Range(40f, 80f); _sitDir.Want("Ховає голову", 0f, 3f); }
                return;
            }
            _sleptAt = -1f;
            bool night = EnvMan.IsNight();
            int day = EnvMan.instance.GetDay();
            float frac = EnvMan.instance.GetDayFraction();
            // Stretch once per in-game day between fractions 0.24 and 0.32. The day is marked even
            // under a roof, where the stretch is skipped and checking goes on.
            if (day != _mDawnDay && frac > 0.24f && frac < 0.32f) { _mDawnDay = day; if (!roof) { _sitDir.Want("Потягується", Random.Range(0f, 15f), 20f); return; } }
            // Ash Lands, or a heat area in the daytime when it is not cold, counts as hot. Cold
            // needs no heat, no roof and cold or freezing weather.
            bool hot = ash || _warmWant > 0.5f && !night && !EnvMan.IsCold(), cold = !hot && !roof && _warmWant < 0.5f && (EnvMan.IsCold() || EnvMan.IsFreezing());
            if (cold && t >= _mCold) { _mCold = t + Random.Range(40f, 90f); _sitDir.Want("Підібрав лапу", 0f, 8f); return; }
            if (hot && t >= _mHeat) { _mHeat = t + (ash ? Random.Range(30f, 60f) : Random.Range(60f, 120f)); _sitDir.Want("Спекотно", 0f, 8f); return; }
            if (!home) return;
            if (t >= _mHungry) {
                _mHungry = t + Random.Range(0.7f, 1.3f) * HungryEvery;
                // Hunger plays only when the cached food's satiety is 40 or less. The timer
                // advances either way.
                ItemDrop.ItemData cached = Home.Cache(View, Seat);
                if (cached != null && Satiety.Value(cached) <= 40f) { _sitDir.Want("Голодний", 0f, 8f); return; }
            }
            if (night && t >= _mNod) {
                _mNod = t + Random.Range(0.6f, 1.4f) * NodEvery;
                _sitDir.Want("Клює носом", 0f, 8f);
                if (Random.value < 0.5f) Then("Струшує головою", 0.2f);
                return;
            }
            if (t >= _mLookout) {
                _mLookout = t + Random.Range(0.6f, 1.4f) * (guard ? LookoutGuard : LookoutHome) * (m ? 0.8f : 1.2f);
                _sitDir.Want("Озирається", 0f, 10f);
                return;
            }
            if (guard && t >= _mTurn) {
                _mTurn = t + Random.Range(0.7f, 1.3f) * GuardTurnEvery;
                Perches.Occupant occ = View.At(Seat);
                // A guard turns round only when it can turn, no player is within FaceNear, and no
                // wall stands on the other side.
                if (occ != null && CanTurn && !AnyoneClose() && !Perches.WallAhead(View, Seat, !occ.Flip)) {
                    Perches.RequestTurn(View, Seat);
                    return;
                }
            }
            // Boredom starts BoredAfter seconds after the owner left, or after the bird appeared
            // if that was later. It then repeats every 0.6–1.4 × BoredEvery seconds.
            if (!_ownerWasNear && t - Mathf.Max(_ownerGoneAt, _bornAt) > BoredAfter && t >= _mBored) {
                _mBored = t + Random.Range(0.6f, 1.4f) * BoredEvery;
                _sitDir.Want(Bored[Random.Range(0, Bored.Length)], 0f, 10f);
            }
        }

        /// <summary>
        /// Reacts only after an absence of at least LongAway. A Munin with cached food at satiety
        /// 40 or less turns away; otherwise the bird shows joy, and half the time steps about
        /// afterwards.
        /// </summary>
        private void Welcome() {
            bool away = Time.time - _ownerGoneAt >= LongAway;
            if (!away || !Composes) return;
            _asleep = false;
            ItemDrop.ItemData cached = Home.Cache(View, Seat);
            bool hungry = Munin && cached != null && Satiety.Value(cached) <= 40f;
            _sitDir.React(this, hungry ? "Відвертається" : "Радіє тобі", Random.Range(0.3f, 0.8f));
            if (!hungry && Random.value < 0.5f) Then("Переступає", 0.3f);
        }

        /// <summary>
        /// Wakes the bird and plays the alarm run here. It returns the run length, or 0 when
        /// nothing played, and marks the bird busy for that length.
        /// </summary>
        internal float Windup(int seed) {
            if (!Composes) return 0f;
            _asleep = false;
            _wakeUntil = Mathf.Max(_wakeUntil, Time.time + WakeMin);
            if (!_sitDir.PlayHere(this, "Тривога", seed)) return 0f;
            ((ISitBird)this).BirdDid(_sitDir.Run.Seconds, true);
            return _sitDir.Run.Seconds;
        }

        /// <summary>
        /// Always shakes off. Then Munin triumphs 70% of the time, preens 15% and does nothing 15%;
        /// Hugin triumphs 45%, preens 40% and does nothing 15%.
        /// </summary>
        internal void AfterFight() {
            if (!Composes) return;
            _sitDir.React(this, "Струшується", 0.6f);
            float r = Random.value;
            if (r < (Munin ? 0.7f : 0.45f)) Then("Тріумфує", 0.3f);
            else if (r < 0.85f) Then("Чистить пір'я", 0.8f);
        }

        /// <summary>
        /// Wipes its beak, then puffs up 60% of the time.
        /// </summary>
        internal void BackFromHunt() {
            _sitDir.React(this, "Витирає дзьоб", 1.2f);
            if (Random.value < 0.6f) Then("Розпушився", 0.5f);
        }

        /// <summary>
        /// Seed parity chooses which foot to lift. This runs only when Apply has no Step act and no
        /// turn is active.
        /// </summary>
        private void TuckFoot() {
            SitRun run = Composes ? _sitDir.Run : null;
            if (run == null || !run.T.Tuck || _turnAt >= 0f || Pose == null) return;
            float w = SitW;
            if (w <= 0.001f) return;
            if ((run.Seed & 1) == 0) Pose.StepL = w * TuckFold; else Pose.StepR = w * TuckFold;
            Pose.Roll = TuckRoll * w;
        }

        /// <summary>
        /// Returns the closest feeder within Home.FeederReach, or null if none.
        /// </summary>
        private Transform NearestFeeder() {
            Transform best = null;
            float bd = Home.FeederReach * Home.FeederReach;
            foreach (FeederView f in FeederView.All) {
                if (f == null) continue;
                float dd = (f.transform.position - transform.position).sqrMagnitude;
                if (dd < bd) { bd = dd; best = f.transform; }
            }
            return best;
        }

        /// <summary>
        /// True when any player is within FaceNear.
        /// </summary>
        private bool AnyoneClose() {
            foreach (Player pl in Player.GetAllPlayers())
                if (pl != null && (pl.transform.position - transform.position).sqrMagnitude < FaceNear * FaceNear) return true;
            return false;
        }

        /// <summary>
        /// Stores the water volume, whether it is calm, the surface height at the start, and the
        /// ground offset below the bird (negative when above ground).
        /// </summary>
        private void WaveBegin(float ground) {
            _wave = null; _waveCalm = false;
            Vector3 p = transform.position;
            _wave = WaterFx.VolumeAt(p, out _waveCalm);
            if (_wave == null) return;
            _waveStart = _wave.GetWaterSurface(p, 1f);
            _waveFloor = ground - p.y;
        }

        /// <summary>
        /// The water surface height at the bird, or fallback when there is no volume. Calm water is
        /// sampled without waves.
        /// </summary>
        private Vector3 WaterFace(float fallback) {
            Vector3 p = transform.position;
            return new Vector3(p.x, _wave != null ? _wave.GetWaterSurface(p, _waveCalm ? 0f : 1f) : fallback, p.z);
        }

        /// <summary>
        /// Bobs only in rough water during a bath or paddling. The lift is the surface rise since
        /// the start, but never lower than the ground offset, so the bird does not sink into the
        /// bed.
        /// </summary>
        private float WaveLift() {
            if (_wave == null || _waveCalm || _bathFrom < 0f && Time.time >= _paddleUntil) return 0f;
            return Mathf.Max(_wave.GetWaterSurface(transform.position, 1f) - _waveStart, _waveFloor);
        }

        /// <summary>
        /// One stable hash key per seat, 0 to 3, read through BirdKey.
        /// </summary>
        private static readonly int[] SeatKeys = {
            "RavenWatch_SitP0".GetStableHashCode(), "RavenWatch_SitP1".GetStableHashCode(),
            "RavenWatch_SitP2".GetStableHashCode(), "RavenWatch_SitP3".GetStableHashCode()
        };
        /// <summary>
        /// Distances in metres: activity, owner greeting, stranger and foe ranges.
        /// </summary>
        internal static float Near = 30f, OwnerNear = 8f, StrangerNear = 6f, FoeNear = 15f;
        internal static float RestHugin = 14f, RestMunin = 6f, HeadEaseHugin = 0.28f, HeadEaseMunin = 0.05f;
        internal static float AlertWing = 25f, SleepHead = 35f, SleepHunch = 15f;
        /// <summary>
        /// Sideways Step walking: stride length, seconds per step, foot lift and roll.
        /// </summary>
        internal static float WalkStride = 0.012f, WalkStepSeconds = 0.32f, WalkLift = 0.7f, WalkRoll = 4f;
        /// <summary>
        /// Sidle limits: remaining gap, largest offset, extra hold, largest height difference and
        /// largest spacing.
        /// </summary>
        internal static float SidleGap = 0.26f, SidleMax = 0.6f, SidleBack = 0.4f, SidleLevel = 0.12f, SidleMaxApart = 1.5f;
        /// <summary>
        /// Sidle gait per kind (H Hugin, M Munin): stride, seconds per step, pause, bob and hop
        /// chance.
        /// </summary>
        internal static float GaitStrideH = 0.075f, GaitStrideM = 0.05f, GaitStepH = 0.34f, GaitStepM = 0.2f,
            GaitPause = 0.25f, GaitBob = 0.007f, GaitHopM = 0.4f, GaitHopH = 0.1f;
        internal static float SidleTurnH = 28f, SidleTurnM = 38f;
        internal static float SleepCrouch = 0.35f, SleepPuff = 0.7f, SleepYaw = 28f, PeekMin = 25f, PeekMax = 50f;
        internal static float PeckDip = 38f, PeckHz = 2.2f, PeckOpen = 14f;
        internal static float WakeMin = 15f, WakeMax = 30f;
        /// <summary>
        /// Stand and sit timing in seconds. SitSeconds is the length of a full sit transition.
        /// </summary>
        internal static float StandAfterLandMin = 1.5f, StandAfterLandMax = 3.5f, StandRest = 90f, StandMin = 8f, StandMax = 25f, SitSeconds = 0.8f;
        internal static float FaceCheckAfter = 1.2f, FaceEvery = 30f, FaceNear = 12f;
        /// <summary>
        /// Idle moment periods in seconds, each usually randomised by 0.6–1.4 when used.
        /// </summary>
        internal static float LookoutHome = 40f, LookoutGuard = 16f, GuardTurnEvery = 150f, BoredAfter = 180f, BoredEvery = 60f,
            HungryEvery = 45f, NodEvery = 28f, ShiftSeconds = 180f, LongAway = 120f, DrowseSeconds = 3.5f;
        internal static float TuckFold = 1.5f, TuckRoll = 5f, ThunderWakes = 0.35f;
        /// <summary>
        /// Run names picked at random for boredom.
        /// </summary>
        private static readonly string[] Bored = { "Позіхає", "Дзьобає жердину", "Переступає", "Чистить пір'я" };

        /// <summary>
        /// One-shot acts started by BirdPlay and ended in Live once their length has passed.
        /// </summary>
        private enum Act { None, Shake, Step }
        /// <summary>
        /// A bone's transform together with its rest local rotation.
        /// </summary>
        private sealed class Bone { public Transform T; public Quaternion Rest; }
    }
}
