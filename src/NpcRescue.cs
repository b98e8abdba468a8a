using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// People in trouble out in the world. Now and then the server puts one some way off a player:
    /// surrounded, a captive, wounded, hunted by a giant, chased, lost a keepsake, astray, freezing,
    /// hungry or bait for an ambush (NpcRescueSite plays it out once a player comes near). The Heart
    /// nearest to it hears a rumour. The need lasts some days; its state lives on the person.
    /// </summary>
    internal static class NpcRescue
    {
        internal static readonly int KKind = "RavenWatch_rescueKind".GetStableHashCode();
        /// <summary>Stage: 1 in need, 2 saved, 3 dead, 4 expired.</summary>
        internal static readonly int KStage = "RavenWatch_rescueStage".GetStableHashCode();
        internal static readonly int KUntil = "RavenWatch_rescueUntil".GetStableHashCode();
        internal static readonly int KFoes = "RavenWatch_rescueFoes".GetStableHashCode();
        internal static readonly int KItem = "RavenWatch_rescueItem".GetStableHashCode();
        internal static readonly int KLost = "RavenWatch_rescueLost".GetStableHashCode();
        /// <summary>On a Heart: the rumour of a person in need ("kind|x|z").</summary>
        internal static readonly int KInfo = "RavenWatch_rescueInfo".GetStableHashCode();
        internal static float EveryMinutes = 20f, Chance = 0.35f, DaysOpen = 3f, FromMeters = 250f, ToMeters = 600f;
        internal static int MostOpen = 2;
        static readonly string[] Kinds = { "surrounded", "captive", "wounded", "giant", "chased", "lost", "astray", "freezing", "ambush", "hungry" };
        static float _next;

        internal sealed class Open { public ZDOID Npc; public Vector3 At; public long Until; public string Kind = ""; }
        internal sealed class Short { public string Text = "", Left = ""; public Vector3 At; }

        /// <summary>World time in seconds.</summary>
        internal static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        static float Day => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;

        /// <summary>"2 дні 5 год", "3 год", "40 хв" of game time.</summary>
        internal static string Left(long seconds)
        {
            float hours = Mathf.Max(0f, seconds) / Day * 24f;
            int d = Mathf.FloorToInt(hours / 24f), h = Mathf.FloorToInt(hours % 24f);
            if (d > 0) return Lang.N(d, "день|дні|днів") + (h > 0 ? " " + Lang.F("{0} год", h) : "");
            return h > 0 ? Lang.F("{0} год", h) : Lang.F("{0} хв", Mathf.Max(1, Mathf.RoundToInt(hours * 60f)));
        }

        internal static string KindWord(string kind)
        {
            switch (kind)
            {
                case "surrounded": return Lang.T("оточили вороги");
                case "captive": return Lang.T("у полоні");
                case "wounded": return Lang.T("поранено");
                case "giant": return Lang.T("полює велетень");
                case "chased": return Lang.T("женуться вороги");
                case "lost": return Lang.T("загублена річ");
                case "astray": return Lang.T("заблукали");
                case "freezing": return Lang.T("замерзає");
                case "ambush": return Lang.T("кличуть на поміч");
                case "hungry": return Lang.T("голодує");
                default: return Lang.T("потрібна поміч");
            }
        }

        internal static string Direction(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float a = Mathf.Repeat(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg + 22.5f, 360f);
            string[] ways = { "на північ", "на північний схід", "на схід", "на південний схід", "на південь", "на південний захід", "на захід", "на північний захід" };
            return Lang.T(ways[(int)(a / 45f) % 8]);
        }

        /// <summary>Every person in need now, from the world's census.</summary>
        internal static List<Open> All()
        {
            var list = new List<Open>();
            foreach (ZDO z in NpcCensus.Of("RavenWatch_npc_human"))
            {
                string kind = z != null ? z.GetString(KKind, "") : "";
                if (kind.Length == 0 || z.GetInt(KStage, 0) >= 3) continue;
                list.Add(new Open { Npc = z.m_uid, At = z.GetPosition(), Until = z.GetLong(KUntil, 0L), Kind = kind });
            }
            return list;
        }

        /// <summary>The open need nearest a Heart, for its board; null when none is within reach.</summary>
        internal static Short BoardShort(ZDO heart, Vector3 at)
        {
            Open best = null;
            float bd = ToMeters * 1.5f;
            long now = (long)Now;
            foreach (Open o in All()) { float d = Utils.DistanceXZ(o.At, at); if (o.Until > now && d < bd) { bd = d; best = o; } }
            if (best == null) return null;
            return new Short
            {
                Text = Lang.F("Людина в біді ({0}) — {1}, за {2} м", KindWord(best.Kind), Direction(at, best.At), Mathf.RoundToInt(bd)),
                Left = Left(best.Until - now), At = best.At,
            };
        }

        /// <summary>The story sets how long a need lasts: from when it was made (0: from now).</summary>
        internal static void Keep(ZDO z, int made, long seconds)
        {
            if (z != null) z.Set(KUntil, (made > 0 ? made : (long)Now) + seconds);
        }

        static NpcDef Settler()
        {
            NpcDef last = null; // the author's files are read after the built-in ones, so theirs wins
            foreach (NpcDef d in NpcDefs.All()) if (d.Generated && d.Settler) last = d;
            return last;
        }

        /// <summary>Puts a person in need of that kind (any, when empty) at a spot.</summary>
        static string Make(Vector3 at, string kind)
        {
            NpcDef def = Settler();
            if (def == null || ZDOMan.instance == null) return "Нема шаблону поселенця (generated).";
            if (System.Array.IndexOf(Kinds, kind) < 0) kind = Kinds[Random.Range(0, Kinds.Length)];
            int hash = "RavenWatch_npc_human".GetStableHashCode();
            ZDO z = ZDOMan.instance.CreateNewZDO(NpcKit.Floor(at) + Vector3.up * 0.5f, hash);
            z.Persistent = true;
            z.SetPrefab(hash);
            z.Set(Npcs.KId, def.Id);
            NpcKit.Born(z, def);
            z.Set(KKind, kind);
            NpcLocker.Put(z, NpcLevers.KVars, "inneed=1;" + kind + "=1"); // the flags its talk and site read
            z.Set(KStage, 0, false);
            z.Set(KUntil, (long)(Now + DaysOpen * Day));
            NpcCensus.Added(z);
            NpcHeart h = NpcHeart.Near(at, ToMeters * 1.5f);
            if (h != null && h.Zdo != null) h.Zdo.Set(KInfo, kind + "|" + Mathf.RoundToInt(at.x) + "|" + Mathf.RoundToInt(at.z));
            Npcs.Log("rescue: " + def.Id + " in need («" + kind + "») at " + Npcs.V(at));
            return Lang.F("Людина в біді ({0}) — {1} м звідси.", KindWord(kind), Mathf.RoundToInt(Utils.DistanceXZ(at, Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : at)));
        }

        /// <summary>raven npc rescue [kind]: one right here, for a test.</summary>
        internal static string Test(Vector3 at, string kind) =>
            Make(at + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 12f, kind);

        /// <summary>On the server: now and then a new person in need some way off a player; needs past their time go.</summary>
        internal static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Time.time < _next) return;
            _next = Time.time + EveryMinutes * 60f;
            long now = (long)Now;
            List<Open> open = All();
            foreach (Open o in open)
            {
                ZDO z = ZDOMan.instance.GetZDO(o.Npc);
                if (z != null && o.Until > 0L && o.Until < now && z.GetInt(KStage, 0) < 2 && (z.GetOwner() == 0L || z.IsOwner())) z.Set(KStage, 4, false);
            }
            List<ZDO> players = ZNet.instance.GetAllCharacterZDOS();
            if (open.Count >= MostOpen || players.Count == 0 || Random.value > Chance) return;
            Vector3 from = players[Random.Range(0, players.Count)].GetPosition();
            for (int i = 0; i < 8; i++)
            {
                Vector3 at = from + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(FromMeters, ToMeters);
                if (WorldGenerator.instance == null || WorldGenerator.instance.GetHeight(at.x, at.z) < ZoneSystem.instance.m_waterLevel + 1f) continue;
                at.y = WorldGenerator.instance.GetHeight(at.x, at.z);
                Make(at, "");
                return;
            }
        }
    }
}
