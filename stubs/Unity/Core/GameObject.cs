// Stand-in for Unity's GameObject (no engine here): a real list of components, active state, tags, layers, cloning.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> x_all = new List<GameObject>();
        internal readonly List<Component> x_components = new List<Component>();
        internal Transform x_transform;
        bool x_activeSelf = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            x_transform = components != null && components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(x_transform);
            x_all.Add(this);
            if (components != null) foreach (var t in components) if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }
        GameObject(bool bare) { x_all.Add(this); }

        public Transform transform => x_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored; Unity takes only layers 0 to 31 and reports an error otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored; Unity reports an error when given a tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        /// <summary>
        /// Every object reports the active scene here; in Unity it is the scene the object belongs
        /// to.
        /// </summary>
        public Scene scene => SceneManager.GetActiveScene();
        public bool activeSelf => x_activeSelf;
        public bool activeInHierarchy => !x_destroyed && x_activeSelf && (x_transform.parent == null || x_transform.parent.gameObject.activeInHierarchy);
        // The host keeps prefabs under an inactive holder, standing in for assets out of the scene: a query over a prefab's parts sees its own active state only.
        internal bool x_assetHolder;
        bool QueryActive => !x_destroyed && x_activeSelf && (x_transform.parent == null || x_transform.parent.gameObject.x_assetHolder || x_transform.parent.gameObject.QueryActive);

        public void SetActive(bool value)
        {
            if (x_activeSelf == value) return;
            bool was = activeInHierarchy;
            x_activeSelf = value;
            if (was && !activeInHierarchy) HostDeactivated();
            else if (!was && activeInHierarchy) HostActivated();
        }
        internal void HostActivated() { foreach (var b in Tree().ToList()) b.HostActivate(); }
        internal void HostDeactivated() { foreach (var b in Tree().ToList()) b.HostDeactivate(); }
        IEnumerable<MonoBehaviour> Tree() { return x_transform.HostTree().Where(t => t.gameObject.activeInHierarchy || !activeInHierarchy).SelectMany(t => t.gameObject.x_components.OfType<MonoBehaviour>()); }

        void Attach(Component c) { c.x_gameObject = this; x_components.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return x_transform;
            if (componentType == typeof(RectTransform))
            {
                if (x_transform is RectTransform rt0) return rt0;
                var rt = new RectTransform(); rt.x_gameObject = this; rt.HostCopyFrom(x_transform);
                x_components[x_components.IndexOf(x_transform)] = rt; x_transform = rt;
                return rt;
            }
            // Only the first type of each RequireComponent is added here; Unity adds its second
            // and third types too.
            foreach (var req in componentType.GetCustomAttributes<RequireComponent>(true))
                if (req.m_Type0 != null && !req.m_Type0.IsAbstract && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.HostActivate();
            return c;
        }
        internal void HostDetachComponent(Component c) => x_components.Remove(c);

        static bool Alive(Component c) => !c.x_destroyed;
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => x_components.FirstOrDefault(c => Alive(c) && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => x_components.FirstOrDefault(c => Alive(c) && c.GetType().Name == type);
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => x_components.Where(c => Alive(c) && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentsInChildren(type, false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(false)); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) =>
            x_transform.HostTree().Where(t => includeInactive || t.gameObject.QueryActive).SelectMany(t => t.gameObject.GetComponents(type)).ToArray();
        public T GetComponentInParent<T>() => GetComponentsInParent<T>(false).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive) => GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            for (var t = x_transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents(type));
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (!name.Contains('/')) return x_all.FirstOrDefault(go => !go.x_destroyed && go.activeInHierarchy && go.name == name);
            var path = name.TrimStart('/'); int i = path.IndexOf('/');
            foreach (var go in x_all.ToArray()) if (!go.x_destroyed && go.x_transform.parent == null && go.name == (i < 0 ? path : path.Substring(0, i)))
                { var t = i < 0 ? go.x_transform : go.x_transform.Find(path.Substring(i + 1)); if (t != null && t.gameObject.activeInHierarchy) return t.gameObject; }
            return null;
        }
        /// <summary>
        /// Cylinder, Plane and Quad get a BoxCollider here; in Unity the cylinder gets a
        /// CapsuleCollider and the plane and quad a MeshCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) { var go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer)); go.GetComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type); go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" }; go.AddComponent(type == PrimitiveType.Sphere ? typeof(SphereCollider) : type == PrimitiveType.Capsule ? typeof(CapsuleCollider) : typeof(BoxCollider)); return go; }

        internal override void HostDestroy()
        {
            if (x_destroyed || x_destroying) return;
            x_destroying = true;
            if (activeInHierarchy) HostDeactivated();
            var tree = x_transform.HostTree().Reverse().Select(t => t.gameObject).ToList();
            foreach (var go in tree) go.x_destroying = true;
            foreach (var go in tree)
            {
                foreach (var c in go.x_components.ToArray()) { if (!c.x_destroying) { c.x_destroying = true; if (c is MonoBehaviour mb) mb.HostDestroyed(); } c.x_destroyed = true; }
                go.x_destroyed = true; x_all.Remove(go);
            }
            x_transform.HostDetach();
        }

        internal static GameObject HostCloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(true) { name = src.name, layer = src.layer, tag = src.tag, isStatic = src.isStatic, hideFlags = src.hideFlags };
            go.x_activeSelf = src.x_activeSelf;
            map[src] = go;
            foreach (var c in src.x_components)
            {
                if (c.x_destroyed) continue;
                // MemberwiseClone copies every field, serialised or not; in Unity a clone gets
                // only serialised fields and the rest from its constructor.
                var copy = (Component)c.MemberwiseCloneObject();
                copy.x_gameObject = go; go.x_components.Add(copy); map[c] = copy;
                if (c is Transform t) { go.x_transform = (Transform)copy; ((Transform)copy).HostResetTree(); }
                if (copy is MonoBehaviour mb) mb.HostReset();
            }
            foreach (var child in src.x_transform.Children) HostCloneTree(child.gameObject, map).x_transform.HostSetParent(go.x_transform);
            return go;
        }
        internal static void HostRepoint(Dictionary<object, object> map)
        {
            foreach (var copy in map.Values.OfType<Component>().ToList())
            {
                if (copy is Transform) continue;
                for (var type = copy.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                    foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsLiteral || f.IsInitOnly && f.FieldType.IsValueType) continue;
                        var v = f.GetValue(copy);
                        if (v is Object o && map.TryGetValue(o, out var clone)) f.SetValue(copy, clone);
                        else if (v is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()) && arr.Cast<object>().Any(e => e != null && map.ContainsKey(e)))
                        { var na = (Array)arr.Clone(); for (int i = 0; i < na.Length; i++) { var e = na.GetValue(i); if (e != null && map.TryGetValue(e, out var ce)) na.SetValue(ce, i); } f.SetValue(copy, na); }
                        else if (v is System.Collections.IList list && !(v is Array) && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0]))
                        { var nl = (System.Collections.IList)Activator.CreateInstance(v.GetType()); foreach (var e in list) nl.Add(e != null && map.TryGetValue(e, out var ce) ? ce : e); f.SetValue(copy, nl); }
                        else if (v != null && !(v is Object)) f.SetValue(copy, HostCopy(v, map, Kept(f)));
                    }
            }
        }
        // A [Serializable] class held in a serialised field is copied with its owner, as the engine serialises it by value.
        static object HostCopy(object v, Dictionary<object, object> map, bool kept = true)
        {
            var t = v.GetType();
            // Arrays and collections are never shared with the original (the engine copies or re-makes them).
            if (v is Array a) { if (map.TryGetValue(v, out var had)) return had; var na = (Array)a.Clone(); map[v] = na; for (int i = 0; i < na.Length; i++) if (na.GetValue(i) is object e && !(e is Object)) na.SetValue(HostCopy(e, map), i); return na; }
            // Elements are shared, not copied or repointed: a list of [Serializable] objects or of
            // references into the tree still points at the source's, where Unity gives the clone
            // its own.
            if (t.IsGenericType && t.Namespace == "System.Collections.Generic" && v is System.Collections.ICollection) { try { return Activator.CreateInstance(t, v); } catch (Exception) { return v; } }
            // A struct comes back as is, so Object references inside a serialised struct still
            // point at the source's objects, where Unity repoints them into the clone.
            if (!kept || t.IsValueType || !t.IsDefined(typeof(SerializableAttribute), false) || typeof(Delegate).IsAssignableFrom(t) || (t.Namespace ?? "").StartsWith("System")) return v;
            if (map.TryGetValue(v, out var done)) return done;
            var c = x_memberwise.Invoke(v, null); map[v] = c;
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                { var x = f.GetValue(c); if (x is Object o) { if (map.TryGetValue(o, out var m)) f.SetValue(c, m); } else if (x != null) f.SetValue(c, HostCopy(x, map, Kept(f))); }
            return c;
        }
        static bool Kept(FieldInfo f) => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsNotSerialized;
        static readonly MethodInfo x_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    }
}
