/*
 * Harmony patches on the game's AI, attack, damage, HUD and equipment methods that route into
 * Shadow. The sight and hearing prefixes skip the game's checks with a false result whenever
 * Shadow.HiddenFrom says the target is hidden from that watcher, and the UpdateTarget postfix
 * drops a target a monster already holds. The attack prefix ends the local player's shadow and
 * opens the strike window. The Damage prefix passes its verdict to the postfix through __state, so
 * only a real shadow strike staggers. Guarded bodies hand exceptions to PatchGuard.Fail, and a
 * failing prefix returns true so the game's own method still runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Monsters cannot see a shade.
    [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new Type[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) })]
    internal static class ShadowSeePatch
    {
        // Of the seven parameters only me and target are bound. Returning false skips the original
        // with __result forced false; returning true leaves the decision to the game.
        private static bool Prefix(Transform me, Character target, ref bool __result)
        {
            try
            {
                // t0 is read only while Perf.On, so the timing costs nothing when profiling is
                // off.
                long t0 = Perf.On ? Perf.Now : 0L;
                bool hidden = Shadow.HiddenFrom(target, me);
                if (Perf.On) Perf.Add(t0);
                if (!hidden) return true;
                __result = false;
                return false;
            }
            catch (Exception ex) { PatchGuard.Fail("ShadowSeePatch", ex); return true; }
        }
    }

    // Monsters cannot hear a shade.
    [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new Type[] { typeof(Transform), typeof(float), typeof(Character) })]
    internal static class ShadowHearPatch
    {
        private static bool Prefix(Transform me, Character target, ref bool __result)
        {
            try
            {
                // Same rule as sight: a boss still hears unless Shadow.FoolsBosses is set.
                if (!Shadow.HiddenFrom(target, me)) return true;
                __result = false;
                return false;
            }
            catch (Exception ex) { PatchGuard.Fail("ShadowHearPatch", ex); return true; }
        }
    }

    // A monster whose target is in the shadow drops it.
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class ShadowSensePatch
    {
        /// <summary>
        /// Runs after the original and writes false into its two by-ref flags when the current
        /// target is hidden from this monster.
        /// </summary>
        private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            try
            {
                // Target is null if the m_targetCreature field was not found; Shadow.Anyone avoids
                // reflection while nobody is in the shadow.
                if (Target == null || !Shadow.Anyone) return;
                var t = Target.GetValue(__instance) as Character;
                if (t == null || !Shadow.HiddenFrom(t, __instance.transform)) return;
                canHearTarget = canSeeTarget = false;
                Forget(__instance, t);
            }
            catch (Exception ex) { PatchGuard.Fail("ShadowSensePatch", ex); }
        }
        // Clears the target on the owning client and, at most every 5 s per monster, its alert.
        internal static void Forget(MonsterAI ai, Character who)
        {
            // Shadow.Calm calls this for every monster, so the target must still be exactly who
            // and still hidden.
            if (Target == null || ai == null || Target.GetValue(ai) as Character != who) return;
            if (!Shadow.HiddenFrom(who, ai.transform)) return;
            var mine = ai.GetComponent<ZNetView>();
            // Only the client owning the monster's ZNetView changes its target; every other client
            // returns here.
            if (mine == null || !mine.IsValid() || !mine.IsOwner()) return;
            Target.SetValue(ai, null);
            int k = ai.GetInstanceID();
            float t0;
            // The target is already cleared; only the alert is rate-limited. Example: calmed at 10
            // s, again at 12 s returns here (2 < 5), at 16 s the alert is cleared and 16 stored.
            if (Calmed.TryGetValue(k, out t0) && Time.time - t0 < 5f) return;
            // At 201 keys the whole map is emptied, so every monster's cooldown restarts at once.
            if (Calmed.Count > 200) Calmed.Clear(); // instance ids of dead monsters pile up
            Calmed[k] = Time.time;
            if (SetAlerted != null) SetAlerted.Invoke(ai, new object[] { false });
        }
        private static readonly System.Collections.Generic.Dictionary<int, float> Calmed = new System.Collections.Generic.Dictionary<int, float>();
        private static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly MethodInfo SetAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");
    }

    // Any attack of the local player breaks the shadow and opens the strike window.
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    internal static class ShadowAttackPatch
    {
        private static readonly FieldInfo Owner = AccessTools.Field(typeof(Attack), "m_character");

        private static void Prefix(Attack __instance)
        {
            try
            {
                var p = Player.m_localPlayer;
                // Only attacks whose m_character is the local player, while that player is in the
                // shadow.
                if (p == null || Owner == null || Owner.GetValue(__instance) as Player != p || !Shadow.On(p)) return;
                if (__instance.m_attackType == Attack.AttackType.None) return;
                // strike: true starts the 3 s window checked by Shadow.Strikes.
                Shadow.Reveal(p, strike: true);
            }
            catch (Exception ex) { PatchGuard.Fail("ShadowAttackPatch", ex); }
        }
    }

    // The blow out of the dark: multiplied damage, the target's alert reset, and a stagger after the hit.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    [HarmonyBefore("treextr.pathofvalheiman")]
    internal static class ShadowStrikePatch
    {
        private static readonly FieldInfo Alerted = AccessTools.Field(typeof(BaseAI), "m_alerted");

        /// <summary>
        /// __state stays false unless every check passes; Harmony hands it to Postfix. A hit with
        /// m_skillRaiseAmount at or below -1 never counts.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, out bool __state)
        {
            __state = false;
            try
            {
                var me = Player.m_localPlayer;
                __state = false;
                if (hit == null || me == null || hit.m_attacker != me.GetZDOID() || hit.m_skillRaiseAmount <= -1f
                    || !Shadow.Strikes(__instance)) return;

                __state = true;
                // Example: StrikeMultiplier 3 with the "shadow" facet on gives ×6; a multiplier
                // below 1 is raised to 1.
                hit.ApplyModifier(Mathf.Max(1f, Shadow.StrikeMultiplier) * (Facets.On("shadow") ? 2f : 1f));
                hit.m_backstabBonus = 1f; // the weapon's own backstab bonus doesn't stack on top
                var ai = __instance.GetBaseAI();
                // Clears the victim's alert directly through reflection, skipped if the field is
                // missing.
                if (ai != null && Alerted != null) Alerted.SetValue(ai, false);
                Shadow.StrikeFx(__instance, hit);
            }
            catch (Exception ex) { PatchGuard.Fail("ShadowStrikePatch", ex); }
        }

        private static void Postfix(Character __instance, HitData hit, bool __state)
        {
            try
            {
                // Runs after Damage has applied the hit, so a target it killed is not staggered.
                if (!__state || __instance == null || __instance.IsDead() || !Shadow.Stun) return;
                // Without a hit, the stagger pushes toward the target's back.
                __instance.Stagger(hit != null ? hit.m_dir : -__instance.transform.forward);
            }
            catch (Exception ex) { PatchGuard.Fail("ShadowStrikePatch", ex); }
        }
    }

    // Other players in the shadow get no name or health bar.
    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    internal static class ShadowHudPatch
    {
        private static void Postfix(Character c, ref bool __result)
        {
            // Flagged reads InShadow, which TickOthers fills from the other players' network
            // flags, so the local player and non-players always keep their bars.
            if (__result && c != null && c != Player.m_localPlayer && c.IsPlayer() && Shadow.Flagged(c)) __result = false;
        }
    }

    // Gear attached while in the shadow.
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    internal static class ShadowGearItemPatch
    {
        /// <summary>
        /// __result is the object just attached; NewGear hides or fades it only while a shadow is
        /// active.
        /// </summary>
        private static void Postfix(VisEquipment __instance, GameObject __result) { Shadow.NewGear(__instance, __result); }
    }

    [HarmonyPatch(typeof(VisEquipment), "AttachBackItem")]
    internal static class ShadowGearBackPatch
    {
        private static void Postfix(VisEquipment __instance, GameObject __result) { Shadow.NewGear(__instance, __result); }
    }

    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
    internal static class ShadowGearArmorPatch
    {
        /// <summary>
        /// AttachArmor yields several objects; each is handed to NewGear, and a null list is
        /// skipped.
        /// </summary>
        private static void Postfix(VisEquipment __instance, System.Collections.Generic.List<GameObject> __result)
        {
            if (__result != null) foreach (var go in __result) Shadow.NewGear(__instance, go);
        }
    }
}
