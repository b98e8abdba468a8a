/*
 * Turns using or equipping a raven gear item into dressing a raven instead of equipping the item
 * on the player. The UseItem prefix picks the raven (Shift for Munin) and calls Start. Start
 * records the item in Pending and either queues the game's equip action or finishes at once. The
 * EquipItem prefix routes the game's later equip to Done, which puts the gear on and broadcasts an
 * RPC so every client plays the Settle reaction.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

internal static class GearDress
{
    private const string RpcH = "RavenWatch_GearDressedH", RpcM = "RavenWatch_GearDressedM";

    internal static float PoseSeconds = 1.2f;
    private static readonly MethodInfo QueueOn = AccessTools.Method(typeof(Player), "QueueEquipAction");
    private static readonly Dictionary<ItemDrop.ItemData, bool> Pending = new Dictionary<ItemDrop.ItemData, bool>();

    internal static void Register()
    {
        RavenFx.Register(RpcH, (Player p) => Settle(p, false));
        RavenFx.Register(RpcM, (Player p) => Settle(p, true));
    }

    internal static bool IsThing(ItemDrop.ItemData item)
        => item != null && item.m_dropPrefab != null && RavenGear.KeyOfPrefab(item.m_dropPrefab.name) != null;

    private static Outfits.Entry EntryOf(ItemDrop.ItemData thing)
        => !IsThing(thing) ? null : Outfits.Find(RavenGear.KeyOfPrefab(thing.m_dropPrefab.name));

    internal static string Start(Player p, bool munin, ItemDrop.ItemData thing)
    {
        if (p == null || thing == null) return null;
        string t = Outfits.CanPutOn(p, munin, EntryOf(thing));
        if (t != null) return t;
        var gone = new List<ItemDrop.ItemData>();
        // Entries whose item has left the inventory are pruned here, so Pending does not keep
        // stale items.
        foreach (var k in Pending.Keys)
            if (!p.GetInventory().ContainsItem(k)) gone.Add(k);
        foreach (var k in gone) Pending.Remove(k);
        Pending[thing] = munin;
        // With a positive EquipSeconds, the item goes through the player's equip queue so the
        // equip timing plays out. The game later calls EquipItem, which the equip prefix turns
        // into Done. If the method was not found, the player is attacking, or the call throws,
        // Done runs immediately.
        if (RavenSeat.EquipSeconds > 0f && QueueOn != null && !p.InAttack())
        {
            thing.m_shared.m_equipDuration = RavenSeat.EquipSeconds;
            try { QueueOn.Invoke(p, new object[] { thing }); return null; }
            catch (System.Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Gear equip move: " + e.Message); }
        }
        Done(p, thing);
        return null;
    }

    internal static bool Done(Player p, ItemDrop.ItemData thing)
    {
        if (thing == null || !Pending.TryGetValue(thing, out bool munin)) return false;
        // Removing the entry first makes Done act once per Start. A repeat call finds nothing and
        // returns false.
        Pending.Remove(thing);

        string t = Outfits.PutOn(p, munin, EntryOf(thing), thing);
        if (t != null)
        {
            RavenMsg.Center(p, t, 1);
            return true;
        }
        RavenFx.Broadcast(munin ? RpcM : RpcH, p, (Player x) => Settle(x, munin));
        RavenBook.Again();
        return true;
    }

    private static void Settle(Player p, bool munin)
    {
        var life = Shoulder.LifeOf(p, munin);
        if (life == null) return;
        ShoulderLife.Moment(p, munin, "dress", PoseSeconds);
        life.ShakeNow();

        Vector3 atLife = life.transform.position + Vector3.up * 0.1f;
        Feathers.Shed(atLife, munin, 6);
        ScreamFx.CawAt(life.transform, atLife, munin ? 0.9f : 1.35f, 0.45f, true, Voice.CodeOn(p, munin));
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
internal static class GearDressUsePatch
{
    /// <summary>
    /// __1 is the item argument. Gear items never reach the original UseItem, and for anyone but
    /// the local player they are simply swallowed. An exception falls back to the original method.
    /// </summary>
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1)
    {
        try
        {
            if (!GearDress.IsThing(__1)) return true;
            var p = __instance as Player;
            if (p == null || p != Player.m_localPlayer) return false;
            bool muninHand = Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift);
            string why = GearDress.Start(p, muninHand, __1);
            if (why != null) RavenMsg.Center(p, why, 1);
            return false;
        }
        catch (System.Exception e) { PatchGuard.Fail("GearDressUsePatch", e); return true; }
    }
}

[HarmonyPatch(typeof(Humanoid), "EquipItem")]
internal static class GearDressEquipPatch
{
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        try
        {
            if (!GearDress.IsThing(item)) return true;
            var p = __instance as Player;
            // The game always sees the gear as not equipped. Only an item with a Pending entry
            // from the local player gets dressed.
            __result = false;
            if (p != null && p == Player.m_localPlayer) GearDress.Done(p, item);
            return false;
        }
        catch (System.Exception e) { PatchGuard.Fail("GearDressEquipPatch", e); return true; }
    }
}
