using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Dressing a raven in a gear item. Using the item goes through the player's equip
    // queue so the equip animation plays; once the engine would equip it, the item is
    // put on the raven instead and the raven settles with a shake, feathers and a caw.
    internal static class GearDress
    {
        private const string RpcH = "RavenWatch_GearDressedH";
        private const string RpcM = "RavenWatch_GearDressedM";

        internal static void Register()
        {
            RavenFx.Register(RpcH, p => Settle(p, false));
            RavenFx.Register(RpcM, p => Settle(p, true));
        }

        internal static bool IsThing(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null &&
                   RavenGear.KeyOfPrefab(item.m_dropPrefab.name) != null;
        }

        private static Outfits.Entry EntryOf(ItemDrop.ItemData thing)
        {
            // Non-gear items give a null entry. CanPutOn and PutOn receive that null as is.
            return !IsThing(thing) ? null : Outfits.Find(RavenGear.KeyOfPrefab(thing.m_dropPrefab.name));
        }

        /// <summary>
        /// Null if the method cannot be found, and then dressing happens at once without the
        /// animation.
        /// </summary>
        private static readonly MethodInfo QueueOn =
            AccessTools.Method(typeof(Player), "QueueEquipAction");
        // Items handed to the equip queue, with which raven each is meant for.
        private static readonly Dictionary<ItemDrop.ItemData, bool> Pending =
            new Dictionary<ItemDrop.ItemData, bool>();

        internal static string Start(Player p, bool munin, ItemDrop.ItemData thing)
        {
            if (p == null || thing == null) return null;
            string denied = Outfits.CanPutOn(p, munin, EntryOf(thing));
            if (denied != null) return denied;

            // Drop entries for items no longer in the inventory.
            var gone = new List<ItemDrop.ItemData>();
            foreach (var key in Pending.Keys)
                if (!p.GetInventory().ContainsItem(key)) gone.Add(key);
            foreach (var key in gone) Pending.Remove(key);

            // The engine's later EquipItem call only dresses items recorded here. Anything else is
            // refused without effect.
            Pending[thing] = munin;
            // An equip during an attack is not queued, so the item is dressed at once.
            if (RavenSeat.EquipSeconds > 0f && QueueOn != null && !p.InAttack())
            {
                // Changes the shared item data, so every stack of this item type gets this equip
                // time.
                thing.m_shared.m_equipDuration = RavenSeat.EquipSeconds;
                try
                {
                    QueueOn.Invoke(p, new object[] { thing });
                    return null;
                }
                catch (System.Exception e)
                {
                    if (Plugin.Instance != null) Plugin.Instance.Log("Gear equip move: " + e.Message);
                }
            }
            // No animation to wait for, or queueing failed: dress right away.
            Done(p, thing);
            return null;
        }

        internal static float PoseSeconds = 1.2f;

        /// <summary>
        /// Returns false when the item was never queued for a raven, true once it has been handled,
        /// even when refused.
        /// </summary>
        internal static bool Done(Player p, ItemDrop.ItemData thing)
        {
            bool munin;
            if (thing == null || !Pending.TryGetValue(thing, out munin)) return false;
            Pending.Remove(thing);
            string denied = Outfits.PutOn(p, munin, EntryOf(thing), thing);
            // Still returns true. The entry is already removed, so a refusal is final until the
            // item is used again.
            if (denied != null) { RavenMsg.Center(p, denied, 1); return true; }
            RavenFx.Broadcast(munin ? RpcM : RpcH, p, q => Settle(q, munin));
            RavenBook.Again();
            return true;
        }

        // The raven shakes itself into the new piece, sheds a few feathers and caws.
        private static void Settle(Player p, bool munin)
        {
            var life = Shoulder.LifeOf(p, munin);
            if (life == null) return;
            ShoulderLife.Moment(p, munin, "dress", PoseSeconds);
            life.ShakeNow();
            Vector3 at = life.transform.position + Vector3.up * 0.10f;
            Feathers.Shed(at, munin, 6);
            var code = Voice.CodeOn(p, munin);
            ScreamFx.CawAt(life.transform, at, munin ? 0.9f : 1.35f, 0.45f, true, code);
        }
    }

    // Using a gear item starts dressing instead of the engine's own use. Holding
    // Shift picks the second raven.
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class GearDressUsePatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1)
        {
            // Non-gear items keep the engine's own use.
            if (!GearDress.IsThing(__1)) return true;
            Player p = __instance as Player;
            // A gear item never reaches the engine's use, even for other characters.
            if (p == null || p != Player.m_localPlayer) return false;
            bool munin = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            string denied = GearDress.Start(p, munin, __1);
            if (denied != null) RavenMsg.Center(p, denied, 1);
            return false;
        }
    }

    // A gear item is never equipped on the player; when the equip queue gets to it,
    // it goes on the raven instead.
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class GearDressEquipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!GearDress.IsThing(item)) return true;
            Player p = __instance as Player;
            // Reports the item as not equipped, so the player never holds it.
            __result = false;
            if (p != null && p == Player.m_localPlayer) GearDress.Done(p, item);
            return false;
        }
    }

}
