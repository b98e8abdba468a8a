/*
 * Coroutines that film a raven frame by frame, one contact sheet per rig camera, and post a report
 * through Note once the run ends. Each run has the same shape. It works out a frame count and a
 * grid of at most 4 cells a row, and makes one dark-grey texture per camera. For each frame it
 * waits until the frame's time and then until the end of the frame, places the rig, and shoots
 * each view into that frame's cell. It saves every sheet inside the try block, because the finally
 * block destroys the textures and drops the rig whether or not the run completed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace WeldaVex
{
    /// <summary>
    /// The Studio: coroutines that film a raven from the rig's views, frame by frame,
    /// onto one contact sheet per view, and note what it was doing in each frame.
    /// </summary>
    internal static partial class Studio
    {
        /// The shoulder bird takes off and the pictures follow it in flight (slowed down if asked).
        static IEnumerator FlightSheet(string name, string which, float seconds, float fps, string views, float giveUp, float slow)
        {
            // The raven is picked by the first letter of which: "m" in any case means Munin, and
            // anything else, including an empty string, means Hugin.
            bool munin = which.ToLowerInvariant().StartsWith("m");
            Player player = Player.m_localPlayer;
            if (player == null) { Note(name, "no player"); yield break; }
            GameObject model = Shoulder.LocalModel(munin);
            RavenAct act = AnimDirector.Of(model);
            // The deadline clamps giveUp to between 5 and 300 s. A giveUp of zero or less skips
            // the waiting loop, so filming starts at once.
            float until = Time.time + Mathf.Clamp(giveUp, 5f, 300f);
            if (giveUp > 0f) Note(name, "waiting for " + (munin ? "Munin" : "Hugin") + " to take wing…");
            while (giveUp > 0f)
            {
                if (Time.time > until) { Note(name, "it did not fly in " + Mathf.RoundToInt(giveUp) + " s"); yield break; }
                GameObject now = Shoulder.LocalModel(munin);
                RavenAct nowAct = AnimDirector.Of(now);
                if ((now != null && model == null) || (now != null && nowAct != RavenAct.Sit && act == RavenAct.Sit)
                    || (now != null && now != model) || PerchBird(munin) != null)
                    break;
                model = now;
                act = nowAct;
                yield return null;
            }
            // The sheet is capped at 32 frames by lowering fps. For example, 4 s at 10 fps asks
            // for 40 frames, so fps becomes 8 and the run yields 32 frames; the floor of 0.5 on
            // seconds keeps the division sane for tiny lengths.
            if (seconds * fps > 32f) fps = 32f / Mathf.Max(0.5f, seconds);
            int frames = Mathf.Clamp(Mathf.RoundToInt(seconds * fps), 2, 32);
            // With 10 frames, perRow is 4 and rows is (10+3)/4 = 3, so the last two cells stay
            // dark grey.
            int perRow = Mathf.Min(4, frames);
            int rows = (frames + perRow - 1) / perRow;
            Rig rig = Make(views, Cell);
            Texture2D[] sheets = new Texture2D[rig.Cams.Count];
            StringBuilder log = new StringBuilder();
            // The old time scale is saved before slowing; the finally block puts it back only when
            // slow was below 1, since only then was it changed.
            float oldScale = Time.timeScale;
            if (slow < 1f) Time.timeScale = slow;
            Stroke stroke = new Stroke();
            try
            {
                // Each sheet is Cell×perRow by Cell×rows in RGB24 with no mipmaps, filled dark
                // grey so that unused cells read as empty.
                for (int s = 0; s < sheets.Length; s++) { sheets[s] = new Texture2D(Cell * perRow, Cell * rows, TextureFormat.RGB24, false); Fill(sheets[s], new Color32(20, 20, 20, 255)); }
                float start = Time.time;
                for (int i = 0; i < frames; i++)
                {
                    while (Time.time - start < i / Mathf.Max(0.5f, fps)) yield return null;
                    yield return new WaitForEndOfFrame();
                    GameObject bird = Shoulder.LocalModel(munin);
                    string doing;
                    // Three cases decide what to film: the model on or off the shoulder, a bird in
                    // flight to its perch, or a perched subject found as "pm" or "ph". The
                    // shoulder case builds its note from the act, any wing reason, the leg reason
                    // and the stroke's text for this frame.
                    if (bird != null) { var life = bird.GetComponent<ShoulderLife>(); doing = AnimDirector.Of(bird) + (life != null && life.WingWhy.Length > 0 ? " · wings: " + life.WingWhy : "") + (life != null ? " · " + life.LegWhy : "") + stroke.Take(bird); Place(rig, bird, player, munin); }
                    else if (PerchBird(munin) != null) { PerchFlight flight = PerchBird(munin); doing = "flying to the perch"; Place(rig, flight.gameObject, player, munin); }
                    else { var perched = Find(munin ? "pm" : "ph", out string why); if (perched == null) doing = "out of sight"; else { doing = "on the perch"; perched.Place(rig, player); } }
                    // Shoot writes this frame into cell i of every sheet, using perRow and rows to
                    // find the cell.
                    Shoot(rig, sheets, i, perRow, rows);
                    // Elapsed time is written with the invariant culture so the decimal separator
                    // is always a dot.
                    log.Append("  frame ").Append(i + 1).Append(" (").Append((Time.time - start).ToString("0.0", CultureInfo.InvariantCulture)).Append(" s): ").Append(doing).Append('\n');
                }
                for (int s = 0; s < sheets.Length; s++) Save(name + "_" + rig.Views[s], sheets[s]);
            }
            finally
            {
                if (slow < 1f) Time.timeScale = oldScale;
                // The null check covers an exception thrown while the sheets were still being
                // created.
                foreach (Texture2D sheet in sheets) if (sheet != null) Object.Destroy(sheet);
                Drop(rig);
            }
            // rig.Views is still read after Drop, so the report can name the views once the rig is
            // gone.
            log.Append(stroke.Summary());
            Note(name, (munin ? "Munin" : "Hugin") + " in flight, " + frames + " frames, " + fps.ToString("0.#", CultureInfo.InvariantCulture) + " a second, 4 a row; sheets " + name + "_<view>.png for " + string.Join(", ", rig.Views.ToArray()) + "\nwhat it was doing:\n" + log);
        }

        /// One raven, observed where it is, living through its own code on its own clock.
        static IEnumerator LiveSheet(string name, string which, float seconds, float fps, string views)
        {
            // Find returns null and leaves the reason in why, which becomes the note.
            Subject subject = Find(which, out string why);
            Player player = Player.m_localPlayer;
            if (subject == null) { Note(name, why); yield break; }
            subject.Still = true;
            Rig rig = Make(views, Cell);
            // Bones is sampled once per shot with the elapsed time and reported at the end with
            // Report(true).
            Bones bones = new Bones(subject.Model, player);
            if (seconds * fps > 32f) fps = 32f / Mathf.Max(0.5f, seconds);
            int frames = Mathf.Clamp(Mathf.RoundToInt(seconds * fps), 2, 32);
            int perRow = Mathf.Min(4, frames);
            int rows = (frames + perRow - 1) / perRow;
            Texture2D[] sheets = new Texture2D[rig.Cams.Count];
            StringBuilder log = new StringBuilder();
            string last = "";
            StringBuilder ride = new StringBuilder();
            try
            {
                for (int s = 0; s < sheets.Length; s++) { sheets[s] = new Texture2D(Cell * perRow, Cell * rows, TextureFormat.RGB24, false); Fill(sheets[s], new Color32(20, 20, 20, 255)); }
                float start = Time.time;
                for (int i = 0; i < frames; i++)
                {
                    while (Time.time - start < i / Mathf.Max(0.5f, fps)) yield return null;
                    yield return new WaitForEndOfFrame();
                    // If the model vanishes mid-run, filming stops early; the sheets are still
                    // saved, with the unshot cells dark, and the report gives the planned frame
                    // count.
                    if (subject.Model == null) break;
                    subject.Place(rig, player);
                    Shoot(rig, sheets, i, perRow, rows);
                    bones.Take(Time.time - start);
                    // The state line joins the running template's name (or "—"), a dozing mark
                    // when Doze is above 0.5, a drooping mark, any wing reason, and the director's
                    // reason when it has one.
                    string doing = (subject.Dir != null && subject.Dir.Run != null ? subject.Dir.Run.T.Name : "—") + (subject.Dir != null && subject.Dir.Doze > 0.5f ? " (dozing)" : "") + (subject.Bird != null && subject.Bird.BirdDroopy ? " (drooping: starving, sulking or cold)" : "") + (subject.Life != null && subject.Life.WingWhy.Length > 0 ? " · wings: " + subject.Life.WingWhy : "") + (subject.Dir != null && subject.Dir.Why.Length > 0 ? " · " + subject.Dir.Why : "");
                    // Only changes are logged, so a frame whose state matches the one before is
                    // left out and the logged frame numbers skip.
                    if (doing != last) { log.Append("  frame ").Append(i + 1).Append(": ").Append(doing).Append('\n'); last = doing; }
                    ShoulderPin pin = subject.Model.GetComponent<ShoulderPin>();
                    // Seat height is measured from the player's feet in millimetres; a seat 1.534
                    // m above the feet logs as 1534 mm. The shoulder angle is given to one
                    // decimal.
                    if (pin != null && player != null) ride.Append("  ").Append((Time.time - start).ToString("0.00", CultureInfo.InvariantCulture)).Append(" s: seat ").Append(Mathf.RoundToInt((pin.SeatNow.y - player.transform.position.y) * 1000f)).Append(" mm over your feet, shoulder tip ").Append(pin.RideAngle.ToString("0.0", CultureInfo.InvariantCulture)).Append("°\n");
                }
                for (int s = 0; s < sheets.Length; s++) Save(name + "_" + rig.Views[s], sheets[s]);
            }
            finally
            {
                foreach (Texture2D sheet in sheets) if (sheet != null) Object.Destroy(sheet);
                Drop(rig);
            }
            Note(name, subject.Who + " living as it does, " + frames + " frames, " + fps.ToString("0.#", CultureInfo.InvariantCulture) + " a second, 4 a row, left to right, top to bottom; sheets " + name + "_<view>.png for " + string.Join(", ", rig.Views.ToArray()) + "\nwhat it was doing:\n" + log + (ride.Length > 0 ? "\nriding your shoulder:\n" + ride : "") + "\n" + bones.Report(true));
        }

        /// One sit template, either played in time or held moment by moment.
        static IEnumerator SitSheet(string name, string template, string which, int moments, string views, bool play, float fps)
        {
            // The template is looked up by name as typed, then again with underscores as spaces,
            // so a name with spaces can be passed as one word.
            SitTemplate sit = SitTemplates.Find(template) ?? SitTemplates.Find(template.Replace('_', ' '));
            Player player = Player.m_localPlayer;
            if (sit == null) { Note(name, "no template «" + template + "» (spaces as _)"); yield break; }
            Subject subject = Find(which, out string why);
            if (subject == null) { Note(name, why); yield break; }
            subject.Still = play;
            GameObject model = subject.Model;
            SitDirector dir = subject.Dir;
            SitDirector other = subject.OtherDir;
            Rig rig = Make(views, Cell);
            Bones bones = new Bones(model, player);
            List<float> times = new List<float>();
            Texture2D[] sheets = null;
            bool heldOther = false;
            int count;
            try
            {
                // ForceMood is set to 0 for the run and put back to -1 in the finally block.
                dir.ForceMood = 0;
                // keep the other one sitting quietly in the position it is in, so it does not snap out
                if (other != null && !other.Playing && other.HoldU < 0f) { other.HoldU = 0f; heldOther = true; }
                // Played runs use -1, the value the finally block restores; held runs start at 0,
                // the start of the template.
                dir.HoldU = play ? -1f : 0f;
                dir.PlayNow(subject.Bird, sit);
                if (!play)
                {
                    count = Mathf.Clamp(moments, 2, 12);
                    // Moments are spread evenly over 0 to 1 inclusive: a count of 5 gives 0, 0.25,
                    // 0.5, 0.75 and 1. Because count is at least 2, count-1 is never zero.
                    for (int m = 0; m < count; m++) times.Add(m / (float)(count - 1));
                }
                else
                {
                    // The length is the started run's Seconds, or else the template's SecMax with
                    // a floor of 0.5, plus a 0.3 s tail. At 4 fps, a 2.3 s length gives 9 frames
                    // at 0, 0.25 … 2.0 s, and the cap is 16.
                    float length = (dir.Run != null ? dir.Run.Seconds : Mathf.Max(0.5f, sit.SecMax)) + 0.3f;
                    count = Mathf.Clamp(Mathf.RoundToInt(length * fps), 2, 16);
                    for (int m = 0; m < count; m++) times.Add(m / Mathf.Max(1f, fps));
                }
                int perRow = Mathf.Min(4, count);
                int rows = (count + perRow - 1) / perRow;
                sheets = new Texture2D[rig.Cams.Count];
                for (int s = 0; s < sheets.Length; s++) { sheets[s] = new Texture2D(Cell * perRow, Cell * rows, TextureFormat.RGB24, false); Fill(sheets[s], new Color32(20, 20, 20, 255)); }
                if (!play)
                {
                    // In held mode, filming waits out the template's In time (at least 0.4 s)
                    // before the first moment is set.
                    float settled = Time.time + Mathf.Max(0.4f, sit.In);
                    while (Time.time < settled) yield return null;
                }
                float start = Time.time;
                for (int i = 0; i < count; i++)
                {
                    // Held mode sets the pose by fraction; played mode instead waits until the
                    // frame's time since start.
                    if (!play) dir.HoldU = times[i];
                    else while (Time.time - start < times[i]) yield return null;
                    // Two ordinary frames pass after the hold or time is reached before the
                    // end-of-frame capture.
                    yield return null;
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    subject.Place(rig, player);
                    Shoot(rig, sheets, i, perRow, rows);
                    // Bones gets elapsed seconds when playing, but the moment's fraction from 0 to
                    // 1 when held.
                    bones.Take(play ? Time.time - start : times[i]);
                }
                for (int s = 0; s < sheets.Length; s++) Save(name + "_" + rig.Views[s], sheets[s]);
            }
            finally
            {
                dir.HoldU = -1f;
                dir.ForceMood = -1;
                if (heldOther && other != null) other.HoldU = -1f;
                // sheets stays null if the run failed before the textures were made.
                if (sheets != null)
                    foreach (Texture2D sheet in sheets) if (sheet != null) Object.Destroy(sheet);
                Drop(rig);
            }
            StringBuilder report = new StringBuilder();
            report.Append(play
                ? "«" + sit.Name + "» played in time, " + fps.ToString("0.#", CultureInfo.InvariantCulture) + " frames a second; rows: frames at "
                : "«" + sit.Name + "» held moment by moment (fully, no fades); rows: moments at ");
            // Times are shown as seconds when played and as percentages when held, so a moment of
            // 0.25 reads 25%.
            for (int m = 0; m < times.Count; m++) report.Append(m > 0 ? ", " : "").Append(play ? times[m].ToString("0.00", CultureInfo.InvariantCulture) + " s" : Mathf.RoundToInt(times[m] * 100f) + "%");
            report.Append("\none sheet per view: ").Append(name).Append("_<view>.png for ")
               .Append(string.Join(", ", rig.Views.ToArray()))
               .Append("; on each, 4 a row, left to right, top to bottom (").Append(subject.Who).Append(")\n\n");
            report.Append(bones.Report(play));
            Note(name, report.ToString());
        }

        /// Waits for the next event of a kind, then films the shoulder raven and the game's screen.
        static IEnumerator EventSheet(string name, string what, string which, float seconds, float fps, string views, float giveUp)
        {
            what = what.ToLowerInvariant();
            bool munin = which.StartsWith("m");
            // The event marker is taken before waiting and passed by reference to Happened on
            // every poll.
            int since = LastEvent();
            float until = Time.time + Mathf.Clamp(giveUp, 5f, 300f);
            Note(name, "waiting for «" + what + "»…");
            while (true)
            {
                if (Time.time > until) { Note(name, "nothing of «" + what + "» happened in " + Mathf.RoundToInt(giveUp) + " s"); yield break; }
                Player watcher = Player.m_localPlayer;
                if (watcher != null && Happened(watcher, what, ref since))
                    break;
                yield return null;
            }
            Player player = Player.m_localPlayer;
            GameObject bird = Shoulder.LocalModel(munin);
            if (player == null || bird == null) { Note(name, "it happened, but no such raven on your shoulder"); yield break; }
            Rig rig = Make(views, Cell);
            Bones bones = new Bones(bird, player);
            // Here frames are capped at 16 by clamping alone, with no fps cut, so the reported fps
            // is the one asked for.
            int frames = Mathf.Clamp(Mathf.RoundToInt(seconds * fps), 2, 16);
            int perRow = Mathf.Min(4, frames);
            int rows = (frames + perRow - 1) / perRow;
            Texture2D[] sheets = new Texture2D[rig.Cams.Count];
            Texture2D screen = null;
            try
            {
                for (int s = 0; s < sheets.Length; s++) { sheets[s] = new Texture2D(Cell * perRow, Cell * rows, TextureFormat.RGB24, false); Fill(sheets[s], new Color32(20, 20, 20, 255)); }
                float start = Time.time;
                for (int i = 0; i < frames; i++)
                {
                    while (Time.time - start < i / Mathf.Max(1f, fps)) yield return null;
                    yield return new WaitForEndOfFrame();
                    // The game screen is captured before the raven cameras are placed, shrunk to
                    // StageFrame and copied into a screen sheet. That sheet is made on the first
                    // frame so it matches the shrunk size.
                    Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                    Texture2D small = Shrink(shot, StageFrame);
                    if (screen == null) { screen = new Texture2D(small.width * perRow, small.height * rows, TextureFormat.RGB24, false); Fill(screen, new Color32(20, 20, 20, 255)); }
                    // Rows are placed counting down from the top, because texture y grows upward.
                    // With perRow 4 and rows 2, frame 5 lands at x = 1×width, y = 0, which is the
                    // bottom row.
                    Blit(small, screen, (i % perRow) * small.width, (rows - 1 - i / perRow) * small.height);
                    Object.Destroy(shot);
                    // The shrunk copy is destroyed only when it is a separate texture from the
                    // capture.
                    if (small != shot) Object.Destroy(small);
                    // If the bird is gone, this frame still has its screen capture but no raven
                    // shot.
                    if (bird == null) break;
                    Place(rig, bird, player, munin);
                    Shoot(rig, sheets, i, perRow, rows);
                    bones.Take(Time.time - start);
                }
                for (int s = 0; s < sheets.Length; s++) Save(name + "_" + rig.Views[s], sheets[s]);
                // The screen sheet is saved only when at least one frame was captured.
                if (screen != null) Save(name + "_screen", screen);
            }
            finally
            {
                foreach (Texture2D sheet in sheets) if (sheet != null) Object.Destroy(sheet);
                if (screen != null) Object.Destroy(screen);
                Drop(rig);
            }
            Note(name, "«" + what + "» happened; then " + frames + " frames, " + fps.ToString("0.#", CultureInfo.InvariantCulture) + " a second, 4 a row, left to right, top to bottom.\n"
                + "sheets: " + name + "_<view>.png for " + string.Join(", ", rig.Views.ToArray()) + " (" + (munin ? "Munin" : "Hugin") + "), and " + name + "_screen.png (the game's screen)\n\n"
                + bones.Report(true));
        }
    }
}
