// Stand-in for Valheim's Hud (no engine here): hover name, status effect rows (name and time texts), visibility, the radial menu on G.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Valheim.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TMP_Text m_hoverName;
    public RectTransform m_statusEffectListRoot;
    readonly List<RectTransform> m_statusEffects = new List<RectTransform>();
    public RadialBase m_radial;
    public bool m_pieceSelectionOpen;
    ValheimRadialConfig m_radialConfig;

    void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        m_hoverName = Child(m_rootObject.transform, "HoverName").gameObject.AddComponent<TextMeshProUGUI>();
        m_statusEffectListRoot = Child(m_rootObject.transform, "StatusEffects");
        Child(m_rootObject.transform, "HotKeyBar").gameObject.AddComponent<HotkeyBar>();
        m_radial = Child(transform, "Radial").gameObject.AddComponent<RadialBase>();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    static RectTransform Child(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    void Update()
    {
        Player p = Player.m_localPlayer;
        if (p != null) UpdateStatusEffects(p.GetSEMan().GetStatusEffects());
        if (p != null && ZInput.GetKeyDown(KeyCode.G))
        {
            if (m_radial.Active) m_radial.Close();
            else m_radial.Open(m_radialConfig ??= ScriptableObject.CreateInstance<ValheimRadialConfig>());
        }
    }

    public bool IsVisible() { return m_rootObject.activeSelf; }
    void SetVisible(bool visible) { m_rootObject.SetActive(visible); }
    public static bool InRadial() { return instance != null && instance.m_radial.Active; }
    public static bool IsPieceSelectionVisible() { return instance != null && instance.m_pieceSelectionOpen; }

    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count) { Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject); m_statusEffects.RemoveAt(m_statusEffects.Count - 1); }
        while (m_statusEffects.Count < statusEffects.Count)
        {
            RectTransform row = Child(m_statusEffectListRoot, "StatusEffect");
            Child(row, "Name").gameObject.AddComponent<TextMeshProUGUI>();
            Child(row, "TimeText").gameObject.AddComponent<TextMeshProUGUI>();
            m_statusEffects.Add(row);
        }
        for (int i = 0; i < statusEffects.Count; i++)
        {
            StatusEffect se = statusEffects[i];
            m_statusEffects[i].Find("Name").GetComponent<TMP_Text>().text = Localization.instance.Localize(se.m_name);
            float left = se.m_ttl > 0f ? se.GetRemaningTime() : 0f;
            // Rows here carry only a localized name and a whole-second countdown with no icon,
            // while the game's rows also show the effect's icon.
            m_statusEffects[i].Find("TimeText").GetComponent<TMP_Text>().text = left > 0f ? Mathf.CeilToInt(left) + "s" : "";
        }
    }
}
