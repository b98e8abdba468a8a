/*
 * Turns raven lines into spoken audio through one pluggable engine, and shows each line's card
 * when its voice is ready. Say and Ahead register a Pending under a new id and send the request to
 * the engine. The engine answers from any thread through Post. Tick drains those answers on the
 * main thread, turns the samples into clips and holds lines in Turns until no other voice is
 * speaking nearby; on timeout or failure it shows the card without sound. Play builds a positioned
 * AudioSource whose volume, pitch and filters come from MoodOf, after Even re-levels the clip
 * using raw samples that MakeClip kept. Any engine failure marks the voice dead, and Flush empties
 * every queue and shows the waiting cards silent.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The ravens say their lines aloud in their own voices. The line's card appears with the voice.
    /// </summary>
    internal static class RavenVoice
    {
        /// <summary>
        /// Fixed voice indexes for the big ravens and the guide. SayBig and BigVoice use BigMunin
        /// only while it is below VoiceCount, so with the initial 30 voices a big Munin says
        /// nothing.
        /// </summary>
        internal const int BigHugin = 14, GuideVoice = 15, BigMunin = 58;

        internal const int Pool = 4;

        /// <summary>
        /// TimbreKey stores a kept timbre as text in an item's custom data. TimbreNet holds both
        /// ravens' timbres packed into one networked int (see PublishTimbres).
        /// </summary>
        internal const string TimbreKey = "RavenWatch_timbre", TimbreNet = "RavenWatch_Timbre";
        /// <summary>
        /// First index of the voices for NewChars. They are laid out as eight rows of six: Hugin
        /// timbres 0 to 3, then Munin timbres 0 to 3. VoiceOf uses one only when its index is below
        /// VoiceCount.
        /// </summary>
        internal const int NewVoices = 59;

        /// <summary>
        /// Seconds a decoded line may wait in Turns for nearby speakers to finish; after that its
        /// card is shown without sound.
        /// </summary>
        internal const float TurnWait = 6f;

        /// <summary>How close another speaking line must be for a new line to wait its turn.</summary>
        internal const float NearRange = 12f;

        /// <summary>How far a line is heard.</summary>
        internal const float Fade = 40f;

        /// <summary>Loudness samples per second handed to the beak.</summary>
        internal const float LoudPerSecond = 30f;

        /// <summary>
        /// Stays null until BindMenu runs, and Available and Running treat null as switched off.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<bool> _on;
        private static BepInEx.Configuration.ConfigEntry<float> _volume, _maxWait;
        private static BepInEx.Configuration.ConfigEntry<int> _threads;

        /// <summary>
        /// Connect accepts one engine and refuses any other while one is set; nothing here sets it
        /// back to null.
        /// </summary>
        private static IRavenVoiceEngine _engine;
        private static string _engineBy;
        /// <summary>
        /// True once the engine's Start succeeded, until Stop or Fail clears it.
        /// </summary>
        private static bool _started;
        /// <summary>
        /// Set when the engine posts Ready; before that, Tick allows requests a longer timeout.
        /// </summary>
        private static bool _ready;

        /// <summary>
        /// Post fills this from engine threads and Tick drains it; every access locks the queue
        /// itself.
        /// </summary>
        private static readonly System.Collections.Generic.Queue<Msg> Inbox = new System.Collections.Generic.Queue<Msg>();
        /// <summary>
        /// Requests sent to the engine that have no answer yet, keyed by the id the engine was
        /// given.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Pending> Waiting =
            new System.Collections.Generic.Dictionary<int, Pending>();
        /// <summary>
        /// The key is the talker's instance id plus the plain text and the value is when it was
        /// asked, so Say repeats a line for the same talker at most once a minute.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, float> Spoken =
            new System.Collections.Generic.Dictionary<string, float>();
        /// <summary>
        /// Ids start at 1, so -1 can stand for failure in Ask and Ahead.
        /// </summary>
        private static int _nextId = 1;

        /// <summary>
        /// Set by Fail; Connect is the only place that clears it.
        /// </summary>
        private static bool _dead;

        /// <summary>
        /// Next time Tick polls the engine's Running flag.
        /// </summary>
        private static float _nextAlive;

        private static VoiceDriver _driver;
        private static float _nextSweep;

        /// <summary>-1 before it's known.</summary>
        private static int _headless = -1;

        /// <summary>
        /// Base voice index of each of four timbres. A voice is the base plus the character's slot
        /// in VoiceChars; for example, Munin timbre 2 speaking as "bold" is 44 + 4 = 48.
        /// </summary>
        private static readonly int[] HuginTimbres = { 0, 23, 30, 37 };
        private static readonly int[] MuninTimbres = { 7, 16, 44, 51 };
        /// <summary>
        /// Number of voices the engine offers. HasWholeSet and VoiceOf use it to skip any timbre
        /// whose seven voices would run past it.
        /// </summary>
        internal static int VoiceCount = 30;
        private static readonly string[] VoiceChars = { "calm", "watchful", "fidget", "wanderer", "bold", "homebody", "devoted" };
        private static readonly string[] NewChars = { "curious", "proud", "tender", "grumpy", "huntsman", "sweettooth" };
        /// <summary>
        /// Position by position, names the VoiceChars character whose slot each NewChars entry
        /// borrows when it has no voice of its own.
        /// </summary>
        private static readonly string[] NewLike = { "wanderer", "calm", "devoted", "bold", "watchful", "homebody" };
        /// <summary>
        /// Clips made for Ahead requests wait here for Take. ReadyAt records when each arrived, so
        /// Tick can destroy any left longer than two minutes.
        /// </summary>
        private static readonly Dictionary<int, AudioClip> Ready = new Dictionary<int, AudioClip>();
        private static readonly Dictionary<int, float> ReadyAt = new Dictionary<int, float>();

        /// <summary>Registers the hidden settings and creates the driver.</summary>
        internal static void Init(Plugin p)
        {
            // Threads and wait time are registered as hidden settings right away; the visible
            // switches come from BindMenu, only once an engine connects.
            _threads = p.Hide(Section, "Voice threads", 0, new BepInEx.Configuration.ConfigDescription(
                "CPU threads the voice may use (it runs at low priority). 0 = by the computer: half its cores, " +
                "2 to 4.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 8)));
            _maxWait = p.Hide(Section, "Max wait seconds", 4f,
                "If the voice is not ready this long after the line, the card is shown without it.");
            // The host object persists across scene loads, so the driver keeps running.
            var host = new GameObject("RavenWatch_Voice");
            UnityEngine.Object.DontDestroyOnLoad(host);
            _driver = host.AddComponent<VoiceDriver>();

            // Init and Connect may run in either order: whichever comes second binds the menu.
            if (_engine != null) BindMenu(p);
        }

        private const string Section = "8. Voice";
        private const string OnDesc = "Hugin and Munin say their lines aloud with their own voices. " +
            "The line's card appears together with the voice.";

        private static void BindMenu(Plugin p)
        {
            // Binds once; a second call, from Init or Connect, does nothing.
            if (_on != null || p == null) return;
            _on = p.Config.Bind(Section, "Ravens speak aloud", true, OnDesc);
            _volume = p.Config.Bind(Section, "Voice volume", 0.9f,
                new BepInEx.Configuration.ConfigDescription(
                    "Loudness of the ravens' voices.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// The voice engine plugs in here. Refused if another already speaks.
        /// </summary>
        internal static bool Connect(IRavenVoiceEngine engine, string by)
        {
            if (engine == null) return false;
            // While an engine is set, a second one is refused and the first stays in use.
            if (_engine != null)
            {
                Log("Voice: " + (by ?? "?") + " wants to connect, but " + _engineBy +
                    " already speaks: refused");
                return false;
            }
            _engine = engine;
            _engineBy = by ?? "?";
            // A new engine starts out not dead and not started; Running starts it when it is first
            // needed.
            _dead = false;
            _started = false;
            Log("Voice: " + _engineBy + " connected (" + (engine.Language ?? "?") + ")");
            // Binds the menu now only if Init has already run (shown by the driver existing);
            // otherwise Init binds it.
            if (Plugin.Instance != null && _driver != null) BindMenu(Plugin.Instance);
            return true;
        }

        private static void Log(string s)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log(s);
        }

        /// <summary>If the graphics device is null this is usually a server (-nographics) instance</summary>
        private static bool Headless()
        {
            // Checked once and cached in _headless.
            if (_headless < 0) _headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ? 1 : 0;
            return _headless == 1;
        }

        /// <summary>Threads asked for: the menu, else half the cores, 2 to 4.</summary>
        private static int Threads
        {
            get
            {
                // For example, 12 cores give 6, clamped to 4; 2 cores give 1, raised to 2.
                if (_threads == null || _threads.Value <= 0)
                    return Mathf.Clamp(SystemInfo.processorCount / 2, 2, 4);
                return _threads.Value;
            }
        }

        private static string VoiceLanguage
        {
            get
            {
                string l = null;
                // An engine that throws, or reports no language, is treated as Ukrainian.
                try { l = _engine != null ? _engine.Language : null; }
                catch { }
                return string.IsNullOrEmpty(l) ? "Ukrainian" : l.Trim();
            }
        }

        /// <summary>Whether the voice is there, wanted and in the phrases' language.</summary>
        internal static bool Available
        {
            get
            {
                // False before the menu exists, when switched off, after a failure, or on a
                // headless instance.
                if (_engine == null || _on == null || !_on.Value || _dead || Headless()) return false;
                return string.Equals(VoiceLanguage, Lang.PhraseLanguage, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Starts the engine the first time it is needed, with Threads threads, and on later calls
        /// checks that it is still running. Every failure goes through Fail, which leaves the voice
        /// dead.
        /// </summary>
        private static bool Running()
        {
            if (_engine == null || _on == null || !_on.Value || _dead || Headless()) return false;
            // The language check only decides whether to start. Once the engine is running, Tick
            // stops it if Available turns false.
            if (!_started && !Available)
                return false;
            if (_started)
            {
                bool alive;
                try { alive = _engine.Running; }
                catch { alive = false; }
                // Returns true while the engine is alive; otherwise Fail runs and its false is
                // returned.
                return alive || Fail("the voice stopped");
            }
            try
            {
                if (!_engine.Start(Threads)) return Fail("the voice could not start");
                _started = true;
                return true;
            }
            catch (Exception e)
            {
                return Fail("cannot start the voice: " + e.Message);
            }
        }

        /// <summary>
        /// Marks the voice dead, stops a started engine and flushes every queue. It always returns
        /// false, so callers can return its result directly.
        /// </summary>
        private static bool Fail(string why)
        {
            _dead = true;
            Log("Voice: " + why + ", the ravens stay silent");
            if (_started && _engine != null) { try { _engine.Stop(); } catch { } }
            _started = false;
            Flush();
            return false;
        }

        /// <summary>Shows every waiting card without voice and drops all clips.</summary>
        private static void Flush()
        {
            _ready = false;
            // Walks a copy of Waiting, because Show callbacks run while the loop is in progress.
            foreach (Pending p in new List<Pending>(Waiting.Values))
                if (p.Show != null && !p.Shown) { p.Shown = true; p.Show(0f); }
            // Lines in Turns are already marked Shown, so they get Show(0) here with no check, and
            // their clips are destroyed.
            foreach (Pending p in Turns) { p.Show(0f); if (p.Clip != null) UnityEngine.Object.Destroy(p.Clip); }
            foreach (AudioClip c in Ready.Values)
                if (c != null) UnityEngine.Object.Destroy(c);
            Turns.Clear();
            Waiting.Clear();
            Ready.Clear();
            ReadyAt.Clear();
            Loudness.Clear();
            Pcm.Clear();
            // The inbox is cleared as well, so answers already posted for the cleared ids are
            // never handled.
            lock (Inbox) Inbox.Clear();
        }

        internal enum MsgKind
        {
            Ready,
            Result,
            Lost
        }

        /// <summary>
        /// Safe to call from the engine's threads. Ready and Lost messages use only the text;
        /// Result carries mono samples at the given rate, or null samples when the line failed.
        /// </summary>
        internal static void Post(MsgKind kind, int id, float[] samples, int rate, string text)
        {
            var m = new Msg();
            m.Kind = kind;
            m.Id = id;
            m.Samples = samples;
            m.Rate = rate;
            m.Text = text;
            lock (Inbox) Inbox.Enqueue(m);
        }

        /// <summary>
        /// Says the line aloud.
        /// </summary>
        /// <param name="show">called once the length is known, with the length in seconds (0 if there is no voice);
        /// returns whether the line is to be played.</param>
        internal static bool Say(GameObject talker, bool munin, int voice, string text, Func<float, bool> show, string kind = null, float wait = 0f)
        {
            // False means nothing will be spoken and the caller shows the card itself. True means
            // a request is pending and a show callback will be called later, by Tick or by Flush.
            if (talker == null || string.IsNullOrEmpty(text) || !Running()) return false;
            string plain = Plain(text);
            // Skips one-character lines and lines that fail InVoiceLanguage.
            if (plain.Length < 2 || !InVoiceLanguage(plain)) return false;
            // The same unshown line for the same talker is already on its way, so this reports
            // success without sending a second request.
            foreach (Pending w in Waiting.Values)
                if (w.Talker == talker && w.Text == plain && !w.Shown) return true;
            string k = talker.GetInstanceID() + "|" + plain;
            float last;
            // For example, a line asked at time 100 is refused for this talker until time 160.
            if (Spoken.TryGetValue(k, out last) && Time.time - last < 60f) return false;
            // Once it holds over 200 keys, the whole map is cleared, which also forgets lines
            // spoken recently.
            if (Spoken.Count > 200) Spoken.Clear();
            Spoken[k] = Time.time;
            var p = new Pending();
            p.Talker = talker;
            p.Munin = munin;
            p.Text = plain;
            p.Show = show;
            p.Kind = kind;
            p.Wait = wait;
            return Ask(p, munin, voice) >= 0;
        }

        /// <summary>
        /// Tells the engine to abandon an unanswered request; any error is ignored.
        /// </summary>
        private static void Forget(int id)
        {
            if (!_started || _engine == null) return;
            try { _engine.Drop(id); }
            catch { }
        }

        /// <summary>
        /// True when the owner's raven has a line pending, waiting in Turns, or playing under the
        /// owner's transform or within 3 m of the owner (sqrMagnitude 9). munin reports which raven
        /// it was.
        /// </summary>
        internal static bool Busy(Player owner, out bool munin)
        {
            munin = false;
            if (owner == null || !_started) return false;
            GameObject g = owner.gameObject;
            foreach (Pending p in Waiting.Values)
                if (p.Talker == g && p.Show != null && !p.Shown) { munin = p.Munin; return true; }
            foreach (Pending p in Turns)
                if (p.Talker == g) { munin = p.Munin; return true; }
            foreach (Speaking sp in Speakers)
                if (sp.At != null && Time.time < sp.Until &&
                    (sp.At.IsChildOf(owner.transform) || (sp.At.position - owner.transform.position).sqrMagnitude < 9f)) { munin = sp.Munin; return true; }
            return false;
        }
        /// <summary>
        /// The same check, limited to the given raven.
        /// </summary>
        internal static bool Busy(Player owner, bool munin)
        {
            if (owner == null || !_started) return false;
            GameObject g = owner.gameObject;
            foreach (Pending p in Waiting.Values)
                if (p.Talker == g && p.Munin == munin && p.Show != null && !p.Shown) return true;
            foreach (Pending p in Turns)
                if (p.Talker == g && p.Munin == munin) return true;
            foreach (Speaking sp in Speakers)
                if (sp.Munin == munin && sp.At != null && Time.time < sp.Until &&
                    (sp.At.IsChildOf(owner.transform) || (sp.At.position - owner.transform.position).sqrMagnitude < 9f)) return true;
            return false;
        }

        /// <summary>
        /// The request goes into Waiting before the engine call, so an answer posted from another
        /// thread finds it when Tick runs. If the engine refuses or throws, the entry is removed
        /// and the whole voice fails.
        /// </summary>
        private static int Ask(Pending p, bool munin, int voice)
        {
            int id = _nextId++;
            p.Asked = Time.time;
            Waiting[id] = p;
            bool ok;
            // Kind defaults to "m" or "h" by raven. The seed is random in 1 to int.MaxValue - 1,
            // because Range's upper bound is exclusive.
            try { ok = _engine.Say(id, p.Kind ?? (munin ? "m" : "h"), voice, UnityEngine.Random.Range(1, int.MaxValue), p.Text); }
            catch (Exception e) { Log("Voice: " + e.Message); ok = false; }
            if (!ok) { Waiting.Remove(id); Fail("lost the voice"); return -1; }
            return id;
        }

        internal static bool InVoiceLanguage(string plain)
        {
            // Only a Ukrainian voice checks the script; other voice languages accept any text.
            if (!string.Equals(VoiceLanguage, "Ukrainian", StringComparison.OrdinalIgnoreCase)) return true;
            int cyrillic = 0, latin = 0;
            foreach (char c in plain)
            {
                if (c >= '\u0400' && c <= '\u04ff') cyrillic++;
                else if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) latin++;
            }
            // Letters in the Cyrillic block must at least equal the ASCII Latin letters, so a tie
            // passes.
            return cyrillic >= latin;
        }

        internal static string Plain(string text)
        {
            // Removes anything in angle brackets, then turns each run of CR, LF and tab into one
            // space: "<b>Hi</b>\n\tthere" becomes "Hi there".
            string p = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "");
            return System.Text.RegularExpressions.Regex.Replace(p, @"[\r\n\t]+", " ").Trim();
        }

        internal static void SayBig(Raven raven, string text, bool guide)
        {
            // ravenBig is true only for a Munin that is not the guide.
            bool ravenBig = raven != null && raven.m_isMunin && !guide;
            if (raven == null || (ravenBig && BigMunin >= VoiceCount) || !Available)
                return;
            // Reuses or adds the hush component and gives it Fade (40) seconds. While it lasts, it
            // cuts this raven's voice lines if the raven despawns or takes off.
            var dim = raven.GetComponent<BigRavenHush>();
            if (dim == null) dim = raven.gameObject.AddComponent<BigRavenHush>();
            dim.Until = Time.time + Fade;
            // The show callback lets the line play only while the raven is still spawned and on
            // the ground. The fixed 15 s wait replaces MaxWait for these lines.
            Say(raven.gameObject, ravenBig, guide ? GuideVoice : ravenBig ? BigMunin : BigHugin, text,
                s => raven != null && Plugin.IsSpawned(raven) && !Plugin.IsFlying(raven), guide ? "n" : ravenBig ? "m" : "h", 15f);
        }

        internal static int BigVoice(bool munin)
        {
            if (!munin) return BigHugin;
            // Returns -1 when the big Munin voice lies beyond the engine's voices.
            return BigMunin < VoiceCount ? BigMunin : -1;
        }

        internal static int VoiceOf(Player owner, bool munin, GameObject talker = null)
        {
            // The character comes from the perch component's id, else from the player's raven,
            // else from the talker's owner. NewChars entries borrow a slot through NewLike.
            int code = CodeOf(owner, munin, talker);
            Norov.Character named = owner != null ? Norov.OnPlayer(owner, munin) : null;
            PerchLife onCyan = talker != null ? talker.GetComponent<PerchLife>() : null;
            if (onCyan != null) named = Norov.CharById(onCyan.CharId);
            else if (named == null)
            {
                Player by = OwnerOf(null, talker);
                if (by != null) named = Norov.OnPlayer(by, munin);
            }
            int slot = named != null ? Array.IndexOf(VoiceChars, named.Id) : -1;
            int fresh = named != null && slot < 0 ? Array.IndexOf(NewChars, named.Id) : -1;
            if (fresh >= 0)
                slot = Array.IndexOf(VoiceChars, NewLike[fresh]);
            // With no known character, the slot is the voice code mod 7, or else a hash of the
            // talker and player names.
            if (slot < 0)
                slot = code >= 0 ? code % VoiceChars.Length
                    : Mathf.Abs((talker != null ? talker.name : "raven").GetHashCode() + (owner != null ? owner.GetPlayerName().GetHashCode() : 0)) % VoiceChars.Length;
            int[] bank = munin ? MuninTimbres : HuginTimbres;

            // The timbre is the kept one if there is one, else FirstPick of the voice code, else a
            // name hash; each gives a value from 0 to 3.
            int scratch = KeptTimbre(owner, munin, talker);
            if (scratch < 0)
                scratch = code >= 0
                    ? FirstPick(code)
                    : Mathf.Abs(((((owner != null ? owner.GetPlayerName() : talker != null ? talker.name : "raven") +
                        (munin ? "|munin voice" : "|hugin voice"))).GetHashCode())) % 4;

            // Counts the timbres whose seven voices fit below VoiceCount. With 30 voices, each
            // bank fits only its first two (0 and 23, or 7 and 16), so a timbre of 3 becomes 1.
            int batch = 0;
            foreach (int h in bank)
                if (h + VoiceChars.Length <= VoiceCount) batch++;
            if (scratch >= batch) scratch %= Math.Max(1, batch);
            if (fresh >= 0)
            {
                // For example, Munin with timbre 1 and NewChars "proud" (1): 59 + (4 + 1) * 6 + 1
                // = 90. This is used only if VoiceCount exceeds it; otherwise the borrowed slot is
                // used.
                int at = NewVoices + ((munin ? HuginTimbres.Length : 0) + scratch) * NewChars.Length + fresh;
                if (at < VoiceCount) return at;
            }
            // For example, Hugin with timbre 1 speaking as "bold" (slot 4) gives 23 + 4 = 27.
            return bank[scratch] + slot;
        }

        /// <summary>
        /// The bottom two bits of the mixed code: a timbre from 0 to 3 that is always the same for
        /// a given code.
        /// </summary>
        private static int FirstPick(int code) { return (int)(Stir(code) & 3u); }

        internal static int KeptTimbre(Player owner, bool munin, GameObject talker)
        {
            PerchLife life = talker != null ? talker.GetComponent<PerchLife>() : null;
            // A perch component's timbre wins. Otherwise it is read from the owner's networked
            // packed int, giving -1 when unset.
            if (life != null) return life.Timbre;
            owner = OwnerOf(owner, talker);
            ZDO zdo = owner != null ? NetFlag.Zdo(owner, false) : null;
            if (zdo == null) return -1;
            int packed = zdo.GetInt(TimbreNet, 0);
            // Four bits per raven, Hugin low and Munin high, each stored plus one so 0 means none.
            // For example, packed 19 gives Hugin 2 and Munin 0.
            return ((packed >> (munin ? 4 : 0)) & 0xf) - 1;
        }

        internal static int KeptTimbre(ItemDrop.ItemData item)
        {
            string kept;
            int s;
            // Accepts stored text that parses to 0 through 14. Anything else, or no entry, gives
            // -1.
            return item == null || item.m_customData == null || !item.m_customData.TryGetValue(TimbreKey, out kept)
                || !int.TryParse(kept, out s) || s < 0 || s >= GuideVoice ? -1 : s;
        }

        /// <summary>
        /// Writes both ravens' kept timbres into the player's ZDO. An item without one is given
        /// FirstPick of its voice code, stored in its custom data, but only when HasWholeSet holds;
        /// otherwise that raven adds nothing to the packed value.
        /// </summary>
        internal static void PublishTimbres(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            ZDO zdo = NetFlag.Zdo(p, true);
            if (zdo == null) return;
            int packed = 0;
            for (int r = 0; r < 2; r++)
            {
                bool m = r == 1;
                ItemDrop.ItemData it = m ? munin : hugin;
                int steady = KeptTimbre(it);
                if (steady < 0 && it != null && HasWholeSet())
                {
                    int code = Voice.Code(it);
                    if (code >= 0)
                    {
                        steady = FirstPick(code);
                        it.m_customData[TimbreKey] = steady.ToString();
                        Log("Voice: " + Plugin.RavenName(m) + " keeps timbre " + steady + " for good");
                    }
                }
                if (steady >= 0) packed |= (steady + 1) << (m ? 4 : 0);
            }
            // Writes only when the value changed.
            if (zdo.GetInt(TimbreNet, 0) != packed) zdo.Set(TimbreNet, packed);
        }

        /// <summary>
        /// True only when all four timbres of both ravens fit. The highest base is 51, so this
        /// needs VoiceCount of at least 58.
        /// </summary>
        internal static bool HasWholeSet()
        {
            for (int t = 0; t < 4; t++)
                if (HuginTimbres[t] + VoiceChars.Length > VoiceCount ||
                    MuninTimbres[t] + VoiceChars.Length > VoiceCount) return false;
            return true;
        }

        internal static int CodeOf(Player owner, bool munin, GameObject talker)
        {
            PerchLife life = talker != null ? talker.GetComponent<PerchLife>() : null;
            // Voice code from the perch component, else from the owner found through OwnerOf; -1
            // when neither is known.
            if (life != null) return life.VoiceCode;
            owner = OwnerOf(owner, talker);
            return owner != null ? Voice.CodeOn(owner, munin) : -1;
        }

        private static Player OwnerOf(Player owner, GameObject talker)
        {
            // Keeps an owner that was given. Otherwise it takes the shoulder raven's player, or
            // the talker itself when the talker is a player.
            if (owner != null || talker == null) return owner;
            ShoulderLife life = talker.GetComponent<ShoulderLife>();
            return life != null ? life.Player : talker.GetComponent<Player>();
        }

        private static uint Stir(int code)
        {
            // Multiplies and xor-shifts to spread the code's bits. FirstPick reads the low bits
            // and MoodOf reads bits 8 and up.
            uint h = (uint)code * 0x9e3779b1u;
            h ^= h >> 13; h *= 0x5bd1e995u; h ^= h >> 15;
            return h;
        }

        internal static void Tick()
        {
            // Main-thread pump: handles engine messages, releases lines in Turns, times out
            // requests, sweeps parked clips and checks the engine's health.
            while (true)
            {
                Msg m;
                // Only the dequeue holds the lock, so Show callbacks and clip creation run without
                // it.
                lock (Inbox)
                {
                    if (Inbox.Count == 0) break;
                    m = Inbox.Dequeue();
                }
                if (m.Kind == MsgKind.Ready) { _ready = true; Log("Voice ready" + (string.IsNullOrEmpty(m.Text) ? "" : ": " + m.Text)); continue; }
                // Lost triggers Fail only once; later Lost messages after the voice is dead are
                // ignored.
                if (m.Kind == MsgKind.Lost) { if (!_dead) Fail(string.IsNullOrEmpty(m.Text) ? "the voice was lost" : m.Text); continue; }

                Pending p;
                // Answers for ids that timed out, were dropped or were flushed are discarded here.
                if (!Waiting.TryGetValue(m.Id, out p)) continue;
                Waiting.Remove(m.Id);
                if (m.Samples == null) Log("Voice: line " + m.Id + " could not be made");
                if (p.Show != null && p.Shown) continue;
                AudioClip clip = m.Samples != null && m.Samples.Length > 1 && m.Rate > 0
                    ? MakeClip(m.Samples, m.Rate) : null;
                // A missing callback marks an Ahead request, so the clip is parked for Take.
                if (p.Show == null)
                {
                    if (clip != null) { Ready[m.Id] = clip; ReadyAt[m.Id] = Time.time; }
                    continue;
                }
                p.Shown = true;
                // An answer without usable samples (null, at most one sample, or no rate) shows
                // the card silent.
                if (clip == null) { p.Show(0f); continue; }
                p.Clip = clip;
                // Marks when the TurnWait countdown starts.
                p.Queued = Time.time;
                Turns.Add(p);
            }
            // Lines are handled in order; the i-- after RemoveAt keeps the index on the next
            // entry.
            for (int i = 0; i < Turns.Count; i++)
            {
                Pending p = Turns[i];
                bool busy = p.Talker != null && BusyNear(p.Talker.transform.position);
                // For example, a line queued at 10 s next to a speaking raven waits until 16 s,
                // then shows its card silent and discards its clip.
                if (busy && Time.time - p.Queued < TurnWait) continue;
                Turns.RemoveAt(i--);
                if (p.Talker == null || busy)
                {
                    p.Show(0f);
                    UnityEngine.Object.Destroy(p.Clip);
                }
                else if (p.Show(p.Clip.length)) Play(p.Talker, p.Clip, p.Munin);
                else UnityEngine.Object.Destroy(p.Clip);
            }
            // Before the engine reports Ready, requests get NearRange (12) extra seconds: 16 s
            // with the default 4 s wait.
            float limit = _ready ? _maxWait.Value : _maxWait.Value + NearRange;
            List<int> expired = null;
            // A request's own Wait, when set, replaces the limit. Ahead requests have no Show and
            // never expire here.
            foreach (KeyValuePair<int, Pending> kv in Waiting)
                if (kv.Value.Show != null && !kv.Value.Shown &&
                    Time.time - kv.Value.Asked > (kv.Value.Wait > 0f ? kv.Value.Wait : limit))
                {
                    if (expired == null) expired = new List<int>();
                    expired.Add(kv.Key);
                }
            // Every 10 s, parked clips older than 120 s are dropped and destroyed.
            if (ReadyAt.Count > 0 && Time.time >= _nextSweep)
            {
                _nextSweep = Time.time + 10f;
                List<int> stale = null;
                foreach (KeyValuePair<int, float> kv in ReadyAt)
                    if (Time.time - kv.Value > 120f)
                    {
                        if (stale == null) stale = new List<int>();
                        stale.Add(kv.Key);
                    }
                if (stale != null) foreach (int id in stale) Drop(id);
            }
            // Expired ids are collected first because Waiting cannot change while it is
            // enumerated. Each one is cancelled with the engine and its card shown silent.
            if (expired != null)
                foreach (int id in expired)
                {
                    Pending p = Waiting[id];
                    Waiting.Remove(id);
                    Forget(id);
                    p.Shown = true;
                    p.Show(0f);
                }

            // Switching off, or a change of language, stops the engine without marking it dead, so
            // it can start again later.
            if (_started && !Available) { Stop(); Log("Voice: switched off (or another language)"); }
            // Polls the engine's health once a second.
            if (_started && !_dead && Time.time >= _nextAlive)
            {
                _nextAlive = Time.time + 1f;
                bool alive;
                try { alive = _engine.Running; }
                catch { alive = false; }
                if (!alive)
                    Fail("the voice stopped");
            }
        }

        /// <summary>
        /// Returns 4 s until Init has registered the setting.
        /// </summary>
        internal static float MaxWait { get { return _maxWait == null ? 4f : _maxWait.Value; } }

        /// <summary>Whether a line is still being spoken near the point.</summary>
        internal static bool BusyNear(Vector3 pos)
        {
            // Walks backwards so finished or destroyed speakers can be removed during the scan;
            // NearRange is 12 m.
            for (int i = Speakers.Count - 1; i >= 0; i--)
            {
                Speaking sp = Speakers[i];
                if (sp.At == null || Time.time >= sp.Until) { Speakers.RemoveAt(i); continue; }
                if ((sp.At.position - pos).sqrMagnitude < NearRange * NearRange) return true;
            }
            return false;
        }

        /// <summary>
        /// Asks for a line ahead of showing it; the clip is collected with Take.
        /// </summary>
        internal static int Ahead(bool munin, int voice, string text)
        {
            // The Pending has no talker and no Show, so Tick parks its clip in Ready. Returns the
            // id, or -1 if nothing will come.
            if (string.IsNullOrEmpty(text) || !Running()) return -1;
            string plain = Plain(text);
            if (plain.Length < 2 || !InVoiceLanguage(plain)) return -1;
            var p = new Pending();
            p.Text = plain;
            return Ask(p, munin, voice);
        }

        /// <summary>1 with the clip, 0 while still being made, -1 if it won't come.</summary>
        internal static int Take(int id, out AudioClip clip)
        {
            clip = null;
            if (id < 0) return -1;
            // Removing the clip hands it to the caller, who must play or destroy it.
            if (Ready.TryGetValue(id, out clip)) { Ready.Remove(id); ReadyAt.Remove(id); return 1; }
            // Returns 0 while the engine still owes an answer, and -1 once the request timed out,
            // was dropped or the voice died.
            return Waiting.ContainsKey(id) && !_dead ? 0 : -1;
        }

        internal static void Drop(int id)
        {
            // Releases an id in any state: destroys a parked clip and cancels an unanswered
            // request.
            AudioClip clip;
            if (Ready.TryGetValue(id, out clip))
            {
                if (clip != null) UnityEngine.Object.Destroy(clip);
                Ready.Remove(id);
                ReadyAt.Remove(id);
            }
            if (Waiting.Remove(id)) Forget(id);
        }

        internal static GameObject Play(GameObject talker, AudioClip clip, bool munin)
        {
            // Builds a child voice object (1.7 m up on a player, 0.5 m on anything else) with a 3D
            // source, then applies mood and filters. It records the speaker for BusyNear and Busy,
            // schedules cleanup and possible follow-up caws, and returns the line for Cut.
            var line = new GameObject("RavenWatch_VoiceLine");
            line.transform.SetParent(talker.transform, false);
            line.transform.localPosition = Vector3.up * (talker.GetComponent<Player>() != null ? 1.7f : 0.5f);
            AudioSource src = line.AddComponent<AudioSource>();
            src.volume = _volume != null ? _volume.Value : 0.9f;
            src.spatialBlend = 1f;
            src.dopplerLevel = 0f;
            src.priority = 64;
            src.spread = 0f;
            // Uses a custom rolloff from 1 m to Fade metres (see Rolloff).
            src.rolloffMode = AudioRolloffMode.Custom;
            src.minDistance = 1f;
            src.maxDistance = Fade;
            src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, Rolloff);
            if (AudioMan.instance != null) src.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
            src.reverbZoneMix = 0f;
            src.bypassReverbZones = true;
            src.bypassListenerEffects = true;
            Mood mood = MoodOf(talker, munin);
            // Even returns a re-levelled copy and destroys the old clip, so only the returned clip
            // is used from here on.
            clip = Even(clip, mood.Timbre);
            src.clip = clip;
            // A calling raven that is not the talker speaks from its own position.
            if (mood.Calling && mood.Life != null && !ReferenceEquals(mood.Life.gameObject, talker))
            {
                line.transform.SetParent(mood.Life.transform, false);
                line.transform.localPosition = Vector3.zero;
            }
            src.volume *= mood.Volume;
            src.pitch = mood.Pitch;
            src.volume *= Audio.MixNow(AudioMix.Voice);
            // Calling lines carry farther: 40 * 1.6 = 64 m.
            if (mood.Calling) src.maxDistance = Fade * CallReach;
            // Quiet lines cut below 250 Hz and timbre 3 cuts below 420 Hz; the higher cut wins.
            float highPass = Mathf.Max(mood.HighPass, mood.Timbre == 3 ? ThinCut : 0f);
            if (highPass > 0f) line.AddComponent<AudioHighPassFilter>().cutoffFrequency = highPass;
            if (mood.Timbre == 1) line.AddComponent<AudioDistortionFilter>().distortionLevel = HoarseGrit;
            line.AddComponent<AudioLowPassFilter>().cutoffFrequency = 22000f;
            // Timbre 1 is capped at 7000 Hz and timbre 2 at 3400 Hz; all others stay at 22000 Hz.
            line.AddComponent<VoiceMuffle>().Top = mood.Timbre == 1 ? HoarseCut : mood.Timbre == 2 ? MuffledCut : 22000f;
            if (mood.Echo)
            {
                AudioEchoFilter echo = line.AddComponent<AudioEchoFilter>();
                echo.delay = EchoDelay;
                echo.decayRatio = EchoDecay;
                echo.wetMix = EchoWet;
                echo.dryMix = 1f;
            }
            if (mood.Wobble) line.AddComponent<VoiceWobble>();
            src.Play();
            // Playing time shrinks as pitch rises: a 2 s clip at pitch 1.09 lasts about 1.83 s.
            float len = clip.length / mood.Pitch;
            Speaking sp;
            sp.At = line.transform;
            // A quarter-second margin is added after the line ends.
            sp.Until = Time.time + len + 0.25f;
            sp.Munin = munin;
            sp.Life = mood.Life;
            Speakers.Add(sp);
            Player local = Player.m_localPlayer;
            // Cozy.Quiet is called for the line plus half a second when the line is within 30 m of
            // the local player (sqrMagnitude 900).
            if (local != null && (line.transform.position - local.transform.position).sqrMagnitude < 900f)
                Cozy.Quiet(len + 0.5f);
            float[] loud;
            // The envelope is used once. Its rate is scaled by pitch so the beak keeps time with
            // faster or slower playback.
            if (Loudness.TryGetValue(clip, out loud))
            {
                Loudness.Remove(clip);
                if (mood.Life != null) mood.Life.SayBeak(loud, LoudPerSecond * mood.Pitch);
            }
            // With echo the object lasts longer, for the tail; the clip outlives the object by a
            // further margin.
            UnityEngine.Object.Destroy(line, len + (mood.Echo ? 0.6f : 0.3f));
            UnityEngine.Object.Destroy(clip, len + 1f);
            // Quiet lines, and lines without a shoulder raven, get no caw or nod.
            if (mood.Life == null || mood.Quiet || Plugin.Instance == null) return line;
            // Follow-up caw chance: 10% for Hugin, 20% for Munin.
            if (UnityEngine.Random.value < (munin ? CawAfterM : CawAfterH))
                Plugin.Instance.StartCoroutine(CawAfter(line, munin, mood, len));
            ShoulderLife other = mood.Player != null ? Shoulder.LifeOf(mood.Player, !munin) : null;
            // The other raven can react (30% chance) only to lines longer than 1.2 s.
            if (other != null && other != mood.Life && UnityEngine.Random.value < NodChance && len > 1.2f)
                Plugin.Instance.StartCoroutine(Nod(line, other, mood.Life.transform, !munin, len));
            return line;
        }

        internal static void Cut(GameObject line)
        {
            // Stops tracking the line at once and closes the beak. A line with sound fades out
            // through VoiceFade; a line without sound is destroyed.
            if (line == null) return;
            for (int i = Speakers.Count - 1; i >= 0; i--)
            {
                if (Speakers[i].At == line.transform)
                {
                    if (Speakers[i].Life != null) Speakers[i].Life.SayBeak(null, 0f);
                    Speakers.RemoveAt(i);
                }
            }
            if (line.GetComponent<AudioSource>() != null)
            {
                line.AddComponent<VoiceFade>();
                return;
            }
            UnityEngine.Object.Destroy(line);
        }

        private static Mood MoodOf(GameObject talker, bool munin)
        {
            // Base pitch and timbre come from the voice code. The player's state then picks at
            // most one of quiet, calling or loud, and droop, wobble and echo are added on top.
            Mood m;
            m.Volume = 1f;
            m.Pitch = 1f;
            m.HighPass = 0f;
            m.Echo = false;
            m.Wobble = false;
            m.Quiet = false;
            m.Calling = false;
            m.Timbre = 0;
            m.Own = 1f;
            ShoulderLife life = talker.GetComponent<ShoulderLife>();
            Player player = life != null ? life.Player : talker.GetComponent<Player>();
            if (life == null && player != null) life = Shoulder.LifeOf(player, munin);
            m.Life = life;
            m.Player = player;
            int code = CodeOf(player, munin, talker);
            if (code >= 0)
            {
                Voice.Sound sound = Voice.Decode(code);
                // The decoded pitch falls into one of five bands; for example, 1.1 is band 3
                // (1.045).
                int band = sound.Pitch < 0.85f ? 0 : sound.Pitch < 0.95f ? 1 : sound.Pitch < 1.05f ? 2 : sound.Pitch < 1.2f ? 3 : 4;
                // Bits 8 and up of the mixed code give an offset from -100 to 100, scaled to
                // ±1.5%. For example, band 3 with -100 gives 1.045 * 0.985 ≈ 1.029.
                m.Pitch = OwnPitches[band] * (1f + OwnSpread * (int)((Stir(code) >> 8) % 201u - 100u) / 100f);
                m.Timbre = sound.Timbre;
                // Own keeps the voice's own pitch, so CawAfter can pass only the mood's change
                // (Pitch / Own).
                m.Own = m.Pitch;
            }
            if (player == null) return m;
            if (code < 0)
                m.Pitch = 1f + Tint * (int)((uint)(player.GetPlayerID() * 2L + (munin ? 1 : 0)).GetHashCode() % 201u - 100u) / 100f;
            bool mine = ReferenceEquals(player, Player.m_localPlayer);
            // Quiet (a crouching raven, or shadow) wins over calling, which wins over loud. For
            // the local player shadow is read directly; for others it comes from a flag.
            if ((life != null && life.Crouched) || (mine ? Shadow.On(player) : Shadow.Flagged(player)))
            {
                m.Quiet = true;
                m.Volume = QuietVolume;
                m.HighPass = QuietHighPass;
            }
            else if (life != null && (life.transform.position - player.transform.position).sqrMagnitude > CallFrom * CallFrom)
            {
                // Calling applies when the raven is more than 10 m from its player.
                m.Calling = true;
                m.Volume = CallVolume;
                m.Pitch *= CallPitch;
            }
            else if ((mine && Time.time - Combat.SwingAt < FightSeconds) ||
                (Quirks.Raining() && Quirks.Env().Contains("thunder") && !player.InShelter()))
            {
                // Loud applies after the player's own swing in the last 6 s, or outdoors in
                // thundering rain.
                m.Volume = LoudVolume;
                m.Pitch *= LoudPitch;
            }
            if (life != null && life.Droopy) m.Pitch *= DroopPitch;
            // Wobble applies after the player's own drink within 150 s, or whenever Mead.Of is
            // positive.
            m.Wobble = mine && Time.time - Combat.DrankAt < MeadSeconds;
            if (Mead.Of(player, munin) > 0f) m.Wobble = true;
            m.Echo = RavenSkills.UnderRoof(player);
            return m;
        }

        private static bool CutShort(GameObject line)
        {
            // A line counts as cut short once it is destroyed or handed to VoiceFade by Cut.
            return line == null || line.GetComponent<VoiceFade>() != null;
        }

        private static IEnumerator CawAfter(GameObject line, bool munin, Mood m, float len)
        {
            // The caw lands 0.15 to 0.45 s after the line ends.
            yield return new WaitForSeconds(Mathf.Max(0f, len - 0.1f));
            if (CutShort(line)) yield break;
            Transform on = line.transform.parent;
            // The offset from the parent is taken before the second wait, because the line object
            // is destroyed 0.3 s (or 0.6 s with echo) after its end and may be gone when the caw
            // fires.
            Vector3 at = line.transform.position - (on != null ? on.position : Vector3.zero);
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.25f, 0.55f));
            if (on == null) yield break;
            // Pitch / Own passes only the mood's pitch change on to the caw.
            ScreamFx.CawAt(on, on.position + at, m.Pitch / m.Own, 0.55f, true, m.Player != null ? Voice.CodeOn(m.Player, munin) : -1);
            if (m.Life != null) m.Life.Talk();
        }

        private static IEnumerator Nod(GameObject line, ShoulderLife other, Transform speaker, bool munin, float len)
        {
            // Waits until 35 to 75% through the line. If the other raven is within 3 m and not
            // hovering, it reacts: 40% one sit reaction and 30% the other when a sit director is
            // available; otherwise it caws softly.
            yield return new WaitForSeconds(len * UnityEngine.Random.Range(0.35f, 0.75f));
            if (CutShort(line) || other == null || speaker == null || other.Hovering) yield break;
            if ((other.transform.position - speaker.position).sqrMagnitude > 9f) yield break;
            float r = UnityEngine.Random.value;
            if (r < 0.7f && other.SitNew && other.SitDirectorNow != null)
                other.SitDirectorNow.React(other, r < 0.4f ? "Киває в такт" : "Дивиться на іншого", 0f);
            else if (other.Player != null)
            {
                ScreamFx.CawAt(other.transform, other.transform.position + Vector3.up * 0.1f, 1.05f, 0.3f, true, Voice.CodeOn(other.Player, munin));
                other.Talk();
            }
        }

        private static float[] LoudOf(float[] s, int rate)
        {
            // Builds a peak envelope at LoudPerSecond bins; at 24000 Hz each bin covers 800
            // samples.
            int step = Math.Max(1, (int)(rate / LoudPerSecond));
            int count = s.Length / step + 1;
            float[] env = new float[count + 1];
            float top = 0f;
            for (int i = 0; i < count; i++)
            {
                float peak = 0f;
                for (int j = i * step, end = Math.Min(s.Length, j + step); j < end; j++)
                {
                    float v = s[j] < 0f ? -s[j] : s[j];
                    if (v > peak) peak = v;
                }
                env[i] = peak;
                if (peak > top) top = peak;
            }
            // Silent input returns the all-zero envelope.
            if (top <= 0f) return env;
            for (int i = 0; i < count; i++)
            {
                float k = env[i] / top;
                // Values are normalised to the loudest bin. Anything under 12% becomes 0 and the
                // rest follow ((k - 0.12) / 0.88)^0.7, so k = 0.56 gives about 0.62. The array
                // ends with one spare zero.
                env[i] = k < 0.12f ? 0f : Mathf.Pow((k - 0.12f) / 0.88f, 0.7f);
            }
            return env;
        }

        /// <summary>
        /// Both are keyed by the clip from MakeClip: Loudness until Play uses it, Pcm until Even
        /// levels the clip.
        /// </summary>
        private static readonly Dictionary<AudioClip, float[]> Loudness = new Dictionary<AudioClip, float[]>();
        private static readonly Dictionary<AudioClip, float[]> Pcm = new Dictionary<AudioClip, float[]>();
        /// <summary>
        /// Even's targets: loudness -19, a wanted high-band share of 0.12, a high lift scaled by
        /// 0.8 and capped at 5 dB, and gain capped at 2.5.
        /// </summary>
        internal static float EvenLufs = -19f, EvenBright = 0.12f, EvenLiftDb = 5f, EvenLiftShare = 0.8f, EvenMaxGain = 2.5f;

        private static float[] Biquad(float[] x, string type, double f0, double q, double gainDb, int rate)
        {
            // Second-order filter applied in place and returned: "hs" is a high shelf with gain,
            // "hp" a high pass, anything else a low pass. Callers clone the input when they need
            // to keep it. Frequency is capped at 0.45 of the rate.
            double w0 = 2 * Math.PI * Math.Min(f0, rate * 0.45) / rate;
            double cw = Math.Cos(w0), sw = Math.Sin(w0), al = sw / (2 * q);
            double b0, b1, b2, a0, a1, a2;
            if (type == "hs")
            {
                double A = Math.Pow(10, gainDb / 40), sq = 2 * Math.Sqrt(A) * al;
                b0 = A * ((A + 1) + (A - 1) * cw + sq);
                b1 = -2 * A * ((A - 1) + (A + 1) * cw);
                b2 = A * ((A + 1) + (A - 1) * cw - sq);
                a0 = (A + 1) - (A - 1) * cw + sq;
                a1 = 2 * ((A - 1) - (A + 1) * cw);
                a2 = (A + 1) - (A - 1) * cw - sq;
            }
            else if (type == "hp")
            {
                b0 = (1 + cw) / 2; b1 = -(1 + cw); b2 = (1 + cw) / 2;
                a0 = 1 + al; a1 = -2 * cw; a2 = 1 - al;
            }
            else
            {
                b0 = (1 - cw) / 2; b1 = 1 - cw; b2 = (1 - cw) / 2;
                a0 = 1 + al; a1 = -2 * cw; a2 = 1 - al;
            }
            // Normalises by a0, leaving the difference equation below.
            b0 /= a0; b1 /= a0; b2 /= a0; a1 /= a0; a2 /= a0;
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
            for (int i = 0; i < x.Length; i++)
            {
                double y = b0 * x[i] + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x[i]; y2 = y1; y1 = y;
                x[i] = (float)y;
            }
            return x;
        }

        private static AudioClip MakeClip(float[] s, int rate)
        {
            // Once more than 32 are kept, prunes entries whose clips Unity has already destroyed.
            if (Loudness.Count > 32)
            {
                List<AudioClip> stale = null;
                foreach (AudioClip k in Loudness.Keys)
                    if (k == null) { if (stale == null) stale = new List<AudioClip>(); stale.Add(k); }
                if (stale != null) foreach (AudioClip k in stale) { Loudness.Remove(k); Pcm.Remove(k); }
            }
            AudioClip c = MakeClipRaw(s, rate);
            Loudness[c] = LoudOf(s, rate);
            // Stores the envelope and the raw samples array itself, for use later by Even and
            // Play.
            Pcm[c] = s;
            return c;
        }

        /// <summary>Brings the clip to an even loudness (LUFS), lifting dull highs first; loud peaks are softly limited.</summary>
        private static AudioClip Even(AudioClip clip, int timbre)
        {
            float[] s;
            // Each clip is levelled only once, because its raw samples are removed on use; clips
            // not made by MakeClip pass through unchanged.
            if (clip == null || !Pcm.TryGetValue(clip, out s)) return clip;
            Pcm.Remove(clip);
            int rate = clip.frequency;
            // Clips shorter than 0.2 s are left as they are.
            if (s.Length < rate / 5) return clip;
            var y = (float[])s.Clone();
            double all = Energy(s);
            double high = Energy(Biquad((float[])s.Clone(), "hp", 1500, 0.707, 0.0, rate));
            if (all <= 1e-9) return clip;
            // Lifts the highs toward the wanted share: a share of 0.03 gives 0.8 * 10 * log10(4) ≈
            // 4.8 dB, and shares at or above 0.12 give none.
            double lift = Math.Min((double)EvenLiftDb, Math.Max(0.0,
                EvenLiftShare * 10 * Math.Log10(EvenBright / Math.Max(1e-4, high / all))));
            if (lift > 0.3) Biquad(y, "hs", 1500, 0.707, lift, rate);
            var shelled = (float[])y.Clone();
            // Loudness is measured on a copy run through the timbre's playback filters, while y
            // keeps the lifted but unfiltered samples.
            if (timbre == 1) Biquad(shelled, "lp", HoarseCut, 1, 0, rate);
            else if (timbre == 2) Biquad(shelled, "lp", MuffledCut, 1, 0, rate);
            else if (timbre == 3) Biquad(shelled, "hp", ThinCut, 1, 0, rate);
            double db = Lufs(shelled, rate);
            if (double.IsNaN(db)) return clip;
            // For example, a measured -25 gives +6 dB, a factor of about 2.0; the factor always
            // stays between 0.4 and 2.5.
            float factor = (float)Math.Min((double)EvenMaxGain,
                Math.Max(0.4, Math.Pow(10, (EvenLufs - db) / 20.0)));
            for (int i = 0; i < y.Length; i++)
            {
                float v = y[i] * factor, a = v < 0 ? -v : v;
                // Above 0.8, peaks bend through tanh toward 0.98 instead of clipping.
                if (a > 0.8f) v = (v < 0 ? -1f : 1f) * (0.8f + 0.18f * (float)Math.Tanh((a - 0.8f) / 0.18f));
                y[i] = v;
            }
            AudioClip even = MakeClipRaw(y, rate);
            float[] lk;
            // The envelope moves to the new clip, so Play, which looks it up by the returned clip,
            // still finds it.
            if (Loudness.TryGetValue(clip, out lk)) { Loudness.Remove(clip); Loudness[even] = lk; }
            UnityEngine.Object.Destroy(clip);
            return even;
        }

        private static double Lufs(float[] x, int rate)
        {
            // Gated loudness: shelf and high-pass weighting, 400 ms blocks every 100 ms, an
            // absolute gate at -70, and a relative gate 10 below the mean of the blocks that pass
            // it. Returns NaN for silence or when no block passes.
            float[] y = Biquad(Biquad((float[])x.Clone(), "hs", 1681, 0.707, 4.0, rate), "hp", 38, 0.5, 0.0, rate);
            int bl = (int)(rate * 0.4f), hop = bl / 4;
            var blocks = new List<double>();
            for (int s = 0; s + bl <= y.Length; s += hop)
            {
                double m = 0;
                for (int i = s; i < s + bl; i++) m += (double)y[i] * y[i];
                blocks.Add(m / bl);
            }
            // A clip shorter than one block uses the mean over the whole clip.
            if (blocks.Count == 0)
            {
                double r = Energy(y) / Math.Max(1, y.Length);
                return r <= 1e-9 ? double.NaN : -0.691 + 10 * Math.Log10(r);
            }
            double sum = 0; int cnt = 0;
            foreach (double z in blocks)
            {
                double l = -0.691 + 10 * Math.Log10(z + 1e-12);
                if (l > -70) { sum += z; cnt++; }
            }
            if (cnt == 0) return double.NaN;
            double gate = 10 * Math.Log10(sum / cnt) - 10;
            sum = 0; cnt = 0;
            foreach (double z in blocks)
                if (10 * Math.Log10(z + 1e-12) > gate) { sum += z; cnt++; }
            return cnt == 0 ? double.NaN : -0.691 + 10 * Math.Log10(sum / cnt);
        }

        private static double Energy(float[] x)
        {
            double e = 0;
            for (int i = 0; i < x.Length; i++) e += x[i] * x[i];
            return e;
        }

        private static AudioClip MakeClipRaw(float[] s, int rate)
        {
            int n = s.Length, at = 0;
            // A non-streamed clip filled through the reader callback. at tracks the read position
            // across calls, and any buffer space past the samples is zeroed.
            return AudioClip.Create("RavenVoice", n, 1, rate, false, buf =>
            {
                int k = Math.Min(buf.Length, n - at);
                Array.Copy(s, at, buf, 0, k);
                for (int i = k; i < buf.Length; i++) buf[i] = 0f;
                at += k;
            });
        }

        internal static void Warm()
        {
            // Starts the engine early, once a local player exists.
            if (Player.m_localPlayer != null) Running();
        }

        internal static void Stop()
        {
            // Unlike Fail, this leaves the voice alive, so Running may start the engine again;
            // waiting cards are shown silent.
            bool was = _started;
            _started = false;
            if (was && _engine != null) { try { _engine.Stop(); } catch { } }
            Flush();
        }

        /// <summary>
        /// One request. A null Show marks an Ahead request, and Shown stops a card from being shown
        /// twice.
        /// </summary>
        private sealed class Pending
        {
            public GameObject Talker;
            public bool Munin;
            public string Text;
            /// <summary>
            /// When the request went to the engine; the timeout is measured from here.
            /// </summary>
            public float Asked;
            /// <summary>Called with the clip's seconds once the line is known: returns whether it's played.</summary>
            public Func<float, bool> Show;
            public bool Shown;
            public AudioClip Clip;
            /// <summary>
            /// When the line entered Turns.
            /// </summary>
            public float Queued;
            public string Kind;
            /// <summary>
            /// Seconds before this request times out; 0 uses Tick's default limit.
            /// </summary>
            public float Wait;
        }

        /// <summary>
        /// One engine message, created on the engine's thread and read on the main thread.
        /// </summary>
        private sealed class Msg
        {
            public MsgKind Kind;
            public int Id;
            public float[] Samples;
            public int Rate;
            public string Text;
        }

        /// <summary>
        /// A line being played: where it sounds, when it ends, which raven it is and its shoulder
        /// raven, if any.
        /// </summary>
        private struct Speaking
        {
            public Transform At;
            public float Until;
            public bool Munin;
            public ShoulderLife Life;
        }

        /// <summary>
        /// Quiet lines: 75% volume and a 250 Hz high-pass.
        /// </summary>
        internal static float QuietVolume = 0.75f, QuietHighPass = 250f;

        internal static float LoudVolume = 1.15f, LoudPitch = 1.03f;

        internal static float MeadSeconds = 150f;

        internal static float DroopPitch = 0.95f, FightSeconds = 6f;

        /// <summary>
        /// Echo delay is in milliseconds, as AudioEchoFilter expects.
        /// </summary>
        internal static float EchoDelay = 65f, EchoDecay = 0.15f, EchoWet = 0.18f;

        /// <summary>
        /// Calling starts beyond 10 m from the player.
        /// </summary>
        internal static float CallFrom = 10f, CallVolume = 1.2f, CallPitch = 1.04f;

        internal static float CallReach = 1.6f;

        internal static float Tint = 0.03f;

        internal static float CawAfterH = 0.1f, CawAfterM = 0.2f, NodChance = 0.3f;

        /// <summary>
        /// Lines with a clip whose card has been shown, waiting for nearby speakers to finish.
        /// </summary>
        private static readonly List<Pending> Turns = new List<Pending>();

        /// <summary>
        /// Lines playing now; BusyNear removes the finished ones.
        /// </summary>
        private static readonly List<Speaking> Speakers = new List<Speaking>();

        /// <summary>
        /// Volume against distance as a share of maxDistance. With 40 m it is full up to 5 m, 0.65
        /// at 10 m, 0.27 at 20 m, 0.09 at 30 m and silent at 40 m.
        /// </summary>
        private static readonly AnimationCurve Rolloff = new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(0.125f, 1f), new Keyframe(0.25f, 0.65f),
            new Keyframe(0.5f, 0.27f), new Keyframe(0.75f, 0.09f), new Keyframe(1f, 0f));

        /// <summary>
        /// Pitch for each of MoodOf's five bands.
        /// </summary>
        internal static readonly float[] OwnPitches = { 0.91f, 0.955f, 1f, 1.045f, 1.09f };
        internal static float OwnSpread = 0.015f;
        internal static float HoarseGrit = 0.18f;
        /// <summary>
        /// Timbre filter cutoffs in hertz: timbres 1 and 2 use low-pass, timbre 3 high-pass, both
        /// in playback and in Even's measurement.
        /// </summary>
        internal static float HoarseCut = 7000f, MuffledCut = 3400f, ThinCut = 420f;

        /// <summary>Silences a big raven's line once it is gone or takes off.</summary>
        internal sealed class BigRavenHush : MonoBehaviour
        {
            internal float Until;
            private Raven _r;
            private float _next;

            private void Awake()
            {
                _r = GetComponent<Raven>();
            }

            private void Update()
            {
                // Checks five times a second, and removes itself once Until passes or the raven is
                // gone.
                if (Time.time < _next) return;
                _next = Time.time + 0.2f;
                if (_r == null || Time.time > Until)
                {
                    Destroy(this);
                    return;
                }
                // While the raven is spawned and on the ground it does nothing; otherwise it
                // destroys voice lines, found by the name Play gives them.
                if (Plugin.IsSpawned(_r) && !Plugin.IsFlying(_r)) return;
                for (int i = 0; i < transform.childCount; i++)
                {
                    Transform child = transform.GetChild(i);
                    if (child.name == "RavenWatch_VoiceLine") Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Per-line playback settings built by MoodOf.
        /// </summary>
        private struct Mood
        {
            public float Volume;
            public float Pitch;
            public float HighPass;
            public float Own;
            public bool Echo, Wobble, Quiet, Calling;
            public int Timbre;
            public ShoulderLife Life;
            public Player Player;
        }
    }
}
