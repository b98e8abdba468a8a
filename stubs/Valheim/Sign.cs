// Stand-in for Valheim's Sign (no engine here): a board with text kept in its ZDO.
using UnityEngine;
public class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public string m_name = "Sign";
    public string m_defaultText = "";
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetText() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;
    public void SetText(string text) { m_nview?.GetZDO()?.Set(ZDOVars.s_text, text); }
    public string GetHoverText() => "\"" + GetText() + "\"";
    public string GetHoverName() => m_name;
    // E on the board opens the text entry window to write on it.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || TextInput.instance == null) return false;
        TextInput.instance.RequestText(this, "$piece_sign_input", 50);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
