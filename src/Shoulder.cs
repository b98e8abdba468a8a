using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The bird on your shoulder: a copy of the Raven the players tamed, drawn for every player
    /// that publishes one. Hugin sits on the right shoulder, Munin on the left.
    ///
    /// He is a copy, not the real Raven, so nothing of his loses its tether and nothing gets saved.
    /// </summary>
    internal static class Shoulder
    {
        private const string Key = "RavenWatch_Shoulder";

        // Hugin in the low four bits, Munin in the next four, so a level over 15 is clipped to 15.
        private const string LevelKey = "RavenWatch_ShoulderLv";
        private const string HuginName = "RavenWatch_ShoulderHugin";
        private const string MuninName = "RavenWatch_ShoulderMunin";

        private static readonly System.Collections.Generic.HashSet<string> HoverEmotes =
            new System.Collections.Generic.HashSet<string>(
                StringComparer.OrdinalIgnoreCase);

        // What each nearby player is wearing, refreshed on a slow tick and read by every frame.
        private static readonly Dictionary<Player, Pair> Drawn = new Dictionary<Player, Pair>();

        private static float _next;

        // Every animator we triggered into the fly-in, kept until it has left "away" and is on its way,
        // or until it is gone: a copy destroyed mid-flight would otherwise sit in this list holding a
        // dead reference forever.
        private static readonly List<Animator> Landing = new List<Animator>();
        private static readonly HashSet<Animator> FlyingIn = new HashSet<Animator>();

        private static int _madeAt = -1;

        private static bool _bonesLogged;

        internal static string HuginBone = "RightShoulder";
        internal static string MuninBone = "LeftShoulder";

        // How large the bird is, as a share of the one he was copied from. Enough of the
        // animal to watch, not so much that the road ahead is hidden behind him.
        internal static float Scale = 0.300f;

        // The floor for his smallest, newest level, as a share of his full size. 1.00 is flat,
        // no difference at all.
        internal static float SmallestShare = 0.56f;

        // Local: right, up a little, and just behind his own centre.
        internal static Vector3 Offset = new Vector3(0.14f, 0.05f, 0f);

        internal static Vector3 Rotation = new Vector3(0f, 180f, 0f);

        // Tilt per bird.
        internal static float HuginTilt = 0f, MuninTilt = 0f;

        /// <summary>
        /// How big a bird of this level is: from the floor at level 1 to full size at the top level,
        /// as a power of the floor, so every step is a visible change.
        /// </summary>
        internal static float SizeFor(int level)
        {
            // Level 1 or below gives t = 0 and the full floor; the top level gives t = 1 and full
            // size. With the floor at 0.56 and a top level of 5, level 3 has t = 0.5 and a size of
            // 0.56^0.5, about 0.75. A top level of 1 or below still divides by 1, never by zero.
            float t = Mathf.Clamp01((Mathf.Max(1, level) - 1) / (float)Mathf.Max(1, Trust.MaxLevel - 1));
            // The floor is held to 0.1..1 first, so a setting of 0 or above 1 cannot make a bird
            // vanish or grow past full size as he levels.
            return Mathf.Pow(Mathf.Clamp(SmallestShare, 0.1f, 1f), 1f - t);
        }

        internal static void SetHoverEmotes(string list)
        {
            HoverEmotes.Clear();
            foreach (string raw in (list ?? "").Split(','))
            {
                string one = raw.Trim().ToLowerInvariant();
                if (one.Length > 0)
                    HoverEmotes.Add(one);
            }
        }

        internal static bool Hovering(Player pl)
        {
            if (pl == null) return false;
            if (pl.IsSleeping()) return true;
            if (pl.IsSitting() && HoverEmotes.Contains("sit"))
                return true;
            if (HoverEmotes.Count == 0) return false;

            ZDO zdo = NetFlag.Zdo(pl);
            if (zdo == null) return false;

            string emote = zdo.GetString(ZDOVars.s_emote, "");
            return emote.Length > 0 && HoverEmotes.Contains(emote);
        }

        internal static GameObject DrawnOf(Player pl, bool munin)
        {
            if (pl == null || !Drawn.TryGetValue(pl, out Pair pair)) return null;
            return munin ? pair.Munin : pair.Hugin;
        }

        internal static void Reset()
        {
            foreach (Pair pair in Drawn.Values)
            {
                Kill(pair.Hugin);
                Kill(pair.Munin);
            }

            Drawn.Clear();
            Landing.Clear();
            FlyingIn.Clear();
            HuginAway = false;
        }

        /// <summary>
        /// Take both off the shoulder and let Tick put them back. The way to show a new size without
        /// logging out.
        /// </summary>
        internal static void Redraw()
        {
            foreach (Pair pair in Drawn.Values)
            {
                Kill(pair.Hugin);
                Kill(pair.Munin);

                pair.Hugin = null;
                pair.Munin = null;
            }

            _next = 0f;
        }

        // The current settings as words, for the toast after you change one.
        internal static string Describe()
        {
            return Lang.F("розмір {0}, зсув {1}, поворот {2}, нахил Хугін {3}°, Мунін {4}°",
                Scale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                V(Offset), V(Rotation),
                HuginTilt.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                MuninTilt.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        }

        static string V(Vector3 v)
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            return v.x.ToString("0.##", c) + " " + v.y.ToString("0.##", c) + " " + v.z.ToString("0.##", c);
        }

        internal static void Publish(Player p, bool hugin, bool munin, int huginLevel, int muninLevel)
        {
            ZDO zdo = NetFlag.Zdo(p, true);
            if (zdo == null) return;

            // Hugin away is an absent bird, not a reason to hide Munin. The
            // flag keeps its bits exactly as they were (2 alone is Munin, 3 is both).
            int bits = (hugin && !HuginAway ? 1 : 0) | (munin ? 2 : 0);
            if (zdo.GetInt(Key, 0) != bits)
            {
                zdo.Set(Key, bits);
                // Zeroing _next makes the next Tick run the full pass at once rather than up to
                // half a second later.
                _next = 0f;   // let them appear or leave right away on the client that changed it
            }

            // A peer rebuilds from this on his own tick, so without the write a level-up stays
            // invisible to him.
            int level = Mathf.Clamp(huginLevel, 0, 15) | (Mathf.Clamp(muninLevel, 0, 15) << 4);
            if (zdo.GetInt(LevelKey, 0) != level)
                zdo.Set(LevelKey, level);
        }

        internal static bool Arrived(Player p, bool munin)
        {
            if (p == null) return false;

            // Until our own world is ready no bird is drawn, and counting "no bird" as having
            // arrived then would be wrong.
            if (p == _me && !_ready) return false;

            GameObject go = ModelOf(p, munin);
            if (go == null) return true;
            ShoulderPin pin = go.GetComponent<ShoulderPin>();
            return pin == null || !pin.Arriving;
        }

        internal static void Tick()
        {
            // Everything below runs at most twice a second, not every frame.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            long s = Perf.On ? Perf.Now : 0;
            Senses.Tick();
            if (Perf.On) Perf.Step("Senses.Tick", s);

            long rp = Perf.On ? Perf.Now : 0;
            Perches.Sweep();
            if (Perf.On) Perf.Step("Perches.Sweep", rp);

            long rg = Perf.On ? Perf.Now : 0;
            GraveRavens.Tick();
            if (Perf.On) Perf.Step("GraveRavens.Tick", rg);

            long bb = Perf.On ? Perf.Now : 0;
            BlackBox.Ensure();
            if (Perf.On) Perf.Step("BlackBox.Ensure", bb);

            long jo = Perf.On ? Perf.Now : 0;
            RavenJournal.Watch();
            if (Perf.On) Perf.Step("RavenJournal.Watch", jo);

            long ro = Perf.On ? Perf.Now : 0;
            Outing.Tick();
            if (Perf.On) Perf.Step("Outing.Tick", ro);

            long ord = Perf.On ? Perf.Now : 0;
            Orders.Tick();
            if (Perf.On) Perf.Step("Orders.Tick", ord);

            long erT = Perf.On ? Perf.Now : 0;
            Errands.Tick();
            if (Perf.On) Perf.Step("Errands.Tick", erT);

            // Before Post.
            long fets = Perf.On ? Perf.Now : 0;
            RavenFetch.Visuals();
            if (Perf.On) Perf.Step("RavenFetch.Visuals", fets);

            long po = Perf.On ? Perf.Now : 0;
            Post.Tick();
            if (Perf.On) Perf.Step("Post.Tick", po);

            long l2 = Perf.On ? Perf.Now : 0;
            Quirks.Tick();
            if (Perf.On) Perf.Step("Quirks.Tick", l2);

            long gt = Perf.On ? Perf.Now : 0;
            GearFx.Tick();
            if (Perf.On) Perf.Step("GearFx.Tick", gt);

            long bs = Perf.On ? Perf.Now : 0;
            Trust.WatchStones(Player.m_localPlayer);
            if (Perf.On) Perf.Step("Trust.WatchStones", bs);

            long asc = Perf.On ? Perf.Now : 0;
            AnimDirector.Schedule();
            if (Perf.On) Perf.Step("AnimDirector.Schedule", asc);

            // The material check runs on its own five-second clock inside the half-second tick.
            if (Time.time >= _nextMatCheck)
            {
                long pk = Perf.On ? Perf.Now : 0;
                _nextMatCheck = Time.time + 5f;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null) continue;
                    FixPink(ModelOf(p, false), false);
                    FixPink(ModelOf(p, true), true);
                }
                if (Perf.On) Perf.Step("Shoulder.FixPink", pk);
            }

            // A different local player, or none, means a new world, so readiness starts over.
            Player me = Player.m_localPlayer;
            if (me != _me)
            {
                _me = me;
                _meSince = Time.time;   // a fresh world, so wait all over again
                _ready = false;
            }
            if (me != null && !_ready)
            {
                // While teleporting the area is still unloaded: stay off and wait for our ground to exist.
                if (me.IsTeleporting() || (ZNetScene.instance != null && !ZNetScene.instance.IsAreaReady(me.transform.position)))
                    _meSince = Time.time;
                else if (Time.time - _meSince >= ArriveDelay)
                    _ready = true;
            }

            // Nothing is drawn until the local world has stood ready for ArriveDelay seconds.
            if (me == null || !_ready) return;

            // Drop copies whose player is gone.
            List<Player> drop = null;
            // Unity reports destroyed players as null, so they are collected first and removed
            // after the loop, because a dictionary cannot change while it is enumerated.
            foreach (Player pk in Drawn.Keys)
            {
                if (pk == null)
                {
                    if (drop == null) drop = new List<Player>();
                    drop.Add(pk);
                }
            }
            if (drop != null)
                foreach (Player pk in drop)
                    Drawn.Remove(pk);

            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                ZDO zdo = NetFlag.Zdo(p);
                int flags = zdo != null ? zdo.GetInt(Key, 0) : 0;
                int levelFlags = zdo != null ? zdo.GetInt(LevelKey, 0) : 0;

                if (!Drawn.TryGetValue(p, out Pair pair))
                {
                    // A player who has never published a bird gets no entry, so Drawn only holds
                    // players who showed one at some point.
                    if (flags == 0) continue;

                    pair = new Pair();
                    Drawn[p] = pair;
                }

                // A published size change is shown by taking the copy down and drawing it again.
                int huginLv = levelFlags & 0xF;
                int muninLv = (levelFlags >> 4) & 0xF;
                // The rebuild only runs while the bird is still published as wanted. An unwanted
                // one goes through Keep's fly-off instead of vanishing in place.
                if (pair.Hugin != null && pair.HuginLv != huginLv && (flags & 1) != 0)
                {
                    Kill(pair.Hugin);
                    pair.Hugin = null;
                }
                if (pair.Munin != null && pair.MuninLv != muninLv && (flags & 2) != 0)
                {
                    Kill(pair.Munin);
                    pair.Munin = null;
                }

                // Keep makes at most one new bird a frame, so either copy may come back null here
                // and is drawn on a later tick.
                pair.Hugin = Keep(p, pair.Hugin, (flags & 1) != 0, false, huginLv);
                pair.Munin = Keep(p, pair.Munin, (flags & 2) != 0, true, muninLv);
                // The level is stored even when no copy was made yet. The copy drawn later uses
                // the level it was given at Make, which matches this one.
                pair.HuginLv = huginLv;
                pair.MuninLv = muninLv;

                if (zdo != null)
                {
                    long od = Slow.Start();
                    Outfits.Dress(pair.Hugin, Outfits.CodeOn(zdo, false));
                    Outfits.Dress(pair.Munin, Outfits.CodeOn(zdo, true));
                    Slow.End(od, "raven outfits");

                    // After Outfits.
                    RavenWear.Dress(pair.Hugin, false, zdo.GetString("RavenWatch_WearH", ""));
                    RavenWear.Dress(pair.Munin, true, zdo.GetString("RavenWatch_WearM", ""));
                }
            }

            // The landing animation runs to its own end, so no fixed delay guesses at it.
            for (int i = Landing.Count - 1; i >= 0; i--)
            {
                Animator anim = Landing[i];
                // A destroyed animator compares equal to null in Unity, so the dropped copy is
                // removed from both lists here.
                if (anim == null)
                {
                    Landing.RemoveAt(i);
                    FlyingIn.Remove(anim);
                    continue;
                }
                // A bird still in or entering an "away" state gets the trigger again on every tick
                // until the animator leaves it. The kind of arrival it started with is kept
                // through FlyingIn.
                if (anim.isInitialized && (anim.GetCurrentAnimatorStateInfo(0).IsTag("away") || anim.GetNextAnimatorStateInfo(0).IsTag("away")))
                {
                    anim.SetTrigger(FlyingIn.Contains(anim) ? "flyin" : "teleportin");
                    continue;
                }
                Landing.RemoveAt(i);
                FlyingIn.Remove(anim);
            }
        }

        private static GameObject Keep(Player pl, GameObject current, bool want, bool munin, int level)
        {
            if (!want)
            {
                FlyOff(current, munin);
                return null;
            }

            // An existing copy is kept as is. A size change is handled by Tick killing it before
            // this call.
            if (current != null) return current;

            // One new bird a frame, however many are wanted at once: making several in the same
            // frame is a visible freeze at the very moment the world is loading around you.
            if (_madeAt == Time.frameCount) return null;
            _madeAt = Time.frameCount;

            long s = Slow.Start();
            GameObject made = Make(pl, munin, level);
            Slow.End(s, (munin ? "Munin" : "Hugin") + " drawn on the shoulder");
            return made;
        }

        private static void Kill(GameObject g)
        {
            if (g != null) UnityEngine.Object.Destroy(g);
        }

        // Out without waiting for a flight, for a bird being put straight back: the level does not
        // change, so nothing rebuilds it for us.
        internal static bool Respawn(Player pl, bool munin)
        {
            if (pl == null || !Drawn.TryGetValue(pl, out Pair pair)) return false;

            GameObject old = munin ? pair.Munin : pair.Hugin;
            if (old == null) return false;

            Kill(old);
            if (munin) pair.Munin = null; else pair.Hugin = null;
            _next = 0f;
            return true;
        }

        private static void FlyOff(GameObject g, bool munin)
        {
            if (g == null) return;

            // Already leaving.
            if (g.GetComponent<ShoulderFlyOff>() != null || g.GetComponent<PerchFlight>() != null) return;

            ShoulderPin pin = g.GetComponent<ShoulderPin>();
            ShoulderLife life = g.GetComponent<ShoulderLife>();

            Animator anim = g.GetComponentInChildren<Animator>();
            // Removing the animator here stops Tick from re-triggering a fly-in on a bird that is
            // leaving.
            if (anim != null) Landing.Remove(anim);   // it is no longer on its way to the shoulder

            if (pin != null && pin.Player != null) SkinGuard.Fix(pin.Player.GetComponent<VisEquipment>());
            // PostBird and then Perches get first claim on the departing bird. The default fly-off
            // below is used only when neither takes him.
            if (PostBird.TakeOff(g, pin, life, munin)) return;

            // A perch takes the flight over from where he is.
            if (Perches.FlyTo(g, pin, life, munin)) return;

            ShoulderFlyOff fly = g.AddComponent<ShoulderFlyOff>();
            fly.Pin = pin;
            fly.Life = life;
            fly.Anim = anim;
            fly.Owner = pin != null ? pin.Player : null;
            fly.Side = pin != null && pin.Player != null
                ? pin.Player.transform.right * (munin ? -1f : 1f)
                : Vector3.zero;
            fly.Fwd = pin != null && pin.Player != null
                ? Vector3.ProjectOnPlane(pin.Player.transform.forward, Vector3.up).normalized
                : Vector3.zero;

            // A bird already in the air leaves at once; one seated waits a moment first.
            fly.Munin = munin;
            fly.Motor = RavenMotor.Of(g, munin, pin != null ? pin.Player : null);
            bool settled = fly.Motor != null && fly.Motor.Airborne;
            // A bird already in the air has no seat to lift from, so he skips the delay.
            fly.Wait = settled ? 0f : ShoulderFlyOff.Delay;

            AnimDirector.Take(g, RavenAct.FlyOff, fly, "leaves the shoulder");

            // An airborne bird's pin is turned off at once so it stops pulling him back to the
            // bone while he leaves.
            if (settled && pin != null) pin.enabled = false;
        }

        internal static bool Settled(Player pl, bool munin, float seconds)
        {
            GameObject g = ModelOf(pl, munin);
            if (g == null || !g.activeInHierarchy) return false;
            ShoulderPin pin = g.GetComponent<ShoulderPin>();
            if (pin == null || !pin.enabled || pin.InAir || pin.Landing) return false;
            if (AnimDirector.Of(g) != RavenAct.Sit) return false;
            return Time.time - pin.CalmSince >= seconds;
        }

        /// <summary>
        /// Sitting somewhere it may be taken from: on your shoulder, not arriving, not flying.
        /// </summary>
        internal static bool Free(Player pl, bool munin)
        {
            GameObject g = ModelOf(pl, munin);
            if (g == null || !g.activeInHierarchy) return false;
            ShoulderPin pin = g.GetComponent<ShoulderPin>();
            if (pin == null || !pin.enabled || pin.Arriving) return false;

            RavenAct act = AnimDirector.Of(g);
            // This relies on the RavenAct order: every act up to Hover counts as sitting, except
            // Arrive.
            return act != RavenAct.Arrive && act <= RavenAct.Hover;
        }

        /// <summary>
        /// How far off your shoulder he is, in the words a sentence can say it: "to fly to you" for
        /// a flight to land him, "already flying" for anything else in the air. Null on the shoulder.
        /// </summary>
        internal static string AirWord(Player pl, bool munin)
        {
            GameObject g = ModelOf(pl, munin);
            if (g == null || !g.activeInHierarchy) return null;

            RavenAct act = AnimDirector.Of(g);
            if (act == RavenAct.Arrive) return Lang.T("летить до тебе");
            if (act != RavenAct.Sit && act != RavenAct.Land && act != RavenAct.Hover)
                return Lang.T("у польоті");

            return null;
        }

        /// <summary>
        /// On your shoulder: standing, landing or hovering there. Arriving and flying off/away stay out.
        /// </summary>
        internal static bool Present(Player pl, bool munin)
        {
            GameObject g = ModelOf(pl, munin);
            if (g == null || !g.activeInHierarchy) return false;
            ShoulderPin pin = g.GetComponent<ShoulderPin>();
            if (pin == null || !pin.enabled) return false;

            RavenAct act = AnimDirector.Of(g);
            return act == RavenAct.Sit || act == RavenAct.Land || act == RavenAct.Hover;
        }

        // Why a bird cannot be dressed right now, or null when he is on the shoulder: say so,
        // instead of leaving the copy on screen looking unchanged.
        internal static string NotOnShoulder(Player p, bool munin)
        {
            ItemDrop.ItemData have = Trust.Worn(munin);
            string bird = Plugin.RavenName(munin);
            if (p == null || have == null)
                return Lang.F("{0} не сидить у тебе на плечі.", bird);

            if (Perches.OnSpot(have))
                return Lang.F("{0} сидить не на тобі. Поклич його на плече, тоді й перевдягнеш.", bird);

            if (Perches.On(have))
                return Lang.F("{0} сидить на жердині. Поклич його на плече, тоді й перевдягнеш.", bird);

            if (Trust.Away(have))
                return Lang.F("{0} зараз далеко. Речі й руни — коли повернеться на плече.", bird);

            string busy;
            if (RavenSkills.OffShoulder(p, munin, out busy))
                return Lang.F("{0} зараз не на плечі ({1}). Речі й руни — коли сяде.", bird, busy);

            if (!Present(p, munin))
                return Lang.F("{0} зараз не на плечі. Речі й руни — коли сяде.", bird);

            return null;
        }

        internal static int LevelOn(Player pl, bool munin)
        {
            ZDO zdo = NetFlag.Zdo(pl);
            if (zdo == null) return 0;
            int packed = zdo.GetInt(LevelKey, 0);
            return munin ? (packed >> 4) & 0xF : packed & 0xF;
        }

        internal static GameObject ModelOf(Player pl, bool munin)
        {
            if (pl == null || !Drawn.TryGetValue(pl, out Pair pair)) return null;
            GameObject g = munin ? pair.Munin : pair.Hugin;
            // A bird flying off is treated as absent, even while his copy still exists.
            return g != null && g.GetComponent<ShoulderFlyOff>() == null ? g : null;
        }

        // Where a call should come from while the raven is off the shoulder: his copy, or, when
        // there is none to be seen, the body that is doing his task. Null while he sits on the
        // shoulder or neither is to be seen, and the caller falls back.
        internal static Transform SpeakerOf(Player pl, bool munin)
        {
            GameObject bird = null;
            if (pl != null && Drawn.TryGetValue(pl, out Pair pair))
                bird = munin ? pair.Munin : pair.Hugin;

            if (bird != null && bird.activeInHierarchy)
            {
                ShoulderPin pin = bird.GetComponent<ShoulderPin>();
                // A bird seated and pinned gives null so the caller falls back. One flying off or
                // out away speaks from his own copy.
                if (pin != null && pin.enabled && !pin.OutAway && bird.GetComponent<ShoulderFlyOff>() == null)
                    return null;

                return bird.transform;
            }

            GameObject flyer = StrikeFlight.FlyerOf(pl, munin);
            return flyer != null && flyer.activeInHierarchy ? flyer.transform : null;
        }

        internal static GameObject LocalModel(bool munin)
        {
            if (Player.m_localPlayer == null || !Drawn.TryGetValue(Player.m_localPlayer, out Pair pair))
                return null;

            return munin ? pair.Munin : pair.Hugin;
        }

        internal static ShoulderLife LocalLife(bool munin)
        {
            GameObject go = LocalModel(munin);
            return go != null ? go.GetComponent<ShoulderLife>() : null;
        }

        internal static ShoulderLife LifeOf(Player pl, bool munin)
        {
            if (pl == null || !Drawn.TryGetValue(pl, out Pair pair)) return null;
            GameObject go = munin ? pair.Munin : pair.Hugin;
            return go != null ? go.GetComponent<ShoulderLife>() : null;
        }

        internal static Animator LocalAnimator(bool munin)
        {
            if (Player.m_localPlayer == null || !Drawn.TryGetValue(Player.m_localPlayer, out Pair pair))
                return null;

            GameObject go = munin ? pair.Munin : pair.Hugin;
            return go != null ? go.GetComponentInChildren<Animator>() : null;
        }

        private static GameObject Make(Player pl, bool munin, int level)
        {
            Raven raven = Template(munin);
            // Null here leaves the slot empty, and Tick tries again on its next pass.
            if (raven == null || raven.m_visual == null) return null;

            Transform bone = Bone(pl, munin);
            if (bone == null) return null;

            // A copy off a perch keeps his own body: you see him leave the perch and wing to your
            // shoulder, not blink into being on it.
            bool fromPerch = Perches.TakeFrom(pl, munin, out Vector3 heldAt, out Quaternion heldTurn,
                out Vector3 heldSide, out GameObject keep);
            GameObject go;
            bool reuse = false;

            if (keep != null)
            {
                go = keep;
                // DestroyImmediate is used rather than Destroy, so the old perch components are
                // gone before the new ShoulderPin is added in this same call.
                foreach (PerchFlight stale in go.GetComponents<PerchFlight>()) UnityEngine.Object.DestroyImmediate(stale);
                foreach (PerchLife stale in go.GetComponents<PerchLife>()) UnityEngine.Object.DestroyImmediate(stale);
                foreach (PerchPose stale in go.GetComponents<PerchPose>()) UnityEngine.Object.DestroyImmediate(stale);

                // A placement left over from earlier is keyed to a player and a raven that may be
                // gone by now: if it were kept he would be re-seated by it on top of this one.
                foreach (ShoulderPin stale in go.GetComponents<ShoulderPin>()) UnityEngine.Object.DestroyImmediate(stale);

                foreach (PostBird stale in go.GetComponents<PostBird>()) UnityEngine.Object.DestroyImmediate(stale);

                reuse = go.GetComponent<ShoulderLife>() != null;
                // A perch body with no ShoulderLife was never a shoulder copy, so it is reset to
                // the template first.
                if (!reuse)
                    Perches.ToTemplate(go, raven.m_visual);

                go.transform.SetParent(bone, false);
            }
            else
            {
                go = UnityEngine.Object.Instantiate(raven.m_visual, bone, false);
            }
            go.name = munin ? MuninName : HuginName;
            go.SetActive(true);
            AppearMute.Quiet(go);

            // Nothing of his must catch the weapon within reach of a strike.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);

            // The copy is cloned from the live Raven, exclamation mark and all: remove it here on the
            // copy rather than on the source.
            Shared.RemoveExclamation(raven, go);

            float share = SizeFor(level);
            // The scale is worked out in world terms and then divided by the parent's scale, so
            // the bone's own scale does not change the size. For example, a template at 1, Scale
            // 0.3 and share 0.75 under a bone scaled 0.5 gives a local scale of 0.225 / 0.5 =
            // 0.45.
            Vector3 target = raven.m_visual.transform.lossyScale * (Scale * share);
            // The 0.0001 guard keeps a zero-scaled bone from causing a divide by zero.
            Vector3 p = go.transform.parent.lossyScale;
            go.transform.localScale = new Vector3(
                target.x / Mathf.Max(0.0001f, Mathf.Abs(p.x)),
                target.y / Mathf.Max(0.0001f, Mathf.Abs(p.y)),
                target.z / Mathf.Max(0.0001f, Mathf.Abs(p.z)));

            ShoulderPin pin = go.AddComponent<ShoulderPin>();
            pin.Player = pl;
            pin.Bone = bone;
            pin.Munin = munin;

            bool itsOwn = object.ReferenceEquals(pl, Player.m_localPlayer);

            // No perch to come from: he appears with the game's fly-in. The one exception is our own
            // bird put back just after being taken off, who comes back already seated.
            bool seatedNow = !fromPerch && itsOwn && TakeSeated(munin);
            if (!fromPerch && !seatedNow)
            {
                pin.Arrive();   // he appears with the game's own fly-in
                PuffNote(pl, munin, "appears with the game's fly-in (no perch to come from: " + Perches.NoPerchWhy(pl, munin) + ")");
            }
            // This places the copy on the shoulder in this same frame, so it is never shown for a
            // frame at the bone's origin.
            pin.LateUpdate();   // and already where he is to be

            // A bird from a perch keeps his current animation. Only new ones are rebound and
            // triggered.
            if (!fromPerch) Perch(go.GetComponentInChildren<Animator>(), !seatedNow);

            ShoulderLife life = go.GetComponent<ShoulderLife>();
            // A reused perch body may already carry a ShoulderLife, and Init then resets it rather
            // than adding a second.
            if (life == null)
                life = go.AddComponent<ShoulderLife>();
            life.Init(pl, munin, level);
            pin.Life = life;

            // A bird off a perch flies in from where he sat.
            if (fromPerch)
                pin.ArriveFrom(heldAt, heldTurn, heldSide, keep != null, reuse);

            return go;
        }

        // Which bird, and why he was put back with the game's fly-in. Only for your own copy.
        internal static void PuffNote(Player pl, bool munin, string why)
        {
            if (pl == null || !object.ReferenceEquals(pl, Player.m_localPlayer) || Plugin.Instance == null)
                return;

            Plugin.Instance.Log("Raven puff: " + Plugin.RavenName(munin) + " " + why);
        }

        // Until when the next copy of each bird is put back already seated instead of flying in.
        private static readonly float[] _seatedUntil = new float[2];

        /// <summary>
        /// The next copy of this bird drawn within SeatedWithin seconds comes back already seated.
        /// </summary>
        internal static void SeatedNext(bool munin) { _seatedUntil[munin ? 1 : 0] = Time.time + SeatedWithin; }

        internal static float SeatedWithin = 5f;

        private static bool TakeSeated(bool munin)
        {
            int i = munin ? 1 : 0;
            // The window is kept as a time per bird, and 0 means none is pending.
            if (Time.time >= _seatedUntil[i]) return false;
            _seatedUntil[i] = 0f;
            return true;
        }

        internal static void Perch(Animator anim)
        {
            Perch(anim, false);
        }

        /// <summary>
        /// Starts the copy's arrival animation from a clean state: the fly-in with flyIn,
        /// otherwise a teleport.
        /// </summary>
        internal static void Perch(Animator anim, bool flyIn)
        {
            if (anim == null) return;

            anim.enabled = true;
            anim.applyRootMotion = false;

            // Culling only the transform updates keeps the state machine running off screen, so
            // the away-tag check in Tick keeps seeing real states.
            anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            // Rebind and Update(0) clear any leftover state before the trigger, so an old state
            // cannot swallow it.
            anim.Rebind();
            anim.Update(0f);

            anim.SetTrigger(flyIn ? "flyin" : "teleportin");

            // Cleaned up once the animation has run its course.
            Landing.Add(anim);
            if (flyIn) FlyingIn.Add(anim);
        }

        // Materials already reported, so each one is logged once.
        private static readonly HashSet<string> PinkTold = new HashSet<string>();

        // A material whose shader this graphics card will not run gets the template's materials back,
        // from the renderer of the same name.
        private static void FixPink(GameObject go, bool munin)
        {
            if (go == null) return;

            Raven source = Template(munin);

            // Into a list we keep, so the check does not allocate every time.
            go.GetComponentsInChildren<Renderer>(true, PinkScan);
            foreach (Renderer r in PinkScan)
            {
                // A particle renderer's shader is legitimately not among the ones checked here.
                if (r is ParticleSystemRenderer) continue;

                Material[] mats = r.sharedMaterials;
                bool replaced = false;
                foreach (Material m in mats)
                {
                    if (m == null) continue;
                    // The error shader is checked by name as well, because it can report itself as
                    // supported.
                    if (m.shader == null || !m.shader.isSupported || m.shader.name == "Hidden/InternalErrorShader")
                    {
                        replaced = true;
                        // Each material name is logged once for the whole session, across all
                        // players and both birds.
                        if (PinkTold.Add(m.name) && Plugin.Instance != null)
                            Plugin.Instance.LogError("Shoulder " + (munin ? "Munin" : "Hugin") + ": material " + m.name
                                + " has a shader this graphics card cannot run (" + (m.shader != null ? m.shader.name : "none")
                                + "), the game's own goes back on. Template: " + (source != null ? Materials(source.m_visual) : "none"));
                    }
                }
                // The donor is matched by renderer name, and its materials are used only if all of
                // its own shaders run.
                if (!replaced || source == null) continue;

                foreach (Renderer donor in source.m_visual.GetComponentsInChildren<Renderer>(true))
                {
                    if (donor.name == r.name && ShadersWork(donor.gameObject))
                    {
                        r.sharedMaterials = donor.sharedMaterials;
                        break;
                    }
                }
            }
        }

        private static readonly List<Renderer> PinkScan = new List<Renderer>();

        private static Raven _hugin;
        private static Raven _munin;

        private static float _nextMatCheck;

        internal static Raven Template(bool munin)
        {
            Raven have = munin ? _munin : _hugin;
            // The template is cached only once the right bird is found. A fallback of the other
            // bird is searched for again on every call.
            if (have != null && have.m_visual != null) return have;

            // Rated, not simply the first: the right bird first, then one whose shaders and effects
            // work, then one wearing the game's own shaders, then a prefab asset over a live copy.
            Raven best = null;
            int bestRank = -1;
            int haveMatch = 0;
            foreach (Raven r in Resources.FindObjectsOfTypeAll<Raven>())
            {
                if (r == null || r.m_visual == null) continue;
                if (r.m_isMunin == munin) haveMatch++;

                // A template with a broken material may also carry broken effects.
                bool work = ShadersWork(r.m_visual) && EffectsWork(r.m_despawnEffect);
                // The weights are chosen so each rule outranks all the ones after it put together:
                // 32 > 16 + 8 + 2, and so on. Any bird of the right kind therefore beats every
                // bird of the other kind.
                int rank = (r.m_isMunin == munin ? 32 : 0) + (work ? 16 : 0)
                    + (GameShaders(r.m_visual) ? 8 : 0) + (r.gameObject.scene.IsValid() ? 0 : 2);
                if (rank > bestRank) { best = r; bestRank = rank; }
            }

            if (best != null && best.m_isMunin == munin)
            {
                if (munin) _munin = best; else _hugin = best;
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Shoulder " + (munin ? "Munin" : "Hugin") + " copied from " + best.name
                        + (best.gameObject.scene.IsValid() ? " (live, scene " + best.gameObject.scene.name + ")" : " (asset)")
                        + ", " + haveMatch + " found, score " + bestRank + ": " + Materials(best.m_visual));
            }

            return best;
        }

        /// <summary>
        /// Every shader this model's renderers ask for is one this graphics card runs.
        /// </summary>
        internal static bool ShadersWork(GameObject go)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && !ShaderWorks(m.shader)) return false;

            return true;
        }

        /// <summary>
        /// A shader this graphics card is willing to run: not missing, not the error shader, and not
        /// a mock placeholder.
        /// </summary>
        private static bool ShaderWorks(Shader s)
        {
            return s != null && s.isSupported
                && s.name != "Hidden/InternalErrorShader"
                && !s.name.StartsWith("JVLmock_");
        }

        /// <summary>
        /// Every shader a template's effect prefabs point at must run here. No effect
        /// list at all counts as fine.
        /// </summary>
        private static bool EffectsWork(EffectList list)
        {
            if (list == null || list.m_effectPrefabs == null) return true;

            foreach (EffectList.EffectData e in list.m_effectPrefabs)
                if (e != null && e.m_prefab != null && !ShadersWork(e.m_prefab))
                    return false;

            return true;
        }

        /// <summary>
        /// True when every material on the tree still has one of the game's own Custom/ shaders (or
        /// the Lux Lit Particles family). A mild tie-break only.
        /// </summary>
        private static bool GameShaders(GameObject go)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && (m.shader == null
                        || (!m.shader.name.StartsWith("Custom/") && !m.shader.name.StartsWith("Lux Lit Particles"))))
                        return false;

            return true;
        }

        internal static string Materials(GameObject go)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null)
                        s.Append(r.name).Append(" / ").Append(m.name)
                            .Append(" [").Append(m.shader != null ? m.shader.name + (m.shader.isSupported ? "" : ", NOT SUPPORTED") : "no shader").Append("] ");
            return s.ToString();
        }

        /// <summary>
        /// Local offset from the shoulder joint for this player's Hugin or Munin.
        /// </summary>
        internal static Vector3 SeatOff(Player pl, bool munin)
        {
            Vector3 fwd = Vector3.ProjectOnPlane(pl.transform.forward, Vector3.up);
            // When the player looks straight up or down, the flat forward is near zero and the
            // heading falls back to identity rather than a NaN rotation.
            Quaternion heading = fwd.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(fwd.normalized, Vector3.up) : Quaternion.identity;

            // Munin mirrors only the sideways part of the offset.
            Vector3 off = munin ? new Vector3(-Offset.x, Offset.y, Offset.z) : Offset;
            // The offset grows with the player's x scale only.
            return heading * (off * pl.transform.localScale.x);
        }

        /// <summary>
        /// World point where this player's Hugin or Munin should stand: seat offset and lift.
        /// </summary>
        internal static Vector3 SeatPoint(Player pl, bool munin, Transform bone)
        {
            Vector3 at = bone.position + SeatOff(pl, munin);
            // PerchDrop lowers the seat slightly below the fitted lift.
            return at + Vector3.up * (ShoulderFit.Lift(pl, munin, at) - PerchDrop);
        }

        internal static float PerchDrop = 0.02f;

        internal static Transform Bone(Player pl, bool munin)
        {
            string[] candidates = new string[]
            {
                munin ? MuninBone : HuginBone,
                munin ? "LeftShoulder" : "RightShoulder",
                "Spine2", "Spine1"
            };

            foreach (string name in candidates)
            {
                if (string.IsNullOrEmpty(name)) continue;

                Transform t = BodyClips.SkeletonBone(pl, pl.transform, name);
                if (t != null) return t;
            }

            // The list of bones is logged once per session, even though the lookup fails on every
            // call.
            if (!_bonesLogged && Plugin.Instance != null)
            {
                _bonesLogged = true;
                var bones = new System.Text.StringBuilder("Raven shoulder: bone not found. Bones:");
                foreach (Transform t in pl.GetComponentsInChildren<Transform>(true))
                    bones.Append(' ').Append(t.name);
                Plugin.Instance.Log(bones.ToString());
            }

            return null;
        }

        internal static bool HuginAway;

        // How long the shoulder waits after your own player first exists, with the ground under
        // him ready, before the birds are drawn.
        internal static float ArriveDelay = 10f;

        internal static float TurnFollowHugin = 4f, TurnFollowMunin = 7f;

        internal static float RideTilt = 0.30f;

        internal static float RideLift = 1.20f;

        internal static float RideMax = 12f;

        internal static float RideSettle = 6f;
        internal static float RideFollow = 14f;

        private static bool _ready;
        private static Player _me;
        private static float _meSince;

        private sealed class Pair
        {
            public GameObject Hugin;
            public GameObject Munin;
            /// <summary>
            /// -1 never matches a packed level of 0 to 15, so the first comparison always counts as
            /// a change.
            /// </summary>
            public int HuginLv = -1, MuninLv = -1;
        }
    }
}
