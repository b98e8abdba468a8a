using System;
using UnityEngine;

namespace WeldaVex
{
    // Over-the-shoulder shot of the speaker for story beats. Not every line gets one: a beat
    // is asked for and marked off by Begin and End.
    //
    // The camera is driven through StoryCamera.Shot with a pose callback that tracks both
    // faces each frame, keeps the camera clear of walls (giving up when it would sit too
    // close), and hands the shot back when the beat ends.
    internal static class TalkCamera
    {
        internal static bool On = true;
        internal static float In = 1.4f;
        internal static float Out = 1.0f;
        internal static float Fov = 52f;
        internal static float Back = 1.05f;
        internal static float BackPerM = 0.12f;
        internal static float Side = 0.6f;          // across the listener's shoulder, off axis
        internal static float Rise = 0.18f;
        internal static float Turn = 13f;           // degrees of yaw off the line to the speaker
        internal static float Follow = 5f;
        internal static float Pull = 14f;
        internal static float Tight = 0.55f;        // a camera this close to a face is no help

        private static NpcActor _with;         // null once the shot is handed over
        private static Vector3 _look, _head;   // eased points in the world
        private static Vector3 _at;            // eased camera position
        private static bool _fresh, _turning;  // NEW speaker: snap the shot there and face it out
        private static StoryCamera.Pose _last; // last pose framed, repeated when a frame fails
        private static Func<StoryCamera.Pose> _pose;
        private static bool _gave;

        internal static void Begin(NpcActor a)
        {
            var me = Player.m_localPlayer;
            // A Begin during the hand-back of this class's own shot may take over from it; any
            // other active shot blocks it.
            bool leaving = _gave && StoryCamera.Leaving;     // the overlap resumes before it is gone
            if (!On || a == null || me == null || StoryScreen.Held || (StoryCamera.Active && !leaving))
            {
                return;   // never pull the camera out from under another shot
            }
            var c = a.GetComponent<Character>();
            if (c == null)
            {
                return;
            }
            var toward = c.GetEyePoint() - me.GetEyePoint();
            toward.y = 0f;
            // 0.04 is 0.2 squared, the same minimum span Frame requires.
            if (toward.sqrMagnitude < 0.04f)
            {
                return;   // standing in them: there is no line to take
            }
            // face the speaker before settling the shot
            StoryWalk.Face(me, toward, false);
            _turning = true;
            _with = a;
            _look = c.GetEyePoint();
            _head = me.GetEyePoint();
            _fresh = true;
            // Framing once before asking for the shot seeds _last, so Pose always has a valid pose
            // to repeat when a later frame fails.
            if (!Frame(out _last))
            {
                _with = null;  // could not frame it (no camera): give nothing back
                return;
            }
            _pose = Pose;
            _gave = false;
            StoryCamera.Shot(_pose, In);
        }

        internal static void End()
        {
            // if the turn was still running, stop it: otherwise the walk component rotates the
            // player a few more degrees after the beat, fighting whatever camera took over
            if (_turning && StoryScenes.Playing.Length == 0)
            {
                StoryWalk.Stop();
            }
            _turning = false;
            if (_pose == null)
            {
                return;
            }
            // Only hand off with Off when StoryCamera is still driving this pose; _gave records
            // that for the next Begin's overlap check.
            bool gave = _gave = StoryCamera.Driving(_pose);
            if (gave)
            {
                StoryCamera.Off(Out);
            }
            _with = null;
            _pose = null;
        }

        private static StoryCamera.Pose Pose()
        {
            // After End clears _with, Pose keeps returning the last framed pose while StoryCamera
            // eases out.
            if (_with != null && Frame(out var p))
            {
                _last = p;
            }
            return _last;
        }

        // One frame: track the two faces, close the distance when it has to, and set where
        // the camera sits on the listener's shoulder, held clear of obstacles.
        private static bool Frame(out StoryCamera.Pose pose)
        {
            pose = _last;
            var me = Player.m_localPlayer;
            var c = _with != null ? _with.GetComponent<Character>() : null;
            var gc = GameCamera.instance;
            if (me == null || c == null || gc == null)
            {
                return false;
            }
            float dt = Time.unscaledDeltaTime;
            // Frame-rate independent easing: at Follow 5 and 60 fps, k = 1 - e^(-5/60) ≈ 0.08 of
            // the gap is closed each frame, and the same fraction per second at any frame rate.
            float k = 1f - Mathf.Exp(-Follow * dt);
            _look = Vector3.Lerp(_look, c.GetEyePoint(), k);
            _head = Vector3.Lerp(_head, me.GetEyePoint(), k);
            var head = _head;
            var toward = _look - head;
            toward.y = 0f;
            float span = toward.magnitude;
            if (span < 0.2f)
            {
                return false;   // they are on top of each other: nobody is being spoken TO
            }
            toward /= span;
            var across = Vector3.Cross(Vector3.up, toward).normalized;
            // The camera backs off more for distant speakers: at a span of 3 m it sits 1.05 + 0.12
            // × 3 = 1.41 behind the listener's head.
            var want = head - toward * (Back + BackPerM * span) + across * Side + Vector3.up * Rise;
            var target = want;
            var dir = want - head;
            bool blocked = false;
            if (Physics.SphereCast(head, gc.m_raycastWidth, dir.normalized, out var hit, dir.magnitude,
                gc.m_blockCameraMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.distance < Tight)
                {
                    return false;   // a shoulder view that close is a muddy face full of near plane
                }
                // Stop 0.1 short of the hit so the sphere rests clear of the surface rather than
                // touching it.
                target = head + dir.normalized * (hit.distance - 0.1f);
                blocked = true;
            }
            // pull in as fast as it has to when blocked, ease back out otherwise
            _at = _fresh ? target : Vector3.Lerp(_at, target, blocked ? 1f - Mathf.Exp(-Pull * dt) : k);
            _fresh = false;
            var at = _at;
            // aim at THEIR face, not their feet
            var aim = _look - at;
            // The yaw offset is applied after aiming, so the speaker's face sits off centre by
            // Turn degrees.
            var rot = Quaternion.AngleAxis(-Turn, Vector3.up) * Quaternion.LookRotation(aim.normalized, Vector3.up);
            pose = new StoryCamera.Pose { At = at, Rot = rot, Fov = Fov };
            return true;
        }
    }
}
