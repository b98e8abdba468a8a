// Stand-in for Valheim's SmokeSpawner (no engine here): spawns its smoke prefab at an interval.
using UnityEngine;

public class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    private float m_time;
    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < m_interval || m_smokePrefab == null) return;
        m_time = 0f;
        Instantiate(m_smokePrefab, transform.position, Random.rotation);
    }
}
