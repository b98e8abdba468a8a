/*
 * Decides whether a networked object is part of the untouched world. Its ZDO must carry no
 * creator, and its prefab must have a tree, log, rock, destructible, pickable or static-physics
 * component, but no character, item-drop, WearNTear or TreeView component. Results are cached per
 * prefab hash.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace WeldaVex
{
    internal static class Wild
    {
        private static readonly Dictionary<int, bool> _kind =
            new Dictionary<int, bool>();

        internal static bool Kind(int hash)
        {
            // Only known prefabs are cached. An unknown hash, or a call before ZNetScene exists,
            // returns false uncached and is looked up again on a later call.
            if (_kind.TryGetValue(hash, out bool hit)) return hit;
            GameObject p = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(hash)
                : null;
            if (p == null) return false;
            _kind[hash] = hit = Kind(p);
            return hit;
        }

        private static bool Kind(GameObject g)
        {
            // The excluding components are checked first, so a prefab that has both kinds is never
            // counted.
            if (g.GetComponent<Character>() != null ||
                g.GetComponent<ItemDrop>() != null ||
                g.GetComponent<WearNTear>() != null ||
                g.GetComponent<TreeView>() != null) return false;
            return g.GetComponent<TreeBase>() != null ||
                   g.GetComponent<TreeLog>() != null ||
                   g.GetComponent<MineRock>() != null ||
                   g.GetComponent<MineRock5>() != null ||
                   g.GetComponent<Destructible>() != null ||
                   g.GetComponent<Pickable>() != null ||
                   g.GetComponent<StaticPhysics>() != null;
        }

        internal static bool Is(ZDO z)
        {
            // The ZDO must store no creator (0 or missing) and its prefab must pass Kind.
            return z != null &&
                   z.GetLong(ZDOVars.s_creator, 0L) == 0L &&
                   Kind(z.GetPrefab());
        }

        internal static bool Is(ZNetView nv)
        {
            return nv != null && nv.IsValid() && Is(nv.GetZDO());
        }

    }
}
