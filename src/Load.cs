/*
 * Runs a timed carrying buff for the local player. Start sets the active flag and a deadline,
 * fills a cached SE_Stats with a carry-weight bonus and a fall-damage cut, applies it, raises a
 * network flag and sends both ravens to fly along. Tick is driven from PairGifts.Tick: it ends the
 * buff when time runs out, the player dies or either raven is no longer worn, rechecks the ravens'
 * flight once a second and schedules complaint lines. End and Reset both remove the effect, clear
 * the flag and end both flights. A Harmony postfix on Player.IsEncumbered drops encumbrance while
 * the buff and its facet are on.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Ворони несуть частину ноші.
    internal static class Load
    {
        internal const string EffectName = "RavenWatch_Load";
        private static SE_Stats _template;

        /// <summary>
        /// Bonus is the carry weight before scaling, Seconds the buff length, and Cost is charged
        /// to each raven through PairGifts.CostOf.
        /// </summary>
        internal static float Bonus = 150f, Seconds = 600f, Cost = 40f, Cooldown = 1800f;
        internal static float Fall = 0.5f;
        internal static float FallTop = 0.75f;
        /// <summary>
        /// With the facet on, 0.75 is used, otherwise 0.5; Start negates it into the fall-damage
        /// modifier, so 0.5 shows as −50% in the tooltip.
        /// </summary>
        internal static float FallNow() { return Facets.On("pload") ? FallTop : Fall; }
        /// <summary>
        /// Seconds between complaint lines; the first one after Start uses half this range, 20 to
        /// 40 seconds.
        /// </summary>
        internal static float MoanMin = 40f, MoanMax = 80f;
        /// <summary>
        /// Hashed from the same name as the template, so RemoveStatusEffect can find the effect
        /// that Start added.
        /// </summary>
        internal static readonly int Hash = "RavenWatch_Load".GetStableHashCode();

        private static bool _on;
        /// <summary>
        /// Deadline in WorldTime.Now units, while _moanAt and _lookAt below are compared with
        /// Time.time.
        /// </summary>
        private static double _until;
        private static float _moanAt;
        private static float _lookAt;

        internal static float BonusNow()
        {
            // Scaled and rounded to a whole number: 150 with a power of 1.2 gives 180.
            return Mathf.Round(Bonus * GiftUp.Power("pload"));
        }

        internal static float Duration()
        {
            return Seconds;
        }

        internal static bool On()
        {
            return _on;
        }

        internal static float Left()
        {
            // Remaining seconds, clamped at 0 past the deadline, and 0 whenever the buff is off.
            return _on ? Mathf.Max(0f, (float)(_until - WorldTime.Now)) : 0f;
        }

        internal static void Reset()
        {
            Player p = Player.m_localPlayer;
            // The effect and flights are only touched when active with a player present, but _on
            // is cleared either way.
            if (_on && p != null) { p.GetSEMan().RemoveStatusEffect(Hash, true); NetFlag.Set(p, "RavenWatch_LoadOn", false); Orders.FlyWithEnd(p, false); Orders.FlyWithEnd(p, true); }
            _on = false;
        }

        internal static string Refused(Player p)
        {
            // A null result means the gift may start; it is refused only while flying.
            return OdinWings.Flying() ? Lang.T("У польоті ношу не беруть") : null;
        }

        internal static void Start(Player p)
        {
            // Start does not check _on; PairGifts.Use ends an active buff instead of calling here
            // again.
            _on = true;
            // The deadline must be set before Fly, because Fly sizes the flight from Left().
            _until = WorldTime.Now + (double)Duration();
            // The template is cached through the ref field and its fields are overwritten on every
            // start, so the current bonus and facet apply.
            SE_Stats s = RavenFx.Template<SE_Stats>(ref _template, "RavenWatch_Load");
            s.m_name = Lang.W("Подвійна ноша");
            s.m_tooltip = Facets.On("pload") ? Lang.F("Ворони несуть частину вантажу: +{0} до ваги, і перевантаження не сповільнює. Падаєш м'якше: −{1}% шкоди", Mathf.RoundToInt(BonusNow()), Mathf.RoundToInt(FallNow() * 100f))
                : Lang.F("Ворони несуть частину вантажу: +{0} до ваги. Падаєш м'якше: −{1}% шкоди", Mathf.RoundToInt(BonusNow()), Mathf.RoundToInt(FallNow() * 100f));
            s.m_icon = AbilityIcons.ForEffect("pload", false);
            s.m_ttl = Duration();
            s.m_addMaxCarryWeight = BonusNow();
            s.m_fallDamageModifier = -FallNow();

            ((Character)p).GetSEMan().AddStatusEffect(s, true, 0, 0f, 0);
            NetFlag.Set(p, "RavenWatch_LoadOn", true);
            PairGifts.Gesture(p, "pair_load");
            // start is true, so any order other than 1 is replaced by the carrying flight.
            Fly(p, true);
            // The first complaint comes sooner, at half the usual interval.
            _moanAt = Time.time + UnityEngine.Random.Range(MoanMin * 0.5f, MoanMax * 0.5f);
            PairGifts.Say(PairGifts.Coin(), "pload", Hugin, Munin);
        }

        private static void Fly(Player p, bool start)
        {
            for (int i = 0; i < 2; i++)
            {
                bool mun = i == 1;
                int order = Orders.Of(p, mun);
                // A raven joins only if its order is not 1, it is not striking and it has arrived
                // on the shoulder; on later ticks only idle ravens (order 0) are sent. The flight
                // lasts Left() plus 30 seconds, so End cancels it explicitly.
                if (order != 1 && (start || order == 0) && !Strike.Busy(p, mun) && Shoulder.Arrived(p, mun)) Orders.FlyWith(p, mun, Left() + 30f);
            }
        }

        internal static void End(Player p, bool early)
        {
            // The guard makes repeated End calls harmless; _on is cleared before the null check,
            // so the buff stops even without a player.
            if (!_on) return; _on = false;
            if (p == null) return;
            ((Character)p).GetSEMan().RemoveStatusEffect(Hash, true); NetFlag.Set(p, "RavenWatch_LoadOn", false);
            Orders.FlyWithEnd(p, false); Orders.FlyWithEnd(p, true);
            // A dead player gets cleanup but no parting line.
            if (((Character)p).IsDead()) return;
            // early is true when the player ended the buff by pressing again, so drop lines are
            // used instead of end lines.
            PairGifts.Say(PairGifts.Coin(), early ? "pload_drop" : "pload_end", early ? HuginDrop : HuginEnd, early ? MuninDrop : MuninEnd);
        }

        internal static void Tick(Player p)
        {
            if (!_on) return;
            // Any of these ends the buff as a normal finish, not an early drop.
            if (p == null || p.IsDead() || WorldTime.Now >= _until || Trust.Worn(false) == null || Trust.Worn(true) == null) { End(p, false); return; }
            if (Time.time >= _lookAt)
            {
                _lookAt = Time.time + 1f;
                // Flight is rechecked once a second, and not indoors, while swimming or while
                // sleeping.
                if (!Outing.Indoors() && !Senses.Swimming && !Senses.Sleeping) Fly(p, false);
            }
            if (Time.time >= _moanAt)
            {
                _moanAt = Time.time + UnityEngine.Random.Range(MoanMin, MoanMax);
                // The timer is rescheduled before asking the director, so a refused line is
                // skipped, not retried.
                if (Director.May(Director.Voice.Shoulder)) { PairGifts.Say(PairGifts.Coin(), "pload_moan", HuginMoan, MuninMoan); Director.Spoke(Director.Voice.Shoulder, 4f); }
            }
        }

        private static readonly string[] Hugin = Lang.Keys("Давай сюди. Тільки не звикай.", "Гаразд, понесу. Але це записано.");
        private static readonly string[] Munin = Lang.Keys("Ну давай, вантаж. Ішак пернатий до твоїх послуг.", "Знову я тягаю твій мотлох. Чудово. Просто чудово.");
        private static readonly string[] HuginMoan = Lang.Keys("Що ти туди наклав — каміння?", "Я ворон, а не віл.", "Ще крок — і я подам скаргу Одіну.", "Мої крила для неба, не для твого мотлоху.", "Ти колись чув про скриню?");
        private static readonly string[] MuninMoan = Lang.Keys("Бляха, яке ж воно важке!", "Ти що, всю шахту з собою тягнеш?", "Ще трохи — і я це все скину тобі на голову.", "Мені за це ніхто не платить, між іншим.", "Хребет тріщить. У ворона є хребет? Тепер тріщить.");
        private static readonly string[] HuginEnd = Lang.Keys("Все. Крила відвалюються.", "Далі сам. Я своє відніс.");
        private static readonly string[] MuninEnd = Lang.Keys("Тримай своє барахло. Я пас.", "Все, приїхали. Неси сам, герой.");
        private static readonly string[] HuginDrop = Lang.Keys("Вже? Ну, як скажеш.", "Чудово. Крила дякують.");
        private static readonly string[] MuninDrop = Lang.Keys("О, нарешті! Тримай, лови!", "Кинув. І не проси більше.");
    }

    // З гранню ноші перевантаження не сповільнює локального плеєра.
    [HarmonyPatch(typeof(Player), nameof(Player.IsEncumbered))]
    internal static class LoadEncumberedPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            // Only flips true to false, and only for the local player.
            if (__result && Load.On() && object.ReferenceEquals(__instance, Player.m_localPlayer) && Facets.On("pload")) __result = false;
        }
    }
}
