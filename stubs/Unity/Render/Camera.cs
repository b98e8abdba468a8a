// Stand-in for Unity's Camera (no engine here): view settings kept, projection maths real, Render draws nothing.
using System.Linq;
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        /// <summary>
        /// When no enabled camera is tagged MainCamera, this falls back to any other camera, even
        /// an untagged or disabled one, and gives null only when there is no camera at all; Unity
        /// gives null whenever no enabled camera is tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().OrderBy(c => c.CompareTag("MainCamera") && c.enabled ? 0 : 1).FirstOrDefault();
        public static Camera current { get; private set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public CameraType cameraType { get; set; } = CameraType.Game;
        int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>
        /// Read-only in this stub; Unity also lets aspect be set.
        /// </summary>
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
        public void Render() { current = this; onPreCull?.Invoke(this); onPreRender?.Invoke(this); onPostRender?.Invoke(this); current = null; }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float hy = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * p.z, hx = hy * aspect;
            return new Vector3(hx == 0 ? 0.5f : 0.5f + 0.5f * p.x / hx, hy == 0 ? 0.5f : 0.5f + 0.5f * p.y / hy, p.z);
        }
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float hy = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), hx = hy * aspect;
            return new Ray(transform.position, transform.rotation * new Vector3((pos.x - 0.5f) * 2f * hx, (pos.y - 0.5f) * 2f * hy, 1f));
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { var v = WorldToViewportPoint(position); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
    }
}
