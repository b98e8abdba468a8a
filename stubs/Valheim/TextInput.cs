// Stand-in for Valheim's TextInput (no engine here): the text entry window, open or not: a focused field that Enter writes to its receiver (Escape: closes unwritten).
using TMPro;
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    TMP_InputField m_inputField;
    void Awake()
    {
        instance = this;
        var go = new GameObject("InputField", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        go.SetActive(false);
        m_inputField = go.AddComponent<TMP_InputField>();
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
    public TextReceiver m_queuedSign; public string m_topic = ""; public int m_charLimit;
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign; m_topic = topic; m_charLimit = charLimit; m_visible = true;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_inputField.gameObject.SetActive(true);
        m_inputField.ActivateInputField();
    }
    void Update()
    {
        if (!m_visible) return;
        if (Input.GetKeyDown(KeyCode.Return) && m_queuedSign != null) m_queuedSign.SetText(m_inputField.text);
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Escape)) { m_visible = false; m_queuedSign = null; m_inputField.gameObject.SetActive(false); }
    }
}
