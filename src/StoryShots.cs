/*
 * Keeps named camera frames per place, each stored relative to the place's origin and facing, or
 * to the local player's feet and heading for «player», so a frame follows its place wherever it
 * stands now. Of loads and caches a place's list from its file on disk or from a resource in the
 * assembly. Take and Remove change that cached list, and Save then rewrites the whole file from
 * it. Find turns a «place.name» code back into a world pose through Frame. Still, Move and Orbit
 * build pose functions that the camera driver calls every frame, eased by Ease, and Fly installs a
 * free camera whose pose lives in the shared _flyPose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Camera frames kept per place (blueprints/&lt;place&gt;.shots.txt) or about the player
    /// («player»): each is stored in the place's own frame, so it stands where the place stands.
    /// A frame is named «place.name» in scene lines (camera shot|move). Also the poses that the
    /// scene camera plays (still, move, orbit) and the author's free-flying camera.
    /// </summary>
    internal static class StoryShots
    {
        /// <summary>
        /// One stored frame: At and Rot are relative to the place's frame, not the world, and Fov
        /// is kept as given.
        /// </summary>
        internal sealed class Shot
        {
            public string Name = "";
            public Vector3 At;
            public Quaternion Rot = Quaternion.identity;
            public float Fov;
        }

        internal const string Player = "player";
        /// <summary>
        /// Free camera speed in units a second, and look degrees per unit of mouse axis.
        /// </summary>
        internal static float FlySpeed = 8f, LookSpeed = 3f;
        /// <summary>
        /// Frame lists by place code, made on a place's first Of call and kept until Again clears
        /// them.
        /// </summary>
        static readonly Dictionary<string, List<Shot>> _of = new Dictionary<string, List<Shot>>();
        static Func<StoryCamera.Pose> _fly;
        static StoryCamera.Pose _flyPose;

        /// <summary>Read the frames again on the next use.</summary>
        internal static void Again() { _of.Clear(); }

        static string FileOf(string loc) { return Blueprint.FileOf(loc + ".shots"); }

        internal static List<Shot> Of(string loc)
        {
            if (_of.TryGetValue(loc, out List<Shot> list)) return list;
            // The empty list is cached before reading, so a missing file or a read error leaves
            // the place with no frames and no retry until Again.
            _of[loc] = list = new List<Shot>();
            string text = null;
            try
            {
                // A file on disk wins over the copy in the assembly; with neither, text stays
                // null.
                if (File.Exists(FileOf(loc))) text = File.ReadAllText(FileOf(loc), Encoding.UTF8);
                else
                    using (Stream s = typeof(StoryShots).Assembly.GetManifestResourceStream("RavenWatch.blueprints." + loc + ".shots.txt"))
                        if (s != null) using (StreamReader r = new StreamReader(s, Encoding.UTF8)) text = r.ReadToEnd();
            }
            catch (Exception e) { Story.Log("shots " + loc + ": " + e.Message); }
            foreach (KeyValuePair<int, string> line in StoryFiles.Lines(text))
            {
                // name x y z qx qy qz qw fov
                string[] f = line.Value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                float[] n = new float[8];
                // Lines with fewer than nine fields are refused, fields past the ninth are
                // ignored, and parsing stops at the first bad number.
                bool ok = f.Length >= 9;
                for (int i = 0; ok && i < 8; i++) ok = float.TryParse(f[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i]);
                // A bad line is logged with its line number and skipped; the rest of the file
                // still loads.
                if (!ok) { Story.Log("shots " + loc + ":" + line.Key + ": not «name x y z qx qy qz qw fov»"); continue; }
                // Example: «door 0 2 -3 0 0 0 1 60» gives frame «door» 2 up and 3 back from the
                // origin, unturned, fov 60. The quaternion is used exactly as written.
                list.Add(new Shot { Name = f[0], At = new Vector3(n[0], n[1], n[2]), Rot = new Quaternion(n[3], n[4], n[5], n[6]), Fov = n[7] });
            }
            return list;
        }

        /// <summary>Where the frames of a place are measured from: the place's origin, or the
        /// player's feet turned his way.</summary>
        static bool Frame(string loc, out Vector3 at, out Quaternion rot)
        {
            at = Vector3.zero; rot = Quaternion.identity;
            if (loc == Player)
            {
                // global:: picks the game's Player type over this class's Player constant.
                global::Player p = global::Player.m_localPlayer;
                if (p == null) return false;
                at = p.transform.position;
                // Only the player's heading counts; pitch and roll are dropped, so frames about
                // him stay level.
                rot = Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f);
                return true;
            }
            Loc l = Locs.All.Find(x => x.Is(loc));
            return l != null && l.Origin(out at, out rot);
        }

        /// <summary>The camera as it is now becomes the frame «name» of the place.</summary>
        internal static string Take(string loc, string name, StoryCamera.Pose now)
        {
            // A dot in the name is refused because Find splits «place.name» at the first dot.
            if (!Story.GoodName(name) || name.IndexOf('.') >= 0) return "погана назва кадру «" + name + "»";
            if (!Frame(loc, out Vector3 at, out Quaternion rot)) return "«" + loc + "» зараз ніде не стоїть — кадру нема від чого міряти";
            // Example: a place at (10,0,0) turned 90° about y and the camera at (10,2,5) store the
            // offset (0,2,5) as (-5,2,0); Find turns it back into (10,2,5), or follows the place
            // if it moves.
            Quaternion back = Quaternion.Inverse(rot);
            List<Shot> list = Of(loc);
            // An existing name is overwritten where it is, keeping its order in the file.
            Shot s = list.Find(x => x.Name == name);
            bool fresh = s == null;
            if (fresh) list.Add(s = new Shot { Name = name });
            s.At = back * (now.At - at);
            s.Rot = back * now.Rot;
            s.Fov = now.Fov;
            // A save error replaces the success message, but the cached list keeps the frame
            // either way.
            string err = Save(loc);
            return err ?? (fresh ? "Кадр «" + loc + "." + name + "» знято." : "Кадр «" + loc + "." + name + "» оновлено.");
        }

        internal static string Remove(string loc, string name)
        {
            if (Of(loc).RemoveAll(x => x.Name == name) == 0) return "Нема кадру «" + loc + "." + name + "».";
            return Save(loc) ?? "Кадр «" + loc + "." + name + "» прибрано.";
        }

        /// <summary>
        /// Rewrites the whole file from the cached list; returns null on success, or the error
        /// message.
        /// </summary>
        static string Save(string loc)
        {
            StringBuilder sb = new StringBuilder("# name x y z qx qy qz qw fov (in the place's own frame)\n");
            foreach (Shot s in Of(loc))
            {
                sb.Append(s.Name);
                // «0.#####» keeps up to five decimals and drops trailing zeros: 2 gives «2»,
                // 0.1234567 gives «0.12346».
                foreach (float v in new[] { s.At.x, s.At.y, s.At.z, s.Rot.x, s.Rot.y, s.Rot.z, s.Rot.w, s.Fov })
                    sb.Append(' ').Append(v.ToString("0.#####", CultureInfo.InvariantCulture));
                sb.Append('\n');
            }
            try
            {
                // Creates the folder first, so a place read only from the assembly gets a file on
                // disk, which Of prefers once the cache is cleared.
                Directory.CreateDirectory(Path.GetDirectoryName(FileOf(loc)));
                File.WriteAllText(FileOf(loc), sb.ToString(), new UTF8Encoding(false));
                return null;
            }
            catch (Exception e) { return "не вдалося записати кадри: " + e.Message; }
        }

        /// <summary>«place.name» as a world pose now.</summary>
        internal static bool Find(string code, out StoryCamera.Pose pose)
        {
            pose = new StoryCamera.Pose { Rot = Quaternion.identity };
            // Example: «player.intro» splits into place «player» and frame «intro»; a code with no
            // dot or starting with a dot gives false.
            int dot = code != null ? code.IndexOf('.') : -1;
            if (dot <= 0) return false;
            string loc = code.Substring(0, dot), name = code.Substring(dot + 1);
            Shot s = Of(loc).Find(x => x.Name == name);
            // The place's frame is measured at this call, so the pose follows where the place or
            // player stands now.
            if (s == null || !Frame(loc, out Vector3 at, out Quaternion rot)) return false;
            pose = new StoryCamera.Pose { At = at + rot * s.At, Rot = rot * s.Rot, Fov = s.Fov };
            return true;
        }

        /// <summary>
        /// The held point is read afresh on each call; closer than a centimetre to the lens, the
        /// pose keeps its own rotation, since LookRotation needs a non-zero direction.
        /// </summary>
        static StoryCamera.Pose Held(StoryCamera.Pose pose, Func<Vector3> held)
        {
            if (held == null) return pose;
            Vector3 dir = held() - pose.At;
            if (dir.sqrMagnitude > 0.0001f) pose.Rot = Quaternion.LookRotation(dir.normalized, Vector3.up);
            return pose;
        }

        /// <summary>A frame that stands; held = a point it keeps looking at.</summary>
        internal static Func<StoryCamera.Pose> Still(StoryCamera.Pose pose, Func<Vector3> held)
        {
            return () => Held(pose, held);
        }

        /// <summary>From one frame to another over secs, eased.</summary>
        internal static Func<StoryCamera.Pose> Move(StoryCamera.Pose first, StoryCamera.Pose last, float secs, string ease, Func<Vector3> held)
        {
            // start is latched on the first call, so the move begins when the driver first asks
            // for a pose, not when Move is called.
            float start = -1f;
            return () =>
            {
                if (start < 0f) start = Time.unscaledTime;
                // secs of zero or less jumps straight to the last frame. Example: secs 2, one
                // second in, gives t 0.5, eased to 0.5 by default, 0.25 for «in», 0.75 for «out».
                float k = Ease(ease, secs <= 0f ? 1f : (Time.unscaledTime - start) / secs);
                StoryCamera.Pose now = new StoryCamera.Pose
                {
                    At = Vector3.Lerp(first.At, last.At, k),
                    Rot = Quaternion.Slerp(first.Rot, last.Rot, k),
                    Fov = Mathf.Lerp(first.Fov, last.Fov, k)
                };
                return Held(now, held);
            };
        }

        /// <summary>Round a point: radius, height over it, degrees turned in secs, starting from
        /// the side the camera stands on now.</summary>
        internal static Func<StoryCamera.Pose> Orbit(Func<Vector3> centre, float radius, float height, float degrees, float secs, string ease, float fov)
        {
            float start = -1f, from = 0f;
            return () =>
            {
                Vector3 c = centre();
                if (start < 0f)
                {
                    start = Time.unscaledTime;
                    Vector3 off = StoryCamera.Now().At - c;
                    // The angle is measured from +z towards +x, so a camera due +x of the centre
                    // gives 90°; within about 0.1 m horizontally the start is 0°.
                    from = off.x * off.x + off.z * off.z > 0.01f ? Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg : 0f;
                }
                float k = Ease(ease, secs <= 0f ? 1f : (Time.unscaledTime - start) / secs);
                // Turning (0, height, radius) by Euler(0, 90) puts it at +x, matching the starting
                // angle. Example: degrees 180, half the time gone, default ease gives k 0.5 and a
                // turn of 90° past the start.
                Vector3 at = c + Quaternion.Euler(0f, from + degrees * k, 0f) * new Vector3(0f, height, radius);
                Vector3 dir = c - at;
                return new StoryCamera.Pose { At = at, Rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized, Vector3.up) : Quaternion.identity, Fov = fov };
            };
        }

        /// <summary>both (smooth in and out), none (even), in (slow start), out (slow end).</summary>
        internal static float Ease(string ease, float t)
        {
            // Clamping holds the curve at 1 past the end and at 0 before the start.
            t = Mathf.Clamp01(t);
            switch (ease)
            {
                case "none": return t;
                case "in": return t * t;
                case "out": return 1f - (1f - t) * (1f - t);
                // Any other word, «both» and null included, gives smoothstep: 0.25 becomes
                // 0.15625.
                default: return t * t * (3f - 2f * t);
            }
        }

        /// <summary>A lens spot kept above the ground and the water.</summary>
        internal static Vector3 ClearOf(Vector3 at)
        {
            if (ZoneSystem.instance == null) return at;
            // The floor is 0.4 above the higher of ground and water: ground 12 with water 30 gives
            // 30.4, and only y is ever raised.
            float floor = Mathf.Max(ZoneSystem.instance.GetGroundHeight(at), ZoneSystem.instance.m_waterLevel) + 0.4f;
            if (at.y < floor) at.y = floor;
            return at;
        }

        /// <summary>The nearest place that stands within r.</summary>
        internal static Loc Near(Vector3 at, float r)
        {
            Loc best = null;
            float bd = r * r;
            foreach (Loc l in Locs.All)
            {
                if (!l.Stands || !l.Origin(out Vector3 o, out _)) continue;
                float d = (o - at).sqrMagnitude;
                // Squared distances are compared, and ≤ lets a later place at an equal distance
                // replace an earlier one.
                if (d <= bd) { bd = d; best = l; }
            }
            return best;
        }

        /// <summary>The free camera is flying now.</summary>
        internal static bool Flying => _fly != null && StoryCamera.Driving(_fly);

        /// <summary>The author's free camera: right mouse held looks (wheel: the angle); WASD, Q/E or
        /// Ctrl/Space down/up, Shift fast, Alt slow.</summary>
        internal static void Fly(bool on)
        {
            // Turning off hands the camera back only if this free camera is still what it drives;
            // a shot that took over is left alone.
            if (!on)
            {
                if (Flying) StoryCamera.Off(0.5f);
                _fly = null;
                return;
            }
            _flyPose = StoryCamera.Now();
            // An fov of 1 or less is taken as unset and replaced by StoryCamera.Fov.
            if (_flyPose.Fov <= 1f) _flyPose.Fov = StoryCamera.Fov;
            _fly = () =>
            {
                float dt = Time.unscaledDeltaTime;
                Vector3 e = _flyPose.Rot.eulerAngles;
                if (Input.GetMouseButton(1))
                {
                    e.y += Input.GetAxis("Mouse X") * LookSpeed;
                    // DeltaAngle maps 350° to -10° before clamping, so pitch stays within ±89° and
                    // the camera never flips over the vertical.
                    e.x = Mathf.Clamp(Mathf.DeltaAngle(0f, e.x) - Input.GetAxis("Mouse Y") * LookSpeed, -89f, 89f);
                    _flyPose.Fov = Mathf.Clamp(_flyPose.Fov - Input.mouseScrollDelta.y * 2f, 10f, 110f);
                }
                _flyPose.Rot = Quaternion.Euler(e.x, e.y, 0f);
                Vector3 move = Vector3.zero;
                if (Input.GetKey(KeyCode.W)) move += Vector3.forward;
                if (Input.GetKey(KeyCode.S)) move += Vector3.back;
                if (Input.GetKey(KeyCode.D)) move += Vector3.right;
                if (Input.GetKey(KeyCode.A)) move += Vector3.left;
                Vector3 lift = Vector3.zero;
                if (Input.GetKey(KeyCode.E) || Input.GetKey(KeyCode.Space)) lift += Vector3.up;
                if (Input.GetKey(KeyCode.Q) || Input.GetKey(KeyCode.LeftControl)) lift += Vector3.down;
                // With the default 8: Shift gives 32, Alt gives 2, and both together give 8.
                float speed = FlySpeed * (Input.GetKey(KeyCode.LeftShift) ? 4f : 1f) * (Input.GetKey(KeyCode.LeftAlt) ? 0.25f : 1f);
                // WASD moves in the camera's own frame, so W follows the pitch, while lift is
                // world-up; unscaled delta time keeps the speed the same when the game is paused
                // or slowed.
                _flyPose.At += (_flyPose.Rot * move + lift) * speed * dt;
                return _flyPose;
            };
            StoryCamera.Shot(_fly, 0.3f);
        }
    }
}
