using System;
using System.Collections.Generic;
using System.Globalization;

namespace WeldaVex
{
    /// <summary>
    /// The clock every timing is kept on.
    ///
    /// Deadlines are kept on the world's clock, which goes on between
    /// sessions, rather than on `Time.time`, which starts over with every run.
    /// </summary>
    internal static class WorldTime
    {
        /// <summary>The longest we ever wait on anything, so a broken clock
        /// stalls at most this long rather than for a year.</summary>
        internal const float MaxAhead = 4 * 3600f;

        internal static double Now
        {
            // Without a ZNet the clock falls back to Time.time, which starts over each run.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : UnityEngine.Time.time; }
        }

        /// <summary>
        /// Seconds left until the deadline stored under `key`, or 0 when
        /// there is none.
        /// </summary>
        internal static float Left(Dictionary<string, string> data, string key)
        {
            string text;
            double at;
            if (data == null || !data.TryGetValue(key, out text)
                || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out at))
            {
                return 0f;
            }
            // A past deadline gives a negative result, which callers should treat as due.
            return Sane(at - Now);
        }

        /// <summary>A time left further ahead than MaxAhead is taken as
        /// broken and counts as due.</summary>
        internal static float Sane(double left)
        {
            return left > MaxAhead ? 0f : (float)left;
        }

        internal static void Set(Dictionary<string, string> data, string key, double secondsFromNow)
        {
            if (data != null)
            {
                data[key] = (Now + secondsFromNow).ToString("R", CultureInfo.InvariantCulture); // 17 digits: a lossless round trip
            }
        }

        // Timings that belong to one world are also stamped with that world and
        // the real time they are due, so another world carries over the time
        // that is left rather than reading a clock it never saw.
        private static long World { get { return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L; } }

        internal static void SetHere(Dictionary<string, string> data, string key, double seconds)
        {
            if (data == null)
            {
                return;
            }
            Set(data, key, seconds);
            // The real due time is in UTC ticks, so it can be read back in a world whose clock
            // never saw this deadline.
            data[key + "_w"] = World.ToString(CultureInfo.InvariantCulture) + "|" + DateTime.UtcNow.AddSeconds(seconds).Ticks.ToString(CultureInfo.InvariantCulture);
        }

        internal static float LeftHere(Dictionary<string, string> data, string key)
        {
            string stamped;
            if (data == null || !data.TryGetValue(key + "_w", out stamped))
            {
                return Left(data, key);
            }
            int cut = stamped.IndexOf('|');
            long stampedWorld, at;
            // Carrying over happens only when both worlds are known (not 0) and they differ; in
            // the same world the world clock stays in charge.
            if (cut > 0 && long.TryParse(stamped.Substring(0, cut), out stampedWorld) && long.TryParse(stamped.Substring(cut + 1), out at) && stampedWorld != 0 && World != 0 && stampedWorld != World)
            {
                double there = (new DateTime(at, DateTimeKind.Utc) - DateTime.UtcNow).TotalSeconds;
                if (there > 0)
                {
                    // Re-stamping with this world means the carry-over happens only once.
                    SetHere(data, key, Math.Min(there, MaxAhead));
                }
                else
                {
                    ClearHere(data, key); // it came while we were gone
                }
            }
            return Left(data, key);
        }

        internal static void ClearHere(Dictionary<string, string> data, string key)
        {
            if (data == null)
            {
                return;
            }
            data.Remove(key);
            data.Remove(key + "_w");
        }
    }
}
