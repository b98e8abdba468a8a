/*
 * Defines the work roles a worker can be given. Each concrete role sets its display fields in its
 * constructor and overrides Find to produce the worker's next errand. Lumber and Miner share one
 * implementation in NpcHew and differ only by the chop flag, true for wood and false for stone and
 * ore. Assigning either role first sets the job through NpcWorker.SetJob. If the job then sticks,
 * it also marks the aimed point as the worker's work area.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Subclasses override the field defaults in their constructors; the initializers below apply
    /// to any role that leaves them alone.
    /// </summary>
    internal abstract class Job
    {
        internal string Id;
        internal string Word;
        internal string Desc;
        internal bool AllDay;
        internal bool Evening;
        internal string Place;
        internal bool HasSupply;
        internal string Icon = "n-job";
        internal bool StoreAfterEach = true;
        internal bool NeedsChest = true;
        internal bool HasChest = true;
        internal string Move = "reach_in";

        protected Job()
        {
        }

        internal abstract NpcWorker.Errand Find(NpcWorker w);

        /// <summary>
        /// The base ignores the aimed point and returns whatever message SetJob produces.
        /// </summary>
        internal virtual string Assign(NpcActor a, Vector3 at)
        {
            return NpcWorker.SetJob(a, Id, NpcMenu.By);
        }

        /// <summary>
        /// The base version returns null; roles override it to return something else.
        /// </summary>
        internal virtual string Can(NpcActor a)
        {
            return null;
        }

        internal virtual bool Keeps(ItemDrop.ItemData it)
        {
            return true;
        }

        internal virtual void Lacks(NpcWorker w, List<string> into)
        {
        }

        internal virtual void Fuels(NpcWorker w, HashSet<string> into)
        {
        }

        /// <summary>
        /// Only the item's shared name is recorded, and the set drops duplicates. A null drop or a
        /// drop without item data adds nothing.
        /// </summary>
        internal static void Add(HashSet<string> into, ItemDrop fuel)
        {
            if (fuel != null && fuel.m_itemData != null) into.Add(fuel.m_itemData.m_shared.m_name);
        }
    }

    internal sealed class Lumber : Job
    {
        internal Lumber()
        {
            Move = "";
            Id = "lumber";
            Word = Lang.K("лісоруб");
            Icon = "n-lumber";
            Place = Lang.K("на ділянку лісу");
            // Unlike the base default, this role does not store after each errand.
            StoreAfterEach = false;
            Desc = Lang.K("Рубає дерева на своїй ділянці (25 м довкола, до 150 м від бази): спершу колоди, тоді пні, тоді дерева. Потрібна сокира в його спорядженні — вона зношується, як у тебе. Дерево, шишки, смолу несе в ящик.");
        }

        internal override string Assign(NpcActor a, Vector3 at)
        {
            string r = NpcWorker.SetJob(a, Id, NpcMenu.By);
            // The area is set only when SetJob really left this job on the worker; SetArea's
            // message then replaces SetJob's. If the job did not take, SetJob's own message is
            // returned and no area is stored.
            if (a.Worker != null && a.Worker.JobId == Id) return NpcHew.SetArea(a, at);
            return r;
        }

        internal override NpcWorker.Errand Find(NpcWorker w)
        {
            // True selects chopping: wood drops, logs, stumps and trees.
            return NpcHew.Find(w, true);
        }

        internal override void Lacks(NpcWorker w, List<string> into)
        {
            string why = NpcHew.Lacks(w.Actor, true);
            // NpcHew.Lacks returns null when nothing is missing, so only real reasons are
            // appended.
            if (why != null) into.Add(why);
        }
    }

    internal sealed class Miner : Job
    {
        internal Miner()
        {
            Move = "";
            Id = "miner";
            Word = Lang.K("рудокоп");
            Icon = "n-miner";
            Place = Lang.K("на ділянку з рудою чи камінням");
            StoreAfterEach = false;
            Desc = Lang.K("Копає на своїй ділянці (25 м довкола, до 150 м від бази) руду й каміння, яке бере його кайло. Потрібне кайло в його спорядженні — воно зношується, як у тебе. Руду, камінь несе в ящик.");
        }

        internal override string Assign(NpcActor a, Vector3 at)
        {
            string r = NpcWorker.SetJob(a, Id, NpcMenu.By);
            if (a.Worker != null && a.Worker.JobId == Id) return NpcHew.SetArea(a, at);
            return r;
        }

        internal override NpcWorker.Errand Find(NpcWorker w)
        {
            // False selects mining: ore and stone drops and rocks.
            return NpcHew.Find(w, false);
        }

        internal override void Lacks(NpcWorker w, List<string> into)
        {
            string why = NpcHew.Lacks(w.Actor, false);
            if (why != null) into.Add(why);
        }
    }
}
