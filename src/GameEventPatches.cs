using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class KillCreditPatch
    {
        /// <summary>
        /// Runs before RPC_Damage applies the hit. __state carries the target's health from before
        /// the hit to Postfix, and a negative value tells Postfix to skip the damage tally.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, out float __state)
        {
            // The value stays -1 on every early return and when the catch block fires, so Postfix
            // never measures damage unless a snapshot was actually taken.
            __state = -1f;
            try
            {
                // Only non-player targets are tracked. Hits landing on players go through
                // PlayerHurtPatch and DodgePatch instead.
                if (hit == null || __instance is Player) return;
                Player p = hit.GetAttacker() as Player;
                if (p == null) return;
                KillCredit.Hit(__instance, p);
                Champions.Struck(__instance, p);
                // Tamed targets still get hit credit and Champions.Struck, but they get no health
                // snapshot, so KillCredit.Dealt never receives damage done to them.
                if (!__instance.IsTamed()) __state = __instance.GetHealth();
            }
            catch (Exception ex) { PatchGuard.Fail("KillCreditPatch", ex); }
        }
        private static void Postfix(Character __instance, HitData hit, float __state)
        {
            try
            {
                // A target that died from this hit is left out of the damage tally. Its death is
                // handled by CreatureDeathPatch.
                if (__state < 0f || hit == null || __instance.IsDead()) return;
                // Damage is the drop in health across the call. For example, 120 before and 85
                // after gives 35. Healing or no change gives a value of zero or less, and nothing
                // is recorded.
                float did = __state - __instance.GetHealth();
                // The attacker is resolved again from the hit rather than carried in __state. Only
                // the health value crosses from Prefix.
                Player p = hit.GetAttacker() as Player;
                if (p != null && did > 0f) KillCredit.Dealt(__instance, p, did);
            }
            catch (Exception ex) { PatchGuard.Fail("KillCreditPatch", ex); }
        }
    }



    /// <summary>
    /// Decides who is credited with a non-player death, sends assists to helpers, and reports the
    /// kill either locally or through Plugin.SendKill.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CreatureDeathPatch
    {
        private static void Prefix(Character __instance)
        {
            try
            {
                if (__instance is Player) return;
                // BloodRevenge and Champions are told about every creature death, including arena
                // deaths that return on the next check.
                BloodRevenge.Died(__instance);
                Champions.Died(__instance);
                // Arena deaths stop here, before KillCredit.Take, Died or any assist, so they
                // produce no kill or assist reports.
                if (BindArena.Of(__instance)) return;
                HitData last = HitInfo.LastHit(__instance);
                Character attacker = last != null ? last.GetAttacker() : null;
                Player killer = attacker as Player;
                // Take runs for every death that gets this far, even when the last hit already
                // names a player killer.
                Player credited = KillCredit.Take(__instance);
                // The credited player replaces the killer only when no player landed the last hit
                // and that attacker is missing or tamed. For example, a tamed animal's finishing
                // blow credits the player in the records. A last hit by an untamed creature leaves
                // killer null.
                if (killer == null && (attacker == null || attacker.IsTamed())) killer = credited;
                // The kill counts as finishing when the killer landed the last hit, or when no
                // attacker is known and the credited player is the killer. A tamed animal's
                // finishing blow makes this false even though the player still gets the kill.
                bool finishing = killer != null && (attacker == killer || (attacker == null && credited == killer));
                KillCredit.Died(__instance, killer);
                if (!__instance.IsTamed())
                {
                    // Assists go out only for untamed creatures. They are sent before the
                    // null-killer return, so helpers get assists even when nobody gets the kill.
                    foreach (Player helper in KillCredit.Helpers(__instance, killer))
                        KillCredit.SendAssist(helper, __instance, Utils.GetPrefabName(__instance.gameObject),
                            HitInfo.Token(__instance), Mathf.Max(0, __instance.GetLevel() - 1),
                            Champions.TrueBoss(__instance));
                }
                if (killer == null) return;
                string token = HitInfo.Token(__instance);
                int bossFlag = Champions.TrueBoss(__instance) ? 1 : 0;
                // Levels are reported one lower and clamped at zero. Level 3 becomes 2, and levels
                // 1 or 0 both become 0.
                int creatureLevel = Mathf.Max(0, __instance.GetLevel() - 1);
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                bool tamed = __instance.IsTamed();
                // The flag is read from the last hit alone: it is set when that hit's
                // m_skillRaiseAmount is -1 or lower.
                bool wasPerfect = last != null && last.m_skillRaiseAmount <= -1f;
                // A local killer is recorded directly. Any other player is addressed by the UserID
                // part of their character's ZDOID.
                if (killer == Player.m_localPlayer)
                    KillCredit.Mine(__instance, token, bossFlag, creatureLevel, prefab, tamed, wasPerfect, finishing, __instance.GetZDOID());
                else
                    Plugin.SendKill(((Character)killer).GetZDOID().UserID, token, bossFlag,
                        creatureLevel, prefab, tamed, wasPerfect, finishing, __instance.GetZDOID());
            }
            catch (Exception ex) { PatchGuard.Fail("CreatureDeathPatch", ex); }
        }
    }


    /// <summary>
    /// Handles hits made by the local player on any other character, feeding combat timers, the
    /// errand logic and diary entries.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class OutgoingHitPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || hit == null || __instance == me) return;
                // Both the stored attacker ZDOID and the resolved attacker must be the local
                // player. A hit that matches on only one of them is ignored.
                if (hit.m_attacker != me.GetZDOID() || hit.GetAttacker() != (Character)me) return;
                // Hitting another player logs a Friendly entry and stops, so none of the creature
                // timers or weapon entries below fire.
                if (__instance is Player)
                {
                    Diary.Add(Ev.Friendly, "", 0);
                    AboutTalk.YouHit((Player)__instance);
                    return;
                }
                // HitFoeAt updates for any non-player target, including animals and tamed
                // creatures. HitMonsterAt updates only for untamed targets outside the AnimalsVeg
                // faction.
                Senses.HitFoeAt = Time.time;
                if (__instance.m_faction != Character.Faction.AnimalsVeg && !__instance.IsTamed())
                    Senses.HitMonsterAt = Time.time;
                if (!__instance.IsTamed())
                    ErrandHow.OnHit(__instance, hit);
                Strike.YouStruck(__instance);
                // Bows and crossbows log Bow, and elemental and blood magic log Magic. Any other
                // skill adds no weapon entry.
                switch (hit.m_skill)
                {
                    case Skills.SkillType.Bows: case Skills.SkillType.Crossbows:
                        Diary.Add(Ev.Bow, "", 0); break;
                    case Skills.SkillType.ElementalMagic: case Skills.SkillType.BloodMagic:
                        Diary.Add(Ev.Magic, "", 0); break;
                }
                if (__instance.m_faction == Character.Faction.AnimalsVeg && !__instance.IsTamed())
                    Diary.WoundedAnimal(__instance);
            }
            catch (Exception ex) { PatchGuard.Fail("OutgoingHitPatch", ex); }
        }
    }

    /// <summary>
    /// Runs after ApplyDamage and reacts only when the local player took the hit and survived it.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class PlayerHurtPatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                if (hit == null || __instance.IsDead()) return;
                if (hit.m_hitType == HitData.HitType.Fall) Diary.Add(Ev.Fall, "", 0);
                if (hit.m_hitType == HitData.HitType.Tree) Nicks.OnTreeHit(Player.m_localPlayer);
                Memory.Hurt(hit.GetTotalDamage());
                Character atk = hit.GetAttacker();
                // byCreature is true for any non-player attacker, tamed or animal included.
                // AnimalsVeg attackers still update HurtByFoeAt and HuginChores, but they skip
                // Diary.HurtBy and FightJudge.
                bool byCreature = atk != null && !(atk is Player);
                if (atk is Player && atk != __instance)
                {
                    AboutTalk.HitYou((Player)atk);
                    People.OnHit((Player)atk);
                }
                if (byCreature && atk.m_faction != Character.Faction.AnimalsVeg) Diary.HurtBy(atk);
                if (byCreature) Senses.HurtByFoeAt = Time.time;
                if (byCreature && atk.m_faction != Character.Faction.AnimalsVeg)
                    FightJudge.Hurt(Player.m_localPlayer, atk, hit.GetTotalDamage());
                if (byCreature)
                    HuginChores.OnHurt(hit.GetTotalDamage());
                // The check uses health after this hit. For example, 25 health out of a maximum of
                // 200 gives 0.125, which triggers the low-health entries. Every further hit below
                // 15% fires them again.
                if (__instance.GetHealthPercentage() < 0.15f)
                {
                    Diary.OnLowHealth(byCreature ? HitInfo.Token(atk) : "");
                    Memory.Low(__instance.GetHealth());
                }
            }
            catch (Exception ex) { PatchGuard.Fail("PlayerHurtPatch", ex); }
        }
    }

    internal static class Mine
    {
        internal static bool Me(Humanoid h)
        {
            return h != null && h == Player.m_localPlayer;
        }
        /// <summary>
        /// Adds a diary entry only when the local player dealt the hit. Hits by others, and calls
        /// made while no local player exists, are ignored.
        /// </summary>
        internal static void WorkHit(HitData hit, Ev type)
        {
            if (hit != null
                && Player.m_localPlayer != null
                && hit.GetAttacker() == (Character)Player.m_localPlayer)
                Diary.Add(type, "", 0);
        }
    }

    /// <summary>
    /// Tree trunks and the logs they leave both count as chopping, and the two rock types below
    /// both count as mining.
    /// </summary>
    [HarmonyPatch(typeof(TreeBase), "Damage")]
    internal static class TreeHitPatch
    {
        private static void Prefix(HitData hit) { Mine.WorkHit(hit, Ev.Chop); }
    }

    [HarmonyPatch(typeof(TreeLog), "Damage")]
    internal static class LogHitPatch
    {
        private static void Prefix(HitData hit) { Mine.WorkHit(hit, Ev.Chop); }
    }

    [HarmonyPatch(typeof(MineRock5), "Damage")]
    internal static class Rock5HitPatch
    {
        private static void Prefix(HitData hit) { Mine.WorkHit(hit, Ev.Mine); }
    }

    [HarmonyPatch(typeof(MineRock), "Damage")]
    internal static class RockHitPatch
    {
        private static void Prefix(HitData hit) { Mine.WorkHit(hit, Ev.Mine); }
    }

    /// <summary>
    /// Made links this patch with BuildMadePatch. Prefix clears it, a SetCreator call during
    /// placement fills it, and Postfix hands it to Diary.Placed and clears it again in finally.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class BuildPatch
    {
        
        /// <summary>
        /// Any SetCreator call sets this, including one outside PlacePiece. A stale value from such
        /// a call is wiped by the next Prefix before it can be used.
        /// </summary>
        internal static Piece Made;
        private static void Prefix() { Made = null; }
        private static void Postfix(Player __instance, Piece piece, bool cheated)
        {
            try
            {
                if (__instance == Player.m_localPlayer && piece != null)
                    Diary.Placed(__instance, piece, Made, cheated);
            }
            catch (Exception ex) { PatchGuard.Fail("BuildPatch", ex); }
            finally { Made = null; }
        }
    }


    [HarmonyPatch(typeof(Piece), "SetCreator")]
    internal static class BuildMadePatch
    {
        private static void Postfix(Piece __instance) { BuildPatch.Made = __instance; }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftPatch
    {
        /// <summary>
        /// If the field cannot be found, Prefix leaves the default state and Postfix logs a plain
        /// Craft entry with no count check.
        /// </summary>
        private static readonly FieldInfo RecipeF =
            AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static void Prefix(InventoryGui __instance, Player player,
            out KeyValuePair<Recipe, int> __state)
        {
            // A null recipe in the state means Postfix cannot measure output, so it logs Craft
            // unconditionally.
            __state = new KeyValuePair<Recipe, int>(null, 0);
            if (player != Player.m_localPlayer || RecipeF == null) return;
            Recipe r = RecipeF.GetValue(__instance) as Recipe;
            if (r == null || r.m_item == null) return;
            // The item is counted by its shared name before crafting so that Postfix can measure
            // how many were added.
            int had = player.GetInventory().CountItems(r.m_item.m_itemData.m_shared.m_name, -1, true);
            __state = new KeyValuePair<Recipe, int>(r, had);
        }
        private static void Postfix(Player player, KeyValuePair<Recipe, int> __state)
        {
            if (player != Player.m_localPlayer) return;
            Recipe want = __state.Key;
            if (want == null) { Diary.Add(Ev.Craft, "", 0); return; }

            ItemDrop.ItemData.SharedData s = want.m_item.m_itemData.m_shared;
            int after = player.GetInventory().CountItems(s.m_name, -1, true);
            // This is the net gain in items. For example, 10 before and 30 after gives 20.
            int check = after - __state.Value;
            // Non-stacking items, with a maximum stack of 1 or less, whose count did not rise
            // still count as one craft. A stackable item with no gain logs nothing.
            if (check <= 0 && s.m_maxStackSize <= 1) check = 1;
            if (check <= 0) return;
            Diary.Add(Ev.Craft, "", 0);
            // Cook entries are added only when the item has a positive food, stamina or eitr
            // value.
            if (s.m_food <= 0f && s.m_foodStamina <= 0f && s.m_foodEitr <= 0f) return;
            // One Cook entry is added per recipe batch, and at least one in total. A gain of 6
            // with an amount of 2 gives 3. A gain of 1 with an amount of 2 rounds down to 0, which
            // is raised to 1.
            int times = Mathf.Max(1, check / Mathf.Max(1, want.m_amount));
            for (int i = 0; i < times; i++) Diary.Add(Ev.Cook, "", 0);
        }
    }

    [HarmonyPatch(typeof(CookingStation), "OnInteract")]
    internal static class CookPatch
    {
        private static readonly MethodInfo HaveDoneM =
            AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
        private static readonly MethodInfo NextM =
            AccessTools.Method(typeof(CookingStation), "NextItemStatus");
        /// <summary>
        /// Before the interaction, this checks through reflection whether a finished item is ready
        /// to take. Any exception, or a missing method, leaves __state false without logging.
        /// </summary>
        private static void Prefix(CookingStation __instance, Humanoid user, out bool __state)
        {
            __state = false;
            try
            {
                if (!Mine.Me(user) || HaveDoneM == null || NextM == null) return;
                if (!(bool)HaveDoneM.Invoke(__instance, null)) return;
                // The status is compared by its string name, so only the value named Done counts.
                __state = NextM.Invoke(__instance, null).ToString() == "Done";
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Cook is logged only when OnInteract reports success and Prefix saw a finished item.
        /// </summary>
        private static void Postfix(bool __result, bool __state)
        {
            if (__result)
                if (__state) Diary.Add(Ev.Cook, "", 0);
        }
    }

    [HarmonyPatch(typeof(Player), "EatFood")]
    internal static class EatPatch
    {
        private static void Postfix(Player __instance, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer) return;
            Diary.Add(Ev.Eat, "", 0);
            PerkFx.OnEat();
        }
    }

    /// <summary>
    /// Debounces portal entries. _at starts at -100, so the first teleport always logs, and later
    /// ones within 5 seconds of the last logged one are dropped.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class PortalPatch
    {
        private static float _at = -100f;
        private static void Postfix(Player player)
        {
            // The entry is logged only if the player is actually teleporting after the call
            // returns.
            if (player != Player.m_localPlayer || !player.IsTeleporting()) return;
            if (Time.time - _at < 5f) return;
            _at = Time.time;
            Diary.Add(Ev.Portal, "", 0);
        }
    }

    [HarmonyPatch(typeof(Player), "SetSleeping")]
    internal static class SleepPatch
    {
        private static void Postfix(Player __instance, bool sleep)
        {
            if (sleep && __instance == Player.m_localPlayer) Diary.Add(Ev.Sleep, "", 0);
        }
    }

    [HarmonyPatch(typeof(Pickable), "Interact")]
    internal static class PickPatch
    {
        /// <summary>
        /// ___m_picked is the private picked flag, read before Interact runs. __state is null when
        /// nothing should be logged, and an empty string when the pick counts but has no item
        /// prefab.
        /// </summary>
        private static void Prefix(Pickable __instance, Humanoid character,
            bool ___m_picked, out string __state)
        {
            __state = Mine.Me(character) && !___m_picked && __instance.GetEnabled != 0
                ? (__instance.m_itemPrefab != null ? __instance.m_itemPrefab.name : "")
                : null;
        }
        /// <summary>
        /// The entry is added whenever Prefix produced a name. The return value of Interact is not
        /// consulted.
        /// </summary>
        private static void Postfix(string __state)
        {
            if (__state != null) Diary.Add(Ev.Pick, __state, 0);
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class LootPatch
    {
        private static void Postfix(Humanoid character, bool __result)
        {
            if (__result && Mine.Me(character)) Diary.Add(Ev.Loot, "", 0);
        }
    }

    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class PetPatch
    {
        private static void Postfix(Humanoid user, bool __result)
        {
            try
            {
                if (__result && Mine.Me(user)) Diary.Add(Ev.Pet, "", 0);
            }
            catch (Exception ex) { PatchGuard.Fail("PetPatch", ex); }
        }
    }

    [HarmonyPatch(typeof(FishingFloat), "Catch")]
    internal static class FishPatch
    {
        private static void Postfix(Character owner)
        {
            if (owner != null && owner == Player.m_localPlayer) Diary.Add(Ev.Fish, "", 0);
        }
    }

    [HarmonyPatch(typeof(Trader), "Interact")]
    internal static class TradePatch
    {
        private static void Postfix(Trader __instance, Humanoid character, bool hold)
        {
            // Only plain interactions count. Hold interactions with the trader are ignored.
            if (!hold && Mine.Me(character)) Diary.Add(Ev.Trade, __instance.m_name, 0);
        }
    }

    [HarmonyPatch(typeof(Chair), "Interact")]
    internal static class SitPatch
    {
        private static void Postfix(Humanoid human, bool __result)
        {
            if (__result && Mine.Me(human)) Diary.Add(Ev.Sit, "", 0);
        }
    }

    [HarmonyPatch(typeof(Fermenter), "AddItem")]
    internal static class FermentPatch
    {
        private static void Postfix(Humanoid user, bool __result)
        {
            if (__result && Mine.Me(user)) Diary.Add(Ev.Ferment, "", 0);
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnAddOre")]
    internal static class SmeltPatch
    {
        private static void Postfix(Smelter __instance, Humanoid user, bool __result)
        {
            if (!__result || !Mine.Me(user)) return;
            // Only stations whose name contains smelter or blastfurnace, in any letter case, log
            // Smelt. Other stations using the Smelter component are skipped.
            string nm = (__instance.m_name ?? "").ToLowerInvariant();
            if (nm.Contains("smelter") || nm.Contains("blastfurnace"))
                Diary.Add(Ev.Smelt, "", 0);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
    internal static class RepairPatch
    {
        /// <summary>
        /// The list is reused across calls and cleared before each count. After every call it holds
        /// only the latest worn items.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();
        private static int WornCount()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return 0;
            Worn.Clear();
            p.GetInventory().GetWornItems(Worn);
            return Worn.Count;
        }
        /// <summary>
        /// A repair is inferred when the number of worn items drops during the call. Without a
        /// local player both counts are zero, and nothing is logged.
        /// </summary>
        private static void Prefix(out int __state) { __state = WornCount(); }
        private static void Postfix(int __state)
        {
            if (WornCount() < __state) Diary.Add(Ev.Repair, "", 0);
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class PotionPatch
    {
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || item == null) return;
            // Potions are counted as non-food items with a consume status effect. The entry
            // carries the drop prefab name, or an empty string when there is none.
            if (item.m_shared.m_food <= 0f
                && item.m_shared.m_consumeStatusEffect != null)
                Diary.Add(Ev.Potion,
                    item.m_dropPrefab != null ? item.m_dropPrefab.name : "", 0);
            string pn = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            // The two checks differ: the first matches Mead anywhere in any case, while the second
            // needs the name to start with Mead exactly. A name like XMead triggers only
            // Combat.Drank, while MeadX triggers both.
            if (pn.IndexOf("Mead", StringComparison.OrdinalIgnoreCase) >= 0) Combat.Drank();
            if (pn.StartsWith("Mead")) Mead.Drank(__instance);
        }
    }

    [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
    internal static class ScreenWordsPatch
    {
        /// <summary>
        /// The leading space is part of the suffix, so the name left after removing it has no
        /// trailing key separator.
        /// </summary>
        private const string Tamed = " $hud_tamedone";

        
        /// <summary>
        /// Reads the text key before the message is shown. Exact key matches are handled first and
        /// return early, and only then is the tame suffix checked.
        /// </summary>
        private static void Prefix(string text)
        {
            try
            {
                if (string.IsNullOrEmpty(text) || Player.m_localPlayer == null) return;

                if (text == "$msg_noteleport")
                { Diary.Add(Ev.PortalBlocked, "", 0); return; }

                if (text == "$msg_noroom" || text == "$inventory_full")
                { Nicks.OnNoRoom(Player.m_localPlayer); return; }

                if (!text.EndsWith(Tamed, StringComparison.Ordinal)) return;

                // The tame suffix is removed, then one leading $ is dropped. For example, "$x_name
                // $hud_tamedone" becomes "x_name".
                string creature = text.Substring(0, text.Length - Tamed.Length).Trim();
                if (creature.StartsWith("$")) creature = creature.Substring(1);
                Diary.Add(Ev.Tame, creature, 0);
            }
            catch (Exception ex) { PatchGuard.Fail("ScreenWordsPatch", ex); }
        }
    }

    [HarmonyPatch(typeof(ItemStand), "UseItem")]
    internal static class TrophyHangPatch
    {
        private const string StandsKey = "RavenWatch_trophyStands";
        private const int StandsKept = 200;

        private static readonly MethodInfo CanAttach =
            AccessTools.Method(typeof(ItemStand), "CanAttach");

        private static string _hung = "";

        /// <summary>
        /// The stand counts only for the local player hanging a trophy on an empty stand. A missing
        /// CanAttach method allows the hang, and an exception from it blocks the hang.
        /// </summary>
        private static void Prefix(ItemStand __instance, Humanoid user, ItemDrop.ItemData item,
            out bool __state)
        {
            __state = false;
            if (!Mine.Me(user) || item == null) return;
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) return;
            if (__instance.HaveAttachment()) return;
            try { __state = CanAttach == null || (bool)CanAttach.Invoke(__instance, new object[] { item }); }
            catch { __state = false; }
            // The trophy name is kept in a static field that the next Prefix overwrites. Postfix
            // reads it straight after the same call.
            _hung = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        }

        /// <summary>
        /// Each follow-up runs in its own try, so a failure in the errand or goal steps does not
        /// stop the later ones.
        /// </summary>
        private static void Postfix(ItemStand __instance, Humanoid user, bool __state, bool __result)
        {
            if (!__state || !__result) return;
            try { Errands.OnEvent(Ev.TrophyHang, StandId(__instance) + "|" + _hung, 0); }
            catch (Exception ex) { PatchGuard.Fail("TrophyHangPatch errand", ex); }
            try
            {
                Piece sp = __instance.GetComponent<Piece>();
                NpcGoals.Built(user as Player, sp, true);
                NpcTasks.Hung(user as Player);
            }
            catch (Exception ex) { PatchGuard.Fail("TrophyHangPatch wish", ex); }
            // Only the first trophy this player hangs on a given stand reaches the diary. If
            // FirstOnStand throws, the error is reported and the diary entry is still added.
            try { if (!FirstOnStand(user as Player, __instance)) return; }
            catch (Exception ex) { PatchGuard.Fail("TrophyHangPatch", ex); }
            Diary.Add(Ev.TrophyHang, "", 0);
        }

        /// <summary>
        /// Builds an id of the form UserID:ID from the stand's ZDO. It returns an empty string when
        /// the stand has no valid network view.
        /// </summary>
        private static string StandId(ItemStand stand)
        {
            ZNetView zView = stand != null ? stand.GetComponent<ZNetView>() : null;
            if (zView == null || !zView.IsValid()) return "";
            ZDOID uid = zView.GetZDO().m_uid;
            return uid.UserID + ":" + uid.ID;
        }

        /// <summary>
        /// Remembers stand ids per player as a comma-separated list in m_customData. When the
        /// player or network view is missing it returns true without recording anything.
        /// </summary>
        private static bool FirstOnStand(Player p, ItemStand stand)
        {
            ZNetView zView = stand != null ? stand.GetComponent<ZNetView>() : null;
            if (p == null || zView == null || !zView.IsValid()) return true;
            ZDOID uid = zView.GetZDO().m_uid;
            string id = uid.UserID + ":" + uid.ID;

            string raw;
            if (!p.m_customData.TryGetValue(StandsKey, out raw)) raw = "";
            var eyed = new List<string>(raw.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries));
            if (eyed.Contains(id)) return false;
            eyed.Add(id);
            // Only the newest 200 ids are kept. With 201, RemoveRange drops the single oldest
            // entry, so a stand that falls out of the list counts as new again.
            if (eyed.Count > StandsKept) eyed.RemoveRange(0, eyed.Count - StandsKept);
            p.m_customData[StandsKey] = string.Join(",", eyed.ToArray());
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class DodgePatch
    {
        /// <summary>
        /// Checks dodge invincibility as the hit arrives, before RPC_Damage applies it. Hits from
        /// players, and hits that cannot be dodged, are ignored.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                if (hit == null || !hit.m_dodgeable) return;
                if (__instance.IsDead() || __instance.GetHealth() <= 0f) return;
                Character atk = hit.GetAttacker();
                if (atk == null || atk is Player) return;
                if (__instance.IsDodgeInvincible())
                    Diary.Add(Ev.Dodge, HitInfo.Token(atk), 0);
            }
            catch (Exception ex) { PatchGuard.Fail("DodgePatch", ex); }
        }
    }

    /// <summary>
    /// Rate-limits spoken lines. A line needs both a pause since the last speech ended and room
    /// under a rolling cap over the last 600 seconds.
    /// </summary>
    internal static class Director
    {
        /// <summary>
        /// Talk is another name for Fireside. Only Event gets the shorter gap and the extra cap
        /// room.
        /// </summary>
        internal enum Voice { Hunger, Shoulder, Fireside, Talk = Fireside, Event }

        /// <summary>
        /// These are seconds added after the end of the last speech: 90 for ordinary voices and 20
        /// for Event.
        /// </summary>
        internal static float Gap = 90f;
        internal static float EventGap = 20f;
        internal static int PerTenMinutes = 4;

        /// <summary>
        /// Event lines may go two above PerTenMinutes, so 6 in 600 seconds with the default of 4.
        /// </summary>
        private const int EventReserve = 2;

        /// <summary>
        /// This is the time the latest speech ends. Starting at -999 lets the first request pass
        /// the gap check.
        /// </summary>
        private static float _freeAt = -999f;
        private static readonly List<float> Said = new List<float>();

        
        /// <summary>
        /// For example, a speech at t=100 lasting 8 seconds sets _freeAt to 108. Ordinary voices
        /// are then allowed from t=198 and Event from t=128, as long as fewer than 4, or 6 for
        /// Event, lines fall within the last 600 seconds.
        /// </summary>
        internal static bool May(Voice v)
        {
            float t = Time.time;
            if (Cozy.Quieted) return false;
            if (t < _freeAt + (v == Voice.Event ? EventGap : Gap)) return false;
            while (Said.Count > 0 && t - Said[0] > 600f) Said.RemoveAt(0);
            return Said.Count < PerTenMinutes + (v == Voice.Event ? EventReserve : 0);
        }

        /// <summary>
        /// The voice argument is not used. Taking the maximum means a shorter later line never
        /// shortens an existing wait, and negative durations are clamped here but passed unchanged
        /// to Cozy.Quiet.
        /// </summary>
        internal static void Spoke(Voice v, float seconds)
        {
            float t = Time.time;
            Said.Add(t);
            _freeAt = Mathf.Max(_freeAt, t + Mathf.Max(0f, seconds));
            Cozy.Quiet(seconds);
        }

        /// <summary>
        /// Prunes like May does and reports the count, the cap and the remaining wait rounded up.
        /// The wait uses the ordinary Gap, not EventGap.
        /// </summary>
        internal static string Describe()
        {
            float t = Time.time;
            while (Said.Count > 0 && t - Said[0] > 600f) Said.RemoveAt(0);
            float wait = Mathf.Max(0f, _freeAt + Gap - t);
            return Lang.F("Режисер: за 10 хв сказано {0} з {1}, пауза ще {2} с{3}",
                Said.Count, PerTenMinutes, Mathf.CeilToInt(wait),
                Cozy.Quieted ? Lang.T(", зараз хтось говорить") : "");
        }

        /// <summary>
        /// Clears the rolling history and the speech end time, so the next May call passes both
        /// checks unless Cozy.Quieted is set.
        /// </summary>
        internal static void Reset()
        {
            Said.Clear();
            _freeAt = -999f;
        }
    }
}
