// Stand-in for Unity's LayerMask (no engine here): a bit mask and a fixed table of layer names.
using System;
namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        int m_Mask;
        static readonly string[] s_names = new string[32];
        static LayerMask() { var n = new[] { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" }; for (int i = 0; i < n.Length; i++) s_names[i] = n[i]; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        /// <summary>
        /// An unknown name is written into the first empty slot from 8 upward and that index is
        /// returned, whereas Unity returns -1 for a layer name that is not defined.
        /// </summary>
        public static int NameToLayer(string name) { if (string.IsNullOrEmpty(name)) return -1; int i = Array.IndexOf(s_names, name); if (i >= 0) return i; i = Array.FindIndex(s_names, 8, s => s == null); if (i < 0) return -1; s_names[i] = name; return i; }
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }
}
