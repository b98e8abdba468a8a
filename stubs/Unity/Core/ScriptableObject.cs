// Stand-in for Unity's ScriptableObject (no engine here): a plain object kept in a live list; Awake/OnEnable run on creation.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> x_all = new List<ScriptableObject>();
        /// <summary>
        /// An object made with new is still listed and works here, with no warning and no Awake or
        /// OnEnable, unlike Unity, which warns that CreateInstance must be used.
        /// </summary>
        protected ScriptableObject() { x_all.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            foreach (var n in new[] { "Awake", "OnEnable" }) { var m = Find(type, n); try { m?.Invoke(so, null); } catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException); } }
            return so;
        }
        static System.Reflection.MethodInfo Find(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(ScriptableObject); t = t.BaseType) { var m = t.GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null); if (m != null) return m; }
            return null;
        }
        internal override void HostDestroy() { base.HostDestroy(); x_all.Remove(this); }
    }
}
