using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A siege: hold a raven nest through several waves, with a lord in the last. The progress
    /// count goes up when a wave's dead, not per kill. Starting one takes standing in the ring
    /// around the nest by night.
    /// </summary>
    internal sealed class SiegeStep : ErrandStep
    {
        /// <summary>Radius of the ring around the nest.</summary>
        internal static float Radius = 18f;
        /// <summary>Between waves — long enough to breathe and to answer the hail, not late enough to cool.</summary>
        internal static float Gap = 25f;
        /// <summary>Within Seen of the ring it's drawn; past Abandon a siege whose nest is gone is given up.</summary>
        internal static float Seen = 80f;
        /// <summary>
        /// Past this distance, a running siege whose nest can't be found is dropped; Seen only
        /// decides whether the ring is drawn.
        /// </summary>
        internal static float Abandon = 150f;

        /// <summary>Creatures per wave; the last wave brings the lord.</summary>
        internal static int[] Waves = { 4, 6, 5 };

        /// <summary>The share of each wave that goes for the nest instead of the player.</summary>
        internal static float RaiderShare = 0.5f;

        /// <summary>The nest's health by tier.</summary>
        internal static float[] HpByTier = { 300f, 500f, 800f, 1200f, 1700f, 2300f, 3000f, 3600f };

        /// <summary>
        /// Key of the run mark set when the lord dies. Wave() and LordUp() both read it, so a lord
        /// killed once on a run is not raised again.
        /// </summary>
        private const string LordMark = "siegelord";

        /// <summary>The siege running on this client; hits on the nest are passed to it.</summary>
        internal static SiegeStep Active;

        /// <summary>
        /// Cached by Act and Tick so Hit, Stop and LordUp can reach the run without being passed
        /// it.
        /// </summary>
        private ErrandRun _run;
        private int _index;
        private bool _on;
        private int _wave;
        private float _next;
        private float _hp, _max, _hitTold, _outTold;
        private string _lord;
        /// <summary>
        /// Key into the run's Slot map for the nest's position; empty until Read fills it from
        /// argument 1.
        /// </summary>
        private string _slot = "";

        protected override void Read()
        {
            // An empty or unknown slot makes Where fail, and then the step never offers to start.
            _slot = Arg(1, "");
        }

        /// <summary>
        /// One count per wave, so the step is done when Count reaches the number of waves (3 with
        /// the default table).
        /// </summary>
        internal override int Need { get { return Waves.Length; } }
        /// <summary>
        /// Half a game day of waiting, taken from Power at each read.
        /// </summary>
        internal override float Wait { get { return Power.GameDaySeconds() * 0.5f; } }
        internal override float Margin { get { return 40f; } }

        /// <summary>
        /// The ring's centre is the slot's point. This returns false when the slot is missing or
        /// its point won't parse, and every caller then bails out.
        /// </summary>
        internal override bool Where(ErrandRun r, int i, out Vector3 at, out float radius)
        {
            radius = Radius;
            at = Vector3.zero;
            string where;
            return r.Slot.TryGetValue(_slot, out where) && ErrandSteps.Point(where, out at);
        }

        /// <summary>
        /// Flat (XZ) distance from the ring's edge: negative inside, positive outside,
        /// float.MaxValue with no player or no nest point. Standing 25 from the centre of an 18
        /// ring gives 7.
        /// </summary>
        private float Off(ErrandRun r, int i, Player p)
        {
            Vector3 at; float radius;
            if (p == null || !Where(r, i, out at, out radius)) { return float.MaxValue; }
            Vector3 d = p.transform.position - at;
            d.y = 0f;
            return d.magnitude - radius;
        }

        /// <summary>A step off the nest, roughly — the safe place to stand when it's looked at.</summary>
        private static Vector3 StakeAt(Vector3 nest)
        {
            return nest + new Vector3(4f, 0f, 0f);
        }

        internal override string ActLabel(ErrandRun r, int i, Player p, out string why)
        {
            why = null;
            // No button while a siege runs, once all waves are held, or with no player.
            if (_on || r.Count[i] >= Need || p == null) { return ""; }
            Vector3 at; float radius;
            if (!Where(r, i, out at, out radius)) { return ""; }
            // Only the first unmet condition is given as the reason, in this order: ring, nest,
            // night. The label is returned either way, and the caller is left to decide from why.
            if (Off(r, i, p) > 0f) { why = Lang.T("у колі біля гнізда"); }
            else if (SiegeNet.NestAt(at) == null) { why = Lang.T("біля гнізда, з якого ворони летіли до Одіна"); }
            else if (!EnvMan.IsNight()) { why = Lang.T("уночі"); }
            return Lang.T("Почати облогу");
        }

        internal override string Act(ErrandRun r, int i, Player p)
        {
            Vector3 at; float radius;
            if (!Where(r, i, out at, out radius)) { return Lang.T("Гнізда не видно."); }
            NestView nest = SiegeNet.NestAt(at);
            if (nest == null) { return Lang.T("Гнізда не видно."); }

            /* How tough: the lesser of the nest's land tier and your stage. */
            int tier = Tier(p, at);
            _run = r;
            _index = i;
            _on = true;
            _wave = 0;
            _lord = null;
            // Max and current health are both set here. Hit's percentage divides by _max, which
            // never drops below 1.
            _max = _hp = HpByTier[Mathf.Clamp(tier, 0, HpByTier.Length - 1)];
            // The first wave comes 8 seconds after starting, not after the full Gap.
            _next = Time.time + 8f;
            _hitTold = 0f;
            _outTold = 0f;
            // A restart begins again from wave zero.
            r.Count[i] = 0;
            // Incoming nest hits go to Active, so there must be exactly one running siege per
            // client.
            Active = this;
            SiegeNet.Flag(nest, true);

            RavenMsg.Center(p, Lang.T("Облога почалася. Тримайся біля гнізда до кінця — і не дай його розламати."), 1);
            Say(p, Lang.Keys("Вони вже йдуть. Чую, як ламають кущі.", "Тримай коло. Гніздо — наше, хай навіть не думають.", "Ну все, тепер не спи. Звірі вже нюхають гніздо."), Lang.Keys("Ідуть, падлюки! Я їх чую!", "Хто полізе в моє гніздо — тому дзьобом в око!", "Ну давайте, давайте, я вже зачекався!"));
            return null;
        }

        internal override bool Tick(ErrandRun r, int i, Player p)
        {
            Vector3 at; float radius;
            // Nothing is drawn or run once done, with no player, or with no nest point.
            if (p == null || r.Count[i] >= Need || !Where(r, i, out at, out radius)) { return false; }

            float off = Off(r, i, p);
            if (off < Seen)
            {
                /* Near enough: show the ring and the stake. */
                RuneRing.Want(at, radius);
                // The ring is drawn even before a siege starts, whenever the player is within Seen
                // of its edge.
                RuneRing.WantStake(StakeAt(at));
            }
            if (!_on) { return false; }
            // Rebound every tick so _run stays current even if the run object was swapped.
            _run = r;
            _index = i;
            Active = this;

            NestView nest = SiegeNet.NestAt(at);
            if (nest == null)
            {
                /* No nest to be found: the siege is given up only once you're well away. */
                if (off > Abandon)
                {
                    Stop(p, true);
                    RavenMsg.Center(p, Lang.T("Облогу покинуто. Почни її знову, уночі, біля гнізда."), 1);
                    r.Count[i] = 0;
                    Errands.Keep(p, r);
                }
                return false;
            }
            // Flag throttles itself, so calling it every tick only re-announces the siege about
            // every 5s, within SiegeNet's 30s freshness window.
            SiegeNet.Flag(nest, true);
            // Marks the waves as still wanted this frame. SiegeWaves.Late clears them if a frame
            // passes without this.
            SiegeWaves.Keep();

            /* Outside the ring no new wave comes, while the nest still takes hits; say so now and then. */
            bool close = off <= 0f;
            if (!close && Time.time > _outTold)
            {
                _outTold = Time.time + 20f;
                RavenMsg.Center(p, Lang.T("Ти поза колом: нова хвиля не прийде, а гніздо б'ють далі."), 1);
            }

            // Nothing moves on while any creature of the wave or the lord still stands.
            if (SiegeWaves.Alive() > 0 || LordUp(p)) { return false; }

            /* A wave's down once it has come and nothing of it (nor the lord) is left. */
            if (_wave > 0 && r.Count[i] < _wave)
            {
                // Progress rises only when a spawned wave is fully cleared. _wave > 0 keeps the
                // idle time before wave 1 from counting.
                r.Count[i] = _wave;
                // After the last wave the siege ends without clearing creatures (beasts=false),
                // though none should be left.
                if (r.Count[i] >= Need)
                {
                    Stop(p, false);
                    RavenMsg.Center(p, Lang.T("Облогу відбито! Гніздо встояло."), 1);
                    return true;
                }
                _next = Time.time + Gap;
                RavenMsg.Center(p, Lang.F("Хвилю відбито ({0} з {1}). Наступна вже близько.", _wave, Need), 1);
                return true;
            }

            // New waves come only while the player is inside the ring and the gap has passed.
            // Being outside pauses waves but not damage to the nest.
            if (!close || Time.time < _next) { return false; }
            Wave(p, r, i, at);
            return false;
        }

        private void Wave(Player p, ErrandRun r, int i, Vector3 at)
        {
            // _wave is 1-based from here. The clamp keeps the size lookup in range even if waves
            // exceed the table.
            _wave++;
            float from = UnityEngine.Random.Range(0f, 360f);
            int tier = Tier(p, at);
            List<string> overworld = Champions.Plain(tier);
            int size = Waves[Mathf.Clamp(_wave - 1, 0, Waves.Length - 1)];
            // With size 5 and share 0.5, RoundToInt gives 2 raiders (banker's rounding of 2.5).
            // Raiders are the first n spawned.
            int raiders = Mathf.RoundToInt(size * RaiderShare);
            // With no champion list for the tier, the wave spawns nothing, yet _wave still rises,
            // and the next tick counts it as cleared.
            for (int n = 0; n < size && overworld.Count > 0; n++)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(overworld[UnityEngine.Random.Range(0, overworld.Count)]) : null;
                // A missing prefab is skipped, so a wave can come up short.
                if (prefab == null) { continue; }
                /* Now and then a two-star one. */
                SiegeWaves.Spawn(p, prefab, at, from, n < raiders, UnityEngine.Random.value < 0.15f ? 2 : 1);
            }
            /* The last wave brings the lord, unless it has already been killed on this run. */
            if (_wave == Waves.Length && r.Mark(LordMark).Length == 0) { Lord(p, r, i, at, from); }
            // Only logged; _lord is set here only if Lord() succeeded.
            Errands.Log("siege of " + r.Id + ": wave " + _wave + " of " + Waves.Length + ", " + size + " from " + Mathf.RoundToInt(from) + "°" + (_lord != null ? ", with its lord" : ""));
            string side = Side(from);
            RavenMsg.Center(p, Lang.F("Хвиля {0} з {1} — {2}!", _wave, Waves.Length, side), 1);
            ScreamFx.CawAll(p, r.Munin, 1f, 1f);
            Say(p, Lang.Keys("Ідуть {0}. Багато.", "Дивись {0} — ось вони.", "{0}. Не проґав."), Lang.Keys("{0}, бляха! Лізуть!", "Он вони, {0}! Бий!", "{0}! Я ж казав, що прийдуть!"), side);
        }

        /// <summary>
        /// The wave's lord, raised the same way as the champions: its stamp ties it back here,
        /// and the siege waits on it while it's standing.
        /// </summary>
        private void Lord(Player p, ErrandRun r, int i, Vector3 at, float from)
        {
            // The lord comes up further out than the wave, at Radius+16 against Radius+10..18,
            // from the same side.
            Vector3 where = SiegeWaves.Place(at, from, Radius + 16f);
            Champions.Mods mods = Champions.Roll(p, where, "", true);
            // If Roll gives nothing, no lord is set, and the last wave counts as cleared with no
            // boss.
            if (mods == null) { return; }
            /* Dated by this run's own issue (Given), not by now, so it can still be found later. */
            _lord = r.Id + "@" + r.Given.ToString("0", CultureInfo.InvariantCulture) + ".siege" + i;
            Character boss = Champions.Ensure(p, _lord, where, mods);
            // If the lord can't be ensured, _lord is cleared so the siege doesn't wait on a
            // missing boss.
            if (boss == null) { _lord = null; return; }
            /* It goes straight for the player. */
            BaseAI ai = boss.GetBaseAI();
            if (ai != null) { ai.SetHuntPlayer(true); }
            FightMusic.Keep();
        }

        private bool LordUp(Player p)
        {
            if (_lord == null) { return false; }
            /* Once the lord's kill is marked on the run, it's no longer waited for. */
            if (_run != null && _run.Mark(LordMark).Length > 0) { _lord = null; FightMusic.Stop(); return false; }
            if (Champions.Find(_lord, p.GetPlayerID()) != null)
            {
                FightMusic.Keep();
                return true;
            }
            return false;
        }

        /// <summary>Is that monster this siege's lord.</summary>
        internal bool Wants(string stamp)
        {
            return _on && _lord != null && _lord == stamp;
        }

        /// <summary>The lord fell: mark it on the run and stop waiting for it.</summary>
        internal bool Killed(ErrandRun r, string stamp)
        {
            // Only this siege's lord counts; other champions' stamps are ignored.
            if (_lord == null || _lord != stamp) { return false; }
            r.SetMark(LordMark, "1");
            _lord = null;
            FightMusic.Stop();
            Errands.Keep(Player.m_localPlayer, r);
            // Always false: the kill itself never advances the count. The next Tick does, once the
            // wave is down.
            return false;
        }

        /// <summary>The nest was hit — damage comes in through SiegeNet on the local player's client.</summary>
        internal void Hit(float damage)
        {
            Player p = Player.m_localPlayer;
            // Hits are ignored if no siege runs on this client; zero or negative damage never
            // heals the nest.
            if (!_on || p == null || _run == null || damage <= 0f) { return; }
            _hp -= damage;
            if (_hp <= 0f)
            {
                // _run is read before Stop, since Lose still needs the run.
                ErrandRun run = _run;
                Stop(p, true);
                Errands.Lose(p, run, Lang.T("гніздо розламали"));
                return;
            }
            if (Time.time > _hitTold)
            {
                // The health message is throttled to once every 6 seconds however often the nest
                // is hit.
                _hitTold = Time.time + 6f;
                int pct = Mathf.RoundToInt(_hp / Mathf.Max(1f, _max) * 100f);
                p.Message(MessageHud.MessageType.TopLeft, Lang.F("Гніздо б'ють! Тримається: {0}%", pct), 0, null, false);
                if (pct <= 30) { Say(p, Lang.Keys("Гніздо ледве тримається. Відганяй їх від нього!", "Ще трохи — і нам нема де жити."), Lang.Keys("Вони ж його розламають! Бий тих, що біля гнізда!", "МОЄ ГНІЗДО! Відганяй їх, кажу!")); }
            }
        }

        /// <summary>
        /// This event while the siege runs breaks it off: the waves go, the count starts over.
        /// </summary>
        internal override bool OnEvent(ErrandRun r, int i, Ev type, string arg, int value)
        {
            // Only a death breaks the siege, and only while one runs. The count is reset
            // and the run saved.
            if (type != Ev.Death || !_on) { return false; }
            Stop(Player.m_localPlayer, true);
            r.Count[i] = 0;
            Errands.Keep(Player.m_localPlayer, r);
            if (Player.m_localPlayer != null) { RavenMsg.Center(Player.m_localPlayer, Lang.T("Облогу зірвано. Почни її знову іншої ночі, біля гнізда."), 1); }
            return false;
        }

        /// <summary>
        /// End the siege: clear the waves if asked, stop the music and take the nest's flag down.
        /// </summary>
        private void Stop(Player p, bool beasts)
        {
            _on = false;
            _lord = null;
            // Active is cleared only if it still points here, so a newer siege isn't unhooked.
            if (Active == this) { Active = null; }
            SiegeWaves.End(beasts);
            FightMusic.Stop();
            Vector3 at; float radius;
            // The flag can only be taken down if the nest is still loaded. Otherwise other clients
            // let it lapse after SiegeNet's 30s freshness.
            NestView nest = _run != null && Where(_run, _index, out at, out radius) ? SiegeNet.NestAt(at) : null;
            if (nest != null) { SiegeNet.Flag(nest, false); }
        }

        internal override string Describe(ErrandRun r, int i, Player p)
        {
            if (r.Count[i] >= Need) { return Lang.T("Облогу відбито"); }
            if (!_on) { return Lang.F("Уночі стань у рунне коло біля гнізда й почни облогу — {0} хвилі звірів, з останньою їхній ватажок. Вони битимуть і гніздо: розламають — доручення пропаде", Need); }
            int pct = Mathf.RoundToInt(_hp / Mathf.Max(1f, _max) * 100f);
            // Shows wave 1 rather than 0 during the lead-in before the first wave.
            string s = Lang.F("Облога: хвиля {0} з {1} · гніздо тримається: {2}%", Mathf.Max(1, _wave), Need, pct);
            return Off(r, i, p) > 0f ? s + Lang.T(" (ти поза колом)") : s;
        }

        private static int Tier(Player p, Vector3 at)
        {
            // Without a world generator the biome tier is 0, and so is the siege tier.
            int biome = WorldGenerator.instance != null ? Champions.TierOf(WorldGenerator.instance.GetBiome(at)) : 0;
            return Mathf.Min(biome, Mathf.Min(Stage.Of(p), 7));
        }

        private static string Side(float deg)
        {
            string[] sides = { Lang.T("з півночі"), Lang.T("з північного сходу"), Lang.T("зі сходу"), Lang.T("з південного сходу"), Lang.T("з півдня"), Lang.T("з південного заходу"), Lang.T("із заходу"), Lang.T("з північного заходу") };
            // This is compass-style: 0° is north and angles rise clockwise, matching Place's Sin
            // on x and Cos on z. 100° gives 100/45=2.2, which rounds to 2, east; 350° rounds to 8,
            // and %8 wraps it back to north.
            return sides[Mathf.RoundToInt(Mathf.Repeat(deg, 360f) / 45f) % 8];
        }

        private void Say(Player p, string[] hugin, string[] munin, string arg = null)
        {
            if (p == null) { return; }
            bool voice = _run != null && _run.Munin;
            // The run's own raven speaks first, else the other one. If neither sits on the
            // shoulder, nothing is said.
            if (!Shoulder.Present(p, voice)) { voice = !voice; }
            if (!Shoulder.Present(p, voice)) { return; }
            string[] pool = voice ? munin : hugin;
            string line = Lang.T(pool[UnityEngine.Random.Range(0, pool.Length)]);
            // Only lines with a {0} slot use arg. A line without it just ignores the argument.
            if (arg != null) { line = string.Format(line, arg); }
            RavenSkills.SayFromShoulder(p, voice, line.Length > 0 ? char.ToUpper(line[0]) + line.Substring(1) : line);
        }
    }

    /// <summary>
    /// The waves themselves — spawns near a nest and the count of those still standing. They're
    /// not persistent; the nest flag (SiegeNet) is what lets other clients route hits on the nest.
    /// </summary>
    internal static class SiegeWaves
    {
        /// <summary>
        /// ZDO key whose value is the nest position; RaiderOf reads it to tell raiders apart.
        /// </summary>
        internal const string RaidKey = "RavenWatch_siegeNest";

        private static readonly List<Character> AliveList = new List<Character>();
        private static bool _wanted;
        private static bool _on;

        /// <summary>The siege's creatures still alive.</summary>
        internal static int Alive()
        {
            // Destroyed or dead creatures are pruned here, so the count is of live ones only.
            AliveList.RemoveAll(delegate (Character c) { return c == null || c.IsDead(); });
            return AliveList.Count;
        }

        internal static void Keep()
        {
            _wanted = true;
            _on = true;
        }

        /// <summary>
        /// Where a new creature actually comes up: round <paramref name="from"/>° out at
        /// <paramref name="dist"/>±, with the ground read — land only, off the water.
        /// </summary>
        internal static Vector3 Place(Vector3 at, float from, float dist)
        {
            // Falls back to a water level of 30 when there's no zone system.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Vector3 pos = at;
            // Up to 12 tries at a ±35° arc and -3..+6 radius jitter. If all land in water or lava,
            // the nest position itself is returned.
            for (int t = 0; t < 12; t++)
            {
                float rad = (from + UnityEngine.Random.Range(-35f, 35f)) * Mathf.Deg2Rad;
                float r = dist + UnityEngine.Random.Range(-3f, 6f);
                Vector3 spot = at + new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * r;
                // Without a zone system the ground can't be read, so the first unchecked spot is
                // used.
                if (ZoneSystem.instance == null) { return spot; }
                Vector3 n;
                Heightmap.Biome b;
                Heightmap.BiomeArea a;
                Heightmap hm;
                ZoneSystem.instance.GetGroundData(ref spot, out n, out b, out a, out hm);
                // The spot must stand 0.5 above water, so shoreline spots are rejected too.
                if (spot.y < water + 0.5f) { continue; }
                /* Not on Ashlands lava either. */
                if (hm != null && WorldGenerator.IsAshlands(spot.x, spot.z) && hm.GetLava(spot) > 0.05f) { continue; }
                return spot + Vector3.up * 0.5f;
            }
            return pos;
        }

        /// <summary>
        /// Spawn one creature near a nest and keep it: not persistent, stamped with the player's
        /// id, raiders marked with their nest, the rest hunting the player.
        /// </summary>
        internal static void Spawn(Player p, GameObject prefab, Vector3 nest, float from, bool raider, int level)
        {
            Vector3 pos = Place(nest, from, SiegeStep.Radius + UnityEngine.Random.Range(10f, 18f));
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, from + 180f, 0f));
            Character c = go.GetComponent<Character>();
            ZNetView zv = go.GetComponent<ZNetView>();
            if (c == null || zv == null || !zv.IsValid())
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            // Stamped with the player's id under RavenWatch_arena. Setting Persistent false keeps
            // the creature from saving with the world.
            zv.GetZDO().Set("RavenWatch_arena", p.GetPlayerID());
            zv.GetZDO().Persistent = false;
            // Only raiders carry the nest position. The rest are left for RaiderOf to cache as
            // plain.
            if (raider) { zv.GetZDO().Set(RaidKey, nest); }
            if (level > 1) { c.SetLevel(level); }

            BaseAI ai = c.GetBaseAI();
            if (ai != null)
            {
                // Raiders don't hunt the player; SiegeTargetPatch turns them to the nest.
                ai.SetHuntPlayer(!raider);
                ai.Alert();
            }
            AliveList.Add(c);
        }

        internal static void Late()
        {
            // Any frame a running siege didn't call Keep, its creatures are removed, so waves
            // never outlive an unticked siege.
            if (!_wanted && _on) { End(true); }
            _wanted = false;
        }

        /// <summary>The siege's over: if asked, take the creatures still standing with it.</summary>
        internal static void End(bool beasts)
        {
            _on = false;
            if (beasts)
            {
                foreach (Character c in AliveList)
                {
                    ZNetView zv = c != null ? c.GetComponent<ZNetView>() : null;
                    if (zv == null || !zv.IsValid() || c.IsDead()) { continue; }
                    // Ownership is claimed first, since ZNetScene.Destroy acts on objects this
                    // client owns.
                    if (!zv.IsOwner()) { zv.ClaimOwnership(); }
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
            // The list is cleared even when creatures are kept, so Alive() drops to 0.
            AliveList.Clear();
        }
    }

    /// <summary>
    /// The nest answering back: RPCs for whoever's holding it (hits against the nest, a flag
    /// while a siege runs there) and the nest as target for the siege's raiders.
    /// </summary>
    internal static class SiegeNet
    {
        private struct Mark
        {
            public Vector3 At;
            public double Until;
        }

        private const string RpcHit = "RavenWatch_SiegeHit";
        private const string RpcOn = "RavenWatch_SiegeOn";
        /// <summary>
        /// Seconds a siege flag stays valid without a refresh. Flag re-sends every 5s while the
        /// siege runs.
        /// </summary>
        private const float Fresh = 30f;

        private static readonly Dictionary<long, Mark> Sieges = new Dictionary<long, Mark>();
        private static readonly Dictionary<MonsterAI, Vector3> Raiders = new Dictionary<MonsterAI, Vector3>();
        private static readonly HashSet<MonsterAI> Plain = new HashSet<MonsterAI>();
        private static float _flagAt;
        private static Vector3 _targetFor;
        private static StaticTarget _target;
        private static float _targetAt;

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<float>(RpcHit, OnHit);
            ZRoutedRpc.instance.Register<Vector3, bool>(RpcOn, OnOn);
        }

        private static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; } }

        private static void OnOn(long sender, Vector3 at, bool on)
        {
            // Flags are keyed by sender session, so each client holds at most one siege.
            if (!on) { Sieges.Remove(sender); return; }
            // A crude cap: past 16 entries all are dropped, and running sieges come back on their
            // next 5s refresh.
            if (Sieges.Count > 16) { Sieges.Clear(); }
            Sieges[sender] = new Mark { At = at, Until = Now + Fresh };
        }

        internal static NestView NestAt(Vector3 at)
        {
            NestView best = null;
            // Only nests within 6 units flat of the point count; the closest one wins.
            float bestSq = 6f * 6f;
            foreach (NestView nest in NestView.All)
            {
                if (nest == null || !nest.Valid) { continue; }
                Vector3 d = nest.transform.position - at;
                d.y = 0f;
                if (d.sqrMagnitude < bestSq)
                {
                    bestSq = d.sqrMagnitude;
                    best = nest;
                }
            }
            return best;
        }

        /// <summary>Tell everyone this nest is under siege (or no longer), with its position.</summary>
        internal static void Flag(NestView nest, bool on)
        {
            if (nest == null || ZRoutedRpc.instance == null) { return; }
            /* While on, it's sent at most every five seconds. */
            if (on && Time.time < _flagAt) { return; }
            // Turning it off resets the timer so the next "on" is sent at once.
            _flagAt = on ? Time.time + 5f : 0f;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcOn, nest.transform.position, on);
        }

        /// <summary>Whose siege this nest is — its holder's session, or 0 if nobody's holding it.</summary>
        internal static long By(WearNTear w)
        {
            if (w == null || Sieges.Count == 0 || w.GetComponent<NestView>() == null) { return 0; }
            Vector3 at = w.transform.position;
            double now = Now;
            foreach (KeyValuePair<long, Mark> kv in Sieges)
            {
                // The nest must lie within 2 units of the flagged spot (4 squared), and the flag
                // must be fresh.
                if (kv.Value.Until > now && (kv.Value.At - at).sqrMagnitude < 4f) { return kv.Key; }
            }
            return 0;
        }

        /// <summary>A hit on a siege now, from whatever client this is on — to whoever holds it.</summary>
        internal static void Hit(long owner, float damage)
        {
            // A hit on this client's own siege skips the network.
            if (owner == ZDOMan.GetSessionID()) { OnHit(owner, damage); }
            else if (ZRoutedRpc.instance != null) { ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcHit, damage); }
        }

        private static void OnHit(long sender, float damage)
        {
            // Damage is clamped to 0..5000 before it reaches the nest's health.
            if (SiegeStep.Active != null) { SiegeStep.Active.Hit(Mathf.Clamp(damage, 0f, 5000f)); }
        }

        /// <summary>Is this one of the siege's raiders, and which nest is it after.</summary>
        internal static bool RaiderOf(MonsterAI ai, out Vector3 nest)
        {
            nest = Vector3.zero;
            // Both results are cached per MonsterAI, so the ZDO is read once per creature.
            if (Plain.Contains(ai)) { return false; }
            if (Raiders.TryGetValue(ai, out nest)) { return true; }
            // Crude cap: the caches are wiped past 512 entries, so dead AIs don't pile up.
            if (Raiders.Count + Plain.Count > 512) { Raiders.Clear(); Plain.Clear(); }
            ZNetView zv = ai.GetComponent<ZNetView>();
            if (zv == null || !zv.IsValid()) { return false; }
            nest = zv.GetZDO().GetVec3(SiegeWaves.RaidKey, Vector3.zero);
            // A zero vector means no raid key, so a nest at the exact origin couldn't be raided.
            if (nest == Vector3.zero) { Plain.Add(ai); return false; }
            Raiders[ai] = nest;
            return true;
        }

        /// <summary>The nest's static target there, looked up at most once a second.</summary>
        internal static StaticTarget TargetAt(Vector3 at)
        {
            // The cache is reused for a second while the asked point stays within 1 unit.
            if (_target != null && Time.time - _targetAt < 1f && (at - _targetFor).sqrMagnitude < 1f) { return _target; }
            NestView nest = NestAt(at);
            _target = nest != null ? nest.GetComponent<StaticTarget>() : null;
            _targetFor = at;
            _targetAt = Time.time;
            return _target;
        }
    }

    /// <summary>The siege's raiders pick the nest as their target, unless what they're after is right beside them.</summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class SiegeTargetPatch
    {
        private static readonly FieldInfo Creature = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo Static = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");

        private static void Postfix(MonsterAI __instance)
        {
            try
            {
                Vector3 nest;
                if (Creature == null || Static == null || !SiegeNet.RaiderOf(__instance, out nest)) { return; }
                Character t = Creature.GetValue(__instance) as Character;
                // A raider fights back against whatever it's targeting within 6 units, instead of
                // going for the nest.
                if (t != null && Vector3.Distance(t.transform.position, __instance.transform.position) < 6f) { return; }
                StaticTarget st = SiegeNet.TargetAt(nest);
                if (st == null) { return; }
                // The creature target is cleared so the static nest target takes over.
                Creature.SetValue(__instance, null);
                Static.SetValue(__instance, st);
            }
            catch (Exception e) { PatchGuard.Fail("SiegeTargetPatch", e); }
        }
    }

    /// <summary>
    /// A creature's hit on a besieged nest doesn't wear the nest down: it shows the hit effect
    /// and goes to whoever holds the siege. Players' hits and nests not under siege go on as usual.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class SiegeNestHitPatch
    {
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            if (hit == null) { return true; }
            Character attacker = hit.GetAttacker();
            // Player hits and attacker-less damage fall through to normal wear.
            if (attacker == null || attacker.IsPlayer()) { return true; }
            long by = SiegeNet.By(__instance);
            if (by == 0) { return true; }
            if (__instance.m_hitEffect != null) { __instance.m_hitEffect.Create(hit.m_point, Quaternion.identity, __instance.transform, 1f); }
            SiegeNet.Hit(by, hit.GetTotalDamage());
            // Skipping the original keeps the nest from losing structure. The siege's health takes
            // the hit instead.
            return false;
        }
    }
}
