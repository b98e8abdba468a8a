// Stand-in for Unity's Transform (no engine here): a real parent/child tree with local pose and world pose computed from it.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        Transform x_parent;
        List<Transform> x_children = new List<Transform>();
        Vector3 x_localPosition;
        Quaternion x_localRotation = Quaternion.identity;
        Vector3 x_localScale = Vector3.one;
        internal Transform() { }
        internal IReadOnlyList<Transform> Children => x_children;
        internal IEnumerable<Transform> HostTree() { yield return this; foreach (var c in x_children.ToArray()) foreach (var d in c.HostTree()) yield return d; }
        internal void HostResetTree() { x_parent = null; x_children = new List<Transform>(); }
        internal void HostSetParent(Transform p) { x_parent = p; p?.x_children.Add(this); }
        internal void HostDetach() { x_parent?.x_children.Remove(this); x_parent = null; }
        internal void HostCopyFrom(Transform t) { x_parent = t.x_parent; x_children = t.x_children; x_localPosition = t.x_localPosition; x_localRotation = t.x_localRotation; x_localScale = t.x_localScale; if (x_parent != null) x_parent.x_children[x_parent.x_children.IndexOf(t)] = this; foreach (var c in x_children) c.x_parent = this; }
        public IEnumerator GetEnumerator() => x_children.ToList().GetEnumerator();

        /// <summary>
        /// Only this transform's own local setters raise the flag here. A parent moving, or a
        /// reparent with worldPositionStays false, leaves it as it was, unlike Unity, which flags
        /// any transform whose matrix changed.
        /// </summary>
        public bool hasChanged { get; set; }
        public Vector3 localPosition { get => x_localPosition; set { x_localPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => x_localRotation; set { x_localRotation = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get => x_localScale; set { x_localScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => x_localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 position { get => x_parent == null ? x_localPosition : x_parent.TransformPoint(x_localPosition); set => localPosition = x_parent == null ? value : x_parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => x_parent == null ? x_localRotation : x_parent.rotation * x_localRotation; set => localRotation = x_parent == null ? value : Quaternion.Inverse(x_parent.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => x_parent == null ? x_localScale : Vector3.Scale(x_parent.lossyScale, x_localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => x_parent == null ? Matrix4x4.TRS(x_localPosition, x_localRotation, x_localScale) : x_parent.localToWorldMatrix * Matrix4x4.TRS(x_localPosition, x_localRotation, x_localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) { var v = x_localPosition + x_localRotation * Vector3.Scale(x_localScale, p); return x_parent == null ? v : x_parent.TransformPoint(v); }
        public Vector3 InverseTransformPoint(Vector3 p) { var v = x_parent == null ? p : x_parent.InverseTransformPoint(p); return Div(Quaternion.Inverse(x_localRotation) * (v - x_localPosition), x_localScale); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => rotation * new Vector3(x, y, z);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
        static Vector3 Div(Vector3 v, Vector3 s) => new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) { var q = Quaternion.Euler(eulers); if (relativeTo == Space.Self) localRotation = x_localRotation * q; else rotation = q * rotation; }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void RotateAround(Vector3 point, Vector3 axis, float angle) { var q = Quaternion.AngleAxis(angle, axis); position = point + q * (position - point); rotation = q * rotation; }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp); }

        public Transform parent { get => x_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.x_parent != null) t = t.x_parent; return t; } }
        public int childCount => x_children.Count;
        public int hierarchyCount => root.HostTree().Count();
        /// <summary>
        /// An index out of range throws the List's ArgumentOutOfRangeException here, unlike Unity,
        /// which throws a UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => x_children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == x_parent) return;
            for (var a = p; a != null; a = a.x_parent) if (a == this) return;
            bool wasActive = gameObject.activeInHierarchy;
            var pos = position; var rot = rotation; var scl = lossyScale;
            x_parent?.x_children.Remove(this);
            x_parent = p;
            p?.x_children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; var ps = p == null ? Vector3.one : p.lossyScale; localScale = Div(scl, ps); }
            if (wasActive && !gameObject.activeInHierarchy) gameObject.HostDeactivated(); else if (!wasActive && gameObject.activeInHierarchy) gameObject.HostActivated();
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/')) { if (part.Length == 0) continue; t = t.x_children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.x_parent) if (t == p) return true; return false; }
        /// <summary>
        /// A transform with no parent always gives 0 here, unlike Unity, which gives its place
        /// among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => x_parent == null ? 0 : x_parent.x_children.IndexOf(this);
        /// <summary>
        /// On a transform with no parent this returns without doing anything here, whereas Unity
        /// reorders the scene's root objects.
        /// </summary>
        public void SetSiblingIndex(int index) { if (x_parent == null) return; var l = x_parent.x_children; l.Remove(this); l.Insert(Mathf.Clamp(index, 0, l.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }
}
