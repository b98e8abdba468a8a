using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The binding ceremony, built from effects the game already ships: an offering burst, the level-up chime and a raven's caw
    /// on the player, and on the stone the trophy's own boss-stone activation where there is one, else the attach burst.
    /// </summary>
    internal static class RitualFx
    {
        private const string Rpc = "RavenWatch_RitualFx";
        private const string RpcStone = "RavenWatch_RitualStone";

        /// <summary>
        /// Trophy prefab name → boss-stone activation effect. Trophies with no entry fall back to the attach burst.
        /// </summary>
        private static readonly Dictionary<string, string> StoneGlow = new Dictionary<string, string>
        {
            { "TrophyEikthyr", "fx_bossstone_activate_Eikthyr" },
            { "TrophyTheElder", "fx_bossstone_activate_TheElder" },
            { "TrophyBonemass", "fx_bossstone_activate_Bonemass" },
            { "TrophyDragonQueen", "fx_bossstone_activate_DragonQueen" },
            { "TrophyGoblinKing", "fx_bossstone_activate_Yagluth" },
        };

        internal static void Register()
        {
            RavenFx.Register(Rpc, Spawn);
            ZRoutedRpc.instance.Register<ZPackage>(RpcStone, OnStone);
        }

        /// <summary>
        /// Only the stone part is sent with the player's name and position so receivers can find
        /// the same stone and player.
        /// </summary>
        internal static void Play(Player p, bool munin, string trophy)
        {
            // The player's burst goes to everyone; the stone's effect is played here and sent to the other clients.
            RavenFx.Broadcast(Rpc, p, Spawn);
            Stone(p, munin, trophy);
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(p.GetPlayerName());
            pkg.Write(p.transform.position);
            pkg.Write(munin);
            // An empty string stands for no trophy, because a null cannot be written into the
            // package.
            pkg.Write(trophy ?? "");
            // Target 0 routes the call to every peer; the sender skips its own copy in OnStone,
            // since it already played it.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcStone, pkg);
        }

        /// <summary>
        /// The stone's effect on another client: played for the named player when the local player is within 100 m.
        /// </summary>
        private static void OnStone(long sender, ZPackage pkg)
        {
            if (sender == ZDOMan.GetSessionID()) return;
            string name = pkg.ReadString();
            var at = pkg.ReadVector3();
            bool munin = pkg.ReadBool();
            string trophy = pkg.ReadString();
            var mine = Player.m_localPlayer;
            // Clients farther than 100 m from the stone position play nothing.
            if (mine == null || Vector3.Distance(mine.transform.position, at) > 100f) return;
            foreach (var pl in Player.GetAllPlayers())
            {
                // The player is matched by name; the local player is excluded, and only the first
                // match plays.
                if (pl == null || pl == mine || pl.GetPlayerName() != name) continue;
                Stone(pl, munin, trophy);
                return;
            }
        }

        private static void Spawn(Player p)
        {
            var pos = p.transform.position + Vector3.up * 1.2f;
            RavenFx.Play("vfx_offering", pos, p.transform.rotation);
            RavenFx.Play("sfx_offering", pos, p.transform.rotation);
            RavenFx.Play("sfx_levelup", pos, p.transform.rotation);
            RavenFx.Play("vfx_skilllevelup", p.transform.position, p.transform.rotation);
            RavenFx.Play("sfx_raven_kaw", pos, p.transform.rotation);
        }

        internal static void Stone(Player p, bool munin, string trophy)
        {
            // An empty trophy is passed as null to StoneFor.
            var stone = Trust.StoneFor(p, string.IsNullOrEmpty(trophy) ? null : trophy);
            if (stone == null) return;
            // The item stand is used when the stone has one; otherwise a point 1 m above the
            // stone.
            var at = stone.m_itemStand != null
                ? stone.m_itemStand.transform.position
                : stone.transform.position + Vector3.up;

            // Falls back to the attach burst when the trophy is missing, has no entry, or its
            // effect fails to play.
            if (string.IsNullOrEmpty(trophy) || !StoneGlow.TryGetValue(trophy, out var glow)
                || !RavenFx.Play(glow, at, stone.transform.rotation))
            {
                RavenFx.Play("fx_bossstone_attach", at, stone.transform.rotation);
            }

            RavenFx.Play("sfx_bossstone_attach_done", at, stone.transform.rotation);
            RitualStream.Fly(at, p, munin);
        }
    }
}
