using System.Diagnostics;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Notes any moment the mod or its frame turns long, with the frame number and
    /// the step. Costs next to nothing: two clock calls per step. Whole game frames
    /// that run long are watched by Slow.Frame.
    /// </summary>
    internal static class Slow
    {
        internal static float StepMs = 8f;
        internal static float FrameMs = 250f;
        private static float _ours;

        internal static long Start()
        {
            return Stopwatch.GetTimestamp();
        }

        internal static void End(long t0, string what)
        {
            // Timestamp ticks to milliseconds: 24,000 ticks at a frequency of 10,000,000 give 2.4
            // ms.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            if (ms < StepMs) return;
            // Only steps at or over StepMs are added, so the total reported with a long frame
            // counts only our slow steps.
            _ours += (float)ms;
            if (Plugin.Instance != null) Plugin.Instance.Log("Slow: " + what + " " + ms.ToString("0") + " ms (frame " + Time.frameCount + ")");
        }

        internal static void Frame()
        {
            float ms = Time.unscaledDeltaTime * 1000f;
            // Frames in the first 20 s after start are not reported, nor while Perf is off.
            if (Perf.On && ms >= FrameMs && Time.realtimeSinceStartup > 20f && Plugin.Instance != null)
                Plugin.Instance.Log("Slow: game frame " + ms.ToString("0") + " ms (frame " + Time.frameCount + "), ours in the frame before " + _ours.ToString("0") + " ms");
            // Reset on every call, whether logged or not, so the total always covers just the
            // frame before.
            _ours = 0f;
        }
    }
}
