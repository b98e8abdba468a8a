using System;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>Keeps a body's feet planted while it turns in place, and moves a foot only when it
    /// has fallen out of reach of where the body now stands.</summary>
    internal sealed class BodyTurn
    {
        /// <summary>A body whose turns are also written to the journal, besides the local player's.</summary>
        internal static Character ReportFor;
        /// <summary>The feet settle after the body stops when a settle was asked for just before.</summary>
        internal bool SettleOnStop;
        internal static bool LocalSettling;
        private bool _settling;

        /// <summary>When a settle was last asked for on this body.</summary>
        private float _settleAsked = -9f;

        private readonly Character _c;
        private Animator _anim;
        private Transform _hips, _spine1, _spine2;
        private readonly Transform[] _up = new Transform[2];
        private readonly Transform[] _low = new Transform[2];
        private readonly Transform[] _foot = new Transform[2];
        private readonly Vector3[] _plant = new Vector3[2];
        private readonly Vector3[] _rest = new Vector3[2];
        private readonly Quaternion[] _turn = new Quaternion[2];
        private bool _on;
        private float _w, _rate, _yaw, _lead, _k;
        private Vector3 _pos;
        private bool _seen;
        private int _step = -1, _last = 1;
        private Vector3 _from;
        private Quaternion _fromTurn;

        // How the walk has gone, for the journal.
        private float _bornAt, _yawWent, _slide;
        private int _steps;

        internal static float TurnFrom = 18;   // °/s — turn rate from which the feet are planted
        internal static float Settled = 6;     // °/s — slow enough that the feet may go quiet
        internal static float MoveMost = 0.3f; // m/s across the ground — past it the walk is left to the animation
        internal static float StepAt = 0.11f;   // how far a planted foot may fall from under the body before it steps
        internal static float StepLast = 0.035f; // the same, once the turn has almost stopped
        internal static float StepFor = 0.32f; // seconds a step takes
        internal static float Lift = 0.07f;    // how high the foot is carried
        internal static float OnRate = 5f;     // /s the effect blends in and out at
        internal static float RateEase = 0.08f; // s; the turn rate is smoothed over this
        internal static float LeadPer = 0.1f;  // of a second: how far the spine leads the turn
        internal static float LeadMost = 14f;  // degrees of twist even on a very fast turn
        internal static float LeadEase = 0.14f; // s the spine lead is smoothed over
        internal static float HipShift = 0.03f; // m over to the standing foot
        internal static float SettleStepFor = 0.5f; // a settle step takes longer than one made turning
        internal static float SettleLook = 0.45f; // s a settle holds the feet, whatever the speed
        internal static float SettleWithin = 1.2f; // s after a settle was asked that it still applies
        internal static float FarOff = 70f;   // beyond this from the camera the body is left alone
        internal static float Jump = 1f;       // m of movement in a frame the feet are excused for

        /// <summary>A one-line state for debugging.</summary>
        internal string Trace()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "turn {0:0} deg/s on {1} w {2:0.00} step {3} lead {4:0.0}", _rate, _on, _w, _step, _lead);
        }

        /// <summary>Asks the feet to settle when the body next stops.</summary>
        internal void Settle() { _settleAsked = Time.time; }

        internal BodyTurn(Character c) { _c = c; }

        private bool Bones()
        {
            if (_anim == null) _anim = _c.GetComponentInChildren<Animator>();
            if (_anim == null) return false;
            if (_hips != null && !BodyGait.Stale(_hips, _anim) && _foot[1] != null) return true;
            Transform root = _anim.transform;
            _hips = BodyClips.SkeletonBone(_c, root, "Hips");
            _spine1 = BodyClips.SkeletonBone(_c, root, "Spine1");
            _spine2 = BodyClips.SkeletonBone(_c, root, "Spine2");
            string[] sides = { "Left", "Right" };
            for (int i = 0; i < 2; i++)
            {
                _up[i] = BodyClips.SkeletonBone(_c, root, sides[i] + "UpLeg");
                _low[i] = BodyClips.SkeletonBone(_c, root, sides[i] + "Leg");
                _foot[i] = BodyClips.SkeletonBone(_c, root, sides[i] + "Foot");
            }
            return _hips != null && _up[0] != null && _low[0] != null && _foot[0] != null
                                 && _up[1] != null && _low[1] != null && _foot[1] != null;
        }

        /// <summary>Runs after the animation each frame and keeps the feet planted through a turn in
        /// place, stepping one foot at a time when it falls out of reach.</summary>
        internal void Pose(bool may)
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            Transform t = _c.transform;
            float yaw = t.eulerAngles.y;
            Vector3 pos = t.position;
            if (!_seen) { _seen = true; _yaw = yaw; _pos = pos; return; }
            float dyaw = Mathf.DeltaAngle(_yaw, yaw);
            // Ground speed only: a fall is not a walk.
            float speed = new Vector2(pos.x - _pos.x, pos.z - _pos.z).magnitude / dt;
            _yaw = yaw; _pos = pos;
            // A frame that moved more than this is a jump, not a walk.
            if (speed * dt > Jump) { _rate = 0f; if (_on) { _on = false; _step = -1; _w = 0f; } return; }
            _rate = Mathf.Lerp(_rate, dyaw / dt, 1f - Mathf.Exp(-dt / RateEase));
            float sp = Mathf.Abs(_rate);
            if (!may || speed > MoveMost)
            {
                if (_on) End(dt, true);
                Local();
                return;
            }
            if (!_on)
            {
                bool settle = SettleOnStop && Time.time - _settleAsked < SettleWithin;
                if (sp < TurnFrom && !settle) { Local(); return; }
                _settling = sp < TurnFrom;
                // Bodies far from the camera are left alone.
                Camera cam = Camera.main;
                if (cam != null && (cam.transform.position - pos).sqrMagnitude > FarOff * FarOff) return;
                if (!Bones()) return;
                _on = true; _w = _settling ? 1f : 0f; _step = -1; _lead = 0f;
                for (int i = 0; i < 2; i++) { _plant[i] = _foot[i].position; _turn[i] = _foot[i].rotation; }
                _bornAt = Time.time; _yawWent = 0f; _slide = 0f; _steps = 0;
            }

            _yawWent += Mathf.Abs(dyaw);
            if (_foot[0] == null || _foot[1] == null) { _on = false; return; }
            float worst = 0f;
            for (int i = 0; i < 2; i++)
            {
                _rest[i] = _foot[i].position;
                if (i != _step) worst = Mathf.Max(worst, Flat(_plant[i] - _rest[i]));
            }
            bool still = sp < Settled;

            if (_step < 0)
            {
                float at = still ? StepLast : StepAt;
                // The leg stepped last is the last one moved again: the other goes first when it is
                // out of reach.
                int pick = 1 - _last; float far = Flat(_plant[pick] - _rest[pick]);
                if (far < at) pick = _last;
                if (Flat(_plant[pick] - _rest[pick]) >= at)
                {
                    _step = pick; _k = 0f; _from = _plant[pick]; _fromTurn = _turn[pick];
                    _steps++;
                }
            }

            // A settle holds the feet for a moment, whatever the speed.
            bool looking = _settling && Time.time - _bornAt < SettleLook;
            float blendTo = (looking || !still || _step >= 0 || worst >= StepLast) ? 1f : 0f;
            _w = Mathf.MoveTowards(_w, blendTo, dt * OnRate);
            if (_w <= 0f && blendTo <= 0f) { End(dt, false); Local(); return; }
            float ws = _w * _w * (3f - 2f * _w);

            // The spine leads the turn a little, split over its two bones.
            float want = Mathf.Clamp(_rate * LeadPer, -LeadMost, LeadMost);
            _lead = Mathf.Lerp(_lead, want, 1f - Mathf.Exp(-dt / LeadEase));
            if (_spine1 != null) _spine1.rotation = Quaternion.AngleAxis(_lead * 0.45f * ws, Vector3.up) * _spine1.rotation;
            if (_spine2 != null) _spine2.rotation = Quaternion.AngleAxis(_lead * 0.55f * ws, Vector3.up) * _spine2.rotation;

            float dip = 0f, k = 0f;
            if (_step >= 0)
            {
                _k = Mathf.Min(1f, _k + dt / (_settling ? SettleStepFor : StepFor));
                k = _k * _k * (3f - 2f * _k);
                dip = Mathf.Sin(_k * Mathf.PI);
                // Over toward the standing foot while the other is lifted.
                Vector3 hs = _plant[1 - _step] - _hips.position; hs.y = 0f;
                if (hs.sqrMagnitude > 0.0001f) _hips.position += hs.normalized * HipShift * dip * ws;
            }
            for (int i = 0; i < 2; i++)
            {
                bool stepping = i == _step;
                Vector3 goal;
                Quaternion gtw;
                if (stepping)
                {
                    goal = Vector3.Lerp(_from, _rest[i], k) + Vector3.up * Lift * dip;
                    gtw = Quaternion.Slerp(_fromTurn, _foot[i].rotation, k);
                }
                else
                {
                    goal = _plant[i];
                    gtw = _turn[i];
                }
                // Each foot is drawn toward its goal, the knee kept in the plane it already bends in.
                Vector3 was = _foot[i].position;
                Vector3 to = Vector3.Lerp(was, goal, ws);
                Vector3 dir = (_foot[i].position - _up[i].position).normalized;
                Vector3 knee = _low[i].position - _up[i].position; knee -= dir * Vector3.Dot(knee, dir);
                Quaternion before = _foot[i].rotation;
                BodyAnimator.Solve(_up[i], _low[i], _foot[i], to, knee.sqrMagnitude > 0.0001f ? knee.normalized : _c.transform.forward);
                _foot[i].rotation = Quaternion.Slerp(before, gtw, ws);
                if (!stepping) _slide = Mathf.Max(_slide, Flat(_foot[i].position - _plant[i]) * ws);
            }

            if (_step >= 0 && _k >= 1f) { _plant[_step] = _rest[_step]; _turn[_step] = _foot[_step].rotation; _last = _step; _step = -1; }
            Local();
        }

        private void Local() { if (ReferenceEquals(_c, Player.m_localPlayer)) LocalSettling = _on && _settling; }
        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }

        private void End(float dt, bool cut)
        {
            if (cut)
            {
                _w = Mathf.MoveTowards(_w, 0f, dt * OnRate);
                // Given up: the feet are eased off their plants while the effect fades.
                float ws = _w * _w * (3f - 2f * _w);
                if (_w > 0f && _foot[0] != null && _foot[1] != null)
                    for (int i = 0; i < 2; i++)
                    {
                        Vector3 t = (_foot[i].position - _up[i].position).normalized;
                        Vector3 k = _low[i].position - _up[i].position; k -= t * Vector3.Dot(k, t);
                        BodyAnimator.Solve(_up[i], _low[i], _foot[i], Vector3.Lerp(_foot[i].position, _plant[i], ws),
                            k.sqrMagnitude > 0.0001f ? k.normalized : _c.transform.forward);
                    }
                if (_w > 0f) return;
            }
            _on = false; _step = -1;

            // A settle is written to the journal only for the local player or the body reported on.
            if (Blueprint.On && _settling && (_c == Player.m_localPlayer || (ReportFor != null && ReportFor == _c)))
                Story.Log("feet settled after a walk: " + _steps + " steps in " + (Time.time - _bornAt).ToString("0.0") + " s, a standing foot off by at most " + _slide.ToString("0.000") + " m" + (cut ? " (given up)" : ""));
            _settling = false;
            // A turn is written for those too, and for any other creature that turned 30 degrees or more.
            if (Blueprint.On && _yawWent >= 1f && ((ReportFor != null && ReportFor == _c) || _c == Player.m_localPlayer || !(_c is Player) && _yawWent >= 30f))
                Story.Log("turn of " + _c.name.Replace("(Clone)", "") + ": " + Mathf.RoundToInt(_yawWent) + " deg in " + (Time.time - _bornAt).ToString("0.0") + " s, " + _steps + " steps, a standing foot off by at most " + _slide.ToString("0.000") + " m" + (cut ? " (given up)" : ""));
        }
    }
}
