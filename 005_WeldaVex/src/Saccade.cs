/*
 * Steps a raven's gaze one frame at a time as a small state machine. While _t is not negative, the
 * gaze is mid-jump and eases from _from to _to. Otherwise it rests, and _to drifts toward the
 * wanted direction. A new jump starts once the hold has ended and the target is more than MinJump
 * degrees away, or at any moment when it is more than BigJump away.
 */
using System;
using UnityEngine;

namespace WeldaVex {
  // Eye movement for a raven's gaze: quick jumps to a new target, a hold, then a slow
  // drift while the target creeps. Munin darts and overshoots; Hugin moves slower
  // and lands softly. Nerves speed the jumps within each style's bounds.
  internal sealed class Saccade {
    /// <summary>
    /// Angles are in degrees and times in seconds. A jump lasts Base + PerDeg × angle, and Drift is
    /// the time constant of the slow follow.
    /// </summary>
    internal sealed class Style {
      public float MinJump;
      public float Base;
      public float PerDeg;
      public float Overshoot;
      public float Hold;
      public float Drift;
      public float NervesMin;
      public float NervesMax;
    }

    internal static readonly Style Munin = new Style { MinJump = 7f, Base = 0.07f, PerDeg = 0.0011f, Overshoot = 0.9f, Hold = 0.22f, Drift = 0.6f, NervesMin = 0.8f, NervesMax = 1.35f };
    internal static readonly Style Hugin = new Style { MinJump = 12f, Base = 0.17f, PerDeg = 0.0024f, Overshoot = 0f, Hold = 0.45f, Drift = 0.9f, NervesMin = 0.9f, NervesMax = 1.05f };
    internal static float MuninPace = 1.5f;
    // A target this far off starts a jump even during a hold.
    internal static float BigJump = 35f;

    private Quaternion _from = Quaternion.identity;
    private Quaternion _to = Quaternion.identity;
    private Quaternion _now = Quaternion.identity;
    private float _t = -1f;                                                  // time into the jump, -1 when resting
    private float _len = 0.1f;
    private float _holdUntil;
    private float _over;

    internal Quaternion Now { get { return _now; } }

    internal Quaternion Step(Quaternion want, float dt, bool munin, float nerves, float pace = 1f) {
      var style = munin ? Munin : Hugin;
      // Example: Munin with nerves 2 clamps to 1.35, and × MuninPace 1.5 gives speed 2.025. The
      // floor of 0.2 keeps the divisions below bounded.
      float speed = Mathf.Max(0.2f, Mathf.Clamp(nerves, style.NervesMin, style.NervesMax) * (munin ? MuninPace : 1f) * pace);
      float off = Quaternion.Angle(want, _to);
      bool rested = _t < 0f && Time.time >= _holdUntil;
      if ((rested && off > style.MinJump) || off > BigJump) {
        _from = _now;
        _to = want;
        _t = 0f;
        _over = style.Overshoot;
        // Example: a 40° Hugin jump at speed 1 takes 0.17 + 0.0024 × 40 = 0.266 s.
        _len = (style.Base + style.PerDeg * Quaternion.Angle(_from, want)) / speed;
      }
      if (_t >= 0f) {
        _t += dt;
        float k = Mathf.Clamp01(_t / Mathf.Max(0.01f, _len));
        float eased;
        // An ease-out with overshoot: 0 at k = 0 and 1 at k = 1, but past 1 in between, which is
        // why SlerpUnclamped is used.
        if (_over > 0.001f) {
          float g = k - 1f;
          eased = 1f + (_over + 1f) * g * g * g + _over * g * g;
        } else {
          // Smootherstep starts and ends the jump with zero velocity.
          eased = k * k * k * (k * (6f * k - 15f) + 10f);
        }
        _now = Quaternion.SlerpUnclamped(_from, _to, eased);
        if (k >= 1f) {
          _t = -1f;
          _now = _to;
          // The hold is 0.6 to 1.4 times the style's Hold, shortened by speed.
          _holdUntil = Time.time + style.Hold * UnityEngine.Random.Range(0.6f, 1.4f) / speed;
        }
      } else {
        // An exponential follow that does not depend on frame rate. When dt equals Drift, about
        // 63% of the gap closes.
        _to = Quaternion.Slerp(_to, want, 1f - Mathf.Exp(-dt / style.Drift));
        _now = _to;
      }
      return _now;
    }

    /// <summary>
    /// _holdUntil is left as it is, so a pending hold still delays the next ordinary jump.
    /// </summary>
    internal void Reset(Quaternion q) {
      _from = _to = _now = q;
      _t = -1f;
    }

    internal static Quaternion FromAngles(float yaw, float pitch) {
      return Quaternion.Euler(pitch, yaw, 0f);
    }

    internal static void ToAngles(Quaternion q, out float yaw, out float pitch) {
      Vector3 fwd = q * Vector3.forward;
      yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
      // Pitch is positive when looking down, which matches the x rotation used in FromAngles.
      pitch = Mathf.Asin(Mathf.Clamp(-fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
    }
  }
}
