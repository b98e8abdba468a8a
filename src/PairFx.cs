/*
 * Keeps effect objects for nearby players in step with their networked state, and holds shared
 * helpers for the pair's sounds and particles. Tick polls every player twice a second. For each
 * player it passes one condition per look type to Keep: the LoadKey flag, ClearSky.Room above
 * zero, or the WhirlKey flag. Keep creates a PairLook component the first time its player is near
 * and its condition holds, and takes it away once either stops. Dip and Phase work out the raven's
 * bobbing from time and player ID alone, with no stored state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // Видимые всем эффекты дуо. Состояние берётся из флагов NetFlag игрока:
    // каждый клиент сам рисует их у ближних игроков.
    //   LoadKey — свечи дуо запалены
    //   WhirlKey — оба встали на круг
    internal static class PairFx
    {
        internal const string LoadKey = "RavenWatch_LoadOn";
        internal const string WhirlKey = "RavenWatch_WhirlOn";

        // звуки пары
        internal const string HeavyFlap = "pair_flap";
        internal const string Creak = "pair_creak";
        internal const string Cry = "pair_cry";
        internal const string Gust = "pair_gust";
        internal const string Thunder = "pair_thunder";
        internal const string Whoosh = "pair_whoosh";

        internal static float Near = 100f;
        internal static float DipEvery = 7f;
        internal static float DipDepth = 0.55f;

        internal static readonly Color HuginGlow = new Color(0.55f, 0.78f, 1f, 1f);
        internal static readonly Color MuninGlow = new Color(1f, 0.45f, 0.35f, 1f);

        private static readonly Dictionary<Player, LoadLook> Loads =
            new Dictionary<Player, LoadLook>();
        private static readonly Dictionary<Player, SkyLook> Skies =
            new Dictionary<Player, SkyLook>();
        private static readonly Dictionary<Player, WhirlLook> Whirls =
            new Dictionary<Player, WhirlLook>();
        /// <summary>
        /// Next time Tick may run; it throttles the player scan to one pass every half second.
        /// </summary>
        private static float _lookAt;

        internal static bool Loaded(Player pl)
        {
            return pl != null && NetFlag.Get(pl, LoadKey);
        }

        internal static void Reset()
        {
            // Destroys every look at once without calling Finish, so no fade-out plays.
            foreach (LoadLook p in Loads.Values) if (p != null) Object.Destroy(p.gameObject);
            foreach (SkyLook p in Skies.Values) if (p != null) Object.Destroy(p.gameObject);
            foreach (WhirlLook p in Whirls.Values) if (p != null) Object.Destroy(p.gameObject);
            Loads.Clear(); Skies.Clear(); Whirls.Clear();
        }

        // эффекты ведутся у ВСЕХ ближних игроков, кому они нужны
        internal static void Tick()
        {
            if (Time.time < _lookAt) return;
            _lookAt = Time.time + 0.5f;
            Player me = Player.m_localPlayer;
            if (me == null) return;
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null) continue;
                // Dead players count as far away, so their effects are removed the same way as for
                // players out of range.
                bool near = !pl.IsDead()
                    && Vector3.Distance(me.transform.position, pl.transform.position) <= Near;
                bool whirls = NetFlag.Get(pl, WhirlKey);
                Keep(Loads, pl, near, Loaded(pl));
                Keep(Skies, pl, near, ClearSky.Room(pl) > 0f);
                Keep(Whirls, pl, near, whirls);
                // Whirl gets the combined near-and-flag state on every pass, whether or not it
                // changed.
                Whirl.Watch(pl, near && whirls);
            }
            // Catches looks whose player object or component was destroyed outside Keep, because
            // Keep only visits players still returned by GetAllPlayers.
            Prune(Loads); Prune(Skies); Prune(Whirls);
        }

        private static void Keep<T>(Dictionary<Player, T> on, Player pl,
            bool near, bool flag) where T : PairLook
        {
            T held;
            on.TryGetValue(pl, out held);
            if (near && flag && held == null)
            {
                T look = new GameObject("RavenWatch_" + typeof(T).Name)
                    .AddComponent<T>();
                look.Init(pl);
                on[pl] = look;
                return;
            }
            // When the flag is still on, the player only moved out of range and the look is
            // destroyed at once. When the flag went off, Finish is called, which subclasses may
            // override; the base version destroys immediately.
            if (!near || !flag)
            {
                if (held != null)
                {
                    if (flag) Object.Destroy(held.gameObject);
                    else held.Finish();
                    on.Remove(pl);
                }
            }
        }

        private static void Prune<T>(Dictionary<Player, T> on) where T : PairLook
        {
            // Keys are gathered first because removing entries while the foreach runs would throw.
            List<Player> dead = null;
            foreach (KeyValuePair<Player, T> kv in on)
                if (kv.Key == null || kv.Value == null)
                {
                    if (dead == null) dead = new List<Player>();
                    dead.Add(kv.Key);
                }
            if (dead == null) return;
            foreach (Player pl in dead)
            {
                T held;
                // A look that outlived its player still gets Finish, so it can wind down before
                // removal.
                if (on.TryGetValue(pl, out held) && held != null) held.Finish();
                on.Remove(pl);
            }
        }

        // мера дрожи дуо: у каждого ворона своя фаза, без состояния и без
        // пакетов — клиенты сходятся сами
        internal static float Dip(Player pl, bool munin)
        {
            return DipAt(Phase(pl, munin));
        }

        internal static float Phase(Player pl, bool munin)
        {
            // Munin is offset by 3.3 seconds, and the player ID adds up to 96 × 0.13 = 12.48 s.
            // For example, ID 200 gives 200 % 97 = 6, so 0.78; Munin makes that 4.08; at Time.time
            // 10 this is 14.08 % 7 = 0.08 into the cycle.
            float phase = (munin ? 3.3f : 0f)
                + (pl != null ? (pl.GetPlayerID() % 97) * 0.13f : 0f);
            return (Time.time + phase) % DipEvery;
        }

        private static float DipAt(float ph)
        {
            // A quarter sine sinks to -DipDepth over 0.9 s; at ph 0.45 the result is -0.55 ×
            // sin(π/4) ≈ -0.39.
            if (ph < 0.9f) return -DipDepth * Mathf.Sin(ph / 0.9f * Mathf.PI * 0.5f);
            // Rises past rest to a 0.15 overshoot within 0.3 s, then settles to zero by 1.7 s. The
            // other 5.3 s of each 7-second cycle stay flat.
            if (ph < 1.2f) return Mathf.Lerp(-DipDepth, 0.15f, (ph - 0.9f) / 0.3f);
            if (ph < 1.7f) return Mathf.Lerp(0.15f, 0f, (ph - 1.2f) / 0.5f);
            return 0f;
        }

        // звук пары в мире, в точке
        internal static void Sound(string name, Vector3 at, float stretch, float volume)
        {
            // The sound is heard within 30 units of the point.
            Audio.Sound(name, at, new SoundAsk { World = true,
                Stretch = stretch, Volume = volume, Reach = 30f, Owner = "gift" });
        }

        internal static void Whistle(Vector3 at)
        {
            Sound(Whoosh, at, 1.15f, 0.55f);
        }

        // общая система частиц для эффектов пары
        internal static ParticleSystem Particles(Transform parent, string name,
            Material m, bool world)
        {
            // Returns null when no material is given, so callers must check before using the
            // system.
            if (m == null) return null;
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stops and clears the freshly added system, so nothing emits until the caller
            // configures it and calls Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = world
                ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            main.startRotation = new ParticleSystem.MinMaxCurve(
                0f, Mathf.PI * 2f); // случайный угол
            main.maxParticles = 600;
            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = m;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // The texture is treated as four tiles in a 2×2 sheet. frameOverTime is 0, so a
            // particle never changes tile. The random startFrame of 0–3.99 picks one of the four
            // tiles for each particle.
            if (m == Feathers.Feather()) // перья — кадры из листа
            {
                ParticleSystem.TextureSheetAnimationModule sheet = ps.textureSheetAnimation;
                sheet.enabled = true;
                sheet.numTilesX = 2;
                sheet.numTilesY = 2;
                sheet.animation = ParticleSystemAnimationType.WholeSheet;
                sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
                sheet.startFrame = new ParticleSystem.MinMaxCurve(0f,
                    3.99f); // своя — у каждой частицы
            }
            return ps;
        }

        // цвет частиц: появляются и угасают по альфе
        internal static void Fade(ParticleSystem ps, Color c, float alpha)
        {
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Alpha ramps from 0 to the given value over the first 20% of a particle's life, holds
            // until 70%, then fades to 0. The colour itself stays constant.
            g.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(alpha, 0.2f),
                    new GradientAlphaKey(alpha, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
        }

        // частицы перестают рождаться, оставшиеся догорают, затем объект убирается
        internal static void Ease(GameObject holder, float life)
        {
            if (holder == null) return;
            foreach (ParticleSystem ps in holder.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // The life passed in should cover the remaining particle lifetime, or live particles
            // vanish when the holder is destroyed.
            Object.Destroy(holder, life);
        }

        // ворон в полёте: модель активна, не прижата к плечу и далеко от тела
        internal static Transform Flying(Player pl, bool munin)
        {
            GameObject shoulder = Shoulder.ModelOf(pl, munin);
            // Returns null for a missing or inactive model, for a pinned raven whose order is 0,
            // or for one within 0.6 of a point 1.5 above the player's origin.
            if (shoulder == null || !shoulder.activeInHierarchy) return null;
            ShoulderPin pin = shoulder.GetComponent<ShoulderPin>();
            if (pin != null && pin.enabled && Orders.Of(pl, munin) == 0) return null;
            if (Vector3.Distance(shoulder.transform.position,
                pl.transform.position + Vector3.up * 1.5f) <= 0.6f) return null;
            return shoulder.transform;
        }
    }

    internal abstract class PairLook : MonoBehaviour
    {
        protected Player Pl;
        internal virtual void Init(Player pl)
        {
            Pl = pl;
            // The look starts at the player's position; subclasses that override Init should call
            // this base version so Pl is set.
            transform.position = pl.transform.position;
            Shadow.Outside(gameObject, pl);
        }
        internal virtual void Finish() { Destroy(gameObject); }
    }
}
