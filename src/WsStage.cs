/*
 * Draws the workshop's model into a 512×512 render texture on a hidden stage far off the map,
 * whose objects all sit on one otherwise unused layer seen only by the stage's own camera and
 * lamps. Open builds the stage and must succeed before Render does anything. Render then rebuilds
 * the raven copy when needed, syncs the WsView with the model, places the camera on an orbit from
 * Yaw, Pitch, Center, Radius and Zoom, and draws once by hand. Frame recomputes Center and Radius
 * from what is on stage, and Close tears everything down so the next Open starts fresh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeldaVex
{
    /// <summary>
    /// The workshop's picture: the model being made (a WsView) on its own stage far above the map, on a
    /// free layer, with its own camera, lamps and texture; a raven beside it (sat on the first seat of a
    /// perch, or wearing a gear piece on its bone) and a floor grid of 25 cm cells with the model's front.
    /// </summary>
    internal static class WsStage
    {
        const int Size = 512;
        const float Fov = 30f;
        static readonly Vector3 At = new Vector3(-200f, 9300f, 0f);
        static readonly Color Back = new Color(0.18f, 0.19f, 0.22f, 1f);

        internal static WsView View;
        /// <summary>
        /// Set by a failed Open, emptied by a successful one.
        /// </summary>
        internal static string Problem = "";
        /// <summary>
        /// Yaw and Pitch in degrees; Radius comes from Frame; Zoom divides the camera distance.
        /// </summary>
        internal static float Yaw = 180f, Pitch = 15f, Zoom = 1f, Radius = 1f;
        /// <summary>
        /// Relative to the stage's position, not world space.
        /// </summary>
        internal static Vector3 Center = new Vector3(0f, 0.5f, 0f);
        internal static bool Spin, ShowRaven = true, ShowGrid = true, GearMunin;

        static GameObject _stage, _raven, _grid;
        static Transform _root;
        static Camera _cam;
        static RenderTexture _rt;
        /// <summary>
        /// -1 until Open finds a free layer.
        /// </summary>
        static int _layer = -1;
        /// <summary>
        /// The use, slot and bird of the current raven copy; null forces a rebuild on the next
        /// Render.
        /// </summary>
        static string _ravenKey;
        static readonly List<Light> _lamps = new List<Light>();

        internal static bool Ready { get { return _stage != null && _cam != null && View != null; } }
        internal static Texture Texture { get { return _rt; } }

        internal static bool Open()
        {
            // A second Open while ready is a no-op.
            if (Ready) return true;
            _layer = RavenFx.FreeLayer();
            if (_layer < 0) { Problem = "Немає вільного шару для картинки."; return false; }
            Problem = "";
            _stage = new GameObject("RavenWatch_WorkshopStage");
            // Survives scene loads until Close destroys it.
            Object.DontDestroyOnLoad(_stage);
            _stage.transform.position = At;
            _root = new GameObject("model").transform;
            _root.SetParent(_stage.transform, false);
            View = new WsView(_root, _layer, true);
            _cam = new GameObject("cam").AddComponent<Camera>();
            _cam.transform.SetParent(_stage.transform, false);
            // Kept disabled so it draws only when Render calls it.
            _cam.enabled = false;
            // Sees only the stage's layer, so the world never shows in the picture.
            _cam.cullingMask = 1 << _layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = Back;
            _cam.fieldOfView = Fov;
            _cam.nearClipPlane = 0.02f;
            _cam.farClipPlane = 200f;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;
            // 24-bit depth, no HDR or MSAA, matching the camera settings above.
            _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            _rt.Create();
            _cam.targetTexture = _rt;
            _lamps.Clear();
            Lamp(1.1f, Color.white, Quaternion.Euler(40f, 150f, 0f));
            Lamp(0.6f, new Color(0.8f, 0.85f, 1f), Quaternion.Euler(20f, -40f, 0f));
            Lamp(0.4f, Color.white, Quaternion.Euler(-30f, 0f, 0f));
            // Any raven copy from an earlier stage is gone, so Bird must make one.
            _ravenKey = null;
            return true;
        }

        /// <summary>
        /// A directional lamp that lights only the stage's layer, created switched off.
        /// </summary>
        static void Lamp(float power, Color c, Quaternion turn)
        {
            Light l = new GameObject("lamp").AddComponent<Light>();
            l.transform.SetParent(_stage.transform, false);
            l.transform.rotation = turn;
            l.type = LightType.Directional;
            l.intensity = power;
            l.color = c;
            l.cullingMask = 1 << _layer;
            l.shadows = LightShadows.None;
            l.enabled = false;
            _lamps.Add(l);
        }

        /// <summary>
        /// Destroying the stage also removes its children: camera, lamps, model root, raven and
        /// grid.
        /// </summary>
        internal static void Close()
        {
            if (View != null) View.Clear();
            View = null;
            if (_stage != null) Object.Destroy(_stage);
            // The render texture is no child of the stage, so it is released and destroyed on its
            // own.
            if (_rt != null) { _rt.Release(); Object.Destroy(_rt); }
            _stage = _raven = _grid = null;
            _root = null; _cam = null; _rt = null;
            _ravenKey = null;
        }

        // The raven is made again on the next picture (the use, slot or bird changed).
        internal static void RavenAgain() { _ravenKey = null; }

        // The camera on the whole model (and the raven with it): its middle, a radius that holds it.
        internal static void Frame()
        {
            // Without a stage the default framing is used.
            if (_stage == null || View == null) { Center = new Vector3(0f, 0.5f, 0f); Radius = 1f; return; }
            Bounds? all = View.BoundsAll();
            // Raven renderers, particles excepted, widen the model's bounds; with no model bounds
            // the first renderer starts them.
            if (_raven != null && _raven.activeSelf)
                foreach (Renderer r in _raven.GetComponentsInChildren<Renderer>())
                    if (!(r is ParticleSystemRenderer)) { Bounds b = all ?? r.bounds; b.Encapsulate(r.bounds); all = b; }
            Center = all != null ? all.Value.center - _stage.transform.position : new Vector3(0f, 0.5f, 0f);
            // Example: extents (0.3, 0.4, 0) have magnitude 0.5, giving Radius 0.575; the clamp
            // keeps it within 0.3..30.
            Radius = all != null ? Mathf.Clamp(all.Value.extents.magnitude * 1.15f, 0.3f, 30f) : 1f;
            Zoom = 1f;
        }

        internal static Ray RayAt(Vector2 viewport)
        {
            // Before Open the fallback ray starts at the stage point.
            return _cam != null ? _cam.ViewportPointToRay(new Vector3(viewport.x, viewport.y, 0f)) : new Ray(At, Vector3.forward);
        }

        internal static void Render(WsModel m, int sel)
        {
            if (!Ready || m == null) return;
            bool gear = m.Use == "gear";
            Bird(m, gear);
            // A gear piece's point 0 is the raven's bone: the model rides on it.
            Transform bone = gear && _raven != null ? RavenGear.Bone(_raven, RavenGear.BoneName(RavenGear.SlotOf(m), false)) : null;
            // Reparented only on change; local poses are kept, so the model's coordinates become
            // bone-relative for gear.
            if (_root.parent != (bone ?? _stage.transform)) _root.SetParent(bone ?? _stage.transform, false);
            View.Sync(m);
            Grid();
            // Unscaled time keeps the turn going while the game's time scale is zero.
            if (Spin) Yaw += Time.unscaledDeltaTime * 20f;
            Quaternion rot = Quaternion.Euler(Pitch, Yaw, 0f);
            Vector3 target = _stage.transform.position + Center;
            // Distance is Radius over tan(15°): Radius 1 puts the camera about 3.73 from the
            // target, 1.87 at Zoom 2; Zoom below 0.05 counts as 0.05.
            _cam.transform.position = target - rot * Vector3.forward * (Radius / Mathf.Tan(Fov * 0.5f * Mathf.Deg2Rad)) / Mathf.Max(0.05f, Zoom);
            _cam.transform.rotation = rot;
            // Lamps are on only for this one draw; finally turns them off even if rendering
            // throws.
            foreach (Light l in _lamps) if (l != null) l.enabled = true;
            try { _cam.Render(); }
            finally { foreach (Light l in _lamps) if (l != null) l.enabled = false; }
        }

        // The raven copy: made when the use, slot or bird changes; sat on the first seat of a perch with
        // the model's legs (Stand while that is being edited), stood beside anything else.
        static void Bird(WsModel m, bool gear)
        {
            // A change of use, slot or bird gives a new key and a new raven copy.
            string key = m.Use + "|" + RavenGear.SlotOf(m) + "|" + GearMunin;
            if (key != _ravenKey)
            {
                _ravenKey = key;
                // The model root may ride on the old raven's bone, so it is moved back first or
                // destroying the raven would take it along.
                if (_raven != null) { _root.SetParent(_stage.transform, false); Object.Destroy(_raven); }
                _raven = null;
                Raven src = Shoulder.Template(GearMunin);
                if (src != null && src.m_visual != null)
                {
                    _raven = Object.Instantiate(src.m_visual, _stage.transform, false);
                    AppearMute.Quiet(_raven);
                    _raven.SetActive(true);
                    // Turned half round about the vertical axis.
                    _raven.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    // Colliders go, so the copy has none.
                    foreach (Collider c in _raven.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
                    // Every child moves to the stage layer so only the stage camera sees it.
                    foreach (Transform t in _raven.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = _layer;
                    foreach (Renderer r in _raven.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = ShadowCastingMode.Off;
                    _raven.AddComponent<PerchPose>().Init(null);
                }
            }
            if (_raven == null) return;
            // For gear the raven always shows, since the model rides on its bone.
            _raven.SetActive(ShowRaven || gear);
            WsPart seat = m.Parts.Find(q => q.Src == WsFiles.Seat);
            PerchPose pose = _raven.GetComponent<PerchPose>();
            // The pose comes from the seat's model, Stand while that is being edited; without a
            // seat the pose component is off.
            if (pose != null) { pose.Pose = seat != null ? (Workshop.EditStand ? m.Stand : m.Pose) : null; pose.enabled = seat != null; }
            // Gear sits at the stage origin, a perch raven on its seat, anything else beside the
            // model.
            Vector3 at = gear ? Vector3.zero : seat != null ? seat.Pos : new Vector3(Side(), 0f, 0f);
            _raven.transform.localPosition = at;
        }

        // Beside the model: past its right edge on the floor.
        static float Side()
        {
            Bounds? b = View != null ? View.BoundsAll() : null;
            // Example: a model whose right edge is 0.8 past the stage's x puts the raven at 1.1;
            // with no bounds 0.5.
            return b != null ? b.Value.max.x - _stage.transform.position.x + 0.3f : 0.5f;
        }

        static void Grid()
        {
            // Built once and only shown or hidden afterwards.
            if (_grid == null)
            {
                _grid = new GameObject("grid");
                _grid.transform.SetParent(_stage.transform, false);
                for (int i = -8; i <= 8; i++)
                {
                    // Seventeen lines each way, 25 cm apart from -2 m to 2 m, each 4 m long.
                    Bar(new Vector3(i * 0.25f, 0f, 0f), new Vector3(0.006f, 0.002f, 4f), new Color(0.45f, 0.45f, 0.45f));
                    Bar(new Vector3(0f, 0f, i * 0.25f), new Vector3(4f, 0.002f, 0.006f), new Color(0.45f, 0.45f, 0.45f));
                }
                // A blue bar from the centre to 0.5 m along +z marks the model's front.
                Bar(new Vector3(0f, 0.002f, 0.25f), new Vector3(0.02f, 0.003f, 0.5f), new Color(0.2f, 0.45f, 1f));
            }
            _grid.SetActive(ShowGrid);
        }

        static void Bar(Vector3 at, Vector3 size, Color c)
        {
            GameObject q = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Removed at once rather than at frame end, so the cube never collides.
            Object.DestroyImmediate(q.GetComponent<Collider>());
            q.transform.SetParent(_grid.transform, false);
            q.transform.localPosition = at;
            q.transform.localScale = size;
            q.layer = _layer;
            MeshRenderer r = q.GetComponent<MeshRenderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            MaterialPropertyBlock b = new MaterialPropertyBlock();
            // A property block colours this cube without giving it a material of its own.
            b.SetColor("_Color", c);
            r.SetPropertyBlock(b);
        }
    }
}
