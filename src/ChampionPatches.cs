using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace WeldaVex
{
    /// <summary>
    /// Champion hits: Path of Valheiman's own damage factor is taken back off
    /// a hit dealt by a champion, so the damage stays WeldaVex' own.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class ChampionHitPatch
    {
        /// <summary>
        /// Runs after every other prefix, so the factor is taken off a hit that other plugins have
        /// already finished scaling.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Prefix(ref HitData hit)
        {
            try
            {
                if (!Champions.Any || hit == null) return;
                // Only hits dealt by a champion get the factor taken back; all other attackers
                // keep Path of Valheiman's scaling.
                if (Champions.Fast(hit.GetAttacker()) == null) return;
                float foreign = ChampionOwn.ForeignDamage(hit.GetAttacker());
                // A factor near zero would turn 1/foreign into a huge multiplier, and a factor of
                // about 1 changes nothing. Example: foreign 1.5 scales the hit by 0.667.
                if (foreign > 0.0001f && Mathf.Abs(foreign - 1f) > 0.001f)
                    hit.m_damage.Modify(1f / foreign);
            }
            catch (Exception e) { PatchGuard.Fail("ChampionHitPatch", e); }
        }
    }

    /// <summary>
    /// The life side of the give-back, kept off creature modifiers written by
    /// other plugins.
    /// </summary>
    static class ChampionOwn
    {
        /// <summary>
        /// Set before the search starts, so the reflection scan runs at most once even when it
        /// throws or finds nothing.
        /// </summary>
        static bool _looked;
        /// <summary>
        /// Guards Keep and Disown against re-entry, since SetLevel and the foreign setters can call
        /// back into patched code.
        /// </summary>
        static bool _busy;

        // Path of Valheiman's rarity and modifier setters, its damage factor
        // and its difficulty, all found by reflection.
        static MethodInfo _povMods;
        static MethodInfo _povRarity;
        static MethodInfo _povDamage;
        static PropertyInfo _povCurrent;

        static void Look()
        {
            if (_looked) return;
            _looked = true;
            try
            {
                // Their assembly may carry another name or version than
                // expected, so look for it by its types, not by its name.
                Assembly theirs = null;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        // GetType can throw on assemblies that fail to load, so each one is tried
                        // on its own and skipped on error.
                        if (a.GetType("PassiveTree.EnemyDifficulty") != null)
                        {
                            theirs = a;
                            break;
                        }
                    }
                    catch { }
                }
                if (theirs == null) return;
                Type m = theirs.GetType("PassiveTree.RarityMods");
                Type ra = theirs.GetType("PassiveTree.CreatureRarity");
                Type dm = theirs.GetType("Valheiman.Api.Creatures");
                Type df = theirs.GetType("PassiveTree.EnemyDifficulty");
                _povMods = Setter(m);
                _povRarity = Setter(ra);
                if (dm != null) _povDamage = AccessTools.Method(dm, "DamageFactor", new[] { typeof(Character) });
                if (df != null) _povCurrent = AccessTools.Property(df, "Current");
                // The two setters and the damage factor are resolved on their own; any of them can
                // stay null, and every caller checks before using it.
                if (_povMods != null || _povDamage != null) Errands.Log("champions: Path of Valheiman found — its creature scaling kept off champions");
            }
            catch (Exception e) { Errands.Log("champions: looking for creature mods: " + e.Message); }
        }

        static MethodInfo Setter(Type t)
        {
            if (t == null) return null;
            foreach (MethodInfo mi in AccessTools.GetDeclaredMethods(t))
            {
                // Takes the first static Set(Character, enum) it finds, and the enum's real type
                // is read back at call time.
                if (mi.Name != "Set" || !mi.IsStatic) continue;
                ParameterInfo[] ps = mi.GetParameters();
                if (ps.Length == 2 && ps[0].ParameterType == typeof(Character) && ps[1].ParameterType.IsEnum) return mi;
            }
            return null;
        }

        // Sets Path of Valheiman's manual flag on the object, once, so its own
        // rarity roll leaves the creature alone.
        internal static void Claim(ZDO z)
        {
            if (z == null) return;
            // Written only when the flag is not yet set, so the ZDO does not get a change on every
            // tick.
            if (z.GetBool("pt.crar.manual", false)) return;
            z.Set("pt.crar.manual", true);
        }

        internal static float Health(Character c, Champions.Mods m)
        {
            // A level below 1 counts as 1. Example: base 200, level 3, Hp 1.5 gives 900.
            return c.GetMaxHealthBase() * Mathf.Max(1, m.Level) * m.Hp;
        }

        // Called only when the real number is wrong: maxhealth first, then,
        // on the owner, health at the held share of it.
        internal static void Health(Character c, Champions.Mods m, float share)
        {
            var v = c.GetComponent<ZNetView>();
            if (v == null || !v.IsValid() || c.IsDead()) return;
            ZDO z = v.GetZDO();
            float want = Health(c, m);
            // The 0.5 tolerance keeps float noise from writing to the ZDO again and again.
            if (Mathf.Abs(z.GetFloat(ZDOVars.s_maxHealth, c.m_health) - want) > 0.5f)
                z.Set(ZDOVars.s_maxHealth, want);
            // Only the owner writes current health; other peers update maxhealth alone.
            if (v.IsOwner())
            {
                // The share is clamped to 0..1 and health to at least 1, so a rescale never kills
                // the creature. Example: want 900, share 0.4 gives 360.
                float h = Mathf.Clamp(want * Mathf.Clamp01(share), 1f, want);
                if (Mathf.Abs(z.GetFloat(ZDOVars.s_health, want) - h) > 0.5f)
                    z.Set(ZDOVars.s_health, h);
            }
        }

        // Kept up while the creature is ours: level and life set to the
        // champion's, Path of Valheiman's marks cleared.
        internal static void Keep(Character c, Champions.Mods m)
        {
            if (_busy || c == null || m == null) return;
            _busy = true;
            try
            {
                // Looked up by name so no compile-time reference is needed; the component is
                // removed on every peer, before the owner check.
                var el = c.GetComponent("EliteController");
                if (el != null) UnityEngine.Object.Destroy(el);
                var v = c.GetComponent<ZNetView>();
                // Everything after this writes to the ZDO, so only the live owner continues.
                if (v == null || !v.IsValid() || !v.IsOwner() || c.IsDead()) return;
                ZDO z = v.GetZDO();
                Look();
                // The manual flag goes on first, so Path of Valheiman's rarity roll does not come
                // back after its marks are cleared.
                if (_povMods != null || _povRarity != null) Claim(z);
                if (c.GetLevel() != m.Level) c.SetLevel(m.Level);
                float max = c.GetMaxHealth();
                if (Mathf.Abs(max - Health(c, m)) > 0.5f)
                    Health(c, m, max > 0f ? c.GetHealth() / max : 1f);
                // Resets the foreign modifier and rarity to the enum's zero value, and only when
                // their ZDO keys show something is set.
                if (_povMods != null && z.GetInt("pt.crmod", 0) != 0) _povMods.Invoke(null, new object[] { c, Enum.ToObject(_povMods.GetParameters()[1].ParameterType, 0) });
                if (_povRarity != null && z.GetInt("pt.crar", 0) != 0) _povRarity.Invoke(null, new object[] { c, Enum.ToObject(_povRarity.GetParameters()[1].ParameterType, 0) });
            }
            catch (Exception e) { Errands.Log("champion: keeping it ours: " + e.Message); }
            finally { _busy = false; }
        }

        // Undone the same way, once ours has let go of the creature.
        internal static void Disown(Character c)
        {
            if (_busy || c == null) return;
            _busy = true;
            try
            {
                var el = c.GetComponent("EliteController");
                if (el != null) UnityEngine.Object.Destroy(el);
                var v = c.GetComponent<ZNetView>();
                if (v == null || !v.IsValid() || !v.IsOwner() || c.IsDead()) return;
                ZDO z = v.GetZDO();
                Look();
                if ((_povMods != null || _povRarity != null) && !z.GetBool("pt.crar.manual", false)) z.Set("pt.crar.manual", true);
                // Level 1 is set back before the marks are cleared, so the creature drops back to
                // plain stats.
                if (c.GetLevel() != 1) c.SetLevel(1);
                if (_povMods != null && z.GetInt("pt.crmod", 0) != 0) _povMods.Invoke(null, new object[] { c, Enum.ToObject(_povMods.GetParameters()[1].ParameterType, 0) });
                if (_povRarity != null && z.GetInt("pt.crar", 0) != 0) _povRarity.Invoke(null, new object[] { c, Enum.ToObject(_povRarity.GetParameters()[1].ParameterType, 0) });
            }
            catch (Exception e) { Errands.Log("npc: keeping other mods off: " + e.Message); }
            finally { _busy = false; }
        }

        /// <summary>
        /// The share of a damage value that came from PoV's DamageFactor; see
        /// the patch this is called from. Read from their API by name, so <see
        /// cref="Look"/> runs first.
        /// </summary>
        internal static float ForeignDamage(Character c)
        {
            Look();
            if (_povDamage == null || c == null) return 1f;
            // When their difficulty has no Current value, their factor is not live, so 1 is
            // returned.
            if (_povCurrent != null && _povCurrent.GetValue(null, null) == null) return 1f;
            object r = _povDamage.Invoke(null, new object[] { c });
            // A non-float result or a null result counts as no scaling.
            return r is float f ? f : 1f;
        }
    }

    /// <summary>
    /// The touch of a champion's blow: fire or frost added on top of the hit,
    /// a share of its total damage.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    static class ChampionTouchPatch
    {
        static void Prefix(HitData hit)
        {
            try
            {
                if (!Champions.Any) return;
                Champions.Mods ws = Champions.Fast(hit != null ? hit.GetAttacker() : null);
                if (ws == null) return;
                // Fire and frost are both 35% of the damage before either is added. A creature
                // with both gets 70%, and neither element feeds into the other.
                float dealt = hit.GetTotalDamage();
                if (ws.Has("fire")) hit.m_damage.m_fire += dealt * 0.35f;
                if (ws.Has("frost")) hit.m_damage.m_frost += dealt * 0.35f;
            }
            catch (Exception e) { PatchGuard.Fail("ChampionTouchPatch", e); }
        }
    }

    /// <summary>
    /// Cuts every incoming hit to 65% before the defender handles it, for tough champions only.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class ChampionArmourPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (!Champions.Any) return;
                Champions.Mods b = Champions.Fast(__instance);
                if (b != null && b.Has("tough") && hit != null) hit.ApplyModifier(0.65f);
            }
            catch (Exception e) { PatchGuard.Fail("ChampionArmourPatch", e); }
        }
    }

    /// <summary>
    /// A champion's hover name is its own title.
    /// </summary>
    [HarmonyPatch(typeof(Character), "GetHoverName")]
    static class ChampionNamePatch
    {
        static void Postfix(Character __instance, ref string __result)
        {
            try
            {
                if (!Champions.Any) return;
                var l = Champions.Life(__instance);
                if (l != null) __result = l.Name;
            }
            catch (Exception e) { PatchGuard.Fail("ChampionNamePatch", e); }
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    static class ChampionDropPatch
    {
        // A champion's trophy drops only with its owner near; doubled level
        // drops and coins by biome tier only when the owner earned the kill.
        [HarmonyPriority(Priority.Last)]
        static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                if (__result == null) return;
                var character = __instance.GetComponent<Character>();
                // A sparring partner pays nothing.
                if (BindArena.Of(character))
                {
                    // Sparring partners drop nothing, even when champions are off.
                    __result.Clear();
                    return;
                }
                if (!Champions.Any) return;
                Champions.Mods m = Champions.Fast(character);
                if (m == null) return;
                bool ours = Champions.OwnerNear(m, __instance.transform.position, true);
                // Spent leaves the owner the trophy but takes away the doubled drops and the
                // coins.
                bool earned = ours && !m.Spent && Champions.OwnerStruck(character);
                GameObject trophy = null;
                for (int i = 0; i < __instance.m_drops.Count; i++)
                {
                    CharacterDrop.Drop d = __instance.m_drops[i];
                    if (d.m_prefab == null) continue;
                    var item = d.m_prefab.GetComponent<ItemDrop>();
                    if (item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) trophy = d.m_prefab;
                    // Only drops whose amount scales with level are rolled again, once per
                    // matching entry, and never below 1.
                    if (!d.m_levelMultiplier || d.m_levelMultiplierNotAmount) continue;
                    for (int j = 0; j < __result.Count; j++)
                        if (__result[j].Key == d.m_prefab)
                            __result[j] = new KeyValuePair<GameObject, int>(d.m_prefab, Mathf.Max(1, UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1) * (earned ? 2 : 1)));
                }
                if (!ours) return;
                bool haveTrophy = false;
                foreach (var kv in __result) if (kv.Key == trophy) haveTrophy = true;
                // The trophy is added once, and only when no trophy entry is already there.
                if (trophy != null && !haveTrophy) __result.Add(new KeyValuePair<GameObject, int>(trophy, 1));
                if (!earned) return;
                GameObject coin = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
                if (coin == null) return;
                // With no world generator, tier 0 is used; the tier is clamped into the table.
                int tier = WorldGenerator.instance != null ? Champions.TierOf(WorldGenerator.instance.GetBiome(__instance.transform.position.x, __instance.transform.position.z, 0.02f, false)) : 0;
                // Example: tier 3 gives 180 coins, and a lord gives 360.
                int gain = GoldByTier[Mathf.Clamp(tier, 0, GoldByTier.Length - 1)] * (m.Has("lord") ? 2 : 1);
                __result.Add(new KeyValuePair<GameObject, int>(coin, gain));
            }
            catch (Exception e) { Errands.Log("champion drop: " + e.Message); }
        }

        internal static readonly int[] GoldByTier = { 40, 80, 120, 180, 260, 360, 480, 620 };
    }

    /// <summary>
    /// The game's enemy HUD stays off a champion.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
    static class ChampionHudPatch
    {
        static bool Prefix(Character c)
        {
            // If the lookup fails, the normal HUD is shown.
            try { return !Champions.Any || Champions.Fast(c) == null; }
            catch { return true; }
        }
    }
}
