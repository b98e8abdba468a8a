using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // A bird commenting on its person's emote. The player's ZDO carries the emote name
    // and an emote id; when the id changes, a raven may say a short line after a moment,
    // picked from the "emote_<kind>" pattern (or "emote_any").
    internal static class EmoteTalk
    {
        internal static bool Enabled = true;
        internal static float Chance = 0.35f;
        // Minutes a kind of reaction keeps quiet after it is said.
        internal static float KindPauseMinutes = 4f;
        // Emotes that start before this time get no reaction.
        internal static float OursUntil;
        /// <summary>
        /// Maps emote names, ignoring case, to a reaction kind; emotes that share a kind also share
        /// its pause. An emote not in the map becomes "any", while "sit" maps to null and never
        /// gets a reaction.
        /// </summary>
        private static readonly Dictionary<string, string> Kinds;
        /// <summary>
        /// The watched player; switching to another player resets the id baseline and drops any
        /// pending line.
        /// </summary>
        private static Player _for;
        private static ZNetView _nv;
        /// <summary>
        /// -1 means no baseline has been read yet.
        /// </summary>
        private static int _id;
        /// <summary>
        /// Time a pending line is due, or -1 when nothing is pending.
        /// </summary>
        private static float _sayAt;
        /// <summary>
        /// Starts far in the past so the first emote is not blocked by the global pause.
        /// </summary>
        private static float _lastAny;
        private static string _kind;
        private static readonly Dictionary<string, float> KindAt;
        /// <summary>
        /// Seconds that must pass after any remark before another emote can schedule a line.
        /// </summary>
        private const float AnyPause = 45f;

        static EmoteTalk()
        {
            Kinds = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            Kinds["dance"] = "dance";
            Kinds["vibe"] = "dance";
            Kinds["headbang"] = "headbang";
            Kinds["wave"] = "wave";
            Kinds["comehere"] = "comehere";
            Kinds["point"] = "point";
            Kinds["challenge"] = "roar";
            Kinds["roar"] = "roar";
            Kinds["cheer"] = "cheer";
            Kinds["thumbsup"] = "cheer";
            Kinds["nonono"] = "nonono";
            Kinds["blowkiss"] = "kiss";
            Kinds["loveyou"] = "kiss";
            Kinds["bow"] = "bow";
            Kinds["kneel"] = "bow";
            Kinds["cower"] = "cower";
            Kinds["cry"] = "cry";
            Kinds["despair"] = "cry";
            Kinds["flex"] = "flex";
            Kinds["laugh"] = "laugh";
            Kinds["shrug"] = "shrug";
            Kinds["relax"] = "rest";
            Kinds["rest"] = "rest";
            Kinds["toast"] = "toast";
            Kinds["count"] = "count";
            Kinds["sit"] = null;
            _sayAt = -1f;
            _lastAny = -999f;
            KindAt = new Dictionary<string, float>();
        }

        // Watches the player's emote id for changes and says a pending line when due.
        internal static void Tick(Player p)
        {
            if (p == null) return;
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
            // The first reading only records the current id, so an emote already running when
            // watching begins gets no reaction.
            if (_id < 0)
            {
                _id = id;
                return;
            }
            if (id != _id)
            {
                _id = id;
                string emote = zdo.GetString(ZDOVars.s_emote, "");
                // Emotes that change the id before OursUntil are consumed without a reaction.
                if (emote.Length > 0 && Time.time >= OursUntil)
                {
                    Started(emote);
                }
            }
            if (_sayAt > 0f && Time.time >= _sayAt)
            {
                _sayAt = -1f;
                Say(p, _kind);
            }
        }

        private static void Started(string emote)
        {
            // At most one line can be pending; an emote that starts while one waits is ignored.
            if (!Enabled || _sayAt > 0f) return;
            string kind;
            if (!Kinds.TryGetValue(emote, out kind)) kind = "any";
            if (kind == null) return;
            float t = Time.time;
            if (t - _lastAny < AnyPause) return;
            float at;
            // With the default 4 minutes, a second remark of the same kind needs 240 seconds since
            // the last one.
            if (KindAt.TryGetValue(kind, out at) && t - at < KindPauseMinutes * 60f) return;
            // With Chance at 0.35, about one in three emotes that get past the pauses schedules a
            // line.
            if (Random.value >= Chance) return;
            _kind = kind;
            _sayAt = t + Random.Range(1.2f, 2.5f);
        }

        private static void Say(Player p, string kind)
        {
            if (Plugin.Instance == null || p.IsDead() || p.IsSleeping()) return;
            // No remarks during a fight.
            if (Senses.Ready && Senses.Fight) return;
            if (Cozy.Quieted) return;
            if (RavenSpeech.Has(p.gameObject)) return;
            bool munin = Free(p, false);
            bool hugin = Free(p, true);
            if (!munin && !hugin) return;
            // When both ravens are free, male is chosen 55% of the time; otherwise the raven that
            // is free decides.
            bool male = hugin && munin ? Random.value < 0.55f : hugin;
            string pattern = "emote_" + kind;
            // Falls back to the generic pattern when the phrase set has none for this kind.
            if (!Patterns.Has(Plugin.Instance.PhraseDir, male, pattern))
            {
                pattern = "emote_any";
            }
            string text = Plugin.Instance.ComposeTagged(p, male, pattern);
            if (string.IsNullOrEmpty(text)) return;
            RavenSkills.SayFromShoulder(p, male, text);
            Director.Spoke(Director.Voice.Event, RavenSpeech.ReadSeconds(text));
            // Pauses are stamped only after a line is actually said; an early return above leaves
            // them unchanged.
            _lastAny = Time.time;
            KindAt[kind] = Time.time;
        }

        // Console: raven emote <kind> — a free raven remarks on that kind of emote shortly,
        // without the chance roll and pauses.
        internal static string Force(Player p, string kind)
        {
            if (p == null) return "Нема гравця.";
            if (string.IsNullOrEmpty(kind)) kind = "dance";
            string mapped;
            // Accepts either an emote name or a kind; a word the map does not know, or one that
            // maps to null, is used as given.
            if (Kinds.TryGetValue(kind, out mapped) && mapped != null) kind = mapped;
            if (!Free(p, false) && !Free(p, true)) return "Немає вільного ворона на плечі.";
            // Replaces any pending line; Tick says it about 0.3 s later, and Say still applies its
            // own checks.
            _kind = kind;
            _sayAt = Time.time + 0.3f;
            return "Слово про емоцію: " + kind + ". Види: dance, headbang, wave, comehere, point, roar, cheer, nonono, kiss, bow, cower, cry, flex, laugh, shrug, rest, toast, count, any.";
        }

        private static bool Free(Player p, bool munin)
        {
            ItemDrop.ItemData item = RavenSeat.On(p, munin);
            // A raven counts as free only if its seated item exists, is active, is not a stranger
            // to this player and is not away.
            return item != null && Trust.Active(item) && !Trust.Stranger(item, p) && !Trust.Away(item);
        }
    }
}
