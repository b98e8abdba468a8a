using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Hugin's Leap: while it is in effect the wearer's jumps reach higher and carry
    // further, and falls from those heights do none of their usual damage.
    internal static class Leap
    {
        internal const string EffectName = "RavenWatch_Leap";
        /// <summary>
        /// Must stay in step with EffectName, since On and End look the effect up by this hash.
        /// </summary>
        internal static readonly int Hash = "RavenWatch_Leap".GetStableHashCode();
        internal static float Seconds = 10f;
        internal static float SecondsTop = 40f;
        internal static float Height = 12.5f;
        internal static float Forward = 45f;
        internal static float ForwardTop = 65f;
        internal static bool FromGround;
        private static SE_Stats _template;

        internal static float Duration()
        {
            // Adding 0.5 before Floor rounds to whole seconds. For example, 24.6 becomes 25.
            return Mathf.Floor(Trust.LerpGift("leap", Seconds, SecondsTop) * GiftUp.Power("leap") + 0.5f);
        }

        internal static float HeightNow()
        {
            return Height * Trust.Mul(false, 0.05f);
        }

        internal static float ForwardNow()
        {
            return Trust.LerpGift("leap", Forward, ForwardTop);
        }

        internal static void Start(Player p)
        {
            SE_Stats se = RavenFx.Template(ref _template, EffectName);
            se.m_name = Lang.W("Злет Хугіна");
            se.m_tooltip = Lang.F("Кожен стрибок із землі — на {0} м угору. Падіння не шкодить, поки діє закляття", Mathf.RoundToInt(HeightNow()));
            se.m_icon = AbilityIcons.ForEffect("leap");
            se.m_ttl = Mathf.Max(1f, Duration());
            // A modifier of -1 is meant to cancel all fall damage while the effect lasts.
            se.m_fallDamageModifier = -1f;
            p.GetSEMan().AddStatusEffect(se);
        }

        private static readonly FieldInfo Body = AccessTools.Field(typeof(Character), "m_body");
        private static readonly FieldInfo MoveDir = AccessTools.Field(typeof(Character), "m_moveDir");
        private static readonly MethodInfo TakesInput = AccessTools.Method(typeof(Player), "TakeInput");
        private static float _correction = 1f;
        private static float _jumpedAt = -100f;

        internal static void Reset()
        {
            _flying = false;
            _measuring = false;
            FromGround = false;
            _stopping = false;
        }

        private static bool _stopping;
        private static bool _secondUsed;

        /// <summary>
        /// A flag left over from an earlier leap has no effect once the status effect is gone.
        /// </summary>
        internal static bool Stopping(Player p) { return _stopping && On(p); }

        internal static bool StopPending { get { return _stopping; } }

        // Stop: end the wings from the ground, or let them fold once he is down.
        internal static void Stop(Player p)
        {
            if (p == null || !On(p)) return;
            if (p.IsOnGround() || p.IsSwimming()) { End(p); return; }
            // In the air the effect stays on, so the fall is still free of damage; Tick ends it
            // after landing.
            _stopping = true; // folds on the way down; landing does the rest
        }

        private static void End(Player p)
        {
            _stopping = false;
            _flying = false;
            p.GetSEMan().RemoveStatusEffect(Hash);
        }

        internal static bool Gliding(Player p)
        {
            // The first 0.15 s after take-off are not yet gliding, and anything past 30 s is no
            // longer treated as part of the jump.
            return p != null && Time.time - _jumpedAt < 30f && Time.time - _jumpedAt > 0.15f && !p.IsOnGround() && On(p);
        }

        internal static bool On(Character c)
        {
            return c != null && c == Player.m_localPlayer && c.GetSEMan().HaveStatusEffect(Hash);
        }

        // The speed that climbs the wearer the current height above an ordinary jump.
        internal static float Speed()
        {
            float g = Mathf.Max(1f, -Physics.gravity.y);
            // From v² = 2gh, the take-off speed that reaches the given height. At g = 20 and 12.5
            // m, that is sqrt(500), about 22.4, then scaled by the learned correction.
            return Mathf.Sqrt(2f * g * Mathf.Max(1f, Height * Trust.Mul(false, 0.05f))) * _correction;
        }

        // The jump as the game wrote it is replaced outright - upward speed and one move
        // of its own - with one measured against the height, sending him forward when the
        // stick was held.
        internal static void Shape(ref Vector3 vel)
        {
            Vector3 flat = new Vector3(vel.x, 0f, vel.z);
            vel.y = Speed();
            // Below 1.5 of flat speed the jump counts as standing and goes straight up, with no
            // drift.
            if (flat.magnitude < 1.5f || Forward <= 0f) { vel.x = 0f; vel.z = 0f; return; }
            float g = Mathf.Max(1f, -Physics.gravity.y);
            float rise = Mathf.Max(1f, Height * Trust.Mul(false, 0.05f));
            // Time to climb and fall back to the same height. At 12.5 m and g = 20 that is
            // 2·sqrt(1.25), about 2.24 s, so 45 m of reach needs about 20 per second.
            float airtime = 2f * Mathf.Sqrt(2f * rise / g);
            // the forward reach is spread over the time of a rise to that height and back
            Vector3 h = flat.normalized * (ForwardNow() / airtime);
            vel.x = h.x;
            vel.z = h.z;
        }

        internal static void Begin(Player p, Vector3 vel)
        {
            _measuring = true;
            _startY = _topY = p.transform.position.y;
            Vector3 flat = new Vector3(vel.x, 0f, vel.z);
            _flying = flat.magnitude > 0.1f; // standing jump: fall back down, keys will not move you
            _dir = _flying ? flat.normalized : Vector3.zero;
            _hSpeed = flat.magnitude;
            _flightStart = Time.time;
            _jumpedAt = Time.time;
        }

        // A second jump in the air, once per leap, when the twist allows it.
        internal static void Second(Player p)
        {
            if (p == null || !On(p)) { _secondUsed = false; return; }
            if (p.IsOnGround() || p.IsSwimming()) { _secondUsed = false; return; }
            // Not within 0.3 s of the last jump, so the press that started the leap cannot also
            // trigger the second one.
            if (_secondUsed || Time.time - _jumpedAt < 0.3f) return;
            if (!ZInput.GetButtonDown("Jump") && !ZInput.GetButtonDown("JoyJump")) return;
            if (!Twists.Two("leap")) return;
            // a chat line or a crafting box must not spend the second wing
            bool takes = false;
            // Reflection may fail or return no value; any error counts as not taking input.
            try { takes = TakesInput != null && (bool)TakesInput.Invoke(p, null); } catch { }
            Rigidbody body = Body != null ? Body.GetValue(p) as Rigidbody : null;
            if (!takes || body == null) return;
            _secondUsed = true;
            object d = MoveDir != null ? MoveDir.GetValue(p) : null;
            Vector3 dir = d is Vector3 ? (Vector3)d : Vector3.zero;
            dir.y = 0f;
            // only move again with the stick held; standing still keeps his forward drift
            if (dir.sqrMagnitude > 0.01f)
            {
                _dir = dir.normalized;
                _hSpeed = Mathf.Max(_hSpeed, 6f);
                _flying = true;
                _flightStart = Time.time;
            }
            // With no steered course, the current horizontal velocity is kept, so only the
            // vertical part is replaced.
            Vector3 v = _flying ? _dir * _hSpeed : new Vector3(body.linearVelocity.x, 0f, body.linearVelocity.z);
            body.linearVelocity = new Vector3(v.x, Speed() * Twists.SecondFlap, v.z);
            // Reset so Gliding and the stop check count time from this flap.
            _jumpedAt = Time.time;
            ZSyncAnimation animator = p.GetComponent<ZSyncAnimation>();
            if (animator != null) animator.SetTrigger("jump");
            LeapFx.Flap(p);
            LeapFx.Feathers(p); // the second wing throws another burst of feathers
        }

        private static bool _flying;
        private static Vector3 _dir;
        private static float _hSpeed;
        private static float _flightStart;

        // The course turns toward the keys at most this many degrees a second, so it
        // swings round rather than snapping.
        private const float TurnDegrees = 60f;

        // While he is airborne on the wings, keep his horizontal speed and steer it
        // toward where the keys point.
        internal static void Hold(Character c)
        {
            if (!_flying || c != Player.m_localPlayer) return;
            // Right after take-off he may still touch the ground, so landing only counts
            // after a short wait.
            bool settled = Time.time - _flightStart > 0.3f && c.IsOnGround();
            // After 30 s the steering lets go even if he is still airborne, so a stuck flag cannot
            // hold velocity forever.
            if (settled || c.IsSwimming() || c.IsDead() || Time.time - _flightStart > 30f) { _flying = false; return; }
            Rigidbody body = Body != null ? Body.GetValue(c) as Rigidbody : null;
            if (body == null) { _flying = false; return; }
            object d = MoveDir != null ? MoveDir.GetValue(c) : null;
            Vector3 dir = d is Vector3 ? (Vector3)d : Vector3.zero;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f)
                _dir = Vector3.RotateTowards(_dir, dir.normalized, TurnDegrees * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
            Vector3 v = body.linearVelocity;
            Vector3 flat = _dir * _hSpeed;
            // Only the horizontal part is overwritten; gravity keeps full control of the vertical.
            body.linearVelocity = new Vector3(flat.x, v.y, flat.z);
        }

        // Feathers ride him from the moment the wings are on until they are off.
        private static void Feathers(Player p)
        {
            if (p != null) LeapFeathers.Update(p, On(p));
        }

        private static float _airSince = -1f;
        private static float _landedAt = -10f;

        // A landing is when the jump has ended and the ground is underfoot again.
        private static void Landing(Player p)
        {
            if (p == null || !On(p) || p.IsDead()) { _airSince = -1f; return; }
            if (!p.IsOnGround()) { if (_airSince < 0f) _airSince = Time.time; return; }
            // A landing needs more than 0.45 s in the air and at least 0.6 s since the last one,
            // so small bumps and bounces raise no feathers.
            if (_airSince >= 0f && Time.time - _airSince > 0.45f && Time.time - _landedAt > 0.6f)
            {
                _landedAt = Time.time;
                LeapFx.Land(p); // the hop into the ground kicks a ring of feathers up
            }
            _airSince = -1f;
        }

        internal static void Tick(Player p)
        {
            // A pending stop folds the wings once he is down again.
            if (_stopping && (p == null || !On(p))) _stopping = false;
            // The 0.3 s wait keeps the take-off frame, when he still touches ground, from ending
            // the leap.
            if (_stopping && Time.time - _jumpedAt > 0.3f && (p.IsOnGround() || p.IsSwimming())) End(p);
            Feathers(p);
            Landing(p);

            if (!_measuring || p == null) return;
            float y = p.transform.position.y;
            if (y > _topY) { _topY = y; return; }
            // Within half a metre of the top counts as still near the apex, so measuring goes on.
            if (y > _topY - 0.5f) return; // not on the way down yet
            _measuring = false;
            float gained = _topY - _startY;
            // Short gains and leaps cut off by landing on something are too unreliable to learn
            // from.
            if (gained < 5f || p.IsOnGround()) return;
            // Terrain may intervene, so the next leap corrects from what this one claimed.
            _correction = Mathf.Clamp(_correction * Mathf.Sqrt(Height * Trust.Mul(false, 0.05f) / gained), 0.5f, 3f);
            if (Plugin.Instance != null) Plugin.Instance.Log("Hugin's leap reached " + gained.ToString("0.0") + " m of " + Height.ToString("0") + "; speed correction now " + _correction.ToString("0.00"));
        }

        private static float _startY;
        private static float _topY;
        private static bool _measuring;
    }

    internal static class LeapFx
    {
        private const string RpcFeathers = "RavenWatch_LeapFeathers";
        private const string RpcFlap = "RavenWatch_LeapFlap";
        private const string RpcLand = "RavenWatch_LeapLand";

        internal static void Register()
        {
            RavenFx.Register(RpcFeathers, SpawnFeathers);
            RavenFx.Register(RpcFlap, SpawnFlap);
            RavenFx.Register(RpcLand, SpawnLand);
        }

        internal static void Feathers(Player p) { RavenFx.Broadcast(RpcFeathers, p, SpawnFeathers); }
        internal static void Flap(Player p) { RavenFx.Broadcast(RpcFlap, p, SpawnFlap); }
        internal static void Land(Player p) { RavenFx.Broadcast(RpcLand, p, SpawnLand); }

        // A vanishing sound, a ring of feathers and dust where he stands. Every client
        // plays its own.
        private static void SpawnFeathers(Player p)
        {
            try
            {
                WeldaVex.Feathers.VanishSound(p.transform.position + Vector3.up * 1.2f);
                WeldaVex.Feathers.Ring(p.transform.position, WeldaVex.Feathers.RingCount, WeldaVex.Feathers.RingRadius);
                WeldaVex.Feathers.Dust(p.transform.position, 14, 2.5f);
            }
            catch (System.Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Leap feathers failed: " + e.Message);
            }
        }

        private static void SpawnLand(Player p)
        {
            try
            {
                WeldaVex.Feathers.Ring(p.transform.position, WeldaVex.Feathers.LandCount, WeldaVex.Feathers.LandRadius);
                WeldaVex.Feathers.Dust(p.transform.position, 8, 1.6f);
            }
            catch (System.Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Leap landing failed: " + e.Message);
            }
        }

        // The sound of a wing flap over him.
        private static void SpawnFlap(Player p)
        {
            RavenFx.Play("sfx_raven_flap", p.transform.position + Vector3.up * 1.2f, p.transform.rotation);
        }
    }

    // Owns the falling-feather trail at the feet, attaching and detaching it as the
    // effect comes and goes.
    internal static class LeapFeathers
    {
        private static ParticleSystem _fx;
        private static Material _mat;

        internal static void Update(Player p, bool on)
        {
            // Created once per activation; later calls while on keep the same trail.
            if (on && _fx == null) { _fx = Feathers.FeetTrail(p); return; }
            if (!on && _fx != null) { Feathers.EndTrail(_fx); _fx = null; }
        }

        internal static Material Material()
        {
            return Mat();
        }

        // The feathers borrow the particle material of the wisp effect, falling back to a
        // plain sprite shader when there is none.
        private static Material Mat()
        {
            if (_mat != null) return _mat;
            GameObject fx = RavenLight.Wisp();
            if (fx != null)
            {
                foreach (ParticleSystemRenderer r in fx.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    // The first renderer with a material wins, and the result is cached for every
                    // later call.
                    if (r.sharedMaterial != null) { _mat = r.sharedMaterial; return _mat; }
                }
            }
            Shader shader = Shader.Find("Sprites/Default");
            // When neither the wisp nor the shader is found this stays null, so the next call
            // tries again.
            if (shader != null) _mat = new Material(shader);
            return _mat;
        }
    }

    // After each motion update, Hugin's Leap holds and steers the flight's horizontal speed.
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class LeapFlightPatch
    {
        private static void Postfix(Character __instance)
        {
            try { Leap.Hold(__instance); }
            catch (System.Exception e) { PatchGuard.Fail("LeapFlightPatch", e); }
        }
    }

    // Marks the jumps that came from the ground while the leap is on, so only those
    // are reshaped.
    [HarmonyPatch(typeof(Character), "Jump")]
    internal static class LeapJumpPatch
    {
        // no mark while a stop is pending
        private static void Prefix(Character __instance) { try { Leap.FromGround = Leap.On(__instance) && !Leap.StopPending && __instance.IsOnGround(); } catch (System.Exception e) { PatchGuard.Fail("LeapJumpPatch", e); } }
        /// <summary>
        /// Cleared after every jump, so a mark that ForceJump never used cannot reshape a later
        /// one.
        /// </summary>
        private static void Postfix() { try { Leap.FromGround = false; } catch (System.Exception e) { PatchGuard.Fail("LeapJumpPatch", e); } }
    }

    // The marked jump's velocity is reshaped into the leap before ForceJump applies it.
    [HarmonyPatch(typeof(Character), "ForceJump")]
    internal static class LeapForceJumpPatch
    {
        private static void Prefix(Character __instance, ref Vector3 vel)
        {
            try
            {
                if (!Leap.FromGround || __instance != Player.m_localPlayer) return;
                // Cleared before reshaping, so the reshape happens only once even if this jump is
                // handled again.
                Leap.FromGround = false;
                Leap.Shape(ref vel);
                Leap.Begin((Player)__instance, vel);
                LeapFx.Flap((Player)__instance);
            }
            catch (System.Exception e) { PatchGuard.Fail("LeapForceJumpPatch", e); }
        }
    }
}
