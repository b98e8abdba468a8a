// Stand-in only (no Valheim here): builds the game's UI singletons as GameObjects, so their Awake sets each instance.
using UnityEngine;

public static class ValheimUi
{
    static GameObject s_root;

    public static GameObject Create()
    {
        if (s_root != null) return s_root;
        s_root = new GameObject("_GameMain");
        Object.DontDestroyOnLoad(s_root);
        Add<Console>("Console");
        Add<Chat>("Chat");
        Add<MessageHud>("MessageHud");
        Add<Hud>("Hud");
        Add<Minimap>("Minimap");
        Add<InventoryGui>("InventoryGui");
        Add<StoreGui>("StoreGui");
        Add<EnemyHud>("EnemyHud");
        Add<TextViewer>("TextViewer");
        Add<TextInput>("TextInput");
        Add<Menu>("Menu");
        Add<AudioMan>("AudioMan");
        Add<MusicMan>("MusicMan");
        var cam = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
        cam.transform.SetParent(s_root.transform, false);
        cam.AddComponent<GameCamera>();
        return s_root;
    }

    static T Add<T>(string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(s_root.transform, false);
        return go.AddComponent<T>();
    }
}
