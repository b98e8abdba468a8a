/*
 * Runs a timed flight gift for the local player as a state machine over Phase: Start enters Lift,
 * Motion replaces gravity each step and moves the phase to Fly, Ground or None, and Tick runs each
 * frame for timeouts, raven escorts and flourish clips. The end time is kept on the shared world
 * clock, while phase timers use local Time.time. Touch sets the rider down with the gift still
 * running, Leap lifts again from there, and Land ends the flight, clearing tags, the network flag
 * and escorts. All state is static, so one flight runs at a time. The effect handlers are tied to
 * RPC names in Register and sent with those names through Broadcast.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Odin God's Wings: rise, drift sideways, settle (feather per toggle).
    internal static class OdinWings
    {
        /// <summary>
        /// Seconds and SecondsTop are the two ends passed to Trust.LerpFrom in Duration, before
        /// GiftUp scaling.
        /// </summary>
        internal static float Seconds = 75, SecondsTop = 120;
        /// <summary>
        /// Speed is the horizontal cruise target in units per second. ClimbSpeed is the vertical
        /// target while Jump or Crouch is held in Fly, and Surge also divides by it to scale
        /// vertical speed.
        /// </summary>
        internal static float Speed = 13f, ClimbSpeed = 7f;
        /// <summary>
        /// SinkSlow and SinkFast bound the descent rate during Sink; SinkEase is how fast vertical
        /// velocity moves toward that rate.
        /// </summary>
        internal static float SinkSlow = 1.1f, SinkEase = 3f;
        /// <summary>
        /// During Sink the descent is planned to reach the ground in SinkSeconds minus the time
        /// already sunk, but never in less than SinkLast seconds.
        /// </summary>
        internal static float SinkSeconds = 10f, SinkLast = 1.5f, SinkFast = 8f;
        /// <summary>
        /// Accel applies when horizontal speed must grow, Decel when it must shrink, and ClimbAccel
        /// is the vertical rate in Fly.
        /// </summary>
        internal static float Accel = 9f, Decel = 6f, ClimbAccel = 12f;
        /// <summary>
        /// SurgeTop is the extra speed fraction at full surge (+65%). SurgeBuild and SurgeFade are
        /// the seconds to fill or empty it. SurgeTurn is the allowed angle in degrees between input
        /// and travel, and SurgeTurnBleed is the drain per 90 degrees beyond that angle.
        /// </summary>
        internal static float SurgeTop = 0.65f, SurgeBuild = 7f, SurgeFade = 2.5f, SurgeTurn = 35f, SurgeTurnBleed = 1.2f;
        /// <summary>
        /// Descending at ClimbSpeed adds 1/SurgeDive per second to the surge; climbing at
        /// ClimbSpeed removes 1/SurgeClimb per second.
        /// </summary>
        internal static float SurgeDive = 4f, SurgeClimb = 6f;
        /// <summary>
        /// The brake clip needs horizontal speed of at least BrakeFrom × Speed (15.6 with the
        /// defaults), and at least BrakePause seconds between plays.
        /// </summary>
        internal static float BrakeFrom = 1.2f, BrakePause = 4f;
        /// <summary>
        /// Lift's climb target starts at 2 × LiftHeight / LiftSeconds and falls linearly to zero,
        /// so it covers LiftHeight. LiftAccel is the vertical rate toward that target. MaxHeight is
        /// the ceiling above ground or water.
        /// </summary>
        internal static float LiftHeight = 5.5f, LiftSeconds = 1.25f, LiftAccel = 60f, MaxHeight = 40f;
        /// <summary>
        /// Limits for SmoothDampAngle: a maximum turn speed in degrees per second and a smoothing
        /// time. The aiming pair turns faster.
        /// </summary>
        internal static float TurnRate = 140f, TurnEase = 0.35f, AimTurnRate = 540f, AimTurnEase = 0.12f;
        /// <summary>
        /// MuninAfter is the delay before the second raven is sent. LiftAfter is the hover before
        /// rising. TakeoffFade is the blend time of the takeoff clip.
        /// </summary>
        internal static float MuninAfter = 0.4f, LiftAfter = 0.32f, TakeoffFade = 0.3f;
        /// <summary>
        /// Flourish clips come at random gaps between FlourishMin and FlourishMax seconds;
        /// SafeAfter is the fall protection left after landing.
        /// </summary>
        internal static float FlourishMin = 7f, FlourishMax = 14f, SafeAfter = 3f;
        /// <summary>
        /// Takes the gift's unlock level and interpolates between Seconds and SecondsTop with it.
        /// The result is scaled by GiftUp.Power for the same gift and rounded by Trust.RoundTime.
        /// </summary>
        internal static float Duration()
        {
            int top = RavenAbilities.UnlockLevel(RavenAbilities.Find("hflight"));
            float full = Trust.LerpFrom(false, top, OdinWings.Seconds, OdinWings.SecondsTop);
            return Trust.RoundTime(full * GiftUp.Power("hflight"));
        }
        /// <summary>
        /// None means no flight. Lift hovers, then rises. Fly is free flight. Sink is the forced
        /// descent. Ground means landed while the gift's time still runs.
        /// </summary>
        private enum Phase { None, Lift, Fly, Sink, Ground }
        private static Phase _phase;
        /// <summary>
        /// World-clock end time, compared only against Now. _since, _nextFlourish and _logUntil use
        /// Time.time instead, so the two must not be mixed.
        /// </summary>
        private static double _until;
        /// <summary>
        /// _logUntil is -1 when no log section waits to be closed; otherwise Tick ends the section
        /// once Time.time reaches it.
        /// </summary>
        private static float _since, _nextFlourish, _logUntil = -1f;
        /// <summary>
        /// Reset to false only by Start, so a Leap from the ground does not send the second raven
        /// again.
        /// </summary>
        private static bool _muninSent;
        /// <summary>
        /// The flight's own velocity: Motion eases it toward targets and writes it to the body, so
        /// vertical easing carries over between steps.
        /// </summary>
        private static Vector3 _vel;
        /// <summary>
        /// Damping state that SmoothDampAngle keeps between calls.
        /// </summary>
        private static float _yawVel;
        /// <summary>
        /// The surge while in Fly, 0 otherwise; Tick passes it to WingsWind.
        /// </summary>
        internal static float Rush {
            get { return _phase == Phase.Fly ? _surge : 0f; }
        }
        // Server clock — every player computes the flight alike.
        private static double Now { get { return WorldTime.Now; } }
        /// <summary>
        /// Clip names are picked at random for each takeoff, landing or flourish.
        /// </summary>
        private static readonly string[] Takeoffs = {"wings_takeoff", "wings_takeoff_b", "wings_takeoff_c", "wings_takeoff_d"};
        private static readonly string[] Landings = {"wings_land", "wings_land_b"};
        private static readonly string[] Flourishes = {"wings_beat", "wings_dip", "wings_stretch"};
        /// <summary>
        /// Animator parameter hashes that Motion overwrites every step so that ground or fall poses
        /// do not fight the flight.
        /// </summary>
        private static readonly int FallingHash = ZSyncAnimation.GetHash("falling");
        private static readonly int GroundHash = ZSyncAnimation.GetHash("onGround");
        private static readonly int WaterHash = ZSyncAnimation.GetHash("inWater");
        private static readonly int FlyingHash = ZSyncAnimation.GetHash("flying");
        private static readonly int ForwardHash = ZSyncAnimation.GetHash("forward_speed");
        private static readonly int SideHash = ZSyncAnimation.GetHash("sideway_speed");
        /// <summary>
        /// Reflection handles to private Player methods. Each use checks for null and swallows
        /// exceptions, so a missing method only disables that step.
        /// </summary>
        private static readonly MethodInfo TakesInput = AccessTools.Method(typeof(Player), "TakeInput");
        private static readonly MethodInfo EyeTurn = AccessTools.Method(typeof(Player), "UpdateEyeRotation");
        /// <summary>
        /// A dive needs crouch held DiveHold seconds at least DiveFrom high. It then targets
        /// DiveSpeed downward, approached at DiveAccel, and strikes below DiveTouch height.
        /// </summary>
        internal static float DiveFrom = 8f, DiveHold = 0.35f, DiveSpeed = 28f, DiveAccel = 40f, DiveTouch = 1.2f;
        /// <summary>
        /// DivePause is the cooldown after impact. DivePerMetre raises the blow per metre fallen.
        /// The radius runs from DiveRadius to DiveRadiusTop over MaxHeight metres of fall.
        /// </summary>
        internal static float DivePause = 8f, DivePerMetre = 0.08f, DiveRadius = 4f, DiveRadiusTop = 8f;
        /// <summary>
        /// Time.time when descend input began to be held in flight, or -1 when it is not held.
        /// </summary>
        private static float _downSince = -1f;
        /// <summary>
        /// DiveSound is tried first with DiveSoundStretch; the fallback plays unstretched.
        /// </summary>
        internal static string DiveSound = "sfx_sledge_hit", DiveSoundFallback = "sfx_land";
        internal static float DiveSoundStretch = 1.3f;
        /// <summary>
        /// Below FlareHeight a settling rider flares: horizontal target capped at FlareSpeed,
        /// slowed at FlareDecel, sinking at least FlareSink in Fly. Below TouchHeight the flare
        /// ends on the ground.
        /// </summary>
        internal static float FlareHeight = 2.6f, FlareSpeed = 4f, FlareDecel = 16f, FlareSink = 0.9f, TouchHeight = 0.3f;
        /// <summary>
        /// Timestamps of the two cached ray casts; -1 forces a cast on first use.
        /// </summary>
        private static float _aheadAt = -1f, _heightAt = -1f;
        private static readonly MethodInfo SetCrouchM = AccessTools.Method(typeof(Character), "SetCrouch");
        private static readonly FieldInfo CrouchToggled = AccessTools.Field(typeof(Player), "m_crouchToggled");
        /// <summary>
        /// Status-effect template that RavenFx.Template fills once and Safe reuses.
        /// </summary>
        private static SE_Stats _safe;
        /// <summary>
        /// Hides hand items, except when the "hflight" twist Two is active and the current weapon
        /// passes WingsAttackPatch.Shoots; in that case the weapon stays in hand.
        /// </summary>
        private static void HideHands(Player p)
        {
            if (!Twists.Two("hflight") || !WingsAttackPatch.Shoots(p.GetCurrentWeapon())) p.HideHandItems(false, true);
        }
        // A free hand that keeps doing things.
        internal static bool Aiming(Player p)
        {
            // Used to face the view direction instead of the travel direction, and to hold back
            // flourish and brake clips.
            return p != null && (p.InAttack() || p.IsDrawingBow() || p.InMinorAction());
        }
        /// <summary>
        /// Flying stays true on Ground; InAir does not.
        /// </summary>
        internal static bool Flying() { return _phase != Phase.None; }
        internal static bool InAir() { return _phase == Phase.Lift || _phase == Phase.Fly || _phase == Phase.Sink; }
        internal static bool OnGround() { return _phase == Phase.Ground; }
        internal static float Left()
        {
            // Seconds left on the world clock, never negative, and 0 outside a flight.
            return Flying() ? Mathf.Max(0f, (float)(_until - Now)) : 0f;
        }
        internal static bool Sinking() { return _phase == Phase.Sink; }
        /// <summary>
        /// Localized label of the current phase, or a dash for None.
        /// </summary>
        internal static string PhaseName()
        {
            switch (_phase)
            {
                case Phase.Lift: return Lang.T("зліт");
                case Phase.Fly: return Lang.T("політ");
                case Phase.Sink: return Lang.T("спуск");
                case Phase.Ground: return Lang.T("на землі");
                default: return "—";
            }
        }
        // The feather hides only while really in the air.
        internal static bool Shown(Player p)
        {
            // For other players the networked NetKey flag decides; Start sets it and Land clears
            // it, so it stays true on Ground.
            if (p == null) return false;
            if (p == Player.m_localPlayer) return Flying();
            return NetFlag.Get(p, NetKey);
        }
        internal static bool AirShown(Player p)
        {
            // A remote player counts only if the flag is set and the synced animation tag text
            // contains Tag as well.
            if (p == null) return false;
            if (p == Player.m_localPlayer) return InAir();
            ZDO z = NetFlag.Zdo(p, false);
            return z != null && NetFlag.Get(p, NetKey) && z.GetString("RavenWatch_PAnimTags", "").Contains(Tag);
        }
        /// <summary>
        /// NetKey is the per-player network flag; the other three are animation tags set for the
        /// flight, the descent and the flare.
        /// </summary>
        internal const string NetKey = "RavenWatch_OdinWings";
        internal const string Tag = "odinwings";
        internal const string SinkTag = "odinwings_sink";
        internal const string LandTag = "odinwings_land";
        private const string SafeName = "RavenWatch_WingsSafe";
        private const string RpcUp = "RavenWatch_WingsUp", RpcDown = "RavenWatch_WingsDown", RpcHop = "RavenWatch_WingsHop";
        private const string RpcDive = "RavenWatch_WingsDive";
        /// <summary>
        /// Ties each RPC name to its effect handler; Start, Leap, Land, Touch and DiveBlast
        /// broadcast under these names.
        /// </summary>
        internal static void Register()
        {
            RavenFx.Register(RpcUp, Burst);
            RavenFx.Register(RpcDown, Landing);
            RavenFx.Register(RpcHop, Hop);
            RavenFx.Register(RpcDive, DiveThud);
        }
        // Gifts that would act against the wings (each names what stands in the way).
        internal static string Blocks(RavenAbility a)
        {
            if (a == null || _phase == Phase.None) return null;
            switch (a.Id)
            {
                case "dome": return Lang.T("Під крилом: Хугін тримає для тебе крила — купол не розкриє");
                case "scout": return Lang.T("Розвідка: Хугін тримає для тебе крила — нікуди не полетить");
                case "leap": return Lang.T("Злет: у тебе вже крила Одіна");
                case "scream": if (InAir()) return Lang.T("Крик: у польоті не до крику"); return null;
                case "fury": if (InAir()) return Lang.T("Лють: у польоті нема кого рубати"); return null;
                case "wings": if (InAir()) return Lang.T("Попутний вітер: у польоті крила Одіна вже несуть тебе"); return null;
            }
            return null;
        }
        // Why the wings refuse to rise.
        internal static string Refused(Player p)
        {
            if (p.InInterior() || Senses.Underground) return Lang.T("Під землею Хугіну нема де розправити крила");
            if (Senses.Indoors) return Lang.T("Під дахом не злетиш — вийди під небо");
            if (p.IsEncumbered()) return Lang.T("Занадто важко — Хугін тебе не підніме");
            if (p.InWater()) return Lang.T("З води не злетиш");
            if (p.IsAttached() || p.IsRiding()) return Lang.T("Спершу злізь");
            if (Beast.On()) return Lang.T("Звіра Хугін не підніме");
            return null;
        }
        // Rising again from the ground re-uses the flights: another wingbeat and shed feathers.
        internal static bool Leap(Player p)
        {
            // Returns true whenever it handled the request, even when refused with a message;
            // false only outside Ground. While the player is in water, any refusal is ignored and
            // the leap goes ahead.
            if (_phase != Phase.Ground || p == null) return false;
            string why = Refused(p);
            if (why != null && !p.InWater())
            {
                RavenMsg.Center(p, why, 1);
                return true;
            }
            // _until and _muninSent are kept, so the remaining time and the escort carry on from
            // the first takeoff.
            _phase = Phase.Lift;
            _since = Time.time;
            _nextFlourish = Time.time + LiftSeconds + UnityEngine.Random.Range(FlourishMin, FlourishMax);
            Rigidbody body = p.GetComponent<Rigidbody>();
            // Horizontal momentum carries over, and vertical velocity starts at zero for the
            // hover.
            _vel = body != null ? new Vector3(body.linearVelocity.x, 0, body.linearVelocity.z) : Vector3.zero;
            PAnimLog.Event(Lang.T("знову злет із землі"));
            HoldCrouch(p);
            BodyClips.Tag(p, Tag, true);
            HideHands(p);
            BodyClips.Play(p, 2, Takeoffs[UnityEngine.Random.Range(0, Takeoffs.Length)], OdinWings.TakeoffFade, UnityEngine.Random.Range(0.92f, 1.08f));
            RavenFx.Broadcast(RpcHop, p, Hop);
            return true;
        }
        internal static void Start(Player p)
        {
            // Unlike Leap, this sets a fresh end time and clears the second-raven flag.
            _phase = Phase.Lift; _since = Time.time; _until = Now + Duration();
            _muninSent = false;
            _nextFlourish = Time.time + LiftSeconds + UnityEngine.Random.Range(FlourishMin, FlourishMax);
            Rigidbody body = p.GetComponent<Rigidbody>();
            _vel = body != null ? new Vector3(body.linearVelocity.x, 0, body.linearVelocity.z) : Vector3.zero;
            // Closes a landing log section still open from the previous flight before a new one
            // begins.
            if (_logUntil > 0f) { _logUntil = -1f; PAnimLog.End(Lang.T("новий політ")); }
            PAnimLog.Begin(Lang.T("Крила Одіна"));
            NetFlag.Set(p, NetKey, true);
            BodyClips.Tag(p, Tag, true);
            // Fall protection covers the full duration plus 30 seconds; Land replaces it with the
            // short SafeAfter window.
            Safe(p, Duration() + 30f);
            HideHands(p);
            HoldCrouch(p);
            RavenFx.Broadcast(RpcUp, p, Burst);
            // The first raven flies along at once; the second follows shortly after (see Tick).
            Orders.FlyWith(p, false, Duration() + 20f);
            BodyClips.Play(p, 2, Takeoffs[UnityEngine.Random.Range(0, Takeoffs.Length)], OdinWings.TakeoffFade, UnityEngine.Random.Range(0.92f, 1.08f));
        }
        /// <summary>
        /// From Ground this ends the flight at once. From Lift or Fly it switches to Sink. In None
        /// or Sink it does nothing, so repeated calls from Tick are harmless.
        /// </summary>
        internal static void Sink(Player p)
        {
            if (_phase == Phase.Ground)
            {
                if (p != null) RavenSkills.GiftSay(false, "hflight_end", Lang.T("Досить неба на сьогодні."));
                Land(p);
                return;
            }
            if (_phase == Phase.None || _phase == Phase.Sink) return;
            _phase = Phase.Sink; _since = Time.time;
            PAnimLog.Event(Lang.T("фаза: спуск"));
            if (p != null) BodyClips.Tag(p, OdinWings.SinkTag, true);
            if (p != null) RavenSkills.GiftSay(false, "hflight_end", Lang.T("Крила втомились. Тримайся, опускаю."));
        }
        // Ends the flight; the landing plays unless it ends from the ground.
        private static void Land(Player p)
        {
            // Does nothing when no flight runs. The landing clip is skipped from Ground because
            // Touch already played one.
            if (_phase == Phase.None) return;
            bool played = _phase != Phase.Ground;
            _phase = Phase.None;
            // Without a player only the state is cleared; _flaring is reset directly because
            // Flaring needs a player to change the tag.
            if (p == null) { _flaring = false; return; }
            Flaring(p, false);
            HoldCrouch(p);
            NetFlag.Set(p, NetKey, false);
            BodyClips.Tag(p, Tag, false);
            BodyClips.Tag(p, SinkTag, false);
            BodyClips.Stop(p, 2, 0.2f);
            // Replaces the long protection from Start with SafeAfter seconds.
            Safe(p, SafeAfter);
            if (!p.IsDead() && played)
            {
                BodyClips.Play(p, 2, Landings[UnityEngine.Random.Range(0, Landings.Length)], 0.05f, UnityEngine.Random.Range(0.92f, 1.08f));
                RavenFx.Broadcast(RpcDown, p, Landing);
            }
            // Ends the escort of both ravens.
            Orders.FlyWithEnd(p, false);
            Orders.FlyWithEnd(p, true);
            if (p.IsDead()) { PAnimLog.End(Lang.T("загинув")); return; }
            PAnimLog.Event(Lang.T("посадка"));
            // Tick closes the log section once this time passes, unless Start closes it first.
            OdinWings._logUntil = Time.time + 1.5f;
        }
        // Settled on the ground: the gift still runs until its time is up.
        private static void Touch(Player p)
        {
            // Keeps the network flag, _until and the fall protection, so the gift keeps running;
            // only the air tags and motion are cleared.
            _phase = Phase.Ground;
            _since = Time.time;
            _vel = Vector3.zero;
            PAnimLog.Event(Lang.T("на землю (дар ще діє)"));
            Flaring(p, false);
            HoldCrouch(p);
            BodyClips.Tag(p, Tag, false);
            BodyClips.Tag(p, SinkTag, false);
            BodyClips.Play(p, 2, Landings[UnityEngine.Random.Range(0, Landings.Length)], 0.05f, UnityEngine.Random.Range(0.92f, 1.08f));
            RavenFx.Broadcast(RpcDown, p, Landing);
        }
        /// <summary>
        /// WingsLook, WingsWind and ReleaseCrouch run even with no flight; Rush then reads 0.
        /// </summary>
        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            WingsLook.Tick();
            WingsWind.Step(p, OdinWings.Rush, UnityEngine.Time.deltaTime);
            ReleaseCrouch();
            if (_logUntil > 0f && Time.time >= _logUntil) { _logUntil = -1f; PAnimLog.End(Lang.T("після посадки")); }
            if (_phase == Phase.None) return;
            // Death, teleport or a missing player ends the flight at once, skipping the descent.
            if (p == null || p.IsDead() || p.IsTeleporting()) { Land(p); if (p == null) PAnimLog.End(Lang.T("гравця нема")); return; }
            // Sent once per Start, MuninAfter seconds after the phase began, and only if that
            // raven is worn. With the defaults this lands inside Lift's hover.
            if (!_muninSent && Time.time - _since >= MuninAfter && _phase != Phase.Sink)
            {
                _muninSent = true;
                if (Trust.Worn(true) != null) Orders.FlyWith(p, true, Left() + 20f);
            }
            // Every 0.5 s, re-issues the escort to a raven that is worn, has no order, is not
            // striking and is back on the shoulder. The second raven is checked only after it has
            // been sent.
            if (Time.time >= _refollowAt && _phase != Phase.Sink)
            {
                _refollowAt = Time.time + 0.5f;
                for (int k = 0; k < 2; k++)
                {
                    bool second = k == 1;
                    if (second && !_muninSent) continue;
                    if (Trust.Worn(second) == null || Orders.Of(p, second) != 0 || Strike.Busy(p, second) || !Shoulder.Arrived(p, second)) continue;
                    Orders.FlyWith(p, second, Left() + 20f);
                }
            }
            // On Ground only the timer matters; Land then runs without a landing clip.
            if (_phase == Phase.Ground)
            {
                if (Now >= _until) Land(p);
                return;
            }
            if (_phase != Phase.Sink)
            {
                // Time running out, encumbrance or being attached starts the descent.
                if (Now >= _until || p.IsEncumbered() || p.IsAttached()) Sink(p);
            }
            // Playful strokes in flight while not playing — and not while aiming.
            if (_phase == Phase.Fly && Time.time >= _nextFlourish)
            {
                // Rescheduled even when the clip is skipped. A clip plays only when the animator
                // speed is above 3, layer 2 is free and the rider is not aiming.
                _nextFlourish = Time.time + UnityEngine.Random.Range(FlourishMin, FlourishMax);
                BodyAnimator anim = BodyAnimator.Of(p);
                bool cruising = anim != null && anim.ValueOf("speed") > 3f;
                if (cruising && !anim.Playing(2) && !Aiming(p)) BodyClips.Play(p, 2, Flourishes[UnityEngine.Random.Range(0, Flourishes.Length)], 0.12f, 1f);
            }
        }
        internal static void Reset()
        {
            // Clears phase and motion state directly, without Land's tag, flag and escort cleanup.
            _phase = Phase.None; _vel = Vector3.zero; _surge = 0f; _flaring = false; _noCrouch = false;
            WingsLook.CloseAll();
            WingsWind.Stop();
        }
        // Called each frame instead of gravity while flying: sets the new velocity.
        // The flight always runs against its own altitude: with the view countered,
        // aim pitch must not become climb or dive.
        internal static void Motion(Player p, float dt, Rigidbody body, ZSyncAnimation zanim, Vector3 moveDir, Quaternion lookYaw, ref float maxAir, ref Vector3 currentVel, ref float lastGround)
        {
            bool live = false;
            // If TakeInput is missing or throws, live stays false and Jump and Crouch are ignored.
            try { live = OdinWings.TakesInput != null && (bool)OdinWings.TakesInput.Invoke(p, null); } catch { }
            // Jump does not climb while the build piece selection is shown.
            bool up = live && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")) && !Hud.IsPieceSelectionVisible();
            bool down = live && (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"));
            Vector3 pos = p.transform.position;
            // Distance down to ground or the water surface, whichever is nearer, cached for 0.05
            // s.
            float height = OdinWings.HeightAt(pos);
            Vector3 flat = new Vector3(moveDir.x, 0, moveDir.z);
            // Normalised only when longer than 1, so partial stick input keeps partial speed.
            if (flat.sqrMagnitude > 1f) flat.Normalize();
            // The facet adds 15%: 13 becomes 14.95.
            Vector3 wish = flat * OdinWings.Speed * (Facets.On("hflight") ? 1.15f : 1f);
            // Climb only on Jump; the takeoff hangs a moment before rising.
            float climb;
            // True during the hover at the start of Lift; Motion uses it later to choose the
            // animator pose.
            bool floated = _phase == Phase.Lift && Time.time - _since < OdinWings.LiftAfter;
            switch (_phase)
            {
                case Phase.Lift:
                    float lt = Time.time - _since;
                    // Hovering: no climb, and only 30% of the horizontal target.
                    if (lt < OdinWings.LiftAfter) { climb = 0f; wish *= 0.3f; }
                    else
                    {
                        // With defaults, t runs 0→1 over 1.25 s and the climb target is 8.8 × (1 −
                        // t): 8.8, then 4.4 at half, then 0, when the phase becomes Fly.
                        float t = Mathf.Clamp01((lt - OdinWings.LiftAfter) / OdinWings.LiftSeconds);
                        climb = OdinWings.LiftHeight / OdinWings.LiftSeconds * 2f * (1f - t);
                        if (t >= 1f) { _phase = Phase.Fly; _since = Time.time; PAnimLog.Event(Lang.T("фаза: політ")); }
                    }
                    break;
                case Phase.Sink:
                    wish *= 0.6f;
                    // Example: 4 s into Sink at height 20, wantSpeed = max(1.5, 10 − 4) = 6, so
                    // climb = −clamp(20 / 6, 1.1, 8) ≈ −3.33.
                    float wantSpeed = Mathf.Max(OdinWings.SinkLast, OdinWings.SinkSeconds - (Time.time - _since));
                    climb = -Mathf.Clamp(height / wantSpeed, OdinWings.SinkSlow, OdinWings.SinkFast);
                    break;
                default:
                    // Jump wins over Crouch, and Dive sees descend input only when Jump is not
                    // held.
                    climb = up ? OdinWings.ClimbSpeed : (down ? -OdinWings.ClimbSpeed : 0f);
                    climb = Dive(p, down && !up, height, pos, climb);
                    break;
            }
            // Leaving Fly always cancels a dive.
            if (_phase != Phase.Fly) _diving = false;
            if (_diving && (height < OdinWings.DiveTouch || p.IsOnGround()))
            { DiveBlast(p, pos); body.linearVelocity = Vector3.down; Touch(p); return; }
            // It takes a moment of straight cruising to reach the rush.
            float surge = Surge(flat, climb, dt);
            // Smoothstep of the surge: at 0.5 the factor is 1.325, at 1 it is 1.65, so 13 becomes
            // 21.45.
            wish *= 1f + OdinWings.SurgeTop * surge * surge * (3f - 2f * surge);
            // Brake only plays a clip; the actual slowing comes from Decel below.
            Brake(p, flat);
            // A real landing — never in flight: a ledge or a wall under the rider is not
            // the ground, and the wings first rise enough to clear those on their own.
            bool flare = false;
            if ((_phase == Phase.Fly || _phase == Phase.Sink) && !_diving)
            {
                // Settling means sinking, holding descend, or already falling faster than 0.5.
                bool settling = _phase == Phase.Sink || down || _vel.y < -0.5f;
                // In Fly, holding Jump or being over water never flares.
                if (_phase == Phase.Fly && (up || _overWater)) { }
                else if (settling && height < OdinWings.FlareHeight)
                    flare = true;
                else if (_phase == Phase.Fly && !up)
                {
                    // Otherwise, cruising faster than 2 horizontally toward a walkable slope
                    // flares early.
                    if (new Vector2(_vel.x, _vel.z).sqrMagnitude > 4f && GroundAhead(pos, _vel)) flare = true;
                }
            }
            Flaring(p, flare);
            if (flare)
            {
                wish = Vector3.ClampMagnitude(wish, OdinWings.FlareSpeed);
                // Example: at height 2 in Fly the climb is −clamp(2.2, 0.9, 2.5) = −2.2. In Sink
                // the sink rate stays.
                if (_phase == Phase.Fly) climb = -Mathf.Clamp(height * 1.1f, OdinWings.FlareSink, 2.5f);
                // Hands the rider over to the usual standing.
                if (height < OdinWings.TouchHeight || p.IsOnGround())
                {
                    // A descent ends the flight; a flare from Fly parks the rider on Ground.
                    if (_phase == Phase.Sink) Land(p); else Touch(p);
                    return;
                }
            }
            if (height > OdinWings.MaxHeight && climb > 0) climb = 0;
            // Above MaxHeight climbing stops; 3 units higher the rider is pushed down at least 2
            // per second.
            if (height > OdinWings.MaxHeight + 3f) climb = Mathf.Min(climb, -2f);
            // Near the water surface the rider is lifted clear of it.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Within 0.6 of the water surface, outside Sink, the climb is at least 4 upward.
            if (pos.y < water + 0.6f && _phase != Phase.Sink) climb = Mathf.Max(climb, 4f);
            Vector3 across = new Vector3(_vel.x, 0, _vel.z);
            // Grows toward the target with Accel (1.5× with the facet) when the target is at least
            // as long as current horizontal velocity. Otherwise it slows with Decel, or FlareDecel
            // while flaring. For example, going 20 with target 13 slows by 6 per second.
            float speed = wish.sqrMagnitude >= across.sqrMagnitude
                ? OdinWings.Accel * (Facets.On("hflight") ? 1.5f : 1f)
                : (flare ? OdinWings.FlareDecel : OdinWings.Decel);
            across = Vector3.MoveTowards(across, wish, speed * dt);
            // The vertical ease rate depends on phase: Lift, Sink, diving, or normal climb.
            float rise = _phase == Phase.Lift ? OdinWings.LiftAccel : (_phase == Phase.Sink ? OdinWings.SinkEase : (_diving ? OdinWings.DiveAccel : OdinWings.ClimbAccel));
            float vy = Mathf.MoveTowards(_vel.y, climb, rise * dt);
            _vel = new Vector3(across.x, vy, across.z);
            // A descent ends on contact, under 0.15 height, or at the water surface, before the
            // body is moved.
            if (_phase == Phase.Sink && (p.IsOnGround() || height < 0.15f || pos.y <= water + 0.1f)) { Land(p); return; }
            // Gravity is off and the ref values are overwritten every step: the flight velocity,
            // the current height, and 1.
            body.useGravity = false;
            body.linearVelocity = _vel;
            body.angularVelocity = Vector3.zero;
            currentVel = _vel;
            maxAir = pos.y;
            lastGround = 1f;
            // The body turns into the flight direction, or to the view while aiming.
            bool aiming = OdinWings.Aiming(p);
            // Faces the travel direction when moving faster than 1 horizontally and not aiming;
            // otherwise it faces the view yaw.
            Quaternion want = across.sqrMagnitude > 1f && !aiming ? Quaternion.LookRotation(new Vector3(across.x, 0, across.z)) : lookYaw;
            float yaw = p.transform.eulerAngles.y;
            yaw = Mathf.SmoothDampAngle(yaw, want.eulerAngles.y, ref _yawVel, aiming ? AimTurnEase : TurnEase, aiming ? AimTurnRate : TurnRate, dt);
            body.rotation = Quaternion.Euler(0, yaw, 0);
            try { if (OdinWings.EyeTurn != null) OdinWings.EyeTurn.Invoke(p, null); } catch { }
            if (zanim != null)
            {
                // During the hover or with a shooting weapon the animator is told "on ground"
                // instead of "falling". Flying, water and speed parameters are zeroed each step.
                bool claws = floated || WingsAttackPatch.Shoots(p.GetCurrentWeapon());
                zanim.SetBool(FallingHash, !claws);
                zanim.SetBool(GroundHash, claws);
                zanim.SetBool(WaterHash, false);
                zanim.SetBool(FlyingHash, false);
                zanim.SetFloat(ForwardHash, 0f);
                zanim.SetFloat(SideHash, 0f);
            }
        }
        #region Speed build-up
        /// <summary>
        /// Surge level between 0 and 1.
        /// </summary>
        private static float _surge;
        /// <summary>
        /// Fades to 0 over 0.8 s outside plain Fly. It builds at 1/7 per second only while input is
        /// held (length over about 0.71) and speed exceeds 90% of cruise (11.7). Steering 90° off
        /// travel adds −(55/90)·1.2 ≈ −0.73, giving about −0.59. Descending at 7 adds 0.25;
        /// climbing at 7 removes about 0.17.
        /// </summary>
        private static float Surge(Vector3 flat, float vy, float dt)
        {
            if (_phase != Phase.Fly || _diving || _flaring)
            { _surge = Mathf.MoveTowards(_surge, 0f, dt / 0.8f); return _surge; }
            Vector3 across = new Vector3(_vel.x, 0, _vel.z);
            float cruise = OdinWings.Speed * (Facets.On("hflight") ? 1.15f : 1f) * 0.9f;
            float rate;
            if (flat.sqrMagnitude > 0.5f && across.sqrMagnitude > cruise * cruise)
            {
                rate = (Facets.On("hflight") ? 1.4f : 1f) / OdinWings.SurgeBuild;
                float off = Vector3.Angle(across, flat);
                if (off > OdinWings.SurgeTurn) rate -= (off - OdinWings.SurgeTurn) / 90f * OdinWings.SurgeTurnBleed;
            }
            else rate = -1f / OdinWings.SurgeFade;
            if (vy < -0.5f) rate += -vy / OdinWings.ClimbSpeed / OdinWings.SurgeDive;
            else if (vy > 0.5f) rate -= vy / OdinWings.ClimbSpeed / OdinWings.SurgeClimb;
            _surge = Mathf.Clamp01(_surge + rate * dt);
            return _surge;
        }
        #endregion
        #region Brakes
        private static float _brakeNext;
        /// <summary>
        /// Plays a brake clip in Fly, when fast enough, when input is released or points 90° or
        /// more against travel, when layer 2 is free and the rider is not aiming. The cooldown
        /// starts only when the clip plays.
        /// </summary>
        private static void Brake(Player p, Vector3 flat)
        {
            if (_phase != Phase.Fly || _diving || Time.time < _brakeNext) return;
            Vector3 across = new Vector3(_vel.x, 0, _vel.z);
            if (across.sqrMagnitude < OdinWings.BrakeFrom * OdinWings.BrakeFrom * OdinWings.Speed * OdinWings.Speed) return;
            // Holding against the way of flying.
            if (flat.sqrMagnitude > 0.25f && Vector3.Dot(flat.normalized, across.normalized) > 0f) return;
            BodyAnimator anim = BodyAnimator.Of(p);
            if (anim == null || anim.Playing(2) || Aiming(p)) return;
            _brakeNext = Time.time + OdinWings.BrakePause;
            BodyClips.Play(p, 2, "wings_brake", 0.15f, 1f);
        }
        #endregion
        #region Dive
        private static float _refollowAt;
        private static bool _diving;
        private static float _diveTop, _diveReadyAt;
        /// <summary>
        /// Descend input, not being over water and the facet are all needed; otherwise the hold
        /// timer and dive are cleared. Once started, the dive ignores the normal climb and targets
        /// −DiveSpeed.
        /// </summary>
        private static float Dive(Player p, bool down, float height, Vector3 pos, float vy)
        {
            if (!down || _overWater || !Facets.On("hflight")) { _downSince = -1f; _diving = false; return vy; }
            if (_downSince < 0) _downSince = Time.time;
            // The start height is taken here; DiveBlast later measures the fall from it.
            if (!_diving && Time.time - _downSince >= OdinWings.DiveHold && height >= OdinWings.DiveFrom && Time.time >= _diveReadyAt)
            {
                _diving = true;
                _diveTop = pos.y;
                RavenMsg.Center(p, Lang.T("Піке!"), 1);
                PAnimLog.Event(Lang.T("піке"));
            }
            if (!_diving) return vy;
            return -OdinWings.DiveSpeed;
        }
        /// <summary>
        /// Tries the stretched primary sound, then the fallback, and logs which one played.
        /// </summary>
        private static void DiveThud(Player p)
        {
            if (p == null) return;
            string heard = Thud(OdinWings.DiveSound, p.transform.position, OdinWings.DiveSoundStretch) ? OdinWings.DiveSound
                : (Thud(OdinWings.DiveSoundFallback, p.transform.position, 1f) ? OdinWings.DiveSoundFallback : null);
            if (Plugin.Instance != null) Plugin.Instance.Log("Odin wings dive thud: " + (heard ?? "no sound found (" + OdinWings.DiveSound + ", " + OdinWings.DiveSoundFallback + ")"));
        }
        // A finished sound: a level instance (no network objects fire off from here),
        // made heavier than it is.
        private static bool Thud(string name, Vector3 at, float stretch)
        {
            GameObject src = RavenFx.Prefab(name);
            if (src == null) return false;
            GameObject fx;
            if (src.GetComponent<ZNetView>() == null) return RavenFx.PlayStretched(src, at, stretch) != null;
            ZNetView.m_forceDisableInit = true;
            try { fx = UnityEngine.Object.Instantiate(src, at, Quaternion.identity); }
            finally { ZNetView.m_forceDisableInit = false; }
            if (fx == null) return false;
            foreach (ZNetView view in fx.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.Destroy(view);
            fx.SetActive(true);
            RavenFx.Stretch(fx, stretch);
            UnityEngine.Object.Destroy(fx, 5f);
            return true;
        }
        /// <summary>
        /// Example with fell = 25: blow × (1 + 25 × 0.08) = × 3, radius = lerp(4, 8, 25 / 40) =
        /// 6.5, shake 2.75. Lerp clamps, so falls beyond 40 give radius 8. With no worn weapon, 10
        /// is the base blow.
        /// </summary>
        private static void DiveBlast(Player p, Vector3 at)
        {
            _diving = false;
            _downSince = -1f;
            _diveReadyAt = Time.time + OdinWings.DivePause;
            float fell = Mathf.Max(0f, _diveTop - at.y);
            ItemDrop.ItemData weapon = Trust.Worn(false);
            float blow = (weapon != null ? Strike.Blow(false, weapon) : 10f) * (1f + fell * OdinWings.DivePerMetre);
            float radius = Mathf.Lerp(OdinWings.DiveRadius, OdinWings.DiveRadiusTop, fell / OdinWings.MaxHeight);
            Mastery.Splash(p, at, radius, blow, false, null, new Dictionary<Character, float>(), false, true);
            Mastery.StaggerAround(p, at, radius);
            List<Character> hit = new List<Character>();
            // Only prey that is not a boss is dazed, counted within the radius plus its body
            // radius.
            foreach (Character c in Character.GetAllCharacters())
                if (Strike.Prey(p, c) && !c.IsBoss() && Vector3.Distance(c.transform.position, at) <= radius + Body.Radius(c)) hit.Add(c);
            Daze.Put(hit);
            BindFx.Nova(p, "gust", at, radius, 0.6f);
            RavenFx.Broadcast(RpcDive, p, DiveThud);
            if (GameCamera.instance != null) GameCamera.instance.AddShake(at, 30f, 1.5f + fell / 20f, false);
            p.Message(MessageHud.MessageType.TopLeft, Lang.F("Піке з {0} м", Mathf.RoundToInt(fell)));
            if (Plugin.Instance != null) Plugin.Instance.Log("Odin wings dive: fell " + fell.ToString("0.0") + " m, blast " + blow.ToString("0") + " in " + radius.ToString("0.0") + " m");
        }
        #endregion
        #region Landing sense
        // Shown for the final approach — low and slow with ground dead ahead or underfoot.
        private static bool _flaring;
        /// <summary>
        /// Acts only on a change: it sets LandTag and logs the start of the flare.
        /// </summary>
        private static void Flaring(Player p, bool on)
        {
            if (on == _flaring) return;
            _flaring = on;
            BodyClips.Tag(p, OdinWings.LandTag, on);
            if (on) PAnimLog.Event(Lang.T("підліт до посадки"));
        }
        private static bool _ahead;
        /// <summary>
        /// Cached for 0.05 s. A sphere of radius 0.3, from 0.5 up, is cast along the full velocity
        /// for 0.3 s of travel, limited to 1.5–7. A hit counts only if its surface normal's y is
        /// over 0.6, so walls don't count.
        /// </summary>
        private static bool GroundAhead(Vector3 pos, Vector3 vel)
        {
            if (Time.time - _aheadAt < 0.05f) return _ahead;
            _aheadAt = Time.time;
            Vector3 along = vel.normalized;
            float reach = Mathf.Clamp(vel.magnitude * 0.3f, 1.5f, 7f);
            RaycastHit hit;
            _ahead = Physics.SphereCast(pos + Vector3.up * 0.5f, 0.3f, along, out hit, reach, RavenMotor.Mask) && hit.normal.y > 0.6f;
            return _ahead;
        }
        #endregion
        // Crouching in flight cost a fall: the toggle survived the takeoff, and
        // landing later re-applied it. Asserted through the flight only.
        private static bool _noCrouch;
        internal static bool CrouchBlocked() { return _noCrouch; }
        /// <summary>
        /// Raised at every phase change; clears the crouch toggle and crouch through reflection,
        /// and swallows errors.
        /// </summary>
        private static void HoldCrouch(Player p)
        {
            _noCrouch = true;
            if (p == null) return;
            try { if (OdinWings.CrouchToggled != null) OdinWings.CrouchToggled.SetValue(p, false); } catch { }
            try { if (OdinWings.SetCrouchM != null) OdinWings.SetCrouchM.Invoke(p, new object[] { false }); } catch { }
        }
        private static void ReleaseCrouch()
        {
            // Stays raised while in the air, and until the crouch button is let go after landing,
            // so a held descend key does not crouch on touchdown.
            if (!_noCrouch || InAir()) return;
            if (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch")) return;
            _noCrouch = false;
        }
        /// <summary>
        /// _overWater is true when the water surface is nearer below than the ground.
        /// </summary>
        private static float _height; private static bool _overWater;
        private static float HeightAt(Vector3 pos)
        {
            if (Time.time - _heightAt < 0.05f) return _height;
            _heightAt = Time.time;
            RaycastHit hit;
            // The ray starts 0.3 up and reports 300 on a miss. Example: ground 12 down and water 5
            // down gives height 5 and overWater true; being below the water level clamps height to
            // 0.
            float above = Physics.Raycast(pos + Vector3.up * 0.3f, Vector3.down, out hit, 300f, RavenMotor.Mask) ? hit.distance - 0.3f : 300f;
            float sea = ZoneSystem.instance != null ? pos.y - ZoneSystem.instance.m_waterLevel : 300f;
            _height = Mathf.Max(0f, Mathf.Min(above, sea));
            _overWater = sea < above;
            return _height;
        }
        // Falling is harmless while the wings carry the rider, and a little after landing.
        private static void Safe(Player p, float seconds)
        {
            // Removes any running copy before adding, so a new call replaces the duration instead
            // of stacking.
            SE_Stats se = RavenFx.Template(ref _safe, SafeName);
            se.m_name = Lang.W("Крила Одіна");
            se.m_tooltip = Lang.T("Хугін тримає тебе в повітрі: падіння не шкодить");
            se.m_icon = AbilityIcons.ForEffect("hflight", false);
            se.m_ttl = seconds;
            se.m_fallDamageModifier = -1f;
            p.GetSEMan().RemoveStatusEffect(SafeName.GetStableHashCode(), true);
            p.GetSEMan().AddStatusEffect(se, true, 0, 0f, 0);
        }
        private static void Burst(Player p)
        {
            if (p == null) return;
            Vector3 at = p.transform.position;
            Vector3 lift = at + Vector3.up * 1.2f;
            Feathers.Gust(p);
            Feathers.Ring(at, 140, 4f);
            Feathers.Dust(at, 14, 2.5f);
            for (int k = 0; k < 4; k++) Feathers.Shed(lift + UnityEngine.Random.insideUnitSphere * 0.6f, k % 2 == 1, 45);
            RavenFx.Play("sfx_raven_flap", lift, Quaternion.identity);
            RavenFx.Play("vfx_offering", at + Vector3.up * 0.5f, Quaternion.identity);
        }
        // Springing up again from the ground: one cast's worth of violence at the feet.
        private static void Hop(Player p)
        {
            // A smaller takeoff set for rising again from the ground.
            if (p == null) return;
            Feathers.Gust(p);
            Feathers.Ring(p.transform.position, 70, 3f);
            RavenFx.Play("sfx_raven_flap", p.transform.position + Vector3.up * 1.2f, Quaternion.identity);
        }
        private static void Landing(Player p)
        {
            // Landing effects: a small feather ring, dust and a flap sound.
            if (p == null) return;
            Vector3 at = p.transform.position;
            Feathers.Ring(at, 60, 2.5f);
            Feathers.Dust(at, 8, 1.8f);
            RavenFx.Play("sfx_raven_flap", at + Vector3.up, Quaternion.identity);
        }
    }
}
