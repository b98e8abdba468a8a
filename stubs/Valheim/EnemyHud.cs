// Stand-in for Valheim's EnemyHud (no engine here): which characters near the player show a name and health bar.
using System.Collections.Generic;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public float m_hoverTimer;
    }

    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;
    readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    void LateUpdate()
    {
        Player me = Player.m_localPlayer;
        if (me == null) return;
        foreach (Character c in Character.GetAllCharacters())
            if (c != me && TestShow(c, true)) ShowHud(c, false);
        var gone = new List<Character>();
        foreach (var kv in m_huds) if (kv.Key == null || !TestShow(kv.Key, false)) gone.Add(kv.Key);
        foreach (Character c in gone) { if (m_huds[c].m_gui != null) Destroy(m_huds[c].m_gui); m_huds.Remove(c); }
    }

    /// <summary>
    /// The isVisible argument is ignored here, so any living character within m_maxShowDistance
    /// qualifies, whereas the game's check also depends on that argument.
    /// </summary>
    bool TestShow(Character c, bool isVisible)
    {
        Player me = Player.m_localPlayer;
        return c != null && me != null && !c.IsDead() && Vector3.Distance(me.transform.position, c.transform.position) <= m_maxShowDistance;
    }

    void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        // The hud here is an empty object with no name text or health bar, unlike the game, which
        // instantiates a hud prefab with those parts.
        var gui = new GameObject("EnemyHud " + c.m_name, typeof(RectTransform));
        gui.transform.SetParent(transform, false);
        m_huds[c] = new HudData { m_character = c, m_gui = gui };
    }
}
