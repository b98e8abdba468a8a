/*
 * Turns a fatal blow on the local player into a survivable one. Guard gets the health value about
 * to be applied. If the blow is fatal and a worn raven is ready, it spends power, stores a
 * cooldown in the player's custom data and calls Fire. Fire sets `_safeUntil`, which later Guard
 * calls use to refuse further health drops. Fire also broadcasts Spawn's visuals and adds a status
 * effect that lasts the safe window. Register must run on each client so the broadcast reaches
 * Spawn there.
 */
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

internal static class LastChance
{
    /// <summary>
    /// The same constant is passed to Register and Broadcast, so both sides agree on the RPC name.
    /// </summary>
    internal const string RpcFx = "RavenWatch_LastChanceFx";
    /// <summary>
    /// Key in the player's custom data under which WorldTime keeps the cooldown; ResetCooldown
    /// removes it.
    /// </summary>
    private const string Key = "RavenWatch_lastChance";

    internal static bool Enabled = true;
    internal static float Cost = 50;
    internal static float CooldownMinutes = 10f;
    internal static float SafeSeconds = 2f;

    /// <summary>
    /// Time.time until which Guard refuses any health drop; set by Fire and cleared by Reset.
    /// </summary>
    private static float _safeUntil;
    /// <summary>
    /// Set while Guard spends power and fires effects, so a nested Guard call during that work
    /// returns health untouched.
    /// </summary>
    private static bool _busy;
    /// <summary>
    /// Status effect template, filled by RavenFx.Template on the first Shield call.
    /// </summary>
    private static SE_Stats _shield;

    /// <summary>
    /// Seconds of cooldown still left; a null player counts as ready.
    /// </summary>
    private static float Left(Player p) => p != null ? WorldTime.Left(p.m_customData, Key) : 0f;
    internal static void Reset() => _safeUntil = 0f;

    internal static void ResetCooldown()
    {
        Player p = Player.m_localPlayer;
        if (p != null) p.m_customData.Remove(Key);
    }

    internal static string Status()
    {
        // Example: Cost 50 with multipliers 1.2 and 0.9 shows 54.
        int cost = Mathf.RoundToInt(Cost * GiftUp.CostMul("lastchance") * Satiety.CostMul(false));
        return Lang.F("−{0} сили{1} (є {2}) · {3}",
            cost, Satiety.CostNote(false), Power.Current(false), ReadyText());
    }

    internal static string ReadyText()
    {
        float left = Left(Player.m_localPlayer);
        return RavenAbilities.ReadyMark(left, Lang.T("готовий"));
    }

    /// <summary>
    /// Example: 10 minutes is 600 seconds, scaled by the gear multiplier and then passed through
    /// Trust.Sooner.
    /// </summary>
    internal static float Cooldown() => Trust.Sooner(false, CooldownMinutes * 60f * GearFx.GuardCooldownMul(false));

    /// <summary>
    /// Example: 2 seconds with gear 1.5 and gift 1 gives a 3 second window.
    /// </summary>
    internal static float Safe() => SafeSeconds * GearFx.GuardMul(false) * GiftUp.Power("lastchance");

    /// <summary>
    /// Turns a fatal blow on the local player into a survivable one when Hugin
    /// is ready, and refuses further damage during the safe window.
    /// </summary>
    internal static float Guard(Character c, float health)
    {
        // Any non-local, dead or nested call leaves the health value untouched.
        if (!Enabled || _busy || c == null || c != Player.m_localPlayer || c.IsDead()) return health;

        // Still inside the window after Hugin already saved us? Refuse the hit.
        if (Time.time < _safeUntil && health < c.GetHealth()) return c.GetHealth();

        // Only a fatal blow.
        if (health > 0f || c.GetHealth() <= 0f) return health;

        // The cast holds because c was already checked to be the local player.
        Player p = (Player)c;
        ItemDrop.ItemData inv, t;
        RavenItem.Worn(p, out inv, out t);
        // Needs a worn raven at the strong trust level, off cooldown and on the shoulder.
        if (inv == null || Trust.Away(inv) || Trust.SettledLevel(inv) < RavenAbilities.StrongUnlock
            || Left(p) > 0f || !Shoulder.Arrived(p, false)) return health;

        // The finally block clears the flag on every exit, including early returns and exceptions.
        _busy = true;
        try
        {
            // If the player can't pay, the original health is returned and the blow kills.
            if (!Power.Spend(p, false, Cost * GiftUp.CostMul("lastchance"))) return health;

            // The cooldown never drops below 10 seconds, whatever the multipliers give.
            float cd = Mathf.Max(10f, Trust.RoundTime(Cooldown() * GiftUp.CooldownMul("lastchance")));
            // The cooldown is stored before the effects run, so if a later step throws, the catch
            // returns the original health while the power and cooldown stay spent.
            WorldTime.Set(p.m_customData, Key, cd);

            Fire(p, false);
            Nicks.OnSaved(p);
            p.Message(MessageHud.MessageType.TopLeft, Lang.F("Останній шанс: Хугін відпочиватиме {0}", RavenAbilities.Span(cd)));

            // Example: with the facet on and 200 max health the player is left at 50; with 2 max
            // health, at 1. Without the facet, always 1.
            return Facets.On("lastchance") ? Mathf.Max(1f, p.GetMaxHealth() * 0.25f) : 1f;
        }
        catch (System.Exception e)
        {
            if (Plugin.Instance != null) Plugin.Instance.Log("Last chance failed: " + e.Message);
            return health;
        }
        finally { _busy = false; }
    }

    private static void Fire(Player p, bool test)
    {
        // A negative Safe() is clamped, so the window then ends at once.
        _safeUntil = Time.time + Mathf.Max(0f, Safe());
        Play(p);
        // Test calls always speak; real saves speak only when passive speech is allowed.
        if (test || RavenSkills.PassiveSpeaks())
        {
            // Without a plugin instance or a tagged line, the fixed fallback line is said.
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "lastchance") : null;
            RavenSkills.SayFromShoulder(p, false, string.IsNullOrEmpty(line) ? Lang.T("Не сьогодні! Тікай, поки я тримаю!") : line);
        }
        Shield(p);
        RavenMsg.Center(p, Lang.T("Хугін врятував твою дупу. Але більше не буде!"), 1);
    }

    /// <summary>
    /// Plays the rescue effects and opens the safe window without spending power, setting a
    /// cooldown or checking the raven.
    /// </summary>
    internal static void Test(Player p)
    {
        if (p != null && !p.IsDead()) Fire(p, true);
    }

    /// <summary>The visible grace: a status effect lasting the safe window.</summary>
    private static void Shield(Player p)
    {
        // With SafeSeconds at zero no effect is shown, although Fire still sets the window.
        if (SafeSeconds <= 0f) return;
        SE_Stats e = RavenFx.Template(ref _shield, "RavenWatch_HuginShield");
        e.m_name = Lang.W("Захист Хугіна");
        e.m_tooltip = Lang.T("Хугін вирвав тебе зі смерті: ніщо не ранить, поки діє. Тікай!");
        e.m_icon = AbilityIcons.ForEffect("lastchance", false);
        // The effect's lifetime equals the same Safe() window Fire set.
        e.m_ttl = Safe();
        p.GetSEMan().AddStatusEffect(e, true, 0, 0f, 0);
    }

    /// <summary>
    /// A point light kept in world position at `at` but parented to the player; LastChanceFade dims
    /// it to zero and destroys it.
    /// </summary>
    internal static void Flash(Player p, Vector3 at, Color color)
    {
        GameObject lg = new GameObject("RavenWatch_LastChanceFlash");
        lg.transform.position = at;
        lg.transform.SetParent(p.transform, true);
        Light l = lg.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = color;
        l.intensity = 4f;
        l.range = 9f;
        LastChanceFade f = lg.AddComponent<LastChanceFade>();
        f.Light = l;
        f.Seconds = 1.2f;
    }

    // Warm feathers bursting outward from the player's chest.
    internal static void Ring(Vector3 at, Color from, Color to)
    {
        GameObject go = new GameObject("RavenWatch_LastChanceRing");
        go.transform.position = at;
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // Cleared and stopped before the modules are configured, because Unity rejects changing
        // duration while a system plays.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = false;
        main.duration = 0.2f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 1.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 5.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2);
        main.startColor = new ParticleSystem.MinMaxGradient(from, to);
        main.gravityModifier = 0.15f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // The GameObject destroys itself once the last particle dies, so nothing needs cleaning
        // up.
        main.stopAction = ParticleSystemStopAction.Destroy;

        ParticleSystem.EmissionModule em = ps.emission;
        em.rateOverTime = 0f;
        // One burst of 48 particles at time zero, with no continuous emission.
        em.SetBursts(new[] { new ParticleSystem.Burst(0f, 48) });

        // A flat disc at the player's chest, thrown outward and upward.
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 0.3f;
        // Turning the circle 90° about X lays the disc flat.
        shape.rotation = new Vector3(90f, 0f, 0f);

        // Stay a feather, keep your tint, slowly fade, and drift as you'd expect.
        Gradient k = new Gradient();
        // White keys leave startColor's tint; alpha stays full to half life, then fades to zero.
        k.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0f, 1f) });
        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        col.color = new ParticleSystem.MinMaxGradient(k);
        ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
        // Speed above 0.6 is damped 15% toward the limit, so the burst slows gradually.
        ParticleSystem.LimitVelocityOverLifetimeModule lim = ps.limitVelocityOverLifetime;
        lim.enabled = true;
        lim.limit = 0.6f;
        lim.dampen = 0.15f;

        Material mat = LeapFeathers.Material();
        // With no material the renderer keeps its default.
        if (mat != null) ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
        ps.Play();
    }

    /// <summary>
    /// Must run on every client for remote players to see Spawn's effects.
    /// </summary>
    internal static void Register() => RavenFx.Register(RpcFx, Spawn);

    private static void Play(Player p) => RavenFx.Broadcast(RpcFx, p, Spawn);

    private static void Spawn(Player p)
    {
        try
        {
            Raven r = Shoulder.Template(false);
            // Chest height, shared by the despawn effect, flash and ring.
            Vector3 at = p.transform.position + Vector3.up * 1.2f;
            if (r != null && r.m_despawnEffect != null) r.m_despawnEffect.Create(at, p.transform.rotation, null, 2.5f);
            Flash(p, at, new Color(1f, 0.9f, 0.6f));
            // The whole tide thrown outward, warm, not violet: the visible
            // sign a fatal blow was turned away.
            Ring(at, new Color(1f, 0.95f, 0.75f, 1f), new Color(1f, 0.78f, 0.3f, 1f));
            ScreamFx.Caw(p, false, 1.1f, 1f);
        }
        catch (System.Exception e)
        {
            // A failed effect is only logged; Guard's result doesn't depend on Spawn.
            if (Plugin.Instance != null) Plugin.Instance.Log("Last chance effect failed: " + e.Message);
        }
    }
}

// Fades the rescue flash out and removes it.
internal class LastChanceFade : MonoBehaviour
{
    internal Light Light;
    internal float Seconds = 1.2f;
    /// <summary>
    /// Start runs after Flash has set Light and its intensity, so `_from` catches the full 4.
    /// </summary>
    private float _start;
    private float _from;

    private void Start()
    {
        _start = Time.time;
        _from = Light != null ? Light.intensity : 0f;
    }

    private void Update()
    {
        // Example: 0.6 s into 1.2 s gives t 0.5 and intensity 2; Seconds is floored at 0.1 to
        // avoid dividing by zero.
        float t = (Time.time - _start) / Mathf.Max(0.1f, Seconds);
        if (Light != null) Light.intensity = Mathf.Lerp(_from, 0f, t);
        // Lerp clamps t, so intensity ends at zero just as the object is removed.
        if (t >= 1f) Destroy(gameObject);
    }
}
