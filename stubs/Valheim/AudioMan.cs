// Stand-in for Valheim's AudioMan (no sound here): mixer groups, the sound volume, and the per-frame sound budget.
using UnityEngine;
using UnityEngine.Audio;

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_masterMixer, m_ambientMixer, m_guiMixer;
    public int m_maxSoundsPerFrame = 32;
    public float m_sfxVolume = 1f;
    public float m_randomAmbientInterval = 5f;
    int m_soundsThisFrame;
    float m_randomAmbientTimer, m_lavaAmbientTimer;

    void Awake()
    {
        instance = this;
        m_masterMixer = new AudioMixerGroup { name = "Master" };
        m_ambientMixer = new AudioMixerGroup { name = "Ambient" };
        m_guiMixer = new AudioMixerGroup { name = "GUI" };
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        m_soundsThisFrame = 0;
        UpdateRandomAmbient(Time.deltaTime);
        UpdateLavaAmbient(Time.deltaTime);
    }

    void FixedUpdate() { m_soundsThisFrame = Mathf.Min(m_soundsThisFrame, m_maxSoundsPerFrame); }

    /// <summary>
    /// The timer only wraps here and no ambient sound is ever played, unlike Valheim, where random
    /// ambient sounds are picked and played.
    /// </summary>
    void UpdateRandomAmbient(float dt)
    {
        m_randomAmbientTimer += dt;
        if (m_randomAmbientTimer > m_randomAmbientInterval) m_randomAmbientTimer = 0f;
    }

    void UpdateLavaAmbient(float dt) { m_lavaAmbientTimer += dt; }

    public bool RequestPlaySound(ZSFX sfx)
    {
        if (sfx == null || m_soundsThisFrame >= m_maxSoundsPerFrame) return false;
        m_soundsThisFrame++;
        return true;
    }

    public void SetSFXVolume(float vol) { m_sfxVolume = Mathf.Clamp01(vol); }
}
