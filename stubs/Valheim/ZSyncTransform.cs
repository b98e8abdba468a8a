// Stand-in for Valheim's ZSyncTransform (no engine here): the owner writes the object's place and turn into its ZDO each frame, the others' copies take them from it.
using UnityEngine;
public class ZSyncTransform : MonoBehaviour
{
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
    void LateUpdate() { var z = m_nview != null ? m_nview.GetZDO() : null; if (z != null && z.IsOwner()) { z.SetPosition(transform.position); z.SetRotation(transform.rotation); } else if (z != null) { transform.position = z.GetPosition(); transform.rotation = z.GetRotation(); } }
}
