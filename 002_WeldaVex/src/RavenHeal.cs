using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal class RavenHeal : SE_Stats
    {
        internal const string EffectName = "RavenWatch_Heal";
        /// <summary>
        /// GetStableHashCode is the game's stable hash, so this id matches across sessions and
        /// machines.
        /// </summary>
        internal static readonly int Hash = EffectName.GetStableHashCode();

        // Base heal duration in seconds, shortened by trust, gear and gifts.
        internal static float Seconds = 10f;

        // Time stretch applied to the borrowed mead effects.
        internal static float SoundStretch = 1.5f;

        /// <summary>
        /// Heals in half-second steps, not every frame.
        /// </summary>
        private const float Interval = 0.5f;    // heal tick, s

        // The item whose consume effects are borrowed for the look.
        private const string LookLike = "MeadHealthMedium";
        private static RavenHeal _template;

        private float _nextTick;

        internal static void Start(Player p) { Start(p, -1f); }

        // A positive duration is used as given and does not heal friends.
        internal static void Start(Player p, float seconds)
        {
            // One shared template is reused, so every start overwrites its name, icon, duration
            // and tooltip.
            var se = RavenFx.Template<RavenHeal>(ref _template, EffectName);
            se.m_name = Lang.W("Зцілення Муніна");
            se.m_icon = AbilityIcons.ForEffect("heal", true);
            // Default duration divides by trust, gear and gift multipliers, floored at 1 s; e.g.
            // 10 / 1.25 / 1 / 2 = 4 s.
            se.m_ttl = seconds > 0 ? seconds
                : Mathf.Max(1f, Seconds / Trust.Mul(true, 0.05f) / GearFx.GuardMul(true) / GiftUp.Power("heal"));
            se.m_tooltip = Lang.F("Відновлює здоров'я до повного за {0} с", Mathf.RoundToInt(se.m_ttl));
            se.m_startEffects = new EffectList();

            p.GetSEMan().AddStatusEffect(se, true);
            Look(p);
            // Only the default call spreads the heal to friends; a caller passing its own duration
            // does not.
            if (seconds <= 0f) Facets.HealFriends(p, se.m_ttl);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            var c = m_character;
            // Heals only the local player; other clients' copies do nothing.
            if (c == null || c != Player.m_localPlayer || c.IsDead()) return;
            // A restart sets the effect's time back to zero, so a tick gate left from the earlier round follows it back.
            if (_nextTick > m_time + Interval) _nextTick = m_time;
            if (m_time < _nextTick) return;
            _nextTick = m_time + Interval;

            float missing = c.GetMaxHealth() - c.GetHealth();
            if (missing <= 0.01f) return;

            // Each tick heals the share of the missing health that fills it by the end.
            float remaining = Mathf.Max(0.5f, m_ttl - m_time);
            // Heals missing × 0.5 / remaining, so with 4 s left and 100 missing a tick gives 12.5;
            // under 0.5 s left it fills the rest.
            float put = Mathf.Min(missing, missing * Mathf.Min(1f, 0.5f / remaining));
            if (put > 0.01f) c.Heal(put);
        }

        // Plays the mead's start effects on the player, stretched.
        private static void Look(Player p)
        {
            try
            {
                var fx = MeadEffects();
                // Without the item in the object database, or without its consume effect, no
                // effect plays.
                if (fx == null || p == null) return;
                var roots = fx.Create(p.transform.position, p.transform.rotation, p.transform);
                if (roots != null) foreach (var r in roots) RavenFx.Stretch(r, SoundStretch);
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Heal look failed: " + e.Message); }
        }

        private static EffectList MeadEffects()
        {
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(LookLike) : null;
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            var se = drop != null ? drop.m_itemData.m_shared.m_consumeStatusEffect : null;
            return se != null ? se.m_startEffects : null;
        }
    }
}
