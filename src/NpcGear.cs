using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A person's own things: the cells of the gear box on its back (kept in its locker, not in
    /// the box's ZDO), the clothes a player dressed it in (marked "look"), its weapons near and
    /// far and its shield, drawn only for a fight, and a torch carried after dark.
    /// </summary>
    internal sealed class NpcGear : MonoBehaviour
    {
        internal static readonly Dictionary<Container, NpcGear> Boxes = new Dictionary<Container, NpcGear>();
        internal static readonly int KGear = "RavenWatch_npcGear".GetStableHashCode();
        const string LookKey = "RavenWatch_look";

        NpcActor _a;
        Container _box;
        internal ItemDrop.ItemData Near, Far, Shield;

        internal Inventory Cells => _box != null ? _box.GetInventory() : null;

        void Awake()
        {
            _a = GetComponent<NpcActor>();
            _box = GetComponentInChildren<Container>(true);
            if (_box != null) Boxes[_box] = this;
        }

        void OnDestroy() { if (_box != null) Boxes.Remove(_box); }

        internal void Keep()
        {
            if (Cells == null || _a == null || !NpcLocker.Ready(_a)) return;
            var pkg = new ZPackage();
            Cells.Save(pkg);
            NpcLocker.Set(_a, KGear, pkg.GetBase64());
        }

        /// <summary>The person is gone for good: what the box held falls where it stood.</summary>
        internal void DropAll()
        {
            Inventory inv = Cells;
            if (inv == null) return;
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                ItemDrop.DropItem(it, it.m_stack, transform.position + Vector3.up * 0.5f + Random.insideUnitSphere * 0.3f, Quaternion.identity);
            inv.RemoveAll();
            Keep();
        }

        internal void Read()
        {
            string raw = _a != null ? NpcLocker.Get(_a, KGear) : null;
            if (Cells != null && !string.IsNullOrEmpty(raw)) Cells.Load(new ZPackage(raw));
        }

        internal static void Look(ItemDrop.ItemData it, bool on)
        {
            if (it == null) return;
            if (on) it.m_customData[LookKey] = "1"; else it.m_customData.Remove(LookKey);
        }

        static bool IsLook(ItemDrop.ItemData it) => it != null && it.m_customData.ContainsKey(LookKey);

        /// <summary>What it wears in that place because a player dressed it so.</summary>
        internal ItemDrop.ItemData LookIn(ItemDrop.ItemData.ItemType type)
        {
            if (Cells != null) foreach (ItemDrop.ItemData it in Cells.GetAllItems()) if (IsLook(it) && it.m_shared.m_itemType == type) return it;
            return null;
        }

        /// <summary>Its own outfit, with what a player gave it to wear in place of the same kind.</summary>
        internal List<ItemDrop.ItemData> Choose(List<ItemDrop.ItemData> own)
        {
            var r = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in own) if (LookIn(it.m_shared.m_itemType) == null) r.Add(it);
            if (Cells != null) foreach (ItemDrop.ItemData it in Cells.GetAllItems()) if (IsLook(it)) r.Add(it.Clone());
            return r;
        }

        static readonly HashSet<ItemDrop.ItemData.ItemType> Clothes = new HashSet<ItemDrop.ItemData.ItemType>
        {
            ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Utility,
        };

        internal static bool IsClothes(ItemDrop.ItemData it) => it != null && Clothes.Contains(it.m_shared.m_itemType);

        /// <summary>A thing a person can wear or hold: the game's own item with a picture, not a creature's.</summary>
        internal static bool Wearable(ItemDrop drop)
        {
            if (drop == null || drop.m_itemData.m_shared.m_icons == null || drop.m_itemData.m_shared.m_icons.Length == 0) return false;
            ItemDrop.ItemData.ItemType t = drop.m_itemData.m_shared.m_itemType;
            return Clothes.Contains(t) || drop.m_itemData.IsWeapon() || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Torch;
        }

        internal static bool Wearable(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return go != null && Wearable(go.GetComponent<ItemDrop>());
        }

        internal static bool Ranged(ItemDrop.ItemData it)
        {
            if (it == null) return false;
            Skills.SkillType s = it.m_shared.m_skillType;
            return it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || s == Skills.SkillType.Bows || s == Skills.SkillType.Crossbows
                || s == Skills.SkillType.ElementalMagic || s == Skills.SkillType.BloodMagic;
        }

        /// <summary>Its weapon is out only while it fights.</summary>
        internal static bool InHand(NpcActor a) => a != null && a.Mind != null && a.Mind.NowLayer == NpcMind.Layer.Fight;

        internal static void Sheathe(Humanoid body, bool animated)
        {
            if (body != null) body.HideHandItems(false, animated);
        }

        /// <summary>Every frame: the weapon drawn for a fight, put away after.</summary>
        internal static void Stance(NpcActor a)
        {
            Humanoid body = a != null && a.Owned ? a.GetComponent<Humanoid>() : null;
            if (body == null || a.Gear == null || a.Gear.Near == null && a.Gear.Far == null) return;
            bool want = InHand(a), has = body.GetRightItem() != null;
            if (want && !has) body.ShowHandItems(false, true);
            else if (!want && has && !IsTorch(body.GetRightItem())) Sheathe(body, true);
        }

        static bool IsTorch(ItemDrop.ItemData it) => it != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;

        /// <summary>After a chore the hands are its own again: its near weapon back, put away.</summary>
        internal static void AtEase(NpcActor a, Humanoid h)
        {
            NpcGear g = a != null ? a.Gear : null;
            ItemDrop.ItemData own = g != null ? g.Near ?? g.Far : null;
            if (h == null || own == null || !h.GetInventory().ContainsItem(own)) return;
            h.EquipItem(own, false);
            if (!InHand(a)) Sheathe(h, false);
        }

        /// <summary>A tick: after dark, out of doors, a torch from its cells in the hand.</summary>
        internal static void Carry(NpcActor a)
        {
            Humanoid h = a != null && a.Owned ? a.GetComponent<Humanoid>() : null;
            if (h == null || a.Gear == null || a.Gear.Cells == null || InHand(a)) return;
            bool dark = EnvMan.instance != null && EnvMan.IsNight() && !h.InInterior();
            ItemDrop.ItemData held = null;
            foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems()) if (IsTorch(it)) held = it;
            if (dark && held == null)
                foreach (ItemDrop.ItemData it in a.Gear.Cells.GetAllItems())
                    if (IsTorch(it)) { ItemDrop.ItemData t = it.Clone(); if (h.GetInventory().AddItem(t)) h.EquipItem(t, false); break; }
            if (!dark && held != null) { h.UnequipItem(held, false); h.GetInventory().RemoveItem(held); AtEase(a, h); }
        }

        internal static IEnumerable<NpcMenu.Button> MenuButtons()
        {
            yield return new NpcMenu.Button
            {
                Order = 60, Title = Lang.K("Речі"), Icon = "n-ingredients",
                Desc = a => Lang.T("Відкрити його комірки: тут лежить те, що ти йому дав."),
                Not = a => a.Gear == null || a.Gear._box == null ? Lang.T("Нема в нього комірок.") : null,
                Do = (a, p) => { a.Gear.Read(); InventoryGui.instance.Show(a.Gear._box); return null; }
            };
        }
    }
}
