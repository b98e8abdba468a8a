/*
 * Turns contract steps, written as word lists, into objects that track progress, and finds places
 * in the world for named slots. ErrandSteps.Make looks up the first word in a table of kinds,
 * builds that step and hands it the whole word list, which each kind parses in Read. A step keeps
 * only its parsed arguments; progress lives in the run's Count array at the step's index, and the
 * event, kill, tick and hand-in hooks raise it up to Need. Fill writes slot values as "x/z" text,
 * sometimes followed by "|" and champion fields, and Point turns that text back into a position.
 * Stage counts defeated bosses from world keys or the player's own keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;



namespace WeldaVex
{
    /// <summary>
    /// Reads boss progress from world-wide global keys, falling back to keys stored on the player.
    /// </summary>
    internal static class Stage
    {
        internal static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader",
        };

        /// <summary>
        /// Counts how many entries of BossKeys are set, so the result runs from 0 to the array's
        /// length, seven here; a key that is both global and on the player still counts once.
        /// </summary>
        internal static int Of(Player p)
        {
            int n = 0;
            foreach (string key in BossKeys)
            {
                if (Has(p, key)) n++;
            }
            return n;
        }

        internal static bool Has(Player p, string key)
        {
            // The world-wide key wins first; a missing ZoneSystem just skips to the player's own
            // unique keys.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) return true;
            // With no player and no global key the answer is false.
            return p != null && p.HaveUniqueKey(key);
        }

        /// <summary>
        /// An empty list passes, since nothing is missing; the first missing key stops the check.
        /// </summary>
        internal static bool HasAll(Player p, List<string> keys)
        {
            foreach (string key in keys)
            {
                if (!Has(p, key)) return false;
            }
            return true;
        }
    }

    // One deed inside a contract. Kinds are registered in ErrandSteps;
    // each fills its arguments in Init.
    internal abstract class ErrandStep
    {

        /// <summary>
        /// Holds the step's raw words, including the kind word at index 0, so arguments proper
        /// start at index 1.
        /// </summary>
        protected string[] A = new string[0];

        /// <summary>
        /// A must be set before Read runs, because every subclass parses its arguments from it
        /// through Arg and ArgI.
        /// </summary>
        internal void Init(string[] a)
        {
            A = a;
            Read();
        }

        protected virtual void Read() { }

        // Need count. Zero means nothing to do — step is already complete.
        internal abstract int Need { get; }

        /// <summary>
        /// i is this step's index in the run, and progress is read from the run rather than from
        /// the step. With Need 0, a count of 0 already counts as done.
        /// </summary>
        internal bool Done(ErrandRun r, int i)
        {
            return r.Count[i] >= Need;
        }

        /// <summary>
        /// Sets the count straight to Need, which makes Done true without any event.
        /// </summary>
        internal void Force(ErrandRun r, int i)
        {
            r.Count[i] = Need;
        }

        // Called when the step becomes active.
        internal virtual void Start(ErrandRun r, int i, Player p) { }

        // Returns true if anything changed.
        internal virtual bool OnEvent(ErrandRun r, int i, Ev type, string arg, int value)
        {
            // The base kind ignores events, so a kind that does not override this never moves on
            // from them.
            return false;
        }

        // Returns true if anything changed.
        internal virtual bool OnKill(ErrandRun r, int i,
            string prefab, string token, int stars, bool boss, bool raven)
        {
            return false;
        }

        // Polled — for steps that have no event to hang off.
        internal virtual bool Tick(ErrandRun r, int i, Player p)
        {
            return false;
        }

        // A step with an object, not a count.
        internal virtual string HandIn(ErrandRun r, int i, Player p)
        {
            // A non-null string is the reason the hand-in failed; BringStep returns null when it
            // succeeds.
            return Lang.T("Зараз нема чого віддавати.");
        }

        // Where to go — for steps that have one.
        internal virtual bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            // Default for kinds with no place: nothing to mark and a zero radius.
            at = Vector3.zero;
            radius = 0f;
            return false;
        }

        /// <summary>
        /// Base value of 30 for every kind; none of the kinds here overrides it or the three hooks
        /// below.
        /// </summary>
        virtual internal float Margin { get { return 30f; } }
        internal virtual bool Enter(ErrandRun r, int i, Player p) { return false; }
        internal virtual bool Inside(ErrandRun r, int i, Player p) { return false; }
        internal virtual void Leave(ErrandRun r, int i, Player p) { }

        // The words, with names put in their place.
        internal abstract string Describe(ErrandRun r, int i, Player p);

        /// <summary>
        /// Gives def when the word is absent, for example Arg(3, "") on a four-word step returns ""
        /// only if A has three words.
        /// </summary>
        protected string Arg(int n, string def)
        {
            return A.Length > n ? A[n] : def;
        }

        /// <summary>
        /// A range word gives its low bound, so "5-10" yields 5; otherwise the value comes from
        /// Errands.I with def as fallback. Both paths raise the result to at least 1, so a count
        /// never comes out as zero or below.
        /// </summary>
        protected int ArgI(int n, int def)
        {
            if (A.Length <= n) return def;
            int lo, hi;
            if (ErrandSteps.Range(A[n], out lo, out hi)) return Mathf.Max(1, lo);
            return Mathf.Max(1, Errands.I(A[n], def));
        }
    }

    internal static class ErrandSteps
    {
        /// <summary>
        /// Maps each step kind word to a factory; eleven kinds are registered, and any other first
        /// word becomes an UnknownStep in Make.
        /// </summary>
        static readonly Dictionary<string, System.Func<ErrandStep>> Kinds =
            new Dictionary<string, System.Func<ErrandStep>>
        {
            { "kill",      delegate { return new KillStep(); } },
            { "bring",     delegate { return new BringStep(); } },
            { "go",        delegate { return new GoStep(); } },
            { "do",        delegate { return new DoStep(); } },
            { "kill_champion", delegate { return new ChampionStep(); } },
            { "clear",         delegate { return new ClearStep(); } },
            { "read",      delegate { return new ReadStep(); } },
            { "loot",      delegate { return new LootStep(); } },
            { "destroy",   delegate { return new DestroyStep(); } },
            { "rest",      delegate { return new RestStep(); } },
            { "riddle",    delegate { return new RiddleStep(); } },
        };

        // Slot string -> parsed point, kept per world.
        static readonly Dictionary<string, Vector3> Points =
            new Dictionary<string, Vector3>();

        /// <summary>
        /// Remembers which world the Points cache belongs to, so a new WorldGenerator instance
        /// empties it.
        /// </summary>
        static WorldGenerator _pointsWorld;

        /// <summary>
        /// Accepts only "lo-hi" with both parts integers, lo at least 1 and hi not below lo. "3-7"
        /// gives 3 and 7; "-5", "5-", "0-3" and "7-3" all fail.
        /// </summary>
        internal static bool Range(string w, out int lo, out int hi)
        {
            lo = hi = 0;
            if (string.IsNullOrEmpty(w)) return false;
            int dash = w.IndexOf('-');
            // A dash at the start or end leaves one side empty, so such words are rejected before
            // parsing.
            if (dash <= 0 || dash == w.Length - 1) return false;
            if (!int.TryParse(w.Substring(0, dash), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out lo)) return false;
            if (!int.TryParse(w.Substring(dash + 1), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out hi)) return false;
            return lo >= 1 && hi >= lo;
        }

        /// <summary>
        /// Search starts at index 1 to skip the kind word; returns the index of the first range
        /// word, or -1 when there is none.
        /// </summary>
        internal static int RangeArg(string[] words)
        {
            for (int i = 1; i < words.Length; i++)
            {
                int lo, hi;
                if (Range(words[i], out lo, out hi)) return i;
            }
            return -1;
        }

        internal static int Roll(int lo, int hi)
        {
            // Picks the coarsest step that both bounds share: 10-30 steps by 10, 5-15 by 5, and
            // 3-7 by 1.
            int step = lo % 10 == 0 && hi % 10 == 0 ? 10 : lo % 5 == 0 && hi % 5 == 0 ? 5 : 1;
            // Unity's integer Random.Range excludes its upper bound, hence the +1. For 10-30:
            // (30-10)/10+1 = 3, giving 0..2, so 10, 20 or 30.
            return lo + step * UnityEngine.Random.Range(0, (hi - lo) / step + 1);
        }

        internal static bool Known(string kind)
        {
            return Kinds.ContainsKey(kind);
        }

        internal static ErrandStep Make(string[] words)
        {
            System.Func<ErrandStep> f;
            // An empty word list also lands on UnknownStep, which is still passed the words
            // through Init.
            ErrandStep s = words.Length > 0 && Kinds.TryGetValue(words[0], out f)
                ? f() : new UnknownStep();
            s.Init(words);
            return s;
        }

        // One `choose` slot, when a riddle opens. Null and `why` set when the slot
        // can be filled nowhere near the riddle.
        internal static string Fill(Player p, string[] slot, Dictionary<string, string> filled, float within, out string why)
        {
            why = null;
            string what = slot.Length > 1 ? slot[1] : "";
            // "around min max" picks land near the player, by default 200 to 600 metres away.
            if (what == "around")
                return Around(p, slot.Length > 2 ? Errands.F(slot[2], 200f) : 200f,
                    slot.Length > 3 ? Errands.F(slot[3], 600f) : 600f, within, out why);
            if (what == "riddle")
            {
                // A riddle slot stores only the chosen riddle's Id, and fails when Riddles.Pick
                // finds none.
                Riddles.Riddle ri = Riddles.Pick(p);
                if (ri == null) { why = "no riddle for this stage"; return null; }
                return ri.Id;
            }
            if (what == "champion")
            {
                string pos;
                // "champion near other min max" places the champion 20 to 40 metres from a slot
                // filled earlier; the other slot must come first in the same fill.
                if (slot.Length > 3 && slot[2] == "near")
                {
                    if (filled == null || !filled.TryGetValue(slot[3], out pos))
                    {
                        why = "slot " + slot[0] + ": no slot «" + slot[3] + "» before it";
                        return null;
                    }
                    // Near reads only the "x/z" part of the earlier value, so a filled champion
                    // slot works as an anchor as well.
                    pos = Near(pos, slot.Length > 4 ? Errands.F(slot[4], 20f) : 20f,
                        slot.Length > 5 ? Errands.F(slot[5], 40f) : 40f);
                }
                else
                    pos = Around(p, slot.Length > 3 ? Errands.F(slot[3], 300f) : 300f,
                        slot.Length > 4 ? Errands.F(slot[4], 900f) : 900f, within, out why);
                if (pos == null) return null;

                Vector3 site;
                // Point also gives the terrain height, which Champions.Roll receives as part of
                // the site.
                if (!Point(pos, out site)) return null;
                string form = "", title = "";
                bool lord = false;
                for (int i = 3; i < slot.Length; i++)
                {
                    if (slot[i] == "lord") lord = true;
                    else if (slot[i].StartsWith("who:")) form = slot[i].Substring(4);
                    else if (slot[i].StartsWith("title:")) title = slot[i].Substring(6).Replace('_', ' ');
                }
                Champions.Mods m = Champions.Roll(p, site, form, lord);
                if (m == null)
                {
                    why = Lang.T("Одін не знайшов там гідного ворога.");
                    return null;
                }
                // Yields "x/z|who|level|hp|dmg|aff1+aff2|title"; Hp and Dmg keep up to two
                // decimals in invariant form, so 1.5 is "1.5" and 2 is "2".
                return pos + "|" + m.Who + "|" + m.Level
                    + "|" + m.Hp.ToString("0.##", CultureInfo.InvariantCulture)
                    + "|" + m.Dmg.ToString("0.##", CultureInfo.InvariantCulture)
                    + "|" + string.Join("+", m.Aff.ToArray())
                    + "|" + title;
            }
            why = "unknown slot «" + what + "»";
            return null;
        }

        static string Near(string v, float min, float max)
        {
            Vector3 anchor;
            // A value that does not parse comes back unchanged.
            if (!ParsePoint(v, out anchor)) return v;

            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Heightmap.Biome theirs = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(anchor.x, anchor.z) : Heightmap.Biome.None;
            // Up to 40 random tries within the ring; with no WorldGenerator the loop never runs
            // and the anchor itself is returned.
            for (int i = 0; i < 40 && WorldGenerator.instance != null; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float d = UnityEngine.Random.Range(min, Mathf.Max(min, max));
                float x = anchor.x + Mathf.Cos(a) * d, z = anchor.z + Mathf.Sin(a) * d;
                // Spots less than a metre above sea level are skipped, so water is never chosen.
                if (WorldGenerator.instance.GetHeight(x, z) < sea + 1f) continue;
                // The first 25 tries must also keep the anchor's biome; the last 15 accept any dry
                // land.
                if (i < 25 && WorldGenerator.instance.GetBiome(x, z) != theirs) continue;
                return Pt(x) + "/" + Pt(z);
            }
            // When every try fails, the anchor point itself becomes the result.
            return Pt(anchor.x) + "/" + Pt(anchor.z);
        }

        static string Around(Player p, float min, float max, float within, out string why)
        {
            why = null;
            if (p == null || WorldGenerator.instance == null)
            {
                why = Lang.T("Світ ще не готовий.");
                return null;
            }
            Vector3 o = p.transform.position;
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            string mine;
            // Keeps a "|"-separated list of biomes stored on the player; with none stored it is
            // just "|", so only Meadows can match.
            if (!p.m_customData.TryGetValue("RavenWatch_lands", out mine)) mine = "|";
            // Up to 60 random tries in the ring around the player; if all fail, why is set and
            // null comes back.
            for (int i = 0; i < 60; i++)
            {
                float a = UnityEngine.Random.value * Mathf.PI * 2f;
                float d = UnityEngine.Random.Range(min, Mathf.Max(min, max));
                float x = o.x + Mathf.Cos(a) * d, z = o.z + Mathf.Sin(a) * d;

                // Never past the map rim.
                if (x * x + z * z > 9800f * 9800f) continue;
                // This test and the rim test measure from the world origin, not from the player.
                if (within > 0f && x * x + z * z > within * within) continue;
                Heightmap.Biome b = WorldGenerator.instance.GetBiome(x, z);
                if (b == Heightmap.Biome.None || b == Heightmap.Biome.Ocean) continue;
                // Non-Meadows biomes must appear in that list as "|Name|", using the enum's name
                // text.
                if (b != Heightmap.Biome.Meadows && !mine.Contains("|" + b + "|")) continue;
                if (WorldGenerator.instance.GetHeight(x, z) < sea + 1f) continue;
                return Pt(x) + "/" + Pt(z);
            }
            why = Lang.T("Одін не знайшов поблизу місця, куди тебе послати.");
            return null;
        }

        /// <summary>
        /// Rounds to a whole number in invariant form, so 123.6 becomes "124"; slot points carry no
        /// fractions.
        /// </summary>
        internal static string Pt(float v)
        {
            return v.ToString("0", CultureInfo.InvariantCulture);
        }

        // Parsed once per world and kept, so Tick does not split and parse each time.
        internal static bool Point(string v, out Vector3 at)
        {
            if (string.IsNullOrEmpty(v))
            {
                at = Vector3.zero;
                return false;
            }
            // A different WorldGenerator instance means a different world, whose heights differ,
            // so every cached point is dropped.
            if (!ReferenceEquals(_pointsWorld, WorldGenerator.instance))
            {
                Points.Clear();
                _pointsWorld = WorldGenerator.instance;
            }
            if (Points.TryGetValue(v, out at)) return true;
            // Unparsable text is not cached, so it is parsed again on each call.
            if (!ParsePoint(v, out at)) return false;
            // Before the world is up there is no height to give; never store
            // such a point, or it stays for the rest of the session.
            if (WorldGenerator.instance == null) return true;
            // Caps the cache: once it holds more than 32 entries it is emptied before the new one
            // goes in, so at most 33 points are ever kept.
            if (Points.Count > 32) Points.Clear();
            Points[v] = at;
            return true;
        }

        static bool ParsePoint(string v, out Vector3 at)
        {
            at = Vector3.zero;
            // Anything after the bar is the rest of a filled slot.
            int bar = v.IndexOf('|');
            // Turns "120/-45|Troll|2|..." into "120/-45" before splitting.
            if (bar >= 0) v = v.Substring(0, bar);
            string[] xz = v.Split('/');
            // Exactly one slash is required; "1/2/3" and "12" fail.
            if (xz.Length != 2) return false;
            at = new Vector3(Errands.F(xz[0], 0f), 0f, Errands.F(xz[1], 0f));
            if (WorldGenerator.instance != null)
                at.y = Mathf.Max(WorldGenerator.instance.GetHeight(at.x, at.z),
                                 ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
            return true;
        }

        // Prefabs -> localized names.
        internal static string Creature(string prefab)
        {
            // Falls back to the prefab name itself when the scene is not loaded or the prefab has
            // no Character.
            GameObject pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character ch = pre != null ? pre.GetComponent<Character>() : null;
            return ch != null ? Loc(ch.m_name) : prefab;
        }

        /// <summary>
        /// Hand-written names that take precedence over anything on the prefab, matched without
        /// regard to case.
        /// </summary>
        static readonly Dictionary<string, string> Pieces =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Spawner_GreydwarfNest", Lang.K("гніздо грейдворфів") },
        };

        internal static string Piece(string prefab)
        {
            string phrase;
            // Names from this table go through Lang.T before being returned; the ones taken from
            // the prefab go through Loc instead.
            if (Pieces.TryGetValue(prefab, out phrase)) return Lang.T(phrase);
            GameObject pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pre == null) return prefab;
            // Hover text comes first, then the Piece name, then the raw prefab name.
            HoverText ht = pre.GetComponent<HoverText>();
            if (ht != null && !string.IsNullOrEmpty(ht.m_text)) return Loc(ht.m_text);
            Piece pc = pre.GetComponent<Piece>();
            return pc != null && !string.IsNullOrEmpty(pc.m_name) ? Loc(pc.m_name) : prefab;
        }

        static readonly string[] Flowers = { "Dandelion", "Thistle", "Fiddleheadfern" };

        // What the word «forage» falls back on — the berries, mushrooms, and the
        // three flowers it names, which are not food.
        internal static bool Forage(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            // These three names count even though they carry no food value.
            if (Array.IndexOf(Flowers, prefab) >= 0) return true;
            GameObject pre = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop it = pre != null ? pre.GetComponent<ItemDrop>() : null;
            if (it == null || it.m_itemData == null) return false;
            ItemDrop.ItemData.SharedData s = it.m_itemData.m_shared;
            // Any positive health, stamina or eitr food value makes the item count as forage.
            return s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f;
        }

        internal static string Item(string prefab)
        {
            GameObject pre = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop it = pre != null ? pre.GetComponent<ItemDrop>() : null;
            // Falls back to the prefab name when ObjectDB is not ready or the prefab has no
            // ItemDrop.
            return it != null ? Loc(it.m_itemData.m_shared.m_name) : prefab;
        }

        static string Loc(string s)
        {
            // Without a localization instance the raw token is shown unchanged.
            return Localization.instance != null ? Localization.instance.Localize(s) : s;
        }
    }

    // Kill N of a prefab, optionally near / at night.
    internal sealed class KillStep : ErrandStep
    {
        string[] _who = new string[0];
        bool _any;
        int _n = 1;
        string _near = "";
        float _radius = 150f;
        bool _raven;
        bool _night;

        protected override void Read()
        {
            // Empty entries vanish, so "Boar,,Neck" names two prefabs.
            _who = Arg(1, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // "*" alone means any non-boss kill; "*" mixed with names is matched as an ordinary
            // name.
            _any = _who.Length == 1 && _who[0] == "*";
            _n = ArgI(2, 1);
            for (int i = 3; i < A.Length; i++)
            {
                if (A[i] == "near" && i + 1 < A.Length)
                {
                    _near = A[i + 1];
                    // The radius is at least 10 metres, defaulting to 150.
                    _radius = Mathf.Max(10f, Errands.F(Arg(i + 2, "150"), 150f));
                    // Skips the slot name and the radius so the loop does not read them as flags.
                    i += 2;
                }
                else if (A[i] == "raven") _raven = true;
                else if (A[i] == "night") _night = true;
            }
        }

        internal override int Need { get { return _n; } }

        /// <summary>
        /// With no near slot every place counts; with one set but not yet filled, no place does.
        /// </summary>
        bool Close(ErrandRun r, Player p)
        {
            if (_near.Length == 0) return true;
            string v;
            Vector3 c;
            if (p == null || !r.Slot.TryGetValue(_near, out v) || !ErrandSteps.Point(v, out c)) return false;
            Vector3 d = p.transform.position - c;
            // Height is ignored, so only horizontal distance is compared.
            d.y = 0f;
            return d.sqrMagnitude <= _radius * _radius;
        }

        internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            radius = _radius;
            at = Vector3.zero;
            string slot;
            // Only kills tied to a filled slot have a place to mark.
            return _near.Length > 0 && r.Slot.TryGetValue(_near, out slot)
                && ErrandSteps.Point(slot, out at);
        }

        internal override bool OnKill(ErrandRun r, int i, string prefab, string token, int stars, bool boss, bool raven)
        {
            if (_raven && !raven) return false;
            if (_night && !EnvMan.IsNight()) return false;
            // Distance is measured from the local player, not from where the creature died.
            if (!Close(r, Player.m_localPlayer)) return false;
            if (_any)
            {
                // Bosses never count towards "*", only when named.
                if (boss) return false;
                // The count is capped at Need, so extra kills past the goal change nothing.
                r.Count[i] = Mathf.Min(_n, r.Count[i] + 1);
                return true;
            }
            foreach (string w in _who)
            {
                // A name matches the prefab directly, or the kill token as is or with "enemy_" in
                // front, all ignoring case.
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
            string who;
            if (_any)
            {
                // The "*" form shows only the count; named forms list every accepted creature.
                who = Lang.F("Убий будь-кого — {0}/{1}", r.Count[i], _n);
            }
            else
            {
                var names = new List<string>();
                foreach (string w in _who) names.Add(ErrandSteps.Creature(w));
                who = Lang.F("Убий: {0} — {1}/{2}", string.Join(Lang.T(" чи "), names.ToArray()), r.Count[i], _n);
            }
            if (_raven) who += Lang.T(" (останній удар — воронячий)");
            if (_night) who += Lang.T(" (лише вночі)");
            return _near.Length > 0 ? who + Lang.T(" (біля позначеного місця)") : who;
        }
    }

    /// <summary>
    /// Asks for items handed over in one go: item prefab, then count.
    /// </summary>
    internal sealed class BringStep : ErrandStep
    {
        string _what = "";
        int _n = 1;

        protected override void Read()
        {
            _what = Arg(1, "");
            _n = ArgI(2, 1);
        }

        internal override int Need { get { return _n; } }

        internal override string HandIn(ErrandRun r, int i, Player p)
        {
            if (p == null) return Lang.T("Нема гравця.");
            // Not enough items leaves the count untouched and returns what is still missing, for
            // example 3/5.
            int have = Trust.Have(p, _what);
            if (have < _n)
                return Lang.F("Ще бракує: {0} — {1}/{2}.", ErrandSteps.Item(_what), have, _n);

            // Taken at the hand-in: taking at pickup would let a spilled inventory
            // leave the player with neither the items nor the contract.
            ErrandMark.Take(p, _what, _n);
            // Completion is set only after the items are taken, and null tells the caller the
            // hand-in worked.
            r.Count[i] = _n;
            return null;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            // The shown count is capped at Need, so carrying 8 of 5 still reads 5/5.
            int have = p != null ? Mathf.Min(_n, Trust.Have(p, _what)) : 0;
            // Trial contracts use the other wording for the same progress.
            if (r.Def != null && r.Def.Trial)
                return r.Count[i] < _n
                    ? Lang.F("Поклади в чашу гнізда: {0} — у сумці {1}/{2}", ErrandSteps.Item(_what), have, _n)
                    : Lang.F("Покладено в чашу: {0}", ErrandSteps.Item(_what));
            return r.Count[i] < _n
                ? Lang.F("Віддай ворону: {0} — у сумці {1}/{2}", ErrandSteps.Item(_what), have, _n)
                : Lang.F("Віддано ворону: {0}", ErrandSteps.Item(_what));
        }
    }

    // Reach a named place. The name is a slot, and a slot that is not filled
    // yet is no place at all.
    internal sealed class GoStep : ErrandStep
    {
        string _slot = "";
        float _radius = 40f;

        protected override void Read()
        {
            _slot = Arg(1, "");
            // Radius defaults to 40 metres and never drops below 5.
            _radius = Mathf.Max(5f, Errands.F(Arg(2, "40"), 40f));
        }

        internal override int Need { get { return 1; } }

        internal override bool Tick(ErrandRun r, int i, Player p)
        {
            Vector3 c;
            // An unfilled slot gives "", which Point rejects, so the step waits until the slot has
            // a value.
            if (p == null || r.Count[i] >= 1 || !ErrandSteps.Point(Slot(r), out c)) return false;
            Vector3 d = p.transform.position - c;
            d.y = 0f; // height does not count
            if (d.sqrMagnitude > _radius * _radius) return false;
            r.Count[i] = 1;
            return true;
        }

        internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            radius = _radius;
            return ErrandSteps.Point(Slot(r), out at);
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            if (r.Count[i] >= 1) return Lang.T("Дійшов до позначеного місця");
            Vector3 c;
            if (p == null || !ErrandSteps.Point(Slot(r), out c))
                return Lang.T("Дійди до позначеного на мапі місця");
            Vector3 d = c - p.transform.position;
            d.y = 0f;
            // Distance is horizontal and rounded to whole metres.
            return Lang.F("Дійди до позначеного на мапі місця — ще {0} м",
                Mathf.RoundToInt(d.magnitude));
        }

        string Slot(ErrandRun r)
        {
            string v;
            // A missing slot reads as empty text rather than failing.
            return r.Slot.TryGetValue(_slot, out v) ? v : "";
        }
    }

    // Do something by hand. With `forage` as its argument a step counts only
    // wild food and the flowers.
    internal sealed class DoStep : ErrandStep
    {
        const string ForageArg = "forage";

        Ev _ev;
        int _n = 1;
        string _arg = "";
        /// <summary>
        /// False when the deed word is not a member of Ev; such a step never counts anything.
        /// </summary>
        bool _ok;

        protected override void Read()
        {
            try
            {
                // Matches the Ev name without regard to case, so "chop" and "Chop" both work.
                _ev = (Ev)Enum.Parse(typeof(Ev), Arg(1, ""), true);
                _ok = true;
            }
            catch
            {
                _ok = false;
                Errands.Log("step do: unknown deed «" + Arg(1, "") + "»");
            }
            // Count and argument are read even when the deed failed to parse.
            _n = ArgI(2, 1);
            _arg = Arg(3, "");
        }

        internal override int Need { get { return _n; } }

        internal override bool OnEvent(ErrandRun r, int i, Ev type, string arg, int value)
        {
            if (!_ok || type != _ev) return false;
            if (_arg == ForageArg)
            {
                // With "forage", only berries, mushrooms and the three flowers from Forage count.
                if (!ErrandSteps.Forage(arg)) return false;
            }
            else if (_arg.Length > 0 && !string.Equals(_arg, arg, StringComparison.OrdinalIgnoreCase))
                return false;
            // Capped at Need, like KillStep.
            r.Count[i] = Mathf.Min(_n, r.Count[i] + 1);
            return true;
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            string what;
            switch (_ev)
            {
                case Ev.Chop:   what = Lang.T("Зрубай дерево"); break;
                case Ev.Mine:   what = Lang.T("Видобудь руду чи камінь"); break;
                case Ev.Cook:   what = Lang.T("Приготуй страву"); break;
                case Ev.Craft:  what = Lang.T("Зроби річ"); break;
                case Ev.Build:  what = Lang.T("Збудуй щось"); break;
                case Ev.Pick:   what = _arg == ForageArg ? Lang.T("Збери ягоди, гриби чи квіти") : Lang.T("Збери щось"); break;
                case Ev.Fish:   what = Lang.T("Злови рибу"); break;
                case Ev.Plant:  what = Lang.T("Посади щось"); break;
                case Ev.Smelt:  what = Lang.T("Переплав руду"); break;
                case Ev.Trophy: what = Lang.T("Здобудь трофей"); break;
                case Ev.Parry:  what = Lang.T("Відбий удар вчасно"); break;
                case Ev.Potion: what = Lang.T("Випий зілля"); break;
                case Ev.Ferment: what = Lang.T("Постав основу меду бродити"); break;
                case Ev.TrophyHang: what = Lang.T("Повісь трофей на підставку"); break;
                case Ev.Fuel: what = _arg.Length > 0 ? Lang.F("Підкинь у вогонь: {0}", ErrandSteps.Item(_arg)) : Lang.T("Підкинь паливо у вогонь"); break;
                // Any other parsed deed shows its enum name; an unparsed one shows "?".
                default: what = _ok ? _ev.ToString() : "?"; break;
            }
            return Lang.F("{0} — {1}/{2}", what, r.Count[i], _n);
        }
    }
}
