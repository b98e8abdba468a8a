using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// What the mod's objects weigh on the network: a ZDO as the game sends it (one full send),
    /// and what that comes to at the game's send rate while it moves. "raven netsize" weighs the
    /// local player and the ravens worn.
    /// </summary>
    internal static class NetSize
    {
        /// <summary>A moving object is sent up to this many times a second to each player near.</summary>
        internal const float SendsPerSecond = 20f;

        internal static int Weigh(ZDO zdo, out string hidden)
        {
            hidden = "";
            if (zdo == null) return 0;
            var pkg = new ZPackage();
            zdo.Serialize(pkg);
            if (!zdo.Persistent) hidden = "не зберігається у світі";
            return pkg.Size();
        }

        internal static float PerSecond(int bytes) => bytes * SendsPerSecond / 1024f;

        internal static string Dump(ZDO zdo, string who)
        {
            if (zdo == null) return who + ": нема";
            int bytes = Weigh(zdo, out string hidden);
            return who + " [" + zdo.m_uid + "]: " + bytes + " Б, " + PerSecond(bytes).ToString("0.0") + " КБ/с у русі" + (hidden.Length > 0 ? " — " + hidden : "");
        }

        internal static string Cmd(Player p)
        {
            if (p == null) return "Нема гравця.";
            var sb = new StringBuilder(Dump(NetFlag.Zdo(p, false), p.GetPlayerName()));
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = RavenSeat.On(p, munin);
                if (item == null || item.m_customData == null) continue;
                int bytes = 0;
                foreach (var kv in item.m_customData) bytes += Encoding.UTF8.GetByteCount(kv.Key) + Encoding.UTF8.GetByteCount(kv.Value ?? "") + 2;
                sb.Append('\n').Append(Plugin.RavenName(munin)).Append(": дані предмета ").Append(bytes).Append(" Б (").Append(item.m_customData.Count).Append(" ключів, ідуть з інвентарем)");
            }
            return sb.ToString();
        }
    }
}
