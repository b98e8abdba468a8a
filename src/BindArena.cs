/*
 * Runs one arena trial at a raven tree, with all of its state held in static fields, so only one
 * trial exists at a time. Begin checks distance, perched ravens, worn raven trust and the chosen
 * runes, then records the trial. Tick is called with the player and the frame time. It removes
 * dead charges and ends the trial on a world change, death, a different player, timeout or too
 * long outside the ring; otherwise it drives Hunt, Strays and the next wave. End destroys the
 * remaining charges and clears the ring flag, and it writes the bond only on a win that still
 * passes Still. The ring centre travels as a string on each player's network object, and RingsTick
 * turns those strings into ring visuals on every client.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // A bond is forged in one sitting at the tree. Waves of the dead come from the roots, and the bond is
    // set when the last wave stops standing. Stay in the ring, or the count stops. Falling, leaving the ring
    // or letting the time run out sets nothing: the runes stay in the book. A tree only answers a trusted
    // raven of its tier.
    internal static class BindArena
    {
        /// <summary>
        /// Each charge gets this long set to its player's ID in SpawnOne, and Of treats any nonzero
        /// value as a trial charge.
        /// </summary>
        internal const string Key = "RavenWatch_arena";
        /// <summary>
        /// Holds the ring centre as "x;y;z" on the player's network object, or an empty string
        /// while no trial runs.
        /// </summary>
        internal const string RingKey = "RavenWatch_arenaRing";

        /// <summary>
        /// Radius limits both the start distance and the horizontal ring check. OutsideMax,
        /// WaveGap, TimeLimit and StrayMax are all in seconds.
        /// </summary>
        internal static float Radius = 25f;
        internal static float OutsideMax = 10f;
        internal static float WaveGap = 4f;
        internal static float TimeLimit = 600f;
        internal static float StrayMax = 15f;

        private static bool _on;
        private static Player _weaver;
        private static List<string> _runes = new List<string>();
        private static ZNet _net;
        private static Vector3 _at;
        /// <summary>
        /// _wave counts the waves spawned so far; _waves is the total, taken from Bind.Slots for
        /// the tree kind.
        /// </summary>
        private static int _wave, _waves;
        private static TreeView _view;
        private static Bind _b;
        /// <summary>
        /// _outside adds up the seconds spent outside the ring and resets on return; _said limits
        /// the outside warning to once a second; _nextWave and _endsAt are absolute Time.time
        /// moments.
        /// </summary>
        private static float _outside, _nextWave, _said, _endsAt;
        private static bool _warned;
        /// <summary>
        /// Next moments at which RingsTick (every half second) and Hunt (every second) do work
        /// again.
        /// </summary>
        private static float _ringsLook, _huntAt;
        private static readonly List<Character> _alive = new List<Character>();
        /// <summary>
        /// Time each charge was first seen far from the ring; the entry is dropped when the charge
        /// comes back, dies or is replaced.
        /// </summary>
        private static readonly Dictionary<Character, float> _straySince = new Dictionary<Character, float>();
        /// <summary>
        /// Built ring object per player network ID; _ringAt keeps the string each ring was built
        /// from, so a changed value can be detected.
        /// </summary>
        private static readonly Dictionary<ZDOID, GameObject> _rings = new Dictionary<ZDOID, GameObject>();
        private static readonly Dictionary<ZDOID, string> _ringAt = new Dictionary<ZDOID, string>();

        internal static bool Running { get { return _on; } }
        /// <summary>
        /// False for null characters, missing or invalid views, and unmarked ones.
        /// </summary>
        internal static bool Of(Character c)
        {
            var n = c != null ? c.GetComponent<ZNetView>() : null;
            return n != null && n.IsValid() && n.GetZDO().GetLong(Key, 0L) != 0L;
        }
        internal static int Wave { get { return _wave; } }
        internal static int Waves { get { return _waves; } }

        // ------------------------------------------------------------------
        // Start
        internal static string Begin(Player p, TreeView v, List<string> runes)
        {
            if (p == null || v == null || Vector3.Distance(p.transform.position, v.transform.position) > Radius)
                return Lang.T("Підійди до Воронячого дерева.");

            // No ravens of yours on the perch, no arena.
            if (SeatZone.Mine(p, v.Perch).Count == 0)
                return Lang.T("Коріння мовчить, поки на дереві нема твоїх воронів. "
                    + "Посади їх на жердину на верхівці.");
            if (_on) return Lang.T("Арена вже йде.");

            // The tree kind from the position selects the trust need, the bond rules, the wave
            // count and the charge tiers.
            RuneBook.Data d = RuneBook.Of(p);
            int tree = RavenTree.Kind(v.transform.position);

            string stop = TrustProblem(tree);
            if (stop != null) return stop;

            string why = Still(d, runes, tree);
            if (why != null) return why;

            // Built again after Still has accepted the runes; End writes this same bind.
            Bind b = Bind.From(d, runes, tree);
            _on = true;
            _weaver = p; _net = ZNet.instance; _view = v; _at = v.transform.position;
            // The rune list is copied, so later changes to the caller's list leave the trial's
            // runes as they are.
            _b = b; _runes = new List<string>(runes);
            _wave = 0; _waves = Bind.Slots(tree); _alive.Clear();
            // The first wave comes about three seconds in, because Tick spawns only once Time.time
            // passes _nextWave with the field empty.
            _outside = 0f; _nextWave = Time.time + 3f;
            _endsAt = Time.time + TimeLimit; _warned = false;

            Ring(p, true);
            Perches.AllHome(p);
            RavenTree.Log("arena for " + b.Id() + " (" + _waves + " waves)");
            // {0} is the wave count, {1} the rounded seconds allowed outside, {2} the minutes; a
            // TimeLimit of 600 shows 10.
            RavenMsg.Center(p, Lang.F("Арена! Встоїш {0} хвилі за {2} хв — в'язь сплететься. "
                + "Не виходь із кола довше ніж на {1} с.", _waves, Mathf.RoundToInt(OutsideMax),
                Mathf.RoundToInt(TimeLimit / 60f)));
            RavenFx.Play("sfx_raven_kaw", p.transform.position, Quaternion.identity);
            return null;
        }

        // Why the runes cannot be offered right now.
        private static string Still(RuneBook.Data d, List<string> runes, int tree)
        {
            // A bond that is already set (non-empty Bind) blocks any new one. End calls this
            // again, so a book changed during the trial can void a win.
            if (d.Bind.Length > 0) return Lang.T("Спершу розплети свою в'язь.");
            foreach (string r in runes) if (!d.Has(r)) return Lang.T("Сплітати можна лише руни, що горять.");
            return Bind.From(d, runes, tree).Problem();
        }

        /// <summary>
        /// Checks both hands in turn. Only active ravens that are not strangers to the local player
        /// count, and the highest Level must reach TrustNeed. For example, a need of 3 with worn
        /// levels 2 and 4 gives have 4, which passes; with nothing worn, have stays 0.
        /// </summary>
        internal static string TrustProblem(int tree)
        {
            // The best trust level among the worn ravens that know the local player.
            int need = Bind.TrustNeed(tree);
            int have = 0;
            Player me = Player.m_localPlayer;
            foreach (bool hand in new[] { false, true })
            {
                ItemDrop.ItemData w = Trust.Worn(hand);
                if (w != null && Trust.Active(w) && !Trust.Stranger(w, me)) have = Mathf.Max(have, Trust.Level(w));
            }
            if (have < need)
                return Lang.F("Це дерево слухає лише ворона з довірою {0} і вище (у твоїх — {1}).", need, have);
            return null;
        }

        // ------------------------------------------------------------------
        // Waves
        internal static void Tick(Player p, float dt)
        {
            if (!_on) return;

            // A new world ends the trial; its charges died with the old scene.
            if (!ReferenceEquals(ZNet.instance, _net)) { End(null, false, null); return; }

            // Falling, or another player ticking the trial, ends it. The runes stay in the book.
            bool gone = p == null || p.IsDead() || _weaver == null;
            // Ticking with any player other than the one who began the trial also ends it. The
            // message then says the trial was interrupted, not that the player fell.
            if (!gone && !ReferenceEquals(p, _weaver))
                gone = true;
            if (gone)
            {
                End(p, false, p == null || p.IsDead() || _weaver == null
                    ? Lang.T("Ти впа{в|ла} на арені. В'язь не сплелась — руни лишились у книзі.")
                    : Lang.T("Арену перервано. В'язь не сплелась — руни лишились у книзі."));
                return;
            }

            // Clear the fallen out of the list.
            for (int i = _alive.Count - 1; i >= 0; i--)
                if (_alive[i] == null || _alive[i].IsDead())
                {
                    // A destroyed Unity object compares equal to null but is still a real
                    // reference and can be a dictionary key. A true null cannot be a key, and
                    // Remove would throw on it.
                    if (!ReferenceEquals(_alive[i], null)) _straySince.Remove(_alive[i]);
                    _alive.RemoveAt(i);
                }

            // Checked before the deadline, so clearing the last wave on the deadline frame still
            // counts as a win.
            if (_wave >= _waves && _alive.Count == 0) { End(p, true, null); return; }

            if (Time.time >= _endsAt)
            { End(p, false, Lang.T("Час арени вийшов. В'язь не сплелась — руни лишились у книзі.")); return; }
            // The one-minute warning is shown once per trial.
            if (_endsAt - Time.time <= 60f && !_warned)
            {
                _warned = true;
                RavenMsg.Center(p, Lang.T("Арені лишилась хвилина!"));
            }

            // Only the horizontal distance counts, so height differences never push the player
            // outside the ring.
            Vector3 off = p.transform.position - _at; off.y = 0f;
            if (off.magnitude > Radius)
            {
                _outside += dt;
                // _said starts at or below the current time, so the first frame outside warns at
                // once. The countdown rounds up: with OutsideMax 10 and 3.2 s spent outside, it
                // shows 7.
                if (Time.time >= _said)
                {
                    _said = Time.time + 1f;
                    RavenMsg.Center(p, Lang.F("Поза колом! Повернись за {0} с.",
                        Mathf.CeilToInt(OutsideMax - _outside)));
                }
                // Strictly greater, so exactly OutsideMax seconds outside is still allowed.
                if (_outside > OutsideMax)
                { End(p, false, Lang.T("Ти покину{в|ла} коло. В'язь не сплелась — руни лишились у книзі.")); return; }
            }
            else _outside = 0f;

            Hunt(p);
            Strays(p);

            // While any charge lives, the next wave keeps being pushed WaveGap ahead. The next
            // wave therefore comes WaveGap seconds after the field empties.
            if (_alive.Count > 0) { _nextWave = Time.time + WaveGap; return; }
            if (Time.time < _nextWave) return;

            // Incremented before Spawn, so the charge count in Spawn uses the number of the wave
            // being spawned.
            _wave++;
            Spawn(p);
            RavenMsg.Center(p, Lang.F("Хвиля {0} з {1} · лишилось {2}", _wave, _waves,
                RavenAbilities.Clock(_endsAt - Time.time)));
        }

        // Once a second the owned charges are set to hunt the player and given the player as target.
        private static void Hunt(Player p)
        {
            // Works only on charges this client owns and the player can be seen by. The player
            // becomes the target only when the charge has no target, so a charge busy with
            // something else keeps it.
            if (Time.time < _huntAt) return;
            _huntAt = Time.time + 1f;
            foreach (Character c in _alive)
            {
                var m = c.GetComponent<MonsterAI>();
                if (m == null || !c.IsOwner() || Shadow.HiddenFrom(p, c.transform)) continue;
                m.SetHuntPlayer(true);
                if (AiTarget.Of(m) == null) { AiTarget.Set(m, p); m.Alert(); }
            }
        }

        // A charge that has run well clear of the ring a fair while is replaced by a fresh one at the ring.
        private static void Strays(Player p)
        {
            // Squared so it can be compared with sqrMagnitude; a Radius of 25 gives 45 units, or
            // 2025.
            float far = (Radius + 20f) * (Radius + 20f);
            for (int i = _alive.Count - 1; i >= 0; i--)
            {
                Character c = _alive[i];
                Vector3 off = c.transform.position - _at; off.y = 0f;
                if (off.sqrMagnitude <= far) { _straySince.Remove(c); continue; }

                float t0;
                // The first sighting far away only records the time; the charge is replaced after
                // StrayMax seconds of staying far.
                if (!_straySince.TryGetValue(c, out t0)) { _straySince[c] = Time.time; continue; }
                if (Time.time - t0 < StrayMax) continue;

                _straySince.Remove(c);
                _alive.RemoveAt(i);
                // The same prefab, the same level, back near the ring.
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.gameObject)) : null;
                int level = c.GetLevel();
                Gone(c);
                // SpawnOne gives up without a spawn when Spot finds no ground, so the trial can
                // lose this charge.
                if (prefab != null) SpawnOne(p, prefab, level);
            }
        }

        private static void Gone(Character c)
        {
            // Takes ownership when it is not held, then removes the object through ZNetScene. Null
            // and invalid views are skipped.
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid())
            {
                if (!nv.IsOwner()) nv.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        /// <summary>
        /// Makes up to 12 random tries in a band from 55% to 85% of Radius (13.75 to 21.25 at 25).
        /// It skips ground less than 0.5 above water and Ashlands lava above 0.05, and lifts the
        /// point 0.5. Without a ZoneSystem, the first try is taken at the ring's height.
        /// </summary>
        private static bool Spot(out Vector3 pos)
        {
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            for (int i = 0; i < 12; i++)
            {
                float a = Random.Range(0f, Mathf.PI * 2f);
                float r = Random.Range(Radius * 0.55f, Radius * 0.85f);
                pos = _at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                if (ZoneSystem.instance == null) return true;

                ZoneSystem.instance.GetGroundData(ref pos, out _, out _, out _, out Heightmap hm);
                if (pos.y < water + 0.5f) continue;
                if (hm != null && WorldGenerator.IsAshlands(pos.x, pos.z) && hm.GetLava(pos) > 0.05f) continue;
                pos.y += 0.5f;
                return true;
            }
            pos = Vector3.zero;
            return false;
        }

        // The tier a charge is rolled at, per tree kind.
        private static readonly int[] TierLo = { 3, 0, 6 };
        private static readonly int[] TierHi = { 3, 1, 6 };
        private static readonly int[] TierCap = { 5, 2, 6 };
        internal static float NewerChance = 0.25f;

        /// <summary>
        /// For example, tree 1 with open 4 gives early 1 and cap 2: 25% of the time tier 2,
        /// otherwise 0 or 1. Tree 0 with open 0 gives early 3 and cap 0, so always tier 3.
        /// </summary>
        private static int TierFor(int tree, int open)
        {
            tree = Mathf.Clamp(tree, 0, 2);
            int early = Mathf.Max(TierLo[tree], Mathf.Min(TierHi[tree], open));
            int cap = Mathf.Min(TierCap[tree], open);
            if (cap > early && Random.value < NewerChance) return Random.Range(early + 1, cap + 1);
            return Random.Range(TierLo[tree], early + 1);
        }

        private static void Spawn(Player p)
        {
            int stage = Mathf.Min(Stage.Of(p), 6);
            int tree = RavenTree.Kind(_at);

            // A player past the tree's tiers gets stronger charges.
            int behind = Mathf.Max(0, stage - TierHi[Mathf.Clamp(tree, 0, 2)]);
            float hard = Mathf.Min(0.6f, 0.12f * behind + (_wave >= 3 ? 0.3f : 0f));

            // More players near the ring, more charges.
            int join = 0;
            // Counts every living player near the ring, the weaver included, so one player adds
            // nothing.
            foreach (Player q in Player.GetAllPlayers())
                if (q != null && !q.IsDead() && Vector3.Distance(q.transform.position, _at) <= Radius + 15f) join++;

            // For example, wave 2 with three players gives 2 + 2 + 4 = 8 charges.
            int count = 2 + _wave + 2 * Mathf.Max(0, join - 1);
            var pools = new Dictionary<int, List<string>>();
            for (int i = 0; i < count; i++)
            {
                int tier = TierFor(tree, stage);
                List<string> p2;
                // Champions.Plain is asked once per tier per wave; an empty pool or a missing
                // prefab means fewer charges.
                if (!pools.TryGetValue(tier, out p2)) pools[tier] = p2 = Champions.Plain(tier);
                if (p2.Count == 0) continue;

                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(p2[Random.Range(0, p2.Count)]) : null;
                if (prefab == null) continue;
                SpawnOne(p, prefab, Random.value < hard ? 2 : 1);
            }
        }

        private static void SpawnOne(Player p, GameObject prefab, int level)
        {
            Vector3 pos; if (!Spot(out pos)) return;
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            Character c = go.GetComponent<Character>();
            ZNetView nv = go.GetComponent<ZNetView>();
            // Objects without a Character or a valid network view are discarded, so the mark and
            // the level are set only on usable charges.
            if (c == null || nv == null || !nv.IsValid()) { Object.Destroy(go); return; }

            // Marked as a charge of this player's trial.
            nv.GetZDO().Set(Key, p.GetPlayerID());
            // And never saved with the world.
            nv.GetZDO().Persistent = false;

            // Level 1 keeps the prefab's own level.
            if (level > 1) c.SetLevel(level);
            _alive.Add(c);
        }

        /// <summary>
        /// Clears the running state first, so Tick stops at once. With a null player (after a world
        /// change), only cleanup happens. _b, _runes and _at are kept for the check below.
        /// </summary>
        private static void End(Player p, bool won, string why)
        {
            _on = false;
            Ring(p, false);
            foreach (Character c in _alive) Gone(c);
            _alive.Clear(); _straySince.Clear();
            TreeView v = _view; _weaver = null; _view = null; _net = null;

            if (p == null) return;

            if (won)
            {
                // A win is checked again against the current book. If a bond was set or a rune was
                // lost in the meantime, it becomes a loss with that reason.
                why = Still(RuneBook.Of(p), _runes, RavenTree.Kind(_at));
                won = why == null;
            }

            if (!won)
            {
                RavenMsg.Center(p, why);
                RavenTree.Log("arena lost");
                return;
            }

            // The bind and runes stored by Begin are written here, and only on this path.
            RuneBook.SetBind(p, _b, _runes);
            BindPower pw = BindPower.Of(_b);
            RavenMsg.Center(p, Lang.T("В'язь сплелась! Вона вже діє на тобі."));
            RavenFx.Play("vfx_offering", p.transform.position + Vector3.up, Quaternion.identity);
            RavenFx.Play("sfx_offering", p.transform.position, Quaternion.identity);
            if (v != null) v.Burst();

            RavenBook.ShowBindResult(p);
            RavenTree.Log("arena won: " + _b.Id() + " · " + pw.Mode);
        }

        // ------------------------------------------------------------------
        // The ring, for everyone nearby. Pure visual — nothing reads it back to decide anything — and kept
        // on the player's own network object so every client sees it with no RPC.

        // Sets or clears the position the ring is built from. "" is no ring.
        private static void Ring(Player p, bool on)
        {
            // The format is one decimal in invariant culture, for example (12.34, 30, -5.06) gives
            // "12.3;30;-5.1". The value is written only when it differs from the current one.
            ZDO z = NetFlag.Zdo(p, true);
            if (z == null) return;
            string v = on
                ? _at.x.ToString("0.#", CultureInfo.InvariantCulture) + ";"
                + _at.y.ToString("0.#", CultureInfo.InvariantCulture) + ";"
                + _at.z.ToString("0.#", CultureInfo.InvariantCulture)
                : "";
            if (z.GetString(RingKey, "") != v) z.Set(RingKey, v);
        }

        // Reads it back off every player and keeps a ring for each.
        internal static void RingsTick()
        {
            // Runs on every client, every half second. Players with a non-empty value get a ring;
            // rings of players no longer flagged or no longer listed are destroyed.
            if (Time.time < _ringsLook) return;
            _ringsLook = Time.time + 0.5f;

            _seen.Clear();
            foreach (Player p in Player.GetAllPlayers())
            {
                ZDO z = NetFlag.Zdo(p, false);
                string v = z != null ? z.GetString(RingKey, "") : "";
                if (v.Length == 0) continue;

                ZDOID id = p.GetZDOID();
                _seen.Add(id);
                // Built once per trial; a changed value is a new trial and gets a new ring.
                if (_ringAt.TryGetValue(id, out string at) && at == v && _rings.ContainsKey(id)
                    && _rings[id] != null) continue;

                Vector3 ap;
                if (!Parse(v, out ap)) continue;
                // The previous ring for this player is destroyed before it is replaced, so only
                // one ring exists per player.
                if (_rings.TryGetValue(id, out GameObject old) && old != null) Object.Destroy(old);
                _rings[id] = Build(ap);
                _ringAt[id] = v;
            }

            // Keys are gathered first, because a dictionary cannot be changed while it is being
            // enumerated.
            _gone.Clear();
            foreach (KeyValuePair<ZDOID, GameObject> kv in _rings)
                if (!_seen.Contains(kv.Key)) _gone.Add(kv.Key);
            foreach (ZDOID id in _gone)
            {
                if (_rings[id] != null) Object.Destroy(_rings[id]);
                _rings.Remove(id); _ringAt.Remove(id);
            }
        }

        /// <summary>
        /// Reused on each scan rather than allocated again.
        /// </summary>
        private static readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>();
        private static readonly List<ZDOID> _gone = new List<ZDOID>();

        private static bool Parse(string v, out Vector3 at)
        {
            at = Vector3.zero;
            string[] parts = v.Split(';');
            float x, y, z;
            var I = System.Globalization.CultureInfo.InvariantCulture;
            // Needs exactly three invariant-culture floats; otherwise false, and RingsTick skips
            // that player until the next scan.
            if (parts.Length != 3 || !float.TryParse(parts[0], System.Globalization.NumberStyles.Float, I, out x)
                || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, I, out y)
                || !float.TryParse(parts[2], System.Globalization.NumberStyles.Float, I, out z)) return false;
            at = new Vector3(x, y, z);
            return true;
        }

        private static GameObject Build(Vector3 at)
        {
            // Uses this client's Radius for the size; only the centre comes from the network
            // value.
            return RuneRing.Build("RavenWatch_ArenaRing", at, Radius);
        }
    }
}
