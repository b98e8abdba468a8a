using System.Collections;
using UnityEngine;

namespace WeldaVex
{
    // Reactions to the world's touch: a startle, a theft, a shaking, the drink
    // sip, plus a small palm-up or wave now and then.
    internal static class PlayerReact
    {
        internal static float SipDelay = 1.6f;           // a second or so after the cup
        internal static float SteadyChance = 0.35f;      // after a hiccup, now and then
        internal static float WordChance = 0.12f;        // a small word, now and then
        internal static float WordEvery = 90f;           // but rarely
        internal static float QuarrelDelay = 0.9f;       // after a quarrel
        internal static float BossDelay = 1.2f;          // after the struggle
        internal static float BossCircle = 9f;           // and they keep away awhile

        private static float _wordAt;

        internal static void Ear(Player p, bool munin) { Play(p, munin, "react_ear_"); }
        internal static void Stolen(Player p, bool munin) { Play(p, munin, "react_steal_"); }
        internal static void Splashed(Player p, bool munin) { Play(p, munin, "react_shake_"); }

        // From the seat, the standing version would lift the trunk and break free,
        // so while sat only the seated variant is played, or none at all.
        private static bool Play(Player p, bool munin, string clip)
        {
            bool sit = Gestures.Seated(p);
            // The seated clip is checked by its "sit_r" name first; if it is absent nothing plays
            // while seated, rather than falling back to the standing clip.
            if (sit)
                return BodyClips.Find(clip + "sit_r") != null
                    && Gestures.Play(p, munin, clip + "sit_", Gestures.Pri.React, true, true);
            return Gestures.Play(p, munin, clip, Gestures.Pri.React, true, false);
        }

        internal static void Sipped(Player p, bool munin, float later)
        {
            // With no plugin instance nothing is scheduled and the sip is silently dropped; the
            // delay adds SipDelay to the caller's own offset, e.g. 1.6 + 0.5 = 2.1 s.
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(Later(p, munin, "react_sip_", SipDelay + later));
        }

        internal static void Hiccup(Player p, bool munin)
        {
            // With SteadyChance 0.35 about one hiccup in three draws a steady reaction.
            if (Random.value < SteadyChance) Play(p, munin, "react_steady_");
        }

        // A small word now and then, in a lull (not at the fire): a palm or a
        // wave, by chance.
        internal static bool Word(Player p, bool munin)
        {
            if (Time.time < _wordAt || Fireside.Telling) return false;
            if (Random.value >= WordChance) return false;
            GameObject m = Shoulder.ModelOf(p, munin);
            // A word is only offered when the raven's model sits on the shoulder and no reaction
            // already holds the body.
            if (m == null || AnimDirector.Of(m) != RavenAct.Sit) return false;
            BodyAnimator a = BodyAnimator.For(p);
            if (a == null || a.Playing(PAnimate.Body)) return false;
            string clip = Random.value < 0.5f ? "react_palm_" : "react_wave_";
            if (!Gestures.Play(p, munin, clip, Gestures.Pri.Answer, true, false)) return false;
            // The cooldown starts only when a gesture really played, so a failed roll or a refusal
            // leaves the next lull free to try again.
            _wordAt = Time.time + WordEvery;
            return true;
        }

        internal static void Quarrel(Player p, bool munin)
        {
            // Only the local player's quarrels are acted on, so remote players never start a
            // coroutine here.
            if (Plugin.Instance != null && p == Player.m_localPlayer)
                Plugin.Instance.StartCoroutine(Later(p, munin, "react_quarrel_", QuarrelDelay));
        }

        // The bell went: when the hour is done they cross once, over you, cawing in
        // the wind, and then go your way.
        internal static void BossDown(Player p)
        {
            if (Plugin.Instance != null && p == Player.m_localPlayer && !p.IsDead())
                Plugin.Instance.StartCoroutine(Victory(p));
        }

        private static IEnumerator Victory(Player p)
        {
            yield return new WaitForSeconds(BossDelay);
            // The player can die, leave or be replaced during the delay, so the checks made before
            // starting the coroutine are repeated here.
            if (p == null || p.IsDead() || p != Player.m_localPlayer) yield break;
            // Ravens on hold fly a circle over you, cawing, when out in the open.
            Gestures.Play(p, false, "boss_win_", Gestures.Pri.Moment, true, false);
            bool any = false;
            foreach (bool munin in new[] { false, true })
            {
                if (!Shoulder.Arrived(p, munin)) continue;
                if (Orders.Of(p, munin) != Orders.None) continue;
                if (p.IsAttached() || p.IsRiding() || p.InWater() || Outing.Indoors())
                    continue;
                // While Beast is on, the raven flagged munin stays out of the circle.
                if (Beast.On() && munin) continue;
                Orders.FlyWith(p, munin, BossCircle + 5f, Orders.Circle);
                // FlyWith may refuse the order; only a raven actually circling caws and counts
                // toward the later landing.
                if (Orders.Of(p, munin) != Orders.Circle) continue;
                ScreamFx.CawAll(p, munin, munin ? 0.85f : 1.3f, 0.7f);
                any = true;
            }

            if (any)
            {
                yield return new WaitForSeconds(BossCircle);
                // After the wait the player may be gone; no return is forced then.
                if (p == null) yield break;
                foreach (bool munin in new[] { false, true })
                {
                    // A circle is ended only if it is still the one started here and has at most 6
                    // s left; the order was given BossCircle + 5 s, so a newer, longer Circling
                    // order is left to run.
                    if (Orders.Of(p, munin) == Orders.Circle
                        && Orders.TimeLeft(munin) <= 6f)
                        Orders.FlyWithEnd(p, munin, Orders.Circle);
                }
            }
        }

        private static IEnumerator Later(Player p, bool munin, string clip, float sec)
        {
            yield return new WaitForSeconds(sec);
            // The player is not rechecked after the wait; Play receives whatever reference was
            // captured.
            Play(p, munin, clip);
        }

        // ---- Studio ----
        internal static string Studio(string what, bool munin)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "no player";
            if (what == "boss") { BossDown(p); return "boss-down moment in " + BossDelay + " s"; }
            if (what == "story") { Fireside.Story(p, munin, 8f, "near"); return "head on " + Plugin.RavenName(munin) + " for 8 s, then an end (by chance)"; }
            if (what == "down" || what == "up") return Fireside.StudioDown(p, munin, what == "down");
            // "warm" plays the fire_warm clip rather than a react_warm one.
            if (what == "warm")
                return Gestures.Play(p, false, "fire_warm", Gestures.Pri.Moment, false, false)
                    ? "played fire_warm" : "not now";
            if (what.StartsWith("fire_"))
            {
                // The fire family: fire_<key>_ or, when seated, fire_<key>_sit_.
                string key = what.Substring(5);
                bool sit = Gestures.Seated(p);
                return Gestures.Play(p, munin, "fire_" + key + (sit ? "_sit_" : "_"),
                                     Gestures.Pri.Moment, true, sit)
                    ? "played fire_" + key + (sit ? " (seated)" : "") : "not now";
            }
            string clip = "react_" + what + "_";
            // Only the "r" variant is probed to decide whether a clip exists before playing it.
            if (BodyClips.Find(clip + "r") == null) return "no clip " + clip + "r";
            return Gestures.Play(p, munin, clip, Gestures.Pri.Moment, true, false)
                ? "played " + clip + " (" + Plugin.RavenName(munin) + ")"
                : "not now (another gesture, flight, attack or block)";
        }
    }
}
