using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // A recorder for player animation. While it records, a line is captured
    // for every frame, together with events that happened. Only the last
    // RingSeconds of frames are kept, so it can be left running and then saved
    // after something happened.
    internal static class PAnimLog
    {
        internal static bool On => _on;
        internal static string What => _on ? _what : null;

        // Jump thresholds in degrees per frame for bones and body, written into the file header
        internal static float BoneJump = 25f;
        internal static float BodyJump = 15f;
        internal static float RingSeconds = 15f;

        private const int MaxEvents = 3000;
        private const int Keep = 5;

        private static bool _on;
        private static string _what = "";
        private static float _startedAt;
        private static int _glitches;
        private static readonly List<KeyValuePair<float, string>> Frames = new List<KeyValuePair<float, string>>();
        private static readonly List<string> Events = new List<string>();
        // File of the last save
        internal static string LastFile = "";

        // Start a new recording, removing the previous one
        internal static void Begin(string what)
        {
            // Clearing happens even if a recording is running. The unsaved data is dropped without
            // a call to Save.
            Frames.Clear();
            Events.Clear();
            _glitches = 0;
            _on = true;
            _what = what;
            _startedAt = Time.time;
            // This is logged after _startedAt is set, so the first event gets time 0.000.
            Event("початок запису: " + what);
        }

        // Stop the recording and save it. Returns the file or null
        internal static string End(string why)
        {
            if (!_on) return null;
            Event("кінець запису: " + why);
            // The closing event is added before _on is cleared, because Event ignores calls while
            // recording is off.
            _on = false;
            return Save();
        }

        // Seconds from the start, three decimals
        private static string T() => (Time.time - _startedAt).ToString("0.000", CultureInfo.InvariantCulture);

        // A thing that happened, saved in its own list on top of the frames
        internal static void Event(string text)
        {
            if (!_on) return;
            // The event list is capped at MaxEvents by dropping the oldest. A long recording keeps
            // its last 3000 events and can lose the opening one added by Begin.
            if (Events.Count >= MaxEvents) Events.RemoveAt(0);
            Events.Add(T() + "  " + text);
        }

        // An unnatural jump. Saved in the events and counted
        internal static void Glitch(string text)
        {
            if (!_on) return;
            _glitches++;
            Event("!!! РИВОК: " + text);
        }

        // Remember the frame and remove the ones older than RingSeconds
        internal static void Frame(string line)
        {
            if (!_on) return;
            float now = Time.time;
            Frames.Add(new KeyValuePair<float, string>(now, T() + "  " + line));
            while (Frames.Count > 0 && now - Frames[0].Key > RingSeconds) Frames.RemoveAt(0);
        }

        // Write the recording to a file and remove all but the newest Keep files
        private static string Save()
        {
            try
            {
                string dir = Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "rec");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "panim_" + DateTime.Now.ToString("HHmmss") + ".txt");
                StringBuilder sb = new StringBuilder();
                sb.Append("# RavenWatch: запис анімацій персонажа (").Append(_what).Append(") ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append('\n');
                // BoneJump and BodyJump are appended with the current culture's number format,
                // unlike T() and N(), which use the invariant culture.
                sb.Append("# ривків (кістка > ").Append(BoneJump).Append("° або тіло > ").Append(BodyJump).Append("° за кадр): ").Append(_glitches).Append('\n');
                sb.Append("# кадр: фаза | speed fwd vy turn air height | шари: слот=кліп:вага(<-старий:вага) | тіло pitch/yaw/roll | найбільший рух кістки за кадр | гра: найбільший рух кістки самою грою (під нашим)\n\n");
                sb.Append("== ПОДІЇ ==\n");
                foreach (string e in Events) sb.Append(e).Append('\n');
                // The heading shows RingSeconds rounded to whole seconds, for example 15.
                sb.Append("\n== КАДРИ (останні ").Append(RingSeconds.ToString("0")).Append(" с) ==\n");
                foreach (KeyValuePair<float, string> f in Frames) sb.Append(f.Value).Append('\n');
                // Written as UTF-8 without a byte order mark. The header lines hold non-ASCII text
                // and the degree sign.
                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
                List<string> files = new List<string>(Directory.GetFiles(dir, "panim_*.txt"));
                // Sorted newest first by last write time, so entries from index Keep onward are
                // the older ones to delete. The name holds only the time of day, so a save within
                // the same second overwrites the file of that second.
                files.Sort((a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
                for (int i = Keep; i < files.Count; i++)
                {
                    // A file that can't be deleted is left in place. It doesn't stop the others
                    // from being removed or the save from being reported.
                    try { File.Delete(files[i]); }
                    catch { }
                }
                LastFile = file;
                if (Plugin.Instance != null) Plugin.Instance.Log("Player animation log saved: " + file + " (" + _glitches + " glitches)");
                return file;
            }
            catch (Exception e)
            {
                // Any failure returns null, and LastFile keeps the previous value.
                if (Plugin.Instance != null) Plugin.Instance.Log("Player animation log failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// One decimal at most, trailing zero dropped: 2.0 gives "2" and 2.46 gives "2.5".
        /// </summary>
        internal static string N(float f) => f.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
