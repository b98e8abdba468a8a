using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // WHAT IT IS
    //
    // Hugin draws off what is after you: the creature it has its eye on (and, at the top levels,
    // a few of its neighbours) stops chasing you and goes to circle a point over that creature
    // for a while, swinging at whatever it reaches. ONLY what it had its eye on. The rest of the
    // pack still wants you. Enough blows from a player break the lure early.
    internal static class Decoy
    {
        // ---- the numbers Balance names ----

        internal static float Seconds = 8f, SecondsTop = 20f;
        /// <summary>
        /// The first value is the cooldown at the ability's unlock level and the second at the top
        /// level. Seconds and SecondsTop work the same way for how long the lure lasts.
        /// </summary>
        internal static float Cooldown = 600f, CooldownTop = 300f;
        internal static float Range = 30f;
        internal static int HitsToBreak = 3;
        /// <summary>
        /// At level GangOneAt one neighbour joins the main creature, and from GangTwoAt two join.
        /// Below GangOneAt only the main creature is lured.
        /// </summary>
        internal static int GangOneAt = 6, GangTwoAt = 7;
        internal static float GangReach = 5f;
        internal static float OrbitSpeed = 7f, OrbitSpeedSmall = 4.5f;
        /// <summary>
        /// The ring radius is OrbitOut + size * (1 + OrbitOutPer). A creature of size 1 circles at
        /// 0.6 + 1.7 = 2.3.
        /// </summary>
        internal static float OrbitOut = 0.6f, OrbitOutPer = 0.7f;
        internal static float OrbitUp = 0.25f, OrbitUpPer = 0.22f;
        internal static float NeighbourReach = 3f;

        // ---- the kind of thing that moves them ----
        //
        // Looked up on the game's AI types by name; each may come back null if the game changes.
        private static readonly MethodInfo MoveToM = AccessTools.Method(
            typeof(BaseAI), "MoveTo", new Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
        /// <summary>
        /// StopMoving, SetTarget, SetAlerted and the target field may also come back null. Every
        /// use checks for null first, but Register names only the three the orbit cannot do
        /// without.
        /// </summary>
        private static readonly MethodInfo LookAtM = AccessTools.Method(
            typeof(BaseAI), "LookAt", new Type[] { typeof(Vector3) });
        private static readonly MethodInfo StopM = AccessTools.Method(
            typeof(BaseAI), "StopMoving");
        private static readonly MethodInfo BestAttackM = AccessTools.Method(
            typeof(MonsterAI), "SelectBestAttack");
        private static readonly MethodInfo SetTargetM = AccessTools.Method(
            typeof(MonsterAI), "SetTarget", new Type[] { typeof(Character) });
        private static readonly MethodInfo AlertM = AccessTools.Method(
            typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });
        private static readonly FieldInfo TargetF = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        private sealed class Lure
        {
            /// <summary>
            /// Main is the creature the ring is drawn around. Start holds world time, shared by
            /// every peer, for the orbit phase. Until and NextSwing hold this peer's Time.time.
            /// </summary>
            public ZDOID Caster, Main;
            public double Start; public float Until;
            public float Seed, NextSwing;
            public int Hits;
            public bool Strikes;
        }

        /// <summary>
        /// The key is the lured creature, so casting again on the same creature replaces its
        /// earlier lure.
        /// </summary>
        private static readonly Dictionary<ZDOID, Lure> Lured = new Dictionary<ZDOID, Lure>();
        private static readonly List<ZDOID> Gone = new List<ZDOID>();

        internal static float Duration()
        {
            // Runs from Seconds at the unlock level to SecondsTop at the top level, then is scaled
            // by the gift power and rounded.
            return Trust.RoundTime(Trust.LerpFrom(false,
                RavenAbilities.UnlockLevel(RavenAbilities.Find("hdecoy")),
                Decoy.Seconds, Decoy.SecondsTop) * GiftUp.Power("hdecoy"));
        }

        // ---- the messages ----

        private const string RpcStart = "RavenWatch_Decoy";
        private const string RpcEnd = "RavenWatch_DecoyEnd";

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Decoy.RpcStart, new Action<long, ZPackage>(Decoy.OnStart));
            ZRoutedRpc.instance.Register<ZPackage>(Decoy.RpcEnd, new Action<long, ZPackage>(Decoy.OnEnd));

            // SAY IT IF THE GAME HAS CHANGED. `AccessTools` finds what it names at run time and
            // hands back null rather than failing, so without this the first sign would be a
            // creature that does not follow the lure.
            if (Decoy.MoveToM == null || Decoy.LookAtM == null || Decoy.BestAttackM == null)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Decoy: the game's creature AI has changed ("
                        + "MoveTo " + (Decoy.MoveToM != null)
                        + ", LookAt " + (Decoy.LookAtM != null)
                        + ", SelectBestAttack " + (Decoy.BestAttackM != null)
                        + "): lured creatures may not follow Hugin");
                }
            }
        }

        internal static void Reset()
        {
            Decoy.Lured.Clear();
            DecoyMark.CloseAll();
        }

        internal static bool Mine()
        {
            return DecoyFlight.Out(Player.m_localPlayer);
        }

        // ---- who to lure ----

        internal static float Left()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return 0f;
            ZDOID me = player.GetZDOID();
            float most = 0f;
            foreach (Decoy.Lure lure in Decoy.Lured.Values)
            {
                if (lure.Caster == me) most = Mathf.Max(most, lure.Until - Time.time);
            }
            return Mathf.Max(0f, most);
        }

        internal static bool Any { get { return Lured.Count > 0; } }

        internal static string Refused(Player p)
        {
            // UNDER THE DOME there is no fighting at all, so there is nothing to draw off.
            if (Dome.Inside(p.transform.position)) return Lang.T("Під куполом ніхто не б'ється — нікого й дражнити");
            return null;
        }

        internal static List<Character> Targets(Player p, int level, out string why)
        {
            why = null;
            string blocked;
            List<Character> near = Strike.Targets(p, false, Range, out blocked);
            // The first result of the search is taken as the creature Hugin has its eye on.
            Character main = near.Count > 0 ? near[0] : null;
            if (main == null)
            {
                why = blocked ?? Lang.T("Нема кого обманювати — жодного ворога поблизу");
                return null;
            }
            if (main.IsBoss())
            {
                why = Lang.T("Цей на таке не купиться — боса не обдуриш");
                return null;
            }
            if (main.GetComponent<MonsterAI>() == null)
            {
                why = Lang.T("Цей і так не б'ється — нема кого відволікати");
                return null;
            }
            List<Character> who = new List<Character>();
            who.Add(main);
            // A GANG only at the top levels: the nearest other prey around the main one.
            int more = level >= Decoy.GangTwoAt ? 2 : (level < Decoy.GangOneAt ? 0 : 1);
            if (more > 0)
            {
                List<Character> found = new List<Character>();
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == main || !Strike.Prey(p, c)) continue;
                    if (c.IsBoss()) continue;
                    if (c.GetComponent<MonsterAI>() == null) continue;
                    // Only creatures strictly within GangReach of the main creature count. The
                    // sort that follows keeps the nearest ones.
                    if (Vector3.Distance(c.transform.position, main.transform.position) >= Decoy.GangReach) continue;
                    found.Add(c);
                }
                found.Sort((a, b) => Vector3.Distance(a.transform.position, main.transform.position).CompareTo(
                    Vector3.Distance(b.transform.position, main.transform.position)));
                for (int i = 0; i < found.Count && i < more; i++) who.Add(found[i]);
            }
            return who;
        }

        internal static void Begin(Player p, List<Character> who)
        {
            float secs = Duration();
            // A random start angle lets two lures on the same creature sit at different places on
            // the ring.
            float seed = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            ZPackage pkg = new ZPackage();
            pkg.Write(p.GetZDOID());
            pkg.Write(secs);
            pkg.Write(seed);
            pkg.Write(WorldTime.Now);
            pkg.Write(who.Count);
            foreach (Character c in who) pkg.Write(c.GetZDOID());

            // Whether the lured also strike their neighbours.
            pkg.Write(Facets.On("hdecoy"));

            // The package is rewound so it can be read here first and then sent unchanged. The
            // sender applies it directly because OnStart skips messages that came from itself.
            pkg.SetPos(0);
            Started(pkg);
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcStart, new object[] { pkg });
        }

        // Ends every lure this player cast.
        internal static void Recall(Player p)
        {
            if (p == null) return;
            End(p.GetZDOID(), ZDOID.None, ZDOID.None);
        }

        // ---- the two ends ----

        private static void OnStart(long sender, ZPackage pkg)
        {
            if (sender == ZDOMan.GetSessionID()) return;
            Started(pkg);
        }

        private static void Started(ZPackage pkg)
        {
            try
            {
                ZDOID caster = pkg.ReadZDOID();
                // Inputs from peers are bounded: the lure lasts at most 30 seconds, and at most 8
                // creatures are read from one message.
                float secs = Mathf.Clamp(pkg.ReadSingle(), 0f, 30f);
                float seed = pkg.ReadSingle();
                double start = pkg.ReadDouble();
                int n = Mathf.Min(pkg.ReadInt(), 8);
                if (n <= 0) return;
                ZDOID main = ZDOID.None;
                for (int i = 0; i < n; i++)
                {
                    ZDOID prey = pkg.ReadZDOID();
                    // The first id is always the main creature, even when it is None. In that case
                    // the later creatures keep a main of None and get dropped at their first
                    // Drives.
                    if (i == 0) main = prey;
                    if (prey == ZDOID.None) continue;
                    Decoy.Lured[prey] = new Decoy.Lure { Caster = caster, Main = main, Start = start,
                        Until = Time.time + secs, Seed = seed, NextSwing = Time.time + 0.6f };
                    DecoyMark.On(Decoy.Find(prey), prey);
                }

                // The flag is optional at the end of the message; it marks the lures just made.
                bool strikes = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
                if (strikes)
                {
                    foreach (Decoy.Lure l in Decoy.Lured.Values)
                    {
                        if (l.Caster == caster && l.Start == start) l.Strikes = true;
                    }
                }

                Character mo = Decoy.Find(main);
                Player local = Player.m_localPlayer;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null || p.GetZDOID() != caster) continue;
                    // A caster more than 120 m from the local player gets no raven flight here,
                    // though its lures are still recorded.
                    if (p != local && local != null && Vector3.Distance(local.transform.position,
                        p.transform.position) > 120f) return;
                    if (mo != null) DecoyFlight.Fly(p, mo, main, seed, start, Time.time + secs);
                    return;
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Decoy message unreadable: " + e.Message);
            }
        }

        /// <summary>
        /// Broken and by are None when the lure simply runs out or is recalled. Either way every
        /// lure from this caster ends.
        /// </summary>
        private static void End(ZDOID caster, ZDOID broken, ZDOID by)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(caster);
            pkg.Write(broken);
            pkg.Write(by);
            pkg.SetPos(0);
            Ended(pkg);
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcEnd, new object[] { pkg });
        }

        private static void OnEnd(long sender, ZPackage pkg)
        {
            if (sender == ZDOMan.GetSessionID()) return;
            Ended(pkg);
        }

        // The spell ends there and then - the lure is gone, so nothing draws them any more.
        private static void Ended(ZPackage pkg)
        {
            try
            {
                ZDOID caster = pkg.ReadZDOID();
                ZDOID broken = pkg.ReadZDOID();
                ZDOID by = pkg.ReadZDOID();
                // The keys are gathered first because removing entries while looping over the
                // dictionary would throw.
                Decoy.Gone.Clear();
                foreach (KeyValuePair<ZDOID, Decoy.Lure> kv in Decoy.Lured)
                {
                    if (kv.Value.Caster == caster) Decoy.Gone.Add(kv.Key);
                }
                foreach (ZDOID id in Decoy.Gone) Decoy.Lured.Remove(id);
                DecoyFlight.Home(caster, broken != ZDOID.None);

                // WHEN IT WAS BROKEN, the creature that was hit turns on the player who broke it,
                // on the peer that owns it.
                if (broken != ZDOID.None && by != ZDOID.None)
                {
                    Character c = Decoy.Find(broken);
                    Character who = Decoy.Find(by);
                    ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
                    MonsterAI ai = c != null ? c.GetComponent<MonsterAI>() : null;
                    // Only the peer that owns the creature retargets it, so peers do not issue
                    // conflicting orders.
                    if (ai != null && who != null && view != null && view.IsValid() && view.IsOwner()
                        && Decoy.SetTargetM != null)
                    {
                        try { Decoy.SetTargetM.Invoke(ai, new object[] { who }); } catch { }
                    }
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Decoy end unreadable: " + e.Message);
            }
        }

        // ---- the orbit ----

        internal static Character Find(ZDOID id)
        {
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        // Where a lured creature is told to go: a ring over the head of the main creature, a
        // little out and a little up by its size, stepping round it with a small rise and fall.
        // Driven by world time from the cast, so it agrees on every peer.
        internal static Vector3 Orbit(Character c, float seed, double start)
        {
            // Size 0.3 counts as small and 2.0 or more as big, so big = (size - 0.3) / 1.7 clamped
            // to 0..1. A size of 1.15 gives 0.5.
            float size = Mathf.Clamp(Body.Radius(c), 0.15f, 6f);
            Vector3 head = Body.Head(c);
            float height = Mathf.Clamp(head.y - c.transform.position.y, 0.2f, 12f);
            float big = Mathf.Clamp01((size - 0.3f) / 1.7f);
            float ring = Decoy.OrbitOut + size * (1f + Decoy.OrbitOutPer);
            float orbit = Mathf.Lerp(Decoy.OrbitSpeedSmall, Decoy.OrbitSpeed, big);
            // The angle moves at orbit speed divided by the radius, so points on the ring keep
            // about the same linear speed whatever the ring's size. The divisor has a floor of 0.4
            // so tiny rings do not spin wildly.
            float swap = seed + (float)(WorldTime.Now - start) * (orbit / Mathf.Max(0.4f, ring));
            float heave = Mathf.Lerp(0.12f, 0.4f, big);
            // The vertical sine runs at 1.7 times the turning rate, so the rise and fall does not
            // repeat once per lap.
            return head + Vector3.up * (Decoy.OrbitUp + height * Decoy.OrbitUpPer)
                + new Vector3(Mathf.Cos(swap) * ring, heave * Mathf.Sin(swap * 1.7f), Mathf.Sin(swap) * ring);
        }

        internal static bool IsLured(ZDOID id)
        {
            Decoy.Lure lure;
            return Decoy.Lured.TryGetValue(id, out lure) && Time.time < lure.Until;
        }

        // Called for every creature this mod has lured: moves it to the orbit, turns it toward
        // the orbit point, and if it is within reach, swings. Returns false when the creature is
        // no longer ours to drive (not lured, expired, dead, or the game's methods are missing).
        internal static bool Drives(MonsterAI ai, float dt)
        {
            Character c = ai.GetComponent<Character>();
            if (c == null) return false;
            ZDOID id = c.GetZDOID();
            Decoy.Lure lure;
            if (!Decoy.Lured.TryGetValue(id, out lure)) return false;
            if (Time.time >= lure.Until || c.IsDead())
            {
                Decoy.Lured.Remove(id);
                return false;
            }

            // The main creature circles its own head. The others fall out of the lure once the
            // main creature is gone or dead.
            Character main = lure.Main == id ? c : Decoy.Find(lure.Main);
            if (main == null || main.IsDead())
            {
                Decoy.Lured.Remove(id);
                return false;
            }
            if (Decoy.MoveToM == null || Decoy.LookAtM == null) return false;

            Vector3 at = Decoy.Orbit(main, lure.Seed, lure.Start);
            try
            {
                // No target of its own while lured, but kept alerted.
                if (Decoy.TargetF != null) Decoy.TargetF.SetValue(ai, null);
                if (Decoy.AlertM != null) Decoy.AlertM.Invoke(ai, new object[] { true });

                Humanoid h = c as Humanoid;
                ItemDrop.ItemData attack = h != null && Decoy.BestAttackM != null
                    ? Decoy.BestAttackM.Invoke(ai, new object[] { h, dt }) as ItemDrop.ItemData : null;
                float reach = attack != null ? Mathf.Max(1.5f, attack.m_shared.m_aiAttackRange) : 2f;

                // HORIZONTAL, for comparing - the orbit rides over the head, and measured in
                // full it would never come close enough to count as IN reach.
                Vector3 level = new Vector3(at.x, c.transform.position.y, at.z);
                float d = Vector3.Distance(c.transform.position, level);

                // The creature stops within 0.8 of its reach and moves when further out. It runs
                // when more than 6 m away.
                if (d > reach * 0.8f)
                    Decoy.MoveToM.Invoke(ai, new object[] { dt, level, reach * 0.6f, d > 6f });
                else if (Decoy.StopM != null) Decoy.StopM.Invoke(ai, null);
                Decoy.LookAtM.Invoke(ai, new object[] { at });

                // Swings are random, 1.4 to 2.4 seconds apart, and count within 1 m beyond reach.
                // None starts while an attack is still going.
                if (h != null && attack != null && Time.time >= lure.NextSwing && d <= reach + 1f
                    && !h.InAttack())
                {
                    lure.NextSwing = Time.time + UnityEngine.Random.Range(1.4f, 2.4f);
                    // With the weapon the game picked for this creature.
                    h.StartAttack(null, false);
                    if (lure.Strikes) Neighbour(c, attack, Mathf.Min(reach + 0.5f, Decoy.NeighbourReach));
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Decoy: a lured creature could not be driven: " + e.Message);
                Decoy.Lured.Remove(id);
                return false;
            }
            return true;
        }

        // ONE blow at the nearest other creature in reach: not a player, not dead, not tame,
        // not a boss, not an animal and not a dwarf. Ranged weapons are left out.
        private static void Neighbour(Character c, ItemDrop.ItemData weapon, float reach)
        {
            if (weapon == null || weapon.m_shared.m_attack == null
                || weapon.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile) return;

            Character hit = null;
            float best = reach;
            foreach (Character o in Character.GetAllCharacters())
            {
                if (o == null || o == c) continue;
                if (o.IsPlayer() || o.IsDead() || o.IsTamed()) continue;
                if (o.IsBoss()) continue;
                if (o.m_faction == Character.Faction.Players || o.m_faction == Character.Faction.Dverger
                    || o.m_faction == Character.Faction.AnimalsVeg) continue;
                float d = Vector3.Distance(o.transform.position, c.transform.position);
                if (d >= best) continue;
                best = d;
                hit = o;
            }
            if (hit == null || weapon == null) return;

            HitData data = new HitData();
            data.m_damage = weapon.GetDamage();
            // Each level above 1 adds half the base damage, so a level 3 creature deals 2x.
            data.m_damage.Modify(1f + Mathf.Max(0, c.GetLevel() - 1) * 0.5f);
            data.m_point = hit.GetCenterPoint();
            data.m_dir = (hit.transform.position - c.transform.position).normalized;

            // No skill, a negative skill raise to mark the blow as not a player's, and no attacker.
            data.m_skill = Skills.SkillType.None;
            // Anything -1 or below is how Struck tells this blow from a player's. With a total of
            // 10 damage the value is -11.
            data.m_skillRaiseAmount = -1f - Mathf.Max(1f, data.GetTotalDamage());
            data.SetAttacker(null);
            hit.Damage(data);
        }

        // ---- blows on and by the lured ----

        internal static bool Harmless(HitData hit)
        {
            // Any blow from a lured creature counts as harmless.
            if (Decoy.Lured.Count == 0 || hit == null) return false;
            Character a = hit.GetAttacker();
            return a != null && Decoy.IsLured(a.GetZDOID());
        }

        internal static void Struck(Character c, HitData hit)
        {
            if (Decoy.Lured.Count == 0 || c == null || hit == null) return;
            Decoy.Lure lure;
            if (!Decoy.Lured.TryGetValue(c.GetZDOID(), out lure)) return;
            Character by = hit.GetAttacker() as Character;
            // Only player blows that do damage count. The neighbour blows from Neighbour are
            // filtered out by their negative skill raise.
            if (!(by is Player) || hit.GetTotalDamage() <= 0f) return;
            if (hit.m_skillRaiseAmount <= -1f || !Marks.RealBlow(hit)) return;
            // Enough real blows from a player break the lure.
            if (++lure.Hits < Decoy.HitsToBreak) return;
            Decoy.End(lure.Caster, c.GetZDOID(), by.GetZDOID());
        }

        // ---- when it runs out, ON THE CASTER ----
        // When none of the caster's lures is still running on a live creature, the caster ends
        // them for everyone.
        internal static void Tick()
        {
            // Only the caster decides when its lures end. Other peers wait for the end message.
            Player p = Player.m_localPlayer;
            if (p == null || Decoy.Lured.Count == 0) return;
            ZDOID me = p.GetZDOID();
            bool ours = false;
            bool live = false;
            foreach (KeyValuePair<ZDOID, Lure> kv in Decoy.Lured)
            {
                if (kv.Value.Caster != me) continue;
                ours = true;
                Character c = Find(kv.Key);
                if (Time.time < kv.Value.Until && c != null && !c.IsDead()) live = true;
            }
            // Lures that are expired or whose creature is missing still count as ours, so the end
            // message goes out once, and the entries are then cleared by Ended.
            if (ours && !live) End(me, ZDOID.None, ZDOID.None);
        }
    }
}
