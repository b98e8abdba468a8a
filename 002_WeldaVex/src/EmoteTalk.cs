/*
 * Watches the emote state in a player's ZDO and now and then has a shoulder raven remark on it.
 * Tick spots a change of the emote ID and hands the emote name to Started. Started maps it to a
 * kind and applies a global pause, a per-kind pause and a random chance, then schedules a remark
 * 1.2 to 2.5 seconds ahead in _sayAt. A later Tick calls Say once that time passes. Force
 * schedules a remark directly, and Say stamps the pause clocks only when a remark is actually
 * spoken.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Емоції гравця читаються з його ZDO (s_emote, s_emoteID); ворон іноді їх коментує.
    internal static class EmoteTalk
    {
        private const float AnyPause = 45f;

        // null = емоцію не коментуємо.
        private static readonly Dictionary<string, string> Kinds
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "dance", "dance" },
                { "vibe", "dance" },
                { "headbang", "headbang" },
                { "wave", "wave" },
                { "comehere", "comehere" },
                { "point", "point" },
                { "challenge", "roar" },
                { "roar", "roar" },
                { "cheer", "cheer" },
                { "thumbsup", "cheer" },
                { "nonono", "nonono" },
                { "blowkiss", "kiss" },
                { "loveyou", "kiss" },
                { "bow", "bow" },
                { "kneel", "bow" },
                { "cower", "cower" },
                { "cry", "cry" },
                { "despair", "cry" },
                { "flex", "flex" },
                { "laugh", "laugh" },
                { "shrug", "shrug" },
                { "relax", "rest" },
                { "rest", "rest" },
                { "toast", "toast" },
                { "count", "count" },
                { "sit", null },
            };

        /// <summary>
        /// Cached per player and reset by Tick when a different player arrives; _id = -1 marks the
        /// first tick after that reset.
        /// </summary>
        private static Player _for;
        private static ZNetView _nv;
        private static int _id;

        /// <summary>
        /// Time of the pending remark, or -1 when none waits. Only one remark can be pending at a
        /// time.
        /// </summary>
        private static float _sayAt = -1f;
        /// <summary>
        /// Starts far in the past so the first emote is not held back by AnyPause.
        /// </summary>
        private static float _lastAny = -999f;
        private static string _kind;
        private static readonly Dictionary<string, float> KindAt = new Dictionary<string, float>();

        internal static bool Enabled = true;
        // Ймовірність слова на емоцію.
        internal static float Chance = 0.35f;
        /// <summary>
        /// With the default of 4, a kind is blocked for 240 seconds. For example, "vibe" is skipped
        /// if a "dance" remark was spoken 100 s ago.
        /// </summary>
        internal static float KindPauseMinutes = 4f;
        internal static float OursUntil; // до цього часу емоції не коментуємо

        internal static void Tick(Player p)
        {
            if (p == null)
            {
                return;
            }

            if (p != _for || _nv == null)
            {
                _for = p;
                _nv = p.GetComponent<ZNetView>();
                _id = -1;
                _sayAt = -1f;
            }

            ZDO zdo = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }

            int id = zdo.GetInt(ZDOVars.s_emoteID, 0);
            if (_id < 0)
            {
                // Перший тік — поточну емоцію (гравець може вже танцювати) не читаємо.
                _id = id;
                return;
            }

            // A start is detected by comparing the ID, not the name. A change while OursUntil is
            // still ahead only updates _id, so that emote is never commented on later.
            if (id != _id)
            {
                _id = id;
                string e = zdo.GetString(ZDOVars.s_emote, "");
                if (e.Length > 0 && Time.time >= OursUntil)
                {
                    Started(e);
                }
            }

            // _sayAt is cleared before Say, so a remark that Say declines is dropped, not retried.
            if (_sayAt > 0f && Time.time >= _sayAt)
            {
                _sayAt = -1f;
                Say(p, _kind);
            }
        }

        private static void Started(string emote)
        {
            if (!Enabled || _sayAt > 0f)
            {
                return; // слово вже чекає
            }

            string kind;
            // Names missing from the table fall to "any"; "sit" maps to null and is ignored.
            if (!Kinds.TryGetValue(emote, out kind))
            {
                kind = "any";
            }

            if (kind == null)
            {
                return; // сидіти — не коментар
            }

            float t = Time.time;
            if (t - _lastAny < AnyPause)
            {
                return;
            }

            float kt;
            if (KindAt.TryGetValue(kind, out kt) && t - kt < KindPauseMinutes * 60f)
            {
                return;
            }

            // Passes when Random.value is below Chance, so about 35% of emotes that clear both
            // pauses get a remark.
            if (UnityEngine.Random.value >= Chance)
            {
                return;
            }

            _kind = kind;
            _sayAt = t + UnityEngine.Random.Range(1.2f, 2.5f);
        }

        private static void Say(Player p, string kind)
        {
            if (Plugin.Instance == null || p.IsDead() || p.IsSleeping())
            {
                return;
            }

            // Бій: у бою слова не витрачаємо — у ньому й так репліки.
            if (Senses.Ready && Senses.Fight)
            {
                return;
            }

            if (Cozy.Quieted || RavenSpeech.Has(p.gameObject))
            {
                return;
            }

            bool h = Free(p, false);
            bool m = Free(p, true);
            if (!h && !m)
            {
                return;
            }

            // With both ravens free, Munin speaks when the roll is under 0.55 and Hugin otherwise;
            // with one free, that one speaks.
            bool pickMunin = h && m ? UnityEngine.Random.value < 0.55f : m;
            string pattern = "emote_" + kind;
            if (!Patterns.Has(Plugin.Instance.PhraseDir, pickMunin, pattern))
            {
                pattern = "emote_any"; // для цього виду нема текстів
            }

            string text = Plugin.Instance.ComposeTagged(p, pickMunin, pattern);
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            RavenSkills.SayFromShoulder(p, pickMunin, text);
            Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(text));
            // The pause clocks are stamped only here, so emotes rejected in Started or Say leave
            // them untouched.
            _lastAny = Time.time;
            KindAt[kind] = Time.time;
        }

        internal static string Force(Player p, string kind)
        {
            if (p == null)
            {
                return Lang.T("Нема гравця.");
            }

            if (string.IsNullOrEmpty(kind))
            {
                kind = "dance";
            }

            string mapped;
            // Aliases map to their kind. A null mapping ("sit") or an unknown name keeps the typed
            // kind, which Say turns into emote_any if no pattern exists for it.
            if (Kinds.TryGetValue(kind, out mapped) && mapped != null)
            {
                kind = mapped; // "challenge" -> "roar" тощо
            }

            if (!Free(p, false) && !Free(p, true))
            {
                return Lang.T("Немає вільного ворона на плечі.");
            }

            // Skips Enabled, OursUntil, both pauses and Chance, and replaces any pending remark;
            // the next Tick after 0.3 s speaks it.
            _kind = kind;
            _sayAt = Time.time + 0.3f;
            return Lang.F("Слово про емоцію: {0}. Види: dance, headbang, wave, comehere, point, roar, cheer, nonono, kiss, bow, cower, cry, flex, laugh, shrug, rest, toast, count, any.", kind);
        }

        private static bool Free(Player p, bool munin)
        {
            ItemDrop.ItemData it = RavenSeat.On(p, munin);
            // A raven is free when RavenSeat.On finds one on that shoulder, it passes
            // Trust.Active, and it is neither a stranger to p nor away.
            return it != null && Trust.Active(it) && !Trust.Stranger(it, p) && !Trust.Away(it);
        }
    }
}
