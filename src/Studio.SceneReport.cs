/*
 * Builds the text report of one scene check, adds a few helpers for touches and quest stages, and
 * tiles captured frames into image sheets. SceneReport collects problem lines from several
 * sources: the run's measures, the scene and quest error lists, and the counters grown since the
 * baselines taken at the start of the run. It also checks named pieces near the player, the
 * place's frame check and each body's screen and pose numbers. BodyCheck.Fold then joins those
 * lines by the bodies' moments and the steps' edges, and AtOf files each joined line under the
 * step whose time span holds it. SaveSheet lays frames out in a grid and frees them, and Rig,
 * Subject and Stroke hold the state of the close cameras and their subjects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static partial class Studio
    {
        private static readonly Queue<string> Todo = new Queue<string>();
        internal static float StuckSeconds = 420f;
        private static readonly string[] WholeViews = new string[] { "front", "side", "back", "three", "top", "left" };

        /// <summary>A 5×7 bitmap font, five column bytes per glyph from the space on.</summary>
        private static readonly byte[] Font = new byte[]
        {
            0, 0, 0, 0, 0, 0, 0, 95, 0, 0, 0, 7, 0, 7, 0, 20, 127, 20, 127, 20, 36, 42, 127, 42, 18, 35, 19, 8, 100, 98,
            54, 73, 85, 34, 80, 0, 5, 3, 0, 0, 0, 28, 34, 65, 0, 0, 65, 34, 28, 0, 8, 42, 28, 42, 8, 8, 8, 62, 8, 8,
            0, 80, 48, 0, 0, 8, 8, 8, 8, 8, 0, 96, 96, 0, 0, 32, 16, 8, 4, 2, 62, 81, 73, 69, 62, 0, 66, 127, 64, 0,
            66, 97, 81, 73, 70, 33, 65, 69, 75, 49, 24, 20, 18, 127, 16, 39, 69, 69, 69, 57, 60, 74, 73, 73, 48, 1, 113, 9, 5, 3,
            54, 73, 73, 73, 54, 6, 73, 73, 41, 30, 0, 54, 54, 0, 0, 0, 86, 54, 0, 0, 0, 8, 20, 34, 65, 20, 20, 20, 20, 20,
            65, 34, 20, 8, 0, 2, 1, 81, 9, 6, 50, 73, 121, 65, 62, 126, 17, 17, 17, 126, 127, 73, 73, 73, 54, 62, 65, 65, 65, 34,
            127, 65, 65, 34, 28, 127, 73, 73, 73, 65, 127, 9, 9, 1, 1, 62, 65, 65, 81, 50, 127, 8, 8, 8, 127, 0, 65, 127, 65, 0,
            32, 64, 65, 63, 1, 127, 8, 20, 34, 65, 127, 64, 64, 64, 64, 127, 2, 4, 2, 127, 127, 4, 8, 16, 127, 62, 65, 65, 65, 62,
            127, 9, 9, 9, 6, 62, 65, 81, 33, 94, 127, 9, 25, 41, 70, 70, 73, 73, 73, 49, 1, 1, 127, 1, 1, 63, 64, 64, 64, 63,
            31, 32, 64, 32, 31, 127, 32, 24, 32, 127, 99, 20, 8, 20, 99, 3, 4, 120, 4, 3, 97, 81, 73, 69, 67, 0, 0, 127, 65, 65,
            2, 4, 8, 16, 32, 65, 65, 127, 0, 0, 4, 2, 1, 2, 4, 64, 64, 64, 64, 64, 0, 1, 2, 4, 0, 32, 84, 84, 84, 120,
            127, 72, 68, 68, 56, 56, 68, 68, 68, 32, 56, 68, 68, 72, 127, 56, 84, 84, 84, 24, 8, 126, 9, 1, 2, 8, 20, 84, 84, 60,
            127, 8, 4, 4, 120, 0, 68, 125, 64, 0, 32, 64, 68, 61, 0, 0, 127, 16, 40, 68, 0, 65, 127, 64, 0, 124, 4, 24, 4, 120,
            124, 8, 4, 4, 120, 56, 68, 68, 68, 56, 124, 20, 20, 20, 8, 8, 20, 20, 24, 124, 124, 8, 4, 4, 8, 72, 84, 84, 84, 32,
            4, 63, 68, 64, 32, 60, 64, 64, 32, 124, 28, 32, 64, 32, 28, 60, 64, 48, 64, 60, 68, 40, 16, 40, 68, 12, 80, 80, 80, 60,
            68, 100, 84, 76, 68, 0, 8, 54, 65, 0, 0, 0, 127, 0, 0, 0, 65, 54, 8, 0, 16, 8, 8, 16, 8
        };

        private static readonly string[] Lat = new string[] { "a", "b", "v", "h", "g", "d", "e", "ye", "zh", "z", "y", "i", "yi", "y", "k", "l", "m", "n", "o", "p", "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "'", "yu", "ya" };
        /// <summary>
        /// Both fields are looked up once by name through Harmony's AccessTools when the class is
        /// first used; a field of that name missing from the game type leaves the value null.
        /// </summary>
        private static readonly FieldInfo WeatherField = AccessTools.Field(typeof(EnvMan), "m_currentPSystems");
        private static readonly FieldInfo GrassField = AccessTools.Field(typeof(ClutterSystem), "m_grassRoot");
        private static readonly string[] EventWords = new string[] { "hurt", "boss", "kill", "work", "eat", "pick", "pet", "fall" };
        internal static int KeepFiles = 120;
        private static readonly string[] HeroFrame = new string[] { "Head", "LeftHand", "RightHand", "LeftToeBase", "RightToeBase", "LeftFoot", "RightFoot", "Hips", "Spine2" };
        private static readonly Dictionary<string, Transform> HeroBones = new Dictionary<string, Transform>();
        private static readonly List<ItemDrop.ItemData> Dressed = new List<ItemDrop.ItemData>();
        internal static float ProofFirst = 1.2f;
        internal static float ProofNext = 0.35f;
        internal static float SkinFar = 1.2f;
        /// <summary>
        /// Seconds of black picture in one stretch, above which SceneReport adds a problem naming
        /// the step it lasted to.
        /// </summary>
        internal static float SceneBlack = 3f;
        internal static float SceneTpFrom = 15f;
        internal static float SceneTouchAfter = 2f;
        internal static float SceneTpNear = 3f;
        internal static float StepShotAfter = 0.4f;
        internal static float SceneTail = 2.5f;
        internal static float FrameSame = 0.012f;
        internal static float FrameKeepEvery = 4f;
        /// <summary>
        /// A body counts as blocked only when both limits are passed: more than this many seconds
        /// in all, and more than 30% of its on-screen time.
        /// </summary>
        internal static float BlockedMost = 1f;
        internal static float CamInMost = 0.5f;
        internal static float HudMost = 0.5f;
        internal static float StepLong = 8f;
        internal static float BirdOffMost = 2f;
        internal static float JoltShotGap = 0.6f;
        /// <summary>
        /// Distance on the ground plane from a place's anchor to the player within which a named
        /// piece of that place is expected to be loaded, so its absence is reported.
        /// </summary>
        internal static float PieceSeenFrom = 40f;
        /// <summary>
        /// Each entry turns into a «log …» line of the report's problems.
        /// </summary>
        private static readonly List<string> _sceneErrors = new List<string>();
        private static readonly Dictionary<NpcActor, Vector3> _putAt = new Dictionary<NpcActor, Vector3>();
        private static readonly HashSet<string> _prepared = new HashSet<string>();
        internal static float IdleShotGap = 5f;
        internal static float TouchReach = 0.9f;
        internal static float TouchStand = 1f;
        /// <summary>
        /// Finds «at 12.5 s» or a span such as «at 3–4.5 s»; group 1 takes only the first number,
        /// so a span is filed by its start, and \b keeps «at» from matching inside a longer word.
        /// </summary>
        private static readonly Regex AtRe = new Regex("\\bat (\\d+(?:\\.\\d+)?)(?:–\\d+(?:\\.\\d+)?)? s\\b", RegexOptions.Compiled);

        /// <summary>Why a named piece cannot be touched: no piece, no place, no «touch:» line for it, or the
        /// conditions of its line that fail for this player.</summary>
        private static string WhyNoTouch(string key, ZNetView piece, Player p)
        {
            // A missing piece is answered before the key is read, so no place lookup is done for
            // it.
            if (piece == null) return "no piece of that name loaded";
            // The key is split at its first dot into place and part; a key with no dot, or one
            // starting with a dot, gets no place and the reply «no place».
            int dot = key.IndexOf('.');
            Loc loc = dot > 0 ? Locs.Get(key.Substring(0, dot)) : null;
            string part = dot > 0 ? key.Substring(dot + 1) : key;
            if (loc == null) return "no place";
            List<string> fails = new List<string>();
            // Only the first «touch:» entry for this part is judged, because the loop returns from
            // inside it.
            foreach (KeyValuePair<string, string> touch in loc.Touches)
            {
                if (touch.Key != part) continue;
                // Each condition is tested on its own list so that every failing one is named, not
                // only the first.
                foreach (Cond cond in StoryCond.Parse(touch.Value, null))
                {
                    List<Cond> one = new List<Cond>();
                    one.Add(cond);
                    if (!StoryCond.All(p, one)) fails.Add(cond.Text);
                }
                // An empty fail list means each condition holds for this player now.
                return fails.Count > 0 ? "fails " + string.Join(", ", fails.ToArray()) : "its conditions hold now, it has not been looked at yet";
            }
            return "no «touch:» line for it";
        }

        /// <summary>Puts the player on the quest stage that plays this scene: null when there is none or he is
        /// already on it, else «quest.stage» of the stage jumped to.</summary>
        private static string OnItsStage(Player p, string scene)
        {
            foreach (StoryQuests.QuestDef quest in StoryQuests.Quests)
            {
                // Server quests are passed over, so only the other quests can be jumped to from
                // here.
                if (quest.Server) continue;
                foreach (StoryQuests.StageDef stage in quest.Stages)
                {
                    if (stage.Scene != scene) continue;
                    // Already on that stage with the quest active: nothing is changed and null
                    // says no jump was made.
                    if (Story.StageOf(p, quest.Id) == stage.Id && Story.Quest(p, quest.Id) == "active") return null;
                    // The first stage in quest order that plays this scene wins; later quests
                    // naming the same scene are never reached.
                    StoryQuests.Jump(p, quest, stage.Id);
                    return quest.Id + "." + stage.Id;
                }
            }
            return null;
        }

        /// <summary>Writes the scene's report to render/&lt;name&gt;.txt: its files, the VERDICT, the steps with the
        /// verdict lines of their time, and each body's numbers; the unfolded verdict goes to &lt;name&gt;.full.txt.</summary>
        private static void SceneReport(string name, string id, StoryScenes.SceneDef s, int from, float far, float t0, int sheets, int stepSheets, bool ended, string lastStep, float heldFor, float blackMost, string blackStep, int helds, float hudOn, float camIn, float most, Dictionary<Character, Body> bodies, StringBuilder rows, float birdOn, float birdOff, float stepLong, string longStep, float keys, string prepared, int stopsWas, int latesWas, List<string> touched, List<StepRow> steps)
        {
            StringBuilder report = new StringBuilder();
            // The step number is shown counting from one, though from counts from zero; a negative
            // far leaves out the distance part.
            report.Append("scene ").Append(id).Append(" from step ").Append(from + 1)
                .Append(far >= 0f ? ", begun " + far.ToString("0.0", CultureInfo.InvariantCulture) + " m from «" + s.Place + "»" : "")
                .Append(", ")
                .Append((Time.time - t0).ToString("0.0", CultureInfo.InvariantCulture)).Append(" s, ")
                .Append(stepSheets).Append(" step sheet(s) ").Append(name).Append("_step_0… (the frame each step begins on, big, labelled), ")
                .Append(sheets).Append(" screen sheet(s) ").Append(name).Append("_0…, close: ").Append(name).Append("_<who>_front|side|holdr|holdl (files: below)\n");

            List<string> problems = new List<string>();
            // When the run did not end, the report still gets written, with this line as its first
            // problem.
            if (!ended) problems.Add("THE CHECK ITSELF BROKE at «" + lastStep + "» (studio/out/log.txt): this report stops there");
            if (prepared != null) problems.Add("its world not set up as written: " + prepared);
            // More than 0.3 s of player input taints the player's own numbers, so this is reported
            // as a problem rather than dropped.
            if (keys > 0.3f) problems.Add("the player was at the keys " + keys.ToString("0.0", CultureInfo.InvariantCulture) + " s while the scene left them to him: the player's own numbers are his, not the scene's — run it again hands off");
            foreach (string error in StoryScenes.Errors)
                if (error.IndexOf(s.From, StringComparison.Ordinal) >= 0) problems.Add("a line of its file not read, so not played: " + error);
            foreach (string error in StoryQuests.Errors)
                problems.Add("a line of the quests not read: " + error);

            // Counts since the baselines passed in, so stops and late steps of earlier runs of the
            // same scene are left out.
            int stops = StoryScenes.CountOf(StoryScenes.StopsOf, id) - stopsWas;
            int lates = StoryScenes.CountOf(StoryScenes.LatesOf, id) - latesWas;
            // Entries from the baseline index on are this run's breaks; Min keeps the start within
            // the list if it has fewer entries than the baseline.
            for (int i = Mathf.Min(_brokeWas, StoryScenes.Broke.Count); i < StoryScenes.Broke.Count; i++)
                problems.Add("A STEP BROKE and did nothing, the scene went on without it — " + StoryScenes.Broke[i] + " (the error with its place in the code: «scene step:» in LogOutput.log). Mend the code before judging anything else in this run");
            // Amiss keeps only its newest entries while AmissSaid counts all of them, so the new
            // notes still kept are capped by the list's size. Example: baseline 10, said 60, 40
            // kept → 50 new, 40 listed, and 10 reported as lost.
            int amiss = Mathf.Min(StoryScenes.AmissSaid - _amissWas, StoryScenes.Amiss.Count);
            if (StoryScenes.AmissSaid - _amissWas > amiss)
                problems.Add("NOT AS WRITTEN: " + (StoryScenes.AmissSaid - _amissWas - amiss) + " more note(s) of the scene are older than the last 40 kept — the log, «Story: track:»");
            for (int i = StoryScenes.Amiss.Count - amiss; i < StoryScenes.Amiss.Count; i++)
                problems.Add("NOT AS WRITTEN: " + StoryScenes.Amiss[i] + " (the scene went on: what that step was to do is not in the measures after it)");

            // named pieces of the scene's steps that should stand near the player and do not
            Player player = Player.m_localPlayer;
            // Each place word is judged once even when several steps name it.
            HashSet<string> named = new HashSet<string>();
            foreach (StoryScenes.Step step in s.Steps)
            {
                string word = step.Kind != null ? step.Kind.PlaceWord(step.W) : null;
                int dot = word != null ? word.IndexOf('.') : -1;
                // Only words of the «place.part» form with a non-empty place are checked.
                if (dot <= 0 || !named.Add(word)) continue;
                Loc loc = Locs.Get(word.Substring(0, dot));
                string part = word.Substring(dot + 1);
                string what;
                Vector3 spot, anchor;
                Quaternion turn;
                // Reported only when the place, its named spot and its anchor are all known, the
                // anchor is within PieceSeenFrom of the player, and no piece of that name is
                // loaded.
                if (loc != null && player != null && LocParts.NameSpot(loc.Id, part, out what, out spot) && loc.Anchor(out anchor, out turn)
                    && Utils.DistanceXZ(anchor, player.transform.position) <= PieceSeenFrom && LocParts.Named(loc.Id, part).Count == 0)
                    problems.Add("A PIECE IS MISSING: «" + word + "» (" + what + ") is named by step " + step.Num + " and by the place's names, and no such piece stands in this world: what touches it, takes it or lands on it plays on air — not the scene's fault and not the clip's. The place built again from its blueprint: an empty file " + loc.Id + ".rebuild in config/RavenWatch/blueprints (the place has " + LocParts.All(loc.Id).Count + " of its pieces loaded now)");
            }

            if (stops > 0) problems.Add("STOPPED before its end: " + StoryScenes.LastStopOf[id]);
            if (lates > 0) problems.Add(lates + " step(s) cut off at their time limit, so what they waited for never came (last: «" + StoryScenes.LastLateOf[id] + "»)");
            foreach (string t in touched)
                if (t.Contains("NOT") || t.Contains("could not")) problems.Add("touch: " + t);
            // Playing still equals this scene although the run ended, so the scene did not finish
            // within its time limit.
            if (StoryScenes.Playing == s.Id && ended) problems.Add("NOT DONE in " + most.ToString("0") + " s (at " + lastStep + ")");
            if (heldFor > 1f) problems.Add("held " + heldFor.ToString("0") + " s for the author's «Далі» (step by step is on in the panel)");
            if (blackMost > SceneBlack) problems.Add("the picture black " + blackMost.ToString("0.0") + " s in one go (to " + blackStep + ")");
            if (StoryWalk.Helds > helds) problems.Add("a walk gained no way and was given up " + (StoryWalk.Helds - helds) + " time(s): see «player go: HELD» in the log");
            if (hudOn > HudMost) problems.Add("the game's screen (map, status) on for " + hudOn.ToString("0.0") + " s while a cutscene has the player");
            // The raven counts as a problem only when it is out of the picture for more than
            // BirdOffMost seconds and longer than it was in it.
            if (birdOff > BirdOffMost && birdOff > birdOn) problems.Add("the scene's raven out of the picture " + birdOff.ToString("0.0") + " s of the shots (in it " + birdOn.ToString("0.0") + " s)");
            if (stepLong > StepLong) problems.Add("one step held the shot " + stepLong.ToString("0.0") + " s («" + longStep + "»): is anything happening on screen?");
            if (camIn > CamInMost) problems.Add("the camera inside something for " + camIn.ToString("0.0") + " s");
            foreach (string error in _sceneErrors) problems.Add("log " + error);

            Loc place = s.Place.Length > 0 ? Locs.Get(s.Place) : null;
            // A negative FrameOffBy means the frame was never checked; more than 5 cm of offset is
            // reported separately below.
            if (place != null && place.Built && place.FrameOffBy < 0f)
                problems.Add("its place «" + place.Id + "»: its frame not checked in this run (no piece of it loaded, or its origin not written yet): shots and named spots unconfirmed");
            if (place != null && place.FrameOffBy > 0.05f)
                problems.Add("its place «" + place.Id + "» stands off its own frame by " + place.FrameOffBy.ToString("0.00", CultureInfo.InvariantCulture) + " m: every shot and named spot of it is off by that (Loc.CheckFrame) — mend the place, not the scene");

            foreach (Body body in bodies.Values)
            {
                if (body.Swaps > 0) problems.Add(body.Who + ": FLICKER, its look keeps changing, " + body.Swaps + " times (first: " + body.SwapStep + ")");
                // The player is left out of this rule. Example: on 4 s and off 2.5 s → 2.5 > 1 and
                // 2.5 > 2, so it is reported.
                if (body.Who != "player" && body.OffScreen > 1f && body.OffScreen > body.OnScreen * 0.5f)
                    problems.Add(body.Who + ": out of the picture " + body.OffScreen.ToString("0.0") + " s of the shots (in it " + body.OnScreen.ToString("0.0") + " s)");
                if (body.Blocked > BlockedMost && body.Blocked > body.OnScreen * 0.3f)
                    problems.Add(body.Who + ": something stands between it and the camera for " + body.Blocked.ToString("0.0") + " s of the " + body.OnScreen.ToString("0.0") + " s it is in the picture");
                if (body.Pose != null) body.Pose.Verdict(problems, body.Who);
                if (body.Dropped > 0)
                    problems.Add(body.Who + ": " + body.Dropped + " close frame(s) not taken, past " + BodyFrames + ": the moments after them are not filmed");
            }

            StringBuilder wants = new StringBuilder();
            foreach (Body body in bodies.Values)
            {
                // WantsSaid is given the problem list, and its text is gathered for every body
                // before folding.
                string said = body.Pose != null ? body.Pose.WantsSaid(problems) : "";
                if (said.Length > 0) wants.Append(body.Who).Append(", ").Append(said);
            }

            List<string> files = new List<string>();
            // These names follow the pattern the sheets are saved under: step sheets first, then
            // screen sheets, then each filmed body's close views.
            for (int i = 0; i < stepSheets; i++) files.Add(name + "_step_" + i + ".png");
            for (int i = 0; i < sheets; i++) files.Add(name + "_" + i + ".png");
            foreach (Body body in bodies.Values)
                if (body.Shot > 0 && body.Cams != null)
                    foreach (string view in body.Cams.Views) files.Add(name + "_" + body.Who + "_" + view + ".png");
            report.Append("files: ").Append(string.Join(" ", files.ToArray())).Append('\n');

            // the verdict folded to one line an event, by the bodies' moments and the steps' edges
            List<KeyValuePair<float, string>> moments = new List<KeyValuePair<float, string>>();
            foreach (Body body in bodies.Values)
                if (body.Pose != null) moments.AddRange(body.Pose.Moments);
            List<float> edges = new List<float>();
            // Each step gives its start and, once it ended, its end (T1 below zero means it never
            // ended) as edges for folding.
            foreach (StepRow row in steps)
            {
                edges.Add(row.T0);
                if (row.T1 >= 0f) edges.Add(row.T1);
            }
            // The unfolded list is kept as measured, so the two lists can be compared and the full
            // file written from it.
            List<string> measured = problems;
            problems = BodyCheck.Fold(measured, moments, edges);

            string full = Path.Combine(Out, Clean(name) + ".full.txt");
            // The full file is written only when folding joined some lines; otherwise an older
            // full file of the same name is deleted so it cannot be read with this report.
            if (problems.Count < measured.Count)
                File.WriteAllText(full, "scene " + id + ", VERDICT as measured, a line a rule and a bone, nothing folded (" + measured.Count + "):\n  - " + string.Join("\n  - ", measured.ToArray()) + "\n", new UTF8Encoding(false));
            else if (File.Exists(full))
                File.Delete(full);

            // The pointer to the full file shows only when folding shortened the list.
            report.Append("VERDICT:").Append(problems.Count != 0
                ? " " + problems.Count + " problem(s)" + (problems.Count < measured.Count ? " (one line an event; a line a rule and a bone, as measured: " + Clean(name) + ".full.txt)" : "") + "\n"
                : " OK (no mistake made before; the frames still judge it)\n");
            foreach (string problem in problems) report.Append("  - ").Append(problem).Append('\n');

            report.Append("steps (began → ended, what came of it; the VERDICT's lines of that time under each):\n");
            foreach (StepRow row in steps)
            {
                string came = row.Came;
                report.Append("  ").Append(row.T0.ToString("0.0", CultureInfo.InvariantCulture)).Append(" → ")
                    .Append(row.T1 >= 0f ? row.T1.ToString("0.0", CultureInfo.InvariantCulture) : "end").Append(" s  ")
                    .Append(row.Line).Append(came != null ? "  — " + came : "  — (not ended in the run)").Append('\n');
                // A line goes under the step whose span [T0, T1) holds its time, so a time equal
                // to T1 belongs to the next step. An open step takes everything from its start on,
                // and a line with no time (-1) falls before any step that starts at or after zero.
                foreach (string problem in problems)
                {
                    float at = AtOf(problem);
                    if (at >= row.T0 && (row.T1 < 0f || at < row.T1)) report.Append("      - ").Append(problem).Append('\n');
                }
            }
            report.Append(wants);

            foreach (Body body in bodies.Values)
            {
                // The size is the mean share of the picture's height as a percent, or «-» with no
                // samples. Example: SizeSum 3.2 over SizeN 8 → 40.
                report.Append(body.Who).Append(": in shots on screen ").Append(body.OnScreen.ToString("0.0", CultureInfo.InvariantCulture))
                    .Append(" s, off ").Append(body.OffScreen.ToString("0.0", CultureInfo.InvariantCulture))
                    .Append(" s, blocked ").Append(body.Blocked.ToString("0.0", CultureInfo.InvariantCulture))
                    .Append(" s, about ").Append(body.SizeN > 0f ? Mathf.RoundToInt(100f * body.SizeSum / body.SizeN).ToString() : "-")
                    .Append("% of the picture's height, look kept changing ").Append(body.Swaps).Append(" times");
                // An exception in one body's pose output is caught, so the remaining bodies and
                // the file are still written; the text already added for that body stays.
                try
                {
                    if (body.Pose != null)
                        report.Append("; ").Append(body.Pose.Numbers()).Append('\n').Append("  ").Append(body.Pose.Stance).Append('\n').Append(body.Pose.TempoSaid());
                    // The grip sheet is made only for humanoids; anything else just ends the
                    // body's line.
                    if (body.Pose != null && body.C != null && body.C is Humanoid)
                        report.Append(body.Pose.GripSheet(body.C.GetComponent<StoryPropView>(), BodyAnimator.Of((Humanoid)body.C)));
                    else
                        report.Append('\n');
                }
                catch (Exception e)
                {
                    report.Append("\n  THIS BODY'S PART OF THE REPORT BROKE: ").Append(e.Message).Append(" (where: the game's log, «Studio:»)\n");
                    if (Plugin.Instance != null)
                        Plugin.Instance.Log("Studio: the scene report's part of «" + body.Who + "» failed: " + e);
                }
            }

            report.Append("\nsteps and frames:\n").Append(rows);
            // Written as UTF-8 without a byte-order mark, and under the cleaned name like the full
            // file.
            File.WriteAllText(Path.Combine(Out, Clean(name) + ".txt"), report.ToString(), new UTF8Encoding(false));
        }

        /// <summary>The «at N s» time a verdict line names, or -1 when it names none.</summary>
        private static float AtOf(string line)
        {
            Match m = AtRe.Match(line);
            float at;
            // Parsed with the invariant culture so «2.5» reads the same whatever the machine's
            // locale; no match or no number gives -1.
            if (!m.Success || !float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out at)) return -1f;
            return at;
        }

        /// <summary>Lays the frames out <paramref name="cols"/> to a row, top to bottom, saves the sheet and frees them all.</summary>
        private static void SaveSheet(string name, List<Texture2D> frames, int cols = 4)
        {
            // Needs at least one frame, and uses the first frame's size as the cell size for all
            // of them.
            int count = frames.Count;
            int width = frames[0].width;
            int height = frames[0].height;
            // Rows are rounded up. Example: 10 frames, 4 columns → 3 rows, with the last row half
            // empty on the dark fill.
            int lines = (count + cols - 1) / cols;
            // Three colour bytes per pixel and no mipmaps; the fill shows where the grid has no
            // frame.
            Texture2D sheet = new Texture2D(width * cols, height * lines, TextureFormat.RGB24, false);
            Fill(sheet, new Color32(20, 20, 20, 255));
            for (int i = 0; i < count; i++)
            {
                // Texture rows count up from the bottom, so the row index is turned over to put
                // the first frame at top left. Example: i = 5, 4 columns, 3 rows → x = width, y =
                // height.
                Blit(frames[i], sheet, i % cols * width, (lines - 1 - i / cols) * height);
                // Each frame is freed as soon as it is copied, and the list is cleared below so
                // the caller holds no freed textures.
                UnityEngine.Object.Destroy(frames[i]);
            }
            Save(name, sheet);
            UnityEngine.Object.Destroy(sheet);
            frames.Clear();
        }

        /// <summary>
        /// State of one set of close cameras. Cams and Views are readonly, so they can only be
        /// filled or cleared, never swapped for new lists.
        /// </summary>
        private sealed class Rig
        {
            internal RenderTexture Rt;
            internal Light Lamp;
            internal GameObject Root;
            internal Vector3 Mid;
            internal Func<List<Mark>> Marks;
            internal readonly List<Camera> Cams = new List<Camera>();
            internal readonly List<string> Views = new List<string>();
            internal int Size = 320;
        }

        internal sealed class Mark
        {
            public Vector3 A;
            public Vector3 B;
            public Color32 C;
            public bool Cross;
        }

        private sealed class Subject
        {
            internal GameObject Model;
            internal ISitBird Bird;
            internal SitDirector Dir;
            internal SitDirector OtherDir;
            internal PerchLife Perch;
            internal ShoulderLife Life;
            internal bool Munin;
            internal string Who;
            internal bool Still;
            internal bool Placed;
            internal Vector3 PlacedAt;

            /// <summary>Sets the rig round the model: a still one that has not moved half a metre keeps its rig;
            /// a perched one is framed along its perch.</summary>
            internal void Place(Rig r, Player p)
            {
                // A still subject that moved less than half a metre keeps its rig; the test
                // compares squared lengths. Example: 0.4 m moved → 0.16 < 0.25, so the rig stays.
                if (Still && Placed && Model != null && (Model.transform.position - PlacedAt).sqrMagnitude < 0.25f) return;
                Placed = true;
                // PlacedAt is updated only when a model exists, so after a null model the next
                // test compares against the last real position.
                if (Model != null) PlacedAt = Model.transform.position;
                // Without a perch, the general Studio.Place overload frames the model for the
                // player.
                if (Perch == null)
                {
                    Studio.Place(r, Model, p, Munin);
                    return;
                }
                // The perch's forward is flattened onto the ground; when it points straight up or
                // down, world forward is used so the axes are never zero.
                Vector3 forward = Vector3.ProjectOnPlane(Perch.transform.forward, Vector3.up);
                if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
                forward.Normalize();
                // The side axis is up crossed with forward, so the two axes stay at right angles
                // on the ground.
                Studio.Place(r, Model, forward, Vector3.Cross(Vector3.up, forward), 1.6f);
            }
        }

        private sealed partial class Stroke
        {
            private GameObject _for;
            private Transform _body;
            private Transform _sh;
            private Transform _tip;
            private float _fSum;
            private int _n;
        }
    }
}
