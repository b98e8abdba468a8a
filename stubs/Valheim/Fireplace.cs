// Stand-in for Valheim's Fireplace (no engine here): a fire with fuel kept in its ZDO that burns down over time and goes out in rain.
using UnityEngine;
public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectHigh;
    ZNetView m_nview;
    bool m_wet;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<float>("RPC_AddFuelAmount", RPC_AddFuelAmount);
    }
    void Update()
    {
        CheckWet();
        if (m_nview == null || m_nview.GetZDO() == null || !m_nview.IsOwner() || m_infiniteFuel) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        if (m_enabledObject) m_enabledObject.SetActive(IsBurning());
    }
    /// <summary>
    /// Wetness here follows the weather alone, whereas the game also requires the fire to be out
    /// from under cover.
    /// </summary>
    void CheckWet() { m_wet = EnvMan.IsWet(); }
    public float GetFuel() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
    public bool IsBurning() { return m_infiniteFuel || (!m_wet && GetFuel() > 0f); }
    void RPC_AddFuel(long sender) { RPC_AddFuelAmount(sender, 1f); }
    void RPC_AddFuelAmount(long sender, float amount) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + amount, 0f, m_maxFuel)); }
    public string GetHoverText() => m_name + " (" + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + ")";
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_fuelItem == null || !m_canRefill || GetFuel() > m_maxFuel - 1f) return false;
        var inv = user.GetInventory();
        if (inv == null || !inv.HaveItem(m_fuelItem.m_itemData.m_shared.m_name)) return false;
        inv.RemoveItem(m_fuelItem.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
    /// <summary>
    /// Always refuses here, while the game accepts its fuel item used on the fire.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
