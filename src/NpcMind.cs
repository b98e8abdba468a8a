/*
 * Drives one person by keeping a plan slot per layer up to Scene. On each AI tick on the owner it
 * runs the highest filled slot, unless flight, a fight target, a still timer or being held takes
 * the tick first. UpdateAI expires whims and timed stays and scans for enemies. It then compares
 * the leading plan with the running one and calls Switch, which undoes the old task's seat, pose
 * and Left handler. Run steps the plan through a handler in Tasks or a built-in case and clears it
 * when done. Order-layer orders and fight results are saved in NpcLocker, replayed by Default and
 * read by FoughtOf.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// A person's mind: plans on layers, the highest one leads. The routine of the day lies
    /// lowest, then goals, the job, whims, a player's orders and story scenes; fights, fleeing
    /// and sleep take over by themselves. Orders come as words ("go x y z run", "follow ref 3",
    /// "sit x y z", "stay", "free", "fight defend", ...). The body walks on the game's own AI
    /// (BaseAI), sits, lies and poses through NpcBody; chores, meals and travel step through
    /// their own handlers (Tasks).
    /// </summary>
    internal class NpcMind : BaseAI
    {
        /// <summary>
        /// Order matters: a higher value leads. Only values up to Scene have a plan slot; Work,
        /// Sleep, Fight and Flee have none, and Sleep, Fight and Flee are only reported by
        /// NowLayer.
        /// </summary>
        internal enum Layer { Routine, WalkAround, Goal, Job, Whim, Order, Scene, Work, Sleep, Fight, Flee }
        internal enum Task { Idle, Go, Sit, Follow, Chore, Eat, Travel, Wander, Sleep, Pose, Work, Stay, Flee }
        /// <summary>
        /// Off never scans or fights back. Flee runs when hurt. Wary fights back when hurt but runs
        /// once down, and runs from enemies seen within 8 m. Defend and Hunt attack enemies they
        /// see.
        /// </summary>
        internal enum Fight { Off, Flee, Wary, Defend, Hunt }

        /// <summary>One plan: what to do, where, for whom; the rest is working state of the handlers.</summary>
        internal sealed class Plan
        {
            public Task Kind;
            public Vector3 To, Home, Look;
            public ZDOID Who = ZDOID.None;
            /// <summary>
            /// Near is the arrival distance for Go, Keep the follow distance, and Radius the wander
            /// circle. Until is the whim expiry in Time.time, where a value ≤ 0 means none.
            /// </summary>
            public float Near = 1f, Keep = 2.5f, Radius = 6f, Until = -1f;
            public bool Run, Guest, Speaks, Looks, Started, Seated;
            public string Pose = "", Clip = "", Whose = "", Word = "", Food = "";
            /// <summary>
            /// Scratch values for the handlers in Tasks; of these, the built-in steps use only
            /// Since, which Switch stamps.
            /// </summary>
            public float Since, Best, BestAt, SteppedAt, Hand, Count, Clock, Tries;
            public int Stage;
        }

        /// <summary>A task run by another part: a step (true when done), leaving it, losing it unfinished.</summary>
        internal sealed class TaskOf
        {
            /// <summary>
            /// Step returning true makes UpdateAI clear the plan. Left runs in Switch when the plan
            /// stops running. Unkept runs in OwnerChanged when ownership moves away mid-task.
            /// </summary>
            public Func<NpcMind, Plan, float, bool> Step;
            public Action<NpcMind, Plan> Left;
            public Action<NpcMind> Unkept;
        }

        /// <summary>
        /// Handlers by task kind. A registered Step replaces the built-in case of that kind in Run.
        /// </summary>
        internal static readonly Dictionary<Task, TaskOf> Tasks = new Dictionary<Task, TaskOf>();
        /// <summary>
        /// Each factor multiplies the base flee time of 8 seconds: factors 0.5 and 1.5 together
        /// give 6 seconds.
        /// </summary>
        internal static readonly List<Func<NpcActor, float>> FleeScales = new List<Func<NpcActor, float>>();
        /// <summary>Extra reach of the eyes (a guard on duty).</summary>
        internal static readonly List<Func<NpcActor, float>> LookOuts = new List<Func<NpcActor, float>>();
        /// <summary>Whether it minds what happens at a point: true, false, or null to let others say.</summary>
        internal static readonly List<Func<NpcActor, Vector3, bool?>> Watches = new List<Func<NpcActor, Vector3, bool?>>();
        /// <summary>
        /// Called after each fight with "fled", "won" or "fought".
        /// </summary>
        internal static readonly List<Action<NpcActor, string>> FightOver = new List<Action<NpcActor, string>>();
        internal static Action<NpcActor> PoseReached, SceneWatch;
        internal static Func<NpcActor, bool> KeepClip;
        /// <summary>
        /// StayHours is in game hours and is turned into world seconds through the day length.
        /// MinNear is the floor for every arrival distance passed through Reach.
        /// </summary>
        internal static float StayHours = 6f, ArmReach = 1.2f, MinNear = 0.5f;
        /// <summary>World seconds a fight is remembered as one.</summary>
        internal static double FightMemo = 600d;
        /// <summary>
        /// Hashed keys for NpcLocker: the saved order, the stay deadline and the last fight.
        /// </summary>
        internal static readonly int KPlans = "RavenWatch_npcPlans".GetStableHashCode();
        internal static readonly int KStayUntil = "RavenWatch_npcStayUntil".GetStableHashCode();
        internal static readonly int KFought = "RavenWatch_npcFought".GetStableHashCode();
        /// <summary>
        /// Stored directly on the person's ZDO: who holds it still. While set, InTalk is true and
        /// UpdateAI freezes it.
        /// </summary>
        const string KHeld = "RavenWatch_npcHeld";
        /// <summary>
        /// Separates layer and status in Describe; WithoutLayer cuts at it.
        /// </summary>
        const string Sep = " › ";

        NpcActor _actor;
        /// <summary>
        /// One slot per layer from Routine to Scene. _orders keeps the order text that made each
        /// slot's plan.
        /// </summary>
        readonly Plan[] _plans = new Plan[(int)Layer.Scene + 1];
        readonly string[] _orders = new string[(int)Layer.Scene + 1];
        /// <summary>
        /// The plan last started; comparing it with Current each tick detects a change of leader.
        /// </summary>
        Plan _running;
        Character _target;
        Vector3 _fleeFrom;
        /// <summary>
        /// Deadlines in Time.time. _stuckSince and _bestLeft track Walk's progress for its stuck
        /// check.
        /// </summary>
        float _fleeUntil, _stillUntil, _nextScan, _nextWatch, _stuckSince, _bestLeft = float.MaxValue, _wanderNext;
        Vector3? _gaze;
        ZDOID _gazeWho = ZDOID.None;
        bool _fledThis;
        internal Fight Style = Fight.Off;
        internal string Status = "";

        /// <summary>
        /// Looks up the NpcActor once and caches it.
        /// </summary>
        internal NpcActor Actor => _actor != null ? _actor : _actor = GetComponent<NpcActor>();
        NpcBody Body => Actor != null ? Actor.Body : null;

        // ---- what it is doing now -------------------------------------------------------------

        internal Plan Of(Layer l) => (int)l < _plans.Length ? _plans[(int)l] : null;

        internal Plan Current
        {
            // Scans from the top slot down, so a Scene plan beats an Order, an Order beats a Whim,
            // and so on.
            get { for (int i = _plans.Length - 1; i >= 0; i--) if (_plans[i] != null) return _plans[i]; return null; }
        }

        Layer TopLayer { get { for (int i = _plans.Length - 1; i >= 0; i--) if (_plans[i] != null) return (Layer)i; return Layer.Routine; } }

        /// <summary>
        /// Flight and a fight target outrank every plan, and sleep is reported only when nothing
        /// above Whim leads. Asleep with only a Routine plan gives Sleep; asleep with an Order
        /// gives Order.
        /// </summary>
        internal Layer NowLayer =>
            Time.time < _fleeUntil ? Layer.Flee : _target != null ? Layer.Fight : Asleep && TopLayer <= Layer.Whim ? Layer.Sleep : TopLayer;

        internal Task Now => Time.time < _fleeUntil ? Task.Flee : Current != null ? Current.Kind : Task.Idle;
        internal bool Asleep => Body != null && Body.AttachedSeen == "attach_bed";
        internal bool SeatedNow => Body != null && Body.SeatsNow;
        internal bool AtTable => SeatedNow && Now == Task.Eat;
        /// <summary>
        /// At leisure means awake, with nothing above a whim leading and not on the Job layer.
        /// </summary>
        internal bool AtLeisure => !Asleep && NowLayer <= Layer.Whim && NowLayer != Layer.Job;
        internal bool InTalk => NpcTalk.With == Actor || !HeldBy(Actor).IsNone();
        internal bool Fighter => Style == Fight.Defend || Style == Fight.Hunt;

        internal string Describe()
        {
            Plan p = Current;
            // A status set by a handler wins over the task name, giving for example "Order › go"
            // or "Whim › follow (owner)".
            string what = Status.Length > 0 ? Status : p != null ? p.Kind.ToString().ToLowerInvariant() : "idle";
            return NowLayer + Sep + what + (p != null && p.Whose.Length > 0 ? " (" + p.Whose + ")" : "");
        }

        /// <summary>
        /// Strips the layer prefix that Describe adds: "Order › go" becomes "go". Text without the
        /// separator is returned unchanged.
        /// </summary>
        internal static string WithoutLayer(string status)
        {
            int at = status.IndexOf(Sep, StringComparison.Ordinal);
            return at >= 0 ? status.Substring(at + Sep.Length) : status;
        }

        // ---- the statics others ask ------------------------------------------------------------

        internal static Layer LayerNow(NpcActor a) => a != null && a.Mind != null ? a.Mind.NowLayer : Layer.Routine;
        internal static bool AsleepOf(NpcActor a) => a != null && a.Mind != null && a.Mind.Asleep;
        internal static bool SeatedOf(NpcActor a) => a != null && a.Mind != null && a.Mind.SeatedNow;
        internal static bool EatingOf(NpcActor a) => a != null && a.Mind != null && a.Mind.Now == Task.Eat;
        internal static Task? OrderOf(NpcActor a) { Plan p = a != null && a.Mind != null ? a.Mind.Of(Layer.Order) : null; return p != null ? p.Kind : (Task?)null; }
        internal static ZDOID HeldBy(NpcActor a) => a != null && a.Zdo != null ? a.Zdo.GetZDOID(KHeld) : ZDOID.None;
        /// <summary>
        /// Reach(0.3) gives 0.5 and Reach(1) gives 1.
        /// </summary>
        internal static float Reach(float near) => Mathf.Max(near, MinNear);

        /// <summary>Seconds since its last fight (MaxValue if none), and whether it ran and whether it won.</summary>
        internal static float FoughtOf(NpcActor a, out bool fled, out bool won)
        {
            // Parses the "seconds|fled|won" string that EndFight writes. Fewer than three fields
            // or an unreadable time give MaxValue with both flags false. Saved at 1000 with Now at
            // 1600, it returns 600.
            fled = won = false;
            string raw = a != null ? NpcLocker.Get(a, KFought) : null;
            string[] f = string.IsNullOrEmpty(raw) ? new string[0] : raw.Split('|');
            if (f.Length < 3 || !double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double at)) return float.MaxValue;
            fled = f[1] == "1"; won = f[2] == "1";
            // Clamped at 0, so a saved time later than now never gives a negative age.
            return (float)Math.Max(0d, NpcRescue.Now - at);
        }

        /// <summary>
        /// A meal seat must be free and within 2.5 m of the table. SeatNear accepts any seat, taken
        /// or not.
        /// </summary>
        internal static Chair MealSeat(Vector3 table) => Seat(table, 2.5f, true);
        internal static bool SeatNear(Vector3 at, float r) => Seat(at, r, false) != null;

        /// <summary>
        /// Searches every Chair in the scene on each call and keeps the nearest within r on the
        /// ground plane. With free set, seats held by a body are skipped.
        /// </summary>
        static Chair Seat(Vector3 at, float r, bool free)
        {
            Chair best = null;
            float bd = r;
            foreach (Chair c in UnityEngine.Object.FindObjectsByType<Chair>(FindObjectsSortMode.None))
            {
                float d = Utils.DistanceXZ(c.transform.position, at);
                if (d > bd || free && Taken(c)) continue;
                bd = d; best = c;
            }
            return best;
        }

        static bool Taken(Chair c)
        {
            // A seat counts as taken when any held body sits on its attach point.
            foreach (NpcBody b in NpcBody.Held.Values) if (b != null && b.Point == c.m_attachPoint) return true;
            return false;
        }

        /// <summary>The point of a thing nearest to me (its colliders, else its place).</summary>
        internal static Vector3 Nearest(Component thing, Vector3 me)
        {
            // Starts from the object's position, so a thing without solid colliders still gives a
            // point. Trigger colliders are ignored.
            Vector3 best = thing.transform.position;
            float bd = float.MaxValue;
            foreach (Collider c in thing.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger) continue;
                Vector3 p = c.ClosestPoint(me);
                float d = (p - me).sqrMagnitude;
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// True when the nearest solid point of t is within ArmReach, 1.2 m by default, on the
        /// ground plane.
        /// </summary>
        internal bool AtArm(Transform t) => t != null && Utils.DistanceXZ(Nearest(t, transform.position), transform.position) <= ArmReach;

        // ---- plans ------------------------------------------------------------------------------

        /// <summary>Puts a plan on a layer (null takes it off, only if it is that owner's).</summary>
        internal void Put(Layer l, Plan p, string whose)
        {
            // Layers above Scene have no slot and are ignored.
            int i = (int)l;
            if (i >= _plans.Length) return;
            Plan had = _plans[i];
            if (p == null)
            {
                // Removing needs a null owner, the same owner, or an ownerless plan; another
                // owner's plan stays. The order text leaves with the plan.
                if (had != null && (whose == null || had.Whose == whose || had.Whose.Length == 0)) { _plans[i] = null; _orders[i] = null; }
                // Taking the Order layer off always clears the saved order.
                if (l == Layer.Order) NpcLocker.Set(Actor, KPlans, "");
                return;
            }
            // Putting always replaces whatever plan was on the layer, whoever owned it.
            p.Whose = whose ?? "";
            _plans[i] = p;
        }

        /// <summary>No whim now, or only one of the same owner, and nothing above the whims leads.</summary>
        internal bool WhimFree(string whose)
        {
            Plan w = Of(Layer.Whim);
            // NowLayer also counts flight, fights and sleep, so the whim layer is not free while
            // any of them leads.
            return (w == null || w.Whose == whose) && NowLayer <= Layer.Whim;
        }

        /// <summary>A whim for a while; with force it takes the place of another whim.</summary>
        internal bool TakeWhim(Plan p, float seconds, string whose, bool force)
        {
            // Refused while any plan above the whims exists, while fighting, or while fleeing.
            if (p == null || TopLayer > Layer.Whim || _target != null || Time.time < _fleeUntil) return false;
            Plan w = Of(Layer.Whim);
            if (w != null && w.Whose != whose && !force) return false;
            // At least one second: 0.2 seconds becomes Time.time + 1.
            p.Until = Time.time + Mathf.Max(1f, seconds);
            Put(Layer.Whim, p, whose);
            return true;
        }

        internal void EndWhim(string whose) { Plan w = Of(Layer.Whim); if (w != null && (whose == null || w.Whose == whose)) Put(Layer.Whim, null, null); }

        /// <summary>Woken: out of bed, and a short whim (facing the one who woke it).</summary>
        internal bool Wake(Plan p, float seconds, string whose)
        {
            // Only a sleeper whose top plan is at most Goal can be woken, and not during a fight
            // or flight; a Job or higher plan keeps it in bed.
            if (!Asleep || NowLayer > Layer.Sleep || TopLayer > Layer.Goal) return false;
            if (Body != null) Body.Detach();
            // Forced, so the new whim replaces any whim of another owner.
            return TakeWhim(p, seconds, whose, true);
        }

        /// <summary>
        /// Follows the player at 2.5 m as a whim, but does not displace another owner's whim.
        /// </summary>
        internal bool WalkWith(Player p, float seconds, string whose) =>
            p != null && TakeWhim(new Plan { Kind = Task.Follow, Who = p.GetZDOID(), Keep = 2.5f }, seconds, whose, false);

        /// <summary>Holds still where it stands (a gesture plays, a fright).</summary>
        internal void Still(float seconds) { _stillUntil = Mathf.Max(_stillUntil, Time.time + seconds); StopMoving(); }

        internal void Face(Vector3 at)
        {
            Vector3 d = at - transform.position;
            d.y = 0f;
            // Skips points straight above or below, where the flat direction is near zero.
            if (d.sqrMagnitude > 0.0001f) LookAt(at);
        }

        /// <summary>
        /// Written on the person's ZDO, so other peers see it too.
        /// </summary>
        internal void Hold(ZDOID who) { if (Actor != null && Actor.Zdo != null) Actor.Zdo.Set(KHeld, who); }
        /// <summary>
        /// Only the same holder's id releases; any other id leaves the hold as it is.
        /// </summary>
        internal void Unhold(ZDOID who) { if (HeldBy(Actor) == who) Actor.Zdo.Set(KHeld, ZDOID.None); }

        /// <summary>The manner it fights in, given once its body is ready; true when taken.</summary>
        internal bool Default(string manner)
        {
            // Only the owner applies it. An unknown manner keeps the current Style, but the saved
            // order is still restored.
            if (Actor == null || !Actor.Owned) return false;
            if (Enum.TryParse(manner, true, out Fight f)) Style = f;
            string kept = NpcLocker.Get(Actor, KPlans);
            if (!string.IsNullOrEmpty(kept) && Of(Layer.Order) == null)
            {
                // The order is saved as "owner|order": text before the first bar is the owner and
                // the rest is the order. "|go 1 2 3" restores with no owner; with no bar, the
                // whole string is the order.
                int bar = kept.IndexOf('|');
                Do(kept.Substring(bar + 1), Layer.Order, bar > 0 ? kept.Substring(0, bar) : null);
            }
            return true;
        }

        internal void OwnerChanged(bool here)
        {
            if (here) { Default(Style.ToString()); return; }
            // On loss, the running task's Unkept handler is called, then the running plan and
            // target are dropped. The plans stay in their slots and are switched in again once
            // owned.
            if (_running != null && Tasks.TryGetValue(_running.Kind, out TaskOf t) && t.Unkept != null) t.Unkept(this);
            _running = null;
            _target = null;
            StopMoving();
        }

        /// <summary>
        /// Resets stuck tracking and marks the running plan unstarted, so its step begins again.
        /// </summary>
        internal void ForgetWay() { NewGoal(); if (_running != null) _running.Started = false; }

        /// <summary>Knocked out: no fight, no whims, nothing moves.</summary>
        internal void Downed()
        {
            // Records the fight as neither fled nor won if one was going on, and tells FightOver.
            EndFight(false, false);
            EndWhim(null);
            StopMoving();
        }

        // ---- orders -----------------------------------------------------------------------------

        static bool V(string[] w, int i, out Vector3 v)
        {
            // Reads three invariant-culture floats from w[i] onward; false if any is missing or
            // not a number.
            v = Vector3.zero;
            return w.Length > i + 2 && float.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v.x)
                && float.TryParse(w[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out v.y)
                && float.TryParse(w[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out v.z);
        }

        static float After(string[] w, string word, float def)
        {
            // Reads the number after a keyword, so "near 2" gives 2. A keyword at index 0, a
            // missing keyword, or one without a number gives def.
            int i = Array.IndexOf(w, word);
            return i > 0 && i + 1 < w.Length && float.TryParse(w[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : def;
        }

        internal void Do(string order) => Do(order, Layer.Order, null);

        /// <summary>Carries out an order on a layer (see the class for the words).</summary>
        internal void Do(string order, Layer l, string whose = null)
        {
            // Words are split on spaces and the first picks the case. Commands that make no plan
            // (free, fight, attack, look, lookat, clip, tp, a one-off emote) act at once and
            // return unsaved.
            string[] w = (order ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            Vector3 pos = transform.position, at;
            Plan p = null;
            switch (w[0])
            {
                // free takes this owner's plan off the layer. For the Order layer or an ownerless
                // call it also drops any gaze target.
                case "free": Put(l, null, whose); if (l == Layer.Order || whose == null) { _gaze = null; _gazeWho = ZDOID.None; } return;
                // fight off also ends a fight in progress.
                case "fight": if (w.Length > 1 && Enum.TryParse(w[1], true, out Fight f)) { Style = f; if (f == Fight.Off) EndFight(false, false); } return;
                case "attack": { GameObject go = w.Length > 1 ? NpcKit.Find(NpcKit.Resolve(w[1])) : null; if (go != null) _target = go.GetComponent<Character>(); return; }
                case "look": if (w.Length > 1 && w[1] == "none") { _gaze = null; _gazeWho = ZDOID.None; } else if (w.Length > 1) _gazeWho = NpcKit.Resolve(w[1]); return;
                case "lookat": if (V(w, 1, out at)) _gaze = at; return;
                case "clip": if (Body != null) Body.Clip(w.Length > 1 && w[1] != "none" ? w[1] : "", After(w, "for", 0f)); return;
                case "tp": if (V(w, 1, out at)) { if (Body != null) Body.Put(at, "tp"); else transform.position = at; } return;
                case "emote":
                    // "emote X loop" becomes a Pose plan held where it stands; without loop the
                    // gesture plays once. A bare emote, or one without a body, ends in the
                    // unknown-order log.
                    if (w.Length > 1 && Array.IndexOf(w, "loop") > 1) p = new Plan { Kind = Task.Pose, Pose = w[1], To = pos };
                    else if (w.Length > 1 && Body != null) { Body.Gesture(w[1], false); return; }
                    break;
                case "stand": if (Body != null) Body.Detach(); p = new Plan { Kind = Task.Idle, To = pos }; break;
                case "stay":
                    p = new Plan { Kind = Task.Stay, To = pos };
                    // The deadline is in world seconds on NpcRescue.Now's clock. With StayHours 6
                    // and a 1800-second day it is now + 6/24·1800 = now + 450. UpdateAI ends the
                    // stay once Now passes it.
                    if (EnvMan.instance != null) NpcLocker.Set(Actor, KStayUntil, ((long)(NpcRescue.Now + StayHours / 24f * EnvMan.instance.m_dayLengthSec)).ToString(CultureInfo.InvariantCulture));
                    break;
                // "run" makes it run, "exact" sets arrival to 0.3 m, and "near N" overrides both.
                // For example, "go 1 0 5 exact near 2" arrives within 2 m.
                case "go": if (V(w, 1, out at)) p = new Plan { Kind = Task.Go, To = at, Run = Array.IndexOf(w, "run") > 0, Near = After(w, "near", Array.IndexOf(w, "exact") > 0 ? 0.3f : 1f) }; break;
                case "sit": p = new Plan { Kind = Task.Sit, To = V(w, 1, out at) ? at : pos }; break;
                // follow ref [distance], where the distance defaults to 2.5 m.
                case "follow": if (w.Length > 1) p = new Plan { Kind = Task.Follow, Who = NpcKit.Resolve(w[1]), Keep = w.Length > 2 && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float k) ? k : 2.5f }; break;
                // wander needs a radius; home is the given point or else where it stands.
                case "wander": if (w.Length > 1 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float r)) p = new Plan { Kind = Task.Wander, Radius = r, Home = V(w, 2, out at) ? at : pos }; break;
                // travel x y z [word] [ref]: the fifth word goes into Pose and defaults to
                // NpcTravel.ToHome; the sixth is resolved into Who.
                case "travel": if (V(w, 1, out at)) p = new Plan { Kind = Task.Travel, To = at, Pose = w.Length > 4 ? w[4] : NpcTravel.ToHome, Who = w.Length > 5 ? NpcKit.Resolve(w[5]) : ZDOID.None }; break;
            }
            // Unknown words and missing arguments end here with a log line, and nothing on the
            // layer changes.
            if (p == null) { Npcs.Log((Actor != null ? Actor.Id : "?") + ": an order it does not know: " + order); return; }
            Put(l, p, whose);
            _orders[Mathf.Min((int)l, _orders.Length - 1)] = order;
            // Saved so that Default can replay the order after a change of owner.
            if (l == Layer.Order) NpcLocker.Set(Actor, KPlans, (whose ?? "") + "|" + order);
        }

        // ---- the body's moves, for the handlers -------------------------------------------------

        internal void NewGoal() { _stuckSince = Time.time; _bestLeft = float.MaxValue; }
        internal void Halt() { StopMoving(); }

        /// <summary>Walks toward a spot; true once within near of it. Stuck long where nobody sees, it steps there.</summary>
        internal bool Walk(float dt, Vector3 to, float near)
        {
            // Progress counts only when the distance left shrinks by more than 0.5 m. After 8
            // seconds without progress, and with neither its place nor the target watched, it
            // slides straight there and reports arrival.
            float left = Utils.DistanceXZ(transform.position, to);
            if (left <= Reach(near)) { StopMoving(); return true; }
            if (left < _bestLeft - 0.5f) { _bestLeft = left; _stuckSince = Time.time; }
            else if (Time.time - _stuckSince > 8f && !NpcWalk.Watched(transform.position) && !NpcWalk.Watched(to))
            {
                StepTo(to, "stuck, nobody looking");
                return true;
            }
            // Runs when the plan asks for it or when more than 12 m remain.
            MoveTo(dt, to, Reach(near), _running != null && _running.Run || left > 12f);
            return false;
        }

        /// <summary>A long way: the next stretch of it (ahead metres), slow when it limps.</summary>
        internal void Head(float dt, Vector3 to, float ahead, bool limp)
        {
            Vector3 d = to - transform.position;
            d.y = 0f;
            // Aims at most ahead metres along the flat direction: 100 m away with ahead 20 aims 20
            // m on. It runs unless limping.
            Vector3 next = d.magnitude <= ahead ? to : transform.position + d.normalized * ahead;
            MoveTo(dt, next, 1f, !limp);
        }

        internal void StepTo(Vector3 at, string why)
        {
            // Without a body the transform is set directly; either way the stuck tracking
            // restarts.
            if (Body != null) Body.Slide(at, 1f, why); else transform.position = at;
            NewGoal();
        }

        /// <summary>Opens a chest lid for itself; true when the lid is its own.</summary>
        internal bool Open(Container c, float lid)
        {
            // Claims the chest and asks NpcLid to keep the lid open for this actor for lid + 2
            // seconds. The answer is whether NpcLid counts the lid as this actor's.
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return false;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            NpcLid.Peek(c, Actor, lid + 2f);
            return NpcLid.Mine(c, Actor);
        }

        /// <summary>Reaches into an open chest: the lid first, then a moment for the hand; true when in.</summary>
        internal bool Reach(Container c, ref float hand)
        {
            // Meant to be called each tick with the same hand variable. Once the lid is its own,
            // the first call sets hand 0.8 s ahead, and later calls return true when that time has
            // passed.
            if (!Open(c, 3f)) return false;
            if (hand <= 0f) { hand = Time.time + 0.8f; return false; }
            return Time.time >= hand;
        }

        /// <summary>Sits at the plan's place: on a free seat there, else on the ground.</summary>
        internal void SitDown(float dt, Plan p)
        {
            // Once seated, or without a body, it only stands still.
            if (p.Seated || Body == null) { Halt(); return; }
            // A free seat within 1.5 m of the place is approached to 1 m. With no seat it walks to
            // within 0.6 m and plays the sit gesture instead.
            Chair c = Seat(p.To, 1.5f, true);
            Vector3 to = c != null ? c.m_attachPoint.position : p.To;
            if (!Walk(dt, to, c != null ? 1f : 0.6f)) return;
            if (c != null) Body.Attach(c.m_attachPoint, c.m_attachAnimation, c.gameObject, c.m_detachOffset);
            else Body.Gesture("sit", true);
            p.Seated = true;
        }

        // ---- fights ------------------------------------------------------------------------------

        internal void HurtBy(Character attacker)
        {
            // Ignores null attackers, itself and dead attackers.
            if (attacker == null || attacker == m_character || attacker.IsDead()) return;
            // Flee style always runs, and Wary runs only while down. Otherwise any style but Off
            // takes the attacker as its target.
            if (Style == Fight.Flee || Style == Fight.Wary && Actor != null && NpcVitals.IsDown(Actor)) Flee(attacker.transform.position);
            else if (Style != Fight.Off) _target = attacker;
        }

        void Flee(Vector3 from)
        {
            float scale = 1f;
            foreach (Func<NpcActor, float> s in FleeScales) scale *= s(Actor);
            _fleeFrom = from;
            // _fledThis makes UpdateAI record the flight as fled on the first tick after it ends.
            _fleeUntil = Time.time + 8f * scale;
            _fledThis = true;
            if (Body != null) Body.Detach();
        }

        bool Minds(Vector3 at)
        {
            // The first Watches answer that is not null decides. With none, it minds only points
            // closer than 10 m.
            foreach (Func<NpcActor, Vector3, bool?> w in Watches) { bool? b = w(Actor, at); if (b.HasValue) return b.Value; }
            return Utils.DistanceXZ(at, transform.position) < 10f;
        }

        void Scan()
        {
            // View range is the largest of its own range and every LookOuts value.
            float view = m_viewRange;
            foreach (Func<NpcActor, float> l in LookOuts) view = Mathf.Max(view, l(Actor));
            foreach (Character c in Character.GetAllCharacters())
            {
                // Skips the dead, non-enemies, the AnimalsVeg faction, anyone out of view and
                // anyone at a place it does not mind.
                if (c == null || c.IsDead() || !IsEnemy(c) || c.m_faction == Character.Faction.AnimalsVeg || Vector3.Distance(c.transform.position, transform.position) > view || !Minds(c.transform.position)) continue;
                // Fighters take the first match as their target. Other styles that fight at all
                // run from an enemy within 8 m and ignore farther ones.
                if (Fighter) { _target = c; return; }
                if (Style != Fight.Off && Vector3.Distance(c.transform.position, transform.position) < 8f) { Flee(c.transform.position); return; }
            }
        }

        void EndFight(bool fled, bool won)
        {
            // Nothing is recorded unless there was a target or a flight, so repeated calls record
            // only once.
            if (_target == null && !_fledThis) return;
            _target = null;
            // Saved as whole world seconds plus fled and won flags, for example "1600|0|1", which
            // is the format FoughtOf parses.
            if (Actor != null) NpcLocker.Set(Actor, KFought, NpcRescue.Now.ToString("0", CultureInfo.InvariantCulture) + "|" + (fled ? "1" : "0") + "|" + (won ? "1" : "0"));
            _fledThis = false;
            foreach (Action<NpcActor, string> a in FightOver) a(Actor, fled ? "fled" : won ? "won" : "fought");
        }

        void Fighting(float dt)
        {
            // The fight ends when the target is gone, dead, or beyond 1.5 times the view range; a
            // dead target counts as won.
            if (_target == null || _target.IsDead() || Vector3.Distance(_target.transform.position, transform.position) > m_viewRange * 1.5f)
            {
                EndFight(false, _target != null && _target.IsDead());
                return;
            }
            Humanoid h = m_character as Humanoid;
            ItemDrop.ItemData weapon = h != null ? h.GetCurrentWeapon() : null;
            // Attack range is the weapon's AI range, at least 1.5 m, or 1.8 m without a weapon. It
            // closes to 80% of that before striking.
            float range = weapon != null ? Mathf.Max(1.5f, weapon.m_shared.m_aiAttackRange) : 1.8f;
            if (Vector3.Distance(_target.transform.position, transform.position) > range) MoveTo(dt, _target.transform.position, range * 0.8f, true);
            else { StopMoving(); LookAt(_target.GetCenterPoint()); if (h != null) h.StartAttack(_target, false); }
        }

        // ---- the loop ----------------------------------------------------------------------------

        protected override bool UpdateAI(float dt)
        {
            // Returns true without acting when the base AI declines, when this peer does not own
            // the person, or when the person is down.
            if (!base.UpdateAI(dt) || Actor == null || !Actor.Owned || NpcVitals.IsDown(Actor)) return true;
            // SceneWatch is called every 5 seconds.
            if (Time.time >= _nextWatch) { _nextWatch = Time.time + 5f; SceneWatch?.Invoke(Actor); }
            Plan w = Of(Layer.Whim);
            // Expired whims are removed, whoever owns them.
            if (w != null && w.Until > 0f && Time.time > w.Until) Put(Layer.Whim, null, null);
            Plan stay = Of(Layer.Order);
            // A stay ends once NpcRescue.Now passes the saved deadline; a missing or unreadable
            // deadline keeps it.
            if (stay != null && stay.Kind == Task.Stay && long.TryParse(NpcLocker.Get(Actor, KStayUntil), out long until) && NpcRescue.Now > until) Put(Layer.Order, null, null);
            if (Time.time < _fleeUntil)
            {
                Vector3 away = transform.position - _fleeFrom;
                away.y = 0f;
                // Heads 10 m along the flat direction away from the threat, or straight forward
                // when standing on the threat's point.
                MoveTo(dt, transform.position + (away.sqrMagnitude > 0.01f ? away.normalized : transform.forward) * 10f, 0.5f, true);
                return true;
            }
            // On the first tick after a flight ends, records it as fled.
            if (_fledThis) EndFight(true, false);
            // Scans once a second while it fights at all, has no target, and no Scene plan exists.
            if (Style != Fight.Off && _target == null && Time.time >= _nextScan && TopLayer < Layer.Scene) { _nextScan = Time.time + 1f; Scan(); }
            if (_target != null) { Fighting(dt); return true; }
            // A still timer or a holder freezes it; the plans keep their slots.
            if (Time.time < _stillUntil || !HeldBy(Actor).IsNone()) { StopMoving(); return true; }
            Plan p = Current;
            // A new leader is switched in before its first step.
            if (p != _running) Switch(p);
            if (p == null) { Status = ""; StopMoving(); Gaze(); return true; }
            // A finished plan is cleared from every slot holding the same object, and the next
            // tick switches to whatever leads then.
            if (Run(p, dt)) { for (int i = 0; i < _plans.Length; i++) if (_plans[i] == p) _plans[i] = null; }
            return true;
        }

        void Switch(Plan p)
        {
            Plan was = _running;
            if (was != null)
            {
                if (Tasks.TryGetValue(was.Kind, out TaskOf t) && t.Left != null) t.Left(this, was);
                // Moving between two Sit plans or two Eat plans keeps the body seated. Otherwise a
                // seated or sleeping body is detached.
                bool keepSeat = p != null && (p.Kind == Task.Sit || p.Kind == Task.Eat) && was.Kind == p.Kind;
                if (Body != null && !keepSeat && (was.Seated || Asleep)) Body.Detach();
                // Pose clips and gestures stop unless KeepClip says to keep them.
                if (Body != null && (was.Kind == Task.Pose || was.Pose.Length > 0) && (KeepClip == null || !KeepClip(Actor))) { Body.Gesture("", false); Body.PoseWord(false); }
                was.Seated = false;
            }
            _running = p;
            Status = "";
            NewGoal();
            // Since marks when this plan began running.
            if (p != null) p.Since = Time.time;
        }

        void Gaze()
        {
            // A gaze person takes precedence over a gaze point; when the person is not loaded, the
            // point is used instead.
            GameObject who = _gazeWho.IsNone() ? null : NpcKit.Find(_gazeWho);
            if (who != null) Face(who.transform.position);
            else if (_gaze.HasValue) Face(_gaze.Value);
        }

        /// <summary>One step of the leading plan; true when it is done.</summary>
        bool Run(Plan p, float dt)
        {
            // A registered Step takes over completely. The built-in cases below never report done,
            // so their plans stay until replaced or taken off.
            if (Tasks.TryGetValue(p.Kind, out TaskOf t) && t.Step != null) return t.Step(this, p, dt);
            switch (p.Kind)
            {
                case Task.Idle:
                case Task.Stay:
                    // Stay keeps within 1 m of its spot and Idle within 0.6 m; once there, it
                    // faces its look point or gaze.
                    if (Walk(dt, p.To, p.Kind == Task.Stay ? 1f : 0.6f)) { if (p.Looks) Face(p.Look); else Gaze(); }
                    break;
                case Task.Go:
                case Task.Pose:
                    if (!Walk(dt, p.To, p.Kind == Task.Pose ? 0.6f : p.Near)) break;
                    if (p.Looks) Face(p.Look); else Gaze();
                    // The pose starts once, on arrival. A word known to BodyClips plays as a clip
                    // and any other as a looping gesture; then PoseReached is told.
                    if (p.Pose.Length > 0 && !p.Started && Body != null)
                    {
                        p.Started = true;
                        NpcPlaces.ClipBegins?.Invoke(Actor);
                        if (BodyClips.Find(p.Pose) != null) Body.Clip(p.Pose); else Body.Gesture(p.Pose, true);
                        Body.PoseWord(true);
                        PoseReached?.Invoke(Actor);
                    }
                    break;
                case Task.Sit: SitDown(dt, p); if (p.Seated) Gaze(); break;
                case Task.Follow:
                    {
                        GameObject who = NpcKit.Find(p.Who);
                        if (who == null) { Halt(); break; }
                        float d = Utils.DistanceXZ(who.transform.position, transform.position);
                        // Keeps within Keep metres, running when asked or when more than 8 m
                        // behind. Within range it stops and faces the person.
                        if (d > p.Keep) MoveTo(dt, who.transform.position, p.Keep, p.Run || d > 8f); else { Halt(); Face(who.transform.position); }
                        break;
                    }
                case Task.Wander:
                    if (Time.time >= _wanderNext)
                    {
                        // Every 8 to 20 seconds it picks a new point inside the radius around
                        // home, set to the floor; walking then aims there.
                        Vector2 r = UnityEngine.Random.insideUnitCircle * p.Radius;
                        p.To = NpcKit.Floor(p.Home + new Vector3(r.x, 0f, r.y));
                        _wanderNext = Time.time + UnityEngine.Random.Range(8f, 20f);
                        NewGoal();
                    }
                    Walk(dt, p.To, 1f);
                    break;
                case Task.Sleep:
                    {
                        // Who names the bed's object. Without a loaded bed or a body, or when
                        // already asleep, it stands still.
                        Bed bed = NpcKit.Find(p.Who) != null ? NpcKit.Find(p.Who).GetComponentInChildren<Bed>() : null;
                        if (Asleep || bed == null || Body == null) { Halt(); break; }
                        // Attaches at the bed's spawn point once within 1.2 m, using attach_bed,
                        // the point Asleep checks.
                        if (Walk(dt, bed.m_spawnPoint.position, 1.2f)) Body.Attach(bed.m_spawnPoint, "attach_bed", bed.gameObject, Vector3.up);
                        break;
                    }
                default: Halt(); break;
            }
            return false;
        }
    }

    /// <summary>The layer from which a person counts as settled into something (busy).</summary>
    internal static class NpcPlan
    {
        /// <summary>
        /// Layers from Job upward count as settled when compared against this.
        /// </summary>
        internal const NpcMind.Layer Settled = NpcMind.Layer.Job;
    }
}
