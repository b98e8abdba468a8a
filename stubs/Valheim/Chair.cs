// Stand-in for Valheim's Chair (no engine here): a seat the player attaches to.
using UnityEngine;
public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public bool m_inShip;
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    // E on the chair: the player sits on it (attached to its seat point) until he stands up.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player p)) return false;
        p.AttachStart(m_attachPoint != null ? m_attachPoint : transform, gameObject, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
