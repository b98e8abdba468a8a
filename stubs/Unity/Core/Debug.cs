// Stand-in for Unity's Debug (no engine here): logs print to stdout as "[log] ..."; drawing is a no-op.
using System;
namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        static void Print(string kind, object message, LogType type = LogType.Log) { string m = message is Object o && !(message is null) ? o.ToString() : message?.ToString() ?? "Null"; System.Console.WriteLine("[log] " + kind + m); Application.Logged(m, type); }
        public static void Log(object message) => Print("", message);
        public static void LogWarning(object message) => Print("Warning: ", message, LogType.Warning);
        public static void LogError(object message) => Print("Error: ", message, LogType.Error);
        public static void LogException(Exception exception) => Print("Exception: ", exception, LogType.Exception);
    }
}
