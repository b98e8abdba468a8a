/*
 * Moves NPCs toward a travel target one step per call, and replaces NPC death with lying
 * senseless. Step works on a Plan that it changes as it goes: it sets the start flag, the progress
 * clocks and the best distance. When no player is within the watch radius it teleports the NPC;
 * otherwise it lets the NPC walk. On arrival it calls There. Two ZDO flags, travelling and down,
 * feed Unseen, which the IsEnemy postfix uses to cancel hostility. NpcVitals runs once per second
 * on the owner to sync the down flag, heal, and end long knockouts. The CheckDeath prefix routes
 * lethal damage into KnockOut.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Дорога нпц додому.
    /// 
    /// Поза очима гравців нпц не бреде через увесь світ: він перестрибує ближче до мети. На видноті він
    /// іде сам, а застрягши — ступає кроком уперед.
    /// </summary>
    internal static class NpcTravel
    {
        // ---- Куди вдома ----
        internal const string ToHeart = "heart";
        /// <summary>
        /// Pose values compared in Step and There; in There any pose other than home, back or heart
        /// falls into the refuge branch.
        /// </summary>
        internal const string ToRefuge = "hall";
        internal const string ToHome = "home";
        internal const string ToBack = "back";
        /// <summary>
        /// Fallback chain for the refuge point: a built refuge location that resolves its position,
        /// then the StartTemple map icon, then (server only) the StartTemple location closest to
        /// world origin, then the player profile's home point, and finally the origin.
        /// </summary>
        internal static Vector3 Refuge
        {
            get
            {
                Vector3 at; Quaternion rot;
                var loc = Locs.Refuge;
                if (loc != null && loc.Built && loc.Where(out at, out rot))
                {
                    // Ворота зачинені — поріг попереду воріт (див. Loc.BeforeFront).
                    if (!loc.Shape() || loc.Gate.Length <= 0 || LocState.GateOpenOf(loc)) return at;
                    return loc.BeforeFront(at, rot);
                }
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon("StartTemple", out at))
                    return at;
                ZoneSystem.LocationInstance found;
                if (ZoneSystem.instance != null && ZNet.instance != null && ZNet.instance.IsServer() &&
                    ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out found))
                    return found.m_position;
                if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
                    return Game.instance.GetPlayerProfile().GetHomePoint();
                return Vector3.zero;
            }
        }

        // ---- позначка в нпц, що він у дорозі ----
        internal static readonly int KTravel = "RavenWatch_npcTravel".GetStableHashCode();

        internal static bool Away(Character c)
        {
            var a = NpcActor.Of(c);
            var z = a != null ? a.Zdo : null;
            return z != null && z.GetBool(KTravel, false);
        }

        internal static void Mark(NpcActor a, bool on)
        {
            var z = a != null ? a.Zdo : null;
            // Only the owner writes, and only when the stored value differs, so repeated calls
            // with the same state write nothing.
            if (z == null || !a.Owned || z.GetBool(KTravel, false) == on) return;
            z.Set(KTravel, on);
        }

        #region Дорога

        /// <summary>
        /// Distances are horizontal metres and times are seconds. Watch is the player radius that
        /// counts as seen, and Edge is how far from the target an edge jump lands. Stuck is how
        /// long the NPC may go without gaining at least 1 m. Longest caps the time since the start
        /// or the last jump. Ahead is the length of a forced walking step.
        /// </summary>
        private const float Watch = 130f;
        private const float Edge = 110f;
        private const float Arrive = 4f;
        private const float ArriveRefuge = 10f;
        private const float Longest = 900f;
        private const float Stuck = 45f;
        private const float Ahead = 30f;

        /// <summary>
        /// Один крок. Далеко й ніхто не бачить — стрибок на край (Edge) біля мети; застряг поза очима —
        /// стрибок поруч із метою; застряг на видноті — крок уперед пішки.
        /// </summary>
        internal static bool Step(NpcMind m, NpcMind.Plan p, float dt)
        {
            // Returns true when travel is over (no actor, or arrived) and false while the caller
            // should keep stepping.
            var a = m.Actor;
            if (a == null) return true;
            if (!p.Started)
            {
                // First call only: starts both clocks and sets the best distance to infinity, so
                // the first measured distance always counts as progress.
                p.Started = true; p.Since = Time.time; p.Best = float.MaxValue; p.BestAt = Time.time;
                Mark(a, true);
                Npcs.Log(a.Id + ": on its way to the " + p.Pose + " (" + Mathf.RoundToInt(Utils.DistanceXZ(m.transform.position, p.To)) + " m)");
            }
            // Кроки перервались — годинник застрягання починається знову.
            if (Time.time - p.SteppedAt > 2f) p.BestAt = Time.time;
            p.SteppedAt = Time.time;

            float d = Utils.DistanceXZ(m.transform.position, p.To);
            // The refuge gets a wider arrival ring (10 m) than other targets (4 m).
            if (d <= (p.Pose == ToRefuge ? ArriveRefuge : Arrive)) { There(a, p); return true; }
            // Progress needs a gain of more than 1 m: with Best at 200, a distance of 199.5
            // changes nothing, while 198.9 becomes the new best and restarts the stuck clock.
            if (d < p.Best - 1f) { p.Best = d; p.BestAt = Time.time; }

            // Worked case: at 400 m with nobody near, the NPC jumps to 110 m on its own side. Now
            // under the 125 m line, it walks. If it then gains nothing for 45 s, or 900 s have
            // passed, while more than 20 m away and unseen, it jumps to within 12 m.
            bool far = d > 125f;
            bool stuck = (Time.time - p.Since > Longest || Time.time - p.BestAt > Stuck);
            bool seen = Watched(m.transform.position);

            if (far && !seen) { Jump(a, p, true); return false; }
            if (!far && stuck && d > 20f && !seen) { Jump(a, p, false); return false; }
            // When seen, only the 45 s stall counts, not the 900 s cap. BestAt is reset first, so
            // the next forced move waits another full stall period.
            if (seen && Time.time - p.BestAt > Stuck)
            {
                // Край біля мети ніхто не бачить — стрибок туди.
                p.BestAt = Time.time;
                // A far NPC may still jump while watched, as long as nobody can see the landing
                // spot at the edge.
                if (far && !Watched(Spot(a, p, true))) { Jump(a, p, true); return false; }
                // На видноті — крок пішки до мети.
                var to = p.To - m.transform.position; to.y = 0f;
                // Within 34 m it steps straight onto the target. Farther out it moves 30 m along
                // the horizontal direction, and only that point is snapped to ground height.
                Vector3 at = d <= Ahead + 4f ? p.To
                    : m.transform.position + to.normalized * Ahead;
                if (d > Ahead + 4f && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float gh))
                    at.y = gh;
                m.StepTo(at, "stuck on its way to the " + p.Pose + " (" + Mathf.RoundToInt(d) + " m off)");
                return false;
            }
            // The normal case walks toward the target. The last argument is true only for the home
            // pose. The status text follows the pose, and the heart pose uses the last phrase.
            m.Head(dt, p.To, Ahead, p.Pose == ToHome);
            m.Status = p.Pose == ToRefuge ? Lang.K("іде до Дому воронів") : p.Pose == ToHome ? Lang.K("шкутильгає додому") : p.Pose == ToBack ? Lang.K("вертається додому") : Lang.K("іде до оселі");
            return false;
        }

        private static bool Watched(Vector3 at)
        {
            // Seen means any player within 130 m horizontally; height is ignored.
            foreach (Player pl in Player.GetAllPlayers())
                if (pl != null && Utils.DistanceXZ(pl.transform.position, at) < Watch) return true;
            return false;
        }

        private static void Jump(NpcActor a, NpcMind.Plan p, bool edge)
        {
            var to = Spot(a, p, edge);
            // Appear runs before the body check. With no body, nothing moves and the clocks are
            // not reset.
            a.Appear();
            Npcs.Log(a.Id + ": stepped on to its " + p.Pose + " (" + Mathf.RoundToInt(Utils.DistanceXZ(a.transform.position, to)) + " m)");
            if (a.Body == null) return;
            a.Body.Put(to, "подорож (крок поза очима)", false);
            var z = a.Zdo;
            // Moves both the body and the ZDO position. The clocks are then reset, so the 900 s
            // and 45 s limits count from the landing.
            if (z != null) z.SetPosition(to);
            p.Since = Time.time; p.Best = float.MaxValue; p.BestAt = Time.time;
        }

        /// <summary>Куди ставити: на край (Edge) з боку нпц або за 12 м від мети. Над землею.</summary>
        private static Vector3 Spot(NpcActor a, NpcMind.Plan p, bool edge)
        {
            Vector3 at;
            if (edge)
            {
                // An edge landing lies on the NPC's side of the target. When the NPC is within 1 m
                // horizontally of the target, there is no usable direction, so world forward is
                // used.
                Vector3 away = a.transform.position - p.To; away.y = 0f;
                at = p.To + (away.sqrMagnitude > 1f ? away.normalized : Vector3.forward) * Edge;
            }
            else
            {
                // A near landing is a random point on a 12 m circle around the target.
                Vector2 r = UnityEngine.Random.insideUnitCircle.normalized * 12f;
                at = p.To + new Vector3(r.x, 0f, r.y);
            }
            // Height comes from ground height plus 0.3 if available. Otherwise it is the generator
            // height raised to at least the water level, plus 0.5. Failing both, it is 1 m above
            // the target.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float gh)) at.y = gh + 0.3f;
            else if (WorldGenerator.instance != null) at.y = Mathf.Max(WorldGenerator.instance.GetHeight(at.x, at.z), ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : Ahead) + 0.5f;
            else at.y = p.To.y + 1f;
            return at;
        }

        private static void There(NpcActor a, NpcMind.Plan p)
        {
            // Clears the travel flag before any branch, so the NPC is visible to enemies again
            // whatever happens next.
            Mark(a, false);
            if (p.Pose == ToHome)
            {
                Npcs.Log(a.Id + ": limped home");
            }
            else if (p.Pose == ToBack)
            {
                Npcs.Log(a.Id + ": back home");
            }
            else if (p.Pose == ToHeart)
            {
                // Тепер його Дім тут.
                string at = NpcResident.Settle(a, p.To);
                Npcs.Log(a.Id + ": came to its heart — " + at);
                if (NpcResident.Is(a))
                {
                    NpcPhrases.SayOr(a, "arrived", Lang.T("Ось я й тут. Тут і житиму."), null, NpcActor.Voice.Event);
                    NpcMemory.Remember(a, "settled", 0L);
                }
                else if (NpcLevers.IsProtected(a))
                    // Сюжет тримає його тут.
                    Npcs.Log(a.Id + ": no room at its heart, but the story holds it — it stays here");
                else
                {
                    // Місця нема — звільняється й іде до Дому воронів.
                    NpcPhrases.SayOr(a, "no_room", Lang.T("Тут нема для мене місця. Піду до Дому воронів."), null, NpcActor.Voice.Event);
                    a.Act("unhire");
                    a.Order("travel " + Npcs.V(Refuge) + " hall");
                }
            }
            else
            {
                // У Домі воронів: блукає поруч і чекає, поки наймуть.
                var z = a.Zdo;
                // The refuge arrival records the target as its home in the ZDO and replaces its
                // routine with wandering within 15 m of that point.
                if (z != null) z.Set(NpcRules.KHome, p.To);
                if (a.Mind != null)
                    a.Mind.Put(NpcMind.Layer.Routine, new NpcMind.Plan { Kind = NpcMind.Task.Wander, Home = p.To, Radius = 15f }, "travel");
                Npcs.Log(a.Id + ": came to the ravens' home — waits to be hired");
            }
            // Raised for every arrival branch, including the heart case that sends the NPC on to
            // the refuge.
            StoryBus.Raise("npc_arrived", a.Id, 0, a.transform.position);
        }

        #endregion
    }

    #region Мертві й каліки

    /// <summary>
    /// Нпц у дорозі чи без тями нікому не ворог: його не беруть у ціль, і він нікого не бере.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new Type[] { typeof(Character), typeof(Character) })]
    internal static class NpcTravelUnseenPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // Can only turn hostility off, never on, and skips all work when no NPCs are live. If
            // a check throws, the original result stands.
            if (!__result || NpcActor.Live.Count == 0) return;
            try { if (NpcVitals.Unseen(a) || NpcVitals.Unseen(b)) __result = false; }
            catch (Exception ex) { PatchGuard.Fail("NpcTravelUnseenPatch", ex); }
        }
    }

    /// <summary>Без смерти: падає, і воскресає сам — або медовуха від гравця.</summary>
    internal sealed class NpcVitals : MonoBehaviour
    {
        /// <summary>
        /// HealEvery is the regen tick in seconds. DownFor is how long a knockout lasts before it
        /// is resolved. WakeWith, Revived and Meal are fractions of max health.
        /// </summary>
        private const float Heal = 0.0011f;
        private const float HealEvery = 5f;
    private const float InBed = 4f;
    private const float Seated = 2.5f;
        private const float DownFor = 180f;
        private const float WakeWith = 0.25f;
        private const float Revived = 0.5f;
        private const float Meal = 0.25f;
        /// <summary>Лежить без тями.</summary>
        internal bool Down;
        private NpcActor _a;
        private Character _c;
        private float _next;
        private float _nextHeal;
        private float _downSince;

        private void Awake()
        {
            _a = GetComponent<NpcActor>();
            _c = GetComponent<Character>();
        }

        /// <summary>Поранений боєць відступає; поріг — з його персони.</summary>
        internal bool Retreats
        {
            get
            {
                if (_c == null || _a == null || _a.Mind == null || !_a.Mind.Fighter) return false;
                return _c.GetHealthPercentage() < NpcPersona.Of(_a).RetreatAt;
            }
        }

        private void Update()
        {
            // Only the owner runs this, at most once per second.
            if (_a == null || _c == null || !_a.Owned || Time.time < _next) return;
            _next = Time.time + 1f;
            // Лежить за ZDO, а тут ще ні — лягає й тут, без журналу й події.
            bool hurt = IsDown(_a);
            // The ZDO says down but the local state doesn't: it lies down silently, without a log
            // or event.
            if (!Down && hurt != false) KnockOut(true);
            else if (Down && !hurt)
            {
                // Його підняв хтось інший.
                Down = false;
                if (_a.Body != null) _a.Body.Gesture("", false);
            }
            if (Down)
            {
                if (NpcRescueHits.Died(_a)) return;
                // Довго лежить: кого треба рятувати — гине, решта встає й шкутильгає додому.
                if (Time.time - _downSince > DownFor)
                {
                    if (NpcRescueHits.InNeed(_a)) { NpcRescueHits.Perish(_a); return; }
                    GetUp(WakeWith);
                    LimpHome();
                }
                return;
            }
            if (NpcRescueHits.InNeed(_a)) return;
            // У бою не лікується.
            if (_a.Mind != null && _a.Mind.NowLayer == NpcMind.Layer.Fight) { _nextHeal = Time.time + HealEvery; return; }
            if (Time.time < _nextHeal || _c.GetHealth() >= _c.GetMaxHealth()) return;
            _nextHeal = Time.time + HealEvery;
            // Спить — лікується вчетверо швидше, сидить — у 2,5 раза.
            float rate = 0.0055f * (_a.Mind == null ? 1f : _a.Mind.Asleep ? InBed : _a.Mind.SeatedNow ? Seated : 1f);
            _c.Heal(_c.GetMaxHealth() * rate, false);
        }

        /// <summary>Падає без тями з одиницею здоров'я. lying — вже лежить за ZDO: без журналу й події.</summary>
        internal void KnockOut(bool lying = false)
        {
            // Repeat calls do nothing. Health is pinned to 1, the ZDO flag is set only if not
            // already set, and the body is detached if it was attached.
            if (Down) return;
            Down = true;
            _downSince = Time.time;
            _c.SetHealth(1f);
            if (_a.Zdo != null && !_a.Zdo.GetBool(KDown, false)) _a.Zdo.Set(KDown, true);
            if (_a.Mind != null) _a.Mind.Downed();
            if (_a.Body != null)
            {
                if (_a.Body.Attached) _a.Body.Detach(true);
                _a.Body.Gesture("", false);
            }
            if (lying) return;
            Npcs.Log(_a.Id + ": fell senseless");
            StoryBus.Raise("npc_down", _a.Id, 0, transform.position);
        }

        private void GetUp(float health)
        {
            Down = false;
            // Health is a fraction of max: 0.25 of 200 gives 50.
            _c.SetHealth(_c.GetMaxHealth() * health);
            if (_a.Zdo != null) _a.Zdo.Set(KDown, false);
            if (_a.Body != null) _a.Body.Gesture("", false);
            Npcs.Log(_a.Id + ": came to (" + Mathf.RoundToInt(health * 100) + "%)");
            StoryBus.Raise("npc_up", _a.Id, 0, transform.position);
        }

        /// <summary>Підняти лежачого; by — гравець, що підняв.</summary>
        internal void Revive(long by = 0L)
        {
            // Refuses when the NPC is neither locally nor ZDO-down, or has already died,
            // signalling NotDone to the caller.
            if (!Down && !IsDown(_a)) { NpcActor.NotDone(); return; }
            if (NpcRescueHits.Died(_a)) { NpcActor.NotDone(); return; }
            GetUp(Revived);
            NpcRescueHits.Revived(_a);
            if (by != 0L) NpcMemory.Remember(_a, "revived", by);
            NpcPhrases.SayOr(_a, "revived", _a.Form(Lang.T("Ох… дякую. Думав|Думала, вже не встану.")), null, NpcActor.Voice.Event);
        }

        /// <summary>Резидент далеко від дому — шкутильгає туди.</summary>
        private void LimpHome()
        {
            if (!NpcResident.Is(_a)) return;
            Vector3 home = NpcRules.Home(_a);
            // Only residents at least 50 m from home set out; the pose is home.
            if (Utils.DistanceXZ(transform.position, home) < 50f) return;
            NpcPhrases.SayOr(_a, "limp_home", Lang.T("Піду додому… потихеньку."), null, NpcActor.Voice.Event);
            _a.Order("travel " + Npcs.V(home) + " home");
        }

        /// <summary>Медовуха від гравця: лікує половину здоров'я.</summary>
        internal void Dosed()
        {
            // Refused when down or at full health. A successful dose heals half of max health.
            if (Down || _c == null || _c.GetHealth() >= _c.GetMaxHealth()) { NpcActor.NotDone(); return; }
            _c.Heal(_c.GetMaxHealth() * Revived, false); Npcs.Log(_a.Id + ": drank a healing mead from a player");
        }

        /// <summary>Нагодований — лікує чверть здоров'я.</summary>
        internal void Fed()
        {
            // Same guards as Dosed, but it returns silently and heals a quarter.
            if (Down || _c == null || _c.GetHealth() >= _c.GetMaxHealth()) return;
            _c.Heal(_c.GetMaxHealth() * Meal, false);
        }

        // Позначка в ZDO, що нпц лежить без тями.
        internal static readonly int KDown = "RavenWatch_npcDown".GetStableHashCode();
        /// <summary>Від слабшої до сильнішої.</summary>
        private static readonly string[] Meads = { "MeadHealthMinor", "MeadHealthMedium", "MeadHealthMajor", "MeadHealthLingering" };

        /// <summary>Лежить без тями (за ZDO).</summary>
        internal static bool IsDown(NpcActor a) { var z = a != null ? a.Zdo : null; return z != null && z.GetBool(KDown, false); }
        internal static bool IsDown(Character c) { return IsDown(NpcActor.Of(c)); }

        /// <summary>
        /// Його не бачать вороги: невидимий за описом, у дорозі або без тями.
        /// </summary>
        internal static bool Unseen(Character c)
        {
            var a = NpcActor.Of(c);
            if (a != null && a.Def != null && a.Def.Unseen) return true;
            var z = a != null ? a.Zdo : null;
            return z != null && (z.GetBool(NpcTravel.KTravel, false) || z.GetBool(KDown, false));
        }

        /// <summary>Медовуха зцілення в гравця, слабша спочатку.</summary>
        internal static ItemDrop.ItemData Mead(Player p)
        {
            if (p == null) return null;
            ItemDrop.ItemData best = null; int bestRank = int.MaxValue;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                string nm = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
                if (!nm.StartsWith("MeadHealth", StringComparison.Ordinal)) continue;
                // Picks the lowest rank. Health meads not in the list rank after all listed ones,
                // and among equal ranks the first found is kept.
                int rank = Array.IndexOf(Meads, nm);
                if (rank < 0) rank = Meads.Length;
                if (rank < bestRank) { bestRank = rank; best = it; }
            }
            return best;
        }

        /// <summary>Подати нпц медовуху зцілення. Нема — повідомлення, нічого не береться.</summary>
        internal static bool Give(Player p, NpcActor a)
        {
            var mead = Mead(p);
            if (mead == null) { p.Message(MessageHud.MessageType.Center, Lang.T("Потрібна медовуха зцілення")); return false; }
            Npcs.Log(a.Id + ": given " + (mead.m_dropPrefab != null ? mead.m_dropPrefab.name : "a mead"));
            // The order carries the player's ID in invariant culture, so the text is the same on
            // every locale.
            a.Pay(p, mead, "revive " + p.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture));
            return true;
        }
    }

    /// <summary>Нпц не вмирає, а падає без тями. Смертний ненайнятий помирає як звичайно.</summary>
    [HarmonyPatch(typeof(Character), "CheckDeath")]
    internal static class NpcNoDeathPatch
    {
        private static bool Prefix(Character __instance)
        {
            // Returning true lets the game's own death check run; returning false skips it.
            if (NpcActor.Live.Count == 0 || __instance.GetHealth() > 0f) return true;
            var a = NpcActor.Of(__instance);
            if (a == null) return true;
            try
            {
                // A mortal NPC that isn't hired dies normally. An owned NPC with vitals is knocked
                // out; any other NPC just has its health set back to 1.
                if (a.Def != null && a.Def.Mortal && !NpcTalk.Hired(a)) return true;
                if (a.Vitals != null && a.Owned) a.Vitals.KnockOut(false);
                else __instance.SetHealth(1f);
            }
            catch (Exception ex) { PatchGuard.Fail("NpcNoDeathPatch", ex); }
            // Death is skipped even when the knockout threw.
            return false;
        }
    }

    #endregion
}
