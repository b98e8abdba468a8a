// Stand-in for Valheim's GlobalKeys (no engine here): the named world settings kept as global keys.
public enum GlobalKeys { PlayerDamage, EnemyDamage, EventRate, ResourceRate, PlayerEvents, activeBosses, IronWatch, Observant, NoMap, NoPortals, NoBuildCost, DeathSkillsReset, DeathDeleteItems, DeathKeepEquip, TeleportAll, Preset, NonServerOption }
