// Stand-in for Valheim's InventoryGui (no engine here): the bag and chest screen, with drag, move, use, craft and repair done on the real inventories.
using TMPro;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player, m_container;
    public InventoryGrid m_playerGrid;
    public TMP_Text m_recipeName, m_playerName;
    public EffectList m_moveItemEffects = new EffectList();
    bool m_visible;
    InventoryGrid m_containerGrid;
    Container m_currentContainer;
    ItemDrop.ItemData m_dragItem;
    Inventory m_dragInventory;
    int m_dragAmount = 1;
    GameObject m_dragGo;
    Recipe m_craftRecipe;

    void Awake()
    {
        instance = this;
        m_player = Panel("Player");
        m_container = Panel("Container");
        m_playerGrid = m_player.gameObject.AddComponent<InventoryGrid>();
        m_containerGrid = m_container.gameObject.AddComponent<InventoryGrid>();
        m_playerName = new GameObject("PlayerName", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        m_playerName.transform.SetParent(m_player, false);
        m_recipeName = new GameObject("RecipeName", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        m_recipeName.transform.SetParent(transform, false);
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
    }

    RectTransform Panel(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        return (RectTransform)go.transform;
    }

    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (container != null && container != m_currentContainer) { CloseContainer(); m_currentContainer = container; container.SetInUse(true); }
    }

    public void Hide()
    {
        m_visible = false;
        SetupDragItem(null, null, 1);
        CloseContainer();
    }

    void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!m_visible) { if (ZInput.GetButtonDown("Inventory")) Show(null); return; }   // the bag key opens the bag
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape)) { Hide(); return; }
        m_playerName.text = player.GetPlayerName();
        m_recipeName.text = m_craftRecipe != null && m_craftRecipe.m_item != null ? Localization.instance.Localize(m_craftRecipe.m_item.m_itemData.m_shared.m_name) : "";
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        m_container.gameObject.SetActive(m_currentContainer != null);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, m_dragItem);
    }

    void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragItem != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) m_moveItemEffects.Create(transform.position, Quaternion.identity);
            SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move && m_currentContainer != null)
        {
            Inventory to = grid == m_playerGrid ? m_currentContainer.GetInventory() : Player.m_localPlayer.GetInventory();
            to.MoveItemToThis(grid.GetInventory(), item);
            return;
        }
        SetupDragItem(item, grid.GetInventory(), mod == InventoryGrid.Modifier.Split ? Mathf.Max(1, item.m_stack / 2) : item.m_stack);
    }

    void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item != null) { m_dragGo = new GameObject("drag_item", typeof(RectTransform)); m_dragGo.transform.SetParent(transform, false); }
    }

    /// <summary>
    /// Only amounts for quality 1 are checked and taken in this stub, with no crafting station,
    /// upgrade or no-cost handling as in Valheim.
    /// </summary>
    void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null) return;
        Inventory inv = player.GetInventory();
        foreach (Piece.Requirement req in m_craftRecipe.m_resources)
            if (req.m_resItem != null && inv.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(1)) return;
        foreach (Piece.Requirement req in m_craftRecipe.m_resources)
            if (req.m_resItem != null) inv.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(1));
        inv.AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount);
        player.AddStat(PlayerStatType.CraftsOrUpgrades);   // the player's stats count what he made
    }

    /// <summary>
    /// This stub repairs the first worn item it finds with no crafting station needed, whereas
    /// Valheim repairs only items the current station can handle.
    /// </summary>
    void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) { item.m_durability = item.GetMaxDurability(); return; }
    }

    /// <summary>
    /// Only the tooltip text is set in this stub, and player, craft and quality are ignored;
    /// Valheim also fills in the icon and amount and marks requirements the player lacks.
    /// </summary>
    bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        UITooltip tip = elementRoot.GetComponent<UITooltip>();
        if (req == null || req.m_resItem == null) { elementRoot.gameObject.SetActive(false); return false; }
        elementRoot.gameObject.SetActive(true);
        if (tip != null) tip.m_text = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
        return true;
    }
}
