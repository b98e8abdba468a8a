// Stand-in for Valheim's Aoe (no engine here): an area that hits every character inside it once.
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f, m_ttl = 4f;
    public bool m_hitOwner;
    private Character m_owner;
    private bool m_hit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) { m_owner = owner; if (hitData != null) m_damage = hitData.m_damage; }
    /// <summary>
    /// Every character within m_radius is hit once, on the first frame, by distance alone, where
    /// Valheim's Aoe finds targets by colliders.
    /// </summary>
    private void Update()
    {
        if (!m_hit)
        {
            m_hit = true;
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c == m_owner && !m_hitOwner || Vector3.Distance(c.transform.position, transform.position) > m_radius) continue;
                HitData hit = new HitData { m_damage = m_damage, m_point = c.GetCenterPoint(), m_dir = (c.transform.position - transform.position).normalized };
                hit.SetAttacker(m_owner);
                c.Damage(hit);
            }
        }
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f) Destroy(gameObject);
    }
}
