/*
 * Animates a raven model perched on a player by writing bone rotations each time Apply runs,
 * either over the game's animator or in place of it. Apply takes one path per call: scripted
 * takeoff keys, or flight that samples the game's flying clip directly (SampleFly, FlyBase,
 * KeyWings, then legs, flare, neck, tail and head), or sitting. In the sitting path a riding
 * RavenSkeleton and the sit director pose the body, and this class adds head look, spine hunch,
 * wings, legs, tail, beak and shakes. Landings play a measured stretch of the game's landing clip
 * through StepLand until it reports the landing done. Clip analyses (landing window, flight loop,
 * stroke tops, body tilt) live in static fields, so the first raven to run one fills them for
 * every instance. Static entry points such as Moment, Hug and ShakeOff find a raven through
 * Shoulder.LifeOf, and network events pass through RavenFx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Living motion for a raven sitting on a player: glances around, sleeps, fluffs up, flaps,
    // flies on the game's own clip, lands, tucks its legs and caws for big events.
    internal class ShoulderLife : MonoBehaviour, ISitBird
    {
        /// <summary>
        /// Limits for the hover glance in Nod. Yaw is clamped to -75..MaxYaw degrees and pitch to
        /// -35..MaxPitch, so raising either constant widens only the positive side of its range.
        /// </summary>
        private const float MaxYaw = 75f;
        private const float MaxPitch = 35f;
        /// <summary>
        /// Network event names. Register binds each one to a handler, and Hug and ShakeOff
        /// broadcast them, so a pose only shows on another client when the same string is
        /// registered there.
        /// </summary>
        private const string RpcHeal = "RavenWatch_PoseHeal";
        private const string RpcShakeH = "RavenWatch_ShakeH";
        private const string RpcShakeM = "RavenWatch_ShakeM";
        internal static float LookRange = 20f;
        internal static float BossRange = 40f;
        /// <summary>
        /// Search only turns toward another player closer than this many metres. The nearest-player
        /// loop uses it as its starting best distance.
        /// </summary>
        internal static float PlayerRange = 6f;
        /// <summary>
        /// Head droop in degrees about the owner's right axis while Asleep. A gloomy but awake
        /// raven uses GloomyDegrees instead, and the spine takes HunchDegrees.
        /// </summary>
        internal static float SleepyDegrees = 35f;
        internal static float HunchDegrees = 15f;                 // sleeping raven, body taken well in
        /// <summary>
        /// Set by Init. Every static entry point finds a raven by its owner and this Munin flag
        /// through Shoulder.LifeOf. A Level of zero or below lets the raven fall asleep once
        /// _awakeUntil has passed, and Hurt then ignores the raven altogether.
        /// </summary>
        internal Player Player;
        internal bool Munin;
        internal int Level;
        /// <summary>
        /// Found in Init: the first bone named Neck or head, and the first named Spine1. The head
        /// code and the spine code are each skipped while their bone is missing.
        /// </summary>
        private Transform _head;
        private Transform _spine;
        /// <summary>
        /// Fluff grows the spine's uniform scale by up to this share, so a fully fluffed raven
        /// stands at 1.06. At 0.5 per second, fluff takes two seconds to come in fully and two
        /// seconds to go.
        /// </summary>
        internal static float FluffScale = 0.06f;
        /// <summary>
        /// _fluffWant is polled from WorldReact.Fluffed once a second, at _fluffAt. _fluff eases
        /// toward it every frame.
        /// </summary>
        private float _fluff, _fluffWant, _fluffAt;
        /// <summary>
        /// Base and last-written rotations for the spine and the head. A bone that still holds what
        /// was written last frame is put back to its base before a new offset, the same rule
        /// BoneTurn keeps, so offsets do not pile up.
        /// </summary>
        private Quaternion _spineBase, _spineWritten;
        private bool _spineWrote;
        private Animator _anim;
        private Quaternion _base, _written;
        private bool _wrote;
        /// <summary>
        /// Set by Search every 0.4 seconds. _foe is a character to watch (a boss, foe, victim or
        /// nearby player), and _thing is a transform (a bubble, perk or hovered object). Search
        /// clears both first, so at most one is set at a time.
        /// </summary>
        private Character _foe;
        private Transform _thing;
        /// <summary>
        /// Times compared against Time.time: the target search cadence, the random glances in Turn,
        /// and _awakeUntil, which keeps a level-zero raven awake until that moment.
        /// </summary>
        private float _nextSearch, _nextGlance, _glanceUntil, _awakeUntil;
        private float _nextCaw, _nextStartle;
        private float _glanceYaw, _glancePitch;
        /// <summary>
        /// The EyeGlow.Version last applied. Apply reapplies the glow whenever the two differ.
        /// </summary>
        private int _eyes;

        /// <summary>
        /// Zero makes Apply reapply the eye glow on its next run, as long as EyeGlow.Version is not
        /// itself zero.
        /// </summary>
        internal void EyesAgain() { _eyes = 0; }

        // --- Wings: flap, fluff and speed runs ---
        private static bool _bonesLogged;
        /// <summary>
        /// When set, the owner's own raven holds TestOut, TestUp and TestElbow in place of any
        /// chosen wing pose. Ravens on other players ignore it.
        /// </summary>
        internal static bool TestWings;
        internal static float TestOut, TestUp, TestElbow;
        /// <summary>
        /// The flap pose in degrees (out, up) and its beat amplitude, with the base flap rate in
        /// beats per second. Many other poses are built as fractions of FlapOut.
        /// </summary>
        internal static float FlapOut = 55f, FlapUp = 35f, FlapBeat = 40f, FlapHz = 3f;
        /// <summary>
        /// Hover mix, 0..1. Wings lerps the hover rate toward HoverLazyHz times its value and the
        /// amplitude toward HoverLazyAmp times its value. At 1, a hover beats at HoverHz ×
        /// HoverPace × 0.6 with an amplitude of 40 × 0.45 = 18 degrees.
        /// </summary>
        internal float HoverGlide;
        internal float Dangle;                 // the player walking in arms out to the sides, 0..1
        internal static float HoverLazyHz = 0.6f, HoverLazyAmp = 0.45f;   // lazy hover wingbeats

        // --- Crouching along with the player ---
        private float _sneak;
        /// <summary>
        /// The owner's animator, used only for remote players, whose crouch is read from its
        /// "crouching" bool.
        /// </summary>
        private Animator _ownerAnim;
        private static readonly int CrouchHash = Animator.StringToHash("crouching");
        /// <summary>
        /// Targets for _sneak while crouching. SneakHunch adds degrees of spine hunch per unit of
        /// _sneak, SneakCrouch adds leg bend in PerchLegs, and SneakNeck tips the neck root in
        /// SmallMotion.
        /// </summary>
        internal static float SneakH = 0.8f;                      // Hugin hunches clearly when the player crouches
        internal static float SneakM = 1.0f;                      // Munin takes the crouch fully
        internal static float SneakHunch = 10f, SneakCrouch = 0.45f, SneakNeck = 8f;
        /// <summary>
        /// OnFloor removes the inner leg's perch bend. ArmLevel scales that bend by (1 - ArmLevel);
        /// above 0.5 it also lets Nod watch ArmHand when the hand is within ArmWatch metres of the
        /// head. GroundLiftL/R raise each leg by 1.3 times the step angles, and GroundCrouch adds
        /// bend to both legs.
        /// </summary>
        internal bool OnFloor;
        internal float ArmLevel;
        internal Transform ArmHand;
        internal static float ArmWatch = 0.45f;
        internal float GroundLiftL, GroundLiftR, GroundCrouch;
        /// <summary>
        /// Hover beat rate. Wings multiplies it by HoverPace and by the HoverGlide lerp.
        /// </summary>
        internal static float HoverHz = 2.1f;       // wingbeats per second while hovering over a player
        /// <summary>
        /// Glide holds the wings wide and nearly level. Run is Munin's pose when the owner wears
        /// wings and moves faster than RunSpeed metres per second. The TakeOff values drive the
        /// beat while _takingOff is set.
        /// </summary>
        internal static float GlideOut = 70f, GlideUp = 10f, GlideElbow = 45f;
        internal static float RunOut = 50f, RunUp = -20f, RunElbow = 10f, RunSpeed = 5f, RunBeat = 7f, RunBeatHz = 1.8f;
        internal static float TakeOffUp = 20f, TakeOffBeat = 75f, TakeOffHz = 2.4f;
        /// <summary>
        /// Each wing's three long bones, found in Init. PoseWing writes them whenever the clip
        /// engine is not driving the wings.
        /// </summary>
        private Wing _left, _right;
        private float _flapUntil;
        /// <summary>
        /// Eased toward each frame's targets in Wings. The inner set is added only to the wing
        /// nearer the owner's head.
        /// </summary>
        private float _out, _up, _elbow;                          // pose currently shown (smoothed)
        private float _inOut, _inUp, _inElbow;             // inner-wing position currently shown (smoothed)

        /// <summary>
        /// True once _sneak passes 0.3. At Hugin's crouch rate of 1.6 per second, that is about
        /// 0.19 seconds after the player crouches.
        /// </summary>
        internal bool Crouched {
            get { return _sneak > 0.3f; }
        }

        /// <summary>
        /// Whether the owner crouches. The local player is asked directly. A remote player's crouch
        /// is read from the "crouching" bool of the first animator under it, and a player with no
        /// animator counts as standing.
        /// </summary>
        private bool Sneaking()
        {
            if ((UnityEngine.Object)Player == (UnityEngine.Object)null) return false;
            if (object.ReferenceEquals(Player, Player.m_localPlayer)) return Player.IsCrouching();
            if ((UnityEngine.Object)_ownerAnim == (UnityEngine.Object)null) _ownerAnim = Player.GetComponentInChildren<Animator>();
            return (UnityEngine.Object)_ownerAnim != (UnityEngine.Object)null && _ownerAnim.GetBool(CrouchHash);
        }

        /// <summary>
        /// Binds each event name to the handler that runs when the event arrives. The heal always
        /// targets Munin, while each shake name carries its own raven.
        /// </summary>
        internal static void Register()
        {
            RavenFx.Register(RpcHeal, delegate(Player p)
            {
                Moment(p, true, "heal", HealSeconds);
            });
            RavenFx.Register(RpcShakeH, delegate(Player p) { ShakeHere(p, false); });
            RavenFx.Register(RpcShakeM, delegate(Player p) { ShakeHere(p, true); });
        }

        /// <summary>
        /// Sends one raven's shake to every client, handing over the same handler that the
        /// registered name runs.
        /// </summary>
        internal static void ShakeOff(Player p, bool munin)
        {
            RavenFx.Broadcast(munin ? RpcShakeM : RpcShakeH, p, delegate(Player x) { ShakeHere(x, munin); });
        }

        /// <summary>
        /// A missing or sleeping raven does nothing. Otherwise the shake gift pose plays, and when
        /// the sitting skeleton runs, the director is also handed a reaction template.
        /// </summary>
        private static void ShakeHere(Player p, bool munin)
        {
            ShoulderLife l = Shoulder.LifeOf(p, munin);
            if ((UnityEngine.Object)l == (UnityEngine.Object)null || l.Asleep) return;
            ShoulderLife.Moment(p, munin, "shake", ShoulderLife.BathShakeSeconds);
            if (l.SitNew) l._sitDir.React(l, "Обтрушується", 0.2f);
        }

        /// <summary>
        /// Wakes the sitting director of the given raven, when there is one.
        /// </summary>
        internal static void WakeUp(Player p, bool munin)
        {
            ShoulderLife l = Shoulder.LifeOf(p, munin);
            if ((UnityEngine.Object)l != (UnityEngine.Object)null) l._sitDir.Wake();
        }

        /// <summary>
        /// Durations in seconds for the timed gift poses that Moment sets.
        /// </summary>
        internal static float ScreamSeconds = 1.3f, HealSeconds = 2.5f, BathShakeSeconds = 1.6f;

        // A hug: every client shows Munin's heal pose.
        internal static void Hug(Player p)
        {
            // Every client, this one included through the handler passed here, shows Munin's heal
            // pose for HealSeconds.
            RavenFx.Broadcast(RpcHeal, p, delegate(Player x) { Moment(x, true, "heal", HealSeconds); });
        }

        /// <summary>
        /// Missing or sleeping ravens and unknown pose names are ignored, so the Poses lookup in
        /// Wings always finds the key stored here. The pose lasts until _momentUntil, and Wings
        /// clears it after that.
        /// </summary>
        internal static void Moment(Player p, bool munin, string pose, float seconds)
        {
            ShoulderLife l = Shoulder.LifeOf(p, munin);
            if ((UnityEngine.Object)l == (UnityEngine.Object)null || l.Asleep || !ShoulderLife.Poses.ContainsKey(pose)) return;
            l._sitDir.Wake();
            l._moment = pose;
            l._momentUntil = UnityEngine.Time.time + seconds;
        }

        /// <summary>
        /// Keeps the wings flapping for at least the given seconds from now. A sleeping raven
        /// ignores it.
        /// </summary>
        internal void Flap(float seconds)
        {
            if (Asleep) return;
            // A new flap does not drag the old one out: a fresh one gets its own phase and rate.
            if (UnityEngine.Time.time >= _flapUntil)
            {
                // A fresh flap, one that starts after the last has ended, draws its own rate.
                // _flapRate multiplies FlapHz in the flap branch of Wings, so each fresh flap
                // beats at 0.85 to 1.15 times the base rate.
                _flapFrom = UnityEngine.Time.time - UnityEngine.Random.value / FlapHz;
                _flapRate = UnityEngine.Random.Range(0.85f, 1.15f);
            }
            // Max keeps a longer flap that is already running. With a flap due to end in 1.0
            // second, Flap(0.3) changes nothing.
            _flapUntil = Mathf.Max(_flapUntil, UnityEngine.Time.time + seconds);
        }

        /// <summary>
        /// Gift poses by name. The values are out, up, elbow, inner out, inner up, inner elbow and
        /// shake, all in degrees. Gift adds a 7 Hz sine of Shake degrees to the up angle. The heal
        /// pose moves only the inner wing, the one nearer the owner's head.
        /// </summary>
        internal static readonly Dictionary<string, GiftPose> Poses = new Dictionary<string, GiftPose>()
        {
            { "fury", new GiftPose(65f, 30f, 50f, 0f, 0f, 0f, 4f) },
            { "scream", new GiftPose(85f, 50f, 70f, 0f, 0f, 0f, 2f) },
            { "heal", new GiftPose(0f, 0f, 0f, 70f, 15f, 70f, 0f) },   // wings in over the back
            { "dress", new GiftPose(55f, 35f, 45f, 0f, 0f, 0f, 3f) },
            { "shake", new GiftPose(50f, 30f, 40f, 0f, 0f, 0f, 18f) }
        };

        /// <summary>
        /// The gift pose shown now and when it ends. _lastPos and _speed track the owner's
        /// horizontal speed each frame in Wings.
        /// </summary>
        private string _moment;
        private float _momentUntil;
        private Vector3 _lastPos;
        private float _speed;
        private float _flapFrom;

        /// <summary>
        /// Munin's fury: each flare lasts FuryFlareSeconds, flares come every FuryGapMin to
        /// FuryGapMax seconds, and each flare caws with chance FuryCawChance.
        /// </summary>
        internal static float FuryFlareSeconds = 0.5f;
        internal static float FuryGapMin = 1.6f, FuryGapMax = 3.2f, FuryCawChance = 0.25f;
        internal static float FuryHunch = 10f;
        private float _furyNext;

        // --- Leap gliding: short bursts of beats between glides ---
        private float _lgNext, _lgUntil, _lgFrom, _lgHz, _lgBob, _lgBobPhase;

        /// <summary>
        /// Alternates short bursts of whole wingbeats with glides. _lgBob also serves as a started
        /// flag: at zero a fresh bob and first burst are picked, and Apply zeroes it once the leap
        /// glide ends. A burst holds 1 to 3 beats, since the integer Random.Range excludes 4; at
        /// Hugin's 2.5 Hz that is 0.4 to 1.2 seconds, and the next burst waits 0.5 to 1.8 seconds
        /// after it. Between bursts hz and amp stay zero, so Wings treats the glide as a held pose.
        /// </summary>
        private void LeapWings(out float o, out float u, out float e, out float hz, out float amp)
        {
            hz = 0f;
            amp = 0f;
            float now = UnityEngine.Time.time;
            // The first call after a reset picks a bob speed of 1.8 to 3.2 radians per second with
            // a random phase, and puts the first burst 0.1 to 0.9 seconds away.
            if (_lgBob <= 0f)
            {
                _lgBob = UnityEngine.Random.Range(1.8f, 3.2f);
                _lgBobPhase = UnityEngine.Random.value * Mathf.PI * 2f;
                _lgNext = now + UnityEngine.Random.Range(0.1f, 0.9f);
                _lgUntil = 0f;
            }
            // A new burst starts only once the pause has passed and the last burst is over.
            if (now >= _lgNext && now >= _lgUntil)
            {
                _lgHz = Munin ? UnityEngine.Random.Range(3f, 3.9f) : UnityEngine.Random.Range(2.3f, 3f);
                _lgFrom = now;
                _lgUntil = now + UnityEngine.Random.Range(1, 4) / _lgHz;
                _lgNext = _lgUntil + UnityEngine.Random.Range(0.5f, 1.8f);
            }
            if (now < _lgUntil)
            {
                hz = _lgHz;
                // Munin's burst is narrower and lower than Hugin's, with a lighter beat.
                if (Munin) { o = FlapOut * 0.45f; u = FlapUp * 0.6f; e = FlapOut * 0.25f; amp = FlapBeat * 0.8f; return; }
                o = FlapOut; u = FlapUp; e = FlapOut * 0.6f; amp = FlapBeat * 0.9f;
                return;
            }
            // Between bursts the wings glide at GlideOut and GlideElbow, the up angle bobbing four
            // degrees around GlideUp.
            o = GlideOut;
            u = GlideUp + Mathf.Sin(now * _lgBob + _lgBobPhase) * 4f;
            e = GlideElbow;
        }

        // Munin's fury: wings held half out, with a flare now and then and sometimes a caw.
        private void FuryPose(out float o, out float u, out float e)
        {
            // Fury holds the wings half in, with a flare now and then. Zero in _furyNext means
            // fury has just begun (Apply zeroes it whenever fury is off), so the first flare comes
            // 0.3 to 1 second later.
            float now = UnityEngine.Time.time;
            if (_furyNext <= 0f) _furyNext = now + UnityEngine.Random.Range(0.3f, 1f);
            if (now >= _furyNext)
            {
                _furyFlareFrom = now;
                _furyNext = now + UnityEngine.Random.Range(FuryGapMin, FuryGapMax);
                // Each flare has a FuryCawChance of also cawing through the beak and ScreamFx.
                if (UnityEngine.Random.value < FuryCawChance) Caw(UnityEngine.Random.Range(0.8f, 0.95f), 0.55f);
            }
            float flare = 0f;
            // -1 marks that no flare is running.
            if (_furyFlareFrom >= 0f)
            {
                // A flare rises over the first quarter of its time and falls over the other three
                // quarters. With 0.5 seconds, at 0.0625 s t is 0.125 and the flare is 0.5; at 0.25
                // s t is 0.5 and the flare is 1 - 0.25/0.75 ≈ 0.67.
                float t = (now - _furyFlareFrom) / Mathf.Max(0.1f, FuryFlareSeconds);
                if (t >= 1f) _furyFlareFrom = -1f;
                else flare = t < 0.25f ? t / 0.25f : 1f - (t - 0.25f) / 0.75f;
            }
            // A 2.5 degree tremble at 23 radians per second shows while the wings are held half
            // in, and it fades as the flare opens them.
            float tremble = Mathf.Sin(now * 23f) * 2.5f * (1f - flare);
            // At rest the wings sit at 12/10/8 degrees (out, up, elbow), and a full flare opens
            // them to 72/42/58. A flare of 0.5 gives out 42.
            o = Mathf.Lerp(12f, 72f, flare);
            u = Mathf.Lerp(10f, 42f, flare) + tremble;
            e = Mathf.Lerp(8f, 58f, flare);
        }

        /// <summary>
        /// Takeoff and flight state. _takingOff runs from PrepareTakeoff until TakeoffKeys.Duration
        /// has passed. _flyT is the flight phase counted in loops. _flyClock counts scaled flight
        /// time for leg paddling and head glances.
        /// </summary>
        private bool _takingOff;
        private bool _vanillaFly;
        private float _flyT;
        private float _flyClock;
        private TakeoffKeys.Rig _takeoffRig;
        internal static float TakeoffEntrySeconds = 0.14f, TakeoffBlendSeconds = 0.22f;

        /// <summary>
        /// HoverPace scales the hover beat, and _flapRate is each flap's own rate. FlapRate scales
        /// how fast SampleFly moves through the flight loop, never below 0.05.
        /// </summary>
        internal float HoverPace = 1f;
        private float _flapRate = 1f;
        internal float FlapRate = 1f;

        private float _furyFlareFrom = -1f;

        /// <summary>
        /// -1 means no takeoff or no hold. _landRate scales the landing before touchdown, and
        /// _landStyleRate is the style's ClipRate over the whole landing.
        /// </summary>
        private float _takeoffStarted = -1f;
        private float _landRate = 1f;
        private float _landStyleRate = 1f;
        private float _flyHoldUntil = -1f;
        /// <summary>
        /// Seconds the legs take to crouch during a takeoff hold. TakeoffHold keeps it at 0.05 or
        /// more.
        /// </summary>
        private float _flyCrouch = 0.2f;
        /// <summary>
        /// _landFoldFor starts at -1, so the first LandBase samples the fold. Afterwards the fold
        /// is sampled again only when the window's end moves.
        /// </summary>
        private float _landFoldFor = -1f;          // the landing time the resting fold is sampled at

        /// <summary>
        /// _gLook is the smoothed hover glance. _mods and Mix add wing offsets over the flight
        /// clip. They fill the reused arrays _addL and _addR (three wing bones per side) and
        /// _bodyAdd (four body bones).
        /// </summary>
        private Quaternion _gLook = Quaternion.identity;
        private readonly WingMods.Runner _mods = new WingMods.Runner();
        private readonly Vector3[] _addL = new Vector3[3], _addR = new Vector3[3], _bodyAdd = new Vector3[4];
        private readonly SitPoser _sitPoser = new SitPoser();
        /// <summary>
        /// Multiplies Time.deltaTime for the flight code through Dt.
        /// </summary>
        internal float TimeScale = 1f;
        internal readonly TemplateMix Mix = new TemplateMix();
        internal float IdleLastAt = -1000f; internal string IdleLastKind = "";
        internal string WingWhy = "";

        // --- Landing: a swoop taken from the game's own landing clip ---
        internal static float LandLead = 0.5f, LandAfter = 3f;   // how long before the touchdown the played bit starts, and how long after it stops
        /// <summary>
        /// Speed of landing playback against the clip's own speed. LandLead and LandAfter bound the
        /// played window around touchdown when FindLanding measures it.
        /// </summary>
        internal static float LandSpeed = 1f;
        /// <summary>
        /// Landing analysis, static and shared by all ravens: the clip, the played window
        /// _landA.._landB, the touchdown time, and a 33-entry table of how far the hip has come at
        /// evenly spaced points of that window. Negative times mean not yet measured.
        /// </summary>
        private static UnityEngine.AnimationClip _landClip;
        private static bool _landLooked;
        private static float _landA = -1f, _landB = -1f;
        private static float _landTouch = -1f;
        private static float[] _landWay;
        private static Dictionary<string, UnityEngine.Vector3> _landRoot;   // the idle clip's own roots
        /// <summary>
        /// _landT is the landing's progress over the window, 0..1. _landState is the animator state
        /// to resume once the landing ends.
        /// </summary>
        private bool _landing;
        private float _landT;
        private int _landState;                         // the state being left, or 0
        private float _landWay0;                        // a resumed landing only plays what is left
        /// <summary>
        /// LandHold freezes the landing's progress and keeps it from ending. LandNudge is a one-off
        /// shift of progress that the next StepLand uses up.
        /// </summary>
        internal static bool LandHold;
        internal static float LandNudge;
        /// <summary>
        /// An animator state left by a landing that a takeoff cut short. The next BeginLand uses it
        /// when it is not resuming mid-clip.
        /// </summary>
        internal int PendingState;
        internal LandStyle NextLand;             // the style taken before the swoop starts
        private LandStyle _land;                 // the style being shown now
        /// <summary>
        /// Degrees that InnerBack adds to the inner wing during a landing: back at the shoulder and
        /// the elbow, and down at the shoulder.
        /// </summary>
        internal static float LandInnerBack = 26f, LandInnerBackElbow = 12f, LandInnerDown = 6f;
        /// <summary>
        /// A settle queued by SettleLater: the landing style's kind and the time it runs.
        /// </summary>
        private int _settleKind;
        private float _settleAt;
        private float _flyHoldFrom;
        private float _flyUnfold;
        internal static float LookOffMaxYaw = 80f, LookOffPitch = -8f;

        /// <summary>
        /// Root bones pinned to the idle clip's root positions by HoldPerchRoots. _landU is the
        /// clip time that StepLand sampled this frame.
        /// </summary>
        private UnityEngine.Transform[] _perchRoots;
        private float _landU;
        /// <summary>
        /// In LandBase, this is the weight of the clip's own inner-wing pose against the resting
        /// fold: 0.75 before touchdown and 0.6 after.
        /// </summary>
        internal static float LandInnerBefore = 0.75f, LandInnerAfter = 0.6f;   // inner-wing fold before and after touchdown
        private UnityEngine.Transform[] _landInner;
        private UnityEngine.Quaternion[] _landFold;
        /// <summary>
        /// Blend seconds given to SetBase when the skeleton switches to landing or to flight.
        /// </summary>
        internal static float BlendLand = 0.35f, BlendTakeOff = 0.25f;
        internal static bool LogLandings;

        /// <summary>
        /// Built once, so every SetBase and BaseIs call gets the same delegate instance and no
        /// delegate is allocated per frame.
        /// </summary>
        private System.Action _flyD, _landD;
        /// <summary>
        /// Set by the flight. FlareWings opens both wings by FlareOut and FlareUp degrees times
        /// this value. Above ReachFlare, Tuck reaches the legs out fully.
        /// </summary>
        internal float Flare;                  // 0..1, flare set by the flight
        internal static float FlareOut = 30f, FlareUp = 15f;

        // --- Flight: the game's own flying clip, looped over whole wing beats ---
        private static int _loopBeats = 1;     // whole beats the chosen loop holds
        /// <summary>
        /// FlyClipSpeed scales playback of the flight clip against its own speed.
        /// </summary>
        internal static float FlyClipSpeed = 1f;
        internal static string FlyClipName = "HuginFlyAway";  // empty takes the first flying clip
        internal static float FlyFrom = 0.25f, FlyTo = 0.8f;  // the played slice when no loop was found
        /// <summary>
        /// Bones and their rotations for the loop-wrap blend in FlyBase. _rootBones and _rootPos
        /// hold root positions in place while clips are sampled.
        /// </summary>
        private UnityEngine.Transform[] _bones;
        private UnityEngine.Quaternion[] _held;
        private UnityEngine.Transform[] _rootBones;
        private UnityEngine.Vector3[] _rootPos;
        private static UnityEngine.AnimationClip _flyClip;
        private static bool _flyLooked;
        /// <summary>
        /// When this is set and a loop was found, SampleFly plays that loop. Otherwise it plays the
        /// FlyFrom..FlyTo slice.
        /// </summary>
        internal static bool FlyAuto = true;         // play the loop found in the clip's own wing keys
        /// <summary>
        /// Share of the clip's average body tilt that LevelBody takes out. At 0.85, a clip that
        /// holds the body 20 degrees up flies 3 degrees up.
        /// </summary>
        internal static float FlyLevel = 0.85f;      // how much of the clip's body tilt is taken out
        /// <summary>
        /// FindLoop overwrites this with the measured beat, so a beat of 0.48 seconds gives about
        /// 2.08.
        /// </summary>
        internal static float BeatHz = 2.1f;         // the clip's wing beats per second, as measured
        private static UnityEngine.Vector3 _clipBody;
        private static bool _haveBody;
        internal static bool HoverVanilla = true;
        /// <summary>
        /// The loop's window in clip seconds, -1 until found. _loopLooked is set by the first
        /// attempt, so a failed search is never repeated.
        /// </summary>
        private static float _loopA = -1f, _loopB = -1f;  // the loop's run of the clip
        private static bool _loopLooked;
        /// <summary>
        /// Filled by FindStroke with each stroke's top and bottom as fractions of the loop, one
        /// pair per stroke.
        /// </summary>
        internal static int Strokes = -1;            // wing strokes found in the loop, -1 when unknown
        internal static float[] StrokeTops, StrokeBottoms;   // where the wing is up and down, as parts of the loop
        /// <summary>
        /// The root that LevelBody turns, its base pose, and the rotation last written to it. The
        /// last one tells this code's own write apart from a fresh pose.
        /// </summary>
        private UnityEngine.Transform _levelTop;
        private UnityEngine.Quaternion _levelBase, _levelWrote;
        private UnityEngine.Vector3 _levelBasePos;
        /// <summary>
        /// Hover glance state for Nod, and the head base it keeps by the same written-rotation rule
        /// as the other bones.
        /// </summary>
        private float _glanceNext;
        private int _glanceAt;
        private float _gYaw, _gPitch;
        private bool _nodSet;
        private UnityEngine.Quaternion _nodBase, _nodWrote;
        /// <summary>
        /// Handed from SampleFly to FlyBase: the clip time to sample, the loop's length in seconds
        /// and its start.
        /// </summary>
        private float _flyX, _flySpan, _flyA0;
        /// <summary>
        /// Wing key bones per side, found lazily by WingKeys.Find. They are dropped again when a
        /// bone is found destroyed.
        /// </summary>
        private UnityEngine.Transform[] _kl, _kr;
        /// <summary>
        /// Flight figures (dive, climb, thrust, effort) read by the mods, legs, neck and tail.
        /// VanillaFly starts a fresh State on every change.
        /// </summary>
        internal WingMods.State Flight;
        internal static float FlySweepBack = 15f, FlyUpBack = 15f;
        /// <summary>
        /// The left shoulder and hand bones for WingRaise, looked up once.
        /// </summary>
        private UnityEngine.Transform _wSh, _wHand;
        private bool _wLooked;
        /// <summary>
        /// The key position of the last KeyWings frame. It is set to -100 after a flight change, so
        /// the first frame cannot look like a wrap.
        /// </summary>
        private float _mixX;
        private UnityEngine.Transform[] _bodyBones;
        /// <summary>
        /// Still stops the animator or the skeleton's rate. Soaring and Hovering select wing poses
        /// in Wings, and Hovering also turns on Nod in flight.
        /// </summary>
        internal bool Still;
        internal bool Soaring;
        internal bool Hovering;

        /// <summary>
        /// Switches flight on or off. Taking off hands an interrupted landing's animator state to
        /// PendingState and ends that landing with its roots put back. The skeleton gets the flight
        /// base, or no base on landing, and a held takeoff keeps its stretch. Flight state, mods
        /// and mix are reset on every switch. Landing also ends any takeoff, undoes the body
        /// levelling and zeroes the leg, flap-rate, flare and mix values.
        /// </summary>
        internal bool VanillaFly
        {
            get { return _vanillaFly; }
            set
            {
                // Setting the same value does nothing, so repeated sets from frame to frame cost
                // nothing.
                if (_vanillaFly == value) return;
                // A landing in progress hands its state over when the raven takes off again.
                if (value && _landing && _landState != 0) { PendingState = _landState; _landState = 0; }
                // Writes the roots back to their held positions and drops the hold, so the next
                // HoldRoots captures fresh ones.
                if (value && _landing) { _landing = false; if (_rootBones != null) { for (int n = 0; n < _rootBones.Length; n++) if ((UnityEngine.Object)_rootBones[n] != (UnityEngine.Object)null) _rootBones[n].localPosition = _rootPos[n]; _rootBones = null; } }
                // Only a takeoff still within its hold keeps its phase and stretches the blend.
                bool held = value && Time.time < _flyHoldUntil;
                RavenSkeleton s = Skel;
                if (s != null)
                {
                    // When the game's animator was still running, the skeleton is made inactive
                    // first.
                    if ((UnityEngine.Object)_anim != (UnityEngine.Object)null && _anim.enabled) s.Active = false;
                    s.SetBase(value ? FlyD : null, value ? BlendTakeOff : BlendLand, 0f);
                    s.Begin();
                    // Stretches the takeoff blend to cover the rest of the hold plus the blend
                    // time. With 0.4 seconds of hold left and a 0.25 blend, that is 0.65.
                    if (held) s.Stretch(_flyHoldUntil - Time.time + BlendTakeOff, _flyUnfold);
                }
                Flight = new WingMods.State();                 // mods and mix forget the flight they were shown against
                _mods.Reset();
                _mixX = -100f;
                _vanillaFly = value;
                // The game's animator runs only when there is no skeleton and the raven is not
                // flying on a found clip. Landing turns it back on, and flight with a clip keeps
                // it off because SampleFly poses the bones itself.
                if ((UnityEngine.Object)_anim != (UnityEngine.Object)null) _anim.enabled = s == null && (!value || FlyClip(_anim) == null);
                if (!value) { FinishTakeoff(); Unlevel(); _tuck = 0f; _reach = 0f; FlapRate = 1f; Flare = 0f; Mix.Clear(); }
                if (!value && _rootBones != null)
                {
                    for (int i = 0; i < _rootBones.Length; i++)
                        if ((UnityEngine.Object)_rootBones[i] != (UnityEngine.Object)null) _rootBones[i].localPosition = _rootPos[i];
                    _rootBones = null;
                }
                // Flight starts at a random point of the loop. A held takeoff keeps the phase that
                // TakeoffHold placed just before the first stroke top.
                if (!held) _flyT = UnityEngine.Random.Range(0f, 1f);
            }
        }

        /// <summary>
        /// Reading this has a side effect. The first read after TakeoffKeys.Duration ends the
        /// takeoff, and when the keys are active and the skeleton exists, the skeleton eases from
        /// its current pose over TakeoffBlendSeconds. Apply reads it every frame.
        /// </summary>
        private bool TakeoffActive
        {
            get
            {
                if (!_takingOff) return false;
                if (Time.time - _takeoffStarted < TakeoffKeys.Duration) return true;
                _takingOff = false;                                   // the takeoff is over; the flight base takes over, easing
                if (TakeoffKeys.Active && _skel != null) _skel.EaseFromNow(TakeoffBlendSeconds);
                return false;
            }
        }

        internal bool Landing { get { return _landing; } }

        /// <summary>
        /// The measured lead from the start of the played window to touchdown, or LandLead before
        /// any clip has been analysed. With touchdown at 1.2 s and LandLead 0.5 the lead is 0.5;
        /// with touchdown at 0.3 s the window starts at 0, so the lead is 0.3.
        /// </summary>
        internal static float LandLeadSeconds
        {
            get
            {
                if (!(_landA >= 0f) || !(_landTouch > _landA)) return LandLead;
                return _landTouch - _landA;
            }
        }

        /// <summary>
        /// Landing progress clamped to 0..1.
        /// </summary>
        internal float LandU { get { return UnityEngine.Mathf.Clamp01(_landT); } }

        // Clips may change: learn them again next landing.
        internal static void ReLand() { _landLooked = false; _landClip = null; _landA = _landB = -1f; }

        /// <summary>
        /// Finds the landing clip once for all ravens. The first clip whose lower-case name
        /// contains "swoopin", "flyin" or "land" (but not "island") is taken and measured by
        /// FindLanding. Once a search has run, its result is kept, even when it found nothing,
        /// until ReLand clears it.
        /// </summary>
        private UnityEngine.AnimationClip LandClip()
        {
            if (_landLooked) return _landClip;
            // Returning before _landLooked is set lets a later call search again once an animator
            // and controller exist.
            if ((UnityEngine.Object)_anim == (UnityEngine.Object)null || (UnityEngine.Object)_anim.runtimeAnimatorController == (UnityEngine.Object)null) return null;
            _landLooked = true;
            foreach (UnityEngine.AnimationClip c in _anim.runtimeAnimatorController.animationClips)
            {
                if ((UnityEngine.Object)c == (UnityEngine.Object)null) continue;
                string n = c.name.ToLowerInvariant();
                if (n.Contains("swoopin") || n.Contains("flyin") || (n.Contains("land") && !n.Contains("island"))) { _landClip = c; break; }
            }
            if ((UnityEngine.Object)_landClip != (UnityEngine.Object)null)
            {
                // The analysis is timed by Slow, since it samples the clip hundreds of times.
                long slow = Slow.Start();
                FindLanding(_landClip);
                Slow.End(slow, "raven landing analysis");
            }
            else Log("Landing clip: none found, our own settle is used");
            return _landClip;
        }

        // Where the clip touches down, which stretch of it is played, and how far along the way down
        // each part of that stretch is.
        private void FindLanding(UnityEngine.AnimationClip clip)
        {
            // The hip is the first bone named hip or hips. An armature bone serves until one is
            // found, so a rig without a hip measures its armature instead.
            UnityEngine.Transform hip = null;
            foreach (UnityEngine.Transform t in RavenBones.Of(_anim.transform, Munin))
            {
                string n = t.name.ToLowerInvariant();
                if (n == "hip" || n == "hips") { hip = t; break; }
                if (hip == (UnityEngine.Object)null && n == "armature") hip = t;
            }
            // Every transform's pose is saved, because sampling the clip moves the bones, and it
            // is restored after the measuring.
            UnityEngine.Transform[] all = _anim.GetComponentsInChildren<UnityEngine.Transform>(true);
            UnityEngine.Quaternion[] q = new UnityEngine.Quaternion[all.Length];
            UnityEngine.Vector3[] p = new UnityEngine.Vector3[all.Length];
            for (int i = 0; i < all.Length; i++) { q[i] = all[i].localRotation; p[i] = all[i].localPosition; }
            // 240 samples spaced so that the last lands exactly on the clip's end; a 2.39 second
            // clip gives 0.01 second steps. Each sample holds the hip's position in the animator's
            // local space, or zero when there is no hip.
            float len = clip.length;
            float dt = len / 239f;
            UnityEngine.Vector3[] h = new UnityEngine.Vector3[240];
            for (int i = 0; i < 240; i++) { clip.SampleAnimation(_anim.gameObject, i * dt); h[i] = hip != (UnityEngine.Object)null ? _anim.transform.InverseTransformPoint(hip.position) : UnityEngine.Vector3.zero; }
            // Leaves the rig at the landing's last frame. A looping idle clip, when one is found,
            // is sampled over it, so the roots read next are the idle's.
            clip.SampleAnimation(_anim.gameObject, len);
            // The roots as the first looping idle clip holds them: the perch keeps them there after a landing.
            UnityEngine.AnimationClip idle = null;
            foreach (UnityEngine.AnimationClip c in _anim.runtimeAnimatorController.animationClips)
                if ((UnityEngine.Object)c != (UnityEngine.Object)null && c.name.ToLowerInvariant().Contains("idle") && c.isLooping) { idle = c; break; }
            if (idle != (UnityEngine.Object)null) idle.SampleAnimation(_anim.gameObject, 0);
            // Records the perch roots by lower-case name, keeping only the first bone of each
            // name. BeginLand and HoldPerchRoots later put the roots back to these positions.
            _landRoot = new Dictionary<string, UnityEngine.Vector3>();
            string rootList = "";
            foreach (UnityEngine.Transform t in all)
            {
                if (!RavenBones.Is(t, _anim.transform, Munin)) continue;
                string n = t.name.ToLowerInvariant();
                if (n != "armature" && n != "hip" && n != "hips" && n != "root" && n != "body") continue;
                if (_landRoot.ContainsKey(n)) continue;   // first of the name only
                _landRoot[n] = t.localPosition;
                rootList += " " + t.name + " " + t.localPosition.ToString("F3");
            }
            if (LogLandings) Log("Landing perch roots (" + (idle != (UnityEngine.Object)null ? idle.name : "no idle clip") + "):" + rootList);
            // Puts every bone back, so the analysis leaves the raven as it found it.
            for (int i = 0; i < all.Length; i++) { all[i].localRotation = q[i]; all[i].localPosition = p[i]; }
            // The hip's final position is the landing spot, and range is the farthest the hip ever
            // gets from it.
            UnityEngine.Vector3 landed = h[239];
            float range = 0f;
            for (int i = 0; i < 240; i++) range = UnityEngine.Mathf.Max(range, (h[i] - landed).magnitude);
            // Touchdown is the first sample within 4% of that range, so with a 2 m range it is the
            // first sample within 0.08 m. If the hip never moves, the last sample is taken.
            int touch = 239;
            if (range > 0.0001f)
                for (int i = 0; i < 240; i++) if ((h[i] - landed).magnitude <= range * 0.04f) { touch = i; break; }
            // The played window runs from LandLead before touchdown to LandAfter after it, kept
            // inside the clip; touchdown at 1.2 s in a 4 s clip gives 0.7 to 4.0. A window shorter
            // than 0.2 s is replaced by the clip's last 1.5 seconds.
            float touchAt = touch * dt;
            _landTouch = touchAt;
            _landA = UnityEngine.Mathf.Max(0f, touchAt - LandLead);
            _landB = UnityEngine.Mathf.Min(len, touchAt + LandAfter);
            if (_landB - _landA < 0.2f) { _landA = UnityEngine.Mathf.Max(0f, len - 1.5f); _landB = len; }
            // How far the hip has come toward where it ends, along the played stretch; it never goes back.
            _landWay = new float[33];
            // Progress at each of 33 points is one minus the hip's distance to the landing spot
            // over its distance at the window's start. A running maximum keeps it from ever
            // falling. With a hip 1.0 m away at the start and 0.25 m away at a point, that point's
            // progress is 0.75. A hip that never moves gets a smoothstep instead.
            float top = (Sample(h, dt, _landA) - landed).magnitude;
            float way = 0f;
            for (int i = 0; i <= 32; i++)
            {
                float at = UnityEngine.Mathf.Lerp(_landA, _landB, i / 32f);
                float now = top > 0.0001f
                    ? UnityEngine.Mathf.Clamp01(1f - (Sample(h, dt, at) - landed).magnitude / top)
                    : UnityEngine.Mathf.SmoothStep(0f, 1f, i / 32f);
                way = UnityEngine.Mathf.Max(way, now);
                _landWay[i] = way;
            }
            // The last entry is forced to 1, so progress always reaches completion.
            _landWay[32] = 1f;
            Log("Landing clip: " + clip.name + " (" + len.ToString("0.00") + " s), touches down at " + touchAt.ToString("0.00") + " s, played " + _landA.ToString("0.00") + "–" + _landB.ToString("0.00") + " s");
        }

        /// <summary>
        /// Interpolates linearly between the two samples around time t; with dt 0.01, t 0.015 lands
        /// halfway between samples 1 and 2. Indices are clamped and Vector3.Lerp clamps its
        /// fraction, so a time past the end returns the last sample.
        /// </summary>
        private static UnityEngine.Vector3 Sample(UnityEngine.Vector3[] p, float dt, float t)
        {
            float u = t / dt;
            int i = UnityEngine.Mathf.Clamp((int)u, 0, p.Length - 1);
            int j = UnityEngine.Mathf.Min(i + 1, p.Length - 1);
            return UnityEngine.Vector3.Lerp(p[i], p[j], u - i);
        }
        /// <summary>
        /// Landing progress for a fraction u of the window, read from the table with linear
        /// interpolation. Before any analysis it is the smoothstep u²(3 - 2u), so 0.5 gives 0.5 and
        /// 0.25 gives about 0.156.
        /// </summary>
        private static float Way(float u)
        {
            if (_landWay == null) return u * u * (3f - 2f * u);
            float p = UnityEngine.Mathf.Clamp01(u) * 32f;
            int i = UnityEngine.Mathf.Min((int)p, 32), j = UnityEngine.Mathf.Min(i + 1, 32);
            return UnityEngine.Mathf.Lerp(_landWay[i], _landWay[j], p - i);
        }

        /// <summary>
        /// A fresh landing, starting at the window's start.
        /// </summary>
        internal bool BeginLand() { return BeginLand(-1f); }
        /// <summary>
        /// Starts a landing; from is a clip time to resume at, or negative for a fresh start. The
        /// style is taken, and NextLand used up, before the clip check, so a false return still
        /// consumes it. Returns false without an animator, a landing clip or a measured window.
        /// </summary>
        internal bool BeginLand(float from)
        {
            _land = NextLand ?? Landings.Pick(this.Player, Munin, Motor != null ? Motor.Char() : null);
            NextLand = null;
            if ((UnityEngine.Object)_anim == (UnityEngine.Object)null || (UnityEngine.Object)LandClip() == (UnityEngine.Object)null || _landA < 0f) return false;
            _landing = true;
            _landRate = 1f;
            _landStyleRate = _land.ClipRate;
            // Resuming sets progress from the clip time: from 1.0 in a 0.7..4.0 window gives 0.3 /
            // 3.3 ≈ 0.09. A time before the window starts at 0.
            _landT = from > _landA ? UnityEngine.Mathf.Clamp01((from - _landA) / UnityEngine.Mathf.Max(0.05f, _landB - _landA)) : 0f;
            _landState = 0;
            // A resumed landing remembers the animator's current state, and a fresh one takes the
            // state left by an interrupted landing. StepLand plays whichever it is at the state's
            // end once the landing finishes.
            if (from >= 0f && _anim.isInitialized) _landState = _anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
            else if (PendingState != 0) _landState = PendingState;
            PendingState = 0;
            // The progress StepLand reports counts only the part of the way left after this start
            // point.
            _landWay0 = Way(_landT);
            bool wasOn = _anim.enabled;
            // The animator is stopped because the landing samples the clip directly, and the roots
            // are captured unless they are already held.
            _anim.enabled = false;
            if (_rootBones == null) HoldRoots();
            // The riding skeleton carries the swoop.
            RavenSkeleton s = Skel;
            // As in the flight switch, the skeleton goes inactive if the animator had been
            // running, then takes the landing base.
            if (s != null)
            {
                if (wasOn) s.Active = false;
                s.SetBase(LandD, BlendLand, 0f);
                s.Begin();
            }
            // The held root positions are replaced by the idle clip's roots, so the raven ends on
            // the perch in the idle's stance.
            if (_landRoot != null)
                for (int i = 0; i < _rootBones.Length; i++)
                    if ((UnityEngine.Object)_rootBones[i] != (UnityEngine.Object)null && _landRoot.TryGetValue(_rootBones[i].name.ToLowerInvariant(), out UnityEngine.Vector3 root))
                        _rootPos[i] = root;   // the perch holds the idle clip's roots, not wherever the bones were before
            return true;
        }

        /// <summary>
        /// Describes the current landing style, or shows a dash when there is none.
        /// </summary>
        internal string LandInfo { get { return _land == null ? "—" : _land.Describe(); } }

        // --- Landing wings: the style's own pose and tilt over the swoop, and the inner wing held back ---
        private void LandWings(float u, float len)
        {
            // Without a style, nothing is added to the wings.
            if (_land == null) return;
            FlightTemplate pose = _land.Pose;
            bool posed = pose != null && pose.UsePose;
            // The inner-wing hold fades in over the first 10% of the landing and out over the last
            // 20%. At u 0.05 it is 0.5, and at u 0.9 it is 0.5 again.
            float inner = Mathf.Clamp01(u / 0.1f) * (1f - Mathf.Clamp01((u - 0.8f) / 0.2f));
            // With no pose and a tilt under half a degree, only the inner-wing hold is applied.
            if (!posed && Mathf.Abs(_land.Tilt) < 0.5f)
            {
                if (inner <= 0.001f) return;
                if (_kl == null) WingKeys.Find(transform, out _kl, out _kr);
                // The add arrays are shared with KeyWings, so they are cleared before use.
                for (int i = 0; i < 3; i++) { _addL[i] = Vector3.zero; _addR[i] = Vector3.zero; }
                InnerBack(inner);
                WingKeys.ApplyAdds(_kl, _kr, transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation)), _addL, _addR);
                return;
            }
            // Touchdown as a fraction of the window, or 0.3 when touchdown does not come after the
            // window's start.
            float touch = _landTouch > _landA ? Mathf.Clamp01((_landTouch - _landA) / len) : 0.3f;
            // The style's weight rises over the first 12% of the window and falls over 35% of it
            // after touchdown, both smoothstepped. With touchdown at 0.4 and u at 0.575, fall is
            // 0.5, which still smooths to 0.5.
            float rise = Mathf.Clamp01(u / 0.12f);
            float fall = u <= touch ? 1f : 1f - Mathf.Clamp01((u - touch) / 0.35f);
            float w = rise * rise * (3f - 2f * rise) * fall * fall * (3f - 2f * fall);
            if (w <= 0.001f) return;
            if (_kl == null) WingKeys.Find(transform, out _kl, out _kr);
            // The key position, 0..10, advances by hz beats a second. It starts from the style's
            // phase, given in radians and turned into a fraction of a beat.
            float hz = Landings.LandBeatHz * (pose != null && pose.UseMotion ? pose.Beat : 1f);
            float x = Mathf.Repeat((Time.time * hz + _land.Phase / (Mathf.PI * 2f)) * 10f, 10f);
            for (int i = 0; i < 3; i++)
            {
                Vector3 add = posed ? pose.At(x, i) * w : Vector3.zero;
                _addL[i] = add;
                _addR[i] = add;
            }
            // The tilt is added with opposite signs to the two shoulders' y.
            _addL[0].y += _land.Tilt * w;
            _addR[0].y -= _land.Tilt * w;
            InnerBack(inner);
            // The raven's rotation with Shoulder.Rotation taken back out. The wing keys, body keys
            // and looks throughout use this same facing frame.
            Quaternion facing = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            WingKeys.ApplyAdds(_kl, _kr, facing, _addL, _addR);
            // A posed style also moves the four body bones, from rows 3 to 6 of its pose.
            if (posed)
            {
                if (_bodyBones == null) _bodyBones = WingKeys.FindBody(transform);
                for (int i = 0; i < 4; i++) _bodyAdd[i] = pose.At(x, 3 + i) * w;
                WingKeys.ApplyBody(_bodyBones, facing, _bodyAdd);
            }
        }

        // The wing on the player's side is held back and down, out of the player's way.
        private void InnerBack(float k)
        {
            if (k <= 0.001f) return;
            // The inner wing is the left for Hugin and the right for Munin, swapped when PerchSwap
            // is set. The same rule picks the inner side for the fold, the engine and the legs.
            Vector3[] adds = !Munin ^ PerchSwap ? _addL : _addR;
            // Degrees scaled by k. At k 0.5 the shoulder goes 13 back and 3 down, and the elbow 6
            // back.
            adds[0] += new Vector3(0f, LandInnerBack, LandInnerDown) * k;
            if (adds.Length > 1) adds[1] += new Vector3(0f, LandInnerBackElbow, 0f) * k;
        }

        /// <summary>
        /// Queues the style's settle for 0.05 to 0.25 seconds from now. No style, or a sleeping
        /// raven, queues nothing.
        /// </summary>
        internal void SettleLater()
        {
            if (_land == null || Asleep) return;
            _settleKind = _land.Settle;
            _settleAt = Time.time + UnityEngine.Random.Range(0.05f, 0.25f);
        }

        // The landing style's settle once on the shoulder: a hop, a flap, a step, or a hop with a flap.
        private void SettleStep()
        {
            // The queued settle is cleared before the checks, so a droopy raven or a refused idle
            // drops it instead of retrying.
            if (_settleKind <= 0 || Time.time < _settleAt) return;
            int kind = _settleKind;
            _settleKind = 0;
            if (Droopy || !AnimDirector.MayIdle(this, AnimDirector.Idle.Settle)) return;
            switch (kind)
            {
                // Kind 1 is a hop, 2 a short flap, 3 a sideways step from wherever the last step
                // left off, and 4 a hop with a flap. SmallMotion and PerchLegs play the hop and
                // the step out from their start times.
                case 1:
                    _hopAt = Time.time;
                    break;
                case 2:
                    Flap(Munin ? UnityEngine.Random.Range(0.3f, 0.5f) : UnityEngine.Random.Range(0.25f, 0.4f));
                    break;
                case 3:
                    _stepFrom = _stepNow;
                    _stepTo = UnityEngine.Random.Range(-StepSize, StepSize);
                    _stepAt = Time.time;
                    _stepLen = StepSeconds * (Munin ? 0.9f : 1.05f);
                    _stepLift = 1f;
                    break;
                case 4:
                    _hopAt = Time.time;
                    Flap(UnityEngine.Random.Range(0.3f, 0.45f));
                    break;
            }
            // Tells the idle director a settle was done, so it can space the next idle.
            AnimDirector.DidIdle(this, AnimDirector.Idle.Settle, 0.5f);
        }

        // Before a takeoff: the raven crouches and holds its wings for a moment.
        internal void TakeoffHold(float hold, float crouch, float unfold)
        {
            // The crouch ramps over 70% of _flyCrouch in Tuck, so a 0.3 second crouch is reached
            // in 0.21 seconds.
            _flyHoldFrom = Time.time;
            _flyHoldUntil = Time.time + hold;
            _flyCrouch = Mathf.Max(0.05f, crouch);
            _flyUnfold = unfold;
            float[] tops = StrokeTops;
            // The flight phase is set 0.03 of a loop before the first stroke top, wrapped into
            // 0..1, so the first beat after the hold starts near a top.
            if (tops != null && tops.Length > 0) _flyT = Mathf.Repeat(tops[0] - 0.03f, 1f);
            // A skeleton that is already blending is stretched to cover the hold as well.
            if (_skel != null && _skel.FadeW >= 0f) _skel.Stretch(hold + BlendTakeOff, unfold);
        }

        /// <summary>
        /// True until the hold ends. SampleFly does not advance the phase while it holds.
        /// </summary>
        private bool FlyHeld { get { return Time.time < _flyHoldUntil; } }

        // While holding before takeoff, the head looks where the raven is about to fly.
        private void LookOff()
        {
            if ((UnityEngine.Object)_head == (UnityEngine.Object)null || Motor == null) return;
            // The launch direction and the raven's forward are both flattened onto the ground. A
            // launch under 0.1 m/s, or a facing that points straight up or down, is skipped.
            Vector3 launch = Vector3.ProjectOnPlane(Motor.LaunchVel, Vector3.up);
            Vector3 fwd = Vector3.ProjectOnPlane(transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation)) * Vector3.forward, Vector3.up);
            if (launch.sqrMagnitude < 0.01f || fwd.sqrMagnitude < 0.0001f) return;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // The head turns toward the launch by at most LookOffMaxYaw degrees, pitched by
            // LookOffPitch. It goes through the saccade stepper with 1.3 where the sitting look
            // passes 1.
            float yaw = Mathf.Clamp(Vector3.SignedAngle(fwd, launch, Vector3.up), -LookOffMaxYaw, LookOffMaxYaw);
            Quaternion want = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(LookOffPitch, right);
            _head.rotation = RavenHead.Limit(_sac.Step(want, Time.deltaTime, Munin, Nerves, 1.3f), Vector3.up) * _head.rotation;
        }

        /// <summary>
        /// Puts the perch roots at the idle clip's root positions, finding the bones on the first
        /// call. It does nothing until a landing clip has been analysed.
        /// </summary>
        internal void HoldPerchRoots()
        {
            if ((UnityEngine.Object)_anim == (UnityEngine.Object)null || (UnityEngine.Object)LandClip() == (UnityEngine.Object)null || _landRoot == null) return;
            if (_perchRoots == null)
            {
                List<Transform> roots = new List<Transform>();
                foreach (Transform t in RavenBones.Of(_anim.transform, Munin))
                    if (_landRoot.ContainsKey(t.name.ToLowerInvariant())) roots.Add(t);
                _perchRoots = roots.ToArray();
            }
            foreach (Transform t in _perchRoots)
                if (t != null) t.localPosition = _landRoot[t.name.ToLowerInvariant()];
        }

        /// <summary>
        /// The landing's base pose, called by the skeleton or directly. The inner wing's resting
        /// fold is sampled at the window's end whenever the window changes. Then the clip is
        /// sampled at _landU, the inner wing is pulled part of the way toward the fold, and the
        /// roots are held.
        /// </summary>
        private void LandBase()
        {
            if (_landClip == null) return;
            if (_landInner == null) FindLandInner();
            if (_landInner.Length > 0 && _landFoldFor != _landB)
            {
                _landFoldFor = _landB;
                _landClip.SampleAnimation(_anim.gameObject, _landB);
                for (int i = 0; i < _landInner.Length; i++) _landFold[i] = _landInner[i].localRotation;
            }
            _landClip.SampleAnimation(_anim.gameObject, _landU);
            if (_landInner.Length > 0)
            {
                // With keep at 0.75, the inner wing keeps 75% of the clip's pose and takes 25% of
                // the fold before touchdown. After touchdown the fold gets 40%.
                float keep = _landU < _landTouch ? LandInnerBefore : LandInnerAfter;
                for (int i = 0; i < _landInner.Length; i++)
                    if (_landInner[i] != null) _landInner[i].localRotation = Quaternion.Slerp(_landFold[i], _landInner[i].localRotation, keep);
            }
            if (_rootBones != null)
            {
                for (int i = 0; i < _rootBones.Length; i++)
                    if (_rootBones[i] != null) _rootBones[i].localPosition = _rootPos[i];
            }
        }

        /// <summary>
        /// The inner wing's bones: wing1 on the inner side and every raven bone under it.
        /// </summary>
        private void FindLandInner()
        {
            List<Transform> inner = new List<Transform>();
            string name = !Munin ^ PerchSwap ? "wing1.l" : "wing1.r";
            Transform wing = RavenBones.Find(_anim.transform, name, true);
            if (wing != null)
                foreach (Transform t in RavenBones.Of(wing, Munin)) inner.Add(t);
            _landInner = inner.ToArray();
            _landFold = new Quaternion[_landInner.Length];
        }

        /// <summary>
        /// Advances the landing by one frame. It returns true while the landing runs, with progress
        /// 0..1 of the remaining way down. On the frame the landing ends it returns false and
        /// restores the sitting state.
        /// </summary>
        internal bool StepLand(out float progress)
        {
            progress = 1f;
            if (!_landing || _landClip == null) return false;
            float span = Mathf.Max(0.05f, _landB - _landA);
            float at = _landA + Mathf.Clamp01(_landT) * span;
            // Before touchdown the landing runs at _landRate, and after it at 1.
            float rate = at < _landTouch ? _landRate : 1f;
            // At rate 1, a 3.3 second window advances by 1/3.3 per second and takes 3.3 seconds to
            // play.
            if (!LandHold) _landT += Time.deltaTime * LandSpeed * rate * _landStyleRate / span;
            if (LandNudge != 0f)
            {
                // A nudge stops short of 1, so it can never finish the landing by itself.
                _landT = Mathf.Clamp(_landT + LandNudge, 0f, 0.999f);
                LandNudge = 0f;
            }
            float u = Mathf.Clamp01(_landT);
            _landU = _landA + u * span;
            RavenSkeleton s = Skel;
            // Without the skeleton the clip is sampled directly, and the animator's own transform
            // is put back afterwards because sampling can move it.
            if (s != null && s.BaseIs(LandD)) s.Frame();
            else
            {
                Transform root = _anim.transform;
                Vector3 rootPos = root.localPosition;
                Quaternion rootRot = root.localRotation;
                Vector3 rootScale = root.localScale;
                LandBase();
                root.localPosition = rootPos;
                root.localRotation = rootRot;
                root.localScale = rootScale;
            }
            LandWings(u, span);
            // Progress counts from the starting point. With a start at 0.2 and Way(u) at 0.6,
            // progress is 0.5.
            progress = _landWay0 < 0.999f ? Mathf.Clamp01((Way(u) - _landWay0) / (1f - _landWay0)) : 1f;
            // LandHold keeps the landing running even at its end.
            if (u < 1f || LandHold) return true;
            // At the end the settle is queued, and the skeleton goes back to no base, or the
            // animator is turned back on. The head and spine bases are dropped so the next frame
            // captures them fresh.
            _landing = false;
            SettleLater();
            if (s != null)
            {
                s.SetBase(null, 0.2f, 0f);
                _landState = 0;
            }
            else _anim.enabled = true;
            _look = _lookMid = Quaternion.identity;
            _wrote = false;
            _spineWrote = false;
            _sac.Reset(Quaternion.identity);
            // With SettleChance at 0.85, most landings also ask for a settle template, and it
            // comes later when the style has a settle of its own.
            if (UnityEngine.Random.value < SettleChance) Act("Вмощується", _land != null && _land.Settle > 0 ? SettleAfter : 0.15f);
            // The perch weight restarts at 0, so the inner leg's perch bend eases back in over 0.4
            // seconds at 2.5 a second.
            _perchW = 0f;
            if (_landState != 0)
            {
                // Resumes the remembered animator state at its end (normalized time 1).
                _anim.Play(_landState, 0, 1f);
                _landState = 0;
            }
            if (_rootBones != null)
            {
                for (int i = 0; i < _rootBones.Length; i++)
                    if (_rootBones[i] != null) _rootBones[i].localPosition = _rootPos[i];
                _rootBones = null;
            }
            return false;
        }

        /// <summary>
        /// The skeleton's blend weight, or -1 without a skeleton.
        /// </summary>
        internal float BlendW { get { return _skel == null ? -1f : _skel.FadeW; } }

        // --- The skeleton riding the animator: keyed shapes and clips, freely blended ---
        private RavenSkeleton Skel
        {
            get
            {
                // Created lazily once the animator exists and SitClips is ready for it, and it
                // folds the inner wing's side. Init drops it when the animator changes.
                if (_skel == null && (UnityEngine.Object)_anim != (UnityEngine.Object)null && SitClips.Ready(_anim))
                {
                    _skel = new RavenSkeleton(_anim, Munin);
                    _skel.FoldInner(!Munin ^ PerchSwap);
                }
                return _skel;
            }
        }

        private System.Action FlyD
        {
            get
            {
                if (_flyD == null) _flyD = new System.Action(FlyBase);
                return _flyD;
            }
        }

        private System.Action LandD
        {
            get
            {
                if (_landD == null) _landD = new System.Action(LandBase);
                return _landD;
            }
        }

        /// <summary>
        /// A one-line flight status for debugging: the flags, the animator, the skeleton, the
        /// takeoff, the phase and whose raven this is.
        /// </summary>
        internal string FlyState()
        {
            Player local = global::Player.m_localPlayer;
            return "vanillaFly " + _vanillaFly + ", still " + Still + ", soaring " + Soaring + ", flap " + FlapRate.ToString("0.00")
                + ", fly clip " + (FlyClip(_anim) != null)
                + ", animator " + (_anim != null ? (_anim.enabled ? "on" : "off") : "none")
                + ", skeleton " + (Skel != null) + ", takeoff " + _takingOff + ", held " + FlyHeld
                + ", far " + (Player != null && FarFlight()) + ", stroke " + _flyT.ToString("0.00")
                + ", life of " + (Player != null ? (ReferenceEquals(Player, local) ? "me" : Player.GetPlayerName()) : "nobody");
        }

        // The named clip, else the first looping flying clip, else any flying clip that is not a landing.
        private static AnimationClip FlyClip(Animator anim)
        {
            // Static: the first animator asked decides the clip for every raven, even when none is
            // found.
            if (_flyLooked) return _flyClip;
            if (anim == null || anim.runtimeAnimatorController == null) return null;
            _flyLooked = true;
            StringBuilder list = new StringBuilder("Raven animation clips:");
            AnimationClip named = null, looping = null, any = null;
            foreach (AnimationClip c in anim.runtimeAnimatorController.animationClips)
            {
                if (c == null) continue;
                list.Append(' ').Append(c.name).Append(c.isLooping ? "(loop " : "(").Append(c.length.ToString("0.00")).Append("s)");
                string n = c.name.ToLowerInvariant();
                // FlyClipName must match exactly, case included. An empty name skips this test.
                if (FlyClipName.Length > 0 && c.name == FlyClipName) named = c;
                // These name tests are lower-case substrings. A clip that counts as a landing is
                // never picked by them, though an exact name match is taken regardless.
                bool flies = n.Contains("fly") || n.Contains("flap") || n.Contains("flight");
                bool lands = n.Contains("land") || n.Contains("flyin") || n.Contains("swoop");
                if (flies && c.isLooping && !lands && looping == null) looping = c;
                if (flies && !lands && any == null) any = c;
            }
            // The order is: the exact name, then the first looping flight clip, then the first
            // flight clip.
            _flyClip = named != null ? named : looping != null ? looping : any;
            list.Append(". Flying with: ").Append(_flyClip != null ? _flyClip.name : "none (our own wing beats)");
            if (Plugin.Instance != null) Plugin.Instance.Log(list.ToString());
            return _flyClip;
        }

        // Finds the wing beat in the clip by comparing its wing poses across time lags, then the
        // run of whole beats whose ends match best.
        private void FindLoop(AnimationClip clip)
        {
            // Marked before anything else, so a search that fails is not tried again.
            _loopLooked = true;
            List<Transform> wings = new List<Transform>();
            foreach (Transform t in RavenBones.Of(transform, Munin))
                if (t.name.ToLowerInvariant().StartsWith("wing")) wings.Add(t);
            // Nothing is stored on failure, so SampleFly plays the configured slice.
            if (wings.Count == 0 || clip.length <= 0.1f)
            {
                Log("Flight loop: no wing bones found, the set slice is played");
                return;
            }
            // Takes 400 samples of every wing bone's local rotation, then puts the rotations back.
            float dt = clip.length / 399f;
            Quaternion[,] rot = new Quaternion[400, wings.Count];
            Quaternion[] keep = new Quaternion[wings.Count];
            for (int i = 0; i < wings.Count; i++) keep[i] = wings[i].localRotation;
            for (int f = 0; f < 400; f++)
            {
                clip.SampleAnimation(_anim.gameObject, f * dt);
                for (int b = 0; b < wings.Count; b++) rot[f, b] = wings[b].localRotation;
            }
            for (int i = 0; i < wings.Count; i++) wings[i].localRotation = keep[i];
            // Only samples 48 to 368 are compared, leaving out about 12% at each end. On a 4
            // second clip that trims about 0.48 seconds from each side.
            int first = 48, last = 368;
            // Candidate beats last 0.2 to 1.6 seconds and at most half the compared range. With dt
            // at 0.01, that is 20 to 160 samples.
            int minLag = Mathf.Max(2, Mathf.RoundToInt(0.2f / dt));
            int maxLag = Mathf.Min((last - first) / 2, Mathf.RoundToInt(1.6f / dt));
            int beat = -1;
            float[] score = new float[maxLag + 2];
            for (int lag = minLag; lag <= maxLag; lag++)
            {
                float sum = 0f;
                int n = 0;
                // Each lag's score is the mean summed wing-angle difference between frames that
                // far apart, taken at every second frame.
                for (int s = first; s + lag <= last; s += 2) { sum += Diff(rot, s, s + lag, wings.Count); n++; }
                score[lag] = n > 0 ? sum / n : float.MaxValue;
            }
            float best = float.MaxValue;
            for (int lag = minLag; lag <= maxLag; lag++) best = Mathf.Min(best, score[lag]);
            for (int lag = minLag + 1; lag < maxLag; lag++)
            {
                // The beat is the first local minimum that scores within 15% plus half a degree of
                // the best, so the shortest good period wins over its multiples. With a best of 10
                // degrees, any score of 12 or less qualifies.
                if (score[lag] <= score[lag - 1] && score[lag] <= score[lag + 1] && score[lag] <= best * 1.15f + 0.5f) { beat = lag; break; }
            }
            if (beat < 0)
            {
                Log("Flight loop: no wing beat found in " + clip.name + ", the set slice is played");
                return;
            }
            // As many whole beats as fit the compared range, from 1 to 6. A range of 320 samples
            // with a 50-sample beat gives 6.
            int beats = Mathf.Clamp((last - first) / beat, 1, 6);
            float seam = float.MaxValue;
            int start = -1;
            // Slides the loop's start to where its two ends differ least, so the wrap shows the
            // smallest jump.
            for (int s = first; s + beats * beat <= last; s++)
            {
                float d = Diff(rot, s, s + beats * beat, wings.Count);
                if (d < seam) { seam = d; start = s; }
            }
            if (start < 0)
            {
                Log("Flight loop: no room for whole beats in " + clip.name + ", the set slice is played");
                return;
            }
            // Stores the window and the beat rate, then measures the body tilt and the stroke tops
            // over the same window.
            _loopA = start * dt;
            _loopB = (start + beats * beat) * dt;
            BeatHz = 1f / Mathf.Max(0.1f, beat * dt);
            _loopBeats = beats;
            MeasureBody(clip, _loopA, _loopB);
            FindStroke(clip, _loopA, _loopB);
            Log("Flight loop: " + clip.name + " " + _loopA.ToString("0.00") + "–" + _loopB.ToString("0.00") + " s, " + beats + " beats of " + (beat * dt).ToString("0.00") + " s, seam " + (seam / wings.Count).ToString("0.0") + "° a bone (" + wings.Count + " wing bones)");
        }

        /// <summary>
        /// Strokes per loop: the counted strokes, otherwise the loop's beats, and at least 1.
        /// </summary>
        internal static int StrokeCount { get { return Strokes > 0 ? Strokes : Mathf.Max(1, _loopBeats); } }

        // Where over the loop the wingtip is at its tops and bottoms.
        private void FindStroke(AnimationClip clip, float a, float b)
        {
            // Cleared first, so any failure leaves no stale tops behind.
            StrokeTops = null;
            StrokeBottoms = null;
            Strokes = -1;
            Transform tip = null, hip = null, neck = null, wl = null, wr = null;
            foreach (Transform t in RavenBones.Of(transform, Munin))
            {
                string n = t.name.ToLowerInvariant();
                // The tip is the feather end when present, otherwise the first wing3.l. All five
                // bones must be found.
                if (n == "wing3feathers3.l_end" || (tip == null && n == "wing3.l")) tip = t;
                if (hip == null && (n == "hip" || n == "hips")) hip = t;
                if (neck == null && n == "neck") neck = t;
                if (n == "wing1.l") wl = t;
                if (n == "wing1.r") wr = t;
            }
            if (tip == null || hip == null || neck == null || wl == null || wr == null || b <= a)
            {
                Log("Wing stroke: bones missing, even halves");
                return;
            }
            float[] up = new float[240];
            // 240 samples of the wingtip's height above the shoulder, covering the loop once.
            for (int i = 0; i < 240; i++) up[i] = TipUp(clip, a + (b - a) * i / 240f, tip, hip, neck, wl, wr);
            StringBuilder curve = new StringBuilder();
            for (int i = 0; i < 240; i += 2) curve.Append(Mathf.RoundToInt(up[i] * 100f)).Append(' ');
            Log("Wing stroke curve over the loop (" + (b - a).ToString("0.00") + " s, wingtip up in % of the wing, every " + ((b - a) * 2f / 240f * 1000f).ToString("0") + " ms): " + curve);
            // A top must stand above its neighbours for 0.12 seconds on each side. A 0.96 second
            // loop has 4 ms samples, so that is 30 samples each way.
            int reach = Mathf.Max(2, Mathf.RoundToInt(0.12f / ((b - a) / 240f)));
            List<int> tops = new List<int>();
            for (int i = 0; i < 240; i++)
            {
                // Samples below 0.2 cannot be tops. Neighbours wrap around the loop. An earlier
                // neighbour equal to the sample rules it out but a later equal one does not, so a
                // flat top counts once, at its first sample.
                if (up[i] < 0.2f) continue;
                bool peak = true;
                for (int r = 1; r <= reach && peak; r++)
                    if (up[(i - r + 240) % 240] >= up[i] || up[(i + r) % 240] > up[i]) peak = false;
                if (peak) tops.Add(i);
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
            StringBuilder list = new StringBuilder();
            // Each stroke's bottom is the lowest sample between its top and the next top, wrapping
            // past the loop's end for the last stroke.
            for (int s = 0; s < tops.Count; s++)
            {
                int top = tops[s];
                int next = s + 1 < tops.Count ? tops[s + 1] : tops[0] + 240;
                int bottom = top;
                float low = float.MaxValue;
                for (int i = top; i < next; i++)
                    if (up[i % 240] < low) { low = up[i % 240]; bottom = i; }
                // Stored as fractions of the loop, so a top at sample 60 is 0.25.
                StrokeTops[s] = top / 240f;
                StrokeBottoms[s] = bottom % 240 / 240f;
                list.Append(" ").Append(s + 1).Append(": ").Append(((next - top) * (b - a) / 240f).ToString("0.00"))
                    .Append(" s, down ").Append(Mathf.RoundToInt((bottom - top) * 100f / (next - top))).Append("%;");
            }
            Strokes = tops.Count;
            Log("Wing stroke: " + Strokes + " strokes in the loop," + list);
        }

        // How far the wingtip is above the wing root, as a part of its distance, in the body's own frame.
        private float TipUp(AnimationClip clip, float time, Transform tip, Transform hip, Transform neck, Transform wl, Transform wr)
        {
            // Builds the body's frame from the sampled pose. along runs from hip to neck, across
            // runs between the shoulders, and up is their cross product, turned to agree with the
            // raven's up. The result is the sine of the tip's elevation: 1 straight up, 0 level,
            // negative below.
            clip.SampleAnimation(_anim.gameObject, time);
            Vector3 along = (neck.position - hip.position).normalized;
            Vector3 across = Vector3.ProjectOnPlane(wr.position - wl.position, along).normalized;
            Vector3 up = Vector3.Cross(along, across).normalized;
            if (Vector3.Dot(up, transform.up) < 0f) up = -up;
            Vector3 toTip = tip.position - wl.position;
            return Vector3.Dot(toTip, up) / Mathf.Max(0.0001f, toTip.magnitude);
        }

        // The body's average direction over the loop, so the flight can take its tilt out.
        private void MeasureBody(AnimationClip clip, float a, float b)
        {
            // The hip may be named hip, hips or spine1, and the first one found is used.
            Transform hip = null, neck = null;
            foreach (Transform t in RavenBones.Of(transform, Munin))
            {
                string n = t.name.ToLowerInvariant();
                if (hip == null && (n == "hip" || n == "hips" || n == "spine1")) hip = t;
                if (neck == null && n == "neck") neck = t;
            }
            if (hip == null || neck == null)
            {
                Log("Flight level: no hip or neck bone, flown as the clip has it");
                return;
            }
            // Averages the hip-to-neck direction in the raven's local space over 21 evenly spread
            // samples of the loop.
            Vector3 sum = Vector3.zero;
            for (int i = 0; i <= 20; i++)
            {
                clip.SampleAnimation(_anim.gameObject, Mathf.Lerp(a, b, i / 20f));
                sum += transform.InverseTransformDirection(neck.position - hip.position).normalized;
            }
            _clipBody = sum.normalized;
            _haveBody = true;
            // The average's pitch in degrees, for the log.
            float pitch = Mathf.Asin(Mathf.Clamp(_clipBody.y, -1f, 1f)) * Mathf.Rad2Deg;
            Log("Flight level: the clip holds the body " + pitch.ToString("0") + "° up, " + Mathf.RoundToInt(FlyLevel * 100f) + "% of it taken out");
        }

        /// <summary>
        /// Turns the top root about the raven's own position so that the clip's average body
        /// direction comes FlyLevel of the way to level. Without a measured body, with FlyLevel
        /// off, or without roots, nothing is done.
        /// </summary>
        private void LevelBody()
        {
            if (!_haveBody || FlyLevel <= 0f || _rootBones == null || _rootBones.Length == 0) return;
            Vector3 level = new Vector3(_clipBody.x, 0f, _clipBody.z);
            if (level.sqrMagnitude < 0.0001f) return;
            Quaternion fix = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(_clipBody, level.normalized), Mathf.Clamp01(FlyLevel));
            // The armature root is preferred, otherwise the first held root.
            Transform top = _rootBones[0];
            foreach (Transform t in _rootBones)
            {
                if (t != null && t.name.ToLowerInvariant() == "armature") { top = t; break; }
            }
            if (top == null) return;
            // If the bone still holds last frame's rotation it is put back to its base first, so
            // the levelling is not applied twice. If something else wrote the bone, that pose
            // becomes the new base.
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
            // The local levelling turn is expressed in world space, then applied to the root's
            // position and rotation around the raven.
            Quaternion world = transform.rotation * fix * Quaternion.Inverse(transform.rotation);
            Vector3 pivot = transform.position;
            top.position = pivot + world * (top.position - pivot);
            top.rotation = world * top.rotation;
            _levelWrote = top.localRotation;
        }

        /// <summary>
        /// Puts the levelled root back to its base and forgets it.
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

        /// <summary>
        /// The sum over bones of the angle, in degrees, between two sampled frames.
        /// </summary>
        private static float Diff(Quaternion[,] q, int i, int j, int bones)
        {
            float sum = 0f;
            for (int b = 0; b < bones; b++) sum += Quaternion.Angle(q[i, b], q[j, b]);
            return sum;
        }

        private static void Log(string s)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log(s);
        }

        // Hovering over a player: the head glances at the owner, a foe, the other raven or a reaching hand.
        private void Nod()
        {
            // In hover flight, the head glances at the owner, a foe, the other raven or a reaching
            // hand. Targets are refreshed every 0.4 seconds.
            if (_head == null) return;
            if (Time.time >= _nextSearch) { _nextSearch = Time.time + 0.4f; Search(); }
            Quaternion facing = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 fwd = facing * Vector3.forward;
            Vector3 up = facing * Vector3.up;
            Vector3 right = facing * Vector3.right;
            if (Time.time >= _glanceNext)
            {
                // A new glance comes every 1.5 to 3.5 seconds, 35% sooner for Munin.
                _glanceNext = Time.time + UnityEngine.Random.Range(1.5f, 3.5f) * (Munin ? 0.65f : 1f);
                float pick = UnityEngine.Random.value;
                // Below 0.4 the owner is picked, up to 0.65 a live foe, up to 0.8 the other raven,
                // and otherwise a random direction. With no live foe, the whole 0.4 to 0.8 range
                // goes to the other raven. For a remote owner the other-raven pick finds no point,
                // so the random direction stays.
                _glanceAt = pick < 0.4f ? 1 : pick < 0.65f && _foe != null && !_foe.IsDead() ? 2 : pick < 0.8f ? 3 : 0;
                _gYaw = UnityEngine.Random.Range(-70f, 70f);
                _gPitch = UnityEngine.Random.Range(-10f, 30f);
            }
            float yaw = _gYaw;
            float pitch = _gPitch;
            Vector3 at = Vector3.zero;
            bool got = false;
            if (_glanceAt == 1 && Player != null) { at = Player.GetHeadPoint(); got = true; }
            else if (_glanceAt == 2 && _foe != null && !_foe.IsDead()) { at = Body.Eye(_foe); got = true; }
            else if (_glanceAt == 3 && Player != null && ReferenceEquals(Player, global::Player.m_localPlayer))
            {
                ShoulderLife other = Shoulder.LocalLife(!Munin);
                if (other != null) { at = other.HeadPoint; got = true; }
            }
            // A reaching hand within ArmWatch metres of the head overrides every pick.
            if (ArmHand != null && ArmLevel > 0.5f && (ArmHand.position - _head.position).sqrMagnitude < ArmWatch * ArmWatch)
            {
                at = ArmHand.position;
                got = true;
            }
            if (got)
            {
                Vector3 to = at - _head.position;
                if (to.sqrMagnitude > 0.0001f)
                {
                    Vector3 flat = Vector3.ProjectOnPlane(to, up);
                    yaw = flat.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(fwd, flat, up) : 0f;
                    // Pitch is negative when the target is above the head.
                    pitch = -Mathf.Asin(Mathf.Clamp(Vector3.Dot(to.normalized, up), -1f, 1f)) * Mathf.Rad2Deg;
                }
            }
            yaw = Mathf.Clamp(yaw, -75f, MaxYaw);
            pitch = Mathf.Clamp(pitch, -35f, MaxPitch);
            Quaternion want = Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(pitch, right);
            // Turns toward the wanted look at 380 degrees a second, or 520 for Munin.
            _gLook = Quaternion.RotateTowards(_gLook, want, (Munin ? 520f : 380f) * Time.deltaTime);
            // The same written-rotation check as the other bones: a head still holding last
            // frame's write is put back first.
            if (_nodSet && Quaternion.Angle(_head.localRotation, _nodWrote) < 0.01f) _head.localRotation = _nodBase;
            else _nodBase = _head.localRotation;
            _nodSet = true;
            _head.rotation = RavenHead.Limit(_gLook, up) * _head.rotation;
            _nodWrote = _head.localRotation;
        }

        /// <summary>
        /// Captures every root bone's current local position. FlyBase, LandBase and the end of a
        /// landing write these back.
        /// </summary>
        private void HoldRoots()
        {
            List<Transform> roots = new List<Transform>();
            foreach (Transform t in RavenBones.Of(transform, Munin))
            {
                string n = t.name.ToLowerInvariant();
                if (n == "armature" || n == "hip" || n == "hips" || n == "root" || n == "body") roots.Add(t);
            }
            _rootBones = roots.ToArray();
            _rootPos = new Vector3[_rootBones.Length];
            for (int i = 0; i < _rootBones.Length; i++) _rootPos[i] = _rootBones[i].localPosition;
        }

        /// <summary>
        /// Plays one frame of flight from the game's flying clip. It returns false without a clip,
        /// and Apply then falls back to the sitting path.
        /// </summary>
        private bool SampleFly()
        {
            AnimationClip clip = FlyClip(_anim);
            if (clip == null || _anim == null || clip.length <= 0f) return false;
            if (_anim.enabled) _anim.enabled = false;
            if (_rootBones == null) HoldRoots();
            // The first call measures the flight loop, timed by Slow.
            if (!_loopLooked)
            {
                long slow = Slow.Start();
                FindLoop(clip);
                Slow.End(slow, "raven flight loop analysis");
            }
            float from, to;
            // With a found loop and FlyAuto on, the loop's window is played. Otherwise the
            // configured slice is ordered and clamped, and widened to the whole clip when it is
            // under 2%.
            if (_loopA >= 0f && FlyAuto)
            {
                from = _loopA / clip.length;
                to = _loopB / clip.length;
            }
            else
            {
                from = Mathf.Clamp01(Mathf.Min(FlyFrom, FlyTo));
                to = Mathf.Clamp01(Mathf.Max(FlyFrom, FlyTo));
                if (to - from < 0.02f) { from = 0f; to = 1f; }
            }
            float span = (to - from) * clip.length;
            // Phase advance per frame as a share of the slice. A 0.96 second slice at 60 fps moves
            // 0.0167 a frame. _flyT keeps growing past 1 and is taken modulo 1.
            float step = Dt * FlyClipSpeed / Mathf.Max(0.05f, span);
            _flyClock += Dt;
            if (!FlyHeld) _flyT += step * Mathf.Max(0.05f, FlapRate);
            // The clip time for this phase: the start plus the phase's fraction of the slice.
            _flyX = (from + _flyT % 1f * (to - from)) * clip.length;
            _flySpan = span;
            _flyA0 = from * clip.length;
            RavenSkeleton s = Skel;
            if (s != null)
            {
                // The skeleton is put on the flight base if it is not already on it, then steps
                // one frame.
                if (!s.BaseIs(FlyD))
                {
                    s.SetBase(FlyD, BlendTakeOff, 0f);
                    s.Begin();
                }
                s.Frame();
            }
            else
            {
                // Without a skeleton, the animator's transform is saved around FlyBase because
                // sampling can move it.
                Transform root = _anim.transform;
                Vector3 rootPos = root.localPosition;
                Quaternion rootRot = root.localRotation;
                Vector3 rootScale = root.localScale;
                FlyBase();
                root.localPosition = rootPos;
                root.localRotation = rootRot;
                root.localScale = rootScale;
            }
            return true;
        }

        // Poses the bones from the flying clip; near the loop's end it blends toward one span back so the wrap is seamless.
        private void FlyBase()
        {
            AnimationClip clip = _flyClip;
            if (clip == null) return;
            float x = _flyX;
            float span = _flySpan;
            float start = _flyA0;
            // The wrap blend lasts 0.18 seconds or a quarter of the span, whichever is shorter.
            float blend = Mathf.Min(0.18f, span * 0.25f);
            // In the loop's last stretch each bone is slerped toward the pose one span back, so at
            // the wrap it already matches the start. This is only done when that earlier time
            // stays inside the clip. With start 0.5, span 0.96 and blend 0.18, blending begins at
            // 1.28 and reads times from 0.32 to 0.5.
            if (x > start + span - blend && start - blend >= 0f)
            {
                if (_bones == null)
                {
                    _bones = RavenBones.Of(_anim.transform, Munin).ToArray();
                    _held = new Quaternion[_bones.Length];
                }
                clip.SampleAnimation(_anim.gameObject, x - span);
                for (int i = 0; i < _bones.Length; i++)
                    if (_bones[i] != null) _held[i] = _bones[i].localRotation;
                clip.SampleAnimation(_anim.gameObject, x);
                // The eased weight is 0.5 halfway through the blend and 1 at its end.
                float w = Ease((x - (start + span - blend)) / blend);
                for (int i = 0; i < _bones.Length; i++)
                    if (_bones[i] != null) _bones[i].localRotation = Quaternion.Slerp(_bones[i].localRotation, _held[i], w);
            }
            else clip.SampleAnimation(_anim.gameObject, x);
            // The roots are held and the body levelled, then the keyed wing additions are applied
            // when any are on.
            if (_rootBones != null)
            {
                for (int i = 0; i < _rootBones.Length; i++)
                    if (_rootBones[i] != null) _rootBones[i].localPosition = _rootPos[i];
            }
            LevelBody();
            if (WingKeys.Active || WingMods.On || Mix.Active || Flight.Dive > 0.001f) KeyWings();
        }

        // How high the left hand is above the shoulder, in degrees, in the bird's frame.
        private float WingRaise(Quaternion facing)
        {
            // The bones are looked up once, so a raven missing either bone always returns 0.
            if (!_wLooked)
            {
                _wLooked = true;
                foreach (Transform t in RavenBones.Of(transform, Munin))
                {
                    string n = t.name.ToLowerInvariant();
                    if (n == "wing1.l") _wSh = t;
                    else if (n == "wing3.l") _wHand = t;
                }
            }
            if (_wSh == null || _wHand == null) return 0f;
            // The hand-minus-shoulder vector in the bird's frame. The angle uses the height over
            // the sideways reach, so 0.1 up and 0.1 out gives 45 degrees.
            Vector3 d = Quaternion.Inverse(facing) * (_wHand.position - _wSh.position);
            return Mathf.Atan2(d.y, Mathf.Max(0.0001f, Mathf.Abs(d.x))) * Mathf.Rad2Deg;
        }

        // Our keyed wing additions, the mods and the template mix over the clip's flight.
        private void KeyWings()
        {
            // Finds the key bones on first use, or again after the engine dropped them.
            if (_kl == null) WingKeys.Find(transform, out _kl, out _kr);
            // The phase within the current loop, 0..1, which WingKeys.KeyX turns into the key
            // position.
            float phase = _flyT - Mathf.Floor(_flyT);
            float x = WingKeys.KeyX(phase);
            bool diveTest = Motor != null && Motor.DivePoseTest;
            // The mods run only over a found loop, with FlyAuto on and no dive test. Otherwise the
            // additions start from zero.
            if (!diveTest && _loopA >= 0f && FlyAuto) _mods.Step(phase, x, Flight, Munin, Dt, _addL, _addR);
            else
            {
                for (int i = 0; i < 3; i++) { _addL[i] = Vector3.zero; _addR[i] = Vector3.zero; }
            }
            Quaternion facing = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            // A mix waiting at full weight commits when the key position jumps back by more than
            // 5, which is the loop wrapping, or when it is due.
            if (Mix.Waiting && Mix.W >= 1f && (x < _mixX - 5f || Mix.Due)) Mix.Commit();
            _mixX = x;
            Mix.Tick(Dt);
            bool mixing = Mix.From != null || Mix.To != null;
            if (mixing)
            {
                for (int i = 0; i < 3; i++)
                {
                    Vector3 m = Mix.PoseAt(x, i);
                    _addL[i] += m;
                    _addR[i] += m;
                }
            }
            // The wings are swept back by FlySweepBack plus FlyUpBack, scaled by how high the hand
            // is raised and counted in full at 55 degrees. A 27.5 degree raise gives 15 + 7.5 =
            // 22.5 at the shoulder and half that at the elbow.
            float back = FlySweepBack + FlyUpBack * Mathf.Clamp01(WingRaise(facing) / 55f);
            if (back != 0f)
            {
                _addL[0].x -= back;
                _addR[0].x -= back;
                _addL[1].x -= back * 0.5f;
                _addR[1].x -= back * 0.5f;
            }
            // The dive test poses without the dive.
            WingKeys.Apply(_kl, _kr, facing, x, _addL, _addR, diveTest ? 0f : Flight.Dive);
            // The four body bones get key and mix additions only when either of them is active.
            if (WingKeys.Active || mixing)
            {
                if (_bodyBones == null) _bodyBones = WingKeys.FindBody(transform);
                for (int i = 0; i < 4; i++)
                    _bodyAdd[i] = (WingKeys.Active ? WingKeys.BodyAt(x, i) : Vector3.zero) + (mixing ? Mix.PoseAt(x, 3 + i) : Vector3.zero);
                WingKeys.ApplyBody(_bodyBones, facing, _bodyAdd);
            }
        }

        /// <summary>
        /// The loop found in the flight clip, for other code to time against.
        /// </summary>
        internal static bool BeatKnown { get { return _loopA >= 0f && _loopB > _loopA; } }
        internal static float BeatStart { get { return _loopA; } }
        internal static float LoopLength { get { return _loopB - _loopA; } }
        internal static AnimationClip FlyClipOf(Animator a) { return FlyClip(a); }

        /// <summary>
        /// The same levelling turn that LevelBody applies, for use elsewhere. It is identity when
        /// no body tilt was measured.
        /// </summary>
        internal static UnityEngine.Quaternion LevelFix
        {
            get
            {
                if (!_haveBody || FlyLevel <= 0f) return UnityEngine.Quaternion.identity;
                UnityEngine.Vector3 level = new UnityEngine.Vector3(_clipBody.x, 0, _clipBody.z);
                if (level.sqrMagnitude < 1e-4f) return UnityEngine.Quaternion.identity;
                return UnityEngine.Quaternion.Slerp(UnityEngine.Quaternion.identity,
                    UnityEngine.Quaternion.FromToRotation(_clipBody, level.normalized), UnityEngine.Mathf.Clamp01(FlyLevel));
            }
        }

        /// <summary>
        /// Makes sure the flight loop is measured. FindLoop and the measurements after it sample
        /// the clip over the raven, so every transform's position, rotation and scale is saved and
        /// restored around it.
        /// </summary>
        internal void EnsureLoop()
        {
            if (_loopLooked || (UnityEngine.Object)_anim == (UnityEngine.Object)null) return;
            UnityEngine.AnimationClip clip = FlyClip(_anim);
            if ((UnityEngine.Object)clip == (UnityEngine.Object)null) return;
            // The learning walks the clip, so it parks the raven where it left it.
            UnityEngine.Transform[] all = _anim.GetComponentsInChildren<UnityEngine.Transform>(true);
            UnityEngine.Vector3[] p = new UnityEngine.Vector3[all.Length];
            UnityEngine.Quaternion[] q = new UnityEngine.Quaternion[all.Length];
            UnityEngine.Vector3[] s = new UnityEngine.Vector3[all.Length];
            for (int i = 0; i < all.Length; i++) { p[i] = all[i].localPosition; q[i] = all[i].localRotation; s[i] = all[i].localScale; }
            FindLoop(clip);
            for (int i = 0; i < all.Length; i++)
                if ((UnityEngine.Object)all[i] != (UnityEngine.Object)null) { all[i].localPosition = p[i]; all[i].localRotation = q[i]; all[i].localScale = s[i]; }
        }

        /// <summary>
        /// Marks the takeoff start for TakeoffActive, recaptures the takeoff rig's base, and keeps
        /// the raven awake for 60 seconds.
        /// </summary>
        internal void PrepareTakeoff()
        {
            _takeoffStarted = UnityEngine.Time.time;
            _takingOff = true;
            if (_takeoffRig != null) _takeoffRig.RecaptureBase();
            _awakeUntil = UnityEngine.Time.time + 60f;
        }
        /// <summary>
        /// Ends a takeoff at once; -1 marks that none is running.
        /// </summary>
        internal void FinishTakeoff() { _takingOff = false; _takeoffStarted = -1f; }

        /// <summary>
        /// Poses the takeoff keys at the given phase. It is skipped unless the keys are active or
        /// force is set, and the rig is created on first use.
        /// </summary>
        internal void ApplyTakeoffPose(float phase, bool resetToBase, float weight = 1f, bool force = false)
        {
            if (!force && !TakeoffKeys.Active) return;
            if (_takeoffRig == null) _takeoffRig = new TakeoffKeys.Rig(this.transform);
            _takeoffRig.Apply(phase, weight, resetToBase);
        }

        internal bool HasTakeoffBone(int index)
        {
            if (_takeoffRig == null) _takeoffRig = new TakeoffKeys.Rig(this.transform);
            return _takeoffRig.HasBone(index);
        }

        /// <summary>
        /// Only a raven at level zero or below sleeps, and only once its awake time has passed.
        /// </summary>
        internal bool Asleep { get { return Level <= 0 && Time.time >= _awakeUntil; } }

        /// <summary>
        /// The head bone's position, or the raven's own when no head was found.
        /// </summary>
        internal Vector3 HeadPoint { get { return _head != null ? _head.position : transform.position; } }

        /// <summary>
        /// False without a skeleton.
        /// </summary>
        internal bool HasClip(SitClip k)
        {
            return _skel != null && _skel.Has(k);
        }

        /// <summary>
        /// Zero without a skeleton or for a negative clip index.
        /// </summary>
        internal float ClipLength(int clip)
        {
            return _skel != null && clip >= 0 ? _skel.Length((SitClip)clip) : 0f;
        }

        /// <summary>
        /// Starts a sitting run that may already be age seconds old. Its size, pace and length come
        /// from a generator seeded by the run, so a given seed always gives the same manner.
        /// </summary>
        internal void SitPlay(SitRun r, float age)
        {
            SitTemplate t = r.T;
            if (_skel != null && r.Clip >= 0) _skel.Play((SitClip)r.Clip, SitSystem.FadeIn, age);
            System.Random own = new System.Random(r.Seed * 31 + 7);
            float size, pace, len;
            Manner(own, r.Amp, out size, out pace, out len);
            // A flick is a short, fast shake of the neck only, because _shakeBody 0 leaves out the
            // hip, legs and tail. A shake moves those too and lasts longer for larger templates:
            // ShakeAmp 1 gives 0.6 seconds times len.
            if (t.Flick)
            {
                _shakeAt = Time.time - age;
                _shakeLen = FlickSeconds * len;
                _shakeHz = FlickHz * pace;
                _shakeAmp = FlickAmp * size;
                _shakeBody = 0f;
            }
            else if (t.Shake)
            {
                _shakeAt = Time.time - age;
                _shakeAmp = t.ShakeAmp * size;
                _shakeLen = ShakeSeconds * (0.5f + 0.5f * t.ShakeAmp) * len;
                _shakeHz = ShakeHz * pace;
                _shakeBody = 1f;
            }
            // A scratch lasts the run's own seconds, at least 0.5.
            if (t.Scratch)
            {
                _scratchAt = Time.time - age;
                _scratchLen = Mathf.Max(0.5f, r.Seconds);
            }
            if (t.Step)
            {
                _stepFrom = _stepNow;                      // a step begun mid-step blends from where it is
                // The step's side comes from the run's seed and its size from its amplitude. Amp 1
                // steps the full StepSize and amp 0 half of it.
                _stepTo = (new System.Random(r.Seed).NextDouble() < 0.5 ? -1f : 1f) * StepSize * (0.5f + 0.5f * r.Amp);
                _stepAt = Time.time - age;
                _stepLen = StepSeconds * len;
                _stepLift = size;
            }
            // The flap, kick and caw fire only when the run is at most 0.25 seconds old, so a run
            // that is picked up late does not replay them.
            if (age > 0.25f) return;        // the opening only plays right at the switch
            if (t.Flap > 0f) Flap(t.Flap * r.Amp);
            if (t.KickPitch != 0f || t.KickRoll != 0f || t.KickDip != 0f)
                _sitBody.Kick(t.KickPitch * r.Amp, t.KickRoll * r.Sign * r.Amp, t.KickDip);
            if (r.Caw) Caw(r.CawPitch, t.CawVolume);
        }

        /// <summary>
        /// The run's pose row for a bone at the current time, x only, times the run's weight. It is
        /// 0 when nothing runs. PerchLegs reads row 11 and Clack reads row 10.
        /// </summary>
        internal float SitRow(int bone)
        {
            SitRun r = _sitDir.Run;
            float w = _sitDir.ActW;
            if (r == null || w <= 0f) return 0f;
            return r.Pose(_sitDir.ActT, bone).x * w;
        }

        /// <summary>
        /// Applies the running template's pose. The wing nearer the owner's head goes first, and
        /// the poser is told whether the raven is awake and not ducked.
        /// </summary>
        private void SitPose()
        {
            SitRun r = _sitDir.Run;
            float w = _sitDir.ActW;
            if (r == null || w <= 0.001f) return;
            Quaternion facing = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            bool leftFirst = true;
            if (_left != null && _right != null && _left.A.T != null && _right.A.T != null && Player != null)
            {
                Vector3 head = Player.GetHeadPoint();
                leftFirst = (_left.A.T.position - head).sqrMagnitude <= (_right.A.T.position - head).sqrMagnitude;
            }
            _sitPoser.Apply(transform, r, _sitDir.ActT, w, facing, leftFirst, !Asleep && !Ducked);
        }

        // A raven far from the local player shows the flight its owner's client sends.
        private bool FarFlight()
        {
            // True for a remote owner's raven more than FarFlightMetres from the local player.
            // Apply then does no flight posing for it.
            Player local = global::Player.m_localPlayer;
            if (local != null && Player != null && !ReferenceEquals(Player, local))
                return (transform.position - local.transform.position).sqrMagnitude > FarFlightMetres * FarFlightMetres;
            return false;
        }

        internal static float FarFlightMetres = 80f;
        internal static float GloomyDegrees = 30f, GloomyHunch = 12f;
        private bool _gloomy;
        private float _gloomyAt;
        /// <summary>
        /// Reads two network flags for this raven once a second. Gloom counts only for a raven
        /// above level zero whose awake time has passed.
        /// </summary>
        private bool Gloomy { get {
            if (Time.time >= _gloomyAt) { _gloomyAt = Time.time + 1f; _gloomy = Player != null && (NetFlag.Get(Player, Munin ? "RavenWatch_StarveM" : "RavenWatch_StarveH") || NetFlag.Get(Player, Munin ? "RavenWatch_GloomM" : "RavenWatch_GloomH")); }
            return _gloomy && Level > 0 && Time.time >= _awakeUntil; } }
        /// <summary>
        /// Asleep or gloomy; many motions fade or stop while this holds.
        /// </summary>
        internal bool Droopy { get { return Asleep || Gloomy; } }
        // Hugin ducks while the owner wears wings.
        private bool Ducked { get { return !Munin && !Asleep && _wingsOn; } }
        /// <summary>
        /// The same as Droopy.
        /// </summary>
        internal bool Sleepy { get { return Droopy; } }
        /// <summary>
        /// Ducked head and spine angles, and HunchEase, the degrees per second at which the extra
        /// hunch moves.
        /// </summary>
        internal static float DuckDegrees = 58f, DuckHunch = 12f, HunchEase = 30f;
        private float _hunchExtra;
        private float _softUntil;
        private bool _wingsWas;
        private bool _wingsOn;
        private bool _furyOn;
        internal RavenMotor Motor;
        internal float IdleBusyUntil;
        /// <summary>
        /// Frame time scaled by TimeScale, used by the flight code.
        /// </summary>
        private float Dt { get { return Time.deltaTime * TimeScale; } }

        /// <summary>
        /// Binds the raven to its owner and rig. It finds the animator, head, spine and wings,
        /// drops a skeleton made for another animator, logs the bones once per session, and
        /// attaches the aura.
        /// </summary>
        internal void Init(Player p, bool munin, int level)
        {
            Player = p;
            Munin = munin;
            Level = level;
            // A raven that is set up again starts with no takeoff running.
            FinishTakeoff();
            _anim = GetComponentInChildren<Animator>();
            if (_skel != null && !_skel.For(_anim)) _skel = null;   // a new animator
            foreach (Transform t in RavenBones.Of(transform, Munin))
            {
                // The head is the first bone named Neck or, in any case, head.
                if (_head == (UnityEngine.Object)null && (t.name == "Neck" || t.name.ToLowerInvariant() == "head")) _head = t;
                if (_spine == (UnityEngine.Object)null && t.name == "Spine1") _spine = t;
            }
            // The first random glance comes 3 to 7 seconds after setup.
            _nextGlance = Time.time + UnityEngine.Random.Range(3f, 7f);
            _left = FindWing(".l");
            _right = FindWing(".r");
            LogBones();
            RavenAura.Attach(this.gameObject, munin, level);
        }

        /// <summary>
        /// Extends the awake time; a shorter request never cuts it.
        /// </summary>
        internal void Wake(float seconds) { _awakeUntil = Mathf.Max(_awakeUntil, Time.time + seconds); }

        /// <summary>
        /// Poses one frame. The paths are tried in order and the first that applies returns:
        /// takeoff keys, far flight, clip flight, then the sitting path.
        /// </summary>
        internal void Apply()
        {
            if ((UnityEngine.Object)Player == (UnityEngine.Object)null) return;
            _wingsOn = WingsFx.On(Player);
            _furyOn = Munin && Fury.Shown(Player);
            // Leaving fury resets its timers, so the next fury starts fresh.
            if (!_furyOn) { _furyNext = 0f; _furyFlareFrom = -1f; }
            // Leaving the leap glide resets the bursts, so the next glide starts with a new bob
            // and first burst.
            if (_lgBob > 0f && !Leap.Gliding(Player)) _lgBob = 0f;
            // The eye glow is reapplied only when its version changes, and the work is timed.
            if (_eyes != EyeGlow.Version) { _eyes = EyeGlow.Version; long slow0 = Slow.Start(); EyeGlow.Apply(this.gameObject, Level); Slow.End(slow0, "raven eye glow"); }

            bool takeoff = TakeoffActive;
            if (takeoff && TakeoffKeys.Active)
            {
                // The takeoff phase runs from 0 to 4 over TakeoffKeys.Duration. The weight eases
                // in over TakeoffEntrySeconds, so with 0.14 seconds it is half on at 0.07 seconds.
                float tp = Mathf.Clamp01((Time.time - _takeoffStarted) / Mathf.Max(0.1f, TakeoffKeys.Duration)) * 4f;
                float w = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - _takeoffStarted) / Mathf.Max(0.01f, TakeoffEntrySeconds)));
                ApplyTakeoffPose(tp, true, w);
                return;
            }

            // A far remote raven in flight is left as it is this frame.
            if (VanillaFly && FarFlight()) return;

            if (VanillaFly && !(takeoff && TakeoffKeys.Active))
            {
                // Flight on the clip comes first, then legs, flare, neck and tail, with the hover
                // glance and the takeoff look on top.
                if (SampleFly())
                {
                    Tuck();
                    FlareWings();
                    FlightSmall();
                    if (Hovering) Nod();
                    if (FlyHeld) LookOff();
                    return;
                }
            }

            // The sitting path: the skeleton steps, the body leans, the director ticks, and,
            // unless the raven hovers or takes off, the legs perch. These run even for distant
            // ravens, which the head and body work below skip.
            SitBase();
            if (SitNew) SitLean();               // the body's own turning and nod
            if (SitNew) _sitDir.Tick(this);
            if (!Hovering && !takeoff) PerchLegs();

            Player local = Player.m_localPlayer;
            // 2500 is 50 metres squared. A remote raven farther away skips head, spine, wings and
            // small motion.
            if (!ReferenceEquals(Player, local) && local != (UnityEngine.Object)null && (Player.transform.position - local.transform.position).sqrMagnitude > 2500f) return;
            if ((UnityEngine.Object)_head == (UnityEngine.Object)null) return;

            // The owner's flat forward and right axes form the frame for the head's look.
            Vector3 fwd = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f) return;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            Quaternion want;
            // Ducked, asleep and gloomy ravens bow their heads by fixed angles about the right
            // axis. Others search for targets and look around.
            if (Ducked) want = Quaternion.AngleAxis(DuckDegrees, right);
            else if (Droopy) want = Quaternion.AngleAxis(Asleep ? SleepyDegrees : GloomyDegrees, right);
            else
            {
                if (Time.time >= _nextSearch) { _nextSearch = Time.time + 0.4f; Search(); }
                want = SitNew ? SitLook(fwd, right) : Turn(fwd, right);
            }
            // An alert raven looks through the saccade stepper. A droopy, ducked or dozing one
            // eases with a time constant instead, and the stepper is reset to follow it.
            if (!Droopy && !Ducked && _sitDir.Doze < 0.3f)
            {
                _look = _sac.Step(want, Time.deltaTime, Munin, Nerves, 1f);
                _lookMid = _look;
            }
            else
            {
                // Sleeping birds still ease toward the pose, never snap.
                float maxDegrees = (Munin ? HeadEaseMunin : HeadEaseHugin) / Nerves;
                // An exponential ease. For Hugin at nerves 1 the constant is 0.28 seconds, so at
                // 60 fps k is about 0.058 a frame; Munin's 0.05 is much quicker. Two slerps in a
                // row give the motion a gentle start.
                float k = 1f - Mathf.Exp(-Time.deltaTime / Mathf.Max(0.01f, maxDegrees));
                _lookMid = Quaternion.Slerp(_lookMid, want, k);
                _look = Quaternion.Slerp(_look, _lookMid, k);
                _sac.Reset(_look);
            }
            Quaternion cur = _head.localRotation;
            // A head still holding last frame's write is put back to its base, and the new look is
            // applied on top of the animation.
            if (_wrote && Quaternion.Angle(cur, _written) < 0.01f) cur = _base;
            _base = cur;
            _head.localRotation = cur;
            // The stabilizing turn is applied along with the look, so the head stays still in the
            // world while the body moves.
            _head.rotation = RavenHead.Limit(Stabilize() * _look, Vector3.up) * _head.rotation;
            _written = _head.localRotation;
            _wrote = true;

            if (_spine != (UnityEngine.Object)null)
            {
                Quaternion s = _spine.localRotation;
                // The same reset rule for the spine.
                if (_spineWrote && Quaternion.Angle(s, _spineWritten) < 0.01f) s = _spineBase;
                _spineBase = s;
                _spine.localRotation = s;
                if (Droopy)
                    _spine.rotation = Quaternion.AngleAxis(Asleep ? HunchDegrees : GloomyHunch, right) * _spine.rotation;
                else
                {
                    // Hugin stands upright; Munin sits hunched, more so in fury.
                    float wantHunch = Munin ? (_furyOn ? FuryHunch : 0f) : (Ducked ? DuckHunch + HuginUpright : 0f);
                    // Eases the extra hunch at 30 degrees a second. A ducked Hugin wants 16, which
                    // against its -4 upright tilt gives the 12 of DuckHunch.
                    _hunchExtra = Mathf.MoveTowards(_hunchExtra, wantHunch, Time.deltaTime * HunchEase);
                    float hunch = SitNew ? _sitDir.MoodHunch : 0f;
                    // Crouching along with the player, eased in and out.
                    bool crouchNow = Sneaking() && !Asleep;
                    // The crouch comes in at 1.6 per second and goes out at 2.2; a sleeping raven
                    // does not crouch.
                    _sneak = Mathf.MoveTowards(_sneak, crouchNow ? (Munin ? SneakM : SneakH) : 0f, Time.deltaTime * (crouchNow ? 1.6f : 2.2f));
                    hunch += _sneak * SneakHunch;
                    // Munin leans MuninHunch forward and Hugin leans HuginUpright back, plus the
                    // extra hunch, the mood hunch and the crouch.
                    _spine.rotation = Quaternion.AngleAxis((Munin ? MuninHunch : -HuginUpright) + _hunchExtra + hunch, right) * _spine.rotation;
                }
                _spineWritten = _spine.localRotation;
                // The fluff target is polled once a second. The spine's scale is set back to one
                // once the fluff has gone.
                if (Time.time >= _fluffAt) { _fluffAt = Time.time + 1f; _fluffWant = WorldReact.Fluffed(Player) ? 1f : 0f; }
                _fluff = Mathf.MoveTowards(_fluff, _fluffWant, Time.deltaTime * 0.5f);
                if (_fluff > 0.01f) _spine.localScale = Vector3.one * (1f + _fluff * FluffScale);
                else if (_spine.localScale != Vector3.one) _spine.localScale = Vector3.one;
                _spineWrote = true;
            }
            // The wings come after the head and spine, then the tail, beak and steps, and the
            // template pose last.
            Wings(fwd, right);
            SmallMotion(fwd, right);
            if (SitNew) SitPose();
        }

        // The three long bones of a wing, by their names on all ravens.
        private Wing FindWing(string side)
        {
            // Picks wing1, wing2 and wing3 for one side by lower-case name. Without wing1 there is
            // no wing.
            Wing w = new Wing();
            foreach (Transform t in RavenBones.Of(transform, Munin))
            {
                string n = t.name.ToLowerInvariant();
                if (!n.EndsWith(side)) continue;
                if (n == "wing1" + side) w.A = new BoneTurn(t);
                else if (n == "wing2" + side) w.B = new BoneTurn(t);
                else if (n == "wing3" + side) w.C = new BoneTurn(t);
            }
            return w.A != null ? w : null;
        }

        // Picks the wing pose for the moment (test, leap, takeoff, fall, jump, glide, hover, gift,
        // balance, run, fury or flap), eases toward it and beats the wings.
        private void Wings(Vector3 fwd, Vector3 right)
        {
            // Nothing to pose when neither wing was found.
            if (_left == null && _right == null) return;
            Vector3 pos = Player.transform.position;
            if (Time.deltaTime > 0f && _lastPos != Vector3.zero)
            {
                // Owner velocity: vertical speed smoothed at 10 per second, and horizontal speed
                // smoothed at 6 per second and capped at 30 m/s. On the first frame there is no
                // last position, so it is only recorded.
                _vy = Mathf.Lerp(_vy, (pos.y - _lastPos.y) / Time.deltaTime, Mathf.Clamp01(Time.deltaTime * 10f));
                // Falling needs a drop faster than FallSpeed, with the owner off the ground, not
                // swimming, not leap-gliding and not in the air on wings. The fall time resets
                // whenever any of these fails.
                bool falling = _vy < -FallSpeed && !Player.IsOnGround() && !Player.IsSwimming() && !Leap.Gliding(Player) && !OdinWings.AirShown(Player);
                _fallFor = falling ? _fallFor + Time.deltaTime : 0f;
                Vector3 delta = Vector3.ProjectOnPlane(pos - _lastPos, Vector3.up);
                _speed = Mathf.Lerp(_speed, Mathf.Min(delta.magnitude / Time.deltaTime, 30f), Mathf.Clamp01(Time.deltaTime * 6f));
            }
            _lastPos = pos;

            float tgtOut = 0f, tgtUp = 0f, tgtElbow = 0f, tgtHz = 0f, tgtAmp = 0f, tgtInOut = 0f, tgtInUp = 0f, tgtInElbow = 0f;
            int mode = 0;
            bool ownsIt = ReferenceEquals(Player, Player.m_localPlayer);
            GiftPose pose = null;
            // An expired gift pose is dropped here.
            if (_moment != null && Time.time >= _momentUntil) _moment = null;
            if (_moment != null) Poses.TryGetValue(_moment, out pose);

            // The branches are checked in order and the first that fits sets the targets. A
            // sleeping raven skips most of them.
            if (TestWings && ownsIt)
            {
                tgtOut = TestOut; tgtUp = TestUp; tgtElbow = TestElbow;
            }
            else if (!Asleep && ((ownsIt && Leap.Gliding(Player)) || OdinWings.AirShown(Player)))
            {
                // A leap burst counts as mode 1, and the glide between bursts as mode 0.
                LeapWings(out tgtOut, out tgtUp, out tgtElbow, out tgtHz, out tgtAmp);
                mode = tgtAmp > 0f ? 1 : 0;
            }
            else if (_takingOff)
            {
                // The takeoff beat does not check Asleep.
                tgtOut = FlapOut + 10f; tgtUp = TakeOffUp; tgtElbow = FlapOut * 0.7f; tgtHz = TakeOffHz; tgtAmp = TakeOffBeat; mode = 2;
            }
            else if (!Asleep && _fallFor > FallAfter && !Ducked)
            {
                // Falling: the wings come out and beat.
                float kf = Mathf.Clamp01((_fallFor - FallAfter) / 0.3f);
                // The wings open over 0.3 seconds once the fall has lasted FallAfter. At 0.35
                // seconds into a fall, with FallAfter 0.2, they are half out.
                tgtOut = FallOut * kf; tgtUp = FallUp * kf; tgtElbow = FallElbow * kf; tgtHz = FallHz; tgtAmp = FallBeat * kf; mode = 7;
            }
            else if (!Asleep && Time.time < _jumpUntil)
            {
                // A jolt of the body: a few beats that swell and fade.
                float t = Mathf.Clamp01((Time.time - _jumpStarted) / Mathf.Max(0.05f, _jumpUntil - _jumpStarted));
                // The beat rate fits the planned cycles into the flap's time, so 2 cycles in 0.6
                // seconds is 3.33 Hz. The amplitude swells and fades as a half sine.
                float phase = Mathf.Sin(t * Mathf.PI);
                tgtOut = FlapOut * 0.82f; tgtUp = FlapUp; tgtElbow = FlapOut * 0.52f;
                tgtHz = _jumpCycles / Mathf.Max(0.05f, _jumpUntil - _jumpStarted);
                tgtAmp = phase * FlapBeat * _jumpStrength;
                mode = 3;
            }
            else if (Soaring && Time.time >= _flapUntil)
            {
                // Soaring glides only when no flap is due.
                tgtOut = GlideOut; tgtUp = GlideUp + Mathf.Sin(Time.time * 1.7f) * 5f; tgtElbow = GlideElbow;
            }
            else if (Hovering)
            {
                // The hover beats at HoverHz times HoverPace, slowed and softened by HoverGlide.
                tgtOut = FlapOut; tgtUp = FlapUp; tgtElbow = FlapOut * 0.6f; tgtHz = HoverHz * HoverPace * Mathf.Lerp(1f, HoverLazyHz, HoverGlide); tgtAmp = FlapBeat * Mathf.Lerp(1f, HoverLazyAmp, HoverGlide); mode = 4;
            }
            else if (pose != null && !Asleep)
            {
                Gift(pose, out tgtOut, out tgtUp, out tgtElbow, out tgtInOut, out tgtInUp, out tgtInElbow);
            }
            else if (!Ducked && SitNew && !Asleep && _sitDir.Run != null && _sitDir.Run.Wings && _sitDir.ActW > 0.01f)
            {
                // A sitting template with its own wings: they are left to it.
            }
            else if (!Ducked && !Asleep && SitNew && _sitBody.Balance > 0.02f && Time.time >= _flapUntil && !(Munin && _wingsOn) && !Leap.Gliding(Player) && !OdinWings.AirShown(Player))
            {
                // Off balance on the shoulder: the wings come out to correct it.
                float b = _sitBody.Balance * (Munin ? 1.2f : 1f);
                // The balance pose scales with the body's balance need, more for Munin, plus a
                // small sway at 2.3 or 3.1 Hz.
                float sway = Mathf.Sin(Time.time * (Munin ? 3.1f : 2.3f) * Mathf.PI * 2f) * 3f * b;
                tgtOut = BalanceOut * b; tgtUp = BalanceUp * b + sway; tgtElbow = BalanceElbow * b;
            }
            else if (!Ducked && Munin && !Asleep && _speed > RunSpeed && _wingsOn)
            {
                // With wings worn, a Munin running faster than RunSpeed holds its wings out and
                // low with a slow, light beat.
                tgtOut = RunOut;
                tgtUp = RunUp;
                tgtElbow = RunElbow;
                tgtHz = RunBeatHz;
                tgtAmp = RunBeat;
                mode = 5;
            }
            else if (_furyOn && !Ducked && !Asleep) FuryPose(out tgtOut, out tgtUp, out tgtElbow);
            else if (!Ducked && Time.time < _flapUntil)
            {
                // The flap's own rate multiplies FlapHz, and Munin's flap is narrower.
                tgtHz = FlapHz * _flapRate;
                if (Munin) { tgtOut = FlapOut * 0.4f; tgtUp = FlapUp * 0.6f; tgtElbow = FlapOut * 0.2f; tgtAmp = FlapBeat * 0.8f; }
                else { tgtOut = FlapOut; tgtUp = FlapUp; tgtElbow = FlapOut * 0.6f; tgtAmp = FlapBeat; }
                mode = 6;
            }

            // Jumps, flaps, falls and balance corrections fold the inner wing in toward the body.
            bool jumping = mode == 3 || mode == 6 || mode == 7;
            // Jump, flap and fall beats fold the inner wing. A plain held pose folds it only when
            // it is a balance correction: not fury, a gift pose or a test.
            _foldInner = jumping || (mode == 0 && tgtOut > 0.01f && _sitBody.Balance > 0.02f && !_furyOn && pose == null && (!TestWings || !ownsIt));

            // The inner wing loses InnerFold of the outer targets. With out at 55 and InnerFold
            // 0.65, it gets -35.75 and ends at 19.25.
            if (_foldInner) { tgtInOut -= tgtOut * InnerFold; tgtInElbow -= tgtElbow * InnerFold; }
            // The clip engine takes the beat modes when the clip is usable, and in mode 0 it stays
            // on while the fading amplitude is above 0.3.
            bool engine = (EngineBeats(mode) || (_engineOn && mode == 0 && _amp > 0.3f)) && EngineUsable();
            // While the engine beats, the shoulder targets are cleared and only the inner offsets
            // stay.
            if (engine && mode != 0)
            {
                // The bird's own clip poses the wings instead.
                tgtOut = 0f; tgtUp = 0f; tgtElbow = 0f;
            }

            // Opening wings lose a random few percent of their depth, so they look a little different each time.
            bool opening = tgtOut > 1f || tgtOut + tgtInOut > 1f;
            // Each time the wings open, a random share up to PoseBackMax is drawn and kept until
            // they close. A share of 0.2 takes 55 down to 44, and the inner sum and elbow are
            // trimmed in proportion.
            if (opening && !_poseOpen) _poseBack = UnityEngine.Random.Range(0f, PoseBackMax);
            _poseOpen = opening;
            if (opening) { float r = tgtOut + tgtInOut; tgtOut -= _poseBack * Mathf.Max(0f, tgtOut); r -= _poseBack * Mathf.Max(0f, r); tgtInOut = r - tgtOut; tgtInElbow -= _poseBack * 0.5f * Mathf.Max(0f, tgtInElbow); }
            bool wingsNow = _wingsOn;
            // After the owner's wings change, easing stays slow for 0.9 seconds.
            if (wingsNow != _wingsWas) { _wingsWas = wingsNow; _softUntil = Time.time + 0.9f; }   // ease softly for a moment after the owner's wings change
            // The ease rate per second is 40 during takeoff, 4.5 in the soft time and 14
            // otherwise. At 60 fps, 14 gives 0.23 a frame.
            float k = Mathf.Clamp01(Time.deltaTime * (_takingOff ? 40f : Time.time < _softUntil ? 4.5f : 14f));
            _out = Mathf.Lerp(_out, tgtOut, k);
            _up = Mathf.Lerp(_up, tgtUp, k);
            _elbow = Mathf.Lerp(_elbow, tgtElbow, k);
            _inOut = Mathf.Lerp(_inOut, tgtInOut, k);
            _inUp = Mathf.Lerp(_inUp, tgtInUp, k);
            _inElbow = Mathf.Lerp(_inElbow, tgtInElbow, k);
            // The elbow and hand follow in a chain, each easing toward the one before it, so the
            // outer wing lags behind the shoulder.
            float ke = Mathf.Clamp01(k * ElbowFollow);
            float kh = Mathf.Clamp01(k * HandFollow);
            _elbowB = Mathf.Lerp(_elbowB, _elbow, ke); _elbowC = Mathf.Lerp(_elbowC, _elbowB, kh); _outC = Mathf.Lerp(_outC, _out, kh);
            _inElbowB = Mathf.Lerp(_inElbowB, _inElbow, ke); _inElbowC = Mathf.Lerp(_inElbowC, _inElbowB, kh); _inOutC = Mathf.Lerp(_inOutC, _inOut, kh);
            // A label for what drives the wings, for display.
            WingWhy = mode == 7 ? "fall" : mode == 6 ? "flap" : mode == 5 ? "run cover" : mode == 4 ? "hover" : mode == 3 ? "jump beats"
                : mode == 2 ? "take-off" : mode == 1 ? "leap" : _furyOn ? "fury" : pose != null ? "gift pose" : _out > 1f ? "balance" : "";
            // Advances the beat phase and amplitude that PoseWing and the engine read.
            Stroke(tgtHz, tgtAmp, mode, k);

            bool innerArm = Mathf.Abs(_inOut) + Mathf.Abs(_inUp) + Mathf.Abs(_inElbow) > 0.01f;
            bool leftFirst = true;
            // When an inner pose is present, the wing nearer the owner's head takes it.
            if (innerArm && _left != null && _right != null && _left.A.T != (UnityEngine.Object)null && _right.A.T != (UnityEngine.Object)null)
            {
                Vector3 head = Player.GetHeadPoint();
                // The wing nearer the player's head gets the inner pose.
                leftFirst = (_left.A.T.position - head).sqrMagnitude <= (_right.A.T.position - head).sqrMagnitude;
            }
            // The engine runs only when the beat is strong and the sampling succeeds. PoseWing is
            // then skipped, since it would overwrite the clip's pose.
            _engineOn = engine && _amp > 0.3f && EngineBeatSafe(fwd);
            if (_engineOn) return;   // the clip drives the bones: our writes are skipped
            PoseWing(_left, 1f, fwd, leftFirst);
            PoseWing(_right, -1f, fwd, !leftFirst);
        }

        // --- The bird's own wing clip played in our beat ---
        private static bool EngineBeats(int mode) { return mode == 1 || mode == 2 || mode == 3 || mode == 4 || mode == 6; }

        private bool _engineOn;
        private float _shT;
        /// <summary>
        /// The raven's own bones, their names for the failure report, and their saved pose. _shWing
        /// indexes the wing bones among them, with a tier and a side for each.
        /// </summary>
        private Transform[] _shBones;
        private string[] _shNames;
        private Quaternion[] _shRot;
        private Vector3[] _shPos, _shScl;
        private int[] _shWing, _shTier;
        private Quaternion[] _shWingRot;
        private bool[] _shEndL, _shEndR;
        private readonly Vector3[] _shAddL = new Vector3[3], _shAddR = new Vector3[3];
        /// <summary>
        /// EngineLag is how many seconds earlier in the loop each outer tier of wing bones is
        /// sampled. EngineOpen scales the engine's blend toward the clip.
        /// </summary>
        internal static float EngineLag = 0.05f, EngineOpen = 0.7f;
        private bool _foldInner;
        /// <summary>
        /// Jolts weaker than 0.8 within this many seconds of a swing do not flap.
        /// </summary>
        internal static float SwingNoBeat = 0.8f;
        private float _vy, _fallFor;
        /// <summary>
        /// Fall speed threshold in m/s and delay in seconds, then the fall pose and beat.
        /// </summary>
        internal static float FallSpeed = 6f, FallAfter = 0.2f, FallOut = 45f, FallUp = 22f, FallElbow = 28f, FallHz = 6f, FallBeat = 6f;
        /// <summary>
        /// EngineInner scales the inner wing in the engine while it folds. InnerFold is the share
        /// of the outer pose taken off the inner wing.
        /// </summary>
        internal static float EngineInner = 0.35f, InnerFold = 0.65f;
        /// <summary>
        /// Munin's wings are swept back by these degrees in the engine, scaled by the engine's
        /// strength.
        /// </summary>
        internal static Vector3 MuninSwept = new Vector3(-10f, 0f, 0f), MuninSweptElbow = new Vector3(-8f, 0f, 0f), MuninSweptHand = new Vector3(-5f, 0f, 0f);

        /// <summary>
        /// The engine needs an animator, an owner, a flight clip, a raven within 50 metres of the
        /// local player and a known beat. It measures the loop if needed and finds the bones again
        /// if any were destroyed. False when no wing bones are found.
        /// </summary>
        private bool EngineUsable()
        {
            if ((UnityEngine.Object)_anim == (UnityEngine.Object)null || (UnityEngine.Object)Player == (UnityEngine.Object)null || (UnityEngine.Object)FlyClip(_anim) == (UnityEngine.Object)null) return false;
            Player local = Player.m_localPlayer;
            if (!ReferenceEquals(Player, local) && local != (UnityEngine.Object)null && (transform.position - local.transform.position).sqrMagnitude > 2500f) return false;
            if (!BeatKnown) { EnsureLoop(); if (!BeatKnown) return false; }
            if (_shBones == null || Stale()) FindEngineBones();
            return _shWing.Length > 0;
        }

        // A bone destroyed mid-beat is reported once, and the bones are found again next time.
        private bool EngineBeatSafe(Vector3 fwd)
        {
            // A bone destroyed during the beat throws NullReferenceException. The details are
            // logged once per session, since the flag is static. The bone lists are dropped so
            // they are found again, and false leaves the engine off for this frame.
            try { return EngineBeat(fwd); }
            catch (NullReferenceException)
            {
                if (!_engineToldDead)
                {
                    _engineToldDead = true;
                    System.Text.StringBuilder nb = new System.Text.StringBuilder("Raven wing engine: a bone was gone mid-beat on " + name + " (frame " + Time.frameCount + ")");
                    nb.Append(_anim == null ? ", animator gone" : ", animator " + _anim.name);
                    nb.Append(", bones ").Append(_shBones != null ? _shBones.Length : -1).Append(", stale ").Append(_shBones != null && Stale());
                    if (_shBones != null) for (int i = 0; i < _shBones.Length; i++) if ((UnityEngine.Object)_shBones[i] == null) nb.Append(" #").Append(i).Append(' ').Append(_shNames != null && i < _shNames.Length ? _shNames[i] : "?");
                    if (_kl != null) for (int i = 0; i < _kl.Length; i++) if ((UnityEngine.Object)_kl[i] == null) nb.Append(" L").Append(i);
                    if (_kr != null) for (int i = 0; i < _kr.Length; i++) if ((UnityEngine.Object)_kr[i] == null) nb.Append(" R").Append(i);
                    Log(nb.ToString());
                }
                _shBones = null; _kl = _kr = null;
                return false;
            }
        }

        private static bool _engineToldDead;

        // Samples the clip's wing bones at our beat's place in the loop (the outer bones a little
        // later), puts every bone back, then blends the wings toward the sampled pose and adds our keys.
        private bool EngineBeat(Vector3 fwd)
        {
            // The clip's wing pose sampled at this raven's own beat phase.
            UnityEngine.AnimationClip clip = FlyClip(_anim);
            // The beat's strength against FlapBeat, smoothstepped and scaled by EngineOpen. An
            // amplitude of 20 out of 40 gives 0.5, which stays 0.5 after smoothing and becomes
            // 0.35.
            float amp = Mathf.Clamp01(_amp / Mathf.Max(1f, FlapBeat));
            amp = amp * amp * (3f - 2f * amp) * EngineOpen;
            // The phase over the loop. The loop holds Strokes strokes, so at 3 Hz with 2 strokes
            // it turns 1.5 times a second.
            _shT = Mathf.Repeat(_shT + Time.deltaTime * _strokeHz / Mathf.Max(1, Strokes), 1f);
            float u = _loopA + _shT * (_loopB - _loopA);
            Transform root = _anim.transform;
            Vector3 rootPos = root.localPosition;
            Quaternion rootRot = root.localRotation;
            Vector3 rootScale = root.localScale;
            // Every bone's pose is saved before sampling, because sampling writes all of them.
            for (int i = 0; i < _shBones.Length; i++)
            {
                _shRot[i] = _shBones[i].localRotation;
                _shPos[i] = _shBones[i].localPosition;
                _shScl[i] = _shBones[i].localScale;
            }
            float span = Mathf.Max(0.01f, _loopB - _loopA);
            try
            {
                // Tier 0, the inner bones, is sampled at the phase. Tiers 1 and 2 are sampled
                // EngineLag and twice EngineLag earlier, wrapped within the loop, so with 0.05 the
                // hand shows the pose from 0.1 seconds back.
                for (int tier = 0; tier < 3; tier++)
                {
                    clip.SampleAnimation(_anim.gameObject, tier == 0 ? u : _loopA + Mathf.Repeat(u - _loopA - tier * EngineLag, span));
                    for (int i = 0; i < _shWing.Length; i++)
                        if (_shTier[i] == tier) _shWingRot[i] = _shBones[_shWing[i]].localRotation;
                }
            }
            finally
            {
                // The finally puts every remaining bone and the root back, even when a bone has
                // gone.
                for (int i = 0; i < _shBones.Length; i++)
                    if ((UnityEngine.Object)_shBones[i] != (UnityEngine.Object)null)
                    {
                        _shBones[i].localRotation = _shRot[i];
                        _shBones[i].localPosition = _shPos[i];
                        _shBones[i].localScale = _shScl[i];
                    }
                if ((UnityEngine.Object)root != (UnityEngine.Object)null) { root.localPosition = rootPos; root.localRotation = rootRot; root.localScale = rootScale; }
            }
            // Each wing bone is slerped from its saved pose toward the sampled one by the
            // strength, reduced by EngineInner on the inner side while it folds.
            bool leftSlot = !Munin ^ PerchSwap;
            for (int i = 0; i < _shWing.Length; i++)
            {
                int b = _shWing[i];
                bool endL = leftSlot ? _shEndL[i] : _shEndR[i];
                _shBones[b].localRotation = Quaternion.Slerp(_shRot[b], _shWingRot[i], endL && _foldInner ? amp * EngineInner : amp);
            }
            if (_kl == null) WingKeys.Find(transform, out _kl, out _kr);
            float x = WingKeys.KeyX(_shT);
            for (int i = 0; i < 3; i++)
            {
                Vector3 m = WingKeys.Active ? WingKeys.At(x, i) : Vector3.zero;
                // Munin's extra sweep is added. The shoulder and elbow lose the stroke's random
                // back-sweep, half of it at the elbow.
                if (Munin) m += i == 0 ? MuninSwept : i == 1 ? MuninSweptElbow : MuninSweptHand;
                if (i < 2) m.x -= _strokeBack * (i == 0 ? 1f : 0.5f);   // not the hand
                _shAddL[i] = _shAddR[i] = m * amp;
                if (_foldInner)
                {
                    // While folding, the inner side's additions shrink by EngineInner.
                    if (!Munin ^ PerchSwap) _shAddL[i] *= EngineInner; else _shAddR[i] *= EngineInner;
                }
            }
            Quaternion facing = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            WingKeys.ApplyAdds(_kl, _kr, facing, _shAddL, _shAddR);
            return true;
        }

        /// <summary>
        /// True when any engine bone has been destroyed.
        /// </summary>
        private bool Stale()
        {
            for (int i = 0; i < _shBones.Length; i++) if ((UnityEngine.Object)_shBones[i] == null) return true;
            return false;
        }

        // The raven's own bones (no outfit pieces or carried things), which of them belong to a wing,
        // and how far out along the wing each one sits.
        private void FindEngineBones()
        {
            // Only raven bones count. The animator's own transform, outfit pieces and carried
            // objects are skipped.
            _shBones = _anim.GetComponentsInChildren<Transform>(true);
            List<Transform> engine = new List<Transform>();
            foreach (Transform t in _shBones)
                if (t != (UnityEngine.Object)_anim.transform && RavenBones.Is(t, _anim.transform, Munin)
                    && t.GetComponentInParent<Outfits.Piece>() == (UnityEngine.Object)null
                    && t.GetComponentInParent<RavenFetch.Carried>() == (UnityEngine.Object)null) engine.Add(t);
            _shBones = engine.ToArray();
            _shNames = new string[_shBones.Length];
            // Names with their parent's name, for the failure report.
            for (int i = 0; i < _shBones.Length; i++) _shNames[i] = _shBones[i].name + (_shBones[i].parent != (UnityEngine.Object)null ? "<" + _shBones[i].parent.name : "");
            _shRot = new Quaternion[_shBones.Length];
            _shPos = new Vector3[_shBones.Length];
            _shScl = new Vector3[_shBones.Length];
            List<int> ws = new List<int>();
            for (int i = 0; i < _shBones.Length; i++)
            {
                // A wing bone is any bone that has an ancestor, or is itself, named
                // wing1.something, searching up to the animator.
                for (Transform p = _shBones[i]; p != (UnityEngine.Object)null && p != (UnityEngine.Object)_anim.transform; p = p.parent)
                    if (p.name.ToLowerInvariant().StartsWith("wing1.")) { ws.Add(i); break; }
            }
            _shWing = ws.ToArray();
            _shWingRot = new Quaternion[_shWing.Length];
            _shEndL = new bool[_shWing.Length];
            _shEndR = new bool[_shWing.Length];
            // The side comes from the bone's own name ending, so a bone with neither ending is on
            // neither side.
            for (int i = 0; i < _shWing.Length; i++)
            {
                string n = _shBones[_shWing[i]].name.ToLowerInvariant();
                _shEndL[i] = n.EndsWith(".l");
                _shEndR[i] = n.EndsWith(".r");
            }
            _shTier = new int[_shWing.Length];
            // Tier by ancestry: under a wing3 bone it is 2, under a wing2 bone only it is 1, and
            // otherwise 0.
            for (int i = 0; i < _shWing.Length; i++)
                for (Transform p = _shBones[_shWing[i]]; p != (UnityEngine.Object)null && p != (UnityEngine.Object)_anim.transform; p = p.parent)
                {
                    string n = p.name.ToLowerInvariant();
                    if (n.StartsWith("wing3")) { _shTier[i] = 2; break; }
                    if (n.StartsWith("wing2")) { _shTier[i] = Mathf.Max(_shTier[i], 1); }
                }
        }

        /// <summary>
        /// Copies the gift pose, adding a 7 Hz shake of Shake degrees to the up angle.
        /// </summary>
        private static void Gift(GiftPose g, out float o, out float u, out float e, out float io, out float iu, out float ie)
        {
            float shake = g.Shake > 0f ? Mathf.Sin(Time.time * 7f * Mathf.PI * 2f) * g.Shake : 0f;
            o = g.Out; u = g.Up + shake; e = g.Elbow;
            io = g.InOut; iu = g.InUp; ie = g.InElbow;
        }

        /// <summary>
        /// Leg status text for display.
        /// </summary>
        internal string LegWhy { get { return "tuck " + _tuck.ToString("0.0") + " reach " + _reach.ToString("0.0") + " flare " + Flare.ToString("0.0") + (_landing ? " landing " + LandU.ToString("0.00") : ""); } }

        // --- Legs: tucked in flight, reaching out to land, posed when perched ---
        internal static float LegHip = 82f, LegKnee = -50f, LegAnkle = 20f, LegToes = 60f;
        /// <summary>
        /// LegHip to LegToes are the tucked leg angles in flight, and the Reach values are the pose
        /// for a flare or a landing. Back talons take the toe angles negated.
        /// </summary>
        internal static float ReachHip = -35f, ReachKnee = 25f, ReachAnkle = -15f, ReachToes = -25f;
        private float _reach;
        /// <summary>
        /// ReachFlare is the flare above which the legs reach fully, and ReachSpeed is how fast the
        /// reach changes per second.
        /// </summary>
        internal static float ReachFlare = 0.25f, ReachSpeed = 3f;
        internal static bool LegsOff;
        private List<LegBone> _legs;
        private float _tuck;
        private float _legPhase, _legHz;
        private Transform _hipL, _hipR, _toeL, _toeR;
        /// <summary>
        /// The inner leg's bend on the shoulder. PerchSwap flips which side counts as inner.
        /// </summary>
        internal static float PerchHip = -25f, PerchKnee = 40f, PerchAnkle = -18f;
        internal static bool PerchSwap;
        /// <summary>
        /// Scratch leg angles, and the rub's rate and size with the head's tilt and bow while
        /// scratching.
        /// </summary>
        internal static float ScratchHip = -65f, ScratchKnee = -25f, ScratchAnkle = -20f, ScratchToes = 30f;
        internal static float ScratchHz = 7f, ScratchRub = 12f, ScratchTilt = 24f, ScratchBow = 22f;

        /// <summary>
        /// Collects leg bones by name, with a kind and a side, and draws a random paddle phase and
        /// rate for flight.
        /// </summary>
        private void FindLegs()
        {
            _legs = new List<LegBone>();
            _legPhase = UnityEngine.Random.value * Mathf.PI * 2f;
            _legHz = UnityEngine.Random.Range(0.45f, 0.7f);
            foreach (Transform t in RavenBones.Of(transform, Munin))
            {
                string n = t.name.ToLowerInvariant();
                if (!n.EndsWith(".l") && !n.EndsWith(".r")) continue;
                string b = n.Substring(0, n.Length - 2);
                // Kinds: leg1 is the hip, leg2 the knee, leg3 the ankle, the front toes are 3 and
                // the back talons 4. Other names are skipped.
                int kind = b == "leg1" ? 0 : b == "leg2" ? 1 : b == "leg3" ? 2 : (b == "index1" || b == "mid1" || b == "ring1" || b == "index2" || b == "mid2" || b == "ring2") ? 3 : (b == "backtalon1" || b == "backtalon2") ? 4 : -1;
                if (kind >= 0) _legs.Add(new LegBone { B = new BoneTurn(t), Kind = kind, Left = n.EndsWith(".l") });

                // The top of the leg and its middle toe, for measuring the leg's length.
                if (b == "leg1") { if (n.EndsWith(".l")) _hipL = t; else _hipR = t; }
                // The hip and middle-toe bones give PerchLegs the leg's length for turning step
                // offsets into angles.
                if (b == "mid1") { if (n.EndsWith(".l")) _toeL = t; else _toeR = t; }
            }
        }

        // In flight: legs tucked with a slow paddle, reaching out for a flare or a landing, crouched while holding before takeoff.
        private void Tuck()
        {
            // The legs in flight: tucked with a slow paddle, reaching out for a flare or landing,
            // and crouched while holding before takeoff.
            if (_legs == null) FindLegs();
            bool held = FlyHeld;
            // During a hold the crouch ramps over 70% of its time, then is smoothstepped.
            float crouch = held ? Mathf.Clamp01((Time.time - _flyHoldFrom) / (_flyCrouch * 0.7f)) : 0f;
            crouch = crouch * crouch * (3f - 2f * crouch);
            float since = Time.time - _flyHoldUntil;
            // After the hold, the legs push for 0.15 seconds, from 1 down to 0.
            float push = !held && _flyHoldUntil > 0f && since < 0.15f ? 1f - since / 0.15f : 0f;
            // The legs tuck at 2.5 a second, and stay out during the hold, the push, or while legs
            // are switched off.
            _tuck = Mathf.MoveTowards(_tuck, held || push > 0f || LegsOff ? 0f : 1f, Dt * 2.5f);
            // The legs reach fully for a strong flare and to 0.7 when dangling.
            _reach = Mathf.MoveTowards(_reach, Flare > ReachFlare || Dangle > 0.5f ? (Flare > ReachFlare ? 1f : 0.7f) : 0f, Dt * ReachSpeed);
            if (_legs.Count == 0) return;
            Quaternion facing = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 axis = facing * Vector3.right;
            // Smoothstepped tuck. The paddle shrinks as the legs reach out.
            float tuck = _tuck * _tuck * (3f - 2f * _tuck);
            float sway = (1f - _reach) * tuck;
            foreach (LegBone l in _legs) l.B.Begin();
            foreach (LegBone l in _legs)
            {
                float deg = l.Kind == 0 ? LegHip : l.Kind == 1 ? LegKnee : l.Kind == 2 ? LegAnkle : l.Kind == 3 ? LegToes : -LegToes;
                float reach = l.Kind == 0 ? ReachHip : l.Kind == 1 ? ReachKnee : l.Kind == 2 ? ReachAnkle : l.Kind == 3 ? ReachToes : -ReachToes;
                // Each leg paddles slowly, with the right leg a fixed phase behind the left.
                float ph = _flyClock * _legHz + _legPhase + (l.Left ? 0f : 2.042035f);
                float paddle = Mathf.Sin(ph) * sway * 0.65f;
                if (l.Kind == 0) deg += paddle * 3f + Flight.Dive * 4f;
                else if (l.Kind == 1) deg -= paddle * 2f + Flight.Dive * 2f;
                else if (l.Kind == 2) deg += paddle * 1.5f;
                else if (l.Kind == 3 || l.Kind == 4) deg += Mathf.Sin(ph + 0.8f) * 3f * sway;
                // The flight angle blends into the reach angle by the eased reach.
                deg = Mathf.Lerp(deg, reach, _reach * _reach * (3f - 2f * _reach));
                if (tuck > 0.001f && Mathf.Abs(deg) > 0.01f) l.B.Turn(Quaternion.AngleAxis(deg * tuck, axis));
                if (l.Kind <= 2 && (crouch > 0.001f || push > 0.001f))
                {
                    // During the crouch, the hip, knee and ankle bend by 60% of their perch
                    // angles. The push turns them the other way by up to 40%.
                    float perch = (l.Kind == 0 ? PerchHip : l.Kind == 1 ? PerchKnee : PerchAnkle) * (0.6f * crouch - 0.4f * push);
                    if (Mathf.Abs(perch) > 0.01f) l.B.Turn(Quaternion.AngleAxis(perch, axis));
                }
                l.B.End();
            }
        }

        /// <summary>
        /// Perch weight. It is reset to 0 at each landing's end and eased back to 1 in PerchLegs.
        /// </summary>
        private float _perchW = 1f;
        private float _scratchAt = -10f;
        private float _scratchLen = 1f;

        // Perched: the inner leg bent on the shoulder, steps to the side, crouching, ground lifts, tucking and scratching.
        private void PerchLegs()
        {
            // The legs while perched: the inner leg bends on the shoulder, with steps to the side,
            // crouching, ground lifts, tucking and scratching.
            if (_legs == null) FindLegs();
            if (_legs.Count == 0) return;
            Quaternion facing = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 side = facing * Vector3.right;
            Vector3 ahead = facing * Vector3.forward;
            bool inner = !Munin ^ PerchSwap;
            // The perch weight eases in at 2.5 a second and is smoothstepped.
            _perchW = Mathf.MoveTowards(_perchW, 1f, Time.deltaTime * 2.5f);
            float perch = _perchW * _perchW * (3f - 2f * _perchW);
            // The template's row 11 bends both legs, within -0.5..1.
            float bend = SitNew ? Mathf.Clamp(SitRow(11), -0.5f, 1f) : 0f;
            // Step progress 0..1. A step is in progress only while between 0 and 1 and when its
            // start and end differ.
            float glide = (Time.time - _stepAt) / _stepLen;
            bool stepping = glide > 0f && glide < 1f && Mathf.Abs(_stepTo - _stepFrom) > 0.001f;
            float dir = _stepTo >= _stepFrom ? 1f : -1f;
            float bodyAt = 0f;
            float legLen = 0.05f;
            bool leftLeads = false;
            if (stepping)
            {
                // The body moves from 12% to 85% of the step, and a small dip bends the legs at
                // its start.
                bodyAt = Mathf.Lerp(_stepFrom, _stepTo, Ease(Mathf.InverseLerp(0.12f, 0.85f, glide)));
                bend += Bump(glide, 0f, 0.16f) * 0.5f;
                // The leg on the side the step moves toward leads. The leg's length, hip to middle
                // toe and at least 1 cm, turns sideways offsets into splay angles.
                if (_hipL != null && _hipR != null) leftLeads = Vector3.Dot(_hipL.position - _hipR.position, side) * dir > 0f;
                if (_hipL != null && _toeL != null) legLen = Mathf.Max(0.01f, (_hipL.position - _toeL.position).magnitude);
            }
            Vector3 owner = Player != null ? Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized : ahead;
            // The hip's shake, about the owner's forward axis.
            float shake = -ShakeDeg * _shakeBody * ShakeWave(ShakeLag);
            // On the floor there is no perch bend, and an arm perch scales it down.
            if (OnFloor) perch = 0f;
            perch *= 1f - ArmLevel;
            bend += GroundCrouch + _sneak * SneakCrouch;
            float tuck = SitNew && _sitDir.Run != null && _sitDir.Run.T.Tuck ? _sitDir.ActW : 0f;
            float scratch = ScratchEnv();
            float rub = scratch > 0f ? Mathf.Sin((Time.time - _scratchAt) * ScratchHz * Mathf.PI * 2f) * ScratchRub * Mathf.Clamp01((scratch - 0.6f) / 0.4f) : 0f;
            // Without any extra motion only the hip, knee and ankle take the perch bend, and when
            // the perch angles are all near zero nothing is written.
            bool all = stepping || shake != 0f || scratch > 0f || tuck > 0f || GroundLiftL > 0f || GroundLiftR > 0f || GroundCrouch > 0f || _sneak > 0.01f;
            if (!all && Mathf.Abs(PerchHip) + Mathf.Abs(PerchKnee) + Mathf.Abs(PerchAnkle) < 0.1f) return;
            foreach (LegBone l in _legs)
                if (all || l.Kind <= 2) l.B.Begin();
            foreach (LegBone l in _legs)
            {
                if (!all && l.Kind > 2) continue;
                float lift = 0f, splay = 0f;
                if (stepping)
                {
                    // The leading leg lifts from 10% to 45% of the step and the other from 45% to
                    // 82%, each as a half sine.
                    bool first = l.Left == leftLeads;
                    float t = Mathf.InverseLerp(first ? 0.1f : 0.45f, first ? 0.45f : 0.82f, glide);
                    lift = Mathf.Sin(t * Mathf.PI) * _stepLift;
                    float off = Mathf.Lerp(_stepFrom, _stepTo, Ease(t)) - bodyAt;
                    // Splay is the angle of the foot's offset against the leg. An offset of 0.025
                    // on a 0.05 leg gives 30 degrees, clamped to StepSplayMax.
                    splay = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(off / legLen, -0.9f, 0.9f)) * Mathf.Rad2Deg, -StepSplayMax, StepSplayMax);
                }
                if (l.Kind == 0)
                {
                    if (shake != 0f) l.B.Turn(Quaternion.AngleAxis(shake, owner));
                    if (Mathf.Abs(splay) > 0.01f) l.B.Turn(Quaternion.AngleAxis(splay, ahead));
                }
                // Toes only curl with the lift. The hip, knee and ankle take the perch bend (inner
                // leg only) plus 80% of the shared bend, plus the step's lift.
                float deg = l.Kind > 2
                    ? (l.Kind == 3 ? StepToes : -StepToes) * lift
                    : (l.Kind == 0 ? PerchHip : l.Kind == 1 ? PerchKnee : PerchAnkle) * ((l.Left == inner ? perch : 0f) + bend * 0.8f)
                      + (l.Kind == 0 ? StepHip : l.Kind == 1 ? StepKnee : StepAnkle) * lift;
                float ground = l.Left ? GroundLiftL : GroundLiftR;
                // A ground lift raises the leg by 1.3 times the step angles.
                if (ground > 0f)
                    deg += (l.Kind == 0 ? StepHip : l.Kind == 1 ? StepKnee : l.Kind == 2 ? StepAnkle : l.Kind == 3 ? StepToes : -StepToes) * ground * 1.3f;
                // Tucking and scratching use the outer leg.
                if (tuck > 0f && l.Left != inner)
                    deg += (l.Kind == 0 ? TuckHip : l.Kind == 1 ? TuckKnee : l.Kind == 2 ? TuckAnkle : l.Kind == 3 ? TuckToes : -TuckToes) * tuck;
                if (scratch > 0f && l.Left != inner)
                    deg += l.Kind == 0 ? ScratchHip * scratch : l.Kind == 1 ? ScratchKnee * scratch + rub : l.Kind == 2 ? ScratchAnkle * scratch + rub * 0.6f : (l.Kind == 3 ? ScratchToes : -ScratchToes) * scratch;
                if (Mathf.Abs(deg) > 0.01f) l.B.Turn(Quaternion.AngleAxis(deg, side));
                l.B.End();
            }
        }

        private static float Ease(float x) { return x * x * (3f - 2f * x); }

        /// <summary>
        /// The scratch envelope is zero outside the run and eases in over its first 20% and out
        /// over its last 20%. At 10% of the run it is 0.5.
        /// </summary>
        private float ScratchEnv()
        {
            float t = (Time.time - _scratchAt) / _scratchLen;
            if (t <= 0f || t >= 1f) return 0f;
            return Ease(Mathf.Clamp01(Mathf.Min(t, 1f - t) / 0.2f));
        }

        /// <summary>
        /// A half sine between from and to, and zero outside that range.
        /// </summary>
        private static float Bump(float x, float from, float to)
        {
            if (x <= from || x >= to) return 0f;
            return Mathf.Sin((x - from) / (to - from) * Mathf.PI);
        }

        // --- Tail, breathing and shake: the small motions over the clip ---
        internal static float StabHold = 0.75f, StabBack = 3f, StabMax = 60f;
        internal static float HeadLevel = 0.7f;
        /// <summary>
        /// Breathing turns the spine by BreathDeg at BreathHz cycles a second.
        /// </summary>
        internal static float BreathDeg = 1.2f, BreathHz = 0.32f;
        internal static float TailTurn = 0.08f, TailMax = 22f;
        /// <summary>
        /// Tail in flight: rudder and twist scale with roll, brake comes with the fan, dive and
        /// flick add pitch, and the ease rates are per second.
        /// </summary>
        internal static float TailRudder = 0.4f, TailTwist = 0.5f, TailBrake = 18f, TailDive = 10f, TailFlick = 3f, TailFlyMax = 32f, TailEase = 6f, TailFanEase = 4f;
        /// <summary>
        /// How much each axis of the tail's scale grows at a full fan.
        /// </summary>
        internal static float TailFanX = 0.8f, TailFanY = -0.08f, TailFanZ = 0f;
        private float _tYaw, _tTwist, _tPitch, _tFan;
        /// <summary>
        /// Shake length, rate and angles for the hip, neck and tail; ShakeLag delays the body
        /// behind the neck.
        /// </summary>
        internal static float ShakeSeconds = 0.6f, ShakeHz = 8f, ShakeDeg = 8f, ShakeNeckDeg = 14f, ShakeTailDeg = 12f, ShakeLag = 0.035f;
        internal static float FlickSeconds = 0.4f, FlickHz = 11f, FlickAmp = 1.6f;
        private float _tFanShown = -1f;
        /// <summary>
        /// The tail's base scale, captured on the first fan.
        /// </summary>
        private Vector3 _tailScale0 = Vector3.zero;
        private float _shakeLen = 0.6f, _shakeHz = 8f, _shakeAmp = 1f, _shakeBody = 1f;
        private Quaternion _stab = Quaternion.identity, _lastBody;
        private int _stabFrame = -10;
        private float _shakeAt = -10f;
        private BoneTurn _tailB, _breathB, _neckRootB, _hipB;
        private bool _smallFound;
        private float _tailYaw, _tailPitch;
        private float _flightNeckPitch;
        internal static float SettleChance = 0.85f, SettleAfter = 0.75f;

        // The tail spreads by scaling its bone; the scale is only written when it changes.
        private void TailFan(float f)
        {
            // The base scale is captured the first time. The write is skipped when the fan has not
            // moved and the scale still matches, so a scale changed elsewhere is written over.
            if (_tailB == null || _tailB.T == null) return;
            if (_tailScale0 == Vector3.zero) _tailScale0 = _tailB.T.localScale;
            if (Mathf.Abs(f - _tFanShown) < 0.002f && _tailB.T.localScale == Vector3.Scale(_tailScale0, FanVec(f))) return;
            _tFanShown = f;
            _tailB.T.localScale = Vector3.Scale(_tailScale0, FanVec(f));
        }

        /// <summary>
        /// Scale per axis. A fan of 0.5 gives 1.4 wide, 0.96 tall and 1 deep.
        /// </summary>
        private static Vector3 FanVec(float f)
        {
            return new Vector3(1f + f * TailFanX, 1f + f * TailFanY, 1f + f * TailFanZ);
        }

        /// <summary>
        /// The shake's wave after a lag: a sine at the shake rate inside a half-sine envelope over
        /// the shake's length, times the amplitude. It is zero outside that span.
        /// </summary>
        private float ShakeWave(float lag)
        {
            float t = Time.time - _shakeAt - lag;
            if (t <= 0f || t >= _shakeLen) return 0f;
            return Mathf.Sin(t * _shakeHz * Mathf.PI * 2f) * Mathf.Sin(t / _shakeLen * Mathf.PI) * _shakeAmp;
        }

        /// <summary>
        /// Asks the director for a shake.
        /// </summary>
        internal void ShakeNow()
        {
            _sitDir.ShakeWanted = true;
        }

        /// <summary>
        /// Asks the director for a template by name after a delay. It is ignored unless the sitting
        /// skeleton runs.
        /// </summary>
        internal void Act(string template, float after = 0f)
        {
            if (!SitNew) return;
            _sitDir.Want(template, after, 4f);
        }

        // Inverse of the body's own motion between frames, smoothed and clamped, so
        // the head stays still in the world while the body moves.
        private Quaternion Stabilize()
        {
            Quaternion body = transform.rotation;
            // Skipped frames: restart from upright rather than from the turn of the frame before.
            if (Time.frameCount - _stabFrame > 2) { _stab = Quaternion.identity; _lastBody = body; }
            _stabFrame = Time.frameCount;
            // The body's turn since the last frame.
            Quaternion step = body * Quaternion.Inverse(_lastBody);
            _lastBody = body;
            // The share of that turn the head cancels: 0.85 for Hugin and 0.4 for Munin at default
            // settings, divided by Nerves and capped at 0.95.
            float hold = Mathf.Min(0.95f, (Munin ? 0.4f : 0.85f) * StabHold / 0.75f / Nerves);
            // Then the held turn drains back to upright at 1.95 a second for Hugin and 6 for
            // Munin.
            float back = Munin ? StabBack * 2f : StabBack * 0.65f;
            _stab = Quaternion.Slerp(Quaternion.identity, Quaternion.Inverse(step), hold) * _stab;
            _stab = Quaternion.Slerp(_stab, Quaternion.identity, Mathf.Clamp01(Time.deltaTime * back));
            _stab.ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f) angle -= 360f;
            // Capped at StabMax degrees either way.
            if (Mathf.Abs(angle) > StabMax) _stab = Quaternion.AngleAxis(Mathf.Sign(angle) * StabMax, axis);
            return _stab;
        }

        private void FindSmall()
        {
            // Looks up the tail, breathing spine, neck root and hip by exact name, the first of
            // each; the search is done only once.
            _smallFound = true;
            foreach (Transform t in RavenBones.Of(transform, Munin))
            {
                if (_tailB == null && t.name == "Tail") _tailB = new BoneTurn(t);
                else if (_breathB == null && t.name == "Spine") _breathB = new BoneTurn(t);
                else if (_neckRootB == null && t.name == "Spine1") _neckRootB = new BoneTurn(t);
                else if (_hipB == null && t.name == "Hip") _hipB = new BoneTurn(t);
            }
        }

        private void SmallMotion(Vector3 fwd, Vector3 right)
        {
            if (!_smallFound) FindSmall();
            float dt = Time.deltaTime;
            // Small motions need the sitting skeleton.
            if (dt <= 0f || (UnityEngine.Object)Player == (UnityEngine.Object)null || !SitNew) return;

            // The tail swings against the body's yaw speed and follows its pitch, clamped to
            // TailMax and eased at 8 a second.
            _tailYaw = Mathf.Lerp(_tailYaw, Mathf.Clamp(-_sitBody.YawVel * TailTurn, -TailMax, TailMax), Mathf.Clamp01(dt * 8f));
            _tailPitch = Mathf.Lerp(_tailPitch, Mathf.Clamp(_sitBody.Pitch * 0.9f + _sitBody.PitchVel * 0.03f, -TailMax, TailMax), Mathf.Clamp01(dt * 8f));
            if (_breathB != null)
            {
                _breathB.Begin();
                // Breathing turns the spine a little at BreathHz, with Munin's phase offset, and
                // less when droopy.
                _breathB.Turn(Quaternion.AngleAxis(Mathf.Sin(Time.time * BreathHz * Mathf.PI * 2f + (Munin ? 1.7f : 0f)) * BreathDeg * (Droopy ? 0.6f : 1f), right));
                _breathB.End();
            }
            if (_tailB != null)
            {
                _tailB.Begin();
                _tailB.Turn(Quaternion.AngleAxis(_tailYaw + ShakeTailDeg * _shakeBody * ShakeWave(ShakeLag * 2f), Vector3.up) * Quaternion.AngleAxis(_tailPitch, right));
                _tailB.End();
                // The tail fans with the body's balance need.
                _tFan = Mathf.Lerp(_tFan, Mathf.Clamp01(_sitBody.Balance * 0.8f), 1f - Mathf.Exp(-dt * 3f));
                TailFan(_tFan);
            }
            float scratch = ScratchEnv();
            // The neck root moves only during a shake or scratch (and for 0.2 seconds after) or
            // while crouching.
            if (_neckRootB != null && ((Time.time - _shakeAt) < _shakeLen + 0.2f || (Time.time - _scratchAt) < _scratchLen + 0.2f || _sneak > 0.01f))
            {
                _neckRootB.Begin();
                if (_sneak > 0.01f) _neckRootB.Turn(Quaternion.AngleAxis(_sneak * SneakNeck, right));
                _neckRootB.Turn(Quaternion.AngleAxis(ShakeNeckDeg * ShakeWave(0f), fwd));
                if (scratch > 0f) _neckRootB.Turn(Quaternion.AngleAxis(-ScratchTilt * scratch * (Munin ? -1f : 1f), fwd) * Quaternion.AngleAxis(ScratchBow * scratch, right));
                _neckRootB.End();
            }
            if (_hipB != null)
            {
                _hipB.Begin();
                float shake = ShakeDeg * _shakeBody * ShakeWave(ShakeLag);
                if (shake != 0f) _hipB.Turn(Quaternion.AngleAxis(shake, fwd));
                // Munin's twitch: a few degrees every few seconds while he holds still.
                if (Munin && !Droopy && !AnimDirector.Busy(this))
                {
                    // Munin twitches every 2 to 5 seconds, divided by nerves, by 3 to 5 degrees
                    // either way, over a quarter second.
                    if (Time.time >= _twitchNext) { _twitchNext = Time.time + UnityEngine.Random.Range(2f, 5f) / Nerves; _twitchAt = Time.time; _twitchDeg = UnityEngine.Random.Range(3f, 5f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f); }
                    float tt = Time.time - _twitchAt;
                    if (tt < 0.25f) _hipB.Turn(Quaternion.AngleAxis(_twitchDeg * Mathf.Sin(tt / 0.25f * Mathf.PI), Vector3.up));
                }
                _hipB.End();
            }
            // A queued settle runs here, once its time has come.
            SettleStep();
            // The body's jolt is taken once per frame; small jolts right after a swing don't flap.
            float jolt = _sitBody.TakeJolt();
            // The jolt is taken once per frame, and a jolt under 0.8 right after a swing does not
            // flap.
            if (jolt > 0f && !(Time.time - Combat.SwingAt < SwingNoBeat && jolt < 0.8f)) JoltWings(jolt);
            // Planned flaps start at their time.
            if (_jumpFlapAt > 0f && Time.time >= _jumpFlapAt)
            {
                // A planned flap starts now, for its planned length.
                _jumpStarted = Time.time; _jumpUntil = Time.time + _jumpFlapLen; _jumpFlapAt = 0f;
            }
            // The settle hop: a small dip, then up.
            float since = Time.time - _hopAt;
            // The hop dips by HopDip over 0.08 seconds, then rises by HopUp as a half sine over
            // 0.32 seconds.
            float hop = 0f;
            if (since < 0f) hop = 0f;
            else if (since < 0.08f) hop = -HopDip * (since / 0.08f);
            else if (since < 0.40f) hop = HopUp * Mathf.Sin((since - 0.08f) / 0.32f * Mathf.PI);
            // A sideways step, with small dips as the feet set down.
            float glide = (Time.time - _stepAt) / _stepLen;
            // The position along the step. Dips mark the feet setting down at its start, middle
            // and end.
            _stepNow = Mathf.Lerp(_stepFrom, _stepTo, Ease(Mathf.InverseLerp(0.12f, 0.85f, glide)));
            float stepDip = glide > 0f && glide < 1f
                ? -StepDip * (Bump(glide, 0f, 0.14f) * 0.6f + Bump(glide, 0.4f, 0.55f) + Bump(glide, 0.78f, 0.95f) * 0.7f)
                : 0f;
            // The nudge for the raven's pin: the hop, step dip and body dip go up, and the step
            // goes sideways.
            PinNudge = Vector3.up * (hop + stepDip + _sitBody.Dip) + right * _stepNow;
            Clack(right);
        }

        // The idle state of each raven (Hugin, Munin), learned once from a hidden copy of the game's raven.
        internal static readonly int[] KnownIdle = new int[2];
        /// <summary>
        /// Learns each raven kind's idle state hash once, from a copy of the game's raven; zero
        /// means not learned.
        /// </summary>
        internal static int LearnIdle(bool munin)
        {
            int side = munin ? 1 : 0;
            if (KnownIdle[side] != 0) return KnownIdle[side];
            Raven b = Shoulder.Template(munin);
            if ((UnityEngine.Object)b == (UnityEngine.Object)null || (UnityEngine.Object)b.m_visual == (UnityEngine.Object)null) return 0;
            // The copy's renderers, sounds and particles are turned off, and the copy is destroyed
            // on every path.
            GameObject copy = UnityEngine.Object.Instantiate<GameObject>(b.m_visual);
            AppearMute.Quiet(copy);
            try
            {
                foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) r.enabled = false;   // the bones still pose
                foreach (AudioSource a in copy.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
                foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true)) ps.gameObject.SetActive(false);
                copy.SetActive(true);
                Animator anim = copy.GetComponentInChildren<Animator>(true);
                if ((UnityEngine.Object)anim == (UnityEngine.Object)null) return 0;
                // The animator is run by hand, with no events or root motion, then triggered.
                anim.enabled = true;
                anim.fireEvents = false;
                anim.applyRootMotion = false;
                anim.Rebind();
                anim.Update(0f);
                anim.SetTrigger("teleportin");
                // Up to 16 steps of 0.5 seconds. The first idle clip outside a transition, other
                // than idle2 to idle4, is kept.
                for (int i = 0; i < 16 && KnownIdle[side] == 0; i++)
                {
                    anim.Update(0.5f);
                    if (anim.IsInTransition(0)) continue;
                    AnimatorClipInfo[] info = anim.GetCurrentAnimatorClipInfo(0);
                    string clip = info != null && info.Length > 0 && (UnityEngine.Object)info[0].clip != (UnityEngine.Object)null ? info[0].clip.name.ToLowerInvariant() : "";
                    if (clip.Contains("idle") && !clip.Contains("idle2") && !clip.Contains("idle3") && !clip.Contains("idle4"))
                        KnownIdle[side] = anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
                }
            }
            catch (Exception e) { if ((UnityEngine.Object)Plugin.Instance != (UnityEngine.Object)null) Plugin.Instance.Log("Raven idle could not be learned: " + e.Message); }
            finally { UnityEngine.Object.DestroyImmediate(copy); }
            return KnownIdle[side];
        }

        /// <summary>
        /// The riding skeleton, made by Skel; _ownerNv caches the owner's network view.
        /// </summary>
        private RavenSkeleton _skel;
        private ZNetView _ownerNv;

        internal SitDirector SitDirectorNow { get { return _sitDir; } }

        bool ISitBird.BirdMunin { get { return Munin; } }
        int ISitBird.BirdLevel { get { return Level; } }
        float ISitBird.BirdNerves { get { return Nerves; } }
        bool ISitBird.BirdAsleep { get { return Asleep; } }
        bool ISitBird.BirdDroopy { get { return Droopy; } }
        float ISitBird.BirdSpeed { get { return _speed; } }
        bool ISitBird.BirdOnPerch { get { return false; } }
        Player ISitBird.BirdOwner { get { return Player; } }
        /// <summary>
        /// Only the local player's raven decides and hears.
        /// </summary>
        bool ISitBird.BirdDecides { get { return Player != (UnityEngine.Object)null && ReferenceEquals(Player, global::Player.m_localPlayer); } }
        bool ISitBird.BirdHears { get { return Player != (UnityEngine.Object)null && ReferenceEquals(Player, global::Player.m_localPlayer); } }
        /// <summary>
        /// A quirk is reported only for the local player's raven.
        /// </summary>
        string ISitBird.BirdQuirk { get { if (Player == null || !ReferenceEquals(Player, global::Player.m_localPlayer)) return ""; Norov.Quirk q = Norov.QuirkOf(RavenSeat.On(Player, Munin)); return q == null ? "" : q.Id; } }
        // The owner's player ZDO; only when we own it if it is to be written.
        ZDO ISitBird.BirdZdo(bool write)
        {
            // A read takes any valid ZDO, but a write needs ownership.
            if (Player == null) return null;
            if (_ownerNv == null) _ownerNv = Player.GetComponent<ZNetView>();
            return _ownerNv != null && _ownerNv.IsValid() && (!write || _ownerNv.IsOwner()) ? _ownerNv.GetZDO() : null;
        }
        int ISitBird.BirdKey { get { return Munin ? SitNet.KeyM : SitNet.KeyH; } }
        /// <summary>
        /// The partner is the other raven only while it sits on the skeleton and is awake and not
        /// droopy.
        /// </summary>
        ISitBird ISitBird.BirdPartner { get {
            ShoulderLife o = Player != null ? Shoulder.LifeOf(Player, !Munin) : null;
            return o != null && o.SitNew && !o.Asleep && !o.Droopy ? (ISitBird)o : null; } }
        SitDirector ISitBird.BirdDir { get { return _sitDir; } }
        bool ISitBird.BirdHasClip(SitClip k) { return HasClip(k); }
        float ISitBird.BirdClipLength(int clip) { return ClipLength(clip); }
        void ISitBird.BirdPlay(SitRun r, float age) { SitPlay(r, age); }
        bool ISitBird.BirdMayDo() { return AnimDirector.MayIdle(this, AnimDirector.Idle.Doing); }
        void ISitBird.BirdDid(float seconds, bool reaction) { AnimDirector.DidIdle(this, reaction ? AnimDirector.Idle.React : AnimDirector.Idle.Doing, seconds); }
        // The local player's situation, as the sitting moods read it.
        void ISitBird.BirdMood(out bool alert, out bool drowsy)
        {
            // Alert in a fight or with a foe or boss near; drowsy when sleeping, or when away at
            // night or indoors.
            alert = Senses.Ready && (Senses.Fight || Senses.Foe != (UnityEngine.Object)null || Senses.Boss != (UnityEngine.Object)null);
            drowsy = Senses.Ready && (Senses.Sleeping || (Senses.Afk && (Senses.Night || Senses.Indoors)));
        }

        // Far ravens step their skeleton every third frame, each in its own slot.
        private int SitSlot { get { return (GetInstanceID() & 0x7fffffff) % 3; } }
        /// <summary>
        /// Sitting on the skeleton: the skeleton exists, is active and sitting, and the raven is
        /// neither flying nor landing.
        /// </summary>
        internal bool SitNew { get { return _skel != null && _skel.Active && _skel.Sitting && !_vanillaFly && !_landing; } }

        /// <summary>
        /// Status text for display.
        /// </summary>
        internal string SitInfo
        {
            get
            {
                if (!SitNew) return _vanillaFly ? Lang.T("у польоті") : Lang.T("аніматор гри");
                return Lang.F("сидить: {0}, {1}; тіло: нахил {2}°, вбік {3}°, просідає {4} см, крила {5}%, звик {6}%, змахів за хвилину {7}",
                    _skel.Now, _sitDir.Describe(), _sitBody.Pitch.ToString("0"), _sitBody.Roll.ToString("0"),
                    Mathf.RoundToInt(_sitBody.Dip * 100f), Mathf.RoundToInt(_sitBody.Balance * 100f), Mathf.RoundToInt(_sitBody.Used * 100f), _sitBody.JoltsPerMinute);
            }
        }

        // Hands the raven over to the riding skeleton once the game's animator is at its idle, and steps it.
        private void SitBase()
        {
            // Without a skeleton only the animator's speed is set: 0 when still, 0.5 when droopy,
            // and 1 otherwise.
            if (Skel == null)
            {
                if ((UnityEngine.Object)_anim != (UnityEngine.Object)null) _anim.speed = Still ? 0f : (Droopy ? 0.5f : 1f);
                return;
            }
            if (!_skel.Active)
            {
                // Handing the raven to the skeleton waits until the animator is in an idle clip.
                if (_anim.enabled && !AnimatorSits())
                {
                    _anim.speed = 1f;
                    return;
                }
                // With no sitting base, the skeleton takes none; a sitting skeleton taking over
                // from a running animator eases from the current pose.
                if (!_skel.Sitting) _skel.SetBase(null, 0.25f, 0f);
                else if (_anim.enabled) _skel.EaseFromNow(0.25f);
                _skel.Begin();
            }
            else if (!_skel.Sitting && !_landing) _skel.SetBase(null, BlendLand, 0f);
            // Playback rate, scaled by the director.
            float rate = (Still ? 0f : (Droopy ? 0.5f : 1f)) * _sitDir.RateMul;
            Player local = global::Player.m_localPlayer;
            // A raven far from the local player is drawn only every third frame, in its own slot.
            bool far = local != (UnityEngine.Object)null && !ReferenceEquals(Player, local) && (transform.position - local.transform.position).sqrMagnitude > SitSystem.FarMetres * SitSystem.FarMetres;
            _skel.Step(Time.deltaTime, rate, _skel.Visible && (!far || Time.frameCount % 3 == SitSlot));
        }

        private bool AnimatorSits()
        {
            // Sitting means initialized, not in transition, not tagged "away", and playing a clip
            // whose name contains "idle".
            if (!_anim.isInitialized || _anim.IsInTransition(0)) return false;
            AnimatorStateInfo st = _anim.GetCurrentAnimatorStateInfo(0);
            if (st.IsTag("away")) return false;
            AnimatorClipInfo[] clips = _anim.GetCurrentAnimatorClipInfo(0);
            return clips != null && clips.Length > 0 && (UnityEngine.Object)clips[0].clip != (UnityEngine.Object)null && clips[0].clip.name.ToLowerInvariant().Contains("idle");
        }

        /// <summary>
        /// On the skeleton the talk clip plays; otherwise the game's "talk" trigger is set.
        /// </summary>
        internal void Talk()
        {
            if (SitNew) _skel.Play(SitClip.Talk, SitSystem.TalkFadeIn);
            else if ((UnityEngine.Object)_anim != (UnityEngine.Object)null) _anim.SetTrigger("talk");
        }

        // Makes the raven on a component talk: our raven if there is one, else any animator there.
        internal static void TalkOn(Component c)
        {
            // Makes the raven on a component talk: this class's raven when one is found up the
            // hierarchy, otherwise any animator there.
            if ((UnityEngine.Object)c == null) return;
            ShoulderLife l = c.GetComponentInParent<ShoulderLife>();
            if (l != null) l.Talk();
            else
            {
                Animator a = c as Animator ?? c.GetComponentInChildren<Animator>();
                if ((UnityEngine.Object)a != (UnityEngine.Object)null) a.SetTrigger("talk");
            }
        }

        // How jumpy the raven is: calmer with level, scaled by its quirk.
        internal float Nerves { get {
            // The quirk's factor is polled once a second. Level 1 gives 1.35 and level 7 or above
            // gives 0.8, so level 4 gives 1.075, times the quirk.
            if (Time.time >= _norovNext) { _norovNext = Time.time + 1f; _norovNerves = Norov.NervesMul(Player, Munin, Level); }
            return Mathf.Lerp(1.35f, 0.8f, Mathf.Clamp01((Level - 1) / 6f)) * _norovNerves; } }

        // --- Beak: opened by the voice's loudness, by chatter at a foe, and by sitting templates ---
        internal static float HeadEaseHugin = 0.28f, HeadEaseMunin = 0.05f;
        /// <summary>
        /// HuginUpright is Hugin's backward lean and MuninHunch Munin's forward lean, in degrees.
        /// </summary>
        internal static float HuginUpright = 4f, MuninHunch = 8f;
        /// <summary>
        /// ClackOpen is the beak's opening per clack, and ClackEvery the average seconds between
        /// chatter bursts.
        /// </summary>
        internal static float ClackOpen = 22f, ClackEvery = 3.5f;
        private BoneTurn _jawB;
        private bool _jawLooked;
        private float _clackNext;
        private int _clackN;
        private float _norovNext;
        /// <summary>
        /// Degrees of beak per unit of voice loudness.
        /// </summary>
        internal static float SayOpen = 16f;
        private float[] _say;
        private float _sayAt, _sayRate;
        private bool _sayShut;

        /// <summary>
        /// Starts a voice's loudness curve, sampled perSecond times a second. A null curve marks a
        /// stop, so Clack still runs once more and puts the jaw back.
        /// </summary>
        internal void SayBeak(float[] loud, float perSecond)
        {
            _say = loud;
            _sayAt = Time.time;
            _sayRate = perSecond;
            if (loud == null) _sayShut = true;
        }

        // The voice's loudness now, as beak degrees; zero once it has run out.
        private float Said()
        {
            // The curve is read at the elapsed time times the rate. At 20 per second after 0.125
            // seconds that is index 2.5, halfway between entries 2 and 3.
            if (_say == null) return 0f;
            float at = (Time.time - _sayAt) * _sayRate;
            if (at >= _say.Length - 1)
            {
                _say = null;
                return 0f;
            }
            int i = (int)at;
            return Mathf.Lerp(_say[i], _say[i + 1], at - i) * SayOpen;
        }

        private void Clack(Vector3 right)
        {
            // The template's row 10 opens the beak, pulsed at the template's own rate when it has
            // one.
            float sitBeak = SitNew ? Mathf.Max(0f, SitRow(10)) : 0f;
            float beakHz = SitNew && _sitDir.Run != null ? _sitDir.Run.T.BeakHz : 0f;
            bool talking = _say != null || _sayShut;
            _sayShut = false;
            float said = Said();
            // Hugin's beak moves only for a template or a voice.
            if (!Munin && sitBeak <= 0.01f && !talking) return;
            if (!_jawLooked)
            {
                _jawLooked = true;
                foreach (Transform t in RavenBones.Of(transform, Munin))
                    if (t.name == "Jaw") { _jawB = new BoneTurn(t); break; }
            }
            if (_jawB == null) return;

            bool chatter = Munin && _foe != (UnityEngine.Object)null && !_foe.IsDead()
                        && !_foe.IsPlayer() && !Droopy && !AnimDirector.Busy(this);
            // Munin chatters at a live, non-player foe with 2 to 4 clacks of 0.11 seconds, every
            // 0.7 to 1.4 times ClackEvery over nerves.
            if (chatter && Time.time >= _clackNext) { _clackAt = Time.time; _clackN = UnityEngine.Random.Range(2, 5); _clackNext = Time.time + UnityEngine.Random.Range(0.7f, 1.4f) * ClackEvery / Nerves; }
            float t0 = Time.time - _clackAt, beat = 0.11f;
            _jawB.Begin();
            // Chatter comes before the voice, and the voice before the template.
            if (t0 < _clackN * beat) _jawB.Turn(Quaternion.AngleAxis(Mathf.Sin(t0 % beat / beat * Mathf.PI) * ClackOpen, right));
            else if (said > 0.01f) _jawB.Turn(Quaternion.AngleAxis(said, right));
            else if (sitBeak > 0.01f) _jawB.Turn(Quaternion.AngleAxis(sitBeak * (beakHz > 0f ? 0.55f + 0.45f * Mathf.Sin(Time.time * beakHz * Mathf.PI * 2f) : 1f), right));
            _jawB.End();
        }

        // Size, pace and length of a motion, varied a little per run and per raven.
        internal static float BalanceOut = 30f, BalanceUp = 8f, BalanceElbow = 18f;
        /// <summary>
        /// Settle hop depth and rise in metres, and the sideways step size.
        /// </summary>
        internal static float HopDip = 0.025f, HopUp = 0.04f;
        internal static float StepSize = 0.025f;
        /// <summary>
        /// Manner spreads: size by ±15%, pace by ±10%, with each raven's base pace.
        /// </summary>
        internal static float MannerSize = 0.15f, MannerPace = 0.1f, MuninPace = 1.12f, HuginPace = 0.92f;
        /// <summary>
        /// The outer leg's tuck angles.
        /// </summary>
        internal static float TuckHip = -80f, TuckKnee = 126f, TuckAnkle = -72f, TuckToes = 52f;
        /// <summary>
        /// Step time, leg angles for the lift, the dip in metres and the largest splay.
        /// </summary>
        internal static float StepSeconds = 0.9f, StepHip = -24f, StepKnee = 50f, StepAnkle = -32f, StepToes = 35f, StepDip = 0.004f, StepSplayMax = 35f;
        internal Vector3 PinNudge;
        private float _stepFrom, _stepTo, _stepNow;
        private float _twitchNext, _twitchDeg;
        private float _jumpFlapAt, _jumpFlapLen, _jumpUntil, _jumpCycles, _jumpStrength;

        /// <summary>
        /// Draws three values in order from the run's generator. For Munin, with amp 1 and a first
        /// draw giving 0.5, size is 1.075 × 1.08 ≈ 1.16. With a middle draw, pace is 1.12 and len
        /// is 1/1.12 ≈ 0.89.
        /// </summary>
        private void Manner(System.Random own, float amp, out float size, out float pace, out float len)
        {
            float p = Munin ? MuninPace : HuginPace;
            size = amp * (1f + MannerSize * (float)(own.NextDouble() * 2 - 1)) * (Munin ? 1.08f : 0.95f);
            pace = p * (1f + MannerPace * (float)(own.NextDouble() * 2 - 1));
            len = (1f + MannerPace * (float)(own.NextDouble() * 2 - 1)) / p;
        }

        /// <summary>
        /// The body's yaw while the sitting body is live, otherwise the value passed in.
        /// </summary>
        internal float SitYaw(float now)
        {
            return SitNew && _sitBody.Live ? _sitBody.Yaw : now;
        }

        // --- Sitting posture: the body's own lean and roll on the shoulder ---
        private void SitLean()
        {
            // Steps the sitting body with the owner's position and heading, then tips the raven by
            // the body's pitch and roll around its yaw.
            if ((UnityEngine.Object)Player == (UnityEngine.Object)null) return;
            Vector3 facing = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up);
            if (facing.sqrMagnitude < 0.0001f) return;
            facing.Normalize();
            _sitBody.Step(Player.transform.position, Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg, Time.deltaTime, Munin, Level, Asleep);
            Quaternion rot = Quaternion.Euler(0f, _sitBody.Yaw, 0f);
            transform.rotation = Quaternion.AngleAxis(_sitBody.Pitch, rot * Vector3.right) * Quaternion.AngleAxis(_sitBody.Roll, rot * Vector3.forward) * transform.rotation;
        }

        /// <summary>
        /// Plans a flap for a jolt of the body. At strength 1, Munin's flap lasts 0.9 seconds
        /// (±15%) with 2.6 cycles; at 0 it is 0.25 seconds with 1.1 cycles.
        /// </summary>
        private void JoltWings(float strength)
        {
            // Munin reacts quickly and beats hard; Hugin a shade later with a lighter flap.
            _jumpFlapAt = Time.time + (Munin ? UnityEngine.Random.Range(0.02f, 0.12f) : UnityEngine.Random.Range(0f, 0.08f));
            _jumpFlapLen = Mathf.Lerp(0.25f, Munin ? 0.9f : 0.6f, strength) * UnityEngine.Random.Range(0.85f, 1.15f);
            _jumpCycles = Mathf.Lerp(1.1f, Munin ? 2.6f : 2f, strength);
            _jumpStrength = Mathf.Lerp(0.5f, Munin ? 1.05f : 0.9f, strength);
        }

        // --- Flight: neck, head and tail over the flying clip ---
        internal static float FlyLookYaw = 60f, FlyLookPitch = 35f;
        /// <summary>
        /// Flight glance timing and the current and wanted head angles.
        /// </summary>
        private float _flLookNext, _flYaw, _flPitch, _flWantYaw, _flWantPitch;
        private Character _flFoe;
        private bool _flAtOwner;

        /// <summary>
        /// A glance in flight, at a foe or at the owner. It is skipped for ravens more than 50
        /// metres from the local player.
        /// </summary>
        private void FlightLook(Quaternion facing, float upright)
        {
            Player local = global::Player.m_localPlayer;
            if ((UnityEngine.Object)Player == (UnityEngine.Object)null || (!ReferenceEquals(Player, local) && local != (UnityEngine.Object)null && (transform.position - local.transform.position).sqrMagnitude > 2500f)) return;
            if (_flyClock >= _flLookNext || _flLookNext - _flyClock > 10f)
            {
                // A new pick every 0.6 to 1.6 seconds for Munin and 1.5 to 3.5 for Hugin, over
                // nerves. A next time more than 10 seconds ahead is also replaced.
                _flLookNext = _flyClock + (Munin ? UnityEngine.Random.Range(0.6f, 1.6f) : UnityEngine.Random.Range(1.5f, 3.5f)) / Nerves;
                // Only the local player's raven watches a foe, 70% of the time. Otherwise it looks
                // at the owner 35% of the time, or in a random direction.
                _flFoe = ReferenceEquals(Player, local) && Senses.Ready && Senses.Foe != (UnityEngine.Object)null && UnityEngine.Random.value < 0.7f ? Senses.Foe : null;
                _flAtOwner = _flFoe == (UnityEngine.Object)null && UnityEngine.Random.value < 0.35f;
                if (_flFoe == (UnityEngine.Object)null && !_flAtOwner) { _flWantYaw = UnityEngine.Random.Range(-45f, 45f); _flWantPitch = UnityEngine.Random.Range(0f, 30f); }
            }
            Vector3 at = Vector3.zero; bool got = false;
            if (_flFoe != (UnityEngine.Object)null && !_flFoe.IsDead()) { at = Body.Center(_flFoe); got = true; }
            else if (_flAtOwner) { at = Player.GetHeadPoint(); got = true; }
            if (got)
            {
                // The target in the bird's own axes gives the yaw and pitch.
                Vector3 d = Quaternion.Inverse(facing) * (at - _head.position);   // bird's own axes
                if (d.sqrMagnitude > 0.01f) { _flWantYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; _flWantPitch = -Mathf.Asin(Mathf.Clamp(d.normalized.y, -1f, 1f)) * Mathf.Rad2Deg; }
            }
            // The look eases with a time constant of 0.08 seconds for Munin and 0.3 for Hugin,
            // over nerves, and shrinks as the bird leaves upright.
            float k = 1f - Mathf.Exp(-Dt / Mathf.Max(0.02f, (Munin ? 0.08f : 0.3f) / Nerves));
            _flYaw = Mathf.Lerp(_flYaw, Mathf.Clamp(_flWantYaw, -FlyLookYaw, FlyLookYaw) * upright, k);
            _flPitch = Mathf.Lerp(_flPitch, Mathf.Clamp(_flWantPitch, -FlyLookPitch, FlyLookPitch) * upright, k);
            _head.rotation = RavenHead.Limit(Quaternion.AngleAxis(_flYaw, facing * Vector3.up) * Quaternion.AngleAxis(_flPitch, facing * Vector3.right), facing * Vector3.up) * _head.rotation;
        }

        private void FlightSmall()
        {
            // Neck, head and tail over the flying clip, following roll, climb, thrust, dive and
            // the wingbeat.
            Quaternion facing = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 fwd = facing * Vector3.forward;
            Vector3 up = facing * Vector3.up;
            Vector3 body = Vector3.ProjectOnPlane(Vector3.up, fwd);
            Vector3 bu = Vector3.ProjectOnPlane(up, fwd);
            if (body.sqrMagnitude < 0.0001f || bu.sqrMagnitude < 0.0001f) return;
            float roll = Vector3.SignedAngle(body, bu, fwd);
            // Upright is 1 for a level bird. It falls to 0 as up tips toward horizontal or the
            // nose points near straight up or down; up.y of 0.45 with a level nose gives 0.5.
            float upright = Mathf.Clamp01((up.y - 0.2f) / 0.5f) * Mathf.Clamp01((0.95f - Mathf.Abs(fwd.y)) / 0.25f);
            roll = Mathf.Clamp(roll, -60f, 60f) * upright;
            if (!_smallFound) FindSmall();
            float x = WingKeys.KeyX(_flyT - Mathf.Floor(_flyT));
            // One cosine per loop of key positions: 1 at key 0 and -1 at key 5.
            float wing = Mathf.Cos(Mathf.PI * Mathf.Repeat(x, 10f) / 5f);
            float climb = Mathf.Clamp(Flight.Climb, -1f, 1f), thrust = Mathf.Clamp(Flight.Thrust, -1f, 1f);
            float effort = Mathf.Clamp01(Flight.Effort), dive = Mathf.Clamp01(Flight.Dive);
            // Body pitch from climb, thrust, dive and the beat, within ±9 degrees. In level flight
            // with no effort and the wing at 1, it is 2.2 degrees.
            float bodyPitch = Mathf.Clamp(-climb * 2.2f + thrust * 1.5f + dive * 2.5f + wing * (2.2f + effort * 2.4f), -9f, 9f);
            float dt = Dt;
            float wantNeck = -bodyPitch * 0.42f + Mathf.Cos(Mathf.PI * Mathf.Repeat(x - 1.4f, 10f) / 5f) * (0.8f + effort * 0.8f);
            // The neck eases against the body's pitch, with a beat of its own.
            _flightNeckPitch = Mathf.Lerp(_flightNeckPitch, wantNeck, 1f - Mathf.Exp(-dt * 4f));
            if (_breathB != null)
            {
                _breathB.Begin();
                _breathB.Turn(Quaternion.AngleAxis(bodyPitch, facing * Vector3.right) * Quaternion.AngleAxis(Mathf.Clamp(roll * 0.08f, -3f, 3f), fwd));
                _breathB.End();
            }
            if (_neckRootB != null)
            {
                _neckRootB.Begin();
                _neckRootB.Turn(Quaternion.AngleAxis(_flightNeckPitch, facing * Vector3.right) * Quaternion.AngleAxis(Mathf.Clamp(-roll * 0.18f, -5f, 5f), fwd));
                _neckRootB.End();
            }
            if ((UnityEngine.Object)_head != (UnityEngine.Object)null)
            {
                _head.rotation = RavenHead.Limit(Quaternion.AngleAxis(-roll * HeadLevel, fwd) * Quaternion.AngleAxis(-bodyPitch * 0.42f, facing * Vector3.right), facing * Vector3.up) * _head.rotation;
                if (!Hovering) FlightLook(facing, upright);   // while hovering Nod does the looking
            }
            if (_tailB != null && _tailB.T != (UnityEngine.Object)null)
            {
                // The fan takes the largest of flare, braking, hover at 0.6, and landing at 1.
                float fan = Mathf.Clamp01(Mathf.Max(Flare, -thrust * 0.8f, Hovering ? 0.6f : 0f, Landing ? 1f : 0)), want = Mathf.Clamp(-roll * TailRudder, -TailFlyMax, TailFlyMax);
                float wantTwist = Mathf.Clamp(-roll * TailTwist, -TailFlyMax, TailFlyMax) * upright;
                float wantPitch = Mathf.Clamp(-bodyPitch * 0.65f - thrust * 2f + fan * TailBrake - dive * TailDive + wing * TailFlick * (1f - dive), -TailFlyMax, TailFlyMax);
                float ke = 1f - Mathf.Exp(-dt * TailEase);
                _tYaw = Mathf.Lerp(_tYaw, want, ke);
                _tTwist = Mathf.Lerp(_tTwist, wantTwist, ke);
                _tPitch = Mathf.Lerp(_tPitch, wantPitch, ke);
                _tFan = Mathf.Lerp(_tFan, Mathf.Clamp01(fan * 1.1f + Mathf.Abs(roll) / 60f * 0.4f - dive), 1f - Mathf.Exp(-dt * TailFanEase));
                _tailB.Begin();
                _tailB.Turn(Quaternion.AngleAxis(_tYaw, up) * Quaternion.AngleAxis(_tTwist, fwd) * Quaternion.AngleAxis(_tPitch, facing * Vector3.right));
                _tailB.End();
                TailFan(_tFan);
            }
        }

        // Both wings opened out and up against the air, by the flight's flare.
        private void FlareWings()
        {
            // Does nothing below a flare of 0.01; otherwise both shoulders turn by the flare on
            // top of the clip's pose.
            if (Flare <= 0.01f) return;
            Quaternion facing = transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 fwd = facing * Vector3.forward, up = facing * Vector3.up;
            float o = FlareOut * Flare, u = FlareUp * Flare;
            if (_left != null && _left.A.T != (UnityEngine.Object)null) _left.A.T.rotation = Quaternion.AngleAxis(-u, fwd) * Quaternion.AngleAxis(o, up) * _left.A.T.rotation;
            if (_right != null && _right.A.T != (UnityEngine.Object)null) _right.A.T.rotation = Quaternion.AngleAxis(u, fwd) * Quaternion.AngleAxis(-o, up) * _right.A.T.rotation;
        }

        // --- Our own wing beat ---
        internal static float StrokeLagElbow = 0.7f, StrokeLagHand = 1.3f, StrokeFlexElbow = 0.35f, StrokeFlexHand = 0.45f;
        /// <summary>
        /// The wing's own stroke shape: lags and flexes for elbow and hand, the upstroke fold, the
        /// sweep and the twist.
        /// </summary>
        internal static float StrokeFoldElbow = 22f, StrokeFoldHand = 26f, StrokeSweep = 12f, StrokeTwist = 14f, StrokeTwistSign = 1f;
        private float _ph, _amp, _skew;
        private int _strokeMode;
        /// <summary>
        /// ElbowFollow and HandFollow scale the easing chain, and WristBend bends the hand with the
        /// outer reach. PoseBackMax and StrokeBackMax bound the random trims.
        /// </summary>
        internal static float ElbowFollow = 0.55f, HandFollow = 0.45f, WristBend = 0.4f, PoseBackMax = 0.35f, StrokeBackMax = 12f;
        private float _poseBack, _strokeBack;
        private bool _poseOpen;
        private float _elbowB, _elbowC, _outC, _inElbowB, _inElbowC, _inOutC;
        private bool _lookOn;
        private float _lookYaw, _lookPitch;
        private float _ampL = 1f, _ampR = 1f;
        /// <summary>
        /// Strokes per second, kept from the last nonzero rate.
        /// </summary>
        private float _strokeHz = 3f;                     // strokes per second

        /// <summary>
        /// Advances the beat phase and amplitude. A mode change from near rest restarts the beat.
        /// </summary>
        private void Stroke(float hz, float amp, int mode, float k)
        {
            if (mode != _strokeMode)
            {
                // A beat starting from rest begins on the downbeat, with slightly uneven wings.
                if (mode != 0 && _amp < 3f)
                {
                    // Phase π/2 puts the shoulder at its highest, and the engine's phase goes to
                    // the first stroke top. The wings get a skew of ±0.12 radians, amplitudes
                    // within ±6%, and a random back-sweep.
                    _ph = Mathf.PI / 2f;
                    _shT = StrokeTops != null && StrokeTops.Length > 0 ? StrokeTops[0] : 0f;
                    _skew = UnityEngine.Random.Range(-0.12f, 0.12f);
                    _ampL = UnityEngine.Random.Range(0.94f, 1.06f);
                    _ampR = UnityEngine.Random.Range(0.94f, 1.06f);
                    _strokeBack = UnityEngine.Random.Range(0f, StrokeBackMax);
                }
                _strokeMode = mode;
            }
            if (hz > 0f) _strokeHz = hz;
            // The phase turns at _strokeHz cycles a second.
            _ph = Mathf.Repeat(_ph + Time.deltaTime * _strokeHz * Mathf.PI * 2f, Mathf.PI * 2f);
            // Jump beats take the amplitude at once, so their swell is not smoothed away.
            _amp = Mathf.Lerp(_amp, amp, mode == 3 ? 1f : k);
        }

        /// <summary>
        /// Poses one wing: the held angles, plus the beat. side is +1 for the left and -1 for the
        /// right, mirroring every angle.
        /// </summary>
        private void PoseWing(Wing w, float side, Vector3 fwd, bool inner)
        {
            if (w == null) return;
            float o = _out + (inner ? _inOut : 0f);
            float u = _up + (inner ? _inUp : 0f);
            float e = _elbowB + (inner ? _inElbowB : 0f);
            float ce = _elbowC + (inner ? _inElbowC : 0f);
            float co = _outC + (inner ? _inOutC : 0f);
            float amp = _amp * (side > 0f ? _ampL : _ampR);
            float ph = _ph + (side > 0f ? _skew : -_skew);
            bool stroking = amp > 0.3f;
            // With all angles under 0.2 degrees and no beat, the bones are only put back to their
            // bases.
            bool idle = Mathf.Abs(o) < 0.2f && Mathf.Abs(u) < 0.2f && Mathf.Abs(e) < 0.2f && Mathf.Abs(ce) < 0.2f && Mathf.Abs(co) < 0.2f && !stroking;

            w.A.Begin();
            if (w.B != null) w.B.Begin();
            if (w.C != null) w.C.Begin();
            if (!idle)
            {
                float sweep = 0f, stroke = 0f, elFlex = 0f, wrFlex = 0f, elFold = 0f, wrFold = 0f, twist = 0f;
                if (stroking)
                {
                    // Up and down at the shoulder, sweeping forward and back, the elbow and hand lagging and folding on the upstroke.
                    float depth = Mathf.Clamp(amp / Mathf.Max(1f, FlapBeat), 0f, 1.6f);
                    // The depth scales the sweep and folds, and is 1 at FlapBeat. The shoulder
                    // beats as sin(ph) times the amplitude, sweeping back and forth a quarter turn
                    // later.
                    stroke = Mathf.Sin(ph) * amp;
                    sweep = -Mathf.Cos(ph) * StrokeSweep * depth;
                    elFlex = Mathf.Sin(ph - StrokeLagElbow) * amp * StrokeFlexElbow;
                    wrFlex = Mathf.Sin(ph - StrokeLagHand) * amp * StrokeFlexHand;
                    // The fold shows on one half of the beat and peaks just after the top; the
                    // twist is only on the other half.
                    float fold = Mathf.Max(0f, Mathf.Cos(ph - 0.35f));
                    elFold = fold * fold * StrokeFoldElbow * depth;
                    wrFold = fold * fold * StrokeFoldHand * depth;
                    twist = Mathf.Min(0f, Mathf.Cos(ph - 0.2f)) * StrokeTwist * depth;
                }
                // Up about the raven's forward, then out about world up.
                Quaternion show = Quaternion.AngleAxis(-side * (u + stroke), fwd)
                                * Quaternion.AngleAxis(side * (o + sweep), Vector3.up);
                w.A.Turn(show);
                Vector3 shFwd = show * fwd;
                Vector3 shUp = show * Vector3.up;
                if (w.B != null)
                {
                    // The elbow bends by the eased elbow angle, then flexes and folds about the
                    // shoulder's turned axes while beating.
                    w.B.Turn(Quaternion.AngleAxis(side * e, Vector3.up));
                    if (stroking) w.B.Turn(Quaternion.AngleAxis(-side * elFlex, shFwd) * Quaternion.AngleAxis(-side * elFold, shUp));
                }
                if (w.C != null)
                {
                    // The hand bends by the hand-level elbow less the outer reach times WristBend.
                    w.C.Turn(Quaternion.AngleAxis(side * (ce * 0.6f - co * WristBend), Vector3.up));
                    if (stroking)
                    {
                        // The hand twists about the line from the elbow to the wrist.
                        Vector3 axis = w.B != null && w.B.T != (UnityEngine.Object)null ? w.C.T.position - w.B.T.position : Vector3.zero;
                        // The hand twists about the elbow-to-wrist line when that line exists.
                        Quaternion line = axis.sqrMagnitude > 1e-6f ? Quaternion.AngleAxis(side * twist * StrokeTwistSign, axis.normalized) : Quaternion.identity;
                        w.C.Turn(line * Quaternion.AngleAxis(-side * wrFlex, shFwd) * Quaternion.AngleAxis(-side * wrFold, shUp));
                    }
                }
            }
            w.A.End();
            if (w.B != null) w.B.End();
            if (w.C != null) w.C.End();
        }

        // --- Turning toward the nearest thing: a foe, something of interest, or a random glance ---
        private Quaternion Turn(Vector3 fwd, Vector3 right)
        {
            // Looks at a live foe's eye, or at a point 0.3 m above a thing. Otherwise it makes a
            // random glance between pauses.
            Vector3 target = Vector3.zero;
            bool have = false;
            if (_foe != (UnityEngine.Object)null && !_foe.IsDead()) { target = Body.Eye(_foe); have = true; }
            else if (_thing != (UnityEngine.Object)null) { target = _thing.position + Vector3.up * 0.3f; have = true; }

            float yaw, pitch;
            if (have)
            {
                Vector3 to = target - _head.position;
                // Too close to aim at: no look.
                if (to.sqrMagnitude < 0.01f) { _lookOn = false; return Quaternion.identity; }
                Vector3 flat = Vector3.ProjectOnPlane(to, Vector3.up);
                yaw = flat.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(fwd, flat, Vector3.up) : 0f;
                pitch = -Mathf.Asin(Mathf.Clamp(to.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            }
            else
            {
                if (Time.time >= _nextGlance)
                {
                    _glanceYaw = UnityEngine.Random.Range(-75f, 75f); _glancePitch = UnityEngine.Random.Range(-15f, 30f);
                    // A glance lasts 2.5 to 5 seconds for Hugin and 0.25 to 0.8 for Munin.
                    _glanceUntil = Time.time + (Munin ? UnityEngine.Random.Range(0.25f, 0.8f) : UnityEngine.Random.Range(2.5f, 5f));
                    // The next glance waits 3 to 8 seconds, times 2 for Hugin and 0.35 for Munin,
                    // over nerves and, when sitting, times the director's glance factor.
                    _nextGlance = _glanceUntil + UnityEngine.Random.Range(3f, 8f) * (Munin ? 0.35f : 2f) / Nerves
                        * (SitNew ? _sitDir.GlanceMul : 1f);
                }
                // Between glances the head looks straight ahead.
                if (Time.time >= _glanceUntil) { _lookOn = false; return Quaternion.identity; }
                yaw = _glanceYaw; pitch = _glancePitch;
            }
            yaw = Mathf.Clamp(yaw, -75f, 75f); pitch = Mathf.Clamp(pitch, -35f, 35f);
            // The look is stored so the director can share it.
            _lookOn = true; _lookYaw = yaw; _lookPitch = pitch;
            return Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, right);
        }
        /// <summary>
        /// The head's look after the saccade or ease, with its middle step for the sleeping ease.
        /// </summary>
        private Quaternion _look = Quaternion.identity;
        private Quaternion _lookMid = Quaternion.identity;

        // A point to look at, worked out the way Turn works out a foe; too close is identity.
        private Quaternion LookAt(Vector3 at, Vector3 fwd, Vector3 right)
        {
            // Closer than 2 cm is identity. Yaw is clamped to ±75 degrees and pitch to -35..50.
            Vector3 to = at - _head.position;
            if (to.sqrMagnitude < 0.0004f) return Quaternion.identity;
            Vector3 flat = Vector3.ProjectOnPlane(to, Vector3.up);
            float yaw = Mathf.Clamp(flat.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(fwd, flat, Vector3.up) : 0f, -75f, 75f);
            float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(to.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, -35f, 50f);
            return Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, right);
        }

        /// <summary>
        /// The sitting look. The template's look blends in by its weight, then the doze and mood
        /// are laid on top.
        /// </summary>
        private Quaternion SitLook(Vector3 fwd, Vector3 right)
        {
            ShoulderLife o;
            Quaternion lo;
            // The local player's raven works its look out and shares it through the director; a
            // remote raven takes the shared look.
            if (ReferenceEquals(Player, global::Player.m_localPlayer))
            {
                lo = Turn(fwd, right);
                _sitDir.SetLook(_lookOn, _lookYaw, _lookPitch);
            }
            else lo = _sitDir.LookOn ? Quaternion.AngleAxis(_sitDir.LookYaw, Vector3.up) * Quaternion.AngleAxis(_sitDir.LookPitch, right) : Quaternion.identity;

            // The sitting template's own look blends in by weight, then the mood on top of it.
            SitRun r = _sitDir.Run;
            float w = r != null ? _sitDir.ActW : 0f;
            // Look kinds: 1 the owner's head, 2 a point 0.55 m ahead of the owner and 0.95 m up, 3
            // the other raven's head, 4 the point mirrored away from it through this head.
            if (w > 0.001f && r.T.Look == 1) lo = Quaternion.Slerp(lo, LookAt(Player.GetHeadPoint(), fwd, right), w);
            else if (w > 0.001f && r.T.Look == 2) lo = Quaternion.Slerp(lo, LookAt(Player.transform.position + fwd * 0.55f + Vector3.up * 0.95f, fwd, right), w);
            else if (w > 0.001f && r.T.Look >= 3)
            {
                o = Shoulder.LifeOf(Player, !Munin);
                if (o != (UnityEngine.Object)null)
                {
                    Vector3 at = o.HeadPoint;
                    if (r.T.Look == 4) at = _head.position * 2f - at;
                    lo = Quaternion.Slerp(lo, LookAt(at, fwd, right), w);
                }
            }
            // Dozing pulls the look toward straight ahead.
            if (_sitDir.Doze > 0.001f) lo = Quaternion.Slerp(lo, Quaternion.identity, _sitDir.Doze);
            float pitch = _sitDir.MoodHeadPitch;
            // A mood turns the head away from the look by up to 10 degrees, scaled by the
            // director's third mood weight.
            float turn = _sitDir.LookOn ? -Mathf.Sign(_sitDir.LookYaw) * 10f * _sitDir.MoodW[2] : 0f;
            lo = lo * Quaternion.AngleAxis(pitch, right);
            if (Mathf.Abs(turn) > 0.01f) lo = Quaternion.AngleAxis(turn, lo * fwd) * lo;
            return lo;
        }

        // What to look at: a boss, a foe, a victim, a bubble, a perk, the hovered object, or the nearest other player.
        private ZDOID _bossSeen = ZDOID.None;

        /// <summary>
        /// Picks the one thing to watch, in order: a boss, a foe, a victim, a bubble, then for the
        /// local player a perk or a hovered object within 8 m, and lastly the nearest other player
        /// within PlayerRange.
        /// </summary>
        private void Search()
        {
            _foe = null;
            _thing = null;
            Vector3 pos = Player.transform.position;
            Character boss = null;
            Character foe = null;
            // The local player's raven reads the local senses, and a remote raven asks SitSense
            // around its owner.
            if (ReferenceEquals(Player, global::Player.m_localPlayer))
            {
                boss = Senses.Boss;
                foe = Senses.Foe;
                if (boss != null && boss.IsDead()) boss = null;
                if (foe != null && foe.IsDead()) foe = null;
            }
            else SitSense.Around(Player, out boss, out foe);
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
            Character victim = Victim.LookFor(Player, Munin);
            if (victim != null)
            {
                _foe = victim;
                return;
            }
            Transform bubble = CrossBubble.LookFor(Player, Munin);
            if (bubble != null)
            {
                _thing = bubble;
                return;
            }
            if (ReferenceEquals(Player, global::Player.m_localPlayer))
            {
                Transform perk = PerkFx.LookFor(Munin);
                if (perk != null)
                {
                    _thing = perk;
                    return;
                }
                GameObject hover = Player.GetHoverObject();
                if (hover != null && Vector3.Distance(hover.transform.position, pos) < 8f)
                {
                    _thing = hover.transform;
                    return;
                }
            }
            Player nearest = null;
            float best = PlayerRange;
            // Finds the nearest player other than the owner within PlayerRange.
            foreach (Player other in global::Player.GetAllPlayers())
            {
                if (other == null || other == Player) continue;
                float d = Vector3.Distance(other.transform.position, pos);
                if (d < best)
                {
                    best = d;
                    nearest = other;
                }
            }
            if (nearest != null) _foe = nearest;
        }

        // A new boss in sight: the sitting events hear of it and both ravens caw.
        private void SawBoss(Character boss)
        {
            // Only the local player's raven reacts, and only once for each boss ZDO.
            if (!ReferenceEquals(Player, global::Player.m_localPlayer) || boss.GetZDOID() == _bossSeen) return;
            _bossSeen = boss.GetZDOID();
            SitEvents.Raise(SitEv.Boss, false);
            CawAll(Munin ? 0.8f : 1.15f, 0.9f);
        }

        // The owner was hurt: a flap now and then, and a caw for a real blow.
        internal static float BlowShare = 0.03f, BlowFlapEvery = 3f, BlowCawEvery = 12f, TrickleFlapEvery = 15f;

        /// <summary>
        /// Reacts to the owner losing health. A blow is at least BlowShare of max health, so 6 out
        /// of 200. On the sitting skeleton a blow raises the Hurt event in place of a flap. A
        /// trickle flaps at most every 15 seconds, and a blow without the skeleton every 3. A blow
        /// caws at most every 12 seconds.
        /// </summary>
        internal void Hurt(float lost, float maxHealth)
        {
            if (Level <= 0) return;
            bool blow = lost >= maxHealth * BlowShare;
            if (blow && SitNew) SitEvents.Raise(SitEv.Hurt, false);
            if (Time.time >= _nextStartle && (!blow || !SitNew))
            {
                _nextStartle = Time.time + (blow ? BlowFlapEvery : TrickleFlapEvery);
                Flap(1f);
            }
            if (!blow || Time.time < _nextCaw) return;
            _nextCaw = Time.time + BlowCawEvery;
            CawAll(Munin ? 0.85f : 1.35f, Munin ? 0.55f : 0.4f);
        }

        /// <summary>
        /// Opens the beak and plays the caw.
        /// </summary>
        private void Caw(float pitch, float volume)
        {
            Talk();
            if (Player != null) ScreamFx.Caw(Player, Munin, pitch, volume);
        }

        /// <summary>
        /// With an owner, ScreamFx plays the caw for both ravens; without one, only this beak
        /// talks.
        /// </summary>
        private void CawAll(float pitch, float volume)
        {
            if (Player != null)
            {
                ScreamFx.CawAll(Player, Munin, pitch, volume);
                return;
            }
            Talk();
        }

        /// <summary>
        /// Logs every child bone's name once per session.
        /// </summary>
        private void LogBones()
        {
            if (_bonesLogged || Plugin.Instance == null) return;
            _bonesLogged = true;
            StringBuilder list = new StringBuilder("Shoulder raven bones (head: " + (_head != null ? _head.name : "not found") + "):");
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) list.Append(' ').Append(t.name);
            Plugin.Instance.Log(list.ToString());
        }

        /// <summary>
        /// The head's saccade stepper, the sitting director and the sitting body, owned by this
        /// raven.
        /// </summary>
        private readonly Saccade _sac = new Saccade();
        private readonly SitDirector _sitDir = new SitDirector();
        private float _clackAt = -10f;
        private float _norovNerves = 1f;
        /// <summary>
        /// The current step's own length and lift; the hop, step, twitch and jump times start in
        /// the past, so nothing plays at setup.
        /// </summary>
        private float _stepLen = 0.9f, _stepLift = 1f;    // the current step's own time and lift
        private float _hopAt = -10f;
        private float _stepAt = -10f;
        private float _twitchAt = -10f;
        private float _jumpStarted = -1f;
        private readonly SitBody _sitBody = new SitBody();

        /// <summary>
        /// A wing's wing1, wing2 and wing3 bones. FindWing always sets A.
        /// </summary>
        private sealed class Wing
        {
            public BoneTurn A, B, C;
        }

        /// <summary>
        /// A gift pose in degrees, as stored in Poses.
        /// </summary>
        internal sealed class GiftPose
        {
            public float Out, Up, Elbow, InOut, InUp, InElbow, Shake;

            public GiftPose(float o, float u, float e, float io, float iu, float ie, float shake)
            {
                Out = o; Up = u; Elbow = e; InOut = io; InUp = iu; InElbow = ie; Shake = shake;
            }
        }

        // A bone turned on top of whatever the animation wrote this frame; if nothing wrote it, it starts from its base again.
        private sealed class BoneTurn
        {
            /// <summary>
            /// The bone being turned; each method does nothing when it is null.
            /// </summary>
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
                if (T == null) return;
                Quaternion cur = T.localRotation;
                // If the bone still holds the last rotation written here, the animation did not
                // write it this frame, so it is put back to its base. Otherwise its current pose
                // becomes the base.
                if (_wrote && Quaternion.Angle(cur, _written) < 0.01f) cur = _base;
                _base = cur;
                T.localRotation = cur;
            }

            /// <summary>
            /// Applies a world-space turn on top of the current rotation.
            /// </summary>
            public void Turn(Quaternion world)
            {
                if (T != null) T.rotation = world * T.rotation;
            }

            /// <summary>
            /// Records the rotation written here, for the next Begin to compare against.
            /// </summary>
            public void End()
            {
                if (T == null) return;
                _written = T.localRotation;
                _wrote = true;
            }
        }

        private sealed class LegBone { public BoneTurn B; public int Kind; public bool Left; }   // 0 hip, 1 knee, 2 ankle, 3 toe, 4 back toe
    }
}
