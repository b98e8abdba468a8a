using TMPro;
using UnityEngine;

namespace WeldaVex
{
	// Reveals a card's text word by word, in step with the spoken line.
	sealed class WordReveal : MonoBehaviour
	{
		TMP_Text _t;
		int _head;          // first letter of the words, after the speaker's name
		int[] _ends;        // one past the last letter of each word
		float[] _at;        // offsets into the spoken speech, seconds
		float _start;
		float _len;

		// The speaker's name is shown whole: only the words after ": " are counted
		// and measured for the voice.
		internal static void Begin(TMP_Text t, float seconds)
		{
			if (t == null || seconds <= 0f) return;
			WordReveal r = t.GetComponent<WordReveal>();
			if (r == null) r = t.gameObject.AddComponent<WordReveal>();
			r.Set(t, seconds);
		}

		void Set(TMP_Text t, float seconds)
		{
			_t = t;
			_start = Time.time;
			_len = seconds;
			t.ForceMeshUpdate(false, false);
			TMP_TextInfo ti = t.textInfo;
			int n = ti.characterCount;
			var sb = new System.Text.StringBuilder(n);
			for (int i = 0; i < n; i++) sb.Append(ti.characterInfo[i].character);
			string all = sb.ToString();
			int colon = all.IndexOf(": ");
			// Only a ": " within the first 40 letters counts as a name, so a colon later in the
			// sentence does not hide words.
			_head = colon >= 0 && colon < 40 ? colon + 2 : 0;
			// Each word weighs its syllables, with a breath for the pauses,
			// the commas and the full stops.
			var ends = new System.Collections.Generic.List<int>();
			var wts = new System.Collections.Generic.List<float>();
			int k = _head;
			while (k < n)
			{
				while (k < n && char.IsWhiteSpace(all[k])) k++;
				if (k >= n) break;
				int e = k, syl = 0;
				while (e < n && !char.IsWhiteSpace(all[e]))
				{
					// Vowels in Ukrainian and Latin letters count syllables; a word without any
					// still weighs one.
					if ("аеєиіїоуюяАЕЄИІЇОУЮЯaeiouyAEIOUY".IndexOf(all[e]) >= 0) syl++;
					e++;
				}
				char last = all[e - 1];
				// Pauses add weight: "Hello, friend." weighs 2+1.2 for the first word and 1+2 for
				// the second.
				float pause = (last == '…') ? 2.4f : (last == ',') ? 1.2f : (".!?".IndexOf(last) >= 0) ? 2f : (last == '—' || last == ':') ? 1.5f : 0f;
				ends.Add(e);
				wts.Add(Mathf.Max(1, syl) + pause);
				k = e;
			}
			_ends = ends.ToArray();
			_at = new float[_ends.Length];
			float total = 0f; foreach (float w in wts) total += w;
			// Words are spread over 92% of the clip, so the last appears before the voice ends.
			float acc = 0f, speak = seconds * 0.92f;
			// Each offset is where a word begins: with weights 3.2 and 3 in a 4 s clip, the words
			// appear at 0 s and 3.2/6.2·3.68 ≈ 1.9 s.
			for (int j = 0; j < _at.Length; j++) { _at[j] = total > 0 ? acc / total * speak : 0f; acc += wts[j]; }
			t.maxVisibleCharacters = _head;
		}

		void Update()
		{
			if (_t == null) { Destroy(this); return; }
			float e = Time.time - _start;
			int v = _head;
			for (int i = 0; i < _at.Length; i++) if (e >= _at[i]) v = _ends[i];
			_t.maxVisibleCharacters = v;
			// After the clip everything is shown, including any text past the counted words.
			if (e > _len) { _t.maxVisibleCharacters = 99999; Destroy(this); }
		}
	}
}
