using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Last chance: when a hit would drop you to zero health, it drops to one instead and a
    // degree of Hugin's Power is spent. Limited by a cooldown and by the Power. On the cast
    // he shows himself over you and a short shield keeps further damage off.
    internal static class LastChance
    {
        internal static bool Enabled = true;
        internal static float Cost = 50f;          // Power it spends
        internal static float CooldownMinutes = 10f;
        internal static float SafeSeconds = 4f;   // the grace window after the rescue
        internal static float SafeSecondsTop = 8f; // with the top rank
        internal const string RpcFx = "RavenWatch_LastChanceFx";
        private const string Key = "RavenWatch_lastChance";
        private static float _safeUntil;
        private static bool _busy;
        private static SE_Stats _shield;

        private static float Left(Player p)
        {
            return p != null ? WorldTime.Left(p.m_customData, Key) : 0f;
        }

        internal static void Reset() { _safeUntil = 0f; }

        // For testing in play: puts the cooldown clock back at once.
        internal static void ResetCooldown()
        {
            Player me = Player.m_localPlayer;
            if (me != null) me.m_customData.Remove(Key);
        }

        // The line the finder shows for this passive: what it spends, how much Power
        // there is, and whether it is up now.
        internal static string Status()
        {
            return Lang.F("−{0} сили{1} (є {2}) · {3}", Mathf.RoundToInt(Cost * GiftUp.CostMul("lastchance") * Satiety.CostMul(false)), Satiety.CostNote(false), Power.Current(false), ReadyText());
        }

        // Ready now, or this long to wait.
        internal static string ReadyText()
        {
            return RavenAbilities.ReadyMark(Left(Player.m_localPlayer), Lang.T("готовий"));
        }

        internal static float Cooldown()
        {
            // The worn gear shortens it; trust may shorten it again.
            return Trust.Sooner(false, CooldownMinutes * 60f * GearFx.GuardCooldownMul(false));
        }

        internal static float Safe()
        {
            return Trust.LerpFrom(false, RavenAbilities.StrongUnlock, SafeSeconds, SafeSecondsTop) * GearFx.GuardMul(false) * GiftUp.Power("lastchance");
        }

        // The character calls this with its computed health, just before it is applied.
        internal static float Guard(Character c, float health)
        {
            if (!Enabled || _busy || c == null || c != Player.m_localPlayer || c.IsDead()) return health;
            float now = c.GetHealth();
            // Inside the grace window every drop in health is refused, not only a fatal one;
            // healing still passes because only lower values are caught.
            if (Time.time < _safeUntil && health < now) return now; // any damage inside the window
            // From here on only a killing blow matters: the new health must be zero or below while
            // the current health is still above zero.
            if (health > 0f || now <= 0f) return health;
            Player p = (Player)c;
            ItemDrop.ItemData ring, guard;
            RavenItem.Worn(p, out ring, out guard);
            if (ring == null || Trust.Away(ring) || Trust.Hostile(ring) || Trust.SettledLevel(ring) < RavenAbilities.StrongUnlock || Left(p) > 0f)
                return health;
            if (!Shoulder.Arrived(p, false)) return health;
            // Spending Power, messaging and the effects may push health through this path again;
            // the flag makes any such nested call return the value unchanged.
            _busy = true;
            try
            {
                // Paid from Hugin's Power; without enough there is no rescue.
                if (!Power.Spend(p, false, Cost * GiftUp.CostMul("lastchance"))) return health;
                // The cooldown never falls under ten seconds, whatever the gear, trust and gift
                // multipliers make of it. For example, 10 minutes at a gear multiplier of 0.5
                // gives 300 seconds before trust and rounding.
                float rest = Mathf.Max(10f, Trust.RoundTime(Cooldown() * GiftUp.CooldownMul("lastchance")));
                // The cooldown is stored on the player's custom data, so it belongs to that
                // character rather than to this session.
                WorldTime.Set(p.m_customData, Key, rest);
                Fire(p, false);
                Nicks.OnSaved(p);
                // Teach the one who struck the blow, if it was just now.
                var minder = WeakPassive.LastFoe != null && Time.time - WeakPassive.LastHit < 1f ? WeakPassive.LastFoe : null;
                Twists.Lesson(p, minder);
                p.Message(MessageHud.MessageType.TopLeft, Lang.F("Останній шанс: Хугін відпочиватиме {0}", RavenAbilities.Span(rest)), 0, null);
                // With its facet: not 1 but a quarter of full health.
                return Facets.On("lastchance") ? Mathf.Max(1f, p.GetMaxHealth() * 0.25f) : 1f;
            }
            catch (System.Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Last chance failed: " + e.Message);
                // On any failure the blow lands as computed; Power that was already spent is not
                // returned.
                return health;
            }
            finally { _busy = false; }
        }

        private static void Fire(Player p, bool test)
        {
            // A negative Safe() is clamped to zero, so the window then ends at once instead of
            // reaching back in time.
            _safeUntil = Time.time + Mathf.Max(0f, Safe());
            Play(p);
            if (test || RavenSkills.PassiveSpeaks())
            {
                string said = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "lastchance") : null;
                RavenSkills.SayFromShoulder(p, false, string.IsNullOrEmpty(said) ? Lang.T("Не сьогодні! Тікай, поки я тримаю!") : said);
            }
            Shield(p);
            RavenMsg.Center(p, Lang.T("Хугін врятував твою дупу. Але більше не буде!"), 1);
        }

        internal static void Test(Player p)
        {
            if (p == null || p.IsDead()) return;
            Fire(p, true);
        }

        private static void Shield(Player p)
        {
            // The shield is skipped only when the base seconds are zero or less; the window set in
            // Fire still stands.
            if (SafeSeconds <= 0f) return;
            SE_Stats se = RavenFx.Template(ref _shield, "RavenWatch_HuginShield");
            se.m_name = Lang.W("Захист Хугіна");
            se.m_tooltip = Lang.T("Хугін вирвав тебе зі смерті: ніщо не ранить, поки діє. Тікай!");
            se.m_icon = AbilityIcons.ForEffect("lastchance");
            se.m_ttl = Safe();
            p.GetSEMan().AddStatusEffect(se);
        }

        // A source of light bursting over him, briefly, then fading.
        internal static void Flash(Player p, Vector3 at, Color color)
        {
            GameObject go = new GameObject("RavenWatch_LastChanceFlash");
            go.transform.position = at;
            // The light is parented with its world position kept, so it follows the player from
            // where it spawned.
            go.transform.SetParent(p.transform, true);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = 4f;
            light.range = 9f;
            LastChanceFade fade = go.AddComponent<LastChanceFade>();
            fade.Light = light;
            fade.Seconds = 1.2f;
        }

        // A ring of golden sparks thrown out of the point for a moment.
        internal static void Ring(Vector3 at, Color from, Color to)
        {
            GameObject go = new GameObject("RavenWatch_LastChanceRing");
            go.transform.position = at;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first: a new system may begin playing before its modules are
            // set, and duration can only be changed while it is stopped.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 5.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(from, to);
            main.gravityModifier = 0.15f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The object removes itself once the last particle dies, so nothing here needs to
            // clean it up.
            main.stopAction = ParticleSystemStopAction.Destroy;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            // A single burst of 48 at time zero with no steady rate, so each call throws exactly
            // one ring.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)48) });
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.3f; // throws outward along the ground
            shape.rotation = new Vector3(90f, 0f, 0f);
            // white to invisible: the flash fades away as it flies, too
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0f, 1f) });
            ParticleSystem.ColorOverLifetimeModule over = ps.colorOverLifetime;
            over.enabled = true;
            over.color = new ParticleSystem.MinMaxGradient(fade);
            ParticleSystem.RotationOverLifetimeModule spin = ps.rotationOverLifetime;
            spin.enabled = true;
            spin.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
            ParticleSystem.LimitVelocityOverLifetimeModule slow = ps.limitVelocityOverLifetime;
            slow.enabled = true;
            slow.limit = new ParticleSystem.MinMaxCurve(0.6f);
            slow.dampen = 0.15f;
            Material mat = LeapFeathers.Material();
            if (mat != null) go.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            ps.Play();
        }

        internal static void Register()
        {
            RavenFx.Register(RpcFx, Spawn);
        }

        private static void Play(Player p)
        {
            // Broadcast, so every client that sees him plays the effect too.
            RavenFx.Broadcast(RpcFx, p, Spawn);
        }

        /// <summary>
        /// Runs on every client that receives the broadcast, so it must only draw; it never changes
        /// game state.
        /// </summary>
        private static void Spawn(Player p)
        {
            try
            {
                Raven model = Shoulder.Template(false);
                Vector3 where = p.transform.position + Vector3.up * 1.2f;
                if (model != null && model.m_despawnEffect != null)
                    RavenFx.Own(model.m_despawnEffect, where, p.transform.rotation, null, 2.5f);
                Flash(p, where, new Color(1f, 0.9f, 0.6f));
                Ring(where, new Color(1f, 0.95f, 0.75f, 1f), new Color(1f, 0.78f, 0.3f, 1f));
                ScreamFx.Caw(p, false, 1.1f, 1f);
            }
            catch (System.Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Last chance effect failed: " + e.Message);
            }
        }
    }

    // Quick extra light: built bright and gone in a moment.
    internal class LastChanceFade : MonoBehaviour
    {
        internal Light Light;
        internal float Seconds = 1.2f;
        private float _start;
        private float _from;

        private void Start()
        {
            _start = Time.time;
            _from = Light != null ? Light.intensity : 0f;
        }

        private void Update()
        {
            // The divisor never drops below 0.1 s, so zero or negative seconds cannot divide by
            // zero. At 1.2 s the light is at half strength after 0.6 s.
            float k = (Time.time - _start) / Mathf.Max(0.1f, Seconds);
            if (Light != null) Light.intensity = Mathf.Lerp(_from, 0f, k);
            // Lerp clamps k, so the light holds at zero until the object is destroyed.
            if (k >= 1f) Object.Destroy(gameObject);
        }
    }
}
