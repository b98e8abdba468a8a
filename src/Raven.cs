/*
 * Draws three glowing dots circling above each character that Decoy reports as lured. It also
 * flies the owner's shoulder raven, or a replacement bird, out to circle a decoy target and back.
 * Three Harmony prefixes pass monster AI updates and incoming damage through Decoy. DecoyMark and
 * DecoyFlight each keep a static map of live instances, keyed by target id or by owner; entries
 * are added when an instance is spawned and removed in OnDestroy, so each key has at most one live
 * instance. Defaults holds the phrase banks, picked by raven and by title or text.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// One hidden host object per lured character, with three child quads that LateUpdate moves. It
    /// fades in while the character is lured and destroys itself once it has faded out or the
    /// character is gone.
    /// </summary>
    internal class DecoyMark : MonoBehaviour
    {
        private const int Count = 3;
        /// <summary>
        /// Parallel arrays: index i of _dot and _r refer to the same child object, filled together
        /// in On.
        /// </summary>
        private readonly Transform[] _dot = new Transform[Count];
        private readonly Renderer[] _r = new Renderer[Count];

        /// <summary>
        /// Shared by every mark. Quad creates the mesh on first use; LateUpdate creates the
        /// property block the same way.
        /// </summary>
        private static Mesh _quad;
        private static MaterialPropertyBlock _block;
        private Character _c;
        private ZDOID _id;
        /// <summary>
        /// _alpha runs from 0 to 1 as the fade. _spin is the orbit phase in radians; it starts at a
        /// random value so that several marks do not move in step.
        /// </summary>
        private float _alpha, _spin;

        /// <summary>
        /// At most one live mark per ZDOID. OnDestroy removes an entry only while it still points
        /// at that instance.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ZDOID, DecoyMark> Marks =
            new System.Collections.Generic.Dictionary<ZDOID, DecoyMark>();

        /// <summary>
        /// Only the alpha of this colour is replaced each frame, and the RGB values above 1 are
        /// passed to the shader as they are.
        /// </summary>
        private static readonly Color Glow = new Color(1.1f, 1.8f, 2.6f);

        /// <summary>
        /// Does nothing if c is missing, if a live mark already exists for id, or if RavenAura.Dot
        /// gives no material. If the map holds a destroyed entry, the new mark overwrites it at the
        /// end.
        /// </summary>
        internal static void On(Character c, ZDOID id)
        {
            if (!c)
                return;
            DecoyMark m;
            // The cast to Object uses Unity's null check, so a mark that was destroyed but not yet
            // removed counts as absent.
            if (Marks.TryGetValue(id, out m) && (bool)(Object)m)
                return;
            Material dot = RavenAura.Dot();
            if (!dot)
                return;

            GameObject host = new GameObject("RavenWatch_DecoyMark");
            m = host.AddComponent<DecoyMark>();
            m._c = c;
            m._id = id;
            // 6.3 is just over 2π, so the start phase covers a full turn.
            m._spin = Random.Range(0f, 6.3f);
            for (int i = 0; i < Count; i++)
            {
                GameObject d = new GameObject("dot");
                d.transform.SetParent(host.transform, false);
                d.AddComponent<MeshFilter>().sharedMesh = Quad();
                MeshRenderer r = d.AddComponent<MeshRenderer>();
                r.sharedMaterial = dot;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                // Renderers start hidden; LateUpdate turns them on once alpha passes 0.01.
                r.enabled = false;
                m._dot[i] = d.transform;
                m._r[i] = r;
            }
            Marks[id] = m;
        }

        /// <summary>
        /// Builds a unit quad in the XY plane, centred on the origin, once and reuses it for every
        /// dot. Seen from its -Z side the triangles wind clockwise, and the rotation set in
        /// LateUpdate turns that side toward the camera.
        /// </summary>
        private static Mesh Quad()
        {
            if ((Object)_quad)
                return _quad;
            _quad = new Mesh();
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            _quad.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(1f, 1f), new Vector2(0f, 1f)
            };
            _quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            _quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            _quad.RecalculateBounds();
            // Replaces the computed bounds, which are flat in Z, with a 2-unit cube around the
            // origin.
            _quad.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            // Keeps the shared mesh out of the hierarchy and out of scene saving.
            _quad.hideFlags = HideFlags.HideAndDontSave;
            return _quad;
        }

        private void LateUpdate()
        {
            bool want = (bool)_c && !_c.IsDead() && Decoy.IsLured(_id);
            // Fades in at 4 per second (0 to 1 in 0.25 s) and out at 2 per second (1 to 0 in 0.5
            // s).
            _alpha = Mathf.MoveTowards(_alpha, want ? 1f : 0f, Time.deltaTime * (want ? 4f : 2f));
            // A missing character removes the mark at once. Otherwise the mark lives on until a
            // fade-out reaches zero, so it disappears smoothly when the lure ends.
            if (!_c || (!want && _alpha <= 0f))
            {
                Destroy(gameObject);
                return;
            }
            // circle around the head at the glow's scale, billboarded
            float R = Mathf.Clamp(Body.Radius(_c), 0.15f, 6f);
            Vector3 head = Body.Head(_c);
            float orbit = Mathf.Clamp(R * 0.45f, 0.16f, 1.1f);
            float dot = Mathf.Clamp(R * 0.18f, 0.07f, 0.35f);
            Vector3 center = head + Vector3.up * (0.12f + orbit * 0.5f);
            // 4.5 rad/s is about one full lap every 1.4 s.
            _spin += Time.deltaTime * 4.5f;
            Camera cam = Utils.GetMainCamera();
            // One static block serves every renderer. It is cleared before each use so no value
            // carries over from another dot.
            if (_block == null)
                _block = new MaterialPropertyBlock();
            for (int i = 0; i < Count; i++)
            {
                // Unity's null check skips a child that has been destroyed on its own.
                if (_dot[i] == null)
                    continue;
                // The three dots sit 2π/3 apart. Sin(2a) makes each dot bob twice per lap, by a
                // quarter of the orbit radius.
                float a = _spin + i * 2f * Mathf.PI / Count;
                Vector3 pos = center + new Vector3(Mathf.Cos(a) * orbit,
                    0.25f * orbit * Mathf.Sin(a * 2f), Mathf.Sin(a) * orbit);
                _dot[i].position = pos;
                // The scale pulses between 0.7 and 1.0 times the dot size; adding i shifts each
                // dot's pulse.
                _dot[i].localScale = Vector3.one * dot * (0.85f + 0.15f * Mathf.Sin(Time.time * 6f + i));
                if (cam)
                    _dot[i].rotation = Quaternion.LookRotation(pos - cam.transform.position);
                Color col = Glow;
                col.a = _alpha;
                _block.Clear();
                _block.SetColor("_Color", col);
                _r[i].SetPropertyBlock(_block);
                // Nearly transparent dots are switched off instead of being drawn at zero alpha.
                _r[i].enabled = _alpha > 0.01f;
            }
        }

        private void OnDestroy()
        {
            DecoyMark m;
            // The check protects a newer mark that was registered for the same id after this one.
            if (Marks.TryGetValue(_id, out m) && m == this)
                Marks.Remove(_id);
        }

        /// <summary>
        /// Destroy runs at frame end. By then Marks has been cleared, so each OnDestroy finds
        /// nothing to remove.
        /// </summary>
        internal static void CloseAll()
        {
            foreach (DecoyMark m in Marks.Values)
                if ((bool)(Object)m)
                    Destroy(m.gameObject);
            Marks.Clear();
        }
    }

    // The raven's half of the decoy: it leaves the shoulder (or a stand-in bird is used),
    // arcs out to circle the target, caws and dodges its attacks, then flies home.
    internal class DecoyFlight : MonoBehaviour, IRavenUser
    {
        /// <summary>
        /// At most one flight per owner. Home scans this map by the caster's ZDOID.
        /// </summary>
        private static readonly Dictionary<Player, DecoyFlight> Flying = new Dictionary<Player, DecoyFlight>();
        /// <summary>
        /// Set by Yield when another user takes the bird. OnDestroy then leaves the pin and the
        /// AnimDirector claim alone.
        /// </summary>
        private bool _yielded;

        /// <summary>
        /// DestroyImmediate runs OnDestroy now, with _yielded already true.
        /// </summary>
        public void Yield()
        {
            _yielded = true;
            DestroyImmediate(this);
        }

        private Player _owner;
        private Character _target;
        private ZDOID _targetId;
        /// <summary>
        /// Times are Time.time seconds. _born feeds the 60 s limit, _t0 marks the start of the
        /// current phase, and _until is when the decoy ends; _nextCaw and _dodgeAt are cooldowns.
        /// _seed and _start go to Decoy.Orbit.
        /// </summary>
        private float _seed, _until, _born, _t0, _nextCaw, _dodgeAt;
        private double _start;
        /// <summary>
        /// 0 = outbound arc, 1 = circling the target, 2 = flying home.
        /// </summary>
        private int _phase;
        private bool _seen;
        private ShoulderPin _pin;
        private ShoulderLife _life;
        private Unhooked _hook;
        private RavenMotor _motor;
        private FlightBody _body;
        private ParticleSystem _trail;
        /// <summary>
        /// True for a bird made by StrikeFlight.StandIn; Land destroys that whole object.
        /// </summary>
        private bool _clone;

        /// <summary>
        /// True only while the owner has a live flight in the map.
        /// </summary>
        internal static bool Out(Player p)
        {
            DecoyFlight f;
            return (bool)p && Flying.TryGetValue(p, out f) && (bool)(Object)f;
        }

        /// <summary>
        /// Uses the owner's shoulder model if AnimDirector lets it take Strike; otherwise it asks
        /// StrikeFlight.StandIn for a replacement, and gives up if neither exists.
        /// </summary>
        internal static void Fly(Player owner, Character target, ZDOID targetId, float seed, double start, float until)
        {
            if (!owner || !target)
                return;
            GameObject bird = Shoulder.ModelOf(owner, false);
            if (bird && !AnimDirector.CanTake(bird, RavenAct.Strike))
                bird = null;
            bool clone = false;
            if (!bird)
            {
                bird = StrikeFlight.StandIn(owner, false);
                clone = true;
                if (!bird)
                    return;
            }
            DecoyFlight old = bird.GetComponent<DecoyFlight>();
            // Removing the old flight immediately runs its OnDestroy before the new one disables
            // the pin. A deferred destroy would re-enable the pin after this one switched it off.
            if (old)
                DestroyImmediate(old);
            DecoyFlight f = bird.AddComponent<DecoyFlight>();
            f._owner = owner;
            f._target = target;
            f._targetId = targetId;
            f._seed = seed;
            f._start = start;
            f._until = until;
            f._clone = clone;
            f._pin = bird.GetComponent<ShoulderPin>();
            f._life = bird.GetComponent<ShoulderLife>();
            f._motor = RavenMotor.Of(bird, false, owner);
            // Claims the bird for Strike, with this flight as the claimant. The label text differs
            // for a replacement bird.
            AnimDirector.Take(bird, RavenAct.Strike, f, clone ? "обманка, замінник" : "обманка");
            if (f._pin)
                f._pin.enabled = false;
            if (!clone)
                f._hook = Unhooked.From(bird.transform);
            f._born = Time.time;
            f._t0 = Time.time;
            f._phase = 0;
            f._nextCaw = Time.time + 1f;
            // launch from the shoulder, toward the target and upward
            Vector3 dir = Body.Center(target) - bird.transform.position;
            // Launch velocity is 3 toward the target's centre plus 2.5 upward. For a level target
            // straight ahead that is (0, 2.5, 3). If the target is within 0.1 m, the owner's
            // forward direction is used instead.
            f._motor.Launch(((dir.sqrMagnitude > 0.01f ? dir.normalized : owner.transform.forward) * 3f
                + Vector3.up * 2.5f), "удар", 0.7f);
            // Read after Launch, which is when the motor has a body to give.
            f._body = f._motor.Body;
            Flying[owner] = f;
            // The feather trail is added only for the local player or for owners that Shadow has
            // not flagged.
            if (owner == Player.m_localPlayer || !Shadow.Flagged(owner))
                f._trail = Feathers.Trail(bird.transform, false);
            RavenFx.Play("sfx_raven_flap", bird.transform.position, Quaternion.identity);
        }

        // sends the caster's decoy raven home
        internal static void Home(ZDOID caster, bool seenThrough)
        {
            // Stops at the first matching flight that is not already returning, so a return in
            // progress keeps its _seen value.
            foreach (KeyValuePair<Player, DecoyFlight> p in Flying)
                if ((bool)p.Key && (bool)p.Value && p.Key.GetZDOID() == caster && p.Value._phase != 2)
                {
                    p.Value._seen = seenThrough;
                    p.Value.GoHome();
                    break;
                }
        }

        /// <summary>
        /// Resetting _t0 makes the HomeSpeed elapsed time count from the turn. The caw plays only
        /// when the decoy was seen through, and only the local owner gets the message, keyed by
        /// outcome.
        /// </summary>
        private void GoHome()
        {
            _phase = 2;
            _t0 = Time.time;
            if (_seen)
                RavenFx.Play("sfx_raven_kaw", transform.position, Quaternion.identity);
            if (ReferenceEquals(_owner, Player.m_localPlayer))
                RavenSkills.GiftSay(false, _seen ? "hdecoy_seen" : "hdecoy_end",
                    _seen ? Lang.T("Розкусив, бевзь. Лечу назад.") : Lang.T("Набридло дражнити. Я вдома."));
        }

        /// <summary>
        /// Prefers a point 0.1 above the pin's bone, then the owner's eye point, then the bird's
        /// own position.
        /// </summary>
        private Vector3 Seat()
        {
            if (_pin && _pin.Bone)
                return _pin.Bone.position + Vector3.up * 0.1f;
            return _owner ? _owner.GetEyePoint() : transform.position;
        }

        private void LateUpdate()
        {
            Step();
            // Skips ShoulderLife once this component no longer exists, and also while an enabled
            // pin is driving the bird.
            if ((bool)this && _life && (!_pin || !_pin.enabled))
                _life.Apply();
        }

        private void Step()
        {
            float dt = Time.deltaTime;
            // Hard limits: a missing or dead owner, or 60 s in the air, lands the bird at once
            // without flying home.
            if (!_owner || _owner.IsDead() || Time.time - _born > 60f)
            {
                Land();
                return;
            }
            // After GoHome the phase is 2, so the return branch below runs in this same frame.
            if (_phase != 2 && (!_target || _target.IsDead() || Time.time >= _until + 1.5f))
                GoHome();
            if (_phase == 2)
            {
                Vector3 seat = Seat();
                // Home returns true on arrival. HomeSpeed gets the owner's velocity and the
                // seconds since the return began.
                if (_motor.Home(seat, _owner,
                    _body.HomeSpeed(Strike.ReturnSpeed, _owner.GetVelocity(), Time.time - _t0), dt, true, _born))
                    Land();
                return;
            }
            // The station is recomputed each frame from the seed and start time, so it follows the
            // moving target.
            Vector3 station = Decoy.Orbit(_target, _seed, _start);
            if (_phase == 0)
            {
                // the arc: fast toward the circle, settle in when close
                float rem = _motor.Steer(station, Strike.Speed * 1.1f, false, 0.4f, dt, Vector3.zero, 1f, true);
                // Switches to circling within 1.2 m of the station, or after 12 s if it never gets
                // that close.
                if (rem < 1.2f || Time.time - _t0 > 12f)
                {
                    _phase = 1;
                    _t0 = Time.time;
                }
            }
            else
            {
                // Circling uses the orbit speed times 1.25, slower than the 1.1 times strike speed
                // of the arc.
                _motor.Steer(station, Decoy.OrbitSpeed * 1.25f, false, 0.7f, dt, Vector3.zero, 0.3f, true);
                // dodge the target's attacks and caw now and then
                Humanoid hu = _target as Humanoid;
                if (hu && hu.InAttack() && Time.time >= _dodgeAt)
                {
                    // Dodges at most once per second, however long the attack lasts.
                    _dodgeAt = Time.time + 1f;
                    // Horizontal direction perpendicular to the line from target to bird. The
                    // random factor from -2 to 2 sends the dodge to either side.
                    Vector3 away = Vector3.Cross(Vector3.up,
                        (transform.position - _target.transform.position).normalized);
                    // Keeps 60% of the current velocity and adds 3 upward plus the sideways push.
                    _body.Kick(_body.Vel * 0.6f + Vector3.up * 3f + away * Random.Range(-2f, 2f));
                    if (_life)
                        _life.Flap(0.4f);
                    // 60% of dodges also play the template raven's despawn effect, passing 0.3 as
                    // the last argument.
                    if (Random.value < 0.6f)
                    {
                        Raven t = Shoulder.Template(false);
                        if (t && t.m_despawnEffect != null)
                            t.m_despawnEffect.Create(transform.position, Quaternion.identity, null, 0.3f);
                    }
                }
                if (Time.time >= _nextCaw)
                {
                    // Caws come every 1.8 to 3.2 s.
                    _nextCaw = Time.time + Random.Range(1.8f, 3.2f);
                    RavenFx.Play("sfx_raven_kaw", transform.position, Quaternion.identity);
                }
            }
            if (!(bool)this)
                return;
            // Only phases 0 and 1 reach this point; the return branch exits earlier without
            // calling Finish.
            _motor.Finish(dt, 0f);
        }

        /// <summary>
        /// Shared by both landing paths: it drops the map entry, the AnimDirector claim and the
        /// trail before choosing between destroying a replacement bird and handing a real one back
        /// to its pin.
        /// </summary>
        private void Land()
        {
            Flying.Remove(_owner);
            AnimDirector.Release(gameObject, this);
            Feathers.EndTrail(_trail);
            _trail = null;
            if (_clone)
            {
                Destroy(gameObject);
                return;
            }
            if (_pin)
            {
                // hand the current pose to the pin so it brings the bird back to the seat
                Vector3 spot = transform.position;
                // The hook is restored before the pin is enabled, so the pin starts from the
                // bird's restored place in the hierarchy.
                if (_hook != null)
                {
                    _hook.Back();
                    _hook = null;
                }
                _pin.enabled = true;
                _pin.ComeBack(spot, transform.rotation);
            }
            // Destroy is deferred. OnDestroy then finds the map entry and the hook already gone,
            // and calls Release and EndTrail again.
            Destroy(this);
        }

        /// <summary>
        /// Cleanup for every exit path: Land, Yield, replacement by a new flight in Fly, or the
        /// bird object being destroyed. With _yielded set, the pin and the claim belong to the new
        /// user and are not touched.
        /// </summary>
        private void OnDestroy()
        {
            DecoyFlight f;
            if ((bool)_owner && Flying.TryGetValue(_owner, out f) && f == this)
                Flying.Remove(_owner);
            if (_hook != null)
            {
                _hook.Back();
                _hook = null;
            }
            if ((bool)_pin && !_clone && !_yielded)
                _pin.enabled = true;
            Feathers.EndTrail(_trail);
            _trail = null;
            if (!_yielded)
                AnimDirector.Release(gameObject, this);
        }
    }

    // while a decoy is active, the monsters it drives skip their own AI update
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class DecoyPatch
    {
        /// <summary>
        /// Returning false skips the original UpdateAI and reports true as its result. Decoy.Any is
        /// checked first, so Drives is only called while a decoy exists. On an exception the
        /// failure goes to PatchGuard and the original AI runs.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            try
            {
                if (!Decoy.Any || !Decoy.Drives(__instance, dt))
                    return true;
                __result = true;
                return false;
            }
            catch (System.Exception e)
            {
                PatchGuard.Fail("DecoyPatch", e);
                return true;
            }
        }
    }

    // hits the decoy marks as harmless are cancelled
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class DecoyHarmlessPatch
    {
        /// <summary>
        /// When Decoy.Harmless returns true, Character.Damage is skipped. Any exception lets the
        /// damage through unchanged.
        /// </summary>
        private static bool Prefix(HitData hit)
        {
            try
            {
                return !Decoy.Harmless(hit);
            }
            catch
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Before a character handles a damage RPC, this passes the hit to Decoy.Struck, but only on
    /// the peer that owns the character's valid ZNetView. As a void prefix it never blocks the
    /// original, and it discards any exception.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class DecoyStruckPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.IsOwner())
                    Decoy.Struck(__instance, hit);
            }
            catch
            {
            }
        }
    }

    // Default phrase banks for the two ravens' titles and texts.
    internal static class Defaults
    {
        /// <summary>
        /// Munin chooses Munin's banks and title chooses titles over texts. The shared arrays are
        /// returned by reference, so a caller writing into them changes the defaults.
        /// </summary>
        internal static string[] Get(bool munin, bool title)
        {
            return munin ? (title ? MuninTitles : MuninTexts) : (title ? HuginTitles : HuginTexts);
        }

        /// <summary>
        /// Several entries keep {x|y} groups as literal text; Get returns them unresolved. Twelve
        /// titles.
        /// </summary>
        internal static readonly string[] HuginTitles = new string[]
        {
            "Гей, мандрівнику!", "Зачекай хвильку…", "Одін бачить тебе.", "Маю для тебе слово.",
            "Кра! Послухай.", "Знову ми зустрілися.", "Вітри шепочуть…", "Добре, що ти {живий|жива}.",
            "Я ненадовго.", "Твоя сага пишеться.", "Присядь на мить.", "Я шукав тебе."
        };

        /// <summary>
        /// Twenty-four texts, used when Get is called with munin false and title false.
        /// </summary>
        internal static readonly string[] HuginTexts = new string[]
        {
            "Одін пам'ятає кожного, хто не здався. Ти — з таких.",
            "Не забувай їсти перед боєм. Порожній шлунок — поганий щит.",
            "Вогнище й дах над головою лікують краще за будь-яке зілля. Відпочинь, коли зможеш.",
            "Ліс шепоче, що сіролюди вночі сміливішають. Тримай смолоскип напоготові.",
            "Кожне дерево, яке ти {зрубав|зрубала}, — це майбутня стіна, що тебе вбереже.",
            "Навіть найдовша ніч закінчується світанком. Тримайся.",
            "Друзі поруч — теж сила. Не ходи {сам|сама} туди, де не видно дна.",
            "Полагодь спорядження, перш ніж іти далі. Зламаний меч нікого не захистить.",
            "Я бачив, як ти {бився|билася}. Одін був би задоволений.",
            "Перш ніж плисти в незнане море, полагодь корабель і візьми запас їжі.",
            "Портал біля дому — найкращий подарунок, який ти можеш собі зробити.",
            "Слухай землю: руда лежить там, де інші бояться копати.",
            "Відпочинь трохи. Навіть боги іноді сидять біля вогню.",
            "Не женися за кожною зіркою на ворогові — деякі несуть більше болю, ніж здобичі.",
            "Могила — не кінець, а лише урок. Та краще вчитися без неї.",
            "Медовуха перед боєм — мудрість, а не слабкість.",
            "Пам'ятай, звідки ти {прийшов|прийшла}. Дорога додому завжди коротша.",
            "Ти {сильніший, ніж був|сильніша, ніж була} учора. Я помітив.",
            "Коли буря вщухне, вирушай. А доти тебе гріє вогонь.",
            "Боги не вимагають бути безстрашним. Лише не зупинятися.",
            "Озирнися довкола: світ, який ти {зробив|зробила} безпечнішим, теж твоя здобич.",
            "Мунін знову щось бурчав про тебе. Не слухай його — він заздрить.",
            "Знаєш, у чому секрет великих воїнів? Вони просто не здохли раніше за інших.",
            "Іноді найкращий план — не мати плану. Але в тебе, бля, це вже система."
        };

        /// <summary>
        /// Fourteen titles, used when Get is called with munin true and title true.
        /// </summary>
        internal static readonly string[] MuninTitles = new string[]
        {
            "О, бля, знов ти.", "Кра. Не радій, довбойоб.", "Ну й пиздець на тобі манатки.",
            "Я тут не сам захотів, ясно?", "Одін послав глянуть, чи ти ше не {здох|здохла}.", "Ше {живий|жива}? Тю. Шкода.",
            "Слухай сюди, лошара.", "Швидко, бля, в мене діла.", "Хто тебе так одягав, сліпий троль?", "Не дякуй, мудило.",
            "Йо, терпило!", "Агов, їбанько, ходи сюди.", "Знов ти смердиш на всю округу.", "Кра, нахуй. Ну, в смислі, привіт.",
        };

        /// <summary>
        /// Forty-six texts for Munin, with the same {x|y} groups as the other banks.
        /// </summary>
        internal static readonly string[] MuninTexts = new string[]
        {
            "Одін питав, як ти. Я сказав, шо нормально — {для довбойоба, шо тричі здох|для довбойобки, шо тричі здохла} від кабана. Від КАБАНА.",
            "Хугін каже, шо ти «подаєш надії». Хугін — ботан і хуйло. А я — ні.",
            "Твоя база — як гніздо, шо сліпа сова з бодуна ліпила. Зате горить — охуїти як.",
            "Шо спільного в тебе з тролем? Обидва думаєте кийком. Тіко в троля він хоч важкий.",
            "Здохнеш знов — заберу всі твої блискучки. Я ворон, мені на ту мораль похуй.",
            "Вальгалла тебе не чекає. Вальгалла, бля, взагалі не в курсі, шо ти є.",
            "Ше трохи — і сіролюди про тебе пісню складуть. Про те, яке ти чмо.",
            "Ти так довго в мапу тупиш, ніби вона тебе за ручку поведе. Не поведе, дурне.",
            "Не лізь вночі на болото. А, нє, лізь. Мені треба з когось іржати.",
            "Я бачив, як ти, бля, {тікав|тікала} від водяника. Від ВОДЯНИКА! Кабан і то страшніший за тебе.",
            "Боги ржуть з твоїх планів. А я — з твого обладунку. Ти в ньому, як сарделька у фользі.",
            "Принеси шось блискуче — мо', перестану обсирати твою зачіску. Мо'. Не факт.",
            "Кенти кажуть, шо ти {незамінний|незамінна}. Пиздять, суки, з жалю.",
            "Одін бачить усе. І як ти дах ліпиш — теж. Досі блює, бідолаха.",
            "Я б тобі пораду дав. Але дивитись, як ти обсираєшся, — ну, це ж кіно.",
            "Ше одна смерть — і я буду бабло брати за те, шо твою душу довбану пасу.",
            "Хугін просив шось мудре передати. Я забив хуй. Бувай.",
            "Над тобою мух більше, ніж слави, засранцю.",
            "У бійці на мене не надійся. Я тут шоб дивитись, як тобі пиздюлів дають.",
            "Смердиш, як болотяний слиз, який хтось обісрав. Це я слиз похвалив, якшо шо.",
            "Якби тупість світилась, ти б {освітлював|освітлювала} весь Чорноліс, як ліхтар.",
            "Меч у тебе гостріший за мізки. А меч, бля, тупий. Вкурив? Нє? Ну й хуй з тобою.",
            "Я пів світу облетів, а {такого дебіла|такої дебілки}, як ти, так і не знайшов. Вітаю, хуле.",
            "Йди нахуй, але спершу медовухи бахни. Без неї ти ше {жалюгідніший|жалюгідніша}.",
            "Навіть Хугін тебе вже захищає без вогника. А він, бля, всіх захищає. Навіть мене.",
            "Одін тримає тебе {живим|живою} чисто по приколу. Не обламуй людям цирк.",
            "Я срав на голови найкращих рубак. На твою — соромно. Там і так усе в гівні.",
            "Слухай, {їбаний|їбана} ти лошаро, ше раз здохнеш від бджіл — я всій Вальгаллі розпатякаю. Всій!",
            "Твоя мамка, мо', вила від сорому, коли ти вперше {взяв|взяла} сокиру. І правильно, бля, вила.",
            "Одін око віддав, шоб помудріти. А тобі, сука, і двох мало, шоб троля впритул побачити.",
            "Ти не воїн. Ти, бля, ходячий мішок лута для кожного сіролюда в лісі.",
            "Я бачив, як ти від дощу під деревом {ховався|ховалася}. Під тим, шо потім на тебе й гепнулось, довбойобе.",
            "Знаєш, чого боги тебе ше не вбили? Бо ти {сам|сама} справляєшся, {сраний ти недоумку|срана ти недоумко}. Ото талант.",
            "Якби в Хельгейм за тупість пускали, ти б там {був королем|була королевою}, сука. На троні.",
            "Ше раз полізеш на Модера в шкіряних трусах — я всіх воронів скличу, шоб на це позирили.",
            "Ти хату будуєш так, наче троль тобі заплатив, шоб її легше було розйобати.",
            "Твій інвентар — смітник, бля. Двадцять каменюк, гнилий гриб і жодної, нахуй, думки.",
            "Одін сказав тебе пасти. Я зробив вигляд, шо не чув. Мені теж, бля, відпочивати треба.",
            "Ти болотяну жабу {нюхав|нюхала}, чи в тебе з рота завжди так тхне, {засранцю|засранко}?",
            "Як ти здихаєш, навіть могила твоя зітхає: «Знов цей мудак».",
            "Я б тобі на голову плюнув, але ворони не плюються. Тому я насеру. Чекай, зара.",
            "Ти від кабанів тікаєш, як від податкової. Тіко податкова бабло бере, а кабан — гідність.",
            "Слухай, а ти хоч {пробував|пробувала} не бути {довбойобом|довбойобкою}? Хоч день? Хоч годинку, бля?",
            "У Вальгаллі є дошка ганьби. Твоя пика там уже висить. Двічі. Я сам вішав.",
            "Манатки на тобі ковзають, мізки теж. Тверде в тебе тіко одне — бажання знов здохнути.",
            "Здохни хоч раз красиво, сука. Мені для мемуарів треба шось, крім твого вереску.",
        };
    }
}
