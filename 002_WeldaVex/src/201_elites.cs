/*
 * Creates, tracks and credits errand champions: stronger copies of ordinary creatures whose
 * modifiers travel as a text record in the creature's ZDO under Key. Roll picks the creature and
 * its stats, Ensure spawns it and writes the record, and ChampionLife.Put reads the record back to
 * attach a component and register it in Known. The Harmony patches use that record or registry to
 * scale health and damage and to note the local player's hits. When one dies, Died broadcasts
 * owner, id and position, and OnDead credits the errand only to a nearby, living owner who has hit
 * it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // The champions errands send: larger, tougher creatures with a few
    // affixes, credited only to the one they were sent for.
    internal static class Champions
    {
        /// <summary>
        /// The champion's modifiers; Code and Parse turn them into the ZDO string and back, so any
        /// field added here needs a key in both.
        /// </summary>
        internal sealed class Mods
        {
            public long Owner;
            public string Id = "";
            public string Who = "";
            public string Title = "";
            public int Level = 2;
            public float Hp = 1f;
            public float Dmg = 1f;
            public readonly List<string> Aff = new List<string>();

            internal bool Has(string a) { return Aff.Contains(a); }

            /// <summary>
            /// Numbers use the invariant culture so the decimal point is always '.', whatever the
            /// machine's locale; e.g. "owner=7;id=a;who=Boar;lvl=5;hp=3.2;dmg=2;aff=fire".
            /// </summary>
            internal string Code()
            {
                return "owner=" + Owner + ";id=" + Id + ";who=" + Who
                    + ";lvl=" + Level
                    + ";hp=" + Hp.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                    + ";dmg=" + Dmg.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                    + ";aff=" + string.Join("+", Aff.ToArray())
                    + (Title.Length > 0 ? ";t=" + Title : "");
            }

            /// <summary>
            /// Returns null for a null or empty string, skips parts with no '=' or an empty key,
            /// ignores unknown keys, and lets a repeated key overwrite, except aff, which appends.
            /// </summary>
            internal static Mods Parse(string s)
            {
                if (string.IsNullOrEmpty(s)) { return null; }
                Mods m = new Mods();
                foreach (string part in s.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0) { continue; }
                    string k = part.Substring(0, eq);
                    string v = part.Substring(eq + 1);
                    switch (k)
                    {
                        case "owner":
                            // On a bad number TryParse leaves Owner at 0.
                            long.TryParse(v, out m.Owner);
                            break;
                        case "id":
                            m.Id = v;
                            break;
                        case "who":
                            m.Who = v;
                            break;
                        case "lvl":
                            // Level is held to 1..10, and hp and dmg below to 0.1, whatever the
                            // stored text says.
                            m.Level = Mathf.Clamp(Errands.I(v, 2), 1, 10);
                            break;
                        case "hp":
                            m.Hp = Mathf.Max(0.1f, Errands.F(v, 1f));
                            break;
                        case "dmg":
                            m.Dmg = Mathf.Max(0.1f, Errands.F(v, 1f));
                            break;
                        case "aff":
                            foreach (string a in v.Split('+'))
                            { if (a.Length > 0) { m.Aff.Add(a); } }
                            break;
                        case "t":
                            m.Title = v;
                            break;
                    }
                }
                return m;
            }
        }

        // The creatures of each tier, from the Meadows up.
        private static readonly string[][] ByTier = {
            new[] { "Greydwarf", "Boar", "Neck", "Greyling" },
            new[] { "Greydwarf_Elite", "Greydwarf_Shaman", "Troll", "Skeleton" },
            new[] { "Draugr", "Draugr_Elite", "Blob", "Abomination" },
            new[] { "Wolf", "Fenring", "StoneGolem", "Ulv" },
            new[] { "Goblin", "GoblinBrute", "GoblinShaman", "Lox" },
            new[] { "Seeker", "SeekerBrute" },
            new[] { "Charred_Melee", "Charred_Archer", "Morgen", "Asksvin" }
        };

        /// <summary>
        /// Maps a biome to its row in ByTier; AshLands and DeepNorth share the top row, and any
        /// unlisted biome counts as the Meadows.
        /// </summary>
        internal static int TierOf(Heightmap.Biome b)
        {
            switch (b)
            {
                case Heightmap.Biome.Meadows: return 0;
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Swamp: return 2;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                case Heightmap.Biome.AshLands:
                case Heightmap.Biome.DeepNorth: return 6;
                default: return 0;
            }
        }

        /// <summary>
        /// No forced creature and no lord.
        /// </summary>
        internal static Mods Roll(Player p, Vector3 at)
        {
            return Roll(p, at, "", false);
        }

        internal static float SpawnNear = 70f;
        internal const string Key = "RavenWatch_champ";
        internal const string PackKey = "RavenWatch_champPack";
        internal const string RpcDead = "RavenWatch_ChampDead";
        internal const string StruckKey = "RavenWatch_champHit";
        /// <summary>
        /// Strength per tier; the ratio of the player's stage to the place's tier decides how much
        /// tougher the champion is.
        /// </summary>
        private static readonly float[] TierPower = { 1f, 2.2f, 4f, 7f, 11f, 17f, 26f };
        internal static float Toughness = 4f;

        internal static readonly Dictionary<string, string> Affixes
            = new Dictionary<string, string> {
                { "fire", Lang.K("вогняний") }, { "frost", Lang.K("крижаний") },
                { "fast", Lang.K("швидкий") }, { "tough", Lang.K("броньований") },
                { "regen", Lang.K("живучий") }, { "pack", Lang.K("ватажок зграї") }
            };

        /// <summary>
        /// The biome under the spot sets the tier unless a forced creature is given. Worked
        /// example: Meadows (tier 0), stage 2, Toughness 4: need = 4*4/1 = 16, level = round(1 +
        /// log2 16) = 5, Hp = 16/5 = 3.2, Dmg = sqrt(16)*1.5 / (1 + 0.5*4) = 2. A stage 0 player in
        /// the Plains gets need 1, so level 2, Hp 1, Dmg 1.
        /// </summary>
        internal static Mods Roll(Player p, Vector3 at, string force, bool lord)
        {
            int tier = WorldGenerator.instance != null
                ? TierOf(WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false)) : 0;
            List<string> options = new List<string>();
            // A forced creature is used only if its prefab exists; if it is listed in ByTier, its
            // own tier replaces the biome's.
            if (!string.IsNullOrEmpty(force) && ZNetScene.instance != null
                && ZNetScene.instance.GetPrefab(force) != null)
            {
                options.Add(force);
                for (int i = 0; i < ByTier.Length; i++)
                {
                    if (Array.IndexOf(ByTier[i], force) >= 0) { tier = i; break; }
                }
            }
            // Walks down from the tier until a row has at least one registered prefab; with none
            // anywhere, Roll returns null.
            for (int i = tier; i >= 0 && options.Count == 0; i--)
            {
                foreach (string c in ByTier[i])
                {
                    if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(c) != null)
                    { options.Add(c); }
                }
            }
            if (options.Count == 0) { return null; }

            Mods m = new Mods();
            m.Who = options[UnityEngine.Random.Range(0, options.Count)];
            int power = Mathf.Clamp(Stage.Of(p), 0, TierPower.Length - 1);
            // Since health is base * level * Hp, level times Hp comes back to need unless the
            // clamps cut in: 5 * 3.2 = 16.
            float need = Mathf.Max(1f, Champions.Toughness * TierPower[power] / TierPower[tier]);
            m.Level = Mathf.Clamp(Mathf.RoundToInt(1f + Mathf.Log(need, 2f)), 2, 6);
            m.Hp = Mathf.Max(1f, need / m.Level);
            // Counter-balance: lighter per hit as its level climbs.
            float dmg = Mathf.Sqrt(need) * 1.5f;
            m.Dmg = Mathf.Max(1f, dmg / (1f + 0.5f * (m.Level - 1)));

            List<string> pool = new List<string>(Affixes.Keys);
            // Two affixes for stage 3 and up or a lord, else one, drawn without repeats; lords
            // never get pack.
            int affixes = power >= 3 || lord ? 2 : 1;
            if (lord) { pool.Remove("pack"); }
            for (int i = 0; i < affixes && pool.Count > 0; i++)
            {
                string a = pool[UnityEngine.Random.Range(0, pool.Count)];
                pool.Remove(a);
                m.Aff.Add(a);
            }
            // Hp was already split by the earlier level, so raising the level to 3 here also
            // raises the lord's health, on top of tripling Hp.
            if (lord)
            {
                m.Aff.Add("lord");
                m.Level = Mathf.Max(m.Level, 3);
                m.Hp *= 3f;
            }
            return m;
        }

        // Every champion that is alive in the world, however it got there.
        private static readonly Dictionary<Character, ChampionLife> Known
            = new Dictionary<Character, ChampionLife>();

        /// <summary>
        /// Overwrites any earlier entry for the same character.
        /// </summary>
        internal static void Know(Character c, ChampionLife l)
        {
            if (c != null) { Known[c] = l; }
        }

        internal static void Forget(Character c)
        {
            if (c != null) { Known.Remove(c); }
        }

        // The live record of a champion, if any.
        internal static ChampionLife Life(Character c)
        {
            ChampionLife l;
            // A stored null counts as not known.
            return c != null && Known.TryGetValue(c, out l) && l != null ? l : null;
        }

        // Does not allocate: it is asked on every hit.
        internal static Mods Fast(Character c)
        {
            // Reads the Mods held by the component instead of parsing the ZDO string as Of does.
            ChampionLife l = Life(c);
            return l != null ? l.M : null;
        }

        // Nothing to do on a world that has no champions in it.
        internal static bool Any { get { return Known.Count > 0; } }

        /// <summary>
        /// Players are never champions; null also when there is no valid ZDO or the key is empty.
        /// </summary>
        internal static Mods Of(Character c)
        {
            if (c == null || c is Player) { return null; }
            ZNetView znv = c.GetComponent<ZNetView>();
            ZDO zdo = znv != null && znv.IsValid() ? znv.GetZDO() : null;
            if (zdo == null) { return null; }
            return Mods.Parse(zdo.GetString(Key, ""));
        }

        /// <summary>
        /// Affixes with no entry in Affixes, such as lord, are left out of the words.
        /// </summary>
        internal static string Words(Mods m)
        {
            List<string> parts = new List<string>();
            string en;
            foreach (string a in m.Aff)
            {
                if (Affixes.TryGetValue(a, out en)) { parts.Add(Lang.T(en)); }
            }
            return string.Join(", ", parts.ToArray());
        }

        internal static string Name(Mods m)
        {
            // One star per level above the first: level 5 shows four; a Title takes the place of
            // the creature's name.
            string stars = " " + new string('★', Mathf.Max(0, m.Level - 1));
            return m.Title.Length > 0
                ? Lang.T(m.Title) + stars
                : Lang.F("Ватажок {0}", ErrandSteps.Creature(m.Who)) + stars;
        }

        // Already in the world from before: nothing is spent twice.
        internal static Character Find(string stamp, long owner)
        {
            // Matches both the errand stamp and the owner; dead or destroyed entries are passed
            // over.
            foreach (KeyValuePair<Character, ChampionLife> e in Known)
            {
                Character c = e.Key;
                if (c == null || e.Value == null || c.IsDead()) { continue; }
                Mods m = e.Value.M;
                if (m != null && m.Id == stamp && m.Owner == owner) { return c; }
            }
            return null;
        }

        internal static Character Ensure(Player p, string stamp, Vector3 at, Mods m)
        {
            // A living champion already spawned for this stamp and owner is returned as is, so
            // nothing is spawned twice.
            Character found = Find(stamp, p != null ? p.GetPlayerID() : 0L);
            if (found != null) { return found; }
            // Null while the area is not loaded; nothing has changed yet, so the call can be
            // repeated.
            if (p == null || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(at))
            { return null; }
            GameObject prefab = ZNetScene.instance.GetPrefab(m.Who);
            if (prefab == null) { Errands.Log("champion: no creature " + m.Who); return null; }

            Vector3 pos = at;
            if (ZoneSystem.instance != null) { pos.y = ZoneSystem.instance.GetGroundHeight(at) + 0.5f; }
            // Owner and Id are written into the Mods passed in, so the caller's object changes
            // too.
            m.Owner = p.GetPlayerID();
            m.Id = stamp;

            GameObject go = UnityEngine.Object.Instantiate(prefab, pos,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Character c = go.GetComponent<Character>();
            ZNetView znv = go.GetComponent<ZNetView>();
            if (c == null || znv == null || !znv.IsValid())
            { UnityEngine.Object.Destroy(go); return null; }

            // The record must be in the ZDO before SetLevel and Put, since Of, which the health
            // patch and Put use, reads it there; during Instantiate the Awake patch found no
            // record, so Put is called here explicitly.
            znv.GetZDO().Set(Key, m.Code());
            c.SetLevel(m.Level);
            // Set after the level so the champion starts at its full scaled health.
            c.SetHealth(c.GetMaxHealth());
            ChampionLife.Put(c);
            Errands.Log("champion " + m.Code() + " at " + Mathf.RoundToInt(pos.x)
                + " " + Mathf.RoundToInt(pos.z) + ", health " + Mathf.RoundToInt(c.GetMaxHealth()));
            return c;
        }

        /// <summary>
        /// Does nothing for a creature without a champion record or before the routed RPC exists.
        /// </summary>
        internal static void Died(Character c)
        {
            Mods m = Of(c);
            if (m == null || ZRoutedRpc.instance == null) { return; }
            if (m.Has("lord")) { DropTrophy(c); }
            ZPackage pkg = new ZPackage();
            pkg.Write(m.Owner);
            pkg.Write(m.Id);
            pkg.Write(c.transform.position);
            // Sent to every peer; the write order owner, id, position must match the reads in
            // OnDead.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcDead, pkg);
        }

        private static void DropTrophy(Character c)
        {
            CharacterDrop drops = c.GetComponent<CharacterDrop>();
            if (drops == null) { return; }
            // Spawns only the first drop whose item is a trophy, 1.5 m above the body, without the
            // drop's own chance.
            foreach (CharacterDrop.Drop d in drops.m_drops)
            {
                ItemDrop id = d.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                if (id == null) { continue; }
                if (id.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) { continue; }
                UnityEngine.Object.Instantiate(d.m_prefab,
                    c.transform.position + Vector3.up * 1.5f, Quaternion.identity);
                Errands.Log("lord " + Name(Of(c)) + " left its trophy " + d.m_prefab.name);
                return;
            }
        }

        // A lord that goes without dying is taken off the active boss count.
        internal static void Uncount(Character c, ZNetView nv)
        {
            // Only a boss whose ZDO still carries the boss-count flag is counted off.
            if (c == null || !c.IsBoss() || nv == null || !nv.IsValid()) { return; }
            if (!nv.GetZDO().GetBool(ZDOVars.s_bossCount, false)) { return; }
            if (ZoneSystem.instance == null) { return; }
            float n;
            ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out n);
            // The active boss key never drops below zero, and clearing the flag keeps one lord
            // from being counted off twice.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.activeBosses, Mathf.Max(0f, n - 1f));
            nv.GetZDO().Set(ZDOVars.s_bossCount, false);
        }

        internal static void Register()
        {
            // Needs ZRoutedRpc.instance to exist already, or this throws.
            ZRoutedRpc.instance.Register<ZPackage>(RpcDead, OnDead);
        }

        private static void OnDead(long sender, ZPackage pkg)
        {
            long owner = pkg.ReadLong();
            string stamp = pkg.ReadString();
            // Only the owner gets the credit, and only with a position to
            // judge it by.
            Player p = Player.m_localPlayer;
            // Only the owner's client acts; a packet with no bytes left for the position is
            // ignored.
            if (p == null || p.GetPlayerID() != owner || pkg.GetPos() >= pkg.Size()) { return; }
            Vector3 pos = pkg.ReadVector3();
            float far = Vector3.Distance(p.transform.position, pos);
            // Not from afar, and not while dead.
            if (p.IsDead() || far > CreditRange)
            {
                Errands.Log("champion " + stamp + " killed " + Mathf.RoundToInt(far)
                    + " m from you" + (p.IsDead() ? " (you were dead)" : "") + ": not counted");
                if (Errands.Wants(p, stamp))
                {
                    RavenMsg.Center(p, Lang.T("Ватажка вбили без тебе — Одін цього не зарахував. Повернись у позначене коло: там з'явиться інший."), 1);
                }
                return;
            }
            // Nothing for a kill you never took part in.
            if (!HasStruck(p, stamp))
            {
                Errands.Log("champion " + stamp + " killed near you, but you never hit it: not counted");
                if (Errands.Wants(p, stamp))
                {
                    RavenMsg.Center(p, Lang.T("Ватажка вбили інші, а ти його й не зачепи{в|ла} — Одін цього не зарахував. У позначеному колі з'явиться інший."), 1);
                }
                return;
            }
            Errands.OnChampion(stamp);
        }

        internal static float CreditRange = 100f;

        // --- the kills this hunter actually made -----------------------------

        // The champions this player has hit, each id once.
        internal static void Struck(Player p, string id)
        {
            // The ids are kept in the player's custom data as one '|'-joined string.
            string cur;
            if (!p.m_customData.TryGetValue(StruckKey, out cur)) { cur = ""; }
            // Padding both sides with '|' makes the match whole-id: "ab" is not found inside
            // "xab|c".
            if (("|" + cur + "|").Contains("|" + id + "|")) { return; }
            List<string> seen = new List<string>(cur.Split(new[] { '|' },
                StringSplitOptions.RemoveEmptyEntries));
            seen.Add(id);
            // Only the last six are kept.
            while (seen.Count > 6) { seen.RemoveAt(0); }
            p.m_customData[StruckKey] = string.Join("|", seen.ToArray());
            Errands.Log("you hit the champion " + id);
        }

        internal static bool HasStruck(Player p, string id)
        {
            string cur;
            return p != null && p.m_customData.TryGetValue(StruckKey, out cur)
                && ("|" + cur + "|").Contains("|" + id + "|");
        }
    }

    // The body of a champion that is in the world: its scale, speed, healing
    // and pack.
    internal sealed class ChampionLife : MonoBehaviour
    {
        /// <summary>
        /// _next paces the errand check every 5 s, _nextHeal the healing every 1 s, and _lastHurt
        /// marks the last health drop.
        /// </summary>
        private ZNetView _nv;
        private Character _c;
        private Champions.Mods _m;
        private float _lastHurt;
        private float _lastHealth;
        private float _next;
        private float _nextHeal;

        internal Champions.Mods M { get { return _m; } }

        private string _name;
        /// <summary>
        /// Built once and cached; the Mods do not change while the component lives.
        /// </summary>
        internal string Name
        {
            get
            {
                if (_name != null) { return _name; }
                string aff = Champions.Words(_m);
                _name = "<color=#FFB040>" + Champions.Name(_m) + "</color>"
                    + (aff.Length > 0 ? " · " + aff : "");
                return _name;
            }
        }

        /// <summary>
        /// Keeps Known free of destroyed characters.
        /// </summary>
        private void OnDestroy() { Champions.Forget(_c); }

        /// <summary>
        /// Called both from the Awake patch and from Ensure; the existing-component check keeps
        /// scale and speed from being multiplied twice.
        /// </summary>
        internal static void Put(Character c)
        {
            if (c == null || c.GetComponent<ChampionLife>() != null) { return; }
            Champions.Mods m = Champions.Of(c);
            if (m == null) { return; }
            ChampionLife l = c.gameObject.AddComponent<ChampionLife>();
            l._c = c;
            l._nv = c.GetComponent<ZNetView>();
            l._m = m;
            Champions.Know(c, l);
            // Lords grow by 1.6, other champions by 1.2.
            c.transform.localScale *= m.Has("lord") ? 1.6f : 1.2f;
            // A lord counts as a boss.
            if (m.Has("lord")) { c.m_boss = true; }
            if (m.Has("fast"))
            {
                c.m_speed *= 1.35f;
                c.m_runSpeed *= 1.35f;
                c.m_walkSpeed *= 1.2f;
            }
            // Seeded so the first Update does not mistake the starting health for a hit.
            l._lastHealth = c.GetHealth();
        }

        /// <summary>
        /// The errand check runs on every client, but only the owner's client acts on it; healing
        /// and the pack run only on the ZDO owner.
        /// </summary>
        private void Update()
        {
            if (_c == null || _nv == null || !_nv.IsValid() || _c.IsDead()) { return; }
            if (Time.time >= _next)
            {
                _next = Time.time + 5f;
                // Its errand is over: it goes.
                Player p = Player.m_localPlayer;
                if (p != null && p.GetPlayerID() == _m.Owner && !Errands.Wants(p, _m.Id))
                {
                    Errands.Log("champion of a finished errand gone: " + _m.Who);
                    // Ownership is claimed first so this client may change and destroy the object.
                    if (!_nv.IsOwner()) { _nv.ClaimOwnership(); }
                    Champions.Uncount(_c, _nv);
                    ZNetScene.instance.Destroy(gameObject);
                    return;
                }
            }
            // Everything below runs on the client that owns the ZDO.
            if (!_nv.IsOwner()) { return; }

            float hp = _c.GetHealth();
            float max = _c.GetMaxHealth();
            // Any drop of more than 0.01 counts as being hurt and restarts the regen wait.
            if (hp < _lastHealth - 0.01f) { _lastHurt = Time.time; }
            _lastHealth = hp;

            // After 8 s unhurt, heals 2% of max health each second: at 1000 max, 20 a second.
            if (_m.Has("regen") && Time.time - _lastHurt > 8f && hp < max && Time.time >= _nextHeal)
            {
                _nextHeal = Time.time + 1f;
                _c.Heal(max * 0.02f, false);
            }

            // The ZDO flag makes the pack come once per champion, even if ownership moves.
            if (_m.Has("pack") && hp < max * 0.5f
                && !_nv.GetZDO().GetBool(Champions.PackKey, false))
            {
                _nv.GetZDO().Set(Champions.PackKey, true);
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(_m.Who) : null;
                if (prefab != null)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        // Two copies of the same creature, 3 m to each side (90 and 270 degrees);
                        // they carry no champion record.
                        Vector3 at = transform.position
                            + Quaternion.Euler(0f, i * 180f + 90f, 0f) * Vector3.forward * 3f;
                        UnityEngine.Object.Instantiate(prefab, at, transform.rotation);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs on every character; Put returns early for those without a record.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class ChampionAwakePatch
    {
        // An error here must not break Character.Awake.
        private static void Postfix(Character __instance) { try { ChampionLife.Put(__instance); } catch { } }
    }

    // Health follows the level the way the game itself scales it.
    [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    internal static class ChampionHealthPatch
    {
        /// <summary>
        /// Replaces the game's maximum with base * level * Hp: level 5 and Hp 3.2 give 16 times
        /// base health.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            try
            {
                Champions.Mods m = Champions.Of(__instance);
                if (m == null) { return; }
                __instance.SetMaxHealth(__instance.GetMaxHealthBase() * __instance.GetLevel() * m.Hp);
            }
            catch { }
        }
    }

    // And hurts more, lest "tougher" mean "pointless".
    [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
    internal static class ChampionDamagePatch
    {
        /// <summary>
        /// Any skips the lookup while no champion is known; otherwise the level damage factor is
        /// multiplied by Dmg.
        /// </summary>
        private static void Postfix(Humanoid ___m_character, ref float __result)
        {
            if (!Champions.Any) { return; }
            try
            {
                Champions.Mods m = Champions.Fast(___m_character);
                if (m != null) { __result *= m.Dmg; }
            }
            catch { }
        }
    }

    // Remembers the champions of your own errands that you hit.
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class ChampionStruckPatch
    {
        /// <summary>
        /// A prefix, so even the killing blow is recorded before the damage lands; only the local
        /// player's hits on their own champions count.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!Champions.Any) { return; }
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || hit == null || hit.m_attacker != p.GetZDOID()) { return; }
                Champions.Mods m = Champions.Fast(__instance);
                if (m != null && m.Owner == p.GetPlayerID()) { Champions.Struck(p, m.Id); }
            }
            catch { }
        }
    }
}
