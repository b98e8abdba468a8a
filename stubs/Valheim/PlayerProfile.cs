// Stand-in for Valheim's PlayerProfile (no engine here): the character's name, id, stats and remembered points.
using UnityEngine;

public class PlayerProfile
{
    public PlayerStats[] m_playerStats = { new PlayerStats() };
    private string m_playerName = "";
    private long m_playerID;
    private Vector3? m_homePoint, m_customSpawnPoint, m_deathPoint;

    public PlayerProfile(string name = "", long playerID = 0L) { m_playerName = name; m_playerID = playerID; }
    public string GetName() { return m_playerName; }
    public long GetPlayerID() { return m_playerID; }
    private byte[] m_playerData;
    public void SavePlayerData(Player player) { m_playerID = player.GetPlayerID(); m_playerName = player.GetPlayerName(); var pkg = new ZPackage(); player.Save(pkg); m_playerData = pkg.GetArray(); }
    public void LoadPlayerData(Player player) { if (m_playerData != null) player.Load(new ZPackage(m_playerData)); }
    public void IncrementStat(PlayerStatType stat, float amount = 1f, bool cheated = false) { if (!cheated) m_playerStats[0][stat] += amount; }
    public void IncrementEnemyKill(string enemy) { m_playerStats[0].m_enemyStats[0].TryGetValue(enemy, out float n); m_playerStats[0].m_enemyStats[0][enemy] = n + 1f; }
    public Vector3 GetHomePoint() { return m_homePoint ?? Vector3.zero; }
    public void SetHomePoint(Vector3 point) { m_homePoint = point; }
    public bool HaveCustomSpawnPoint() { return m_customSpawnPoint.HasValue; }
    public Vector3 GetCustomSpawnPoint() { return m_customSpawnPoint ?? Vector3.zero; }
    public void SetCustomSpawnPoint(Vector3 point) { m_customSpawnPoint = point; }
    public bool HaveDeathPoint() { return m_deathPoint.HasValue; }
    public Vector3 GetDeathPoint() { return m_deathPoint ?? Vector3.zero; }
    public void SetDeathPoint(Vector3 point) { m_deathPoint = point; }
}
