using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // The nest: seats ravens on its top, keeps the golden glow in its ZDO and plays its effects.
    internal sealed class NestView : MonoBehaviour
    {
        internal const string GlowKey  = "RavenWatch_odinGlow";
        private const string RpcGlow   = "RavenWatch_NestGlow";
        internal const string TrialKey = "RavenWatch_trialGlow";
        private const string RpcTrial  = "RavenWatch_NestTrialGlow";

        internal static readonly List<NestView> All = new List<NestView>();
        internal static float GlowLight = 1.92f;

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
            _def = Perches.DefOf(Utils.GetPrefabName(gameObject));
            All.Add(this);
            // RPCs are registered only when a ZDO exists, so a nest without one never receives
            // glow updates.
            if (_nv != null && _nv.GetZDO() != null)
            {
                _nv.Register<long, bool>(RpcGlow, OnGlow);
                _nv.Register<long, bool>(RpcTrial, OnTrialGlow);
            }

            int zones = 0;
            // Includes inactive children so zones on hidden parts of the model are set up too.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "box:top")
                {
                    var seat = t.gameObject.AddComponent<SeatZone>();
                    seat.Perch = _perch;
                    seat.Nest = this;
                    seat.Title = () => Name;
                    seat.Line = Nest.Status;
                    zones++;
                }
                else if (t.name == "box:bowl")
                {
                    t.gameObject.AddComponent<NestBowl>().View = this;
                    zones++;
                }
            }
            // Fewer than two zones means the model lacks a top or a bowl; seating then works only
            // by E on the nest itself.
            if (zones < 2 && Plugin.Instance != null)
                Plugin.Instance.Log("Nest: the model has no box:top / box:bowl zones (only seats by E on it)");
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        internal bool Valid
        {
            get { return this != null && _nv != null && _nv.IsValid(); }
        }

        internal PerchView Perch
        {
            get { return _perch; }
        }

        internal string Name
        {
            get
            {
                // Without a definition for this prefab the generic nest name is used.
                if (_def == null) return Lang.T("Вороняче гніздо");
                string word = Lang.W(_def.Name);
                // Before localization is ready the raw definition name is returned, not the
                // looked-up word.
                if (Localization.instance == null) return _def.Name;
                return Localization.instance.Localize(word);
            }
        }

        internal Vector3 Seat
        {
            get
            {
                Transform seat = transform.Find("seat_0");
                // With no seat_0 marker the seat falls back to 2 m above the nest origin.
                return seat != null ? seat.position : transform.position + Vector3.up * 2f;
            }
        }

        internal Vector3 Middle
        {
            get
            {
                Transform seat = transform.Find("seat_0");
                // Middle keeps the nest's x and z and takes only the seat's local height, so it
                // sits over the centre even if the seat is off to one side.
                return transform.position + Vector3.up * (seat != null ? seat.localPosition.y : 2f);
            }
        }

        internal bool Near(Player p)
        {
            return Valid && p != null && Vector3.Distance(p.transform.position, transform.position) <= Nest.UseRange;
        }

        internal void Caw()
        {
            Transform first = transform.Find("seat_0");
            Transform second = transform.Find("seat_1");
            RavenFx.Play("sfx_raven_kaw", first != null ? first.position : Seat, Quaternion.identity);
            // A second seat gives a second caw 0.7 s later, so the two calls do not overlap.
            if (second != null) StartCoroutine(CawLater(second.position, 0.7f));
        }

        private IEnumerator CawLater(Vector3 at, float after)
        {
            yield return new WaitForSeconds(after);
            RavenFx.Play("sfx_raven_kaw", at, Quaternion.identity);
        }

        internal void Puff()
        {
            // Borrows the raven despawn effect for the puff; with no template only the flap sound
            // plays.
            Raven template = Shoulder.Template(false);
            if (template != null && template.m_despawnEffect != null)
                template.m_despawnEffect.Create(Seat, Quaternion.identity, null, 0.8f, -1, default(ZDOID));
            RavenFx.Play("sfx_raven_flap", Seat, Quaternion.identity);
        }

        internal void Cloud()
        {
            Puff();
            // Any failure in building the cloud is logged and skipped so the caw and puff still
            // happen.
            try
            {
                var go = new GameObject("RavenWatch_OdinCloud");
                go.transform.position = Middle + Vector3.up * 1f;
                ParticleSystem ps = Sparks(go, 60, 0.08f, 0.22f, 2.5f,
                    new Color(1f, 0.85f, 0.45f, 0.9f), new Color(1f, 0.95f, 0.75f, 0.7f));
                var emission = ps.emission;
                // The cloud is one burst of 50 particles with no steady emission and no loop; the
                // object is removed after 4 s, longer than the 2.5 s maximum lifetime.
                emission.rateOverTime = 0f;
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)50) });
                var main = ps.main;
                main.loop = false;
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.8f);
                ps.Play();
                Destroy(go, 4f);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Nest cloud: " + e.Message);
            }
        }

        internal void SendGlow(long pid, bool on)
        {
            if (Valid) _nv.InvokeRPC(ZNetView.Everybody, RpcGlow, pid, on);
        }

        internal void SendTrialGlow(long pid, bool on)
        {
            if (Valid) _nv.InvokeRPC(ZNetView.Everybody, RpcTrial, pid, on);
        }

        private void OnTrialGlow(long sender, long pid, bool on)
        {
            // Only the ZDO owner writes the glow key; the RPC goes to everybody so whichever peer
            // owns the nest applies it.
            if (!Valid || !_nv.IsOwner()) return;
            ZDO zdo = _nv.GetZDO();
            if (on)
            {
                zdo.Set(TrialKey, pid);
                return;
            }
            // Turning off clears the key only if it still names this player, so a late "off"
            // cannot wipe a newer player's glow.
            if (zdo.GetLong(TrialKey, 0L) == pid) zdo.Set(TrialKey, 0L);
        }

        private void OnGlow(long sender, long pid, bool on)
        {
            if (!Valid || !_nv.IsOwner()) return;
            ZDO zdo = _nv.GetZDO();
            if (on)
            {
                zdo.Set(GlowKey, pid);
                return;
            }
            // Same rule as the trial key: "off" from a player who no longer holds the glow is
            // ignored.
            if (zdo.GetLong(GlowKey, 0L) == pid) zdo.Set(GlowKey, 0L);
        }

        private void Update()
        {
            if (_glow != null && _light != null && _glow.activeSelf)
                _light.intensity = GlowLight + Mathf.Sin(Time.time * 1.7f) * GlowLight * 0.22f;

            if (Time.time < _next) return;
            // Heavy work runs at most every 0.4 s; the light pulse above still runs every frame so
            // it stays smooth.
            _next = Time.time + 0.4f;
            if (!Valid || _perch == null) return;

            // The stored owner lights the nest only while that player is within 120 m and one of
            // the perch occupants has that player id.
            long owner = _nv.GetZDO().GetLong(GlowKey, 0L);
            bool lit = false;
            if (owner != 0L && Here(owner))
            {
                for (int i = 0; i < _perch.Count; i++)
                {
                    Perches.Occupant occ = _perch.At(i);
                    if (occ != null && occ.Pid == owner)
                    {
                        lit = true;
                        break;
                    }
                }
            }
            long trial = _nv.GetZDO().GetLong(TrialKey, 0L);
            // A running trial lights the nest on its own, without any ravens perched.
            if (trial != 0L && Here(trial)) lit = true;

            // The glow object is built once on first need and then only toggled, never rebuilt.
            if (lit && _glow == null) MakeGlow();
            if (_glow != null && _glow.activeSelf != lit) _glow.SetActive(lit);
        }

        private bool Here(long pid)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == pid && Vector3.Distance(p.transform.position, transform.position) < 120f)
                    return true;
            }
            return false;
        }

        private void MakeGlow()
        {
            try
            {
                _glow = new GameObject("RavenWatch_OdinGlow");
                _glow.transform.SetParent(transform, false);
                _glow.transform.position = Middle + Vector3.up * 0.7f;
                _light = _glow.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = new Color(1f, 0.78f, 0.35f);
                _light.range = 8f;
                _light.intensity = GlowLight;
                _light.shadows = LightShadows.None;
                ParticleSystem ps = Sparks(_glow, 80, 0.05f, 0.14f, 3.2f,
                    new Color(1f, 0.8f, 0.35f, 1f), new Color(1f, 0.93f, 0.6f, 0.72f));
                var emission = ps.emission;
                emission.rateOverTime = 17f;
                ps.Play();
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Nest glow: " + e.Message);
            }
        }

        private static ParticleSystem Sparks(GameObject g, int max, float sizeMin, float sizeMax, float life, Color a, Color b)
        {
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            // Stopped and cleared first so the main-module settings below can be changed before
            // the system plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            // World space keeps sparks where they were born when the nest moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            // A small negative gravity makes sparks drift slowly upward.
            main.gravityModifier = -0.04f;
            main.maxParticles = max;
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.6f;

            var fade = new Gradient();
            // Alpha rises from 0 to full by 20% of lifetime and fades back to 0 at the end, so
            // sparks neither pop in nor out.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(fade);

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.15f;
            noise.frequency = 0.6f;

            var renderer = g.GetComponent<ParticleSystemRenderer>();
            Material dot = RavenAura.Dot();
            // Without the shared dot material the renderer keeps its default one.
            if (dot != null) renderer.sharedMaterial = dot;
            return ps;
        }
    }

    // The bowl of the nest: opens the nest window, or the trial for a player without ravens.
    // Older copy; 003_WeldaVex/src/NestView.cs holds the one that is built.
#if WELDAVEX_OLD_COPY
    internal sealed class NestBowl : MonoBehaviour, Hoverable, Interactable
    {
        internal NestView View;

        public string GetHoverName()
        {
            return Lang.T("Чаша гнізда");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            Player p = Player.m_localPlayer;
            if (View == null || p == null) return "";

            // "Mine" means this player has at least one raven seated in this nest.
            bool mine = Nest.MineIn(p, View).Count > 0;
            // The no-raven trial text is shown only to a player with no raven here and none at
            // all.
            string noRaven = mine || Trial.HasRaven(p) ? null : Trial.NoRavenHover(p, View);
            if (noRaven != null)
            {
                string text = GetHoverName() + "\n" + noRaven;
                return Localization.instance == null ? text : Localization.instance.Localize(text);
            }

            string hover = GetHoverName() + (mine
                ? "\n[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("Зазирнути в чашу")
                : "\n<color=#9A9A9A>" + Lang.T("Спершу посади воронів у гніздо (угорі).") + "</color>");
            return Localization.instance == null ? hover : Localization.instance.Localize(hover);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player p = user as Player;
            // Only the local player's own press acts, and holding the key does nothing.
            if (hold || p == null || p != Player.m_localPlayer || View == null || !View.Valid) return false;

            // Order matters: with no ravens at all the trial entry is offered; with ravens
            // elsewhere Trial.Use gets a turn; only then is the empty-bowl message shown.
            if (Nest.MineIn(p, View).Count == 0 && !Trial.HasRaven(p))
            {
                Trial.NoRavenUse(p, View);
                return true;
            }
            if (Nest.MineIn(p, View).Count == 0 && Trial.Use(p, View)) return true;
            if (Nest.MineIn(p, View).Count == 0)
            {
                RavenMsg.Center(p, Lang.T("Чаша порожня, поки в гнізді нема твоїх воронів. Посади їх (угорі)."), 1);
                return true;
            }
            RavenBook.OpenNestWindow(View);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
#endif
}
