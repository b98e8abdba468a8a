// Stand-in for a voice mod (outside code that can't be had here): a BepInEx plug-in that plugs a voice engine into RavenWatch
// through its public RavenVoiceApi, as another mod would. Each line's samples are made from its text and voice number: a tone
// per syllable at a pitch from the voice, a short gap between syllables and a longer one between words; no recorded clip.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using WeldaVex;

namespace RavenVoiceStandIn
{
    [BepInPlugin("standin.ravenvoice", "Raven voice stand-in", "1.0.0")]
    [BepInDependency(Plugin.Guid)]
    public sealed class VoicePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            if (RavenVoiceApi.Connect(new ToneVoice(Logger), Info.Metadata.Name)) RavenVoiceApi.Voices(ToneVoice.Count);
        }
    }

    internal sealed class ToneVoice : IRavenVoiceEngine
    {
        /// <summary>Every voice the mod's bank names: 59, then 6 newer characters for each of the 8 timbres.</summary>
        internal const int Count = 59 + 8 * 6;
        private const int Rate = 22050;
        private const float Syllable = 0.16f, Gap = 0.04f, WordGap = 0.1f;
        private const string Vowels = "аеєиіїоуюяaeiouy";
        private readonly ManualLogSource _log;
        private bool _running;

        internal ToneVoice(ManualLogSource log) { _log = log; }

        public string Language => "Ukrainian";
        public bool Running => _running;

        public bool Start(int threads)
        {
            _running = true;
            RavenVoiceApi.Ready("tones, " + Count + " voices");
            return true;
        }

        public void Stop() { _running = false; }

        // Each line is made whole in Say and handed back at once, so none is left to drop.
        public void Drop(int id) { }

        public bool Say(int id, string kind, int voice, int seed, string text)
        {
            if (!_running) return false;
            float hz = 140f + 6f * voice;
            var s = new List<float>();
            int syllables = 0;
            bool vowel = false;
            foreach (char c in text.ToLowerInvariant())
            {
                bool v = Vowels.IndexOf(c) >= 0;
                if (v && !vowel) { Tone(s, hz, Syllable); Tone(s, 0f, Gap); syllables++; }
                else if (char.IsWhiteSpace(c)) Tone(s, 0f, WordGap);
                vowel = v;
            }
            if (syllables == 0) { Tone(s, hz, Syllable); syllables = 1; }
            _log.LogInfo($"line {id} ({kind}, voice {voice}, {hz:0} Hz): {syllables} syllables, {(float)s.Count / Rate:0.00} s: {text}");
            RavenVoiceApi.Result(id, s.ToArray(), Rate);
            return true;
        }

        /// <summary>A sine of that pitch (0: silence), faded in and out over 10 ms so the syllables part.</summary>
        private static void Tone(List<float> s, float hz, float seconds)
        {
            int n = (int)(seconds * Rate), fade = Rate / 100;
            for (int i = 0; i < n; i++)
                s.Add(hz <= 0f ? 0f : 0.5f * Math.Min(1f, Math.Min(i, n - i) / (float)fade) * (float)Math.Sin(2 * Math.PI * hz * i / Rate));
        }
    }
}
