// Stand-in for Valheim's TextInput (no engine here): the text entry window, open or not.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
    public TextReceiver m_queuedSign; public string m_topic = ""; public int m_charLimit;
    public void RequestText(TextReceiver sign, string topic, int charLimit) { m_queuedSign = sign; m_topic = topic; m_charLimit = charLimit; m_visible = true; }
}
