/*
 * Step eases a gaze rotation toward a wanted one and is meant to be called once per frame. While
 * no jump is running and the hold has expired, an offset larger than MinJump starts a timed jump
 * from the current rotation. A BigJump offset starts one even mid-jump or during a hold. Between
 * jumps, the target drifts slowly after small moves. Reset snaps all state to one rotation.
 */
using UnityEngine;

namespace WeldaVex
{
    // The raven's gaze: quick jumps between targets, a short hold, and a slow drift after small moves.
    // Munin is jumpy and overshoots; Hugin moves slower and lands clean.
    internal sealed class Saccade
    {
        internal sealed class Style
        {
            public float MinJump, Base, PerDeg, Overshoot, Hold, Drift, NervesMin, NervesMax;
        }

        internal static readonly Style Munin = new Style { MinJump = 7f, Base = 0.07f, PerDeg = 0.0011f, Overshoot = 0.9f,
                                                           Hold = 0.22f, Drift = 0.6f, NervesMin = 0.8f, NervesMax = 1.35f };
        internal static readonly Style Hugin = new Style { MinJump = 12f, Base = 0.17f, PerDeg = 0.0024f, Overshoot = 0f,
                                                           Hold = 0.45f, Drift = 0.9f, NervesMin = 0.9f, NervesMax = 1.05f };
        internal static float MuninPace = 1.5f;
        internal static float BigJump = 35f;   // a turn this large always jumps, hold or not

        Quaternion _from = Quaternion.identity, _to = Quaternion.identity, _now = Quaternion.identity;
        float _t = -1f, _len = 0.1f;
        float _holdUntil, _over;

        internal Quaternion Now { get { return _now; } }

        internal Quaternion Step(Quaternion want, float dt, bool munin, float nerves, float pace = 1f)
        {
            Style st = munin ? Munin : Hugin;
            // Nerves are clamped to the style's range, then scaled by MuninPace and pace, with a
            // floor of 0.2 so durations stay finite; Munin with nerves 2 gets 1.35 × 1.5 = 2.025.
            float speed = Mathf.Max(0.2f, Mathf.Clamp(nerves, st.NervesMin, st.NervesMax) * (munin ? MuninPace : 1f) * pace);
            float off = Quaternion.Angle(want, _to);
            bool ready = _t < 0f && Time.time >= _holdUntil;
            if ((ready && off > st.MinJump) || off > BigJump)
            {
                _from = _now;
                _to = want;
                _t = 0f;
                _over = st.Overshoot;
                // A 50° Hugin turn at speed 1 takes 0.17 + 0.0024 × 50 = 0.29 s.
                _len = (st.Base + st.PerDeg * Quaternion.Angle(_from, want)) / speed;
            }
            if (_t >= 0f)
            {
                _t += dt;
                float x = Mathf.Clamp01(_t / Mathf.Max(0.01f, _len));
                float k;
                if (_over > 0.001f)
                {
                    // ease-out-back: past the target, then settle
                    float y = x - 1f;
                    // At x = 0 (y = −1) this gives 1 − (o + 1) + o = 0, and at x = 1 it gives 1,
                    // so with o = 0.9 the curve passes above 1 in between before landing.
                    k = 1f + (_over + 1f) * y * y * y + _over * y * y;
                }
                else k = x * x * x * (x * (6f * x - 15f) + 10f);   // smootherstep
                _now = Quaternion.SlerpUnclamped(_from, _to, k);
                if (x >= 1f)
                {
                    _t = -1f;
                    _now = _to;
                    // The hold varies by ±40% and shortens at higher speed.
                    _holdUntil = Time.time + st.Hold * Random.Range(0.6f, 1.4f) / speed;
                }
            }
            else
            {
                // Offset is measured against _to, so this drift keeps small moves below MinJump
                // and no jump is triggered.
                _to = Quaternion.Slerp(_to, want, 1f - Mathf.Exp(-dt / st.Drift));
                _now = _to;
            }
            return _now;
        }

        internal void Reset(Quaternion q)
        {
            _from = _to = _now = q;
            _t = -1f;
        }

        internal static Quaternion FromAngles(float yaw, float pitch) { return Quaternion.Euler(pitch, yaw, 0f); }

        internal static void ToAngles(Quaternion q, out float yaw, out float pitch)
        {
            Vector3 f = q * Vector3.forward;
            yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            // A forward vector pointing down gives a positive pitch, which matches the Euler x
            // that FromAngles takes.
            pitch = Mathf.Asin(Mathf.Clamp(-f.y, -1f, 1f)) * Mathf.Rad2Deg;
        }
    }
}
