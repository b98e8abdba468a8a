/*
 * Records what the local player does into Diary by patching the game's interaction, crafting,
 * consumption and damage methods. Each patch fires only when the actor is the local player,
 * through Mine.Me or a comparison with Player.m_localPlayer. Where the original returns a bool,
 * the patch fires only when it succeeded. Two patches carry a value from prefix to postfix through
 * Harmony's __state: a worn-item count around a repair, and whether a trophy can attach before the
 * stand is used. Stands that already held a trophy are remembered in the player's m_customData, so
 * each stand counts only once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // === Дзвіночки з Valheim ================================================

    // Відкрив скриню
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class LootPatch
    {
        private static void Postfix(Humanoid character, bool __result)
        {
            if (__result && Mine.Me(character))
                Diary.Add(Ev.Loot);
        }
    }

    // Приручив
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    internal static class PetPatch
    {
        private static void Postfix(Humanoid user, bool __result)
        {
            try { if (__result && Mine.Me(user)) Diary.Add(Ev.Pet); }
            catch (Exception ex) { PatchGuard.Fail("PetPatch", ex); }
        }
    }

    // Витяг з води
    [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Catch))]
    internal static class FishPatch
    {
        private static void Postfix(Character owner)
        {
            if (owner != null && owner == Player.m_localPlayer) Diary.Add(Ev.Fish);
        }
    }

    // Торгівля
    [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
    internal static class TradePatch
    {
        private static void Postfix(Trader __instance, Humanoid character, bool hold)
        {
            // There is no success flag here, so every non-hold interaction by the local player
            // counts, together with the trader's name.
            if (!hold && Mine.Me(character)) Diary.Add(Ev.Trade, __instance.m_name);
        }
    }

    // Присів
    [HarmonyPatch(typeof(Chair), nameof(Chair.Interact))]
    internal static class SitPatch
    {
        private static void Postfix(Humanoid human, bool __result)
        {
            if (__result && Mine.Me(human)) Diary.Add(Ev.Sit);
        }
    }

    // === Майстерня ==========================================================

    // Завантажив у чан
    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.AddItem))]
    internal static class FermentPatch
    {
        private static void Postfix(Humanoid user, bool __result)
        {
            if (__result && Mine.Me(user)) Diary.Add(Ev.Ferment);
        }
    }

    // Поклав у піч / доменну.
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
    internal static class SmeltPatch
    {
        private static void Postfix(Smelter __instance, Humanoid user, bool __result)
        {
            if (!__result || !Mine.Me(user)) return;
            // A null name counts as empty; only names containing these substrings count, so other
            // Smelter-based stations are skipped.
            string n = (__instance.m_name ?? "").ToLowerInvariant();
            if (n.Contains("smelter") || n.Contains("blastfurnace")) Diary.Add(Ev.Smelt);
        }
    }

    // За столом майстра
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem))]
    internal static class RepairPatch
    {
        /// <summary>
        /// Reused between calls and cleared before each fill.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();

        private static int WornCount()
        {
            var p = Player.m_localPlayer;
            if (p == null) return 0;
            Worn.Clear();
            p.GetInventory().GetWornItems(Worn);
            return Worn.Count;
        }

        // Після ремонту зношених речей менше — лагодив
        private static void Prefix(out int __state) { __state = WornCount(); }
        /// <summary>
        /// A drop in the worn count means something was repaired. Example: 3 worn before and 2
        /// after adds Repair, while 3 and 3 adds nothing.
        /// </summary>
        private static void Postfix(int __state)
        {
            if (WornCount() < __state) Diary.Add(Ev.Repair);
        }
    }

    // Випив зілля (не їжа, але з ефектом)
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    internal static class PotionPatch
    {
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || item == null) return;
            // No food value and a status effect on consume counts as a potion; the prefab name, or
            // an empty string, goes along.
            if (item.m_shared.m_food <= 0f && item.m_shared.m_consumeStatusEffect != null)
                Diary.Add(Ev.Potion, item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
        }
    }

    // Повісив трофей на стенд. Лише свій, лише вперше
    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.UseItem))]
    internal static class TrophyHangPatch
    {
        // Приватний CanAttach стенду
        private static readonly MethodInfo CanAttach =
            AccessTools.Method(typeof(ItemStand), "CanAttach");

        /// <summary>
        /// Decides before UseItem changes the stand: the local player, a trophy, an empty stand,
        /// and CanAttach true. If CanAttach was not found, the check passes.
        /// </summary>
        private static void Prefix(ItemStand __instance, Humanoid user, ItemDrop.ItemData item,
                                   out bool __state)
        {
            __state = false;
            if (!Mine.Me(user) || item == null || item.m_shared.m_itemType !=
                ItemDrop.ItemData.ItemType.Trophy || __instance.HaveAttachment()) return;
            try { __state = CanAttach == null || (bool)CanAttach.Invoke(__instance, new object[] { item }); }
            catch { __state = false; } // сигнатура інша — краще промовчати
        }

        private static void Postfix(ItemStand __instance, Humanoid user, bool __state, bool __result)
        {
            if (!__state || !__result) return;
            // If FirstOnStand throws, the failure is reported and the entry is still added.
            try { if (!FirstOnStand(user as Player, __instance)) return; }
            catch (Exception ex) { PatchGuard.Fail("TrophyHangPatch", ex); }
            Diary.Add(Ev.TrophyHang);
        }

        // 200 — щоб список стендів не розбухав у збереженні гравця
        private const int StandsKept = 200;

        // «Перший на кожному стенді» — список UserID:ID у m_customData гравця, в одному ключі.
        private const string StandsKey = "RavenWatch_trophyStands";

        /// <summary>
        /// The key is the stand's network ID as UserID:ID; without a player or a valid view, the
        /// hang counts. Past 200 keys the oldest are dropped from the front, so those stands can
        /// count again. Example: a 201st key removes the first one.
        /// </summary>
        private static bool FirstOnStand(Player p, ItemStand stand)
        {
            var nv = stand != null ? stand.GetComponent<ZNetView>() : null;
            if (p == null || nv == null || !nv.IsValid()) return true;
            ZDOID id = nv.GetZDO().m_uid;
            string key = id.UserID + ":" + id.ID;

            string saved;
            if (!p.m_customData.TryGetValue(StandsKey, out saved)) saved = "";
            var mine = new List<string>(saved.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            if (mine.Contains(key)) return false;

            mine.Add(key);
            if (mine.Count > StandsKept) mine.RemoveRange(0, mine.Count - StandsKept);
            p.m_customData[StandsKey] = string.Join(",", mine.ToArray());
            return true;
        }
    }

    // Ухилився: навмисний ухил під час удару, що інакше лягає
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class DodgePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Runs before the damage is applied, so health here is the value before the hit.
                if (__instance != Player.m_localPlayer || hit == null) return;
                if (!hit.m_dodgeable || __instance.IsDead() || __instance.GetHealth() <= 0f) return;
                var att = hit.GetAttacker();
                if (att == null || att is Player) return; // PvP не рахуємо
                // Counts only a hit that arrives during the dodge's invincibility, and passes the
                // attacker's token from HitInfo along.
                if (__instance.IsDodgeInvincible())
                    Diary.Add(Ev.Dodge, HitInfo.Token(att));
            }
            catch (Exception ex) { PatchGuard.Fail("DodgePatch", ex); }
        }
    }
}
