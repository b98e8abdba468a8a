// Stand-in for Valheim's BossStone (no engine here): the start-temple stone whose item stand holds a boss trophy.
using UnityEngine;
public class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
    void Start() { if (m_itemStand == null) m_itemStand = GetComponentInChildren<ItemStand>(); }
}
