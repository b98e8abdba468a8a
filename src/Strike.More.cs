using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // The strike's later parts: mastery levels 21-30, the ways a strike carries to its wounds
    // (Marks), and volleys (a run of blows under one reckoning, as in the whirl).
    internal static partial class Strike
    {
        internal static float RangeMaster = 120f;
        internal static float TrainPctHigh = 1f;
        private static readonly Dictionary<Volley, Tally> Tallies = new Dictionary<Volley, Tally>();

        /// <summary>The ways a Munin strike carries to its bleeding wounds.</summary>
        internal sealed class Mods
        {
            public ItemDrop.ItemData Item;
            public float BlindMul = 1f, BlindBoss, Slow;
            public bool Weak, Hot, Thirst, BloodEitr, Whirl, Carrion, CarrionDone, Rune, Trail;
        }

        /// <summary>One raven's blows over a run, reckoned and reported together at its end.</summary>
        internal sealed class Volley
        {
            public ItemDrop.ItemData Item;
            public float Blow, Frost, Crit;
            public readonly Dictionary<Character, float> CapLeft = new Dictionary<Character, float>();
        }

        /// <summary>Range from the first level to RangeTop at 20, then on to RangeMaster at the top.</summary>
        internal static float RangeAt(int level)
        {
            return level <= 20 ? Mathf.Lerp(Range, RangeTop, (level - 1) / 19f) : Mathf.Lerp(RangeTop, RangeMaster, (level - 20) / (float)(MaxLevel - 20));
        }

        internal static void SetLevel(ItemDrop.ItemData item, int level)
        {
            int flights = 0;
            for (int i = 1; i < Mathf.Clamp(level, 1, MaxLevel); i++) flights += Need[i - 1];
            Put(item, XpKey, flights.ToString());
        }

        internal static void AddFlight(ItemDrop.ItemData item)
        {
            Put(item, XpKey, (Flights(item) + 1).ToString());
        }

        /// <summary>Seen from a point (no one in the way to its middle or its head).</summary>
        internal static bool SeenFromAny(Vector3 from, Character c)
        {
            return c != null && (Clear(from, c, null, Body.Center(c)) || Clear(from, c, null, Body.Head(c)));
        }

        /// <summary>The player struck a boss: the fight is watched from now on even if begun from afar.</summary>
        internal static void YouStruck(Character c)
        {
            if (c == null || !c.IsBoss() || c.IsDead() || Fights.ContainsKey(c)) return;
            string prefab = Utils.GetPrefabName(c.gameObject);
            if (System.Array.IndexOf(Bosses, prefab) < 0) return;
            bool fresh = c.GetHealthPercentage() >= 0.98f;
            Fights[c] = new Fight { Prefab = prefab, Hugin = fresh ? Trust.Worn(false) : null, Munin = fresh ? Trust.Worn(true) : null, Last = c.transform.position };
        }

        internal static Volley NewVolley(bool munin, ItemDrop.ItemData item)
        {
            Volley v = new Volley { Item = item };
            if (item != null) { v.Blow = Blow(munin, item); v.Frost = GearFx.FrostShareOf(item); v.Crit = CritChance(munin, item); }
            Tallies[v] = new Tally();
            return v;
        }

        internal static Peck VolleyPeck(Volley v, Character c)
        {
            return c == null ? null : new Peck { Target = c, Id = c.GetZDOID(), Crit = v != null && Rng.NextDouble() * 100d < v.Crit };
        }

        /// <summary>One blow of a volley; bosses take bossShare of it. Only counted blows go into the report.</summary>
        internal static void VolleyHit(Player p, bool munin, Volley v, Peck peck, Vector3 from, float mul, float bossShare, bool counted)
        {
            if (v == null || peck == null || peck.Target == null) return;
            Tallies.TryGetValue(v, out Tally t);
            float blow = v.Blow * mul * (peck.Target.IsBoss() ? bossShare : 1f);
            Hit(p, munin, peck, blow, v.Frost, v.CapLeft, from, counted ? t : null);
        }

        /// <summary>The volley is over: one training flight if anything was struck, and the report.</summary>
        internal static void VolleyDone(Player p, bool munin, Volley v)
        {
            if (v == null || !Tallies.TryGetValue(v, out Tally t)) return;
            Tallies.Remove(v);
            if (t.Order.Count == 0) return;
            AddFlight(v.Item);
            float range = RangeOf(v.Item);
            ReportWhenBled(p, munin, t, range, range, 0f);
        }
    }
}
