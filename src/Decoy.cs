/*
 * Lets the local player lure nearby creatures so they circle a point above the main target's head
 * and stop choosing their own targets. Targets picks the creatures and Begin packs the cast into a
 * package. That package is applied locally and also broadcast, and every peer's Started fills the
 * shared Lured dictionary from it. Each frame Drives steers a lured creature's MonsterAI, and
 * Struck counts real player hits on it. End runs when enough hits land, when the player recalls,
 * or when Tick finds none of the caster's creatures left alive. End stuns the released creatures
 * and broadcasts the end, so every peer clears its entries. Register must run before any decoy
 * packet can arrive.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Хугін вилітає до ворога й дражнить його — той не бачить нікого іншого —
    /// а ти рубаєш ззаду.
    ///
    /// Коло кожен рахує сам, локально, із (start, seed) у пакеті.
    /// </summary>
    internal static class Decoy
    {
        /// <summary>
        /// Both routed-RPC names must match on every peer, because each peer registers its handlers
        /// under these strings.
        /// </summary>
        private const string RpcStart = "RavenWatch_Decoy";
        private const string RpcEnd = "RavenWatch_DecoyEnd";

        /// <summary>
        /// Each pair gives the two ends that an unlock-level interpolation picks between, as
        /// Duration does with Seconds and SecondsTop.
        /// </summary>
        internal static float Seconds = 10f, SecondsTop = 25f;
        internal static float Cooldown = 600f, CooldownTop = 300f;
        internal static float Range = 30f;
        internal static int HitsToBreak = 5;          // стільки рубнути — й обман зламано

        /// <summary>
        /// End stuns each still-living creature of the caster for this long when the lure ends for
        /// any reason.
        /// </summary>
        internal static float StunSeconds = 3f;

        /// <summary>
        /// Keyed by creature ZDOID, with one entry per lured creature. All entries from one cast
        /// share Caster and Start. Entries are not removed when they expire: IsLured ignores
        /// expired ones, and Drives removes them the next time it sees them.
        /// </summary>
        private static readonly Dictionary<ZDOID, Lure> Lured = new Dictionary<ZDOID, Lure>();

        /// <summary>
        /// A level below GangOneAt gives no extra creatures, GangOneAt gives one and GangTwoAt or
        /// above gives two. They must stand strictly closer than GangReach to the main target.
        /// </summary>
        internal static int GangOneAt = 6, GangTwoAt = 7;
        internal static float GangReach = 5f;

        /// <summary>
        /// Scratch list for Ended, which collects the keys first and removes them afterwards,
        /// because a Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<ZDOID> Gone = new List<ZDOID>();

        /// <summary>
        /// Zero means the mask has not been built yet; LeadPoint builds it on first use.
        /// </summary>
        private static int _leadMask;

        internal static float Duration()
        {
            // The unlock level of hdecoy chooses a value between Seconds and SecondsTop. The
            // result is multiplied by GiftUp.Power and then rounded. Started clamps whatever
            // arrives to 0–30 s.
            return Trust.RoundTime(Trust.LerpFrom(false, RavenAbilities.UnlockLevel(RavenAbilities.Find("hdecoy")),
                Seconds, SecondsTop) * GiftUp.Power("hdecoy"));
        }

        internal static void Register()
        {
            // Whoever starts or ends a decoy has already applied it locally, so OnStart and OnEnd
            // ignore packets from their own session.
            ZRoutedRpc.instance.Register<ZPackage>(RpcStart, OnStart);
            ZRoutedRpc.instance.Register<ZPackage>(RpcEnd, OnEnd);

            // The MethodInfo fields are resolved when the class is first used. A null field only
            // produces this log. Without MoveTo or LookAt, Drives returns false and the creature
            // keeps its own AI.
            if (MoveToM == null || LookAtM == null || BestAttackM == null)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Decoy: the game's creature AI has changed (MoveTo " + (MoveToM != null) +
                        ", LookAt " + (LookAtM != null) + ", SelectBestAttack " + (BestAttackM != null) +
                        "): lured creatures may not follow Hugin");
            }
        }

        internal static void Reset()
        {
            // Drops every lure at once, with no stun and no broadcast.
            Lured.Clear();
            DecoyMark.CloseAll();
        }

        internal static bool Mine()
        {
            // Reads the raven's state from DecoyFlight, not from Lured.
            return DecoyFlight.Out(Player.m_localPlayer);
        }

        internal static float Left()
        {
            var p = Player.m_localPlayer;
            if (p == null) return 0f;
            var mine = p.GetZDOID();
            var best = 0f;
            // Takes the longest remaining time among the local player's entries. For example,
            // entries ending at 105 and 108 give 8 when Time.time is 100. Expired entries give
            // negative values, which the final Max turns into 0.
            foreach (var kv in Lured)
                if (kv.Value.Caster == mine) best = Mathf.Max(best, kv.Value.Until - Time.time);
            return Mathf.Max(0f, best);
        }

        /// <summary>
        /// Also true while only expired entries remain, since they are removed lazily.
        /// </summary>
        internal static bool Any { get { return Lured.Count > 0; } }

        // Під куполом нема кого дражнити.
        internal static string Refused(Player p)
        {
            // Null means the decoy is allowed; otherwise this is the localized reason to show.
            if (Dome.Inside(p.transform.position))
                return Lang.T("Під куполом ніхто не б'ється — нікого й дражнити");
            return null;
        }

        // List<Character>: перший — той, кого дражню, решта — найближчі до нього.
        internal static List<Character> Targets(Player p, int level, out string why)
        {
            why = null;
            string whyMain;
            // Whatever Strike.Targets puts first becomes the main target; the remaining entries of
            // near are not used.
            var near = Strike.Targets(p, false, Range, out whyMain);
            var main = near.Count > 0 ? near[0] : null;
            if (main == null) { why = whyMain ?? Lang.T("Нема кого обманювати — жодного ворога поблизу"); return null; }
            // Each refusal sets why and returns null, so callers must check for null before Begin.
            if (main.IsBoss())
                { why = Lang.T("Цей на таке не купиться — боса не обдуриш"); return null; }
            if (IsLured(main.GetZDOID()))
                { why = Lang.T("Його вже дражнить чужий Хугін"); return null; }
            if (main.GetComponent<MonsterAI>() == null)
                { why = Lang.T("Цей і так не б'ється — нема кого відволікати"); return null; }

            var who = new List<Character> { main };
            // For example, level 6 gives one extra creature, and level 7 or higher gives two.
            int gang = level >= GangTwoAt ? 2 : (level >= GangOneAt ? 1 : 0);
            if (gang > 0)
            {
                var more = new List<Character>();
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == main) continue;
                    if (!Strike.Prey(p, c) || c.IsBoss()) continue;
                    if (c.GetComponent<MonsterAI>() == null) continue;
                    if (IsLured(c.GetZDOID())) continue;             // чужого не краду
                    // Distance is measured from the main target, not from the player.
                    if (Vector3.Distance(c.transform.position, main.transform.position) >= GangReach) continue;

                    more.Add(c);
                }
                // Sorting by distance to the main target means the gang limit keeps the closest
                // candidates.
                more.Sort((a, b) =>
                    Vector3.Distance(a.transform.position, main.transform.position)
                        .CompareTo(Vector3.Distance(b.transform.position, main.transform.position)));
                for (int i = 0; i < more.Count && i < gang; i++) who.Add(more[i]);
            }
            return who;
        }

        internal static void Begin(Player p, List<Character> who)
        {
            float dur = Duration();
            // A random start angle between 0 and 2π. It travels in the packet, so every peer
            // computes the same circle in Orbit.
            float seed = UnityEngine.Random.Range(0f, 6.2831855f);

            // The write order here is: caster, duration, seed, start world time, count, ids, facet
            // flag, lead flag and lead point. Started reads the fields in exactly this order.
            var pkg = new ZPackage();
            pkg.Write(p.GetZDOID());
            pkg.Write(dur);
            pkg.Write(seed);
            pkg.Write(WorldTime.Now);
            pkg.Write(who.Count);
            foreach (var c in who) { pkg.Write(c.GetZDOID()); HuginChores.NoteHelp(c.GetZDOID()); }
            pkg.Write(Facets.On("hdecoy"));
            // куди дивився, коли почав
            Vector3 at = Vector3.zero;
            // The && skips LeadPoint unless the twist is active, and at stays zero in that case.
            bool strikes = Twists.Two("hdecoy") && LeadPoint(p, out at);
            pkg.Write(strikes);
            pkg.Write(strikes ? at : Vector3.zero);
            // Rewinds so the local Started reads from the first field; the same package is then
            // sent.
            pkg.SetPos(0);
            Started(pkg);   // і собі теж

            // Target 0L is the routed-RPC broadcast to all peers.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcStart, pkg);
        }

        // Прибрати назад.
        internal static void Recall(Player p)
        {
            if (p == null) return;
            // Passing None for broken and by means no hit broke the lure, so Ended sends the raven
            // home as not broken and retargets nobody.
            End(p.GetZDOID(), ZDOID.None, ZDOID.None);
        }

        private static void OnStart(long sender, ZPackage pkg)
        {
            if (sender != ZDOMan.GetSessionID()) Started(pkg);
        }

        private static void Started(ZPackage pkg)
        {
            try
            {
                var caster = pkg.ReadZDOID();
                // The duration is clamped to 0–30 s and the id count to at most 8. A count of zero
                // or less registers nothing.
                float dur = Mathf.Clamp(pkg.ReadSingle(), 0f, 30f);
                float seed = pkg.ReadSingle();
                double start = pkg.ReadDouble();
                int n = Mathf.Min(pkg.ReadInt(), 8);
                if (n <= 0) return;

                // Той, кого дражнять, — перший у списку.
                ZDOID main = ZDOID.None;
                for (int i = 0; i < n; i++)
                {
                    var id = pkg.ReadZDOID();
                    if (i == 0) main = id;
                    if (id == ZDOID.None) continue;   // той, хто стерся за дорогу: не чіпати

                    // Until and NextSwing use this peer's Time.time, while Start is the shared
                    // world time used for the orbit phase. The first swing waits 0.6 s.
                    Lured[id] = new Lure
                    {
                        Caster = caster, Main = main,
                        Start = start, Until = Time.time + dur, Seed = seed,
                        NextSwing = Time.time + 0.6f
                    };
                    DecoyMark.On(Find(id), id);
                }
                // Optional trailing fields: the length check lets shorter packets parse. Flags are
                // matched to this cast by caster and start.
                if (pkg.GetPos() < pkg.Size() && pkg.ReadBool())
                    foreach (var lure in Lured.Values)
                        if (lure.Caster == caster && lure.Start == start) lure.Strikes = true;
                // і чи веде його туди, куди ти подивився. Коротший пакет цього не має.
                if (pkg.GetPos() < pkg.Size() && pkg.ReadBool())
                {
                    Vector3 at = pkg.ReadVector3();
                    foreach (var lure in Lured.Values)
                        if (lure.Caster == caster && lure.Start == start) { lure.Leads = true; lure.Lead = at; }
                }

                // Чужий із далека не летить через весь світ у нас на очах.
                var leader = Find(main);
                var pl = Player.m_localPlayer;
                // Finds the caster's Player. A remote caster more than 120 m from the local player
                // has no raven flown here, but the lure entries above still stand.
                foreach (var p in Player.GetAllPlayers())
                {
                    if (p == null || p.GetZDOID() != caster) continue;
                    if (p != pl && pl != null && Vector3.Distance(pl.transform.position, p.transform.position) > 120f) break;

                    // Сам крутиться коло того, кого обдурив.
                    if (leader != null) DecoyFlight.Fly(p, leader, main, seed, start, Time.time + dur);
                    break;
                }
            }
            catch (System.Exception e)
            {
                // Entries added before the failure stay in Lured.
                if (Plugin.Instance != null) Plugin.Instance.Log("Decoy message unreadable: " + e.Message);
            }
        }

        private static void End(ZDOID caster, ZDOID broken, ZDOID by)
        {
            // Only the peer that calls End stuns. Ended, which every peer runs, does not stun.
            var back = new List<Character>();
            foreach (var kv in Lured)
            {
                if (kv.Value.Caster != caster) continue;
                var chained = Find(kv.Key);
                if (chained == null || chained.IsDead()) continue;
                back.Add(chained);
            }
            Daze.Put(back, StunSeconds);

            var pkg = new ZPackage();
            pkg.Write(caster); pkg.Write(broken); pkg.Write(by);
            pkg.SetPos(0);
            // Clears the local entries before the broadcast, so the caster does not wait for the
            // round trip.
            Ended(pkg);

            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcEnd, pkg);
        }

        private static void OnEnd(long sender, ZPackage pkg)
        {
            if (sender != ZDOMan.GetSessionID()) Ended(pkg);
        }

        private static void Ended(ZPackage pkg)
        {
            try
            {
                var caster = pkg.ReadZDOID();
                var broken = pkg.ReadZDOID();
                var by = pkg.ReadZDOID();

                Gone.Clear();
                foreach (var kv in Lured) if (kv.Value.Caster == caster) Gone.Add(kv.Key);
                foreach (var id in Gone) Lured.Remove(id);
                // The second argument tells DecoyFlight whether a hit broke the lure.
                DecoyFlight.Home(caster, broken != ZDOID.None);

                // Зломили — він знову б'є того, хто вдарив.
                if (broken != ZDOID.None && by != ZDOID.None)
                {
                    var victim = Find(broken);
                    var attacker = Find(by);
                    var nz = victim != null ? victim.GetComponent<ZNetView>() : null;
                    var ai = victim != null ? victim.GetComponent<MonsterAI>() : null;
                    // SetTarget runs only on the peer that owns the victim's ZNetView. Reflection
                    // failures are swallowed.
                    if (ai != null && attacker != null && nz != null && nz.IsValid() && nz.IsOwner()
                        && SetTargetM != null)
                    {
                        try { SetTargetM.Invoke(ai, new object[] { attacker }); } catch { }
                    }
                }
            }
            catch (System.Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Decoy end unreadable: " + e.Message);
            }
        }

        internal static Character Find(ZDOID id)
        {
            // Returns null for None, for no scene, for an object not instanced on this peer, or
            // for one without a Character.
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            var go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        // Летить коло голови ворога, не в землю: і по колу, і вгору-вниз.
        internal static float OrbitOut = 0.6f, OrbitOutPer = 0.7f;
        internal static float OrbitUp = 0.25f, OrbitUpPer = 0.22f;
        internal static float OrbitSpeed = 7f;
        internal static float OrbitSpeedSmall = 4.5f;
        /// <summary>
        /// The phase depends on WorldTime.Now minus start, so peers sharing world time place the
        /// point alike. Dividing speed by the radius keeps the linear speed near speed. For
        /// example, with r=1: s≈0.41, onto=2.3, speed≈5.53 and dip≈0.235, giving about 2.4 rad/s at
        /// 2.3 m from the head.
        /// </summary>
        internal static Vector3 Orbit(Character c, float seed, double start)
        {
            float r = Mathf.Clamp(Body.Radius(c), 0.15f, 6f);
            Vector3 head = Body.Head(c);
            float up = Mathf.Clamp(head.y - c.transform.position.y, 0.2f, 12f);
            float s = Mathf.Clamp01((r - 0.3f) / 1.7f);
            float onto = OrbitOut + r * (1f + OrbitOutPer);
            float speed = Mathf.Lerp(OrbitSpeedSmall, OrbitSpeed, s);
            float a = seed + (float)(WorldTime.Now - start) * (speed / Mathf.Max(0.4f, onto));
            float dip = Mathf.Lerp(0.12f, 0.4f, s);
            return head + Vector3.up * (OrbitUp + up * OrbitUpPer)
                 + new Vector3(Mathf.Cos(a) * onto, dip * Mathf.Sin(a * 1.7f), Mathf.Sin(a) * onto);
        }

        internal static float LeadAhead = 4f;
        internal static float LeadNear = 1.5f;
        internal static float LeadReach = 40f;

        // Зсув кола в бік місця, куди ведемо; поруч із ним — нуль.
        internal static Vector3 LeadOf(Character main)
        {
            Lure l;
            // Returns zero with no lure, a lure without Leads, or a creature within LeadNear of
            // the lead point. Height is ignored. A point 10 m away gives a 4 m offset, capped by
            // LeadAhead.
            if (main == null || !Lured.TryGetValue(main.GetZDOID(), out l) || !l.Leads) return Vector3.zero;
            Vector3 way = l.Lead - main.transform.position;
            way.y = 0f;
            if (way.magnitude <= LeadNear) return Vector3.zero;
            return Vector3.ClampMagnitude(way, LeadAhead);
        }

        // Куди дивиться камера — не далі LeadReach від гравця.
        private static bool LeadPoint(Player p, out Vector3 at)
        {
            at = Vector3.zero;
            if (GameCamera.instance == null) return false;
            if (_leadMask == 0)
                _leadMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            var cam = GameCamera.instance.transform;
            RaycastHit hit;
            // The ray reaches 10 m past LeadReach, but the hit must lie within LeadReach of the
            // player rather than the camera.
            if (!Physics.Raycast(cam.position, cam.forward, out hit, LeadReach + 10f, _leadMask)
                || Vector3.Distance(hit.point, p.transform.position) > LeadReach) return false;
            at = hit.point;
            return true;
        }

        internal static bool IsLured(ZDOID id)
        {
            Lure l;
            // An expired entry still in the dictionary counts as not lured.
            return Lured.TryGetValue(id, out l) && Time.time < l.Until;
        }

        private static readonly MethodInfo MoveToM = AccessTools.Method(typeof(BaseAI), "MoveTo",
            new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        private static readonly MethodInfo LookAtM = AccessTools.Method(typeof(BaseAI), "LookAt",
            new[] { typeof(Vector3) });
        /// <summary>
        /// Optional: without StopM, a creature in range simply isn't told to stop.
        /// </summary>
        private static readonly MethodInfo StopM = AccessTools.Method(typeof(BaseAI), "StopMoving");
        private static readonly MethodInfo BestAttackM = AccessTools.Method(typeof(MonsterAI), "SelectBestAttack");

        private static readonly MethodInfo SetTargetM = AccessTools.Method(typeof(MonsterAI), "SetTarget",
            new[] { typeof(Character) });

        internal static float NeighbourReach = 3f;

        internal static float PeckBlind = 5f;

        /// <summary>
        /// True means this call steered the creature this frame. False means there is no usable
        /// lure, or that reflection failed.
        /// </summary>
        internal static bool Drives(MonsterAI ai, float dt)
        {
            var me = ai.GetComponent<Character>();
            if (me == null) return false;
            var meId = me.GetZDOID();
            Lure l;
            if (!Lured.TryGetValue(meId, out l)) return false;

            // On expiry or death the entry goes. A main target that is still alive first gets
            // LastPeck, which acts only on the caster's client.
            if (Time.time >= l.Until || me.IsDead())
            {
                if (!me.IsDead() && meId == l.Main) LastPeck(l.Caster, me);
                Lured.Remove(meId);
                return false;
            }

            // Every creature of a cast circles the main target's orbit, so gang members follow the
            // same point. If the main target is gone, they are released.
            var target = l.Main == meId ? me : Find(l.Main);
            if (target == null || target.IsDead()) { Lured.Remove(meId); return false; }
            if (MoveToM == null || LookAtM == null) return false;

            Vector3 orbitAt = Orbit(target, l.Seed, l.Start) + LeadOf(target);
            try
            {
                // The target is cleared and the creature alerted on every frame, so its own AI
                // cannot pick a target in between.
                AiTarget.Set(ai, null);
                AiTarget.Alert(ai);
                var human = me as Humanoid;
                var weapon = human != null && BestAttackM != null
                    ? BestAttackM.Invoke(ai, new object[] { human, dt }) as ItemDrop.ItemData
                    : null;
                float reach = weapon != null ? Mathf.Max(1.5f, weapon.m_shared.m_aiAttackRange) : 2f;

                Vector3 spot = new Vector3(orbitAt.x, me.transform.position.y, orbitAt.z);
                float d = Vector3.Distance(me.transform.position, spot);
                // For example, with reach 2 it moves when farther than 1.6 m and aims to stop
                // within 1.2 m. It runs when farther than 6 m.
                if (d > reach * 0.8f) MoveToM.Invoke(ai, new object[] { dt, spot, reach * 0.6f, d > 6f });
                else if (StopM != null) StopM.Invoke(ai, null);
                LookAtM.Invoke(ai, new object[] { orbitAt });

                // Swings come at random 1.4–2.4 s intervals, only near the orbit point and not
                // mid-attack. StartAttack gets no target.
                if (human != null && weapon != null && Time.time >= l.NextSwing
                    && d <= reach + 1f && !human.InAttack())
                {
                    l.NextSwing = Time.time + UnityEngine.Random.Range(1.4f, 2.4f);
                    human.StartAttack(null, false);
                    // With Strikes set, each swing also damages the nearest eligible creature
                    // within min(reach + 0.5, NeighbourReach).
                    if (l.Strikes) Neighbour(me, weapon, Mathf.Min(reach + 0.5f, NeighbourReach));
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Decoy: a lured creature could not be driven: " + e.Message);
                // Any failure drops the lure, so the creature's own AI takes over on the next
                // call.
                Lured.Remove(meId);
                return false;
            }
            return true;
        }

        private static void LastPeck(ZDOID caster, Character c)
        {
            var me = Player.m_localPlayer;
            // Only the caster's client blinds, and only with the hdecoy facet on. Bosses get 1 s
            // instead of PeckBlind.
            if (me == null || me.GetZDOID() != caster || !Facets.On("hdecoy")) return;
            Marks.BlindFor(c, c.IsBoss() ? 1f : PeckBlind);
        }

        // Замах обдуреного влучає в найближчого сусіда, що не гравець і не свій.
        private static void Neighbour(Character c, ItemDrop.ItemData weapon, float reach)
        {
            if (weapon == null || weapon.m_shared.m_attack == null) return;
            // Projectile weapons never cause neighbour hits.
            if (weapon.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile) return;

            Character neighbour = null;
            // Starting best at reach means only creatures strictly closer than reach qualify.
            float best = reach;
            foreach (var o in Character.GetAllCharacters())
            {
                if (o == null || o == c || o.IsPlayer() || o.IsDead()) continue;
                if (o.IsTamed() || o.IsBoss()) continue;
                if (o.m_faction == Character.Faction.Players
                    || o.m_faction == Character.Faction.Dverger
                    || o.m_faction == Character.Faction.AnimalsVeg) continue;

                float d = Vector3.Distance(o.transform.position, c.transform.position);
                if (d >= best) continue;
                best = d;
                neighbour = o;
            }
            if (neighbour == null || weapon == null) return;

            var hit = new HitData();
            hit.m_damage = weapon.GetDamage();
            // Damage scales by 50% per level above 1; for example, a level-3 creature deals 2× its
            // weapon damage.
            hit.m_damage.Modify(1f + Mathf.Max(0, c.GetLevel() - 1) * 0.5f);
            hit.m_point = neighbour.GetCenterPoint();
            hit.m_dir = (neighbour.transform.position - c.transform.position).normalized;
            hit.m_skill = Skills.SkillType.None;
            // This value is always at most -2. Struck ignores hits with m_skillRaiseAmount ≤ -1,
            // and the null attacker keeps Harmless from matching, so these hits never count toward
            // breaking.
            hit.m_skillRaiseAmount = -1f - Mathf.Max(1f, hit.GetTotalDamage());
            hit.SetAttacker(null);
            neighbour.Damage(hit);
        }

        // Удар від обдуреного.
        internal static bool Harmless(HitData hit)
        {
            if (Lured.Count == 0 || hit == null) return false;
            var attacker = hit.GetAttacker();
            // True only while the attacker's lure has not expired.
            return attacker != null && IsLured(attacker.GetZDOID());
        }

        // Удари гравця по обдуреному: HitsToBreak справжніх — і обман зламано.
        internal static void Struck(Character c, HitData hit)
        {
            if (Lured.Count == 0 || c == null || hit == null) return;
            Lure l;
            if (!Lured.TryGetValue(c.GetZDOID(), out l)) return;

            var attacker = hit.GetAttacker();
            // Only positive-damage hits from a Player count.
            if (!(attacker is Player) || hit.GetTotalDamage() <= 0f) return;

            if (hit.m_skillRaiseAmount <= -1f) return;
            if (!Marks.RealBlow(hit)) return;

            // Hits accumulate per creature on the peer where Struck runs. The HitsToBreak-th hit
            // on one creature ends the whole cast of its caster.
            if (++l.Hits < HitsToBreak) return;

            End(l.Caster, c.GetZDOID(), attacker.GetZDOID());
        }

        internal static void Tick()
        {
            var me = Player.m_localPlayer;
            // Judges only the local player's own casts; other peers judge theirs.
            if (me == null || Lured.Count == 0) return;
            var mine = me.GetZDOID();

            bool any = false, alive = false;
            foreach (var kv in Lured)
            {
                if (kv.Value.Caster != mine) continue;
                any = true;
                var c = Find(kv.Key);
                // A creature keeps the cast going if its entry is unexpired and it is loaded here
                // and alive.
                if (Time.time < kv.Value.Until && c != null && !c.IsDead()) alive = true;
            }
            if (any && !alive)
            {
                // Before ending, the main target, if still alive, gets the last peck.
                foreach (var kv in Lured)
                    if (kv.Value.Caster == mine && kv.Key == kv.Value.Main)
                    { var m = Find(kv.Key); if (m != null && !m.IsDead()) LastPeck(mine, m); }
                End(mine, ZDOID.None, ZDOID.None);   // нікого живого — дія скінчилася
            }
        }

        /// <summary>
        /// A reference type, so Drives and Struck change NextSwing and Hits directly on the stored
        /// entry.
        /// </summary>
        private sealed class Lure
        {
            public ZDOID Caster;
            public ZDOID Main;
            public double Start;
            public float Until;
            public float Seed;
            public float NextSwing;
            public int Hits;
            public bool Strikes;
            public bool Leads;
            public Vector3 Lead;
        }
    }
}
