/*
 * Silences the appearance effects of game objects that carry a QuietAppear marker, using two
 * Harmony patches. Quiet adds the marker once, and Allow opens a window of some seconds in which
 * Muted reports false. While an object is muted, the StateController patch swaps its enter effect
 * for an empty list, passes the real list to the postfix through Harmony's state argument,
 * restores it, and then clears recognised smoke particles. The AnimationEffect patch skips Effect
 * entirely while muted.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal sealed class QuietAppear : MonoBehaviour
    {
        /// <summary>
        /// Starting at -1 makes Time.time &gt;= AllowUntil hold at once, so a fresh marker mutes
        /// straight away.
        /// </summary>
        internal float AllowUntil = -1f;
    }

    internal static class AppearMute
    {
        private static HashSet<string> _own;

        internal static void Quiet(GameObject go)
        {
            if (go != null && go.GetComponent<QuietAppear>() == null) go.AddComponent<QuietAppear>();
        }

        internal static void Allow(GameObject go, float seconds)
        {
            // Searching parents lets a child object open the window on a marked ancestor.
            var qa = go != null ? go.GetComponentInParent<QuietAppear>() : null;
            if (qa != null) qa.AllowUntil = Time.time + seconds;
        }

        internal static bool OwnSmoke(ParticleSystem ps)
        {
            if (ps == null) return false;
            // The set is built only once the first template's visual exists. Until then the code
            // falls back to a single name check and caches nothing, so a later call retries.
            if (_own == null)
            {
                var vorny = Shoulder.Template(false);
                var hrafn = Shoulder.Template(true);
                if (vorny == null || vorny.m_visual == null)
                    return ps.name == "odinsmoke";
                _own = new HashSet<string>();
                foreach (var raven in new[] { vorny, hrafn })
                {
                    if (raven != null && raven.m_visual != null)
                        foreach (var p in raven.m_visual.GetComponentsInChildren<ParticleSystem>(true))
                            _own.Add(p.name);
                }
            }
            return _own.Contains(ps.name);
        }

        internal static bool Muted(Component c)
        {
            if (c == null) return false;
            var qa = c.GetComponentInParent<QuietAppear>();
            // For example, Allow(go, 2) at time 10 sets AllowUntil to 12, so Muted is false until
            // time 12.
            return qa != null && Time.time >= qa.AllowUntil;
        }

        private static readonly EffectList None = new EffectList();

        [HarmonyPatch(typeof(StateController), "OnStateEnter")]
        private static class StateEnter
        {
            private static void Prefix(StateController __instance, Animator animator, out EffectList __state)
            {
                // A null state tells the postfix that nothing was swapped and nothing needs
                // restoring.
                __state = null;
                if (__instance == null || !AppearMute.Muted(animator)) return;
                __state = __instance.m_enterEffect;
                __instance.m_enterEffect = None;
            }

            private static void Postfix(StateController __instance, Animator animator, EffectList __state)
            {
                if (__state == null || __instance == null) return;
                __instance.m_enterEffect = __state;
                // Every child particle system whose name matches the set and that is playing or
                // still holds particles is stopped and emptied.
                foreach (var ps in animator.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (!OwnSmoke(ps)) continue;
                    if (ps.isPlaying || ps.particleCount > 0)
                    {
                        ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                        ps.Clear(false);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(AnimationEffect), "Effect")]
        private static class ClipEffect
        {
            /// <summary>
            /// Returning false makes Harmony skip the original Effect call.
            /// </summary>
            private static bool Prefix(AnimationEffect __instance) { return !Muted(__instance); }
        }
    }
}
