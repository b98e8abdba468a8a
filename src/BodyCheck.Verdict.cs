/*
 * Turns the worst values gathered over a run of body checks into readable problem lines, each with
 * its reason and often a ready-to-paste repair command. Verdict compares each per-side and
 * whole-body maximum against its threshold and passes every breach to Say. Say appends the line to
 * the caller's list and, when it carries a time, to the shared Moments timeline. The fix helpers
 * first resolve a clip part to its whole clip and time with WholeOf, then check with Fixable that
 * the clip itself keys the channel. They then pick the nearest key with KeyNear and format
 * commands through FixLine. CheckIn is the one accumulator here: it keeps the deepest point found
 * toward the spine line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    sealed partial class BodyCheck
    {
        /// <summary>
        /// Measures how far a body point has sunk toward the line through body points 0, 1 and 2,
        /// and keeps the deepest case with its time and label for the [inside] line. When b is not
        /// negative, the midpoint of points a and b is measured instead of a alone.
        /// </summary>
        void CheckIn(int a, int b, float r, float t, string what)
        {
            // If either point is missing, the sample is skipped entirely, so a lost transform
            // never changes the record.
            if (_b[a] == null || (b >= 0 && _b[b] == null)) return;
            Vector3 at = b >= 0
                ? (_b[a].position + _b[b].position) * .5f
                : _b[a].position;
            // Measures to the nearer of the two segments 0–1 and 1–2, so the spine is treated as a
            // bent polyline rather than one straight line.
            var d = Mathf.Min(ToSegment(at, _b[0].position, _b[1].position),
                              ToSegment(at, _b[1].position, _b[2].position));
            // The result is 1 on the spine line, 0 at distance r, and negative beyond it; e.g. r
            // 0.2 m and d 0.05 m give 0.75, reported as 75% of the way to the spine. The .01 floor
            // keeps a zero or negative radius from dividing by zero.
            var inside = 1f - d / Mathf.Max(.01f, r);
            // Strict greater-than keeps the earliest sample among equal depths.
            if (inside > _inside) { _inside = inside; _insideAt = t; _insideWhat = what; }
        }

        /// <summary>
        /// Returns the distance from p to the closest point on segment a–b.
        /// </summary>
        static float ToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // u is where p projects onto the segment, as a fraction of its length, clamped to 0..1
            // so points past an end measure to that end. E.g. a (0,0,0), b (0,1,0) and p (0.3,2,0)
            // give u 2, clamped to 1, and a distance of about 1.04. A segment shorter than about a
            // millimetre counts as the point a.
            float u = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector3.Distance(p, a + ab * u);
        }

        /// <summary>
        /// Every problem goes into the caller's list. Only lines with a time of zero or more also
        /// go on the Moments timeline, which is why the seat-hover and point lines pass -1.
        /// </summary>
        void Say(List<string> bad, string line, float at)
        {
            bad.Add(line);
            if (at >= 0) Moments.Add(new KeyValuePair<float, string>(at, line));
        }

        /// <summary>
        /// Reads the recorded worst values and appends one line per breached threshold to bad, in a
        /// fixed order. The per-hand checks come first, left then right, then the per-key maps,
        /// then the whole-body checks. When who is not empty, it prefixes every line.
        /// </summary>
        internal void Verdict(List<string> bad, string who)
        {
            // Moments is shared state on the instance; clearing it first makes it hold only this
            // verdict's moments.
            Moments.Clear();
            var pre = who.Length > 0 ? who + ": " : "";
            var side = new[] { "left", "right" };
            var bone = new[] { "Left", "Right" };
            // Index 0 is left and 1 is right in every per-side array, matching side and bone.
            for (var s = 0; s < 2; s++)
            {
                var hn = "@" + bone[s] + "Hand";
                if (_palm[s] > PalmOff)
                    Say(bad, pre + "[palm] " + side[s] + " palm faces " + N(_palm[s]) +
                        " deg off what " + hn + ".n says (or off the surface it is held on) at " +
                        N(_palmAt[s]) + " s: the core turns the hand itself, so this is its " +
                        "weight short or a fixture's surface — see the wrist line for what the arm can do",
                        _palmAt[s]);
                // The twist check runs only when the two limits form a real range and the recorded
                // low does not exceed the recorded high. Each direction is then reported on its
                // own, with its own time.
                if (WristTwistTo > WristTwistFrom && _wristTwistLow[s] <= _wristTwist[s])
                {
                    // a wrist turns only so far round the forearm: both ways round
                    if (_wristTwist[s] > WristTwistTo)
                        Say(bad, pre + "[twist] " + side[s] + " wrist twisted " + N(_wristTwist[s]) +
                            " deg round the forearm at " + N(_wristTwistAt[s]) + " s, past " +
                            N(WristTwistTo) + ": no wrist turns so — turn " + hn +
                            ".n / .on.n back, or move the hand", _wristTwistAt[s]);
                    if (_wristTwistLow[s] < WristTwistFrom)
                        Say(bad, pre + "[twist] " + side[s] + " wrist twisted " + N(_wristTwistLow[s]) +
                            " deg round the forearm at " + N(_wristTwistLowAt[s]) + " s, past " +
                            N(WristTwistFrom) + ": no wrist turns so — turn " + hn +
                            ".n / .on.n back, or move the hand", _wristTwistLowAt[s]);
                }
                // BendOver adds a note when the bend is held rather than momentary, and BendFix
                // writes the repair for the worst bend.
                if (_wristBend[s] > WristBend)
                    Say(bad, pre + "[bend] " + side[s] + " wrist bent " + N(_wristBend[s]) +
                        " deg off the forearm at " + N(_wristBendAt[s]) + " s: no wrist bends so" +
                        BendOver(s) + " — " + BendFix(s, hn), _wristBendAt[s]);
                if (_curl[s] > FistCurl)
                    Say(bad, pre + "[fist] " + side[s] + " hand closed to a fist (" + N(_curl[s]) +
                        " deg) at " + N(_curlAt[s]) + " s while its palm is set: open the fingers (" +
                        bone[s] + "HandIndex1/2, Middle1/2, Ring1/2, Pinky1/2 about −25)" +
                        FistFix(s, bone[s]), _curlAt[s]);
                // The suggested shift adds 3 cm of margin: a hand sticking out 0.05 m is asked to
                // come 0.08 m nearer the middle.
                if (_past[s] > Past)
                    Say(bad, pre + "[past] " + side[s] + " hand sticks out " + N(_past[s]) +
                        " m past the other elbow at " + N(_pastAt[s]) + " s: bring its x " +
                        N(_past[s] + .03f) + " m nearer the middle (onto the other arm)", _pastAt[s]);
                if (_elbow[s] > ElbowBack)
                    Say(bad, pre + "[elbow] " + side[s] + " elbow " + N(_elbow[s]) +
                        " m behind the chest at " + N(_elbowAt[s]) + " s: turn its pole (" + hn + ".p) out and forward", _elbowAt[s]);
            }
            // Each entry holds a limb's worst miss; MissFix adds the geometry and, where the clip
            // allows, a set command.
            foreach (var m in _miss)
                if (m.Value.V > MissFar)
                    Say(bad, pre + "[miss] " + m.Key + " misses by " + N(m.Value.V) + " m at " + N(m.Value.At) +
                        " s with its weight on: out of reach" + MissFix(m.Key, m.Value), m.Value.At);
            // The test is a negated <= so that a NaN distance is reported too, since every
            // comparison with NaN is false.
            foreach (var mv in _moved)
                if (!(mv.Value.V <= MovedFar))
                {
                    // A limb missing from either count map reads 0, because TryGetValue writes the
                    // default when the key is absent.
                    int fr = 0, fn = 0;
                    _movedFrames.TryGetValue(mv.Key, out fr);
                    _solvedFrames.TryGetValue(mv.Key, out fn);
                    Say(bad, pre + "[moved] " + mv.Key + " stands " + M(mv.Value.V) +
                        " m off where the pose put it at " + N(mv.Value.At) +
                        " s (by " + V4(mv.Value.Tgt) +
                        " in the body's frame: x right, y up, z ahead; over the limit in " +
                        fr + " of the " + fn + " frames it was solved): something moves that " +
                        "limb AFTER our pose in the same frame — the game's own step on this " +
                        "body, or a later layer. No key of the clip mends it and every number " +
                        "of that limb here is of the moved one: it is the core's to find " +
                        "(BodyAnimator against what runs after it), say it before judging the clip",
                        mv.Value.At);
                }
            foreach (var f in _fast)
            {
                // Keys ending in Foot use the foot limit; every other key is judged as a hand.
                var foot = f.Key.EndsWith("Foot", StringComparison.Ordinal);
                var limit = foot ? FootFast : HandFast;
                // The pace fix is looked up in the clip that was playing, at the clip time stored
                // with the peak. The key is prefixed with @ so it names the clip's target channel.
                if (f.Value.V > limit)
                    Say(bad, pre + "[fast] " + f.Key + " flies at " + N(f.Value.V) +
                        " m/s at " + N(f.Value.At) + " s: too sudden" +
                        Slower(BodyClips.Find(f.Value.Clip), "@" + f.Key, f.Value.ClipAt, limit, f.Value.V),
                        f.Value.At);
            }
            // Keys index the Names table, and the angular speed is printed without decimals.
            foreach (var k in _spin)
                if (k.Value.V > BoneJerk)
                    Say(bad, pre + "[jerk] " + Names[k.Key] + " at " + k.Value.V.ToString("0", CultureInfo.InvariantCulture) +
                        " deg/s at " + N(k.Value.At) + " s: a jerk" + JerkFix(k.Key, k.Value), k.Value.At);
            // left/right apart: two circles run through each other without
            // skating — reading them as one summed the two feet' NET travel
            // and called it a slide.
            if (Mathf.Max(_slid[0], _slid[1]) > FootSlide)
                Say(bad, pre + "[slide] a foot slid along the ground" +
                    " (L " + N(_slid[0]) + " m, R " + N(_slid[1]) + " m in the whole run; most: the " +
                    _slideFoot + " at " + N(_slideAt) + " s):" +
                    " on ice — lift it before it moves, and let its key before it lands" +
                    " stand over the spot it lands on", _slideAt);
            if (_kneeCross > KneeCross)
                Say(bad, pre + "[knee] a knee crossed the body's middle by " + N(_kneeCross) + " m at " + N(_kneeCrossAt) +
                    " s: set @LeftFoot.p / @RightFoot.p", _kneeCrossAt);
            if (_handBehind > HandBehindFar)
                Say(bad, pre + "[free] a free hand swings " + N(_handBehind) + " m behind the body while bent at " +
                    N(_handBehindAt) + " s: give it a target (the knee)", _handBehindAt);
            if (_headProp < HeadNear)
                Say(bad, pre + "[prop-head] the head comes within " + N(_headProp) + " m of the prop at " + N(_headPropAt) +
                    " s: hold it farther", _headPropAt);
            // A positive sole value means the toe is up, with the foot on its heel; a negative one
            // means the heel is up. The magnitude is compared, so both directions count.
            for (var f = 0; f < 2; f++)
                if (Mathf.Abs(_sole[f]) > SoleTilt)
                    Say(bad, pre + "[sole] the " + (f == 0 ? "left" : "right") + " foot stands " +
                        (_sole[f] > 0 ? "on its heel, the toe " + N(_sole[f]) + " m up in the air" : "up on its toes, the heel " + N(-_sole[f]) + " m up") +
                        " at " + N(_soleAt[f]) + " s: the sole flat on the ground (the foot's turn, or its target lower)",
                        _soleAt[f]);
            if (_lookOff > LookMiss)
                Say(bad, pre + "[look] the face stays " + N(_lookOff) + " deg off its @Look point at " +
                    N(_lookOffAt) + " s: past what the head turns (BodyClips.LookMost) — turn the body toward it, or bring the point nearer the face's way", _lookOffAt);
            // Any depth above zero is reported; there is no tolerance here.
            if (_limbDeep > 0)
                Say(bad, pre + "[prop-limb] the " + _limbDeepOf + " goes " + N(_limbDeep) + " m into the prop at " +
                    N(_limbDeepAt) + " s: hold it off the body", _limbDeepAt);
            // Fires only when the hand was on a surface in at least one frame and the bad frames
            // exceed the GripShare fraction of those frames; e.g. with 40 frames on the surface,
            // bad frames must exceed 40 × GripShare.
            for (var s = 0; s < 2; s++)
                if (_touchFrames[s] > 0 && _touchBad[s] > _touchFrames[s] * GripShare)
                    Say(bad, pre + "[touch-fingers] " + side[s] + " hand is held on the " + _touchDigOn[s] +
                        " with its fingers not on it in " + _touchBad[s] + " of " + _touchFrames[s] +
                        " frames (worst at " + N(_touchDigAt[s]) + " s: " + _touchDigWhy[s] +
                        "): a palm on a surface lays its fingers on it — their keys (" + bone[s] +
                        "HandIndex1/2 … Pinky1/2; node tools/anim.js grip presets says the keys " +
                        "that straighten this hand's fingers)",
                        _touchDigAt[s]);
            if (_through > 0)
                Say(bad, pre + "[prop-fingers] fingers inside the prop in " +
                    _through.ToString("0", CultureInfo.InvariantCulture) + " frames (last at " +
                    N(_throughAt) + " s): move the wrist out past its edge", _throughAt);
            // Uses the same ratio rule as the finger check, counted over the frames the hand is on
            // the prop. A missing clip name prints as a placeholder, and only the text before the
            // first dot is used, so the command names the whole clip.
            for (var s = 0; s < 2; s++)
                if (_gripFrames[s] > 0 && _gripBad[s] > _gripFrames[s] * GripShare)
                    Say(bad, pre + "[grip] " + side[s] + " hand does not hold the prop in " +
                        _gripBad[s] + " of " + _gripFrames[s] + " frames it is on it (worst at " +
                        N(_gripAt[s]) + " s: " + _gripWhy[s] +
                        "): its palm on the thing, turned to it (@" + bone[s] + "Hand.on, .on.n), " +
                        "the fingers lying on it (" + bone[s] +
                        "HandIndex1/2 … Pinky1/2), the thumb on it, not a fist — node tools/anim.js grip " +
                        (_gripClip[s] ?? "<clip>").Split('.')[0] +
                        " reckons the wrist's place and each finger's bend from this take's " +
                        "sheet: do not turn them by eye", _gripAt[s]);
            if (_shoulder > ShoulderBent)
                Say(bad, pre + "[shoulder] " + _shoulderSide + " shoulder bent " +
                    _shoulder.ToString("0", CultureInfo.InvariantCulture) + " deg off its stance at " +
                    N(_shoulderAt) + " s: a reach out of the arm's length pulls it", _shoulderAt);
            // The elbow angle is reported when it falls below the limit, because a smaller angle
            // is a tighter fold.
            if (_fold < ElbowFold)
                Say(bad, pre + "[fold] " + _foldSide + " elbow folded to " +
                    _fold.ToString("0", CultureInfo.InvariantCulture) + " deg at " + N(_foldAt) + " s", _foldAt);
            if (_neck > NeckMost)
                Say(bad, pre + "[neck] head turned " + _neck.ToString("0", CultureInfo.InvariantCulture) +
                    " deg off the chest at " + N(_neckAt) + " s", _neckAt);
            // Keys pair a hand and an object as hand@object. Each key must contain @, because both
            // substrings are cut at its first occurrence.
            foreach (var tc in _touch)
            {
                var hand = tc.Key.Substring(0, tc.Key.IndexOf('@'));
                var obj = tc.Key.Substring(tc.Key.IndexOf('@') + 1);
                // A probe that ran out to within 1 cm of its full range on a real surface found
                // nothing there, so the problem is blamed on the world rather than the clip. The
                // else-if keeps the plain gap line from repeating it.
                if (tc.Value.Far >= RealFar - .01f && obj == "real surface")
                    Say(bad, pre + "[touch] " + hand + " has NOTHING to touch at " + N(tc.Value.FarAt) +
                        " s: no surface within " + N(RealFar - RealBack) +
                        " m along its palm — the thing is not there in this world (a door open, a piece gone or" +
                        " not built): not the clip; the scene's «test:» line sets the world it is checked in" +
                        " (gate_shut 2026-11-10: the hall's gate stood open)",
                        tc.Value.FarAt);
                else if (tc.Value.Far > TouchFar)
                    Say(bad, pre + "[touch] " + hand + " " + N(tc.Value.Far) + " m off the " + obj +
                        " at " + N(tc.Value.FarAt) + " s: its target " + V(tc.Value.FarWant) +
                        " — bring it " + N(tc.Value.Far) + " m onto the surface" + TouchFix(tc.Value, true), tc.Value.FarAt);
                // In is signed: a negative value means the hand target went into the surface, and
                // the line asks to move it out by that depth.
                if (tc.Value.In < -TouchIn)
                    Say(bad, pre + "[touch] " + hand + " " + N(-tc.Value.In) + " m into the " + obj +
                        " at " + N(tc.Value.InAt) + " s: its target " + V(tc.Value.InWant) +
                        " — move it " + N(-tc.Value.In) + " m out" + TouchFix(tc.Value, false), tc.Value.InAt);
            }
            // Both seat checks need a seat name. Penetration hands MoveFix a positive amount, to
            // raise the body, and hovering hands it a negative one, to lower it. The hover line
            // has no single moment, so it passes -1.
            if (_seat.Length > 0 && _hipsIn < -TouchIn)
                Say(bad, pre + "[seat] the hips " + N(-_hipsIn) + " m into the " + _seat + " at " + N(_hipsInAt) +
                    " s: lower the body less («move» y)" + MoveFix(_hipsInClip, _hipsInClipAt, -_hipsIn), _hipsInAt);
            if (_seat.Length > 0 && _hipsGap > SeatHover)
                Say(bad, pre + "[seat] the hips hover " + N(_hipsGap) + " m over the " + _seat +
                    " at their lowest: lower the body that much more («move» y)" + MoveFix(_hipsGapClip, _hipsGapClipAt, -_hipsGap), -1f);
            // Each named point holds the nearest distance any hand came to it over the run.
            foreach (var p in _point)
                if (p.Value > PointNear)
                    Say(bad, pre + "[point] no hand comes nearer than " + N(p.Value) + " m to the " + p.Key, -1f);
            if (_inside > InsideDeep)
                Say(bad, pre + "[inside] " + _insideWhat + " inside the body (" + N(_inside * 100) + "% of the way to the spine) at " +
                    N(_insideAt) + " s: move it out in front of the chest", _insideAt);
            if (_still > StillFor)
                Say(bad, pre + "[still] nothing of the body moves for " + N(_still) + " s from " + N(_stillAt) +
                    " s while it is in the picture of a shot: an actor stood like a post — a clip, a look, a" +
                    " turn of the head there, or a shot that is not of it",
                    _stillAt);
            // An already formed start message is passed through unchanged.
            if (_startSaid != null) Say(bad, pre + "[start] " + _startSaid, _startAt);
            // Uses the same measure as [inside], but toward the head's middle.
            if (_inHead > HeadDeep)
                Say(bad, pre + "[head] " + _inHeadWhat + " inside the head (" + N(_inHead * 100) +
                    "% of the way to its middle) at " + N(_inHeadAt) +
                    " s: move it out onto the head's surface (in front of the brow, beside the temple)", _inHeadAt);
            // a knee under the ground: the body goes lower than the leg folds,
            // so the «move» height is the remedy.
            if (_knee < -KneeUnder)
                Say(bad, pre + "[knee-under] a knee " + N(-_knee) + " m under the ground at " + N(_kneeAt) +
                    " s: the body goes lower than the leg folds — raise «move» y there" + MoveFix(_kneeClip, _kneeClipAt, -_knee + KneeUnder), _kneeAt);
        }

        /// <summary>
        /// Every repair command goes through here, so it prints on its own indented line as a
        /// complete tool invocation.
        /// </summary>
        internal static string FixLine(string text)
            => "\n      fix: node tools/anim.js " + text;

        /// <summary>
        /// Turns a name of the form clip.part into the whole clip: clip becomes the text before the
        /// first dot and at is moved by the part's From. E.g. part b of walk starting at 1.5 s
        /// turns walk.b at 0.4 into walk at 1.9. Returns whether the whole clip exists. Empty or
        /// null input returns false and leaves both values alone.
        /// </summary>
        internal static bool WholeOf(ref string clip, ref float at)
        {
            if (string.IsNullOrEmpty(clip)) return false;
            var cut = clip.IndexOf('.');
            // A name that starts with a dot is not split.
            if (cut > 0)
            {
                var ac = BodyClips.Find(clip.Substring(0, cut));
                var part = clip.Substring(cut + 1);
                // An unknown part leaves at unchanged, while the name is still cut down to the
                // whole clip.
                if (ac != null)
                    foreach (var pt in ac.Parts)
                        if (pt.Name == part) { at += pt.From; break; }
                clip = clip.Substring(0, cut);
            }
            return BodyClips.Find(clip) != null;
        }

        /// <summary>
        /// True only when the whole clip keys this exact channel and the channel's bone does not
        /// ride on another bone through Follow.
        /// </summary>
        static bool Fixable(string clip, string channel)
        {
            if (string.IsNullOrEmpty(clip)) return false;
            var ac = BodyClips.Find(clip.Split('.')[0]);
            // A channel such as @LeftHand.f reduces to @LeftHand for the Follow lookup; names
            // without a leading @ or without a dot stay whole.
            var bone = channel.Length > 0 && channel[0] == '@' && channel.IndexOf('.') > 0
                ? channel.Substring(0, channel.IndexOf('.')) : channel;
            return ac != null && ac.Bones.Contains(channel) && !ac.Follow.ContainsKey(bone);
        }

        /// <summary>
        /// Returns the time of the key in clip that carries channel and lies nearest to at, within
        /// 9 s. Without such a key it returns at rounded to hundredths, e.g. 1.234 becomes 1.23. On
        /// equal distances the earlier-visited key is kept.
        /// </summary>
        internal static float KeyNear(string clip, string channel, float at)
        {
            var c = BodyClips.Find(clip);
            var best = Mathf.Round(at * 100f) / 100f;
            var gap = 9f;
            if (c != null)
                foreach (var k in c.Keys)
                    if (k.Has(channel) && Mathf.Abs(k.T - at) < gap) { gap = Mathf.Abs(k.T - at); best = k.T; }
            return best;
        }

        // What the clip's «want» lines ask of this hand for the moment at hand;
        // null where the clip holds no line for it.
        static string WantPins(string clip, string limb, float at)
        {
            var c = BodyClips.Find(clip);
            // Only hand limbs have want lines, and the side comes from whether the limb name
            // contains Left.
            if (c == null || !limb.EndsWith("Hand", StringComparison.Ordinal)) return null;
            var side = limb.IndexOf("Left", StringComparison.Ordinal) >= 0 ? "left" : "right";
            foreach (var line in c.Wants)
            {
                // A want line reads as a time or time range, then hand, then the side or both,
                // then near or touches; any other line is skipped.
                var w = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (w.Length < 4 || w[1] != "hand") continue;
                if (w[2] != side && w[2] != "both") continue;
                if (w[3] != "near" && w[3] != "touches") continue;
                var dash = w[0].IndexOf('-');
                float f, t;
                if (!float.TryParse(dash > 0 ? w[0].Substring(0, dash) : w[0],
                        NumberStyles.Float, CultureInfo.InvariantCulture, out f)) continue;
                // A single time gives a zero-length range, with from and to the same.
                if (dash <= 0 || !float.TryParse(w[0].Substring(dash + 1),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out t)) t = f;
                // The range is widened by half a second on each side, so 2-3.5 matches moments
                // from 1.5 to 4.0. The first matching line wins.
                if (at >= f - .5f && at <= t + .5f) return line;
            }
            return null;
        }

        // An out-of-reach line says how far it is short, where the target is
        // from the joint and how long the limb is — and a «set» line that lays
        // the target along that segment at the arm's length.
        string MissFix(string limb, Worst m)
        {
            // Without a recorded limb length there is nothing to measure against, so only the bare
            // miss line is printed.
            if (m.Reach <= 0) return "";
            float reached = Vector3.Distance(m.Tgt, m.Joint);
            // This is how far the target lies beyond the limb's reach. E.g. a shoulder at
            // (0,1.4,0), a target at (0,1.4,0.8) and a reach of 0.6 leave it 0.2 m short.
            float short_ = reached - m.Reach;
            var at = limb.EndsWith("Hand", StringComparison.Ordinal) ? "shoulder" : "hip";
            var whereIs = " (the " + at + " at " + V(m.Joint) + ", the limb reaches " + N(m.Reach) +
                " m, the target " + V(m.Tgt) + " is " + N(reached) + " m from it)";
            // Here the target is within the limb's length yet the hand still missed, so the cause
            // is the bend direction or the solve, not the distance.
            if (short_ <= 0) return whereIs + ": not its length — the pole, the solve: look at the frame";
            // A hand on a thing is fixed by moving the prop or the body, with 3 cm of margin.
            if (m.OnThing)
                return whereIs + ": the hand is on the thing — bring @Prop " + N(short_ + .03f) +
                    " m nearer the body, or the body to it";
            var clip = m.Clip;
            var at2 = m.ClipAt;
            // When the clip cannot be keyed for this limb, only the geometry is given, plus a note
            // when the limb's target follows a bone.
            if (!WholeOf(ref clip, ref at2) || !Fixable(clip, limb))
                return whereIs + (clip != null && BodyClips.Find(clip) != null &&
                    BodyClips.Find(clip).Follow.ContainsKey(limb)
                    ? " — the target rides on a bone («follow»): reckon it in that bone's frame" : "");
            // A target pinned by a want line must stay, so the body moves instead. A move within
            // MoveMost gets a MoveFix command; a larger one gets advice only.
            var asked = WantPins(clip, limb, at2);
            if (asked != null)
                return whereIs + ": the target is what «want " + asked + "» asks, so it stays — the body" +
                    " comes " + N(short_ + .03f) + " m nearer: lower it («move» y), or lean more" +
                    " (Spine1/Spine2), or both" +
                    (short_ + .03f <= MoveMost
                        ? MoveFix(clip, at2, -(short_ + .03f))
                        : " — too far for one key (lowered more than " + N(MoveMost) +
                            " m the knees go into the ground): a new shape of the pose, a crouch and a lean" +
                            " from the hips; look at the frame, no command");
            // Places the target on the line from joint to target, 3 cm inside reach. In the
            // example above it lands at (0,1.4,0.57), which is 0.23 m nearer.
            var pull = m.Joint + (m.Tgt - m.Joint).normalized * (m.Reach - .03f);
            return whereIs + ": the target " + N(short_ + .03f) + " m nearer the " + at +
                " — or «move» y " + N(-(short_ + .03f)) + " there, or the body" +
                " leant so the " + at + " comes that much nearer" +
                FixLine("set " + clip + " " + limb + " " + N(KeyNear(clip, limb, at2)) + " " + V(pull));
        }

        /// <summary>
        /// Joins the over-limit moments into runs and, when they last long enough in total, returns
        /// a note that the bend is held; otherwise it returns nothing.
        /// </summary>
        string BendOver(int s)
        {
            var all = _wristOver[s];
            // the moments over the limit, joined into runs: a bend held long
            // in all is the pose it holds, not a moment to fix.
            if (all.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            var start = all[0].T;
            var last = all[0].T;
            float sustained = 0;
            int runs = 0;
            // Running i up to Count gives one extra pass that closes the final run.
            for (var i = 1; i <= all.Count; i++)
            {
                // A moment within BendGap of the previous one extends the current run.
                if (i < all.Count && all[i].T - last <= BendGap) { last = all[i].T; continue; }
                // Each run adds its length, and a lone moment adds 0. E.g. moments at 1.0, 1.1,
                // 1.2 and 3.0 with a gap limit of 0.15 s make runs 1.0–1.2 and 3.0–3.0, 0.2 s in
                // all.
                sustained += last - start;
                if (runs++ > 0) sb.Append(", ");
                sb.Append(N(start)).Append("–").Append(N(last));
                // The moment that broke the run starts the next one.
                if (i < all.Count) { start = last = all[i].T; }
            }
            // Below BendMoment the bend is treated as a passing moment, and no note is added.
            if (sustained < BendMoment) return "";
            return ", and it is over " + N(WristBend) + " deg for " + N(sustained) +
                " s in all (" + sb + " s): the pose it holds, not a moment";
        }

        // The bend's fix written as lines to paste. It has one shape when the
        // hand is held on a thing, one when the clip points its fingers, and
        // another when the hand keeps the game's turn.
        string BendFix(int s, string hand)
        {
            var fix = _wristBendClip[s];
            var fixAt = _wristBendClipAt[s];
            // The turn asked for is the excess over WristBend plus 10 degrees of margin: a
            // 75-degree bend against a limit of 60 asks for 25.
            var over = _wristBend[s] - WristBend + 10f;
            // A hand held on a thing gets advice in the thing's frame and no command.
            if (_wristOn[s])
                return "turn " + hand + ".on.f about " + N(over) +
                    " deg more along the forearm (in the thing's frame), or move the hand";
            if (!WholeOf(ref fix, ref fixAt) || !Fixable(fix, hand))
                return "point " + hand + ".f " + N(over) + " deg more along the forearm, or move the hand";
            // The clip already keys the fingers' way here, so each of its .f keys near an
            // over-limit moment gets its own corrected direction.
            if (_wristHasF[s])
            {
                var ac = BodyClips.Find(fix);
                // off is the part's start that WholeOf added, which maps moment times from the
                // part's clock onto the whole clip's keys.
                var off = fixAt - _wristBendClipAt[s];
                var batch = new System.Text.StringBuilder();
                int n = 0;
                if (ac != null)
                    foreach (var k in ac.Keys)
                        if (k.Has(hand + ".f"))
                        {
                            // Each key looks for the nearest over-limit moment from the same clip
                            // that recorded a fingers' way, starting from a window of BendKeyNear.
                            // The key is kept only if some such moment lies within BendKeyPad.
                            var near = BendKeyNear;
                            int wn = -1;
                            bool asked = false;
                            for (var i = 0; i < _wristOver[s].Count; i++)
                            {
                                var o = _wristOver[s][i];
                                if (o.Clip != _wristBendClip[s] || !o.HasF) continue;
                                var dd = Mathf.Abs(o.ClipAt + off - k.T);
                                if (dd <= BendKeyPad) asked = true;
                                if (dd < near) { near = dd; wn = i; }
                            }
                            if (!asked || wn < 0) continue;
                            var o2 = _wristOver[s][wn];
                            // Turns that moment's recorded fingers' way toward its forearm by its
                            // own excess plus 10 degrees. RotateTowards stops at the forearm
                            // rather than passing it.
                            var fixed_ = Vector3.RotateTowards(o2.F, o2.Fore, (o2.Bend - WristBend + 10f) * Mathf.Deg2Rad, 0f).normalized;
                            if (n++ > 0) batch.Append("; ");
                            batch.Append("set ").Append(hand).Append(".f ").Append(N(k.T)).Append(' ').Append(V(fixed_));
                        }
                // Two or more corrected keys become one batch command. With one or none, the
                // single set line below uses the worst moment at its nearest key.
                if (n > 1)
                    return "point " + hand + ".f along the forearm at each of its " + n +
                        " keys in that stretch (worst: " + N(over) +
                        " deg more, the forearm's way " + V(_wristFore[s]) + "), or move the hand" +
                        FixLine("batch " + fix + " \"" + batch + "\"");
                var via = Vector3.RotateTowards(_wristF[s], _wristFore[s], over * Mathf.Deg2Rad, 0f).normalized;
                return "point " + hand + ".f " + N(over) + " deg more along the forearm (its way " + V(_wristFore[s]) + "), or move the hand" +
                    FixLine("set " + fix + " " + hand + ".f " + N(KeyNear(fix, hand + ".f", fixAt)) + " " + V(via));
            }
            // the hand keeps the game's turn: give it the fingers' way along
            // the forearm and the palm's way at the key.
            var palm = Vector3.ProjectOnPlane(_wristPalm[s], _wristFore[s]);
            // The palm's way is projected square to the forearm so that .f and .n stay
            // perpendicular. If the palm lay nearly along the forearm, the projection vanishes, so
            // straight down projected onto the same plane is used instead.
            if (palm.sqrMagnitude < 1e-4f) palm = Vector3.ProjectOnPlane(Vector3.down, _wristFore[s]);
            // Both keys go at the key time nearest the moment on the hand's channel.
            var at3 = KeyNear(fix, hand, fixAt);
            return "the hand keeps the game's turn on it: give it " + hand + ".f (the fingers along the forearm) and .n (the palm)" +
                FixLine("batch " + fix + " \"set " + hand + ".f " + N(at3) + " " + V(_wristFore[s]) + "; set " + hand + ".n " + N(at3) + " " + V(palm.normalized) + "\"");
        }

        // The fist line's fix: each finger's two joints opened to about -25
        // at the key nearest the moment.
        string FistFix(int s, string Side)
        {
            var fix = _curlClip[s];
            var fixAt = _curlClipAt[s];
            // A clip that does not resolve gives the fist line no command.
            if (!WholeOf(ref fix, ref fixAt)) return "";
            var fingers = new System.Text.StringBuilder();
            // open the four fingers, leave the thumb
            var names = new[] { "Index", "Middle", "Ring", "Pinky" };
            // Four fingers with joints 1 and 2 give eight set commands. Each is placed at that
            // joint's own nearest key, and each opens the joint to -25 on the first axis.
            for (var i = 0; i < names.Length; i++)
            {
                var name = names[i];
                for (var k = 1; k <= 2; k++)
                {
                    var bone = Side + "Hand" + name + k;
                    if (fingers.Length > 0) fingers.Append("; ");
                    fingers.Append("set ").Append(bone).Append(' ').Append(N(KeyNear(fix, bone, fixAt))).Append(" -25 0 0");
                }
            }
            return FixLine("batch " + fix + " \"" + fingers + "\"");
        }

        // The pace line reports the move's peak; its fix names the stretch.
        // A weighted channel's ramp is looked at first; otherwise the move
        // between the keys round the peak is re-timed with «stretch», or
        // given a key in the middle where the curve overshoots.
        static string Slower(PAnimClip c, string target, float at, float limit, float v)
        {
            // v/limit says how many times too fast the peak was. A weight-ramp explanation, when
            // there is one, replaces everything below.
            var ramp = WeightRamp(c, target, at, v / limit);
            if (ramp != null) return ramp;
            if (c == null || !c.Bones.Contains(target))
                return " (not a target of the clip: the way in or out — a longer «fade», or its first key nearer the game's stance)";
            // s ends as the last-visited key at or before the peak and e as the first-visited key
            // after it, bracketing the move that holds the peak.
            float s = -1, e = -1;
            foreach (var k in c.Keys)
                if (k.Has(target))
                {
                    if (k.T <= at) s = k.T;
                    else if (e < 0) e = k.T;
                }
            if (s < 0 || e < 0) return " (outside its keys: the way in or out)";
            var a = c.Value(target, s);
            var b = c.Value(target, e);
            var moved = Vector3.Distance(a, b);
            // need is the time the move takes at 75% of the limit. E.g. 0.6 m against 2 m/s needs
            // 0.4 s, so keys 0.2 s apart get stretched to 0.4.
            var need = moved / (limit * .75f);
            // This is the average speed between the two keys, with a 0.01 s floor on their gap.
            var run = moved / Mathf.Max(.01f, e - s);
            var wholeName = c.Name;
            float o = 0f;
            // Commands are offered only for a whole clip, because s and e are in that clip's own
            // time.
            var whole = !c.IsPart && WholeOf(ref wholeName, ref o);
            if (need > e - s)
                return " — its move " + N(s) + "–" + N(e) + " s goes " + N(moved) +
                    " m: give it " + N(need) + " s or more (now " + N(e - s) + ")" +
                    (whole ? FixLine("stretch " + wholeName + " " + N(s) + " " + N(e) + " " + N(need)) : "");
            // in time and fast over a real stretch between two keys: the curve
            // overshoots between them.
            if (run >= limit * .4f)
                return " — keys " + N(s) + "–" + N(e) + " s are long enough: the curve overshoots between them (a key in the middle)" +
                    (whole ? FixLine("set " + wholeName + " " + target + " " + N((s + e) * .5f) + " " + V((a + b) * .5f)) : "");
            // The keys are slow on average yet the limb flew, so the speed comes from something
            // other than these keys.
            return " — its keys " + N(s) + "–" + N(e) + " s move it only " + N(run) +
                " m/s: the flight is not from them (the way in or out of its weight, the spring, the elbow flipping over): look at the frame, no key to change";
        }

        // A weighted channel's ramp up (snapping INTO the target) or down
        // (snapping OUT of it), and the room either side of its keys to make
        // it longer. null where the clip has no weight there or the weight
        // barely changes.
        static string WeightRamp(PAnimClip c, string target, float at, float over)
        {
            // Looks at the limb's weight channel, named target.w.
            var ch = target + ".w";
            if (c == null || !c.Bones.Contains(ch)) return null;
            float pre = -1, first = -1, last = -1, after = -1;
            foreach (var k in c.Keys)
                if (k.Has(ch))
                {
                    // pre trails first, so it ends as the key before the last one at or before the
                    // moment; after is the second key past it.
                    if (k.T <= at) { pre = first; first = k.T; }
                    else if (last < 0) last = k.T;
                    else if (after < 0) after = k.T;
                }
            // The ramp needs weight keys on both sides of the moment, and a weight that changes by
            // less than WeightTurn is not taken as the cause.
            if (first < 0 || last < 0) return null;
            float a = c.Value(ch, first).x, b = c.Value(ch, last).x;
            var window = last - first;
            if (Mathf.Abs(b - a) < WeightTurn) return null;
            // The new ramp scales the window by how far over the limit the peak was, measured
            // against 75% of the limit, and is always at least 0.15 s longer. E.g. a 0.2 s window
            // at 1.5 times the limit gives max(0.4, 0.35) = 0.4 s, a pad of 0.2 s.
            var ramp = Mathf.Max(window * over / .75f, window + .15f);
            var pad = ramp - window;
            // Room to start sooner needs the moved key to stay 0.05 s after the previous key, or
            // at 0 or later. Room to end later needs it 0.05 s before the next key, or within the
            // clip's length.
            var intoRoom = first - pad >= (pre >= 0 ? pre + .05f : 0f);
            var outOfRoom = last + pad <= (after >= 0 ? after - .05f : c.Length);
            // A part boundary inside either padded span takes that room away, so a moved key never
            // crosses into another part.
            foreach (var pt in c.Parts)
                foreach (var cut in new[] { pt.From, pt.To })
                {
                    float p = cut;
                    if (p >= first - pad - .01f && p <= first + .001f) intoRoom = false;
                    if (p >= last - .001f && p <= last + pad + .01f) outOfRoom = false;
                }
            var snapInto = b > a;
            // A ramp into the target starts sooner when there is room. A ramp out prefers to end
            // later and falls back to starting sooner.
            var usesRoom = snapInto ? intoRoom : outOfRoom ? false : intoRoom;
            var says = " — its weight " + ch + " goes " + N(a) + " → " + N(b) + " in " +
                N(first) + "–" + N(last) + " s, and the limb " +
                (snapInto ? "snaps to the target" : "drops into the game's pose") + " that fast" +
                ": give that way " + N(ramp) + " s";
            // With room on neither side, only the advice is given.
            if (!usesRoom && !outOfRoom)
                return says + " (no room between its keys: move the keys round it)";
            var name = c.Name;
            float start = 0f;
            // start is the part's From when the name carries a part, which puts the command's
            // times on the whole clip. An unresolved clip gets no command.
            if (!WholeOf(ref name, ref start)) return says;
            var edge = usesRoom ? first : last;
            var at2 = usesRoom ? first - pad : last + pad;
            var v = usesRoom ? a : b;
            // The command deletes the edge key and sets the same weight value at the padded time.
            return says + (usesRoom ? " (its start sooner)" : " (its end later)") +
                FixLine("batch " + name + " \"del " + ch + " " + N(edge + start) + "; set " + ch + " " + N(at2 + start) + " " + N(v) + "\"");
        }
    }
}
