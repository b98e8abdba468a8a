/*
 * Samples rig poses frame by frame and turns them into plain-text diagnostic reports. Bones
 * records a skinned model's local bone rotations and tracks how close its wing bones come to its
 * own head and to the player's head. HeroReport records the player's body bones and, for each
 * frame, writes a line with body tilt, limb aims, animation layers, perched-bird distances and
 * detected pose faults. Both classes rank the largest per-bone turns between consecutive samples,
 * so Take must run once per sample in capture order before Report is read. Stroke measures a left
 * wing tip's sweep and lift and summarises their ranges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using TMPro;

namespace WeldaVex
{
    internal static partial class Studio
    {
        /// <summary>
        /// A labelled moment at time T; Views is a comma-separated list that defaults to
        /// "side,three".
        /// </summary>
        internal sealed class KeyMoment
        {
            public float T;
            public string Label = "";
            public string Views = "side,three";
        }
        private sealed class Bones
        {
            private readonly Transform _head;
            private readonly Transform _root;
            private readonly Player _p;
            /// <summary>
            /// Every distinct skinned bone of the model; index i of each _rot entry belongs to
            /// _all[i], so this list must not change after construction.
            /// </summary>
            private readonly List<Transform> _all = new List<Transform>();
            /// <summary>
            /// Wing-named bones with no skinned child, that is the ends of the wing chains;
            /// _wingAll holds every wing-named bone.
            /// </summary>
            private readonly List<Transform> _wing = new List<Transform>();
            private readonly List<Transform> _wingAll = new List<Transform>();
            /// <summary>
            /// One entry per Take call, parallel to _rot, so _times[f] is the moment of the
            /// snapshot _rot[f].
            /// </summary>
            private readonly List<float> _times = new List<float>();
            private readonly List<Quaternion[]> _rot = new List<Quaternion[]>();
            /// <summary>
            /// Smallest distances seen over all frames; float.MaxValue means nothing was measured
            /// yet, which Near and Cm print as "—".
            /// </summary>
            private float _nearHead = float.MaxValue, _nearYou = float.MaxValue;
            private string _nearHeadAt = "", _nearYouAt = "";
            /// <summary>
            /// -1 until the first Take, which stores that frame's distances as the baseline the
            /// report compares against.
            /// </summary>
            private float _restHead = -1f, _restYou = -1f;
            internal Bones(GameObject model, Player p)
            {
                _p = p;
                _root = model.transform;
                // The HashSet removes bones shared by several renderers, and passing true also
                // collects bones of inactive renderers.
                HashSet<Transform> skinned = new HashSet<Transform>();
                foreach (SkinnedMeshRenderer r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r == null || r.bones == null) continue;
                    foreach (Transform b in r.bones)
                        if (b != null) skinned.Add(b);
                }
                foreach (Transform t in skinned)
                {
                    _all.Add(t);
                    string n = t.name.ToLowerInvariant();
                    // A bone counts as a chain end when none of its children is itself a skinned
                    // bone; unskinned helper children do not count.
                    bool end = true;
                    foreach (Transform child in t)
                        if (skinned.Contains(child)) { end = false; break; }
                    // The name is lowered first, so "Wing2.L" and "wing2.l" both match.
                    if (n.StartsWith("wing"))
                    {
                        if (end) _wing.Add(t);
                        _wingAll.Add(t);
                    }
                    // The first pass keeps only an exact, case-insensitive "head" match.
                    if (_head == null && n == "head") _head = t;
                }
                // Fallbacks in order: the first bone whose name contains "head", then a bone named
                // exactly "Neck" (case-sensitive); _head may still stay null.
                if (_head == null)
                    foreach (Transform t in _all)
                        if (t.name.ToLowerInvariant().Contains("head")) { _head = t; break; }
                if (_head == null)
                    foreach (Transform t in _all)
                        if (t.name == "Neck") { _head = t; break; }
            }
            /// <summary>
            /// Appends one rotation snapshot and updates the nearest-distance records; the first
            /// call also fixes the baseline distances.
            /// </summary>
            internal void Take(float time)
            {
                _times.Add(time);
                // A destroyed bone is stored as identity, so every snapshot keeps _all.Count
                // entries and indices stay aligned.
                Quaternion[] now = new Quaternion[_all.Count];
                for (int i = 0; i < _all.Count; i++)
                    now[i] = _all[i] != null ? _all[i].localRotation : Quaternion.identity;
                _rot.Add(now);

                Vector3 yourHead = _p != null ? _p.GetHeadPoint() : Vector3.zero;
                string at = " @" + time.ToString("0.00", CultureInfo.InvariantCulture);
                float toHead = float.MaxValue, toYou = float.MaxValue;
                // Only wing chain ends are measured against the model's own head, and only when a
                // head bone was found.
                if (_head != null)
                    foreach (Transform w in _wing)
                    {
                        if (w == null) continue;
                        float d = Vector3.Distance(w.position, _head.position);
                        toHead = Mathf.Min(toHead, d);
                        if (d < _nearHead) { _nearHead = d; _nearHeadAt = w.name + at; }
                    }
                // Every wing bone is measured against the player's head point; yourHead is unused
                // when there is no player.
                if (_p != null)
                    foreach (Transform w in _wingAll)
                    {
                        if (w == null) continue;
                        float d = Vector3.Distance(w.position, yourHead);
                        toYou = Mathf.Min(toYou, d);
                        if (d < _nearYou) { _nearYou = d; _nearYouAt = w.name + at; }
                    }
                // Only the first frame sets the baseline; if no head was found, toHead stays
                // float.MaxValue and Near then prints no comparison.
                if (_restHead < 0f)
                {
                    _restHead = toHead;
                    _restYou = toYou;
                }
            }
            /// <summary>
            /// Formats a minimum distance and how much closer it is than the first frame, e.g. m
            /// 0.12 and rest 0.20 give "12 cm (at the first frame 20 cm: 8 cm closer)".
            /// </summary>
            private static string Near(float m, float rest)
            {
                if (m == float.MaxValue) return "—";
                string near = Cm(m);
                if (rest < 0f || rest == float.MaxValue) return near;
                // Differences under 2 cm, including getting farther away, read as "no closer".
                int closer = Mathf.RoundToInt((rest - m) * 100f);
                return near + " (at the first frame " + Cm(rest) + (closer >= 2 ? ": " + closer + " cm closer" : ": no closer") + ")";
            }
            /// <summary>
            /// Metres to whole centimetres, e.g. 0.237 becomes "24 cm".
            /// </summary>
            private static string Cm(float m)
            {
                return m != float.MaxValue ? Mathf.RoundToInt(m * 100f) + " cm" : "—";
            }
            /// <summary>
            /// Reports the model's world scale, both nearest-distance records, and up to 12 bone
            /// turns ranked by speed when play is true or by raw angle otherwise.
            /// </summary>
            internal string Report(bool play)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("raven scale ").Append(_root.lossyScale.y.ToString("0.00", CultureInfo.InvariantCulture)).Append("\n");
                sb.Append("nearest wing end to its own head: ").Append(Near(_nearHead, _restHead)).Append(" — ").Append(_nearHeadAt).Append("\n");
                sb.Append("nearest wing bone to your head:   ").Append(Near(_nearYou, _restYou)).Append(" — ").Append(_nearYouAt).Append("\n");
                List<KeyValuePair<float, string>> moves = new List<KeyValuePair<float, string>>();
                // Compares each snapshot with the one before it, bone by bone, so fewer than two
                // Take calls produce no moves.
                for (int f = 1; f < _rot.Count; f++)
                {
                    // Equal or reversed timestamps are floored at 1 ms, so a 5° step between two
                    // samples with the same time reads as 5000°/s.
                    float seconds = Mathf.Max(0.001f, _times[f] - _times[f - 1]);
                    for (int i = 0; i < _all.Count; i++)
                    {
                        float ang = Quaternion.Angle(_rot[f - 1][i], _rot[f][i]);
                        // Turns under 1° are ignored as noise.
                        if (ang < 1f) continue;
                        float perSec = play ? ang / seconds : ang;
                        moves.Add(new KeyValuePair<float, string>(perSec, _all[i].name + " " + _times[f - 1].ToString("0.00", CultureInfo.InvariantCulture)
                            + "→" + _times[f].ToString("0.00", CultureInfo.InvariantCulture) + ": " + ang.ToString("0", CultureInfo.InvariantCulture) + "°"
                            + (play ? " (" + perSec.ToString("0", CultureInfo.InvariantCulture) + "°/s)" : "")));
                    }
                }
                // Sorts descending by the key, which is °/s in play mode or degrees otherwise.
                moves.Sort((x, y) => y.Key.CompareTo(x.Key));
                sb.Append(play ? "fastest turns (a jerk stands out from the rest):\n" : "biggest changes between moments:\n");
                for (int i = 0; i < moves.Count && i < 12; i++) sb.Append("  ").Append(moves[i].Value).Append('\n');
                if (moves.Count == 0) sb.Append("  none (the bones hardly moved)\n");
                return sb.ToString();
            }
        }
        private sealed class HeroReport
        {
            private readonly Player _p;
            private readonly List<Transform> _all = new List<Transform>();
            private readonly List<float> _times = new List<float>();
            private readonly List<Quaternion[]> _rot = new List<Quaternion[]>();
            private readonly System.Text.StringBuilder _frames = new System.Text.StringBuilder();
            private readonly List<string> _faults = new List<string>();
            internal HeroReport(Player p)
            {
                _p = p;
                HeroBones.Clear();
                // Resolves each bone named in BodyClips.Groups on the player; bones not found are
                // skipped, so _all holds only bones that exist.
                foreach (string[] group in BodyClips.Groups)
                    foreach (string bone in group)
                    {
                        Transform t = Studio.HeroBone(p, bone);
                        if (t != null) _all.Add(t);
                    }
            }
            /// <summary>
            /// Limbs and Short are parallel arrays: Short[i] is the label printed for Limbs[i], so
            /// both must keep the same order and length.
            /// </summary>
            private static readonly string[] Limbs = new[] { "LeftArm", "LeftForeArm", "RightArm", "RightForeArm",
                "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg", "RightLeg", "RightFoot", "Neck", "Head" };
            private static readonly string[] Short = new[] { "lArm", "lFore", "rArm", "rFore", "lThigh", "lShin",
                "lFoot", "rThigh", "rShin", "rFoot", "neck", "head" };
            /// <summary>
            /// Gives the direction from a bone to the next bone in its chain (from
            /// BodyClips.NextOf), in the animator's local space, as elevation/yaw degrees. For
            /// example, a direction of (1,0,0) gives "0/90" (aimed to the right) and (0,-1,0) gives
            /// "-90/0"; it returns "—" when a bone is missing or both bones sit at the same point.
            /// </summary>
            private string Aim(Transform v, string bone)
            {
                Transform from = Studio.HeroBone(_p, bone);
                string nb = BodyClips.NextOf(bone);
                Transform to = nb != null ? Studio.HeroBone(_p, nb) : null;
                if (from == null || to == null) return "—";
                Vector3 dir = Quaternion.Inverse(v.rotation) * (to.position - from.position);
                if (dir.sqrMagnitude < 0.000001f) return "—";
                dir.Normalize();
                float up = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
                float aside = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                return Mathf.RoundToInt(up) + "/" + Mathf.RoundToInt(aside);
            }
            internal void Take(float time)
            {
                _times.Add(time);
                Quaternion[] now = new Quaternion[_all.Count];
                for (int i = 0; i < _all.Count; i++)
                    now[i] = _all[i] != null ? _all[i].localRotation : Quaternion.identity;
                _rot.Add(now);

                // Without an animator only the rotation snapshot is kept; no frame line or fault
                // check is written for this sample.
                var anim = Studio.HeroAnim(_p);
                if (anim == null) return;
                Transform v = anim.transform;
                string at = time.ToString("0.00", CultureInfo.InvariantCulture) + " s";
                _frames.Append("  ").Append(at).Append(":");
                // Animator rotation relative to the player root; DeltaAngle maps Euler angles into
                // −180..180, so 350° prints as -10.
                Vector3 e = (Quaternion.Inverse(_p.transform.rotation) * v.rotation).eulerAngles;
                _frames.Append(" body ")
                    .Append(Mathf.RoundToInt(Mathf.DeltaAngle(0f, e.x))).Append("/")
                    .Append(Mathf.RoundToInt(Mathf.DeltaAngle(0f, e.z)));
                for (int i = 0; i < Limbs.Length; i++)
                    _frames.Append(" ").Append(Short[i]).Append(" ").Append(Aim(v, Limbs[i]));
                BodyAnimator ba = BodyAnimator.Of(_p);
                if (ba != null)
                {
                    // Layers 0 to 5 are listed, skipping any layer with no clip or a weight below
                    // 0.01.
                    for (int l = 0; l < 6; l++)
                    {
                        string clip = ba.ClipIn(l);
                        if (clip == null || ba.WeightIn(l) < 0.01f) continue;
                        string rule = ba.RuleIn(l);
                        _frames.Append(" | L").Append(l).Append(" ").Append(clip)
                            .Append(rule == null ? "" : " (rule " + rule + ")")
                            .Append(" w").Append(ba.WeightIn(l).ToString("0.0", CultureInfo.InvariantCulture))
                            .Append(" @").Append(ba.TimeIn(l).ToString("0.00", CultureInfo.InvariantCulture));
                    }
                    _frames.Append(" | speed ").Append(ba.ValueOf("speed").ToString("0.0", CultureInfo.InvariantCulture))
                        .Append(" vy ").Append(ba.ValueOf("vy").ToString("0.0", CultureInfo.InvariantCulture));
                }
                // Runs the bird on the right shoulder (labelled Hugin) first, then the left one
                // (Munin).
                foreach (bool left in new[] { false, true })
                {
                    GameObject m = Shoulder.ModelOf(_p, left);
                    Transform head = m != null ? RavenHead(m) : null;
                    if (head == null) continue;
                    // The side is taken from where the bird model actually sits relative to the
                    // player's right, and the hand on that side is measured.
                    bool rightSide = Vector3.Dot(m.transform.position - _p.transform.position, _p.transform.right) >= 0f;
                    Transform perched = Studio.HeroBone(_p, rightSide ? "RightHand" : "LeftHand");
                    // The resolved head bone and its parent are printed only on the first frame.
                    if (_times.Count == 1)
                        _frames.Append(" [").Append(left ? "Munin" : "Hugin")
                            .Append(" head bone: ").Append(head.name)
                            .Append(" under ").Append(head.parent != null ? head.parent.name : "-").Append("]");
                    if (perched != null)
                        _frames.Append(" | ").Append(rightSide ? "rHand" : "lHand").Append("→")
                            .Append(left ? "Munin" : "Hugin")
                            .Append(" head ").Append(Mathf.RoundToInt(Vector3.Distance(perched.position, head.position) * 100f)).Append(" cm");
                }
                // For each bird that ArmPerch reports as held, measures the hand on the opposite
                // side, e.g. a bird on the right is checked against LeftHand.
                foreach (bool left2 in new[] { false, true })
                {
                    if (!ArmPerch.Holding(_p, left2)) continue;
                    GameObject m = Shoulder.ModelOf(_p, left2);
                    if (m == null) continue;
                    bool rightSide = Vector3.Dot(m.transform.position - _p.transform.position, _p.transform.right) >= 0f;
                    string mine = rightSide ? "LeftHand" : "RightHand", forearm = rightSide ? "LeftForeArm" : "RightForeArm";
                    Transform h = Studio.HeroBone(_p, mine), fore = Studio.HeroBone(_p, forearm);
                    if (h == null || fore == null) continue;
                    Vector3 wrist = h.position;
                    Vector3 dir = (h.position - fore.position);
                    // A fingertip point 9 cm past the wrist along the forearm-to-hand direction.
                    Vector3 tip = wrist + dir.normalized * 0.09f;
                    // 99 m acts as "not found", so a missing match prints as 9900 cm.
                    float best = 99f; string bestName = "-";
                    float bestFoot = 99f;
                    float bestBack = 99f;
                    foreach (Transform t in m.GetComponentsInChildren<Transform>())
                    {
                        float dd = Vector3.Distance(tip, t.position);
                        if (dd < best) { best = dd; bestName = t.name; }
                        string nl = t.name.ToLowerInvariant();
                        // Foot and back distances pick the nearest bone whose name contains the
                        // listed substrings.
                        if (nl.Contains("talon") || nl.Contains("toe") || nl.Contains("foot")) { if (dd < bestFoot) bestFoot = dd; }
                        if (nl.Contains("spine") || nl.Contains("hip") || nl.Contains("chest")) { if (dd < bestBack) bestBack = dd; }
                    }
                    Transform head = RavenHead(m);
                    // Tip distances under 5 cm are flagged INSIDE and under 9 cm touch; head
                    // prints -1 when the bird has no head or neck bone.
                    _frames.Append(" | free hand tip→arm bird ").Append(Mathf.RoundToInt(best * 100f)).Append(" cm (").Append(bestName).Append(")")
                        .Append(best < 0.05f ? " INSIDE" : (best < 0.09f ? " touch" : ""))
                        .Append(" head ").Append(head != null ? Mathf.RoundToInt(Vector3.Distance(tip, head.position) * 100f) : -1)
                        .Append(" back ").Append(Mathf.RoundToInt(bestBack * 100f))
                        .Append(" feet ").Append(Mathf.RoundToInt(bestFoot * 100f));
                }
                _frames.Append(_p.IsOnGround() ? " ground" : " air")
                    .Append(_p.InWater() ? " water" : "")
                    .Append('\n');
                Faults(v, at);
            }
            /// <summary>
            /// Appends pose faults for this frame. Hand and body distances are divided by the model
            /// scale, floored at 0.3, so thresholds stay in unscaled metres; e.g. at scale 2, 0.2 m
            /// counts as 0.1 m.
            /// </summary>
            private void Faults(Transform v, string at)
            {
                Transform hips = Studio.HeroBone(_p, "Hips"), spine = Studio.HeroBone(_p, "Spine2"), head = Studio.HeroBone(_p, "Head");
                float s = Mathf.Max(0.3f, v.lossyScale.y);
                foreach (string side in new[] { "Left", "Right" })
                {
                    Transform hand = Studio.HeroBone(_p, side + "Hand"), fore = Studio.HeroBone(_p, side + "ForeArm");
                    if (hand != null && hips != null && spine != null)
                    {
                        // The hand is within 11 cm of the hips-to-Spine2 segment; the elbow check
                        // below uses 10 cm.
                        float m = DistToSegment(hand.position, hips.position, spine.position) / s;
                        if (m < 0.11f) _faults.Add(at + ": " + side.ToLowerInvariant() + " hand in the body (" + Mathf.RoundToInt(m * 100f) + " cm from the spine)");
                    }
                    if (fore != null && hips != null && spine != null)
                    {
                        float m = DistToSegment(fore.position, hips.position, spine.position) / s;
                        if (m < 0.10f) _faults.Add(at + ": " + side.ToLowerInvariant() + " elbow in the body (" + Mathf.RoundToInt(m * 100f) + " cm from the spine)");
                    }
                    if (hand != null && head != null)
                    {
                        // The head point is raised 8 cm (scaled) along the body's up axis before
                        // the hand distance is taken.
                        float m = Vector3.Distance(hand.position, head.position + v.up * 0.08f * s) / s;
                        if (m < 0.10f) _faults.Add(at + ": " + side.ToLowerInvariant() + " hand in the head");
                    }
                    // ToeBase is preferred, with Foot as the fallback.
                    Transform foot = Studio.HeroBone(_p, side + "ToeBase") ?? Studio.HeroBone(_p, side + "Foot");
                    if (foot != null && _p.IsOnGround())
                    {
                        LayerMask mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
                        // The ray starts 1.5 m above the foot and runs 3 m down, ignoring
                        // triggers, so ground up to 1.5 m above or below the foot is found; this
                        // is checked only while grounded.
                        if (Physics.Raycast(foot.position + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 3f, mask, QueryTriggerInteraction.Ignore))
                        {
                            // Positive when the hit ground lies above the foot; anything over 8 cm
                            // is a fault.
                            float under = hit.point.y - foot.position.y;
                            if (under > 0.08f) _faults.Add(at + ": " + side.ToLowerInvariant() + " foot " + Mathf.RoundToInt(under * 100f) + " cm under the ground");
                        }
                    }
                }
                Transform lt = Studio.HeroBone(_p, "LeftLeg"), rt = Studio.HeroBone(_p, "RightLeg");
                Transform lf = Studio.HeroBone(_p, "LeftFoot"), rf = Studio.HeroBone(_p, "RightFoot");
                if (lt != null && rt != null && lf != null && rf != null)
                {
                    // Positive when the left bone lies further along the body's right axis than
                    // the right bone; over 2 cm counts as crossed.
                    float sA = Vector3.Dot(lt.position - rt.position, v.right);
                    float sB = Vector3.Dot(lf.position - rf.position, v.right);
                    if (sA > 0.02f) _faults.Add(at + ": knees crossed (left knee " + Mathf.RoundToInt(sA * 100f) + " cm right of the right one)");
                    if (sB > 0.02f) _faults.Add(at + ": feet crossed (left foot " + Mathf.RoundToInt(sB * 100f) + " cm right of the right one)");
                }
            }
            /// <summary>
            /// Returns the first active transform named "head" (any case) in the model, else the
            /// first named "neck", else null.
            /// </summary>
            private static Transform RavenHead(GameObject m)
            {
                Transform neckFallback = null;
                foreach (Transform t in m.GetComponentsInChildren<Transform>())
                {
                    string n = t.name.ToLowerInvariant();
                    if (n == "head") return t;
                    if (neckFallback == null && n == "neck") neckFallback = t;
                }
                return neckFallback;
            }
            /// <summary>
            /// Distance from x to the segment a–b: the projection is clamped to 0..1 and a
            /// zero-length segment measures to a. For a=(0,0,0), b=(0,1,0) and x=(0.1,2,0), t
            /// clamps to 1 and the result is about 1.005.
            /// </summary>
            private static float DistToSegment(Vector3 x, Vector3 a, Vector3 b)
            {
                Vector3 ab = b - a;
                float t = Mathf.Clamp01(Vector3.Dot(x - a, ab) / Mathf.Max(0.000001f, ab.sqrMagnitude));
                return Vector3.Distance(x, a + ab * t);
            }
            /// <summary>
            /// Joins the per-frame lines, at most 30 faults plus a count of the rest, and the 12
            /// largest bone turns, computed the same way as in Bones.
            /// </summary>
            internal string Report(bool play)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("per frame: body pitch/roll from upright (+ forward / + left side down), then each bone's aim in the body = up/aside (up −90 down .. 90 up; aside 0 ahead, 90 your right, −90 left, 180 back), what plays on each layer (weight, moment):\n");
                sb.Append(_frames);
                sb.Append(_faults.Count == 0 ? "faults: none (hands clear of the body and head, feet over the ground, legs not crossed)\n" : "faults:\n");
                for (int i = 0; i < _faults.Count && i < 30; i++) sb.Append("  ").Append(_faults[i]).Append('\n');
                if (_faults.Count > 30) sb.Append("  … ").Append(_faults.Count - 30).Append(" more\n");
                List<KeyValuePair<float, string>> moves = new List<KeyValuePair<float, string>>();
                for (int f = 1; f < _rot.Count; f++)
                {
                    float seconds = Mathf.Max(0.001f, _times[f] - _times[f - 1]);
                    for (int i = 0; i < _all.Count; i++)
                    {
                        float ang = Quaternion.Angle(_rot[f - 1][i], _rot[f][i]);
                        if (ang < 1f) continue;
                        float perSec = play ? ang / seconds : ang;
                        moves.Add(new KeyValuePair<float, string>(perSec, _all[i].name + " " + _times[f - 1].ToString("0.00", CultureInfo.InvariantCulture)
                            + "→" + _times[f].ToString("0.00", CultureInfo.InvariantCulture) + ": " + ang.ToString("0", CultureInfo.InvariantCulture) + "°"
                            + (play ? " (" + perSec.ToString("0", CultureInfo.InvariantCulture) + "°/s)" : "")));
                    }
                }
                moves.Sort((x, y) => y.Key.CompareTo(x.Key));
                sb.Append(play ? "fastest bone turns (a jerk stands out from the rest):\n" : "biggest changes between moments:\n");
                for (int i = 0; i < moves.Count && i < 12; i++) sb.Append("  ").Append(moves[i].Value).Append('\n');
                if (moves.Count == 0) sb.Append("  none\n");
                return sb.ToString();
            }
        }
        private sealed partial class Stroke
        {
            /// <summary>
            /// Start inverted, so the first measured frame sets both ends of each range.
            /// </summary>
            private float _fMin = float.MaxValue, _fMax = float.MinValue, _uMin = float.MaxValue, _uMax = float.MinValue;
            /// <summary>
            /// Measures the left wing tip relative to its shoulder joint on model m and returns a
            /// short text fragment; bones are looked up again only when the model changes.
            /// </summary>
            internal string Take(GameObject m)
            {
                if (m != _for)
                {
                    _for = m;
                    _body = _sh = _tip = null;
                    foreach (Transform t in RavenBones.Of(m.transform, false))
                    {
                        string n = t.name.ToLowerInvariant();
                        if (n == "spine") _body = t;
                        else if (n == "wing1.l") _sh = t;
                        else if (n == "wing3.l") _tip = t;
                    }
                }
                // Returns an empty fragment and records nothing if the spine, wing1.l or wing3.l
                // bone is missing.
                if (_body == null || _sh == null || _tip == null) return "";
                // Removes the Shoulder.Rotation offset from the model's rotation, so off is the
                // tip-from-shoulder vector in the bird's unrotated frame.
                Quaternion rel = m.transform.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
                Vector3 off = Quaternion.Inverse(rel) * (_tip.position - _sh.position);
                // Using |x| makes the angle independent of which side x points to, e.g. off
                // (0.3,0,0.3) gives a 45° sweep and (0.4,-0.4,0) gives an up angle of -45°.
                float forward = Mathf.Atan2(off.z, Mathf.Max(0.0001f, Mathf.Abs(off.x))) * Mathf.Rad2Deg;
                float up = Mathf.Atan2(off.y, Mathf.Max(0.0001f, Mathf.Abs(off.x))) * Mathf.Rad2Deg;
                _fMin = Mathf.Min(_fMin, forward); _fMax = Mathf.Max(_fMax, forward);
                _uMin = Mathf.Min(_uMin, up); _uMax = Mathf.Max(_uMax, up);
                _fSum += forward; _n++;
                return " · wing sweep " + Mathf.RoundToInt(forward) + "° up " + Mathf.RoundToInt(up) + "°";
            }
            /// <summary>
            /// Empty until at least one frame has been measured; the mean sweep is _fSum divided by
            /// _n.
            /// </summary>
            internal string Summary()
            {
                return _n == 0 ? "" :
                    "\nleft wing tip seen from its shoulder joint, ° off straight out sideways (+ swept forward / + raised): sweep " + Mathf.RoundToInt(_fMin) + "…" + Mathf.RoundToInt(_fMax) + " (mean " + Mathf.RoundToInt(_fSum / _n) + "), up " + Mathf.RoundToInt(_uMin) + "…" + Mathf.RoundToInt(_uMax) + "\n";
            }
        }
    }
}
