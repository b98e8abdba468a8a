// Stand-in for Unity's Light, ReflectionProbe and RenderSettings (no engine here): the values are kept, nothing is lit.
using UnityEngine.Rendering;
namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; }
        public Texture customBakedTexture { get; set; }
        public int importance { get; set; } = 1;
        public float intensity { get; set; } = 1f;
        public Vector3 size { get; set; } = new Vector3(10, 10, 10);
    }


    /// <summary>
    /// Unity reads these settings from the active scene's lighting settings, but here they are
    /// plain statics that start at the values below and keep whatever is last set.
    /// </summary>
    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
    }
}
