// Stand-in for BepInEx's Paths (no BepInEx here): the game root is the current directory (a joined client's: his own game folder), BepInEx's folders under ./BepInEx.
using System.IO;
namespace BepInEx
{
    public static class Paths
    {
        public static string x_root;   // stand-in only: set for a joined player's client
        public static string GameRootPath => x_root ?? Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}
