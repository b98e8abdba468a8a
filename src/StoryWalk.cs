/*
 * Drives the local player, one move at a time, onto a spot for a story scene. Go, Back and Face
 * fill shared static state and set On. While On is set, Steer is called from each PlayerController
 * FixedUpdate and reads that state to ease, walk, halt or put him on the spot. A move ends through
 * Settle, which holds him still until his feet settle, or directly through Done, which clears On,
 * stops his input and restores his walk flag. Outcome then holds a one-line account of the ended
 * move.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex {
internal static class StoryWalk {
    /// <summary>
    /// _to is the spot he should end on, and _way is the flat unit direction he should face there.
    /// </summary>
    static Vector3 _to;
    static Vector3 _way;
    /// <summary>
    /// Start point of an eased shift, used by Shift to interpolate toward _to.
    /// </summary>
    static Vector3 _from;
    /// <summary>
    /// _until is the deadline after which Steer ends the move whatever its state; _shuffleAt and
    /// _shuffleFor time the eased shift.
    /// </summary>
    static float _until, _shuffleAt, _shuffleFor;
    static bool _shuffle;
    /// <summary>
    /// Marks a turn on the spot started by Face, which eases its turn rate and leaves Outcome
    /// untouched.
    /// </summary>
    static bool _softTurn;
    /// <summary>
    /// _gainAt is when the next held check runs, and _gainFar is the distance left at the previous
    /// check.
    /// </summary>
    static float _gainAt, _gainFar;
    static bool _keep;
    /// <summary>
    /// Steer keeps him still until this time, so a fading clip can let go of the legs first.
    /// </summary>
    static float _goAt;
    static bool _run;
    static bool _slow;
    /// <summary>
    /// The walk flag from before the first move of a chain, which Done restores.
    /// </summary>
    static bool _walked;
    static bool _soft;
    static bool _back;
    /// <summary>
    /// Set by Go with before: a held walk then ends by putting him on the spot under black instead
    /// of stopping short.
    /// </summary>
    static bool _contact;
    /// <summary>
    /// Counts walks that ended as held; nothing here resets it.
    /// </summary>
    internal static int Helds;
    static Vector3 _start;
    static float _began, _haltFor;
    /// <summary>
    /// Starts the settle phase: with _settleAt set, Steer keeps him still and calls Done once it
    /// has waited long enough.
    /// </summary>
    static void Settle(Player p, string said) {
        p.SetMoveDir(Vector3.zero);
        _settleAt = Time.time;
        StoryGait.Settle(p);
        Story.Log(said);
    }
    internal static float Until { get { return _until; } }
    /// <summary>
    /// Flat distance still to go, or 0 when no move is on.
    /// </summary>
    internal static float Left(Player p) {
        if (!On || p == null) return 0f;
        var to = _to - p.transform.position; to.y = 0f;
        return to.magnitude;
    }
    internal static bool On { get; private set; }
    // True while a backwards walk is on.
    internal static bool Backing { get { return On && _back; } }
    internal static Vector3 Target { get { return _to; } }
    /// <summary>
    /// Go and Back reset this to null and it is filled when the move ends, so it stays null while a
    /// move runs unless Go put him on the spot at once.
    /// </summary>
    internal static string Outcome { get; private set; }
    /// <summary>
    /// Reads like "walked 4.2 m in 3.1 s", measured flat from where Go or Back started the move.
    /// </summary>
    static string Went(Player p) {
        return (_run ? "ran " : _back ? "stepped back " : "walked ")
            + Utils.DistanceXZ(_start, p.transform.position).ToString("0.0") + " m in "
            + (Time.time - _began).ToString("0.0") + " s";
    }
    internal static Vector3 Way { get { return _way; } }
    /// <summary>
    /// Returns null once a move is set up, or a message naming the place when it cannot be found.
    /// </summary>
    internal static string Go(Player p, string place, float within, bool front, bool run,
        bool keep = false, bool soft = false, bool before = false) {
        Vector3 at; Vector3 faces = Vector3.zero;
        ZNetView piece = StoryWhere.Piece(place);
        // With before, StoryWhere.Before may give a spot and the direction the place faces;
        // otherwise the piece's collider middle is used, then a named spot.
        if (!before || !StoryWhere.Before(place, out at, out faces)) {
            if (piece != null) at = TouchMiddle(piece);
            else if (!StoryWhere.Find(place, out at)) return "нема місця «" + place + "»";
        }
        var to = at - p.transform.position; to.y = 0f;
        // Priority: away from the found face, then the piece's forward when front is asked, then
        // straight from him to the spot, then his own facing; e.g. spot (10,0,0), him at the
        // origin, within 1 gives way (1,0,0) and _to (9,0,0).
        Vector3 way = faces.sqrMagnitude > 0.01f ? -faces
            : front && piece != null ? piece.transform.forward
            : to.sqrMagnitude > 0.0001f ? to.normalized : p.transform.forward;
        way.y = 0f;
        way.Normalize();
        _way = way;
        float edge;
        // He stands off the near face instead of the middle: with a face 0.5 m out and within 0.3,
        // _to is 0.8 m back from the middle.
        if (before && faces.sqrMagnitude > 0.01f && FaceEdge(place, at, way, out edge)) {
            _to = at - way * (edge + Mathf.Max(0.1f, within));
            Story.Log("player go: before — its face " + edge.ToString("0.00") + " m out of its middle, he stands "
                + within.ToString("0.00") + " m off the face");
        } else {
            // Widens within so he does not stand inside the piece, then OffTouch nudges the spot
            // clear of low colliders.
            if (piece != null) within = Mathf.Max(within, Clear(piece, at, way, within));
            _to = at - way * Mathf.Max(0.1f, within);
            if (piece != null) _to = OffTouch(piece, _to, way);
        }
        UnityEngine.Vector3 delta = _to - p.transform.position;
        delta.y = 0f;
        // All per-move state is reset here, so a Go during a running move replaces that move.
        _softTurn = false;
        _haltAt = -1f;
        _settleAt = -1f;
        _back = false;
        _contact = before;
        _heldPutAt = -1f;
        Outcome = null; _start = p.transform.position; _began = Time.time;
        // Under a black screen, any move longer than Shuffle is done by putting him there at once;
        // keep still walks.
        if (!keep && StoryScreen.Dark && delta.magnitude > Shuffle) {
            Put(p, _to, _way);
            Outcome = "put on the spot under the black, " + delta.magnitude.ToString("0.0") + " m at once";
            Story.Log("player go: " + Outcome); return null;
        }
        // A move of 0.15 m or less is eased by Shift instead of walked.
        _shuffle = !keep && !soft && delta.magnitude <= Shuffle;
        float lead = keep || _shuffle ? 0f : LetFeetGo(p);
        // The first held check waits 1.5 times the usual window past the lead, giving him time to
        // start moving.
        _gainAt = Time.time + lead + BlockedFor * 1.5f;
        _gainFar = delta.magnitude;
        _keep = keep;
        _goAt = Time.time + lead;
        if (_shuffle) { _from = p.transform.position; _shuffleAt = Time.time; _shuffleFor = ShuffleFor; }
        // Deadline: for 10 m with no lead, max(7, 10/1) + 3 + 180/110 is about 14.6 s.
        _until = Time.time + lead + Mathf.Max(Most, Vector3.Distance(p.transform.position, _to) / WalkAtLeast) + SoftFrom + (keep ? 0f : 180f / FaceSpeed);
        // Only the first move of a chain records the walk flag, so Done restores the one he had
        // before any of them.
        if (!On) _walked = p.GetWalk();
        // With keep, he goes at whatever pace he already has; otherwise run picks running or
        // walking.
        _run = keep ? p.IsRunning() : run;
        _slow = keep ? p.GetWalk() : !run;
        _soft = soft;
        Gestures.Stand(p);
        On = true;
        return null;
    }
    /// <summary>
    /// Places him directly, grounded and turned toward way, with no walking.
    /// </summary>
    internal static void Put(Player p, Vector3 at, Vector3 way) {
        RaycastHit hit;
        // Casts down from 1.5 m above the higher of spot and him, over 8 m; with no hit it falls
        // back to the terrain height.
        var start = new Vector3(at.x, Mathf.Max(at.y, p.transform.position.y) + 1.5f, at.z);
        if (Physics.Raycast(start, Vector3.down, out hit, 8f, RavenMotor.Mask, QueryTriggerInteraction.Ignore)) at.y = hit.point.y;
        else if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
        var rb = p.GetComponent<Rigidbody>();
        p.transform.position = at;
        // The rigidbody is moved as well and its velocity zeroed, so physics does not carry him
        // off the new spot.
        if (rb != null) { rb.position = at; rb.velocity = Vector3.zero; }
        if (way.sqrMagnitude > 0.01f) {
            p.transform.rotation = Quaternion.LookRotation(way, Vector3.up);
            // The private m_lookYaw is set by reflection so the look direction follows the new
            // facing.
            if (FLookYaw != null) { FLookYaw.SetValue(p, Quaternion.LookRotation(way)); p.FaceLookDirection(); }
        }
        p.SetMoveDir(Vector3.zero);
        Gestures.Stand(p);
    }
    // A clip still owning the legs is faded out before the walk; returns how long that takes.
    static float LetFeetGo(Player p) {
        var anim = BodyAnimator.Of(p);
        if (anim == null) return 0f;
        var walk = anim.HoldsWalk();
        // When the clip reported by ClipIn(2) is the held walk, the scene gesture is ended at once
        // before the let-go time is read.
        if (walk != null && anim.ClipIn(2) == walk.Name) Gestures.SceneEnd(p, 0f);
        return anim.LetGoForWalk();
    }
    internal static void Back(Player p, float m) {
        // back is his facing, not its reverse: Steer keeps _way as his facing while moving him
        // toward _to, which lies behind him.
        var back = p.transform.forward;
        back.y = 0f;
        // Nothing happens when his forward is near vertical, since there is no flat direction to
        // step along.
        if (back.sqrMagnitude < 0.01f) return;
        back.Normalize();
        // The distance is kept between 0.2 and 5 m.
        m = Mathf.Clamp(m, 0.2f, 5f);
        float lead = LetFeetGo(p);
        _way = back;
        _from = p.transform.position;
        _to = _from - back * m;
        Outcome = null; _start = p.transform.position; _began = Time.time;
        _run = _soft = _keep = _shuffle = _softTurn = false;
        _haltAt = -1f;
        _settleAt = -1f;
        _back = true;
        _slow = true;
        _contact = false;
        _heldPutAt = -1f;
        _goAt = Time.time + lead;
        _gainAt = _goAt + BlockedFor * 1.5f;
        _gainFar = m;
        // Deadline: 1 m back takes 1/0.35 ≈ 2.9 s plus 3 s after the lead.
        _until = _goAt + m / BackSlowest + SoftFrom;
        if (!On) _walked = p.GetWalk();
        Gestures.Stand(p);
        On = true;
        Story.Log("player back: " + m.ToString("0.00") + " m"
            + (lead > 0f ? ", after its clip fades (" + lead.ToString("0.0") + " s)" : ""));
    }
    /// <summary>
    /// Turns him on the spot as a short shift whose start and end are both where he stands; slow
    /// scales the turn rate by SlowFace.
    /// </summary>
    internal static void Face(Player p, Vector3 way, bool slow = false) {
        way.y = 0f;
        if (p == null || way.sqrMagnitude < 0.01f) return;
        _faceMul = slow ? SlowFace : 1f;
        _haltAt = -1f; _back = false;
        if (!On) _walked = p.GetWalk();
        _way = way.normalized;
        _from = _to = p.transform.position;
        _shuffle = _softTurn = true;
        _shuffleAt = Time.time;
        // The 0.1 s shift ends almost at once, so the turn alone decides when it finishes, bounded
        // by Most seconds.
        _shuffleFor = 0.1f;
        _until = Time.time + Most;
        _run = false; _slow = true; _soft = false;
        On = true;
    }
    internal static void Stop() {
        if (On) Done(Player.m_localPlayer);
    }
    // A still at full pace: cut the speed, keep walking the way.
    internal static bool Halting { get { return On && _haltAt >= 0f; } }
    internal static void Halt(float seconds) {
        // A turn has no speed: nothing to cut.
        if (!On || _shuffle) return; _haltAt = Time.time; _haltFor = Mathf.Max(0.1f, seconds);
    }
    /// <summary>
    /// Any word other than "run" or "walk" clears both flags.
    /// </summary>
    internal static void Pace(string how) { _run = how == "run"; _slow = how == "walk"; }
    static void Done(Player p) {
        // Writes an account only when none was written already, and never for a turn on the spot.
        if (Outcome == null && p != null && !_softTurn)
            Outcome = Went(p) + "; ends " + Left(p).ToString("0.00") + " m off the spot"
                + (Time.time >= _until ? " (its time ran out)" : "");
        _settleAt = -1f;
        _heldPutAt = -1f;
        On = false;
        _shuffle = false;
        _back = false;
        if (p == null) return;
        p.SetMoveDir(Vector3.zero);
        // Gives back the walk flag saved by the first move of the chain.
        p.SetWalk(_walked);
    }
    // How far the piece's colliders reach toward him along the way, plus his own width.
    static float Clear(ZNetView piece, Vector3 at, Vector3 dir, float within) {
        float reach = 0f;
        float floor = piece.transform.position.y;
        foreach (var c in piece.GetComponentsInChildren<Collider>()) {
            if (!c.enabled || c.isTrigger) continue;
            foreach (float high in new[] { 0.3f, 1f, 1.6f }) {
                // Each ray starts 3 m back along the way and runs 3 m to at, so 3 minus the hit
                // distance is how far the collider reaches past at toward him; a hit at 2.4 m
                // gives reach 0.6 and stand 0.9.
                var from = new Vector3(at.x, floor + high, at.z) - dir * 3f;
                RaycastHit hit;
                if (c.Raycast(new Ray(from, dir), out hit, 3f)) reach = Mathf.Max(reach, 3f - hit.distance);
            }
        }
        float stand = reach + Body;
        if (stand > within + 0.01f)
            Story.Log("player go: the thing's touch reaches " + reach.ToString("0.00") + " m his way: he stands at "
                + stand.ToString("0.00") + " m, not " + within.ToString("0.00"));
        return stand;
    }
    // How far the place's near face stands out of its middle, measured at eye height.
    static bool FaceEdge(string place, Vector3 at, Vector3 dir, out float edge) {
        edge = 0f;
        bool found = false;
        var side = Vector3.Cross(Vector3.up, dir);
        foreach (ZNetView piece in StoryWhere.Pieces(place)) {
            foreach (var c in piece.GetComponentsInChildren<Collider>()) {
                if (!c.enabled || c.isTrigger) continue;
                // Casts six rays per collider, at three side offsets and two heights, and keeps
                // the farthest face over all the place's pieces; it returns false when no ray hit.
                foreach (float aside in new[] { -FaceAside, 0f, FaceAside }) {
                    foreach (float high in new[] { FaceHigh - 0.3f, FaceHigh }) {
                        var from = new Vector3(at.x, at.y + high, at.z) + side * aside - dir * 3f;
                        RaycastHit hit;
                        if (c.Raycast(new Ray(from, dir), out hit, 6f)) {
                            float face = 3f - hit.distance;
                            if (!found || face > edge) edge = face;
                            found = true;
                        }
                    }
                }
            }
        }
        return found;
    }
    // The middle of the piece's colliders, at the piece's own height.
    static Vector3 TouchMiddle(ZNetView piece) {
        var middle = StoryProps.Middle(piece);
        var bounds = default(Bounds);
        bool any = false;
        foreach (var c in piece.GetComponentsInChildren<Collider>()) {
            if (!c.enabled || c.isTrigger) continue;
            if (any) bounds.Encapsulate(c.bounds);
            else { bounds = c.bounds; any = true; }
        }
        if (!any) return middle;
        // Only x and z come from the bounds and y from StoryProps.Middle; with no solid collider
        // the prop middle is used as it is.
        return new Vector3(bounds.center.x, middle.y, bounds.center.z);
    }
    // Moves the spot back along the way until it keeps Clearance from every low collider of the piece.
    static Vector3 OffTouch(ZNetView piece, Vector3 spot, Vector3 dir) {
        float knee = piece.transform.position.y + 1f;
        foreach (var c in piece.GetComponentsInChildren<Collider>()) {
            if (!c.enabled || c.isTrigger) continue;
            // Colliders whose bottom is more than 1.95 m above the piece's base are skipped, since
            // they sit above him.
            if (c.bounds.min.y > knee + HeadOver) continue;
            var probe = new Vector3(spot.x, Mathf.Clamp(knee, c.bounds.min.y, c.bounds.max.y), spot.z);
            var mesh = c as MeshCollider;
            // Collider.ClosestPoint does not accept non-convex mesh colliders, so their bounds
            // stand in.
            var closest = mesh != null && !mesh.convex ? c.bounds.ClosestPoint(probe) : c.ClosestPoint(probe);
            var off = closest - probe;
            off.y = 0f;
            float gap = off.magnitude;
            if (gap >= Clearance) continue;
            // Colliders are checked in turn against the spot as moved so far: a 0.2 m gap moves it
            // back 0.16 m.
            spot -= dir * (Clearance - gap + 0.01f);
            Story.Log("player go: spot moved back " + (Clearance - gap).ToString("0.00") + " m off the touch of " + c.name
                + " (its height " + (c.bounds.min.y - knee + 1f).ToString("0.00") + "–" + (c.bounds.max.y - knee + 1f).ToString("0.00") + " m)");
        }
        return spot;
    }
    // A short move or a turn on the spot: eased along without walking.
    static void Shift(Player p) {
        p.SetMoveDir(Vector3.zero);
        // Progress 0 to 1 over _shuffleFor, smoothed so the shift starts and ends gently.
        float t = Mathf.Clamp01((Time.time - _shuffleAt) / _shuffleFor);
        var at = Vector3.Lerp(_from, _to, Mathf.SmoothStep(0f, 1f, t));
        at.y = p.transform.position.y;
        var rb = p.GetComponent<Rigidbody>();
        if (rb != null) { rb.MovePosition(at); rb.velocity = new Vector3(0f, rb.velocity.y, 0f); }
        else p.transform.position = at;
        var yaw = p.transform.forward;
        yaw.y = 0f;
        float turn = TurnSpeed * 1.5f;
        if (_softTurn)
            turn = FaceSpeed * _faceMul * Mathf.Clamp01((Time.time - _shuffleAt) / FaceEaseIn)
                * Mathf.Clamp(Vector3.Angle(yaw, _way) / FaceEaseEnd, 0.15f, 1f);
        Vector3 desired = Vector3.RotateTowards(yaw.normalized, _way, turn * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
        if (FLookYaw != null) { FLookYaw.SetValue(p, Quaternion.LookRotation(desired)); p.FaceLookDirection(); }
        float headed = Vector3.Angle(yaw, _way);
        // Ends once the shift is complete and he is within Turned degrees, or at the deadline, or
        // on death.
        if (t >= 1f && headed <= Turned || Time.time >= _until || p.IsDead()) {
            _shuffle = false;
            var off = _to - p.transform.position;
            off.y = 0f;
            if (!_softTurn)
                Outcome = "eased onto the spot (" + off.magnitude.ToString("0.00") + " m off, turned off by " + headed.ToString("0") + " deg)";
            Done(p);
            Story.Log("player go: eased onto the spot (" + off.magnitude.ToString("0.00") + " m off, turned off by " + headed.ToString("0") + " deg)");
        }
    }
    internal static void Steer(Player p) {
        // Only the local player is steered, even though the patch calls this for any controlled
        // character.
        if (!On || p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
        // Phases are checked in order: eased shift, held put, settling, lead wait, then walking.
        if (_shuffle) { Shift(p);
            return; }
        // After a held walk under black, he waits for the fade, is put on the spot, and the screen
        // fades back.
        if (_heldPutAt >= 0f) {
            p.SetMoveDir(Vector3.zero);
            if (Time.time < _heldPutAt) return;
            _heldPutAt = -1f;
            var short_ = _to - p.transform.position;
            short_.y = 0f;
            Put(p, _to, _way);
            Outcome += "; put on the spot under a moment of black, " + short_.magnitude.ToString("0.0") + " m";
            Story.Log("player go: put on the spot under the black, " + short_.magnitude.ToString("0.0") + " m off");
            StoryScreen.Fade(false, HeldBlack);
            Done(p);
            return;
        }
        if (_settleAt >= 0f) {
            p.SetMoveDir(Vector3.zero);
            // Settling lasts at least SettleLeast and until BodyTurn stops settling, but never
            // longer than SettleMost.
            if (Time.time - _settleAt >= SettleLeast && !BodyTurn.LocalSettling
                || Time.time - _settleAt >= SettleMost) { _settleAt = -1f; Done(p);
            }
            return;
        }
        if (Time.time < _goAt) { p.SetMoveDir(Vector3.zero); return; }
        var delta = _to - p.transform.position;
        delta.y = 0f;
        float left = delta.magnitude;
        // Every BlockedFor seconds he must have gained BlockedGain; 0.03 m in 0.35 s is the least
        // that still counts as walking.
        if (left > Near && Time.time >= _gainAt) {
            if (_gainFar - left < BlockedGain) {
                Helds++;
                Outcome = Went(p) + "; HELD, no way gained, " + left.ToString("0.00") + " m short";
                Story.Log("player go: HELD, no way gained in " + BlockedFor.ToString("0.00") + " s, "
                    + left.ToString("0.00") + " m short: " + (_contact ? "put there under a moment of black" : "stops here, the scene goes on"));
                if (_contact) {
                    StoryScreen.Fade(true, HeldBlack);
                    _heldPutAt = Time.time + HeldBlack;
                    return;
                }
                Done(p);
                return;
            }
            _gainAt = Time.time + BlockedFor;
            _gainFar = left;
        }
        // He faces the final way when backing, or when within Slow of a hard stop; otherwise he
        // faces along his path to the spot.
        var way = _back || (left <= Slow && (!_soft || left <= 0.01f)) ? _way : delta / left;
        var yaw = p.transform.forward;
        yaw.y = 0f;
        float gap = Vector3.Angle(yaw, way);
        // With keep he turns at the plain TurnSpeed; otherwise the turn ramps up from _goAt and
        // slows near the target angle.
        float turn = _keep ? TurnSpeed : FaceSpeed * Mathf.Clamp01((Time.time - _goAt) / FaceEaseIn) * Mathf.Clamp(gap / FaceEaseEnd, 0.15f, 1f);
        Vector3 desired = Vector3.RotateTowards(yaw.normalized, way, (turn * Mathf.Deg2Rad * Time.fixedDeltaTime), 0f);
        if (FLookYaw != null) { FLookYaw.SetValue(p, Quaternion.LookRotation(desired)); p.FaceLookDirection(); }
        float headed = Vector3.Angle(yaw, _way);
        // Soft moves end within SoftNear at any heading; others need Near and a heading within
        // Turned.
        if ((_soft ? left <= SoftNear : left <= Near && headed <= Turned) || Time.time >= _until || p.IsDead()) {
            // A living player settles first; a dead one ends at once.
            if (!p.IsDead()) {
                Outcome = Went(p) + "; stands " + left.ToString("0.00") + " m from the spot, turned off by "
                    + headed.ToString("0") + " deg" + (Time.time >= _until ? " (its time ran out)" : "");
                Settle(p, "player go: stands " + left.ToString("0.00") + " m from the spot, turned off by "
                    + headed.ToString("0") + " deg — his feet settle");
                return;
            }
            Done(p);
            Story.Log("player go: stands " + left.ToString("0.00") + " m from the spot, turned off by " + headed.ToString("0") + " deg"
                + (!_soft && (left > 0.1f || headed > 10f) ? " — A CLIP THAT FOLLOWS WILL MISS" : ""));
            return;
        }
        // Eases speed over the last SoftFrom metres: at 1.5 m, smoothstep(0.5) = 0.5 gives 0.18 +
        // 0.82 × 0.5 = 0.59.
        float scale = Mathf.Lerp(SoftLeast, 1f, Mathf.SmoothStep(0f, 1f, left / SoftFrom));
        // Hard stops also slow within Slow, down to Least: at 0.2 m the cap is 0.44.
        if (!_soft) scale = Mathf.Min(scale, Mathf.Clamp(left / Slow, Least, 1f));
        // Far from the spot he walks only once he faces roughly his way, and eases into it.
        if (!_keep && left > Slow) {
            // At a 25 degree gap the factor is (35 − 25)/20 = 0.5.
            scale *= Mathf.Clamp01((WalkFrom - gap) / (WalkFrom - WalkAll)) * Mathf.Clamp01((Time.time - _goAt) / PaceIn);
            // While he is barely moving, the held check is pushed back, so turning in place is not
            // taken for being blocked.
            if (scale < 0.2f) {
                _gainAt = Time.time + BlockedFor;
                _gainFar = left;
            }
        }
        // A halt fades the speed to zero over _haltFor, then ends the move short of the spot.
        if (_haltAt >= 0f) {
            float halted = Mathf.Clamp01((Time.time - _haltAt) / _haltFor);
            if (halted >= 1f) {
                Done(p);
                Story.Log("player stop: stood still, " + left.ToString("0.00") + " m short of where he went");
                return;
            }
            scale *= 1f - Mathf.SmoothStep(0f, 1f, halted);
            // The held check is pushed back while halting, so slowing down is not counted as
            // blocked.
            _gainAt = Time.time + BlockedFor;
            _gainFar = left;
        }
        // Within Near he stops feeding input, so he does not dither over the spot.
        p.SetMoveDir(left <= Near ? Vector3.zero : delta / left * scale);
        // He runs only beyond 2 m and walks when slow is asked or within 2 m.
        p.SetRun(_run && left > 2f);
        p.SetWalk(_slow || left <= 2f);
    }
    /// <summary>
    /// The shortest time, in seconds, a move is allowed before its deadline.
    /// </summary>
    internal static float Most = 7f;
    /// <summary>
    /// Arrival distance in metres for a hard stop.
    /// </summary>
    internal static float Near = 0.06f;
    /// <summary>
    /// Heading tolerance in degrees at the spot.
    /// </summary>
    internal static float Turned = 3f;
    /// <summary>
    /// Radius in metres of the final approach, where he faces _way and slows.
    /// </summary>
    internal static float Slow = 0.45f;
    /// <summary>
    /// Turn rate in degrees per second.
    /// </summary>
    internal static float TurnSpeed = 150f;
    internal static float Least = 0.25f;
    // A person's width.
    internal static float Body = 0.3f;
    /// <summary>
    /// Assumed slowest walking speed in metres per second, used for the deadline.
    /// </summary>
    internal static float WalkAtLeast = 1f;
    static FieldInfo FLookYaw = AccessTools.Field(typeof(Character), "m_lookYaw");
    /// <summary>
    /// Turn rate in degrees per second for eased turns.
    /// </summary>
    internal static float FaceSpeed = 110f;
    internal static float FaceEaseIn = 0.35f;
    /// <summary>
    /// Degrees within which an eased turn starts to slow.
    /// </summary>
    internal static float FaceEaseEnd = 30f;
    internal static float Shuffle = 0.15f;
    /// <summary>
    /// Duration in seconds of an eased shift.
    /// </summary>
    internal static float ShuffleFor = 0.45f;
    // A collider starting higher than this above knee height is not in his way.
    internal static float HeadOver = 0.95f;
    /// <summary>
    /// Least flat gap in metres kept from a low collider.
    /// </summary>
    internal static float Clearance = 0.35f;
    // His circle down for this long with no way gained, he is held.
    internal static float BlockedFor = 0.35f;
    // The circle has to gain ground at least this much in any BlockedFor to count as walking.
    internal static float BlockedGain = 0.03f;
    static float _settleAt = -1f;
    /// <summary>
    /// Longest and shortest settle time, in seconds.
    /// </summary>
    internal static float SettleMost = 1.8f;
    internal static float SettleLeast = 0.4f;
    /// <summary>
    /// A walk runs at full pace below a 15 degree facing gap and does not move at all from 35
    /// degrees.
    /// </summary>
    internal static float WalkFrom = 35f;
    internal static float WalkAll = 15f;
    internal static float PaceIn = 0.5f;
    /// <summary>
    /// Distance in metres over which speed eases down, also added to every deadline.
    /// </summary>
    internal static float SoftFrom = 3f;
    internal static float SoftNear = 0.35f;
    internal static float SoftLeast = 0.18f;
    /// <summary>
    /// Length in seconds of each fade to and from black around a held put.
    /// </summary>
    internal static float HeldBlack = 0.3f;
    static float _heldPutAt = -1f;
    /// <summary>
    /// Slowest backing speed assumed for the deadline, in metres per second.
    /// </summary>
    internal static float BackSlowest = 0.35f;
    static float _haltAt = -1f;
    static float _faceMul = 1f;
    internal static float SlowFace = 0.45f;
    // A place to face is where its eyes are.
    internal static float FaceHigh = 1.3f;
    // Off the way's line, either side.
    internal static float FaceAside = 0.35f;
}
}
