/*
 * Frames, measures and records characters for the studio's scene checks. BodyOf builds a Body with
 * its own camera rig and picture sheets and records each renderer's material as a baseline.
 * Measure is then called once per step to count material swaps and time on screen, off screen and
 * hidden behind scenery. ShootBody reframes the rig with PlaceBody before each close-up and stops
 * filling sheets once BodyFrames shots are taken. The static members _sceneMask, _sceneErrors,
 * _prepared and _putAt hold state across calls, so prepared test steps and collected log errors
 * carry over between scenes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

static partial class Studio {
    // Points every camera of the rig at the body, one framing per view name.
    static void PlaceBody(Rig r, Component a) {
        // Height comes from the capsule collider scaled by the transform's world Y scale, or 1.9
        // when there is none. The whole-body framing is near = height + 0.4, clamped to 1.2..6, so
        // a 1.8 m capsule at scale 1 gives near 2.2 and a camera distance of 2.2 × 2.1 = 4.62.
        var tr = a.transform;
        var col = a.GetComponent<CapsuleCollider>();
        float height = col != null ? col.height * tr.lossyScale.y : 1.9f;
        float near = Mathf.Clamp(height + 0.4f, 1.2f, 6f);
        float far = near;
        // mid is the body's centre, light the point each camera looks at, far the size of the
        // framed region and off the camera's distance from light, always 2.1 × far.
        var mid = tr.position + Vector3.up * height * 0.5f; var light = mid; float off = far * 2.1f;
        var fwd = Vector3.ProjectOnPlane(tr.forward, Vector3.up); // the character's space,
        if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward; // flattened onto the ground
        // side is Cross(up, fwd), which is the character's right, so "side" shots look from the
        // right and "left" shots look from the left.
        fwd.Normalize(); var side = Vector3.Cross(Vector3.up, fwd);
        // Views is indexed with each camera's index, so it must have at least as many entries as
        // Cams.
        for (int i = 0; i < r.Cams.Count; i++) {
            var view = r.Views[i];
            light = mid; far = near; off = far * 2.1f; // each shot starts from the whole body's framing
            // The torso box starts at Spine2 and grows over every bone found, and missing bones
            // are skipped. far is the larger of the box height and its flat diagonal plus 0.3, at
            // least 0.95. A box of 0.8 × 0.9 × 0.3 gives max(0.9, 0.854) + 0.3 = 1.2.
            if (view is "chest" or "chestside" or "chestleft" or "chesttop") {
                var hh = a.GetComponent<Humanoid>();
                var an = hh != null ? hh.GetComponentInChildren<Animator>() : null;
                var spine = hh != null && an != null ? BodyClips.SkeletonBone(hh, an.transform, "Spine2") : null;
                if (spine != null) {
                    var ends = new Bounds(spine.position, Vector3.zero); // the whole torso with head and hands
                    foreach (var bn in new[] { "Head", "LeftHand", "RightHand", "LeftHandMiddle3", "RightHandMiddle3" }) {
                        var t = BodyClips.SkeletonBone(hh, an.transform, bn);
                        if (t != null) ends.Encapsulate(t.position); }
                    light = ends.center;
                    far = Mathf.Max(0.95f, Mathf.Max(ends.size.y, Vector3.ProjectOnPlane(ends.size, Vector3.up).magnitude) + 0.3f);
                    off = far * 2.1f;
                }
            }
            // Each close view below keeps the whole-body framing when the Humanoid, its Animator
            // or a needed bone is absent. Here the target sits 8 cm above the head bone with far
            // 0.6, which puts the camera 1.26 m away.
            if (view is "head" or "headside" or "headtop") {
                var hd = a.GetComponent<Humanoid>(); var an = hd != null ? hd.GetComponentInChildren<Animator>() : null;
                var head = hd != null && an != null ? BodyClips.SkeletonBone(hd, an.transform, "Head") : null;
                if (head != null) {
                    light = head.position + Vector3.up * 0.08f;
                    far = 0.6f; off = far * 2.1f;
                }
            }
            // The frame widens with the hands' spread: hands 0.5 m apart give far = max(0.6, 0.85)
            // = 0.85.
            if (view == "contact") { // between the two hands
                var hh = a.GetComponent<Humanoid>(); var an = hh != null ? hh.GetComponentInChildren<Animator>() : null;
                var la = hh != null && an != null ? BodyClips.SkeletonBone(hh, an.transform, "LeftHand") : null;
                var ra = hh != null && an != null ? BodyClips.SkeletonBone(hh, an.transform, "RightHand") : null;
                if (la != null && ra != null) {
                    light = (la.position + ra.position) * 0.5f;
                    far = Mathf.Max(0.6f, Vector3.Distance(la.position, ra.position) + 0.35f);
                    off = far * 2.1f;
                }
            }
            // "handl" and "handr" aim at a single hand with far 0.5, while "hands" aims at the
            // midpoint of both with far 1.1.
            if (view is "hands" or "handl" or "handr") {
                var hh = a.GetComponent<Humanoid>(); var an = hh != null ? hh.GetComponentInChildren<Animator>() : null;
                var la = hh != null && an != null ? BodyClips.SkeletonBone(hh, an.transform, "LeftHand") : null;
                var ra = hh != null && an != null ? BodyClips.SkeletonBone(hh, an.transform, "RightHand") : null;
                if (la != null && ra != null) { light = view == "handl" ? la.position : view == "handr" ? ra.position : (la.position + ra.position) * 0.5f;
                    far = view == "hands" ? 1.1f : 0.5f; off = far * 2.1f; } }
            // Feet 0.4 m apart give far = max(0.8, 0.9) = 0.9, aimed 12 cm above the midpoint of
            // the foot bones.
            if (view == "feet") { // both feet, a little above the soles
                var hh = a.GetComponent<Humanoid>(); var an = hh != null ? hh.GetComponentInChildren<Animator>() : null;
                var lf = hh != null && an != null ? BodyClips.SkeletonBone(hh, an.transform, "LeftFoot") : null;
                var rf = hh != null && an != null ? BodyClips.SkeletonBone(hh, an.transform, "RightFoot") : null;
                if (lf != null && rf != null) {
                    light = (lf.position + rf.position) * 0.5f + Vector3.up * 0.12f;
                    far = Mathf.Max(0.8f, Vector3.Distance(lf.position, rf.position) + 0.5f);
                    off = far * 2.1f;
                }
            }
            // The target is the midpoint of the Middle1 and Index2 bones of the chosen hand,
            // framed at far 0.22, about 0.46 m away.
            if (view == "fingerr" || view == "fingerl") { // the index finger of one hand
                var hh = a.GetComponent<Humanoid>();
                var an = hh != null ? hh.GetComponentInChildren<Animator>() : null;
                var side2 = view == "fingerl" ? "Left" : "Right";
                var knuckle = hh != null && an != null ? BodyClips.SkeletonBone(hh, an.transform, side2 + "HandMiddle1") : null;
                var tip = hh != null && an != null ? BodyClips.SkeletonBone(hh, an.transform, side2 + "HandIndex2") : null;
                if (knuckle != null && tip != null) {
                    light = (knuckle.position + tip.position) * 0.5f;
                    far = 0.22f;
                    off = far * 2.1f;
                }
            }
            // The same two bones give the same midpoint as the finger views, so the difference
            // between them lies only in the camera placement below.
            if (view == "holdr" || view == "holdl") { // the grip of the hand that holds
                var hh = a.GetComponent<Humanoid>();
                var an = hh != null ? hh.GetComponentInChildren<Animator>() : null;
                var side2 = view == "holdl" ? "Left" : "Right";
                var knuckle = hh != null && an != null ? BodyClips.SkeletonBone(hh, an.transform, side2 + "HandIndex2") : null;
                var tip = hh != null && an != null ? BodyClips.SkeletonBone(hh, an.transform, side2 + "HandMiddle1") : null;
                if (knuckle != null && tip != null) {
                    light = (knuckle.position + tip.position) * 0.5f;
                    far = 0.22f;
                    off = far * 2.1f;
                }
            }
            // All offsets use the flattened fwd and side vectors, so the body's pitch and roll
            // never tilt the shots. Any view name not listed falls to the front shot.
            var pos = view switch {
                "fingerr" => light + side * off * 0.85f + fwd * off * 0.2f + Vector3.up * off * 0.35f,
                "fingerl" => light - side * off * 0.85f + fwd * off * 0.2f + Vector3.up * off * 0.35f,
                "holdr" => light + fwd * off * 0.85f + side * off * 0.35f - Vector3.up * off * 0.35f,
                "holdl" => light + fwd * off * 0.85f - side * off * 0.35f - Vector3.up * off * 0.35f,
                "hands" => light - fwd * off * 0.5f + Vector3.up * off * 0.85f, // mostly overhead, not straight down
                "handl" => light - side * off * 0.8f - fwd * off * 0.25f + Vector3.up * off * 0.45f,
                "handr" => light + side * off * 0.8f - fwd * off * 0.25f + Vector3.up * off * 0.45f,
                "back" => light - fwd * off + Vector3.up * far * 0.15f,
                "left" => light - side * off + Vector3.up * far * 0.1f,
                "top" => light + Vector3.up * off * 1.05f + fwd * far * 0.05f,
                "three" => light + (fwd + side).normalized * off + Vector3.up * far * 0.35f,
                "side" => light + side * off + Vector3.up * far * 0.1f,
                "chestside" => light + side * off + fwd * off * 0.15f,
                "chestleft" => light - side * off + fwd * off * 0.15f,
                "chesttop" => light + Vector3.up * off * 0.9f + fwd * off * 0.35f,
                "head" => light + fwd * off + Vector3.up * far * 0.1f,
                "headside" => light + side * off + Vector3.up * far * 0.1f,
                "headtop" => light + Vector3.up * off + fwd * far * 0.2f,
                "contact" => light + side * off * 0.95f + fwd * off * 0.3f + Vector3.up * far * 0.1f,
                "feet" => light + (side + fwd * 0.45f).normalized * off + Vector3.up * far * 0.3f,
                _ => light + fwd * off + Vector3.up * far * 0.15f,
            };
            // Without the "InstanceRenderer" layer, NameToLayer returns -1 and the culling mask is
            // left unchanged.
            r.Cams[i].farClipPlane = 80f;
            int group = LayerMask.NameToLayer("InstanceRenderer");
            if (group >= 0) r.Cams[i].cullingMask &= ~(1 << group);
            // The near plane is pushed up to just in front of the framed region, at least 0.1, so
            // scenery between the camera and the subject is clipped away. For the front shot the
            // distance is about 2.105 × far, so the near plane lands near 1.105 × far.
            r.Cams[i].nearClipPlane = Mathf.Max(0.1f, Vector3.Distance(pos, light) - far);
            r.Cams[i].transform.position = pos;
            // Top views look almost straight down, where world up would be nearly parallel to the
            // view, so the character's forward is used as the image's up instead.
            r.Cams[i].transform.rotation = Quaternion.LookRotation(light - pos,
                view is "top" or "headtop" or "chesttop" ? fwd : Vector3.up);
        }
        // The lamp range uses the whole-body near size, not any close view's far, so it does not
        // change with the views in the rig.
        r.Mid = mid; r.Lamp.range = near * 3.5f;
    }

    /// <summary>
    /// The slash-separated path is built from the leaf upward. Ancestors stop being added once the
    /// path reaches 160 characters, and the check runs before each addition, so the result can run
    /// one name past that length.
    /// </summary>
    static string BonePath(Transform t) {
        var path = t.name;
        for (var p = t.parent; p != null && path.Length < 160; p = p.parent)
            path = p.name + "/" + path;
        return path;
    }

    // One motion row: time, offset in cm, yaw, speed, ground and attach flags, animator state.
    static void Row(StringBuilder sb, string kind, NpcActor a, Character c, Rigidbody rb, Animator an, Vector3 p0, float t0, Traverse touch, CultureInfo ci) {
        // The offset from the start point p0 is scaled by 100 to centimetres, and time is measured
        // from t0. Every number goes through the caller's culture ci, so the decimal separator is
        // the same on every row.
        var d = (a.transform.position - p0) * 100f;
        var line = sb.Append('\n').Append(kind).Append(' ').Append((Time.time - t0).ToString("0.000", ci)).Append(' ')
            .Append(d.x.ToString("0.0", ci)).Append(' ').Append(d.y.ToString("0.0", ci)).Append(' ').Append(d.z.ToString("0.0", ci)).Append("  ");
        line.Append(a.transform.eulerAngles.y.ToString("0.00", ci)).Append("  ")
            .Append(rb != null ? rb.linearVelocity.magnitude.ToString("0.000", ci) : "-").Append("  ")
            .Append(c != null && c.IsOnGround() ? "G" : "-")
            .Append(touch.FieldExists() ? "(" + touch.GetValue<float>().ToString("0.00", ci) + ")" : "")
            .Append("  ").Append(c != null && c.IsAttached() ? "A" : "-");
        if (an != null) {
            var state = an.GetCurrentAnimatorStateInfo(0);
            // Animator states are written as layer 0 short-name hashes, with " T>" and the next
            // state's hash added during a transition.
            sb.Append("  ").Append(state.shortNameHash).Append(an.IsInTransition(0) ? " T>" + an.GetNextAnimatorStateInfo(0).shortNameHash : "");
        }
    }

    /// <summary>
    /// A 50 m ray from the game camera reports every collider it crosses on the listed layers, not
    /// just the first. RaycastAll returns hits in no set order, so they are sorted nearest first.
    /// </summary>
    internal static string Hover() {
        var player = Player.m_localPlayer;
        if (player == null || GameCamera.instance == null) return "no player";
        var sb = new StringBuilder();
        var go = player.GetHoverObject();
        var hoverable = go != null ? go.GetComponentInParent<Hoverable>() : null;
        sb.Append("hover: ").Append(go != null ? go.name + " [" + LayerMask.LayerToName(go.layer) + "]" : "none");
        if (hoverable != null)
            sb.Append(" | text: ").Append(hoverable.GetHoverText().Replace("\n", " / "));
        var cam = GameCamera.instance.transform;
        var hits = Physics.RaycastAll(cam.position, cam.forward, 50f, LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle", "character_ghost"));
        Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
        foreach (var hit in hits) {
            if (hit.collider == null) continue;
            var rb = hit.collider.attachedRigidbody;
            sb.Append(" || ").Append(hit.distance.ToString("0.0")).Append(" m ").Append(hit.collider.name).Append(" [")
                .Append(LayerMask.LayerToName(hit.collider.gameObject.layer)).Append(hit.collider.isTrigger ? ", trigger" : "").Append("]")
                .Append(rb != null ? " rb " + rb.name : "")
                .Append(hit.collider.GetComponentInParent<NpcActor>() != null ? " NPC" : "");
        }
        return sb.ToString();
    }

    internal static string NpcAttach(string onOff) {
        // Only "on" and "off" change the setting, so any other word, null included, just reports
        // the current state.
        if (onOff == "on" || onOff == "off") NpcBody.HoldOn = onOff == "on";
        return "body hold (an attached NPC is held on its point every physics step): " + (NpcBody.HoldOn ? "on" : "off");
    }

    /// <summary>
    /// Returns null when the character has no Animator. Only humanoids get a BodyCheck pose.
    /// Particle renderers are left out of the material baseline, and a renderer with no shared
    /// material is stored as id 0.
    /// </summary>
    static Body BodyOf(string who, Character c) {
        var an = c.GetComponentInChildren<Animator>();
        if (an == null) return null;
        var tr = an.transform;
        var b = new Body { Who = who, C = c };
        b.Head = BodyClips.SkeletonBone(c, tr, "Head");
        b.FootL = BodyClips.SkeletonBone(c, tr, "LeftFoot");
        if (c is Humanoid h) b.Pose = new BodyCheck(h) { Real = true, InScene = true };
        foreach (var r in c.GetComponentsInChildren<Renderer>(true))
            if (!(r is ParticleSystemRenderer)) b.Mats[r] = r.sharedMaterial != null ? r.sharedMaterial.GetInstanceID() : 0;
        b.Cams = Make(BodyViews, BodyFrame);
        b.Sheets = HeroSheets(b.Cams, BodyFrames, out b.Cols, out b.Rows);
        return b;
    }

    /// <summary>
    /// On the first call Seen is false, so changed ids only refresh the baseline. After that a
    /// renderer counts toward Swaps from its second change on. Changes at three later steps give n
    /// = 1, 2, 3 and add 2 to Swaps, and SwapStep keeps only the first.
    /// </summary>
    static void Measure(Body b, string step, float t, float dt, bool walked) {
        if (b.C == null) return;

        // Material swaps: a renderer whose shared material changes instance id
        // more than once after the body was first seen.
        var renderers = new List<Renderer>(b.Mats.Keys);
        foreach (var r in renderers) {
            // Destroyed renderers compare equal to null under Unity's rules and are skipped.
            if (r == null) continue;
            var id = r.sharedMaterial != null ? r.sharedMaterial.GetInstanceID() : 0;
            if (id == b.Mats[r]) continue;
            b.Mats[r] = id;
            if (!b.Seen) continue;
            b.Changed.TryGetValue(r, out var n);
            b.Changed[r] = ++n;
            if (n >= 2) {
                b.Swaps++;
                if (b.SwapStep.Length == 0) b.SwapStep = r.name + " at " + t.ToString("0.0") + " s, " + step;
            }
        }

        // Presence: whether the head is in the player's view, and how large the body is there.
        var cam = Camera.main;
        if (b.Pose != null) {
            // A point counts as in the shot only inside the open 0..1 viewport on both axes and in
            // front of the camera (z > 0). With the story camera off, v stays zero and InShot is
            // false, yet Pose.Measure still runs.
            var v = StoryCamera.Active && cam != null && b.Head != null ? cam.WorldToViewportPoint(b.Head.position) : Vector3.zero;
            b.Pose.InShot = v.z > 0f && v.x > 0f && v.x < 1f && v.y > 0f && v.y < 1f;
            b.Pose.Measure(t, walked);
        }
        if (StoryCamera.Active && cam != null && b.Head != null) {
            var v = cam.WorldToViewportPoint(b.Head.position);
            bool inView = v.z > 0f && v.x > 0f && v.x < 1f && v.y > 0f && v.y < 1f;
            if (inView) {
                b.OnScreen += dt;
                // Occlusion: scene geometry between the camera and the head.
                if (_sceneMask == 0) _sceneMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "terrain", "vehicle");
                // Triggers are ignored, and any blocking hit counts the whole step's dt as hidden.
                if (Physics.Linecast(cam.transform.position, b.Head.position, _sceneMask, QueryTriggerInteraction.Ignore)) b.Blocked += dt;
                // On-screen size proxy: head to foot as a fraction of frame height.
                if (b.FootL != null) { b.SizeSum += Mathf.Abs(v.y - cam.WorldToViewportPoint(b.FootL.position).y); b.SizeN++; }
            }
            else b.OffScreen += dt;
        }
        b.Seen = true;
    }

    /// <summary>
    /// The Check text reads as a place name, then an optional distance that defaults to 4 when
    /// absent or unreadable, then an optional "in". On false the outputs stay zero and identity.
    /// </summary>
    static bool CheckSpot(StoryScenes.SceneDef s, Player p, bool hasMiddle, Vector3 middle, out Vector3 spot, out Quaternion turn) {
        spot = Vector3.zero;
        turn = Quaternion.identity;
        var words = s.Check.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !StoryWhere.Find(words[0], out var at)) return false;
        float dist;
        if (words.Length < 2 || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dist)) dist = 4f;
        // The spot lies outward from the scene middle, level with the ground. Under 1 m from the
        // middle, the direction from the place to the player is used instead, and world forward
        // when even that is under 0.1 m. With the place at (10,0,0), the middle at the origin and
        // distance 4, the spot is (14,0,0), turned to face back toward the place.
        var dir = hasMiddle ? at - middle : Vector3.zero;
        dir.y = 0f;
        if (dir.sqrMagnitude < 1f) {
            dir = p.transform.position - at;
            dir.y = 0f;
        }
        if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
        dir.Normalize();
        // "in" flips the direction, so the spot falls on the middle's side of the place.
        if (words.Length > 2 && words[2] == "in") dir = -dir;
        spot = at + dir * dist;
        turn = Quaternion.LookRotation(-dir);
        return true;
    }

    static void SceneLog(string text, string trace, LogType type) {
        // Exceptions are always kept, but errors only when the text contains one of the two names.
        // At most 8 are kept, each cut to 160 characters.
        if (type != LogType.Exception && type != LogType.Error) return;
        if (type == LogType.Error && text.IndexOf("RavenWatch", StringComparison.Ordinal) < 0 && text.IndexOf("WeldaVex", StringComparison.Ordinal) < 0) return;
        if (_sceneErrors.Count < 8)
            _sceneErrors.Add(type + ": " + (text.Length > 160 ? text.Substring(0, 160) : text));
    }

    // A coarse colour sample of a frame, one pixel every 16.
    static List<float> FrameLook(Texture2D tex) {
        // Samples start at 8 and step 16, hitting cell centres, so a 256 × 128 texture gives 16 ×
        // 8 samples, or 384 floats in r, g, b order.
        var look = new List<float>();
        for (int y = 8; y < tex.height; y += 16)
            for (int x = 8; x < tex.width; x += 16) {
                var px = tex.GetPixel(x, y);
                look.Add(px.r); look.Add(px.g); look.Add(px.b);
            }
        return look;
    }

    static float FrameOff(List<float> a, List<float> b) {
        // The result is the mean absolute channel difference, 0 for identical samples. Missing,
        // empty or differently sized samples return 1 so they count as fully different.
        if (a == null || b == null || a.Count != b.Count || a.Count == 0) return 1f;
        float sum = 0f;
        for (int i = 0; i < a.Count; i++) sum += Mathf.Abs(a[i] - b[i]);
        return sum / a.Count;
    }

    // The moments of a clip worth a picture: its start, marks, wants, the
    // moments a hand or prop weight reaches full, and just before the end.
    static List<float> ClipMoments(PAnimClip c) {
        // The first moment is 0.4 s, or half the length for clips shorter than 0.8 s. Each want
        // contributes its leading number, so "1.2-1.8 grip" gives 1.2.
        var all = new List<float> { Mathf.Min(0.4f, c.Length * 0.5f) };
        foreach (var mark in c.Marks) all.Add(mark.T);
        foreach (var want in c.Wants) {
            var first = want.Split(' ')[0].Split('-')[0];
            if (float.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out var at)) all.Add(at);
        }
        // A weight adds a moment at each key where its x rises to 0.95 or more from below,
        // compared with the previous key and starting from the value at time 0.
        foreach (var bone in new[] { "@LeftHand.on.w", "@RightHand.on.w", "@Prop.w", "@LeftHand.w", "@RightHand.w" }) {
            if (!c.Bones.Contains(bone)) continue;
            var prev = c.Value(bone, 0f).x;
            foreach (var key in c.Keys) {
                if (!key.V.TryGetValue(bone, out var v)) continue;
                if (v.x >= 0.95f && prev < 0.95f) all.Add(key.T);
                prev = v.x;
            }
        }
        if (c.Length > 1.5f) all.Add(c.Length - 0.3f);
        all.Sort();
        var kept = new List<float>();
        // Moments outside the clip are dropped, and so is any moment within 0.3 s of the last one
        // kept. Candidates 0.4, 0.5, 0.9, 1.7 in a 2 s clip plus the end moment 1.7 leave 0.4, 0.9
        // and 1.7.
        foreach (var t in all)
            if (t >= 0f && t <= c.Length && (kept.Count == 0 || t - kept[kept.Count - 1] > 0.3f)) kept.Add(t);
        return kept;
    }

    static void ShootBody(Body b, Player p, StringBuilder rows, string step, float t) {
        if (b.C == null || b.Cams == null) return;
        // Once the sheets hold BodyFrames shots, later calls only count drops.
        if (b.Shot >= BodyFrames) { b.Dropped++; return; }
        // The cameras are reframed on every shot because the body moves between steps.
        PlaceBody(b.Cams, b.C);
        Shoot(b.Cams, b.Sheets, b.Shot, b.Cols, b.Rows);
        for (int i = 0; i < b.Sheets.Length; i++)
            Label(b.Sheets[i], b.Shot, b.Cols, b.Rows, BodyFrame, t.ToString("0.0", CultureInfo.InvariantCulture) + " s  " + b.Cams.Views[i], step);
        // Shot is raised after the labels are drawn, so the cell index is 0-based while the
        // written row number is 1-based.
        b.Shot++;
        rows.Append("    ").Append(b.Who).Append(" close ").Append(b.Shot).Append(": ").Append(b.Pose != null ? b.Pose.Words() : "").Append('\n');
        var body = b.C.GetComponent<BodyAnimator>();
        if (body != null) rows.Append("      layers: ").Append(body.LayersSaid()).Append('\n');
    }

    // Runs a scene's test steps once each; returns what could not be done, or null.
    static string Prepare(StoryScenes.SceneDef s, Player p) {
        // Steps are separated by ';'. A step stays in _prepared once it succeeds and is never
        // repeated, while failed steps are tried again on the next call.
        var failed = new List<string>();
        foreach (var part in s.Test.Split(';')) {
            var step = part.Trim();
            if (step.Length == 0 || _prepared.Contains(step)) continue;
            var words = step.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // "npc NAME at PLACE" teleports the NPC to an approach point near PLACE as seen from
            // the player, frees it, and remembers that point in _putAt.
            if (words.Length == 4 && words[0] == "npc" && words[2] == "at") {
                var npc = Npcs.Find(words[1]);
                if (npc == null || !StoryWhere.Approach(words[3], p.transform.position, out var at)) failed.Add(step);
                else {
                    npc.Order("tp " + Npcs.V(at), NpcMind.Layer.Scene);
                    npc.Order("free", NpcMind.Layer.Scene);
                    _putAt[npc] = at;
                    _prepared.Add(step);
                }
            }
            else {
                // Every other step runs only if the check returns no reason, and a reason is
                // reported with the failed step.
                var why = StoryActions.Check(step, true);
                if (why != null) failed.Add(step + ": " + why);
                else {
                    StoryActions.Do(p, null, step);
                    _prepared.Add(step);
                }
            }
        }
        return failed.Count > 0 ? "test: " + string.Join(" · ", failed.ToArray()) : null;
    }
}
