// Stand-in for Unity's audio (no engine here): clips keep their samples, sources keep their settings and play on a clock of Time; no sound is made.
using System;
using UnityEngine.Audio;
namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        float[] m_data = new float[0];
        AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; internal set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            var c = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
            // Called once with the whole buffer, whatever stream says; Unity calls it in chunks,
            // and for a streamed clip again as playback needs data.
            pcmreadercallback?.Invoke(c.m_data);
            return c;
        }
        /// <summary>
        /// Both this and SetData always return true and stop at the clip's end; Unity wraps past
        /// the end to the clip's start and returns false when the clip's data can't be accessed.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples) { Array.Copy(m_data, Math.Min(m_data.Length, offsetSamples * channels), data, 0, Math.Max(0, Math.Min(data.Length, m_data.Length - offsetSamples * channels))); return true; }
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Max(0, Math.Min(data.Length, m_data.Length - offsetSamples * channels))); return true; }
    }

    public class AudioSource : Behaviour
    {
        bool m_playing; float m_start, m_paused = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        float Elapsed => (m_paused >= 0f ? m_paused : Time.time - m_start) * Math.Abs(pitch);
        public float time { get => clip == null ? 0f : loop && clip.length > 0 ? Elapsed % clip.length : Math.Min(Elapsed, clip.length); set { m_start = Time.time - value / Math.Max(1e-6f, Math.Abs(pitch)); if (m_paused >= 0f) m_paused = value; } }
        public bool isPlaying => m_playing && m_paused < 0f && clip != null && (loop || Elapsed < clip.length);
        public void Play() { m_playing = true; m_paused = -1f; m_start = Time.time; }
        public void PlayDelayed(float delay) { Play(); m_start = Time.time + delay; }
        public void Stop() { m_playing = false; m_paused = -1f; }
        public void Pause() { if (m_paused < 0f) m_paused = Time.time - m_start; }
        /// <summary>
        /// Does nothing with the curve; Unity applies it to the source.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }
    }

    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; public float lowpassResonanceQ { get; set; } = 1f; }
    public class AudioHighPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
    public class AudioDistortionFilter : Behaviour { public float distortionLevel { get; set; } = 0.5f; }
    public class AudioEchoFilter : Behaviour { public float delay { get; set; } = 500f; public float decayRatio { get; set; } = 0.5f; public float wetMix { get; set; } = 1f; public float dryMix { get; set; } = 1f; }

    public struct AudioConfiguration { public AudioSpeakerMode speakerMode; }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed values here; Unity reports the output device's actual rate and speaker mode.
        /// </summary>
        public static int outputSampleRate => 48000;
        public static AudioConfiguration GetConfiguration() => new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo };
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
