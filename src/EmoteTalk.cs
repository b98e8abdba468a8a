/*
 * Polls the emote id on the local player's network object each tick and answers each new emote in
 * two ways. Move may make each shoulder raven play a matching animation. Started may schedule a
 * spoken word by storing a kind in _kind and a time in _sayAt; a later Tick hands these to Say.
 * Say sets the shared cooldowns _lastAny and KindAt, which gate later calls to Started. Force
 * fills the same two fields directly, skipping Started's gates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Watches the local player's emotes. A raven on the shoulder answers an emote
    // with a move, and now and then with a word of that emote's kind.
    internal static class EmoteTalk
    {
        /// <summary>
        /// Seconds that must pass after any spoken emote word before Started schedules another, of
        /// whatever kind.
        /// </summary>
        private const float AnyPause = 45f;

        internal static bool Enabled = true;
        /// <summary>
        /// Started goes on only when Random.value is below this, so 0.35 gives roughly one word in
        /// three emotes that pass the pauses.
        /// </summary>
        internal static float Chance = 0.35f;
        /// <summary>
        /// Started multiplies this by 60, so 4 gives a 240-second pause before the same kind is
        /// spoken again.
        /// </summary>
        internal static float KindPauseMinutes = 4f;
        // The raven's own play is not counted as an emote.
        internal static float OursUntil;

        /// <summary>
        /// Maps emote names to phrase kinds, and several emotes share one kind and its cooldown. An
        /// unlisted emote becomes "any". A null kind, as for sit, gives no word, though Move still
        /// answers sit.
        /// </summary>
        private static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "dance", "dance" }, { "vibe", "dance" },
            { "headbang", "headbang" },
            { "wave", "wave" }, { "comehere", "comehere" }, { "point", "point" },
            { "challenge", "roar" }, { "roar", "roar" },
            { "cheer", "cheer" }, { "thumbsup", "cheer" },
            { "nonono", "nonono" },
            { "blowkiss", "kiss" }, { "loveyou", "kiss" },
            { "bow", "bow" }, { "kneel", "bow" },
            { "cower", "cower" },
            { "cry", "cry" }, { "despair", "cry" },
            { "flex", "flex" }, { "laugh", "laugh" }, { "shrug", "shrug" },
            { "relax", "rest" }, { "rest", "rest" },
            { "toast", "toast" }, { "count", "count" },
            { "sit", null }
        };

        // Emote → (animation, hugin chance, munin chance).
        private static readonly Dictionary<string, object[]> Moves
            = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "wave", new object[] { "Махає крилом", 0.7f, 0.4f } },
            { "comehere", new object[] { "Махає крилом", 0.4f, 0.25f } },
            { "bow", new object[] { "Кланяється", 0.8f, 0.5f } },
            { "kneel", new object[] { "Кланяється", 0.8f, 0.5f } },
            { "cry", new object[] { "Пригортається", 0.8f, 0.6f } },
            { "despair", new object[] { "Пригортається", 0.8f, 0.6f } },
            { "headbang", new object[] { "Киває в такт", 0.6f, 0.9f } },
            { "cheer", new object[] { "Тріумфує", 0.6f, 0.7f } },
            { "thumbsup", new object[] { "Тріумфує", 0.5f, 0.6f } },
            { "flex", new object[] { "Хизується", 0.3f, 0.6f } },
            { "toast", new object[] { "Тріумфує", 0.5f, 0.5f } },
            { "challenge", new object[] { "Наїжачився", 0.6f, 0.9f } },
            { "roar", new object[] { "Наїжачився", 0.6f, 0.9f } },
            { "laugh", new object[] { "Каркає", 0.4f, 0.7f } },
            { "nonono", new object[] { "Воротить дзьоб", 0.5f, 0.5f } },
            { "cower", new object[] { "Ховається", 0.8f, 0.6f } },
            { "shrug", new object[] { "Розпушився", 0.5f, 0.5f } },
            { "point", new object[] { "Зазирає в торбу", 0f, 0f } },
            { "blowkiss", new object[] { "Відвертається", 0.3f, 0.6f } },
            { "loveyou", new object[] { "Підставляє шию", 0.6f, 0.2f } },
            { "sit", new object[] { "Вмощується", 0.7f, 0.7f } },
            { "relax", new object[] { "Вмощується", 0.7f, 0.7f } },
            { "rest", new object[] { "Вмощується", 0.7f, 0.7f } }
        };

        private static Player _for;
        private static ZNetView _nv;
        /// <summary>
        /// -1 means no baseline has been read yet for the current player.
        /// </summary>
        private static int _id = -1;
        private static float _sayAt = -1f;
        /// <summary>
        /// Starts far in the past, so the first emote is not held back by AnyPause.
        /// </summary>
        private static float _lastAny = -999f;
        private static string _kind;
        private static readonly Dictionary<string, float> KindAt = new Dictionary<string, float>();

        // Reads the local player's emote.
        internal static void Tick(Player p)
        {
            if (p == null) return;
            // A new player or a lost view resets the cache. Setting _id to -1 makes the next read
            // a baseline rather than a new emote.
            if (p != _for || _nv == null)
            {
                _for = p;
                _nv = p.GetComponent<ZNetView>();
                _id = -1;
                _sayAt = -1f;
            }
            ZDO zdo = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
            if (zdo == null) return;
            int id = zdo.GetInt(ZDOVars.s_emoteID, 0);
            // The first read only records the id. An emote already running when tracking starts is
            // therefore not answered.
            if (_id < 0)
            {
                _id = id;
                return;
            }
            if (id != _id)
            {
                _id = id;
                string emote = zdo.GetString(ZDOVars.s_emote, "");
                // Emotes during the ravens' own play are skipped, but _id is still updated so they
                // are not answered later.
                if (emote.Length > 0 && Time.time >= OursUntil)
                {
                    Move(emote);
                    Started(emote);
                    Nicks.OnEmote(p, emote);
                }
            }
            // This runs on every tick, apart from the emote check. Clearing _sayAt before Say
            // means a word Say drops is not retried.
            if (_sayAt > 0f && Time.time >= _sayAt)
            {
                _sayAt = -1f;
                Say(p, _kind);
            }
        }

        // The ravens on the shoulders answer the emote with a move of their own.
        private static void Move(string emote)
        {
            object[] m;
            if (!Moves.TryGetValue(emote, out m)) return;
            // Index 0 is Hugin and 1 is Munin. They read table slots 1 and 2, so wave gives Hugin
            // a 0.7 chance and Munin 0.4. A chance of 0, as for point, never reacts.
            bool[] which = { false, true };
            for (int w = 0; w < 2; w++)
            {
                bool munin = which[w];
                float chance = (float)m[munin ? 2 : 1];
                if (chance <= 0f || UnityEngine.Random.value > chance) continue;
                ShoulderLife life = Shoulder.LocalLife(munin);
                if (life == null || !life.SitNew || life.Hovering) continue;
                // Hugin waits an extra 0.2 s: Munin waits 0.25–0.6 s and Hugin 0.45–0.8 s.
                life.SitDirectorNow.React(life, (string)m[0],
                    UnityEngine.Random.Range(0.25f, 0.6f) + (munin ? 0f : 0.2f));
            }
        }

        private static void Started(string emote)
        {
            // Only one word can be pending at a time.
            if (!Enabled || _sayAt > 0f) return;
            string kind;
            if (!Kinds.TryGetValue(emote, out kind)) kind = "any";
            if (kind == null) return; // a resting pose, no word of its own
            float now = Time.time;
            if (now - _lastAny < AnyPause) return;
            float at;
            // Example: a cry word at 100 s blocks both cry and despair until 340 s with the
            // default pause.
            if (KindAt.TryGetValue(kind, out at) && now - at < KindPauseMinutes * 60f) return;
            if (UnityEngine.Random.value >= Chance) return;
            _kind = kind;
            // Example: an emote at 100 s schedules the word for between 101.2 and 102.5 s.
            _sayAt = now + UnityEngine.Random.Range(1.2f, 2.5f);
        }

        private static void Say(Player p, string kind)
        {
            // Each failed check drops the word. The cooldowns below are set only once a line is
            // actually said.
            if (Plugin.Instance == null || p.IsDead() || p.IsSleeping()) return;
            if (Senses.Ready && Senses.Fight) return;
            if (Cozy.Quieted || RavenSpeech.Has(p.gameObject)) return;
            // Either raven on the shoulder may speak.
            bool hugin = Free(p, false);
            bool munin = Free(p, true);
            if (!hugin && !munin) return;
            // When both ravens are free, Munin speaks 55% of the time. Otherwise the one free
            // raven speaks.
            bool speakMunin = hugin && munin ? UnityEngine.Random.value < 0.55f : munin;
            string group = "emote_" + kind;
            // Falls back to the general group when this raven has no phrases for the kind.
            if (!Patterns.Has(Plugin.Instance.PhraseDir, speakMunin, group)) group = "emote_any";
            string line = Plugin.Instance.ComposeTagged(p, speakMunin, group);
            if (String.IsNullOrEmpty(line)) return;
            RavenSkills.SayFromShoulder(p, speakMunin, line);
            Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(line));
            _lastAny = Time.time;
            KindAt[kind] = Time.time;
        }

        /// <summary>
        /// Schedules a word 0.3 s later, ignoring Enabled, Chance and both pauses, and replaces any
        /// pending word. Emote names are mapped to their kind, and other names pass through
        /// unchanged. Returns the text to show.
        /// </summary>
        internal static string Force(Player p, string kind)
        {
            if (p == null) return Lang.T("Нема гравця.");
            if (String.IsNullOrEmpty(kind)) kind = "dance";
            string mapped;
            if (Kinds.TryGetValue(kind, out mapped) && mapped != null) kind = mapped;
            if (!Free(p, false) && !Free(p, true)) return Lang.T("Немає вільного ворона на плечі.");
            _kind = kind;
            _sayAt = Time.time + 0.3f;
            return Lang.F("Слово про емоцію: {0}. Види: dance, headbang, wave, comehere, point, roar, cheer, nonono, kiss, bow, cower, cry, flex, laugh, shrug, rest, toast, count, any.", kind);
        }

        // The raven on this shoulder is active, the player's own, and not away.
        internal static bool Free(Player p, bool munin)
        {
            // Used by Say and Force. A raven counts only when seated, active, not a stranger's and
            // not away.
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            return item != null && Trust.Active(item) && !Trust.Stranger(item, p)
                && !Trust.Away(item);
        }
    }
}
