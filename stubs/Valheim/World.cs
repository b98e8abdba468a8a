// Stand-in for Valheim's World (no engine here): the loaded world's name, id and seed.
public class World
{
    public string m_name = "world";
    public long m_uid;
    public int m_seed;
    public World(string name) { m_name = name; m_uid = name.GetStableHashCode() & 0x7FFFFFFF; m_seed = (int)m_uid; }
}
