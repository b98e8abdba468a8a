/*
 * Harmony patches that change how creatures known to Champions deal damage, take damage, are named
 * and drop loot. Each patch returns at once when Champions.Any is false and swallows any
 * exception, so a failure leaves the game's own result in place. Bonus damage is added on the
 * outgoing hit, reduction happens on the received damage RPC, and drop counts are lowered after
 * the game has built its list.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace WeldaVex;

// Champions

[HarmonyPatch(typeof(Character), "Damage")]
internal static class ChampionTouchPatch
{
    private static void Prefix(HitData hit)
    {
        if (!Champions.Any) return;
        try
        {
            var attacker = Champions.Fast(hit?.GetAttacker());
            if (attacker == null) return;
            // Both bonuses use the total taken before either is added, so 100 damage with fire and
            // frost adds 35 of each.
            float total = hit.GetTotalDamage();
            if (attacker.Has("fire"))
                hit.m_damage.m_fire += total * 0.35f;
            if (attacker.Has("frost"))
                hit.m_damage.m_frost += total * 0.35f;
        }
        catch { }
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class ChampionArmourPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        if (!Champions.Any) return;
        try
        {
            // A "tough" champion has the whole incoming hit scaled to 65%.
            var ch = Champions.Fast(__instance);
            if (ch != null && ch.Has("tough") && hit != null)
                hit.ApplyModifier(0.65f);
        }
        catch { }
    }
}

[HarmonyPatch(typeof(Character), "GetHoverName")]
internal static class ChampionNamePatch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        if (!Champions.Any) return;
        try
        {
            var life = Champions.Life(__instance);
            if (life != null)
                __result = life.Name;
        }
        catch { }
    }
}

[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
internal static class ChampionDropPatch
{
    private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>>? __result)
    {
        try
        {
            if (__result == null || !Champions.Any) return;
            var ch = Champions.Fast(__instance.GetComponent<Character>());
            if (ch == null) return;
            // Doubles per level above the first: level 1 gives 1, level 3 gives 4.
            int mult = Mathf.Max(1, (int)Mathf.Pow(2f, ch.Level - 1));
            // Only drops whose amount grows with level are trimmed.
            var levelPrefabs = new HashSet<GameObject>();
            foreach (var drop in __instance.m_drops)
                if (drop.m_prefab != null && drop.m_levelMultiplier && !drop.m_levelMultiplierNotAmount)
                    levelPrefabs.Add(drop.m_prefab);
            for (int i = 0; i < __result.Count; i++)
            {
                if (!levelPrefabs.Contains(__result[i].Key)) continue;
                int full = __result[i].Value;
                // Level 3 with 12 items gives ceil(24/4) = 6; at levels 1 and 2 the result is
                // never below full, so counts stay as generated.
                int trimmed = Mathf.Max(1, Mathf.CeilToInt(full * 2f / mult));
                if (trimmed < full)
                    __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, trimmed);
            }
        }
        catch { }
    }
}
