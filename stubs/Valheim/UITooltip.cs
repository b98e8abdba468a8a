// Stand-in for Valheim's UITooltip (no engine here): the topic and text a hovered element shows (printed as a shown text).
using UnityEngine;
using UnityEngine.EventSystems;

public class UITooltip : MonoBehaviour, IPointerEnterHandler
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default(Vector2)) { m_topic = topic; m_text = text; m_anchor = anchor; m_fixedPosition = fixedPosition; }
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (m_topic.Length + m_text.Length > 0) System.Console.WriteLine("[screen] tooltip: " + Localization.instance.Localize(m_topic) + "\n" + Localization.instance.Localize(m_text));
    }
}
