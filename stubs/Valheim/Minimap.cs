// Stand-in for Valheim's Minimap (no engine here): a real list of pins, explored map cells, open/closed state.
using System.Collections.Generic;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinNameData
    {
        public TMP_Text PinNameText;
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked, m_animate, m_doubleSize;
        public long m_ownerID;
        public PlatformUserID m_author;
        public Sprite m_icon;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
        public float m_worldSize;
    }

    public static Minimap instance;
    public float m_exploreRadius = 100f;
    public float m_exploreInterval = 2f;
    public float m_cellSize = 64f;
    public bool m_open;
    public Vector3 m_mapCenter;
    readonly List<PinData> m_pins = new List<PinData>();
    readonly HashSet<Vector2i> m_explored = new HashSet<Vector2i>();
    float m_exploreTimer;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsOpen() { return instance != null && instance.m_open; }

    void Update()
    {
        Player p = Player.m_localPlayer;
        if (p != null) UpdateExplore(Time.deltaTime, p);
        UpdatePins();
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default(PlatformUserID))
    {
        var pin = new PinData { m_name = name ?? "", m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author, m_NamePinData = new PinNameData() };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin == null || !m_pins.Remove(pin)) return;
        if (pin.m_iconElement != null) Destroy(pin.m_iconElement.gameObject);
    }

    public void ShowPointOnMap(Vector3 point) { m_open = true; m_mapCenter = point; }

    void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        if (m_exploreTimer < m_exploreInterval) return;
        m_exploreTimer = 0f;
        Explore(player.transform.position, m_exploreRadius);
    }

    /// <summary>
    /// Cells are only recorded in a set and nothing is drawn, while the game uncovers the fog on
    /// its map texture.
    /// </summary>
    void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_cellSize), cx = Mathf.FloorToInt(p.x / m_cellSize), cy = Mathf.FloorToInt(p.z / m_cellSize);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (new Vector2((x + 0.5f) * m_cellSize - p.x, (y + 0.5f) * m_cellSize - p.z).magnitude <= radius) m_explored.Add(new Vector2i(x, y));
    }

    /// <summary>
    /// Icons and labels are created and filled in, but never moved or sized, while the game's map
    /// puts each pin at its spot on the map.
    /// </summary>
    void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_iconElement == null)
            {
                var go = new GameObject("pin", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                pin.m_iconElement = go.AddComponent<Image>();
                var label = new GameObject("name", typeof(RectTransform));
                label.transform.SetParent(go.transform, false);
                pin.m_NamePinData.PinNameText = label.AddComponent<TextMeshProUGUI>();
            }
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_NamePinData.PinNameText.text = pin.m_name;
        }
    }
}
