/*
 * Applies the perks' gameplay effects and the ravens' spoken reactions for the local player. Tick
 * runs a fixed sequence of checks: the gold call, post-death effects, grave run, chest scent, raid
 * pins, chatter, sea lines, boredom and loot publishing. The Harmony patches read the multiplier
 * methods (DamageMul, FoodMul, RestedMul, ExploreMul and others). Hooks such as OnKill, OnDeath,
 * OnEat and AtTrader react to game moments. The state is static and shared: SaidAt rate-limits
 * every tagged line, LookAt holds one gaze target per raven, and OnDeath stores values that
 * Respawned later turns into timed status effects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // The mechanical and spoken effects of the perks. Values live in Perks.
    internal static class PerkFx
    {
        /// <summary>
        /// Chance used by the everyday lines on eating, resting and killing.
        /// </summary>
        internal static float SayChance  = 0.3f;
        /// <summary>
        /// Seconds without a kill before the bored perk cuts damage and Bored speaks; 1800 is half
        /// an hour.
        /// </summary>
        internal static float BoredSeconds = 1800f;
        /// <summary>
        /// Lifetimes in seconds of the timed effects Respawned applies after a death.
        /// </summary>
        internal static float RevengeSeconds = 600f;
        internal static float GloatSeconds   = 300f;
        internal static float GraveSeconds   = 600f;

        /// <summary>
        /// Time each tag was last tried, stamped before the chance roll, so a failed roll still
        /// uses up the tag's pause.
        /// </summary>
        private static readonly Dictionary<string, float> SaidAt = new Dictionary<string, float>();

        /// <summary>
        /// Slot 1 holds the target for munin true, slot 0 for munin false; LookUntil holds the
        /// matching expiry times.
        /// </summary>
        private static readonly Transform[] LookAt = new Transform[2];
        private static readonly float[] LookUntil = new float[2];

        /// <summary>
        /// Shared buffer for OverlapSphereNonAlloc; a scan that touches more than 96 colliders sees
        /// only the first 96.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[96];

        // Chests already pointed out, so one chest is never pointed out twice.
        private static readonly HashSet<ZDOID> Sniffed = new HashSet<ZDOID>();

        // Scent is a background sense; even asking forever must not caw forever.
        private static float _sniffSaid = -999f;
        /// <summary>
        /// Minimum seconds between two chests being pointed out.
        /// </summary>
        internal static float SniffPause = 120f;

        // Raid pins put up on the minimap, so the next ask can
        // take the old ones off instead of stacking a ring of pins over time.
        private static readonly List<Minimap.PinData> RaidPins = new List<Minimap.PinData>();

        /// <summary>
        /// Eight bearings in 45-degree steps, starting from the +z direction; Side picks one by
        /// index.
        /// </summary>
        private static readonly string[] Sides = new[]
            { Lang.K("з півночі"), Lang.K("з північного сходу"), Lang.K("зі сходу"),
              Lang.K("з південного сходу"), Lang.K("з півдня"), Lang.K("з південного заходу"),
              Lang.K("з заходу"), Lang.K("з північного заходу") };

        // The raven calls out a golden roll.
        private static int _goldFor;
        /// <summary>
        /// _goldFor is 0 for none, 1 for munin false and 2 for munin true; _goldUntil is when Tick
        /// stops retrying the line.
        /// </summary>
        private static float _goldUntil;

        /// <summary>
        /// Banner and caw happen at once, while the spoken line is left to Tick, which retries it
        /// through Say's gates until it lands or ten seconds pass. Munin caws at pitch 0.9 and the
        /// other raven at 1.15.
        /// </summary>
        internal static void GoldRolled(Player p, bool munin, ItemDrop.ItemData item)
        {
            RavenMsg.Center(p, Lang.F("<color=#E6C77C>Золоте благо!</color> {0}", Perks.BonusLine(item)), 1);
            ScreamFx.CawAll(p, munin, munin ? 0.9f : 1.15f, 0.6f);
            _goldFor = munin ? 2 : 1;
            _goldUntil = Time.time + 10f;
        }

        /// <summary>
        /// Zero means the layer mask has not been built yet; Sniff builds it on first use.
        /// </summary>
        private static int _sniffMask;
        private static float _sniffAt;
        /// <summary>
        /// _whisperAt is the next pin refresh time; _whisperRaid is the event name already
        /// announced.
        /// </summary>
        private static float _whisperAt;
        private static string _whisperRaid;

        /// <summary>
        /// Below zero means no chatter is scheduled yet.
        /// </summary>
        private static float _chatterAt = -1f;
        private static readonly List<MonsterAI> Deaf = new List<MonsterAI>();

        /// <summary>
        /// Below zero while the player is not aboard.
        /// </summary>
        private static float _onShipSince = -1f;

        /// <summary>
        /// Set by OnKill, and seeded with the current time by the first Tick while still zero, so
        /// the bored timer counts from the start of play rather than from time zero.
        /// </summary>
        internal static float LastKillAt;
        /// <summary>
        /// One bored line per stretch without kills; OnKill clears it.
        /// </summary>
        private static bool _boredSaid;

        // --- Глузд за обидою: Месник, Зловтіха, До могили, Пам’ять тіла ---

        private const string KillersKey = "RavenWatch_killers";
        /// <summary>
        /// ZDO key carrying "hunter;scav" for other clients to read in LootOf.
        /// </summary>
        private const string LootKey = "RavenWatch_perkLoot";
        private const string GraveName = "RavenWatch_PerkGrave";

        /// <summary>
        /// Matches the hash Timed computes for the same name, so GraveRun finds the effect Timed
        /// added.
        /// </summary>
        private static readonly int GraveHash = GraveName.GetStableHashCode();
        /// <summary>
        /// The game's corpse-run effect; its arrival ends the grave speed boost in GraveRun.
        /// </summary>
        private static readonly int CorpseRunHash = "CorpseRun".GetStableHashCode();

        /// <summary>
        /// One PerkTimed per effect name, reused across deaths.
        /// </summary>
        private static readonly Dictionary<string, PerkTimed> Templates = new Dictionary<string, PerkTimed>();
        /// <summary>
        /// Last grudge line per killer token, kept at least 180 seconds apart.
        /// </summary>
        private static readonly Dictionary<string, float> GrudgeSaid = new Dictionary<string, float>();

        private static string _killersRaw;
        /// <summary>
        /// Split form of _killersRaw, rebuilt only when the stored string changes.
        /// </summary>
        private static string[] _killers = new string[0];

        private static ZDO _lootZdo;
        /// <summary>
        /// -1 forces the first Publish to write.
        /// </summary>
        private static float _lootHunter = -1f;
        private static float _lootScav = -1f;

        /// <summary>
        /// Perk values captured at death, applied by Respawned once the player is up.
        /// </summary>
        private static float _revengeV, _gloatV, _graveV, _bodyV;
        /// <summary>
        /// Expiry times DamageMul checks; OnDeath zeroes them.
        /// </summary>
        private static float _revengeUntil, _gloatUntil;
        /// <summary>
        /// First tick the respawned player was seen alive; -1 while unset.
        /// </summary>
        private static float _aliveSince = -1f;

        // Death is usually the loading screen meeting us on the way out, so the
        // effects wait for a halfway sure sign that we are walking again.
        private static bool _deathPending;
        /// <summary>
        /// True while the grave effect is ours to watch in GraveRun.
        /// </summary>
        private static bool _graveOn;

        /// <summary>
        /// Respawned waits for a living Player other than this one before applying the death
        /// effects.
        /// </summary>
        private static Player _dead;
        private static float _diedAt;

        /// <summary>
        /// If no such player is seen within 180 seconds of death, the pending effects are dropped.
        /// </summary>
        internal static float RespawnWindow = 180f;

        // --- the shared machinery ---

        internal static bool Say(bool munin, string tag, float chance, float pauseMinutes = 0f,
                                 params string[] values)
        {
            // values are read as key/value pairs, e.g. "dir", "north", "count", "3".
            return SayAbout(munin, tag, chance, pauseMinutes, null, null, values);
        }

        private static bool SayAbout(bool munin, string tag, float chance, float pauseMinutes,
                                     string creatureKey, string creature, params string[] values)
        {
            // Gates run cheapest first: a living player, a worn active raven that is present and
            // not a stranger's, the tag's pause, the chance roll, then hushing and Director. Only
            // then is text composed. With chance 0.5 and a 10-minute pause, a failed roll still
            // blocks the tag for ten minutes.
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) { return false; }

            ItemDrop.ItemData it = Trust.Worn(munin);
            if (it == null || !Trust.Active(it) || Trust.Away(it) || Trust.Stranger(it, p)) { return false; }

            float last;
            if (SaidAt.TryGetValue(tag, out last) && Time.time - last < pauseMinutes * 60f) { return false; }
            SaidAt[tag] = Time.time;

            // A chance of 0 can never speak.
            if (Random.value >= chance) { return false; }
            if (RavenSkills.Hushed(p) || !Director.May(Director.Voice.Event)) { return false; }

            string text = Compose(p, munin, tag, creatureKey, creature, values);
            if (string.IsNullOrEmpty(text)) { return false; }

            RavenSkills.SayFromShoulder(p, munin, text);
            // Director is told the line's speaking time.
            Director.Spoke(Director.Voice.Event, RavenSkills.SaySeconds(text));
            return true;
        }

        private static string Compose(Player p, bool munin, string tag, string creatureKey,
                                      string creature, string[] values)
        {
            // Extra is cleared before use and again in finally, so keys from one line cannot leak
            // into the next, even if composing throws. Pairs are read two at a time:
            // {"dir","north","count","3"} gives dir→north and count→3, and an odd trailing value
            // is ignored.
            if (Plugin.Instance == null) { return null; }
            Composer.Extra.Clear();
            try
            {
                for (int i = 0; i + 1 < values.Length; i += 2)
                {
                    Composer.Extra[values[i]] = values[i + 1];
                }
                if (creatureKey != null)
                {
                    Composer.ExtraCreature(creatureKey, creature);
                }
                return Plugin.Instance.ComposeTagged(p, munin, tag);
            }
            finally
            {
                Composer.Extra.Clear();
            }
        }

        // While no raven is at hand one still goes to the open tell, signed.
        private static void Call(Player p, bool munin, string tag)
        {
            // With a raven at hand, the line goes through Say at full chance, though Say's other
            // gates can still refuse it. Otherwise the composed text is shown centred, prefixed
            // with the raven's name.
            ItemDrop.ItemData it = Trust.Worn(munin);
            if (it != null && Trust.Active(it) && !Trust.Away(it))
            {
                Say(munin, tag, 1f, 0f);
                return;
            }
            string text = Compose(p, munin, tag, null, null, new string[0]);
            if (string.IsNullOrEmpty(text)) { return; }
            RavenMsg.Center(p, Lang.F("{0} з могили: «{1}»", Plugin.RavenName(munin), Grammar.Fix(text, p)), 1);
        }

        private static void Look(bool munin, Transform at, float seconds)
        {
            int k = munin ? 1 : 0;
            LookAt[k] = at;
            LookUntil[k] = Time.time + seconds;
        }

        internal static void LookAtFor(bool munin, Transform at, float seconds)
        {
            Look(munin, at, seconds);
        }

        /// <summary>
        /// An expired target is dropped here, so callers only ever get a live gaze or null.
        /// </summary>
        internal static Transform LookFor(bool munin)
        {
            int k = munin ? 1 : 0;
            if (LookAt[k] == null || Time.time > LookUntil[k]) { LookAt[k] = null; return null; }
            return LookAt[k];
        }

        internal static void Tick(Player p)
        {
            if (p == null) { return; }
            float now = Time.time;
            // The order matters for the death effects: Respawned can start the grave effect before
            // GraveRun looks for it on the same tick.
            if (LastKillAt <= 0f) { LastKillAt = now; }
            if (_goldFor != 0)
            {
                // The gold line is given up after ten seconds, or dropped once Say succeeds.
                if (now > _goldUntil) { _goldFor = 0; }
                else if (Say(_goldFor == 2, "perk_gold", 1f, 0f)) { _goldFor = 0; }
            }
            Respawned(p, now);
            GraveRun(p);
            Sniff(p, now);
            Whisper(p, now);
            Chatter(p, now);
            Sea(now);
            Bored(now);
            Publish(p);
        }

        private static void Sniff(Player p, float now)
        {
            // The perk value is the scan radius. Scans come at most every five seconds, and only
            // after SniffPause has passed since the last find.
            float r = Perks.Of("sniff");
            if (r <= 0f || now < _sniffAt || now - _sniffSaid < SniffPause) { return; }
            // The next scan time is set before the raven check, so scans wait five seconds even
            // without a raven.
            _sniffAt = now + 5f;

            ItemDrop.ItemData it = Trust.Worn(false);
            if (it == null || Trust.Away(it) || p.IsDead()) { return; }

            if (_sniffMask == 0)
            {
                _sniffMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                                               "piece", "piece_nonsolid");
            }
            Vector3 c = p.transform.position;
            int found = Physics.OverlapSphereNonAlloc(c, r, Hits, _sniffMask);
            Container best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < found; i++)
            {
                // The collider may sit on a child object, hence the parent lookup.
                Container ch = Hits[i] != null ? Hits[i].GetComponentInParent<Container>() : null;
                if (ch == null || !RavenSkills.WorldChest(ch)) { continue; }
                ZNetView nv = ch.GetComponent<ZNetView>();
                // Chests already pointed out are skipped by their ZDO id, as are ones without a
                // valid network view.
                if (nv == null || !nv.IsValid() || Sniffed.Contains(nv.GetZDO().m_uid)) { continue; }
                Inventory inv = ch.GetInventory();
                if (inv == null || inv.NrOfItems() == 0 || ch.IsInUse()) { continue; }
                // Squared distances keep the same order as real ones without a square root.
                float d = (ch.transform.position - c).sqrMagnitude;
                if (d < bestD) { bestD = d; best = ch; }
            }
            if (best == null) { return; }

            Sniffed.Add(best.GetComponent<ZNetView>().GetZDO().m_uid);
            // The find counts even if the 50% line does not fire: the chest is marked and the
            // pause starts.
            _sniffSaid = now;
            Look(false, best.transform, 4f);
            ScreamFx.CawAll(p, false, 1.3f, 0.45f);
            Say(false, "perk_sniff", 0.5f, 0f);
        }

        // --- Шепіт з гори ---
        private static void Whisper(Player p, float now)
        {
            // Radius is 150 with g_whisper, otherwise the whisper perk value.
            float r = Perks.Has("g_whisper") ? 150f : Perks.Of("whisper");
            RandomEvent ev = RandEventSystem.instance != null
                ? RandEventSystem.instance.GetActiveEvent() : null;
            // Forgetting the announced name once no event runs lets a later event with the same
            // name be announced again.
            if (ev == null) { _whisperRaid = null; }
            if (r <= 0f || ev == null || p.IsDead() || Minimap.instance == null)
            {
                // Pins come down whenever the perk is off, no event runs, the player is dead or
                // there is no minimap.
                ClearRaidPins(); return;
            }
            if (now < _whisperAt) { return; }
            _whisperAt = now + 2f;
            // Every two seconds the old pins are removed and redrawn at current positions, so they
            // follow the creatures.
            ClearRaidPins();

            // Every living event creature within reach gets a pin.
            Vector3 c = p.transform.position;
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsPlayer() || ch.IsDead() || ch.IsTamed()) { continue; }
                if ((ch.transform.position - c).sqrMagnitude > r * r) { continue; }
                MonsterAI ai = ch.GetBaseAI() as MonsterAI;
                if (ai == null || !ai.IsEventCreature()) { continue; }
                string nm = Localization.instance != null ? Lang.Game(ch.m_name) : ch.m_name;
                Minimap.PinData pin = Minimap.instance.AddPin(ch.transform.position,
                    Minimap.PinType.Shout, nm, false, false);
                RavenSkills.Icon(pin, RavenSkills.Trophy(ch));
                RaidPins.Add(pin);
                sum += ch.transform.position; n++;
            }
            // With nobody in reach there is nothing to announce; the event stays unannounced, so a
            // later refresh can still announce it.
            if (n == 0) { return; }

            // The pins stay until the event does; the voice comes once.
            if (_whisperRaid == ev.m_name) { return; }
            _whisperRaid = ev.m_name;
            SitEvents.Raise(SitEv.Boss);
            ScreamFx.CawAll(p, false, 1.1f, 0.6f);
            // The bearing points at the group's mean position; creatures at (0,0,10) and (10,0,10)
            // from the player average to (5,0,10).
            string dir = Side(c, sum / n);
            if (!Say(false, "perk_whisper", 1f, 0f, "dir", dir, "count", n.ToString()))
            {
                // Fallback text when Say refuses.
                RavenMsg.Center(p, Lang.F("Хугін: нападники йдуть {0}. Вони на мапі.", dir), 1);
            }
        }

        private static void ClearRaidPins()
        {
            if (RaidPins.Count == 0) { return; }
            if (Minimap.instance != null)
            {
                foreach (Minimap.PinData pin in RaidPins)
                {
                    if (pin != null) { Minimap.instance.RemovePin(pin); }
                }
            }
            RaidPins.Clear();
        }

        // A general bearing, not a boss name — he reads what he sees.
        private static string Side(Vector3 from, Vector3 to)
        {
            // Only the horizontal part counts. Closer than 5 units, given as squared length 25, it
            // returns the word for all around.
            Vector3 d = to - from;
            Vector2 h = new Vector2(d.x, d.z);
            if (h.sqrMagnitude < 25f) { return Lang.T("звідусіль"); }
            float deg = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // Atan2(x, z) measures from +z towards +x. Adding 360 and taking modulo 360 gives
            // 0–360. Dividing by 45, rounding and wrapping by 8 gives the index: -90° becomes 270°
            // and index 6, and 350° rounds to 8, which wraps to 0.
            int i = Mathf.RoundToInt(((deg + 360f) % 360f) / 45f) % 8;
            return Lang.T(Sides[i]);
        }

        // --- Дрібна балачка ---
        private static void Chatter(Player p, float now)
        {
            // The perk value is the radius. The first call after the perk appears schedules a time
            // 20–30 minutes ahead. When that time comes, the raven must be worn and present, and
            // neither hushed, nor in Shadow, nor under Dome.
            float r = Perks.Of("chatter");
            if (r <= 0f) { _chatterAt = -1f; return; }
            if (_chatterAt < 0f)
            {
                _chatterAt = now + Random.Range(20f, 30f) * 60f;
                return;
            }
            if (now < _chatterAt || p.IsDead()) { return; }
            ItemDrop.ItemData it = Trust.Worn(false);
            if (it == null || Trust.Away(it) || RavenSkills.Hushed(p) || Shadow.On(p) || Dome.Mine())
            {
                return;
            }
            Deaf.Clear();
            Vector3 c = p.transform.position;
            foreach (Character ch in Character.GetAllCharacters())
            {
                // Only unaware enemies count: no bosses, none already alerted and none holding a
                // target.
                if (ch == null || ch.IsPlayer() || ch.IsDead() || ch.IsTamed() || ch.IsBoss()) { continue; }
                if ((ch.transform.position - c).sqrMagnitude > r * r) { continue; }
                if (!BaseAI.IsEnemy(p, ch)) { continue; }
                MonsterAI ai = ch.GetBaseAI() as MonsterAI;
                if (ai == null || ai.IsAlerted() || AiTarget.Of(ai) != null) { continue; }
                Deaf.Add(ai);
            }
            if (Deaf.Count == 0) { return; }
            // The timer is re-armed only once someone is woken; until then each Tick tries again.
            _chatterAt = now + Random.Range(20f, 30f) * 60f;

            string line = Compose(p, false, "perk_chatter", null, null, new string[0]);
            if (string.IsNullOrEmpty(line)) { line = Lang.T("КАР! Ой. Я вголос сказав?"); }
            // Spoken directly, skipping Say's chance and pause, and then every gathered enemy is
            // alerted and set on the player.
            RavenSkills.SayFromShoulder(p, false, line);
            Director.Spoke(Director.Voice.Event, RavenSkills.SaySeconds(line));
            ScreamFx.CawAll(p, false, 1.2f, 0.9f);

            foreach (MonsterAI ai in Deaf)
            {
                AiTarget.Alert(ai);
                AiTarget.Set(ai, p);
            }
            Deaf.Clear();
        }

        private static void Sea(float now)
        {
            // Sailor line at 50% with a 20-minute pause while at the helm and sailing.
            if (Perks.Of("sailor") > 0f && Senses.AtHelm && Senses.Sailing)
            {
                Say(false, "perk_sailor", 0.5f, 20f);
            }
            if (Perks.Of("seasick") <= 0f || !Senses.OnShip)
            {
                _onShipSince = -1f;
                return;
            }
            // Seasickness needs more than 60 seconds aboard without a break; stepping off resets
            // the count.
            if (_onShipSince < 0f) { _onShipSince = now; return; }
            if (now - _onShipSince > 60f) { Say(false, "perk_seasick", 0.5f, 20f); }
        }

        // With Морська хвороба == 1 the refill freezes on the ship outright.
        internal static float StaminaRegenMul()
        {
            float w = Perks.Of("seasick");
            // Seasick 0.25 aboard gives 0.75; off the ship it is always 1.
            return w > 0f && Senses.OnShip ? 1f - w : 1f;
        }

        internal static float SailMul()
        {
            // Sailor 0.2 gives 1.2.
            return 1f + Perks.Of("sailor");
        }

        // --- На торгівлі: Бачний язик / Нечуваний ---

        private static readonly Dictionary<Trader.TradeItem, int[]> Prices =
            new Dictionary<Trader.TradeItem, int[]>();

        /// <summary>
        /// banked[0] is the base price and banked[1] the price last written. If m_price no longer
        /// equals banked[1], it is taken as a new base. With base 100 and tongue 0.2, the result is
        /// 80. On the next call 80 still matches, so the price is again figured from 100 and not
        /// from 80, which would give 64.
        /// </summary>
        internal static void Price(List<Trader.TradeItem> list)
        {
            // Bounded, so the bank of base prices cannot grow without end.
            if (Prices.Count > 400) { Prices.Clear(); }
            // Tongue lowers and boor raises, additively; the result is rounded and kept at 1 or
            // more.
            float m = 1f - Perks.Of("tongue") + Perks.Of("boor");
            foreach (Trader.TradeItem it in list)
            {
                if (it == null) { continue; }
                int[] banked;
                if (!Prices.TryGetValue(it, out banked) || it.m_price != banked[1])
                {
                    banked = new int[] { it.m_price, it.m_price };
                    Prices[it] = banked;
                }
                int p = Mathf.Max(1, Mathf.RoundToInt(banked[0] * m));
                it.m_price = p;
                banked[1] = p;
            }
        }

        internal static void AtTrader()
        {
            if (Perks.Of("tongue") > 0f) { Say(false, "perk_tongue", 0.5f, 10f); }
            if (Perks.Of("boor") > 0f) { Say(true, "perk_boor", 0.5f, 10f); }
        }

        // --- За столом: Ненажера / Ласун ---

        internal static float FoodMul()
        {
            // Glutton 0.5 alone gives 1.5; sweet 0.5 alone gives 1/1.5 ≈ 0.67.
            return (1f + Perks.Of("glutton")) / (1f + Perks.Of("sweet"));
        }

        internal static void OnEat()
        {
            // Each perk's line has its own tag, so both can speak after one meal.
            if (Perks.Of("sweet") > 0f) { Say(false, "perk_sweet", SayChance, 15f); }
            if (Perks.Of("glutton") > 0f) { Say(true, "perk_glutton", SayChance, 15f); }
        }

        // --- На землі: Блукавець / Сонний ---

        internal static float RestedMul()
        {
            // Wander 0.2 plus g_trail 0.3 gives 1.5. Sleepy 0.8 alone would give 0.2, raised to
            // the 0.5 floor.
            return Mathf.Max(0.5f, 1f + Perks.Of("wander") + (Perks.Has("g_trail") ? 0.3f : 0f) - Perks.Of("sleepy"));
        }

        internal static void OnRested()
        {
            if (Perks.Of("wander") > 0f || Perks.Has("g_trail")) { Say(false, "perk_wander", SayChance, 20f); }
            if (Perks.Of("sleepy") > 0f) { Say(false, "perk_sleepy", SayChance, 20f); }
        }

        // --- Далекий зір / Золотий зір ---

        internal static float ExploreMul()
        {
            // Farsight 0.5 with g_eye gives 2.5.
            return 1f + Perks.Of("farsight") + (Perks.Has("g_eye") ? 1f : 0f);
        }

        // --- Стежник ---

        internal static float PickupMul()
        {
            // Picker 0.3 with g_trail gives 2.3.
            return 1f + Perks.Of("picker") + (Perks.Has("g_trail") ? 1f : 0f);
        }

        // --- У бою ---

        internal static float DamageMul(Character target)
        {
            // Bonuses add to 1 and the result is floored at 0.1. g_memory gives +0.25 against any
            // stored killer and takes precedence; otherwise grudge applies only to the most recent
            // killer, at index 0. Example: grudge 0.3 on the latest killer, finisher 0.2 at 25%
            // health and gloat 0.1 give 1.4.
            float m = 1f;
            float now = Time.time;

            float grudge = Perks.Of("grudge");
            bool memory = Perks.Has("g_memory");
            if (grudge > 0f || memory)
            {
                string tok = HitInfo.Token(target);
                int i = KillerIndex(tok);
                if (memory && i >= 0) { m += 0.25f; Grudged(target, tok); }
                else if (grudge > 0f && i == 0) { m += grudge; Grudged(target, tok); }
            }

            float fin = Perks.Of("finisher");
            if (fin > 0f && target.GetHealthPercentage() <= 0.3f) { m += fin; }

            if (now < _revengeUntil) { m += _revengeV; }
            if (now < _gloatUntil) { m -= _gloatV; }

            float bored = Perks.Of("bored");
            if (bored > 0f && now - LastKillAt > BoredSeconds) { m -= bored; }

            return Mathf.Max(0.1f, m);
        }

        private static void Grudged(Character target, string tok)
        {
            float last;
            // One grudge line per killer token every 180 seconds, timed from the hit and not from
            // the line.
            if (GrudgeSaid.TryGetValue(tok, out last) && Time.time - last < 180f) { return; }
            GrudgeSaid[tok] = Time.time;
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData it = Trust.Worn(true);
            if (p == null || it == null || Trust.Away(it)) { return; }
            SitEvents.Raise(SitEv.Boss);
            ScreamFx.CawAll(p, true, 0.85f, 0.8f);
            Look(true, target.transform, 3f);
            SayAbout(true, "perk_grudge", 0.6f, 0f, "grudge", tok);
        }

        /// <summary>
        /// Returns -1 without a player, a token or a stored list; otherwise the token's place, with
        /// 0 being the newest killer.
        /// </summary>
        private static int KillerIndex(string tok)
        {
            Player p = Player.m_localPlayer;
            string raw;
            if (p == null || string.IsNullOrEmpty(tok) || !p.m_customData.TryGetValue(KillersKey, out raw)) { return -1; }
            if (raw != _killersRaw) { _killersRaw = raw; _killers = raw.Split('|'); }
            return System.Array.IndexOf(_killers, tok);
        }

        // --- На вбивстві: Кровожерний / Бездіяльність ---

        internal static void OnKill(Player p, bool boss, bool tamed)
        {
            // Tamed kills change nothing. g_feast gives 10 health and 10 stamina; bloodthirst adds
            // its value, or a flat 25 on a boss. Feast with bloodthirst 5 heals 15 on an ordinary
            // kill. The line speaks only if something was healed.
            if (p == null || tamed) { return; }
            LastKillAt = Time.time;
            _boredSaid = false;

            float heal = 0f, stam = 0f;
            if (Perks.Has("g_feast")) { heal += 10f; stam += 10f; }
            float bt = Perks.Of("bloodthirst");
            if (bt > 0f) { heal += boss ? 25f : bt; }
            if (heal <= 0f || p.IsDead()) { return; }

            p.Heal(heal, true);
            if (stam > 0f) { p.AddStamina(stam); }
            Say(true, "perk_bloodthirst", SayChance, 5f);
        }

        private static void Bored(float now)
        {
            if (_boredSaid || Perks.Of("bored") <= 0f || now - LastKillAt <= BoredSeconds) { return; }
            // Marked said once the line lands, or given up 300 seconds past the threshold if it
            // never does.
            _boredSaid = Say(true, "perk_bored", 1f, 0f) || now - LastKillAt > BoredSeconds + 300f;
        }

        // --- Hunter and scavenger values go out on the player's ZDO for others to read ---

        private static void Publish(Player p)
        {
            // Written as "h;s" in invariant culture, e.g. 0.25 and 0 become "0.25;0", and only
            // when the ZDO or the values changed.
            ZDO zdo = NetFlag.Zdo(p, true);
            if (zdo == null) { return; }
            float h = Perks.Of("hunter"), s = Perks.Of("scav");
            if (zdo == _lootZdo && h == _lootHunter && s == _lootScav) { return; }
            _lootZdo = zdo; _lootHunter = h; _lootScav = s;
            string v = h.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ";" +
                       s.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            if (zdo.GetString(LootKey, "") != v) { zdo.Set(LootKey, v); }
        }

        // (0, 0) for a vanilla clan mate, and on any read that fails.
        internal static void LootOf(Player killer, out float hunter, out float scav)
        {
            // The local player's own values come straight from Perks. A part that fails to parse
            // reads as 0, since TryParse zeroes its output on failure.
            hunter = 0f; scav = 0f;
            if (killer == null) { return; }
            if (killer == Player.m_localPlayer)
            {
                hunter = Perks.Of("hunter"); scav = Perks.Of("scav"); return;
            }
            ZDO zdo = NetFlag.Zdo(killer, false);
            string raw = zdo != null ? zdo.GetString(LootKey, "") : "";
            string[] v = raw.Split(';');
            if (v.Length < 2) { return; }
            float.TryParse(v[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out hunter);
            float.TryParse(v[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out scav);
        }

        // Drops with Мисливець / Добігальник in play.
        internal static void Looted(bool trophy)
        {
            Say(true, trophy ? "perk_hunter" : "perk_scav", 0.5f, 5f);
        }

        /// <summary>
        /// Perk values are captured now, so they are not re-read when Respawned applies them.
        /// </summary>
        internal static void OnDeath(Player p, string killer)
        {
            // Words that did not fire must not wait for a later death.
            _revengeV = Perks.Of("revenge");
            _gloatV = Perks.Of("gloat");
            _graveV = Perks.Of("grave");
            _bodyV = SkillKept();
            _deathPending = _revengeV > 0f || _gloatV > 0f || _graveV > 0f || _bodyV > 0f;
            _dead = p;
            _diedAt = Time.time;
            _aliveSince = -1f;
            _revengeUntil = _gloatUntil = 0f;

            // The latest killer goes to the front; the list keeps three.
            if (string.IsNullOrEmpty(killer) || p == null)
            {
                return;
            }
            // Newest first, no duplicates, at most three: killer B on "A|B|C" gives "B|A|C", and
            // killer D gives "D|A|B".
            List<string> list = new List<string> { killer };
            string raw;
            if (p.m_customData.TryGetValue(KillersKey, out raw))
            {
                foreach (string t in raw.Split('|'))
                {
                    if (t.Length > 0 && t != killer && list.Count < 3) { list.Add(t); }
                }
            }
            p.m_customData[KillersKey] = string.Join("|", list.ToArray());
        }

        internal static float SkillKept()
        {
            // The larger of the two, not their sum.
            return Mathf.Max(Perks.Of("bodymem"), Perks.Has("g_deathless") ? 0.75f : 0f);
        }

        private static void Respawned(Player p, float now)
        {
            // Nothing happens until a different, living Player appears. After that it must stay
            // alive three seconds, counted from the first tick seen.
            if (!_deathPending || p == _dead || p.IsDead()) { return; }
            if (now - _diedAt > RespawnWindow) { _deathPending = false; return; }
            if (_aliveSince < 0f) { _aliveSince = now; return; }
            if (now - _aliveSince < 3f) { return; }
            _deathPending = false;

            // Only one line is spoken. Grave outranks revenge because it is assigned later, body
            // memory counts only if neither applies, and gloat only if nothing else does.
            string first = null;
            string line = null;
            if (_revengeV > 0f)
            {
                _revengeUntil = now + RevengeSeconds;
                Timed(p, "RavenWatch_PerkRevenge", Lang.T("Помста"),
                      Lang.F("Месник: +{0}% шкоди, поки не мине.", Mathf.RoundToInt(_revengeV * 100f)), RevengeSeconds, 0f);
                first = "perk_revenge";
            }
            if (_graveV > 0f)
            {
                Timed(p, GraveName, Lang.T("До могили"),
                      Lang.F("До могили: бігаєш на {0}% швидше, поки не забереш речі.", Mathf.RoundToInt(_graveV * 100f)),
                      GraveSeconds, _graveV);
                _graveOn = true;
                first = "perk_grave";
            }
            if (_bodyV > 0f) { first = first ?? "perk_bodymem"; }
            if (_gloatV > 0f)
            {
                _gloatUntil = now + GloatSeconds;
                Timed(p, "RavenWatch_PerkGloat", Lang.T("Зловтіха"),
                      Lang.F("Зловтішний: −{0}% шкоди, поки не мине.", Mathf.RoundToInt(_gloatV * 100f)), GloatSeconds, 0f);
                line = "perk_gloat";
            }
            Call(p, true, first ?? line);
        }

        private static void GraveRun(Player p)
        {
            if (!_graveOn) { return; }
            SEMan se = p.GetSEMan();
            // The flag drops when the effect expires. Once the corpse-run effect appears, the
            // grave boost is removed at once.
            if (!se.HaveStatusEffect(GraveHash)) { _graveOn = false; return; }
            if (se.HaveStatusEffect(CorpseRunHash))
            {
                se.RemoveStatusEffect(GraveHash, true);
                _graveOn = false;
            }
        }

        private static void Timed(Player p, string name, string title, string text, float seconds, float speed)
        {
            PerkTimed t;
            // A template is made once per name and then overwritten. Any running effect with the
            // same hash is removed first, so adding it restarts the timer at its full length.
            if (!Templates.TryGetValue(name, out t) || t == null)
            {
                t = ScriptableObject.CreateInstance<PerkTimed>();
                t.name = name;
                Templates[name] = t;
            }
            t.m_name = title;
            t.m_icon = RavenItem.Icon(true);
            t.m_ttl = seconds;
            t.m_speedModifier = speed;
            t.Text = text;

            SEMan se = p.GetSEMan();
            int h = name.GetStableHashCode();
            if (se.HaveStatusEffect(h)) { se.RemoveStatusEffect(h, true); }
            se.AddStatusEffect(t, true);
        }
    }

    /// <summary>
    /// A timed stat effect whose tooltip is the Text set by Timed.
    /// </summary>
    internal class PerkTimed : SE_Stats
    {
        public string Text = "";
        public override string GetTooltipString() => Text;
    }
}
