/*
 * Turns the player's head, not his body, through the game's CharacterAnimEvent look-at, using a
 * helper transform placed along a smoothed direction. At sets a scene aim and Talk follows a
 * speaker's eyes. Each frame Tick prefers the aim over the talk target, looks straight ahead while
 * the camera or scene watching holds the player, and otherwise hands the head back. End and
 * TalkEnd each clear their own target, and release the head only when the other is gone too.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Куди гравець дивиться — ГОЛОВОЮ, не повертаючись.
    // «player look X» — на ціль (місце, «bird», «npc.ім'я»), «player look forward» — прямо.

    internal static class StoryLook
    {
        internal static float Ease = 0.35f;
        internal static float Far = 10f;
        internal static float Settle = 0.4f;
        internal static float FollowStep = 0.15f;
        internal static float LogEvery = 2f;
        internal static float OffSaid = 15f;

        private static Func<Vector3> _aim;   // куди дивитись головою (час сцени)
        /// <summary>
        /// Eyes of the character the player talks with; used only while no scene aim is set.
        /// </summary>
        private static Func<Vector3> _talk;
        private static CharacterAnimEvent _on;
        private static Transform _point;
        /// <summary>
        /// Smoothed head direction, carried between frames.
        /// </summary>
        private static Vector3 _dir;
        private static float _logAt;
        private static bool _told;

        private static readonly FieldInfo FHeadDir = AccessTools.Field(typeof(CharacterAnimEvent), "m_headLookDir");
        private static readonly FieldInfo FWeight = AccessTools.Field(typeof(CharacterAnimEvent), "m_lookAtWeight");

        /// <summary>
        /// The eye point moves on only when the speaker shifts more than FollowStep, so small sway
        /// does not shake the head; once the character is gone, the last point stays.
        /// </summary>
        internal static void Talk(Character who)
        {
            if (who == null) { _talk = null; return; }
            Vector3 last = who.GetEyePoint();
            _talk = () =>
            {
                if (who != null)
                {
                    Vector3 now = who.GetEyePoint();
                    if ((now - last).sqrMagnitude > FollowStep * FollowStep) last = now;
                }
                return last;
            };
        }

        internal static void TalkEnd()
        {
            if (_talk == null) return;
            _talk = null;
            if (_aim == null) Free();
        }

        /// <summary>
        /// Returns null on success, otherwise a message. Things, the bird and npc.* targets are
        /// looked up again on every call, keeping the last point if lookup fails, and npc targets
        /// are raised 1.5 m. Any other name is a place whose top is fixed once.
        /// </summary>
        internal static string At(string what)
        {
            if (what == "forward") { _aim = null; return null; }
            bool thing = StoryWhere.IsThing(what);
            if (what == "bird" || what.StartsWith("npc.") || thing)
            {
                Vector3 at;
                if (!StoryWhere.Find(what, out at)) return "player look: нема «" + what + "»";
                float up = (what == "bird" || thing) ? 0f : 1.5f;
                Vector3 last = at + Vector3.up * up;
                _aim = () =>
                {
                    Vector3 p;
                    if (StoryWhere.Find(what, out p)) last = p + Vector3.up * up;
                    return last;
                };
                return null;
            }
            Vector3 top;
            if (!StoryWhere.Top(what, out top)) return "player look: нема місця «" + what + "»";
            _aim = () => top;
            return null;
        }

        internal static void Tick(Player p)
        {
            Func<Vector3> pick = _aim ?? _talk;
            // Nothing to look at, and no camera or watching holds the player: the head goes back
            // to the game.
            if (pick == null && !StoryCamera.TakesPlayer && !StoryScenes.Watching) { Free(); return; }
            // On the first taken frame the direction starts where the player already looks, so the
            // head does not jump.
            if (_on == null)
            {
                _on = p.GetComponentInChildren<CharacterAnimEvent>();
                if (_on == null) return;
                if (_point == null) _point = new GameObject("RavenWatch_look").transform;
                _dir = p.GetLookDir();
                _on.m_lookAt = _point;
            }
            Vector3 head = p.GetHeadPoint();
            Vector3 wish = pick != null ? pick() - head : p.transform.forward;
            // A target within 0.1 m of the head gives no usable direction.
            if (wish.sqrMagnitude < 0.01f) wish = p.transform.forward;
            wish.Normalize();
            // Наче він сам побачив і повернувся: плавно.
            _dir = Vector3.Angle(_dir, wish) < Settle ? wish : Vector3.Slerp(_dir, wish, 1f - Mathf.Exp(-Time.deltaTime / Ease));
            Vector3 target = head + _dir * Far;
            if ((target - _point.position).sqrMagnitude > 0.0001f) _point.position = target;
            // Diagnostics only with Blueprint.On, at most every LogEvery seconds: logged the first
            // time, and whenever the game's head direction is more than OffSaid degrees from ours.
            if (!Blueprint.On || Time.time < _logAt) return;
            _logAt = Time.time + LogEvery;
            Vector3 got = FHeadDir != null ? (Vector3)FHeadDir.GetValue(_on) : _dir;
            bool off = Vector3.Angle(got, _dir) > OffSaid;
            if (off || !_told)
            {
                _told = true;
                Story.Log(Describe(p));
            }
        }

        internal static string Describe(Player p)
        {
            if (p == null) return "head: no player";
            string kind = _aim != null ? "aim" : (_talk != null ? "talk" : ((StoryCamera.TakesPlayer || StoryScenes.Watching) ? "forward" : "his own"));
            if (_on == null) return "head: " + kind + ", not taken (camera " + StoryCamera.Active + ", watching " + StoryScenes.Watching + ")";
            Vector3 got = FHeadDir != null ? (Vector3)FHeadDir.GetValue(_on) : Vector3.zero;
            BodyAnimator b = BodyAnimator.Of(p);
            return "head: " + kind
                + ", the game turns it " + Mathf.RoundToInt(Vector3.Angle(got, _dir)) + " deg off our aim"
                + ", " + Mathf.RoundToInt(Vector3.SignedAngle(p.transform.forward, got, Vector3.up)) + " deg from his body"
                + "; weights: look " + _on.m_lookWeight.ToString("0.00")
                + ", at " + (FWeight != null ? ((float)FWeight.GetValue(_on)).ToString("0.00") : "?")
                + ", head " + _on.m_headLookWeight.ToString("0.00")
                + ", clamp " + _on.m_lookClamp.ToString("0.00")
                + "; a clip holds it " + (b != null ? b.HeadFree.ToString("0.00") : "-");
        }

        /// <summary>
        /// Resetting _told makes the next aim log its first report.
        /// </summary>
        internal static void End()
        {
            _aim = null;
            _told = false;
            if (_talk == null) Free();
        }

        /// <summary>
        /// Detaches the look-at and destroys the helper so the next Tick starts fresh.
        /// </summary>
        private static void Free()
        {
            if (_on != null) _on.m_lookAt = null;
            if (_point != null) UnityEngine.Object.Destroy(_point.gameObject);
            _on = null;
            _point = null;
        }
    }
}
