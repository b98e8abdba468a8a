/*
 * Keeps each character's story progress (flags, counters, quest states, quest stages, saga entries
 * and named texts) as one string in the player's m_customData under Key. StoryState.Code writes it
 * as ";"-separated "key=value" tokens, and Parse reads them back. Story holds a single-slot cache
 * of the last raw string and its parsed state. Every setter follows the same order: Of to get the
 * state, then a change, then Save to write the code and refresh the cache. GoodName keeps
 * separator characters out of names so the string round-trips. Cmd dispatches the "raven story"
 * console subcommands onto these setters and the other story systems.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // What one character knows of his own story. Lives in the player's customData, under one
    // key, as one short code.
    internal sealed class StoryState
    {
        /// <summary>
        /// Story flags in the order they were added. Parse drops empty and duplicate entries.
        /// </summary>
        public readonly List<string> Flags = new List<string>();
        // Numbers the story counts.
        public readonly Dictionary<string, int> Vars = new Dictionary<string, int>();
        // The quests a script starts, with their state.
        public readonly Dictionary<string, string> Quests = new Dictionary<string, string>();
        // Where a script's quest has got to: the stage last shown.
        public readonly Dictionary<string, string> Stages = new Dictionary<string, string>();
        // The saga, entry by entry.
        public readonly List<string> Saga = new List<string>();
        // Words the story keeps for itself, by name.
        public readonly Dictionary<string, string> Texts = new Dictionary<string, string>();
        /// <summary>
        /// Tokens with keys no section claims, kept as they came and written back last by Code, so
        /// a load and save keeps them.
        /// </summary>
        readonly List<KeyValuePair<string, string>> _other = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Written first as "v=". Parse skips the "v" token without checking its value.
        /// </summary>
        internal const int Format = 1;

        internal string Code()
        {
            // Sections go in a fixed order, with dictionary order within each: flags [a,b] and var
            // gold=3 give "v=1;f=a+b;n.gold=3". Empty lists add nothing.
            var sb = new StringBuilder("v=").Append(Format);
            if (Flags.Count > 0) sb.Append(";f=").Append(string.Join("+", Flags.ToArray()));
            foreach (var kv in Vars) sb.Append(";n.").Append(kv.Key).Append('=').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
            foreach (var kv in Quests) sb.Append(";q.").Append(kv.Key).Append('=').Append(kv.Value);
            foreach (var kv in Stages) sb.Append(";s.").Append(kv.Key).Append('=').Append(kv.Value);
            if (Saga.Count > 0) sb.Append(";g=").Append(string.Join("+", Saga.ToArray()));
            foreach (var kv in Texts) sb.Append(";t.").Append(kv.Key).Append('=').Append(kv.Value);
            foreach (var kv in _other) sb.Append(';').Append(kv.Key).Append('=').Append(kv.Value);
            return sb.ToString();
        }

        internal static StoryState Parse(string raw)
        {
            var s = new StoryState();
            // Null or empty gives a fresh empty state.
            if (string.IsNullOrEmpty(raw)) return s;
            foreach (var tok in raw.Split(';'))
            {
                var i = tok.IndexOf('=');
                // Tokens with no "=" or an empty key are dropped and are not kept in _other.
                if (i <= 0) continue;
                var key = tok.Substring(0, i);
                // Only the first "=" splits, so a value may hold more "=" characters and still
                // round-trip.
                var val = tok.Substring(i + 1);
                if (key == "v") continue;
                // "f" and "g" split on "+", skipping empty pieces and repeats. A repeated "f"
                // token merges into the same list.
                if (key == "f") { foreach (var f in val.Split('+')) if (f.Length > 0 && !s.Flags.Contains(f)) s.Flags.Add(f); continue; }
                if (key == "g") { foreach (var e in val.Split('+')) if (e.Length > 0 && !s.Saga.Contains(e)) s.Saga.Add(e); continue; }
                // The number comes from Errands.I. A later token with the same name overwrites an
                // earlier one.
                if (key.StartsWith("n.") && key.Length > 2) { s.Vars[key.Substring(2)] = Errands.I(val); continue; }
                if (key.StartsWith("q.") && key.Length > 2) { s.Quests[key.Substring(2)] = val; continue; }
                if (key.StartsWith("s.") && key.Length > 2) { s.Stages[key.Substring(2)] = val; continue; }
                if (key.StartsWith("t.") && key.Length > 2) { s.Texts[key.Substring(2)] = val; continue; }
                s._other.Add(new KeyValuePair<string, string>(key, val));
            }
            return s;
        }
    }

    // The story's storage: one record per character, one shape — and a command to look at
    // what it currently is.
    internal static class Story
    {
        /// <summary>
        /// Records stored under any other customData key are not read.
        /// </summary>
        internal const string Key = "RavenWatch_story";
        internal const string Active = "active";
        internal const string Done = "done";
        internal const string Failed = "failed";
        // Blueprint names whose pieces belong to no story place: the author's working copy and the base.
        internal const string Author = "author";
        internal const string Base = "base";

        /// <summary>
        /// One cache slot shared by all players: the raw string last seen or written, and the state
        /// parsed from it.
        /// </summary>
        static string _raw;
        static StoryState _state;

        // May this name be a name in the flag string or in a customData value? Not if it holds
        // a character that can break the parse.
        internal static bool GoodName(string n)
        {
            return !string.IsNullOrEmpty(n) && n.IndexOfAny(Bad) < 0;
        }

        internal static StoryState Of(Player p)
        {
            // A null player or a missing key reads as "", which parses to an empty state.
            var raw = p != null && p.m_customData.TryGetValue(Key, out var s) ? s : "";
            // While the raw string is unchanged, the same instance comes back, and setters change
            // it in place before Save. If customData is rewritten elsewhere, the next call
            // reparses it and drops the old instance.
            if (_state != null && raw == _raw) return _state;
            _raw = raw;
            _state = StoryState.Parse(raw);
            return _state;
        }

        static void Save(Player p, StoryState s)
        {
            if (p == null) return;
            p.m_customData[Key] = s.Code();      // the game syncs what goes through the dictionary
            // Read back from the dictionary so the next Of compares equal and reuses _state.
            _raw = p.m_customData[Key];
            _state = s;
        }

        internal static void Reset()
        {
            _raw = null;
            _state = null;
        }

        internal static bool Flag(Player p, string f)
        {
            return p != null && Of(p).Flags.Contains(f);
        }

        internal static void SetFlag(Player p, string f, bool on)
        {
            if (p == null || !GoodName(f)) return;      // a name that can break the parse — no
            var s = Of(p);
            // Asking for the state a flag already has returns early, with no save and no log.
            if (on == s.Flags.Contains(f)) return;
            if (on) s.Flags.Add(f); else s.Flags.Remove(f);
            Save(p, s);
            Log((on ? "flag " : "unflag ") + f);
        }

        internal static int Var(Player p, string n)
        {
            return p != null && Of(p).Vars.TryGetValue(n, out var v) ? v : 0;
        }

        internal static void SetVar(Player p, string n, int v, bool quiet = false)
        {
            if (p == null || !GoodName(n)) return;
            var s = Of(p);
            // An unchanged value is not saved. An absent var counts as old 0 only through the next
            // line.
            if (s.Vars.TryGetValue(n, out var old) && old == v) return;
            // Zero removes the entry, so an absent var and a var at 0 read the same. AddVar from 2
            // with -2 sets 0 and removes the name.
            if (v == 0) s.Vars.Remove(n); else s.Vars[n] = v;
            Save(p, s);
            if (!quiet) Log("var " + n + " = " + v);
        }

        internal static void AddVar(Player p, string n, int d)
        {
            // Read, add, then write through SetVar, with its GoodName check and logging. Nothing
            // checks for overflow.
            SetVar(p, n, Var(p, n) + d);
        }

        internal static string Text(Player p, string n)
        {
            return p != null && Of(p).Texts.TryGetValue(n, out var v) ? v : "";
        }

        internal static void SetText(Player p, string n, string v)
        {
            if (p == null || !GoodName(n)) return;
            v = v ?? "";
            // A ";" would end the token in Parse. Other Bad characters are allowed in the value,
            // because "t." values are not split and only the first "=" counts.
            if (v.IndexOf(';') >= 0) { Log("text " + n + ": «;» in it — not kept"); return; }
            var s = Of(p);
            s.Texts.TryGetValue(n, out var old);
            // Null and empty count as equal. An empty text removes the name rather than storing
            // "".
            if ((old ?? "") == v) return;
            if (v.Length == 0) s.Texts.Remove(n); else s.Texts[n] = v;
            Save(p, s);
        }

        internal static string Quest(Player p, string id)
        {
            return p != null && Of(p).Quests.TryGetValue(id, out var v) ? v : "";
        }

        // Quests of THIS character: an empty state takes the quest back.
        internal static void SetQuest(Player p, string id, string state)
        {
            if (p == null || !GoodName(id)) return;
            // A quest that belongs to the server has no place in a character.
            var qd = StoryQuests.Find(id);
            // Only setting a server quest is refused. Clearing one with an empty state passes, so
            // a stray entry can still be removed.
            if (qd != null && qd.Server && !string.IsNullOrEmpty(state)) { Log("quest " + id + " is the server's: not kept in a character (a talk's «!quest», the console) — nothing done"); return; }
            var s = Of(p);
            if (string.IsNullOrEmpty(state))
            {
                // Removing a quest that isn't there saves and logs nothing.
                if (!s.Quests.Remove(id)) return;
            }
            else
            {
                if (s.Quests.TryGetValue(id, out var old) && old == state) return;
                s.Quests[id] = state;
            }
            Save(p, s);
            Log("quest " + id + " → " + (string.IsNullOrEmpty(state) ? "(forgotten)" : state));
        }

        // How far a quest has got: the stage last shown to him, or none.
        internal static string StageOf(Player p, string id)
        {
            return p != null && Of(p).Stages.TryGetValue(id, out var v) ? v : "";
        }

        internal static void SetStage(Player p, string id, string stage)
        {
            if (p == null || !GoodName(id)) return;
            var s = Of(p);
            if (string.IsNullOrEmpty(stage))
            {
                // Same pattern as SetQuest: an empty stage removes the entry, and a missing entry
                // means nothing to save.
                if (!s.Stages.Remove(id)) return;
            }
            else
            {
                if (s.Stages.TryGetValue(id, out var old) && old == stage) return;
                s.Stages[id] = stage;
            }
            Save(p, s);
            Log("stage " + id + " → " + (string.IsNullOrEmpty(stage) ? "(none)" : stage));
        }

        // An entry goes into the character's saga once, in the order it came.
        internal static void AddSaga(Player p, string entry)
        {
            if (p == null || !GoodName(entry)) return;
            var s = Of(p);
            // Repeats are ignored, so the first add fixes the entry's place in the order.
            if (s.Saga.Contains(entry)) return;
            s.Saga.Add(entry);
            Save(p, s);
            Log("saga + " + entry);
        }

        // The saga entries of a quest ("<quest>.…") go when the quest is forgotten.
        internal static void ForgetSaga(Player p, string quest)
        {
            if (p == null) return;
            var s = Of(p);
            // Ordinal prefix match on the quest name plus ".": forgetting "q1" removes "q1.met"
            // but not "q10.met". It saves only when something was removed, and it does not log.
            if (s.Saga.RemoveAll(e => e.StartsWith(quest + ".", StringComparison.Ordinal)) > 0) Save(p, s);
        }

        // A script file's name: one thing, no way out of the folder, and a tail the game will
        // treat as what it is.
        internal static bool GoodFile(string f)
        {
            // The name must end in ".txt" (ordinal, case-sensitive) and be at most 60 characters
            // long.
            if (string.IsNullOrEmpty(f) || !f.EndsWith(".txt") || f.Length > 60) return false;
            // Letters, digits, "_", "-" and "." only, so "/", "\\" and ":" fail here.
            foreach (var c in f) if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.') return false;
            // Dots are allowed one at a time: "intro.txt" passes and "a..b.txt" fails.
            return f.IndexOf("..") < 0;
        }

        internal static void Log(string s)
        {
            // With no Plugin instance, log lines are dropped.
            if (Plugin.Instance != null) Plugin.Instance.Log("Story: " + s);
        }

        internal static string Describe(Player p)
        {
            var s = Of(p);
            // The player's name heads a multi-line summary of flags, vars, quests and saga, with
            // "—" for an empty section.
            var sb = new StringBuilder("Сюжет " + p.GetPlayerName() + ":");
            sb.Append("\n  прапорці: ").Append(s.Flags.Count > 0 ? string.Join(", ", s.Flags.ToArray()) : "—");
            sb.Append("\n  числа: ");
            if (s.Vars.Count == 0) sb.Append("—");
            else { var first = true; foreach (var kv in s.Vars) { if (!first) sb.Append(", "); first = false; sb.Append(kv.Key).Append('=').Append(kv.Value); } }
            sb.Append("\n  квести: ");
            if (s.Quests.Count == 0) sb.Append("—");
            else { var first = true; foreach (var kv in s.Quests) { if (!first) sb.Append(", "); first = false; sb.Append(kv.Key).Append(' ').Append(kv.Value); } }
            sb.Append("\n  сага: ").Append(s.Saga.Count > 0 ? string.Join(", ", s.Saga.ToArray()) : "—");
            return sb.ToString();
        }

        internal static bool Tp(Player p, Vector3 at)
        {
            // Keeps the player's current facing.
            return Tp(p, at, p.transform.rotation);
        }

        // Sends the player to a spot, a little above the ground there.
        internal static bool Tp(Player p, Vector3 at, Quaternion turn)
        {
            // The higher of the given height and the ground, plus 1: y 30 over ground 32 lands at
            // 33. Without ZoneSystem, it lands at at.y + 1.
            var ground = ZoneSystem.instance != null ? Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at)) : at.y;
            var ok = p.TeleportTo(new Vector3(at.x, ground + 1f, at.z), turn, true);
            // Only the rounded x and z go to the log. The bool result goes back to the caller.
            if (!ok) Log("teleport refused by the game (a portal still going?): " + Mathf.RoundToInt(at.x) + " " + Mathf.RoundToInt(at.z));
            return ok;
        }

        internal static string Cmd(Player p, string[] a)
        {
            if (p == null) return "Нема гравця.";
            // The subcommand is lowercased, but the arguments after it are passed as typed.
            var what = a.Length > 1 ? a[1].ToLowerInvariant() : "";

            // No subcommand, or "ui", toggles the story panel when Blueprint is on, and otherwise
            // says which folder is missing.
            if (what.Length == 0 || what == "ui")
            {
                if (!Blueprint.On) return "Вікно сюжету спить: немає теки " + Blueprint.Root;
                StoryPanel.Toggle();
                return StoryPanel.Said();
            }
            if (what == "saga") return StorySaga.Describe(p);
            if (what == "people") return StoryPeople.Describe(p, a.Length > 2 ? a[2] : "");
            if (what == "rooms") return LocRooms.Cmd(p, a);
            // A person id is checked before the switch, so an id equal to a subcommand word shows
            // that person instead.
            if (StoryPeople.All.Exists(x => x.Id == what)) return StoryPeople.Describe(p, what);
            var arg = a.Length > 2 ? a[2] : "";

            switch (what)
            {
                case "flag":
                case "unflag":
                    if (!GoodName(arg)) return "raven story " + what + " <назва без ; = , + | пробілів>";
                    SetFlag(p, arg, what == "flag");
                    return Describe(p);
                case "var":
                    if (!GoodName(arg) || a.Length < 4) return "raven story var <назва> <N | =N | +N | -N>";
                    var v = a[3];
                    // "+5" is trimmed to "5" and added. "-3" keeps its sign and adds -3. "=7" or
                    // "7" sets 7.
                    if (v.StartsWith("+") || v.StartsWith("-")) AddVar(p, arg, Errands.I(v.TrimStart('+')));
                    else SetVar(p, arg, Errands.I(v.TrimStart('=')));
                    return Describe(p);
                case "quest":
                    if (!GoodName(arg) || a.Length < 4) return "raven story quest <id> active|done|failed|-";
                    var st = a[3].ToLowerInvariant();
                    var qd = StoryQuests.Find(arg);
                    // Server quests are refused before the state is checked, and the reply points
                    // to jump or forget.
                    if (qd != null && qd.Server) return "«" + arg + "» — квест сервера, у персонажі його нема: raven story jump|forget " + arg;
                    if (st != Active && st != Done && st != Failed && st != "-") return "Стан: active | done | failed | -";
                    // "-" becomes the empty state, which SetQuest treats as removal.
                    SetQuest(p, arg, st == "-" ? "" : st);
                    return Describe(p);
                case "check":
                    if (a.Length < 3) return "raven story check <умови через кому>, напр.: boss eikthyr, !flag ch1_done, trust 2";
                    // Every word after "check" is joined back with spaces into one condition
                    // string.
                    return StoryCond.Explain(p, string.Join(" ", a, 2, a.Length - 2));
                case "conds":
                    return StoryCond.Help();
                case "events":
                    return StoryBus.Describe();
                case "trace":
                    StoryBus.Trace = !StoryBus.Trace;
                    return "Події в лог: " + (StoryBus.Trace ? "так" : "ні");
                case "raise":
                    if (a.Length < 3) return "raven story raise <подія> [arg] [число]";
                    // A missing arg defaults to "" and a missing number to 0.
                    StoryBus.Raise(a[2], a.Length > 3 ? a[3] : "", a.Length > 4 ? Errands.I(a[4]) : 0);
                    return StoryBus.Describe();

                // The quests reloaded, and the tracked quest's text.
                case "quests":
                    StoryQuests.Reload();
                    return StoryPanel.TrackText(p);

                // To take a quest on or off one character: start begins it, forget drops it,
                // jump sets a stage by name.
                case "start":
                case "jump":
                case "forget":
                    var qb = StoryQuests.Find(arg);
                    // An unknown quest gets usage text, with the stage argument mentioned only for
                    // jump.
                    if (qb == null) return "raven story " + what + " <квест>" + (what == "jump" ? " <етап>" : "") + " — нема квесту «" + arg + "»";
                    if (what == "start") StoryQuests.Start(p, qb);
                    else if (what == "forget") StoryQuests.Forget(p, qb);
                    else
                    {
                        if (a.Length < 4) return "raven story jump <квест> <етап>";
                        StoryQuests.Jump(p, qb, a[3]);
                    }
                    return StoryPanel.TrackText(p);

                case "bird":
                    if (StoryBird.Live.Count == 0) return "Сюжетних воронів нема.";
                    var sb = new StringBuilder("Сюжетні ворони (" + StoryBird.Live.Count + "):");
                    foreach (var b in StoryBird.Live) if (b != null) sb.Append("\n  ").Append(b.Describe());
                    return sb.ToString();

                // A scene: stop the one playing, reload the files, or play one by id.
                case "scene":
                    if (arg == "stop") { StoryScenes.Stop("автор"); return "Сцену зупинено."; }
                    // Reloads every story file and reports the counts of scenes, quests and
                    // errors.
                    if (arg == "reload") { StoryFiles.ReloadAll(); return "Перечитано: сцен " + StoryScenes.Scenes.Count + ", проблем " + StoryScenes.Errors.Count + "; квестів " + StoryQuests.Quests.Count + ", проблем " + StoryQuests.Errors.Count + "."; }
                    var sc = StoryScenes.Find(arg);
                    if (sc == null) return "raven story scene <id>|stop|reload — нема сцени «" + arg + "»";
                    StoryScenes.Play(sc);
                    return "Сцена «" + arg + "» пішла.";

                // Flags that belong to the world, not to a character: «!<name>» clears one.
                case "world":
                    if (arg == "clear") return "Світових ключів сюжету стерто: " + StoryWorld.Clear();
                    // "!x" clears world flag x, and "x" sets it. With no argument, only the
                    // current list is shown.
                    if (arg.Length > 0) StoryWorld.SetFlag(arg.TrimStart('!'), !arg.StartsWith("!"));
                    return "Світ: " + string.Join(", ", StoryWorld.All().ToArray());

                // Minutes played, as the story counts them.
                case "played":
                    StoryTrackConds.AddMinutes(p, Errands.I(arg, 10));
                    return "Зіграно хвилин: " + (StoryTrackConds.Played(p) / 60);

                // Where a named place is, or a trip there.
                case "where":
                case "tp":
                    if (!StoryWhere.Find(arg, out var spot)) return "raven story " + what + " <місце> — нема місця «" + arg + "» (hall, hall.<назва>, torvald, prologue_house, prologue_munin, мітка автора…)";
                    var rounded = Mathf.RoundToInt(spot.x) + " " + Mathf.RoundToInt(spot.y) + " " + Mathf.RoundToInt(spot.z);
                    // The distance is horizontal only, from Utils.DistanceXZ.
                    if (what == "where") return arg + ": " + rounded + ", " + Mathf.RoundToInt(Utils.DistanceXZ(spot, p.transform.position)) + " м від тебе";
                    Tp(p, spot);
                    return "До «" + arg + "»: " + rounded;

                // An author's own place, set where he stands and the way he turns.
                case "mark":
                    if (!GoodName(arg)) return "raven story mark <назва>   (мітка автора тут, де стоїш: як F9 → «Поставити мітку тут»)";
                    // Only the yaw of the player's facing is stored.
                    return StoryPlaces.Set(arg, p.transform.position, p.transform.eulerAngles.y);

                // A script's action, checked and then done.
                case "do":
                    if (a.Length < 3) return "raven story do <дія квесту>, напр.: book, flag x, gate hall open";
                    var dwhat = string.Join(" ", a, 2, a.Length - 2);
                    // Check returns error text or null. The action runs only on null, with null as
                    // its second argument.
                    var derr = StoryActions.Check(dwhat, true);
                    if (derr != null) return derr;
                    StoryActions.Do(p, null, dwhat);
                    return "Дія: " + dwhat;
                case "look":
                    return StoryLook.Describe(p);
                // Touches a story place by name, at its spot or where he stands.
                case "touch":
                    // The argument must contain a "." to be taken as place.name.
                    if (a.Length < 3 || a[2].IndexOf('.') < 0) return "raven story touch <місце.назва>   (як E на сюжетній речі)";
                    Vector3 at;
                    // If the place is not found, the touch happens at the player's own position.
                    if (!StoryWhere.Find(a[2], out at)) at = p.transform.position;
                    LocTouch.Touch(a[2], at);
                    return "Торкнувся «" + a[2] + "».";
                case "npcravens":
                    return NpcRaven.Describe();
                case "raventrace":
                    NpcRaven.Trace = !NpcRaven.Trace;
                    return "Польоти воронів людей у лог: " + (NpcRaven.Trace ? "так" : "ні");
                // «own hugin» / «unown hugin»: a raven of his own comes or goes.
                case "own":
                case "unown":
                    // "both" is accepted only for unown, and it runs Unown for hugin and then for
                    // munin.
                    if (arg != "hugin" && arg != "munin" && !(what == "unown" && arg == "both")) return "raven story own hugin|munin · unown hugin|munin|both";
                    if (what == "own")
                    {
                        StoryOwn.Return(p, arg == "munin", false);
                        return "Свій " + (arg == "munin" ? "Мунін" : "Хугін") + " летить (є вже такий — зіллється з ним).";
                    }
                    if (arg == "both") return StoryOwn.Unown(p, false) + "\n" + StoryOwn.Unown(p, true);
                    return StoryOwn.Unown(p, arg == "munin");
                case "reset":
                    // The record is removed from customData, and Reset empties the cache so no old
                    // instance is handed out.
                    p.m_customData.Remove(Key);
                    Reset();
                    Log("reset for " + p.GetPlayerName());
                    return "Сюжет персонажа стерто.";
                default:
                    // Any unknown subcommand shows the current state along with the full list of
                    // subcommands.
                    return Describe(p) + "\nraven story flag|unflag x · var x N|+N|-N · quest x active|done|failed|- · check <умови> · conds · events · trace · raise <подія> [arg] [N] · reset · quests · start|forget <квест> · jump <квест> <етап> · scene <id>|stop|reload · world [x|!x|clear] · played [+хв] · saga · own hugin|munin · unown hugin|munin|both · npcravens · raventrace · where|tp <місце> · mark <назва> · rooms [kinds [theme]]";
            }
        }

        // Characters a name or a value in the story's record may not hold: they would break
        // the parse.
        internal static readonly char[] Bad = { ';', '=', ',', '+', '|', ' ', '\n', '\t' };
    }
}
