// Stand-in for Valheim's PlayerStatType and PlayerStats (no engine here): the kinds of counted player deeds and their tallies.
using System.Collections.Generic;

public enum PlayerStatType
{
    Deaths = 0, CraftsOrUpgrades = 1, Builds = 2, Jumps = 3, Cheats = 4, EnemyHits = 5, EnemyKills = 6, PlayerHits = 7, PlayerKills = 8, ItemsPickedUp = 9, PortalsUsed = 10,
    DistanceTraveled = 15, DistanceWalk = 16, DistanceRun = 17, DistanceSail = 18, DistanceAir = 19, TimeInBase = 20, Sleep = 21, Tree = 22, Logs = 23, Mines = 24,
    BossKills = 25, CreatureTamed = 26, FoodEaten = 27, DoorsOpened = 28, ArrowsShot = 29, FishLost = 30, Fish = 31, PickedItems = 32, PickedHerbs = 33, BeesHarvested = 34, SapHarvested = 35,
    PlantedTurnip = 36, PlantedSeeds = 37, PlantedSaplings = 38, LongestDaysStreak = 39, BerriesEatenFromBush = 40, UpgradesFromStation = 41, TombstonesOpenedOwn = 42, BuildPlaced = 43,
    DeathByEnemyHit = 50, DeathByFall = 51, DeathByDrowning = 52, DeathByBurning = 53, DeathByFreezing = 54, DeathByPoisoned = 55, DeathByWater = 56, DeathByTree = 57,
    DeathByCinderFire = 58, DeathByAshlandsOcean = 59, DeathByAshlandsLava = 60,
}

public class PlayerStats
{
    public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };
    public float this[PlayerStatType type]
    {
        get { m_stats.TryGetValue(type, out float v); return v; }
        set { m_stats[type] = value; }
    }
}
