/*
 * Reads and changes a MonsterAI's target and alert state through members looked up by name, doing
 * nothing or returning null when a lookup failed or the AI is null. Calm also rate-limits per
 * instance in a shared dictionary.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WeldaVex;

// What the monster thinks it is attacking.
internal static class AiTarget
{
    private static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    private static readonly FieldInfo Static = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
    private static readonly MethodInfo Alerted = AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
    private static readonly object[] Off = { false };
    private static readonly object[] On = { true };

    /// <summary>
    /// True when the creature-target field was found by name.
    /// </summary>
    internal static bool Known => Target != null;

    internal static Character Of(MonsterAI ai)
    {
        // Returns null if reading throws or the stored value isn't a Character.
        try { return Target != null && ai != null ? Target.GetValue(ai) as Character : null; }
        catch { return null; }
    }

    internal static void Set(MonsterAI ai, Character c)
    {
        if (Target != null && ai != null) Target.SetValue(ai, c);
    }

    internal static void Drop(MonsterAI ai)
    {
        Set(ai, null);
        if (Static != null && ai != null) Static.SetValue(ai, null);
    }

    internal static void Alert(MonsterAI ai)
    {
        if (Alerted != null && ai != null) Alerted.Invoke(ai, On);
    }

    internal static void Calm(MonsterAI ai)
    {
        if (Alerted == null || ai == null) return;
        int id = ai.GetInstanceID();
        // Skips repeats within 5 seconds: calmed at 10.0, a call at 12.0 returns early, one at
        // 15.5 proceeds.
        if (Calmed.TryGetValue(id, out var at) && Time.time - at < 5f) return;
        // Past 200 entries the whole map is cleared, which also resets every instance's 5-second
        // window.
        if (Calmed.Count > 200) Calmed.Clear();
        Calmed[id] = Time.time;
        Alerted.Invoke(ai, Off);
    }

    private static readonly Dictionary<int, float> Calmed = new();
}
