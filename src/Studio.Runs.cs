/*
 * Coroutines of the studio that film the hero or a whole scene, then write a note on what they
 * saw. The hero runs share one pattern: build a rig of views, make sheets sized to the frame
 * count, wait for rendering to end, place the rig on the hero and shoot one cell per moment, then
 * save, free the textures in finally and report. HeroWait runs HeroFilm once an event happens.
 * SceneRun starts a scene and hands each rendered frame to a SceneWatch, which keeps timings, body
 * shots and screen sheets until the scene ends or runs out of time, then passes it all to
 * SceneReport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeldaVex
{
    // The studio's runs of the hero (ylook, ypose, yplay, yfilm, ywait, ytakeoff) and of a whole scene
    // (SceneRun under «scene»): what they film, what they measure, what they write.
    internal static partial class Studio
    {
        // The hero as he stands now, from the named views.
        static IEnumerator HeroLook(string name, string views)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Note(name, "no player"); yield break; }
            Rig rig = Make(views, Cell);
            Texture2D[] sheets = HeroSheets(rig, 1, out int cols, out int rows);
            HeroReport report = new HeroReport(p);
            try
            {
                // Waiting for the end of the frame lets the capture show the finished picture.
                yield return new WaitForEndOfFrame();
                PlaceHero(rig, p);
                Shoot(rig, sheets, 0, cols, rows);
                report.Take(0f);
                HeroSave(name, rig, sheets);
            }
            finally { HeroFree(sheets, rig); }
            Note(name, "the hero as he stands now; sheets " + name + "_<view>.png for " + string.Join(", ", rig.Views.ToArray()) + "\n" + report.Report(false));
        }

        /// <summary>
        /// A player clip on the hero: held moment by moment (moments spread over its length) or played in
        /// time at fps; «air» tosses him up first. The body check judges it, its «want» lines with it.
        /// </summary>
        static IEnumerator HeroPose(string name, string pose, int moments, string views, bool play, float fps, bool air)
        {
            Player p = Player.m_localPlayer;
            PAnimClip clip = BodyClips.Find(pose);
            BodyAnimator an = p != null ? BodyAnimator.For(p) : null;
            // The note names the first missing part, and nothing has been allocated yet.
            if (p == null || clip == null || an == null) { Note(name, p == null ? "no player" : clip == null ? "no player clip «" + pose + "»" : "the hero has no body animator"); yield break; }
            // Example: a 1.2 s clip held at 4 moments gives 0, 0.4, 0.8 and 1.2 s; played at 8 fps
            // it gives 0, 0.125, 0.25 s and so on, with fps under 1 counted as 1.
            List<float> times = new List<float>();
            // Played: round((length + 0.3) · fps), kept within 2–16, so a 1.2 s clip at 8 fps
            // gives 12 frames; held: moments kept within 2–12.
            int count = play ? Mathf.Clamp(Mathf.RoundToInt((clip.Length + 0.3f) * fps), 2, 16) : Mathf.Clamp(moments, 2, 12);
            // Held moments are spread over the clip's length; played ones are seconds from its start.
            for (int i = 0; i < count; i++) times.Add(play ? i / Mathf.Max(1f, fps) : clip.Length * i / (count - 1));
            Rig rig = Make(views, Cell);
            Texture2D[] sheets = HeroSheets(rig, count, out int cols, out int rows);
            HeroReport report = new HeroReport(p);
            BodyCheck check = new BodyCheck(p) { Real = true, InShot = true };
            // The clip's «want» lines go to the check before anything is measured.
            check.Wants(clip);
            try
            {
                // The toss comes first, and 0.3 s pass before the clip starts.
                if (air) { Toss(p); yield return new WaitForSeconds(0.3f); }
                BodyClips.Play(p, BodyLayer.Front, clip.Name, 0.1f);
                float start = Time.time;
                for (int i = 0; i < count; i++)
                {
                    // Held, the animator is pinned at the moment; played, the check measures every
                    // frame until the moment's time has come.
                    if (!play) an.Hold(BodyLayer.Front, times[i]);
                    else while (Time.time - start < times[i]) { check.Measure(Time.time - start); yield return null; }
                    // Two frames pass and rendering ends after the hold or the wait, before the
                    // capture.
                    yield return null;
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    PlaceHero(rig, p);
                    Shoot(rig, sheets, i, cols, rows);
                    report.Take(times[i]);
                    // Each moment is measured once more at its capture time.
                    check.Measure(play ? Time.time - start : times[i]);
                }
                HeroSave(name, rig, sheets);
            }
            finally
            {
                // Releasing the hold and stopping the front layer here means the hero is never
                // left frozen, even when the run throws.
                an.Hold(BodyLayer.Front, -1f);
                an.Stop(BodyLayer.Front, 0.2f, BodyAnimator.Source.Code);
                HeroFree(sheets, rig);
            }
            List<string> bad = new List<string>();
            // Verdict fills bad with problems; an empty list reads as OK.
            check.Verdict(bad, "");
            string wants = check.WantsSaid(bad);
            StringBuilder say = new StringBuilder("«" + clip.Name + "» " + (play ? "played in time, " + fps.ToString("0.#", CultureInfo.InvariantCulture) + " frames a second" : "held moment by moment") + (air ? ", in the air" : "") + "; rows: ");
            for (int i = 0; i < times.Count; i++) say.Append(i > 0 ? ", " : "").Append(times[i].ToString("0.00", CultureInfo.InvariantCulture)).Append(" s");
            say.Append("\nsheets ").Append(name).Append("_<view>.png for ").Append(string.Join(", ", rig.Views.ToArray())).Append("\nVERDICT: ")
                .Append(bad.Count == 0 ? "OK" : bad.Count + " problem(s)").Append('\n');
            foreach (string b in bad) say.Append("  - ").Append(b).Append('\n');
            say.Append(wants).Append(check.Numbers()).Append('\n').Append(check.Stance).Append('\n').Append(report.Report(play));
            Note(name, say.ToString());
        }

        // The hero living as he does for a while, filmed fps a second and judged; said heads the note.
        static IEnumerator HeroFilm(string name, float seconds, float fps, string views, string said)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Note(name, "no player"); yield break; }
            // Example: 3 s at 4 fps gives 12 frames; the count is kept within 2–16, so a long run
            // is cut short, not spaced out.
            int frames = Mathf.Clamp(Mathf.RoundToInt(seconds * fps), 2, 16);
            Rig rig = Make(views, Cell);
            Texture2D[] sheets = HeroSheets(rig, frames, out int cols, out int rows);
            HeroReport report = new HeroReport(p);
            BodyCheck check = new BodyCheck(p) { Real = true, InShot = true };
            try
            {
                float start = Time.time;
                for (int i = 0; i < frames; i++)
                {
                    // Frame i is due at i/fps seconds, with fps under 1 counted as 1; the frames
                    // in between are measured, moving meaning faster than 0.5.
                    while (Time.time - start < i / Mathf.Max(1f, fps))
                    {
                        check.Measure(Time.time - start, p.GetVelocity().magnitude > 0.5f);
                        yield return null;
                    }
                    yield return new WaitForEndOfFrame();
                    PlaceHero(rig, p);
                    Shoot(rig, sheets, i, cols, rows);
                    report.Take(Time.time - start);
                }
                HeroSave(name, rig, sheets);
            }
            finally { HeroFree(sheets, rig); }
            List<string> bad = new List<string>();
            check.Verdict(bad, "");
            StringBuilder say = new StringBuilder(said != null ? said + "\n" : "");
            say.Append("the hero as he lives, ").Append(frames).Append(" frames, ").Append(fps.ToString("0.#", CultureInfo.InvariantCulture))
                .Append(" a second, 4 a row; sheets ").Append(name).Append("_<view>.png for ").Append(string.Join(", ", rig.Views.ToArray()))
                .Append("\nVERDICT: ").Append(bad.Count == 0 ? "OK" : bad.Count + " problem(s)").Append('\n');
            foreach (string b in bad) say.Append("  - ").Append(b).Append('\n');
            say.Append(check.Numbers()).Append('\n').Append(check.TempoSaid()).Append(report.Report(true));
            Note(name, say.ToString());
        }

        // Waits for the next event of a kind, then films the hero.
        static IEnumerator HeroWait(string name, string what, float seconds, float fps, string views, float giveUp)
        {
            // Event kinds are compared in lower case.
            what = what.ToLowerInvariant();
            // Only events after this point count, and Happened moves since forward as it reads
            // them.
            int since = LastEvent();
            // The give-up time is kept within 5–300 seconds.
            float until = Time.time + Mathf.Clamp(giveUp, 5f, 300f);
            Note(name, "waiting for «" + what + "»…");
            while (true)
            {
                if (Time.time > until) { Note(name, "nothing of «" + what + "» happened in " + Mathf.RoundToInt(giveUp) + " s"); yield break; }
                Player watcher = Player.m_localPlayer;
                if (watcher != null && Happened(watcher, what, ref since)) break;
                yield return null;
            }
            // HeroFilm runs inside this coroutine: each of its yields is passed on, so Unity waits
            // on them as if it ran alone.
            IEnumerator film = HeroFilm(name, seconds, fps, views, "«" + what + "» happened; then:");
            while (film.MoveNext()) yield return film.Current;
        }

        /// <summary>
        /// A scene played from its step `from` and watched to its end (or the time it may take): the
        /// bodies in it measured every frame and filmed close at their clips' moments, jolts and every
        /// IdleShotGap; the screen filmed fps a second (a frame much like the last one skipped), each
        /// step's beginning big; a step waiting «until touched X» touched by the studio's hand after
        /// SceneTouchAfter. Then SceneReport writes it all.
        /// </summary>
        internal static IEnumerator SceneRun(string name, StoryScenes.SceneDef s, float fps, int from)
        {
            Player p = Player.m_localPlayer;
            SceneWatch w = new SceneWatch { Name = name, S = s, Fps = fps };
            // Errors are cleared and counters remembered before the scene starts, so the report
            // can tell what happened during this run.
            _sceneErrors.Clear();
            _brokeWas = StoryScenes.Broke.Count;
            _amissWas = StoryScenes.AmissSaid;
            int stopsWas = StoryScenes.CountOf(StoryScenes.StopsOf, s.Id), latesWas = StoryScenes.CountOf(StoryScenes.LatesOf, s.Id);
            int helds = StoryWalk.Helds;
            string prepared = Prepare(s, p);
            // Horizontal distance to the scene's place, or -1 when it has none or it can't be
            // found, which never brings on the teleport.
            float far = s.Place.Length > 0 && StoryWhere.Find(s.Place, out Vector3 place) ? Utils.DistanceXZ(place, p.transform.position) : -1f;
            // Begun far off, the player is brought to the scene: its «check:» spot, or beside its place.
            if (far > SceneTpFrom)
            {
                // The check spot with its facing wins; otherwise the player lands SceneTpNear from
                // the approach point, on the side he came from, keeping his rotation.
                if (CheckSpot(s, p, false, Vector3.zero, out Vector3 spot, out Quaternion turn)) p.TeleportTo(spot, turn, false);
                else if (StoryWhere.Approach(s.Place, p.transform.position, out Vector3 near)) p.TeleportTo(near + (p.transform.position - near).normalized * SceneTpNear, p.transform.rotation, false);
                // One second passes after the teleport before the scene is started.
                yield return new WaitForSeconds(1f);
            }
            string stage = OnItsStage(p, s.Id);
            if (stage != null) w.Rows.Append("  the player put on the quest stage ").Append(stage).Append('\n');
            // A scene that won't start ends the run with a note, before any log handler is added.
            if (!StoryScenes.Play(s, from))
            {
                Note(name, "scene «" + s.Id + "» did not begin (its place, its cast or its needs: the log, «Story:»)" + (prepared != null ? "; " + prepared : ""));
                yield break;
            }
            w.T0 = Time.time;
            // The watch lasts at most StepMax for each step left (at least one), plus SceneTail,
            // and never longer than StuckSeconds less 30; starting from index 2 of 5 steps counts
            // 3.
            w.Most = Mathf.Min(StuckSeconds - 30f, StoryScenes.StepMax * Mathf.Max(1, s.Steps.Count - from) + SceneTail);
            // Log messages go to SceneLog only while the watch runs; finally removes the handler
            // on every way out.
            Application.logMessageReceived += SceneLog;
            bool ended = false;
            try
            {
                while (true)
                {
                    // Each check runs after rendering, so the screen captures in Frame see a
                    // finished picture.
                    yield return new WaitForEndOfFrame();
                    bool more;
                    // A frame that throws ends the watch; the report says where.
                    try { more = w.Frame(); }
                    catch (Exception e)
                    {
                        if (Plugin.Instance != null) Plugin.Instance.Log("Studio: scene «" + s.Id + "» check broke: " + e);
                        break;
                    }
                    // ended is true only when Frame said stop; a throw leaves it false for the
                    // report.
                    if (!more) { ended = true; break; }
                }
                // The last partial sheets are saved before the report reads their counts.
                w.Flush();
                SceneReport(name, s.Id, s, from, far, w.T0, w.Sheets, w.StepSheets, ended, w.LastStep, w.HeldFor, w.BlackMost, w.BlackStep, helds,
                    w.HudOn, w.CamIn, w.Most, w.Bodies, w.Rows, w.BirdOn, w.BirdOff, w.StepLong, w.LongStep, w.Keys, prepared, stopsWas, latesWas, w.Touched, w.Steps);
            }
            finally
            {
                Application.logMessageReceived -= SceneLog;
                // Frame and body textures are destroyed even if the report throws.
                w.Free();
            }
        }

        // What a scene run keeps while it watches, a frame at a time (Frame never yields, so it may throw).
        sealed class SceneWatch
        {
            /// <summary>
            /// LastStep names the step shown in captions and rows; BlackStep and LongStep hold the
            /// step of the longest black run and of the longest step.
            /// </summary>
            internal string Name, LastStep = "the start", BlackStep = "", LongStep = "";
            internal StoryScenes.SceneDef S;
            /// <summary>
            /// Seconds counted from T0; HudOn, CamIn, BirdOn and BirdOff add up frame times only
            /// while the story camera is active.
            /// </summary>
            internal float Fps, T0, Most, HeldFor, BlackMost, HudOn, CamIn, Keys, BirdOn, BirdOff, StepLong;
            internal int Sheets, StepSheets;
            internal readonly Dictionary<Character, Body> Bodies = new Dictionary<Character, Body>();
            internal readonly StringBuilder Rows = new StringBuilder();
            internal readonly List<string> Touched = new List<string>();
            internal readonly List<StepRow> Steps = new List<StepRow>();
            readonly List<Texture2D> _frames = new List<Texture2D>(), _stepFrames = new List<Texture2D>();
            /// <summary>
            /// Brightness samples of the last kept frame; null before the first.
            /// </summary>
            List<float> _look;
            /// <summary>
            /// Step index last seen; -1 means no step, so the first playing frame opens a row.
            /// </summary>
            int _at = -1;
            /// <summary>
            /// -1 marks _blackSince, _stepShotAt and _endAt as off; _keptAt starts far back, so the
            /// first frame is always kept.
            /// </summary>
            float _nextShot, _keptAt = -99f, _blackSince = -1f, _stepShotAt = -1f, _endAt = -1f;
            bool _touchDone;

            internal bool Frame()
            {
                float t = Time.time - T0, dt = Time.deltaTime;
                Player p = Player.m_localPlayer;
                // With no player the watch ends.
                if (p == null) return false;
                bool playing = StoryScenes.Playing == S.Id;
                // Once the scene stops playing, at becomes -1, which closes the open step row.
                int at = playing ? StoryScenes.At : -1;
                if (at != _at) Step(at, t, playing);
                // The longest step counts the open one too, so a step that never ends is reported
                // with its time so far.
                if (Steps.Count > 0 && Steps[Steps.Count - 1].T1 < 0f && t - Steps[Steps.Count - 1].T0 > StepLong)
                {
                    StepLong = t - Steps[Steps.Count - 1].T0;
                    LongStep = LastStep;
                }
                // The touch is tried once per step, after the step has run SceneTouchAfter; the
                // range check keeps S.Steps[at] valid.
                if (playing && at >= 0 && at < S.Steps.Count && !_touchDone && t - Steps[Steps.Count - 1].T0 > SceneTouchAfter) Touch(S.Steps[at], p, t);
                Watch("player", p, p, t, dt);
                foreach (KeyValuePair<string, NpcActor> kv in StoryScenes.CastNow)
                {
                    Character c = kv.Value != null ? kv.Value.GetComponent<Character>() : null;
                    if (c != null) Watch(kv.Key, c, p, t, dt);
                }
                Camera cam = Camera.main;
                if (StoryCamera.Active)
                {
                    if (Hud.instance != null && Hud.instance.IsVisible()) HudOn += dt;
                    // The layer mask is built on first use; 0 means not built yet.
                    if (_sceneMask == 0) _sceneMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "terrain", "vehicle");
                    // A 5 cm sphere at the lens touching a solid layer counts as the camera being
                    // inside something.
                    if (cam != null && Physics.CheckSphere(cam.transform.position, 0.05f, _sceneMask, QueryTriggerInteraction.Ignore)) CamIn += dt;
                    if (StoryScenes.HasBird && cam != null)
                    {
                        Vector3 v = cam.WorldToViewportPoint(StoryScenes.BirdAt);
                        // In view means in front of the camera (z above 0) and inside the
                        // viewport's 0–1 square.
                        if (v.z > 0f && v.x > 0f && v.x < 1f && v.y > 0f && v.y < 1f) BirdOn += dt; else BirdOff += dt;
                    }
                }
                if (StoryScenes.Held) HeldFor += dt;
                if (Input.anyKey) Keys += dt;
                // The next screen shot is due 1/fps later, with fps at least 0.5: 2 fps shoots
                // every 0.5 s, 0.1 fps every 2 s.
                if (t >= _nextShot) { _nextShot = t + 1f / Mathf.Max(0.5f, Fps); Screen(t); }
                if (_stepShotAt >= 0f && t >= _stepShotAt) { _stepShotAt = -1f; StepShot(); }
                // Played out, it is watched SceneTail longer so its ending is in the pictures.
                if (!playing)
                {
                    if (_endAt < 0f) _endAt = t;
                    return t - _endAt < SceneTail;
                }
                // While the scene plays, the watch stops at Most.
                return t < Most;
            }

            void Step(int at, float t, bool playing)
            {
                // Closes the open row with its end time and how it ended; at is 0-based, so «went
                // on to step 3» means index 2.
                if (Steps.Count > 0 && Steps[Steps.Count - 1].T1 < 0f)
                {
                    StepRow last = Steps[Steps.Count - 1];
                    last.T1 = t;
                    last.Came = playing ? "went on to step " + (at + 1) : StoryScenes.CountOf(StoryScenes.StopsOf, S.Id) > 0 ? "the scene stopped" : "the scene ended";
                }
                _at = at;
                // An out-of-range index, such as -1 after the end, opens no row.
                if (at < 0 || at >= S.Steps.Count) return;
                LastStep = S.Steps[at].Line;
                Steps.Add(new StepRow { Index = at, Line = LastStep, T0 = t });
                Rows.Append("  ").Append(t.ToString("0.0", CultureInfo.InvariantCulture)).Append(" s step ").Append(at + 1).Append(": ").Append(LastStep).Append('\n');
                // The big step picture is due StepShotAfter into the step, and the new step may be
                // touched again.
                _stepShotAt = t + StepShotAfter;
                _touchDone = false;
            }

            // A step waiting «until touched X»: the studio's hand touches X as the player's E would.
            void Touch(StoryScenes.Step st, Player p, float t)
            {
                // Set first, so a step with no touch conditions is never tried again.
                _touchDone = true;
                if (st.Until == null) return;
                foreach (Cond c in st.Until)
                {
                    if (!c.Text.StartsWith("touched ", StringComparison.Ordinal)) continue;
                    // «touched gate.lever» gives key «gate.lever», looked up as part «lever» of
                    // place «gate»; a key with no dot finds no piece.
                    string key = c.Text.Substring(8).Trim();
                    int dot = key.IndexOf('.');
                    List<ZNetView> pieces = dot > 0 ? LocParts.Named(key.Substring(0, dot), key.Substring(dot + 1)) : new List<ZNetView>();
                    ZNetView piece = pieces.Count > 0 ? pieces[0] : null;
                    string why = WhyNoTouch(key, piece, p);
                    string when = " at " + t.ToString("0.0", CultureInfo.InvariantCulture) + " s";
                    // Only the first named piece is used; a reason starting «no» or «fails» counts
                    // as a refusal and is recorded.
                    if (piece == null || why.StartsWith("no", StringComparison.Ordinal) || why.StartsWith("fails", StringComparison.Ordinal))
                    {
                        Touched.Add("«" + key + "»" + when + " could not be touched: " + why);
                        continue;
                    }
                    float off = Vector3.Distance(p.transform.position, piece.transform.position);
                    LocTouch.Touch(key, piece.transform.position);
                    // The touch is flagged when the piece lies farther than TouchReach plus
                    // TouchStand from the player.
                    Touched.Add("«" + key + "» touched" + when + (off > TouchReach + TouchStand ? " — NOT within the player's reach (" + off.ToString("0.0", CultureInfo.InvariantCulture) + " m off): he could not have done it" : ""));
                }
            }

            void Watch(string who, Character c, Player p, float t, float dt)
            {
                // A body record is made on first sight; when BodyOf gives null nothing is stored,
                // so it is tried again next frame.
                if (!Bodies.TryGetValue(c, out Body b))
                {
                    b = BodyOf(who, c);
                    if (b == null) return;
                    Bodies[c] = b;
                }
                Measure(b, LastStep, t, dt, c.GetVelocity().magnitude > 0.5f);
                // A close frame at its clip's change and moments, at a jolt, and every IdleShotGap.
                BodyAnimator an = BodyAnimator.Of(c);
                float moment = -1f;
                PAnimClip clip = an != null ? an.CodeClip(out moment) : null;
                // Without a clip the moment is -1, so a clip that starts again crosses its moments
                // anew.
                if (clip == null) moment = -1f;
                string name = clip != null ? clip.Name : "";
                bool shoot = name != b.ClipWas || t - b.IdleShotAt > IdleShotGap;
                // A moment k fires once, when the clip's time goes from below k to k or past it
                // between two frames.
                if (clip != null) foreach (float k in ClipMoments(clip)) if (b.MomentWas < k && moment >= k) shoot = true;
                // Jolt shots stay at least JoltShotGap apart.
                if (b.Pose != null && b.Pose.Jolt && t - b.JoltShotAt > JoltShotGap) { shoot = true; b.JoltShotAt = t; }
                b.ClipWas = name;
                b.MomentWas = moment;
                if (!shoot) return;
                // Any shot resets the idle timer.
                b.IdleShotAt = t;
                b.ShotAt.Add(t);
                ShootBody(b, p, Rows, LastStep, t);
            }

            void Screen(float t)
            {
                Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                Texture2D small = Shrink(shot, StageFrame);
                // Shrink may hand back the same texture; only a new one lets the capture be
                // destroyed.
                if (small != shot) Object.Destroy(shot);
                List<float> look = FrameLook(small);
                // A mean brightness under 0.02 counts as black.
                float light = 0f;
                foreach (float v in look) light += v;
                // A black picture: how long in one go, and at which step.
                if (look.Count > 0 && light / look.Count < 0.02f)
                {
                    if (_blackSince < 0f) _blackSince = t;
                    if (t - _blackSince > BlackMost) { BlackMost = t - _blackSince; BlackStep = LastStep; }
                }
                else _blackSince = -1f;
                // A frame too like the last kept one is dropped unless FrameKeepEvery has passed,
                // so a still screen still leaves one frame per that interval.
                if (FrameOff(look, _look) < FrameSame && t - _keptAt < FrameKeepEvery) { Object.Destroy(small); return; }
                _look = look;
                _keptAt = t;
                Text(small, 4, small.height - 20, t.ToString("0.0", CultureInfo.InvariantCulture) + " s " + LastStep, new Color32(255, 230, 120, 255));
                _frames.Add(small);
                // At 16 frames a sheet is saved as Name_<n>, with n counting up from 0.
                if (_frames.Count >= 16) SaveSheet(Name + "_" + Sheets++, _frames);
            }

            void StepShot()
            {
                Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                Texture2D big = Shrink(shot, StepFrame);
                if (big != shot) Object.Destroy(shot);
                Text(big, 6, big.height - 24, "step " + (_at + 1) + ": " + LastStep, new Color32(255, 230, 120, 255));
                _stepFrames.Add(big);
                // Step pictures go four to a sheet named Name_step_<n>.
                if (_stepFrames.Count >= 4) SaveSheet(Name + "_step_" + StepSheets++, _stepFrames, 2);
            }

            // What is left of the pictures: the last sheets, and each body's close sheets.
            internal void Flush()
            {
                if (_frames.Count > 0) SaveSheet(Name + "_" + Sheets++, _frames);
                if (_stepFrames.Count > 0) SaveSheet(Name + "_step_" + StepSheets++, _stepFrames, 2);
                foreach (Body b in Bodies.Values)
                    if (b.Shot > 0 && b.Cams != null) HeroSave(Name + "_" + b.Who, b.Cams, b.Sheets);
            }

            internal void Free()
            {
                foreach (Texture2D f in _frames) if (f != null) Object.Destroy(f);
                foreach (Texture2D f in _stepFrames) if (f != null) Object.Destroy(f);
                _frames.Clear();
                _stepFrames.Clear();
                foreach (Body b in Bodies.Values) HeroFree(b.Sheets, b.Cams);
            }
        }
    }
}
