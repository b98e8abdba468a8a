/*
 * Reveals a TextMeshPro text word by word and shapes voice audio. WordReveal times each word by
 * its vowel count plus a pause for trailing punctuation, spreads the words over most of the given
 * seconds, and on Stop freezes the text and marks the cut with a dash. VoiceMuffle lowers a
 * low-pass cutoff as the listener moves away, VoiceFade fades a source out and destroys its
 * object, and VoiceWobble slowly varies pitch. VoiceDriver warms RavenVoice once a local player
 * exists, ticks it every frame, and stops it on quit or destroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    internal sealed class WordReveal : MonoBehaviour
    {
        private TMPro.TMP_Text _t;
        private int _head;
        private int[] _ends;
        private float[] _at;
        private float _start;
        private float _len;

        internal static void Begin(TMPro.TMP_Text t, float seconds)
        {
            if (t == null || seconds <= 0f) return;
            WordReveal w = t.GetComponent<WordReveal>();
            // Reuses an existing component, so a second Begin on the same text restarts the
            // reveal.
            if (w == null) w = t.gameObject.AddComponent<WordReveal>();
            w.Set(t, seconds);
        }

        private void Set(TMPro.TMP_Text t, float seconds)
        {
            _t = t;
            _start = Time.time;
            _len = seconds;
            // Refreshes textInfo for the current text. The counts below are visible characters,
            // the same units as maxVisibleCharacters.
            t.ForceMeshUpdate();
            TMPro.TMP_TextInfo info = t.textInfo;
            int total = info.characterCount;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(total);
            for (int i = 0; i < total; i++) sb.Append(info.characterInfo[i].character);
            string s = sb.ToString();
            int colon = s.IndexOf(": ");
            // A speaker prefix such as "Hugin: " (colon at 5, so head is 7) is shown at once, but
            // only when the ": " comes within the first 40 characters.
            _head = colon >= 0 && colon < 40 ? colon + 2 : 0;
            List<int> ends = new List<int>();
            List<float> weights = new List<float>();
            for (int i = _head; i < total; )
            {
                while (i < total && char.IsWhiteSpace(s[i])) i++;
                if (i >= total) break;
                int j = i;
                int vowels = 0;
                while (j < total && !char.IsWhiteSpace(s[j]))
                {
                    if ("аеєиіїоуюяАЕЄИІЇОУЮЯaeiouyAEIOUY".IndexOf(s[j]) >= 0) vowels++;
                    j++;
                }
                char last = s[j - 1];
                // A word weighs its vowel count (at least 1) plus a pause for its last character;
                // e.g. a one-vowel word ending in ',' weighs 2.2, and an ellipsis adds 2.4.
                float pause = last == '…' ? 2.4f : last == ',' ? 1.2f : ".!?".IndexOf(last) >= 0 ? 2f
                    : last == '—' || last == ':' ? 1.5f : 0f;
                ends.Add(j);
                weights.Add(Mathf.Max(1, vowels) + pause);
                i = j;
            }
            _ends = ends.ToArray();
            _at = new float[_ends.Length];
            float sum = 0f;
            foreach (float w in weights) sum += w;
            // Words are spread over 92% of the time. Weights 2, 3 and 5 over 5 seconds give speak
            // 4.6 and start times 0, 0.92 and 2.3.
            float cum = 0f, speak = seconds * 0.92f;
            for (int k = 0; k < _at.Length; k++)
            {
                _at[k] = sum > 0f ? cum / sum * speak : 0f;
                cum += weights[k];
            }
            t.maxVisibleCharacters = _head;
        }

        internal static void Stop(TMPro.TMP_Text t)
        {
            WordReveal w = t != null ? t.GetComponent<WordReveal>() : null;
            if (w == null) return;
            int shown = t.maxVisibleCharacters;
            w.enabled = false;           // before Destroy — else Update can run once more and snap back to all
            UnityEngine.Object.Destroy(w);
            TMPro.TMP_TextInfo info = t.textInfo;
            if (shown > w._head && shown <= info.characterCount)
            {
                // Rich-text tags make visible indexes differ from string indexes, so the dash goes
                // at the source position right after the last visible character, and it is then
                // counted as visible.
                int end = info.characterInfo[shown - 1].index + info.characterInfo[shown - 1].stringLength;
                if (end > 0 && end <= t.text.Length) { t.text = t.text.Insert(end, "—"); t.maxVisibleCharacters = shown + 1; }
            }
        }

        private void Update()
        {
            if (_t == null) { Destroy(this); return; }
            float since = Time.time - _start;
            int now = _head;
            // Shows text up to the end of the latest word whose start time has passed; the first
            // word appears on the first frame.
            for (int k = 0; k < _at.Length; k++) if (since >= _at[k]) now = _ends[k];
            _t.maxVisibleCharacters = now;
            // After the full duration, the large cap shows the whole text before the component
            // removes itself.
            if (since > _len) { _t.maxVisibleCharacters = 99999; Destroy(this); }
        }
    }

    internal sealed class VoiceMuffle : MonoBehaviour
    {
        private static AudioListener _ear;
        private static float _earLooked = -10f;   // unscaled time; the scene's listener doesn't change every frame
        private AudioLowPassFilter _lp;
        internal float Top = 22000f;              // the filter's ceiling

        private void Start()
        {
            _lp = GetComponent<AudioLowPassFilter>();
            if (_lp != null) _lp.cutoffFrequency = Top;
        }

        private void Update()
        {
            if (_lp == null) return;
            if (_ear == null || !_ear.isActiveAndEnabled)
                if (Time.unscaledTime - _earLooked >= 1f) { _earLooked = Time.unscaledTime; _ear = UnityEngine.Object.FindAnyObjectByType<AudioListener>(); }
            if (_ear == null) return;
            float d = Vector3.Distance(_ear.transform.position, transform.position);
            // Within 12 m the cutoff is 22000 Hz and beyond 35 m it is 2200 Hz, capped by Top;
            // e.g. at 23.5 m it is halfway, 12100 Hz.
            _lp.cutoffFrequency = Mathf.Min(Top, Mathf.Lerp(22000f, 2200f, Mathf.InverseLerp(12f, 35f, d)));
        }
    }

    internal sealed class VoiceFade : MonoBehaviour
    {
        private AudioSource _src;
        private float _from, _t;
        private void Start() { _src = GetComponent<AudioSource>(); _from = _src != null ? _src.volume : 0f; }
        private void Update()
        {
            _t += Time.deltaTime;
            // The volume falls linearly to zero over 0.1 s, and the whole object is destroyed at
            // 0.12 s.
            if (_src != null) _src.volume = _from * Mathf.Clamp01(1f - _t / 0.1f);
            if (_t >= 0.12f) UnityEngine.Object.Destroy(gameObject);
        }
    }

    internal sealed class VoiceWobble : MonoBehaviour
    {
        /// <summary>
        /// Shared by every wobbling source.
        /// </summary>
        internal static float Amount = 0.02f, Hz = 0.5f;
        private AudioSource _src;
        private float _base, _phase;
        private void Start() { _src = GetComponent<AudioSource>(); _base = _src != null ? _src.pitch : 1f; _phase = UnityEngine.Random.value * 6.28f; }
        private void Update()
        {
            // Pitch swings by ±Amount around its starting value at Hz cycles per second. The
            // random phase keeps sources from wobbling in step.
            if (_src != null) _src.pitch = _base * (1f + Amount * Mathf.Sin(_phase + Time.time * Hz * 6.2832f));
        }
    }

    internal sealed class VoiceDriver : MonoBehaviour
    {
        private bool _warmed;

        private void Update()
        {
            // Warms the voice only once, on the first frame that has a local player.
            if (!_warmed && Player.m_localPlayer != null)
            {
                _warmed = true;
                RavenVoice.Warm();
            }
            RavenVoice.Tick();
        }

        /// <summary>
        /// Both quit and destroy stop the voice, so Stop can be reached twice.
        /// </summary>
        private void OnApplicationQuit() { RavenVoice.Stop(); }
        private void OnDestroy() { RavenVoice.Stop(); }
    }
}
