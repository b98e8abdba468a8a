/*
 * Reads scene files into SceneDefs whose lines become Steps, each matched to a StepKind or one of
 * its StepVerbs, and plays one scene at a time for the local player. TryPlay decides whether a
 * scene may start, resumes one another player left, or quietly finishes one begun earlier; Play
 * sets the shared run state (_now, _at, _waitFor, _limit, _cast) and calls Next. Tick then runs
 * each frame: it stops or hands off the scene on death, a hit, a foe or walking off, cuts off late
 * steps and advances once a step stops waiting. Stop and Done end a run through Release. Bird
 * actions are applied here and also sent by routed RPC to mirror birds in other games, and camera
 * steps search for lens spots clear of walls and people.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // ───────────────────── SCENES ─────────────────────
    // A story scene is a chain of steps read from scenes/*.txt:
    //
    //   [scene id]
    //   needs: <conditions>     what must hold before it may run
    //   place: <place>          where it runs; the player must be within FarStop
    //   check: <text>           what the scene does (for its testers)
    //   test:  <text>           how a save is tested for it (may repeat)
    //   guard: <m>|off          how close a foe may come
    //   roams: yes              the player may walk away from its place
    //   alone: yes              stand-ins of the cast are hidden while it runs
    //   <step>                  one per line; "if <conditions>: <step>" runs it
    //                           only when the conditions hold
    //
    // Steps: wait, until, msg, watchers, say, sub, bars, camera, fade, player,
    // prop, weather, thor, shake, bolt, do, drop, door, bird, npc (see Builtin).
    // While a scene runs it holds the player, its cast and the camera; death,
    // a hit, a foe nearby or walking off its place stops it.
    internal static class StoryScenes
    {
        /// <summary>
        /// Name of the routed RPC that carries bird actions. RegisterRpcs registers OnAct under it
        /// and SendAct invokes it, so both ends must use the same string.
        /// </summary>
        private const string Rpc = "RavenWatch_StoryAct";
        internal const string FileMoved = "Файл сцени змінився: перечитав його, спробуй ще раз.";
        /// <summary>
        /// Check returns this text when a player line has too few words. It is also returned when a
        /// player verb lacks words, because none of those verbs sets a Usage of its own.
        /// </summary>
        private const string PlayerUsage = "player face <місце|npc.x|bird> · player emote <жест>|stop · player go <місце> <м> [front] [before] [run] [keep] [soft] [nowait] · player back <м> · player stop [с] · player look <місце|bird|npc.x>|forward · player gait <хода>|none · player pace walk|jog|run · player arrive [місце] [м] · player clip <кліп>|none [nowait] · player mark <мітка> [с]";

        // ───────────────────── FILES ─────────────────────
        internal static string Folder
        {
            // The scenes subfolder of the quest folder. FileText, SaveFile and Reload all hand it
            // to StoryFiles, so reading and saving use the same place.
            get { return Path.Combine(StoryQuests.Folder, "scenes"); }
        }

        /// <summary>
        /// Every parsed scene, in the order the files list them. Reload clears and refills it.
        /// Parse skips a second scene with an id already here, so ids are unique.
        /// </summary>
        internal static readonly List<SceneDef> Scenes = new List<SceneDef>();
        /// <summary>
        /// Problems found by Parse and CheckPlaces, each prefixed with file and line. Cleared at
        /// the start of each Reload and written to the log at its end.
        /// </summary>
        internal static readonly List<string> Errors = new List<string>();
        /// <summary>
        /// Rolling log kept by Track: timestamped lines, trimmed to the last 60 by dropping the
        /// oldest.
        /// </summary>
        internal static readonly List<string> Recent = new List<string>();

        // how often a scene that was stopped may be tried again
        internal static float Retry = 20f;
        // how far the player may be from a scene's place
        internal static float FarStop = 60f;
        // how far an NPC of the cast, or another player's bird, may be
        internal static float Seen = 100f;
        // one step should not take longer; if it does, on to the next
        internal static float StepMax = 30f;

        /// <summary>
        /// Index of the step now running, or -1 when no scene runs. Play sets it one below the
        /// first step because Next increments it before reading a step.
        /// </summary>
        private static int _at = -1;

        /// <summary>
        /// Id of the running scene, or an empty string when none runs.
        /// </summary>
        internal static string Playing
        {
            get { return _now != null ? _now.Id : ""; }
        }

        // Where the scene's bird is right now (zero while there is none)
        internal static Vector3 BirdAt
        {
            get
            {
                if (_bird == null) return Vector3.zero;
                return _bird.transform.position;
            }
        }

        // Whether the scene on air has a bird at all
        internal static bool HasBird
        {
            get { return _bird != null; }
        }

        /// <summary>
        /// Value of Senses.HurtByFoeAt when the scene began. Tick counts any later value (by more
        /// than 0.01) as a hit. The -100 start only matters until the first Play overwrites it.
        /// </summary>
        private static float _hurtAt = -100f;

        // by scene — when it was stopped, so it does not start again at once
        private static readonly Dictionary<string, float> _stopped =
            new Dictionary<string, float>();

        // other players' scene birds as this game shows them, by owner
        private static readonly Dictionary<long, StoryBird> _mirrors =
            new Dictionary<long, StoryBird>();

        // how long a scene waits for a missing cast member before it is
        // finished without playing
        internal static float CastWait = 180f;

        // Cleanups modules add for a scene's end. True = the scene was broken off.
        internal static readonly List<Action<bool>> Ends = new List<Action<bool>>();
        // The same cleanups when the scene goes on without this player's own steps
        internal static readonly List<Action<bool>> OwnEnds = new List<Action<bool>>();

        // a foe this close stops a scene
        internal static float FoeStop = 12f;

        // How many times each scene was stopped, and cut off for running too long
        internal static readonly Dictionary<string, int> StopsOf =
            new Dictionary<string, int>();
        /// <summary>
        /// Bumped by Tick each time a step of that scene passes its time limit and is cut off.
        /// CountOf reads it, giving 0 for a scene never cut off.
        /// </summary>
        internal static readonly Dictionary<string, int> LatesOf =
            new Dictionary<string, int>();
        // The reason of the last stop and the line of the last late step
        internal static readonly Dictionary<string, string> LastStopOf =
            new Dictionary<string, string>();
        /// <summary>
        /// Holds the Line of the last step cut off, written next to the LatesOf count in Tick.
        /// </summary>
        internal static readonly Dictionary<string, string> LastLateOf =
            new Dictionary<string, string>();
        // Steps that threw while they began
        internal static readonly List<string> Broke = new List<string>();
        // what each step of the running scene came to, by step index
        internal static readonly Dictionary<int, string> Outcomes =
            new Dictionary<int, string>();
        /// <summary>
        /// Index of the step whose end EndStep has already logged. It keeps a step from being
        /// logged twice when Stop and Next both reach EndStep. Next also sets it for a skipped step
        /// so no outcome is logged for it.
        /// </summary>
        private static int _endedAt = -1;

        /// <summary>
        /// Reflection handle on Character's look-yaw field. The player face Setup writes it to turn
        /// the player at once, and that Setup does nothing when the field is not found (null).
        /// </summary>
        private static readonly FieldInfo FLookYaw = AccessTools.Field(typeof(Character), "m_lookYaw");
        /// <summary>
        /// Seconds over which a scene gesture fades out when a clip ends, a scene ends or the
        /// player is handed off. At 0 or below, Release stops the emote outright instead.
        /// </summary>
        internal static float PoseFade = 0.4f;
        /// <summary>
        /// The last 40 notes of things in a scene that did not go as written. Note adds each one,
        /// prefixed with the scene id and the current step line, and drops the oldest past 40.
        /// </summary>
        internal static readonly List<string> Amiss = new List<string>();
        /// <summary>
        /// Count of every Note ever made. It keeps growing after Amiss starts dropping old entries,
        /// so it shows how many were lost.
        /// </summary>
        internal static int AmissSaid;

        // ──────────────────── SCENE RUN ────────────────────
        private static bool _loaded;
        /// <summary>
        /// The running scene, or null. Most fields below mean something only while it is set; Stop
        /// and Done clear it before releasing anything.
        /// </summary>
        private static SceneDef _now;
        /// <summary>
        /// Time.time when the current step began. Tick measures the StepMax cut-off from it, and
        /// EndStep the step's logged duration.
        /// </summary>
        private static float _stepAt;
        /// <summary>
        /// Deadline of a running until step: its start plus UntilSec. Busy compares against it.
        /// </summary>
        private static float _until;
        /// <summary>
        /// Absolute time until which a step without its own Busy counts as busy (set by Hold). Next
        /// and SetUp reset it to 0, so a step that never calls Hold does not wait.
        /// </summary>
        private static float _waitFor;
        /// <summary>
        /// Player position when the scene started. A scene without roams: yes stops once the player
        /// is more than FarStop from here.
        /// </summary>
        private static Vector3 _anchor;
        /// <summary>
        /// This game's own scene bird. Act replaces it with whatever Apply returns, which is null
        /// after leave, gone, vanish or free.
        /// </summary>
        private static StoryBird _bird;
        /// <summary>
        /// Key (scene id plus cast name) of the last missing-cast message. TryPlay is called
        /// repeatedly, so this limits the message to once per change and restarts the CastWait
        /// count when the key changes.
        /// </summary>
        private static string _toldMissing;
        /// <summary>
        /// Key of the last needs or fight message, built as "id:reason". A change of reason logs
        /// again; a new scene id also resets _needsSince.
        /// </summary>
        private static string _toldNeeds;
        /// <summary>
        /// When the CastWait count started. TryPlay keeps pushing it forward while the player is
        /// still outside FarStop of the scene's place.
        /// </summary>
        private static float _missingSince;
        /// <summary>
        /// When the current scene started waiting on its needs or a fight. It is used only to log
        /// how long the wait took once it is over.
        /// </summary>
        private static float _needsSince;
        /// <summary>
        /// True only while a bird Begin runs as a Setup through OnSeat. BirdCome then starts the
        /// bird at its seat, so it appears already there instead of flying in.
        /// </summary>
        private static bool _setup;
        /// <summary>
        /// Set while a weather step has weather on. Release reads it to turn the weather off, and
        /// passes _weatherAll along so the off reaches the same audience.
        /// </summary>
        private static bool _weather;
        private static bool _weatherAll;
        /// <summary>
        /// True once the scene goes on without this player's Own steps. Begin, Waiting, SetUp and
        /// EndStep skip Own steps while it is set, and Tick stops checking death, hits and foes.
        /// </summary>
        private static bool _ownOff;
        /// <summary>
        /// One-shot flag from TryPlay to Play for a scene being taken over. Play copies it into
        /// _ownOff and clears it straight away.
        /// </summary>
        private static bool _handing;
        /// <summary>
        /// Whether the scene has a quest owner. If so, a death, hit or foe makes the scene go on
        /// without this player (OwnOff) instead of stopping it.
        /// </summary>
        private static bool _server;
        /// <summary>
        /// When on, each step that has ended waits for Go before the next begins. StepHolds ignores
        /// it while the screen is dark.
        /// </summary>
        internal static bool StepMode;
        /// <summary>
        /// _held: a step has ended and waits for Go; _go: Go was given and Tick should advance.
        /// </summary>
        private static bool _held;
        private static bool _go;
        /// <summary>
        /// Cleared by Stop and Done. While it is true, CameraStep does nothing.
        /// </summary>
        internal static bool Watching;
        /// <summary>
        /// When an npc mark step began. NpcMarkBusy gives a clip MarkComes seconds from here to
        /// show the mark.
        /// </summary>
        private static float _markFrom;
        /// <summary>
        /// Key of the last NoteOnce, so the same message is not repeated. Play resets it when a
        /// scene starts.
        /// </summary>
        private static string _toldOnce;
        /// <summary>
        /// Condition BirdVanishWhen set for removing the bird, and the latest time (now +
        /// HandOverMost) it may wait. HandOver checks both.
        /// </summary>
        private static Func<bool> _birdGoWhen;
        private static float _birdGoBy;
        /// <summary>
        /// True while PreviewCamera runs. TwoSpot and OverShoulder then do not store the sides they
        /// film from into _lines.
        /// </summary>
        private static bool _preview;
        /// <summary>
        /// Set by ShoulderSpot when no clear spot was found. OverShoulder then waits four times
        /// RePick before trying again.
        /// </summary>
        private static bool _noSpot;
        /// <summary>
        /// Next time Tick renews the scene locks on the cast, every LockRenew seconds.
        /// </summary>
        private static float _renewAt;
        /// <summary>
        /// Guards Wire so the NPC hooks are installed only once.
        /// </summary>
        private static bool _wired;
        /// <summary>
        /// Table of step kinds by first word, filled by Builtin and module registrations on first
        /// use of Kinds.
        /// </summary>
        private static Dictionary<string, StepKind> _kinds;

        internal static int At
        {
            get { return _at; }
        }
        internal static SceneDef Current
        {
            get { return _now; }
        }

        /// <summary>
        /// Loads the scene files if they have not been read yet, then searches Scenes linearly.
        /// Returns null when no scene has this id.
        /// </summary>
        internal static SceneDef Find(string id)
        {
            Load();
            foreach (SceneDef s in Scenes)
                if (s.Id == id) return s;
            return null;
        }

        /// <summary>
        /// Called repeatedly for a scene that should run; each call either returns early, finishes
        /// the scene quietly, or calls Play. The checks run in this order: takeover of a scene
        /// another player left, a quiet finish of one already committed, the Retry pause after a
        /// stop, a missing scene, unmet needs, a foe nearby, missing cast, distance, and whether
        /// this player holds the claim. Each wait is logged once per reason through the _told
        /// fields.
        /// </summary>
        internal static void TryPlay(string id)
        {
            Load();
            if (_now != null) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            SceneDef s = Find(id);

            // A scene another player was running and left is taken over here,
            // from the step it had reached
            int resumeAt;
            // Takeover applies only when StoryWatch holds a step to resume from and the scene has
            // a quest owner, so this is a shared scene another player started.
            if (s != null && StoryWatch.Resume(id, out resumeAt) &&
                StoryQuests.OwnerOf(id) != null)
            {
                // If the player cannot take the scene over right now, it returns without a note;
                // the next call tries again.
                if (p.IsDead() || !Near(p, s) || Missing(p, s) != null) return;
                // never earlier than what this player has already committed
                resumeAt = Mathf.Max(resumeAt, StoryQuests.Committed(p, id));
                if (StoryQuests.Mine(id))
                {
                    _handing = true; // the scene goes on without this player's own steps
                    // When Play refuses (teleporting or too far), _handing is cleared so the next
                    // ordinary Play does not start with Own steps off.
                    if (Play(s, resumeAt))
                    {
                        StoryWatch.Resumed();
                        Track("сцену «" + id + "» перейнято з кроку " + (resumeAt + 1));
                        return;
                    }
                    _handing = false;
                }
                return;
            }

            // A scene already begun earlier is finished quietly: its lasting
            // steps from the committed one on are applied
            float when;
            // A committed count above 0 means some lasting step of this scene already ran earlier.
            // Replaying from the start would repeat it, so the rest is applied without playing.
            if (s != null && StoryQuests.Committed(p, id) > 0)
            {
                // For owned scenes the Retry pause and the distance check apply here too, so a
                // quiet finish waits for the same moment a real start would.
                if (StoryQuests.OwnerOf(id) != null && _stopped.TryGetValue(id, out when) &&
                    Time.time - when < Retry) return;
                if (StoryQuests.OwnerOf(id) != null && !Near(p, s)) return;
                // Only the claim holder finishes it, and not while dead. Otherwise it returns and
                // a later call decides.
                if (!p.IsDead() && StoryQuests.Mine(id))
                    Finish(p, s, StoryQuests.Committed(p, id));
                return;
            }

            // Not again right after it was stopped
            if (_stopped.TryGetValue(id, out when) && Time.time - when < Retry) return;

            // A scene id with no scene in the files is announced as done, so whatever waits for
            // scene_done goes on instead of waiting for ever.
            if (s == null)
            {
                Note("сцени «" + id + "» нема у файлах — вважаю зіграною");
                StoryBus.Raise("scene_done", id);
                return;
            }

            string bad;
            // Failing returns the text of the first condition that does not hold, or null, and bad
            // gives detail about it.
            string failing = StoryCond.Failing(p, s.Needs, out bad);
            if (failing != null)
            {
                // The wait time starts only when this scene's wait begins, not each time its
                // reason changes.
                if (_toldNeeds == null || !_toldNeeds.StartsWith(id + ":")) _needsSince = Time.time;
                // The key keeps only what comes before the first colon of bad. A detail after the
                // colon can change from call to call without making a new key, so the wait is not
                // logged again every call.
                string key = id + ":" + failing + ":" +
                    (bad != null && bad.IndexOf(':') > 0 ? bad.Substring(0, bad.IndexOf(':')) : bad);
                if (_toldNeeds != key)
                {
                    _toldNeeds = key;
                    Track("сцена «" + id + "» чекає: " + failing + (bad != null ? " — " + bad : ""));
                    // Shown only if the player used something within the last 5 seconds and
                    // Senses.Pressed holds, so a message appears when the player tried to start
                    // it, not on every check.
                    if (Time.time - LocTouch.UsedAt < 5f && Senses.Pressed(p))
                        RavenMsg.Center(p, Lang.T("Не зараз: поруч ворог."), 1);
                }
                return;
            }

            // Not while a fight is on
            Character foe = FoeNear(p);
            if (foe != null)
            {
                if (_toldNeeds == null || !_toldNeeds.StartsWith(id + ":")) _needsSince = Time.time;
                if (_toldNeeds != (id + ":fight"))
                {
                    _toldNeeds = id + ":fight";
                    Track("сцена «" + id + "» чекає: бій — " + Localization.instance.Localize(foe.m_name) + " поруч");
                }
                return;
            }
            // The wait for this scene is over: it logs how long it lasted and clears the key.
            if (_toldNeeds != null && _toldNeeds.StartsWith(id + ":"))
            {
                _toldNeeds = null;
                Track("сцена «" + id + "» дочекалась за " + (Time.time - _needsSince).ToString("0") + " с");
            }

            // Name of the first cast member not found near the player or held by another player's
            // scene, or null when all are there.
            string who = Missing(p, s);
            if (who != null)
            {
                Vector3 place;
                // While the player is still outside FarStop of the scene's place, the count
                // restarts on each call, so CastWait counts only time spent there.
                if (s.Place.Length > 0 && StoryWhere.Find(s.Place, out place) &&
                    Utils.DistanceXZ(place, p.transform.position) > FarStop)
                    _missingSince = Time.time; // the player is not there yet — the count starts when he is

                // The first call for this missing member only notes it and starts the count; later
                // calls check the time.
                if (_toldMissing != (id + who))
                {
                    _toldMissing = id + who;
                    _missingSince = Time.time;
                    Note("сцена «" + id + "» чекає: «" + who + "» нема поруч або зайнята");
                    return;
                }
                // Not forever: after CastWait the scene is finished without playing
                if (Time.time - _missingSince > CastWait && StoryQuests.Mine(id))
                {
                    _toldMissing = null;
                    Note("«" + who + "» так і не прийшла — сцена без неї");
                    Finish(p, s, 0);
                }
                return;
            }
            // Everyone is present, so the missing-cast key is cleared and a later absence is
            // logged again.
            _toldMissing = null;

            // An owned scene also needs the player within FarStop of its place before it may
            // start.
            if (StoryQuests.OwnerOf(id) != null && !Near(p, s)) return;

            // Only the player that holds the scene's claim plays it
            if (!StoryQuests.Mine(id)) return;

            Play(s);
        }

        /// <summary>
        /// Starts from the first step; see Play(s, from).
        /// </summary>
        internal static bool Play(SceneDef s)
        {
            return Play(s, 0);
        }

        // Whether the player is close enough to the scene's place (or it has none)
        internal static bool Near(Player p, SceneDef s)
        {
            // True when the scene has no place, or when its place cannot be found. An unknown
            // place does not keep a scene from running.
            Vector3 place;
            return s.Place.Length == 0 || !StoryWhere.Find(s.Place, out place) ||
                Utils.DistanceXZ(place, p.transform.position) <= FarStop;
        }

        // A scene finished without playing: its lasting steps from `from` on
        // are applied, and it is committed and announced as done
        private static void Finish(Player p, SceneDef s, int from)
        {
            // Applies each lasting step from `from` on whose condition holds, by calling its
            // Begin; exceptions are logged and the rest go on. opened counts only those that did
            // not throw, for the log line. Non-lasting steps (camera, speech, waits) are skipped
            // because they leave nothing in the world.
            int opened = 0;
            for (int i = Mathf.Max(0, from); i < s.Steps.Count; i++)
            {
                Step st = s.Steps[i];
                StepKind k = st.Kind;
                if (k == null || !k.Lasting || k.Begin == null) continue;
                if (st.If != null && !StoryCond.All(p, st.If)) continue;
                try { k.Begin(p, st); opened++; }
                catch (Exception e) { Story.Log("scene finish: " + e.Message); }
            }
            // Makes the same commit Done makes when a scene ends normally, then raises scene_done
            // so waiting quests go on.
            StoryQuests.Commit(p, s.Id, 0);
            Note("сцена «" + s.Id + "» дограна тихо (почата раніше; кроків: " + opened + ")");
            StoryBus.Raise("scene_done", s.Id);
        }

        /// <summary>
        /// Looks each cast name up within Seen of the player. Returns the first one with no NPC
        /// there, or whose NPC carries another player's live scene lock.
        /// </summary>
        private static string Missing(Player p, SceneDef s)
        {
            foreach (string who in s.Cast)
            {
                NpcActor a = Actor(who, p.transform.position);
                if (a == null || HeldByOther(a)) return who;
            }
            return null;
        }

        /// <summary>
        /// Starts a scene at step `from`. Returns false, and changes nothing, while the player is
        /// teleporting or is farther than FarStop from the scene's place. Otherwise it stops any
        /// running scene, resets the per-run state, sets up what skipped steps would have left, and
        /// runs the first steps through Next.
        /// </summary>
        internal static bool Play(SceneDef s, int from)
        {
            Player p = Player.m_localPlayer;
            if (p == null || s == null) return false;
            if (p.IsTeleporting())
            {
                Note("сцена «" + s.Id + "» не почалась: гравець ще в порталі");
                return false;
            }
            Vector3 place;
            if (s.Place.Length > 0 && StoryWhere.Find(s.Place, out place) &&
                Utils.DistanceXZ(place, p.transform.position) > FarStop)
            {
                // Keyed per scene, so repeated refusals while the player stays far are noted once.
                // Play only clears _toldOnce after a scene starts.
                NoteOnce(s.Id + ":far", "сцена «" + s.Id + "» не почалась: гравець за " +
                    Mathf.RoundToInt(Utils.DistanceXZ(place, p.transform.position)) + " м від «" + s.Place + "»");
                return false;
            }

            // Only one scene at a time
            if (_now != null) Stop("інша сцена");

            _toldOnce = null;
            _now = s;
            // For example, from 3 in a 10-step scene gives _at 2, and Next moves to step 3. From
            // 20 is clamped to 10, so _at becomes 9 and Next ends the scene at once.
            _at = Mathf.Clamp(from, 0, s.Steps.Count) - 1; // Next moves on to `from`
            _anchor = p.transform.position;
            // Hits from before the scene are ignored; only a later HurtByFoeAt stops it.
            _hurtAt = Senses.HurtByFoeAt;
            Outcomes.Clear();
            _endedAt = -1;
            // A takeover runs without this player's Own steps from its very first step.
            _ownOff = _handing;
            _handing = false;
            // Decides later, in Tick, whether a stop reason ends the scene or only hands this
            // player off.
            _server = StoryQuests.OwnerOf(s.Id) != null;
            StoryWatch.Begin(s);
            // A scene without alone: yes ends any hiding left from an earlier scene.
            if (s.Alone) StoryAlone.Begin(); else StoryAlone.End();
            StoryGait.Turns(p, true);
            StoryAudio.Prepare(s);


            // The effects of the skipped steps are laid down before Next runs the step at `from`.
            if (from > 0) SetUp(p, s, from);
            _go = false;
            _held = false;
            Track("сцена «" + s.Id + "» почалась" +
                (from > 0 ? " з кроку " + (from + 1) : ""));
            // A visit still waiting to speak yields to the scene
            if (Plugin.Waiting)
            {
                Plugin.RunOutVisit();
                Track("сцена «" + s.Id + "»: ворон гри зі словами, яких ніхто не вислухав, відлітає — сцена не чекає");
            }
            // Next can run several steps in this call: every step that neither waits nor holds is
            // passed straight through.
            StoryBus.Raise("scene_start", s.Id);
            Next();
            return true;
        }

        // A scene started from a later step: the state the skipped steps
        // would have set is laid down at once (StepKind.Setup)
        private static void SetUp(Player p, SceneDef s, int from)
        {
            // Ends any scene gesture at once, then runs Setup for each earlier step whose
            // condition holds. Lasting steps are skipped, since their effects were committed as
            // they ran, and so are Own steps when _ownOff is set.
            Gestures.SceneEnd(p, 0f);
            for (int i = 0; i < from && i < s.Steps.Count; i++)
            {
                Step st = s.Steps[i];
                StepKind k = st.Kind;
                if (k == null || k.Setup == null || k.Lasting) continue;
                if (_ownOff && k.Seen == StepSeen.Own) continue;
                if (st.If != null && !StoryCond.All(p, st.If)) continue;
                try { k.Setup(p, st); }
                catch (Exception e) { Story.Log("scene set-up: " + e.Message); }
            }
            // A Setup that calls Hold (prop, camera with wait) must not delay the first real step,
            // so the wait is cleared.
            _waitFor = 0;
        }

        private static void PropStep(Player p, Step st)
        {
            // put and drop take effect at once; the Hold only gives the hand a moment, and drop
            // waits at least 0.6 s or as long as StoryProps.Drop reports.
            if (st.W[1] == "put") { StoryProps.Put(p); Hold(0.5f); return; }
            if (st.W[1] == "drop") { Hold(Mathf.Max(0.6f, StoryProps.Drop(p))); return; }
            if (st.W[1] == "throw")
            {
                Vector3 to;
                bool body;
                // A throw waits as long as StoryProps.Throw reports. body is true when the target
                // is a character, the player or the bird.
                if (!ThrowAt(st.W[2], out to, out body)) { Note("prop throw: нема місця «" + st.W[2] + "» — крок пропущено"); return; }
                Hold(StoryProps.Throw(p, to, body));
                return;
            }
            string why;
            // Any other prop verb is read from word 2 as a request. If it cannot be read or taken,
            // the reason is noted and the step still waits 0.6 s.
            StoryProps.Ask a = StoryProps.Read(st.W, 2, out why);
            if (a != null) why = StoryProps.Take(p, a);
            if (why != null) Note("prop: " + why);
            Hold(0.6f);
        }

        /// <summary>
        /// Breaks off the running scene; does nothing when none runs. The order matters: EndStep
        /// logs while _now is still set, the step reached is saved before _at is reset so the
        /// watchers get it, and _bird is cleared only after the bird has been sent gone. Each
        /// release runs through Let, so one that throws does not keep the others from running.
        /// </summary>
        internal static void Stop(string why)
        {
            if (_now == null) return;
            string id = _now.Id;
            Watching = false;
            EndStep("the scene stopped: " + why);
            // TryPlay reads this time and will not restart the scene until Retry seconds have
            // passed.
            _stopped[id] = Time.time;
            int reached = _at;
            _now = null;
            _at = -1;
            Let("its claim", () => StoryQuests.Unclaim(id));
            Let("its watchers", () => StoryWatch.End(true, reached));
            Let("the bird", () =>
            {
                // A pending hand-over vanishes the bird first. Only a bird still there afterwards
                // is sent gone.
                HandOver(true);
                if (_bird != null) Act("gone", "");
            });
            _bird = null;
            Release(true);
            Count(StopsOf, id);
            LastStopOf[id] = why; // the reason, not only the count
            Track("сцена «" + id + "» перервана: " + why);
            StoryBus.Raise("scene_stop", id);
        }

        /// <summary>
        /// Ends a scene that ran through all its steps: it commits the scene, ends the watchers
        /// without a reached step, frees the bird instead of sending it gone, and releases the rest
        /// gently (broken = false).
        /// </summary>
        private static void Done()
        {
            string id = _now.Id;
            Watching = false;
            _now = null;
            _at = -1;
            StoryQuests.Commit(Player.m_localPlayer, id, 0);
            Let("its watchers", () => StoryWatch.End(false, -1));
            Let("the bird", () =>
            {
                HandOver(true);
                if (_bird != null) Act("free", "");
            });
            _bird = null;
            Release(false);
            Track("сцена «" + id + "» скінчилась");
            StoryBus.Raise("scene_done", id);
        }

        // The scene's own things end — the cast is let go, the camera goes home,
        // a carried thing is put away. broken: the scene was stopped, not finished
        private static void Release(bool broken)
        {
            // Ends what the scene holds of the player and the world, each part through Let. A
            // broken scene resets camera and screen at once; a finished one blends the camera back
            // over 1 s and fades the bars and screen.
            Player p = Player.m_localPlayer;

            // Each on its own, so one that fails does not keep the rest
            Let("its people", FreeCast);
            Let("the thing in his hand", () => StoryProps.Put(p));
            Let("his gesture", () => { if (StoryScenes.PoseFade > 0f) Gestures.SceneEnd(p, StoryScenes.PoseFade); else p.StopEmote(); });
            Let("his walk", StoryWalk.Stop);
            Let("his look", StoryLook.End);
            Let("his turns", () => StoryGait.Turns(p, false));
            Let("the others hidden", StoryAlone.End);
            Let("his gait", () => StoryGait.Set(p, ""));
            if (broken)
            {
                // the camera and the screen come back at once
                Let("the camera", StoryCamera.Reset);
                Let("the screen", StoryScreen.Reset);
            }
            else
            {
                Let("the camera", () => StoryCamera.Off(1f));
                Let("the screen", () => { StoryScreen.Bars(false); StoryScreen.Fade(false, 1f); });
            }
            // The sides of the line each pair was filmed from are forgotten, so the next scene
            // picks its own.
            Let("the line of its shots", _lines.Clear);
            // The weather flags are copied and cleared before the off is played, so even if that
            // call throws, the next scene does not start with them set.
            bool wasWeather = _weather;
            bool all = _weatherAll;
            _weather = _weatherAll = false;
            if (wasWeather) Let("its weather", () => StoryAir.Play("weather off", all));
            // The list is copied first, so a module's end may add to or remove from Ends without
            // breaking the loop.
            foreach (Action<bool> end in new List<Action<bool>>(Ends))
            {
                Action<bool> e = end; // a capture that survives the loop variable
                Let("a module's end", () => e(broken));
            }
        }
        /// <summary>
        /// Runs one part of a release; an exception is logged in full, with the part's name, and
        /// does not reach the caller.
        /// </summary>
        private static void Let(string what, Action give)
        {
            try { give(); }
            catch (Exception e) { Story.Log("scene release: " + what + ": " + e); }
        }

        /// <summary>
        /// Only the foe Senses reports is checked. It must be alive and closer than FoeStop (12 m
        /// by default) to count.
        /// </summary>
        private static Character FoeNear(Player p)
        {
            Character f = Senses.Foe;
            if (f == null || f.IsDead() || Vector3.Distance(f.transform.position, p.transform.position) >= FoeStop) return null;
            return f;
        }

        /// <summary>
        /// Runs every frame while a scene plays. It stops the scene when the player is gone; unless
        /// already handed off, it checks death, a hit and a foe, then the player's distance from
        /// the anchor. It keeps look, bird hand-over, the claim, the watchers and the cast locks
        /// fresh. Then it moves on: after Go in step mode, when the step passes its time limit, or
        /// when the step stops waiting.
        /// </summary>
        internal static void Tick()
        {
            if (_now == null) return;
            Player p = Player.m_localPlayer;
            if (p == null) { Stop("гравця нема"); return; }
            StoryAlone.Tick();
            if (!_ownOff)
            {
                // Death comes first; a hit counts when HurtByFoeAt has moved past its value at the
                // start. The foe check runs only if neither applies.
                string stop = p.IsDead() ? "смерть" : Senses.HurtByFoeAt > _hurtAt + 0.01f ? "удар" : null;
                Character foe = stop == null ? FoeNear(p) : null;
                if (foe != null) stop = "ворог поруч: " + Localization.instance.Localize(foe.m_name);
                if (stop != null)
                {
                    // On a server the scene goes on without this player's own steps
                    if (_server) OwnOff(p, stop); else { Stop(stop); return; }
                }
            }
            // The distance is measured from where the player stood at the start, not from the
            // scene's place.
            if (!_now.Roams && Utils.DistanceXZ(_anchor, p.transform.position) > FarStop)
            {
                Stop("гравець відійшов від місця сцени");
                return;
            }
            if (!_ownOff) StoryLook.Tick(p);
            HandOver(false);
            StoryQuests.Renew(_now.Id);
            StoryWatch.Tick();
            // Locks last LockFor seconds (15) and are renewed every LockRenew (5). If this game
            // stops renewing, each lock runs out within 15 s and SceneWatch lets the NPC go.
            if (_cast.Count > 0 && Time.time >= _renewAt)
            {
                _renewAt = Time.time + LockRenew;
                foreach (NpcActor a in _cast.Values) Lock(a, true);
            }

            // In step mode the scene rests here until Go, then moves to the next step in the same
            // frame.
            if (_held)
            {
                // In step mode the next step comes on the player's Go
                if (!_go) return;
                _go = false;
                _held = false;
                Next();
                return;
            }

            // _at is in range here: Next either leaves a valid step running or ends the scene,
            // which makes _now null.
            Step st = _now.Steps[_at];
            // A step that runs past its limit is cut off and the scene goes on
            if (Time.time > (_limit > 0 ? _limit : _stepAt + Mathf.Max(StepMax, _waitFor - _stepAt + 5f)))
            {
                // Late lets the step's kind end what it started, such as a walk, before the scene
                // moves on.
                if (st.Kind != null && st.Kind.Late != null) st.Kind.Late(st);
                Track("крок «" + st.Line + "» задовгий — далі");
                Count(LatesOf, _now.Id);
                LastLateOf[_now.Id] = st.Line;
                EndStep("CUT OFF at its time limit");
                Next();
                return;
            }
            if (Waiting(p)) return;

            // In step mode the step that just ended waits for Go instead of advancing.
            if (StepHolds) { _held = true; return; }
            Next();
        }

        // The scene goes on without this player's own steps: what it holds of him is given back
        private static void OwnOff(Player p, string why)
        {
            // Gives the player back camera, screen, hand, gesture, walk, look, gait and turns,
            // while the scene keeps running for the others. _ownOff is set first, so from here on
            // Begin, Waiting and EndStep skip Own steps. Gait is set to "none" here, where Release
            // sets an empty gait. Each OwnEnds handler is called with true.
            _ownOff = true;
            Note("сцена «" + _now.Id + "» йде далі без кроків гравця: " + why);
            Let("the camera", StoryCamera.Reset);
            Let("the screen", StoryScreen.Reset);
            Let("the thing in his hand", () => StoryProps.Put(p));
            Let("his gesture", () => Gestures.SceneEnd(p, PoseFade));
            Let("his walk", StoryWalk.Stop);
            Let("his look", StoryLook.End);
            Let("his gait", () => StoryGait.Set(p, "none"));
            Let("his turns", () => StoryGait.Turns(p, false));
            foreach (Action<bool> end in OwnEnds)
            {
                Action<bool> e = end; // a capture that survives the loop variable, like Release's Ends
                Let("a module's own end", () => e(true));
            }
        }

        // True while a step that has ended waits for the player's Go (step mode)
        private static bool StepHolds
        {
            // True in step mode except while StoryScreen.Dark holds; during a dark screen steps
            // run straight on.
            get { return StepMode && !StoryScreen.Dark; }
        }

        // Logs how long the current step took and what came of it, once per step
        private static void EndStep(string how)
        {
            // Logs the current step once: the guard returns when no step is current or when this
            // index was already logged. It asks the step's Done for an outcome unless it is an Own
            // step skipped under _ownOff. An exception there becomes the outcome text instead of
            // escaping. The line reads like "2.5 s: outcome — how" and is also stored in Outcomes
            // by index.
            if (_now == null || _at < 0 || _at >= _now.Steps.Count || _endedAt == _at) return;
            _endedAt = _at;
            Step st = _now.Steps[_at];
            string said = null;
            if (st.Kind != null && st.Kind.Done != null)
            {
                if (!_ownOff || st.Kind.Seen != StepSeen.Own)
                {
                    try { said = st.Kind.Done(Player.m_localPlayer, st); }
                    catch (Exception e)
                    {
                        said = "(what came of it could not be read: " + e.Message + ")";
                        Story.Log("scene step outcome: " + e);
                    }
                }
            }
            string line = F(Time.time - _stepAt) + " s" + (!string.IsNullOrEmpty(said) ? ": " + said : "") + (how != null ? " — " + how : "");
            Outcomes[_at] = line;
            Track("     → " + line);
        }

        // What clip plays on a body when its step ends
        private static string ClipOn(Character c, string clip)
        {
            // Reads the clip our own code plays on the body (BodyAnimator.CodeClip) and how far in
            // it is. The text says whether it is the one asked for, for example "played 1.2 of 3
            // s, loops".
            BodyAnimator b = c != null ? BodyAnimator.Of(c) : null;
            float at = 0f;
            PAnimClip code = b != null ? b.CodeClip(out at) : null;
            if (code == null) return "NO clip of ours on the body now (" + clip + " asked)";
            return (code.Name == clip ? "" : "another clip on it, " + code.Name + " (" + clip + " asked): ") +
                "played " + F(at) + " of " + F(code.Length) + " s" + (code.Loop ? ", loops" : "");
        }

        // Whether the clip's mark was passed when its step ended
        private static string MarkSaid(Character c, string mark)
        {
            // Tells whether the named mark was passed when the step ended, using MarkTime and
            // MarkAhead on the body's front layer.
            if (c == null) return "nobody to read the mark on";
            float at = MarkTime(c, mark);
            if (at < 0f) return "no «mark " + mark + "» on the clip on it";
            return MarkAhead(c, mark) ? "cut off before the mark (" + F(at) + " s into the clip)" : "the mark passed";
        }

        /// <summary>
        /// Adds one to the count for id, starting at 1 when id has none yet.
        /// </summary>
        private static void Count(Dictionary<string, int> d, string id)
        {
            int n;
            d[id] = d.TryGetValue(id, out n) ? n + 1 : 1;
        }

        internal static bool Held
        {
            get { return _held; }
        }
        /// <summary>
        /// The count for id, or 0 when it has never been counted.
        /// </summary>
        internal static int CountOf(Dictionary<string, int> d, string id)
        {
            int n;
            return d.TryGetValue(id, out n) ? n : 0;
        }

        // The player's Go for a scene waiting at one
        internal static void Go()
        {
            // Only takes effect while a step is held in step mode; a Go at any other time is
            // dropped.
            if (_held) _go = true;
        }

        // true while the current step is still doing something: a step with
        // Busy says so itself, others wait out their time
        private static bool Waiting(Player p)
        {
            // A step with its own Busy decides for itself; any other waits until _waitFor. A step
            // with no kind, or an Own step while _ownOff is set, never holds the scene.
            Step st = _now.Steps[_at];
            StepKind k = st.Kind;
            if (k == null || (_ownOff && k.Seen == StepSeen.Own)) return false;
            return k.Busy != null ? k.Busy(p, st) : Time.time < _waitFor;
        }

        /// <summary>
        /// State of the running npc go: where it goes (_walkTo), where it started (_walkFrom), and
        /// how close it must come (_walkNear). _walkBegan, _walkRanAny and _walkWalkFrom let
        /// WalkerShort describe the walk, and _walkSaid is that description for Done.
        /// </summary>
        private static UnityEngine.Vector3 _walkTo;
        private static UnityEngine.Vector3 _walkFrom;
        private static float _walkNear;
        private static float _walkBegan;          // when the walk went out
        private static float _walkWalkFrom;       // how far from the spot it stopped running (<0: not yet)
        private static bool _walkRanAny;
        private static string _walkSaid;

        /// <summary>
        /// The NPC of the running npc go, or null. Walking clears it once the walk ends, and Free
        /// clears it when that NPC is let go.
        /// </summary>
        private static NpcActor _walker;
        /// <summary>
        /// Absolute cut-off time set by the current step, or 0 to use the StepMax rule in Tick.
        /// Next resets it for every step.
        /// </summary>
        private static float _limit;

        // How an 'npc go' ended: the way it went, and whether it stopped short
        // of its spot (HELD — the scene goes on anyway)
        private static void WalkerShort()
        {
            // Describes the finished walk: run or walk, distance and time, how far from the spot
            // it stopped, and where it slowed to a walk. A stop more than 0.3 m beyond _walkNear
            // is marked HELD and counted in StoryWalk.Helds. For example, with _walkNear 1.6,
            // stopping 1.8 m away passes, but 2.0 m is HELD; the scene goes on either way.
            float held = Utils.DistanceXZ(_walker.transform.position, _walkTo);
            _walkSaid = (_walkRanAny ? "ran " : "walked ") +
                F(Utils.DistanceXZ(_walkFrom, _walker.transform.position)) + " m in " +
                F(Time.time - _walkBegan) + " s, stopped " + F(held) + " m off its spot (asked within " + F(_walkNear) + ")" +
                (_walkRanAny && _walkWalkFrom > 0.3f ? "; walked the last " + F(_walkWalkFrom) + " m" : "") +
                (_walker.Owned ? "" : " (its body run by another game)");
            if (held <= _walkNear + 0.3f) return;
            _walkSaid += " — HELD short";
            StoryWalk.Helds++;
            Story.Log("npc go: HELD, " + _walker.Id + " stopped " + held.ToString("0.00") +
                " m from its spot (it was to come within " + _walkNear.ToString("0.00") +
                "): the scene goes on");
        }

        /// <summary>
        /// Busy for npc go. For an NPC this game owns, it is walking while its mind's scene-layer
        /// plan is still Go. For an NPC run by another game, it is walking while farther than
        /// _walkNear + 1 m from the spot. When the walk ends, the outcome is recorded, the NPC is
        /// ordered to stay and _walker is cleared, so later calls return false.
        /// </summary>
        private static bool Walking()
        {
            if (_walker == null) return false;
            Character c = _walker.GetComponent<Character>();
            bool run = c != null && c.IsRunning();

            // Keep what the walk did: whether it ran, and from where it walked
            if (run) _walkRanAny = true;
            else if (_walkRanAny && _walkWalkFrom < 0f) _walkWalkFrom = Utils.DistanceXZ(_walker.transform.position, _walkTo);

            bool going;
            if (_walker.Owned)
            {
                NpcMind.Plan p = _walker.Mind != null ? _walker.Mind.Of(NpcMind.Layer.Scene) : null;
                going = p != null && p.Kind == NpcMind.Task.Go;
            }
            else
            {
                // His body is run by another game: done when he is near.
                going = Utils.DistanceXZ(_walker.transform.position, _walkTo) > _walkNear + 1f;
            }
            if (going) return true;
            WalkerShort();
            _walker.Order("stay", NpcMind.Layer.Scene);
            _walker = null;
            return false;
        }

        /// <summary>
        /// Moves past the current step and begins the next, in a loop. It logs the step that ended,
        /// advances _at, ends the scene past the last step, resets the step timers, skips a step
        /// whose condition fails, and calls Begin. It stops at the first step that waits or holds,
        /// so a chain of instant steps all runs in one call.
        /// </summary>
        private static void Next()
        {
            Player p = Player.m_localPlayer;
            while (_now != null)
            {
                // EndStep does nothing for a step already logged, so reaching it again here after
                // a skip or a cut-off is harmless.
                EndStep(null);
                _at++;
                if (_at >= _now.Steps.Count) { Done(); return; }
                Step st = _now.Steps[_at];
                _stepAt = Time.time;
                _limit = 0f;
                _waitFor = 0f;
                _until = 0f;
                if (st.If != null && !StoryCond.All(p, st.If))
                {
                    Track("  " + (_at + 1) + ". пропущено (умова): " + st.Line);
                    // Marking the skipped step as ended keeps the next pass's EndStep from logging
                    // an outcome for it.
                    _endedAt = _at; // a skipped step has no outcome
                    continue;
                }
                Track("  " + (_at + 1) + ". " + st.Line);
                Begin(p, st);
                // A lasting step is committed as soon as it is done
                if (_now != null && st.Kind != null && st.Kind.Lasting)
                    StoryQuests.Commit(p, _now.Id, _at + 1);
                // A step such as npc go on a missing NPC may call Stop; then there is nothing left
                // to wait for.
                if (_now == null) return; // the step ended the scene
                if (Waiting(p)) return;
                if (StepHolds) return;
            }
        }

        internal static string FileText(string file)
        {
            return StoryFiles.Text("scenes", Folder, Blueprint.On, file);
        }
        // The step's line in the file now, or -1 (then the files are read again)
        internal static int FileLine(Step st, List<string> lines)
        {
            // Num is 1-based, so the file's list index is Num - 1. If the line there no longer
            // matches the step's text, the files are read again and -1 tells the caller the step
            // is stale.
            int i = st.Num - 1;
            if (i >= 0 && i < lines.Count && StoryFiles.Bare(lines[i]) == st.Line) return i;
            Reload();
            return -1;
        }
        internal static string SaveFile(string file, string text)
        {
            string err = StoryFiles.Save("scenes", Folder, file, text);
            // A saved file is read again at once, so Scenes and Errors match what was written.
            if (err == null) Reload();
            return err;
        }

        // The text after the n-th space-separated word of a step line, clean
        private static string Rest(string text, int from)
        {
            // Finds the end of the n-th word by searching for each word after the previous one, so
            // the rest keeps its own inner spacing. Example: "bird say  hi you" from 2 passes
            // "bird" (end 4) and "say" (end 8), and gives "hi you". With n words or fewer it
            // returns an empty string.
            string[] w = text.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length <= from) return "";
            int i = 0, at = 0;
            while (i < from) { at = text.IndexOf(w[i], at) + w[i].Length; i++; }
            return text.Substring(at).Trim();
        }

        private static void Begin(Player p, Step st)
        {
            StepKind k = st.Kind;
            // A step whose first word matched no kind, or that has no Begin, does nothing here. An
            // Own step is skipped once the player is handed off.
            if (k == null || k.Begin == null || (_ownOff && k.Seen == StepSeen.Own)) return;
            try { k.Begin(p, st); }
            catch (Exception e)
            {
                // one step must not lose the scene
                Track("крок «" + st.Line + "» зламався: " + e.Message + " — далі");
                Story.Log("scene step: " + e);
                // Broke keeps every step that threw, for later reading; the scene carries on with
                // the next step.
                Broke.Add("«" + st.Line + "»: " + e.Message);
            }
        }

        // The time of a named mark in the clip on a body's front layer, or -1
        private static float MarkTime(Character p, string name)
        {
            // Looks up the clip named on the body's front layer. A mark is a clip event whose
            // Sound equals the name, and its time T is returned; -1 means no such clip or mark.
            BodyAnimator b = BodyAnimator.Of(p);
            PAnimClip c = b != null ? BodyClips.Find(b.ClipIn(BodyLayer.Front)) : null;
            if (c != null)
                foreach (PAnimEvent e in c.Marks)
                    if (e.Sound == name) return e.T;
            return -1f;
        }

        private static bool MarkAhead(Character p, string name)
        {
            float at = MarkTime(p, name);
            // True only when the mark exists and the front layer has not reached its time yet. A
            // non-negative MarkTime implies the body has a BodyAnimator.
            return at >= 0f && BodyAnimator.Of(p).TimeIn(BodyLayer.Front) < at;
        }

        // npc <who> mark <mark>: waits until the clip on him passes the mark;
        // a clip that has no such mark is given MarkComes seconds to arrive
        private static bool NpcMarkBusy(Player p, string[] w)
        {
            // Past _waitFor the step ends regardless. A missing NPC or body ends it too. With the
            // mark on the clip, it waits until the clip passes it. Without the mark it waits
            // MarkComes seconds (1 by default) for a clip that has it to start, then notes the
            // miss and ends.
            if (Time.time >= _waitFor) return false;
            NpcActor a = Actor(w[1], p.transform.position);
            Character c = a != null ? a.GetComponent<Character>() : null;
            if (c == null) return false;
            if (MarkTime(c, w[3]) >= 0f) return MarkAhead(c, w[3]);
            if (Time.time < _markFrom + MarkComes) return true;
            Note("npc mark: у кліпі на «" + w[1] + "» нема мітки «" + w[3] + "» — крок пропущено");
            return false;
        }
        internal static float MarkComes = 1f;   // how long to wait for a clip's mark to show up

        // A spoken line: shown as a subtitle over a scene camera, and sent to watchers
        internal static void Spoken(string who, string line)
        {
            // Grammar.Fix adapts the line to the local player. The subtitle appears only while a
            // scene camera is active and lasts the speech time plus 0.4 s; watchers get the line
            // either way.
            line = Grammar.Fix(line, Player.m_localPlayer);
            if (StoryCamera.Active)
                StoryScreen.Sub(who, line, RavenSpeech.Seconds(line, RavenSpeech.Pace.Scene) + 0.4f);
            StoryWatch.Line(who, line);
        }

        private static Vector3 Flat(Vector3 v)
        {
            // Drops the height and normalizes. A vector that is close to zero, or that points
            // straight up or down, gives Vector3.forward so LookRotation still has a direction.
            v.y = 0f;
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        private static float F(string s, float def)
        {
            float v;
            // Invariant culture, so "1.5" reads the same whatever the system's locale; an
            // unparsable word gives def.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        private static string F(float v)
        {
            // Up to three decimals with trailing zeros dropped: 1.23456 becomes "1.235" and 2
            // becomes "2".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string V(Vector3 v)
        {
            // Three numbers separated by spaces: the layout PV reads back on the receiving side.
            return F(v.x) + " " + F(v.y) + " " + F(v.z);
        }

        private static Vector3 PV(string[] w, int i)
        {
            // Reads three numbers from w[i] to w[i+2]; each one that does not parse becomes 0. The
            // caller must make sure the array is long enough.
            return new Vector3(F(w[i], 0f), F(w[i + 1], 0f), F(w[i + 2], 0f));
        }

        // The transform a place word follows: the bird, an npc, or the player
        internal static Transform FollowOf(string place)
        {
            // "bird" follows this game's scene bird, "npc.<name>" the cast member of that name,
            // and null or "player" the local player. Any other word gives null, as does a target
            // that is not there.
            Player p = Player.m_localPlayer;
            if (place == "bird")
                return _bird != null ? _bird.transform : null;
            if (place != null && place.StartsWith("npc.") && p != null)
            {
                NpcActor a = Actor(place.Substring(4), p.transform.position);
                return a != null ? a.transform : null;
            }
            if (place == null || place == "player")
                return p != null ? p.transform : null;
            return null;
        }

        private static void NoteOnce(string key, string s)
        {
            // Repeats of the same key right after each other are dropped; any other key, or a new
            // scene, lets it through again.
            if (_toldOnce == key) return;
            _toldOnce = key;
            Note(s);
        }

        // Something in a scene that did not go as written
        internal static void Note(string s)
        {
            // The prefix is built only while a scene runs, and the step line only while _at points
            // at a step.
            AmissSaid++;
            Amiss.Add((_now != null ? "«" + _now.Id + "» " +
                (_at >= 0 && _at < _now.Steps.Count ? (_at + 1) + ". " + _now.Steps[_at].Line + " — " : "") : "") + s);
            if (Amiss.Count > 40) Amiss.RemoveAt(0);
            Track(s);
        }

        internal static void Track(string s)
        {
            // Each line is stamped with the local clock time, trimmed to the last 60, and also
            // handed to StoryQuests.Note.
            Recent.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + s);
            if (Recent.Count > 60) Recent.RemoveAt(0);
            StoryQuests.Note(s);
        }

        // ───────────────────── BIRD ─────────────────────
        // A Begin run as a set-up: the bird is placed, not flown in
        private static Action<Player, Step> OnSeat(Action<Player, Step> begin)
        {
            // Wraps a bird Begin so it runs with _setup set. The finally clears the flag even if
            // the Begin throws, so a later flying entrance is not placed instead.
            return (p, st) =>
            {
                _setup = true;
                try { begin(p, st); }
                finally { _setup = false; }
            };
        }

        private static bool BirdSettling(Player p, Step st)
        {
            // Busy for bird verbs: waits while a bird exists and has not settled yet. With no bird
            // there is nothing to wait for.
            return _bird != null && !_bird.Settled;
        }

        private static string BirdSaid(Player p, Step st)
        {
            // Outcome of a bird step: its state, its distance from the player, and a warning if it
            // has not settled.
            if (_bird == null) return "no bird";
            return StoryBird.StateName(_bird.State) + ", " +
                F(Utils.DistanceXZ(_bird.transform.position, p.transform.position)) + " m from him" +
                (_bird.Settled ? "" : " — NOT settled");
        }

        /// <summary>
        /// The bird step: a Shared kind whose verb is word 1. Each verb sets its own waiting: come,
        /// land and shoulder wait until the bird settles, say waits its speech time, circle a set
        /// time, and over waits until the bird is near. look, leave and gone do not wait.
        /// </summary>
        private static StepKind BirdKind()
        {
            Action<Player, Step> come = BirdCome;
            Action<Player, Step> land = BirdLand;
            Action<Player, Step> look = BirdLook;
            Action<Player, Step> leave = BirdLeave;
            Action<Player, Step> gone = (p, st) =>
            {
                Act("gone", "");
                _bird = null;
            };
            StepKind kind = new StepKind(StepSeen.Shared)
            {
                Min = 1,
                VerbAt = 1,
                Usage = "bird come|land|look|say|circle|over|leave|gone|shoulder …"
            };
            Dictionary<string, StepVerb> verbs = new Dictionary<string, StepVerb>();
            verbs.Add("come", new StepVerb(StepSeen.Shared)
            {
                PlaceAfter = "at",
                Begin = come,
                Setup = OnSeat(come),
                Busy = (p, st) => Array.IndexOf(st.W, "nowait") <= 0 && BirdSettling(p, st),
                Done = BirdSaid
            });
            verbs.Add("land", new StepVerb(StepSeen.Shared) { Min = 1, PlaceAt = 2, Begin = land, Setup = OnSeat(land), Busy = BirdSettling, Done = BirdSaid });
            verbs.Add("shoulder", new StepVerb(StepSeen.Shared) { Begin = BirdShoulder, Busy = BirdSettling, Done = BirdSaid });
            verbs.Add("look", new StepVerb(StepSeen.Shared) { Min = 1, PlaceAt = 2, Begin = look, Setup = OnSeat(look) });
            verbs.Add("say", new StepVerb(StepSeen.Shared)
            {
                Min = 1,
                Begin = (p, st) =>
                {
                    string text = Grammar.Fix(Lang.T(Rest(st.Text, 2)), p);
                    // The step waits as long as RavenSpeech reckons the line takes at scene pace,
                    // so the next step starts after it is said.
                    _waitFor = Time.time + RavenSpeech.Seconds(text, RavenSpeech.Pace.Scene);
                    Act("say", text);
                    Spoken("", text);
                }
            });
            verbs.Add("circle", new StepVerb(StepSeen.Shared)
            {
                Min = 1,
                Begin = (p, st) =>
                {
                    string[] w = st.W;
                    // Words: seconds (30), radius (4.5 m), height (3.5 m); a missing or unparsable
                    // word takes its default. Only radius and height are sent; the seconds are
                    // only how long the step waits.
                    float secs = F(w[2], 30f);
                    float radius = w.Length > 3 ? F(w[3], 4.5f) : 4.5f;
                    float height = w.Length > 4 ? F(w[4], 3.5f) : 3.5f;
                    _waitFor = Time.time + secs;
                    Act("circle", F(radius) + " " + F(height));
                }
            });
            // Has no Begin: it only waits until the bird is within w[2] metres (10 by default) of
            // the player on the ground plane.
            verbs.Add("over", new StepVerb(StepSeen.Shared)
            {
                Busy = (p, st) => _bird != null &&
                    Utils.DistanceXZ(_bird.transform.position, p.transform.position) > (st.W.Length > 2 ? F(st.W[2], 10f) : 10f),
                Done = BirdSaid
            });
            // "up" stands where a place would and is not one, so PlaceWord does not look it up as
            // a place.
            verbs.Add("leave", new StepVerb(StepSeen.Shared) { Min = 1, PlaceAt = 2, PlaceNot = new string[] { "up" }, Begin = leave, Setup = OnSeat(leave) });
            verbs.Add("gone", new StepVerb(StepSeen.Shared) { Begin = gone, Setup = OnSeat(gone) });
            kind.Verbs = verbs;
            return kind;
        }

        // bird come [back] [high] [land <m>] [at <place> [side <m>]] [as hugin|munin] [look <dir>]
        private static void BirdCome(Player p, Step st)
        {
            // Words 2 and 3 are how far behind (60 m) and how high (18 m) the bird starts, taken
            // against the camera's flat forward; a word that is not a number keeps its default.
            // For example, "bird come at rock" gives 60 and 18, because "at" and "rock" do not
            // parse. The seat is a named place with an optional side shift, else a perch about
            // `before` metres ahead (5 by default), else a hover point.
            string[] w = st.W;
            float back = w.Length > 2 ? F(w[2], 60f) : 60f;
            float high = w.Length > 3 ? F(w[3], 18f) : 18f;
            int landAt = Array.IndexOf(w, "land");
            float before = landAt >= 0 && w.Length > landAt + 1 ? F(w[landAt + 1], 5f) : 5f;
            Vector3 fwd = Flat(GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward);
            Vector3 start = p.transform.position - fwd * back + Vector3.up * high;
            int at = Array.IndexOf(w, "at");
            Vector3 seat;
            bool hover = false;
            if (at >= 0 && w.Length > at + 1)
            {
                int side = Array.IndexOf(w, "side");
                if (!StoryWhere.Top(w[at + 1], p.transform.position, side >= 0 && w.Length > side + 1 ? F(w[side + 1], 0f) : 0f, out seat))
                {
                    Note("bird come at: нема місця «" + w[at + 1] + "» — крок пропущено");
                    return;
                }
            }
            else if (!Perch(p, fwd, before, out seat))
                hover = true;
            // no perch found: he hovers in front of the player
            if (hover)
                seat = p.transform.position + fwd * HoverAhead + Vector3.up * 2.2f;
            // In a set-up the bird starts at its seat, so it is there at once instead of flying
            // in.
            if (_setup) start = seat;
            float yaw = Quaternion.LookRotation(Flat(p.transform.position - seat), Vector3.up).eulerAngles.y;
            int asAt = Array.IndexOf(w, "as");
            // -1 leaves the choice to the bird; "as munin" gives 1 and any other word after "as"
            // gives 0.
            int which = asAt >= 0 && w.Length > asAt + 1 ? (w[asAt + 1] == "munin" ? 1 : 0) : -1;
            int lookAt = Array.IndexOf(w, "look");
            // The args are ten words: start x y z, seat x y z, yaw, hover flag, which, look word
            // or "-". Apply and BirdSync read them by these positions.
            Act("come", V(start) + " " + V(seat) + " " + F(yaw) + (hover ? " 1" : " 0") + " " + which + " " +
                (lookAt >= 0 && w.Length > lookAt + 1 ? w[lookAt + 1] : "-"));
            // A hovering bird has no perch to face from, so it is turned toward the player's eyes.
            if (hover)
                Act("look", V(p.GetEyePoint()));
        }

        private static void BirdLand(Player p, Step st)
        {
            Vector3 at;
            // Uses the top of the named place; if it is not found the step only notes it, and
            // land's Busy then waits on whatever bird is there.
            if (!StoryWhere.Top(st.W[2], out at))
            {
                Note("bird land: нема місця «" + st.W[2] + "» — крок пропущено");
                return;
            }
            float yaw = Quaternion.LookRotation(Flat(p.transform.position - at), Vector3.up).eulerAngles.y;
            Act("land", V(at) + " " + F(yaw));
        }

        private static void BirdShoulder(Player p, Step st)
        {
            string[] w = st.W;
            if (_bird == null) return;
            // An explicit hugin or munin picks the shoulder; otherwise it is the bird's own side.
            bool munin = w.Length > 2 ? w[2] == "munin" : _bird.Munin;
            Transform bone = Shoulder.Bone(p, munin);
            // Without the bone the bird lands 1.5 m above the player's feet.
            Vector3 seat = bone != null ? Shoulder.SeatPoint(p, munin, bone) : p.transform.position + Vector3.up * 1.5f;
            Act("land", V(seat) + " " + F(p.transform.eulerAngles.y));
            // Only the local bird follows the shoulder as the player moves; other games receive
            // the single land action.
            if (_bird != null && bone != null)
                _bird.FollowSeat(() => bone != null ? Shoulder.SeatPoint(p, munin, bone) : p.transform.position + Vector3.up * 1.5f,
                    p.transform);
        }

        private static void BirdLook(Player p, Step st)
        {
            if (_bird == null) return;
            Vector3 at;
            // "player" aims at the player's feet position. An unknown place aims just ahead of the
            // bird, so it keeps the way it faces.
            if (st.W[2] == "player")
                at = p.transform.position;
            else if (!StoryWhere.Find(st.W[2], out at))
                at = _bird.transform.position + _bird.transform.forward;
            Act("look", V(at));
        }

        private static void BirdLeave(Player p, Step st)
        {
            Vector3 to;
            // "up" or an unknown place sends it 10 m ahead along its facing, or to the player when
            // there is no bird. _bird is cleared, so later steps see no bird.
            if (st.W[2] == "up" || !StoryWhere.Find(st.W[2], out to))
                to = _bird != null ? _bird.transform.position + _bird.transform.forward * 10f : p.transform.position;
            Act("leave", V(to));
            _bird = null;
        }

        /// <summary>
        /// Drops any pending hand-over, then sends vanish when a bird is there.
        /// </summary>
        internal static void BirdVanish()
        {
            _birdGoWhen = null;
            if (_bird != null)
            {
                Act("vanish", "");
                _bird = null;
            }
        }

        // The bird vanishes once `there` says so, or after HandOverMost seconds
        internal static void BirdVanishWhen(Func<bool> there)
        {
            // Handing over replaces any condition set before. HandOver checks it each Tick and
            // when the scene ends.
            _birdGoWhen = there;
            _birdGoBy = Time.time + HandOverMost;
        }

        /// <summary>
        /// now is true when the scene ends, so a pending hand-over completes at once; otherwise it
        /// waits for the condition or the HandOverMost deadline.
        /// </summary>
        private static void HandOver(bool now)
        {
            if (_birdGoWhen == null) return;
            if (now || Time.time >= _birdGoBy || _birdGoWhen())
                BirdVanish();
        }

        // A bird action: done here and sent to the other players
        private static void Act(string what, string args)
        {
            // Applied locally first. The come args and the last land or circle are kept so
            // BirdSync can rebuild the bird for a player who arrives later; a new come clears the
            // last action. The action then goes to target 0, which ZRoutedRpc sends to everybody.
            _bird = Apply(_bird, what, args, Player.m_localPlayer);
            if (what == "come")
            {
                _birdCome = args;
                _birdLast = "";
                _birdLastArgs = "";
            }
            else if (what == "land" || what == "circle")
            {
                _birdLast = what;
                _birdLastArgs = args;
            }
            SendAct(0L, what, args);
        }

        private static void SendAct(long to, string what, string args)
        {
            // The package holds sender id, sender position, action and args, in the order OnAct
            // reads them. Without a routed RPC instance nothing is sent.
            if (ZRoutedRpc.instance == null) return;
            Player p = Player.m_localPlayer;
            ZPackage pkg = new ZPackage();
            pkg.Write(p != null ? p.GetPlayerID() : 0L);
            pkg.Write(p != null ? p.transform.position : Vector3.zero);
            pkg.Write(what);
            pkg.Write(args);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, Rpc, new object[] { pkg });
        }

        // Tells a newly arrived player where the scene's bird is and what it does
        internal static void BirdSync(long to)
        {
            // Sends a new player a come whose start is the bird's current position. The seat, yaw,
            // hover, which and look words are reused from the stored come, from word 3 on. The
            // last land or circle follows, so the mirror ends where the bird is now.
            if (_bird == null || _birdCome.Length == 0) return;
            string[] w = _birdCome.Split(' ');
            if (w.Length < 7) return;
            SendAct(to, "come", V(_bird.transform.position) + " " + string.Join(" ", w, 3, w.Length - 3));
            if (_birdLast.Length > 0)
                SendAct(to, _birdLast, _birdLastArgs);
        }

        /// <summary>
        /// Applies one action to a bird and returns the bird to keep. A come replaces any bird
        /// there (the old one is sent Gone) and returns null when it has fewer than 7 args. leave,
        /// gone, vanish and free return null so the caller forgets the bird. An unknown action
        /// leaves the bird as it was.
        /// </summary>
        private static StoryBird Apply(StoryBird b, string what, string args, Player owner)
        {
            string[] a = args.Split(' ');
            switch (what)
            {
                case "come":
                    if (b != null) b.Gone();
                    if (a.Length < 7) return null;
                    return StoryBird.Come(PV(a, 0), PV(a, 3), F(a[6], 0f), a.Length > 7 && a[7] == "1",
                        a.Length > 8 ? (int)F(a[8], -1f) : -1, a.Length > 9 ? a[9] : "");
                case "land":
                    if (b != null && a.Length >= 4) b.Land(PV(a, 0), F(a[3], 0f));
                    return b;
                case "look":
                    if (b != null && a.Length >= 3) b.Face(PV(a, 0));
                    return b;
                case "say":
                    if (b != null) b.Say(args);
                    return b;
                case "circle":
                    if (b != null && a.Length >= 2) b.Circle(owner, F(a[0], 4.5f), F(a[1], 3.5f));
                    return b;
                case "leave":
                    if (b != null && a.Length >= 3) b.Leave(PV(a, 0));
                    return null;
                case "gone":
                    if (b != null) b.Gone();
                    return null;
                case "vanish":
                    if (b != null) b.Vanish();
                    return null;
                case "free":
                    if (b != null) b.Release();
                    return null;
                default:
                    return b;
            }
        }

        internal static void RegisterRpcs()
        {
            // ZRoutedRpc.instance must exist when this is called; it is used without a check.
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnAct);
        }

        /// <summary>
        /// Receives another player's bird action. Echoes of this player's own actions are ignored.
        /// Mirrors are kept by the sending player's id, and a new one is made only by a come sent
        /// from within Seen (100 m) of the local player. When Apply returns null the mirror is
        /// dropped, and any exception is logged instead of escaping.
        /// </summary>
        private static void OnAct(long sender, ZPackage pkg)
        {
            try
            {
                long owner = pkg.ReadLong();
                Vector3 where = pkg.ReadVector3();
                string what = pkg.ReadString();
                string args = pkg.ReadString();
                Player p = Player.m_localPlayer;
                if (p == null || owner == p.GetPlayerID()) return;
                StoryBird mirror;
                _mirrors.TryGetValue(owner, out mirror);
                if (mirror == null)
                {
                    // a bird this game does not show yet is only made by "come", and only nearby
                    if (what != "come" || Vector3.Distance(where, p.transform.position) > Seen) return;
                }
                mirror = Apply(mirror, what, args, PerchView.PlayerOf(owner));
                if (mirror != null)
                {
                    mirror.Owner = owner;
                    _mirrors[owner] = mirror;
                }
                else
                    _mirrors.Remove(owner);
            }
            catch (Exception e)
            {
                Story.Log("scene act: " + e.Message);
            }
        }

        // A perch in front of the player: a flat, free spot between PerchMin and
        // PerchMax above the ground that he can see, closest to `before` metres ahead
        private static bool Perch(Player p, Vector3 fwd, float before, out Vector3 seat)
        {
            // Searches a grid in front of the player: 3 to 12 m ahead in 1 m rows, nine columns
            // spreading 0.11 × distance per column, so at 10 m the outer columns sit 4.4 m to each
            // side. Each probe casts down from 8 m above. The score is |ahead − before| + 0.3 ×
            // |column|, so with before 5 a spot 5 m straight ahead scores 0, while 4 m ahead one
            // column over scores 1.3. The lowest score wins.
            seat = Vector3.zero;
            if (ZoneSystem.instance == null) return false;
            Vector3 eye = p.GetEyePoint();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            float best = float.MaxValue;
            for (float ahead = 3f; ahead <= 12f; ahead++)
            {
                for (int off = -4; off <= 4; off++)
                {
                    Vector3 probe = p.transform.position + fwd * ahead + side * (off * ahead * 0.11f);
                    RaycastHit hit;
                    if (!Physics.Raycast(probe + Vector3.up * 8f, Vector3.down, out hit, 14f, RavenMotor.Mask, QueryTriggerInteraction.Ignore)) continue;
                    float height = hit.point.y - ZoneSystem.instance.GetGroundHeight(hit.point);
                    // The spot must stand between PerchMin and PerchMax above the ground beneath
                    // it and slope no more than 35°.
                    if (height < PerchMin || height > PerchMax || Vector3.Angle(hit.normal, Vector3.up) > 35f) continue;
                    if (hit.collider.GetComponentInParent<Character>() != null) continue;
                    Rigidbody body = hit.collider.attachedRigidbody;
                    // Spots on a character or on a rigidbody that physics moves are skipped; a
                    // kinematic one is fine.
                    if (body != null && !body.isKinematic) continue;
                    // The bird needs 3 m of open air above the spot, measured from 0.3 m up so the
                    // surface itself does not count.
                    if (Physics.Raycast(hit.point + Vector3.up * 0.3f, Vector3.up, 3f, RavenMotor.Mask, QueryTriggerInteraction.Ignore)) continue;
                    Vector3 top = hit.point + Vector3.up * 0.25f;
                    RaycastHit block;
                    // The player must see the spot; a hit within 0.5 m of the spot counts as the
                    // perch itself and is allowed.
                    if (Physics.Linecast(eye, top, out block, RavenMotor.Mask, QueryTriggerInteraction.Ignore) &&
                        (block.point - top).magnitude > 0.5f) continue;
                    float score = Mathf.Abs(ahead - before) + Mathf.Abs(off) * 0.3f;
                    if (score < best)
                    {
                        best = score;
                        seat = hit.point;
                    }
                }
            }
            return best < float.MaxValue;
        }

        // ───────────────────── CAMERA ─────────────────────
        private static void CameraStep(Player p, string[] w)
        {
            // Reads the options first (blend 1.5 s, cut for 0, fov 0 meaning "pick by shot", ease,
            // wait), then picks the shot by word 1. With wait, a push, move or orbit holds the
            // step for its length and sets a cut-off 2 s after it. Any shot that is not found is
            // noted and its step skipped.
            if (Watching) return;
            float blend = 1.5f;
            float fov = 0f;
            int blendAt = Array.IndexOf(w, "blend");
            int fovAt = Array.IndexOf(w, "fov");
            int lookAt = Array.IndexOf(w, "look");
            int easeAt = Array.IndexOf(w, "ease");
            if (blendAt >= 0 && w.Length > blendAt + 1) blend = F(w[blendAt + 1], blend);
            // Word 0 is always "camera", so any later "cut" counts.
            if (Array.IndexOf(w, "cut") > 0) blend = 0f;
            if (fovAt >= 0 && w.Length > fovAt + 1) fov = F(w[fovAt + 1], 0f);
            string ease = easeAt >= 0 && w.Length > easeAt + 1 ? w[easeAt + 1] : "both";
            bool wait = Array.IndexOf(w, "wait") > 0;
            if (w[1] == "off")
            {
                StoryCamera.Off(blend);
                return;
            }
            int liveAt = Array.IndexOf(w, "live");
            // Set on every shot except off, so a shot without live resets it to 0. A bare "live"
            // at the end of the line also gives 0; a word after it that is not a number gives 1.
            StoryCamera.Live = liveAt >= 0 && w.Length > liveAt + 1 ? F(w[liveAt + 1], 1f) : 0f;
            if (w[1] == "follow")
            {
                // Num takes a number only when every word from 2 up to it is a number. So "camera
                // follow 0.5 blend 2" sets the side to 0.5 and keeps the defaults for up and back.
                StoryCamera.Shot(Follow(Num(w, 2, FollowSide), Num(w, 3, FollowUp), Num(w, 4, FollowBack), fov), blend);
                return;
            }
            Vector3 fwd = Flat(GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward);
            string lookWord = lookAt >= 0 && w.Length > lookAt + 1 ? w[lookAt + 1] : "player";
            Func<Vector3> look = Looker(p, lookWord, fwd);

            if (w[1] == "on" || w[1] == "shoulder" || w[1] == "two")
            {
                Framing fr = ReadFraming(w);
                Subject a;
                Subject b = null;
                // For shoulder and two both names must be found; for on, only the first.
                if (!Who(p, fr.A, out a) || w[1] != "on" && !Who(p, fr.B, out b))
                {
                    Note("camera " + w[1] + ": нема «" + (a == null ? fr.A : fr.B) + "» — крок пропущено");
                    return;
                }
                Func<Vector3> eye, aim;
                if (w[1] == "on")
                {
                    string size = fr.Size;
                    Subject seen = null;
                    // An explicit look aims at that subject's head when it names one (not the
                    // sky), else at the Looker point. Without look, a non-character or a close
                    // shot aims at the head. Others aim lower: 0.25 m down for medium, 0.6 m for
                    // full and wide.
                    if (lookAt >= 0)
                        aim = lookWord != "sky" && Who(p, lookWord, out seen) ? seen.Head : look;
                    else if (!a.Tall || size == "close")
                        aim = a.Head;
                    else
                        aim = () => a.Head() - Vector3.up * (size == "medium" ? OnMediumDown : OnBodyDown);
                    // The subject and the one looked at are left out of the people who may block
                    // the shot.
                    eye = On(a, fr, aim, Cast(a, seen));
                    // With no fov asked, each size has its own: close 38, medium 42, full 48, wide
                    // 58.
                    if (fov < 1f)
                        fov = size == "close" ? FaceFov : size == "full" ? OnFullFov : size == "wide" ? OnWideFov : OnMediumFov;
                }
                else if (w[1] == "shoulder")
                {
                    eye = OverShoulder(a.Head, b.Head, fr.A, fr.B, fr.Side, Cast(a, b));
                    aim = b.Head;
                }
                else
                {
                    // Two heads more than TwoFar (7 m) apart get a note. The aim is their
                    // midpoint, 0.3 m lower if either is a character.
                    bool tall = a.Tall || b.Tall;
                    float apart = Vector3.Distance(a.Head(), b.Head());
                    if (apart > TwoFar)
                        Note("camera two: між ними " + apart.ToString("0", CultureInfo.InvariantCulture) + " м — кадр двох для розмови зблизька; зведи їх, або camera on <хто> wide");
                    aim = () => (a.Head() + b.Head()) * 0.5f - Vector3.up * (tall ? TwoDown : 0f);
                    // The two-shot lens is picked once from where they stand and then stays put;
                    // only the aim follows them.
                    eye = Fixed(TwoSpot(a.Head(), b.Head(), aim(), fr.A, fr.B, fr.Side, Cast(a, b)));
                    if (fov < 1f) fov = TwoFov;
                }
                // With push, the lens moves toward the aim over PushS seconds; with wait as well,
                // the step holds that long and is cut off 2 s later.
                StoryCamera.Shot(Push(eye, aim, fr.PushM, fr.PushS), aim, blend, fov);
                if (wait && fr.PushM != 0f)
                {
                    Hold(fr.PushS);
                    _limit = Time.time + fr.PushS + 2f;
                }
                return;
            }

            if (w[1] == "shot" || w[1] == "move")
            {
                StoryCamera.Pose first;
                if (w.Length < 3 || !StoryShots.Find(w[2], out first))
                {
                    Note("camera " + w[1] + ": нема кадру «" + (w.Length > 2 ? w[2] : "") + "» — крок пропущено");
                    return;
                }
                if (fov > 1f) first.Fov = fov;
                // A shot or move keeps its stored aim unless look is given.
                Func<Vector3> held = lookAt >= 0 ? look : null;
                // Shots named from "player." are pushed clear of obstacles (ClearOf) on every
                // frame they are shown.
                bool clear = w[2].StartsWith("player.");
                if (w[1] == "shot")
                {
                    StoryCamera.Shot(clear ? Clearing(StoryShots.Still(first, held)) : StoryShots.Still(first, held), blend);
                    return;
                }
                StoryCamera.Pose last;
                if (w.Length < 5 || !StoryShots.Find(w[3], out last))
                {
                    Note("camera move: нема кадру «" + (w.Length > 3 ? w[3] : "") + "» — крок пропущено");
                    return;
                }
                // A move needs two shot names and a time, 3 s when that word is not a number.
                float secs = F(w[4], 3f);
                if (fov > 1f) last.Fov = fov;
                StoryCamera.Shot(clear ? Clearing(StoryShots.Move(first, last, secs, ease, held)) : StoryShots.Move(first, last, secs, ease, held), blend);
                if (wait)
                {
                    Hold(secs);
                    _limit = Time.time + secs + 2f;
                }
                return;
            }

            if (w[1] == "orbit")
            {
                if (w.Length < 7)
                {
                    Note("camera orbit <що> <радіус> <висота> <градусів> <секунд> — мало слів");
                    return;
                }
                // The words after orbit are the centre, radius (4 m), height (2 m), degrees (90)
                // and seconds (6).
                Func<Vector3> centre = Looker(p, w[2], fwd);
                float secs = F(w[6], 6f);
                StoryCamera.Shot(Clearing(StoryShots.Orbit(centre, F(w[3], 4f), F(w[4], 2f), F(w[5], 90f), secs, ease, fov)), blend);
                if (wait)
                {
                    Hold(secs);
                    _limit = Time.time + secs + 2f;
                }
                return;
            }

            Func<Vector3> lens;
            if (w[1] == "behind")
            {
                // Looking at the player, behind is a fixed point 6 m back and 3 m up. Looking
                // elsewhere, it films over the player's shoulder toward that point, with no line
                // of action kept.
                lens = lookWord == "player"
                    ? Fixed(p.transform.position - fwd * 6f + Vector3.up * 3f)
                    : OverShoulder(Looker(p, "player", fwd), look, null, null, 0, new Character[] { p });
            }
            else if (w[1] == "over")
            {
                // A fixed view 3 m behind and 14 m above the player.
                lens = Fixed(p.transform.position - fwd * 3f + Vector3.up * 14f);
            }
            else if (w[1] == "face")
            {
                // An asked angle is tried first and then the usual face angles; word 3 sets the
                // distance (FaceDist 1.15 m). With no clear spot, the lens goes FaceOver above the
                // head and a note is made.
                float angle = Num(w, 2, float.NaN);
                Vector3 spot;
                if (!RoundSpot(p.GetHeadPoint(), Flat(p.transform.forward), float.IsNaN(angle) ? FaceAngles : First(angle, FaceAngles),
                        Num(w, 3, FaceDist), FaceUp, null, out spot, false, new Character[] { p }))
                    Note("camera face: довкола голови тісно — кадр згори");
                lens = Fixed(spot);
                if (fov < 1f) fov = FaceFov;
            }
            else
            {
                Vector3 place;
                if (!StoryWhere.Find(w[1], out place))
                {
                    Note("camera: нема місця «" + w[1] + "» — крок пропущено");
                    return;
                }
                // Any other word names a place, filmed from 1.6 m above it.
                lens = Fixed(place + Vector3.up * 1.6f);
            }
            StoryCamera.Shot(lens, look, blend, fov);
        }

        // Shows a camera line at once, without waiting and without keeping its lines
        internal static void PreviewCamera(string line)
        {
            // Runs a camera line at once outside any scene. Removing "wait" keeps it from holding
            // a step, and _preview keeps TwoSpot and OverShoulder from storing line sides. The
            // finally resets the flag even if CameraStep throws. Lines that do not start with
            // camera, or have under two words, are ignored.
            Player p = Player.m_localPlayer;
            List<string> words = new List<string>(line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            words.Remove("wait");
            string[] w = words.ToArray();
            if (p == null || w.Length < 2 || w[0] != "camera") return;
            _preview = true;
            try { CameraStep(p, w); }
            finally { _preview = false; }
        }

        /// <summary>
        /// Wraps a point that is computed once into the shape the camera takes.
        /// </summary>
        private static Func<Vector3> Fixed(Vector3 v)
        {
            return () => v;
        }

        /// <summary>
        /// Wraps a pose so that its position is pushed clear of obstacles on each call; rotation
        /// and fov stay as they are.
        /// </summary>
        private static Func<StoryCamera.Pose> Clearing(Func<StoryCamera.Pose> pose)
        {
            return () =>
            {
                StoryCamera.Pose now = pose();
                now.At = StoryShots.ClearOf(now.At);
                return now;
            };
        }

        // The number at w[i], if every word from 2 to i is a number; else def
        private static float Num(string[] w, int i, float def)
        {
            // Returns def as soon as any word from index 2 up to i is missing or not a number.
            // Example: with ["camera","face","30","2"], Num(w,3,…) gives 2, but with
            // ["camera","face","left","2"] it gives def.
            float v = def;
            for (int k = 2; k <= i; k++)
                if (k >= w.Length || !float.TryParse(w[k], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return def;
            return v;
        }

        /// <summary>
        /// A shot that trails the player's head at a side, up and back offset in the player's yaw.
        /// The first call snaps to the spot; later calls close 1 − e^(−FollowEase·dt) of the gap,
        /// about 7.7% per frame at 60 fps with FollowEase 5. It always looks at a point FollowAhead
        /// (6 m) in front of the head. With no player it returns its last position.
        /// </summary>
        private static Func<StoryCamera.Pose> Follow(float side, float up, float back, float fov)
        {
            Vector3 at = Vector3.zero;
            bool first = true;
            return () =>
            {
                Player p = Player.m_localPlayer;
                if (p == null) return new StoryCamera.Pose { At = at, Rot = Quaternion.identity, Fov = fov };
                Quaternion yaw = Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f);
                Vector3 head = p.GetHeadPoint();
                Vector3 want = head + yaw * new Vector3(side, up, -back);
                at = first ? want : Vector3.Lerp(at, want, 1f - Mathf.Exp(-FollowEase * Time.deltaTime));
                first = false;
                Vector3 lens = StoryShots.ClearOf(at);
                Vector3 dir = head + yaw * Vector3.forward * FollowAhead - lens;
                return new StoryCamera.Pose { At = lens, Rot = Quaternion.LookRotation(dir.normalized, Vector3.up), Fov = fov };
            };
        }

        private static int LensMask
        {
            // Uses the game camera's own blocking mask when there is a game camera, else the bird
            // motor's mask.
            get { return GameCamera.instance != null ? (int)GameCamera.instance.m_blockCameraMask : RavenMotor.Mask; }
        }

        private static float[] First(float want, float[] rest)
        {
            // Returns a new array with want first and the rest after it, so an asked angle is
            // tried before the usual ones.
            float[] all = new float[rest.Length + 1];
            all[0] = want;
            rest.CopyTo(all, 1);
            return all;
        }

        // Whether a lens at `lens` has room, sees every point of `seen` with
        // nobody in between, and sees `aim` with some room around it
        private static bool LensClear(Vector3 lens, int mask, Vector3? aim, params Vector3[] seen)
        {
            // Checks in order: the lens itself needs LensRoom of space; each seen point needs a
            // line free of walls and of the collected people. The aim must be visible
            // (StoryCamera.Sees) along with points AimRoom to either side and above it. Finally,
            // the space just in front of the lens, up to min(FrontFar, half the distance), must be
            // free of anything but terrain. Example: at 2 m the capsule runs to 1 m; at 0.5 m it
            // is 0.25, not more than FrontRoom, so that check is skipped. People must have been
            // called first, since Between reads its list.
            if (Physics.CheckSphere(lens, LensRoom, mask, QueryTriggerInteraction.Ignore)) return false;
            foreach (Vector3 s in seen)
            {
                if (Physics.Linecast(lens, s, mask, QueryTriggerInteraction.Ignore)) return false;
                if (Between(lens, s)) return false;
            }
            if (!aim.HasValue) return true;
            Vector3 target = aim.Value;
            Vector3 to = target - lens;
            float dist = to.magnitude;
            if (dist < 0.01f) return true;
            if (Between(lens, target) || !StoryCamera.Sees(target, lens)) return false;
            Vector3 dir = to / dist;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            side = side.sqrMagnitude > 0.0001f ? side.normalized : Vector3.right;
            if (!StoryCamera.Sees(target + side * AimRoom, lens) || !StoryCamera.Sees(target - side * AimRoom, lens) ||
                !StoryCamera.Sees(target + Vector3.up * AimRoom, lens)) return false;
            float front = Mathf.Min(FrontFar, dist * 0.5f);
            if (front <= FrontRoom) return true;
            return !Physics.CheckCapsule(lens + dir * FrontRoom, lens + dir * front, FrontRoom, mask & ~Land, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Collects the characters behind the subjects, skipping null subjects and places without a
        /// body.
        /// </summary>
        private static Character[] Cast(params Subject[] of)
        {
            List<Character> bodies = new List<Character>();
            foreach (Subject s in of)
                if (s != null && s.Body != null) bodies.Add(s.Body);
            return bodies.ToArray();
        }

        // Collects the people near `round` who may stand in a shot: not the
        // shot's own (nor, without them, anyone standing at one of `theirs`)
        private static bool People(Vector3 round, Character[] own, params Vector3[] theirs)
        {
            // Refills the shared list read by Between: each living, not hidden character whose
            // feet are within BodyNear (14 m) of round, as a feet-to-eye segment. The shot's own
            // bodies are left out. When none are given, anyone whose segment passes within BodyOwn
            // of one of `theirs` is left out too. It always returns true, so On can call it inside
            // a condition before LensClear.
            _people.Clear();
            if (own == null) own = NoOne;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || StoryAlone.Hides(c)) continue;
                Vector3 feet = c.transform.position;
                Vector3 eye = Body.Eye(c);
                if ((feet - round).sqrMagnitude > BodyNear * BodyNear) continue;
                bool ours = Array.IndexOf(own, c) >= 0;
                if (!ours && own.Length == 0)
                {
                    foreach (Vector3 t in theirs)
                    {
                        float s;
                        if (Apart(t, t, feet, eye, out s) < BodyOwn)
                        {
                            ours = true;
                            break;
                        }
                    }
                }
                if (!ours) _people.Add(new KeyValuePair<Vector3, Vector3>(feet, eye));
            }
            return true;
        }

        // Whether one of the collected people stands between the lens and a point
        private static bool Between(Vector3 lens, Vector3 to)
        {
            // A body only counts if it is before the target: one whose feet, raised to the
            // target's height, fall at or beyond the target's distance less BodyWide is skipped.
            // Otherwise it blocks when closer to the sight line than BodyWide + BodyBeside·s, a
            // band that widens toward the target. Close to the lens it also blocks within BodyWide
            // + BodyCloseShare·near. Example on a 5 m line: a body 2.5 m out (s 0.5) blocks within
            // 0.55 m; one 1 m out blocks within 0.8 m.
            Vector3 ray = to - lens;
            float len = ray.magnitude;
            if (len < 0.01f) return false;
            foreach (KeyValuePair<Vector3, Vector3> body in _people)
            {
                if (Vector3.Dot(new Vector3(body.Key.x, to.y, body.Key.z) - lens, ray) / len > len - BodyWide) continue;
                float s;
                float apart = Apart(lens, to, body.Key, body.Value, out s);
                float near = s * len;
                if (apart < BodyWide + BodyBeside * s || near < BodyClose && apart < BodyWide + BodyCloseShare * near)
                    return true;
            }
            return false;
        }

        // The shortest distance between segments p1-q1 and p2-q2; s is where on the first
        private static float Apart(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float s)
        {
            // Finds the closest points of two segments by clamping both segment parameters to
            // [0,1]. A segment of (near) zero length is handled as a point first. s is where the
            // nearest point lies on the first segment, from 0 at p1 to 1 at q1.
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = d1.sqrMagnitude;
            float e = d2.sqrMagnitude;
            float f = Vector3.Dot(d2, r);
            float t = 0f;
            s = 0f;
            if (a <= 1e-06f && e <= 1e-06f) return r.magnitude;
            if (a <= 1e-06f)
            {
                t = Mathf.Clamp01(f / e);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-06f)
                {
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom > 1e-06f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            return Vector3.Distance(p1 + d1 * s, p2 + d2 * t);
        }

        /// <summary>
        /// Three distances, each 0.7 of the last: for OnMedium 2.2 they are 2.2, 1.54 and 1.078.
        /// Searches try the far ring first and come closer only when it is blocked.
        /// </summary>
        private static float[] Rings(float far)
        {
            return new float[] { far, far * FaceNearer, far * FaceNearer * FaceNearer };
        }

        // The first clear lens spot on rings around a head, by the angles asked
        private static bool RoundSpot(Vector3 head, Vector3 body, float[] angles, float far, float up, Vector3? aim, out Vector3 at, bool low = false, Character[] own = null)
        {
            // Tries each ring and, within a ring, each angle in the given order around the facing
            // direction `body`. It returns the first spot LensClear accepts. With a negative up
            // the spot is set OnGround above the floor found under it; with low it is lifted to at
            // least OnGround above the ground. When nothing is clear, the spot falls back to
            // FaceOver above the head and the result is false.
            int mask = LensMask;
            People(head, own, head, aim.HasValue ? aim.Value : head);
            foreach (float ring in Rings(far))
            {
                foreach (float angle in angles)
                {
                    Vector3 spot = head + Quaternion.Euler(0f, angle, 0f) * body * ring + Vector3.up * up;
                    RaycastHit hit;
                    if (up < 0f && Physics.Raycast(new Vector3(spot.x, head.y, spot.z), Vector3.down, out hit, OnGround - up, mask, QueryTriggerInteraction.Ignore))
                        spot.y = hit.point.y + OnGround;
                    if (low && Physics.Raycast(spot + Vector3.up * LowOver, Vector3.down, out hit, LowOver + OnGround, mask, QueryTriggerInteraction.Ignore))
                        spot.y = Mathf.Max(spot.y, hit.point.y + OnGround);
                    if (LensClear(spot, mask, aim, head))
                    {
                        at = spot;
                        return true;
                    }
                }
            }
            at = head + Vector3.up * FaceOver;
            return false;
        }

        private static float UpOf(string word)
        {
            // Things are filmed at their own point; other places 1.2 m up (PlaceUp).
            return StoryWhere.IsThing(word) ? 0f : PlaceUp;
        }

        // What a camera word films: its head point and the way it faces
        private static bool Who(Player p, string word, out Subject s)
        {
            // Builds a Subject whose head and front are read live on each call. Each reader keeps
            // its last value, so a bird or character that is destroyed mid-shot leaves the camera
            // on the last known point. Unity objects that are destroyed compare equal to null.
            // Places that move are looked up again each call, and a place faces from itself toward
            // the local player.
            s = null;
            Vector3 found;
            if (!StoryWhere.Find(word, out found)) return false;
            Vector3 last = found + Vector3.up * PlaceUp;
            Vector3 way = Vector3.forward;
            bool thing = StoryWhere.IsThing(word);
            Character c = word == "player" ? p : word.StartsWith("npc.") && !thing ? CharOf(word.Substring(4), p) : null;
            Func<Vector3> head, front;
            if (word == "bird")
            {
                StoryBird bird = _bird;
                // The bird is captured here, so a later bird made by another come does not change
                // this shot.
                Transform neck = RavenGear.Bone(bird.gameObject, "Neck");
                head = () =>
                {
                    if (bird != null)
                        last = neck != null ? neck.position : bird.transform.position + Vector3.up * BirdUp;
                    return last;
                };
                front = () =>
                {
                    if (bird != null) way = Flat(bird.transform.forward);
                    return way;
                };
            }
            else if (c != null)
            {
                bool me = c == p;
                Animator anim = me ? null : c.GetComponentInChildren<Animator>();
                Transform skull = anim != null ? BodyClips.SkeletonBone(c, anim.transform, "Head") : null;
                head = () =>
                {
                    if (c != null)
                        last = me ? c.GetHeadPoint() : skull != null ? skull.position + Vector3.up * SkullUp : Body.Eye(c);
                    return last;
                };
                front = () =>
                {
                    if (c != null) way = Flat(c.transform.forward);
                    return way;
                };
            }
            else
            {
                bool moves = StoryWhere.Moves(word);
                float up = UpOf(word);
                Vector3 point = found;
                head = () =>
                {
                    Vector3 now;
                    if (moves && StoryWhere.Find(word, out now)) point = now;
                    return point + Vector3.up * up;
                };
                front = () =>
                {
                    Player local = Player.m_localPlayer;
                    return local != null ? Flat(local.transform.position - point) : way;
                };
            }
            s = new Subject { Head = head, Front = front, Tall = c != null, Low = thing, Body = c };
            return true;
        }

        private static bool TryF(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        // Reads 'camera on|shoulder|two …'; what is wrong with it goes to Wrong
        internal static Framing ReadFraming(string[] w)
        {
            // Reads the words after the names (from 3 for on, 4 for shoulder and two) and keeps
            // only the first problem found. Example: "camera on npc.a close left high track push 1
            // 2 wait" gives size close, angle −90, tilt high, tracking, and a 1 m push over 2 s;
            // wait is accepted because push is set. blend, fov and live are checked here only for
            // a number after them.
            Framing f = new Framing();
            bool on = w.Length > 1 && w[1] == "on";
            if (w.Length > 2) f.A = w[2];
            if (!on && w.Length > 3) f.B = w[3];
            string wrong = null;
            bool wait = false;
            for (int i = on ? 3 : 4; i < w.Length; i++)
            {
                string word = w[i];
                float n = 0f;
                int angle = -1;
                if (word == "cut") continue;
                if (word == "wait")
                {
                    wait = true;
                }
                else if (word == "blend" || word == "fov" || word == "live")
                {
                    if (i + 1 >= w.Length || !TryF(w[i + 1], out n))
                        wrong = wrong ?? "після «" + word + "» має бути число";
                    // The word after blend, fov or live is skipped even when it is not a number,
                    // so it is not read again as an unknown word.
                    i++;
                }
                else if (on && word == "look")
                {
                    if (i + 1 >= w.Length)
                        wrong = wrong ?? "після «look» нема на що дивитись";
                    i++;
                }
                else if (word == "push")
                {
                    if (i + 1 < w.Length && TryF(w[i + 1], out n))
                    {
                        f.PushM = n;
                        i++;
                        if (i + 1 < w.Length && TryF(w[i + 1], out n))
                        {
                            // The push time has a floor of 0.05 s; without a second number PushS
                            // keeps its default (PushSecs).
                            f.PushS = Mathf.Max(0.05f, n);
                            i++;
                        }
                    }
                    else
                        wrong = wrong ?? "після «push» мають бути метри (і секунди)";
                }
                else if (!on)
                {
                    // Only shoulder and two take a side: left is 1 and right is −1.
                    if (word == "left") f.Side = 1;
                    else if (word == "right") f.Side = -1;
                    else wrong = wrong ?? "невідоме слово «" + word + "»";
                }
                else if (Array.IndexOf(OnSizes, word) >= 0)
                {
                    f.Size = word;
                }
                else if ((angle = Array.IndexOf(OnAngles, word)) >= 0 || TryF(word, out n))
                {
                    if (!float.IsNaN(f.Angle))
                        wrong = wrong ?? "кут сказано двічі («" + word + "»): він один — front|left|right|back чи градуси; як близько, кажуть close|medium|full|wide";
                    // A named angle maps through OnAngleDeg (front 0, right 90, back 180, left
                    // −90); any number is taken as degrees.
                    f.Angle = angle >= 0 ? OnAngleDeg[angle] : n;
                }
                else if (word == "low" || word == "high")
                {
                    f.Tilt = word;
                }
                else if (word == "track")
                {
                    f.Track = true;
                }
                else
                    wrong = wrong ?? "невідоме слово «" + word + "»";
            }
            if (!on && f.A.Length > 0 && f.A == f.B)
                wrong = wrong ?? "«" + f.A + "» названо двічі: у кадрі двоє різних";
            if (wait && f.PushM == 0f)
                wrong = wrong ?? "«wait» без «push» нічого не чекає";
            f.Wrong = wrong ?? "";
            return f;
        }

        private static string CameraCheck(Step st)
        {
            string[] w = st.W;
            // Only on, shoulder and two lines get this extra check; other camera lines return
            // null.
            if (w[1] != "on" && w[1] != "shoulder" && w[1] != "two") return null;
            bool on = w[1] == "on";
            if (w.Length < (on ? 3 : 4))
            {
                if (!on) return "camera " + w[1] + " <хто> <на кого> [left|right] …";
                return "camera on <хто> [close|medium|full|wide] [front|left|right|back|<градусів>] [low|high] [track] …";
            }
            Framing f = ReadFraming(w);
            // Unknown names are reported before problems with the words; for on, only the first
            // name is checked.
            string why = StoryWhere.Why(f.A) ?? (on ? null : StoryWhere.Why(f.B));
            if (why != null) return "camera " + w[1] + ": " + why;
            if (f.Wrong.Length <= 0) return null;
            return "camera " + w[1] + ": " + f.Wrong;
        }

        // camera on: a spot around the subject; with `track` it keeps its place
        // relative to him as he moves, re-picked when it is no longer clear
        private static Func<Vector3> On(Subject s, Framing f, Func<Vector3> aim, Character[] own)
        {
            // Distance comes from the size (close 1.15, medium 2.2, full 4.2, wide 8 m), height
            // from the tilt. An asked angle is tried with side offsets: 90 gives 90, 110, 70, 130,
            // 50. Without track the spot is fixed. With track, the offset is kept in the subject's
            // facing frame and checked every RePick seconds. It is re-picked when no spot was
            // found yet, or the head moved more than TrackStep (0.2 m), or it turned more than
            // TrackTurn (10°). A failed search waits four times RePick before trying again.
            Vector3 at;
            float far = f.Size == "close" ? FaceDist : f.Size == "full" ? OnFull : f.Size == "wide" ? OnWide : OnMedium;
            float up = f.Tilt == "low" ? OnLow : f.Tilt == "high" ? OnHigh : FaceUp;
            float[] asked = null;
            if (!float.IsNaN(f.Angle))
            {
                asked = new float[OnBeside.Length];
                for (int i = 0; i < asked.Length; i++)
                    asked[i] = f.Angle + OnBeside[i];
            }
            bool have = OnSpot(s, asked, far, up, aim(), true, out at, own);
            if (!f.Track) return Fixed(at);
            Vector3 was = s.Head();
            Vector3 faced = s.Front();
            Vector3 off = at - was;
            Vector3 held = Quaternion.Inverse(Quaternion.LookRotation(faced)) * off;
            float next = Time.time + RePick;
            return () =>
            {
                Vector3 head = s.Head();
                if (Time.time >= next)
                {
                    next = Time.time + RePick;
                    Vector3 front = s.Front();
                    if (!have || (head - was).sqrMagnitude > TrackStep * TrackStep || Vector3.Angle(front, faced) > TrackTurn)
                    {
                        Vector3 target = aim();
                        Vector3 spot = head + Quaternion.LookRotation(front) * held;
                        // && binds before ||: first the old offset, turned to the new facing, is
                        // tried (People refills the blocker list first). Only if that fails does a
                        // full new search run.
                        if (have && People(head, own, head, target) && LensClear(spot, LensMask, target, head) ||
                            OnSpot(s, asked, far, up, target, false, out spot, own))
                        {
                            off = spot - head;
                            held = Quaternion.Inverse(Quaternion.LookRotation(front)) * off;
                            was = head;
                            faced = front;
                            have = true;
                        }
                        else
                            next = Time.time + RePick * 4f;
                    }
                }
                // The lens eases toward head + offset at the same rate as follow, so re-picks
                // glide instead of cutting.
                at = Vector3.Lerp(at, head + off, 1f - Mathf.Exp(-FollowEase * Time.deltaTime));
                return at;
            };
        }

        /// <summary>
        /// Tries the asked angles first, then the usual face angles. Notes are made only when say
        /// is true, so a tracking re-pick does not fill the log.
        /// </summary>
        private static bool OnSpot(Subject s, float[] asked, float far, float up, Vector3 aim, bool say, out Vector3 at, Character[] own)
        {
            Vector3 head = s.Head();
            Vector3 front = s.Front();
            if (asked != null)
            {
                if (RoundSpot(head, front, asked, far, up, aim, out at, s.Low, own)) return true;
                if (say) Note("camera on: з того боку тісно — інший кут");
            }
            if (RoundSpot(head, front, FaceAngles, far, up, aim, out at, s.Low, own)) return true;
            if (say) Note("camera on: довкола тісно (або того, на що дивиться кадр, звідти не видно) — кадр згори");
            return false;
        }

        // push <m> <s>: the lens moves m metres toward what it looks at
        private static Func<Vector3> Push(Func<Vector3> origin, Func<Vector3> look, float m, float seconds)
        {
            // A push of 0 returns the origin unchanged. Otherwise the lens moves up to m metres
            // along the line to the look point, eased over `seconds` of unscaled time. It never
            // comes closer than PushStop (0.6 m); for example, a 2 m push toward a point 2.3 m
            // away stops after 1.7 m.
            if (m == 0f) return origin;
            float start = Time.unscaledTime;
            float dur = Mathf.Max(0.05f, seconds);
            return () =>
            {
                Vector3 eye = origin();
                Vector3 to = look() - eye;
                float dist = to.magnitude;
                if (dist < 0.01f) return eye;
                return eye + to / dist * Mathf.Min(m * StoryShots.Ease("both", (Time.unscaledTime - start) / dur), Mathf.Max(0f, dist - PushStop));
            };
        }

        private static string Pair(string a, string b)
        {
            // Builds the same key whichever name comes first, so a pair has one stored line side.
            return string.CompareOrdinal(a, b) > 0 ? b + "|" + a : a + "|" + b;
        }

        private static Vector3 LeftOf(Vector3 way)
        {
            // With y up this points to the left of `way`.
            return Vector3.Cross(way, Vector3.up);
        }

        private static int SideOf(Vector3 world, Vector3 way)
        {
            // +1 when the stored vector points left of `way`, −1 when right, 0 when nothing is
            // stored.
            if (world == Vector3.zero) return 0;
            return Vector3.Dot(world, LeftOf(way)) >= 0f ? 1 : -1;
        }

        // The side of the line between two people the scene has filmed from so far
        private static int LineOf(string a, string b, Vector3 way)
        {
            // The side this pair was filmed from before, read against the current direction
            // between them; 0 when the pair has not been filmed in this scene.
            Vector3 world;
            if (!_lines.TryGetValue(Pair(a, b), out world)) return 0;
            return SideOf(world, way);
        }

        /// <summary>
        /// The side is stored as a world vector, so it can be read against either direction between
        /// the two later. It is stored only while a scene runs and keep is set; a side of 0 stores
        /// nothing.
        /// </summary>
        private static Vector3 LineTook(string a, string b, Vector3 way, int side, bool keep)
        {
            Vector3 world = LeftOf(way) * side;
            if (side != 0 && keep && _now != null)
                _lines[Pair(a, b)] = world;
            return world;
        }

        // camera two: a spot beside the line between them, on the side used before
        private static Vector3 TwoSpot(Vector3 ha, Vector3 hb, Vector3 aim, string a, string b, int asked, Character[] own)
        {
            // The distance grows with their separation: max(2.5, 0.9·d + 1.5), so 3 m apart gives
            // 4.2 m. The side is the one asked, else the one used before, else left. Pass 0
            // searches that side over three rings and five turns, and pass 1 the other side (noted
            // when it crosses a used line). With no spot at all, the lens sits straight out on the
            // chosen side at full distance.
            Vector3 mid = (ha + hb) * 0.5f;
            Vector3 way = Flat(hb - ha);
            Vector3 left = LeftOf(way);
            float far = Mathf.Max(TwoMin, Utils.DistanceXZ(ha, hb) * TwoPer + TwoAdd);
            int line = asked != 0 ? asked : LineOf(a, b, way);
            int mask = LensMask;
            People(mid, own, ha, hb, aim);
            for (int pass = 0; pass < 2; pass++)
            {
                int side = (line != 0 ? line : 1) * (pass == 0 ? 1 : -1);
                foreach (float ring in Rings(far))
                {
                    foreach (float turn in TwoOff)
                    {
                        Vector3 spot = mid + Quaternion.Euler(0f, turn, 0f) * left * side * ring;
                        if (LensClear(spot, mask, aim, ha, hb))
                        {
                            if (pass == 1 && line != 0)
                                Note("camera two: з того боку лінії тісно — кадр з іншого боку");
                            LineTook(a, b, way, side, !_preview);
                            return spot;
                        }
                    }
                }
            }
            Note("camera two: довкола тісно — камера ближче до них");
            LineTook(a, b, way, line != 0 ? line : 1, !_preview);
            return mid + left * (line != 0 ? line : 1) * far;
        }

        private static Func<Vector3> Looker(Player p, string what, Vector3 fwd)
        {
            // The player is read live each frame; a missing player gives the origin.
            if (what == "player")
                return () => Player.m_localPlayer != null ? Player.m_localPlayer.GetHeadPoint() : Vector3.zero;
            if (what == "sky")
            {
                // Sky is a fixed point 30 m ahead and 22 m up from the head as the step begins.
                Vector3 sky = p.GetHeadPoint() + fwd * 30f + Vector3.up * 22f;
                return () => sky;
            }
            // An unknown place falls back to the player's head at this moment, with a note.
            Vector3 last = p.GetHeadPoint();
            float up = UpOf(what);
            Vector3 found;
            if (!StoryWhere.Find(what, out found))
                Note("camera look: нема місця «" + what + "» — дивлюсь на гравця");
            else
                last = found + Vector3.up * up;
            if (!StoryWhere.Moves(what))
                return () => last;
            return () =>
            {
                Vector3 now;
                if (StoryWhere.Find(what, out now)) last = now + Vector3.up * up;
                return last;
            };
        }

        // Over the shoulder of `head` toward `look`, re-picked every RePick seconds
        private static Func<Vector3> OverShoulder(Func<Vector3> head, Func<Vector3> look, string a, string b, int asked, Character[] own)
        {
            // Re-picks the spot every RePick seconds and eases toward it at rate 2.5. On the first
            // pick, the side comes from the asked side or the pair's stored line. Later picks stay
            // on the side already stored, and store a new one only when ShoulderSpot had to cross.
            // Line sides are kept only when a pair is named; behind passes none.
            Vector3 at = Vector3.zero;
            Vector3 want = Vector3.zero;
            Vector3 world = Vector3.zero;
            float next = 0f;
            bool first = true;
            bool line = a != null;
            bool keep = !_preview;
            Action pick = () =>
            {
                next = Time.time + RePick;
                Vector3 eye = head();
                Vector3 to = look();
                Vector3 way = Flat(to - eye);
                int side = !line ? 0 : !first ? SideOf(world, way) : asked != 0 ? asked : LineOf(a, b, way);
                int took;
                want = ShoulderSpot(eye, to, side, line, out took, own);
                if (_noSpot) next = Time.time + RePick * 4f;
                if (!first)
                {
                    if (line && took != 0 && took != side)
                        world = LineTook(a, b, way, took, keep);
                    return;
                }
                at = want;
                first = false;
                if (line && side != 0 && took == -side)
                    Note("camera shoulder: з того боку лінії тісно — кадр з іншого боку");
                if (line)
                    world = LineTook(a, b, way, took != 0 ? took : side, keep);
            };
            // Filming a pair, the first pick runs now, so its side is stored as the step begins
            // rather than on the first rendered frame.
            if (line) pick();
            return () =>
            {
                if (first || Time.time >= next) pick();
                at = Vector3.Lerp(at, want, 1f - Mathf.Exp(-2.5f * Time.deltaTime));
                return at;
            };
        }

        /// <summary>
        /// The lens goes behind `head` on the side away from the target, 3 m back plus 0.12 per
        /// metre of distance, at most 6: 10 m gives 4.2 m. Positive angles put it to the left. With
        /// a side, pass 0 tries angles on that side (and 0°) and pass 1 the other; each pass tries
        /// a normal height, then 1.3× back and 2.5 m higher, where the head itself no longer has to
        /// be seen. took is the side used, 0 when straight behind or when nothing was clear.
        /// </summary>
        private static Vector3 ShoulderSpot(Vector3 head, Vector3 target, int side, bool film, out int took, Character[] own)
        {
            Vector3 dir = target - head;
            dir.y = 0f;
            float len = dir.magnitude;
            dir = len > 0.01f ? dir / len : Vector3.forward;
            float back = Mathf.Clamp(ShoulderBack + len * 0.12f, ShoulderBack, 6f);
            int mask = LensMask;
            People(head, own, head, target);
            Vector3? aim = film ? target : (Vector3?)null;
            for (int pass = 0; pass < (side == 0 ? 1 : 2); pass++)
            {
                for (int high = 0; high < 2; high++)
                {
                    foreach (float angle in Angles)
                    {
                        if (side != 0 && (angle * side < 0f) != (pass == 1)) continue;
                        Vector3 spot = head + Quaternion.Euler(0f, angle, 0f) * -dir * back * (high == 1 ? 1.3f : 1f) +
                            Vector3.up * (ShoulderUp + (high == 1 ? 2.5f : 0f));
                        if (high == 0 ? LensClear(spot, mask, aim, head, target) : LensClear(spot, mask, aim, target))
                        {
                            took = angle > 0f ? 1 : angle < 0f ? -1 : 0;
                            _noSpot = false;
                            return spot;
                        }
                    }
                }
            }
            took = 0;
            _noSpot = true;
            // The fallback straight behind is pulled in by a sphere cast to 0.2 m short of any
            // wall, but no nearer than 0.4 m from the head.
            Vector3 fallback = head - dir * back + Vector3.up * ShoulderUp;
            RaycastHit hit;
            if (Physics.SphereCast(head, 0.3f, (fallback - head).normalized, out hit, Vector3.Distance(head, fallback), mask, QueryTriggerInteraction.Ignore))
                return head + (fallback - head).normalized * Mathf.Max(0.4f, hit.distance - 0.2f);
            return fallback;
        }

        // ───────────────────── CAST ─────────────────────
        internal static IEnumerable<KeyValuePair<string, NpcActor>> CastNow
        {
            // Read-only view of the cast the running scene holds, by name.
            get { return _cast; }
        }

        private static void Wire()
        {
            // Runs once. It installs the NPC act that writes the scene lock text into the NPC's
            // ZDO, and the mind hook that lets an NPC go when its lock ran out. An NPC without
            // lock text is passed to StoryActions.LeadWatch.
            if (_wired) return;
            _wired = true;
            StoryProps.Wire();
            NpcActor.Acts["scenelock"] = (a, w) =>
            {
                ZDO zdo = a.Zdo;
                if (zdo != null) zdo.Set(KScene, w.Length > 1 ? w[1] : "");
            };
            NpcMind.SceneWatch = a =>
            {
                ZDO zdo = a != null ? a.Zdo : null;
                // A live lock means some scene still holds the NPC, so the hook leaves it alone.
                if (zdo == null || Holder(a) != 0L) return;
                if (zdo.GetString(KScene, "").Length > 0)
                {
                    Npcs.Log(a.Id + ": its scene's lock ran out, nobody renews it — let go");
                    LetGo(a, LockOf(a));
                    return;
                }
                StoryActions.LeadWatch(a);
            };
        }

        private static double Now
        {
            // Network time in seconds, shared by every game; lock expiries are written and read
            // against it. 0 when there is no network instance.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d; }
        }

        private static long Me
        {
            // The local player's id, or 0 when there is no player.
            get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L; }
        }

        // The player whose scene lock is on an NPC, whether or not it ran out
        private static long LockOf(NpcActor a)
        {
            // Reads the id before the '@' in the lock text, "<player>@<until>", whether or not it
            // has expired; 0 when empty or unreadable.
            ZDO zdo = a != null ? a.Zdo : null;
            string v = zdo != null ? zdo.GetString(KScene, "") : "";
            int at = v.IndexOf('@');
            long who;
            if (at <= 0 || !long.TryParse(v.Substring(0, at), out who)) return 0L;
            return who;
        }

        // The player whose scene holds an NPC now (0: nobody)
        internal static long Holder(NpcActor a)
        {
            // Returns the id only while the expiry after '@' is still ahead of network time. For
            // example, "42@1000" gives 42 at time 990 and 0 at 1001. Unreadable text gives 0.
            ZDO zdo = a != null ? a.Zdo : null;
            string v = zdo != null ? zdo.GetString(KScene, "") : "";
            int at = v.IndexOf('@');
            long who;
            double until;
            if (at <= 0 || !long.TryParse(v.Substring(0, at), out who) ||
                !double.TryParse(v.Substring(at + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out until)) return 0L;
            return until > Now ? who : 0L;
        }

        /// <summary>
        /// True only for a live lock held by someone else; an expired or own lock does not count.
        /// </summary>
        internal static bool HeldByOther(NpcActor a)
        {
            long who = Holder(a);
            return who != 0L && who != Me;
        }

        private static void Lock(NpcActor a, bool on)
        {
            if (a == null) return;
            // Writes "<me>@<now + LockFor>" with the time in whole seconds, or an empty text to
            // release.
            a.Act("scenelock " + (on ? Me + "@" + (Now + LockFor).ToString("0", CultureInfo.InvariantCulture) : ""));
        }

        /// <summary>
        /// Searches the cast by value, so an NPC held under any name counts.
        /// </summary>
        internal static bool InCast(NpcActor a)
        {
            return a != null && _cast.ContainsValue(a);
        }

        // A cast member by name or tag: the one the scene holds, else the nearest within Seen
        internal static NpcActor Actor(string who, Vector3 near)
        {
            // A name the scene already holds returns that NPC wherever it is. Otherwise it picks
            // the nearest live NPC within Seen whose definition id or tag equals the name,
            // skipping NPCs tagged "stage". An equally near second match does not replace the
            // first.
            NpcActor held;
            if (_cast.TryGetValue(who, out held) && held != null) return held;
            NpcActor best = null;
            float bestDist = Seen;
            foreach (NpcActor n in NpcActor.Live)
            {
                if (n == null || n.Def == null) continue;
                if (n.Def.Id != who && n.Tag != who) continue;
                if (n.Tag == "stage") continue;
                float d = Vector3.Distance(n.transform.position, near);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = n;
                }
            }
            return best;
        }

        private static bool Target(Player p, string what, Vector3 from, out Vector3 at)
        {
            // "player" is the player's feet; anything else asks StoryWhere for a spot to approach,
            // seen from `from`.
            if (what == "player")
            {
                at = p.transform.position;
                return true;
            }
            return StoryWhere.Approach(what, from, out at);
        }

        private static bool ThrowAt(string what, out Vector3 to, out bool body)
        {
            // body marks targets that are characters (player, bird, or an npc that is not a
            // thing), which StoryProps.Throw receives.
            body = what == "player" || what == "bird" || what.StartsWith("npc.") && !StoryWhere.IsThing(what);
            return StoryWhere.Find(what, out to);
        }

        private static void Door(string place, bool open)
        {
            int count = 0;
            // Each networked piece at the place with a door is opened or closed by writing its
            // state after claiming ownership. Open uses the inward state LocState gives for that
            // door, close writes 0. A still locked door only gets a note, and no door at all is
            // noted as a skipped step.
            foreach (ZNetView view in StoryWhere.Pieces(place))
            {
                Door door = view.GetComponentInChildren<Door>();
                if (door == null || !view.IsValid()) continue;
                if (open && LocState.Locked(door) != null)
                    Note("door: «" + place + "» ще замкнені (do gate <місце> open перед цим) — відчиняться на мить і зачиняться знову");
                if (!view.IsOwner()) view.ClaimOwnership();
                view.GetZDO().Set(ZDOVars.s_state, open ? LocState.Inward(view) : 0, false);
                count++;
            }
            if (count == 0)
                Note("door: нема дверей «" + place + "» поруч — крок пропущено");
        }

        // An 'npc <who> …' step: finds him, takes him into the cast, then does the verb
        private static Action<Player, Step> OnPerson(PersonVerb verb, bool goneIsFine = false)
        {
            // Wraps an npc verb: finds the NPC by word 1 near the player. If it is missing, the
            // scene stops, except for verbs that allow it (free). An NPC new to the cast is
            // refused (scene stopped) when another player's scene holds it. Otherwise it is
            // locked, and its lead state is saved so Free can restore it. Then the verb runs.
            return (p, st) =>
            {
                string[] w = st.W;
                string who = w[1];
                NpcActor a = Actor(who, p.transform.position);
                if (a == null)
                {
                    if (!goneIsFine) Stop("«" + who + "» зник зі сцени");
                    return;
                }
                if (!_cast.ContainsKey(who))
                {
                    if (HeldByOther(a))
                    {
                        Stop("«" + who + "» зараз у сцені іншого гравця");
                        return;
                    }
                    Lock(a, true);
                    _ledWhenTaken[a] = StoryActions.LeadNow(a);
                }
                _cast[who] = a;
                verb(p, st, w, a);
            };
        }

        /// <summary>
        /// The npc step: a World kind with the name at word 1 and the verb at word 2. Min 2
        /// requires a verb after the name, and each verb's Min counts words after the verb. take
        /// and stay only order it to stay, which joins it to the cast. free and spawn do not add
        /// the name to the cast list that TryPlay waits on.
        /// </summary>
        private static StepKind NpcKind()
        {
            PersonVerb stay = (p, st, w, a) => a.Order("stay", NpcMind.Layer.Scene);
            StepKind kind = new StepKind(StepSeen.World)
            {
                Min = 2,
                VerbAt = 2,
                Usage = "npc <хто> take|go|face|say|emote|sit|stay|free|spawn|fade|prop|clip|mark …"
            };
            Dictionary<string, StepVerb> verbs = new Dictionary<string, StepVerb>();
            verbs.Add("take", new StepVerb(StepSeen.World) { Begin = OnPerson(stay) });
            verbs.Add("stay", new StepVerb(StepSeen.World) { Begin = OnPerson(stay) });
            verbs.Add("free", new StepVerb(StepSeen.World)
            {
                NotCast = true,
                Begin = OnPerson((p, st, w, a) =>
                {
                    StoryHold.Clear(a.Id);
                    Free(w[1], a);
                }, true)
            });
            verbs.Add("spawn", new StepVerb(StepSeen.World)
            {
                Min = 1,
                NotCast = true,
                PlaceAt = 3,
                Begin = (p, st) =>
                {
                    string[] w = st.W;
                    int at = Array.IndexOf(w, "at");
                    // "at x y z" is read only when it comes after the place word and has three
                    // numbers after it; then the position is local to that place.
                    if (at > 3 && w.Length > at + 3)
                    {
                        SpawnAt(p, w[1], w[3], new Vector3(F(w[at + 1], 0f), F(w[at + 2], 0f), F(w[at + 3], 0f)));
                        return;
                    }
                    Spawn(p, w[1], w[3]);
                }
            });
            verbs.Add("prop", new StepVerb(StepSeen.World)
            {
                Min = 1,
                PlaceAfter = "from",
                PlaceOf = w => StoryProps.PlaceOf(w, 3),
                Check = st =>
                {
                    // fetch and carry take no further words, so the usual prop check is skipped
                    // for them.
                    string bad = st.W[3] == "fetch" || st.W[3] == "carry" ? null : StoryProps.Check(st.W, 3);
                    if (bad == null) return null;
                    return "npc <хто> " + bad + (bad == StoryProps.Usage ? " · prop fetch · prop carry" : "");
                },
                Begin = OnPerson((p, st, w, a) =>
                {
                    // Each prop sub-verb sets its own wait through _waitFor, as Hold does for the
                    // player: put 0.6 s, drop at least 0.6 s, throw as long as the throw takes.
                    // fetch does not wait.
                    if (w[3] == "put")
                    {
                        StoryProps.PutDown(a);
                        _waitFor = Time.time + 0.6f;
                        return;
                    }
                    if (w[3] == "drop")
                    {
                        _waitFor = Time.time + Mathf.Max(0.6f, StoryProps.Drop(a));
                        return;
                    }
                    if (w[3] == "throw")
                    {
                        Vector3 to;
                        bool body;
                        if (!ThrowAt(w[4], out to, out body))
                        {
                            Note("npc prop throw: нема місця «" + w[4] + "» — крок пропущено");
                            return;
                        }
                        _waitFor = Time.time + StoryProps.Throw(a, to, body);
                        return;
                    }
                    if (w[3] == "fetch")
                    {
                        StoryProps.Fetch(a.Id);
                        return;
                    }
                    if (w[3] == "carry")
                    {
                        StoryProps.Ask own = StoryProps.CarryOf(a);
                        if (own == null)
                            Note("npc prop carry: у «" + a.Id + "» нема своєї речі (рядок carry: її файлу) — крок пропущено");
                        else if (!StoryProps.InHand(a))
                            StoryProps.PickUp(a, own, false);
                        _waitFor = Time.time + 0.6f;
                        return;
                    }
                    string why;
                    // Only take is read as a request from word 4; any other word notes the usage
                    // and does not wait.
                    StoryProps.Ask ask = w[3] == "take" ? StoryProps.Read(w, 4, out why) : null;
                    if (ask == null)
                    {
                        Note("npc prop: " + StoryProps.Usage);
                        return;
                    }
                    why = StoryProps.Take(a, ask);
                    if (why != null) Note("npc prop: " + why);
                    _waitFor = Time.time + 0.6f;
                })
            });
            verbs.Add("go", new StepVerb(StepSeen.World)
            {
                Min = 1,
                PlaceAt = 3,
                Begin = OnPerson(NpcGo),
                Busy = (p, st) => Walking(),
                Late = st =>
                {
                    if (_walker != null)
                    {
                        WalkerShort();
                        _walker.Order("stay", NpcMind.Layer.Scene);
                        _walker = null;
                    }
                },
                Done = (p, st) => _walkSaid
            });
            verbs.Add("face", new StepVerb(StepSeen.World)
            {
                Min = 1,
                PlaceAt = 3,
                Begin = OnPerson((p, st, w, a) =>
                {
                    // "player" keeps the NPC looking at the player as the player moves; a place is
                    // looked at once, 1.2 m up unless it is a thing.
                    if (w[3] == "player")
                    {
                        a.Order("look " + NpcKit.Ref(p.GetZDOID()) + " keep", NpcMind.Layer.Scene);
                        return;
                    }
                    Vector3 at;
                    if (StoryWhere.Find(w[3], out at))
                    {
                        a.Order("lookat " + V(at + Vector3.up * (StoryWhere.IsThing(w[3]) ? 0f : 1.2f)), NpcMind.Layer.Scene);
                        return;
                    }
                    Note("npc face: нема місця «" + w[3] + "»");
                })
            });
            verbs.Add("say", new StepVerb(StepSeen.World)
            {
                Min = 1,
                Begin = OnPerson((p, st, w, a) =>
                {
                    // Waits the speech time at scene pace and hands the line to both the NPC and
                    // Spoken, under the NPC's name.
                    string text = Lang.T(Rest(st.Text, 3));
                    _waitFor = Time.time + RavenSpeech.Seconds(text, RavenSpeech.Pace.Scene);
                    a.Say(text, p);
                    Spoken(a.Name, text);
                })
            });
            verbs.Add("emote", new StepVerb(StepSeen.World)
            {
                Min = 1,
                Begin = OnPerson((p, st, w, a) =>
                    a.Order("emote " + w[3] + (Array.IndexOf(w, "loop") > 3 ? " loop" : ""), NpcMind.Layer.Scene))
            });
            verbs.Add("mark", new StepVerb(StepSeen.World)
            {
                Min = 1,
                Usage = "npc <хто> mark <мітка> [секунд]",
                Begin = OnPerson((p, st, w, a) =>
                {
                    // Marks the start for NpcMarkBusy and sets the deadline: word 4 seconds, 30 by
                    // default.
                    _markFrom = Time.time;
                    _waitFor = Time.time + (w.Length > 4 ? F(w[4], 30f) : 30f);
                }),
                Busy = (p, st) => NpcMarkBusy(p, st.W),
                Done = (p, st) => MarkSaid(CharOf(st.W[1], p), st.W[3])
            });
            verbs.Add("clip", new StepVerb(StepSeen.World)
            {
                Min = 1,
                Usage = "npc <хто> clip <кліп>|none",
                Check = st => st.W[3] == "none" || BodyClips.Find(st.W[3]) != null ? null : "npc <хто> clip: нема кліпу «" + st.W[3] + "»",
                Begin = OnPerson((p, st, w, a) =>
                    a.Order("clip " + w[3] + (w.Length > 4 ? " " + w[4] : ""), NpcMind.Layer.Scene)),
                Done = (p, st) => st.W[3] == "none" ? null : ClipOn(CharOf(st.W[1], p), st.W[3])
            });
            verbs.Add("fade", new StepVerb(StepSeen.World)
            {
                Begin = OnPerson((p, st, w, a) =>
                {
                    // Fades out over word 3 seconds (Fades.Person by default) and waits that long;
                    // word 4, or "-", is passed along.
                    float secs = w.Length > 3 ? F(w[3], Fades.Person) : Fades.Person;
                    NpcFade.Out(a, secs, w.Length > 4 ? w[4] : "-");
                    _waitFor = Time.time + secs;
                })
            });
            verbs.Add("sit", new StepVerb(StepSeen.World)
            {
                Min = 1,
                PlaceAt = 3,
                Begin = OnPerson((p, st, w, a) =>
                {
                    Vector3 at;
                    if (!Target(p, w[3], a.transform.position, out at))
                    {
                        Note("npc sit: нема місця «" + w[3] + "» — крок пропущено");
                        return;
                    }
                    a.Order("sit " + V(at), NpcMind.Layer.Scene);
                })
            });
            kind.Verbs = verbs;
            return kind;
        }

        private static Character CharOf(string who, Player p)
        {
            // The NPC's Character, or null when the name finds no NPC within Seen.
            NpcActor a = Actor(who, p.transform.position);
            return a != null ? a.GetComponent<Character>() : null;
        }

        // npc <who> go <place> [run] [near <m>] [before <m>]
        private static void NpcGo(Player p, Step st, string[] w, NpcActor a)
        {
            // before places the target the given metres (0.6 by default) out from the place's door
            // and asks for an exact stop within BeforeNear (0.15 m). Otherwise the target comes
            // from Target, with near defaulting to 1.6 m and widened by NpcMind.Reach. It runs
            // when told to or when farther than RunFrom (12 m). The cut-off allows the distance at
            // 3.5 or 1.3 m/s plus 8 s: 13 m running gives about 11.7 s, 6 m walking about 12.6 s.
            _walkSaid = null;
            Vector3 to;
            int beforeAt = Array.IndexOf(w, "before");
            Vector3 door = Vector3.zero;
            Vector3 outward = Vector3.zero;
            bool before = beforeAt > 0 && w.Length > beforeAt + 1 && StoryWhere.Before(w[3], out door, out outward);
            if (before)
                to = door + outward * F(w[beforeAt + 1], 0.6f);
            else if (!Target(p, w[3], a.transform.position, out to))
            {
                Note("npc go: нема місця «" + w[3] + "» — крок пропущено");
                return;
            }
            int nearAt = Array.IndexOf(w, "near");
            float near = before ? BeforeNear : nearAt >= 0 && w.Length > nearAt + 1 ? F(w[nearAt + 1], 1.6f) : 1.6f;
            bool run = Array.IndexOf(w, "run") > 0 || Utils.DistanceXZ(a.transform.position, to) > RunFrom;
            a.Order("go " + V(to) + (run ? " run" : "") + " near " + F(near) + (before ? " exact" : ""), NpcMind.Layer.Scene);
            _walker = a;
            _walkTo = to;
            _walkNear = before ? near : NpcMind.Reach(near);
            _walkFrom = a.transform.position;
            _walkBegan = Time.time;
            _walkRanAny = false;
            _walkWalkFrom = -1f;
            float dist = Utils.DistanceXZ(a.transform.position, to);
            _limit = Time.time + dist / (run ? 3.5f : 1.3f) + 8f;
        }

        private static void SpawnAt(Player p, string who, string place, Vector3 local)
        {
            // local is a position in the place's own frame; ToWorld turns it into a world point
            // and fails for an unknown place.
            Loc loc = Locs.Get(place);
            Vector3 at;
            if (loc == null || !loc.ToWorld(local, out at))
            {
                Note("npc spawn … at: нема місця «" + place + "» — крок пропущено");
                return;
            }
            RaycastHit hit;
            // The point is dropped onto the first piece, default, static or terrain surface found
            // from 1.5 m above to 2.5 m below.
            if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out hit, 4f,
                    LayerMask.GetMask("piece", "Default", "static_solid", "terrain"), QueryTriggerInteraction.Ignore))
                at.y = hit.point.y;
            Made(p, who, at);
        }

        private static void Spawn(Player p, string who, string place)
        {
            Vector3 at;
            if (!StoryWhere.Approach(place, p.transform.position, out at))
            {
                Note("npc spawn: нема місця «" + place + "» — крок пропущено");
                return;
            }
            Made(p, who, at);
        }

        // An NPC made for the scene alone: not saved, faded in, facing the player
        private static void Made(Player p, string who, Vector3 at)
        {
            // The spawned NPC faces the player, or keeps the identity rotation when it stands on
            // the player's spot. Its ZDO is not persistent, so it is not saved. It is listed in
            // _made so Release fades it out, joins the cast under the asked name, is locked and
            // ordered to stay, and fades in over SpawnIn (2.5 s).
            Vector3 facing = p.transform.position - at;
            facing.y = 0f;
            NpcActor a = Npcs.Spawn(who, at, facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing) : Quaternion.identity, p.GetPlayerID(), "scene");
            if (a == null)
            {
                Note("npc spawn: «" + who + "» не вийшло зробити (нема шаблону?) — крок пропущено");
                return;
            }
            ZDO zdo = a.Zdo;
            if (zdo != null) zdo.Persistent = false;
            _made.Add(a);
            _cast[who] = a;
            Lock(a, true);
            a.Order("stay", NpcMind.Layer.Scene);
            NpcFade.In(a, SpawnIn);
        }

        // drop <item> <place>: one item from ObjectDB laid on the ground there
        private static void Drop(Player p, string prefabName, string place)
        {
            // The item is taken from ObjectDB by prefab name and dropped as a single item: beside
            // the player for "player", otherwise at the found place. It is dropped 0.4 m above the
            // point with a random yaw.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                Note("drop: нема предмета «" + prefabName + "» — крок пропущено");
                return;
            }
            Vector3 at;
            if (place == "player")
                at = p.transform.position + p.transform.forward * 1.2f;
            else if (!StoryWhere.Find(place, out at))
            {
                Note("drop: нема місця «" + place + "» — крок пропущено");
                return;
            }
            ItemDrop.ItemData data = item.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            ItemDrop.DropItem(data, 1, at + Vector3.up * 0.4f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }

        /// <summary>
        /// Lets the NPC go with the lead state it had when taken, then forgets it. The running npc
        /// go is dropped if it was this NPC's.
        /// </summary>
        private static void Free(string who, NpcActor a)
        {
            if (a != null)
            {
                long led;
                LetGo(a, _ledWhenTaken.TryGetValue(a, out led) ? led : 0L);
            }
            if (a != null)
                _ledWhenTaken.Remove(a);
            _cast.Remove(who);
            if (_walker == a) _walker = null;
        }

        /// <summary>
        /// Puts down what it holds, clears its look and its scene plan, restores the lead state
        /// given, and clears the scene lock.
        /// </summary>
        private static void LetGo(NpcActor a, long scenePlayer)
        {
            StoryProps.Put(a);
            a.Order("look none", NpcMind.Layer.Scene);
            a.Order("free", NpcMind.Layer.Scene);
            StoryActions.LeadOff(a, scenePlayer);
            Lock(a, false);
        }

        private static void FreeCast()
        {
            // A copy of the cast is walked, because Free removes each entry as it goes. NPCs the
            // scene spawned are then faded out.
            foreach (KeyValuePair<string, NpcActor> one in new List<KeyValuePair<string, NpcActor>>(_cast))
                Free(one.Key, one.Value);
            foreach (NpcActor made in _made)
                if (made != null) NpcFade.Out(made, Fades.Person, "-");
            _made.Clear();
            _cast.Clear();
            _ledWhenTaken.Clear();
            _walker = null;
        }

        // ───────────────────── STEP KINDS ─────────────────────
        private static StepKind KindOf(string[] w)
        {
            // A kind with verbs returns the StepVerb at VerbAt, so the verb's own Begin, Busy and
            // other hooks are used. An unknown word or verb gives null, and such steps are passed
            // over when they run.
            StepKind kind;
            if (w.Length == 0 || !Kinds.TryGetValue(w[0], out kind)) return null;
            if (kind.Verbs == null) return kind;
            StepVerb verb;
            if (w.Length <= kind.VerbAt || !kind.Verbs.TryGetValue(w[kind.VerbAt], out verb)) return null;
            return verb;
        }

        private static Dictionary<string, StepKind> Kinds
        {
            get
            {
                // Built on first use: the built-in kinds first, then modules register theirs. A
                // module using a built-in word replaces it.
                if (_kinds == null)
                {
                    _kinds = Builtin();
                    StoryModules.Steps();
                }
                return _kinds;
            }
        }

        // A step kind added by a module
        internal static void Register(string word, StepKind k)
        {
            // Goes through Kinds, so the built-in table exists before a module adds to it.
            Kinds[word] = k;
        }

        private static void Hold(float seconds)
        {
            // Every step that waits by time sets this deadline, and Waiting compares against it
            // for steps without their own Busy.
            _waitFor = Time.time + seconds;
        }

        private static Dictionary<string, StepKind> Builtin()
        {
            // One kind shared by weather, thor and shake. A trailing "all" is cut from the text
            // and passed to StoryAir as a flag instead. For example, "weather Storm 5 all" plays
            // "weather Storm 5" for all. _weatherAll stays set once any weather step used all,
            // until weather off. As a set-up only weather is replayed, and only locally.
            StepKind air = new StepKind(StepSeen.Own)
            {
                Usage = "weather <env> [s] [all] · weather off · thor [all] · shake <сила> [all]",
                Check = st => st.W[0] != "thor" && st.W.Length < 2 ? st.W[0] + ": мало слів" : null,
                Begin = (p, st) =>
                {
                    bool all = st.W[st.W.Length - 1] == "all";
                    if (st.W[0] == "weather")
                    {
                        _weather = st.W[1] != "off";
                        _weatherAll = _weather && (all || _weatherAll);
                    }
                    StoryAir.Play(all ? st.Text.Substring(0, st.Text.LastIndexOf("all")).Trim() : st.Text, all);
                },
                Setup = (p, st) =>
                {
                    if (st.W[0] == "weather")
                    {
                        _weather = st.W[1] != "off";
                        StoryAir.Play(st.W[st.W.Length - 1] == "all" ? st.Text.Substring(0, st.Text.LastIndexOf("all")).Trim() : st.Text, false);
                    }
                }
            };
            Dictionary<string, StepKind> kinds = new Dictionary<string, StepKind>();
            kinds.Add("wait", new StepKind(StepSeen.World)
            {
                Min = 1,
                Usage = "wait <секунд>",
                Begin = (p, st) => Hold(F(st.W[1], 1f))
            });
            // Waits until its conditions hold or its seconds run out, and is cut off 1 s after
            // that. The conditions are the text between the word until and the last '|'.
            kinds.Add("until", new StepKind(StepSeen.World)
            {
                Usage = "until <умови> | <секунд>",
                Check = st =>
                {
                    int bar = st.Text.LastIndexOf('|');
                    if (bar < 0) return "until <умови> | <секунд>";
                    List<string> bad = new List<string>();
                    StoryCond.Parse(st.Text.Substring(5, bar - 5), bad);
                    return bad.Count > 0 ? string.Join("; ", bad.ToArray()) : null;
                },
                Begin = (p, st) =>
                {
                    _until = Time.time + st.UntilSec;
                    _limit = _until + 1f;
                },
                Busy = (p, st) => Time.time < _until && !StoryCond.All(p, st.Until),
                Done = (p, st) => StoryCond.All(p, st.Until) ? "its condition holds" : "its condition NEVER held in its " + F(st.UntilSec) + " s"
            });
            kinds.Add("msg", new StepKind(StepSeen.Shared)
            {
                Min = 1,
                Usage = "msg <текст>",
                Begin = (p, st) =>
                {
                    string text = Grammar.Fix(Lang.T(Rest(st.Text, 1)), p);
                    if (MessageHud.instance != null)
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
                    StoryWatch.Line(text);
                }
            });
            kinds.Add("watchers", new StepKind(StepSeen.Shared)
            {
                Min = 1,
                Usage = "watchers take [camera] · watchers free   (забрати клавіші в тих, хто поруч, і дати їм камеру сцени; кінець сцени все повертає)",
                Check = st => st.W[1] == "free" || st.W[1] == "take" && (st.W.Length <= 2 || st.W[2] == "camera")
                    ? null : "watchers take [camera] · watchers free",
                Begin = WatchersStep,
                Setup = WatchersStep
            });
            kinds.Add("say", new StepKind(StepSeen.Own)
            {
                Min = 2,
                Usage = "say hugin|munin <текст>",
                Check = st => st.W[1] == "hugin" || st.W[1] == "munin" ? null : "say hugin|munin <текст>",
                Begin = (p, st) =>
                {
                    string text = Lang.T(Rest(st.Text, 2));
                    bool munin = st.W[1] == "munin";
                    // Without that raven on the player's shoulder the line is not said and the
                    // step does not wait.
                    if (!Shoulder.Present(p, munin)) return;
                    Hold(RavenSpeech.Seconds(text, RavenSpeech.Pace.Scene));
                    RavenSkills.StoryLine(munin, text);
                    Spoken(Plugin.RavenName(munin), text);
                }
            });
            kinds.Add("sub", new StepKind(StepSeen.Shared)
            {
                Min = 1,
                Usage = "sub <текст>",
                Begin = (p, st) =>
                {
                    string text = Grammar.Fix(Lang.T(Rest(st.Text, 1)), p);
                    float secs = RavenSpeech.Seconds(text, RavenSpeech.Pace.Scene);
                    Hold(secs);
                    // The subtitle is left off once the player is handed off, but the step still
                    // waits and watchers still get the line.
                    if (!_ownOff) StoryScreen.Sub(text, secs + 0.4f);
                    StoryWatch.Line(text);
                }
            });
            kinds.Add("bars", new StepKind(StepSeen.Own)
            {
                Min = 1,
                Usage = "bars on|off",
                Check = st => st.W[1] == "on" || st.W[1] == "off" ? null : "bars on|off",
                Begin = (p, st) => StoryScreen.Bars(st.W[1] == "on"),
                Setup = (p, st) => StoryScreen.Bars(st.W[1] == "on")
            });
            kinds.Add("camera", new StepKind(StepSeen.Own)
            {
                Min = 1,
                PlaceAfter = "look",
                Usage = "camera <місце|behind|over|face [кут] [м]|follow [вбік] [вгору] [назад]|off> [look …] [blend N|cut] [fov N] [live N] · camera shot <кадр> · camera move <кадр> <кадр> <с> [ease …] [wait] · camera orbit <що> <радіус> <висота> <градусів> <с> [wait] · camera on <хто> [close|medium|full|wide] [front|left|right|back|<градусів>] [low|high] [track] [push <м> <с>] [look …] [wait] · camera shoulder|two <хто> <на кого> [left|right] [push <м> <с>] [wait]",
                Check = CameraCheck,
                Busy = (p, st) => Time.time < _waitFor,
                Begin = (p, st) => CameraStep(p, st.W),
                Setup = (p, st) => CameraStep(p, st.W)
            });
            kinds.Add("fade", new StepKind(StepSeen.Own)
            {
                Min = 1,
                Usage = "fade out|in [секунд]   (увесь кадр у чорне й назад; крок чекає, поки скінчиться)",
                Check = st => st.W[1] == "out" || st.W[1] == "in" ? null : "fade out|in [секунд]",
                Begin = (p, st) =>
                {
                    // Fades over word 2 seconds (1.5 by default), and the step waits until the
                    // fade ends.
                    float secs = st.W.Length > 2 ? F(st.W[2], 1.5f) : 1.5f;
                    StoryScreen.Fade(st.W[1] == "out", secs);
                    Hold(secs);
                }
            });
            kinds.Add("player", PlayerKind());
            kinds.Add("prop", new StepKind(StepSeen.Own)
            {
                Min = 1,
                Usage = StoryProps.Usage,
                PlaceAfter = "from",
                PlaceOf = w => StoryProps.PlaceOf(w, 1),
                Check = st => StoryProps.Check(st.W, 1),
                Begin = PropStep,
                Setup = PropStep
            });
            kinds.Add("weather", air);
            kinds.Add("thor", air);
            kinds.Add("shake", air);
            kinds.Add("bolt", new StepKind(StepSeen.Own)
            {
                Min = 1,
                PlaceAt = 1,
                PlaceNot = new string[] { "near", "ahead" },
                Usage = "bolt near|ahead [n] [all] · bolt <місце> [n] [розкид] [all]",
                Begin = (p, st) =>
                {
                    // The count n leaves out a trailing all. Example: "bolt rock 3 all" sends
                    // "bolt <x y z of rock> 3 0" to all. near and ahead are sent as words with
                    // their count, 1 by default.
                    string[] w = st.W;
                    bool all = w[w.Length - 1] == "all";
                    int n = all ? w.Length - 1 : w.Length;
                    string line;
                    if (w[1] == "near" || w[1] == "ahead")
                    {
                        line = "bolt " + w[1] + " " + (n > 2 ? w[2] : "1");
                    }
                    else
                    {
                        Vector3 at;
                        if (!StoryWhere.Find(w[1], out at))
                        {
                            Note("bolt: нема місця «" + w[1] + "» — крок пропущено");
                            return;
                        }
                        line = "bolt " + V(at) + " " + (n > 2 ? w[2] : "1") + " " + (n > 3 ? w[3] : "0");
                    }
                    StoryAir.Play(line, all);
                }
            });
            kinds.Add("do", new StepKind(StepSeen.World)
            {
                Min = 1,
                Lasting = true,
                Usage = "do <дія квесту>",
                Check = st =>
                {
                    string bad = StoryActions.Check(st.Text.Substring(2).Trim(), true);
                    return bad == null ? null : "do: " + bad;
                },
                Begin = (p, st) => StoryActions.Do(p, null, st.Text.Substring(2).Trim())
            });
            kinds.Add("drop", new StepKind(StepSeen.World)
            {
                Min = 2,
                PlaceAt = 2,
                Lasting = true,
                Usage = "drop <предмет> <місце|player|npc.x>   (річ лишається на землі там)",
                Begin = (p, st) => Drop(p, st.W[1], st.W[2])
            });
            kinds.Add("door", new StepKind(StepSeen.World)
            {
                Min = 2,
                PlaceAt = 1,
                Lasting = true,
                Usage = "door <місце> open|close",
                Check = st => st.W[2] == "open" || st.W[2] == "close" ? null : "door <місце> open|close",
                Begin = (p, st) => Door(st.W[1], st.W[2] == "open")
            });
            kinds.Add("bird", BirdKind());
            kinds.Add("npc", NpcKind());
            return kinds;
        }

        private static void WatchersStep(Player p, Step st)
        {
            StoryWatch.Take(st.W[1] == "take", st.W.Length > 2 && st.W[2] == "camera");
        }

        // What is wrong with a step line, or null
        private static string Check(Step st)
        {
            // Validates a parsed line: an empty line, unknown first word, too few words, unknown
            // verb, too few words after the verb, then the kind's or verb's own check. Returns the
            // first problem, or null when the line is fine.
            string[] w = st.W;
            if (w.Length == 0) return "порожній крок";
            StepKind kind;
            if (!Kinds.TryGetValue(w[0], out kind))
                return "невідомий крок «" + w[0] + "» (є: " + string.Join(", ", new List<string>(Kinds.Keys).ToArray()) + ")";
            if (w.Length - 1 < kind.Min)
                return kind.Usage.Length > 0 ? kind.Usage : w[0] + ": мало слів";
            if (kind.Verbs != null)
            {
                StepVerb verb;
                if (!kind.Verbs.TryGetValue(w[kind.VerbAt], out verb))
                    return w[0] + ": невідоме «" + w[kind.VerbAt] + "» (є: " + string.Join(", ", new List<string>(kind.Verbs.Keys).ToArray()) + ")";
                if (w.Length - 1 - kind.VerbAt < verb.Min)
                    return verb.Usage.Length > 0 ? verb.Usage : kind.Usage;
                return verb.Check != null ? verb.Check(st) : null;
            }
            return kind.Check != null ? kind.Check(st) : null;
        }

        // A player walk's own time limit becomes the step's
        private static void WalkClock()
        {
            // A walk that is running sets the step's cut-off 2 s after its own deadline.
            if (StoryWalk.On) _limit = StoryWalk.Until + 2f;
        }

        /// <summary>
        /// The player step: an Own kind with the verb at word 1. go, back and arrive wait on the
        /// walk unless nowait is given; stop waits on the halt; clip waits the clip's length; mark
        /// waits for the mark. face, look, gait and pace do not wait.
        /// </summary>
        private static StepKind PlayerKind()
        {
            StepKind kind = new StepKind(StepSeen.Own)
            {
                Min = 1,
                VerbAt = 1,
                Usage = PlayerUsage
            };
            Dictionary<string, StepVerb> verbs = new Dictionary<string, StepVerb>();
            verbs.Add("face", new StepVerb(StepSeen.Own)
            {
                Min = 1,
                PlaceAt = 2,
                Begin = (p, st) =>
                {
                    Vector3 at;
                    if (!StoryWhere.Find(st.W[2], out at))
                    {
                        Note("player face: нема місця «" + st.W[2] + "» — крок пропущено");
                        return;
                    }
                    // slow counts only when it comes after the place word.
                    StoryWalk.Face(p, at - p.transform.position, Array.IndexOf(st.W, "slow") > 2);
                    StoryLook.At(st.W[2]);
                },
                Setup = (p, st) =>
                {
                    StoryLook.At(st.W[2]);
                    Vector3 at;
                    if (FLookYaw == null || !StoryWhere.Find(st.W[2], out at)) return;
                    // Writes the look direction straight into the character and turns the body to
                    // it, so a set-up faces the place at once.
                    FLookYaw.SetValue(p, Quaternion.LookRotation(Flat(at - p.transform.position)));
                    p.FaceLookDirection();
                }
            });
            verbs.Add("look", new StepVerb(StepSeen.Own) { Min = 1, PlaceAt = 2, PlaceNot = new string[] { "forward" }, Begin = PlayerLook, Setup = PlayerLook });
            verbs.Add("gait", new StepVerb(StepSeen.Own) { Min = 1, Begin = PlayerGait, Setup = PlayerGait, Busy = (p, st) => false });
            verbs.Add("pace", new StepVerb(StepSeen.Own)
            {
                Min = 1,
                Begin = (p, st) => StoryWalk.Pace(st.W[2]),
                Busy = (p, st) => false
            });
            verbs.Add("stop", new StepVerb(StepSeen.Own)
            {
                Begin = (p, st) => StoryWalk.Halt(st.W.Length > 2 ? F(st.W[2], 0.8f) : 0.8f),
                Busy = (p, st) => StoryWalk.Halting,
                Done = (p, st) => StoryWalk.Outcome
            });
            verbs.Add("emote", new StepVerb(StepSeen.Own)
            {
                Min = 1,
                Begin = (p, st) =>
                {
                    if (st.W[2] == "stop")
                    {
                        Gestures.StopEmote(p);
                        return;
                    }
                    // Marks the coming emote as the scene's for one second. StartEmote gets true
                    // (play once) unless loop is given.
                    EmoteTalk.OursUntil = Time.time + 1f;
                    p.StartEmote(st.W[2], Array.IndexOf(st.W, "loop") < 0);
                }
            });
            verbs.Add("clip", new StepVerb(StepSeen.Own)
            {
                Min = 1,
                Begin = (p, st) =>
                {
                    if (st.W[2] == "none")
                    {
                        Gestures.SceneEnd(p, PoseFade);
                        return;
                    }
                    PAnimClip clip = BodyClips.Find(st.W[2]);
                    if (clip == null || !Gestures.Scene(p, st.W[2], PoseFade))
                    {
                        Note("player clip: нема кліпу «" + st.W[2] + "» — крок пропущено");
                        return;
                    }
                    // A looping clip, or nowait, lets the scene go on at once; otherwise the step
                    // waits the clip's length.
                    if (!clip.Loop && Array.IndexOf(st.W, "nowait") < 0)
                        Hold(clip.Length);
                },
                Done = (p, st) => st.W[2] == "none" ? null : ClipOn(p, st.W[2])
            });
            verbs.Add("mark", new StepVerb(StepSeen.Own)
            {
                Min = 1,
                Begin = (p, st) =>
                {
                    // A mark already passed, or one that does not exist, does not wait; only a
                    // missing mark is noted.
                    if (!MarkAhead(p, st.W[2]))
                    {
                        if (MarkTime(p, st.W[2]) < 0f)
                            Note("player mark: у кліпі на гравці нема мітки «" + st.W[2] + "» — крок пропущено");
                        return;
                    }
                    Hold(st.W.Length > 3 ? F(st.W[3], 30f) : 30f);
                },
                Busy = (p, st) => Time.time < _waitFor && MarkAhead(p, st.W[2]),
                Done = (p, st) => MarkSaid(p, st.W[2])
            });
            verbs.Add("go", new StepVerb(StepSeen.Own)
            {
                Min = 2,
                PlaceAt = 2,
                Begin = (p, st) =>
                {
                    string[] w = st.W;
                    string why = StoryWalk.Go(p, w[2], F(w[3], 1f), Array.IndexOf(w, "front") > 0, Array.IndexOf(w, "run") > 0,
                        Array.IndexOf(w, "keep") > 0, Array.IndexOf(w, "soft") > 0, Array.IndexOf(w, "before") > 0);
                    if (why != null)
                    {
                        Note("player go: " + why + " — крок пропущено");
                        return;
                    }
                    WalkClock();
                },
                Setup = (p, st) =>
                {
                    // stands him at the walk's end at once
                    string[] w = st.W;
                    // As a set-up the walk is planned and then stopped at once, and the player is
                    // put at its end facing its way. A plan that fails leaves the player where
                    // they are.
                    if (StoryWalk.Go(p, w[2], F(w[3], 1f), Array.IndexOf(w, "front") > 0, false, false, false, Array.IndexOf(w, "before") > 0) != null) return;
                    Vector3 target = StoryWalk.Target;
                    Vector3 way = StoryWalk.Way;
                    StoryWalk.Stop();
                    StoryWalk.Put(p, target, way);
                },
                Busy = (p, st) => StoryWalk.On && Array.IndexOf(st.W, "nowait") < 0,
                Late = st => StoryWalk.Stop(),
                Done = (p, st) => StoryWalk.Outcome
            });
            verbs.Add("back", new StepVerb(StepSeen.Own)
            {
                Min = 1,
                Begin = (p, st) =>
                {
                    StoryWalk.Back(p, F(st.W[2], 1.2f));
                    WalkClock();
                },
                Busy = (p, st) => StoryWalk.On && Array.IndexOf(st.W, "nowait") < 0,
                Late = st => StoryWalk.Stop(),
                Done = (p, st) => StoryWalk.Outcome
            });
            verbs.Add("arrive", new StepVerb(StepSeen.Own)
            {
                Begin = (p, st) => WalkClock(),
                Busy = (p, st) => StoryWalk.On && StoryWalk.Left(p) > (st.W.Length > 3 ? F(st.W[3], 0f) : 0f),
                Late = st =>
                {
                    // Given metres, the walk is left running past the cut-off; without them it is
                    // stopped.
                    if (st.W.Length <= 3) StoryWalk.Stop();
                },
                Done = (p, st) => StoryWalk.On ? "still walking, " + F(StoryWalk.Left(p)) + " m left" : StoryWalk.Outcome
            });
            kind.Verbs = verbs;
            return kind;
        }

        private static void PlayerLook(Player p, Step st)
        {
            // Problems are only noted; the step goes on either way.
            string why = StoryLook.At(st.W[2]);
            if (why != null) Note(why);
        }

        private static void PlayerGait(Player p, Step st)
        {
            string why = StoryGait.Set(p, st.W[2]);
            if (why != null) Note(why);
        }

        // ───────────────────── PARSE & CHECK ─────────────────────
        internal static void Load()
        {
            // Installs the NPC hooks on every call, since Wire returns at once after the first;
            // reads the files only once.
            Wire();
            if (!_loaded) Reload();
        }

        // Places named by a scene and its steps must exist; clips the player
        // plays one after another are logged when their join shows
        private static void CheckPlaces(SceneDef s)
        {
            // Adds an error for a scene place or step place StoryWhere cannot explain. For player
            // clips played one after another, a join gap over 3 is logged, not counted as an
            // error.
            string head = s.From + " [" + s.Id + "]: ";
            if (s.Place.Length > 0 && StoryWhere.Why(s.Place) != null)
                Errors.Add(head + "place — " + StoryWhere.Why(s.Place));
            PAnimClip prev = null;
            foreach (Step st in s.Steps)
            {
                string[] w = st.W;
                if (w[0] == "player" && w.Length > 2 && w[1] == "clip")
                {
                    PAnimClip next = BodyClips.Find(w[2]);
                    string gap;
                    if (prev != null && next != null && BodyClips.JoinGap(prev, next, out gap) > 3f)
                        Story.Log("scene " + s.Id + ":" + st.Num + ": the join " + prev.Name + " > " + next.Name +
                            " shows (" + gap + ")");
                    prev = next;
                }
                string place = st.Kind != null ? st.Kind.PlaceWord(w) : null;
                if (place != null)
                {
                    string why = StoryWhere.Why(place);
                    if (why != null)
                        Errors.Add(s.From + ":" + st.Num + ": " + why);
                }
            }
        }

        // Whether a scene spawns this cast member itself (then it is not looked for before it runs)
        private static bool Spawned(SceneDef s, string who)
        {
            // True when a step spawns this name, so TryPlay does not wait for it before the scene
            // runs.
            foreach (Step st in s.Steps)
                if (st.W.Length > 2 && st.W[0] == "npc" && st.W[1] == who && st.W[2] == "spawn") return true;
            return false;
        }

        /// <summary>
        /// Looks only at what Parse has read so far, so a second scene with the same id is caught
        /// as it is read.
        /// </summary>
        private static SceneDef Find0(string id)
        {
            foreach (SceneDef s in Scenes)
                if (s.Id == id) return s;
            return null;
        }

        private static List<Cond> Conds(string val, string at)
        {
            // Parse problems are added to Errors with the location prefix, and what could be read
            // is still returned.
            List<string> bad = new List<string>();
            List<Cond> c = StoryCond.Parse(val, bad);
            foreach (string b in bad) Errors.Add(at + b);
            return c;
        }

        internal static void Reload()
        {
            // _loaded is set first, so a Find during the read does not start another Reload. Track
            // conditions are registered before parsing so scene conditions can name them. All
            // files are read before any place is checked, and shots and sounds are read again with
            // the scenes.
            _loaded = true;
            StoryTrackConds.Register();
            Scenes.Clear();
            Errors.Clear();
            foreach (KeyValuePair<string, string> one in StoryFiles.All("scenes", Folder, Blueprint.On))
                Parse(one.Key, one.Value);
            foreach (SceneDef s in Scenes) CheckPlaces(s);
            foreach (string e in Errors) Story.Log("scenes: " + e);
            // the shot and sound sets are read again with the scenes
            StoryShots.Again();
            AudioBank.Again();
            Story.Log("scenes: " + Scenes.Count + " loaded" +
                (Errors.Count > 0 ? ", " + Errors.Count + " problems" : ""));
        }

        /// <summary>
        /// Reads lines in order; "[scene &lt;id&gt;]" opens a scene. A bad or duplicate id sets the
        /// current scene to null, so each line up to the next header is an error. Key lines (roams,
        /// alone, needs, check, test, place, guard) set fields; any other line is a step. Bad steps
        /// are reported and left out.
        /// </summary>
        private static void Parse(string file, string text)
        {
            SceneDef cur = null;
            foreach (KeyValuePair<int, string> pair in StoryFiles.Lines(text))
            {
                string d = pair.Value;
                string at = file + ":" + pair.Key + ": ";
                if (d.StartsWith("[scene ") && d.EndsWith("]"))
                {
                    string id = d.Substring(7, d.Length - 8).Trim();
                    if (!Story.GoodName(id)) { Errors.Add(at + "погана назва сцени"); cur = null; continue; }
                    if (Find0(id) != null) { Errors.Add(at + "сцена «" + id + "» уже є — ця пропущена"); cur = null; continue; }
                    cur = new SceneDef { Id = id, From = file };
                    Scenes.Add(cur);
                    continue;
                }
                if (cur == null) { Errors.Add(at + "рядок поза сценою"); continue; }
                if (d.StartsWith("roams:"))
                {
                    string v = d.Substring(6).Trim();
                    // Any other value, including none, means no.
                    cur.Roams = v == "yes" || v == "так" || v == "1";
                    continue;
                }
                if (d.StartsWith("alone:"))
                {
                    string v = d.Substring(6).Trim();
                    cur.Alone = v == "yes" || v == "так" || v == "1";
                    continue;
                }
                if (d.StartsWith("needs:")) { cur.NeedsText = d.Substring(6).Trim(); cur.Needs = Conds(cur.NeedsText, at); continue; }
                if (d.StartsWith("check:")) { cur.Check = d.Substring(6).Trim(); continue; }
                if (d.StartsWith("test:"))
                {
                    // more 'test:' lines add to it
                    cur.Test = cur.Test.Length > 0 ? cur.Test + "; " + d.Substring(5).Trim() : d.Substring(5).Trim();
                    continue;
                }
                if (d.StartsWith("place:")) { cur.Place = d.Substring(6).Trim(); continue; }
                if (d.StartsWith("guard:"))
                {
                    string v = d.Substring(6).Trim();
                    if (v == "off") { cur.Guard = 0f; continue; }
                    float g = F(v, -1f);
                    // Accepts 1 to 80 m; anything else is an error and leaves the default -1.
                    if (g > 0f && g <= 80f) cur.Guard = g;
                    else Errors.Add(at + "guard: <метрів 1–80> | off");
                    continue;
                }
                Step st = new Step { Line = d, Text = d, Num = pair.Key };
                if (d.StartsWith("if "))
                {
                    // The condition ends at the first colon: "if <cond>: npc bo go gate" runs "npc
                    // bo go gate" only when <cond> holds.
                    int colon = d.IndexOf(':');
                    if (colon < 0) { Errors.Add(at + "if <умови>: <крок>"); continue; }
                    st.If = Conds(d.Substring(3, colon - 3), at);
                    st.Text = d.Substring(colon + 1).Trim();
                }
                st.W = st.Text.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string bad = Check(st);
                if (bad != null) { Errors.Add(at + bad); continue; }
                // Every npc name a step uses joins the cast, except for verbs marked NotCast and
                // names this scene spawns; names are added once.
                if (st.W[0] == "npc" && st.W.Length > 2 && !st.Kind.NotCast &&
                    !cur.Cast.Contains(st.W[1]) && !Spawned(cur, st.W[1])) cur.Cast.Add(st.W[1]);
                if (st.W[0] == "until")
                {
                    // Check already ensured a '|' exists. Example: "until <cond> | 20" waits up to
                    // 20 s, and a time that is not a number gives 10.
                    int colon = st.Text.LastIndexOf('|');
                    st.Until = StoryCond.Parse(st.Text.Substring(5, colon - 5), null);
                    st.UntilSec = F(st.Text.Substring(colon + 1).Trim(), 10f);
                }
                cur.Steps.Add(st);
            }
        }

        // ───────────────────── TUNING ─────────────────────
        internal static float HandOverMost = 3f;
        /// <summary>
        /// Args of the last come and the last land or circle, for BirdSync to replay to a newly
        /// arrived player.
        /// </summary>
        private static string _birdCome = "";
        private static string _birdLast = "";
        private static string _birdLastArgs = "";
        internal static float PerchMin = 0.45f;
        internal static float PerchMax = 3.5f;
        internal static float HoverAhead = 4.5f;
        internal static float FollowSide = 0.32f;
        internal static float FollowUp = 0.08f;
        internal static float FollowBack = 0.95f;
        internal static float FollowEase = 5f;
        internal static float FollowAhead = 6f;
        internal static float FaceDist = 1.15f;
        internal static float FaceUp = 0.05f;
        internal static float FaceFov = 38f;
        internal static float FaceNearer = 0.7f;
        internal static float FaceOver = 1.2f;
        internal static float LensRoom = 0.25f;
        /// <summary>
        /// Tried in order: close to the front, alternating sides, widening, and straight behind
        /// last.
        /// </summary>
        private static readonly float[] FaceAngles = new float[] { 28f, -28f, 60f, -60f, 95f, -95f, 130f, -130f, 180f };
        internal static float AimRoom = 0.3f;
        internal static float FrontRoom = 0.3f;
        internal static float FrontFar = 1.5f;
        /// <summary>
        /// Terrain layer, removed from the front-room check in LensClear so the ground in front of
        /// a low lens does not reject it.
        /// </summary>
        private static readonly int Land = LayerMask.GetMask("terrain");
        internal static float BodyWide = 0.35f;
        internal static float BodyOwn = 0.5f;
        internal static float BodyNear = 14f;
        internal static float BodyBeside = 0.4f;
        internal static float BodyClose = 2f;
        internal static float BodyCloseShare = 0.45f;
        /// <summary>
        /// Blocking people as (feet, eye) pairs, filled by People and read by Between; each lens
        /// search refills it.
        /// </summary>
        private static readonly List<KeyValuePair<Vector3, Vector3>> _people = new List<KeyValuePair<Vector3, Vector3>>();
        private static readonly Character[] NoOne = new Character[0];
        internal static float LowOver = 1f;
        internal static float PlaceUp = 1.2f;
        internal static float BirdUp = 0.12f;
        internal static float SkullUp = 0.08f;
        internal static readonly string[] OnSizes = new string[] { "close", "medium", "full", "wide" };
        internal static readonly string[] OnAngles = new string[] { "front", "right", "back", "left" };
        internal static readonly float[] OnAngleDeg = new float[] { 0f, 90f, 180f, -90f };
        internal static float OnMedium = 2.2f;
        internal static float OnMediumFov = 42f;
        internal static float OnFull = 4.2f;
        internal static float OnFullFov = 48f;
        internal static float OnWide = 8f;
        internal static float OnWideFov = 58f;
        internal static float OnBodyDown = 0.6f;
        internal static float OnLow = -0.9f;
        internal static float OnHigh = 1.6f;
        internal static float OnGround = 0.4f;
        internal static float OnMediumDown = 0.25f;
        internal static float TrackStep = 0.2f;
        internal static float TrackTurn = 10f;
        private static readonly float[] OnBeside = new float[] { 0f, 20f, -20f, 40f, -40f };
        internal static float PushSecs = 3f;
        internal static float PushStop = 0.6f;
        // the side of the line between two people each pair was filmed from
        private static readonly Dictionary<string, Vector3> _lines = new Dictionary<string, Vector3>();
        internal static float TwoMin = 2.5f;
        internal static float TwoPer = 0.9f;
        internal static float TwoAdd = 1.5f;
        internal static float TwoFov = 50f;
        internal static float TwoDown = 0.3f;
        internal static float TwoFar = 7f;
        private static readonly float[] TwoOff = new float[] { 0f, 15f, -15f, 30f, -30f };
        internal static float ShoulderBack = 3f;
        internal static float ShoulderUp = 1.1f;
        internal static float RePick = 0.5f;
        private static readonly float[] Angles = new float[] { 25f, -25f, 45f, -45f, 70f, -70f, 0f, 110f, -110f };
        private static readonly Dictionary<string, NpcActor> _cast = new Dictionary<string, NpcActor>();
        private static readonly Dictionary<NpcActor, long> _ledWhenTaken = new Dictionary<NpcActor, long>();
        private static readonly List<NpcActor> _made = new List<NpcActor>();
        internal static float RunFrom = 12f;
        /// <summary>
        /// ZDO key of the scene lock text "&lt;player&gt;@&lt;until&gt;" on an NPC.
        /// </summary>
        internal static readonly int KScene = StringExtensionMethods.GetStableHashCode("RavenWatch_npcScene");
        internal static float LockFor = 15f;
        internal static float LockRenew = 5f;
        internal static float BeforeNear = 0.15f;
        internal static float SpawnIn = 2.5f;

        /// <summary>
        /// One step line. Kind is looked up from W on first use and then cached, so it sees the
        /// kinds registered by then.
        /// </summary>
        internal sealed class Step
        {
            // The step's kind, looked up on first use
            private StepKind _kind;
            internal StepKind Kind
            {
                get { return _kind ?? (_kind = KindOf(W)); }
            }
            public string Text = ""; // without the condition
            public List<Cond> If;    // the step runs only when everything holds – else it is skipped
            public string Line = ""; // as written
            public int Num;          // its line in the file
            public float UntilSec = 10f;
            public List<Cond> Until; // 'until' waits for these (AND'ed), at most UntilSec
            public string[] W = new string[0];
        }

        /// <summary>
        /// One parsed scene. Steps keep file order; Cast lists the names TryPlay waits for before
        /// starting.
        /// </summary>
        internal sealed class SceneDef
        {
            public string Id = "";
            public string From = "";
            public readonly List<Step> Steps = new List<Step>();
            // What must hold before the scene may run (empty: nothing)
            public List<Cond> Needs;
            public string NeedsText = "";
            // Where the scene runs, and what it does (for its testers)
            public string Place = "";
            public string Check = "";
            // How a save is tested for this scene
            public string Test = "";
            // How close a foe may come (0: off, -1: the default)
            public float Guard = -1f;
            // Stand-ins of the cast are hidden while it runs
            public bool Alone;
            // The player may walk away from its place
            public bool Roams;
            // The NPCs its steps name, except those it spawns itself
            public readonly List<string> Cast = new List<string>();
        }

        // What a camera word films
        private sealed class Subject
        {
            /// <summary>
            /// Readers filled by Who. Tall marks a character, which shots aim lower on; Low marks a
            /// thing, for which RoundSpot keeps the lens above the ground.
            /// </summary>
            public Func<Vector3> Head;
            public Func<Vector3> Front;
            public bool Tall;
            public bool Low;
            public Character Body;
        }

        // A 'camera on|shoulder|two' line, read
        internal sealed class Framing
        {
            /// <summary>
            /// Side 1 is left, −1 right, 0 not asked. Angle NaN means no angle was asked; PushM 0
            /// means no push.
            /// </summary>
            public int Side;
            public bool Track;
            public float PushM;
            public string A = "";
            public string B = "";
            public string Size = "medium";
            public string Tilt = "";
            public string Wrong = "";
            public float Angle = float.NaN;
            public float PushS = PushSecs;
        }

        // A kind of step:
        //   Check   — what is wrong with a line of it, or null
        //   Begin   — what it does when its turn comes
        //   Busy    — not null: the scene waits until it says false
        //   Late    — runs when it is cut off at its time limit
        //   Done    — what came of it, told in the log at its end
        //   Lasting — a change to the world, committed once done and applied
        //             when a scene is finished without playing
        //   Setup   — the state it leaves, laid down when a scene starts past it
        //   PlaceAt/PlaceAfter/PlaceNot/PlaceOf — where its place word stands
        internal class StepKind
        {
            /// <summary>
            /// Which audience the step belongs to; Own steps are skipped once the player is handed
            /// off.
            /// </summary>
            internal readonly StepSeen Seen;
            internal StepKind(StepSeen seen)
            {
                Seen = seen;
            }
            public int Min;
            public string Usage = "";
            public Func<Step, string> Check;
            public Action<Player, Step> Begin;
            public Func<Player, Step, bool> Busy;
            public Action<Step> Late;
            public Func<Player, Step, string> Done;
            public bool Lasting;
            public Action<Player, Step> Setup;
            public int PlaceAt;
            public string PlaceAfter; // the place is the word after this one
            public string[] PlaceNot; // words at the place's index that are not places
            public Func<string[], string> PlaceOf; // when the place is found some other way
            public bool NotCast;      // 'npc <who>' with this verb does not make him a cast member
            public Dictionary<string, StepVerb> Verbs; // the kind's verbs, at word VerbAt
            public int VerbAt;

            // the step's place word, or null if it names none
            internal string PlaceWord(string[] w)
            {
                // PlaceOf wins when set. With PlaceAfter, the place is the word after that one, or
                // none if it is absent. Example: "bird come at rock" gives "rock". A word listed
                // in PlaceNot there is not a place.
                if (PlaceOf != null) return PlaceOf(w);
                int at = PlaceAt;
                if (PlaceAfter != null)
                {
                    at = Array.IndexOf(w, PlaceAfter);
                    at = at > 0 ? at + 1 : 0;
                }
                if (at <= 0 || at >= w.Length) return null;
                return PlaceNot == null || Array.IndexOf(PlaceNot, w[at]) < 0 ? w[at] : null;
            }
        }

        // One verb of a step kind
        internal sealed class StepVerb : StepKind
        {
            /// <summary>
            /// A verb carries its own hooks and its own Seen; KindOf returns it in place of its
            /// parent kind.
            /// </summary>
            internal StepVerb(StepSeen seen) : base(seen)
            {
            }
        }

        /// <summary>
        /// An npc verb body: the player, the step, its words and the NPC found for word 1.
        /// </summary>
        private delegate void PersonVerb(Player p, Step st, string[] w, NpcActor a);

        // Who a step is for: the world, everyone watching, or this player alone
        internal enum StepSeen
        {
            /// <summary>
            /// World steps change the world, Shared steps are seen by watchers too, and Own steps
            /// act on this player alone.
            /// </summary>
            World,
            Shared,
            Own
        }
    }
}
