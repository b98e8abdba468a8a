// Stand-in for BepInEx's Paths (no BepInEx here): the game root is the current directory, BepInEx's folders under ./BepInEx.
using System.IO;
namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath => Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}
