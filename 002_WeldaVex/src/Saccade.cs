/*
 * Smooths a rotation into a bird's gaze: Step runs once a frame with the wanted rotation and
 * returns the one to show. A jump starts when the target has moved more than the style's threshold
 * and the hold after the last jump has ended, or at any time when it is more than BigJump away.
 * The jump is eased, then a random hold follows. Between jumps the target drifts slowly toward the
 * wanted rotation. Reset snaps all three rotations to one value, and FromAngles and ToAngles
 * convert between yaw/pitch and quaternions.
 */
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A bird's gaze: quick jumps toward the target with a hold after each, and a slow drift
    /// for small changes in between.
    /// </summary>
    internal sealed class Saccade
    {
        internal sealed class Style
        {
            public float MinJump;     // degrees off before a jump starts
            public float Base;        // jump time, s
            public float PerDeg;      // extra jump time per degree
            public float Overshoot;   // 0 = smooth stop
            public float Hold;        // pause after a jump, s
            public float Drift;       // drift time constant, s
            public float NervesMin;
            public float NervesMax;
        }

        internal static readonly Style Munin = new Style { MinJump = 7f, Base = 0.07f, PerDeg = 0.0011f, Overshoot = 0.9f, Hold = 0.22f, Drift = 0.6f, NervesMin = 0.8f, NervesMax = 1.35f };
        internal static readonly Style Hugin = new Style { MinJump = 12f, Base = 0.17f, PerDeg = 0.0024f, Overshoot = 0f, Hold = 0.45f, Drift = 0.9f, NervesMin = 0.9f, NervesMax = 1.05f };
        internal static float MuninPace = 1.5f;
        internal static float BigJump = 35f;    // a jump this large never waits for the hold

        private Quaternion _from = Quaternion.identity;
        private Quaternion _to = Quaternion.identity;
        private Quaternion _now = Quaternion.identity;
        private float _t = -1f;                 // < 0: not jumping
        private float _len = 0.1f;
        private float _holdUntil;
        private float _over;

        internal Quaternion Now { get { return _now; } }

        internal Quaternion Step(Quaternion want, float dt, bool munin, float nerves, float pace = 1f)
        {
            Style st = munin ? Munin : Hugin;
            // Nerves are clamped to the style's range, so for Hugin nerves of 2 become 1.05. The
            // 0.2 floor keeps the jump and hold divisions finite.
            float speed = Mathf.Max(0.2f, Mathf.Clamp(nerves, st.NervesMin, st.NervesMax) * (munin ? MuninPace : 1f) * pace);
            // The gap is measured from the current target, not from _now, so a jump in progress
            // only restarts if the wanted rotation moves past BigJump.
            float gap = Quaternion.Angle(want, _to);
            bool ready = _t < 0f && Time.time >= _holdUntil;
            if ((ready && gap > st.MinJump) || gap > BigJump)
            {
                _from = _now;
                _to = want;
                _t = 0f;
                _over = st.Overshoot;
                // For a Munin jump of 90° at speed 1.5, the length is (0.07 + 0.099) / 1.5 ≈ 0.11
                // s.
                _len = (st.Base + st.PerDeg * Quaternion.Angle(_from, want)) / speed;
            }

            if (_t >= 0f)
            {
                _t += dt;
                float k = Mathf.Clamp01(_t / Mathf.Max(0.01f, _len));
                float eased;
                if (_over > 0.001f)
                {
                    float u = k - 1f;
                    // This gives 0 at k = 0 and 1 at k = 1 but goes past 1 in between (≈1.02 at k
                    // = 0.8 with 0.9), hence SlerpUnclamped.
                    eased = 1f + (_over + 1f) * u * u * u + _over * u * u;   // ease out with overshoot
                }
                else
                {
                    eased = k * k * k * (k * (6f * k - 15f) + 10f);         // smootherstep
                }
                _now = Quaternion.SlerpUnclamped(_from, _to, eased);
                if (k >= 1f)
                {
                    _t = -1f;
                    _now = _to;
                    _holdUntil = Time.time + st.Hold * Random.Range(0.6f, 1.4f) / speed;
                }
            }
            else
            {
                // The share 1 − e^(−dt/Drift) makes the drift rate independent of frame rate.
                _to = Quaternion.Slerp(_to, want, 1f - Mathf.Exp(-dt / st.Drift));
                _now = _to;
            }
            return _now;
        }

        internal void Reset(Quaternion q)
        {
            _from = _to = _now = q;
            // _holdUntil is kept, so a pending hold still delays the next jump.
            _t = -1f;
        }

        internal static Quaternion FromAngles(float yaw, float pitch)
        {
            return Quaternion.Euler(pitch, yaw, 0f);
        }

        internal static void ToAngles(Quaternion q, out float yaw, out float pitch)
        {
            Vector3 fwd = q * Vector3.forward;
            yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            // Uses −y so that the result inverts Euler(pitch, yaw, 0), where a positive pitch
            // looks down.
            pitch = Mathf.Asin(Mathf.Clamp(-fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
        }
    }
}
