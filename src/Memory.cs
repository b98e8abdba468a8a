using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// What a raven remembers of its days with you: lands first seen, dungeons, bosses, deaths,
    /// narrow escapes, long voyages, falls, friends met... Each worn raven keeps its own list on
    /// the item ("kind,day,who,extra,n,biome,told;..."); quiet moments later bring them back
    /// (Composer), and ravens gossip about them (Gossip, AboutTalk).
    /// </summary>
    internal static class Memory
    {
        const string Key = "RavenWatch_memory";
        /// <summary>Most memories a raven keeps; the oldest go first.</summary>
        internal static int Keep = 40;
        internal static float SlaughterSeconds = 60f, VoyageMeters = 2000f, FallMeters = 12f;
        internal static int SlaughterKills = 5;

        internal sealed class Mem
        {
            public string Kind = "", Who = "", Extra = "", Biome = "";
            public int Day, N, Told;
            /// <summary>A recent memory is gone after this day (0: kept).</summary>
            public int Until;
        }

        /// <summary>A memory to tell under a phrase tag; with no memory, a tale of numbers.</summary>
        internal sealed class Option
        {
            public Mem M;
            public string Tag;
        }

        static readonly string[] BossAccSrc = Lang.Keys("Ейктюра", "Прадавнього", "Кістянку", "Модера", "Яглута", "Королеву", "Фейдера");
        static readonly string[] BossGenSrc = Lang.Keys("Ейктюра", "Прадавнього", "Кістянки", "Модера", "Яглута", "Королеви", "Фейдера");
        static readonly string[] BossInsSrc = Lang.Keys("Ейктюром", "Прадавнім", "Кістянкою", "Модером", "Яглутом", "Королевою", "Фейдером");
        /// <summary>The bosses of Strike.Bosses in three cases.</summary>
        internal static string[] BossAcc => Lang.ArrP(BossAccSrc);
        internal static string[] BossGen => Lang.ArrP(BossGenSrc);
        internal static string[] BossIns => Lang.ArrP(BossInsSrc);

        /// <summary>The ores and metals whose first find is remembered, by drop prefab.</summary>
        internal static readonly Dictionary<string, string> Metals = new Dictionary<string, string>
        {
            { "CopperOre", Lang.K("мідь") }, { "TinOre", Lang.K("олово") }, { "IronScrap", Lang.K("залізо") },
            { "SilverOre", Lang.K("срібло") }, { "BlackMetalScrap", Lang.K("чорний метал") }, { "FlametalOreNew", Lang.K("полум'яний метал") },
        };

        static readonly Dictionary<string, string> Causes = new Dictionary<string, string>
        {
            { "Fall", Lang.K("падіння") }, { "Drowning", Lang.K("вода") }, { "Burning", Lang.K("вогонь") }, { "Freezing", Lang.K("мороз") },
            { "Poisoned", Lang.K("отрута") }, { "Smoke", Lang.K("дим") }, { "Tree", Lang.K("дерево") }, { "Impact", Lang.K("удар") },
            { "Structural", Lang.K("обвал") }, { "Self", Lang.K("власна рука") }, { "Boat", Lang.K("човен") }, { "Cart", Lang.K("віз") },
            { "Turret", Lang.K("самостріл") }, { "CinderFire", Lang.K("жар") }, { "AshlandsOcean", Lang.K("кипляче море") },
        };

        static float _hurt, _low = float.MaxValue, _hurtSince, _deathAt;
        static readonly List<float> Kills = new List<float>();
        static Vector3 _sailFrom;
        static float _sailed;
        static bool _sailing;
        static readonly HashSet<string> Met = new HashSet<string>();

        internal static int Day() => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

        internal static List<Mem> Load(ItemDrop.ItemData item)
        {
            var list = new List<Mem>();
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out string raw) || string.IsNullOrEmpty(raw)) return list;
            int today = Day();
            foreach (string e in raw.Split(';'))
            {
                string[] f = e.Split(',');
                if (f.Length < 8 || !int.TryParse(f[1], out int day)) continue;
                var m = new Mem { Kind = f[0], Day = day, Who = f[2], Extra = f[3], Biome = f[5] };
                int.TryParse(f[4], out m.N); int.TryParse(f[6], out m.Told); int.TryParse(f[7], out m.Until);
                if (m.Until == 0 || m.Until >= today) list.Add(m);
            }
            return list;
        }

        static string Clean(string s) => string.IsNullOrEmpty(s) ? "" : s.Replace(",", " ").Replace(";", " ");

        static void Save(ItemDrop.ItemData item, List<Mem> list)
        {
            if (list.Count > Keep) list.RemoveRange(0, list.Count - Keep);
            var sb = new StringBuilder();
            foreach (Mem m in list)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(Clean(m.Kind)).Append(',').Append(m.Day).Append(',').Append(Clean(m.Who)).Append(',').Append(Clean(m.Extra)).Append(',')
                  .Append(m.N).Append(',').Append(Clean(m.Biome)).Append(',').Append(m.Told).Append(',').Append(m.Until);
            }
            item.m_customData[Key] = sb.ToString();
        }

        /// <summary>Both worn ravens that are yours remember it. Same kind and who on the same day
        /// becomes one memory: its count grows, its number keeps the largest.</summary>
        static void Add(string kind, string who, string extra, int n, int keepDays = 0, bool count = false)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            int day = Day();
            foreach (bool munin in new[] { false, true })
            {
                ItemDrop.ItemData item = RavenSeat.On(p, munin);
                if (item == null || !Trust.Active(item) || Trust.Stranger(item, p) || Trust.Away(item)) continue;
                List<Mem> list = Load(item);
                Mem same = list.Find(m => m.Kind == kind && m.Who == (who ?? "") && m.Day == day);
                if (same != null) { same.N = count ? same.N + 1 : Mathf.Max(same.N, n); same.Extra = extra ?? same.Extra; }
                else list.Add(new Mem { Kind = kind, Who = who ?? "", Extra = extra ?? "", N = count ? 1 : n, Day = day, Biome = p.GetCurrentBiome().ToString(), Until = keepDays > 0 ? day + keepDays : 0 });
                Save(item, list);
            }
        }

        internal static bool Remembers(ItemDrop.ItemData item, Player p) =>
            item != null && Trust.Active(item) && !Trust.Stranger(item, p) && Load(item).Count > 0;

        /// <summary>What this raven could tell now, the less told and the fresher first; a friend
        /// only when that friend is near; last, a tale of numbers.</summary>
        internal static List<Option> Options(ItemDrop.ItemData item, Player p, string ctx, string near, out List<Mem> olds)
        {
            olds = Load(item);
            var opts = new List<Option>();
            foreach (Mem m in olds)
            {
                if (m.Kind == "today" || m.Kind == "friend" && m.Who != near) continue;
                opts.Add(new Option { M = m, Tag = "mem_" + (m.Kind == "recent" ? m.Extra : m.Kind) });
            }
            var rnd = new System.Random();
            var key = new Dictionary<Option, double>();
            foreach (Option o in opts) key[o] = o.M.Told * 2 + (Day() - o.M.Day) * 0.1 + rnd.NextDouble();
            opts.Sort((a, b) => key[a].CompareTo(key[b]));
            opts.Add(new Option { Tag = "mem_" + ctx });
            return opts;
        }

        internal static void MarkTold(ItemDrop.ItemData item, List<Mem> olds, Mem m)
        {
            if (item == null || m == null || !olds.Contains(m)) return;
            m.Told++;
            Save(item, olds);
        }

        internal static void Forget(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null) item.m_customData.Remove(Key);
        }

        /// <summary>Forgets what happened in (or of) a biome; returns how many memories went.</summary>
        internal static int Forget(ItemDrop.ItemData item, string biome)
        {
            List<Mem> list = Load(item);
            int n = list.RemoveAll(m => m.Biome == biome && (m.Kind == "biome" || m.Kind == "dungeon") || m.Who == biome);
            if (n > 0) Save(item, list);
            return n;
        }

        /// <summary>"сьогодні", "вчора", "3 дні тому", "2 тижні тому".</summary>
        internal static string When(int day)
        {
            int d = Mathf.Max(0, Day() - day);
            return d == 0 ? Lang.T("сьогодні") : d == 1 ? Lang.T("вчора")
                : d < 14 ? Lang.F("{0} тому", Lang.N(d, "день|дні|днів")) : Lang.F("{0} тому", Lang.N(d / 7, "тиждень|тижні|тижнів"));
        }

        /// <summary>What killed you when it was no creature, by the hit type.</summary>
        internal static string Cause(string hitType) => Lang.T(Causes.TryGetValue(hitType ?? "", out string c) ? c : Lang.K("щось незрозуміле"));

        internal static string Plural(int n, string one, string few, string many) => Lang.P(n, Lang.S(one, few, many));

        internal static void OnBiome(Player p, string biome) => Add("biome", biome, "", 0);
        internal static void OnDungeon(Player p) => Add("dungeon", p.GetCurrentBiome().ToString(), "", 0);
        internal static void OnNearDeath(Player p, string by) { Add("near", by, "", Mathf.RoundToInt(Mathf.Min(_low, p.GetHealth()))); _low = float.MaxValue; }
        internal static void Recent(Player p, string what, string who, int n, int days) => Add("recent", who, what, n, Mathf.Max(1, days));
        internal static void OnFight(Player p, int score, int stars) => Add("recent", "", "star", stars, 3);
        internal static void OnTame(string token) => Add("tame", token, "", 0);
        internal static void OnHome(Player p) => Add("home", p != null ? p.GetCurrentBiome().ToString() : "", "", 0);
        internal static void OnMetal(Player p, string drop) { if (Metals.TryGetValue(drop, out string w)) Add("metal", w, "", 0); }
        internal static void OnFall(float meters) { if (meters >= FallMeters) Add("fall", "", "", Mathf.RoundToInt(meters)); }
        internal static void OnTomb() { if (_deathAt > 0f) Add("tomb", "", "", Mathf.Max(1, Mathf.RoundToInt((Time.time - _deathAt) / 60f))); _deathAt = 0f; }

        /// <summary>A boss fell near you: who else was there is remembered too.</summary>
        internal static void OnBoss(Player p, string prefab)
        {
            var with = new List<string>();
            foreach (Player q in Player.GetAllPlayers())
                if (q != null && q != p && Vector3.Distance(q.transform.position, p.transform.position) < 40f) with.Add(q.GetPlayerName());
            Add("boss", prefab, string.Join(" ", with.ToArray()), 0, 0, true);
        }

        /// <summary>Your death (or another's near you): the killer or the cause, and how many today.</summary>
        internal static void OnDeath(Player dead, string by, bool byCreature, bool byBoss)
        {
            if (dead != Player.m_localPlayer) { Add("fdeath", dead != null ? dead.GetPlayerName() : "", byCreature ? "c" : "x", 0); return; }
            _deathAt = Time.time;
            Add("death", by, byCreature ? "c" : "x", 0, 0, true);
            Add("today", "", "", 0, 1, true);
            if (byCreature) Add("grudge", by, byBoss ? "boss" : "", 0, 0, true);
            foreach (Mem m in Load(Trust.Worn(false) ?? Trust.Worn(true)))
                if (m.Kind == "today" && m.Day == Day() && m.N >= 3) { Add("badday", "", "", m.N); break; }
        }

        /// <summary>Kills close together make a slaughter.</summary>
        internal static void OnKill(string token, int stars)
        {
            Kills.Add(Time.time);
            Kills.RemoveAll(t => Time.time - t > SlaughterSeconds);
            if (Kills.Count >= SlaughterKills) Add("slaughter", "", "", Kills.Count);
        }

        /// <summary>A hard hit of a fight adds up; health that fell low is kept for the near-death.</summary>
        internal static void Hurt(float damage)
        {
            if (Time.time - _hurtSince > 30f) { _hurt = 0f; _hurtSince = Time.time; }
            _hurt += damage;
            if (_hurt >= 100f) { Add("recent", "", "hard", Mathf.RoundToInt(_hurt), 2); _hurt = 0f; }
        }

        internal static void Low(float health) { _low = Mathf.Min(_low, health); }

        /// <summary>With the diary's samples: voyages at sea and friends met.</summary>
        internal static void Sample(Player p)
        {
            if (p == null) return;
            bool sailing = p.GetControlledShip() != null || Ship.GetLocalShip() != null;
            if (sailing && !_sailing) { _sailFrom = p.transform.position; _sailed = 0f; }
            if (sailing) { _sailed += Vector3.Distance(_sailFrom, p.transform.position); _sailFrom = p.transform.position; }
            if (!sailing && _sailing && _sailed >= VoyageMeters) Add("voyage", "", "", Mathf.RoundToInt(_sailed));
            _sailing = sailing;
            foreach (Player q in Player.GetAllPlayers())
                if (q != null && q != p && Vector3.Distance(q.transform.position, p.transform.position) < 15f && Met.Add(q.GetPlayerName()))
                {
                    bool known = false;
                    foreach (Mem m in Load(Trust.Worn(false) ?? Trust.Worn(true))) if (m.Kind == "friend" && m.Who == q.GetPlayerName()) known = true;
                    if (!known) Add("friend", q.GetPlayerName(), "", 0);
                }
        }
    }
}
