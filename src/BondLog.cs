using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>What a raven remembers of the other ravens it has met — read aloud in its codex.
    /// When a bond crosses from one kind to another, it is told once and written down.</summary>
    /// <remarks>
    /// <para>The record lives on the raven's item, in <c>ItemData.m_customData</c>: per raven met,
    /// its meetings counted by kind of meeting.</para>
    /// <para>Records of a single read are memoized by their serialized string; the list is parsed
    /// again only when the stored string changes.</para>
    /// </remarks>
    internal static class BondLog
    {
        internal const string Key = "RavenWatch_bondLog";

        internal const int Talks = 0;
        internal const int Warm = 1;
        internal const int Quarrel = 2;
        internal const int Boss = 3;
        internal const int Fire = 4;
        internal const int FedThem = 5;
        internal const int FedUs = 6;
        internal const int StoleThem = 7;
        internal const int StoleUs = 8;
        internal const int MockedUs = 9;
        internal const int MockedThem = 10;
        internal const int Visits = 11;
        internal const int Pack = 12;
        internal const int Counters = 13;

        internal const int Enemies = 0, Neither = 1, Friends = 2;
        internal static int Group(Bonds.State s) { return s == Bonds.State.Enemy ? Enemies : s < Bonds.State.Pals ? Neither : Friends; }

        /// <summary>The most records written to one item.</summary>
        private const int Most = 40;

        internal sealed class Rec
        {
            public string Rid = "";
            public bool Munin;
            public string Nick = "";
            public string Owner = "";
            public bool Female;
            public string Char = "";
            public int First = -1;
            public int Last = -1;
            public readonly int[] N = new int[Counters];

            /// <summary>How the bond stood when last it was told — Neither / Friends / Enemies.
            /// Unset before it was ever told, so a bond that opens civil has nothing to retell.</summary>
            public int Told = -1;
            public int ToldDay = -1;

            /// <summary>Changed since the codex was last opened.</summary>
            public bool Fresh;

            internal bool Shown { get { return N[Talks] >= 3 || N[Warm] + N[Quarrel] + N[FedUs] + N[FedThem] + N[StoleUs] + N[StoleThem] + N[MockedUs] + N[MockedThem] + N[Visits] + N[Pack] > 0; } }
        }

        private sealed class Parsed
        {
            public string Raw;
            public List<Rec> L;
        }
        private static readonly Dictionary<ItemDrop.ItemData, Parsed> Cache = new Dictionary<ItemDrop.ItemData, Parsed>();

        internal static List<Rec> Of(ItemDrop.ItemData item)
        {
            string raw = null; if (item != null && item.m_customData != null) item.m_customData.TryGetValue(Key, out raw);
            raw = raw ?? "";
            Parsed p; if (item != null && Cache.TryGetValue(item, out p) && p.Raw == raw) return p.L;
            List<Rec> l = Parse(raw);
            if (item != null) { if (Cache.Count > 8) Cache.Clear(); Cache[item] = new Parsed { Raw = raw, L = l }; }
            return l;
        }
        internal static int Count(ItemDrop.ItemData item) { return item == null ? 0 : Of(item).Count; }
        /// <summary>The record of the raven with this identity, if it is in the log
        /// (see <see cref="Bonds.RidOf"/>).</summary>
        internal static Rec Find(ItemDrop.ItemData item, string rid)
        {
            if (item == null || string.IsNullOrEmpty(rid)) return null;
            foreach (Rec r in Of(item)) if (r.Rid == rid) return r;
            return null;
        }

        private static List<Rec> Parse(string raw)
        {
            var list = new List<Rec>();
            if (raw.Length == 0) return list;
            foreach (string part in raw.Split(';'))
            {
                string[] t = part.Split('|');
                if (t.Length < 9 || t[0].Length == 0) continue;
                var r = new Rec();
                r.Rid = t[0]; r.Munin = t[1] == "1"; r.Nick = t[2]; r.Owner = t[3]; r.Female = t[4] == "1"; r.Char = t[5];
                int.TryParse(t[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.First);
                int.TryParse(t[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Last);
                string[] c = t[8].Split(',');
                for (int i = 0; i < c.Length && i < Counters; i++) int.TryParse(c[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.N[i]);
                if (t.Length >= 12) { int.TryParse(t[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.Told); int.TryParse(t[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out r.ToldDay); r.Fresh = t[11] == "1"; }
                list.Add(r);
            }
            return list;
        }

        private static string Safe(string s)
        {
            // The separators of the record itself, and the two characters the book's markup reads
            // as tags.
            return string.IsNullOrEmpty(s) ? "" : s.Replace("|", "").Replace(";", "").Replace(",", "").Replace("<", "").Replace(">", "");
        }

        private static void Write(ItemDrop.ItemData item, List<Rec> l)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < l.Count && i < Most; i++)
            {
                Rec r = l[i];
                if (sb.Length > 0) sb.Append(';');
                sb.Append(r.Rid).Append('|').Append(r.Munin ? '1' : '0').Append('|').Append(Safe(r.Nick)).Append('|').Append(Safe(r.Owner)).Append('|').Append(r.Female ? '1' : '0').Append('|').Append(Safe(r.Char)).Append('|').Append(r.First.ToString(CultureInfo.InvariantCulture)).Append('|').Append(r.Last.ToString(CultureInfo.InvariantCulture)).Append('|');
                for (int c = 0; c < Counters; c++) { if (c > 0) sb.Append(','); sb.Append(r.N[c].ToString(CultureInfo.InvariantCulture)); }
                sb.Append('|').Append(r.Told.ToString(CultureInfo.InvariantCulture)).Append('|').Append(r.ToldDay.ToString(CultureInfo.InvariantCulture)).Append('|').Append(r.Fresh ? '1' : '0');
            }
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[Key] = sb.ToString();
        }

        /// <summary>The game day the log's records are stamped with.</summary>
        private static int Today { get { return EnvMan.instance == null ? 0 : EnvMan.instance.GetDay(); } }

        /// <summary>A meeting with <paramref name="o"/> is noted on <paramref name="mine"/> —
        /// kind <paramref name="what"/> (see this class's kind constants); `First` is set when the
        /// record is new and `Last` every time.</summary>
        internal static void Note(ItemDrop.ItemData mine, Player o, bool theirMunin, int what)
        {
            if (mine == null || o == null || o == Player.m_localPlayer) return;
            string rid = Bonds.RidOf(o, theirMunin); if (rid.Length == 0) return;
            List<Rec> l = new List<Rec>(Of(mine));
            Rec r = l.Find(x => x.Rid == rid);
            if (r == null) r = new Rec { Rid = rid, First = Today };
            else { l.Remove(r); r = Copy(r); }
            r.Munin = theirMunin; r.Nick = Nicks.Name(o, theirMunin); r.Owner = o.GetPlayerName(); r.Female = Grammar.Female(o);
            var ch = Norov.OnPlayer(o, theirMunin); if (ch != null) r.Char = ch.Id;
            r.Last = Today;
            if (what >= 0 && what < Counters) r.N[what] = Mathf.Min(r.N[what] + 1, 9999);
            l.Insert(0, r);
            Write(mine, l);
            Check(mine, o, theirMunin);
        }

        /// <summary>The names of the ravens present, and of their owners, are written onto their
        /// records in this log where they have changed.</summary>
        internal static void Rename(ItemDrop.ItemData mine)
        {
            if (mine == null || Of(mine).Count == 0) return;
            List<Rec> l = null;
            // Per raven present, not per record: the list is copied only when something changes.
            foreach (Player o in Player.GetAllPlayers())
            {
                if (o == null || o == Player.m_localPlayer) continue;
                foreach (bool munin in new[] { false, true })
                {
                    string rid = Bonds.RidOf(o, munin); if (rid.Length == 0) continue;
                    List<Rec> cur = l ?? Of(mine);
                    int i = cur.FindIndex(x => x.Rid == rid); if (i < 0) continue;
                    string nick, owner; Nicks.Kind kind;
                    if (!Nicks.Of(o, munin, out nick, out owner, out kind)) nick = cur[i].Nick;
                    string played = o.GetPlayerName(); if (string.IsNullOrEmpty(played)) played = cur[i].Owner;
                    if (cur[i].Nick == nick && cur[i].Owner == played) continue;
                    if (l == null) l = new List<Rec>(Of(mine));
                    Rec r = Copy(l[i]); r.Nick = nick; r.Owner = played; l[i] = r;
                }
            }
            if (l != null) Write(mine, l);
        }

        internal static void Check(ItemDrop.ItemData mine, Player o, bool theirMunin)
        {
            Player me = Player.m_localPlayer;
            if (mine == null || o == null || me == null) return;
            string rid = Bonds.RidOf(o, theirMunin);
            List<Rec> log = Of(mine);
            int i = log.FindIndex(x => x.Rid == rid);
            if (i < 0 || !log[i].Shown || !Bonds.Stored(mine, rid, out float a, out float m)) return;
            Rec r = log[i];
            int g = Group(Bonds.StateOf(a));
            if (g == r.Told) return;
            // A bond that opens civil is recorded without being told.
            if (r.Told < 0 && g == Neither) { Set(mine, i, g, false); return; }
            // Told at most once a day.
            if (r.ToldDay == Today) return;
            int was = r.Told;
            Set(mine, i, g, true);
            bool answers = ReferenceEquals(RavenSeat.On(me, true), mine);
            Bonds.Told(me, answers, o, theirMunin, was, g);
            RavenBook.Refresh();
        }

        private static void Set(ItemDrop.ItemData mine, int at, int g, bool told)
        {
            var l = new List<Rec>(Of(mine));
            Rec e = Copy(l[at]);
            e.Told = g;
            if (told) { e.ToldDay = Today; e.Fresh = true; }
            l[at] = e;
            Write(mine, l);
        }

        internal static bool AnyFresh(ItemDrop.ItemData item)
        {
            foreach (Rec r in Of(item)) if (r.Fresh) return true;
            return false;
        }

        /// <summary>Clears the unread mark: the codex has shown it to its keeper.</summary>
        internal static void Seen(ItemDrop.ItemData item)
        {
            if (!AnyFresh(item)) return;
            var l = new List<Rec>();
            foreach (var r in Of(item))
            {
                var e = Copy(r);
                e.Fresh = false;
                l.Add(e);
            }
            Write(item, l);
        }

        private static Rec Copy(Rec r)
        {
            var c = new Rec();
            c.Rid = r.Rid; c.Munin = r.Munin; c.Nick = r.Nick; c.Owner = r.Owner; c.Female = r.Female; c.Char = r.Char;
            c.First = r.First; c.Last = r.Last; c.Told = r.Told; c.ToldDay = r.ToldDay; c.Fresh = r.Fresh;
            Array.Copy(r.N, c.N, Counters);
            return c;
        }

        internal static string When(int day)
        {
            int d = Today - day;
            if (day < 0) return "";
            if (d <= 0) return Lang.T("сьогодні");
            return d == 1 ? Lang.T("вчора") : Lang.F("{0} тому", Lang.N(d, ""));
        }

        /// <summary>The codex entry: who the raven is, when they met, how often each kind of
        /// meeting happened, and — when one stands out — a line on why the bond is where it is.</summary>
        internal static string Story(ItemDrop.ItemData mine, bool myMunin, Rec r)
        {
            var sb = new StringBuilder();
            string me = Plugin.RavenName(myMunin);
            sb.Append(Lang.F("<b>{0}</b> · {1} гравця {2}", r.Nick, Plugin.RavenName(r.Munin), r.Owner)).Append('\n');
            if (r.First >= 0) sb.Append(Lang.F("Познайомились {0}, востаннє бачились {1}.", When(r.First), When(r.Last))).Append('\n');
            Norov.Character ch = Norov.CharById(r.Char);
            if (ch != null)
            {
                sb.Append(Lang.F("Норов: {0}.", ch.Name)).Append('\n');
            }
            sb.Append('\n');
            Line(sb, r.N[Talks], Lang.T("Розмовляли"), "раз|рази|разів");
            Line(sb, r.N[Fire], Lang.T("Сиділи разом біля вогню"), "раз|рази|разів");
            Line(sb, r.N[Boss], Lang.T("Разом бачили, як падає бос"), "раз|рази|разів");
            Line(sb, r.N[Pack], Lang.T("Билися зграєю"), "раз|рази|разів");
            Line(sb, r.N[Warm], Lang.T("Тепло вітались"), "раз|рази|разів");
            Line(sb, r.N[Visits], Lang.F("{0} літав до нього в гості", me), "раз|рази|разів");
            Line(sb, r.N[FedUs], Lang.F("Приносив {0} поїсти", Plugin.RavenNameDat(myMunin)), "раз|рази|разів");
            Line(sb, r.N[FedThem], Lang.F("{0} носив йому поїсти", me), "раз|рази|разів");
            Line(sb, r.N[Quarrel], Lang.T("Сварились"), "раз|рази|разів");
            Line(sb, r.N[StoleUs], Lang.T("Цупив у тебе їжу"), "раз|рази|разів");
            Line(sb, r.N[StoleThem], Lang.F("{0} цупив їжу в його людини", me), "раз|рази|разів");
            Line(sb, r.N[MockedUs], Lang.T("Глузував із вас"), "раз|рази|разів");
            Line(sb, r.N[MockedThem], Lang.F("{0} глузував із нього", me), "раз|рази|разів");
            if (JointPlay.ChaseWith(mine, r.Rid, out int rm, out int them) && rm + them > 0) sb.Append(Lang.F("Догонялки: {0} : {1}", rm, them)).Append('\n');
            string why = Why(mine, r);
            if (why != null) sb.Append('\n').Append(why);
            return sb.ToString().TrimEnd();
        }

        private static void Line(StringBuilder sb, int n, string what, string forms)
        {
            if (n > 0) sb.Append(what).Append(": ").Append(Lang.N(n, forms)).Append('\n');
        }

        /// <summary>The strongest reason for the bond, in the direction it leans, or null when
        /// none weighs enough.</summary>
        internal static string Why(ItemDrop.ItemData mine, Rec r)
        {
            if (!r.Shown || !Bonds.Stored(mine, r.Rid, out float a, out float m)) return null;
            bool good = a >= 0f;
            string best = null;
            float bw = 4f;
            Pick(ref best, ref bw, good, m, m >= 0f ? Lang.T("Від природи ладнають: норови пасують одне одному.") : Lang.T("Від природи не ладнають: норови не зійшлися."));
            Pick(ref best, ref bw, good, (r.N[Talks] + r.N[Fire]) * Bonds.TalkGain + r.N[Boss] * Bonds.BossGain, Lang.T("Багато пережили разом: розмови, вогнища, боси."));
            Pick(ref best, ref bw, good, r.N[Warm] * Bonds.FriendGain * 4f + r.N[Visits] * 4f, Lang.T("Часто бачаться й навідують одне одного."));
            Pick(ref best, ref bw, good, r.N[Pack] * WeldaVex.Pack.PairBond * 2f, Lang.T("Пліч-о-пліч билися зграєю."));
            Pick(ref best, ref bw, good, r.N[FedUs] * Bonds.ShareGain + r.N[FedThem] * Bonds.ShareGiverGain, Lang.T("Ділилися їжею, коли інший був голодний."));
            Pick(ref best, ref bw, good, -r.N[Quarrel] * Bonds.EnemyLoss * 3f, Lang.T("Що не зустріч, то сварка."));
            Pick(ref best, ref bw, good, -(r.N[StoleUs] + r.N[StoleThem]) * Bonds.StealLoss, Lang.T("Крадіжки їжі такого не прощають."));
            Pick(ref best, ref bw, good, -(r.N[MockedUs] * Bonds.MockLoss + r.N[MockedThem] * Bonds.MockerLoss), Lang.T("Глузування запам'ятались."));
            return best == null ? null : "<i>" + best + "</i>";
        }

        private static void Pick(ref string best, ref float bw, bool good, float weight, string text)
        {
            float w = good ? weight : -weight;
            if (w > bw) { bw = w; best = text; }
        }

        /// <summary>Clears the parsed cache and the bond moments, so a new game starts clean.</summary>
        internal static void Reset() { Cache.Clear(); Bonds.ResetMoments(); }
    }
}
