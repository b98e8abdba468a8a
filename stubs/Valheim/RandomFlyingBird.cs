// Stand-in for Valheim's RandomFlyingBird (no engine here): a bird that circles its spawn point; position only.
using UnityEngine;

public class RandomFlyingBird : MonoBehaviour
{
    public float m_flyRange = 20f, m_speed = 10f;
    private Vector3 m_spawnPoint;
    private float m_angle;

    private void Awake() { m_spawnPoint = transform.position; }
    private void Start() { m_angle = UnityEngine.Random.Range(0f, 360f); }
    private void Update()
    {
        m_angle += m_speed / Mathf.Max(1f, m_flyRange) * Mathf.Rad2Deg * Time.deltaTime;
        transform.position = m_spawnPoint + Quaternion.Euler(0f, m_angle, 0f) * Vector3.forward * m_flyRange;
    }
}
