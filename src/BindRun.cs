/*
 * Runs a per-player "bind" ability. A bind id is parsed into a power. Spent charges count down as
 * timers. Movement, health and combat events can fire the bind automatically. Each fire applies
 * instant area effects and lingering states such as a shield, heal over time, vanish, leech, light
 * and a hel field. Tick is the per-frame entry point: it reloads state when the player or bind id
 * changes, rechecks rune stars, counts charges down, keeps the status badge current, runs the
 * lingering states, watches for events and writes state to m_customData at most every two seconds.
 * Fire is shared by button presses and automatic triggers. Blow raises _ours around each damage
 * call so OnOutgoing skips the bind's own hits. Nearby allies get heals and shields through routed
 * RPCs set up in Register.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// В'язь як механіка: заряди, спрацьовування та стани, що лишаються після неї.
    /// </summary>
    internal static class BindRun
    {
        /// <summary>
        /// Key under which Save writes "b=&lt;bind&gt;;on=0|1;t=&lt;seconds&gt;,..." into the
        /// player's m_customData, and which Load parses back.
        /// </summary>
        internal const string StateKey = "RavenWatch_bindrun";
        /// <summary>
        /// Minimum seconds between two fires, checked against _lastFire in Fire even when charges
        /// remain.
        /// </summary>
        internal const float Gap = 2f;
        /// <summary>
        /// Routed RPC names registered in Register: RpcHeal carries a fraction of max health, and
        /// RpcShield carries a fraction plus a duration in seconds.
        /// </summary>
        const string RpcHeal = "RavenWatch_BindHeal";
        /// <summary>
        /// Name given to the status effect template that Rush builds and reuses.
        /// </summary>
        const string RushName = "RavenWatch_BindRush";
        const string RpcShield = "RavenWatch_BindShield";

        /// <summary>
        /// Parsed bind, null when the id does not parse; kept so Tick can rebuild the power when
        /// rune stars change.
        /// </summary>
        static Bind _b;
        /// <summary>
        /// Derived power; null means there is no bind, and most entry points return early in that
        /// case.
        /// </summary>
        static BindPower _pow;
        // На диск — не частіше ніж раз на дві секунди.
        static float _saveAt;
        /// <summary>
        /// Set by Load and while charge timers run; Tick saves once it is set and _saveAt has
        /// passed, and Save clears it.
        /// </summary>
        static bool _dirty;
        /// <summary>
        /// Next time Tick compares rune stars with the power's; it is pushed 0.5 s ahead after each
        /// check.
        /// </summary>
        static float _lookAt;

        /// <summary>
        /// Incremented on every change visible outside: load, charge spent or restored, toggle and
        /// power rebuild.
        /// </summary>
        internal static int Version;

        internal static BindPower Power { get { return _pow; } }
        /// <summary>Текст без розмітки — для бейджа й рядка команд.</summary>
        internal static string Plain { get { return _plain; } }
        internal static bool On { get { return _on; } }
        internal static bool Active { get { return _pow != null; } }
        /// <summary>
        /// Total charges minus timers still running, floored at zero because a power rebuild in
        /// Tick can leave more timers than charges. Example: 3 charges with 2 timers gives 1.
        /// </summary>
        internal static int Charges { get { return _pow != null ? Mathf.Max(0, _pow.Charges - _spent.Count) : 0; } }

        /// <summary>Скільки секунд до відновлення найближчого заряду, або 0.</summary>
        internal static float NextIn
        {
            get
            {
                // The soonest recharge is the smallest remaining timer: timers 12.4 and 3.1 give
                // 3.1.
                if (_spent.Count == 0) return 0f;
                float min = float.MaxValue;
                foreach (float t in _spent) min = Mathf.Min(min, t);
                return min;
            }
        }

        /// <summary>
        /// Builds a power for any id without touching the current state; returns null when the id
        /// does not parse.
        /// </summary>
        internal static BindPower PowerOf(string id)
        {
            Bind b = Bind.Parse(id);
            return b != null ? BindPower.Of(b) : null;
        }

        /// <summary>
        /// Player whose state is loaded; Tick compares by reference and reloads with newPlayer set
        /// when it differs.
        /// </summary>
        static Player _player;

        // ----- стан гравця --------------------------------------------

        static string _bind = "";
        /// <summary>
        /// When false, the bind neither fires nor recharges, and Tick skips Watch.
        /// </summary>
        static bool _on = true;
        // Заряди, що відновлюються: скільки секунд лишилось до відновлення кожного.
        static readonly List<float> _spent = new List<float>();

        /// <summary>
        /// Seconds of continuous fast running; Watch fires "sprint" once it reaches 3.
        /// </summary>
        static float _run;
        /// <summary>
        /// Keeps "sprint" to one fire per run until running stops.
        /// </summary>
        static bool _ran;
        /// <summary>
        /// Dodge state of the previous frame, so "dodge" fires only on the frame a dodge starts.
        /// </summary>
        static bool _dodged;
        /// <summary>
        /// True while airborne; _maxAir then holds the highest y reached during that jump or fall.
        /// </summary>
        static bool _air;
        static float _maxAir = float.MinValue;
        /// <summary>
        /// Health fraction of the previous frame, used to detect the drop through 30%.
        /// </summary>
        static float _hpWas = 1f;
        /// <summary>
        /// Starts far in the past so the first fire is never blocked by Gap.
        /// </summary>
        static float _lastFire = -100f;
        static string _plain = "";

        // ----- ефекти, що лишаються --------------------------------

        internal static bool Shielded { get { return _shield > 0f || Time.time < _lightUntil; } }
        /// <summary>
        /// True only while Blow is inside a damage call; OnOutgoing and the Ours property read it.
        /// </summary>
        static bool _ours;
        /// <summary>
        /// All "Until" fields are Time.time deadlines; an effect counts as active while Time.time
        /// is below its deadline.
        /// </summary>
        static float _vanishUntil;
        static float _leechUntil;
        static float _leechPct;
        /// <summary>
        /// Remaining leech hits; OnOutgoing spends one per damaging hit until this reaches zero or
        /// _leechUntil passes.
        /// </summary>
        static int _leechHits;
        /// <summary>
        /// Shield points left, their expiry, and the full size used as the denominator for
        /// ShieldFrac.
        /// </summary>
        static float _shieldUntil, _shield, _shieldMax = 1f;
        /// <summary>
        /// Heal over time: the deadline, the amount per tick, and the time of the next one-second
        /// tick.
        /// </summary>
        static float _hotUntil, _hotPerSec, _hotTick;
        static float _rushUntil;
        static SE_Stats _rushTemplate;
        /// <summary>
        /// _greatPw stores the power times night multiplier of the last Great cast, so the ticks of
        /// light and hel in States reuse it.
        /// </summary>
        static float _lightUntil, _lightTick, _greatPw = 1f;
        static float _helUntil, _helTick;
        /// <summary>
        /// The hel field stays where it was cast and does not follow the player.
        /// </summary>
        static Vector3 _helAt;
        /// <summary>
        /// Deadline for the doubled shadow strike; it is zeroed once the strike is used.
        /// </summary>
        static float _shadowStrikeUntil;
        /// <summary>
        /// Time of the last "heavy" trigger, spacing those triggers at least 0.6 s apart.
        /// </summary>
        static float _heavyAt;
        /// <summary>
        /// Time of the last accepted heal per RPC sender, used by OnHeal for throttling.
        /// </summary>
        static readonly Dictionary<long, float> _healFrom = new Dictionary<long, float>();
        /// <summary>
        /// Reflected private field of Humanoid that IsSecondary reads.
        /// </summary>
        static readonly FieldInfo SecondaryOf = AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");

        // ----- завантаження й збереження ---------------------------

        static void Load(Player p, string bind, bool newPlayer)
        {
            // Resets all per-bind state from the new id. It then restores on/off and charge timers
            // only when the saved state names the same bind id.
            _bind = bind;
            _b = Bind.Parse(bind);
            _pow = _b != null ? BindPower.Of(_b) : null;
            _plain = _pow != null ? StripTags(_pow.Sentence()) : "";
            // Timers are cleared before restoring, so a bind id absent from the saved state starts
            // with full charges.
            _spent.Clear();
            _on = true;
            _leechHits = 0;
            // Leech, shadow, hel, light, heal-over-time and vanish all end on reload; _leechUntil
            // stays set but has no effect with zero hits.
            _shadowStrikeUntil = _helUntil = _lightUntil = _hotUntil = _vanishUntil = 0f;
            _lookAt = 0f;
            if (newPlayer)
            {
                // Інший герой: щит попереднього йому не належить.
                _shield = _shieldUntil = 0f;
            }
            // Forces Badge to replace the status effect and BadgeText to rebuild its cached
            // string.
            _badgeStale = true;
            _badgeKey = -1;

            bool on = true;
            var spent = new List<float>();
            string s;
            // Example: "b=X;on=0;t=12.5,3" restores off and two timers, 12.5 and 3. Parts without
            // '=' or starting with it, and unparsable numbers, are skipped; negative times become
            // 0.
            if (p != null && p.m_customData.TryGetValue(StateKey, out s))
            {
                string savedBind = "";
                foreach (string part in s.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = part.Substring(0, eq), v = part.Substring(eq + 1);
                    if (k == "b") savedBind = v;
                    else if (k == "on") on = v != "0";
                    else if (k == "t")
                        foreach (string t in v.Split(','))
                            if (float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) spent.Add(Mathf.Max(0f, f));
                }
                // Інша в'язь — збережений стан їй не належить.
                if (savedBind == bind) { _on = on; _spent.AddRange(spent); }
            }
            // Зарядів могло стати менше, ніж збережено.
            if (_pow != null)
                while (_spent.Count > _pow.Charges) _spent.RemoveAt(_spent.Count - 1);
            // Marks the state dirty so a trimmed or restored state is written back on a later
            // Tick.
            _dirty = true;
            Version++;
        }

        static void Save(Player p)
        {
            // Clears the flag even when there is no player, so a null player does not cause
            // retries.
            _dirty = false;
            if (p == null) return;
            // With no bind the key is removed rather than written empty.
            if (_bind.Length == 0) { p.m_customData.Remove(StateKey); return; }
            StringBuilder sb = new StringBuilder("b=").Append(_bind).Append(";on=").Append(_on ? 1 : 0);
            if (_spent.Count > 0)
            {
                sb.Append(";t=");
                for (int i = 0; i < _spent.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    // Each timer is written with at most one decimal: 12.46 becomes "12.5", and 3
                    // becomes "3".
                    sb.Append(_spent[i].ToString("0.#", CultureInfo.InvariantCulture));
                }
            }
            p.m_customData[StateKey] = sb.ToString();
        }

        /// <summary>Увімкнути/вимкнути в'язь (raven bind on/off).</summary>
        internal static void SetOn(Player p, bool on)
        {
            // Does nothing when the state is unchanged, so there is no save, no Version bump and
            // no message.
            if (_on == on) return;
            _on = on;
            // Saved at once instead of waiting for the throttled save in Tick.
            Save(p);
            Version++;
            if (p != null) RavenMsg.Center(p, on ? Lang.T("В'язь увімкнено.") : Lang.T("В'язь вимкнено: не спрацьовує й не відновлює заряди."), 1);
        }

        // ----- такт кожного кадру -----------------------------------

        internal static void Tick(Player p, float dt)
        {
            // Reloads when the rune book's bind differs from the loaded one or the player object
            // changed; only a player change clears the shield.
            RuneBook.Data d = RuneBook.Of(p);
            bool changed = !ReferenceEquals(p, _player);
            if (d.Bind != _bind || changed) { _player = p; Load(p, d.Bind, changed); }
            // Shadow.Murk receives every frame whether vanish time remains; with no power it
            // always receives false.
            Shadow.Murk(p, _pow != null && Time.time < _vanishUntil);

            // With no bind the badge is hidden and a pending save is flushed. Lingering states are
            // not ticked, but the shield still works in Absorb.
            if (_pow == null)
            {
                Badge(p, false);
                if (_dirty) Save(p);
                return;
            }
            // Зоряність рун могли змінити: силу перечитуємо.
            if (Time.time >= _lookAt)
            {
                _lookAt = Time.time + 0.5f;
                // Stars are checked at most every 0.5 s. A change rebuilds the power and its text;
                // Charges stays at zero or above even if the charge count drops below the timers
                // in use.
                if (RuneStars.BindStars(_b) != _pow.Stars)
                {
                    _pow = BindPower.Of(_b);
                    _plain = StripTags(_pow.Sentence());
                    Version++;
                    _badgeStale = true;   // заряди могли скоротитись
                }
            }

            // When dead or switched off, timers freeze and do not recharge.
            bool alive = _on && !p.IsDead();
            if (alive && _spent.Count > 0)
            {
                // Iterates backwards so RemoveAt does not skip entries. All timers count down
                // together: [5, 1.2] with dt 0.5 becomes [4.5, 0.7].
                for (int i = _spent.Count - 1; i >= 0; i--)
                {
                    _spent[i] -= dt;
                    if (_spent[i] <= 0f) { _spent.RemoveAt(i); Version++; }
                }
                // The state is dirty whenever timers run, so recharge progress is saved about
                // every two seconds.
                _dirty = true;
            }

            Badge(p, true);
            // Lingering states keep ticking even while the bind is off or the player is dead.
            States(p, dt);
            if (alive) Watch(p, dt);
            else
            {
                // While not watching, health and movement trackers are reset. This stops stale
                // values from firing "lowhp" or "land" right after revival or re-enabling.
                _hpWas = p.GetMaxHealth() > 0f ? p.GetHealth() / p.GetMaxHealth() : 1f;
                _air = false; _run = 0f; _ran = false;
            }

            // Throttled save: at most once per two seconds.
            if (_dirty && Time.time >= _saveAt)
            {
                _saveAt = Time.time + 2f;
                Save(p);
            }
        }

        static void Watch(Player p, float dt)
        {
            // Running counts only above 2 m/s. After 3 s of unbroken running, "sprint" fires once;
            // stopping resets both counters.
            bool running = p.IsRunning() && p.GetVelocity().magnitude > 2f;
            if (running)
            {
                _run += dt;
                if (_run >= 3f && !_ran) { _ran = true; Trigger(p, "sprint"); }
            }
            else { _run = 0f; _ran = false; }

            bool dodging = p.InDodge();
            // Fires only on the frame the dodge begins.
            if (dodging && !_dodged) Trigger(p, "dodge");
            _dodged = dodging;

            float frac = p.GetMaxHealth() > 0f ? p.GetHealth() / p.GetMaxHealth() : 1f;
            // Fires when health crosses below 30% from at or above it, but not on death. 0.35 to
            // 0.25 fires; 0.25 to 0.2 does not.
            if (frac < 0.3f && _hpWas >= 0.3f && frac > 0f) Trigger(p, "lowhp");
            _hpWas = frac;

            float y = p.transform.position.y;
            // Tracks the peak height while airborne. On touching ground, a drop of 4 m or more
            // fires "land": a peak of 10 and a landing at 5.5 fires.
            if (!p.IsOnGround())
            {
                if (!_air) { _air = true; _maxAir = y; }
                else _maxAir = Mathf.Max(_maxAir, y);
            }
            else if (_air)
            {
                _air = false;
                if (_maxAir - y >= 4f) Trigger(p, "land");
            }
        }

        /// <summary>Природна подія (біг, ухил, приземлення, удари).</summary>
        internal static void Trigger(Player p, string what)
        {
            // Only the local player fires. Events are ignored unless listed in the binding's When
            // set, and only Auto and Motion modes react to them.
            if (_pow == null || p == null || p != Player.m_localPlayer) return;
            if (!_pow.When.Contains(what)) return;
            if (_pow.Mode == BindMode.Auto || _pow.Mode == BindMode.Motion) Fire(p);
        }

        // ----- натиск ---------------------------------------------

        /// <summary>Кнопка «В'язь» (raven bind press) — лише для в'язей на кнопці.</summary>
        internal static string Press(Player p)
        {
            if (_pow == null) return Lang.T("У тебе нема в'язі.");
            if (_pow.Mode != BindMode.Button) return Lang.T("Ця в'язь спрацьовує сама.");
            // Returns Fire's result, which is null on success.
            return Fire(p);
        }

        /// <summary>
        /// Вистрелити в'яззю: з'їдає заряд і робить дію. null — спрацювала, інакше причина відмови.
        /// </summary>
        internal static string Fire(Player p)
        {
            // The checks run in this order, so the first failing one decides the message.
            if (_pow == null || p == null || p.IsDead()) return Lang.T("У тебе нема в'язі.");
            if (!_on) return Lang.T("В'язь вимкнено.");
            // The wait is rounded up: 2.1 s shows as 3.
            if (Charges <= 0) return Lang.F("Заряди ще не відновились ({0} с).", Mathf.CeilToInt(NextIn));
            if (Time.time - _lastFire < Gap) return Lang.T("Зарано.");

            // The night multiplier of 1.6 scales the power in Do and Great when night is flagged
            // and it is night or the player is indoors; Rush does not use it.
            float night = _pow.Night && (EnvMan.IsNight() || p.InInterior()) ? 1.6f : 1f;

            // Порожній натиск не з'їдає заряд.
            if (_pow.Mode != BindMode.Motion)
            {
                // Scans 30 m times Radius for hammer and 10 m times Radius otherwise. The fire is
                // allowed if any action would help, and the refusal message depends only on
                // whether foes were found. Motion mode skips this check.
                bool foes = Foes(p, (_pow.Active == "hammer" ? 30f : 10f) * _pow.Radius).Count > 0;
                bool useful = _pow.Active.Length > 0 && Useful(p, _pow.Active, foes);
                foreach (string a in _pow.What) useful |= Useful(p, a, foes);
                if (!useful) return foes ? Lang.T("Зараз це нічого не дасть.") : Lang.T("Поруч нема ворогів.");
            }

            // The charge is spent and saved before the effects run; its timer starts at Recharge
            // seconds.
            _lastFire = Time.time;
            _spent.Add(_pow.Recharge);
            Save(p);
            Version++;

            // One roll per fire; every action of this fire shares the same twice result.
            bool twice = _pow.Double > 0f && UnityEngine.Random.value < _pow.Double;
            if (_pow.Mode == BindMode.Motion) Rush(p, twice);
            else
            {
                if (_pow.Active.Length > 0) Great(p, _pow.Active, night, twice);
                foreach (string a in _pow.What) Do(p, a, night, twice);
            }
            // Heals the caster 5% of max health and sends the same fraction to allies within 8 m.
            if (_pow.AllyHeal) HealNear(p, 0.05f);
            if (_pow.BloodCost)
            {
                // Жертва кров'ю: лише поки лишається щонайменше 30% здоров'я.
                float max = p.GetMaxHealth(), take = max * 0.1f;
                // Example with max 100: the price is 10; at 45 health it is paid (35 left), and at
                // 38 it is skipped, but the effects have already happened.
                if (p.GetHealth() - take >= max * 0.3f) p.UseHealth(take);
            }
            BindFx.Cast(p, BindFx.MainAction(_pow));
            RavenFx.Play("sfx_raven_kaw", p.transform.position, Quaternion.identity);
            return null;
        }

        /// <summary>
        /// Чи дасть дія щось зараз: бойові — лише коли поруч вороги, ліки — лише коли здоров'я нижче 90%.
        /// </summary>
        static bool Useful(Player p, string a, bool foes)
        {
            // Combat actions need foes, and heal needs health under 90%. Any other action, such as
            // shield, light or runeshield, always counts as useful.
            switch (a)
            {
                case "flash": case "frost": case "chain": case "poison": case "gust": case "vanish":
                case "leech": case "sun": case "crown": case "hammer": case "hel": case "shadow":
                case "sacrifice":
                    return foes;
                case "heal":
                    if (p.GetMaxHealth() <= 0f) return false;
                    return p.GetHealth() / p.GetMaxHealth() < 0.9f;
            }
            return true;
        }

        /// <summary>Чи йде зараз удар самої в'язі.</summary>
        internal static bool Ours { get { return _ours; } }

        /// <summary>Лишилось секунд стійкого стану, або 0.</summary>
        internal static float StateLeft(int i)
        {
            // Indexes 0 to 4 map to shield, heal over time, vanish, leech and rush; any other
            // index gives 0. Shield and leech count only while points or hits remain.
            float now = Time.time;
            float until = 0f;
            switch (i)
            {
                case 0: if (_shield > 0f) until = _shieldUntil; break;
                case 1: until = _hotUntil; break;
                case 2: until = _vanishUntil; break;
                case 3: if (_leechHits > 0) until = _leechUntil; break;
                case 4: until = _rushUntil; break;
            }
            return Mathf.Max(0f, until - now);
        }

        /// <summary>Скільки щита лишилося.</summary>
        internal static float ShieldLeft { get { return Time.time > _shieldUntil ? 0f : _shield; } }
        /// <summary>
        /// The denominator is at least 1: 15 shield points of a 30 maximum gives 0.5.
        /// </summary>
        internal static float ShieldFrac { get { return Mathf.Clamp01(ShieldLeft / Mathf.Max(1f, _shieldMax)); } }

        // ----- складові в'язі --------------------------------------

        static void Do(Player p, string a, float night, bool twice)
        {
            BindPower b = _pow;
            // Example: weapon 40, Pow 1 at night (1.6) and Instant 1 gives flash 40 × 0.4 × 1.6 =
            // 25.6 fire per foe.
            float pw = b.Pow * night;
            float w = Weapon(p);
            float max = p.GetMaxHealth();
            Vector3 at = p.transform.position;

            switch (a)
            {
                case "flash":
                    foreach (Character c in Foes(p, 4f * b.Radius))
                    {
                        var h = Hit(p, c); h.m_damage.m_fire = w * 0.4f * pw * b.Instant; Blow(c, h);
                    }
                    // Twice makes flash a second full round of blows; frost, chain and poison
                    // double their damage instead.
                    if (twice)
                    {
                        foreach (Character c in Foes(p, 4f * b.Radius))
                        {
                            var h = Hit(p, c); h.m_damage.m_fire = w * 0.4f * pw * b.Instant; Blow(c, h);
                        }
                    }
                    BindFx.Nova(p, a, at, 4f * b.Radius, 0f);
                    break;
                case "frost":
                    foreach (Character c in Foes(p, 5f * b.Radius))
                    {
                        var h = Hit(p, c); h.m_damage.m_frost = w * 0.15f * pw * (twice ? 2f : 1f);
                        Blow(c, h);
                    }
                    BindFx.Nova(p, a, at, 5f * b.Radius, 0f);
                    break;
                case "chain":
                {
                    var list = Foes(p, 10f * b.Radius);
                    // Foes are sorted by distance from the caster, so the nearest Targets foes are
                    // struck, in order.
                    list.Sort((x, y) => Vector3.Distance(at, x.transform.position).CompareTo(Vector3.Distance(at, y.transform.position)));
                    var pts = new List<Vector3>();
                    for (int i = 0; i < list.Count && i < b.Targets; i++)
                    {
                        pts.Add(list[i].GetCenterPoint());
                        var h = Hit(p, list[i]); h.m_damage.m_lightning = w * 0.5f * pw * b.Instant * (twice ? 2f : 1f);
                        Blow(list[i], h);
                    }
                    BindFx.Bolt(p, pts);
                    break;
                }
                case "poison":
                    foreach (Character c in Foes(p, 4f * b.Radius))
                    {
                        var h = Hit(p, c); h.m_damage.m_poison = w * 0.6f * pw * (twice ? 2f : 1f);
                        Blow(c, h);
                    }
                    BindFx.Nova(p, a, at, 4f * b.Radius, 0f);
                    break;
                case "gust":
                    foreach (Character c in Foes(p, 4f * b.Radius))
                    {
                        var h = Hit(p, c);
                        h.m_damage.m_blunt = w * 0.1f * pw * b.Instant;
                        // Gust pushes with force 60, or 96 when twice.
                        h.m_pushForce = 60f * (twice ? 1.6f : 1f);
                        Blow(c, h);
                    }
                    BindFx.Nova(p, a, at, 4f * b.Radius, 0f);
                    break;
                case "heal":
                    // Heals 15% at once, then spreads a further 10% over 5 × Dur seconds in
                    // one-second ticks. With max 200 and all factors 1: 30 now, then 4 per tick.
                    p.Heal(max * 0.15f * pw * b.Personal * (twice ? 2f : 1f), true);
                    _hotUntil = Time.time + 5f * b.Dur;
                    _hotPerSec = max * 0.1f * pw * b.Personal / (5f * b.Dur);
                    BindFx.Heal(p);
                    break;
                case "vanish":
                    // Vanish lasts 3 × Dur seconds, or twice that when doubled.
                    _vanishUntil = Time.time + 3f * b.Dur * (twice ? 2f : 1f);
                    BindFx.Nova(p, a, at, 1.5f, 0f);
                    break;
                case "leech":
                    // Leech heals on the next three damaging hits, each for 15% × pw × Personal of
                    // the damage dealt, within 8 × Dur seconds.
                    _leechHits = 3; _leechPct = 0.15f * pw * b.Personal; _leechUntil = Time.time + 8f * b.Dur * (twice ? 2f : 1f);
                    break;
                // The shield replaces any previous shield rather than adding to it, and sets the
                // full size used by ShieldFrac.
                case "shield": _shield = _shieldMax = max * 0.2f * pw * b.Personal; _shieldUntil = Time.time + 6f * b.Dur * (twice ? 2f : 1f); break;
            }
        }

        /// <summary>
        /// Велика дія в'язі: потужна атака або довгий стан.
        /// </summary>
        static void Great(Player p, string a, float night, bool twice)
        {
            BindPower b = _pow;
            float pw = b.Pow * night;
            float w = Weapon(p);
            float max = p.GetMaxHealth();
            // Great uses a 1.5 scale for twice rather than doubling.
            float scale = twice ? 1.5f : 1f;
            // Stored so that light and hel ticks in States keep the strength of this cast.
            _greatPw = pw;
            Vector3 at = p.transform.position;
            switch (a)
            {
                case "sun":
                    Burst(at, 3f, 1.5f);
                    BindFx.Nova(p, a, at, 6f * b.Radius, 0f);
                    foreach (Character c in Foes(p, 6f * b.Radius))
                    {
                        var h = Hit(p, c); h.m_damage.m_fire = w * 1.2f * pw * b.Instant * scale;
                        h.m_staggerMultiplier = 100f;  // урвати замах
                        Blow(c, h);
                    }
                    break;
                case "crown":
                    Burst(at, 3.5f, 2f);
                    BindFx.Nova(p, a, at, 8f * b.Radius, 0f);
                    foreach (Character c in Foes(p, 8f * b.Radius))
                    {
                        var h = Hit(p, c); h.m_damage.m_frost = w * 0.3f * pw * scale;
                        h.m_staggerMultiplier = 100f;
                        Blow(c, h);
                    }
                    break;
                case "hammer":
                {
                    // Without an aimed or nearby foe, hammer returns without striking.
                    Character target = Aimed(p, 30f * b.Radius);
                    if (target == null) return;
                    var at1 = target.transform.position;
                    var far = Foes(p, 40f * b.Radius); far.Remove(target); far.RemoveAll(c => (c.transform.position - at1).sqrMagnitude > 64f);  // лише ті, що в 8 м від цілі
                    // The others are sorted by distance from the target, with the target put
                    // first. The loop runs while i <= Targets, so Targets 2 strikes up to 3 foes.
                    far.Sort((x, y) => { var dx = x.transform.position - at1; var dy = y.transform.position - at1; return dx.sqrMagnitude.CompareTo(dy.sqrMagnitude); });
                    far.Insert(0, target);
                    var beams = new List<Vector3>();
                    for (int i = 0; i < far.Count && i <= b.Targets; i++)
                    {
                        beams.Add(far[i].transform.position);
                        var h = Hit(p, far[i]); h.m_damage.m_lightning = w * 1.0f * pw * b.Instant * scale;
                        Blow(far[i], h); Burst(far[i].transform.position, 1.5f, 1f);
                    }
                    BindFx.Strike(p, beams);
                    break;
                }
                case "light":
                    // Light heals every second in States. It reduces hits from non-players by a
                    // fifth in Absorb, and makes Shielded true.
                    _lightUntil = Time.time + 8f * b.Dur * scale; _lightTick = 0f;
                    Burst(Vector3.zero, 2f, 8f * b.Dur * scale, p.transform);
                    BindFx.Heal(p);
                    break;
                case "hel":
                    // The field is fixed at the cast point; States poisons foes near _helAt once a
                    // second until _helUntil.
                    _helUntil = Time.time + 6f * b.Dur * scale; _helAt = at; _helTick = 0f;
                    // Туман і світіння розтягнуто на повний час.
                    Burst(at, 3f, 6f * b.Dur * scale);
                    BindFx.Nova(p, a, at, 6f * b.Radius, 6f * b.Dur * scale);
                    break;
                case "shadow":
                    _vanishUntil = Time.time + 5f * b.Dur * scale;
                    // The strike window outlasts vanish by 0.5 s; OnOutgoing doubles the first
                    // damaging hit within it.
                    _shadowStrikeUntil = _vanishUntil + 0.5f;
                    Burst(Vector3.zero, 1.5f, 2f, p.transform);
                    BindFx.Nova(p, a, at, 1.5f, 0f);
                    break;
                case "sacrifice":
                {
                    // Drains up to 20% of max health but never below 10%. With max 100: health 25
                    // drains 15 to leave 10, and health 8 drains nothing.
                    float drain = Mathf.Min(max * 0.2f, Mathf.Max(0f, p.GetHealth() - max * 0.1f));
                    if (drain > 0f) p.UseHealth(drain);
                    // With 999 hits, leech is limited in practice by its 10 × Dur deadline.
                    _leechHits = 999; _leechPct = 0.25f * pw * b.Personal; _leechUntil = Time.time + 10f * b.Dur * scale;
                    Burst(Vector3.zero, 1.5f, 2f, p.transform);
                    BindFx.Nova(p, a, at, 1.5f, 0f);
                    break;
                }
                case "runeshield":
                {
                    _shield = _shieldMax = max * 0.3f * pw * b.Personal;
                    _shieldUntil = Time.time + 8f * b.Dur * scale;
                    // Allies within 8 × Radius get the same fraction and duration through
                    // RpcShield.
                    ShieldNear(p, 0.3f * pw * b.Personal, 8f * b.Dur * scale, 8f * b.Radius);
                    Burst(Vector3.zero, 2f, 2f, p.transform);
                    break;
                }
            }
        }

        static Character Aimed(Player p, float r)
        {
            // Prefers the foe at the smallest angle from the camera's forward, if under 12
            // degrees. Otherwise it takes the nearest foe; it returns null when none are within r.
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            Character best = null, ahead = null;
            float bestDot = 12f, bestD = float.MaxValue;
            foreach (Character c in Foes(p, r))
            {
                Vector3 to = c.GetCenterPoint() - cam.position;
                float dot = Vector3.Angle(cam.forward, to);
                if (dot < bestDot) { bestDot = dot; best = c; }
                float d = (c.transform.position - p.transform.position).sqrMagnitude;
                if (d < bestD) { bestD = d; ahead = c; }
            }
            return best ?? ahead;
        }

        static void Burst(Vector3 at, float size, float seconds, Transform follow = null)
        {
            // Always plays on the local player with the current power's effect, and follows the
            // player when a transform is given; it needs _pow to be set.
            WeldaVex.BindFx.Rune(Player.m_localPlayer, _pow.ActiveFx, at, size,
                seconds, follow != null);
        }

        static void States(Player p, float dt)
        {
            // Heal over time ticks at most once per second while its deadline holds.
            if (Time.time < _hotUntil && Time.time >= _hotTick)
            {
                _hotTick = Time.time + 1f;
                p.Heal(_hotPerSec, false);
            }
            if (Time.time < _lightUntil && Time.time >= _lightTick && _pow != null)
            {
                _lightTick = Time.time + 1f;
                // Light heals 3% × _greatPw × Personal of max health per second. It sends the same
                // fraction to allies within 8 × Radius, since 64 × Radius² is that distance
                // squared.
                float f = 0.03f * _greatPw * _pow.Personal;
                p.Heal(p.GetMaxHealth() * f, false);
                foreach (Player ally in Player.GetAllPlayers())
                {
                    if (ally == null || ReferenceEquals(ally, p) || ally.IsDead()) continue;
                    if ((ally.transform.position - p.transform.position).sqrMagnitude > 64f * _pow.Radius * _pow.Radius) continue;
                    ZRoutedRpc.instance.InvokeRoutedRPC(ally.GetZDOID().UserID, RpcHeal, f);
                }
            }
            if (Time.time < _helUntil && Time.time >= _helTick && _pow != null)
            {
                _helTick = Time.time + 1f;
                // Hel damage per tick is weapon × 1.2 × pw divided by the duration, so the total
                // over the whole field is about weapon × 1.2 × pw.
                float f = Weapon(p) * 1.2f * _greatPw / Mathf.Max(1f, 6f * _pow.Dur);
                // Only foes within 60 m of the player are considered; among those, only foes
                // within 6 × Radius of the cast point are hit.
                foreach (Character c in Foes(p, 60f))
                {
                    if ((c.transform.position - _helAt).sqrMagnitude > 36f * _pow.Radius * _pow.Radius) continue;
                    var h = Hit(p, c); h.m_damage.m_poison = f;
                    Blow(c, h);
                }
            }
        }

        static void Rush(Player p, bool twice)
        {
            // One template object is reused; name, tooltip, duration and modifiers are rewritten
            // on every cast.
            var se = RavenFx.Template(ref _rushTemplate, RushName);
            se.m_name = Lang.W("Рух в'язі");
            se.m_tooltip = Lang.F("+{0}% до швидкості, удвічі менше витривалості на біг.", Mathf.RoundToInt(25f * _pow.Pow));
            se.m_icon = AbilityIcons.ForEffect("bind", false);
            se.m_ttl = 4f * _pow.Dur * (twice ? 2f : 1f);
            _rushUntil = Time.time + se.m_ttl;
            // The speed bonus is 25% × Pow, and running uses half the stamina. Duration is 4 ×
            // Dur, doubled when twice.
            se.m_speedModifier = 0.25f * _pow.Pow;
            se.m_runStaminaDrainModifier = -0.5f;
            p.GetSEMan().AddStatusEffect(se, true, 0, 0f, (short)0);
        }

        // ----- гравці й удари --------------------------------------

        static float Weapon(Player p)
        {
            // Без зброї — кулаки; щонайменше 5.
            var item = p.GetCurrentWeapon();
            if (item == null && p.m_unarmedWeapon != null) item = p.m_unarmedWeapon.m_itemData;
            // The weapon's total damage, with a floor of 5; this number scales every damaging
            // action.
            float d = item != null ? item.GetDamage().GetTotalDamage() : 0f;
            return Mathf.Max(5f, d);
        }

        static List<Character> Foes(Player p, float r)
        {
            var list = new List<Character>();
            Vector3 at = p.transform.position;
            float r2 = r * r;
            // Distance is measured in 3D, height included. Self, dead, player, tamed and non-enemy
            // characters are excluded.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || ReferenceEquals(c, p)) continue;
                if ((c.transform.position - at).sqrMagnitude > r2) continue;
                if (c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if (!BaseAI.IsEnemy(p, c)) continue;
                list.Add(c);
            }
            return list;
        }

        static HitData Hit(Player p, Character c)
        {
            var h = new HitData();
            h.m_point = c.GetCenterPoint();
            // The direction is flattened to horizontal; when the target stands on the caster's
            // spot, the caster's forward is used.
            Vector3 d = c.transform.position - p.transform.position; d.y = 0f;
            h.m_dir = d.sqrMagnitude > 0.001f ? d.normalized : p.transform.forward;
            h.SetAttacker(p);
            return h;
        }

        // Удар наш: OnOutgoing його пропускає, поки стоїть _ours.
        static void Blow(Character c, HitData h)
        {
            // The finally block resets the flag even if Damage throws, so later real hits are not
            // ignored.
            _ours = true;
            try { c.Damage(h); }
            finally { _ours = false; }
        }

        // ----- мережа ----------------------------------------------

        internal static void Register()
        {
            // Both handlers must be registered for allies' heal and shield RPCs to reach this
            // client.
            ZRoutedRpc.instance.Register<float>(RpcHeal, OnHeal);
            ZRoutedRpc.instance.Register<float, float>(RpcShield, OnShield);
        }

        static bool SenderNear(long sender, Player me)
        {
            // True only when the sender is a known player within 40 m; an unknown sender gives
            // false.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                if (p.GetZDOID().UserID == sender)
                    return (p.transform.position - me.transform.position).sqrMagnitude <= 40f * 40f;
            }
            return false;
        }

        static void OnHeal(long sender, float pct)
        {
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead() || !SenderNear(sender, me)) return;
            // Не частіше, ніж раз на секунду від одного відправника.
            float last;
            // Accepts at most one heal per sender per second; the fraction is clamped to the range
            // 0 to 0.5.
            if (_healFrom.TryGetValue(sender, out last) && Time.time - last < 1f) return;
            _healFrom[sender] = Time.time;
            me.Heal(me.GetMaxHealth() * Mathf.Clamp(pct, 0f, 0.5f), true);
            BindFx.Heal(me);
        }

        static void OnShield(long sender, float pct, float seconds)
        {
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead() || !SenderNear(sender, me)) return;
            // Merges with any shield still up: it keeps the larger amount and the later expiry.
            // Fraction is clamped to 0 to 0.6 and time to 0 to 20 s. With 10 left of 30 and an
            // incoming 30: 30 of 30.
            bool had = ShieldLeft > 0f;
            _shield = Mathf.Max(had ? _shield : 0f, me.GetMaxHealth() * Mathf.Clamp(pct, 0f, 0.6f));
            _shieldMax = had ? Mathf.Max(_shieldMax, _shield) : _shield;
            _shieldUntil = Mathf.Max(_shieldUntil, Time.time + Mathf.Clamp(seconds, 0f, 20f));
        }

        static void ShieldNear(Player p, float pct, float seconds, float r)
        {
            // Sends to each living ally within r; the caster's own shield is set by the caller.
            foreach (Player ally in Player.GetAllPlayers())
            {
                if (ally == null || ReferenceEquals(ally, p) || ally.IsDead()) continue;
                if ((ally.transform.position - p.transform.position).sqrMagnitude > r * r) continue;
                ZRoutedRpc.instance.InvokeRoutedRPC(ally.GetZDOID().UserID, RpcShield, pct, seconds);
            }
        }

        static void HealNear(Player p, float pct)
        {
            // Uses a fixed 8 m range, not the power's Radius.
            p.Heal(p.GetMaxHealth() * pct, true);
            foreach (Player ally in Player.GetAllPlayers())
            {
                if (ally == null || ReferenceEquals(ally, p) || ally.IsDead()) continue;
                if (Vector3.Distance(ally.transform.position, p.transform.position) > 8f) continue;
                ZRoutedRpc.instance.InvokeRoutedRPC(ally.GetZDOID().UserID, RpcHeal, pct);
            }
        }

        // ----- перехоплення ударів і шкоди --------------------------

        internal static void OnOutgoing(Player me, Character target, HitData hit)
        {
            // Skips the bind's own blows, and non-enemy, player or tamed targets. Hits whose
            // m_skillRaiseAmount is -1 or lower are also ignored.
            if (_ours || _pow == null || !Active || target == null) return;
            if (target.IsPlayer() || target.IsTamed() || !BaseAI.IsEnemy(me, target)) return;
            if (hit.m_skillRaiseAmount <= -1f) return;

            // A secondary attack, or a bow, crossbow or magic hit, counts as heavy; the trigger is
            // spaced at least 0.6 s apart.
            bool sec = IsSecondary(me) || hit.m_skill == Skills.SkillType.Bows
                || hit.m_skill == Skills.SkillType.Crossbows || hit.m_skill == Skills.SkillType.ElementalMagic
                || hit.m_skill == Skills.SkillType.BloodMagic;
            if (sec && Time.time - _heavyAt > 0.6f) { _heavyAt = Time.time; Trigger(me, "heavy"); }
            // The first damaging hit in the shadow window doubles its damage and ends the window.
            if (_shadowStrikeUntil > 0f && Time.time < _shadowStrikeUntil && hit.GetTotalDamage() > 0f)
            {
                _shadowStrikeUntil = 0f;
                hit.m_damage.Modify(2f);
            }
            BaseAI ai = target.GetBaseAI();
            // Fires "sneak" when the target's AI is not alerted and the hit has a backstab bonus
            // above 1.
            if (ai != null && !ai.IsAlerted() && hit.m_backstabBonus > 1f) Trigger(me, "sneak");
            // Обійми: кожен удар, що справді завдав шкоди, лікує й витрачає один заряд.
            if (_leechHits > 0 && Time.time < _leechUntil && hit.GetTotalDamage() > 0f)
            {
                _leechHits -= 1;
                // Example: 60 damage at a 0.15 rate heals 9.
                me.Heal(hit.GetTotalDamage() * _leechPct, true);
                BindFx.Drain(me, target.GetCenterPoint());
            }
        }

        /// <summary>
        /// «Вторинна атака» — Humanoid.StartAttack лишає її в m_currentAttackIsSecondary (приват).
        /// </summary>
        static bool IsSecondary(Player p)
        {
            // Any failure reading the field counts as not secondary.
            try { return (bool)SecondaryOf.GetValue(p); }
            catch { return false; }
        }

        internal static void OnKill(Player me)
        {
            // Active equals _pow != null, so both checks here test the same thing.
            if (_pow != null && Active) Trigger(me, "kill");
        }

        internal static void OnParry(Player me)
        {
            if (_pow != null && Active) Trigger(me, "parry");
        }

        internal static void Absorb(HitData hit)
        {
            // Поки горить Світло, удари не-гравців слабшають на п'яту частину.
            if (Time.time < _lightUntil && hit.GetAttacker() != null && !hit.GetAttacker().IsPlayer())
                hit.m_damage.Modify(0.8f);
            // An expired shield is zeroed here, so Shielded and StateLeft drop it. The light
            // reduction above applies first either way.
            if (_shield <= 0f || Time.time > _shieldUntil) { _shield = 0f; return; }
            float dmg = hit.GetTotalDamage();
            if (dmg <= 0f) return;
            // Example: 50 damage against 20 shield soaks 20 and scales the hit by 30/50 = 0.6,
            // which leaves the shield at 0 and plays the break effect.
            float soak = Mathf.Min(_shield, dmg);
            _shield -= soak;
            hit.m_damage.Modify((dmg - soak) / dmg);
            BindFx.ShieldHit(Player.m_localPlayer, hit.m_point, _shield <= 0.01f);
            if (_shield <= 0.01f) _shield = 0f;
        }

        // ----- бейдж (SE_RavenBind) ---------------------------------

        static readonly int BadgeHash = "RavenWatch_Bind".GetStableHashCode();
        static SE_RavenBind _badge;
        static bool _badgeShown;
        static Player _badgeFor;
        static float _badgeLook;
        static bool _badgeStale = true;
        static int _badgeKey = -1;
        static string _badgeText = "";

        static void Badge(Player p, bool show)
        {
            // Skipped unless the badge is stale, the player or visibility changed, or two seconds
            // have passed.
            if (!_badgeStale && ReferenceEquals(p, _badgeFor) && show == _badgeShown && Time.time < _badgeLook) return;
            _badgeLook = Time.time + 2f; _badgeFor = p; _badgeShown = show;
            SEMan sem = p.GetSEMan();
            bool has = sem.HaveStatusEffect(BadgeHash);
            // A stale badge is removed first, so it is re-added with the current tooltip.
            if (_badgeStale && has) { sem.RemoveStatusEffect(BadgeHash, true); has = false; }
            _badgeStale = false;
            if (show == has) return;
            if (!show)
            {
                sem.RemoveStatusEffect(BadgeHash, true);
                return;
            }
            // One hidden, unsaved instance is created once and reused for every add.
            if (_badge == null)
            {
                _badge = ScriptableObject.CreateInstance<SE_RavenBind>();
                _badge.name = "RavenWatch_Bind"; _badge.hideFlags = HideFlags.HideAndDontSave;
            }
            _badge.m_name = Lang.W("В'язь");
            _badge.m_tooltip = _plain;
            _badge.m_icon = AbilityIcons.ForEffect("bind", false);
            // Без терміну: бейдж стоїть, доки його не знімуть.
            _badge.m_ttl = 0f;
            sem.AddStatusEffect(_badge, true, 0, 0f, (short)0);
        }

        internal static string BadgeText()
        {
            if (_pow == null) return "";
            int next = _spent.Count > 0 ? Mathf.CeilToInt(NextIn) : 0;
            // Packs the state into one key: on, 1 of 3, and 7 s gives 1 + 2 + 96 + 7168 = 7267.
            // The text is rebuilt only when the key changes.
            int key = (_on ? 1 : 0) + Charges * 2 + _pow.Charges * 32 + next * 1024;
            if (key == _badgeKey) return _badgeText;
            _badgeKey = key;
            _badgeText = !_on ? Lang.T("вимк.")
                : Charges + "/" + _pow.Charges + (next > 0 ? " " + next + Lang.T("с") : "");
            return _badgeText;
        }

        /// <summary>
        /// Removes anything between angle brackets; null gives an empty string.
        /// </summary>
        static string StripTags(string s) { return System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]+>", ""); }

        // ----- команди --------------------------------------------

        internal static string Cmd(Player p, string[] a)
        {
            if (p == null) return "Нема гравця.";
            // The subcommand is the second argument, lower-cased; with none given, the status text
            // at the end is returned.
            string sub = a.Length > 1 ? a[1].ToLowerInvariant() : "";
            RuneBook.Data d = RuneBook.Of(p);
            switch (sub)
            {
                case "on": SetOn(p, true); return "В'язь увімкнено.";
                case "off": SetOn(p, false); return "В'язь вимкнено.";
                case "press": return Press(p) ?? "Спрацювала.";
                // Clears all timers, so every charge is available at once.
                case "fill": _spent.Clear(); Save(p); Version++; return "Заряди відновлено.";
                case "clear": RuneBook.Unweave(p); return "В'язь розплетено.";
                case "make":
                    if (a.Length < 4)
                        return "raven bind make green|icy|charred <rune> <rune> [...]";
                    string kind = a[2].ToLowerInvariant();
                    // The kind is chosen by first letter: "g" or "з" gives 1, "i", "к" or "м"
                    // gives 0, and anything else gives 2.
                    int sig = kind.StartsWith("g") || kind.StartsWith("з") ? 1
                        : kind.StartsWith("i") || kind.StartsWith("к") || kind.StartsWith("м") ? 0 : 2;
                    var got = new List<string>();
                    // Each rune is lower-cased and must be present in the book; the first missing
                    // rune aborts with nothing changed.
                    for (int i = 3; i < a.Length; i++)
                    {
                        string rn = a[i].ToLowerInvariant();
                        if (!d.Has(rn)) return "Руна «" + rn + "» не горить (raven runes).";
                        got.Add(rn);
                    }
                    // An existing bind is unwoven before the new one is built, so a failed build
                    // still leaves no bind.
                    if (d.Bind.Length > 0) RuneBook.Unweave(p);
                    Bind made = Bind.From(RuneBook.Of(p), got, sig);
                    // A non-null problem is returned as the message, and the bind is not set.
                    string problem = made.Problem();
                    if (problem != null) return problem;
                    RuneBook.SetBind(p, made, got);
                    return "Сплетено: " + made.Id() + "\n" + StripTags(BindPower.Of(made).Sentence());
            }
            // Without a subcommand, shows the bind, its runes, its text, its charges, the next
            // recharge and the off state.
            if (d.Bind.Length == 0) return "В'язі нема. raven bind make green|icy|charred <rune> <rune> …";
            BindPower pw = BindPower.Of(Bind.Parse(d.Bind));
            return d.Bind + " (руни " + string.Join(", ", d.BindRunes.ToArray()) + ")\n"
                + StripTags(pw.Sentence()) + "\nЗаряди " + Charges + "/" + pw.Charges
                + (NextIn > 0f ? ", наступний за " + Mathf.CeilToInt(NextIn) + " с" : "")
                + (_on ? "" : ", ВИМКНЕНО")
                + "\nraven bind on|off|press|fill|clear|make";
        }
    }
}
