/*
 * Checks a clip's "wants" (stated poses at given times) against the live body, and keeps a
 * per-beat record of how fast the body moves. AddWants turns each want line into a Want with a
 * time or a time range. Holds judges one want's words against the current pose and gives a value
 * where larger means better. Snap stores the pose in a Want so that WantFix can later turn a miss
 * into advice and a suggested clip command. WantsSaid counts the passes, prints a line for each
 * want, and sends each failed want to the shared list with its time. Tempo builds four strings of
 * bar characters, one per body group, that TempoSaid prints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;



namespace WeldaVex {
    internal sealed partial class BodyCheck {
        /// <summary>
        /// Each call takes the speed of every tracked point since the last call and keeps the peak
        /// for each group. Once Beat seconds pass, it appends one bar per group and clears the
        /// peaks. A negative _beatAt means there is no earlier sample yet.
        /// </summary>
        private void Tempo(float t) {
            // Clamping the frame time to at least 1 ms keeps the speed divisions finite on a
            // zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.001f);
            var hl = L(7); var hr = L(8);                       
            var fl = L(FootL); var fr = L(FootR);
            Lean(out var lf, out var lr);
            HeadAim(out var up, out var rt);
            // The two head angles go into one vector, so a single magnitude gives their joint rate
            // of change.
            var aim = new Vector3(up, rt, 0);                   
            // The z term scales L(0).y by 100, so a height change of 0.01 weighs as much as one
            // unit of the lean angles.
            var lean = new Vector3(lf, lr, L(0).y * 100f);      
            if (_beatAt >= 0) {                                    
                _bh = Mathf.Max(_bh,
                  (hl - _tempoLimb[0]).magnitude / dt,
                  (hr - _tempoLimb[1]).magnitude / dt);
                _bf = Mathf.Max(_bf,
                  (fl - _tempoLimb[2]).magnitude / dt,
                  (fr - _tempoLimb[3]).magnitude / dt);
                _bt = Mathf.Max(_bt, (lean - _leanWas).magnitude / dt);
                _bx = Mathf.Max(_bx, (aim - _aimWas).magnitude / dt);
            } else _beatAt = Time.time;                           
            // The previous values are refreshed on every call, including the first, so the next
            // delta is always one frame long.
            _tempoLimb[0] = hl;
            _tempoLimb[1] = hr;
            _tempoLimb[2] = fl;
            _tempoLimb[3] = fr;
            _leanWas = lean;
            _aimWas = aim;
            // Below a full beat the peaks keep growing and nothing is appended.
            if (Time.time - _beatAt < Beat) return;               
            _beatAt = Time.time;
            // Each group has its own full-scale speed (hands 2, feet 1.5, trunk 60, head 120 per
            // second); faster peaks give the top bar.
            _tempoHands.Append(Bar(_bh, 2));
            _tempoFeet.Append(Bar(_bf, 1.5f));
            _tempoTrunk.Append(Bar(_bt, 60));
            _tempoHead.Append(Bar(_bx, 120));
            _bh = _bf = _bt = _bx = 0;
        }
        /// <summary>
        /// Maps v to a character of Bars. The ratio v/most is clamped to 0..1 and square-rooted so
        /// slow motion still shows, then scaled to the last index. Example with ten characters: v =
        /// 0.5, most = 2 gives sqrt(0.25) = 0.5, times 9 = 4.5, which RoundToInt makes 4.
        /// </summary>
        private static char Bar(float v, float most)
          => Bars[Mathf.Clamp(Mathf.RoundToInt(
               Mathf.Sqrt(Mathf.Clamp01(v / most)) * (Bars.Length - 1)),
             0, Bars.Length - 1)];

        
        /// <summary>
        /// Prints the four tempo strings under a heading that gives the beat length.
        /// </summary>
        internal string TempoSaid() => "tempo, a mark every " + N(Beat)
          + " s:\n  hands " + _tempoHands + "\n  feet  " + _tempoFeet
          + "\n  trunk " + _tempoTrunk + "\n  head  " + _tempoHead + "\n";

        
        
        /// <summary>
        /// Records in x the clip and moment, L(7), L(8) and the head position, the look point if
        /// one is active, both hand directions, and the lean and head angles, all for WantFix.
        /// </summary>
        private void Snap(Want x) {
            x.Clip = _clipNow; x.ClipAt = _momentNow;
            x.Hand[0] = L(7); x.Hand[1] = L(8); x.HeadPos = L(Head);
            var a = BodyAnimator.Of(_h); var t = _h.transform;
            var wout = Vector3.zero; float ww = 0;
            // A look counts only when the animator exists, LookNow succeeds and its weight is
            // above 0.001. The point is stored in the body's local frame.
            x.HasLook = a != null && a.LookNow(out wout, out ww) && ww > .001f;
            x.LookPt = x.HasLook ? t.InverseTransformPoint(wout) : Vector3.zero;
            // Index 0 reads _b[7] and index 1 reads _b[8]. If a hand has no usable facing, its
            // Along and PalmN entries are left as they were.
            for (int i = 0; i < 2; i++) {                
                var hand = _b[i == 0 ? 7 : 8];
                if (a != null && hand != null
                  && a.HandFacing(i == 0, hand, out var fa, out var fn)
                  && fn.sqrMagnitude > 1e-8f) {
                    x.Along[i] = t.InverseTransformDirection(fa).normalized;
                    x.PalmN[i] = t.InverseTransformDirection(fn).normalized;
                }
            }
            Lean(out x.LeanF, out x.LeanR); HeadAim(out x.HeadU, out x.HeadR);
        }

        
        
        
        /// <summary>
        /// Builds the advice appended to a failed want, chosen by the want's first word. It returns
        /// empty text when the want has fewer than two words, when WholeOf fails, or for kinds it
        /// does not handle.
        /// </summary>
        private string WantFix(Want x) {
            var p = x.W; var clip = x.Clip; var momentC = x.ClipAt;
            // WholeOf may rewrite clip and momentC through ref, and every key lookup below uses
            // the rewritten values.
            if (p.Length < 2 || !WholeOf(ref clip, ref momentC)) return "";
            var c = BodyClips.Find(clip);                         
            switch (p[0]) {
                case "lean": {
                    // Any side word other than forward, back or right is read as left, and the
                    // lean seen is signed so that positive means toward the asked side.
                    float want = WArg(p, 2, 5), seen = p[1] == "forward" ? x.LeanF
                      : p[1] == "back" ? -x.LeanF : p[1] == "right" ? x.LeanR : -x.LeanR;
                    // A sideways lean only gets an explanation, never a key.
                    if (p[1] == "left" || p[1] == "right")
                        return " — asked " + N(want) + " → got " + N(seen)
                          + ": a lean aside is the z of Spine1/Spine2 (body mode)";
                    // own gathers the spine bones the clip animates, and here adds up the absolute
                    // x of each at its key nearest the moment.
                    var own = new List<string>(); float here = 0;
                    foreach (var bone in new[] { "Spine1", "Spine2" })
                        if (c.Bones.Contains(bone)) {
                            own.Add(bone);
                            here += Mathf.Abs(c.Value(bone, KeyNear(clip, bone, momentC)).x);
                        }
                    // With no spine channel the advice suggests 1.7 times the asked lean, e.g. 8.5
                    // for an asked 5.
                    if (own.Count == 0)
                        return " — asked " + N(want) + " → got " + N(seen)
                          + ": no Spine1/Spine2 channel — add «mode Spine1 body» and Spine1 keys"
                          + " (about " + N(want * 1.7f) + " for " + N(want) + " deg of lean here)";
                    // Once the spine total reaches SpineBent, more spine is not expected to help,
                    // so the advice points to the hips instead.
                    if (here >= SpineBent)                    
                        return " — asked " + N(want) + " → got " + N(seen)
                          + " (the spine keys already " + N(here) + " deg in all: more spine gives"
                          + " no more lean): the rest from the hips — the body lowered («move» y)"
                          + " and the knees bent; a new shape of the pose, look at the frame,"
                          + " no key to change";
                    var sign = p[1] == "back" ? -1f : 1f;    
                    // lean is the measured lean per degree of spine x, with 0.6 as the fallback
                    // when the lean seen is 2 or less or the spine total is under 1. Example:
                    // asked 10, seen 4, spine 8 gives a gain of 0.5; (10 + 1 − 4) / 0.5 = 14 is
                    // spread over two bones, so each gets 7 more.
                    float lean = seen > 2f && here >= 1f ? seen / here : 0.6f; 
                    float add = Mathf.Max(0, (want + 1 - seen) / lean) / own.Count;
                    var keys = new StringBuilder(); bool stuck = false;
                    foreach (var bone in own) {              
                        float at = KeyNear(clip, bone, momentC);
                        var v = c.Value(bone, at);
                        float grasp = Mathf.Abs(v.x) + add;
                        // Each bone is capped at SpineMost, and stuck then adds the hips advice.
                        if (grasp > SpineMost) { grasp = SpineMost; stuck = true; }
                        // Only keys within HoldNear of the nearest key time whose x is within 0.5
                        // of the value there are rewritten, so a held stretch moves as one. Their
                        // y and z are kept, and x is signed negative for back.
                        foreach (var k in c.Keys)            
                            if (k.Has(bone) && k.V.TryGetValue(bone, out var kv)
                              && !(Mathf.Abs(k.T - at) > HoldNear)  
                              && !(Mathf.Abs(kv.x - v.x) > .5f))    
                                keys.Append(keys.Length > 0 ? "; " : "")
                                  .Append("set ").Append(bone).Append(' ').Append(N(k.T))
                                  .Append(' ').Append(V(new Vector3(sign * grasp, kv.y, kv.z)));
                    }
                    string say = " — asked " + N(want) + " → got " + N(seen)
                      + " (the spine keys, " + N(here) + " deg in all, read as " + N(seen)
                      + " here; near, the next take says how near)";
                    if (stuck) say += "; the spine alone cannot give it (each bone at most "
                      + N(SpineMost) + "): the rest from the hips — lower «move» y"
                      + " and let the knees bend";
                    // If no key qualified, the explanation comes without a command.
                    return keys.Length == 0 ? say
                      : say + FixLine("batch " + clip + " \"" + keys + "\"");
                }
                case "head": {
                    float want = WArg(p, 2, 10), seen = p[1] == "up" ? x.HeadU
                      : p[1] == "down" ? -x.HeadU : p[1] == "right" ? x.HeadR : -x.HeadR;
                    // A head fix needs both a look point in the snapshot and an @Look channel in
                    // the clip.
                    if (!x.HasLook || !c.Bones.Contains("@Look"))
                        return " — asked " + N(want) + " → got " + N(seen)
                          + ": no @Look in the clip, the head is the game's (give it @Look + @Look.w)";
                    // now is the vector from the head to the look point. Under 1 cm there is no
                    // direction to turn, so no advice is given.
                    var now = x.LookPt - x.HeadPos;           
                    if (now.sqrMagnitude < 1e-4f) return "";
                    // Two degrees of margin are added, e.g. asked 10 with 6 seen gives a turn of
                    // 6.
                    float turn = want - seen + 2;                         
                    // A positive turn about +x tips forward downward in Unity's left-handed frame,
                    // so up uses the negative angle.
                    var rot = p[1] == "up" ? Quaternion.AngleAxis(-turn, Vector3.right)
                      : p[1] == "down" ? Quaternion.AngleAxis(turn, Vector3.right)
                      : p[1] == "right" ? Quaternion.AngleAxis(turn, Vector3.up)
                      : Quaternion.AngleAxis(-turn, Vector3.up);
                    // The suggested @Look key is the head position plus the rotated vector, set at
                    // the key nearest the moment.
                    return " — asked " + N(want) + " → got " + N(seen) + " (@Look " + V(x.LookPt)
                      + " from the head at " + V(x.HeadPos)
                      + ": the point turned " + N(turn) + " deg " + p[1] + ")"
                      + FixLine("set " + clip + " @Look " + N(KeyNear(clip, "@Look", momentC))
                        + " " + V(x.HeadPos + rot * now));
                }
                case "hand": {
                    // A hand want needs six words with "near". The target words and the tolerance
                    // at index 6 fall back to 0, 1, 0.3 and 0.1 when missing or unparsable.
                    if (p.Length < 6 || p[2] != "near") return "";
                    var at = new Vector3(WArg(p, 3, 0), WArg(p, 4, 1), WArg(p, 5, .3f));
                    float within = WArg(p, 6, .1f);
                    var msg = "";
                    for (int i = 0; i < 2; i++) {                         
                        // "both" visits both hands, "left" only index 0, and any other word only
                        // index 1.
                        if (p[1] != "both" && (p[1] == "left") != (i == 0)) continue;
                        var bone = i == 0 ? "@LeftHand" : "@RightHand";
                        if (c.Follow.ContainsKey(bone))                 
                            msg += " — the target rides on a bone («follow»): reckon it in"
                              + " that bone's frame";
                        else {
                            var has = c.Bones.Contains(bone);
                            var asked = has ? c.Value(bone, momentC) : Vector3.zero;
                            // If the clip's key already lies within tolerance of the target,
                            // changing it would not help, so the miss is put down to reach.
                            if (has && Vector3.Distance(asked, at) <= within)
                                msg += " — the clip's key already asks " + V(asked)
                                  + " and the hand was at " + V(x.Hand[i])
                                  + ": it cannot get there (see the [miss] line)";
                            else msg += " — the hand was at " + V(x.Hand[i]) + ", its key "
                              + (has ? V(asked) : "none") + FixLine("set " + clip + " " + bone
                                + " " + N(KeyNear(clip, bone, momentC)) + " " + V(at));
                        }
                    }
                    return msg;
                }
                case "palm": {
                    if (p.Length < 3) return "";
                    // Any unknown direction word is read as left.
                    var goal = p[2] == "forward" ? Vector3.forward : p[2] == "back" ? Vector3.back
                      : p[2] == "up" ? Vector3.up : p[2] == "down" ? Vector3.down
                      : p[2] == "right" ? Vector3.right : Vector3.left;
                    var msg = "";
                    for (int i = 0; i < 2; i++) {                         
                        if (p[1] != "both" && (p[1] == "left") != (i == 0)) continue;
                        var bone = i == 0 ? "@LeftHand" : "@RightHand";
                        if (c.Bones.Contains(bone + ".on.n"))   
                            msg += " — the " + (i == 0 ? "left" : "right")
                              + " hand is on the thing: turn " + bone + ".on.n"
                              + " (in the thing's frame)";
                        else if (c.Follow.ContainsKey(bone))          
                            msg += " — the hand rides on a bone («follow»): its .f/.n are in"
                              + " that bone's frame";
                        else {
                            // The finger direction is projected onto the plane across the goal, so
                            // it stays at right angles to the palm normal. Forward stands in when
                            // the hand had no recorded direction or when the projection comes out
                            // near zero.
                            var right = Vector3.ProjectOnPlane(
                              x.Along[i].sqrMagnitude > 1e-6f
                                ? x.Along[i] : Vector3.forward, goal);
                            if (right.sqrMagnitude < 1e-4f)        
                                right = Vector3.ProjectOnPlane(Vector3.forward, goal);
                            right.Normalize();
                            // When the clip already keys .n, only .n is set, provided .f at that
                            // time is nonzero and not close to parallel with the goal (|dot| <
                            // 0.9). Otherwise .f and .n are set together in one batch.
                            if (c.Bones.Contains(bone + ".n")) {       
                                float at = KeyNear(clip, bone + ".n", momentC);
                                var now2 = c.Bones.Contains(bone + ".f")
                                  ? c.Value(bone + ".f", at) : Vector3.zero;
                                bool ready = now2.sqrMagnitude > 1e-6f
                                  && Mathf.Abs(Vector3.Dot(now2.normalized, goal)) < .9f;
                                msg += " — the palm faced " + Facing(x.PalmN[i])
                                  + FixLine(ready
                                    ? "set " + clip + " " + bone + ".n " + N(at) + " " + V(goal)
                                    : "batch " + clip + " \"set " + bone + ".f " + N(at) + " "
                                      + V(right) + "; set " + bone + ".n " + N(at) + " "
                                      + V(goal) + "\"");
                            } else {                               
                                float at = KeyNear(clip, bone, momentC);
                                msg += " — the palm faced " + Facing(x.PalmN[i]) + " and nothing"
                                  + " turns it: give the hand .f (the fingers) and .n (the palm)"
                                  + FixLine("batch " + clip + " \"set " + bone + ".f " + N(at)
                                    + " " + V(right) + "; set " + bone + ".n " + N(at) + " "
                                    + V(goal) + "\"");
                            }
                        }
                    }
                    return msg;
                }
                case "hips": {
                    // The hips want compares the asked drop with x.Best. The move asked for is the
                    // shortfall plus 1 cm, made negative: asked 0.1 with 0.06 reached gives −0.05.
                    float want = WArg(p, 2, .1f), seen = x.Best;
                    return " — asked " + N(want) + " m down → got " + N(seen)
                      + MoveFix(x.Clip, x.ClipAt, -(want - seen + .01f));
                }
                default: return "";                               
            }
        }
                
        /// <summary>
        /// Wants starts a fresh list at offset 0, while AddWants appends with every time shifted by
        /// at.
        /// </summary>
        internal void Wants(PAnimClip c) { _wants = new List<Want>(); AddWants(c, 0); }
        internal void AddWants(PAnimClip c, float at) {
            _wants ??= new List<Want>();
            if (c == null) return;
            foreach (var w in c.Wants) {       
                // The first word is a time or a lo-hi range, and the remaining words become W.
                var p = w.Split(new[] { ' ', '\t' },
                  StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 2) continue;           
                var x = new Want { Text = w, W = new string[p.Length - 1] };
                Array.Copy(p, 1, x.W, 0, x.W.Length);
                // Wants with fewer words than their kind needs are logged and skipped.
                if (x.W.Length < WantWords(x.W[0])) {              
                    Story.Log("clip " + c.Name + ": want «" + w
                      + "» left out: too few words (tools/clipcheck.js says how)");
                    continue;
                }
                // Requiring dash > 0 keeps a single negative time such as "-1" from being read as
                // a range.
                int dash = p[0].IndexOf('-');             
                if (dash > 0
                  && float.TryParse(p[0].Substring(0, dash),
                  NumberStyles.Float, CultureInfo.InvariantCulture, out var lo)
                  && float.TryParse(p[0].Substring(dash + 1),
                  NumberStyles.Float, CultureInfo.InvariantCulture, out var hi)) {
                    // A range is narrowed to after the fade-in and, when the clip does not loop,
                    // to before the fade-out. If that leaves nothing, the raw range is used.
                    // Example: length 3, fade-out 0.5, "1-3" becomes 1 to 2.5.
                    float from = Mathf.Max(lo, c.FadeIn);         
                    float to = c.Loop ? hi : Mathf.Min(hi, c.Length - c.FadeOut);
                    if (to <= from) { from = lo; to = hi; }       
                    x.From = from + at; x.To = to + at; x.Stretch = true;
                }
                else if (float.TryParse(p[0], NumberStyles.Float,
                       CultureInfo.InvariantCulture, out var t))
                    x.From = x.To = t + at;
                else continue;                                    
                // With a nonzero offset the clip name is put in front, so the report shows which
                // clip the want came from.
                if (at > 0) x.Text = c.Name + " " + w;   
                _wants.Add(x);
            }
        }
        
        /// <summary>
        /// Minimum number of words after the time for each kind. The hand kind in WantFix needs
        /// six, more than this minimum.
        /// </summary>
        private static int WantWords(string kind)
          => kind is "head" or "lean" or "knee" or "weight" or "look" ? 2
          : kind is "hand" or "palm" or "foot" or "elbow" ? 3
          : kind == "finger" ? 4 : 1;
        /// <summary>
        /// Returns a pass count and one yes/NO line per want, or empty text when there are none.
        /// Each failure also goes into bad through Say, at the first missed time for ranges or at
        /// From otherwise.
        /// </summary>
        internal string WantsSaid(List<string> bad) {
            if (_wants == null || _wants.Count == 0) return "";
            var sb = new StringBuilder(); int yes = 0;
            foreach (var x in _wants) {
                bool pass = x.Passed; if (pass) yes++;
                // Range wants report the share of good frames and the missed span. The span is
                // printed as a range only when it lasts longer than 0.05 s.
                string seen = x.Frames == 0 ? "never reached in the run"
                  : (x.Stretch ? Mathf.RoundToInt(100f * x.Good / x.Frames) + "% of the frames"
                    + (x.MissFrom >= 0 ? " (not held at " + N(x.MissFrom)
                      + (x.MissTo > x.MissFrom + .05f ? "–" + N(x.MissTo) : "") + " s)" : "") + ", "
                    : "")
                  + "best " + N(x.Best);
                sb.Append(pass ? "  yes  " : "  NO   ").Append(x.Text)
                  .Append(" (").Append(seen).Append(")\n");
                // No advice is given for a want that was never reached. A range that was good for
                // some frames gets timing advice, and all others go to WantFix.
                string fix = x.Frames == 0 ? ""
                  : x.Stretch && x.Good > 0 ? " — reached, but not for the whole stretch: look at"
                    + " when it was not (a key there, or the way in and out)"
                  : WantFix(x);
                if (!pass) Say(bad,
                  "[want] not what was asked: want " + x.Text + " (" + seen + ")" + fix,
                  x.Stretch && x.MissFrom >= 0 ? x.MissFrom : x.From);
            }
            return "asked (want): " + yes + " of " + _wants.Count
              + "\n" + sb;
        }
        /// <summary>
        /// Tests the current pose against one want's words. For kinds where smaller is better,
        /// value is made negative so that larger always means better, and −999 marks a want that
        /// cannot be judged. An unknown kind returns false with value 0.
        /// </summary>
        private bool Holds(string[] w, out float value) {
            value = 0;
            switch (w[0]) {                                       
                case "head": {                                    
                    HeadAim(out float up, out float side);
                    float want = WArg(w, 2, 10);
                    value = w[1] == "up" ? up : w[1] == "down" ? -up
                      : w[1] == "right" ? side : -side;
                    // WantDeg gives a tolerance below the asked angle.
                    return value >= want - WantDeg;
                }
                case "lean": {                                
                    Lean(out float f, out float r);
                    float want = WArg(w, 2, 5);
                    value = w[1] == "forward" ? f : w[1] == "back" ? -f
                      : w[1] == "right" ? r : -r;
                    return value >= want - WantDeg;
                }
                case "hips":                                      
                    // The drop is measured from the standing hips height _hipsStood.
                    value = _hipsStood - L(0).y;
                    return value >= WArg(w, 2, 0.1f);
                case "hand": {                                    
                    bool l = HandAsked(w[1], true, w, out var dl);
                    bool r = HandAsked(w[1], false, w, out var dr);
                    value = w[1] == "both" ? Mathf.Min(dl, dr) : w[1] == "left" ? dl : dr;
                    // The want holds only if both HandAsked calls return true, and value is the
                    // smaller distance for both or the asked side's otherwise.
                    return l && r;
                }
                case "palm": {                            
                    bool l = PalmAsked(w[1], true, w[2], out var dl);
                    bool r = PalmAsked(w[1], false, w[2], out var dr);
                    value = w[1] == "both" ? Mathf.Min(dl, dr) : w[1] == "left" ? dl : dr;
                    return l && r;
                }
                case "foot": {                                    
                    // Any side other than left is read as right, and the height is taken above
                    // that foot's _lowest.
                    int s = w[1] == "left" ? 0 : 1;
                    value = L(s == 0 ? FootL : FootR).y - _lowest[s];
                    // "down" passes below FootOnGround; any other word needs a lift of at least
                    // w[3], which defaults to 0.05.
                    if (w[2] == "down") return value < FootOnGround;
                    return value >= WArg(w, 3, 0.05f);
                }
                case "knee": {                                    
                    float flat = 180;
                    int u = w[1] == "left" ? UpL : UpR, 
                      k = w[1] == "left" ? 9 : KneeR,   
                      f = w[1] == "left" ? FootL : FootR;
                    // The bend is 180 minus the knee angle, so a straight leg gives 0.
                    value = flat - KneeAngle(u, k, f);
                    return value >= WArg(w, 3, 20);
                }
                case "weight": {                           
                    // The value is 1 or 0, depending on whether WeightWord names the asked side.
                    value = WeightWord().Contains("on the " + w[1]) ? 1f : 0f;
                    return value > 0;
                }
                case "elbow": {                            
                    bool l = w[1] == "left";
                    var at = L(l ? 5 : 6);               
                    float flat = 180;
                    // The bend is 180 minus the angle at L(5) or L(6) between the lines to
                    // L(3)/L(4) and to L(7)/L(8), with a default of 30.
                    value = flat - Vector3.Angle(L(l ? 3 : 4) - at, L(l ? 7 : 8) - at);
                    return value >= WArg(w, 3, 30);
                }
                case "smooth":                          
                    // value is minus the larger of the two ratios to their limits, and the want
                    // passes only when both are within their limits.
                    value = -Mathf.Max(_sp / HandFast, _spin0 / BoneJerk);
                    return _sp <= HandFast && _spin0 <= BoneJerk;
                case "look": {                             
                    // A look cannot be judged without a head bone, a face axis or a resolvable
                    // point.
                    if (_b[Head] == null || _faceAxis.sqrMagnitude < .01f
                      || !LookPoint(w, out var want)) { value = -999; return false; }
                    value = -Vector3.Angle(_b[Head].TransformDirection(_faceAxis),
                      want - _b[Head].position);      
                    return value >= -LookMiss;
                }
                case "still":                         
                    value = -_spin0;
                    // The default limits are 60 for still and 1 for slow.
                    return _spin0 <= WArg(w, 1, 60);
                case "slow":                        
                    value = -_sp;
                    return _sp <= WArg(w, 1, 1);
                case "finger": {                     
                    float lb = 0, rb = 0;
                    // A side that was not asked counts as passing without being read. far is the
                    // largest bend among the asked sides and must not exceed w[4], which defaults
                    // to FingerStraight.
                    bool lok = w[1] == "right" || FingerBend(true, w[2], out lb);
                    bool rok = w[1] == "left" || FingerBend(false, w[2], out rb);
                    if (!rok || !lok) { value = -999; return false; }
                    float far = Mathf.Max(w[1] != "right" ? lb : 0, w[1] != "left" ? rb : 0);
                    value = -far;                            
                    return far <= WArg(w, 4, FingerStraight);
                }
            }
            return false;
        }
        /// <summary>
        /// On first use for each hand and finger, builds and caches a Finger from the hand bone and
        /// three joints named like LeftHandIndex1..3, e.g. "index" becomes "Index". If a bone is
        /// missing or there is no bind rest, the finger is marked Cannot and logged once, since the
        /// cache stops any second log.
        /// </summary>
        private bool FingerBend(bool left, string finger, out float bend) {
            bend = 0;
            var dict = _fingers[left ? 0 : 1];
            if (!dict.TryGetValue(finger, out var f)) {
                string hand = left ? "Left" : "Right";
                string Cap = char.ToUpperInvariant(finger[0]) + finger.Substring(1);
                f = new Finger { B = new[] {
                    _b[left ? 7 : 8],
                    BodyClips.SkeletonBone(_h, _vis, hand + "Hand" + Cap + "1"),
                    BodyClips.SkeletonBone(_h, _vis, hand + "Hand" + Cap + "2"),
                    BodyClips.SkeletonBone(_h, _vis, hand + "Hand" + Cap + "3") } };
                foreach (var b in f.B)                   
                    if (b == null) f.Cannot = true;
                if (!f.Cannot && !FingerRest(f)) f.Cannot = true; 
                if (f.Cannot) Story.Log("check: the " + hand.ToLowerInvariant() + " " + finger
                  + " finger has no bones or no skin to read here: its «want … finger» cannot be judged");
                dict[finger] = f;
            }
            if (f.Cannot) return false;
            var b2 = f.B;                                          
            // The bend adds how far each of the two segments, seen in its parent joint's frame,
            // has turned from its rest direction, plus how far the tip's rotation relative to its
            // parent differs from rest. A finger exactly at rest reads 0.
            bend = Vector3.Angle(Quaternion.Inverse(b2[0].rotation)
              * (b2[2].position - b2[1].position), f.Rest1)
              + Vector3.Angle(Quaternion.Inverse(b2[1].rotation)
              * (b2[3].position - b2[2].position), f.Rest2)
              + Quaternion.Angle(Quaternion.Inverse(b2[2].rotation)
              * b2[3].rotation, f.RestTip);
            return true;
        }
        /// <summary>
        /// Reads the rest shape from the body mesh's bind poses. The inverse of a bind pose is the
        /// bone's bind-time matrix in mesh space, so its origin and rotation give the rest pose in
        /// the same frames that FingerBend measures in.
        /// </summary>
        private bool FingerRest(Finger f) {               
            var veq = _h.GetComponent<VisEquipment>();
            var smr = veq != null ? veq.m_bodyModel : null;
            if (smr == null || smr.sharedMesh == null) return false;
            var rb = smr.bones; var bp = smr.sharedMesh.bindposes;
            if (rb == null) return false;
            var iv = new Matrix4x4[4]; int need = 0;
            for (int i = 0; i < rb.Length && i < bp.Length; i++) {
                if (rb[i] == null) continue;
                // Skin bones are compared after BodyBuild.Real, so they match the bones stored in
                // f.B.
                var real = BodyBuild.Real(rb[i]);
                for (int j = 0; j < 4; j++) if (real == f.B[j]) {
                    iv[j] = bp[i].inverse; need |= 1 << j;
                }
            }
            // need collects one bit per finger bone found, and 15 means all four were found.
            if (need != 15) return false;                         
            // Transforming the origin gives each joint's bind-time position.
            var wall = iv[1].MultiplyPoint3x4(Vector3.zero);     
            var tip = iv[2].MultiplyPoint3x4(Vector3.zero);
            var end = iv[3].MultiplyPoint3x4(Vector3.zero);
            f.Rest1 = Quaternion.Inverse(iv[0].rotation) * (tip - wall);
            f.Rest2 = Quaternion.Inverse(iv[1].rotation) * (end - tip);
            f.RestTip = Quaternion.Inverse(iv[2].rotation) * iv[3].rotation;
            return true;
        }
        /// <summary>
        /// Returns word i parsed with the invariant culture, or def when the word is missing or
        /// does not parse.
        /// </summary>
        private static float WArg(string[] w, int i, float def)
          => w.Length > i && float.TryParse(w[i], NumberStyles.Float,
             CultureInfo.InvariantCulture, out var v) ? v : def;
    }
}
