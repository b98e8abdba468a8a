// Stand-in for Valheim's VisEquipment (no engine here): which items a character shows, by prefab hash; attaching plainly instantiates the item's prefab under the hand or bone.
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand, m_rightHand, m_helmet, m_backShield, m_backMelee, m_backTwohandedMelee, m_backBow, m_backTool, m_backAtgeir;
    public SkinnedMeshRenderer m_bodyModel;
    private int m_currentRightItemHash, m_currentLeftItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentHelmetItemHash, m_currentShoulderItemHash, m_currentUtilityItemHash, m_currentHairItemHash, m_currentBeardItemHash;
    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    private GameObject m_rightItemInstance, m_leftItemInstance, m_helmetItemInstance;
    private List<GameObject> m_chestItemInstances = new List<GameObject>(), m_legItemInstances = new List<GameObject>(), m_shoulderItemInstances = new List<GameObject>(), m_utilityItemInstances = new List<GameObject>();

    public void SetRightItem(int hash, int variant = 0) { if (hash == m_currentRightItemHash) return; m_currentRightItemHash = hash; Drop(ref m_rightItemInstance); m_rightItemInstance = AttachItem(hash, variant, m_rightHand); }
    public void SetLeftItem(int hash, int variant = 0, int backHash = 0) { if (hash == m_currentLeftItemHash) return; m_currentLeftItemHash = hash; Drop(ref m_leftItemInstance); m_leftItemInstance = AttachItem(hash, variant, m_leftHand); }
    public void SetHelmetItem(int hash) { SetHelmetEquipped(hash); }
    public void SetChestItem(int hash) { SetChestEquipped(hash); }
    public void SetLegItem(int hash) { SetLegEquipped(hash); }
    public void SetShoulderItem(int hash, int variant = 0, int unused = 0) { SetShoulderEquipped(hash, variant); }
    public void SetUtilityItem(int hash) { SetUtilityEquipped(hash); }
    private bool SetHelmetEquipped(int hash) { if (hash == m_currentHelmetItemHash) return false; m_currentHelmetItemHash = hash; Drop(ref m_helmetItemInstance); m_helmetItemInstance = AttachItem(hash, 0, m_helmet); return true; }
    private bool SetChestEquipped(int hash) { if (hash == m_currentChestItemHash) return false; m_currentChestItemHash = hash; Replace(ref m_chestItemInstances, hash, -1); return true; }
    private bool SetLegEquipped(int hash) { if (hash == m_currentLegItemHash) return false; m_currentLegItemHash = hash; Replace(ref m_legItemInstances, hash, -1); return true; }
    private bool SetShoulderEquipped(int hash, int variant) { if (hash == m_currentShoulderItemHash) return false; m_currentShoulderItemHash = hash; Replace(ref m_shoulderItemInstances, hash, variant); return true; }
    private bool SetUtilityEquipped(int hash) { if (hash == m_currentUtilityItemHash) return false; m_currentUtilityItemHash = hash; Replace(ref m_utilityItemInstances, hash, -1); return true; }
    /// <summary>
    /// Hair and beard only keep their hash in this stub, while the game also attaches the matching
    /// hair or beard model to the character.
    /// </summary>
    public void SetHairItem(int hash) { m_currentHairItemHash = hash; }
    public void SetBeardItem(int hash) { m_currentBeardItemHash = hash; }
    public void SetModel(int index) { m_modelIndex = index; }
    public int GetModelIndex() { return m_modelIndex; }
    /// <summary>
    /// Skin and hair colours are only stored here; the game also writes them into the body and hair
    /// materials.
    /// </summary>
    public void SetSkinColor(Vector3 color) { m_skinColor = color; }
    public void SetHairColor(Vector3 color) { m_hairColor = color; }
    static void Drop(ref GameObject go) { if (go != null) Destroy(go); go = null; }
    void Replace(ref List<GameObject> list, int hash, int variant)
    {
        foreach (GameObject go in list) if (go != null) Destroy(go);
        list = AttachArmor(hash, variant);
    }

    /// <summary>
    /// enableEquipEffects and backAttach are ignored in this stub. The game uses them: it plays the
    /// item's equip effects when enableEquipEffects is set, and for back attachment it uses the
    /// prefab's attach_back child before falling back to attach.
    /// </summary>
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = itemHash == 0 || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(itemHash);
        if (prefab == null || joint == null) return null;
        Transform attach = prefab.transform.Find("attach");
        GameObject go = Instantiate(attach != null ? attach.gameObject : prefab, joint, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        return go;
    }
    private GameObject AttachBackItem(ItemDrop.ItemData item, bool rightHand)
    {
        Transform joint = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_backShield : item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? m_backBow : m_backMelee;
        return item.m_dropPrefab == null ? null : AttachItem(item.m_dropPrefab.name.GetStableHashCode(), item.m_variant, joint, false, true);
    }
    private List<GameObject> AttachArmor(int itemHash, int variant = -1)
    {
        List<GameObject> list = new List<GameObject>();
        GameObject prefab = itemHash == 0 || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(itemHash);
        if (prefab == null) return list;
        for (int i = 0; i < prefab.transform.childCount; i++)
        {
            Transform child = prefab.transform.GetChild(i);
            if (!child.name.StartsWith("attach_")) continue;
            Transform bone = FindBone(transform, child.name.Substring(7));
            if (bone != null) list.Add(Instantiate(child.gameObject, bone, false));
        }
        return list;
    }
    static Transform FindBone(Transform t, string name)
    {
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++) { Transform f = FindBone(t.GetChild(i), name); if (f != null) return f; }
        return null;
    }
}
