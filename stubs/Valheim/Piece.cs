// Stand-in for Valheim's Piece (no engine here): a buildable piece, its name, cost, category and creator, and the list of all pieces.
using System;
using System.Collections.Generic;
using UnityEngine;
public class Piece : MonoBehaviour, Hoverable
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }
    [Flags] public enum UsageTagFlags { None = 0, Everything = -1 }
    [Serializable] public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public int m_amountPerLevel = 1; public int m_extraAmountOnlyOneIngredient; public bool m_recover = true; public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel; }
    static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public bool m_canBeRemoved = true;
    public bool m_notOnFloor;
    public int m_comfort;
    public bool m_enabled = true;
    ZNetView m_nview;
    long m_creator;
    void Awake() { s_allPieces.Add(this); m_nview = GetComponent<ZNetView>(); if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator); }
    void OnDestroy() { s_allPieces.Remove(this); }
    public void SetCreator(long uid, Splatform.PlatformUserID platformUserID = default) { m_creator = uid; if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }
    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0L;
    public string GetHoverText() => Localization.instance.Localize(GetHoverName());
    public string GetHoverName() => m_name;
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) { foreach (var pc in s_allPieces) if (pc != null && Vector3.Distance(p, pc.transform.position) < radius) pieces.Add(pc); }
    public static List<Piece> GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var pc in s_allPieces) if (pc != null && pc.m_comfort > 0 && Vector3.Distance(p, pc.transform.position) < radius) pieces.Add(pc);
        return pieces;
    }
}
