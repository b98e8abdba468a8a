// Stand-in for Valheim's Game (no engine here): the running game, its player profile and world-modifier rates.
using UnityEngine;
public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_eventRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static float m_localDamgeTakenRate = 1f;
    public static float m_foodRate = 1f;
    public static int m_worldLevel;
    public bool m_firstSpawn = true;
    public PlayerProfile m_playerProfile;
    bool m_sleeping;
    void Awake() { instance = this; if (m_playerProfile == null) m_playerProfile = new PlayerProfile(); }
    void Start() { m_firstSpawn = true; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SavePlayerProfile(bool setLogoutPoint, bool upload = false) { if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer); }
    public static bool IsPaused() => Time.timeScale == 0f;
    /// <summary>
    /// Fixed at 1 here, while the game scales it with nearby players.
    /// </summary>
    public float GetDifficultyDamageScalePlayer(Vector3 pos) => 1f;
}
