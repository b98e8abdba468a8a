/*
 * Places one blueprint building in a generated world and keeps it there. On the server, ServerTick
 * reads the blueprint from an embedded resource once. It then seeks a random spot around a centre
 * over many frames and stores that spot in a world global key as "x z yaw". Once a player comes
 * within BuildFrom, BuildAhead loads the zones, checks and levels the ground, spawns the pieces
 * and sets the built key when the spawn reports back. The key then gains the ground and origin
 * heights. Shared state lives in global keys (spot, tight, built, again, wild, crossed-out spots),
 * so it survives saves, and the static _oneAtATime lets only one instance build at a time. On
 * clients, Tick keeps the map mark and checks the frame against the placed pieces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>One of the world's buildings that the mod places itself: it picks its spot, waits for a
    /// player to come near, then builds its blueprint there and keeps the wild off its ground.</summary>
    internal sealed partial class Loc : LocDef
    {
        /// <summary>
        /// Metres of mismatch between the frame and the placed pieces above which CheckFrame logs
        /// the frame as off.
        /// </summary>
        internal const float FrameOff = 0.05f;

        /// <summary>
        /// Largest rise, in metres, allowed either side of the median generator height under the
        /// room (see Even).
        /// </summary>
        private const float FlatGen = 4f;
        /// <summary>
        /// Extra gap kept beyond a game location's radius in NearPlace; RemovePieces also adds it
        /// to its search radius.
        /// </summary>
        private const float AwayFromPlaces = 20f;
        /// <summary>
        /// Extra gap kept between this place's reach and another story place's reach.
        /// </summary>
        private const float AwayFromStory = 10f;
        /// <summary>
        /// Random tries per seek pass; at PerFrame tries a frame, one pass spans 3000 / 50 = 60
        /// frames.
        /// </summary>
        private const int Tries = 3000;
        private const int PerFrame = 50;
        /// <summary>
        /// Random tries TryBeside makes for one anchored place around one candidate spot of its
        /// anchor.
        /// </summary>
        private const int KinTries = 150;
        /// <summary>
        /// Grid spacing, in metres, of the sample points Points yields over the room.
        /// </summary>
        private const float Step = 3f;
        /// <summary>
        /// Ring around the room also checked for biome and water, so the building does not sit
        /// right at a shore or a biome edge.
        /// </summary>
        private const float GroundMargin = 6f;
        private const float ZonesWait = 60f;
        private const float ZonePad = 4f;
        private const float RetryIn = 30f;
        /// <summary>
        /// Largest difference allowed between the ground read from loaded zones and the generator's
        /// height before the build is put off.
        /// </summary>
        private const float HeightsOff = 12f;
        /// <summary>
        /// Frames waited after a zone poke reports work before polling again.
        /// </summary>
        private const int FramesAZone = 4;
        /// <summary>
        /// Pieces within this many metres of any footprint edge count as landmarks.
        /// </summary>
        private const float OuterWithin = 4f;

        /// <summary>
        /// Named marks from the blueprint, filled by Blueprint.Parse and handed to Blueprint.Spawn.
        /// </summary>
        private readonly List<Blueprint.Spot> _marks = new List<Blueprint.Spot>();

        /// <summary>
        /// Set once Shape has run, even when it failed, so a missing resource is not read again
        /// until ServerTick sees a new world.
        /// </summary>
        private bool _read;
        private List<Blueprint.Part> _parts;
        /// <summary>
        /// Ground height within the blueprint's own frame, read from its text; the origin sits at
        /// ground height minus this value (minus Sink).
        /// </summary>
        private float _ground = -0.15f;
        /// <summary>
        /// Footprint in local blueprint coordinates, without the set-aside room.
        /// </summary>
        private BlueprintGround.Rect _rect;
        /// <summary>
        /// True while the seek's second pass runs; Tight also reads the persisted tight key.
        /// </summary>
        private bool _seekTight;
        /// <summary>
        /// Last spot-key string InNoBuild parsed; together with _atKnown and _known it caches that
        /// parse.
        /// </summary>
        private string _keyRead;
        private Vector3 _atKnown;
        private bool _known;
        /// <summary>
        /// Worst frame mismatch found by CheckFrame; -1 means not measured for the current spot.
        /// </summary>
        internal float FrameOffBy = -1f;
        private float _nextLook;
        /// <summary>
        /// Spot-key value the last completed frame check ran for, so each spot is checked once.
        /// </summary>
        private string _frameFor;

        /// <summary>
        /// ZNet instance last seen by ServerTick; a change means a new world and resets all
        /// per-world state.
        /// </summary>
        private ZNet _world;
        private bool _seeking;
        private bool _gaveUp;
        private float _nextSeek;

        /// <summary>
        /// ZRoutedRpc instance the Rebuild handler was registered on, so each new instance gets
        /// exactly one registration.
        /// </summary>
        private ZRoutedRpc _rpcOn;
        // only one place is built at a time
        private static bool _oneAtATime;
        /// <summary>
        /// Per-instance flag for a running BuildAhead.
        /// </summary>
        private bool _building;

        /// <summary>
        /// All instance fields of LocDef, used by Take to copy a definition into this object.
        /// </summary>
        private static readonly FieldInfo[] DefFields =
            typeof(LocDef).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Private set of zones the game has generated, read by reflection; when it cannot be read,
        /// Fresh rejects every spot.
        /// </summary>
        private static readonly FieldInfo GeneratedZones = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");
        /// <summary>
        /// Private ZDOMan method that lists the objects stored in one zone; callers check it for
        /// null first.
        /// </summary>
        private static readonly MethodInfo FindObjects = AccessTools.Method(typeof(ZDOMan), "FindObjects");
        /// <summary>
        /// Prefab hash to "is a building piece", filled lazily by Piece.
        /// </summary>
        private static readonly Dictionary<int, bool> _isPiece = new Dictionary<int, bool>();
        /// <summary>
        /// Horizontal distance at which a player's presence starts the build.
        /// </summary>
        internal static float BuildFrom = 500f;
        /// <summary>
        /// Private ZoneSystem method that makes a zone load around a point; BuildAhead needs it and
        /// gives up without it.
        /// </summary>
        private static readonly MethodInfo PokeZone = AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone");

        /// <summary>
        /// Spots found by KinFit for the places anchored to this one; Seek writes them out when
        /// this place's spot is chosen.
        /// </summary>
        private readonly List<KeyValuePair<Loc, Vector3>> _kinSpots = new List<KeyValuePair<Loc, Vector3>>();
        private readonly Dictionary<Loc, float> _kinYaw = new Dictionary<Loc, float>();

        internal void Take(LocDef d)
        {
            // Each field value is assigned as is, so reference-type fields end up shared with d.
            foreach (var f in DefFields) f.SetValue(this, f.GetValue(d));
        }

        /// <summary>Reads its blueprint from the build once: false when there is none or it is empty.</summary>
        internal bool Shape()
        {
            // Later calls return the first result: true only if a non-empty blueprint was read.
            if (_read) return _parts != null;
            _read = true;
            using (var s = typeof(Loc).Assembly.GetManifestResourceStream(
                       "RavenWatch.blueprints." + Id + ".txt"))
            {
                if (s == null) { Log("no blueprint in this build: it waits"); return false; }
                string[] lines;
                using (var r = new StreamReader(s, Encoding.UTF8))
                    lines = r.ReadToEnd().Replace("\r", "").Split('\n');
                // Parse also fills _marks with the blueprint's named spots.
                var parts = Blueprint.Parse(lines, _marks);
                if (parts.Count == 0) { Log("its blueprint is empty"); return false; }
                _parts = parts;
                _ground = Blueprint.GroundIn(lines);
                _rect = BlueprintGround.Footprint(parts);
            }
            // Room adds the set-aside margins, so the log shows both the footprint and the ground
            // it claims.
            var r2 = Room;
            Log("its blueprint: " + _parts.Count + " pieces, " + (_rect.X1 - _rect.X0).ToString("0") +
                " × " + (_rect.Z1 - _rect.Z0).ToString("0") + " m, its ground " +
                (r2.X1 - r2.X0).ToString("0") + " × " + (r2.Z1 - r2.Z0).ToString("0") + " m, ground " +
                _ground.ToString("0.00"));
            return true;
        }

        /// <summary>Its footprint with the ground set aside around it (none while it is tight).</summary>
        private BlueprintGround.Rect Room
        {
            get
            {
                // While tight, no margin is added; otherwise RoomAcross widens X and RoomAlong
                // widens Z on both sides, e.g. footprint X -5..5 with RoomAcross 3 gives -8..8.
                float a = Tight ? 0f : RoomAcross, l = Tight ? 0f : RoomAlong;
                return new BlueprintGround.Rect { X0 = _rect.X0 - a, X1 = _rect.X1 + a, Z0 = _rect.Z0 - l, Z1 = _rect.Z1 + l };
            }
        }

        private bool Tight
        {
            get
            {
                // The tight key makes a spot found in the tight pass stay tight after a reload.
                return _seekTight || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(KeyTight);
            }
        }

        /// <summary>Its spot and turn about the up-axis as its world key holds them.</summary>
        internal bool Where(out Vector3 at, out Quaternion rot)
        {
            at = Vector3.zero; rot = Quaternion.identity;
            // The key's value holds "x z yaw", optionally followed by ground height and origin
            // height, all in invariant culture.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(KeySpot, out string v)) return false;
            string[] f = v.Split(' ');
            // Fewer than three fields or an unreadable number means no spot.
            if (f.Length < 3 || !TryF(f[0], out float x) || !TryF(f[1], out float z) || !TryF(f[2], out float d))
                return false;
            float h;
            // Without a stored ground height, the world generator's height at x, z stands in.
            if (f.Length < 4 || !TryF(f[3], out h))
                h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;
            at = new Vector3(x, h, z);
            // Only the yaw is stored; the building is never tilted.
            rot = Quaternion.Euler(0f, d, 0f);
            return true;
        }

        /// <summary>Where its shape's origin stands: the frame's while it is framed, else from its spot key.</summary>
        internal bool Origin(out Vector3 at, out Quaternion rot)
        {
            // While framed, the frame gives the origin directly and the spot key is not read.
            if (ByFrame) return BlueprintFrame.Get(Id, out at, out rot);
            if (!Where(out at, out rot)) return false;
            // Where succeeded, so the key exists; it is read again here for the height fields.
            ZoneSystem.instance.GetGlobalKey(KeySpot, out string v);
            float h;
            string[] f = v.Split(' ');
            // The fifth field is the origin height itself. Otherwise the origin is the ground
            // minus _ground, and, when no ground was stored, minus Sink too. E.g. a generator
            // height of 30, _ground -0.15 and Sink 0.5 give 30 - (-0.15 + 0.5) = 29.65.
            if (f.Length >= 5 && TryF(f[4], out h)) at.y = h;
            else at.y -= _ground + (f.Length >= 4 ? 0f : Sink);
            return true;
        }

        internal bool HeightKnown
        {
            get
            {
                // True once the key carries the fifth (origin height) field, written by BuildAhead
                // or KeepHeight.
                return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(KeySpot, out string v) &&
                       v.Split(' ').Length >= 5;
            }
        }

        private void SetHeight(float ground, float origin)
        {
            // Keeps x, z and yaw from the current key and replaces any height fields with the two
            // given ones.
            if (!ZoneSystem.instance.GetGlobalKey(KeySpot, out string v)) return;
            string[] f = v.Split(' ');
            if (f.Length < 3) return;
            ZoneSystem.instance.SetGlobalKey(KeySpot + " " + f[0] + " " + f[1] + " " + f[2] + " " +
                                             F(ground) + " " + F(origin));
        }

        internal List<Vector3> Corners()
        {
            if (!Shape()) return null;
            // Starts at zero, so the top corner is never below the origin.
            float top = 0f;
            foreach (var pt in _parts) top = Mathf.Max(top, pt.Pos.y);
            // Local-space corners: the two opposite footprint corners at origin height, and the
            // first corner raised to the highest piece.
            return new List<Vector3>
            {
                new Vector3(_rect.X0, 0f, _rect.Z0),
                new Vector3(_rect.X1, 0f, _rect.Z1),
                new Vector3(_rect.X0, top, _rect.Z0)
            };
        }

        internal List<Vector3> Floors()
        {
            if (!Shape()) return null;
            List<Vector3> f = new List<Vector3>();
            foreach (var pt in _parts)
                if (LocFog.IsFloor(pt.Prefab)) f.Add(pt.Pos);
            return f;
        }

        internal List<Vector3> Roofs()
        {
            if (!Shape()) return null;
            List<Vector3> r = new List<Vector3>();
            foreach (var pt in _parts)
                if (LocFog.IsRoof(pt.Prefab)) r.Add(pt.Pos);
            return r;
        }

        internal float From(Vector3 p)
        {
            Vector3 at;
            Quaternion rot;
            // Uses the spot key only, not the frame; float.MaxValue means "no distance known",
            // which every caller's threshold rejects.
            if (!Shape() || !Where(out at, out rot)) return float.MaxValue;
            return FromAt(p, at, rot);
        }

        internal float FromAt(Vector3 p, Vector3 at, Quaternion rot)
        {
            if (!Shape()) return float.MaxValue;
            // The offset is flattened and turned into the blueprint's frame, so the footprint test
            // is a plain rectangle check; callers treat zero or less as inside.
            Vector3 d = p - at;
            d.y = 0f;
            return BlueprintGround.Outside(_rect, Quaternion.Inverse(rot) * d);
        }

        internal bool Built
        {
            get
            {
                return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(KeyBuilt);
            }
        }

        internal string Tell(Player p)
        {
            // The three replies cover no blueprint, no spot yet, and a spot with its distance from
            // the player and whether it stands.
            if (!Shape()) return Title + ": у цій збірці нема креслення «" + Id + "».";
            Vector3 at;
            Quaternion rot;
            if (!Where(out at, out rot)) return Title + ": місця в цьому світі ще не обрано (сервер шукає; дивись лог).";
            Vector3 d = at - p.transform.position;
            d.y = 0f;
            return Title + ": " + Mathf.RoundToInt(at.x) + " " + Mathf.RoundToInt(at.z) + ", " +
                   Mathf.RoundToInt(d.magnitude) + " м від тебе, " +
                   (Built ? "стоїть" : "чекає першого, хто підійде так близько, що вся ділянка завантажиться") + ".";
        }

        internal bool InNoBuild(Vector3 point)
        {
            // The no-build circle applies only once built and only with a positive radius.
            if (ZoneSystem.instance == null || NoBuild <= 0f || !Built) return false;
            if (!ZoneSystem.instance.GetGlobalKey(KeySpot, out string v)) return false;
            // the spot is parsed again only when its key changes
            if (!ReferenceEquals(v, _keyRead))
            {
                // Compared by reference: any new string from the game, even an equal one, is
                // parsed again.
                _keyRead = v;
                _known = Where(out _atKnown, out Quaternion rot2);
            }
            if (!_known) return false;
            float dx = point.x - _atKnown.x, dz = point.z - _atKnown.z;
            // Squared distances avoid a root; the circle is centred on the spot, not on the
            // footprint.
            return dx * dx + dz * dz <= NoBuild * NoBuild;
        }

        internal bool ByFrame
        {
            get
            {
                Vector3 at;
                Quaternion rot;
                // The frame counts only before the building is built and only while Blueprint.On
                // holds.
                return !Built && Blueprint.On && BlueprintFrame.Get(Id, out at, out rot);
            }
        }

        internal bool Stands { get { return Built || ByFrame; } }

        internal bool Anchor(out Vector3 at, out Quaternion rot)
        {
            // Same rule as ByFrame; otherwise the spot key gives the ground spot, not the origin
            // height.
            if (!Built && Blueprint.On && BlueprintFrame.Get(Id, out at, out rot)) return true;
            return Where(out at, out rot);
        }

        internal bool ToWorld(Vector3 local, out Vector3 world)
        {
            world = Vector3.zero;
            // Local blueprint coordinates go through the origin, so their heights follow the
            // stored origin height.
            if (!Shape() || !Origin(out Vector3 o, out Quaternion rot)) return false;
            world = o + rot * local;
            return true;
        }

        internal bool ToLocal(Vector3 world, out Vector3 local)
        {
            local = Vector3.zero;
            if (!Shape() || !Origin(out Vector3 o, out Quaternion rot)) return false;
            local = Quaternion.Inverse(rot) * (world - o);
            return true;
        }

        internal bool Turn(out Quaternion rot)
        {
            // Only the turn is wanted; the position is discarded.
            return Anchor(out _, out rot);
        }

        internal bool NamedAt(string name, out Vector3 world, out ZDO zdo)
        {
            zdo = null;
            // Resolves the named spot from the blueprint, then snaps to a real object of the same
            // prefab when one stands within 1.5 m.
            if (!NamedSpot(name, out world, out string prefab)) return false;
            zdo = ZdoNear(prefab, world);
            if (zdo != null) world = zdo.GetPosition();
            return true;
        }

        internal bool NamedSpot(string name, out Vector3 world)
        {
            return NamedSpot(name, out world, out _);
        }

        private bool NamedSpot(string name, out Vector3 world, out string prefab)
        {
            world = Vector3.zero;
            return LocParts.NameSpot(Id, name, out prefab, out Vector3 local) && ToWorld(local, out world);
        }

        private static ZDO ZdoNear(string prefab, Vector3 w)
        {
            if (FindObjects == null || ZDOMan.instance == null) return null;
            // Stored objects keep the stable hash of their prefab name, so the name is hashed the
            // same way to compare.
            int hash = StringExtensionMethods.GetStableHashCode(prefab);
            List<ZDO> found = new List<ZDO>();
            foreach (var z in Zones(w, 2f))
            {
                found.Clear();
                // Searches each zone within 2 m of the point and returns the first object of the
                // matching prefab within 1.5 m horizontally.
                FindObjects.Invoke(ZDOMan.instance, new object[] { z, found, new HashSet<ZoneSystem.SectorIndex>() });
                foreach (var d in found)
                {
                    if (d == null || d.GetPrefab() != hash) continue;
                    if (Utils.DistanceXZ(d.GetPosition(), w) < 1.5f) return d;
                }
            }
            return null;
        }

        private static IEnumerable<Vector2s> Zones(Vector3 c, float radius)
        {
            // The zones covering the square of the given half-width around c, both ends included.
            var lo = ZoneSystem.GetZone(c - new Vector3(radius, 0f, radius));
            var hi = ZoneSystem.GetZone(c + new Vector3(radius, 0f, radius));
            for (int x = lo.x; x <= hi.x; x++)
            for (int z = lo.y; z <= hi.y; z++)
                yield return new Vector2s((short)x, (short)z);
        }

        internal bool InAuthorCopy(Vector3 point)
        {
            // Unlike Holds, this uses the frame whether or not the place is built.
            return Blueprint.On && Shape() && BlueprintFrame.Get(Id, out Vector3 at, out Quaternion rot)
                && BlueprintGround.Outside(_rect, Quaternion.Inverse(rot) * (point - at)) <= 0f;
        }

        internal bool Keeps(Type t)
        {
            // && binds tighter than ||: chests are kept under LockChests, and the station types
            // are kept under LockStations.
            return LockChests && t == typeof(Container) ||
                   LockStations && (t == typeof(CraftingStation) || t == typeof(Smelter)
                   || t == typeof(CookingStation) || t == typeof(Fermenter) ||
                      t == typeof(Beehive));
        }

        /// <summary>A point 3 m before the front of its footprint.</summary>
        internal Vector3 BeforeFront(Vector3 at, Quaternion rot)
        {
            // +Z is the front: Z1 is the footprint's front edge in local space, and the point lies
            // 3 m past it, turned into the world.
            return at + rot * new Vector3(0f, 0f, _rect.Z1 + 3f);
        }

        internal bool Holds(Vector3 point)
        {
            Vector3 at;
            Quaternion rot;
            // Uses the frame before the building is built, the spot afterwards; the test covers
            // the footprint only, not the room.
            return Shape() && Anchor(out at, out rot) &&
                   BlueprintGround.Outside(_rect, Quaternion.Inverse(rot) * (point - at)) <= 0f;
        }

        /// <summary>Once a second: its map mark and the check of its frame against its pieces.</summary>
        internal void Tick()
        {
            if (Time.time < _nextLook) return;
            // Throttles both jobs to once a second.
            _nextLook = Time.time + 1f;
            ShowMapMark();
            CheckFrame();
        }

        private void CheckFrame()
        {
            string spot = "";
            // Only clients with a world and a built place check the frame; anything else clears
            // the result.
            if (ZNet.instance == null || ZNet.instance.IsDedicated() || ZoneSystem.instance == null ||
                !ZoneSystem.instance.GetGlobalKey(KeySpot, out spot) || !Built)
            { _frameFor = null; FrameOffBy = -1f; return; }
            // The check runs once per spot-key value.
            if (spot == _frameFor) return;
            FrameOffBy = -1f;
            // The origin height must be stored first, or ToWorld would use a derived height.
            if (!Shape() || !HeightKnown) return;
            var all = LocParts.All(Id);
            if (all.Count == 0) return;
            _frameFor = spot;
            float worst = 0f;
            int n = 0;
            foreach (var view in all)
            {
                // At most eight pieces are sampled; pieces with a Rigidbody are left out, since
                // they can move away from their blueprint spot.
                if (n >= 8) break;
                if (view.GetComponent<Rigidbody>() != null) continue;
                if (!LocParts.Place(view, out string pid, out Vector3 local) || pid != Id) continue;
                if (!ToWorld(local, out Vector3 g)) continue;
                // Worst 3D distance between where the blueprint puts a piece and where it stands.
                worst = Mathf.Max(worst, Vector3.Distance(g, view.transform.position));
                n++;
            }
            if (n == 0) return;
            FrameOffBy = worst;
            // Any sample beyond FrameOff marks the whole frame as off.
            if (worst > FrameOff)
                Log("its frame is off its own pieces by up to " + worst.ToString("0.00") + " m (" + n +
                    " pieces): its shots, named spots, fog and cold are off by that — Where's height or turn is wrong");
            else Log("its frame fits its pieces (" + n + " pieces, at most " + worst.ToString("0.000") + " m)");
        }

        private void ShowMapMark()
        {
            if (Minimap.instance == null) return;
            // An empty MapMark condition means no mark at all.
            bool on = MapMark.Length > 0;
            var me = Player.m_localPlayer;
            // The mark shows only when the local player meets the story condition; condition
            // errors go to the log.
            on = on && me != null && StoryCond.Holds(me, MapMark, e => Log("mapmark: " + e), false);
            if (on && Shape() && Where(out Vector3 at, out Quaternion rot))
                StoryMap.Set(MarkKey, at, Lang.T(Title), NoBuild);
            else StoryMap.Clear(MarkKey);
        }

        /// <summary>
        /// Set by a plain rebuild so the next build does not reject its own spot for player
        /// buildings nearby.
        /// </summary>
        private bool Again
        { get { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(KeyAgain); } }

        private static string F(float v)
        {
            // Invariant culture and at most two decimals keep the stored key readable by TryF on
            // any locale.
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static bool TryF(string s, out float v)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        internal void Log(string s)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Loc " + Id + ": " + s);
        }

        internal void RegisterRpcs()
        {
            // Registers only once per ZRoutedRpc instance; a new session's instance gets a fresh
            // registration.
            if (ZRoutedRpc.instance == null || ReferenceEquals(_rpcOn, ZRoutedRpc.instance)) return;
            _rpcOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register(Rpc("Rebuild"), new Action<long>(OnRebuild));
        }

        internal void AskRebuild()
        {
            // Sends the request to the server, which checks rights in OnRebuild.
            ZRoutedRpc.instance.InvokeRoutedRPC(Plugin.ServerPeerId(), Rpc("Rebuild"));
        }

        private void OnRebuild(long sender)
        {
            // Only the server acts, and only for admins.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Plugin.IsAdminSender(sender)) return;
            Rebuild(sender, false);
        }

        /// <summary>The job files for this place (<Id>.unlight, <Id>.move, <Id>.rebuild), each taken
        /// once on the world it names (or any world when it names none).</summary>
        private void Jobs()
        {
            if (!Blueprint.On) return;
            // The unlight job sets the hearth to level 0, drops the next and sub keys and sets the
            // state key back to 1.
            if (Job("unlight")) { LocHearth.SetLevel(this, 0); ZoneSystem.instance.RemoveGlobalKey(KeyNext); ZoneSystem.instance.RemoveGlobalKey(KeySub); ZoneSystem.instance.SetGlobalKey(KeyState + " 1"); Log("the author's job: its hearth cold again, its first state"); }
            string dir = Blueprint.Root, at = Path.Combine(dir, Id + ".move"), re = Path.Combine(dir, Id + ".rebuild");
            // A move job wins over a rebuild job; a rebuild file left beside it waits for a later
            // tick.
            bool moveJob = File.Exists(at);
            bool restore = !moveJob && File.Exists(re);
            if (!moveJob && !restore) return;
            string world = "";
            // An unreadable file leaves the world name empty, which counts as any world.
            try { world = File.ReadAllText(moveJob ? at : re, Encoding.UTF8).Trim(); }
            catch (Exception e) { Log("job file: " + e.Message); }
            // A job naming another world is left in place for that world.
            if (world.Length > 0 && world != ZNet.instance.GetWorldName()) return;
            // The file is deleted before acting, so each job runs at most once; when it cannot be
            // deleted, nothing is done.
            try { File.Delete(moveJob ? at : re); }
            catch (Exception e) { Log("job file not taken: " + e.Message); return; }
            Log("the author's job: " + (moveJob ? "a new place" : "built again"));
            // The server's own session ID as sender keeps Rebuild from replying to a remote peer.
            Rebuild(ZDOMan.GetSessionID(), moveJob);
        }

        private bool Job(string what)
        {
            string f = Path.Combine(Blueprint.Root, Id + "." + what);
            if (!File.Exists(f)) return false;
            string w = "";
            try { w = File.ReadAllText(f, Encoding.UTF8).Trim(); }
            catch (Exception e) { Log("job file: " + e.Message); }
            if (w.Length > 0 && w != ZNet.instance.GetWorldName()) return false;
            try { File.Delete(f); }
            catch (Exception e) { Log("job file not taken: " + e.Message); return false; }
            return true;
        }

        private void Rebuild(long sender, bool move)
        {
            // Without a spot or blueprint there is nothing to take away; only a remote asker is
            // told.
            if (!Where(out Vector3 at, out Quaternion rot) || !Shape())
            { if (sender != ZDOMan.GetSessionID()) Plugin.ReplyTo(sender, Title + ": місця ще нема або нема креслення."); return; }
            // Pieces are removed while the old spot key still locates them.
            int wiped = RemovePieces(at);
            ZoneSystem.instance.RemoveGlobalKey(KeyBuilt);
            // A move clears the again key because the new spot gets the full checks; a plain
            // rebuild sets it so BuildAhead skips the player-building check at the same spot.
            if (move) ZoneSystem.instance.RemoveGlobalKey(KeyAgain);
            else ZoneSystem.instance.SetGlobalKey(KeyAgain);
            if (move)
            {
                // Without a spot, ServerTick seeks a new one after two seconds.
                ZoneSystem.instance.RemoveGlobalKey(KeySpot);
                _gaveUp = false;
                _nextSeek = Time.time + 2f;
                // the places that stand beside it are moved along with it
                foreach (var o in Locs.All)
                    if (!ReferenceEquals(o, this) && o.Near == Id)
                    {
                        // Built anchored places are moved the same way, which recurses to their
                        // own anchored places; unbuilt ones just lose their spot and are placed
                        // again beside the new one.
                        if (o.Built) o.Rebuild(ZDOMan.GetSessionID(), true);
                        else ZoneSystem.instance.RemoveGlobalKey(o.KeySpot);
                    }
            }
            Log("taken away for building again (" + wiped + " pieces)" + (move ? ", its place sought anew" : ""));
            // Replies to a remote asker, or to the host player when the job came from the server
            // itself.
            if (sender != ZDOMan.GetSessionID() || Player.m_localPlayer != null)
                Plugin.ReplyTo(sender, Title + ": прибрано " + wiped + " деталей. Постане знову з нового креслення.");
        }

        /// <summary>Removes the pieces marked as this place's own: by its id, or unnamed blueprint
        /// pieces standing on its footprint.</summary>
        private int RemovePieces(Vector3 at)
        {
            int n = 0;
            var list = new List<ZDO>();
            // Searches the zones within Reach plus AwayFromPlaces of the spot.
            foreach (var z in Zones(at, Reach() + AwayFromPlaces))
            {
                list.Clear();
                if (FindObjects != null) FindObjects.Invoke(ZDOMan.instance, new object[] { z, list, new HashSet<ZoneSystem.SectorIndex>() });
                foreach (var d in list)
                {
                    if (d == null) continue;
                    string holder = d.GetString("RavenWatch_bpOf", "");
                    // A piece is removed when it carries this place's id, or when it carries no id
                    // but the blueprint mark and stands within 1 m of the footprint.
                    if (holder == Id || holder.Length == 0 && d.GetInt("RavenWatch_bp", 0) == 1 && From(d.GetPosition()) < 1f)
                    {
                        // The server takes ownership before destroying the object.
                        d.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(d);
                        n++;
                    }
                }
            }
            return n;
        }

        /// <summary>On the server: its jobs, its height and wild once built; else its build once a
        /// player is near its spot, or the search for a spot.</summary>
        internal void ServerTick()
        {
            // A new ZNet instance means a new world: seek flags, blueprint and kin caches are
            // reset and the blueprint is read again.
            if (ZNet.instance != _world)
            {
                _world = ZNet.instance;
                _seeking = _gaveUp = _building = _seekTight = false;
                _nextSeek = 0f;
                _read = false;
                _parts = null;
                _marks.Clear();
                _kinSpots.Clear();
                _kinYaw.Clear();
            }
            // Runs only on the server, never while a seek runs, and no sooner than _nextSeek.
            if (_seeking || Time.time < _nextSeek || ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZoneSystem.instance == null || WorldGenerator.instance == null || ZDOMan.instance == null) return;
            // Five seconds between passes unless other code pushes _nextSeek later.
            _nextSeek = Time.time + 5f;
            if (!ZoneSystem.instance.LocationsGenerated) return;   // the world's own places come first
            // Jobs come before the built check, so a rebuild job that clears the built key leads
            // straight into building again.
            if (Shape()) Jobs();
            if (Shape() && Built)
            {
                KeepHeight();
                WildOnce();
                return;
            }
            if (!Shape()) return;
            // With a spot, the tick only waits for a nearby player; it never seeks again.
            if (Where(out Vector3 at, out Quaternion rot))
            {
                // The static flag keeps builds of different places from overlapping.
                if (!_building && !_oneAtATime && SomeoneWithin(at, BuildFrom))
                {
                    _building = _oneAtATime = true;
                    Plugin.Instance.StartCoroutine(BuildAhead(at, rot));
                }
                return;
            }
            // Centre fails while the anchor place has no spot, so this place waits for it.
            if (_gaveUp || !Centre(out Vector3 centre)) return;
            _seeking = true;
            Plugin.Instance.StartCoroutine(Seek(centre));
        }

        /// <summary>Seeks its spot around the centre, a few tries a frame: in its biome, even and dry,
        /// on zones the game has not made yet, clear of other places, the game's locations and
        /// buildings, with room beside it for the places anchored to it. When nothing fits, it
        /// seeks again tight (no set-aside ground) out to Far, and then gives up.</summary>
        private IEnumerator Seek(Vector3 centre)
        {
            ZNet world = ZNet.instance;
            System.Random rnd = new System.Random();
            // Spots crossed out earlier are never tried again.
            HashSet<string> crossed = Crossed();
            List<Loc> kin = Locs.All.FindAll(o => !ReferenceEquals(o, this) && o.Near == Id);
            try
            {
                // Pass 0 uses the room and Max; pass 1 drops the room, for this place and its
                // anchored places, and reaches out to Far.
                for (int pass = 0; pass < 2; pass++)
                {
                    if (pass == 1) { SetTight(kin, true); Log("no spot with room around it: sought again tight, out to " + F(Far) + " m"); }
                    float max = pass == 0 ? Max : Mathf.Max(Max, Far);
                    for (int i = 0; i < Tries; i++)
                    {
                        // Yields every PerFrame tries and stops when the world changed meanwhile.
                        if (i % PerFrame == 0)
                        {
                            yield return null;
                            if (ZNet.instance != world || ZoneSystem.instance == null || WorldGenerator.instance == null) yield break;
                        }
                        float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                        // The radius lies between Min and the pass's max, measured from the
                        // centre.
                        float r = Min + (float)rnd.NextDouble() * (max - Min);
                        Vector3 c = new Vector3(centre.x + Mathf.Cos(a) * r, 0f, centre.z + Mathf.Sin(a) * r);
                        float yaw = (float)rnd.NextDouble() * 360f;
                        Quaternion q = Quaternion.Euler(0f, yaw, 0f);
                        // Cheap tests run first; KinFit runs last because it searches spots for
                        // every anchored place.
                        if (crossed.Contains(SpotId(c)) || !Land(c, q) || !Even(c, q) || !Fresh(c) || NearStory(c) ||
                            NearPlace(c, q) || NearBuilding(c, q, false) || !KinFit(c, q, rnd)) continue;
                        // Only x, z and yaw are stored now; the heights are added when the
                        // building is built.
                        ZoneSystem.instance.SetGlobalKey(KeySpot + " " + F(c.x) + " " + F(c.z) + " " + F(yaw));
                        // The tight state is persisted so Room stays tight for this spot after a
                        // reload.
                        if (_seekTight) ZoneSystem.instance.SetGlobalKey(KeyTight);
                        foreach (var kv in _kinSpots)
                        {
                            ZoneSystem.instance.SetGlobalKey(kv.Key.KeySpot + " " + F(kv.Value.x) + " " + F(kv.Value.z) + " " + F(_kinYaw[kv.Key]));
                            if (kv.Key._seekTight) ZoneSystem.instance.SetGlobalKey(kv.Key.KeyTight);
                        }
                        Log("its spot " + SpotId(c) + " found in " + (i + 1) + " tries" + (_seekTight ? " (tight)" : "") +
                            (_kinSpots.Count > 0 ? ", with " + _kinSpots.Count + " beside it" : ""));
                        yield break;
                    }
                }
                // After both passes fail, the tight state is dropped and seeking stops until a new
                // world or a move.
                SetTight(kin, false);
                _gaveUp = true;
                Log("no spot found in " + (2 * Tries) + " tries: it waits for a new world or a move");
            }
            finally { _seeking = false; }
        }

        /// <summary>Where the seeking starts from: its anchor place's spot, or the start temple when it has none.</summary>
        private bool Centre(out Vector3 centre)
        {
            centre = Vector3.zero;
            // With no anchor, the start temple is the centre, or the world origin when it is not
            // found; either way the seek can go on.
            if (Near.Length == 0)
            {
                if (ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero,
                        out ZoneSystem.LocationInstance st))
                    centre = st.m_position;
                return true;
            }
            var ab = Locs.Get(Near);
            // An anchor must exist, differ from this place and already have a spot.
            return ab != null && !ReferenceEquals(ab, this) && ab.Where(out centre, out _);
        }

        private void SetTight(List<Loc> kin, bool on)
        {
            _seekTight = on;
            // Turning tight off also removes the persisted key; turning it on writes no key.
            if (!on) ZoneSystem.instance.RemoveGlobalKey(KeyTight);
            foreach (var o in kin)
            {
                o._seekTight = on;
                if (!on) ZoneSystem.instance.RemoveGlobalKey(o.KeyTight);
            }
        }

        /// <summary>Finds a spot beside the given one for each place anchored to this one that has none yet.</summary>
        private bool KinFit(Vector3 c, Quaternion q, System.Random rnd)
        {
            // Cleared each call, so only the last successful call's spots remain for Seek to
            // write.
            _kinSpots.Clear();
            _kinYaw.Clear();
            foreach (var o in Locs.All)
            {
                // Skips anchored places that have no blueprint or already have a spot.
                if (ReferenceEquals(o, this) || o.Near != Id || !o.Shape() || o.Where(out _, out _)) continue;
                // One anchored place that cannot fit rejects this candidate spot.
                if (!o.TryBeside(this, c, q, rnd, out Vector3 found, out float buildYaw)) return false;
                _kinSpots.Add(new KeyValuePair<Loc, Vector3>(o, found));
                _kinYaw[o] = buildYaw;
            }
            return true;
        }

        internal bool TryBeside(Loc by, Vector3 at, Quaternion rot, System.Random rnd, out Vector3 found, out float yaw)
        {
            found = Vector3.zero;
            yaw = 0f;
            HashSet<string> crossed = Crossed();
            // Reach minus its 6 m pad, i.e. the room's corner radius.
            float edge = Reach() - 6f;
            for (int i = 0; i < KinTries; i++)
            {
                float min = Min, max = Max;
                // For edge places, the sample ring is widened by this place's radius and by the
                // anchor's reach; the exact gap is then measured below.
                if (Edge) { min += edge; max += edge + by.Reach(); }
                float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float r = min + (float)rnd.NextDouble() * (max - min);
                Vector3 h = new Vector3(at.x + Mathf.Cos(a) * r, 0f, at.z + Mathf.Sin(a) * r);
                if (Edge)
                {
                    // The gap between the anchor's footprint and this place's own room edge must
                    // lie between Min and Max.
                    float d = by.FromAt(h, at, rot) - edge;
                    if (d < Min || d > Max) continue;
                }
                else
                {
                    Vector3 step = h - at;
                    step.y = 0f;
                    // Otherwise the centres must be at least both reaches plus AwayFromStory
                    // apart.
                    if (step.magnitude < Reach() + by.Reach() + AwayFromStory) continue;
                }
                Vector3 look = at - h;
                look.y = 0f;
                // The yaw makes this place face its anchor.
                float turn = Quaternion.LookRotation(look.normalized, Vector3.up).eulerAngles.y;
                Quaternion flatten = Quaternion.Euler(0f, turn, 0f);
                // Anchored places skip Fresh, and their NearBuilding check ignores
                // blueprint-marked pieces.
                if (!crossed.Contains(SpotId(h)) && Land(h, flatten) && Even(h, flatten) && !NearStory(h) &&
                    !NearPlace(h, flatten) && !NearBuilding(h, flatten, true))
                {
                    found = h;
                    yaw = turn;
                    return true;
                }
            }
            return false;
        }

        /// <summary>A grid over its room (grown by the margin), in the world.</summary>
        private IEnumerable<Vector3> Points(Vector3 c, Quaternion q, float grow)
        {
            BlueprintGround.Rect r = Room;
            // The 0.01 lets the far edge in despite float drift, and Mathf.Min keeps that last
            // point from going past it; e.g. a range -6..6 at step 3 gives -6, -3, 0, 3, 6.
            for (float x = r.X0 - grow; x <= r.X1 + grow + 0.01f; x += Step)
            for (float z = r.Z0 - grow; z <= r.Z1 + grow + 0.01f; z += Step)
                yield return c + q * new Vector3(Mathf.Min(x, r.X1 + grow), 0f, Mathf.Min(z, r.Z1 + grow));
        }

        private bool Land(Vector3 c, Quaternion q)
        {
            float m = GroundMargin;
            BlueprintGround.Rect r = Room;
            // The four corners of the room grown by the margin, plus the centre, are tried before
            // the full grid.
            Vector3[] corners =
            {
                new Vector3(r.X0 - m, 0f, r.Z0 - m), new Vector3(r.X1 + m, 0f, r.Z0 - m),
                new Vector3(r.X0 - m, 0f, r.Z1 + m), new Vector3(r.X1 + m, 0f, r.Z1 + m), Vector3.zero
            };
            foreach (var k in corners)
            {
                Vector3 w = c + q * k;
                // Every sample must be in this place's biome.
                if (WorldGenerator.instance.GetBiome(w.x, w.z, 0.02f, false) != Biome) return false;
            }
            foreach (var p in Points(c, q, m))
                if (WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false) != Biome) return false;
            return true;
        }

        private bool Even(Vector3 c, Quaternion q)
        {
            List<float> heights = new List<float>();
            foreach (var p in Points(c, q, 0f)) heights.Add(WorldGenerator.instance.GetHeight(p.x, p.z));
            heights.Sort();
            // Median generator height over the room's grid.
            float mid = heights[heights.Count / 2];
            float water = ZoneSystem.instance.m_waterLevel;
            // Fails when the ground drops or rises more than FlatGen from the median, or the
            // median is within 2 m of the water level.
            if (mid - heights[0] > FlatGen || heights[heights.Count - 1] - mid > FlatGen || mid < water + 2f) return false;
            // No point of the room grown by the margin may be within 0.5 m of the water level.
            foreach (var p in Points(c, q, GroundMargin))
                if (WorldGenerator.instance.GetHeight(p.x, p.z) < water + 0.5f) return false;
            return true;
        }

        /// <summary>Whether none of the zones under it has been generated yet.</summary>
        private bool Fresh(Vector3 c)
        {
            HashSet<Vector2s> generated = GeneratedZones != null
                ? GeneratedZones.GetValue(ZoneSystem.instance) as HashSet<Vector2s>
                : null;
            // Without the generated-zone set, no spot counts as fresh.
            if (generated == null) return false;
            // Any already generated zone within Reach plus Clear rejects the spot.
            foreach (var z in Zones(c, Reach() + Clear))
                if (generated.Contains(z)) return false;
            return true;
        }

        internal float Reach()
        {
            BlueprintGround.Rect r = Room;
            float x = Mathf.Max(Mathf.Abs(r.X0), Mathf.Abs(r.X1));
            float z = Mathf.Max(Mathf.Abs(r.Z0), Mathf.Abs(r.Z1));
            // The distance from the origin to the room's farthest corner plus 6 m; e.g. X -8..10
            // and Z -5..5 give sqrt(10² + 5²) ≈ 11.18 + 6 = 17.18.
            return Mathf.Sqrt(x * x + z * z) + 6f;
        }

        private bool NearStory(Vector3 c)
        {
            foreach (var o in Locs.All)
            {
                // Edge places do not keep the story gap from their own anchor.
                if (ReferenceEquals(o, this) || Edge && o.Id == Near) continue;
                if (!o.Shape() || !o.Where(out Vector3 at, out _)) continue;
                Vector3 d = at - c;
                d.y = 0f;
                float need = Reach() + o.Reach() + AwayFromStory;
                // An Apart entry on either side can only raise the needed distance.
                if (Apart.TryGetValue(o.Id, out float apart) || o.Apart.TryGetValue(Id, out apart))
                    need = Mathf.Max(need, apart);
                if (d.magnitude < need) return true;
            }
            return false;
        }

        private bool NearPlace(Vector3 c, Quaternion q)
        {
            Quaternion inv = Quaternion.Inverse(q);
            // Game locations are looked up by zone within Reach plus 64 m.
            foreach (var z in Zones(c, Reach() + 64f))
            {
                if (!ZoneSystem.instance.m_locationInstances.TryGetValue(z, out ZoneSystem.LocationInstance li)) continue;
                // Locations without a definition count with a 32 m radius.
                float radius = li.m_location != null
                    ? Mathf.Max(li.m_location.m_exteriorRadius, li.m_location.m_interiorRadius)
                    : 32f;
                Vector3 d = li.m_position - c;
                d.y = 0f;
                // The location's centre must lie outside the room by more than its radius plus
                // AwayFromPlaces.
                if (BlueprintGround.Outside(Room, inv * d) < radius + AwayFromPlaces) return true;
            }
            return false;
        }

        /// <summary>Whether a player-built piece stands on or near its room (its own marked pieces
        /// left out when asked).</summary>
        private bool NearBuilding(Vector3 c, Quaternion q, bool skipMarked)
        {
            if (FindObjects == null) return false;
            Quaternion inv = Quaternion.Inverse(q);
            BlueprintGround.Rect room = Room;
            var list = new List<ZDO>();
            foreach (var z in Zones(c, Reach() + Clear))
            {
                list.Clear();
                FindObjects.Invoke(ZDOMan.instance, new object[] { z, list, new HashSet<ZoneSystem.SectorIndex>() });
                foreach (var d in list)
                {
                    // Objects without a creator are not player-built and are ignored, as are
                    // non-piece prefabs.
                    if (d == null || d.GetLong(ZDOVars.s_creator, 0L) == 0L || !Piece(d.GetPrefab())) continue;
                    if (skipMarked && d.GetInt("RavenWatch_bp", 0) == 1) continue;
                    Vector3 p = d.GetPosition() - c;
                    p.y = 0f;
                    // Any player piece within Clear of the room rejects the spot.
                    if (BlueprintGround.Outside(room, inv * p) < Clear) return true;
                }
            }
            return false;
        }

        private static bool Piece(int hash)
        {
            if (_isPiece.TryGetValue(hash, out bool piece)) return piece;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            // A prefab the scene does not know counts as a piece; the answer is cached either way.
            piece = prefab == null || prefab.GetComponent<Piece>() != null;
            _isPiece[hash] = piece;
            return piece;
        }

        private HashSet<string> Crossed()
        {
            HashSet<string> spots = new HashSet<string>();
            // The crossed-out key holds comma-separated "x/z" spot ids.
            if (ZoneSystem.instance.GetGlobalKey(KeyNo, out string v))
                foreach (string s in v.Split(','))
                    if (s.Length > 0) spots.Add(s);
            return spots;
        }

        private static string SpotId(Vector3 c)
        {
            // Spots are compared at whole-metre precision.
            return Mathf.RoundToInt(c.x) + "/" + Mathf.RoundToInt(c.z);
        }

        /// <summary>Turns its spot down for good and lets it seek another.</summary>
        internal void CrossOut(Vector3 at, string why)
        {
            HashSet<string> spots = Crossed();
            spots.Add(SpotId(at));
            // The new id is added and the whole list is written back.
            ZoneSystem.instance.SetGlobalKey(KeyNo + " " + string.Join(",", new List<string>(spots).ToArray()));
            ZoneSystem.instance.RemoveGlobalKey(KeySpot);
            ZoneSystem.instance.RemoveGlobalKey(KeyAgain);
            // Unbuilt anchored places lose their spots so they are placed again around the new
            // one.
            foreach (var o in Locs.All)
                if (!ReferenceEquals(o, this) && o.Near == Id && !o.Built)
                    ZoneSystem.instance.RemoveGlobalKey(o.KeySpot);
            Log("its place " + SpotId(at) + " crossed out (" + why + "): another is sought");
            // ServerTick seeks again after two seconds.
            _nextSeek = Time.time + 2f;
        }

        private static bool SomeoneWithin(Vector3 at, float m)
        {
            var me = Player.m_localPlayer;
            // Counts the host's own player and each ready peer's reference position.
            if (me != null && Utils.DistanceXZ(me.transform.position, at) < m) return true;
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && Utils.DistanceXZ(peer.GetRefPos(), at) < m) return true;
            return false;
        }

        /// <summary>Writes the height of its origin read from its own built pieces, where its key lacks it.</summary>
        private void KeepHeight()
        {
            if (HeightKnown) return;
            // A player must be near, since only then are the place's pieces loaded to read from.
            if (!Origin(out Vector3 at, out Quaternion rot) || !SomeoneWithin(at, Reach() + 40f)) return;
            List<float> offs = new List<float>();
            foreach (var view in LocParts.All(Id))
            {
                // Up to nine placed pieces are sampled; each gives the origin height as its world
                // height minus its local height.
                if (offs.Count >= 9) break;
                if (view.GetComponent<Rigidbody>() == null && LocParts.Place(view, out string pid, out Vector3 local) && pid == Id)
                    offs.Add(view.transform.position.y - local.y);
            }
            if (offs.Count == 0) return;
            offs.Sort();
            // The median resists a single moved piece.
            float origin = offs[offs.Count / 2];
            // The ground field is the origin plus _ground, the inverse of how Origin derives the
            // origin.
            SetHeight(origin + _ground, origin);
            Log("its origin " + origin.ToString("0.00") + " from its own pieces (built before its key held it): its shots and spots were read " +
                (at.y - origin).ToString("0.00") + " m off till now");
        }

        private void WildOnce()
        {
            // Runs once per world, guarded by the wild key.
            if (ZoneSystem.instance.GetGlobalKey(KeyWild)) return;
            if (!Where(out Vector3 at, out Quaternion rot)) return;
            int n = BlueprintGround.Clear(Room, at, rot);
            ZoneSystem.instance.SetGlobalKey(KeyWild);
            Log("its ground cleared of the wild by the new rule: " + n + " taken away");
        }

        /// <summary>Loads its zones, checks and levels its ground and spawns its blueprint there.</summary>
        private IEnumerator BuildAhead(Vector3 at, Quaternion rot)
        {
            ZNet world = ZNet.instance;
            bool done = false;
            try
            {
                // Without the zone-poking method, it retries after RetryIn.
                if (PokeZone == null)
                {
                    Log("the game changed (PokeLocalZone): it cannot be built");
                    _nextSeek = Time.time + RetryIn;
                    yield break;
                }
                // A player building found at build time crosses the spot out, unless this is a
                // plain rebuild.
                if (!Again && NearBuilding(at, rot, true))
                {
                    CrossOut(at, "a player's building near");
                    yield break;
                }
                // Zones within Reach plus ZonePad of the spot must all be loaded.
                List<Vector2s> zones = new List<Vector2s>(Zones(at, Reach() + ZonePad));
                float until = Time.time + ZonesWait;
                while (true)
                {
                    if (ZNet.instance != world || ZoneSystem.instance == null) yield break;
                    bool poked = false, loaded = true;
                    foreach (var z in zones)
                    {
                        // A poke that reports work waits FramesAZone frames before polling the
                        // zones again; otherwise each zone's loaded state is checked.
                        if ((bool)PokeZone.Invoke(ZoneSystem.instance, new object[] { z }))
                        {
                            poked = true;
                            loaded = false;
                            break;
                        }
                        if (!ZoneSystem.instance.IsZoneLoaded(z)) loaded = false;
                    }
                    if (loaded) break;
                    // Loading gets ZonesWait seconds, then the build retries after RetryIn.
                    if (Time.time > until)
                    {
                        Log("its zones did not load in " + ZonesWait + " s: tried again later");
                        _nextSeek = Time.time + RetryIn;
                        yield break;
                    }
                    for (int wait = poked ? FramesAZone : 1; wait > 0; wait--) yield return null;
                }
                while (Blueprint.Placing) yield return null;
                if (ZNet.instance != world || ZoneSystem.instance == null) yield break;
                foreach (var z in zones) PokeZone.Invoke(ZoneSystem.instance, new object[] { z });
                // Seen tells a ground truly checked and found wrong, which crosses the spot out,
                // from one not read yet, which only retries later.
                BlueprintGround.Fit fit = BlueprintGround.Check(Room, at, rot);
                if (!fit.Ok)
                {
                    if (fit.Seen) CrossOut(at, "ground: " + fit.Why);
                    else
                    {
                        Log("its ground not read yet: " + fit.Why);
                        _nextSeek = Time.time + RetryIn;
                    }
                    yield break;
                }
                float land = WorldGenerator.instance.GetHeight(at.x, at.z);
                // The read ground must be within HeightsOff of the generator's height, or the
                // build is put off.
                if (Mathf.Abs(fit.Ground - land) > HeightsOff)
                {
                    Log("its ground reads " + fit.Ground.ToString("0.0") + ", the land says " + land.ToString("0.0") +
                        ": tried again later");
                    _nextSeek = Time.time + RetryIn;
                    yield break;
                }
                // Removes pieces of an earlier build that broke off.
                int old = RemovePieces(at);
                if (old > 0) Log("took away " + old + " pieces of a build that never finished");
                // E.g. ground 30, _ground -0.15 and Sink 0.5 put the origin at 29.65 and store
                // ground 29.5.
                at.y = fit.Ground - _ground - Sink;
                SetHeight(fit.Ground - Sink, at.y);
                Log("its height " + (fit.Ground - Sink).ToString("0.00") + " (the land at its middle " +
                    land.ToString("0.00") + ")");
                // Levels the room to the read ground; grass is kept only when Grass is set.
                string level = BlueprintGround.Level(Room, at, rot, fit.Ground, !Grass, Floors(), BareRound);
                BlueprintGround.Forget();
                // The wild key is set here, so WildOnce does not clear this ground again once
                // built.
                ZoneSystem.instance.SetGlobalKey(KeyWild);
                Log("building at " + SpotId(at) + ": " + level);
                done = false;
                // The callback alone marks the build as finished and sets the built key.
                Blueprint.Spawn(_parts, _marks, at, rot, Id, IsLandmark, (int made, int missing) =>
                {
                    done = true;
                    Log("it stands: " + made + " pieces" + (missing > 0 ? ", " + missing + " unknown to this game" : ""));
                    // The built key is written only when the world that started the build is still
                    // loaded.
                    if (ZNet.instance != world || ZoneSystem.instance == null) return;
                    ZoneSystem.instance.SetGlobalKey(KeyBuilt);
                    ZoneSystem.instance.RemoveGlobalKey(KeyAgain);
                    Log("built (" + made + " pieces)");
                });
                while (!done && Blueprint.Placing && ZNet.instance == world) yield return null;
                // Without the callback the build retries later; RemovePieces takes away any
                // partial pieces on that attempt.
                if (!done)
                {
                    Log("its building broke off: taken away and tried again in " + RetryIn + " s");
                    _nextSeek = Time.time + RetryIn;
                }
            }
            finally
            {
                // Released on every exit, so the next build can start.
                _building = false;
                _oneAtATime = false;
            }
        }

        /// <summary>Pieces near the outer edge of its footprint, and its roofs.</summary>
        private bool IsLandmark(Blueprint.Part pt)
        {
            // The smallest distance from the piece to any footprint edge; e.g. X0 -10, X1 10 and x
            // 7 give 3, which is within OuterWithin.
            float edge = Mathf.Min(Mathf.Min(pt.Pos.x - _rect.X0, _rect.X1 - pt.Pos.x),
                Mathf.Min(pt.Pos.z - _rect.Z0, _rect.Z1 - pt.Pos.z));
            return edge <= OuterWithin || LocFog.IsRoof(pt.Prefab);
        }
    }

}
