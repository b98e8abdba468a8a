// Stand-in for Valheim's Player (no engine here): the local player, names and ids, inventory, food, stamina, skills, messages; motion only held.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration, m_time;
    }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
        public bool CanEatAgain() { return m_time < m_item.m_shared.m_foodBurnTime / 2f; }
    }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public float m_maxInteractDistance = 5f, m_perfectBlockStaminaDrain;
    public float m_maxStamina = 100f, m_staminaRegen = 5f, m_baseHP = 25f, m_autoPickupRange = 2f, m_maxCarryWeight = 300f;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public EffectList m_eatEffects = new EffectList();
    public GameObject m_tombstone;

    protected List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    protected List<Food> m_foods = new List<Food>();
    protected HashSet<string> m_knownRecipes = new HashSet<string>(), m_knownMaterial = new HashSet<string>(), m_shownTutorials = new HashSet<string>(), m_uniques = new HashSet<string>();
    protected HashSet<string> m_knownBiome = new HashSet<string>();
    protected Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    protected List<Recipe> m_knownRecipesList = new List<Recipe>();
    protected Skills m_skills;
    protected float m_stamina = 100f, m_eitr, m_maxEitr, m_foodUpdateTimer, m_attackDrawTime, m_guardianPowerCooldown;
    protected bool m_crouchToggled, m_sleeping, m_placementStatusValid, m_inShelter, m_noPlacementCost;
    protected string m_emoteState = "";
    protected GameObject m_placementGhost;
    protected PlacementStatus m_placementStatus;
    protected StatusEffect m_guardianSE;
    protected string m_guardianPower = "";
    protected long m_playerID;
    protected string m_playerName = "";
    protected PlayerController m_controller;
    protected Transform m_attachPoint;
    protected IDoodadController m_doodad;
    protected CraftingStation m_craftingStation;
    protected GameObject m_hovering;
    protected int m_modelIndex;
    protected Vector3 m_detachOffset;
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_controller = GetComponent<PlayerController>();
        ZDO z = m_nview != null ? m_nview.GetZDO() : null;
        if (z != null) m_playerID = z.GetLong(ZDOVars.s_playerID, m_playerID);   // another machine's player, made from his ZDO
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }
    protected virtual void Update()
    {
        if (m_nview != null && m_nview.GetZDO() != null && !m_nview.IsOwner()) return;   // another machine's player: his own client runs him
        float dt = Time.deltaTime;
        UpdateFood(dt, false);
        UpdateEnvStatusEffects(dt);
        if (this == m_localPlayer) AddKnownBiome(GetCurrentBiome());   // the land he stands in becomes known
        UpdateActionQueue(dt);
        if (m_stamina < GetMaxStamina()) m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + m_staminaRegen * dt);
        AutoPickup(dt);
        if (this == m_localPlayer && ZInput.GetButtonDown("Use") && m_hovering != null) Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
    }

    public static List<Player> GetAllPlayers() { return s_players; }
    public static Player GetPlayer(long playerID) { foreach (Player p in s_players) if (p.GetPlayerID() == playerID) return p; return null; }
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null; float bestD = maxRange;
        foreach (Player p in s_players) { float d = Vector3.Distance(p.transform.position, point); if (d < bestD) { bestD = d; best = p; } }
        return best;
    }
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) { foreach (Player p in s_players) if (Vector3.Distance(p.transform.position, point) < range) players.Add(p); }

    public void SetLocalPlayer() { m_localPlayer = this; }
    public void AddStat(PlayerStatType stat, float amount = 1f) { if (this == m_localPlayer && Game.instance != null && Game.instance.GetPlayerProfile() != null) Game.instance.GetPlayerProfile().IncrementStat(stat, amount); }
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; }
    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { ZDO z = m_nview != null ? m_nview.GetZDO() : null; return z != null ? z.GetString(ZDOVars.s_playerName, m_playerName) : m_playerName; }
    public override string GetHoverName() { return m_playerName; }
    public override bool IsPlayer() { return true; }
    public Skills GetSkills() { return m_skills; }
    public float GetSkillLevel(Skills.SkillType skill) { return m_skills.GetSkillLevel(skill); }
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_skills.RaiseSkill(skill, value); }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (MessageHud.instance != null) { MessageHud.instance.ShowMessage(type, msg, amount, icon); return; }
        System.Console.WriteLine((type == MessageHud.MessageType.Center ? "[centre] " : "[corner] ") + msg);
    }

    public float GetStamina() { return m_stamina; }
    public virtual float GetMaxStamina() { return m_maxStamina; }
    public void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina()); }
    public void AddEitr(float v) { m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr); }

    public List<Food> GetFoods() { return m_foods; }
    /// <summary>
    /// showMessages is ignored here; Valheim's Player shows a message telling why the food can't be
    /// eaten.
    /// </summary>
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food f in m_foods) if (f.m_item.m_shared.m_name == item.m_shared.m_name && !f.CanEatAgain()) return false;
        return m_foods.Count < 3 || m_foods.Exists(f => f.CanEatAgain());
    }
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        m_foods.RemoveAll(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (m_foods.Count >= 3) m_foods.RemoveAt(0);
        m_foods.Add(new Food { m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina, m_eitr = item.m_shared.m_foodEitr });
        m_eatEffects.Create(transform.position, Quaternion.identity);
        AddStat(PlayerStatType.FoodEaten);
        return true;
    }
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP; stamina = m_maxStamina; eitr = 0f;
        foreach (Food f in m_foods) { hp += f.m_health; stamina += f.m_stamina; eitr += f.m_eitr; }
    }
    /// <summary>
    /// Each food here keeps its full health, stamina and eitr until it runs out; in Valheim its
    /// values fall as its time runs down.
    /// </summary>
    protected void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        float step = m_foodUpdateTimer; m_foodUpdateTimer = 0f;
        foreach (Food f in m_foods) f.m_time -= step;
        m_foods.RemoveAll(f => f.m_time <= 0f);
        GetTotalFoodValue(out float hp, out float _, out float eitr);
        SetMaxHealth(hp);
        m_maxEitr = eitr;
    }
    protected override void SetupMaxHealth() { GetTotalFoodValue(out float hp, out float _, out float _); SetMaxHealth(hp); }
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f) { if (!EatFood(item)) return false; inventory.RemoveOneItem(item); return true; }
        return base.ConsumeItem(inventory, item, checkWorldLevel);
    }

    /// <summary>
    /// A fixed value in this stub; Valheim's Player adds carry weight from status effects such as a
    /// worn belt.
    /// </summary>
    public float GetMaxCarryWeight() { return m_maxCarryWeight; }
    public bool IsEncumbered() { return m_inventory.GetTotalWeight() > GetMaxCarryWeight(); }
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item);
        return true;
    }
    protected void EquipInventoryItems() { foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) EquipItem(item, false); }
    protected void QueueEquipAction(ItemDrop.ItemData item) { m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Equip, m_item = item }); }
    protected void QueueUnequipAction(ItemDrop.ItemData item) { m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Unequip, m_item = item }); }
    protected void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData a = m_actionQueue[0];
        a.m_time += dt;
        if (a.m_time < a.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (a.m_type == MinorActionData.ActionType.Equip) EquipItem(a.m_item); else if (a.m_type == MinorActionData.ActionType.Unequip) UnequipItem(a.m_item);
    }
    protected void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt) { m_attackDrawTime += dt; }
    /// <summary>
    /// Items in range are picked up at once here; Valheim's Player first pulls them toward itself.
    /// </summary>
    protected void AutoPickup(float dt)
    {
        if (this != m_localPlayer) return;   // each client's own player picks up
        foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
        {
            if (drop == null || !drop.m_autoPickup || Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange) continue;
            if (m_inventory.CanAddItem(drop.m_itemData)) Pickup(drop.gameObject, true, true);
        }
    }
    /// <summary>
    /// Rested is granted at once when sheltered and warm; Valheim's Player first makes the player
    /// rest there for a while.
    /// </summary>
    protected void UpdateEnvStatusEffects(float dt)
    {
        m_inShelter = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.PlayerBase) != null;
        bool warm = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 1f) != null;
        if (m_inShelter && warm && !m_seman.HaveStatusEffect(SEMan.s_statusEffectRested)) m_seman.AddStatusEffect(SEMan.s_statusEffectRested, true);
        if (warm != m_seman.HaveStatusEffect("CampFire")) { if (!warm) m_seman.RemoveStatusEffect("CampFire".GetStableHashCode()); else { var fire = ScriptableObject.CreateInstance<StatusEffect>(); fire.name = "CampFire"; m_seman.AddStatusEffect(fire); } }   // the fire's warmth
    }
    public bool InShelter() { return m_inShelter; }
    public void SetSleeping(bool sleep) { m_sleeping = sleep; }
    public bool IsSleeping() { return m_sleeping; }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        m_run = run;
        m_blocking = blockHold;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        SetCrouch(m_crouchToggled);
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
        if (jump) Jump();
        if (dodge) Dodge(movedir);
    }
    protected bool TakeInput() { return m_controller == null || m_controller.enabled; }
    protected void UpdateEyeRotation() { m_lookYaw = Quaternion.Euler(0f, m_lookYaw.eulerAngles.y, 0f); }
    /// <summary>
    /// Adds speed at once in this stub; Valheim's Player queues a dodge roll that costs stamina.
    /// </summary>
    public void Dodge(Vector3 dodgeDir) { m_currentVel += dodgeDir * 5f; }
    public void StopEmote() { m_emoteState = ""; }
    public void StartEmote(string emote, bool oneshot = true)
    {
        m_emoteState = emote; var z = m_nview?.GetZDO(); if (z == null) return;
        z.Set(ZDOVars.s_emote, emote); z.Set(ZDOVars.s_emoteOneshot, oneshot); z.Set(ZDOVars.s_emoteID, z.GetInt(ZDOVars.s_emoteID) + 1);
    }
    public override bool InEmote() { return m_emoteState.Length > 0; }
    public override bool InMinorAction() { return m_actionQueue.Count > 0; }
    public bool IsSitting() { return m_emoteState == "sit" || IsAttached() && !m_sleeping; }
    public bool InBed() { return m_sleeping && IsAttached(); }
    public bool IsRiding() { return m_doodad is Sadle; }
    /// <summary>
    /// Always false in this stub; Valheim's Player reports true while a teleport is under way.
    /// </summary>
    public bool IsTeleporting() { return false; }
    public bool InCutscene() { return false; }
    public int GetPlayerModel() { return m_modelIndex; }
    public void SetPlayerModel(int index) { m_modelIndex = index; }
    public GameObject GetHoverObject() { return m_hovering; }
    public void SetHoverObject(GameObject go) { m_hovering = go; }
    public Heightmap.Biome GetCurrentBiome() { return Heightmap.FindBiome(transform.position); }
    public Ship GetControlledShip() { return m_doodad != null ? m_doodad.GetControlledComponent() as Ship : null; }
    public IDoodadController GetDoodadController() { return m_doodad; }
    public void StartDoodadControl(IDoodadController shipControl) { m_doodad = shipControl; }
    public void StopDoodadControl() { if (m_doodad != null) m_doodad.OnUseStop(this); m_doodad = null; }
    public CraftingStation GetCurrentCraftingStation() { return m_craftingStation; }
    public void SetCraftingStation(CraftingStation station) { m_craftingStation = station; }
    public int GetBaseValue() { return EffectArea.GetBaseValue(transform.position, 20f); }
    public string GetGuardianPowerName() { return m_guardianPower; }
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) { Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon()); }
    public bool AlwaysRotateCamera() { return InPlaceMode(); }
    public bool InPlaceMode() { return m_placementGhost != null; }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        if (attachPoint != null) transform.position = attachPoint.position;
        if (hideWeapons) HideHandItems();
    }
    public void AttachStop() { if (m_attachPoint == null) return; StopDoodadControl(); transform.position = m_attachPoint.position + m_detachOffset; m_attachPoint = null; }
    public override bool IsAttached() { return m_attachPoint != null; }
    /// <summary>
    /// Moves the player at once and always returns true; Valheim's Player starts a teleport that
    /// waits for the target area to load and refuses while one is running.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return false;
        Interactable it = go.GetComponentInParent<Interactable>();
        return it != null && it.Interact(this, hold, alt);
    }

    public void AddKnownItem(ItemDrop.ItemData item) { m_knownMaterial.Add(item.m_shared.m_name); }
    public bool IsRecipeKnown(string name) { return m_knownRecipes.Contains(name); }
    protected void AddKnownPiece(Piece piece) { m_knownRecipes.Add(piece.m_name); }
    public void AddKnownText(string label, string text) { m_knownTexts[label] = text; }
    public bool HaveSeenTutorial(string name) { return m_shownTutorials.Contains(name); }
    public void SetSeenTutorial(string name) { m_shownTutorials.Add(name); }
    public void AddUniqueKey(string name) { m_uniques.Add(name); }
    public bool HaveUniqueKey(string name) { return m_uniques.Contains(name); }
    public void AddKnownBiome(Heightmap.Biome biome) { m_knownBiome.Add(biome.ToString()); }
    protected void UpdateKnownRecipesList()
    {
        m_knownRecipesList.Clear();
        if (ObjectDB.instance == null) return;
        foreach (Recipe r in ObjectDB.instance.m_recipes) if (r.m_item != null && m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name)) m_knownRecipesList.Add(r);
    }

    /// <summary>
    /// Ignores mode, the crafting station and whether the piece is known, and counts each resource
    /// at m_amount; Valheim's Player checks those as well.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }
    protected bool CheckCanRemovePiece(Piece piece) { return piece != null && piece.m_canBeRemoved; }
    /// <summary>
    /// Status is only Valid or NoRayHits here; Valheim's Player tests the ghost's position against
    /// many placement rules.
    /// </summary>
    protected void UpdatePlacementGhost(bool flashGuardStone) { m_placementStatus = m_placementGhost != null ? PlacementStatus.Valid : PlacementStatus.NoRayHits; }
    protected void SetPlacementGhostValid(bool valid) { m_placementStatusValid = valid; }
    /// <summary>
    /// Always hits a fixed point two units ahead; Valheim's Player casts a ray from the camera.
    /// </summary>
    protected bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = transform.position + transform.forward * 2f; normal = Vector3.up; piece = null; heightmap = null; waterSurface = null;
        return true;
    }
    protected bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheated = false)
    {
        cheated |= m_noPlacementCost;
        Object.Instantiate(piece.gameObject, pos, rot).GetComponent<Piece>().SetCreator(GetPlayerID());
        AddStat(PlayerStatType.Builds);
        if (!cheated) foreach (Piece.Requirement req in piece.m_resources) if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        return true;
    }

    public void SetGuardianPower(string name) { m_guardianPower = name; m_guardianSE = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(name.GetStableHashCode()) : null; }
    public bool StartGuardianPower() { return m_guardianSE != null && m_guardianPowerCooldown <= 0f && ActivateGuardianPower(); }
    protected bool ActivateGuardianPower()
    {
        if (m_guardianSE == null) return false;
        // Applies to every player, however far away; Valheim's Player gives the power only to
        // players within range.
        foreach (Player p in s_players) p.GetSEMan().AddStatusEffect(m_guardianSE.NameHash(), true);
        // Nothing in this stub lowers m_guardianPowerCooldown, so a power with a cooldown works
        // only once; Valheim's Player counts it down over time.
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    public virtual void OnSpawned(bool spawnValkyrie) { m_localPlayer = this; }
    protected override void OnDeath()
    {
        PlayerProfile profile = this == m_localPlayer && Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null) { profile.IncrementStat(PlayerStatType.Deaths); profile.SetDeathPoint(transform.position); }
        CreateTombStone();
        m_skills.OnDeath();
        m_foods.Clear();
        m_dead = true;
    }
    protected void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || m_tombstone == null) return;
        UnequipAllItems();
        GameObject go = Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        go.GetComponent<Container>().GetInventory().MoveAll(m_inventory);
        go.GetComponent<TombStone>().Setup(m_playerName, m_playerID);
    }
    /// <summary>
    /// Writes only the name, health and custom data; Valheim's Player saves far more, such as known
    /// recipes, foods and skills.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_playerName);
        pkg.Write(GetHealth());
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }
    public void Load(ZPackage pkg)
    {
        m_playerName = pkg.ReadString();
        float health = pkg.ReadSingle();
        if (health > 0f) SetHealth(health);
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        EquipInventoryItems();
    }
}
