/*
 * Keeps a time-stamped log of what the local player does and turns it into summaries. Harmony
 * patches on game methods (deaths, damage, chopping, mining, building, crafting, cooking, eating,
 * picking, portals, sleep) call Diary.Add. Diary.Sample, given the player, works out movement,
 * AFK, swimming, biome, dungeon, night, hunger, level, raids and delayed near-death events itself.
 * Each Add appends an entry, refreshes LastActive for action events, forwards the event to
 * RavenTalk, Nicks, SitEvents and Errands, then prunes old entries. Two bounded watch lists of
 * wounded animals and attacking creatures let Sample report prey that escaped or foes the player
 * outran. Summarize folds the entries inside a time window into counts, last-seen times and the
 * latest details.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// All state is static and shared by the patches below. Reset clears the log and the position,
    /// biome, level and interior tracking. ClearEvents clears only the log, watch lists and pending
    /// near-death, so the tracked state raises no new events.
    /// </summary>
    internal static class Diary
    {
        /// <summary>
        /// Upper bound on Entries; Prune drops the oldest entries past this count even when they
        /// are still inside the keep window.
        /// </summary>
        private const int MaxEntries = 4000;
        /// <summary>
        /// Capacity of each watch list (Prey and Foes); when full, the oldest watched creature is
        /// dropped to make room.
        /// </summary>
        private const int MaxTracked = 32;

        /// <summary>
        /// Key in the player's m_customData holding visited biome names as a pipe-delimited string,
        /// e.g. "|Meadows|BlackForest|".
        /// </summary>
        internal const string LandsKey = "RavenWatch_lands";
        /// <summary>
        /// Read only when LandsKey is absent, to seed it from tokens prefixed "biome:"; nothing
        /// here writes this key.
        /// </summary>
        private const string PlacesKey = "RavenWatch_places";   // старый общий список — читаем, не пишем

        /// <summary>
        /// Sample adds an Afk entry on each call once this many seconds pass without activity and
        /// the player is not sleeping.
        /// </summary>
        private const float AfkAfterSeconds = 60f;

        /// <summary>
        /// Entries are in time order because Add always appends with Time.time; Prune and Summarize
        /// rely on that order.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        private static Vector3 _lastPos;
        private static Quaternion _lastLook;
        private static bool _havePos;
        private static Heightmap.Biome _lastBiome = Heightmap.Biome.None;
        private static bool _wasInterior;
        /// <summary>
        /// Near-death state: OnLowHealth arms it, Sample turns it into a NearDeath event 8 s later
        /// if the player is alive, and OnOwnDeath cancels it.
        /// </summary>
        private static string _nearDeathBy;
        private static bool _nearDeathPending;
        /// <summary>
        /// Time of the last detected activity; used by Sample for AFK detection and refreshed only
        /// by action events, movement, looking around or build mode.
        /// </summary>
        internal static float LastActive;
        /// <summary>
        /// -1 means no level seen yet, so the first level read never counts as a level-up.
        /// </summary>
        private static int _lastLevel = -1;
        /// <summary>
        /// Starts far in the past so the first OnLowHealth is not blocked by its 30 s cooldown.
        /// </summary>
        private static float _nearDeathAt = -999f;

        /// <summary>
        /// Name of the random event active at the previous sample, or null; a Raid entry is added
        /// only when this name changes to a non-null value.
        /// </summary>
        private static string _raid;
        /// <summary>
        /// Cached reflection for PovLevel; _povLooked makes the lookup run once even if it finds
        /// nothing.
        /// </summary>
        private static PropertyInfo _povCurrent;
        private static FieldInfo _povLevel;
        private static bool _povLooked;

        /// <summary>
        /// A creature being watched: the live reference, its token (kept so the name survives the
        /// object), when watching began and when it was last hit.
        /// </summary>
        private sealed class Watch
        {
            public Character Who;
            public string Token;
            public float Since;
            public float LastHit;
        }

        private static readonly List<Watch> Prey = new List<Watch>();
        private static readonly List<Watch> Foes = new List<Watch>();

        /// <summary>
        /// Default window for Summarize() with no argument.
        /// </summary>
        internal static float WindowSeconds = 600f;
        /// <summary>
        /// How long entries are kept by Prune; values under 120 s are treated as 120 s.
        /// </summary>
        internal static float KeepSeconds = 1260f;

        /// <summary>Отмечает биом в данных игрока; true — если он там впервые и это не Луга и не Океан.</summary>
        private static bool FirstTimeIn(Player p, Heightmap.Biome biome)
        {
            // Without player or custom data, nothing is recorded and the biome never counts as
            // new.
            if (p == null || p.m_customData == null) return false;
            string s;
            if (!p.m_customData.TryGetValue(LandsKey, out s))
            {
                // Starting with "|" keeps every stored name wrapped in pipes, so the Contains
                // check below matches whole names only.
                s = "|";
                string old;
                // Carries over biomes from the old list, e.g. "biome:Swamp|x" adds "Swamp|" to the
                // new string.
                if (p.m_customData.TryGetValue(PlacesKey, out old) && old != null)
                    foreach (string t in old.Split('|'))
                        if (t.StartsWith("biome:", StringComparison.Ordinal)) s += t.Substring(6) + "|";
            }
            string name = biome.ToString();
            if (!s.Contains("|" + name + "|"))
            {
                s += name + "|";
                p.m_customData[LandsKey] = s;
                // Only a never-seen biome other than Meadows or Ocean reports true; those two are
                // still recorded as visited.
                return biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.Ocean;
            }
            // Written back even when nothing is new, so a string migrated from PlacesKey gets
            // stored under LandsKey.
            p.m_customData[LandsKey] = s;
            return false;
        }

        /// <summary>
        /// Lets other code count a player action toward the AFK timer without logging an event.
        /// </summary>
        internal static void MarkActive()
        {
            LastActive = Time.time;
        }

        /// <summary>
        /// Call when a new session starts; afterwards the first Sample only re-registers position,
        /// biome, interior state and level without logging them as changes.
        /// </summary>
        internal static void Reset()
        {
            Entries.Clear();
            Prey.Clear();
            Foes.Clear();
            _havePos = false;
            LastActive = Time.time;
            // без этого первый же Sample нового входа считал бы смену биома/уровня новыми событиями
            _lastBiome = Heightmap.Biome.None;
            _wasInterior = false;
            _lastLevel = -1;
            _nearDeathPending = false;
        }

        /// <summary>
        /// Unlike Reset, keeps position, biome, interior and level tracking, so the next Sample
        /// raises no travel, biome or level-up events.
        /// </summary>
        internal static void ClearEvents()
        {
            Entries.Clear();
            Prey.Clear();
            Foes.Clear();
            _nearDeathPending = false;
        }

        /// <summary>
        /// Entry time is Time.time at the call. Listeners are notified before Prune, so they see
        /// the event even if it is trimmed at once.
        /// </summary>
        internal static void Add(Ev type, string arg, int value)
        {
            Entry e;
            e.Time = Time.time;
            e.Type = type;
            // A null argument is stored as "", so listeners and Summarize never see null from
            // here.
            e.Arg = arg ?? "";
            e.Value = value;
            Entries.Add(e);
            // Passive events such as Afk must not refresh LastActive, or Afk entries would reset
            // the timer that produces them.
            if (IsAction(type)) LastActive = Time.time;
            RavenTalk.OnEvent(type, e.Arg, value);
            Nicks.OnEvent(type, value);
            SitEvents.FromDiary(type);
            Errands.OnEvent(type, e.Arg, value);
            Prune();
        }

        /// <summary>Пассивные события действием игрока не считаются.</summary>
        private static bool IsAction(Ev t)
        {
            // Events that happen to the player or are derived by Sample are passive; every other
            // event type counts as a player action.
            switch (t)
            {
                case Ev.Swim:
                case Ev.Travel:
                case Ev.Biome:
                case Ev.Dungeon:
                case Ev.Hungry:
                case Ev.Night:
                case Ev.Level:
                case Ev.Afk:
                case Ev.Escaped:
                case Ev.Flee:
                case Ev.Cozy:
                case Ev.Sail:
                case Ev.Encumbered:
                case Ev.Raid:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Example: Time.time 2000 with KeepSeconds 1260 removes entries older than 740. If more
        /// than 4000 remain, the oldest extra ones go too. Scanning from the front works because
        /// entries are time ordered.
        /// </summary>
        private static void Prune()
        {
            float min = Time.time - Math.Max(KeepSeconds, 120f);
            int cut = 0;
            while (cut < Entries.Count && Entries[cut].Time < min) cut++;
            if (Entries.Count - cut > MaxEntries)
                cut = Entries.Count - MaxEntries;
            if (cut > 0) Entries.RemoveRange(0, cut);
        }

        /// <summary>
        /// A repeat hit only refreshes LastHit; a new animal is appended, evicting the oldest when
        /// MaxTracked are already watched.
        /// </summary>
        internal static void WoundedAnimal(Character c)
        {
            if (c == null) return;
            foreach (Watch w in Prey)
                if (w.Who == c) { w.LastHit = Time.time; return; }
            if (Prey.Count >= MaxTracked) Prey.RemoveAt(0);
            Watch nw = new Watch();
            nw.Who = c;
            // The token is taken now so Escaped can still name the animal after the object is
            // gone.
            nw.Token = HitInfo.Token(c);
            nw.Since = Time.time;
            nw.LastHit = Time.time;
            Prey.Add(nw);
        }

        /// <summary>
        /// Same as WoundedAnimal but for creatures that hurt the player; CheckWatched uses this
        /// list to detect fleeing.
        /// </summary>
        internal static void HurtBy(Character c)
        {
            if (c == null) return;
            foreach (Watch w in Foes)
                if (w.Who == c) { w.LastHit = Time.time; return; }
            if (Foes.Count >= MaxTracked) Foes.RemoveAt(0);
            Watch nw = new Watch();
            nw.Who = c;
            nw.Token = HitInfo.Token(c);
            nw.Since = Time.time;
            nw.LastHit = Time.time;
            Foes.Add(nw);
        }

        /// <summary>
        /// With a live reference, every matching watch is removed from both lists. Given only a
        /// token (c null), at most one watch per list is removed, scanning from the newest. The
        /// &amp;&amp; binds tighter than the ||.
        /// </summary>
        internal static void Killed(Character c, string token)
        {
            for (int i = Prey.Count - 1; i >= 0; i--)
                if (c != null && Prey[i].Who == c || c == null && Prey[i].Token == token)
                { Prey.RemoveAt(i); if (c == null) break; }
            for (int i = Foes.Count - 1; i >= 0; i--)
                if (c != null && Foes[i].Who == c || c == null && Foes[i].Token == token)
                { Foes.RemoveAt(i); if (c == null) return; }
        }

        /// <summary>
        /// Lists are walked backwards so RemoveAt does not skip items. Prey with a null reference
        /// lingers 3 s; dead prey is dropped. Prey not hit for 15 s counts as Escaped only if more
        /// than 25 m away, otherwise it is dropped silently.
        /// </summary>
        private static void CheckWatched(Vector3 pos)
        {
            for (int i = Prey.Count - 1; i >= 0; i--)
            {
                Watch w = Prey[i];
                float idle = Time.time - w.LastHit;
                if (w.Who == null)
                {
                    if (idle > 3f) Prey.RemoveAt(i);
                    continue;
                }
                if (w.Who.IsDead()) { Prey.RemoveAt(i); continue; }
                if (idle > 15f)
                {
                    if (Vector3.Distance(pos, w.Who.transform.position) > 25f)
                    { Add(Ev.Escaped, w.Token, 0); Memory.Recent(Player.m_localPlayer, "escaped", w.Token, 0, 2); }
                    Prey.RemoveAt(i);
                }
            }
            for (int i = Foes.Count - 1; i >= 0; i--)
            {
                Watch w = Foes[i];
                float idle = Time.time - w.LastHit;
                // A foe is forgotten when gone, dead, or 40 s after its last hit; while still
                // tracked, being more than 45 m away logs Flee once.
                if (w.Who == null || w.Who.IsDead() || idle > 40f) { Foes.RemoveAt(i); continue; }
                if (Vector3.Distance(pos, w.Who.transform.position) > 45f)
                { Add(Ev.Flee, w.Token, 0); Memory.Recent(Player.m_localPlayer, "fled", w.Token, 0, 2); Foes.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Compares this call's position and look direction with the previous call's, then checks
        /// states and edges against the previous sample's values.
        /// </summary>
        internal static void Sample(Player p)
        {
            // Clearing _havePos means the first sample after respawn only records a position, so
            // the respawn jump is not logged as travel.
            if (p == null || p.IsDead()) { _havePos = false; return; }
            Vector3 pos = p.transform.position;
            Quaternion look = p.GetLookYaw();
            if (_havePos)
            {
                float dist = Vector3.Distance(pos, _lastPos);
                // ходьба, поворот головы или работа на месте — всё это активность
                if (dist > 0.5f || Quaternion.Angle(look, _lastLook) >= 2f || p.InPlaceMode())
                    LastActive = Time.time;
                // A jump of 100 m or more between samples (e.g. teleport) logs neither Travel nor
                // Afk. Example: moving 3.4 m logs Travel with value 3.
                if (dist < 100f)
                {
                    if (dist > 0.5f) Add(Ev.Travel, "", Mathf.RoundToInt(dist));
                    else if (Time.time - LastActive >= AfkAfterSeconds && !p.IsSleeping()) Add(Ev.Afk, "", 0);
                }
            }
            _lastPos = pos;
            _lastLook = look;
            _havePos = true;

            // данные Senses: есть — берём готовое, нет — считаем сами
            var sn = Senses.Ready;
            if (sn ? Senses.Swimming : p.IsSwimming()) Add(Ev.Swim, "", 0);
            if (sn ? Senses.AtHelm : p.GetControlledShip() != null) Add(Ev.Sail, "", 0);
            if (sn ? Senses.Encumbered : p.IsEncumbered()) Add(Ev.Encumbered, "", 0);
            SampleLife(p);

            Heightmap.Biome biome = sn ? Senses.Biome : p.GetCurrentBiome();
            if (biome != _lastBiome && biome != Heightmap.Biome.None)
            {
                // The first biome after Reset is only recorded as visited, so logging in is not an
                // arrival. Later changes log Biome only on a first visit; otherwise RavenTalk
                // alone hears it.
                if (_lastBiome == Heightmap.Biome.None) FirstTimeIn(p, biome);
                else { if (FirstTimeIn(p, biome)) Add(Ev.Biome, biome.ToString(), 0); else RavenTalk.OnEvent(Ev.Biome, biome.ToString(), 0); Memory.OnBiome(p, biome.ToString()); }
                _lastBiome = biome;
            }

            bool interior = sn ? Senses.Underground : p.InInterior();
            // Logged only on the outdoor-to-interior edge; Power receives a place key built from
            // the player's spot.
            if (interior && !_wasInterior) { Add(Ev.Dungeon, "", 0); Memory.OnDungeon(p); Power.OnPlace(p, "dungeon:" + Power.Spot(p.transform.position), Lang.T("нове підземелля")); }
            _wasInterior = interior;

            // Unlike dungeon entry, Night is logged on every sample while outdoors, unsheltered
            // and awake at night.
            if ((sn ? Senses.Night && !Senses.Indoors && !Senses.Sleeping
                   : EnvMan.IsNight() && !p.InShelter() && !p.IsSleeping()) && !interior)
                Add(Ev.Night, "", 0);

            if (p.GetFoods().Count == 0) Add(Ev.Hungry, "", 0);

            // A Level entry needs an earlier positive level and a rise, e.g. 4 then 5 logs value
            // 5. Power.OnPovLevel hears every positive reading.
            int lv = PovLevel();
            if (lv > 0) { if (_lastLevel > 0 && lv > _lastLevel) Add(Ev.Level, "", lv); _lastLevel = lv; Power.OnPovLevel(p, lv); }
            // The 8 s delay lets a death in between cancel the event through OnOwnDeath.
            if (_nearDeathPending && Time.time - _nearDeathAt > 8f)
            {
                _nearDeathPending = false;
                if (!p.IsDead()) { Add(Ev.NearDeath, _nearDeathBy, 0); Memory.OnNearDeath(p, _nearDeathBy); Power.OnNearDeath(); }
            }

            // Watch lists are checked against this sample's position, after the other events.
            CheckWatched(pos);
            Memory.Sample(p);
        }

        /// <summary>
        /// Reads the private static list of cart instances; null if the field is not found, and
        /// then cart checks are skipped.
        /// </summary>
        private static readonly FieldInfo VagonsField = AccessTools.Field(typeof(Vagon), "m_instances");

        private static void SampleLife(Player p)
        {
            // набег — одно событие на каждый новый
            RandomEvent ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
            string now = ev != null ? ev.m_name : null;
            // One Raid per new event name; the same event continuing is not logged again, and
            // _raid returns to null when none is active.
            if (now != null && now != _raid)
                Add(Ev.Raid, now, 0);
            _raid = now;

            if (p.IsRiding())
            {
                // Ride is logged only when the controlled object is a Sadle with a character; the
                // mount's token is the argument.
                Sadle s = p.GetDoodadController() as Sadle;
                Character ch = s != null ? s.GetCharacter() : null;
                if (ch != null) Add(Ev.Ride, HitInfo.Token(ch), 0);
            }

            // тележка, к которой пристёгнут игрок
            List<Vagon> wagons = VagonsField != null ? VagonsField.GetValue(null) as List<Vagon> : null;
            if (wagons != null)
                foreach (Vagon v in wagons)
                    if (v != null && v.IsAttached(p)) { Add(Ev.Cart, "", 0); break; }

            // уют: крыша и комфорт — не во время набега и не в подземелье
            if (now == null && !p.InInterior() && p.InShelter() && RawComfort.Of(p) >= 5)
                Add(Ev.Cozy, "", 0);
        }

        /// <summary>
        /// Ignored within 30 s of the last accepted call. Example: low at 100 and again at 120 is
        /// ignored; at 131 it re-arms and restarts the 8 s delay.
        /// </summary>
        internal static void OnLowHealth(string attackerToken)
        {
            if (Time.time - _nearDeathAt < 30f) return;   // пока пьёт лечебные — не спамит
            _nearDeathAt = Time.time;
            _nearDeathBy = attackerToken;
            _nearDeathPending = true;
        }

        internal static void OnOwnDeath()
        {
            _nearDeathPending = false;
            // Foes are cleared so they are not reported as fled after the player dies.
            Foes.Clear();   // мертвецу не бегут
        }

        /// <summary>PassiveTree.Progress.Current.Level через рефлексию; 0 — если его нет.</summary>
        private static int PovLevel()
        {
            try
            {
                if (!_povLooked)
                {
                    _povLooked = true;
                    Type t = AccessTools.TypeByName("PassiveTree.Progress");
                    if (t != null)
                    {
                        _povCurrent = AccessTools.Property(t, "Current");
                        _povLevel = AccessTools.Field(t, "Level");
                    }
                }
                if (_povCurrent == null || _povLevel == null) return 0;
                object cur = _povCurrent.GetValue(null, null);
                return cur != null ? (int)_povLevel.GetValue(cur) : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Summary over the last WindowSeconds.
        /// </summary>
        internal static Summary Summarize()
        {
            return Summarize(WindowSeconds);
        }

        /// <summary>
        /// Entries older than the window are skipped. Because entries are in time order, each
        /// single-value field ends up holding the latest matching entry.
        /// </summary>
        internal static Summary Summarize(float windowSeconds)
        {
            Summary s = new Summary();
            float min = Time.time - windowSeconds;
            var kills = new Dictionary<string, int>();
            foreach (Entry e in Entries)
            {
                if (e.Time < min) continue;
                int n;
                s.Count.TryGetValue(e.Type, out n);
                s.Count[e.Type] = n + 1;
                s.Last[e.Type] = e.Time;
                switch (e.Type)
                {
                    case Ev.Death:
                        // Death entries use Value 1 for a creature killer (see PlayerDeathPatch);
                        // otherwise Arg holds the hit type.
                        s.LastDeathCause = e.Value == 1 ? "creature" : e.Arg;
                        s.LastKiller = e.Value == 1 ? e.Arg : "";
                        break;
                    case Ev.Kill:
                        if (e.Value == 1) { s.Boss = e.Arg; s.BossAt = e.Time; }
                        s.LastKill = e.Arg;
                        int k;
                        kills.TryGetValue(e.Arg, out k);
                        kills[e.Arg] = k + 1;
                        break;
                    case Ev.Travel:
                        s.Meters += e.Value;
                        // Ticks counts Travel and Afk samples, so it roughly tracks how many
                        // moving or idle samples fall in the window.
                        s.Ticks++;
                        break;
                    case Ev.Afk:
                        s.Ticks++;
                        break;
                    case Ev.Biome:
                        s.NewBiome = e.Arg;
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
                    case Ev.Trade:
                        s.Trader = e.Arg;
                        break;
                    case Ev.Ride:
                        s.Mount = e.Arg;
                        break;
                    case Ev.NearDeath:
                        s.NearDeathBy = e.Arg;
                        break;
                }
            }
            // Most-killed token; ties go to the last kill. Example: wolf 3 and boar 3 with boar
            // killed last gives boar.
            int best = 0;
            foreach (KeyValuePair<string, int> kv in kills)
                if (kv.Value > best || (kv.Value == best && kv.Key == s.LastKill))
                { best = kv.Value; s.TopKill = kv.Key; }
            return s;
        }

        /// <summary>
        /// Result of Summarize; Count and Last hold only event types seen in the window.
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
            public int Meters;
            public int Level;
            public int Ticks;

            public int N(Ev e)
            {
                int c;
                return Count.TryGetValue(e, out c) ? c : 0;
            }

            /// <summary>
            /// Seconds since the last entry of that type in the window, or 9999 if there was none.
            /// </summary>
            public float Age(Ev e)
            {
                float t;
                return Last.TryGetValue(e, out t) ? Time.time - t : 9999f;
            }
        }
    }

    /// <summary>
    /// Reads the private m_lastHit field to find who dealt a character's last hit.
    /// </summary>
    internal static class HitInfo
    {
        private static readonly FieldInfo LastHitField =
            AccessTools.Field(typeof(Character), "m_lastHit");

        internal static HitData LastHit(Character c)
        {
            return LastHitField != null ? LastHitField.GetValue(c) as HitData : null;
        }

        /// <summary>
        /// Strips a leading '$' from the name, e.g. "$enemy_troll" gives "enemy_troll"; null or an
        /// empty name gives "".
        /// </summary>
        internal static string Token(Character c)
        {
            if (c == null || string.IsNullOrEmpty(c.m_name)) return "";
            return c.m_name[0] == '$' ? c.m_name.Substring(1) : c.m_name;
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PlayerDeathPatch
    {
        /// <summary>
        /// Runs before the game's death handling, while the last hit is still readable. OnOwnDeath
        /// comes first so a pending near-death is never logged for this death.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Diary.OnOwnDeath();
            Power.OnDeath();
            HitData hit = HitInfo.LastHit(__instance);
            Character attacker = hit != null ? hit.GetAttacker() : null;
            // Self-inflicted and player kills count as non-creature; then the cause is the hit
            // type, or "Undefined" if no hit is known.
            bool byCreature = attacker != null && attacker != __instance && !(attacker is Player);
            string cause = byCreature ? HitInfo.Token(attacker)
                : (hit != null ? hit.m_hitType.ToString() : "Undefined");
            Diary.Add(Ev.Death, cause, byCreature ? 1 : 0);
            Memory.OnDeath(__instance, cause, byCreature, byCreature && attacker.IsBoss() && Champions.Fast(attacker) == null);
            Nicks.OnDeath(__instance);
            Guide.Died(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CreatureDeathPatch
    {
        /// <summary>
        /// Champions is told of every non-player death; the rest runs only when a player landed the
        /// last hit. Exceptions go to PatchGuard so the game's death handling still runs.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            try
            {
                if (__instance is Player) return;
                Champions.Died(__instance);
                HitData hit = HitInfo.LastHit(__instance);
                if (hit == null) return;
                Player killer = hit.GetAttacker() as Player;
                if (killer == null) return;
                string token = HitInfo.Token(__instance);
                int boss = __instance.IsBoss() ? 1 : 0;
                // A creature for which Champions.Fast is non-null is not logged as a boss kill.
                if (boss == 1 && Champions.Fast(__instance) != null) boss = 0;
                // Game level minus one, clamped at 0, e.g. GetLevel 3 gives 2.
                int level = Mathf.Max(0, __instance.GetLevel() - 1);
                string prefab = Utils.GetPrefabName(__instance.gameObject);
                bool tamed = __instance.IsTamed();
                bool archery = hit.m_skillRaiseAmount <= -1f;

                if (killer == Player.m_localPlayer)
                {
                    // Killed runs first so the creature leaves the watch lists and is never
                    // reported as escaped or fled.
                    Diary.Killed(__instance, token);
                    Diary.Add(Ev.Kill, token, boss);
                    Memory.OnKill(token, level);
                    Power.OnKill(boss, level, prefab, tamed, token);
                    if (!tamed) Errands.OnKill(prefab, token, level, boss == 1, archery);
                    if (!tamed) Nicks.OnKill(Player.m_localPlayer, level);
                }
                else Plugin.SendKill(killer.GetZDOID().UserID, token, boss, level, prefab, tamed, archery);
            }
            catch (Exception e) { PatchGuard.Fail("CreatureDeathPatch", e); }
        }
    }

    /// <summary>Игрок бьёт: удар по другому игроку, лук или магия, раненый зверь.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class OutgoingHitPatch
    {
        /// <summary>
        /// Both the ZDOID and the resolved attacker must be the local player. Hits on players log
        /// Friendly and stop there.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || hit == null || __instance == me) return;
                if (hit.m_attacker != me.GetZDOID() || hit.GetAttacker() != me) return;
                if (__instance is Player)
                {
                    Diary.Add(Ev.Friendly, "", 0);
                    AboutTalk.YouHit((Player)__instance);
                    return;
                }
                Senses.HitFoeAt = Time.time;
                switch (hit.m_skill)
                {
                    case Skills.SkillType.Bows:
                    case Skills.SkillType.Crossbows:
                        Diary.Add(Ev.Bow, "", 0);
                        break;
                    case Skills.SkillType.ElementalMagic:
                    case Skills.SkillType.BloodMagic:
                        Diary.Add(Ev.Magic, "", 0);
                        break;
                }
                // Only untamed animals enter Prey; hostile creatures are not watched from the
                // outgoing side.
                if (__instance.m_faction == Character.Faction.AnimalsVeg && !__instance.IsTamed()) Diary.WoundedAnimal(__instance);
            }
            catch (Exception e) { PatchGuard.Fail("OutgoingHitPatch", e); }
        }

    }

    /// <summary>Игрока задели: падение, кто ударил, почти смерть.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class PlayerHurtPatch
    {
        /// <summary>
        /// Postfix, so health already reflects the damage; a hit that killed the player is skipped
        /// here.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (__instance != Player.m_localPlayer || hit == null || __instance.IsDead()) return;
                if (hit.m_hitType == HitData.HitType.Fall) Diary.Add(Ev.Fall, "", 0);
                Memory.Hurt(hit.GetTotalDamage());
                Character att = hit.GetAttacker();
                bool byCreature = att != null && !(att is Player);
                if (att is Player && att != __instance) AboutTalk.HitYou((Player)att);
                // Animals are left out of Foes, so running from an animal never logs Flee.
                if (byCreature && att.m_faction != Character.Faction.AnimalsVeg) Diary.HurtBy(att);
                if (byCreature) Senses.HurtByFoeAt = Time.time;
                if (byCreature) HuginChores.OnHurt(hit.GetTotalDamage());
                // Under 15% health the near-death check arms; OnLowHealth applies its own 30 s
                // cooldown.
                if (__instance.GetHealthPercentage() < 0.15f)
                {
                    Diary.OnLowHealth(byCreature ? HitInfo.Token(att) : "");
                    Memory.Low(__instance.GetHealth());
                }
            }
            catch (Exception e) { PatchGuard.Fail("PlayerHurtPatch", e); }
        }
    }

    /// <summary>
    /// Helpers shared by the patches for checking that the local player is the actor.
    /// </summary>
    internal static class Mine
    {
        internal static bool Me(Humanoid h)
        {
            return h != null && h == Player.m_localPlayer;
        }

        /// <summary>
        /// Logs the event only when the hit's attacker is the local player.
        /// </summary>
        internal static void WorkHit(HitData hit, Ev type)
        {
            if (hit != null && Player.m_localPlayer != null && hit.GetAttacker() == Player.m_localPlayer)
                Diary.Add(type, "", 0);
        }
    }

    /// <summary>
    /// These four patches log Chop for trees and logs and Mine for both rock types, through
    /// Mine.WorkHit.
    /// </summary>
    [HarmonyPatch(typeof(TreeBase), "Damage")]
    internal static class TreeHitPatch { private static void Prefix(HitData hit) { Mine.WorkHit(hit, Ev.Chop); } }

    [HarmonyPatch(typeof(TreeLog), "Damage")]
    internal static class LogHitPatch { private static void Prefix(HitData hit) { Mine.WorkHit(hit, Ev.Chop); } }

    [HarmonyPatch(typeof(MineRock5), "Damage")]
    internal static class Rock5HitPatch { private static void Prefix(HitData hit) { Mine.WorkHit(hit, Ev.Mine); } }

    [HarmonyPatch(typeof(MineRock), "Damage")]
    internal static class RockHitPatch { private static void Prefix(HitData hit) { Mine.WorkHit(hit, Ev.Mine); } }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class BuildPatch
    {
        private static void Postfix(Player __instance, Piece piece)
        {
            if (__instance != Player.m_localPlayer) return;
            // Pieces with a Plant component count as planting, all others as building.
            Diary.Add(piece != null && piece.GetComponent<Plant>() != null ? Ev.Plant : Ev.Build, "", 0);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftPatch
    {
        private static readonly FieldInfo RecipeF = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");

        /// <summary>
        /// Records the recipe and the current count of its item before crafting so Postfix can
        /// measure how many were made.
        /// </summary>
        private static void Prefix(InventoryGui __instance, Player player, out KeyValuePair<Recipe, int> __state)
        {
            // Default state, so Postfix logs a plain Craft when no recipe could be read.
            __state = new KeyValuePair<Recipe, int>(null, 0);
            if (player != Player.m_localPlayer || RecipeF == null) return;
            Recipe r = RecipeF.GetValue(__instance) as Recipe;
            if (r == null || r.m_item == null) return;
            __state = new KeyValuePair<Recipe, int>(r, player.GetInventory().CountItems(r.m_item.m_itemData.m_shared.m_name, -1, true));
        }

        private static void Postfix(Player player, KeyValuePair<Recipe, int> __state)
        {
            if (player != Player.m_localPlayer) return;
            Recipe r = __state.Key;
            if (r == null) { Diary.Add(Ev.Craft, "", 0); return; }
            ItemDrop.ItemData.SharedData sd = r.m_item.m_itemData.m_shared;
            int made = player.GetInventory().CountItems(sd.m_name, -1, true) - __state.Value;
            // A non-stackable item counts as one made even if the count did not rise.
            if (made <= 0 && sd.m_maxStackSize <= 1) made = 1;
            if (made <= 0) return;
            // и Craft, и по Cook за каждую приготовленную порцию еды
            Diary.Add(Ev.Craft, "", 0);
            if (sd.m_food <= 0f && sd.m_foodStamina <= 0f && sd.m_foodEitr <= 0f) return;
            // Cook entries per portion, e.g. 6 made with m_amount 3 gives 2; at least 1. Non-food
            // items stop after the Craft entry.
            int portions = Mathf.Max(1, made / Mathf.Max(1, r.m_amount));
            for (int i = 0; i < portions; i++) Diary.Add(Ev.Cook, "", 0);
        }
    }

    [HarmonyPatch(typeof(CookingStation), "OnInteract")]
    internal static class CookPatch
    {
        private static readonly MethodInfo HaveDoneM = AccessTools.Method(typeof(CookingStation), "HaveDoneItem");
        private static readonly MethodInfo NextM = AccessTools.Method(typeof(CookingStation), "NextItemStatus");

        /// <summary>
        /// State is true only when a finished item is present and the next item status reads
        /// "Done"; any exception leaves it false.
        /// </summary>
        private static void Prefix(CookingStation __instance, Humanoid user, out bool __state)
        {
            __state = false;
            try
            {
                if (!Mine.Me(user) || HaveDoneM == null || NextM == null) return;
                if (!(bool)HaveDoneM.Invoke(__instance, null)) return;
                __state = NextM.Invoke(__instance, null).ToString() == "Done";
            }
            catch (Exception) { }
        }

        private static void Postfix(bool __result, bool __state)
        {
            // Needs both the interaction to succeed and a finished item to have been present
            // beforehand.
            if (__result && __state) Diary.Add(Ev.Cook, "", 0);
        }
    }

    [HarmonyPatch(typeof(Player), "EatFood")]
    internal static class EatPatch
    {
        private static void Postfix(Player __instance, bool __result)
        {
            if (__result && __instance == Player.m_localPlayer)
                Diary.Add(Ev.Eat, "", 0);
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class PortalPatch
    {
        private static void Postfix(Player player)
        {
            if (player == Player.m_localPlayer)
                Diary.Add(Ev.Portal, "", 0);
        }
    }

    [HarmonyPatch(typeof(Player), "SetSleeping")]
    internal static class SleepPatch
    {
        /// <summary>
        /// Only falling asleep is logged, not waking.
        /// </summary>
        private static void Postfix(Player __instance, bool sleep)
        {
            if (sleep && __instance == Player.m_localPlayer)
                Diary.Add(Ev.Sleep, "", 0);
        }
    }

    [HarmonyPatch(typeof(Pickable), "Interact")]
    internal static class PickPatch
    {
        /// <summary>
        /// State holds the item prefab name ("" if none) only for the local player picking an
        /// unpicked, enabled pickable; null means no event.
        /// </summary>
        private static void Prefix(Pickable __instance, Humanoid character, bool ___m_picked, out string __state)
        {
            __state = Mine.Me(character) && !___m_picked && __instance.GetEnabled != 0
                ? (__instance.m_itemPrefab != null ? __instance.m_itemPrefab.name : "") : null;
        }

        private static void Postfix(string __state)
        {
            if (__state != null) Diary.Add(Ev.Pick, __state, 0);
        }
    }
}
