/*
 * Shows an item as a separate object on a character: in a hand, along the right forearm, carried
 * free in front of the body, or set down in the world. Set turns a code string into a held record,
 * creates the look object, measures it, and poses it at blend zero. LateUpdate then moves the
 * blend toward one, or toward zero while leaving, and Place interpolates the pose from the blend.
 * While the item is in a hand, other children of the hand joints are switched off, and Clear
 * switches them back on. Distance, Closest, Normal and Box answer geometry queries against the
 * measured box, a cylinder or split part boxes. A static map keyed by the body's instance id lets
 * other code find the view for a body.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // The shown object a story piece holds, carries on its arm or has set down in the world.
    [DefaultExecutionOrder(11000)]
    internal sealed class StoryPropView : MonoBehaviour
    {
        /// <summary>
        /// Parsed record for the current code. Hand "-" means set down on the ground, "a" the right
        /// forearm, "l" the left hand, and any other value the right hand.
        /// </summary>
        private StoryProps.Held _h;
        private GameObject _look;
        private Transform _joint;
        private BodyAnimator _anim;
        private Vector3 _inHand;
        private Transform _wrist;
        private Vector3 _fromAt;
        private Quaternion _fromTurn;
        /// <summary>
        /// Whether ground and leave motions start from the captured pose in _fromAt and _fromTurn
        /// rather than growing in place.
        /// </summary>
        private bool _from;
        private float[] _own;
        /// <summary>
        /// Seconds for the ground arrival blend; zero makes LateUpdate use StoryProps.Glide
        /// instead.
        /// </summary>
        private float _for;
        /// <summary>
        /// Blend from 0 to 1: it rises while shown and falls back to 0 while leaving.
        /// </summary>
        private float _g;
        private bool _leaving;
        private Bounds _box;
        private int _body;
        /// <summary>
        /// Last code given to Set; an empty string means nothing is shown or the look is leaving.
        /// </summary>
        private string _code = "";
        /// <summary>
        /// Rest rotation relative to the holder's flattened facing, reapplied on top of the
        /// animator's prop rotation.
        /// </summary>
        private Quaternion _asLay = Quaternion.identity;
        /// <summary>
        /// Objects that Empty switched off; Clear switches them back on.
        /// </summary>
        private readonly List<GameObject> _hid = new List<GameObject>();
        /// <summary>
        /// Boxes in the look's local space made by Measure; more than one means the shape was
        /// split.
        /// </summary>
        private readonly List<Bounds> _parts = new List<Bounds>();

        /// <summary>
        /// A split is kept only if the two boxes together hold less than 75% of the parent's
        /// volume.
        /// </summary>
        internal static float SplitGain = 0.75f;
        /// <summary>
        /// Each side of a cut needs at least 5% of the points.
        /// </summary>
        internal static float SplitLeast = 0.05f;
        /// <summary>
        /// Each side's own span along the cut axis must cover at least 60% of its slab between the
        /// outer bound and the cut.
        /// </summary>
        internal static float SplitFill = 0.6f;
        /// <summary>
        /// Depth limit, so a shape ends up with at most 2^3 = 8 boxes.
        /// </summary>
        internal static int SplitDeep = 3;
        /// <summary>
        /// Candidate cuts per axis, evenly spaced at tenths of the span.
        /// </summary>
        internal static int SplitCuts = 9;
        /// <summary>
        /// Point clouds with fewer points than this are not split.
        /// </summary>
        internal static int SplitPoints = 300;
        /// <summary>
        /// Half-step in world units for the finite differences in Normal.
        /// </summary>
        internal static float SlopeStep = 0.004f;

        /// <summary>
        /// Filled in Awake and emptied in OnDestroy.
        /// </summary>
        private static readonly Dictionary<int, StoryPropView> _bodies = new Dictionary<int, StoryPropView>();

        internal string Piece
        {
            get
            {
                // Null when there is no look or the record names no piece ("-").
                if (_look == null || _h == null || _h.Piece == "-") return null;
                return _h.Piece;
            }
        }

        internal bool Back
        {
            // True once a leaving look has blended all the way down to zero.
            get { return _leaving && _g <= 0f; }
        }

        /// <summary>
        /// Size of the box in the look's local space; the object's scale is not applied.
        /// </summary>
        internal Vector3 Size
        {
            get { return _box.size; }
        }

        internal bool Middle(out Vector3 at)
        {
            // Box centre in world space, or zero with false when there is no look.
            at = _look != null ? _look.transform.TransformPoint(_box.center) : Vector3.zero;
            return _look != null;
        }

        internal bool Root(out Vector3 at)
        {
            at = _look != null ? _look.transform.position : Vector3.zero;
            return _look != null;
        }

        internal bool Moving
        {
            // True while leaving, while held in any hand or on the arm, or while still blending
            // in.
            get { return _look != null && (_leaving || _h.Hand != "-" || _g < 1f); }
        }

        // Distance from a world point to the prop's surface: a round body is measured as a
        // cylinder along its thinnest axis, anything else as its box or its split parts.
        internal float Distance(Vector3 world)
        {
            // 99 stands for "far away" when nothing is shown.
            if (_look == null) return 99f;
            // With split parts, the result is the smallest signed distance over all parts. It is
            // measured in the look's local units.
            if (_parts.Count > 1)
            {
                Vector3 local = _look.transform.InverseTransformPoint(world);
                float best = 99f;
                foreach (Bounds part in _parts)
                {
                    best = Mathf.Min(best, BoxDistance(local - part.center, part.extents));
                }
                return best;
            }
            Vector3 q = _look.transform.InverseTransformPoint(world) - _box.center;
            Vector3 ext = _box.extents;
            // The cylinder axis is the smallest extent; ties go to x, then y.
            int axis = ext.x <= ext.y && ext.x <= ext.z ? 0 : ext.y <= ext.z ? 1 : 2;
            float r1 = axis == 0 ? ext.y : ext.x;
            float r2 = axis == 2 ? ext.y : ext.z;
            float q1 = axis == 0 ? q.y : q.x;
            float q2 = axis == 2 ? q.y : q.z;
            float along = Mathf.Abs(q[axis]) - ext[axis];
            // Round when the two other extents differ by less than 10% of the larger one. For
            // example, extents (0.05, 0.2, 0.21) give axis x, and 0.01 is less than 0.021, so the
            // shape counts as round.
            if (Mathf.Abs(r1 - r2) < 0.1f * Mathf.Max(r1, r2))
            {
                float across = Mathf.Sqrt(q1 * q1 + q2 * q2) - Mathf.Max(r1, r2);
                // Inside both the radius and the half-length, the result is negative: the larger,
                // that is shallower, of the two depths.
                if (across <= 0f && along <= 0f) return Mathf.Max(across, along);
                // Outside, the result combines the radial and axial excess. With radius 0.2 and
                // half-length 0.05, a point 0.3 out and 0.1 along gives the square root of (0.1² +
                // 0.05²), which is 0.112.
                return new Vector2(Mathf.Max(across, 0f), Mathf.Max(along, 0f)).magnitude;
            }
            return BoxDistance(q, ext);
        }

        /// <summary>
        /// Signed distance to a box centred at the origin with half-size e. With e = (1,1,1): q =
        /// (0.5,0,0) gives -0.5, and q = (2,2,0) gives 1.414.
        /// </summary>
        private static float BoxDistance(Vector3 q, Vector3 e)
        {
            Vector3 outside = new Vector3(Mathf.Abs(q.x) - e.x, Mathf.Abs(q.y) - e.y, Mathf.Abs(q.z) - e.z);
            if (outside.x <= 0f && outside.y <= 0f && outside.z <= 0f)
            {
                return Mathf.Max(outside.x, Mathf.Max(outside.y, outside.z));
            }
            return Vector3.Max(outside, Vector3.zero).magnitude;
        }

        /// <summary>
        /// Nearest point on the surface of a centred box. Points outside are clamped onto it;
        /// points inside move to the face with the least room.
        /// </summary>
        private static Vector3 BoxClosest(Vector3 q, Vector3 e)
        {
            Vector3 clamped = new Vector3(Mathf.Clamp(q.x, -e.x, e.x), Mathf.Clamp(q.y, -e.y, e.y), Mathf.Clamp(q.z, -e.z, e.z));
            if (clamped == q)
            {
                // For example, e = (1,2,3) and q = (0.5,0,0) give room (0.5,2,3), so x is pushed
                // out to (1,0,0). Mathf.Sign returns 1 for zero, so a point at the centre goes to
                // the positive face.
                Vector3 room = e - new Vector3(Mathf.Abs(q.x), Mathf.Abs(q.y), Mathf.Abs(q.z));
                int axis = room.x <= room.y && room.x <= room.z ? 0 : room.y <= room.z ? 1 : 2;
                clamped[axis] = Mathf.Sign(q[axis]) * e[axis];
            }
            return clamped;
        }

        /// <summary>
        /// Reads pts[0], so the list must not be empty. Measure calls this only after at least one
        /// point was found, and each half of a split holds at least 5% of 300 or more points.
        /// </summary>
        private static Bounds BoundsOf(List<Vector3> pts)
        {
            Bounds all = new Bounds(pts[0], Vector3.zero);
            for (int i = 1; i < pts.Count; i++)
            {
                all.Encapsulate(pts[i]);
            }
            return all;
        }

        private static float Room(Bounds b)
        {
            // Each side is floored at 0.005 so flat boxes still have volume. A 0.2 by 0.2 by 0 box
            // counts as 0.0002.
            Vector3 size = Vector3.Max(b.size, Vector3.one * 0.005f);
            return size.x * size.y * size.z;
        }

        // Splits a point cloud into smaller boxes while a cut saves enough volume.
        private static void Split(List<Vector3> pts, int deep, List<Bounds> into)
        {
            Bounds all = BoundsOf(pts);
            // The recursion stops at the depth limit or when too few points remain, and adds a
            // single box.
            if (deep >= SplitDeep || pts.Count < SplitPoints)
            {
                into.Add(all);
                return;
            }
            // The best value starts at 75% of the whole volume, so a cut must save at least 25% to
            // be chosen.
            float bestRoom = Room(all) * SplitGain;
            int bestAxis = -1;
            float bestCut = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                for (int step = 1; step <= SplitCuts; step++)
                {
                    // With 9 cuts these lie at the minimum plus 0.1 to 0.9 of the span.
                    float cut = all.min[axis] + all.size[axis] * step / (SplitCuts + 1);
                    Bounds low = default(Bounds);
                    Bounds high = default(Bounds);
                    int lowCount = 0;
                    int highCount = 0;
                    foreach (Vector3 p in pts)
                    {
                        if (p[axis] < cut)
                        {
                            // The first point on a side starts that side's box; later points
                            // extend it.
                            if (lowCount++ == 0) low = new Bounds(p, Vector3.zero);
                            else low.Encapsulate(p);
                        }
                        else if (highCount++ == 0)
                        {
                            high = new Bounds(p, Vector3.zero);
                        }
                        else
                        {
                            high.Encapsulate(p);
                        }
                    }
                    // Cuts that leave one side nearly empty are skipped.
                    if (lowCount < pts.Count * SplitLeast || highCount < pts.Count * SplitLeast) continue;
                    // If a side's points stop well short of its slab, that cut is skipped.
                    if (low.size[axis] < SplitFill * (cut - all.min[axis])) continue;
                    if (high.size[axis] < SplitFill * (all.max[axis] - cut)) continue;
                    float room = Room(low) + Room(high);
                    if (room < bestRoom)
                    {
                        bestRoom = room;
                        bestAxis = axis;
                        bestCut = cut;
                    }
                }
            }
            // No cut qualified, so the cloud stays as one box.
            if (bestAxis < 0)
            {
                into.Add(all);
                return;
            }
            var lower = new List<Vector3>();
            var upper = new List<Vector3>();
            // Uses the same strict "less than" test as the scoring loop, so the halves match the
            // boxes that were evaluated.
            foreach (Vector3 p in pts)
            {
                (p[bestAxis] < bestCut ? lower : upper).Add(p);
            }
            // Lower parts are appended before upper parts.
            Split(lower, deep + 1, into);
            Split(upper, deep + 1, into);
        }

        /// <summary>
        /// Appends to the caller's lists without clearing them. Sizes are scaled by the look's
        /// world scale, while rotation is left to the caller, for example taken from Box.
        /// </summary>
        internal void Parts(List<Vector3> centres, List<Vector3> sizes)
        {
            if (_look == null) return;
            Transform t = _look.transform;
            foreach (Bounds part in _parts)
            {
                centres.Add(t.TransformPoint(part.center));
                sizes.Add(Vector3.Scale(part.size, t.lossyScale));
            }
        }

        internal Vector3 Closest(Vector3 world)
        {
            // With no look, the input point is returned unchanged.
            if (_look == null) return world;
            Transform t = _look.transform;
            // With split parts, the result is the closest surface point over all parts, compared
            // in local space.
            if (_parts.Count > 1)
            {
                Vector3 local = t.InverseTransformPoint(world);
                Vector3 best = local;
                float bestDist = 99f;
                foreach (Bounds part in _parts)
                {
                    Vector3 p = BoxClosest(local - part.center, part.extents) + part.center;
                    float dist = (p - local).magnitude;
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = p;
                    }
                }
                return t.TransformPoint(best);
            }
            Vector3 q = t.InverseTransformPoint(world) - _box.center;
            Vector3 ext = _box.extents;
            int axis = ext.x <= ext.y && ext.x <= ext.z ? 0 : ext.y <= ext.z ? 1 : 2;
            float r1 = axis == 0 ? ext.y : ext.x;
            float r2 = axis == 2 ? ext.y : ext.z;
            Vector3 closest;
            if (Mathf.Abs(r1 - r2) < 0.1f * Mathf.Max(r1, r2))
            {
                Vector3 across = q;
                across[axis] = 0f;
                float radius = Mathf.Max(r1, r2);
                float off = across.magnitude;
                // Points beyond the radius are pulled in radially.
                if (off > radius)
                {
                    across *= radius / off;
                }
                closest = across;
                // The axial coordinate is clamped to the end caps.
                closest[axis] = Mathf.Clamp(q[axis], -ext[axis], ext[axis]);
                // For a point inside the cylinder, the side wall and the nearer cap are compared,
                // and the point moves to whichever is closer.
                if (off <= radius && Mathf.Abs(q[axis]) <= ext[axis])
                {
                    if (radius - off < ext[axis] - Mathf.Abs(q[axis]))
                    {
                        // A point on the axis has no radial direction, so it keeps its clamped
                        // position.
                        closest = across.sqrMagnitude > 1e-08f ? across.normalized * radius + Vector3.Scale(q, AxisOnly(axis)) : closest;
                    }
                    else
                    {
                        closest[axis] = Mathf.Sign(q[axis]) * ext[axis];
                    }
                }
            }
            else
            {
                closest = BoxClosest(q, ext);
            }
            return t.TransformPoint(closest + _box.center);
        }

        /// <summary>
        /// Unit vector along one axis; scaling by it keeps only that component.
        /// </summary>
        private static Vector3 AxisOnly(int i)
        {
            Vector3 unit = Vector3.zero;
            unit[i] = 1f;
            return unit;
        }

        internal Vector3 Normal(Vector3 world)
        {
            // Central-difference gradient of Distance along each world axis.
            float step = SlopeStep;
            Vector3 slope = new Vector3(
                Distance(world + Vector3.right * step) - Distance(world - Vector3.right * step),
                Distance(world + Vector3.up * step) - Distance(world - Vector3.up * step),
                Distance(world + Vector3.forward * step) - Distance(world - Vector3.forward * step));
            // A flat field falls back to straight up. With no look, Distance is 99 everywhere, so
            // the result is Vector3.up.
            if (slope.sqrMagnitude <= 1e-10f) return Vector3.up;
            return slope.normalized;
        }

        /// <summary>
        /// Reports the world box and whether it counts as a cylinder. It uses the same round test
        /// as Distance but only when the shape was not split. It returns false with zeroed outputs
        /// when there is no look.
        /// </summary>
        internal bool Box(out Vector3 centre, out Quaternion turn, out Vector3 size, out bool round)
        {
            centre = Vector3.zero;
            turn = Quaternion.identity;
            size = Vector3.zero;
            round = false;
            if (_look == null) return false;
            Transform t = _look.transform;
            centre = t.TransformPoint(_box.center);
            turn = t.rotation;
            size = Vector3.Scale(_box.size, t.lossyScale);
            Vector3 ext = _box.extents;
            int axis = ext.x <= ext.y && ext.x <= ext.z ? 0 : ext.y <= ext.z ? 1 : 2;
            float r1 = axis == 0 ? ext.y : ext.x;
            float r2 = axis == 2 ? ext.y : ext.z;
            round = _parts.Count <= 1 && Mathf.Abs(r1 - r2) < 0.1f * Mathf.Max(r1, r2);
            return true;
        }

        internal void Set(string code)
        {
            // Repeating the current code does nothing.
            if (code == _code) return;
            // An empty code starts leaving instead of removing the look at once. Only when there
            // is no look is everything cleared right away.
            if (code.Length == 0)
            {
                _code = "";
                _leaving = _look != null;
                if (!_leaving)
                {
                    Clear();
                    return;
                }
                // A look lying on the ground captures its current pose as the start of the return,
                // and the blend begins at 1 so it runs down toward the home pose.
                if (_h != null && _h.Hand == "-")
                {
                    _from = true;
                    _fromAt = _look.transform.position;
                    _fromTurn = _look.transform.rotation;
                    _g = 1f;
                }
                // If the piece is not wanted shown, the blend drops to zero, so Back becomes true
                // immediately.
                if (_h != null && _h.Piece != "-" && !LocState.WantsShown(StoryWhere.Piece(_h.Piece)))
                {
                    _g = 0f;
                }
                return;
            }
            // The previous pose is captured before Clear, so a new ground placement can move from
            // where the old look was.
            Vector3 wasAt = Vector3.zero;
            Quaternion wasTurn = Quaternion.identity;
            bool had = _look != null;
            if (had)
            {
                wasAt = _look.transform.position;
                wasTurn = _look.transform.rotation;
            }
            Clear();
            _code = code;
            _h = StoryProps.Held.Of(code);
            VisEquipment vis = GetComponent<VisEquipment>();
            // Without VisEquipment the code and record stay set but no look is made.
            if (vis == null) return;
            bool ground = _h.Hand == "-";
            bool onArm = _h.Hand == "a";
            // The joint is null for ground, the left hand for "l", the right forearm bone for "a",
            // and the right hand otherwise.
            _joint = ground ? null
                : _h.Hand == "l" ? vis.m_leftHand
                : onArm ? BodyClips.SkeletonBone(GetComponent<Character>(), null, "RightForeArm")
                : vis.m_rightHand;
            // A hand pose needs its joint; free and ground items do not.
            if (_joint == null && !_h.Free && !ground) return;
            // Free, sized, ground and arm items use HandLook.Copy; anything else uses
            // HandLook.Make.
            _look = _h.Free || _h.Size > 0f || ground || onArm
                ? HandLook.Copy(_h.Item, _h.Size, _h.Free || ground || onArm)
                : HandLook.Make(_h.Item, _h.Size);
            if (_look == null)
            {
                Story.Log("prop: no look for " + _h.Item);
                return;
            }
            // The look must be measured before posing, because the geometry queries read _box and
            // _parts.
            _box = Measure();
            _own = StoryProps.OwnOf(_h.Item);
            if (ground)
            {
                StoryProps.Nums nums = StoryProps.NumsOf(_own);
                // Without a stored rest pose, the item lies SetAhead in front of the holder,
                // facing the holder's way.
                if (!_h.HasRest)
                {
                    _h.RestAt = transform.position + transform.forward * nums.SetAhead;
                    _h.RestTurn = transform.rotation;
                }
                _from = had;
                _fromAt = wasAt;
                _fromTurn = wasTurn;
                // Thrown items take the flight time from start to rest, falling items take
                // FallFor, and other items take 0, so the glide time is used.
                _for = !_from ? 0f : _h.Thrown ? StoryProps.FlightFor(_fromAt, _h.RestAt) : _h.Fell ? nums.FallFor : 0f;
                _look.transform.SetPositionAndRotation(_from ? _fromAt : _h.RestAt, _from ? _fromTurn : _h.RestTurn);
                _g = 0f;
                // At blend 0 this leaves the look at its start pose, or shrinks it to 0.01 scale
                // when it has no start.
                Place(0f);
                return;
            }
            if (_h.Free)
            {
                if (!_h.HasRest)
                {
                    // Fallback rest pose: 1 unit up and 0.4 forward in the holder's space.
                    _h.RestAt = transform.TransformPoint(new Vector3(0f, 1f, 0.4f));
                    _h.RestTurn = transform.rotation;
                    Story.Log("prop: " + _h.Item + " has no place it lay (its piece not here): it starts before the holder");
                }
                _look.transform.SetPositionAndRotation(_h.RestAt, _h.RestTurn);
                Humanoid holder = GetComponent<Humanoid>();
                _anim = holder != null ? BodyAnimator.For(holder) : null;
                Vector3 facing = transform.forward;
                facing.y = 0f;
                // The holder's facing is flattened onto the ground plane; a near-vertical facing
                // falls back to identity.
                Quaternion level = facing.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(facing) : Quaternion.identity;
                _asLay = Quaternion.Inverse(level) * _h.RestTurn;
                if (_anim != null)
                {
                    _anim.PropRest(true, _h.RestAt, level);
                }
            }
            else if (onArm)
            {
                _wrist = BodyClips.SkeletonBone(GetComponent<Character>(), null, "RightHand");
                Vector3 at;
                Quaternion turn;
                ArmPose(out at, out turn);
                _look.transform.SetPositionAndRotation(at, turn);
            }
            else
            {
                // A hand item is parented to the joint and sits at the local offset.
                _look.transform.SetParent(_joint, false);
                bool copied = _look.transform.childCount > 0 && _look.transform.GetChild(0).name == "look";
                // A copied look, recognised by a first child named "look", is nudged 0.02 up and
                // 0.03 forward inside the hand.
                _inHand = copied ? new Vector3(0f, 0.02f, 0.03f) : Vector3.zero;
                _look.transform.localPosition = _inHand;
                _look.transform.localRotation = Quaternion.identity;
            }
            // Place is called at blend 0 and the hand is hidden right away, before the first
            // LateUpdate.
            Place(0f);
            HideOthers();
        }

        /// <summary>
        /// _joint is the right forearm here. The pose is a fraction along the line from forearm to
        /// hand, lowered by ArmDrop and moved ArmOut away from the body.
        /// </summary>
        private void ArmPose(out Vector3 at, out Quaternion turn)
        {
            StoryProps.Nums nums = StoryProps.NumsOf(_own);
            Vector3 elbow = _joint.position;
            // Without a hand bone, a forearm 0.25 long pointing forward is assumed.
            Vector3 along = _wrist != null ? _wrist.position - elbow : transform.forward * 0.25f;
            float length = along.magnitude;
            if (length < 0.001f)
            {
                along = transform.forward;
                length = 0.25f;
            }
            else
            {
                along /= length;
            }
            // Outward is horizontal, square to the forearm, and points away from the body's root.
            // It falls back to the holder's right.
            Vector3 outward = Vector3.ProjectOnPlane(elbow - transform.position, along);
            outward.y = 0f;
            outward = outward.sqrMagnitude > 1e-06f ? outward.normalized : transform.right;
            at = elbow + along * (length * nums.ArmAlong) + Vector3.down * nums.ArmDrop + outward * nums.ArmOut;
            Vector3 flat = along;
            flat.y = 0f;
            if (flat.sqrMagnitude < 1e-06f)
            {
                flat = transform.forward;
            }
            // The item faces the forearm's flat direction, then turns by the item's own Euler
            // offsets.
            turn = Quaternion.LookRotation(flat.normalized, Vector3.up) * Quaternion.Euler(nums.ArmRx, nums.ArmRy, nums.ArmRz);
        }

        // Bounds of the look in its own space; readable meshes are also split into parts.
        private Bounds Measure()
        {
            Bounds all = default(Bounds);
            bool any = false;
            var points = new List<Vector3>();
            bool readable = true;
            foreach (MeshFilter filter in _look.GetComponentsInChildren<MeshFilter>())
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null) continue;
                Bounds meshBounds = mesh.bounds;
                // A mesh that cannot be read contributes the 8 corners of its bounds instead of
                // its vertices.
                Vector3[] verts = mesh.isReadable ? mesh.vertices : new Vector3[8];
                if (!mesh.isReadable)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        verts[i] = meshBounds.center + Vector3.Scale(meshBounds.extents,
                            new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    }
                }
                foreach (Vector3 v in verts)
                {
                    // Every point is brought into the look's local space, so all boxes share one
                    // frame.
                    Vector3 local = _look.transform.InverseTransformPoint(filter.transform.TransformPoint(v));
                    if (any)
                    {
                        all.Encapsulate(local);
                    }
                    else
                    {
                        all = new Bounds(local, Vector3.zero);
                        any = true;
                    }
                    points.Add(local);
                }
                if (!mesh.isReadable)
                {
                    readable = false;
                }
            }
            _parts.Clear();
            // One unreadable mesh is enough to stop splitting, leaving a single box. With no mesh
            // at all, the box is zero at the origin and there are no parts.
            if (any && readable)
            {
                Split(points, 0, _parts);
            }
            else if (any)
            {
                _parts.Add(all);
            }
            return all;
        }

        private void LateUpdate()
        {
            if (_look == null) return;
            // The rate is one over the duration, with a floor of 0.05 s. With a duration of 2 s
            // and a 0.02 s frame, the blend moves 0.01 per frame.
            _g = Mathf.MoveTowards(_g, _leaving ? 0f : 1f,
                Time.deltaTime / Mathf.Max(0.05f, _leaving || _for <= 0f ? StoryProps.Glide : _for));
            // Smoothstep easing: a blend of 0.25 gives 0.156, and 0.5 gives 0.5.
            Place(_g * _g * (3f - 2f * _g));
            // Runs every frame so that objects added to the hand later are hidden too.
            HideOthers();
        }

        private void Place(float k)
        {
            Transform t = _look.transform;
            // A ground look that is leaving moves from the home pose at k = 0 toward the captured
            // pose at k = 1. Because the blend falls, it travels toward home. Without a home pose
            // it shrinks instead. Leaving items that are not on the ground fall through to their
            // normal case, where a falling k takes them back toward rest or shrinks them.
            if (_h.Hand == "-" && _leaving)
            {
                if (_h.HasHome)
                {
                    t.SetPositionAndRotation(Vector3.Lerp(_h.HomeAt, _fromAt, k), Quaternion.Slerp(_h.HomeTurn, _fromTurn, k));
                    return;
                }
                t.localScale = Vector3.one * Mathf.Max(0.01f, k);
                return;
            }
            if (_h.Hand == "-" && _from && _h.Thrown)
            {
                // Thrown and fallen paths use the raw blend, not the eased one.
                float s = _g;
                Vector3 at = Vector3.Lerp(_fromAt, _h.RestAt, s);
                // The arc height is 4s(1-s) times the horizontal distance times ThrowArc, so it
                // peaks at s = 0.5 at a quarter of distance × ThrowArc. The spin is a whole number
                // of turns about local x.
                at.y += 4f * s * (1f - s) * Utils.DistanceXZ(_fromAt, _h.RestAt) * StoryProps.ThrowArc;
                t.SetPositionAndRotation(at, Quaternion.Slerp(_fromTurn, _h.RestTurn, s)
                    * Quaternion.AngleAxis(360f * Mathf.Round(StoryProps.ThrowTurns) * s, Vector3.right));
                return;
            }
            if (_h.Hand == "-" && _from && _h.Fell)
            {
                float s = _g;
                Vector3 at = Vector3.Lerp(_fromAt, _h.RestAt, s);
                // Height follows s², so the drop speeds up as it goes, and the tilt peaks halfway
                // through the fall.
                at.y = Mathf.Lerp(_fromAt.y, _h.RestAt.y, s * s);
                t.SetPositionAndRotation(at, Quaternion.Slerp(_fromTurn, _h.RestTurn, s)
                    * Quaternion.AngleAxis(Mathf.Sin(s * Mathf.PI) * StoryProps.NumsOf(_own).FallTilt, Vector3.right));
                return;
            }
            if (_h.Hand == "-")
            {
                if (_from)
                {
                    // A plain ground item glides from its captured start to rest; without a start
                    // it grows in place.
                    t.SetPositionAndRotation(Vector3.Lerp(_fromAt, _h.RestAt, k), Quaternion.Slerp(_fromTurn, _h.RestTurn, k));
                    return;
                }
                t.localScale = Vector3.one * Mathf.Max(0.01f, k);
                return;
            }
            if (_h.Hand == "a")
            {
                Vector3 armAt;
                Quaternion armTurn;
                ArmPose(out armAt, out armTurn);
                if (_h.HasRest)
                {
                    // The arm item glides from its rest pose to the arm pose; without a rest pose
                    // it grows at the arm.
                    t.SetPositionAndRotation(Vector3.Lerp(_h.RestAt, armAt, k), Quaternion.Slerp(_h.RestTurn, armTurn, k));
                    return;
                }
                t.SetPositionAndRotation(armAt, armTurn);
                t.localScale = Vector3.one * Mathf.Max(0.01f, k);
                return;
            }
            if (_h.Free)
            {
                Vector3 at = _h.RestAt;
                Quaternion turn = _h.RestTurn;
                if (_anim != null)
                {
                    _anim.PropAt(out at, out turn);
                    // For square items the stored rest offset fades to identity as PropHeld rises;
                    // other items keep it throughout.
                    turn *= _h.Square ? Quaternion.Slerp(_asLay, Quaternion.identity, _anim.PropHeld()) : _asLay;
                }
                t.SetPositionAndRotation(Vector3.Lerp(_h.RestAt, at, k), Quaternion.Slerp(_h.RestTurn, turn, k));
                return;
            }
            if (_h.HasRest)
            {
                // The pose is set in world space even though the look is parented to the joint,
                // blending from rest to the in-hand offset.
                t.SetPositionAndRotation(Vector3.Lerp(_h.RestAt, _joint.TransformPoint(_inHand), k), Quaternion.Slerp(_h.RestTurn, _joint.rotation, k));
                return;
            }
            t.localScale = Vector3.one * Mathf.Max(0.01f, k);
        }

        private void HideOthers()
        {
            // Ground and arm items leave the hands alone. Free items hide both hands, and a hand
            // item hides only its own joint.
            if (_h.Hand == "-" || _h.Hand == "a") return;
            VisEquipment vis = _h.Free ? GetComponent<VisEquipment>() : null;
            if (vis != null)
            {
                Empty(vis.m_leftHand);
                Empty(vis.m_rightHand);
                return;
            }
            Empty(_joint);
        }

        private void Empty(Transform joint)
        {
            if (joint == null) return;
            for (int i = 0; i < joint.childCount; i++)
            {
                GameObject child = joint.GetChild(i).gameObject;
                // The look itself and children that are already off are skipped, so Clear only
                // switches back on what was hidden here.
                if (child != _look && child.activeSelf)
                {
                    child.SetActive(false);
                    _hid.Add(child);
                }
            }
        }

        /// <summary>
        /// Destroys the look, restores hidden objects, releases the animator's prop rest, and
        /// resets the blend and record state so the next Set starts clean.
        /// </summary>
        internal void Clear()
        {
            if (_look != null)
            {
                Destroy(_look);
            }
            _look = null;
            foreach (GameObject hidden in _hid)
            {
                if (hidden != null) hidden.SetActive(true);
            }
            _hid.Clear();
            _joint = null;
            if (_anim != null)
            {
                _anim.PropRest(false, Vector3.zero, Quaternion.identity);
            }
            _anim = null;
            _h = null;
            _g = 0f;
            _leaving = false;
            _code = "";
            _from = false;
            _wrist = null;
            _own = null;
            _for = 0f;
        }

        private void OnDestroy()
        {
            Clear();
            _bodies.Remove(_body);
        }

        private void Awake()
        {
            // Registers this view under the body's instance id; a later view on the same body
            // would replace it.
            _body = gameObject.GetInstanceID();
            _bodies[_body] = this;
        }

        /// <summary>
        /// True when a view is registered for this body.
        /// </summary>
        internal static bool On(GameObject body)
        {
            return body != null && _bodies.ContainsKey(body.GetInstanceID());
        }

        /// <summary>
        /// Null for a null body or a body without a registered view.
        /// </summary>
        internal static StoryPropView Of(GameObject body)
        {
            StoryPropView view;
            if (body == null || !_bodies.TryGetValue(body.GetInstanceID(), out view)) return null;
            return view;
        }
    }
}
