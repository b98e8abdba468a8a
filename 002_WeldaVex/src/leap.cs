using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

internal static class Leap
{
    internal const string EffectName = "RavenWatch_Leap";
    internal static readonly int Hash = EffectName.GetStableHashCode();

    internal static float Seconds = 7.5f;     // the spell's length at the lowest trust
    internal static float SecondsTop = 30f;   // the spell's length at the highest trust
    internal static float Height = 12.5f;     // metres at the base trust
    internal static float Forward = 30f;      // metres at the base trust
    private const float TurnDegrees = 60f;    // steering speed, degrees per second

    // How long the power lasts at the current trust.
    internal static float Duration()
    {
        // Rounded to the nearest whole second: 18.4 becomes 18, 18.5 becomes 19.
        return Mathf.Floor(Trust.Lerp(false, Seconds, SecondsTop) * GiftUp.Power("leap") + 0.5f);
    }
    internal static float HeightNow() => Height * Trust.Mul(false, 0.05f);
    internal static float ForwardNow() => Forward * Trust.Mul(false, 0.05f);
    private static SE_Stats _template;

    // Set around the engine's jump so ForceJump knows the jump began on solid
    // ground, the only kind Leap may raise.
    internal static bool FromGround;
    private static bool _measuring;
    private static float _startY;
    private static float _topY;
    private static bool _flying;
    private static Vector3 _dir;
    private static float _hSpeed;
    private static float _flightStart;

    // The launch speed that reaches the trust-scaled height, corrected by
    // what earlier leaps actually reached.
    internal static float Speed()
    {
        // Gravity magnitude, at least 1 so the square root and later division stay finite.
        float g = Mathf.Max(1f, -Physics.gravity.y);
        // v = sqrt(2gh): with g = 9.81 and h = 12.5 that is about 15.7 m/s before the correction.
        return Mathf.Sqrt(2f * g * Mathf.Max(1f, Height * Trust.Mul(false, 0.05f))) * _correction;
    }
    private static float _correction = 1f;
    private static float _jumpedAt = -100f;   // when the last leap began
    private static float _airSince = -1f;     // when this jump's feet left the ground
    private static float _landedAt = -10f;    // the last wing puff on the ground

    /// <summary>
    /// Shapes a ground jump: the climb reaches the height, and a moving jump
    /// carries the forward reach along its heading; a standing jump goes
    /// straight up.
    /// </summary>
    internal static void Shape(ref Vector3 vel)
    {
        // The movement that is about to happen, as the jump sees it.
        Vector3 v = new Vector3(vel.x, 0f, vel.z);
        vel.y = Speed();
        // Under 1.5 m/s of intended movement, or with no forward reach, the leap goes straight up.
        if (v.magnitude < 1.5f || Forward <= 0f) { vel.x = 0f; vel.z = 0f; return; }

        float g = Mathf.Max(1f, -Physics.gravity.y);
        // Time aloft is twice the time to the apex: 2·sqrt(2h/g), about 3.2 s for 12.5 m.
        float tFall = 2f * Mathf.Sqrt(2f * Mathf.Max(1f, Height * Trust.Mul(false, 0.05f)) / g);
        // The forward reach is spread over the whole time aloft.
        Vector3 dir = v.normalized;
        // Reach over time aloft: 30 m over 3.2 s gives about 9.4 m/s.
        Vector3 horiz = dir * (Forward * Trust.Mul(false, 0.05f) / tFall);
        vel.x = horiz.x;
        vel.z = horiz.z;
    }

    internal static void Begin(Player p, Vector3 vel)
    {
        _measuring = true;
        _startY = _topY = p.transform.position.y;
        Vector3 h = new Vector3(vel.x, 0f, vel.z);
        // A jump with almost no horizontal speed is not steered in flight.
        _flying = h.magnitude > 0.1f;
        _dir = _flying ? h.normalized : Vector3.zero;
        _hSpeed = h.magnitude;
        _flightStart = Time.time;
        _jumpedAt = Time.time;
    }

    /// <summary>
    /// After UpdateMotion: keeps the flight's horizontal speed, turning toward
    /// the steered direction at 60°/s; letting go drifts straight. Ends on
    /// landing, swimming, death or after 30 s.
    /// </summary>
    internal static void Hold(Character c)
    {
        if (!_flying || c != Player.m_localPlayer) return;
        // The first 0.3 s are ignored, since the player may still count as on the ground just
        // after launch.
        bool landed = Time.time - _flightStart > 0.3f && c.IsOnGround();
        if (landed || c.IsSwimming() || c.IsDead() || Time.time - _flightStart > 30f)
        {
            _flying = false;
            return;
        }

        Rigidbody body = Body != null ? Body.GetValue(c) as Rigidbody : null;
        if (body == null) { _flying = false; return; }

        object dv = MoveDir != null ? MoveDir.GetValue(c) : null;
        Vector3 md = dv is Vector3 ? (Vector3)dv : Vector3.zero;
        md.y = 0f;
        if (md.sqrMagnitude > 0.01f)
            _dir = Vector3.RotateTowards(_dir, md.normalized, TurnDegrees * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);

        Vector3 vel = body.linearVelocity;
        // Only the horizontal speed is held; gravity keeps the vertical.
        Vector3 hv = _dir * _hSpeed;
        body.linearVelocity = new Vector3(hv.x, vel.y, hv.z);
    }

    internal static void Reset() { _flying = false; _measuring = false; FromGround = false; }
    /// <summary>Airborne shortly after a leap while the spell lasts.</summary>
    internal static bool Gliding(Player p)
    {
        // The first 0.15 s after a leap do not count, and a leap over 30 s old no longer glides.
        return p != null && Time.time - _jumpedAt < 30f && Time.time - _jumpedAt > 0.15f && !p.IsOnGround() && On(p);
    }

    /// <summary>Whether the local player carries Hugin's Leap spell.</summary>
    internal static bool On(Character c)
    {
        return c != null && c == Player.m_localPlayer && c.GetSEMan().HaveStatusEffect(Hash);
    }

    // Keeps the feet trail in step with the spell.
    private static void Feathers(Player p)
    {
        if (p != null) LeapFeathers.Update(p, On(p));
    }

    /// <summary>
    /// The wing puff when a flight meets the ground: only while the spell is
    /// on, only after more than 0.45 s in the air, never twice in 0.6 s, seen
    /// by everyone near. Detected from the ground state itself.
    /// </summary>
    private static void Landing(Player p)
    {
        if (p == null || !On(p) || p.IsDead())
        {
            _airSince = -1f;
            return;
        }
        if (!p.IsOnGround())
        {
            // Records only the first frame off the ground, so the airtime is measured from the
            // take-off.
            if (_airSince < 0f) _airSince = Time.time;
            return;
        }
        if (_airSince >= 0f && Time.time - _airSince > 0.45f
            && Time.time - _landedAt > 0.6f)
        {
            _landedAt = Time.time;
            LeapFx.Land(p);
        }
        _airSince = -1f;
    }

    internal static void Tick(Player p)
    {
        Feathers(p);
        Landing(p);
        if (!_measuring || p == null) return;
        float y = p.transform.position.y;
        if (y > _topY) { _topY = y; return; }
        // Measuring ends only once the player has dropped half a metre below the highest point.
        if (y > _topY - 0.5f) return;   // still near the top

        _measuring = false;
        float reached = _topY - _startY;
        // Heights under 5 m or already grounded are not trusted, so the correction is left
        // unchanged.
        if (reached < 5f || p.IsOnGround()) return;   // bogged or instant landing

        // Speed scales with the square root of height, so the factor is sqrt(wanted/reached),
        // clamped to 0.5–3. Reaching 10 m of 12.5 multiplies it by about 1.12.
        _correction = Mathf.Clamp(_correction * Mathf.Sqrt(Height * Trust.Mul(false, 0.05f) / reached), 0.5f, 3f);
        if (Plugin.Instance != null)
            Plugin.Instance.Log("Hugin's leap reached " + reached.ToString("0.0") + " m of " + Height.ToString("0")
                + "; speed correction now " + _correction.ToString("0.00"));
    }

    /// <summary>Grants the Leap spell to the player.</summary>
    internal static void Start(Player p)
    {
        SE_Stats e = RavenFx.Template(ref _template, EffectName);
        e.m_name = Lang.W("Злет Хугіна");
        e.m_tooltip = Lang.F("Кожен стрибок із землі — на {0} м угору. Падіння не шкодить, поки діє закляття", Mathf.RoundToInt(HeightNow()));
        e.m_icon = AbilityIcons.ForEffect("leap", false);
        e.m_ttl = Mathf.Max(1f, Duration());
        // No fall damage while the spell lasts.
        e.m_fallDamageModifier = -1f;
        p.GetSEMan().AddStatusEffect(e, true, 0, 0f, 0);
    }

    private static readonly FieldInfo Body = AccessTools.Field(typeof(Character), "m_body");
    private static readonly FieldInfo MoveDir = AccessTools.Field(typeof(Character), "m_moveDir");

}
