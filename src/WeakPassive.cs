/*
 * Runs two passive raven abilities for the local player. Anger from the Munin raven fires when a
 * real blow takes health. A stamina buff from the other raven fires while the player runs with no
 * living, untamed enemy creature within 25 m. Both pass through Ready (enabled, raven worn at the
 * unlock level, not away or hostile, cooldown expired, arrived, enough power), then Begin spends
 * power, saves the cooldown in player custom data and may speak, and then the status effect is
 * applied. Hurt is driven by the health postfix, and Tick must be called regularly. While anger is
 * on, health loss builds a debt that Pay turns into a free strike.
 */
using HarmonyLib;
using UnityEngine;
namespace WeldaVex
{
    internal static class WeakPassive
    {
        internal static bool Enabled = true;
        internal static float Cost = 10f;
        internal static float CooldownMinutes = 30f;
        internal static float Seconds = 300f;
        internal static float AngerPercent = 15f;
        internal static float AngerPercentTop = 35f;
        internal static float StepPercent = 15f;
        internal static float StepPercentTop = 40f;
        private static readonly string AngerSrc =
            Lang.K("Ах ти ж падло! Тепер я злий. Бий їх!");
        private static readonly string StepSrc =
            Lang.K("Дихай рівно, я підкажу ритм. Ноги втомлюватимуться менше.");
        /// <summary>
        /// Starts at -10 so JustHit is false before any blow is recorded.
        /// </summary>
        internal static float LastHit = -10f;
        /// <summary>
        /// Settings for the debt: the multiplier on the repaid strike, the trigger as a fraction of
        /// max health, and the quiet seconds after the last blow before an early payout.
        /// </summary>
        internal static float DebtShare = 1.5f;
        internal static float DebtTrigger = 0.2f;
        internal static float DebtQuiet = 4f;
        internal const string AngerName = "RavenWatch_Anger";
        internal const string StepName = "RavenWatch_LightStep";
        private const string AngerKey = "RavenWatch_angerAt";
        private const string StepKey = "RavenWatch_stepAt";
        /// <summary>
        /// Hashed from the same text as AngerName, so AngerOn finds the effect applied under that
        /// name.
        /// </summary>
        private static readonly int AngerHash =
            StringExtensionMethods.GetStableHashCode("RavenWatch_Anger");
        private static readonly string DebtSrc =
            Lang.K("Ти мені винен не був. А от він — винен. Тримай здачу, падло!");
        private static SE_Stats _anger;
        private static SE_Stats _step;
        private static float _nextStepCheck;
        internal static Character LastFoe;
        private static float _debt;
        private static float _debtAt;
        private static float _nextPay;
        /// <summary>
        /// Remaining cooldown seconds for the key. With no player it gives 0, which counts as
        /// ready.
        /// </summary>
        private static float Left(Player p, string key)
        {
            return p != null
                ? WorldTime.Left(p.m_customData, key)
                : 0f;
        }

        internal static float Cooldown()
        {
            return CooldownMinutes * 60f;
        }

        internal static float CooldownOf(bool munin)
        {
            return Trust.Sooner(munin, Cooldown());
        }

        /// <summary>
        /// The base duration is scaled by Trust.Mul and kept to at least 1 second. It is then
        /// doubled for Munin when the anger facet is on. If Trust.Mul gave 1.2, 300 becomes 360 and
        /// then 720.
        /// </summary>
        internal static float SecondsOf(bool munin)
        {
            return Mathf.Max(1f,
                Seconds * Trust.Mul(munin, 0.05f)) *
                   (munin && Facets.On("anger") ? 2f : 1f);
        }

        /// <summary>
        /// Munin lerps the anger range 15–35 and the other raven the step range 15–40, both from
        /// the unlock level onward. The result is then scaled by the gift power of that ability.
        /// </summary>
        internal static float PercentOf(bool munin)
        {
            return (munin
                       ? Trust.LerpFrom(true, RavenAbilities.WeakUnlock,
                           AngerPercent, AngerPercentTop)
                       : Trust.LerpFrom(false, RavenAbilities.WeakUnlock,
                           StepPercent, StepPercentTop)) *
                   GiftUp.Power(munin ? "anger" : "lightstep");
        }

        internal static string ReadyText(bool munin)
        {
            return RavenAbilities.ReadyMark(
                Left(Player.m_localPlayer, munin ? AngerKey : StepKey),
                Lang.T("готовий"));
        }

        internal static string Status(bool munin)
        {
            return Lang.F("−{0} сили{1} (є {2}) · {3}",
                Mathf.RoundToInt(Cost * GiftUp.CostMul(munin ? "anger" : "lightstep") *
                                 Satiety.CostMul(munin)),
                Satiety.CostNote(munin), Power.Current(munin),
                ReadyText(munin));
        }

        /// <summary>
        /// Deletes both stored cooldowns, so both abilities are ready again at once.
        /// </summary>
        internal static void ResetCooldown()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            p.m_customData.Remove(AngerKey);
            p.m_customData.Remove(StepKey);
        }

        private static bool Ready(Player p, bool munin, string key)
        {
            if (!Enabled || p == null || p != Player.m_localPlayer ||
                p.IsDead())
                return false;
            ItemDrop.ItemData green = Trust.Worn(munin);
            if (green == null || Trust.SettledLevel(green) < RavenAbilities.WeakUnlock) return false;
            if (Trust.Away(green) || Trust.Hostile(green) ||
                Left(p, key) > 0f || !Shoulder.Arrived(p, munin))
                return false;
            // Power must reach the cost rounded after both multipliers.
            if (Power.Current(munin) <
                Mathf.Round(Cost * GiftUp.CostMul(munin ? "anger" : "lightstep") *
                           Satiety.CostMul(munin)))
                return false;
            return true;
        }

        private static bool Begin(Player p, bool munin, string key,
            string tag, string fallback)
        {
            string gift = munin ? "anger" : "lightstep";
            // Power is spent first; if spending fails, no cooldown is set and nothing else
            // happens.
            if (!Power.Spend(p, munin, Cost * GiftUp.CostMul(gift))) return false;
            WorldTime.Set(p.m_customData, key,
                Mathf.Max(10f, Trust.Sooner(munin, Cooldown() * GiftUp.CooldownMul(gift))));
            if (!RavenSkills.PassiveSpeaks()) return true;
            Say(p, munin, tag, fallback);
            return true;
        }

        private static void Say(Player p, bool munin, string tag, string fallback)
        {
            // The fixed fallback line is used when no plugin is present or the composed line is
            // empty.
            string said = Plugin.Instance != null
                ? Plugin.Instance.ComposeTagged(p, munin, tag)
                : null;
            RavenSkills.SayFromShoulder(p, munin,
                string.IsNullOrEmpty(said) ? fallback : said);
        }

        /// <summary>
        /// Speaks and applies the effect directly, skipping Ready and Begin, so no power is spent
        /// and no cooldown is set.
        /// </summary>
        internal static void TestAnger(Player p)
        {
            if (p == null) return;
            Say(p, true, "anger", AngerLine);
            Anger(p);
        }

        internal static void TestStep(Player p)
        {
            if (p == null) return;
            Say(p, false, "lightstep", StepLine);
            Step(p);
        }

        private static string AngerLine
        {
            get { return Lang.T(AngerSrc); }
        }
        private static string StepLine
        {
            get { return Lang.T(StepSrc); }
        }

        /// <summary>
        /// True for half a second after the ApplyDamage prefix last stamped LastHit.
        /// </summary>
        internal static bool JustHit
        {
            get { return Time.time - LastHit < 0.5f; }
        }

        // бита рана — только настоящий удар от другого
        internal static bool IsBlow(HitData hit)
        {
            switch (hit.m_hitType)
            {
                case HitData.HitType.EnemyHit:
                case HitData.HitType.PlayerHit:
                case HitData.HitType.Impact:
                case HitData.HitType.Cart:
                case HitData.HitType.Tree:
                case HitData.HitType.Structural:
                case HitData.HitType.Turret:
                case HitData.HitType.Boat:
                case HitData.HitType.Stalagtite:
                case HitData.HitType.Catapult:
                case (HitData.HitType)24:
                    return true;
                case HitData.HitType.Undefined:
                    // An undefined hit type counts only when it carries an attacker; any type not
                    // listed does not count.
                    return hit.GetAttacker() != null;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Acts only when health actually fell shortly after a blow. Owe runs before the readiness
        /// check, so debt still builds while anger is active but its cooldown is running. Anger is
        /// then shared with others at the same percent and duration.
        /// </summary>
        internal static void Hurt(Character c, float before)
        {
            Player p = c as Player;
            if (p == null || c.GetHealth() >= before || !JustHit) return;
            Owe(p, before - c.GetHealth());
            if (!Ready(p, true, AngerKey)) return;
            if (!Begin(p, true, AngerKey, "anger", AngerLine)) return;
            Anger(p);
            Twists.ShareAnger(p, PercentOf(true), SecondsOf(true));
        }

        /// <summary>
        /// Applies anger passed on from another player with the given percent and duration. It
        /// reuses the same cached template as Anger, so both paths update one effect.
        /// </summary>
        internal static void AngerFrom(Player p, float pct, float seconds,
            string from)
        {
            SE_Stats e = RavenFx.Template(ref _anger, AngerName);
            e.m_name = Lang.W("Злість Муніна");
            e.m_tooltip = Lang.F("+{0}% шкоди", Mathf.RoundToInt(pct));
            e.m_icon = AbilityIcons.ForEffect("anger", true);
            e.m_ttl = seconds;
            e.m_modifyAttackSkill = Skills.SkillType.All;
            e.m_damageModifier = 1f + pct / 100f;
            p.GetSEMan().AddStatusEffect(e, true);
            p.Message(MessageHud.MessageType.TopLeft,
                Lang.F("Злість Муніна гравця {0} передалась і тобі: +{1}% шкоди",
                    from, Mathf.RoundToInt(pct)));
        }

        internal static bool AngerOn(Player p)
        {
            return p != null && p.GetSEMan().HaveStatusEffect(AngerHash);
        }

        // доля Злости — Мунін копит долг за каждый удар по тебе
        private static void Owe(Player p, float lost)
        {
            // Debt builds only while anger is active and its facet is on. The first blow of a new
            // debt shows a centred notice, and each blow moves _debtAt to now.
            if (lost <= 0f || !AngerOn(p) || !Facets.On("anger")) return;
            if (_debt <= 0f)
                RavenMsg.Center(p, Lang.T("Мунін рахує кожен удар по тобі"), 1);
            _debt += lost;
            _debtAt = Time.time;
        }

        private static void Pay(Player p)
        {
            if (_debt <= 0f) return;
            // The debt is dropped outright if the player is missing or dead, or anger has ended.
            if (p == null || p.IsDead() || !AngerOn(p))
            {
                _debt = 0f;
                return;
            }

            if (Time.time < _nextPay) return;
            // Pays once the debt reaches DebtTrigger of max health, or after DebtQuiet seconds
            // without a new blow. With 100 max health the threshold is 20. A debt of 12 waits 4
            // quiet seconds and then strikes for 18.
            if (_debt < p.GetMaxHealth() * DebtTrigger &&
                Time.time - _debtAt < DebtQuiet) return;
            // Attempts are throttled to one every half second. With no target, or a strike that
            // fails, the debt is kept and retried.
            _nextPay = Time.time + 0.5f;
            // The last attacker is preferred while it is alive and still valid prey; otherwise the
            // nearest character within 15 m is used.
            Character foe = LastFoe != null &&
                            !LastFoe.IsDead() && Strike.Prey(p, LastFoe)
                ? LastFoe
                : Mastery.Nearest(p, p.transform.position, 15f, null);
            if (foe == null) return;
            float blow = _debt * DebtShare;
            if (!RavenSkills.FreeStrike(p, true, foe, blow)) return;
            _debt = 0f;
            p.Message(MessageHud.MessageType.TopLeft,
                Lang.F("Кривавий борг: Мунін повертає {0} шкоди",
                    Mathf.RoundToInt(blow)));
            if (RavenSkills.PassiveSpeaks())
                Say(p, true, "anger_debt", Lang.T(DebtSrc));
        }

        private static void Anger(Player p)
        {
            SE_Stats e = RavenFx.Template(ref _anger, AngerName);
            // The percent and duration come from the trust-scaled values, and the message shows
            // the duration.
            float pct = PercentOf(true);
            e.m_name = Lang.W("Злість Муніна");
            e.m_tooltip = Lang.F("+{0}% шкоди", Mathf.RoundToInt(pct));
            e.m_icon = AbilityIcons.ForEffect("anger", true);
            e.m_ttl = SecondsOf(true);
            e.m_modifyAttackSkill = Skills.SkillType.All;
            e.m_damageModifier = 1f + pct / 100f;
            p.GetSEMan().AddStatusEffect(e, true);
            p.Message(MessageHud.MessageType.TopLeft,
                Lang.F("Злість Муніна: +{0}% шкоди, {1}",
                    Mathf.RoundToInt(pct),
                    RavenAbilities.Span(e.m_ttl)));
        }

        internal static void Tick(Player p)
        {
            // Debt payout is checked on every call, but the running check only every 2 seconds.
            Pay(p);
            if (Time.time < _nextStepCheck) return;
            _nextStepCheck = Time.time + 2f;
            // Runs only while the player is running and the stamina ability is ready. Any living,
            // untamed, hostile non-player within 25 m then cancels the trigger for this check.
            if (p == null || !p.IsRunning() || !Ready(p, false, StepKey)) return;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() ||
                    c.IsTamed() || !BaseAI.IsEnemy(p, c)) continue;
                if (Vector3.Distance(c.transform.position,
                        p.transform.position) < 25f) return;
            }
            if (!Begin(p, false, StepKey, "lightstep", StepLine)) return;
            Step(p);
        }

        private static void Step(Player p)
        {
            SE_Stats e = RavenFx.Template(ref _step, StepName);
            float pct = PercentOf(false);
            e.m_name = Lang.W("Легкий крок");
            e.m_tooltip = Lang.F("+{0}% до відновлення витривалості",
                Mathf.RoundToInt(pct));
            e.m_icon = AbilityIcons.ForEffect("lightstep", false);
            e.m_ttl = SecondsOf(false);
            e.m_staminaRegenMultiplier = 1f + pct / 100f;
            // With the lightstep facet on, the run stamina drain modifier is also set to -0.15.
            e.m_runStaminaDrainModifier = Facets.On("lightstep") ? -0.15f : 0f;
            p.GetSEMan().AddStatusEffect(e, true);
            p.Message(MessageHud.MessageType.TopLeft,
                Lang.F("Легкий крок: витривалість відновлюється на {0}% швидше, {1}",
                    Mathf.RoundToInt(pct),
                    RavenAbilities.Span(e.m_ttl)));
        }

    }
}
