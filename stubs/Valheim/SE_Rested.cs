// Stand-in for Valheim's SE_Rested (no engine here): the rested buff, its length from a comfort level.
using UnityEngine;

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f, m_TTLPerComfortLevel = 60f;
    private float m_timeSinceComfortUpdate;

    public override void Setup(Character character)
    {
        base.Setup(character);
        UpdateTTL();
    }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timeSinceComfortUpdate -= dt;
        if (m_timeSinceComfortUpdate <= 0f) { m_timeSinceComfortUpdate = 1f; if (m_character is Player p && p.InShelter()) UpdateTTL(); }
    }
    private void UpdateTTL()
    {
        int comfort = m_character != null ? CalculateComfortLevel(m_character is Player p && p.InShelter(), m_character.transform.position) : 1;
        float ttl = m_baseTTL + (comfort - 1) * m_TTLPerComfortLevel;
        if (ttl > m_ttl - m_time) { m_ttl = ttl; m_time = 0f; }
    }
    /// <summary>
    /// Gives only 1 or 2 here, from shelter alone, so the position is ignored; the game counts the
    /// comfort pieces around the position.
    /// </summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position) { return inShelter ? 2 : 1; }
    public static int CalculateComfortLevel(Player player) { return CalculateComfortLevel(player.InShelter(), player.transform.position); }
}
