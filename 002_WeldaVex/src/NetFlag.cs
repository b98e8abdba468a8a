using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A flag about a character that every machine needs to agree on, kept
    /// in the character's ZDO.
    ///
    /// Only the owner of the ZDO writes it; everyone reads it.
    /// </summary>
    internal static class NetFlag
    {
        internal static ZDO Zdo(Character c, bool mine)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            // With mine set, only the owner gets the ZDO, which keeps writes to the owner alone.
            if (view == null || !view.IsValid() || (mine && !view.IsOwner()))
            {
                return null;
            }
            return view.GetZDO();
        }

        internal static void Set(Character c, string key, bool on)
        {
            ZDO zdo = Zdo(c, true);
            // Writing only on a change avoids sending an unchanged value over the network again.
            if (zdo != null && zdo.GetBool(key, false) != on)
            {
                zdo.Set(key, on);
            }
        }

        internal static bool Get(Character c, string key)
        {
            ZDO zdo = Zdo(c, false);
            return zdo != null && zdo.GetBool(key, false);
        }
    }
}
