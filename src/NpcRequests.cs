/*
 * Gives each settler a timed delivery request and pays coins when a player hands the goods over. A
 * request is one string in the settler's NpcLocker entry under KRequest: Write stores it and Of
 * reads it back, treating a short or expired string as no request. Used keeps an in-memory tally
 * of what the settler took from its own chest, and Make turns the most-taken item into the next
 * request, or else picks from the pool for the current boss tier. Tick runs on the owning instance
 * and schedules asks through KAskNext. Give removes the goods, pays the coins and calls Done,
 * which clears the request and schedules the next ask.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A settler's request: now and then it asks a player for a thing it needs (what it used up
    /// from its own chest first, else something of the world's stage), by a time, for coins. The
    /// request is kept in its locker ("item|count|until|pay").
    /// </summary>
    internal static class NpcRequests
    {
        /// <summary>
        /// Locker keys: KRequest holds the open request, KBrought the last handover as
        /// "item*count", and KAskNext the clock value after which a new request may be made.
        /// </summary>
        internal static readonly int KRequest = "RavenWatch_npcRequest".GetStableHashCode();
        internal static readonly int KBrought = "RavenWatch_npcBrought".GetStableHashCode();
        internal static readonly int KAskNext = "RavenWatch_npcAskNext".GetStableHashCode();
        /// <summary>
        /// Durations are in game days and become clock units through Day. PayMul scales the coin
        /// value of a request.
        /// </summary>
        internal static float DaysToBring = 2f, DaysBetween = 1.5f, PayMul = 1.5f;
        /// <summary>What the last handover paid, in words.</summary>
        internal static string LastPaid = "";

        internal sealed class Request
        {
            public string Item = "";
            public int Count = 1, Pay;
            public long Until;
        }

        /// <summary>
        /// Each boss key that is set adds one to Tier. Make takes the Wants pool at min(Tier, 6),
        /// so with all seven keys set it still uses the last pool.
        /// </summary>
        static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
        static readonly string[][] Wants =
        {
            new[] { "Wood", "Stone", "Resin", "Flint", "LeatherScraps", "DeerHide", "Raspberry" },
            new[] { "FineWood", "Copper", "Bronze", "Honey", "Blueberries", "TrollHide", "Mushroom" },
            new[] { "Iron", "Guck", "Thistle", "Turnip", "ElderBark", "Ooze" },
            new[] { "Silver", "Obsidian", "WolfPelt", "Onion", "Crystal" },
            new[] { "BlackMetal", "Barley", "Flax", "LinenThread", "Tar" },
            new[] { "Eitr", "Sap", "YggdrasilWood", "Carapace" },
            new[] { "FlametalNew", "AskHide", "Charredskull" },
        };
        /// <summary>
        /// Running totals per settler of items taken from its own chest. They live only in memory
        /// and are emptied by Make when a request is built, and by Forget.
        /// </summary>
        static readonly Dictionary<NpcActor, Dictionary<string, int>> UsedUp = new Dictionary<NpcActor, Dictionary<string, int>>();
        static long Now => (long)NpcRescue.Now;
        /// <summary>
        /// Length of a game day, or 1800 when the environment manager is missing. Deadlines and the
        /// gaps between asks are this value times a number of days.
        /// </summary>
        static float Day => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;

        /// <summary>How far the world has come: the bosses beaten.</summary>
        internal static int Tier()
        {
            int n = 0;
            if (ZoneSystem.instance != null) foreach (string k in BossKeys) if (ZoneSystem.instance.GetGlobalKey(k)) n++;
            return n;
        }

        static ItemDrop Drop(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        /// <summary>What one of the thing is worth in coins.</summary>
        internal static float WorthOf(string prefab)
        {
            // Price order: the item's own value from its shared data when it is positive; else 1 +
            // 2 × the index of the first pool that lists it, so Iron in pool 2 gives 5; else 1 +
            // the current Tier.
            ItemDrop d = Drop(prefab);
            if (d != null && d.m_itemData.m_shared.m_value > 0) return d.m_itemData.m_shared.m_value;
            for (int t = 0; t < Wants.Length; t++) if (System.Array.IndexOf(Wants[t], prefab) >= 0) return 1f + t * 2f;
            return 1f + Tier();
        }

        /// <summary>"3 × Wood", in the game's words.</summary>
        internal static string Words(string prefab, int count)
        {
            ItemDrop d = Drop(prefab);
            string name = d != null ? Lang.Game(d.m_itemData.m_shared.m_name) : prefab;
            return count > 1 ? count + " × " + name : name;
        }

        internal static Request Of(NpcActor a)
        {
            string raw = a != null ? NpcLocker.Get(a, KRequest) : null;
            // A missing locker entry becomes an empty field list, so it takes the same null path
            // as a record with fewer than four fields.
            string[] f = string.IsNullOrEmpty(raw) ? new string[0] : raw.Split('|');
            if (f.Length < 4) return null;
            var r = new Request { Item = f[0] };
            // A failed parse leaves Count, Until or Pay at 0. An Until of 0 makes the record read
            // as expired once Now is past zero.
            int.TryParse(f[1], out r.Count); long.TryParse(f[2], out r.Until); int.TryParse(f[3], out r.Pay);
            return r.Until > Now ? r : null;
        }

        static void Write(NpcActor a, Request r) =>
            NpcLocker.Set(a, KRequest, r == null ? "" : r.Item + "|" + r.Count + "|" + r.Until.ToString(CultureInfo.InvariantCulture) + "|" + r.Pay);

        internal static long UntilOf(NpcActor a) { Request r = Of(a); return r != null ? r.Until : 0L; }
        internal static string PayWords(Request r) => Words("Coins", r.Pay);
        internal static string Text(NpcActor a) { Request r = Of(a); return r != null ? Words(r.Item, r.Count) : ""; }

        internal static int Carried(Player p, NpcActor a)
        {
            Request r = Of(a);
            ItemDrop d = r != null ? Drop(r.Item) : null;
            // Counts by the item's shared name over the whole inventory. Returns 0 when there is
            // no player, no live request, or no prefab for the item.
            return p == null || d == null ? 0 : p.GetInventory().CountItems(d.m_itemData.m_shared.m_name, -1, true);
        }

        internal static bool CanGive(Player p, NpcActor a) { Request r = Of(a); return r != null && Carried(p, a) >= r.Count; }

        /// <summary>The handover: the things go, the coins come.</summary>
        internal static void Give(NpcActor a, Player p)
        {
            Request r = Of(a);
            if (r == null || !CanGive(p, a)) return;
            // Order: the goods go out and the coins come in first, then LastPaid and the KBrought
            // record are set, then Done clears the request so Of returns null afterwards, and the
            // settler's memory is updated last.
            p.GetInventory().RemoveItem(Drop(r.Item).m_itemData.m_shared.m_name, r.Count);
            Errands.Give(p, ObjectDB.instance.GetItemPrefab("Coins"), r.Pay);
            LastPaid = PayWords(r);
            NpcLocker.Set(a, KBrought, r.Item + "*" + r.Count);
            Done(a, r.Item);
            NpcMemory.Remember(a, "request", p.GetPlayerID(), r.Item);
        }

        /// <summary>The request is met (or dropped) for that thing.</summary>
        internal static void Done(NpcActor a, string item)
        {
            Request r = Of(a);
            // A different item leaves the request alone; "*" matches any request.
            if (r == null || item != r.Item && item != "*") return;
            Write(a, null);
            // Next ask is Now plus DaysBetween days; with a 1800-unit day that is 2700 units
            // later.
            NpcLocker.Set(a, KAskNext, (Now + (long)(DaysBetween * Day)).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>It took things from its own chest: those are what it will ask for next.</summary>
        internal static void Used(NpcActor a, string prefab, int got)
        {
            if (a == null || string.IsNullOrEmpty(prefab)) return;
            if (!UsedUp.TryGetValue(a, out Dictionary<string, int> d)) UsedUp[a] = d = new Dictionary<string, int>();
            // A missing key leaves n at 0, so the first report starts the total at got.
            d.TryGetValue(prefab, out int n);
            d[prefab] = n + got;
        }

        internal static void Forget(NpcActor a) { UsedUp.Remove(a); }

        static Request Make(NpcActor a)
        {
            string item = null;
            int most = 0;
            // Picks the most-taken item that still has an ItemDrop prefab. On equal counts, the
            // first one enumerated wins.
            if (UsedUp.TryGetValue(a, out Dictionary<string, int> d)) foreach (var kv in d) if (kv.Value > most && Drop(kv.Key) != null) { most = kv.Value; item = kv.Key; }
            if (item == null)
            {
                string[] pool = Wants[Mathf.Min(Tier(), Wants.Length - 1)];
                item = pool[Random.Range(0, pool.Length)];
                if (Drop(item) == null) return null;
            }
            // Count is the taken total clamped to 1..30, or a random 3..10 when the pool was used
            // (the int Range excludes 11). For example, 40 wood taken gives a request for 30.
            int count = Mathf.Clamp(most > 0 ? most : Random.Range(3, 11), 1, 30);
            UsedUp.Remove(a);
            // Pay is max(1, round(worth × count × PayMul)). Iron with no item value and a count of
            // 4 gives 5 × 4 × 1.5 = 30 coins. The deadline is DaysToBring days from now.
            return new Request { Item = item, Count = count, Until = Now + (long)(DaysToBring * Day), Pay = Mathf.Max(1, Mathf.RoundToInt(WorthOf(item) * count * PayMul)) };
        }

        /// <summary>A resident's tick: a request that ran out is dropped; after a while a new one comes.</summary>
        internal static void Tick(NpcActor a)
        {
            // Acts only where the settler is Owned and its locker is ready; elsewhere nothing is
            // read or written.
            if (a == null || !a.Owned || !NpcLocker.Ready(a)) return;
            string raw = NpcLocker.Get(a, KRequest);
            if (!string.IsNullOrEmpty(raw) && Of(a) == null) Done(a, "*");
            if (Of(a) != null) return;
            long.TryParse(NpcLocker.Get(a, KAskNext), out long next);
            // An unset or unreadable KAskNext parses as 0. The first ask is then put a random
            // fraction of DaysBetween days ahead instead of happening at once, and this tick ends.
            if (next == 0L) { NpcLocker.Set(a, KAskNext, (Now + (long)(DaysBetween * Day * Random.value)).ToString(CultureInfo.InvariantCulture)); return; }
            if (Now < next) return;
            // When Make finds no item with a prefab, nothing is written and KAskNext stays due, so
            // the next tick tries again.
            Request r = Make(a);
            if (r != null) { Write(a, r); Npcs.Log(a.Id + ": asks for " + r.Count + " " + r.Item); }
        }

        /// <summary>raven npc request: it asks now.</summary>
        internal static string Force(NpcActor a)
        {
            // Command path: builds and writes a request at once, ignoring KAskNext, and returns a
            // reply line for the console.
            if (a == null) return "Нема кого.";
            Request r = Make(a);
            if (r == null) return "Нема чого просити.";
            Write(a, r);
            return a.Name + " просить: " + Words(r.Item, r.Count) + ", віддячить " + PayWords(r) + ".";
        }
    }
}
