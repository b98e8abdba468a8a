using System;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Settlers who strayed far from home (lost, led off, left behind) go back on their own, on the
    /// server, at a moment nobody sees it: neither the body nor its home within sight of anyone.
    /// A person a story holds is left where the story put it.
    /// </summary>
    internal static class NpcStray
    {
        internal static float Every = 30f, Far = 60f, Unseen = 150f;
        /// <summary>True for a person a story holds (StoryModules sets it).</summary>
        internal static Func<ZDO, bool> Told = z => false;
        static float _next;

        /// <summary>The body is run by another peer (loaded there).</summary>
        internal static bool RunByPeer(ZDO z) => z != null && z.GetOwner() != 0L && z.GetOwner() != ZDOMan.GetSessionID();

        static bool Seen(Vector3 at)
        {
            foreach (ZDO c in ZNet.instance.GetAllCharacterZDOS())
                if (c != null && Utils.DistanceXZ(c.GetPosition(), at) < Unseen) return true;
            return false;
        }

        internal static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || Time.time < _next) return;
            _next = Time.time + Every;
            foreach (ZDO z in NpcCensus.Of("RavenWatch_npc_human"))
            {
                if (z == null || !z.GetBool(NpcResident.KResident, false) || Told(z) || RunByPeer(z)) continue;
                Vector3 home = z.GetVec3(NpcRules.KHome, z.GetPosition());
                if (Utils.DistanceXZ(home, z.GetPosition()) < Far || Seen(z.GetPosition()) || Seen(home)) continue;
                if (ZNetScene.instance != null && ZNetScene.instance.FindInstance(z.m_uid) != null) continue;
                z.SetOwner(ZDOMan.GetSessionID());
                z.SetPosition(home + Vector3.up * 0.5f);
                Npcs.Log(z.GetString(Npcs.KId, "?") + ": strayed, back home unseen");
            }
        }
    }
}
