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
    public bool Interact(Humanoid human, bool hold, bool alt) { return !hold && human is Player; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
