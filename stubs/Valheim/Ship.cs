// Stand-in for Valheim's Ship and ShipControlls (no engine here): a boat, its players aboard, its speed setting (forward/backward keys at the helm), moving with its crew, and sail force.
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
    static readonly Speed[] s_steps = { Speed.Back, Speed.Stop, Speed.Slow, Speed.Half, Speed.Full };
    int m_keyFrame = -1;
    Vector3 m_velocity;
    void Awake() { s_currentShips.Add(this); }
    void OnDestroy() { s_currentShips.Remove(this); }
    public static Ship GetLocalShip() { foreach (var s in s_currentShips) if (s != null && s.m_players.Contains(Player.m_localPlayer)) return s; return null; }
    public Speed GetSpeedSetting() => m_speed;
    public float GetSpeed() => m_velocity.magnitude;
    public bool IsWindControllActive() => m_speed == Speed.Half || m_speed == Speed.Full;
    Vector3 GetSailForce(float sailSize, float dt) { return EnvMan.instance != null ? EnvMan.instance.GetWindDir() * EnvMan.instance.GetWindIntensity() * sailSize * m_sailForceFactor : Vector3.zero; }

    // The helmsman steps the speed setting with the forward and backward keys; the boat moves ahead at that speed, carrying whoever is aboard.
    void FixedUpdate()
    {
        m_players.RemoveAll(p => p == null || p.GetControlledShip() != this);
        foreach (Player p in Player.GetAllPlayers()) if (p.GetControlledShip() == this && !m_players.Contains(p)) m_players.Add(p);
        Player helm = m_players.Find(p => p == Player.m_localPlayer);
        int step = helm == null || Time.frameCount == m_keyFrame ? 0 : ZInput.GetButtonDown("Forward") ? 1 : ZInput.GetButtonDown("Backward") ? -1 : 0;
        if (step != 0) { m_keyFrame = Time.frameCount; m_speed = s_steps[Mathf.Clamp(System.Array.IndexOf(s_steps, m_speed) + step, 0, s_steps.Length - 1)]; }
        if (m_players.Count == 0) m_speed = Speed.Stop;
        float[] speeds = { 0f, -1f, 2f, 4f, 7f };
        m_velocity = transform.forward * speeds[(int)m_speed];
        transform.position += m_velocity * Time.fixedDeltaTime;
        foreach (Player p in m_players) if (p.GetDoodadController() is ShipControlls c) p.transform.position = c.m_attachPoint.position;
    }
}

public class ShipControlls : MonoBehaviour, Hoverable, Interactable, IDoodadController
{
    public Ship m_ship;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    void Awake() { if (m_ship == null) m_ship = GetComponentInParent<Ship>(); if (m_attachPoint == null) m_attachPoint = transform; }
    // E at the helm: the player takes the rudder (attached there) until he lets go.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player p) || m_ship == null) return false;
        if (p.GetDoodadController() == (IDoodadController)this) { p.AttachStop(); return true; }
        p.AttachStart(m_attachPoint, gameObject, false, false, true, "attach_ship", m_detachOffset);
        p.StartDoodadControl(this);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => "$piece_ship_rudder";
    public string GetHoverName() => "$piece_ship_rudder";
    public void OnUseStop(Player player) { }
    public bool IsValid() => this != null;
    public Component GetControlledComponent() => m_ship;
}
