using System;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The audience watches the story: one helper's scene is played on
    /// every client in range over a per-scene ZRoutedRpc. Lines and the
    /// camera pose travel; each client sees what it can from where it stands.
    /// A holder is the player whose writ it is; if the holder dies, logs out
    /// or moves away it abandons. Whoever holds may send the camera.
    /// </summary>
    internal static class StoryWatch
    {
        /// <summary>
        /// The three RPC names must be the same on every client; a renamed one is never heard by
        /// peers still using the old name.
        /// </summary>
        private const string Rpc = "RavenWatch_StoryWatch";
        private const string RpcPose = "RavenWatch_StoryWatchPose";
        private const string RpcSync = "RavenWatch_StoryWatchSync";
        /// <summary>
        /// Unit separator between speaker and line, so a name holding spaces or punctuation still
        /// splits cleanly on the receiving side.
        /// </summary>
        private const char Apart = '\x1F';
        internal static float PulseEvery = 2f;
        internal static float Silence = 6f;        // in seconds without a word = the director's gone
        internal static float Range = 100f;        // trigger radius
        internal static float PoseEvery = .1f;
        internal static float PoseLost = 1f;       // in seconds without a frame: fall back on your own game
        internal static float ResumeFor = 30f;     // in seconds the witnesses carry on from your table
        private static bool _shared, _take, _takeCam;
        private static float _pulseAt, _poseAt;
        private static Vector3 _lastAt;
        private static long _dir;                  // the sender we follow; 0 = nobody
        private static string _scene = "", _watching = "", _resume = "";
        private static int _at;
        private static int _resumeAt;              // the scene last watched: step to continue from
        private static float _heard, _resumeUntil;
        private static float _poseHeard;
        private static bool _holds, _holdsCam, _camOn;
        private static StoryCamera.Pose _pose;
        private static bool _fighting;

        internal static void Begin(StoryScenes.SceneDef s)
        {
            // The scene's own flags go back to not-holding; Leave then drops whatever other
            // director this client was watching, since it now runs its own scene.
            _scene = s.Id; _shared = !s.Alone; _take = _takeCam = false;
            Leave();
            // The first pulse goes out at once, before the scene's first step, so nearby clients
            // follow the scene in time for its first line.
            _pulseAt = 0f; Tick();
        }

        internal static void Tick()
        {
            // Nothing is pulsed for a scene marked Alone or before the routed RPC exists.
            if (!_shared || (object)ZRoutedRpc.instance == null) return;
            // Kept so a pulse sent while the local player is briefly null still carries the last
            // known position, not the origin.
            if (Player.m_localPlayer != null) _lastAt = Player.m_localPlayer.transform.position;
            if (Time.time >= _pulseAt)
            {
                _pulseAt = Time.time + PulseEvery;
                Send("on", "");
            }
            // Camera poses go out only with a camera hold, at most every PoseEvery (ten a second
            // at .1), and only while the story camera runs.
            if (!_takeCam || !StoryCamera.Active || Time.time < _poseAt) return;
            _poseAt = Time.time + PoseEvery;
            StoryCamera.Pose p = StoryCamera.Now();
            ZPackage pkg = new ZPackage();
            pkg.Write(p.At);
            pkg.Write(p.Rot);
            pkg.Write(p.Fov);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcPose, pkg);  // everyone: holders are a matter of scenes
        }

        internal static void Take(bool on, bool camera)
        {
            _take = on;
            _takeCam = on && camera;    // only a holder keeps a camera
            // Resets the pulse clock so watchers hear the new hold state on the next Tick instead
            // of up to PulseEvery later.
            _pulseAt = 0f;
        }

        internal static void Line(string text) { Line("", text); }
        internal static void Line(string who, string text)
        {
            if (_shared) Send("line", (who ?? "") + Apart + text);
        }

        internal static void End(bool broken, int at)
        {
            // A broken scene sends "stop" with the step reached, which lets watchers resume; a
            // finished one sends "end", which only makes them leave.
            if (_shared) Send(broken ? "stop" : "end", "", at);
            _shared = false; _take = _takeCam = false;
        }

        private static void Send(string what, string text) { Send(what, text, StoryScenes.At); }
        private static void Send(string what, string text, int at)
        {
            Player p = Player.m_localPlayer;
            if ((object)ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(what);
            pkg.Write(_scene);
            pkg.Write(at);              // the step the sender has reached
            // Field order here must match the reads in OnMsg exactly; ZPackage has no field names.
            pkg.Write(p != null ? p.transform.position : _lastAt);
            pkg.Write(_take);
            pkg.Write(_takeCam);
            pkg.Write(text);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        }

        /// <summary>
        /// True while the director's writ is ours to perform. Not while we
        /// fight or are dead.
        /// </summary>
        internal static bool Holds { get { return _dir != 0 && _holds && !_fighting; } }

        private static void OnMsg(long sender, ZPackage pkg)
        {
            string what = pkg.ReadString();
            string scene = pkg.ReadString();
            int at = pkg.ReadInt();
            Vector3 p = pkg.ReadVector3();
            bool holds = pkg.ReadBool();
            bool camera = pkg.ReadBool();
            string text = pkg.ReadString();
            Player me = Player.m_localPlayer;
            // Every field is read before any early return so the package is consumed in full; own
            // echoes and clients running a scene of their own ignore it.
            if (me == null || sender == ZDOMan.GetSessionID() || StoryScenes.Playing.Length > 0) return;
            if (what == "on")
            {
                if (Vector3.Distance(p, me.transform.position) > Range)
                {
                    if (_dir == sender) Leave();    // they moved away: fall back on our own
                    return;
                }
                // A second director inside Range is ignored while the current one was heard within
                // Silence; after that the newcomer takes over.
                if (_dir != 0 && _dir != sender && Time.time - _heard < Silence) return;   // another is here
                if (_dir != sender || _watching != scene)
                {
                    Leave();
                    _dir = sender; _watching = scene;
                    Story.Log("watch: joined «" + scene + "» at its step " + (at + 1));
                    // Only on joining: the director answers through OnSync with what its scene has
                    // decided so far.
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcSync, new object[] { });
                }
                // _at and _heard update on every pulse; Look treats Silence seconds without one as
                // the director being gone.
                _at = at; _heard = Time.time;
                _holds = holds; _holdsCam = camera;
                return;
            }
            // Lines, stops and ends count only from the director being followed.
            if (_dir != sender) return;
            if (what == "line")
            {
                int cut = text.IndexOf(Apart);
                string name = cut >= 0 ? text.Substring(0, cut) : "";
                string line = cut >= 0 ? text.Substring(cut + 1) : text;
                // Subtitle stays for the reading time of the line plus .4 s.
                StoryScreen.Sub(name, line, RavenSpeech.Seconds(line, RavenSpeech.Pace.Scene) + .4f);
                return;
            }
            if (what == "stop")     // the scene broke off: remember where, for whoever stayed
            {
                _resume = scene;
                _resumeAt = From(scene, at);
                _resumeUntil = Time.time + ResumeFor;
            }
            Leave();
        }

        private static void OnPose(long sender, ZPackage pkg)
        {
            // Read before the checks so the package is always consumed in the order Tick wrote it.
            StoryCamera.Pose p = new StoryCamera.Pose {
                At = pkg.ReadVector3(), Rot = pkg.ReadQuaternion(), Fov = pkg.ReadSingle(),
            };
            if (_dir != sender || !_holdsCam || _fighting) return;  // only our holder, only while our scene runs
            _pose = p; _poseHeard = Time.time;
            if (_camOn) return;
            _camOn = true;
            // The camera reads _pose through the lambda, so later frames move it without another
            // Shot call.
            StoryCamera.Shot(() => _pose, .5f);
            StoryScreen.Bars(true);
        }

        /// <summary>
        /// A new watcher asks the sender for what it has decided so far.
        /// </summary>
        private static void OnSync(long sender)
        {
            if (StoryScenes.Playing.Length > 0) StoryScenes.BirdSync(sender);
        }

        private static void CamOff()
        {
            if (!_camOn) return;
            _camOn = false;
            StoryCamera.Off(1f);
            StoryScreen.Bars(false);
        }

        private static void Leave()
        {
            CamOff();
            _dir = 0;
            _watching = "";
            _holds = _holdsCam = false;
        }

        /// <summary>Called each frame on your screen: a fight on screen pauses the witness.</summary>
        internal static void Look(Player p)
        {
            if (_dir == 0) return;
            // A fight or death only pauses the shared camera; the watch itself goes on.
            _fighting = p.IsDead() || Senses.Pressed(p);
            if (Time.time - _heard > Silence)
            {
                Story.Log("watch: nothing heard of «" + _watching + "» for " + Silence + " s: its director is gone");
                _resume = _watching;        // the holder is gone: carry on from here
                _resumeAt = From(_watching, _at);
                _resumeUntil = Time.time + ResumeFor;
                Leave();
                return;
            }
            // The camera drops back to the player's own view when the hold is lost, a fight
            // starts, or no pose came for PoseLost seconds.
            if (_camOn && (!_holdsCam || _fighting || Time.time - _poseHeard > PoseLost)) CamOff();
        }

        private static int From(string scene, int at)
        {
            StoryScenes.SceneDef c = StoryScenes.Find(scene);
            // Out of range or unknown scene: resume after the step, never below 0; for example at
            // = -1 gives 0.
            if (at < 0 || c == null || at >= c.Steps.Count) return Mathf.Max(0, at + 1);
            StoryScenes.StepKind k = c.Steps[at].Kind;
            // A lasting step is treated as done and resumes at the next one; any other step
            // replays. With at = 3 lasting, resume is 4.
            return k == null || !k.Lasting ? at : at + 1;
        }

        /// <summary>A scene that just ended over your head, and from which step.</summary>
        internal static bool Resume(string scene, out int at)
        {
            at = _resumeAt;
            // Only the same scene, and only within ResumeFor seconds of the stop or silence.
            return _resume == scene && Time.time < _resumeUntil;
        }

        internal static void Resumed() { _resume = ""; }

        /// <summary>Must run after ZRoutedRpc.instance is reachable (first Update).</summary>
        internal static void RegisterRpcs()
        {
            // Registration goes on ZRoutedRpc.instance, so it cannot run before that exists.
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnMsg);
            ZRoutedRpc.instance.Register<ZPackage>(RpcPose, OnPose);
            ZRoutedRpc.instance.Register(RpcSync, OnSync);
        }
    }
}
