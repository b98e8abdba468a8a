/*
 * Runs a timed flight ability for the local player as a phase machine with the states None, Lift,
 * Fly, Sink and Ground. Start enters Lift. Motion is called each physics step by the motion patch,
 * and it moves Lift on to Fly, flies the body and decides when a landing flare, touchdown or final
 * landing happens. Tick runs each frame, turns an expired timer, encumbrance or attachment into
 * Sink, and keeps the raven follow orders renewed. All of these share the static phase, timer and
 * velocity fields. A net flag and animation tags let other clients show the wings, and a status
 * effect removes fall damage for the flight and for a short time after it.
 */
using System.Reflection;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace WeldaVex;

internal static class OdinWings
{
    internal const string NetKey = "RavenWatch_OdinWings";
    internal const string Tag = "odinwings";
    internal const string SinkTag = "odinwings_sink";
    private const string RpcUp = "RavenWatch_WingsUp";
    private const string RpcDown = "RavenWatch_WingsDown";
    private const string RpcHop = "RavenWatch_WingsHop";
    internal const string LandTag = "odinwings_land";
    private const string SafeName = "RavenWatch_WingsSafe";
    /// <summary>
    /// Current phase. It is shared by Tick, Motion and the Harmony patches, so any change here at
    /// once changes which input and motion the patches allow.
    /// </summary>
    private static Phase _phase;
    /// <summary>
    /// World-time deadline for the whole gift, set once in Start. A Leap from Ground does not
    /// extend it.
    /// </summary>
    private static double _until;
    /// <summary>
    /// Time.time when the current phase began. Lift, Sink and the first raven order all measure
    /// their progress from it.
    /// </summary>
    private static float _since;
    private static float _nextFlourish;
    /// <summary>
    /// When above zero, the time at which Tick closes the animation log that Land left open. -1
    /// means no log is pending.
    /// </summary>
    private static float _logUntil = -1f;
    private static bool _muninSent;
    private static readonly string[] Flourishes = { "wings_beat", "wings_dip", "wings_stretch" };
    private static readonly int FallingHash = ZSyncAnimation.GetHash("falling");
    private static readonly int GroundHash = ZSyncAnimation.GetHash("onGround");
    private static readonly int WaterHash = ZSyncAnimation.GetHash("inWater");
    private static readonly int FlyingHash = ZSyncAnimation.GetHash("flying");
    private static readonly int ForwardHash = ZSyncAnimation.GetHash("forward_speed");
    private static readonly int SideHash = ZSyncAnimation.GetHash("sideway_speed");
    private static readonly MethodInfo TakesInput = AccessTools.Method(typeof(Player), "TakeInput");
    private static readonly MethodInfo EyeTurn = AccessTools.Method(typeof(Player), "UpdateEyeRotation");
    private static Vector3 _vel;
    private static float _yawVel;
    /// <summary>
    /// Next time Tick may re-issue follow orders. This limits the check to twice a second.
    /// </summary>
    private static float _refollowAt;
    /// <summary>
    /// Landing-flare tuning: flare below FlareHeight of altitude, cap horizontal speed at
    /// FlareSpeed, and touch down below TouchHeight.
    /// </summary>
    internal static float FlareHeight = 2.6f, FlareSpeed = 4f, FlareDecel = 16f, FlareSink = 0.9f, TouchHeight = 0.3f;
    private static bool _flaring, _ahead;
    /// <summary>
    /// Time of the last ground-ahead sphere cast. It is cached together with _ahead for 0.05 s.
    /// </summary>
    private static float _aheadAt = -1f;
    internal static float Seconds = 60f, SecondsTop = 75f, Speed = 13f, ClimbSpeed = 7f,
        SinkSlow = 1.1f, SinkEase = 3f, SinkSeconds = 10f, SinkLast = 1.5f, SinkFast = 8f,
        Accel = 9f, Decel = 6f, ClimbAccel = 12f, LiftHeight = 4f, LiftSeconds = 1.1f,
        LiftAccel = 40f, MaxHeight = 40f, TurnRate = 140f, TurnEase = 0.35f,
        MuninAfter = 0.4f, LiftAfter = 0.3f, FlourishMin = 7f, FlourishMax = 14f, SafeAfter = 3f;
    /// <summary>
    /// The flight length comes from the unlock level of the "hflight" ability, blended between
    /// Seconds and SecondsTop, then scaled by its gift power and rounded by Trust.RoundTime.
    /// </summary>
    internal static float Duration()
        => Trust.RoundTime(Trust.LerpFrom(false, RavenAbilities.UnlockLevel(RavenAbilities.Find("hflight")), Seconds, SecondsTop)
            * GiftUp.Power("hflight"));
    internal static bool Flying() => _phase != Phase.None;
    internal static bool InAir() => _phase == Phase.Lift || _phase == Phase.Fly || _phase == Phase.Sink;
    internal static bool OnGround() => _phase == Phase.Ground;
    private static double Now => WorldTime.Now;
    internal static float Left()
        => Flying() ? Mathf.Max(0f, (float)(_until - Now)) : 0f;
    internal static bool Sinking() => _phase == Phase.Sink;
    internal static string PhaseName()
        => _phase == Phase.Lift ? Lang.T("зліт")
            : _phase == Phase.Fly ? Lang.T("політ")
            : _phase == Phase.Sink ? Lang.T("спуск")
            : _phase == Phase.Ground ? Lang.T("на землі") : "—";
    /// <summary>
    /// The local player's own state is read directly. Remote players are judged only by the synced
    /// net flag.
    /// </summary>
    internal static bool Shown(Player p)
        => p != null && (p == Player.m_localPlayer ? Flying() : NetFlag.Get(p, NetKey));
    internal static bool AirShown(Player p)
    {
        if (p == null) return false;
        if (p == Player.m_localPlayer) return InAir();
        ZDO z = NetFlag.Zdo(p, false);
        // A remote player counts as airborne only while the flag is set and the synced animation
        // tag string contains Tag.
        return z != null && NetFlag.Get(p, NetKey) && z.GetString("RavenWatch_PAnimTags", "").Contains(Tag);
    }
    private static float _height;
    private static bool _overWater;
    internal static void Register()
    {
        RavenFx.Register(RpcUp, Burst);
        RavenFx.Register(RpcDown, Landing);
        RavenFx.Register(RpcHop, Hop);
    }
    internal static string Blocks(RavenAbility a)
    {
        // Returns a refusal text for abilities that conflict with the wings. Scream, fury and
        // wings are only blocked while airborne, so they stay usable in the Ground phase.
        if (a == null || _phase == Phase.None) return null;
        if (a.Id == "dome") return Lang.T("Під крилом: Хугін тримає для тебе крила — купол не розкриє");
        if (a.Id == "scout") return Lang.T("Розвідка: Хугін тримає для тебе крила — нікуди не полетить");
        if (a.Id == "leap") return Lang.T("Злет: у тебе вже крила Одіна");
        if (a.Id == "scream" && InAir()) return Lang.T("Крик: у польоті не до крику");
        if (a.Id == "fury" && InAir()) return Lang.T("Лють: у польоті нема кого рубати");
        if (a.Id == "wings" && InAir()) return Lang.T("Попутний вітер: у польоті крила Одіна вже несуть тебе");
        return null;
    }
    internal static string Refused(Player p)
    {
        // Checks run in order and the first match wins. An encumbered player in water therefore
        // gets the weight message.
        if (p.InInterior() || Senses.Underground)
            return Lang.T("Під землею Хугіну нема де розправити крила");
        if (Senses.Indoors) return Lang.T("Під дахом не злетиш — вийди під небо");
        if (p.IsEncumbered()) return Lang.T("Занадто важко — Хугін тебе не підніме");
        if (p.InWater()) return Lang.T("З води не злетиш");
        if (p.IsAttached() || p.IsRiding()) return Lang.T("Спершу злізь");
        if (Beast.On()) return Lang.T("Звіра Хугін не підніме");
        return null;
    }
    internal static void Start(Player p)
    {
        _phase = Phase.Lift;
        _since = Time.time;
        _until = Now + Duration();
        _muninSent = false;
        _nextFlourish = Time.time + LiftSeconds + Random.Range(FlourishMin, FlourishMax);
        Rigidbody rb = p.GetComponent<Rigidbody>();
        // Only the horizontal velocity is carried into flight. The vertical part starts at zero,
        // so a falling player does not keep dropping.
        _vel = rb != null ? new Vector3(rb.linearVelocity.x, 0f, rb.linearVelocity.z) : Vector3.zero;
        // Closes a landing log that is still pending from the previous flight before a new one
        // opens.
        if (_logUntil > 0f) { _logUntil = -1f; PAnimLog.End(Lang.T("новий політ")); }
        PAnimLog.Begin(Lang.T("Крила Одіна"));
        NetFlag.Set(p, NetKey, true);
        PlayerAnims.Tag(p, Tag, true);
        // The fall-damage shield outlasts the gift by 30 s, and Land later replaces it with a
        // short one.
        Safe(p, Duration() + 30f);
        p.HideHandItems();
        HoldCrouch(p);
        RavenFx.Broadcast(RpcUp, p, Burst);
        Orders.FlyWith(p, false, Duration() + 20f);
        PlayerAnims.Play(p, 2, "wings_takeoff", 0.08f, 1f);
    }
    internal static void Sink(Player p)
    {
        // Sink from Ground ends the gift at once, because there is nothing to descend from.
        if (_phase == Phase.Ground)
        {
            if (p != null) RavenSkills.GiftSay(false, "hflight_end", Lang.T("Досить неба на сьогодні."));
            Land(p);
            return;
        }
        // Repeated calls during Sink, or calls with no flight, are ignored, so the sink timer is
        // not restarted.
        if (_phase == Phase.None || _phase == Phase.Sink) return;
        _phase = Phase.Sink;
        _since = Time.time;
        PAnimLog.Event(Lang.T("фаза: спуск"));
        if (p != null) PlayerAnims.Tag(p, SinkTag, true);
        if (p != null) RavenSkills.GiftSay(false, "hflight_end", Lang.T("Крила втомились. Тримайся, опускаю."));
    }
    private static void Land(Player p)
    {
        if (_phase == Phase.None) return;
        // Touch has already played the landing animation and effect when coming from Ground, so
        // fresh stops them from repeating.
        bool fresh = _phase != Phase.Ground;
        _phase = Phase.None;
        // With no player, only the flare flag is cleared, and the tags and effects stay on
        // whatever they were.
        if (p == null) { _flaring = false; return; }
        Flaring(p, false);
        HoldCrouch(p);
        NetFlag.Set(p, NetKey, false);
        PlayerAnims.Tag(p, Tag, false);
        PlayerAnims.Tag(p, SinkTag, false);
        PlayerAnims.Stop(p, 2, 0.2f);
        // Replaces the long flight shield with a SafeAfter (3 s) one, which covers the last drop
        // after the flight ends.
        Safe(p, SafeAfter);
        if (!p.IsDead() && fresh)
        {
            PlayerAnims.Play(p, 2, "wings_land", 0.05f, 1f);
            RavenFx.Broadcast(RpcDown, p, Landing);
        }
        Orders.FlyWithEnd(p, false);
        // Ends follow orders for both ravens, including the one started only after MuninAfter.
        Orders.FlyWithEnd(p, true);
        if (p.IsDead()) { PAnimLog.End(Lang.T("загинув")); return; }
        PAnimLog.Event(Lang.T("посадка"));
        // Leaves the log open for 1.5 s so that post-landing events are recorded, and Tick closes
        // it later.
        _logUntil = Time.time + 1.5f;
    }
    /// <summary>
    /// Puts the player down while the gift still runs. The net flag stays set and the timer keeps
    /// going, so Leap can lift off again.
    /// </summary>
    private static void Touch(Player p)
    {
        _phase = Phase.Ground;
        _since = Time.time;
        _vel = Vector3.zero;
        PAnimLog.Event(Lang.T("на землю (дар ще діє)"));
        Flaring(p, false);
        HoldCrouch(p);
        PlayerAnims.Tag(p, Tag, false);
        PlayerAnims.Tag(p, SinkTag, false);
        PlayerAnims.Play(p, 2, "wings_land", 0.05f, 1f);
        RavenFx.Broadcast(RpcDown, p, Landing);
    }
    internal static bool Leap(Player p)
    {
        if (_phase != Phase.Ground || p == null) return false;
        string no = Refused(p);
        // A refusal still returns true, so the jump is consumed and only the message shows. Being
        // in water does not block a re-launch from Ground.
        if (no != null && !p.InWater()) { RavenMsg.Center(p, no, 1); return true; }
        _phase = Phase.Lift;
        _since = Time.time;
        _nextFlourish = Time.time + LiftSeconds + Random.Range(FlourishMin, FlourishMax);
        Rigidbody rb = p.GetComponent<Rigidbody>();
        _vel = rb != null ? new Vector3(rb.linearVelocity.x, 0f, rb.linearVelocity.z) : Vector3.zero;
        PAnimLog.Event(Lang.T("знову злет із землі"));
        HoldCrouch(p);
        PlayerAnims.Tag(p, Tag, true);
        p.HideHandItems();
        PlayerAnims.Play(p, 2, "wings_takeoff", 0.08f, 1f);
        RavenFx.Broadcast(RpcHop, p, Hop);
        return true;
    }
    internal static void Tick()
    {
        Player p = Player.m_localPlayer;
        WingsLook.Tick();
        // Runs before the phase check, so the crouch block can lift even after the flight has
        // ended.
        ReleaseCrouch();
        if (_logUntil > 0f && Time.time >= _logUntil) { _logUntil = -1f; PAnimLog.End(Lang.T("після посадки")); }
        if (_phase == Phase.None) return;
        // Death, teleport or a missing player ends the flight with no sink.
        if (p == null || p.IsDead() || p.IsTeleporting())
        {
            Land(p);
            if (p == null) PAnimLog.End(Lang.T("гравця нема"));
            return;
        }
        // The second raven is ordered to follow only after MuninAfter (0.4 s), and only if
        // Trust.Worn(true) returns something. _muninSent is set either way, so this happens at
        // most once per flight.
        if (!_muninSent && Time.time - _since >= MuninAfter && _phase != Phase.Sink)
        {
            _muninSent = true;
            if (Trust.Worn(true) != null) Orders.FlyWith(p, true, Left() + 20f);
        }
        if (Time.time >= _refollowAt && _phase != Phase.Sink)
        {
            _refollowAt = Time.time + 0.5f;
            // Pass 0 handles the false raven and pass 1 the true one, which is skipped until
            // _muninSent. An order is renewed only when that raven has no order, is not busy with
            // Strike and has arrived.
            for (int i = 0; i < 2; i++)
            {
                bool m = i == 1;
                if (m && !_muninSent) continue;
                if (Trust.Worn(m) != null && Orders.Of(p, m) == 0 && !Strike.Busy(p, m) && Shoulder.Arrived(p, m))
                    Orders.FlyWith(p, m, Left() + 20f);
            }
        }
        if (_phase == Phase.Ground)
        {
            // In Ground the timer can only end the gift fully. Sink does not apply there.
            if (Now >= _until) Land(p);
            return;
        }
        if (_phase != Phase.Sink && (Now >= _until || p.IsEncumbered() || p.IsAttached())) Sink(p);
        if (_phase == Phase.Fly && Time.time >= _nextFlourish)
        {
            // The next flourish is rescheduled even when none plays, so a skipped chance waits a
            // full 7 to 14 s.
            _nextFlourish = Time.time + Random.Range(FlourishMin, FlourishMax);
            PlayerAnimator an = PlayerAnimator.Of(p);
            bool moving = an != null && an.ValueOf("speed") > 3f;
            if (moving && !an.Playing(2))
                PlayerAnims.Play(p, 2, Flourishes[Random.Range(0, Flourishes.Length)], 0.12f, 1f);
        }
    }
    /// <summary>
    /// Clears flight state without removing tags, flags or status effects.
    /// </summary>
    internal static void Reset()
    {
        _phase = Phase.None;
        _vel = Vector3.zero;
        _flaring = false;
        _noCrouch = false;
        WingsLook.CloseAll();
    }
    internal static void Motion(Player p, float dt, Rigidbody body, ZSyncAnimation zanim,
        Vector3 moveDir, Quaternion lookYaw,
        ref float maxAir, ref Vector3 currentVel, ref float lastGround)
    {
        bool takes = false;
        // TakeInput is private and called by reflection. Any failure counts as no input, so the
        // player simply glides.
        try { takes = TakesInput != null && (bool)TakesInput.Invoke(p, null); } catch { }
        bool up = takes && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")) && !Hud.IsPieceSelectionVisible();
        bool held = takes && (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"));
        Vector3 pos = p.transform.position;
        float alt = HeightAt(pos);
        Vector3 want = new Vector3(moveDir.x, 0f, moveDir.z);
        if (want.sqrMagnitude > 1f) want.Normalize();
        // Horizontal speed target: 13 m/s at full stick, or 14.95 m/s with the "hflight" facet.
        Vector3 target = want * Speed * (Facets.On("hflight") ? 1.15f : 1f);
        float vy;
        bool lifting = _phase == Phase.Lift && Time.time - _since < LiftAfter;
        if (_phase == Phase.Lift)
        {
            float age = Time.time - _since;
            // During the first LiftAfter (0.3 s) the player only crouches and drifts at 30% speed
            // before rising.
            if (age < LiftAfter) { vy = 0f; target *= 0.3f; }
            else
            {
                float t = Mathf.Clamp01((age - LiftAfter) / LiftSeconds);
                // The upward speed falls linearly from 2·LiftHeight/LiftSeconds to zero, so its
                // area equals LiftHeight. Worked example: 4/1.1·2 ≈ 7.27 m/s at the start, and
                // 7.27·1.1/2 = 4 m climbed.
                vy = LiftHeight / LiftSeconds * 2f * (1f - t);
                if (t >= 1f) { _phase = Phase.Fly; _since = Time.time; PAnimLog.Event(Lang.T("фаза: політ")); }
            }
        }
        else if (_phase == Phase.Sink)
        {
            target *= 0.6f;
            // The descent rate is altitude divided by the time left, which floors at SinkLast,
            // then clamped between SinkSlow and SinkFast. Worked example: at 20 m, 2 s into the
            // sink, the time left is 8 s, giving 2.5 m/s down. Late in the sink, 20/1.5 is clamped
            // to 8 m/s.
            float firm = Mathf.Max(SinkLast, SinkSeconds - (Time.time - _since));
            vy = -Mathf.Clamp(alt / firm, SinkSlow, SinkFast);
        }
        else
            vy = up ? ClimbSpeed : held ? -ClimbSpeed : 0f;
        bool flare = false;
        if (_phase == Phase.Fly || _phase == Phase.Sink)
        {
            bool desc = _phase == Phase.Sink || held || _vel.y < -0.5f;
            // In Fly, holding up or flying over water turns flaring off, so the player can skim
            // water or climb away from the ground.
            if (_phase != Phase.Fly || (!up && !_overWater))
            {
                if (desc && alt < FlareHeight) flare = true;
                else if (_phase == Phase.Fly && !up)
                {
                    Vector2 hv = new Vector2(_vel.x, _vel.z);
                    // A flare is triggered by ground in front only above 2 m/s of horizontal
                    // speed, because the squared threshold is 4.
                    if (hv.sqrMagnitude > 4f && GroundAhead(pos, _vel)) flare = true;
                }
            }
        }
        Flaring(p, flare);
        if (flare)
        {
            target = Vector3.ClampMagnitude(target, FlareSpeed);
            // The flare sinks at 1.1 times the altitude, clamped between 0.9 and 2.5 m/s. Worked
            // example: 2 m of altitude gives 2.2 m/s, and 0.5 m gives the 0.9 floor.
            if (_phase == Phase.Fly) vy = -Mathf.Clamp(alt * 1.1f, FlareSink, 2.5f);
            if (alt < TouchHeight || p.IsOnGround())
            {
                // A sinking flight ends fully on touchdown, while a Fly touchdown only enters
                // Ground.
                if (_phase == Phase.Sink) { Land(p); return; }
                Touch(p);
                return;
            }
        }
        // alt is the height above ground or water. Above 40 m climbing stops, and above 43 m a
        // descent of at least 2 m/s is forced.
        if (alt > MaxHeight && vy > 0f) vy = 0f;
        if (alt > MaxHeight + 3f) vy = Mathf.Min(vy, -2f);
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        // Holds a rise of at least 4 m/s when within 0.6 m of sea level, except while sinking,
        // because the sink must be able to reach water and land.
        if (pos.y < water + 0.6f && _phase != Phase.Sink) vy = Mathf.Max(vy, 4f);
        Vector3 horiz = new Vector3(_vel.x, 0f, _vel.z);
        // Speeding up uses Accel, or 1.5 times Accel with the facet. Slowing down uses FlareDecel
        // while flaring and Decel otherwise.
        float accel = target.sqrMagnitude >= horiz.sqrMagnitude ? Accel * (Facets.On("hflight") ? 1.5f : 1f) : (flare ? FlareDecel : Decel);
        horiz = Vector3.MoveTowards(horiz, target, accel * dt);
        float y = Mathf.MoveTowards(_vel.y, vy,
            (_phase == Phase.Lift ? LiftAccel : _phase == Phase.Sink ? SinkEase : ClimbAccel) * dt);
        _vel = new Vector3(horiz.x, y, horiz.z);
        if (_phase == Phase.Sink && (p.IsOnGround() || alt < 0.15f || pos.y <= water + 0.1f))
        {
            Land(p);
            return;
        }
        // Gravity is off and the velocity is written directly. The character's air-tracking fields
        // are pinned to the current position each step.
        body.useGravity = false;
        body.linearVelocity = _vel;
        body.angularVelocity = Vector3.zero;
        currentVel = _vel;
        maxAir = pos.y;
        lastGround = 1f;
        // The body faces the direction of travel above 1 m/s and otherwise turns to the camera
        // yaw, smoothed by SmoothDampAngle.
        Quaternion facing = horiz.sqrMagnitude > 1f
            ? Quaternion.LookRotation(new Vector3(horiz.x, 0f, horiz.z)) : lookYaw;
        float yaw = p.transform.eulerAngles.y;
        yaw = Mathf.SmoothDampAngle(yaw, facing.eulerAngles.y, ref _yawVel, TurnEase, TurnRate, dt);
        body.rotation = Quaternion.Euler(0f, yaw, 0f);
        try { if (EyeTurn != null) EyeTurn.Invoke(p, null); } catch { }
        if (zanim != null)
        {
            // The falling pose is kept for the whole flight except the crouch before lift-off,
            // which shows as on ground.
            zanim.SetBool(FallingHash, !lifting);
            zanim.SetBool(GroundHash, lifting);
            zanim.SetBool(WaterHash, false);
            zanim.SetBool(FlyingHash, false);
            zanim.SetFloat(ForwardHash, 0f);
            zanim.SetFloat(SideHash, 0f);
        }
    }
    private static void Flaring(Player p, bool on)
    {
        // Acts only on a change, so the tag and log event fire once per flare.
        if (on == _flaring) return;
        _flaring = on;
        PlayerAnims.Tag(p, LandTag, on);
        if (on) PAnimLog.Event(Lang.T("підліт до посадки"));
    }
    private static bool GroundAhead(Vector3 pos, Vector3 vel)
    {
        if (Time.time - _aheadAt < 0.05f) return _ahead;
        _aheadAt = Time.time;
        Vector3 dir = vel.normalized;
        // Cast length is 0.3 s of travel clamped to between 1.5 and 4 m, so 13 m/s gives 3.9 m. A
        // normal.y above 0.6 accepts only surfaces flatter than about 53°.
        float len = Mathf.Clamp(vel.magnitude * 0.3f, 1.5f, 4f);
        _ahead = Physics.SphereCast(pos + Vector3.up * 0.5f, 0.3f, dir, out RaycastHit hit, len,
            RavenMotor.Mask) && hit.normal.y > 0.6f;
        return _ahead;
    }
    private static float _heightAt = -1f;
    private enum Phase { None, Lift, Fly, Sink, Ground }
    private static float HeightAt(Vector3 pos)
    {
        if (Time.time - _heightAt < 0.05f) return _height;
        _heightAt = Time.time;
        // The ray starts 0.3 m above the feet and the offset is taken off again. A miss counts as
        // 300 m.
        float dist = Physics.Raycast(pos + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 300f, RavenMotor.Mask)
            ? hit.distance - 0.3f : 300f;
        float water = ZoneSystem.instance != null ? pos.y - ZoneSystem.instance.m_waterLevel : 300f;
        // The altitude is the closer of ground and water, never below zero. _overWater records
        // that the water is the closer one.
        _height = Mathf.Max(0f, Mathf.Min(dist, water));
        _overWater = water < dist;
        return _height;
    }
    private static SE_Stats _safe;
    private static readonly MethodInfo SetCrouchM = AccessTools.Method(typeof(Character), "SetCrouch");
    private static readonly FieldInfo CrouchToggled = AccessTools.Field(typeof(Player), "m_crouchToggled");
    private static void Safe(Player p, float seconds)
    {
        SE_Stats s = RavenFx.Template(ref _safe, SafeName);
        s.m_name = Lang.W("Крила Одіна");
        s.m_tooltip = Lang.T("Хугін тримає тебе в повітрі: падіння не шкодить");
        s.m_icon = AbilityIcons.ForEffect("hflight");
        s.m_ttl = seconds;
        s.m_fallDamageModifier = -1f;
        // Removes the effect before adding it again, so the new ttl always applies rather than the
        // old remaining time.
        p.GetSEMan().RemoveStatusEffect(SafeName.GetStableHashCode(), true);
        p.GetSEMan().AddStatusEffect(s, true, 0, 0f);
    }
    private static void Burst(Player p)
    {
        if (p == null) return;
        Vector3 at = p.transform.position, chest = at + Vector3.up * 1.2f;
        Feathers.Gust(p);
        Feathers.Ring(at, 140, 4f);
        Feathers.Dust(at, 14, 2.5f);
        for (int i = 0; i < 4; i++) Feathers.Shed(chest + Random.insideUnitSphere * 0.6f, i % 2 == 1, 45);
        RavenFx.Play("sfx_raven_flap", chest, Quaternion.identity);
        RavenFx.Play("vfx_offering", at + Vector3.up * 0.5f, Quaternion.identity);
    }
    private static void Hop(Player p)
    {
        if (p == null) return;
        Feathers.Gust(p);
        Feathers.Ring(p.transform.position, 70, 3f);
        RavenFx.Play("sfx_raven_flap", p.transform.position + Vector3.up * 1.2f, Quaternion.identity);
    }
    private static void Landing(Player p)
    {
        if (p == null) return;
        Vector3 at = p.transform.position;
        Feathers.Ring(at, 60, 2.5f);
        Feathers.Dust(at, 8, 1.8f);
        RavenFx.Play("sfx_raven_flap", at + Vector3.up, Quaternion.identity);
    }
    private static bool _noCrouch;
    internal static bool CrouchBlocked() => _noCrouch;
    /// <summary>
    /// Clears both the toggled and the held crouch state, and sets a block that the crouch patch
    /// enforces.
    /// </summary>
    private static void HoldCrouch(Player p)
    {
        _noCrouch = true;
        if (p == null) return;
        try { if (CrouchToggled != null) CrouchToggled.SetValue(p, false); } catch { }
        try { if (SetCrouchM != null) SetCrouchM.Invoke(p, new object[] { false }); } catch { }
    }
    private static void ReleaseCrouch()
    {
        // The block stays on while airborne and after landing until the crouch button is released.
        // A crouch held to descend therefore does not carry over into a crouch on the ground.
        if (!_noCrouch || InAir()) return;
        if (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch")) return;
        _noCrouch = false;
    }
}
