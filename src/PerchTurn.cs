using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// A raven's turn on its perch: a keyed curve with steps that the script
    /// plays, which can be saved to and read back from a file in the config
    /// folder. A missing or unreadable file leaves the built-in turn.
    internal static class PerchTurn
    {
        /// <summary>
        /// Sample and Fix assume exactly five keys; Load drops any file with another count.
        /// </summary>
        internal const int Count = 5;

        /// The built-in turn: the raven crouches, comes round half a turn
        /// and settles again.
        internal static Key[] Builtin()
        {
            return new Key[]
            {
                new Key { T = 0f,    Yaw = 180f, Lift = 0f, Crouch = 0f,  Wings = 0f, Lean = 0f, Head = 0f  },
                new Key { T = 0.16f, Yaw = 176f, Lift = 0f, Crouch = 14f, Wings = 3f, Lean = 4f, Head = 50f },
                new Key { T = 0.50f, Yaw = 96f,  Lift = 0f, Crouch = 16f, Wings = 6f, Lean = 3f, Head = 38f },
                new Key { T = 0.84f, Yaw = 14f,  Lift = 0f, Crouch = 12f, Wings = 3f, Lean = 2f, Head = 10f },
                new Key { T = 1f,    Yaw = 0f,   Lift = 0f, Crouch = 0f,  Wings = 0f, Lean = 0f, Head = 0f  }
            };
        }

        internal sealed class Key
        {
            internal float T, Yaw, Lift, Crouch, Wings, Lean, Head;
            internal Key Clone() { return new Key { T = T, Yaw = Yaw, Lift = Lift, Crouch = Crouch, Wings = Wings, Lean = Lean, Head = Head }; }
        }

        internal static float Seconds = BuiltinSeconds;
        internal static Key[] Keys = Builtin();
        private static readonly Key _sample = new Key();

        // The steps the raven takes around the perch: how many, when, how far
        // it lifts each foot and how the weight moves. Saved in the same file
        // as the rotation.
        internal static int StepCount = 6;
        internal static float StepFrom = 0.12f, StepTo = 0.9f;
        internal static float StepLift = 1f;
        internal static float StepRoll = 6f;
        internal static float StepDip = 0.1f;
        internal static float StepWings = 5f;
        /// <summary>
        /// How strongly the turn eases within each step: 0 keeps an even speed, 1 uses full
        /// smoothstep.
        /// </summary>
        internal static float StepYaw = 0.75f;
        // Weight off a lifted foot, degrees added to the hip (0), knee (1),
        // the foot (2) and its toes (3) on that side.
        internal static readonly float[] StepFold = new float[] { -30f, 62f, -36f, 38f };
        internal static void ResetSteps()
        {
            StepCount = 6; StepFrom = 0.12f; StepTo = 0.9f; StepLift = 1f;
            StepRoll = 6f; StepDip = 0.1f; StepWings = 5f; StepYaw = 0.75f;
        }

        /// Which foot the step belongs to (+1 left, -1 right), how far it is
        /// lifted, and the turn's time warped so that it eases within each
        /// step of the from..to span.
        internal static float Steps(float u, out int foot, out float up)
        {
            foot = 0; up = 0f;
            // Outside the from..to span, or with no steps, time passes unchanged and both feet
            // stay down.
            if (StepCount <= 0 || u <= StepFrom || u >= StepTo) return u;
            float span = (StepTo - StepFrom) / StepCount;
            // With the defaults, a span of 0.13 per step: u = 0.38 is seg 2.0, the third step, on
            // the left foot.
            float seg = (u - StepFrom) / span;
            // Clamped so u just below StepTo stays in the last step instead of making an extra
            // one.
            int idx = Mathf.Min(StepCount - 1, (int)seg);
            float w = Mathf.Clamp01(seg - idx);
            foot = idx % 2 == 0 ? 1 : -1;        // step 0 is the left foot
            up = Mathf.Sin(w * Mathf.PI);
            // The turn slows at the ends of each step, so it has pauses
            // rather than a glide.
            float sm = w * w * (3f - 2f * w);
            // At each step's ends the warp meets the straight time, so the steps join without
            // jumps.
            return StepFrom + (idx + Mathf.Lerp(w, sm, StepYaw)) * span;
        }

        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        internal static Key Sample(float u)
        {
            var k = Keys;
            u = Mathf.Clamp01(u);
            int i = 0;
            while (i < 3 && u > k[i + 1].T) i++;
            Key a = k[i], b = k[i + 1];
            // At the ends the neighbouring key is repeated in place of a missing outer point.
            Key p0 = k[Mathf.Max(0, i - 1)], p3 = k[Mathf.Min(Count - 1, i + 2)];
            // Keeps two keys with the same time from dividing by zero.
            float span = Mathf.Max(0.0001f, b.T - a.T);
            float t = Mathf.Clamp01((u - a.T) / span);
            // The result is one shared object, changed by every call; callers needing to keep it
            // must Clone it.
            Key s = _sample;
            s.T = u;
            s.Yaw = Cr(p0.Yaw, a.Yaw, b.Yaw, p3.Yaw, t);
            s.Lift = Cr(p0.Lift, a.Lift, b.Lift, p3.Lift, t);
            // The spline may overshoot; crouch and wings never go below zero.
            s.Crouch = Mathf.Max(0f, Cr(p0.Crouch, a.Crouch, b.Crouch, p3.Crouch, t));
            s.Wings = Mathf.Max(0f, Cr(p0.Wings, a.Wings, b.Wings, p3.Wings, t));
            s.Lean = Cr(p0.Lean, a.Lean, b.Lean, p3.Lean, t);
            s.Head = Cr(p0.Head, a.Head, b.Head, p3.Head, t);
            return s;
        }
        private static float Cr(float p0, float p1, float p2, float p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            // Catmull-Rom spline: it passes through a at t = 0 and b at t = 1, with slopes taken
            // from the keys either side.
            return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        internal static string FilePath { get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "perch_turn.txt"); } }
        internal static string ToText()
        {
            var sb = new StringBuilder();
            // The text after # is free comment for the reader of the file; Load reads only lines
            // starting with seconds, steps or key.
            sb.Append("# RavenWatch — розворот ворона на жердині (вкладка «Розворот» тестового вікна). key: частка часу, поворот °, підйом см, присід %, крила °, нахил °, голова °\n");
            sb.Append("seconds ").Append(Seconds.ToString("0.###", C)).Append('\n');
            sb.Append("# steps: кроків, підйом лапи ×, вага на лапу °, присід на крок, крила на крок °, від, до, поворот чекає лапу\n");
            sb.Append("steps ").Append(StepCount).Append(' ').Append(StepLift.ToString("0.##", C))
              .Append(' ').Append(StepRoll.ToString("0.#", C)).Append(' ').Append(StepDip.ToString("0.##", C))
              .Append(' ').Append(StepWings.ToString("0.#", C)).Append(' ').Append(StepFrom.ToString("0.##", C))
              .Append(' ').Append(StepTo.ToString("0.##", C)).Append(' ').Append(StepYaw.ToString("0.##", C)).Append('\n');
            foreach (Key k in Keys)
                sb.Append("key ").Append(k.T.ToString("0.###", C)).Append(' ').Append(k.Yaw.ToString("0.#", C)).Append(' ')
                    .Append(k.Lift.ToString("0.##", C)).Append(' ').Append(k.Crouch.ToString("0.#", C)).Append(' ')
                    .Append(k.Wings.ToString("0.#", C)).Append(' ').Append(k.Lean.ToString("0.#", C)).Append(' ')
                    .Append(k.Head.ToString("0.#", C)).Append('\n');
            return sb.ToString();
        }

        internal static bool Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // UTF-8 without a byte-order mark, so the first line begins with # and not a
                // hidden mark.
                File.WriteAllText(FilePath, ToText(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Perch turn save: " + e.Message);
                return false;
            }
        }

        internal static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                var ks = new System.Collections.Generic.List<Key>();
                float secs = Seconds;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    string ln = raw.Trim();
                    if (ln.StartsWith("seconds "))
                    {
                        float v;
                        // Only a positive number is taken; others keep the current value.
                        if (float.TryParse(ln.Substring(8), NumberStyles.Float, C, out v) && v > 0f) secs = v;
                        continue;
                    }
                    if (ln.StartsWith("steps "))
                    {
                        var parts = ln.Substring(6).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        float[] v = new float[8];
                        // A field that fails to parse becomes 0, while the other seven are still
                        // taken.
                        for (int i = 0; i < 8 && i < parts.Length; i++) float.TryParse(parts[i], NumberStyles.Float, C, out v[i]);
                        if (parts.Length >= 8)
                        {
                            // The step count is held between 0 and 12.
                            StepCount = Mathf.Clamp(Mathf.RoundToInt(v[0]), 0, 12);
                            StepLift = v[1];
                            StepRoll = v[2];
                            StepDip = v[3];
                            StepWings = v[4];
                            StepFrom = Mathf.Clamp01(v[5]);
                            // StepTo is kept at least 0.05 past StepFrom, so a step's span never
                            // reaches zero in Steps.
                            StepTo = Mathf.Clamp(v[6], StepFrom + 0.05f, 1f);
                            StepYaw = Mathf.Clamp01(v[7]);
                        }
                        continue;
                    }
                    if (!ln.StartsWith("key ")) continue;
                    var p = ln.Substring(4).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 7) continue;
                    float[] q = new float[7];
                    for (int i = 0; i < 7; i++) float.TryParse(p[i], NumberStyles.Float, C, out q[i]);
                    ks.Add(new Key { T = q[0], Yaw = q[1], Lift = q[2], Crouch = q[3], Wings = q[4], Lean = q[5], Head = q[6] });
                }
                // A wrong number of keys leaves the current curve and seconds as they were, though
                // a steps line found above has already been applied.
                if (ks.Count != Count) return;
                Keys = ks.ToArray();
                Seconds = Mathf.Clamp(secs, 0.1f, 5f);
                Fix();
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Perch turn load: " + e.Message);
            }
        }

        /// The ends are pinned: time 0 at 180 degrees, time 1 at 0 degrees.
        /// The times between must keep their order.
        internal static void Fix()
        {
            Keys[0].T = 0f;    Keys[0].Yaw = 180f;
            Keys[4].T = 1f;    Keys[4].Yaw = 0f;
            for (int i = 1; i < 4; i++)
                Keys[i].T = Mathf.Clamp(Keys[i].T, Keys[i - 1].T + 0.01f, 0.99f - 0.01f * (3 - i));
        }

        internal const float BuiltinSeconds = 2.4f;
        internal static void Reset() { Keys = Builtin(); Seconds = BuiltinSeconds; ResetSteps(); }
        internal static float Hold = -1f;   // freeze the turn at this time; below zero it plays on
        internal static float Speed = 1f;   // 1 is real time
    }
}
