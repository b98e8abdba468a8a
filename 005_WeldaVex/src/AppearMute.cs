/*
 * Silences the appearance effects of raven models tagged with a QuietAppear marker. Quiet adds the
 * marker, and Allow opens a timed window in which effects play again. While a model is muted, a
 * Harmony prefix on StateController.OnStateEnter swaps the enter effect for an empty list, and the
 * postfix puts it back. The postfix then stops and clears any raven smoke that is already running.
 * A second prefix skips AnimationEffect.Effect on muted models.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Starting at -1 means a newly added marker mutes at once, because Time.time is never below
    /// it.
    /// </summary>
    internal sealed class QuietAppear : MonoBehaviour { internal float AllowUntil = -1f; }

    // Окрас и дым, когда ворон появляется на плече.
    internal static class AppearMute
    {
        /// <summary>
        /// Particle-system names from the visuals of both raven templates, built on the first
        /// successful lookup and never rebuilt afterwards.
        /// </summary>
        private static HashSet<string> _own;

        internal static void Quiet(GameObject go)
        {
            if (go != null && go.GetComponent<QuietAppear>() == null) go.AddComponent<QuietAppear>();
        }

        internal static void Allow(GameObject go, float seconds)
        {
            // Searching parents lets a call on any child of the marked model find the marker; with
            // no marker nothing changes.
            var q = go != null ? go.GetComponentInParent<QuietAppear>() : null;
            if (q != null) q.AllowUntil = Time.time + seconds;
        }

        private static readonly EffectList None = new EffectList();

        /// Гасить только дымы самого ворона, а не все particle-systems модели.
        internal static bool OwnSmoke(ParticleSystem ps)
        {
            if (ps == null) return false;
            if (_own == null)
            {
                var hugin = Shoulder.Template(false);
                var munin = Shoulder.Template(true);
                // While the templates are unavailable, only the name check is used and nothing is
                // cached, so a later call tries the templates again.
                if (hugin == null || hugin.m_visual == null) return ps.name == "odinsmoke";
                _own = new HashSet<string>();
                foreach (var raven in new[] { hugin, munin })
                    if (raven != null && raven.m_visual != null)
                        foreach (var p in raven.m_visual.GetComponentsInChildren<ParticleSystem>(true))
                            _own.Add(p.name);
            }
            return _own.Contains(ps.name);
        }

        internal static bool Muted(Component c)
        {
            if (c == null) return false;
            var q = c.GetComponentInParent<QuietAppear>();
            return q != null && Time.time >= q.AllowUntil;
        }

        [HarmonyPatch(typeof(StateController), "OnStateEnter")]
        private static class StateEnter
        {
            /// <summary>
            /// __state carries the original enter effect to the postfix; null there means nothing
            /// was swapped.
            /// </summary>
            private static void Prefix(StateController __instance, Animator animator, out EffectList __state)
            {
                __state = null;
                if (__instance == null || !Muted(animator)) return;
                __state = __instance.m_enterEffect;
                __instance.m_enterEffect = None;
            }

            private static void Postfix(StateController __instance, Animator animator, EffectList __state)
            {
                if (__state == null || __instance == null) return;
                __instance.m_enterEffect = __state;
                // After the original effect is restored, raven smoke that is playing or still has
                // live particles is stopped and cleared.
                foreach (var ps in animator.GetComponentsInChildren<ParticleSystem>(true))
                    if (OwnSmoke(ps) && (ps.isPlaying || ps.particleCount > 0))
                    {
                        ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                        ps.Clear(false);
                    }
            }
        }

        [HarmonyPatch(typeof(AnimationEffect), "Effect")]
        private static class ClipEffect
        {
            /// <summary>
            /// Returning false makes Harmony skip the original Effect call for as long as the model
            /// is muted.
            /// </summary>
            private static bool Prefix(AnimationEffect __instance) => !Muted(__instance);
        }
    }
}
