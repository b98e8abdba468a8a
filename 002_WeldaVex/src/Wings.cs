using UnityEngine;

namespace WeldaVex;

/// <summary>Tailwind buff granted with the Raven's flight: a timed bonus to movement speed and a reduced stamina
/// cost for running. Duration comes from the "wings" gift power and the trust-scaled range of
/// <see cref="Seconds"/> to <see cref="SecondsTop"/>.</summary>
internal static class Wings
{
    private static SE_Stats _template;
    internal const string EffectName = "RavenWatch_Wings";
    internal static readonly int Hash = EffectName.GetStableHashCode();

    internal static float Seconds = 20f, SecondsTop = 40f, SpeedPercent = 50f, RunStaminaPercent = 30f;

    internal static float Duration()
    {
        // Trust.Lerp picks a length between Seconds and SecondsTop, which the "wings" gift power
        // then scales.
        float seconds = Trust.Lerp(true, Seconds, SecondsTop) * GiftUp.Power("wings");
        // Rounds half up to whole seconds, so 27.5 becomes 28 and 27.4 becomes 27.
        return Mathf.Floor(seconds + 0.5f);
    }

    /// <summary>
    /// A negative SpeedPercent is clamped to zero before the trust multiplier is applied.
    /// </summary>
    internal static float SpeedNow() => Mathf.Max(0f, SpeedPercent) * Trust.Mul(true, 0.05f);

    internal static void Start(Player p)
    {
        var slab = RavenFx.Template(ref _template, EffectName);
        slab.m_name = Lang.W("Попутний вітер");
        slab.m_tooltip = Lang.F("+{0}% до швидкості руху, біг коштує на {1}% менше витривалості", Mathf.RoundToInt(SpeedNow()), Mathf.RoundToInt(RunStaminaPercent));
        slab.m_icon = WeldaVex.AbilityIcons.ForEffect("wings", true);
        // The buff lasts at least one second even when the gift power brings Duration down to
        // zero.
        slab.m_ttl = Mathf.Max(1f, Duration());
        slab.m_speedModifier = SpeedNow() / 100f;
        // Negative, so running drains less stamina. With 30 percent this is -0.3, and the clamp
        // keeps the cut between zero and all of the cost.
        slab.m_runStaminaDrainModifier = -Mathf.Clamp(RunStaminaPercent, 0f, 100f) / 100f;
        p.GetSEMan().AddStatusEffect(slab, true);
    }
}
