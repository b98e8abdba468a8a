// Stand-in for Valheim's LightLod (no engine here): switches its light off beyond a distance from the player.
using UnityEngine;

public class LightLod : MonoBehaviour
{
    public float m_lightDistance = 40f;
    public bool m_lightLod = true, m_shadowLod = true;
    private Light m_light;
    private void Awake() { m_light = GetComponent<Light>(); }
    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (m_light == null || p == null || !m_lightLod) return;
        m_light.enabled = Vector3.Distance(p.transform.position, transform.position) < m_lightDistance;
    }
}
