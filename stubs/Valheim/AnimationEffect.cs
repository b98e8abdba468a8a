// Stand-in for Valheim's AnimationEffect (no engine here): effects spawned by name when an animation event fires.
using UnityEngine;

public class AnimationEffect : MonoBehaviour
{
    public Transform m_effectRoot;
    public void Effect(GameObject prefab)
    {
        if (prefab == null) return;
        Transform at = m_effectRoot != null ? m_effectRoot : transform;
        Instantiate(prefab, at.position, at.rotation);
    }
}
