/*
 * Plays, fades and mixes the mod's sounds by owner. Every live sound is a Voice, an AudioSource on
 * its own GameObject, tagged with an owner string. Each owner also keeps four mix faders, a set of
 * mute words and an ear choice. Play creates the source. Tick runs once per frame, driven by the
 * Runner's Update and also by the game-audio methods. It steps every fader and voice gain toward
 * its target in unscaled time, ends expired voices, destroys fully faded ones and reapplies
 * volumes. Sound, Bed and Music resolve names through AudioBank, and queue a retry that Tick polls
 * for up to three seconds while a file is still loading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The mod's sound desk. Every sound, ambient bed and music track belongs to an owner (scene,
    /// air, panel, library, gift, fight) that can fade its own things out, lean on the mix (world,
    /// ambient, music, voice), mute game sounds by name and move the ear from the camera to the
    /// player. The game's own music stands down while the mod holds the music.
    /// </summary>
    internal static class Audio
    {
        /// <summary>
        /// Fade lengths in seconds. MusicFade is used when a music lease or keep runs out. EndFade
        /// is used when the air lease ends and by EndAll. BrokenFade caps End's fade when it is
        /// called with broke set.
        /// </summary>
        internal static float FightFade = 2f, MusicFade = 2f, EndFade = 1.5f, BrokenFade = 0.4f;

        /// <summary>
        /// One playing sound. Its volume is Vol times Gain, where Gain steps toward Target at Speed
        /// per second. Until is a Time.time deadline, with -1 meaning none. Bed and Music decide
        /// which queries and fades match the voice.
        /// </summary>
        sealed class Voice
        {
            public string Owner, Name;
            public AudioSource Src;
            public AudioMix Mix;
            public AudioLayer Layer;
            public bool Bed, Music, Once;
            public float Vol = 1f, Gain = 1f, Target = 1f, Speed = 1000f, Until = -1f;
        }

        /// <summary>
        /// A value whose Now moves toward To at Speed units per second. The default Speed of 1000
        /// makes a change land within one frame.
        /// </summary>
        sealed class Fader { public float Now = 1f, To = 1f, Speed = 1000f; }

        /// <summary>
        /// Calls Tick from Update. Tick's frame guard keeps the extra calls made by the game-audio
        /// methods from stepping fades twice in one frame.
        /// </summary>
        sealed class Runner : MonoBehaviour { void Update() { Tick(); } }

        /// <summary>
        /// Every live voice. Entries are removed only in Tick's backward loop.
        /// </summary>
        static readonly List<Voice> On = new List<Voice>();
        /// <summary>
        /// Per owner, four faders indexed by (int)AudioMix. MixNow multiplies a channel across all
        /// owners, so owners stack: two owners each at 0.5 give 0.25.
        /// </summary>
        static readonly Dictionary<string, Fader[]> Mixes = new Dictionary<string, Fader[]>();
        /// <summary>
        /// Per owner, lowercase words that IsMuted matches against game sound names.
        /// </summary>
        static readonly Dictionary<string, HashSet<string>> Muted = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Per owner, true keeps the ear at the camera and false asks for the player's head. One
        /// false anywhere moves the ear.
        /// </summary>
        static readonly Dictionary<string, bool> Ears = new Dictionary<string, bool>();
        /// <summary>
        /// 0 leaves the listener at the camera and 1 puts it fully at the player's head. Values in
        /// between blend the two positions.
        /// </summary>
        static readonly Fader Ear01 = new Fader { Now = 0f, To = 0f };
        /// <summary>
        /// The volumes of the game's ambient sources before AmbientAfter scaled them, so that
        /// AmbientBefore can put them back.
        /// </summary>
        static readonly Dictionary<AudioSource, float> AmbientWas = new Dictionary<AudioSource, float>();
        static readonly string[] AmbientFields = { "m_ambientLoopSource", "m_oceanAmbientSource", "m_windLoopSource" };
        /// <summary>
        /// Retries for files still loading. All of them are dropped together once _waitUntil
        /// passes.
        /// </summary>
        static readonly List<Func<bool>> Waiting = new List<Func<bool>>();
        static Runner _runner;
        /// <summary>
        /// _sfx is the clamped slider value applied to every non-music voice. _airUntil is a
        /// Time.time deadline for the "air" owner, 0 when unset. _waitUntil is in unscaled time.
        /// </summary>
        static float _sfx = 1f, _airUntil, _waitUntil;
        static int _tickFrame = -1;

        /// <summary>
        /// Creates the runner object lazily and keeps it across scene loads. If the object has been
        /// destroyed, Unity's null comparison makes the next call create it again.
        /// </summary>
        static Runner Host()
        {
            if (_runner == null)
            {
                var go = new GameObject("RavenWatch audio");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _runner = go.AddComponent<Runner>();
            }
            return _runner;
        }

        /// <summary>Runs a loading job (a sound file being read) on the desk's own object.</summary>
        internal static void Host(IEnumerator job) { Host().StartCoroutine(job); }

        /// <summary>
        /// Uses unscaled time so fades keep moving while the game is paused or slowed. At speed 0.5
        /// and 60 fps a value moves about 0.0083 per frame.
        /// </summary>
        static float Step(float now, float to, float speed) => Mathf.MoveTowards(now, to, speed * Time.unscaledDeltaTime);
        /// <summary>
        /// Turns a fade length into units per second: a 2 s fade gives 0.5, so a full 1-to-0 fade
        /// takes 2 s. A fade of 0.01 s or less gives 1000, which is effectively instant.
        /// </summary>
        static float SpeedOf(float fade) => fade > 0.01f ? 1f / fade : 1000f;

        /// <summary>
        /// Product of one channel across every owner's faders. With no owners it is 1.
        /// </summary>
        internal static float MixNow(AudioMix m)
        {
            float v = 1f;
            foreach (Fader[] f in Mixes.Values) v *= f[(int)m].Now;
            return v;
        }

        static void Apply(Voice v)
        {
            if (v.Src == null) return;
            // A music voice goes silent while any other music voice on a higher layer still has a
            // positive target. As soon as that higher voice's target drops to zero, the lower
            // track returns at full level, even while the higher one is still fading out.
            bool ducked = v.Music && On.Exists(o => o.Music && o.Target > 0f && o.Layer > v.Layer);
            // Example: Vol 0.8, Gain 0.5, a world mix of 0.5 and a slider of 1 give 0.2. Music
            // ignores the slider.
            v.Src.volume = v.Vol * v.Gain * (ducked ? 0f : 1f) * MixNow(v.Mix) * (v.Mix == AudioMix.Music ? 1f : _sfx);
        }

        static void Tick()
        {
            if (_tickFrame == Time.frameCount) return;
            _tickFrame = Time.frameCount;
            // Mix and ear faders step before the voices, so that Apply uses this frame's mix
            // values.
            foreach (Fader[] f in Mixes.Values) foreach (Fader x in f) x.Now = Step(x.Now, x.To, x.Speed);
            Ear01.Now = Step(Ear01.Now, Ear01.To, Ear01.Speed);
            // The air lease counts in scaled Time.time. When it runs out, it ends everything owned
            // by "air".
            if (_airUntil > 0f && Time.time > _airUntil) { _airUntil = 0f; End("air", EndFade, false); }
            // Every Wait call pushes this deadline three seconds past the latest call. After that,
            // any retries still pending are dropped unrun.
            if (Time.unscaledTime > _waitUntil) Waiting.Clear();
            // The loop walks a copy because a retry calls Sound, Bed or Music, which can call Wait
            // and add to the list. A retry returns true once loading has finished, and the "||
            // true" removes it even when the replay itself fails.
            foreach (Func<bool> retry in Waiting.ToArray()) if (retry()) Waiting.Remove(retry);
            // The loop runs backwards so that RemoveAt does not shift entries still to be visited.
            for (int i = On.Count - 1; i >= 0; i--)
            {
                Voice v = On[i];
                // A lease, a keep or a one-shot's own end has run out.
                if (v.Until > 0f && Time.time > v.Until) { v.Until = -1f; v.Target = 0f; v.Speed = v.Music ? SpeedOf(MusicFade) : 1000f; }
                v.Gain = Step(v.Gain, v.Target, v.Speed);
                // A voice is removed when its source has vanished, or when it both wants silence
                // and has reached it. Destroying the GameObject also takes the source with it.
                if (v.Src == null || v.Target <= 0f && v.Gain <= 0f)
                {
                    if (v.Src != null) UnityEngine.Object.Destroy(v.Src.gameObject);
                    On.RemoveAt(i);
                }
                else Apply(v);
            }
        }

        /// <summary>
        /// Returns null without a clip, or when the local player is farther than Reach from the
        /// point. Flat sounds skip that range test.
        /// </summary>
        static Voice Play(string owner, string name, AudioClip clip, AudioSource like, Vector3 at, SoundAsk ask, float vol, float pitch, float delay, bool loop, AudioMix mix)
        {
            if (clip == null) return null;
            Player lp = Player.m_localPlayer;
            if (ask.Reach > 0f && !ask.Flat && lp != null && Vector3.Distance(lp.transform.position, at) > ask.Reach) return null;
            var go = new GameObject("RavenWatch sound " + name);
            go.transform.position = at;
            if (ask.Follow != null) go.transform.SetParent(ask.Follow, true);
            AudioSource src = go.AddComponent<AudioSource>();
            // The defaults are fully 3D with linear rolloff from 1 m to 40 m. A like source
            // overrides these, and the ask's Flat and Range override both.
            src.spatialBlend = 1f; src.minDistance = 1f; src.maxDistance = 40f; src.rolloffMode = AudioRolloffMode.Linear;
            if (like != null)
            {
                src.outputAudioMixerGroup = like.outputAudioMixerGroup; src.spatialBlend = like.spatialBlend;
                src.minDistance = like.minDistance; src.maxDistance = like.maxDistance; src.rolloffMode = like.rolloffMode;
            }
            if (ask.Flat) src.spatialBlend = 0f;
            if (ask.Range > 0f) src.maxDistance = ask.Range;
            src.reverbZoneMix = ask.Wet ? 1.1f : 1f;
            src.clip = clip;
            src.loop = loop;
            // Stretch divides the pitch and has a floor of 0.1. For example, pitch 1 with Stretch
            // 2 plays at 0.5.
            src.pitch = (pitch > 0f ? pitch : 1f) / Mathf.Max(0.1f, ask.Stretch);
            // AnyStart picks a random start within the first 90% of the clip. Skip is clamped to
            // 99% of the length, so some of the clip always plays.
            if (ask.AnyStart) src.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
            else if (ask.Skip > 0f) src.time = Mathf.Min(ask.Skip, clip.length * 0.99f);
            // A voice with a fade-in starts at zero gain and rises at SpeedOf(FadeIn).
            var v = new Voice { Owner = owner ?? "", Name = name, Src = src, Mix = mix, Vol = vol, Gain = ask.FadeIn > 0f ? 0f : 1f, Speed = SpeedOf(ask.FadeIn) };
            // A one-shot ends after its delay plus the remaining length divided by pitch, plus 0.1
            // s. Example: a 3 s clip from 0 at pitch 0.5 with a 1 s delay lasts 1 + 6 + 0.1 = 7.1
            // s. Tick then drops its target to zero at speed 1000.
            if (!loop) v.Until = Time.time + Mathf.Max(0f, delay) + (clip.length - src.time) / Mathf.Max(0.05f, src.pitch) + 0.1f;
            // Applied before Play so the first audible frame already has the mixed volume.
            Apply(v);
            if (delay > 0f) src.PlayDelayed(delay); else src.Play();
            On.Add(v);
            Host();
            return v;
        }

        /// <summary>A clip at a point, as a sound of the ask's owner.</summary>
        internal static bool PlayClip(AudioClip clip, AudioSource like, Vector3 at, SoundAsk ask) =>
            Play(ask.Owner, clip != null ? clip.name : "", clip, like, at, ask, ask.Volume, ask.Pitch, ask.Delay, false, AudioMix.World) != null;

        /// <summary>A named sound (a sound-list line, a file or a game prefab's sounds) at a point.
        /// A file still being read plays when it is ready, if that is within three seconds.</summary>
        internal static bool Sound(string name, Vector3 at, SoundAsk ask)
        {
            // ask.Try, when set, replaces the lookup by name.
            AudioBank.Entry e = ask.Try ?? AudioBank.Find(name);
            List<AudioBank.Shot> shots = AudioBank.ShotsOf(e, out bool loading);
            // While the file loads, this reports success now and queues a retry that replays with
            // the same arguments once loading ends.
            if (loading) { Wait(() => { AudioBank.ShotsOf(e, out bool still); return !still && (Sound(name, at, ask) || true); }); return true; }
            if (shots == null) return false;
            foreach (AudioBank.Shot s in shots)
            {
                // Uses a random clip from the shot's list, or else the like source's own clip.
                AudioClip clip = s.Clips != null && s.Clips.Length > 0 ? s.Clips[UnityEngine.Random.Range(0, s.Clips.Length)] : s.Like != null ? s.Like.clip : null;
                float vol = (s.MaxVol > 0f ? UnityEngine.Random.Range(s.MinVol, s.MaxVol) : 1f) * e.Vol * ask.Volume;
                // Pitch priority is the ask, then the entry, then a random pick from the shot's
                // range, then 1.
                float pitch = ask.Pitch > 0f ? ask.Pitch : e.Pitch > 0f ? e.Pitch : s.MaxPitch > 0f ? UnityEngine.Random.Range(s.MinPitch, s.MaxPitch) : 1f;
                var a = new SoundAsk { Volume = vol, Stretch = ask.Stretch, Range = ask.Range > 0f ? ask.Range : e.Range, Flat = ask.Flat || e.Flat, Reach = ask.Reach, Wet = ask.Wet || e.Wet, Skip = ask.Skip, Follow = ask.Follow, FadeIn = Mathf.Max(ask.FadeIn, s.FadeIn), AnyStart = ask.AnyStart };
                // Each shot adds its own random delay from MinDelay to at least MinDelay on top of
                // the ask's delay.
                Play(ask.Owner, name, clip, s.Like, at, a, vol, pitch, ask.Delay + UnityEngine.Random.Range(s.MinDelay, Mathf.Max(s.MinDelay, s.MaxDelay)), false, AudioMix.World);
            }
            // Returns true even if every shot was out of reach.
            return true;
        }

        static void Wait(Func<bool> retry) { Waiting.Add(retry); _waitUntil = Time.unscaledTime + 3f; Host(); }

        /// <summary>An ambient loop of the owner, placed or flat; the same name again only
        /// changes its volume.</summary>
        internal static bool Bed(string owner, string name, float vol, float fade, SoundAsk ask, Vector3 where)
        {
            // The search for a live bed of this owner and name runs before loading is checked.
            Voice had = On.Find(v => v.Bed && v.Owner == owner && v.Name == name && v.Target > 0f);
            AudioBank.Entry e = ask.Try ?? AudioBank.Find(name);
            // From its use here, Clip returns below zero for no entry, zero while loading and
            // above zero when the clip is ready. v0 is the entry's volume.
            int got = AudioBank.Clip(e, out AudioClip clip, out float v0);
            if (got < 0) return false;
            if (got == 0) { Wait(() => AudioBank.Clip(e, out _, out _) != 0 && (Bed(owner, name, vol, fade, ask, where) || true)); return true; }
            // Repeating a live bed only changes its base volume. The fade argument is ignored, and
            // the new level applies at the next Apply.
            if (had != null) { had.Vol = vol * v0; return true; }
            // Beds always start at a random point in the loop.
            var a = new SoundAsk { Range = ask.Range > 0f ? ask.Range : e.Range, Flat = ask.Flat || e.Flat, Wet = ask.Wet || e.Wet, Follow = ask.Follow, FadeIn = fade, AnyStart = true };
            Voice b = Play(owner, name, clip, null, where, a, vol * v0, ask.Pitch > 0f ? ask.Pitch : e.Pitch, 0f, true, AudioMix.Ambient);
            if (b != null) b.Bed = true;
            return b != null;
        }

        static void FadeOut(Predicate<Voice> which, float fade)
        {
            // Clearing Until stops an expiring lease from later resetting the fade speed.
            foreach (Voice v in On) if (which(v)) { v.Target = 0f; v.Speed = SpeedOf(fade); v.Until = -1f; }
        }

        /// <summary>
        /// A null name fades every bed the owner has.
        /// </summary>
        internal static void BedOff(string owner, string name, float fade) =>
            FadeOut(v => v.Bed && v.Owner == owner && (name == null || v.Name == name), fade);

        internal static void StopSounds(string owner, string name, float fade) =>
            FadeOut(v => !v.Bed && !v.Music && v.Owner == owner && (name == null || v.Name == name), fade);

        /// <summary>
        /// True only for a non-bed, non-music voice of that name that is not fading out.
        /// </summary>
        internal static bool SoundOn(string owner, string name) =>
            On.Exists(v => !v.Bed && !v.Music && v.Owner == owner && v.Name == name && v.Target > 0f);

        /// <summary>
        /// Counts the owner's voices of every kind that are not fading out.
        /// </summary>
        internal static int Heard(string owner) => On.FindAll(v => v.Owner == owner && v.Target > 0f).Count;

        /// <summary>A music track of the owner on its layer (a scene's music covers the fight's).
        /// A lease ends it unless asked again in time; keep holds it that many seconds; once plays
        /// it through a single time. A null name stops the owner's music.</summary>
        internal static bool Music(string owner, AudioLayer layer, string name, float fade, float lease,
            float vol = 1f, bool once = false, float keep = 0f, AudioBank.Entry words = null)
        {
            if (name == null) { MusicOff(owner, fade); return true; }
            // A lease takes precedence over keep. -1 means the track has no deadline.
            float until = lease > 0f ? Time.time + lease : keep > 0f ? Time.time + keep : -1f;
            Voice had = On.Find(v => v.Music && v.Owner == owner && v.Name == name && v.Target > 0f);
            // Asking again for a track already playing only renews its deadline. This is how a
            // lease is held open.
            if (had != null) { had.Until = until; return true; }
            AudioBank.Entry e = words ?? AudioBank.Find(name);
            int got = AudioBank.Clip(e, out AudioClip clip, out float v0);
            if (got < 0) return false;
            if (got == 0) { Wait(() => AudioBank.Clip(e, out _, out _) != 0 && (Music(owner, layer, name, fade, lease, vol, once, keep, words) || true)); return true; }
            // Fades out the owner's other music before the new track starts, so the old and new
            // tracks crossfade over the same fade.
            MusicOff(owner, fade);
            // Music plays flat at pitch 1 and loops unless once is set.
            Voice m = Play(owner, name, clip, null, Vector3.zero, new SoundAsk { Flat = true, FadeIn = fade }, vol * v0, 1f, 0f, !once, AudioMix.Music);
            if (m == null) return false;
            m.Music = true; m.Layer = layer; m.Once = once;
            // A once track keeps the end time Play computed from its length, unless a lease or
            // keep gave a deadline.
            if (!once || until > 0f) m.Until = until;
            return true;
        }

        internal static void MusicOff(string owner, float fade) => FadeOut(v => v.Music && v.Owner == owner, fade);

        /// <summary>The mod holds the music: the game's own track roll stands down.</summary>
        internal static bool MusicHeld => On.Exists(v => v.Music && v.Target > 0f);

        /// <summary>A track played once, or kept for a while, has not run out yet.</summary>
        internal static bool MusicWaiting => On.Exists(v => v.Music && v.Layer == AudioLayer.Scene && v.Target > 0f && (v.Once || v.Until > 0f));

        internal static void Mix(string owner, AudioMix m, float value, float fade)
        {
            // The first call for an owner creates its four faders at 1.
            if (!Mixes.TryGetValue(owner, out Fader[] f))
                Mixes[owner] = f = new[] { new Fader(), new Fader(), new Fader(), new Fader() };
            // Values are clamped to 0–2, so an owner can boost a channel up to double.
            f[(int)m].To = Mathf.Clamp(value, 0f, 2f);
            f[(int)m].Speed = SpeedOf(fade);
            Host();
        }

        /// <summary>Game sounds whose name holds this word stay silent ("all": every one,
        /// "ambient": the game's random ambience).</summary>
        internal static void Mute(string owner, string what)
        {
            if (!Muted.TryGetValue(owner, out HashSet<string> s)) Muted[owner] = s = new HashSet<string>();
            s.Add(what.ToLowerInvariant());
        }

        internal static void Unmute(string owner, string what)
        {
            if (!Muted.TryGetValue(owner, out HashSet<string> s)) return;
            // A null word clears every word the owner has set.
            if (what == null) s.Clear(); else s.Remove(what.ToLowerInvariant());
        }

        static bool IsMuted(string name)
        {
            name = (name ?? "").ToLowerInvariant();
            // "all" silences every name. Any other word matches as a substring, so "wolf" silences
            // every name containing it.
            foreach (HashSet<string> s in Muted.Values) foreach (string w in s) if (w == "all" || name.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// False when any owner mutes "ambient" or "all".
        /// </summary>
        internal static bool RandomAmbience => !IsMuted("ambient");

        /// <summary>
        /// Null is allowed. "(Clone)" is stripped from the name before matching. A world mix at or
        /// below 0.01 also blocks the sound.
        /// </summary>
        internal static bool MayPlay(ZSFX sfx) => sfx == null || !IsMuted(sfx.name.Replace("(Clone)", "")) && MixNow(AudioMix.World) > 0.01f;

        /// <summary>The ear at the camera (the game's) or at the player's head.</summary>
        internal static void Ear(string owner, bool camera, float fade)
        {
            Ears[owner] = camera;
            // The ear goes to the head if any owner asked for it.
            Ear01.To = Ears.ContainsValue(false) ? 1f : 0f;
            Ear01.Speed = SpeedOf(fade);
            Host();
        }

        /// <summary>
        /// Moves the game's listener transform toward the player's head by Ear01.Now. At 0.5 it
        /// sits midway between the camera and the head, and at 0 it is left alone.
        /// </summary>
        internal static void ListenerAfter(GameCamera cam)
        {
            Player p = Player.m_localPlayer;
            if (Ear01.Now <= 0f || p == null) return;
            var ear = AccessTools.Field(typeof(GameCamera), "m_listner").GetValue(cam) as Transform;
            if (ear != null) ear.position = Vector3.Lerp(ear.position, p.GetHeadPoint(), Ear01.Now);
        }

        /// <summary>
        /// Reapplies every voice at once instead of waiting for the next Tick.
        /// </summary>
        internal static void SliderMoved(float vol) { _sfx = Mathf.Clamp01(vol); foreach (Voice v in On) Apply(v); }

        internal static void GameMusicAfter(MusicMan mm)
        {
            // Ticks first so the mix is current, then scales the game's music source. The source
            // is silenced while the mod holds the music, and otherwise multiplied by the music
            // mix.
            Tick();
            var src = AccessTools.Field(typeof(MusicMan), "m_musicSource").GetValue(mm) as AudioSource;
            if (src != null) src.volume *= MusicHeld ? 0f : MixNow(AudioMix.Music);
        }

        /// <summary>
        /// Restores the saved volumes, so that AmbientAfter always scales the game's own value
        /// rather than an already scaled one.
        /// </summary>
        internal static void AmbientBefore()
        {
            foreach (var kv in AmbientWas) if (kv.Key != null) kv.Key.volume = kv.Value;
            AmbientWas.Clear();
        }

        internal static void AmbientAfter(AudioMan am)
        {
            Tick();
            float mix = MixNow(AudioMix.Ambient);
            // With the mix at 1 nothing is changed or saved.
            if (Mathf.Approximately(mix, 1f)) return;
            foreach (string f in AmbientFields)
                if (AccessTools.Field(typeof(AudioMan), f)?.GetValue(am) is AudioSource s && s != null && !AmbientWas.ContainsKey(s))
                {
                    AmbientWas[s] = s.volume;
                    s.volume *= mix;
                }
        }

        /// <summary>The air plan (another player's scene) lasts while its lines keep coming.</summary>
        internal static void AirLease(float seconds) { _airUntil = Time.time + seconds; Host(); }

        /// <summary>All of the owner's sound ends; its mix, mutes and ear go back.</summary>
        internal static void End(string owner, float fade, bool broke)
        {
            // When broke is set the fade is capped at BrokenFade. For example, End(owner, 2, true)
            // fades in 0.4 s.
            FadeOut(v => v.Owner == owner, broke ? Mathf.Min(fade, BrokenFade) : fade);
            // The owner's mix faders return to 1 over the same fade but stay in the dictionary.
            if (Mixes.TryGetValue(owner, out Fader[] f)) foreach (Fader x in f) { x.To = 1f; x.Speed = SpeedOf(fade); }
            Muted.Remove(owner);
            // Mutes drop at once, while the ear fades back only when this owner had set one.
            if (Ears.Remove(owner)) { Ear01.To = Ears.ContainsValue(false) ? 1f : 0f; Ear01.Speed = SpeedOf(fade); }
        }

        internal static void EndAll()
        {
            // Gathers owners from mixes, mutes and live voices, then ends each with EndFade.
            var owners = new HashSet<string>(Mixes.Keys);
            owners.UnionWith(Muted.Keys);
            foreach (Voice v in On) owners.Add(v.Owner);
            foreach (string o in owners) End(o, EndFade, false);
        }

        /// <summary>
        /// Writes one line per voice, then mixes away from 1, mute words and the ear state. A fixed
        /// line is returned when nothing is listed.
        /// </summary>
        internal static string Report()
        {
            var sb = new StringBuilder();
            foreach (Voice v in On)
                sb.Append(v.Owner).Append(": ").Append(v.Music ? "музика " : v.Bed ? "фон " : "звук ").Append(v.Name)
                  .Append(" · ").Append((v.Src != null ? v.Src.volume : 0f).ToString("0.00")).Append(v.Target <= 0f ? " (стихає)" : "").Append('\n');
            foreach (var kv in Mixes)
                for (int i = 0; i < 4; i++)
                    if (!Mathf.Approximately(kv.Value[i].Now, 1f)) sb.Append(kv.Key).Append(": мікс ").Append((AudioMix)i).Append(' ').Append(kv.Value[i].Now.ToString("0.00")).Append('\n');
            foreach (var kv in Muted) if (kv.Value.Count > 0) sb.Append(kv.Key).Append(": глушить ").Append(string.Join(", ", kv.Value)).Append('\n');
            if (Ear01.Now > 0f) sb.Append("вухо біля гравця\n");
            return sb.Length > 0 ? sb.ToString().TrimEnd() : "Нічого не звучить.";
        }

        internal static List<string> GameTracks()
        {
            var list = new List<string>();
            if (MusicMan.instance != null) foreach (MusicMan.NamedMusic m in MusicMan.instance.m_music) if (m != null && !string.IsNullOrEmpty(m.m_name)) list.Add(m.m_name);
            return list;
        }

        /// <summary>
        /// Matches only named tracks that have at least one clip. Null is returned without a music
        /// manager or name.
        /// </summary>
        internal static MusicMan.NamedMusic GameTrack(string name) =>
            MusicMan.instance == null || name == null ? null : MusicMan.instance.m_music.Find(m => m != null && m.m_name == name && m.m_clips != null && m.m_clips.Length > 0);
    }
}
