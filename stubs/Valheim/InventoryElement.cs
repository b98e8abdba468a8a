// Stand-in for Valheim's InventoryElement (no engine here): one slot of an inventory grid, with its icon and amount texts.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public Image m_icon;
    public TMP_Text m_amount;
    public UITooltip m_tooltip;
    public bool m_used;
}
