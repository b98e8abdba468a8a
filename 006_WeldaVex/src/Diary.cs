using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // The hunt diary. The game is event-driven, so most of it hooks gameplay events with Harmony; the handful
    // that aren't events (distance walked, biome change) are polled from a light sampler. Everything goes into
    // one ring buffer that the talk and the summary both read from -- the diary is the single source of truth,
    // so reporting and reacting never disagree.
    internal static class Diary
    {
        /// <summary>
        /// Hard cap on the ring, applied after the age cut in Prune; at one entry per sample it is
        /// reached only by a busy keep window.
        /// </summary>
        const int MaxEntries = 4000;
        /// <summary>
        /// Cap per watch list; when full, the oldest watched character is dropped to make room, so
        /// a new hit is never ignored.
        /// </summary>
        const int MaxTracked = 32;

        static readonly List<Entry> Entries = new List<Entry>();
        internal const string LandsKey = "RavenWatch_lands"; // per-character: visited biomes, pipe-separated
        const string PlacesKey = "RavenWatch_places";   // migrated to a biome-only list on first Load
        const float AfkAfterSeconds = 60f;

        static Vector3 _lastPos;
        static Quaternion _lastLook;
        static bool _havePos;
        internal static float LastActive;
        static Heightmap.Biome _lastBiome;
        static bool _wasInterior;
        static int _lastLevel = -1;
        // Drawn at the moment of the hit, so a line that lands later still knows what it was about.
        static string _nearDeathBy;
        /// <summary>
        /// Starts far in the past so the first low-health hit after launch is never inside the
        /// thirty-second cooldown.
        /// </summary>
        static float _nearDeathAt = -999f;
        static bool _nearDeathPending;
        static bool _freezing, _poison, _burning;
        static string _raid;

        static bool FirstTimeIn(Player p, Heightmap.Biome biome)
        {
            if (p == null || p.m_customData == null)
            {
                return false;
            }
            string lands;
            // A character with no lands entry yet builds one here, from the old places list if
            // there is one, else from an empty "|".
            if (!p.m_customData.TryGetValue(LandsKey, out lands))
            {
                // Migrate once: the old list mixed biomes (biome:) with other places. Only the biomes
                // are worth remembering.
                lands = "|";
                string old;
                if (p.m_customData.TryGetValue(PlacesKey, out old) && old != null)
                {
                    foreach (string part in old.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (part.StartsWith("biome:", StringComparison.Ordinal))
                        {
                            // Strips the six-character "biome:" prefix, so "biome:Swamp" becomes
                            // "Swamp|" in the new list.
                            lands += part.Substring(6) + "|";
                        }
                    }
                }
            }
            string name = biome.ToString();
            // Both delimiters are matched so one biome name that is a substring of another cannot
            // read as already visited.
            bool fresh = !lands.Contains("|" + name + "|");
            if (fresh)
            {
                lands += name + "|";
            }
            // Written back even when nothing changed, so the migrated list replaces the missing
            // key on the first call.
            p.m_customData[LandsKey] = lands;
            // Meadows is where every character starts; ocean is not somewhere anyone is going. Everything else is.
            return fresh && biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.Ocean;
        }

        // Something the player did outside the diary's own events still counts as being there.
        internal static void MarkActive()
        {
            LastActive = Time.time;
        }

        // A new save on the same install is a new player. The diary is static, so without this the first walk
        // could still see a kill or a "new land" recorded by a character that no longer exists.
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

        // Forget the story of the player who just died, but keep the daemon: whoever respawns is the same Hugin.
        internal static void ClearEvents()
        {
            Entries.Clear();
            Prey.Clear();
            Foes.Clear();
            _nearDeathPending = false;
        }

        internal static void Add(Ev type, string arg, int value)
        {
            Entry e;
            // Entry is a struct filled field by field; Time is what Prune and Summarize both cut
            // on.
            e.Time = Time.time;
            e.Type = type;
            e.Arg = arg ?? "";
            e.Value = value;
            Entries.Add(e);
            if (IsAction(type))
            {
                LastActive = Time.time; // you doing something counts as you being there
            }
            // Listeners are told before Prune, so an entry is always seen by them even if the cap
            // drops it straight after.
            RavenTalk.OnEvent(type, e.Arg, e.Value);
            Nicks.OnEvent(type, e.Value);
            SitEvents.FromDiary(type);
            Errands.OnEvent(type, e.Arg, e.Value);
            // Pruning on every Add keeps the list bounded without a separate timer.
            Prune();
        }

        // What it takes to not be alone. Sampled states and the AFK event do not count: if standing idle
        // kept resetting it, idle would read as activity and never end.
        static bool IsAction(Ev t)
        {
            switch (t)
            {
                case Ev.Swim: case Ev.Travel: case Ev.Biome: case Ev.Dungeon: case Ev.Night:
                case Ev.Hungry: case Ev.Level: case Ev.Afk: case Ev.Cozy: case Ev.Escaped:
                case Ev.Flee: case Ev.Freezing: case Ev.Poison: case Ev.Burning: case Ev.Sail:
                case Ev.Encumbered: case Ev.Raid:
                    return false;
            }
            return true;
        }

        static void Prune()
        {
            // Keep at least two minutes, whatever the keep setting says.
            float cut = Time.time - Math.Max(KeepSeconds, 120f);
            int start = 0;
            // Entries are appended in time order, so the first one inside the cut ends the scan.
            while (start < Entries.Count && Entries[start].Time < cut)
            {
                start++;
            }
            // Example: 4100 entries all inside the cut gives start = 100, dropping the oldest 100
            // and leaving exactly 4000.
            if (Entries.Count - start > MaxEntries)
            {
                start = Entries.Count - MaxEntries;
            }
            if (start > 0)
            {
                Entries.RemoveRange(0, start);
            }
        }

        // ---- watched: what you have hurt, and what has hurt you, so escapes and flights can be told ----

        sealed class Watch
        {
            public Character Who;
            public string Token;
            public float Since;
            public float LastHit;
        }

        static readonly List<Watch> Prey = new List<Watch>();
        static readonly List<Watch> Foes = new List<Watch>();

        internal static float WindowSeconds = 600f;  // the summary reaches back this far
        internal static float KeepSeconds = 1260f;   // and how long an event stays in the ring

        internal static void WoundedAnimal(Character c)
        {
            if (c == null)
            {
                return;
            }
            // One watch per character: a repeat hit only refreshes LastHit and keeps Since.
            for (int i = 0; i < Prey.Count; i++)
            {
                if (Prey[i].Who == c)
                {
                    Prey[i].LastHit = Time.time;
                    return;
                }
            }
            if (Prey.Count >= MaxTracked)
            {
                Prey.RemoveAt(0);
            }
            Watch w = new Watch();
            w.Who = c;
            w.Token = HitInfo.Token(c);
            w.Since = Time.time;
            w.LastHit = Time.time;
            Prey.Add(w);
        }

        internal static void HurtBy(Character c)
        {
            if (c == null)
            {
                return;
            }
            for (int i = 0; i < Foes.Count; i++)
            {
                if (Foes[i].Who == c)
                {
                    Foes[i].LastHit = Time.time;
                    return;
                }
            }
            if (Foes.Count >= MaxTracked)
            {
                Foes.RemoveAt(0);
            }
            Watch w = new Watch();
            w.Who = c;
            w.Token = HitInfo.Token(c);
            w.Since = Time.time;
            w.LastHit = Time.time;
            Foes.Add(w);
        }

        /// <summary>
        /// A live reference is the stronger match; the name token is used only when the character
        /// reference is gone.
        /// </summary>
        static bool SameFoe(Watch w, Character c, string token)
        {
            if (c != null)
            {
                return w.Who == c;
            }
            return w.Token == token;
        }

        /// <summary>
        /// Called before the Kill entry so CheckWatched never reports a dead animal as having
        /// escaped.
        /// </summary>
        internal static void Killed(Character c, string token)
        {
            for (int i = Prey.Count - 1; i >= 0; i--)
            {
                if (SameFoe(Prey[i], c, token))
                {
                    Prey.RemoveAt(i);
                    // With only a token, several watched creatures of the same kind would match;
                    // only the most recent one is removed.
                    if (c == null)
                    {
                        break;
                    }
                }
            }
            for (int i = Foes.Count - 1; i >= 0; i--)
            {
                if (SameFoe(Foes[i], c, token))
                {
                    Foes.RemoveAt(i);
                    if (c == null)
                    {
                        break;
                    }
                }
            }
        }

        static void CheckWatched(Vector3 pos)
        {
            for (int i = Prey.Count - 1; i >= 0; i--)
            {
                Watch w = Prey[i];
                float idle = Time.time - w.LastHit;
                // A destroyed character is given three seconds in case its kill is still arriving
                // by token before it is dropped.
                if (w.Who == null)
                {
                    if (idle > 3f)
                    {
                        Prey.RemoveAt(i);
                    }
                }
                else if (w.Who.IsDead())
                {
                    Prey.RemoveAt(i); // the kill came through another player's client and OnDeath never fired here
                }
                else if (idle > 15f)   // hit but not enough to kill it: if it got away, say so
                {
                    // Twenty-five metres away after fifteen quiet seconds is an escape; closer,
                    // the animal is just forgotten.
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
                float idle = Time.time - w.LastHit;
                // Foes are dropped after forty seconds without a hit, so running from something
                // that stopped chasing is not a flight.
                if (w.Who == null || w.Who.IsDead() || idle > 40f)
                {
                    Foes.RemoveAt(i);
                }
                else if (Vector3.Distance(pos, w.Who.transform.position) > 45f)
                {
                    Add(Ev.Flee, w.Token, 0);
                    Memory.Recent(Player.m_localPlayer, "fled", w.Token, 0, 2);
                    Foes.RemoveAt(i);
                }
            }
        }

        // ---- sampled: what events cannot see ----

        internal static void Sample(Player p)
        {
            if (p == null || p.IsDead())
            {
                _havePos = false;
                return;
            }
            Vector3 pos = p.transform.position;
            Quaternion look = p.GetLookYaw();
            if (_havePos)
            {
                float step = Vector3.Distance(pos, _lastPos);
                // Turning the view or being in build mode counts as present even without moving.
                if (step > 0.5f || Quaternion.Angle(look, _lastLook) >= 2f || p.InPlaceMode())
                {
                    LastActive = Time.time;
                }
                // Teleports and respawns jump far; counting those as walked would fill the event ringbuffer up.
                // A step that is neither walked nor turned is standing still: a minute of that is being away.
                if (step < 100f)
                {
                    if (step > 0.5f)
                    {
                        Add(Ev.Travel, "", Mathf.RoundToInt(step));
                    }
                    else if (Time.time - LastActive >= AfkAfterSeconds && !p.IsSleeping())
                    {
                        // Sleeping is standing still, but a bed is its own bedtime moment, with its own line
                        Add(Ev.Afk, "", 0);
                    }
                }
            }
            _lastPos = pos;
            _lastLook = look;
            _havePos = true;

            // Swim / Sail / Encumbered / Biome are Senses reads when Senses is ready;
            // without Senses, fall back to the game's own queries.
            bool o = Senses.Ready;
            // One read per state per sample: each Swim, Sail or Encumbered entry is a tick of time
            // spent that way, not a transition.
            if (o ? Senses.Swimming : p.IsSwimming())
            {
                Add(Ev.Swim, "", 0);
            }
            // The game sets the controlled ship while you stand at the helm and clears it the moment you leave
            if (o ? Senses.AtHelm : p.GetControlledShip() != null)
            {
                Add(Ev.Sail, "", 0);
            }
            if (o ? Senses.Encumbered : p.IsEncumbered())
            {
                Add(Ev.Encumbered, "", 0);
            }
            SampleLife(p);
            SampleBody(p);

            Heightmap.Biome biome = o ? Senses.Biome : p.GetCurrentBiome();
            // None is skipped so a failed biome read does not make the next real biome look like
            // an arrival.
            if (biome != _lastBiome && biome != Heightmap.Biome.None)
            {
                // Logging in sets the first biome and may not be a move; only a step that happens after you
                // have already been somewhere else is arriving, and only the first arrival counts as new.
                if (_lastBiome == Heightmap.Biome.None)
                {
                    FirstTimeIn(p, biome);
                }
                else
                {
                    if (FirstTimeIn(p, biome))
                    {
                        Add(Ev.Biome, biome.ToString(), 0);
                    }
                    else
                    {
                        RavenTalk.OnEvent(Ev.Biome, biome.ToString(), 0); // already visited, not new land
                    }
                    Memory.OnBiome(p, biome.ToString());
                }
                _lastBiome = biome;
            }

            bool inside = o ? Senses.Underground : p.InInterior();
            // Only the step from outside to inside is logged, once per entry into a dungeon.
            if (inside && !_wasInterior)
            {
                Add(Ev.Dungeon, "", 0);
                Memory.OnDungeon(p);
                Power.OnPlace(p, "dungeon:" + Power.Spot(p.transform.position), Lang.T("нове підземелля"));
            }
            _wasInterior = inside;

            // Shelter counts for this one. The gate is the same Senses state the voice is told about,
            // so nothing contradicts.
            if (o ? Senses.Night && !Senses.Indoors && !Senses.Sleeping
                  : EnvMan.IsNight() && !p.InShelter() && !p.IsSleeping())
            {
                if (!inside) // standing under the sky; dark *in* a cave is its own moment, not this one
                {
                    Add(Ev.Night, "", 0);
                }
            }
            if (p.GetFoods().Count == 0)
            {
                Add(Ev.Hungry, "", 0);
            }

            int lvl = PovLevel();
            if (lvl > 0)
            {
                // A first reading only sets the baseline, so loading a character at level 5 does
                // not announce a level-up.
                if (_lastLevel > 0 && lvl > _lastLevel)
                {
                    Add(Ev.Level, "", lvl);
                }
                _lastLevel = lvl;
                Power.OnPovLevel(p, lvl);
            }

            // Near-death is armed by the hit and confirmed here, eight seconds later, so a hit you did not
            // survive is told as a death and not as a close call.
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
        /// Last seen durability per equipped item, keyed by item instance.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData, float> Wear = new Dictionary<ItemDrop.ItemData, float>();
        static readonly List<ItemDrop.ItemData> WearGone = new List<ItemDrop.ItemData>();

        static void SampleBody(Player p)
        {
            SEMan se = p.GetSEMan();
            // Freezing / Poison / Burning: once on, silent until off and on again.
            if (se != null)
            {
                bool fz = se.HaveStatusEffect(SEMan.s_statusEffectFreezing);
                bool ps = se.HaveStatusEffect(SEMan.s_statusEffectPoison);
                bool bn = se.HaveStatusEffect(SEMan.s_statusEffectBurning);
                if (fz && !_freezing) { Add(Ev.Freezing, "", 0); }
                if (ps && !_poison) { Add(Ev.Poison, "", 0); }
                if (bn && !_burning) { Add(Ev.Burning, "", 0); }
                _freezing = fz;
                _poison = ps;
                _burning = bn;
            }

            // Broke: an equipped item that had wear left last time you looked, and now has none.
            // Items that are no longer equipped are forgotten.
            WearGone.Clear();
            // Copied first because keys cannot be removed from a dictionary while enumerating it.
            foreach (ItemDrop.ItemData stale in Wear.Keys)
            {
                WearGone.Add(stale);
            }
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems())
            {
                if (it == null || it.m_shared == null || !it.m_shared.m_useDurability
                    || it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
                {
                    continue; // a torch burns down by design; that is not gear breaking
                }
                float was;
                // Needs a previous reading above zero: an item that was already broken when first
                // seen is not reported.
                if (Wear.TryGetValue(it, out was) && was > 0f && it.m_durability <= 0f)
                {
                    Add(Ev.Broke, Lang.Game(it.m_shared.m_name), 0);
                }
                Wear[it] = it.m_durability;
                WearGone.Remove(it);
            }
            foreach (ItemDrop.ItemData it in WearGone)
            {
                Wear.Remove(it);
            }
        }

        // ---- what happens to you that no event covers: cozy nights, raids, rides, the cart ----

        static readonly FieldInfo VagonsField = AccessTools.Field(typeof(Vagon), "m_instances");

        static void SampleLife(Player p)
        {
            RandomEvent raid = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
            string rn = raid != null ? raid.m_name : null;
            // Only the change to a new raid name is logged; the same raid running on is silent.
            if (rn != null && rn != _raid)
            {
                Add(Ev.Raid, rn, 0);
            }
            _raid = rn;

            if (p.IsRiding())
            {
                Sadle sadle = p.GetDoodadController() as Sadle;
                Character mount = sadle != null ? sadle.GetCharacter() : null;
                if (mount != null)
                {
                    Add(Ev.Ride, HitInfo.Token(mount), 0);
                }
            }

            // The cart list is read through reflection each sample; a null field or list just
            // skips the cart check.
            List<Vagon> carts = VagonsField != null ? VagonsField.GetValue(null) as List<Vagon> : null;
            if (carts != null)
            {
                foreach (Vagon v in carts)
                {
                    if (v != null && v.IsAttached(p))
                    {
                        Add(Ev.Cart, "", 0);
                        break;
                    }
                }
            }

            // A cozy moment needs no raid, open sky above a shelter, and comfort of at least 5.
            if (rn == null && !p.InInterior() && p.InShelter() && RawComfort.Of(p) >= 5)
            {
                Add(Ev.Cozy, "", 0);
            }
        }

        internal static void OnLowHealth(string attackerToken)
        {
            // Example: a second low-health hit twenty seconds after the first is ignored and keeps
            // the first attacker.
            if (Time.time - _nearDeathAt < 30f) // one close call per half minute
            {
                return;
            }
            _nearDeathAt = Time.time;
            _nearDeathBy = attackerToken;
            _nearDeathPending = true; // resolved in Sample, once it is clear you survived
        }

        internal static void OnOwnDeath()
        {
            _nearDeathPending = false; // you died; the thing you were afraid of arrived first
            Foes.Clear();
        }

        // PassiveTree is not on the compile path, so its declaration is read once at runtime. Resolving is
        // the slow part; Current and Level themselves are cheap.
        static PropertyInfo _povCurrent;
        static FieldInfo _povLevel;
        static bool _povLooked;

        static int PovLevel()
        {
            try
            {
                // Looked up only once; if the type is absent, every later call returns 0 without
                // searching again.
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
                if (_povCurrent == null || _povLevel == null)
                {
                    return 0;
                }
                object cur = _povCurrent.GetValue(null, null);
                // Any reflection failure reads as level 0, which Sample treats as no level known.
                return cur != null ? (int)_povLevel.GetValue(cur) : 0;
            }
            catch
            {
                return 0;
            }
        }

        // What happened, by type, within the window: counts and last-seen time.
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
            public int Meters;
            public int Level;
            public string Escaped = "";
            public string Fled = "";
            public int Ticks;
            public string NewBiome = "";
            public string Trader = "";
            public string Mount = "";
            public string Tamed = "";
            public string Broke = "";

            public int N(Ev e)
            {
                int c;
                return Count.TryGetValue(e, out c) ? c : 0;
            }

            public float Age(Ev e)
            {
                float t;
                // 9999 stands for never seen in the window, so age checks read it as long ago.
                return Last.TryGetValue(e, out t) ? Time.time - t : 9999f;
            }
        }

        internal static Summary Summarize()
        {
            return Summarize(WindowSeconds);
        }

        internal static Summary Summarize(float windowSeconds)
        {
            Summary s = new Summary();
            float cut = Time.time - windowSeconds;
            Dictionary<string, int> kills = new Dictionary<string, int>();
            for (int i = 0; i < Entries.Count; i++)
            {
                Entry e = Entries[i];
                if (e.Time < cut)
                {
                    continue;
                }
                int n;
                s.Count.TryGetValue(e.Type, out n);
                s.Count[e.Type] = n + 1;
                s.Last[e.Type] = e.Time;
                switch (e.Type)
                {
                    case Ev.Death:
                        // Death value 1 means a creature killed you; its token goes to LastKiller
                        // and the cause reads "creature".
                        s.LastDeathCause = e.Value == 1 ? "creature" : e.Arg;
                        s.LastKiller = e.Value == 1 ? e.Arg : "";
                        break;
                    case Ev.Kill:
                        if (e.Value == 1)
                        {
                            s.Boss = e.Arg;
                            s.BossAt = e.Time;
                        }
                        s.LastKill = e.Arg;
                        int k;
                        kills.TryGetValue(e.Arg, out k);
                        kills[e.Arg] = k + 1;
                        break;
                    case Ev.NearDeath:
                        s.NearDeathBy = e.Arg;
                        break;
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
                    case Ev.Tame:
                        s.Tamed = e.Arg;
                        break;
                    case Ev.Broke:
                        s.Broke = e.Arg;
                        break;
                }
            }
            int best = 0;
            foreach (KeyValuePair<string, int> kv in kills)
            {
                // On a tie the latest kill is what you just did, and that is what should be talked about
                if (kv.Value > best || (kv.Value == best && kv.Key == s.LastKill))
                {
                    best = kv.Value;
                    s.TopKill = kv.Key;
                }
            }
            return s;
        }
    }
}
