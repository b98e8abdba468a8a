// Stand-in for Valheim's TombStone (no engine here): a dead player's grave holding their items; the owner takes them back.
using UnityEngine;
public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "$piece_tombstone";
    public StatusEffect m_lootStatusEffect;
    ZNetView m_nview;
    Container m_container;
    void Awake() { m_nview = GetComponent<ZNetView>(); m_container = GetComponent<Container>(); }
    public void Setup(string ownerName, long ownerUID) { m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName); m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID); }
    public long GetOwner() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;
    public string GetOwnerName() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName) : "";
    public bool IsOwner() => Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();
    public string GetHoverText() { return GetOwnerName(); }
    public string GetHoverName() { return GetOwnerName(); }
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_container == null) return false;
        var inv = m_container.GetInventory();
        if (!IsOwner()) return m_container.Interact(character, false, false);
        character.GetInventory().MoveAll(inv);
        if (inv.NrOfItems() == 0) { GiveBoost(); ZNetScene.instance.Destroy(gameObject); }
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    void GiveBoost() { if (m_lootStatusEffect != null && Player.m_localPlayer != null) Player.m_localPlayer.GetSEMan().AddStatusEffect(m_lootStatusEffect, true); }
}
