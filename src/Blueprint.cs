/*
 * Saves the building pieces around a fixed frame point to a text blueprint and rebuilds them later
 * from that file. Save collects pieces in a ground-plane circle through Around and stores each
 * position and rotation relative to the frame, along with any item on a stand and nearby story
 * marks. Load and Parse read the file back into Part and Spot lists. Place and Spawn turn the
 * relative values into world ones and start the Build coroutine, which spawns a set number of
 * pieces per frame and records their ids for Undo unless a callback is given. The shared Placing
 * flag blocks Place and Undo until Build clears it, and Preview makes an inert, non-networked
 * ghost copy that GhostOff removes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Built places copied to text, and placed again from it.
    //
    // FORMAT (one per file, BepInEx/config/RavenWatch/blueprints/<name>.txt):
    //   # RavenWatch blueprint 1
    //   name zala
    //   pieces 212
    //   ground 6.16
    //   Wood.piece 0 0 0 0 0 0 1
    //   prefab, pos (x y z), rot (x y z w), all in the blueprint's own frame. What hangs on an item
    //   stand: ` item:Raven_Log_Pine:0:4:4` — name:variant:quality:turn. Only ItemStand pieces take one.
    //   then marks, in the same frame: `@mark sauna.door 3.2 655 -18.5 141.8` (name, pos, yaw).
    internal static class Blueprint
    {
        /// <summary>
        /// Build writes 1 under this key on each spawned piece's ZDO, and Marked tests for exactly
        /// that value.
        /// </summary>
        internal const string Mark = "RavenWatch_bp";            // int on every spawned piece
        /// <summary>
        /// Pieces spawned before Build yields a frame, used by Place and by Spawn without a
        /// callback; a 212-piece place yields after pieces 40, 80, 120, 160 and 200, so it finishes
        /// in the sixth frame.
        /// </summary>
        private const int PerFrame = 40;
        private const float CartOver = 0.02f;          // seat the cart's bottom this far above its ground
        private const float CartClose = 0.03f;         // closer than this and tilt under a degree: leave it
        private const float CartTilted = 1.0f;         // heading off level by this or more: put it back
        private const float CartLookEvery = 1f;        // seconds between ground reads
        /// <summary>
        /// How many times CartOnGround waits CartLookEvery and tries to read the ground before
        /// giving up; at 1 s each, that is about eight seconds.
        /// </summary>
        private const int CartLooks = 8;
        private const int Ahead = 25;                  // pieces per frame when a caller waits for the result
        /// <summary>
        /// Root of the preview, or null when there is none; the copies are its children in local
        /// space, so the root's position and rotation carry the whole preview.
        /// </summary>
        internal static GameObject Ghost;
        internal static string Root                                  // a blueprint is data, not code: editable
        {
            get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RavenWatch"), "blueprints"); }
        }
        /// <summary>
        /// Every subcommand is refused while this folder is missing, and Names returns an empty
        /// list then, even when Data points elsewhere.
        /// </summary>
        internal static bool On { get { return Directory.Exists(Root); } }
        /// <summary>
        /// Name of the blueprint the current ghost was built from, empty when there is no ghost;
        /// Delete compares against it.
        /// </summary>
        internal static string GhostName = "";
        internal static string Data                                  // sources win over the installed copy
        {
            // Blueprint files are read and written here, but the .bak and .deleted copies made by
            // Save and Delete always go to Root.
            get { return StoryFiles.IsSource ? Path.Combine(StoryFiles.Source, "blueprints") : Root; }
        }
        internal static bool Placing { get; private set; }           // a place is being built right now
        /// <summary>
        /// ZDO ids of the pieces from the last Place, or the last Spawn without a callback; Undo
        /// destroys each one and clears the list, and being static it only lasts for this session.
        /// </summary>
        private static readonly List<ZDOID> _last = new List<ZDOID>();   // what the last place holds: undo
        internal static int LastCount { get { return _last.Count; } }
        internal static string LastName { get { return _lastName; } }
        private static string _lastName = "";
        /// <summary>
        /// Reused buffer for the engine's radius query, cleared on each call; Around still returns
        /// a new list, so callers never share it.
        /// </summary>
        private static readonly List<Piece> _near = new List<Piece>();
        /// <summary>
        /// NameToLayer gives -1 when the layer is missing, and Preview then leaves the ghost's
        /// layers as they are.
        /// </summary>
        private static readonly int GhostLayer = LayerMask.NameToLayer("ghost");
        /// <summary>
        /// ZDO key set to 1 on pieces that a Spawn landmark callback picks out; IsFar reads it
        /// back.
        /// </summary>
        private static readonly int KFar = "RavenWatch_bpFar".GetStableHashCode();

        /// <summary>
        /// a[1] is the subcommand, lowercased, and a[2] the name, kept as typed; for {x, "save",
        /// "zala", "30", "force"} this saves zala with radius 30 and force on. An unknown or
        /// missing subcommand returns the usage text.
        /// </summary>
        internal static string Cmd(Player p, string[] a)
        {
            if (!On) return "Креслення сплять: немає теки " + Root;
            if (p == null) return "Нема гравця.";
            var o = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            var n = a.Length > 2 ? a[2] : "";
            switch (o)
            {
                // Num turns an unparsable or non-positive radius into 20 m and caps it at 200 m.
                case "save": return Save(p, n, a.Length > 3 ? Num(a[3], 20f) : 20f,
                                             a.Length > 4 && a[4].ToLowerInvariant() == "force");
                case "list": return List();
                case "preview": return n.ToLowerInvariant() == "off" ? GhostOff()
                                                                     : Preview(n, p.transform.position, Facing(p));
                case "place": return Place(n, p.transform.position, Facing(p),
                                           a.Length > 3 && a[3].ToLowerInvariant() == "force");
                case "undo": return Undo();
                case "name": return NamePiece(p, n);
                case "hall": return Locs.Tell(p);
                case "layer": return LocParts.Layer(LocParts.Aimed(p), n.ToLowerInvariant());
                case "state": return LocState.Cmd(a);
                case "frame": return Frame(p, n, a.Length > 3 ? a[3].ToLowerInvariant() : "");
                case "looks": return Looks(p);
                // "undo" reverts the last ground levelling; anything else is read as a half-size
                // for levelling around the player, defaulting to 10 m.
                case "ground": return n.ToLowerInvariant() == "undo" ? (BlueprintGround.Undo().Length > 0 ? "Земля — як була." : "Нема що повертати.")
                                                                     : BlueprintGround.LevelHere(p, Num(n, 10f));
            }
            return "raven blueprint save <name> [radius] · list · preview <name>|off · place <name> [force] · undo · "
                 + "name <piece name>|- · layer ruin|repaired|lived|fixed[,+1.1|,-1.1]|- · state [1|1.1|2|3] [in|out]|cancel · "
                 + "frame <name> [find|here] · ground <half m>|undo · hall   (or the window: raven story)";
        }

        private static string NamePiece(Player p, string name)
        {
            return LocParts.Name(LocParts.Aimed(p), name);
        }

        // Valid pieces whose centre lies within radius on the ground plane.
        internal static List<Piece> Around(Vector3 c, float radius)
        {
            // The engine query is widened by 60 m, and each piece is then kept only by the
            // horizontal distance of its centre, so height never excludes a piece; pieces with a
            // missing or invalid ZNetView are dropped.
            var r = new List<Piece>();
            _near.Clear();
            Piece.GetAllPiecesInRadius(c, radius + 60f, _near);   // center only reaches corner to corner
            foreach (var pc in _near)
            {
                if (pc == null) continue;
                var nv = pc.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                var d = pc.transform.position;
                // A piece at offset (3, 50, 4) from c has a flat distance of 5 and stays in a
                // radius of 5.
                var flat = new Vector2(d.x - c.x, d.z - c.z);
                if (flat.magnitude > radius) continue;
                r.Add(pc);
            }
            return r;
        }

        internal static bool LooksVanilla(string prefab)
        {
            // A name with this prefix passes even when the scene does not know it; an unknown name
            // returns false.
            if (prefab.StartsWith("RavenWatch_")) return true;   // the mod's own prefabs
            var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // A prefab asset has no valid scene, so this is true only for a registered prefab and
            // not for a live object found under that name.
            return p != null && !p.scene.IsValid();
        }

        // Pieces within 40 m, counted by prefab: those with a separate broken look, and those without.
        internal static string Looks(Player p)
        {
            var fixd = new Dictionary<string, int>();     // has a broken look of its own
            var same = new Dictionary<string, int>();     // looks the same at any wear
            foreach (var pc in Around(p.transform.position, 40f))
            {
                var pre = Utils.GetPrefabName(pc.gameObject);
                var w = pc.GetComponent<WearNTear>();
                // A piece counts as having its own ruined look only when WearNTear has a broken
                // object that differs from the new one.
                var fx = w != null && w.m_broken != null && w.m_broken != w.m_new;
                var d = fx ? fixd : same;
                // TryGetValue leaves n at 0 for a new prefab, so its first piece stores 1.
                d.TryGetValue(pre, out var n);
                d[pre] = n + 1;
            }
            if (fixd.Count + same.Count == 0) return "У колі 40 м нема деталей.";
            var sb = new System.Text.StringBuilder("Мають зруйнований вигляд (" + fixd.Count + " видів): ");
            foreach (var kv in fixd) sb.Append(kv.Key).Append('×').Append(kv.Value).Append(", ");
            sb.Append("\nВиглядають однаково завжди (" + same.Count + " видів): ");
            foreach (var kv in same) sb.Append(kv.Key).Append('×').Append(kv.Value).Append(", ");
            var full = sb.ToString();                     // the whole list costs nothing in the log
            // The log copy is joined into one line, while the returned text keeps the line break
            // between the two lists.
            if (Plugin.Instance != null) Plugin.Instance.Log("Blueprint looks: " + full.Replace('\n', ' '));
            return full.TrimEnd(',', ' ') + "\n(повний список — і в лозі)";
        }

        // The frame: the point and heading a blueprint's pieces and marks are kept relative to.
        // 'find' re-finds it in the building from the saved blueprint, 'here' sets it where the player stands.
        internal static string Frame(Player p, string name, string how)
        {
            // The name has to pass GoodName before any frame is searched, set or shown.
            if (!GoodName(name)) return "raven blueprint frame <назва> [find|here]";
            if (how == "find")
            {
                // Find returns null on success and otherwise a reason, and it searches within 80 m
                // of the player.
                var why = BlueprintFrame.Find(name, p.transform.position, 80f);
                return why == null ? "Рамку «" + name + "» знайдено в будівлі й закріплено." : "Рамку не знайдено: " + why + ".";
            }
            if (how == "here")
            {
                // The frame takes the player's full position, height included, and the flattened
                // camera heading.
                var stood = p.transform.position; var face = Facing(p);   // anchor y: where the player stands
                BlueprintFrame.Set(name, stood, face.eulerAngles.y);
                // When a saved file already exists, a warning is added that its names and layers
                // were stored against a different frame.
                return "Рамку «" + name + "» закріплено тут." + (File.Exists(FileOf(name)) ? " Увага: старе креслення збережене з іншою рамкою — його імена й шари більше не збіжуться." : "");
            }
            // With no subcommand, an existing frame is reported as rounded x, z, heading and
            // distance from the player.
            if (BlueprintFrame.Get(name, out var at, out var rot))
                return "Рамка «" + name + "»: " + Mathf.RoundToInt(at.x) + " " + Mathf.RoundToInt(at.z) + ", перед " + Mathf.RoundToInt(rot.eulerAngles.y) + "°, " + Mathf.RoundToInt(Vector3.Distance(p.transform.position, at)) + " м від тебе.";
            // When WorldOf returns non-empty text, the frame belongs to another world and is not
            // used here.
            var elsewhere = BlueprintFrame.WorldOf(name);
            return elsewhere.Length > 0 ? "Рамка «" + name + "» закріплена в іншому світі: " + elsewhere + "."
                                        : "Рамки «" + name + "» ще нема: перше збереження закріпить її (або find — знайти в будівлі за старим кресленням).";
        }

        internal static string Save(Player p, string name, float radius, bool force = false)
        {
            if (!GoodName(name)) return "Назва креслення: латиниця, цифри, _ чи - (наприклад zala).";
            string note = "";
            // With no frame, an existing file forces Find to re-locate the old frame within
            // radius+20 m, and the save is refused if that fails; with no file, the first save
            // makes the player's spot the frame.
            if (!BlueprintFrame.Get(name, out var at, out var rot))
            {
                if (File.Exists(FileOf(name)))
                {
                    var why = BlueprintFrame.Find(name, p.transform.position, radius + 20f);
                    if (why != null || !BlueprintFrame.Get(name, out at, out rot))
                        return "НЕ ЗБЕРЕЖЕНО: не знайшов рамку старого «" + name + "» у цій будівлі (" + why + "). Імена й шари прив'язані до неї — тому не перезаписую. Якщо це справді нова будівля: raven blueprint frame " + name + " here (стань у центр, дивись на вхід).";
                    note = "\nРамку старого креслення знайдено в будівлі: деталі лишилися на своїх місцях.";
                }
                else
                {
                    at = p.transform.position; rot = Facing(p);   // the first save is the frame
                    BlueprintFrame.Set(name, at, rot.eulerAngles.y);
                    note = "\nРамку закріплено тут: далі «" + name + "» зберігатиметься відносно неї, хоч би де ти стояв.";
                }
            }
            // The player must stand within radius+20 m of the frame centre on the ground plane, so
            // 40 m at the default radius of 20.
            var gap = new Vector2(p.transform.position.x - at.x, p.transform.position.z - at.z).magnitude;
            if (gap > radius + 20f)   // pieces far away are not loaded
                return "НЕ ЗБЕРЕЖЕНО: ти за " + Mathf.RoundToInt(gap) + " м від середини «" + name
                     + "» — здалеку її деталі не завантажені. Підійди ближче.";
            // Positions are stored as inv*(world-at) and rotations as inv*world, so Place's
            // at+rot*Pos rebuilds them; with a frame yaw of 90°, a piece 2 m east of the frame is
            // stored as (0, 0, 2), straight ahead.
            var inv = Quaternion.Inverse(rot);

            var parts = new List<Part>();
            var kinds = new Dictionary<string, int>();
            foreach (var pc in Around(at, radius))
            {
                var pre = Utils.GetPrefabName(pc.gameObject);
                var part = new Part { Prefab = pre, Pos = inv * (pc.transform.position - at), Rot = inv * pc.transform.rotation };
                // Hung fills Item, Variant, Quality and Turn only when the piece is an item stand
                // with something on it.
                Hung(pc, ref part);
                parts.Add(part);
                kinds.TryGetValue(pre, out var n);
                kinds[pre] = n + 1;
            }
            var old = File.Exists(FileOf(name)) ? Describe(name) : null;
            // A save with under 80% of the previous save's pieces is refused unless forced;
            // against 212 pieces, 169 is refused and 170 passes.
            if (old != null && !force && parts.Count < old.Pieces * 0.8f)
                return "НЕ ЗБЕРЕЖЕНО: у колі " + parts.Count + " деталей, а в останньому збереженні " + old.Pieces
                     + ". Чи все завантажено й чи радіус той самий? Якщо так і задумано: raven blueprint save " + name + " " + Mathf.RoundToInt(radius) + " force.";
            if (parts.Count == 0) return "У колі " + radius + " м немає жодного будівельного елемента.";

            var marks = new List<Spot>();
            var frameYaw = rot.eulerAngles.y;
            // Story places within the radius are written with only the text after their last dot,
            // so zala.door becomes door, and Place later prefixes the placed blueprint's name
            // again.
            foreach (var st in StoryPlaces.All)
            {
                if (new Vector2(st.Pos.x - at.x, st.Pos.z - at.z).magnitude > radius) continue;
                // The yaw is stored relative to the frame and wrapped into 0–360: a mark at 30° in
                // a frame at 350° is stored as 40°.
                marks.Add(new Spot { Name = Short(st.Name), Pos = inv * (st.Pos - at), Yaw = Mathf.Repeat(st.Yaw - frameYaw, 360f) });
            }

            // The measured value goes in the ground line that GroundOf reads when placing, and the
            // summary reports its negation as metres under the floor.
            var below = BlueprintGround.Measure(parts, at, rot);
            var sb = new StringBuilder();
            sb.Append("# RavenWatch blueprint 1\nname ").Append(name)
              .Append("\npieces ").Append(parts.Count)
              .Append("\nground ").Append(F(below)).Append('\n');
            foreach (var part in parts)
            {
                // Positions go out with up to three decimals and quaternion parts with up to five,
                // using the invariant culture; the item field is written only when Item is set.
                sb.Append(part.Prefab).Append(' ').Append(F(part.Pos.x)).Append(' ').Append(F(part.Pos.y)).Append(' ').Append(F(part.Pos.z)).Append(' ')
                  .Append(Q(part.Rot.x)).Append(' ').Append(Q(part.Rot.y)).Append(' ').Append(Q(part.Rot.z)).Append(' ').Append(Q(part.Rot.w))
                  .Append(string.IsNullOrEmpty(part.Item) ? "" : " item:" + part.Item + ":" + part.Variant + ":" + part.Quality + ":" + part.Turn).Append('\n');
            }
            foreach (var spot in marks)
                sb.Append("@mark ").Append(spot.Name).Append(' ').Append(F(spot.Pos.x)).Append(' ').Append(F(spot.Pos.y)).Append(' ').Append(F(spot.Pos.z)).Append(' ').Append(F(spot.Yaw)).Append('\n');

            // Any existing file is first copied to <name>.txt.bak in Root, replacing an older
            // backup; the new file is written as UTF-8 without a byte order mark.
            var backup = File.Exists(FileOf(name));
            if (backup) File.Copy(FileOf(name), Path.Combine(Root, name + ".txt.bak"), true);
            File.WriteAllText(FileOf(name), sb.ToString(), new UTF8Encoding(false));

            var ordered = new List<string>(kinds.Keys);
            // Prefabs are sorted by piece count, most first, for both the odd-name list and the
            // log.
            ordered.Sort((x, y) => kinds[y].CompareTo(kinds[x]));
            int hung = 0; foreach (var part in parts) if (!string.IsNullOrEmpty(part.Item)) hung++;
            var r = new StringBuilder("Креслення «" + name + "» збережено: " + parts.Count + " елементів, " + ordered.Count + " видів, міток " + marks.Count
                                    + ", речей на кріпленнях " + hung + ", земля " + F(-below) + " м під підлогою" + (backup ? " (попереднє — у " + name + ".txt.bak)" : ""));
            var odd = new List<string>();                 // exported from a modded world: won't exist in vanilla
            // Prefabs the scene does not know, or that resolve to live objects, are listed as a
            // warning but still saved.
            foreach (var pre in ordered) if (!LooksVanilla(pre)) odd.Add(pre);
            if (odd.Count > 0) r.Append("\nСХОЖЕ НЕ НА ВАНІЛЬНІ (перевір): ").Append(string.Join(", ", odd.ToArray()));
            r.Append(note);
            if (Plugin.Instance != null)
            {
                var log = new StringBuilder("Blueprint " + name + ":");
                foreach (var pre in ordered) log.Append(' ').Append(pre).Append('×').Append(kinds[pre]);
                Plugin.Instance.Log(log.ToString());
            }
            return r.ToString();
        }

        /// <summary>
        /// A bad name or a missing file returns null with an error; an empty parse returns an empty
        /// list with an error, so callers check both. marks is never null.
        /// </summary>
        internal static List<Part> Load(string name, out List<Spot> marks, out string error)
        {
            error = null;
            marks = new List<Spot>();
            if (!GoodName(name)) { error = "Нема такої назви креслення: " + name; return null; }
            var path = FileOf(name);
            if (!File.Exists(path)) { error = "Нема креслення " + path; return null; }
            var parts = Parse(File.ReadAllLines(path, Encoding.UTF8), marks);
            if (parts.Count == 0) error = "Креслення порожнє: " + path;
            return parts;
        }

        internal static List<Part> Parse(string[] lines, List<Spot> marks)
        {
            var r = new List<Part>();
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // Header lines are skipped by prefix, so the counts and name in the file are never
                // checked against the pieces.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("name ")
                    || line.StartsWith("pieces ") || line.StartsWith("ground ")) continue;
                // Fields are split on single spaces, so a doubled space leaves an empty field that
                // fails to parse and drops the whole line.
                var f = line.Split(' ');
                if (f[0] == "@mark")
                {
                    // A mark line needs six fields with four numbers; a bad mark is skipped
                    // without an error.
                    if (f.Length < 6 || !TryF(f[2], out var x) || !TryF(f[3], out var y) || !TryF(f[4], out var z) || !TryF(f[5], out var yw)) continue;
                    marks.Add(new Spot { Name = f[1], Pos = new Vector3(x, y, z), Yaw = yw });
                    continue;
                }
                if (f.Length < 8 || !TryF(f[1], out var px) || !TryF(f[2], out var py) || !TryF(f[3], out var pz)
                    || !TryF(f[4], out var qx) || !TryF(f[5], out var qy) || !TryF(f[6], out var qz) || !TryF(f[7], out var qw)) continue;
                var part = new Part { Prefab = f[0], Pos = new Vector3(px, py, pz), Rot = new Quaternion(qx, qy, qz, qw) };
                // Only fields from the ninth on that start with item: are read, and each needs
                // five colon parts; "item:X:0:4:4" gives Item X, Variant 0, Quality 4 and Turn 4,
                // and a later valid field overrides an earlier one.
                for (int i = 8; i < f.Length; i++)
                {
                    if (!f[i].StartsWith("item:")) continue;
                    var it = f[i].Split(':');
                    if (it.Length >= 5 && it[1].Length > 0 && int.TryParse(it[2], out var v) && int.TryParse(it[3], out var q) && int.TryParse(it[4], out var t))
                    { part.Item = it[1]; part.Variant = v; part.Quality = q; part.Turn = t; }
                }
                r.Add(part);
            }
            return r;
        }

        internal static float GroundOf(string name)
        {
            var path = FileOf(name);
            // Falls back to -0.15 for a bad name, a missing file, or a file with no readable
            // ground line.
            return GoodName(name) && File.Exists(path) ? GroundIn(File.ReadAllLines(path, Encoding.UTF8)) : -0.15f;
        }
        internal static float GroundIn(string[] lines)
        {
            foreach (var raw in lines)
                if (raw.StartsWith("ground ") && TryF(raw.Substring(7).Trim(), out var g)) return g;
            return -0.15f;
        }

        internal static List<string> Names()
        {
            var r = new List<string>();
            if (!On) return r;
            foreach (var f in Directory.GetFiles(Data, "*.txt"))
            {
                var n = Path.GetFileNameWithoutExtension(f);
                // Names containing a dot are left out; GoodName never allows a dot, so such files
                // can never be loaded.
                if (n.IndexOf('.') < 0) r.Add(n);
            }
            // Names are sorted without regard to case.
            r.Sort(StringComparer.OrdinalIgnoreCase);
            return r;
        }

        /// <summary>
        /// Summary built by Describe: piece and kind counts, the size of the centres' bounding box,
        /// and the marks.
        /// </summary>
        internal sealed class Info
        {
            internal string Name;
            internal int Pieces, Kinds;
            internal Vector3 Size;
            internal List<Spot> Marks = new List<Spot>();
        }

        // How many pieces and kinds a blueprint holds, and how big its footprint is.
        // A file that will not parse reads as nothing.
        internal static Info Describe(string name)
        {
            var parts = Load(name, out var marks, out var err);
            if (parts == null || err != null) return null;
            var info = new Info { Name = name, Pieces = parts.Count, Marks = marks };
            var kinds = new HashSet<string>();
            // lo and hi start at the float extremes so the first piece sets both; with pieces at x
            // = -3 and x = 5, Size.x is 8. Only centres count, not the pieces' own extents.
            var lo = Vector3.one * float.MaxValue; var hi = Vector3.one * float.MinValue;
            foreach (var p in parts) { kinds.Add(p.Prefab); lo = Vector3.Min(lo, p.Pos); hi = Vector3.Max(hi, p.Pos); }
            info.Kinds = kinds.Count; info.Size = hi - lo;
            return info;
        }

        internal static string Delete(string name)
        {
            if (!GoodName(name) || !File.Exists(FileOf(name))) return "Нема креслення " + name;
            // The ghost is removed first so it does not outlive its file.
            if (GhostName == name) GhostOff();   // the ghost is built from this blueprint
            // A copy goes to <name>.txt.deleted in Root, replacing any earlier one, before the
            // file is removed.
            File.Copy(FileOf(name), Path.Combine(Root, name + ".txt.deleted"), true);
            File.Delete(FileOf(name));
            return "Креслення «" + name + "» видалено (копія — " + name + ".txt.deleted).";
        }

        private static string List()
        {
            var names = Names();
            if (names.Count == 0) return "Креслень ще нема (" + Root + ").";
            var r = new StringBuilder("Креслення (" + names.Count + "):");
            foreach (var n in names)
            {
                var i = Describe(n);
                // A blueprint that Describe cannot read is listed with 0 pieces.
                r.Append("\n  ").Append(n).Append(" — ").Append(i != null ? i.Pieces : 0).Append(" елементів");
            }
            return r.ToString();
        }

        internal static string Preview(string name, Vector3 at, Quaternion rot)
        {
            var parts = Load(name, out _, out var err);
            if (parts == null || err != null) return err;
            // When Check saw the ground, the root height is set so the saved ground value lands on
            // it: ground 30.0 and a saved -0.15 put the root at 30.15.
            var fit = BlueprintGround.Check(parts, at, rot);
            if (fit.Seen) at.y = fit.Ground - GroundOf(name);
            // Any previous ghost goes before the new root is made, so there is only one at a time.
            GhostOff();
            Ghost = new GameObject("RavenWatch_blueprint_ghost");
            Ghost.transform.SetPositionAndRotation(at, rot);
            GhostName = name;
            int n = 0, missing = 0;
            foreach (var pt in parts)
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pt.Prefab) : null;
                if (prefab == null) { missing++; continue; }
                // The flag stops the copy's ZNetView from registering a networked object, and
                // finally resets it even if Instantiate throws, so later spawns register normally.
                ZNetView.m_forceDisableInit = true;
                GameObject child;
                try { child = UnityEngine.Object.Instantiate(prefab, Ghost.transform, false); }
                finally { ZNetView.m_forceDisableInit = false; }
                child.transform.localPosition = pt.Pos;
                child.transform.localRotation = pt.Rot;
                // Ghost layer, disabled colliders and disabled behaviours keep the copies from
                // colliding with anything or running their own logic.
                if (GhostLayer >= 0) foreach (var t in child.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = GhostLayer;
                foreach (var c in child.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                foreach (var mb in child.GetComponentsInChildren<MonoBehaviour>(true)) mb.enabled = false;
                n++;
            }
            return "Привид «" + name + "»: " + n + " елементів" + (missing > 0 ? ", не знайдено в грі " + missing : "") + ". "
                 + (fit.Ok ? "Місце годиться: земля відходить до " + fit.Dev.ToString("0.0") + " м, її вирівняє." : fit.Why);
        }

        internal static string GhostOff()
        {
            if (Ghost == null) return "Привида нема.";
            // Destroy takes effect at the end of the frame, but Ghost and GhostName are cleared at
            // once so a new preview can start.
            UnityEngine.Object.Destroy(Ghost); Ghost = null;
            GhostName = "";
            return "Привида прибрано.";
        }

        internal static string Place(string name, Vector3 at, Quaternion rot, bool force = false)
        {
            // Only one Build runs at a time through Place; Placing is set below and cleared in
            // Build's finally.
            if (Placing) return "Ще ставлю попереднє.";
            var parts = Load(name, out var marks, out var err);
            if (parts == null || err != null) return err;
            if (Plugin.Instance == null) return "Мод ще не готовий.";
            var fit = BlueprintGround.Check(parts, at, rot);
            // A site Check rejects is still used when forced, and it is levelled only if the
            // ground was seen.
            if (!fit.Ok && !force) return fit.Why + " (поставити все одно: raven blueprint place " + name + " force)";
            var leveled = "";
            if (fit.Seen)
            {
                // Same height rule as Preview, and after that BlueprintGround.Level is applied to
                // the site.
                at.y = fit.Ground - GroundOf(name);
                leveled = BlueprintGround.Level(parts, at, rot, fit.Ground, true, null, 0f);
            }
            GhostOff();
            // The undo list is reset before building, so Undo only covers this place.
            _last.Clear();
            _lastName = name;
            Placing = true;
            // Marks are written right away, before any piece exists, at at+rot*Pos with the yaw
            // wrapped back into world degrees.
            foreach (var spot in marks)
                StoryPlaces.Set(name + "." + spot.Name, at + rot * spot.Pos, Mathf.Repeat(rot.eulerAngles.y + spot.Yaw, 360f));
            // The coroutine runs on the plugin's MonoBehaviour at PerFrame pieces per frame, with
            // no callback and no landmark test.
            Plugin.Instance.StartCoroutine(Build(parts, at, rot, name, null, PerFrame, null));
            return "Ставлю «" + name + "»: " + parts.Count + " елементів" + (marks.Count > 0 ? ", міток " + marks.Count : "")
                 + (leveled.Length > 0 ? "; " + leveled : "") + "…";
        }

        // Places parts for a caller; with a callback the pieces are not remembered for undo.
        internal static void Spawn(List<Part> parts, List<Spot> marks, Vector3 at, Quaternion rot, string name, Func<Part, bool> landmark, Action<int, int> done)
        {
            // Placing is set here without checking whether a Build is already running.
            Placing = true;
            if (done == null)
            {
                _last.Clear();
                _lastName = name;
            }
            foreach (var spot in marks)
                StoryPlaces.Set(name + "." + spot.Name, at + rot * spot.Pos, Mathf.Repeat(rot.eulerAngles.y + spot.Yaw, 360f));
            // With a callback, Build spawns Ahead pieces per frame and calls it with the made and
            // missing counts instead of announcing the result.
            Plugin.Instance.StartCoroutine(Build(parts, at, rot, name, done, done != null ? Ahead : PerFrame, landmark));
        }

        // A placed cart stands still: no physics, no storage, no seat.
        internal static void Still(Vagon v)
        {
            // Rigidbodies become kinematic, and the storage, seat and cart components are
            // destroyed; the ZNetView is read first because the cart component is destroyed.
            foreach (var rb in v.GetComponentsInChildren<Rigidbody>()) rb.isKinematic = true;
            foreach (var box in v.GetComponentsInChildren<Container>()) UnityEngine.Object.Destroy(box);
            foreach (var seat in v.GetComponentsInChildren<Chair>()) UnityEngine.Object.Destroy(seat);
            var nv = v.GetComponent<ZNetView>();
            UnityEngine.Object.Destroy(v);
            // Only a cart whose ZDO carries a non-empty RavenWatch_bpOf string gets the later
            // ground correction.
            if (nv != null && nv.IsValid() && nv.GetZDO().GetString("RavenWatch_bpOf", "").Length > 0 && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(CartOnGround(nv));
        }

        // Once the ground under a cart can be read, sets it level on it.
        private static IEnumerator CartOnGround(ZNetView nv)
        {
            // Each look waits CartLookEvery first, so the earliest correction comes one second
            // after placing.
            for (int look = 0; look < CartLooks; look++)
            {
                yield return new WaitForSeconds(CartLookEvery);
                // The coroutine stops quietly if the cart is gone, its view is invalid, or there
                // is no zone system.
                if (nv == null || !nv.IsValid() || ZoneSystem.instance == null) yield break;
                var t = nv.transform;
                // A failed ground read moves on to the next look instead of stopping.
                if (!ZoneSystem.instance.GetGroundHeight(t.position, out var ground)) continue;
                var ahead = Vector3.ProjectOnPlane(t.forward, Vector3.up);
                // If the cart points straight up or down, its up vector gives the heading instead.
                if (ahead.sqrMagnitude < 0.01f) ahead = Vector3.ProjectOnPlane(t.up, Vector3.up);
                var level = Quaternion.LookRotation(ahead.normalized, Vector3.up);
                var tilt = Quaternion.Angle(t.rotation, level);
                // The cart is briefly set level to measure its lowest renderer bound, then
                // restored, so the lift is worked out for the level pose.
                var was = t.rotation;
                t.rotation = level;
                var bottom = float.MaxValue;
                foreach (var r in nv.GetComponentsInChildren<Renderer>())
                    if (r.enabled && (r is MeshRenderer || r is SkinnedMeshRenderer)) bottom = Mathf.Min(bottom, r.bounds.min.y);
                t.rotation = was;
                if (bottom == float.MaxValue) continue;
                // With ground 30.00 and bottom 29.90, lift is 0.12: the bottom ends 2 cm above
                // ground.
                var lift = ground + CartOver - bottom;
                // Within 3 cm and under one degree of tilt, the cart is left as it is.
                if (Mathf.Abs(lift) < CartClose && tilt < CartTilted) yield break;
                // Ownership is claimed so that the ZDO writes below stick for this client.
                if (!nv.IsOwner()) nv.ClaimOwnership();
                var to = t.position + Vector3.up * lift;
                t.SetPositionAndRotation(to, level);
                // The ZDO's position and rotation are updated too, so other clients and a reload
                // see the corrected pose.
                nv.GetZDO().SetPosition(to);
                nv.GetZDO().SetRotation(level);
                Plugin.Instance.Log("Blueprint: a cart of «" + nv.GetZDO().GetString("RavenWatch_bpOf", "") + "» put on its ground: lifted "
                                    + lift.ToString("0.00") + " m, " + tilt.ToString("0.0") + " deg of tilt taken off");
                yield break;
            }
            // Reached only when all looks passed without a ground read or a renderer bound.
            Plugin.Instance.Log("Blueprint: a cart of a place: its ground not read in " + CartLooks + " looks, it stands as it was");
        }

        internal static bool IsFar(ZDO z)
        {
            return z.GetInt(KFar, 0) == 1;
        }

        /// <summary>
        /// Converts each part from frame space to world space with c + baseRot*Pos and baseRot*Rot.
        /// A prefab missing from the scene is counted and skipped.
        /// </summary>
        private static IEnumerator Build(List<Part> parts, Vector3 c, Quaternion baseRot, string name, Action<int, int> done, int perFrame = PerFrame, Func<Part, bool> landmark = null)
        {
            int made = 0, missing = 0;
            try
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    var pt = parts[i];
                    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pt.Prefab) : null;
                    if (prefab == null) missing++;
                    else
                    {
                        var go = UnityEngine.Object.Instantiate(prefab, c + baseRot * pt.Pos, baseRot * pt.Rot);
                        var nv = go.GetComponent<ZNetView>();
                        if (nv != null && nv.IsValid())
                        {
                            // The mark, the stamp and the undo record need a valid ZNetView; a
                            // piece without one is still counted as made.
                            nv.GetZDO().Set(Mark, 1);
                            LocParts.Stamp(nv.GetZDO(), name, pt.Pos);
                            if (done == null) _last.Add(nv.GetZDO().m_uid);
                            BlueprintWearPatch.Forget(go);
                            var cart = go.GetComponent<Vagon>();
                            if (cart != null) Still(cart);
                            // Landmark pieces are flagged in the ZDO with KFar and made distant
                            // both on the view and in the ZDO.
                            if (landmark != null && landmark(pt))
                            {
                                nv.GetZDO().Set(KFar, 1);
                                nv.m_distant = true;
                                nv.GetZDO().SetDistant(true);
                            }
                        }
                        var fire = go.GetComponent<Fireplace>();
                        // Infinite fuel is set on this instance's component only, not in its ZDO.
                        if (fire != null) fire.m_infiniteFuel = true;
                        // Hang is called even with no valid view; it logs and returns in that
                        // case.
                        if (!string.IsNullOrEmpty(pt.Item)) Hang(go, nv, pt);
                        made++;
                    }
                    // Yields after every perFrame-th piece, counting from index 0.
                    if (i % perFrame == perFrame - 1) yield return null;
                }
            }
            finally { Placing = false; }
            if (done != null) done(made, missing);
            else Say("Креслення «" + name + "» поставлено: " + made + " елементів" + (missing > 0 ? ", не знайдено в грі " + missing : ""));
        }

        internal static string Undo()
        {
            // Undo waits for a running Build, because _last is still filling.
            if (Placing) return "Ще ставлю — зачекай.";
            // With no recorded pieces, only the last ground levelling is undone.
            if (_last.Count == 0)
            {
                var ground = BlueprintGround.Undo();
                return ground.Length > 0 ? ground.Trim() : "Нема що прибирати (лише останнє поставлене в цій грі).";
            }
            int n = 0;
            foreach (var id in _last)
            {
                // A piece that is loaded is destroyed through the scene after taking ownership;
                // one that is not loaded has its ZDO taken by this session and destroyed directly;
                // ids already gone are skipped without counting.
                var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (zdo == null) continue;
                var nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                if (nv != null)
                {
                    nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(nv.gameObject);
                }
                else
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                }
                n++;
            }
            _last.Clear();
            // The ground levelling is undone as well, and its text is appended; marks from the
            // place are kept.
            return "Прибрано " + n + " елементів «" + _lastName + "» (мітки лишились — їх видаляють у «Місцях»)." + BlueprintGround.Undo();
        }

        // What an item stand holds, read into the part.
        private static void Hung(Piece pc, ref Part part)
        {
            var stand = pc.GetComponent<ItemStand>();
            var nv = pc.GetComponent<ZNetView>();
            // Anything missing leaves the part's item fields unset, so the piece saves without an
            // item.
            if (stand == null || nv == null || !nv.IsValid() || !stand.HaveAttachment() || ObjectDB.instance == null) return;
            var item = ObjectDB.instance.GetItemPrefab(stand.GetAttachedItem());
            if (item == null) return;
            var zdo = nv.GetZDO();
            part.Item = item.name;
            // Variant and turn default to 0 and quality to 1 when the ZDO has no value.
            part.Variant = zdo.GetInt(ZDOVars.s_variant, 0);
            part.Quality = zdo.GetInt(ZDOVars.s_quality, 1);
            part.Turn = zdo.GetInt(ZDOVars.s_type, 0);
        }

        // Puts the part's item back on a freshly placed item stand.
        private static void Hang(GameObject g, ZNetView nv, Part pt)
        {
            var stand = g.GetComponent<ItemStand>();
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pt.Item) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (stand == null || drop == null || nv == null || !nv.IsValid())
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Blueprint: cannot hang " + pt.Item + " on " + pt.Prefab);
                return;
            }
            // A fresh copy of the prefab's item data, as a single item, with quality raised to at
            // least 1.
            var item = drop.m_itemData.Clone();
            item.m_stack = 1;
            item.m_variant = pt.Variant;
            item.m_quality = Mathf.Max(1, pt.Quality);
            item.m_equipped = false;
            item.m_dropPrefab = prefab;
            var hash = prefab.name.GetStableHashCode();
            var zdo = nv.GetZDO();
            // The item hash, the item data and the turn are written to the ZDO first, then the RPC
            // tells every client to show the item.
            zdo.Set(ZDOVars.s_item, hash);
            ItemDrop.SaveToZDO(item, zdo, -1);
            zdo.Set(ZDOVars.s_type, pt.Turn);
            nv.InvokeRPC(ZNetView.Everybody, "SetVisualItem", hash, item.m_variant, item.m_quality, pt.Turn);
        }

        internal static bool Copy(ZNetView nv)
        {
            // True when the networked object's ZDO carries a non-empty RavenWatch_bpOf string.
            return nv != null && nv.IsValid() && nv.GetZDO().GetString("RavenWatch_bpOf", "").Length > 0;
        }

        internal static bool Marked(ZNetView nv)
        {
            // True only for a valid object whose Mark value is exactly 1.
            return nv != null && nv.IsValid() && nv.GetZDO().GetInt(Mark, 0) == 1;
        }

        // Where the player looks, flattened to a heading.
        internal static Quaternion Facing(Player p)
        {
            // The camera heading is preferred over the player's body when a camera exists.
            var fwd = GameCamera.instance != null ? GameCamera.instance.transform.forward : p.transform.forward;
            fwd.y = 0f;
            // Looking straight up or down leaves a near-zero vector, which falls back to the
            // identity rotation.
            return fwd.sqrMagnitude < 0.001f ? Quaternion.identity : Quaternion.LookRotation(fwd.normalized, Vector3.up);
        }

        internal static bool GoodName(string n)
        {
            // Up to 40 ASCII letters, digits, _ or -; with no dots or separators, a name is a
            // plain file name and cannot clash with the .bak and .deleted copies.
            if (string.IsNullOrEmpty(n) || n.Length > 40) return false;
            foreach (var ch in n)
            {
                if (ch >= 'a' && ch <= 'z') continue;
                if (ch >= 'A' && ch <= 'Z') continue;
                if (ch >= '0' && ch <= '9') continue;
                if (ch == '_' || ch == '-') continue;
                return false;
            }
            return true;
        }

        private static string Short(string n)
        {
            // No dot returns the whole name; "a.b.c" gives "c".
            var dot = n.LastIndexOf('.');
            return dot < 0 ? n : n.Substring(dot + 1);
        }

        internal static string FileOf(string name)
        {
            return Path.Combine(Data, name + ".txt");
        }

        private static string F(float v)
        {
            // Up to three decimals with a dot separator: 3.14159 becomes "3.142" and 2.0 becomes
            // "2".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string Q(float v)
        {
            return v.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        private static bool TryF(string s, out float v)
        {
            // Invariant culture, so files read the same under locales that use a decimal comma.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private static float Num(string s, float d)
        {
            // NaN and non-positive values fall back to d, and anything above 200 is capped: "500"
            // gives 200.
            if (!TryF(s, out var v) || !(v > 0f)) return d;
            return Mathf.Min(v, 200f);
        }

        internal static void Say(string s)
        {
            // The same text goes to the log, the story panel note, the console and the top-left
            // message, each only when it exists.
            if (Plugin.Instance != null) Plugin.Instance.Log(s);
            StoryPanel.Note = s;
            if (global::Console.instance != null) global::Console.instance.Print(s);
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, s);
        }

        internal struct Part
        {
            internal string Prefab;
            internal Vector3 Pos;
            internal Quaternion Rot;
            /// <summary>
            /// Null or empty when nothing hangs on the piece; Turn holds the stand's s_type value.
            /// </summary>
            internal string Item;
            internal int Variant;
            internal int Quality;
            internal int Turn;
        }

        internal struct Spot
        {
            internal string Name;
            internal Vector3 Pos;
            /// <summary>
            /// Degrees relative to the frame heading, kept in 0–360 when saved.
            /// </summary>
            internal float Yaw;
        }
    }
}
