using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Where the folks eat, and what.
    //
    // A meal is a walk to a pantry — a chest with kitchen dishes in it — then to whichever
    // table is there to sit at, then the sitting, then the food is gone and what it was
    // worth is back.
    internal static class NpcMeals
    {
        // A pantry and a table is this far apart, straight line.
        internal static float DiningStraight = 15f;

        private const float RayUp = 1.2f;   // eye over the chest's middle
        private const float TableNear = 5f;
        private const float EatMin = 30f, EatMax = 55f;
        private const float SitWalk = 40f;
        private const float LastBiteSeen = 15f;

        // A base with no pantry found is looked at again no sooner than this.
        internal static float LookAgain = 30f;

        // How far on foot the base's own dining table may be.
        private const float Picked = 80f;

        private static float _nextWhy;

        private static readonly List<Transform> NoTables = new List<Transform>();
        private static readonly HashSet<ZDOID> Pantries = new HashSet<ZDOID>();
        private static readonly Dictionary<NpcBase, Larder> Larders = new Dictionary<NpcBase, Larder>();
        private static readonly int Walls = LayerMask.GetMask("piece", "Default", "static_solid", "terrain");
        private static readonly Dictionary<NpcMind, KeyValuePair<int, string>> Was =
            new Dictionary<NpcMind, KeyValuePair<int, string>>();

        // A pantry's chest, known. One per base; re-looked-at no oftener than LookAgain, or
        // at once if the dining table has changed.
        private sealed class Larder
        {
            public Container Chest;
            public Transform Table;
            public float NextLook;
        }
        private static readonly List<Component> NoChests = new List<Component>();
        private static readonly Dictionary<Container, float> BusyUntil = new Dictionary<Container, float>();

        // What a dish is worth: feed and stamina and eitr.
        private static float Worth(ItemDrop.ItemData it)
        {
            return it.m_shared.m_food + it.m_shared.m_foodStamina + it.m_shared.m_foodEitr;
        }

        internal static ItemDrop.ItemData Plainest(Inventory inv)
        {
            if (inv == null) return null;
            ItemDrop.ItemData best = null;
            foreach (var it in inv.GetAllItems())
            {
                // Items that give no feed are never counted, even if they are dishes.
                if (it.m_shared.m_food <= 0f) continue;
                // Made in our kitchen.
                if (!NpcKitchen.IsDish(it.m_shared.m_name)) continue;
                // The plainest, not the best.
                if (best == null || Worth(it) < Worth(best)) best = it;
            }
            return best;
        }

        // What eating it gives back: a share of its worth, kept between 35 and 90.
        internal static float Fill(ItemDrop.ItemData it)
        {
            // With no item the worth is SitWalk (40). Otherwise it is 25 plus 0.4 times the worth,
            // clamped. Example: a worth of 100 gives 25 + 40 = 65. A worth of 20 gives 33, raised
            // to 35.
            return it == null ? SitWalk : Mathf.Clamp(25f + Worth(it) * 0.4f, 35f, 90f);
        }

        // Whether a chest is a cook's chest, and whose.
        internal static bool IsCooksChest(ZDOID chest, out NpcActor cook)
        {
            cook = null;
            if (chest.IsNone()) return false;
            foreach (var live in NpcActor.Live)
            {
                if (live != null && live.Worker != null && live.Worker.JobId == "cook"
                    && live.Worker.ChestId == chest)
                { cook = live; return true; }
            }
            return false;
        }

        private static List<Transform> TablesOf(NpcBase b)
        {
            return b.Tables ?? NoTables;
        }

        private static Transform TableNearest(NpcBase b, Vector3 at, float range)
        {
            // The search starts at range squared, so a table exactly at range is not taken.
            // Squared distances avoid a square root.
            Transform best = null; float bd = range * range;
            foreach (var t in TablesOf(b))
            {
                if (t == null) continue;
                float d = (t.position - at).sqrMagnitude;
                if (d < bd) { bd = d; best = t; }
            }
            return best;
        }

        // The table of THIS base closest to a point.
        internal static Transform TableAt(NpcBase b, Vector3 at, float range)
        {
            return b == null ? null : TableNearest(b, at, range);
        }

        // Is this one of our pantries (for the hover text).
        internal static bool IsPantry(ZDOID id)
        {
            return Pantries.Contains(id);
        }

        // The last of the food is gone from the chest: a hungry housemate close by quarrels
        // with the one who took it.
        private static void LastBite(NpcActor a, Vector3 at)
        {
            var heart = NpcKit.GetRef(a.Zdo, NpcResident.KHeart);
            foreach (var o in NpcHeart.Residents(heart))
            {
                if (o == null || o == a) continue;
                if (!NpcHunger.IsHungry(o)) continue;
                if (Utils.DistanceXZ(o.transform.position, at) >= LastBiteSeen) continue;
                NpcAttitude.Quarrel(o, a, "food");
                return;
            }
        }

        // Is there nothing for him to eat where he can get there?
        internal static bool NothingToEat(NpcActor a)
        {
            var resident = a != null ? a.GetComponent<NpcResident>() : null;
            var b = resident != null ? resident.Base : null;
            if (b == null || !b.Ready) return false;
            return Pantry(b, a.transform.position) == null;
        }

        // A pantry of the base: one of its chests the plainest food sits in, and someone may
        // open. `me` only settles which of several to go to.
        internal static Container Pantry(NpcBase b, Vector3 me)
        {
            if (b == null || !b.Ready) return null;

            Larder m;
            if (!Larders.TryGetValue(b, out m))
            {
                // The cache is cleared as a whole once it holds more than 64 bases, which keeps
                // entries for bases that have gone from piling up.
                if (Larders.Count > 64) Larders.Clear();   // spots that have gone — re-found
                m = new Larder();
                Larders[b] = m;
            }

            // With a dining table the pantry is by it; a base with none counts all its chests.
            var dining = NpcHeart.DiningOf(b);
            // A changed dining table throws out the remembered chest and the wait, so the search
            // runs again at once.
            if (dining != m.Table) { m.Table = dining; m.Chest = null; m.NextLook = 0f; }

            // A remembered chest is kept only while it can still be opened and still holds a dish.
            // Otherwise it is dropped and searched for again.
            if (m.Chest != null && Open(m.Chest) && Plainest(m.Chest.GetInventory()) != null)
                return m.Chest;
            m.Chest = null;

            // After a failed search, calls return null until LookAgain seconds have passed, which
            // spares the chest scan on every hungry tick.
            if (Time.time < m.NextLook) return null;
            m.Chest = dining != null ? AtTable(b, dining) : Anywhere(b, me);
            if (m.Chest == null) { m.NextLook = Time.time + LookAgain; return null; }
            return Mark(m.Chest);
        }

        // A chest this close to the table, straight line, counts as ITS pantry.
        private static bool InZone(Transform dining, Container c)
        {
            return (dining.position - c.transform.position).sqrMagnitude
                <= DiningStraight * DiningStraight;
        }

        // No wall between the pantry and the dining table.
        private static bool NoWall(Transform dining, Container c)
        {
            // Both ends are raised RayUp (1.2 m) so that the floor and low clutter do not block
            // the line. Triggers are ignored.
            return !Physics.Linecast(dining.position + Vector3.up * RayUp,
                c.transform.position + Vector3.up * RayUp, Walls,
                QueryTriggerInteraction.Ignore);
        }

        private static List<Component> ChestsRound(NpcBase b)
        {
            return b.Round(typeof(Container)) ?? NoChests;
        }

        // The cooks' chests in this base that can be opened and hold a dish, nearest first.
        private static List<Container> CooksChests(NpcBase b, Vector3 near)
        {
            var all = new List<Container>();
            foreach (var live in NpcActor.Live)
            {
                if (live == null || live.Worker == null || live.Worker.JobId != "cook") continue;
                var chest = live.Worker.Chest;
                // Only cooks' chests inside this base count. A cook working elsewhere does not
                // feed it.
                if (chest == null || !b.Holds(chest.transform.position)) continue;
                if (!Open(chest) || Plainest(chest.GetInventory()) == null) continue;
                all.Add(chest);
            }
            all.Sort((x, y) =>
                (x.transform.position - near).sqrMagnitude.CompareTo(
                    (y.transform.position - near).sqrMagnitude));
            return all;
        }

        // A base with a dining table: a cook's chest when there is one, else the nearest
        // chest by the table that holds a dish and is not behind a wall.
        private static Container AtTable(NpcBase b, Transform dining)
        {
            var fresh = CooksChests(b, dining.position);
            // The cook's chest nearest the dining table wins even outside DiningStraight and
            // behind walls.
            if (fresh.Count > 0) return fresh[0];

            var here = new List<Container>();
            foreach (var comp in ChestsRound(b))
            {
                var c = comp as Container;
                if (!Open(c)) continue;
                if (!InZone(dining, c)) continue;
                if (Plainest(c.GetInventory()) == null) continue;
                here.Add(c);
            }
            here.Sort((x, y) =>
                (x.transform.position - dining.position).sqrMagnitude.CompareTo(
                    (y.transform.position - dining.position).sqrMagnitude));
            // Chests are tried nearest first, and the first one with a clear line to the table is
            // taken.
            foreach (var c in here)
                if (NoWall(dining, c)) return c;
            // Food by the table, and all of it behind a wall.
            return null;
        }

        private static Container Anywhere(NpcBase b, Vector3 me)
        {
            // Chests are gathered before the cooks' chests are checked, so this list is used only
            // for the fallbacks.
            var all = NpcWorker.InBaseOf<Container>(b, me);
            // A cook's chest with a dish in it, wherever it is in the base.
            var cooks = CooksChests(b, me);
            if (cooks.Count > 0) return cooks[0];
            // Otherwise a chest next to one of the base's tables, then any chest.
            Container ok = TablesOf(b).Count > 0
                ? Nearest(all, me, c =>
                    {
                        // A chest counts as by a table when a table is within TableNear (5 m) and
                        // it is within 7 m on foot or 3 m in a straight line. The straight-line
                        // case covers a table the walk cannot route to.
                        var t = TableNearest(b, c.transform.position, TableNear);
                        return t != null
                            && (NpcKit.OnFoot(t.position, c.transform.position, 7f) <= 7f
                                || Vector3.Distance(t.position, c.transform.position) <= 3f);
                    })
                : null;
            // With no chest by a table, the nearest usable chest anywhere in the base is used.
            return ok != null ? ok : Nearest(all, me, c => true);
        }

        // How much food, counted in what it fills, sits in the base's chests — by the dining
        // table when there is one, a cook's chest wherever it stands.
        internal static float Supply(NpcBase b)
        {
            if (b == null || !b.Ready) return 0f;
            float food = 0f;
            var dining = NpcHeart.DiningOf(b);
            foreach (var c in Chests(b, dining))
            {
                if (!Open(c) || c.GetInventory() == null) continue;
                float here = 0f;
                foreach (var it in c.GetInventory().GetAllItems())
                {
                    if (it.m_shared.m_food <= 0f) continue;
                    if (!NpcKitchen.IsDish(it.m_shared.m_name)) continue;
                    // Every item in the stack is counted by Fill. Example: 3 dishes with a fill of
                    // 50 give 150.
                    here += Fill(it) * it.m_stack;
                }
                if (here <= 0f) continue;
                // With a dining table, only cooks' chests and chests in the zone with no wall
                // count, the same rule AtTable uses.
                if (dining != null && !IsCooks(c)
                    && (!InZone(dining, c) || !NoWall(dining, c))) continue;
                food += here;
            }
            return food;
        }

        private static bool IsCooks(Container c)
        {
            foreach (var live in NpcActor.Live)
            {
                if (live == null || live.Worker == null || live.Worker.JobId != "cook") continue;
                if (live.Worker.Chest == c) return true;
            }
            return false;
        }

        private static List<Container> Chests(NpcBase b, Transform dining)
        {
            // A base with no dining table counts chests around its centre. One with a table takes
            // every chest Round finds and filters them later.
            if (dining == null) return NpcWorker.InBaseOf<Container>(b, b.Centre);
            var found = new List<Container>();
            foreach (var comp in ChestsRound(b))
            {
                var c = comp as Container;
                if (c != null) found.Add(c);
            }
            return found;
        }

        // How many days the food would last them if they are at it.
        internal static float DaysOf(float supply, List<NpcActor> who)
        {
            float need = 0f;
            foreach (var o in who)
            {
                if (o == null) continue;
                need += NpcHunger.NeedPerDay(o);
            }
            // With no one needing food, the result is 0 rather than a division by zero.
            return need <= 0f ? 0f : supply / need;
        }

        // The nearest chest that holds a dish, may be opened and passes `ok` — the first the
        // walk can reach, or the nearest at all.
        private static Container Nearest(List<Container> all, Vector3 me, Func<Container, bool> ok)
        {
            var open = new List<Container>();
            foreach (var c in all)
            {
                if (!Open(c)) continue;
                if (Plainest(c.GetInventory()) == null) continue;
                if (!ok(c)) continue;
                open.Add(c);
            }
            open.Sort((x, y) =>
                (x.transform.position - me).sqrMagnitude.CompareTo(
                    (y.transform.position - me).sqrMagnitude));

            foreach (var c in open)
            {
                // The nearest chest the walk can reach wins.
                if (Reachable(me, c.transform.position)) return c;
            }

            // Food to be had, and no way to it. Log once a while, so the log says why.
            if (open.Count > 0 && Time.time >= _nextWhy)
            {
                _nextWhy = Time.time + 20f;
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < open.Count && i < 4; i++)
                    sb.Append(" · ").Append(open[i].m_name).Append(" ")
                      .Append(Mathf.RoundToInt(Vector3.Distance(me, open[i].transform.position))).Append(" m: ")
                      .Append(Why(me, open[i].transform.position));
                Npcs.Log("meals: no way found to the chests with food (the way finder may not know "
                       + "that part yet) — the nearest taken" + sb);
            }
            return open.Count > 0 ? open[0] : null;
        }

        private static string Why(Vector3 me, Vector3 at)
        {
            if (Pathfinding.instance == null) return "?";
            Vector3 spot;
            if (!NpcKit.Valid(out spot, at, 2.5f, NpcKit.Walker)) return "no spot to stand by it";
            Vector3 from; bool fromOk = NpcKit.Valid(out from, me, 2f, NpcKit.Walker);
            // If there is no walkable spot near him, the raw position is tried and the result says
            // so.
            if (!fromOk) from = me;   // he stands off the walkable
            if (NpcWalk.Have(from, spot)) return "a way (?)";
            string doors = NpcDoors.Toward(from, spot, NpcKit.Walker) != null
                ? "a door" : "no door";
            return (fromOk ? "" : "it stands off the walkable, ") + "no way" + ", "
                 + doors + " (spot " + Npcs.V(spot) + ", from " + Npcs.V(from) + ")";
        }

        // Can the walk reach a spot to stand by this chest — by a way or through a door.
        private static bool Reachable(Vector3 me, Vector3 at)
        {
            // With no pathfinder, every chest counts as reachable, so the straight-line order
            // decides.
            if (Pathfinding.instance == null) return true;
            Vector3 spot;
            if (!NpcKit.Valid(out spot, at, 2.5f, NpcKit.Walker)) return false;
            Vector3 from;
            if (NpcKit.Valid(out from, me, 2f, NpcKit.Walker)) me = from;
            return NpcWalk.Have(me, spot) || NpcDoors.Toward(me, spot, NpcKit.Walker) != null;
        }

        private static bool Open(Container c)
        {
            // Only built pieces count. Chests that are not player pieces are never used.
            if (c == null || c.GetComponent<Piece>() == null) return false;
            // A private chest is not one to take food from.
            if (c.m_privacy == Container.PrivacySetting.Private) return false;
            return !Busy(c);
        }

        private static bool Busy(Container c)
        {
            float until;
            return BusyUntil.TryGetValue(c, out until) && Time.time < until;
        }

        // No one eats from this chest again for a while.
        private static void SetBusy(Container c)
        {
            // The whole table is cleared once it passes 100 entries, which also ends every busy
            // wait at once.
            if (BusyUntil.Count > 100) BusyUntil.Clear();
            BusyUntil[c] = Time.time + EatMin;
        }

        // Why the base has no food (for the diary): no usable chest, or chests that hold only
        // food not made in the kitchen, named.
        internal static string Why(NpcBase b)
        {
            if (b == null || !b.Ready) return Lang.T("база ще оглядається");
            // The chests the men go to for food.
            var dining = NpcHeart.DiningOf(b);
            var allChests = Chests(b, dining);
            bool goodChest = false, wrong = false;
            var cooks = new List<string>();
            foreach (var c in allChests)
            {
                if (c.GetComponent<Piece>() == null) continue;
                // With a dining table, chests outside the zone or behind a wall are left out,
                // matching Supply and AtTable. This check does not look at cooks' chests.
                if (dining != null && !(InZone(dining, c) && NoWall(dining, c))) continue;
                if (c.m_privacy == Container.PrivacySetting.Private) { wrong = true; continue; }
                goodChest = true;
                if (c.GetInventory() == null) continue;
                foreach (var it in c.GetInventory().GetAllItems())
                {
                    if (it.m_shared.m_food <= 0f) continue;
                    if (NpcKitchen.IsDish(it.m_shared.m_name)) continue;
                    string nm = Localization.instance != null
                        ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
                    // Up to 4 distinct non-kitchen foods are named.
                    if (!cooks.Contains(nm) && cooks.Count < 4) cooks.Add(nm);
                }
            }
            if (!goodChest) return wrong
                ? Lang.T("ящик біля столу особистий — потрібен звичайний")
                : (dining != null
                    ? Lang.F("біля столу їдальні (до {0} м, не за стіною) нема ящика й нема комори кухаря зі стравами",
                        Mathf.RoundToInt(DiningStraight))
                    : Lang.T("на базі нема жодного ящика зі стравами"));
            if (cooks.Count == 0)
                return Lang.T("у ящиках нема страв, зроблених на кухні");
            return Lang.F("у ящиках лише не готове: {0} — їдять тільки страви, зроблені на кухні",
                String.Join(", ", cooks.ToArray()));
        }

        private static Container Mark(Container c)
        {
            var zn = c.GetComponent<ZNetView>();
            if (zn != null && zn.IsValid())
            {
                // The id set is cleared once it passes 200 entries, and chests are marked again as
                // they are picked.
                if (Pantries.Count > 200) Pantries.Clear();
                Pantries.Add(zn.GetZDO().m_uid);
            }
            return c;
        }

        // ---- the plan ---------------------------------------------------------

        internal static NpcMind.Plan Plan()
        {
            return new NpcMind.Plan { Kind = NpcMind.Task.Eat };
        }

        // One line per change of stage or status, with the distance to the chest while he
        // walks to it.
        private static void Trace(NpcMind m, NpcMind.Plan p)
        {
            KeyValuePair<int, string> was;
            // Logs only when the stage or the status has changed since this mind's last line.
            if (Was.TryGetValue(m, out was) && was.Key == p.Stage && was.Value == m.Status) return;
            if (Was.Count > 50) Was.Clear();
            Was[m] = new KeyValuePair<int, string>(p.Stage, m.Status);
            var chest = p.Stage == 1 ? NpcKit.Find(p.Who) : null;
            var c2 = chest != null ? chest.GetComponentInChildren<Container>() : null;
            // The distance is rounded to tenths: 12.34 m becomes 123, then 12.3.
            string dist = c2 != null ? " (" + Mathf.RoundToInt(Utils.DistanceXZ(m.transform.position,
                c2.transform.position) * 10f) / 10f + " m from " + c2.m_name
                + (c2.IsInUse() ? ", open" : "") + ")" : "";
            Npcs.Log((m.Actor != null ? m.Actor.Id : "?") + ": meal — " + p.Stage + " "
                + m.Status + dist);
        }

        // Within reach on foot, or a meal seat is right there. The base's own dining table
        // gets the longer reach.
        private static bool CanWalkTo(NpcMind m, Transform table, bool picked)
        {
            if (NpcMind.MealSeat(table.position) != null) return true;
            float reach = picked ? Picked : SitWalk;
            return NpcKit.OnFoot(m.transform.position, table.position, reach) <= reach;
        }

        // A step of the meal, traced after it whatever happened.
        internal static bool Step(NpcMind m, NpcMind.Plan p, float dt)
        {
            // The finally block traces even when the step throws, so the log shows the stage it
            // died in.
            try { return StepOf(m, p, dt); }
            finally { Trace(m, p); }
        }

        private static bool StepOf(NpcMind m, NpcMind.Plan p, float dt)
        {
            var a = m.Actor;
            var resident = a != null ? a.Resident : null;
            // Returning true ends the plan when he is no longer a resident.
            if (a == null || resident == null || !NpcResident.Is(a)) return true;

            switch (p.Stage)
            {
                case 0: // pick the pantry
                {
                    if (!resident.Base.Ready)
                    { m.Status = Lang.K("думає, де поїсти"); return Time.time - p.BestAt > EatMin; }

                    var chest = Pantry(resident.Base, m.transform.position);
                    if (chest == null)
                    {
                        NpcChatter.MutterOnce(a, "nofood");
                        Npcs.Log(a.Id + ": nothing to eat — " + Why(resident.Base));
                        return true;
                    }
                    var zn = chest.GetComponentInParent<ZNetView>();
                    // Without a network id the chest cannot be found again in stage 1.
                    if (zn == null || !zn.IsValid()) return true;
                    p.Who = zn.GetZDO().m_uid;
                    p.To = chest.transform.position;
                    p.Stage = 1;
                    p.Since = Time.time;
                    Npcs.Log(a.Id + ": goes to eat (" + Mathf.RoundToInt(NpcHunger.Full(a)) + ") from "
                        + chest.m_name + " " + Mathf.RoundToInt(Vector3.Distance(m.transform.position, chest.transform.position)) + " m off");
                    m.NewGoal();
                    return false;
                }

                case 1: // to the chest, and open it
                {
                    var chest = NpcKit.Find(p.Who);
                    var c = chest != null ? chest.GetComponentInChildren<Container>() : null;
                    // The chest is gone, so the plan goes back to picking a pantry. The third
                    // failed try (Tries 0, 1 and 2 return false) still retries. The fourth ends
                    // the plan.
                    if (c == null) { p.Stage = 0; return p.Tries++ > 2; }
                    m.Status = Lang.K("іде їсти");

                    if (!m.Walk(dt, c.transform.position, 1.8f)) return false;

                    var chestZ = c.GetComponentInParent<ZNetView>();
                    if (chestZ == null || !chestZ.IsValid()) return true;

                    // Someone else has the chest open: wait, and after a while give it up
                    // and look for another.
                    if (chestZ.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0
                        && !NpcLid.Mine(c, a))
                    {
                        m.Status = Lang.K("чекає біля комори");
                        // After 25 s of waiting at a chest someone else has open, that chest is
                        // marked busy for EatMin seconds. Open() then skips it, so stage 0 looks
                        // for another.
                        if (Time.time - p.Since > 25f) { SetBusy(c); p.Stage = 0; return p.Tries++ > 2; }
                        return false;
                    }

                    // Didn't reach it this tick (opening takes a moment) — come back, don't fail.
                    if (!m.Reach(c, ref p.Hand)) { m.Status = Lang.K("бере їжу"); return false; }

                    var it = Plainest(c.GetInventory());
                    // Someone emptied the chest between picking it and reaching it, so the plan
                    // goes back to stage 0 on the same try budget.
                    if (it == null) { p.Stage = 0; return p.Tries++ > 2; }

                    // The prefab name is kept because ObjectDB.GetItemPrefab looks it up by that
                    // name when the meal ends. The shared name is only a fallback, and that lookup
                    // then finds nothing, so no name is passed.
                    p.Food = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
                    p.Count = Fill(it);
                    // Only one item comes off the stack. p.Food and p.Count are taken before the
                    // removal, because `it` may describe an emptied slot afterwards.
                    c.GetInventory().RemoveItem(it, 1);

                    // The last of the food has left the chest.
                    if (Plainest(c.GetInventory()) == null)
                        LastBite(a, c.transform.position);

                    NpcLid.Close(c);
                    m.Face(c.transform.position);

                    // Up to the base's dining table, or the table nearest the chest, or else
                    // just somewhere by the pantry.
                    var dining = NpcHeart.DiningOf(resident.Base);
                    // With no dining table, this takes the base table nearest the chest, within 12
                    // m.
                    var tbl = dining ?? TableNearest(resident.Base, c.transform.position, 12f);
                    // The way on foot is what counts, not the straight distance.
                    if (tbl != null && !CanWalkTo(m, tbl, tbl == dining))
                    {
                        Npcs.Log(a.Id + ": its dining table is out of its way on foot (" + NpcKit.FootWhy
                            + ") — eats by the pantry");
                        // The fallback is the table nearest the chest, and it must also pass the
                        // shorter 40 m reach. Otherwise he eats 1.5 m behind where he stands
                        // facing the chest.
                        tbl = TableNearest(resident.Base, c.transform.position, 12f);
                        if (tbl != null && !CanWalkTo(m, tbl, false)) tbl = null;
                    }
                    // Time enough for the meal itself.
                    if (p.Until > 0f) p.Until = Mathf.Max(p.Until, Time.time + EatMax + 120f);
                    p.To = tbl != null ? tbl.position
                        : c.transform.position + m.transform.forward * -1.5f;
                    p.Started = false;
                    p.Seated = false;
                    p.Stage = 2;
                    // Sets a fresh goal so the walk in stage 2 heads to p.To instead of still
                    // heading for the chest.
                    m.NewGoal();
                    return false;
                }

                case 2: // to the table, and to sit
                    // SitDown both walks to p.To and seats him. Until p.Seated turns true, each
                    // tick only keeps walking.
                    m.SitDown(dt, p);
                    if (!p.Seated) return false;
                    p.Stage = 3;
                    p.Since = Time.time;
                    p.Clock = UnityEngine.Random.Range(EatMin, EatMax);
                    NpcEat.Set(a, p.Food);
                    // Now and then a word at the table.
                    if (UnityEngine.Random.value < 0.3f)
                        NpcChatter.Mutter(a, "meal");
                    return false;

                default: // sitting
                    // Off the seat: back to sitting down.
                    if (!p.Seated) { NpcEat.Set(a, ""); p.Stage = 2; p.Started = false; return false; }
                    m.SitDown(dt, p);

                    m.Status = Lang.K("їсть");
                    // The meal lasts p.Clock seconds from the moment he sat, a random value from
                    // EatMin to EatMax (30 to 55).
                    if (Time.time - p.Since < p.Clock) return false;

                    if (a.Hunger != null)
                    {
                        var itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(p.Food) : null;
                        var itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                        a.Hunger.Eat(p.Count, itemDrop != null && Localization.instance != null
                            ? Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_name).ToLowerInvariant()
                            : "");
                    }

                    NpcEat.Set(a, "");
                    Npcs.Log(a.Id + ": ate " + p.Food + " (+" + Mathf.RoundToInt(p.Count) + ", now "
                          + Mathf.RoundToInt(NpcHunger.Full(a)) + ")");
                    return true;
            }
        }
    }

    // The hover text: a cook's chest and a pantry are marked as such, by ZDO id.
    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class NpcPantryHoverPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            // Nothing is added while no folk are alive, or when the game shows no text.
            if (NpcActor.Live.Count == 0 || String.IsNullOrEmpty(__result)) return;
            // A cook's chest before the pantry check: a cook's chest can be a pantry too.
            var zn = __instance.GetComponent<ZNetView>();
            if (zn != null && zn.IsValid())
            {
                var id = zn.GetZDO().m_uid;
                NpcActor cook;
                if (NpcMeals.IsCooksChest(id, out cook))
                { __result += "\n<color=#e0b860>" + Lang.F("Комора кухаря {0}", cook.Name) + "</color>\n<size=80%>" + Lang.T("Готове звідси їдять мешканці бази") + "</size>"; return; }
                if (NpcMeals.IsPantry(id))
                { __result += "\n<color=#e0b860>" + Lang.T("Їдальня") + "</color>\n<size=80%>" + Lang.T("Готове звідси їдять мешканці бази") + "</size>"; return; }
            }
        }
    }
}
