// Stand-in for Valheim's RuneStone (no engine here): a stone that shows a lore text when read.
using System.Collections.Generic;
using UnityEngine;
public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable] public class RandomRuneText { public string m_topic = ""; public string m_label = ""; public string m_text = ""; }
    public string m_name = "$piece_rune";
    public string m_topic = "";
    public string m_label = "";
    public string m_text = "";
    public List<RandomRuneText> m_randomTexts = new List<RandomRuneText>();
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// Shows the text as a centre message and always takes the first random text, where the game
    /// opens its text viewer on a randomly chosen entry.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) { if (hold) return false; if (character is Player p) p.Message(MessageHud.MessageType.Center, m_text.Length > 0 ? m_text : m_randomTexts.Count > 0 ? m_randomTexts[0].m_text : m_name); return true; }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
