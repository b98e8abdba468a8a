/*
 * Picks the beekeeper-vintner's next errand by scanning base beehives first, then fermenters, and
 * returns the first errand that fits, or null. Every errand targets a ZDO id that Reserve must
 * report free for this worker. Each errand's Use callback sends an RPC to that object's network
 * view. A hive is harvested once it reaches its threshold. A fermenter is tapped after its
 * fermentation time has passed, or filled when it is empty and a base item is carried or in the
 * chest.
 */
namespace WeldaVex
{
    // Пасічник-винар: збирає мед, зливає готову медовуху,
    // заливає порожні бочки основою з ящика.
    internal sealed class Keeper : Job
    {
        internal Keeper()
        {
            Id = "keeper";
            Word = Lang.K("пасічник-винар");
            Icon = "n-keeper";
            Desc = Lang.K("Вулики: мед у ящик. Бочки: зливає готову медовуху в ящик, порожні заливає основою з ящика.");
        }

        internal override NpcWorker.Errand Find(NpcWorker w)
        {
            foreach (Beehive hive in w.InBase<Beehive>())
            {
                ZNetView nv = hive.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || hive.m_honeyItem == null) { continue; }
                ZDOID id = nv.GetZDO().m_uid;
                if (!Reserve.IsFree(id, w.Me)) { continue; }
                // The threshold is half of m_maxHoney, but at least 1. With m_maxHoney 4 the hive
                // needs level 2; with 1 the integer half is 0, so Max lifts it to 1.
                if (nv.GetZDO().GetInt(ZDOVars.s_level, 0) <
                    UnityEngine.Mathf.Max(1, hive.m_maxHoney / 2)) { continue; }
                // asked is captured per errand, so RPC_Extract is sent only on the first Use call
                // even if Use runs again.
                bool asked = false;
                return new NpcWorker.Errand
                {
                    Target = id,
                    At = hive.m_spawnPoint != null ? hive.m_spawnPoint.position : hive.transform.position,
                    Near = 1.6f,
                    Collect = new System.Collections.Generic.HashSet<string> { hive.m_honeyItem.name },
                    Word = Lang.K("збирає мед"),
                    Use = (wk, e) => { if (!asked) { asked = true; nv.InvokeRPC("RPC_Extract"); } return true; }
                };
            }
            foreach (Fermenter f in w.InBase<Fermenter>())
            {
                ZNetView nv = f.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) { continue; }
                ZDOID id = nv.GetZDO().m_uid;
                if (!Reserve.IsFree(id, w.Me)) { continue; }
                ZDO z = nv.GetZDO();
                int content = z.GetInt(ZDOVars.s_content, 0);
                UnityEngine.Vector3 at = f.m_outputPoint != null
                    ? f.m_outputPoint.position : f.transform.position;
                if (content != 0)
                {
                    // Зливаємо лише те, що вже доброділо.
                    long start = z.GetLong(ZDOVars.s_startTime, 0L);
                    // The stored start long is read as DateTime ticks. The barrel is tapped only
                    // when a start time is set and the elapsed seconds exceed
                    // m_fermentationDuration. A missing ZNet instance also skips the barrel.
                    if (start == 0L || ZNet.instance == null ||
                        (ZNet.instance.GetTime() - new System.DateTime(start)).TotalSeconds <=
                        f.m_fermentationDuration) { continue; }
                    System.Collections.Generic.HashSet<string> names =
                        new System.Collections.Generic.HashSet<string>();
                    // Every conversion's output name is collected, so whichever drink comes out
                    // can be picked up.
                    foreach (Fermenter.ItemConversion conv in f.m_conversion)
                    {
                        if (conv != null && conv.m_to != null) { names.Add(conv.m_to.name); }
                    }
                    bool asked = false;
                    // wait starts at 4 and drops once per Use call. Calls 1 to 3 leave 3, 2 and 1
                    // and return false; the fourth call reaches 0 and ends the errand.
                    int wait = 4;
                    return new NpcWorker.Errand
                    {
                        Target = id,
                        At = at,
                        Near = 1.6f,
                        Collect = names,
                        Word = Lang.K("зливає медовуху"),
                        // Після запиту чекає кілька кроків, поки бочка видасть напій.
                        Use = (wk, e) =>
                        {
                            if (!asked) { asked = true; nv.InvokeRPC("RPC_Tap"); }
                            return --wait <= 0;
                        }
                    };
                }
                // Порожня бочка: перша основа, яка є при собі чи в ящику.
                foreach (Fermenter.ItemConversion conv in f.m_conversion)
                {
                    if (conv == null || conv.m_from == null) { continue; }
                    string bas = conv.m_from.m_itemData.m_shared.m_name;
                    // RPC_AddItem receives the stable hash of the prefab name, not the shared
                    // display name used for counting.
                    int hash = conv.m_from.name.GetStableHashCode();
                    // Carried and chest counts are summed, so either source makes a base usable.
                    if (w.Carrying(bas) + w.InChest(bas) <= 0) { continue; }
                    return new NpcWorker.Errand
                    {
                        Target = id,
                        At = f.transform.position,
                        Near = 1.8f,
                        Take = bas,
                        Count = 1,
                        Word = Lang.K("заливає бочку"),
                        Use = (wk, e) =>
                        {
                            // Заливає, лише якщо бочка досі порожня й основу вдалося витратити.
                            if (nv.IsValid() && z.GetInt(ZDOVars.s_content, 0) == 0 && wk.Spend(bas))
                            {
                                nv.InvokeRPC("RPC_AddItem", hash, false);
                            }
                            return true;
                        }
                    };
                }
            }
            // Null means no hive or barrel needs work right now.
            return null;
        }
    }
}
