// Stand-in for Valheim's settings screens (Valheim.SettingsGui, no engine here): the mod imports this namespace; nothing in it is called.
namespace Valheim.SettingsGui
{
    public abstract class SettingsBase : UnityEngine.MonoBehaviour { }
}
