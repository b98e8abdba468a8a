/*
 * Polls a studio folder about twice a second, turns each line of a request file into either an
 * immediate logged reply or a queued job, and starts at most one queued job at a time as a
 * coroutine on the plugin. The rest is a small rendering kit for those jobs: Find picks a raven,
 * Make builds a rig of disabled cameras with a shared render texture and lamp, Place aims each
 * camera around the model, Shoot or ShootRow render every view into sheet cells, and Drop frees
 * the rig. While shooting, weather renderers and the grass root are hidden and afterwards
 * restored, and marks and pixel-font labels are drawn straight into the read-back textures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Watches config/RavenWatch/studio/ for request.txt, one job per line.
    /// "raven ..." lines run a raven command and "con ..." lines run the
    /// game's own console; every other line is queued as a picture job.
    /// Pictures and the log of each request land under studio/out/.
    /// </summary>
    internal static partial class Studio
    {
        internal const int Cell = 320;
        internal const int TextScale = 2;
        private const string Cyr = "абвгґдеєжзиіїйклмнопрстуфхцчшщьюя";
        internal const int StageFrame = 480;
        internal const int BodyFrame = 400;
        internal const int BodyFrames = 24;
        internal const string BodyViews = "front,side,holdr,holdl";
        internal const int StepFrame = 960;
        /// <summary>
        /// Unscaled time before which Tick does nothing, so the folder is checked at most once per
        /// half second of real time.
        /// </summary>
        private static float _lookAt;
        private static bool _on;
        private static bool _busy;
        /// <summary>
        /// Unscaled time when the current job started; Tick compares it with StuckSeconds to
        /// release a job that never clears _busy.
        /// </summary>
        private static float _busySince;
        private static Animator _heroBonesOf;
        private static int _sceneMask;
        private static int _brokeWas;
        private static int _amissWas;

        /// <summary>Everything after the first word of a line.</summary>
        private static string Rest(string line)
        {
            // Trims first so leading spaces do not count as the word break; "raven  look  left"
            // gives "look  left", and a line with no space gives an empty string.
            string s = (line ?? "").Trim();
            int i = s.IndexOf(' ');
            return i <= 0 ? "" : s.Substring(i + 1).Trim();
        }

        /// <summary>The game's own console, one line.</summary>
        private static string Console(string words)
        {
            // The reply says only that the command was handed over, not whether the console
            // accepted it.
            if (global::Console.instance == null) return "no console";
            if (words.Length == 0) return "con <command>";
            global::Console.instance.TryRunCommand(words, false, false);
            return "run: " + words;
        }

        private static string Root =>
            Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "studio");

        private static string Out =>
            Path.Combine(Root, "out");

        private static string Request =>
            Path.Combine(Root, "request.txt");

        internal static bool On => _on;

        internal static void Tick()
        {
            // Unscaled time keeps the polling rate independent of game pause or time scale.
            if (Time.unscaledTime < _lookAt) return;
            _lookAt = Time.unscaledTime + 0.5f;

            // The whole studio is switched on and off by the folder's presence; On reports the
            // result of the latest check.
            _on = Directory.Exists(Root);
            if (!_on) return;

            if (File.Exists(Request))
            {
                string[] jobs;
                try
                {
                    // The file is deleted right after reading so the same requests are not run
                    // twice; if reading or deleting throws, the file stays and the next check
                    // retries it.
                    jobs = File.ReadAllLines(Request, Encoding.UTF8);
                    File.Delete(Request);
                }
                catch
                {
                    return;
                }

                foreach (string job in jobs)
                {
                    string line = job.Trim();
                    // Blank lines and lines starting with # are skipped.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // A raven command answers at once, into the log.
                    if (line.StartsWith("raven "))
                    {
                        Log(line,
                            (Commands.Run(Rest(line)) ?? "").Replace('\n', ' '));
                        continue;
                    }
                    // The game's own console; it answers and is logged.
                    if (line.StartsWith("con "))
                    {
                        Log(line, Console(Rest(line)));
                        continue;
                    }
                    // Every other line becomes a picture job for Run; the queue keeps request
                    // order.
                    Todo.Enqueue(line);
                }
            }

            // New work waits for old: the request folder is free to write
            // while the last burst runs, and its jobs queue up here.
            if (_busy && Time.unscaledTime - _busySince > StuckSeconds)
            {
                // Clearing the flag lets the queue move on, but the hung coroutine itself is not
                // stopped here.
                _busy = false;
                Log("?", "a job hung: the studio is free again");
            }
            // One job runs at a time, and nothing starts until the plugin instance exists to host
            // the coroutine.
            if (_busy || Todo.Count == 0 || Plugin.Instance == null) return;

            _busy = true;
            _busySince = Time.unscaledTime;
            Plugin.Instance.StartCoroutine(Run(Todo.Dequeue()));
        }

        internal static string Describe()
        {
            // Reports, in Ukrainian, whether the folder exists, whether a job is running, and how
            // many jobs wait in the queue.
            if (!Directory.Exists(Root))
                return "Студія спить: немає теки " + Root;
            return "Студія працює: " + Root + (_busy ? " (знімає)" : "") +
                   ", у черзі " + Todo.Count;
        }

        private static string Arg(string[] a, int i, string def)
        {
            // Falls back to the default when the argument index is past the end of the split line.
            return a.Length > i ? a[i] : def;
        }

        /// <summary>Reads a static field of a class in this assembly, or
        /// sets it when a value is given.</summary>
        internal static string Field(string path, string value)
        {
            // The last dot splits the path, so "Studio.Cell" gives class "Studio" and field
            // "Cell"; a path with no dot or a leading dot is refused.
            int dot = path.LastIndexOf('.');
            if (dot <= 0) return "write Class.Field";
            string cls = path.Substring(0, dot);
            string name = path.Substring(dot + 1);

            Type type = null;
            // Matches the short type name only, so the first type in this assembly with that name
            // wins, whatever its namespace.
            foreach (Type t in typeof(Studio).Assembly.GetTypes())
            {
                if (t.Name == cls)
                {
                    type = t;
                    break;
                }
            }
            if (type == null) return "no class " + cls;

            FieldInfo field = type.GetField(name,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Constants are refused because they cannot be set by reflection.
            if (field == null || field.IsLiteral)
                return "no static field " + name + " in " + cls;

            object was = field.GetValue(null);
            // A null value means read only; the old value is formatted with the invariant culture.
            if (value == null)
                return path + " = " + Convert.ToString(was, CultureInfo.InvariantCulture);

            try
            {
                // A bool takes "1" or "true" in any case, and any other text becomes false; an int
                // is parsed as an integer; every other field type goes through float parsing, and
                // any parse or set error becomes the "could not set" reply.
                object now = field.FieldType == typeof(bool)
                    ? (object)(value == "1" || value.ToLowerInvariant() == "true")
                    : field.FieldType == typeof(int)
                        ? (object)int.Parse(value, CultureInfo.InvariantCulture)
                        : (object)float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
                field.SetValue(null, now);
                return path + ": " + Convert.ToString(was, CultureInfo.InvariantCulture) +
                       " → " + Convert.ToString(now, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                return "could not set " + path + ": " + e.Message;
            }
        }

        private static float Num(string[] a, int i, float def)
        {
            float v;
            // A missing argument and text that is not an invariant-culture number both give the
            // default, so "1,5" falls back while "1.5" parses.
            if (a.Length <= i || !float.TryParse(a[i], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out v))
                return def;
            return v;
        }

        private static void Log(string line, string what)
        {
            try
            {
                // Appends one line per request to out/log.txt without a byte-order mark; if the
                // out folder does not exist or the write fails, the entry is silently lost.
                File.AppendAllText(Path.Combine(Out, "log.txt"),
                    DateTime.Now.ToString("HH:mm:ss") + "  " + line + "  →  " + what + "\n",
                    new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        private static IEnumerator Shot(string name)
        {
            // Waiting for the end of the frame lets the capture hold the finished frame.
            yield return new WaitForEndOfFrame();
            Texture2D full = ScreenCapture.CaptureScreenshotAsTexture();
            Texture2D small = Shrink(full, 1600);
            Save(name, small);
            UnityEngine.Object.Destroy(full);
            // Shrink may hand back the same texture when no resize is needed, so the second
            // destroy is skipped then.
            if (small != full)
                UnityEngine.Object.Destroy(small);
            Note(name, "the game's screen as it was");
        }

        private static void Draw(Texture2D read, Camera cam, List<Mark> marks)
        {
            foreach (Mark mark in marks)
            {
                Vector3 a = cam.WorldToScreenPoint(mark.A);
                // A point with z at or below zero is behind the camera, and its projected position
                // would be mirrored, so that mark is left out.
                if (a.z <= 0f) continue;
                if (mark.Cross)
                {
                    // A cross mark is a 12-pixel plus sign centred on A.
                    Line(read, (int)a.x - 6, (int)a.y, (int)a.x + 6, (int)a.y, mark.C);
                    Line(read, (int)a.x, (int)a.y - 6, (int)a.x, (int)a.y + 6, mark.C);
                }
                else
                {
                    Vector3 b = cam.WorldToScreenPoint(mark.B);
                    if (b.z <= 0f) continue;
                    // A line mark runs from A to B with a small X at B to show its direction; it
                    // is dropped if either end is behind the camera.
                    Line(read, (int)a.x, (int)a.y, (int)b.x, (int)b.y, mark.C);
                    Line(read, (int)b.x - 2, (int)b.y - 2, (int)b.x + 2, (int)b.y + 2, mark.C);
                    Line(read, (int)b.x - 2, (int)b.y + 2, (int)b.x + 2, (int)b.y - 2, mark.C);
                }
            }
        }

        private static int Glyph(char c)
        {
            // Printable ASCII maps straight to glyph index c minus 32, so space is glyph 0 and "A"
            // is glyph 33.
            if (c >= ' ' && c <= '~') return c - 32;
            switch (c)
            {
                case '«':
                case '»':
                    return 2;
                case '·':
                    return 14;
                case '°':
                    return 62;
                case '×':
                    return 88;
                case '–':
                case '—':
                case '−':
                    return 13;
                case '✗':
                    return 56;
                case '→':
                    return 30;
                default:
                    // Any character not covered above uses glyph 31.
                    return 31;
            }
        }

        /// <summary>Cyrillic spelled in Latin letters, for the pixel font.</summary>
        internal static string Latin(string s)
        {
            // Fast path: a string with no character above '~' is returned as it is, with no new
            // string built.
            int first = -1;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] > '~')
                {
                    first = i;
                    break;
                }
            }
            if (first < 0) return s;

            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char ch in s)
            {
                if (ch <= '~')
                    sb.Append(ch);
                else if (ch == '…')
                    sb.Append("...");
                else if (ch == '’' || ch == 'ʼ')
                    sb.Append('\'');
                else
                {
                    char low = char.ToLowerInvariant(ch);
                    int at = Cyr.IndexOf(low);
                    // Characters that are neither ASCII nor in Cyr pass through and are later
                    // drawn as Glyph's fallback.
                    if (at < 0)
                        sb.Append(ch);
                    else
                    {
                        string lat = Lat[at];
                        // An uppercase letter is detected by lowering it and comparing; only the
                        // first letter of its Lat entry is capitalised, so a two-letter entry
                        // keeps its second letter lowercase.
                        sb.Append(low != ch && lat.Length > 0
                            ? char.ToUpperInvariant(lat[0]) + lat.Substring(1)
                            : lat);
                    }
                }
            }
            return sb.ToString();
        }

        internal static void Text(Texture2D t, int x, int y, string s, Color32 c, int scale = 2)
        {
            s = Latin(s);
            // Each character takes 6 columns (5 glyph columns and a gap), so 10 characters at
            // scale 2 cover 120 by 16 pixels.
            int w = s.Length * 6 * scale;
            int h = 8 * scale;
            Color32 back = new Color32(0, 0, 0, 255);
            // A black box, reaching one scale step left of and below the text, is filled first so
            // the letters stay readable over any picture.
            for (int py = y - scale; py < y + h; py++)
                for (int px = x - scale; px < x + w; px++)
                    if (px >= 0 && py >= 0 && px < t.width && py < t.height)
                        t.SetPixel(px, py, back);

            for (int i = 0; i < s.Length; i++)
            {
                // Each glyph occupies five bytes in Font, one per column.
                int at = Glyph(s[i]) * 5;
                for (int col = 0; col < 5; col++)
                {
                    int bits = Font[at + col];
                    for (int row = 0; row < 7; row++)
                    {
                        if ((bits & (1 << row)) == 0) continue;
                        for (int dx = 0; dx < scale; dx++)
                        {
                            for (int dy = 0; dy < scale; dy++)
                            {
                                int px = x + (i * 6 + col) * scale + dx;
                                // Texture rows grow upward, so bit 0 of a column is drawn at the
                                // top of the glyph and bit 6 at the bottom.
                                int py = y + (6 - row) * scale + dy;
                                if (px >= 0 && py >= 0 && px < t.width && py < t.height)
                                    t.SetPixel(px, py, c);
                            }
                        }
                    }
                }
            }
        }

        internal static void Label(Texture2D sheet, int cell, int cols, int rows, int px,
            string line1, string line2 = null)
        {
            // Cells count left to right and top to bottom, while texture y grows upward. With cols
            // 4, rows 3 and px 320, cell 5 gives x 324 and top 636, the upper edge of the middle
            // row less 4.
            int x = cell % cols * px + 4;
            int top = (rows - 1 - cell / cols) * px + px - 4;
            // At scale 2 a character is 12 pixels wide, so a 320-pixel cell holds at most 25
            // characters; longer labels are cut.
            int max = px / 12 - 1;
            if (line1 != null) line1 = Latin(line1);
            if (line2 != null) line2 = Latin(line2);
            if (line1 != null)
                Text(sheet, x, top - 16, line1.Length > max ? line1.Substring(0, max) : line1,
                    new Color32(255, 230, 120, 255), 2);
            if (line2 != null)
                Text(sheet, x, top - 34, line2.Length > max ? line2.Substring(0, max) : line2,
                    new Color32(235, 235, 235, 255), 2);
        }

        private static void Line(Texture2D t, int x0, int y0, int x1, int y1, Color32 c)
        {
            // Bresenham's line stepping; dy is kept negative so one error term handles every
            // slope.
            int dx = Mathf.Abs(x1 - x0);
            int dy = -Mathf.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1;
            int sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            // The loop stops after 4096 steps even if the end is not reached, so any line is drawn
            // over at most 4096 points.
            for (int step = 0; step < 4096; step++)
            {
                // Each point is painted as a 2 by 2 block, clipped to the texture, to make the
                // line thicker.
                for (int ox = 0; ox < 2; ox++)
                {
                    for (int oy = 0; oy < 2; oy++)
                    {
                        int px = x0 + ox;
                        int py = y0 + oy;
                        if (px >= 0 && py >= 0 && px < t.width && py < t.height)
                            t.SetPixel(px, py, c);
                    }
                }
                if (x0 == x1 && y0 == y1) return;
                int e2 = 2 * err;
                if (e2 >= dy)
                {
                    err += dy;
                    x0 += sx;
                }
                if (e2 <= dx)
                {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        private static Rig Make(string views, int size = 320)
        {
            Rig rig = new Rig { Size = size };
            rig.Root = new GameObject("RavenWatch_Studio");
            Camera main = Camera.main;
            // One camera per comma-separated view name; names are lower-cased and empty entries
            // skipped, and Views keeps the same order as Cams so index i links them.
            foreach (string part in views.Split(','))
            {
                string view = part.Trim().ToLowerInvariant();
                if (view.Length == 0) continue;
                Camera cam = new GameObject("Cam_" + view).AddComponent<Camera>();
                cam.transform.SetParent(rig.Root.transform, false);
                // Cameras stay disabled and are rendered one at a time by Frame, so they never
                // draw to the screen.
                cam.enabled = false;
                cam.fieldOfView = 30f;
                cam.nearClipPlane = 0.02f;
                cam.farClipPlane = 60f;
                if (main != null)
                {
                    // Copying culling and clear settings from the main camera makes the studio
                    // views show the same layers and background as the game view.
                    cam.cullingMask = main.cullingMask;
                    cam.clearFlags = main.clearFlags;
                    cam.backgroundColor = main.backgroundColor;
                }
                rig.Cams.Add(cam);
                rig.Views.Add(view);
            }
            // All cameras share one square render texture of the rig's size, which is why Frame
            // reads each view before rendering the next.
            rig.Rt = new RenderTexture(rig.Size, rig.Size, 24, RenderTextureFormat.ARGB32);
            rig.Lamp = new GameObject("Lamp").AddComponent<Light>();
            rig.Lamp.transform.SetParent(rig.Root.transform, false);
            rig.Lamp.type = LightType.Point;
            rig.Lamp.range = 4f;
            rig.Lamp.intensity = 2.4f;
            rig.Lamp.color = new Color(1f, 0.97f, 0.92f);
            rig.Lamp.shadows = LightShadows.None;
            // The point lamp stays off except while Shoot or ShootRow run.
            rig.Lamp.enabled = false;
            return rig;
        }

        private static void Drop(Rig r)
        {
            if (r == null) return;
            foreach (Camera cam in r.Cams)
                if (cam != null)
                    cam.targetTexture = null;
            if (r.Rt != null)
            {
                r.Rt.Release();
                UnityEngine.Object.Destroy(r.Rt);
            }
            if (r.Root != null)
                UnityEngine.Object.Destroy(r.Root);
        }

        private static void Place(Rig r, GameObject model, Player p, bool munin)
        {
            // The player's facing is flattened to the ground; Cross(up, fwd) points to the
            // player's right, and Munin's outer direction is flipped to the left.
            Vector3 fwd = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Place(r, model, fwd, munin ? -side : side, 0f);
        }

        private static void Place(Rig r, GameObject model, Vector3 fwd, Vector3 outer, float lift = 0f)
        {
            UnityEngine.Bounds box = Bounds(model);
            Vector3 mid = box.center;
            // The size estimate is held between 0.12 and 0.6, and when a Spine bone exists the
            // views centre on it with size capped at 0.45.
            float size = Mathf.Clamp(box.extents.magnitude, 0.12f, 0.6f);
            Transform spine = Bone(model, "Spine");
            if (spine != null)
            {
                mid = spine.position;
                size = Mathf.Min(size, 0.45f);
            }
            // Camera distance grows with the model: size 0.45 gives 1.44, and the result stays
            // within 0.45 to 1.8.
            float dist = Mathf.Clamp(size * 3.2f, 0.45f, 1.8f);

            Transform neck = Bone(model, "Neck");
            Transform jaw = Bone(model, "Jaw1");
            LookDiag.EyeSpot[] eyes = LookDiag.Eyes(
                model.name.IndexOf("Munin", StringComparison.Ordinal) >= 0);
            bool haveEyes = neck != null && eyes != null;
            Vector3 eye0 = haveEyes ? neck.TransformPoint(eyes[0].At) : mid;
            Vector3 eye1 = haveEyes ? neck.TransformPoint(eyes[1].At) : mid;
            Vector3 between = (eye0 + eye1) * 0.5f;
            // The eye gap sets the scale for close-up views and is at least 0.01 so the offsets
            // never collapse to zero.
            float gap = Mathf.Max(0.01f, Vector3.Distance(eye0, eye1));

            for (int i = 0; i < r.Cams.Count; i++)
            {
                string view = r.Views[i];
                Vector3 at;
                if (haveEyes && (view == "face" || view == "eye0" || view == "eye1"))
                {
                    Vector3 target = view == "eye0" ? eye0 : view == "eye1" ? eye1 : between;
                    Vector3 away;
                    if (view == "face")
                    {
                        // The face camera sits along the jaw's offset from the eye midpoint, with
                        // its part along the eye axis removed so the view is square to the face;
                        // without a jaw, or when that offset vanishes, it uses the cross of the
                        // eye axis and up.
                        away = jaw != null
                            ? Vector3.ProjectOnPlane(jaw.position - between, eye0 - eye1)
                            : Vector3.Cross(eye0 - eye1, Vector3.up);
                        if (away.sqrMagnitude < 1e-08f)
                            away = Vector3.Cross(eye0 - eye1, Vector3.up);
                    }
                    else
                    {
                        // An eye view looks in from outside that eye, along the line from the eye
                        // midpoint through it.
                        away = target - between;
                    }
                    // Close views stand 7 eye gaps out and one gap up, with a small near clip
                    // plane so the nearby head is not cut away.
                    at = target + away.normalized * gap * 7f + Vector3.up * gap;
                    r.Cams[i].nearClipPlane = 0.005f;
                    r.Cams[i].transform.position = at;
                    r.Cams[i].transform.rotation = Quaternion.LookRotation(target - at, Vector3.up);
                    continue;
                }

                switch (view)
                {
                    case "front":
                        at = mid + fwd * dist + Vector3.up * size * 0.4f + outer * size * 0.6f;
                        break;
                    case "top":
                        at = mid + Vector3.up * dist + fwd * size * 0.5f + outer * size * 0.3f;
                        break;
                    case "back":
                        at = mid - fwd * dist + Vector3.up * size * 0.9f + outer * size * 0.8f;
                        break;
                    case "inner":
                        at = mid - outer * dist * 0.55f + Vector3.up * dist * 0.85f - fwd * size * 0.4f;
                        break;
                    // Any other view name, such as "side", "holdr" or "holdl", sits out to the
                    // outer side at full distance.
                    default:
                        at = mid + outer * dist + Vector3.up * size * 0.3f;
                        break;
                }
                if (view != "top")
                    at += Vector3.up * size * lift;
                r.Cams[i].transform.position = at;
                r.Cams[i].transform.rotation = Quaternion.LookRotation(mid - at,
                    view == "top" ? fwd : Vector3.up);
            }
            // Mid is kept on the rig so Frame can place the lamp between each camera and the
            // subject.
            r.Mid = mid;
        }

        private static Transform Bone(GameObject model, string name)
        {
            if (model == null) return null;
            return RavenBones.Find(model.transform, name, false);
        }

        private static UnityEngine.Bounds Bounds(GameObject model)
        {
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
            // If no enabled skinned renderer is found, a 0.2-unit box at the model's position is
            // used instead.
            UnityEngine.Bounds box = new UnityEngine.Bounds(model.transform.position, Vector3.one * 0.2f);
            bool first = true;
            foreach (Renderer rend in renderers)
            {
                // Only enabled skinned meshes count, so other renderers under the model do not
                // widen the box.
                if (rend == null || !rend.enabled || !(rend is SkinnedMeshRenderer)) continue;
                if (first)
                {
                    box = rend.bounds;
                    first = false;
                }
                else
                {
                    box.Encapsulate(rend.bounds);
                }
            }
            return box;
        }

        private static void Shoot(Rig r, Texture2D[] sheets, int cell, int cols, int rows)
        {
            int size = r.Size;
            Texture2D read = new Texture2D(size, size, TextureFormat.RGB24, false);
            RenderTexture was = RenderTexture.active;
            r.Lamp.enabled = true;
            List<Renderer> hidden = HideWeather();
            GameObject grass = GrassRoot();
            // The grass root is turned off only if it was active, and only then turned back on in
            // the finally block.
            bool grassOn = grass != null && grass.activeSelf;
            if (grassOn) grass.SetActive(false);
            List<Mark> marks = r.Marks != null ? r.Marks() : null;
            try
            {
                for (int i = 0; i < r.Cams.Count; i++)
                {
                    Frame(r, i, read, marks);
                    // With fewer sheets than views, every view goes into sheets[0], placed side by
                    // side in column i of row cell; otherwise view i goes into its own sheet i at
                    // the same cell position.
                    if (sheets.Length < r.Cams.Count)
                        Blit(read, sheets[0], i * size, (rows - 1 - cell) * size);
                    else
                        Blit(read, sheets[i], cell % cols * size, (rows - 1 - cell / cols) * size);
                }
            }
            finally
            {
                // Restoration runs in finally, so a failed render still returns weather, grass,
                // lamp and the active render texture to their previous state.
                foreach (Renderer rend in hidden)
                    if (rend != null)
                        rend.enabled = true;
                if (grassOn && grass != null) grass.SetActive(true);
                r.Lamp.enabled = false;
                RenderTexture.active = was;
                UnityEngine.Object.Destroy(read);
            }
        }

        private static void ShootRow(Rig r, Texture2D sheet, int col0, int row, int rows)
        {
            int size = r.Size;
            Texture2D read = new Texture2D(size, size, TextureFormat.RGB24, false);
            RenderTexture was = RenderTexture.active;
            r.Lamp.enabled = true;
            List<Renderer> hidden = HideWeather();
            GameObject grass = GrassRoot();
            bool grassOn = grass != null && grass.activeSelf;
            if (grassOn) grass.SetActive(false);
            List<Mark> marks = r.Marks != null ? r.Marks() : null;
            try
            {
                for (int i = 0; i < r.Cams.Count; i++)
                {
                    Frame(r, i, read, marks);
                    // Views are laid left to right in one row, starting at column col0.
                    Blit(read, sheet, (col0 + i) * size, (rows - 1 - row) * size);
                }
            }
            finally
            {
                foreach (Renderer rend in hidden)
                    if (rend != null)
                        rend.enabled = true;
                if (grassOn && grass != null) grass.SetActive(true);
                r.Lamp.enabled = false;
                RenderTexture.active = was;
                UnityEngine.Object.Destroy(read);
            }
        }

        private static void Frame(Rig r, int i, Texture2D read, List<Mark> marks)
        {
            int size = r.Size;
            Vector3 camAt = r.Cams[i].transform.position;
            // The lamp is moved for each view to 30% of the way from the camera towards Mid,
            // raised by 0.25, so every view is lit from near its own camera.
            r.Lamp.transform.position = camAt + (r.Mid - camAt) * 0.3f + Vector3.up * 0.25f;
            r.Cams[i].targetTexture = r.Rt;
            r.Cams[i].Render();
            RenderTexture.active = r.Rt;
            // ReadPixels copies from the active render texture into the CPU-side texture; marks
            // are then drawn onto that copy unless the view is one of WholeViews.
            read.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
            if (marks != null && marks.Count > 0 && Array.IndexOf(WholeViews, r.Views[i]) < 0)
                Draw(read, r.Cams[i], marks);
            // Apply uploads the drawn pixels so Blit and Save see the marks.
            read.Apply(false);
            r.Cams[i].targetTexture = null;
        }

        private static GameObject GrassRoot()
        {
            if (ClutterSystem.instance == null || GrassField == null) return null;
            return GrassField.GetValue(ClutterSystem.instance) as GameObject;
        }

        private static List<Renderer> HideWeather()
        {
            List<Renderer> hidden = new List<Renderer>();
            GameObject[] effects = EnvMan.instance != null && WeatherField != null
                ? WeatherField.GetValue(EnvMan.instance) as GameObject[]
                : null;
            // Without the environment manager or the field, nothing is hidden and an empty list
            // comes back.
            if (effects == null) return hidden;
            foreach (GameObject effect in effects)
            {
                if (effect == null) continue;
                foreach (Renderer rend in effect.GetComponentsInChildren<Renderer>())
                {
                    // Only renderers that were enabled are switched off and recorded, so the later
                    // restore does not turn on ones that were already off.
                    if (rend != null && rend.enabled)
                    {
                        rend.enabled = false;
                        hidden.Add(rend);
                    }
                }
            }
            return hidden;
        }

        private static Subject Find(string which, out string why)
        {
            why = null;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                why = "no player";
                return null;
            }
            which = which.ToLowerInvariant();
            // Any name starting with "p" means a perched raven: "ph" excludes Munin, "pm" takes
            // only Munin, and any other "p" name takes either.
            if (which.StartsWith("p"))
            {
                PerchLife best = null;
                // 900 is 30 squared, so only perched ravens nearer than 30 metres qualify, and the
                // nearest one is taken.
                float bestSq = 900f;
                foreach (PerchLife life in UnityEngine.Object.FindObjectsByType<PerchLife>(FindObjectsSortMode.None))
                {
                    if (life == null || !life.isActiveAndEnabled) continue;
                    if (which == "ph" && life.Munin) continue;
                    if (which == "pm" && !life.Munin) continue;
                    float sq = (life.transform.position - player.transform.position).sqrMagnitude;
                    if (sq < bestSq)
                    {
                        bestSq = sq;
                        best = life;
                    }
                }
                if (best == null)
                {
                    why = "no raven on a perch within 30 m";
                    return null;
                }
                ISitBird bird = best;
                ISitBird partner = bird.BirdPartner;
                return new Subject
                {
                    Model = best.gameObject,
                    Bird = bird,
                    Dir = best.SitDirectorNow,
                    OtherDir = partner != null ? partner.BirdDir : null,
                    Perch = best,
                    Munin = best.Munin,
                    Who = (best.Munin ? "Munin" : "Hugin") + " on a perch"
                };
            }

            // Other names go to a shoulder raven: a name starting with "m" means Munin and
            // anything else means Hugin, which must be sitting (SitNew) to be chosen.
            bool munin = which.StartsWith("m");
            ShoulderLife own = Shoulder.LocalLife(munin);
            GameObject model = Shoulder.LocalModel(munin);
            if (own == null || model == null || !own.SitNew)
            {
                why = "the raven must sit on your shoulder";
                return null;
            }
            ShoulderLife other = Shoulder.LocalLife(!munin);
            return new Subject
            {
                Model = model,
                Bird = own,
                Life = own,
                Dir = own.SitDirectorNow,
                OtherDir = other != null && other.SitNew ? other.SitDirectorNow : null,
                Munin = munin,
                Who = munin ? "Munin" : "Hugin"
            };
        }

        private static PerchFlight PerchBird(bool munin)
        {
            Player player = Player.m_localPlayer;
            foreach (PerchFlight flight in UnityEngine.Object.FindObjectsByType<PerchFlight>(FindObjectsSortMode.None))
            {
                // Returns the first enabled flight of that raven that has no owner or belongs to
                // the local player; with unsorted search the pick among several is not in a fixed
                // order.
                if (flight != null && flight.isActiveAndEnabled && flight.Munin == munin &&
                    (flight.Owner == null || ReferenceEquals(flight.Owner, player)))
                    return flight;
            }
            return null;
        }

        private static int LastEvent()
        {
            int last = 0;
            // The highest Id among the recent events, or 0 when there are none.
            foreach (SitEvents.E e in SitEvents.Recent)
                last = Mathf.Max(last, e.Id);
            return last;
        }
    }
}
