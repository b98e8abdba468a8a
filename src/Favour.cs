using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Odin's favour: four groups (blood, craft, road, gold), each 0..100, kept on the player.
    /// Gifts laid in the nest's bowl fill them (and the fresh gifts that call Odin, Nest.Gifted);
    /// a full group makes Odin give its errands more often, and a rolled errand uses half of it up.
    /// </summary>
    internal static class Favour
    {
        const string Key = "RavenWatch_favour";    // "blood;craft;road;gold"
        internal const float Max = 100f;
        internal static readonly string[] Ids = { "blood", "craft", "road", "gold" };
        internal static readonly string[] Names = { "Кров", "Ремесло", "Дорога", "Золото" };
        internal static readonly string[] Leads = { "полювання й битви", "ремесло й здобич", "мандри й пошуки", "золоті доручення" };
        /// <summary>Bumped on every change, so the book redraws.</summary>
        internal static int Version;

        internal static float[] Of(Player p)
        {
            float[] f = new float[4];
            string raw;
            if (p == null || !p.m_customData.TryGetValue(Key, out raw)) return f;
            string[] s = raw.Split(';');
            for (int i = 0; i < 4 && i < s.Length; i++)
                f[i] = Mathf.Clamp(Errands.F(s[i], 0f), 0f, Max);
            return f;
        }

        static void Write(Player p, float[] f)
        {
            string[] s = new string[4];
            for (int i = 0; i < 4; i++) s[i] = Mathf.Clamp(f[i], 0f, Max).ToString("0.##", CultureInfo.InvariantCulture);
            p.m_customData[Key] = string.Join(";", s);
            Version++;
        }

        /// <summary>The group clearly ahead of the others (by 10 or more), or -1.</summary>
        internal static int Leaning(Player p)
        {
            float[] f = Of(p);
            int top = 0;
            for (int i = 1; i < 4; i++) if (f[i] > f[top]) top = i;
            for (int i = 0; i < 4; i++) if (i != top && f[top] - f[i] < 10f) return -1;
            return top;
        }

        /// <summary>Whether Odin takes this thing as a gift, its group and the favour one piece gives.</summary>
        internal static bool Worth(ItemDrop.ItemData it, out FavourGroup group, out float gain)
        {
            group = FavourGroup.Blood;
            gain = 0f;
            if (it == null || it.m_dropPrefab == null || it.m_equipped) return false;
            bool raven;
            if (RavenItem.IsRaven(it, out raven)) return false;
            string n = it.m_dropPrefab.name;
            ItemDrop.ItemData.SharedData s = it.m_shared;
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Trophy) { group = FavourGroup.Blood; gain = 10f; }
            else if (n.Contains("Meat") || s.m_itemType == ItemDrop.ItemData.ItemType.Fish) { group = FavourGroup.Blood; gain = 2f; }
            else if (n == "Coins") { group = FavourGroup.Gold; gain = 0.1f; }
            else if (s.m_itemType == ItemDrop.ItemData.ItemType.Material && s.m_value > 0) { group = FavourGroup.Gold; gain = Mathf.Max(1f, s.m_value / 4f); }
            else if (n.StartsWith("Mead")) { group = FavourGroup.Road; gain = 5f; }
            else if (s.m_itemType == ItemDrop.ItemData.ItemType.Consumable && s.m_food > 0f) { group = FavourGroup.Road; gain = Mathf.Max(1f, s.m_food / 15f); }
            else if (n.EndsWith("Ore") || n.EndsWith("Scrap") || n == "Copper" || n == "Tin" || n == "Bronze" || n == "Iron"
                || n == "Silver" || n == "BlackMetal" || n == "Flametal") { group = FavourGroup.Craft; gain = 2f; }
            else if (n.Contains("Wood")) { group = FavourGroup.Craft; gain = 0.25f; }
            else if (n.Contains("Hide") || n.Contains("Pelt") || n.Contains("Leather")) { group = FavourGroup.Craft; gain = 1f; }
            else return false;
            return true;
        }

        /// <summary>The first stack of this prefab in the player's bag.</summary>
        internal static ItemDrop.ItemData Find(Player p, string prefab)
        {
            if (p == null) return null;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (!it.m_equipped && it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) return it;
            return null;
        }

        /// <summary>One item of each kind in the bag that Odin takes as a gift.</summary>
        internal static List<ItemDrop.ItemData> Giftable(Player p)
        {
            List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
            HashSet<string> seen = new HashSet<string>();
            FavourGroup g;
            float gain;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (Worth(it, out g, out gain) && seen.Add(it.m_dropPrefab.name)) list.Add(it);
            return list;
        }

        /// <summary>The favour count pieces of this prefab would give (before the cap).</summary>
        internal static float Would(Player p, string prefab, int count, out FavourGroup group)
        {
            float gain;
            group = FavourGroup.Blood;
            return Worth(Find(p, prefab), out group, out gain) ? gain * count : 0f;
        }

        /// <summary>How many pieces fill this prefab's group up to full.</summary>
        internal static int ToFill(Player p, string prefab)
        {
            FavourGroup g;
            float gain;
            if (!Worth(Find(p, prefab), out g, out gain)) return 0;
            return Mathf.CeilToInt((Max - Of(p)[(int)g]) / gain);
        }

        /// <summary>Gives count pieces to Odin; null when done, else why not.</summary>
        internal static string Give(Player p, string prefab, int count)
        {
            FavourGroup g;
            float gain;
            ItemDrop.ItemData it = Find(p, prefab);
            if (it == null || !Worth(it, out g, out gain)) return Lang.T("Одін такого не приймає.");
            count = Mathf.Min(count, Trust.Have(p, prefab));
            if (count <= 0) return Lang.T("У сумці цього вже нема.");
            p.GetInventory().RemoveItem(it.m_shared.m_name, count, -1, false);
            float[] f = Of(p);
            float got = Mathf.Min(gain * count, Max - f[(int)g]);
            f[(int)g] += got;
            Write(p, f);
            Nest.Gifted(p, gain * count);
            return null;
        }

        static int GroupOf(ErrandDef d)
        {
            int i = System.Array.IndexOf(Ids, d.Group);
            if (i >= 0) return i;
            if (d.Golden) return (int)FavourGroup.Gold;
            string first = d.Steps.Count > 0 && d.Steps[0].Length > 0 ? d.Steps[0][0] : "";
            switch (first)
            {
                case "kill": case "kill_champion": case "destroy": case "clear": return (int)FavourGroup.Blood;
                case "do": case "loot": case "bring": return (int)FavourGroup.Craft;
                default: return (int)FavourGroup.Road;
            }
        }

        /// <summary>The errand's weight multiplier: 1 at no favour, 3 at full.</summary>
        internal static float Mul(Player p, ErrandDef d)
        {
            return 1f + 2f * Of(p)[GroupOf(d)] / Max;
        }

        /// <summary>A rolled errand uses up half of its group's favour.</summary>
        internal static void Spent(Player p, ErrandDef d)
        {
            float[] f = Of(p);
            f[GroupOf(d)] *= 0.5f;
            Write(p, f);
        }

        /// <summary>With both ravens at the nest: blood favour sends Munin, craft and road send Hugin.</summary>
        internal static float MuninChance(Player p)
        {
            float[] f = Of(p);
            return Mathf.Clamp(0.5f + (f[0] - (f[1] + f[2]) / 2f) / 250f, 0.1f, 0.9f);
        }

        /// <summary>Gold favour adds up to 0.2 to the chance of a golden errand.</summary>
        internal static float GoldBonus(Player p)
        {
            return 0.2f * Of(p)[(int)FavourGroup.Gold] / Max;
        }

        // "raven favour" shows the groups; "raven favour blood|craft|road|gold <0-100>" sets one.
        internal static string Cmd(Player p, string[] w)
        {
            if (w.Length > 2)
            {
                int i = System.Array.IndexOf(Ids, w[1].ToLowerInvariant());
                float v;
                if (i < 0 || !float.TryParse(w[2].Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    return "raven favour [blood|craft|road|gold 0-100]";
                float[] s = Of(p);
                s[i] = Mathf.Clamp(v, 0f, Max);
                Write(p, s);
            }
            float[] f = Of(p);
            string line = "";
            for (int i = 0; i < 4; i++) line += (i > 0 ? " · " : "") + Lang.T(Names[i]) + " " + Mathf.RoundToInt(f[i]);
            int lean = Leaning(p);
            return line + "\n" + (lean >= 0 ? Lang.F("Одін схиляється до: {0}.", Lang.T(Leads[lean])) : Lang.T("Одін ні до чого не схиляється."))
                + "\nraven favour blood|craft|road|gold <0-100> — задати";
        }
    }
}
