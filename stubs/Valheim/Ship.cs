// Stand-in for Valheim's Ship (no engine here): a boat, its players aboard, its speed setting and sail force.
using System.Collections.Generic;
using UnityEngine;
public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }
    static readonly List<Ship> s_currentShips = new List<Ship>();
    public GameObject m_mastObject;
    public float m_sailForceFactor = 0.1f;
    readonly List<Player> m_players = new List<Player>();
    Speed m_speed = Speed.Stop;
    Vector3 m_velocity;
    void Awake() { s_currentShips.Add(this); }
    void OnDestroy() { s_currentShips.Remove(this); }
    public static Ship GetLocalShip() { foreach (var s in s_currentShips) if (s != null && s.m_players.Contains(Player.m_localPlayer)) return s; return null; }
    public Speed GetSpeedSetting() => m_speed;
    public float GetSpeed() => m_velocity.magnitude;
    public bool IsWindControllActive() => m_speed == Speed.Half || m_speed == Speed.Full;
    Vector3 GetSailForce(float sailSize, float dt) { return EnvMan.instance != null ? EnvMan.instance.GetWindDir() * EnvMan.instance.GetWindIntensity() * sailSize * m_sailForceFactor : Vector3.zero; }
}
