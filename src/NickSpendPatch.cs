using HarmonyLib;

namespace WeldaVex
{
    // Counts the coins a purchase at the trader panel takes from the local player and
    // reports the spent amount.
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.BuySelectedItem))]
    internal static class NickSpendPatch
    {
        private static int Coins(Player p)
        {
            // No local player counts as zero coins.
            return p != null ? p.GetInventory().CountItems("$item_coins", -1, true) : 0;
        }

        private static void Prefix(out int __state)
        {
            __state = Coins(Player.m_localPlayer);
        }

        /// <summary>
        /// Harmony hands over the pre-purchase count through __state. Only a drop in coins is
        /// reported, so a failed or free purchase (delta zero or below) reports nothing.
        /// </summary>
        private static void Postfix(int __state)
        {
            try
            {
                int delta = __state - Coins(Player.m_localPlayer);
                if (delta > 0) Nicks.OnSpent(Player.m_localPlayer, delta);
            }
            catch (System.Exception ex) { PatchGuard.Fail("NickSpendPatch", ex); }
        }
    }
}
