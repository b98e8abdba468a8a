/*
 * Builds and drives an off-screen preview of the raven turning on a perch for PerchTurnPanel. Open
 * creates a rig on demand, far above the world, on a layer taken from RavenFx.FreeLayer: a pole, a
 * seat point, a disabled camera that renders into a 480-pixel RenderTexture, and two lights
 * limited to that layer. Render, called by the panel on Repaint, opens the rig, spawns the bird if
 * needed, keeps its preview turn running, places the orbit camera from Yaw, Pitch and Zoom, and
 * draws one frame. The panel writes the public statics; Again forces a new bird and Close tears
 * everything down.
 */
using System;
using System.IO;
using UnityEngine;


namespace WeldaVex
{
    // Сцена для картинки розвороту: жердина, ворон, камера й світло
    internal static class PerchTurnStage
    {
        /// <summary>
        /// Side of the square render texture, in pixels.
        /// </summary>
        const int Size = 480;
        /// <summary>
        /// Stays -1 until Open obtains a free layer.
        /// </summary>
        static int _layer = -1;
        static GameObject _stage;
        static GameObject _seat;
        static GameObject _bird;
        static Camera _cam;
        static RenderTexture _rt;
        static Light _key;
        static Light _fill;
        static PerchLife _life;
        /// <summary>
        /// Time.time at which the next looped turn may start while playing. 0 means no pause is
        /// scheduled.
        /// </summary>
        static float _again;

        // Звідки дивимось: трохи збоку й згори
        internal static float Yaw = 140f;
        internal static float Pitch = 12f;
        internal static float Zoom = 1f;
        internal static bool Left;
        internal static bool MuninShown;
        internal static bool Playing;
        // Поза лап: -1 — без пози (як у грі), 0+ — поза цієї жердини
        internal static int PoseFrom = -1;
        /// <summary>
        /// Text the panel shows in place of the picture when there is no texture.
        /// </summary>
        internal static string Problem = "";

        /// <summary>
        /// Null until Open succeeds.
        /// </summary>
        internal static RenderTexture Texture { get { return _rt; } }


        /// <summary>
        /// Returns true at once if the rig exists. Otherwise any leftover texture is released and
        /// destroyed first, so a new one never sits alongside an old one.
        /// </summary>
        static bool Open()
        {

            if (_stage != null)
            {
                return true;
            }

            if (_rt != null)
            {
                _rt.Release();
                UnityEngine.Object.Destroy(_rt);
                _rt = null;
            }

            _layer = RavenFx.FreeLayer();
            // Without a free layer the rig is not built, and Texture stays null.
            if (_layer < 0)
            {
                Problem = "Немає вільного шару для картинки.";
                return false;
            }

            _stage = new GameObject("RavenWatch_TurnStage");
            _stage.transform.position = new Vector3(0f, 9500f, 0f);

            // Жердина: циліндр без колайдера, покладений боком
            GameObject pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The primitive's collider is removed at once, so the pole takes no part in physics.
            UnityEngine.Object.DestroyImmediate(pole.GetComponent<Collider>());
            pole.transform.SetParent(_stage.transform, false);
            // Unity's cylinder stands along Y with height 2 and diameter 1. Turning it 90° about Z
            // lays it along X, and this scale makes it 0.9 long and 0.035 thick.
            pole.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            pole.transform.localScale = new Vector3(0.035f, 0.45f, 0.035f);
            pole.GetComponent<MeshRenderer>().sharedMaterial = WsCatalog.Mark;
            MaterialPropertyBlock poleMp = new MaterialPropertyBlock();
            // The property block tints only this renderer and leaves the shared material's colour
            // unchanged.
            poleMp.SetColor("_Color", new Color(0.36f, 0.26f, 0.18f, 1f));
            pole.GetComponent<MeshRenderer>().SetPropertyBlock(poleMp);
            pole.layer = _layer;

            _seat = new GameObject("Seat");
            _seat.transform.SetParent(_stage.transform, false);
            // Point the bird is created under, set slightly above the pole's axis.
            _seat.transform.localPosition = new Vector3(0f, 0.035f, 0f);

            GameObject co = new GameObject("Cam");
            _cam = co.AddComponent<Camera>();
            _cam.transform.SetParent(_stage.transform, false);
            _cam.cullingMask = 1 << _layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.17f, 0.19f, 0.22f, 1f);
            _cam.fieldOfView = 30f;
            _cam.nearClipPlane = 0.01f;
            _cam.farClipPlane = 50f;
            // Disabled so the camera draws only through the explicit Render call. Its culling mask
            // limits it to the rig's layer.
            _cam.enabled = false;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = false;

            _key = Lamp(1.15f, Quaternion.Euler(45f, 150f, 0f));
            _fill = Lamp(0.55f, Quaternion.Euler(25f, -40f, 0f));

            // Uses a 24-bit depth buffer with 2x antialiasing.
            _rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            _rt.antiAliasing = 2;
            _rt.Create();
            _cam.targetTexture = _rt;

            Problem = "";
            return true;
        }


        /// <summary>
        /// Creates a directional light parented to the rig, limited to its layer, with no shadows.
        /// It is left disabled, and Render switches it on only around its own draw.
        /// </summary>
        static Light Lamp(float power, Quaternion turn)
        {

            GameObject g = new GameObject("Lamp");
            g.transform.SetParent(_stage.transform, false);
            Light l = g.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = power;
            l.cullingMask = 1 << _layer;
            l.shadows = LightShadows.None;
            l.transform.rotation = turn;
            l.enabled = false;
            return l;
        }


        // Програти розворот з початку
        internal static void Restart()
        {

            // Restarts the preview turn if a bird exists and clears any pending pause, so a
            // running loop does not wait out an old delay.
            if (_life != null)
            {
                _life.StartPreview(Left);
            }
            _again = 0f;
        }


        // Прибрати ворона, щоб він з'явився наново
        internal static void Again()
        {

            // DestroyImmediate removes the bird at once, so a Render in the same frame builds the
            // replacement without the old one present.
            if (_bird != null)
            {
                UnityEngine.Object.DestroyImmediate(_bird);
            }
            _bird = null;
            _life = null;
        }


        static void Bird()
        {

            if (_bird != null)
            {
                return;
            }

            float[] from = null;
            float[] to = null;
            // Pose arrays are taken only for a valid index; otherwise both stay null.
            if (PoseFrom >= 0 && PoseFrom < Perches.Defs.Count)
            {
                from = Perches.Defs[PoseFrom].Pose;
                to = Perches.Defs[PoseFrom].Stand;
            }
            // The size uses level 7, matching the Level given to PerchLife below.
            _bird = Perches.Sitter(_seat.transform, MuninShown, Shoulder.Scale * Shoulder.SizeFor(7), _layer, from, to);
            // If no bird can be made, _bird stays null, so every later Render tries again.
            if (_bird == null)
            {
                Problem = "Ворона ще нема: увійди у світ.";
                return;
            }

            _life = _bird.AddComponent<PerchLife>();
            _life.Munin = MuninShown;
            _life.Level = 7;
            _life.Stage = true;

            // Поза лап слухається того ж розвороту, що й тіло
            PerchPose pp = _bird.GetComponent<PerchPose>();
            if (pp != null)
            {
                pp.Life = _life;
                _life.Pose = pp;
            }

            _again = 0f;
        }


        internal static void Render()
        {

            if (!Open())
            {
                return;
            }

            Bird();
            if (_life != null)
            {
                // When paused, the preview restarts whenever it is not turning. When playing, the
                // first check after a turn ends schedules a 0.8 s pause, and the next check after
                // that starts the turn again. For example, a turn that ends at 10.0 s sets _again
                // to 10.8, and the first render at or after 10.8 starts the next turn and resets
                // _again to 0.
                if (!Playing)
                {
                    if (!_life.Turning)
                    {
                        _life.StartPreview(Left);
                    }
                }
                else if (!_life.Turning && Time.time >= _again)
                {
                    if (_again <= 0f)
                    {
                        _again = Time.time + 0.8f;
                    }
                    else
                    {
                        _life.StartPreview(Left);
                        _again = 0f;
                    }
                }
            }

            Quaternion turn = Quaternion.Euler(Pitch, Yaw, 0f);
            // The camera orbits a point 0.18 above the rig origin at a distance of 1.5 / Zoom: 1.5
            // at Zoom 1 and 0.75 at Zoom 2.
            Vector3 look = _stage.transform.position + Vector3.up * 0.18f;
            _cam.transform.position = look - turn * Vector3.forward * (1.5f / Zoom);
            _cam.transform.rotation = turn;
            _key.enabled = true;
            _fill.enabled = true;
            // finally switches the lamps off even if rendering throws.
            try
            {
                _cam.Render();
            }
            finally
            {
                _key.enabled = false;
                _fill.enabled = false;
            }
        }


        internal static void Close()
        {

            // Destroying the root also removes the objects parented to it, including the pole,
            // seat, camera and lamps. Clearing the fields makes the next Open build a new rig.
            if (_stage != null)
            {
                UnityEngine.Object.Destroy(_stage);
            }
            _stage = null;
            _seat = null;
            _bird = null;
            _life = null;
            _cam = null;
            if (_rt != null)
            {
                _rt.Release();
                UnityEngine.Object.Destroy(_rt);
                _rt = null;
            }
        }
    }
}
