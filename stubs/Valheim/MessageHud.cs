// Stand-in for Valheim's MessageHud (no engine here): centre messages print "[centre] ...", top-left ones "[corner] ...".
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;

    void Awake()
    {
        instance = this;
        m_messageText = Text("TopLeftMessage");
        m_messageCenterText = Text("CenterMessage");
    }

    void OnDestroy() { if (instance == this) instance = null; }

    TMP_Text Text(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        return go.AddComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// icon, silent and queue are ignored, so each message replaces the last one at once, while the
    /// game queues messages and shows the icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool silent = false, bool queue = false)
    {
        string shown = Localization.instance.Localize(text ?? "") + (amount > 1 ? " x" + amount : "");
        if (type == MessageType.Center) { m_messageCenterText.text = shown; System.Console.WriteLine("[centre] " + shown); }
        else { m_messageText.text = shown; System.Console.WriteLine("[corner] " + shown); }
    }
}
