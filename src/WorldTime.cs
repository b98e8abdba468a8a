using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// Moments stored in data as world seconds, taken from the game's world clock
    internal static class WorldTime
    {
        /// <summary>
        /// Falls back to Unity's time before the network exists; such moments are not comparable
        /// with world seconds.
        /// </summary>
        internal static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        /// A moment more than four hours ahead means the clock it was stored by is gone:
        /// it counts as already passed
        internal const float MaxAhead = 14400f;

        /// Seconds left to a moment stored as world seconds ("0" → 0)
        internal static float Left(Dictionary<string, string> data, string key)
        {
            string text;
            double after;
            if (data == null || !data.TryGetValue(key, out text)
                || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out after)) return 0f;
            return Sane(after - Now);
        }

        /// No number of seconds survives a world and its clock being exchanged
        internal static float Sane(double left) { return left > MaxAhead ? 0f : (float)left; }

        internal static void Set(Dictionary<string, string> data, string key, double secondsFromNow)
        {
            // R keeps the double's full precision, so the stored moment reads back unchanged.
            if (data != null) data[key] = (Now + secondsFromNow).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>The world's id, stored beside a moment together with its real time, so a moment
        /// carried into another world can be counted anew</summary>
        private static long World => ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;

        internal static void SetHere(Dictionary<string, string> data, string key, double seconds)
        {
            if (data == null) return;
            Set(data, key, seconds);
            // Stored as "worldId|utcTicks", where the ticks are real UTC time at the end.
            data[key + "_w"] = World.ToString(CultureInfo.InvariantCulture) + "|"
                + DateTime.UtcNow.AddSeconds(seconds).Ticks.ToString(CultureInfo.InvariantCulture);
        }

        internal static float LeftHere(Dictionary<string, string> data, string key)
        {
            string tag;
            // Without a world tag this is just the plain world-seconds reading.
            if (data == null || !data.TryGetValue(key + "_w", out tag)) return Left(data, key);
            int bar = tag.IndexOf('|');
            long world, until;
            if (bar > 0 && long.TryParse(tag.Substring(0, bar), out world)
                && long.TryParse(tag.Substring(bar + 1), out until) && world != 0 && World != 0 && world != World)
            {
                double left = (new DateTime(until, DateTimeKind.Utc) - DateTime.UtcNow).TotalSeconds;
                // In another world the real time still left is moved to this world's clock, capped
                // at four hours; after that the moment belongs to this world.
                if (left > 0) SetHere(data, key, Math.Min(left, MaxAhead));   // counted anew against this world's clock
                else ClearHere(data, key);
            }
            return Left(data, key);
        }

        internal static void ClearHere(Dictionary<string, string> data, string key)
        {
            if (data == null) return;
            data.Remove(key);
            data.Remove(key + "_w");
        }
    }

    /// <summary>Flags on a character's ZDO: written only by its owner, read by everyone</summary>
    internal static class NetFlag
    {
        internal static ZDO Zdo(Character c, bool mine = false)
        {
            ZNetView nview = c != null ? c.GetComponent<ZNetView>() : null;
            // With mine set, only the owner gets the ZDO, so other clients' writes are skipped.
            if (nview == null || !nview.IsValid() || (mine && !nview.IsOwner())) return null;
            return nview.GetZDO();
        }

        internal static void Set(Character c, string key, bool on)
        {
            ZDO zdo = Zdo(c, true);
            // The value is only written when it changes, so no needless update is sent out.
            if (zdo != null && zdo.GetBool(key, false) != on) zdo.Set(key, on);
        }

        internal static bool Get(Character c, string key)
        {
            ZDO zdo = Zdo(c, false);
            return zdo != null && zdo.GetBool(key, false);
        }

        /// <summary>The mode kept in the low byte — 0 none, else the chosen number.
        /// An absent flag reads as none; the random part above the low byte is ignored</summary>
        internal static int Mode(Character c, string key)
        {
            ZDO zdo = Zdo(c, false);
            return zdo == null ? 0 : (zdo.GetInt(key, 0) & 0xFF);
        }

        /// <summary>Stores the mode with random bits above the low byte; an unchanged mode is left as it is</summary>
        internal static void SetMode(Character c, string key, int mode)
        {
            ZDO zdo = Zdo(c, true);
            if (zdo == null || (zdo.GetInt(key, 0) & 0xFF) == mode) return;
            // Mode must fit in the low byte; bits 8–15 get a value from 1 to 255, so any non-zero
            // mode always carries random bits, while mode 0 stores a plain 0.
            zdo.Set(key, mode == 0 ? 0 : mode | (UnityEngine.Random.Range(1, 256) << 8));
        }

        /// <summary>The random bits read back as seconds (0 to 10), or a random offset when there are none</summary>
        internal static float Ring(Character c, string key)
        {
            ZDO zdo = Zdo(c, false);
            int b = zdo == null ? 0 : ((zdo.GetInt(key, 0) >> 8) & 0xFF);
            // Bits 1 to 255 give 0.04 to about 9.96 seconds, the same on every client; without
            // them each call gets a fresh local random value.
            return b > 0 ? b / 25.6f : UnityEngine.Random.Range(0f, 10f);
        }
    }
}
