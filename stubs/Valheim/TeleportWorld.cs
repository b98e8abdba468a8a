// Stand-in for Valheim's TeleportWorld (no engine here): a portal linked by tag to another; stepping in moves the player there.
using UnityEngine;
public class TeleportWorld : MonoBehaviour
{
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetText() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";
    public void SetText(string text) { m_nview?.GetZDO()?.Set(ZDOVars.s_tag, text); }
    void Teleport(Player player)
    {
        foreach (var tp in FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            if (tp != this && tp.GetText() == GetText()) { player.TeleportTo(tp.transform.position + tp.transform.forward * 2f, tp.transform.rotation, true); return; }
    }
}
