// Stand-in for Valheim's EnvMan, EnvSetup, EnvEntry and BiomeEnvSetup (no engine here): the day clock from network time and the weather per biome.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
public class EnvSetup
{
    public string m_name = "Clear";
    public bool m_default;
    public bool m_isWet, m_isFreezing, m_isFreezingAtNight, m_isCold, m_isColdAtNight, m_alwaysDark;
    public float m_windMin = 0.1f, m_windMax = 0.6f, m_rainCloudAlpha, m_fogDensityDay = 0.001f, m_fogDensityNight = 0.006f;
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}
public class EnvEntry { public string m_environment = ""; public EnvSetup m_env; public float m_weight = 1f; public bool m_ashlandsOverride, m_deepnorthOverride; }
public class BiomeEnvSetup { public string m_name = ""; public Heightmap.Biome m_biome = Heightmap.Biome.Meadows; public List<EnvEntry> m_environments = new List<EnvEntry>(); }
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    static bool s_isCold, s_isFreezing, s_isWet;
    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 666L;
    public long m_windPeriodDuration = 10L;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    GameObject[] m_currentPSystems = new GameObject[0];
    string m_forceEnv = "";
    EnvSetup m_currentEnv;
    Vector3 m_windDir = new Vector3(1f, 0f, 0f);
    void Awake()
    {
        instance = this;
        if (m_environments.Count == 0) m_environments.AddRange(new[] { new EnvSetup { m_name = "Clear", m_default = true }, new EnvSetup { m_name = "Rain", m_isWet = true, m_rainCloudAlpha = 1f }, new EnvSetup { m_name = "Snow", m_isCold = true, m_isFreezing = true }, new EnvSetup { m_name = "Caves", m_alwaysDark = true } });
        if (m_biomes.Count == 0) foreach (Heightmap.Biome b in System.Enum.GetValues(typeof(Heightmap.Biome)))
            m_biomes.Add(new BiomeEnvSetup { m_name = b.ToString(), m_biome = b, m_environments = new List<EnvEntry> { new EnvEntry { m_environment = "Clear", m_env = m_environments[0] }, new EnvEntry { m_environment = "Rain", m_env = m_environments[1], m_weight = 0.3f } } });
    }
    void Update()
    {
        // Weather here comes only from the debug name, a forced name or the default entry, and
        // m_biomes is never consulted, whereas the game picks a weighted environment for the
        // player's biome each m_environmentDuration period.
        m_currentEnv = GetEnvironmentOverride() is string o && o.Length > 0 ? GetEnv(o) : m_forceEnv.Length > 0 ? GetEnv(m_forceEnv) : m_environments.FirstOrDefault(e => e.m_default);
        s_isWet = m_currentEnv != null && m_currentEnv.m_isWet;
        s_isCold = m_currentEnv != null && (m_currentEnv.m_isCold || (IsNight() && m_currentEnv.m_isColdAtNight));
        s_isFreezing = m_currentEnv != null && (m_currentEnv.m_isFreezing || (IsNight() && m_currentEnv.m_isFreezingAtNight));
    }
    string GetEnvironmentOverride() { return m_debugEnv; }
    EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    public int GetDay() => GetDay(Now());
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : (float)(Now() % m_dayLengthSec / m_dayLengthSec);
    public double GetMorningStartSec(int day) => day * m_dayLengthSec + m_dayLengthSec * 0.15;
    /// <summary>
    /// Always false here, while the game reports true when time is being skipped, as when players
    /// sleep.
    /// </summary>
    public bool IsTimeSkipping() => false;
    public static bool IsDay() => instance == null || (instance.GetDayFraction() >= 0.25f && instance.GetDayFraction() <= 0.75f);
    public static bool IsNight() => !IsDay();
    public static bool IsWet() { return s_isWet; }
    public static bool IsCold() => s_isCold;
    public static bool IsFreezing() => s_isFreezing;
    public EnvSetup GetCurrentEnvironment() => m_currentEnv ?? m_environments.FirstOrDefault();
    public bool IsEnvironment(string name) => GetCurrentEnvironment()?.m_name == name;
    public void SetForceEnvironment(string env) { m_forceEnv = env ?? ""; Update(); }
    public List<EnvEntry> GetAvailableEnvironments(Heightmap.Biome biome) => m_biomes.FirstOrDefault(b => b.m_biome == biome)?.m_environments;
    public float GetWindIntensity() => GetCurrentEnvironment() != null ? (GetCurrentEnvironment().m_windMin + GetCurrentEnvironment().m_windMax) / 2f : 0f;
    /// <summary>
    /// m_windDir is never changed here, so wind always points along +x with a fixed strength,
    /// unlike the game, whose wind varies over time.
    /// </summary>
    public Vector3 GetWindDir() => m_windDir;
}
