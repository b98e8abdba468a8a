// Stand-in for Unity's SceneManager and Scene (no engine here): one scene, always loaded, holding the root GameObjects.
using System;
using System.Linq;
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene
    {
        internal int m_Handle;
        public string name => m_Handle == 1 ? "main" : "";
        public string path => name;
        public int buildIndex => m_Handle == 1 ? 0 : -1;
        public int handle => m_Handle;
        public bool isLoaded => m_Handle == 1;
        public bool IsValid() => m_Handle == 1;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() => m_Handle != 1 ? new GameObject[0] : GameObject.x_all.Where(g => !g.x_destroyed && g.transform.parent == null).ToArray();
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => m_Handle;
    }
    public static class SceneManager
    {
        public static int sceneCount => 1;
        public static Scene GetActiveScene() => new Scene { m_Handle = 1 };
        public static Scene GetSceneAt(int index) => GetActiveScene();
        public static Scene GetSceneByName(string name) => name == "main" ? GetActiveScene() : default;
        public static bool SetActiveScene(Scene scene) => scene.IsValid();
        public static void LoadScene(string sceneName) { sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single); }
        public static void LoadScene(int sceneBuildIndex) { sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single); }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { }
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
    }
}
