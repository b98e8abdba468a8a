/*
 * Gives each of the two ravens a voice code, plays it and lets the console show or change it. A
 * code comes from a number stored on the item or, failing that, from a hash of the item's id;
 * Decode splits it into traits and Shape applies them to an AudioSource. Publish and Pack write
 * both codes into one int on the player's ZDO, and CodeOn reads one back. Cmd changes a stored
 * code and bumps _ver so the next Publish recomputes both cached codes. Probe is set only around a
 * caw call, so a Shape call made during it attaches a Heard logger.
 */
using System;
using System.Collections;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Each raven's own voice. A voice is a code in [0, Kinds) packing pitch, timbre, manner, caw count, gap and loudness.
    /// It is kept on the item when set by hand, otherwise derived from the item's id, and both ravens' codes are published
    /// on the player's ZDO so that other clients hear the same bird.
    /// </summary>
    internal static class Voice
    {
        /// <summary>
        /// Logs the pitch and volume the source actually ended up with against those asked for,
        /// once, then removes itself.
        /// </summary>
        private sealed class Heard : MonoBehaviour
        {
            private AudioSource _a;
            private float _pitch, _vol;
            private int _code;
            private int _frames;

            internal void Begin(AudioSource a, float pitch, float vol, int code)
            {
                _a = a; _pitch = pitch; _vol = vol; _code = code;
            }

            private void LateUpdate()
            {
                // The first two LateUpdate calls only count frames, so the log is written on the
                // third.
                if (++_frames < 3) return; // the source settles over the first couple of frames — read once, when it has
                if (_a != null && Plugin.Instance != null)
                    Plugin.Instance.Log("Raven voice probe №" + _code + ": asked pitch " + _pitch.ToString("0.00")
                        + " volume " + _vol.ToString("0.00") + " | the source has pitch " + _a.pitch.ToString("0.00")
                        + " volume " + _a.volume.ToString("0.00") + " (" + Describe(_code) + ")");
                Destroy(this);
            }
        }

        internal const string NetKey = "RavenWatch_Voice";
        internal const string ItemKey = "RavenWatch_voice";

        /// <summary>
        /// Bit 30 marks a published word, so that the ZDO default of 0 reads as nothing published.
        /// </summary>
        private const int Set = 0x40000000;
        /// <summary>
        /// Also the 15-bit mask; it is above every valid code, so it can stand for an empty slot.
        /// </summary>
        private const int None = 0x7fff; // 15 bits — a code is always below 5·4·3·20·3·3 = 10 800
        private const int Kinds = 10800;

        /// <summary>The code whose caw is being played for a probe, or -1.</summary>
        internal static int Probe = -1;

        internal struct Sound
        {
            public float Pitch, Volume, Gap;
            public int Count, Timbre, Manner;
        }

        private static readonly float[] Pitches = { 0.80f, 0.89f, 1.00f, 1.12f, 1.26f };
        private static readonly float[] Gaps = { 0.20f, 0.28f, 0.40f };
        private static readonly float[] Volumes = { 0.75f, 1.00f, 1.20f };

        private static int _hCode = -1, _mCode = -1;
        private static string _hId, _mId;
        private static int _ver, _seenVer;

        /// <summary>-1 when there is no item or it has no id, otherwise a value in [0, Kinds).</summary>
        internal static int Code(ItemDrop.ItemData item)
        {
            // A stored override wins only if it parses and lies in [0, Kinds); anything else falls
            // through to the id hash.
            if (item != null && item.m_customData.TryGetValue(ItemKey, out var d) && int.TryParse(d, out int fixYour) && fixYour >= 0 && fixYour < Kinds)
                return fixYour;
            string id = item == null ? null : Backup.Id(item);
            if (string.IsNullOrEmpty(id)) return -1;
            unchecked
            {
                // FNV-1a over the id's chars, then an extra xor-shift and multiply to spread the
                // bits before the modulo; unchecked lets the multiplications wrap.
                uint h = 2166136261u;
                foreach (char chr in id) { h ^= chr; h *= 16777619u; }
                h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12;
                return (int)(h % (uint)Kinds);
            }
        }

        /// <summary>Unpacks a code: pitch, timbre, manner, caw count, gap and loudness, in that order of digits.</summary>
        internal static Sound Decode(int code)
        {
            // Mixed radix 5·4·3·20·3·3, lowest digit first. Example 1234: 1234%5=4 gives pitch
            // 1.26, rest 246; 246%4=2 timbre 2, rest 61; 61%3=1 manner 1, rest 20; 20%20=0 one
            // caw, rest 1; gap 0.28, rest 0; volume 0.75.
            var s = default(Sound);
            int rest = code;
            s.Pitch = Pitches[rest % 5];
            rest /= 5;
            s.Timbre = rest % 4;
            rest /= 4;
            s.Manner = rest % 3;
            rest /= 3;
            int caws = rest % 20;
            rest /= 20;
            // The caw digit weights the counts: 0-9 give one caw (10 of 20), 10-16 two (7), 17-19
            // three (3).
            s.Count = caws < 10 ? 1 : caws < 17 ? 2 : 3;
            s.Gap = Gaps[rest % 3];
            rest /= 3;
            s.Volume = Volumes[rest % 3];
            return s;
        }

        /// <summary>The loudness correction for a voice's timbre and manner.</summary>
        internal static float Gain(Sound s)
        {
            // Timbre 1 is turned down, 2 and 3 up; manner 2 then takes a further 0.85, so timbre 2
            // with manner 2 gives 1.3·0.85 = 1.105.
            float g = s.Timbre == 1 ? 0.8f : s.Timbre == 2 ? 1.3f : s.Timbre == 3 ? 1.3f : 1f;
            if (s.Manner != 2) return g;
            return g * 0.85f;
        }

        internal static int Encode(int pitch, int timbre, int manner, int caws, int gap, int loud)
        {
            // Picks the first caw digit of each band, so Encode(4,2,1,1,1,0) gives 1234. A hashed
            // code in the same band but with another digit sounds alike and still differs in
            // number.
            int c = caws <= 1 ? 0 : caws == 2 ? 10 : 17;
            return pitch + 5 * (timbre + 4 * (manner + 3 * (c + 20 * (gap + 3 * loud))));
        }

        /// <summary>Writes both ravens' codes into the player's ZDO: Huginn in the low 15 bits, Muninn in the next 15, with the Set bit.</summary>
        internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            string hId = hugin == null ? null : Backup.Id(hugin), mId = munin == null ? null : Backup.Id(munin);
            // The cached code is recomputed when the item's id changes or when Cmd has bumped _ver
            // since the last call, so a hand-set voice on the same item is picked up.
            if (hId != _hId || _ver != _seenVer) { _hId = hId; _hCode = Code(hugin); }
            if (mId != _mId || _ver != _seenVer) { _mId = mId; _mCode = Code(munin); }
            _seenVer = _ver;

            var zdo = NetFlag.Zdo(p, true);
            if (zdo == null) return;
            // Huginn takes bits 0-14, Muninn bits 15-29, and Set is bit 30, so the word stays a
            // positive int; the ZDO is written only when the value changed.
            int w = (_hCode < 0 ? None : _hCode) | ((_mCode < 0 ? None : _mCode) << 15) | Set;
            if (zdo.GetInt(NetKey, 0) != w)
                zdo.Set(NetKey, w);
        }

        /// <summary>The same packing as Publish, for two given codes; a negative code is stored as None.</summary>
        internal static int Pack(int hugin, int munin)
        {
            return (hugin < 0 ? None : hugin) | ((munin < 0 ? None : munin) << 15) | Set;
        }

        /// <summary>A random voice code.</summary>
        internal static int RandomCode() { return UnityEngine.Random.Range(0, Kinds); }

        /// <summary>The code a player has published for one raven, or -1 when none is there.</summary>
        internal static int CodeOn(Player p, bool munin)
        {
            var zdo = p == null ? null : NetFlag.Zdo(p, false);
            int w = zdo == null ? 0 : zdo.GetInt(NetKey, 0);
            // A word without Set means nothing was published, and a slot holding None or any value
            // not below Kinds also returns -1.
            if ((w & Set) == 0) return -1;
            int c = (w >> (munin ? 15 : 0)) & None;
            return c != None && c < Kinds ? c : -1;
        }

        internal static void Shape(AudioSource a, float pitch, float volume, Sound s, bool voiced)
        {
            // With a ZSFX present, pitch and volume go through its modifiers; otherwise they are
            // set on the source directly, with volume clamped to [0, 1].
            var z = a.GetComponent<ZSFX>();
            if (z != null)
            {
                z.SetPitchModifier(pitch);
                z.SetVolumeModifier(volume);
            }
            else
            {
                a.pitch = pitch;
                a.volume = Mathf.Clamp01(volume);
            }

            // Range only grows: to at least 90 for a voiced loud caw (volume trait above 1) and to
            // at least 60 otherwise.
            a.maxDistance = Mathf.Max(a.maxDistance, voiced && s.Volume > 1f ? 90f : 60f);
            if (voiced && Probe >= 0)
                a.gameObject.AddComponent<Heard>().Begin(a, pitch, volume, Probe);
            // Unvoiced sounds get pitch, volume and range only; the timbre and manner filters
            // below are for voiced caws.
            if (!voiced) return;

            var go = a.gameObject;
            // Timbre 0 adds no filter; 1 adds distortion under a 4200 Hz low-pass, 2 a resonant
            // 1300 Hz low-pass, 3 a 1200 Hz high-pass.
            if (s.Timbre == 1)
            {
                go.AddComponent<AudioDistortionFilter>().distortionLevel = 0.45f;
                go.AddComponent<AudioLowPassFilter>().cutoffFrequency = 4200f;
            }
            else if (s.Timbre == 2) { var f = go.AddComponent<AudioLowPassFilter>(); f.cutoffFrequency = 1300f; f.lowpassResonanceQ = 1.2f; }
            else if (s.Timbre == 3) go.AddComponent<AudioHighPassFilter>().cutoffFrequency = 1200f;

            if (s.Manner == 2)
            {
                var e2 = go.AddComponent<AudioEchoFilter>();
                e2.delay = 110f; e2.decayRatio = 0.5f; e2.wetMix = 0.55f; e2.dryMix = 1.0f;
                // The echo manner returns here, so only manner 0 gets the cut-short fade.
                return;
            }
            if (s.Manner == 0 && a.clip != null)
            {
                // The cut-short caw: faded out at 45 % of the clip.
                go.AddComponent<Clip>().Begin(z, a, volume, a.clip.length * 0.45f);
            }
        }

        /// <summary>The console command: shows, plays or sets the ravens' voices.</summary>
        internal static string Cmd(Player p, string[] args)
        {
            if (p == null) return "Нема гравця.";

            // "play N [h|m]" plays any code as either raven after 0.1 s; a fourth word starting
            // with Latin or Cyrillic m picks Muninn, anything else Huginn.
            if (args != null && args.Length >= 3 && args[1].ToLowerInvariant() == "play")
            {
                if (!int.TryParse(args[2], out int played) || played < 0 || played >= Kinds)
                    return "Номер голосу — від 0 до " + (Kinds - 1) + ".";
                bool asMunin = args.Length > 3 && (args[3].ToLowerInvariant().StartsWith("m") || args[3].StartsWith("м"));
                if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Later(p, asMunin, played, 0.1f));
                return (asMunin ? "Як Мунін: " : "Як Хугін: ") + Describe(played);
            }
            if (args != null && args.Length == 2 && args[1].ToLowerInvariant() == "play")
                return "Послухати номер: raven voice play <№> [h|m].";

            // A single word selects one raven, describes its current voice and plays it.
            if (args != null && args.Length == 2)
            {
                bool one = args[1].ToLowerInvariant().StartsWith("m") || args[1].StartsWith("м");
                int oneCode = Code(RavenSeat.On(p, one));
                if (oneCode < 0) return Plugin.RavenName(one) + " не на плечі.";
                if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Later(p, one, oneCode, 0.1f));
                return Plugin.RavenName(one) + ": " + Describe(oneCode) + "\n   манера: " + Manner.Describe(oneCode, one);
            }

            // With no raven named, both are described and played, Muninn 2.5 s after Huginn;
            // ravens without a code are skipped.
            if (args == null || args.Length < 3)
            {
                string list = "";
                for (int i = 0; i < 2; i++)
                {
                    bool munin = i == 1;
                    int code = Code(RavenSeat.On(p, munin));
                    if (code < 0) continue;
                    if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Later(p, munin, code, i * 2.5f));
                    list += (list.Length > 0 ? "\n" : "") + Plugin.RavenName(munin) + ": " + Describe(code)
                          + "\n   манера: " + Manner.Describe(code, munin);
                }
                if (list.Length <= 0) return "Немає ворона з ідентифікатором на плечі.";
                return list + "\nЗмінити: raven voice h|m <№ | random | reset | висота тембр манера кар пауза гучність>";
            }

            bool which = args[1].ToLowerInvariant().StartsWith("m") || args[1].StartsWith("м");
            var item = RavenSeat.On(p, which);
            if (item == null) return Plugin.RavenName(which) + " не на плечі.";

            string what = args[2].ToLowerInvariant();
            if (what == "reset")
            {
                // Removing the override makes Code fall back to the id hash.
                item.m_customData.Remove(ItemKey);
            }
            else
            {
                int chosen;
                if (what == "random")
                {
                    chosen = UnityEngine.Random.Range(0, Kinds);
                }
                else if (args.Length >= 8)
                {
                    var traits = new int[6];
                    for (int i = 0; i < 6; i++)
                        if (!int.TryParse(args[2 + i], out traits[i]))
                            return "Риси — шість чисел: висота 0-4, тембр 0-3, манера 0-2, кар 1-3, пауза 0-2, гучність 0-2.";
                    chosen = Encode(Mathf.Clamp(traits[0], 0, 4), Mathf.Clamp(traits[1], 0, 3), Mathf.Clamp(traits[2], 0, 2),
                                    Mathf.Clamp(traits[3], 1, 3), Mathf.Clamp(traits[4], 0, 2), Mathf.Clamp(traits[5], 0, 2));
                }
                else if (!int.TryParse(what, out chosen) || chosen < 0 || chosen >= Kinds)
                {
                    return "Номер голосу — від 0 до " + (Kinds - 1) + ", або random, reset, або шість рис.";
                }
                item.m_customData[ItemKey] = chosen.ToString();
            }
            // Forces the next Publish to recompute both cached codes even though the item ids are
            // unchanged.
            _ver++;
            int now = Code(item);
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Later(p, which, now, 0.2f));
            return Plugin.RavenName(which) + " тепер: " + Describe(now);
        }

        /// <summary>The console command that plays a few random voices, each described with its number.</summary>
        internal static string Samples(Player p, string[] args)
        {
            if (p == null || Plugin.Instance == null) return "Нема гравця.";
            bool munin = args != null && args.Length > 1 && (args[1].ToLowerInvariant().StartsWith("m") || args[1].StartsWith("м"));
            int n = 5;
            // A failed parse leaves n at 0, and the clamp then raises it to 1.
            if (args != null && args.Length > 2) int.TryParse(args[2], out n);
            n = Mathf.Clamp(n, 1, 12);
            Plugin.Instance.StartCoroutine(Sample(p, munin, n));
            return "Слухай " + n + " голосів " + (munin ? "Муніна" : "Хугіна") + ": кожен буде описаний тут, з номером для raven voice.";
        }

        private static IEnumerator Sample(Player p, bool munin, int n)
        {
            for (int i = 0; i < n; i++)
            {
                if (p == null) break;
                int code = UnityEngine.Random.Range(0, Kinds);
                if (Console.instance != null) Console.instance.AddString((i + 1) + ". " + Describe(code));
                // Probe is set only for the duration of the CawAt call, so a Shape call made
                // within it logs what the source really got.
                Probe = code;
                ScreamFx.CawAt(p.transform, p.transform.position + Vector3.up * 1.4f, munin ? 0.85f : 1.3f, 0.8f, true, code);
                Probe = -1;
                var s = Decode(code);
                // The next sample waits for this one's caws, e.g. three caws with a 0.40 s gap
                // wait 2.2 + 1.2 = 3.4 s.
                yield return new WaitForSeconds(2.2f + s.Count * s.Gap);
            }
        }

        /// <summary>Every trait of a voice, spelled out — pitch, timbre, manner, caw count, loudness — with its number.</summary>
        internal static string Describe(int code)
        {
            var lens = Decode(code);
            string[] tone = { "дуже низький", "низький", "звичайна висота", "високий", "дуже високий" };
            string[] timb = { "чистий", "хрипкий", "глухий", "тонкий" };
            string[] man = { "обірване «кр!»", "звичайне «кар»", "протяжне з відлунням" };
            string[] rep = { "", "одне кар", "кар-кар", "кар-кар-кар" };
            string[] vol = { "тихий", "звичайна гучність", "гучний" };
            // IndexOf finds the exact float because Decode copied it from the same array.
            return tone[Array.IndexOf(Pitches, lens.Pitch)] + ", " + timb[lens.Timbre] + ", " + man[lens.Manner] + ", "
                 + rep[lens.Count] + ", " + vol[Array.IndexOf(Volumes, lens.Volume)] + " (№" + code + ")";
        }

        private static IEnumerator Later(Player p, bool munin, int code, float wait)
        {
            if (wait > 0f) yield return new WaitForSeconds(wait);
            // A player destroyed during the wait compares equal to null here, so nothing is
            // played.
            if (p == null) yield break;
            Probe = code;
            ScreamFx.CawAt(p.transform, p.transform.position + Vector3.up * 1.4f, munin ? 0.85f : 1.3f, 0.8f, true, code);
            Probe = -1;
        }

        /// <summary>Fades a caw out over 70 ms from the given moment and stops it.</summary>
        private sealed class Clip : MonoBehaviour
        {
            private ZSFX _z;
            private AudioSource _a;
            private float _vol, _at;
            internal void Begin(ZSFX z, AudioSource a, float vol, float cutIn)
            {
                _z = z; _a = a; _vol = vol; _at = Time.time + cutIn;
            }
            private void Update()
            {
                if (Time.time < _at) return;
                // The factor falls from 1 to 0 over 0.07 s; 35 ms after the cut point it is 0.5.
                float f = 1f - Mathf.Clamp01((Time.time - _at) / 0.07f);
                if (_z != null) _z.SetVolumeModifier(_vol * f);
                else if (_a != null) _a.volume = Mathf.Clamp01(_vol) * f;
                // Once silent, the source is stopped and the component disables itself rather than
                // being destroyed.
                if (f <= 0f) { if (_a != null) _a.Stop(); enabled = false; }
            }
        }
    }
}
