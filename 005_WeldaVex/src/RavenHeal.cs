/*
 * Munin's heal runs as a status effect on the player. Start fills a reused template with its name,
 * tooltip, icon and lifetime, adds it to the player, and then plays the medium healing mead's
 * start effects drawn out longer. While it lasts, UpdateStatusEffect heals every half second,
 * spreading the missing health over the time left so health reaches full by the end.
 */
using System;
using UnityEngine;

namespace WeldaVex {
  // Munin's heal: over a few seconds the player's health is topped up to full, with
  // the look and sound of a medium healing mead, drawn out longer.
  internal class RavenHeal : SE_Stats {
    internal const string EffectName = "RavenWatch_Heal";
    internal static readonly int Hash = EffectName.GetStableHashCode();
    internal static float Seconds = 10f;
    internal static float SoundStretch = 1.5f;

    private const float Interval = 0.5f;
    private const string LookLike = "MeadHealthMedium";

    private float _nextTick;
    private static RavenHeal _template;

    internal static void Start(Player p) {
      var heal = RavenFx.Template<RavenHeal>(ref _template, EffectName);
      heal.m_name = "Зцілення Муніна";
      heal.m_tooltip = "Відновлює здоров'я до повного за " + Mathf.RoundToInt(Seconds) + " с";
      heal.m_icon = AbilityIcons.ForEffect("heal", true);
      // The lifetime is Seconds divided by the trust and guard multipliers, with a floor of one
      // second. With Seconds 10 and multipliers of 2 and 1.25, it lasts 4 s.
      heal.m_ttl = Mathf.Max(1f, Seconds / Trust.Mul(true, 0.05f) / GearFx.GuardMul(true));
      // The effect plays no start effects of its own; the visible look comes from Look.
      heal.m_startEffects = new EffectList();
      p.GetSEMan().AddStatusEffect(heal, true, 0, 0f, 0);
      Look(p);
    }

    // Every Interval, heals the share of the missing health that the remaining time calls for.
    public override void UpdateStatusEffect(float dt) {
      base.UpdateStatusEffect(dt);
      Character c = m_character;
      if (c == null || c != Player.m_localPlayer || c.IsDead()) return;
      // Each tick sets _nextTick to m_time + Interval. A larger value can only be left over from
      // an earlier run, so it is cleared and ticking resumes at once.
      if (_nextTick > m_time + Interval) _nextTick = 0f;
      if (m_time < _nextTick) return;
      _nextTick = m_time + Interval;
      float missing = c.GetMaxHealth() - c.GetHealth();
      if (missing <= 0.01f) return;
      // Left time has a floor of one interval, so the last tick heals everything still missing.
      // Example: ttl 10, m_time 6, missing 40 gives left 4 and a heal of 40 × 0.5 / 4 = 5.
      float left = Mathf.Max(Interval, m_ttl - m_time);
      float amount = Mathf.Min(missing, missing * Mathf.Min(1f, Interval / left));
      if (amount > 0.01f) c.Heal(amount, true);
    }

    private static void Look(Player p) {
      try {
        EffectList fx = MeadEffects();
        if (fx == null || p == null) return;
        // The effects are parented to the player's transform so they follow the player.
        var made = fx.Create(p.transform.position, p.transform.rotation, p.transform, 1f, -1, default(ZDOID));
        if (made != null)
          foreach (var go in made) RavenFx.Stretch(go, SoundStretch);
      } catch (Exception e) {
        // Look runs after the effect is added, so a failure here only loses the visuals, not the
        // heal.
        if (Plugin.Instance != null) Plugin.Instance.Log("Heal look failed: " + e.Message);
      }
    }

    /// <summary>
    /// Goes from the mead prefab to its ItemDrop and then to its consume effect. If any link is
    /// missing it returns null, and Look shows nothing.
    /// </summary>
    private static EffectList MeadEffects() {
      GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(LookLike) : null;
      ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      StatusEffect se = drop != null ? drop.m_itemData.m_shared.m_consumeStatusEffect : null;
      if (se == null) return null;
      return se.m_startEffects;
    }
  }
}
