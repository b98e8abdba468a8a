// Stand-in for Unity's LODGroup and LOD (no engine here): the detail levels and their renderers kept.
namespace UnityEngine
{
    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        internal LOD[] m_lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
    }
}
