/*
 * Times the mod's work over a window of real seconds. Start clears the counters and sets the
 * deadline, each timed section passes a `Now` timestamp to Add, and Tick, called repeatedly,
 * reports once real time passes the deadline. Add sorts durations by Unity frame, so several
 * sections in one frame count as one frame. Everything stays in Stopwatch ticks until the report.
 */
using System.Diagnostics;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Measures how long the mod's work takes, for a set number of seconds,
    /// and then reports the average time per frame and the worst frame.
    ///
    /// Stopwatch ticks: everything adds up in ticks and is only turned into
    /// ms once.
    /// </summary>
    internal static class Perf
    {
        internal static bool On;

        private static long _ticks;
        private static long _frameTicks;
        private static long _worst;
        private static int _frames;
        private static float _until;

        internal static string Start(float seconds)
        {
            _ticks = 0;
            _frameTicks = 0;
            _worst = 0;
            _frames = 0;
            // Start's own frame counts as already seen, so Adds made in that frame do not raise
            // the frame count.
            _lastFrame = UnityEngine.Time.frameCount;
            _until = UnityEngine.Time.realtimeSinceStartup + seconds;
            On = true;
            return Lang.F("Міряю {0} с, грай як зазвичай…", UnityEngine.Mathf.RoundToInt(seconds));
        }

        internal static long Now { get { return Stopwatch.GetTimestamp(); } }

        private static int _lastFrame = -1;

        internal static void Add(long since)
        {
            if (!On)
            {
                return;
            }
            long took = Stopwatch.GetTimestamp() - since;
            // The first Add of a new frame compares the finished frame's total against the worst
            // before starting the new frame's total from zero.
            if (UnityEngine.Time.frameCount != _lastFrame)
            {
                if (_frameTicks > _worst)
                {
                    _worst = _frameTicks;
                }
                _frameTicks = 0;
                _lastFrame = UnityEngine.Time.frameCount;
                _frames++;
            }
            _ticks += took;
            _frameTicks += took;
        }

        internal static void Tick()
        {
            if (!On || UnityEngine.Time.realtimeSinceStartup < _until)
            {
                return;
            }
            // Switched off before reporting, so the report prints once and later Add calls stop
            // counting.
            On = false;
            // Milliseconds per tick: at 10,000,000 ticks a second one tick is 0.0001 ms, so 25,000
            // ticks over 10 frames reads as 0.250 ms a frame.
            double ms = 1000.0 / Stopwatch.Frequency;
            // Max(1, _frames) keeps the average defined when no frame was counted.
            string line = Lang.F("RavenWatch: у середньому {0} мс на кадр, найгірший кадр {1} мс ({2} кадрів)",
                (_ticks * ms / UnityEngine.Mathf.Max(1, _frames)).ToString("0.000"),
                (_worst * ms).ToString("0.00"), _frames);
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log(line);
            }
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, line);
            }
            if (Console.instance != null)
            {
                Console.instance.Print(line);
            }
        }
    }
}
