// Stand-in for BepInEx's logging (no BepInEx here): a log source prints each line to stdout with its level.
using System;
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Write(string level, object data) { System.Console.WriteLine("[" + level + "] " + SourceName + ": " + data); }
        public void LogInfo(object data) { Write("info", data); }
        public void LogWarning(object data) { Write("warn", data); }
        public void LogError(object data) { Write("error", data); }
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
