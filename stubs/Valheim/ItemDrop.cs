// Stand-in for Valheim's ItemDrop (no engine here): an item lying in the world, and ItemData/SharedData, the item's values.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value;
            public float m_weight = 1f, m_equipDuration = 1f;
            public bool m_teleportable = true, m_questItem, m_useDurability;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_useDurabilityDrain = 1f;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime;
            public float m_armor, m_armorPerLevel = 1f, m_blockPower, m_blockPowerPerLevel, m_timedBlockBonus = 1.5f, m_backstabBonus = 1f, m_aiAttackRange = 2f;
            public int m_toolTier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public StatusEffect m_consumeStatusEffect, m_equipStatusEffect;
            public PieceTable m_buildPieces;
            public SharedData Clone() { return (SharedData)MemberwiseClone(); }
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1, m_variant, m_worldLevel;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public bool m_equipped, m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }
        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Material: case ItemType.Consumable: case ItemType.Customization: case ItemType.Trophy: case ItemType.Misc: case ItemType.Fish: case ItemType.AmmoNonEquipable: case ItemType.None: return false;
                default: return true;
            }
        }
        public bool IsWeapon() { ItemType t = m_shared.m_itemType; return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch; }
        public bool IsSameType(ItemData other) { return other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality; }
        public float GetWeight(int stackOverride = -1) { return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack); }
        public float GetMaxDurability() { return m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel; }
        public float GetArmor() { return m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel; }
        public float GetBlockPower(float skillFactor) { return GetBaseBlockPower() * (1f + skillFactor * 0.5f); }
        public float GetBaseBlockPower() { return m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel; }
        public HitData.DamageTypes GetDamage() { HitData.DamageTypes d = m_shared.m_damages; d.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, m_quality - 1)); return d; }
        public Sprite GetIcon() { return m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)]; }
        public string GetTooltip(int stackOverride = -1) { return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false); }
        /// <summary>
        /// This builds only the description, food health, weight and quality lines, while the
        /// game's tooltip also lists damage, armor, durability and other values.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showHiddenValues = false)
        {
            string s = item.m_shared.m_description;
            if (item.m_shared.m_food > 0f) s += "\n$item_food_health: " + item.m_shared.m_food;
            s += "\n$item_weight: " + item.GetWeight(stackOverride).ToString("0.0");
            if (item.m_shared.m_maxQuality > 1) s += "\n$item_quality: " + qualityLevel;
            return s;
        }
    }

    protected void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        Load();
        // A copy whose prefab link points at itself (the copied link of a prefab that names itself) takes the prefab from ObjectDB.
        if ((m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject) && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(gameObject.name.Replace("(Clone)", "").Trim()) ?? m_itemData.m_dropPrefab;
    }
    protected void Start() { if (m_itemData.m_stack < 1) m_itemData.m_stack = 1; }
    protected void OnDestroy() { s_instances.Remove(this); }

    /// <summary>
    /// CanPickup always returns true and ignores autoPickupDelay, while the game's ItemDrop can
    /// refuse a pickup, for example just after the item spawns.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }
    public bool IsPiece() { return GetComponent<Piece>() != null; }
    public void RequestOwn() { if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership(); }
    public void Save() { if (m_nview != null && m_nview.IsValid()) SaveToZDO(m_itemData, m_nview.GetZDO()); }
    public void Load() { if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt("stack", -1) >= 0) LoadFromZDO(m_itemData, m_nview.GetZDO()); }
    public static void SaveToZDO(ItemData item, ZDO zdo, int slot = -1)
    {
        zdo.Set("stack", item.m_stack);
        zdo.Set("durability", item.m_durability);
        zdo.Set("quality", item.m_quality);
        zdo.Set("variant", item.m_variant);
        zdo.Set("crafterID", item.m_crafterID);
        zdo.Set("crafterName", item.m_crafterName);
        zdo.Set("dataCount", item.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> kv in item.m_customData) { zdo.Set("data_" + i, kv.Key); zdo.Set("data__" + i, kv.Value); i++; }
    }
    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_stack = zdo.GetInt("stack", item.m_stack);
        item.m_durability = zdo.GetFloat("durability", item.m_durability);
        item.m_quality = zdo.GetInt("quality", item.m_quality);
        item.m_variant = zdo.GetInt("variant", item.m_variant);
        item.m_crafterID = zdo.GetLong("crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString("crafterName", item.m_crafterName);
        item.m_customData.Clear();
        int n = zdo.GetInt("dataCount", 0);
        for (int i = 0; i < n; i++) item.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
    }
    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize); }
    public bool CanPickup(bool autoPickupDelay = true) { return true; }
    public void OnPlayerDrop() { m_autoPickup = false; }   // what a player drops stays where it lies till picked by hand
    public void Pickup(Humanoid character) { character.Pickup(gameObject); }
    public bool RemoveOne()
    {
        if (m_itemData.m_stack > 1) { m_itemData.m_stack--; Save(); return true; }
        DestroyDrop();
        return true;
    }
    public void DestroyDrop()
    {
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) m_nview.Destroy(); else Destroy(gameObject);
    }
    public string GetHoverName() { return m_itemData.m_shared.m_name; }
    /// <summary>
    /// Only the name and the stack count are shown here, while the game's hover text also adds the
    /// key hint for picking the item up.
    /// </summary>
    public string GetHoverText() { return Localization.instance.Localize(m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "")); }
    public bool Interact(Humanoid character, bool repeat, bool alt) { return character.Pickup(gameObject); }
    public bool UseItem(Humanoid user, ItemData item) { return false; }
}
