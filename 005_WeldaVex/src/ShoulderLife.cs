/*
 * Animates a raven visual on a Unity rig: head look, spine hunch, wing poses and beats, leg tuck,
 * landing and flight-clip playback, plus small perched motions such as breathing, tail, hops and
 * beak clacks. Apply is the per-frame entry point. It runs either the takeoff keys, the flight
 * path (SampleFly, then Tuck, FlareWings and FlightSmall), or the perched path (SitBase, SitLean,
 * the sit director, head look, Wings, SmallMotion and SitPose). Static fields hold tuning values
 * and clip analysis (fly clip, loop bounds, landing curve, stroke tops) shared by every instance.
 * Init must set Player, the animator and the bone handles; until Player is set, Apply returns at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// One component per raven visual; Munin tells which of the owner's two birds this is, and
    /// Shoulder.LifeOf(player, munin) finds it again. It also implements ISitBird so the sit
    /// director can query and drive it.
    /// </summary>
    internal class ShoulderLife : MonoBehaviour, ISitBird
    {
        /// <summary>
        /// Only the upper bounds are configurable; the lower bounds (-75 yaw, -35 pitch) are
        /// written inline in Turn, LookAt and Nod, so yaw spans ±75° and pitch -35° to 35°.
        /// </summary>
        private const float MaxYaw = 75f;
        private const float MaxPitch = 35f;
        /// <summary>
        /// Used both to register the handler in Register and to send the event in Hug, so both must
        /// use the same name.
        /// </summary>
        private const string RpcHeal = "RavenWatch_PoseHeal";
        internal static float LookRange = 20f;
        internal static float BossRange = 40f;
        /// <summary>
        /// Radius in metres within which Search picks the nearest other player as a head target; it
        /// also seeds the best distance, so players farther away are never chosen.
        /// </summary>
        internal static float PlayerRange = 6f;
        /// <summary>
        /// Head pitch in degrees while asleep; HunchDegrees is the matching spine bend, both
        /// applied about the owner's right axis in Apply.
        /// </summary>
        internal static float SleepyDegrees = 35f;
        internal static float HunchDegrees = 15f;

        internal Player Player;
        internal bool Munin;
        internal int Level;
        /// <summary>
        /// _head and _spine are found once in Init; the _base/_written/_wrote triples below let
        /// Apply add an offset each frame without stacking it onto last frame's write.
        /// </summary>
        private Transform _head;
        private Transform _spine;
        private Quaternion _spineBase;
        private Quaternion _spineWritten;
        private bool _spineWrote;
        private Animator _anim;
        private Quaternion _base;
        private Quaternion _written;
        private bool _wrote;
        private Character _foe;
        private Transform _thing;
        /// <summary>
        /// Search runs at most every 0.4 s; _nextSearch holds the next allowed time and is shared
        /// by Apply and Nod.
        /// </summary>
        private float _nextSearch;
        private float _nextGlance;
        private float _glanceUntil;
        private float _awakeUntil;
        private float _glanceYaw;
        private float _glancePitch;
        /// <summary>
        /// Last EyeGlow.Version applied to this bird; a mismatch in Apply reapplies the glow.
        /// </summary>
        private int _eyes;
        private static bool _bonesLogged;

        /// <summary>
        /// Manual wing-pose override, used by Wings only when TestWings is set and the bird belongs
        /// to the local player.
        /// </summary>
        internal static bool TestWings;
        internal static float TestOut;
        internal static float TestUp;
        internal static float TestElbow;
        /// <summary>
        /// Wing angles in degrees: Out spreads the shoulder about vertical, Up raises it about the
        /// forward axis, Elbow folds the forearm; Beat is the stroke amplitude and Hz the stroke
        /// rate.
        /// </summary>
        internal static float FlapOut = 55f;
        internal static float FlapUp = 35f;
        internal static float FlapBeat = 40f;
        internal static float FlapHz = 3f;
        internal static float HoverHz = 2.1f;
        internal static float GlideOut = 70f;
        internal static float GlideUp = 10f;
        internal static float GlideElbow = 45f;
        internal static float RunOut = 50f;
        internal static float RunUp = -20f;
        internal static float RunElbow = 10f;
        internal static float RunSpeed = 5f;
        internal static float RunBeat = 7f;
        internal static float RunBeatHz = 1.8f;
        internal static float TakeOffUp = 20f;
        internal static float TakeOffBeat = 75f;
        internal static float TakeOffHz = 2.4f;
        /// <summary>
        /// Null when the rig has no wing1 bone on that side; FindWing returns null then and
        /// PoseWing skips it.
        /// </summary>
        private ShoulderLife.Wing _left;
        private ShoulderLife.Wing _right;
        private float _flapUntil;
        /// <summary>
        /// Smoothed wing targets; the _in* values are extra angles added only to the wing nearer
        /// the owner's head.
        /// </summary>
        private float _out;
        private float _up;
        private float _elbow;
        private float _inOut;
        private float _inUp;
        private float _inElbow;
        /// <summary>
        /// GiftPose arguments are (out, up, elbow, innerOut, innerUp, innerElbow, shake). "heal"
        /// sets only the inner values, so only the wing next to the owner's head moves.
        /// </summary>
        internal static readonly Dictionary<string, GiftPose> Poses = new Dictionary<string, GiftPose>
        {
            { "fury", new GiftPose(65f, 30f, 50f, 0f, 0f, 0f, 4f) },
            { "scream", new GiftPose(85f, 50f, 70f, 0f, 0f, 0f, 2f) },
            { "heal", new GiftPose(0f, 0f, 0f, 70f, 15f, 70f, 0f) },
            { "dress", new GiftPose(55f, 35f, 45f, 0f, 0f, 0f, 3f) },
        };
        internal static float ScreamSeconds = 1.3f;
        internal static float HealSeconds = 2.5f;
        /// <summary>
        /// Name of the active Poses entry, shown until _momentUntil; Wings clears it once that time
        /// has passed.
        /// </summary>
        private string _moment;
        private float _momentUntil;

        private Vector3 _lastPos;
        /// <summary>
        /// Horizontal speed of the owner in m/s, smoothed in Wings; it selects the running wing
        /// pose and is exposed to the sit director as BirdSpeed.
        /// </summary>
        private float _speed;
        private float _flapFrom;

        internal static float FuryFlareSeconds = 0.5f;
        internal static float FuryGapMin = 1.6f;
        internal static float FuryGapMax = 3.2f;
        internal static float FuryCawChance = 0.25f;
        internal static float FuryHunch = 10f;
        /// <summary>
        /// Next fury flare time; 0 means unseeded, and Apply resets it to 0 whenever fury is not
        /// shown so the first flare after fury starts comes 0.3–1 s later.
        /// </summary>
        private float _furyNext;
        private float _furyFlareFrom = -1f;
        /// <summary>
        /// Glide-burst state for LeapWings; _lgBob at 0 means not seeded, and Apply zeroes it when
        /// gliding stops so the next glide reseeds.
        /// </summary>
        private float _lgNext;
        private float _lgUntil;
        private float _lgFrom;
        private float _lgHz;
        private float _lgBob;
        private float _lgBobPhase;
        private bool _takingOff;
        /// <summary>
        /// Takeoff key state: _takingOff is cleared by TakeoffActive once TakeoffKeys.Duration has
        /// passed since _takeoffStarted.
        /// </summary>
        private bool _vanillaFly;
        private float _takeoffStarted = -1f;
        /// <summary>
        /// _flyT is the fraction through the flight loop (its integer part counts loops); _flyClock
        /// is unscaled flight time for leg bob and flight look.
        /// </summary>
        private float _flyT;
        private float _flyClock;
        private float _flapRate = 1f;
        private TakeoffKeys.Rig _takeoffRig;
        internal static float TakeoffEntrySeconds = 0.14f;
        internal static float TakeoffBlendSeconds = 0.22f;

        /// <summary>
        /// Lets a remote heal event play the "heal" moment on the target player's Munin bird for
        /// HealSeconds.
        /// </summary>
        internal static void Register()
        {
            RavenFx.Register(RpcHeal, new Action<Player>(p => Moment(p, true, "heal", HealSeconds)));
        }

        /// <summary>
        /// Sends the heal event for player p, passing the same handler that Register installs.
        /// </summary>
        internal static void Hug(Player p)
        {
            RavenFx.Broadcast(RpcHeal, p, new Action<Player>(x => Moment(x, true, "heal", HealSeconds)));
        }

        /// <summary>
        /// Later calls replace earlier ones; there is no queue. Nothing happens when the bird is
        /// missing, asleep, or the pose name is not in Poses.
        /// </summary>
        internal static void Moment(Player p, bool munin, string pose, float seconds)
        {
            ShoulderLife life = Shoulder.LifeOf(p, munin);
            if (life == null || life.Asleep || !Poses.ContainsKey(pose))
                return;
            life._moment = pose;
            life._momentUntil = Time.time + seconds;
        }

        /// <summary>
        /// Extends the flap window rather than restarting it. Phase and rate are re-rolled only if
        /// the previous window had ended, so overlapping calls keep one smooth beat. Mathf.Max
        /// keeps the longer window: flapping until now+2 s, Flap(0.5) leaves it at now+2 s.
        /// </summary>
        internal void Flap(float seconds)
        {
            if (Asleep)
                return;
            if (Time.time >= _flapUntil)
            {
                // Back-dates the start by up to one beat period (1/FlapHz, 0.33 s at 3 Hz) so
                // birds do not start in step.
                _flapFrom = Time.time - UnityEngine.Random.value / FlapHz;
                _flapRate = UnityEngine.Random.Range(0.85f, 1.15f);
            }
            _flapUntil = Mathf.Max(_flapUntil, Time.time + seconds);
        }

        /// <summary>
        /// Glide pose with occasional flapping bursts. A burst lasts 1–3 whole beats, since the
        /// integer Range(1, 4) yields 1, 2 or 3; at 2.5 Hz two beats take 0.8 s. The next burst
        /// comes 0.5–1.8 s after the end. Between bursts hz and amp stay 0, so Wings sets mode 0.
        /// </summary>
        private void LeapWings(out float o, out float u, out float e, out float hz, out float amp)
        {
            hz = 0f;
            amp = 0f;
            float now = Time.time;
            // First call after a reset: picks the bob rate (1.8–3.2 rad/s), its phase, and a first
            // burst 0.1–0.9 s away.
            if (_lgBob <= 0f)
            {
                _lgBob = UnityEngine.Random.Range(1.8f, 3.2f);
                _lgBobPhase = UnityEngine.Random.value * Mathf.PI * 2f;
                _lgNext = now + UnityEngine.Random.Range(0.1f, 0.9f);
                _lgUntil = 0f;
            }
            if (now >= _lgNext && now >= _lgUntil)
            {
                // Munin beats faster (3–3.9 Hz) than the other bird (2.3–3 Hz).
                _lgHz = Munin ? UnityEngine.Random.Range(3f, 3.9f) : UnityEngine.Random.Range(2.3f, 3f);
                _lgFrom = now;
                _lgUntil = now + UnityEngine.Random.Range(1, 4) / _lgHz;
                _lgNext = _lgUntil + UnityEngine.Random.Range(0.5f, 1.8f);
            }
            if (now < _lgUntil)
            {
                hz = _lgHz;
                if (Munin)
                {
                    o = FlapOut * 0.45f;
                    u = FlapUp * 0.6f;
                    e = FlapOut * 0.25f;
                    amp = FlapBeat * 0.8f;
                    return;
                }
                o = FlapOut;
                u = FlapUp;
                e = FlapOut * 0.6f;
                amp = FlapBeat * 0.9f;
                return;
            }
            o = GlideOut;
            // The glide bobs the up angle by ±4° so the held wings are not frozen.
            u = GlideUp + Mathf.Sin(now * _lgBob + _lgBobPhase) * 4f;
            e = GlideElbow;
        }

        /// <summary>
        /// Low crouched wings that flare open at random gaps of FuryGapMin to FuryGapMax seconds,
        /// sometimes with a caw. During a flare, the flare value rises linearly over the first
        /// quarter of FuryFlareSeconds and falls over the other three quarters.
        /// </summary>
        private void FuryPose(out float o, out float u, out float e)
        {
            float now = Time.time;
            if (_furyNext <= 0f)
                _furyNext = now + UnityEngine.Random.Range(0.3f, 1f);
            if (now >= _furyNext)
            {
                _furyFlareFrom = now;
                _furyNext = now + UnityEngine.Random.Range(FuryGapMin, FuryGapMax);
                if (UnityEngine.Random.value < FuryCawChance)
                    Caw(UnityEngine.Random.Range(0.8f, 0.95f), 0.55f);
            }
            float flare = 0f;
            if (_furyFlareFrom >= 0f)
            {
                // Example with FuryFlareSeconds 0.5: at 0.0625 s t=0.125 and flare=0.5; at 0.25 s
                // t=0.5 and flare=1-(0.25/0.75)=0.67. The Max(0.1) guards against division by
                // zero.
                float t = (now - _furyFlareFrom) / Mathf.Max(0.1f, FuryFlareSeconds);
                if (t >= 1f)
                    _furyFlareFrom = -1f;
                else
                    flare = t < 0.25f ? t / 0.25f : 1f - (t - 0.25f) / 0.75f;
            }
            // A 23 rad/s, 2.5° tremble that fades to nothing at full flare.
            float tremble = Mathf.Sin(now * 23f) * 2.5f * (1f - flare);
            o = Mathf.Lerp(12f, 72f, flare);
            u = Mathf.Lerp(10f, 42f, flare) + tremble;
            e = Mathf.Lerp(8f, 58f, flare);
        }

        /// <summary>
        /// Switches the bird between flight and perched animation. Order matters: a running landing
        /// is cancelled first and its animator state kept in PendingState for the next BeginLand.
        /// Root bones are put back before _rootBones is dropped. The skeleton is then rebased, the
        /// flight modifiers are cleared, and on leaving flight the takeoff, levelling, leg and
        /// flare state are reset.
        /// </summary>
        internal bool VanillaFly
        {
            get { return _vanillaFly; }
            set
            {
                if (_vanillaFly == value)
                    return;
                // Saves the animator state the landing meant to restore so it is not lost when
                // flight interrupts the landing.
                if (value && _landing && _landState != 0)
                {
                    PendingState = _landState;
                    _landState = 0;
                }
                if (value && _landing)
                {
                    _landing = false;
                    if (_rootBones != null)
                    {
                        for (int i = 0; i < _rootBones.Length; i++)
                        {
                            if (_rootBones[i] != null)
                                _rootBones[i].localPosition = _rootPos[i];
                        }
                        _rootBones = null;
                    }
                }
                // A takeoff hold still running keeps its crouch: the skeleton blend is stretched
                // over the rest of it, and _flyT is not re-rolled below.
                bool held = value && Time.time < _flyHoldUntil;
                RavenSkeleton sk = Skel;
                if (sk != null)
                {
                    // When the animator was driving the pose, the skeleton is marked inactive
                    // before it is rebased.
                    if (_anim != null && _anim.enabled)
                        sk.Active = false;
                    sk.SetBase(value ? FlyD : (System.Action)null, value ? BlendTakeOff : BlendLand, 0f);
                    sk.Begin();
                    if (held)
                        sk.Stretch(_flyHoldUntil - Time.time + BlendTakeOff, _flyUnfold);
                }
                Flight = new WingMods.State();
                _mods.Reset();
                // -100 keeps KeyWings from taking the first frame for a key wrap (kx < _mixX - 5
                // cannot hold), so no mix is committed on entry.
                _mixX = -100f;
                _vanillaFly = value;
                if (_anim != null)
                    _anim.enabled = sk == null && (!value || FlyClip(_anim) == null);
                if (!value)
                {
                    FinishTakeoff();
                    Unlevel();
                    _tuck = 0f;
                    _reach = 0f;
                    FlapRate = 1f;
                    Flare = 0f;
                    Mix.Clear();
                }
                if (!value && _rootBones != null)
                {
                    for (int i = 0; i < _rootBones.Length; i++)
                    {
                        if (_rootBones[i] != null)
                            _rootBones[i].localPosition = _rootPos[i];
                    }
                    _rootBones = null;
                }
                // A random phase so two birds taking off together do not beat in step.
                if (!held)
                    _flyT = UnityEngine.Random.Range(0f, 1f);
            }
        }

        /// <summary>
        /// Getter with a side effect: once TakeoffKeys.Duration has passed it clears _takingOff and
        /// starts a TakeoffBlendSeconds ease from the current pose. Apply reads it once per frame
        /// into a local for this reason.
        /// </summary>
        private bool TakeoffActive
        {
            get
            {
                if (!_takingOff)
                    return false;
                if (Time.time - _takeoffStarted < TakeoffKeys.Duration)
                    return true;
                _takingOff = false;
                if (TakeoffKeys.Active && _skel != null)
                    _skel.EaseFromNow(TakeoffBlendSeconds);
                return false;
            }
        }

        internal void FinishTakeoff()
        {
            _takingOff = false;
            _takeoffStarted = -1f;
        }

        /// <summary>
        /// The rig is built lazily from this transform. The pose is skipped unless takeoff keys are
        /// active or force is set.
        /// </summary>
        internal void ApplyTakeoffPose(float phase, bool resetToBase, float weight = 1f, bool force = false)
        {
            if (!force && !TakeoffKeys.Active)
                return;
            if (_takeoffRig == null)
                _takeoffRig = new TakeoffKeys.Rig(transform);
            _takeoffRig.Apply(phase, weight, resetToBase);
        }

        internal bool HasTakeoffBone(int index)
        {
            if (_takeoffRig == null)
                _takeoffRig = new TakeoffKeys.Rig(transform);
            return _takeoffRig.HasBone(index);
        }

        internal bool Landing
        {
            get { return _landing; }
        }

        /// <summary>
        /// Landing tuning: LandLead and LandAfter set the window around touchdown in clip seconds;
        /// LandSpeed scales playback.
        /// </summary>
        internal static float LandLead = 0.5f;
        internal static float LandAfter = 3f;
        internal static float LandSpeed = 1f;
        /// <summary>
        /// Static landing analysis shared by all birds: the clip window _landA to _landB, the
        /// touchdown time, the 33-point progress curve _landWay, and the perch root positions by
        /// lowercase bone name. -1 means not yet analysed.
        /// </summary>
        private static AnimationClip _landClip;
        private static bool _landLooked;
        private static float _landA = -1f;
        private static float _landB = -1f;
        private static float _landTouch = -1f;
        private static float[] _landWay;
        private static Dictionary<string, Vector3> _landRoot;
        private bool _landing;
        /// <summary>
        /// _landT is the fraction through the landing window; _landWay0 is the curve value where
        /// this landing started, so progress is reported from 0.
        /// </summary>
        private float _landT;
        private int _landState;
        private float _landWay0;
        private float _landRate = 1f;
        private float _landStyleRate = 1f;
        /// <summary>
        /// LandHold freezes landing playback; LandNudge is a one-shot scrub added to _landT and
        /// cleared by StepLand.
        /// </summary>
        internal static bool LandHold;
        internal static float LandNudge;
        /// <summary>
        /// Animator state hash to restore after the next landing, handed over by VanillaFly when
        /// flight interrupted a landing.
        /// </summary>
        internal int PendingState;
        internal LandStyle NextLand;
        private LandStyle _land;
        private int _settleKind;
        private float _settleAt;
        /// <summary>
        /// Takeoff hold window set by TakeoffHold; _flyHoldUntil -1 means none. Crouch is the leg
        /// crouch time and unfold the skeleton stretch.
        /// </summary>
        private float _flyHoldFrom;
        private float _flyHoldUntil = -1f;
        private float _flyCrouch = 0.2f;
        private float _flyUnfold;

        /// <summary>
        /// Measured time from window start to touchdown. Example: touch 1.2 s with LandLead 0.5
        /// gives A=0.7 and 0.5; touch 0.3 s gives A=0, so 0.3. Before analysis it returns LandLead.
        /// </summary>
        internal static float LandLeadSeconds
        {
            get { return _landA >= 0f && _landTouch > _landA ? _landTouch - _landA : LandLead; }
        }

        internal float LandU
        {
            get { return Mathf.Clamp01(_landT); }
        }

        /// <summary>
        /// Forces the next LandClip call to search and analyse again.
        /// </summary>
        internal static void ReLand()
        {
            _landLooked = false;
            _landClip = null;
            _landA = _landB = -1f;
        }

        /// <summary>
        /// Finds the landing clip once per process by name: the first containing "swoopin", "flyin"
        /// or "land", excluding "island". The flag is set only once an animator controller exists,
        /// so calls made before that retry later. The found clip is analysed at once; without one,
        /// callers fall back to their own settle.
        /// </summary>
        private AnimationClip LandClip()
        {
            if (_landLooked)
                return _landClip;
            if (_anim == null || _anim.runtimeAnimatorController == null)
                return null;
            _landLooked = true;
            foreach (AnimationClip c in _anim.runtimeAnimatorController.animationClips)
            {
                if (c == null)
                    continue;
                string n = c.name.ToLowerInvariant();
                if (n.Contains("swoopin") || n.Contains("flyin") || (n.Contains("land") && !n.Contains("island")))
                {
                    _landClip = c;
                    break;
                }
            }
            if (_landClip != null)
            {
                long t0 = Slow.Start();
                FindLanding(_landClip);
                Slow.End(t0, "raven landing analysis");
            }
            else
                Log("Landing clip: none found, our own settle is used");
            return _landClip;
        }

        /// <summary>
        /// Measures where the landing clip touches down. It samples the hip position, relative to
        /// the animator, 240 times. Touchdown is the first sample within 4% of the largest distance
        /// from the final perch position. The play window, the perch root positions from the idle
        /// clip, and a monotone 0–1 progress curve follow. The rig is snapshotted first and
        /// restored after, since SampleAnimation writes into the live bones.
        /// </summary>
        private void FindLanding(AnimationClip clip)
        {
            Transform hip = null;
            // Prefers a bone named hip or hips; "armature" is only a fallback and is replaced if a
            // hip turns up later in the walk.
            foreach (Transform t in _anim.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (n == "hip" || n == "hips")
                {
                    hip = t;
                    break;
                }
                if (hip == null && n == "armature")
                    hip = t;
            }
            Transform[] bones = _anim.GetComponentsInChildren<Transform>(true);
            Quaternion[] r = new Quaternion[bones.Length];
            Vector3[] l = new Vector3[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                r[i] = bones[i].localRotation;
                l[i] = bones[i].localPosition;
            }
            float len = clip.length;
            // Dividing by 239 puts sample 0 at time 0 and sample 239 exactly at the clip end.
            float dt = len / 239f;
            Vector3[] pos = new Vector3[240];
            for (int k = 0; k < 240; k++)
            {
                clip.SampleAnimation(_anim.gameObject, k * dt);
                pos[k] = hip != null ? _anim.transform.InverseTransformPoint(hip.position) : Vector3.zero;
            }
            clip.SampleAnimation(_anim.gameObject, len);

            // Perch root positions are read from frame 0 of the first looping "idle" clip. Without
            // one they come from the landing clip's last frame sampled just above.
            AnimationClip idle = null;
            foreach (AnimationClip c in _anim.runtimeAnimatorController.animationClips)
            {
                if (c != null && c.name.ToLowerInvariant().Contains("idle") && c.isLooping)
                {
                    idle = c;
                    break;
                }
            }
            if (idle != null)
                idle.SampleAnimation(_anim.gameObject, 0f);
            _landRoot = new Dictionary<string, Vector3>();
            string found = "";
            foreach (Transform root in bones)
            {
                string rn = root.name.ToLowerInvariant();
                // Only these root-like names are recorded, and only the first bone of each
                // lowercase name.
                if (rn != "armature" && rn != "hip" && rn != "hips" && rn != "root" && rn != "body")
                    continue;
                if (_landRoot.ContainsKey(rn))
                    continue;
                _landRoot[rn] = root.localPosition;
                found += " " + root.name + " " + root.localPosition.ToString("F3");
            }
            if (LogLandings)
                Log("Landing perch roots (" + (idle != null ? idle.name : "no idle clip") + "):" + found);
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].localRotation = r[i];
                bones[i].localPosition = l[i];
            }

            // Example: if the hip strays at most 0.5 from its final position, touchdown is the
            // first sample within 0.02 of it. If the hip never moves, at stays 239 and touchdown
            // is the clip end.
            Vector3 perch = pos[239];
            float spread = 0f;
            for (int k = 0; k < 240; k++)
                spread = Mathf.Max(spread, (pos[k] - perch).magnitude);
            int at = 239;
            if (spread > 0.0001f)
            {
                for (int k = 0; k < 240; k++)
                {
                    if ((pos[k] - perch).magnitude <= spread * 0.04f)
                    {
                        at = k;
                        break;
                    }
                }
            }
            float touch = at * dt;
            _landTouch = touch;
            _landA = Mathf.Max(0f, touch - LandLead);
            _landB = Mathf.Min(len, touch + LandAfter);
            // Windows shorter than 0.2 s fall back to the clip's last 1.5 s.
            if (_landB - _landA < 0.2f)
            {
                _landA = Mathf.Max(0f, len - 1.5f);
                _landB = len;
            }
            _landWay = new float[33];
            float start = (Sample(pos, dt, _landA) - perch).magnitude;
            float peak = 0f;
            for (int i = 0; i <= 32; i++)
            {
                float t = Mathf.Lerp(_landA, _landB, i / 32f);
                // Closeness q = 1 - distance/start: with start 0.4 and distance 0.1, q is 0.75.
                // The running peak keeps the curve from going backwards; with no start distance a
                // smoothstep is used.
                float q = start <= 0.0001f
                    ? Mathf.SmoothStep(0f, 1f, i / 32f)
                    : Mathf.Clamp01(1f - (Sample(pos, dt, t) - perch).magnitude / start);
                peak = Mathf.Max(peak, q);
                _landWay[i] = peak;
            }
            // The end is forced to 1 so a finished landing always reports full progress.
            _landWay[32] = 1f;
            Log("Landing clip: " + clip.name + " (" + len.ToString("0.00") + " s), touches down at "
                + touch.ToString("0.00") + " s, played " + _landA.ToString("0.00") + "–" + _landB.ToString("0.00") + " s");
        }

        /// <summary>
        /// Linear lookup into the evenly spaced samples; f is clamped at both ends. Example dt
        /// 0.01, t 0.025: f=2.5, half-way between p[2] and p[3].
        /// </summary>
        private static Vector3 Sample(Vector3[] p, float dt, float t)
        {
            float f = t / dt;
            int i = Mathf.Clamp((int)f, 0, p.Length - 1);
            int j = Mathf.Min(i + 1, p.Length - 1);
            return Vector3.Lerp(p[i], p[j], f - i);
        }

        /// <summary>
        /// Maps landing fraction u to progress through the measured curve, or to a smoothstep
        /// u²(3−2u) before analysis. Example u=0.5: x=16, blending _landWay[16] and _landWay[17]
        /// with weight 0.
        /// </summary>
        private static float Way(float u)
        {
            if (_landWay == null)
                return u * u * (3f - 2f * u);
            float x = Mathf.Clamp01(u) * 32f;
            int i = Mathf.Min((int)x, 32);
            int j = Mathf.Min(i + 1, 32);
            return Mathf.Lerp(_landWay[i], _landWay[j], x - i);
        }

        internal bool BeginLand()
        {
            return BeginLand(-1f);
        }

        /// <summary>
        /// Starts a landing; from is a clip time to join at, or -1 for the window start. NextLand
        /// is consumed even when the landing cannot start. The animator state is captured (or taken
        /// from PendingState) to be replayed when the landing ends. Returns false without an
        /// animator, clip or analysis.
        /// </summary>
        internal bool BeginLand(float from)
        {
            _land = NextLand ?? Landings.Pick(Player, Munin, Motor != null ? Motor.Char() : null);
            NextLand = null;
            if (_anim == null || LandClip() == null || _landA < 0f)
                return false;
            _landing = true;
            _landRate = 1f;
            _landStyleRate = _land.ClipRate;
            // Example: window 0.7–4.2 s joined at 1.4 s gives _landT = 0.7/3.5 = 0.2.
            _landT = from > _landA ? Mathf.Clamp01((from - _landA) / Mathf.Max(0.05f, _landB - _landA)) : 0f;
            _landState = 0;
            if (from >= 0f && _anim.isInitialized)
                _landState = _anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
            else if (PendingState != 0)
                _landState = PendingState;
            PendingState = 0;
            _landWay0 = Way(_landT);
            bool was = _anim.enabled;
            _anim.enabled = false;
            if (_rootBones == null)
                HoldRoots();
            RavenSkeleton sk = Skel;
            if (sk != null)
            {
                if (was)
                    sk.Active = false;
                sk.SetBase(LandD, BlendLand, 0f);
                sk.Begin();
            }
            // Overwrites the held root positions with the perch positions, so LandBase pins the
            // roots where the perched pose has them.
            if (_landRoot != null)
            {
                for (int i = 0; i < _rootBones.Length; i++)
                {
                    Vector3 to;
                    if (_rootBones[i] != null && _landRoot.TryGetValue(_rootBones[i].name.ToLowerInvariant(), out to))
                        _rootPos[i] = to;
                }
            }
            return true;
        }

        internal string LandInfo
        {
            get { return _land != null ? _land.Describe() : "—"; }
        }

        /// <summary>
        /// Adds the landing style's wing and body keys on top of the landing clip. Weight ramps in
        /// over the first 12% of the window, holds until touchdown, and fades over the next 35%,
        /// each ramp smoothstepped. len is the window length in seconds, so touch is a fraction of
        /// the window; before analysis it is 0.3.
        /// </summary>
        private void LandWings(float u, float len)
        {
            if (_land == null)
                return;
            FlightTemplate pose = _land.Pose;
            bool posed = pose != null && pose.UsePose;
            if (!posed && Mathf.Abs(_land.Tilt) < 0.5f)
                return;
            float touch = _landTouch > _landA ? Mathf.Clamp01((_landTouch - _landA) / len) : 0.3f;
            float arm = Mathf.Clamp01(u / 0.12f);
            float off = u <= touch ? 1f : 1f - Mathf.Clamp01((u - touch) / 0.35f);
            // Example with touchdown at 0.4: at u=0.06 arm=0.5 gives 0.5 after smoothstep; at
            // u=0.575 off=0.5 gives 0.5.
            float w = arm * arm * (3f - 2f * arm) * off * off * (3f - 2f * off);
            if (w <= 0.001f)
                return;
            if (_kl == null)
                WingKeys.Find(transform, out _kl, out _kr);
            float hz = Landings.LandBeatHz * (pose != null && pose.UseMotion ? pose.Beat : 1f);
            // Key position 0..10 over one beat; the style's phase in radians shifts it by a
            // fraction of a beat.
            float kv = Mathf.Repeat((Time.time * hz + _land.Phase / (2f * Mathf.PI)) * 10f, 10f);
            for (int c = 0; c < 3; c++)
            {
                Vector3 v = posed ? pose.At(kv, c) * w : Vector3.zero;
                _addL[c] = v;
                _addR[c] = v;
            }
            // Tilt raises one shoulder and lowers the other by the same angle.
            _addL[0].y += _land.Tilt * w;
            _addR[0].y -= _land.Tilt * w;
            Quaternion to = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            WingKeys.ApplyAdds(_kl, _kr, to, _addL, _addR);
            if (posed)
            {
                if (_bodyBones == null)
                    _bodyBones = WingKeys.FindBody(transform);
                for (int i = 0; i < 4; i++)
                    _bodyAdd[i] = pose.At(kv, 3 + i) * w;
                WingKeys.ApplyBody(_bodyBones, to, _bodyAdd);
            }
        }

        /// <summary>
        /// Schedules the landing style's settle motion 0.05–0.25 s from now; SettleStep performs
        /// it.
        /// </summary>
        internal void SettleLater()
        {
            if (_land == null || Asleep)
                return;
            _settleKind = _land.Settle;
            _settleAt = Time.time + UnityEngine.Random.Range(0.05f, 0.25f);
        }

        /// <summary>
        /// Runs a scheduled settle once: 1 hop, 2 flap, 3 sidestep, 4 hop with flap. The kind is
        /// cleared before the checks, so a settle blocked by droopiness or AnimDirector is dropped,
        /// not retried.
        /// </summary>
        private void SettleStep()
        {
            if (_settleKind <= 0 || Time.time < _settleAt)
                return;
            int kind = _settleKind;
            _settleKind = 0;
            if (Droopy || !AnimDirector.MayIdle(this, AnimDirector.Idle.Settle))
                return;
            switch (kind)
            {
                case 1:
                    _hopAt = Time.time;
                    break;
                case 2: Flap(Munin ? UnityEngine.Random.Range(0.3f, 0.5f) : UnityEngine.Random.Range(0.25f, 0.4f)); break;
                case 3:
                    _stepFrom = _stepNow;
                    _stepTo = UnityEngine.Random.Range(-StepSize, StepSize);
                    _stepAt = Time.time;
                    break;
                case 4:
                    _hopAt = Time.time;
                    Flap(UnityEngine.Random.Range(0.3f, 0.45f));
                    break;
            }
            AnimDirector.DidIdle(this, AnimDirector.Idle.Settle, 0.5f);
        }

        /// <summary>
        /// Holds the flight pose crouched before launch. Crouch time is kept at least 0.05 s. _flyT
        /// is set 0.03 before the first stroke top, wrapped into 0..1 (a top at 0.01 gives 0.98),
        /// so the wings start just below the top of a stroke.
        /// </summary>
        internal void TakeoffHold(float hold, float crouch, float unfold)
        {
            _flyHoldFrom = Time.time;
            _flyHoldUntil = Time.time + hold;
            _flyCrouch = Mathf.Max(0.05f, crouch);
            _flyUnfold = unfold;
            if (StrokeTops != null && StrokeTops.Length > 0)
                _flyT = Mathf.Repeat(StrokeTops[0] - 0.03f, 1f);
            if (_skel != null && _skel.FadeW >= 0f)
                _skel.Stretch(hold + BlendTakeOff, unfold);
        }

        private bool FlyHeld
        {
            get { return Time.time < _flyHoldUntil; }
        }

        internal static float LookOffMaxYaw = 80f;
        internal static float LookOffPitch = -8f;

        /// <summary>
        /// During a takeoff hold, turns the head toward the horizontal launch direction. Yaw is
        /// clamped to ±LookOffMaxYaw, with a fixed LookOffPitch about the sideways axis.
        /// Multiplying by the inverse of Shoulder.Rotation removes the visual's fixed mounting turn
        /// to get the body frame, as elsewhere in this class.
        /// </summary>
        private void LookOff()
        {
            if (_head == null || Motor == null)
                return;
            Vector3 want = Vector3.ProjectOnPlane(Motor.LaunchVel, Vector3.up);
            Vector3 basis = Vector3.ProjectOnPlane(
                transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation)) * Vector3.forward,
                Vector3.up);
            if (want.sqrMagnitude < 0.01f || basis.sqrMagnitude < 0.0001f)
                return;
            basis.Normalize();
            Vector3 up = Vector3.Cross(Vector3.up, basis);
            float yaw = Mathf.Clamp(Vector3.SignedAngle(basis, want, Vector3.up), -LookOffMaxYaw, LookOffMaxYaw);
            Quaternion delta = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(LookOffPitch, up);
            _head.rotation = _sac.Step(delta, Time.deltaTime, Munin, Nerves, 1.3f) * _head.rotation;
        }

        private Transform[] _perchRoots;
        private float _landU;

        /// <summary>
        /// Writes the perch root positions found by FindLanding; the matching transforms are cached
        /// on first use. Nothing happens before landing analysis exists.
        /// </summary>
        internal void HoldPerchRoots()
        {
            if (_anim == null || LandClip() == null || _landRoot == null)
                return;
            if (_perchRoots == null)
            {
                List<Transform> found = new List<Transform>();
                foreach (Transform t in _anim.GetComponentsInChildren<Transform>(true))
                {
                    if (_landRoot.ContainsKey(t.name.ToLowerInvariant()))
                        found.Add(t);
                }
                _perchRoots = found.ToArray();
            }
            foreach (Transform t in _perchRoots)
            {
                if (t != null)
                    t.localPosition = _landRoot[t.name.ToLowerInvariant()];
            }
        }

        /// <summary>
        /// Samples the landing clip at _landU seconds, then pins the roots so clip root motion does
        /// not move the bird. Used as the skeleton base delegate or called directly.
        /// </summary>
        private void LandBase()
        {
            if (_landClip == null)
                return;
            _landClip.SampleAnimation(_anim.gameObject, _landU);
            if (_rootBones != null)
            {
                for (int i = 0; i < _rootBones.Length; i++)
                {
                    if (_rootBones[i] != null)
                        _rootBones[i].localPosition = _rootPos[i];
                }
            }
        }

        /// <summary>
        /// Advances the landing by one frame. Returns true while it continues, with progress 0..1
        /// from the start point. On finishing it schedules the settle and hands the pose back to
        /// the skeleton or animator. It also resets head and spine bookkeeping, eases the perch leg
        /// in from 0, replays the saved animator state at its end, and restores the roots.
        /// </summary>
        internal bool StepLand(out float progress)
        {
            progress = 1f;
            if (!_landing || _landClip == null)
                return false;
            float len = Mathf.Max(0.05f, _landB - _landA);
            float now = _landA + Mathf.Clamp01(_landT) * len;
            // Before touchdown _landRate applies; after touchdown the clip plays at normal rate.
            float rate = now < _landTouch ? _landRate : 1f;
            if (!LandHold)
                _landT += Time.deltaTime * LandSpeed * rate * _landStyleRate / len;
            if (LandNudge != 0f)
            {
                // Capped below 0.999 so a nudge can scrub but never finish the landing.
                _landT = Mathf.Clamp(_landT + LandNudge, 0f, 0.999f);
                LandNudge = 0f;
            }
            float u = Mathf.Clamp01(_landT);
            _landU = _landA + u * len;
            RavenSkeleton sk = Skel;
            if (sk != null && sk.BaseIs(LandD))
                sk.Frame();
            else
            {
                // SampleAnimation can move the animator's own transform, so its local transform is
                // saved and put back.
                Transform mt = _anim.transform;
                Vector3 lp = mt.localPosition;
                Quaternion lr = mt.localRotation;
                Vector3 ls = mt.localScale;
                LandBase();
                mt.localPosition = lp;
                mt.localRotation = lr;
                mt.localScale = ls;
            }
            LandWings(u, len);
            // Example: starting at curve 0.2, a curve value of 0.6 reports (0.6-0.2)/0.8 = 0.5.
            progress = _landWay0 < 0.999f ? Mathf.Clamp01((Way(u) - _landWay0) / (1f - _landWay0)) : 1f;
            if (u < 1f || LandHold)
                return true;
            _landing = false;
            SettleLater();
            if (sk != null)
            {
                sk.SetBase(null, 0.2f, 0f);
                _landState = 0;
            }
            else
                _anim.enabled = true;
            _look = _lookMid = Quaternion.identity;
            _wrote = false;
            _spineWrote = false;
            _sac.Reset(Quaternion.identity);
            if (UnityEngine.Random.value < SettleChance)
                Act("Вмощується", _land != null && _land.Settle > 0 ? SettleAfter : 0.15f);
            // The perched leg raise starts from zero and eases back in PerchLegs.
            _perchW = 0f;
            if (_landState != 0)
            {
                _anim.Play(_landState, 0, 1f);
                _landState = 0;
            }
            if (_rootBones != null)
            {
                for (int i = 0; i < _rootBones.Length; i++)
                {
                    if (_rootBones[i] != null)
                        _rootBones[i].localPosition = _rootPos[i];
                }
                _rootBones = null;
            }
            return false;
        }

        /// <summary>
        /// -1 when no skeleton exists.
        /// </summary>
        internal float BlendW
        {
            get { return _skel != null ? _skel.FadeW : -1f; }
        }

        internal static float BlendLand = 0.35f;
        internal static float BlendTakeOff = 0.25f;
        internal static bool LogLandings;

        private RavenSkeleton _skel;
        /// <summary>
        /// Built lazily once SitClips reports the animator ready; Init drops it if it belongs to
        /// another animator.
        /// </summary>
        private RavenSkeleton Skel
        {
            get
            {
                if (_skel == null && _anim != null && SitClips.Ready(_anim))
                    _skel = new RavenSkeleton(_anim, Munin);
                return _skel;
            }
        }

        private Action _flyD;
        private Action _landD;

        /// <summary>
        /// Cached so the same delegate instance is passed to SetBase and BaseIs every frame.
        /// </summary>
        private Action FlyD
        {
            get { return _flyD != null ? _flyD : _flyD = FlyBase; }
        }

        private Action LandD
        {
            get { return _landD != null ? _landD : _landD = LandBase; }
        }

        /// <summary>
        /// Landing-leg and wing flare amount: FlareWings spreads by FlareOut×Flare, and above 0.25
        /// Tuck reaches the legs forward.
        /// </summary>
        internal float Flare;
        internal static float FlareOut = 30f;
        internal static float FlareUp = 15f;

        /// <summary>
        /// Static fly clip cache, shared by all birds; the first animator seen decides it.
        /// _loopBeats is the whole beat count of the detected loop.
        /// </summary>
        private static AnimationClip _flyClip;
        private static bool _flyLooked;
        private static int _loopBeats = 1;

        internal static float FlyClipSpeed = 1f;
        /// <summary>
        /// An exact name match wins; FlyFrom and FlyTo are the fallback window as fractions of the
        /// clip when no loop was detected or FlyAuto is off.
        /// </summary>
        internal static string FlyClipName = "HuginFlyAway";
        internal static float FlyFrom = 0.25f;
        internal static float FlyTo = 0.8f;
        private Transform[] _bones;
        private Quaternion[] _held;
        private Transform[] _rootBones;
        private Vector3[] _rootPos;

        /// <summary>
        /// Picks the fly clip once per process. In order it prefers the exact FlyClipName, then the
        /// first looping clip named like flight but not like landing, then the first such clip. All
        /// clip names and lengths are logged once.
        /// </summary>
        private static AnimationClip FlyClip(Animator anim)
        {
            if (_flyLooked)
                return _flyClip;
            if (anim == null || anim.runtimeAnimatorController == null)
                return null;
            _flyLooked = true;
            AnimationClip[] all = anim.runtimeAnimatorController.animationClips;
            StringBuilder all_names = new StringBuilder("Raven animation clips:");
            AnimationClip exact = null;
            AnimationClip loop = null;
            AnimationClip any = null;
            foreach (AnimationClip c in all)
            {
                if (c == null)
                    continue;
                all_names.Append(' ').Append(c.name).Append(c.isLooping ? "(loop " : "(").Append(c.length.ToString("0.00")).Append("s)");
                string n = c.name.ToLowerInvariant();
                if (FlyClipName.Length > 0 && c.name == FlyClipName)
                    exact = c;
                bool flyish = n.Contains("fly") || n.Contains("flap") || n.Contains("flight");
                bool landish = n.Contains("land") || n.Contains("flyin") || n.Contains("swoop");
                if (flyish && c.isLooping && !landish && loop == null)
                    loop = c;
                if (flyish && !landish && any == null)
                    any = c;
            }
            _flyClip = exact != null ? exact : loop != null ? loop : any;
            all_names.Append(". Flying with: ").Append(_flyClip != null ? _flyClip.name : "none (our own wing beats)");
            if (Plugin.Instance != null)
                Plugin.Instance.Log(all_names.ToString());
            return _flyClip;
        }

        /// <summary>
        /// Finds a whole-beat loop in the fly clip. Wing-bone rotations are sampled 400 times, and
        /// only samples 48..368 (about 12%–92%) are compared. For each candidate period the mean
        /// angular difference between samples that far apart is scored. The first local minimum
        /// near the best score is the beat. As many beats as fit, up to 6, are kept, and the start
        /// with the smallest seam is chosen. _loopLooked is set first, so a failed search is not
        /// repeated.
        /// </summary>
        private void FindLoop(AnimationClip clip)
        {
            _loopLooked = true;
            List<Transform> wing = new List<Transform>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name.ToLowerInvariant().StartsWith("wing"))
                    wing.Add(t);
            }
            if (wing.Count == 0 || clip.length <= 0.1f)
            {
                Log("Flight loop: no wing bones found, the set slice is played");
                return;
            }
            float dt = clip.length / 399f;
            Quaternion[,] rot = new Quaternion[400, wing.Count];
            Quaternion[] keep = new Quaternion[wing.Count];
            for (int i = 0; i < wing.Count; i++)
                keep[i] = wing[i].localRotation;
            for (int k = 0; k < 400; k++)
            {
                clip.SampleAnimation(_anim.gameObject, k * dt);
                for (int b = 0; b < wing.Count; b++)
                    rot[k, b] = wing[b].localRotation;
            }
            for (int i = 0; i < wing.Count; i++)
                wing[i].localRotation = keep[i];

            int first = 48;
            int last = 368;
            // Example for a 2 s clip: dt≈0.005, shortest 40 samples (0.2 s), longest min(160,
            // 319)=160 samples.
            int shortest = Mathf.Max(2, Mathf.RoundToInt(0.2f / dt));
            int longest = Mathf.Min((last - first) / 2, Mathf.RoundToInt(1.6f / dt));
            int period = -1;
            float[] cost = new float[longest + 2];
            for (int p = shortest; p <= longest; p++)
            {
                float sum = 0f;
                int count = 0;
                // Every second start sample is scored, to halve the work.
                for (int s = first; s + p <= last; s += 2)
                {
                    sum += Diff(rot, s, s + p, wing.Count);
                    count++;
                }
                cost[p] = count > 0 ? sum / count : float.MaxValue;
            }
            float best = float.MaxValue;
            for (int p = shortest; p <= longest; p++)
                best = Mathf.Min(best, cost[p]);
            for (int p = shortest + 1; p < longest; p++)
            {
                // A period counts only as a local minimum within 15% plus 0.5° of the best score,
                // so the shortest true beat wins over its multiples.
                if (cost[p] <= cost[p - 1] && cost[p] <= cost[p + 1] && cost[p] <= best * 1.15f + 0.5f)
                {
                    period = p;
                    break;
                }
            }
            if (period < 0)
            {
                Log("Flight loop: no wing beat found in " + clip.name + ", the set slice is played");
                return;
            }
            // Example: a 100-sample period in the 320-sample window gives 3 beats; the loop then
            // spans 300 samples, about 1.5 s for that 2 s clip.
            int beats = Mathf.Clamp((last - first) / period, 1, 6);
            float seam = float.MaxValue;
            int start = -1;
            for (int s = first; s + beats * period <= last; s++)
            {
                float d = Diff(rot, s, s + beats * period, wing.Count);
                if (d < seam)
                {
                    seam = d;
                    start = s;
                }
            }
            if (start < 0)
            {
                Log("Flight loop: no room for whole beats in " + clip.name + ", the set slice is played");
                return;
            }
            _loopA = start * dt;
            _loopB = (start + beats * period) * dt;
            BeatHz = 1f / Mathf.Max(0.1f, period * dt);
            _loopBeats = beats;
            MeasureBody(clip, _loopA, _loopB);
            FindStroke(clip, _loopA, _loopB);
            Log("Flight loop: " + clip.name + " " + _loopA.ToString("0.00") + "–" + _loopB.ToString("0.00") + " s, "
                + beats + " beats of " + (period * dt).ToString("0.00") + " s, seam " + (seam / wing.Count).ToString("0.0")
                + "° a bone (" + wing.Count + " wing bones)");
        }

        /// <summary>
        /// Sums the angle in degrees between two samples over all wing bones.
        /// </summary>
        private static float Diff(Quaternion[,] q, int i, int j, int bones)
        {
            float sum = 0f;
            for (int b = 0; b < bones; b++)
                sum += Quaternion.Angle(q[i, b], q[j, b]);
            return sum;
        }

        private static void Log(string s)
        {
            if (Plugin.Instance != null)
                Plugin.Instance.Log(s);
        }

        /// <summary>
        /// Samples the fly clip at _flyX. In the last blend seconds of the loop (at most 0.18 s or
        /// a quarter of the span) it cross-fades toward the pose one span earlier, so the wrap to
        /// the loop start shows no jump. That needs clip time before the loop start. Example: span
        /// 1.5, blend 0.18, a0 0.3, x 1.72 gives a=0.56, then 0.58 after smoothstep. Roots are
        /// pinned, the body levelled and wing keys added afterwards.
        /// </summary>
        private void FlyBase()
        {
            AnimationClip clip = _flyClip;
            if (clip == null)
                return;
            float x = _flyX;
            float span = _flySpan;
            float a0 = _flyA0;
            float blend = Mathf.Min(0.18f, span * 0.25f);
            if (x > a0 + span - blend && a0 - blend >= 0f)
            {
                if (_bones == null)
                {
                    _bones = _anim.GetComponentsInChildren<Transform>(true);
                    _held = new Quaternion[_bones.Length];
                }
                clip.SampleAnimation(_anim.gameObject, x - span);
                for (int i = 0; i < _bones.Length; i++)
                {
                    if (_bones[i] != null)
                        _held[i] = _bones[i].localRotation;
                }
                clip.SampleAnimation(_anim.gameObject, x);
                float a = (x - (a0 + span - blend)) / blend;
                a = a * a * (3f - 2f * a);
                for (int i = 0; i < _bones.Length; i++)
                {
                    if (_bones[i] != null)
                        _bones[i].localRotation = Quaternion.Slerp(_bones[i].localRotation, _held[i], a);
                }
            }
            else
                clip.SampleAnimation(_anim.gameObject, x);
            if (_rootBones != null)
            {
                for (int i = 0; i < _rootBones.Length; i++)
                {
                    if (_rootBones[i] != null)
                        _rootBones[i].localPosition = _rootPos[i];
                }
            }
            LevelBody();
            if (WingKeys.Active || WingMods.On || Mix.Active || Flight.Dive > 0.001f)
                KeyWings();
        }

        /// <summary>
        /// Records the rest positions of root-like bones; they are written back after every clip
        /// sample to cancel clip root motion.
        /// </summary>
        private void HoldRoots()
        {
            List<Transform> roots = new List<Transform>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (n == "armature" || n == "hip" || n == "hips" || n == "root" || n == "body")
                    roots.Add(t);
            }
            _rootBones = roots.ToArray();
            _rootPos = new Vector3[_rootBones.Length];
            for (int i = 0; i < _rootBones.Length; i++)
                _rootPos[i] = _rootBones[i].localPosition;
        }

        /// <summary>
        /// Advances and poses the flight loop for one frame. Returns false without a usable fly
        /// clip, so Apply falls through to the perched path. The window is the detected loop when
        /// FlyAuto is on, otherwise FlyFrom..FlyTo; windows under 2% use the whole clip.
        /// </summary>
        private bool SampleFly()
        {
            AnimationClip clip = FlyClip(_anim);
            if (clip == null || _anim == null || clip.length <= 0f)
                return false;
            if (_anim.enabled)
                _anim.enabled = false;
            if (_rootBones == null)
                HoldRoots();
            if (!_loopLooked)
            {
                long loop_t0 = Slow.Start();
                FindLoop(clip);
                Slow.End(loop_t0, "raven flight loop analysis");
            }
            float from;
            float to;
            if (_loopA >= 0f && FlyAuto)
            {
                from = _loopA / clip.length;
                to = _loopB / clip.length;
            }
            else
            {
                from = Mathf.Clamp01(Mathf.Min(FlyFrom, FlyTo));
                to = Mathf.Clamp01(Mathf.Max(FlyFrom, FlyTo));
                if (to - from < 0.02f)
                {
                    from = 0f;
                    to = 1f;
                }
            }
            float span = (to - from) * clip.length;
            // One loop per span seconds at FlyClipSpeed 1: span 1.5 s with Dt 0.02 adds 0.0133 per
            // frame. FlapRate scales this, kept at least 0.05, and a takeoff hold freezes it.
            float rate = Dt * FlyClipSpeed / Mathf.Max(0.05f, span);
            _flyClock += Dt;
            if (!FlyHeld)
                _flyT += rate * Mathf.Max(0.05f, FlapRate);
            _flyX = (from + (_flyT % 1f) * (to - from)) * clip.length;
            _flySpan = span;
            _flyA0 = from * clip.length;
            RavenSkeleton sk = Skel;
            if (sk != null)
            {
                if (!sk.BaseIs(FlyD))
                {
                    sk.SetBase(FlyD, BlendTakeOff, 0f);
                    sk.Begin();
                }
                sk.Frame();
            }
            else
            {
                Transform mt = _anim.transform;
                Vector3 lp = mt.localPosition;
                Quaternion lr = mt.localRotation;
                Vector3 ls = mt.localScale;
                FlyBase();
                mt.localPosition = lp;
                mt.localRotation = lr;
                mt.localScale = ls;
            }
            return true;
        }

        /// <summary>
        /// Starts takeoff keys and keeps the bird awake for 60 s; an existing rig recaptures its
        /// base pose.
        /// </summary>
        internal void PrepareTakeoff()
        {
            _takeoffStarted = Time.time;
            _takingOff = true;
            if (_takeoffRig != null)
                _takeoffRig.RecaptureBase();
            _awakeUntil = Time.time + 60f;
        }

        /// <summary>
        /// Set by other code: Still stops the perched animator, Soaring holds glide wings, Hovering
        /// selects hover beats and Nod.
        /// </summary>
        internal bool Still;
        internal bool Soaring;
        internal bool Hovering;
        /// <summary>
        /// Only birds at Level 0 or below sleep, and only outside a Wake window.
        /// </summary>
        internal bool Asleep
        {
            get { return Level <= 0 && Time.time >= _awakeUntil; }
        }

        internal static float DuckDegrees = 58f;
        internal static float DuckHunch = 12f;
        internal static float HunchEase = 30f;
        private float _hunchExtra;
        private float _softUntil;
        private bool _wingsWas;
        private bool _wingsOn;
        private bool _furyOn;

        internal RavenMotor Motor;
        internal float IdleBusyUntil;
        /// <summary>
        /// _engineOn: perched wings were beaten from the fly clip last frame. The _sh* arrays hold
        /// clip samples: tier 0 shoulder, 1 elbow, 2 hand. EngineLag is the per-tier delay in
        /// seconds, and EngineOpen the largest blend toward the clip.
        /// </summary>
        private bool _engineOn;
        private float _shT;
        private Transform[] _shBones;
        private Quaternion[] _shRot;
        private Vector3[] _shPos;
        private int[] _shWing;
        private int[] _shTier;
        private Quaternion[] _shWingRot;
        private readonly Vector3[] _shAddL = new Vector3[3];
        private readonly Vector3[] _shAddR = new Vector3[3];
        internal static float EngineLag = 0.05f;
        internal static float EngineOpen = 0.7f;
        internal static Vector3 MuninSwept = new Vector3(-10f, 0f, 0f);
        internal static Vector3 MuninSweptElbow = new Vector3(-8f, 0f, 0f);
        internal static Vector3 MuninSweptHand = new Vector3(-5f, 0f, 0f);

        /// <summary>
        /// Leg angles in degrees about the body's right axis: Leg* when tucked in flight, Reach*
        /// when reaching forward.
        /// </summary>
        internal static float LegHip = 82f;
        internal static float LegKnee = -50f;
        internal static float LegAnkle = 20f;
        internal static float LegToes = 60f;
        internal static float ReachHip = -35f;
        internal static float ReachKnee = 25f;
        internal static float ReachAnkle = -15f;
        internal static float ReachToes = -25f;
        private float _reach;
        internal static bool LegsOff;
        private List<LegBone> _legs;
        private float _tuck;
        private float _legPhase;
        private float _legHz;

        /// <summary>
        /// Sorts .l/.r bones by name stem: 0 leg1, 1 leg2, 2 leg3, 3 front toes, 4 back talons.
        /// Other bones are skipped. Each bird gets its own bob rate (0.45–0.7 rad/s) and phase.
        /// </summary>
        private void FindLegs()
        {
            _legs = new List<LegBone>();
            _legPhase = UnityEngine.Random.value * 2f * (float)Math.PI;
            _legHz = UnityEngine.Random.Range(0.45f, 0.7f);
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (!n.EndsWith(".l") && !n.EndsWith(".r"))
                    continue;
                string core = n.Substring(0, n.Length - 2);
                int kind = core == "leg1" ? 0 : core == "leg2" ? 1 : core == "leg3" ? 2
                    : core == "index1" || core == "mid1" || core == "ring1" || core == "index2" || core == "mid2" || core == "ring2" ? 3
                    : core == "backtalon1" || core == "backtalon2" ? 4 : -1;
                if (kind < 0)
                    continue;
                _legs.Add(new LegBone { B = new BoneTurn(t), Kind = kind, Left = n.EndsWith(".l") });
            }
        }

        internal static float PerchHip = -25f;
        internal static float PerchKnee = 40f;
        internal static float PerchAnkle = -18f;
        internal static bool PerchSwap;
        private float _perchW = 1f;

        /// <summary>
        /// Leg pose in flight. Legs tuck up over 0.4 s (2.5 per second) and reach forward at 3 per
        /// second when Flare exceeds 0.25. During a takeoff hold they untuck and crouch by the
        /// perch angles. For 0.15 s after the hold they kick the other way while re-tucking.
        /// </summary>
        private void Tuck()
        {
            if (_legs == null)
                FindLegs();
            bool held = FlyHeld;
            // Example: crouch 0.2 s reaches full crouch after 0.14 s.
            float f = held ? Mathf.Clamp01((Time.time - _flyHoldFrom) / (_flyCrouch * 0.7f)) : 0f;
            f = f * f * (3f - 2f * f);
            float repack = Time.time - _flyHoldUntil;
            // back falls from 1 to 0 over the 0.15 s after a hold ends.
            float back = !held && _flyHoldUntil > 0f && repack < 0.15f ? 1f - repack / 0.15f : 0f;
            _tuck = Mathf.MoveTowards(_tuck, held || back > 0f || LegsOff ? 0f : 1f, Dt * 2.5f);
            _reach = Mathf.MoveTowards(_reach, Flare > 0.25f ? 1f : 0f, Dt * 3f);
            if (_legs.Count == 0)
                return;
            Quaternion e = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 axis = e * Vector3.right;
            float u = _tuck * _tuck * (3f - 2f * _tuck);
            float retract = (1f - _reach) * u;
            // Every leg bone is reset to its base before any of them is turned.
            foreach (LegBone lb in _legs)
                lb.B.Begin();
            foreach (LegBone lb in _legs)
            {
                float from = lb.Kind == 0 ? LegHip : lb.Kind == 1 ? LegKnee : lb.Kind == 2 ? LegAnkle : lb.Kind == 3 ? LegToes : -LegToes;
                float to = lb.Kind == 0 ? ReachHip : lb.Kind == 1 ? ReachKnee : lb.Kind == 2 ? ReachAnkle : lb.Kind == 3 ? ReachToes : -ReachToes;
                // The right leg runs a fixed phase behind the left so the two do not bob together.
                float ph = _flyClock * _legHz + _legPhase + (lb.Left ? 0f : 2.042035f);
                float bob = Mathf.Sin(ph) * retract * 0.65f;
                if (lb.Kind == 0)
                    from += bob * 3f + Flight.Dive * 4f;
                else if (lb.Kind == 1)
                    from -= bob * 2f + Flight.Dive * 2f;
                else if (lb.Kind == 2)
                    from += bob * 1.5f;
                else if (lb.Kind == 3 || lb.Kind == 4)
                    from += Mathf.Sin(ph + 0.8f) * 3f * retract;
                // Talons (kind 4) use the negated toe angles.
                from = Mathf.Lerp(from, to, _reach * _reach * (3f - 2f * _reach));
                if (u > 0.001f && Mathf.Abs(from) > 0.01f)
                    lb.B.Turn(Quaternion.AngleAxis(from * u, axis));
                if (lb.Kind <= 2 && (f > 0.001f || back > 0.001f))
                {
                    // Crouch adds 60% of the perch angles; the after-hold kick subtracts up to
                    // 40%.
                    float p = (lb.Kind == 0 ? PerchHip : lb.Kind == 1 ? PerchKnee : PerchAnkle)
                        * (0.6f * f - 0.4f * back);
                    if (Mathf.Abs(p) > 0.01f)
                        lb.B.Turn(Quaternion.AngleAxis(p, axis));
                }
                lb.B.End();
            }
        }

        /// <summary>
        /// Perched leg pose: one leg is raised by the perch angles. It is the left leg for the
        /// non-Munin bird and the right for Munin, with PerchSwap flipping that. Sit-pose row 11
        /// bends both legs, clamped to -0.5..1 and scaled by 0.8. Skipped when all perch angles are
        /// near zero.
        /// </summary>
        private void PerchLegs()
        {
            if (_legs == null)
                FindLegs();
            if (_legs.Count == 0)
                return;
            if (Mathf.Abs(PerchHip) + Mathf.Abs(PerchKnee) + Mathf.Abs(PerchAnkle) < 0.1f)
                return;
            Quaternion e = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 axis = e * Vector3.right;
            bool left = !Munin ^ PerchSwap;
            // Eases to full over 0.4 s; StepLand sets it to 0 when a landing ends.
            _perchW = Mathf.MoveTowards(_perchW, 1f, Time.deltaTime * 2.5f);
            float u = _perchW * _perchW * (3f - 2f * _perchW);
            float act = SitNew ? Mathf.Clamp(SitRow(11), -0.5f, 1f) : 0f;
            foreach (LegBone lb in _legs)
            {
                if (lb.Kind <= 2)
                    lb.B.Begin();
            }
            foreach (LegBone lb in _legs)
            {
                if (lb.Kind > 2)
                    continue;
                float q = (lb.Kind == 0 ? PerchHip : lb.Kind == 1 ? PerchKnee : PerchAnkle)
                    * ((lb.Left == left ? u : 0f) + act * 0.8f);
                if (Mathf.Abs(q) > 0.01f)
                    lb.B.Turn(Quaternion.AngleAxis(q, axis));
                lb.B.End();
            }
        }

        private UnityEngine.Quaternion _look = UnityEngine.Quaternion.identity;
        private UnityEngine.Quaternion _lookMid = UnityEngine.Quaternion.identity;
        private ZDOID _bossSeen = ZDOID.None;

        private int _stabFrame = -10;

        private readonly SitPoser _sitPoser = new SitPoser();

        /// <summary>
        /// Applies the sit director's current run at its weight. nearLeft tells the poser which
        /// wing is next to the owner's head.
        /// </summary>
        private void SitPose()
        {
            SitRun run = _sitDir.Run;
            float w = _sitDir.ActW;
            if (run == null || w <= 0.001f)
                return;
            Quaternion e = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            bool nearLeft = true;
            if (_left != null && _right != null && _left.A.T != null && _right.A.T != null && Player != null)
            {
                Vector3 head = Player.GetHeadPoint();
                nearLeft = (_left.A.T.position - head).sqrMagnitude <= (_right.A.T.position - head).sqrMagnitude;
            }
            _sitPoser.Apply(transform, run, _sitDir.ActT, w, e, nearLeft, !Asleep && !Ducked);
        }

        /// <summary>
        /// Scalar control channel of the current sit run: the x of that bone's pose row, times the
        /// run weight, or 0 when idle. Clack reads row 10 and PerchLegs row 11.
        /// </summary>
        internal float SitRow(int bone)
        {
            SitRun r = _sitDir.Run;
            float w = _sitDir.ActW;
            return r == null || w <= 0f ? 0f : r.Pose(_sitDir.ActT, bone).x * w;
        }

        /// <summary>
        /// Sends a talk to the ShoulderLife above the component if there is one, otherwise sets the
        /// "talk" trigger on its animator.
        /// </summary>
        internal static void TalkOn(Component c)
        {
            if (c == null)
                return;
            ShoulderLife sh = c.GetComponentInParent<ShoulderLife>();
            if (sh != null)
                sh.Talk();
            else
            {
                Animator a = c as Animator ?? c.GetComponentInChildren<Animator>();
                if (a != null)
                    a.SetTrigger("talk");
            }
        }

        internal void ShakeNow()
        {
            _sitDir.ShakeWanted = true;
        }

        /// <summary>
        /// Queues a sit template, only in the new sit mode.
        /// </summary>
        internal void Act(string template, float after = 0f)
        {
            if (!SitNew)
                return;
            _sitDir.Want(template, after, 4f);
        }

        /// <summary>
        /// Bone names here are matched exactly, case included; the first match of each wins.
        /// </summary>
        private void FindSmall()
        {
            _smallFound = true;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (_tailB == null && t.name == "Tail")
                    _tailB = new BoneTurn(t);
                else if (_breathB == null && t.name == "Spine")
                    _breathB = new BoneTurn(t);
                else if (_neckRootB == null && t.name == "Spine1")
                    _neckRootB = new BoneTurn(t);
                else if (_hipB == null && t.name == "Hip")
                    _hipB = new BoneTurn(t);
            }
        }

        internal static float HeadLevel = 0.7f;
        internal static float BreathDeg = 1.2f;
        internal static float BreathHz = 0.32f;
        internal static float TailTurn = 0.08f;
        internal static float TailMax = 22f;
        internal static float ShakeSeconds = 0.45f;
        internal static float ShakeHz = 5f;
        internal static float ShakeDeg = 7f;
        private Quaternion _lastBody;
        private BoneTurn _tailB;
        private BoneTurn _breathB;
        private BoneTurn _neckRootB;
        private BoneTurn _hipB;
        private bool _smallFound;
        private float _tailYaw;
        private float _tailPitch;
        private float _flightNeckPitch;
        internal static float SettleChance = 0.85f;
        internal static float SettleAfter = 0.75f;
        private float _clackAt = -10f;
        private float _norovNext;
        private float _norovNerves = 1f;

        /// <summary>
        /// Delay multiplier: higher values make glances and clacks come sooner. Level 1 gives 1.35,
        /// level 7 and up 0.8, level 4 lerp(1.35, 0.8, 0.5)=1.075. It is then scaled by the Norov
        /// factor, refreshed once a second.
        /// </summary>
        internal float Nerves
        {
            get
            {
                if (Time.time >= _norovNext)
                {
                    _norovNext = Time.time + 1f;
                    _norovNerves = Norov.NervesMul(Player, Munin, Level);
                }
                return Mathf.Lerp(1.35f, 0.8f, Mathf.Clamp01((Level - 1) / 6f)) * _norovNerves;
            }
        }

        private float _hopAt = -10f;
        private float _stepAt = -10f;
        private float _twitchAt = -10f;
        private float _twitchNext;
        private float _twitchDeg;
        /// <summary>
        /// Idle state hash per bird kind: index 0 for the non-Munin bird, 1 for Munin; 0 means not
        /// learned.
        /// </summary>
        internal static readonly int[] KnownIdle = new int[2];
        /// <summary>
        /// Learns the idle state hash by running a hidden copy of the template visual. Renderers,
        /// audio and particles are disabled; the animator is rebound, triggered with "teleportin"
        /// and stepped up to 16 times 0.5 s. It stops at a clip named idle that is not idle2–4. The
        /// copy is destroyed in finally, even on exception or early return. A failed attempt leaves
        /// 0, so the next call tries again.
        /// </summary>
        internal static int LearnIdle(bool munin)
        {
            int side = munin ? 1 : 0;
            if (KnownIdle[side] != 0)
                return KnownIdle[side];
            Raven template = Shoulder.Template(munin);
            if (template == null || template.m_visual == null)
                return 0;
            GameObject copy = UnityEngine.Object.Instantiate(template.m_visual);
            AppearMute.Quiet(copy);
            try
            {
                foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
                    r.enabled = false;
                foreach (AudioSource a in copy.GetComponentsInChildren<AudioSource>(true))
                    a.enabled = false;
                foreach (ParticleSystem p in copy.GetComponentsInChildren<ParticleSystem>(true))
                    p.gameObject.SetActive(false);
                copy.SetActive(true);
                Animator anim = copy.GetComponentInChildren<Animator>(true);
                if (anim == null)
                    return 0;
                anim.enabled = true;
                anim.fireEvents = false;
                anim.applyRootMotion = false;
                anim.Rebind();
                anim.Update(0f);
                anim.SetTrigger("teleportin");
                for (int i = 0; i < 16 && KnownIdle[side] == 0; i++)
                {
                    anim.Update(0.5f);
                    if (anim.IsInTransition(0))
                        continue;
                    AnimatorClipInfo[] now = anim.GetCurrentAnimatorClipInfo(0);
                    string name = now != null && now.Length > 0 && now[0].clip != null ? now[0].clip.name.ToLowerInvariant() : "";
                    if (name.Contains("idle") && !name.Contains("idle2") && !name.Contains("idle3") && !name.Contains("idle4"))
                        KnownIdle[side] = anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Raven idle could not be learned: " + e.Message);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(copy);
            }
            return KnownIdle[side];
        }

        internal static float HeadEaseHugin = 0.28f;
        internal static float HeadEaseMunin = 0.05f;
        internal static float HuginUpright = 4f;
        internal static float MuninHunch = 8f;
        internal static float ClackOpen = 22f;
        internal static float ClackEvery = 3.5f;
        private BoneTurn _jawB;
        private bool _jawLooked;
        private float _clackNext;
        private int _clackN;

        /// <summary>
        /// Beak movement. The non-Munin bird only moves the jaw when sit row 10 is positive. Munin
        /// clacks in bursts while it has a living non-player foe and is not droopy or busy.
        /// Otherwise the jaw holds row 10 degrees open, pulsing between 10% and 100% at the
        /// template's BeakHz.
        /// </summary>
        private void Clack(Vector3 right)
        {
            float rateMat = SitNew ? Mathf.Max(0f, SitRow(10)) : 0f;
            float hz = SitNew && _sitDir.Run != null ? _sitDir.Run.T.BeakHz : 0f;
            if (!Munin && rateMat <= 0.01f)
                return;
            if (!_jawLooked)
            {
                _jawLooked = true;
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == "Jaw")
                    {
                        _jawB = new BoneTurn(t);
                        break;
                    }
                }
            }
            if (_jawB == null)
                return;
            bool fighting = Munin && _foe != null && !_foe.IsDead() && !_foe.IsPlayer() && !Droopy
                && !AnimDirector.Busy(this);
            // A burst of 2–4 clacks (integer Range), with the next burst ClackEvery×0.7–1.4
            // seconds later, divided by Nerves.
            if (fighting && Time.time >= _clackNext) { _clackAt = Time.time; _clackN = UnityEngine.Random.Range(2, 5); _clackNext = Time.time + UnityEngine.Random.Range(0.7f, 1.4f) * ClackEvery / Nerves; }
            float elapsed = Time.time - _clackAt;
            const float rate = 0.11f;
            _jawB.Begin();
            if (elapsed < _clackN * rate)
            {
                // Each clack lasts 0.11 s: a 3-clack burst takes 0.33 s, and 0.055 s into a clack
                // the sine peaks at the full ClackOpen of 22°.
                float phase = (elapsed % rate) / rate;
                _jawB.Turn(Quaternion.AngleAxis(Mathf.Sin(phase * Mathf.PI) * ClackOpen, right));
            }
            else if (rateMat > 0.01f)
                _jawB.Turn(Quaternion.AngleAxis(rateMat * (hz > 0f ? 0.55f + 0.45f * Mathf.Sin(Time.time * hz * (float)Math.PI * 2f) : 1f), right));
            _jawB.End();
        }

        internal static float BalanceOut = 30f;
        internal static float BalanceUp = 8f;
        internal static float BalanceElbow = 18f;
        internal static float HopDip = 0.025f;
        internal static float HopUp = 0.04f;
        internal static float StepSize = 0.025f;
        internal Vector3 PinNudge;
        private float _stepFrom;
        private float _stepTo;
        private float _stepNow;

        /// <summary>
        /// Yaw driven by the sit body while it is live; otherwise the passed value.
        /// </summary>
        internal float SitYaw(float now)
        {
            if (!SitNew || !_sitBody.Live)
                return now;
            return _sitBody.Yaw;
        }

        private readonly SitBody _sitBody = new SitBody();

        /// <summary>
        /// Steps the sit body with the owner's position and heading (degrees from atan2 of x and
        /// z). Then it tips the bird by its pitch about the yawed right axis and its roll about the
        /// yawed forward axis.
        /// </summary>
        private void SitLean()
        {
            if (Player == null)
                return;
            Vector3 fwd = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f)
                return;
            fwd.Normalize();
            _sitBody.Step(Player.transform.position, Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg,
                Time.deltaTime, Munin, Level, Asleep);
            Quaternion y = Quaternion.Euler(0f, _sitBody.Yaw, 0f);
            transform.rotation = Quaternion.AngleAxis(_sitBody.Pitch, y * Vector3.right)
                * Quaternion.AngleAxis(_sitBody.Roll, y * Vector3.forward) * transform.rotation;
        }

        private float _jumpStarted = -1f;
        private float _jumpFlapAt;
        private float _jumpFlapLen;
        private float _jumpUntil;
        private float _jumpCycles;
        private float _jumpStrength;

        /// <summary>
        /// Schedules a short flap burst after a small random delay, scaled by strength 0..1.
        /// Example, non-Munin at 0.5: length lerp(0.25, 0.6)=0.425 s ±15%, 1.55 cycles, amplitude
        /// factor 0.7. Munin gets longer, stronger bursts.
        /// </summary>
        private void JoltWings(float strength)
        {
            _jumpFlapAt = Time.time + (Munin ? UnityEngine.Random.Range(0.02f, 0.12f) : UnityEngine.Random.Range(0f, 0.08f));
            _jumpFlapLen = Mathf.Lerp(0.25f, Munin ? 0.9f : 0.6f, strength) * UnityEngine.Random.Range(0.85f, 1.15f);
            _jumpCycles = Mathf.Lerp(1.1f, Munin ? 2.6f : 2f, strength);
            _jumpStrength = Mathf.Lerp(0.5f, Munin ? 1.05f : 0.9f, strength);
        }

        internal static float FlyLookYaw = 60f;
        internal static float FlyLookPitch = 35f;
        private float _flLookNext;
        private float _flYaw;
        private float _flPitch;
        private float _flWantYaw;
        private float _flWantPitch;
        private Character _flFoe;
        private bool _flAtOwner;

        /// <summary>
        /// Head glances in flight. Skipped for another player's bird more than 50 m (2500 = 50²)
        /// from the local player. Targets are re-picked every 0.6–1.6 s for Munin or 1.5–3.5 s
        /// otherwise, divided by Nerves: the local owner's foe at 70%, else the owner's head at
        /// 35%, else a random glance.
        /// </summary>
        private void FlightLook(Quaternion facing, float upright)
        {
            Player me = Player.m_localPlayer;
            if (Player == null || !ReferenceEquals(Player, me) && me != null
                && (transform.position - me.transform.position).sqrMagnitude > 2500f)
                return;
            // The second test re-picks if the clock was reset and the next pick lies more than 10
            // s away.
            if (_flyClock >= _flLookNext || _flLookNext - _flyClock > 10f)
            {
                _flLookNext = _flyClock + (Munin ? UnityEngine.Random.Range(0.6f, 1.6f) : UnityEngine.Random.Range(1.5f, 3.5f)) / Nerves;
                _flFoe = ReferenceEquals(Player, me) && Senses.Ready && Senses.Foe != null && UnityEngine.Random.value < 0.7f ? Senses.Foe : null;
                _flAtOwner = _flFoe == null && UnityEngine.Random.value < 0.35f;
                if (_flFoe == null && !_flAtOwner)
                {
                    _flWantYaw = UnityEngine.Random.Range(-45f, 45f);
                    _flWantPitch = UnityEngine.Random.Range(0f, 30f);
                }
            }
            Vector3 target = Vector3.zero;
            bool hasTarget = false;
            if (_flFoe != null && !_flFoe.IsDead())
            {
                target = _flFoe.GetCenterPoint();
                hasTarget = true;
            }
            else if (_flAtOwner)
            {
                target = Player.GetHeadPoint();
                hasTarget = true;
            }
            if (hasTarget)
            {
                Vector3 want = Quaternion.Inverse(facing) * (target - _head.position);
                if (want.sqrMagnitude > 0.01f)
                {
                    _flWantYaw = Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg;
                    _flWantPitch = -Mathf.Asin(Mathf.Clamp(want.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                }
            }
            // Exponential follow with time constant 0.08 s (Munin) or 0.3 s, divided by Nerves: Dt
            // 0.02 with 0.3 s gives k≈0.065. Angles are scaled by upright so a banked or steep
            // bird barely turns its head.
            float k = 1f - Mathf.Exp(-Dt / Mathf.Max(0.02f, (Munin ? 0.08f : 0.3f) / Nerves));
            _flYaw = Mathf.Lerp(_flYaw, Mathf.Clamp(_flWantYaw, -FlyLookYaw, FlyLookYaw) * upright, k);
            _flPitch = Mathf.Lerp(_flPitch, Mathf.Clamp(_flWantPitch, -FlyLookPitch, FlyLookPitch) * upright, k);
            _head.rotation = Quaternion.AngleAxis(_flYaw, facing * Vector3.up) * Quaternion.AngleAxis(_flPitch, facing * Vector3.right) * _head.rotation;
        }

        /// <summary>
        /// Body detail in flight. Roll is the angle between world up and body up seen along the
        /// forward axis. A pitch signal from climb, thrust, dive and the stroke cycle, clamped to
        /// ±9°, bends spine, neck root, head and tail. Each bone uses BoneTurn's base restore.
        /// </summary>
        private void FlightSmall()
        {
            Quaternion body = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 fwd = body * Vector3.forward;
            Vector3 up = body * Vector3.up;
            Vector3 before = Vector3.ProjectOnPlane(Vector3.up, fwd);
            Vector3 now = Vector3.ProjectOnPlane(up, fwd);
            if (before.sqrMagnitude < 0.0001f || now.sqrMagnitude < 0.0001f)
                return;
            float roll = Vector3.SignedAngle(before, now, fwd);
            // upright is 0 when body up.y ≤ 0.2 or the bird points near vertical; body up.y 0.45
            // gives 0.5 on the first factor.
            float upright = Mathf.Clamp01((up.y - 0.2f) / 0.5f) * Mathf.Clamp01((0.95f - Mathf.Abs(fwd.y)) / 0.25f);
            roll = Mathf.Clamp(roll, -60f, 60f) * upright;
            if (!_smallFound)
                FindSmall();
            float key = WingKeys.KeyX(_flyT - Mathf.Floor(_flyT));
            // One cosine period per 10 keys, so cycle follows the wingbeat.
            float cycle = Mathf.Cos(Mathf.PI * Mathf.Repeat(key, 10f) / 5f);
            float lift = Mathf.Clamp(Flight.Climb, -1f, 1f);
            float haul = Mathf.Clamp(Flight.Thrust, -1f, 1f);
            float drive = Mathf.Clamp01(Flight.Effort);
            float dive = Mathf.Clamp01(Flight.Dive);
            float signal = Mathf.Clamp(-lift * 2.2f + haul * 1.5f + dive * 2.5f + cycle * (2.2f + drive * 2.4f), -9f, 9f);
            float dt = Dt;
            // The neck trails the stroke by 1.4 keys and follows the target at rate 4 per second.
            float targetNeck = -signal * 0.42f
                + Mathf.Cos(Mathf.PI * Mathf.Repeat(key - 1.4f, 10f) / 5f) * (0.8f + drive * 0.8f);
            _flightNeckPitch = Mathf.Lerp(_flightNeckPitch, targetNeck, 1f - Mathf.Exp(-dt * 4f));
            if (_breathB != null)
            {
                _breathB.Begin();
                _breathB.Turn(Quaternion.AngleAxis(signal, body * Vector3.right) * Quaternion.AngleAxis(Mathf.Clamp(roll * 0.08f, -3f, 3f), fwd));
                _breathB.End();
            }
            if (_neckRootB != null)
            {
                _neckRootB.Begin();
                _neckRootB.Turn(Quaternion.AngleAxis(_flightNeckPitch, body * Vector3.right) * Quaternion.AngleAxis(Mathf.Clamp(-roll * 0.18f, -5f, 5f), fwd));
                _neckRootB.End();
            }
            if (_head != null)
            {
                _head.rotation = Quaternion.AngleAxis(-roll * HeadLevel, fwd) * Quaternion.AngleAxis(-signal * 0.42f, body * Vector3.right) * _head.rotation;
                if (!Hovering)
                    FlightLook(body, upright);
            }
            if (_tailB != null && _tailB.T != null)
            {
                _tailB.Begin();
                _tailB.Turn(Quaternion.AngleAxis(Mathf.Clamp(-roll * 0.35f, -TailMax, TailMax), up)
                    * Quaternion.AngleAxis(Mathf.Clamp(-signal * 0.65f - haul * 2f, -TailMax, TailMax), body * Vector3.right));
                _tailB.End();
            }
        }

        /// <summary>
        /// Spreads the shoulder bones by FlareOut×Flare about the body's up axis and raises them by
        /// FlareUp×Flare about its forward axis, mirrored per side.
        /// </summary>
        private void FlareWings()
        {
            if (Flare <= 0.01f)
                return;
            Quaternion body = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 fwd = body * Vector3.forward;
            Vector3 up = body * Vector3.up;
            float spread = FlareOut * Flare;
            float raise = FlareUp * Flare;
            if (_left != null && _left.A.T != null)
                _left.A.T.rotation = Quaternion.AngleAxis(-raise, fwd) * Quaternion.AngleAxis(spread, up) * _left.A.T.rotation;
            if (_right != null && _right.A.T != null)
                _right.A.T.rotation = Quaternion.AngleAxis(raise, fwd) * Quaternion.AngleAxis(-spread, up) * _right.A.T.rotation;
        }

        /// <summary>
        /// Small perched motion, only in the new sit mode: tail following body yaw and pitch,
        /// breathing, hip shake and Munin's twitches. It also runs the settle step, jolt flaps, hop
        /// and sidestep offsets (sent out through PinNudge) and the beak.
        /// </summary>
        private void SmallMotion(Vector3 fwd, Vector3 right)
        {
            if (!_smallFound)
                FindSmall();
            float dt = Time.deltaTime;
            if (dt <= 0f || Player == null || !SitNew)
                return;
            _tailYaw = Mathf.Lerp(_tailYaw, Mathf.Clamp(-_sitBody.YawVel * TailTurn, -TailMax, TailMax), Mathf.Clamp01(dt * 8f));
            _tailPitch = Mathf.Lerp(_tailPitch, Mathf.Clamp(_sitBody.Pitch * 0.9f + _sitBody.PitchVel * 0.03f, -TailMax, TailMax), Mathf.Clamp01(dt * 8f));
            if (_breathB != null)
            {
                _breathB.Begin();
                _breathB.Turn(Quaternion.AngleAxis(Mathf.Sin(Time.time * BreathHz * (float)Math.PI * 2f + (Munin ? 1.7f : 0f))
                    * BreathDeg * (Droopy ? 0.6f : 1f), right));
                _breathB.End();
            }
            if (_tailB != null)
            {
                _tailB.Begin();
                _tailB.Turn(Quaternion.AngleAxis(_tailYaw, Vector3.up) * Quaternion.AngleAxis(_tailPitch, right));
                _tailB.End();
            }
            // The shake envelope sin(πt/ShakeSeconds) starts and ends at zero.
            float sinceShake = Time.time - _shakeAt;
            if (_hipB != null)
            {
                _hipB.Begin();
                if (sinceShake < ShakeSeconds)
                {
                    float env = Mathf.Sin(sinceShake / ShakeSeconds * Mathf.PI);
                    _hipB.Turn(Quaternion.AngleAxis(Mathf.Sin(sinceShake * ShakeHz * Mathf.PI * 2f) * ShakeDeg * env, fwd));
                }
                if (Munin && !Droopy && !AnimDirector.Busy(this))
                {
                    if (Time.time >= _twitchNext)
                    {
                        _twitchNext = Time.time + UnityEngine.Random.Range(2f, 5f) / Nerves;
                        _twitchAt = Time.time;
                        _twitchDeg = UnityEngine.Random.Range(3f, 5f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                    }
                    float since = Time.time - _twitchAt;
                    if (since < 0.25f)
                        _hipB.Turn(Quaternion.AngleAxis(_twitchDeg * Mathf.Sin(since / 0.25f * Mathf.PI), Vector3.up));
                }
                _hipB.End();
            }
            SettleStep();
            float jolt = _sitBody.TakeJolt();
            if (jolt > 0f)
                JoltWings(jolt);
            // The delayed jump flap starts here; _jumpFlapAt 0 means none pending.
            if (_jumpFlapAt > 0f && Time.time >= _jumpFlapAt)
            {
                _jumpStarted = Time.time;
                _jumpUntil = Time.time + _jumpFlapLen;
                _jumpFlapAt = 0f;
            }
            float since2 = Time.time - _hopAt;
            float lift = 0f;
            // A hop dips over 0.08 s, then arcs up over 0.32 s: at 0.24 s the sine peaks at HopUp,
            // 0.04.
            if (since2 >= 0f)
            {
                if (since2 < 0.08f)
                    lift = -HopDip * (since2 / 0.08f);
                else if (since2 < 0.4f)
                    lift = HopUp * Mathf.Sin((since2 - 0.08f) / 0.32f * Mathf.PI);
            }
            // Sidesteps move over 0.3 s with a smoothstep, plus a tread lift of up to 0.015 in
            // mid-step.
            float step = Mathf.Clamp01((Time.time - _stepAt) / 0.3f);
            _stepNow = Mathf.Lerp(_stepFrom, _stepTo, step * step * (3f - 2f * step));
            float tread = step < 1f ? Mathf.Sin(step * Mathf.PI) * 0.015f : 0f;
            PinNudge = Vector3.up * (lift + tread + _sitBody.Dip) + right * _stepNow;
            Clack(right);
        }

        internal static float StabHold = 0.75f;
        internal static float StabBack = 3f;
        internal static float StabMax = 60f;

        /// <summary>
        /// Counter-rotation that keeps the head steady while the body turns. Each frame it undoes a
        /// share of the body's rotation, eases back toward neutral, and is capped at StabMax. It
        /// resets if not called for more than 2 frames. Example, non-Munin with Nerves 1: a 10°
        /// body turn gives 8.5° of counter-turn.
        /// </summary>
        private Quaternion Stabilize()
        {
            Quaternion now = transform.rotation;
            if (Time.frameCount - _stabFrame > 2)
            {
                _stab = Quaternion.identity;
                _lastBody = now;
            }
            _stabFrame = Time.frameCount;
            Quaternion delta = now * Quaternion.Inverse(_lastBody);
            _lastBody = now;
            float hold = Mathf.Min(0.95f, (Munin ? 0.4f : 0.85f) * StabHold / 0.75f / Nerves);
            float back = Munin ? StabBack * 2f : StabBack * 0.65f;
            _stab = Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(delta), hold) * _stab;
            _stab = Quaternion.Slerp(_stab, Quaternion.identity, Mathf.Clamp01(Time.deltaTime * back));
            float angle;
            Vector3 axis;
            _stab.ToAngleAxis(out angle, out axis);
            if (angle > 180f)
                angle -= 360f;
            if (Mathf.Abs(angle) > StabMax)
                _stab = Quaternion.AngleAxis(Mathf.Sign(angle) * StabMax, axis);
            return _stab;
        }

        /// <summary>
        /// Collects all bones under the animator except its own transform, and marks those at or
        /// under a bone named "wing1.*". Each marked bone gets a tier from its nearest wing3 (2) or
        /// wing2 (1) ancestor, else 0.
        /// </summary>
        private void FindEngineBones()
        {
            _shBones = _anim.GetComponentsInChildren<Transform>(true);
            List<Transform> bones = new List<Transform>();
            foreach (Transform t in _shBones)
            {
                if (t != _anim.transform)
                    bones.Add(t);
            }
            _shBones = bones.ToArray();
            _shRot = new Quaternion[_shBones.Length];
            _shPos = new Vector3[_shBones.Length];
            List<int> under = new List<int>();
            for (int i = 0; i < _shBones.Length; i++)
            {
                for (Transform p = _shBones[i]; p != null && p != _anim.transform; p = p.parent)
                {
                    if (p.name.ToLowerInvariant().StartsWith("wing1."))
                    {
                        under.Add(i);
                        break;
                    }
                }
            }
            _shWing = under.ToArray();
            _shWingRot = new Quaternion[_shWing.Length];
            _shTier = new int[_shWing.Length];
            for (int i = 0; i < _shWing.Length; i++)
            {
                for (Transform p = _shBones[_shWing[i]]; p != null && p != _anim.transform; p = p.parent)
                {
                    string n = p.name.ToLowerInvariant();
                    if (n.StartsWith("wing3"))
                    {
                        _shTier[i] = 2;
                        break;
                    }
                    if (n.StartsWith("wing2"))
                        _shTier[i] = Mathf.Max(_shTier[i], 1);
                }
            }
        }

        /// <summary>
        /// Modes set in Wings: 1 glide burst, 2 takeoff, 3 jump, 4 hover, 6 flap. The run (5) and
        /// still (0) modes keep the procedural wing pose.
        /// </summary>
        private static bool EngineBeats(int mode)
        {
            return mode == 1 || mode == 2 || mode == 3 || mode == 4 || mode == 6;
        }

        /// <summary>
        /// The clip-driven perched beat needs a fly clip, a known beat loop (found here if needed)
        /// and wing bones. It is off for another player's bird beyond 50 m.
        /// </summary>
        private bool EngineUsable()
        {
            if (_anim == null || Player == null || FlyClip(_anim) == null)
                return false;
            Player me = Player.m_localPlayer;
            if (!ReferenceEquals(Player, me) && me != null
                && (transform.position - me.transform.position).sqrMagnitude > 2500f)
                return false;
            if (!BeatKnown)
            {
                EnsureLoop();
                if (!BeatKnown)
                    return false;
            }
            if (_shBones == null)
                FindEngineBones();
            return _shWing.Length > 0;
        }

        /// <summary>
        /// Beats perched wings from the fly clip. open is the smoothstepped amplitude share, times
        /// EngineOpen. Each tier samples the clip EngineLag later than the one before, wrapped in
        /// the loop: at 0.05 the hand trails the shoulder by 0.1 s. The whole rig is restored after
        /// sampling, and only wing bones blend toward the samples by open. Key adds, Munin's swept
        /// offsets and the random stroke-back then go on top.
        /// </summary>
        private bool EngineBeat(Vector3 fwd)
        {
            AnimationClip clip = FlyClip(_anim);
            float open = Mathf.Clamp01(_amp / Mathf.Max(1f, FlapBeat));
            open = open * open * (3f - 2f * open) * EngineOpen;
            // Advances one stroke at _strokeHz, so the whole loop of Strokes strokes takes Strokes
            // times as long.
            _shT = Mathf.Repeat(_shT + Time.deltaTime * _strokeHz / Mathf.Max(1, Strokes), 1f);
            float at = _loopA + _shT * (_loopB - _loopA);
            Transform mt = _anim.transform;
            Vector3 lp = mt.localPosition;
            Quaternion lr = mt.localRotation;
            Vector3 ls = mt.localScale;
            for (int i = 0; i < _shBones.Length; i++)
            {
                _shRot[i] = _shBones[i].localRotation;
                _shPos[i] = _shBones[i].localPosition;
            }
            float span = Mathf.Max(0.01f, _loopB - _loopA);
            for (int tier = 0; tier < 3; tier++)
            {
                clip.SampleAnimation(_anim.gameObject, tier == 0 ? at : _loopA + Mathf.Repeat(at - _loopA - tier * EngineLag, span));
                for (int k = 0; k < _shWing.Length; k++)
                {
                    if (_shTier[k] == tier)
                        _shWingRot[k] = _shBones[_shWing[k]].localRotation;
                }
            }
            for (int i = 0; i < _shBones.Length; i++)
            {
                _shBones[i].localRotation = _shRot[i];
                _shBones[i].localPosition = _shPos[i];
            }
            mt.localPosition = lp;
            mt.localRotation = lr;
            mt.localScale = ls;
            for (int k = 0; k < _shWing.Length; k++)
            {
                int b = _shWing[k];
                _shBones[b].localRotation = Quaternion.Slerp(_shRot[b], _shWingRot[k], open);
            }
            if (_kl == null)
                WingKeys.Find(transform, out _kl, out _kr);
            float kx = WingKeys.KeyX(_shT);
            for (int c = 0; c < 3; c++)
            {
                Vector3 add = WingKeys.Active ? WingKeys.At(kx, c) : Vector3.zero;
                if (Munin)
                    add += c == 0 ? MuninSwept : c == 1 ? MuninSweptElbow : MuninSweptHand;
                if (c < 2)
                    add.x -= _strokeBack * (c == 0 ? 1f : 0.5f);
                _shAddL[c] = _shAddR[c] = add * open;
            }
            Quaternion e = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            WingKeys.ApplyAdds(_kl, _kr, e, _shAddL, _shAddR);
            return true;
        }

        internal static float FarFlightMetres = 80f;
        /// <summary>
        /// The network starve and gloom flags are read at most once a second; gloom shows only
        /// above level 0 and outside a Wake window.
        /// </summary>
        private bool Gloomy
        {
            get
            {
                if (Time.time >= _gloomyAt)
                {
                    _gloomyAt = Time.time + 1f;
                    _gloomy = Player != null && (NetFlag.Get(Player, Munin ? "RavenWatch_StarveM" : "RavenWatch_StarveH")
                        || NetFlag.Get(Player, Munin ? "RavenWatch_GloomM" : "RavenWatch_GloomH"));
                }
                return _gloomy && Level > 0 && Time.time >= _awakeUntil;
            }
        }
        internal static float GloomyDegrees = 30f;
        internal static float GloomyHunch = 12f;
        private bool _gloomy;
        private float _gloomyAt;
        /// <summary>
        /// True for another player's bird beyond FarFlightMetres; Apply then skips all flight
        /// posing.
        /// </summary>
        private bool FarFlight()
        {
            Player me = Player.m_localPlayer;
            return Player != null && me != null && !ReferenceEquals(Player, me)
                && (transform.position - me.transform.position).sqrMagnitude > FarFlightMetres * FarFlightMetres;
        }

        internal bool Droopy
        {
            get { return Asleep || Gloomy; }
        }

        /// <summary>
        /// Only the non-Munin bird ducks, and only while awake with the wings effect on.
        /// </summary>
        private bool Ducked
        {
            get { return !Munin && !Asleep && _wingsOn; }
        }

        internal bool Sleepy
        {
            get { return Droopy; }
        }

        internal void Wake(float seconds)
        {
            _awakeUntil = Mathf.Max(_awakeUntil, Time.time + seconds);
        }

        /// <summary>
        /// Per-frame pose for this bird, in order. It updates effect flags and eye glow, then runs
        /// either takeoff keys or the flight path and returns. Otherwise it steps the perched
        /// skeleton, sit body and director, then the legs. Another player's bird beyond 50 m stops
        /// there. Nearer birds then get head look, spine hunch, wings, small motion and finally the
        /// sit pose.
        /// </summary>
        internal void Apply()
        {
            if (Player == null)
                return;
            _wingsOn = WingsFx.On(Player);
            _furyOn = Munin && Fury.Shown(Player);
            if (!_furyOn)
            {
                _furyNext = 0f;
                _furyFlareFrom = -1f;
            }
            if (_lgBob > 0f && !Leap.Gliding(Player))
                _lgBob = 0f;
            if (_eyes != EyeGlow.Version)
            {
                _eyes = EyeGlow.Version;
                long eyes_t0 = Slow.Start();
                EyeGlow.Apply(gameObject, Level);
                Slow.End(eyes_t0, "raven eye glow");
            }
            bool takeoff = TakeoffActive;
            if (takeoff && TakeoffKeys.Active)
            {
                float phase = Mathf.Clamp01((Time.time - _takeoffStarted) / Mathf.Max(0.1f, TakeoffKeys.Duration)) * 4f;
                float weight = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - _takeoffStarted) / Mathf.Max(0.01f, TakeoffEntrySeconds)));
                ApplyTakeoffPose(phase, true, weight, false);
                return;
            }
            if (_vanillaFly && FarFlight())
                return;
            if (_vanillaFly && (!takeoff || !TakeoffKeys.Active) && SampleFly())
            {
                Tuck();
                FlareWings();
                FlightSmall();
                if (Hovering)
                    Nod();
                if (FlyHeld)
                    LookOff();
                return;
            }
            SitBase();
            if (SitNew)
            {
                SitLean();
                _sitDir.Tick(this);
            }
            if (!Hovering && !takeoff)
                PerchLegs();
            Player me = Player.m_localPlayer;
            if (!ReferenceEquals(Player, me) && me != null
                && (Player.transform.position - me.transform.position).sqrMagnitude > 2500f)
                return;
            if (_head == null)
                return;
            Vector3 fwd = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f)
                return;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Quaternion want;
            if (Ducked)
                want = Quaternion.AngleAxis(DuckDegrees, right);
            else if (Droopy)
                want = Quaternion.AngleAxis(Asleep ? SleepyDegrees : GloomyDegrees, right);
            else
            {
                if (Time.time >= _nextSearch)
                {
                    _nextSearch = Time.time + 0.4f;
                    Search();
                }
                want = SitNew ? SitLook(fwd, right) : Turn(fwd, right);
            }
            // Alert birds use the saccade helper's quick head jumps. Droopy, ducked or dozing
            // birds ease instead, through a two-stage exponential with a 0.28 s (non-Munin) or
            // 0.05 s (Munin) time constant divided by Nerves. The saccade is reset so it resumes
            // from there.
            if (!Droopy && !Ducked && _sitDir.Doze < 0.3f)
            {
                _look = _sac.Step(want, Time.deltaTime, Munin, Nerves, 1f);
                _lookMid = _look;
            }
            else
            {
                float ease = (Munin ? HeadEaseMunin : HeadEaseHugin) / Nerves;
                float k = 1f - Mathf.Exp(-Time.deltaTime / Mathf.Max(0.01f, ease));
                _lookMid = Quaternion.Slerp(_lookMid, want, k);
                _look = Quaternion.Slerp(_look, _lookMid, k);
                _sac.Reset(_look);
            }
            // If the local rotation still equals last frame's write, nothing overwrote it, so the
            // stored base is restored before adding the look. Otherwise the offset would compound
            // every frame. A different value means the animator wrote a fresh pose, which becomes
            // the base.
            Quaternion l = _head.localRotation;
            if (_wrote && Quaternion.Angle(l, _written) < 0.01f)
                l = _base;
            _base = l;
            _head.localRotation = l;
            _head.rotation = Stabilize() * _look * _head.rotation;
            _written = _head.localRotation;
            _wrote = true;
            if (_spine != null)
            {
                Quaternion s = _spine.localRotation;
                if (_spineWrote && Quaternion.Angle(s, _spineWritten) < 0.01f)
                    s = _spineBase;
                _spineBase = s;
                _spine.localRotation = s;
                if (Droopy)
                    _spine.rotation = Quaternion.AngleAxis(Asleep ? HunchDegrees : GloomyHunch, right) * _spine.rotation;
                else
                {
                    // Munin hunches extra in fury; the ducked non-Munin bird adds DuckHunch plus
                    // HuginUpright, which cancels its upright lean. The change eases at HunchEase
                    // degrees per second.
                    float extra = Munin ? (_furyOn ? FuryHunch : 0f) : Ducked ? DuckHunch + HuginUpright : 0f;
                    _hunchExtra = Mathf.MoveTowards(_hunchExtra, extra, Time.deltaTime * HunchEase);
                    float mood = SitNew ? _sitDir.MoodHunch : 0f;
                    // Munin leans forward by MuninHunch, the other bird back by HuginUpright.
                    _spine.rotation = Quaternion.AngleAxis((Munin ? MuninHunch : -HuginUpright) + _hunchExtra + mood, right) * _spine.rotation;
                }
                _spineWritten = _spine.localRotation;
                _spineWrote = true;
            }
            Wings(fwd, right);
            SmallMotion(fwd, right);
            if (SitNew)
                SitPose();
        }

        /// <summary>
        /// Returns null without a wing1 bone for the side; elbow and hand bones are optional.
        /// </summary>
        private Wing FindWing(string side)
        {
            Wing w = new Wing();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (!n.EndsWith(side))
                    continue;
                if (n == "wing1" + side)
                    w.A = new BoneTurn(t);
                else if (n == "wing2" + side)
                    w.B = new BoneTurn(t);
                else if (n == "wing3" + side)
                    w.C = new BoneTurn(t);
            }
            return w.A != null ? w : null;
        }

        /// <summary>
        /// Chooses and smooths the wing pose each perched frame, by priority: test, glide, takeoff,
        /// jump flaps, soaring, hover, gift moment. Then, when not ducked and no sit template poses
        /// the wings: balance, Munin running, fury, and plain flaps. mode records which beat is
        /// active for Stroke and the clip-driven path.
        /// </summary>
        private void Wings(Vector3 fwd, Vector3 right)
        {
            if (_left == null && _right == null)
                return;
            Vector3 pos = Player.transform.position;
            // Speed is horizontal, capped at 30 m/s and smoothed at 6 per second; the first frame
            // is skipped while _lastPos is zero.
            if (Time.deltaTime > 0f && _lastPos != Vector3.zero)
            {
                Vector3 moved = Vector3.ProjectOnPlane(pos - _lastPos, Vector3.up);
                _speed = Mathf.Lerp(_speed, Mathf.Min(moved.magnitude / Time.deltaTime, 30f), Mathf.Clamp01(Time.deltaTime * 6f));
            }
            _lastPos = pos;
            float o = 0f;
            float u = 0f;
            float e = 0f;
            float io = 0f;
            float iu = 0f;
            float ie = 0f;
            float hz = 0f;
            float amp = 0f;
            int mode = 0;
            bool mine = ReferenceEquals(Player, Player.m_localPlayer);
            GiftPose gift = null;
            if (_moment != null && Time.time >= _momentUntil)
                _moment = null;
            if (_moment != null)
                Poses.TryGetValue(_moment, out gift);
            if (TestWings && mine)
            {
                o = TestOut;
                u = TestUp;
                e = TestElbow;
            }
            else if (!Asleep && mine && Leap.Gliding(Player))
            {
                LeapWings(out o, out u, out e, out hz, out amp);
                mode = amp > 0f ? 1 : 0;
            }
            else if (_takingOff)
            {
                o = FlapOut + 10f;
                u = TakeOffUp;
                e = FlapOut * 0.7f;
                hz = TakeOffHz;
                amp = TakeOffBeat;
                mode = 2;
            }
            else if (!Asleep && Time.time < _jumpUntil)
            {
                float t = Mathf.Clamp01((Time.time - _jumpStarted) / Mathf.Max(0.05f, _jumpUntil - _jumpStarted));
                float env = Mathf.Sin(t * Mathf.PI);
                o = FlapOut * 0.82f;
                u = FlapUp;
                e = FlapOut * 0.52f;
                hz = _jumpCycles / Mathf.Max(0.05f, _jumpUntil - _jumpStarted);
                amp = env * FlapBeat * _jumpStrength;
                mode = 3;
            }
            else if (Soaring && Time.time >= _flapUntil)
            {
                o = GlideOut;
                u = GlideUp + Mathf.Sin(Time.time * 1.7f) * 5f;
                e = GlideElbow;
            }
            else if (Hovering)
            {
                o = FlapOut;
                u = FlapUp;
                e = FlapOut * 0.6f;
                hz = HoverHz;
                amp = FlapBeat;
                mode = 4;
            }
            else if (gift != null && !Asleep)
                Gift(gift, out o, out u, out e, out io, out iu, out ie);
            else if (!Ducked)
            {
                bool posed = SitNew && !Asleep && _sitDir.Run != null && _sitDir.Run.Wings && _sitDir.ActW > 0.01f;
                if (!posed)
                {
                    if (!Asleep && SitNew && _sitBody.Balance > 0.02f && Time.time >= _flapUntil
                        && (!Munin || !_wingsOn) && !Leap.Gliding(Player))
                    {
                        float bal = _sitBody.Balance * (Munin ? 1.2f : 1f);
                        float sway = Mathf.Sin(Time.time * (Munin ? 3.1f : 2.3f) * Mathf.PI * 2f) * 3f * bal;
                        o = BalanceOut * bal;
                        u = BalanceUp * bal + sway;
                        e = BalanceElbow * bal;
                    }
                    else if (Munin && !Asleep && _speed > RunSpeed && _wingsOn)
                    {
                        o = RunOut;
                        u = RunUp;
                        e = RunElbow;
                        hz = RunBeatHz;
                        amp = RunBeat;
                        mode = 5;
                    }
                    else if (_furyOn && !Asleep)
                        FuryPose(out o, out u, out e);
                    else if (Time.time < _flapUntil)
                    {
                        hz = FlapHz * _flapRate;
                        mode = 6;
                        if (Munin)
                        {
                            o = FlapOut * 0.4f;
                            u = FlapUp * 0.6f;
                            e = FlapOut * 0.2f;
                            amp = FlapBeat * 0.8f;
                        }
                        else
                        {
                            o = FlapOut;
                            u = FlapUp;
                            e = FlapOut * 0.6f;
                            amp = FlapBeat;
                        }
                    }
                }
            }
            // The clip path also carries a still-fading beat after mode returns to 0. The static
            // angles are zeroed because the clip supplies the open pose.
            bool engine = (EngineBeats(mode) || _engineOn && mode == 0 && _amp > 0.3f) && EngineUsable();
            if (engine && mode != 0)
            {
                o = 0f;
                u = 0f;
                e = 0f;
            }
            bool open = o > 1f || o + io > 1f;
            // Each time the wings open, a random share up to PoseBackMax is taken off the spread
            // and half of it off the elbow. With 0.2, out 50 becomes 40 and elbow 30 becomes 27.
            if (open && !_poseOpen)
                _poseBack = UnityEngine.Random.Range(0f, PoseBackMax);
            _poseOpen = open;
            if (open)
            {
                float inner = o + io;
                o -= _poseBack * Mathf.Max(0f, o);
                inner -= _poseBack * Mathf.Max(0f, inner);
                io = inner - o;
                e -= _poseBack * 0.5f * Mathf.Max(0f, e);
            }
            bool wings = _wingsOn;
            if (wings != _wingsWas)
            {
                _wingsWas = wings;
                _softUntil = Time.time + 0.9f;
            }
            // Smoothing per second: 40 during takeoff, 4.5 for 0.9 s after the wings effect
            // toggles, else 14. Elbow and hand chains follow with further lag.
            float k = Mathf.Clamp01(Time.deltaTime * (_takingOff ? 40f : Time.time < _softUntil ? 4.5f : 14f));
            _out = Mathf.Lerp(_out, o, k);
            _up = Mathf.Lerp(_up, u, k);
            _elbow = Mathf.Lerp(_elbow, e, k);
            _inOut = Mathf.Lerp(_inOut, io, k);
            _inUp = Mathf.Lerp(_inUp, iu, k);
            _inElbow = Mathf.Lerp(_inElbow, ie, k);
            float elbowK = Mathf.Clamp01(k * ElbowFollow);
            float handK = Mathf.Clamp01(k * HandFollow);
            _elbowB = Mathf.Lerp(_elbowB, _elbow, elbowK);
            _elbowC = Mathf.Lerp(_elbowC, _elbowB, handK);
            _outC = Mathf.Lerp(_outC, _out, handK);
            _inElbowB = Mathf.Lerp(_inElbowB, _inElbow, elbowK);
            _inElbowC = Mathf.Lerp(_inElbowC, _inElbowB, handK);
            _inOutC = Mathf.Lerp(_inOutC, _inOut, handK);
            Stroke(hz, amp, mode, k);
            bool leftInner = true;
            bool inside = Mathf.Abs(_inOut) + Mathf.Abs(_inUp) + Mathf.Abs(_inElbow) > 0.01f;
            if (inside && _left != null && _right != null && _left.A.T != null && _right.A.T != null)
            {
                Vector3 head = Player.GetHeadPoint();
                leftInner = (_left.A.T.position - head).sqrMagnitude <= (_right.A.T.position - head).sqrMagnitude;
            }
            // When the clip beat runs, it has posed the wings and PoseWing is skipped.
            _engineOn = engine && _amp > 0.3f && EngineBeat(fwd);
            if (_engineOn)
                return;
            PoseWing(_left, 1f, fwd, leftInner);
            PoseWing(_right, -1f, fwd, !leftInner);
        }

        /// <summary>
        /// Adds a 7 Hz wobble of g.Shake degrees to the up angle.
        /// </summary>
        private static void Gift(GiftPose g, out float o, out float u, out float e, out float io, out float iu, out float ie)
        {
            float shake = g.Shake > 0f ? Mathf.Sin(Time.time * 7f * Mathf.PI * 2f) * g.Shake : 0f;
            o = g.Out;
            u = g.Up + shake;
            e = g.Elbow;
            io = g.InOut;
            iu = g.InUp;
            ie = g.InElbow;
        }

        internal static float StrokeLagElbow = 0.7f;
        internal static float StrokeLagHand = 1.3f;
        internal static float StrokeFlexElbow = 0.35f;
        internal static float StrokeFlexHand = 0.45f;
        internal static float StrokeFoldElbow = 22f;
        internal static float StrokeFoldHand = 26f;
        internal static float StrokeSweep = 12f;
        internal static float StrokeTwist = 14f;
        internal static float StrokeTwistSign = 1f;
        private float _ph;
        private float _amp;
        private float _skew;
        private int _strokeMode;
        private float _strokeHz = 3f;
        internal static float ElbowFollow = 0.55f;
        internal static float HandFollow = 0.45f;
        internal static float WristBend = 0.4f;
        internal static float PoseBackMax = 0.35f;
        internal static float StrokeBackMax = 12f;
        private float _poseBack;
        private float _strokeBack;
        private bool _poseOpen;
        private float _elbowB;
        private float _elbowC;
        private float _outC;
        private float _inElbowB;
        private float _inElbowC;
        private float _inOutC;

        /// <summary>
        /// On a change of mode from near rest (_amp below 3), the phase restarts at π/2, the top of
        /// the sine stroke. The clip time moves to the first stroke top, and left/right asymmetry
        /// and stroke-back are re-rolled. hz 0 keeps the last rate so a fading beat keeps its
        /// tempo. Jump mode takes its amplitude at once.
        /// </summary>
        private void Stroke(float hz, float amp, int mode, float k)
        {
            if (mode != _strokeMode)
            {
                if (mode != 0 && _amp < 3f)
                {
                    _ph = Mathf.PI / 2f;
                    _shT = StrokeTops != null && StrokeTops.Length > 0 ? StrokeTops[0] : 0f;
                    _skew = UnityEngine.Random.Range(-0.12f, 0.12f);
                    _ampL = UnityEngine.Random.Range(0.94f, 1.06f);
                    _ampR = UnityEngine.Random.Range(0.94f, 1.06f);
                    _strokeBack = UnityEngine.Random.Range(0f, StrokeBackMax);
                }
                _strokeMode = mode;
            }
            if (hz > 0f)
                _strokeHz = hz;
            _ph = Mathf.Repeat(_ph + Time.deltaTime * _strokeHz * Mathf.PI * 2f, Mathf.PI * 2f);
            _amp = Mathf.Lerp(_amp, amp, mode == 3 ? 1f : k);
        }

        /// <summary>
        /// Poses one wing; side +1 is the left wing and -1 mirrors for the right. Static angles
        /// come from the smoothed fields, with inner extras for the wing next to the owner's head.
        /// Beating adds lift sin(ph)×amp, a fore-aft sweep, elbow and hand flex lagging 0.7 and 1.3
        /// rad, upstroke fold and hand twist. Begin and End run even at rest so the base is
        /// restored.
        /// </summary>
        private void PoseWing(Wing w, float side, Vector3 fwd, bool inner)
        {
            if (w == null)
                return;
            float o = _out + (inner ? _inOut : 0f);
            float u = _up + (inner ? _inUp : 0f);
            float elbow = _elbowB + (inner ? _inElbowB : 0f);
            float hand = _elbowC + (inner ? _inElbowC : 0f);
            float outHand = _outC + (inner ? _inOutC : 0f);
            float amp = _amp * (side > 0f ? _ampL : _ampR);
            float ph = _ph + (side > 0f ? _skew : -_skew);
            bool beating = amp > 0.3f;
            bool rest = Mathf.Abs(o) < 0.2f && Mathf.Abs(u) < 0.2f && Mathf.Abs(elbow) < 0.2f
                && Mathf.Abs(hand) < 0.2f && Mathf.Abs(outHand) < 0.2f && !beating;
            w.A.Begin();
            if (w.B != null)
                w.B.Begin();
            if (w.C != null)
                w.C.Begin();
            if (!rest)
            {
                float sweep = 0f;
                float lift = 0f;
                float flexElbow = 0f;
                float flexHand = 0f;
                float foldElbow = 0f;
                float foldHand = 0f;
                float twist = 0f;
                if (beating)
                {
                    // Example with amp 40 and FlapBeat 40 (depth 1) at ph=π/2: lift 40°, sweep
                    // about 0, fold sin(0.35)≈0.34, so the elbow folds 0.12×22≈2.6°.
                    float depth = Mathf.Clamp(amp / Mathf.Max(1f, FlapBeat), 0f, 1.6f);
                    lift = Mathf.Sin(ph) * amp;
                    sweep = -Mathf.Cos(ph) * StrokeSweep * depth;
                    flexElbow = Mathf.Sin(ph - StrokeLagElbow) * amp * StrokeFlexElbow;
                    flexHand = Mathf.Sin(ph - StrokeLagHand) * amp * StrokeFlexHand;
                    float fold = Mathf.Max(0f, Mathf.Cos(ph - 0.35f));
                    foldElbow = fold * fold * StrokeFoldElbow * depth;
                    foldHand = fold * fold * StrokeFoldHand * depth;
                    twist = Mathf.Min(0f, Mathf.Cos(ph - 0.2f)) * StrokeTwist * depth;
                }
                Quaternion shoulder = Quaternion.AngleAxis(-side * (u + lift), fwd) * Quaternion.AngleAxis(side * (o + sweep), Vector3.up);
                w.A.Turn(shoulder);
                // Elbow and hand flex turn about the already-turned shoulder's forward and up
                // axes.
                Vector3 along = shoulder * fwd;
                Vector3 raised = shoulder * Vector3.up;
                if (w.B != null)
                {
                    w.B.Turn(Quaternion.AngleAxis(side * elbow, Vector3.up));
                    if (beating)
                        w.B.Turn(Quaternion.AngleAxis(-side * flexElbow, along) * Quaternion.AngleAxis(-side * foldElbow, raised));
                }
                if (w.C != null)
                {
                    w.C.Turn(Quaternion.AngleAxis(side * (hand * 0.6f - outHand * WristBend), Vector3.up));
                    if (beating)
                    {
                        // The hand twist rolls about the forearm direction; with no elbow bone it
                        // is skipped.
                        Vector3 bone = w.B != null && w.B.T != null ? w.C.T.position - w.B.T.position : Vector3.zero;
                        Quaternion roll = bone.sqrMagnitude > 1e-06f
                            ? Quaternion.AngleAxis(side * twist * StrokeTwistSign, bone.normalized)
                            : Quaternion.identity;
                        w.C.Turn(roll * Quaternion.AngleAxis(-side * flexHand, along) * Quaternion.AngleAxis(-side * foldHand, raised));
                    }
                }
            }
            w.A.End();
            if (w.B != null)
                w.B.End();
            if (w.C != null)
                w.C.End();
        }

        private bool _lookOn;
        private float _lookYaw;
        private float _lookPitch;

        /// <summary>
        /// Head target relative to the owner's facing. In order it uses a living foe's eye point,
        /// else a thing 0.3 m above its position, else a scheduled random glance. Out of a glance
        /// it returns identity and _lookOn false. The chosen angles are kept in
        /// _lookOn/_lookYaw/_lookPitch for the sit director.
        /// </summary>
        private Quaternion Turn(Vector3 fwd, Vector3 right)
        {
            Vector3 at = Vector3.zero;
            bool has = false;
            if (_foe != null && !_foe.IsDead())
            {
                at = _foe.GetEyePoint();
                has = true;
            }
            else if (_thing != null)
            {
                at = _thing.position + Vector3.up * 0.3f;
                has = true;
            }
            float yaw;
            float pitch;
            if (has)
            {
                Vector3 want = at - _head.position;
                if (want.sqrMagnitude < 0.01f)
                {
                    _lookOn = false;
                    return Quaternion.identity;
                }
                Vector3 flat = Vector3.ProjectOnPlane(want, Vector3.up);
                yaw = flat.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(fwd, flat, Vector3.up) : 0f;
                pitch = -Mathf.Asin(Mathf.Clamp(want.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            }
            else
            {
                // Munin glances briefly (0.25–0.8 s) and often (gaps ×0.35); the other bird holds
                // 2.5–5 s with gaps ×2. Gaps are divided by Nerves and scaled by the director's
                // GlanceMul.
                if (Time.time >= _nextGlance)
                {
                    _glanceYaw = UnityEngine.Random.Range(-75f, MaxYaw);
                    _glancePitch = UnityEngine.Random.Range(-15f, 30f);
                    _glanceUntil = Time.time + (Munin ? UnityEngine.Random.Range(0.25f, 0.8f) : UnityEngine.Random.Range(2.5f, 5f));
                    _nextGlance = _glanceUntil + UnityEngine.Random.Range(3f, 8f) * (Munin ? 0.35f : 2f) / Nerves
                        * (SitNew ? _sitDir.GlanceMul : 1f);
                }
                if (Time.time >= _glanceUntil)
                {
                    _lookOn = false;
                    return Quaternion.identity;
                }
                yaw = _glanceYaw;
                pitch = _glancePitch;
            }
            yaw = Mathf.Clamp(yaw, -75f, MaxYaw);
            pitch = Mathf.Clamp(pitch, -35f, MaxPitch);
            _lookOn = true;
            _lookYaw = yaw;
            _lookPitch = pitch;
            return Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, right);
        }

        /// <summary>
        /// Like Turn for a fixed point, but pitch may reach 50° instead of MaxPitch. Points closer
        /// than 2 cm give identity.
        /// </summary>
        private Quaternion LookAt(Vector3 at, Vector3 fwd, Vector3 right)
        {
            Vector3 want = at - _head.position;
            if (want.sqrMagnitude < 0.0004f)
                return Quaternion.identity;
            Vector3 flat = Vector3.ProjectOnPlane(want, Vector3.up);
            float yaw = Mathf.Clamp(flat.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(fwd, flat, Vector3.up) : 0f, -75f, MaxYaw);
            float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(want.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, -35f, 50f);
            return Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, right);
        }

        /// <summary>
        /// The local owner's bird computes its look and publishes it to the director; other birds
        /// use the director's shared look. Template look modes: 1 the owner's head, 2 a point 0.55
        /// m ahead and 0.95 m up from the owner, 3 the partner bird's head, 4 that point mirrored
        /// through this head. Doze, mood nod and a tilt opposite the look side are applied last.
        /// </summary>
        private Quaternion SitLook(Vector3 fwd, Vector3 right)
        {
            Quaternion look;
            if (ReferenceEquals(Player, Player.m_localPlayer))
            {
                look = Turn(fwd, right);
                _sitDir.SetLook(_lookOn, _lookYaw, _lookPitch);
            }
            else
                look = _sitDir.LookOn
                    ? Quaternion.AngleAxis(_sitDir.LookYaw, Vector3.up) * Quaternion.AngleAxis(_sitDir.LookPitch, right)
                    : Quaternion.identity;
            SitRun run = _sitDir.Run;
            float w = run != null ? _sitDir.ActW : 0f;
            if (w > 0.001f && run.T.Look == 1)
                look = Quaternion.Slerp(look, LookAt(Player.GetHeadPoint(), fwd, right), w);
            else if (w > 0.001f && run.T.Look == 2)
                look = Quaternion.Slerp(look, LookAt(Player.transform.position + fwd * 0.55f + Vector3.up * 0.95f, fwd, right), w);
            else if (w > 0.001f && run.T.Look >= 3)
            {
                ShoulderLife other = Shoulder.LifeOf(Player, !Munin);
                if (other != null)
                {
                    Vector3 at = other.HeadPoint;
                    if (run.T.Look == 4)
                        at = _head.position * 2f - at;
                    look = Quaternion.Slerp(look, LookAt(at, fwd, right), w);
                }
            }
            if (_sitDir.Doze > 0.001f)
                look = Quaternion.Slerp(look, Quaternion.identity, _sitDir.Doze);
            float nod = _sitDir.MoodHeadPitch;
            float tilt = _sitDir.LookOn ? -Mathf.Sign(_sitDir.LookYaw) * 10f * _sitDir.MoodW[2] : 0f;
            look *= Quaternion.AngleAxis(nod, right);
            if (Mathf.Abs(tilt) > 0.01f)
                look = Quaternion.AngleAxis(tilt, look * fwd) * look;
            return look;
        }

        /// <summary>
        /// Picks the head target, in order: boss, foe, cross-bubble target, and for the local owner
        /// the hovered object within 8 m. Failing those it takes the nearest other player within
        /// PlayerRange, stored as _foe. Other players' birds get boss and foe from SitSense.
        /// </summary>
        private void Search()
        {
            _foe = null;
            _thing = null;
            Vector3 pos = Player.transform.position;
            Character boss = null;
            Character foe = null;
            if (ReferenceEquals(Player, Player.m_localPlayer))
            {
                boss = Senses.Boss;
                foe = Senses.Foe;
                if (boss != null && boss.IsDead())
                    boss = null;
                if (foe != null && foe.IsDead())
                    foe = null;
            }
            else
                SitSense.Around(Player, out boss, out foe);
            if (boss != null)
            {
                _foe = boss;
                SawBoss(boss);
                return;
            }
            if (foe != null)
            {
                _foe = foe;
                return;
            }
            Transform thing = CrossBubble.LookFor(Player, Munin);
            if (thing != null)
            {
                _thing = thing;
                return;
            }
            if (ReferenceEquals(Player, Player.m_localPlayer))
            {
                GameObject hover = Player.GetHoverObject();
                if (hover != null && Vector3.Distance(hover.transform.position, pos) < 8f)
                {
                    _thing = hover.transform;
                    return;
                }
            }
            Player nearest = null;
            float best = PlayerRange;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other == Player)
                    continue;
                float d = Vector3.Distance(other.transform.position, pos);
                if (d < best)
                {
                    best = d;
                    nearest = other;
                }
            }
            if (nearest != null)
                _foe = nearest;
        }

        /// <summary>
        /// Head glances while hovering, in the body frame. Every 1.5–3.5 s (×0.65 for Munin) it
        /// picks the owner's head with p&lt;0.4, a living foe with p&lt;0.65, else a random
        /// direction. The head turns toward it at 520 or 380 °/s, with the same base-restore rule
        /// as Apply.
        /// </summary>
        private void Nod()
        {
            if (_head == null)
                return;
            if (Time.time >= _nextSearch)
            {
                _nextSearch = Time.time + 0.4f;
                Search();
            }
            Quaternion fix = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 fwd = fix * Vector3.forward;
            Vector3 up = fix * Vector3.up;
            Vector3 right = fix * Vector3.right;
            if (Time.time >= _glanceNext)
            {
                _glanceNext = Time.time + UnityEngine.Random.Range(1.5f, 3.5f) * (Munin ? 0.65f : 1f);
                float p = UnityEngine.Random.value;
                _glanceAt = p < 0.4f ? 1 : p < 0.65f && _foe != null && !_foe.IsDead() ? 2 : 0;
                _gYaw = UnityEngine.Random.Range(-70f, 70f);
                _gPitch = UnityEngine.Random.Range(-10f, 30f);
            }
            float yaw = _gYaw;
            float pitch = _gPitch;
            Vector3 at = Vector3.zero;
            bool has = false;
            if (_glanceAt == 1 && Player != null)
            {
                at = Player.GetHeadPoint();
                has = true;
            }
            else if (_glanceAt == 2 && _foe != null && !_foe.IsDead())
            {
                at = _foe.GetEyePoint();
                has = true;
            }
            if (has)
            {
                Vector3 want = at - _head.position;
                if (want.sqrMagnitude > 0.0001f)
                {
                    Vector3 flat = Vector3.ProjectOnPlane(want, up);
                    yaw = flat.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(fwd, flat, up) : 0f;
                    pitch = -Mathf.Asin(Mathf.Clamp(Vector3.Dot(want.normalized, up), -1f, 1f)) * Mathf.Rad2Deg;
                }
            }
            yaw = Mathf.Clamp(yaw, -75f, MaxYaw);
            pitch = Mathf.Clamp(pitch, -35f, MaxPitch);
            Quaternion target = Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(pitch, right);
            _gLook = Quaternion.RotateTowards(_gLook, target, (Munin ? 520f : 380f) * Time.deltaTime);
            if (_nodSet && Quaternion.Angle(_head.localRotation, _nodWrote) < 0.01f)
                _head.localRotation = _nodBase;
            else
                _nodBase = _head.localRotation;
            _nodSet = true;
            _head.rotation = _gLook * _head.rotation;
            _nodWrote = _head.localRotation;
        }
        private float _glanceNext;
        private int _glanceAt;
        private float _gYaw;
        private float _gPitch;
        private bool _nodSet;
        private Quaternion _nodBase;
        private Quaternion _nodWrote;
        private Quaternion _gLook = Quaternion.identity;

        private float _flyX;
        private float _flySpan;
        private float _flyA0;

        private Transform[] _kl;
        private Transform[] _kr;
        internal WingMods.State Flight;
        private float _mixX;
        private Transform[] _bodyBones;
        private readonly WingMods.Runner _mods = new WingMods.Runner();
        private readonly Vector3[] _addL = new Vector3[3];
        private readonly Vector3[] _addR = new Vector3[3];

        /// <summary>
        /// Adds wing and body keys on top of the sampled fly clip. Modifier adds run only with a
        /// detected loop and FlyAuto; the dive pose test zeroes them. A waiting template mix is
        /// committed at full weight when the key wraps (kx drops more than 5) or when due. Mixed
        /// poses add to both wings and to the 4 body bones.
        /// </summary>
        private void KeyWings()
        {
            if (_kl == null)
                WingKeys.Find(transform, out _kl, out _kr);
            float key = _flyT - Mathf.Floor(_flyT);
            float kx = WingKeys.KeyX(key);
            bool pose = Motor != null && Motor.DivePoseTest;
            if (pose)
                for (int c = 0; c < 3; c++)
                    _addL[c] = _addR[c] = Vector3.zero;
            else if (_loopA >= 0f && FlyAuto)
                _mods.Step(key, kx, Flight, Munin, Dt, _addL, _addR);
            else
                for (int c = 0; c < 3; c++)
                    _addL[c] = _addR[c] = Vector3.zero;
            Quaternion e = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            if (Mix.Waiting && Mix.W >= 1f && (kx < _mixX - 5f || Mix.Due))
                Mix.Commit();
            _mixX = kx;
            Mix.Tick(Dt);
            bool mixing = Mix.From != null || Mix.To != null;
            if (mixing)
                for (int c = 0; c < 3; c++)
                {
                    Vector3 mix = Mix.PoseAt(kx, c);
                    _addL[c] += mix;
                    _addR[c] += mix;
                }
            WingKeys.Apply(_kl, _kr, e, kx, _addL, _addR, pose ? 0f : Flight.Dive);
            if (WingKeys.Active || mixing)
            {
                if (_bodyBones == null)
                    _bodyBones = WingKeys.FindBody(transform);
                for (int i = 0; i < 4; i++)
                    _bodyAdd[i] = (WingKeys.Active ? WingKeys.BodyAt(kx, i) : Vector3.zero)
                        + (mixing ? Mix.PoseAt(kx, 3 + i) : Vector3.zero);
                WingKeys.ApplyBody(_bodyBones, e, _bodyAdd);
            }
        }

        private UnityEngine.Quaternion _stab = UnityEngine.Quaternion.identity;
        private readonly Saccade _sac = new Saccade();

        /// <summary>
        /// Runs the loop analysis outside flight. Every bone's local transform is saved and
        /// restored, since FindLoop samples the clip into the rig and restores only wing rotations.
        /// </summary>
        internal void EnsureLoop()
        {
            if (_anim == null || _loopLooked)
                return;
            AnimationClip clip = FlyClip(_anim);
            if (clip == null)
                return;
            Transform[] bones = _anim.GetComponentsInChildren<Transform>(true);
            Vector3[] lp = new Vector3[bones.Length];
            Quaternion[] lr = new Quaternion[bones.Length];
            Vector3[] ls = new Vector3[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                lp[i] = bones[i].localPosition;
                lr[i] = bones[i].localRotation;
                ls[i] = bones[i].localScale;
            }
            FindLoop(clip);
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null)
                {
                    bones[i].localPosition = lp[i];
                    bones[i].localRotation = lr[i];
                    bones[i].localScale = ls[i];
                }
            }
        }
        internal static bool BeatKnown
        {
            get { return _loopA >= 0f && _loopB > _loopA; }
        }

        internal static float BeatStart
        {
            get { return _loopA; }
        }

        internal static float LoopLength
        {
            get { return _loopB - _loopA; }
        }

        internal static AnimationClip FlyClipOf(Animator a)
        {
            return FlyClip(a);
        }

        internal static bool FlyAuto = true;
        internal static float FlyLevel = 0.85f;
        internal static float BeatHz = 2.1f;

        /// <summary>
        /// Rotation that tilts the clip's average body direction toward horizontal by FlyLevel. A
        /// clip holding the body 30° up with FlyLevel 0.85 has 25.5° removed.
        /// </summary>
        internal static Quaternion LevelFix
        {
            get
            {
                if (!_haveBody || FlyLevel <= 0f)
                    return Quaternion.identity;
                Vector3 flat = new Vector3(_clipBody.x, 0f, _clipBody.z);
                if (flat.sqrMagnitude < 0.0001f)
                    return Quaternion.identity;
                return Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(_clipBody, flat.normalized),
                    Mathf.Clamp01(FlyLevel));
            }
        }

        private static Vector3 _clipBody;
        private static bool _haveBody;

        /// <summary>
        /// Averages the hip-to-neck direction in bird space over 21 samples of the loop; LevelFix
        /// and LevelBody use it.
        /// </summary>
        private void MeasureBody(AnimationClip clip, float a, float b)
        {
            Transform hip = null;
            Transform neck = null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (hip == null && (n == "hip" || n == "hips" || n == "spine1"))
                    hip = t;
                if (neck == null && n == "neck")
                    neck = t;
            }
            if (hip == null || neck == null)
            {
                Log("Flight level: no hip or neck bone, flown as the clip has it");
                return;
            }
            Vector3 sum = Vector3.zero;
            for (int i = 0; i <= 20; i++)
            {
                clip.SampleAnimation(_anim.gameObject, Mathf.Lerp(a, b, i / 20f));
                sum += transform.InverseTransformDirection(neck.position - hip.position).normalized;
            }
            _clipBody = sum.normalized;
            _haveBody = true;
            float tilt = Mathf.Asin(Mathf.Clamp(_clipBody.y, -1f, 1f)) * Mathf.Rad2Deg;
            Log("Flight level: the clip holds the body " + tilt.ToString("0") + "° up, " + Mathf.RoundToInt(FlyLevel * 100f) + "% of it taken out");
        }

        /// <summary>
        /// Rotates the armature (or the first root bone) about the bird's position by the level
        /// fix, taken into world space. It keeps a base under the same rule as the head, so the fix
        /// is not applied twice when nothing resampled the bone.
        /// </summary>
        private void LevelBody()
        {
            if (!_haveBody || FlyLevel <= 0f || _rootBones == null || _rootBones.Length == 0)
                return;
            Vector3 flat = new Vector3(_clipBody.x, 0f, _clipBody.z);
            if (flat.sqrMagnitude < 0.0001f)
                return;
            Quaternion fix = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(_clipBody, flat.normalized),
                Mathf.Clamp01(FlyLevel));
            Transform top = _rootBones[0];
            foreach (Transform t in _rootBones)
            {
                if (t != null && t.name.ToLowerInvariant() == "armature")
                {
                    top = t;
                    break;
                }
            }
            if (top == null)
                return;
            if (_levelTop == top && Quaternion.Angle(top.localRotation, _levelWrote) < 0.01f)
            {
                top.localRotation = _levelBase;
                top.localPosition = _levelBasePos;
            }
            else
            {
                _levelTop = top;
                _levelBase = top.localRotation;
                _levelBasePos = top.localPosition;
            }
            Quaternion world = transform.rotation * fix * Quaternion.Inverse(transform.rotation);
            Vector3 pivot = transform.position;
            top.position = pivot + world * (top.position - pivot);
            top.rotation = world * top.rotation;
            _levelWrote = top.localRotation;
        }

        private Transform _levelTop;
        private Quaternion _levelBase;
        private Quaternion _levelWrote;
        private Vector3 _levelBasePos;

        /// <summary>
        /// Puts the levelled bone back to its base and forgets it; called when flight ends.
        /// </summary>
        private void Unlevel()
        {
            if (_levelTop != null)
            {
                _levelTop.localRotation = _levelBase;
                _levelTop.localPosition = _levelBasePos;
            }
            _levelTop = null;
        }

        internal static bool HoverVanilla = true;

        /// <summary>
        /// Static loop bounds in clip seconds, -1 until a loop is found.
        /// </summary>
        private static float _loopA = -1f;
        private static float _loopB = -1f;
        private static bool _loopLooked;

        /// <summary>
        /// Stroke count and stroke tops/bottoms as fractions of the loop; -1 and null mean
        /// unmeasured, and StrokeCount then uses the beat count.
        /// </summary>
        internal static int Strokes = -1;
        internal static float[] StrokeTops;
        internal static float[] StrokeBottoms;

        internal static int StrokeCount
        {
            get { return Strokes > 0 ? Strokes : Mathf.Max(1, _loopBeats); }
        }

        /// <summary>
        /// Finds wing stroke tops and bottoms in the loop from the left wingtip height, sampled 240
        /// times. A top is a sample above 0.2 that is the highest within about 0.12 s either side,
        /// wrapping around the loop. Each bottom is the lowest sample before the next top. With a
        /// 1.5 s loop the window is round(0.12/0.00625)=19 samples.
        /// </summary>
        private void FindStroke(AnimationClip clip, float a, float b)
        {
            StrokeTops = null;
            StrokeBottoms = null;
            Strokes = -1;
            Transform tip = null;
            Transform hip = null;
            Transform neck = null;
            Transform wl = null;
            Transform wr = null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (n == "wing3feathers3.l_end" || (tip == null && n == "wing3.l"))
                    tip = t;
                if (hip == null && (n == "hip" || n == "hips"))
                    hip = t;
                if (neck == null && n == "neck")
                    neck = t;
                if (n == "wing1.l")
                    wl = t;
                if (n == "wing1.r")
                    wr = t;
            }
            if (tip == null || hip == null || neck == null || wl == null || wr == null || b <= a)
            {
                Log("Wing stroke: bones missing, even halves");
                return;
            }
            const int steps = 240;
            float[] up = new float[steps];
            for (int i = 0; i < steps; i++)
                up[i] = TipUp(clip, a + (b - a) * i / steps, tip, hip, neck, wl, wr);

            StringBuilder curve = new StringBuilder();
            for (int i = 0; i < steps; i += 2)
                curve.Append(Mathf.RoundToInt(up[i] * 100f)).Append(' ');
            Log("Wing stroke curve over the loop (" + ((b - a)).ToString("0.00") + " s, wingtip up in % of the wing, every "
                + ((b - a) * 2f / steps * 1000f).ToString("0") + " ms): " + curve);
            int refract = Mathf.Max(2, Mathf.RoundToInt(0.12f / ((b - a) / steps)));
            List<int> tops = new List<int>();
            for (int i = 0; i < steps; i++)
            {
                if (up[i] < 0.2f)
                    continue;
                bool peak = true;
                for (int r = 1; r <= refract && peak; r++)
                {
                    // >= on the left and > on the right make only the first sample of a flat peak
                    // count.
                    if (up[(i - r + steps) % steps] >= up[i] || up[(i + r) % steps] > up[i])
                        peak = false;
                }
                if (peak)
                    tops.Add(i);
            }
            if (tops.Count == 0)
            {
                StrokeTops = null;
                StrokeBottoms = null;
                Strokes = -1;
                Log("Wing stroke: no tops found, the beat as measured");
                return;
            }
            StrokeTops = new float[tops.Count];
            StrokeBottoms = new float[tops.Count];
            StringBuilder found = new StringBuilder();
            for (int i = 0; i < tops.Count; i++)
            {
                int from = tops[i];
                int to = i + 1 < tops.Count ? tops[i + 1] : tops[0] + steps;
                int end = from;
                float low = float.MaxValue;
                for (int k = from; k < to; k++)
                {
                    if (up[k % steps] < low)
                    {
                        low = up[k % steps];
                        end = k;
                    }
                }
                StrokeTops[i] = from / (float)steps;
                StrokeBottoms[i] = (end % steps) / (float)steps;
                found.Append(" ").Append(i + 1).Append(": ").Append(((to - from) * (b - a) / steps).ToString("0.00"))
                    .Append(" s, down ").Append(Mathf.RoundToInt((end - from) * 100f / (to - from))).Append("%;");
            }
            Strokes = tops.Count;
            Log("Wing stroke: " + Strokes + " strokes in the loop," + found);
        }

        /// <summary>
        /// Samples the clip, then returns the cosine between the wingtip offset from the left
        /// shoulder and the body's dorsal axis: 1 fully up, -1 fully down. That axis is
        /// perpendicular to hip-to-neck and the shoulder line, flipped to agree with the bird's up.
        /// </summary>
        private float TipUp(AnimationClip clip, float time, Transform tip, Transform hip, Transform neck, Transform wl, Transform wr)
        {
            clip.SampleAnimation(_anim.gameObject, time);
            Vector3 up = (neck.position - hip.position).normalized;
            Vector3 across = Vector3.ProjectOnPlane(wr.position - wl.position, up);
            Vector3 fwd = across.normalized;
            Vector3 side = Vector3.Cross(up, fwd).normalized;
            if (Vector3.Dot(side, transform.up) < 0f)
                side = -side;
            Vector3 d = tip.position - wl.position;
            return Vector3.Dot(d, side) / Mathf.Max(0.0001f, d.magnitude);
        }

        /// <summary>
        /// Logs the bone names once per process.
        /// </summary>
        private void LogBones()
        {
            if (_bonesLogged || Plugin.Instance == null)
                return;
            _bonesLogged = true;
            StringBuilder names = new StringBuilder("Shoulder raven bones (head: " + (_head != null ? _head.name : "not found") + "):");
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                names.Append(' ').Append(t.name);
            Plugin.Instance.Log(names.ToString());
        }

        private sealed class Wing
        {
            public BoneTurn A;
            public BoneTurn B;
            public BoneTurn C;
        }

        internal sealed class GiftPose
        {
            public float Out;
            public float Up;
            public float Elbow;
            public float InOut;
            public float InUp;
            public float InElbow;
            public float Shake;

            public GiftPose(float o, float u, float e, float io, float iu, float ie, float shake)
            {
                Out = o;
                Up = u;
                Elbow = e;
                InOut = io;
                InUp = iu;
                InElbow = ie;
                Shake = shake;
            }
        }

        /// <summary>
        /// Adds a world-space turn to one bone each frame without stacking. Begin restores the
        /// stored base if the bone still holds last frame's write. Turn pre-multiplies the world
        /// rotation, and End records the result. Each frame must call Begin, then any Turns, then
        /// End.
        /// </summary>
        private sealed class BoneTurn
        {
            public Transform T;
            private Quaternion _base;
            private Quaternion _written;
            private bool _wrote;

            public BoneTurn(Transform t)
            {
                T = t;
            }

            public void Begin()
            {
                if (T == null)
                    return;
                Quaternion l = T.localRotation;
                if (_wrote && Quaternion.Angle(l, _written) < 0.01f)
                    l = _base;
                _base = l;
                T.localRotation = l;
            }

            public void Turn(Quaternion world)
            {
                if (T != null)
                    T.rotation = world * T.rotation;
            }

            public void End()
            {
                if (T == null)
                    return;
                _written = T.localRotation;
                _wrote = true;
            }
        }

        /// <summary>
        /// Leg bone with its kind from FindLegs (0 to 4) and side.
        /// </summary>
        private sealed class LegBone
        {
            public ShoulderLife.BoneTurn B;
            public int Kind;
            public bool Left;
        }

        private readonly Vector3[] _bodyAdd = new Vector3[4];

        /// <summary>
        /// Sets owner, kind and level, and clears takeoff state. It finds the animator, the head
        /// (first "Neck" or any "head") and spine ("Spine1"), and both wings. The skeleton is
        /// dropped if built for another animator. The first glance comes 3–7 s later.
        /// </summary>
        internal void Init(Player p, bool munin, int level)
        {
            Player = p;
            Munin = munin;
            Level = level;
            FinishTakeoff();
            _anim = GetComponentInChildren<Animator>();
            if (_skel != null && !_skel.For(_anim))
                _skel = null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (_head == null && (t.name == "Neck" || t.name.ToLowerInvariant() == "head"))
                    _head = t;
                if (_spine == null && t.name == "Spine1")
                    _spine = t;
            }
            _nextGlance = Time.time + UnityEngine.Random.Range(3f, 7f);
            _left = FindWing(".l");
            _right = FindWing(".r");
            LogBones();
            RavenAura.Attach(gameObject, munin, level);
        }

        /// <summary>
        /// Drives the perched base pose. Without a skeleton it only sets animator speed (0 still,
        /// 0.5 droopy, else 1). Otherwise the skeleton takes over once the animator sits in idle
        /// and is not mid-transition. Another player's bird far away updates its skeleton only
        /// every third frame, in a slot spread by instance id.
        /// </summary>
        private void SitBase()
        {
            if (Skel == null)
            {
                if (_anim != null)
                    _anim.speed = Still ? 0f : Droopy ? 0.5f : 1f;
                return;
            }
            if (!_skel.Active)
            {
                if (_anim.enabled && !AnimatorSits())
                {
                    _anim.speed = 1f;
                    return;
                }
                if (!_skel.Sitting)
                    _skel.SetBase(null, 0.25f, 0f);
                else if (_anim.enabled)
                    _skel.EaseFromNow(0.25f);
                _skel.Begin();
            }
            else if (!_skel.Sitting && !_landing)
                _skel.SetBase(null, BlendLand, 0f);
            float rate = (Still ? 0f : Droopy ? 0.5f : 1f) * _sitDir.RateMul;
            Player me = Player.m_localPlayer;
            bool far = me != null && !ReferenceEquals(Player, me)
                && (transform.position - me.transform.position).sqrMagnitude > SitSystem.FarMetres * SitSystem.FarMetres;
            _skel.Step(Time.deltaTime, rate, _skel.Visible && (!far || Time.frameCount % 3 == SitSlot));
        }

        private int SitSlot
        {
            // Masking the sign bit keeps the remainder in 0..2 for negative instance ids.
            get { return (GetInstanceID() & 0x7fffffff) % 3; }
        }

        /// <summary>
        /// True only in a settled idle clip that is not in a state tagged "away".
        /// </summary>
        private bool AnimatorSits()
        {
            if (!_anim.isInitialized || _anim.IsInTransition(0))
                return false;
            AnimatorStateInfo st = _anim.GetCurrentAnimatorStateInfo(0);
            if (st.IsTag("away"))
                return false;
            AnimatorClipInfo[] I = _anim.GetCurrentAnimatorClipInfo(0);
            return I != null && I.Length > 0 && I[0].clip != null && I[0].clip.name.ToLowerInvariant().Contains("idle");
        }

        internal bool SitNew
        {
            get { return _skel != null && _skel.Active && _skel.Sitting && !_vanillaFly && !_landing; }
        }

        internal bool HasClip(SitClip k)
        {
            return _skel != null && _skel.Has(k);
        }

        internal float ClipLength(int clip)
        {
            return _skel != null && clip >= 0 ? _skel.Length((SitClip)clip) : 0f;
        }

        private float _shakeAt = -10f;

        /// <summary>
        /// Starts a sit run that may have begun age seconds ago, as on a late-joining client. Shake
        /// and sidestep are back-dated. One-shot flap, body kick and caw fire only within the first
        /// 0.25 s so a late start does not replay them. The step side comes from the run's seed, so
        /// every client picks the same side: Amp 1 moves 0.025 m.
        /// </summary>
        internal void SitPlay(SitRun r, float age)
        {
            SitTemplate type = r.T;
            if (_skel != null && r.Clip >= 0)
                _skel.Play((SitClip)r.Clip, SitSystem.FadeIn, age);
            if (type.Shake)
                _shakeAt = Time.time - age;
            if (type.Step)
            {
                _stepFrom = _stepNow;
                _stepTo = (new System.Random(r.Seed).NextDouble() < 0.5 ? -1f : 1f) * StepSize * (0.5f + 0.5f * r.Amp);
                _stepAt = Time.time - age;
            }
            if (age > 0.25f)
                return;
            if (type.Flap > 0f)
                Flap(type.Flap * r.Amp);
            if (type.KickPitch != 0f || type.KickRoll != 0f || type.KickDip != 0f)
                _sitBody.Kick(type.KickPitch * r.Amp, type.KickRoll * r.Sign * r.Amp, type.KickDip);
            if (r.Caw)
                Caw(r.CawPitch, type.CawVolume);
        }

        private readonly SitDirector _sitDir = new SitDirector();
        internal SitDirector SitDirectorNow
        {
            get { return _sitDir; }
        }

        bool ISitBird.BirdMunin
        {
            get { return Munin; }
        }

        int ISitBird.BirdLevel
        {
            get { return Level; }
        }

        float ISitBird.BirdNerves
        {
            get { return Nerves; }
        }

        bool ISitBird.BirdAsleep
        {
            get { return Asleep; }
        }

        bool ISitBird.BirdDroopy
        {
            get { return Droopy; }
        }

        float ISitBird.BirdSpeed
        {
            get { return _speed; }
        }

        bool ISitBird.BirdOnPerch
        {
            get { return false; }
        }

        Player ISitBird.BirdOwner
        {
            get { return Player; }
        }

        /// <summary>
        /// Only the local owner's bird decides and hears; other birds follow the shared state.
        /// </summary>
        bool ISitBird.BirdDecides
        {
            get { return Player != null && ReferenceEquals(Player, Player.m_localPlayer); }
        }

        bool ISitBird.BirdHears
        {
            get { return Player != null && ReferenceEquals(Player, Player.m_localPlayer); }
        }

        string ISitBird.BirdQuirk
        {
            get
            {
                if (Player == null || !ReferenceEquals(Player, Player.m_localPlayer))
                    return "";
                Norov.Quirk q = Norov.QuirkOf(RavenSeat.On(Player, Munin));
                return q != null ? q.Id : "";
            }
        }

        private ZNetView _ownerNv;

        /// <summary>
        /// Null unless the owner's network view is valid; writes also need ownership.
        /// </summary>
        ZDO ISitBird.BirdZdo(bool write)
        {
            if (Player == null)
                return null;
            if (_ownerNv == null)
                _ownerNv = Player.GetComponent<ZNetView>();
            if (_ownerNv == null || !_ownerNv.IsValid() || write && !_ownerNv.IsOwner())
                return null;
            return _ownerNv.GetZDO();
        }

        int ISitBird.BirdKey
        {
            get { return Munin ? SitNet.KeyM : SitNet.KeyH; }
        }

        /// <summary>
        /// A partner only when the other bird is in the new sit mode, awake and not droopy.
        /// </summary>
        ISitBird ISitBird.BirdPartner
        {
            get
            {
                ShoulderLife o = Player != null ? Shoulder.LifeOf(Player, !Munin) : null;
                return o != null && o.SitNew && !o.Asleep && !o.Droopy ? (ISitBird)o : null;
            }
        }

        SitDirector ISitBird.BirdDir
        {
            get { return _sitDir; }
        }

        bool ISitBird.BirdHasClip(SitClip k)
        {
            return HasClip(k);
        }

        float ISitBird.BirdClipLength(int clip)
        {
            return ClipLength(clip);
        }

        void ISitBird.BirdPlay(SitRun r, float age)
        {
            SitPlay(r, age);
        }

        bool ISitBird.BirdMayDo()
        {
            return AnimDirector.MayIdle(this, AnimDirector.Idle.Doing);
        }

        void ISitBird.BirdDid(float seconds, bool reaction)
        {
            AnimDirector.DidIdle(this, reaction ? AnimDirector.Idle.Reaction : AnimDirector.Idle.Doing, seconds);
        }

        void ISitBird.BirdMood(out bool alert, out bool drowsy)
        {
            alert = Senses.Ready && (Senses.Fight || Senses.Foe != null || Senses.Boss != null);
            drowsy = Senses.Ready && (Senses.Sleeping || (Senses.Afk && (Senses.Night || Senses.Indoors)));
        }

        /// <summary>
        /// Readable status line from skeleton, director and sit body values; Dip is shown times
        /// 100, and Balance and Used as percentages.
        /// </summary>
        internal string SitInfo
        {
            get
            {
                if (!SitNew)
                    return _vanillaFly ? "у польоті" : "аніматор гри";
                return "сидить: " + _skel.Now + ", " + _sitDir.Describe()
                    + "; тіло: нахил " + _sitBody.Pitch.ToString("0") + "°, вбік " + _sitBody.Roll.ToString("0")
                    + "°, просідає " + Mathf.RoundToInt(_sitBody.Dip * 100f) + " см, крила " + Mathf.RoundToInt(_sitBody.Balance * 100f)
                    + "%, звик " + Mathf.RoundToInt(_sitBody.Used * 100f) + "%, змахів за хвилину " + _sitBody.JoltsPerMinute;
            }
        }

        /// <summary>
        /// Flight timing scaled by TimeScale; the perched paths use Time.deltaTime directly.
        /// </summary>
        private float Dt
        {
            get { return Time.deltaTime * TimeScale; }
        }

        internal float TimeScale = 1f;

        private float _ampL = 1f;
        private float _ampR = 1f;

        internal readonly TemplateMix Mix = new TemplateMix();

        internal float FlapRate = 1f;

        internal float IdleLastAt = -1000f;

        internal string IdleLastKind = "";

        internal void Talk()
        {
            if (SitNew)
                _skel.Play(SitClip.Talk, SitSystem.TalkFadeIn);
            else if (_anim != null)
                _anim.SetTrigger("talk");
        }

        internal Vector3 HeadPoint
        {
            get { return _head != null ? _head.position : transform.position; }
        }

        /// <summary>
        /// Reacts once per boss ZDOID, only for the local owner: raises the boss sit event and
        /// caws.
        /// </summary>
        private void SawBoss(Character boss)
        {
            if (!ReferenceEquals(Player, Player.m_localPlayer) || boss.GetZDOID() == _bossSeen)
                return;
            _bossSeen = boss.GetZDOID();
            SitEvents.Raise(SitEv.Boss, false);
            Caw(Munin ? 0.8f : 1.15f, 0.9f);
        }

        /// <summary>
        /// A blow is a loss of at least BlowShare of max health: 5 of 100 counts at 3%. In the new
        /// sit mode a blow raises a sit event instead of the startle flap. Flaps are limited to one
        /// per 3 s after blows or 15 s after small losses, and caws to one per 12 s on blows.
        /// </summary>
        internal void Hurt(float lost, float maxHealth)
        {
            if (Level <= 0)
                return;
            bool blow = lost >= maxHealth * BlowShare;
            if (blow && SitNew)
                SitEvents.Raise(SitEv.Hurt, false);
            if (Time.time >= _nextStartle && (!blow || !SitNew))
            {
                _nextStartle = Time.time + (blow ? BlowFlapEvery : TrickleFlapEvery);
                Flap(1f);
            }
            if (!blow || Time.time < _nextCaw)
                return;
            _nextCaw = Time.time + BlowCawEvery;
            Caw(Munin ? 0.85f : 1.35f, Munin ? 0.55f : 0.4f);
        }

        internal static float BlowShare = 0.03f;
        internal static float BlowFlapEvery = 3f;
        internal static float BlowCawEvery = 12f;
        internal static float TrickleFlapEvery = 15f;

        private float _nextStartle;
        private float _nextCaw;

        /// <summary>
        /// Plays the talk animation along with the caw sound.
        /// </summary>
        private void Caw(float pitch, float volume)
        {
            Talk();
            if (Player != null)
                ScreamFx.Caw(Player, Munin, pitch, volume);
        }
    }
}
