/*
 * Picks, spawns and runs champions, the tougher named creatures tied to a player's errand, and
 * decides on the owner's client whether a kill counts. Roll chooses a creature and its stats from
 * the local biome tier and the player's stage, and Ensure spawns it with those mods written as a
 * string into its ZDO. ChampionLife attaches to any creature whose ZDO carries that string,
 * registers it in the Known map and drives auras, regeneration, the pack call and removal. The
 * Harmony patches read the same mods to fix level, damage, armour and the health fraction. On
 * death an RPC goes to every client, and only the owner's client credits or spends the errand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
namespace WeldaVex;
// A champion: an ordinary creature of the errand's lands, tougher and named, that
// the owner of an errand has to kill himself for it to count.
static class Champions
{
    /// <summary>
    /// ZDO key holding the string built by Mods.Code; Of and Parse read it back, and its presence
    /// is what makes a creature a champion for Put.
    /// </summary>
    internal const string Key = "RavenWatch_champ";
    // set once the pack has been summoned, so it happens only once
    internal const string PackKey = "RavenWatch_champPack";
    /// <summary>
    /// ZDO key for the network time in seconds at spawn, which the orphan check in
    /// ChampionLife.Update compares against OrphanDays.
    /// </summary>
    internal const string BornKey = "RavenWatch_champBorn";
    // set once the owner has struck the champion himself
    internal const string StruckKey = "RavenWatch_champStruck";
    /// <summary>
    /// In game days, converted to seconds through Power.GameDaySeconds before it is compared.
    /// </summary>
    internal static float OrphanDays = 5f;
    internal static float SpawnNear = 70f;
    // dying within this of the owner still credits the errand
    internal static float CreditRange = 100f;
    // Which creatures may be champions, by the tier of the lands they live in.
    static readonly string[][] ByTier =
    {
        new[] {"Greydwarf", "Boar", "Neck", "Greyling"},
        new[] {"Greydwarf_Elite", "Greydwarf_Shaman", "Troll", "Skeleton"},
        new[] {"Draugr", "Draugr_Elite", "Blob", "Abomination"},
        new[] {"Wolf", "Fenring", "StoneGolem", "Ulv"},
        new[] {"Goblin", "GoblinBrute", "GoblinShaman", "Lox"},
        new[] {"Seeker", "SeekerBrute"},
        new[] {"Charred_Melee", "Charred_Archer", "Morgen", "Asksvin"},
        new[] {"JotunWarrior", "JotunWitch", "TrollFrost",
               "Skeleton_DeepNorth", "GoblinDeepNorth"},
    };
    // What an ordinary creature of each tier is worth, relative to the first tier.
    static readonly float[] TierPower =
        { 1f, 2.2f, 4f, 7f, 11f, 17f, 26f, 38f };
    /// <summary>
    /// Base multiplier in Roll's power formula, so that a champion of the player's own tier is
    /// worth this many ordinary creatures.
    /// </summary>
    internal static float Toughness = 4f;
    /// <summary>
    /// Affix keys are what Roll picks and what Mods stores; the values are only display words,
    /// passed through Lang.T by Words.
    /// </summary>
    internal static readonly Dictionary<string, string> Affixes = new Dictionary<string, string>
    {
        {"fire", Lang.K("вогняний")}, {"frost", Lang.K("крижаний")},
        {"fast", Lang.K("швидкий")}, {"tough", Lang.K("броньований")},
        {"regen", Lang.K("живучий")}, {"pack", Lang.K("очільник зграї")},
    };
    // Master's name: two parts joined.
    internal static readonly string[] NickHead = Lang.Keys(new[]{
        "Крово", "Кісто", "Гнило", "Чорно", "Сиво", "Криво", "Залізно", "Мерзло",
        "Попело", "Гостро", "Рвано", "Сліпо"});
    /// <summary>
    /// Nick uses the hash modulo NickHead's length for the head and the quotient for the tail, so
    /// the two arrays need not be the same length.
    /// </summary>
    internal static readonly string[] NickTail = Lang.Keys(new[]{
        "зуб", "грив", "шкур", "гриз", "рик", "пазур", "хвіст", "лом", "пив", "вий",
        "лап", "різ"});
    /// <summary>
    /// Starts at the clamped tier and walks down, stopping at the first tier that has at least one
    /// prefab loaded; the result is empty if the scene is missing or no tier has any.
    /// </summary>
    internal static List<string> Plain(int tier)
    {
        var l = new List<string>();
        // The loop condition l.Count == 0 ends the walk once a tier has given any creature, so
        // lower tiers are never mixed in.
        for (int t = Mathf.Clamp(tier, 0, ByTier.Length - 1); t >= 0 && l.Count == 0; t--)
        {
            foreach (var c in ByTier[t])
            {
                if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(c) != null)
                {
                    l.Add(c);
                }
            }
        }
        return l;
    }
    /// <summary>
    /// Maps a biome to an index into ByTier and TierPower; biomes not listed, such as ocean, count
    /// as tier 0.
    /// </summary>
    internal static int TierOf(Heightmap.Biome b)
    {
        switch (b)
        {
            case Heightmap.Biome.Meadows:
                return 0;
            case Heightmap.Biome.BlackForest:
                return 1;
            case Heightmap.Biome.Swamp:
                return 2;
            case Heightmap.Biome.Mountain:
                return 3;
            case Heightmap.Biome.Plains:
                return 4;
            case Heightmap.Biome.Mistlands:
                return 5;
            case Heightmap.Biome.AshLands:
                return 6;
            case Heightmap.Biome.DeepNorth:
                return 7;
            default:
                return 0;
        }
    }

    /// <summary>
    /// The roll used when no creature is forced and no lord is wanted.
    /// </summary>
    internal static Mods Roll(Player p, Vector3 at) => Roll(p, at, "", false);

    // force: a creature asked for by name; an unknown name keeps the world's roll.
    // lord: two affixes, no pack, at least level 3 and triple health.
    internal static Mods Roll(Player p, Vector3 at, string force, bool lord)
    {
        // Without a world generator the tier falls back to 0.
        int t = WorldGenerator.instance != null
            ? TierOf(WorldGenerator.instance.GetBiome(at.x, at.z)) : 0;
        var pool = new List<string>();
        // A forced name must be a loaded prefab; if it is also found in ByTier, t becomes that
        // tier so the power ratio matches the creature rather than the ground.
        if (!string.IsNullOrEmpty(force) && ZNetScene.instance != null &&
            ZNetScene.instance.GetPrefab(force) != null)
        {
            pool.Add(force);
            for (int ct = 0; ct < ByTier.Length; ct++)
                if (System.Array.IndexOf(ByTier[ct], force) >= 0) { t = ct; break; }
        }
        // Runs only when the forced name was not accepted, and takes the same downward walk as
        // Plain; null comes back only when no tier has a loaded prefab.
        for (int j = t; j >= 0 && pool.Count == 0; j--)
            foreach (var c in ByTier[j])
                if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(c) != null)
                    pool.Add(c);
        if (pool.Count == 0) return null;
        var m = new Mods { Who = pool[UnityEngine.Random.Range(0, pool.Count)] };
        // The player's stage indexes TierPower, clamped into its eight entries.
        int ip = Mathf.Clamp(Stage.Of(p), 0, TierPower.Length - 1);
        // Power compares the player's tier to the creature's tier, floored at 1: stage 0 in
        // Meadows gives 4·1/1 = 4, stage 7 in Meadows gives 4·38/1 = 152, and stage 0 in DeepNorth
        // gives 4/38, which is raised to 1.
        float power = Mathf.Max(1f, Toughness * TierPower[ip] / TierPower[t]);
        // Level is 1 + log2(power), rounded and clamped to 2..6: power 4 gives 3, power 152 gives
        // 8.25, which is clamped to 6, and power 1 gives 1, which is raised to 2.
        m.Level = Mathf.Clamp(Mathf.RoundToInt(1f + Mathf.Log(power, 2f)), 2, 6);
        // Per-level health share, so that Hp·Level recovers power: 4/3 ≈ 1.33, 152/6 ≈ 25.3.
        m.Hp = Mathf.Max(1f, power / m.Level);
        // Total hitting strength grows with the square root of power: power 4 gives 3, power 152
        // gives about 18.5.
        float strength = Mathf.Sqrt(power) * 1.5f;
        // Divided by the level factor that ChampionDamagePatch multiplies back in, so the final
        // factor equals strength: level 3 gives 3/2 = 1.5, and the patch returns 2·1.5 = 3.
        m.Dmg = Mathf.Max(1f, strength / (1f + 0.5f * (m.Level - 1)));
        var pick = new List<string>(Affixes.Keys);
        // Players at stage 3 and above, and lords, get two distinct affixes; the rest get one.
        int n = (ip >= 3 || lord) ? 2 : 1;
        // a lord summons no pack
        if (lord) pick.Remove("pack");
        for (int i = 0; i < n && pick.Count > 0; i++)
        {
            var a = pick[UnityEngine.Random.Range(0, pick.Count)];
            pick.Remove(a);
            m.Aff.Add(a);
        }
        // Lord is added as an affix after the pick, so it never takes one of the rolled slots and
        // Name and Auras can see it.
        if (lord)
        {
            m.Aff.Add("lord");
            m.Level = Mathf.Max(m.Level, 3);
            m.Hp *= 3f;
        }
        return m;
    }
    // living champions, so lookups cost no scene search
    static readonly Dictionary<Character, ChampionLife> Known =
        new Dictionary<Character, ChampionLife>();
    /// <summary>
    /// Called from ChampionLife.Put; Forget is called from its OnDestroy, so the map holds only
    /// live components.
    /// </summary>
    internal static void Know(Character c, ChampionLife l)
    {
        if (c != null) Known[c] = l;
    }
    internal static void Forget(Character c)
    {
        if (c != null) Known.Remove(c);
    }

    /// <summary>
    /// A plain dictionary lookup that never touches the ZDO, which is why the per-hit patches use
    /// it through Fast rather than Of.
    /// </summary>
    internal static ChampionLife Life(Character c)
    {
        ChampionLife l;
        return (c != null && Known.TryGetValue(c, out l) &&
                l != null)
            ? l
            : null;
    }

    /// <summary>
    /// Mods as parsed when the component was attached; later changes to the ZDO string are not seen
    /// here.
    /// </summary>
    internal static Mods Fast(Character c)
    {
        var l = Life(c);
        return l != null ? l.M : null;
    }
    // a real boss, not a champion made into one
    internal static bool TrueBoss(Character c) =>
        c != null && c.IsBoss() && Fast(c) == null;
    /// <summary>
    /// Lets hot patches skip all lookups while no champion is alive.
    /// </summary>
    internal static bool Any => Known.Count > 0;

    /// <summary>
    /// Returns the closest live champion strictly inside reach, or null.
    /// </summary>
    internal static Character Nearest(Vector3 at, float reach)
    {
        Character best = null;
        // Compares squared distances, and r shrinks to each better match so later candidates must
        // be closer.
        float r = reach * reach;
        foreach (var kv in Known)
        {
            var c = kv.Key;
            if (c == null || c.IsDead()) continue;
            float d = (c.transform.position - at).sqrMagnitude;
            if (d < r) { r = d; best = c; }
        }
        return best;
    }

    // whether the champion's owner is within CreditRange of the given point
    internal static bool OwnerNear(Mods m, Vector3 at, bool alive = true)
    {
        // An owner with several player objects counts if any of them is close enough; with alive
        // false, a dead owner still counts as near.
        foreach (var p in Player.GetAllPlayers())
        {
            if (p == null || alive && p.IsDead()) continue;
            if (p.GetPlayerID() != m.Owner) continue;
            if ((p.transform.position - at).sqrMagnitude <= CreditRange * CreditRange) return true;
        }
        return false;
    }

    // Marks the champion as struck by its owner; written on the ZDO owner only.
    internal static void Struck(Character c, Player by)
    {
        // Any is checked first so blows on ordinary creatures cost no lookup; any player other
        // than the owner is ignored.
        var m = Any ? Fast(c) : null;
        if (m == null || by.GetPlayerID() != m.Owner) return;
        var nv = c.GetComponent<ZNetView>();
        // Only the ZDO owner may write, and the flag is set once and never cleared here.
        if (nv != null && nv.IsValid() && nv.IsOwner() && !nv.GetZDO().GetBool(StruckKey, false))
            nv.GetZDO().Set(StruckKey, true);
    }
    internal static bool OwnerStruck(Character c)
    {
        // Readable on any client, since the flag lives in the shared ZDO.
        var nv = c != null ? c.GetComponent<ZNetView>() : null;
        return nv != null && nv.IsValid() && nv.GetZDO().GetBool(StruckKey, false);
    }
    // all mods live in the ZDO
    internal static Mods Of(Character c)
    {
        // Players never carry champion mods; creatures with no view, an invalid view or no string
        // return null.
        if (c == null || c is Player) return null;
        var nv = c.GetComponent<ZNetView>();
        var zd = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        if (zd == null) return null;
        return Mods.Parse(zd.GetString(Key, ""));
    }

    /// <summary>
    /// Unknown affixes, including lord, have no entry and are left out of the list.
    /// </summary>
    internal static string Words(Mods m)
    {
        var l = new List<string>();
        foreach (var a in m.Aff)
            if (Affixes.TryGetValue(a, out var s)) l.Add(Lang.T(s));
        return string.Join(", ", l.ToArray());
    }

    /// <summary>
    /// A set title wins; otherwise the name is derived from the mods alone, so every client shows
    /// the same nick for the same champion.
    /// </summary>
    internal static string Nick(Mods m)
    {
        if (m.Title.Length > 0) return Lang.T(m.Title);
        // Hp is written with the invariant culture so the hashed text does not depend on locale,
        // and the mask clears the sign bit so the indices below are never negative.
        int h = (((m.Who + "|" + m.Level + "|" +
            m.Hp.ToString("0.##", CultureInfo.InvariantCulture) + "|" +
            string.Join("+", m.Aff.ToArray())).GetStableHashCode()) & 0x7fffffff);
        // With 12 heads, h = 30 gives head 30 % 12 = 6 and tail (30/12) % 12 = 2.
        return Lang.T(NickHead[h % NickHead.Length]) +
               Lang.T(NickTail[(h / NickHead.Length) % NickTail.Length]);
    }

    /// <summary>
    /// One star per level above 1: level 3 shows two stars, level 1 shows none.
    /// </summary>
    internal static string Stars(Mods m) => new string('★', Mathf.Max(0, m.Level - 1));

    // 'nick, lord/chief ★★' — nick first, because a name is what a player remembers; pack leaders are never called lords
    internal static string Name(Mods m) =>
        Nick(m) + ", " + (m.Has("lord") ? Lang.T("охоронець") : Lang.T("ватажок")) + " " + Stars(m);

    /// <summary>
    /// Name of the RPC that Died sends to every peer and OnDead receives.
    /// </summary>
    internal const string RpcDead = "RavenWatch_ChampDead";
    /// <summary>
    /// Key in the player's m_customData listing, separated by '|', the errand ids whose champion
    /// died without credit.
    /// </summary>
    internal const string SpentKey = "RavenWatch_champSpent";

    // The only birth funnel.
    internal static Character Ensure(Player p, string stamp, Vector3 at, Mods m)
    {
        // Returns an existing live champion with this stamp and owner, so calling again never
        // spawns a second one.
        var found = Find(stamp, p != null ? p.GetPlayerID() : 0);
        if (found != null) return found;
        // Spawning waits until the area around the point is loaded; null means try later.
        if (p == null || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(at)) return null;
        var prefab = ZNetScene.instance.GetPrefab(m.Who);
        if (prefab == null) { Errands.Log("champion: no creature " + m.Who); return null; }
        var where = at;
        // Places it half a unit above the ground height at that x and z, keeping the y that was
        // passed in only when no zone system exists.
        if (ZoneSystem.instance != null) where.y = ZoneSystem.instance.GetGroundHeight(at) + 0.5f;
        m.Owner = p.GetPlayerID(); m.Id = stamp;
        // A champion respawned after an uncredited death carries Spent, which Code writes as sp=1.
        m.Spent = WasSpent(p, stamp);
        var go = UnityEngine.Object.Instantiate(prefab, where,
            Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        var ch = go.GetComponent<Character>();
        var nv = go.GetComponent<ZNetView>();
        if (ch == null || nv == null || !nv.IsValid()) { UnityEngine.Object.Destroy(go); return null; }
        // Must precede SetLevel and Put: Character.Awake already ran inside Instantiate while the
        // key was absent, so until now Put and the level patch saw no mods.
        nv.GetZDO().Set(Key, m.Code());
        if (ZNet.instance != null) nv.GetZDO().Set(BornKey, (long)ZNet.instance.GetTimeSeconds());
        // ChampionOwn.Claim is given the ZDO right after the mods and birth time are written.
        ChampionOwn.Claim(nv.GetZDO());
        // SetLevel triggers ChampionLevelPatch, which now finds the mods and calls
        // ChampionOwn.Keep.
        ch.SetLevel(m.Level);
        ch.SetHealth(ch.GetMaxHealth());
        // Put attaches ChampionLife, registers the creature in Known and applies scale, speed and
        // auras.
        ChampionLife.Put(ch);
        Errands.Log("champion " + m.Code() + " at " + Mathf.RoundToInt(where.x) + " " +
                    Mathf.RoundToInt(where.z) + ", health " + Mathf.RoundToInt(ch.GetMaxHealth()));
        return ch;
    }

    /// <summary>
    /// Scans only the Known map, skipping dead or destroyed creatures.
    /// </summary>
    internal static Character Find(string stamp, long owner)
    {
        foreach (var kv in Known)
        {
            var ch = kv.Key;
            if (ch == null || kv.Value == null || ch.IsDead()) continue;
            var m = kv.Value.M;
            if (m != null && m.Id == stamp && m.Owner == owner) return ch;
        }
        return null;
    }

    /// <summary>
    /// Reads the mods from the ZDO, so the death can be reported even if the component is gone.
    /// </summary>
    internal static void Died(Character c)
    {
        var m = Of(c);
        if (m == null || ZRoutedRpc.instance == null) return;
        var pkg = new ZPackage();
        pkg.Write(m.Owner);
        pkg.Write(m.Id);
        pkg.Write(c.transform.position);
        // The struck flag is written last; OnDead treats a package that ends before it as struck.
        pkg.Write(OwnerStruck(c));
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcDead, pkg);
    }

    /// <summary>
    /// Undoes the world's active-boss count for a boss being removed without dying.
    /// </summary>
    internal static void Uncount(Character c, ZNetView nv)
    {
        if (c == null || !c.IsBoss() || nv == null || !nv.IsValid()) return;
        // Only a creature whose ZDO says it was counted is uncounted.
        if (!nv.GetZDO().GetBool(ZDOVars.s_bossCount, false) || ZoneSystem.instance == null) return;
        ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out float n);
        // The global key is floored at zero.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.activeBosses, Mathf.Max(0f, n - 1f));
        // Clears the flag so a second call on the same creature does nothing.
        nv.GetZDO().Set(ZDOVars.s_bossCount, false);
    }

    internal static void Register()
    {
        // Needs ZRoutedRpc.instance to exist when called.
        ZRoutedRpc.instance.Register<ZPackage>(RpcDead, OnDead);
    }

    // the owner's own client decides the credit, by everything he saw — range,
    // being alive there, whether he struck the champion himself.
    static void OnDead(long sender, ZPackage pkg)
    {
        long owner = pkg.ReadLong();
        string id = pkg.ReadString();
        var me = Player.m_localPlayer;
        // Every other client drops the message here; a package ending after the id has no position
        // and is ignored.
        if (me == null || me.GetPlayerID() != owner || pkg.GetPos() >= pkg.Size()) return;
        var pos = pkg.ReadVector3();
        // Short-circuits to true when the bool is missing, so an older package still counts as
        // struck.
        bool struck = pkg.GetPos() >= pkg.Size() || pkg.ReadBool();
        float d = Vector3.Distance(me.transform.position, pos);
        // The owner's own position and death state on his client decide range, using CreditRange.
        if (me.IsDead() || d > CreditRange)
        {
            Errands.Log("champion " + id + " killed " + Mathf.RoundToInt(d) + " m from you" +
                        (me.IsDead() ? " (you were dead)" : "") + ": not counted");
            if (Errands.Wants(me, id))
                RavenMsg.Center(me, Lang.T("Ватажок упав без тебе — Одін зараховує, лише коли ти жив{ий|а} поруч. Повернись у позначене коло: там з'явиться інший, але вже без золота."), 1);
            // The id is spent even when the errand no longer wants it, so a later respawn for it
            // is marked Spent.
            Spend(me, id);
            return;
        }
        if (!struck)
        {
            Errands.Log("champion " + id + " killed with no blow of yours: not counted");
            if (Errands.Wants(me, id))
                RavenMsg.Center(me, Lang.T("Ватажка вбили без твого удару — Одін зараховує, лише коли ти сам{|а} б'єшся з ним. У позначеному колі з'явиться інший, але вже без золота."), 1);
            Spend(me, id);
            return;
        }
        // Credit goes to the errand, the nickname tracker and the story bus, in that order.
        Errands.OnChampion(id);
        Nicks.OnChampion(me);
        StoryBus.Raise("champion", id, 0);
    }
    // SpentKey: ids of champions that died without credit, remembered on the owner's
    // player; only the last six are kept.
    static void Spend(Player p, string id)
    {
        // A missing entry is treated as an empty list.
        string s; if (!p.m_customData.TryGetValue(SpentKey, out s)) s = "";
        // Wrapping both sides in '|' matches whole ids only, so "a1" is not found inside "a12"; a
        // duplicate id leaves the list unchanged.
        if (("|" + s + "|").Contains("|" + id + "|")) return;
        var l = new List<string>(s.Split(new[] { '|' },
StringSplitOptions.RemoveEmptyEntries));
        // Appended at the end, so the loop below drops the oldest ids once there are more than
        // six.
        l.Add(id);
        while (l.Count > 6) l.RemoveAt(0);
        p.m_customData[SpentKey] = string.Join("|", l.ToArray());
    }

    /// <summary>
    /// Uses the same whole-id match as Spend; a null player has spent nothing.
    /// </summary>
    internal static bool WasSpent(Player p, string id)
    {
        string s;
        return p != null && p.m_customData.TryGetValue(SpentKey, out s) &&
               ("|" + s + "|").Contains("|" + id + "|");
    }

    /// <summary>
    /// Holds one champion's rolled stats and identity; Code and Parse turn it into the ZDO string
    /// and back.
    /// </summary>
    internal sealed class Mods
    {
        public string Id = "", Who = "", Title = "";
        public int Level = 2;
        public float Hp = 1f, Dmg = 1f;
        public readonly List<string> Aff = new List<string>();
        // player id of the errand's owner
        public long Owner;
        // an earlier champion of this errand already died without credit
        public bool Spent;

        internal bool Has(string a) => Aff.Contains(a);

        /// <summary>
        /// Fields are separated by ';' and key=value; affixes are joined by '+'; numbers use the
        /// invariant culture so every client parses them alike, and the title and spent flag are
        /// written only when set.
        /// </summary>
        internal string Code() => "owner=" + Owner + ";id=" + Id + ";who=" + Who + ";lvl=" + Level +
            ";hp=" + Hp.ToString("0.##", CultureInfo.InvariantCulture) +
            ";dmg=" + Dmg.ToString("0.##", CultureInfo.InvariantCulture) +
            ";aff=" + string.Join("+", Aff.ToArray()) +
            (Title.Length > 0 ? ";t=" + Title : "") +
            (Spent ? ";sp=1" : "");

        /// <summary>
        /// Null or empty input gives null; tokens without '=' or with an empty key are skipped,
        /// unknown keys are ignored, and absent keys keep the defaults above.
        /// </summary>
        internal static Mods Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var m = new Mods();
            foreach (var tok in s.Split(';'))
            {
                int i = tok.IndexOf('=');
                // An index of 0 means an empty key, and -1 means no '='.
                if (i <= 0) continue;
                string k = tok.Substring(0, i), v = tok.Substring(i + 1);
                switch (k)
                {
                    case "owner":
                        long.TryParse(v, out m.Owner);
                        break;
                    case "id":
                        m.Id = v;
                        break;
                    case "who":
                        m.Who = v;
                        break;
                    case "lvl":
                        // Errands.I is called with 2 as its second argument; the result is clamped
                        // to 1..10.
                        m.Level = Mathf.Clamp(Errands.I(v, 2), 1, 10);
                        break;
                    case "hp":
                        // Hp and Dmg come from Errands.F with 1 as its second argument and are
                        // floored at 0.1.
                        m.Hp = Mathf.Max(0.1f, Errands.F(v, 1f));
                        break;
                    case "dmg":
                        m.Dmg = Mathf.Max(0.1f, Errands.F(v, 1f));
                        break;
                    case "aff":
                        foreach (var a in v.Split('+'))
                            if (a.Length > 0) m.Aff.Add(a);
                        break;
                    case "t":
                        m.Title = v;
                        break;
                    case "sp":
                        m.Spent = v == "1";
                        break;
                }
            }

            return m;
        }
    }
}

// Runs on every living champion: look, auras, regeneration, pack and clean-up.
sealed class ChampionLife : MonoBehaviour
{
    /// <summary>
    /// The creature, its network view and its mods, set by Put right after AddComponent.
    /// </summary>
    Character _c;
    ZNetView _nv;
    Champions.Mods _m;
    /// <summary>
    /// Time.time deadlines: _next gates the finished-errand check, _nextOrphan the orphan check,
    /// _nextHeal regeneration and _nextOwn ChampionOwn.Keep; _lastHurt and _lastHealth detect
    /// damage between frames.
    /// </summary>
    float _next, _lastHurt, _lastHealth, _nextHeal, _nextOwn, _nextOrphan;
    /// <summary>
    /// Affix to effect template name and an optional hex colour; an empty colour keeps the
    /// template's own.
    /// </summary>
    static readonly Dictionary<string, KeyValuePair<string, string>> AuraOf =
        new Dictionary<string, KeyValuePair<string, string>>
        {
            {"fire", new KeyValuePair<string, string>("game:vfx_Burning", "")},
            {"frost", new KeyValuePair<string, string>("game:vfx_Frost", "")},
            {"regen", new KeyValuePair<string, string>("ours:runes", "7CFF7A")},
            {"tough", new KeyValuePair<string, string>("ours:runes", "B8C2CC")},
            {"fast", new KeyValuePair<string, string>("ours:streak", "CFE8FF")},
            { "pack", new KeyValuePair<string, string>("ours:smoke", "7A1E1E") },
            { "lord", new KeyValuePair<string, string>("ours:runes", "FFC860") },
        };

    /// <summary>
    /// The mods parsed when the component was attached; Champions.Fast returns these.
    /// </summary>
    internal Champions.Mods M => _m;

    string _name;

    internal string Name
    {
        get
        {
            // Built once and cached, since the mods held here do not change after Put.
            if (_name != null) return _name;
            var words = Champions.Words(_m);
            _name = "<color=#FFB040>" + Champions.Name(_m) + "</color>" +
                    (words.Length > 0 ? " · " + words : "");
            return _name;
        }
    }

    /// <summary>
    /// Keeps the Known map from holding destroyed creatures.
    /// </summary>
    void OnDestroy() => Champions.Forget(_c);

/// <summary>
/// Adds one looping effect child per affix that has an entry in AuraOf; any exception is logged and
/// stops the remaining auras.
/// </summary>
void Auras()
{
try
{
// The creature's centre point in the champion's local space, so each effect sits at the body's
// middle and moves with it.
var o = transform.InverseTransformPoint(_c.GetCenterPoint());
foreach (var a in _m.Aff)
{
KeyValuePair<string, string> kv;
// Affixes with no entry, or with a template FxLib cannot supply, get no effect.
if (!AuraOf.TryGetValue(a, out kv)) continue;
var go0 = FxLib.Template(kv.Key);
if (go0 == null)
continue;
var go = UnityEngine.Object.Instantiate(go0, transform, false);
go.name = "RavenWatch_ChampionAura_" + a;
go.hideFlags = HideFlags.None;
go.transform.localPosition = o;
// Forces every particle system, including inactive ones, to loop so the aura lasts as long as the
// creature.
foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
{
var main = ps.main;
main.loop = true;
}
go.SetActive(true);
Color c;
if (kv.Value.Length > 0 && ColorUtility.TryParseHtmlString(
"#" + kv.Value, out c))
go.AddComponent<WsFx>().Recolor(true, c);
}
}
catch (System.Exception e) { Errands.Log("champion aura: " + e.Message); }
}

    // Attaches the component to a creature whose ZDO carries champion mods.
    internal static void Put(Character c)
    {
        // Both the Awake patch and Ensure call this; the component check stops a second attach,
        // which would scale the creature twice.
        if (c == null || c.GetComponent<ChampionLife>() != null) return;
        var m = Champions.Of(c);
        if (m == null) return;
        var addon = c.gameObject.AddComponent<ChampionLife>();
        addon._c = c;
        addon._nv = c.GetComponent<ZNetView>();
        addon._m = m;
        Champions.Know(c, addon);
        // only a modest stretch
        c.transform.localScale *= m.Has("lord") ? 1.6f : 1.2f;
        // A lord is marked as a boss; TrueBoss still tells it apart because it is in Known.
        if (m.Has("lord")) c.m_boss = true;
        // Fast raises base and run speed by 35% and walk speed by 20%.
        if (m.Has("fast"))
        {
            c.m_speed *= 1.35f;
            c.m_runSpeed *= 1.35f;
            c.m_walkSpeed *= 1.2f;
        }

        // Seeds the damage detection so the first Update does not read a drop.
        addon._lastHealth = c.GetHealth();
        addon.Auras();
    }

    /// <summary>
    /// Runs on every client; ChampionOwn.Keep is called once a second on each, and only the ZDO
    /// owner goes past the ownership check.
    /// </summary>
    void Update()
    {
        if (_c == null || _nv == null || !_nv.IsValid() || _c.IsDead()) return;
        if (Time.time >= _nextOwn) { _nextOwn = Time.time + 1f; ChampionOwn.Keep(_c, _m); }
        float now0 = Time.time;
        // A champion whose errand is finished is removed by its owner's client.
        if (now0 >= _next)
        {
            _next = now0 + 5f;
            var me = Player.m_localPlayer;
            // Checked every five seconds, only on the owner's client, once his errand no longer
            // wants this id.
            if (me != null && me.GetPlayerID() == _m.Owner && !Errands.Wants(me, _m.Id))
            {
                Errands.Log("champion of a finished errand gone: " + _m.Who);
                // Ownership is claimed first so the uncount write and the destroy go through this
                // client.
                if (!_nv.IsOwner()) _nv.ClaimOwnership();
                Champions.Uncount(_c, _nv);
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
        }

        // Everything below changes the world and runs only on the ZDO owner.
        if (!_nv.IsOwner()) return;
        float now = Time.time;
        // A champion older than OrphanDays with no owner nearby is removed.
        if (now >= _nextOrphan)
        {
            // Checked every 30 seconds; a birth time of 0, for a creature without BornKey, never
            // expires.
            _nextOrphan = now + 30f;
            long born = _nv.GetZDO().GetLong("RavenWatch_champBorn", 0L);
            // Removed when older than OrphanDays in game seconds and no player object of the
            // owner, alive or dead, is within CreditRange.
            if (born > 0L && ZNet.instance != null &&
                ZNet.instance.GetTimeSeconds() - born >
                    Champions.OrphanDays * Power.GameDaySeconds() &&
                !Champions.OwnerNear(_m, transform.position, false))
            {
                Errands.Log("champion left without its owner gone: " + _m.Who);
                Champions.Uncount(_c, _nv);
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
        }

        float h = _c.GetHealth(), max = _c.GetMaxHealth();
        // Any drop of more than 0.01 since the last frame counts as being hurt and restarts the
        // regeneration delay.
        if (h < _lastHealth - 0.01f) _lastHurt = Time.time;
        _lastHealth = h;
        // Regeneration starts 8 seconds after the last hurt and ticks once a second.
        if (_m.Has("regen") && Time.time - _lastHurt > 8f && h < max && Time.time >= _nextHeal)
        {
            _nextHeal = Time.time + 1f;
            // 2% of max health per tick, so a champion with 1000 max health regains 20 a second
            // and fills from empty in 50 seconds.
            _c.Heal(max * 0.02f, false);
        }

        // Below half health the pack leader calls two of his kind. The flag is in
        // its ZDO, so it happens once.
        if (_m.Has("pack") && h < max * 0.5f &&
            !_nv.GetZDO().GetBool(Champions.PackKey, false))
        {
            // The flag is set before spawning, so a missing prefab still spends the pack call.
            _nv.GetZDO().Set(Champions.PackKey, true);
            var prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(_m.Who) : null;
            if (prefab != null)
                for (int i = 0; i < 2; i++)
                {
                    // Yaws of 90° and 270° applied to world forward place the two spawns 3 m away
                    // along world +x and −x, whatever way the champion faces.
                    var at = transform.position +
                             Quaternion.Euler(0f, i * 180f + 90f, 0f) * Vector3.forward * 3f;
                    UnityEngine.Object.Instantiate(prefab, at, transform.rotation);
                }
        }
    }
}

/// <summary>
/// Runs on every creature's Awake, including ones loaded from the network, so a champion found in
/// the world regains its component.
/// </summary>
[HarmonyPatch(typeof(Character), "Awake")]
static class ChampionAwakePatch
{
    /// <summary>
    /// Exceptions are passed to PatchGuard.Fail.
    /// </summary>
    static void Postfix(Character __instance)
    {
        try
        {
            ChampionLife.Put(__instance);
        }
        catch (System.Exception e) { PatchGuard.Fail("ChampionAwakePatch", e); }
    }
}

// Keeps the champion's health fraction across a change of its max health.
[HarmonyPatch(typeof(Character), "SetMaxHealth")] static class ChampionMaxHealthPatch
{
    /// <summary>
    /// Runs before other prefixes, and records the health fraction while the old max health is
    /// still in place.
    /// </summary>
    [HarmonyPriority(Priority.First)] static void Prefix(Character __instance, out float __state)
    {
        // Minus one tells the postfix that this creature is not a champion or the read failed.
        __state = -1f;
        try
        {
            if (__instance is Player || Champions.Of(__instance) == null) return;
            float max = __instance.GetMaxHealth();
            // A max of zero is treated as full health; otherwise 600 of 1200 gives 0.5.
            __state = max > 0f ? Mathf.Clamp01(__instance.GetHealth() / max) : 1f;
        }
        catch (System.Exception e) { PatchGuard.Fail("ChampionMaxHealthPatch", e); }
    }
    /// <summary>
    /// Runs after other postfixes and hands the saved fraction to ChampionOwn.Health.
    /// </summary>
    [HarmonyPriority(Priority.Last)] static void Postfix(Character __instance, float __state)
    {
        try
        {
            // Skips creatures the prefix left at minus one.
            if (__state < 0f) return;
            var m = Champions.Of(__instance);
            if (m != null) ChampionOwn.Health(__instance, m, __state);
        }
        catch (System.Exception e) { PatchGuard.Fail("ChampionMaxHealthPatch", e); }
    }
}


// The damage a champion deals: its level factor times its own multiplier.
[HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
static class ChampionDamagePatch
{
    /// <summary>
    /// Runs after other postfixes and replaces the level damage factor of any attack made by a
    /// champion.
    /// </summary>
    [HarmonyPriority(Priority.Last)] static void Postfix(Humanoid ___m_character, ref float __result)
    {
        try
        {
            if (!Champions.Any) return;
            var m = Champions.Fast(___m_character);
            // Level 3 with Dmg 1.5 gives (1 + 0.5·2)·1.5 = 3; a level of 1 or less leaves just
            // Dmg.
            if (m != null) __result = (1f + 0.5f * Mathf.Max(0, m.Level - 1)) * m.Dmg;
        }
        catch (System.Exception e) { PatchGuard.Fail("ChampionDamagePatch", e); }
    }
}


// Reasserts the champion's level and health after any SetLevel.
[HarmonyPatch(typeof(Character), "SetLevel")]
static class ChampionLevelPatch
{
    /// <summary>
    /// Runs after other postfixes, so ChampionOwn.Keep has the last word after any SetLevel,
    /// including the one in Ensure.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(Character __instance)
    {
        try
        {
            // Players are skipped before the ZDO read.
            if (__instance is Player) return;
            var m = Champions.Of(__instance);
            if (m != null) ChampionOwn.Keep(__instance, m);
        }
        catch (System.Exception e) { PatchGuard.Fail("ChampionLevelPatch", e); }
    }
}

// Champions wear no body armour.
[HarmonyPatch(typeof(Character), "GetBodyArmor")]
static class ChampionArmorPatch
{
    /// <summary>
    /// Runs after other postfixes, so any armour they add to a champion is dropped as well.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(Character __instance, ref float __result)
    {
        try
        {
            if (!Champions.Any) return;
            // Uses the Known map, so this applies only once ChampionLife is attached.
            if (Champions.Fast(__instance) != null) __result = 0f;
        }
        catch (System.Exception e) { PatchGuard.Fail("ChampionArmorPatch", e); }
    }
}
