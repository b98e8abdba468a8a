// Stand-in for Valheim's EffectList (no engine here): a list of effect prefabs; Create plainly instantiates each enabled one and returns them.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach, m_follow, m_inheritParentRotation, m_inheritParentScale, m_multiplyParentVisualScale, m_randomRotation, m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Here m_inheritParentScale and m_multiplyParentVisualScale are never read, so those options
    /// change nothing, unlike the game's EffectList, which applies them to the created objects.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            Transform parent = baseParent;
            if (parent != null && !string.IsNullOrEmpty(e.m_childTransform)) parent = FindChild(parent, e.m_childTransform) ?? parent;
            Quaternion rot = e.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_scale) go.transform.localScale *= scale;
            if ((e.m_attach || e.m_follow) && parent != null) go.transform.SetParent(parent, true);
            if (e.m_inheritParentRotation && parent != null) go.transform.rotation = parent.rotation;
            made.Add(go);
        }
        return made.ToArray();
    }
    static Transform FindChild(Transform t, string name)
    {
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++) { Transform f = FindChild(t.GetChild(i), name); if (f != null) return f; }
        return null;
    }
    public bool HasEffects() { foreach (EffectData e in m_effectPrefabs) if (e != null && e.m_enabled && e.m_prefab != null) return true; return false; }
}
