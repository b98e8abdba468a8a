/*
 * Keeps each story landmark (Loc) in a numbered state from 1 to its Last, with an optional
 * substate, both held in global keys, and applies that state to the landmark's pieces. The pieces
 * are shown or hidden, their lights are dimmed while the landmark is ruined, and they are tinted,
 * healed and have doors and stations locked. The client-side Tick visits one landmark at a time in
 * turn. For each piece it applies the current state once, recording that in the landmark's Laid
 * sets, and clears those sets whenever the combined state changes so every piece is applied again.
 * On the server, ServerTick lands a pending change from the KeyNext key once no character is near,
 * or, for an outside change, once everyone sleeps. It also requests changes from a landmark's
 * becomes and follow rules. Each piece's layer string, such as "ruin", "from2", "+2.1" or ">3.2",
 * decides which states and substates show it. Components that get switched off are remembered so
 * the same ones can be switched back on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace WeldaVex
{
    /// Story landmarks: the state each one is in, and what its pieces show, light, heal and lock accordingly.
    internal static class LocState
    {
        /// <summary>
        /// StateOf and Mine fall back to 1 when nothing else is known, so a landmark with no state
        /// key reads as Abandoned.
        /// </summary>
        internal const int Abandoned = 1, Repaired = 2, Lived = 3;
        /// <summary>
        /// Heal stores this fraction of a piece's full health. For example, m_health 1000 becomes
        /// 100 stored, and Draw then shows 0.1.
        /// </summary>
        internal const float Ruin = 0.1f;                // what a building's renderer draws while it stands ruined

        /// <summary>
        /// Every is the length of one full lap of Tick over all landmarks, in seconds. Reach is the
        /// horizontal distance from the player beyond which TickOne skips a landmark.
        /// </summary>
        private const float Every = 1f, Reach = 340f;
        /// <summary>
        /// ServerOne holds a pending change back while any character is closer than NearIn (inside
        /// change) or NearOut (outside change).
        /// </summary>
        internal const float NearIn = 40f, NearOut = 150f; // "nobody near" for a change inside the walls / in the open

        /// <summary>
        /// The index into Locs.All of the landmark Tick visited last. Tick wraps it to 0 at the end
        /// of each lap.
        /// </summary>
        private static int _turn;
        /// <summary>
        /// A single property block shared by every Tint call, created the first time it is needed.
        /// </summary>
        private static MaterialPropertyBlock _tint;
        /// <summary>
        /// The Time.time before which Tick does nothing.
        /// </summary>
        private static float _next;
        /// <summary>
        /// The Time.time before which ServerTick does nothing. It is pushed 2 seconds ahead on each
        /// run.
        /// </summary>
        private static float _nextServer;

        /// <summary>
        /// Door views that were visible when TickOne applied them. CloseDoors walks this list once
        /// per lap and removes views that have been destroyed.
        /// </summary>
        private static readonly List<ZNetView> _doors = new List<ZNetView>();
        /// <summary>
        /// A ZDO flag on a main gate recording that it has already been swung open once since the
        /// gate was unlocked.
        /// </summary>
        private static readonly int KSwung = "RavenWatch_gateSwung".GetStableHashCode();
        /// <summary>
        /// The layers the underfoot and overhead raycasts in OfPlace can hit.
        /// </summary>
        private static readonly int PieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid");
        /// <summary>
        /// Parse results keyed by the raw layer string. Parse clears the whole cache once it holds
        /// more than 1000 entries.
        /// </summary>
        private static readonly Dictionary<string, Parsed> _parsed = new Dictionary<string, Parsed>();
        /// <summary>
        /// Instance ids of pieces kept hidden by Held(true). TickOne and HideWhile never show
        /// these, whatever their layer says.
        /// </summary>
        private static readonly HashSet<int> _held = new HashSet<int>();
        /// <summary>
        /// Scratch map that HideWhile refills on each call: part name to whether any of its
        /// hidewhile conditions holds.
        /// </summary>
        private static readonly Dictionary<string, bool> _gone = new Dictionary<string, bool>();
        /// <summary>
        /// Fireplaces found in each landmark that has litwhile entries, keyed by landmark id.
        /// LitWhile reads this map.
        /// </summary>
        private static readonly Dictionary<string, List<Fireplace>> _fires = new Dictionary<string, List<Fireplace>>();
        /// <summary>
        /// Reflected static lists of every crafting station and extension. Enable removes a
        /// component from these lists while it is off and puts it back when it is on.
        /// </summary>
        private static readonly FieldInfo AllStations = AccessTools.Field(typeof(CraftingStation), "m_allStations");
        private static readonly FieldInfo AllExtensions = AccessTools.Field(typeof(StationExtension), "m_allExtensions");
        /// <summary>
        /// The plain main words GoodLayer accepts, besides onlyN and fromN.
        /// </summary>
        internal static readonly string[] Layers = { "ruin", "repaired", "lived", "fixed" };
        /// <summary>
        /// Reflected private health fraction and redraw method, used by Draw to change how damaged
        /// a piece looks without touching its stored health.
        /// </summary>
        private static readonly FieldInfo HealthShown = AccessTools.Field(typeof(WearNTear), "m_healthPercentage");
        private static readonly MethodInfo Redraw = AccessTools.Method(typeof(WearNTear), "UpdateVisual");
        /// <summary>
        /// Per landmark id, which pieces have already been applied since the last state change.
        /// AgainOf and Again clear entries here.
        /// </summary>
        private static readonly Dictionary<string, Laid> _laid = new Dictionary<string, Laid>();
        /// <summary>
        /// Instance id to the components that were switched off for that piece: by Show for
        /// _hidden, by Lights for _dimmed. Each list is what gets switched back on later.
        /// </summary>
        private static readonly Dictionary<int, List<Component>> _hidden = new Dictionary<int, List<Component>>(), _dimmed = new Dictionary<int, List<Component>>();
        /// <summary>
        /// Ids of fireplaces that are hidden or sitting in a ruin, as decided by Lights.
        /// </summary>
        internal static readonly HashSet<int> Unlit = new HashSet<int>();
        /// <summary>
        /// Ids of fireplaces that are burning because a litwhile condition holds. An id is removed
        /// when its fade-out finishes.
        /// </summary>
        internal static readonly HashSet<int> Lit = new HashSet<int>();
        /// <summary>
        /// The last state seen by TickOne for each landmark, stored as state*100+sub. For example,
        /// state 3 sub 2 is stored as 302.
        /// </summary>
        private static readonly Dictionary<string, int> _states = new Dictionary<string, int>();
        /// <summary>
        /// Mine's cached result per landmark: the expiry time as the key and the state as the
        /// value.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<float, int>> _mineAt = new Dictionary<string, KeyValuePair<float, int>>();
        /// <summary>
        /// Reflected flag that ServerOne reads to decide whether everyone is asleep.
        /// </summary>
        private static readonly FieldInfo Sleeping = AccessTools.Field(typeof(Game), "m_sleeping");

        /// <summary>
        /// Main is the first plain word of the layer. Marks holds the distinct words starting with
        /// "+", "-" or "&gt;", in order. Only is set when any "+" mark exists.
        /// </summary>
        private sealed class Parsed { internal string Main = ""; internal string[] Marks = new string[0]; internal bool Only; }
        // What has already been applied per piece since the landmark's last state change.
        private sealed class Laid {
            /// <summary>
            /// Ids of pieces already shown or hidden, lit and tinted.
            /// </summary>
            internal readonly HashSet<int> Shown = new HashSet<int>();
            /// <summary>
            /// Ids of pieces whose health needs no further work. Hidden pieces are added here
            /// directly so healing is never tried on them.
            /// </summary>
            internal readonly HashSet<int> Healed = new HashSet<int>();
        }

        // -- which gate ----------------------------------------------------------------------------------
        internal static bool GateOpenOf(Loc l) { // whether its main gate is unlocked (a global key)
            // The main gate's lock state is a plain global key, so it is shared by the whole world
            // rather than stored per door.
            return l != null && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(l.KeyGate);
        }
        internal static void SetGate(Loc l, bool open) {
            // Returns early when the gate is already as asked, so the key is not set or removed
            // again.
            if (l == null || ZoneSystem.instance == null || GateOpenOf(l) == open) return;
            if (open) ZoneSystem.instance.SetGlobalKey(l.KeyGate); else ZoneSystem.instance.RemoveGlobalKey(l.KeyGate);
        }
        /// <summary>
        /// Gives the door-state value CloseDoors writes when the main gate first opens. The value
        /// depends on which side of the landmark's anchor the door faces. For example, with the
        /// anchor at the origin and a door at (10,0,0) facing -x, the dot product is -10, so the
        /// result is 1; the same door facing +x gives -1. With no landmark or anchor, the result is
        /// 1.
        /// </summary>
        internal static int Inward(ZNetView nv) {
            Loc l = nv != null && nv.IsValid() ? Locs.Get(nv.GetZDO().GetString("RavenWatch_bpOf", "")) : null;
            if (l == null || !l.Anchor(out Vector3 p, out _)) return 1;
            Vector3 d = nv.transform.position - p; d.y = 0f;
            return Vector3.Dot(nv.transform.forward, d) < 0f ? 1 : -1;
        }

        // -- which place, underfoot ------------------------------------------------------------------------
        // Inside a place: one cast down at the feet and one up over the head both hit a piece of that place.
        internal static bool InsideOf(Player p, string place) {
            if (p == null) return false;
            // The downward ray starts 0.5 above the feet and reaches 1.1 below them. The upward
            // ray reaches 8 above the head. Both rays must hit a piece of the named place.
            return OfPlace(new Ray(p.transform.position + Vector3.up * 0.5f, Vector3.down), 1.6f, place) && OfPlace(new Ray(p.GetHeadPoint(), Vector3.up), 8f, place);
        }
        /// <summary>
        /// Only the first solid hit counts. The hit collider is followed up to its nearest
        /// ZNetView, so a piece of another place in between makes this false.
        /// </summary>
        private static bool OfPlace(Ray ray, float far, string place) {
            if (Physics.Raycast(ray, out RaycastHit h, far, PieceMask, QueryTriggerInteraction.Ignore) && h.collider != null) {
                ZNetView nv = h.collider.GetComponentInParent<ZNetView>();
                if (nv != null && nv.IsValid() && LocParts.Place(nv, out string got, out _) && got == place) return true;
            }
            return false;
        }

        // -- gate --------------------------------------------------------------------------------------------
        private static void CloseDoors() {
            for (int i = _doors.Count - 1; i >= 0; i--) {
                ZNetView nv = _doors[i];
                if (nv == null || !nv.IsValid()) { _doors.RemoveAt(i); continue; }
                Loc l = Locs.Get(nv.GetZDO().GetString("RavenWatch_bpOf", ""));
                // Only main gates are touched, and only by the ZDO's owner, so one client writes
                // the state.
                if (l == null || !IsMain(l, nv) || !nv.IsOwner()) continue;
                int st = nv.GetZDO().GetInt(ZDOVars.s_state, 0);
                bool swung = nv.GetZDO().GetBool(KSwung, false);
                // After an unlock, the gate is opened once and KSwung is set. Players can close it
                // freely afterwards because this branch never writes again while the flag stays
                // set.
                if (GateOpenOf(l)) { // swung open once when the gate unlocks
                    if (!swung) { nv.GetZDO().Set(ZDOVars.s_state, Inward(nv), false); nv.GetZDO().Set(KSwung, true); }
                } else {
                    if (st != 0) nv.GetZDO().Set(ZDOVars.s_state, 0, false);
                    if (swung) nv.GetZDO().Set(KSwung, false);
                }
            }
        }

        // -- a door closed tight against the player ------------------------------------------------------
        private static Loc DoorOf(Door d) {
            ZNetView nv = d != null ? d.GetComponent<ZNetView>() : (ZNetView)null;
            return nv != null && nv.IsValid() ? Locs.Get(nv.GetZDO().GetString("RavenWatch_bpOf", "")) : null;
        }
        /// <summary>
        /// A landmark with an empty Gate has no main door. Otherwise the door's part name must
        /// equal Gate.
        /// </summary>
        private static bool IsMain(Loc l, ZNetView nv) {
            return l.Gate.Length > 0 && LocParts.NameOf(l.Id, nv) == l.Gate;
        }
        /// <summary>
        /// Returns the message to show, or null when the door is not locked. A locked main gate
        /// takes precedence. After that, lockdoors conditions apply to every door unless OpenDoors
        /// names it by prefab or part name.
        /// </summary>
        internal static string Locked(Door d) {
            Loc l = DoorOf(d);
            if (l == null) return null;
            if (!GateOpenOf(l) && IsMain(l, d.GetComponent<ZNetView>())) return "Великі двері замкнені.";
            return l.LockDoors.Length > 0 && Array.IndexOf(l.OpenDoors, Utils.GetPrefabName(d.gameObject)) < 0 && Array.IndexOf(l.OpenDoors, LocParts.NameOf(l.Id, d.GetComponent<ZNetView>())) < 0 && DoorsLocked(l, Player.m_localPlayer) ? "Двері замкнені." : (string)null;
        }
        /// <summary>
        /// True only for landmark doors where the landmark has no lockdoors and the door is not a
        /// locked main gate.
        /// </summary>
        internal static bool OpenToPeople(Door d) {
            Loc l = DoorOf(d);
            return l != null && l.LockDoors.Length <= 0 && (GateOpenOf(l) || !IsMain(l, d.GetComponent<ZNetView>()));
        }
        internal static bool LockedForMe(Door d) {
            Loc l = DoorOf(d);
            return l != null && l.LockDoors.Length > 0 && !NeverLocked(l, d) && DoorsLocked(l, Player.m_localPlayer);
        }
        /// <summary>
        /// Works like LockedForMe but reads the shutdoors conditions. OpenDoors exempts a door from
        /// both.
        /// </summary>
        internal static bool ShutForMe(Door d) {
            Loc l = DoorOf(d);
            return l != null && l.ShutDoors.Length > 0 && !NeverLocked(l, d) && DoorConds(l, l.ShutDoors, "shutdoors", Player.m_localPlayer);
        }
        private static bool NeverLocked(Loc l, Door d) {
            return Array.IndexOf(l.OpenDoors, Utils.GetPrefabName(d.gameObject)) >= 0 || Array.IndexOf(l.OpenDoors, LocParts.NameOf(l.Id, d.GetComponent<ZNetView>())) >= 0;
        }
        private static bool DoorsLocked(Loc l, Player p) { return DoorConds(l, l.LockDoors, "lockdoors", p); }
        /// <summary>
        /// With no local player, the conditions count as not holding, so the door stays unlocked.
        /// Condition errors are logged with the keyword in front.
        /// </summary>
        private static bool DoorConds(Loc l, string value, string keyword, Player p) {
            return p != null && StoryCond.Holds(p, value, e => l.Log(keyword + ": " + e), false);
        }

        // -- how an object is named inside a state file --------------------------------------------------
        // Cached per distinct value.
        private static Parsed Parse(string layer) {
            // A null layer is treated as the empty string, which parses to an empty main and no
            // marks.
            layer = layer ?? "";
            if (_parsed.TryGetValue(layer, out Parsed pp)) return pp;
            pp = new Parsed();
            List<string> marks = new List<string>();
            foreach (string w in layer.Split(',')) {
                // Empty words, as in "ruin,,+2.1", are skipped.
                if (w.Length == 0) continue;
                if (w[0] == '+' || w[0] == '-' || w[0] == '>') { if (!marks.Contains(w)) marks.Add(w); }
                else if (pp.Main.Length == 0) pp.Main = w;
            }
            pp.Marks = marks.ToArray();
            foreach (string m in pp.Marks) if (m[0] == '+') pp.Only = true;
            // Clearing everything, rather than evicting single entries, keeps the cache bounded.
            // Later calls simply parse again.
            if (_parsed.Count > 1000) _parsed.Clear();
            _parsed[layer] = pp;
            return pp;
        }
        internal static string MainOf(string layer) { return Parse(layer).Main; }
        internal static bool HasMark(string layer, string mark) { return Array.IndexOf(Parse(layer).Marks, mark) >= 0; }
        internal static bool SubOnly(string layer) { return Parse(layer).Only; }
        internal static bool HasAnyMark(string layer) { return Parse(layer).Marks.Length > 0; }
        /// <summary>
        /// For example, Mark(true, 2, 1) gives "+2.1" and Mark(false, 3, 2) gives "-3.2".
        /// </summary>
        internal static string Mark(bool there, int state, int sub) { return (there ? "+" : "-") + state + "." + sub; }
        private static string Compose(string main, IEnumerable<string> marks) {
            // A main of "-" means no main word. For example, Compose("-", ["+2.1"]) gives "+2.1"
            // and Compose("ruin", []) gives "ruin".
            string s = main == "-" ? "" : main ?? "";
            foreach (string m in marks) s += (s.Length > 0 ? "," : "") + m;
            return s;
        }
        internal static string WithMain(string layer, string main) { return Compose(main, Parse(layer).Marks); }
        /// <summary>
        /// Removes both the + and - marks for state.sub, then adds the requested one. A null there
        /// leaves neither. For example, "ruin,-2.1" with (2, 1, true) gives "ruin,+2.1".
        /// </summary>
        internal static string WithMark(string layer, int state, int sub, bool? there) {
            Parsed pp = Parse(layer);
            List<string> ms = new List<string>(pp.Marks);
            ms.Remove(Mark(true, state, sub)); ms.Remove(Mark(false, state, sub));
            if (there != null) ms.Add(Mark(there.Value, state, sub));
            return Compose(pp.Main, ms);
        }
        /// <summary>
        /// Drops the main word and makes the layer visible only in the substates its + marks name.
        /// For example, "lived,-2.1,+3.1" with (2, 3) gives "+3.1,+2.3".
        /// </summary>
        internal static string OnlyIn(string layer, int state, int sub) {
            string s = "-" + state + ".", t = Mark(true, state, sub);
            List<string> keep = new List<string>();
            foreach (string m in Parse(layer).Marks)
                // ">" marks of this state stay; every other -state mark and this + mark are replaced
                if (!m.StartsWith(s) && !m.StartsWith(">" + state + ".") && m != t) keep.Add(m);
            keep.Add(t);
            return Compose("", keep);
        }
        internal static bool? MarkFor(string layer, int state, int sub) {
            if (HasMark(layer, Mark(true, state, sub))) return true;
            if (HasMark(layer, Mark(false, state, sub))) return false;
            return null;
        }

        // Whether this layer shows in the given state and substance.
        internal static bool Shows(string layer, int state, int sub) {
            Parsed p = Parse(layer);
            if (p.Marks.Length == 0) return MainShows(p.Main, state);
            if (p.Only) return sub > 0 && HasMark(layer, Mark(true, state, sub));
            if (!MainShows(p.Main, state) || (sub > 0 && HasMark(layer, Mark(false, state, sub)))) return false;
            int from = FromOf(p, state);
            return sub >= from;
        }
        internal static string From(int state, int sub) { return ">" + state + "." + sub; }
        // The first ">state.sub" mark's substance, or 0 when there is none.
        private static int FromOf(Parsed p, int state) {
            string head = ">" + state + ".";
            foreach (string m in p.Marks)
                if (m.StartsWith(head) && SubNumber(m.Substring(1), out _, out int from)) return from;
            return 0;
        }
        internal static int FromOf(string layer, int state) { return FromOf(Parse(layer), state); }
        /// <summary>
        /// Any earlier "&gt;" mark for the same state is replaced, so a layer holds at most one
        /// such mark per state after this call.
        /// </summary>
        internal static string WithFrom(string layer, int state, int sub, bool on) {
            Parsed pp = Parse(layer);
            string head = ">" + state + ".";
            List<string> keep = new List<string>();
            foreach (string m in pp.Marks) if (!m.StartsWith(head)) keep.Add(m);
            if (on) keep.Add(From(state, sub));
            return Compose(pp.Main, keep);
        }
        /// <summary>
        /// "ruin" covers states 1 and below, "repaired" 2 and up, "lived" 3 and up, and "fixed"
        /// exactly 2. onlyN means exactly N and fromN means N and up. Any other word shows in every
        /// state.
        /// </summary>
        private static bool MainShows(string main, int state) {
            switch (main) {
                case "": return true;
                case "ruin": return state < 2;
                case "repaired": return state >= 2;
                case "lived": return state >= 3;
                case "fixed": return state == 2;
                default:
                    if (Numbered(main, "only", out int only)) return state == only;
                    return !Numbered(main, "from", out int from) || state >= from;
            }
        }
        // `only2` and `from2`.
        internal static bool Numbered(string layer, string kind, out int n) {
            n = 0;
            // N must be a whole number of at least 1, so "from0" and "fromx" are not numbered and
            // fall to MainShows's default.
            return layer != null && layer.StartsWith(kind) && int.TryParse(layer.Substring(kind.Length), out n) && n >= 1;
        }
        /// <summary>
        /// Rejects an unknown main word, and any mark whose state or sub is below 1. For example,
        /// "&gt;2" and "+2.0" fail. A layer with neither a main word nor marks is also rejected.
        /// </summary>
        internal static bool GoodLayer(string layer) {
            Parsed pp = Parse(layer);
            if (pp.Main.Length > 0 && Array.IndexOf(Layers, pp.Main) < 0 && !Numbered(pp.Main, "only", out _) && !Numbered(pp.Main, "from", out _)) return false;
            foreach (string m in pp.Marks)
                if (!SubNumber(m.Substring(1), out int st, out int su) || st < 1 || su < 1) return false;
            return pp.Main.Length > 0 || pp.Marks.Length > 0;
        }
        /// <summary>
        /// "2" gives state 2 and sub 0. "2.3" gives 2 and 3. "2." fails because the empty sub does
        /// not parse. A negative sub is rejected, but the state is not range-checked here.
        /// </summary>
        internal static bool SubNumber(string v, out int state, out int sub) {
            state = sub = 0;
            if (string.IsNullOrEmpty(v)) return false;
            int dot = v.IndexOf('.');
            if (dot < 0) return int.TryParse(v, out state);
            return int.TryParse(v.Substring(0, dot), out state) && int.TryParse(v.Substring(dot + 1), out sub) && sub >= 0;
        }
        // Said back in the player's words, not the file's.
        internal static string MainWhen(string main) {
            // An unknown main word is returned unchanged.
            switch (main) {
                case "": return "завжди";
                case "ruin": return "лише в закинутій";
                case "repaired": return "з відремонтованої";
                case "lived": return "з обжитої";
                case "fixed": return "лише у відремонтованій";
                default:
                    if (Numbered(main, "only", out int only)) return "лише в стані " + only;
                    return Numbered(main, "from", out int from) ? "зі стану " + from : main;
            }
        }
        /// <summary>
        /// Names substates by the landmark's own words when a Loc is given, and as "state.sub"
        /// otherwise. Mirroring Shows, any + mark makes only those marks be listed. Marks that do
        /// not parse are left out.
        /// </summary>
        internal static string LayerWhen(string layer, Loc l = null)
        {
            Parsed p = Parse(layer);
            List<string> on = new List<string>(), off = new List<string>(), fromHere = new List<string>();
            foreach (string m in p.Marks) if (SubNumber(m.Substring(1), out int st, out int su))
                (m[0] == '+' ? on : m[0] == '>' ? fromHere : off).Add(l != null ? "«" + l.WordOf(st, su) + "»" : st + "." + su);
            if (on.Count > 0) return "лише в субстані " + string.Join(", ", on.ToArray());
            return MainWhen(p.Main) + (fromHere.Count > 0 ? ", у своєму стані — з " + string.Join(", ", fromHere.ToArray()) : "") +
                (off.Count > 0 ? ", крім " + string.Join(", ", off.ToArray()) : "");
        }

        // -- held pieces and re-applying ---------------------------------------------------------------------
        internal static void Again() { _laid.Clear(); }
        private static void AgainOf(Loc l) { _laid.Remove(l.Id); }
        /// <summary>
        /// The _held set guards against repeats: a second hold, or a release of a piece not held,
        /// does nothing. On release the piece shows only if its layer and hidewhile conditions
        /// still allow it.
        /// </summary>
        internal static void Held(ZNetView nv, bool held) {
            if (nv == null || !nv.IsValid()) return;
            int id = nv.GetInstanceID();
            if (held) {
                if (_held.Add(id)) Show(_hidden, nv, false);
                return;
            }
            if (_held.Remove(id)) Show(_hidden, nv, WantsShown(nv));
        }
        internal static bool WantsShown(ZNetView nv) {
            // Pieces that are not blueprint copies, or whose landmark is unknown, always want to
            // be shown.
            if (nv == null || !nv.IsValid() || !Blueprint.Copy(nv)) return true;
            Loc l = Locs.Get(nv.GetZDO().GetString("RavenWatch_bpOf", ""));
            if (l == null) return true;
            if (!Shows(LocParts.LayerOf(l.Id, nv), StateOf(l), SubOf(l))) return false;
            Player me = Player.m_localPlayer;
            if (me == null || l.HideWhile.Count == 0) return true;
            string name = LocParts.NameOf(l.Id, nv);
            foreach (KeyValuePair<string, string> hw in l.HideWhile)
                if (hw.Key == name && StoryCond.Holds(me, hw.Value, e => l.Log("hidewhile: " + e), false)) return false;
            return true;
        }
        internal static void ClearSmoke(Vector3 at, float r) {
            // Scans every Smoke object in the scene. It measures horizontal distance only, so
            // smoke at any height within r of the point starts fading.
            foreach (Smoke s in Object.FindObjectsByType<Smoke>(FindObjectsSortMode.None)) {
                if (s == null) continue;
                Vector3 d = s.transform.position - at; d.y = 0f;
                if (d.sqrMagnitude <= r * r) s.StartFadeOut();
            }
        }

        // -- the clock -----------------------------------------------------------------------------------
        internal static void Tick() {
            // Visits one landmark per call. For example, with 5 landmarks a visit happens every
            // 0.2 seconds, so each landmark is seen once per second.
            if (Time.time < _next) return;
            List<Loc> all = Locs.All;
            if (all.Count == 0) return;
            _next = Time.time + Every / all.Count;
            Player me = Player.m_localPlayer;
            // With no local player, the next attempt is still scheduled one interval later.
            if (me == null) return;
            // _turn is advanced before use. Wrapping to 0 marks the end of a lap, which is when
            // the gate doors are enforced and the caches pruned.
            if (++_turn >= all.Count) { _turn = 0; CloseDoors(); Prune(); } // once per full lap
            Loc l = all[_turn];
            TickOne(l, me);
            // The Near callbacks run for every landmark visited, including those TickOne skipped
            // because they were not built or out of reach.
            foreach (Action<Loc, Player> a in LocModules.Near) a(l, me);
        }
        private static void Prune() {
            // A landmark whose Shown set grows past 50000 ids is cleared, so its pieces are
            // applied again on the next visit.
            foreach (Laid z in _laid.Values) if (z.Shown.Count > 50000) { z.Shown.Clear(); z.Healed.Clear(); }
            if (_hidden.Count > 5000) { // drop entries whose components are all destroyed
                List<int> dead = new List<int>();
                // Entries are dropped only when every remembered component has been destroyed.
                foreach (KeyValuePair<int, List<Component>> e in _hidden) if (e.Value.TrueForAll(c => c == null)) dead.Add(e.Key);
                foreach (int e in dead) _hidden.Remove(e);
            }
        }
        private static void TickOne(Loc l, Player me) {
            if (!l.Built) return;
            if (!l.Where(out Vector3 at, out Quaternion rot)) return;
            Vector3 apart = me.transform.position - at; apart.y = 0f;
            // Only horizontal distance to the landmark is compared with Reach.
            if (apart.magnitude > Reach) return;
            int st = StateOf(l), su = SubOf(l);
            // A change in the combined value, for example from 201 to 300, clears nearby smoke,
            // bumps LookVersion and forgets what was applied. On a landmark's first visit, only
            // the applied record is reset.
            if (!_states.TryGetValue(l.Id, out int before) || before != st * 100 + su) {
                if (_states.ContainsKey(l.Id)) { ClearSmoke(at, l.Reach() + 10f); LookVersion++; }
                _states[l.Id] = st * 100 + su;
                AgainOf(l);
            }
            bool ruined = Ruined(l, st);
            Laid z = LaidOf(l);
            // When the state comes from statewhile conditions, Heal only draws the health fraction
            // and never writes it to the ZDO.
            bool mineHealth = l.StateWhile.Count > 0;
            foreach (ZNetView nv in LocParts.All(l.Id)) {
                int id = nv.GetInstanceID();
                // Each piece gets its show, lights, tint, station and door treatment only once
                // between state changes.
                if (!z.Shown.Contains(id)) {
                    bool now = Shows(LocParts.LayerOf(l.Id, nv), st, su) && !_held.Contains(id);
                    Show(_hidden, nv, now); Guides(nv); Lights(_dimmed, Unlit, nv, now, ruined, l, st, su);
                    if (now) Tint(l, nv);
                    if (now && l.LockStations) DeadStations(nv);
                    z.Shown.Add(id);
                    // Hidden pieces are counted as healed so that Heal is never tried on them.
                    if (!now) z.Healed.Add(id);
                    // Only doors that are visible join the list CloseDoors enforces.
                    if (now && nv.GetComponent<Door>() != null && !_doors.Contains(nv)) _doors.Add(nv);
                    // Fireplaces are collected whether or not they are visible. LitWhile then only
                    // acts on those named in litwhile.
                    if (l.LitWhile.Count > 0) {
                        Fireplace fp = nv.GetComponent<Fireplace>();
                        if (fp != null) {
                            List<Fireplace> into;
                            if (!_fires.TryGetValue(l.Id, out into)) _fires[l.Id] = into = new List<Fireplace>();
                            if (!into.Contains(fp)) into.Add(fp);
                        }
                    }
                    // The GetComponent check keeps a door from getting a second LocDoorView.
                    if (now && l.LockDoors.Length > 0 && nv.GetComponent<Door>() != null && nv.GetComponent<LocDoorView>() == null) nv.gameObject.AddComponent<LocDoorView>();
                }
                // Heal returns false when it cannot write, for example on a non-owner, so the
                // piece is tried again on each later visit.
                if (!z.Healed.Contains(id) && Heal(nv, ruined, mineHealth)) z.Healed.Add(id);
            }
            if (l.LitWhile.Count > 0) LitWhile(l, me);
            if (l.HideWhile.Count > 0) HideWhile(l, me, st, su);
        }
        // A name is hidden while any of its conditions holds.
        private static void HideWhile(Loc l, Player me, int state, int sub) {
            _gone.Clear();
            foreach (KeyValuePair<string, string> hw in l.HideWhile) {
                bool holds = StoryCond.Holds(me, hw.Value, e => l.Log("hidewhile: " + e), false);
                _gone[hw.Key] = (_gone.TryGetValue(hw.Key, out bool was) && was) || holds;
            }
            foreach (KeyValuePair<string, bool> g in _gone)
                foreach (ZNetView nv in LocParts.Named(l.Id, g.Key)) {
                    int id = nv.GetInstanceID();
                    bool want = !g.Value && Shows(LocParts.LayerOf(l.Id, nv), state, sub) && !_held.Contains(id);
                    // Acts only when the piece is not yet in the wanted state. A wanted piece that
                    // is still in _hidden is shown; an unwanted piece not yet in _hidden is
                    // hidden. Pieces hidden because of their layer stay untouched.
                    if (want == _hidden.ContainsKey(id)) {
                        Show(_hidden, nv, want);
                        if (!want) LaidOf(l).Healed.Add(id);
                    }
                }
        }
        // A fireplace named in litwhile burns while any of its conditions holds, and fades out once none does.
        private static void LitWhile(Loc l, Player me) {
            if (!_fires.TryGetValue(l.Id, out List<Fireplace> fires)) return;
            for (int i = fires.Count - 1; i >= 0; i--) {
                Fireplace fp = fires[i];
                if (fp == null) { fires.RemoveAt(i); continue; }
                string name = Utils.GetPrefabName(fp.gameObject);
                bool lit = false, named = false;
                foreach (KeyValuePair<string, string> lw in l.LitWhile) {
                    if (lw.Key != name) continue;
                    named = true;
                    if (StoryCond.Holds(me, lw.Value, e => l.Log("litwhile: " + e), false)) lit = true;
                }
                // Fireplaces not named in litwhile are left alone.
                if (!named) continue;
                int id = fp.GetInstanceID();
                // A holding condition cancels any fade in progress. When no condition holds, a
                // fireplace that was lit starts one fade, and its Lit entry is removed only when
                // the fade ends.
                if (lit) { Lit.Add(id); FireFade.Cancel(fp); }
                else if (Lit.Contains(id) && !FireFade.Going(fp)) FireFade.Out(fp, Fades.Fire, () => Lit.Remove(id));
            }
        }
        /// <summary>
        /// For example, with RuinTo 1, state 1 is ruined and state 2 is not.
        /// </summary>
        internal static bool Ruined(Loc l, int state) { return l != null && state <= l.RuinTo; }

        // -- lights ----------------------------------------------------------------------------------------
        // A ruined piece's lights, particles and light keepers are switched off and remembered; they come back once it is no longer ruined.
        internal static void Lights(Dictionary<int, List<Component>> dimmed, HashSet<int> unlit, ZNetView nv, bool on, bool ruined, Loc l, int state, int sub) {
            // Pieces listed in RuinLit, or lit by LitAt for this state and sub, are treated as not
            // ruined.
            if (ruined && LitInRuin(l, nv, state, sub)) ruined = false;
            Fireplace fp = nv.GetComponent<Fireplace>();
            // Fireplaces are never dimmed here. They are only recorded in unlit while hidden or
            // ruined, and removed from it otherwise.
            if (fp != null) {
                if (!on || ruined) unlit.Add(fp.GetInstanceID()); else unlit.Remove(fp.GetInstanceID());
                return;
            }
            // Pieces with a LocHearth are skipped entirely.
            if (nv.GetComponent<LocHearth>() != null) return;
            int id = nv.GetInstanceID();
            // Pieces not shown are left as they are, including any dimmed components.
            if (!on) return;
            List<Component> dim;
            if (!ruined) {
                // Switches back on exactly the components recorded when the piece was dimmed.
                if (!dimmed.TryGetValue(id, out dim)) return;
                for (int i = dim.Count - 1; i >= 0; i--) Enable(dim[i], true);
                dimmed.Remove(id);
                return;
            }
            // A piece is dimmed once. A piece with no Light anywhere among its children is never
            // dimmed, even if it has particles.
            if (dimmed.ContainsKey(id) || nv.GetComponentInChildren<Light>(true) == null) return;
            dim = new List<Component>();
            Keepers(nv, dim);
            foreach (Light lt in nv.GetComponentsInChildren<Light>(true)) if (lt.enabled) dim.Add(lt);
            foreach (ParticleSystemRenderer pr in nv.GetComponentsInChildren<ParticleSystemRenderer>(true)) if (pr.enabled) dim.Add(pr);
            // Components that WsItems.IsGlint picks out stay on.
            dim.RemoveAll(WsItems.IsGlint);
            foreach (Component c in dim) Enable(c, false);
            dimmed[id] = dim;
        }
        internal static bool Tint(Loc l, ZNetView nv) {
            // The tint is looked up by prefab name. The return value tells whether a tint was
            // applied.
            if (l == null || l.Tints.Count == 0 || !l.Tints.TryGetValue(Utils.GetPrefabName(nv.gameObject), out Color color)) return false;
            if (_tint == null) _tint = new MaterialPropertyBlock();
            foreach (Renderer r in nv.GetComponentsInChildren<Renderer>(true)) {
                if (r is ParticleSystemRenderer) continue;
                // Reading the existing block first keeps the renderer's other properties while
                // _Color is overwritten.
                r.GetPropertyBlock(_tint);
                _tint.SetColor("_Color", color);
                r.SetPropertyBlock(_tint);
            }
            return true;
        }
        internal static void Untint(ZNetView nv) {
            if (nv == null) return;
            foreach (Renderer r in nv.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer)) r.SetPropertyBlock(null);
        }
        internal static bool LitInRuin(Loc l, ZNetView nv, int state, int sub) {
            if (l == null || (l.RuinLit.Length == 0 && l.LitFrom.Count == 0)) return false;
            string name = Utils.GetPrefabName(nv.gameObject);
            // For example, a prefab listed in RuinLit stays lit in every ruined state, while LitAt
            // decides per state and sub.
            return Array.IndexOf(l.RuinLit, name) >= 0 || l.LitAt(name, state, sub);
        }
        internal static void UndimAll(Dictionary<int, List<Component>> dimmed) {
            foreach (List<Component> right in dimmed.Values)
                for (int i = right.Count - 1; i >= 0; i--) Enable(right[i], true);
            dimmed.Clear();
        }

        // -- doing and undoing ---------------------------------------------------------------------------
        private static void Keepers(ZNetView nv, List<Component> into) {
            // Only enabled components are recorded, so switching the recorded ones back on
            // restores what was on before.
            foreach (LightLod l in nv.GetComponentsInChildren<LightLod>(true)) if (l.enabled) into.Add(l);
            foreach (LightFlicker f in nv.GetComponentsInChildren<LightFlicker>(true)) if (f.enabled) into.Add(f);
            foreach (SmokeSpawner s in nv.GetComponentsInChildren<SmokeSpawner>(true)) if (s.enabled) into.Add(s);
        }
        /// <summary>
        /// Hides a piece by switching off its components and recording them under its id. Showing
        /// switches back on exactly what was recorded. Showing a piece that was never hidden does
        /// nothing.
        /// </summary>
        internal static void Show(Dictionary<int, List<Component>> hidden, ZNetView nv, bool on) {
            int id = nv.GetInstanceID();
            if (on) {
                if (!hidden.TryGetValue(id, out List<Component> resp)) return;
                for (int i = resp.Count - 1; i >= 0; i--) Enable(resp[i], true);
                hidden.Remove(id);
                return;
            }
            if (hidden.TryGetValue(id, out List<Component> hide)) {
                if (nv.GetComponent<ItemStand>() == null) return; // already hidden
                // An item stand may have shown a new item since; hide that too and remember it with the rest.
                List<Component> flow = new List<Component>();
                foreach (Renderer r in nv.GetComponentsInChildren<Renderer>(true)) if (r.enabled) flow.Add(r);
                foreach (Collider c in nv.GetComponentsInChildren<Collider>(true)) if (c.enabled) flow.Add(c);
                foreach (Light l in nv.GetComponentsInChildren<Light>(true)) if (l.enabled) flow.Add(l);
                foreach (AudioSource a in nv.GetComponentsInChildren<AudioSource>(true)) if (a.enabled) flow.Add(a);
                foreach (Component c in flow) Enable(c, false);
                hide.RemoveAll(c => c == null);
                hide.AddRange(flow);
                return;
            }
            hide = new List<Component>();
            Keepers(nv, hide);
            foreach (Renderer r in nv.GetComponentsInChildren<Renderer>(true)) if (r.enabled) hide.Add(r);
            foreach (Collider c in nv.GetComponentsInChildren<Collider>(true)) if (c.enabled) hide.Add(c);
            foreach (Light l in nv.GetComponentsInChildren<Light>(true)) if (l.enabled) hide.Add(l);
            foreach (AudioSource a in nv.GetComponentsInChildren<AudioSource>(true)) if (a.enabled) hide.Add(a);
            // Stations and extensions are recorded whether or not they are enabled, so showing the
            // piece enables them and returns them to the game's lists.
            foreach (CraftingStation cs in nv.GetComponentsInChildren<CraftingStation>(true)) hide.Add(cs);
            foreach (StationExtension se in nv.GetComponentsInChildren<StationExtension>(true)) hide.Add(se);
            foreach (Component c in hide) Enable(c, false);
            hidden[id] = hide;
        }

        // -- map markers -----------------------------------------------------------------------------------
        private static void Guides(ZNetView nv) {
            // Removes the static texts of the piece's guide points from Raven.
            foreach (GuidePoint gp in nv.GetComponentsInChildren<GuidePoint>(true))
                Raven.UnregisterStaticText(gp.m_text);
        }
        private static void DeadStations(ZNetView nv) {
            foreach (CraftingStation cs in nv.GetComponentsInChildren<CraftingStation>(true)) {
                // The area marker is hidden along with the station.
                Enable(cs, false);
                if (cs.m_areaMarker != null) cs.m_areaMarker.SetActive(false);
            }
            foreach (StationExtension se in nv.GetComponentsInChildren<StationExtension>(true)) Enable(se, false);
        }

        /// <summary>
        /// Unlike WantsShown, this checks only the layer. Held pieces and hidewhile conditions are
        /// ignored.
        /// </summary>
        internal static bool Absent(ZNetView nv) {
            if (!Blueprint.Copy(nv)) return false;
            Loc l = Locs.Get(nv.GetZDO().GetString("RavenWatch_bpOf", ""));
            return l != null && !Shows(LocParts.LayerOf(l.Id, nv), StateOf(l), SubOf(l));
        }
        /// <summary>
        /// Goes up each time TickOne sees a landmark's state change after its first visit. Readers
        /// can compare it to notice the change.
        /// </summary>
        internal static int LookVersion { get; private set; }
        internal static bool AnyHidden { get { return _hidden.Count > 0; } }
        internal static bool IsHidden(Piece pc) {
            ZNetView nv = pc != null ? pc.GetComponent<ZNetView>() : null;
            return nv != null && _hidden.ContainsKey(nv.GetInstanceID());
        }
        /// <summary>
        /// Hiding a hidden stand again takes the item-stand branch of Show, which also hides the
        /// components of the item just made.
        /// </summary>
        internal static void StandMade(ZNetView nv) {
            if (nv == null) return;
            int id = nv.GetInstanceID();
            if (_hidden.ContainsKey(id)) Show(_hidden, nv, false);
            LocPreview.StandMade(nv);
        }
        internal static void ShowAll(Dictionary<int, List<Component>> hidden) {
            foreach (List<Component> right in hidden.Values)
                for (int i = right.Count - 1; i >= 0; i--) Enable(right[i], true);
            hidden.Clear();
        }

        private static void Listed(FieldInfo list, Component c, bool on) {
            // A missing field or a value that is not an IList is ignored. Adding checks Contains
            // first, so a component is listed at most once.
            if (!(list?.GetValue(null) is IList ls)) return;
            if (!on) ls.Remove(c);
            else if (!ls.Contains(c)) ls.Add(c);
        }
        // Stations and extensions also leave (and rejoin) the game's static lists of them.
        private static void Enable(Component c, bool on) {
            if (c == null) return;
            // Stations and extensions are tested before Behaviour because they are Behaviours
            // themselves and also need the list update. Renderer and Collider are not Behaviours,
            // so each needs its own case.
            if (c is CraftingStation) { Listed(AllStations, c, on); ((Behaviour)c).enabled = on; return; }
            if (c is StationExtension) { Listed(AllExtensions, c, on); ((Behaviour)c).enabled = on; return; }
            if (c is Renderer r) { r.enabled = on; return; }
            if (c is Collider co) { co.enabled = on; return; }
            if (c is Behaviour b) b.enabled = on;
        }

        // -- a building's own health -----------------------------------------------------------------------
        private static bool Heal(ZNetView nv, bool ruined, bool mine) {
            WearNTear w = nv.GetComponent<WearNTear>();
            if (w == null) return true;
            if (mine) { Draw(w, ruined ? Ruin : 1f); return true; }
            float want = (ruined ? Ruin : 1f) * w.m_health;
            ZDO zdo = nv.GetZDO();
            float health = zdo.GetFloat(ZDOVars.s_health, w.m_health);
            // Differences of up to 0.5 are treated as already right, so nothing is written.
            if (Mathf.Abs(health - want) > 0.5f) {
                if (!nv.IsOwner()) return false; // only the owner writes health
                zdo.Set(ZDOVars.s_health, want);
                health = want;
            }
            Draw(w, health / w.m_health);
            return true;
        }
        internal static void Draw(WearNTear w, float pct) {
            if (w == null || HealthShown == null || Redraw == null) return;
            pct = Mathf.Clamp01(pct);
            // Skips the redraw when the shown fraction already matches to within 0.001.
            if (Mathf.Abs((float)HealthShown.GetValue(w) - pct) < 0.001f) return;
            HealthShown.SetValue(w, pct);
            Redraw.Invoke(w, new object[] { false });
        }
        private static Laid LaidOf(Loc l) {
            Laid z; if (!_laid.TryGetValue(l.Id, out z)) _laid[l.Id] = z = new Laid();
            return z;
        }

        // -- state, read ---------------------------------------------------------------------------------
        internal static int StateOf(Loc l) {
            // When a landmark has statewhile entries, its state comes from them and the state key
            // is ignored.
            if (l != null && l.StateWhile.Count > 0) return Mine(l); // read from its own conditions, not from the recorded state
            if (l == null || ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(l.KeyState, out string v) || !int.TryParse(v, out int k)) return 1;
            // A missing or unparsable key reads as 1. Values are clamped, so "7" with Last 3 reads
            // as 3.
            return Mathf.Clamp(k, 1, l.Last);
        }
        // The first statewhile entry whose condition holds, cached for half a second.
        private static int Mine(Loc l) {
            // The cache keeps conditions from being evaluated again on every call within half a
            // second.
            if (_mineAt.TryGetValue(l.Id, out var at) && Time.time < at.Key) return at.Value;
            int s = 1;
            Player me = Player.m_localPlayer;
            foreach (KeyValuePair<string, string> sw in l.StateWhile)
                if (int.TryParse(sw.Key, out int n) && me != null && StoryCond.Holds(me, sw.Value, e => l.Log("statewhile: " + e), false)) { s = n; break; }
            s = Mathf.Clamp(s, 1, l.Last);
            _mineAt[l.Id] = new KeyValuePair<float, int>(Time.time + 0.5f, s);
            return s;
        }
        internal static int SubOf(Loc l) {
            if (l == null || ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(l.KeySub, out string v) || !int.TryParse(v, out int k)) return 0;
            // A missing key reads as 0. The sub is clamped to the number of substates the current
            // state has.
            return Mathf.Clamp(k, 0, l.SubsOf(StateOf(l)));
        }

        // -- state, written ------------------------------------------------------------------------------
        internal static bool Pending(Loc l, out int next, out int nextSub, out bool outside) {
            // KeyNext holds a value such as "2.1 out". The second word must be exactly "out" for
            // the change to count as outside; anything else means inside. For example, "3 in"
            // gives next 3, sub 0, inside.
            next = nextSub = 0; outside = false;
            if (l == null || ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(l.KeyNext, out string v)) return false;
            string[] r = v.Split(' ');
            if (r.Length < 1 || !SubNumber(r[0], out next, out nextSub)) return false;
            outside = r.Length > 1 && r[1] == "out";
            next = Mathf.Clamp(next, 1, l.Last); nextSub = Mathf.Clamp(nextSub, 0, l.SubsOf(next));
            return true;
        }
        /// <summary>
        /// True while any change is waiting to land.
        /// </summary>
        internal static bool ShutOf(Loc l) { return Pending(l, out _, out _, out _); }
        internal static void Request(Loc l, int next, int sub, bool outside) {
            if (l == null || ZoneSystem.instance == null) return;
            next = Mathf.Clamp(next, 1, l.Last);
            sub = Mathf.Clamp(sub, 0, l.SubsOf(next));
            // Writes the format Pending reads. A sub of 0 is left out, so (2, 0, false) becomes "2
            // in".
            ZoneSystem.instance.SetGlobalKey(l.KeyNext + " " + next + (sub > 0 ? "." + sub : "") + " " + (outside ? "out" : "in"));
        }
        internal static void Put(Loc l, int state, int sub) {
            if (l == null || ZoneSystem.instance == null) return;
            state = Mathf.Clamp(state, 1, l.Last);
            sub = Mathf.Clamp(sub, 0, l.SubsOf(state));
            ZoneSystem.instance.SetGlobalKey(l.KeyState + " " + state);
            // A sub of 0 removes the key, so SubOf reads 0 again.
            if (sub > 0) ZoneSystem.instance.SetGlobalKey(l.KeySub + " " + sub);
            else ZoneSystem.instance.RemoveGlobalKey(l.KeySub);
        }

        // -- the server's clock: a pending change lands once nobody is near (or, outside, everyone sleeps) --
        internal static void ServerTick() {
            if (Time.time < _nextServer) return;
            // The next run is scheduled before the server check, so clients also return here only
            // every 2 seconds.
            _nextServer = Time.time + 2f;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
            foreach (Loc l in Locs.All) ServerOne(l);
        }
        private static void ServerOne(Loc l) {
            if (!l.Built) return;
            // When nothing is pending, the becomes and follow rules may request a change. That
            // change is then landed by a later pass.
            if (!Pending(l, out int next, out int sub, out bool outside)) { Becomes(l); Follow(l); return; }
            float near = outside ? NearOut : NearIn;
            float closest = float.MaxValue;
            foreach (ZDO z in ZNet.instance.GetAllCharacterZDOS())
                if (z != null) closest = Mathf.Min(closest, l.From(z.GetPosition()));
            // Sleep only counts for outside changes.
            bool asleep = outside && Game.instance != null && Sleeping != null && (bool)Sleeping.GetValue(Game.instance);
            // For example, with an inside change and the nearest character at 35 m, the change
            // waits; at 45 m it lands. With an outside change and the nearest at 100 m, it lands
            // only if everyone is asleep.
            if (closest < near && !asleep) return;
            Put(l, next, sub);
            // The pending key is removed once the change is written, so the change lands exactly
            // once.
            ZoneSystem.instance.RemoveGlobalKey(l.KeyNext);
            l.Log("became " + l.WordOf(next, sub) + " behind the scenes (" + (asleep ? "everyone asleep" : "nearest " + (closest == float.MaxValue ? "nobody" : Mathf.RoundToInt(closest) + " m")) + ")");
        }
        // The first later state in becomes: is requested once its condition holds.
        private static void Becomes(Loc l) {
            // Rules are tried in order. Rules at or below the current combined value are skipped.
            // The first later rule whose condition fails stops the scan, so rules after it wait
            // their turn.
            if (l.Becomes.Count == 0) return;
            int now = StateOf(l) * 100 + SubOf(l);
            foreach (LocDef.Rule r in l.Becomes) {
                int st = Mathf.Clamp(r.State, 1, l.Last);
                if (st * 100 + Mathf.Clamp(r.Sub, 0, l.SubsOf(st)) <= now) continue;
                if (!StoryCond.Holds(null, r.When, e => l.Log("becomes: " + e), true)) return;
                Request(l, r.State, r.Sub, false);
                l.Log("becomes " + l.WordOf(r.State, r.Sub) + " (" + r.When + ") as soon as nobody is near");
                return;
            }
        }
        /// <summary>
        /// The wanted state is Follow.State while its condition holds and 1 otherwise. Only the
        /// state is compared, and the request is an outside change with sub 0.
        /// </summary>
        private static void Follow(Loc l) {
            if (l.Follow == null) return;
            int want = StoryCond.Holds(null, l.Follow.When, e => l.Log("follows: " + e), true) ? Mathf.Clamp(l.Follow.State, 1, l.Last) : 1;
            if (StateOf(l) == want) return;
            Request(l, want, 0, true);
            l.Log("follows: " + l.WordOf(want) + " (" + l.Follow.When + (want == 1 ? " — no longer" : "") + ") as soon as nobody sees it");
        }

        // -- console -------------------------------------------------------------------------------------
        internal static string Cmd(string[] a) {
            // The third argument may name a landmark. It is removed before the call so that the
            // other overload reads its arguments at the same positions. With no match, the first
            // landmark is used.
            Loc pick = a.Length > 2 ? Locs.Get(a[2]) : null;
            if (pick == null) return Locs.All.Count > 0 ? Cmd(Locs.All[0], a) : "Місць сюжету нема.";
            List<string> rest = new List<string>(a); rest.RemoveAt(2);
            return Cmd(pick, rest.ToArray());
        }
        /// <summary>
        /// The third argument is the action or a state number, and the fourth may be "in" or "out".
        /// "cancel" drops the pending change, "fire" cycles the hearth level 0, 1, 2, 0, and "gate"
        /// toggles the main gate.
        /// </summary>
        internal static string Cmd(Loc l, params string[] a) {
            if (!l.Built) return l.Title + ": у цьому світі ще нема.";
            string what = a.Length > 2 ? a[2].ToLowerInvariant() : "", how = a.Length > 3 ? a[3].ToLowerInvariant() : "";
            if (what == "cancel") {
                if (!Pending(l, out int ln, out int ls, out bool lo)) return "Зміни, що чекає, нема.";
                ZoneSystem.instance.RemoveGlobalKey(l.KeyNext);
                return l.Title + ": зміну на «" + l.WordOf(ln, ls) + "» скасовано.";
            }
            if (what == "fire") {
                int fire = (LocHearth.LevelOf(l) + 1) % 3;
                LocHearth.SetLevel(l, fire);
                return l.Title + ", вогнище: " + LocHearth.WordOf(fire) + (l.Becomes.Count > 0 ? ". Його кроки (becomes:) ідуть за кадром, щойно справдяться їхні умови й нікого ближче " + NearIn + " м." : ".");
            }
            if (what == "gate") { bool on = !GateOpenOf(l); SetGate(l, on); return l.Title + (on ? ": великі двері відімкнено." : ": великі двері знову замкнені."); }

            // Anything that is not a number produces the status line and usage text.
            if (!SubNumber(what, out int state, out int sub))
                return l.Title + " зараз: " + l.WordOf(StateOf(l), SubOf(l)) + (Pending(l, out int ln, out int ls, out bool lo) ? "; чекає за кадром: " + l.WordOf(ln, ls) + " (" + (lo ? "ззовні: нікого ближче " + NearOut + " м або всі сплять" : "всередині: нікого ближче " + NearIn + " м") + ")" : "") + "; вогнище — " + LocHearth.WordOf(LocHearth.LevelOf(l)) + (l.Gate.Length > 0 ? ", великі двері " + (GateOpenOf(l) ? "відімкнені" : "замкнені") : "") + ".\n" +
                    "raven blueprint state [місце] 1…" + l.Last + " чи 1.1 (субстан) — одразу; … in|out — за кадром, як сюжет; state cancel; state gate; state fire.";
            // The state is clamped to [1, Last], so "9" with Last 3 means state 3. A sub beyond
            // that state's substates is refused rather than clamped.
            state = Mathf.Clamp(state, 1, l.Last);
            if (sub > l.SubsOf(state)) return "У стані «" + l.WordOf(state) + "» нема субстану " + state + "." + sub + ".";
            // "in" or "out" queues the change for ServerOne. Otherwise the state and sub are
            // written at once and applied on later visits.
            if (how == "in" || how == "out") {
                Request(l, state, sub, how == "out");
                return l.Title + " стане «" + l.WordOf(state, sub) + "», щойно ніхто не бачитиме (" + (how == "out" ? "нікого ближче " + NearOut + " м або всі сплять" : "нікого ближче " + NearIn + " м") + ").";
            }
            Put(l, state, sub);
            return l.Title + " тепер: " + l.WordOf(state, sub) + " (за секунду-дві).";
        }
    }
}
