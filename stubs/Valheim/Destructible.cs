// Stand-in for Valheim's Destructible, TreeBase, TreeLog, MineRock and MineRock5 (no engine here): things that take hits, lose health kept in the ZDO and break.
using UnityEngine;
/// <summary>
/// Hurt subtracts hit.GetTotalDamage() without applying m_damages, and a tool below m_minToolTier
/// does nothing. The drop tables on TreeBase, TreeLog, MineRock and MineRock5 are never rolled,
/// unlike the game, where these objects resist damage types and drop items.
/// </summary>
public abstract class HealthObject : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    protected ZNetView m_nview;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public virtual DestructibleType GetDestructibleType() => DestructibleType.Default;
    protected bool Hurt(HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier) return false;
        float hp = m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
        hp -= hit.GetTotalDamage();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_health, hp); else m_health = hp;
        return hp <= 0f;
    }
    protected void Break() { GetComponent<DropOnDestroyed>()?.OnDestroyed(); if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject); }
    public abstract void Damage(HitData hit);
}
public class Destructible : HealthObject
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public override DestructibleType GetDestructibleType() => m_destructibleType;
    public override void Damage(HitData hit) { if (Hurt(hit)) Destroy(hit); }
    void Destroy(HitData hit) { Break(); }
}
public class TreeBase : HealthObject
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
    public override DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public override void Damage(HitData hit) { if (Hurt(hit)) { if (m_logPrefab) Instantiate(m_logPrefab, transform.position, transform.rotation); Break(); } }
}
public class TreeLog : HealthObject
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public override DestructibleType GetDestructibleType() => DestructibleType.Tree;
    public override void Damage(HitData hit) { if (Hurt(hit)) Break(); }
}
public class MineRock : HealthObject
{
    public DropTable m_dropItems = new DropTable();
    public override void Damage(HitData hit) { if (Hurt(hit)) Break(); }
}
public class MineRock5 : HealthObject
{
    public DropTable m_dropItems = new DropTable();
    public override void Damage(HitData hit) { if (Hurt(hit)) Break(); }
}
