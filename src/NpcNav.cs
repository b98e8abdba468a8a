using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Teaches the game's own navigation map about the places our crafters live.
    //
    //   The game builds its navigation map when it starts, out of the pieces
    // that exist right then, and our crafters' houses do not exist yet. So a
    // path asked for between two of our houses can come back empty.
    //
    //   So we ask the question in advance, so the answer is already there when
    // he asks. Only places around crafters we actually own are asked about -
    // every question the game answers costs it time, and crafters we do not
    // own are run by other games.
    internal static class NpcNav
    {
        private static readonly HashSet<long> Asked = new HashSet<long>();
        private const float Every = 4f;
        private const float Ring = 24f;
        private const float Cell = 8f;
        private static float _next;

        internal static void Tick()
        {
            // Also returns while no pathfinding exists, without moving _next, so the first pass
            // runs as soon as it appears.
            if (Time.time < _next || Pathfinding.instance == null) return;
            _next = Time.time + Every;

            long t0 = NpcPerf.Now();
            // Asked is emptied on every pass, so each cell is asked at most once per 4 s tick,
            // never once for all time.
            Asked.Clear();
            foreach (NpcActor actor in NpcActor.Live)
            {
                if (actor == null || !actor.Owned) continue;
                Poke(actor.transform.position);
                NpcResident r = actor.Resident;
                // Only residents have a home to ring; other owned crafters are asked about just
                // where they stand.
                if (r == null || !NpcResident.Is(actor)) continue;

                Vector3 home = NpcRules.Home(actor);
                Poke(home);
                for (int k = 0; k < 6; k++)
                {
                    // Six points 60 degrees apart, 24 m out from home, so the ring around the
                    // house is asked about as well as its centre.
                    Poke(home + Quaternion.Euler(0f, k * 60f, 0f) * Vector3.forward * Ring);
                }
            }
            NpcPerf.Add(PerfNav, t0);
        }

        private static readonly int PerfNav = NpcPerf.Id("nav (карта шляхів)");

        private static void Poke(Vector3 p)
        {
            // Packs the 8 m cell's x index into the high 32 bits and z into the low 32; the uint
            // cast keeps a negative z from sign-extending over x. A point at (20, y, -3) gives
            // cells (2, -1), so key = (2 << 32) ^ 0xFFFFFFFF.
            long key = ((long)Mathf.FloorToInt(p.x / Cell) << 32) ^ (uint)Mathf.FloorToInt(p.z / Cell);
            // Two points in the same 8 m cell on one pass cost only one question.
            if (!Asked.Add(key)) return;

            // Only the side effect of asking is wanted here; the point found and the result are
            // dropped.
            Pathfinding.instance.FindValidPoint(out Vector3 q, p, 1f, NpcKit.Walker);
        }

        internal static string Describe(NpcActor a)
        {
            if (Pathfinding.instance == null) return "Нема шукача шляхів.";
            Vector3 p = a.transform.position;
            StringBuilder sb = new StringBuilder();
            sb.Append(a.Id).Append(" at ").Append(Npcs.V(p))
              .Append(a.Owned ? " (run here)" : " (run by another game: the map here is not kept for it)");

            foreach (Pathfinding.AgentType kind in new[] { NpcKit.Walker })
            {
                sb.Append(" · ").Append(kind).Append(":");
                foreach (float r in new[] { 0.5f, 2.5f, 6f })
                {
                    bool ours = Pathfinding.instance.FindValidPoint(out Vector3 giv, p, r, kind);
                    bool g = NpcKit.Valid(out Vector3 miv, p, r, kind);
                    sb.Append(" ").Append(r).Append("m game ").Append(ours ? "yes" : "no")
                      .Append(" ours");
                    sb.Append(" ").Append(g ? (Mathf.Round(Vector3.Distance(miv, p) * 10f)/10f).ToString() : "no");
                }
            }

            Player me = Player.m_localPlayer;
            if (me != null)
            {
                foreach (Pathfinding.AgentType kind in new[] { Pathfinding.AgentType.HumanoidNoSwim, NpcKit.Walker })
                {
                    List<Vector3> pts = new List<Vector3>();
                    // Asked once as HumanoidNoSwim and once as our walker, so the two routes to
                    // the local player can be set side by side.
                    bool r = Pathfinding.instance.GetPath(p, me.transform.position, pts, kind, false, true, false);
                    float len = 0f;
                    for (int i = 1; i < pts.Count; i++) len += Vector3.Distance(pts[i - 1], pts[i]);
                    // -1 marks an empty path; when GetPath succeeded the last point is read, which
                    // assumes it returned at least one.
                    float gap = pts.Count > 0 ? Utils.DistanceXZ(pts[pts.Count - 1], me.transform.position) : -1f;
                    sb.Append(" · to you as ").Append(kind == Pathfinding.AgentType.HumanoidNoSwim ? "game" : "ours").Append(": ")
                      .Append(r ? pts.Count + " points, " + Mathf.RoundToInt(len) + " m, ends " + gap.ToString("0.0")
                          + " m short at " + Npcs.V(pts[pts.Count - 1]) + " (you at " + Npcs.V(me.transform.position) + ")" : "none");
                }
            }

            Vector3 home = NpcRules.Home(a);
            sb.Append(" · home ").Append(Mathf.RoundToInt(Utils.DistanceXZ(p, home)))
              .Append(" m: path ").Append(Pathfinding.instance.HavePath(p, home, NpcKit.Walker) ? "yes" : "no");
            float foot = NpcKit.OnFoot(p, home, 200f);
            // OnFoot reports float.MaxValue when no route was found, and FootWhy then holds the
            // reason.
            sb.Append(", on foot ").Append(foot < float.MaxValue ? Mathf.RoundToInt(foot) + " m" : "none (" + NpcKit.FootWhy + ")");
            return sb.ToString();
        }
    }

    // Small, things that are true of the world and that the crafter did not see
    // happen to him - so they can tell you about it.
    internal static class NpcNews
    {
        // The lands a player has been told about, and those still to tell,
        // kept in the player's own custom data.
        private const string KLands = "RavenWatch_newsLands2";
        private const string KPending = "RavenWatch_newsLandsNew";

        private static readonly FieldInfo KnownBiome = AccessTools.Field(typeof(Player), "m_knownBiome");

        private static bool Knows(HashSet<string> known, Heightmap.Biome b)
        {
            if (known == null || b == Heightmap.Biome.None) return false;
            string code = b.ToString();
            string text = Localization.instance != null ? Localization.instance.Localize("$biome_" + code.ToLowerInvariant()) : code;
            // The known-biome set may hold the localized name or the raw enum name, so both are
            // checked.
            return known.Contains(text) || known.Contains(code);
        }

        internal static readonly int KKeys = "RavenWatch_npcNewsKeys".GetStableHashCode();

        private static readonly Dictionary<NpcActor, float> NextLook = new Dictionary<NpcActor, float>();

        // The global key set when a boss falls, and the name used in the
        // memory key for that news.
        private static readonly string[,] Bosses =
        {
            { "defeated_eikthyr", "eikthyr" },
            { "defeated_gdking", "elder" },
            { "defeated_bonemass", "bonemass" },
            { "defeated_dragon", "moder" },
            { "defeated_goblinking", "yagluth" },
            { "defeated_queen", "queen" },
            { "defeated_fader", "fader" },
        };

        // Once a minute per crafter: bosses that fell since he last looked
        // become news he remembers.
        internal static void Tick(NpcActor a)
        {
            if (a == null || !a.Owned || a.Zdo == null || ZoneSystem.instance == null) return;
            if (NextLook.TryGetValue(a, out float next) && Time.time < next) return;
            // The table is wiped wholesale past 128 entries so dead crafters cannot pile up; a
            // wiped crafter simply looks again on his next tick.
            if (NextLook.Count > 128) NextLook.Clear();
            NextLook[a] = Time.time + 60f;

            // Bit i stands for row i of Bosses, so the rows must keep their order once masks are
            // stored on crafters.
            int mask = 0;
            for (int i = 0; i < Bosses.GetLength(0); i++)
                if (ZoneSystem.instance.GetGlobalKey(Bosses[i, 0])) mask |= 1 << i;

            // -1 means this crafter has never looked; his first look only records the mask,
            // because bosses killed before that are not news to him.
            int seen = NpcLocker.Int(a.Zdo, KKeys, -1);
            if (seen == mask) return;
            // Non-residents keep their mask current but remember nothing.
            if (!NpcResident.Is(a) || seen == -1) { NpcLocker.Put(a.Zdo, KKeys, mask); return; }
            // Without a memory the mask is left unwritten, so the same bosses come up as news once
            // a memory exists.
            if (NpcLocker.Get(a, NpcMemory.KMemory) == null) return;
            NpcLocker.Put(a.Zdo, KKeys, mask);

            for (int i = 0; i < Bosses.GetLength(0); i++)
                if ((mask & ~seen & (1 << i)) != 0)
                    NpcMemory.Remember(a, "news_boss_" + Bosses[i, 1], 0L, "");
        }

        private static float _nextLands;

        // When the player is somewhere his biome had not been, a settler near
        // him tells him about it, once each. The first time a player is seen,
        // the lands he already knows are only written down - that is not news.
        internal static void Lands()
        {
            if (Time.time < _nextLands) return;
            _nextLands = Time.time + 10f;

            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (!p.m_customData.TryGetValue(KLands, out string text))
            {
                HashSet<string> known = KnownBiome != null ? KnownBiome.GetValue(p) as HashSet<string> : null;
                List<string> have = new List<string>();
                foreach (Heightmap.Biome b in System.Enum.GetValues(typeof(Heightmap.Biome)))
                    if (Knows(known, b)) have.Add(b.ToString());
                string now = p.GetCurrentBiome().ToString();
                // The biome the player stands in on first sight counts as known too, so it never
                // turns up as news.
                if (!have.Contains(now)) have.Add(now);
                p.m_customData[KLands] = string.Join(",", have.ToArray());
                return;
            }

            List<string> all = Split(text);
            string pendingText;
            List<string> pending = Split(p.m_customData.TryGetValue(KPending, out pendingText) ? pendingText : "");
            Heightmap.Biome cur = p.GetCurrentBiome();
            string code = cur.ToString();
            // None is never news, and a land already pending is not queued a second time.
            if (cur != Heightmap.Biome.None && !all.Contains(code) && !pending.Contains(code))
            {
                pending.Add(code);
                // Pending is saved at once, so a land seen with no settler near is still told
                // later.
                p.m_customData[KPending] = string.Join(",", pending.ToArray());
            }
            if (pending.Count == 0) return;

            NpcActor teller = null;
            // Only settlers within 15 m can tell; the closest one wins.
            float best = 225f;     // 15 m, squared
            foreach (NpcActor a in NpcActor.Live)
            {
                if (a == null || !NpcResident.Is(a) || !a.Def.Settler) continue;
                float d = (a.transform.position - p.transform.position).sqrMagnitude;
                if (d < best) { best = d; teller = a; }
            }
            // With no teller the pending list stays as it is for the next 10 s check.
            if (teller == null) return;

            foreach (string land in pending)
            {
                string kind = "you_land_" + land.ToLowerInvariant();
                NpcMemory.Tell(teller, kind, p.GetPlayerID(), "");
                NpcMemory.TellHome(teller, kind, p.GetPlayerID(), "");
                all.Add(land);
            }
            p.m_customData[KLands] = string.Join(",", all.ToArray());
            // All pending lands were told together, so the list is cleared after the known list is
            // saved.
            p.m_customData[KPending] = "";
        }

        private static List<string> Split(string s)
        {
            return new List<string>(s.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries));
        }

        // Adds a raid theme to what they say while an event is near home.
        internal static void Themes(NpcActor a, Player p, List<KeyValuePair<string, float>> themes)
        {
            if (RaidNear(a)) themes.Add(new KeyValuePair<string, float>("raid_now", 75f));
        }

        internal static bool RaidNear(NpcActor a)
        {
            RandomEvent e = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null;
            return e != null && a != null && NpcResident.Is(a)
                && Utils.DistanceXZ(e.m_pos, NpcRules.Home(a)) < e.m_eventRange + 30f;
        }

        // Passes news to a crafter and to his home. (The kind is a memory key,
        // given the news_ prefix if it lacks it.)
        internal static void Tell(NpcActor a, string kind, string what)
        {
            if (a == null || string.IsNullOrEmpty(kind)) return;
            // Ordinal compare, so the prefix check does not depend on the current culture.
            if (!kind.StartsWith("news_", System.StringComparison.Ordinal)) kind = "news_" + kind;
            NpcMemory.Tell(a, kind, 0L, what);
            NpcMemory.TellHome(a, kind, 0L, what);
        }
    }
}
