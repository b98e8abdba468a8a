using UnityEngine;

namespace WeldaVex
{
    // A timed status effect on the player: faster movement, and running costs
    // less stamina.
    internal static class Wings
    {
        internal const string EffectName = "RavenWatch_Wings";
        internal static readonly int Hash =
            EffectName.GetStableHashCode();

        // Shortest duration, in seconds.
        internal static float Seconds = 20f;
        // Longest duration, in seconds.
        internal static float SecondsTop = 40f;
        // Movement speed bonus, in percent.
        internal static float SpeedPercent = 50f;
        // How much less running costs, in percent.
        internal static float RunStaminaPercent = 30f;

        private static SE_Stats _template;

        // The effect's length in whole seconds (.5 rounds up), between Seconds and
        // SecondsTop.
        internal static float Duration()
        {
            // Rounds half up: a lerp result of 27.5 gives 28, 27.4 gives 27.
            return Mathf.Floor(Trust.Lerp(true, Seconds, SecondsTop) + 0.5f);
        }

        internal static void Start(Player p)
        {
            // The template is built once and reused; every start overwrites its fields, so the
            // current settings always apply.
            SE_Stats e = RavenFx.Template(ref _template, EffectName);
            e.m_name = "Попутний вітер";
            e.m_tooltip = "+" + Mathf.RoundToInt(SpeedPercent) + "% до швидкості руху, біг коштує на " +
                          Mathf.RoundToInt(RunStaminaPercent) + "% менше витривалості";
            e.m_icon = AbilityIcons.ForEffect("wings", true);
            // At least one second, so a zero or negative setting still gives a visible effect.
            e.m_ttl = Mathf.Max(1f, Duration());
            e.m_speedModifier = Mathf.Max(0f, SpeedPercent) / 100f * Trust.Mul(true, 0.05f);
            // Negative modifier means less drain; clamped so the cost never goes below zero or
            // rises.
            e.m_runStaminaDrainModifier = -Mathf.Clamp(RunStaminaPercent, 0f, 100f) / 100f;
            p.GetSEMan().AddStatusEffect(e, true);
        }
    }
}
