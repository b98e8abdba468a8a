using Splatform;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace WeldaVex
{
    internal static class Voice
    {
        internal const string NetKey = "RavenWatch_Voice";
        private const int Set = 1 << 30;
        private const int None = 32767;
        private const int Kinds = 5 * 4 * 3 * 20 * 3 * 3; // pitch, timbre, manner, caws (20 slots for 1 to 3), pause, loudness: 10800 kinds

        internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            var hId = hugin != null ? Backup.Id(hugin) : null; var mId = munin != null ? Backup.Id(munin) : null;
            // A number is worked out again only when a different bird sits there or a command has
            // bumped _ver. Without the version check, a number changed by command on the same bird
            // would never be shared.
            if (hId != _hId || _ver != _seenVer) { _hId = hId; _hCode = Code(hugin); }
            if (mId != _mId || _ver != _seenVer) { _mId = mId; _mCode = Code(munin); }
            _seenVer = _ver;
            var z = NetFlag.Zdo(p, true);
            if (z == null) return;
            // Hugin's number takes the low 15 bits and Munin's the next 15; bit 30 marks that a
            // value was published at all, so a missing key (0) reads as unset. None (32767) fills
            // a slot for a bird with no number. Every real number is below 10800, so it fits in 15
            // bits and never equals None.
            var v = (_hCode < 0 ? None : _hCode) | ((_mCode < 0 ? None : _mCode) << 15) | Set;
            // The value is written only when it differs, so an unchanged voice sends nothing new
            // each time this runs.
            if (z.GetInt(NetKey) != v) z.Set(NetKey, v);
        }

        /// <summary>Both birds' numbers in one value, as it is shared with other players.</summary>
        internal static int Pack(int hugin, int munin)
        {
            return (hugin < 0 ? None : hugin) | ((munin < 0 ? None : munin) << 15) | Set;
        }

        /// <summary>Any one of all the kinds, at random.</summary>
        internal static int RandomCode()
        {
            return UnityEngine.Random.Range(0, Kinds);
        }

        private static string _hId, _mId; private static int _hCode = -1, _mCode = -1;
        private static int _ver, _seenVer;

        // A bird's number is pulled apart into choices and built again.
        private static readonly float[] Pitches = { 0.80f, 0.89f, 1.00f, 1.12f, 1.26f };
        private static readonly float[] Gaps = { 0.20f, 0.28f, 0.40f };
        private static readonly float[] Volumes = { 0.75f, 1f, 1.20f };

        /// <summary>Which numbered bird built this sound; -1 if it was not numbered.</summary>
        internal static int Probe = -1;

        /// <summary>What one bird's voice says in words: pitch (higher or lower), a clear sound or a croaky one, clipped, plain or drawn out, how many "kar" it says, loudness.</summary>
        internal static string Describe(int code)
        {
            var s = Decode(code);
            var pit = new[]
            {
                Lang.T("дуже низький"),
                Lang.T("низький"),
                Lang.T("звичайна висота"),
                Lang.T("високий"),
                Lang.T("дуже високий")
            };
            var tim = new[] { Lang.T("чистий"), Lang.T("хрипкий"), Lang.T("глухий"), Lang.T("тонкий") };
            var man = new[] { Lang.T("обірване «кр!»"), Lang.T("звичайне «кар»"), Lang.T("протяжне з відлунням") };
            var cs = new[] { "", Lang.T("одне кар"), Lang.T("кар-кар"), Lang.T("кар-кар-кар") };
            var vol = new[] { Lang.T("тихий"), Lang.T("звичайна гучність"), Lang.T("гучний") };
            // Pitch and loudness come back as floats taken straight from the tables, so IndexOf
            // finds them by exact equality. cs[0] is never reached because Count is always 1 to 3.
            return $"{pit[Array.IndexOf(Pitches, s.Pitch)]}, {tim[s.Timbre]}, {man[s.Manner]}, {cs[s.Count]}, {vol[Array.IndexOf(Volumes, s.Volume)]} (№{code})";
        }

        /// <summary>A bird's voice number: the one set on it, else one made from its id; -1 if it has no id.</summary>
        internal static int Code(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData.TryGetValue(ItemKey, out var chosen) &&
                int.TryParse(chosen, out var c) && c >= 0 && c < Kinds) return c;
            var id = item != null ? Backup.Id(item) : null;
            if (string.IsNullOrEmpty(id)) return -1;
            // The kind is found from the bird's own id, so a bird that was
            // never numbered still has a voice that stays its own, every
            // time it is seen.
            uint h = 2166136261;
            // This is FNV-1a over the id's characters, with a final mix so that ids close to each
            // other still land on far-apart kinds. The same id always gives the same number.
            foreach (var ch in id) { h ^= ch; h *= 16777619; }
            h ^= h >> 15; h *= 739982445; h ^= h >> 12;
            return (int)(h % Kinds);
        }

        /// <summary>Every kind this can say, pulled apart: how high its calls are, whether it is clear or hoarse, whether it is clipped, plain or drawn out.</summary>
        internal static Sound Decode(int code)
        {
            var s = new Sound();
            var c = code;
            s.Pitch = Pitches[c % 5];
            c /= 5;
            s.Timbre = c % 4;
            c /= 4;
            s.Manner = c % 3;
            c /= 3;
            // There are 20 caw slots split 10/7/3, so one "kar" is the most common choice, then
            // two, then three. For example, slot 12 gives two caws.
            var caws = c % 20;
            c /= 20;
            s.Count = caws < 10 ? 1 : caws < 17 ? 2 : 3;
            s.Gap = Gaps[c % 3];
            c /= 3;
            s.Volume = Volumes[c % 3];
            return s;
        }

        internal struct Sound { public float Pitch, Volume, Gap; public int Count, Timbre, Manner; }

        /// <summary>The loudness we add after the other voices: a croaky bird a little quieter, a muffled or thin one louder, a drawn-out one a little quieter.</summary>
        internal static float Gain(Sound s)
        {
            // Timbre 1 is the one that gets distortion in Shape, and 2 and 3 are filtered. This
            // gain only evens out loudness across the timbres.
            float g = s.Timbre == 1 ? 0.8f : s.Timbre == 3 ? 1.3f : s.Timbre == 2 ? 1.3f : 1f;
            return s.Manner == 2 ? g * 0.85f : g;
        }

        /// <summary>The kind for a combination we decided by hand: pitch 0-4, clearness 0-3 (0 clear, 1 croaky, 2 muffled, 3 thin), manner 0-2 (clipped, plain, drawn out with an echo), "kar" 1-3, pause after each 0-2, loudness 0-2.</summary>
        internal static int Encode(int pitch, int timbre, int manner, int caws, int gap, int loud)
        {
            // Encode maps a caw count back to the first slot of its range (0, 10 or 17).
            // Decode(Encode(...)) therefore gives back that count.
            var k = caws <= 1 ? 0 : caws == 2 ? 10 : 17;
            // These are the same mixed radices Decode peels off: 5, 4, 3, 20, 3 and 3. For
            // example, pitch 2, timbre 1, manner 0, caws 2, gap 0 and loudness 1 gives 2 + 5·(1 +
            // 4·(0 + 3·(10 + 20·(0 + 3·1)))) = 2 + 5·841 = 4207.
            return pitch + 5 * (timbre + 4 * (manner + 3 * (k + 20 * (gap + 3 * loud))));
        }

        /// <summary>The kind a bird is said by, or -1 for the old common voice.</summary>
        internal static int CodeOn(Player p, bool munin)
        {
            var z = p != null ? NetFlag.Zdo(p, false) : null;
            int v = z?.GetInt(NetKey) ?? 0;
            if ((v & Set) == 0) return -1;
            // Shifting by 15 picks Munin's slot and masking with None keeps 15 bits. An empty
            // slot, or a number outside the known kinds, falls back to the common voice.
            int c = (v >> (munin ? 15 : 0)) & None;
            return c == None || c >= Kinds ? -1 : c;
        }

        /// <summary>A raven's number on our own item, set or cleared by the command.</summary>
        internal const string ItemKey = "RavenWatch_voice";

        /// <summary>The sound itself: the game's sound shaped by this bird's pitch, loudness and kind of call.</summary>
        internal static void Shape(AudioSource a, float pitch, float volume, Sound s, bool voiced)
        {
            var z = a.GetComponent<ZSFX>();
            if (z != null)
            {
                // When ZSFX is present, pitch and volume go through its modifiers. Writing to the
                // source directly would be overwritten by the game.
                z.SetPitchModifier(pitch);
                z.SetVolumeModifier(volume);
            }
            else
            {
                a.pitch = pitch;
                a.volume = Mathf.Clamp01(volume);
            }
            // A loud voice carries further.
            a.maxDistance = Mathf.Max(a.maxDistance, voiced && s.Volume > 1f ? 90f : 60f);
            // Probe is read while the call is being built. Callers set it just before CawAt and
            // clear it right after, so only that one sound gets logged.
            if (voiced && Probe >= 0) a.gameObject.AddComponent<Heard>().Begin(a, pitch, volume, Probe);
            if (!voiced) return; // an unset bird says the common voice, unshaped
            var go = a.gameObject;
            switch (s.Timbre)
            {
                case 1: { var d = go.AddComponent<AudioDistortionFilter>(); d.distortionLevel = 0.45f; var lo = go.AddComponent<AudioLowPassFilter>(); lo.cutoffFrequency = 4200f; break; }
                case 2: { var lo = go.AddComponent<AudioLowPassFilter>(); lo.cutoffFrequency = 1300f; lo.lowpassResonanceQ = 1.2f; break; }
                case 3: { var hi = go.AddComponent<AudioHighPassFilter>(); hi.cutoffFrequency = 1200f; break; }
            }
            if (s.Manner == 2)
            {
                // A little echo: it fades away instead of stopping.
                var e = go.AddComponent<AudioEchoFilter>();
                e.delay = 110f; e.decayRatio = 0.5f; e.wetMix = 0.55f; e.dryMix = 1f;
            }
            else if (s.Manner == 0 && a.clip != null)
            {
                // Clipped: cut off while there is still more of the call;
                // the other two keep it to the end, ringing away or not.
                go.AddComponent<Clip>().Begin(z, a, volume, a.clip.length * 0.45f);
            }
        }

        /// <summary>Logs, a few frames on, the pitch and volume the source really plays at.</summary>
        private sealed class Heard : MonoBehaviour
        {
            private AudioSource _a;
            private float _pitch, _vol;
            private int _code, _frames;
            internal void Begin(AudioSource a, float pitch, float vol, int code) { _a = a; _pitch = pitch; _vol = vol; _code = code; }
            private void LateUpdate()
            {
                // A few frames, because the game sets its own pitch between frames.
                if (++_frames < 3) return;
                if (_a != null && Plugin.Instance != null)
                    Plugin.Instance.Log($"Raven voice probe №{_code}: asked pitch {_pitch:0.00} volume {_vol:0.00} | the source has pitch {_a.pitch:0.00} volume {_a.volume:0.00} ({Describe(_code)})");
                Destroy(this);
            }
        }

        /// <summary>Cuts a call off partway: a fade instead of a cut, so it never clicks.</summary>
        private sealed class Clip : MonoBehaviour
        {
            private ZSFX _z;
            private AudioSource _a;
            private float _vol, _at;
            internal void Begin(ZSFX z, AudioSource a, float vol, float cutIn) { _z = z; _a = a; _vol = vol; _at = Time.time + cutIn; }
            private void Update()
            {
                if (Time.time < _at) return;
                // The fade runs linearly over 0.07 s from the cut time. When f reaches 0, the
                // source is stopped and this component turns itself off.
                float f = 1f - Mathf.Clamp01((Time.time - _at) / 0.07f);
                if (_z != null) _z.SetVolumeModifier(_vol * f);
                else if (_a != null) _a.volume = Mathf.Clamp01(_vol) * f;
                if (f <= 0f) { if (_a != null) _a.Stop(); enabled = false; }
            }
        }

        /// <summary>
        /// Shows, plays or sets the voice of a raven on the player's shoulder.
        /// "raven voice h|m &lt;№ | random | reset | висота тембр манера кар пауза
        /// гучність&gt;", "raven voice play &lt;№&gt; [h|m]". Without a choice it says what the birds say.
        /// </summary>
        internal static string Cmd(Player p, string[] a)
        {
            if (p == null) return Lang.T("Нема гравця.");
            if (a != null && a.Length >= 3 && a[1].ToLowerInvariant() == "play")
            {
                if (!int.TryParse(a[2], out int c) || c < 0 || c >= Kinds)
                    return Lang.F("Номер голосу — від 0 до {0}.", Kinds - 1);
                // A Cyrillic "м" picks Munin as well as a Latin "m". Anything else, or nothing at
                // all, means Hugin.
                bool m = a.Length > 3 && (a[3].ToLowerInvariant().StartsWith("m") || a[3].StartsWith("м"));
                if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Later(p, m, c, 0.1f));
                return (m ? Lang.T("Як Мунін: ") : Lang.T("Як Хугін: ")) + Describe(c);
            }
            if (a != null && a.Length == 2 && a[1].ToLowerInvariant() == "play")
                return Lang.T("Послухати номер: raven voice play <№> [h|m].");
            if (a != null && a.Length == 2)
            {
                bool m = a[1].ToLowerInvariant().StartsWith("m") || a[1].StartsWith("м");
                int c = Code(RavenSeat.On(p, m));
                if (c < 0) return Lang.F("{0} не на плечі.", Plugin.RavenName(m));
                if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Later(p, m, c, 0.1f));
                return Lang.F("{0}: {1}\n   манера: {2}", Plugin.RavenName(m), Describe(c), Manner.Describe(c, m));
            }
            if (a == null || a.Length < 3)
            {
                string o = "";
                for (int i = 0; i < 2; i++)
                {
                    bool m = i == 1;
                    int c = Code(RavenSeat.On(p, m));
                    if (c < 0) continue;
                    // When both birds are present, Munin starts 2.5 s after Hugin so the two calls
                    // do not overlap.
                    if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Later(p, m, c, i * 2.5f));
                    o += Lang.F("{0}: {1}\n   манера: {2}", (o.Length > 0 ? "\n" : "") + Plugin.RavenName(m), Describe(c), Manner.Describe(c, m));
                }
                return o.Length > 0 ? Lang.F("{0}\nЗмінити: raven voice h|m <№ | random | reset | висота тембр манера кар пауза гучність>", o) : Lang.T("Немає ворона з ідентифікатором на плечі.");
            }
            // The h|m choice is read from the same argument as in the other branches, and true
            // here means Munin.
            bool hg = a[1].ToLowerInvariant().StartsWith("m") || a[1].StartsWith("м");
            var bird = RavenSeat.On(p, hg);
            if (bird == null) return Lang.F("{0} не на плечі.", Plugin.RavenName(hg));
            var how = a[2].ToLowerInvariant();
            if (how == "reset") bird.m_customData.Remove(ItemKey);
            else
            {
                int c;
                // Unlike the play branch, a numeric choice with fewer than eight words falls
                // through to parsing a[2] as the number.
                if (how == "random") c = UnityEngine.Random.Range(0, Kinds);
                else if (a.Length >= 8)
                {
                    // Written by hand: the six this bird's number is made of —
                    // высота тембр манера кар пауза гучність.
                    int[] v = new int[6];
                    for (int i = 0; i < 6; i++)
                        if (!int.TryParse(a[2 + i], out v[i]))
                            return Lang.T("Риси — шість чисел: висота 0-4, тембр 0-3, манера 0-2, кар 1-3, пауза 0-2, гучність 0-2.");
                    // Each value typed by hand is clamped into its range, so out-of-range input
                    // still gives a valid kind instead of an error.
                    c = Encode(Mathf.Clamp(v[0], 0, 4), Mathf.Clamp(v[1], 0, 3), Mathf.Clamp(v[2], 0, 2), Mathf.Clamp(v[3], 1, 3), Mathf.Clamp(v[4], 0, 2), Mathf.Clamp(v[5], 0, 2));
                }
                else if (!int.TryParse(how, out c) || c < 0 || c >= Kinds)
                    return Lang.F("Номер голосу — від 0 до {0}, або random, reset, або шість рис.", Kinds - 1);
                bird.m_customData[ItemKey] = c.ToString();
            }
            _ver++; // makes Publish read both voices again
            int now = Code(bird);
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Later(p, hg, now, 0.2f));
            return Lang.F("{0} тепер: {1}", Plugin.RavenName(hg), Describe(now));
        }

        /// <summary>raven voice samples [h|m] [n]: a few random birds say their call, one after another.</summary>
        internal static string Samples(Player p, string[] a)
        {
            if (p == null || Plugin.Instance == null) return Lang.T("Нема гравця.");
            bool m = a != null && a.Length > 1 && (a[1].ToLowerInvariant().StartsWith("m") || a[1].StartsWith("м"));
            int n = 5; if (a != null && a.Length > 2) int.TryParse(a[2], out n);
            // If the count does not parse, TryParse leaves n as 0, and the clamp lifts it to 1.
            n = Mathf.Clamp(n, 1, 12);
            Plugin.Instance.StartCoroutine(Sample(p, m, n));
            return Lang.F("Слухай {0} голосів {1}: кожен буде описаний тут, з номером для raven voice.", n, m ? Lang.T("Муніна") : Lang.T("Хугіна"));
        }
        private static IEnumerator Sample(Player p, bool munin, int n)
        {
            for (int i = 0; i < n; i++)
            {
                if (p == null) break;
                int code = UnityEngine.Random.Range(0, Kinds);
                if (Console.instance != null)
                    Console.instance.AddString($"{i + 1}. {Describe(code)}");
                Probe = code;
                ScreamFx.CawAt(p.transform, p.transform.position + Vector3.up * 1.4f, munin ? 0.85f : 1.3f, 0.8f, true, code);
                Probe = -1;
                var s = Decode(code);
                // The wait grows with the number of caws and the pause between them, so one sample
                // ends before the next begins.
                yield return new WaitForSeconds(2.2f + s.Count * s.Gap);
            }
        }

        private static IEnumerator Later(Player p, bool munin, int code, float wait)
        {
            if (wait > 0f) yield return new WaitForSeconds(wait);
            if (p != null)
            {
                Probe = code;
                ScreamFx.CawAt(p.transform, p.transform.position + Vector3.up * 1.4f, munin ? 0.85f : 1.3f, 0.8f, true, code);
                Probe = -1;
            }
        }
    }
}
