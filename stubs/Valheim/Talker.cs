// Stand-in for Valheim's Talker (no engine here): the player's voice in chat (say, shout, ping).
using UnityEngine;

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
    public void Say(Type type, string text) { System.Console.WriteLine("[chat] " + (GetComponent<Player>() is Player p ? p.GetPlayerName() : name) + ": " + text); }
}
