/*
 * Golden runes raise per-item levels of raven gifts, and raven memories are shared as short gossip
 * facts between players. GiftUp keeps each gift's level, from 0 to 3, in the raven item's custom
 * data. It turns that level into power, cost and cooldown multipliers, and checks and performs
 * each one-step investment. Gossip builds a compact summary of recent deaths, bosses, days and
 * kills, and writes it to the player's network object at most every 30 seconds. Fill later parses
 * such a summary into prefixed phrase variables.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    internal static class GiftUp
    {
        /// <summary>
        /// The entry under this key holds comma-separated "id:level" pairs, for example
        /// "light:2,dome:1".
        /// </summary>
        internal const string Key = "RavenWatch_gold";
        internal const int MaxPerRaven = 5;
        internal const int MaxLevel = 3;
        /// <summary>
        /// Each of these tables has four entries indexed by level 0..3, and the effects add up by
        /// level. Level 1 gives +25% power, level 2 also cuts cost and cooldown to 0.8, and level 3
        /// keeps both and adds the facet.
        /// </summary>
        internal static float[] PowerByLevel = { 1f, 1.25f, 1.25f, 1.25f };
        internal static float[] CostByLevel = { 1f, 1f, 0.8f, 0.8f };
        internal static float[] CooldownByLevel = { 1f, 1f, 0.8f, 0.8f };
        /// <summary>
        /// CanInvest refuses any id not in this set, even when the ability exists.
        /// </summary>
        internal static readonly HashSet<string> Upgradable = new HashSet<string>
        {
            "scout", "light", "leap", "shadow", "dome", "hstrike", "hdecoy", "hflight",
            "lightstep", "lastchance", "mstrike", "anger", "bloodfury", "scream", "fury", "wings", "heal", "ward", "mberserk"
        };
        // Грань дару на рівні III — щоб було видно з опису, чого варте золото
        internal static readonly Dictionary<string, string> Facets = new Dictionary<string, string>
        {
            { "scout", Lang.K("позначає ще скрині, а ворогів із зірками — з їхніми зірками") },
            { "light", Lang.K("нежить поруч тікає від світла") },
            { "leap", Lang.K("затисни стрибок у падінні — і ширяєш") },
            { "shadow", Lang.K("удар із тіні ще вдвічі сильніший") },
            { "dome", Lang.K("під куполом лікує тебе: 2% здоров'я за секунду") },
            { "hstrike", Lang.K("засліплення вдвічі довше, і удар його не знімає") },
            { "hdecoy", Lang.K("обдурений б'є сусідніх ворогів") },
            { "hflight", Lang.K("на 15% швидше й швидший розгін") },
            { "lightstep", Lang.K("ще й біг витрачає на 15% менше витривалості") },
            { "lastchance", Lang.K("лишає не 1, а 25% здоров'я") },
            { "mstrike", Lang.K("кровотеча вдвічі сильніша") },
            { "anger", Lang.K("злість триває вдвічі довше") },
            { "bloodfury", Lang.K("кожен твій удар у люті лікує на 2% здоров'я") },
            { "scream", Lang.K("ще й відкидає ворогів") },
            { "fury", Lang.K("ще й біжиш на 15% швидше") },
            { "wings", Lang.K("ще й пливеш на 30% швидше") },
            { "heal", Lang.K("лікує й гравців поруч (до 10 м)") },
            { "ward", Lang.K("стріли й закляття, що влучили в заслону, б'ють у стрільця") },
            { "mberserk", Lang.K("без втоми після звіра") }
        };

        /// <summary>
        /// Returns a fresh dictionary, so callers may change it. On a null item, missing data or an
        /// empty string it returns an empty one.
        /// </summary>
        internal static Dictionary<string, int> Of(ItemDrop.ItemData item)
        {
            var d = new Dictionary<string, int>();
            string raw;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out raw) || string.IsNullOrEmpty(raw)) return d;
            foreach (string part in raw.Split(','))
            {
                int i = part.IndexOf(':');
                // Skips pieces with no colon (i = -1) or an empty id (i = 0).
                if (i <= 0) continue;
                // A stored 5 clamps to 3. Zero or unparsable levels fall to 0 and are dropped, and
                // a duplicate id keeps its last value. For example, "light:5,dome:0,:2" gives
                // {light:3}.
                int lv = Mathf.Clamp(Errands.I(part.Substring(i + 1), 0), 0, MaxLevel);
                if (lv > 0) d[part.Substring(0, i)] = lv;
            }
            return d;
        }

        /// <summary>
        /// Writes the pairs back in the dictionary's order, and removes the key entirely when no
        /// pairs remain. It expects a non-null item whose customData exists.
        /// </summary>
        static void Save(ItemDrop.ItemData item, Dictionary<string, int> d)
        {
            var sb = new StringBuilder();
            foreach (var kv in d)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(kv.Key).Append(':').Append(kv.Value);
            }
            if (sb.Length == 0) item.m_customData.Remove(Key);
            else item.m_customData[Key] = sb.ToString();
        }

        /// <summary>
        /// This sum is what MaxPerRaven limits. For example, 3 runes in one gift and 2 in another
        /// already fill a raven.
        /// </summary>
        internal static int Used(ItemDrop.ItemData item)
        {
            int sum = 0;
            foreach (var kv in Of(item)) sum += kv.Value;
            return sum;
        }

        /// <summary>
        /// Maps the raw stored string to its parsed levels. Once Invest rewrites the item's data,
        /// the string differs and is parsed again, so entries never need updating.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, int>> Parsed = new Dictionary<string, Dictionary<string, int>>();

        internal static int LevelIn(ItemDrop.ItemData item, string id)
        {
            string raw;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(Key, out raw) || string.IsNullOrEmpty(raw)) return 0;
            Dictionary<string, int> m;
            if (!Parsed.TryGetValue(raw, out m))
            {
                // Bounds memory by dropping the whole cache once it passes 64 strings. The cached
                // dictionaries are shared, so LevelIn callers only read them.
                if (Parsed.Count > 64) Parsed.Clear();
                m = Of(item);
                Parsed[raw] = m;
            }
            int lv;
            return m.TryGetValue(id, out lv) ? lv : 0;
        }

        /// <summary>
        /// Looks up the gift on whichever raven owns the ability, using a.Munin to choose the worn
        /// item. An unknown id gives level 0.
        /// </summary>
        internal static int Level(string id)
        {
            var a = RavenAbilities.Find(id);
            if (a == null) return 0;
            return LevelIn(Trust.Worn(a.Munin), id);
        }

        /// <summary>
        /// The clamp keeps the index inside the four-entry tables, even though parsed levels are
        /// already 0..3.
        /// </summary>
        internal static float Power(string id) { return PowerByLevel[Mathf.Clamp(Level(id), 0, MaxLevel)]; }

        internal static float PowerOf(ItemDrop.ItemData item, string id) { return PowerByLevel[Mathf.Clamp(LevelIn(item, id), 0, MaxLevel)]; }
        internal static float CostMul(string id) { return CostByLevel[Mathf.Clamp(Level(id), 0, MaxLevel)]; }
        internal static float CooldownMul(string id) { return CooldownByLevel[Mathf.Clamp(Level(id), 0, MaxLevel)]; }

        /// <summary>
        /// Returns null when the investment is allowed, otherwise a localized reason. The first
        /// failing check wins, so a missing player or no gold is reported before any item or gift
        /// check.
        /// </summary>
        internal static string CanInvest(Player p, bool munin, string id)
        {
            if (p == null) return Lang.T("Нема гравця.");
            if (RuneBook.Of(p).Gold <= 0) return Lang.T("Золотої руни нема.");
            var item = Trust.Worn(munin);
            if (item == null) return Lang.F("{0} не на плечі.", Plugin.RavenName(munin));
            if (Trust.Stranger(item, p)) return Lang.F("{0} не твій.", Plugin.RavenName(munin));
            var tip = Shoulder.NotOnShoulder(p, munin);
            if (tip != null) return tip;
            var a = RavenAbilities.Find(id);
            if (a == null || a.Munin != munin || !Upgradable.Contains(id)) return Lang.T("Цей дар не покращується рунами.");
            if (!RavenAbilities.Unlocked(a)) return Lang.T("Цей дар ще не відкритий.");
            // Together with the next check, this ensures that after Invest adds one level the gift
            // is at most 3 and the raven's total is at most 5.
            if (LevelIn(item, id) >= MaxLevel) return Lang.T("Дар уже на найвищому рівні.");
            if (Used(item) >= MaxPerRaven) return Lang.F("У {0} уже {1} золотих рун — більше не вміщає.", munin ? Lang.T("Муніна") : Lang.T("Хугіна"), MaxPerRaven);
            return null;
        }

        // null — вкладено; інакше — причина
        internal static string Invest(Player p, bool munin, string id)
        {
            var why = CanInvest(p, munin, id);
            if (why != null) return why;
            // The same worn item CanInvest just checked. Invest edits a fresh copy from Of, so the
            // cached dictionaries are never changed.
            var item = Trust.Worn(munin);
            var d = Of(item);
            int lv;
            d.TryGetValue(id, out lv);
            d[id] = lv + 1;
            // Storing the level comes before spending gold and making the backup, so Backup.Save
            // sees the item with its new level.
            Save(item, d);
            RuneBook.SpendGold(p);
            Backup.Save(p, item);
            Errands.Log("golden rune into " + id + " of " + (munin ? "Munin" : "Hugin") + ": level " + (lv + 1));
            RavenFx.Play("sfx_raven_kaw", p.transform.position, Quaternion.identity);
            return null;
        }

        /// <summary>
        /// Any level above 2 shows as "III", and zero or less gives an empty string.
        /// </summary>
        internal static string Roman(int lv) { return lv <= 0 ? "" : lv == 1 ? "I" : lv == 2 ? "II" : "III"; }

        internal static string LevelsText(string id)
        {
            string facet;
            Facets.TryGetValue(id, out facet);
            // The percentages come from the tables: (1.25 − 1) × 100 = 25 for level I, and (1 −
            // 0.8) × 100 = 20 for level II. Ids without a facet fall back to a generic third-level
            // text.
            return Lang.F("I — сильніший: {0} +{1}%\nII — дешевший і швидше готовий: −{2}% сили й перезарядки\nIII — {3}", Lang.T(MainThing(id)), Mathf.RoundToInt((PowerByLevel[1] - 1f) * 100f),
                Mathf.RoundToInt((1f - CostByLevel[2]) * 100f), facet != null ? Lang.T(facet) : Lang.T("своя грань"));
        }

        internal static string MainThing(string id)
        {
            // Names the stat that the level-I power bonus scales for this gift. Any id not listed
            // gets the duration label.
            return id == "scout" ? Lang.K("радіус розвідки") :
                id == "hstrike" || id == "mstrike" ? Lang.K("шкода удару") :
                id == "scream" ? Lang.K("радіус крику") :
                id == "heal" ? Lang.K("швидкість лікування") :
                id == "lastchance" ? Lang.K("час без шкоди") :
                id == "anger" || id == "lightstep" ? Lang.K("сила ефекту") : Lang.K("тривалість");
        }
    }

    /// <summary>
    /// The gossip string is split into sections by ';' and fields by ','. Examples are
    /// "d,day,extra,who,count", "b,day,boss", "h,days", "m,days" and "k,kills".
    /// </summary>
    internal static class Gossip
    {
        internal const string NetKey = "RavenWatch_Gossip";
        internal static float Chance = 0.35f;
        internal static bool ForceNext;
        static float _next;

        internal static string Cmd(Player p)
        {
            if (p == null) return Lang.T("Нема гравця.");
            // Clearing the throttle makes the Publish below write right away. That lets the
            // following Fill read back the player's current facts.
            _next = 0f;
            ItemDrop.ItemData h, m;
            RavenItem.Worn(p, out h, out m);
            Publish(p, h, m);
            var v = new Dictionary<string, string>();
            Fill(v, p, false, "", Plugin.Instance != null ? Plugin.Instance.PhraseDir : null);
            // Set before the emptiness check, so the flag is raised even when no facts are found.
            ForceNext = true;
            if (v.Count == 0)
                return Lang.T("Свіжих фактів поки нема (смерть за сьогодні-вчора, бос за три дні, від 3 днів разом, від 50 убитих).");
            var parts = new List<string>();
            foreach (var kv in v) parts.Add(kv.Key + ": " + kv.Value);
            return Lang.F("Ворони знають про тебе: {0}. Наступна розмова приятелів — з плітками (raven cross pals).", string.Join(" · ", parts.ToArray()));
        }

        internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            // The window starts before the network object is fetched, so a failed fetch still
            // waits 30 seconds. The value is compared before writing, so an unchanged summary is
            // not written again.
            if (Time.time < _next) return;
            _next = Time.time + 30f;
            var z = NetFlag.Zdo(p, true);
            if (z == null) return;
            string s = Build(hugin, munin);
            if (z.GetString(NetKey, "") != s) z.Set(NetKey, s);
        }

        static string Build(ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            int now = Memory.Day();
            Memory.Mem best = null, boss = null;
            int kills = 0;
            foreach (var it in new[] { hugin, munin })
            {
                if (it == null) continue;
                foreach (var m in Memory.Load(it))
                {
                    // Keeps the latest death from today or yesterday, the largest "today" count
                    // from the current day, and the latest boss within the last two days. Memories
                    // from both ravens are merged.
                    if (m.Kind == "death" && now - m.Day <= 1) { if (best == null || m.Day > best.Day) best = m; }
                    else if (m.Kind == "today" && m.Day == now) kills = Mathf.Max(kills, m.N);
                    else if (m.Kind == "boss" && now - m.Day <= 2) { if (boss == null || m.Day > boss.Day) boss = m; }
                }
            }
            var sb = new StringBuilder(64);
            // The count field is that "today" number, at least 1, when the death happened today,
            // and 1 otherwise. Fill shows it only when it is 2 or more.
            if (best != null) Part(sb, "d", best.Day.ToString(), Clean(best.Extra), Clean(best.Who), (best.Day == now ? Mathf.Max(1, kills) : 1).ToString());
            if (boss != null) Part(sb, "b", boss.Day.ToString(), Clean(boss.Who));
            if (hugin != null) Part(sb, "h", Nicks.Count(hugin, "days").ToString());
            if (munin != null) Part(sb, "m", Nicks.Count(munin, "days").ToString());
            var prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (prof != null) Part(sb, "k", Stats.Get(prof, PlayerStatType.EnemyKills).ToString());
            return sb.ToString();
        }

        static void Part(StringBuilder sb, params string[] f)
        {
            if (sb.Length > 0) sb.Append(';');
            sb.Append(string.Join(",", f));
        }

        /// <summary>
        /// Strips the separators from free text, so a stray ',' or ';' cannot shift the fields when
        /// they are split again.
        /// </summary>
        static string Clean(string s) { return string.IsNullOrEmpty(s) ? "" : s.Replace(",", "").Replace(";", ""); }

        internal static void Fill(Dictionary<string, string> v, Player pl, bool munin, string pre, string dir)
        {
            // The using block closes the phrase scope even if parsing throws.
            using (Lang.Phrase()) FillIn(v, pl, munin, pre, dir);
        }

        static void FillIn(Dictionary<string, string> v, Player pl, bool munin, string pre, string dir)
        {
            var z = pl != null ? NetFlag.Zdo(pl, false) : null;
            string s = z != null ? z.GetString(NetKey, "") : "";
            if (s.Length == 0) return;
            int now = Memory.Day();
            foreach (var part in s.Split(';'))
            {
                var f = part.Split(',');
                if (f.Length < 2) continue;
                switch (f[0])
                {
                    case "d":
                        int day;
                        // Accepts only days from yesterday to today; future days are also
                        // rejected. A death needs all five fields.
                        if (f.Length < 5 || !int.TryParse(f[1], out day) || now - day > 1 || now < day) continue;
                        v[pre + "death_when"] = Memory.When(day);
                        // An extra field of "x" marks f[3] as a cause. Otherwise f[3] goes to
                        // Composer as a creature, but only when a phrase directory is given.
                        if (f[2] == "x") { if (f[3].Length > 0) v[pre + "cause"] = Memory.Cause(f[3]); }
                        else if (!string.IsNullOrEmpty(dir)) Composer.CreatureForms(dir, v, pre + "killer", f[3]);
                        int count;
                        if (int.TryParse(f[4], out count) && count >= 2) v[pre + "deaths"] = Composer.Times(count);
                        continue;
                    case "b":
                        if (f.Length < 3 || !int.TryParse(f[1], out day) || now - day > 2 || now < day) continue;
                        // Boss ids not found in Strike.Bosses are skipped. A found index picks the
                        // matching name and the entries at that index in Memory's boss tables.
                        int bi = System.Array.IndexOf(Strike.Bosses, f[2]);
                        if (bi < 0) continue;
                        v[pre + "boss"] = Strike.BossNames[bi];
                        v[pre + "boss_acc"] = Memory.BossAcc[bi];
                        v[pre + "boss_gen"] = Memory.BossGen[bi];
                        v[pre + "boss_ins"] = Memory.BossIns[bi];
                        v[pre + "boss_when"] = Memory.When(day);
                        continue;
                    case "h": case "m":
                        // Reads only the raven matching the munin flag, so "h" sets days for Hugin
                        // and "m" for Munin. Fewer than three days is left out.
                        if (f[0] == "m" != munin) continue;
                        if (int.TryParse(f[1], out count) && count >= 3) v[pre + "days"] = Lang.N(count, "");
                        continue;
                    case "k":
                        if (int.TryParse(f[1], out count) && count >= 50) v[pre + "kills"] = Lang.N(count, "");
                        continue;
                }
            }
        }
    }
}
