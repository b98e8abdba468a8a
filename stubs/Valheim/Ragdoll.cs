// Stand-in for Valheim's Ragdoll (no engine here): a dead body left for a while, then gone with its drops.
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public EffectList m_removeEffect = new EffectList();
    private void Start() { Invoke("Expire", m_ttl); }
    private void Expire() { m_removeEffect.Create(transform.position, Quaternion.identity); Destroy(gameObject); }
}
