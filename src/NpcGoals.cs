/*
 * Gives settler NPCs one wish at a time and follows it until it comes true or is dropped. Each
 * wish type is a Kind registered in the static constructor. Its delegates pick a goal, test it,
 * describe it and judge built pieces. The active goal is stored through NpcLocker as a
 * "Kind|Arg|Since|Base" string, with separate slots for the next-pick time and the last completion
 * time. Tick throttles itself per actor, picks a new wish when due, and completes or abandons the
 * current one by day counts. Player help arrives as goalbuilt acts, which only record the helper,
 * or goalgiven acts, which finish the goal at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    internal static class NpcGoals
    {
        /// <summary>
        /// Days before a "master" goal is dropped, and also before it makes the NPC pine. Themes
        /// reuses it as the weight of the goal voice theme.
        /// </summary>
        const float MasterDays = 25;
        /// <summary>
        /// How many random spots the "return" kind tries before giving up for this pick.
        /// </summary>
        const int ReturnTries = 3;

        /// <summary>
        /// Locker keys for the stored goal record, the next-pick time and the last completion time,
        /// hashed with the game's stable string hash.
        /// </summary>
        internal static readonly int KGoal = "RavenWatch_npcGoal".GetStableHashCode();
        internal static readonly int KGoalNext = "RavenWatch_npcGoalNext".GetStableHashCode();
        internal static readonly int KGoalDone = "RavenWatch_npcGoalDone".GetStableHashCode();

        /// <summary>
        /// Distances in metres and intervals in seconds. SpotLook and SpotEvery speed up checks
        /// while a player is near a goal with a spot, and CheckEvery is the normal gap between
        /// checks.
        /// </summary>
        internal static float SpotLook = 60, SpotEvery = 5, CheckEvery = 60;
        /// <summary>
        /// Counts of in-game days: the delay before an NPC's first wish, and the random gap after a
        /// wish ends.
        /// </summary>
        internal static float FirstDays = 1, GapMin = 2, GapMax = 4;
        /// <summary>
        /// Day counts for the proud mood after success, the pining threshold, and the default
        /// give-up age.
        /// </summary>
        internal static float ProudDays = 3, LongDays = 6, GiveUpDays = 15;
        /// <summary>
        /// FriendFit is the lowest fit a friend candidate needs, FriendAt is the attitude that
        /// counts as friendship, and FriendWorth is what Toward returns for the wished-for friend.
        /// </summary>
        internal static float FriendFit = 65, FriendAt = 60, FriendWorth = 0.5f;
        /// <summary>
        /// Mood values that Mood returns while proud or while pining.
        /// </summary>
        internal static float Proud = 8, Pining = -3;

        /// <summary>
        /// Registers a kind under its Id, so a second kind with the same Id replaces the first.
        /// </summary>
        static void K(Kind k) => Kinds[k.Id] = k;

        /// <summary>
        /// Linear lookup in Comforts. It returns null for an unknown id, and the callers treat that
        /// case separately.
        /// </summary>
        static Comfort ComfortOf(string id)
        {
            foreach (Comfort c in Comforts) if (c.Id == id) return c;
            return null;
        }

        /// <summary>
        /// Counts pieces of the comfort's type at the actor's home base. It returns -1 when the
        /// base is missing or not ready, so callers can tell "unknown" from "none".
        /// </summary>
        static int Count(NpcActor a, Comfort c)
        {
            NpcBase b = NpcBase.For(NpcRules.Home(a));
            if (b == null || !b.Ready) return -1;
            var list = b.Things(c.T);
            // A null list means the base has no pieces of that type, which counts as zero.
            if (list == null) return 0;
            // Plain comforts count every piece. Trophy comforts count only item stands that hold
            // something.
            if (!c.Trophy) return list.Count;
            int n = 0;
            foreach (Component k in list)
            {
                var stand = k as ItemStand;
                if (stand != null && stand.HaveAttachment()) n++;
            }
            return n;
        }

        /// <summary>
        /// Field initializers run before this body, in text order, so Kinds, Comforts and Keepsakes
        /// already exist even though they are declared further down.
        /// </summary>
        static NpcGoals()
        {
            // Picked only while the actor has no bed reference, and done as soon as one exists.
            // BedGiven can also finish it at once.
            K(new Kind
            {
                Id = "bed",
                Pick = a => NpcLocker.HasRef(a.Zdo, NpcResident.KBed) ? null : new Goal(),
                Done = (a, g) => NpcLocker.HasRef(a.Zdo, NpcResident.KBed),
                What = (a, g) => "",
                Card = (a, g) => Lang.T("мріє про своє ліжко"),
                Yours = true,
            });
            // Picked when the actor's current job is worked and its craft is below 0.95. It is
            // done at 0.99, and the gap between the two thresholds keeps a nearly finished skill
            // from being picked. Both the give-up age and the pining age use MasterDays.
            K(new Kind
            {
                Id = "master",
                Pick = a => a.Worker != null && a.Worker.Works && NpcToil.Craft(a, a.Worker.JobId) < 0.95f
                    ? new Goal { Arg = a.Worker.JobId }
                    : null,
                Done = (a, g) => NpcToil.Craft(a, g.Arg) >= 0.99f,
                What = (a, g) => Jobs.Kept(g.Arg),
                Card = (a, g) => Lang.F("хоче стати майстром: {0}", Jobs.Word(g.Arg)),
                GiveUp = MasterDays, Long = MasterDays,
            });
            // Wishes for a base comfort, either one the base lacks or one more of a comfort marked
            // More.
            K(new Kind
            {
                Id = "comfort",
                Pick = a =>
                {
                    var left = new List<Comfort>();
                    foreach (Comfort c in Comforts)
                    {
                        int n = Count(a, c);
                        // If the base cannot be counted, no goal is picked at all rather than
                        // guessing.
                        if (n < 0) return null;
                        // Non-More comforts are offered only while the base has none of them. More
                        // comforts are always offered.
                        if (c.More || n == 0) left.Add(c);
                    }
                    if (left.Count == 0) return null;
                    Comfort one = left[UnityEngine.Random.Range(0, left.Count)];
                    // Base holds the count at pick time for More comforts. For example, 3 chairs
                    // give Base 3, and Done needs 4. For others Base is 0, so the first piece
                    // fulfils the goal. Done also reports success when the stored id no longer
                    // matches any comfort, and reports failure while the base reads -1.
                    return new Goal { Arg = one.Id, Base = one.More ? Count(a, one) : 0 };
                },
                Done = (a, g) => { Comfort c = ComfortOf(g.Arg); int n = c != null ? Count(a, c) : -1; return c == null || n > g.Base; },
                What = (a, g) => { Comfort c = ComfortOf(g.Arg); return c != null ? c.Word : null; },
                Card = (a, g) => { Comfort c = ComfortOf(g.Arg); return Lang.F("хоче на базі: {0}", c != null ? Lang.T(c.Word) : "?"); },
                Deed = (a, g, made, hung) => { Comfort c = ComfortOf(g.Arg); return c != null && c.Trophy == hung && made.GetComponentInChildren(c.T) != null; },
                Yours = true,
            });
            // Wishes to befriend a resident of the same heart who is not yet a friend. The
            // candidate with the highest fit of at least FriendFit wins.
            K(new Kind
            {
                Id = "friend",
                Pick = a =>
                {
                    NpcActor pick = null;
                    // Starting at FriendFit makes it the floor. Each accepted candidate raises the
                    // bar to its own fit, so a later equal fit replaces an earlier one.
                    float fit = FriendFit;
                    foreach (NpcActor b in NpcHeart.Residents(NpcKit.GetRef(a.Zdo, NpcResident.KHeart)))
                    {
                        if (b == null || b == a) continue;
                        float f = NpcAttitude.Fit(a, b);
                        // Residents whose attitude already reaches FriendAt are skipped, because
                        // for them the goal would be done at once.
                        if (f < fit || NpcAttitude.OfPerson(a, b) >= FriendAt) continue;
                        fit = f; pick = b;
                    }
                    return pick != null
                        ? new Goal { Arg = NpcAttitude.PersonKey(pick).ToString(CultureInfo.InvariantCulture) }
                        : null;
                },
                Done = (a, g) =>
                {
                    long key;
                    return long.TryParse(g.Arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out key)
                        && NpcAttitude.Of(a, key) >= FriendAt;
                },
                What = (a, g) => { NpcActor b = Person(g); return b != null ? b.Key : null; },
                Card = (a, g) => { NpcActor b = Person(g); return Lang.F("хоче потоваришувати: {0}", b != null ? b.Name : Lang.T("сусід")); },
            });
            // Wishes for a keepsake item that only a player gift can bring. With Done null, Tick
            // never completes it, and only the goalgive deed does.
            K(new Kind
            {
                Id = "thing",
                Pick = a =>
                {
                    int tier = NpcRequests.Tier();
                    // Starts at an index fixed by the actor's seed and walks down. For example,
                    // with 7 entries and seed%7 = 4 at tier 1, AmberPearl (tier 2) is skipped and
                    // Amber (tier 1) is taken.
                    for (int i = (int)(NpcKit.Seed(a.Zdo) % (uint)Keepsakes.Length); i >= 0; i--)
                    {
                        // Entries above the current request tier are skipped.
                        if (int.Parse(Keepsakes[i][1], CultureInfo.InvariantCulture) > tier) continue;
                        // Items whose prefab is not in ObjectDB are skipped, and so is every entry
                        // when ObjectDB is not loaded.
                        if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(Keepsakes[i][0]) == null) continue;
                        return new Goal { Arg = Keepsakes[i][0] };
                    }
                    return null;
                },
                Done = null,
                What = (a, g) => NpcMemory.Thing(g.Arg, 1),
                Card = (a, g) => Lang.F("шукає річ із минулого: {0}", NpcRequests.Words(g.Arg, 1)),
                Yours = true,
            });
            // Wishes for a private room around the actor's bed. It is picked only when a bed
            // exists and HasRoom fails.
            K(new Kind
            {
                Id = "room",
                Pick = a => BedOf(a) != null && !HasRoom(a, null) ? new Goal() : null,
                Done = (a, g) => HasRoom(a, null),
                What = (a, g) => "",
                Card = (a, g) => Lang.T("мріє про власну кімнату"),
                Deed = (a, g, made, hung) => !hung && Finished(a, made),
                Yours = true,
                DoneTheme = "goal_room_done",
            });
            // Wishes to learn another job the actor is allowed to take.
            K(new Kind
            {
                Id = "learn",
                Pick = a =>
                {
                    string here = a.Worker != null ? a.Worker.JobId : "";
                    var open = new List<string>();
                    var kin = new List<string>();
                    foreach (Job job in Jobs.All)
                    {
                        // The current job and any job NpcWorker.WhyNot rejects are left out.
                        if (job.Id == here || NpcWorker.WhyNot(a, job) != null) continue;
                        open.Add(job.Id);
                        if (NpcBackstory.Knack(a, job.Id) > 0) kin.Add(job.Id);
                    }
                    // Jobs the backstory gives a knack for are preferred. The wider list is used
                    // only when no such job exists.
                    List<string> pool = kin.Count > 0 ? kin : open;
                    // The choice is seed-based, so the same actor with the same options picks the
                    // same job.
                    return pool.Count > 0 ? new Goal { Arg = pool[(int)(NpcKit.Seed(a.Zdo) % (uint)pool.Count)] } : null;
                },
                Done = (a, g) => a.Worker != null && a.Worker.JobId == g.Arg,
                What = (a, g) => Jobs.Kept(g.Arg),
                Card = (a, g) => Lang.F("хоче навчитись іншого: {0}", Jobs.Word(g.Arg)),
                Then = (a, g) => NpcToil.Learned(a, g.Arg),
                Yours = true,
                DoneTheme = "goal_learn_done",
            });
            // Wishes to see a far-off place again, stored as whole-metre coordinates "x_y_z" that
            // SpotOf reads back.
            K(new Kind
            {
                Id = "return",
                Pick = a =>
                {
                    // A spot is sought only when a player is within 200 m. Without one the loop
                    // never runs and no goal is picked.
                    Player p = Player.GetClosestPlayer(a.transform.position, 200);
                    Vector3 home = NpcRules.Home(a), pick;
                    for (int i = 0; p != null && i < ReturnTries; i++)
                    {
                        // Each try asks WorldSpot for a point ReturnMin to ReturnMax away. A
                        // failed try simply uses up one of the ReturnTries tries.
                        if (!WorldSpot.Pick(p, home, ReturnMin, ReturnMax, false, null, out pick, 0)) continue;
                        // Spots in a biome above the request tier are rejected, and so are spots
                        // where the straight line from home crosses water.
                        if (LandTier(pick) > NpcRequests.Tier() || !OverLand(home, pick)) continue;
                        // Coordinates are rounded with the "0" format, so precision finer than a
                        // metre is lost. The '_' separator keeps the value free of the '|' that
                        // the goal record uses.
                        return new Goal { Arg = pick.x.ToString("0", CultureInfo.InvariantCulture) + "_"
                            + pick.y.ToString("0", CultureInfo.InvariantCulture) + "_"
                            + pick.z.ToString("0", CultureInfo.InvariantCulture) };
                    }
                    return null;
                },
                Spot = (a, g) => SpotOf(g),
                Done = (a, g) => { Vector3? at = SpotOf(g); return at != null && Utils.DistanceXZ(a.transform.position, at.Value) <= ReturnNear; },
                By = (a, g) => { Player p = Player.GetClosestPlayer(a.transform.position, ReturnNear * 2); return p != null ? p.GetPlayerID() : 0; },
                What = (a, g) => { Vector3? at = SpotOf(g); return at != null ? LandWord(at.Value) : ""; },
                Card = (a, g) => { Vector3? at = SpotOf(g); return Lang.F("хоче ще раз побачити місце: {0}", at != null ? Lang.T(LandWord(at.Value)) : "?"); },
                Yours = true,
                DoneTheme = "goal_return_done",
            });
        }

        /// <summary>
        /// Sampling step in metres for OverLand.
        /// </summary>
        internal static float LandStep = 15;

        /// <summary>
        /// Checks that the straight path from one point to another stays above water. The check
        /// fails outright when there is no world generator.
        /// </summary>
        static bool OverLand(Vector3 from, Vector3 to)
        {
            if (WorldGenerator.instance == null) return false;
            // Falls back to a water level of 30 when ZoneSystem is absent.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30;
            // For example, 100 m gives n = ceil(100/15) = 7, so 6 interior points are checked
            // about 14.3 m apart. The endpoints themselves are never tested.
            int n = Mathf.CeilToInt(Utils.DistanceXZ(from, to) / LandStep);
            for (int i = 1; i < n; i++)
            {
                Vector3 mid = Vector3.Lerp(from, to, (float)i / n);
                // A 0.5 m margin treats ground barely above the water as water.
                if (WorldGenerator.instance.GetHeight(mid.x, mid.z) < water + 0.5f) return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves the actor's bed reference to a loaded object. It is null when there is no
        /// reference or the object is not found.
        /// </summary>
        static GameObject BedOf(NpcActor a)
        {
            return NpcKit.Find(NpcLocker.Ref(a.Zdo, NpcResident.KBed));
        }

        /// <summary>
        /// RoomDoor is the greatest horizontal distance from the bed to a door, and also the build
        /// range Finished accepts. RoomApart is the least distance to any other resident's bed.
        /// </summary>
        internal static float RoomDoor = 7, RoomApart = 5;

        /// <summary>
        /// A room needs three things: a door within RoomDoor of the bed, a roof above the bed, and
        /// no other resident of the same heart with a bed within RoomApart. doorAlso counts as one
        /// more door, so a candidate door can be tested without it being in the base's list.
        /// </summary>
        static bool HasRoom(NpcActor a, Piece doorAlso)
        {
            GameObject bed = BedOf(a);
            NpcBase b = bed != null ? NpcBase.For(NpcRules.Home(a)) : null;
            var doors = b != null ? b.Round(typeof(Door)) : null;
            // With no bed, no base, or no door list, there is no room.
            if (doors == null) return false;
            Vector3 bp = bed.transform.position;
            bool near = doorAlso != null && Utils.DistanceXZ(doorAlso.transform.position, bp) <= RoomDoor;
            foreach (Component c in doors) if (!near && c != null && Utils.DistanceXZ(c.transform.position, bp) <= RoomDoor) near = true;
            // The roof is probed half a metre above the bed's position.
            if (!near || !NpcToil.Roof(bp + Vector3.up * 0.5f)) return false;
            foreach (NpcActor o in NpcHeart.Residents(NpcKit.GetRef(a.Zdo, NpcResident.KHeart)))
            {
                if (o == null || o == a) continue;
                GameObject ob = BedOf(o);
                if (ob != null && Utils.DistanceXZ(ob.transform.position, bp) <= RoomApart) return false;
            }
            return true;
        }

        internal static float RoofUp = 12;

        /// <summary>
        /// Decides whether a newly placed piece is what completed the room, so its builder can be
        /// credited.
        /// </summary>
        static bool Finished(NpcActor a, Piece made)
        {
            GameObject bed = BedOf(a);
            // Only pieces within RoomDoor of the bed are considered.
            if (bed == null || made == null || Utils.DistanceXZ(bed.transform.position, made.transform.position) > RoomDoor) return false;
            // A door counts only if the room fails without it and passes with it, so a door added
            // to an existing room earns nothing.
            if (made.GetComponent<Door>() != null) return !HasRoom(a, null) && HasRoom(a, made);
            // Any other piece counts only when the room already passes.
            if (!HasRoom(a, null)) return false;
            bool roofed = false;
            Vector3 at = bed.transform.position + Vector3.up * 0.5f;
            // The piece is credited only if every piece hit above the bed on the piece layer
            // within RoofUp (ignoring the bed) is the new piece itself. At least one such hit is
            // needed.
            foreach (RaycastHit hit in Physics.RaycastAll(at, Vector3.up, RoofUp, LayerMask.GetMask("piece")))
            {
                Piece over = hit.collider != null ? hit.collider.GetComponentInParent<Piece>() : null;
                if (over == null || over.gameObject == bed) continue;
                if (over != made) return false;
                roofed = true;
            }
            return roofed;
        }

        /// <summary>
        /// Parses the "x_y_z" argument of a return goal. It returns null when there are fewer than
        /// three parts or a part is not a number.
        /// </summary>
        static Vector3? SpotOf(Goal g)
        {
            string[] w = g.Arg.Split('_');
            float x, y, z;
            if (w.Length < 3 || !float.TryParse(w[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                || !float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return null;
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Maps a biome to a progression tier compared with NpcRequests.Tier().
        /// </summary>
        static int LandTier(Vector3 at)
        {
            Heightmap.Biome b = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.None;
            switch (b)
            {
                case Heightmap.Biome.Meadows: return 0;
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Swamp: return 2;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                // Any other biome, or no world generator, gives 99, so such spots pass only if the
                // request tier reaches 99.
                default: return 99;
            }
        }

        /// <summary>
        /// Gives the translation key for a biome's name. Unknown biomes fall back to a generic "far
        /// land" key.
        /// </summary>
        static string LandWord(Vector3 at)
        {
            Heightmap.Biome b = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.Biome.None;
            switch (b)
            {
                case Heightmap.Biome.Meadows: return Lang.K("луки");
                case Heightmap.Biome.BlackForest: return Lang.K("чорний ліс");
                case Heightmap.Biome.Swamp: return Lang.K("болото");
                case Heightmap.Biome.Plains: return Lang.K("рівнини");
                case Heightmap.Biome.Mountain: return Lang.K("гори");
                case Heightmap.Biome.Mistlands: return Lang.K("туманні землі");
                default: return Lang.K("далекий край");
            }
        }

        /// <summary>
        /// Finds the live actor whose person key matches a friend goal's argument. It returns null
        /// when the key does not parse or no such actor is loaded.
        /// </summary>
        static NpcActor Person(Goal g)
        {
            long key;
            if (!long.TryParse(g.Arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out key)) return null;
            foreach (NpcActor x in NpcActor.Live)
                if (x != null && NpcAttitude.PersonKey(x) == key) return x;
            return null;
        }

        /// <summary>
        /// Reads the stored goal record. An empty slot, a record with fewer than four fields, or an
        /// unregistered kind all give null.
        /// </summary>
        internal static Goal Of(NpcActor a)
        {
            string s = a != null ? NpcLocker.Get(a, KGoal) : null;
            if (string.IsNullOrEmpty(s)) return null;
            string[] p = s.Split('|');
            // Arg is the second field, so a '|' inside an argument would shift the fields.
            if (p.Length < 4 || !Kinds.ContainsKey(p[0])) return null;
            var g = new Goal { Kind = p[0], Arg = p[1] };
            // Since and Base fall back to 0 when they fail to parse.
            long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out g.Since);
            int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out g.Base);
            return g;
        }

        /// <summary>
        /// Writes the goal as "Kind|Arg|Since|Base", or writes an empty string to clear it. Of
        /// treats the empty string as no goal.
        /// </summary>
        static void Write(NpcActor a, Goal g)
        {
            NpcLocker.Set(a, KGoal, g == null ? "" : g.Kind + "|" + g.Arg + "|"
                + g.Since.ToString(CultureInfo.InvariantCulture) + "|" + g.Base.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads a stored number, giving 0 when the slot is missing or does not parse. Tick uses
        /// that 0 to mean the next-pick time has not been set.
        /// </summary>
        static long Long(NpcActor a, int key)
        {
            string s = NpcLocker.Get(a, key);
            long v;
            return s != null && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// Length of an in-game day in seconds, which converts all the day counts above. It falls
        /// back to 1800 when EnvMan is absent.
        /// </summary>
        static float Day { get { return EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800; } }

        /// <summary>
        /// BuiltLook brings the next check forward after a piece is credited. BuiltFor is how many
        /// seconds a recorded builder stays eligible for credit.
        /// </summary>
        internal static float BuiltLook = 35, BuiltFor = 600;
        /// <summary>
        /// The last player credited with a building deed for each actor. Tick reads it when a goal
        /// comes true, and entries are cleared on completion or unload.
        /// </summary>
        static readonly Dictionary<NpcActor, Maker> Makers = new Dictionary<NpcActor, Maker>();

        /// <summary>
        /// Per-actor time before the goal theme may be offered to the voice again.
        /// </summary>
        static readonly Dictionary<NpcActor, float> NextWord = new Dictionary<NpcActor, float>();

        /// <summary>
        /// Per-actor update. It runs at most once per CheckEvery seconds and either schedules the
        /// next wish, starts one, completes the current one, or drops it when it is too old.
        /// </summary>
        internal static void Tick(NpcActor a)
        {
            float at;
            // On first sight the actor is only scheduled, with a random delay of 5 to CheckEvery
            // seconds, so many actors do not all check on the same frame.
            if (!Next.TryGetValue(a, out at)) { Next[a] = Time.time + UnityEngine.Random.Range(5f, CheckEvery); return; }
            if (Time.time < at) return;
            Next[a] = Time.time + CheckEvery;
            // Non-settlers and non-residents are skipped, and so is an actor whose goal slot reads
            // null. The empty string that Write(a, null) leaves does not stop the tick.
            if (a.Def == null || !a.Def.Settler || !NpcResident.Is(a) || NpcLocker.Get(a, KGoal) == null) return;
            long now = (long)NpcRescue.Now;
            Goal g = Of(a);
            if (g == null)
            {
                long when = Long(a, KGoalNext);
                // A next-pick time of 0 means it was never set, so the first wish is scheduled
                // FirstDays from now. With the 1800 s default day, that is 1800 s.
                if (when == 0) NpcLocker.Set(a, KGoalNext, (now + (long)(FirstDays * Day)).ToString(CultureInfo.InvariantCulture));
                else if (now >= when) Choose(a, null);
                return;
            }
            Kind kind = Kinds[g.Kind];
            // While a player is within SpotLook of a goal with a spot, checks run every SpotEvery
            // seconds, so arriving at the place is noticed quickly.
            if (kind.Spot != null && Player.GetClosestPlayer(a.transform.position, SpotLook) != null) Next[a] = Time.time + SpotEvery;
            if (kind.Done != null && kind.Done(a, g))
            {
                long by = kind.By != null ? kind.By(a, g) : 0;
                // The kind's own By wins. Otherwise the recent builder from MadeBy is credited, or
                // nobody when both are 0.
                Came(a, g, by != 0 ? by : MakerOf(a));
                Makers.Remove(a);
                return;
            }
            // The goal is dropped once its age passes the kind's GiveUp days, or GiveUpDays if it
            // has none. For example, 15 × 1800 = 27000 s, while a master goal lasts 25 × 1800 =
            // 45000 s. A dropped goal waits GapMin days before the next pick.
            if (now - g.Since <= (kind.GiveUp > 0 ? kind.GiveUp : GiveUpDays) * Day) return;
            Write(a, null);
            NpcLocker.Set(a, KGoalNext, (now + (long)(GapMin * Day)).ToString(CultureInfo.InvariantCulture));
            Npcs.Log(a.Id + ": its wish «" + g.Kind + "» never came: let go");
        }

        /// <summary>
        /// Drops the per-actor timers and builder credit when an actor unloads. Stored goal data is
        /// untouched.
        /// </summary>
        internal static void Forget(NpcActor a)
        {
            Next.Remove(a);
            Makers.Remove(a);
        }

        /// <summary>
        /// Picks and stores a new goal, limited to one kind when one is named. It returns the
        /// chosen kind id, or null when no kind offered a goal.
        /// </summary>
        static string Choose(NpcActor a, string kind)
        {
            var order = new List<Kind>(Kinds.Values);
            // A Fisher–Yates shuffle gives every kind an equal chance to be asked first.
            for (int i = order.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); Kind t = order[i]; order[i] = order[j]; order[j] = t; }
            var hs = new List<Goal>();
            foreach (Kind k in order)
            {
                if (kind != null && k.Id != kind) continue;
                Goal g = k.Pick(a);
                if (g == null) continue;
                g.Kind = k.Id;
                hs.Add(g);
                // The first kind whose Pick returns a goal wins, so hs holds at most one goal.
                break;
            }
            long now = (long)NpcRescue.Now;
            // When nothing fits, the next try is pushed GapMin days ahead.
            if (hs.Count == 0) { NpcLocker.Set(a, KGoalNext, (now + (long)(GapMin * Day)).ToString(CultureInfo.InvariantCulture)); return null; }
            Goal h = hs[UnityEngine.Random.Range(0, hs.Count)];
            h.Since = now;
            Write(a, h);
            Npcs.Log(a.Id + ": wishes «" + h.Kind + "» " + h.Arg);
            // The new wish is voiced only if a player is within 15 m and the actor's voice is
            // free.
            Player p = Player.GetClosestPlayer(a.transform.position, 15);
            if (p != null && NpcVoice.Free(a))
            {
                string line = NpcPhrases.Compose(a, "goal_" + h.Kind, p, Extra(a, h));
                if (!string.IsNullOrEmpty(line)) a.Say(line, null, NpcActor.Voice.Unasked, false);
            }
            return h.Kind;
        }

        /// <summary>
        /// Completes a goal. It clears the record, stamps the completion time, schedules the next
        /// wish a random GapMin to GapMax days ahead, and then stores the memory, joy, follow-up,
        /// speech and story event. giver is a player id, or 0 for nobody.
        /// </summary>
        static void Came(NpcActor a, Goal g, long giver)
        {
            Write(a, null);
            long now = (long)NpcRescue.Now;
            NpcLocker.Set(a, KGoalDone, now.ToString(CultureInfo.InvariantCulture));
            NpcLocker.Set(a, KGoalNext, (now + (long)(UnityEngine.Random.Range(GapMin, GapMax) * Day)).ToString(CultureInfo.InvariantCulture));
            // What is read from the registry, not from stored state, so it still works after the
            // record is cleared. A null result is stored as an empty string.
            string came = Kinds[g.Kind].What(a, g) ?? "";
            NpcMemory.Remember(a, "goal_done", giver, came);
            NpcFeel.Feel(a, "joy", 120, a.transform.position);
            Kind kind = Kinds[g.Kind];
            if (kind.Then != null) kind.Then(a, g);
            // The kind's DoneTheme phrase is spoken, or the fixed line if the theme yields
            // nothing.
            NpcPhrases.SayOr(a, kind.DoneTheme, a.Form(Lang.T("Збулося! Я й не вірив|вірила.")), Extra(a, g), NpcActor.Voice.Event);
            Npcs.Log(a.Id + ": its wish «" + g.Kind + "» came true" + (giver != 0 ? " (" + giver + ")" : ""));
            StoryBus.Raise("npc_goal_done", a.Id, 0, a.transform.position);
        }

        /// <summary>
        /// Builds the "goal_what" phrase value from the kind's What. The dictionary is empty when
        /// What returns null.
        /// </summary>
        static Dictionary<string, string> Extra(NpcActor a, Goal g)
        {
            string came = Kinds[g.Kind].What(a, g);
            return came != null ? new Dictionary<string, string> { { "goal_what", NpcMemory.Said(came) } } : new Dictionary<string, string>();
        }

        /// <summary>
        /// Mood effect of wishes. Proud for ProudDays after a completion, otherwise Pining once the
        /// current goal is older than its Long days (or LongDays), otherwise 0. Pride takes
        /// precedence over pining.
        /// </summary>
        internal static float Mood(NpcActor a)
        {
            long now = (long)NpcRescue.Now;
            if (Long(a, KGoalDone) > 0 && now - Long(a, KGoalDone) < ProudDays * Day) return Proud;
            Goal g = Of(a);
            if (g == null) return 0;
            Kind kind = Kinds[g.Kind];
            return now - g.Since > (kind.Long > 0 ? kind.Long : LongDays) * Day ? Pining : 0;
        }

        /// <summary>
        /// Called when a player places a piece. It offers the piece to the Deed check of every live
        /// actor whose home is within 50 m.
        /// </summary>
        internal static void Built(Player p, Piece made, bool hung)
        {
            if (p == null || made == null) return;
            foreach (NpcActor a in NpcActor.Live)
            {
                if (a == null || Utils.DistanceXZ(NpcRules.Home(a), made.transform.position) > 50) continue;
                Goal g = Of(a);
                // A matching deed sends "goalbuilt <player id>", which Wire routes to MadeBy. The
                // goal itself still completes only through Done in Tick.
                if (g != null && Kinds[g.Kind].Deed != null && Kinds[g.Kind].Deed(a, g, made, hung))
                    a.Act("goalbuilt " + p.GetPlayerID().ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Handles goalbuilt. It records the player as the actor's builder only if the id parses
        /// and passes NpcActor.SentBy.
        /// </summary>
        static void MadeBy(NpcActor a, string[] w)
        {
            long pid;
            if (w.Length < 2 || !long.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid) || !NpcActor.SentBy(pid)) return;
            // The builder map is simply emptied once it holds more than 64 entries, which keeps it
            // bounded.
            if (Makers.Count > 64) Makers.Clear();
            Makers[a] = new Maker { Player = pid, At = Time.time };
            // The next Tick is pulled to BuiltLook seconds away, so the finished goal is noticed
            // while the credit is still valid.
            Next[a] = Time.time + BuiltLook;
        }

        /// <summary>
        /// Returns the recorded builder only within BuiltFor seconds of the deed, and 0 otherwise.
        /// </summary>
        static long MakerOf(NpcActor a)
        {
            Maker m;
            return Makers.TryGetValue(a, out m) && Time.time - m.At <= BuiltFor ? m.Player : 0;
        }

        /// <summary>
        /// When a player assigns a bed, this finishes a bed goal, or a room goal whose room already
        /// passes, through a goalgiven act.
        /// </summary>
        internal static void BedGiven(NpcActor a, Player p)
        {
            Goal g = p != null ? Of(a) : null;
            if (g != null && (g.Kind == "bed" || (g.Kind == "room" && HasRoom(a, null)))) GivenBy(a, p);
        }

        /// <summary>
        /// When a player assigns the exact job a learn goal names, this finishes that goal through
        /// a goalgiven act.
        /// </summary>
        internal static void JobGiven(NpcActor a, Player p, string job)
        {
            Goal g = p != null ? Of(a) : null;
            if (g != null && g.Kind == "learn" && g.Arg == job) GivenBy(a, p);
        }

        /// <summary>
        /// Sends "goalgiven &lt;player id&gt;", which Wire binds to Given. Given finishes the goal
        /// only for kinds marked Yours.
        /// </summary>
        static void GivenBy(NpcActor a, Player p)
        {
            a.Act("goalgiven " + p.GetPlayerID().ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Attitude bonus toward o. It gives FriendWorth only when o is the person this actor's
        /// friend goal names, and 0 otherwise.
        /// </summary>
        internal static float Toward(NpcActor a, NpcActor o)
        {
            Goal g = Of(a);
            return g != null && g.Kind == "friend" && g.Arg == NpcAttitude.PersonKey(o).ToString(CultureInfo.InvariantCulture) ? FriendWorth : 0;
        }

        internal static string Card(NpcActor a)
        {
            Goal g = Of(a);
            return g != null ? Kinds[g.Kind].Card(a, g) : null;
        }

        /// <summary>
        /// Shows "already N" days of the current goal once at least one full day has passed, and an
        /// empty string otherwise.
        /// </summary>
        internal static string CardSince(NpcActor a)
        {
            Goal g = Of(a);
            int d = g != null ? Mathf.FloorToInt((float)(NpcRescue.Now - g.Since) / Day) : 0;
            return d >= 1 ? Lang.F("уже {0}", Lang.N(d, "")) : "";
        }

        /// <summary>
        /// True when the current goal's kind is one a player can fulfil.
        /// </summary>
        internal static bool ForYou(NpcActor a)
        {
            Goal g = Of(a);
            return g != null && Kinds[g.Kind].Yours;
        }

        /// <summary>
        /// Adds the goal_what phrase value for the current goal, if there is one.
        /// </summary>
        internal static void Values(NpcActor a, Player to, Dictionary<string, string> v)
        {
            Goal g = Of(a);
            string what = g != null ? Kinds[g.Kind].What(a, g) : null;
            if (what != null) v["goal_what"] = NpcMemory.Said(what);
        }

        /// <summary>
        /// Offers "goal_&lt;kind&gt;" as a voice theme at most once per 400–900 s per actor, and
        /// only when the actor has phrases for that theme.
        /// </summary>
        internal static void Themes(NpcActor a, Player p, List<KeyValuePair<string, float>> themes)
        {
            float at;
            if (NextWord.TryGetValue(a, out at) && Time.time < at) return;
            Goal g = Of(a);
            if (g == null || !NpcPhrases.Has(a, "goal_" + g.Kind)) return;
            // The throttle map is emptied once it holds more than 128 entries, which keeps it
            // bounded.
            if (NextWord.Count > 128) NextWord.Clear();
            NextWord[a] = Time.time + UnityEngine.Random.Range(400f, 900f);
            themes.Add(new KeyValuePair<string, float>("goal_" + g.Kind, MasterDays));
        }

        /// <summary>
        /// Keys of goals already paid off by a gift, so one goal cannot be gifted twice.
        /// </summary>
        static readonly HashSet<string> Gave = new HashSet<string>();

        /// <summary>
        /// Key unique to one goal instance: the actor's seed plus the goal's start time.
        /// </summary>
        static string GaveKey(NpcActor a, Goal g) { return NpcKit.Seed(a.Zdo).ToString(CultureInfo.InvariantCulture) + "@" + g.Since.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// True only for a thing goal not yet gifted, when the player carries at least one of the
        /// wanted item, matched by its shared name.
        /// </summary>
        static bool CanGive(Player p, NpcActor a)
        {
            Goal g = Of(a);
            if (p == null || g == null || g.Kind != "thing" || Gave.Contains(GaveKey(a, g))) return false;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(g.Arg) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return item != null && p.GetInventory().CountItems(item.m_itemData.m_shared.m_name) > 0;
        }

        /// <summary>
        /// Registers the story conditions, talk words and talk deeds that let dialogue show or
        /// fulfil goals.
        /// </summary>
        internal static void Register()
        {
            StoryCond.Register("hasgoal", new StoryCond.Kind
            {
                Usage = "hasgoal   (людина, з якою говориш, має свою мету)",
                Test = (p, w) => Of(NpcTalk.Him) != null,
            });
            StoryCond.Register("goalitem", new StoryCond.Kind
            {
                Usage = "goalitem   (у тебе є річ, якої вона шукає)",
                Test = (p, w) => CanGive(p, NpcTalk.Him),
            });
            NpcTalk.Words["{goal}"] = (a, p) =>
            {
                Goal g = Of(a);
                if (g == null) return a.Form(Lang.T("Та ні про що особливо."));
                return NpcPhrases.Compose(a, "goal_" + g.Kind, p, Extra(a, g)) ?? Kinds[g.Kind].Card(a, g);
            };
            // Returns the reply the last goalgive deed left in the shared _thanks field.
            NpcTalk.Words["{goal_thanks}"] = (a, p) => _thanks;
            NpcTalk.Deeds["goalshow"] = (a, p, w) =>
            {
                Goal g = Of(a);
                // Only kinds with a Spot show a place on the map.
                Vector3? at = g != null && Kinds[g.Kind].Spot != null ? Kinds[g.Kind].Spot(a, g) : null;
                if (at != null) NpcMenu.ShowPlace(at.Value, null, a.Form(Kinds[g.Kind].Card(a, g)));
            };
            // Gift deed. It takes one wanted item, pays coins and sets the thanks reply. If the
            // gift is not possible, the reply stays "not here".
            NpcTalk.Deeds["goalgive"] = (a, p, w) =>
            {
                _thanks = a.Form(Lang.T("Ой… а де ж воно? Нема."));
                if (!CanGive(p, a)) return;
                Goal g = Of(a);
                ItemDrop item = ObjectDB.instance.GetItemPrefab(g.Arg).GetComponent<ItemDrop>();
                // The gift set is simply emptied past 200 entries, which keeps it bounded.
                if (Gave.Count > 200) Gave.Clear();
                Gave.Add(GaveKey(a, g));
                p.GetInventory().RemoveItem(item.m_itemData.m_shared.m_name, 1);
                // Pay is the item worth times ThingPay, with at least ThingLeast. For example,
                // worth 4 gives 12, raised to 15, while worth 10 gives 30.
                int bonus = Mathf.Max(Mathf.RoundToInt(ThingLeast), Mathf.RoundToInt(NpcRequests.WorthOf(g.Arg) * ThingPay));
                Errands.Give(p, ObjectDB.instance.GetItemPrefab("Coins"), bonus);
                _thanks = (NpcPhrases.Compose(a, "goal_done", p, Extra(a, g)) ?? a.Form(Lang.T("Збулося! Я й не вірив|вірила."))) + " "
                    + Lang.F("Тримай: {0}.", NpcRequests.Words("Coins", bonus));
                // The goalgiven act then completes the goal through Given, crediting this player.
                GivenBy(a, p);
            };
        }

        /// <summary>
        /// Thanks line shared by all actors, written by the goalgive deed and read by
        /// {goal_thanks}.
        /// </summary>
        static string _thanks = "";

        /// <summary>
        /// Handles goalgiven. It finishes the current goal for the sending player if the kind is
        /// Yours and the id parses and passes SentBy. ForYou already ensures Of returns a goal.
        /// </summary>
        static void Given(NpcActor a, string[] w)
        {
            long pid;
            if (!ForYou(a) || w.Length < 2 || !long.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid) || !NpcActor.SentBy(pid)) return;
            Came(a, Of(a), pid);
        }

        /// <summary>
        /// Console command. An empty word shows status; "clear" drops the goal; "done" completes it
        /// with no giver; a kind id forces a new goal of that kind.
        /// </summary>
        internal static string Cmd(NpcActor a, string word)
        {
            // Only the owning instance may change an actor's goals.
            if (!a.Owned) return NpcKit.Busy(a) ?? "Його веде інша гра.";
            Goal g = Of(a);
            if (word == "clear")
            {
                Write(a, null);
                // A next-pick time of 1 is nonzero and already past, so the next Tick picks a new
                // wish at once.
                NpcLocker.Set(a, KGoalNext, "1");
                return a.Name + ": мету знято (нова — при наступному погляді).";
            }
            if (word == "done")
            {
                if (g == null) return a.Name + ": мети нема.";
                Came(a, g, 0);
                return a.Name + ": мета збулася.";
            }
            if (word.Length > 0)
            {
                if (!Kinds.ContainsKey(word)) return "raven npc goal <хто> " + string.Join("|", new List<string>(Kinds.Keys).ToArray()) + "|done|clear";
                // The old goal is cleared first. When the forced kind cannot pick anything, the
                // actor is left with no goal and a next-pick time GapMin days ahead.
                Write(a, null);
                string made = Choose(a, word);
                return a.Name + ": " + (made != null ? Card(a) : "«" + word + "» зараз не підходить.");
            }
            if (g == null)
            {
                long when = Long(a, KGoalNext);
                // Time left is shown in minutes of game time and clamped at zero.
                return a.Name + ": мети нема; наступна — через " + Mathf.Max(0, (when - (float)NpcRescue.Now) / 60).ToString("0") + " хв гри.";
            }
            Kind kind = Kinds[g.Kind];
            return a.Name + ": " + kind.Card(a, g) + " · від " + NpcMemory.Ago(g.Since)
                + (kind.Done != null ? (kind.Done(a, g) ? " · уже збулося" : " · ще ні") : " · чекає на подарунок")
                + " · настрій " + Mood(a).ToString("+0;-0;0");
        }

        /// <summary>
        /// Hooks the module into ticking, unloading, acts, mood, attitude, profile, phrases, voice
        /// themes and commands. The hooks take effect only after this call.
        /// </summary>
        internal static void Wire()
        {
            Register();
            NpcActor.Ticks.Add(Tick);
            NpcActor.Unloaded.Add(Forget);
            NpcActor.Acts["goalgiven"] = Given;
            NpcActor.Acts["goalbuilt"] = MadeBy;
            NpcToil.MoodFrom.Add(new NpcToil.Share { By = Mood, Up = NpcToil.Why.Wish, Down = NpcToil.Why.Pining });
            NpcPlaces.PersonWorth.Add(Toward);
            NpcProfile.More.Add(Card);
            NpcPhrases.ValueSources.Add(Values);
            NpcVoice.Sources.Add(Themes);
            Npcs.Commands["goal"] = (p, who, a, aim) => Cmd(who, a.Length > 3 ? a[3] : "");
        }

        /// <summary>
        /// One wish type, made of delegates plus tuning values.
        /// </summary>
        internal sealed class Kind
        {
            public string Id = "";
            public Func<NpcActor, Goal> Pick;
            public Func<NpcActor, Goal, bool> Done;
            public Func<NpcActor, Goal, string> What;
            public Func<NpcActor, Goal, string> Card;
            /// <summary>
            /// Deed receives the placed piece and whether it was hung. Returning true credits the
            /// builder.
            /// </summary>
            public Func<NpcActor, Goal, Piece, bool, bool> Deed;
            /// <summary>
            /// GiveUp and Long are day counts. Zero falls back to GiveUpDays or LongDays.
            /// </summary>
            public float GiveUp;
            public float Long;
            public bool Yours;
            /// <summary>
            /// By names the player to credit when Done succeeds. Returning 0 defers to the recorded
            /// builder.
            /// </summary>
            public Func<NpcActor, Goal, long> By;
            public Func<NpcActor, Goal, Vector3?> Spot;
            public Action<NpcActor, Goal> Then;
            /// <summary>
            /// Phrase theme spoken on completion.
            /// </summary>
            public string DoneTheme = "goal_done";
        }

        /// <summary>
        /// One active wish, as stored by Write and read by Of.
        /// </summary>
        internal sealed class Goal
        {
            public string Kind = "";
            public string Arg = "";
            /// <summary>
            /// Since is the start time, in the same seconds as NpcRescue.Now.
            /// </summary>
            public long Since;
            /// <summary>
            /// Base is the count at pick time for comfort goals, and 0 otherwise.
            /// </summary>
            public int Base;
        }

        /// <summary>
        /// A base comfort: the component type to count, whether only filled stands count, its
        /// display key, and whether one more is always welcome.
        /// </summary>
        sealed class Comfort
        {
            public string Id;
            public Type T;
            public bool Trophy;
            public string Word;
            public bool More;
        }

        /// <summary>
        /// A player credited with a building deed, and the Time.time when it happened.
        /// </summary>
        sealed class Maker
        {
            public long Player;
            public float At;
        }

        static readonly Comfort[] Comforts =
        {
            new Comfort { Id="beehive", T=typeof(Beehive), Word=Lang.K("вулик") },
            new Comfort { Id="fermenter", T=typeof(Fermenter), Word=Lang.K("бродильний чан") },
            new Comfort { Id="cooking", T=typeof(CookingStation), Word=Lang.K("місце, де готувати") },
            new Comfort { Id="trophy", T=typeof(ItemStand), Trophy=true, Word=Lang.K("трофей на стіні") },
            new Comfort { Id="seat", T=typeof(Chair), Word=Lang.K("ще одна лава"), More=true },
        };

        /// <summary>
        /// Keepsake item prefab names paired with the lowest request tier, as text, at which each
        /// may be wished for. The "thing" pick walks this table downward from a seed-based index.
        /// </summary>
        static readonly string[][] Keepsakes =
        {
            new[] { "TrophyDeer", "0" },
            new[] { "TrophyBoar", "0" },
            new[] { "TrophyGreydwarf", "1" },
            new[] { "Amber", "1" },
            new[] { "AmberPearl", "2" },
            new[] { "SilverNecklace", "3" },
            new[] { "Ruby", "5" },
        };

        /// <summary>
        /// Coin pay for a gift: multiplier on item worth, and the minimum.
        /// </summary>
        internal static float ThingPay = 3, ThingLeast = 15;
        /// <summary>
        /// Distances in metres for choosing a return spot and for counting as arrived.
        /// </summary>
        internal static float ReturnMin = 150, ReturnMax = 500, ReturnNear = 30;
        /// <summary>
        /// All registered wish kinds, keyed by Id. It is filled once by the static constructor.
        /// </summary>
        internal static readonly Dictionary<string, Kind> Kinds = new Dictionary<string, Kind>();
        /// <summary>
        /// Time.time of each actor's next Tick check.
        /// </summary>
        static readonly Dictionary<NpcActor, float> Next = new Dictionary<NpcActor, float>();
    }
}
