/*
 * Decides whether the local player's body animation may play a requested clip, using a priority
 * ladder and a single timed slot. Play checks the player's state and either starts the clip
 * through Start or stores it as one pending request via Queue. Tick must be called regularly: it
 * expires the timed slot and retries the pending request. Scene and SceneEnd hold the slot open
 * indefinitely at the top priority. _cur, _until, _endedAt and _wait are shared state used by
 * every entry point.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class Gestures
    {
        /// <summary>
        /// Order matters: comparisons such as pri &lt;= _cur and pri &gt;= Answer rely on
        /// declaration order, with Moment as the highest.
        /// </summary>
        internal enum Pri
        {
            Ambient,
            Answer,
            React,
            Moment,
        }

        internal static float QueueWait = 1.5f;
        internal static float AmbientGap = 8f;
        internal static float RunSpeed = 4.5f;
        internal static float Fade = 0.2f;

        private static Pri _cur;
        /// <summary>
        /// Time at which the current clip counts as finished; -1 means no timed clip, and
        /// float.MaxValue marks a running scene.
        /// </summary>
        private static float _until = -1f;
        /// <summary>
        /// Starts at -999 so the first Ambient clip passes the gap check at once, since -999 + 8 is
        /// already in the past.
        /// </summary>
        private static float _endedAt = -999f;
        private static Ask _wait;

        private static readonly MethodInfo SetCrouchM =
            AccessTools.Method(typeof(Character), "SetCrouch");
        private static readonly MethodInfo StopEmoteM =
            AccessTools.Method(typeof(Player), "StopEmote");
        private static readonly FieldInfo CrouchToggled =
            AccessTools.Field(typeof(Player), "m_crouchToggled");

        private sealed class Ask
        {
            public bool Munin;
            public string Clip;
            public Pri Pri;
            public bool Sided;
            public bool Seated;
            public float Until;
        }

        internal static bool Play(Player p, bool munin, string clip, Pri pri,
            bool sided = true, bool seated = false)
        {
            if (!Basic(p))
                return false;
            BodyAnimator a = BodyAnimator.For(p);
            if (a == null)
                return false;
            // Only clips with the "arm_" prefix may play while the arm perch is held; any other
            // clip of React priority or higher lowers the arm first.
            if (ArmPerch.Holding(p) && !clip.StartsWith("arm_", System.StringComparison.Ordinal))
            {
                if (pri < Pri.React)
                    return false;
                ArmPerch.Down(p);
            }
            if (!BodyFree(p, pri, seated))
            {
                // Only Answer and higher requests are kept for later, and only when the player is
                // standing and moving fast.
                if (pri >= Pri.Answer && !seated && Moving(p))
                    Queue(munin, clip, pri, sided, seated);
                return false;
            }
            bool on = a.Playing(PAnimate.Body);
            // A clip can interrupt only a timed clip of lower priority; once _until has passed,
            // even a higher priority waits in the queue until Tick runs.
            bool timed = on && Time.time < _until;
            if (on)
            {
                if (!timed || pri <= _cur)
                {
                    if (pri >= Pri.Answer)
                        Queue(munin, clip, pri, sided, seated);
                    return false;
                }
            }
            // Spaces out Ambient clips: one ending at 10s blocks further ambient clips until 18s.
            if (pri == Pri.Ambient && Time.time < _endedAt + AmbientGap)
                return false;
            return Start(p, a, munin, clip, pri, sided);
        }

        internal static bool Scene(Player p, string clip, float fade)
        {
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer) ||
                BodyClips.Find(clip) == null)
            {
                return false;
            }
            Stand(p);
            if (ArmPerch.Holding(p))
                ArmPerch.Down(p);
            BodyClips.Play(p, PAnimate.Body, clip, fade);
            // With _until at float.MaxValue, Tick never expires the scene, and nothing outranks
            // Moment, so every Play call is refused until SceneEnd.
            _cur = Pri.Moment;
            _until = float.MaxValue;
            _wait = null;
            return true;
        }

        internal static void Stand(Player p)
        {
            if (p == null)
                return;
            if (p.IsCrouching() || (CrouchToggled != null && (bool)CrouchToggled.GetValue(p)))
            {
                if (CrouchToggled != null) CrouchToggled.SetValue(p, false);
                if (SetCrouchM != null) SetCrouchM.Invoke(p, new object[] { false });
            }
            StopEmote(p);
            if (p.IsAttached())
                p.AttachStop();
        }

        internal static void StopEmote(Player p)
        {
            if (p != null && p.InEmote() && StopEmoteM != null)
                StopEmoteM.Invoke(p, null);
        }

        internal static void SceneEnd(Player p, float fade)
        {
            // Does nothing unless a scene holds the slot, so it cannot cut off an ordinary timed
            // clip.
            if (_until != float.MaxValue)
                return;
            _until = _endedAt = Time.time;
            if (p != null)
                BodyClips.Stop(p, PAnimate.Body, fade);
        }

        internal static void Tick()
        {
            // Records when the clip ended, so the ambient gap counts from that moment.
            if (_until > 0f && Time.time >= _until)
            {
                _endedAt = _until;
                _until = -1f;
            }
            Ask a = _wait;
            if (a == null)
                return;
            if (Time.time > a.Until)
            {
                _wait = null;
                return;
            }
            Player p = Player.m_localPlayer;
            if (!Basic(p) || !BodyFree(p, a.Pri, a.Seated))
                return;
            BodyAnimator anim = BodyAnimator.For(p);
            // Keeps waiting while a clip still plays that it could not interrupt; after expiry
            // _until is -1, so any clip still playing blocks it.
            if (anim == null || (anim.Playing(PAnimate.Body) &&
                (Time.time >= _until || a.Pri <= _cur)))
            {
                return;
            }
            _wait = null;
            Start(p, anim, a.Munin, a.Clip, a.Pri, a.Sided);
        }

        private static bool Start(Player p, BodyAnimator a, bool munin, string clip,
            Pri pri, bool sided)
        {
            // Sided clips get an "r" or "l" suffix depending on which shoulder the model is on.
            string name = sided ? clip + (RightSide(p, munin) ? "r" : "l") : clip;
            var cilp = BodyClips.Find(name);
            if (cilp == null)
                return false;
            float speed = Random.Range(0.92f, 1.08f);
            BodyClips.Play(p, PAnimate.Body, name, Fade, speed);
            _cur = pri;
            // The length is divided by the random speed: a 2 s clip at speed 0.95 holds the slot
            // for about 2.1 s.
            _until = Time.time + cilp.Length / speed;
            // The pending request is dropped if the clip just started has equal or higher
            // priority.
            if (_wait != null && _wait.Pri <= pri)
                _wait = null;
            return true;
        }

        private static void Queue(bool munin, string clip, Pri pri, bool sided, bool seated)
        {
            // A newer request replaces the pending one unless that one has higher priority and has
            // not yet expired after QueueWait.
            if (_wait != null && _wait.Pri > pri && Time.time < _wait.Until)
                return;
            _wait = new Ask
            {
                Munin = munin,
                Clip = clip,
                Pri = pri,
                Sided = sided,
                Seated = seated,
                Until = Time.time + QueueWait,
            };
        }

        private static bool Basic(Player p)
        {
            return p != null &&
                   ReferenceEquals(p, Player.m_localPlayer) &&
                   !p.IsDead() &&
                   RavenSkills.Animations &&
                   !OdinWings.Flying() &&
                   !p.InAttack() &&
                   !p.IsBlocking();
        }

        private static bool BodyFree(Player p, Pri pri, bool seated)
        {
            if (p.InWater() || p.IsRiding() || p.InDodge())
                return false;
            bool sat = Seated(p);
            // A request must match the sitting state: seated clips play only while sitting,
            // standing clips only while not.
            if (seated != sat)
                return false;
            if (!sat)
            {
                if (p.InEmote() || p.IsAttached())
                    return false;
            }
            // Ambient and Answer clips are refused above RunSpeed; React and Moment may play while
            // moving.
            if (!sat && pri <= Pri.Answer && Moving(p))
                return false;
            return true;
        }

        internal static bool Seated(Player p)
        {
            return Cozy.Sitting(p);
        }

        private static bool Moving(Player p)
        {
            return p.GetVelocity().magnitude > RunSpeed;
        }

        internal static bool RightSide(Player p, bool munin)
        {
            GameObject model = Shoulder.ModelOf(p, munin);
            if (model != null)
            {
                return Vector3.Dot(model.transform.position - p.transform.position,
                    p.transform.right) >= 0f;
            }
            // With no model found, munin falls back to the left side and anything else to the
            // right.
            return !munin;
        }
    }
}
