using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Marks which monster is thinking, so the dome checks below apply to it alone.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    static class DomeThinkPatch
    {
        static void Prefix(MonsterAI __instance)
        {
            try
            {
                Dome.Thinking = __instance;
                // Cleared at the start too, so a dome found in an earlier think is never carried
                // into this one.
                Dome.ThinkingAbout = null;
            }
            catch (System.Exception e)
            {
                PatchGuard.Fail("DomeThinkPatch", e);
            }
        }

        static void Postfix()
        {
            try
            {
                // Cleared after the think so area checks outside a monster's think see no thinking
                // monster and fall back to the game's own answer.
                Dome.Thinking = null;
                Dome.ThinkingAbout = null;
            }
            catch (System.Exception e)
            {
                PatchGuard.Fail("DomeThinkPatch", e);
            }
        }
    }

    // A standing dome is a no-monster area to any thinking monster but a boss.
    [HarmonyPatch(typeof(EffectArea), "IsPointInsideNoMonsterArea")]
    static class DomeAreaPatch
    {
        static void Postfix(Vector3 p, ref EffectArea __result)
        {
            MonsterAI ai = Dome.Thinking;
            // A real area found by the game is kept; only with none there and a monster thinking
            // is a dome offered.
            if (__result != null || ai == null) return;
            Dome.State s = Dome.At(p);
            if (s == null) return;
            Character c = ai.GetComponent<Character>();
            if (c == null || c.IsBoss()) return;
            // Recorded so the Flee patch in this same think knows which dome to walk round.
            Dome.ThinkingAbout = s;
            __result = Dome.Area();
        }
    }

    // Close to a dome counts as close to a no-monster area, with the area put on the dome.
    [HarmonyPatch(typeof(EffectArea), "IsPointCloseToNoMonsterArea")]
    static class DomeNearPatch
    {
        static void Postfix(Vector3 p, ref EffectArea __result)
        {
            MonsterAI ai = Dome.Thinking;
            if (__result != null || ai == null) return;
            Dome.State s = Dome.Near(p, 4f);
            if (s == null) return;
            Character c = ai.GetComponent<Character>();
            if (c == null || c.IsBoss()) return;
            __result = Dome.AreaAt(s.Pos);
        }
    }

    // A monster kept out of a dome walks along its edge instead of fleeing.
    [HarmonyPatch(typeof(BaseAI), "Flee")]
    static class DomeFleePatch
    {
        static bool Prefix(BaseAI __instance, float dt, ref bool __result)
        {
            try
            {
                Dome.State s = Dome.ThinkingAbout;
                MonsterAI ai = __instance as MonsterAI;
                // Only the monster that found a dome in this think is steered; any other flee, or
                // no steering, runs the game's own flee.
                if (s == null || ai == null || !ReferenceEquals(ai, Dome.Thinking) || !Dome.CanProwl())
                    return true;
                try
                {
                    Dome.Prowl(ai, s, dt);
                }
                catch (System.Exception e)
                {
                    if (Plugin.Instance != null) Plugin.Instance.Log("Dome prowl failed: " + e.Message);
                    // A failed prowl falls back to the game's flee for this step.
                    return true;
                }
                __result = true;
                // Skipping the game's flee reports it as done, so the monster circles instead of
                // running off.
                return false;
            }
            catch (System.Exception e)
            {
                PatchGuard.Fail("DomeFleePatch", e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class DomeDamagePatch
    {
        static bool Prefix(Character __instance, HitData hit)
        {
            // Returning false skips the game's damage handler, so a refused blow does nothing.
            try { return !Dome.Refuses(__instance, hit); }
            catch (System.Exception e)
            {
                PatchGuard.Fail("DomeDamagePatch", e);
                return true;
            }
        }
    }

    // The local player's environment effects are updated knowing whether he
    // stands inside a dome.
    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
    static class DomeShelterPatch
    {
        static void Prefix(Player __instance)
        {
            // Cleared before the try so a failure leaves the player unsheltered, not a value from
            // an earlier call.
            Dome.Sheltering = false;
            try
            {
                Dome.Sheltering = __instance == Player.m_localPlayer
                    && Dome.Inside(__instance.transform.position);
            }
            catch { }
        }

        /// <summary>
        /// Cleared after the update so wet checks made elsewhere are not turned dry.
        /// </summary>
        static void Postfix() { Dome.Sheltering = false; }
    }

    // Inside a dome the local player counts as sheltered.
    [HarmonyPatch(typeof(Player), "InShelter")]
    static class DomeRoofPatch
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            if (__result) return;
            try
            {
                if (Dome.Roofed(__instance)) __result = true;
            }
            catch { }
        }
    }

    // Under a dome the weather is not wet.
    [HarmonyPatch(typeof(EnvMan), "IsWet")]
    static class DomeWetPatch
    {
        static bool Prefix(ref bool __result)
        {
            // Only while the local player's environment effects are being updated inside a dome is
            // the weather dry; everywhere else the game decides.
            if (!Dome.Sheltering) return true;
            __result = false;
            return false;
        }
    }

    // A fire inside a dome does not get wet.
    [HarmonyPatch(typeof(Fireplace), "CheckWet")]
    static class DomeFirePatch
    {
        static void Postfix(Fireplace __instance, ref bool ___m_wet)
        {
            // Only a fire the game already found wet is looked at; a dry one needs nothing.
            if (!___m_wet) return;
            try
            {
                if (Dome.Inside(__instance.transform.position)) ___m_wet = false;
            }
            catch { }
        }
    }
}
