// Stand-in for Unity's Application, SystemInfo, Screen and Cursor (no engine here): fixed console values, the system's graphics device; data folders under the game folder.
using System;
using System.IO;
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public static class Application
    {
        static string Dir(string n) { var p = Path.Combine(BepInEx.Paths.GameRootPath, n); Directory.CreateDirectory(p); return p; }
        public static string persistentDataPath => Dir("persistent");
        public static string dataPath => Dir("data");
        public static void OpenURL(string url) => System.Console.WriteLine("[log] OpenURL " + url);
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Logged(string m, LogType type) => logMessageReceived?.Invoke(m, "", type);
    }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
        // A player's machine draws with its system's device; Null only in a process started without graphics (-nographics).
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType =>
            Array.IndexOf(Environment.GetCommandLineArgs(), "-nographics") >= 0 ? UnityEngine.Rendering.GraphicsDeviceType.Null
            : OperatingSystem.IsWindows() ? UnityEngine.Rendering.GraphicsDeviceType.Direct3D11
            : OperatingSystem.IsMacOS() ? UnityEngine.Rendering.GraphicsDeviceType.Metal : UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
