using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    /// Landing record: once a frame, after everything else has moved, notes where the bird is
    /// from the owner's seat (centimetres), how far it moved since the last frame, how its head
    /// is turned against the owner's forward look, how far each bone turned within the model,
    /// how fast it goes and which phase it is in. A JUMP is a frame where it moved more than
    /// JumpMove, turned more than JumpTurn, or a bone turned more than JumpBone or went there
    /// and back.
    ///
    /// An automatic record (no seconds) replaces the running one and ends once the bird has sat
    /// for a moment; a fixed record runs its given seconds alongside. Each writes one file.
    [DefaultExecutionOrder(32000)]
    internal class FlightRec : MonoBehaviour
    {
        static FlightRec _now;
        Player _owner;
        bool _munin;
        string _label;
        GameObject _model;
        bool _waitNew;    // a record started at fly-off: begin only on the new model
        bool _fixed;      // a fixed record: runs its seconds, no sitting-finish
        GameObject _old;  // which model must GO, so that the new one is found
        float _t0;

        // when the record ends by itself
        float _endAt;
        Transform[] _bones;
        Quaternion[] _prev;
        Vector3 _prevPos;
        Quaternion _prevRot;
        bool _havePrev;
        int _frames, _jumps, _flicks;
        float _sitSince = -1f;
        readonly StringBuilder _sb = new StringBuilder();
        readonly List<string> _jumpNotes = new List<string>();

        /// Thresholds of a jump: moved (m), turned (°), a bone turned (°).
        internal static float JumpMove = 0.15f, JumpTurn = 15f, JumpBone = 25f;

        /// The bones followed.
        static readonly string[] BoneNames = { "Armature", "Hip", "Spine", "Spine1", "Neck",
                                               "Wing1.l", "Wing1.r", "wing2.l", "wing2.r",
                                               "Leg1.l", "Leg1.r", "Tail" };

        /// The last written record's account: frames and jumps.
        internal static string Last = "";

        internal static bool Busy { get { return _now != null; } }

        internal static void Start(Player owner, bool munin, string label, bool flyIn)
        {
            Start(owner, munin, label, flyIn, 0f);
        }

        /// With seconds, a fixed record that ends by itself after that many seconds; without,
        /// an automatic one that replaces the running automatic record.
        internal static void Start(Player owner, bool munin, string label, bool flyIn, float seconds)
        {
            // Only an automatic record replaces the current one; fixed records run alongside it.
            if (seconds <= 0f && _now != null) Object.Destroy(_now.gameObject);

            var go = new GameObject("RavenWatch_FlightRec");
            var r = go.AddComponent<FlightRec>();
            r._owner = owner; r._munin = munin; r._label = label;
            r._waitNew = flyIn;
            // At fly-off the model on the seat now is the one that will be replaced. The record
            // waits until ModelOf returns a different one.
            r._old = flyIn ? Shoulder.ModelOf(owner, munin) : null;
            r._t0 = Time.time;
            // An automatic record also stops after 25 s if the bird never settles.
            r._endAt = Time.time + (seconds > 0f ? seconds : 25f);
            r._fixed = seconds > 0;

            if (!flyIn) r.Attach(Shoulder.ModelOf(owner, munin));
            // Only automatic records become _now, so Busy and replacement ignore fixed ones.
            if (seconds <= 0) _now = r;   // fixed records are not the current one
            r._sb.AppendLine("# RavenWatch landing record: " + label + " (" + (munin ? "Munin" : "Hugin") + ") " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            r._sb.AppendLine("# t s | dt | phase | pos from seat cm (right,up,fwd) | moved cm | yaw,pitch,roll from owner's way | turned ° | speed m/s | bones turned ° this frame | JUMP");
        }

        void Attach(GameObject model)
        {
            _model = model;
            if (model == null) return;
            var list = new List<Transform>();
            foreach (var n in BoneNames)
            {
                Transform b = null;
                // Takes the first child with a matching name, including inactive ones. A bone not
                // found stays null and is skipped when recording, which keeps the indices aligned
                // with BoneNames.
                foreach (var t in model.GetComponentsInChildren<Transform>(true))
                    if (t.name == n) { b = t; break; }
                list.Add(b);
            }
            _bones = list.ToArray();
            _prev = new Quaternion[_bones.Length];
            // _prev2 is sized with _prev, so a re-attach resets both bone histories together.
            _prev2 = new Quaternion[_bones.Length];
        }

        void LateUpdate()
        {
            if (_owner == null || Time.time > _endAt)
            {
                // A missing owner ends the record the same way a timeout does. A fixed record
                // reports "done".
                Finish(_fixed ? "done" : "timeout");
                return;
            }
            if (_waitNew)
            {
                var now = Shoulder.ModelOf(_owner, _munin);
                // Skips frames until a new model exists, so the old model's last frames never
                // enter the record.
                if (now == null || (_old != null && now == _old)) return;
                _waitNew = false; Attach(now);
            }
            if (_model == null) { Finish("the raven is gone"); return; }
            Record();
        }

        // previous-but-one bone pose, to see a bone that turned there and back
        Quaternion[] _prev2;
        bool _havePrev2;

        void Record()
        {
            var t = _model.transform;
            var pin = _model.GetComponent<ShoulderPin>();
            var life = _model.GetComponent<ShoulderLife>();

            // Position and head angles are taken against the owner's flat forward look, from the
            // seat the bird stands on now (or the owner's head).
            var flatF = Vector3.ProjectOnPlane(_owner.transform.forward, Vector3.up);
            var fwd = flatF.normalized;
            var look = Quaternion.LookRotation(fwd, Vector3.up);
            // A zero SeatNow is treated as having no seat, and the owner's head point is used
            // instead.
            var seat = (pin != null && pin.SeatNow != Vector3.zero) ? pin.SeatNow : _owner.GetHeadPoint();
            var rel = Quaternion.Inverse(look) * (t.position - seat);
            // Removes the model's resting rotation, so a bird sitting straight reads as 0,0,0.
            var local = Quaternion.Inverse(look) * t.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            var le = local.eulerAngles;
            // The Euler axes are remapped and signed as the record header lists them.
            float pitch = Mathf.DeltaAngle(0f, le.y), yaw = -Mathf.DeltaAngle(0f, le.x), roll = -Mathf.DeltaAngle(0f, le.z);
            bool fly = _model.GetComponent<StrikeFlight>() != null;
            int k = _munin ? 1 : 0;
            string phase = fly ? (RavenFlight.NowFinal[k] ? "final" : "fly")
                         : (life != null && life.Landing) ? "land " + Mathf.RoundToInt(life.LandU * 100f) + "%"
                         : (pin != null && pin.InAir) ? "air" : "sit";
            if (life != null && life.BlendW >= 0f) phase += " blend " + Mathf.RoundToInt(life.BlendW * 100f) + "%";
            float moved = _havePrev ? (t.position - _prevPos).magnitude : 0f;
            float turned = _havePrev ? Quaternion.Angle(_prevRot, t.rotation) : 0f;
            bool jump = _havePrev && (moved > JumpMove || turned > JumpTurn);
            var bones = new StringBuilder();
            for (int i = 0; i < _bones.Length; i++)
            {
                if (_bones[i] == null) continue;
                // Measured in the model's own frame, so turning the whole bird does not count as
                // bone motion.
                var rot = Quaternion.Inverse(t.rotation) * _bones[i].rotation; // in the model's frame: what the flight pose turned, excluding a model turn
                float turn = _havePrev ? Quaternion.Angle(_prev[i], rot) : 0f;
                // a bone that turned back to where it was two frames ago
                bool back = _havePrev2 && turn >= 4f && Quaternion.Angle(_prev2[i], rot) < turn * 0.35f;
                _prev2[i] = _prev[i]; _prev[i] = rot;
                // Only turns of 1.5° or more (3° for automatic records) are listed. Jumps are
                // judged on the full value regardless.
                if (turn >= (_fixed ? 1.5f : 3f)) bones.Append(' ').Append(BoneNames[i]).Append('=').Append(turn.ToString("0.#")).Append(back ? "!" : "");
                if (turn > JumpBone) jump = true;
                if (back) { jump = true; _flicks++; }
            }
            // A zero frame time, for example while paused, gives a speed of 0 rather than a
            // division by zero.
            float speed = Time.deltaTime > 0f ? moved / Time.deltaTime : 0f;

            var inv = CultureInfo.InvariantCulture;
            _sb.Append((Time.time - _t0).ToString("0.000", inv)).Append(" | ").Append(Time.deltaTime.ToString("0.000", inv))
               .Append(" | ").Append(phase).Append(" | ").Append((rel.x * 100f).ToString("0", inv)).Append(',')
               .Append((rel.y * 100f).ToString("0", inv)).Append(',').Append((rel.z * 100f).ToString("0", inv))
               .Append(" | ").Append((moved * 100f).ToString("0.0", inv)).Append(" | ")
               .Append(pitch.ToString("0", inv)).Append(',').Append(yaw.ToString("0", inv)).Append(',')
               .Append(roll.ToString("0", inv)).Append(" | ").Append(turned.ToString("0.0", inv)).Append(" | ")
               .Append(speed.ToString("0.0", inv)).Append(" |").Append(bones.ToString()).Append(jump ? " | JUMP" : "")
               .AppendLine();
            if (jump)
            {
                _jumps++;
                // Only the first 12 jumps are kept for the log line; the file still holds every
                // one.
                if (_jumpNotes.Count < 12) _jumpNotes.Add((Time.time - _t0).ToString("0.00", inv) + "s " + phase
                    + (moved > JumpMove ? " moved " + (moved * 100f).ToString("0") + "cm" : "")
                    + (turned > JumpTurn ? " turned " + turned.ToString("0") + "°" : "") + bones);
            }
            // Set from the old _havePrev before it turns true, so the there-and-back test needs
            // two earlier frames.
            _havePrev2 = _havePrev;
            _prevPos = t.position; _prevRot = t.rotation; _havePrev = true;
            _frames++;

            if (_fixed) return;
            // one flight = one record: the landing is over (idle to the sit) — write and go
            if (phase.StartsWith("sit"))
            {
                // The bird must sit for over 1.5 s without interruption. Any other phase resets
                // the timer.
                if (_sitSince < 0f) _sitSince = Time.time;
                if (Time.time - _sitSince > 1.5f) Finish("sitting");
            }
            else _sitSince = -1f;
        }

        /// Writes the record's file (a replaced automatic record writes none) and goes.
        void Finish(string why)
        {
            // A replaced automatic record quits without writing a file.
            if (!_fixed && _now != this) { Object.Destroy(gameObject); return; }
            if (_now == this) _now = null;
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "RavenWatch");
                dir = Path.Combine(dir, "rec");
                Directory.CreateDirectory(dir);
                // The file name has a resolution of one second, so two records for the same label
                // and bird in the same second write to the same path.
                string path = Path.Combine(dir, "landing_" + _label + "_" + (_munin ? "munin" : "hugin") + "_" + System.DateTime.Now.ToString("HHmmss") + ".txt");
                _sb.AppendLine("# end: " + why + ", " + _frames + " frames, " + _jumps + " jumps, " + _flicks + " flicks (a bone there and back: marked !)");
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(path, _sb.ToString(), new UTF8Encoding(false));
                Last = _label + ": " + _frames + " кадрів, стрибків " + _jumps;
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Landing record " + _label + " (" + (_munin ? "Munin" : "Hugin") + "): " + _frames + " frames, " + _jumps + " jumps (" + why + ") -> " + path + (_jumpNotes.Count > 0 ? "; first jumps: " + string.Join(" / ", _jumpNotes.ToArray()) : ""));
            }
            catch (System.Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Landing record failed: " + e.Message);
            }
            // Reached after a write failure too, so the object is always destroyed.
            Object.Destroy(gameObject);
        }
    }
}
