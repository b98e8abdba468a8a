/*
 * Watches the local player for small deeds and reports them onward. Kills are passed to
 * HuginChores when they happen near the player's base or in harsh conditions. A regular Tick
 * follows the active random event and credits Power and Nicks when it ends after the player stayed
 * inside it and struck a monster. Harmony patches catch nests being destroyed, timed-block
 * parries, mead and meat eaten, and trophy pickups. FreshTrophy stamps the world time on trophies
 * as they drop, and TrophyPickupPatch reads that stamp before a pickup and passes it to Errands
 * afterwards. Every reflected member is null-checked, so a missing one skips its patch or check,
 * or falls back, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace WeldaVex
{
    /// <summary>
    /// Small deeds Odin may not have ordered, put in as the days went along.
    /// </summary>
    internal static class MuninDeeds
    {
        internal static float SeaMul = 2f;

        /// <summary>
        /// These are matched as case-sensitive substrings of the drop prefab name, so any prefab
        /// whose name contains "Sausage" counts.
        /// </summary>
        private static readonly string[] MeatWords =
            { "Meat", "Jerky", "Sausage", "BloodPudding", "Chicken", "LoxPie", "SerpentStew",
              "Misthare", "NeckTail" };

        /// <summary>
        /// A kill counts as defending when GetBaseValue is at least this; with 3, a base value of 2
        /// does not count.
        /// </summary>
        internal static int BaseValueNeeded = 3;

        // --- the storm, the frost, the raid -----------------------------

        private static readonly FieldInfo ActiveEvent =
            AccessTools.Field(typeof(RandEventSystem), "m_activeEvent");

        private static readonly MethodInfo InsideArea =
            AccessTools.Method(typeof(RandEventSystem), "IsInsideRandomEventArea");

        /// <summary>
        /// Only the first failure is logged; later calls go by distance without saying so.
        /// </summary>
        private static bool _insideFailed;

        /// <summary>
        /// Standing on a deck and steering a ship both count.
        /// </summary>
        internal static bool OnShip(Player p)
        {
            return p != null && (p.GetStandingOnShip() != null || p.GetControlledShip() != null);
        }

        internal static bool Meat(ItemDrop.ItemData item)
        {
            // Items with no food value are rejected even when their name contains a meat word.
            if (item == null || item.m_dropPrefab == null || item.m_shared.m_food <= 0f)
                return false;
            string name = item.m_dropPrefab.name;
            foreach (string w in MeatWords)
                if (name.IndexOf(w, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        // --- the song, the harsh hours, your prime -----------------------

        internal static void OnKill(Player p, string prefab, bool tamed)
        {
            // tamed creatures and animals do not count
            if (p == null || tamed || !Monster(prefab)) return;
            // "Do you defend what is yours?" - a kill near his own base
            if (p.GetBaseValue() >= BaseValueNeeded) HuginChores.OnDefended();
            if (Harsh(p))
                HuginChores.OnHarshKill();
        }

        /// <summary>
        /// Only the AnimalsVeg faction is excluded. An empty or unknown prefab, or one without a
        /// Character, leaves character null and counts as a monster.
        /// </summary>
        internal static bool Monster(string prefab)
        {
            GameObject prefab2 = (!string.IsNullOrEmpty(prefab) && ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character character = (prefab2 != null) ? prefab2.GetComponent<Character>() : null;
            return character == null || character.m_faction != Character.Faction.AnimalsVeg;
        }

        /// <summary>
        /// Any one of the four conditions is enough. The environment name is matched without regard
        /// to case, so "ThunderStorm" matches, and an empty name matches nothing.
        /// </summary>
        private static bool Harsh(Player p)
        {
            // the Ashlands, the Deep North, the freezing cold, the storm
            Heightmap.Biome b = p.GetCurrentBiome();
            if (b == Heightmap.Biome.AshLands || b == Heightmap.Biome.DeepNorth) return true;
            SEMan se = p.GetSEMan();
            if (se != null && se.HaveStatusEffect(SEMan.s_statusEffectFreezing)) return true;
            EnvSetup env = !(EnvMan.instance != null) ? null : EnvMan.instance.GetCurrentEnvironment();
            string en = ((env != null) ? env.m_name : null) ?? "";
            return en.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0 || en.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// _raid is the event the player was last seen inside, and _raidSince is the Time.time when
        /// that was first seen.
        /// </summary>
        private static object _raid;
        private static float _raidSince;
        /// <summary>
        /// Each call sees one of three cases: an event runs and the player is inside, no event runs
        /// but one was being tracked, or an event runs while the player is outside or dead.
        /// Example: the player is first seen inside at 100 s, hits a monster at 130 s and the event
        /// ends at 170 s, so 70 s ≥ 60 s and 130 ≥ 100 both hold and the raid is credited. Had it
        /// ended at 150 s, it would not be.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (p == null || RandEventSystem.instance == null || ActiveEvent == null) return;
            RandomEvent ev = ActiveEvent.GetValue(RandEventSystem.instance) as RandomEvent;
            bool ingame = ev != null && !p.IsDead() && Inside(ev, p.transform.position);
            if (ev != null)
            {
                // ReferenceEquals lets a new event restart the clock, while the same event keeps
                // its first start time.
                if (ingame) { if (!ReferenceEquals(_raid, ev)) { _raid = ev; _raidSince = Time.time; } return; }
            }
            else if (_raid != null)
            {
                if (!p.IsDead() && Time.time - _raidSince >= 60f && Senses.HitMonsterAt >= _raidSince)
                    { Power.OnRaid(); Nicks.OnRaid(p); }
                _raid = null;
                return;
            }
            // Stepping out or dying drops the tracked raid, so coming back starts the 60 s count
            // again.
            if (ev != null && !ingame) _raid = null;
        }

        private static bool Inside(RandomEvent ev, Vector3 at)
        {
            try
            {
                if (InsideArea != null)
                {
                    ParameterInfo[] real = InsideArea.GetParameters();
                    // The game method is only called when it takes exactly two arguments;
                    // otherwise the distance test below is used.
                    if (real.Length == 2)
                        return (bool)InsideArea.Invoke(InsideArea.IsStatic ? null : RandEventSystem.instance, new object[] { ev, at });
                }
            }
            catch (Exception ex) { if (!_insideFailed && Plugin.Instance != null) Plugin.Instance.Log("Raid area check failed, going by distance: " + ex.Message); _insideFailed = true; }
            // The fallback is 96 units from the event's centre.
            return Vector3.Distance(at, ev.m_pos) < 96f;
        }
    }

    // ============================== a nest itself burned ======================

    [HarmonyPatch]
    internal static class NestDestroyedPatch
    {
        /// <summary>
        /// Finds Destructible's own Destroy(HitData); if none exists, Prepare returns false and the
        /// patch is skipped.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            foreach (MethodInfo m in typeof(Destructible).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != "Destroy" || m.DeclaringType != typeof(Destructible)) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 1 && ps[0].ParameterType == typeof(HitData)) return m;
            }
            return null;
        }
        private static bool Prepare() { return TargetMethod() != null; }

        private static void Prefix(Destructible __instance, HitData hit)
        {
            Player p = Player.m_localPlayer;
            if (p == null || __instance == null || __instance.GetComponent<SpawnArea>() == null) return;   // only spawner nests
            Character atk = (hit != null) ? hit.GetAttacker() : null;
            // not everything that destroys a nest reports an attacker - so by the distance too
            if (atk == p || (atk == null && Vector3.Distance(p.transform.position, __instance.transform.position) < 15f)) Power.OnNest();
        }
    }

    // ========================= a perfect parry ===============================

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class ParryPatch
    {
        private static readonly FieldInfo BlockTimer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        private static readonly MethodInfo Blocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        // The timed-block window is judged from how long the guard has been held, but the clock is
        // cleared the moment the block lands. So the window has to be measured here - before that -
        // and counted when we know the attack was actually stopped. A block a player makes with a
        // shield he has held open for seconds is not a parry.
        private static void Prefix(Humanoid __instance, out bool __state)
        {
            __state = false;
            try
            {
                if (__instance != Player.m_localPlayer || BlockTimer == null || Blocker == null) return;
                ItemDrop.ItemData shield = Blocker.Invoke(__instance, null) as ItemDrop.ItemData;
                float t = (float)BlockTimer.GetValue(__instance);
                // A parry needs a shield with a timed-block bonus above 1 and a guard raised less
                // than 0.25 s ago. For example, 0.1 s counts and 0.3 s does not; a timer of -1
                // never counts.
                __state = shield != null && shield.m_shared.m_timedBlockBonus > 1f && t != -1f && t < 0.25f;
            }
            catch (Exception ex) { PatchGuard.Fail("ParryPatch", ex); }
        }

        private static void Postfix(Character attacker, bool __result, bool __state)
        {
            try
            {
                // Blocks against other players are not counted.
                if (__state && __result && attacker != null && !(attacker is Player))
                { HuginChores.OnParry(); Diary.Add(Ev.Parry); }
            }
            catch (Exception ex) { PatchGuard.Fail("ParryPatch", ex); }
        }
    }

    // ============================= mead, and other small deeds ======================

    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class MeadPatch
    {
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only a successful consumption by the local player counts.
            if (!__result || __instance != Player.m_localPlayer || item == null || item.m_dropPrefab == null) return;
            // Mead returns early, so a mead is never also counted as meat.
            if (item.m_dropPrefab.name.StartsWith("Mead")) { HuginChores.OnMead(); Nicks.OnMead(__instance); return; }
            // any other food counts when it is a meat dish
            if (MuninDeeds.Meat(item)) HuginChores.OnMeat();
        }
    }

    // ============================ the wanderer's trophies ========================

    [HarmonyPatch]
    internal static class TrophyPickupPatch
    {
        private static MethodBase TargetMethod()
        {
            // Pickup has more than one overload, so take the one whose first parameter is the object
            foreach (MethodInfo m in typeof(Humanoid).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != "Pickup" || m.DeclaringType != typeof(Humanoid) || m.ReturnType != typeof(bool)) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length >= 1 && ps[0].ParameterType == typeof(GameObject)) return m;
            }
            return null;
        }
        private static bool Prepare() { return TargetMethod() != null; }

        /// <summary>
        /// These fields carry the prefab and stamp from Prefix to Postfix. Prefix resets them on
        /// every call, so a non-trophy pickup never reuses an earlier trophy's values.
        /// </summary>
        private static string _prefab;
        private static double _fresh;

        private static void Prefix(GameObject go, out bool __state)
        {
            ItemDrop drop = !(go != null) ? null : go.GetComponent<ItemDrop>();
            __state = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
            _prefab = null; _fresh = 0;
            if (__state) { _prefab = Utils.GetPrefabName(go); _fresh = FreshTrophy.Of(go); }
        }

        private static void Postfix(Humanoid __instance, bool __result, bool __state)
        {
            if (!__state || !__result || __instance != Player.m_localPlayer) return;
            HuginChores.OnTrophy();
            Diary.Add(Ev.Trophy);
            // Zero means the trophy carried no stamp, so only trophies stamped during DropItems
            // reach Errands.
            if (_fresh > 0)
            {
                try { Errands.OnFreshTrophy(_prefab, _fresh); }
                catch (Exception ex) { PatchGuard.Fail("TrophyPickupPatch fresh", ex); }
            }
        }
    }

    /// <summary>
    /// When a trophy drops, stamp the world time on its ZDO, so a pickup can tell when it fell.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
    internal static class FreshTrophy
    {
        private const string Key = "RavenWatch_freshAt";
        internal static double Of(GameObject go)
        {
            ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
            // Returns 0 when there is no valid network view or the stored value is not positive,
            // and callers read 0 as "no stamp".
            if (nv == null || !nv.IsValid()) return 0;
            float f = nv.GetZDO().GetFloat(Key, 0f);
            return f > 0 ? f : 0;
        }

        private static readonly FieldInfo All = AccessTools.Field(typeof(ItemDrop), "s_instances");
        /// <summary>
        /// Records how many ItemDrop instances existed before the drop, or -1 when the list can't
        /// be read.
        /// </summary>
        private static void Prefix(out int __state)
        { System.Collections.IList list = (All != null) ? All.GetValue(null) as System.Collections.IList : null; __state = (list != null) ? list.Count : -1; }
        private static void Postfix(int __state)
        {
            if (__state < 0) return;
            try
            {
                System.Collections.IList list = All.GetValue(null) as System.Collections.IList;
                // Entries from the old count onward are treated as dropped by this call. For
                // example, 40 before and 43 after means indices 40, 41 and 42 are checked.
                for (int i = __state; list != null && i < list.Count; i++)
                {
                    ItemDrop d = list[i] as ItemDrop;
                    if (d == null || d.m_itemData == null || d.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                    ZNetView nv = d.GetComponent<ZNetView>();
                    // The floor of 1 keeps the stamp positive even at world time zero, because Of
                    // treats 0 as unstamped.
                    if (nv != null && nv.IsValid()) nv.GetZDO().Set(Key, Mathf.Max(1f, (float)WorldTime.Now));
                }
            }
            catch (Exception ex) { PatchGuard.Fail("FreshTrophy", ex); }
        }
    }
}
