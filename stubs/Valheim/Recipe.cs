// Stand-in for Valheim's Recipe (no engine here): what an item costs and where it is made.
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_requireOnlyOneIngredient;
    public float m_qualityResultAmountMultiplier = 1f;
    public bool m_enabled = true;
    public int m_minStationLevel = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
