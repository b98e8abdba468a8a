/*
 * Shares a short summary of the ravens' recent memories and the player's kill count through a
 * string on the player's ZDO, and turns such a summary back into phrase variables. Publish
 * rebuilds it at most every 30 s and writes only when it has changed. Records are separated by
 * semicolons, and each is a comma-separated list that begins with a tag: d, b, h, m or k. Fill
 * parses the records and keeps only those inside day windows or above thresholds. Cmd resets the
 * throttle, publishes, and previews the player's own facts.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    static class Gossip
    {
        internal static bool ForceNext;

        // Примусити наступну розмову приятелів до плітки.
        internal static string Cmd(Player p)
        {
            if (p == null) return "Нема гравця.";
            // Публікація не частіше раз на 30 с (_next) — без скидання команда
            // показувала стару запам'ятовану плітку.
            _next = 0f;
            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(p, out hugin, out munin);
            Publish(p, hugin, munin);
            Dictionary<string, string> v = new Dictionary<string, string>();
            // Previews through the same reader others use, with munin false, so only Hugin's days
            // record can appear here.
            Fill(v, p, false, "", Plugin.Instance != null ? Plugin.Instance.PhraseDir : null);
            // Set before the empty check, so it stays true even when no facts were found.
            ForceNext = true;
            if (v.Count == 0)
                return "Свіжих фактів поки нема (смерть за сьогодні-вчора, бос за три дні, від 3 днів разом, від 50 убитих).";
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, string> kv in v) parts.Add(kv.Key + ": " + kv.Value);
            return "Ворони знають про тебе: " + string.Join(" · ", parts.ToArray()) + ". Наступна розмова приятелів — з плітками (raven cross pals).";
        }

        internal const string NetKey = "RavenWatch_Gossip";

        // Огляд гравця раз на 30 с; щодобові факти — з пам'яті.
        static float _next;

        internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            if (Time.time < _next) return;
            _next = Time.time + 30f;
            ZDO zdo = NetFlag.Zdo(p, true);
            if (zdo == null) return;
            string v = Build(hugin, munin);
            // Comparing first avoids a ZDO write when nothing changed.
            if (zdo.GetString(NetKey, "") != v) zdo.Set(NetKey, v);
        }

        /// <summary>
        /// Keeps the latest death within one day and the latest boss within two; with day 10, a
        /// death on day 9 qualifies and one on day 8 does not. The "today" count is the maximum
        /// across both ravens.
        /// </summary>
        static string Build(ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            int day = Memory.Day();
            Memory.Mem death = null, boss = null;
            int today = 0;
            foreach (ItemDrop.ItemData raven in new[] {hugin, munin})
            {
                if (raven == null) continue;
                foreach (Memory.Mem m in Memory.Load(raven))
                {
                    if (m.Kind == "death" && day - m.Day <= 1 && (death == null || m.Day > death.Day)) death = m;
                    else if (m.Kind == "today" && m.Day == day) today = Math.Max(today, m.N);
                    else if (m.Kind == "boss" && day - m.Day <= 2 && (boss == null || m.Day > boss.Day)) boss = m;
                }
            }
            StringBuilder sb = new StringBuilder(64);
            // Fields are tag, day, Extra, Who, count. The count is today's value, at least 1, only
            // for a death today, and 1 otherwise.
            if (death != null) Part(sb, "d", death.Day.ToString(), Clean(death.Extra), Clean(death.Who),
                (death.Day == day ? Math.Max(1, today) : 1).ToString());
            if (boss != null) Part(sb, "b", boss.Day.ToString(), Clean(boss.Who));
            if (hugin != null) Part(sb, "h", Nicks.Count(hugin, "days").ToString());
            if (munin != null) Part(sb, "m", Nicks.Count(munin, "days").ToString());
            PlayerProfile pr = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (pr != null) Part(sb, "k", Stats.Get(pr, PlayerStatType.EnemyKills).ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Joins the fields with commas and puts a semicolon before every record except the first.
        /// </summary>
        static void Part(StringBuilder sb, params string[] f)
        {
            if (sb.Length > 0) sb.Append(';');
            sb.Append(String.Join(",", f));
        }

        // Кома й крапка-з-комою розривали б запис.
        static string Clean(string s) { return !String.IsNullOrEmpty(s) ? s.Replace(",", "").Replace(";", "") : ""; }

        /// <summary>
        /// pre is prepended to every key written; dir is needed only for killer forms, which are
        /// skipped when it is empty. Malformed or short records are ignored.
        /// </summary>
        internal static void Fill(Dictionary<string, string> v, Player pl, bool munin, string pre, string dir)
        {
            ZDO zdo = pl != null ? NetFlag.Zdo(pl, false) : null;
            string list = zdo != null ? zdo.GetString(NetKey, "") : "";
            if (list.Length == 0) return;
            int day = Memory.Day(), d, m;
            foreach (string part in list.Split(';'))
            {
                string[] f = part.Split(',');
                if (f.Length < 2) continue;
                switch (f[0])
                {
                    case "d":
                        // Rejects days in the future and days more than one day old. An Extra of
                        // "x" makes f[3] a cause; otherwise f[3] is a creature name.
                        if (f.Length < 5 || !int.TryParse(f[1], out m) || day - m > 1 || day < m) break;
                        v[pre + "death_when"] = Memory.When(m);
                        if (f[2] == "x")
                        {
                            if (f[3].Length > 0) v[pre + "cause"] = Memory.Cause(f[3]);
                        }
                        else if (!string.IsNullOrEmpty(dir)) Composer.CreatureForms(dir, v, pre + "killer", f[3]);
                        // A death count is added only for two or more deaths.
                        if (int.TryParse(f[4], out d) && d >= 2) v[pre + "deaths"] = Composer.Times(d);
                        break;
                    case "b":
                        if (f.Length < 3 || !int.TryParse(f[1], out m) || day - m > 2 || day < m) break;
                        // The boss id must be in Strike.Bosses. Its index reads four parallel
                        // arrays, so all of them must stay in the same order.
                        int bi = Array.IndexOf(Strike.Bosses, f[2]);
                        if (bi < 0) break;
                        v[pre + "boss"] = Strike.BossNames[bi];
                        v[pre + "boss_acc"] = Memory.BossAcc[bi];
                        v[pre + "boss_gen"] = Memory.BossGen[bi];
                        v[pre + "boss_ins"] = Memory.BossIns[bi];
                        v[pre + "boss_when"] = Memory.When(m);
                        break;
                    case "h":
                    case "m":
                        // Reads only the record for the raven asked for, and only from three days
                        // up.
                        if ((f[0] == "m") != munin || !int.TryParse(f[1], out d) || d < 3) break;
                        v[pre + "days"] = d + " " + Memory.Plural(d, "день", "дні", "днів");
                        break;
                    case "k":
                        // Kills are reported only from 50 up.
                        if (int.TryParse(f[1], out d) && d >= 50) v[pre + "kills"] = d + " " + Memory.Plural(d, "ворога", "ворогів", "ворогів");
                        break;
                }
            }
        }

        internal static float Chance = 0.35f;
    }
}
