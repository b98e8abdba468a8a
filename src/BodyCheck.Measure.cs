/*
 * Samples a character's pose once per frame and keeps, for each measured quantity, the most
 * extreme value seen so far together with its time and the animation clip name and moment that
 * produced it. Measure is the per-frame entry point; on its first call it runs First, which fills
 * the rest references (standing hip height, lean, chest axes, collarbone and wrist rests, toe
 * height) mostly from the body mesh's bind pose through Bind. Later frames compare against those
 * references, so First must run before any of them is read. NeckYaw, Lean and HeadAim turn bone
 * directions into angles for those checks.
 */
using UnityEngine;

namespace WeldaVex
{
    internal sealed partial class BodyCheck
    {
        /// <summary>
        /// Called once per frame with the sample time t; walked is only passed on to Feet. Nothing
        /// is recorded on a frame where _h, _vis or any of _b[0], _b[1], _b[2] is null. Because
        /// _b[1] is checked here, the later uses of _b[1].rotation need no null check of their own.
        /// </summary>
        internal void Measure(float t, bool walked = false)
        {
            if (_h == null || _vis == null || _b[0] == null || _b[1] == null || _b[2] == null)
            {
                return;
            }
            BodyAnimator an = BodyAnimator.Of(_h);
            Transform tr = _h.transform;
            // Clamped so the division by dt in the palm swing test can't divide by zero: a
            // deltaTime of 0 becomes 0.001.
            float dt = Mathf.Max(Time.deltaTime, 0.001f);
            // True only while the animator reports CodeBusy and the character moves slower than
            // MoveLimit. It gates the knee-cross and hand-behind checks below and is passed to
            // Speeds.
            bool clipped = an != null && an.CodeBusy
                && ((Character)_h).GetVelocity().magnitude < MoveLimit;
            _clippedNow = clipped;
            float at = 0f;
            // With no animator, kind is null, so _clipNow is null and _momentNow stays 0 for every
            // record made this frame.
            PAnimClip kind = an != null ? an.CodeClip(out at) : null;
            _clipNow = kind != null ? kind.Name : null;
            _momentNow = at;
            // Must come before the readings below, which use _hipsStood, _wristRest, _chestAhead,
            // _shRest and _faceAxis.
            if (_first)
            {
                First(tr);
            }
            // Reset at the start of every frame, so values from the previous frame never carry
            // into this one.
            _realGap[0] = _realGap[1] = 9f;
            _gripOn[0] = _gripOn[1] = false;
            Vector3 head = L(0);
            if (InScene)
            {
                Began(kind, head.y, t);
            }
            // _hipsLow is lowered here before the seat loop, so the seat test against _hipsLow
            // passes only on a frame that sets or equals the lowest L(0).y so far.
            _hipsHigh = Mathf.Max(_hipsHigh, head.y);
            _hipsLow = Mathf.Min(_hipsLow, head.y);
            // s = 0 is the left side and s = 1 the right. Left uses _b indices 7, 5 and 3 for the
            // hand, forearm and upper arm; right uses 8, 6 and 4.
            for (int s = 0; s < 2; s++)
            {
                bool left = s == 0;
                string prop = left ? "@LeftHand" : "@RightHand";
                Transform hand = _b[left ? 7 : 8];
                if (hand == null) { continue; }
                Vector3 pull = Vector3.zero;
                Vector3 nw = Vector3.zero;
                float full = 0f;
                // A hand counts as holding only when its channel weight reaches Full; pull
                // receives that channel's target.
                bool holds = an != null && an.ChannelNow(prop, out pull, out full) && full >= Full;
                Vector3 grasp = L(left ? 7 : 8);
                // whether this hand carries a prop
                float on = 0f;
                // A prop counts as on this hand when props are on and the ".on" channel weight is
                // at least 0.5.
                bool carries = an != null && an.PropOn
                    && an.ChannelNow(prop + ".on", out Vector3 before, out on) && on >= 0.5f;
                // Requires both the ".f" and ".n" channels and a non-zero normal. The ".f" values
                // read here are discarded; only nw is used.
                bool turned = holds && !carries && an.ChannelNow(prop + ".f", out Vector3 fwd, out float fwdFull)
                    && an.ChannelNow(prop + ".n", out nw, out float nFull) && nw.sqrMagnitude > 1e-06f;
                // The fixture is looked up at the held target only when the hand holds and carries
                // no prop.
                Fixture lying = holds && !carries ? At(pull) : null;
                if (turned || lying != null)
                {
                    // Palm error is the angle between the palm axis and the wanted facing. That
                    // facing is either the channel normal turned into world space or the direction
                    // from the grasp to the fixture's closest point. The largest error is kept.
                    if (an.HandFacing(left, hand, out Vector3 ox, out Vector3 ax) && ax.sqrMagnitude > 1e-08f)
                    {
                        Vector3 faceDir = turned ? tr.rotation * nw : tr.TransformDirection(lying.Closest(grasp) - grasp);
                        // A frame is skipped when the channel normal itself swings at PalmSwing
                        // degrees per second or more. For example, a 30 degree change over dt 0.02
                        // is 1500 deg/s. _nWas is updated only on frames where turned is true.
                        bool wholeHand = turned && _nWas[s].sqrMagnitude > 1e-06f
                            && Vector3.Angle(nw, _nWas[s]) / dt >= PalmSwing;
                        if (turned) { _nWas[s] = nw; }
                        if (faceDir.sqrMagnitude > 1e-06f && !wholeHand)
                        {
                            float off = Vector3.Angle(ax, faceDir);
                            if (off > _palm[s])
                            {
                                _palm[s] = off;
                                _palmAt[s] = t;
                            }
                        }
                    }
                    Transform knuckle = _b[left ? M1L : M1R];
                    Transform tip = _b[left ? M3L : M3R];
                    // the hand closed by intent
                    bool shut = an.ChannelNow(left ? "LeftHandMiddle1" : "RightHandMiddle1", out Vector3 grip, out float gFull)
                        && gFull > 0.5f && grip.x > CurlAsked;
                    if (knuckle != null && tip != null && !shut)
                    {
                        // Finger fold is the angle between the knuckle's direction from the hand
                        // and the tip's direction from the knuckle. 0 means straight, and the
                        // largest fold is kept.
                        float fold = Vector3.Angle(knuckle.position - hand.position, tip.position - knuckle.position);
                        if (fold > _curl[s])
                        {
                            _curl[s] = fold;
                            _curlAt[s] = t;
                            _curlClip[s] = _clipNow;
                            _curlClipAt[s] = _momentNow;
                        }
                    }
                    if (lying != null && full >= TouchFull && !shut)
                    {
                        TouchDigits(s, lying, an, t);
                    }
                }
                // back is measured along x between the grasp and L(6) for left, L(5) for right,
                // with the sign flipped per side. It is recorded only when the hand is past the
                // 0.05 x threshold and neither holds nor carries.
                Vector3 shoulder = L(left ? 6 : 5);
                float back = left ? grasp.x - shoulder.x : shoulder.x - grasp.x;
                bool across = left ? grasp.x > 0.05f : grasp.x < -0.05f;
                if (across && !holds && !carries)
                {
                    if (_b[left ? 6 : 5] != null && back > _past[s]) { _past[s] = back; _pastAt[s] = t; }
                }
                if (holds)
                {
                    // how far the elbow sits behind the chest
                    if (_b[left ? 5 : 6] != null)
                    {
                        Vector3 ahead;
                        // Without the chest's bind pose, the forward direction is world forward
                        // projected off the L(0) to L(2) line. With it, the stored chest forward
                        // is turned by the chest's current rotation and brought into root space.
                        if (!_chestKnown)
                        {
                            ahead = Vector3.ProjectOnPlane(Vector3.forward, (L(2) - L(0)).normalized).normalized;
                        }
                        else
                        {
                            ahead = tr.InverseTransformDirection(_b[1].rotation * _chestAhead).normalized;
                        }
                        float into = Vector3.Dot(L(1) - L(left ? 5 : 6), ahead);
                        if (into > _elbow[s]) { _elbow[s] = into; _elbowAt[s] = t; }
                    }
                }
                Transform upper = _b[left ? 3 : 4];
                Transform fore = _b[left ? 5 : 6];
                if (upper != null && fore != null)
                {
                    // Elbow fold is the angle at the forearm joint between the upper arm and the
                    // hand. The smallest over both sides is kept, along with which side it was.
                    float fold = Vector3.Angle(upper.position - fore.position, hand.position - fore.position);
                    if (fold < _fold) { _fold = fold; _foldAt = t; _foldSide = left ? "left" : "right"; }
                }
                if (lying != null && full >= TouchFull)
                {
                    // The gap is the fixture distance minus Palm, filed under a key made of the
                    // side and the fixture name.
                    Keep((left ? "LeftHand@" : "RightHand@") + lying.Name, lying.Distance(grasp) - Palm, t, pull, prop, lying);
                }
                foreach (Fixture spot in Fixtures)
                {
                    if (spot.Kind != "point" || !holds) { continue; }
                    float d = Vector3.Distance(grasp, spot.Center);
                    // The dictionary is keyed only by fixture name, so both hands share one entry
                    // and the closer hand's distance wins.
                    if (!_point.TryGetValue(spot.Name, out var kept) || d < kept) { _point[spot.Name] = d; }
                }
                // the wrist's turn about the forearm's line, and its bend off that line, against the rest pose
                if (_wristKnown[s] && fore != null)
                {
                    if (holds || carries)
                    {
                        // now is the hand's rotation in the forearm's frame, and twist is now
                        // relative to the rest pose. A negative w is flipped so the angle is taken
                        // the short way, which keeps turn within plus or minus 180.
                        Quaternion now = Quaternion.Inverse(fore.rotation) * hand.rotation;
                        Quaternion twist = Quaternion.Inverse(_wristRest[s]) * now;
                        if (twist.w < 0f) { twist = new Quaternion(-twist.x, -twist.y, -twist.z, -twist.w); }
                        // The roll axis is the hand's position in the forearm's frame, carried
                        // into the rest frame.
                        Vector3 line = Quaternion.Inverse(_wristRest[s]) * fore.InverseTransformPoint(hand.position);
                        Vector3 axis = line.normalized;
                        Vector3 vec = new Vector3(twist.x, twist.y, twist.z);
                        Vector3 along = Vector3.Project(vec, axis);
                        Quaternion rolled = new Quaternion(along.x, along.y, along.z, twist.w);
                        // The roll angle is twice the atan2 of the vector part along the axis and
                        // w. For a pure 90 degree roll, the vector part is sin 45 along the axis
                        // and w is cos 45, so atan2 gives 45 and turn is 90.
                        float turn = Mathf.DeltaAngle(0f, 2f * Mathf.Atan2(Vector3.Dot(vec, axis), twist.w) * Mathf.Rad2Deg);
                        // bent is what remains of the relative rotation after the roll is removed,
                        // which is the wrist's bend off the forearm line.
                        float bent = Quaternion.Angle(Quaternion.identity, twist * Quaternion.Inverse(Normal(rolled)));
                        if (turn > _wristTwist[s]) { _wristTwist[s] = turn; _wristTwistAt[s] = t; }
                        if (turn < _wristTwistLow[s]) { _wristTwistLow[s] = turn; _wristTwistLowAt[s] = t; }
                        // Every frame over WristBend without a prop is appended to _wristOver, not
                        // just the worst one, so the list grows by one entry per such frame.
                        if (bent > WristBend && !carries)
                        {
                            Vector3 put = Vector3.zero;
                            float putFull = 0f;
                            bool dropped = an != null && an.ChannelNow(prop + ".f", out put, out putFull)
                                && put.sqrMagnitude > 1e-06f;
                            _wristOver[s].Add(new BendAt()
                            {
                                T = t,
                                Clip = _clipNow,
                                ClipAt = _momentNow,
                                Bend = bent,
                                HasF = dropped,
                                F = dropped ? put.normalized : Vector3.zero,
                                Fore = tr.InverseTransformDirection(hand.position - fore.position).normalized
                            });
                        }
                        // Snapshot of the worst bend. _wristPalm falls back to Vector3.up when the
                        // palm axis can't be read.
                        if (bent > _wristBend[s])
                        {
                            _wristBend[s] = bent;
                            _wristBendAt[s] = t;
                            _wristBendClip[s] = _clipNow;
                            _wristBendClipAt[s] = _momentNow;
                            _wristOn[s] = carries;
                            _wristFore[s] = tr.InverseTransformDirection(hand.position - fore.position).normalized;
                            Vector3 was = Vector3.zero;
                            float wasFull = 0f;
                            _wristHasF[s] = !carries && an.ChannelNow(prop + ".f", out was, out wasFull)
                                && was.sqrMagnitude > 1e-06f;
                            _wristF[s] = _wristHasF[s] ? was.normalized : Vector3.zero;
                            _wristPalm[s] = an != null && an.HandFacing(left, hand, out Vector3 palmSide, out Vector3 palmAxis)
                                && palmAxis.sqrMagnitude > 1e-08f ? tr.InverseTransformDirection(palmAxis).normalized : Vector3.up;
                        }
                    }
                }
                if (Real && full >= TouchFull && an != null)
                {
                    RealTouch(an, left, hand, tr, pull, turned ? nw : Vector3.forward, t);
                }
            }
            for (int s = 0; s < 2; s++)
            {
                string prop = s == 0 ? "@LeftFoot" : "@RightFoot";
                if (_b[s == 0 ? FootL : FootR] == null || an == null) { continue; }
                // Feet are checked only when their channel weight reaches TouchFull. The fixture
                // is looked up one Sole below the aim, and the gap has Sole taken off.
                if (!an.ChannelNow(prop, out Vector3 aim, out float weight) || weight < TouchFull) { continue; }
                Fixture land = At(aim + Vector3.down * Sole);
                if (land == null) { continue; }
                Keep((s == 0 ? "LeftFoot@" : "RightFoot@") + land.Name,
                    land.Distance(L(s == 0 ? FootL : FootR)) - Sole, t, aim, prop, land);
            }
            foreach (Fixture seat in Fixtures)
            {
                if (seat.Kind != "seat") { continue; }
                // _hipsIn keeps the smallest seat gap over all frames. _hipsGap is overwritten
                // rather than minimised, and with several seats the last seat listed wins on that
                // frame.
                float gap = seat.Distance(head) - 0.1f;
                if (gap < _hipsIn) { _hipsIn = gap; _hipsInAt = t; _seat = seat.Name; _hipsInClip = _clipNow; _hipsInClipAt = _momentNow; }
                if (head.y > _hipsLow) { continue; }
                _hipsGap = gap; _seat = seat.Name; _hipsGapClip = _clipNow; _hipsGapClipAt = _momentNow;
            }
            // Taken from the distance between _b[3] and _b[4], or 0.36 when either is missing. The
            // body-check radius is 0.32 times it, so 0.36 gives 0.1152.
            float reachOneArm = _b[3] != null && _b[4] != null ? Vector3.Distance(_b[3].position, _b[4].position) : 0.36f;
            float inside = 0.32f * reachOneArm;
            CheckIn(7, -1, inside, t, "left hand");
            CheckIn(8, -1, inside, t, "right hand");
            CheckIn(5, 7, inside, t, "left forearm");
            CheckIn(6, 8, inside, t, "right forearm");
            if (_b[Head] != null)
            {
                // HeadShape runs only while _headRead is false.
                if (!_headRead) { HeadShape(reachOneArm); }
                HeadBall(tr, reachOneArm, out Vector3 center, out float radius);
                InHead(center, radius, _b[7], null, t, "left hand");
                InHead(center, radius, _b[8], null, t, "right hand");
                InHead(center, radius, _b[5], _b[7], t, "left forearm");
                InHead(center, radius, _b[6], _b[8], t, "right forearm");
            }
            Vector3 knL = L(9);
            Vector3 knR = L(KneeR);
            // Both knees share one record, so _knee is the lowest y of either knee.
            if (_b[9] != null && knL.y < _knee)
            {
                _knee = knL.y;
                _kneeAt = t;
                _kneeClip = _clipNow;
                _kneeClipAt = _momentNow;
            }
            if (_b[KneeR] != null && knR.y < _knee) { _knee = knR.y; _kneeAt = t; _kneeClip = _clipNow; _kneeClipAt = _momentNow; }
            for (int s = 0; s < 2; s++)
            {
                Transform cl = _b[s == 0 ? ShL : ShR];
                if (cl == null) { continue; }
                // Collarbone rotation is taken in the chest's frame and compared with its rest.
                // The largest error over both sides is kept.
                Quaternion now = Quaternion.Inverse(_b[1].rotation) * cl.rotation;
                float off = Quaternion.Angle(now, _shRest[s]);
                if (off > _shoulder) { _shoulder = off; _shoulderAt = t; _shoulderSide = s == 0 ? "left" : "right"; }
            }
            if (_b[Head] != null)
            {
                // When the chest's bind pose is known, _neck0 is 0, because NeckYaw already
                // measures from the bind forward.
                float yaw = Mathf.Abs(Mathf.DeltaAngle(_neck0, NeckYaw()));
                if (yaw > _neck) { _neck = yaw; _neckAt = t; }
            }
            Feet(tr, t, walked);
            Speeds(an, tr, t, dt, clipped);
            if (clipped)
            {
                // Recorded only while clipped. Hands are checked only once L(0).y has dropped more
                // than BentDown below the standing hip height, and only for hands whose channel is
                // not missed.
                float cross = Mathf.Max(knL.x, -knR.x);
                if (cross > _kneeCross) { _kneeCross = cross; _kneeCrossAt = t; }
                if (head.y < _hipsStood - BentDown)
                {
                    if (an != null && !an.Missed("@LeftHand", out _))
                    {
                        float behind = -L(7).z;
                        if (behind > _handBehind) { _handBehind = behind; _handBehindAt = t; }
                    }
                    if (an != null && !an.Missed("@RightHand", out _))
                    {
                        float behind = -L(8).z;
                        if (behind > _handBehind) { _handBehind = behind; _handBehindAt = t; }
                    }
                }
            }
            if (an != null)
            {
                // For each limb the animator reports missed, the largest align is kept. V starts
                // at -1, so the first miss is always recorded.
                foreach (BodyClips.Limb li in BodyClips.Limbs)
                {
                    if (!an.Missed(li.Name, out float align)) { continue; }
                    if (!_miss.TryGetValue(li.Name, out var kept))
                    {
                        _miss[li.Name] = kept = new Worst() { V = -1f };
                    }
                    if (align <= kept.V) { continue; }
                    kept.V = align;
                    kept.At = t;
                    kept.Clip = _clipNow;
                    kept.ClipAt = _momentNow;
                    // Any limb name other than the first three maps to the right-foot indices.
                    int top = li.Name == "@LeftHand" ? 3 : li.Name == "@RightHand" ? 4 : li.Name == "@LeftFoot" ? UpL : UpR;
                    int mid = li.Name == "@LeftHand" ? 5 : li.Name == "@RightHand" ? 6 : li.Name == "@LeftFoot" ? 9 : KneeR;
                    int end = li.Name == "@LeftHand" ? 7 : li.Name == "@RightHand" ? 8 : li.Name == "@LeftFoot" ? FootL : FootR;
                    kept.Joint = L(top);
                    // Reach is the sum of the two limb segments, or 0 when any of the three bones
                    // is missing.
                    kept.Reach = _b[top] != null && _b[mid] != null && _b[end] != null
                        ? Vector3.Distance(_b[top].position, _b[mid].position) + Vector3.Distance(_b[mid].position, _b[end].position) : 0f;
                    kept.OnThing = an.PropOn && an.ChannelNow(li.Name + ".on", out Vector3 it, out float howMuch) && howMuch >= 0.5f;
                    kept.Tgt = an.ChannelNow(li.Name, out Vector3 hit, out float certain) ? hit : Vector3.zero;
                }
            }
            if (an != null)
            {
                foreach (BodyClips.Limb li in BodyClips.Limbs)
                {
                    int idx = li.Name == "@LeftHand" ? 7 : li.Name == "@RightHand" ? 8 : li.Name == "@LeftFoot" ? FootL : FootR;
                    // Counts the frames where each limb has a solved target, and the frames where
                    // it ends up more than MovedFar from it. It also keeps the largest offset and
                    // its vector.
                    if (_b[idx] == null || !an.SolvedAt(li.Name, out Vector3 got)) { continue; }
                    Vector3 here = L(idx);
                    float off = Vector3.Distance(here, got);
                    _solvedFrames.TryGetValue(li.Name, out int f);
                    _solvedFrames[li.Name] = f + 1;
                    if (off > MovedFar)
                    {
                        _movedFrames.TryGetValue(li.Name, out int m);
                        _movedFrames[li.Name] = m + 1;
                    }
                    if (!_moved.TryGetValue(li.Name, out var kept))
                    {
                        _moved[li.Name] = kept = new Worst() { V = -1f };
                    }
                    if (off > kept.V)
                    {
                        kept.V = off;
                        kept.At = t;
                        kept.Tgt = L(idx) - got;
                    }
                }
            }
            if (an != null && an.PropOn)
            {
                PropChecks(an, t);
            }
            // where the head is pointed, against the aim point the clip carries for it
            if (an != null && _b[Head] != null && _faceAxis.sqrMagnitude > 0.01f && an.LookNow(out Vector3 watching, out float sure) && sure >= Full)
            {
                // The angle between the face axis and the direction to the clip's look target. It
                // is checked only when the look weight reaches Full.
                float off = Vector3.Angle(_b[Head].TransformDirection(_faceAxis), watching - _b[Head].position);
                if (off > _lookOff) { _lookOff = off; _lookOffAt = t; }
            }
            // each held want is checked where the body is now
            if (_wants != null) { foreach (Want w in _wants) { w.Look(this, t); } }
        }
        /// <summary>
        /// Returns q scaled to unit length. A near-zero q returns identity, so in that case bent
        /// becomes the full angle of the relative rotation.
        /// </summary>
        private static Quaternion Normal(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 1e-06f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
        /// <summary>
        /// Clears _first so it runs once. Each reference starts from this frame's pose and is
        /// replaced by the bind pose where Bind succeeds.
        /// </summary>
        private void First(Transform root)
        {
            _first = false;
            float rest = L(0).y;
            Lean(out float f, out float r, false);
            _hipsStood = rest;
            _lean0 = f;
            _roll0 = r;
            string legs = "the first frame (no skeleton to read)";
            string bend = "the first frame";
            if (Bind(0, out Vector3 b0, out _) && Bind(2, out Vector3 b2, out _))
            {
                Vector3 w = b2 - b0;
                _lean0 = Mathf.Atan2(w.z, Mathf.Max(0.01f, w.y)) * Mathf.Rad2Deg;
                _roll0 = Mathf.Atan2(w.x, Mathf.Max(0.01f, w.y)) * Mathf.Rad2Deg;
                legs = "the skeleton";
                if (Bind(UpL, out Vector3 upL, out _) && Bind(9, out Vector3 knee1, out _) && Bind(FootL, out Vector3 foot, out _))
                {
                    float s1 = Vector3.Distance(upL, knee1);
                    float s2 = Vector3.Distance(knee1, foot);
                    // Standing hip height uses the law of cosines on the two leg segments, with
                    // the knee at StanceKnee, plus FootRest and the hips' height above the upper
                    // leg. With segments of 0.45 and a knee at 180 degrees, the cosine is -1 and
                    // the leg part is 0.9.
                    _hipsStood = FootRest + Mathf.Sqrt(s1 * s1 + s2 * s2 - 2f * s1 * s2 * Mathf.Cos(StanceKnee * Mathf.Deg2Rad)) + (b0.y - upL.y);
                    bend = "the legs at " + N(StanceKnee) + " deg";
                }
            }
            Quaternion turn;
            _chestKnown = Bind(1, out Vector3 c0, out turn);
            // The chest's forward and up are stored in the chest bone's own frame, so turning them
            // by its current rotation gives its current axes.
            if (_chestKnown) { _chestAhead = Quaternion.Inverse(turn) * Vector3.forward; _chestUp = Quaternion.Inverse(turn) * Vector3.up; }
            for (int s = 0; s < 2; s++)
            {
                Transform cl = _b[s == 0 ? ShL : ShR];
                if (cl == null) { continue; }
                Quaternion now = Quaternion.identity;
                _shKnown[s] = _chestKnown && Bind(s == 0 ? ShL : ShR, out Vector3 at, out now);
                // The collarbone rest comes from the bind pose relative to the chest's bind
                // rotation. Failing that, it comes from this frame's rotation relative to the
                // chest.
                _shRest[s] = _shKnown[s] ? Quaternion.Inverse(turn) * now : Quaternion.Inverse(_b[1].rotation) * cl.rotation;
            }
            if (_b[Head] != null)
            {
                _faceAxis = BodyClips.RestFace(_h, _b[Head]);
                _neck0 = _chestKnown ? 0f : NeckYaw();
            }
            for (int s = 0; s < 2; s++)
            {
                if (!Bind(s == 0 ? 5 : 6, out Vector3 arm, out Quaternion at0)) { continue; }
                if (!Bind(s == 0 ? 7 : 8, out arm, out Quaternion hand)) { continue; }
                // The wrist rest is the hand's bind rotation in the forearm's bind frame. Wrist
                // checks in Measure run only for sides where both bones bind.
                _wristRest[s] = Quaternion.Inverse(at0) * hand;
                _wristKnown[s] = true;
            }
            for (int s = 0; s < 2; s++)
            {
                if (!Bind(s == 0 ? FootL : FootR, out Vector3 foot, out _)) { continue; }
                if (!Bind(s == 0 ? ToeL : ToeR, out Vector3 toes, out _)) { continue; }
                // The toe's rest height above the foot in the bind pose.
                _sole0[s] = toes.y - foot.y;
                _soleKnown[s] = true;
            }
            // A readable summary of which references came from the skeleton and which came from
            // the first frame.
            Stance = "references: straight from " + legs + " " + N(_lean0) + " deg (this frame " + N(f) + "), hips standing from "
                + bend + " " + N(_hipsStood) + " m (this frame " + N(rest) + "), the toe over the foot at rest "
                + (_soleKnown[0] ? N(_sole0[0]) : "-") + " / " + (_soleKnown[1] ? N(_sole0[1]) : "-")
                + " m, collarbones " + (_shKnown[0] && _shKnown[1] ? "from the skeleton" : "from the first frame")
                + ", chest and neck " + (_chestKnown ? "from the skeleton" : "from the first frame")
                + ", face " + (_faceAxis.sqrMagnitude > 0.01f ? "from the skeleton" : "-");
        }
        /// <summary>
        /// Finds the mesh bone whose BodyBuild.Real is _b[bone]. Its bind-pose world matrix is the
        /// renderer's local-to-world times the inverse bind pose. Position comes from column 3 and
        /// rotation from columns 2 and 1, both expressed in the character root's space. Returns
        /// false when there is no renderer, bones, mesh or match.
        /// </summary>
        private bool Bind(int bone, out Vector3 at, out Quaternion turn)
        {
            at = Vector3.zero;
            turn = Quaternion.identity;
            VisEquipment vis = _h.GetComponent<VisEquipment>();
            SkinnedMeshRenderer body = vis != null ? vis.m_bodyModel : null;
            if (body == null || body.bones == null || body.sharedMesh == null || _b[bone] == null) { return false; }
            Matrix4x4[] pose = body.sharedMesh.bindposes;
            for (int i = 0; i < body.bones.Length && i < pose.Length; i++)
            {
                if (body.bones[i] == null || BodyBuild.Real(body.bones[i]) != _b[bone]) { continue; }
                Matrix4x4 m = body.transform.localToWorldMatrix * pose[i].inverse;
                Transform root = _h.transform;
                at = root.InverseTransformPoint(m.GetColumn(3));
                turn = Quaternion.Inverse(root.rotation) * Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
                return true;
            }
            return false;
        }
        // The head's yaw against the chest, measured about the chest's own up axis. Without the chest's bind pose
        // this falls back to the yaw between the head's and the chest's forward axes.
        private float NeckYaw()
        {
            if (!_chestKnown)
            {
                Vector3 at = Vector3.ProjectOnPlane(_b[Head].forward, Vector3.up);
                Vector3 front = Vector3.ProjectOnPlane(_b[1].forward, Vector3.up);
                return Vector3.SignedAngle(front, at, Vector3.up);
            }
            // Both directions are flattened onto the plane across the chest's up axis. Returns 0
            // when the face points along that axis and nothing is left to measure.
            Vector3 up = _b[1].rotation * _chestUp;
            Vector3 ahead = Vector3.ProjectOnPlane(_b[1].rotation * _chestAhead, up);
            Vector3 sees = Vector3.ProjectOnPlane(_b[Head].TransformDirection(_faceAxis), up);
            return sees.sqrMagnitude < 1e-06f ? 0f : Vector3.SignedAngle(ahead, sees, up);
        }
        /// <summary>
        /// Forward and sideways lean of the L(0) to L(2) line, as atan2 of z and of x against y. y
        /// is held at 0.01 or more, so the result stays under 90 degrees. (0, 1, 1) gives 45
        /// forward. With rel set, the first-frame references are subtracted.
        /// </summary>
        private void Lean(out float forward, out float right, bool rel = false)
        {
            Vector3 up = L(2) - L(0);
            forward = Mathf.Atan2(up.z, Mathf.Max(0.01f, up.y)) * Mathf.Rad2Deg;
            right = Mathf.Atan2(up.x, Mathf.Max(0.01f, up.y)) * Mathf.Rad2Deg;
            if (rel)
            {
                forward = forward - _lean0;
                right = right - _roll0;
            }
        }
        /// <summary>
        /// The face direction in root space becomes pitch and yaw: for example (0, 0.5, 0.866)
        /// gives up 30 and right 0. Both stay 0 when there is no head or face axis.
        /// </summary>
        private void HeadAim(out float up, out float right)
        {
            up = 0f;
            right = 0f;
            if (_b[Head] == null || _faceAxis.sqrMagnitude < 0.01f) { return; }
            Vector3 d = _h.transform.InverseTransformDirection(_b[Head].TransformDirection(_faceAxis)).normalized;
            up = Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg;
            right = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }
    }
}
