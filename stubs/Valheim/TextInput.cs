// Stand-in for Valheim's TextInput (no engine here): the text entry window, open or not; Enter gives its field's text to the asker.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    public TMPro.TMP_InputField m_inputField;
    void Awake()
    {
        instance = this;
        var field = new GameObject("InputField", typeof(RectTransform));
        field.transform.SetParent(transform, false);
        m_inputField = field.AddComponent<TMPro.TMP_InputField>();
        field.SetActive(false);
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
    public TextReceiver m_queuedSign; public string m_topic = ""; public int m_charLimit;
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign; m_topic = topic; m_charLimit = charLimit; m_visible = true;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign != null ? sign.GetText() : "";
        m_inputField.gameObject.SetActive(true);
        m_inputField.ActivateInputField();
    }
    public void Hide() { m_visible = false; m_inputField.gameObject.SetActive(false); }
    void Update()
    {
        if (!m_visible) return;
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) { m_queuedSign?.SetText(m_inputField.text); Hide(); }
        else if (Input.GetKeyDown(KeyCode.Escape)) Hide();
    }
}
