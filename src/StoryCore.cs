/*
 * Keeps monsters away from story scenes and quest marks. Each client turns its current scene and
 * the marks of its active quest stages into zones whose radius eases in and out, and shares them
 * as rings with its peers over one routed RPC. Look must mark which zones are wanted before Tick
 * moves each radius, which then sends when a radius changed enough or the renew timer runs out.
 * OnRings stores what each peer sent, with an expiry time. Spawn prefixes refuse to create
 * creatures near any stored ring, and a MonsterAI prefix makes locally owned monsters flee a ring
 * instead of running their usual AI.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class StoryHush
    {
        private const string Rpc = "RavenWatch_StoryHush";
        /// <summary>
        /// ZDO bool key: a creature whose ZDO has it set to true is left to its normal AI by
        /// KeepOff.
        /// </summary>
        internal static readonly int KFoe = StringExtensionMethods.GetStableHashCode("RavenWatch_sceneFoe");

        /// <summary>
        /// Distance past a zone's edge over which a non-full zone grows from its small radius up to
        /// Max (see Tick).
        /// </summary>
        internal static float Approach = 150.0f;
        internal static float Min = 8.0f;
        internal static float MaxLo = 16.0f;
        internal static float MaxHi = 40.0f;
        internal static float Default = 30.0f;
        internal static float Grow = 8.0f;
        internal static float Fade = 1.5f;
        internal static float CalmMargin = 8.0f;
        /// <summary>
        /// HardShare, HardLo and HardHi size the inner ring in HardOf.
        /// </summary>
        internal static float HardShare = 0.35f;
        internal static float HardLo = 8.0f;
        internal static float HardHi = 14.0f;
        /// <summary>
        /// Extra metres beyond a ring's soft radius in which NoBirth still blocks spawns.
        /// </summary>
        internal static float BirthMargin = 30.0f;
        /// <summary>
        /// Extra reach beyond the soft radius within which KeepOff still tests a monster.
        /// </summary>
        internal static float Shoot = 60.0f;
        /// <summary>
        /// Per-creature scale on ring radii of ±20%, so monsters do not all stop on one circle.
        /// </summary>
        internal static float Jitter = 0.2f;
        /// <summary>
        /// Life must stay above Renew: a receiver drops a sender's rings Life seconds after its
        /// last packet, and a sender with rings resends at least every Renew seconds.
        /// </summary>
        internal static float Life = 8.0f;
        internal static float Renew = 3.0f;

        /// <summary>
        /// One local zone, keyed in _mine by a scene or quest-stage name; At, Max and Full are
        /// rewritten on every Look, while only Tick moves R.
        /// </summary>
        private sealed class Mine
        {
            public Vector3 At;
            public float Max;   // ціль — один радіус, на який їде
            public float R;     // зараз — скільки охоплює слід: ризикова сидить усередині м'якої, і та сама крива думає обом
            /// <summary>
            /// A full zone goes straight to Max as its target regardless of distance; only the
            /// current scene's zone is made full.
            /// </summary>
            public bool Full;
            public bool Wanted; // про цей слід зараз є підстава — коли ні, R зійшов до 0 і запис пропадає
        }

        /// <summary>
        /// A zone as received from a peer; Until is when it stops counting unless that peer sends
        /// again.
        /// </summary>
        private struct Ring
        {
            public Vector3 At;
            public float Soft;
            public float Hard;
            public float Until;
        }

        private static readonly Dictionary<string, Mine> _mine = new Dictionary<string, Mine>();

        /// <summary>
        /// A scene whose Guard is exactly 0 gets radius 0, which Want ignores, so it has no zone.
        /// Otherwise the radius is never below FoeRange + CalmMargin; with a FoeRange of 20, even a
        /// small place gets 28 m.
        /// </summary>
        internal static float MaxFor(StoryScenes.SceneDef sc, string place)
        {
            if (sc != null && sc.Guard == 0f) return 0f;
            return Mathf.Max(MaxOwn(sc, place), Senses.FoeRange + CalmMargin);
        }

        /// <summary>
        /// A positive Guard sets the radius outright, while a negative one falls through to the
        /// place. A place with a shape gets its reach plus 4 m, held to 16..40 m: reach 30 gives 34
        /// and reach 5 gives 16. Anything else gets Default.
        /// </summary>
        private static float MaxOwn(StoryScenes.SceneDef sc, string place)
        {
            if (sc != null && sc.Guard > 0f) return sc.Guard;
            string keep;
            Loc lc = string.IsNullOrEmpty(place) ? null : StoryWhere.Place(place, out keep);
            if (lc != null && lc.Shape()) return Mathf.Clamp(lc.Reach() + 4f, MaxLo, MaxHi);
            return Default;
        }

        /// <summary>
        /// Clears every Wanted flag so Look can set them again; zones left unwanted then fade in
        /// Tick.
        /// </summary>
        private static void Pass()
        {
            foreach (Mine m in _mine.Values) m.Wanted = false;
        }

        /// <summary>
        /// The current scene, with no place, centres on the player and is full. A stage's own scene
        /// adds a zone unless it is the current scene. A stage with no ways wants its mark under
        /// key quest.stage.m, sized by the scene its Next leads to; a stage with ways wants one
        /// mark per way, keyed by the way id.
        /// </summary>
        internal static void Look(Player p)
        {
            Pass();
            StoryScenes.SceneDef sc = StoryScenes.Current;
            if (sc != null)
            {
                WantAt("scene", sc, sc.Place.Length > 0 ? sc.Place : null, p, true);
            }
            foreach (StoryQuests.QuestDef q in StoryQuests.Quests)
            {
                StoryQuests.StageDef cur = StoryQuests.StageNow(p, q);
                if (cur == null) continue;
                if (cur.Scene.Length > 0)
                {
                    StoryScenes.SceneDef s = StoryScenes.Find(cur.Scene);
                    if (s != null && s.Place.Length > 0 && !ReferenceEquals(s, sc)) WantAt(q.Id + "." + cur.Id, s, s.Place, p, false);
                }
                if (cur.Ways.Count == 0)
                {
                    if (cur.MarkAt.Length > 0) WantAt(q.Id + "." + cur.Id + ".m", StoryQuests.Leads(q, cur.Next), cur.MarkAt, p, false);
                }
                else
                {
                    foreach (StoryQuests.StageDef w in cur.Ways)
                    {
                        if (w.MarkAt.Length > 0) WantAt(q.Id + "." + cur.Id + "." + w.Id, StoryQuests.Leads(q, w.Next), w.MarkAt, p, false);
                    }
                }
            }
        }

        /// <summary>
        /// A null place means the player's position. A named place that cannot be found adds
        /// nothing, so that zone is not wanted this pass and fades.
        /// </summary>
        private static void WantAt(string key, StoryScenes.SceneDef sc, string place, Player p, bool full)
        {
            if (sc == null) return;
            Vector3 at;
            if (place == null) at = p.transform.position;
            else if (!StoryWhere.Find(place, out at)) return;
            Want(key, at, MaxFor(sc, place), full);
        }

        /// <summary>
        /// Reusing the entry under the same key keeps its current R, so the radius eases on from
        /// where it was. Max is held to 1..80 m, matching the 80 m cap receivers put on soft radii.
        /// </summary>
        private static void Want(string key, Vector3 at, float max, bool full)
        {
            if (max <= 0f) return;
            Mine m;
            if (!_mine.TryGetValue(key, out m))
            {
                m = new Mine();
                _mine[key] = m;
            }
            m.At = at;
            m.Max = Mathf.Clamp(max, 1f, 80f);
            m.Full = full;
            m.Wanted = true;
        }

        /// <summary>
        /// A non-full zone's target grows as the player nears its edge. With Max 30 and the player
        /// 105 m from the centre, near is 75 and want is Lerp(8, 30, 0.5) = 19; at 150 m or more
        /// past the edge the target is 0. R rises toward the target at Grow m/s. It falls toward 0
        /// at Fade m/s only when the zone is unwanted or its target is 0, so a still-wanted zone
        /// holds its radius while the player walks away.
        /// </summary>
        internal static void Tick(Player p)
        {
            if (p == null) return;
            float dt = Time.deltaTime;
            List<string> drop = null;
            foreach (KeyValuePair<string, Mine> kv in _mine)
            {
                Mine m = kv.Value;
                float want = 0f;
                if (m.Wanted)
                {
                    if (m.Full)
                    {
                        want = m.Max;
                    }
                    else
                    {
                        float near = Utils.DistanceXZ(p.transform.position, m.At) - m.Max;
                        if (near <= 0f) want = m.Max;
                        else if (near < Approach) want = Mathf.Lerp(Mathf.Min(Min, m.Max), m.Max, 1f - near / Approach);
                    }
                }
                float was = m.R;
                if (want > m.R) m.R = Mathf.MoveTowards(m.R, want, Grow * dt);
                else if (!m.Wanted || want <= 0f) m.R = Mathf.MoveTowards(m.R, 0f, Fade * dt);
                // Only a change of more than 2 m from the last sent radius marks a resend, so slow
                // growth goes out in steps rather than every frame.
                if (Mathf.Abs(m.R - was) > 0.0001f && Mathf.Abs(m.R - SentR(kv.Key)) > 2f) _changed = true;
                if (!m.Wanted && m.R <= 0.01f)
                {
                    if (drop == null) drop = new List<string>();
                    drop.Add(kv.Key);
                }
            }
            if (drop != null)
            {
                // Keys are collected first because the dictionary cannot change while it is being
                // enumerated.
                foreach (string k in drop) _mine.Remove(k);
                _changed = true;
            }
            // Without a change, sending waits for the renew time. With no zones and no change,
            // nothing is sent and the timer is not moved.
            if (!_changed && Time.time < _sendAt) return;
            if (_mine.Count == 0 && !_changed) return;
            // Having sent rings before counts as a reason to send. A set that has faded out is
            // therefore sent once more, as an empty packet that makes peers drop this sender;
            // after that _sent is empty and nothing more goes out.
            bool any = _changed || _sent.Count > 0;
            if (!any)
            {
                foreach (Mine m in _mine.Values)
                {
                    if (m.R > 0.5f) { any = true; break; }
                }
            }
            // The timer moves even when nothing is sent, so the all-small check runs at most once
            // every Renew seconds.
            _sendAt = Time.time + Renew;
            if (!any) return;
            _changed = false;
            Send();
        }

        private static float _sendAt;
        private static bool _changed;
        private static readonly Dictionary<string, float> _sent = new Dictionary<string, float>();

        /// <summary>
        /// Radius last sent for a key, or 0 if the key was not in the last packet.
        /// </summary>
        private static float SentR(string key)
        {
            float r; return _sent.TryGetValue(key, out r) ? r : 0f;
        }

        /// <summary>
        /// Packet layout is the count, then position, soft radius and hard radius for each ring.
        /// The count uses the same R &gt; 0.5 filter as the loop, so it matches the entries
        /// written. _sent is rebuilt to hold exactly what went out.
        /// </summary>
        private static void Send()
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            _sent.Clear();
            int n = 0;
            foreach (Mine m in _mine.Values) if (m.R > 0.5f) n++;
            pkg.Write(n);
            foreach (KeyValuePair<string, Mine> kv in _mine)
            {
                if (kv.Value.R <= 0.5f) continue;
                pkg.Write(kv.Value.At);
                pkg.Write(kv.Value.R);
                pkg.Write(HardOf(kv.Value.R, kv.Value.Max));
                _sent[kv.Key] = kv.Value.R;
            }
            // Target 0 is ZRoutedRpc's address for everybody; each peer that registered the RPC
            // reads the packet in OnRings.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { pkg });
        }

        /// <summary>
        /// The inner radius is 35% of Max held to 8..14 m, scaled by how far R has grown toward
        /// Max. Max 30 gives 10.5 m, which is 5.25 m at R 15, and Max 10 gives 8 m at full R. The
        /// divisor is at least 1.
        /// </summary>
        private static float HardOf(float r, float max)
        {
            return Mathf.Clamp(max * HardShare, HardLo, HardHi) * Mathf.Clamp01(r / Mathf.Max(1f, max));
        }

        /// <summary>
        /// Needs ZRoutedRpc.instance to exist, and must run before any rings can arrive.
        /// </summary>
        internal static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnRings);
        }

        private static readonly Dictionary<long, List<Ring>> _rings = new Dictionary<long, List<Ring>>();

        /// <summary>
        /// Replaces the whole list for that sender, and a count of 0 or less removes the sender.
        /// All n entries are read, but only the first 16 are kept, with soft capped at 80 m and
        /// hard at soft. Every ring from one packet shares one expiry time.
        /// </summary>
        private static void OnRings(long from, ZPackage pkg)
        {
            int n = pkg.ReadInt();
            if (n <= 0) { _rings.Remove(from); Count(); return; }
            List<Ring> list = new List<Ring>(Mathf.Min(n, 16));
            float until = Time.time + Life;
            for (int i = 0; i < n; i++)
            {
                Vector3 at = pkg.ReadVector3();
                float soft = pkg.ReadSingle();
                float hard = pkg.ReadSingle();
                if (i < 16) list.Add(new Ring { At = at, Soft = Mathf.Min(soft, 80f), Hard = Mathf.Min(hard, soft), Until = until });
            }
            _rings[from] = list;
            Count();
        }

        /// <summary>
        /// Total rings over all senders, refreshed by Count after each change; NoBirth and KeepOff
        /// return at once when it is 0.
        /// </summary>
        private static int _count;

        private static void Count()
        {
            _count = 0;
            foreach (List<Ring> l in _rings.Values) _count += l.Count;
        }

        private static float _pruneAt;

        /// <summary>
        /// Runs at most once a second. Checking only the first ring is enough because all rings
        /// from one packet share Until; an empty list is dropped too.
        /// </summary>
        private static void Prune()
        {
            if (Time.time < _pruneAt) return;
            _pruneAt = Time.time + 1f;
            List<long> drop = null;
            foreach (KeyValuePair<long, List<Ring>> kv in _rings)
            {
                if (kv.Value.Count == 0 || Time.time > kv.Value[0].Until)
                {
                    if (drop == null) drop = new List<long>();
                    drop.Add(kv.Key);
                }
            }
            if (drop == null) return;
            foreach (long k in drop) _rings.Remove(k);
            Count();
        }

        /// <summary>
        /// True when a spawn point lies within the soft radius plus BirthMargin of any ring, on the
        /// ground plane: a 30 m ring blocks spawns out to 60 m.
        /// </summary>
        internal static bool NoBirth(Vector3 point)
        {
            if (_count == 0) return false;
            Prune();
            foreach (List<Ring> list in _rings.Values)
            {
                foreach (Ring r in list)
                {
                    if (Utils.DistanceXZ(point, r.At) < r.Soft + BirthMargin) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// MonsterAI and BaseAI members reached by reflection; a member that is not found stays
        /// null and its step in KeepOff is skipped.
        /// </summary>
        private static readonly FieldInfo FTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly FieldInfo FStatic = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
        private static readonly MethodInfo MFlee = AccessTools.Method(typeof(BaseAI), "Flee");
        private static readonly MethodInfo MAlert = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        private static readonly object[] NoAlert = new object[] { false };

        /// <summary>
        /// Each creature scales ring radii by f, derived from its instance id: the fractional part
        /// of id × 0.618 maps to 0.8..1.2, so a fraction of 0.75 gives radii × 1.1. The first ring
        /// where the monster is inside the hard radius, its target is inside the hard radius, or it
        /// is inside the soft radius with no target, becomes the point to flee from.
        /// </summary>
        internal static bool KeepOff(MonsterAI ai, float dt)
        {
            if (_count == 0 || ai == null) return false;
            Prune();
            if (_count == 0) return false;
            Vector3 pos = ai.transform.position;
            // Near uses the largest possible jitter as a cheap prefilter, so no creature that
            // could match is passed over.
            if (!Near(pos)) return false;
            Character tgt = FTarget != null ? FTarget.GetValue(ai) as Character : null;
            float f = 1.0f + Jitter * (Frac(ai.GetInstanceID() * 0.6180339f) * 2.0f - 1.0f);
            Vector3 flee = Vector3.zero;
            bool going = false;
            foreach (List<Ring> list in _rings.Values)
            {
                foreach (Ring r in list)
                {
                    float d = Utils.DistanceXZ(pos, r.At);
                    if (d > r.Soft * f + Shoot) continue;
                    bool in2 = d < r.Hard * f;
                    bool at1 = d < r.Soft * f;
                    // The target test uses the unscaled hard radius.
                    bool toward = tgt != null && Utils.DistanceXZ(tgt.transform.position, r.At) < r.Hard;
                    if (in2 || toward || (at1 && tgt == null))
                    {
                        flee = r.At;
                        going = true;
                        break;
                    }
                }
                if (going) break;
            }
            if (!going) return false;
            // Tamed, boss and dead characters, marked foes and creatures this client does not own
            // keep their normal AI. The owner check means only the owning client steers a
            // creature.
            Character me = ai.GetComponent<Character>();
            if (me == null || me.IsTamed() || me.IsBoss() || me.IsDead()) return false;
            ZNetView nv = me.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
            if (nv.GetZDO().GetBool(KFoe, false)) return false;
            try
            {
                // Targets are cleared and the alert dropped so the monster does not turn back next
                // frame, then Flee is called with the ring centre.
                if (FTarget != null) FTarget.SetValue(ai, (Character)null);
                if (FStatic != null) FStatic.SetValue(ai, (GameObject)null);
                if (MAlert != null && ai.IsAlerted()) MAlert.Invoke(ai, NoAlert);
                if (MFlee != null) MFlee.Invoke(ai, new object[] { dt, flee });
            }
            catch (System.Exception e)
            {
                Story.Log("hush: " + e.Message);
                // A failed reflective call lets UpdateAI run as usual.
                return false;
            }
            return true;
        }

        private static bool Near(Vector3 pos)
        {
            foreach (List<Ring> list in _rings.Values)
            {
                foreach (Ring r in list)
                {
                    if (Utils.DistanceXZ(pos, r.At) < r.Soft * (1.0f + Jitter) + Shoot) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fractional part in 0..1, also for negative input: Frac(-0.25) is 0.75.
        /// </summary>
        private static float Frac(float v)
        {
            return v - Mathf.Floor(v);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class StoryHushMonster
    {
        /// <summary>
        /// Returning false skips UpdateAI with result true while the monster flees; an exception
        /// lets the original run.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            try
            {
                if (!StoryHush.KeepOff(__instance, dt)) return true;
                __result = true;
                return false;
            }
            catch (System.Exception e) { PatchGuard.Fail("StoryHushMonster", e); return true; }
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class StoryHushSpawn
    {
        /// <summary>
        /// Returning false skips SpawnSystem.Spawn for a point near a ring.
        /// </summary>
        private static bool Prefix(Vector3 spawnPoint)
        {
            try { return !StoryHush.NoBirth(spawnPoint); }
            catch (System.Exception e) { PatchGuard.Fail("StoryHushSpawn", e); return true; }
        }
    }

    [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
    internal static class StoryHushPoint
    {
        /// <summary>
        /// A blocked spawn returns a null view, as if nothing had been made.
        /// </summary>
        private static bool Prefix(CreatureSpawner __instance, ref ZNetView __result)
        {
            try
            {
                if (!StoryHush.NoBirth(__instance.transform.position)) return true;
            }
            catch (System.Exception e) { PatchGuard.Fail("StoryHushPoint", e); return true; }
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
    internal static class StoryHushNest
    {
        /// <summary>
        /// A blocked nest spawn reports false.
        /// </summary>
        private static bool Prefix(SpawnArea __instance, ref bool __result)
        {
            try
            {
                if (!StoryHush.NoBirth(__instance.transform.position)) return true;
            }
            catch (System.Exception e) { PatchGuard.Fail("StoryHushNest", e); return true; }
            __result = false;
            return false;
        }
    }
}
