/*
 * Plays the visual effects of bound powers (casts, novas, chained and sky bolts, drains, heals,
 * shield hits and breaks, timed states and library runes), built at run time from particle
 * systems, point lights and helper components. Each trigger goes through Send, which plays the
 * effect here through Play and, when another player stands within 100 units, packs the same
 * arguments into a ZPackage and broadcasts it over one routed RPC. On other machines OnRpc
 * rate-limits and range-checks the sender, clamps what it reads and calls the same Play. Watch is
 * called repeatedly for the local player and turns BindRun's state timers into StateOn/StateOff
 * events, status-effect badges, the aura's shield fraction and a glint when a charge returns.
 * Register must have run before any RPC from others can be handled.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeldaVex
{
    internal static class BindFx
    {
        /// <summary>
        /// Number of timed states; StateIds and the per-state arrays below each hold five entries,
        /// indexed the same way.
        /// </summary>
        internal const int States = 5;
        /// <summary>
        /// The routed RPC name, registered in Register and invoked in Send, so it has to be the
        /// same on every machine.
        /// </summary>
        private const string Rpc = "RavenWatch_BindFx";
        /// <summary>
        /// Distance within which another player counts as seeing an effect. It is compared squared
        /// (10000) both before sending and on receiving.
        /// </summary>
        private const float SeenRange = 100f;
        /// <summary>
        /// On receiving, any target point farther than this from the caster is dropped, and a place
        /// farther than this is moved onto her.
        /// </summary>
        private const float Near = 60f;
        /// <summary>
        /// Most events taken from one sender in one window of TooMany; with 25, the 26th within the
        /// window is ignored.
        /// </summary>
        private const int PerSecond = 25;

        // how long a chained bolt lies, and the height a strike falls from
        private const float BoltLife = 0.35f;
        /// <summary>
        /// Strike puts the top of each bolt this far above its target, shifted up to 2 units
        /// sideways at random.
        /// </summary>
        private const float BoltColumn = 18f;

        /// <summary>
        /// The integer value of each member goes over the wire, so every machine needs the same
        /// members in the same order.
        /// </summary>
        internal enum Ev : int { Cast, Nova, Bolt, Strike, Drain, Heal, ShieldHit, ShieldBreak, StateOn, StateOff, Rune }
        /// <summary>
        /// Bright and Deep are indexed by this value, so each of them needs one entry per member,
        /// in this order.
        /// </summary>
        internal enum Style : int { Fire, Ice, Lightning, Life, Poison, Shadow, Blood, Runes, Wind }

        /// <summary>
        /// A state's position here is its index for BindRun.StateLeft, the badge arrays and
        /// BindAura; index 0, the shield, gets its own handling in Watch and Play.
        /// </summary>
        internal static readonly string[] StateIds    = { "shield", "heal", "vanish", "leech", "rush" };

        /// <summary>
        /// Full colour per Style, used for particle start colours, bolts, flash lights and the
        /// drain's recolour.
        /// </summary>
        private static readonly Color[] Bright =
        {
            new Color(1.0f, 0.55f, 0.18f), // Fire
            new Color(0.70f, 0.90f, 1.0f), // Ice
            new Color(0.78f, 0.70f, 1.0f), // Lightning
            new Color(0.60f, 1.0f, 0.45f), // Life
            new Color(0.62f, 0.85f, 0.20f), // Poison
            new Color(0.60f, 0.58f, 0.70f), // Shadow
            new Color(0.95f, 0.15f, 0.12f), // Blood
            new Color(1.0f, 0.80f, 0.35f), // Runes
            new Color(0.88f, 0.94f, 0.95f), // Wind
        };
        /// <summary>
        /// Darker, partly see-through colour per Style (alpha 0.35 to 0.75), the base of Mist
        /// smoke.
        /// </summary>
        private static readonly Color[] Deep =
        {
            new Color(0.75f, 0.20f, 0.05f, 0.70f), new Color(0.75f, 0.88f, 1.0f, 0.45f),
            new Color(0.35f, 0.30f, 0.60f, 0.50f), new Color(0.30f, 0.60f, 0.25f, 0.50f),
            new Color(0.40f, 0.55f, 0.12f, 0.60f), new Color(0.10f, 0.10f, 0.13f, 0.75f),
            new Color(0.45f, 0.03f, 0.05f, 0.60f), new Color(0.60f, 0.45f, 0.15f, 0.45f),
            new Color(0.80f, 0.84f, 0.86f, 0.35f),
        };

        /// <summary>
        /// Starting at -10 means the first heal or hit after load passes the throttle, since
        /// Time.time starts at zero.
        /// </summary>
        private static float _healShown = -10f;   // the heal tick changes HP; show it only every so often
        private static float _hitShown = -10f;    // the screen can take many hits a second; show every 0.2s

        /// <summary>
        /// Maps an action name to its look. Names not listed, including "gust" from MainAction,
        /// fall to Wind; for example "hammer" gives Lightning and "gust" gives Wind.
        /// </summary>
        internal static Style StyleOf(string action)
        {
            switch (action)
            {
                case "flash":   case "sun":     return Style.Fire;
                case "frost":   case "crown":   return Style.Ice;
                case "chain":   case "hammer":  return Style.Lightning;
                case "heal":    case "light":   return Style.Life;
                case "poison":  case "hel":     return Style.Poison;
                case "vanish":  case "shadow":  return Style.Shadow;
                case "leech":   case "sacrifice": return Style.Blood;
                case "shield":  case "runeshield": return Style.Runes;
                default:        return Style.Wind;
            }
        }

        // the action a power opens with, or a gust where it names none
        internal static string MainAction(BindPower w)
        {
            if (w == null)
                return "gust";
            // A button power with a non-empty Active wins. A motion power or an empty What list
            // gives "gust", and otherwise the first entry of What is used.
            if (w.Mode == BindMode.Button && w.Active.Length > 0)
                return w.Active;
            if (w.Mode == BindMode.Motion || w.What.Count == 0)
                return "gust";
            return w.What[0];
        }

        /// <summary>
        /// A cast only needs the style of its action, so place and numbers go out as zero.
        /// </summary>
        internal static void Cast(Player p, string action)
        {
            Send(p, Ev.Cast, action, Vector3.zero, 0f, 0f, null);
        }

        /// <summary>
        /// Play later clamps radius to 0.5 to 20 and seconds to 0 to 30.
        /// </summary>
        internal static void Nova(Player p, string action, Vector3 at, float radius, float seconds)
        {
            Send(p, Ev.Nova, action, at, radius, seconds, null);
        }

        internal static void Bolt(Player p, List<Vector3> targets)
        {
            // An empty list sends nothing; of a longer one only the first 12 points cross the
            // network.
            if (targets.Count > 0)
                Send(p, Ev.Bolt, "chain", Vector3.zero, 0f, 0f, targets);
        }

        internal static void Strike(Player p, List<Vector3> targets)
        {
            // Each target becomes its own bolt from above; an empty list sends nothing.
            if (targets.Count > 0)
                Send(p, Ev.Strike, "hammer", Vector3.zero, 0f, 0f, targets);
        }

        internal static void Drain(Player p, Vector3 from)
        {
            // The streak starts at from and homes onto the caster.
            Send(p, Ev.Drain, "leech", from, 0f, 0f, null);
        }

        // a negative time on the wire makes the rune follow its caster
        internal static void Rune(Player p, string fx, Vector3 at, float size, float seconds, bool follow)
        {
            // Example: seconds 4 with follow gives -4 on the wire; PlayRune then attaches the
            // effect to the caster and removes it after 4 seconds.
            Send(p, Ev.Rune, fx, at, size, follow ? -seconds : seconds, null);
        }

        internal static void Heal(Player p)
        {
            // At most one heal effect every 2.5 seconds on this machine; calls inside that window
            // are dropped, not delayed.
            if (Time.time - _healShown < 2.5f)
                return;
            _healShown = Time.time;
            Send(p, Ev.Heal, "heal", Vector3.zero, 0f, 0f, null);
        }

        internal static void ShieldHit(Player p, Vector3 point, bool broken)
        {
            // A break always plays and does not touch the hit throttle.
            if (broken)
            {
                Send(p, Ev.ShieldBreak, "shield", point, 0f, 0f, null);
                return;
            }
            if (Time.time - _hitShown < 0.2f)
                return;
            _hitShown = Time.time;
            // The shield fraction rides in a, so a remote aura shows the same fill; PlayShieldHit
            // clamps it to 0..1.
            Send(p, Ev.ShieldHit, "shield", point, BindRun.ShieldFrac, 0f, null);
        }

        /// <summary>
        /// One badge asset per state, created on first need and reused for every later showing.
        /// </summary>
        private static readonly SE_RavenBindState[] _badges = new SE_RavenBindState[5];
        /// <summary>
        /// Whether each state was on at the previous Watch call.
        /// </summary>
        private static readonly bool[] _was = new bool[5];
        private static readonly float[] _until = new float[5];   // when the clock last ran out, to spot a refresh
        /// <summary>
        /// The player the marks belong to; a different instance starts them over.
        /// </summary>
        private static Player _for;
        /// <summary>
        /// -1 means the count is unknown or the power is off, so the first real reading never fires
        /// Ready.
        /// </summary>
        private static int _chargesWas = -1;
        /// <summary>
        /// Cached aura of the local player, used only to feed it the shield fraction.
        /// </summary>
        private static BindAura _aura;
        /// <summary>
        /// An empty name marks a state with no badge; Badge checks this length, so the fifth state
        /// gets none.
        /// </summary>
        private static readonly string[] BadgeNames = Lang.Keys(new[] { "Щит в'язі", "Лікування в'язі", "Морок в'язі", "Спрага в'язі", "" });
        private static readonly string[] BadgeTips = Lang.Keys(new[] { "Щит забирає на себе удари, доки не трісне.", "Здоров'я повертається щосекунди.", "Вороги довкола тебе не бачать.", "Твої удари лікують тебе.", "" });
        /// <summary>
        /// Icon keys, parallel to the names and ids by state index.
        /// </summary>
        private static readonly string[] BadgeIcons = { "ward", "heal", "shadow", "bloodfury", "" };
        /// <summary>
        /// Status-effect names per state, also the asset names; the hashes below are built from
        /// them.
        /// </summary>
        private static readonly string[] BadgeIds   = { "RavenWatch_BindState_shield", "RavenWatch_BindState_heal", "RavenWatch_BindState_vanish", "RavenWatch_BindState_leech", "" };
        // stable hashes, the same on every machine
        private static readonly int[]    BadgeHashes = { BadgeIds[0].GetStableHashCode(), BadgeIds[1].GetStableHashCode(), BadgeIds[2].GetStableHashCode(), BadgeIds[3].GetStableHashCode(), 0 };

        /// <summary>
        /// Compares each state's remaining time with the previous call and sends only the changes,
        /// so it has to be called again and again to keep effects and badges in step.
        /// </summary>
        internal static void Watch(Player p)
        {
            if (!ReferenceEquals(p, _for)) // a new life clears the marks
            {
                _for = p;
                for (int i = 0; i < 5; i++) { _was[i] = false; _until[i] = 0f; }
                // Reset so a new life's first charge reading cannot count as a charge coming back.
                _chargesWas = -1;
            }

            for (int i = 0; i < 5; i++)
            {
                // Seconds left on state i; a dead player counts every state as off.
                float left = BindRun.StateLeft(i);
                bool on = left > 0f && !p.IsDead();
                // The moment the state would end. While a run counts down normally this stays
                // nearly the same from call to call; 0.5 seconds of slack absorbs the jitter.
                float until = Time.time + left;
                // Example: the last call saw the end at 30.0; now at time 20 with 12 left the end
                // is 32, more than 30.5, so StateOn and the badge go out again with 12 seconds.
                if (on && (!_was[i] || until > _until[i] + 0.5f))
                {
                    // a new run, or the run behind it grew longer — renew the run and the badge
                    Send(p, Ev.StateOn, StateIds[i], Vector3.zero, left, 0, null);
                    Badge(p, i, left);
                }
                else if (!on && _was[i])
                {
                    Send(p, Ev.StateOff, StateIds[i], Vector3.zero, 0, 0, null);
                    Badge(p, i, 0f);
                }
                _was[i] = on;
                // Zero while off, so the next start always counts as new.
                _until[i] = on ? until : 0f;
            }
            // the caster's own shield shows what is left of it
            if (_was[0])
            {
                // Fetched again when missing or when it belongs to another player; it stays null
                // until Play has added an aura.
                if (_aura == null || _aura.Who != p)
                    _aura = p.GetComponent<BindAura>();
                if (_aura != null)
                    _aura.ShieldFrac = BindRun.ShieldFrac;
            }
            // Charges read -1 while the power is inactive or off. A glint needs a rise from a
            // known count to a positive one: 0 to 1 fires, -1 to 2 and 2 to 1 do not.
            int charges = BindRun.Active && BindRun.On ? BindRun.Charges : -1;
            if (charges > _chargesWas && _chargesWas >= 0 && charges > 0)
                Ready(p);
            _chargesWas = charges;
        }

        /// <summary>
        /// Removes any shown badge for state i by its hash, then adds it again with the new time,
        /// so a refresh restarts the badge clock. Zero or less only removes it.
        /// </summary>
        private static void Badge(Player p, int i, float seconds)
        {
            if (BadgeNames[i].Length == 0)
                return; // a run with no badge of its own
            SEMan se = p.GetSEMan();
            int hash = BadgeHashes[i];
            // Removal comes before any add, so a zero time ends here with the badge gone.
            if (se.HaveStatusEffect(hash)) se.RemoveStatusEffect(hash, true);
            if (seconds <= 0f)
                return;
            SE_RavenBindState se2 = _badges[i];
            if (se2 == null)
            {
                // Created once; HideAndDontSave keeps the runtime asset out of the hierarchy and
                // out of saving.
                se2 = _badges[i] = ScriptableObject.CreateInstance<SE_RavenBindState>();
                se2.name = BadgeIds[i];
                se2.hideFlags = HideFlags.HideAndDontSave;
                se2.Kind = i;
            }
            // Name, tooltip, icon and time are set on every showing, not only at creation.
            se2.m_name = Lang.W(BadgeNames[i]);
            se2.m_tooltip = Lang.T(BadgeTips[i]);
            se2.m_icon = AbilityIcons.ForEffect(BadgeIcons[i], false);
            se2.m_ttl = seconds;
            se.AddStatusEffect(se2, true);
        }

        internal static void Register()
        {
            // Until this runs, broadcasts from other machines are not handled here.
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnRpc);
        }

        // plays on this machine first, then tells the others when someone is near enough to see it
        private static void Send(Player p, Ev ev, string what, Vector3 at, float a, float b, List<Vector3> pts)
        {
            if (p == null)
                return;
            try
            {
                // A failing local effect is logged and the broadcast still goes ahead.
                Play(p, ev, what, at, a, b, pts);
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Bind fx " + ev + ": " + e.Message); }
            // Nothing goes out without a network instance or when no other player is within 100
            // units.
            if (ZRoutedRpc.instance == null || !OthersNear(p))
                return;
            ZPackage pkg = new ZPackage();
            // Wire order: event, text, place, a, b, point count, points. OnRpc reads them back in
            // exactly this order.
            pkg.Write((int)ev);
            // A null text goes out as an empty string.
            pkg.Write(what ?? "");
            pkg.Write(at);
            pkg.Write(a);
            pkg.Write(b);
            // At most 12 points; with 15 targets only the first 12 are written.
            int count = pts == null ? 0 : Mathf.Min(pts.Count, 12);
            pkg.Write(count);
            for (int i = 0; i < count; i++)
                pkg.Write(pts[i]);
            // Addressed to all peers; the sender's own copy is ignored in OnRpc.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, new object[] { pkg });
        }

        /// <summary>
        /// Fixed one-second windows per sender: the window opens with the first message after a gap
        /// of a second or more, counts up from there, and reports true once the count passes
        /// PerSecond.
        /// </summary>
        private static bool TooMany(long sender)
        {
            KeyValuePair<float, int> heard;
            if (!Heard.TryGetValue(sender, out heard) || Time.time - heard.Key >= 1f)
                heard = new KeyValuePair<float, int>(Time.time, 0);
            heard = new KeyValuePair<float, int>(heard.Key, heard.Value + 1);
            Heard[sender] = heard;
            // Clearing resets every sender's count along with the stale entries.
            if (Heard.Count > 64) Heard.Clear(); // a sender who leaves never says so
            return heard.Value > PerSecond;
        }

        /// <summary>
        /// Sender id mapped to the start of its window and the messages counted in it.
        /// </summary>
        private static readonly Dictionary<long, KeyValuePair<float, int>> Heard = new Dictionary<long, KeyValuePair<float, int>>();

        // anyone else within sight of the caster
        private static bool OthersNear(Player p)
        {
            foreach (Player o in Player.GetAllPlayers())
                if (o != null && !ReferenceEquals(o, p) && (((Component)o).transform.position - ((Component)p).transform.position).sqrMagnitude <= SeenRange * SeenRange) return true;
            return false;
        }

        private static void OnRpc(long sender, ZPackage pkg)
        {
            try
            {
                Player me = Player.m_localPlayer;
                // No local player means nothing to show the effect to.
                if (me == null || sender == ZDOMan.GetSessionID())
                    return; // our own cast, already shown when it was sent
                Player who = null;
                // The caster is the player whose ZDO user id matches the sender; an unknown
                // sender, or one more than 100 units from us, is ignored.
                foreach (Player o in Player.GetAllPlayers())
                    if (o != null && ((Character)o).GetZDOID().UserID == sender) { who = o; break; }
                if (who == null || (((Component)who).transform.position - ((Component)me).transform.position).sqrMagnitude > SeenRange * SeenRange)
                    return;
                // a cast pings a few times a second at most; more than that is not trusted
                if (TooMany(sender))
                    return;
                // Read in the order Send wrote.
                Ev age = (Ev)pkg.ReadInt();
                string what = pkg.ReadString();
                Vector3 location = pkg.ReadVector3();
                // Radius is clamped to 0 to 120 here; a nova clamps it again to 20 in Play.
                float radius = Mathf.Clamp(pkg.ReadSingle(), 0f, 120f);
                // Clamped to -30 to 30 so a rune keeps its sign, which means follow the caster.
                float fizzle = Mathf.Clamp(pkg.ReadSingle(), -30f, 30f);
                // The count is clamped to 12, and that many points are read.
                int count = Mathf.Clamp(pkg.ReadInt(), 0, 12);
                List<Vector3> on = new List<Vector3>(count);
                {
                    Vector3 ours = ((Component)who).transform.position;
                    for (int n = 0; n < count; n++)
                    {
                        Vector3 t = pkg.ReadVector3();
                        // Example: caster at the origin, a point at (0, 0, 70) is more than 60
                        // away and is dropped.
                        if ((t - ours).sqrMagnitude <= Near * Near)
                            on.Add(t);
                    }
                    // points far from the caster are dropped, and a place far from her is moved onto her
                    if ((location - ours).sqrMagnitude > Near * Near) location = ours;
                    // The same Play that the sender ran locally, with the checked values.
                    Play(who, age, what, location, radius, fizzle, on);
                }
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Bind fx from the net: " + e.Message); }
        }

        /// <summary>
        /// Shared by local sends and received broadcasts. a and b mean different things per event:
        /// radius and seconds, shield fraction, duration or rune size and time.
        /// </summary>
        private static void Play(Player who, Ev age, string what, Vector3 at, float a, float b, List<Vector3> hit)
        {
            switch (age)
            {
                case Ev.Cast:       PlayCast(who, StyleOf(what)); break;
                case Ev.Nova:       PlayNova(at, StyleOf(what), Mathf.Clamp(a, 0.5f, 20f), Mathf.Clamp(b, 0f, 30f)); break;
                case Ev.Bolt:
                {
                    // The chain path starts at the caster's centre and then visits the hits in
                    // order, so the bolt jumps caster, first, second and on.
                    List<Vector3> path = new List<Vector3> { ((Character)who).GetCenterPoint() };
                    path.AddRange(hit);
                    PlayBolt(path, Style.Lightning, BoltLife);
                    foreach (Vector3 h in hit) Sparks(h, Style.Lightning, 14);
                    break;
                }
                case Ev.Strike:
                {
                    // each target takes its own bolt out of the sky
                    foreach (Vector3 h in hit)
                    {
                        Vector3 top = h + new Vector3(UnityEngine.Random.Range(-2f, 2f), BoltColumn, UnityEngine.Random.Range(-2f, 2f));
                        PlayBolt(new List<Vector3> { top, h }, Style.Lightning, 0.45f);
                        Sparks(h, Style.Lightning, 22);
                    }
                    break;
                }
                case Ev.Drain:      PlayDrain(at, who, Style.Blood); break;
                case Ev.Heal:       PlayHeal(who); break;
                case Ev.ShieldHit:  PlayShieldHit(who, at, a); break;
                case Ev.ShieldBreak: PlayShieldBreak(who); break;
                case Ev.StateOn:
                {
                    // -1 when the text names no known state.
                    int i = Array.IndexOf(StateIds, what);
                    // the ward reads full the moment it opens
                    BindAura aura = Aura(who);
                    if (i == 0) aura.ShieldFrac = 1f;
                    // The state's duration, clamped to 0.5 to 120 seconds.
                    aura.On(i, Mathf.Clamp(a, 0.5f, 120f));
                    break;
                }
                case Ev.StateOff:
                {
                    // Only an existing aura is switched off; none is created for an ending.
                    BindAura aura = who.GetComponent<BindAura>();
                    if (aura != null) aura.Off(Array.IndexOf(StateIds, what));
                    break;
                }
                case Ev.Rune:
                    PlayRune(who, what, at, a, b);
                    break;
            }
        }

        /// <summary>
        /// Returns the player's aura, adding one when missing; Who is set only on the one it
        /// creates.
        /// </summary>
        internal static BindAura Aura(Player who)
        {
            BindAura a = who.GetComponent<BindAura>();
            if (a == null) { a = who.gameObject.AddComponent<BindAura>(); a.Who = who; }
            return a;
        }

        // what the caster spells: runes rising around her and a ring going out
        private static void PlayCast(Player who, Style s)
        {
            // One unit above the feet. Destroying the root after 2 seconds also removes its
            // particle children.
            GameObject o = Root("cast", ((Component)who).transform.position + Vector3.up * 1f);
            ParticleSystem runes = Sys(o.transform, "runes", Runes(), true);
            if (runes != null)
            {
                Sheet(runes, 4);
                ParticleSystem.MainModule m = runes.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.2f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.24f);
                m.startColor = Pair(s);
                // A negative gravity makes the runes rise.
                m.gravityModifier = -0.12f;
                Disc(runes, 0.75f, true);
                ParticleSystem.VelocityOverLifetimeModule vel = runes.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.Local;
                vel.orbitalX = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);
                // Orbital speed about the vertical axis makes the runes circle the caster as they
                // rise.
                vel.orbitalY = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
                vel.orbitalZ = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);
                Spin(runes, 0.35f, 0.6f);
                Drift(runes, 0.08f, 0.7f);
                Burst(runes, 10);
            }
            // a ring going out from the caster
            ParticleSystem ring = Sys(o.transform, "ring", Glow(), true);
            if (ring != null)
            {
                ParticleSystem.MainModule m = ring.main;
                m.startLifetime = 0.3f;
                m.startSpeed = 3.5f;
                m.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.16f);
                m.startColor = Pair(s);
                Disc(ring, 0.2f, true);
                Burst(ring, 36);
            }
            Object.Destroy(o, 2f);
        }

        /// <summary>
        /// Builds a ring plus a style-specific layer at the given place. The root lives 2.5 seconds
        /// unless a lasting poison cloud lengthens it.
        /// </summary>
        private static void PlayNova(Vector3 at, Style s, float radius, float seconds)
        {
            GameObject o = Root("nova_" + s, at + Vector3.up * 0.3f);
            // the wave: a ring flying out to the edge and going
            ParticleSystem ring = Sys(o.transform, "ring", Glow(), true);
            if (ring != null)
            {
                ParticleSystem.MainModule m = ring.main;
                m.startLifetime = 0.45f;
                // Speed is radius over lifetime, so the ring dies at the edge: radius 6 gives
                // about 13.3 per second over 0.45 seconds, which is 6 units.
                m.startSpeed = radius / 0.45f;
                m.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
                m.startColor = Pair(s);
                Disc(ring, 0.3f, true);
                Shrink(ring, 0.4f);
                // Count scales with size: radius 6 gives 108, while radius 1 gives 18, raised to
                // the minimum of 30.
                Burst(ring, Mathf.Clamp(Mathf.RoundToInt(radius * 18f), 30, 160));
            }

            float life = 2.5f;
            switch (s)
            {
                case Style.Fire:
                {
                    // fire: flames rolling off the edge
                    ParticleSystem flames = Sys(o.transform, "flames", Glow(), true);
                    if (flames != null)
                    {
                        ParticleSystem.MainModule m = flames.main;
                        m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.0f);
                        m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
                        m.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.65f);
                        m.gravityModifier = -0.45f;
                        m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.4f), new Color(1f, 0.4f, 0.1f));
                        Disc(flames, radius * 0.85f, false);
                        Fade(flames, new Color(1f, 0.9f, 0.5f), new Color(0.8f, 0.15f, 0.05f));
                        Shrink(flames, 0.2f);
                        Burst(flames, Mathf.Clamp(Mathf.RoundToInt(radius * 12f), 20, 120));
                    }
                    Flash(at + Vector3.up, s, 3.5f, radius * 1.6f, 0.45f);
                    break;
                }
                case Style.Ice:
                {
                    // frost: snow and a cold flash
                    ParticleSystem snow = Sys(o.transform, "snow", Glow(), true);
                    if (snow != null)
                    {
                        ParticleSystem.MainModule m = snow.main;
                        m.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 1.6f);
                        m.startSpeed = new ParticleSystem.MinMaxCurve(1f, 3f);
                        m.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.13f);
                        m.gravityModifier = 0.35f;
                        m.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(0.7f, 0.88f, 1f));
                        Disc(snow, radius, false);
                        ParticleSystem.ShapeModule shape = snow.shape;
                        shape.randomDirectionAmount = 0.6f;
                        Burst(snow, Mathf.Clamp(Mathf.RoundToInt(radius * 14f), 30, 140));
                    }
                    Mist(o.transform, s, radius, Mathf.Clamp(Mathf.RoundToInt(radius * 3f), 6, 30), 1.6f, 0.8f, 1.5f);
                    Flash(at + Vector3.up, s, 2.5f, radius * 1.5f, 0.5f);
                    break;
                }
                case Style.Poison:
                    // poison: a cloud that hangs
                    Mist(o.transform, s, radius, Mathf.Clamp(Mathf.RoundToInt(radius * 4f), 8, 40), 2.2f, 1.0f, 1.8f, seconds);
                    // Example: 8 seconds of poison keeps the root for 11, letting the last smoke
                    // fade out.
                    if (seconds > 0) life = seconds + 3f;
                    break;
                case Style.Wind:
                {
                    // wind: feathers going round
                    ParticleSystem feathers = Sys(o.transform, "feathers", Feathers.Feather(), true);
                    if (feathers != null)
                    {
                        Sheet(feathers, 2);
                        ParticleSystem.MainModule m = feathers.main;
                        m.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.1f);
                        m.startSpeed = new ParticleSystem.MinMaxCurve(radius * 0.8f, radius * 1.4f);
                        m.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.18f);
                        m.startColor = Pair(s);
                        Spin(feathers, 3f, 2.5f);
                        Disc(feathers, 0.6f, true);
                        ParticleSystem.VelocityOverLifetimeModule vel = feathers.velocityOverLifetime;
                        vel.enabled = true;
                        // A steady orbit of 4 about the vertical axis, plus a slight lift, swirls
                        // the feathers.
                        vel.orbitalY = new ParticleSystem.MinMaxCurve(4f);
                        vel.y = new ParticleSystem.MinMaxCurve(0.6f);
                        Burst(feathers, Mathf.Clamp(Mathf.RoundToInt(radius * 6f), 12, 50));
                    }
                    Mist(o.transform, s, radius * 0.7f, 10, 0.9f, 0.6f, 1.1f);
                    break;
                }
                case Style.Shadow:
                    // shadow: dark smoke lifting
                    Mist(o.transform, s, 0.7f, 20, 1.4f, 0.6f, 1.2f);
                    break;
                case Style.Blood:
                {
                    // drops thrown off
                    ParticleSystem drops = Sys(o.transform, "drops", Glow(), true);
                    if (drops != null)
                    {
                        ParticleSystem.MainModule m = drops.main;
                        m.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 0.9f);
                        m.startSpeed = new ParticleSystem.MinMaxCurve(2f, 4f);
                        m.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
                        m.startColor = Pair(s);
                        m.gravityModifier = 1.2f;
                        ParticleSystem.ShapeModule shape = drops.shape;
                        shape.enabled = true;
                        shape.shapeType = ParticleSystemShapeType.Hemisphere;
                        shape.radius = 0.3f;
                        // Rotated so the hemisphere opens upward and the drops are thrown up
                        // before gravity pulls them down.
                        shape.rotation = new Vector3(-90f, 0f, 0f);
                        Burst(drops, 26);
                    }
                    Mist(o.transform, s, 0.6f, 8, 1.0f, 0.5f, 0.9f);
                    break;
                }
                // Lightning, Life and Runes novas get only the ring and a burst of sparks.
                default:
                    Sparks(at + Vector3.up, s, 20);
                    break;
            }

            Object.Destroy(o, life);
        }

        /// <summary>
        /// A short burst of sparks in the style's colour; its root is removed after one second.
        /// </summary>
        private static void Sparks(Vector3 at, Style s, int n)
        {
            GameObject o = Root("sparks_" + s, at);
            ParticleSystem sp = Sys(o.transform, "sparks", Glow(), true);
            if (sp != null)
            {
                ParticleSystem.MainModule m = sp.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(2f, 5f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
                m.startColor = Pair(s);
                ParticleSystem.ShapeModule shape = sp.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.1f;
                Burst(sp, n);
            }
            Object.Destroy(o, 1f);
        }

        // one bolt from a height onto a point on the ground
        internal static void SkyBolt(Vector3 ground, float height)
        {
            // The top is offset sideways up to 15% of the height: a height of 20 allows up to 3
            // units.
            Vector2 drift = UnityEngine.Random.insideUnitCircle * height * 0.15f;
            PlayBolt(new List<Vector3> { ground + new Vector3(drift.x, height, drift.y), ground }, Style.Lightning, 0.5f);
            Sparks(ground, Style.Lightning, 14);
        }

        // a path of points the bolt jumps between, with a flash where it ends
        private static void PlayBolt(List<Vector3> pts, Style s, float life)
        {
            // pts needs at least one point; its last point gets the flash. Every caller here
            // passes the caster or a sky point first, so that holds.
            BindBolt bolt = new GameObject("RavenWatch_BindFx_bolt").AddComponent<BindBolt>();
            bolt.Pts = pts.ToArray();
            bolt.Color = Bright[(int)s];
            bolt.Life = life;
            Flash(pts[pts.Count - 1] + Vector3.up * 0.5f, s, 3f, 5f, life);
        }

        private static void PlayDrain(Vector3 from, Player to, Style s)
        {
            // Without the streak template no drain is shown.
            GameObject streak = FxLib.Template("ours:streak");
            if (streak == null)
                return;
            GameObject o = Object.Instantiate(streak, from, Quaternion.identity);
            o.name = "RavenWatch_BindFx_drain";
            o.hideFlags = HideFlags.None;
            // WsFx is added before the copy is switched on, and the recolour comes after.
            WsFx fx = o.AddComponent<WsFx>();
            o.SetActive(true);
            fx.Recolor(true, Bright[(int)s]);
            BindHoming homing = o.AddComponent<BindHoming>();
            homing.From = from;
            homing.To = ((Component)to).transform;
        }

        // sparks going up and runes around the one healed, with a soft light
        private static void PlayHeal(Player who)
        {
            // Parented to the player while keeping its world position, so the effect follows while
            // it plays.
            GameObject o = Root("heal", ((Component)who).transform.position + Vector3.up * 0.1f);
            o.transform.SetParent(((Component)who).transform, true);
            ParticleSystem sparks = Sys(o.transform, "sparks", Glow(), true);
            if (sparks != null)
            {
                ParticleSystem.MainModule m = sparks.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.4f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.6f, 1f, 0.45f), new Color(0.9f, 1f, 0.6f));
                m.gravityModifier = -0.55f;
                Disc(sparks, 0.5f, true);
                Drift(sparks, 0.18f, 0.9f);
                Burst(sparks, 28);
            }
            ParticleSystem growth = Sys(o.transform, "runes", Runes(), true);
            if (growth != null)
            {
                Sheet(growth, 4);
                ParticleSystem.MainModule m = growth.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(1f, 1.4f);
                m.startSpeed = 0.1f;
                m.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.2f);
                m.startColor = Pair(Style.Life);
                m.gravityModifier = -0.3f;
                Disc(growth, 0.45f, false);
                Spin(growth, 0.3f, 0.5f);
                Drift(growth, 0.1f, 0.6f);
                Burst(growth, 6);
            }
            Flash(((Component)who).transform.position + Vector3.up, Style.Life, 1.5f, 3f, 0.6f);
            Object.Destroy(o, 2.5f);
        }

        // a hit on the shield: sparks where it struck, and the aura shows what is left
        private static void PlayShieldHit(Player who, Vector3 point, float left)
        {
            Vector3 mid = ((Character)who).GetCenterPoint();
            // A hit 2 units out sparks 0.9 units from the centre in its direction. A hit almost at
            // the centre, or 3 or more units away, sparks at the centre.
            Vector3 at = (point - mid).sqrMagnitude > 0.01f && (point - mid).sqrMagnitude < 3f * 3f ? mid + (point - mid).normalized * 0.9f : mid;
            Sparks(at, Style.Runes, 16);
            BindAura aura = who.GetComponent<BindAura>();
            // Only an aura that already exists is updated; a hit never creates one.
            if (aura != null) { aura.ShieldFrac = Mathf.Clamp01(left); aura.Struck(); }
        }

        // it came off: a burst of the shield's own colour
        private static void PlayShieldBreak(Player who)
        {
            Vector3 at = ((Character)who).GetCenterPoint();
            GameObject o = Root("shield_break", at);
            ParticleSystem runes = Sys(o.transform, "runes", Runes(), true);
            if (runes != null)
            {
                Sheet(runes, 4);
                ParticleSystem.MainModule m = runes.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.1f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(2f, 4f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.22f);
                m.startColor = Pair(Style.Runes);
                m.gravityModifier = 0.9f;
                ParticleSystem.ShapeModule shape = runes.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.9f;
                shape.radiusThickness = 0f;
                Spin(runes, 3f, 4f);
                Burst(runes, 24);
            }
            Sparks(at, Style.Runes, 30);
            Flash(at, Style.Runes, 3f, 4f, 0.4f);
            Object.Destroy(o, 2f);
        }

        // a library effect scaled to its size; a negative time makes it ride on the caster
        private static void PlayRune(Player who, string id, Vector3 at, float size, float seconds)
        {
            // An unknown id, or a definition whose base template is missing, shows nothing.
            RavenFxDef def = FxLib.Find(id);
            GameObject prefab = def != null ? FxLib.Template(def.Base) : null;
            if (prefab == null) return;
            bool follows = seconds < 0;
            GameObject o = follows
                ? Object.Instantiate(prefab, ((Component)who).transform, false)
                : Object.Instantiate(prefab, at, Quaternion.identity);
            // A following effect sits one unit above the caster's origin and sways with her.
            if (follows) o.transform.localPosition = Vector3.up;
            o.hideFlags = HideFlags.None;
            // Size is clamped to 0.2 to 6 times the template's scale.
            o.transform.localScale = Vector3.one * Mathf.Clamp(size, 0.2f, 6f);
            if (follows) BindSway.On(o.transform, 0.6f, 0f);
            WsFx fx = o.AddComponent<WsFx>();
            o.SetActive(true);
            fx.Recolor(def.Tinted, def.Tint);
            // The time's sign only chose following; its size, clamped to 0.5 to 30, sets the life,
            // so -45 gives 30 seconds.
            Object.Destroy(o, Mathf.Clamp(Mathf.Abs(seconds), 0.5f, 30f));
        }

        // a glint on the caster when a charge comes back
        private static void Ready(Player p)
        {
            // The glint takes the style of the current power's opening action.
            Style s = StyleOf(MainAction(BindRun.Power));
            GameObject o = Root("ready", ((Character)p).GetCenterPoint());
            o.transform.SetParent(((Component)p).transform, true);
            // Local simulation keeps the glints with the player they are parented to.
            ParticleSystem glints = Sys(o.transform, "glint", Glow(), false);
            if (glints != null)
            {
                ParticleSystem.MainModule m = glints.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.6f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
                m.startColor = Pair(s);
                ParticleSystem.ShapeModule shape = glints.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.15f;
                Burst(glints, 12);
            }
            Object.Destroy(o, 1f);
        }

        internal static Color BrightOf(Style s)
        {
            return Bright[(int)s];
        }

        internal static Color DeepOf(Style s)
        {
            return Deep[(int)s];
        }

        internal static ParticleSystem.MinMaxGradient Pair(Style s)
        {
            Color c = Bright[(int)s];
            // Each particle picks a colour between the style's bright colour and one 35% of the
            // way to white.
            return new ParticleSystem.MinMaxGradient(c, Color.Lerp(c, Color.white, 0.35f));
        }

        internal static Material Glow()
        {
            // Sys returns null for a null material, so callers skip that layer.
            return FxLib.Glow(true);
        }

        internal static Material Runes()
        {
            return DomeLook.RuneMaterialPublic();
        }

        internal static GameObject Root(string name, Vector3 at)
        {
            // A bare container; callers destroy it with its children after a fixed time.
            GameObject o = new GameObject("RavenWatch_BindFx_" + name);
            o.transform.position = at;
            return o;
        }

        // a stopped, one-shot particle system that only emits what Burst asks of it
        internal static ParticleSystem Sys(Transform parent, string name, Material mat, bool world)
        {
            // Without a material no system is made, and callers check for null.
            if (mat == null)
                return null;
            GameObject o = new GameObject(name);
            o.transform.SetParent(parent, false);
            ParticleSystem ps = o.AddComponent<ParticleSystem>();
            // Stopped and cleared, with no looping, no play on awake and zero rate, so nothing
            // shows until Burst sets a burst and plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            m.playOnAwake = false;
            m.duration = 1f;
            m.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            m.startSpeed = 0f;
            m.gravityModifier = 0f;
            // Caps any burst; the largest counts here (160) stay under it.
            m.maxParticles = 300;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;
            // The default white fade still gives the fade-in and fade-out of alpha.
            Fade(ps, Color.white, Color.white);
            ParticleSystemRenderer r = o.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Replaces any earlier bursts with one of n particles at time zero, then plays; n is cast
        /// to short.
        /// </summary>
        internal static void Burst(ParticleSystem ps, int n)
        {
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)n) });
            ps.Play();
        }

        // a flat circle on the ground; on its edge only, or filled
        internal static void Disc(ParticleSystem ps, float r, bool edge)
        {
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = r;
            shape.radiusThickness = edge ? 0f : 1f;
            // Turning the circle 90 degrees about x lays it flat on the ground; a thickness of 0
            // emits from the rim only, 1 from the whole disc.
            shape.rotation = new Vector3(90f, 0f, 0f);
        }

        internal static void Fade(ParticleSystem ps, Color from, Color to)
        {
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(from, 0f), new GradientColorKey(to, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
        }

        internal static void Shrink(ParticleSystem ps, float end)
        {
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // The size multiplier runs straight from 1 at birth to end at death.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, end)));
        }

        internal static void Drift(ParticleSystem ps, float strength, float frequency)
        {
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(strength);
            noise.frequency = frequency;
            noise.scrollSpeed = 0.3f;
            noise.damping = true;
            noise.quality = ParticleSystemNoiseQuality.Low;
        }

        internal static void Spin(ParticleSystem ps, float tilt, float perSecond)
        {
            ParticleSystem.MainModule m = ps.main;
            // Start rotation is random within plus or minus tilt, and spin within plus or minus
            // perSecond.
            m.startRotation = new ParticleSystem.MinMaxCurve(-tilt, tilt);
            ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-perSecond, perSecond);
        }

        // a random still frame from a square sheet of tiles
        internal static void Sheet(ParticleSystem ps, int tiles)
        {
            ParticleSystem.TextureSheetAnimationModule sheet = ps.textureSheetAnimation;
            sheet.enabled = true;
            sheet.numTilesX = tiles;
            sheet.numTilesY = tiles;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            // A frame rate of zero holds each particle on the frame it starts with, chosen at
            // random across the sheet.
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, tiles * tiles - 0.01f);
        }

        // smoke in the style's deep colour; with `lasting` it keeps coming for that long
        internal static ParticleSystem Mist(Transform parent, Style s, float r, int n, float life, float sizeMin, float sizeMax, float lasting = 0f)
        {
            ParticleSystem mist = Sys(parent, "mist", Feathers.Smoke(), true);
            if (mist == null)
                return null;
            Sheet(mist, 2);
            ParticleSystem.MainModule m = mist.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);
            m.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            Spin(mist, 3f, 0.4f);
            Color deep = Deep[(int)s];
            m.startColor = new ParticleSystem.MinMaxGradient(deep, Color.Lerp(deep, Bright[(int)s], 0.3f));
            m.gravityModifier = -0.03f;
            // With lasting set, the system keeps emitting at 2.5 per unit of radius per second:
            // radius 4 lasting 8 seconds gives 10 a second for 8 seconds.
            if (lasting > 0f)
            {
                m.duration = lasting;
                ParticleSystem.EmissionModule emission = mist.emission;
                emission.rateOverTime = r * 2.5f;
            }
            Disc(mist, r, false);
            Burst(mist, n);
            return mist;
        }

        // a short point light; no more than four alive at once
        internal static void Flash(Vector3 at, Style s, float intensity, float range, float life)
        {
            // Flashes beyond four alive are dropped, not queued.
            if (BindFlash.Alive >= 4)
                return;
            GameObject o = new GameObject("RavenWatch_BindFx_light");
            o.transform.position = at;
            Light light = o.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Bright[(int)s];
            // Range is clamped to 1 to 15; BindFlash gets the peak intensity and the life.
            light.range = Mathf.Clamp(range, 1f, 15f);
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            BindFlash flash = o.AddComponent<BindFlash>();
            flash.L = light;
            flash.Peak = intensity;
            flash.Life = life;
        }

        internal static string ShieldText()
        {
            // Rounded up, so 0.2 left shows "1"; zero or less shows an empty string.
            int left = Mathf.CeilToInt(BindRun.ShieldLeft);
            if (left <= 0)
                return "";
            return left.ToString();
        }
    }
}
