using System;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A small photo studio far above the world: a subject, a camera and a light of their own on a
    /// spare layer. Shot once on black and once on white, the two pictures give the subject with
    /// its own transparency (Clean).
    /// </summary>
    internal sealed class PhotoStudio : IDisposable
    {
        internal const int Size = 256;
        private readonly GameObject _root;
        private readonly Camera _cam;
        private readonly Light _light;
        private readonly int _layer;
        private Bounds _box;

        internal Transform Subject { get; private set; }
        internal RenderTexture Rt { get; private set; }

        internal PhotoStudio(string name, Vector3 at, int layer)
        {
            _layer = layer;
            _root = new GameObject(name);
            _root.transform.position = at;
            Subject = new GameObject("Subject").transform;
            Subject.SetParent(_root.transform, false);
            Rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            _cam = new GameObject("Camera").AddComponent<Camera>();
            _cam.transform.SetParent(_root.transform, false);
            _cam.enabled = false;
            _cam.cullingMask = 1 << layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.targetTexture = Rt;
            _light = new GameObject("Light").AddComponent<Light>();
            _light.transform.SetParent(_root.transform, false);
            _light.type = LightType.Directional;
            _light.cullingMask = 1 << layer;
        }

        /// <summary>Everything under the subject goes onto the studio's layer.</summary>
        internal void Prepare()
        {
            foreach (Transform t in Subject.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = _layer;
        }

        /// <summary>The subject's size; false when nothing of it can be seen.</summary>
        internal bool Measure()
        {
            bool any = false;
            foreach (Renderer r in Subject.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                if (!any) _box = r.bounds; else _box.Encapsulate(r.bounds);
                any = true;
            }
            return any;
        }

        /// <summary>Puts the camera and the light where the settings say.</summary>
        internal void Aim(PhotoSet s)
        {
            Quaternion turn = Quaternion.Euler(s.Pitch, s.Yaw, s.Roll);
            float reach = Mathf.Max(0.05f, _box.extents.magnitude) / Mathf.Tan(s.Fov * 0.5f * Mathf.Deg2Rad) / Mathf.Max(0.05f, s.Zoom);
            _cam.fieldOfView = s.Fov;
            _cam.transform.rotation = turn;
            _cam.transform.position = _box.center - turn * Vector3.forward * reach + turn * new Vector3(s.PanX, s.PanY, 0f) * _box.extents.magnitude;
            _cam.nearClipPlane = Mathf.Max(0.01f, reach * 0.05f);
            _cam.farClipPlane = reach * 4f;
            _light.intensity = s.Light;
            _light.color = Color.Lerp(Color.white, new Color(0.75f, 0.8f, 1f), 1f - s.Ambient);
            _light.transform.rotation = Quaternion.Euler(40f, s.Yaw + s.LightTurn + 30f, 0f);
        }

        internal void Shoot(PhotoSet s, Color bg)
        {
            Aim(s);
            _cam.backgroundColor = bg;
            _cam.Render();
        }

        private Color32[] Read()
        {
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = Rt;
            var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            t.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            RenderTexture.active = was;
            Color32[] px = t.GetPixels32();
            UnityEngine.Object.Destroy(t);
            return px;
        }

        /// <summary>The subject with its own transparency; solid counts the opaque pixels.</summary>
        internal Color32[] Clean(PhotoSet s, out int solid)
        {
            Shoot(s, Color.black);
            Color32[] dark = Read();
            Shoot(s, Color.white);
            Color32[] light = Read();
            solid = 0;
            var px = new Color32[dark.Length];
            for (int i = 0; i < px.Length; i++)
            {
                // On black a pixel is colour × alpha; on white it is that plus (1 − alpha).
                float a = 1f - Mathf.Clamp01((light[i].g - dark[i].g) / 255f);
                if (a > 0.5f) solid++;
                float k = a > 0.004f ? 1f / a : 0f;
                px[i] = new Color32((byte)Mathf.Min(255f, dark[i].r * k), (byte)Mathf.Min(255f, dark[i].g * k), (byte)Mathf.Min(255f, dark[i].b * k), (byte)(a * 255f));
            }
            return px;
        }

        public void Dispose()
        {
            if (_cam != null) _cam.targetTexture = null;
            if (Rt != null) { Rt.Release(); UnityEngine.Object.Destroy(Rt); }
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }
    }
}
