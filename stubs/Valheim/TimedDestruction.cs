// Stand-in for Valheim's TimedDestruction (no engine here): destroys its object after a set time, as effect prefabs do.
using UnityEngine;

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;
    private void Awake() { if (m_triggerOnAwake) Trigger(); }
    public void Trigger() { Trigger(m_timeout); }
    public void Trigger(float timeout) { Invoke("Expire", timeout); }
    private void Expire() { Destroy(gameObject); }
}
