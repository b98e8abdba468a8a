// Stand-in for Valheim's HotkeyBar (no engine here): the hotbar panel object, placed on the hud.
using UnityEngine;

public class HotkeyBar : MonoBehaviour
{
}
