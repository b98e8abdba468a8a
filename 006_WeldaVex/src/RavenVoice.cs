using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace WeldaVex
{
	// The ravens' voices: an external voice program (voice/RavenVoice.exe)
	// renders each line to a wav file, and the line's card appears together
	// with the sound. Without the program the ravens stay silent.
	internal static class RavenVoice
	{
		/// <summary>
		/// TurnWait is how long a ready line waits for a nearby speaker to stop, NearRange is both
		/// that nearness in metres and the extra seconds allowed before the program says READY,
		/// Fade is the distance at which the voice is gone.
		/// </summary>
		internal const float TurnWait = 6f, NearRange = 12f, Fade = 40f;

		static ConfigEntry<bool> _on;
		static ConfigEntry<float> _volume;
		static ConfigEntry<float> _maxWait;
		static ConfigEntry<int> _threads;

		static Process _proc;
		static StreamWriter _in;
		static bool _ready;
		static bool _dead;
		static VoiceDriver _driver;
		static float _nextAlive;
		static string _dir;
		static string _voiceLang;

		internal static void Init(Plugin p)
		{
			var t = new ConfigDescription(
				"Loudness of the ravens' voices.",
				new AcceptableValueRange<float>(0f, 1f));
			// Without the voice program the settings have nothing to do:
			// show them only then.
			bool installed = File.Exists(Path.Combine(Dir, "RavenVoice.exe"));
			_on = installed
				? p.Config.Bind("8. Voice", "Ravens speak aloud", true, "Hugin and Munin say their lines aloud with their own voices. The line's card appears together with the voice.")
				: p.Hide("8. Voice", "Ravens speak aloud", true, "Hugin and Munin say their lines aloud with their own voices. The line's card appears together with the voice.");
			_volume = installed
				? p.Config.Bind("8. Voice", "Voice volume", 0.9f, t)
				: p.Hide("8. Voice", "Voice volume", 0.9f, t);
			// Zero picks the count from the machine: 8 cores give 4, 2 cores give 2 (raised to the
			// minimum), 16 cores give 4 (capped).
			_threads = p.Hide("8. Voice", "Voice threads", 0, new ConfigDescription(
				"CPU threads the voice may use (it runs at low priority). 0 = by the computer: half its cores, 2 to 4.",
				new AcceptableValueRange<int>(0, 8)));
			_maxWait = p.Hide("8. Voice", "Max wait seconds", 4f,
				"If the voice is not ready this long after the line, the card is shown without it.");
			var go = new GameObject("RavenWatch_Voice");
			UnityEngine.Object.DontDestroyOnLoad(go);
			_driver = go.AddComponent<VoiceDriver>();
		}

		// =============================================================
		//  The voice program and its folders
		// =============================================================
		static bool Headless()
		{
			// Cached as -1 unknown, 0 or 1, so SystemInfo is asked only once.
			if (_headless < 0)
				_headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ? 1 : 0;
			return _headless == 1;
		}

		static int Threads
		{
			get
			{
				if (_threads.Value <= 0) return Mathf.Clamp(SystemInfo.processorCount / 2, 2, 4);
				return _threads.Value;
			}
		}

		// The voice folder beside the plugin, or in any plugin folder.
		static string Dir
		{
			get
			{
				if (_dir != null) return _dir;
				// The cache is set before the search, so a failed search still returns the folder
				// beside the plugin and the search never repeats.
				_dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "voice");
				if (File.Exists(Path.Combine(_dir, "RavenVoice.exe"))) return _dir;
				try
				{
					var candidates = new List<string>();
					candidates.Add(Path.Combine(BepInEx.Paths.PluginPath, "voice"));
					foreach (string sub in Directory.GetDirectories(BepInEx.Paths.PluginPath))
						candidates.Add(Path.Combine(sub, "voice"));
					foreach (string c in candidates)
					{
						if (File.Exists(Path.Combine(c, "RavenVoice.exe"))) { _dir = c; break; }
					}
				}
				catch (Exception e)
				{
					Plugin.Instance.Log("Voice: could not look for the voice package: " + e.Message);
				}
				return _dir;
			}
		}

		static string ConfigDir { get { return Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"); } }

		static string WavDir { get { return Path.Combine(Path.GetTempPath(), "RavenWatch_voice"); } }

		static readonly Queue<Msg> Inbox = new Queue<Msg>();

		static int _headless = -1;
		static int _exe = -1;

		// Each bird owns its own pair of timbres.
		static readonly int[] HuginTimbres = { 0, 23 };
		static readonly int[] MuninTimbres = { 7, 16 };
		// The 7 characters, one voice each within the bird's timbre.
		static readonly string[] VoiceChars = { "calm", "watchful", "fidget", "wanderer", "bold", "homebody", "devoted" };

		// Preloaded clips by id, kept with the time they arrived so that
		// those nobody takes are swept periodically.
		static readonly Dictionary<int, AudioClip> Ready = new Dictionary<int, AudioClip>();
		static readonly Dictionary<int, float> ReadyAt = new Dictionary<int, float>();

		// A line asked of the voice program.
		sealed class Pending
		{
			public GameObject Talker;
			public bool Munin;
			public string Text;
			public float Asked;
			public Func<float, bool> Show;
			public bool Shown;
			public AudioClip Clip;
			public float Queued;
			public string Kind;
			public float Wait;
		}
		// A line read back from the voice program, with its samples when
		// it was rendered.
		sealed class Msg
		{
			public string Line;
			public float[] Samples;
			public int Rate;
		}

		// A line that is playing, for the turn taking.
		struct Speaking
		{
			public Transform At;
			public float Until;
			public bool Munin;
		}

		// Shown in line order, against a turn nobody is talking in.
		static readonly List<Pending> Turns = new List<Pending>();
		static readonly List<Speaking> Speakers = new List<Speaking>();
		static readonly Dictionary<int, Pending> Waiting = new Dictionary<int, Pending>();
		static int _nextId = 1;
		static readonly Dictionary<string, float> Spoken = new Dictionary<string, float>();

		static readonly AnimationCurve Rolloff = new AnimationCurve(
			new Keyframe(0f, 1f),
			new Keyframe(0.075f, 1f),
			new Keyframe(0.25f, 0.5f),
			new Keyframe(0.5f, 0.2f),
			new Keyframe(0.75f, 0.07f),
			new Keyframe(1f, 0f)
		);

		internal static bool Available
		{
			get
			{
				if (_on == null || !_on.Value || _dead || Headless()) return false;
				// Whether the program exists is checked once and remembered; adding it later needs
				// a restart.
				if (_exe < 0) _exe = File.Exists(Path.Combine(Dir, "RavenVoice.exe")) ? 1 : 0;
				if (_exe == 0) return false;
				// The voice speaks one language only: lines in any other phrase language stay
				// silent.
				return string.Equals(VoiceLanguage, Lang.PhraseLanguage, StringComparison.OrdinalIgnoreCase);
			}
		}

		// Starts the voice program on first use; false while there is no voice.
		static bool Running()
		{
			if (_on == null || !_on.Value || _dead || Headless()) return false;
			if (_proc == null && !Available) return false;
			// A program that has exited marks the voice dead for good; it is not restarted.
			if (_proc != null) return !_proc.HasExited || Fail("the voice program stopped");
			string exe = Path.Combine(Dir, "RavenVoice.exe");
			if (!File.Exists(exe))
			{
				_dead = true;
				Plugin.Instance.Log("Voice: no voice/RavenVoice.exe, the ravens stay silent");
				return false;
			}
			try
			{
				Directory.CreateDirectory(WavDir);
				Directory.CreateDirectory(ConfigDir);
				var info = new ProcessStartInfo(exe,
					"--data \"" + Dir + "\" --threads " + Threads
					+ " --user \"" + Path.Combine(ConfigDir, "voice_stress.txt")
					+ "\" --unknown \"" + Path.Combine(ConfigDir, "voice_unknown_words.txt") + "\"");
				info.UseShellExecute = false;
				info.CreateNoWindow = true;
				info.RedirectStandardInput = true;
				info.RedirectStandardOutput = true;
				info.StandardOutputEncoding = new UTF8Encoding(false);
				_proc = Process.Start(info);
				_in = new StreamWriter(_proc.StandardInput.BaseStream, new UTF8Encoding(false));
				_in.AutoFlush = true;
				// The reader gets this process as its argument, so a reader of a stopped program
				// can tell its lines are stale.
				new Thread(ReadLoop) { IsBackground = true }.Start(_proc);
				return true;
			}
			catch (Exception e)
			{
				return Fail("cannot start the voice program: " + e.Message);
			}
		}

		static bool Fail(string why)
		{
			_dead = true;
			Plugin.Instance.Log("Voice: " + why + ", the ravens stay silent");
			Flush();
			return false;
		}

		// Every card still waiting is shown without its voice, every clip
		// in hand is thrown away.
		static void Flush()
		{
			_ready = false;
			// Preloaded lines have no Show and are skipped: Take reports -1 for them once the
			// voice is dead.
			foreach (var p in Waiting.Values)
			{
				if (p.Show != null && !p.Shown)
				{
					p.Shown = true;
					p.Show(0f);
				}
			}
			foreach (var q in Turns)
			{
				q.Show(0f);
				if (q.Clip != null) UnityEngine.Object.Destroy(q.Clip);
			}
			foreach (AudioClip c in Ready.Values)
				if (c != null) UnityEngine.Object.Destroy(c);
			Turns.Clear();
			Waiting.Clear();
			Ready.Clear();
			ReadyAt.Clear();
			lock (Inbox) Inbox.Clear();
		}

		// On its own thread: the program's answers, with the rendered wav
		// already read, handed to Tick through the inbox.
		static void ReadLoop(object from)
		{
			var proc = (Process)from;
			try
			{
				string line;
				while ((line = proc.StandardOutput.ReadLine()) != null)
				{
					var m = new Msg { Line = line };
					// The wav is read on this thread so Tick only builds the clip on the main
					// thread.
					if (line.StartsWith("OK\t", StringComparison.Ordinal)
						&& int.TryParse(line.Split('\t')[1], out int id))
						m.Samples = ReadWav(WavOf(id), out m.Rate);
					lock (Inbox)
					{
						// Compared under the lock that Stop takes to clear _proc, so nothing from
						// an old program gets in after Stop.
						if (proc == _proc) Inbox.Enqueue(m);
					}
				}
			}
			catch { }
		}

		static string WavOf(int id)
		{
			// Only sixteen wav files are reused in turn: id 17 writes the file of id 1, so a line
			// must be read before sixteen newer ones are asked.
			return Path.Combine(WavDir, "line" + (id % 16) + ".wav");
		}

		internal static bool Say(GameObject talker, bool munin, int voice,
			string text, Func<float, bool> show, string kind = null, float wait = 0f)
		{
			if (talker == null || string.IsNullOrEmpty(text) || !Running()) return false;
			string plain = Plain(text);
			if (plain.Length < 2) return false;
			// The same line for the same talker same minute (the same hail
			// card fired again through another patch) is spoken once.
			foreach (var asked in Waiting.Values)
				if (asked.Talker == talker && asked.Text == plain && !asked.Shown) return true;
			string spokenKey = talker.GetInstanceID() + "|" + plain;
			// A line this talker already said within the last 60 seconds is refused, not just
			// merged.
			if (Spoken.TryGetValue(spokenKey, out float spokenAt) && Time.time - spokenAt < 60f) return false;
			if (Spoken.Count > 200) Spoken.Clear();   // one entry per speaker and line: a count is enough to stop growth
			Spoken[spokenKey] = Time.time;
			return Ask(new Pending { Talker = talker, Munin = munin, Text = plain, Show = show, Kind = kind, Wait = wait }, munin, voice) >= 0;
		}

		static void Forget(int id)
		{
			if (_in == null) return;
			try { _in.WriteLine("DROP\t" + id); }
			catch { }
		}

		// Whether a raven of this player is waiting for its voice, queued
		// for its turn or speaking right now, and which one.
		internal static bool Busy(Player owner, out bool munin)
		{
			munin = false;
			if (owner == null || _proc == null) return false;
			GameObject g = owner.gameObject;
			foreach (var p in Waiting.Values)
				if (p.Talker == g && p.Show != null && !p.Shown) { munin = p.Munin; return true; }
			foreach (var q in Turns)
				if (q.Talker == g) { munin = q.Munin; return true; }
			foreach (var s in Speakers)
				if (s.At != null && Time.time < s.Until
					&& (s.At.IsChildOf(owner.transform)
						|| (s.At.position - owner.transform.position).sqrMagnitude < 9f))
				{ munin = s.Munin; return true; }
			return false;
		}

		static int Ask(Pending p, bool munin, int voice)
		{
			int id = _nextId++;
			p.Asked = Time.time;
			Waiting[id] = p;
			try
			{
				// The random number is passed with each line; Kind overrides the bird letter, and
				// the text goes last, so it must carry no tabs, which Plain guarantees.
				_in.WriteLine("SAY\t" + id + "\t" + (p.Kind ?? (munin ? "m" : "h")) + "\t" + voice + "\t" + UnityEngine.Random.Range(1, int.MaxValue) + "\t" + WavOf(id) + "\t" + p.Text);
			}
			catch (Exception e)
			{
				// The line is taken back before Fail so its card is not shown by Flush as well as
				// by the caller.
				Waiting.Remove(id);
				Fail("lost the voice program: " + e.Message);
				return -1;
			}
			return id;
		}

		// The line as plain text: tags stripped, line breaks folded.
		internal static string Plain(string text)
		{
			string s = Regex.Replace(text, @"<[^>]*>", "");
			return Regex.Replace(s, @"[\r\n\t]+", " ").Trim();
		}

		// A line of a big raven, in Hugin's voice or the guide's. Munin
		// stays silent unless it is the guide.
		internal const int BigHugin = 14, GuideVoice = 15;
		internal static void SayBig(Raven raven, string text, bool guide)
		{
			if (raven == null || (raven.m_isMunin && !guide)) return;
			Say(raven.gameObject, false, guide ? GuideVoice : BigHugin, text, _ => true, guide ? "n" : "h", 15f);
		}

		static string VoiceLanguage
		{
			get
			{
				if (_voiceLang == null)
				{
					try
					{
						string f = Path.Combine(Dir, "language.txt");
						_voiceLang = File.Exists(f) ? File.ReadAllText(f).Trim() : "Ukrainian";
					}
					catch { _voiceLang = "Ukrainian"; }
					if (_voiceLang.Length == 0) _voiceLang = "Ukrainian";
				}
				return _voiceLang;
			}
		}
		internal static int VoiceOf(Player owner, bool munin, GameObject talker)
		{
			Norov.Character ch = owner != null ? Norov.OnPlayer(owner, munin) : null;
			// The character picks the voice; without one, the raven's and
			// its owner's names do.
			int tag = ch != null ? Array.IndexOf(VoiceChars, ch.Id) : -1;
			// Without a known character, the names hash to one of the 7 characters; string hashes
			// may differ between runtimes, so the pick is only stable within one.
			if (tag < 0) tag = Mathf.Abs((talker != null ? talker.name : "raven").GetHashCode() + (owner != null ? owner.GetPlayerName().GetHashCode() : 0)) % VoiceChars.Length;
			// The bird's timbre: one of its own pair, fixed by its owner.
			int[] pair = munin ? MuninTimbres : HuginTimbres;
			int slot = Mathf.Abs(((owner != null ? owner.GetPlayerName() : talker != null ? talker.name : "raven") + (munin ? "|munin voice" : "|hugin voice")).GetHashCode()) % pair.Length;
			// Timbre plus character index: Hugin gets 0 to 6 or 23 to 29, Munin 7 to 13 or 16 to
			// 22, never overlapping.
			int timbre = pair[slot] + tag;
			return timbre;
		}

		static float _nextSweep;

		internal static void Tick()
		{
			// The program's answers: READY once, then OK or ERR per line.
			while (true)
			{
				Msg m;
				lock (Inbox)
				{
					if (Inbox.Count == 0) break;
					m = Inbox.Dequeue();
				}
				string[] parts = m.Line.Split('\t');
				if (parts[0] == "READY")
				{
					_ready = true;
					Plugin.Instance.Log("Voice ready in " + (parts.Length > 1 ? parts[1] : "?") + " ms" + (parts.Length > 2 ? " (" + parts[2] + ")" : ""));
					continue;
				}
				if (parts[0] != "OK" && parts[0] != "ERR") continue;
				if (parts.Length <= 1) continue;
				if (parts[0] == "ERR") Plugin.Instance.Log("Voice: " + m.Line);
				if (!int.TryParse(parts[1], out int id)) continue;
				// A line no longer asked for (given up or dropped) is
				// ignored.
				if (!Waiting.TryGetValue(id, out Pending asked)) continue;
				Waiting.Remove(id);
				// Its card was already shown without the voice.
				if (asked.Show != null && asked.Shown) continue;
				AudioClip clip = m.Samples != null ? MakeClip(m.Samples, m.Rate) : null;
				if (asked.Show == null)
				{
					// A preloaded one: kept until it is taken.
					if (clip != null) { Ready[id] = clip; ReadyAt[id] = Time.time; }
					continue;
				}
				asked.Shown = true;
				// An ERR or an unreadable wav still shows the card, just without sound.
				if (clip == null) asked.Show(0f);
				else { asked.Clip = clip; asked.Queued = Time.time; Turns.Add(asked); }
			}

			// Shown in line order: the first whose talker has stopped takes
			// its turn, the others wait their own. A turn that never comes
			// is given up, so the hail queue can move on.
			for (int t = 0; t < Turns.Count; t++)
			{
				Pending p = Turns[t];
				bool talking = p.Talker != null && BusyNear(p.Talker.transform.position);
				// A line waits for a nearby speaker at most TurnWait seconds from when it was
				// queued.
				if (talking && Time.time - p.Queued < TurnWait) continue;
				// Removing at t and stepping back keeps the walk over every remaining entry.
				Turns.RemoveAt(t--);
				if (p.Talker == null || talking)
				{
					// Never plays: the card is shown without its voice.
					p.Show(0f);
					UnityEngine.Object.Destroy(p.Clip);
				}
				else if (p.Show(p.Clip.length))
				{
					Play(p.Talker, p.Clip, p.Munin);
				}
				else
				{
					// The card was not shown: nothing will ever play the clip.
					UnityEngine.Object.Destroy(p.Clip);
				}
			}

			// Before READY the program may still be loading, so cards get NearRange more seconds
			// (4 + 12 = 16 by default).
			float deadline = _ready ? MaxWait : MaxWait + NearRange;
			List<int> late = null;
			foreach (var kv in Waiting)
			{
				if (kv.Value.Show == null || kv.Value.Shown) continue;
				// A line with its own Wait, such as the 15 s of SayBig, ignores the shared
				// deadline.
				if (Time.time - kv.Value.Asked > (kv.Value.Wait > 0f ? kv.Value.Wait : deadline))
				{
					late ??= new List<int>();
					late.Add(kv.Key);
				}
			}

			// Preloaded clips that nobody took are dropped after two
			// minutes so a long session does not keep them.
			if (ReadyAt.Count > 0 && Time.time >= _nextSweep)
			{
				_nextSweep = Time.time + 10f;
				List<int> stale = null;
				foreach (var kv in ReadyAt)
				{
					if (Time.time - kv.Value <= 120f) continue;
					stale ??= new List<int>();
					stale.Add(kv.Key);
				}
				if (stale != null) foreach (int id in stale) Drop(id);
			}

			if (late != null)
			{
				foreach (int id in late)
				{
					Pending p = Waiting[id];
					Waiting.Remove(id);
					// The program is told to drop the line so it does not render it needlessly.
					Forget(id);
					p.Shown = true;
					p.Show(0f);
				}
			}

			// Someone changed the language or turned the voice off under it:
			// the running program is stopped.
			if (_proc != null && !Available)
			{
				Stop();
				Plugin.Instance.Log("Voice: switched off (or another language)");
			}
			if (_proc != null && Time.time >= _nextAlive)
			{
				_nextAlive = Time.time + 1f;
				if (_proc.HasExited && !_dead) Fail("the voice program stopped");
			}
		}

		internal static float MaxWait { get { return _maxWait == null ? 4f : _maxWait.Value; } }

		internal static bool BusyNear(Vector3 pos)
		{
			for (int s = Speakers.Count - 1; s >= 0; s--)
			{
				var l = Speakers[s];
				// Finished or destroyed speakers are pruned here, walking backwards so removal is
				// safe.
				if (l.At == null || Time.time >= l.Until) { Speakers.RemoveAt(s); continue; }
				if ((l.At.position - pos).sqrMagnitude < NearRange * NearRange) return true;
			}
			return false;
		}

		// Asks a line ahead of its card; its clip is collected later with
		// Take.
		internal static int Ahead(bool munin, int voice, string text)
		{
			if (string.IsNullOrEmpty(text) || !Running()) return -1;
			string plain = Plain(text);
			if (plain.Length < 2) return -1;
			return Ask(new Pending { Text = plain }, munin, voice);
		}

		// A preloaded clip by its id: 1 with the clip, 0 while the voice
		// has not finished it, -1 when it will never come.
		internal static int Take(int id, out AudioClip clip)
		{
			clip = null;
			if (id < 0) return -1;
			if (Ready.TryGetValue(id, out clip)) { Ready.Remove(id); ReadyAt.Remove(id); return 1; }
			if (!Waiting.ContainsKey(id) || _dead) return -1;
			return 0;
		}

		internal static void Drop(int id)
		{
			if (Ready.TryGetValue(id, out AudioClip c))
			{
				if (c != null) UnityEngine.Object.Destroy(c);
				Ready.Remove(id);
				ReadyAt.Remove(id);
			}
			if (Waiting.Remove(id)) Forget(id);
		}

		internal static void Play(GameObject talker, AudioClip clip, bool munin)
		{
			var line = new GameObject("RavenWatch_VoiceLine");
			line.transform.SetParent(talker.transform, false);
			// A player's voice comes from head height, any other talker's from just above its
			// origin.
			line.transform.localPosition = Vector3.up * ((talker.GetComponent<Player>() != null) ? 1.7f : 0.5f);
			var src = line.AddComponent<AudioSource>();
			src.clip = clip;
			src.volume = _volume.Value;
			src.spatialBlend = 1f;
			src.dopplerLevel = 0f;
			src.priority = 64;
			src.spread = 0f;
			src.rolloffMode = AudioRolloffMode.Custom;
			src.minDistance = 1f;
			src.maxDistance = Fade;
			src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, Rolloff);
			// The render is dry mono: reverb zones are kept off it.
			src.reverbZoneMix = 0f;
			src.bypassReverbZones = true;
			src.bypassListenerEffects = true;
			line.AddComponent<AudioLowPassFilter>().cutoffFrequency = 22000f;
			line.AddComponent<VoiceMuffle>();
			src.Play();
			// Until runs a quarter second past the clip so the turn taking leaves a small gap.
			var s = new Speaking { At = line.transform, Until = Time.time + clip.length + 0.25f, Munin = munin };
			Speakers.Add(s);
			UnityEngine.Object.Destroy(line, clip.length + 0.3f);
			// The clip outlives its source object by a moment so it is not freed while still
			// playing.
			UnityEngine.Object.Destroy(clip, clip.length + 0.5f);
		}

		// A 16-bit mono wav: the rate from its header, the samples from
		// its data chunk.
		static float[] ReadWav(string path, out int rate)
		{
			rate = 0;
			try
			{
				byte[] b = File.ReadAllBytes(path);
				int pos = 12, dataAt = -1, dataLen = 0;
				// The rate is read at the fixed place of the canonical header; chunks are then
				// searched from after the RIFF header.
				rate = BitConverter.ToInt32(b, 24);
				while (pos + 8 <= b.Length)
				{
					string id = Encoding.ASCII.GetString(b, pos, 4);
					int len = BitConverter.ToInt32(b, pos + 4);
					// A length past the end of the file is cut to the bytes actually present.
					if (id == "data") { dataAt = pos + 8; dataLen = Math.Min(len, b.Length - dataAt); break; }
					pos += 8 + len;
				}
				if (dataAt < 0 || dataLen < 2 || rate <= 0) return null;
				int n = dataLen / 2;
				var s = new float[n];
				for (int i = 0; i < n; i++) s[i] = BitConverter.ToInt16(b, dataAt + i * 2) / 32768f;
				return s;
			}
			catch { return null; }
		}

		// The samples are handed to Unity in the slices it asks for.
		static AudioClip MakeClip(float[] s, int rate)
		{
			int n = s.Length, at = 0;
			return AudioClip.Create("RavenVoice", n, 1, rate, false, buf =>
			{
				// Past the end the buffer is filled with silence.
				int k = Math.Min(buf.Length, n - at);
				Array.Copy(s, at, buf, 0, k);
				for (int i = k; i < buf.Length; i++) buf[i] = 0f;
				at += k;
			});
		}

		// Starts the voice program early once a player is in the world.
		internal static void Warm()
		{
			if (Player.m_localPlayer != null) Running();
		}

		// Stops the voice program: its reader no longer delivers, it is
		// asked to end and killed if it does not.
		internal static void Stop()
		{
			Process proc = _proc;
			// Cleared under the Inbox lock so ReadLoop stops enqueuing before Flush empties the
			// inbox.
			lock (Inbox) _proc = null;
			try
			{
				if (proc != null && !proc.HasExited)
				{
					_in.Close();
					// Closing stdin asks the program to end; after 1.5 s it is killed.
					if (!proc.WaitForExit(1500)) proc.Kill();
				}
			}
			catch { }
			_in = null;
			Flush();
		}
	}
}
