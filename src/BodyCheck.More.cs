using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // The body check's names, limits and records: the bones it reads, what it keeps of the worst
    // moments, the fixtures a pose is measured against, the «want» lines of a clip, and the short
    // words the studio writes per frame and per run (docs/LINT).
    internal sealed partial class BodyCheck
    {
        // Bones in the order of the index constants (Hips = 0 … ToeR = 24).
        private static readonly string[] Names = { "Hips", "Spine2", "Neck", "LeftArm", "RightArm", "LeftForeArm", "RightForeArm",
            "LeftHand", "RightHand", "LeftLeg", "RightLeg", "LeftHandMiddle1", "LeftHandMiddle3", "RightHandMiddle1", "RightHandMiddle3",
            "LeftFoot", "RightFoot", "Head", "LeftShoulder", "RightShoulder", "LeftUpLeg", "RightUpLeg", "Spine", "LeftToeBase", "RightToeBase" };
        private static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
        private static readonly string[] DigitWord = { "thumb", "index", "middle", "ring", "little" };
        private static readonly int[] SpeedLimbs = { HandL, HandR, FootL, FootR };
        private static readonly string[] SpeedNames = { "LeftHand", "RightHand", "LeftFoot", "RightFoot" };
        // Bones whose own turn (against the root) is watched for jerks.
        private static readonly int[] Turning = { Hips, Spine, Chest, Neck, Head, ShL, ShR, ArmL, ArmR, ForeL, ForeR, HandL, HandR, UpL, UpR, KneeL, KneeR, FootL, FootR };
        private static readonly LimbBit[] Limbs =
        {
            new LimbBit(ArmL, ForeL, .055f, "left upper arm"), new LimbBit(ArmR, ForeR, .055f, "right upper arm"),
            new LimbBit(ForeL, HandL, .045f, "left forearm"), new LimbBit(ForeR, HandR, .045f, "right forearm"),
            new LimbBit(UpL, KneeL, .08f, "left thigh"), new LimbBit(UpR, KneeR, .08f, "right thigh"),
            new LimbBit(KneeL, FootL, .06f, "left shin"), new LimbBit(KneeR, FootR, .06f, "right shin"),
        };
        private static readonly char[] Bars = { ' ', '▁', '▂', '▃', '▄', '▅', '▆', '▇', '█' };

        // Lengths in metres, angles in degrees, speeds per second, times in seconds, shares 0..1.
        private const float Beat = .25f, BendGap = .1f, BendKeyNear = .5f, BendKeyPad = .15f, BendMoment = .3f, BentDown = .25f;
        private const float BodyDeep = .02f, BoneJerk = 720f, CurlAsked = 20f, ElbowBack = .1f, ElbowFold = 25f;
        private const float FingerDeep = .01f, FingerStraight = 30f, FistCurl = 60f, FootFast = 4f, FootOnGround = .04f, FootRest = .08f, FootSlide = .15f;
        private const float Full = .95f, GripPalm = .03f, GripShare = .3f, GripSheetEvery = .1f, GripShut = .04f, GripSteep = 45f, GripTip = .02f, GripUnder = .5f;
        private const int GripLie = 3;
        private const float HandBehindFar = .25f, HandFast = 5f, HeadDeep = .3f, HeadNear = .15f, HeadRound = .3f, HeadUp = .1f, HoldNear = .3f;
        private const float InsideDeep = .25f, JoltShare = .6f, KneeCross = .05f, KneeUnder = .02f, LookMiss = 20f, Meant = .1f, MissFar = .05f;
        private const float MoveMost = .3f, MovedFar = .05f, MoveLimit = .1f, NeckMost = 50f, Palm = .02f, PalmOff = 35f, PalmSwing = 360f, Past = .05f;
        private const float PointNear = .1f, RealBack = .1f, RealFar = .5f, SeatHover = .05f, ShoulderBent = 35f, Sole = .08f, SoleKnee = 15f, SoleTilt = .04f;
        private const float SpineBent = 40f, SpineMost = 30f, StanceKnee = 170f, StandSpeed = .3f, StartHips = .05f, StartLean = 8f, StartLeast = .3f;
        private const float StepMost = .5f, StillDeg = 5f, StillFor = 3f, StillM = .02f, TipFrom = .005f, TipTo = .05f;
        private const float TouchFar = .04f, TouchFull = .9f, TouchIn = .02f, TurnFast = 90f, WantDeg = 3f, WantNear = .1f, WeightTurn = .3f;
        private const float WristBend = 60f, WristTwistFrom = -80f, WristTwistTo = 80f;

        private struct LimbBit
        {
            public int A, B; public float Thick; public string Name;
            public LimbBit(int a, int b, float thick, string name) { A = a; B = b; Thick = thick; Name = name; }
        }

        /// <summary>The worst reading of one measure and where it was: the time, the clip and its moment.</summary>
        private sealed class Worst
        {
            public float V, At, ClipAt, Reach;
            public string Clip;
            public Vector3 Joint, Tgt;
            public bool OnThing;
        }

        /// <summary>The farthest and the deepest reading of a limb's touch of a thing.</summary>
        private sealed class Touch
        {
            public string Limb, FarClip, InClip;
            public float Far = -9f, FarAt, FarClipAt, In = 9f, InAt, InClipAt;
            public Vector3 FarWant, FarNear, InWant, InNear;
        }

        /// <summary>A moment a wrist was bent past the limit, with the fingers' asked way and the forearm's.</summary>
        private sealed class BendAt
        {
            public float T, ClipAt, Bend;
            public string Clip;
            public bool HasF;
            public Vector3 F, Fore;
        }

        /// <summary>One shot of a hand on a thing for the grip sheet: all in the hand's and the thing's frames.</summary>
        private sealed class GripShot
        {
            public float T, ClipAt, PalmGap, BoxOff;
            public string Clip;
            public Vector3 Wrist, F, N, Asked, BoxAt;
            public readonly bool[] Has = new bool[5];
            public readonly Vector3[] Tip = new Vector3[5], P = new Vector3[15], Key = new Vector3[15];
            public readonly Quaternion[] Q = new Quaternion[15];
            public readonly float[] KeyW = new float[15];
        }

        /// <summary>A finger's four bones (hand, three joints) and its rest shape from the bind pose.</summary>
        private sealed class Finger
        {
            public Transform[] B;
            public bool Cannot;
            public Vector3 Rest1, Rest2;
            public Quaternion RestTip;
        }

        /// <summary>
        /// A thing the body is measured against, in the character's root frame: a point, or a box
        /// (a ball when Round) of half size Half; Kind says its use ("point", "seat", "wall", …).
        /// Distance is signed: below zero inside.
        /// </summary>
        internal sealed class Fixture
        {
            public string Name = "", Kind = "box";
            public Vector3 Center, Half;
            public bool Round;

            internal float Distance(Vector3 p)
            {
                if (Kind == "point") return Vector3.Distance(p, Center);
                if (Round) return Vector3.Distance(p, Center) - Half.x;
                Vector3 q = p - Center, d = new Vector3(Mathf.Abs(q.x) - Half.x, Mathf.Abs(q.y) - Half.y, Mathf.Abs(q.z) - Half.z);
                Vector3 o = Vector3.Max(d, Vector3.zero);
                return o.magnitude + Mathf.Min(Mathf.Max(d.x, Mathf.Max(d.y, d.z)), 0f);
            }

            internal Vector3 Closest(Vector3 p)
            {
                if (Kind == "point") return Center;
                if (Round) return Center + (p - Center).normalized * Half.x;
                Vector3 q = p - Center;
                return Center + new Vector3(Mathf.Clamp(q.x, -Half.x, Half.x), Mathf.Clamp(q.y, -Half.y, Half.y), Mathf.Clamp(q.z, -Half.z, Half.z));
            }

            /// <summary>The outward way of the surface nearest p.</summary>
            internal Vector3 Normal(Vector3 p)
            {
                Vector3 q = p - Center;
                if (Kind == "point" || Round) return q.sqrMagnitude > 1e-8f ? q.normalized : Vector3.up;
                Vector3 d = new Vector3(Mathf.Abs(q.x) - Half.x, Mathf.Abs(q.y) - Half.y, Mathf.Abs(q.z) - Half.z);
                if (d.x >= d.y && d.x >= d.z) return new Vector3(Mathf.Sign(q.x), 0f, 0f);
                return d.y >= d.z ? new Vector3(0f, Mathf.Sign(q.y), 0f) : new Vector3(0f, 0f, Mathf.Sign(q.z));
            }
        }

        /// <summary>
        /// One «want» line of a clip: what the body is asked to do at a moment (or over a stretch,
        /// From–To), judged on every frame of it; the best frame is snapped for WantFix.
        /// </summary>
        private sealed class Want
        {
            public string Text, Clip;
            public string[] W;
            public float From, To, ClipAt, Best = -999f, MissFrom = -1f, MissTo = -1f;
            public float LeanF, LeanR, HeadU, HeadR;
            public int Frames, Good;
            public bool Stretch, HasLook;
            public Vector3 HeadPos, LookPt;
            public readonly Vector3[] Hand = new Vector3[2], Along = new Vector3[2], PalmN = new Vector3[2];

            internal bool Passed => Frames > 0 && (Stretch ? Good == Frames : Good > 0);

            internal void Look(BodyCheck c, float t)
            {
                if (Stretch ? t < From || t > To : Mathf.Abs(t - From) > WantNear) return;
                bool held = c.Holds(W, out float value);
                Frames++;
                if (held) Good++;
                else { if (MissFrom < 0f) MissFrom = t; MissTo = t; }
                if (value > Best || Frames == 1) { Best = value; c.Snap(this); }
            }
        }

        private static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        private static string V(Vector3 v) => N(v.x) + " " + N(v.y) + " " + N(v.z);
        private static string P(Vector3 v) => v.x.ToString("0.000", CultureInfo.InvariantCulture) + " " + v.y.ToString("0.000", CultureInfo.InvariantCulture) + " " + v.z.ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>The nearest of the body's six ways to a direction in its frame.</summary>
        private static string Facing(Vector3 n)
        {
            string[] words = { "right", "left", "up", "down", "forward", "back" };
            Vector3[] ways = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            int best = 0;
            for (int i = 1; i < 6; i++) if (Vector3.Dot(n, ways[i]) > Vector3.Dot(n, ways[best])) best = i;
            return words[best];
        }

        /// <summary>The knee's angle between thigh and shin: 180 is a straight leg (also when a bone is missing).</summary>
        private float KneeAngle(int up, int knee, int foot)
        {
            if (_b[up] == null || _b[knee] == null || _b[foot] == null) return 180f;
            return Vector3.Angle(_b[up].position - _b[knee].position, _b[foot].position - _b[knee].position);
        }

        /// <summary>Which foot carries the body: the hips over the line between the feet.</summary>
        private string WeightWord()
        {
            Vector3 l = L(FootL), r = L(FootR), h = L(Hips), lr = r - l;
            lr.y = 0f;
            if (lr.sqrMagnitude < 1e-4f) return "the weight on both feet";
            float k = Vector3.Dot(new Vector3(h.x - l.x, 0f, h.z - l.z), lr) / lr.sqrMagnitude;
            return k < .35f ? "the weight on the left foot" : k > .65f ? "the weight on the right foot" : "the weight on both feet";
        }

        /// <summary>A hand near the asked point (want: hand left|right|both near x y z [within]); d is minus the miss.</summary>
        private bool HandAsked(string which, bool left, string[] w, out float d)
        {
            d = 0f;
            if (which != "both" && (which == "left") != left) return true;
            if (w.Length < 3 || w[2] != "near") { d = -999f; return false; }
            Vector3 at = new Vector3(WArg(w, 3, 0), WArg(w, 4, 1), WArg(w, 5, .3f));
            float miss = Vector3.Distance(L(left ? HandL : HandR), at);
            d = -miss;
            return miss <= WArg(w, 6, .1f);
        }

        /// <summary>A palm facing the asked way of the body (want: palm left|right|both forward|up|…); d is minus the angle off it.</summary>
        private bool PalmAsked(string which, bool left, string way, out float d)
        {
            d = 0f;
            if (which != "both" && (which == "left") != left) return true;
            BodyAnimator a = BodyAnimator.Of(_h);
            Transform hand = _b[left ? HandL : HandR];
            if (a == null || hand == null || !a.HandFacing(left, hand, out _, out Vector3 n) || n.sqrMagnitude < 1e-8f) { d = -999f; return false; }
            n = _h.transform.InverseTransformDirection(n).normalized;
            string[] words = { "right", "left", "up", "down", "forward", "back" };
            Vector3[] ways = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            int i = Array.IndexOf(words, way);
            if (i < 0) { d = -999f; return false; }
            d = -Vector3.Angle(n, ways[i]);
            return Facing(n) == way;
        }

        /// <summary>The point a «look» want names: x y z in the body's frame, else the clip's own @Look point.</summary>
        private bool LookPoint(string[] w, out Vector3 want)
        {
            want = Vector3.zero;
            if (w.Length >= 4 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x))
            {
                want = _h.transform.TransformPoint(new Vector3(x, WArg(w, 2, 0), WArg(w, 3, 0)));
                return true;
            }
            BodyAnimator a = BodyAnimator.Of(_h);
            return a != null && a.LookNow(out want, out float sure) && sure > .001f;
        }

        /// <summary>A «move» y change as a line to paste, at the key nearest the moment.</summary>
        private static string MoveFix(string clip, float at, float dy)
        {
            string whole = clip;
            if (!WholeOf(ref whole, ref at) || !Fixable(whole, BodyClips.Move)) return " (by " + N(dy) + " m)";
            float key = KeyNear(whole, BodyClips.Move, at);
            return FixLine("set " + whole + " " + BodyClips.Move + " " + N(key) + " " + V(BodyClips.Find(whole).Value(BodyClips.Move, key) + Vector3.up * dy));
        }

        /// <summary>The touch's target laid onto the thing (to its nearest point), as a line to paste.</summary>
        private static string TouchFix(Touch tc, bool far)
        {
            string clip = far ? tc.FarClip : tc.InClip;
            float at = far ? tc.FarClipAt : tc.InClipAt;
            Vector3 want = far ? tc.FarWant : tc.InWant, near = far ? tc.FarNear : tc.InNear;
            if ((near - want).sqrMagnitude < 1e-6f || !WholeOf(ref clip, ref at) || !Fixable(clip, tc.Limb)) return "";
            return FixLine("set " + clip + " " + tc.Limb + " " + N(KeyNear(clip, tc.Limb, at)) + " " + V(near));
        }

        /// <summary>Where in which clip the jerk was, and what mends it.</summary>
        private static string JerkFix(int bone, Worst w)
        {
            if (string.IsNullOrEmpty(w.Clip)) return " (no clip of ours: the way in or out — a longer «fade»)";
            return " (" + w.Clip + " at " + N(w.ClipAt) + " s: " + Names[bone] + " turns too far between two keys — spread the turn over more time)";
        }

        /// <summary>The body now, in a few words (a row of the studio's close-up sheet).</summary>
        internal string Words()
        {
            if (_vis == null) return "no skeleton";
            Lean(out float f, out float r);
            HeadAim(out float up, out float side);
            return "hips " + N(_hipsStood - L(Hips).y) + " m down, lean " + N(f) + "/" + N(r) + " deg, head " + N(up) + "/" + N(side)
                + " deg, " + WeightWord() + (_clipNow != null ? ", " + _clipNow + " at " + N(_momentNow) + " s" : "");
        }

        /// <summary>The run's worst numbers in one line.</summary>
        internal string Numbers()
        {
            float fast = 0f, jerk = 0f, miss = 0f;
            foreach (Worst w in _fast.Values) fast = Mathf.Max(fast, w.V);
            foreach (Worst w in _spin.Values) jerk = Mathf.Max(jerk, w.V);
            foreach (Worst w in _miss.Values) miss = Mathf.Max(miss, w.V);
            return "fastest limb " + N(fast) + " m/s, sharpest turn " + Mathf.RoundToInt(jerk) + " deg/s, worst miss " + N(miss)
                + " m, inside " + Mathf.RoundToInt(_inside * 100f) + "%, slid " + N(_slid[0]) + "/" + N(_slid[1]) + " m, still " + N(_still) + " s";
        }

        /// <summary>
        /// Folds the verdict: lines of the same body and rule ("who: [rule] …") whose moments fall
        /// in the same step (between the same two edges) become one line, the rest counted.
        /// Lines without a moment stay as they are.
        /// </summary>
        internal static List<string> Fold(List<string> lines, List<KeyValuePair<float, string>> moments, List<float> edges)
        {
            var at = new Dictionary<string, float>();
            foreach (var m in moments) if (!at.ContainsKey(m.Value)) at[m.Value] = m.Key;
            var sorted = new List<float>(edges);
            sorted.Sort();
            var outp = new List<string>();
            var first = new Dictionary<string, int>();
            var more = new Dictionary<int, int>();
            foreach (string line in lines)
            {
                int rule = line.IndexOf(']');
                if (rule < 0 || !at.TryGetValue(line, out float t)) { outp.Add(line); continue; }
                int step = 0;
                while (step < sorted.Count && sorted[step] <= t) step++;
                string key = line.Substring(0, rule + 1) + "#" + step;
                if (first.TryGetValue(key, out int i)) { more[i] = (more.TryGetValue(i, out int k) ? k : 0) + 1; continue; }
                first[key] = outp.Count;
                outp.Add(line);
            }
            foreach (var m in more) outp[m.Key] += " (and " + m.Value + " more of the same in that step)";
            return outp;
        }
    }
}
