/*
 * Drives the chopping and mining jobs. Each resident worker's work area is a point stored in its
 * ZDO, and Tool picks the best axe or pickaxe from its gear. Find first sends the worker after
 * loose matching drops in the area, then after the highest-priority object its tool can harm. Hew
 * returns an errand whose Use delegate strikes on a timer until the target is gone. The Worn set
 * remembers who is holding a tool, so Done can put it away later. Area scans are cached per
 * rounded point for 8 seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Лісоруб і рудокоп: ділянка навколо точки, інструмент зі спорядження, удари по дереву чи каменю.
    internal static class NpcHew
    {
        /// <summary>
        /// Radius bounds both the physics scan and the drop search; the 625 in Find is its square.
        /// </summary>
        internal const float Radius = 25f;
        internal const float FarFromBase = 150f;
        internal const float BlowEvery = 1.6f;

        internal static readonly int KArea = "RavenWatch_npcArea".GetStableHashCode();

        /// <summary>
        /// Keyed by the area rounded to whole metres in x and z; the whole cache is dropped once it
        /// passes 50 entries.
        /// </summary>
        private static readonly Dictionary<string, Plot> Plots = new Dictionary<string, Plot>();
        private static readonly int Solid = LayerMask.GetMask(new string[] { "Default", "static_solid", "Default_small" });
        /// <summary>
        /// Actors that have struck at least one blow and still hold the tool; Find, PutAway and the
        /// end of a Hew errand take them out and call Done.
        /// </summary>
        private static readonly HashSet<NpcActor> Worn = new HashSet<NpcActor>();

        private sealed class Plot
        {
            public float At;
            public readonly List<Component> Things = new List<Component>();
        }

        // --- ділянка ---

        internal static bool Area(NpcActor a, out Vector3 at)
        {
            ZDO z = a != null ? a.Zdo : null;
            at = z != null ? NpcLocker.Vec(z, KArea, Vector3.zero) : Vector3.zero;
            // Vector3.zero doubles as "no area", so an area placed exactly at the world origin
            // reads as unset.
            return at != Vector3.zero;
        }

        internal static string SetArea(NpcActor a, Vector3 aim)
        {
            // The checks run in order: busy, then resident, then horizontal distance from home.
            // For example, an aim 160 m from home is refused, while one 140 m away is stored.
            string busy = NpcKit.Busy(a);
            if (busy != null) return busy;
            if (!NpcResident.Is(a)) return Lang.T("Спершу оселі його: працюють від своєї бази.");
            if (Utils.DistanceXZ(aim, NpcRules.Home(a)) > FarFromBase)
                return Lang.F("Задалеко від його бази (до {0} м).", new object[] { Mathf.RoundToInt(FarFromBase) });
            NpcLocker.Put(a.Zdo, KArea, aim);
            NpcWorker w = a.Worker;
            // The new area is written before the worker is reset.
            if (w != null) w.Reset();
            return Lang.F("Тут його ділянка ({0} м довкола).", new object[] { Mathf.RoundToInt(Radius) });
        }

        // --- інструмент ---

        internal static ItemDrop.ItemData Tool(NpcActor a, bool chop, bool broken = false)
        {
            // A null actor, missing gear or an empty inventory gives null.
            Inventory inv = a != null && a.Gear != null ? a.Gear.Cells : null;
            if (inv == null) return null;
            ItemDrop.ItemData best = null;
            float bestScore = 0f;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                HitData.DamageTypes dmg = it.GetDamage();
                float power = chop ? dmg.m_chop : dmg.m_pickaxe;
                if (power <= 0f) continue;
                // The broken flag selects usable or worn-out tools; a tool without durability
                // always counts as usable.
                bool worn = it.m_shared.m_useDurability && it.m_durability <= 0f;
                if (worn != broken) continue;
                // Tier dominates power. For example, tier 2 with power 35 scores 2035 and beats
                // tier 1 with power 60, which scores 1060. On equal scores the first item found
                // wins.
                float score = it.m_shared.m_toolTier * 1000f + power;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = it;
                }
            }
            return best;
        }

        internal static string ToolWord(bool chop)
        {
            return chop ? Lang.T("сокира") : Lang.T("кайло");
        }

        /// <summary>
        /// This tells three cases apart: there is no area, there is no tool of the right kind, or
        /// the only such tool is broken. It returns null only when the area is set and a usable
        /// tool exists.
        /// </summary>
        internal static string Lacks(NpcActor a, bool chop)
        {
            Vector3 at;
            if (!Area(a, out at)) return Lang.T("чекає, де працювати (кнопка «Ділянка»)");
            if (Tool(a, chop, false) != null) return null;
            if (Tool(a, chop, true) == null)
                return Lang.F("потрібна {0} у спорядженні", new object[] { ToolWord(chop) });
            return Lang.F("{0} зламана — полагодь або дай іншу", new object[] { ToolWord(chop) });
        }

        // --- що є на ділянці (кеш на 8 с) ---

        private static List<Component> Things(Vector3 area)
        {
            // For example, an area at x 10.4, z 3.6 uses the key "10,4". Nearby points that round
            // alike share one scan.
            string key = string.Concat(Mathf.RoundToInt(area.x), ",", Mathf.RoundToInt(area.z));
            Plot plot;
            // At is not refreshed on reuse, so a list is never older than 8 seconds.
            if (Plots.TryGetValue(key, out plot) && Time.time - plot.At < 8f) return plot.Things;
            plot = new Plot { At = Time.time };
            HashSet<Component> seen = new HashSet<Component>();
            foreach (Collider col in Physics.OverlapSphere(area, Radius, Solid))
            {
                // Several colliders of one object give the same component; the seen set keeps it
                // once. Only logs, trees, rocks and destructibles are kept.
                Component c = col.GetComponentInParent<IDestructible>() as Component;
                if (c == null) continue;
                if (c is TreeLog || c is TreeBase || c is MineRock5 || c is MineRock || c is Destructible)
                    if (seen.Add(c)) plot.Things.Add(c);
            }
            if (Plots.Count > 50) Plots.Clear();
            Plots[key] = plot;
            return plot.Things;
        }

        internal static NpcWorker.Errand Find(NpcWorker w, bool chop)
        {
            NpcActor a = w.Actor;
            // Any tool still held from an earlier hewing errand is put away before a new search.
            if (Worn.Remove(a)) Done(a);
            string why = Lacks(a, chop);
            if (why != null)
            {
                w.Why = why;
                return null;
            }
            Vector3 area;
            // The result is ignored because Lacks has just confirmed the area exists.
            Area(a, out area);
            // This is non-null here, since Lacks returned null only after finding a usable tool.
            ItemDrop.ItemData tool = Tool(a, chop, false);

            // When Room is false the search ends with no errand and no new reason set.
            if (!w.Room) return null;
            // Loose drops come before hewing. A drop must be of a matching kind and have a ZDO id
            // that is free or reserved by this worker. Its errand collects the prefab name without
            // the "(Clone)" suffix, and Use returns true at once, so the errand ends on arrival.
            foreach (ItemDrop drop in NpcWorker.Drops(area, Radius))
            {
                if (drop == null || !Its(drop, chop)) continue;
                ZDOID id = NpcKit.IdOf(drop);
                if (id.IsNone() || !Reserve.IsFree(id, w.Me)) continue;
                return new NpcWorker.Errand
                {
                    Target = id,
                    At = drop.transform.position,
                    Near = 1.2f,
                    Collect = new HashSet<string> { drop.gameObject.name.Replace("(Clone)", "").Trim() },
                    Word = Lang.T("підбирає"),
                    Use = delegate (NpcWorker wk, NpcWorker.Errand e) { return true; }
                };
            }

            Component target = null;
            int bestRank = int.MaxValue;
            float bestDist = float.MaxValue;
            foreach (Component t in Things(area))
            {
                if (t == null) continue;
                // The sphere scan takes any object whose collider touches the sphere, so the
                // object's own position is checked again against the 25 m radius.
                if ((t.transform.position - area).sqrMagnitude > 625f) continue;
                int rank = Rank(t, chop, tool.m_shared.m_toolTier);
                if (rank < 0) continue;
                ZDOID id = NpcKit.IdOf(t);
                if (id.IsNone() || !Reserve.IsFree(id, w.Me)) continue;
                float dist = (t.transform.position - w.Pos).sqrMagnitude;
                // The lowest rank wins, and ties go to the one nearest the worker. For example, a
                // log 20 m away beats a tree 3 m away.
                if (rank < bestRank || rank == bestRank && dist < bestDist)
                {
                    target = t;
                    bestRank = rank;
                    bestDist = dist;
                }
            }
            if (target == null)
            {
                w.Why = chop ? Lang.T("на ділянці нема що рубати") : Lang.T("на ділянці нема що копати");
                return null;
            }
            return Hew(w, target, chop);
        }

        private static bool Its(ItemDrop d, bool chop)
        {
            // Chopping collects the wood, plant and fuel kinds; mining collects ore, stone and
            // value.
            string kind = NpcTidy.Kinds[NpcTidy.KindOf(d)].Id;
            if (chop) return kind == "wood" || kind == "plant" || kind == "fuel";
            return kind == "ore" || kind == "stone" || kind == "value";
        }

        // Менше — раніше: колоди, тоді пні, тоді дерева; -1 — не для цього інструменту.
        private static int Rank(Component t, bool chop, int tier)
        {
            // When chopping, logs rank 0, tree-type destructibles (stumps) rank 1 and standing
            // trees rank 2. Any of them rank -1 if they need a higher tool tier.
            if (chop)
            {
                TreeLog log = t as TreeLog;
                if (log != null) return log.m_minToolTier > tier ? -1 : 0;
                Destructible stump = t as Destructible;
                if (stump != null)
                    return stump.m_destructibleType != DestructibleType.Tree || stump.m_minToolTier > tier ? -1 : 1;
                TreeBase tree = t as TreeBase;
                if (tree != null) return tree.m_minToolTier > tier ? -1 : 2;
                return -1;
            }
            MineRock5 rock5 = t as MineRock5;
            if (rock5 != null) return rock5.m_minToolTier > tier ? -1 : 0;
            MineRock rock = t as MineRock;
            if (rock != null) return rock.m_minToolTier > tier ? -1 : 0;
            Destructible d = t as Destructible;
            // When mining, rocks rank 0. Destructibles rank 1 only if they are not a tree or a
            // character, are within the tool tier, are not immune to pickaxe and have a
            // DropOnDestroyed component.
            if (d == null || d.m_destructibleType == DestructibleType.Tree || d.m_destructibleType == DestructibleType.Character || d.m_minToolTier > tier)
                return -1;
            if (d.m_damages.m_pickaxe == HitData.DamageModifier.Immune || d.GetComponent<DropOnDestroyed>() == null)
                return -1;
            return 1;
        }

        /// <summary>
        /// The choice is made by distance from the closest point of each bounds box. Disabled,
        /// inactive and trigger colliders are skipped, and null is returned when none is left.
        /// </summary>
        private static Collider Part(Component t, Vector3 from)
        {
            Collider best = null;
            float bestDist = float.MaxValue;
            foreach (Collider c in t.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy || c.isTrigger) continue;
                float dist = (c.bounds.ClosestPoint(from) - from).sqrMagnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = c;
                }
            }
            return best;
        }

        // --- удари ---

        private static NpcWorker.Errand Hew(NpcWorker w, Component t, bool chop)
        {
            NpcActor a = w.Actor;
            Collider part = Part(t, w.Pos);
            // The worker heads for the closest point on the nearest solid part, or for the
            // object's origin when it has no part.
            Vector3 at = part != null ? part.bounds.ClosestPoint(w.Pos) : t.transform.position;
            // next and blows live in the closure, so each errand keeps its own timer and blow
            // count.
            float next = 0f;
            int blows = 0;
            return new NpcWorker.Errand
            {
                Target = NpcKit.IdOf(t),
                At = at,
                Near = chop ? 1.8f : 2.4f,
                Word = chop ? (t is TreeBase ? Lang.T("рубає дерево") : Lang.T("розрубує колоду")) : Lang.T("копає"),
                Use = delegate (NpcWorker wk, NpcWorker.Errand e)
                {
                    ItemDrop.ItemData tool = Tool(a, chop, false);
                    // The errand ends, with the tool put away, when the target is destroyed, no
                    // usable tool is left or 20 blows have been struck.
                    if (t == null || tool == null || blows >= 20)
                    {
                        Worn.Remove(a);
                        Done(a);
                        return true;
                    }
                    // Returning false keeps the errand running while it waits.
                    if (Time.time < next) return false;
                    // For example, with Slow 1, knack 1.25 and pace 1 the interval is 1.6 × 1 /
                    // 1.25 = 1.28 s.
                    next = Time.time + BlowEvery * NpcHunger.Slow(a) / (NpcKnack.Of(a, chop ? "lumber" : "miner") * NpcToil.Pace(a));
                    NpcChores.Hold(a, tool.m_dropPrefab != null ? tool.m_dropPrefab.name : chop ? "AxeStone" : "PickaxeAntler");
                    // The first blow registers the actor in Worn, so the held tool is put away
                    // even if the errand is abandoned.
                    if (blows++ == 0) Worn.Add(a);
                    // For mining, the nearest part is found again before each blow. Once no solid
                    // part remains, the rock is treated as finished.
                    Collider c = chop ? null : Part(t, wk.Pos);
                    if (!chop && c == null)
                    {
                        Worn.Remove(a);
                        Done(a);
                        return true;
                    }
                    // When chopping there is no part, so the hit lands 1 unit above the errand's
                    // point.
                    Blow(wk, tool, chop, t as IDestructible, c != null ? c.bounds.ClosestPoint(wk.Pos) : e.At + Vector3.up, c);
                    return false;
                }
            };
        }

        private static void Blow(NpcWorker w, ItemDrop.ItemData tool, bool chop, IDestructible target, Vector3 point, Collider part)
        {
            // Only the damage type for this job is copied from the tool, together with its tier.
            if (target == null) return;
            HitData hit = new HitData();
            HitData.DamageTypes dmg = tool.GetDamage();
            if (chop) hit.m_damage.m_chop = dmg.m_chop;
            else hit.m_damage.m_pickaxe = dmg.m_pickaxe;
            hit.m_toolTier = (short)tool.m_shared.m_toolTier;
            hit.m_point = point;
            Vector3 dir = point - w.Pos;
            dir.y = 0f;
            // The direction is flattened to the ground; within 0.1 m of the worker it falls back
            // to the worker's facing.
            hit.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : w.transform.forward;
            hit.m_hitCollider = part;
            Character self = w.GetComponent<Character>();
            if (self != null) hit.SetAttacker(self);
            target.Damage(hit);
            if (tool.m_shared.m_useDurability)
                tool.m_durability = Mathf.Max(0f, tool.m_durability - Mathf.Max(0.5f, tool.m_shared.m_useDurabilityDrain));
            Humanoid body = w.GetComponent<Humanoid>();
            ItemDrop.ItemData weapon = body != null ? body.GetCurrentWeapon() : null;
            ZSyncAnimation anim = w.GetComponent<ZSyncAnimation>();
            // The swing animation follows the humanoid's current weapon, not the tool passed in.
            if (anim != null && weapon != null && !string.IsNullOrEmpty(weapon.m_shared.m_attack.m_attackAnimation))
                anim.SetTrigger(weapon.m_shared.m_attack.m_attackAnimation);
        }

        internal static void PutAway(NpcActor a)
        {
            if (a == null) return;
            if (Worn.Remove(a)) Done(a);
        }

        /// <summary>
        /// Clears the held item and calls Keep on the actor's gear.
        /// </summary>
        private static void Done(NpcActor a)
        {
            NpcChores.Hold(a, null);
            if (a.Gear != null) a.Gear.Keep();
        }
    }
}
