// Stand-in for Unity's Application, SystemInfo, Screen and Cursor (no engine here): fixed console values; data folders under the current directory.
using System;
using System.IO;
namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum SystemLanguage { English = 10, Russian = 30, Ukrainian = 37, Unknown = 42 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum DeviceType { Unknown, Handheld, Console, Desktop }

    public static class Application
    {
        static string Dir(string n) { var p = Path.Combine(Directory.GetCurrentDirectory(), n); Directory.CreateDirectory(p); return p; }
        public static string persistentDataPath => Dir("persistent");
        public static string dataPath => Dir("data");
        public static string streamingAssetsPath => Dir("data/StreamingAssets");
        public static string temporaryCachePath => Dir("cache");
        public static string version => "0.0.0";
        public static string unityVersion => "2022.3.0f1";
        public static string productName => "Valheim";
        public static string companyName => "";
        public static string identifier => "";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.Ukrainian;
        public static void Quit() { }
        public static void Quit(int exitCode) { }
        public static void OpenURL(string url) => System.Console.WriteLine("[log] OpenURL " + url);
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived { add { } remove { } }
        public static event LogCallback logMessageReceivedThreaded { add { } remove { } }
        public static event Action quitting { add { } remove { } }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier => "host-device";
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "PC";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => "CPU";
        public static int systemMemorySize => 24576;
        public static int graphicsMemorySize => 0;
        public static string graphicsDeviceName => "Null";
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType => UnityEngine.Rendering.GraphicsDeviceType.Null;
    }

    public struct Resolution { public int width, height; public int refreshRate; public override string ToString() => width + " x " + height; }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
