// Stand-in for Valheim's Odin (no engine here): the hooded wanderer who vanishes when the player comes close or goes far.
using UnityEngine;

public class Odin : MonoBehaviour
{
    public float m_despawnCloseDistance = 5f, m_despawnFarDistance = 50f, m_ttl = 300f;
    public EffectList m_despawn = new EffectList();
    private float m_time;

    private void Awake() { m_time = 0f; }
    private void Update()
    {
        m_time += Time.deltaTime;
        Player p = Player.m_localPlayer;
        float d = p != null ? Vector3.Distance(p.transform.position, transform.position) : 0f;
        if (m_time > m_ttl || (p != null && (d < m_despawnCloseDistance || d > m_despawnFarDistance)))
        {
            m_despawn.Create(transform.position, transform.rotation);
            Destroy(gameObject);
        }
    }
}
