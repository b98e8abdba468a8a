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

        private void Awake() { _perch = GetComponent<PerchView>(); All.Add(this); }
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
}
