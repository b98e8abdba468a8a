// Stand-in for Valheim's Door (no engine here): opens and closes, the state kept in its ZDO; keys may lock it.
using UnityEngine;
/// <summary>
/// A missing key makes Interact return true with no message, unlike the game, which tells the
/// player a key is needed. The side the door opens to depends on which side of it the user stands.
/// </summary>
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public GameObject m_openEnable;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    ZNetView m_nview;
    Animator m_animator;
    uint m_lastDataRevision = uint.MaxValue;
    void Awake() { m_nview = GetComponent<ZNetView>(); m_animator = GetComponentInChildren<Animator>(); m_nview?.Register<bool>("UseDoor", RPC_UseDoor); }
    public int GetState() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetInt(ZDOVars.s_state) : 0;
    void RPC_UseDoor(long uid, bool forward)
    {
        if (m_nview.GetZDO() == null) return;
        int state = GetState() == 0 ? (forward ? 1 : -1) : 0;
        m_nview.GetZDO().Set(ZDOVars.s_state, state);
        (state == 0 ? m_closeEffects : m_openEffects).Create(transform.position, transform.rotation);
        if (m_openEnable) m_openEnable.SetActive(state != 0);
    }
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null) return false;
        if (m_keyItem != null && (character.GetInventory() == null || !character.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name))) return true;
        m_nview.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, character.transform.position - transform.position) < 0f);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_name;
    public string GetHoverText() => m_name;
}
