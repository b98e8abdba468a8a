/*
 * Triggers Munin's blood fury when the local player's health falls below a fraction of its
 * maximum. It fires only if the strong raven is worn, settled at the unlock level, on the shoulder
 * and off cooldown, and its power cost can be paid. A trigger spends power, saves the cooldown end
 * in the player's custom data and applies a timed stats effect with damage and attack-skill
 * modifiers. It also sends Spawn's visuals through RavenFx.Broadcast, which Register pairs with
 * RpcFx. Test fires the same effect without cost, cooldown or the BloodForBlood twist.
 */
using UnityEngine;

namespace WeldaVex
{
    internal static class BloodFury
    {
        internal static bool Enabled = true;
        internal static float Cost = 50f, CooldownMinutes = 30f, CooldownMinutesTop = 10f, Seconds = 15f, SecondsTop = 25f;
        internal static float Threshold = 0.3f;                                  // частка від макс. HP
        internal static float DamagePercent = 30f, DamagePercentTop = 50f;      // +% шкоди
        internal static float SpeedPercent = 20f, SpeedPercentTop = 30f;        // +% швидкости атаки

        internal const string EffectName = "RavenWatch_BloodFury";
        internal const string RpcFx = "RavenWatch_BloodFuryFx";
        private const string TimeKey = "RavenWatch_bloodFury";
        /// <summary>
        /// Stable hash of EffectName, used by On to find the active effect.
        /// </summary>
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);
        private static SE_Stats _template;
        /// <summary>
        /// Blocks a nested Check while a trigger is in progress. The finally block always clears
        /// it.
        /// </summary>
        private static bool _busy;

        internal static float DamageNow() { return Trust.LerpFrom(true, RavenAbilities.StrongUnlock, DamagePercent, DamagePercentTop); }

        internal static float SpeedNow() { return Trust.LerpFrom(true, RavenAbilities.StrongUnlock, SpeedPercent, SpeedPercentTop); }

        private static float Left(Player p) { return p ? WorldTime.Left(p.m_customData, TimeKey) : 0f; }

        internal static float Cooldown() { return Trust.RoundTime(Trust.LerpFrom(true, RavenAbilities.StrongUnlock, CooldownMinutes, CooldownMinutesTop) * 60f); }

        internal static float Duration()
        {
            // Rounds to the nearest whole second by adding 0.5 and flooring, so 15 × 1.1 × 1 =
            // 16.5 becomes 17.
            return Mathf.Floor(Trust.LerpFrom(true, RavenAbilities.StrongUnlock, Seconds, SecondsTop) * GearFx.FuryMul() * GiftUp.Power("bloodfury") + 0.5f);
        }

        internal static void ResetCooldown()
        {
            Player p = Player.m_localPlayer;
            if (p) p.m_customData.Remove(TimeKey);
        }

        internal static string ReadyText() { float left = Left(Player.m_localPlayer); return RavenAbilities.ReadyMark(left, Lang.T("готовий")); }

        internal static string Status()
        {
            return Lang.F("−{0} сили{1} (є {2}) · {3}", Mathf.RoundToInt(Cost * GiftUp.CostMul("bloodfury") * Satiety.CostMul(true)), Satiety.CostNote(true), Power.Current(true), ReadyText());
        }

        internal static bool On(Character c)
        { return c && c == Player.m_localPlayer && c.GetSEMan().HaveStatusEffect(Hash); }

        internal static void Check(Character c)
        {
            if (!Enabled || _busy || !c || c != Player.m_localPlayer || c.IsDead()) return;
            float hp = c.GetHealth();
            // Fires only when 0 < hp < max × Threshold and the effect is not already active. With
            // 200 max HP and Threshold 0.3, the cutoff is 60.
            if (hp <= 0f || hp >= c.GetMaxHealth() * Threshold || On(c)) return;

            Player p = (Player)c;
            ItemDrop.ItemData staff, item;
            RavenItem.Worn(p, out staff, out item);
            if (item == null || Trust.Away(item) || Trust.Hostile(item) || Trust.SettledLevel(item) < RavenAbilities.StrongUnlock || Left(p) > 0f || !Shoulder.Arrived(p, true)) return;

            _busy = true;
            try
            {
                // If power cannot be paid, nothing else happens, and no cooldown is stored.
                if (!Power.Spend(p, true, Cost * GiftUp.CostMul("bloodfury"))) return;
                // The stored cooldown is never shorter than 10 seconds, whatever the multipliers
                // give.
                WorldTime.Set(p.m_customData, TimeKey, Mathf.Max(10f, Cooldown() * GiftUp.CooldownMul("bloodfury")));
                Fire(p, test: false);
                Nicks.OnFury(p);
            }
            catch (System.Exception e) { if (Plugin.Instance) Plugin.Instance.Log("Blood fury failed: " + e.Message); }
            finally { _busy = false; }
        }

        private static void Fire(Player p, bool test)
        {
            Start(p);
            RavenFx.Broadcast(RpcFx, p, Spawn);
            if (!test) Twists.BloodForBlood(p);
            if (test || RavenSkills.PassiveSpeaks())
            {
                string tag = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "bloodfury") : null;
                RavenSkills.SayFromShoulder(p, true, string.IsNullOrEmpty(tag) ? Lang.T("КРОВ! ТЕПЕР ВОНИ ЗДОХНУТЬ!") : tag);
            }
            RavenMsg.Center(p, Lang.F("Кривава лють Муніна!\nРви їх {0}!", RavenAbilities.Span(Duration())), 1);
        }

        internal static void Test(Player p)
        {
            if (p && !p.IsDead()) Fire(p, test: true);
        }

        private static void Start(Player p)
        {
            // The shared template is rewritten on each start, so its texts, icon and numbers
            // follow the current values.
            SE_Stats stats = RavenFx.Template<SE_Stats>(ref _template, EffectName);
            stats.m_name = Lang.W("Кривава лють");
            stats.m_tooltip = Lang.F("+{0}% шкоди, +{1}% до швидкості атаки", Mathf.RoundToInt(DamageNow()), Mathf.RoundToInt(SpeedNow()));
            stats.m_icon = AbilityIcons.ForEffect("bloodfury", strong: true);
            // The effect lasts at least one second even if Duration rounds to zero.
            stats.m_ttl = Mathf.Max(1f, Duration());
            stats.m_modifyAttackSkill = Skills.SkillType.All;
            // Turns a percent bonus into a multiplier, so 30 gives 1.3. A negative value counts as
            // 0.
            stats.m_damageModifier = 1f + Mathf.Max(0f, DamageNow()) / 100f;
            p.GetSEMan().AddStatusEffect(stats, resetTime: true);
        }

        internal static void Register() { RavenFx.Register(RpcFx, Spawn); }

        private static void Spawn(Player p)
        {
            try
            {
                Vector3 at = p.transform.position + Vector3.up * 1.2f;
                LastChance.Flash(p, at, new Color(1f, 0.15f, 0.1f));
                LastChance.Ring(at, new Color(0.75f, 0.05f, 0.05f, 1f), new Color(0.3f, 0.02f, 0.02f, 1f));
                ScreamFx.Caw(p, true, 0.6f, 1f);
            }
            catch (System.Exception e) { if (Plugin.Instance) Plugin.Instance.Log("Blood fury effect failed: " + e.Message); }
        }
    }
}
