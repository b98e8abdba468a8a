// Stand-in for Valheim's TextViewer (no engine here): the rune/intro text window, printed "[centre] topic: text" when shown.
using UnityEngine;

public class TextViewer : MonoBehaviour
{
    public enum Style { Rune, Intro, Raven }
    public static TextViewer instance;
    public string m_topic = "", m_text = "";
    public float m_autoHideSeconds = 10f;
    bool m_visible;
    float m_hideAt = -1f;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool IsVisible() { return m_visible; }
    public void Hide() { m_visible = false; }
    void Update() { if (m_visible && m_hideAt >= 0f && Time.time >= m_hideAt) Hide(); }

    public void ShowText(Style style, string topic, string text, bool autoHide)
    {
        m_topic = Localization.instance.Localize(topic ?? "");
        m_text = Localization.instance.Localize(text ?? "");
        m_visible = true;
        m_hideAt = autoHide ? Time.time + m_autoHideSeconds : -1f;
        System.Console.WriteLine("[centre] " + (m_topic.Length > 0 ? m_topic + ": " : "") + m_text);
    }
}
