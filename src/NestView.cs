using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>The Raven Nest / Odin's Nest. Two zones on its body:
    ///  * <b>seat</b> (<c>box:top</c>, the lit nook under the awning): a <see cref="SeatZone"/>
    ///    where ravens perch.
    ///  * <b>bowl</b> (<see cref="NestBowl"/>, <c>box:bowl</c>, the unlit lowest band): the egg bowl.
    /// Besides these, a <b>caw</b> nudge, a dust puff and a spark cloud.
    /// Every raven here <b>glows warm</b> while serving a player's errand (ZDO long
    /// <c>RavenWatch_odinGlow</c> = the served player's id, set by the owner via RPC
    /// <c>RavenWatch_NestGlow</c>; it lights up while that player is near and one of their
    /// ravens sits here).</summary>
    // Left out of the build: 002_WeldaVex/src/Ownership.cs holds the built one, the fullest, with the
    // SendTrialGlow that the built Trial (002) needs.
#if WELDAVEX_OLD_COPY
    internal sealed class NestView : MonoBehaviour
    {
        /// <summary>
        /// The ZDO key every client reads in Update. It holds the served player's id, and 0 means
        /// no glow.
        /// </summary>
        internal const string GlowKey = "RavenWatch_odinGlow";
        /// <summary>
        /// The RPC name registered in Awake and sent by SendGlow. Both ends must use the same
        /// string.
        /// </summary>
        private const string RpcGlow = "RavenWatch_NestGlow";

        /// <summary>
        /// Every live nest view, added in Awake and removed in OnDestroy, so a destroyed nest
        /// leaves the list.
        /// </summary>
        internal static readonly List<NestView> All = new List<NestView>();
        /// <summary>
        /// The base intensity of the glow light. Update makes it flicker by ±22%, so 1.92 swings
        /// between about 1.50 and 2.34.
        /// </summary>
        internal static float GlowLight = 1.92f; // dev-tunable, per Odin's raven

        private ZNetView _nv;
        private Perches.Def _def;
        private PerchView _perch;
        private GameObject _glow;
        private Light _light;
        private float _next;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _perch = GetComponent<PerchView>();
            // _def may be null when the prefab name has no perch definition. Name falls back to a
            // fixed title in that case.
            _def = Perches.DefOf(Utils.GetPrefabName(gameObject));
            // The view is added before the zones are bound, so it stays listed even when the model
            // has no zones.
            All.Add(this);
            // The RPC is registered only when a ZDO exists. Without one, glow requests never reach
            // this view.
            if (_nv != null && _nv.GetZDO() != null)
                _nv.Register<long, bool>(RpcGlow, OnGlow);
            // The model's two zones: the LIT nook is the cap (seat under the awning), the
            // UNLIT lowest band is the bowl (egg/take UI): box:top, box:bowl.
            int bound = 0;
            // Passing true includes inactive children, so zones under disabled parts still get
            // their components.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                // Zone names are matched exactly. A renamed child gets no SeatZone or NestBowl.
                if (n == "box:top")
                {
                    SeatZone seat = t.gameObject.AddComponent<SeatZone>();
                    seat.Perch = _perch;
                    seat.Nest = this;
                    // A lambda, so the title is read again on every use and follows Name as it
                    // changes.
                    seat.Title = () => Name;
                    seat.Line = Nest.Status;
                    bound++;
                }
                else if (n == "box:bowl")
                {
                    t.gameObject.AddComponent<NestBowl>().View = this;
                    bound++;
                }
            }
            // Only the count is checked. Two top boxes and no bowl would also pass, so this logs
            // only when fewer than two zones in total were bound.
            if (bound < 2 && Plugin.Instance != null)
                Plugin.Instance.Log("Nest: the model has no box:top / box:bowl zones " +
                                    "(only seats by E on it)");
        }

        private void OnDestroy() { All.Remove(this); }

        internal bool Valid
        {
            // `this != null` uses Unity's overloaded check, so a destroyed component reports not
            // valid even if a reference remains.
            get { return this != null && _nv != null && _nv.IsValid(); }
        }

        /// <summary>The seat (for SeatZone + viewer lines).</summary>
        internal PerchView Perch { get { return _perch; } }

        internal string Name
        {
            get
            {
                if (_def == null) return Lang.T("Вороняче гніздо");
                string key = Lang.W(_def.Name);
                // Without a Localization instance the raw definition name is shown, not the key.
                return Localization.instance == null
                    ? _def.Name : Localization.instance.Localize(key);
            }
        }

        /// <summary>Where ravens sit: seat_0 at the nest's threshold.</summary>
        internal Vector3 Seat
        {
            get
            {
                Transform s = transform.Find("seat_0");
                // With no seat_0 child, the seat falls back to 2 m above the nest's origin.
                return s != null ? s.position : transform.position + Vector3.up * 2f;
            }
        }

        /// <summary>The nest's middle — where the bowl sits and the sparks fly.</summary>
        internal Vector3 Middle
        {
            get
            {
                Transform s = transform.Find("seat_0");
                // Only seat_0's local height is used, not its full offset. Middle therefore sits
                // straight above the origin, at world position + (0, y, 0). This ignores any
                // rotation or scale of the nest.
                float y = s != null ? s.localPosition.y : 2f;
                return transform.position + Vector3.up * y;
            }
        }

        internal bool Near(Player p)
        {
            // This uses Nest.UseRange. It differs from the fixed 120 m radius that Here uses for
            // the glow.
            return Valid && p != null &&
                Vector3.Distance(p.transform.position, transform.position) <= Nest.UseRange;
        }

        // === acts ===========================================================

        /// <summary>A nudge: a caw from seat_0, and another from seat_1 a moment later.</summary>
        internal void Caw()
        {
            Transform s0 = transform.Find("seat_0");
            Transform s1 = transform.Find("seat_1");
            RavenFx.Play("sfx_raven_kaw", s0 != null ? s0.position : Seat, Quaternion.identity);
            // The second caw is a coroutine on this component. If the nest is destroyed or
            // disabled within 0.7 s, that caw does not play.
            if (s1 != null) StartCoroutine(CawLater(s1.position, 0.7f)); // one more, late
        }

        private IEnumerator CawLater(Vector3 at, float after)
        {
            yield return new WaitForSeconds(after);
            RavenFx.Play("sfx_raven_kaw", at, Quaternion.identity);
        }

        /// <summary>Puff — the raven's despawn dust and a wing flap at the seat.</summary>
        internal void Puff()
        {
            Raven tpl = Shoulder.Template(false);
            // The template or its effect may be missing, and then only the flap sound plays.
            if (tpl != null && tpl.m_despawnEffect != null)
                RavenFx.Own(tpl.m_despawnEffect, Seat, Quaternion.identity, null, 0.8f);
            RavenFx.Play("sfx_raven_flap", Seat, Quaternion.identity);
        }

        /// <summary>Nest sparks — a puff, then a local burst over the nest's middle (bowl).</summary>
        internal void Cloud()
        {
            Puff();
            // Sparks, not a cloud: a short burst over the egg bowl.
            try
            {
                GameObject g = new GameObject("RavenWatch_OdinCloud");
                g.transform.position = Middle + Vector3.up * 1f;
                // Sparks builds a looping system with no emission settings. The steps below turn
                // it into a single burst.
                ParticleSystem ps = Sparks(g, 60, 0.08f, 0.22f, 2.5f,
                    new Color(1f, 0.85f, 0.45f, 0.9f), new Color(1f, 0.95f, 0.75f, 0.7f));
                // A zero rate stops steady emission, so only the burst of 50 at t=0 fires, within
                // the cap of 60.
                var em = ps.emission; em.rateOverTime = 0f;
                em.SetBursts(new[] { new ParticleSystem.Burst(0f, 50) });
                // Turning off loop makes the system stop after one cycle. The Destroy after 4 s
                // covers the longest lifetime of 2.5 s.
                var main = ps.main; main.loop = false;
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.8f);
                ps.Play();
                // The object is not parented to the nest, so the sparks stay in place and outlive
                // the nest for up to 4 s.
                UnityEngine.Object.Destroy(g, 4f);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Nest cloud: " + e.Message);
            }
        }

        // === errand glow (broadcast) ========================================

        internal void SendGlow(long pid, bool on)
        {
            // Sent to everybody, but OnGlow acts only on the owner. The ZDO write then reaches the
            // other clients through sync.
            if (Valid) _nv.InvokeRPC(ZNetView.Everybody, RpcGlow, new object[] { pid, on });
        }

        private void OnGlow(long sender, long pid, bool on)
        {
            // Only the ZDO owner writes. Other receivers drop the call, so the same request is
            // applied once.
            if (!Valid || !_nv.IsOwner()) return;
            var zdo = _nv.GetZDO();
            if (on) zdo.Set(GlowKey, pid);
            else if (zdo.GetLong(GlowKey, 0L) == pid) zdo.Set(GlowKey, 0L);
        }

        private void Update()
        {
            // The flicker runs every frame. The occupancy check below is throttled.
            if (_glow != null && _light != null && _glow.activeSelf) // Odin's torch flickers
                _light.intensity = GlowLight + Mathf.Sin(Time.time * 1.7f) * GlowLight * 0.22f;
            if (Time.time < _next) return;
            // Occupants and distances are checked at most every 0.4 s, not every frame.
            _next = Time.time + 0.4f;
            if (!Valid || _perch == null) return;
            long glowing = _nv.GetZDO().GetLong(GlowKey, 0L);
            bool on = false;
            // The glow needs three things: a nonzero id, that player within 120 m, and one of that
            // player's ravens among the perch occupants.
            if (glowing != 0L && Here(glowing)) // a raven in the arch is serving that player
                for (int i = 0; i < _perch.Count; i++)
                {
                    Perches.Occupant o = _perch.At(i);
                    if (o != null && o.Pid == glowing) { on = true; break; }
                }
            // The glow object is built lazily, only once. After that it is only switched on and
            // off, never destroyed here.
            if (on && _glow == null) MakeGlow();
            if (_glow != null && _glow.activeSelf != on) _glow.SetActive(on);
        }

        /// <summary>The served player is here (within 120 m of the nest); far ids never
        /// light anything.</summary>
        private bool Here(long pid)
        {
            // This uses the loaded player list, so a player who is not loaded counts as not here,
            // whatever their real distance.
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == pid &&
                    Vector3.Distance(p.transform.position, transform.position) < 120f)
                    return true;
            return false;
        }

        private void MakeGlow()
        {
            try
            {
                _glow = new GameObject("RavenWatch_OdinGlow");
                // Parented to the nest, so the glow follows the nest and is destroyed with it.
                _glow.transform.SetParent(transform, false);
                // The position is set after parenting, in world space, 0.7 m above Middle.
                _glow.transform.position = Middle + Vector3.up * 0.7f;
                _light = _glow.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = new Color(1f, 0.78f, 0.35f);
                _light.range = 8f;
                _light.intensity = GlowLight; // fiery
                _light.shadows = LightShadows.None;
                // A loop of warm sparks for as long as the glow lasts.
                ParticleSystem ps = Sparks(_glow, 80, 0.05f, 0.14f, 3.2f,
                    new Color(1f, 0.8f, 0.35f, 1f), new Color(1f, 0.93f, 0.6f, 0.72f));
                // A steady 17 per second with lifetimes of 1.9 to 3.2 s stays under the cap of 80.
                var em = ps.emission; em.rateOverTime = 17f;
                ps.Play();
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Nest glow: " + e.Message);
            }
        }

        /// <summary>Shared warm-spark builder (the cloud's sibling); caller wires emission
        /// (rateOverTime / SetBursts) and the play.</summary>
        private static ParticleSystem Sparks(GameObject g, int max, float sizeMin,
                                             float sizeMax, float life, Color a, Color b)
        {
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            // Stop and clear first, so the caller's emission and main settings apply before
            // anything is emitted. Each caller calls Play itself.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            // Particles are simulated in world space, so ones already emitted stay where they are
            // when the object moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The lifetime range runs from 60% of life up to life. For example, 2.5 gives 1.5 to
            // 2.5 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            // A slight negative gravity, so the sparks drift upward.
            main.gravityModifier = -0.04f;
            main.maxParticles = max;
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.6f;
            Gradient g2 = new Gradient(); // pop and fade
            g2.SetKeys(new[] { new GradientColorKey(Color.white, 0f),
                               new GradientColorKey(Color.white, 1f) },
                       new[] { new GradientAlphaKey(0f, 0f),
                               new GradientAlphaKey(1f, 0.2f),
                               new GradientAlphaKey(0f, 1f) });
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(g2);
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.15f;
            noise.frequency = 0.6f;
            ParticleSystemRenderer r = g.GetComponent<ParticleSystemRenderer>();
            Material dot = RavenAura.Dot();
            // If no material is available, the renderer keeps its default material.
            if (dot != null) r.sharedMaterial = dot;
            return ps;
        }
    }
#endif

    /// <summary>The nest's <c>box:bowl</c> zone (unlit, lowest band): the egg bowl. The hover
    /// shows the errand button or a look into the bowl; the use runs the errand, the trial,
    /// or opens the nest window.</summary>
    internal sealed class NestBowl : MonoBehaviour, Hoverable, Interactable
    {
        internal NestView View;

        public string GetHoverName() { return Lang.T("Чаша гнізда"); }
        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            Player p = Player.m_localPlayer;
            // An empty string is returned when there is no view or no local player.
            if (View == null || p == null) return "";
            string why;
            string errand = Errands.ActLabel(p, out why);
            // The hover checks the same order as Interact: first the errand, then the no-raven
            // message, then looking into the bowl or the hint to seat ravens.
            if (errand.Length > 0 && why == null) // the take-away button while carrying
            {
                string aText = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + errand;
                return Localization.instance == null ? aText : Localization.instance.Localize(aText);
            }
            bool mine = Nest.MineIn(p, View).Count > 0;
            // The no-raven message applies only when the player has no raven in this nest and no
            // raven at all in Trial's sense.
            string aWhy = mine || Trial.HasRaven(p) ? null : Trial.NoRavenHover(p, View);
            if (aWhy != null)
            {
                string aText = GetHoverName() + "\n" + aWhy;
                return Localization.instance == null ? aText : Localization.instance.Localize(aText);
            }
            string text = GetHoverName() + (mine
                ? "\n[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("Зазирнути в чашу")
                : "\n<color=#9A9A9A>" + Lang.T("Спершу посади воронів у гніздо (угорі).") + "</color>");
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player owner = user as Player;
            // Only the local player's tap is handled. A hold or a use on an invalid nest is
            // ignored.
            if (hold || owner == null || owner != Player.m_localPlayer ||
                View == null || !View.Valid) return false;
            // The errand button outranks everything: the hover shows it first, so the use
            // must follow it.
            if (Errands.CanAct(owner)) { Errands.Act(owner); return true; }
            // Nest.MineIn is evaluated up to three times. It is assumed to return the same result
            // each time within one use.
            if (Nest.MineIn(owner, View).Count == 0 && !Trial.HasRaven(owner))
            {
                Trial.NoRavenUse(owner, View);
                return true;
            }
            // With none of your ravens in the nest, the trial gets its turn first.
            if (Nest.MineIn(owner, View).Count == 0 && Trial.Use(owner, View)) return true;
            // An empty bowl says so itself.
            if (Nest.MineIn(owner, View).Count == 0)
            {
                RavenMsg.Center(owner,
                    Lang.T("Чаша порожня, поки в гнізді нема твоїх воронів. Посади їх (угорі)."), 1);
                return true;
            }
            // This is reached only when at least one of the player's ravens is in this nest.
            RavenBook.OpenNestWindow(View);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
