using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The body shot by shot (RAVEN_BODY_CHECK=1; docs/LINT). The shape's own keys are
    /// matched frame by frame, asking at its own times, and what is the body's own is
    /// read first: its place, the base's measured turn, its head, its feet planted on
    /// the ground and held still, and the thing's surface. Fingertips through that
    /// surface, a limb cutting the thing and a grip's shape kept stand on that.
    /// The numbers as «30→5»: the pose matched and only the one thing out.
    /// </summary>
    internal sealed partial class BodyCheck
    {
        /// <summary>
        /// The feet: at a standstill a foot drags only as far as the body's own base
        /// moves (a turn under the foot counts once over, tools/clips.js slip) — a
        /// body of its own who stands and skates; held still and on the ground in an
        /// unmoved body it is counted from its own lowest point, because a foot that
        /// rests on the ground may still be over the limit on the other side.
        /// </summary>
        private void Feet(Transform root, float t, bool walked)
        {
            // A root turn faster than TurnFast degrees per second counts the frame as walking, so
            // a foot carried round by a turning base is not read as sliding; the frame time is
            // floored at 1 ms so a zero delta cannot divide to infinity.
            if (_rootSeen && Quaternion.Angle(_rootWas, root.rotation) / Mathf.Max(Time.deltaTime, 1E-3f) > TurnFast)
            {
                walked = true;
            }
            // The root's turn is stored every frame, walked or not, so the next frame's turn rate
            // is always measured against the frame just before it.
            _rootWas = root.rotation;
            _rootSeen = true;
            for (int s = 0; s < 2; s++)
            {
                Transform foot = _b[(s == 0) ? FootL : FootR];
                if (foot == null)
                {
                    continue;
                }
                // The foot's height in the root's own frame, so a body standing on a slope or a
                // raised base is measured against itself, not against world height.
                float ground = root.InverseTransformPoint(foot.position).y;
                // The lowest height ever seen per foot is the ground reference; it only goes down,
                // so a foot is "on the ground" when it sits within FootOnGround of that minimum.
                _lowest[s] = Mathf.Min(_lowest[s], ground);
                Vector3 step = foot.position - _footWorld[s];
                // Only horizontal travel counts as a slide; lifting or settling the foot is not
                // dragging it.
                step.y = 0.0f;
                float stepLen = step.magnitude;
                // No slide is counted on the first frame, before any previous foot position
                // exists, nor while the body walks.
                if (_limbSeen && !walked)
                {
                    Vector3 vel = _h.GetVelocity();
                    // A step of StepMost or more is taken as a jump of the body (a teleport or
                    // snap), not a drag, and is left out of the sum.
                    if (vel.magnitude < StandSpeed && stepLen < StepMost && ground - _lowest[s] < FootOnGround)
                    {
                        // The slide is a running total per foot; the single largest step, its time
                        // and its foot are kept apart for the report.
                        _slid[s] += stepLen;
                        if (stepLen > _slideStep)
                        {
                            _slideStep = stepLen;
                            _slideAt = t;
                            _slideFoot = (s == 0) ? "left" : "right";
                        }
                    }
                }
                // The sole of a planted foot on a straight leg: how far the toe rises or
                // sinks against the foot beyond its own rest height, the worst kept.
                Transform toe = _b[(s == 0) ? ToeL : ToeR];
                // The toe rule needs the sole's rest height already known for this foot; until
                // then the foot is skipped.
                if (toe != null && _soleKnown[s] && !walked)
                {
                    float vNow = _h.GetVelocity().magnitude;
                    // Only a planted, standing foot on a near-straight leg is judged: the knee
                    // must be within SoleKnee of the stance angle. The left side passes the
                    // literal bone index 9 where the right passes KneeR.
                    if (vNow < StandSpeed && ground - _lowest[s] < FootOnGround && KneeAngle(s == 0 ? UpL : UpR, s == 0 ? 9 : KneeR, s == 0 ? FootL : FootR) >= StanceKnee - SoleKnee)
                    {
                        // Toe height over the foot, less the rest offset: positive is a toe
                        // lifted, negative a toe sunk. For example a toe 0.06 m above the foot
                        // with a rest offset of 0.04 m gives 0.02.
                        float sole = root.InverseTransformPoint(toe.position).y - ground - _sole0[s];
                        // The worst reading is kept by absolute size, so a sunk toe and a raised
                        // toe compete on the same scale.
                        if (Mathf.Abs(sole) > Mathf.Abs(_sole[s]))
                        {
                            _sole[s] = sole;
                            _soleAt[s] = t;
                        }
                    }
                }
                // Stored after both checks so the next frame's step is measured from this frame's
                // foot.
                _footWorld[s] = foot.position;
            }
        }

        /// <summary>
        /// Worst limb speed and the biggest change of a reach or turn between two
        /// frames the clock hands out: a step read at the disk's period is honest, not
        /// a skip (docs/LINT). The speeds the tempo rule needs (tools/clips.js tempo) are read here
        /// too, from the same bones.
        /// </summary>
        private void Speeds(BodyAnimator an, Transform root, float t, float dt, bool clipped)
        {
            // The per-frame peaks start at zero; the still-stretch test below reads them, so they
            // must cover only this frame.
            _sp = 0.0f;
            _spin0 = 0.0f;
            for (int i = 0; i < 4; i++)
            {
                if (_b[SpeedLimbs[i]] == null)
                {
                    continue;
                }
                Vector3 at = L(SpeedLimbs[i]);
                if (_limbSeen)
                {
                    // Metres per second from the limb's position in the root's frame; dt comes
                    // from the caller, and a zero dt here would give infinity.
                    float sp = (at - _limb[i]).magnitude / dt;
                    _sp = Mathf.Max(_sp, sp);
                    if (clipped)
                    {
                        // Per-limb worsts are only recorded while a clip is playing; the per-frame
                        // peak above is kept either way for the still test.
                        Worst w;
                        if (!_fast.TryGetValue(SpeedNames[i], out w))
                        {
                            // Starting at -1 means the first reading, even a zero speed, always
                            // replaces it.
                            _fast[SpeedNames[i]] = w = new Worst { V = -1.0f };
                        }
                        if (sp > w.V)
                        {
                            w.V = sp;
                            w.At = t;
                            // An empty string stands for no clip, so the report never holds a null
                            // name.
                            w.Clip = (_clipNow != null) ? _clipNow : "";
                            w.ClipAt = _momentNow;
                        }
                    }
                }
                _limb[i] = at;
            }
            // Set after the loop so every limb sees the same first-frame state; on the first frame
            // no speed is produced.
            _limbSeen = true;
            foreach (int ix in Turning)
            {
                if (_b[ix] == null)
                {
                    continue;
                }
                // The bone's turn relative to the root, so turning the whole body does not read as
                // a fast joint.
                Quaternion rot = Quaternion.Inverse(root.rotation) * _b[ix].rotation;
                if (_wasSeen[ix])
                {
                    // Degrees per second of change between this frame and the last one seen for
                    // this bone.
                    float sp = Quaternion.Angle(_was[ix], rot) / dt;
                    _spin0 = Mathf.Max(_spin0, sp);
                    if (clipped)
                    {
                        Worst w;
                        if (!_spin.TryGetValue(ix, out w))
                        {
                            _spin[ix] = w = new Worst { V = -1.0f };
                        }
                        if (sp > w.V)
                        {
                            w.V = sp;
                            w.At = t;
                            w.Clip = (_clipNow != null) ? _clipNow : "";
                            w.ClipAt = _momentNow;
                        }
                    }
                }
                _was[ix] = rot;
                _wasSeen[ix] = true;
            }
            // Tempo runs after both loops because it reads the speeds gathered here.
            Tempo(t);
            // A stretch the body is still in while its own clip is running.
            if (InShot && _limbSeen && _sp < StillM && _spin0 < StillDeg)
            {
                // A negative start marks no still stretch in progress.
                if (_stillFrom < 0.0f)
                {
                    _stillFrom = t;
                }
                // Only the longest still stretch is kept, with the time it began.
                if (t - _stillFrom > _still)
                {
                    _still = t - _stillFrom;
                    _stillAt = _stillFrom;
                }
            }
            else
            {
                // Any moving frame, or a frame outside the shot, ends the stretch.
                _stillFrom = -1.0f;
            }
        }

        /// <summary>
        /// The first clip the pose meets, judged on the body's own pose: the hips'
        /// height and the back's lean when a new clip comes on, against what the
        /// clip's own keys ask over its first moments. The numbers name the clip and
        /// say by how much it and the pose do not stand in it.
        /// </summary>
        private void Began(PAnimClip now, float hipsY, float t)
        {
            float lean, walk;
            // Lean is read every frame so the pose before a clip change is on hand when the next
            // clip starts.
            Lean(out lean, out walk, false);
            // A clip, not a pose: the pose held just before the new clip came on is
            // the one it is measured from.
            if (now != null && now.Name != _clipBefore && _poseWas)
            {
                _startClip = now;
                // The measure starts from the previous frame's pose, not the current one, because
                // the new clip has already moved the body this frame.
                _startHips = _hipsBefore;
                _startLean = _leanBefore;
                _startT = t;
            }
            _clipBefore = (now != null) ? now.Name : null;
            // Compared by reference: if the clip running is no longer the one watched, the pending
            // start is dropped before it is judged.
            if (_startClip != null && (object)now != (object)_startClip)
            {
                _startClip = null;
            }
            // Judged once the clip has run at least StartLeast, or its full fade-in if longer, so
            // the fade has finished carrying the body.
            if (_startClip != null && _momentNow >= Mathf.Max(StartLeast, _startClip.FadeIn))
            {
                PAnimClip c = _startClip;
                float at = _momentNow;
                // Cleared before judging so each start is judged exactly once.
                _startClip = null;
                // What the clip's own keys ask of the body's pose: its «move» height and
                // its back bones' bend between its first frame and this moment. The bones
                // a clip holds none of are zero, and the ask near zero.
                float bendAt = c.Bones.Contains("move") ? Mathf.Abs(c.Value("move", at).y - c.Value("move", 0.0f).y) : 0.0f;
                float leanAt = 0.0f;
                foreach (string nm in new[] { "Spine1", "Spine2", "body" })
                {
                    if (c.Bones.Contains(nm))
                    {
                        leanAt += Mathf.Abs(c.Value(nm, at).x - c.Value(nm, 0.0f).x);
                    }
                }
                // Positive means the hips are lower than before the clip came on.
                float there = _startHips - hipsY;
                // The motion the clip itself asks for is subtracted, so only the part it does not
                // explain counts; a result below zero means less than asked.
                float askH = Mathf.Abs(there) - bendAt;
                float askL = Mathf.Abs(lean - _startLean) - leanAt;
                // How far the pose is off, in units of the allowed hip drop and back
                // turn: over 1 is a pose the clip does not begin from.
                float k = Mathf.Max(askH / StartHips, askL / StartLean);
                // Only the worst start over the run is kept, and only when it is over the limit.
                if (k > 1.0f && k > _startOff)
                {
                    _startOff = k;
                    _startAt = _startT;
                    _startSaid = c.Name + " came on at " + N(_startT) + " s on a body not in the pose it begins from: over its first " + N(at) + " s the hips went " + N(Mathf.Abs(there)) + " m " + (there > 0.0f ? "down" : "up") + " and the back turned " + N(Mathf.Abs(lean - _startLean)) + " deg, where its own keys ask " + N(bendAt) + " m and " + N(leanAt) + " deg — its fade carried the body there: play first the clip or the part that brings the body to that pose (its row in docs/CLIPS.md, «від → до»), or a clip that begins from how the body stands";
                }
            }
            // Stored on every frame, clip change or not, so the next frame sees this frame's pose
            // as "before".
            _hipsBefore = hipsY;
            _leanBefore = lean;
            _poseWas = true;
        }

        /// <summary>
        /// The body at the thing's face, worst seen over the whole pass (docs/LINT):
        /// the head's nearest gap, fingertips through the surface, the limbs' depth
        /// sampled along their two bones, and the grip of each hand on the thing.
        /// </summary>
        private void PropChecks(BodyAnimator an, float t)
        {
            StoryPropView prop = _h.GetComponent<StoryPropView>();
            if (prop == null)
            {
                // With no prop view on the body nothing here is measured, and none of the worsts
                // change.
                return;
            }
            if (_b[Head] != null)
            {
                // The head's nearest gap is kept as a minimum; a negative distance means inside.
                float gap = prop.Distance(_b[Head].position);
                if (gap < _headProp)
                {
                    _headProp = gap;
                    _headPropAt = t;
                }
            }
            bool touches = false;
            // Stops at the first fingertip deeper than FingerDeep: one is enough to count the
            // frame as through.
            for (int h = 0; h < 2 && !touches; h++)
            {
                for (int i = 0; i < 5 && !touches; i++)
                {
                    Vector3 tip;
                    if (!Tip(h, i, out tip))
                    {
                        continue;
                    }
                    if (prop.Distance(tip) < -FingerDeep)
                    {
                        touches = true;
                    }
                }
            }
            if (touches)
            {
                // Counts frames with any fingertip through, not fingertips.
                _through++;
                _throughAt = t;
            }
            for (int i = 0; i < Limbs.Length; i++)
            {
                Transform a = _b[Limbs[i].A];
                Transform c = _b[Limbs[i].B];
                if (a == null || c == null)
                {
                    continue;
                }
                // The limb ending at bone 7 or 8 is sampled at its two ends; the others also at
                // the middle, p * 0.5 giving 0, 0.5 and 1.
                int pts = (Limbs[i].B == 7 || Limbs[i].B == 8) ? 1 : 2;
                for (int p = 0; p <= pts; p++)
                {
                    // Depth is the limb's thickness less the surface distance, so a positive value
                    // means the limb's skin reaches past the surface.
                    float depth = Limbs[i].Thick - prop.Distance(Vector3.Lerp(a.position, c.position, p * 0.5f));
                    if (depth > BodyDeep && depth > _limbDeep)
                    {
                        _limbDeep = depth;
                        _limbDeepAt = t;
                        _limbDeepOf = Limbs[i].Name;
                    }
                }
            }
            // The grip of a THING (docs/LINT): a hand whose «.on» channel is asked at
            // full weight has to hold the thing with its own palm and fingers.
            for (int h = 0; h < 2; h++)
            {
                string bad;
                float badAmt;
                // GripOf returns true whenever a full-weight grip is asked and the hand can be
                // read; bad is null when that grip is held as asked.
                if (GripOf(h == 0, an, prop, out bad, out badAmt))
                {
                    _gripOn[h] = true;
                    _gripNowWhy[h] = bad;
                    _gripNowBad[h] = badAmt;
                    // Frames under grip are counted whether good or not, so the bad share can be
                    // given as a fraction.
                    _gripFrames[h]++;
                    GripLook(h, an, prop, t);
                    if (bad != null)
                    {
                        _gripBad[h]++;
                        if (badAmt > _gripWorst[h])
                        {
                            _gripWorst[h] = badAmt;
                            _gripAt[h] = t;
                            _gripWhy[h] = bad;
                            _gripClip[h] = _clipNow;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One digit against the view's shown surface in its own frame (docs/LINT):
        /// in, on (the thumb on it), poking (the tip's end steep into it), stands off
        /// it on its tip, lies on it at any lesser inclination, or air (how far).
        /// </summary>
        private string DigitState(int side, int k)
        {
            float tip = _digTip[side, k];
            // The tip or the deeper joint past FingerDeep inside marks the digit in, before any
            // angle test.
            if (tip < -FingerDeep || _digMid[side, k] < -FingerDeep)
            {
                return "IN";
            }
            if (tip > GripTip)
            {
                return "air";
            }
            // The thumb is only in, air or on; its angle is not judged.
            if (k == 0)
            {
                return "on";
            }
            if (_digSteep[side, k] > GripSteep)
            {
                return "pokes";
            }
            // Steep into the surface is poking, steep away is standing on the tip; anything within
            // GripSteep either way lies on it.
            return (_digSteep[side, k] < -GripSteep) ? "stands" : "lies";
        }

        private string DigitsSaid(int side)
        {
            StringBuilder sb = new StringBuilder("palm " + M(_digPalm[side]));
            for (int k = 0; k < 5; k++)
            {
                if (_digHas[side, k])
                {
                    string v = DigitState(side, k);
                    sb.Append(" · ").Append(DigitWord[k]).Append(' ').Append(M(_digTip[side, k])).Append(' ').Append(v);
                    // The deeper of the finger's joints, when it is deeper than the tip.
                    if (v == "IN" && _digMid[side, k] < _digTip[side, k])
                    {
                        sb.Append(" (a joint ").Append(M(_digMid[side, k])).Append(')');
                    }
                    else if (k > 0 && v != "air")
                    {
                        // The inclination between this finger's last bone and the surface
                        // it lies on, in degrees.
                        sb.Append(' ').Append(Mathf.RoundToInt(_digSteep[side, k]));
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fixed three decimals in the invariant culture so reports read the same on any locale.
        /// </summary>
        private static string M(float v)
        {
            return v.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The hand's fingertips against any field that says how far a point is from
        /// the thing (the named limits' outline, the view's own surface in its own
        /// frame — docs/LINT). The thumb is counted apart, since the thing may be held
        /// between it and the flat.
        /// </summary>
        private void Digits(int side, Vector3 face, Func<Vector3, float> dist,
            Func<Vector3, Vector3> normal, List<string> off, out int lie, out int fingers, out bool thumb, out int shut)
        {
            lie = 0;
            fingers = 0;
            shut = 0;
            thumb = false;
            for (int k = 0; k < 5; k++)
            {
                Vector3 t;
                _digHas[side, k] = Tip(side, k, out t);
                if (!_digHas[side, k])
                {
                    continue;
                }
                int side2 = side;
                Transform tipB = _fing[side2, k, 1];
                float tipD = dist(t);
                _digTip[side, k] = tipD;
                // 9 m stands for a missing joint, far enough never to be the minimum.
                _digMid[side, k] = Mathf.Min((_fing[side2, k, 0] != null) ? dist(_fing[side2, k, 0].position) : 9.0f, (tipB != null) ? dist(tipB.position) : 9.0f);
                // The last bone on its own against the inward normal of the surface
                // at the tip, in degrees.
                Vector3 seg = (tipB != null) ? (t - tipB.position) : Vector3.zero;
                // The angle is the arcsine of the last bone's direction against the inward normal:
                // positive points into the surface, negative away; a bone under 0.1 mm gives zero.
                _digSteep[side, k] = (seg.sqrMagnitude > 1E-8f) ? Mathf.Asin(Mathf.Clamp(Vector3.Dot(seg.normalized, -normal(t)), -1.0f, 1.0f)) * Mathf.Rad2Deg : 0.0f;
                string v = DigitState(side, k);
                if (k == 0)
                {
                    thumb = v == "on";
                }
                else
                {
                    fingers++;
                    if (v == "lies")
                    {
                        lie++;
                    }
                    else
                    {
                        off.Add(DigitWord[k] + ((v == "IN") ? (" " + N(-Mathf.Min(tipD, _digMid[side, k])) + " m inside it") : (v == "pokes") ? (" pokes at it end on (" + Mathf.RoundToInt(_digSteep[side, k]) + " deg into its surface)") : (v == "stands") ? (" stands off it on its tip (" + Mathf.RoundToInt(-_digSteep[side, k]) + " deg off its surface)") : (" " + N(tipD) + " m in the air")));
                        // A finger in the air within GripShut of the palm's corner counts as
                        // curled shut.
                        if (v == "air" && Vector3.Distance(t, face) < GripShut)
                        {
                            shut++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A fixture against the body's own at-hand measure: the palm's corner is
        /// taken from the hand's facing, and every finger a way off is accounted
        /// apart (docs/LINT).
        /// </summary>
        private bool OnFixture(int side, Fixture f, BodyAnimator an, List<string> off, out int lie, out int fingers)
        {
            lie = 0;
            fingers = 0;
            Transform root = _h.transform;
            Transform palm = _b[(side == 0) ? 7 : 8];
            Vector3 dir, nrm;
            if (an == null || palm == null || !an.HandFacing(side == 0, palm, out dir, out nrm) || nrm.sqrMagnitude < 1E-8f)
            {
				return false;
			}
            // The palm's corner: 0.45 along the hand's facing and 1.5 cm out along the palm
            // normal; the same offsets appear in GripOf.
            Vector3 face = palm.position + dir * 0.45f + nrm.normalized * 0.015f;
            _digPalm[side] = f.Distance(root.InverseTransformPoint(face));
            bool thumb;
            int _;
            // The fixture works in the root's frame, so points go in through the inverse transform
            // and normals come back out to world.
            Digits(side, face, p => f.Distance(root.InverseTransformPoint(p)),
                p => root.TransformDirection(f.Normal(root.InverseTransformPoint(p))), off, out lie, out fingers, out thumb, out _);
			return true;
        }

        /// <summary>
        /// What a fixture says per hand: lying on it, the least fingers lying is the body's
        /// own touch on the raised thing (harness).
        /// </summary>
        private void TouchDigits(int side, Fixture f, BodyAnimator an, float t)
        {
            List<string> off = new List<string>();
            int lie, fingers;
            // A hand that cannot be read, or has no fingers, is not counted at all.
            if (!OnFixture(side, f, an, off, out lie, out fingers) || fingers == 0)
            {
                return;
            }
            _touchFrames[side]++;
            // Needs GripLie fingers lying, or all of them when fewer are present.
            if (lie >= Mathf.Min(GripLie, fingers))
            {
                return;
            }
            _touchBad[side]++;
            // Only the frame with the fewest fingers lying is described.
            if (lie < _touchLeast[side])
            {
                _touchLeast[side] = lie;
                _touchDigAt[side] = t;
                _touchDigOn[side] = f.Name;
                _touchDigWhy[side] = lie + " of " + fingers + " fingers lying on it: " + string.Join(", ", off.ToArray());
            }
        }

        /// <summary>
        /// Why the body's own hand in the channel's own grip does not hold the
        /// view's own thing as the ask names it (docs/LINT) — null when it does, and
        /// the reading's own worst in metres: a wrong «on» holds nothing.
        /// </summary>
        private bool GripOf(bool left, BodyAnimator an, StoryPropView view, out string why, out float bad)
        {
            why = null;
            bad = 0.0f;
            Vector3 on;
            float amt;
            Transform hand = _b[left ? 7 : 8];
            // Only a «.on» channel at full weight (Full or more) is judged; fading in or out is
            // not.
            if (an == null || view == null || hand == null || !an.ChannelNow((left ? "@LeftHand" : "@RightHand") + ".on", out on, out amt) || amt < Full)
            {
                return false;
            }
            Vector3 dir, nrm;
            if (!an.HandFacing(left, hand, out dir, out nrm) || nrm.sqrMagnitude < 1E-8f)
            {
                return false;
            }
            nrm.Normalize();
            // The palm's corner: from the hand bone along its facing, just off the
            // palm's surface.
            Vector3 face = hand.position + dir * 0.45f + nrm * 0.015f;
            float palm = view.Distance(face);
            Vector3 near = view.Closest(face);
            // Aimed when the palm is within 5 mm, or its normal points towards the nearest surface
            // point with a cosine above 0.2.
            bool aimed = palm < 0.005f || Vector3.Dot(nrm, (near - face).normalized) > 0.2f;
            int h = left ? 0 : 1;
            _digPalm[h] = palm;
            List<string> off = new List<string>();
            int lie, fingers;
            bool thumb;
            int shut;
            Digits(h, face, view.Distance, view.Normal, off, out lie, out fingers, out thumb, out shut);
            // A palm turned up under the thing holds it from below, whatever the thumb does.
            bool endHold = Vector3.Dot(nrm, Vector3.up) > GripUnder && palm <= GripPalm;
            List<string> got = new List<string>();
            if (palm > GripPalm)
            {
                got.Add("palm " + N(palm) + " m off it");
            }
            if (!aimed)
            {
                got.Add("palm turned away from it");
            }
            if (lie < Mathf.Min(GripLie, fingers))
            {
                got.Add("fingers lying on it " + lie + " of " + fingers + " (" + string.Join(", ", off.ToArray()) + ")");
            }
            // A missing thumb bone raises no thumb fault.
            if (!thumb && !endHold && _digHas[h, 0])
            {
                got.Add("the thumb " + ((_digTip[h, 0] < -FingerDeep || _digMid[h, 0] < -FingerDeep) ? "inside it" : (N(_digTip[h, 0]) + " m off it")));
            }
            // A fist before the thing is not a grasp of it: fingers in the air, curled
            // close to the palm.
            if (shut >= 3)
            {
                got.Add("shut to a fist before it (" + shut + " fingers curled to the palm)");
            }
            if (got.Count == 0)
            {
                return true;
            }
            why = string.Join(", ", got.ToArray());
            // The hand's worst reading in metres (each failure its own unit).
            bad = Mathf.Max(0.0f, palm - GripPalm) + (aimed ? 0.0f : 0.1f) + Mathf.Max(0, Mathf.Min(GripLie, fingers) - lie) * 0.03f
                + (thumb || endHold ? 0.0f : 0.03f) + (shut >= 3 ? 0.05f : 0.0f);
            return true;
        }

        /// <summary>
        /// One shot of a hand on the thing for the grip sheet, taken at most every
        /// so often: the wrist and the asked «.on» in the thing's frame, the thing's
        /// box, and each finger's bones, tip and channel keys in the hand's frame.
        /// </summary>
        private void GripLook(int side, BodyAnimator an, StoryPropView view, float t)
        {
            List<GripShot> shots = _gripShots[side];
            // Stops at GripShotsMost, and skips shots taken less than GripSheetEvery after the
            // last; a time earlier than the last one (a restart) is always taken.
            if (shots.Count >= GripShotsMost || (shots.Count > 0 && t >= shots[shots.Count - 1].T && t - shots[shots.Count - 1].T < GripSheetEvery))
            {
                return;
            }
            bool left = side == 0;
            Transform hand = _b[left ? 7 : 8];
            Vector3 dir, nrm;
            if (hand == null || !an.HandFacing(left, hand, out dir, out nrm) || dir.sqrMagnitude < 1E-8f || nrm.sqrMagnitude < 1E-8f)
            {
                return;
            }
            Vector3 propAt;
            Quaternion propRot;
            an.PropAt(out propAt, out propRot);
            // The hand's frame: z along its facing, y along the palm normal.
            Quaternion handInv = Quaternion.Inverse(Quaternion.LookRotation(dir, nrm));
            Quaternion propInv = Quaternion.Inverse(propRot);
            GripShot shot = new GripShot
            {
                T = t,
                Clip = _clipNow,
                ClipAt = _momentNow,
                PalmGap = _digPalm[side],
                Wrist = propInv * (hand.position - propAt),
                F = propInv * dir.normalized,
                N = propInv * nrm.normalized
            };
            float askW;
            an.ChannelNow((left ? "@LeftHand" : "@RightHand") + ".on", out shot.Asked, out askW);
            Vector3 bc, bs;
            Quaternion br;
            bool round;
            if (view.Box(out bc, out br, out bs, out round))
            {
                shot.BoxOff = Quaternion.Angle(propRot, br);
                shot.BoxAt = propInv * (bc - propAt);
            }
            for (int k = 0; k < 5; k++)
            {
                Transform[] bones = { _knuckle[side, k], _fing[side, k, 0], _fing[side, k, 1] };
                Vector3 tip;
                shot.Has[k] = bones[0] != null && bones[1] != null && bones[2] != null && Tip(side, k, out tip);
                if (!shot.Has[k])
                {
                    continue;
                }
                // Called again because the tip read in the test above is not kept past the
                // short-circuit.
                Tip(side, k, out tip);
                shot.Tip[k] = handInv * (tip - hand.position);
                for (int j = 0; j < 3; j++)
                {
                    int at = k * 3 + j;
                    shot.P[at] = handInv * (bones[j].position - hand.position);
                    shot.Q[at] = handInv * bones[j].rotation;
                    if (!an.ChannelNow((left ? "Left" : "Right") + "Hand" + Fingers[k] + (j + 1), out shot.Key[at], out shot.KeyW[at]))
                    {
                        shot.Key[at] = Vector3.zero;
                        // A weight of -1 marks a finger channel with no key; the sheet prints "-"
                        // for it.
                        shot.KeyW[at] = -1.0f;
                    }
                }
            }
            shots.Add(shot);
        }

        static string V4(Vector3 v)
        {
            return v.x.ToString("0.####", CultureInfo.InvariantCulture) + " " + v.y.ToString("0.####", CultureInfo.InvariantCulture) + " " + v.z.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The grip sheet (docs/LINT): the thing's own box and parts in its said frame,
        /// and per hand the shot nearest the middle of its time on the thing — the
        /// wrist, the asked place, the hand's facing, and per finger its bones' places
        /// and turns, their channel keys and its tip — so that a correction can be
        /// reckoned from the run (anim.js grip).
        /// </summary>
        internal string GripSheet(StoryPropView view, BodyAnimator an)
        {
            StringBuilder sb = new StringBuilder();
            Vector3 wp, bc, bs;
            Quaternion wr, br;
            bool round;
            if (view != null && an != null)
            {
                an.PropAt(out wp, out wr);
                if (view.Box(out bc, out br, out bs, out round))
                {
                    Quaternion wi = Quaternion.Inverse(wr);
                    sb.Append("grip sheet (node tools/anim.js grip <clip> reckons from it; m. The hand's frame: from the wrist bone, z its fingers' way — wrist to the middle knuckle —, y its palm's way, x = y × z; turns are quaternions x y z w in that frame. The thing's frame: as «.on» is said):\n");
                    sb.Append("grip thing: centre ").Append(V4(wi * (bc - wp))).Append(" size ").Append(V4(bs)).Append(round ? " round" : " box").Append(" off ").Append(N(Quaternion.Angle(wr, br))).Append(" deg\n");
                    // Every part of the thing apart, each in its own place, when it has
                    // more than one.
                    List<Vector3> pc = new List<Vector3>();
                    List<Vector3> ps = new List<Vector3>();
                    view.Parts(pc, ps);
                    if (pc.Count > 1)
                    {
                        for (int i = 0; i < pc.Count; i++)
                        {
                            sb.Append("grip part: centre ").Append(V4(wi * (pc[i] - wp))).Append(" size ").Append(V4(ps[i])).Append('\n');
                        }
                    }
                }
            }
            // Whether the header is already written; if the prop was gone, a shorter header is
            // written for the hands.
            bool any = sb.Length > 0;
            for (int h = 0; h < 2; h++)
            {
                List<GripShot> shots = _gripShots[h];
                if (shots.Count == 0)
                {
                    continue;
                }
                // The shot nearest the middle of the hand's time on the thing is taken as its
                // typical grip.
                float mid = (shots[0].T + shots[shots.Count - 1].T) * 0.5f;
                GripShot pick = shots[0];
                foreach (GripShot s in shots)
                {
                    if (Mathf.Abs(s.T - mid) < Mathf.Abs(pick.T - mid))
                    {
                        pick = s;
                    }
                }
                if (!any)
                {
                    sb.Append("grip sheet (the thing's look was gone by the report: the hands as they were on it; m, the hand's frame as on the stage):\n");
                    any = true;
                }
                string sd = (h == 0) ? "left" : "right";
                sb.Append("grip ").Append(sd).Append(" at ").Append(N(pick.T)).Append(" s (on the thing ").Append(N(shots[0].T)).Append("–").Append(N(shots[shots.Count - 1].T)).Append(" s, the thing then ").Append(N(pick.BoxOff)).Append(" deg off its said turn, its middle ").Append(V4(pick.BoxAt)).Append(" off its said place").Append((pick.Clip != null) ? (", the clip " + pick.Clip + " at " + N(pick.ClipAt) + " s") : "").Append("): wrist ").Append(V4(pick.Wrist)).Append(" asked ").Append(V4(pick.Asked)).Append(" f ").Append(V4(pick.F)).Append(" n ").Append(V4(pick.N)).Append(" palm ").Append(M(pick.PalmGap)).Append(" tips ").Append((_fingEnd[h, 2] != null) ? "bones" : "reckoned").Append('\n');
                for (int i = 0; i < 5; i++)
                {
                    if (pick.Has[i])
                    {
                        sb.Append("grip ").Append(sd).Append(' ').Append(Fingers[i]).Append(':');
                        for (int j = 0; j < 3; j++)
                        {
                            Quaternion q = pick.Q[i * 3 + j];
                            sb.Append(" | p ").Append(V4(pick.P[i * 3 + j])).Append(" q ").Append(q.x.ToString("0.#####", CultureInfo.InvariantCulture)).Append(' ').Append(q.y.ToString("0.#####", CultureInfo.InvariantCulture)).Append(' ').Append(q.z.ToString("0.#####", CultureInfo.InvariantCulture)).Append(' ').Append(q.w.ToString("0.#####", CultureInfo.InvariantCulture));
                            sb.Append(" key ").Append((pick.KeyW[i * 3 + j] < 0f) ? "-" : V4(pick.Key[i * 3 + j]) + " w " + N(pick.KeyW[i * 3 + j]));
                        }
                        sb.Append(" | tip ").Append(V4(pick.Tip[i])).Append((_fingEnd[h, i] != null) ? " bones" : " reckoned").Append('\n');
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// What the hand touched for real at the distance the code clip's touch rule
        /// names (docs/LINT): a ray along the hand's outward way against the real
        /// scene, the gap between the palm and the surface it meets kept.
        /// </summary>
        private void RealTouch(BodyAnimator an, bool left, Transform hand, Transform root, Vector3 tgt, Vector3 way, float t)
        {
            float touchAt;
            PAnimClip code = an.CodeClip(out touchAt);
            if (code == null || string.IsNullOrEmpty(code.Touch))
            {
                return;
            }
            string[] rule = code.Touch.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            float meant;
            // The touch rule is "wall <z>" or "piece <a> <z>"; anything else, or an unreadable
            // number, skips the check.
            if (rule[0] == "wall" && rule.Length > 1)
            {
                if (!float.TryParse(rule[1], NumberStyles.Float, CultureInfo.InvariantCulture, out meant))
                {
                    return;
                }
            }
            else if (!(rule[0] == "piece" && rule.Length > 2 && float.TryParse(rule[2], NumberStyles.Float, CultureInfo.InvariantCulture, out meant)))
            {
                return;
            }
            // Only measured when the asked point's z is within Meant of the rule's distance.
            if (Mathf.Abs(tgt.z - meant) > Meant)
            {
                return;
            }
            if (_realMask == 0)
            {
                // The scene's pieces, ground and shapes.
                _realMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "terrain", "vehicle");
            }
            Vector3 outward = root.TransformDirection(way).normalized;
            RaycastHit rh;
            // The ray starts RealBack behind the hand so a surface already touching is still met;
            // a miss reports RealFar as the gap.
            float gap = Physics.Raycast(hand.position - outward * RealBack, outward, out rh, RealFar, _realMask, QueryTriggerInteraction.Ignore) ? (rh.distance - RealBack - Palm) : RealFar;
            Keep((left ? "LeftHand" : "RightHand") + "@real surface", gap, t, tgt, left ? "@LeftHand" : "@RightHand", null);
            _realGap[(left ? 0 : 1)] = gap;
        }

        /// <summary>
        /// Keeps the farthest and the nearest reading of a clip's touch of a thing,
        /// with the asked point and the thing's spot at those moments (docs/LINT):
        /// the fixture's nearest point to the ask when the ask lies outside it, its
        /// centre when inside, and the ask itself when there is no fixture.
        /// </summary>
        private void Keep(string key, float gap, float t, Vector3 want, string limb, Fixture on)
        {
            Touch tc;
            if (!_touch.TryGetValue(key, out tc))
            {
                _touch[key] = tc = new Touch { Limb = limb };
            }
            // The point kept beside the ask: nearest fixture point when the ask is outside, its
            // centre when inside, the ask itself with no fixture.
            Vector3 near = on != null ? ((on.Distance(want) > 0.0f) ? on.Closest(want) : on.Center) : want;
            if (gap > tc.Far)
            {
                tc.Far = gap;
                tc.FarAt = t;
                tc.FarWant = want;
                tc.FarNear = near;
                tc.FarClip = _clipNow;
                tc.FarClipAt = _momentNow;
            }
            if (gap < tc.In)
            {
                tc.In = gap;
                tc.InAt = t;
                tc.InWant = want;
                tc.InNear = near;
                tc.InClip = _clipNow;
                tc.InClipAt = _momentNow;
            }
        }

        /// <summary>What the moving object may hold of the body's own head: the segment between
        /// its own head nod and its edge, against the head's own line and its own thickness beyond
        /// it (docs/LINT).</summary>
        private void InHead(Vector3 c, float r, Transform a, Transform b, float t, string what)
        {
            if (a == null)
            {
                return;
            }
            float d = (b != null) ? ToSegment(c, a.position, b.position) : Vector3.Distance(c, a.position);
            // Depth as a share of the radius: 1 at the axis, 0 at the edge, negative outside; the
            // radius is floored at 1 cm.
            float deep = 1.0f - d / Mathf.Max(0.01f, r);
            if (deep > _inHead)
            {
                _inHead = deep;
                _inHeadAt = t;
                _inHeadWhat = what;
            }
            if (d - r < _headGap)
            {
                _headGap = d - r;
                _headGapAt = t;
                _headGapWhat = what;
            }
        }

        /// <summary>
        /// How close the palm is to the body's own core: the point between the hand bone and
        /// its knuckle against the core's two segments, less a share of the width between the
        /// bones 3 and 4 (negative once inside it).
        /// </summary>
        private float PalmToBody(bool left)
        {
            int W = left ? 7 : 8;
            int T = left ? M1L : M1R;
            if (_b[W] == null || _b[0] == null || _b[1] == null || _b[2] == null)
            {
                // 9 m stands for unknown, so a missing bone never reads as touching.
                return 9.0f;
            }
            Vector3 tip = (_b[T] != null) ? (_b[W].position + _b[T].position) * 0.5f : _b[W].position;
            // The width between bones 3 and 4 sets the body's thickness; 0.36 m is used when
            // either is missing.
            float k = (_b[3] != null && _b[4] != null) ? Vector3.Distance(_b[3].position, _b[4].position) : 0.36f;
            float fence = Mathf.Min(ToSegment(tip, _b[0].position, _b[1].position), ToSegment(tip, _b[1].position, _b[2].position));
            // For example a 0.36 m width takes 0.115 m off, so a palm 0.1 m from the core line
            // reads -0.015, inside.
            return fence - 0.32f * k;
        }
    }
}
