using Splatform;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Затишок біля багаття.
    ///  · Сценка: поки її показують, гравець схиляє голову й слухає; по кінцю
    ///    може кивнути, засоромитись, загордитись або засміятись.
    ///  · Біля вогню гравець, стоячи, інколи гріється.
    ///  · Коли гравець довго сидить біля вогню, одна з ворон лягає поруч, а
    ///    згодом повертається на плече.
    /// </summary>
    internal static class Fireside
    {
        // ── реакція на сценку ─────────────────────────────────────────────
        internal static float EndChance = 0.8f; // по кінцю сценки кивне/зітхне/засміється
        /// <summary>
        /// Chance of a reaction after the last line of a nearby conversation; checked only while
        /// Cozy.Cosy holds.
        /// </summary>
        internal static float TalkEndChance = 0.5f; // ...і після розмови поруч

        // ── гріється біля вогню ───────────────────────────────────────────
        // Стоячи й не рухаючись, інколи гріє руки над вогнем.
        internal static float WarmMin = 45f;
        /// <summary>
        /// Seconds between warm-up gestures, drawn anew after each gesture that actually plays.
        /// </summary>
        internal static float WarmMax = 100f;

        internal static float HeadFade = 0.4f; // похилив голову над сценкою

        /// <summary>
        /// Time.time until the head stays bowed; -1 means not bowed, and Tick only releases it
        /// while it is positive.
        /// </summary>
        private static float _headUntil = -1f;
        private static float _endAt = -1f; // коли сценка кінчається (-1 — нічого не чекаємо)
        private static float _nextWarm;
        private static bool _endMunin;
        private static string _mood;

        /// <summary>
        /// True only while the bowed-head window is still open.
        /// </summary>
        internal static bool Telling => Time.time < _headUntil;

        internal static void Story(Player p, bool munin, float seconds, string kind)
        {
            if (!Mine(p)) return;
            Head(p, munin, seconds);
            _mood = Mood(kind);
            _endMunin = munin;
            // The 0.4 s pad lets the reaction start just after the scene ends, not on its last
            // frame.
            _endAt = Time.time + seconds + 0.4f;
        }

        internal static void Line(Player p, bool munin, float seconds, bool last)
        {
            if (!Mine(p)) return;
            Head(p, munin, seconds); // тримається, поки мова тривала
            // Any pending scene ending is dropped here, so only a last line that passes the chance
            // below schedules a reaction.
            _endAt = -1f;
            if (!last || !Cozy.Cosy || Random.value >= TalkEndChance) return;
            // After talk the mood is 60% laugh, 40% nod, never taken from the story kind.
            _mood = Random.value < 0.6f ? "laugh" : "nod";
            _endMunin = munin;
            _endAt = Time.time + seconds + 0.4f;
        }

        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            float now = Time.time;

            // голова схилена до кінця, або поки щось не перерве
            if (_headUntil > 0f && (now >= _headUntil || p.InAttack() || p.InWater() || OdinWings.Flying()))
            {
                _headUntil = -1f;
                // Layer 3 is the same layer Head plays the listening clip on, so this stops
                // exactly that clip.
                BodyClips.Stop(p, 3, 0.6f);
            }

            // кінець сценки — кивнула, зітхнула, засміялась
            if (_endAt > 0f && now >= _endAt)
            {
                // Cleared before the roll so a failed roll does not retry on the next frame.
                _endAt = -1f;
                if (Random.value < EndChance)
                    Gestures.Play(p, _endMunin, (Gestures.Seated(p) ? "fire_" + _mood + "_sit_" : "fire_" + _mood + "_"),
                        Gestures.Pri.Answer, true, Gestures.Seated(p));
            }

            // лежання біля вогню
            DownTick(p, now);

            if (now < _nextWarm) return;
            // A 2 s re-check while conditions fail; only a gesture that plays pushes the wait to
            // WarmMin..WarmMax.
            _nextWarm = now + 2f;
            if (!Cozy.Cosy || Telling || Gestures.Seated(p) || p.GetVelocity().magnitude > 0.3f || !RavenSkills.Animations)
                return;
            if (!FireAt(p, out _)) return;
            if (Gestures.Play(p, false, "fire_warm", Gestures.Pri.Ambient, false, false))
                _nextWarm = now + Random.Range(WarmMin, WarmMax);
        }

        // ── лежання біля вогню ────────────────────────────────────────────
        internal static float DownAfter = 30f; // стільки треба сидіти, щоб лягла
        internal static float DownCheck = 20f;
        internal static float DownChance = 0.3f;
        internal static float DownMin = 60f;
        internal static float DownMax = 150f;
        internal static float DownGapMin = 120f; // пауза після того, як встала
        internal static float DownGapMax = 240f;
        internal static float TwigChance = 0.2f; // інколи підкине гілку

        /// <summary>
        /// Networked flag: 0 nobody, 1 Hugin, 2 Munin, which is the local _down value plus one.
        /// </summary>
        private static readonly int DownKey = "RavenWatch_FireDown".GetStableHashCode();
        private static float _sitSince = -1f;
        private static float _downUntil = -1f;
        // хто лежить: -1 нікого, 0 Hugin, 1 Munin
        private static int _down = -1;

        // чи лежить біля вогню саме ця ворона (за записом гравця)
        internal static bool Down(Player p, bool munin)
        {
            var z = p != null ? NetFlag.Zdo(p, false) : null;
            // Compares against 2 or 1 because SetDown stores who + 1.
            return z != null && z.GetInt(DownKey, 0) == (munin ? 2 : 1);
        }

        // вогонь поруч і де він
        internal static bool FireAt(Player p, out Vector3 at)
        {
            // Null area means no heat source at the player's spot, so the out position is then
            // zero and must not be used.
            var area = p != null ? EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 1f) : null;
            at = area != null ? area.transform.position : Vector3.zero;
            return area != null;
        }

        private static void DownTick(Player p, float now)
        {
            // Polled twice a second instead of every frame.
            if (now < _downLookAt) return;
            _downLookAt = now + 0.5f;

            bool beg = Gestures.Seated(p) && RavenSkills.Animations && !OdinWings.Flying() && FireAt(p, out _);
            if (!beg)
            {
                _sitSince = -1f;
                // Any broken condition (stood up, fire out, flying) clears the lying raven at
                // once.
                if (_down >= 0) SetDown(p, -1); // встав / вогонь згас / злетів
                return;
            }
            // Sitting time counts from the first poll that saw the player seated by a fire.
            if (_sitSince < 0f) _sitSince = now;

            if (_down >= 0)
            {
                // час минув або їй дали наказ — встає
                if (now >= _downUntil || Orders.Of(p, _down == 1) != 0)
                {
                    SetDown(p, -1);
                    // After getting up, the next lie-down is held off for DownGapMin..DownGapMax
                    // seconds.
                    _downCheckAt = now + Random.Range(DownGapMin, DownGapMax);
                }
                return;
            }

            // Example: seated at t = 10 gives no try before t = 40, then one roll every DownCheck
            // seconds.
            if (!Cozy.Cosy || now - _sitSince < DownAfter) return;
            if (now < _downCheckAt) return;
            _downCheckAt = now + DownCheck;
            if (Telling || Random.value >= DownChance) return;

            bool munin = Random.value < 0.5f;
            // One raven is chosen at random; if it is busy the other is tried before giving up.
            if (!Free(p, munin))
            {
                munin = !munin;
                if (!Free(p, munin)) return; // обидві чимось зайняті
            }
            GoDown(p, munin);
        }

        private static bool Free(Player p, bool munin)
        {
            if (!Shoulder.Arrived(p, munin) || Orders.Of(p, munin) != 0 || Outing.Of(p, munin) != 0) return false;
            if (munin && Beast.On()) return false;
            return !Mead.Tipsy(munin); // п'яну не кладемо
        }

        private static void GoDown(Player p, bool munin)
        {
            _downUntil = Time.time + Random.Range(DownMin, DownMax);
            // Each lie-down allows one twig again.
            _twigDone = false;
            SetDown(p, munin ? 1 : 0);
        }

        private static void SetDown(Player p, int who)
        {
            _down = who;
            var z = NetFlag.Zdo(p, true);
            // Written even when clearing, so other clients see 0 after the raven gets up.
            if (z != null) z.Set(DownKey, who + 1);
        }

        private static float _downCheckAt;
        private static float _downLookAt;
        private static bool _twigDone;

        // приземлилась на землю — прислухається
        internal static void Landed(Player p, bool munin)
        {
            if (Mine(p)) BodyClips.Listen(p, munin);
        }

        // що робить лежачи: дрімає, потягується, чистить пір'я, позіхає,
        // і один раз може підкинути гілку.
        internal static string GroundAct(Player p, bool munin)
        {
            float r = Random.value;
            // The twig roll happens at most once per lie-down; the second roll below is
            // independent of it.
            if (!_twigDone && r < TwigChance && Plugin.Instance != null)
            {
                _twigDone = true;
                Plugin.Instance.StartCoroutine(Twig(p));
                return "Клює землю";
            }
            r = Random.value;
            if (r < 0.35f) return "Дрімає";
            if (r < 0.6f) return "Потягується";
            return r < 0.85f ? "Чистить пір'я" : "Позіхає";
        }

        // за мить вогонь спалахує, ніби підкинули дров
        private static System.Collections.IEnumerator Twig(Player p)
        {
            yield return new WaitForSeconds(0.9f);
            if (p == null || !FireAt(p, out var at)) yield break;
            // The flame effect is lifted 0.2 m so it shows above the fire's base.
            RavenFx.Play("vfx_FireAddFuel", at + Vector3.up * 0.2f, Quaternion.identity);
            RavenFx.Play("sfx_FireAddFuel", at, Quaternion.identity);
        }

        // ── студія ────────────────────────────────────────────────────────
        internal static string StudioDown(Player p, bool munin, bool down)
        {
            if (!down)
            {
                if (_down >= 0) SetDown(p, -1);
                return "back on you";
            }
            if (!Gestures.Seated(p) || !FireAt(p, out _)) return "sit by a fire first";
            if (!Free(p, munin)) return Plugin.RavenName(munin) + " is not free (not on you, an order, an outing, tipsy)";
            // Only one raven lies at a time, so whoever is down gets up first.
            if (_down >= 0) SetDown(p, -1); // інша встає
            // Backdates the sitting start so DownTick's DownAfter check already passes.
            _sitSince = Time.time - DownAfter;
            GoDown(p, munin);
            // Reports the drawn length rounded to whole seconds.
            return Plugin.RavenName(munin) + " down by the fire for " + Mathf.RoundToInt(_downUntil - Time.time) + " s";
        }

        // ── допоміжне ─────────────────────────────────────────────────────
        private static bool Mine(Player p) =>
            p != null && ReferenceEquals(p, Player.m_localPlayer) && RavenSkills.Animations && !OdinWings.Flying();

        // голову нахилено над сценкою, поки її показують (і поки ще слухає)
        private static void Head(Player p, bool munin, float seconds)
        {
            // A bowed head is skipped during attack or in water, matching the conditions Tick uses
            // to end it.
            if (p.InAttack() || p.InWater()) return;
            BodyClips.Play(p, 3, Gestures.RightSide(p, munin) ? "story_listen_r" : "story_listen_l",
                HeadFade, Random.Range(0.9f, 1.1f));
            // Holds at least 2 s even for very short scenes.
            _headUntil = Time.time + Mathf.Max(2f, seconds);
        }

        // Реакція на те, про що сценка, — за словом, яке її відкрило.
        private static string Mood(string kind)
        {
            string m;
            switch (kind)
            {
                // невезучі — соромляться
                case "death": case "fdeath": case "fall": case "badday": case "grudge": case "tomb":
                    m = "sheepish"; break;
                // гордяться
                case "boss": case "slaughter": case "fight": case "tame": case "metal":
                    m = "proud"; break;
                // вдумливо
                case "biome": case "dungeon": case "voyage": case "home":
                    m = "nod"; break;
                default:
                    m = "laugh"; break;
            }
            // Any non-laugh mood still turns into a laugh 20% of the time.
            return m != "laugh" && Random.value < 0.2f ? "laugh" : m;
        }
    }
}
