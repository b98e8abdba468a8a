// Stand-in for Unity's MonoBehaviour (no engine here): Awake/OnEnable/Start/Update/... called by reflection from HostLoop, coroutines, Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> x_live = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        internal bool x_awoken, x_started, x_onEnableCalled;
        internal List<Coroutine> x_coroutines = new List<Coroutine>();
        internal List<(string name, float at, float rate)> x_invokes = new List<(string, float, float)>();
        public bool useGUILayout { get; set; } = true;

        internal static MethodInfo HostFind(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).OrderBy(x => x.GetParameters().Length).FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethod);
            return s_methods[(type, name)] = m;
        }
        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();
        static int HostOrder(Type t) => s_order.TryGetValue(t, out var o) ? o : s_order[t] = t.GetCustomAttributes<DefaultExecutionOrder>(true).FirstOrDefault()?.order ?? 0;
        internal bool HostHas(string name) => HostFind(GetType(), name) != null;
        /// <summary>
        /// A message method that returns IEnumerator, such as Start written as a coroutine, only
        /// has its enumerator handed back here; where the caller drops it, as HostLoop does for
        /// Start, its body never runs, unlike Unity, which runs such a message as a coroutine.
        /// </summary>
        internal object HostCall(string name, object arg = null)
        {
            var m = HostFind(GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }
        internal void HostMessage(string name, object arg) { if (!x_destroyed) HostCall(name, arg); }

        internal void HostReset() { x_awoken = x_started = x_onEnableCalled = false; x_coroutines = new List<Coroutine>(); x_invokes = new List<(string, float, float)>(); }
        internal void HostActivate()
        {
            if (x_destroyed) return;
            if (!x_awoken && gameObject.activeInHierarchy) { x_awoken = true; int o = HostOrder(GetType()), i = x_live.Count; while (i > 0 && HostOrder(x_live[i - 1].GetType()) > o) i--; x_live.Insert(i, this); HostCall("Awake"); }
            if (enabled && !x_onEnableCalled && !x_destroyed && gameObject.activeInHierarchy) { x_onEnableCalled = true; HostCall("OnEnable"); }
        }
        internal void HostDeactivate()
        {
            if (x_onEnableCalled) { x_onEnableCalled = false; HostCall("OnDisable"); }
            if (!gameObject.activeInHierarchy) StopAllCoroutines();
        }
        internal void HostDestroyed()
        {
            StopAllCoroutines(); x_invokes.Clear();
            if (x_awoken) HostCall("OnDestroy");
            x_live.Remove(this);
        }

        /// <summary>
        /// The first step runs at once, as in Unity, but a coroutine starts here even when the
        /// GameObject is inactive, unlike Unity, which logs an error and starts nothing.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine(routine);
            x_coroutines.Add(co);
            co.Step();
            return co;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value) { var co = (IEnumerator)HostCall(methodName, value); return co == null ? null : StartCoroutine(co); }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.m_done = true; x_coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in x_coroutines.Where(c => c.m_root == routine).ToList()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in x_coroutines) c.m_done = true; x_coroutines.Clear(); }

        public void Invoke(string methodName, float time) => x_invokes.Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => x_invokes.Add((methodName, Time.time + time, repeatRate));
        internal void HostInvokes()
        {
            for (int i = 0; i < x_invokes.Count; i++)
            {
                var inv = x_invokes[i];
                if (Time.time < inv.at) continue;
                if (inv.rate < 0) x_invokes.RemoveAt(i--); else x_invokes[i] = (inv.name, inv.at + Math.Max(inv.rate, 0.0001f), inv.rate);
                HostCall(inv.name);
                if (x_destroyed) return;
            }
        }
        internal void HostCoroutines() { foreach (var c in x_coroutines.ToArray()) { if (x_destroyed) return; if (!c.m_done) c.Tick(); } x_coroutines.RemoveAll(c => c.m_done); }
    }
}
