using UnityEngine;

namespace WeldaVex
{
    // Healing: refills health to full over the buff's lifetime, with mead's own drinking effects, and a second
    // start mid-pour simply reapplies the same SE_Stats.
    class RavenHeal : SE_Stats
    {
        internal const string EffectName = "RavenWatch_Heal";
        /// <summary>
        /// The stable hash matches the one the game uses to look effects up by name.
        /// </summary>
        internal static readonly int Hash = StringExtensionMethods.GetStableHashCode(EffectName);

        // How long the pour lasts by default.
        internal static float Seconds = 10f;
        // Stretch for the mead effects played on the drinker.
        internal static float SoundStretch = 1.5f;

        const float Interval = 0.5f;   // the interval the whole pour runs on
        const string LookLike = "MeadHealthMedium";
        float _nextTick;
        static RavenHeal _template;

        internal static void Start(Player p) { Start(p, -1f); }
        // `seconds` of pouring; zero or negative works the duration out from Seconds and the current modifiers,
        // and only then are friends healed too.
        internal static void Start(Player p, float seconds)
        {
            RavenHeal template = RavenFx.Template<RavenHeal>(ref _template, EffectName);
            template.m_name = Lang.W("Зцілення Муніна");
            template.m_icon = AbilityIcons.ForEffect("heal", true);
            // The divisors are multipliers, so larger ones make a shorter pour; for example 10 /
            // (1.25 × 1 × 1) = 8 s, never below 1 s.
            float drink = seconds > 0f ? seconds : Mathf.Max(1f, Seconds / Trust.Mul(true, 0.05f) / GearFx.GuardMul(true) / GiftUp.Power("heal"));
            template.m_ttl = drink;
            template.m_tooltip = Lang.F("Відновлює здоров'я до повного за {0} с", Mathf.RoundToInt(template.m_ttl));
            // Cleared so that Look alone plays the visuals, once each start.
            template.m_startEffects = new EffectList();
            p.GetSEMan().AddStatusEffect(template, true);
            Look(p);
            // Only a default start spreads to friends, which keeps their healing from starting
            // another round.
            if (seconds <= 0f) Facets.HealFriends(p, template.m_ttl);
        }

        override public void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            Character c = m_character;
            // Only the local player's copy heals; other clients run their own players.
            if (c == null || c != Player.m_localPlayer || c.IsDead()) return;
            // A restart sets the effect's time back to zero, so a gate further ahead than one interval is from the earlier round.
            if (_nextTick - m_time > Interval) _nextTick = m_time;
            if (m_time < _nextTick) return;
            // Ticks run every 0.5 s of the effect's time, not once per frame.
            _nextTick = m_time + Interval;
            float gap = c.GetMaxHealth() - c.GetHealth();
            if (gap <= 0.01f) return;
            // Make up the CURRENT max over what's left of the pour — so max that rose mid-pour is wanted too.
            float left = Mathf.Max(0.5f, m_ttl - m_time);
            // For example, 100 missing with 10 s left heals 100 × 0.5 / 10 = 5 this tick.
            float heal = Mathf.Min(gap, gap * Mathf.Min(1f, Interval / left));
            if (heal > 0.01f) c.Heal(heal, true);
        }

        // Mead's own effect data, played anchored to the drinker.
        static void Look(Player p)
        {
            try
            {
                EffectList mead = MeadEffects();
                if (mead == null || p == null) return;
                GameObject[] owned = RavenFx.Own(mead, p.transform.position, p.transform.rotation, p.transform, 1f, -1);
                // Only the sound-bearing objects that RavenFx returns are stretched; a null result
                // skips the step.
                if (owned != null) foreach (GameObject o in owned) RavenFx.Stretch(o, SoundStretch);
            }
            catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Heal look failed: " + e.Message); }
        }

        // The start effects of the mead item's consume effect, or null when the item is not found.
        static EffectList MeadEffects()
        {
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(LookLike) : null;
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            StatusEffect cons = drop != null ? drop.m_itemData.m_shared.m_consumeStatusEffect : null;
            return cons != null ? cons.m_startEffects : null;
        }
    }
}
