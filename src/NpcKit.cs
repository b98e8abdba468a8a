/*
 * Stores links between networked objects (ZDOs) as strings that still point to the right object
 * after a restart, and helps NPCs find floors, paths and seats by fires. Save writes a
 * "~prefab/x/y/z/sid/user:id" token. Resolve reads it back by trying the recorded id first, then a
 * random sid stamped on the object by Mark, then the saved place, and caches both hits and misses
 * for the current ZNet instance. Heal turns older plain "user:id" links into tokens. On the
 * navigation side, Walker registers a custom agent type by reflection, Valid snaps points onto the
 * navmesh, OnFoot measures path length and FireSide caches seats around each fire.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace WeldaVex
{
    internal static class NpcKit
    {
        /// <summary>
        /// Seconds that seats of a reachable fire are reused. Resolve also uses it as how long a
        /// failed lookup is remembered.
        /// </summary>
        private const float SeatsAgain = 30f;
        /// <summary>
        /// Seconds before the seats of a fire judged unreachable are built again.
        /// </summary>
        private const float NotReachedAgain = 5f;
        /// <summary>
        /// Largest height difference still counted as the same floor. It is also the height above a
        /// point that Floor casts down from, and the least horizontal distance a snapped seat keeps
        /// from its fire.
        /// </summary>
        internal const float FloorGap = 1.2f;
        /// <summary>
        /// How far below a thing FloorBy still accepts a floor.
        /// </summary>
        internal const float ReachDown = 3.2f;
        /// <summary>
        /// WalkerClimb, WalkerRadius and WalkerSlope are copied into the custom agent in
        /// MakeWalker. Changes take effect only after Remake or a new Pathfinding instance. A slope
        /// of 0 or less keeps the humanoid slope.
        /// </summary>
        internal static float WalkerClimb = 0.55f;
        internal static float WalkerRadius = 0.35f;
        internal static float WalkerSlope = 50f;
        /// <summary>
        /// Stays HumanoidNoSwim until MakeWalker succeeds.
        /// </summary>
        private static Pathfinding.AgentType _walker = Pathfinding.AgentType.HumanoidNoSwim;
        /// <summary>
        /// Reason the last OnFoot call failed. It is empty after a success.
        /// </summary>
        internal static string FootWhy = "";

        /// <summary>
        /// ZNet instance that Found and NotFound belong to. When a different instance appears, both
        /// caches are cleared.
        /// </summary>
        private static object _foundWorld;
        /// <summary>
        /// Pathfinding instance that _walker was built for.
        /// </summary>
        private static Pathfinding _walkerOf;

        internal static readonly int Built = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small");
        internal static readonly int KSid = "RavenWatch_sid".GetStableHashCode();
        internal static readonly int KSeed = "RavenWatch_npcSeed".GetStableHashCode();
        /// <summary>
        /// Found maps a token to the ZDOID it resolved to. NotFound maps a token to the Time.time
        /// of its last failed lookup.
        /// </summary>
        private static readonly Dictionary<string, ZDOID> Found = new Dictionary<string, ZDOID>();
        private static readonly Dictionary<string, float> NotFound = new Dictionary<string, float>();
        /// <summary>
        /// Reused collider buffer for ByPlace, so at most 64 hits are examined.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        /// <summary>
        /// Per-fireplace answer from Warms, cleared once it holds more than 256 entries.
        /// </summary>
        private static readonly Dictionary<Fireplace, bool> WarmOnes = new Dictionary<Fireplace, bool>();
        private static readonly int Roofs = LayerMask.GetMask("piece", "Default", "static_solid");
        private static readonly Dictionary<Fireplace, FireSeats> Seats = new Dictionary<Fireplace, FireSeats>();
        /// <summary>
        /// Path points reused by every OnFoot call.
        /// </summary>
        private static readonly List<Vector3> Way = new List<Vector3>();
        /// <summary>
        /// One query filter per agent type. MakeWalker clears it because agent types change.
        /// </summary>
        private static readonly Dictionary<Pathfinding.AgentType, NavMeshQueryFilter> Filters = new Dictionary<Pathfinding.AgentType, NavMeshQueryFilter>();
        /// <summary>
        /// Depths below a thing that FloorBy probes, in this order.
        /// </summary>
        private static readonly float[] Lows = { 0f, 1f, 2f, 3f };
        private static readonly int Floors = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

        /// <summary>
        /// Seat ring of one fire: At is when it was built, Reach is whether one of its Spots was
        /// found reachable, and Spots holds the candidate seats.
        /// </summary>
        private sealed class FireSeats
        {
            public float At;
            public bool Reach;
            public readonly List<Vector3> Spots = new List<Vector3>();
        }

        /// <summary>
        /// Plain link form. For example, UserID 5 and ID 12 give "5:12"; Parse reverses it.
        /// </summary>
        internal static string Ref(ZDOID id)
        {
            return id.UserID + ":" + id.ID;
        }

        /// <summary>
        /// Needs at least one character before the colon and both halves must parse, otherwise the
        /// result is None. For example, "5:12" gives (5, 12), while ":12" and "5:x" give None.
        /// </summary>
        internal static ZDOID Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ZDOID.None; }
            int colon = s.IndexOf(':');
            long user;
            uint id;
            if (colon <= 0 || !long.TryParse(s.Substring(0, colon), out user) || !uint.TryParse(s.Substring(colon + 1), out id))
            {
                return ZDOID.None;
            }
            return new ZDOID(user, id);
        }

        /// <summary>
        /// Goes through Resolve, so both plain and "~" tokens work.
        /// </summary>
        internal static ZDOID GetRef(ZDO z, int key)
        {
            if (z == null) { return ZDOID.None; }
            return Resolve(z.GetString(key, ""));
        }

        /// <summary>
        /// Only checks that something is stored and does not resolve it.
        /// </summary>
        internal static bool HasRef(ZDO z, int key)
        {
            return z != null && z.GetString(key, "").Length > 0;
        }

        internal static void SetRef(ZDO z, int key, ZDOID id)
        {
            if (z != null) { z.Set(key, Save(id)); }
        }

        /// <summary>
        /// If the object is not loaded, this falls back to the plain Ref form. Otherwise it writes
        /// a token with moves false, so no sid is stamped here.
        /// </summary>
        internal static string Save(ZDOID id)
        {
            if (id.IsNone()) { return ""; }
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo == null) { return Ref(id); }
            return Save(zdo, false);
        }

        /// <summary>
        /// With moves set and this game owning the ZDO, a sid is stamped so Resolve can find the
        /// object after it moves. Otherwise sid may be 0, and Resolve then matches by place. For
        /// example, prefab 123 at (1.234, 5, 6.5) with sid 0 and uid 5:12 gives
        /// "~123/1.23/5/6.5/0/5:12".
        /// </summary>
        internal static string Save(ZDO t, bool moves)
        {
            if (t == null) { return ""; }
            long sid = t.GetLong(KSid, 0L);
            if (sid == 0L && moves && t.IsOwner()) { sid = Mark(t); }
            Vector3 p = t.GetPosition();
            CultureInfo inv = CultureInfo.InvariantCulture;
            return "~" + t.GetPrefab() + "/" + p.x.ToString("0.##", inv) + "/" + p.y.ToString("0.##", inv) + "/" + p.z.ToString("0.##", inv) + "/" + sid + "/" + Ref(t.m_uid);
        }

        /// <summary>
        /// Order of sources: a stored seed, then the hash of a fixed def's id (0 becomes 1 because
        /// 0 means unset), then the sid folded to 32 bits, and last a mix of the uid when no sid
        /// can be stamped.
        /// </summary>
        internal static uint Seed(ZDO z)
        {
            if (z == null) { return 0u; }
            int stored = z.GetInt(KSeed, 0);
            if (stored != 0) { return (uint)stored; }
            NpcDef def = NpcDefs.Find(z.GetString(Npcs.KId, ""));
            if (def != null && !def.Generated)
            {
                int hash = def.Id.GetStableHashCode();
                return hash == 0 ? 1u : (uint)hash;
            }
            long sid = z.GetLong(KSid, 0L);
            if (sid == 0L && z.IsOwner()) { sid = Mark(z); }
            if (sid == 0L) { return z.m_uid.ID * 2654435761u ^ (uint)z.m_uid.UserID; }
            // Folds the high half into the low half. For example, sid 0x0000000100000002 gives 2 ^
            // 1 = 3.
            return (uint)sid ^ (uint)(sid >> 32);
        }

        /// <summary>
        /// Only the owner writes. The sid is always ensured, but the seed is written only once, and
        /// a computed 0 is stored as 1 because 0 reads as unset.
        /// </summary>
        internal static void Born(ZDO z, NpcDef d)
        {
            if (z == null || !z.IsOwner()) { return; }
            long sid = Mark(z);
            if (d == null || z.GetInt(KSeed, 0) != 0) { return; }
            int seed = d.Generated ? (int)((uint)sid ^ (uint)(sid >> 32)) : d.Id.GetStableHashCode();
            z.Set(KSeed, seed != 0 ? seed : 1, false);
        }

        /// <summary>
        /// An existing sid is returned unchanged, and a non-owner without one gets 0. The loop
        /// rerolls a 0, since 0 means "no sid".
        /// </summary>
        internal static long Mark(ZDO t)
        {
            long sid = t.GetLong(KSid, 0L);
            if (sid != 0L || !t.IsOwner()) { return sid; }
            do
            {
                // The low half is cast to uint so a negative value does not sign-extend over the
                // high 32 bits.
                sid = ((long)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 32) ^ (uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            } while (sid == 0L);
            t.Set(KSid, sid);
            return sid;
        }

        /// <summary>
        /// Plain links go to Parse. A "~" token is resolved by its recorded id, then by sid among
        /// live actors and the census, then by place, with results cached.
        /// </summary>
        internal static ZDOID Resolve(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ZDOID.None; }
            if (s[0] != '~') { return Parse(s); }
            if (ZDOMan.instance == null) { return ZDOID.None; }
            if (!ReferenceEquals(_foundWorld, ZNet.instance))
            {
                Found.Clear();
                NotFound.Clear();
                _foundWorld = ZNet.instance;
            }
            ZDOID known;
            // A cached hit is used only while its ZDO still exists; otherwise the token is looked
            // up again.
            if (Found.TryGetValue(s, out known) && ZDOMan.instance.GetZDO(known) != null) { return known; }
            float missedAt;
            // A recent miss is answered as None for 30 seconds without searching again.
            if (NotFound.TryGetValue(s, out missedAt) && Time.time - missedAt < SeatsAgain) { return ZDOID.None; }

            // Fields are split on '/' when the token contains one, otherwise on '|'.
            string[] parts = s.Substring(1).Split(s.IndexOf('/') > 0 ? '/' : '|');
            int prefab;
            float x, y, z;
            long sid;
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (parts.Length < 6 || !int.TryParse(parts[0], out prefab)
                || !float.TryParse(parts[1], NumberStyles.Float, inv, out x)
                || !float.TryParse(parts[2], NumberStyles.Float, inv, out y)
                || !float.TryParse(parts[3], NumberStyles.Float, inv, out z)
                || !long.TryParse(parts[4], out sid))
            {
                return ZDOID.None;
            }
            Vector3 at = new Vector3(x, y, z);
            ZDO found = null;
            ZDO byId = ZDOMan.instance.GetZDO(Parse(parts[5]));
            // The recorded id counts only if the prefab matches and, when a sid was saved, the sid
            // matches too. Otherwise another object now holding that id would be taken.
            if (byId != null && byId.GetPrefab() == prefab && (sid == 0L || byId.GetLong(KSid, 0L) == sid))
            {
                found = byId;
            }
            if (found == null && sid != 0L) { found = BySid(prefab, sid); }
            // Place matching is used only for tokens saved without a sid.
            if (found == null && sid == 0L) { found = ByPlace(prefab, at); }
            if (found == null)
            {
                // Both caches are emptied whole once they pass their size limit, rather than
                // trimmed.
                if (NotFound.Count > 500) { NotFound.Clear(); }
                NotFound[s] = Time.time;
                return ZDOID.None;
            }
            if (Found.Count > 2000) { Found.Clear(); }
            Found[s] = found.m_uid;
            return found.m_uid;
        }

        /// <summary>
        /// Looks for a ZDO of the same prefab among colliders, triggers included, within 1.5 m. It
        /// must lie closer than 0.1 m to the saved point, which covers the rounding to two
        /// decimals.
        /// </summary>
        private static ZDO ByPlace(int prefab, Vector3 at)
        {
            int count = Physics.OverlapSphereNonAlloc(at, 1.5f, Hits, -1, QueryTriggerInteraction.Collide);
            ZDO best = null;
            float bestDist = 0.1f;
            for (int i = 0; i < count; i++)
            {
                ZNetView view = Hits[i] != null ? Hits[i].GetComponentInParent<ZNetView>() : null;
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo != null && zdo.GetPrefab() == prefab)
                {
                    float dist = Vector3.Distance(zdo.GetPosition(), at);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = zdo;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Live actors are checked first. After that, every census entry for the prefab's name is
        /// checked, which also covers objects that are not loaded.
        /// </summary>
        private static ZDO BySid(int prefab, long sid)
        {
            foreach (NpcActor actor in NpcActor.Live)
            {
                ZDO zdo = actor != null ? actor.Zdo : null;
                if (zdo != null && zdo.GetPrefab() == prefab && zdo.GetLong(KSid, 0L) == sid) { return zdo; }
            }
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go == null) { return null; }
            foreach (ZDO zdo in NpcCensus.Of(go.name))
            {
                if (zdo.GetLong(KSid, 0L) == sid) { return zdo; }
            }
            return null;
        }

        /// <summary>
        /// Converts this actor's plain links into tokens after a load; only the owner may write.
        /// KHeart and KLocker are stored directly on the ZDO, while the others go through
        /// NpcLocker. Returns false only when the heart is gone and none lies within 3 m of home.
        /// </summary>
        internal static bool Heal(NpcActor a)
        {
            ZDO zdo = a != null ? a.Zdo : null;
            if (zdo == null || !a.Owned || ZDOMan.instance == null) { return false; }
            Mark(zdo);
            bool whole = true;
            int[] keys = { NpcResident.KHeart, NpcResident.KBed, NpcWorker.KChest, NpcWorker.KTarget, NpcLocker.KLocker };
            foreach (int key in keys)
            {
                bool plain = key == NpcResident.KHeart || key == NpcLocker.KLocker;
                string old = plain ? zdo.GetString(key, "") : NpcLocker.Text(zdo, key, "");
                // Empty links and links already in "~" form are skipped, so running this again
                // changes nothing.
                if (old.Length == 0 || old[0] == '~') { continue; }
                ZDOID id = Parse(old);
                if (ZDOMan.instance.GetZDO(id) != null)
                {
                    if (plain) { SetRef(zdo, key, id); }
                    else { NpcLocker.PutRef(zdo, key, id); }
                }
                else if (key == NpcResident.KHeart)
                {
                    // A lost heart is replaced by any heart within 3 m of the actor's home.
                    NpcHeart heart = NpcHeart.Near(NpcRules.Home(a), 3f);
                    if (heart == null)
                    {
                        whole = false;
                    }
                    else
                    {
                        SetRef(zdo, key, heart.Id);
                        Npcs.Log(a.Id + ": found its heart again after a restart");
                    }
                }
                else if (key == NpcLocker.KLocker)
                {
                    // A lost locker link is cleared before Adopt tries to find one nearby.
                    zdo.Set(key, "");
                    if (!NpcLocker.Adopt(a))
                    {
                        Npcs.Log(a.Id + ": its locker of before the restart not found near it");
                    }
                }
                else
                {
                    // A lost bed, chest or work target is cleared and must be set again by the
                    // player.
                    NpcLocker.Put(zdo, key, "");
                    string what = key == NpcResident.KBed ? "bed" : key == NpcWorker.KChest ? "chest" : "work target";
                    Npcs.Log(a.Id + ": its " + what + " link was lost in a restart — point it out again");
                }
            }
            // Adopt runs again only when every link held.
            if (whole) { NpcLocker.Adopt(a); }
            return whole;
        }

        /// <summary>
        /// True only when both strings resolve to the same existing object, so two empty strings
        /// are not Same.
        /// </summary>
        internal static bool Same(string a, string b)
        {
            ZDOID id = Resolve(a);
            return !id.IsNone() && id == Resolve(b);
        }

        internal static ZDOID IdOf(Component c)
        {
            ZNetView view = c != null ? c.GetComponentInParent<ZNetView>() : null;
            if (view == null || !view.IsValid()) { return ZDOID.None; }
            return view.GetZDO().m_uid;
        }

        internal static GameObject Find(ZDOID id)
        {
            if (ZNetScene.instance == null || id.IsNone()) { return null; }
            return ZNetScene.instance.FindInstance(id);
        }

        /// <summary>
        /// Prefers the live instance's position and falls back to the ZDO's stored position when
        /// the object is not loaded.
        /// </summary>
        internal static Vector3? WhereIs(ZDOID id)
        {
            if (id.IsNone()) { return null; }
            GameObject go = Find(id);
            if (go != null) { return go.transform.position; }
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo == null) { return null; }
            return zdo.GetPosition();
        }

        /// <summary>
        /// Searches colliders on Built layers and keeps the closest component that passes ok.
        /// Distance is measured to the component's transform, so it must be below range.
        /// </summary>
        internal static T Nearest<T>(Vector3 at, float range, Func<T, bool> ok = null) where T : Component
        {
            T best = null;
            float bestDist = range;
            foreach (Collider c in Physics.OverlapSphere(at, range, Built))
            {
                T it = c.GetComponentInParent<T>();
                if (it == null) { continue; }
                if (ok != null && !ok(it)) { continue; }
                float dist = Vector3.Distance(it.transform.position, at);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = it;
                }
            }
            return best;
        }

        /// <summary>
        /// Result is cached per fireplace. A fire warms if any of its effect areas, inactive ones
        /// included, has the Heat flag.
        /// </summary>
        internal static bool Warms(Fireplace f)
        {
            if (f == null) { return false; }
            bool warm;
            if (WarmOnes.TryGetValue(f, out warm)) { return warm; }
            warm = false;
            foreach (EffectArea area in f.GetComponentsInChildren<EffectArea>(true))
            {
                if ((area.m_type & EffectArea.Type.Heat) != 0)
                {
                    warm = true;
                    break;
                }
            }
            if (WarmOnes.Count > 256) { WarmOnes.Clear(); }
            WarmOnes[f] = warm;
            return warm;
        }

        /// <summary>
        /// Inside a base, that base's fireplaces are used with a horizontal range check; outside a
        /// base, a physics search is used. Fires must warm, burn and pass inside. They are sorted
        /// by 3D distance to around, and the first of the four nearest that yields a seat wins;
        /// otherwise fallback is returned.
        /// </summary>
        internal static Vector3 ByFire(Vector3 around, float range, Vector3 me, Vector3 fallback, Func<Vector3, bool> inside = null)
        {
            List<Fireplace> fires = new List<Fireplace>();
            NpcBase home = NpcBase.Covering(around);
            if (home != null)
            {
                foreach (Component c in home.Round(typeof(Fireplace)))
                {
                    Fireplace fire = c as Fireplace;
                    if (fire != null && Warms(fire) && Utils.DistanceXZ(fire.transform.position, around) <= range && fire.IsBurning()
                        && (inside == null || inside(fire.transform.position)))
                    {
                        fires.Add(fire);
                    }
                }
            }
            else
            {
                foreach (Collider c in Physics.OverlapSphere(around, range, Built))
                {
                    Fireplace fire = c.GetComponentInParent<Fireplace>();
                    if (fire != null && Warms(fire) && !fires.Contains(fire) && fire.IsBurning()
                        && (inside == null || inside(fire.transform.position)))
                    {
                        fires.Add(fire);
                    }
                }
            }
            fires.Sort((x, y) => Vector3.Distance(x.transform.position, around).CompareTo(Vector3.Distance(y.transform.position, around)));
            for (int i = 0; i < fires.Count && i < 4; i++)
            {
                Vector3? seat = FireSide(fires[i], me);
                if (seat.HasValue) { return seat.Value; }
            }
            return fallback;
        }

        /// <summary>
        /// Casts 40 m upward from 2.2 m above p against roof layers. Any hit means p is covered.
        /// </summary>
        internal static bool UnderSky(Vector3 p)
        {
            return !Physics.Raycast(p + Vector3.up * 2.2f, Vector3.up, 40f, Roofs, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Tries the game's FindValidPoint first, then NavMesh.SamplePosition with the agent's
        /// filter. On failure v keeps p.
        /// </summary>
        internal static bool Valid(out Vector3 v, Vector3 p, float r, Pathfinding.AgentType t)
        {
            v = p;
            Pathfinding pf = Pathfinding.instance;
            if (pf == null) { return false; }
            Vector3 point;
            if (pf.FindValidPoint(out point, p, r, t))
            {
                v = point;
                return true;
            }
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(p, out hit, r, Filter(pf, t))) { return false; }
            v = hit.position;
            return true;
        }

        /// <summary>
        /// Same as Valid, but also rejects a snap that moved more than FloorGap up or down.
        /// </summary>
        internal static bool SameFloor(out Vector3 v, Vector3 p, float r, Pathfinding.AgentType t)
        {
            return Valid(out v, p, r, t) && Mathf.Abs(v.y - p.y) <= FloorGap;
        }

        /// <summary>
        /// Probes 0, 1, 2 and 3 m below the thing. For example, for a thing at y = 10, a snapped
        /// floor is accepted between y = 6.8 and y = 11.2.
        /// </summary>
        internal static bool FloorBy(out Vector3 v, Vector3 thing, Pathfinding.AgentType t)
        {
            foreach (float low in Lows)
            {
                if (Valid(out v, thing + Vector3.down * low, 1.5f, t) && v.y <= thing.y + FloorGap && v.y >= thing.y - ReachDown)
                {
                    return true;
                }
            }
            v = thing;
            return false;
        }

        /// <summary>
        /// Reads the agent type id and area mask through reflection. If that fails, the filter uses
        /// agent type 0 with all areas, and that fallback stays cached until Filters is cleared.
        /// </summary>
        internal static NavMeshQueryFilter Filter(Pathfinding pf, Pathfinding.AgentType t)
        {
            NavMeshQueryFilter filter;
            if (!Filters.TryGetValue(t, out filter))
            {
                try
                {
                    object settings = AccessTools.Method(typeof(Pathfinding), "GetSettings").Invoke(pf, new object[] { t });
                    NavMeshBuildSettings build = (NavMeshBuildSettings)AccessTools.Field(settings.GetType(), "m_build").GetValue(settings);
                    filter = new NavMeshQueryFilter
                    {
                        agentTypeID = build.agentTypeID,
                        areaMask = (int)AccessTools.Field(settings.GetType(), "m_areaMask").GetValue(settings)
                    };
                }
                catch (Exception e)
                {
                    Npcs.Log("way finder: its walker settings not read — " + e.Message);
                    filter = new NavMeshQueryFilter { agentTypeID = 0, areaMask = -1 };
                }
                Filters[t] = filter;
            }
            return filter;
        }

        /// <summary>
        /// Makes the next read of Walker build the custom agent again.
        /// </summary>
        internal static void Remake()
        {
            _walkerOf = null;
        }

        /// <summary>
        /// Rebuilds the walker whenever Pathfinding.instance is a different object than before.
        /// </summary>
        internal static Pathfinding.AgentType Walker
        {
            get
            {
                Pathfinding pf = Pathfinding.instance;
                if (pf != null && !ReferenceEquals(pf, _walkerOf)) { MakeWalker(pf); }
                return _walker;
            }
        }

        /// <summary>
        /// True when the custom agent type was made successfully.
        /// </summary>
        internal static bool OwnWalker
        {
            get { return Walker != Pathfinding.AgentType.HumanoidNoSwim; }
        }

        /// <summary>
        /// Registers a new agent type numbered by the current count of agent settings, cloned from
        /// the humanoid settings, with the Walker values applied, swimming off and the humanoid
        /// area mask. On an exception _walker stays humanoid, and because _walkerOf is already set,
        /// there is no new try until Remake or a new instance.
        /// </summary>
        private static void MakeWalker(Pathfinding pf)
        {
            _walkerOf = pf;
            _walker = Pathfinding.AgentType.HumanoidNoSwim;
            Filters.Clear();
            try
            {
                IList agents = (IList)AccessTools.Field(typeof(Pathfinding), "m_agentSettings").GetValue(pf);
                object humanoid = AccessTools.Method(typeof(Pathfinding), "GetSettings").Invoke(pf, new object[] { Pathfinding.AgentType.HumanoidNoSwim });
                Pathfinding.AgentType kind = (Pathfinding.AgentType)agents.Count;
                object own = AccessTools.Method(typeof(Pathfinding), "AddAgent").Invoke(pf, new object[] { kind, humanoid });
                Type ownType = own.GetType();
                FieldInfo buildField = AccessTools.Field(ownType, "m_build");
                NavMeshBuildSettings build = (NavMeshBuildSettings)buildField.GetValue(own);
                build.agentClimb = WalkerClimb;
                build.agentRadius = WalkerRadius;
                if (WalkerSlope > 0f) { build.agentSlope = WalkerSlope; }
                buildField.SetValue(own, build);
                AccessTools.Field(ownType, "m_canSwim").SetValue(own, false);
                AccessTools.Field(ownType, "m_areaMask").SetValue(own, AccessTools.Field(ownType, "m_areaMask").GetValue(humanoid));
                _walker = kind;
                Npcs.Log("way finder: people walk as their own kind " + (int)kind + " (climb " + build.agentClimb + ", radius " + build.agentRadius
                    + ", slope " + build.agentSlope + ", height " + build.agentHeight + ")");
            }
            catch (Exception e)
            {
                Npcs.Log("way finder: own kind of walker not made — the game's humanoid: " + e);
            }
        }

        /// <summary>
        /// Returns the path length from a to b, or float.MaxValue with FootWhy set. Without
        /// Pathfinding it returns the straight distance. The max check uses the straight distance
        /// between the snapped ends.
        /// </summary>
        internal static float OnFoot(Vector3 a, Vector3 b, float max)
        {
            Pathfinding pf = Pathfinding.instance;
            if (pf == null) { return UnityEngine.Vector3.Distance(a, b); }
            Vector3 fa;
            if (!Valid(out fa, a, 2.5f, Walker)) { FootWhy = "no walkable spot by its start"; return float.MaxValue; }
            Vector3 fb;
            if (!Valid(out fb, b, 2.5f, Walker)) { FootWhy = "no walkable spot by its end"; return float.MaxValue; }
            if (UnityEngine.Vector3.Distance(fa, fb) > max) { FootWhy = "too far straight"; return float.MaxValue; }
            Way.Clear();
            try
            {
                if (!NpcWalk.Way(fa, fb, Way) || Way.Count == 0) { FootWhy = "no path (" + Way.Count + " points)"; return float.MaxValue; }
            }
            catch (Exception e) { FootWhy = "path threw " + e.GetType().Name; return float.MaxValue; }
            // A path ending more than 1.5 m from the snapped end counts as not reaching it.
            if (UnityEngine.Vector3.Distance(Way[Way.Count - 1], fb) > 1.5f)
            { FootWhy = "only part of the way (ends " + UnityEngine.Mathf.Round(UnityEngine.Vector3.Distance(Way[Way.Count - 1], fb) * 10f) / 10f + " m short)"; return float.MaxValue; }
            FootWhy = "";
            // The length starts from the snapped start to the first path point, then adds each
            // segment.
            float len = UnityEngine.Vector3.Distance(fa, Way[0]);
            for (int i = 1; i < Way.Count; i++) { len += UnityEngine.Vector3.Distance(Way[i - 1], Way[i]); }
            return len;
        }

        /// <summary>
        /// Returns the seat nearest to me horizontally, or null for a fire whose seats are
        /// unreachable and that is roofed or has no seats.
        /// </summary>
        internal static Vector3? FireSide(Fireplace f, Vector3 me)
        {
            if (f == null) { return null; }
            FireSeats seats;
            // Cached seats are rebuilt after 30 s if the fire was reachable, or after 5 s if it
            // was not.
            if (!Seats.TryGetValue(f, out seats) || Time.time - seats.At > (seats.Reach ? SeatsAgain : NotReachedAgain))
            {
                if (Seats.Count > 64) { Seats.Clear(); }
                seats = new FireSeats { At = Time.time };
                Vector3 fire = f.transform.position;
                // Builds 16 candidates, every 45 degrees at 2 m and then at 1.5 m, each dropped to
                // the floor.
                foreach (float radius in new[] { 2f, 1.5f })
                {
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 spot = Floor(fire + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * radius);
                        Vector3 walkable;
                        // The navmesh snap is used only if it stays at least FloorGap from the
                        // fire horizontally.
                        if (Pathfinding.instance != null && Valid(out walkable, spot, 1f, Walker) && Utils.DistanceXZ(walkable, fire) >= FloorGap)
                        {
                            spot = walkable;
                        }
                        // Seats more than 1 m above or below the fire are dropped.
                        if (Mathf.Abs(spot.y - fire.y) <= 1f) { seats.Spots.Add(spot); }
                    }
                }
                seats.Reach = Reached(seats.Spots, me);
                Seats[f] = seats;
            }
            // Reach is true only for a non-empty list, because Reached returns false when there
            // are no spots, so Spots[0] always exists past this check.
            if (!seats.Reach && (seats.Spots.Count == 0 || !UnderSky(f.transform.position))) { return null; }
            Vector3 best = seats.Spots[0];
            float bestDist = float.MaxValue;
            foreach (Vector3 spot in seats.Spots)
            {
                float dist = Utils.DistanceXZ(spot, me);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = spot;
                }
            }
            return best;
        }

        /// <summary>
        /// Without Pathfinding every non-empty list counts as reachable. Otherwise the three
        /// horizontally nearest spots are tried with NpcWalk.Have, then a route through doors to
        /// the nearest one.
        /// </summary>
        private static bool Reached(List<Vector3> spots, Vector3 me)
        {
            if (spots.Count == 0) { return false; }
            if (Pathfinding.instance == null) { return true; }
            List<Vector3> nearFirst = new List<Vector3>(spots);
            nearFirst.Sort((x, y) => Utils.DistanceXZ(x, me).CompareTo(Utils.DistanceXZ(y, me)));
            Vector3 start;
            if (Valid(out start, me, 2.5f, Walker)) { me = start; }
            for (int i = 0; i < nearFirst.Count && i < 3; i++)
            {
                if (NpcWalk.Have(me, nearFirst[i])) { return true; }
            }
            return NpcDoors.Toward(me, nearFirst[0], Walker, null, null) != null;
        }

        /// <summary>
        /// Casts down 6 m from FloorGap above p. With no hit, it uses the zone ground height, or p
        /// unchanged if there is no ZoneSystem.
        /// </summary>
        internal static Vector3 Floor(Vector3 p)
        {
            RaycastHit hit;
            if (Physics.Raycast(p + Vector3.up * FloorGap, Vector3.down, out hit, 6f, Floors, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }
            if (ZoneSystem.instance != null) { p.y = ZoneSystem.instance.GetGroundHeight(p); }
            return p;
        }

        /// <summary>
        /// Uses the drop prefab name when there is one, otherwise the shared item name.
        /// </summary>
        internal static string PrefabOf(ItemDrop.ItemData it)
        {
            if (it == null) { return ""; }
            return it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
        }

        /// <summary>
        /// Returns null when this game may act on the actor now, otherwise a localized message
        /// explaining why not.
        /// </summary>
        internal static string Busy(NpcActor a)
        {
            if (a == null || a.Zdo == null) { return Lang.T("Його тут уже нема."); }
            if (!a.Owned) { return Lang.T("Його зараз веде інша гра — спробуй ще раз."); }
            return null;
        }
    }
}
