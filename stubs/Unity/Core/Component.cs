// Stand-in for Unity's Component and Behaviour (no engine here): a part of a GameObject, forwarding lookups to it.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject x_gameObject;
        public GameObject gameObject => x_gameObject;
        public Transform transform => x_gameObject?.transform;
        public override string name { get => x_gameObject?.name; set { if (x_gameObject != null) x_gameObject.name = value; } }
        /// <summary>
        /// An undefined tag simply compares unequal here; Unity reports an error for it.
        /// </summary>
        public bool CompareTag(string tag) => x_gameObject.tag == tag;
        public T GetComponent<T>() => x_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => x_gameObject.GetComponent(type);
        public Component GetComponent(string type) => x_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => x_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => x_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => x_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => x_gameObject.GetComponentInChildren(type);
        public T[] GetComponentsInChildren<T>() => x_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => x_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => x_gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => x_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => x_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => x_gameObject.GetComponentInParent<T>();
        internal override void HostDestroy()
        {
            if (x_destroyed || x_destroying) return;
            x_destroying = true;
            // Destroying a Transform takes down its GameObject here; Unity refuses to destroy a
            // Transform and leaves the object.
            if (this is Transform) { x_gameObject.HostDestroy(); return; }
            if (this is MonoBehaviour mb) { mb.HostDeactivate(); mb.HostDestroyed(); }
            x_destroyed = true; x_gameObject?.HostDetachComponent(this);
        }
    }

    public class Behaviour : Component
    {
        bool x_enabled = true;
        public bool enabled
        {
            get => x_enabled;
            set { if (x_enabled == value) return; x_enabled = value; if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy) { if (value) mb.HostActivate(); else mb.HostDeactivate(); } }
        }
        public bool isActiveAndEnabled => x_enabled && gameObject != null && gameObject.activeInHierarchy;
    }
}
