/*
 * Decides when the ravens tell a fireside story. Tick is evidently called with the local player
 * each update, and it treats the player as cozy while sitting, or while standing almost still
 * inside a heat area for FireSeconds. Each cozy session plans a story a random delay ahead and
 * lets the Director and the Quiet window push it back. Tell records the time of each story it
 * delivers, which spaces out later stories in the same session and the next fresh session.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Люба мова півночі — коло вогню. Не спалах миті, а тиша, де слова
    // сідають повільно, як іскри. Два включи: або сидиш, або стоїш нерухомо
    // біля тепла кілька секунд.
    internal static class Cozy
    {
        // скільки чекати до оповіді, коли стало затишно
        internal static float DelayMin = 5f;
        internal static float DelayMax = 20f;
        internal static float FireSeconds = 40f;     // скільки триматись за тепло
        internal static float AgainSeconds = 180f;   // пауза між оповідями в тому сеансі
        internal static float RestSeconds = 240f;    // після спонтанної згадки — перепочинок

        /// <summary>
        /// Null if the field is missing, in which case Sitting only recognises attachment.
        /// </summary>
        private static readonly FieldInfo EmoteState = AccessTools.Field(typeof(Player), "m_emoteState");
        /// <summary>
        /// Time the player entered heat, or -1 when not in heat; the heated check measures against
        /// this.
        /// </summary>
        private static float _heatSince = -1f;
        /// <summary>
        /// Planned story time, or -1 when nothing is planned.
        /// </summary>
        private static float _storyAt = -1f;
        /// <summary>
        /// Starts far in the past so the first session passes the RestSeconds check.
        /// </summary>
        private static float _lastStory = -999f;

        private static bool _cozy;
        private static float _quietUntil;

        /// <summary>
        /// Only extends the quiet window: with quiet until 50 at time 40, Quiet(5) keeps 50.
        /// </summary>
        internal static void Quiet(float seconds)
        {
            _quietUntil = Mathf.Max(_quietUntil, Time.time + seconds);
        }

        internal static bool Quieted { get { return Time.time < _quietUntil; } }

        internal static bool Cosy { get { return _cozy; } }

        internal static bool Sitting(Player p)
        {
            if (p.IsAttached() && !p.IsRiding())
                return true;                             // ліжко, лавка
            if (!p.InEmote() || EmoteState == null)
                return false;
            // The emote state is read as a string, and any state containing "sit" counts as
            // sitting.
            string s = EmoteState.GetValue(p) as string;
            return s != null && s.Contains("sit");
        }

        internal static void Tick(Player p)
        {
            // Resets the session so that waking or respawning starts a fresh one.
            if (p == null || p.IsDead() || p.IsSleeping())
            {
                _cozy = false;
                _storyAt = -1f;
                _heatSince = -1f;
                return;
            }

            bool near = EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 1f) != null;
            if (!near) _heatSince = -1f;
            else if (_heatSince < 0f) _heatSince = Time.time;
            // Requires FireSeconds of unbroken heat, e.g. entering heat at t=10 gives heated from
            // t=50, and also a speed below 1.
            bool heated = near && Time.time - _heatSince >= FireSeconds
                && p.GetVelocity().magnitude < 1f;

            // поблизу тепла — так. Сіли сами чи постояли — вороні однаково
            bool cozyNow = Sitting(p) || heated;

            if (!cozyNow)
            {
                _cozy = false;
                _storyAt = -1f;
                return;
            }

            // A fresh session resets the count. If the last story was under RestSeconds ago,
            // nothing is planned, and because _told is 0 the branch below also stays closed. For
            // example, entering at t=100 after a story at t=0 leaves the whole session silent.
            if (!_cozy)
            {
                _cozy = true;
                _told = 0;
                // свіже сидіння одразу після недавньої — без слів (згадана ж).
                if (Time.time - _lastStory >= RestSeconds) Plan();
            }
            else if (_storyAt < 0f && _told > 0 && Time.time - _lastStory >= AgainSeconds)
            {
                Plan();
            }

            if (_storyAt < 0f || Time.time < _storyAt)
                return;

            // When the Director refuses, the story is retried 15 to 30 seconds later rather than
            // dropped.
            if (!Director.May(Director.Voice.Fireside))
            {
                _storyAt = Time.time + UnityEngine.Random.Range(15f, 30f);
                return;
            }

            if (Time.time < _quietUntil)
            {
                // The story is rescheduled to shortly after the quiet window ends.
                _storyAt = _quietUntil + UnityEngine.Random.Range(2f, 6f);
                return;
            }

            _storyAt = -1f;
            Tell(p);
        }

        private static void Plan()
        {
            _storyAt = Time.time + UnityEngine.Random.Range(DelayMin, DelayMax);
        }

        private static int _told;

        private static void Tell(Player p)
        {
            if (Plugin.Instance == null) return;
            if (RavenTalk.Fireside(p))
            {
                _lastStory = Time.time;
                _told++;
                return;
            }
            // MuninChance is used as a percentage; the chosen raven is tried first and the other
            // as a fallback, and the loop stops at the first non-empty line.
            bool munin = UnityEngine.Random.Range(0, 100) < Plugin.Instance.MuninChance;
            foreach (bool speaker in new[] { munin, !munin })
            {
                string line = Plugin.Instance.ComposeMemory(p, speaker);
                if (string.IsNullOrEmpty(line)) continue;
                RavenSkills.SayFromShoulder(p, speaker, line);
                Director.Spoke(Director.Voice.Fireside, RavenSpeech.ReadSeconds(line));
                _lastStory = Time.time;
                _told++;
                break;
            }
        }
    }
}
