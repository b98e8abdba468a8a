// Stand-in for Valheim's Bed (no engine here): a bed owned by a player, the spawn point when it is theirs.
using UnityEngine;
public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
    public long GetOwner() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;
    public string GetOwnerName() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName) : "";
    public bool IsMine() => Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();
    void SetOwner(long uid, string name) { m_nview.GetZDO().Set(ZDOVars.s_owner, uid); m_nview.GetZDO().Set(ZDOVars.s_ownerName, name); }
    public string GetHoverText() { return GetOwner() == 0L ? "$piece_bed_unclaimed" : GetOwnerName(); }
    public string GetHoverName() => "$piece_bed";
    /// <summary>
    /// This stub only claims an unowned bed in one press; it offers no sleep and sets no spawn
    /// point, unlike Valheim's bed.
    /// </summary>
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player p) || m_nview == null || m_nview.GetZDO() == null) return false;
        if (GetOwner() == 0L) { SetOwner(p.GetPlayerID(), p.GetPlayerName()); return true; }
        return IsMine();
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
