// Stand-in for Valheim's CraftingStation (no engine here): a workbench with a level, range and the list of all stations.
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// GetLevel counts StationExtension components among the station's children, unlike the game, where
/// extensions are separate pieces counted when placed in range of the station.
/// </summary>
public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public float m_useDistance = 2f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public Transform m_roofCheckPoint;
    public bool m_showBasicRecipies;
    public bool m_canRepair = true;
    public int m_useAnimation;
    public GameObject m_areaMarker;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_craftItemDoneFailEffects = new EffectList();
    float m_useTimer = 10f;
    void Awake() { m_allStations.Add(this); }
    void OnDestroy() { m_allStations.Remove(this); }
    void Update() { m_useTimer += Time.deltaTime; }
    public int GetLevel(bool checkExtensions = true) => 1 + (checkExtensions ? GetComponentsInChildren<StationExtension>().Length : 0);
    public void PokeInUse() { m_useTimer = 0f; }
    public bool IsInUse() => m_useTimer < 1f;
    public string GetHoverText() { return Localization.instance.Localize(m_name); }
    public string GetHoverName() => m_name;
    // Using a station makes it the player's station and opens the crafting screen (the bag) at it.
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat) return false;
        if (user is Player p && p == Player.m_localPlayer && InventoryGui.instance != null) { p.SetCraftingStation(this); InventoryGui.instance.Show(null); }
        PokeInUse();
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
public class StationExtension : MonoBehaviour { public CraftingStation m_craftingStation; }
