// Stand-in for Valheim's Smoke (no engine here): a smoke puff that, once told to fade, goes away after its fade time.
using UnityEngine;

public class Smoke : MonoBehaviour
{
    public float m_fadetime = 3f;
    private float m_fadeTimer = -1f;
    public void StartFadeOut() { if (m_fadeTimer < 0f) m_fadeTimer = 0f; }
    private void Update() { if (m_fadeTimer < 0f) return; m_fadeTimer += Time.deltaTime; if (m_fadeTimer >= m_fadetime) Destroy(gameObject); }
}
