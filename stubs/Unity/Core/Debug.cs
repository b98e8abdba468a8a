// Stand-in for Unity's Debug (no engine here): logs print to stdout as "[log] ..."; drawing is a no-op.
using System;
namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        public static bool isDebugBuild => true;
        static void Print(string kind, object message) => System.Console.WriteLine("[log] " + kind + (message is Object o && !(message is null) ? o.ToString() : message?.ToString() ?? "Null"));
        public static void Log(object message) => Print("", message);
        public static void Log(object message, Object context) => Print("", message);
        public static void LogWarning(object message) => Print("Warning: ", message);
        public static void LogWarning(object message, Object context) => Print("Warning: ", message);
        public static void LogError(object message) => Print("Error: ", message);
        public static void LogError(object message, Object context) => Print("Error: ", message);
        public static void LogException(Exception exception) => Print("Exception: ", exception);
        public static void LogException(Exception exception, Object context) => Print("Exception: ", exception);
        public static void LogFormat(string format, params object[] args) => Print("", string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Print("Warning: ", string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Print("Error: ", string.Format(format, args));
        public static void Assert(bool condition) { if (!condition) Print("Assert: ", "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Print("Assert: ", message); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
    }
}
