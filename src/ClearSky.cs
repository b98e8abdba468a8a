/*
 * Lets the local player hold a timed calm sky. Start stamps an end time and a radius on the
 * caster's ZDO, and Tick, throttled to every half second, reads those two values back from every
 * player's ZDO. For each active sky within 120 metres of the local player, Tick keeps a stripped
 * demister above that caster. If the local player stands inside any caster's radius, Tick sets Env
 * to the calmest environment of the local biome, which the EnvMan postfix then feeds to the game.
 * _mine, _until and _lookAt track only the local player's own sky; End clears the ZDO stamp and
 * ends the raven flight that Start ordered.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // The pair clears the sky: for a few minutes the weather around the caster turns
    // calm. The end time and radius ride on the caster's ZDO, so every peer near him
    // sees the same fair sky.
    //
    // Each player carries their own, and the calm is judged at the local player's
    // position.
    internal static class ClearSky
    {
        /// <summary>
        /// ZDO key for the end of the sky in WorldTime seconds, stored as a float; 0, or any time
        /// already past, means no active sky.
        /// </summary>
        internal const string EndKey = "RavenWatch_ClearEnd";
        /// <summary>
        /// ZDO key for the radius the caster had at Start; readers fall back to Radius when it is
        /// absent.
        /// </summary>
        internal const string RadiusKey = "RavenWatch_ClearR";

        /// <summary>
        /// True only while the local player is the caster of an active sky; End returns early when
        /// it is false, so a sky ends at most once.
        /// </summary>
        private static bool _mine;
        /// <summary>
        /// Local copy of the end time in WorldTime seconds, kept as a double while the ZDO holds a
        /// float.
        /// </summary>
        private static double _until;
        /// <summary>
        /// Time.time before which Tick does nothing; Start zeroes it so the next Tick runs at once.
        /// </summary>
        private static float _lookAt;

        // The environment the local player should see, or null for the game's own.
        internal static string Env;

        /// <summary>
        /// Layer mask for Room's upward sphere cast, built on first need; 0 means it is not built
        /// yet.
        /// </summary>
        private static int _skyMask;

        /// <summary>
        /// Base duration in seconds, before GiftUp.Power scales it.
        /// </summary>
        internal static float Seconds = 300f;
        internal static float Radius = 25f;
        internal static float Cost = 25f;
        internal static float Cooldown = 1800f;
        internal static float HighHugin = 15f;
        internal static float HighMunin = 13f;
        internal static float RingMin = 9f;
        internal static float RingMax = 14f;
        internal static float SkyCheck = 18f;        // how far up the roof test looks

        internal static bool Mine()
        {
            return _mine;
        }

        /// <summary>
        /// Radius of a new sky. Example: with Radius 25 it is 25 m, or 50 m when
        /// Facets.On("pclear") is true.
        /// </summary>
        internal static float RadiusNow()
        {
            return Radius * (Facets.On("pclear") ? 2f : 1f);
        }

        /// <summary>
        /// Rounded to whole seconds. Example: the base 300 with a power of 1.5 gives 450.
        /// </summary>
        internal static float Duration()
        {
            return Mathf.Round(Seconds * GiftUp.Power("pclear"));
        }

        /// <summary>
        /// Wipes all clear-sky state. It zeroes the local ZDO stamp only if this player owned a
        /// sky, then drops Env, the room cache, every demister object and the cached calm picks, so
        /// the next Calm ranks biomes anew.
        /// </summary>
        internal static void Reset()
        {
            Player me = Player.m_localPlayer;
            ZDO z = _mine && me != null ? NetFlag.Zdo(me, true) : null;
            if (z != null)
            {
                z.Set(EndKey, 0f);
            }

            _mine = false;
            Env = null;
            RoomOf.Clear();
            foreach (GameObject go in _demisters.Values)
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }

            _demisters.Clear();
            _calmOf.Clear();
        }

        /// <summary>
        /// Returns a localized reason the sky can't be cleared here, or null when the caster may
        /// start; interiors and being underground are checked before a roof overhead.
        /// </summary>
        internal static string Refused(Player p)
        {
            if (p.InInterior() || Senses.Underground)
            {
                return Lang.T("Під землею неба нема — нема й хмар");
            }

            if (Outing.Indoors())
            {
                return Lang.T("Вийди з-під даху — ворони мають бачити небо");
            }

            return null;
        }

        /// <summary>
        /// Marks the local player as caster and publishes the end time and radius on his ZDO, so
        /// Tick on every peer sees the sky.
        /// </summary>
        internal static void Start(Player p)
        {
            _mine = true;
            _until = WorldTime.Now + Duration();
            ZDO z = NetFlag.Zdo(p, true);
            if (z != null)
            {
                z.Set(EndKey, (float)_until);
                // The radius is fixed at Start, so a facet toggled mid-sky doesn't change what
                // peers read.
                z.Set(RadiusKey, RadiusNow());
            }

            Twists.ClearFlags(p, true);

            // Whoever of the pair is home and free flies up with the caster for the
            // whole duration.
            for (int i = 0; i < 2; i++)
            {
                // i == 1 picks the second bird and i == 0 the first; a bird for which Strike.Busy
                // is true or Shoulder.Arrived is false is left out.
                if (!Strike.Busy(p, i == 1) && Shoulder.Arrived(p, i == 1))
                {
                    // The order lasts 30 seconds past the sky, so the flight doesn't run out
                    // first; End cuts it explicitly.
                    Orders.FlyWith(p, i == 1, Duration() + 30f, 2);
                }
            }

            // Zeroing the throttle makes the next Tick place the demister and set Env without
            // waiting up to half a second.
            _lookAt = 0f;

            PairGifts.Gesture(p, "pair_clear");
            PairGifts.Say(PairGifts.Coin(), "pclear", _hugin, _munin);
        }

        /// <summary>
        /// Ends the local sky once. It clears _mine first, zeroes the ZDO end time, ends both
        /// birds' flight orders of kind 2 and, unless the player is dead, has the pair speak the
        /// early or the normal ending lines.
        /// </summary>
        internal static void End(Player p, bool early)
        {
            if (!_mine)
            {
                return;
            }

            _mine = false;

            ZDO z = p != null ? NetFlag.Zdo(p, true) : null;
            if (z != null)
            {
                z.Set(EndKey, 0f);
            }

            // With no player there is nothing to fly or speak, but _mine is already false, so the
            // sky is over.
            if (p == null)
            {
                return;
            }

            // The flight was for the clear sky, so it ends with it.
            Orders.FlyWithEnd(p, false, 2);
            Orders.FlyWithEnd(p, true, 2);
            if (!p.IsDead())
            {
                PairGifts.Say(PairGifts.Coin(), early ? "pclear_early" : "pclear_end", early ? _huginEarly : _huginEnd, early ? _muninEarly : _muninEnd);
            }
        }

        /// <summary>
        /// Seconds left of the local sky, clamped at 0. Example: _until 1000 and Now 850 give 150.
        /// </summary>
        internal static float Left()
        {
            if (!_mine)
            {
                return 0f;
            }

            return Mathf.Max(0f, (float)(_until - WorldTime.Now));
        }

        // Per player: each clear sky belongs to its caster, so each gets its own demister.
        private static readonly Dictionary<Player, GameObject> _demisters =
            new Dictionary<Player, GameObject>();

        // The calm environment of each biome, ranked once.
        private static readonly Dictionary<Heightmap.Biome, string> _calmOf =
            new Dictionary<Heightmap.Biome, string>();

        /// <summary>
        /// Ends the local sky when the caster is gone, dead or past _until, and sends idle birds
        /// back up. It then prunes dead demisters and walks all players to place demisters and
        /// decide Env.
        /// </summary>
        internal static void Tick(Player me)
        {
            if (Time.time < _lookAt)
            {
                return;
            }

            _lookAt = Time.time + 0.5f;
            double now = WorldTime.Now;

            // me may be null here; End then only clears _mine.
            if (_mine && (me == null || me.IsDead() || now >= _until))
            {
                End(me, false);
            }

            // While the sky is held, a bird that is home with no order is sent back up
            // for what is left of it.
            if (_mine && me != null && !Strike.Busy(me, false) && !Strike.Busy(me, true) && !Outing.Indoors())
            {
                for (int i = 0; i < 2; i++)
                {
                    if (Orders.Of(me, i == 1) == 0 && Shoulder.Arrived(me, i == 1))
                    {
                        // Example: with 120 s left, the bird flies for 150 s.
                        Orders.FlyWith(me, i == 1, Left() + 30f, 2);
                    }
                }
            }

            // Drop demisters whose player or object is gone.
            bool cost = false;
            // Keys are collected first because removing from _demisters inside its own foreach
            // would throw.
            List<Player> gone = null;
            foreach (KeyValuePair<Player, GameObject> kv in _demisters)
            {
                // Unity's overloaded null check also catches destroyed players and destroyed
                // objects.
                if (kv.Key == null || kv.Value == null)
                {
                    (gone = gone ?? new List<Player>()).Add(kv.Key);
                }
            }

            if (gone != null)
            {
                foreach (Player p in gone)
                {
                    if (_demisters.TryGetValue(p, out GameObject dead) && dead != null)
                    {
                        UnityEngine.Object.Destroy(dead);
                    }

                    _demisters.Remove(p);
                }
            }

            // The local player's own ZDO is read here too, so the caster sees his sky the same way
            // as peers do.
            foreach (Player pl in Player.GetAllPlayers())
            {
                ZDO pz = NetFlag.Zdo(pl, false);
                // The float end time widens to a double for the comparison with now.
                double until = pz != null ? pz.GetFloat(EndKey, 0f) : 0f;
                float r = pz != null ? pz.GetFloat(RadiusKey, Radius) : Radius;
                // A dead caster, or one in an interior, holds no sky for anyone, even before the
                // end time.
                bool on = until > now && !pl.IsDead() && !pl.InInterior();

                // Every active clear sky near the local player gets its demister; the
                // local sky turns calm only inside a caster's radius.
                bool near = me != null
                    && Vector3.Distance(me.transform.position, pl.transform.position) <= 120f;
                // Mist called with false destroys any demister for pl, so a caster who ends his
                // sky or moves past 120 m loses his.
                Mist(pl, on && near, r);

                // Example: a caster radius of 25 with the local player 20 m away sets cost; at 30
                // m it does not.
                if (on && me != null && Vector3.Distance(me.transform.position, pl.transform.position) <= r)
                {
                    cost = true;
                }
            }

            // Env goes back to null, and so to the game's own weather, as soon as no active sky
            // covers the local player or there is no local player.
            Env = cost && me != null ? Calm(Heightmap.FindBiome(me.transform.position)) : null;
        }

        // "Calm" is the biome's environment with the least bad weather: rain, snow,
        // cold, clouds, fog, wind - and if that still reads as bad by name, the
        // game's own Clear.
        private static string Calm(Heightmap.Biome b)
        {
            // One ranking per biome, kept until Reset clears _calmOf.
            if (_calmOf.TryGetValue(b, out string have))
            {
                return have;
            }

            // The default pick if EnvMan is missing or the biome has no matching environment
            // entry.
            string best = "Clear";
            EnvMan em = EnvMan.instance;
            float bad = float.MaxValue;
            if (em != null && em.m_biomes != null)
            {
                foreach (BiomeEnvSetup bes in em.m_biomes)
                {
                    if (bes == null || bes.m_biome != b || bes.m_environments == null)
                    {
                        continue;
                    }

                    foreach (EnvEntry ee in bes.m_environments)
                    {
                        EnvSetup es = null;
                        // Looks up the environment definition by name; entries with no match are
                        // skipped.
                        foreach (EnvSetup cand in em.m_environments)
                        {
                            if (cand != null && cand.m_name == ee.m_environment)
                            {
                                es = cand;
                                break;
                            }
                        }

                        if (es == null)
                        {
                            continue;
                        }

                        // Wet and cold weigh the most.
                        float score = (es.m_isWet ? 100f : 0f)
                            + (es.m_isFreezing ? 50f : 0f)
                            + (es.m_isFreezingAtNight ? 20f : 0f)
                            + (es.m_isCold ? 10f : 0f)
                            + (es.m_isColdAtNight ? 4f : 0f)
                            + es.m_rainCloudAlpha * 5f
                            + es.m_fogDensityDay * 50f
                            + es.m_windMax * 2f
                            + ByName(es.m_name);
                        // Lower wins and ties keep the first listed. Example: a wet, cold setup
                        // with rain clouds 1 and wind 0.5 scores 100+10+5+1 = 116 plus its name
                        // term, while a dry one with wind 0.2 named Clear scores 0.4 - 30.
                        if (score < bad)
                        {
                            bad = score;
                            best = es.m_name;
                        }
                    }
                }
            }

            // A pick that still sounds like bad weather falls back to the game's Clear.
            if (ByName(best) > 0f && em != null)
            {
                // Clear replaces the pick only if EnvMan defines an environment of that name;
                // otherwise the bad-sounding pick stays.
                foreach (EnvSetup cand in em.m_environments)
                {
                    if (cand != null && cand.m_name == "Clear")
                    {
                        best = "Clear";
                        break;
                    }
                }
            }

            // Cached even when EnvMan was missing, so a Clear chosen then stays until Reset.
            _calmOf[b] = best;
            return best;
        }

        /// <summary>
        /// Name term of the score: -30 for any name containing clear, checked first so it beats a
        /// bad word in the same name; +25 for a weather word; else 0. Matching ignores case.
        /// </summary>
        private static float ByName(string n)
        {
            n = (n ?? "").ToLowerInvariant();
            if (n.Contains("clear"))
            {
                return -30f;
            }

            return n.Contains("mist") || n.Contains("fog") || n.Contains("storm")
                || n.Contains("rain") || n.Contains("snow") || n.Contains("thunder")
                || n.Contains("ash")
                    ? 25f
                    : 0f;
        }

        // A bare copy of the wisp's demister: everything but the Demister itself is
        // stripped, so no light, sound or particles of ours show.
        private static void Mist(Player pl, bool on, float r)
        {
            // A missing entry leaves go null, which leads to building one below.
            _demisters.TryGetValue(pl, out GameObject go);
            // Turning the demister off destroys and forgets the object; nothing happens if there
            // is none.
            if (!on)
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                    _demisters.Remove(pl);
                }

                return;
            }

            if (go == null)
            {
                // Without a donor wisp holding a Demister nothing is built, and the next call
                // tries again.
                GameObject donor = RavenLight.Wisp();
                Demister tmpl = donor != null ? donor.GetComponentInChildren<Demister>(true) : null;
                if (tmpl == null)
                {
                    return;
                }

                go = new GameObject("RavenWatch_ClearSky");
                // The holder stays inactive while the copy is stripped, so the copied components
                // don't wake before they are removed.
                go.SetActive(false);
                GameObject em = UnityEngine.Object.Instantiate(tmpl.gameObject, go.transform, false);
                em.transform.localPosition = Vector3.zero;

                // DestroyImmediate is used because the holder is reactivated in this same call; a
                // deferred Destroy would let the stripped parts wake up.
                foreach (MonoBehaviour mb in em.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb != null && !(mb is Demister))
                    {
                        UnityEngine.Object.DestroyImmediate(mb);
                    }
                }

                foreach (ParticleSystem ps in em.GetComponentsInChildren<ParticleSystem>(true))
                {
                    UnityEngine.Object.DestroyImmediate(ps);
                }

                foreach (Renderer rr in em.GetComponentsInChildren<Renderer>(true))
                {
                    UnityEngine.Object.DestroyImmediate(rr);
                }

                foreach (Light li in em.GetComponentsInChildren<Light>(true))
                {
                    UnityEngine.Object.DestroyImmediate(li);
                }

                foreach (AudioSource au in em.GetComponentsInChildren<AudioSource>(true))
                {
                    UnityEngine.Object.DestroyImmediate(au);
                }

                foreach (Collider cc in em.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(cc);
                }

                foreach (Rigidbody rb in em.GetComponentsInChildren<Rigidbody>(true))
                {
                    UnityEngine.Object.DestroyImmediate(rb);
                }

                go.SetActive(true);
                // Stored only once complete, so a build that returns early leaves no entry.
                _demisters[pl] = go;
            }

            // Two metres above the player's head.
            go.transform.position = pl.transform.position + Vector3.up * 2f;
            // The copy's force fields get the caster's radius, written only when it differs by
            // more than 0.1 m.
            foreach (ParticleSystemForceField f in go.GetComponentsInChildren<ParticleSystemForceField>(true))
            {
                if (Mathf.Abs(f.endRange - r) > 0.1f)
                {
                    f.endRange = r;
                }
            }
        }

        // Room above a player with an active clear sky: how far up the sky opens.
        // 0 when none is active or indoors; cached for half a second.
        internal static float Room(Player pl)
        {
            // Measures the open sky from the player's feet. The origin is 2 m up, so a roof hit 5
            // m above the origin gives 7, and no hit gives SkyCheck + 2, which is 20 with the base
            // 18.
            if (pl == null)
            {
                return 0f;
            }

            // The Vector2 packs the time of the reading in x and the room in y.
            if (RoomOf.TryGetValue(pl, out Vector2 c) && Time.time - c.x < 0.5f)
            {
                return c.y;
            }

            float v = 0f;
            ZDO z = NetFlag.Zdo(pl, false);
            if (z != null && z.GetFloat(EndKey, 0f) > WorldTime.Now
                && !pl.InInterior())
            {
                if (_skyMask == 0)
                {
                    _skyMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small", "vehicle");
                }

                Vector3 o = pl.transform.position + Vector3.up * 2f;
                bool hit = Physics.SphereCast(o, 0.6f, Vector3.up, out RaycastHit rh, SkyCheck, _skyMask, QueryTriggerInteraction.Ignore);
                v = hit ? rh.distance + 2f : SkyCheck + 2f;
            }

            // The whole cache is dropped past 32 players, so entries for departed players can't
            // pile up.
            if (RoomOf.Count > 32)
            {
                RoomOf.Clear();
            }

            RoomOf[pl] = new Vector2(Time.time, v);
            return v;
        }

        private static readonly Dictionary<Player, Vector2> RoomOf =
            new Dictionary<Player, Vector2>();

        /// <summary>
        /// Start's lines for the two birds, passed through Lang.Keys; the end and early sets below
        /// follow the same pairing.
        /// </summary>
        private static readonly string[] _hugin = Lang.Keys(new string[]
        {
            "Тримайся під нами. Небо сьогодні наше.",
            "Хмари, геть. Наказ Одіна... ну, майже.",
        });

        private static readonly string[] _munin = Lang.Keys(new string[]
        {
            "Ану розступились, хмари вонючі!",
            "Зараз я цим хмарам пір'я повищипую.",
        });

        private static readonly string[] _huginEnd = Lang.Keys(new string[]
        {
            "Все. Небо знову саме по собі.",
            "Хмари вертаються. Я попереджав, що не назавжди.",
        });

        private static readonly string[] _muninEnd = Lang.Keys(new string[]
        {
            "Все, далі мокни сам.",
            "Крила затерпли. Хай ллє.",
        });

        private static readonly string[] _huginEarly = Lang.Keys(new string[]
        {
            "Як скажеш. Хмари, можна.",
        });

        private static readonly string[] _muninEarly = Lang.Keys(new string[]
        {
            "Що, дощику захотілось? Тримай.",
        });
    }

    // The game's own override wins; otherwise the calm sky where one is held.
    [HarmonyPatch(typeof(EnvMan), "GetEnvironmentOverride")]
    internal static class ClearSkyEnvPatch
    {
        /// <summary>
        /// A non-empty override from the game is kept. Only when it is empty does the calm
        /// environment from Tick apply, and a null Env leaves the result untouched.
        /// </summary>
        private static void Postfix(ref string __result)
        {
            if (string.IsNullOrEmpty(__result) && ClearSky.Env != null)
            {
                __result = ClearSky.Env;
            }
        }
    }
}
