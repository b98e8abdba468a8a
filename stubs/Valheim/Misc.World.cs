// Stand-in for Valheim's PrivateArea, CinematicsManager, FishingFloat, ThorFly and ZSFX (no engine here): small world pieces the mod looks for.
using System.Collections.Generic;
using UnityEngine;
public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    void Awake() { m_allAreas.Add(this); }
    void OnDestroy() { m_allAreas.Remove(this); }
    /// <summary>
    /// flash and wardCheck are ignored, and every area blocks anyone but its creator, while the
    /// game's wards also admit permitted players and block only while switched on.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var a in m_allAreas) if (a != null && Vector3.Distance(a.transform.position, point) < a.m_radius + radius && a.GetComponent<Piece>() is Piece p && Player.m_localPlayer != null && p.GetCreator() != Player.m_localPlayer.GetPlayerID()) return false;
        return true;
    }
}
public class CinematicsManager : MonoBehaviour
{
    public static CinematicsManager instance;
    public bool m_introOnStartup = true;
    public bool m_introOnNewWorld = true;
    void Awake() { instance = this; }
}
public class FishingFloat : MonoBehaviour
{
    Character m_owner;
    public void Setup(Character owner) { m_owner = owner; }
    void Catch(Character owner) { m_owner = owner; }
}
public class ThorFly : MonoBehaviour { public float m_speed = 10f; public float m_ttl = 10f; void Update() { transform.position += transform.forward * m_speed * Time.deltaTime; if ((m_ttl -= Time.deltaTime) <= 0f) Destroy(gameObject); } }
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f, m_maxPitch = 1f, m_minVol = 1f, m_maxVol = 1f, m_minPan, m_maxPan, m_minDelay, m_maxDelay;
    public float m_fadeInDuration, m_fadeOutDuration, m_fadeOutDelay, m_customReverbDistance = 10f;
    public bool m_fadeOutOnAwake, m_randomPan, m_distanceReverb = true, m_useCustomReverbDistance;
    float m_volumeModifier = 1f, m_pitchModifier = 1f;
    public void SetVolumeModifier(float v) { m_volumeModifier = v; }
    public void SetPitchModifier(float p) { m_pitchModifier = p; }
}
