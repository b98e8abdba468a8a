// Stand-in for Unity's SceneManager and Scene (no engine here): one scene, always loaded, holding the root GameObjects.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_Handle;
        public string name => m_Handle == 1 ? "main" : "";
        public bool IsValid() => m_Handle == 1;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }
    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { m_Handle = 1 };
    }
}
