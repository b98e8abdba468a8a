/*
 * Runs two passive raven buffs for the local player: anger (munin true), triggered when health
 * drops right after a real blow, and light step (munin false), triggered while running with no
 * enemy near. Both pass the same gate in Ready, then Begin spends power, stores a cooldown end
 * under the player's custom data and may speak, and only then is the status effect built and
 * applied. LastHit is shared with the ApplyDamage prefix, which stamps it; _nextStepCheck
 * throttles Tick; _anger and _step hold reused effect templates.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class WeakPassive
    {
        internal const string AngerName = "RavenWatch_Anger";
        internal const string StepName = "RavenWatch_LightStep";
        const string AngerKey = "RavenWatch_angerAt";
        const string StepKey = "RavenWatch_stepAt";
        static SE_Stats _anger, _step;
        static float _nextStepCheck;

        /// <summary>
        /// A null player yields 0 remaining seconds instead of reading custom data.
        /// </summary>
        static float Left(Player p, string key)
            => p != null ? WorldTime.Left(p.m_customData, key) : 0f;

        internal static float Cooldown() => CooldownMinutes * 60f;
        internal static float CooldownOf(bool munin) => Trust.Sooner(munin, Cooldown());
        /// <summary>
        /// The 1-second floor applies before the facet doubling, so an enabled anger facet gives at
        /// least 2 seconds.
        /// </summary>
        internal static float SecondsOf(bool munin)
            => Mathf.Max(1f, Seconds * Trust.Mul(munin, 0.05f)) * (munin && Facets.On("anger") ? 2f : 1f);
        /// <summary>
        /// With the default 10 percent, the result is 10 times the trust and gift multipliers.
        /// </summary>
        internal static float PercentOf(bool munin)
            => (munin ? AngerPercent : StepPercent) * Trust.Mul(munin, 0.05f) * GiftUp.Power(munin ? "anger" : "lightstep");
        internal static string ReadyText(bool munin)
            => RavenAbilities.ReadyMark(Left(Player.m_localPlayer, munin ? AngerKey : StepKey), Lang.T("готовий"));

        /// <summary>
        /// The displayed cost is rounded the same way Ready rounds it, so the number shown matches
        /// the threshold checked.
        /// </summary>
        internal static string Status(bool munin)
            => Lang.F("−{0} сили{1} (є {2}) · {3}",
                Mathf.RoundToInt(Cost * GiftUp.CostMul(munin ? "anger" : "lightstep") * Satiety.CostMul(munin)),
                Satiety.CostNote(munin),
                Power.Current(munin), ReadyText(munin));

        /// <summary>
        /// Clears both stored cooldowns at once; does nothing without a local player.
        /// </summary>
        internal static void ResetCooldown()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            p.m_customData.Remove(AngerKey);
            p.m_customData.Remove(StepKey);
        }

        /// <summary>
        /// Cheap checks come first. The power check compares against the rounded cost including the
        /// satiety multiplier, so for example a cost of 10 with all multipliers at 1 needs at least
        /// 10 power.
        /// </summary>
        static bool Ready(Player p, bool munin, string key)
        {
            if (!Enabled || p == null || p != Player.m_localPlayer || p.IsDead()) return false;
            ItemDrop.ItemData raven = Trust.Worn(munin);
            if (raven == null || Trust.SettledLevel(raven) < RavenAbilities.WeakUnlock || Trust.Away(raven)
                || Left(p, key) > 0f || !Shoulder.Arrived(p, munin)) return false;
            if (Power.Current(munin) < Mathf.Round(Cost * GiftUp.CostMul(munin ? "anger" : "lightstep") * Satiety.CostMul(munin))) return false;
            return true;
        }
        /// <summary>
        /// Power is spent before the cooldown is written, so a failed spend leaves the cooldown
        /// untouched. The stored cooldown never goes below 10 seconds; with the default 30 minutes
        /// the base is 1800 seconds before multipliers. Returns true even when the raven stays
        /// silent.
        /// </summary>
        static bool Begin(Player p, bool munin, string key, string tag, string fallback)
        {
            string effect = munin ? "anger" : "lightstep";
            if (!Power.Spend(p, munin, Cost * GiftUp.CostMul(effect))) return false;
            WorldTime.Set(p.m_customData, key,
                Mathf.Max(10f, Trust.Sooner(munin, Cooldown() * GiftUp.CooldownMul(effect))));
            if (!RavenSkills.PassiveSpeaks()) return true;
            Say(p, munin, tag, fallback);
            return true;
        }
        /// <summary>
        /// Falls back to the fixed line when there is no plugin instance or the composed line is
        /// null or empty.
        /// </summary>
        static void Say(Player p, bool munin, string tag, string fallback)
        {
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, tag) : null;
            RavenSkills.SayFromShoulder(p, munin, string.IsNullOrEmpty(line) ? fallback : line);
        }
        /// <summary>
        /// Skips Ready and Begin, so no power is spent and no cooldown is set.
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

        /// <summary>
        /// Cooldown() converts CooldownMinutes to seconds: 30 becomes 1800.
        /// </summary>
        internal static float Cost = 10f, CooldownMinutes = 30f, Seconds = 300f, AngerPercent = 10f, StepPercent = 10f;
        internal static bool Enabled = true;
        static string AngerLine => Lang.T(AngerSrc);
        static readonly string AngerSrc = Lang.K("Ах ти ж падло! Тепер я злий. Бий їх!");
        static string StepLine => Lang.T(StepSrc);
        static readonly string StepSrc = Lang.K("Дихай рівно, я підкажу ритм. Ноги втомлюватимуться менше.");
        /// <summary>
        /// Starting at -10 keeps JustHit false until the first real blow is stamped.
        /// </summary>
        internal static float LastHit = -10f;
        internal static bool JustHit => Time.time - LastHit < 0.5f;

        /// <summary>
        /// Undefined hits count only when an attacker is present; every type not listed is
        /// rejected.
        /// </summary>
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
                    return hit.GetAttacker() != null;
                default:
                    return false;
            }
        }

        internal static void Hurt(Character c, float before)
        {
            Player p = c as Player;
            // Requires health below the supplied pre-damage value and a blow stamped within the
            // last 0.5 seconds, so health loss without a recent blow does not trigger anger.
            if (p == null || c.GetHealth() >= before || !JustHit || !Ready(p, true, AngerKey)) return;
            if (!Begin(p, true, AngerKey, "anger", AngerLine)) return;
            Anger(p);
        }
        static void Anger(Player p)
        {
            SE_Stats s = RavenFx.Template(ref _anger, AngerName);
            float pct = PercentOf(true);
            s.m_name = Lang.W("Злість Муніна");
            s.m_tooltip = Lang.F("+{0}% шкоди", Mathf.RoundToInt(pct));
            s.m_icon = AbilityIcons.ForEffect("anger", true);
            s.m_ttl = SecondsOf(true);
            s.m_modifyAttackSkill = Skills.SkillType.All;
            // A 10 percent bonus gives a modifier of 1.1.
            s.m_damageModifier = 1f + pct / 100f;
            p.GetSEMan().AddStatusEffect(s, true);
            p.Message(MessageHud.MessageType.TopLeft,
                Lang.F("Злість Муніна: +{0}% шкоди, {1}", Mathf.RoundToInt(pct), RavenAbilities.Span(s.m_ttl)));
        }

        internal static void Tick(Player p)
        {
            // The timer advances before the player checks, so a null or non-running player still
            // waits another 2 seconds.
            if (Time.time < _nextStepCheck) return;
            _nextStepCheck = Time.time + 2f;
            if (p == null || !p.IsRunning() || !Ready(p, false, StepKey)) return;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Only living, untamed non-players hostile to the player are considered.
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || !BaseAI.IsEnemy(p, c)) continue;
                // One such enemy within 25 units ends this check entirely without granting the
                // buff.
                if (Vector3.Distance(c.transform.position, p.transform.position) < 25f) return;
            }
            if (!Begin(p, false, StepKey, "lightstep", StepLine)) return;
            Step(p);
        }
        static void Step(Player p)
        {
            SE_Stats s = RavenFx.Template(ref _step, StepName);
            float pct = PercentOf(false);
            s.m_name = Lang.W("Легкий крок");
            s.m_tooltip = Lang.F("+{0}% до відновлення витривалості", Mathf.RoundToInt(pct));
            s.m_icon = AbilityIcons.ForEffect("lightstep", false);
            s.m_ttl = SecondsOf(false);
            s.m_staminaRegenMultiplier = 1f + pct / 100f;
            // Running drain is reduced by 0.15 only when the lightstep facet is on; otherwise it
            // is 0.
            s.m_runStaminaDrainModifier = Facets.On("lightstep") ? -0.15f : 0f;
            p.GetSEMan().AddStatusEffect(s, true);
            p.Message(MessageHud.MessageType.TopLeft,
                Lang.F("Легкий крок: витривалість відновлюється на {0}% швидше, {1}",
                    Mathf.RoundToInt(pct), RavenAbilities.Span(s.m_ttl)));
        }
    }
}
