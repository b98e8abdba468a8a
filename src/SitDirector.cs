/*
 * Drives one bird's sitting behaviour. On the machine that decides, Tick runs Decide, which
 * refreshes identity, rain and situational moments, picks a mood, consumes shared SitEvents and
 * starts templates through Start and Begin; Publish then packs the result into the bird's ZDO. On
 * other machines Follow reads that packed value and joins the same run at its age. Wishes (Want),
 * reactions (React, Answer) and idle picks compete through priorities, per-template rest times and
 * per-slot cooldowns. Mood weights and Doze are eased every tick and feed the head pitch, hunch,
 * glance and rate properties.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    sealed class SitDirector
    {
        public const string TuckHead = "Ховає голову";
        public const int WakePrio = 4;

        public SitRun Run;
        float _actAt, _shownAt;

        public int Mood;
        public bool LookOn;
        public float LookYaw, LookPitch;

        /// <summary>
        /// Elapsed seconds of the current run. While HoldU is set, it is the held fraction times
        /// the run length; otherwise it is real time since _actAt, which Begin back-dates by the
        /// joining age.
        /// </summary>
        public float ActT => Run != null ? (HoldU >= 0 ? HoldU * Run.Seconds : Time.time - _actAt) : 0f;
        /// <summary>
        /// Blend weight of the run, taken from Run.Weight given the act time and the time since it
        /// was shown locally. A held run is always fully weighted.
        /// </summary>
        public float ActW => Run != null ? (HoldU >= 0 ? 1f : Run.Weight(ActT, Time.time - _shownAt)) : 0f;
        public bool Playing => Run != null && ActW > 0f;

        public SitDirector()
        {
            // Slot timestamps start at -100 so no per-slot cooldown (the largest is 25 s) can
            // block the first events after load.
            for (int i = 0; i < _sitLast.Length; i++) _sitLast[i] = -100f;
        }
        int _seen;
        float _moodAt;
        SitTemplate _pendingT;
        int _pendingSit;
        float _pendingAt;
        public bool ShakeWanted;
        public string Wanted;
        public float WantedAt, WantedUntil;

        public static float RainSoak = 20f;
        public static float RainFlickMin = 15f, RainFlickMax = 35f;
        public static float RainShakeMin = 45f, RainShakeMax = 100f;
        public static float RainPreen = 0.5f;
        public static float BesideMetres = 0.45f;

        float _rainFor, _rainFlickAt, _rainShakeAt, _rainSoakAt;
        /// <summary>
        /// Accumulates rain exposure and schedules the wet fidgets. It runs only while awake, and
        /// over water it counts even without rain.
        /// </summary>
        void Rain(ISitBird b)
        {
            if (b.BirdAsleep) return;
            bool bird = b.BirdHears && Senses.Swimming;
            // When perched, the sky check is a cached upward raycast; otherwise the outdoor test
            // decides. Snow does not count as rain.
            if ((Quirks.Raining() && !Quirks.Snowing() && (b.BirdOnPerch ? OpenSky(b) : Quirks.Outside())) || bird)
            {
                // First frame of a new exposure: the first flick comes in 3–8 s, the first shake
                // in half the usual range (22.5–50 s) and the first soak pose in 1–3 s.
                if (_rainFor <= 0f)
                {
                    _rainFlickAt = Time.time + Random.Range(3f, 8f);
                    _rainShakeAt = Time.time + Random.Range(RainShakeMin, RainShakeMax) * 0.5f; // перша — на півшляху
                    _rainSoakAt = Time.time + Random.Range(1f, 3f);
                }
                // Exposure counts six times faster over water, so 10 s of swimming counts as 60 s
                // and passes RainSoak (20 s).
                _rainFor += Time.deltaTime * (bird ? 6f : 1f);
                // Nothing is scheduled while a wish is pending or a run is playing. The timers are
                // kept and fire once the bird is free.
                if (Wanted != null || Playing) return;
                // Order gives priority: a head flick first, then a full shake, then the soak pose.
                // The soak pose is suppressed while dozing.
                if (Time.time >= _rainFlickAt) { _rainFlickAt = Time.time + Random.Range(RainFlickMin, RainFlickMax); Want("Струшує головою", 0f, 3f); return; }
                if (Time.time >= _rainShakeAt) { _rainShakeAt = Time.time + Random.Range(RainShakeMin, RainShakeMax); ShakeWanted = true; return; }
                if (Time.time >= _rainSoakAt && Doze <= 0.01f) { _rainSoakAt = Time.time + Random.Range(1.5f, 5f); Want(bird ? "Над водою" : "Мокне", 0f, 2f); }
            }
            else
            {
                // Leaving the rain after at least RainSoak seconds of exposure queues a shake-off,
                // delayed 1.5–4 s and valid for 6 s. With probability RainPreen it also schedules
                // preening 7 s later.
                if (_rainFor >= RainSoak)
                {
                    Want("Обтрушується", Random.Range(1.5f, 4f), 6f);
                    _rainPreenAt = Random.value < RainPreen ? Time.time + 7f : -1f;
                }
                _rainFor = 0f;
                // The preen timer is checked only here, outside the rain, and waits until the bird
                // is idle with no wish.
                if (_rainPreenAt > 0 && Time.time >= _rainPreenAt && !Playing && Wanted == null) { _rainPreenAt = -1f; Want("Чистить пір'я", 0f, 5f); }
            }
        }

        float _skyAt = -1f;
        bool _sky;
        static int _skyMask;
        /// <summary>
        /// Caches the open-sky answer for 3 s. It casts 30 m straight up from 0.4 m above the bird
        /// against the four solid layers and ignores triggers; no hit means open sky.
        /// </summary>
        bool OpenSky(ISitBird b)
        {
            if (Time.time < _skyAt) return _sky;
            _skyAt = Time.time + 3f;
            Component c = b as Component;
            if (c == null) return _sky = false;
            // The mask is built lazily once and shared by all directors.
            if (_skyMask == 0) _skyMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            return _sky = !Physics.Raycast(c.transform.position + Vector3.up * 0.4f, Vector3.up, 30f, _skyMask, QueryTriggerInteraction.Ignore);
        }

        static bool Beside(ISitBird b)
        {
            Component c = b as Component, p = b.BirdPartner as Component;
            // Squared distances avoid a square root: 0.45 m becomes 0.2025.
            return c != null && p != null && (c.transform.position - p.transform.position).sqrMagnitude < BesideMetres * BesideMetres;
        }

        /// <summary>
        /// Queues a named reaction after a delay. Only the deciding, awake bird takes it, and only
        /// if the template exists, fits this bird and has rested.
        /// </summary>
        public void React(ISitBird b, string template, float after)
        {
            if (!b.BirdDecides || b.BirdAsleep) return; // повз сни
            SitTemplate t = SitTemplates.Find(template);
            if (t == null || !t.For(b.BirdMunin) || !Rested(t, b)) return;
            // A pending reaction is replaced only by a strictly higher priority, so equal
            // priorities keep the first one.
            if (_pendingT != null && _pendingT.Prio >= t.Prio) return;
            _pendingT = t; _pendingSit = 0; _pendingAt = Time.time + after;
        }

        /// <summary>
        /// Example: with MoodW[3] at 1 and full Doze, the rate is 1 - 0.4 - 0.45 = 0.15.
        /// </summary>
        public float RateMul => 1f + 0.1f * MoodW[1] - 0.4f * MoodW[3] - 0.45f * Doze;
        public float Doze;
        public float HoldU = -1f;        // t/Секунди своїх кімнат, ковзунком; -1 — сама
        public int ForceMood = -1;
        float _dozeFor;
        float _drowsySince = -1f;
        public static float DozeAfter = 12f, DozeIn = 5f, DozeOut = 0.6f;
        public static float DozeHead = 22f, DozeHunch = 5f;
        /// <summary>
        /// Wishes a droopy bird is still allowed to act on: the wet shakes and the weather or
        /// distress poses.
        /// </summary>
        static bool DroopOk(string t) => WakesWet(t) || t == "Підібрав лапу" || t == "Спекотно" || t == "Тримається" || t == "Тривожиться" || t == "Мокне" || t == "Над водою";
        public float MoodHeadPitch => -6f * MoodW[1] + 14f * MoodW[3] + DozeHead * Doze;
        public float MoodHunch => -4f * MoodW[1] + 2f * MoodW[2] + 7f * MoodW[3] + DozeHunch * Doze;
        public float GlanceMul => Mathf.Max(0.3f, 1f - 0.5f * MoodW[1] - 0.4f * MoodW[2] + 1.5f * MoodW[3]);

        /// <summary>
        /// Restarts the drowsy timer, so Doze needs another DozeAfter seconds to begin. If the bird
        /// is not drowsy, the next Tick clears it again.
        /// </summary>
        public void Wake()
        {
            _drowsySince = Time.time;
        }

        public string Describe()
        {
            return "настрій " + SitTemplates.MoodNames[Mathf.Clamp(Mood, 0, 3)].ToLowerInvariant()
                + (Doze > 0.01f ? ", спить " + Mathf.RoundToInt(Doze * 100f) + "%" : "")
                + (Playing ? ", «" + Run.T.Name + "»" : "");
        }

        /// <summary>
        /// Runs every frame. The decider chooses and publishes, while others mirror the ZDO. Both
        /// then expire finished runs and ease mood and doze.
        /// </summary>
        public void Tick(ISitBird b)
        {
            bool decides = b.BirdDecides;
            if (decides) Decide(b);
            else Follow(b);
            // A held run is never expired, so scrubbing past the end keeps it.
            if (Run != null && HoldU < 0f && ActT >= Run.Seconds) Run = null;
            for (int i = 0; i < MoodW.Length; i++)
                MoodW[i] = Mathf.MoveTowards(MoodW[i], i == Mood ? 1f : 0f, Time.deltaTime);
            // Drowsy means mood 3 while idle, or while playing a sit-0 template below WakePrio
            // that itself allows mood 3.
            bool drowsy = Mood == 3 && (!Playing || (Run.T.Prio < WakePrio && Run.Sit == 0 && Run.T.Moods[3]));
            if (!drowsy) _drowsySince = -1f;
            else if (_drowsySince < 0f) _drowsySince = Time.time;
            // Dozing starts only after DozeAfter (12 s) of continuous drowsiness. It rises over
            // DozeIn (5 s) and drops over DozeOut (0.6 s).
            float target = drowsy && Time.time - _drowsySince >= DozeAfter ? 1f : 0f;
            Doze = Mathf.MoveTowards(Doze, target, Time.deltaTime / (target > Doze ? DozeIn : DozeOut));
            if (decides) Publish(b);
        }

        public readonly float[] MoodW = { 1, 0, 0, 0 };
        float _curiousUntil = -1f;
        static bool WakesWet(string t) => t == "Обтрушується" || t == "Струшує головою" || t == TuckHead;

        float _mLook, _mCold, _mHeat, _mThunder, _mShip, _mSleep, _mAfk, _mHurt;
        int _mDawnDay = -1;
        bool _mMap, _mStore;

        /// <summary>
        /// Turns game situations into reactions or wishes. Map and store openings react on the
        /// opening edge, and thunder reacts even while busy. The rest are checked at most every 0.5
        /// s while idle, in a fixed priority order where the first match returns.
        /// </summary>
        void Moments(ISitBird b)
        {
            if (!b.BirdHears || b.BirdAsleep) return;
            Player p = b.BirdOwner;
            if (p == null || EnvMan.instance == null) return;
            bool mu = b.BirdMunin;
            float t = Time.time;

            // Records when Doze reached full and resets to 0 as soon as it drops, so the head tuck
            // below needs 15 s of unbroken deep sleep.
            _dozeFor = Doze >= 0.99f ? (_dozeFor <= 0f ? t : _dozeFor) : 0f;

            bool mapNow = Minimap.IsOpen(), storeNow = StoreGui.IsVisible();
            // Comparing with the previous frame's state means only the moment of opening can
            // trigger, never holding the map open.
            if (mapNow && !_mMap && Random.value < (mu ? 0.5f : 0.8f))
                React(b, "Дивиться в мапу", Random.Range(0.2f, 0.7f));
            if (storeNow && !_mStore && Random.value < 0.7f)
                React(b, mu ? "Косить оком" : "Розглядає знахідку", Random.Range(0.3f, 0.9f));
            _mMap = mapNow; _mStore = storeNow;

            bool outside = Quirks.Outside();
            if (outside && Quirks.Env().Contains("thunder") && t >= _mThunder) // ЛИШЕ надворі
            {
                _mThunder = t + Random.Range(15f, 45f);
                React(b, "Грім", Random.Range(0f, mu ? 0.1f : 0.25f)); // саме под гуком
            }

            if (Wanted != null || Playing || t < _mLook) return;
            _mLook = t + 0.5f;

            if (_dozeFor > 0f && t - _dozeFor > 15f && t >= _mSleep)
            {
                _mSleep = t + Random.Range(30f, 70f);
                Want(TuckHead, 0f, 3f);
                return;
            }
            if (Studio.On) Why = (Doze > 0.01f) ? "dozing" : "";
            if (Doze > 0.01f) return; // більше не нудять сонного

            int day = EnvMan.instance.GetDay();
            float df = EnvMan.instance.GetDayFraction();
            // Dawn is a day fraction of 0.24–0.32. The day is marked even indoors, so the stretch
            // is not offered later that same dawn.
            if (day != _mDawnDay && df > 0.24f && df < 0.32f)
            {
                _mDawnDay = day;
                if (outside) { Want("Потягується", Random.Range(0f, 15f), 20f); return; }
            }

            bool intense = EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 1f) != null ||
                            Senses.Biome == Heightmap.Biome.AshLands;
            // Cold is ignored whenever heat applies. It also needs no shelter and a breed that is
            // not cold-proof for this seat.
            bool cold = !intense && (EnvMan.IsCold() || EnvMan.IsFreezing()) && !p.InShelter()
                        && !BreedTraits.ColdProof(RavenSeat.On(p, mu));
            if (Studio.On) Why = (cold ? "cold " : "") + (intense ? "heat " : "") + (Senses.Afk ? "idle " : "") + (Senses.OnShip ? "ship " : "") + (Senses.Health01 < 0.3f ? "hurt " : "") + "env=" + Quirks.Env();
            // Priority is cold, heat, ship, hurt, then idle player; each has its own random re-arm
            // interval.
            if (cold && t >= _mCold) { _mCold = t + Random.Range(40f, 90f); Want("Підібрав лапу", 0f, 4f); return; }
            if (intense && t >= _mHeat) { _mHeat = t + Random.Range(30f, 60f); Want("Спекотно", 0f, 4f); return; }
            if (Senses.OnShip && (Quirks.Raining() || EnvMan.instance.GetWindIntensity() > 0.6f) && t >= _mShip) { _mShip = t + Random.Range(20f, 40f); Want("Тримається", 0f, 4f); return; }
            if (Senses.Health01 < 0.3f && !p.IsDead() && t >= _mHurt) { _mHurt = t + Random.Range(12f, 25f); Want("Тривожиться", 0f, 3f); return; }
            // Munin re-arms 0.8× and Hugin 1.2× of 25–60 s, so 20–48 s or 30–72 s.
            if (Senses.Afk && t >= _mAfk) { _mAfk = t + Random.Range(25f, 60f) * (mu ? 0.8f : 1.2f); Want("Досліджує тебе", 0f, 5f); }
        }

        /// <summary>
        /// Holds a single wish that overwrites any earlier one. It becomes eligible at now+after
        /// and expires wait seconds later.
        /// </summary>
        public void Want(string template, float after, float wait)
        {
            Wanted = template; WantedAt = Time.time + after; WantedUntil = WantedAt + wait;
        }

        string _charId = "", _quirkId = "";
        float _shows = 1f;
        Norov.Character _char;
        float _whoAt = -1f;
        /// <summary>
        /// Refreshes cached identity at most once per second: the bird kind, the owner's character,
        /// the quirk and the level-based Shows factor used by Mine and Weight.
        /// </summary>
        void Who(ISitBird b)
        {
            if (Time.time < _whoAt) return;
            _whoAt = Time.time + 1f;
            _munin = b.BirdMunin;
            _char = Norov.OnPlayer(b.BirdOwner, b.BirdMunin);
            _charId = _char != null ? _char.Id : ""; _quirkId = b.BirdQuirk ?? "";
            _shows = Norov.Shows(b.BirdLevel);
        }
        /// <summary>
        /// Templates without Need always fit. Otherwise one of their suits must equal the non-empty
        /// character or quirk id.
        /// </summary>
        bool Mine(SitTemplate t)
        {
            if (!t.Need) return true;
            foreach (string s in t.Suits) if ((s == _charId && _charId.Length > 0) || (s == _quirkId && _quirkId.Length > 0)) return true;
            return false;
        }
        /// <summary>
        /// Starts from the kind-specific weight. A matching character suit multiplies it by
        /// Norov.Mul(2, shows), and a matching quirk by 3, so a base 1 with the quirk becomes 3.
        /// </summary>
        float Weight(SitTemplate t)
        {
            float w = t.WeightFor(_munin);
            foreach (string s in t.Suits)
                if (s == _charId && _charId.Length > 0) w *= Norov.Mul(2f, _shows);
                else if (s == _quirkId && _quirkId.Length > 0) w *= 3f;
            return w;
        }

        /// <summary>
        /// Last trigger time per slot 0–9, compared with Cooldown of the same slot.
        /// </summary>
        readonly float[] _sitLast = new float[10];
        readonly Dictionary<SitTemplate, float> _played = new Dictionary<SitTemplate, float>();
        public static float DoingEveryHugin = 20f, DoingEveryMunin = 7f;
        /// <summary>
        /// Indexed by slot as SitEvents.SitOf returns it (1 hurt … 8 other), with 0 for idle and 9
        /// for pair.
        /// </summary>
        public static readonly float[] HuginChance = { 1, 1, 0.8f, 1, 0.45f, 0.35f, 0.3f, 0.3f, 0.9f, 1 };
        public static readonly float[] MuninChance = { 1, 1, 0.8f, 1, 0.75f, 0.5f, 0.7f, 0.5f, 0.9f, 1 };
        public static readonly float[] Cooldown = { 0, 1.5f, 3, 6, 8, 15, 25, 10, 8, 0 };
        static bool PartnerFree(ISitBird b)
        {
            ISitBird p = b.BirdPartner;
            // A partner is free when present, not playing, not held and not in mood 3.
            return p != null && !p.BirdDir.Playing && p.BirdDir.HoldU < 0 && p.BirdDir.Mood != 3;
        }
        public static float PairShare = 0.3f;
        public static float WorkCuriousSeconds = 25f;

        /// <summary>
        /// The decider's per-frame order is identity, rain, moments, mood, shared events, the due
        /// pending reaction, the due wish and finally an idle pick. Each later stage is skipped
        /// while something plays.
        /// </summary>
        void Decide(ISitBird b)
        {
            bool mu = b.BirdMunin;
            Who(b);
            Rain(b);
            Moments(b);
            if (Time.time >= _moodAt)
            {
                _moodAt = Time.time + 0.5f;
                b.BirdMood(out bool alert, out bool hungry);
                bool night = EnvMan.instance != null && EnvMan.IsNight();
                // Alert wins over drowsy (hungry, or the sleepy quirk at night). Drowsy wins over
                // curious, which lasts WorkCuriousSeconds after a work event, and otherwise the
                // mood is calm.
                SitMood m = alert ? SitMood.Alert
                    : (hungry || (_quirkId == "sleepy" && night) ? SitMood.Drowsy
                    : ((Time.time < _curiousUntil) ? SitMood.Curious : SitMood.Calm));
                Mood = (int)(ForceMood >= 0 ? (SitMood)ForceMood : m);
            }
            // While held by the slider, nothing new is chosen.
            if (HoldU >= 0f) return;

            if (b.BirdHears)
                foreach (var ev in SitEvents.Recent)
                    if (ev.Id > _seen)
                    {
                        // Every new event is marked seen before any check, so an event older than
                        // 1 s or one that fails its roll is never reconsidered.
                        _seen = ev.Id;
                        if (Time.time - ev.At > 1f) continue;
                        int sit = SitEvents.SitOf(ev.Kind);
                        if (ev.Kind == SitEv.Work) _curiousUntil = Time.time + WorkCuriousSeconds; // КОЖЕН раз — не рідко
                        // Taken uses bit 1 for Hugin and bit 2 for Munin, so each bird sees
                        // whether the other already answered.
                        int mine = mu ? 2 : 1, theirs = mu ? 1 : 2;
                        bool alreadyTook = (ev.Taken & theirs) != 0;
                        if (!ev.Forced)
                        {
                            if (Time.time - _sitLast[sit] < Cooldown[sit]) continue;
                            // Example: Hugin on a work event (slot 5) with nerves 1 and the
                            // partner already reacting gives 0.35 × 1 × 0.55 = 0.1925.
                            float ch = (mu ? MuninChance[sit] : HuginChance[sit]) * Mathf.Clamp(b.BirdNerves, 0.8f, 1.3f)
                                       * (alreadyTook ? 0.55f : 1f) * (_char != null ? Norov.Mul(_char.SitReact, _shows) : 1f);
                            // Hurt and boss events always pass the roll, but still respect the
                            // slot cooldown above.
                            if (ev.Kind == SitEv.Hurt || ev.Kind == SitEv.Boss) ch = 1f;
                            if (Random.value > ch) continue;
                        }
                        SitEvents.E shared = ev;
                        SitTemplate tt = SitTemplates.Pick(sit, Mood, mu,
                            x => Mine(x) && (shared.Forced || Rested(x, b)), Random.value, Weight);
                        // A second reactor waits 0.15–0.5 s, so the pair staggers rather than
                        // moving in unison.
                        if (tt != null && (_pendingT == null || _pendingT.Prio < tt.Prio))
                        { _sitLast[sit] = Time.time; ev.Taken |= mine; _pendingT = tt; _pendingSit = sit; _pendingAt = Time.time + (alreadyTook ? Random.Range(0.15f, 0.5f) : Random.Range(0f, mu ? 0.12f : 0.2f)); }
                    }

            if (_pendingT != null && Time.time >= _pendingAt)
            {
                SitTemplate next = _pendingT; _pendingT = null;
                // The pending reaction is dropped, not retried, when the current run has equal or
                // higher priority or the bird is asleep.
                bool busy = Playing && Run.T.Prio >= next.Prio;
                bool answer = _answering; _answering = false;
                // An answer starts with ask off, so an answer never asks the partner back.
                if (!busy && !b.BirdAsleep) { Start(b, next, _pendingSit, Random.Range(0, 256), !answer); b.BirdDid(Run.Seconds, true); }
            }
            if (Playing) return;

            // Wishes expire at WantedUntil. Dozing cancels every wish except the wet shakes and
            // the head tuck.
            if (Wanted != null && (Time.time >= WantedUntil || (Doze > 0.01f && !WakesWet(Wanted))))
                Wanted = null;
            if (Wanted != null && Time.time >= WantedAt && !(b.BirdDroopy && !DroopOk(Wanted)) && b.BirdMayDo())
            {
                SitTemplate w = SitTemplates.Find(Wanted); Wanted = null;
                if (w != null && w.For(mu) && ClipOk(w, b)) { Start(b, w, 0, Random.Range(0, 256), false); b.BirdDid(Run.Seconds, true); return; }
            }

            // Idle interval. Example: Hugin with nerves 1 and MoodW[1] above 0.5 gives 20 × 2 = 40
            // s, and the next pick comes 20–60 s later.
            float quiet = (mu ? DoingEveryMunin : DoingEveryHugin) / b.BirdNerves
                * (MoodW[3] > 0.5f ? 1.6f : 1f) * (MoodW[1] > 0.5f ? 2f : 1f) / (_char != null ? Norov.Mul(_char.SitPace, _shows) : 1f);
            if (_doingNext < 0) _doingNext = Time.time + Random.Range(0.3f, 1.2f) * quiet;
            // A requested shake skips the idle timer and doze, but not droopiness.
            if (b.BirdDroopy || (Doze > 0.01f && !ShakeWanted) || (!ShakeWanted && Time.time < _doingNext)) return;
            // When the owner refuses, the bird retries in 2–5 s instead of waiting a full
            // interval.
            if (!b.BirdMayDo()) { _doingNext = Time.time + Random.Range(2f, 5f); return; }
            bool shake = ShakeWanted;

            // Idle filter. Shake picks need the Shake flag, step templates need speed under 1,
            // reaching templates need a perch with the partner beside or able to meet, and
            // scratching is barred on a perch.
            bool Ok(SitTemplate x)
                => Mine(x) && Rested(x, b) && (!shake || x.Shake) && ClipOk(x, b) && (!x.Step || b.BirdSpeed < 1f)
                   && (x.Reach <= 0f || (b.BirdOnPerch && (Beside(b) || PerchLife.CanMeet(b)))) && !(x.Scratch && b.BirdOnPerch);

            int slot = 0;
            // With chance PairShare and a free partner, the pair slot 9 is tried first. Shake
            // picks always use slot 0 with mood 0.
            SitTemplate t = !shake && Random.value < PairShare && PartnerFree(b) ? SitTemplates.Pick(9, Mood, mu, Ok, Random.value, Weight) : null;
            if (t != null) slot = 9;
            else t = SitTemplates.Pick(0, shake ? 0 : Mood, mu, Ok, Random.value, Weight);
            // The shake request is consumed even if no template fits.
            ShakeWanted = false;
            _doingNext = Time.time + Random.Range(0.5f, 1.5f) * quiet;

            if (t == null) return;
            Start(b, t, slot, Random.Range(0, 256));
            b.BirdDid(Run.Seconds, false);
        }

        bool _munin;

        float _doingNext = -1f;
        public string Why = ""; // для студії: чому не обирає
        float _rainPreenAt = -1f;
        bool _answering;
        /// <summary>
        /// Queues the partner's answer in slot 9. It is ignored when null, while held, or when an
        /// equal or higher priority is pending; the answering flag stops a reply chain.
        /// </summary>
        public void Answer(SitTemplate t, float delay)
        {
            if (t == null || HoldU >= 0 || (_pendingT != null && _pendingT.Prio >= t.Prio))
                return;
            _pendingT = t; _pendingSit = 9; _pendingAt = Time.time + delay; _answering = true;
        }
        /// <summary>
        /// A negative Clip needs no clip. Clip value 7 is checked as clip 1.
        /// </summary>
        static bool ClipOk(SitTemplate t, ISitBird b) => t.Clip < 0 || b.BirdHasClip((SitClip)(t.Clip == 7 ? 1 : t.Clip));
        /// <summary>
        /// A template is rested if it never played or if its Rest scaled by 0.6 for Munin or 1.3
        /// for Hugin, divided by nerves, has passed. Example: Rest 10, Hugin, nerves 1 gives 13 s.
        /// </summary>
        bool Rested(SitTemplate t, ISitBird b)
            => !_played.TryGetValue(t, out float last) || Time.time - last >= t.Rest * (b.BirdMunin ? 0.6f : 1.3f) / b.BirdNerves;

        /// <summary>
        /// Plays immediately in the first slot the template enables, or 0 if none. This skips rest
        /// and priority checks but is published like any start.
        /// </summary>
        public void PlayNow(ISitBird b, SitTemplate t)
        {
            int sit = 0;
            for (int i = 0; i < 10; i++) if (t.Sits[i]) { sit = i; break; }
            Start(b, t, sit, Random.Range(0, 256));
        }

        public bool PlayHere(ISitBird b, string template, int seed)
        {
            SitTemplate t = SitTemplates.Find(template);
            if (t == null || !t.For(b.BirdMunin) || HoldU >= 0) return false;
            // The seed is masked to 8 bits to fit the packed field.
            Begin(b, t, 0, seed & 255, 0f);
            _played[t] = Time.time;
            // With template 0 published, followers treat the state as idle and never start this
            // run.
            _pubTpl = 0; // ZDO лишається «поза кімнатою»
            return true;
        }

        int _pubTpl, _pubSeed, _pubSit;
        long _pubStart;

        /// <summary>
        /// Begins the run locally, records it for Rested and stores the publish fields. The
        /// template is stored as Id+1 so that 0 means none. It then may ask the partner for an
        /// answer.
        /// </summary>
        void Start(ISitBird b, SitTemplate t, int sit, int seed, bool ask = true)
        {
            Begin(b, t, sit, seed, 0f);
            _played[t] = Time.time;
            _pubTpl = t.Id + 1; _pubSeed = seed; _pubSit = sit; _pubStart = SitNet.Now;
            if (!ask || t.Answer.Length == 0 || Random.value > t.AnswerChance) return;
            ISitBird p = b.BirdPartner; // напарник може бути відсутній
            // The upper delay is raised to at least AnswerMin so the random range is never
            // inverted.
            if (p != null) p.BirdDir.Answer(SitTemplates.Find(t.Answer), Random.Range(t.AnswerMin, Mathf.Max(t.AnswerMin, t.AnswerMax)));
        }

        void Publish(ISitBird b)
        {
            // Template 0 is packed once the run ends, so followers see idle without a separate
            // signal.
            long v = SitNet.Pack(Playing ? _pubTpl : 0, _pubSeed, _pubStart, Mood, _pubSit, LookOn, LookYaw, LookPitch);
            // Writes only on change, so a steady state costs no ZDO writes. Because _written
            // updates only after a successful write, a missing ZDO is retried next tick.
            if (v == _written) return;
            ZDO z = b.BirdZdo(true);
            if (z == null) return;
            z.Set(b.BirdKey, v);
            _written = v;
        }

        long _written = long.MinValue, _read = long.MinValue;
        /// <summary>
        /// Mirrors the decider. Mood and look are always copied, but a run starts only when the
        /// template, seed or start time changed.
        /// </summary>
        void Follow(ISitBird b)
        {
            ZDO z = b.BirdZdo(false); // не володіємо
            if (z == null) return;
            long v = z.GetLong(b.BirdKey, 0);
            if (v == _read) return;
            long prev = _read;
            _read = v;
            Mood = SitNet.Mood(v);
            LookOn = SitNet.Look(v); LookYaw = SitNet.Yaw(v); LookPitch = SitNet.Pitch(v);
            int tpl = SitNet.Tpl(v);
            bool fresh = prev == long.MinValue || SitNet.Tpl(prev) != tpl || SitNet.Seed(prev) != SitNet.Seed(v) || SitNet.Start(prev) != SitNet.Start(v);
            if (!fresh || tpl == 0) return;

            // The 4-bit field can hold up to 15, so it is clamped to the ten slots.
            int sit = Mathf.Clamp(SitNet.Sit(v), 0, 9);
            int seed = SitNet.Seed(v);
            // If the id is unknown here, the seed is turned into a roll in (0,1) for a
            // deterministic pick by slot and mood.
            SitTemplate t = SitTemplates.FindId(tpl - 1) ?? SitTemplates.Pick(sit, Mood, b.BirdMunin, null, (seed + 0.5f) / 256f);
            if (t == null) return;
            float age = SitNet.Age(SitNet.Start(v));
            SitRun r = SitRun.Make(t, seed, sit, b.BirdMunin, b);
            // A run that is already over by its age is skipped rather than shown from its end.
            if (age < r.Seconds) Begin(b, t, sit, seed, age); // приєднується до вже початої кімнати
        }

        /// <summary>
        /// Starts the run locally. _actAt is back-dated by age so ActT resumes mid-run, while
        /// _shownAt is now so the blend-in counts from local display.
        /// </summary>
        void Begin(ISitBird b, SitTemplate t, int sit, int seed, float age)
        {
            Run = SitRun.Make(t, seed, sit, b.BirdMunin, b);
            _actAt = Time.time - age;
            _shownAt = Time.time;
            b.BirdPlay(Run, age);
        }

        /// <summary>
        /// The new look values reach followers on the decider's next Publish.
        /// </summary>
        public void SetLook(bool on, float yaw, float pitch)
        {
            LookOn = on; LookYaw = yaw; LookPitch = pitch;
        }
    }
}
