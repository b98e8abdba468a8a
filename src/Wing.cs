using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A raven's own flight tempo (0.9..1.1), rolled once and kept on the raven item; a hungry
    /// raven flies slower. The worn ravens' tempos go on the player's ZDO, so every machine flies
    /// them alike.
    /// </summary>
    internal static class Wing
    {
        const string Key = "RavenWatch_wing";
        const string NetKeyH = "RavenWatch_wingH", NetKeyM = "RavenWatch_wingM";
        internal const float Min = 0.9f, Max = 1.1f;

        /// <summary>Gives a raven without a tempo one: a random one when it is new, else the plain 1. True when it wrote.</summary>
        internal static bool Ensure(ItemDrop.ItemData item, bool roll)
        {
            if (item == null || item.m_customData.ContainsKey(Key)) return false;
            Set(item, roll ? Random.Range(Min, Max) : 1f);
            return true;
        }

        internal static float Base(ItemDrop.ItemData item)
        {
            string raw;
            float v;
            return item != null && item.m_customData.TryGetValue(Key, out raw)
                && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? Mathf.Clamp(v, Min, Max) : 1f;
        }

        internal static void Set(ItemDrop.ItemData item, float v)
        {
            if (item == null) return;
            item.m_customData[Key] = Mathf.Clamp(v, Min, Max).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>The tempo now: a starving raven flies 15% slower, a stuffed one 5%.</summary>
        internal static float Now(ItemDrop.ItemData item)
        {
            return Base(item) * (Satiety.IsStarving(item) ? 0.85f : Satiety.IsStuffed(item) ? 0.95f : 1f);
        }

        internal static string Word(ItemDrop.ItemData item)
        {
            float v = Base(item);
            return v < 0.97f ? Lang.T("неквапний") : v > 1.03f ? Lang.T("швидкий") : Lang.T("рівний");
        }

        /// <summary>Puts the worn ravens' tempos on the player's ZDO (only on a change).</summary>
        internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            ZDO z = NetFlag.Zdo(p, true);
            if (z == null) return;
            float h = hugin != null ? Now(hugin) : 1f, m = munin != null ? Now(munin) : 1f;
            if (!Mathf.Approximately(z.GetFloat(NetKeyH, 1f), h)) z.Set(NetKeyH, h);
            if (!Mathf.Approximately(z.GetFloat(NetKeyM, 1f), m)) z.Set(NetKeyM, m);
        }

        /// <summary>The tempo of the raven that owner wears, as published.</summary>
        internal static float Of(Player owner, bool munin)
        {
            ZDO z = NetFlag.Zdo(owner, false);
            return z != null ? z.GetFloat(munin ? NetKeyM : NetKeyH, 1f) : 1f;
        }
    }
}
