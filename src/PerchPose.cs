using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// Poses a perched raven. A pose is eleven numbers: four bends per leg
    /// (hip, knee, foot, toes) for the left and then the right leg, the
    /// body's lean, and the left and right back talons.
    internal class PerchPose : MonoBehaviour
    {
        /// <summary>
        /// Length of every pose array: eight leg bends, the lean at 8, the left and right back
        /// talons at 9 and 10.
        /// </summary>
        internal const int Count = 11;
        internal float[] Pose;
        internal float[] Stand;
        internal bool Neutral;
        /// <summary>
        /// How far the pose has blended from Stand (0) to Pose (1); eased with smoothstep, so 0.5
        /// weighs them evenly.
        /// </summary>
        internal float Sit = 1f;
        internal float Rate = 1f;
        internal float Yaw;
        internal float Lift;
        internal float Crouch;
        internal float LeanAdd;
        internal float StepL, StepR;
        internal float Roll;
        // Leg bends added on top (hip, knee, foot, toes; left 0..3, right 4..7), and how free the
        // legs are of the perch (0 planted … 1 paddling): free feet are not held in place.
        internal readonly float[] LegAdd = new float[8];
        internal float LegsFree;
        // This frame's blended pose, laid out like Pose.
        private readonly float[] _mix = new float[11];
        private readonly List<Leg> _legs = new List<Leg>();
        private Transform _chest;
        private float _clock;
        internal PerchLife Life;
        private AnimationClip _idle;
        private GameObject _animGo;
        private Vector3 _rootPos;
        private Quaternion _rootRot;
        private Quaternion _baseRot;
        private float _phase;
        // The rest pose the body returns to each frame, in its parent's
        // space; see OnTransformParentChanged.
        private Vector3 _basePos;
        private Transform _baseParent;
        internal static readonly float[] CrouchAdd = new float[]
            { -15f, 35f, -20f, 0f, -15f, 35f, -20f, 0f, 8f, 0f, 0f };
        // A deeper squat, laid out like Pose.
        internal static readonly float[] Squat = new float[]
            { -50f, 90f, -45f, 25f, -50f, 90f, -45f, 25f, 0f, -25f, -25f };
        bool _still;
        private Renderer _body;
        private bool _posed;
        private void LateUpdate()
        {
            // Off screen and not staged by Life: once posed, posing is skipped.
            if (_body == null) _body = GetComponentInChildren<SkinnedMeshRenderer>();
            if (_posed && _body != null && !_body.isVisible && Life != null && !Life.Stage) return;
            // Holding still with nothing to change: pose once, then leave
            // the body as it is.
            if (Life != null && !Life.Active && Mathf.Abs(Sit - Mathf.Round(Sit)) < 0.001f && Mathf.Abs(Yaw) < 0.01f &&
                Crouch < 0.001f && Mathf.Abs(LeanAdd) < 0.01f && StepL < 0.001f && StepR < 0.001f)
            { if (_still) return; _still = true; }
            else _still = false;
            // Bones go back to their rest rotations first because the bends below are applied on
            // top of the current rotation; without this they would pile up frame after frame.
            for (int i = 0; i < _legs.Count; i++) _legs[i].T.localRotation = _legs[i].Rest;
            transform.localPosition = _basePos;
            transform.localRotation = _baseRot;
            if (Life != null) Life.ResetBones();
            // Life composes its own motion; otherwise the idle clip plays.
            if (Life != null && Life.Composes) Life.ComposeStep();
            else if (_idle != null)
            {
                _clock += Time.deltaTime * Rate;
                // Each raven gets its own random phase, so a flock does not bob in step; Neutral
                // holds the clip's first frame.
                Sample(Neutral ? 0f : Mathf.Repeat(_clock + _phase, Mathf.Max(0.1f, _idle.length)));
            }
            // Without a full pose, the idle clip or Life's motion is all that is shown.
            if (Pose == null || Pose.Length < Count) return;

            // Smoothstep of Sit: 0 and 1 stay put, 0.25 gives 0.156, so the blend starts and ends
            // slowly.
            float t = Sit * Sit * (3f - 2f * Sit);
            for (int i = 0; i < Count; i++)
                _mix[i] = Mathf.Lerp(Stand != null && Stand.Length > i ? Stand[i] : 0f, Pose[i], t) +
                          CrouchAdd[i] * Crouch;
            // The foot turn folds the lifted-side hip, knee and foot, as
            // turning weight off that foot does on the ground.
            for (int i = 0; i < 4; i++)
            {
                _mix[i] += PerchTurn.StepFold[i] * StepL;
                _mix[4 + i] += PerchTurn.StepFold[i] * StepR;
            }
            for (int i = 0; i < 8; i++) _mix[i] += LegAdd[i];
            float[] m = _mix;

            // The turn is about the parent's up axis and sits outside the base rotation.
            Quaternion turn = Quaternion.AngleAxis(Yaw, Vector3.up);
            transform.localRotation = turn * _baseRot;
            // Weight comes off the lifted foot, so only the planted one
            // counts as the feet' position and keeps its place as the body
            // turns on the spot rather than sliding in a circle beneath it.
            float wl = 1f - 0.95f * Mathf.Clamp01(StepL);
            // A fully lifted foot keeps 5% weight, so with both feet lifted the average still has
            // a foot to go by.
            float wr = 1f - 0.95f * Mathf.Clamp01(StepR);
            // Taken after the turn but before the bends, so the shift below cancels whatever the
            // bends move the planted feet by.
            Vector3 fixedFeet = Feet(wl, wr);
            Transform par = transform.parent;
            // Bends go about the turned body's side axis in world space, so each leg folds forward
            // and back whatever its own bone axes are.
            Vector3 bodyLocalUp = (par != null ? par.rotation : Quaternion.identity) * (turn * Vector3.right);
            // Posture after turning so the lean follows the new heading.
            transform.localRotation = turn * Quaternion.AngleAxis(m[8] + LeanAdd, Vector3.right) * _baseRot;
            for (int i = 0; i < _legs.Count; i++)
            {
                Leg l = _legs[i];
                int h = l.Left ? 0 : 4;
                // Kinds 0 to 3 read hip, knee, foot and toes from that side's block of four (left
                // at 0, right at 4); kind 4 reads the side's back talon at 9 or 10.
                float bend = l.Kind == 0 ? m[h] : l.Kind == 1 ? m[h + 1] : l.Kind == 2 ? m[h + 2] : l.Kind == 3 ? m[h + 3] : m[l.Left ? 9 : 10];
                // Tiny bends are skipped to save the quaternion work.
                if (Mathf.Abs(bend) > 0.01f) l.T.rotation = Quaternion.AngleAxis(bend, bodyLocalUp) * l.T.rotation;
            }
            // Moves the body so the weighted feet land back where they were before bending, then
            // raises it by Lift.
            transform.position += (fixedFeet - Feet(wl, wr)) * (1f - Mathf.Clamp01(LegsFree)) + Vector3.up * Lift;
            // The roll pivots about the planted feet, lifted along with the body.
            if (Roll > 0.01f && _chest != null) LeanOver(fixedFeet + Vector3.up * Lift, (par != null ? par.rotation : Quaternion.identity) * (turn * Vector3.forward));
            if (Life != null) Life.Apply(bodyLocalUp);
            _posed = true;
        }

        // Whether the left foot lies further along dir than the right one,
        // compared across the body's two feet. Without feet on both sides
        // the answer is yes.
        internal bool LeftFootToward(Vector3 dir)
        {
            // Sums of the foot positions per side, to compare their averages.
            Vector3 la = Vector3.zero, ra = Vector3.zero;
            int ln = 0, rn = 0;
            for (int i = 0; i < _legs.Count; i++)
            {
                Leg l = _legs[i];
                if (!l.Foot) continue;
                if (l.Left) { la += l.T.position; ln++; }
                else { ra += l.T.position; rn++; }
            }
            if (ln == 0 || rn == 0) return true;
            return Vector3.Dot(la / ln - ra / rn, dir) > 0f;
        }

        private Vector3 Feet(float wl, float wr)
        {
            Vector3 sum = Vector3.zero;
            float wt = 0f;
            for (int i = 0; i < _legs.Count; i++)
            {
                if (!_legs[i].Foot) continue;
                float wn = _legs[i].Left ? wl : wr;
                sum += _legs[i].T.position * wn;
                wt += wn;
            }
            // With no feet, or no weight on them, the body's own position stands in, so the shift
            // in LateUpdate comes to nothing.
            return wt > 0.0001f ? sum / wt : transform.position;
        }
        // Rolls the body about the line through the feet along the heading,
        // to the side that keeps the chest nearer above the feet.
        private void LeanOver(Vector3 foot, Vector3 along)
        {
            if (along.sqrMagnitude < 0.0001f) return;
            Vector3 off = _chest.position - foot;
            // Tries the roll both ways and compares how far the chest would lie sideways from the
            // feet in the horizontal plane.
            float l = Side(Quaternion.AngleAxis(Roll, along) * off, along);
            float r = Side(Quaternion.AngleAxis(-Roll, along) * off, along);
            // On a tie the positive roll wins.
            transform.RotateAround(foot, along, l <= r ? Roll : -Roll);
        }
        private static float Side(Vector3 v, Vector3 along)
        {
            return Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(v, along), Vector3.up).magnitude;
        }

        // A leg bone: which bend it takes, its side, its rest rotation and
        // whether it counts as a foot.
        private sealed class Leg
        {
            public Transform T;
            public int Kind;
            public bool Left;
            public Quaternion Rest;
            public bool Foot;
        }

        internal void Init(float[] pose)
        {
            Pose = pose ?? new float[Count];
            _baseRot = transform.localRotation;
            _basePos = transform.localPosition;
            _baseParent = transform.parent;
            // Spread over ten seconds, longer than an idle clip's usual loop, so the start points
            // differ widely.
            _phase = Random.Range(0f, 10f);
            Animator anim = GetComponentInChildren<Animator>(true);
            if (anim != null)
            {
                // The Animator is switched off so it does not overwrite the pose; the clip is
                // sampled by hand instead.
                anim.enabled = false;
                _animGo = anim.gameObject;
                _rootPos = _animGo.transform.localPosition;
                _rootRot = _animGo.transform.localRotation;
                // One looping idle clip only; idle2 to idle4 are skipped.
                if (anim.runtimeAnimatorController != null)
                    foreach (AnimationClip c in anim.runtimeAnimatorController.animationClips)
                    {
                        if (c == null) continue;
                        string cn = c.name.ToLowerInvariant();
                        if (cn.Contains("idle2") || cn.Contains("idle3") || cn.Contains("idle4")) continue;
                        if (_idle == null && cn.Contains("idle") && c.isLooping) _idle = c;
                    }
                // Samples the first frame at once, so the body starts in the idle pose.
                if (_idle != null) Sample(0f);
            }
            Transform[] all = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                // ToLowerInvariant: under Turkish culture "Leg2.L" would not
                // lower-case to "leg2.l".
                string nm = t.name.ToLowerInvariant();
                // The first bone named spine1 stands for the chest in LeanOver.
                if (_chest == null && nm == "spine1") _chest = t;
                if (!(nm.EndsWith(".l") || nm.EndsWith(".r"))) continue;
                bool left = nm.EndsWith(".l");
                // Drops the two-letter side suffix, so "leg2.l" becomes "leg2".
                string core = nm.Substring(0, nm.Length - 2);
                // Bends: the three leg bones, the toes, the back talons.
                int kind = core == "leg1" ? 0 : core == "leg2" ? 1 : core == "leg3" ? 2 :
                    (core == "index1" || core == "mid1" || core == "ring1" || core == "index2" || core == "mid2" || core == "ring2") ? 3 :
                    (core == "backtalon1" || core == "backtalon2") ? 4 : -1;
                if (kind >= 0)
                    _legs.Add(new Leg { T = t, Kind = kind, Left = left, Rest = t.localRotation,
                        Foot = core == "index1" || core == "mid1" || core == "ring1" || core == "backtalon1" });
            }
        }

        // On release to no parent the rest pose is carried into world space,
        // so the body stays where it was.
        private void OnTransformParentChanged()
        {
            Transform p = transform.parent;
            if (p == _baseParent) return;
            // Other reparenting keeps the old local values, since the rest pose is read as local
            // to the new parent.
            if (p == null && _baseParent != null)
            {
                _basePos = _baseParent.TransformPoint(_basePos);
                _baseRot = _baseParent.rotation * _baseRot;
            }
            _baseParent = p;
        }

        private void Sample(float t)
        {
            _idle.SampleAnimation(_animGo, t);
            RestoreRoot();
        }
        private void RestoreRoot()
        {
            Transform tf = _animGo.transform;
            // Sampling moves the animated object's root too; restoring it keeps the clip to bone
            // motion only.
            if (tf == transform)
            {
                // The animator sits on this object: its root goes back to
                // the rest pose.
                tf.localPosition = _basePos;
                tf.localRotation = _baseRot;
            }
            else
            {
                tf.localPosition = _rootPos;
                tf.localRotation = _rootRot;
            }
        }
    }
}
