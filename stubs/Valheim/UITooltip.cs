// Stand-in for Valheim's UITooltip (no engine here): the topic and text a hovered element shows.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default(Vector2)) { m_topic = topic; m_text = text; m_anchor = anchor; m_fixedPosition = fixedPosition; }
}
