// Stand-in for Valheim's Humanoid (no engine here): inventory, equipment slots, item use, attacks and blocking as plain values.
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    [System.Serializable] public class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }
    [System.Serializable] public class RandomItem { public GameObject m_prefab; public float m_chance = 0.5f; }
    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0], m_randomArmor = new GameObject[0], m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public bool m_aiCannotTargetOthers;
    public EffectList m_pickupEffects = new EffectList(), m_equipEffects = new EffectList(), m_consumeItemEffects = new EffectList(), m_perfectBlockEffect = new EffectList();
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected float m_blockTimer = 9999f;
    protected bool m_blocking;   // the block held (the right mouse button for a player)
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    protected ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);   // each body its own bag, never the prefab's
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() { return m_inventory; }
    /// <summary>
    /// autoequip is ignored in this stub, so a picked-up item is never equipped here, while
    /// Valheim's Pickup can equip it at once.
    /// </summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup(autoPickupDelay) || !m_inventory.AddItem(drop.m_itemData)) return false;
        m_pickupEffects.Create(transform.position, Quaternion.identity);
        if (this is Player p) { p.ShowPickupMessage(drop.m_itemData, drop.m_itemData.m_stack); p.AddStat(PlayerStatType.ItemsPickedUp); }
        drop.DestroyDrop();
        return true;
    }

    // Dropping from the bag (an item dragged out of it): the amount leaves the bag and lies on the ground ahead, not picked up again on its own.
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount == 0 || item == null) return false;
        if (item.m_shared.m_questItem) { Message(MessageHud.MessageType.Center, "$msg_cantdrop"); return false; }
        amount = Mathf.Min(amount, item.m_stack);
        UnequipItem(item, false);
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + transform.up, transform.rotation);
        if (drop == null) return false;
        inventory.RemoveItem(item, amount);
        if (IsPlayer()) drop.OnPlayerDrop();
        Message(MessageHud.MessageType.TopLeft, "$msg_dropped " + drop.m_itemData.m_shared.m_name, drop.m_itemData.m_stack, drop.m_itemData.GetIcon());
        return true;
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: Swap(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Swap(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Swap(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Swap(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: Swap(ref m_utilityItem, item); break;
            case ItemDrop.ItemData.ItemType.Trinket: Swap(ref m_trinketItem, item); break;
            case ItemDrop.ItemData.ItemType.Ammo: Swap(ref m_ammoItem, item); break;
            case ItemDrop.ItemData.ItemType.Shield: Swap(ref m_leftItem, item); break;
            case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: Swap(ref m_rightItem, null); Swap(ref m_leftItem, item); break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: Swap(ref m_leftItem, null); Swap(ref m_rightItem, item); break;
            default: Swap(ref m_rightItem, item); break;
        }
        if (triggerEquipEffects) m_equipEffects.Create(transform.position, Quaternion.identity);
        SetupVisEquipment();
        return true;
    }
    void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        if (item != null) item.m_equipped = true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
    }
    protected void SetupVisEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetRightItem(Hash(m_rightItem));
        m_visEquipment.SetLeftItem(Hash(m_leftItem), m_leftItem != null ? m_leftItem.m_variant : 0);
        m_visEquipment.SetChestItem(Hash(m_chestItem));
        m_visEquipment.SetLegItem(Hash(m_legItem));
        m_visEquipment.SetHelmetItem(Hash(m_helmetItem));
        m_visEquipment.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0);
        m_visEquipment.SetUtilityItem(Hash(m_utilityItem));
    }
    static int Hash(ItemDrop.ItemData item) { return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0; }
    public void UnequipAllItems() { foreach (ItemDrop.ItemData item in GetEquippedItems()) UnequipItem(item, false); }
    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData i in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem }) if (i != null) list.Add(i);
        return list;
    }
    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && GetEquippedItems().Contains(item); }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        // Used by its hotbar key (not from the bag screen) while the crosshair is on a thing that takes items: the item goes to that thing.
        if (!fromInventoryGui && this is Player pl && pl.GetHoverObject() != null && pl.GetHoverObject().GetComponentInParent<Interactable>() is Interactable target && target.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item);
        else if (this is Player player) player.ToggleEquipped(item);
        else if (item.IsEquipable()) { if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item); }
    }
    /// <summary>
    /// This stub always consumes and returns true, with no check that the item can be consumed, and
    /// it ignores checkWorldLevel; Valheim's version first refuses items that cannot be consumed.
    /// </summary>
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        m_consumeItemEffects.Create(transform.position, Quaternion.identity);
        inventory.RemoveOneItem(item);
        return true;
    }

    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem ?? m_leftItem ?? (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null); }
    protected ItemDrop.ItemData GetCurrentBlocker() { return m_leftItem ?? GetCurrentWeapon(); }
    /// <summary>
    /// The animation argument is ignored in this stub, unlike Valheim, where hiding or showing hand
    /// items can play an animation.
    /// </summary>
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem != null) { m_hiddenRightItem = m_rightItem; UnequipItem(m_rightItem, false); }
        if (!onlyRightHand && m_leftItem != null) { m_hiddenLeftItem = m_leftItem; UnequipItem(m_leftItem, false); }
    }
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_hiddenRightItem != null) EquipItem(m_hiddenRightItem, false);
        if (!onlyRightHand && m_hiddenLeftItem != null) EquipItem(m_hiddenLeftItem, false);
        m_hiddenRightItem = null;
        if (!onlyRightHand) m_hiddenLeftItem = null;
    }
    /// <summary>
    /// These are fixed values in this stub: a weapon always counts as loaded and a bow is never
    /// being drawn, while Valheim tracks reloading and bow draw on the current weapon.
    /// </summary>
    public bool IsWeaponLoaded() { return true; }
    public bool IsDrawingBow() { return false; }
    public override bool InAttack() { return m_currentAttack != null; }
    // A swing that has run its time ends, and the next can start. A held block counts its time from 0 (-1: none held).
    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_currentAttack != null && m_currentAttack.Update(Time.fixedDeltaTime)) m_currentAttack = null;
        m_blockTimer = !m_blocking ? -1f : m_blockTimer < 0f || m_blockTimer >= 9999f ? 0f : m_blockTimer + Time.fixedDeltaTime;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null) return false;
        m_currentAttack = attack.Clone();
        m_currentAttackIsSecondary = secondaryAttack;
        return m_currentAttack.Start(this, weapon);
    }
    public bool IsBlocking() { return m_blockTimer >= 0f && m_blockTimer < 9999f; }
    /// <summary>
    /// This stub only scales the hit by 1 - blockPower / damage, with no stamina cost, parry timing
    /// or stagger as in Valheim, and it ignores the attacker. For example, block power 20 against
    /// 50 total damage leaves 0.6 of the hit, and 60 block power clamps to 0, so the whole hit is
    /// blocked.
    /// </summary>
    protected bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null || !IsBlocking() || !hit.m_blockable) return false;
        hit.ApplyModifier(Mathf.Clamp01(1f - blocker.m_shared.m_blockPower / Mathf.Max(1f, hit.GetTotalDamage())));
        return true;
    }
    protected override void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        BlockAttack(hit, hit.GetAttacker());
        base.ApplyDamage(hit, showDamageText, triggerEffects, mod);
    }
    protected virtual void OnRagdollCreated(Ragdoll ragdoll) { }
    protected bool DoInteractAnimation(GameObject target) { if (m_zanim != null) m_zanim.SetTrigger("interact"); return true; }
}
