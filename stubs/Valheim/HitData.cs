// Stand-in for Valheim's HitData (no engine here): a hit's damage types, modifiers and maths.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    [Flags] public enum DamageType { Damage = 1, Blunt = 2, Slash = 4, Pierce = 8, Chop = 16, Pickaxe = 32, Fire = 64, Frost = 128, Lightning = 256, Poison = 512, Spirit = 1024, Physical = 31, Elemental = 448 }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageTypes Clone() { return this; }
        public float GetTotalPhysicalDamage() { return m_blunt + m_slash + m_pierce; }
        public float GetTotalElementalDamage() { return m_fire + m_frost + m_lightning; }
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
        public void Modify(float multiplier) { m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; }
        public void Add(DamageTypes other, int multiplier = 1) { m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier; }
        public float GetTotalStaggerDamage() { return m_blunt + m_slash + m_pierce + m_lightning; }
        /// <summary>
        /// Here the whole hit is scaled by total/(total+ac), so 100 damage against 50 armor becomes
        /// 100*100/150, about 66.7. The game instead subtracts ac when ac is under half the damage,
        /// else gives dmg*dmg/(4*ac), which for the same numbers gives 50.
        /// </summary>
        public void ApplyArmor(float ac) { float total = GetTotalDamage(); if (ac > 0f && total > 0f) Modify(total / (total + ac)); }
    }

    [Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageModifiers Clone() { return this; }
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair p in modifiers)
                switch (p.m_type)
                {
                    case DamageType.Blunt: m_blunt = p.m_modifier; break; case DamageType.Slash: m_slash = p.m_modifier; break;
                    case DamageType.Pierce: m_pierce = p.m_modifier; break; case DamageType.Chop: m_chop = p.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = p.m_modifier; break; case DamageType.Fire: m_fire = p.m_modifier; break;
                    case DamageType.Frost: m_frost = p.m_modifier; break; case DamageType.Lightning: m_lightning = p.m_modifier; break;
                    case DamageType.Poison: m_poison = p.m_modifier; break; case DamageType.Spirit: m_spirit = p.m_modifier; break;
                }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable, m_ranged, m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public Vector3 m_point, m_dir;
    public int m_statusEffectHash;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public Collider m_hitCollider;
    public ZDOID m_attacker;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }
    public HitData Clone() { return (HitData)MemberwiseClone(); }
    // Stand-in only: the hit as it is sent to the target's owner (its damage, place, attacker and kind).
    public void Serialize(ZPackage pkg)
    {
        var d = m_damage;
        foreach (var f in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit, m_pushForce, m_backstabBonus, m_staggerMultiplier, m_skillRaiseAmount }) pkg.Write(f);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_attacker); pkg.Write((int)m_hitType); pkg.Write((int)m_skill); pkg.Write(m_statusEffectHash); pkg.Write(m_toolTier);
        pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged); pkg.Write(m_ignorePVP);
    }
    public void Deserialize(ZPackage pkg)
    {
        m_damage = new DamageTypes { m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(), m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle(),
            m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(), m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle() };
        m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle(); m_skillRaiseAmount = pkg.ReadSingle();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_attacker = pkg.ReadZDOID(); m_hitType = (HitType)pkg.ReadInt(); m_skill = (Skills.SkillType)pkg.ReadInt(); m_statusEffectHash = pkg.ReadInt(); m_toolTier = pkg.ReadShort();
        m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_ranged = pkg.ReadBool(); m_ignorePVP = pkg.ReadBool();
    }
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
    public float GetTotalPhysicalDamage() { return m_damage.GetTotalPhysicalDamage(); }
    public float GetTotalElementalDamage() { return m_damage.GetTotalElementalDamage(); }
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }
    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None; }
    public Character GetAttacker()
    {
        GameObject go = m_attacker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        m_damage.m_blunt *= Factor(modifiers.m_blunt, ref significantModifier); m_damage.m_slash *= Factor(modifiers.m_slash, ref significantModifier);
        m_damage.m_pierce *= Factor(modifiers.m_pierce, ref significantModifier); m_damage.m_fire *= Factor(modifiers.m_fire, ref significantModifier);
        m_damage.m_frost *= Factor(modifiers.m_frost, ref significantModifier); m_damage.m_lightning *= Factor(modifiers.m_lightning, ref significantModifier);
        m_damage.m_poison *= Factor(modifiers.m_poison, ref significantModifier); m_damage.m_spirit *= Factor(modifiers.m_spirit, ref significantModifier);
    }
    static float Factor(DamageModifier mod, ref DamageModifier seen)
    {
        if (mod != DamageModifier.Normal && seen == DamageModifier.Normal) seen = mod;
        switch (mod)
        {
            case DamageModifier.Resistant: return 0.5f; case DamageModifier.VeryResistant: return 0.25f; case DamageModifier.SlightlyResistant: return 0.75f;
            case DamageModifier.Weak: return 1.5f; case DamageModifier.VeryWeak: return 2f; case DamageModifier.SlightlyWeak: return 1.25f;
            case DamageModifier.Immune: case DamageModifier.Ignore: return 0f; default: return 1f;
        }
    }
    public void ApplyArmor(float ac) { m_damage.ApplyArmor(ac); }
}
