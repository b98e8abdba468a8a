using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace WeldaVex;

// When Path of Valheim's run drain tunable is present, the extra run stamina drain it adds for
// speed bonuses is taken to scale as (1 + k * bonus); the part of the bonus that comes from the
// beast's speed is taken back out of it. Swimming is left alone.
[HarmonyPriority(Priority.Last)]
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
[HarmonyAfter("modauthor.pathofvalheiman")]
internal static class BeastRunStaminaPatch
{
    private static MethodInfo? _povTunable;
    private static bool _looked;

    private static void Postfix(SEMan __instance, Character ___m_character, float baseDrain, ref float drain)
    {
        // Nothing is changed when the drain is already zero, so the ratio below never acts on a
        // free run.
        if (!Beast.On() || baseDrain <= 0f || drain <= 0f) return;
        if (___m_character is not Player p || p != Player.m_localPlayer || p.IsSwimming()) return;

        float k = PovK();
        if (k <= 0f) return;

        // The total speed bonus from status effects, and what is left of it without the beast's.
        float mod = 1f;
        __instance.ApplyStatusEffectSpeedMods(ref mod, p.transform.forward);
        float m = Mathf.Max(0f, mod - 1f);
        // A beast share larger than the whole bonus would go negative, so the rest is floored at
        // 0.
        float residual = Mathf.Max(0f, m - Beast.SpeedPercent / 100f);
        // With k = 0.5, a 40% total bonus of which 30% is beast: 1.05 / 1.2, so drain falls to
        // 0.875 of its value.
        drain *= (1f + k * residual) / (1f + k * m);
    }

    // Path of Valheim's tunable lookup, found once by reflection; a failed call turns it off.
    private static float PovK()
    {
        if (!_looked)
        {
            _looked = true;
            var t = AccessTools.TypeByName("PassiveTree.Tunables");
            _povTunable = t != null ? AccessTools.Method(t, "Of", new[] { typeof(string) }) : null;
        }
        if (_povTunable == null) return 0f;
        try
        {
            return Mathf.Max(0f, (float)_povTunable.Invoke(null, new object[] { "run.speed.drain" }));
        }
        catch
        {
            // After one failed call the lookup is dropped for good, so the patch stops acting
            // instead of throwing every run frame.
            _povTunable = null;
            return 0f;
        }
    }
}
