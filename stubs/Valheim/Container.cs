// Stand-in for Valheim's Container (no engine here): a chest with an inventory saved into its ZDO (and taken again when another machine changed it), privacy and in-use state.
using UnityEngine;
/// <summary>
/// The chest saves its inventory on every change and reloads it when the ZDO's revision differs
/// from m_rev, skipping text it already holds. m_checkGuardStone, m_autoDestroyEmpty and
/// m_defaultItems are never read, unlike the game, which checks ward access, removes emptied
/// containers and fills new ones with default items.
/// </summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Chest";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public ZNetView m_rootObjectOverride;
    public DropTable m_defaultItems = new DropTable();
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    Inventory m_inventory;
    ZNetView m_nview;
    bool m_inUse;
    uint m_rev;   // the ZDO's revision this chest last saved or took
    bool m_loading;
    void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        Load();
    }
    void OnContainerChanged() { if (!m_loading) Save(); }
    void Update() { var z = m_nview != null ? m_nview.GetZDO() : null; if (z != null && z.DataRevision != m_rev) Load(); }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) { m_inUse = inUse; (inUse ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation); }
    public bool CheckAccess(long playerID) { return m_privacy != PrivacySetting.Private || GetComponent<Piece>() == null || GetComponent<Piece>().GetCreator() == playerID; }
    public string GetHoverName() { return m_name; }
    public string GetHoverText() { return Localization.instance.Localize(m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "")); }
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_inUse) return false;
        if (character is Player p && !CheckAccess(p.GetPlayerID())) { p.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this); else SetInUse(true);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    void Save() { if (m_nview == null || m_nview.GetZDO() == null) return; var pkg = new ZPackage(); m_inventory.Save(pkg); m_loaded = pkg.GetBase64(); m_nview.GetZDO().Set(ZDOVars.s_items, m_loaded); m_rev = m_nview.GetZDO().DataRevision; }
    void Load()
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_rev = m_nview.GetZDO().DataRevision;
        string s = m_nview.GetZDO().GetString(ZDOVars.s_items);
        if (s.Length > 0 && s != m_loaded) { m_loading = true; try { m_inventory.Load(new ZPackage(s)); } finally { m_loading = false; } }
        m_loaded = s;
    }
    string m_loaded = "";
}
