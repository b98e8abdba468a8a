// Stand-in for Valheim's TextInput (no engine here): the text entry window, open or not.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
}
