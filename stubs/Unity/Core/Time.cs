// Stand-in for Unity's Time (no engine here): clocks advanced by HostLoop.Frame.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime => deltaTime;
        public static float realtimeSinceStartup { get; internal set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static float timeSinceLevelLoad => time;
        public static float fixedTime { get; internal set; }
        public static float fixedUnscaledTime => fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }
        public static int captureFramerate { get; set; }
    }
}
