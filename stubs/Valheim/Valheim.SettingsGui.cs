// Stand-in for Valheim's Valheim.SettingsGui namespace (no engine here): the settings screens; the mod only imports the namespace.
namespace Valheim.SettingsGui
{
    internal static class SettingsGuiNamespace { }
}
