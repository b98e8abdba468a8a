using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// One thing for a step's where-string. A bare or part-named location is a
    /// place of the story. The authorial forms stay for what is not a
    /// location: npc.name, player, sky, and marks made in the world. bird is
    /// the raven's current glide position. None guesses: not found is false.
    /// These feed camera angles, targets, walk endpoints and sounds.
    /// </summary>
    internal static class StoryWhere
    {
        /// <summary>
        /// Suffix that turns a player or npc where-string into the thing they hold, e.g.
        /// "npc.smith.thing".
        /// </summary>
        private const string Thing = ".thing";
        internal delegate bool FindFn(string rest, out Vector3 at);

        internal static readonly Dictionary<string, FindFn> Prefixed =
            new Dictionary<string, FindFn> { { "npc.", (string rest, out Vector3 at) => {
                bool body = rest.EndsWith(Thing);
                NpcActor n = Person(body ? rest.Substring(0, rest.Length - Thing.Length) : rest);
                at = n != null ? n.transform.position : Vector3.zero;
                // With the .thing suffix an actor without a thing yields false, even though the
                // actor was found.
                return n != null && (!body || StoryProps.ThingAt(n.gameObject, out at));
            } } };
        private static readonly Dictionary<string, FindFn> Words = new Dictionary<string, FindFn> {
            { "bird",   (string rest, out Vector3 at) => { at = StoryScenes.BirdAt; return StoryScenes.HasBird; } },
            { "player", (string rest, out Vector3 at) => { Player p = Player.m_localPlayer;
                at = p != null ? p.transform.position : Vector3.zero; return p != null; } },
            { "player" + Thing, (string rest, out Vector3 at) => { Player p = Player.m_localPlayer;
                at = Vector3.zero; return p != null && StoryProps.ThingAt(p.gameObject, out at); } },
            { "sky",    (string rest, out Vector3 at) => { Player p = Player.m_localPlayer;
                // A point above and ahead-left of the player's head: 10 forward, 8 left, 14 up.
                at = p != null ? p.GetHeadPoint() + p.transform.forward * 10f - p.transform.right * 8f + Vector3.up * 14f : Vector3.zero;
                return p != null; } },
        };

        /// <summary>
        /// A named thing's body: the player's when you hold it, an actor's
        /// when they carry it.
        /// </summary>
        internal static bool IsThing(string name)
        {
            return name != null && name.EndsWith(Thing)
                && (name == "player" + Thing || (name.StartsWith("npc.") && name.Length > 4 + Thing.Length));
        }

        /// <summary>The actor of that name, looked up from where you stand.</summary>
        private static NpcActor Person(string who)
        {
            return StoryScenes.Actor(who, Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
        }

        private static GameObject HolderOf(string thing)
        {
            if (thing == "player" + Thing) return Player.m_localPlayer != null ? Player.m_localPlayer.gameObject : null;
            // Valid only after IsThing passed: strips the 4-char "npc." and the suffix.
            NpcActor n = Person(thing.Substring(4, thing.Length - 4 - Thing.Length));
            return n != null ? n.gameObject : null;
        }
        internal static bool Moves(string name)
        {
            if (IsThing(name)) return StoryProps.ThingMoves(HolderOf(name));
            string piece;
            // Reported as moving: the fixed words, and dotted names that are not a story place
            // (npc. forms among them). Bare places and marks count as still.
            return Words.ContainsKey(name) || (name.IndexOf('.') > 0 && Place(name, out piece) == null);
        }

        private static FindFn PrefixOf(string name, out string rest)
        {
            rest = "";
            foreach (KeyValuePair<string, FindFn> p in Prefixed)
                if (name.StartsWith(p.Key)) { rest = name.Substring(p.Key.Length); return p.Value; }
            return null;
        }

        /// <summary>
        /// The location behind a where-string, and the piece of it named after
        /// the dot (empty for a bare location).
        /// </summary>
        internal static Loc Place(string name, out string piece)
        {
            int d = name.IndexOf('.');
            // Only the first dot splits; "d > 0" keeps a leading dot as part of the id rather than
            // an empty one.
            string id = d > 0 ? name.Substring(0, d) : name;
            piece = d > 0 ? name.Substring(d + 1) : "";
            return Locs.Get(id);
        }

        /// <summary>
        /// The compiler's check: why a where-string can never be found,
        /// or null when it can. npc., player and a mark you may have made are
        /// not checked flat.
        /// </summary>
        internal static string Why(string name)
        {
            if (string.IsNullOrEmpty(name)) return "порожнє місце";
            if (Words.ContainsKey(name)) return null;
            string rest;
            if (PrefixOf(name, out rest) != null)
                return Story.GoodName(rest) ? null : "погана назва місця «" + name + "»";
            string piece;
            Loc loc = Place(name, out piece);
            if (loc != null)
            {
                string word; Vector3 off;
                // A bare location always passes; a piece must be named in that location's names
                // file.
                return piece.Length == 0 || LocParts.NameSpot(loc.Id, piece, out word, out off) ? null
                    : "у «" + loc.Id + "» нема названої частини «" + piece + "» (" + loc.Id + ".names.txt)";
            }
            if (name.IndexOf('.') > 0)
                return "нема місця сюжету «" + name.Substring(0, name.IndexOf('.')) + "» (locations.list.txt)";
            // Without a running world, marks cannot be checked, so the name is let through.
            return ZNet.instance == null || StoryPlaces.Find(name) != null ? null
                : "місце «" + name + "» — ні місце сюжету, ні мітка автора в цьому світі";
        }

        /// <summary>
        /// The middle of a place's named pieces, at the lowest of them. False
        /// when no such piece is in the world.
        /// </summary>
        private static bool NamedAt(Loc loc, string piece, out Vector3 at)
        {
            at = Vector3.zero;
            Vector3 sum = Vector3.zero;
            float low = float.MaxValue;
            int n = 0;
            foreach (ZNetView z in LocParts.Named(loc.Id, piece))
                if (z != null && z.IsValid()) { sum += z.transform.position; low = Mathf.Min(low, z.transform.position.y); n++; }
            if (n == 0) return false;
            at = new Vector3(sum.x / n, low, sum.z / n);    // ground altitude: a watcher's bounds want a floor they can mean
            return true;
        }

        /// <summary>
        /// A camera, target or walk endpoint out of a where-string.
        /// </summary>
        internal static bool Find(string name, out Vector3 at)
        {
            at = Vector3.zero;
            if (string.IsNullOrEmpty(name)) return false;
            FindFn fix;
            if (Words.TryGetValue(name, out fix)) return fix("", out at);
            string rest;
            if ((fix = PrefixOf(name, out rest)) != null) return fix(rest, out at);
            string piece;
            Loc loc = Place(name, out piece);
            if (loc != null)
            {
                if (piece.Length > 0)
                {
                    if (NamedAt(loc, piece, out at)) return true;
                    // World pieces go first; the location's own named spot is the fallback, then
                    // the anchor.
                    if (loc.NamedSpot(piece, out at)) return true;
                }
                Quaternion yaw;
                // A missing piece quietly falls back to the anchor here; only Why and Standing
                // report it.
                return loc.Anchor(out at, out yaw);
            }
            StoryPlaces.Place mark = StoryPlaces.Find(name);
            if (mark == null) return false;
            at = mark.Pos;
            return true;
        }

        /// <summary>
        /// A where-string that names a place and answers must be standable: the
        /// piece's own ground for a part name, the place's anchor otherwise.
        /// Null when it stands, else why not.
        /// </summary>
        internal static string Standing(string spot, out Vector3 at, out ZDO zdo, out Loc loc)
        {
            at = Vector3.zero;
            zdo = null;
            string piece;
            loc = Place(spot, out piece);
            if (loc == null) return "no place «" + spot + "»";
            if (!loc.Stands) return loc.Id + " does not stand in this world yet";
            if (piece.Length == 0)
            {
                Quaternion yaw;
                return !loc.Anchor(out at, out yaw) ? loc.Id + " has no place" : null;
            }
            // A named piece must itself be in the world; the anchor is no substitute when
            // standing.
            return !loc.NamedAt(piece, out at, out zdo) ? "no piece named «" + piece + "» in " + loc.Id + " (its names file)" : null;
        }
        internal static bool Standing(string spot, out Vector3 at)
        {
            ZDO z; Loc loc;
            return Standing(spot, out at, out z, out loc) == null;
        }

        /// <summary>
        /// A stand beside a thing held where it is, stepped toward it when the
        /// hold's own leeway would not reach.
        /// </summary>
        internal static float ClipIn = .7f;
        internal static bool StandBy(string thing, Vector3 side, Vector3 thingAt, bool hands, out Vector3 stand)
        {
            if (!Approach(thing, side, out stand)) return false;
            if (hands)
            {
                Vector3 over = thingAt - stand;
                // Only horizontal distance counts, so a thing at chest height over the stand still
                // measures true.
                over.y = 0f;                            // level with the arms, not the walk's ground
                if (over.magnitude > ClipIn)
                    stand = stand + over.normalized * ClipIn;   // step toward the thing by the leeway
            }
            return true;
        }

        /// <summary>
        /// Where a thing stands: the top of its piece's body.
        /// </summary>
        internal static bool Top(string name, out Vector3 at) { return Top(name, Vector3.zero, 0f, out at); }
        /// <summary>
        /// The top of a piece's own body, not the rise of everything piled
        /// around it, leaned to the side given across the line from where its
        /// user stands.
        /// </summary>
        internal static bool Top(string name, Vector3 from, float side, out Vector3 at)
        {
            Bounds b;
            // Names without a piece body fall back to the plain where-string position.
            if (!Body(name, out b)) return Find(name, out at);
            at = new Vector3(b.center.x, b.max.y, b.center.z);
            Vector3 away;
            if (side != 0f)
            {
                away = b.center - from;
                away.y = 0f;
                // Perpendicular to the line from the user to the body, flat; positive side leans
                // right of that line.
                Vector3 lean = new Vector3(away.z, 0f, -away.x).normalized;
                at = at + lean * side;
            }
            ZNetView z = Piece(name);
            // Cast from one unit above the top so the piece's own uppermost surface is hit.
            Ray down = new Ray(at + Vector3.up, Vector3.down);
            float floor = float.MinValue;
            RaycastHit hit;
            // Only this piece's colliders are tested, so props stacked on it never set the floor.
            foreach (Collider col in z.GetComponentsInChildren<Collider>())
                if (col != null && !col.isTrigger && col.Raycast(down, out hit, b.size.y + 2f) && hit.point.y > floor)
                    floor = hit.point.y;
            if (floor > float.MinValue) at.y = floor;   // the body's own ground under that spot, never another prop
            else if (side != 0f) return Top(name, out at);  // the lean missed its body: no lean is the honest answer
            return true;
        }

        /// <summary>A stand at a piece's own face, a little off it: where a director goes to receive it.</summary>
        internal static bool Approach(string name, Vector3 from, out Vector3 at)
        {
            Bounds b;
            if (!Body(name, out b)) return Find(name, out at);
            // Nearest point of the body at its mid-height, seen from the approacher.
            Vector3 mine = b.ClosestPoint(new Vector3(from.x, b.center.y, from.z));
            Vector3 out_ = from - mine;             // out along the line they step to it
            out_.y = 0f;
            // When the approacher stands inside or on the face, the push-out direction comes from
            // the centre instead.
            if (out_.sqrMagnitude < .01f)
            {
                out_ = from - b.center;
                out_.y = 0f;
            }
            // 1.2 units out from the face, with forward as a last resort when from sits at the
            // centre.
            at = mine + (out_.sqrMagnitude > 1e-4f ? out_.normalized : Vector3.forward) * 1.2f;
            // Feet at the body's bottom, not at the approacher's height.
            at.y = b.min.y;
            return true;
        }

        /// <summary>
        /// The middle of a place's named pieces and the way across the line
        /// they stand on, turned away from the place's anchor.
        /// </summary>
        internal static bool Before(string name, out Vector3 mid, out Vector3 way)
        {
            mid = way = Vector3.zero;
            string rest;
            Loc loc = Place(name, out rest);
            List<ZNetView> ps = Pieces(name);
            if (ps.Count == 0) return false;
            Bounds b = new Bounds(ps[0].transform.position, Vector3.zero);
            foreach (ZNetView z in ps)
                foreach (Collider c in z.GetComponentsInChildren<Collider>())
                    if (c != null && !c.isTrigger) b.Encapsulate(c.bounds);
            mid = new Vector3(b.center.x, b.min.y, b.center.z);
            // Two pieces give their line; a single one uses its own right as the axis.
            Vector3 first = ps.Count > 1 ? ps[1].transform.position - ps[0].transform.position : ps[0].transform.right;
            first.y = 0f;
            if (first.sqrMagnitude < 1e-4f) first = ps[0].transform.right;
            way = Vector3.Cross(Vector3.up, first).normalized;      // across the axis the named pieces line up on
            Vector3 place;
            Quaternion yaw;
            Vector3 toward;
            if (loc != null && loc.Anchor(out place, out yaw))
            {
                toward = mid - place;
                toward.y = 0f;
                // The facing is flipped to point from the anchor toward the pieces.
                if (Vector3.Dot(way, toward) < 0f) way = -way;
            }
            return true;
        }

        internal static List<ZNetView> Pieces(string name)
        {
            string rest;
            Loc loc = Place(name, out rest);
            List<ZNetView> ps = new List<ZNetView>();
            // A bare location has no pieces; only a dotted name lists any.
            if (loc != null && rest.Length > 0)
                foreach (ZNetView z in LocParts.Named(loc.Id, rest))
                    if (z != null) ps.Add(z);
            return ps;
        }

        /// <summary>The ZNetView under a where-string when it names a piece.</summary>
        internal static ZNetView Piece(string name)
        {
            List<ZNetView> ps = Pieces(name);
            return ps.Count > 0 ? ps[0] : null;
        }

        private static bool Body(string name, out Bounds b)
        {
            ZNetView z = Piece(name);
            b = new Bounds();
            if (z == null) return false;
            b = new Bounds(z.transform.position, Vector3.zero);
            foreach (Collider c in z.GetComponentsInChildren<Collider>())
                if (c != null && !c.isTrigger) b.Encapsulate(c.bounds);
            return true;
        }
    }
}
