// NpcFall — what happens to a man when he goes down.
//
//   being struck   he stands, bends at the waist and braces for a moment.
//   going down     he slides his feet under him, lands on his knees, then over onto the ground.
//   down           he lies on his side, curled up, or on his back, his arms flung or over his chest.
//   rising         he was down for a while: he manages to his feet.
//
// The pose is written in LateUpdate on top of whatever the animator set that frame, and nothing
// is written for a man on his feet or far from the camera.
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal sealed class NpcFall : MonoBehaviour
    {
        internal enum Way { Side, Curl, Back }
        internal static float Stagger = 0.35f;      // seconds of bracing on the feet before a fall
        internal static float Knees = 0.55f;        // seconds sliding the feet under him
        internal static float Collapse = 0.7f;      // seconds from his knees to the ground
        internal static float UpKneel = 0.8f;
        internal static float UpStand = 0.7f;
        internal static float KneelHips = 0.55f;    // hips above the root while kneeling, metres
        internal static float SideHips = 0.20f;
        internal static float BackHips = 0.13f;
        internal static float Seen = 90f;           // metres from the camera; further off nothing is posed
        internal static float RiseEvery = 9f;
        internal static float RiseFor = 2.6f;
        internal static float KneeUp = 55f;
        internal static float SlopeMax = 40f;

        NpcActor _a;
        Animator _anim;
        bool _looked, _seen, _down;
        Transform _hips, _spine1, _spine2, _neck, _head;
        Transform _lUp, _lLeg, _lFoot, _rUp, _rLeg, _rFoot;
        Transform _lArm, _lFore, _lHand, _rArm, _rFore, _rHand;
        internal bool Busy;
        float _since = -100f, _upSince = -100f;
        float _side = 1f, _pace = 1f, _knee = 55f, _legOut = 14f, _turnHead = 30f;
        float _roll, _curl;

        void Awake() { _a = GetComponent<NpcActor>(); }

        // Every bone the pose may move.
        void Bones()
        {
            _looked = true;
            Transform r = _anim.transform;
            _hips = B(r, "Hips");
            _spine1 = B(r, "Spine1"); _spine2 = B(r, "Spine2"); _neck = B(r, "Neck"); _head = B(r, "Head");
            _lUp = B(r, "LeftUpLeg"); _lLeg = B(r, "LeftLeg"); _lFoot = B(r, "LeftFoot");
            _rUp = B(r, "RightUpLeg"); _rLeg = B(r, "RightLeg"); _rFoot = B(r, "RightFoot");
            _lArm = B(r, "LeftArm"); _lFore = B(r, "LeftForeArm"); _lHand = B(r, "LeftHand");
            _rArm = B(r, "RightArm"); _rFore = B(r, "RightForeArm"); _rHand = B(r, "RightHand");
            _all = new[] { _hips, _spine1, _spine2, _neck, _head, _lUp, _lLeg, _lFoot, _rUp, _rLeg,
                           _rFoot, _lArm, _lFore, _lHand, _rArm, _rFore, _rHand };
            _base = new Quaternion[_all.Length];
            _wrote = false;
        }

        Transform[] _all;
        Quaternion[] _base;
        Vector3 _baseHips;
        Quaternion _mine;
        bool _wrote;

        // The pose is added onto the animator's pose, never onto last frame's pose. If the hips
        // still hold exactly what we set, nothing wrote on top, so the stored base is put back;
        // otherwise what the bones hold now is the new base.
        void FromGame()
        {
            // When the hips still hold the rotation written last frame, the animator wrote nothing
            // on top, so the stored base is put back. Without this, each frame's pose would be
            // added onto the last one.
            if (_wrote && _hips.localRotation == _mine)
            {
                for (int i = 0; i < _all.Length; i++)
                    if (_all[i] != null) _all[i].localRotation = _base[i];
                _hips.localPosition = _baseHips;
                return;
            }
            for (int i = 0; i < _all.Length; i++)
                if (_all[i] != null) _base[i] = _all[i].localRotation;
            _baseHips = _hips.localPosition;
        }

        Transform B(Transform r, string name) { return BodyClips.SkeletonBone(this, r, name); }

        void Posing()
        {
            Busy = false;
            if (_a == null || _a.Zdo == null) return;
            bool sleep = NpcVitals.IsDown(_a);
            // Entering down is sudden, which is what makes being hit read as being hit; getting
            // up is blended through.
            if (!_seen) { _seen = true; _down = sleep; if (sleep) Roll(); }
            else if (sleep != _down)
            {
                _down = sleep;
                // _groundAt is reset so Ground samples again at once, and does not keep the slope
                // from where he fell last time.
                if (sleep) { _since = Time.time; _groundAt = -100f; Roll(); }   // fresh slope at the spot he fell
                else _upSince = Time.time;
            }
            // Every phase time is divided by _pace. With _pace 1.25 the whole fall takes a quarter
            // longer, and with 0.85 it runs faster.
            float t = (Time.time - _since) / _pace;
            float since = Time.time - _upSince;
            // After UpKneel + UpStand seconds of being up (1.5 s by default), posing stops. His
            // hands are given back here, since the rising blend may have ended above the 0.6
            // threshold.
            if (!sleep && since > UpKneel + UpStand)
            {
                // Clearing _wrote makes the next FromGame take the bones as they stand for a fresh
                // base, instead of putting back a stale one.
                _wrote = false;
                if (_hid.Count > 0) HideHands(false);
                return;
            }
            Camera c = Camera.main;
            if (c != null && (c.transform.position - transform.position).sqrMagnitude > Seen * Seen)
            {
                // Same here: while he is out of range the animator owns the bones, so the old base
                // must not be restored when he comes back into view.
                _wrote = false;
                return;
            }
            if (_anim == null) _anim = GetComponentInChildren<Animator>();
            if (_anim == null) return;
            if (!_looked || NpcGait.Stale(_hips, _anim))
                Bones();
            if (_hips == null) return;

            float stag, kneel, lie, crumple = 0f;
            if (sleep)
            {
                // Stag climbs over the first half of Stagger and then fades over a full Stagger.
                // With 0.35: it peaks at t = 0.175 and is gone by t = 0.525.
                stag = Mathf.Clamp01(t / (Stagger * 0.5f)) * (1f - Smooth((t - Stagger * 0.5f) / Stagger));
                // Kneeling starts where stag peaks. With the defaults it starts at 0.175 and is
                // full at 0.725.
                kneel = Smooth((t - Stagger * 0.5f) / Knees);
                // The collapse overlaps the last fifth of kneeling. With the defaults it starts at
                // 0.175 + 0.44 = 0.615 and ends at 1.315.
                float f = Mathf.Clamp01((t - Stagger * 0.5f - Knees * 0.8f) / Collapse);
                lie = f * f * (3f - 2f * f);
                // He folds as he goes over and bounces when he meets the ground.
                crumple = Mathf.Sin(Mathf.PI * f) * (1f - 0.5f * f);
                // For 0.3 s after the collapse ends, lie dips by up to 0.06. This is the bounce on
                // impact.
                lie += Bounce(t - Stagger * 0.5f - Knees * 0.8f - Collapse);
            }
            else { stag = 0f; lie = 1f - Smooth(since / UpKneel); kneel = 1f - Smooth((since - UpKneel * 0.6f) / UpStand); }
            Busy = true;
            // What his hands hold goes once he is lying, and comes back as he gets up.
            if (lie > 0.6f) HideHands(true); else if (_hid.Count > 0) HideHands(false);
            FromGame();
            TakeKnees();
            Pose(WayOf(_a), stag, kneel, lie, crumple, sleep ? t : 0f);
            // Read after the pose is written. FromGame compares against this to tell whether the
            // animator touched the hips.
            _mine = _hips.localRotation;
            _wrote = true;
        }

        void Pose(Way way, float stag, float kneel, float lie, float crumple, float t)
        {
            // The ground is only sampled once he has begun to lie. While he is on his feet, _gn is
            // left as it was.
            if (lie > 0.001f) Ground();
            // The body turns to the ground under him as he lies down.
            Quaternion frame = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, _gn), Mathf.Clamp01(lie));
            _hips.rotation = frame * _hips.rotation;
            Quaternion b = frame * transform.rotation;
            float side = _side;
            float backLean = way == Way.Back ? -90f : _roll * 0.6f;
            float roll = way == Way.Back ? _roll : side * (90f - Mathf.Abs(_roll) * 0.5f);
            // Lying on his side, he stirs every so often as if to rise, and settles again.
            float rise = 0f, g = 0f;
            if (way == Way.Side && lie >= 0.99f)
            {
                // Each man stirs on his own period, between RiseEvery and RiseEvery + 2.8 s. With
                // the default 9: an id whose hash ends in 7 stirs every 11.8 s.
                g = RiseEvery + (_a.Id.GetStableHashCode() & 7) * 0.4f;
                // The first stir comes no sooner than 3 s after the fall starts.
                float rt = Mathf.Repeat(t - 3f, g);
                if (t > 3f && rt < RiseFor) rise = Mathf.Sin(rt / RiseFor * Mathf.PI);
            }
            float tip = -12f * stag + 15f * kneel * (1f - lie) + backLean * lie;
            // While stirring, the roll eases by up to 35% and a small fast tremor is added.
            float rl = roll * lie * (1f - 0.35f * rise) + Mathf.Sin(t * 31f) * 1.5f * rise;
            float foot = _hips.position.y - transform.position.y;
            float down = way == Way.Back ? BackHips : SideHips;
            // Hip height: from where the animator has it, to kneeling, to lying on the ground.
            float hipsTo = Mathf.Lerp(foot, KneelHips, kneel * (1f - lie));
            // Rise lifts the hips by up to 0.12 m as he stirs.
            hipsTo = Mathf.Lerp(hipsTo, down + 0.12f * rise, lie);
            Turn(_hips, b, tip, 0f, rl);
            Vector3 hp = _hips.position;
            hp.y = transform.position.y + hipsTo;
            // The lying height follows the sampled slope plane, not the root's height, so on a
            // hillside he rests on the ground.
            if (lie > 0.001f) hp.y = Mathf.Lerp(hp.y, GroundY(hp) + hipsTo, Mathf.Clamp01(lie));
            _hips.position = hp;
            Quaternion basis = b * Quaternion.Euler(tip, 0f, rl);

            float share = kneel * (1f - lie);
            if (share > 0.001f)
            {
                Leg(_lUp, _lLeg, _lFoot, _kUpL, _kLegL, basis, -1f, -82f, -6f, 88f, 6f, share);
                Leg(_rUp, _rLeg, _rFoot, _kUpR, _kLegR, basis, 1f, -82f, 6f, 88f, 6f, share);
            }
            if (lie > 0.001f)
            {
                if (way == Way.Back)
                {
                    // On his back, one leg is bent up by _knee and follows the roll; the other
                    // lies almost flat and a little out.
                    float s = side > 0f ? 1f : -1f;               // this leg along the roll
                    float o = -s;                                // the other, a little out
                    LegOf(s, basis, -_knee, s * 15f, Mathf.Clamp(2f * (90f - _knee), 0f, 110f), 14f, lie);
                    LegOf(o, basis, -90f + _legOut * 0.6f, o * 90f, 6f, 10f, lie);
                }
                else
                {
                    // How far the legs are drawn up: a curl all the way, a side a little less.
                    float y = Mathf.Clamp01((way == Way.Curl ? 1f : 0.6f) + _curl);
                    Leg(_lUp, _lLeg, _lFoot, _kUpL, _kLegL, basis, -1f, Mathf.Lerp(-80f, -15f, y), -4f,
                        Mathf.Lerp(15f, 95f, y), 5f, lie);
                    Leg(_rUp, _rLeg, _rFoot, _kUpR, _kLegR, basis, 1f, Mathf.Lerp(-80f, -30f, y), 4f,
                        Mathf.Lerp(15f, 70f, y), 5f, lie);
                }
            }

            float wave = Mathf.Sin(Time.time * 2f * Mathf.PI / (way == Way.Back ? 3.6f : 2.1f))
                       * (way == Way.Back ? 1.4f : 2.6f) * lie;
            if (way == Way.Back)
            {
                Turn(_spine2, basis, wave, 0f, 0f);
                Turn(_head, basis, -6f * lie, _turnHead * lie, 0f);
            }
            else
            {
                // How far the chest and head curl over.
                float y = Mathf.Clamp01((way == Way.Curl ? 1f : 0.7f) + _curl);
                Turn(_spine1, basis, (16f * y - 14f * rise) * lie, 0f, 0f);
                Turn(_spine2, basis, (12f * y + wave) * lie - 6f * rise, 0f, 0f);
                Turn(_neck, basis, 8f * y * lie - 10f * rise, 0f, 0f);
                Turn(_head, basis, 10f * y * lie - 18f * rise, 0f, 0f);
            }
            if (stag > 0.001f)
            {
                Turn(_spine2, basis, -10f * stag, 0f, 0f);
                Turn(_head, basis, -16f * stag, 0f, 0f);
            }
            if (crumple > 0.001f)
            {
                Turn(_spine1, basis, 16f * crumple, 0f, side * 6f * crumple);
                Turn(_spine2, basis, 12f * crumple, 0f, 0f);
                Turn(_head, basis, -14f * crumple, 0f, 0f);
            }

            // On his back the arms are aimed this way only while standing or kneeling. Once lying,
            // Chest or Flung sets them.
            float arms = way == Way.Back ? Mathf.Max(kneel * (1f - lie), stag) : Mathf.Max(kneel, lie);
            if (arms > 0.001f)
            {
                Aim(_rArm, _rFore, basis, -55f, 18f, arms);
                Aim(_rFore, _rHand, basis, -2f, -95f, arms);
                Aim(_lArm, _lFore, basis, -40f + 25f * rise, -8f, arms);
                Aim(_lFore, _lHand, basis, -35f + 30f * rise, 25f, arms);
            }
            if (crumple > 0.001f)
            {
                // Braced against the fall as they go over.
                Aim(_lArm, _lFore, basis, -30f, -40f - (side < 0f ? 25f : 0f), crumple);
                Aim(_lFore, _lHand, basis, -35f, -25f, crumple);
                Aim(_rArm, _rFore, basis, -30f, 40f + (side > 0f ? 25f : 0f), crumple);
                Aim(_rFore, _rHand, basis, -35f, 25f, crumple);
            }
            if (way == Way.Back && lie > 0.001f)
            {
                // Flung out to the sides, or crossed over his chest.
                if (_chest == -1) Chest(_lArm, _lFore, _lHand, basis, -1f, lie);
                else Flung(_lArm, _lFore, _lHand, basis, -1f, _armOut, _bend, lie);
                if (_chest == 1) Chest(_rArm, _rFore, _rHand, basis, 1f, lie);
                else Flung(_rArm, _rFore, _rHand, basis, 1f, _armOut2, _bend2, lie);
            }
        }

        float _armOut, _armOut2, _bend, _bend2;
        int _chest;                                   // -1/1/0: that arm crossed left/right/out

        // Each arm thrown to its side at its own height, the elbow bent a little.
        static void Flung(Transform arm, Transform fore, Transform hand, Quaternion frame, float s,
                          float up, float bend, float share)
        {
            Aim(arm, fore, frame, up, s * 97f, share);
            Aim(fore, hand, frame, Mathf.Clamp(up + bend, -80f, 75f), s * 100f, share);
        }

        // The arm brought over the chest.
        static void Chest(Transform arm, Transform fore, Transform hand, Quaternion frame, float s,
                          float share)
        {
            Aim(arm, fore, frame, -72f, s * 105f, share);
            Aim(fore, hand, frame, 18f, -s * 82f, share);
        }

        void TakeKnees()
        {
            KneeOf(_lUp, _lLeg, ref _kUpL);
            KneeOf(_lLeg, _lFoot, ref _kLegL);
            KneeOf(_rUp, _rLeg, ref _kUpR);
            KneeOf(_rLeg, _rFoot, ref _kLegR);
        }

        Vector3 _kUpL = Vector3.forward, _kLegL = Vector3.forward, _kUpR = Vector3.forward, _kLegR = Vector3.forward;

        // Where each joint's knee points, read in the bone's own space while the leg hangs roughly
        // down; otherwise the last reading is kept.
        void KneeOf(Transform bone, Transform next, ref Vector3 k)
        {
            if (bone == null || next == null) return;
            Vector3 line = next.position - bone.position;
            // A knee direction is only read while the segment hangs within 40° of straight down.
            // In a bent or lying pose the reading would be meaningless, so the last good one is
            // kept.
            if (line.sqrMagnitude < 1e-06f || Vector3.Angle(line, -transform.up) > 40f) return;
            Vector3 o = Vector3.ProjectOnPlane(transform.forward, line);
            if (o.sqrMagnitude < 1e-06f) return;
            // The direction is stored in the bone's own space so that it turns with the bone.
            k = Quaternion.Inverse(bone.rotation) * o.normalized;
        }

        // A leg set about the pose's own axis, swung to its own side.
        void LegOf(float s, Quaternion frame, float up, float aside, float bend, float outward,
                   float share)
        {
            if (s > 0f)
                Leg(_rUp, _rLeg, _rFoot, _kUpR, _kLegR, frame, 1f, up, aside, bend, outward, share);
            else
                Leg(_lUp, _lLeg, _lFoot, _kUpL, _kLegL, frame, -1f, up, aside, bend, outward, share);
        }

        // A leg bent about itself: the thigh along thUp/thAside in the pose's frame, the shin
        // folded by `bend`, the knee turned outward.
        static void Leg(Transform up, Transform leg, Transform foot, Vector3 kUp, Vector3 kLeg,
                        Quaternion frame, float s, float thUp, float thAside, float bend,
                        float outward, float share)
        {
            if (up == null || leg == null || foot == null || share <= 0f) return;
            Vector3 t = (frame * BodyClips.Pointing(thUp, thAside)).normalized;
            Vector3 fwd = frame * Vector3.right;
            Vector3 o = Vector3.Cross(t, fwd);
            // When the thigh points along the frame's right axis the cross product vanishes, so
            // forward is used instead.
            if (o.sqrMagnitude < 1e-4f) o = frame * Vector3.forward;
            o = (Quaternion.AngleAxis(-s * outward, t) * o.normalized).normalized;
            float a = bend * Mathf.Deg2Rad;            // the fold carries the foot forward
            Vector3 d = (t * Mathf.Cos(a) - o * Mathf.Sin(a)).normalized;
            Vector3 e = (o * Mathf.Cos(a) + t * Mathf.Sin(a)).normalized;
            Set(up, leg, kUp, t, o, share);
            Set(leg, foot, kLeg, d, e, share);
        }

        // Turns the bone so that its line points along `dir` and its knee along `front`.
        static void Set(Transform bone, Transform next, Vector3 kLocal, Vector3 dir, Vector3 front,
                        float share)
        {
            Vector3 na = next.localPosition;
            // The joint is only turned when the next bone is its direct child with a non-zero
            // offset, because na is read as the bone's own axis.
            if (na.sqrMagnitude < 1e-08f || next.parent != bone) return;
            na.Normalize();
            Vector3 free = Vector3.ProjectOnPlane(kLocal, na);
            if (free.sqrMagnitude < 1e-06f) return;
            // This maps the bone's rest axis and knee onto dir and front.
            Quaternion turn = Quaternion.LookRotation(dir, front)
                            * Quaternion.Inverse(Quaternion.LookRotation(na, free.normalized));
            bone.rotation = Quaternion.Slerp(bone.rotation, turn, share);
        }

        // The ground under the man, sampled at his feet and 0.8 m to each side, at most every two
        // seconds, with its slope capped at SlopeMax.
        float _groundAt = -100f;
        Vector3 _gn = Vector3.up, _gp;

        static int _mask;

        void Ground()
        {
            // The ground is sampled at most every 2 s.
            if (Time.time - _groundAt < 2f) return;
            _groundAt = Time.time;
            // A mask of 0 marks it as not yet looked up. It is resolved once and shared by every
            // man.
            if (_mask == 0) _mask = LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "terrain" });
            Vector3 p = transform.position;
            Vector3 fw = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            fw = fw.sqrMagnitude > 1e-4f ? fw.normalized : Vector3.forward;
            Vector3 sd = Vector3.Cross(Vector3.up, fw);
            _gn = Vector3.up;
            // Hit fills _gp with the feet position even when it misses, so GroundY still has a
            // level to work from.
            if (!Hit(p, out _gp)) return;
            Vector3 a, b, c, d;
            if (!Hit(p + fw * 0.8f, out a) || !Hit(p - fw * 0.8f, out b)
                || !Hit(p + sd * 0.8f, out c) || !Hit(p - sd * 0.8f, out d)) return;
            // The normal is the cross of the two diagonals, forward–back and side–side. If any of
            // the four probes misses, the ground is taken as flat.
            Vector3 n = Vector3.Cross(a - b, c - d);
            if (n.sqrMagnitude < 1e-6f) return;
            n.Normalize();
            // The normal is turned to face up, whatever order the diagonals came in.
            if (n.y < 0f) n = -n;
            // A 50° slope is flattened to 40°, tilted the same way.
            if (Vector3.Angle(Vector3.up, n) > SlopeMax) n = Vector3.RotateTowards(Vector3.up, n, SlopeMax * Mathf.Deg2Rad, 0f);
            _gn = n;
        }

        static bool Hit(Vector3 at, out Vector3 p)
        {
            RaycastHit h;
            if (Physics.Raycast(at + Vector3.up * 1.2f, Vector3.down, out h, 3f, _mask)) { p = h.point; return true; }
            p = at;
            return false;
        }

        float GroundY(Vector3 at)
        {
            // Below 0.2 the division would blow up. Given the cap, this only matters if SlopeMax
            // is raised.
            if (_gn.y < 0.2f) return _gp.y;            // a wall: keep the level, do not invent one
            // This is the height of the sloped plane through _gp at (x, z). On flat ground (_gn =
            // up) it is just _gp.y.
            return _gp.y - (_gn.x * (at.x - _gp.x) + _gn.z * (at.z - _gp.z)) / _gn.y;
        }

        // A brave man or one defending or hunting turns onto his side, a timid or stooped one goes
        // down onto his back, most curl up.
        internal static Way WayOf(NpcActor a)
        {
            if (a == null) return Way.Curl;
            NpcPersona p = NpcPersona.Of(a);
            string manner = NpcNature.Manner(a);
            if (p.Bravery >= 0.6f || manner == "defend" || manner == "hunt") return Way.Side;
            if (p.Bravery < 0.35f || p.Stoop > 0.3f) return Way.Back;
            return Way.Curl;
        }

        void Roll()
        {
            // The seed changes every 10 s of world time. A man downed twice in the same 10 s falls
            // the same way; later falls differ.
            int seed = (_a.Zdo != null ? (int)NpcKit.Seed(_a.Zdo) : _a.Id.GetStableHashCode())
                     ^ (int)(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() / 10d : Time.time / 10f);
            System.Random r = new System.Random(seed);
            _side = r.NextDouble() < 0.5 ? 1f : -1f;
            _pace = R(r, 0.85f, 1.25f);   // each man folds up on his own schedule
            // One fall in five raises the knee to 84°. Otherwise it is KneeUp from -15° to +17°,
            // 40° to 72° by default.
            _knee = r.NextDouble() < 0.2 ? 84f : R(r, KneeUp - 15f, KneeUp + 17f);
            _legOut = R(r, 4f, 24f);
            _roll = R(r, -14f, 14f);
            _curl = R(r, -0.25f, 0.2f);
            // His head is mostly turned to the side he went over.
            _turnHead = R(r, 12f, 42f) * (r.NextDouble() < 0.8 ? _side : -_side);
            _armOut = R(r, -65f, 12f);
            _armOut2 = R(r, -65f, 12f);
            _bend = R(r, 10f, 70f);
            _bend2 = R(r, 10f, 70f);
            double c = r.NextDouble();
            // The arms are both flung 35% of the time, with the right over the chest 32.5% and the
            // left 32.5%.
            _chest = c < 0.35 ? 0 : c < 0.675 ? 1 : -1;
        }

        static float R(System.Random r, float a, float b) { return a + (float)r.NextDouble() * (b - a); }

        // What his hands hold while he is down.
        void HideHands(bool hide)
        {
            if (!hide)
            {
                for (int i = 0; i < _hid.Count; i++) if (_hid[i] != null) _hid[i].SetActive(true);
                _hid.Clear();
                return;
            }
            if (_ve == null) _ve = GetComponent<VisEquipment>();
            if (_ve == null) return;
            HideUnder(_ve.m_rightHand);
            HideUnder(_ve.m_leftHand);
        }

        void HideUnder(Transform t)
        {
            if (t == null) return;
            for (int i = 0; i < t.childCount; i++)
            {
                GameObject c = t.GetChild(i).gameObject;
                // Only what was shown is hidden and recorded, so things that were already hidden
                // stay hidden when he rises.
                if (c.activeSelf) { c.SetActive(false); _hid.Add(c); }
            }
        }

        readonly List<GameObject> _hid = new List<GameObject>();
        VisEquipment _ve;

        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // A short dip as he meets the ground.
        static float Bounce(float x)
        {
            if (x <= 0f || x > 0.3f) return 0f;
            return -0.06f * Mathf.Sin(x / 0.3f * Mathf.PI);
        }

        // Rotates the bone by the given angles, taken in the frame's axes.
        static void Turn(Transform bone, Quaternion frame, float x, float y, float z)
        {
            // Negligible angles are skipped so the bone is left untouched.
            if (bone == null || (Mathf.Abs(x) < 0.01f && Mathf.Abs(y) < 0.01f && Mathf.Abs(z) < 0.01f)) return;
            bone.rotation = frame * Quaternion.Euler(x, y, z) * Quaternion.Inverse(frame) * bone.rotation;
        }

        // Points the bone toward the direction up/aside in the frame, blended by share.
        static void Aim(Transform bone, Transform next, Quaternion frame, float up, float aside, float share)
        {
            if (bone == null || next == null || share <= 0f) return;
            Vector3 line = next.position - bone.position;
            if (line.sqrMagnitude < 1e-06f) return;
            Vector3 to = frame * BodyClips.Pointing(up, aside);
            Vector3 hang = frame * Vector3.down;
            // The bone's line is first laid along the frame's down, then swung from there to the
            // target. This keeps the twist consistent within the frame.
            Quaternion aimed = Quaternion.FromToRotation(hang, to) * Quaternion.FromToRotation(line, hang) * bone.rotation;
            bone.rotation = Quaternion.Slerp(bone.rotation, aimed, Mathf.Clamp01(share));
        }

        internal void Pose()
        {
            Posing();
            // Called after posing, so it sees this frame's Busy.
            NpcCloth.Hold(gameObject, this, Busy);
        }
    }
}
