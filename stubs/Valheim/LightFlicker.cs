// Stand-in for Valheim's LightFlicker (no engine here): varies its light's intensity over time.
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f, m_flickerSpeed = 10f, m_movement = 0.1f;
    private Light m_light;
    private float m_baseIntensity = 1f;
    private void Awake() { m_light = GetComponent<Light>(); if (m_light != null) m_baseIntensity = m_light.intensity; }
    private void Update() { if (m_light != null) m_light.intensity = m_baseIntensity * (1f + Mathf.Sin(Time.time * m_flickerSpeed) * m_flickerIntensity); }
}
