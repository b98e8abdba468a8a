// Stand-in for Unity's UnityEngine.Rendering enums and types (no engine here): values only.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox, Custom }
    /// <summary>
    /// Has no members and holds no coefficients, unlike Unity's struct, which stores the lighting
    /// coefficients.
    /// </summary>
    public struct SphericalHarmonicsL2 { }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }
}
