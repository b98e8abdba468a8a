/*
 * Keeps a time-stamped, in-memory log of what the local player does and goes through. Periodic
 * Sample calls and outside hooks (placing, hits, kills, deaths) feed it through Add, which tells
 * many listeners about each entry and then prunes the list by age and size. Sample compares the
 * player's position, look, biome, interior, status effects and worn gear with state saved from the
 * previous sample, so most entries mark a change. Swim, Sail, Night, Hungry, Ride, Cart and Cozy
 * are instead logged on every sample where they hold. Prey and Foes lists track creatures hurt by
 * or hurting the player, and CheckWatched turns long silences into Escaped or Flee entries.
 * Summarize folds a time window of entries into counts, last times and latest names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace WeldaVex
{
    /// <summary>
    /// Muninn's diary: what the raven has SEEN of the player, timestamped.
    /// Deaths, kills, near-deaths, distance travelled, time standing, new
    /// biomes and caves, the state of the body. Each entry is appended by a
    /// sample or a patch and passed on to the listeners; Summarize reads back
    /// a window of it.
    /// </summary>
    internal static class Diary
    {
        /// <summary>
        /// Caps the list even when every entry is still inside the keep window; Prune cuts the
        /// oldest beyond it.
        /// </summary>
        private const int MaxEntries = 4000;
        /// <summary>
        /// Caps each watch list; when it is full, the oldest-added watch at index 0 gives way to
        /// the new one.
        /// </summary>
        private const int MaxTracked = 32;

        /// <summary>
        /// biomes ever set foot in: one private key per player, folded in
        /// from the old places key on first load.
        /// </summary>
        internal const string LandsKey = "RavenWatch_lands";
        /// <summary>
        /// Only read, never written: FirstTimeIn copies from it once, when LandsKey is still
        /// missing.
        /// </summary>
        private const string PlacesKey = "RavenWatch_places"; // pre-1.17.2: "biome:X" lived here

        /// <summary>
        /// Idle seconds, counted from LastActive, before Sample logs Afk. After that, every
        /// near-still sample logs Afk again until the player acts.
        /// </summary>
        private const float AfkAfterSeconds = 60f;

        /// <summary>
        /// Appended in Time.time order, so Prune can cut stale entries from the front.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();

        // position samples
        private static Vector3 _lastPos;
        /// <summary>
        /// Compared with the new look yaw to catch turning on the spot.
        /// </summary>
        private static Quaternion _lastLook;
        /// <summary>
        /// False after death or Reset, so the first sample afterwards measures no distance and a
        /// respawn jump is not counted as travel.
        /// </summary>
        private static bool _havePos;
        /// <summary>
        /// None means no biome has been seen since Reset; the next biome is then recorded without
        /// an entry.
        /// </summary>
        private static Heightmap.Biome _lastBiome;
        /// <summary>
        /// Lets Sample log Dungeon only on the step from outside to inside.
        /// </summary>
        private static bool _wasInterior;

        /// <summary>
        /// Stays -1 until a positive level is read, so the first read after Reset is never taken
        /// for a level-up.
        /// </summary>
        private static int _lastLevel = -1;
        private static string _nearDeathBy;
        private static bool _nearDeathPending;
        /// <summary>
        /// Starts far in the past so the first OnLowHealth passes its 30 s gate.
        /// </summary>
        private static float _nearDeathAt = -999f;

        /// <summary>When the player last did something himself; standing
        /// idle is measured from it.</summary>
        internal static float LastActive;

        /// <summary>
        /// Window used by the parameterless Summarize.
        /// </summary>
        internal static float WindowSeconds = 600f;

        /// <summary>how much of the Entries list lives between reads: watch
        /// timeouts are tens of seconds, the window comes first.</summary>
        internal static float KeepSeconds = 1260f;

        /// <summary>
        /// Drops entries older than now minus KeepSeconds, but always keeps at least the last 120
        /// s, then enforces MaxEntries. For example, with 4100 entries of which 50 are stale, 4050
        /// would remain, so n rises to 100 and 4000 are kept.
        /// </summary>
        private static void Prune()
        {
            float t = Time.time - Math.Max(KeepSeconds, 120f);
            int n = 0;
            while (n < Entries.Count && Entries[n].Time < t) { n++; }
            if (Entries.Count - n > MaxEntries) { n = Entries.Count - MaxEntries; }
            if (n > 0) { Entries.RemoveRange(0, n); }
        }

        /// <summary>First time in this biome, all saves & versions: the
        /// fallback for a pre-1.17.2 entry that had it in the string, then the
        /// private one-per-player key. Reads one string, keeps no list.</summary>
        private static bool FirstTimeIn(Player p, Heightmap.Biome biome)
        {
            // Without custom data, nothing is stored and no first visit is reported.
            if (p == null || p.m_customData == null) { return false; }
            string b;
            if (!p.m_customData.TryGetValue(LandsKey, out b))
            {
                // The biome list is '|'-delimited and also starts and ends with '|', so
                // Contains("|Swamp|") only matches whole names, e.g. in "|BlackForest|Swamp|".
                b = "|";
                string legacy;
                if (p.m_customData.TryGetValue(PlacesKey, out legacy) && legacy != null)
                {
                    // Only "biome:" tokens migrate, with their six-character prefix cut off; other
                    // legacy tokens are ignored.
                    foreach (string t in legacy.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (t.StartsWith("biome:", StringComparison.Ordinal))
                        {
                            b += t.Substring(6) + "|";
                        }
                    }
                }
            }
            var tok = biome.ToString();
            bool first = b.Contains("|" + tok + "|") == false;
            if (first) { b += tok + "|"; }
            // Written back on every call, so a migrated list lands in LandsKey even when the biome
            // was already known.
            p.m_customData[LandsKey] = b;
            // Meadows and Ocean are recorded in the list but never reported as a first visit.
            return first && biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.Ocean;
        }

        internal static void MarkActive()
        {
            LastActive = Time.time;
        }

        /// <summary>
        /// Unlike ClearEvents, this also forgets the position, biome, interior and level sample
        /// state, and restarts the idle clock.
        /// </summary>
        internal static void Reset()
        {
            Entries.Clear();
            Prey.Clear();
            Foes.Clear();
            _havePos = false;
            LastActive = Time.time;
            _lastBiome = Heightmap.Biome.None;
            _wasInterior = false;
            _lastLevel = -1;
            _nearDeathPending = false;
        }

        /// <summary>Back to a fresh character.</summary>
        internal static void ClearEvents()
        {
            Entries.Clear();
            Prey.Clear();
            Foes.Clear();
            _nearDeathPending = false;
        }

        internal static void Placed(Player p, Piece from, Piece made, bool cheated)
        {
            // Whether the placement is a plant depends on the Plant component of the piece used to
            // place it.
            bool plant = from.GetComponent<Plant>() != null;
            // Plant and Build entries carry no argument or value.
            Add(plant ? Ev.Plant : Ev.Build, "", 0);
            // Cheated plantings are still logged, but not passed to the chores.
            if (plant && !cheated) { HuginChores.OnPlanted(); }
            StoryHeart.Placed(p, from);
            // made names the NEW piece - a stakebox, an altar upgraded in place -
            // so an errand may name the thing you came back and finished
            if (made != null) { StoryBus.Raise("piece_placed", Utils.GetPrefabName(made.gameObject), 0, made.transform.position); }
            NpcPromises.Built(p, made);
            NpcGoals.Built(p, made, false);
            NpcTasks.Built(p, made);
        }

        /// <summary>
        /// FightJudge and Habits are told before the entry is stored, and the other listeners
        /// after. A null arg becomes "", so neither listeners nor Summarize see null. Prune runs
        /// last; the new entry carries the current time, so it survives the cut.
        /// </summary>
        internal static void Add(Ev type, string arg = "", int value = 0)
        {
            FightJudge.On(type);
            Habits.Happened(type);
            Entry e;
            e.Time = Time.time;
            e.Type = type;
            e.Arg = arg ?? "";
            e.Value = value;
            Entries.Add(e);
            // Only action types reset the idle clock that Afk is measured from.
            if (IsAction(type)) { LastActive = Time.time; }
            RavenTalk.OnEvent(type, e.Arg, value);
            Nicks.OnEvent(type, value);
            SitEvents.FromDiary(type);
            Errands.OnEvent(type, e.Arg, value);
            Requests.OnEvent(type, e.Arg, value);
            Words.OnEvent(type);
            NpcTasks.OnEvent(type, e.Arg);
            StoryBus.FromDiary(type, e.Arg, value);
            Prune();
        }

        /// <summary>talk of a FOLLOWING only from what the player DID - arriving
        /// and nights idle don't count.</summary>
        private static bool IsAction(Ev t)
        {
            // Any type not listed here, including new ones, counts as the player's own action.
            switch (t)
            {
                case Ev.Night: case Ev.Biome: case Ev.Dungeon: case Ev.Level:
                case Ev.Afk: case Ev.Escaped: case Ev.Hungry: case Ev.Travel:
                case Ev.Flee: case Ev.Swim: case Ev.Sail: case Ev.Raid: case Ev.Encumbered:
                case Ev.Cozy: case Ev.Freezing: case Ev.Poison: case Ev.Burning:
                    return false;
                default:
                    return true;
            }
        }

        private static readonly List<Watch> Prey = new List<Watch>();
        private static readonly List<Watch> Foes = new List<Watch>();
        /// <summary>
        /// Durability of each tracked equipped item at the last sample; SampleBody compares against
        /// it to spot gear that has just broken.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, float> Wear = new Dictionary<ItemDrop.ItemData, float>();
        /// <summary>
        /// Scratch list reused by SampleBody to find items no longer equipped.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> WearGone = new List<ItemDrop.ItemData>();
        // body effects still standing - only a NEW one is worth an entry
        private static bool _freezing, _poison, _burning;
        // the random event last seen running
        private static string _raid;
        /// <summary>
        /// Reflection on Vagon's static instance list; if the field is missing, Carting always
        /// returns false.
        /// </summary>
        private static readonly FieldInfo VagonsField = AccessTools.Field(typeof(Vagon), "m_instances");
        /// <summary>POV level, via PassiveTree's public reader: 0 when the
        /// mod is missing or the read throws.</summary>
        private static PropertyInfo _povCurrent;
        private static FieldInfo _povLevel;
        /// <summary>
        /// Set on the first PovLevel call, so the reflection lookup is never retried, even when it
        /// found nothing.
        /// </summary>
        private static bool _povLooked;

        /// <summary>
        /// Token is captured when the watch is created, so an Escaped or Flee entry can still name
        /// the creature later.
        /// </summary>
        private sealed class Watch
        {
            public Character Who;
            public string Token;
            public float Since;
            public float LastHit;
        }

        /// <summary>
        /// A repeat hit on a creature already watched only refreshes LastHit; a new creature is
        /// appended with both times set to now.
        /// </summary>
        internal static void WoundedAnimal(Character c)
        {
            if (c == null) { return; }
            foreach (Watch w in Prey)
            {
                if (w.Who == c) { w.LastHit = Time.time; return; }
            }
            if (Prey.Count >= MaxTracked) { Prey.RemoveAt(0); }
            Watch n = new Watch();
            n.Who = c; n.Token = HitInfo.Token(c); n.Since = Time.time; n.LastHit = Time.time;
            Prey.Add(n);
        }

        /// <summary>
        /// Mirrors WoundedAnimal for creatures that hurt the player; the two lists age out
        /// differently in CheckWatched.
        /// </summary>
        internal static void HurtBy(Character c)
        {
            if (c == null) { return; }
            foreach (Watch w in Foes)
            {
                if (w.Who == c) { w.LastHit = Time.time; return; }
            }
            if (Foes.Count >= MaxTracked) { Foes.RemoveAt(0); }
            Watch n = new Watch();
            n.Who = c; n.Token = HitInfo.Token(c); n.Since = Time.time; n.LastHit = Time.time;
            Foes.Add(n);
        }

        /// <summary>the creature died, so it neither escaped nor was fled
        /// from</summary>
        internal static void Killed(Character c, string token)
        {
            // With a character given, every watch on it is removed. With only a token, just the
            // newest matching watch goes: two watches named "Wolf" and c null lose only the later
            // one.
            for (int i = Prey.Count - 1; i >= 0; i--)
            {
                if ((c != null && Prey[i].Who == c) || (c == null && Prey[i].Token == token)) { Prey.RemoveAt(i); if (c == null) { break; } }
            }
            for (int i = Foes.Count - 1; i >= 0; i--)
            {
                if ((c != null && Foes[i].Who == c) || (c == null && Foes[i].Token == token)) { Foes.RemoveAt(i); if (c == null) { break; } }
            }
        }

        /// <summary>
        /// Walks both lists backwards so RemoveAt does not skip items.
        /// </summary>
        private static void CheckWatched(Vector3 pos)
        {
            for (int i = Prey.Count - 1; i >= 0; i--)
            {
                Watch w = Prey[i];
                float gone = Time.time - w.LastHit;
                // A destroyed creature compares equal to null in Unity; its watch lingers 3 s and
                // is then dropped without an entry.
                if (w.Who == null) { if (gone > 3f) { Prey.RemoveAt(i); } continue; }
                if (w.Who.IsDead()) { Prey.RemoveAt(i); continue; }
                // silence for 15 s, not a cooldown - hits land every few seconds
                if (gone > 15f)
                {
                    // After 15 s without a hit the watch ends either way. Example: last hit 16 s
                    // ago at 30 m logs Escaped, while at 20 m it is dropped silently.
                    if (Vector3.Distance(pos, w.Who.transform.position) > 25f)
                    {
                        Add(Ev.Escaped, w.Token, 0);
                        Memory.Recent(Player.m_localPlayer, "escaped", w.Token, 0, 2);
                    }
                    Prey.RemoveAt(i);
                }
            }
            for (int i = Foes.Count - 1; i >= 0; i--)
            {
                Watch w = Foes[i];
                float gone = Time.time - w.LastHit;
                // Foes expire after 40 s without a hit. Within that time, Flee is logged as soon
                // as the foe is more than 45 m away, with no silence needed.
                if (w.Who == null || w.Who.IsDead() || gone > 40f) { Foes.RemoveAt(i); continue; }
                if (Vector3.Distance(pos, w.Who.transform.position) > 45f)
                {
                    Add(Ev.Flee, w.Token, 0);
                    Memory.Recent(Player.m_localPlayer, "fled", w.Token, 0, 2);
                    Foes.RemoveAt(i);
                }
            }
        }

        internal static void Sample(Player p)
        {
            // A dead or missing player clears _havePos, so the respawn jump is not counted as
            // movement.
            if (p == null || p.IsDead()) { _havePos = false; return; }
            Vector3 pos = p.transform.position;
            Quaternion look = p.GetLookYaw();
            if (_havePos)
            {
                float d = Vector3.Distance(pos, _lastPos);
                // moved, turned or building: he is active
                if (d > 0.5f || Quaternion.Angle(look, _lastLook) >= 2f || p.InPlaceMode()) { LastActive = Time.time; }
                // A jump of 100 m or more between samples, as from a teleport, is logged as
                // neither travel nor idling. Example: d = 3.4 logs Travel with value 3, while d =
                // 0.3 may log Afk.
                if (d < 100f)
                {
                    if (d > 0.5f) { Add(Ev.Travel, "", Mathf.RoundToInt(d)); }
                    else if (Time.time - LastActive >= AfkAfterSeconds && !p.IsSleeping())
                    {
                        // he's STOOD still for a while
                        Add(Ev.Afk, "", 0);
                    }
                }
            }
            _lastPos = pos;
            _lastLook = look;
            _havePos = true;

            // the raven's senses when they are ready, else the player read directly
            bool sees = Senses.Ready;
            if (sees ? Senses.Swimming : p.IsSwimming()) { Add(Ev.Swim, "", 0); }
            if (sees ? Senses.AtHelm : p.GetControlledShip() != null) { Add(Ev.Sail, "", 0); }
            if (sees ? Senses.Encumbered : p.IsEncumbered()) { Add(Ev.Encumbered, "", 0); }

            SampleLife(p);
            SampleBody(p);

            Heightmap.Biome b = sees ? Senses.Biome : p.GetCurrentBiome();
            // A None reading is ignored and does not overwrite the last biome.
            if (b != _lastBiome && b != Heightmap.Biome.None)
            {
                // The first biome after Reset is marked as visited but raises no entry, talk or
                // memory.
                if (_lastBiome == Heightmap.Biome.None)
                {
                    FirstTimeIn(p, b); // "first here" still earned quietly
                }
                else
                {
                    // A known biome bypasses the diary and goes straight to RavenTalk, so it never
                    // counts in Summarize.
                    if (FirstTimeIn(p, b)) { Add(Ev.Biome, b.ToString(), 0); }
                    else { RavenTalk.OnEvent(Ev.Biome, b.ToString(), 0); }
                    Memory.OnBiome(p, b.ToString());
                }
                _lastBiome = b;
            }

            bool inside = sees ? Senses.Underground : p.InInterior();
            if (inside && !_wasInterior)
            {
                Add(Ev.Dungeon, "", 0);
                Memory.OnDungeon(p);
                Power.OnPlace(p, "dungeon:" + Power.Spot(p.transform.position), Lang.T("нове підземелля"));
            }
            _wasInterior = inside;

            // night outdoors, awake
            bool night = sees ? (Senses.Night && !Senses.Indoors && !Senses.Sleeping)
                              : (EnvMan.IsNight() && !p.InShelter() && !p.IsSleeping());
            // Logged on every sample that finds the player outside, awake and at night.
            if (night && !inside) { Add(Ev.Night, "", 0); }

            if (p.GetFoods().Count == 0) { Add(Ev.Hungry, "", 0); }

            // Level entries need a previous positive reading; Power still hears every positive
            // level.
            int lvl = PovLevel();
            if (lvl > 0)
            {
                if (_lastLevel > 0 && lvl > _lastLevel)
                {
                    Add(Ev.Level, "", lvl);
                }
                _lastLevel = lvl;
                Power.OnPovLevel(p, lvl);
            }

            // was low, and it was something that was hitting him; a killing
            // blow then races OnDeath, which drops the pending flag first
            if (_nearDeathPending && Time.time - _nearDeathAt > 8f)
            {
                _nearDeathPending = false;
                if (!p.IsDead())
                {
                    Add(Ev.NearDeath, _nearDeathBy, 0);
                    Memory.OnNearDeath(p, _nearDeathBy);
                    Power.OnNearDeath();
                }
            }

            CheckWatched(pos);
            Memory.Sample(p);
        }

        /// <summary>
        /// Any reflection failure or exception yields 0, which Sample treats as having no level.
        /// </summary>
        private static int PovLevel()
        {
            try
            {
                if (!_povLooked)
                {
                    _povLooked = true;
                    Type pass = AccessTools.TypeByName("PassiveTree.Progress");
                    if (pass != null)
                    {
                        _povCurrent = AccessTools.Property(pass, "Current");
                        _povLevel = AccessTools.Field(pass, "Level");
                    }
                }
                if (_povCurrent == null || _povLevel == null) { return 0; }
                object inst = _povCurrent.GetValue(null, null);
                return inst == null ? 0 : (int)_povLevel.GetValue(inst);
            }
            catch { return 0; }
        }

        /// <summary>a new freezing, poison or burning effect, and equipped
        /// gear that has just worn out</summary>
        private static void SampleBody(Player p)
        {
            // Status effects are logged only on the sample where each one starts.
            SEMan se = p.GetSEMan();
            if (se != null)
            {
                bool f = se.HaveStatusEffect(SEMan.s_statusEffectFreezing);
                bool o = se.HaveStatusEffect(SEMan.s_statusEffectPoison);
                bool b = se.HaveStatusEffect(SEMan.s_statusEffectBurning);
                if (f && !_freezing) { Add(Ev.Freezing, "", 0); }
                if (o && !_poison) { Add(Ev.Poison, "", 0); }
                if (b && !_burning) { Add(Ev.Burning, "", 0); }
                _freezing = f; _poison = o; _burning = b;
            }
            // WearGone starts with every tracked item, and each equipped durable item is struck
            // off it. Items left over are no longer equipped and are forgotten, so re-equipping
            // them starts fresh.
            WearGone.Clear();
            foreach (var pair in Wear) { WearGone.Add(pair.Key); }
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
            {
                if (it == null || it.m_shared == null) { continue; }
                if (!it.m_shared.m_useDurability) { continue; }            // items that never wear
                if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) { continue; }  // torches burn down on their own
                float was;
                // Broke needs positive durability last sample and none now: 2.5 then 0 logs it,
                // but an item first seen at 0 does not.
                if (Wear.TryGetValue(it, out was) && was > 0f && it.m_durability <= 0f)
                {
                    Add(Ev.Broke, Lang.Game(it.m_shared.m_name), 0);
                }
                Wear[it] = it.m_durability;
                WearGone.Remove(it);
            }
            foreach (ItemDrop.ItemData it in WearGone) { Wear.Remove(it); }
        }

        /// <summary>is this player attached to a cart?</summary>
        internal static bool Carting(Player p)
        {
            // Reads the static list of all carts and checks each one for this player.
            var whole = VagonsField != null ? VagonsField.GetValue(null) as List<Vagon> : null;
            if (whole == null) { return false; }
            foreach (Vagon v in whole)
            {
                if (v != null && v.IsAttached(p)) { return true; }
            }
            return false;
        }

        /// <summary>what happens around him: a raid starting, a mount
        /// ridden, a cart pulled, resting sheltered in comfort.</summary>
        private static void SampleLife(Player p)
        {
            RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
            string evn = ev != null ? ev.m_name : null;
            // An entry is made only when the running event's name changes to a non-null one. When
            // the event ends, _raid becomes null, so the same event starting again is logged anew.
            if (evn != null && evn != _raid) { Add(Ev.Raid, evn, 0); }
            _raid = evn;

            if (p.IsRiding())
            {
                Sadle sadle = p.GetDoodadController() as Sadle;
                Character mount = sadle != null ? sadle.GetCharacter() : null;
                if (mount != null) { Add(Ev.Ride, HitInfo.Token(mount), 0); }
            }
            if (Carting(p)) { Add(Ev.Cart, "", 0); }

            // Cozy needs no running event, no interior, shelter and a comfort of at least 5.
            if (evn == null && !p.InInterior() && p.InShelter()
                && RawComfort.Of(p) >= 5)
            {
                Add(Ev.Cozy, "", 0);
            }
        }

        /// <summary>
        /// Calls within 30 s of the last accepted one are ignored. An accepted call records the
        /// attacker and starts the 8 s countdown that Sample checks.
        /// </summary>
        internal static void OnLowHealth(string attackerToken)
        {
            if (Time.time - _nearDeathAt < 30f) { return; }
            _nearDeathAt = Time.time;
            _nearDeathBy = attackerToken;
            _nearDeathPending = true;
        }

        /// <summary>
        /// Called from the death prefix before the Death entry is added.
        /// </summary>
        internal static void OnOwnDeath()
        {
            _nearDeathPending = false;
            Foes.Clear(); // a dead player did not flee from his foes
        }

        internal static Summary Summarize()
        {
            return Summarize(WindowSeconds);
        }

        /// <summary>
        /// Entries are read oldest first, so each string field ends up holding the latest value in
        /// the window. N gives 0 for an absent type, and Age gives 9999 s.
        /// </summary>
        internal sealed class Summary
        {
            public readonly Dictionary<Ev, int> Count = new Dictionary<Ev, int>();
            public readonly Dictionary<Ev, float> Last = new Dictionary<Ev, float>();
            public string LastDeathCause = "";
            public string LastKiller = "";
            public string TopKill = "";
            public string LastKill = "";
            public string Boss = "";
            public float BossAt;
            public string NearDeathBy = "";
            public string Escaped = "";
            public string Fled = "";
            public string NewBiome = "";
            public string Trader = "";
            public string Mount = "";
            public string Tamed = "";
            public string Broke = "";
            public int Meters;
            public int Level;
            public int Ticks;

            public int N(Ev e) { int v; return Count.TryGetValue(e, out v) ? v : 0; }
            public float Age(Ev e) { float t; return Last.TryGetValue(e, out t) ? Time.time - t : 9999f; }
        }

        /// <summary>
        /// Only entries no older than windowSeconds count; pruned entries are gone whatever the
        /// window.
        /// </summary>
        internal static Summary Summarize(float windowSeconds)
        {
            Summary s = new Summary();
            float cut = Time.time - windowSeconds;
            var kills = new Dictionary<string, int>();

            foreach (Entry e in Entries)
            {
                if (e.Time < cut) { continue; }
                int n;
                s.Count.TryGetValue(e.Type, out n);
                s.Count[e.Type] = n + 1;
                s.Last[e.Type] = e.Time;

                switch (e.Type)
                {
                    case Ev.Death:
                        // Value 1 means a creature killed the player and Arg is its token;
                        // otherwise Arg is the hit type name.
                        s.LastDeathCause = e.Value == 1 ? "creature" : e.Arg;
                        s.LastKiller = e.Value == 1 ? e.Arg : "";
                        break;
                    case Ev.Kill:
                        // Value 1 marks a boss kill.
                        if (e.Value == 1) { s.Boss = e.Arg; s.BossAt = e.Time; }
                        s.LastKill = e.Arg;
                        kills.TryGetValue(e.Arg, out n);
                        kills[e.Arg] = n + 1;
                        break;
                    case Ev.NearDeath:
                        s.NearDeathBy = e.Arg;
                        break;
                    // Ticks counts Travel and Afk samples, the ones where movement was measured.
                    case Ev.Travel:
                        s.Meters += e.Value;
                        s.Ticks++;
                        break;
                    case Ev.Afk:
                        s.Ticks++;
                        break;
                    case Ev.Biome:
                        s.NewBiome = e.Arg;
                        break;
                    case Ev.Trade:
                        s.Trader = e.Arg;
                        break;
                    case Ev.Ride:
                        s.Mount = e.Arg;
                        break;
                    case Ev.Tame:
                        s.Tamed = e.Arg;
                        break;
                    case Ev.Level:
                        s.Level = Math.Max(s.Level, e.Value);
                        break;
                    case Ev.Escaped:
                        s.Escaped = e.Arg;
                        break;
                    case Ev.Flee:
                        s.Fled = e.Arg;
                        break;
                    case Ev.Broke:
                        s.Broke = e.Arg;
                        break;
                }
            }

            int most = 0;
            foreach (var pair in kills)
            {
                // The most-killed token wins, and a tie goes to LastKill. Example: Boar 2 and Neck
                // 2 with Neck as LastKill gives Neck in either loop order.
                if (pair.Value > most || (pair.Value == most && pair.Key == s.LastKill))
                {
                    most = pair.Value;
                    s.TopKill = pair.Key;
                }
            }
            return s;
        }
    }
}
