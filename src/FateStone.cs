using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

// Fate stone (Камінь Долі): re-rolls the boon and bane of a raven on the shoulder. The stone is
// used up only when the reroll is done.
internal static class FateStone
{
    /// <summary>Opens the raven pick for the stone. Always returns false: the stone is used up
    /// by the reroll itself, not here.</summary>
    internal static bool Use(Player p, Inventory inventory, ItemDrop.ItemData item)
    {
        // Only the local player may use the stone, and never while a rite is playing.
        if (p == null || p != Player.m_localPlayer || FateRite.Busy) return false;
        if (Trust.Worn(false) == null && Trust.Worn(true) == null)
        { RavenMsg.Center(p, Lang.T("Посади на плече ворона,\nякому хочеш змінити долю."), 1); return false; }
        // The bag is closed so the raven pick is not hidden behind it.
        if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        RavenBook.ShowRavenPick(new RavenPick
        {
            Title = Lang.T("Камінь долі"),
            Say   = Lang.T("Підніми камінь до ворона — і доля його перекинеться: нове благо й новий тягар."),
            Sub   = Lang.T("Старої долі вже не повернути. Обери, кому змінити:"),
            WhyNot = munin => WhyNot(p, munin),
            Note   = munin => Perks.Rolled(Trust.Worn(munin)) ? Perks.Short(Trust.Worn(munin)) : Lang.T("доля ще прихована"),
            Act    = munin => Reroll(p, munin),
        });
        // Returning false keeps the game from consuming the stone; the reroll removes it itself.
        return false;
    }

    /// <summary>
    /// Null means this bird may be rerolled; any text is the reason it may not.
    /// </summary>
    private static string WhyNot(Player p, bool munin)
    {
        var it = Trust.Worn(munin);
        if (it == null) return Lang.T("не на плечі");
        if (Trust.Stranger(it, p)) return Lang.F("не твій: долю йому міняє лише {0}", Trust.OwnerName(it));
        return null;
    }

    private static string Reroll(Player p, bool m)
    {
        // A second pick while the rite plays would reroll twice and take two stones.
        if (FateRite.Busy) return null; // double select
        string why = WhyNot(p, m);
        // The checks are run again at pick time, since the bird may have left the shoulder since
        // the pick opened.
        if (why != null) return RavenItem.Name(m) + ": " + why + ".";

        // The stone has to be in the bag; one is removed once the reroll is done.
        ItemDrop.ItemData stone = null;
        // The first stone in the bag is taken; a missing stone stops the reroll before any change.
        foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
            if (RavenItem.IsReroll(i)) { stone = i; break; }
        if (stone == null) return Lang.T("Каменя долі в сумці нема.");

        var it = Trust.Worn(m);
        string before = Perks.Short(it);
        // The perks are rerolled and backed up before the stone is removed, so a failure here
        // leaves the stone in the bag.
        Perks.Reroll(it, m);
        Backup.Save(p, it);
        p.GetInventory().RemoveOneItem(stone);
        if (Plugin.Instance != null) Plugin.Instance.Log("Fate stone: " + RavenItem.Name(m) + " " + before + " -> " + Perks.Short(it));

        FateRite.Play(p, m, it, RavenItem.Name(m) + ": " + Perks.Short(it));
        return null;
    }
}

/// <summary>
/// A second prefix on the same method follows; both run first, and each passes on items that are
/// not its own.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
internal static class FateStoneUsePatch
{
    /// <summary>
    /// Runs first so no other use logic acts on the stone before it is turned aside.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1)
    {
        try
        {
            if (!RavenItem.IsReroll(__1)) return true;
            FateStone.Use(__instance as Player, __0, __1);
            // The game's own use is always skipped for the stone, whatever Use returned.
            return false;
        }
        catch (Exception e) { PatchGuard.Fail("FateStoneUsePatch", e); return true; }
    }
}

// Stones and feathers used through Player.ConsumeItem take the same path as through Humanoid.UseItem.
[HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
internal static class RavenRerollPatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
    {
        // The feather's result is passed on as the consume result; the reroll's result is always
        // false, so the stone is not consumed here.
        if (RavenItem.IsFeather(item)) { __result = FeatherUsePatch.Use(__instance); return false; }
        if (!RavenItem.IsReroll(item)) return true;
        __result = FateStone.Use(__instance, inventory, item);
        return false;
    }
}

// Odin's feather: acts on a raven's running carry errand; otherwise it only says it has no use now.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
internal static class FeatherUsePatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1)
    {
        try
        {
            if (!RavenItem.IsFeather(__1)) return true;
            Use(__instance as Player);
            return false;
        }
        catch (Exception e) { PatchGuard.Fail("FeatherUsePatch", e); return true; }
    }

    internal static bool Use(Player p)
    {
        if (p == null || p != Player.m_localPlayer) return false;
        var er = Errands.Of(p);
        // Only a running errand whose current step is a carry step is acted on; anything else just
        // shows the message.
        if (er != null && er.Def != null && er.Current is CarryStep) return Errands.Act(p);
        RavenMsg.Center(p, Lang.T("Зараз перо Одіна ні до чого."), 1);
        return false;
    }
}

// Redraws the bag through the game's Inventory.Changed, looked up by name once: the overload with
// the most bool parameters, each passed false. A missing method is logged once.
internal static class InvRedraw
{
    private static MethodInfo _m;
    private static object[] _args;
    private static bool _looked;

    internal static void Changed(Inventory inv)
    {
        if (inv == null) return;
        // The lookup runs once, even when it fails, so a missing method is logged only once.
        if (!_looked)
        {
            _looked = true;
            MethodInfo best = null;
            // Public and non-public alike: whether the game's own method is public is not something to
            // depend on across patch levels.
            foreach (var m in typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (m.Name != "Changed") continue;
                var ps = m.GetParameters();
                bool bools = true;
                foreach (var pr in ps) if (pr.ParameterType != typeof(bool)) bools = false;
                // On a tie in parameter count the first overload found is kept.
                if (bools && (best == null || ps.Length > best.GetParameters().Length)) best = m;
            }
            _m = best;
            if (_m != null)
            {
                _args = new object[_m.GetParameters().Length];
                // Every bool is passed false, one per parameter of the chosen overload.
                for (int i = 0; i < _args.Length; i++) _args[i] = false;
            }
            else if (Plugin.Instance != null)
                Plugin.Instance.Log("Inventory redraw: the game's Inventory.Changed not found");
        }
        if (_m == null) return;
        try { _m.Invoke(inv, _args); }
        catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Inventory redraw failed: " + e.Message); }
    }
}
