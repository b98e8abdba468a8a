// Stand-in for Valheim's ZDOVars (no engine here): the hashes of the game's common ZDO keys.
public static class ZDOVars
{
    /// <summary>
    /// Only a few of the game's ZDO keys are here; Valheim's ZDOVars declares many more.
    /// </summary>
    public static readonly int s_alert = "alert".GetStableHashCode(), s_beardItem = "BeardItem".GetStableHashCode(), s_bossCount = "bosscount".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode(), s_content = "content".GetStableHashCode(), s_creator = "creator".GetStableHashCode();
    public static readonly int s_emote = "emote".GetStableHashCode(), s_emoteID = "emoteID".GetStableHashCode(), s_emoteOneshot = "emote_oneshot".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode(), s_hairColor = "HairColor".GetStableHashCode(), s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode(), s_helmetItem = "HelmetItem".GetStableHashCode(), s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode(), s_items = "items".GetStableHashCode(), s_leftBackItem = "LeftBackItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode(), s_legItem = "LegItem".GetStableHashCode(), s_level = "level".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode(), s_modelIndex = "ModelIndex".GetStableHashCode(), s_noBeard = "NoBeard".GetStableHashCode();
    public static readonly int s_noHair = "NoHair".GetStableHashCode(), s_owner = "owner".GetStableHashCode(), s_picked = "picked".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode(), s_playerName = "playerName".GetStableHashCode(), s_ownerName = "ownerName".GetStableHashCode(), s_quality = "quality".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode(), s_rightBackItem = "RightBackItem".GetStableHashCode(), s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode(), s_scaleScalarHash = "scaleScalar".GetStableHashCode(), s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode(), s_spawnAmount = "spawnamount".GetStableHashCode(), s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode(), s_tameLastFeeding = "TameLastFeeding".GetStableHashCode(), s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_type = "type".GetStableHashCode(), s_utilityItem = "UtilityItem".GetStableHashCode(), s_variant = "variant".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode(), s_plantTime = "plantTime".GetStableHashCode(), s_tag = "tag".GetStableHashCode(), s_text = "text".GetStableHashCode(), s_TCData = "TCData".GetStableHashCode();
}
