// Stand-in for Valheim's Sadle (no engine here): the saddle on a tamed creature and who rides it.
using UnityEngine;

public class Sadle : MonoBehaviour, IDoodadController, Interactable, Hoverable
{
    public Transform m_attachPoint;
    private Character m_character;
    private Player m_user;

    private void Awake() { m_character = GetComponentInParent<Character>(); }
    public Character GetCharacter() { return m_character; }
    public bool HaveValidUser() { return m_user != null && !m_user.IsDead(); }
    /// <summary>
    /// Any player who is not already riding can mount here, with no reach check and no network
    /// request for control. Valheim's Sadle also checks that the player is within use distance.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || HaveValidUser() || !(character is Player p)) return false;
        m_user = p;
        p.StartDoodadControl(this);
        p.AttachStart(m_attachPoint != null ? m_attachPoint : transform, null, false, false, false, "attach_lox", Vector3.up, null);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public string GetHoverText() { return HaveValidUser() ? "" : "[E] $hud_ride"; }
    public string GetHoverName() { return m_character != null ? m_character.GetHoverName() : ""; }
    public void OnUseStop(Player player) { if (m_user == player) m_user = null; }
    public bool IsValid() { return this != null; }
    public Component GetControlledComponent() { return m_character; }
}
