using HarmonyLib;

namespace WeldaVex;

/// Reports a held NPC as attached while the hold is on, so its movement is not cleared.
[HarmonyPatch(typeof(Character), nameof(Character.IsAttached))]
internal static class NpcAttachedPatch
{
    private static void Postfix(Character __instance, ref bool __result)
    {
        try
        {
            // Only flips a false result; a character the game already reports as attached is left
            // alone. The cheap Count check runs before the dictionary lookup on every call.
            if (!__result && NpcBody.HoldOn && NpcBody.Held.Count > 0 && NpcBody.Held.ContainsKey(__instance))
            {
                __result = true;
            }
        }
        catch (System.Exception e)
        {
            PatchGuard.Fail(nameof(NpcAttachedPatch), e);
        }
    }
}

/// Re-anchors a held NPC after each Character.UpdateMotion pass.
[HarmonyPatch(typeof(Character), "UpdateMotion")]
internal static class NpcHoldPatch
{
    private static void Postfix(Character __instance)
    {
        // Exits before the try so the common no-hold case costs nothing per motion update.
        if (NpcBody.Held.Count == 0 || !NpcBody.HoldOn)
        {
            return;
        }
        try
        {
            if (NpcBody.Held.TryGetValue(__instance, out var body) && body != null)
            {
                // Runs after UpdateMotion so the anchor overrides any position change made this
                // pass.
                body.Hold();
            }
        }
        catch (System.Exception e)
        {
            PatchGuard.Fail(nameof(NpcHoldPatch), e);
        }
    }
}
