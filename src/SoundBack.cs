using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    // Sounds played backwards. Unity has no reverse setting, so there are two ways in. A clip
    // that is decompressed on load can be read straight away with GetData, flipped and made into
    // a new clip. Every other clip is played once into a silent filter, caught, flipped, and made
    // into a new clip. Each flipped clip is kept, so a clip already made costs nothing again.
    internal static class SoundBack
    {
        /// <summary>
        /// A value of null means the clip was tried and gave nothing; Get then returns null while
        /// Made still returns true.
        /// </summary>
        private static readonly Dictionary<AudioClip, AudioClip> Ready = new Dictionary<AudioClip, AudioClip>();
        /// <summary>
        /// Clips being caught right now, so Prepare starts no second catch of the same clip.
        /// </summary>
        private static readonly HashSet<AudioClip> Busy = new HashSet<AudioClip>();
        private static readonly MethodInfo GetDataM = typeof(AudioClip).GetMethod("GetData", new Type[]{typeof(float[]), typeof(int)});
        private static readonly MethodInfo SetDataM = typeof(AudioClip).GetMethod("SetData", new Type[]{typeof(float[]), typeof(int)});

        // The clips of each named prefab, and the AudioSource it holds.
        private static readonly Dictionary<string, List<AudioClip>> Named = new Dictionary<string, List<AudioClip>>();
        private static readonly Dictionary<string, AudioSource> NamedLike = new Dictionary<string, AudioSource>();
        // How much of each clip is silence at the start.
        private static readonly Dictionary<AudioClip, float> Quiet = new Dictionary<AudioClip, float>();

        internal static AudioClip Get(AudioClip clip)
        {
            AudioClip back;
            return clip != null && Ready.TryGetValue(clip, out back) ? back : null;
        }

        internal static bool Made(AudioClip clip) { return clip != null && Ready.ContainsKey(clip); }

        // Plays the clip now so that it ends at `endIn`. A clip longer than that is started part way in and faded up over at most 0.2 s; a shorter one waits until it can end there.
        internal static bool PlayEndingAt(AudioClip clip, AudioSource like, Vector3 at, Transform follow, float endIn)
        {
            if (clip == null) return false;
            // An extra 0.05 s of length is allowed before skipping. A 2 s clip to end in 0.5 s
            // skips 1.5 s and fades in over 0.15 s.
            if (clip.length > endIn + 0.05f) return PlayClip(clip, like, at, follow, 1f, clip.length - endIn, 0f, Mathf.Min(0.2f, endIn * 0.3f));
            // A 0.4 s clip to end in 1 s waits 0.6 s; a clip that already ends late is played at
            // once.
            return PlayClip(clip, like, at, follow, 1f, 0f, Mathf.Max(0f, endIn - clip.length), 0f);
        }

        // The clips of a named prefab: every variant of its ZSFX, or else the clip of its AudioSource.
        private static List<AudioClip> ClipsOf(string name)
        {
            List<AudioClip> cached;
            if (Named.TryGetValue(name, out cached)) return cached;
            GameObject prefab = RavenFx.Prefab(name);
            if (prefab == null) return null;
            cached = new List<AudioClip>();
            AudioSource source = prefab.GetComponentInChildren<AudioSource>(true);
            ZSFX wrapper = prefab.GetComponentInChildren<ZSFX>(true);
            if (wrapper != null && wrapper.m_audioClips != null)
            {
                // Duplicate clips in the list are kept once, so no variant is picked more often.
                foreach (AudioClip clip in wrapper.m_audioClips) if (clip != null && !cached.Contains(clip)) cached.Add(clip);
            }
            else if (source != null && source.clip != null) cached.Add(source.clip);
            // A prefab with no clips is cached too, as an empty list, so it is not looked up
            // again; a missing prefab is not cached.
            Named[name] = cached;
            NamedLike[name] = source;
            if (AnimDirector.LogOn && Plugin.Instance != null) Plugin.Instance.Log("Sound backwards: " + name + " has " + cached.Count + " variant(s)");
            return cached;
        }

        // Made ahead of time, so the moment one plays has its clip ready.
        internal static void PrepareNamed(string name)
        {
            try
            {
                List<AudioClip> clips = ClipsOf(name);
                if (clips == null) return;
                foreach (AudioClip clip in clips) Prepare(clip);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Sound backwards: " + name + " failed: " + e.Message);
            }
        }

        // One of a named prefab's clips, played forward.
        internal static bool PlayForward(string name, Transform follow, Vector3 at, float stretch)
        {
            List<AudioClip> clips = ClipsOf(name);
            if (clips == null || clips.Count == 0) return false;
            AudioSource like;
            NamedLike.TryGetValue(name, out like);
            return PlayClip(clips[UnityEngine.Random.Range(0, clips.Count)], like, at, follow, stretch, 0f);
        }

        // One that is not ready yet waits, and plays when it is, for up to 3 seconds past its time.
        internal static void PlayNamed(string name, Transform follow, float delay, float stretch, float fadeIn = 0f)
        {
            PrepareNamed(name);
            // Stretch is kept at 0.1 or more, delay and fade-in at 0 or more.
            Runner.Add(name, follow, Time.time + Mathf.Max(0f, delay), Mathf.Max(0.1f, stretch), Mathf.Max(0f, fadeIn));
        }

        internal static bool PlayClip(AudioClip clip, AudioSource like, Vector3 at, Transform follow, float stretch, float skip, float delay = 0f, float fadeIn = 0f, string owner = "gift")
        {
            return Audio.PlayClip(clip, like, at, new SoundAsk { World = true, Follow = follow, Stretch = stretch, Skip = skip, Delay = delay, FadeIn = fadeIn, Owner = owner });
        }

        private class Runner : MonoBehaviour
        {
            private struct Ask { public string Name; public Transform Follow; public float At; public float Stretch; public float FadeIn; }
            private readonly List<Ask> _asks = new List<Ask>();
            private static readonly List<AudioClip> Ready_ = new List<AudioClip>();
            private static Runner _inst;

            internal static void Add(string name, Transform follow, float at, float stretch, float fadeIn)
            {
                // One runner is made the first time it is needed and kept across scene loads.
                if (_inst == null)
                {
                    GameObject g = new GameObject("RavenWatch_SoundBackRunner");
                    UnityEngine.Object.DontDestroyOnLoad(g);
                    _inst = g.AddComponent<Runner>();
                }
                _inst._asks.Add(new Ask { Name = name, Follow = follow, At = at, Stretch = stretch, FadeIn = fadeIn });
            }

            private void Update()
            {
                // Walked from the end so that RemoveAt does not skip the next ask.
                for (int i = _asks.Count - 1; i >= 0; i--)
                {
                    Ask a = _asks[i];
                    if (Time.time < a.At) continue;
                    // An ask is dropped when its follow target is gone or it is over 3 s late.
                    if (a.Follow == null || Time.time > a.At + 3f) { _asks.RemoveAt(i); continue; }
                    List<AudioClip> clips = ClipsOf(a.Name);
                    Ready_.Clear();
                    if (clips != null) foreach (AudioClip c in clips) if (Get(c) != null) Ready_.Add(c);
                    // Nothing ready yet: the ask stays and is tried again next frame.
                    if (Ready_.Count == 0) continue;
                    _asks.RemoveAt(i);
                    // Only variants that already have a reversed clip are picked from.
                    AudioClip clip = Get(Ready_[UnityEngine.Random.Range(0, Ready_.Count)]);
                    AudioSource like;
                    NamedLike.TryGetValue(a.Name, out like);
                    // Played 1.6 units above the follow target's position.
                    PlayClip(clip, like, a.Follow.position + Vector3.up * 1.6f, a.Follow, a.Stretch, 0f, 0f, a.FadeIn);
                }
            }
        }

        // Seconds of silence at the start of the clip, less 0.05 s. 0 if the clip cannot be read.
        internal static float QuietStart(AudioClip clip)
        {
            if (clip == null) return 0f;
            float q;
            if (Quiet.TryGetValue(clip, out q)) return q;
            q = 0f;
            try
            {
                int channels = Mathf.Max(1, clip.channels);
                var data = new float[clip.samples * channels];
                if (GetDataM != null && (bool)GetDataM.Invoke(clip, new object[]{ data, 0 }))
                {
                    int i = 0;
                    while (i < data.Length && Mathf.Abs(data[i]) < 0.02f) i++;
                    // Samples are turned into whole frames, then seconds. 4,410 silent samples in
                    // stereo at 44,100 Hz give 0.05 s, less 0.05 s, so 0.
                    q = Mathf.Max(0f, (i / channels) / (float)clip.frequency - 0.05f);
                }
            }
            catch (Exception) { q = 0f; }
            // A clip that could not be read is cached as 0 too, so the read is not tried again.
            Quiet[clip] = q;
            return q;
        }

        internal static void Prepare(AudioClip clip)
        {
            if (clip == null || Ready.ContainsKey(clip) || Busy.Contains(clip) || SetDataM == null) return;
            // When the direct read fails, the clip falls through to being caught by playing it.
            if (clip.loadType == AudioClipLoadType.DecompressOnLoad && GetDataM != null && Read(clip)) return; // read straight away
            Busy.Add(clip);
            GameObject g = new GameObject("RavenWatch_SoundBack");
            UnityEngine.Object.DontDestroyOnLoad(g);
            AudioSource a = g.AddComponent<AudioSource>();
            a.clip = clip;
            // Full volume at normal pitch in 2D, so what is caught matches the clip as written.
            a.spatialBlend = 0f; a.volume = 1f; a.pitch = 1f; a.loop = false; a.playOnAwake = false; a.priority = 0;
            a.bypassListenerEffects = true; a.bypassReverbZones = true; // no effects or reverb on what is caught
            // The Catcher must sit on the same object as the AudioSource for its filter to receive
            // that source's output.
            g.AddComponent<Catcher>().Begin(clip, a);
        }

        private static bool Read(AudioClip clip)
        {
            try
            {
                int channels = Mathf.Max(1, clip.channels);
                var data = new float[clip.samples * channels];
                if (!(bool)GetDataM.Invoke(clip, new object[]{ data, 0 })) return false;
                Done(clip, data, clip.samples, channels, clip.frequency, "read");
                return true;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Sound backwards: " + clip.name + " could not be read: " + e.Message);
                return false;
            }
        }

        private class Catcher : MonoBehaviour
        {
            private AudioClip _clip;
            private AudioSource _a;
            private float[] _buf;
            private int _pos, _rate;
            private int _ch = 2;
            private volatile bool _full;
            private float _silentSince = -1f;
            private float _startedAt;

            internal void Begin(AudioClip clip, AudioSource a)
            {
                _clip = clip; _a = a;
                _rate = AudioSettings.outputSampleRate;
                // Room for the clip plus 0.25 s at the output rate over all speaker channels: a 2
                // s clip at 48,000 Hz in stereo takes 216,000 floats.
                _buf = new float[Mathf.CeilToInt((clip.length + 0.25f) * _rate) * Speakers()];
                _startedAt = Time.realtimeSinceStartup;
                a.Play();
            }

            private static int Speakers()
            {
                switch (AudioSettings.GetConfiguration().speakerMode)
                {
                    case AudioSpeakerMode.Mono: return 1;
                    case AudioSpeakerMode.Stereo: case AudioSpeakerMode.Prologic: return 2;
                    case AudioSpeakerMode.Quad: return 4;
                    case AudioSpeakerMode.Surround: return 5;
                    case AudioSpeakerMode.Mode5point1: return 6;
                    default: return 8;
                }
            }

            /// <summary>
            /// Runs on the audio thread, so the full flag is volatile for Update to see.
            /// </summary>
            private void OnAudioFilterRead(float[] data, int channels)
            {
                if (_buf != null && !_full)
                {
                    _ch = channels;
                    // Copies only what still fits, so the buffer is never overrun.
                    int n = Math.Min(data.Length, _buf.Length - _pos);
                    System.Array.Copy(data, 0, _buf, _pos, n);
                    _pos += n;
                    if (_pos >= _buf.Length) _full = true; // the catching stops here
                }
                System.Array.Clear(data, 0, data.Length); // nothing caught is heard
            }

            private void Update()
            {
                // Moving the start forward keeps the time spent paused out of the 3 s limit.
                if (AudioListener.pause) { _silentSince = -1f; _startedAt += Time.unscaledDeltaTime; return; } // paused: the wait is held
                bool live = _a != null && _a.isPlaying && !_full;
                // Still playing and not past the clip's length plus 3 s: keep catching. After that, 0.2 s of waiting before the silent tail is trimmed.
                if (live && Time.realtimeSinceStartup - _startedAt < _clip.length + 3f) { _silentSince = -1f; return; }
                if (_silentSince < 0f) { _silentSince = Time.realtimeSinceStartup; return; }
                if (Time.realtimeSinceStartup - _silentSince < 0.2f) return;
                int ch = Mathf.Max(1, _ch);
                int frames = _pos / ch;
                int caught = frames;
                // The silent tail is trimmed from the end one frame at a time; a frame is silent
                // only when every channel is at or under 0.0005.
                while (frames > 0)
                {
                    bool silent = true;
                    for (int c = 0; c < ch; c++) if (Mathf.Abs(_buf[(frames - 1) * ch + c]) > 0.0005f) { silent = false; break; }
                    if (!silent) break;
                    frames--;
                }
                // Compared before trimming: under 60% of the clip's length caught counts as a
                // failure and is retried later.
                if (caught < _clip.length * _rate * 0.6f)
                    SoundBack.Failed(_clip, "only " + (caught / (float)_rate).ToString("0.00") + " of " + _clip.length.ToString("0.00") + " s");
                else {
                    // The caught data is at the output rate and channel count, so the reversed
                    // clip is made with those, not the clip's own.
                    long t0_2 = Slow.Start(); SoundBack.Done(_clip, _buf, frames, ch, _rate, "caught"); Slow.End(t0_2, "backwards sound made (" + _clip.name + ")"); }
                _buf = null; // finished: memory given back
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        private static void Failed(AudioClip clip, string why)
        {
            Busy.Remove(clip); // try again later rather than never
            if (AnimDirector.LogOn && Plugin.Instance != null) Plugin.Instance.Log("Sound backwards: " + clip.name + " not caught (" + why + "), will try again");
        }

        private static void Done(AudioClip clip, float[] data, int frames, int ch, int rate, string how)
        {
            Busy.Remove(clip);
            // Data is reversed frame by frame with each frame's channel order kept, so stereo
            // sides do not swap.
            if (frames <= 0) { Ready[clip] = null; return; } // nothing to give: remembered as none, so it is not tried again
            float[] outData = new float[frames * ch];
            for (int i = 0; i < frames; i++) for (int c = 0; c < ch; c++) outData[(frames - 1 - i) * ch + c] = data[i * ch + c];
            AudioClip back = AudioClip.Create(clip.name + "_back", frames, ch, rate, false);
            SetDataM.Invoke(back, new object[]{ outData, 0 });
            // Kept out of the scene and not unloaded or saved with it, so the cached clip stays
            // valid.
            back.hideFlags = HideFlags.HideAndDontSave;
            Ready[clip] = back;
            if (AnimDirector.LogOn && Plugin.Instance != null) Plugin.Instance.Log("Sound backwards: " + clip.name + " ready (" + how + ", " + (frames / (float)rate).ToString("0.00") + " s, " + ch + " ch)");
        }
    }
}
