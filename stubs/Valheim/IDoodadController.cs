// Stand-in for Valheim's IDoodadController (no engine here): something a player controls while attached, such as a saddle.
public interface IDoodadController
{
    void OnUseStop(Player player);
    bool IsValid();
    UnityEngine.Component GetControlledComponent();
}
