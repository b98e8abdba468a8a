/*
 * Records the recent motion of the two ravens every frame into one fixed-size ring buffer per
 * raven, and on a key press saves the last Seconds of it to a text file. Each frame stores
 * position and rotation relative to the player's seat and facing, the animation phase, and every
 * bone's local pose. Recording and saving run only while the local player is an admin, which
 * LateUpdate rechecks every two seconds. The key is ignored while chat, console, text input or a
 * menu is open. Save copies the recent frames into a Capture kept in Last so Note can append to
 * the same file, and Write renders per-frame deltas and marks large jumps.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Пише останні секунди руху воронів (позиція, поворот, кістки) у кільцевий буфер;
    // за клавішею адмін зберігає їх у текстовий файл.
    [DefaultExecutionOrder(32000)]
    internal sealed class BlackBox : MonoBehaviour
    {
        /// <summary>
        /// Frames kept per raven. At 60 frames per second, 4096 frames cover about 68 seconds of
        /// motion.
        /// </summary>
        private const int Cap = 4096;
        internal static float Seconds = 15f;
        internal static KeyCode Key = KeyCode.Keypad0;
        internal static Capture Last;
        private static BlackBox _inst;
        /// <summary>
        /// Bones whose per-frame rotation change is written out. Names absent from a skeleton get
        /// index -1 and are skipped.
        /// </summary>
        private static readonly string[] Watch = { "Armature", "Hip", "Spine", "Spine1", "Neck", "Wing1.l", "Wing1.r", "wing2.l", "wing2.r", "Leg1.l", "Leg1.r", "Tail" };
        /// <summary>
        /// Index 0 is Hugin and index 1 is Munin, matching the munin flag in Record and the
        /// Track.Munin label in Save and Write.
        /// </summary>
        private readonly Ring[] _rings = { new Ring(), new Ring() };
        private float _adminAt;
        private bool _admin;

        /// <summary>
        /// Creates the one recorder object. DontDestroyOnLoad keeps it across scene loads, and
        /// later calls do nothing while it exists.
        /// </summary>
        internal static void Ensure()
        {
            if (_inst) return;
            GameObject go = new GameObject("RavenWatch_BlackBox");
            DontDestroyOnLoad(go);
            _inst = go.AddComponent<BlackBox>();
        }

        private void LateUpdate()
        {
            Player p = Player.m_localPlayer;
            if (!p || Key == KeyCode.None) return;
            // Throttles the admin query. A check at unscaled time 10.0 sets the next check for
            // 12.0.
            if (Time.unscaledTime >= _adminAt)
            {
                _adminAt = Time.unscaledTime + 2f;
                _admin = Plugin.IsLocalAdmin();
            }
            if (!_admin) return;
            for (int i = 0; i < 2; i++) Record(p, i == 1, _rings[i]);
            if (Input.GetKeyDown(Key) && Free())
            {
                string msg = Save(p);
                p.Message(MessageHud.MessageType.TopLeft, msg, 0, null);
            }
        }

        private static bool Free()
        {
            if (Chat.instance && Chat.instance.HasFocus()) return false;
            return !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible();
        }

        private void Record(Player p, bool munin, Ring r)
        {
            // Prefers the shoulder model and falls back to the flying one. With neither present,
            // this raven's ring is left as it was.
            GameObject model = Shoulder.ModelOf(p, munin);
            if (!model) model = StrikeFlight.FlyerOf(p, munin);
            if (!model) return;

            // A different model means a different skeleton. The ring is emptied and the bones and
            // names are rebuilt, because old frames hold arrays of the old bone count.
            if (model != r.Model)
            {
                r.Model = model;
                r.Head = 0;
                r.Count = 0;
                SkinnedMeshRenderer skin = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
                r.Bones = skin ? skin.bones : new Transform[0];
                r.Names = new string[r.Bones.Length];
                // A missing bone gets an empty name, so name indices stay aligned with Bones.
                for (int i = 0; i < r.Bones.Length; i++) r.Names[i] = r.Bones[i] ? r.Bones[i].name : "";
            }

            Frame fr = r.F[r.Head];
            // Frame objects are reused in place. A new one is made only when the slot is empty or
            // sized for another skeleton.
            if (fr == null || fr.BoneRot == null || fr.BoneRot.Length != r.Bones.Length)
            {
                fr = new Frame { BoneRot = new Quaternion[r.Bones.Length], BonePos = new Vector3[r.Bones.Length] };
                r.F[r.Head] = fr;
            }

            Transform t = model.transform;
            ShoulderPin pin = model.GetComponent<ShoulderPin>();
            ShoulderLife life = model.GetComponent<ShoulderLife>();
            Vector3 fwd = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up);
            // Uses only the horizontal forward. When that is nearly zero, identity is used so
            // LookRotation never gets a zero vector.
            Quaternion facing = fwd.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(fwd.normalized, Vector3.up) : Quaternion.identity;
            // Position is taken from the pin's current seat when set, otherwise from the head
            // point, then rotated into the player's yaw frame. Walking or turning alone therefore
            // leaves Pos unchanged.
            Vector3 seat = pin && pin.SeatNow != Vector3.zero ? pin.SeatNow : p.GetHeadPoint();
            Quaternion back = Quaternion.Inverse(facing);
            Vector3 pos = back * (t.position - seat);
            // The previous frame is the slot before Head, with wraparound: when Head is 0 it reads
            // slot 4095.
            Frame prev = r.Count > 0 ? r.F[(r.Head - 1 + Cap) % Cap] : null;

            fr.T = Time.time;
            fr.Dt = Time.deltaTime;
            // Relative speed: 0.02 m moved over a 0.016 s frame gives 1.25 m/s. The first frame
            // after a reset reports 0.
            fr.Speed = prev != null && fr.Dt > 0f ? (pos - prev.Pos).magnitude / fr.Dt : 0f;
            fr.Pos = pos;
            fr.Rot = back * t.rotation;
            fr.Flap = life ? life.FlapRate : 0f;
            fr.Flare = life ? life.Flare : 0f;
            Phase(fr, model, pin, life);
            for (int i = 0; i < r.Bones.Length; i++)
            {
                if (!r.Bones[i]) continue;
                fr.BoneRot[i] = r.Bones[i].localRotation;
                fr.BonePos[i] = r.Bones[i].localPosition;
            }

            // Head wraps around and Count stops at Cap, so once the ring is full each new frame
            // overwrites the oldest.
            r.Head = (r.Head + 1) % Cap;
            if (r.Count < Cap) r.Count++;
        }

        /// <summary>
        /// Fills the phase fields. A percentage of -1 means that phase is not active, and
        /// Frame.Phase leaves it out.
        /// </summary>
        private static void Phase(Frame f, GameObject model, ShoulderPin pin, ShoulderLife life)
        {
            f.Act = AnimDirector.Of(model);
            RavenMotor motor = life ? life.Motor : null;
            bool airborne = motor != null && motor.Airborne;
            f.Plan = airborne ? motor.Plan : "";
            f.Final = airborne && motor.Body.Final;
            // Landing progress is scaled to a whole percent, so 0.374 becomes 37.
            f.LandPct = (sbyte)(life && life.Landing ? Mathf.RoundToInt(life.LandU * 100f) : -1);
            // Arc is set only when no landing is in progress, the pin is arriving and the raven is
            // not airborne.
            f.Arc = f.LandPct < 0 && pin && pin.Arriving && !airborne;
            f.BlendPct = (sbyte)(life && life.BlendW >= 0f && life.BlendW < 1f ? Mathf.RoundToInt(life.BlendW * 100f) : -1);
            SitDirector sit = life && life.SitNew ? life.SitDirectorNow : null;
            bool sitting = sit != null && sit.Playing;
            f.Sit = sitting ? sit.Run.T.Name : "";
            // Elapsed sit time is divided by the run length, which is floored at 0.01 s to avoid
            // division by zero. The result is clamped to 0..1, then scaled to percent.
            f.SitPct = (sbyte)(sitting ? Mathf.RoundToInt(Mathf.Clamp01(sit.ActT / Mathf.Max(0.01f, sit.Run.Seconds)) * 100f) : -1);
        }

        /// <summary>
        /// Always returns a message for the player. The capture's File stays empty when writing
        /// fails.
        /// </summary>
        internal static string Save(Player p)
        {
            if (!_inst) return "Чорна скринька ще не почала писати.";

            Capture cap = new Capture { When = System.DateTime.Now.ToString("HH:mm:ss") };
            for (int k = 0; k < 2; k++)
            {
                Ring r = _inst._rings[k];
                if (r.Count == 0 || !r.Model) continue;
                Track tr = new Track { Munin = k == 1, Bones = r.Names };
                float from = Time.time - Seconds;
                for (int i = 0; i < r.Count; i++)
                {
                    // Walks from oldest to newest. With Head 10 and a full ring, i 0 reads slot 10
                    // and i 4095 reads slot 9.
                    Frame f = r.F[(r.Head - r.Count + i + Cap) % Cap];
                    if (f == null || f.T < from) continue;
                    // Bone arrays are cloned because the ring reuses its Frame objects and will
                    // overwrite them.
                    tr.Frames.Add(new Frame
                    {
                        T = f.T, Dt = f.Dt, Speed = f.Speed, Flap = f.Flap, Flare = f.Flare,
                        Pos = f.Pos, Rot = f.Rot, Act = f.Act, Plan = f.Plan, Final = f.Final, Arc = f.Arc,
                        LandPct = f.LandPct, BlendPct = f.BlendPct, Sit = f.Sit, SitPct = f.SitPct,
                        BoneRot = (Quaternion[])f.BoneRot.Clone(), BonePos = (Vector3[])f.BonePos.Clone()
                    });
                }
                if (tr.Frames.Count > 0) cap.Tracks[k] = tr;
            }
            if (cap.Tracks[0] == null && cap.Tracks[1] == null)
                return "Чорна скринька: нема чого записати (воронів не видно).";

            // If writing fails, the error is logged, File stays empty and the capture is still
            // kept in Last.
            try { cap.File = Write(cap); }
            catch (System.Exception e) { if (Plugin.Instance) Plugin.Instance.Log("Black box failed: " + e.Message); }
            Last = cap;
            return "Чорна скринька: останні " + Seconds.ToString("0") + " с записано"
                + (cap.File.Length > 0 ? " (" + Path.GetFileName(cap.File) + ")" : "")
                + ". Подивитися — тестове вікно, «Політ».";
        }

        /// <summary>
        /// Appends a one-line note to the last saved file, with newlines flattened to spaces.
        /// Returns false when there is no file, the text is empty, or the append throws.
        /// </summary>
        internal static bool Note(string text)
        {
            if (Last == null || Last.File.Length == 0 || string.IsNullOrEmpty(text)) return false;
            try
            {
                System.IO.File.AppendAllText(Last.File, "# NOTE: " + text.Replace('\n', ' ') + "\n", new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }

        private static string Write(Capture cap)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# RavenWatch black box " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": the last " + Seconds.ToString("0") + " s");
            sb.AppendLine("# t s | dt | phase | pos from seat cm (right,up,fwd) | moved cm | yaw,pitch,roll vs owner | turned ° | speed m/s | flap ×, flare | bones turned ° this frame | JUMP");

            foreach (Track tr in cap.Tracks)
            {
                if (tr == null) continue;
                string who = tr.Munin ? "Munin" : "Hugin";
                sb.AppendLine("## " + who + ": " + tr.Frames.Count + " frames, " + tr.Length.ToString("0.00", inv) + " s");

                // Maps each watched name to its index in this track's bone list.
                int[] bone = new int[Watch.Length];
                for (int w = 0; w < Watch.Length; w++) bone[w] = System.Array.IndexOf(tr.Bones, Watch[w]);

                int jumps = 0;
                float t0 = tr.Frames[0].T;
                for (int h = 0; h < tr.Frames.Count; h++)
                {
                    Frame f = tr.Frames[h];
                    Frame prev = h > 0 ? tr.Frames[h - 1] : null;
                    // The shoulder base rotation is removed before converting to Euler angles, so
                    // yaw, pitch and roll are offsets from that pose. DeltaAngle maps 0..360 into
                    // -180..180.
                    Vector3 euler = (f.Rot * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation))).eulerAngles;
                    float moved = prev != null ? (f.Pos - prev.Pos).magnitude : 0f;
                    float turned = prev != null ? Quaternion.Angle(prev.Rot, f.Rot) : 0f;
                    // A frame is marked JUMP when the raven moved over 0.15 m (15 cm) or turned
                    // over 15° since the last frame, or when a watched bone turned over 25°. Bone
                    // turns of 3° or more are listed.
                    bool jump = prev != null && (moved > 0.15f || turned > 15f);

                    StringBuilder bones = new StringBuilder();
                    for (int w = 0; w < Watch.Length; w++)
                    {
                        int b = bone[w];
                        if (b < 0 || prev == null) continue;
                        float angle = Quaternion.Angle(prev.BoneRot[b], f.BoneRot[b]);
                        if (angle >= 3f) bones.Append(' ').Append(Watch[w]).Append('=').Append(angle.ToString("0.#", inv));
                        if (angle > 25f) jump = true;
                    }
                    if (jump) jumps++;

                    sb.Append((f.T - t0).ToString("0.000", inv)).Append(" | ")
                      .Append(f.Dt.ToString("0.000", inv)).Append(" | ")
                      .Append(f.Phase).Append(" | ")
                      .Append((f.Pos.x * 100f).ToString("0", inv)).Append(',')
                      .Append((f.Pos.y * 100f).ToString("0", inv)).Append(',')
                      .Append((f.Pos.z * 100f).ToString("0", inv)).Append(" | ")
                      .Append((moved * 100f).ToString("0.0", inv)).Append(" | ")
                      .Append(Mathf.DeltaAngle(0f, euler.y).ToString("0", inv)).Append(',')
                      .Append((-Mathf.DeltaAngle(0f, euler.x)).ToString("0", inv)).Append(',')
                      .Append((-Mathf.DeltaAngle(0f, euler.z)).ToString("0", inv)).Append(" | ")
                      .Append(turned.ToString("0.0", inv)).Append(" | ")
                      .Append(f.Speed.ToString("0.0", inv)).Append(" | ")
                      .Append(f.Flap.ToString("0.00", inv)).Append(", ")
                      .Append(f.Flare.ToString("0.00", inv)).Append(" |")
                      .Append(bones.ToString())
                      .Append(jump ? " | JUMP" : "")
                      .AppendLine();
                }
                sb.AppendLine("## " + who + " end: " + jumps + " jumps");
            }

            // Files go in RavenWatch/rec under the BepInEx config folder and are named by time of
            // day.
            string dir = Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "rec");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "crooked_" + System.DateTime.Now.ToString("HHmmss") + ".txt");
            System.IO.File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            if (Plugin.Instance) Plugin.Instance.Log("Black box saved: " + path);
            return path;
        }

        /// <summary>
        /// One recorded sample. The percent fields stay -1 when their phase is inactive.
        /// </summary>
        internal sealed class Frame
        {
            public float T;
            public float Dt;
            public float Speed;
            public float Flap;
            public float Flare;
            public Vector3 Pos;
            public Quaternion Rot;
            public RavenAct Act;
            public string Plan = "";
            public bool Final;
            public bool Arc;
            public sbyte LandPct = -1;
            public sbyte BlendPct = -1;
            public string Sit = "";
            public sbyte SitPct = -1;
            public Quaternion[] BoneRot;
            public Vector3[] BonePos;

            /// <summary>
            /// Builds a phase label from the act name, then the plan in guillemets with "final" if
            /// set, then "land N%" or "arc", then blend and sit progress.
            /// </summary>
            public string Phase
            {
                get
                {
                    StringBuilder sb = new StringBuilder(Act.ToString());
                    if (Plan.Length > 0) sb.Append(" «").Append(Plan).Append('»').Append(Final ? " final" : "");
                    if (LandPct >= 0) sb.Append(" land ").Append(LandPct).Append('%');
                    else if (Arc) sb.Append(" arc");
                    if (BlendPct >= 0) sb.Append(" blend ").Append(BlendPct).Append('%');
                    if (Sit.Length > 0) sb.Append(" sit «").Append(Sit).Append("» ").Append(SitPct).Append('%');
                    return sb.ToString();
                }
            }
        }

        internal sealed class Track
        {
            public bool Munin;
            public string[] Bones;
            public readonly List<Frame> Frames = new List<Frame>();

            public float Length
            {
                // Time between the first and last frame. It is 0 with fewer than two frames.
                get { return Frames.Count <= 1 ? 0f : Frames[Frames.Count - 1].T - Frames[0].T; }
            }

            /// <summary>
            /// Binary search for the last frame whose time since the first frame is at most t.
            /// Rounding mid upward keeps the loop moving when hi is lo plus one. A t before the
            /// start gives 0, and an empty track gives -1.
            /// </summary>
            public int IndexAt(float t)
            {
                if (Frames.Count == 0) return -1;
                float t0 = Frames[0].T;
                int lo = 0, hi = Frames.Count - 1;
                while (lo < hi)
                {
                    int mid = (lo + hi + 1) / 2;
                    if (Frames[mid].T - t0 <= t) lo = mid;
                    else hi = mid - 1;
                }
                return lo;
            }
        }

        internal sealed class Capture
        {
            public string When = "";
            public string File = "";
            public readonly Track[] Tracks = new Track[2];
        }

        /// <summary>
        /// Per-raven circular buffer. Head is the next slot to write and Count is the number of
        /// valid frames, at most Cap.
        /// </summary>
        private sealed class Ring
        {
            public GameObject Model;
            public Transform[] Bones;
            public string[] Names;
            public int Head;
            public int Count;
            public readonly Frame[] F = new Frame[Cap];
        }
    }
}
