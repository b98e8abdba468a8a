/*
 * Turns the text lines of errands into step objects, fills an errand's slots when it is given, and
 * defines the kill, bring and go steps. Make reads a line's first word from the Kinds table to
 * build a step, and the step then parses its own words. Fill runs once per slot and returns the
 * string the run keeps: an "x/z" place, a riddle id, a manner or "-", a nest value, or a champion
 * packed with '|'. Steps later pass these slot strings to Point, which caches parsed positions for
 * the current world. Each step keeps its progress in the run's Count at its own index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // <summary>What the errands are made of.
    //
    // <para>A step is a line of words in a file; its first word picks the
    // kind from the table here, and an unknown word makes a step that
    // cannot be done.
    //
    // The slots an errand names are filled once, when it is given — a
    // place around the player or near another slot, a riddle, a manner,
    // a champion — and steps only read what the run gave them.</para></summary>
    internal static class ErrandSteps
    {
        /// <summary>
        /// A fresh object comes from the factory on every call, so each step holds only its own
        /// parsed words. Known lets callers check a word without building anything.
        /// </summary>
        private static readonly Dictionary<string, Func<ErrandStep>> Kinds = new Dictionary<string, Func<ErrandStep>>
        {
            { "kill", () => new KillStep() },
            { "bring", () => new BringStep() },
            { "go", () => new GoStep() },
            { "do", () => new DoStep() },
            { "kill_champion", () => new ChampionStep() },
            { "clear", () => new ClearStep() },
            { "read", () => new ReadStep() },
            { "loot", () => new LootStep() },
            { "destroy", () => new DestroyStep() },
            { "rest", () => new RestStep() },
            { "riddle", () => new RiddleStep() },
            { "any", () => new AnyStep() },
            { "spare", () => new SpareStep() },
            { "carry", () => new CarryStep() },
            { "hold", () => new HoldStep() },
            { "follow", () => new FollowStep() },
            { "clue", () => new ClueStep() },
            { "cache", () => new CacheStep() },
            { "siege", () => new SiegeStep() }
        };

        // points already parsed, kept for the world they were parsed in
        private static readonly Dictionary<string, Vector3> Points = new Dictionary<string, Vector3>();
        /// <summary>
        /// The world generator the Points cache was filled for. Point compares references and
        /// clears the cache when the instance differs, so heights read in one world are never
        /// served in another.
        /// </summary>
        private static WorldGenerator _pointsWorld;

        /// <summary>
        /// Case-insensitive names that Piece checks before any prefab lookup. The value is a key
        /// that goes through Lang.T each time it is read.
        /// </summary>
        private static readonly Dictionary<string, string> Pieces = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Spawner_GreydwarfNest", Lang.K("гніздо грейдворфів") }
        };

        /// <summary>
        /// Prefabs that Forage counts even though they are not food.
        /// </summary>
        private static readonly string[] Flowers = { "Dandelion", "Thistle", "Fiddleheadfern" };

        // a word like "3-7"
        internal static bool Range(string w, out int lo, out int hi)
        {
            // Both outputs are zero on every failure. "3-7" gives 3 and 7. "-3", "3-", "0-4" and
            // "7-3" are refused, and so is "3-7-9", because "7-9" is not an int.
            lo = hi = 0;
            if (string.IsNullOrEmpty(w)) { return false; }
            int dash = w.IndexOf('-');
            if (dash <= 0 || dash == w.Length - 1) { return false; }
            if (!int.TryParse(w.Substring(0, dash), NumberStyles.Integer, CultureInfo.InvariantCulture, out lo)) { return false; }
            if (!int.TryParse(w.Substring(dash + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out hi)) { return false; }
            return lo >= 1 && hi >= lo;
        }

        internal static int RangeArg(string[] words)
        {
            // Starts at 1 because word 0 is the step kind. Returns the index of the first range
            // word, or -1 if there is none.
            for (int k = 1; k < words.Length; k++)
            {
                int lo, hi;
                if (Range(words[k], out lo, out hi)) { return k; }
            }
            return -1;
        }

        // round ranges give round numbers
        internal static int Roll(int lo, int hi)
        {
            // The step is 10 when both ends divide by 10, otherwise 5 when both divide by 5,
            // otherwise 1. Roll(10, 30) picks an int in 0..2 (the max of Random.Range is
            // exclusive, hence the +1) and gives 10, 20 or 30. Roll(3, 7) gives any of 3..7.
            int step = lo % 10 == 0 && hi % 10 == 0 ? 10 : lo % 5 == 0 && hi % 5 == 0 ? 5 : 1;
            return lo + step * UnityEngine.Random.Range(0, (hi - lo) / step + 1);
        }

        internal static bool Known(string kind)
        {
            return Kinds.ContainsKey(kind);
        }

        internal static ErrandStep Make(string[] words)
        {
            Func<ErrandStep> make;
            // An empty line or an unknown first word still gets a step, an UnknownStep, and Init
            // runs on it the same way.
            ErrandStep s = words.Length > 0 && Kinds.TryGetValue(words[0], out make) ? make() : new UnknownStep();
            s.Init(words);
            return s;
        }

        /// <summary>
        /// slot[0] names the slot and slot[1] is its kind; the later words depend on the kind. A
        /// null return always sets why for the "around" and champion-near paths. filled holds the
        /// slots given earlier, for use by "near" references. A positive within limits how far a
        /// place may be from the world origin.
        /// </summary>
        internal static string Fill(Player p, string[] slot, Dictionary<string, string> filled, float within, out string why)
        {
            why = null;
            string kind = slot.Length > 1 ? slot[1] : "";
            switch (kind)
            {
                case "around":
                    // Minimum and maximum distance from the player come from words 2 and 3, with
                    // 200 and 600 when those words are missing.
                    return Around(p, slot.Length > 2 ? Errands.F(slot[2], 200f) : 200f, slot.Length > 3 ? Errands.F(slot[3], 600f) : 600f, within, InOf(slot), out why);

                case "riddle":
                {
                    Riddles.Riddle riddle = Riddles.Pick(p);
                    if (riddle == null) { why = "no riddle for this stage"; return null; }
                    return riddle.Id;
                }

                case "route":
                    return FollowStep.Route(p, slot, filled, within, out why);

                case "nest":
                {
                    string from;
                    // An empty stored value counts as no nest.
                    if (p.m_customData.TryGetValue("RavenWatch_nestFrom", out from) && from.Length > 0) { return from; }
                    why = "no nest the ravens flew to Odin from";
                    return null;
                }

                case "manner":
                {
                    List<string> open = new List<string>();
                    // Word 3 can name a comma list of manners; otherwise all of ErrandHow.All are
                    // tried. Only those ErrandHow.Open allows for this player stay in the running.
                    string[] ways = slot.Length > 3 ? slot[3].Split(',') : ErrandHow.All;
                    foreach (string w in ways)
                    {
                        if (ErrandHow.Open(p, w)) { open.Add(w); }
                    }
                    // Word 2 is a percent chance, 50 by default, that any manner is set. With 50,
                    // a roll of 0.62 gives 62, which is not below 50, so "-" is stored. The same
                    // happens when none are open, so this slot is always filled.
                    if (open.Count <= 0 || !(UnityEngine.Random.value * 100f < (slot.Length > 2 ? Errands.F(slot[2], 50f) : 50f))) { return "-"; }
                    return open[UnityEngine.Random.Range(0, open.Count)];
                }

                case "champion":
                    return Champion(p, slot, filled, within, out why);

                default:
                    why = "unknown slot «" + kind + "»";
                    return null;
            }
        }

        /// <summary>
        /// With "near", the place is 20 to 40 away from an earlier slot's place (words 4 and 5).
        /// Otherwise words 3 and 4 give the distance from the player, 300 to 900 by default.
        /// </summary>
        private static string Champion(Player p, string[] slot, Dictionary<string, string> filled, float within, out string why)
        {
            why = null;
            string place;
            if (slot.Length > 3 && slot[2] == "near")
            {
                string other;
                if (filled == null || !filled.TryGetValue(slot[3], out other))
                {
                    why = "slot " + slot[0] + ": no slot «" + slot[3] + "» before it";
                    return null;
                }
                place = Near(other, slot.Length > 4 ? Errands.F(slot[4], 20f) : 20f, slot.Length > 5 ? Errands.F(slot[5], 40f) : 40f);
            }
            else
            {
                place = Around(p, slot.Length > 3 ? Errands.F(slot[3], 300f) : 300f, slot.Length > 4 ? Errands.F(slot[4], 900f) : 900f, within, InOf(slot), out why);
            }

            Vector3 at;
            // Near hands back the other slot's value unchanged when it is not a point, and Point
            // then refuses it here.
            if (place == null || !Point(place, out at)) { return null; }

            string who = "";
            string title = "";
            bool lord = false;
            // Flag words are looked for from index 3 on, so they can sit among the numbers. In a
            // title, '_' becomes a space.
            for (int k = 3; k < slot.Length; k++)
            {
                if (slot[k] == "lord") { lord = true; }
                else if (slot[k].StartsWith("who:")) { who = slot[k].Substring(4); }
                else if (slot[k].StartsWith("title:")) { title = slot[k].Substring(6).Replace('_', ' '); }
            }

            // A named creature must exist as a prefab in the scene. With no scene, the slot is
            // refused.
            if (who.Length > 0 && (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(who) == null))
            {
                why = "slot " + slot[0] + ": no creature «" + who + "» in this game";
                return null;
            }

            Champions.Mods mods = Champions.Roll(p, at, who, lord);
            if (mods == null)
            {
                why = Lang.T("Одін не знайшов там гідного ворога.");
                return null;
            }

            // Packs the result as place|who|level|hp|dmg|affixes|title, for example
            // "120/-340|X|3|1.5|1.25|a+b|Old One". The place comes first so ParsePoint can read
            // the value by ignoring everything after the first '|'. The factors use the invariant
            // culture with at most two decimals.
            return string.Concat(new object[]
            {
                place, "|", mods.Who, "|", mods.Level, "|",
                mods.Hp.ToString("0.##", CultureInfo.InvariantCulture), "|",
                mods.Dmg.ToString("0.##", CultureInfo.InvariantCulture), "|",
                string.Join("+", mods.Aff.ToArray()), "|", title
            });
        }

        // a dry place some way off another one, in its land if one is found
        private static string Near(string v, float min, float max)
        {
            Vector3 at;
            // A value that is not a point is returned as it is.
            if (!ParsePoint(v, out at)) { return v; }
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // The land is taken at the other place, so the first tries look for the same land.
            Heightmap.Biome land = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false) : Heightmap.Biome.None;
            // Up to 40 tries, each at a random angle and distance. A spot less than 1 above the
            // water is always skipped. For the first 25 tries it must also be in the same land;
            // after that any dry spot is taken. If all tries fail, or there is no generator, the
            // other place itself comes back, rounded.
            for (int k = 0; k < 40 && WorldGenerator.instance != null; k++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                float dist = UnityEngine.Random.Range(min, Mathf.Max(min, max));
                float x = at.x + Mathf.Cos(angle) * dist;
                float z = at.z + Mathf.Sin(angle) * dist;
                if (WorldGenerator.instance.GetHeight(x, z) < water + 1f) { continue; }
                if (k >= 25 || WorldGenerator.instance.GetBiome(x, z, 0.02f, false) == land) { return Pt(x) + "/" + Pt(z); }
            }
            return Pt(at.x) + "/" + Pt(at.z);
        }

        // the land a slot asks for with "in:"
        internal static Heightmap.Biome InOf(string[] slot)
        {
            // The first "in:" word that names a biome, in any letter case, wins. Words that fail
            // to parse are logged and skipped. None means any land.
            foreach (string w in slot)
            {
                if (!w.StartsWith("in:")) { continue; }
                try
                {
                    return (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), w.Substring(3), true);
                }
                catch
                {
                    Errands.Log("slot " + slot[0] + ": unknown land «" + w.Substring(3) + "»");
                }
            }
            return Heightmap.Biome.None;
        }

        internal static string Around(Player p, float min, float max, float within, out string why)
        {
            return Around(p, min, max, within, Heightmap.Biome.None, out why);
        }

        // a dry place around the player in a land he has already been to
        internal static string Around(Player p, float min, float max, float within, Heightmap.Biome only, out string why)
        {
            why = null;
            if (p == null || WorldGenerator.instance == null)
            {
                why = Lang.T("Світ ще не готовий.");
                return null;
            }
            Vector3 from = p.transform.position;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            string lands;
            // Lands are matched as "|Name|" in a '|'-joined list the player's data holds. When
            // that list is missing, "|" matches nothing, so only Meadows can pass.
            if (!p.m_customData.TryGetValue("RavenWatch_lands", out lands)) { lands = "|"; }
            // Up to 60 random tries in the ring between min and max around the player. If max is
            // below min, max is raised to min.
            for (int k = 0; k < 60; k++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                float dist = UnityEngine.Random.Range(min, Mathf.Max(min, max));
                float x = from.x + Mathf.Cos(angle) * dist;
                float z = from.z + Mathf.Sin(angle) * dist;
                // 9.604e7 is 9800 squared, so spots farther than 9800 from the world origin are
                // dropped. The within check below is measured from the origin too, not from the
                // player.
                if (x * x + z * z > 9.604e7f) { continue; }
                if (within > 0f && x * x + z * z > within * within) { continue; }
                Heightmap.Biome land = WorldGenerator.instance.GetBiome(x, z, 0.02f, false);
                if (land == Heightmap.Biome.Ocean || land == Heightmap.Biome.None) { continue; }
                if (only != Heightmap.Biome.None && land != only) { continue; }
                // Meadows are always allowed. Any other land only if the player's list holds it.
                if (land != Heightmap.Biome.Meadows && !lands.Contains("|" + land + "|")) { continue; }
                if (WorldGenerator.instance.GetHeight(x, z) < water + 1f) { continue; }
                // Only whole-number x and z are kept. ParsePoint works out the height again when
                // the place is read.
                return Pt(x) + "/" + Pt(z);
            }
            why = Lang.T("Одін не знайшов поблизу місця, куди тебе послати.");
            return null;
        }

        internal static string Pt(float v)
        {
            // Whole units in the invariant culture, so the text never holds a culture's decimal
            // comma next to the '/' and '|' separators.
            return v.ToString("0", CultureInfo.InvariantCulture);
        }

        internal static bool Point(string v, out Vector3 at)
        {
            at = Vector3.zero;
            if (string.IsNullOrEmpty(v)) { return false; }
            if ((object)_pointsWorld != (object)WorldGenerator.instance)
            {
                Points.Clear();
                _pointsWorld = WorldGenerator.instance;
            }
            if (Points.TryGetValue(v, out at)) { return true; }
            if (!ParsePoint(v, out at)) { return false; }
            // With no world generator the point is returned at height 0 and not cached, so a later
            // call made with a world present gets the real height.
            if (WorldGenerator.instance == null) { return true; }
            // The cache is emptied entirely once it holds more than 32 entries, instead of
            // dropping one.
            if (Points.Count > 32) { Points.Clear(); }
            Points[v] = at;
            return true;
        }

        // "x/z", with anything after a '|' left aside
        internal static bool ParsePoint(string v, out Vector3 at)
        {
            at = Vector3.zero;
            // Only the text before the first '|' is read, so packed champion values parse too. It
            // needs exactly one '/', and each part goes through Errands.F with a fallback of 0.
            int bar = v.IndexOf('|');
            if (bar >= 0) { v = v.Substring(0, bar); }
            string[] parts = v.Split('/');
            if (parts.Length != 2) { return false; }
            at = new Vector3(Errands.F(parts[0], 0f), 0f, Errands.F(parts[1], 0f));
            if (WorldGenerator.instance != null)
            {
                // The height is the terrain or the water level, whichever is higher, so a place
                // over water sits at the surface.
                at.y = Mathf.Max(WorldGenerator.instance.GetHeight(at.x, at.z), ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
            }
            return true;
        }

        internal static string Creature(string prefab)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            // Gives the localized name of the prefab's Character, or the raw prefab name when
            // there is none.
            return c != null ? Loc(c.m_name) : prefab;
        }

        internal static string Piece(string prefab)
        {
            // Checked in order: the override table, the prefab's HoverText, its Piece name. Only
            // after all of these does the raw prefab name come back.
            string name;
            if (Pieces.TryGetValue(prefab, out name)) { return Lang.T(name); }
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go == null) { return prefab; }
            HoverText hover = go.GetComponent<HoverText>();
            if (hover != null && !string.IsNullOrEmpty(hover.m_text)) { return Loc(hover.m_text); }
            Piece piece = go.GetComponent<Piece>();
            if (piece == null || string.IsNullOrEmpty(piece.m_name)) { return prefab; }
            return Loc(piece.m_name);
        }

        // something picked or eaten: the flowers, or any food
        internal static bool Forage(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) { return false; }
            if (Array.IndexOf(Flowers, prefab) >= 0) { return true; }
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null) { return false; }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // Any of food, stamina or eitr above zero makes an item count as food.
            return shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;
        }

        internal static string Item(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? Loc(drop.m_itemData.m_shared.m_name) : prefab;
        }

        private static string Loc(string s)
        {
            // Without a Localization instance the token is returned untranslated.
            return Localization.instance == null ? s : Localization.instance.Localize(s);
        }
    }


    /// <summary>
    /// The line reads "kill who[,who] n" followed by optional words: "near slot radius", "raven",
    /// "night" and a manner. A lone "*" accepts any creature that is not a boss.
    /// </summary>
    internal sealed class KillStep : ErrandStep
    {
        private string[] _who = new string[0];
        private int _n = 1;
        private string _near = "";
        private float _radius = 150f;
        private bool _any;
        private bool _raven;
        private bool _night;
        private string _how = "";
        internal override string How { get { return _how; } }

        protected override void Read()
        {
            _who = Arg(1, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            _any = _who.Length == 1 && _who[0] == "*";
            _n = ArgI(2, 1);
            for (int k = 3; k < A.Length; k++)
            {
                // "near" uses up the next two words, the slot name and a radius with 150 as
                // default and 10 as minimum, and k += 2 skips past them.
                if (A[k] == "near" && k + 1 < A.Length) { _near = A[k + 1]; _radius = Mathf.Max(10f, Errands.F(Arg(k + 2, "150"), 150f)); k += 2; }
                else if (A[k] == "raven") { _raven = true; }
                else if (A[k] == "night") { _night = true; }
                else if (ErrandHow.Is(A[k])) { _how = A[k]; }
            }
            // A manner scales the count and keeps it at least 1. If Factor gave 1.4, a count of 5
            // would become 7.
            if (_how.Length > 0) { _n = Mathf.Max(1, Mathf.RoundToInt(_n * ErrandHow.Factor(_how))); }
        }

        internal override int Need { get { return _n; } }

        /// <summary>
        /// With no slot named, anywhere counts. Otherwise the player must be within the radius of
        /// the slot's place on the ground plane. A missing player, slot or point means the kill
        /// does not count.
        /// </summary>
        private bool Close(ErrandRun r, Player p)
        {
            if (_near.Length == 0) { return true; }
            string v;
            Vector3 at;
            if (p == null || !r.Slot.TryGetValue(_near, out v) || !ErrandSteps.Point(v, out at)) { return false; }
            Vector3 d = p.transform.position - at;
            d.y = 0f;
            return d.sqrMagnitude <= _radius * _radius;
        }

        // the place a kill bound to a slot is at
        internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            // The radius is set even when there is no place to report.
            radius = _radius;
            at = Vector3.zero;
            string v;
            return _near.Length > 0 && r.Slot.TryGetValue(_near, out v) && ErrandSteps.Point(v, out at);
        }

        /// <summary>
        /// Returns true only when the kill counted. Checks go in order: raven blow, night, place,
        /// manner. Under a manner, a raven's kill never counts. A name matches the prefab, "enemy_"
        /// plus the name matches the token, or the name matches the token itself, in any letter
        /// case. The count stops at n, so extra kills do not overshoot.
        /// </summary>
        internal override bool OnKill(ErrandRun r, int i, string prefab, string token, int stars, bool boss, bool raven)
        {
            if (_raven && !raven) { return false; }
            if (_night && !EnvMan.IsNight()) { return false; }
            if (!Close(r, Player.m_localPlayer)) { return false; }
            if (_how.Length > 0) { if (raven || !ErrandHow.Fits(_how, prefab)) { return false; } }
            if (_any)
            {
                if (boss) { return false; }                 // a boss stays a champions' errand
                r.Count[i] = Mathf.Min(_n, r.Count[i] + 1);
                return true;
            }
            foreach (string w in _who)
            {
                if (string.Equals(w, prefab, StringComparison.OrdinalIgnoreCase)
                    || string.Equals("enemy_" + w, token, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(w, token, StringComparison.OrdinalIgnoreCase))
                {
                    r.Count[i] = Mathf.Min(_n, r.Count[i] + 1);
                    return true;
                }
            }
            return false;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            // Shows progress as count/need, then the notes for raven, night, manner and place.
            string s;
            if (_any) { s = Lang.F("Убий будь-кого — {0}/{1}", r.Count[i], _n); }
            else
            {
                List<string> names = new List<string>();
                foreach (string w in _who) { names.Add(ErrandSteps.Creature(w)); }
                s = Lang.F("Убий: {0} — {1}/{2}", string.Join(Lang.T(" чи "), names.ToArray()), r.Count[i], _n);
            }

            if (_raven) { s += Lang.T(" (останній удар — воронячий)"); }
            if (_night) { s += Lang.T(" (лише вночі)"); }
            s += ErrandHow.Note(_how);
            return _near.Length > 0 ? s + Lang.T(" (біля позначеного місця)") : s;
        }
    }


    // <summary>Finished by handing over what the pack already holds.</summary>
    internal sealed class BringStep : ErrandStep
    {
        private string _what = "";
        private int _n = 1;

        protected override void Read()
        {
            _what = Arg(1, "");
            _n = ArgI(2, 1);
        }

        internal override int Need { get { return _n; } }
        internal override bool TakesHandIn { get { return true; } }

        /// <summary>
        /// Returns null on success, or else a message giving the shortfall. All n must be in the
        /// pack at once. Exactly n are taken, and the count jumps straight to n.
        /// </summary>
        internal override string HandIn(ErrandRun r, int i, Player p)
        {
            if (p == null) { return Lang.T("Нема гравця."); }
            int have = Trust.Have(p, _what);
            if (have < _n) { return Lang.F("Ще бракує: {0} — {1}/{2}.", ErrandSteps.Item(_what), have, _n); }
            ErrandMark.Take(p, _what, _n);
            r.Count[i] = _n;
            return null;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            // The pack count shown is capped at n, and is 0 when there is no player.
            int have = p != null ? Mathf.Min(_n, Trust.Have(p, _what)) : 0;
            return r.Count[i] < _n
                ? Lang.F("Віддай у чашу гнізда: {0} — у сумці {1}/{2}", ErrandSteps.Item(_what), have, _n)
                : Lang.F("Віддано в чашу гнізда: {0}", ErrandSteps.Item(_what));
        }
    }


    // <summary>Walking to the place a slot holds.</summary>
    internal sealed class GoStep : ErrandStep
    {
        private string _slot = "";
        private float _radius = 40f;

        protected override void Read()
        {
            _slot = Arg(1, "");
            // The radius defaults to 40 and is at least 5.
            _radius = Mathf.Max(5f, Errands.F(Arg(2, "40"), 40f));
        }

        internal override int Need { get { return 1; } }

        internal override bool Tick(ErrandRun r, int i, Player p)
        {
            Vector3 at;
            // Returns true only on the tick the step completes; after that the count is 1 and this
            // returns false. An unset slot gives "", which Point refuses.
            if (p == null || r.Count[i] >= 1 || !ErrandSteps.Point(Slot(r), out at)) { return false; }
            Vector3 d = p.transform.position - at;
            d.y = 0f;
            // Compares squares on the ground plane. With radius 40, a player 30 east and 30 north
            // has 1800 > 1600, so he has not arrived yet.
            if (d.sqrMagnitude > _radius * _radius) { return false; }
            r.Count[i] = 1;
            return true;
        }

        /// <summary>
        /// ErrandSpot reads this place and radius to decide when the raven may fly ahead.
        /// </summary>
        internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            radius = _radius;
            return ErrandSteps.Point(Slot(r), out at);
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            if (r.Count[i] >= 1) { return Lang.T("Дійш{ов|ла} до позначеного місця"); }
            Vector3 to;
            if (p == null || !ErrandSteps.Point(Slot(r), out to)) { return Lang.T("Дійди до позначеного на мапі місця"); }
            Vector3 d = to - p.transform.position;
            d.y = 0f;
            // The remaining distance is flat and rounded to whole metres.
            return Lang.F("Дійди до позначеного на мапі місця — ще {0} м", Mathf.RoundToInt(d.magnitude));
        }

        private string Slot(ErrandRun r)
        {
            string v;
            // A slot the run does not hold gives an empty string.
            return r.Slot.TryGetValue(_slot, out v) ? v : "";
        }
    }
}
