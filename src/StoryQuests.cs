using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Quests are made of story files: a stage waits for conditions, moves on, and
    // its ACTIONS run for whoever owns it.
    internal static class StoryQuests
    {
        /// <summary>
        /// Every quest read from the story files, in file order; Reload clears and refills it, so a
        /// reference held across a reload can point at a dropped quest.
        /// </summary>
        internal static readonly List<QuestDef> Quests = new List<QuestDef>();
        /// <summary>
        /// Problems found by the last Reload; cleared on each reload and written to the log once at
        /// its end.
        /// </summary>
        internal static readonly List<string> Errors = new List<string>();
        /// <summary>
        /// The last sixty notes, oldest first; Note drops the front entry past that.
        /// </summary>
        internal static readonly List<string> Recent = new List<string>();
        /// <summary>
        /// Events caught since the last pass, only those named in _wanted, and at most 1024 of them
        /// so a burst cannot grow it without end.
        /// </summary>
        private static readonly List<StoryEvent> _heard = new List<StoryEvent>();
        /// <summary>
        /// The events the current pass reads; Tick moves _heard in here, so an event counts for
        /// exactly one pass.
        /// </summary>
        private static readonly List<StoryEvent> _now = new List<StoryEvent>();
        internal static readonly Parts Frame = new Parts("Story frame");
        internal static readonly Parts Each = new Parts("Story pass");
        /// <summary>
        /// Each failure text is kept once, so a quest that throws on every pass is logged only the
        /// first time.
        /// </summary>
        private static readonly HashSet<string> _failed = new HashSet<string>();
        // How many way pins each quest had drawn last time, so the ones gone can be cleared.
        private static readonly Dictionary<string, int> _wayMarks = new Dictionary<string, int>();
        // A stage marked only by its scene's place points there with this radius.
        internal static float SceneMarkRadius = 10f;
        /// <summary>
        /// The event names some stage or way waits on, plus scene_done; Hear drops every other
        /// event.
        /// </summary>
        private static readonly HashSet<string> _wanted = new HashSet<string>();

        private const string GoalPrefix = "goal.";

        // The raven shows the way at most this many times on one stage.
        internal static int NudgeMost = 3;

        /// <summary>
        /// Seconds before the same quest may send another step to the server, or ask again for owed
        /// actions.
        /// </summary>
        internal static float AskAgain = 3f;
        /// <summary>
        /// Seconds a scene claim lasts on the server and on the claiming game, unless it is
        /// renewed.
        /// </summary>
        internal static float ClaimFor = 15f;
        internal static float ClaimRenew = 5f;
        /// <summary>
        /// Seconds between claim requests while a scene waits for an answer from the server.
        /// </summary>
        internal static float ClaimAskAgain = 2f;
        /// <summary>
        /// Seconds the game that moved a quest onto a stage keeps the first right to that stage's
        /// scene.
        /// </summary>
        internal static float FirstFor = 20f;
        /// <summary>
        /// Seconds the game given the owed actions keeps them before another game that asks may
        /// take them over.
        /// </summary>
        internal static float ActWait = 20f;
        /// <summary>
        /// Server side only: the hold on each server quest, keyed by quest id.
        /// </summary>
        private static readonly Dictionary<string, Claim> _claims = new Dictionary<string, Claim>();
        /// <summary>
        /// Steps that came while there was no local player; each holds id, from, to, and "1" or "0"
        /// for ranDone.
        /// </summary>
        private static readonly List<string[]> _owed = new List<string[]>();

        /// <summary>
        /// ValidateWays reports a stage with more ways than this; the parser itself accepts any
        /// number.
        /// </summary>
        internal const int MaxWays = 6;
        // The way taken at a choice is kept as the flag chose.{choice}.{way}.
        internal const string ChoseFlag = "chose.";
        // What the world holds for a server quest that is finished.
        internal const string DoneWord = "-done";

        /// <summary>
        /// These names have to match on every game and on the server, because RegisterRpcs binds
        /// each of them to its handler.
        /// </summary>
        private const string RpcAsk = "RavenWatch_QuestAsk";
        private const string RpcGo = "RavenWatch_QuestGo";
        private const string RpcClaim = "RavenWatch_QuestClaim";
        private const string RpcClaimed = "RavenWatch_QuestClaimed";
        private const string RpcUnclaim = "RavenWatch_QuestUnclaim";
        private const string RpcActed = "RavenWatch_QuestActed";
        private const string RpcActAsk = "RavenWatch_QuestActAsk";

        /// <summary>
        /// Goes up on every note and every reload, so a view can tell that something has changed.
        /// </summary>
        internal static int Version;
        private static bool _loaded;
        /// <summary>
        /// The next time the half-second story pass may run.
        /// </summary>
        private static float _next;
        /// <summary>
        /// The next time quests not yet begun are checked for their start conditions, once every
        /// two seconds.
        /// </summary>
        private static float _startNext;

        // How deep Enter has gone into itself — forks and gotos that go round stop here.
        private static int _depth;
        /// <summary>
        /// The quest last reported as going round in a loop, so the same loop is not noted on every
        /// pass.
        /// </summary>
        private static string _ringTold;

        internal static int ReadCount;
        /// <summary>
        /// After a load that threw, loading is not tried again before this time.
        /// </summary>
        private static float _loadAgain;

        internal static string Folder =>
            System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "story");

        internal static string FileText(string file) => StoryFiles.Text("quests", Folder, Blueprint.On, file);
        internal static string SaveFile(string file, string text)
        {
            // A reload follows only a save that worked, so a failed save leaves the loaded quests
            // as they were.
            string err = StoryFiles.Save("quests", Folder, file, text);
            if (err == null) Reload();
            return err;
        }

        internal static QuestDef Find(string id)
        {
            Load();
            foreach (QuestDef q in Quests)
                if (q.Id == id) return q;
            return null;
        }

        // ---- running ---------------------------------------------------

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZNet.instance == null) { StoryScenes.Tick(); return; }
            // Load can throw; Tick then stops here, and the next try waits thirty seconds.
            Load();

            StoryTrackConds.Count(p);

            StoryScenes.Tick();

            Frame.Run(p);
            // What comes above runs every frame; what comes below runs at most twice a second.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            // Read and forget — what happened is gone from the list next time.
            _now.Clear();
            _now.AddRange(_heard);
            _heard.Clear();

            // Steps that came with no player in the world are run before any quest moves, while
            // the world may still owe them.
            RunOwed();

            if (Time.time >= _startNext)
            {
                _startNext = Time.time + 2f;
                StartWaiting(p);
            }

            // Every quest gets its turn — one that fails must not take the rest of
            // the player's quests with it.
            foreach (QuestDef q in Quests)
            {
                try
                {
                    // A server quest is moved by the server, whatever this player's own record
                    // holds; a personal one moves only while it is active.
                    if (q.Server) ServerStep(p, q);
                    else if (Story.Quest(p, q.Id) == "active") Step(p, q);
                    // Pins are refreshed for every quest, even inactive ones, so that pins left
                    // from an earlier stage are cleared.
                    Mark(p, q);
                }
                catch (Exception e) { Failed(q.Id + " pass", e); }
            }
            // The goal shown is that of the first quest this player is on; later quests are not
            // shown.
            ShowGoal(p);
            Each.Run(p);
        }

        // Said once each — a file broken on every pass would flood the game log.
        private static void Failed(string at, Exception e)
        {
            // The key includes the message, so a new kind of failure at the same spot is still
            // logged once.
            if (_failed.Add(at + ": " + e.Message))
                Story.Log("track: " + at + " failed: " + e);
        }

        // ---- where it stands -------------------------------------------

        // The stage a quest is on — null while it is not active or not this player's to lead.
        internal static StageDef StageNow(Player p, QuestDef q)
        {
            // Leads is false only for a server quest whose who: conditions this player does not
            // meet.
            if (State(p, q) != "active" || !Leads(p, q)) return null;
            return q.Stage(At(p, q));
        }

        // Is any stage he is on waiting for this event?
        internal static bool Awaits(Player p, string name, string arg)
        {
            // A null argument counts as empty, the way stored events hold it.
            var e = new StoryEvent { Name = name, Arg = arg ?? "" };
            foreach (QuestDef q in Quests)
            {
                StageDef s = StageNow(p, q);
                if (s == null) continue;
                // A stage is counted both for its own on: event and for the event of each of its
                // ways.
                if (s.OnName.Length > 0 && StoryBus.Matches(e, s.OnName, s.OnArgs)) return true;
                foreach (StageDef w in s.Ways)
                    if (w.OnName.Length > 0 && StoryBus.Matches(e, w.OnName, w.OnArgs)) return true;
            }
            return false;
        }

        // The scene a stage leads to — stages without a scene of their own are walked
        // through, a few at most.
        internal static StoryScenes.SceneDef Leads(QuestDef q, string next)
        {
            // At most three stages are walked, so a ring of stages without scenes ends with null
            // rather than looping.
            for (int guard = 0; guard < 3; guard++)
            {
                StageDef s = q.Stage(next);
                if (s == null) return null;
                if (s.Scene.Length > 0) return StoryScenes.Find(s.Scene);
                next = s.Next;
            }
            return null;
        }

        // The first quest he is on right now, and its stage.
        internal static bool Now(Player p, out QuestDef q, out StageDef s)
        {
            Load();
            foreach (QuestDef c in Quests)
                if ((s = StageNow(p, c)) != null) { q = c; return true; }
            q = null; s = null;
            return false;
        }

        // Should his stage's scene play now? For a server quest only when he is near
        // the scene and meets what it needs.
        internal static bool WantsScene(Player p)
        {
            QuestDef q; StageDef s;
            if (!Now(p, out q, out s) || s.Scene.Length == 0) return false;
            // A personal quest's scene may play anywhere; a server quest's only near the scene and
            // when its needs hold.
            return !q.Server || (StoryScenes.Find(s.Scene) is StoryScenes.SceneDef d
                && StoryScenes.Near(p, d) && StoryCond.All(p, d.Needs));
        }

        // What the quest says NOW. A stage with lines means any one of them carries
        // on — so the goal names what each choice means, not «one of two things happens».
        internal static string GoalText(StageDef s)
        {
            // With no ways this is the stage's own goal, which may be empty.
            if (s.Ways.Count == 0) return Lang.T(s.Goal);
            var lines = new List<string>();
            foreach (StageDef w in s.Ways)
                if (w.Goal.Length > 0) lines.Add("· " + Lang.T(w.Goal));
            // Example: goal "Choose" with ways "Go left" and "Go right" gives "Choose\n· Go
            // left\n· Go right"; ways with no goal are left out.
            return (s.Goal.Length > 0 ? Lang.T(s.Goal) + "\n" : "") + string.Join("\n", lines.ToArray());
        }

        // The quest's own pin — or, for a stage with ways, the first way's.
        internal static bool MarkAt(QuestDef q, StageDef s, out Vector3 at) =>
            StoryMap.Where("story." + q.Id, out at) ||
            (s.Ways.Count > 0 && StoryMap.Where("story." + q.Id + ".0", out at));

        private static void ShowGoal(Player p)
        {
            QuestDef q; StageDef s;
            if (!Now(p, out q, out s)) { StoryScreen.Goal("", ""); return; }
            StoryScreen.Goal(Lang.T(q.Name), GoalText(s));
        }

        // Pins for the stage he is on — one for the stage, one for each of its ways;
        // pins of ways no longer there are cleared.
        private static void Mark(Player p, QuestDef q)
        {
            string baseKey = "story." + q.Id;
            StageDef now = StageNow(p, q);

            // A null stage clears the quest's pin.
            MarkOne(baseKey, now);

            int had;
            int has = now != null ? now.Ways.Count : 0;
            _wayMarks.TryGetValue(q.Id, out had);
            // The loop runs up to the larger of the old and new way counts: ways that still exist
            // get a pin, the extra old indices get cleared. For example, had 3 and has 1 sets .0
            // and clears .1 and .2.
            for (int i = 0; i < Mathf.Max(had, has); i++)
                MarkOne(baseKey + "." + i, i < has ? now.Ways[i] : null);
            if (had != has) _wayMarks[q.Id] = has;
        }

        private static void MarkOne(string key, StageDef s)
        {
            Vector3 at;
            string where = s != null ? s.MarkAt : "";
            float radius = s != null ? s.MarkRadius : 0f;
            // A stage or way with no mark of its own borrows the fixed place of its scene; a scene
            // placed at "player" has nothing fixed to pin.
            if (s != null && where.Length == 0 && s.Scene.Length > 0)
            {
                StoryScenes.SceneDef scene = StoryScenes.Find(s.Scene);
                if (scene != null && scene.Place.Length > 0 && scene.Place != "player")
                {
                    where = scene.Place;
                    radius = SceneMarkRadius;
                }
            }
            if (where.Length == 0 || !StoryWhere.Find(where, out at))
                { StoryMap.Clear(key); return; }
            // The pin label is the mark's own text if it has one, otherwise the goal.
            StoryMap.Set(key, at, Lang.T(s.MarkLabel.Length > 0 ? s.MarkLabel : s.Goal), radius);
        }

        private static void Hear(StoryEvent e)
        {
            // The 1024 limit keeps a flood of events between two passes from filling memory;
            // events past it are lost.
            if (_wanted.Contains(e.Name) && _heard.Count < 1024) _heard.Add(e);
        }

        private static void StartWaiting(Player p)
        {
            // Quests not yet begun start once their start conditions hold.
            foreach (QuestDef q in Quests)
            {
                // Only quests with no state at all start, so one that is done or failed never
                // starts again.
                if (State(p, q).Length != 0 || q.Starts == null || q.Starts.Count == 0) continue;
                // AskUntil keeps a server quest from being asked to start again before the last
                // ask could have been answered.
                if (!Leads(p, q) || !StoryCond.All(p, q.Starts) || Time.time < q.AskUntil) continue;
                if (q.Server) StartOnServer(q); else Start(p, q);
            }
        }

        internal static void Start(Player p, QuestDef q)
        {
            // A start on a server quest skips the checks, so it takes an admin on the server side.
            if (q.Server) { Ask(q, "", q.First, false, true); return; }
            Story.SetQuest(p, q.Id, "active");
            Note(q.Id + ": почався");
            Enter(p, q, q.First);
        }

        internal static void Enter(Player p, QuestDef q, string id)
        {
            // Sixteen nested entries means forks or gotos keep leading on; the quest stays where
            // it is rather than overflowing the stack.
            if (_depth >= 16)
            {
                // Every reading made something pass — on again would only go round once more.
                if (_ringTold != q.Id)
                {
                    _ringTold = q.Id;
                    Note(q.Id + ": розвилки й goto ходять по колу (на «" + id + "») — квест стоїть, перевір файл");
                }
                return;
            }
            _depth++;
            try { Enter0(p, q, id); }
            finally { _depth--; }
        }

        private static void Enter0(Player p, QuestDef q, string id)
        {
            // "end" is checked before looking up a stage, so a stage named end could never be
            // entered.
            if (id == "end") { Finish(p, q, "done"); return; }
            // An empty target means there is nowhere to go, and the quest stays on its stage.
            if (id.Length == 0) return;
            StageDef s = q.Stage(id);
            if (s == null) { Note(q.Id + ": нема етапу «" + id + "» — квест стоїть"); return; }

            // The stage is stored before the start actions run, so those actions and any event
            // they raise already see the new stage.
            Story.SetStage(p, q.Id, s.Id);

            // The nudge clock starts again on every new stage.
            if (q.NudgeScene.Length > 0)
            {
                // The clock is stored as at least 1, because Nudge reads 0 or less as not set yet.
                Story.SetVar(p, NudgeVar(q), Mathf.Max(1, StoryTrackConds.Played(p)), true);
                Story.SetVar(p, NudgeVar(q) + "_n", 0, true);
            }

            Note(q.Id + " → " + s.Id);
            StoryBus.Raise("stage", q.Id + "." + s.Id);

            // A start action that names a stage leaves this one at once; its scene and forks are
            // not looked at.
            string goTo = Run(p, q, s.Start);
            if (goTo != null) { Enter(p, q, goTo); return; }

            // A decision waits for nobody — rolled the moment the stage is entered,
            // before any scene could sit in front of it. The first fork whose
            // conditions hold owns the stage.
            if (Forked(p, q, s)) return;

            // When the scene cannot start now, Step tries it again on later passes until
            // scene_done is heard.
            if (s.Scene.Length > 0) StoryScenes.TryPlay(s.Scene);
        }

        // The first listed fork whose conditions hold takes the stage.
        private static bool Forked(Player p, QuestDef q, StageDef s)
        {
            foreach (Fork f in s.Forks)
                if (StoryCond.All(p, f.When)) { Note(q.Id + "." + s.Id + ": розвилка «" + f.Text + "»"); Enter(p, q, f.To); return true; }
            return false;
        }

        private static void Step(Player p, QuestDef q)
        {
            // A stage missing from the file, say after an edit, sends the quest back to its first
            // stage.
            StageDef s = q.Stage(Story.StageOf(p, q.Id));
            if (s == null) { Enter(p, q, q.First); return; }

            // Forks are not read while the stage's own scene is playing.
            if (s.Scene.Length == 0 || StoryScenes.Playing != s.Scene)
                if (Forked(p, q, s)) return;

            Nudge(p, q, s);

            // A stage with ways passes only through a way; the first way in file order that has
            // passed wins.
            if (s.Ways.Count > 0)
            {
                foreach (StageDef way in s.Ways)
                    if (Passed(p, way)) { Choose(p, q, s, way); break; }
                return;
            }

            // A scene counts as passed only once it has been seen to the end (scene_done);
            // until then it is started again.
            if (s.Scene.Length > 0 && StoryScenes.Playing != s.Scene && !HeardEvent("scene_done", s.Scene))
                StoryScenes.TryPlay(s.Scene);

            if (!Passed(p, s)) return;
            Lived(p, q, s, null);
            // A done action that names a stage wins over next:.
            Enter(p, q, Run(p, q, s.Done) ?? s.Next);
        }

        // Where the nudge clock of a quest is kept.
        private static string NudgeVar(QuestDef q) => "nudge_" + q.Id;

        private static void Nudge(Player p, QuestDef q, StageDef s)
        {
            if (q.NudgeScene.Length == 0) return;
            int play = StoryTrackConds.Played(p);
            int since = Story.Var(p, NudgeVar(q));
            int said = Story.Var(p, NudgeVar(q) + "_n");

            if (since <= 0) { Story.SetVar(p, NudgeVar(q), Mathf.Max(1, play), true); return; }
            // The wait doubles after each nudge and stops growing after four. For example, with 5
            // minutes the nudges come at 300, 600 and 1200 seconds of play, and none after
            // NudgeMost.
            if (said >= NudgeMost || play - since < (q.NudgeMinutes * 60) << Mathf.Min(said, 4)) return;
            // Waiting and talking are not the same line.
            if (StoryScenes.Playing.Length > 0) return;

            // Without a pin the raven has no way to show.
            Vector3 dest;
            if (!MarkAt(q, s, out dest)) return;
            StoryScenes.TryPlay(q.NudgeScene);
            // The scene did not start — nothing to count.
            if (StoryScenes.Playing != q.NudgeScene) return;
            // The clock restarts only when the scene really started, so a nudge that failed is
            // tried again on a later pass.
            Story.SetVar(p, NudgeVar(q), Mathf.Max(1, play), true);
            Story.SetVar(p, NudgeVar(q) + "_n", said + 1, true);
            Note(q.Id + "." + s.Id + ": стоїть " + (play - since) / 60 + " хв — ворон показує дорогу ("
                + (said + 1) + " з " + NudgeMost + ")");
        }

        /// <summary>
        /// Lets a place written as "goal.&lt;anything&gt;" mean where the current goal is; the rest
        /// of the name is not read.
        /// </summary>
        internal static void Places() { StoryWhere.Prefixed[GoalPrefix] = GoalPlace; }
        private static bool GoalPlace(string rest, out Vector3 at)
        {
            at = Vector3.zero;
            Player p = Player.m_localPlayer;
            QuestDef q; StageDef s;
            if (p == null || !Now(p, out q, out s)) return false;
            // Reads pins that Mark drew earlier, so this is at most one pass old.
            if (s.Ways.Count == 0) return StoryMap.Where("story." + q.Id, out at);
            // Of the ways open just now — the one that is closest is the one he means.
            bool found = false;
            float best = float.MaxValue;
            for (int i = 0; i < s.Ways.Count; i++)
            {
                Vector3 way;
                if (!StoryMap.Where("story." + q.Id + "." + i, out way)) continue;
                float d = Utils.DistanceXZ(way, p.transform.position);
                if (d < best) { best = d; at = way; found = true; }
            }
            return found;
        }

        // One of a stage's ways has been passed — take it.
        internal static void Choose(Player p, QuestDef q, StageDef s, StageDef w)
        {
            string choice = ChoiceOf(q, s);
            Choose(p, choice, w.Id);
            Note(q.Id + "." + s.Id + ": вибрано шлях «" + w.Id + "»");
            StoryBus.Raise("way", choice + "." + w.Id);

            Lived(p, q, s, null);
            Lived(p, q, s, w);
            // The way's own actions first, then the stage's.
            string goTo = Run(p, q, w.Done);
            // A way action that named an empty stage skips the stage's done actions; a way action
            // that named a stage runs them and then goes where the way said.
            string onTo = goTo == null || goTo.Length > 0 ? Run(p, q, s.Done) : null;
            // A target named by the way comes first, then one named by the stage, and only then
            // the way's next:.
            Enter(p, q, goTo ?? onTo ?? w.Next);
        }

        // A choice has one answer at a time — listing a way scrubs the others.
        internal static void Choose(Player p, string choice, string way)
        {
            string pre = ChoseFlag + choice + ".";
            // The flags are copied first because SetFlag changes the set while it is being walked.
            string[] flags = Story.Of(p).Flags.ToArray();
            foreach (string f in flags)
                if (f.StartsWith(pre, StringComparison.Ordinal) && f != pre + way)
                    Story.SetFlag(p, f, false);
            Story.SetFlag(p, pre + way, true);
        }

        // The way taken at a fork — "" while it is still open.
        internal static string Chosen(Player p, string choice)
        {
            string pre = ChoseFlag + choice + ".";
            foreach (string f in Story.Of(p).Flags)
                if (f.StartsWith(pre, StringComparison.Ordinal)) return f.Substring(pre.Length);
            return "";
        }

        private static void Lived(Player p, QuestDef q, StageDef s, StageDef w)
        {
            // A way's own saga: line decides whether its entry is written; the name written is
            // quest.stage.way.
            string saga = (w ?? s).Saga;
            if (saga.Length > 0) Story.AddSaga(p, q.Id + "." + s.Id + (w != null ? "." + w.Id : ""));
        }

        // «quest.stage» or «quest.stage.way» — the way must be NAMED.
        internal static StageDef Entry(string entry, out QuestDef q)
        {
            q = null;
            string[] t = entry.Split('.');
            // Two parts name a stage and three name a way; anything else finds nothing, and q
            // stays null unless two or three parts were given.
            if (t.Length < 2 || t.Length > 3) return null;
            q = Find(t[0]);
            StageDef s = q != null ? q.Stage(t[1]) : null;
            if (s == null || t.Length == 2) return s;
            foreach (StageDef w in s.Ways) if (w.Id == t[2]) return w;
            return null;
        }

        private static bool Passed(Player p, StageDef s)
        {
            if (s.Scene.Length > 0)
                // A scene stage passes once its scene has played to the end.
                return HeardEvent("scene_done", s.Scene);
            return s.OnName.Length > 0
                ? HeardEvent(s.OnName, s.OnArgs) && StoryCond.All(p, s.Wait)
                : StoryCond.All(p, s.Wait);
        }

        // Did such an event happen since the last pass?
        private static bool HeardEvent(string name, string args)
        {
            foreach (StoryEvent e in _now)
                if (StoryBus.Matches(e, name, args)) return true;
            return false;
        }

        // Actions go in order until one sends the quest somewhere else.
        private static string Run(Player p, QuestDef q, List<string> acts)
        {
            // An action that throws is reported and skipped.
            foreach (string a in acts)
            {
                string goTo = null;
                try { goTo = StoryActions.Do(p, q, a); }
                catch (Exception e) { Failed(q.Id + " action «" + a + "»", e); }
                // The first action to name a target stops the list, and the actions after it never
                // run.
                if (goTo != null) return goTo;
            }
            return null;
        }

        // ---- authors ---------------------------------------------------

        internal static void Finish(Player p, QuestDef q, string state)
        {
            // A server quest cannot be failed here; the server is asked to end it, whatever state
            // is given.
            if (q.Server) { Ask(q, At(p, q), "end", false, true); return; }
            Story.SetQuest(p, q.Id, state);
            Story.SetStage(p, q.Id, "");
            Note(q.Id + ": " + (state == "done" ? "пройдено" : "провалено"));
            StoryBus.Raise("quest_" + state, q.Id);
        }

        internal static void Jump(Player p, QuestDef q, string stage)
        {
            // A jump on a server quest skips the checks, and the server takes it only from an
            // admin.
            if (q.Server) { Note(q.Id + ": автор → " + stage); Ask(q, At(p, q), stage, false, true); return; }
            if (Story.Quest(p, q.Id) != "active") Story.SetQuest(p, q.Id, "active");
            Note(q.Id + ": автор → " + stage);
            Enter(p, q, stage);
        }

        internal static void Forget(Player p, QuestDef q)
        {
            if (q.Server)
            {
                // An empty text makes the server quest read as never started, so anyone who meets
                // its start conditions may begin it again.
                StoryWorld.SetText(KeyOf(q), "");
                foreach (StageDef s in q.Stages)
                    if (s.Scene.Length > 0) StoryWorld.Remove("scene." + s.Scene);
                Note(q.Id + ": стерто для цього світу");
                return;
            }
            Story.SetQuest(p, q.Id, "");
            Story.SetStage(p, q.Id, "");
            Story.ForgetSaga(p, q.Id);
            Note(q.Id + ": стерто для персонажа");
        }

        internal static void Note(string s)
        {
            Recent.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + s);
            // At most 60 notes are kept.
            if (Recent.Count > 60) Recent.RemoveAt(0);
            Story.Log("track: " + s);
            Version++;
        }

        internal static string Waits(Player p, StageDef s)
        {
            if (s.Scene.Length > 0)
                return "сцена «" + s.Scene + "»" + (StoryScenes.Playing == s.Scene ? " — іде" : "");
            // Every line's wait together with where it leads — a waiting stage's own
            // Next is empty, since the lines answer for it all at once.
            var sb = new StringBuilder();
            if (s.Ways.Count > 0)
            {
                sb.Append("один зі шляхів:");
                foreach (StageDef w in s.Ways)
                    sb.Append("\n      ").Append(w.Id).Append(" — ").Append(w.Goal).Append(": ")
                      .Append(Waits(p, w)).Append(" → ").Append(w.Next);
                return sb.ToString();
            }
            if (s.OnName.Length > 0)
                sb.Append("подія «").Append(s.OnName).Append(s.OnArgs.Length > 0 ? " " + s.OnArgs : "").Append("»");
            if (s.Wait != null && s.Wait.Count > 0)
            {
                if (sb.Length > 0) sb.Append(" і ");
                for (int i = 0; i < s.Wait.Count; i++)
                    sb.Append(i > 0 ? ", " : "").Append(s.Wait[i].Test(p) ? "✓ " : "✗ ").Append(s.Wait[i].Text);
            }
            return sb.Length > 0 ? sb.ToString() : "нічого — одразу далі";
        }

        // ---- reading ---------------------------------------------------

        // A load that throws is tried again after half a minute.
        internal static void Load()
        {
            // After a failed load this waits until _loadAgain; after one that worked it does
            // nothing until Reload is called.
            if (_loaded || Time.time < _loadAgain) return;
            try { Reload(); }
            catch { _loaded = false; _loadAgain = Time.time + 30f; throw; }
        }
        internal static void Reload()
        {
            // Set first, so that Find, called from within parsing and checking, does not start a
            // second load.
            _loaded = true;
            StoryTrackConds.Register();
            StorySaga.Reload();
            Quests.Clear();
            Errors.Clear();

            foreach (var kv in StoryFiles.All("quests", Folder, Blueprint.On)) Parse(kv.Key, kv.Value);
            // Validate runs only after every file is read, since first: and next: are looked up
            // within the same quest.
            foreach (QuestDef q in Quests) Validate(q);
            StoryScenes.Load();                // names must resolve before they do anything
            foreach (QuestDef q in Quests) ValidateRefs(q);
            foreach (string e in Errors) Story.Log("quests: " + e);
            Story.Log("quests: " + Quests.Count + " loaded"
                      + (Errors.Count > 0 ? ", " + Errors.Count + " problems" : ""));

            // Subscribe to exactly the events stages wait for — never "*", which is
            // every kill and loot on a server.
            _wanted.Clear();
            _wanted.Add("scene_done");
            foreach (QuestDef q in Quests)
                foreach (StageDef s in q.Stages)
                {
                    if (s.OnName.Length > 0) _wanted.Add(s.OnName);
                    foreach (StageDef w in s.Ways) if (w.OnName.Length > 0) _wanted.Add(w.OnName);
                }
            // Called on every reload, so StoryBus must take a second call for the same listener
            // without hearing each event twice.
            StoryBus.Listen("story", Hear);

            Version++;
            ReadCount++;
        }

        // Each file is its own:
        //   [quest ravens]
        //   name:  Two ravens
        //
        //   [stage find]
        //   goal:  Find the stone.
        //   wait:  <conditions>
        //   scene: <scene>
        //   start: <action>; <action>
        //   done:  <action>
        //   next:  <stage>
        //
        //   [way left]            (a way under the stage above)
        private static void Parse(string file, string text)
        {
            QuestDef q = null;
            StageDef s = null;
            StageDef w = null;             // a way under the stage above
            foreach (KeyValuePair<int, string> kv in StoryFiles.Lines(text))
            {
                string l = kv.Value;
                string at = file + ":" + kv.Key + ": ";
                // A header resets what comes after it: a quest header clears stage and way, a
                // stage header clears way.
                if (l.StartsWith("[") && l.EndsWith("]"))
                {
                    string[] h = l.Substring(1, l.Length - 2).Trim().Split(
                        new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (h.Length == 2 && h[0] == "quest" && Story.GoodName(h[1]))
                    {
                        // One quest per name — two blocks with one name would both run.
                        if (Find0(h[1]) != null)
                        {
                            // A duplicate quest sets q to null, so the lines after it report
                            // errors until the next quest header.
                            Errors.Add(at + "квест «" + h[1] + "» уже є — цей пропущено");
                            q = null;
                            s = null;
                        }
                        else { q = new QuestDef { Id = h[1], From = file }; Quests.Add(q); s = null; w = null; }
                    }
                    else if (h.Length == 2 && h[0] == "stage" && q != null && Story.GoodName(h[1]))
                    {
                        // A stage name used twice is reported but still added; Stage() finds the
                        // first of the two.
                        if (q.Stage(h[1]) != null) Errors.Add(at + "етап «" + h[1] + "» двічі");
                        s = new StageDef { Id = h[1] };
                        q.Stages.Add(s);
                        w = null;
                    }
                    else if (h.Length == 2 && h[0] == "way" && s != null && Story.GoodName(h[1]))
                    {
                        foreach (StageDef old in s.Ways)
                            if (old.Id == h[1]) Errors.Add(at + "шлях «" + h[1] + "» двічі");
                        w = new StageDef { Id = h[1] };
                        s.Ways.Add(w);
                    }
                    else Errors.Add(at + "не розумію «" + l + "»");
                    continue;
                }

                int colon = l.IndexOf(':');
                // Only the first colon splits the line, so a value may itself contain colons.
                if (colon <= 0 || q == null) { Errors.Add(at + "рядок поза квестом або без «:»"); continue; }
                string key = l.Substring(0, colon).Trim().ToLowerInvariant();
                string val = l.Substring(colon + 1).Trim();

                // Lines that come before any stage header belong to the quest.
                if (s == null)
                {
                    switch (key)
                    {
                        case "name":   q.Name   = val; break;
                        case "starts": q.StartsText = val; q.Starts = Conds(val, at); break;
                        case "first":  q.First  = val; break;
                        case "chapter": q.Chapter = val; break;
                        case "owner":
                            if (val == "server") q.Server = true;
                            else Errors.Add(at + "owner: server");
                            break;
                        case "who":    q.Who = Conds(val, at); break;
                        case "fork":
                        {
                            // The last arrow is the split point, so the conditions may contain
                            // arrows of their own.
                            int qm = val.LastIndexOf("->");
                            if (qm < 0) { Errors.Add(at + "fork: <умови> -> <етап>"); break; }
                            q.Forks.Add(new Fork { Text = val,
                                When = Conds(val.Substring(0, qm), at), To = val.Substring(qm + 2).Trim() }); break; }
                        case "nudge":
                        {
                            string[] nt = val.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // A nudge needs exactly a scene and a positive number of minutes.
                            int need = nt.Length == 2 ? Errands.I(nt[1], -1) : -1;
                            if (need <= 0) Errors.Add(at + "nudge: <сцена> <хвилин>");
                            else { q.NudgeScene = nt[0]; q.NudgeMinutes = need; }
                            break;
                        }
                        default:       Errors.Add(at + "невідоме поле квесту «" + key + "»"); break;
                    }
                }
                else if (w != null && key != "goal" && key != "mark" && key != "wait" && key != "on" && key != "done" && key != "next" && key != "saga")
                    Errors.Add(at + "у шляху лише goal, mark, wait, on, done, next, saga — «" + key + "» тут ні до чого");
                else
                {
                    switch (key)
                    {
                        case "goal":  (w ?? s).Goal = val; break;
                        case "saga":  (w ?? s).Saga = val; break;
                        // A choice name without dots keeps the flag chose.choice.way to exactly
                        // three parts.
                        case "choice": if (Story.GoodName(val) && val.IndexOf('.') < 0) s.Choice = val; else Errors.Add(at + "choice: назва без крапок і пробілів"); break;
                        case "wait":  (w ?? s).WaitText = val; (w ?? s).Wait = Conds(val, at); break;
                        case "on":
                        {
                            int sp = val.IndexOf(' ');
                            (w ?? s).OnName = (sp < 0 ? val : val.Substring(0, sp)).ToLowerInvariant();
                            (w ?? s).OnArgs = sp < 0 ? "" : val.Substring(sp + 1).Trim();
                            break;
                        }
                        case "scene": (w ?? s).Scene = val; break;
                        case "mark":
                        {
                            string[] mt = val.Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                            if (mt.Length == 0) { Errors.Add(at + "mark: <місце> [радіус] <напис>"); break; }
                            (w ?? s).MarkAt = mt[0];
                            // A second word that is a positive whole number is the radius;
                            // otherwise it starts the label. For example, "altar 20 The stone"
                            // gives radius 20 and label "The stone", while "altar The stone" gives
                            // radius 0 and label "The stone".
                            int r = mt.Length > 1 ? Errands.I(mt[1], -1) : -1;
                            (w ?? s).MarkRadius = r > 0 ? r : 0f;
                            (w ?? s).MarkLabel = r > 0
                                ? (mt.Length > 2 ? mt[2] : "")
                                : (mt.Length > 1 ? val.Substring(val.IndexOf(mt[1], mt[0].Length)) : "");
                            break;
                        }
                        case "next":  (w ?? s).Next  = val; break;
                        case "call":  (w ?? s).Call  = val; break;
                        case "start": Actions(val, (w ?? s).Start, at); break;
                        case "done":  Actions(val, (w ?? s).Done, at); break;
                        case "fork":
                        {
                            int qm = val.LastIndexOf("->");
                            if (qm < 0) { Errors.Add(at + "fork: <умови> -> <етап>"); break; }
                            (w ?? s).Forks.Add(new Fork { Text = val,
                                When = Conds(val.Substring(0, qm), at), To = val.Substring(qm + 2).Trim() });
                            break;
                        }
                        default:      Errors.Add(at + "невідоме поле етапу «" + key + "»"); break;
                    }
                }
            }
        }

        private static QuestDef Find0(string id)
        {
            foreach (QuestDef q in Quests) if (q.Id == id) return q;
            return null;
        }

        private static List<Cond> Conds(string val, string at)
        {
            var problems = new List<string>();
            List<Cond> conds = StoryCond.Parse(val, problems);
            foreach (string pr in problems) Errors.Add(at + pr);
            return conds;
        }

        private static void Actions(string val, List<string> into, string at)
        {
            foreach (string a in val.Split(';'))
            {
                string act = a.Trim();
                if (act.Length == 0) continue;
                string problem = StoryActions.Check(act);
                if (problem != null) Errors.Add(at + problem);
                // An action that fails Check is still kept, and reports its problem again when it
                // runs.
                into.Add(act);
            }
        }

        private static void Validate(QuestDef q)
        {
            string n = q.From + " [" + q.Id + "]: ";
            if (q.Stages.Count == 0) { Errors.Add(n + "жодного етапу"); return; }
            // With no first:, the quest starts on the stage written first.
            if (q.First.Length == 0) q.First = q.Stages[0].Id;
            if (q.Stage(q.First) == null) Errors.Add(n + "first: нема етапу «" + q.First + "»");
            foreach (Fork f in q.Forks)
                if (f.To != "end" && q.Stage(f.To) == null) Errors.Add(n + "fork — нема етапу «" + f.To + "»");
            if (q.Server && q.NudgeScene.Length > 0) Errors.Add(n + "nudge: лише в особистому квесті");
            for (int i = 0; i < q.Stages.Count; i++)
            {
                StageDef s = q.Stages[i];
                // Without an explicit «next:» a stage falls into the one written after it.
                if (s.Next.Length == 0) s.Next = i + 1 < q.Stages.Count ? q.Stages[i + 1].Id : "end";
                if (s.Next != "end" && q.Stage(s.Next) == null) Errors.Add(n + s.Id + ": next — нема етапу «" + s.Next + "»");
                foreach (Fork f in s.Forks)
                    if (f.To != "end" && q.Stage(f.To) == null) Errors.Add(n + s.Id + ": fork — нема етапу «" + f.To + "»");
                foreach (string a in s.Start) StoryActions.CheckGoto(q, a, n + s.Id + ": ", Errors);
                foreach (string a in s.Done) StoryActions.CheckGoto(q, a, n + s.Id + ": ", Errors);
                if (s.Ways.Count > 0) ValidateWays(q, s, n);
                else if (s.Goal.Length == 0) Errors.Add(n + s.Id + ": без goal (гравець не знатиме, що робити)");
            }
            // Saga lines need a chapter to be written into.
            bool any = false;
            // Any saga line, on a stage or on a way, needs the quest to have a chapter.
            foreach (StageDef s in q.Stages) { any |= s.Saga.Length > 0; foreach (StageDef w in s.Ways) any |= w.Saga.Length > 0; }
            if (any && q.Chapter.Length == 0) Errors.Add(n + "є рядки saga:, а chapter: нема (сага не знатиме, у який розділ їх писати)");
            else if (q.Chapter.Length > 0 && !StorySaga.HasChapter(q.Chapter)) Errors.Add(n + "chapter: нема розділу «" + q.Chapter + "» (assets/story/saga)");
            int asking = 0;
            foreach (StageDef s in q.Stages) if (s.Ways.Count > 0 && s.Choice.Length == 0) asking++;
            // Without a choice: line every way is stored under the quest id, so two such stages
            // would overwrite each other's answer.
            if (asking > 1) Errors.Add(n + "кілька етапів зі шляхами без choice: — назви кожен вибір");
        }

        // ---- references to other files ----------------------------------

        // Needs the scenes read first, since a name here is how they are found.
        private static void ValidateRefs(QuestDef q)
        {
            string n = q.From + " [" + q.Id + "]: ";
            if (q.NudgeScene.Length > 0 && StoryScenes.Find(q.NudgeScene) == null)
                Errors.Add(n + "nudge: нема сцени «" + q.NudgeScene + "»");
            foreach (StageDef s in q.Stages)
            {
                if (s.Scene.Length > 0 && StoryScenes.Find(s.Scene) == null)
                    Errors.Add(n + s.Id + ": нема сцени «" + s.Scene + "» (зіграється одразу, нічого не показавши)");
                // For a stage with ways, only the marks of the ways are checked; the stage's own
                // mark is not.
                foreach (StageDef w in s.Ways.Count > 0 ? (IList<StageDef>)s.Ways : new[] { s })
                {
                    string why = w.MarkAt.Length > 0 ? StoryWhere.Why(w.MarkAt) : null;
                    if (why != null) Errors.Add(n + w.Id + ": mark — " + why);
                }
            }
        }

        // A stage with ways waits only on its ways; each way needs a goal, something
        // to wait for and somewhere to go.
        private static void ValidateWays(QuestDef q, StageDef s, string at)
        {
            at = at + s.Id + ": ";
            if (s.Scene.Length > 0 || s.OnName.Length > 0 || (s.Wait != null && s.Wait.Count > 0))
                Errors.Add(at + "етап зі шляхами чекає лише на шляхи — wait/on/scene перенеси в шлях");
            if (s.Ways.Count > MaxWays) Errors.Add(at + "шляхів більше " + MaxWays);
            foreach (StageDef w in s.Ways)
            {
                // A way with no next: of its own goes where the stage would go.
                if (w.Next.Length == 0) w.Next = s.Next;
                if (w.Next != "end" && q.Stage(w.Next) == null)
                    Errors.Add(at + "шлях " + w.Id + ": next — нема етапу «" + w.Next + "»");
                if (w.Goal.Length == 0) Errors.Add(at + "шлях " + w.Id + ": без goal");
                if (w.OnName.Length == 0 && (w.Wait == null || w.Wait.Count == 0))
                    Errors.Add(at + "шлях " + w.Id + ": без wait/on — його виберуть одразу");
                foreach (string a in w.Done) StoryActions.CheckGoto(q, a, at + "шлях " + w.Id + ": ", Errors);
            }
        }

        // A stage's choice is named by its choice: line, else by the quest.
        internal static string ChoiceOf(QuestDef q, StageDef s) => s.Choice.Length > 0 ? s.Choice : q.Id;

        // ---- shared registration (server list) --------------------------

        private static string KeyOf(QuestDef q) => "q_" + q.Id;

        private static void ReadWorld(QuestDef q)
        {
            string raw = StoryWorld.Text(KeyOf(q));
            // The text is split up only when it has changed since the last read.
            if (raw == q.Raw) return;
            q.Raw = raw;
            string[] w = raw.Split(' ');
            // Only the first word is the stage. For example, "b ! a 1" means on stage b, with
            // actions owed from a, done actions included.
            q.AtNow = raw.Length == 0 || raw == DoneWord ? "" : w[0];
            // «<stage> ! <from> <ran>» — the stage's actions are still owed by some game.
            q.Owed = w.Length >= 4 && w[1] == "!";
            // "-" stands for an empty from, when the owed step was a start.
            q.OwedFrom = q.Owed && w[2] != "-" ? w[2] : "";
            q.OwedRan = q.Owed && w[3] == "1";
            // A pass latched for an earlier stage is dropped once the world has moved on.
            if (q.Latch != q.AtNow) q.Latch = "";
        }

        // A server quest has no "started" state of its own — the stage is the whole
        // of it, and an empty stage reads as idle.
        internal static string State(Player p, QuestDef q)
        {
            if (!q.Server) return Story.Quest(p, q.Id);
            ReadWorld(q);
            return q.Raw.Length == 0 ? "" : q.Raw == DoneWord ? "done" : "active";
        }
        internal static string At(Player p, QuestDef q) { if (!q.Server) return Story.StageOf(p, q.Id); ReadWorld(q); return q.AtNow; }

        // The state of a quest by NAME — one no file declares falls back to the
        // player's own record.
        internal static string StateOf(Player p, string id)
        {
            QuestDef q = Find(id);
            return q != null ? State(p, q) : Story.Quest(p, id);
        }

        // Is the named quest on this stage right now?
        internal static bool IsAt(Player p, string quest, string stage)
        {
            QuestDef q = Find(quest);
            StageDef s = q != null ? StageNow(p, q) : null;
            return s != null && s.Id == stage;
        }

        /// <summary>
        /// A personal quest is always this player's to lead; a server quest only when the who:
        /// conditions hold.
        /// </summary>
        internal static bool Leads(Player p, QuestDef q) => !q.Server || (p != null && StoryCond.All(p, q.Who));

        internal static QuestDef OwnerOf(string scene)
        {
            Load();
            foreach (QuestDef q in Quests)
                if (q.Server) foreach (StageDef s in q.Stages) if (s.Scene == scene) return q;
            return null;
        }

        // ---- the server's stage ------------------------------------------

        private static void ServerStep(Player p, QuestDef q)
        {
            // Only players who meet who: may push a world quest forward.
            if (State(p, q) != "active" || !Leads(p, q)) return;
            string at = At(p, q);

            StageDef s = q.Stage(at);
            if (s == null)
            {
                // A stage name that is not in the file — go back to the start.
                if (Time.time < q.AskUntil) return;
                Note(q.Id + ": нема етапу «" + q.AtNow + "» у файлі — з початку");
                // force is false, so the server takes this only while the world still holds that
                // unknown stage.
                Ask(q, q.AtNow, q.First, false, false);
                return;
            }

            // The stage's actions are still owed by some game — ask for them, and take
            // no step until they have run.
            if (q.Owed)
            {
                if (Time.time >= q.ActAskAt && ZRoutedRpc.instance != null)
                {
                    q.ActAskAt = Time.time + AskAgain;
                    ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcActAsk, q.Id);
                }
                return;
            }

            bool playing = s.Scene.Length > 0 && StoryScenes.Playing == s.Scene;
            // Latched once passed, so a pass seen between asks is not lost.
            if (q.Latch != s.Id && !playing && Passed(p, s)) q.Latch = s.Id;

            if (Time.time < q.AskUntil) return;
            if (!playing)
            {
                // Quest-wide forks are read on every stage except the one they lead to, so they do
                // not send the quest to the stage it is already on.
                foreach (Fork f in q.Forks)
                    if (f.To != s.Id && StoryCond.All(p, f.When))
                        { Ask(q, s.Id, f.To, false, false); return; }
                foreach (Fork f in s.Forks)
                    if (StoryCond.All(p, f.When))
                        { Ask(q, s.Id, f.To, false, false); return; }
            }
            // A stage with ways moves only through a way; the first way in file order that has
            // passed wins.
            if (s.Ways.Count > 0)
            {
                foreach (StageDef way in s.Ways)
                    if (Passed(p, way)) { Choose(p, ChoiceOf(q, s), way.Id); Ask(q, s.Id, way.Next, true, false); return; }
                return;
            }
            // Leaving a stage by next: runs its done actions; leaving by a fork does not.
            if (q.Latch == s.Id) { Ask(q, s.Id, s.Next, true, false); return; }
            if (s.Scene.Length > 0 && !playing) StoryScenes.TryPlay(s.Scene);
        }

        private static void StartOnServer(QuestDef q) => Ask(q, "", q.First, false, false);

        // Asks the server to move a world quest from one stage to another.
        private static void Ask(QuestDef q, string from, string to, bool ranDone, bool force)
        {
            // Set even when there is no RPC, so a quest is not asked about on every pass.
            q.AskUntil = Time.time + AskAgain;
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(q.Id);
            pkg.Write(from);          // the stage the world thinks the quest is on
            pkg.Write(to);
            pkg.Write(ranDone);       // run the done actions of the stage left?
            pkg.Write(force);         // skips the checks — taken only from an admin
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcAsk, pkg);
        }
        private static Claim ClaimOf(QuestDef q) { Claim c; if (!_claims.TryGetValue(q.Id, out c)) _claims[q.Id] = c = new Claim(); return c; }

        private static void OnAsk(long sender, ZPackage pkg)
        {
            try { Asked(sender, pkg); }
            catch (Exception e) { Failed("server ask", e); }
        }

        private static void Asked(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string id = pkg.ReadString(), from = pkg.ReadString(), to = pkg.ReadString();
            bool shown = pkg.ReadBool();
            bool force = pkg.ReadBool();
            QuestDef q = Find(id);
            if (q == null || !q.Server) return;
            // Only the quest's own stages are taken — never a step from the network.
            if (force ? !Plugin.IsAdminSender(sender) : (q.Stage(to) == null && to != "end")) return;

            ReadWorld(q);
            // Refused unless the world is still where the sender thinks, with no
            // actions owed.
            if (!force && (q.AtNow != from || (q.Owed && q.Stage(q.AtNow) != null))) return;
            // A start only for a quest not yet begun.
            if (!force && from.Length == 0 && q.Raw.Length > 0) return;
            Claim c = ClaimOf(q);
            // Someone else still has hold of it — let theirs finish.
            if (!force && Time.time < c.Until && c.Holder != sender) return;

            StageDef now = q.Stage(from), nxt = q.Stage(to);
            // Actions are owed when the stage left has done actions being run, or the stage
            // entered has start actions; an end never owes any.
            bool isOwed = to != "end" && ((shown && now != null && now.Done.Count > 0)
                || (nxt != null && nxt.Start.Count > 0));
            {
                string forEach = to == "end" ? DoneWord
                    : isOwed ? to + " ! " + (from.Length > 0 ? from : "-") + " " + (shown ? "1" : "0")
                    : to;
                StoryWorld.SetText(KeyOf(q), forEach);
            }
            // The scene claim is dropped, and the game that asked gets the actions and the first
            // right to the new scene.
            c.Holder = 0; c.Until = 0;
            c.First = sender;
            c.EnteredAt = Time.time;
            c.ActHolder = sender;
            c.ActAt = Time.time;
            Grant(sender, id, from, to, shown);
        }

        // Sends the step to one game, which runs its actions.
        private static void Grant(long to, string id, string from, string stage, bool ranDone)
        {
            var db = new ZPackage();
            db.Write(id); db.Write(from); db.Write(stage); db.Write(ranDone);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, RpcGo, db);
        }

        // Is the holder still on the line? Their peer is gone once they have logged out.
        private static bool HereStill(long peer) =>
            peer == ZDOMan.GetSessionID() || ZNet.instance.GetPeer(peer) != null;

        // The owed actions have run — only while they are still what is owed.
        private static void OnActed(long sender, string id, string stage)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            QuestDef q = Find(id);
            if (q == null || !q.Server) return;
            ReadWorld(q);
            // An acted for a stage that is no longer owed is ignored, so a late answer cannot wipe
            // a later debt.
            if (q.Owed && q.AtNow == stage) StoryWorld.SetText(KeyOf(q), stage);
        }

        // Whose game runs the actions the world still owes? The holder keeps them
        // while it is around and within ActWait; after that the asker gets them.
        private static void OnActAsk(long sender, string id)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            QuestDef q = Find(id);
            if (q == null || !q.Server) return;
            ReadWorld(q);
            if (!q.Owed) return;

            Claim c = ClaimOf(q);
            // Someone else still has hold of it, and is around to run it.
            if (c.ActHolder != 0 && Time.time - c.ActAt < ActWait && HereStill(c.ActHolder))
                return;
            c.ActHolder = sender;
            c.ActAt = Time.time;
            Story.Log("track: " + q.Id + ": actions of «" + q.AtNow + "» owed, given to another game");
            Grant(sender, id, q.OwedFrom, q.AtNow, q.OwedRan);
        }

        // A claim on a stage's scene lasts ClaimFor and has to be renewed.
        private static void OnClaim(long sender, string id, string stage)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            QuestDef q = Find(id);
            if (q == null || !q.Server) return;
            ReadWorld(q);
            // No scene is claimed while the stage's actions are still owed.
            if (q.AtNow != stage || q.Owed) return;
            Claim c = ClaimOf(q);
            if (Time.time < c.Until && c.Holder != sender) return;
            // The game that moved the quest onto this stage has the first right to its
            // scene for FirstFor, as long as it is still around.
            if (c.Holder != sender && c.First != 0 && c.First != sender &&
                Time.time - c.EnteredAt < FirstFor && HereStill(c.First)) return;
            c.Holder = sender;
            c.Until = Time.time + ClaimFor;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcClaimed, id);
        }

        private static void OnUnclaim(long sender, string id)
        {
            Claim c;
            if (ZNet.instance != null && ZNet.instance.IsServer()
                && _claims.TryGetValue(id, out c) && c.Holder == sender) { c.Holder = 0; c.Until = 0; }
        }

        private static bool FromServer(long sender) =>
            sender == Plugin.ServerPeerId() || sender == ZDOMan.GetSessionID();

        private static void OnGo(long sender, ZPackage pkg)
        {
            // ZDOMan's own session id counts too, for a server that is also a game.
            if (!FromServer(sender)) return;           // a step is never taken from the network
            string id = pkg.ReadString(), from = pkg.ReadString(), to = pkg.ReadString();
            bool ranDone = pkg.ReadBool();
            if (Player.m_localPlayer == null)          // no player yet — remember it for later
            { _owed.Add(new string[] { id, from, to, ranDone ? "1" : "0" }); return; }
            Went(id, from, to, ranDone);
        }

        // Steps that came while there was no player, run once there is — if the
        // world still owes them.
        private static void RunOwed()
        {
            if (_owed.Count == 0) return;
            List<string[]> todo = new List<string[]>(_owed);
            _owed.Clear();
            foreach (string[] o in todo)
            {
                QuestDef q = Find(o[0]);
                if (q == null) continue;
                ReadWorld(q);
                // A step is run only if the world still owes it for that stage; others have been
                // done elsewhere.
                if (q.Owed && q.AtNow == o[2])
                    Went(o[0], o[1], o[2], o[3] == "1");
            }
        }

        // The step given to this game: run the actions and tell the server they ran.
        private static void Went(string id, string from, string to, bool ranDone)
        {
            Player p = Player.m_localPlayer;
            QuestDef q = Find(id);
            if (q == null || p == null) return;
            // A step has come, so the quest may ask again at once and needs to claim its scene
            // anew.
            q.AskUntil = 0;
            q.ClaimUntil = 0;
            q.Latch = "";

            StageDef was = q.Stage(from);
            // The done actions of the stage left run before the start actions of the new one.
            if (ranDone && was != null) Run(p, q, was.Done);
            if (to == "end") { Note(q.Id + ": пройдено на цьому сервері"); StoryBus.Raise("quest_done", q.Id); return; }
            StageDef now = q.Stage(to);
            if (now == null)
            {
                // An unknown stage must not stay owed forever — report it as run.
                Note(q.Id + ": нема етапу «" + to + "»");
                if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcActed, q.Id, to);
                return;
            }
            Note(q.Id + " → " + now.Id + " (сервер)");
            StoryBus.Raise("stage", q.Id + "." + now.Id);
            Run(p, q, now.Start);
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcActed, q.Id, now.Id);
        }
        private static void OnClaimed(long sender, string id)
        {
            QuestDef q = FromServer(sender) ? Find(id) : null;
            if (q != null) q.ClaimUntil = Time.time + ClaimFor;
        }

        internal static bool Mine(string scene)
        {
            QuestDef q = OwnerOf(scene);
            // A scene no server quest owns always plays; a server quest's scene plays while the
            // claim holds.
            if (q == null || Time.time < q.ClaimUntil) return true;
            // Ask, then let the server decide — the scene waits until we know.
            if (Time.time >= q.ClaimAskedAt && ZRoutedRpc.instance != null)
            {
                q.ClaimAskedAt = Time.time + ClaimAskAgain;
                ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcClaim, q.Id, At(Player.m_localPlayer, q));
            }
            return false;
        }

        private static float _renewAt;
        internal static void Renew(string scene)
        {
            // Calls made more often than this are dropped; _renewAt is shared by all scenes.
            if (Time.time < _renewAt) return;                 // no more often than ClaimRenew
            _renewAt = Time.time + ClaimRenew;
            QuestDef q = OwnerOf(scene);
            if (q != null && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcClaim, q.Id, At(Player.m_localPlayer, q));
        }

        // Lets go of the claim on a scene.
        internal static void Unclaim(string scene)
        {
            QuestDef q = OwnerOf(scene);
            if (q == null) return;
            q.ClaimUntil = 0;
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), RpcUnclaim, q.Id);
        }

        internal static void RegisterRpcs()
        {
            // A new session starts with no holds and no waiting steps left from the last one.
            _claims.Clear();
            _owed.Clear();
            ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RpcGo, OnGo);
            ZRoutedRpc.instance.Register<string, string>(RpcClaim, OnClaim);
            ZRoutedRpc.instance.Register<string>(RpcClaimed, OnClaimed);
            ZRoutedRpc.instance.Register<string>(RpcUnclaim, OnUnclaim);
            ZRoutedRpc.instance.Register<string, string>(RpcActed, OnActed);
            ZRoutedRpc.instance.Register<string>(RpcActAsk, OnActAsk);
        }

        // ---- scene progress ----------------------------------------------

        internal static int Committed(Player p, string scene)
        {
            string key = "scene." + scene;
            // A scene no server quest owns keeps its step with the player; one that a
            // server quest owns keeps it in the world.
            if (OwnerOf(scene) == null) return Story.Var(p, key);
            return StoryWorld.Var(key);
        }

        internal static void Commit(Player p, string scene, int step)
        {
            string key = "scene." + scene;
            if (OwnerOf(scene) == null) { Story.SetVar(p, key, step, true); return; }
            // 0 clears the world's step.
            if (step == 0) StoryWorld.Remove(key); else StoryWorld.SetVar(key, step);
        }

        // ---- definitions -------------------------------------------------

        internal sealed class Fork
        {
            public List<Cond> When;
            public string To = "";
            public string Text = "";
        }

        internal sealed class StageDef
        {
            public string Id = "";
            public string Goal = "";
            public string Scene = "";
            public string Next = "";
            public string OnName = "";
            public string OnArgs = "";
            public string WaitText = "";
            public List<Cond> Wait;
            public string MarkAt = "";
            public float MarkRadius;
            public string MarkLabel = "";
            public string Choice = "";
            public string Saga = "";
            public string Call = "";
            public readonly List<Fork> Forks = new List<Fork>();
            public readonly List<string> Start = new List<string>();
            public readonly List<string> Done = new List<string>();
            public readonly List<StageDef> Ways = new List<StageDef>();
        }

        internal sealed class QuestDef
        {
            public string Id = "";
            public string Name = "";
            public string First = "";
            public string StartsText = "";
            public List<Cond> Starts;
            public string From = "";
            public string Chapter = "";
            public bool Server;
            public List<Cond> Who;
            public string NudgeScene = "";
            public int NudgeMinutes;
            public readonly List<Fork> Forks = new List<Fork>();
            public readonly List<StageDef> Stages = new List<StageDef>();

            // What the world holds for a server quest, as last read.
            public string Raw;
            public string AtNow = "";
            public bool Owed;
            public string OwedFrom = "";
            public bool OwedRan;
            /// <summary>
            /// The id of the stage seen passed and not yet reported; "" when there is none.
            /// </summary>
            public string Latch = "";
            /// <summary>
            /// Time before which this quest sends no step to the server.
            /// </summary>
            public float AskUntil;
            /// <summary>
            /// Time until which this game holds the scene claim it was granted.
            /// </summary>
            public float ClaimUntil;
            public float ClaimAskedAt;
            public float ActAskAt;

            internal StageDef Stage(string id)
            {
                foreach (StageDef s in Stages)
                    if (s.Id == id) return s;
                return null;
            }
        }

        /// <summary>
        /// Server-side hold on one world quest; a holder or first of 0 means nobody.
        /// </summary>
        private sealed class Claim
        {
            /// <summary>
            /// The game holding the scene claim, valid until Until.
            /// </summary>
            public long Holder;
            /// <summary>
            /// The game that made the last step, with a first right to the scene for FirstFor after
            /// EnteredAt.
            /// </summary>
            public long First;
            /// <summary>
            /// The game given the owed actions at ActAt.
            /// </summary>
            public long ActHolder;
            public float Until;
            public float EnteredAt;
            public float ActAt;
        }
    }
}
