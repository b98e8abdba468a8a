using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A raven tree in the world (built by Perches): its perch, its name, whether a player stands
    /// near enough to mix runes by it, and the burst of light when a bind is made there. A player
    /// who comes near finds it (RavenTree.Found).
    /// </summary>
    internal sealed class TreeView : MonoBehaviour
    {
        internal static readonly List<TreeView> All = new List<TreeView>();
        internal static float Reach = 10f;

        private PerchView _perch;
        private float _next;

        internal PerchView Perch { get { return _perch; } }
        internal string Name { get { return _perch != null ? _perch.Name : Lang.T("Вороняче дерево"); } }

        private void Awake()
        {
            _perch = GetComponent<PerchView>(); All.Add(this);
            // The model's zones, as on a nest: the seat at the top (box:top), and the roots (box:roots) where E opens the tree window.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == "box:top") { SeatZone s = t.gameObject.AddComponent<SeatZone>(); s.Perch = _perch; s.Title = () => Name; }
                else if (t.name == "box:roots") t.gameObject.AddComponent<TreeRoots>().View = this;
        }
        private void OnDestroy() { All.Remove(this); }

        internal bool Near(Player p)
        {
            return p != null && this != null && Utils.DistanceXZ(p.transform.position, transform.position) <= Reach;
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 2f;
            Player p = Player.m_localPlayer;
            if (Near(p)) RavenTree.Found(p, this);
        }

        /// <summary>A burst of golden motes up the trunk.</summary>
        internal void Burst()
        {
            var go = new GameObject("RavenWatch_TreeBurst");
            go.transform.position = transform.position + Vector3.up * 2f;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.startLifetime = 2f; main.startSpeed = 2.5f; main.startSize = 0.12f;
            main.startColor = new Color(1f, 0.85f, 0.45f, 0.9f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 1.5f;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = RavenAura.Dot();
            ps.Emit(80);
            Destroy(go, 3f);
        }
    }

    /// <summary>The tree's roots (<c>box:roots</c>): E lays runes on them in the tree window.</summary>
    internal sealed class TreeRoots : MonoBehaviour, Hoverable, Interactable
    {
        internal TreeView View;

        public string GetHoverName() { return View != null ? View.Name : ""; }
        public string GetHoverText() { return Lang.Game(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("Покласти руни на коріння")); }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user == null || user != Player.m_localPlayer || View == null) return false;
            RavenBook.OpenTree(View);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
