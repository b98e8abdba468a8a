// Stand-in for Unity's Object (no engine here): identity, names, null-on-destroy, Instantiate/Destroy/Find.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_nextId;
        int x_id = ++s_nextId;
        internal static readonly List<WeakReference<Object>> x_every = new List<WeakReference<Object>>();
        public Object() { x_every.Add(new WeakReference<Object>(this)); }
        internal bool x_destroyed, x_destroying;
        string x_name = "";
        public virtual string name { get => x_name; set => x_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => x_id;
        public override int GetHashCode() => x_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && x_destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        static bool Dead(Object o) => o is null || o.x_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!Dead(obj)) HostLoop.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so any live object is marked destroyed at
        /// once. Unity refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (!Dead(obj)) obj.HostDestroy(); }
        /// <summary>
        /// This stub does nothing here, unlike Unity, which moves the target's root GameObject into
        /// a scene that survives scene loads. Here nothing is ever unloaded, so the call has no
        /// effect to replace.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        internal virtual void HostDestroy() { x_destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Clone(original, parent, instantiateInWorldSpace, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) { var copy = (Object)original.MemberwiseCloneObject(); copy.name = original.name + "(Clone)"; return copy; }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject go = GameObject.HostCloneTree(srcGo, map);
            go.name = srcGo.name + "(Clone)";
            var t = go.transform;
            if (parent != null) t.SetParent(parent, worldStays);
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            else if (parent == null || worldStays) { t.position = srcGo.transform.position; t.rotation = srcGo.transform.rotation; }
            GameObject.HostRepoint(map);
            go.HostActivated();
            return original is GameObject ? go : (Object)map[original];
        }
        internal object MemberwiseCloneObject() { var c = (Object)MemberwiseClone(); c.ReId(); return c; }
        void ReId() { if (this is ScriptableObject so) ScriptableObject.x_all.Add(so); x_id = ++s_nextId; x_every.Add(new WeakReference<Object>(this)); }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => HostLive(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// sortMode is ignored in this stub, so results come in the order HostLive yields them.
        /// Unity sorts by instance ID when InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        internal static IEnumerable<Object> HostLive(Type type, bool includeInactive)
        {
            foreach (var go in GameObject.x_all.ToArray())
            {
                if (go.x_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) yield return go;
                foreach (var c in go.x_components.ToArray()) if (type.IsInstanceOfType(c) && !c.x_destroyed) yield return c;
            }
            foreach (var so in ScriptableObject.x_all.ToArray()) if (type.IsInstanceOfType(so) && !so.x_destroyed) yield return so;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { Object.x_every.RemoveAll(w => !w.TryGetTarget(out var o) || o.x_destroyed); return Object.x_every.Select(w => w.TryGetTarget(out var o) ? o : null).OfType<T>().ToArray(); }
    }
}
