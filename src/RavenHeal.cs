/*
 * Gives the local player a status effect that heals toward full health over its lifetime, with a
 * mead's drink effects as its look and sound. Start fills a cached template's name, icon, duration
 * and tooltip, adds it to the player, plays the look, and for a real cast also heals friends;
 * UpdateStatusEffect then doses health every half second.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>Heal status: restores health to full over its duration in half-second ticks.</summary>
    internal class RavenHeal : SE_Stats
    {
        internal const string EffectName = "RavenWatch_Heal";
        internal static readonly int Hash = EffectName.GetStableHashCode();
        internal static float Seconds = 10;
        internal static float SoundStretch = 1.5f;
        private const float Interval = 0.5f;
        private const string LookLike = "MeadHealthMedium"; // the mead whose drink effects are played
        private float _nextTick;
        private static RavenHeal _template;

        internal static void Start(Player p)
        {
            Start(p, -1f);
        }

        internal static void Start(Player p, float seconds)
        {
            RavenHeal heal = RavenFx.Template(ref _template, EffectName);
            heal.m_name = Lang.W("Зцілення Муніна");
            heal.m_icon = AbilityIcons.ForEffect("heal", true);
            heal.m_ttl = seconds > 0
                ? seconds
                : Mathf.Max(1f, Seconds / Trust.Mul(true, 0.05f) / GearFx.GuardMul(true) / GiftUp.Power("heal"));
            heal.m_tooltip = Lang.F("Відновлює здоров'я до повного за {0} с", Mathf.RoundToInt(heal.m_ttl));
            // An empty start list keeps the status effect itself silent, since Look plays the
            // mead's effects instead.
            heal.m_startEffects = new EffectList();
            p.GetSEMan().AddStatusEffect(heal, true);
            Look(p);
            // only a real cast heals friends too; a playback (seconds given) is not a cast
            if (seconds <= 0f)
                Facets.HealFriends(p, heal.m_ttl);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            Character c = m_character;
            // Only the local player's copy heals; on any other character this runs without effect.
            if (c == null || c != Player.m_localPlayer || c.IsDead())
                return;
            // A recast restarts the effect time, so the next tick follows it back.
            if (_nextTick > m_time + Interval)
                _nextTick = m_time;
            if (m_time < _nextTick)
                return;
            _nextTick = m_time + Interval;

            float need = c.GetMaxHealth() - c.GetHealth();
            if (need <= 0.01f)
            {
                // This branch runs on every tick while health stays full, so the stamina is added
                // each half second.
                if (Facets.On("heal"))
                    ((Player)c).AddStamina(((Player)c).GetMaxStamina() * Twists.HealBreath); // a deep breath once health is full
                return;
            }
            float left = Mathf.Max(0.5f, m_ttl - m_time);
            // Spreads the missing health over the ticks left: ttl 10, time 0, need 100 gives dose
            // 5; at time 9.5 left is 0.5, so the whole remainder is healed, as on any tick past
            // ttl.
            float dose = Mathf.Min(need, need * Mathf.Min(1f, Interval / left));
            if (dose > 0.01f)
                c.Heal(dose, true);
        }

        private static void Look(Player p)
        {
            // the mead's own drink effects, played on the player with the sound stretched
            try
            {
                EffectList eff = MeadEffects();
                if (eff == null || p == null)
                    return;
                GameObject[] played = RavenFx.Own(eff, p.transform.position, p.transform.rotation, p.transform, 1f);
                if (played != null)
                    foreach (GameObject g in played)
                        RavenFx.Stretch(g, SoundStretch);
            }
            catch (System.Exception ex)
            {
                // A failed look is only logged; the heal itself is already applied.
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Heal look failed: " + ex.Message);
            }
        }

        private static EffectList MeadEffects()
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(LookLike) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            StatusEffect se = item != null ? item.m_itemData.m_shared.m_consumeStatusEffect : null;
            // Any missing link yields null, and Look then plays nothing.
            return se != null ? se.m_startEffects : null;
        }
    }
}
