using HarmonyLib;

namespace WeldaVex
{
    // Hover a bed: when a resident has a line for it, that line replaces the hover text.
    [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
    [HarmonyPriority(Priority.Last)]
    internal static class NpcBedHoverPatch
    {
        /// <summary>
        /// Priority.Last makes this postfix run after other GetHoverText postfixes, so a resident's
        /// line overrides their text.
        /// </summary>
        private static void Postfix(Bed __instance, ref string __result)
        {
            // A null line leaves the original hover text in place; any exception is reported and
            // the original text kept.
            try { string line = NpcResident.GivenLine(__instance); if (line != null) __result = line; }
            catch (System.Exception ex) { PatchGuard.Fail("NpcBedHoverPatch", ex); }
        }
    }
}
