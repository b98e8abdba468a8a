using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex {
    // A villager sat at a table, chewing his way through a dish held in his
    // right hand.
    //
    // The dish is carried in the ZDO the villager already carries, and is
    // read from it once a half-second rather than every frame.
    internal sealed class NpcEat : MonoBehaviour {
        internal static readonly int KEat = "RavenWatch_npcEat".GetStableHashCode();

        // The bite: raising the hand, chewing, and lowering it, in seconds.
        internal static float Up = 1.4f;
        internal static float Chew = 2.2f;
        internal static float Down = 1.2f;
        // Between bites, a beat apiece.
        internal static float RestMin = 3.5f;
        internal static float RestMax = 7f;
        // How far down he tips his head to put his mouth where the hand is.
        internal static float HeadBow = 7f;
        // Where the mouth is in his frame, a little in front of his head.
        internal static float MouthAhead = 0.22f;
        internal static float MouthDown = 0.03f;
        internal static float MouthSide = 0.05f;
        internal static Vector3 Elbow = new Vector3(0.45f, -1f, 0.35f);

        // The size of the food in his hand.
        internal static float FoodSize = 0.18f;

        // How far from the grip toward his head the food sits.
        internal static float FoodAhead = 0.03f;

        string _food = "";
        Animator _anim;
        VisEquipment _ve;
        bool _looked;
        Transform _hips, _head, _rArm, _rFore, _rHand;
        float _nextLook, _stale = -1f;
        float _cycle = -1f, _up, _chew, _down, _rest, _share;
        int _bite;
        Quaternion _baseHead, _baseArm, _baseFore, _mineHead;
        bool _wrote;
        GameObject _held;
        readonly List<GameObject> _hid = new List<GameObject>();
        NpcActor _a;

        // Only the owner of the ZDO writes it.
        internal static void Set(NpcActor a, string food) {
            ZDO z = a != null ? a.Zdo : null;
            if (z == null || !z.IsOwner()) return;
            // The value is written only when it differs, so calling this each frame does not dirty
            // the ZDO. A null food counts as empty.
            if (z.GetString(KEat, "") != (food ?? "")) z.Set(KEat, food ?? "");
        }

        void Awake() { _a = GetComponent<NpcActor>(); }

        void Bones() {
            _looked = true;
            Transform r = _anim.transform;
            _hips = B(r, "Hips"); _head = B(r, "Head");
            _rArm = B(r, "RightArm"); _rFore = B(r, "RightForeArm");
            _rHand = B(r, "RightHand");
        }
        Transform B(Transform v, string name) { return BodyClips.SkeletonBone(this, v, name); }

        // The length of this bite, and when the next begins. Keyed by the ZDO
        // rather than fresh, so every client sees the same bites.
        void NextBite() {
            int seed = _a.Zdo != null ? (int)NpcKit.Seed(_a.Zdo) : _a.Id.GetStableHashCode();
            // Each bite gets its own seed from the bite count, so bites vary while staying the
            // same on every client. The product wraps silently rather than throwing.
            int n = seed ^ unchecked(_bite++ * 7919);
            System.Random r = new System.Random(n);
            // One factor in 0.85..1.2 scales up, chew and down alike, so a slow bite is slow
            // throughout. Chew gets a further 0.8..1.3.
            float v = 0.85f + (float)r.NextDouble() * 0.35f;
            _up = Up * v;
            _chew = Chew * v * (0.8f + (float)r.NextDouble() * 0.5f);
            _down = Down * v;
            _rest = RestMin + (float)r.NextDouble() * (RestMax - RestMin);
            _cycle = 0f;
        }

        // How raised the hand is, over a bite: 0 for the rest, 1 for the top.
        float Raise() {
            float c = _cycle;
            if (c < _up) return Smooth(c / _up);
            c -= _up;
            if (c < _chew) return 1f;
            c -= _chew;
            if (c < _down) return 1f - Smooth(c / _down);
            return 0f;
        }
        static float Smooth(float x) {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // Nothing else clears the dish when he walks away from the table, so
        // the owner clears it once he has been away from one for three
        // seconds.
        internal void Pose() {
            if (_a == null || _a.Zdo == null) return;
            if (Time.time >= _nextLook) {
                _nextLook = Time.time + 0.5f;
                string f = _a.Zdo.GetString(KEat, "");
                // The countdown runs only for the owner and only while there is food and he is not
                // at a table. Any other case resets it.
                if (f.Length > 0 && _a.Zdo.IsOwner() && (_a.Mind == null || !_a.Mind.AtTable)) {
                    if (_stale < 0f) _stale = Time.time;
                    else if (Time.time - _stale > 3f) { Set(_a, ""); f = ""; }
                } else _stale = -1f;
                Look(f);
            }
            if (_food.Length == 0) return;
            if (_anim == null) _anim = GetComponentInChildren<Animator>();
            if (_anim == null) return;
            // Bones are looked up again whenever the skeleton is stale, for example after the
            // model is rebuilt.
            if (!_looked || NpcGait.Stale(_hips, _anim)) Bones();
            Camera cam = Camera.main;
            // Beyond 50 m from the camera the bite stops animating, but the food stays in his
            // hand.
            if (cam != null && (cam.transform.position - transform.position).sqrMagnitude > 50f * 50f) return;

            float dt = Time.deltaTime;
            // A (re)started bite begins partway into the rest, so he does not
            // lift the hand the moment he sits down.
            if (_cycle < 0f) { NextBite(); _cycle = _rest * 0.6f + _up + _chew + _down; }
            _cycle += dt;
            // The cycle runs up, chew, down, then rest. Past that, a new bite begins with cycle
            // set back to 0.
            if (_cycle > _up + _chew + _down + _rest) NextBite();
            // The share fades in over half a second, so the first bite does not jump. Clearing the
            // food resets it to 0.
            _share = Mathf.MoveTowards(_share, 1f, dt * 2f);
            float k = Raise() * _share;

            // His own motion is all this writes, so it is taken off first. The
            // head is compared against what this last left in it, not always
            // written back, so anything else that owns it is not fought.
            FromGame();
            // At rest nothing is written, and the flag is cleared so the next frame takes the
            // bones as the game's own.
            if (k < 0.001f) { _wrote = false; Hold(); return; }

            Quaternion body = transform.rotation;
            Turn(_head, body, HeadBow * k, 0f, 0f);
            Reach(body, k);
            Hold();
            // The head is recorded only when arm and head both exist, since the undo in FromGame
            // needs both.
            if (_head != null && _rArm != null) { _mineHead = _head.localRotation; _wrote = true; }
        }

        // If the head is still where this last put it, the arm and head are
        // put back to what the game gave them; otherwise what they hold now
        // is taken as the game's.
        void FromGame() {
            if (_head == null || _rArm == null || _rFore == null) return;
            // A quaternion == compares approximately. If anything else has turned the head since,
            // the stored base is dropped and today's pose is kept.
            if (_wrote && _head.localRotation == _mineHead) {
                _head.localRotation = _baseHead;
                _rArm.localRotation = _baseArm;
                _rFore.localRotation = _baseFore;
            } else {
                _baseHead = _head.localRotation;
                _baseArm = _rArm.localRotation;
                _baseFore = _rFore.localRotation;
            }
        }

        // The food itself, held in the right hand as a model and not a
        // carried item. Whatever the game has put in that hand is hidden
        // while he eats, and comes back when he stops.
        void Look(string food) {
            // The change check means one lookup per change of food, not one per half-second read.
            if (food == _food) return;
            _food = food;
            Drop();
            if (food.Length == 0) {
                // Clearing restarts everything, so the next dish begins with a fresh offset rest
                // and a fade-in.
                _share = 0f; _cycle = -1f; _wrote = false;
                return;
            }
            if (_ve == null) _ve = GetComponent<VisEquipment>();
            if (_ve == null || _ve.m_rightHand == null) return;
            HideUnder(_ve.m_rightHand);
            _held = Model(food);
            if (_held == null) Npcs.Log(_a.Id + ": no look found for its bite " + food);
            if (_held == null) return;
            _held.transform.SetParent(_ve.m_rightHand, false);
            _held.transform.localPosition = new Vector3(0f, 0.02f, 0.03f);
            _held.transform.localRotation = Quaternion.identity;
        }

        void Drop() {
            if (_held != null) Destroy(_held);
            _held = null;
            for (int i = 0; i < _hid.Count; i++)
                if (_hid[i] != null) _hid[i].SetActive(true);
            _hid.Clear();
        }

        void HideUnder(Transform t) {
            for (int i = 0; i < t.childCount; i++) {
                GameObject c = t.GetChild(i).gameObject;
                // Only children that are active now are hidden and remembered. Ones already hidden
                // stay hidden when Drop restores the rest.
                if (!c.activeSelf) continue;
                c.SetActive(false); _hid.Add(c);
            }
        }

        /// <summary>
        /// Only the food model is destroyed here. Items hidden under the hand are not reactivated.
        /// </summary>
        void OnDestroy() { if (_held != null) Destroy(_held); }

        static GameObject Model(string food) {
            return HandLook.Copy(food, FoodSize, false);
        }

        // Where it is held: a little from the grip toward his head.
        void Hold() {
            if (_held == null || _rHand == null || _head == null) return;
            Transform grip = _ve != null && _ve.m_rightHand != null ? _ve.m_rightHand : _rHand;
            Vector3 along = _head.position - grip.position;
            // With grip and head at the same point there is no direction to offset along, so the
            // food keeps its last place.
            if (along.sqrMagnitude < 0.0001f) return;
            _held.transform.position = grip.position + along.normalized * FoodAhead;
        }

        // Keep the hand on the food all the way up. Each segment of the arm is
        // turned toward the point it has to reach: the upper arm toward the
        // elbow, the forearm toward the mouth. The elbow is kept bent out to
        // his right side so the arm does not pass through his body.
        void Reach(Quaternion body, float k) {
            if (_rArm == null || _rFore == null || _rHand == null || _head == null) return;
            Vector3 a = _rArm.position;
            float l1 = Vector3.Distance(a, _rFore.position);
            float l2 = Vector3.Distance(_rFore.position, _rHand.position);
            if (l1 < 0.05f || l2 < 0.05f) return;
            // The mouth offset is in his body frame: 0.05 to his right, 0.03 down and 0.22 ahead
            // of the head bone.
            Vector3 mouth = _head.position + body * new Vector3(MouthSide, -MouthDown, MouthAhead);
            Vector3 d = mouth - a;
            // The reach is clamped to what two segments can span, so the triangle always exists.
            // With l1 0.3 and l2 0.25 it stays within 0.06 to 0.54.
            float dist = Mathf.Clamp(d.magnitude, Mathf.Abs(l1 - l2) + 0.01f, l1 + l2 - 0.01f);
            Vector3 dir = d.normalized;
            Vector3 elbow = body * Elbow.normalized;
            // The elbow hint is flattened against the reach line. If the two run parallel there is
            // no side to bend toward, so the arm is left alone.
            Vector3 pole = Vector3.ProjectOnPlane(elbow, dir);
            if (pole.sqrMagnitude < 1e-6f) return;
            pole.Normalize();
            // Law of cosines for the angle at the shoulder between the shoulder-to-mouth line and
            // the upper arm. With l1 = l2 = 0.3 and dist 0.42, cos = 0.7.
            float cos = Mathf.Clamp((l1 * l1 + dist * dist - l2 * l2) / (2f * l1 * dist), -1f, 1f);
            // The elbow sits l1 from the shoulder, tilted off the reach line toward the pole by
            // the angle from the law of cosines.
            Vector3 joint = a + l1 * (cos * dir + Mathf.Sqrt(1f - cos * cos) * pole);
            AimAt(_rArm, _rFore, joint, k);
            AimAt(_rFore, _rHand, mouth, k);
        }

        // Point one bone's child segment at the desired point, by the shortest
        // turn — so no elbow winds around the body before it bends.
        static void AimAt(Transform bone, Transform next, Vector3 point, float share) {
            Vector3 to = next.position - bone.position;
            Vector3 toPoint = point - bone.position;
            if (to.sqrMagnitude < 1e-6f || toPoint.sqrMagnitude < 1e-6f) return;
            Quaternion want = Quaternion.FromToRotation(to, toPoint) * bone.rotation;
            // Eased in and out of the bite, the way he raises it, so it does
            // not snap from where his own walk cycle left it.
            bone.rotation = Quaternion.Slerp(bone.rotation, want, share);
        }

        static void Turn(Transform bone, Quaternion body, float x, float y, float z) {
            // Angles under 0.01 degrees are skipped and the bone is not touched.
            if (bone == null || (Mathf.Abs(x) < 0.01f && Mathf.Abs(y) < 0.01f && Mathf.Abs(z) < 0.01f)) return;
            // The bow is a tilt about his body's axes, applied in world space ahead of the head's
            // current rotation.
            bone.rotation = body * Quaternion.Euler(x, y, z) * Quaternion.Inverse(body) * bone.rotation;
        }
    }
}
