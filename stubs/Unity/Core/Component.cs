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
        public string tag { get => x_gameObject.tag; set => x_gameObject.tag = value; }
        public bool CompareTag(string tag) => x_gameObject.tag == tag;
        public T GetComponent<T>() => x_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => x_gameObject.GetComponent(type);
        public Component GetComponent(string type) => x_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => x_gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => x_gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => x_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => x_gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => x_gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => x_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => x_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => x_gameObject.GetComponentInChildren(type);
        public Component GetComponentInChildren(Type type, bool includeInactive) => x_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => x_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => x_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => x_gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => x_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => x_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => x_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => x_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => x_gameObject.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>() => x_gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => x_gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => x_gameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => x_gameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => x_gameObject.SendMessage(methodName, value, options);
        public void SendMessage(string methodName, SendMessageOptions options) => x_gameObject.SendMessage(methodName, options);
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => x_gameObject.BroadcastMessage(methodName, value, options);
        internal override void HostDestroy()
        {
            if (x_destroyed || x_destroying) return;
            x_destroying = true;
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
