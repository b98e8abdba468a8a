/*
 * Small shared helpers for the mod's features. Perf measures code sections: a caller reads
 * Perf.Now before the work and passes it to Add, which sums Stopwatch ticks overall and per Unity
 * frame, and Tick, polled each frame, ends the window and reports the average and worst frame.
 * WorldTime keeps deadlines as invariant-culture strings in a string dictionary on the networked
 * clock, with a companion "_w" entry holding world id and a UTC deadline so a timer carried into
 * another world can be rebased. NetFlag reads and writes bools on a character's ZDO, and the two
 * components free owned materials and pose an object between two bones.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    internal static class Perf
    {
        /// <summary>
        /// Gates Add; Start sets it and Tick clears it once the window has elapsed.
        /// </summary>
        internal static bool On;
        private static long _ticks;
        /// <summary>
        /// Time spent so far in the current frame; it is compared against _worst only when the
        /// first Add of a later frame arrives, so the frame still open when Tick ends the window is
        /// not compared.
        /// </summary>
        private static long _frameTicks;
        private static long _worst;
        private static int _frames;
        private static float _until;
        private static int _lastFrame = -1;

        internal static string Start(float seconds)
        {
            _ticks = 0L;
            _frameTicks = 0L;
            _worst = 0L;
            _frames = 0;
            // Calls that land in the same frame as Start add time but do not count as a new frame.
            _lastFrame = Time.frameCount;
            _until = Time.realtimeSinceStartup + seconds;
            On = true;
            return Lang.F("Міряю {0} с, грай як зазвичай…", Mathf.RoundToInt(seconds));
        }

        internal static long Now
        {
            get { return System.Diagnostics.Stopwatch.GetTimestamp(); }
        }

        internal static void Add(long since)
        {
            if (!On)
            {
                return;
            }

            // Kept in raw Stopwatch ticks; conversion to milliseconds happens once, in Tick.
            long spent = System.Diagnostics.Stopwatch.GetTimestamp() - since;
            if (Time.frameCount != _lastFrame)
            {
                if (_frameTicks > _worst)
                {
                    _worst = _frameTicks;
                }

                _frameTicks = 0L;
                _lastFrame = Time.frameCount;
                _frames++;
            }

            _ticks += spent;
            _frameTicks += spent;
        }

        internal static void Tick()
        {
            // Cheap to call every frame; realtimeSinceStartup is used, so the window is not
            // affected by Time.timeScale.
            if (!On || Time.realtimeSinceStartup < _until)
            {
                return;
            }

            On = false;
            // Milliseconds per tick. For example, with a Frequency of 10,000,000 this is 0.0001,
            // so 50,000 ticks over 10 frames reports 0.5 ms per frame.
            double ms = 1000d / System.Diagnostics.Stopwatch.Frequency;
            string report = Lang.F("RavenWatch: у середньому {0} мс на кадр, найгірший кадр {1} мс ({2} кадрів)",
                (_ticks * ms / Mathf.Max(1, _frames)).ToString("0.000"), (_worst * ms).ToString("0.00"), _frames);
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log(report);
            }

            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, report);
            }

            if (Console.instance != null)
            {
                Console.instance.Print(report);
            }
        }
    }

    internal static class WorldTime
    {
        /// <summary>
        /// 14400 s is four hours; deadlines further ahead than this read as zero remaining.
        /// </summary>
        internal const float MaxAhead = 14400f;

        /// <summary>
        /// Falls back to Unity's Time.time when there is no ZNet.
        /// </summary>
        internal static double Now
        {
            get
            {
                if (ZNet.instance == null)
                {
                    return Time.time;
                }

                return ZNet.instance.GetTimeSeconds();
            }
        }

        /// <summary>
        /// A missing key or an unparsable value gives 0. A past deadline gives a negative number,
        /// because Sane only caps the upper side. For example, a stored value of 1000 with Now at
        /// 940 returns 60.
        /// </summary>
        internal static float Left(Dictionary<string, string> data, string key)
        {
            if (data == null || !data.TryGetValue(key, out string text)
                || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double until))
            {
                return 0f;
            }

            return Sane(until - Now);
        }

        internal static float Sane(double left)
        {
            if (left > MaxAhead)
            {
                return 0f;
            }

            return (float)left;
        }

        internal static void Set(Dictionary<string, string> data, string key, double secondsFromNow)
        {
            if (data != null)
            {
                // The "R" format round-trips, so the double parses back exactly.
                data[key] = (Now + secondsFromNow).ToString("R", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// 0 means no ZNet; LeftHere treats 0 as unknown and skips rebasing.
        /// </summary>
        private static long World
        {
            get
            {
                if (ZNet.instance == null)
                {
                    return 0L;
                }

                return ZNet.instance.GetWorldUID();
            }
        }

        internal static void SetHere(Dictionary<string, string> data, string key, double seconds)
        {
            if (data == null)
            {
                return;
            }

            Set(data, key, seconds);
            // The companion value is "<world id>|<UTC ticks of the deadline>", a wall-clock
            // deadline that does not depend on any world's clock.
            data[key + "_w"] = World.ToString(CultureInfo.InvariantCulture) + "|"
                + System.DateTime.UtcNow.AddSeconds(seconds).Ticks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// When the stamp names a different world, the stored game-clock deadline is meaningless
        /// here. The remainder is therefore recomputed from the UTC stamp and both entries are
        /// rewritten for the current world, or cleared if that time has passed. For example, a
        /// stamp from world 5 that is 90 s from now, read in world 7, becomes Now+90 stamped with
        /// world 7.
        /// </summary>
        internal static float LeftHere(Dictionary<string, string> data, string key)
        {
            if (data == null || !data.TryGetValue(key + "_w", out string stamp))
            {
                return Left(data, key);
            }

            int bar = stamp.IndexOf('|');
            // bar > 0 requires a non-empty world part. A malformed stamp, or a zero world on
            // either side, leaves the stored game time as it is.
            if (bar > 0 && long.TryParse(stamp.Substring(0, bar), out long world)
                && long.TryParse(stamp.Substring(bar + 1), out long ticks)
                && world != 0L && World != 0L && world != World)
            {
                double remaining = (new System.DateTime(ticks, System.DateTimeKind.Utc) - System.DateTime.UtcNow).TotalSeconds;
                if (remaining > 0d)
                {
                    // Capping at MaxAhead keeps the rebased value from being zeroed by Sane.
                    SetHere(data, key, System.Math.Min(remaining, MaxAhead));
                }
                else
                {
                    ClearHere(data, key);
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

    internal static class NetFlag
    {
        /// <summary>
        /// Returns null for a missing character, a missing or invalid view, or, when mine is true,
        /// a view this client does not own.
        /// </summary>
        internal static ZDO Zdo(Character c, bool mine)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || (mine && !view.IsOwner()))
            {
                return null;
            }

            return view.GetZDO();
        }

        /// <summary>
        /// Only the owner writes, and an equal value is not written again.
        /// </summary>
        internal static void Set(Character c, string key, bool on)
        {
            ZDO zdo = Zdo(c, true);
            if (zdo != null && zdo.GetBool(key, false) != on)
            {
                zdo.Set(key, on);
            }
        }

        /// <summary>
        /// Any client may read; an absent ZDO or an unset key reads as false.
        /// </summary>
        internal static bool Get(Character c, string key)
        {
            ZDO zdo = Zdo(c, false);
            return zdo != null && zdo.GetBool(key, false);
        }
    }

    /// <summary>
    /// Holds material instances and destroys them when this component's GameObject goes away; Add
    /// skips nulls and duplicates.
    /// </summary>
    internal class OwnedMaterials : MonoBehaviour
    {
        private readonly List<Material> _mats = new List<Material>();

        internal void Add(Material[] mats)
        {
            foreach (Material m in mats)
            {
                if (m != null && !_mats.Contains(m))
                {
                    _mats.Add(m);
                }
            }
        }

        private void OnDestroy()
        {
            foreach (Material m in _mats)
            {
                if (m != null)
                {
                    Destroy(m);
                }
            }

            _mats.Clear();
        }
    }

    /// <summary>
    /// An order of 30000 runs this LateUpdate after the LateUpdate of scripts with a lower order.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    internal sealed class NeckFollow : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance: 0 takes the pose from Root and 1 from Head, so 0.6 lands 60%
        /// of the way toward Head.
        /// </summary>
        internal static float Share = 0.6f;

        internal Transform Root;
        internal Transform Head;
        /// <summary>
        /// Offsets in each bone's local space; they must be set for the blend to be meaningful.
        /// </summary>
        internal Vector3 PosRoot;
        internal Vector3 PosHead;
        internal Quaternion RotRoot;
        internal Quaternion RotHead;

        private void LateUpdate()
        {
            if (Root == null || Head == null)
            {
                return;
            }

            // Computes where the object would sit if rigidly attached to each bone, then blends
            // position and rotation between the two.
            Vector3 fromRoot = Root.TransformPoint(PosRoot);
            Vector3 fromHead = Head.TransformPoint(PosHead);
            Quaternion turnRoot = Root.rotation * RotRoot;
            Quaternion turnHead = Head.rotation * RotHead;
            transform.position = Vector3.Lerp(fromRoot, fromHead, Share);
            transform.rotation = Quaternion.Slerp(turnRoot, turnHead, Share);
        }
    }
}
