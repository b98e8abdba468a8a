// Stand-in for BepInEx's PluginInfo (no BepInEx here): a loaded plug-in's metadata, instance and file.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }
}
