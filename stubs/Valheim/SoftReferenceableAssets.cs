// Stand-in for Valheim's SoftReferenceableAssets (no engine here): a reference to an asset, loaded and released on demand.
namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public T m_asset;
        int m_loads;
        public SoftReference(T asset) { m_asset = asset; m_loads = 0; }
        public string Name => m_asset != null ? m_asset.name : "";
        public T Asset => m_asset;
        public bool IsValid => m_asset != null;
        public void Load() { m_loads++; }
        public void Release() { if (m_loads > 0) m_loads--; }
    }
}
