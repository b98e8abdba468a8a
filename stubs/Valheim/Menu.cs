// Stand-in for Valheim's Menu (no engine here): the Esc game menu, open or not.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
}
