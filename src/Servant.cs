/*
 * Runs the house servant job. Assign binds the worker to a house, and Find picks one errand per
 * call in priority order, returning null while no good house is set. Urgent fuel from Stoker comes
 * first, then repairs, then other fuel. After that come floor tidying, restocking fuel into the
 * servant's own chest, putting items away, and finally shutting doors. Fuel, tidying and
 * restocking need the worker's chest. The put-away searches share chest lists built on first use
 * and passed by ref. Names that fit nowhere are collected and handed to SetNowhere.
 */
namespace WeldaVex
{
    // Слуга одного дому: лагодить побите, зачиняє двері, підкладає пальне
    // й розкладає речі по складу. Сюжетне або чуже не чіпає.
    internal sealed class Servant : Job
    {
        /// <summary>
        /// Restock rule: a fuel with fewer than Low in the own chest plus carried is topped up
        /// toward Fill.
        /// </summary>
        private const int Low = 10;
        private const int Fill = 30;

        internal Servant()
        {
            Id = "servant";
            Word = Lang.K("слуга");
            Icon = "n-servant";
            Evening = true;
            Place = Lang.K("на дім, який доглядатиме");
            StoreAfterEach = false;
            NeedsChest = false;
            Desc = Lang.K("Доглядає один дім: лагодить побите, зачиняє двері; з ящиком запасів — ще й підкладає пальне вогнищам і світильникам, прибирає підлогу, бере пальне зі складу у свою скриню, коли воно закінчується, а те, що ти кладеш у його скриню чи скриню для розбору, розкладає на складі (нема місця — по скринях бази, де лежить те саме, не в доми інших гравців). Сюжетні й особливі речі не чіпає.");
        }

        internal override void Fuels(NpcWorker w, System.Collections.Generic.HashSet<string> into)
        {
            NpcHouse h = w.House;
            // The fuels depend on the house. With no good house the set stays empty, and Refill
            // and PutAway then treat nothing as fuel.
            if (h == null || !h.Good) { return; }
            foreach (Fireplace f in w.InBase<Fireplace>())
            {
                if (h.Near(f.transform.position) && !f.m_infiniteFuel && f.m_canRefill)
                {
                    Job.Add(into, f.m_fuelItem);
                }
            }
        }

        static bool Open(Container c, NpcActor me)
        {
            // A chest counts as open only if it is a built piece, not Private, and has a valid
            // ZDO. It must also be either not in use, or in use in a way NpcLid.Mine accepts for
            // this actor.
            if (c == null || c.GetComponent<Piece>() == null ||
                c.m_privacy == Container.PrivacySetting.Private) { return false; }
            ZNetView v = c.GetComponent<ZNetView>();
            return v != null && v.IsValid() &&
                (v.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0 || NpcLid.Mine(c, me));
        }

        // Склад — відкриті скрині не далі 6 м від місця складу.
        static System.Collections.Generic.List<Container> Store(NpcWorker w,
            System.Collections.Generic.List<Container> chests)
        {
            System.Collections.Generic.List<Container> spots = new System.Collections.Generic.List<Container>();
            UnityEngine.Vector3 at;
            // Without a store location the store list is empty, and the callers fall back to base
            // chests.
            if (!w.StoreAt(out at)) { return spots; }
            foreach (Container c in chests)
            {
                // Distance is measured on the XZ plane, so height differences are ignored.
                if (Open(c, w.Actor) && Utils.DistanceXZ(c.transform.position, at) <= 6f)
                {
                    spots.Add(c);
                }
            }
            return spots;
        }

        static NpcWorker.Errand Refill(NpcWorker w, System.Collections.Generic.HashSet<string> fuels)
        {
            Container my = w.Chest;
            if (my == null || fuels.Count == 0) { return null; }
            ZDOID me = NpcKit.IdOf(my);
            // The errand reserves the servant's own chest id, not the source chest, so the own
            // chest must be free for this worker.
            if (me.IsNone() || !Reserve.IsFree(me, w.Me)) { return null; }
            System.Collections.Generic.List<Container> chests = w.InBase<Container>();
            System.Collections.Generic.List<Container> store = Store(w, chests);
            System.Collections.Generic.HashSet<ZDOID> work = NpcWorker.WorkChests();
            foreach (string name in fuels)
            {
                // have counts the own chest plus carried copies. With have 4 the check against Low
                // 10 passes, and want becomes 30 - 4 = 26.
                int have = my.GetInventory().CountItems(name, -1, true) + w.Carrying(name);
                if (have >= Low) { continue; }
                // Store chests are preferred; only when none of them holds the fuel is the whole
                // base searched, nearest to the worker first.
                Container from = Nearest(store, my, name, w, work) ??
                    Nearest(chests, my, name, w, work);
                if (from == null) { continue; }
                // The loop values are copied into locals so the lambda captures this fuel, amount
                // and chest.
                string what = name;
                int want = Fill - have;
                Container src = from;
                // The worker walks to the source chest while the target id stays its own chest.
                // Use then asks TakeFrom for want of the fuel from the source.
                return new NpcWorker.Errand
                {
                    Target = me,
                    At = src.transform.position,
                    Near = 2f,
                    Word = store.Contains(src) ?
                        Lang.K("бере пальне зі складу") : Lang.K("шукає пальне по базі"),
                    Use = (wk, e) => { wk.TakeFrom(src, what, want); return true; }
                };
            }
            // Null when every fuel is at or above Low or has no reachable source.
            return null;
        }

        static Container Nearest(System.Collections.Generic.List<Container> chests,
            Container own, string name, NpcWorker w,
            System.Collections.Generic.HashSet<ZDOID> work)
        {
            Container best = null;
            float bd = float.MaxValue;
            foreach (Container c in chests)
            {
                // The own chest, closed chests, work chests and chests without the item are
                // skipped. Distance is squared and measured from the worker's position.
                if (c == own || !Open(c, w.Actor) || work.Contains(NpcKit.IdOf(c)) ||
                    c.GetInventory().CountItems(name, -1, true) == 0) { continue; }
                float d = (c.transform.position - w.Pos).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }

        static NpcWorker.Errand PutAway(NpcWorker w,
            System.Collections.Generic.HashSet<string> fuels)
        {
            Container my = w.Chest, inbox = w.Inbox;
            System.Collections.Generic.List<Container> chests = w.InBase<Container>();
            System.Collections.Generic.List<Container> store = Store(w, chests);
            System.Collections.Generic.HashSet<string> full = new
                System.Collections.Generic.HashSet<string>();
            System.Collections.Generic.List<Container> inStore = null, inBase = null;
            // Carried items come first. Fuels and untouchable items stay with the worker, and the
            // first item with a destination produces an errand.
            foreach (ItemDrop.ItemData it in w.Carried())
            {
                string name = it.m_shared.m_name;
                if (fuels.Contains(name) || NpcWorker.Untouchable(it)) { continue; }
                Container spot = Spot(w, it, store, chests, my, inbox, ref inStore, ref inBase);
                // With no store or base spot, the name is marked full. The item then goes back to
                // the inbox, or else to the own chest, whichever has room for one.
                if (spot == null)
                {
                    full.Add(name);
                    spot = inbox != null && inbox.GetInventory().CanAddItem(it, 1) ? inbox :
                        (my != null && my.GetInventory().CanAddItem(it, 1) ? my : null);
                }
                if (spot != null)
                {
                    // Take is null and count 0 because the item is already carried; only the label
                    // changes with the destination.
                    return PutErrand(w, spot, name, null, 0,
                        store.Contains(spot) ? Lang.K("розкладає на складі") :
                        (spot == inbox ? Lang.K("повертає речі на розбір") :
                        Lang.K("несе речі на місце")));
                }
            }
            if (inbox != null && Open(inbox, w.Actor))
            {
                // Зі скрині для розбору забирає те, чому знайшлося місце.
                foreach (ItemDrop.ItemData it in inbox.GetInventory().GetAllItems())
                {
                    if (NpcWorker.Untouchable(it)) { continue; }
                    string name = it.m_shared.m_name;
                    // Names already known to have no room are skipped without repeating the
                    // search.
                    if (full.Contains(name)) { continue; }
                    if (Spot(w, it, store, chests, my, inbox, ref inStore, ref inBase) == null)
                    { full.Add(name); continue; }
                    ZDOID ib = NpcKit.IdOf(inbox);
                    // A reserved inbox ends the inbox scan, since every errand in this loop
                    // targets the same id.
                    if (ib.IsNone() || !Reserve.IsFree(ib, w.Me)) { break; }
                    string what = name;
                    Container src = inbox;
                    // have is the whole count of that name in the inbox, so one trip asks TakeFrom
                    // for every copy.
                    int have = inbox.GetInventory().CountItems(name, -1, true);
                    return new NpcWorker.Errand
                    {
                        Target = ib,
                        At = src.transform.position,
                        Near = 2f,
                        Word = Lang.K("забирає речі на розбір"),
                        Use = (wk, e) => { wk.TakeFrom(src, what, have); return true; }
                    };
                }
            }
            if (my != null)
            {
                // Зі своєї скрині забирає всю купку, не одну річ за прохід.
                foreach (ItemDrop.ItemData it in my.GetInventory().GetAllItems())
                {
                    string name = it.m_shared.m_name;
                    // Fuels stay in the own chest as stock for Refill. Other names are carried out
                    // with their full count through Take.
                    if (fuels.Contains(name) || full.Contains(name) || NpcWorker.Untouchable(it)) { continue; }
                    Container dest = Spot(w, it, store, chests, my, inbox, ref inStore, ref inBase);
                    if (dest == null) { full.Add(name); continue; }
                    NpcWorker.Errand step = PutErrand(w, dest, name, name,
                        my.GetInventory().CountItems(name, -1, true),
                        store.Contains(dest) ? Lang.K("розкладає на складі") : Lang.K("несе речі на місце"));
                    // A reserved destination gives null, and the scan moves on to the next item.
                    if (step != null) { return step; }
                }
            }
            // Reached only when nothing could be moved; the names gathered in full go to
            // SetNowhere.
            w.SetNowhere(full);
            return null;
        }

        static NpcWorker.Errand PutErrand(NpcWorker w, Container dst, string what, string take, int count, string word)
        {
            ZDOID did = NpcKit.IdOf(dst);
            // Null when the destination has no id or is not free for this worker.
            if (did.IsNone() || !Reserve.IsFree(did, w.Me)) { return null; }
            Container to = dst;
            return new NpcWorker.Errand
            {
                Target = did,
                At = to.transform.position,
                Near = 2f,
                Take = take,
                Count = count,
                Word = word,
                Use = (wk, e) => { wk.PutInto(to, what); return true; }
            };
        }

        // Куди покласти річ: склад, де вона вже лежить, потім будь-яке місце
        // на складі, потім скриня бази з такою самою; null — нікуди.
        static Container Spot(NpcWorker w, ItemDrop.ItemData it,
            System.Collections.Generic.List<Container> store, System.Collections.Generic.List<Container> chests,
            Container own, Container inbox, ref System.Collections.Generic.List<Container> inStore,
            ref System.Collections.Generic.List<Container> inBase)
        {
            // Both candidate lists are built on the first Spot call of a PutAway run and reused
            // through the ref parameters. inBase drops chests that NpcPrivate.Off rejects; inStore
            // does not.
            if (inStore == null)
            {
                inStore = Free(w, store, own, inbox, false);
                inBase = Free(w, chests, own, inbox, true);
            }
            // Distances are measured from the own chest, or from the worker when there is none.
            UnityEngine.Vector3 a = own != null ? own.transform.position : w.Pos;
            // Example: if a store chest already holds the item and has room, it wins. Failing
            // that, any store chest with room wins. Failing that, a base chest already holding the
            // item is used. A base chest without the item is never chosen.
            return Room(inStore, it, true, a) ?? Room(inStore, it, false, a) ??
                Room(inBase, it, true, a);
        }

        static System.Collections.Generic.List<Container> Free(NpcWorker w,
            System.Collections.Generic.List<Container> chests, Container own, Container inbox, bool notStrangers)
        {
            System.Collections.Generic.HashSet<ZDOID> work = NpcWorker.WorkChests();
            System.Collections.Generic.List<Container> free = new System.Collections.Generic.List<Container>();
            foreach (Container c in chests)
            {
                // The own chest, the inbox, closed chests and work chests are excluded, so items
                // never go back to where they are sorted from.
                if (c == own || c == inbox || !Open(c, w.Actor) ||
                    work.Contains(NpcKit.IdOf(c))) { continue; }
                // Скрині в чужих домах не забиваємо, хоч вони і без замка.
                if (notStrangers && NpcPrivate.Off(w.Actor, w.Base, c.transform.position)) { continue; }
                free.Add(c);
            }
            return free;
        }

        // Найближча скриня, куди річ влазить; same — лише та, де вже лежить така сама.
        // CanAddItem бачить межі стеків і місця.
        static Container Room(System.Collections.Generic.List<Container> chests,
            ItemDrop.ItemData it, bool same, UnityEngine.Vector3 from)
        {
            Container best = null;
            float bd = float.MaxValue;
            foreach (Container c in chests)
            {
                Inventory inv = c.GetInventory();
                // With same set, a chest must already hold the name; room is tested for a single
                // item.
                if (same && inv.CountItems(it.m_shared.m_name, -1, true) == 0) { continue; }
                if (!inv.CanAddItem(it, 1)) { continue; }
                // Squared distance is enough for comparing, and on ties the first chest in list
                // order is kept.
                float d = (c.transform.position - from).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }

        internal override string Assign(NpcActor a, UnityEngine.Vector3 at)
        {
            // If the job did not take, SetJob's message is returned as is. Otherwise the house is
            // set at the chosen point and that result is returned.
            string r = NpcWorker.SetJob(a, Id, NpcMenu.By);
            if (a.Worker == null || a.Worker.JobId != Id) { return r; }
            return NpcWorker.SetHouse(a, at);
        }

        internal override NpcWorker.Errand Find(NpcWorker w)
        {
            NpcHouse h = w.House;
            if (h == null || !h.Good)
            {
                // With no house the status says it is waiting; with a bad house the house's own
                // description is shown.
                w.Doing = h == null ? Lang.K("чекає, який дім доглядати") : h.Describe();
                return null;
            }
            bool haveBox = w.Chest != null;
            // Вогнища біля дому — лише коли є ящик для пального.
            System.Collections.Generic.List<Fireplace> fire =
                new System.Collections.Generic.List<Fireplace>();
            if (haveBox)
            {
                foreach (Fireplace f in w.InBase<Fireplace>())
                {
                    if (h.Near(f.transform.position)) { fire.Add(f); }
                }
            }
            // Термінове пальне — найперше. Далі лагодження, і лише потім
            // решта пального.
            NpcWorker.Errand steady = haveBox ? Stoker.Fuel(w, fire) : null;
            // Urgent fuel goes before repairs; non-urgent fuel waits until no repair is found.
            if (steady != null && steady.Urgent) { return steady; }

            NpcWorker.Errand fix = Mend(w, h);
            if (fix != null) { return fix; }
            if (steady != null) { return steady; }
            if (haveBox)
            {
                System.Collections.Generic.List<ItemDrop> inside =
                    new System.Collections.Generic.List<ItemDrop>();
                foreach (ItemDrop d in w.InBase<ItemDrop>())
                {
                    // Only drops inside the house are tidied, while fireplaces only need to be
                    // near it.
                    if (h.Inside(d.transform.position)) { inside.Add(d); }
                }
                steady = Cleaner.Tidy(w, inside);
                if (steady != null) { return steady; }
            }
            System.Collections.Generic.HashSet<string> fuels = new System.Collections.Generic.HashSet<string>();
            // Fuel names are gathered here because only Refill and PutAway use them. PutAway runs
            // even without a chest and leaves fuels with the worker.
            Fuels(w, fuels);
            if (haveBox)
            {
                steady = Refill(w, fuels);
                if (steady != null) { return steady; }
            }
            steady = PutAway(w, fuels);
            if (steady != null) { return steady; }
            return Shut(w, h);
        }

        static NpcWorker.Errand Mend(NpcWorker w, NpcHouse h)
        {
            foreach (WearNTear wnt in NpcChores.Broken(w.Base))
            {
                Piece pc = wnt != null ? wnt.GetComponent<Piece>() : null;
                // Health at or above 0.9 counts as good enough, so slightly worn pieces are left
                // alone.
                if (pc == null ||
                    wnt.GetHealthPercentage() >= 0.9f || !h.Covers(pc.transform.position)) { continue; }
                ZDOID id = NpcKit.IdOf(pc);
                if (id.IsNone() || !Reserve.IsFree(id, w.Me)) { continue; }
                // blows counts Use calls, and each call triggers the held tool's attack animation.
                // Calls 1 to 3 return false; the fourth reaches 4 and performs the repair.
                int blows = 0;
                NpcActor actor = w.Actor;
                return new NpcWorker.Errand
                {
                    Target = id,
                    At = pc.transform.position,
                    Near = 2.2f,
                    Word = Lang.K("лагодить дім"),
                    Move = "",
                    Use = (wk, e) =>
                    {
                        // If the piece is gone by now, Hammer is called with false and the errand
                        // ends, the same as after a repair.
                        if (wnt == null) { NpcChores.Hammer(actor, false); return true; }
                        if (blows == 0) { NpcChores.Hammer(actor, true); }
                        Humanoid hum = actor.GetComponent<Humanoid>();
                        ItemDrop.ItemData tool = hum != null ? hum.GetCurrentWeapon() : null;
                        ZSyncAnimation anims = actor.GetComponent<ZSyncAnimation>();
                        if (anims != null && tool != null &&
                            !string.IsNullOrEmpty(tool.m_shared.m_attack.m_attackAnimation))
                        {
                            anims.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
                        }
                        if (++blows < 4) { return false; }
                        // The place effect plays only when Repair reports success; Hammer is
                        // called with false either way.
                        if (wnt.Repair())
                        {
                            pc.m_placeEffect.Create(pc.transform.position, pc.transform.rotation,
                                null, 1f, -1);
                        }
                        NpcChores.Hammer(actor, false);
                        return true;
                    }
                };
            }
            return null;
        }

        // Зачиняє відчинені двері біля дому, коли поруч нема гравця.
        static NpcWorker.Errand Shut(NpcWorker w, NpcHouse h)
        {
            foreach (Door d in NpcDoors.Around(h.At))
            {
                // Any player within 6 m of a door defers shutting it.
                if (d == null || NpcDoors.Closed(d) || !h.Near(d.transform.position) ||
                    Player.GetClosestPlayer(d.transform.position, 6f) != null) { continue; }
                ZDOID id = NpcKit.IdOf(d);
                if (id.IsNone() || !Reserve.IsFree(id, w.Me)) { continue; }
                return new NpcWorker.Errand
                {
                    Target = id,
                    At = d.transform.position,
                    Near = 1.8f,
                    Word = Lang.K("зачиняє двері"),
                    Move = "",
                    Use = (wk, e) => { if (d != null) { NpcDoors.Shut(d, null); } return true; }
                };
            }
            return null;
        }
    }
}
