using HarmonyLib;

namespace WeldaVex
{
  // Snapshot the real Vanilla_ prefabs before anything else renamed them.
  [HarmonyPatch(typeof(ZNetScene), "Awake")]
  internal static class WsVanillaPatch
  {
    [HarmonyPriority(Priority.First)]
    private static void Prefix(ZNetScene __instance) => WsCatalog.SnapshotVanilla(__instance);
  }
}
