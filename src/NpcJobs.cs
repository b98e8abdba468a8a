/*
 * Defines the catalogue of worker jobs plus four of them: stoking fires, tending smelters,
 * gathering from regrowing plants and tidying loose items. Each Find walks objects of one type in
 * the worker's base, skipping those without a valid network view or reserved by another worker. It
 * returns the first NpcWorker.Errand it can serve, or null. An errand names the target, the spot
 * and reach, the item to take from hand or chest with a count, the items to Collect and a Use
 * callback run at the target. Use returns true when done; smelter feeding returns false after each
 * single item so it can run again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    internal static class Jobs
    {
        /// <summary>
        /// Job instances in catalogue order; Jobs.Find returns the first whose Id matches.
        /// </summary>
        internal static readonly List<Job> All = new List<Job>
        {
            new Stoker(), new SmelterWork(), new Cook(), new Keeper(),
            new Gatherer(), new Cleaner(), new Guard(), new Servant(),
            new Lumber(), new Miner()
        };

        internal static Job Find(string id)
        {
            foreach (Job j in All) if (j.Id == id) return j;
            return null;
        }

        /// <summary>
        /// Kept yields the untranslated job word, or the key for no job when the id is unknown;
        /// Word runs it through Lang.T.
        /// </summary>
        internal static string Kept(string id) => Find(id)?.Word ?? Lang.K("без роботи");

        internal static string Word(string id) => Lang.T(Kept(id));
    }
    internal sealed class Stoker : Job
    {
        internal Stoker()
        {
            Move = "feed_fire";
            Id = "stoker";
            Word = Lang.K("палій");
            Icon = "n-stoker";
            Desc = Lang.K("Вогнища й факели в базі: підкладає пальне з ящика, коли догорають.");
        }
        internal override NpcWorker.Errand Find(NpcWorker w) => Fuel(w, w.InBase<Fireplace>());
        /// <summary>
        /// Fuel item names of fires that burn finite fuel and accept refilling.
        /// </summary>
        internal override void Fuels(NpcWorker w, HashSet<string> into)
        {
            foreach (Fireplace f in w.InBase<Fireplace>())
                if (!f.m_infiniteFuel && f.m_canRefill) Add(into, f.m_fuelItem);
        }
        /// <summary>
        /// Reports a reason only when the chest has an inventory: either no refillable fires exist,
        /// or none of their fuel items is in the chest. A single fuel type present is enough to
        /// stay silent.
        /// </summary>
        internal override void Lacks(NpcWorker w, List<string> into)
        {
            Container chest = w.Chest;
            if (chest == null || chest.GetInventory() == null) return;
            HashSet<string> need = new HashSet<string>();
            Fuels(w, need);
            if (need.Count == 0) { into.Add(Lang.T("на базі нема вогнищ, які можна підживити")); return; }
            foreach (string n in need) if (chest.GetInventory().CountItems(n) > 0) return;
            into.Add(Lang.T("у ящику нема пального для вогнищ"));
        }
        /// <summary>
        /// Static and takes any set of fireplaces; builds an errand for the first one that needs
        /// fuel.
        /// </summary>
        internal static NpcWorker.Errand Fuel(NpcWorker w, IEnumerable<Fireplace> fires)
        {
            foreach (Fireplace f in fires)
            {
                if (f.m_infiniteFuel || !f.m_canRefill || f.m_fuelItem == null) continue;
                ZNetView nv = f.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                // Switchable fires whose state reads 0 are treated as off and left alone.
                if (f.m_canTurnOff && nv.GetZDO().GetInt(ZDOVars.s_state, 1) == 0) continue;
                float cur = nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                // Fires within 2 units of max fuel are skipped.
                if (cur > f.m_maxFuel - 2f) continue;
                ZDOID uid = nv.GetZDO().m_uid;
                if (!Reserve.IsFree(uid, w.Me)) continue;
                string fuelName = f.m_fuelItem.m_itemData.m_shared.m_name;
                // Asks for the whole gap, at least 1: max 10 and current 3.4 give 6.
                int want = Mathf.Max(1, Mathf.FloorToInt(f.m_maxFuel - cur));
                if (w.Carrying(fuelName) + w.InChest(fuelName) <= 0) continue;
                // Urgent when the fire has 1 unit of fuel or less.
                return new NpcWorker.Errand
                {
                    Target = uid, At = f.transform.position, Near = 1.8f,
                    Take = fuelName, Count = want, Word = Lang.K("підкладає дрова"), Move = "feed_fire",
                    Urgent = cur <= 1f,
                    Use = (wk, e) =>
                    {
                        // A fire or view that has vanished ends the errand as done.
                        if (f == null || nv == null || !nv.IsValid()) return true;
                        // dává jen, co je zrovna v ruce
                        int add = Mathf.Min(wk.Carrying(fuelName),
                            Mathf.FloorToInt(f.m_maxFuel - nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f)));
                        // The fuel spent is what is carried, capped by the room left now, and goes
                        // in as a single RPC_AddFuelAmount. The errand ends even if nothing was
                        // added.
                        for (int i = 0; i < add; i++) wk.Spend(fuelName);
                        if (add > 0) nv.InvokeRPC("RPC_AddFuelAmount", (float)add);
                        return true;
                    }
                };
            }
            return null;
        }
    }
    internal sealed class SmelterWork : Job
    {
        internal SmelterWork()
        {
            Move = "feed_fire";
            Id = "smelter";
            Word = Lang.K("плавильник");
            Icon = "n-smelter";
            Desc = Lang.K("Плавильні й печі: виймає готове в ящик, підсипає вугілля й руду з ящика.");
        }
        internal override void Fuels(NpcWorker w, HashSet<string> into)
        {
            foreach (Smelter s in w.InBase<Smelter>()) Add(into, s.m_fuelItem);
        }
        /// <summary>
        /// Checks each smelter in priority order: take out finished output, then top up fuel, then
        /// load ore. The first smelter that needs any of these wins.
        /// </summary>
        internal override NpcWorker.Errand Find(NpcWorker w)
        {
            foreach (Smelter s in w.InBase<Smelter>())
            {
                ZNetView nv = s.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                ZDOID uid = nv.GetZDO().m_uid;
                if (!Reserve.IsFree(uid, w.Me)) continue;
                ZDO z = nv.GetZDO();

                // 1)  hotové
                Vector3 at = s.m_outputPoint != null ? s.m_outputPoint.position : s.transform.position;
                // Output prefab names of every conversion; ground items match once "(Clone)" is
                // stripped from their object names.
                HashSet<string> outs = new HashSet<string>();
                foreach (Smelter.ItemConversion c in s.m_conversion)
                    if (c != null && c.m_to != null) outs.Add(c.m_to.gameObject.name);
                bool anyOut = false;
                foreach (ItemDrop drop in NpcWorker.Drops(at, 3.5f))
                    if (outs.Contains(drop.gameObject.name.Replace("(Clone)", "").Trim())) { anyOut = true; break; }
                // Output counts as ready if the smelter reports a stored amount or a matching item
                // lies within 3.5 units of the output point.
                if (z.GetInt(ZDOVars.s_spawnAmount) > 0 || anyOut)
                {
                    // vyprázdnit jen jednou, i když se Use volá opakovaně
                    bool asked = false;
                    return new NpcWorker.Errand
                    {
                        Target = uid, At = at, Near = 1.8f, Collect = outs,
                        Word = Lang.K("виймає готове"), Move = "reach_in",
                        Use = (wk, e) =>
                        {
                            // RPC_EmptyProcessed is sent only while the stored amount is positive;
                            // items already on the ground need only the Collect set.
                            if (!asked && z.GetInt(ZDOVars.s_spawnAmount) > 0)
                            {
                                asked = true;
                                nv.InvokeRPC("RPC_EmptyProcessed");
                            }
                            return true;   // obsah je na podlaze, nese jej sběr
                        }
                    };
                }

                // 2)  palivo
                if (s.m_maxFuel > 0 && s.m_fuelItem != null && z.GetFloat(ZDOVars.s_fuel, 0f) <= s.m_maxFuel - 3)
                {
                    // Fuel is needed once it is at least 3 below max. With none in hand or in the
                    // chest, the smelter falls through to the ore step.
                    string fuelName = s.m_fuelItem.m_itemData.m_shared.m_name;
                    // Count is the rounded-up gap: max 20 and fuel 5.5 ask for 14.
                    if (w.Carrying(fuelName) + w.InChest(fuelName) > 0)
                        return new NpcWorker.Errand
                        {
                            Target = uid, At = s.transform.position, Near = 2.2f,
                            Take = fuelName, Count = s.m_maxFuel - Mathf.CeilToInt(z.GetFloat(ZDOVars.s_fuel, 0f)),
                            Word = Lang.K("підкладає вугілля"),
                            Use = (wk, e) =>
                            {
                                // Adds one fuel per call and returns false to repeat. It stops
                                // once fuel exceeds max minus 1, the view is invalid or no item
                                // can be spent.
                                if (!nv.IsValid() || z.GetFloat(ZDOVars.s_fuel, 0f) > s.m_maxFuel - 1) return true;
                                if (!wk.Spend(fuelName)) return true;
                                nv.InvokeRPC("RPC_AddFuel");
                                return false;
                            }
                        };
                }

                // 3)  ruda
                if (z.GetInt(ZDOVars.s_queued, 0) < s.m_maxOre)
                    foreach (Smelter.ItemConversion c in s.m_conversion)
                    {
                        // Picks the first conversion whose input the worker holds or can take,
                        // asking for the free queue slots.
                        if (c == null || c.m_from == null) continue;
                        string ore = c.m_from.m_itemData.m_shared.m_name;
                        // Take uses the shared item name, while the RPC needs the input's prefab
                        // name.
                        string prefab = c.m_from.gameObject.name;
                        if (w.Carrying(ore) + w.InChest(ore) <= 0) continue;
                        return new NpcWorker.Errand
                        {
                            Target = uid, At = s.transform.position, Near = 2.2f,
                            Take = ore, Count = s.m_maxOre - z.GetInt(ZDOVars.s_queued, 0),
                            Word = Lang.K("засипає руду"),
                            Use = (wk, e) =>
                            {
                                // Loads one ore per call until the queue reaches m_maxOre or
                                // spending fails.
                                if (!nv.IsValid() || z.GetInt(ZDOVars.s_queued, 0) >= s.m_maxOre) return true;
                                if (!wk.Spend(ore)) return true;
                                nv.InvokeRPC("RPC_AddOre", prefab, false);
                                return false;
                            }
                        };
                    }
            }
            return null;
        }
    }
    internal sealed class Gatherer : Job
    {
        internal Gatherer()
        {
            Move = "pick_low";
            Id = "gatherer";
            Word = Lang.K("збирач");
            Icon = "n-gatherer";
            Desc = Lang.K("Кущі й рослини, що відростають (ягоди, гриби): збирає в ящик.");
            StoreAfterEach = false;
        }
        internal override NpcWorker.Errand Find(NpcWorker w)
        {
            if (!w.Room) return null;
            foreach (Pickable p in w.InBase<Pickable>())
            {
                // Only plants that respawn, have an item prefab and can be picked now.
                if (p.m_respawnTimeMinutes <= 0f || p.m_itemPrefab == null || !p.CanBePicked()) continue;
                ZNetView nv = p.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                ZDOID uid = nv.GetZDO().m_uid;
                if (!Reserve.IsFree(uid, w.Me)) continue;
                // Collect holds the plant's item prefab name, which the picked item is matched by.
                HashSet<string> take = new HashSet<string> { p.m_itemPrefab.name };
                bool done = false;
                return new NpcWorker.Errand
                {
                    Target = uid, At = p.transform.position, Near = 1.4f, Collect = take,
                    Word = Lang.K("збирає"),
                    Use = (wk, e) =>
                    {
                        // done keeps the pick to at most once, however often Use runs.
                        if (!done && p != null && p.CanBePicked()) nv.InvokeRPC("RPC_Pick", 0);
                        done = true;
                        return true;
                    }
                };
            }
            return null;
        }
    }
    internal sealed class Cleaner : Job
    {
        internal Cleaner()
        {
            Move = "pick_low";
            Id = "cleaner";
            Word = Lang.K("прибиральник");
            Icon = "n-cleaner";
            Desc = Lang.K("Речі, що валяються в базі: підбирає й несе в ящик (які саме — «Що прибирати»). Готове біля плавилень, бочок і вуликів лишає тим, хто там працює.");
            StoreAfterEach = false;
        }
        internal override NpcWorker.Errand Find(NpcWorker w) => Tidy(w, w.InBase<ItemDrop>());

        /// <summary>
        /// Skládá cokoli z daného výčtu.
        /// </summary>
        internal static NpcWorker.Errand Tidy(NpcWorker w, IEnumerable<ItemDrop> drops)
        {
            if (!w.Room) return null;
            foreach (ItemDrop d in drops)
            {
                    // Skips drops with an EggGrow component, untouchable ones, kinds this actor is
                    // not set to tidy and items NpcTidy.Claimed flags for this base and position.
                    if (d == null || d.GetComponent("EggGrow") != null) continue;
                    if (NpcWorker.Untouchable(d)) continue;
                    if (!NpcTidy.Takes(w.Actor, NpcTidy.KindOf(d))) continue;
                    if (NpcTidy.Claimed(w.Base, w.Pos, d)) continue;
                    ZDOID uid = NpcKit.IdOf(d);
                    // Items without a ZDO id cannot be reserved and are skipped.
                    if (uid.IsNone() || !Reserve.IsFree(uid, w.Me)) continue;
                    HashSet<string> take = new HashSet<string> { d.gameObject.name.Replace("(Clone)", "").Trim() };
                    // Use finishes at once; the item is picked up through the Collect set, matched
                    // by its stripped prefab name.
                    return new NpcWorker.Errand
                    {
                        Target = uid, At = d.transform.position, Near = 1.2f, Collect = take,
                        Word = Lang.K("прибирає"),
                        Use = (wk, e) => true   // sebere a donese sběr
                    };
            }
            return null;
        }
    }
}
