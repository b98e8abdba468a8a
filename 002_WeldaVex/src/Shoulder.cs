using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // Each raven lands on one shoulder, a clone of the game's own bird, seen
    // by the other players too.
    internal static class Shoulder
    {
        private const string Key = "RavenWatch_Shoulder";
        private const string LevelKey = "RavenWatch_ShoulderLv";
        private const string HuginName = "RavenWatch_ShoulderHugin";
        private const string MuninName = "RavenWatch_ShoulderMunin";

        internal static string HuginBone = "RightShoulder";
        internal static string MuninBone = "LeftShoulder";
        internal static float Scale = 0.3f;
        internal static float SmallestShare = 0.56f;
        internal static Vector3 Offset = new Vector3(0.14f, 0.05f, 0f);
        internal static Vector3 Rotation = new Vector3(0f, 180f, 0f);
        // Per-bird lean on top of Rotation, so each bird can be set on its own.
        internal static float HuginTilt = 0f;
        internal static float MuninTilt = 0f;
        internal static float TurnFollowHugin = 4f;
        internal static float TurnFollowMunin = 7f;
        internal static float PerchDrop = 0.02f;
        private static readonly HashSet<string> HoverEmotes = new HashSet<string>();
        internal static void SetHoverEmotes(string list)
        {
            HoverEmotes.Clear();
            foreach (string raw in (list ?? "").Split(','))
            {
                string w = raw.Trim().ToLowerInvariant();
                if (w.Length > 0) HoverEmotes.Add(w);
            }
        }

        // --- one raven on one shoulder per player, drawn the same way on every screen
        private sealed class Pair
        {
            public GameObject Hugin;
            public GameObject Munin;
            public int HuginLv = -1;
            public int MuninLv = -1;
        }
        private static readonly Dictionary<Player, Pair> Drawn = new Dictionary<Player, Pair>();

        // The animators an `away` trigger is still pending for. Tick re-arms
        // the landing trigger while such an animator is still in its away state.
        private static readonly List<Animator> Landing = new List<Animator>();
        // Animators whose pending landing uses the `flyin` trigger rather than `teleportin`.
        private static readonly HashSet<Animator> FlyingIn = new HashSet<Animator>();

        internal static bool HuginAway;
        internal static float ArriveDelay = 10f;
        private static Player _me;
        private static float _meSince;
        private static bool _ready;
        private static Raven _hugin, _munin;
        private static float _next;
        private static float _nextMatCheck;

        internal static float SizeFor(int level)
        {
            // Level maps linearly onto t in [0,1]: level 1 (or below) gives t = 0, Trust.MaxLevel
            // gives t = 1. The bird's share is SmallestShare raised to 1 - t, so it grows
            // geometrically from the smallest share up to 1. With SmallestShare 0.56 and MaxLevel
            // 5, level 3 gives t = 0.5 and a share of 0.56^0.5, about 0.75. Max(1, ...) keeps a
            // MaxLevel of 1 from dividing by zero.
            float t = Mathf.Clamp01((Mathf.Max(1, level) - 1f) / Mathf.Max(1, Trust.MaxLevel - 1));
            // SmallestShare is clamped to 0.1..1 so a bad setting can never shrink a bird to
            // nothing or make level 1 bigger than the top level.
            return Mathf.Pow(Mathf.Clamp(SmallestShare, 0.1f, 1f), 1f - t);
        }

        internal static bool Hovering(Player pl)
        {
            if (pl == null) return false;
            if (pl.IsSleeping()) return true;
            // Sitting turns away too when the list names it.
            if (pl.IsSitting() && HoverEmotes.Contains("sit")) return true;
            // The configurable part: any world emote whose name the list names.
            if (HoverEmotes.Count == 0) return false;
            ZDO flag = NetFlag.Zdo(pl, false);
            if (flag == null) return false;
            string emote = flag.GetString(ZDOVars.s_emote, "");
            return emote.Length > 0 && HoverEmotes.Contains(emote.ToLowerInvariant());
        }

        internal static void Reset()
        {
            foreach (Pair p in Drawn.Values) { Kill(p.Hugin); Kill(p.Munin); }
            Drawn.Clear();
            Landing.Clear();
            FlyingIn.Clear();
            HuginAway = false;
        }

        // Raven shape and outfit changes need their visible birds rebuilt.
        internal static void Redraw()
        {
            foreach (Pair p in Drawn.Values)
            { Kill(p.Hugin); Kill(p.Munin); p.Hugin = null; p.Munin = null; }
            _next = 0f;
        }

        internal static string Describe()
        {
            return Lang.F("розмір {0}, зсув {1}, поворот {2}, нахил Хугін {3}°, Мунін {4}°",
                Scale.ToString("0.##", CultureInfo.InvariantCulture), V(Offset), V(Rotation),
                HuginTilt.ToString("0.#", CultureInfo.InvariantCulture),
                MuninTilt.ToString("0.#", CultureInfo.InvariantCulture));
        }

        private static string V(Vector3 v)
        {
            var ci = CultureInfo.InvariantCulture;
            return v.x.ToString("0.##", ci) + " " + v.y.ToString("0.##", ci) + " " + v.z.ToString("0.##", ci);
        }

        // The frame a raven was last made in: at most one is made per frame.
        private static int _madeAt = -1;

        internal static void Publish(Player p, bool hugin, bool munin, int huginLevel, int muninLevel)
        {
            ZDO flag = NetFlag.Zdo(p, true);
            if (flag == null) return;
            // Bit 1 is Hugin and bit 2 is Munin. Hugin is published as absent while HuginAway is
            // set, so other screens send him off too.
            int want = (hugin && !HuginAway ? 1 : 0) | (munin ? 2 : 0);
            // Writes only on change, so the networked value is not touched every tick. Clearing
            // _next makes the next Tick run at once and pick up the new wish.
            if (flag.GetInt(Key, 0) != want) { flag.Set(Key, want); _next = 0f; }
            // Both levels share one int, four bits each: Hugin in bits 0-3, Munin in bits 4-7.
            // Each is clamped to 0..15 so one cannot spill into the other. Hugin 3 and Munin 7
            // gives 3 | (7 << 4) = 115.
            int levels = Mathf.Clamp(huginLevel, 0, 15) | (Mathf.Clamp(muninLevel, 0, 15) << 4);
            if (flag.GetInt(LevelKey, 0) != levels) flag.Set(LevelKey, levels);
        }

        internal static bool Arrived(Player p, bool munin)
        {
            if (p == null) return false;
            // Nobody has arrived yet while the local player is still settling in.
            if (p == _me && !_ready) return false;
            GameObject model = ModelOf(p, munin);
            if (model == null) return true;
            ShoulderPin pin = model.GetComponent<ShoulderPin>();
            return pin == null || !pin.Arriving;
        }

        internal static void Tick()
        {
            // All the work below runs at most twice a second. Setting _next to 0 elsewhere forces
            // the next call through.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            Senses.Tick();
            Perches.Sweep();
            GraveRavens.Tick();
            BlackBox.Ensure();
            RavenJournal.Watch();
            Outing.Tick();
            Orders.Tick();
            Errands.Tick();
            RavenFetch.Visuals();
            Post.Tick();
            Quirks.Tick();
            GearFx.Tick();
            Trust.WatchStones(Player.m_localPlayer);
            AnimDirector.Schedule();
            if (Time.time >= _nextMatCheck)
            {
                _nextMatCheck = Time.time + 5f;
                // Pink repairs are rare: checked every five seconds, not per half-second tick.
                foreach (Player p in Player.GetAllPlayers())
                { if (p != null) { FixPink(ModelOf(p, false), false); FixPink(ModelOf(p, true), true); } }
            }

            Player me = Player.m_localPlayer;
            // A new local player object restarts the settle-in wait from scratch.
            if (me != _me) { _me = me; _meSince = Time.time; _ready = false; }
            if (me != null && !_ready)
            {
                // Any teleport or unloaded area resets the clock. The birds appear only after
                // ArriveDelay seconds of uninterrupted readiness, not after ArriveDelay seconds in
                // total.
                bool settling = me.IsTeleporting() || (ZNetScene.instance != null
                    && !ZNetScene.instance.IsAreaReady(me.transform.position));
                if (settling) _meSince = Time.time;
                else if (Time.time - _meSince >= ArriveDelay) _ready = true;
            }
            if (me == null || !_ready) return;

            {
                // Unity-destroyed players compare equal to null. They are collected first and
                // removed afterwards, because the dictionary cannot change while it is enumerated.
                // Their birds were parented under them and go with them.
                List<Player> gone = null;
                foreach (Player q in Drawn.Keys)
                    if (q == null) { if (gone == null) gone = new List<Player>(); gone.Add(q); }
                if (gone != null) foreach (Player q in gone) Drawn.Remove(q);

                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null) continue;
                    ZDO flag = NetFlag.Zdo(p, false);
                    int show = flag != null ? flag.GetInt(Key, 0) : 0;
                    int lv = flag != null ? flag.GetInt(LevelKey, 0) : 0;
                    if (!Drawn.TryGetValue(p, out Pair pair))
                    {
                        // A Pair is only created for a player who wants at least one bird, so
                        // players without ravens never enter Drawn.
                        if (show == 0) continue;
                        pair = new Pair();
                        Drawn[p] = pair;
                    }
                    // This unpacks the levels the way Publish packs them.
                    int wantHugin = lv & 0xF, wantMunin = (lv >> 4) & 0xF;
                    // A bird whose level changed is rebuilt at its new size.
                    if (pair.Hugin != null && pair.HuginLv != wantHugin && (show & 1) != 0)
                    { Kill(pair.Hugin); pair.Hugin = null; }
                    // This check only applies while the bird is still wanted. An unwanted bird
                    // falls through to Keep, which flies it off rather than destroying it on the
                    // spot.
                    if (pair.Munin != null && pair.MuninLv != wantMunin && (show & 2) != 0)
                    { Kill(pair.Munin); pair.Munin = null; }
                    // Keep may return null for a wanted bird when another raven was already made
                    // this frame. The next tick tries again.
                    pair.Hugin = Keep(p, pair.Hugin, (show & 1) != 0, false, wantHugin);
                    pair.Munin = Keep(p, pair.Munin, (show & 2) != 0, true, wantMunin);
                    pair.HuginLv = wantHugin;
                    pair.MuninLv = wantMunin;
                    if (flag != null)
                    {
                        long ot = Slow.Start();
                        Outfits.Dress(pair.Hugin, flag.GetString("RavenWatch_OutfitH", ""));
                        Outfits.Dress(pair.Munin, flag.GetString("RavenWatch_OutfitM", ""));
                        Slow.End(ot, "raven outfits");
                        // Ordinary equipment, shown on the shoulder bird.
                        RavenWear.Dress(pair.Hugin, false, flag.GetString("RavenWatch_WearH", ""));
                        RavenWear.Dress(pair.Munin, true, flag.GetString("RavenWatch_WearM", ""));
                    }
                }
                // Re-arm the landing trigger of any animator still in its away
                // state; drop the ones that are gone or have left it.
                for (int i = Landing.Count - 1; i >= 0; i--)
                {
                    Animator a = Landing[i];
                    // When the entry is a destroyed Animator, `a` compares equal to null but is
                    // still the same reference, so the Remove finds it in FlyingIn.
                    if (a == null) { Landing.RemoveAt(i); FlyingIn.Remove(a); continue; }
                    if (a.isInitialized)
                    {
                        AnimatorStateInfo current  = a.GetCurrentAnimatorStateInfo(0);
                        AnimatorStateInfo next     = a.GetNextAnimatorStateInfo(0);
                        bool           away        = current.IsTag("away") || next.IsTag("away");
                        if (away) { a.SetTrigger(FlyingIn.Contains(a) ? "flyin" : "teleportin"); continue; }
                    }
                    Landing.RemoveAt(i); FlyingIn.Remove(a);
                }
            }
        }

        // Make a shoulder raven when one is wanted, and dismiss one cleanly
        // when it no longer is.
        private static GameObject Keep(Player pl, GameObject current, bool want, bool munin, int level)
        {
            // An unwanted bird is never destroyed here. FlyOff hands it to the post, a perch or a
            // fly-off, and the slot is cleared either way.
            if (!want) { FlyOff(current, munin); return null; }
            if (current != null) return current;
            // Only one raven is built per frame across all players, so Make and its material work
            // are spread over frames instead of stalling one.
            if (_madeAt == Time.frameCount) return null;   // one per frame, see _madeAt
            _madeAt = Time.frameCount;
            long matStart = Slow.Start();
            GameObject now = Make(pl, munin, level);
            Slow.End(matStart, (munin ? "Munin" : "Hugin") + " drawn on the shoulder");
            return now;
        }

        private static void Kill(GameObject g)
        {
            if (g != null) UnityEngine.Object.Destroy(g);
        }

        // Tear ONE raven down and let the next tick make it again.
        internal static bool Respawn(Player pl, bool munin)
        {
            Pair pair;
            if (pl == null || !Drawn.TryGetValue(pl, out pair)) return false;
            GameObject g = munin ? pair.Munin : pair.Hugin;
            if (g == null) return false;
            Kill(g);
            if (munin) pair.Munin = null; else pair.Hugin = null;
            _next = 0f;
            return true;
        }

        // Sends a shoulder raven off when it is no longer wanted: to the post,
        // to a perch, or away on its own.
        private static void FlyOff(GameObject g, bool munin)
        {
            if (g == null)
            {
                return;
            }
            // A bird already leaving or flying to a perch is left alone, so a repeated call does
            // not add a second departure.
            if (g.GetComponent<ShoulderFlyOff>() != null || g.GetComponent<PerchFlight>() != null) return;
            ShoulderPin pin = g.GetComponent<ShoulderPin>();
            ShoulderLife life = g.GetComponent<ShoulderLife>();
            Animator anim = g.GetComponentInChildren<Animator>();
            // If this animator stayed in Landing, Tick would keep firing the landing trigger on a
            // bird that is flying away.
            if (anim != null) Landing.Remove(anim);             // leaving beats settling

            // The order matters: the post takes the bird first, then a perch, and only then does
            // it leave on its own.
            if (PostBird.TakeOff(g, pin, life, munin)) return; // the post bird's raven flies off alone
            if (Perches.FlyTo(g, pin, life, munin)) return;    // seek a perch of his own

            var leave = g.AddComponent<ShoulderFlyOff>();
            leave.Pin = pin; leave.Life = life; leave.Anim = anim;
            leave.Owner = pin != null ? pin.Player : null;
            // This is the sideways direction to leave in: the player's right for Hugin, the left
            // for Munin. It is zero when there is no owner.
            leave.Side = pin != null && pin.Player != null ? pin.Player.transform.right * (munin ? -1f : 1f) : Vector3.zero;
            leave.Fwd = pin != null && pin.Player != null
                ? Vector3.ProjectOnPlane(pin.Player.transform.forward, Vector3.up).normalized : Vector3.zero;
            leave.Munin = munin;
            // An airborne raven leaves at once and lets go of the shoulder.
            leave.Motor = RavenMotor.Of(g, munin, leave.Owner);
            bool mid = leave.Motor != null && leave.Motor.Airborne;
            leave.Wait = mid ? 0f : ShoulderFlyOff.Delay;
            AnimDirector.Take(g, RavenAct.FlyOff, leave, "leaves the shoulder");
            // Turning off the pin stops it from pulling an airborne bird back onto the bone while
            // it leaves.
            if (mid && pin != null)
            {
                pin.enabled = false;
            }
        }

        internal static bool Settled(Player pl, bool munin, float seconds)
        {
            // Perch-flight and fly-off ravens (and the landing one) all fail
            // here — only a bird standing on a shoulder counts.
            GameObject go = ModelOf(pl, munin);
            if (go == null || !go.activeInHierarchy) return false;
            ShoulderPin pin = go.GetComponent<ShoulderPin>();
            // A bird on a shoulder counts only with its pin active, and not while it is in the air
            // or landing. Any act from AnimDirector also disqualifies it, and the calm must have
            // lasted `seconds`.
            if (pin == null || !pin.enabled || pin.InAir || pin.Landing) return false;
            if (AnimDirector.Of(go) != RavenAct.None) return false;
            return Time.time - pin.CalmSince >= seconds;
        }

        // Free to change what he wears: on a shoulder, not arriving, and not
        // busy with a larger act.
        internal static bool Free(Player pl, bool munin)
        {
            GameObject go = ModelOf(pl, munin);
            if (go == null || !go.activeInHierarchy) return false;
            ShoulderPin pin = go.GetComponent<ShoulderPin>();
            if (pin == null || !pin.enabled || pin.Arriving) return false;
            RavenAct act = AnimDirector.Of(go);
            // This relies on the enum order of RavenAct: only acts up to Hover count as small
            // enough. Arrive is excluded explicitly.
            return act != RavenAct.Arrive && act <= RavenAct.Hover;
        }

        // Whether the raven is on the shoulder and idle, landing or hovering.
        internal static bool Present(Player pl, bool munin)
        {
            GameObject go = ModelOf(pl, munin);
            if (go == null || !go.activeInHierarchy) return false;
            ShoulderPin pin = go.GetComponent<ShoulderPin>();
            if (pin == null || !pin.enabled) return false;
            RavenAct act = AnimDirector.Of(go);
            return act == RavenAct.None || act == RavenAct.Land || act == RavenAct.Hover;
        }

        // Why a raven is not on the shoulder right now, or null when he is.
        internal static string NotOnShoulder(Player p, bool munin)
        {
            ItemDrop.ItemData it = Trust.Worn(munin);
            string raven = Plugin.RavenName(munin);
            if (p == null || it == null) return Lang.F("{0} не сидить у тебе на плечі.", raven);
            if (Perches.OnSpot(it))
                return Lang.F("{0} сидить не на тобі. Поклич його на плече, тоді й перевдягнеш.", raven);
            if (Perches.On(it))
                return Lang.F("{0} сидить на жердині. Поклич його на плече, тоді й перевдягнеш.", raven);
            if (Trust.Away(it))
            {
                return Lang.F("{0} зараз далеко. Речі й руни — коли повернеться на плече.", raven);
            }
            string why;
            if (RavenSkills.OffShoulder(p, munin, out why))
                return Lang.F("{0} зараз не на плечі ({1}). Речі й руни — коли сяде.", raven, why);
            if (!Present(p, munin))
                return Lang.F("{0} зараз не на плечі. Речі й руни — коли сяде.", raven);
            return null;
        }

        internal static int LevelOn(Player pl, bool munin)
        {
            // With no network record the level reads as 0, the same as an unset value.
            int lv = NetFlag.Zdo(pl, false)?.GetInt(LevelKey, 0) ?? 0;
            return munin ? (lv >> 4) & 0xF : lv & 0xF;
        }

        internal static GameObject ModelOf(Player pl, bool munin)
        {
            Pair pair;
            if (pl == null || !Drawn.TryGetValue(pl, out pair)) return null;
            GameObject g = munin ? pair.Munin : pair.Hugin;
            // A bird that is flying off is no longer treated as the shoulder model, even though
            // Drawn may still hold it.
            return g != null && g.GetComponent<ShoulderFlyOff>() == null ? g : null;
        }

        internal static Transform SpeakerOf(Player pl, bool munin)
        {
            GameObject g = null;
            Pair pair;
            if (pl != null && Drawn.TryGetValue(pl, out pair))
                g = munin ? pair.Munin : pair.Hugin;
            if (g != null && g.activeInHierarchy)
            {
                ShoulderPin pin = g.GetComponent<ShoulderPin>();
                // Null means the bird is sitting on the shoulder, so speech comes from the player.
                // A bird that is out, or leaving, speaks from its own transform.
                if (pin != null && pin.enabled && !pin.OutAway && g.GetComponent<ShoulderFlyOff>() == null) return null;
                return g.transform;
            }
            // No shoulder bird here: the same raven may be flying elsewhere,
            // and a thought is said where the bird can be seen.
            GameObject fly = StrikeFlight.FlyerOf(pl, munin);
            return fly != null && fly.activeInHierarchy ? fly.transform : null;
        }

        // --- the local player's own shoulder birds ----------------------------
        internal static GameObject LocalModel(bool munin)
        {
            Player me = Player.m_localPlayer;
            Pair pair;
            if (me == null || !Drawn.TryGetValue(me, out pair)) return null;
            return munin ? pair.Munin : pair.Hugin;
        }

        internal static ShoulderLife LocalLife(bool munin)
        {
            GameObject go = LocalModel(munin);
            return go != null ? go.GetComponent<ShoulderLife>() : null;
        }


        internal static ShoulderLife LifeOf(Player pl, bool munin)
        {
            Pair pair;
            if (pl == null || !Drawn.TryGetValue(pl, out pair)) return null;
            GameObject go = munin ? pair.Munin : pair.Hugin;
            return go != null ? go.GetComponent<ShoulderLife>() : null;
        }

        // The local bird's own animator, or null while there is no bird.
        internal static Animator LocalAnimator(bool munin)
        {
            Pair pair;
            Player me = Player.m_localPlayer;
            if (me == null || !Drawn.TryGetValue(me, out pair)) return null;
            GameObject go = munin ? pair.Munin : pair.Hugin;
            return go != null ? go.GetComponentInChildren<Animator>() : null;
        }

        // --- build the raven on the shoulder ----------------------------------
        private static GameObject Make(Player pl, bool munin, int level)
        {
            Raven template = Template(munin);
            if (template == null || template.m_visual == null) return null;

            Transform bone = Bone(pl, munin);
            if (bone == null) return null;

            // A raven already visible in flight or on a perch elsewhere is
            // adopted for the shoulder, so departure and arrival stay one
            // continuous object.
            Vector3 fromPos, fromScale;
            Quaternion fromRot;
            GameObject adopted;
            // TakeFrom reports whether the bird lands from somewhere, and where from. `adopted` is
            // set only when an existing object is reused.
            bool landing = Perches.TakeFrom(pl, munin, out fromPos, out fromRot, out fromScale, out adopted);
            GameObject go;
            bool settled = false;
            if (adopted != null)
            {
                go = adopted;
                // DestroyImmediate removes the perch components before the shoulder components are
                // added. A deferred Destroy would leave a perch component and a new ShoulderPin
                // both active for the rest of the frame.
                foreach (PerchFlight pf in go.GetComponents<PerchFlight>()) UnityEngine.Object.DestroyImmediate(pf);
                foreach (PerchLife pl2 in go.GetComponents<PerchLife>()) UnityEngine.Object.DestroyImmediate(pl2);
                foreach (PerchPose pose in go.GetComponents<PerchPose>()) UnityEngine.Object.DestroyImmediate(pose);
                foreach (ShoulderPin pin in go.GetComponents<ShoulderPin>()) UnityEngine.Object.DestroyImmediate(pin);
                foreach (PostBird pb in go.GetComponents<PostBird>()) UnityEngine.Object.DestroyImmediate(pb);
                // If the object already has a ShoulderLife, it is treated as already looking like
                // a shoulder bird and is not reset to the template.
                settled = go.GetComponent<ShoulderLife>() != null;
                if (!settled) Perches.ToTemplate(go, template.m_visual);
                // worldPositionStays is false, so the local pose is kept. ArriveFrom later flies
                // the bird from its old world spot.
                go.transform.SetParent(bone, false);
            }
            else go = UnityEngine.Object.Instantiate(template.m_visual, bone, false);
            go.name = munin ? MuninName : HuginName;
            go.SetActive(true);
            AppearMute.Quiet(go);

            // A shoulder raven must not intercept attacks aimed at the player.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            // Colliders are destroyed on inactive children too (the true argument), so none of
            // them stays behind.
            Shared.RemoveExclamation(template, go);

            // Sized against the template's world scale, then divided by the
            // parent's, so the bone's own scale does not change the bird's size.
            Vector3 parts = template.m_visual.transform.lossyScale;
            // The target world size is the template's world scale times Scale times the level
            // share. For example, Scale 0.3 and share 0.75 give 0.225 of the template.
            Vector3 cap = parts * (Scale * SizeFor(level));
            Vector3 pscale = go.transform.parent.lossyScale;
            // Dividing by the parent's world scale cancels the bone's scale. The 1e-4 floor keeps
            // a zero-scaled bone from dividing by zero, and Abs keeps a mirrored bone from
            // flipping the bird.
            go.transform.localScale = new Vector3(cap.x / Mathf.Max(1e-4f, Mathf.Abs(pscale.x)),
                                                  cap.y / Mathf.Max(1e-4f, Mathf.Abs(pscale.y)),
                                                  cap.z / Mathf.Max(1e-4f, Mathf.Abs(pscale.z)));

            var pin = go.AddComponent<ShoulderPin>();
            pin.Player = pl; pin.Bone = bone; pin.Munin = munin;
            if (!landing)
            {
                // With no perch to come from, the bird appears with the game's fly-in.
                pin.Arrive();
                PuffNote(pl, munin, "appears with the game's fly-in (no perch to come from: " + Perches.NoPerchWhy(pl, munin) + ")");
            }
            // Place the bird on the player's current spot in this same frame.
            pin.LateUpdate();
            if (!landing) Perch(go.GetComponentInChildren<Animator>(), true);

            ShoulderLife life = go.GetComponent<ShoulderLife>();
            if (life == null) life = go.AddComponent<ShoulderLife>();
            life.Init(pl, munin, level);
            pin.Life = life;
            // ArriveFrom comes after life is attached, so the flight from the perch starts with
            // pin.Life already set.
            if (landing) pin.ArriveFrom(fromPos, fromRot, fromScale, adopted != null, settled);
            return go;
        }

        // Logs, for the local player only, how a raven came to appear.
        internal static void PuffNote(Player pl, bool munin, string why)
        {
            if (pl == null || !object.ReferenceEquals(pl, Player.m_localPlayer)
                || Plugin.Instance == null) return;
            Plugin.Instance.Log("Raven puff: " + Plugin.RavenName(munin) + " " + why);
        }

        // Starts the game's own landing clip on the bird's animator.
        internal static void Perch(Animator anim) { Perch(anim, false); }
        internal static void Perch(Animator anim, bool flyIn)
        {
            if (anim == null) return;
            anim.enabled = true;
            anim.applyRootMotion = false;
            anim.cullingMode     = AnimatorCullingMode.CullUpdateTransforms;
            // Put the clip in its first state.
            anim.Rebind();
            anim.Update(0f);
            anim.SetTrigger(flyIn ? "flyin" : "teleportin");
            // Registered here, the trigger is re-armed by Tick until the animator leaves its away
            // state.
            Landing.Add(anim);
            if (flyIn) FlyingIn.Add(anim);
        }

        // --- pink fallback whenever a shader will not run on this graphics card
        private static readonly HashSet<string> PinkTold = new HashSet<string>();

        // Material by material: any shader this card cannot run is replaced by
        // the template's materials for the renderer of the same name.
        private static void FixPink(GameObject go, bool munin)
        {
            if (go == null) return;
            Raven template = Template(munin);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped: only body meshes are repaired.
                if (r is ParticleSystemRenderer) continue;
                Material[] mats = r.sharedMaterials;
                bool bad = false;
                foreach (Material m in mats)
                    if (m != null && (m.shader == null || !m.shader.isSupported
                        || m.shader.name == "Hidden/InternalErrorShader")) { bad = true;
                        // Each material name is logged once for the whole session, even though
                        // FixPink runs every five seconds.
                        if (PinkTold.Add(m.name) && Plugin.Instance != null)
                            Plugin.Instance.LogError("Shoulder " + (munin ? "Munin" : "Hugin") + ": material "
                                + m.name + " has a shader this graphics card cannot run ("
                                + (m.shader != null ? m.shader.name : "none")
                                + "), the game's own goes back on. Template: " + (template != null ? Materials(template.m_visual) : "none")); }
                if (!bad || template == null) continue;
                // Only when the game's own shaders work here.
                foreach (Renderer src in template.m_visual.GetComponentsInChildren<Renderer>(true))
                    if (src.name == r.name && ShadersWork(src.gameObject))
                    { r.sharedMaterials = src.sharedMaterials; break; }
            }
        }
        // The Raven whose body the shoulder ravens copy: the right bird first,
        // then one whose shaders and effects work here, then one using the
        // game's own shaders, then an asset over a live copy. Kept once found.
        internal static Raven Template(bool munin)
        {
            Raven keep = munin ? _munin : _hugin;
            if (keep != null && keep.m_visual != null) return keep;
            Raven best = null;
            int bestScore = -1;
            int pool = 0;
            // FindObjectsOfTypeAll also returns assets and inactive objects, not just live scene
            // ravens.
            foreach (Raven r in Resources.FindObjectsOfTypeAll<Raven>())
            {
                if (r == null || r.m_visual == null) continue;
                if (r.m_isMunin == munin) pool++;
                bool shaded = ShadersWork(r.m_visual) && EffectsWork(r.m_despawnEffect);
                // The weights rank the criteria strictly. The right bird (32) beats every other
                // criterion combined (16 + 8 + 2). Working shaders (16) beat game shaders plus
                // being an asset (10).
                int score = (r.m_isMunin == munin ? 32 : 0) + (shaded ? 16 : 0)
                    + (GameShaders(r.m_visual) ? 8 : 0)
                    + (r.gameObject.scene.IsValid() ? 0 : 2);
                if (score > bestScore) { best = r; bestScore = score; }
            }
            // Only a match for the right bird is cached. A wrong-bird fallback is returned for
            // now, and the search runs again on the next call.
            if (best != null && best.m_isMunin == munin)
            {
                if (munin) _munin = best; else _hugin = best;
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Shoulder " + (munin ? "Munin" : "Hugin") + " copied from "
                        + best.name + (best.gameObject.scene.IsValid()
                            ? " (live, scene " + best.gameObject.scene.name + ")" : " (asset)")
                        + ", " + pool + " found, score " + bestScore + ": "
                        + Materials(best.m_visual));
            }
            return best;
        }

        internal static bool ShadersWork(GameObject go)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && !ShaderWorks(m.shader)) return false;
            return true;
        }
        private static bool ShaderWorks(Shader s)
        {
            return s != null && s.isSupported
                && s.name != "Hidden/InternalErrorShader"
                && !s.name.StartsWith("JVLmock_");
        }
        // A despawn burst drawn by an unsupported shader is the same magenta,
        // just smaller.
        private static bool EffectsWork(EffectList list)
        {
            if (list == null || list.m_effectPrefabs == null) return true;
            foreach (EffectList.EffectData d in list.m_effectPrefabs)
                if (d != null && d.m_prefab != null && !ShadersWork(d.m_prefab)) return false;
            return true;
        }

        // Whether every material uses one of the game's own shaders.
        private static bool GameShaders(GameObject go)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    // A null material is skipped, but a material with no shader disqualifies the
                    // object.
                    if (m.shader == null || (!m.shader.name.StartsWith("Custom/")
                        && !m.shader.name.StartsWith("Lux Lit Particles"))) return false;
                }
            }
            return true;
        }

        internal static string Materials(GameObject go)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null) sb.Append(r.name).Append(" / ").Append(m.name)
                        .Append(" [").Append(m.shader != null ? m.shader.name
                            + (m.shader.isSupported ? "" : ", NOT SUPPORTED") : "no shader").Append("] ");
            return sb.ToString();
        }

        private static Transform Bone(Player pl, bool munin)
        {
            // Prefabs vary; tolerate a few names but fall back to torso bones.
            string[] names = { munin ? MuninBone : HuginBone, munin ? "LeftShoulder" : "RightShoulder", "Spine2", "Spine1" };
            foreach (string n in names)
            {
                if (string.IsNullOrEmpty(n)) continue;
                Transform t = Utils.FindChild(pl.transform, n);
                if (t != null) return t;
            }
            // The bone list is logged only once per session, however many players lack the bone.
            if (!_bonesLogged && Plugin.Instance != null)
            {
                _bonesLogged = true;
                var sb = new System.Text.StringBuilder("Raven shoulder: bone not found. Bones:");
                foreach (Transform t in pl.GetComponentsInChildren<Transform>(true)) sb.Append(' ').Append(t.name);
                Plugin.Instance.Log(sb.ToString());
            }
            return null;
        }
        private static bool _bonesLogged;
    }
}
