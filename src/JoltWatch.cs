/*
 * Watches nearby characters frame by frame and counts sudden breaks in their root movement, their
 * turning, their bone pose and, for the local player, the head's place in the camera view. The on
 * command creates a persistent host object with six components. FrameStart resets the frame's
 * counters and takes the first sample, Read fills one of seven per-frame sample slots, FixedDone
 * records rigidbody state, and FrameEnd takes the last sample and passes each body to Measure.
 * Measure compares this frame's motion with the last frame's, sets one bit per kind of break,
 * blames the sampling stage whose change jumped most, and appends to a ring of records. Report
 * totals the counters and writes them, with the detail log, to files, while Mark dumps the last
 * few seconds of every ring.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    internal static class JoltWatch
    {
        /// <summary>
        /// Indices of the four kinds of break, in the order of Kind, the rows of the Body counters
        /// and Rec.Mask bits 1, 2, 4 and 8.
        /// </summary>
        internal const int Root = 0;
        internal const int Yaw = 1;
        internal const int Pose = 2;
        internal const int View = 3;
        internal const int Kinds = 4;
        /// <summary>
        /// Sample slots per frame, one per entry of Parts; FrameStart fills slot 0 and FrameEnd
        /// slot 6.
        /// </summary>
        internal const int Points = 7;
        /// <summary>
        /// Records kept per body; at 60 frames a second this is eight seconds, more than
        /// MarkSeconds needs.
        /// </summary>
        internal const int RingLength = 480;
        internal const int MostBodies = 16;
        /// <summary>
        /// Cap on detail lines in Lines, shared by Count, Steps and Say.
        /// </summary>
        internal const int MostLines = 2000;
        /// <summary>
        /// Physics steps remembered per body; Steps prints the seven moves between them.
        /// </summary>
        private const int FixKept = 8;

        private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Exists only while measuring; On tests it.
        /// </summary>
        private static GameObject _host;
        private static int _lines;
        /// <summary>
        /// _physicsNow counts FixedDone calls since the last FrameStart, which moves that count
        /// into _physics for the frame being measured.
        /// </summary>
        private static int _physics;
        private static int _physicsNow;
        /// <summary>
        /// Gen-0 collection count at the last check, compared each FrameStart to flag a GC frame in
        /// _gcNow.
        /// </summary>
        private static int _gcSeen;
        private static int _frames;
        /// <summary>
        /// Frames where two or more bodies broke, and how many of those were hitch or GC frames.
        /// </summary>
        private static int _sharedFrames;
        private static int _sharedHitch;
        private static int _gcFrames;
        private static bool _gcNow;
        /// <summary>
        /// Set by the mark command and consumed by the next FrameEnd.
        /// </summary>
        private static bool _asked;
        /// <summary>
        /// Start of the report span; Clear resets it.
        /// </summary>
        private static float _since;
        private static float _nextLook;
        private static float _worst;
        private static float _worstGc;

        /// <summary>
        /// Near is a radius in world units around the camera. The Break values limit the change of
        /// velocity or yaw rate between frames, or act as multiples of a running average for pose
        /// and view. The Least values are the smallest per-frame deviations that still count.
        /// </summary>
        internal static float Near = 40f;
        internal static float RootBreak = 3f;
        internal static float RootLeast = 0.03f;
        internal static float YawBreak = 200f;
        internal static float YawLeast = 4f;
        internal static float PoseLeast = 0.04f;
        internal static float PoseBreak = 3f;
        internal static float ViewLeast = 0.03f;
        internal static float ViewBreak = 3f;
        /// <summary>
        /// Frames of at least this many seconds count as hitches; it is also the upper edge of dt
        /// bin 1.
        /// </summary>
        internal static float HitchAt = 0.033f;
        internal static float MarkSeconds = 5f;
        internal static KeyCode MarkKey = KeyCode.Keypad1;

        private static readonly string[] Kind = { "root", "yaw", "pose", "view" };

        // In the order each body's parts are read in a frame.
        private static readonly string[] Parts = { "physics, before Update", "game Update + animator", "player's clips", "scene gait", "game LateUpdate", "NpcPose", "after the pose" };
        /// <summary>
        /// Bone names in the order of the Body.DBone rows and of the pose part index 0 to 3 kept in
        /// Rec.Bone.
        /// </summary>
        private static readonly string[] Named = { "Head", "Hips", "LeftHand", "RightHand" };

        /// <summary>
        /// Tracked bodies, a map from character to body for reuse between looks, and a scratch list
        /// for LookRound.
        /// </summary>
        private static readonly List<Body> Bodies = new List<Body>();
        private static readonly Dictionary<Character, Body> Known = new Dictionary<Character, Body>();
        private static readonly List<Character> Around = new List<Character>();
        private static readonly StringBuilder Lines = new StringBuilder();
        /// <summary>
        /// Frame-time histogram with edges at 20 ms, HitchAt, 50 ms and 100 ms.
        /// </summary>
        private static readonly int[] DtBins = new int[5];
        /// <summary>
        /// Physics steps per frame, binned as 0, 1, 2 and 3 or more.
        /// </summary>
        private static readonly int[] PhysicsBins = new int[4];

        internal static bool On {
            get { return _host != null; }
        }

        internal static string Dir {
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "jolt"); }
        }

        /// <summary>
        /// Handles the subcommand in args[1] and returns the text to show; args[0] is never read.
        /// </summary>
        internal static string Cmd(string[] args) {
            string what = args.Length > 1 ? args[1] : "";
            switch (what) {
            case "on":
                if (On) return "Уже міряю.";
                // Counters are zeroed before the host exists so the first measured frame starts a
                // fresh span.
                Clear();
                _host = new GameObject("RavenWatch_JoltWatch");
                UnityEngine.Object.DontDestroyOnLoad(_host);
                _host.AddComponent<JoltStart>();
                _host.AddComponent<JoltClips>();
                _host.AddComponent<JoltGait>();
                _host.AddComponent<JoltLate>();
                _host.AddComponent<JoltPose>();
                _host.AddComponent<JoltEnd>();
                return "Міряю. Побачив ривок: Num1 або raven jolt mark. Підсумок: raven jolt report.";
            case "off":
                if (!On) return "Не міряю.";
                // The report is taken before the host and bodies go, so it still lists them and
                // writes its files.
                string report = Report();
                UnityEngine.Object.Destroy(_host);
                _host = null;
                Bodies.Clear();
                Known.Clear();
                NpcPose.MuteClips = NpcPose.MuteGait = NpcPose.MuteTurn = NpcPose.MuteSpeech = false;
                return report;
            case "report":
                if (!On) return "Не міряю: raven jolt on.";
                return Report();
            case "clear":
                Clear();
                return "З нуля.";
            case "mark":
                // The request is recorded even when not measuring; only FrameEnd acts on it.
                _asked = true;
                if (!On) return "Не міряю: raven jolt on.";
                return "Зберігаю останні секунди.";
            case "mute":
                string which = args.Length > 2 ? args[2] : "";
                // One flag ends up true when the argument names it; any other word, such as none,
                // turns all four off.
                NpcPose.MuteClips = which == "clips";
                NpcPose.MuteGait = which == "gait";
                NpcPose.MuteTurn = which == "turn";
                NpcPose.MuteSpeech = which == "speech";
                return "Вимкнено в людей: " + (which == "clips" || which == "gait" || which == "turn" || which == "speech" ? which : "нічого") + ".";
            default:
                return "raven jolt on|off|report|mark|clear|mute clips|gait|turn|speech|none";
            }
        }

        /// <summary>
        /// Zeroes counters and logs but keeps the tracked bodies. RingCount set to 0 hides old
        /// records while RingAt keeps its place.
        /// </summary>
        private static void Clear() {
            foreach (Body b in Bodies) {
                Array.Clear(b.Count, 0, b.Count.Length);
                Array.Clear(b.ByPhysics, 0, b.ByPhysics.Length);
                Array.Clear(b.Hitch, 0, Kinds);
                Array.Clear(b.WithGc, 0, Kinds);
                b.RingCount = 0;
            }
            Lines.Length = 0;
            _lines = 0;
            _frames = _sharedFrames = _sharedHitch = _gcFrames = 0;
            _worst = _worstGc = 0f;
            _since = Time.time;
            Array.Clear(DtBins, 0, DtBins.Length);
            Array.Clear(PhysicsBins, 0, PhysicsBins.Length);
            // Resynced so that collections made before the clear do not mark the next frame as GC.
            _gcSeen = GC.CollectionCount(0);
        }

        /// <summary>
        /// Picks up to MostBodies characters within Near of the camera, nearest first, and drops
        /// bodies whose characters were destroyed.
        /// </summary>
        private static void LookRound() {
            // Runs at most once a second from FrameStart.
            _nextLook = Time.time + 1f;
            Camera cam = Utils.GetMainCamera();
            // With no camera, distances are measured from the world origin.
            Vector3 from = cam != null ? cam.transform.position : Vector3.zero;

            Around.Clear();
            foreach (Player player in Player.GetAllPlayers()) {
                if (player != null) Around.Add(player);
            }
            foreach (NpcActor actor in NpcActor.Live) {
                if (actor == null) continue;
                Character c = actor.GetComponent<Character>();
                if (c != null) Around.Add(c);
            }
            // Sorted by squared distance, so the loop below can stop at the first character out of
            // range.
            Around.Sort((p, q) => (p.transform.position - from).sqrMagnitude.CompareTo((q.transform.position - from).sqrMagnitude));

            // Bodies not picked this time stay known but are skipped by FixedDone and reset by
            // Measure.
            foreach (Body b in Bodies) b.Seen = false;

            int taken = 0;
            foreach (Character c in Around) {
                if (taken >= MostBodies) break;
                if ((c.transform.position - from).sqrMagnitude > Near * Near) break;
                Body b;
                if (!Known.TryGetValue(c, out b)) {
                    b = Make(c);
                    // A character without an Animator gets no body, takes no slot and is tried
                    // again on the next look.
                    if (b == null) continue;
                    Known[c] = b;
                    Bodies.Add(b);
                }
                b.Seen = true;
                taken++;
            }

            // Destroyed Unity objects compare equal to null, so this drops bodies whose character
            // is gone.
            for (int i = Bodies.Count - 1; i >= 0; i--) {
                if (Bodies[i].C == null) Bodies.RemoveAt(i);
            }

            // Dead keys are gathered first, because a Dictionary cannot be changed while it is
            // being enumerated.
            List<Character> gone = null;
            foreach (KeyValuePair<Character, Body> pair in Known) {
                if (pair.Key != null) continue;
                if (gone == null) gone = new List<Character>();
                gone.Add(pair.Key);
            }
            if (gone != null) {
                foreach (Character c in gone) Known.Remove(c);
            }
        }

        /// <summary>
        /// Builds a Body from the character's Animator and skeleton bones; returns null when there
        /// is no Animator.
        /// </summary>
        private static Body Make(Character c) {
            Animator anim = c.GetComponentInChildren<Animator>();
            if (anim == null) return null;

            Body b = new Body { C = c, T = c.transform, Anim = anim, Rb = c.GetComponent<Rigidbody>(), Actor = c.GetComponent<NpcActor>() };
            b.Head = BodyClips.SkeletonBone(c, anim.transform, "Head");
            b.Hips = BodyClips.SkeletonBone(c, anim.transform, "Hips");
            b.HandL = BodyClips.SkeletonBone(c, anim.transform, "LeftHand");
            b.HandR = BodyClips.SkeletonBone(c, anim.transform, "RightHand");
            // The name is the NPC actor's name, the player name with a marker for the local
            // player, or else the object name.
            b.Name = b.Actor != null ? b.Actor.Name : c is Player ? ((Player)c).GetPlayerName() + (c == Player.m_localPlayer ? " (ти)" : "") : c.name;
            // Logs the rigidbody interpolation and animator modes once per body, as context for
            // its later breaks.
            Say(b.Name + ": body rb interpolation " + (b.Rb != null ? b.Rb.interpolation.ToString() : "-") + ", animator " + anim.updateMode + "/" + anim.cullingMode + ", root motion " + anim.applyRootMotion);
            return b;
        }

        /// <summary>
        /// Saves each seen body's rigidbody and movement state into an eight-slot ring, and counts
        /// the call toward this frame's physics steps.
        /// </summary>
        internal static void FixedDone() {
            _physicsNow++;
            foreach (Body b in Bodies) {
                if (b.C == null || b.Rb == null || !b.Seen) continue;
                // FixAt is the next slot to write, so it also holds the oldest entry.
                int i = b.FixAt; b.FixAt = (i + 1) % FixKept;
                b.FixPos[i] = b.Rb.position;
                b.FixVel[i] = b.Rb.linearVelocity;
                b.FixWant[i] = b.C.GetMoveDir();
                b.FixGround[i] = b.C.IsOnGround();
                b.FixAttached[i] = b.C.IsAttached();
                b.FixHeld[i] = NpcBody.Held.ContainsKey(b.C);
                b.FixMove[i] = b.C.CanMove();
                b.FixOn[i] = b.C.GetLastGroundCollider();
            }
        }

        // Where each physics step of this body went in the last few steps,
        // written when a root break was counted.
        private static void Steps(Body b) {
            // At most once every half second per body, and never past the log cap.
            if (Time.time < b.FixLogged || _lines >= MostLines) return;
            b.FixLogged = Time.time + 0.5f;
            for (int i = 1; i < FixKept; i++) {
                // With FixAt 3, pick runs 4,5,6,7,0,1,2 and was is the slot before each, so the
                // seven lines go from oldest to newest move.
                int pick = (b.FixAt + i) % FixKept, was = (pick + FixKept - 1) % FixKept;
                Collider under = b.FixOn[pick];
                Lines.Append("\t\tstep ").Append((b.FixPos[pick] - b.FixPos[was]).magnitude.ToString("0.000", Culture))
                    .Append(" · rb ").Append(b.FixVel[pick].ToString("F2")).Append(" · want ").Append(b.FixWant[pick].ToString("F2"))
                    .Append(b.FixGround[pick] ? " · ground " : " · AIR ").Append(b.FixAttached[pick] ? " · ATTACHED" : "")
                    .Append(b.FixHeld[pick] ? " · HELD" : "").Append(b.FixMove[pick] ? "" : " · CANT MOVE")
                    .Append(" · ").Append(under != null ? under.name + " [" + LayerMask.LayerToName(under.gameObject.layer) + "]" : "-").Append('\n');
                _lines++;
            }
        }

        /// <summary>
        /// Takes the frame's first sample, after moving the physics step count into _physics and
        /// checking for a garbage collection.
        /// </summary>
        internal static void FrameStart() {
            _physics = _physicsNow;
            _physicsNow = 0;
            int gc = GC.CollectionCount(0);
            _gcNow = gc != _gcSeen;
            _gcSeen = gc;
            if (Time.time >= _nextLook) LookRound();
            Read(0);
            foreach (Body b in Bodies) {
                // Gap is the distance between the transform and the rigidbody at frame start.
                if (b.C != null && b.Rb != null) b.Gap = (b.T.position - b.Rb.position).magnitude;
            }
        }

        /// <summary>
        /// Stores every body's root, yaw and bone offsets into sample slot point; the offsets are
        /// rotated into root space, so walking or turning alone does not move them.
        /// </summary>
        internal static void Read(int point) {
            foreach (Body b in Bodies) {
                // A body missing a bone keeps its old sample in this slot.
                if (b.C == null || b.Head == null || b.Hips == null || b.HandL == null || b.HandR == null) continue;

                Vector3 root = b.T.position;
                Quaternion inv = Quaternion.Inverse(b.T.rotation);
                b.Now[point] = new Sample { Root = root, Yaw = b.T.eulerAngles.y, Head = inv * (b.Head.position - root), Hips = inv * (b.Hips.position - root), HandL = inv * (b.HandL.position - root), HandR = inv * (b.HandR.position - root) };
            }
        }

        /// <summary>
        /// Takes the last sample, updates the frame statistics, measures every body and saves a
        /// mark when one is asked for.
        /// </summary>
        internal static void FrameEnd() {
            Read(6);
            float dt = Time.deltaTime;
            // A zero frame time, as when time is stopped, is skipped; it would otherwise divide by
            // zero in Measure.
            if (dt <= 0f) return;

            _frames++;
            // For example, dt 0.04 s with HitchAt 0.033 lands in bin 2.
            DtBins[dt < 0.02f ? 0 : dt < HitchAt ? 1 : dt < 0.05f ? 2 : dt < 0.1f ? 3 : 4]++;
            PhysicsBins[Mathf.Min(_physics, 3)]++;
            bool hitch = dt >= HitchAt;
            if (dt > _worst) _worst = dt;
            if (_gcNow) {
                _gcFrames++;
                if (dt > _worstGc) _worstGc = dt;
            }

            Camera cam = Utils.GetMainCamera();
            int broke = 0;
            foreach (Body b in Bodies) {
                if (Measure(b, dt, hitch, cam)) broke++;
            }
            // Two or more bodies breaking in one frame point at a shared cause rather than a
            // single character.
            if (broke >= 2) {
                _sharedFrames++;
                if (hitch || _gcNow) _sharedHitch++;
            }

            if (_asked || Input.GetKeyDown(MarkKey)) {
                _asked = false;
                Mark();
            }
        }

        /// <summary>
        /// Tests one body for each kind of break, stores a Rec in its ring, and returns true if
        /// anything broke.
        /// </summary>
        private static bool Measure(Body b, float dt, bool hitch, Camera cam) {
            // Losing bones or range clears both flags, so a returning body starts over instead of
            // comparing with stale state.
            if (b.C == null || b.Head == null || b.Hips == null || b.HandL == null || b.HandR == null || !b.Seen) { b.Set = false; b.SetTwice = false; return false; }

            Sample[] now = b.Now;
            Sample last = now[6];
            // The first frame only stores the end sample; the second builds velocity and rates;
            // tests start on the third.
            if (!b.Set) { b.End = last; b.Set = true; b.SetTwice = false; return false; }

            // Each segment is the change from the previous slot, slot 0 from last frame's end, so
            // the seven segments add up to the whole frame's change.
            for (int p = 0; p < Points; p++) {
                b.DRoot[p] = now[p].Root - (p == 0 ? b.End.Root : now[p - 1].Root);
                b.DBone[0][p] = now[p].Head - (p == 0 ? b.End.Head : now[p - 1].Head);
                b.DBone[1][p] = now[p].Hips - (p == 0 ? b.End.Hips : now[p - 1].Hips);
                b.DBone[2][p] = now[p].HandL - (p == 0 ? b.End.HandL : now[p - 1].HandL);
                b.DBone[3][p] = now[p].HandR - (p == 0 ? b.End.HandR : now[p - 1].HandR);
            }

            Vector3 move = last.Root - b.End.Root;
            Vector3 velocity = move / dt;
            float yaw = Mathf.DeltaAngle(b.End.Yaw, last.Yaw);
            float yawRate = yaw / dt;

            float pose = 0f; int part = 0;
            Vector3 d = last.Head - b.End.Head; pose = d.magnitude;
            Vector3 d2 = last.Hips - b.End.Hips; float n = d2.magnitude; if (n > pose) { pose = n; part = 1; }
            Vector3 d3 = last.HandL - b.End.HandL; n = d3.magnitude; if (n > pose) { pose = n; part = 2; }
            Vector3 d4 = last.HandR - b.End.HandR; n = d4.magnitude; if (n > pose) { pose = n; part = 3; }
            // Scales pose and view limits by the number of 60 Hz frames this frame spans, never
            // below one; dt 0.05 gives 3.
            float expect = Mathf.Max(1f, dt * 60f);
            byte mask = 0; sbyte pr = -1; sbyte pp = -1;

            if (b.SetTwice) {
                Vector3 dRoot = velocity - b.VWas;
                // With dt 0.016, last velocity 5 and a move of 0.2, velocity is 12.5, a jump of
                // 7.5, over 3. The move beyond the 0.08 expected is 0.12, over 0.03, so this
                // counts as a root break.
                if (dRoot.magnitude > RootBreak) {
                    Vector3 expectRoot = move - b.VWas * dt;
                    if (expectRoot.magnitude > RootLeast) { mask |= 1; pr = Worst(b.DRoot, b.DRootWas); }
                }
                // A yaw break needs both a jump in turn rate and at least YawLeast degrees of
                // turning beyond what the last rate predicts.
                if (Mathf.Abs(yawRate - b.YawRateWas) > YawBreak && Mathf.Abs(yaw - b.YawRateWas * dt) > YawLeast) mask |= 2;
                // pose is the largest move of the four bones; it must pass a fixed floor and
                // PoseBreak times its own running average.
                if (pose > PoseLeast * expect && pose > b.PaceHead * PoseBreak) { mask |= 4; pp = Worst(b.DBone[part], b.DBoneWas[part]); }
            }

            float view = 0f;
            if (b.C == Player.m_localPlayer && cam != null) {
                Vector3 here = cam.transform.InverseTransformPoint(b.Head.position);
                Vector3 dview = here - b.ViewWas; view = dview.magnitude;
                // A view break counts only when no root or pose break (mask bits 1 and 4) was
                // found this frame.
                if (b.SetTwice && view > ViewLeast * expect && view > b.PaceView * ViewBreak && (mask & 5) == 0) mask |= 8;
                b.ViewWas = here;
                b.PaceView = Mathf.Lerp(b.PaceView, view, 0.2f);
            }
            // Running averages with weight 0.2, so a sustained motion raises its own threshold
            // within a few frames.
            b.PaceHead = Mathf.Lerp(b.PaceHead, pose, 0.2f);
            // Velocity in the body's own frame: z forward, x sideways, y up.
            Vector3 fwd = Quaternion.Inverse(b.T.rotation) * velocity;

            // Physics' own view of the same step, the transform's, and the
            // gap between them.
            Vector3 rootNow = b.Rb != null ? b.Rb.position : b.T.position;
            // Nearest is worked out only for frames with a break; otherwise -1.
            Rec r = new Rec { Fwd = fwd.z, Side = fwd.x, Up = fwd.y, RbStep = (rootNow - b.RbWas).magnitude, RbSpeed = b.Rb != null ? b.Rb.linearVelocity.magnitude : 0f, Gap = b.Gap, Nearest = mask != 0 ? Nearest(b) : -1f, Bone = (sbyte)part, T = Time.time, Dt = dt, Speed = velocity.magnitude, RootStep = move.magnitude, YawStep = yaw, HeadStep = pose, ViewStep = view, Physics = (byte)Mathf.Min(_physics, 255), Mask = mask, PartRoot = pr, PartPose = pp, Gc = _gcNow };

            b.RbWas = rootNow;
            // Overwrites the oldest record once the ring is full.
            b.Ring[b.RingAt] = r; b.RingAt = (b.RingAt + 1) % RingLength;
            if (b.RingCount < RingLength) b.RingCount++;

            if (mask != 0) {
                // The root size logged is the move beyond what last frame's velocity predicts.
                if ((mask & 1) != 0) { Count(b, Root, pr, hitch, (move - b.VWas * dt).magnitude, r); Steps(b); }
                if ((mask & 2) != 0) Count(b, Yaw, -1, hitch, yaw, r);
                if ((mask & 4) != 0) Count(b, Pose, pp, hitch, pose, r);
                if ((mask & 8) != 0) Count(b, View, -1, hitch, view, r);
            }

            // This frame's segment changes become the baseline that Worst compares against next
            // frame.
            Array.Copy(b.DRoot, b.DRootWas, Points);
            for (int k = 0; k < Named.Length; k++) Array.Copy(b.DBone[k], b.DBoneWas[k], Points);
            b.End = last; b.VWas = velocity; b.YawRateWas = yawRate;
            b.SetTwice = true;
            return mask != 0;
        }

        // How close the nearest other body is right now.
        private static float Nearest(Body b) {
            // Returns -1 when no other tracked body exists.
            float best = -1f;
            foreach (Body o in Bodies) {
                if (o == b || o.C == null) continue;
                float d = (o.T.position - b.T.position).magnitude;
                if (best < 0f || d < best) best = d;
            }
            return best;
        }

        /// <summary>
        /// Returns the segment whose change differs most from the same segment last frame, naming
        /// the stage where the break appeared.
        /// </summary>
        private static sbyte Worst(Vector3[] now, Vector3[] was) {
            int best = 0; float far = -1f;
            for (int i = 0; i < 7; i++) {
                float d = (now[i] - was[i]).sqrMagnitude;
                if (d > far) { far = d; best = i; }
            }
            return (sbyte)best;
        }

        // One break of the laws, written out in full and the bucket it adds to.
        private static void Count(Body b, int kind, int part, bool hitch, float size, Rec r) {
            // Per-stage counts only grow when a stage was found; the other counters grow for every
            // break.
            if (part >= 0) ++b.Count[kind, part];
            ++b.ByPhysics[kind, Mathf.Min(_physics, 2)];
            if (hitch) ++b.Hitch[kind];
            if (_gcNow) ++b.WithGc[kind];
            // Counters keep growing after the log cap; only the text stops.
            if (_lines >= MostLines) return;
            _lines++;
            BodyAnimator a = BodyAnimator.Of(b.C);
            // The clip name is looked up only for NPC actors.
            string clip = a != null && b.Actor != null ? a.ClipIn(2) : null;
            // VWas still holds last frame's velocity here, since Measure updates it after
            // counting.
            Lines.Append(DateTime.Now.ToString("HH:mm:ss.fff", Culture)).Append('\t').Append(b.Name).Append('\t').Append(Kind[kind]).Append(kind == 2 ? " " + Named[r.Bone] : "").Append('\t').Append(size.ToString("0.000", Culture)).Append('\t').Append(part >= 0 ? Parts[part] : "-").Append("\tdt ").Append((r.Dt * 1000f).ToString("0", Culture)).Append(" ms · physics ").Append(_physics).Append(_gcNow ? " · GC" : "").Append(" · speed ").Append(b.VWas.magnitude.ToString("0.0", Culture)).Append(b.Actor != null ? (b.Actor.Owned ? " · run here" : " · run elsewhere") : "").Append(b.C.IsAttached() ? " · attached" : "").Append(b.C.InEmote() ? " · emote" : "").Append(b.C.IsOnGround() ? "" : " · off ground").Append(b.Rb != null && b.Rb.isKinematic ? " · kinematic" : "").Append(" · step fwd ").Append(r.Fwd.ToString("0.0", Culture)).Append(" side ").Append(r.Side.ToString("0.0", Culture)).Append(" up ").Append(r.Up.ToString("0.0", Culture)).Append(" · rb step ").Append(r.RbStep.ToString("0.000", Culture)).Append(" · rb ").Append(r.RbSpeed.ToString("0.0", Culture)).Append(" · gap ").Append(r.Gap.ToString("0.000", Culture)).Append(" · nearest ").Append(r.Nearest.ToString("0.0", Culture)).Append(clip != null ? " · clip " + clip : "").Append(b.Actor != null ? " · " + b.Actor.StatusNow : "").Append('\n');
        }

        /// <summary>
        /// Adds one timestamped line to the detail log, subject to the same cap.
        /// </summary>
        private static void Say(string line) {
            if (_lines >= MostLines) return;
            ++_lines;
            Lines.Append(DateTime.Now.ToString("HH:mm:ss", Culture)).Append('\t').Append(line).Append('\n');
        }

        /// <summary>
        /// Errors are logged, not thrown, so a failed write does not stop measuring.
        /// </summary>
        private static void Save(string file, string text) {
            try {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(Path.Combine(Dir, file), text);
            } catch (Exception e) {
                Npcs.Log("jolt: could not write " + file + ": " + e.Message);
            }
        }

        /// <summary>
        /// Builds the summary, logs it, and overwrites report.txt and log.txt each time it runs.
        /// </summary>
        private static string Report() {
            // At least 0.01 s, so FPS and per-minute rates never divide by zero.
            float span = Mathf.Max(0.01f, Time.time - _since);
            StringBuilder s = new StringBuilder();
            s.Append("Хто смикнув: ").Append(span.ToString("0", Culture)).Append(" с, кадрів ").Append(_frames).Append(", FPS ").Append((_frames / span).ToString("0.0", Culture)).Append('\n');
            s.Append("Кадри, мс: <20 ").Append(DtBins[0]).Append(" · <33 ").Append(DtBins[1]).Append(" · <50 ").Append(DtBins[2]).Append(" · <100 ").Append(DtBins[3]).Append(" · довші ").Append(DtBins[4]).Append(" · найдовший ").Append((_worst * 1000f).ToString("0", Culture)).Append('\n');
            s.Append("Прибирання пам'яті (GC): кадрів ").Append(_gcFrames).Append(", найдовший із них ").Append((_worstGc * 1000f).ToString("0", Culture)).Append(" мс\n");
            s.Append("Кроків фізики за кадр: 0 — ").Append(PhysicsBins[0]).Append(" · 1 — ").Append(PhysicsBins[1]).Append(" · 2 — ").Append(PhysicsBins[2]).Append(" · 3+ — ").Append(PhysicsBins[3]).Append('\n');
            if (_lines >= MostLines) s.Append("Журнал ривків повний (").Append(MostLines).Append(" рядків): raven jolt clear\n");
            s.Append("Кадрів, де смикнуло двох і більше: ").Append(_sharedFrames).Append(", з них у довгому кадрі чи GC ").Append(_sharedHitch).Append('\n');

            foreach (Body b in Bodies) {
                s.Append(b.Name).Append(':');
                bool any = false;
                for (int kind = 0; kind < Kinds; kind++) {
                    int total = b.ByPhysics[kind, 0] + b.ByPhysics[kind, 1] + b.ByPhysics[kind, 2];
                    if (total == 0) continue;
                    any = true;
                    // Per-minute rate: 12 breaks over 240 s gives 12 × 60 / 240 = 3.0.
                    s.Append("\n  ").Append(Kind[kind]).Append(' ').Append(total).Append(" (").Append((total * 60f / span).ToString("0.0", Culture)).Append("/хв): фізики 0/1/2+ ").Append(b.ByPhysics[kind, 0]).Append('/').Append(b.ByPhysics[kind, 1]).Append('/').Append(b.ByPhysics[kind, 2]).Append(", довгий кадр ").Append(b.Hitch[kind]).Append(", GC ").Append(b.WithGc[kind]);
                    for (int p = 0; p < Points; p++) {
                        if (b.Count[kind, p] > 0) s.Append(" · ").Append(Parts[p]).Append(' ').Append(b.Count[kind, p]);
                    }
                }
                if (!any) s.Append(" чисто");
                s.Append('\n');
            }

            string text = s.ToString();
            Npcs.Log("[jolt]\n" + text);
            Save("report.txt", text);
            Save("log.txt", Lines.ToString());
            return text;
        }

        /// <summary>
        /// Writes each body's records from the last MarkSeconds to a new file, oldest first, with
        /// times as negative seconds before the mark.
        /// </summary>
        private static void Mark() {
            StringBuilder s = new StringBuilder("Побачено о ").Append(DateTime.Now.ToString("HH:mm:ss.fff", Culture)).Append("; час: секунд до позначки\n");
            float at = Time.time;
            foreach (Body b in Bodies) {
                s.Append("\n== ").Append(b.Name).Append("\nсек\tмс\tфіз\tшвидк\tвперед\tвбік\tвгору\tкрок rb\trb\tрозрив\tкрок\tповорот\tголова\tкамера\tщо\n");
                for (int i = 0; i < b.RingCount; i++) {
                    // The oldest record sits RingCount slots behind RingAt; RingAt 5 with a full
                    // ring starts at slot 5.
                    Rec r = b.Ring[(b.RingAt - b.RingCount + i + RingLength) % RingLength];
                    if (at - r.T > MarkSeconds) continue;
                    s.Append((r.T - at).ToString("0.000", Culture)).Append('\t').Append((r.Dt * 1000f).ToString("0", Culture)).Append('\t').Append(r.Physics).Append('\t').Append(r.Speed.ToString("0.00", Culture)).Append('\t').Append(r.Fwd.ToString("0.00", Culture)).Append('\t').Append(r.Side.ToString("0.00", Culture)).Append('\t').Append(r.Up.ToString("0.00", Culture)).Append('\t').Append(r.RbStep.ToString("0.000", Culture)).Append('\t').Append(r.RbSpeed.ToString("0.00", Culture)).Append('\t').Append(r.Gap.ToString("0.000", Culture)).Append('\t').Append(r.RootStep.ToString("0.000", Culture)).Append('\t').Append(r.YawStep.ToString("0.0", Culture)).Append('\t').Append(r.HeadStep.ToString("0.000", Culture)).Append('\t').Append(r.ViewStep.ToString("0.000", Culture)).Append('\t');
                    if (r.Gc) s.Append("GC ");
                    if ((r.Mask & 1) != 0) s.Append("ROOT[").Append(r.PartRoot >= 0 ? Parts[r.PartRoot] : "-").Append("] ");
                    if ((r.Mask & 2) != 0) s.Append("YAW ");
                    if ((r.Mask & 4) != 0) s.Append("POSE[").Append(r.PartPose >= 0 ? Parts[r.PartPose] : "-").Append("] ");
                    if ((r.Mask & 8) != 0) s.Append("VIEW ");
                    s.Append('\n');
                }
            }

            // The name has second resolution, so two marks in the same second write the same file.
            string file = "mark_" + DateTime.Now.ToString("HHmmss", Culture) + ".txt";
            Save(file, s.ToString());
            Save("log.txt", Lines.ToString());
            Npcs.Log("[jolt] saw it: " + file);
        }

        /// <summary>
        /// Per-character state: bones, previous-frame baselines, running averages, the physics step
        /// ring, the record ring and counters.
        /// </summary>
        private sealed class Body {
            public Character C;
            public Transform T;
            public Transform Head;
            public Transform Hips;
            public Transform HandL;
            public Transform HandR;
            public Rigidbody Rb;
            public NpcActor Actor;
            public Animator Anim;
            /// <summary>
            /// End, VWas and YawRateWas hold last frame's final sample, velocity and yaw rate;
            /// Measure compares against them.
            /// </summary>
            public Sample End;
            public Vector3 VWas;
            public Vector3 ViewWas;
            public float YawRateWas;
            /// <summary>
            /// Running averages of the largest bone move and of the view move, used as pose and
            /// view thresholds.
            /// </summary>
            public float PaceHead;
            public float PaceView;
            public float Gap;
            public Vector3 RbWas;
            public int FixAt;
            public float FixLogged;
            /// <summary>
            /// Set means End is valid; SetTwice means velocity and rates are valid too.
            /// </summary>
            public bool Set;
            public bool SetTwice;
            public bool Seen;
            public int RingAt;
            public int RingCount;
            public string Name = "";
            /// <summary>
            /// This frame's seven samples, and the segment changes for root and each bone, with
            /// last frame's copies for Worst.
            /// </summary>
            public readonly Sample[] Now = new Sample[Points];
            public readonly Vector3[] DRoot = new Vector3[Points];
            public readonly Vector3[] DRootWas = new Vector3[Points];
            public readonly Vector3[][] DBone = { new Vector3[Points], new Vector3[Points], new Vector3[Points], new Vector3[Points] };
            public readonly Vector3[][] DBoneWas = { new Vector3[Points], new Vector3[Points], new Vector3[Points], new Vector3[Points] };
            public readonly Vector3[] FixPos = new Vector3[FixKept];
            public readonly Vector3[] FixVel = new Vector3[FixKept];
            public readonly Vector3[] FixWant = new Vector3[FixKept];
            public readonly bool[] FixGround = new bool[FixKept];
            public readonly bool[] FixAttached = new bool[FixKept];
            public readonly bool[] FixHeld = new bool[FixKept];
            public readonly bool[] FixMove = new bool[FixKept];
            public readonly Collider[] FixOn = new Collider[FixKept];
            public readonly Rec[] Ring = new Rec[RingLength];
            /// <summary>
            /// Break counts by kind and stage, by kind and physics steps (0, 1, 2 or more), and by
            /// kind for hitch and GC frames.
            /// </summary>
            public readonly int[,] Count = new int[Kinds, Points];
            public readonly int[,] ByPhysics = new int[Kinds, 3];
            public readonly int[] Hitch = new int[Kinds];
            public readonly int[] WithGc = new int[Kinds];
        }

        /// <summary>
        /// One frame of one body, as written to the ring and printed by Mark.
        /// </summary>
        private struct Rec {
            public float T;
            public float Dt;
            public float Speed;
            public float RootStep;
            public float YawStep;
            public float HeadStep;
            public float ViewStep;
            public float Fwd;
            public float Side;
            public float Up;
            public float RbStep;
            public float RbSpeed;
            public float Gap;
            public float Nearest;
            public byte Physics;
            public byte Mask;
            public sbyte PartRoot;
            public sbyte PartPose;
            public sbyte Bone;
            public bool Gc;
        }

        /// <summary>
        /// Root position and yaw in world space, with bone offsets in root space.
        /// </summary>
        private struct Sample {
            public Vector3 Root;
            public Vector3 Head;
            public Vector3 Hips;
            public Vector3 HandL;
            public Vector3 HandR;
            public float Yaw;
        }
    }
}
