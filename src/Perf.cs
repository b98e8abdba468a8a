/*
 * Measures how long chosen pieces of the mod's code take, per frame and over a set number of
 * seconds. A caller takes a timestamp from Now and later passes it to Add with a part index, or to
 * Step with a name. Start clears every counter and sets a deadline. Add charges the elapsed ticks
 * to the current frame and closes the previous frame's totals once Time.frameCount has moved on.
 * Tick, called regularly, does nothing until the deadline passes; it then switches measuring off
 * and sends one report to the log, the HUD and the console.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>Times what the mod spends per frame, by part and by step, and reports it when the measuring ends</summary>
    internal static class Perf
    {
        internal static bool On;
        private static long _ticks, _frameTicks, _worst;
        private static int _frames, _gcSeen;
        private static bool _worstGc;
        private static float _until;

        internal static string Start(float seconds)
        {
            // _lastFrame is set to the current frame, so the frame Start runs in adds ticks but is
            // not counted in _frames.
            _ticks = 0; _frameTicks = 0; _worst = 0; _frames = 0; _lastFrame = Time.frameCount; _worstGc = false;
            // Baseline for gen-0 collections, so EndFrame can tell whether one happened since the
            // last frame it closed.
            _gcSeen = GC.CollectionCount(0);
            for (int i = 0; i < PartTicks.Length; i++) { PartTicks[i] = 0; PartFrame[i] = 0; PartWorst[i] = 0; }
            StepWorst.Clear();
            // The deadline uses real time, so pausing or changing the time scale does not lengthen
            // the measurement.
            _until = Time.realtimeSinceStartup + seconds; On = true;
            return Lang.F("Міряю {0} с, грай як зазвичай…", Mathf.RoundToInt(seconds));
        }

        private static readonly string[] PartNames = Lang.Keys(
            "головний цикл", "ворони на плечах і в польоті", "жердини", "анімації гравців", "Тінь (вороги)");
        /// <summary>
        /// Indices into PartNames and the three per-part arrays, which all hold five entries.
        /// </summary>
        internal const int Main = 0, Shoulder = 1, Perch = 2, Anim = 3, Shadow = 4;
        private static readonly long[] PartTicks = new long[5];
        private static readonly long[] PartFrame = new long[5];
        private static readonly long[] PartWorst = new long[5];
        private static readonly Dictionary<string, long> StepWorst = new Dictionary<string, long>();
        private static int _lastFrame = -1;

        /// <summary>A timestamp to hand to Add or Step later</summary>
        internal static long Now => Stopwatch.GetTimestamp();

        /// <summary>
        /// A frame is closed only when an Add arrives in a later frame, and frames with no Add are
        /// not counted. Example: Start in frame 9, then Adds in frames 10, 10 and 12 give _frames
        /// 2, and frame 10's total is compared with the worst at the Add in frame 12.
        /// </summary>
        internal static void Add(long since, int part)
        {
            if (!On) return;
            long d = Stopwatch.GetTimestamp() - since;
            if (Time.frameCount != _lastFrame)
            {
                EndFrame();
                _lastFrame = Time.frameCount; _frames++;
            }
            _ticks += d; _frameTicks += d; PartTicks[part] += d; PartFrame[part] += d;
        }

        /// <summary>
        /// _worstGc is updated only when a new worst frame is set. It tells whether a gen-0
        /// collection happened since the previous close, which may cover several frames.
        /// </summary>
        private static void EndFrame()
        {
            int gc = GC.CollectionCount(0);
            if (_frameTicks > _worst) { _worst = _frameTicks; _worstGc = gc != _gcSeen; }
            _gcSeen = gc; _frameTicks = 0;
            for (int i = 0; i < PartFrame.Length; i++)
            {
                if (PartFrame[i] > PartWorst[i]) PartWorst[i] = PartFrame[i];
                PartFrame[i] = 0;
            }
        }

        /// <summary>
        /// Keeps only the longest single duration per name. Step does not check On, so calls made
        /// while not measuring still raise a name's worst until the next Start clears it.
        /// </summary>
        internal static void Step(string name, long since)
        {
            long d = Stopwatch.GetTimestamp() - since;
            long worst;
            if (!StepWorst.TryGetValue(name, out worst) || d > worst) StepWorst[name] = d;
        }

        internal static void Tick()
        {
            if (!On || Time.realtimeSinceStartup < _until) return;
            On = false;
            // Closes the last open frame so its total can still count as the worst.
            EndFrame();
            double toMs = 1000.0 / Stopwatch.Frequency;
            // Dividing by at least 1 keeps the averages finite when no frame was closed. Example:
            // with a Frequency of 10,000,000, 50,000,000 ticks over 1000 frames read as 5.000 ms
            // per frame.
            int frames = Mathf.Max(1, _frames);
            string report = Lang.F("RavenWatch: у середньому {0} мс на кадр, найгірший кадр {1} мс ({2} кадрів)",
                (_ticks * toMs / frames).ToString("0.000"), (_worst * toMs).ToString("0.00"), _frames);
            if (_worstGc) report += " — " + Lang.T("у ньому гра збирала сміття (GC)");
            for (int i = 0; i < PartTicks.Length; i++)
                if (PartTicks[i] > 0)
                    report += "\n  " + Lang.T(PartNames[i]) + ": " + (PartTicks[i] * toMs / frames).ToString("0.000") + " " + Lang.T("мс")
                        + " (" + Lang.T("найгірший") + " " + (PartWorst[i] * toMs).ToString("0.00") + ")";
            // the slowest steps, worst first
            List<KeyValuePair<string, long>> steps = new List<KeyValuePair<string, long>>(StepWorst);
            // Sorted longest first; only the first eight are written.
            steps.Sort((a, b) => b.Value.CompareTo(a.Value));
            if (steps.Count > 0) report += "\n  " + Lang.T("найповільніші кроки:");
            for (int i = 0; i < steps.Count && i < 8; i++)
                report += "\n    " + steps[i].Key + " " + (steps[i].Value * toMs).ToString("0.00") + " " + Lang.T("мс");
            report += "\n  " + Lang.F("гравців поруч: {0}, воронів на жердинах: {1}",
                Player.GetAllPlayers().Count, PerchLife.Count);
            // The report goes to each of the three outputs that currently exists.
            if (Plugin.Instance != null) Plugin.Instance.Log(report);
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, report);
            if (Console.instance != null) Console.instance.Print(report);
        }
    }
}
