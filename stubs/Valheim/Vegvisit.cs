// Stand-in for Valheim's Vegvisit (no engine here): a runestone naming the places of its kind; reading it tells the reader where they lie.
using System.Collections.Generic;
using UnityEngine;

public class Vegvisit : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable] public class VegvisitEntry { public string m_locationName = ""; public string m_pinName = "Pin"; }
    public string m_name = "$piece_vegvisir";
    public List<VegvisitEntry> m_locations = new List<VegvisitEntry>();
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player p)) return false;
        foreach (VegvisitEntry e in m_locations) p.Message(MessageHud.MessageType.Center, "$msg_vegvisit " + e.m_pinName);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
