using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The hearth of the watch. It starts cold. Wood lights it with Hel's pale fire,
    /// and the Feather of the Watch turns that into the Watch's own warm fire.
    /// The level is kept in a global key, so every machine shows the same fire.
    /// </summary>
    internal sealed class LocHearth : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// What sits on the hearth now, as it is kept in the place's fire key.
        /// </summary>
        internal const int Cold = 0;     // unlit
        /// <summary>
        /// Hel and Watch are stored as the text after the key name; Cold is stored as no key at
        /// all, so SetLevel removes the key for it.
        /// </summary>
        internal const int Hel = 1;      // still pale
        internal const int Watch = 2;    // the old fire again

        private const string WoodItem = "$item_wood";
        private const float Near = 30f;
        private const string FeatherPrefab = "RavenWatch_item_pero_varty";

        private int Level
        {
            get
            {
                Loc l = Place;
                return LevelOf(l);
            }
        }

        internal static int LevelOf(Loc l)
        {
            // No place, no zone system or no key all read as Cold, so a hearth never seen lit
            // starts cold.
            if (l == null || ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(l.KeyFire, out string v)) return Cold;
            // A key with no number after it reads as the full Watch fire rather than cold.
            if (!int.TryParse(v, out int n)) { return Watch; }    // an old plain save
            // A stored number outside the levels is pulled back into range, so -3 reads as Cold
            // and 7 as Watch.
            return Mathf.Clamp(n, Cold, Watch);
        }

        internal static void SetLevel(Loc l, int n)
        {
            if (l == null || ZoneSystem.instance == null) return;
            // Zero or below drops the key instead of writing a number, so "cold" and "never lit"
            // look the same to LevelOf.
            if (n <= Cold) { ZoneSystem.instance.RemoveGlobalKey(l.KeyFire); return; }
            // The level rides in the key's own text after a space: a level of 5 is written as the
            // key plus " 2".
            ZoneSystem.instance.SetGlobalKey(l.KeyFire + " " + Mathf.Clamp(n, Hel, Watch));
        }

        // ---------- loop ----------

        private Loc Place
        {
            get
            {
                // The lookup is tried until it finds a place, then cached; a failed lookup is
                // retried on the next call because _looked stays false.
                if (!_looked && _nv != null && _nv.IsValid())
                {
                    _loc = Locs.Of(_nv); _looked = _loc != null;
                }
                return _loc;
            }
        }

        private Loc _loc;
        private bool _looked;

        private void SetLevel(int n) => SetLevel(Place, n);

        /// <summary>The word for each level.</summary>
        internal static string WordOf(int n)
        {
            switch (n)
            {
                case Watch: return "вогонь Варти";
                case Hel: return "вогонь Хели";
                default: return "холодне";
            }
        }

        private GameObject _fire;
        private Light _light;
        private float _next;
        private float _base;
        private ZNetView _nv;

        private void Awake() { _nv = GetComponent<ZNetView>(); }

        private void Update()
        {
            if (_nv == null || !_nv.IsValid()) return;

            // Only the pale fire flickers, between 85% and 100% of the lamp's base; any other
            // level holds the lamp steady at its base.
            if (_light != null)
                _light.intensity = _base * (_shown == Hel ? 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 0.6f, 3.1f) : 1f);

            // The key is checked at most twice a second, while the flicker above still runs every
            // frame.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            int k = Level;
            // _shown starts at -1, so the first check always builds the fire, even for Cold.
            if (k == _shown) return;

            // A fire coming up is told of, once, when the local player is near it.
            // Not when the place is simply loaded: the first look only builds the fire.
            bool told = _shown >= Cold && k > _shown && Player.m_localPlayer != null
                      && (Player.m_localPlayer.transform.position - transform.position).magnitude < Near;
            // _shown is updated before Make, so a failure while building does not make the same
            // change be retried every half second.
            _shown = k;
            Make(k);
            // Lit runs after Make because it plays its bursts on the new _fire and returns at once
            // when there is none.
            if (told) Lit(k);
        }

        private void OnDestroy()
        {
            if (_fire != null) Destroy(_fire);
        }

        private int _shown = -1;

        // ---------- the thing itself ----------

        public string GetHoverName() { return Lang.T("Вогнище Варти"); }
        public float GetHoverOffset() { return 0f; }

        // The text goes through Localize, so the $KEY_Use mark in it becomes the
        // bound key.
        public string GetHoverText()
        {
            string h = Hover();
            // Without a localization instance the raw text is shown, $KEY_Use mark included.
            return Localization.instance == null ? h : Localization.instance.Localize(h);
        }

        private string Hover()
        {
            string name = Lang.T("Вогнище Варти") + "\n";

            switch (Level)
            {
                case Cold:
                {
                    // A shut gate comes first: neither the wait nor the wood is looked at until it
                    // opens.
                    if (!Opened) return name
                        + Lang.T("Холодне. Попіл ще пам'ятає вогонь.")
                        + "\n<color=#a0a0a0>" + Lang.T(Shut) + "</color>";

                    // While the place's wait holds, the hearth does not take and the
                    // wood is not asked for.
                    Player me = Player.m_localPlayer;
                    if (Waits(me)) return name
                        + Lang.T("Холодне. Попіл ще пам'ятає вогонь.")
                        + "\n<color=#a0a0a0>" + Lang.T(WaitWords) + "</color>";

                    // Counts by the same name that Interact takes wood by, so the prompt and the
                    // use agree.
                    bool wood = me != null
                        && me.GetInventory().CountItems("$item_wood", -1, true) > 0;
                    return name + Lang.T("Холодне. Попіл ще пам'ятає вогонь.") + "\n"
                        + (wood ? "[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("Розпалити (дрова)")
                                : "<color=#a0a0a0>" + Lang.T("Щоб розпалити, потрібні дрова.") + "</color>");
                }
                case Hel:
                    // Without the feather the pale fire shows no prompt at all, only its line.
                    return name + Lang.T("Горить чужим, холодним вогнем. Воно світить, та не гріє.")
                        + (HasFeather(Player.m_localPlayer)
                            ? "\n[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("Торкнутися вогню Пером Варти")
                            : "");
                default:
                    return name + Lang.T("Горить вогнем Варти.");
            }
        }

        /// <summary>
        /// What the place says while its gate is still shut.
        /// </summary>
        private string Shut
        {
            get { Loc l = Place; return l == null ? "" : l.HearthShut; }
        }

        private bool Opened
        {
            get
            {
                // A place with no gate lets the hearth be lit at once.
                Loc l = Place;
                // With no place found the gate also counts as open.
                return l == null || l.Gate.Length == 0 || LocState.GateOpenOf(l);
            }
        }

        /// <summary>
        /// Whether the place's own wait still holds: while it does, the fire does not
        /// take and the wood is not asked for.
        /// </summary>
        private bool Waits(Player p)
        {
            Loc l = Place;
            // An empty wait condition never holds, and with no player or no place nothing waits.
            if (p == null || l == null || l.HearthWait.Length <= 0) return false;
            return StoryCond.Holds(p, l.HearthWait, delegate (string e) { l.Log("hearthwait: " + e); });
        }

        /// <summary>
        /// What is said when the fire will not take: the place's own line, or the
        /// same cold sentence for all.
        /// </summary>
        private string WaitWords
        {
            get { Loc l = Place; return l == null || l.HearthWaitWords.Length <= 0 ? Lang.K("Попіл холодний. Ще не час.") : l.HearthWaitWords; }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player p = user as Player;
            // Holding the key does nothing, so one press lights or turns the fire once.
            if (hold || p == null || Place == null) return false;

            // The feather is only checked, never taken; it turns the fire and stays in the
            // inventory.
            if (Level == Hel)
            {
                // The feather turns the pale fire into the Watch's own.
                if (!HasFeather(p)) return false;
                SetLevel(Watch);
                return true;
            }
            // A Watch fire takes no further use.
            if (Level != Cold) return false;

            // One piece of wood lights it; nothing is taken while the gate is shut
            // or the wait holds.
            if (!Opened) { p.Message(MessageHud.MessageType.Center, Lang.T(Shut)); return false; }

            // Both refusals come before the wood is taken, so a refused lighting costs nothing.
            if (Waits(p)) { p.Message(MessageHud.MessageType.Center, Lang.T(WaitWords)); return false; }

            if (p.GetInventory().CountItems("$item_wood", -1, true) <= 0)
            { p.Message(MessageHud.MessageType.Center, Lang.T("Щоб розпалити, потрібні дрова.")); return false; }

            // Exactly one piece is taken, and only after the count above found at least one.
            p.GetInventory().RemoveItem("$item_wood", 1, -1, true);
            SetLevel(Hel);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        private static string _featherName;

        private static bool HasFeather(Player p)
        {
            if (p == null) return false;

            // The name is cached only once the prefab is found; until then every call looks again
            // and answers false.
            if (_featherName == null)
            {
                GameObject fp = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(FeatherPrefab) : null;
                ItemDrop d = fp != null ? fp.GetComponent<ItemDrop>() : null;
                if (d == null) return false;
                _featherName = d.m_itemData.m_shared.m_name;
            }
            return p.GetInventory().CountItems(_featherName, -1, true) > 0;
        }

        // ---------- the two fires ----------
        //
        // The pale fire is built here from particle systems; the Watch's fire borrows
        // the game's fire pit and adds warmth around it.

        private void Make(int n)
        {
            // Every change tears down the old fire first, so only one fire object hangs under the
            // hearth at a time.
            if (_fire != null) Destroy(_fire);
            // _light is cleared here and set again only where Lamp is called; with a borrowed fire
            // pit it stays null and no flicker runs.
            _fire = null; _light = null;
            if (n == Cold) return;

            _fire = new GameObject("RavenWatch_HearthFire");
            _fire.transform.SetParent(transform, false);
            _fire.transform.localPosition = FireAt;

            // Any level other than Hel here is treated as the Watch fire.
            if (n == Hel) MakeHel(_fire.transform);
            else MakeWatch(_fire.transform);
        }

        /// <summary>Hel's pale fire, built from particles.</summary>
        private void MakeHel(Transform at)
        {
            Material smoke = Feathers.Smoke();
            Material motes = FxLib.Glow(true);
            Material flame = FlameMat();

            // The fire itself, whitish and reaching.
            if (flame != null)
            {
                ParticleSystem ps = Ps(at, "flame", flame, 1, 1);
                Main(ps, new Vector2(0.55f, 0.95f), new Vector2(0.8f, 1.4f), new Vector2(0.28f, 0.48f), 55, 90,
                     new Color(0.7f, 1f, 0.95f, 0.85f), new Color(0.35f, 0.95f, 0.8f, 0.75f));
                Cone(ps, 0.34f, 5f);
                Grade(ps, new Color(0.85f, 1f, 0.98f), new Color(0.3f, 0.95f, 0.75f), new Color(0.45f, 0.25f, 0.85f), 1f);
                Shrink(ps, 1f, 0.15f);
                Tongues(ps);

                // Its bedding of cold fire, lower, slower.
                ParticleSystem bed = Ps(at, "bed", flame, 1, 1);
                Main(bed, new Vector2(0.9f, 1.4f), new Vector2(0.02f, 0.1f), new Vector2(0.7f, 1.1f), 10, 20,
                     new Color(0.3f, 0.9f, 0.8f, 0.5f), new Color(0.25f, 0.7f, 0.75f, 0.4f));
                Cone(bed, 0.3f, 2f);
                Grade(bed, Color.white, Color.white, Color.white, 1f);
            }

            if (smoke != null)
            {
                // Dark and thin above it, ash and not pyre smoke.
                ParticleSystem sm = Ps(at, "smoke", smoke, 2, 2);
                sm.transform.localPosition = Vector3.up * 1.1f;
                Main(sm, new Vector2(4f, 6f), new Vector2(0.3f, 0.5f), new Vector2(0.6f, 1.1f), 3, 20,
                     new Color(0.24f, 0.13f, 0.34f, 0.22f), new Color(0.16f, 0.1f, 0.26f, 0.18f));
                Cone(sm, 0.25f, 10f);
                Grade(sm, Color.white, Color.white, Color.white, 1f);
                Shrink(sm, 0.6f, 1.6f);
            }

            if (motes != null)
            {
                // Specks coming off the fire.
                ParticleSystem sp = Ps(at, "motes", motes, 1, 1);
                Main(sp, new Vector2(2f, 3.5f), new Vector2(0.15f, 0.35f), new Vector2(0.03f, 0.06f), 3, 20,
                     new Color(0.55f, 1f, 0.9f, 0.9f), new Color(0.6f, 0.5f, 1f, 0.8f));
                Cone(sp, 0.4f, 15f);
                Grade(sp, Color.white, Color.white, Color.white, 1f);
            }

            // The lamp's intensity also becomes _base, which the flicker in Update scales from.
            _light = Lamp(at, new Color(0.38f, 0.92f, 0.82f), 1.1f, 7f);
        }

        /// <summary>The game's own hearth, warmer than before, with the place's feathers in it.</summary>
        private void MakeWatch(Transform at)
        {
            GameObject tpl = FxLib.Template("game:fire_pit");
            if (tpl != null)
            {
                // The template is copied under the fire and switched on here, since it may be kept
                // inactive or hidden.
                GameObject pit = Object.Instantiate(tpl, at, false);
                pit.hideFlags = HideFlags.None;
                pit.transform.localPosition = Vector3.zero;
                pit.transform.localScale = Vector3.one * 1.3f;
                pit.SetActive(true);

                foreach (ParticleSystem ps in pit.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Smoke keeps the game's own colour; only the flames and sparks are warmed.
                    if (ps.name.ToLowerInvariant().Contains("smoke")) continue;
                    var main = ps.main;
                    main.startColor = Tint(main.startColor, new Color(1f, 0.86f, 0.55f));
                }
                foreach (Light l in pit.GetComponentsInChildren<Light>(true))
                {
                    l.color = new Color(1f, 0.72f, 0.38f);
                    l.intensity *= 1.3f;
                    l.range *= 1.2f;
                }
            }
            else _light = Lamp(at, new Color(1f, 0.72f, 0.38f), 1.6f, 9f);

            // Dark feathers drifting up from it.
            Material fthM = Feathers.Feather();
            if (fthM != null)
            {
                ParticleSystem fth = Ps(at, "feathers", fthM, 2, 2);
                Main(fth, new Vector2(2.5f, 4f), new Vector2(0.6f, 1.1f), new Vector2(0.2f, 0.3f), 0.35f, 6,
                     new Color(0.08f, 0.08f, 0.1f, 1f), new Color(0.14f, 0.12f, 0.12f, 1f));
                Cone(fth, 0.3f, 20f);
                Grade(fth, Color.white, Color.white, Color.white, 1f);

                var rot = fth.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-2f, 2f);
            }

            GameObject warmth = new GameObject("warmth");
            // The trigger sits on the character trigger layer so characters nearby are caught by
            // it.
            warmth.layer = LayerMask.NameToLayer("character_trigger");
            warmth.transform.SetParent(at, false);

            SphereCollider col = warmth.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = 3.5f;

            EffectArea ea = warmth.AddComponent<EffectArea>();
            // Heat and Fire together make the area warm players within 3.5 units, which the pale
            // fire never gets.
            ea.m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
        }

        /// <summary>Played only at the changeover, over the hearth itself.</summary>
        private void Lit(int n)
        {
            // With Cold there is no fire object and nothing to play over.
            if (_fire == null) return;

            if (n == Hel)
            {
                // Low and grey: her hand on it.
                Material thick = Feathers.Smoke();
                if (thick != null)
                {
                    ParticleSystem ps = Ps(_fire.transform, "burst", thick, 2, 2);
                    var em = ps.emission;
                    // One burst at the start and a zero rate below, so it fires once; Main's
                    // non-looping branch then destroys it.
                    em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)50) });
                    Main(ps, new Vector2(2.5f, 3.5f), new Vector2(1.5f, 3f), new Vector2(1.2f, 2.2f), 0f, 60,
                         new Color(0.3f, 0.75f, 0.7f, 0.45f), new Color(0.28f, 0.16f, 0.4f, 0.4f), false);
                    var shape = ps.shape;
                    shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.4f;
                    Grade(ps, Color.white, Color.white, Color.white, 1f);
                    Shrink(ps, 0.5f, 1.8f);
                }

                Material flame = FlameMat();
                if (flame != null)
                {
                    ParticleSystem burst = Ps(_fire.transform, "sparks", flame, 1, 1);
                    var em = burst.emission;
                    em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)40) });
                    Main(burst, new Vector2(0.6f, 1.2f), new Vector2(2.5f, 5f), new Vector2(0.06f, 0.14f), 0f, 50,
                         new Color(0.75f, 1f, 0.95f, 1f), new Color(0.4f, 0.9f, 0.85f, 1f), false);
                    Cone(burst, 0.25f, 25f);
                    Grade(burst, Color.white, new Color(0.5f, 1f, 0.9f), new Color(0.5f, 0.3f, 0.9f), 1f);
                    var main = burst.main; main.gravityModifier = 0.35f;
                }
                Vector3 pos = _fire.transform.position;
                RavenFx.Play("sfx_FireAddFuel", pos, Quaternion.identity);
                RavenFx.Play("sfx_frozenking_charge_whoosh", pos, Quaternion.identity);

                RavenSkills.GiftSay(true, "hearth_hel", Lang.T("Не наш це вогонь… Холодний, як її руки."));
            }
            else
            {
                Vector3 pos = _fire.transform.position;
                RavenFx.Play("sfx_bossstone_attach_done", pos, Quaternion.identity);
                RavenFx.Play("sfx_FireAddFuel", pos, Quaternion.identity);
                RavenFx.Play("vfx_FireAddFuel", pos, Quaternion.identity);
                RavenFx.Play("sfx_raven_kaw", pos + Vector3.up * 2f, Quaternion.identity);
                RavenSkills.GiftSay(false, "hearth_watch", Lang.T("Ось він. Вогонь Варти. Довго ж ми чекали."));
            }
        }

        // ---------- particle helpers ----------

        private static readonly Vector3 FireAt = new Vector3(0f, 0.5f, 0f);

        private static Material _flame;
        private static bool _flameLooked;

        /// <summary>
        /// An additive flame material with the glow's texture, looked up once, or the
        /// plain glow where no additive shader is found.
        /// </summary>
        private static Material FlameMat()
        {
            // Looked up only once, even when nothing was found, so Shader.Find is not repeated
            // every time a fire is built.
            if (_flameLooked) return _flame;
            _flameLooked = true;

            Material glow = FxLib.Glow(true);

            // The additive particle shader under the names it may carry in this Unity.
            string[] names = { "Legacy Shaders/Particles/Additive", "Particles/Additive",
                               "Mobile/Particles/Additive", "Legacy Shaders/Particles/Additive (Soft)" };

            foreach (string n in names)
            {
                Shader sh = Shader.Find(n);
                if (sh == null) continue;

                _flame = new Material(sh);
                // The material is hidden and not saved with the scene; it lives as long as the
                // game session.
                _flame.hideFlags = HideFlags.HideAndDontSave;
                if (glow != null) _flame.mainTexture = glow.mainTexture;
                if (_flame.HasProperty("_TintColor")) _flame.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                if (Plugin.Instance != null) Plugin.Instance.Log("Hearth: flame shader " + n);
                return _flame;
            }

            // The fallback is itself cached as _flame, so later calls return the glow too.
            if (Plugin.Instance != null) Plugin.Instance.Log("Hearth: no adding shader in this game, the plain glow for the flame");
            return _flame = glow;
        }

        /// <summary>Stretched particles with noise, so the flame licks upward.</summary>
        private static void Tongues(ParticleSystem ps)
        {
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.18f;
            r.lengthScale = 1.6f;

            var n = ps.noise;
            n.enabled = true;
            n.strength = 0.25f;
            n.frequency = 1.6f;
            n.scrollSpeed = 0.8f;
        }

        /// <summary>A billboard particle system pointing up, with an optional texture sheet.</summary>
        private static ParticleSystem Ps(Transform parent, string name, Material mat, int tilesX, int tilesY)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // Turned -90° about X so the cone's emission, along the local Z axis, points up.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before setup, because many of the settings Main changes cannot
            // be changed while the system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            if (tilesX * tilesY > 1)
            {
                var tsa = ps.textureSheetAnimation;
                tsa.enabled = true; tsa.numTilesX = tilesX; tsa.numTilesY = tilesY;
                tsa.animation = ParticleSystemAnimationType.WholeSheet;
                tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
                // Each particle gets one random frame from the sheet and keeps it: with a 2x2
                // sheet the start frame runs from 0 to 3.99.
                tsa.startFrame = new ParticleSystem.MinMaxCurve(0f, tilesX * tilesY - 0.01f);
            }
            return ps;
        }

        private static void Main(ParticleSystem ps, Vector2 life, Vector2 speed, Vector2 size, float rate, int max,
            Color a, Color b, bool loop = true)
        {
            var main = ps.main;
            main.loop = loop;
            // Looping fires are prewarmed so they show at full height at once, not growing from
            // nothing.
            main.prewarm = loop;
            main.playOnAwake = true;
            if (!loop)
            {
                // A burst lives its few seconds and is gone, so it can be played again
                // at the next changeover.
                main.duration = 1f;
                main.stopAction = ParticleSystemStopAction.Destroy;
            }
            // World space leaves particles that are already out where they are when the hearth
            // moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed.x, speed.y);
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.maxParticles = max;

            var em = ps.emission;
            em.rateOverTime = (float)rate;

            ps.Play();
        }

        private static void Cone(ParticleSystem ps, float radius, float angle)
        {
            var s = ps.shape;
            s.enabled = true;
            s.shapeType = ParticleSystemShapeType.Cone;
            s.radius = radius;
            s.angle = angle;
        }

        /// <summary>Colour over life: off, swell to the peak, fade, off.</summary>
        private static void Grade(ParticleSystem ps, Color from, Color mid, Color to, float peak)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(from, 0f), new GradientColorKey(mid, 0.45f), new GradientColorKey(to, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peak, 0.2f), new GradientAlphaKey(peak * 0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
        }

        private static void Shrink(ParticleSystem ps, float from, float to)
        {
            var sz = ps.sizeOverLifetime;
            sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, from, 1f, to));
        }

        /// <summary>The game's own colours tinted, so a borrowed system keeps its shape in a new colour.</summary>
        private static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient g, Color t)
        {
            switch (g.mode)
            {
                // Each channel is multiplied, so a white start colour becomes exactly the tint;
                // gradient and curve modes are left as they are.
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(g.color * t);
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(g.colorMin * t, g.colorMax * t);
                default: return g;
            }
        }

        private Light Lamp(Transform at, Color c, float intensity, float range)
        {
            GameObject lo = new GameObject("light");
            lo.transform.SetParent(at, false);
            lo.transform.localPosition = Vector3.up * 0.5f;

            Light l = lo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.intensity = intensity;
            l.range = range;
            l.shadows = LightShadows.None;
            _base = intensity;
            return l;
        }
    }

    internal static class LocModules
    {
        internal static void ServerTick() => Server.Run(null);
        internal static void Tick() => Everyone.Run(null);

        // What runs for a place while a player stands near it, for that player only.
        internal static readonly System.Action<Loc, Player>[] Near =
        { LocTouch.Tick };

        // ---- the server's, which keeps running when nobody is here ----
        private static Parts MakeServer()
        {
            Parts p = new Parts("LocModules");
            p.Add("place spots", Locs.ServerTick);
            // Run on the server so a step can still open when no player is near.
            p.Add("place steps", LocState.ServerTick);  // a step can open or be missed when nobody is standing in it
            return p;
        }

        // ---- on every machine ----
        private static Parts MakeEveryone()
        {
            Parts p = new Parts("LocModules");
            p.Add("place marks", Locs.Tick);
            p.Add("place looks", LocState.Tick);
            p.Add("place fog", LocFog.Tick);

            // Cold, and out of weather.
            p.Add("place cold", LocCold.Tick);
            return p;
        }

        private static readonly Parts Server = MakeServer();
        private static readonly Parts Everyone = MakeEveryone();
    }
}
