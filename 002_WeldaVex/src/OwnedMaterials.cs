using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Materials copied off a renderer for the mod alone.  They are
    /// remembered here and destroyed together with the object that holds them.
    /// </summary>
    internal class OwnedMaterials : MonoBehaviour
    {
        private readonly List<Material> _mats = new List<Material>();

        internal void Add(Material[] mats)
        {
            foreach (Material m in mats)
            {
                // Materials added twice are kept once, so each is destroyed only once.
                if (m != null && !_mats.Contains(m))
                {
                    _mats.Add(m);
                }
            }
        }

        private void OnDestroy()
        {
            foreach (Material m in _mats)
            {
                if (m != null)
                {
                    // These are the renderer's copies, which Unity does not destroy on its own
                    // when the object goes.
                    UnityEngine.Object.Destroy(m);
                }
            }
            _mats.Clear();
        }
    }
}
