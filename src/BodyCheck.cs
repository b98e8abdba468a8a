/*
 * Per-humanoid state for judging a body's pose, kept in parallel per-bone, per-side (0 left, 1
 * right) and per-finger arrays and dictionaries. The constructor resolves every skeleton bone,
 * finger joint and fingertip end once from the Animator's transform. Tip, HeadBall and L turn
 * those bones into positions: fingertips, a head sphere and root-local bone points. HeadShape must
 * run before HeadBall can use the head fitted from the skin; until then HeadBall uses a guess from
 * the shoulders, and HeadSaid returns an empty string. At picks the nearest fixture to a point,
 * ignoring those of kind "point".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    internal sealed partial class BodyCheck
    {
        internal bool Real;

        private readonly Humanoid _h;
        private readonly Transform _vis;
        // Hips, chest, neck, arms, forearms, legs, feet, head, shoulders.
        private const int Hips = 0, Chest = 1, Neck = 2;
        private const int ArmL = 3, ArmR = 4, ForeL = 5, ForeR = 6;
        private const int HandL = 7, HandR = 8, KneeL = 9, KneeR = 10;
        private const int M1L = 11, M3L = 12, M1R = 13, M3R = 14;
        private const int FootL = 15, FootR = 16, Head = 17;
        private const int ShL = 18, ShR = 19, UpL = 20, UpR = 21, Spine = 22, ToeL = 23, ToeR = 24;
        /// <summary>
        /// Indexed [side, finger, joint]; joint 0 holds the bone with suffix 2 and joint 1 the bone
        /// with suffix 3, both filled in the constructor.
        /// </summary>
        private readonly UnityEngine.Transform[,,] _fing = new UnityEngine.Transform[2, 5, 2];
        private readonly Transform[] _b;
        /// <summary>
        /// The first joint of each finger, found by the suffix "1".
        /// </summary>
        private readonly Transform[,] _knuckle = new UnityEngine.Transform[2, 5];
        /// <summary>
        /// A child of the last joint chosen as the fingertip; it stays null when no child passes
        /// the name and distance test, and Tip then extrapolates instead.
        /// </summary>
        private readonly Transform[,] _fingEnd = new UnityEngine.Transform[2, 5];
        private readonly float[] _palm = new float[2];
        private readonly float[] _palmAt = new float[2];
        private readonly float[] _curl = new float[2];
        private readonly float[] _curlAt = new float[2];
        private readonly float[] _past = new float[2];
        private readonly float[] _pastAt = new float[2];
        private readonly float[] _elbow = new float[2];
        private readonly float[] _elbowAt = new float[2];
        private readonly Quaternion[] _wristRest = { Quaternion.identity, Quaternion.identity };
        private readonly bool[] _wristKnown = new bool[2];
        private float _knee = 9f;
        private float _headGap = 9f;
        private readonly Dictionary<string, Touch> _touch = new Dictionary<string, Touch>();
        private float _hipsLow = 9f, _hipsHigh = -9f;
        private float _hipsGap = 9f, _hipsIn = 9f;
        private string _seat = "";
        private string _inHeadWhat = "", _headGapWhat = "";
        private string _insideWhat = "";
        private readonly Dictionary<string, float> _point = new Dictionary<string, float>();
        private readonly Dictionary<string, Worst> _miss = new Dictionary<string, Worst>();
        private List<Want> _wants;
        private readonly Dictionary<string, Worst> _fast = new Dictionary<string, Worst>();
        private readonly Dictionary<string, Worst> _moved = new Dictionary<string, Worst>();
        private readonly Dictionary<string, int> _movedFrames = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _solvedFrames = new Dictionary<string, int>();
        private readonly Dictionary<int, Worst> _spin = new Dictionary<int, Worst>();
        /// <summary>
        /// One slot per entry of Names, matching _b.
        /// </summary>
        private readonly Quaternion[] _was = new Quaternion[Names.Length];
        private readonly bool[] _wasSeen = new bool[Names.Length];
        private readonly Vector3[] _limb = new Vector3[4];
        private readonly Vector3[] _footWorld = new Vector3[2];
        private readonly float[] _slid = new float[2];
        private readonly float[] _lowest = { 9f, 9f };
        private string _slideFoot = "";
        private bool _first = true;
        private readonly Quaternion[] _shRest = { Quaternion.identity, Quaternion.identity };
        private readonly bool[] _shKnown = new bool[2];
        private Vector3 _chestAhead = Vector3.forward;
        private Vector3 _chestUp = Vector3.up;
        private string _shoulderSide = "";
        private float _shoulder;
        private float _shoulderAt;
        private float _foldAt;
        private float _fold = 180f;
        private string _foldSide = "";
        private float _neck, _neckAt, _kneeCross, _kneeCrossAt;

        private float _handBehind, _handBehindAt;
        private const int GripShotsMost = 120;
        internal bool Jolt
        {
            // True only while _clippedNow holds and either _sp passes HandFast scaled by JoltShare
            // or _spin0 passes BoneJerk scaled by JoltShare.
            get { return _clippedNow && (_sp > HandFast * JoltShare || _spin0 > BoneJerk * JoltShare); }
        }
        private float _hipsStood = 0f, _headPropAt;
        internal readonly List<Fixture> Fixtures = new List<Fixture>();
        private float _through = 0, _throughAt;
        private Vector3 _faceAxis;

        private float _inside;
        private float _insideAt;
        private float _kneeAt;
        private float _inHead;
        private float _inHeadAt;
        private float _headGapAt;
        private float _hipsInAt;
        private string _clipNow;
        private float _momentNow;
        private bool _limbSeen;
        private float _slideStep;
        private float _slideAt;
        private bool _chestKnown;
        private float _lean0;
        private float _roll0;
        private float _neck0;
        private float _sp;
        private float _spin0;
        private bool _clippedNow;
        private bool _headRead;
        private Vector3 _headC;
        private float _headR;
        private string _hipsInClip;
        private string _hipsGapClip;
        private string _kneeClip;
        private float _hipsInClipAt;
        private float _hipsGapClipAt;
        private float _kneeClipAt;
        private Quaternion _rootWas;
        private bool _rootSeen;
        internal bool InScene;
        internal bool InShot;
        private float _still;
        private float _stillAt;
        private PAnimClip _startClip;
        private string _clipBefore;
        private float _startHips;
        private float _startLean;
        private float _startT;
        private float _hipsBefore;
        private float _leanBefore;
        private bool _poseWas;
        private string _startSaid;
        private float _startAt;
        private float _startOff;
        private float _lookOff;
        private float _lookOffAt;
        private float _limbDeep;
        private float _limbDeepAt;
        /// <summary>
        /// Static, so one value is shared by every BodyCheck.
        /// </summary>
        private static int _realMask;
        private float _bh;
        private float _bf;
        private float _bt;
        private float _bx;
        private Vector3 _leanWas;
        private Vector3 _aimWas;

        private float _headProp = 99f;
        private readonly float[] _realGap = { 9f, 9f };
        private string _headFrom = "";
        private readonly float[] _wristTwist = { -999f, -999f };
        private readonly float[] _wristTwistAt = new float[2];
        private readonly float[] _wristTwistLow = { 999f, 999f };
        private readonly float[] _wristTwistLowAt = new float[2];
        private readonly float[] _wristBend = new float[2];
        private readonly float[] _wristBendAt = new float[2];
        private readonly string[] _wristBendClip = new string[2];
        private readonly string[] _curlClip = new string[2];
        private readonly float[] _wristBendClipAt = new float[2];
        private readonly float[] _curlClipAt = new float[2];
        private readonly Vector3[] _wristFore = new Vector3[2];
        private readonly Vector3[] _wristF = new Vector3[2];
        private readonly Vector3[] _wristPalm = new Vector3[2];
        private readonly bool[] _wristHasF = new bool[2];
        private readonly bool[] _wristOn = new bool[2];
        private readonly List<BendAt>[] _wristOver = { new List<BendAt>(), new List<BendAt>() };
        private readonly Vector3[] _nWas = new Vector3[2];
        private readonly float[] _sole0 = new float[2];
        private readonly float[] _sole = new float[2];
        private readonly float[] _soleAt = new float[2];
        private readonly bool[] _soleKnown = new bool[2];
        internal string Stance = "";
        private float _stillFrom = -1f;
        private string _limbDeepOf = "";
        private readonly int[] _gripFrames = new int[2];
        private readonly int[] _gripBad = new int[2];
        private readonly float[] _gripWorst = new float[2];
        private readonly float[] _gripAt = new float[2];
        private readonly string[] _gripWhy = new string[2];
        private readonly string[] _gripNowWhy = new string[2];
        private readonly string[] _gripClip = new string[2];
        private readonly bool[] _gripOn = new bool[2];
        private readonly float[] _gripNowBad = new float[2];
        private readonly float[,] _digTip = new float[2, 5];
        private readonly float[,] _digMid = new float[2, 5];
        private readonly float[,] _digSteep = new float[2, 5];
        private readonly bool[,] _digHas = new bool[2, 5];
        private readonly float[] _digPalm = new float[2];
        private readonly int[] _touchFrames = new int[2];
        private readonly int[] _touchBad = new int[2];
        private readonly int[] _touchLeast = { 9, 9 };
        private readonly float[] _touchDigAt = new float[2];
        private readonly string[] _touchDigWhy = new string[2];
        private readonly string[] _touchDigOn = new string[2];
        private readonly List<GripShot>[] _gripShots = { new List<GripShot>(), new List<GripShot>() };
        internal readonly List<KeyValuePair<float, string>> Moments = new List<KeyValuePair<float, string>>();
        private readonly StringBuilder _tempoHands = new StringBuilder();
        private readonly StringBuilder _tempoFeet = new StringBuilder();
        private readonly StringBuilder _tempoTrunk = new StringBuilder();
        private readonly StringBuilder _tempoHead = new StringBuilder();
        private float _beatAt = -1f;
        private readonly Vector3[] _tempoLimb = new Vector3[4];
        private readonly Dictionary<string, Finger>[] _fingers = { new Dictionary<string, Finger>(), new Dictionary<string, Finger>() };

        /// <summary>
        /// With a null humanoid, or one with no Animator below it, _vis stays null and every bone
        /// slot stays null.
        /// </summary>
        internal BodyCheck(Humanoid h)
        {
            _h = h;
            Animator anim = h != null ? h.GetComponentInChildren<Animator>() : null;
            _vis = anim != null ? anim.transform : null;
            // _b is allocated before the early return, so other methods can always index it and
            // only need to check each slot for null.
            _b = new Transform[Names.Length];
            if (_vis == null)
                return;
            // Bones are resolved against the Animator's transform, not the humanoid root.
            for (int i = 0; i < Names.Length; i++)
                _b[i] = BodyClips.SkeletonBone(h, _vis, Names[i]);
            for (int side = 0; side < 2; side++)
            {
                // Side 0 is the left hand and side 1 the right, the same order the other two-slot
                // arrays use.
                string hand = (side == 0 ? "Left" : "Right") + "Hand";
                for (int f = 0; f < 5; f++)
                {
                    // For j = 0 the name is "LeftHand" or "RightHand", then Fingers[f], then "2";
                    // for j = 1 it ends in "3".
                    for (int j = 0; j < 2; j++)
                        _fing[side, f, j] = BodyClips.SkeletonBone(h, _vis, hand + Fingers[f] + (j + 2));
                    _knuckle[side, f] = BodyClips.SkeletonBone(h, _vis, hand + Fingers[f] + "1");
                    Transform last = _fing[side, f, 1];
                    // Takes the first child of the last joint whose name contains the finger's
                    // name and whose distance lies between TipFrom and TipTo inclusive; the break
                    // keeps that first match.
                    for (int k = 0; last != null && k < last.childCount; k++)
                    {
                        Transform child = last.GetChild(k);
                        float dist = Vector3.Distance(child.position, last.position);
                        if (child.name.IndexOf(Fingers[f], StringComparison.Ordinal) >= 0 && dist >= TipFrom && dist <= TipTo)
                        {
                            _fingEnd[side, f] = child;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the tip from the end bone when there is one. Otherwise it extends the last
        /// segment: with the middle joint at (0,0,0) and the last at (0,0.03,0) the tip is
        /// (0,0.054,0).
        /// </summary>
        private bool Tip(int side, int finger, out Vector3 tip)
        {
            Transform mid = _fing[side, finger, 0];
            Transform last = _fing[side, finger, 1];
            Transform end = _fingEnd[side, finger];
            tip = last != null ? last.position : Vector3.zero;
            if (last != null && end != null)
            {
                tip = end.position;
                return true;
            }
            // Without both joints, the last joint's own position is used if it exists; if it does
            // not, the result is false and the tip is Vector3.zero.
            if (mid == null || last == null)
                return last != null;
            tip = last.position + (last.position - mid.position) * 0.8f;
            return true;
        }

        private void HeadShape(float width)
        {
            // Set first, so HeadSaid also reports a head that fell back to the guess.
            _headRead = true;
            VisEquipment equipment = _h.GetComponent<VisEquipment>();
            SkinnedMeshRenderer body = equipment != null ? equipment.m_bodyModel : null;
            Mesh mesh = body != null ? body.sharedMesh : null;
            // Vertex and weight arrays can only be read from a readable mesh, and the head bone
            // must already be resolved.
            if (mesh != null && mesh.isReadable && body.bones != null && _b[Head] != null)
            {
                int bone = -1;
                // Finds the head's index among the renderer's bones by comparing BodyBuild.Real of
                // each bone with _b[Head].
                for (int i = 0; i < body.bones.Length; i++)
                {
                    if (body.bones[i] != null && BodyBuild.Real(body.bones[i]) == _b[Head])
                    {
                        bone = i;
                        break;
                    }
                }
                // The index must also fall within the bind poses, since its matrix is read next.
                if (bone >= 0 && bone < mesh.bindposes.Length)
                {
                    Vector3[] verts = mesh.vertices;
                    BoneWeight[] weights = mesh.boneWeights;
                    Matrix4x4 bind = mesh.bindposes[bone];
                    Bounds box = default(Bounds);
                    bool any = false;
                    for (int k = 0; k < verts.Length && k < weights.Length; k++)
                    {
                        // Keeps only vertices whose first weight belongs to the head bone and is
                        // at least 0.5.
                        if (weights[k].boneIndex0 != bone || weights[k].weight0 < 0.5f)
                            continue;
                        // The bind pose moves the vertex from mesh space into the head bone's
                        // local space, so the box and _headC are in head-local coordinates.
                        Vector3 p = bind.MultiplyPoint3x4(verts[k]);
                        // The first point seeds a zero-size box; encapsulating into
                        // default(Bounds) would stretch the box to include the origin.
                        if (!any)
                        {
                            box = new Bounds(p, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            box.Encapsulate(p);
                        }
                    }
                    if (any)
                    {
                        _headC = box.center;
                        // The radius is the mean of the three half-extents: extents of 0.10, 0.12
                        // and 0.11 give 0.11.
                        _headR = (box.extents.x + box.extents.y + box.extents.z) / 3f;
                        _headFrom = "the skin (" + N(_headR) + " m)";
                        return;
                    }
                }
            }
            // A zero radius is the sign HeadBall reads to use the guessed head.
            _headC = Vector3.zero;
            _headR = 0f;
            _headFrom = "a guess from the shoulders (the skin could not be read)";
        }

        /// <summary>
        /// Needs _b[Head] to be set. A fitted head is carried from head-local space to world space,
        /// and its radius is scaled by the head's lossy scale on x. Without one, the centre sits
        /// HeadUp along the root's up from the head bone, and the radius is HeadRound times the
        /// given width.
        /// </summary>
        private void HeadBall(Transform root, float width, out Vector3 c, out float r)
        {
            c = _headR > 0f ? _b[Head].TransformPoint(_headC) : _b[Head].position + root.up * HeadUp;
            r = _headR > 0f ? _headR * _b[Head].lossyScale.x : HeadRound * width;
        }

        private string HeadSaid()
        {
            // Empty until HeadShape has run, or when there is no head bone.
            if (_b[Head] == null || !_headRead)
                return "";
            // Width is the gap between the two arm bones, or 0.36 when either bone is missing.
            float width = _b[ArmL] != null && _b[ArmR] != null ? Vector3.Distance(_b[ArmL].position, _b[ArmR].position) : 0.36f;
            Vector3 centre;
            float radius;
            HeadBall(_h.transform, width, out centre, out radius);
            // The centre is reported relative to the humanoid root, and " guessed" marks a radius
            // that was not read from the skin.
            return "  headball " + P(_h.transform.InverseTransformPoint(centre)) + " r " + radius.ToString("0.000", CultureInfo.InvariantCulture) + (_headR > 0f ? "" : " guessed");
        }

        /// <summary>
        /// Returns bone i in the humanoid root's local space, or Vector3.zero when that bone is
        /// missing; a missing bone then looks the same as one lying at the root.
        /// </summary>
        private Vector3 L(int i)
        {
            Transform root = _h.transform;
            if (_b[i] == null)
                return Vector3.zero;
            return root.InverseTransformPoint(_b[i].position);
        }

        /// <summary>
        /// Returns the fixture closest to target, ignoring fixtures of kind "point". The sign of
        /// Distance is dropped, and a gap must be strictly below Meant, so a gap equal to Meant
        /// does not count. On a tie the earlier fixture in the list is kept, and the result is null
        /// when none qualifies.
        /// </summary>
        private Fixture At(Vector3 target)
        {
            Fixture best = null;
            float bestGap = Meant;
            foreach (Fixture f in Fixtures)
            {
                if (f.Kind == "point")
                    continue;
                float gap = Mathf.Abs(f.Distance(target));
                if (gap < bestGap)
                {
                    bestGap = gap;
                    best = f;
                }
            }
            return best;
        }
    }
}
