/*
 * Turns game hooks into diary entries: deaths, hits given and taken, chopping, mining, building,
 * planting, crafting and cooking each become a `Diary.Add` call, sometimes alongside Memory,
 * Power, Errands or Nicks. `HitInfo` reads the private last hit of a character and turns a
 * character into a name token that the diary and its listeners compare. Almost every patch first
 * checks that the local player is the actor, so each client records only its own story; kills by
 * another player are forwarded to that player's client instead. The death and damage patches catch
 * their exceptions and hand them to `PatchGuard.Fail`, so a failure there does not escape into the
 * game's own method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // ---- resolving "what hit me" into a stable name a line can be built from ----

    internal static class HitInfo
    {
        /// <summary>
        /// Resolved once by reflection; if the field is not found it stays null and `LastHit`
        /// returns null, which callers treat as an unknown cause or no killer.
        /// </summary>
        static readonly FieldInfo LastHitField = AccessTools.Field(typeof(Character), "m_lastHit");

        internal static HitData LastHit(Character c)
        {
            return LastHitField != null ? LastHitField.GetValue(c) as HitData : null;
        }

        /// <summary>
        /// Strips a leading "$", so "$enemy_lox" becomes "enemy_lox". A null character or empty
        /// name gives "", and `Diary.SameFoe` falls back to comparing these tokens when no
        /// character is passed.
        /// </summary>
        internal static string Token(Character c)
        {
            if (c == null || string.IsNullOrEmpty(c.m_name))
            {
                return "";
            }
            return c.m_name.StartsWith("$") ? c.m_name.Substring(1) : c.m_name;
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    static class PlayerDeathPatch
    {
        static void Prefix(Player __instance)
        {
            // Other players' deaths are left to their own clients.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            // Runs before the death is added, so a pending near-death is dropped and watched foes
            // are cleared rather than later reported as a close call or a flight.
            Diary.OnOwnDeath();
            Power.OnDeath();
            HitData hit = HitInfo.LastHit(__instance);
            Character attacker = hit != null ? hit.GetAttacker() : null;
            // Self-inflicted deaths and deaths caused by other players are not creature deaths.
            // Their cause is the hit type name, or "Undefined" when no hit was recorded. Value 1
            // tells `Summarize` that `Arg` holds the killer's token.
            bool byCreature = attacker != null && attacker != __instance && !(attacker is Player);
            string cause = byCreature ? HitInfo.Token(attacker)
                : hit != null ? hit.m_hitType.ToString() : "Undefined";
            Diary.Add(Ev.Death, cause, byCreature ? 1 : 0);
            Memory.OnDeath(__instance, cause, byCreature, byCreature && attacker.IsBoss() && Champions.Fast(attacker) == null);
            Nicks.OnDeath(__instance);
            Guide.Died(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class CreatureDeathPatch
    {
        static void Prefix(Character __instance)
        {
            try
            {
                if (__instance is Player)
                {
                    return;
                }
                // Called before any hit checks, so it runs for every non-player death, including
                // ones with no recorded attacker.
                Champions.Died(__instance);
                HitData hit = HitInfo.LastHit(__instance);
                if (hit == null)
                {
                    return;
                }
                // Only kills by a player are counted; creatures killing creatures stop here.
                Player killer = hit.GetAttacker() as Player;
                if (killer == null)
                {
                    return;
                }
                string token = HitInfo.Token(__instance);
                int boss = __instance.IsBoss() ? 1 : 0;
                // A boss that `Champions.Fast` recognises is recorded as an ordinary kill, the
                // same test the player death patch uses.
                if (boss == 1 && Champions.Fast(__instance) != null)
                {
                    boss = 0;
                }
                // Level 1 becomes 0 and level 3 becomes 2; `Max` keeps it from going below zero.
                int level = Mathf.Max(0, __instance.GetLevel() - 1);
                // Errand targets are prefab names, not talk tokens -- Lox, not enemy_lox.
                string key = Utils.GetPrefabName(__instance.gameObject);
                bool tame = __instance.IsTamed();
                bool spent = hit.m_skillRaiseAmount <= -1f;
                if (killer == Player.m_localPlayer)
                {
                    // Drops the creature from the watched lists first, so a wounded animal that
                    // was then killed is not later told as having escaped.
                    Diary.Killed(__instance, token);
                    Diary.Add(Ev.Kill, token, boss);
                    Memory.OnKill(token, level);
                    Power.OnKill(boss, level, key, tame, token);
                    // Tamed kills still reach `Power` but are kept out of errands and nicknames.
                    if (!tame)
                    {
                        Errands.OnKill(key, token, level, boss == 1, spent);
                    }
                    if (!tame)
                    {
                        Nicks.OnKill(Player.m_localPlayer, level);
                    }
                }
                else
                {
                    // The kill belongs to another player: tell their client
                    Plugin.SendKill(killer.GetZDOID().UserID, token, boss, level, key, tame, spent);
                }
            }
            catch (Exception e)
            {
                // Swallows the exception after reporting it, so the game's `OnDeath` still runs.
                PatchGuard.Fail("CreatureDeathPatch", e);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    static class OutgoingHitPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                Player me = Player.m_localPlayer;
                // Both the attacker ID on the hit and the resolved attacker must be the local
                // player, and hits on yourself are ignored.
                if (me == null || hit == null || __instance == me || hit.m_attacker != me.GetZDOID()
                    || hit.GetAttacker() != me)
                {
                    return;
                }
                if (__instance is Player)
                {
                    // Friendly fire
                    Diary.Add(Ev.Friendly, "", 0);
                    AboutTalk.YouHit((Player)__instance);
                    // Returning here keeps friendly fire from stamping `HitFoeAt` or counting as a
                    // bow or magic hit.
                    return;
                }
                Senses.HitFoeAt = Time.time;
                if (hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows)
                {
                    Diary.Add(Ev.Bow, "", 0);
                }
                else if (hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic)
                {
                    Diary.Add(Ev.Magic, "", 0);
                }
                // Only wild animals are watched for getting away.
                if (__instance.m_faction == Character.Faction.AnimalsVeg && !__instance.IsTamed())
                {
                    // Once watched, `Diary.CheckWatched` reports an escape if the animal is still
                    // alive more than 15 seconds after its last hit and more than 25 m away.
                    Diary.WoundedAnimal(__instance);
                }
            }
            catch (Exception e)
            {
                PatchGuard.Fail("OutgoingHitPatch", e);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    static class PlayerHurtPatch
    {
        static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                // As a postfix this sees health after the damage, so a fatal hit is already dead
                // here and is left to the death patch.
                if (__instance != Player.m_localPlayer || hit == null || __instance.IsDead())
                {
                    return; // a hit you did not survive is the death's to tell
                }
                if (hit.m_hitType == HitData.HitType.Fall)
                {
                    Diary.Add(Ev.Fall, "", 0);
                }
                // Every survived hit reaches `Memory.Hurt`, whatever its source: falls and player
                // hits included.
                Memory.Hurt(hit.GetTotalDamage());
                Character attacker = hit.GetAttacker();
                bool foe = attacker != null && !(attacker is Player);
                // A person hitting you is about the person. HurtBy stays creature-only and leaves out
                // wild animals: it feeds Flee.
                if (attacker is Player && attacker != __instance)
                {
                    AboutTalk.HitYou((Player)attacker);
                }
                if (foe && attacker.m_faction != Character.Faction.AnimalsVeg)
                {
                    // Non-animal creatures go to the foe list; `CheckWatched` reports a flight
                    // when one is more than 45 m away within 40 seconds of its last hit.
                    Diary.HurtBy(attacker);
                }
                if (foe)
                {
                    Senses.HurtByFoeAt = Time.time;
                }
                if (foe)
                {
                    HuginChores.OnHurt(hit.GetTotalDamage());
                }
                // For example, 14 health left of 100 is 0.14 and arms a near-death. `OnLowHealth`
                // accepts at most one per 30 seconds, and `Sample` confirms it only if the player
                // is still alive 8 seconds later.
                if (__instance.GetHealthPercentage() < 0.15f)
                {
                    Diary.OnLowHealth(foe ? HitInfo.Token(attacker) : "");
                    Memory.Low(__instance.GetHealth());
                }
            }
            catch (Exception e)
            {
                PatchGuard.Fail("PlayerHurtPatch", e);
            }
        }
    }

    // ---- work done in the world ----

    static class Mine
    {
        internal static bool Me(Humanoid h)
        {
            return h != null && h == Player.m_localPlayer;
        }

        internal static void WorkHit(HitData hit, Ev type)
        {
            // One entry per hit, so felling a tree with five swings adds five Chop entries.
            if (hit == null || Player.m_localPlayer == null || hit.GetAttacker() != Player.m_localPlayer)
            {
                return;
            }
            Diary.Add(type, "", 0);
        }
    }

    /// <summary>
    /// Trees and logs both count as Chop; the two rock patches below count as Mine.
    /// </summary>
    [HarmonyPatch(typeof(TreeBase), "Damage")]
    static class TreeHitPatch
    {
        static void Prefix(HitData hit)
        {
            Mine.WorkHit(hit, Ev.Chop);
        }
    }

    [HarmonyPatch(typeof(TreeLog), "Damage")]
    static class LogHitPatch
    {
        static void Prefix(HitData hit)
        {
            Mine.WorkHit(hit, Ev.Chop);
        }
    }

    [HarmonyPatch(typeof(MineRock5), "Damage")]
    static class Rock5HitPatch
    {
        static void Prefix(HitData hit)
        {
            Mine.WorkHit(hit, Ev.Mine);
        }
    }

    [HarmonyPatch(typeof(MineRock), "Damage")]
    static class RockHitPatch
    {
        static void Prefix(HitData hit)
        {
            Mine.WorkHit(hit, Ev.Mine);
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    static class BuildPatch
    {
        static void Postfix(Player __instance, Piece piece)
        {
            // Only the local player's placements count. A piece with a `Plant` component is
            // recorded as Plant, and anything else, including a null piece, as Build.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            // A plant is a crop: it is not "built", and saying you built a farm when you planted barley is the
            // kind of wrong the player notices. GetComponent is itself the cheap "is it a plant" test.
            Diary.Add(piece != null && piece.GetComponent<Plant>() != null ? Ev.Plant : Ev.Build, "", 0);
        }
    }

    // Crafting and cooking are one method. A recipe whose finished item has food stats also counts as cooking.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    static class CraftPatch
    {
        /// <summary>
        /// When this field is not found, `Prefix` leaves the state empty and `Postfix` falls back
        /// to a blind Craft announcement.
        /// </summary>
        static readonly FieldInfo RecipeF = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");

        static void Prefix(InventoryGui __instance, Player player, out KeyValuePair<Recipe, int> __state)
        {
            // Assigned first because an out parameter must be set on every path; a null recipe in
            // the state tells `Postfix` nothing is known.
            __state = new KeyValuePair<Recipe, int>(null, 0);
            if (player != Player.m_localPlayer || RecipeF == null)
            {
                return;
            }
            Recipe r = RecipeF.GetValue(__instance) as Recipe;
            if (r == null || r.m_item == null)
            {
                return;
            }
            // The count before tells how many of the recipe's outputs actually arrived -- a selected recipe
            // you then could not afford adds nothing, so it cannot be announced as a craft.
            __state = new KeyValuePair<Recipe, int>(r, player.GetInventory().CountItems(r.m_item.m_itemData.m_shared.m_name, -1, true));
        }

        static void Postfix(Player player, KeyValuePair<Recipe, int> __state)
        {
            if (player != Player.m_localPlayer)
            {
                return;
            }
            Recipe r = __state.Key;
            if (r == null)
            {
                Diary.Add(Ev.Craft, "", 0); // recipe unreadable: fall back to a blind announcement
                return;
            }
            ItemDrop.ItemData.SharedData shared = r.m_item.m_itemData.m_shared;
            // Items counted after minus before: 10 arrows before and 30 after gives 20 made.
            int made = player.GetInventory().CountItems(shared.m_name, -1, true) - __state.Value;
            if (made <= 0 && shared.m_maxStackSize <= 1)
            {
                made = 1; // an unstackable item counts as one made
            }
            // For a stackable item a count that did not grow means nothing arrived, so nothing is
            // recorded.
            if (made <= 0)
            {
                return;
            }
            // One Craft entry per call, however many items came out.
            Diary.Add(Ev.Craft, "", 0);
            if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
            {
                // Cooking is counted in batches: 6 made from a recipe whose amount is 3 gives 2
                // Cook entries, at least 1. An amount of 0 is treated as 1.
                int done = Mathf.Max(1, made / Mathf.Max(1, r.m_amount));
                for (int i = 0; i < done; i++)
                {
                    Diary.Add(Ev.Cook, "", 0);
                }
            }
        }
    }
}
