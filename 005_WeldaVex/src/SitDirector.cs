/*
 * Drives each bird's sit performances: gameplay events go into a short shared list, each bird's
 * director turns them or idle timers into a chosen template, and the deciding peer packs the
 * result into one long on the bird's ZDO for other peers to replay. Each Tick either runs Decide
 * or Follow, then ends an expired run, blends mood weights and doze, and on the deciding peer
 * publishes. An event response is gathered first and started a beat later, and Start can queue a
 * reply on the partner's director through Answer. SitEvents.Recent is shared by every director,
 * and each bird marks the events it took in their Taken bits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace WeldaVex
{
    internal static class SitEvents
    {
        /// <summary>
        /// Id grows by one per added event, At is Time.time when raised, and Taken holds bit 1 or
        /// bit 2 for each bird that responded (bit 2 when BirdMunin is true).
        /// </summary>
        internal sealed class E
        {
            public int Id;
            public SitEv Kind;
            public float At;
            public int Taken;
            public bool Forced;
        }

        /// <summary>
        /// Pruned only inside Raise, so stale entries can linger; Decide skips ids it has seen and
        /// events older than 1 s.
        /// </summary>
        internal static readonly List<E> Recent = new List<E>();
        private static int _next = 1;
        internal static float Keep = 3f;       // seconds an event stays speakable

        internal static void Raise(SitEv kind, bool forced = false)
        {
            // Walks backwards so RemoveAt does not shift an unvisited entry past the index.
            for (int i = Recent.Count - 1; i >= 0; i--)
                if (Time.time - Recent[i].At > Keep) Recent.RemoveAt(i);
            // a burst of the same kind counts as one event — unless forced
            if (!forced && Recent.Count > 0 && Recent[Recent.Count - 1].Kind == kind
                && Time.time - Recent[Recent.Count - 1].At < 0.2f) return;
            // Example: a Work raised at 10.00 s and again at 10.15 s keeps one entry, but a third
            // at 10.25 s is added, since only the newest entry is compared.
            Recent.Add(new E { Id = _next++, Kind = kind, At = Time.time, Forced = forced });
        }

        /// <summary>
        /// Diary types not listed here raise nothing; Hurt and Boss are never raised from here.
        /// </summary>
        internal static void FromDiary(Ev type)
        {
            switch (type)
            {
                case Ev.Kill: Raise(SitEv.Kill); break;
                case Ev.Chop: case Ev.Mine: case Ev.Build: case Ev.Craft:
                case Ev.Cook: case Ev.Fish: Raise(SitEv.Work); break;
                case Ev.Eat: Raise(SitEv.Eat); break;
                case Ev.Pick: case Ev.Loot: Raise(SitEv.Pick); break;
                case Ev.Pet: Raise(SitEv.Pet); break;
                case Ev.Fall: Raise(SitEv.Fall); break;
            }
        }

        /// <summary>
        /// Maps an event to a sit index 1–8 used for chances, cooldowns and template lookup; Pet
        /// and any unlisted kind land on 8, while 0 and 9 are left for quiet and paired doings.
        /// </summary>
        internal static int SitOf(SitEv e) { switch (e) { case SitEv.Hurt: return 1; case SitEv.Fall: return 2; case SitEv.Boss: return 3; case SitEv.Kill: return 4; case SitEv.Work: return 5; case SitEv.Eat: return 6; case SitEv.Pick: return 7; default: return 8; } }
    }

    /// <summary>The packet every peer reads, one long on the bird's ZDO:
    /// template | seed | start | mood | sit | look. Start rides along as a 22-bit
    /// counter of 100 ms ticks, so a peer that arrives mid-piece knows how long it has run.</summary>
    internal static class SitNet
    {
        /// <summary>
        /// Q maps x clamped to [-1, 1] onto 1..2*half+1, and U inverts it. Example: yaw 30 gives
        /// 30/75 = 0.4, round(12.4) = 12, plus 32 is 44; unpacking gives 12/31*75 ≈ 29.0.
        /// </summary>
        internal static readonly int KeyH = "RavenWatch_SitH".GetStableHashCode();
        internal static readonly int KeyM = "RavenWatch_SitM".GetStableHashCode();
        internal const float LookYaw = 75f, LookPitch = 35f;
        private const long Mask22 = (1L << 22) - 1;
        private static long Q(float x, int half) { return Mathf.RoundToInt(Mathf.Clamp(x, -1f, 1f) * half) + half + 1; }
        private static float U(long q, int half) { return ((q - half - 1) / (float)half); }

        /// <summary>Shared peer time in seconds: ZNet.GetTimeSeconds hands
        /// every peer the same number.</summary>
        internal static double Seconds { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; } }
        /// <summary>
        /// Tenths of a shared second, cut to 22 bits, so the counter wraps after 4,194,304 ticks.
        /// </summary>
        internal static long Now { get { return (long)(Seconds * 10.0) & Mask22; } }
        /// <summary>
        /// Masking the difference survives the wrap: start 4194300 and now 5 give 9 ticks, 0.9 s.
        /// </summary>
        internal static float Age(long start) { return ((Now - start) & Mask22) / 10f; }

        /// <summary>
        /// Bits 0–14 template, 15–22 seed, 23–44 start, 45–46 mood, 47–50 sit, 51 look flag, 52–57
        /// yaw, 58–62 pitch; bit 63 stays clear, so a packed value is never negative and never
        /// long.MinValue.
        /// </summary>
        internal static long Pack(int tpl, int seed, long start, int mood, int sit, bool look, float yaw, float pitch)
        {
            return (tpl & 0x7FFFL)
                 | ((seed & 0xFFL) << 15)
                 | ((start & Mask22) << 23)
                 | ((long)(mood & 0x3) << 45)
                 | ((long)(sit & 0xF) << 47)          // the sit they played it from
                 | ((long)(look ? 1 : 0) << 51)
                 | (Q(yaw / LookYaw, 31) << 52)
                 | (Q(pitch / LookPitch, 15) << 58);
        }

        internal static int Tpl(long v) { return (int)(v & 0x7FFFL); }
        internal static int Seed(long v) { return (int)((v >> 15) & 0xFFL); }
        internal static long Start(long v) { return (v >> 23) & Mask22; }
        internal static int Mood(long v) { return (int)((v >> 45) & 0x3L); }
        internal static int Sit(long v) { return (int)((v >> 47) & 0xFL); }
        internal static bool Look(long v) { return ((v >> 51) & 1L) != 0; }
        internal static float Yaw(long v) { return U((long)((v >> 52) & 0x3F), 31) * LookYaw; }
        internal static float Pitch(long v) { return U((long)((v >> 58) & 0x1F), 15) * LookPitch; }
    }

    internal sealed class SitDirector
    {
        // ---- templates -------------------------------------------------------
        internal static float DoingEveryHugin = 20f, DoingEveryMunin = 7f;
        /// <summary>
        /// Indexed by sit; Decide reads these only for event sits, so entries 0 and 9 are not read
        /// there.
        /// </summary>
        internal static readonly float[] HuginChance = { 1f, 1f, 0.8f, 1f, 0.45f, 0.35f, 0.3f, 0.3f, 0.9f, 1f };
        internal static readonly float[] MuninChance = { 1f, 1f, 0.8f, 1f, 0.75f, 0.5f, 0.7f, 0.5f, 0.9f, 1f };
        /// <summary>
        /// Minimum seconds between two event responses from the same sit.
        /// </summary>
        internal static readonly float[] Cooldown = { 0f, 1.5f, 3f, 6f, 8f, 15f, 25f, 10f, 8f, 0f };

        /// <summary>Chance a quiet (non-event) doing goes to both birds together.</summary>
        internal static float PairShare = 0.3f;
        /// <summary>Seconds a work event keeps the bird curious.</summary>
        internal static float WorkCuriousSeconds = 25f;

        // ---- state ------------------------------------------------------------
        /// <summary>How long the drowsy mood holds before the bird starts to doze.</summary>
        internal static float DozeAfter = 12f;
        /// <summary>
        /// Seconds for Doze to climb from 0 to 1, and to fall back.
        /// </summary>
        internal static float DozeIn = 5f, DozeOut = 0.6f;
        internal static float DozeHead = 22f, DozeHunch = 5f;

        /// <summary>
        /// A running template at or above this priority keeps a drowsy bird from drooping toward
        /// doze.
        /// </summary>
        internal const int WakePrio = 4;

        internal SitRun Run;                // the running performance, or null
        private float _actAt;               // when it started (local)
        private float _shownAt;
        internal int Mood;
        internal bool LookOn;
        internal float LookYaw, LookPitch;
        /// <summary>
        /// _drowsySince is -1 while the droop condition is off.
        /// </summary>
        internal float Doze; private float _drowsySince = -1f;
        /// <summary>
        /// Blended mood weights, one per mood index, moving toward 1 for the current Mood; index 3
        /// is drowsy.
        /// </summary>
        internal readonly float[] MoodW = { 1, 0, 0, 0 };

        /// <summary>
        /// Ids only grow, so one number marks every event this bird has already weighed.
        /// </summary>
        private int _seen;                  // newest event id already heard
        private float _doingNext = -1f;
        private float _curiousUntil = -1f;
        /// <summary>
        /// Starts at -100 so no cooldown blocks the first responses.
        /// </summary>
        private readonly float[] _sitLast = new float[10];
        private readonly Dictionary<SitTemplate, float> _played = new Dictionary<SitTemplate, float>();

        /// <summary>
        /// Kept after the run ends; Publish sends template 0 when nothing is Playing.
        /// </summary>
        private int _pubTpl, _pubSeed, _pubSit;
        private long _pubStart;
        /// <summary>
        /// long.MinValue can never be packed, so the first Publish and Follow always act.
        /// </summary>
        private long _written = long.MinValue;
        private long _read = long.MinValue;

        private Norov.Character _char;
        private bool _munin;
        private bool _answering;
        private string _charId = "";
        private string _quirkId = "";
        private float _shows = 1f;
        private float _whoAt = -1f;

        internal SitDirector()
        {
            for (int i = 0; i < _sitLast.Length; i++) _sitLast[i] = -100f;
        }
        private float _moodAt;
        private SitTemplate _pendingT;      // an event gathered, performed a beat later
        private int _pendingSit;
        private float _pendingAt;
        internal bool ShakeWanted;

        internal string Wanted; internal float WantedAt, WantedUntil;
        internal void Want(string template, float after, float wait) { Wanted = template; WantedAt = Time.time + after; WantedUntil = WantedAt + wait; }

        /// <summary>
        /// When 0 or more, the run is frozen at that fraction of its length at full weight, does
        /// not expire, and Decide stops after reading mood.
        /// </summary>
        internal float HoldU = -1;
        internal int ForceMood = -1;

        /// <summary>
        /// Example: fully drowsy and fully dozing gives 1 - 0.4 - 0.45 = 0.15.
        /// </summary>
        internal float RateMul => 1f + 0.1f * MoodW[1] - 0.4f * MoodW[3] - 0.45f * Doze;
        internal float MoodHeadPitch => -6f * MoodW[1] + 14f * MoodW[3] + DozeHead * Doze;
        internal float MoodHunch => -4f * MoodW[1] + 2f * MoodW[2] + 7f * MoodW[3] + DozeHunch * Doze;
        internal float GlanceMul { get { return Mathf.Max(0.3f, 1f - 0.5f * MoodW[1] - 0.4f * MoodW[2] + 1.5f * MoodW[3]); } }

        internal string Describe()
        {
            // Mood name, doze percent once above 1%, and the playing template's name.
            return "настрій " + SitTemplates.MoodNames[Mathf.Clamp(Mood, 0, 3)].ToLowerInvariant()
                 + (Doze > 0.01f ? ", спить " + Mathf.RoundToInt(Doze * 100) + "%" : "")
                 + (Playing ? ", «" + Run.T.Name + "»" : "");
        }

        /// <summary>
        /// Uses the first sit the template allows and skips chance, cooldown and rest checks; the
        /// partner may still answer.
        /// </summary>
        internal void PlayNow(ISitBird b, SitTemplate t)
        {
            int sit = 0;
            for (int i = 0; i < 10; i++) if (t.Sits[i]) { sit = i; break; }
            Start(b, t, sit, Random.Range(0, 256), true);
        }

        /// <summary>
        /// A run can exist with zero weight, and then it does not count as playing.
        /// </summary>
        internal bool Playing { get { return Run != null && ActW > 0; } }

        /// <summary>
        /// Seconds into the run, measured from the backdated _actAt; when held, HoldU times the run
        /// length.
        /// </summary>
        internal float ActT => Run != null ? (HoldU >= 0 ? HoldU * Run.Seconds : Time.time - _actAt) : 0;
        internal float ActW => Run != null ? (HoldU >= 0 ? 1 : Run.Weight(ActT, Time.time - _shownAt)) : 0;

        // ---- one think per tick — per bird, mirrored on every peer -----------
        internal void Tick(ISitBird b)
        {
            if (b.BirdDecides) Decide(b);
            else Follow(b);

            // Held runs are never dropped here.
            if (Run != null && HoldU < 0 && ActT >= Run.Seconds) Run = null;

            for (int i = 0; i < MoodW.Length; i++)
                MoodW[i] = Mathf.MoveTowards(MoodW[i], i == Mood ? 1f : 0f, Time.deltaTime);
            // Drooping needs drowsy mood and either no performance or a low-priority sit-0
            // template that allows the drowsy mood.
            bool droops = Mood == 3 && (!Playing || Run.T.Prio < WakePrio && Run.Sit == 0 && Run.T.Moods[3]);
            if (droops) { if (_drowsySince < 0) _drowsySince = Time.time; } else _drowsySince = -1f;
            float drowsyHeld = droops && Time.time - _drowsySince >= DozeAfter ? 1 : 0;
            // Example: after 12 s of drooping, Doze rises over 5 s; it falls in 0.6 s once
            // drooping stops.
            Doze = Mathf.MoveTowards(Doze, drowsyHeld, Time.deltaTime / (drowsyHeld > Doze ? DozeIn : DozeOut));
            // Publishing last means the packet carries this tick's mood and run.
            if (b.BirdDecides) Publish(b);
        }

        private void Decide(ISitBird b)
        {
            bool munin = b.BirdMunin;
            Who(b);
            // mood, read at most twice a second
            if (Time.time >= _moodAt)
            {
                // Mood is sampled at most twice a second.
                _moodAt = Time.time + 0.5f;
                b.BirdMood(out var alert, out var drowsy);
                bool night = EnvMan.instance != null && EnvMan.IsNight();
                // Alert wins, then drowsy (or the sleepy quirk at night), then curious while a
                // work event's timer runs, else calm.
                SitMood read = alert ? SitMood.Alert
                    : drowsy || _quirkId == "sleepy" && night ? SitMood.Drowsy
                    : Time.time < _curiousUntil ? SitMood.Curious : SitMood.Calm;
                Mood = (int)(ForceMood >= 0 ? (SitMood)ForceMood : read);
            }

            if (HoldU >= 0) return;

            if (b.BirdHears)
            {
                foreach (var e in SitEvents.Recent)
                {
                    if (e.Id <= _seen) continue;
                    // Advanced before any skip, so each event is weighed once per bird.
                    _seen = e.Id;
                    if (Time.time - e.At > 1f) continue;        // too old to think of saying
                    int sit = SitEvents.SitOf(e.Kind);
                    if (e.Kind == SitEv.Work) _curiousUntil = Time.time + WorkCuriousSeconds;
                    int mine = munin ? 2 : 1, peer = munin ? 1 : 2;
                    bool askFirst = (e.Taken & peer) != 0;     // the other bird already took it
                    if (!e.Forced)
                    {
                        if (Time.time - _sitLast[sit] < Cooldown[sit]) continue;
                        // Example: a Hugin bird reacting to Kill has 0.45, nerves 1.5 clamp to 1.3
                        // giving 0.585, and if the partner already took it, 0.32.
                        float ch = (munin ? MuninChance[sit] : HuginChance[sit]) * Mathf.Clamp(b.BirdNerves, 0.8f, 1.3f)
                            * (askFirst ? 0.55f : 1f) * (_char != null ? Norov.Mul(_char.SitReact, _shows) : 1f);
                        // Hurt and Boss always pass the chance roll, though cooldown still
                        // applies.
                        if (e.Kind == SitEv.Hurt || e.Kind == SitEv.Boss) ch = 1f;
                        if (Random.value > ch) continue;
                    }
                    var ev = e;
                    // Forced events ignore the per-template rest time.
                    var t = SitTemplates.Pick(sit, Mood, munin, x => Mine(x) && (ev.Forced || Rested(x, b)), Random.value,
                        Weight);
                    // Among events this tick only a strictly higher priority replaces the pending
                    // choice. A second responder waits 0.15–0.5 s; a first responds within 0.12 s
                    // (Munin) or 0.2 s.
                    if (t != null && (_pendingT == null || _pendingT.Prio < t.Prio))
                    {
                        _sitLast[sit] = Time.time; e.Taken |= mine;
                        _pendingT = t; _pendingSit = sit;
                        _pendingAt = Time.time + (askFirst
                            ? Random.Range(0.15f, 0.5f) : Random.Range(0f, munin ? 0.12f : 0.2f));
                    }
                }
            }

            // emit the gathered response when its beat has come
            if (_pendingT != null && Time.time >= _pendingAt)
            {
                var gw = _pendingT;
                _pendingT = null;
                // A pending response that yields to an equal or higher running priority, or meets
                // a sleeping bird, is dropped, not requeued.
                bool waits = Playing && Run.T.Prio >= gw.Prio;
                // A queued reply is started with ask off, so the partner is not asked to answer
                // back.
                bool askFirst = _answering;
                _answering = false;
                if (!waits && !b.BirdAsleep) { Start(b, gw, _pendingSit, Random.Range(0, 256), !askFirst); b.BirdDid(Run.Seconds, true); }
            }

            if (Playing) return;    // never two performances stacked

            if (Wanted != null)
            {
                // A wish lapses when its window closes or the bird starts dozing.
                if (Time.time >= WantedUntil || Doze > 0.01f) Wanted = null;   // too late / gone to sleep
            }
            if (Wanted != null && Time.time >= WantedAt && !b.BirdDroopy && b.BirdMayDo())
            {
                var t = SitTemplates.Find(Wanted); Wanted = null;
                // Wished templates start from sit 0 and never invite a partner answer.
                if (t != null && t.For(b.BirdMunin) && ClipOk(t, b))
                {
                    Start(b, t, 0, Random.Range(0, 256), false);
                    b.BirdDid(Run.Seconds, true); return;
                }
            }

            // ---- quiet doings
            float every = munin ? DoingEveryMunin : DoingEveryHugin;
            // Example: Hugin's 20 s with nerves 2 is 10 s, and drowsy makes it 16 s.
            every /= b.BirdNerves;
            if (MoodW[3] > 0.5f) every *= 1.6f;     // drowsy: slower
            if (MoodW[1] > 0.5f) every *= 2f;
            every /= _char != null ? Norov.Mul(_char.SitPace, _shows) : 1f;
            if (_doingNext < 0)
                _doingNext = Time.time + Random.Range(0.3f, 1.2f) * every;
            // A shake request overrides the timer and doze, but not droopiness.
            if (b.BirdDroopy || (Doze > 0.01f && !ShakeWanted) || (!ShakeWanted && Time.time < _doingNext)) return;
            // When the bird may not act, it retries in 2–5 s.
            if (!b.BirdMayDo()) { _doingNext = Time.time + Random.Range(2f, 5f); return; }

            bool shake = ShakeWanted;
            Func<SitTemplate, bool> fits = x => Mine(x) && Rested(x, b) && (!shake || x.Shake) && ClipOk(x, b)
                && (!x.Step || b.BirdSpeed < 1f) && (x.Reach <= 0f || b.BirdOnPerch);
            int doingSit = 0;
            SitTemplate doing = null;
            // A paired doing comes from sit 9 only when the partner is idle, unheld and not
            // drowsy.
            if (!shake && Random.value < PairShare && PartnerFree(b))
            {
                doing = SitTemplates.Pick(9, Mood, munin, fits, Random.value, Weight);
                if (doing != null) doingSit = 9;
            }
            if (doing == null)
                doing = SitTemplates.Pick(0, shake ? 0 : Mood, munin, fits, Random.value, Weight);
            ShakeWanted = false;
            // Rescheduled even if nothing fit, so a failed pick does not retry every tick.
            _doingNext = Time.time + Random.Range(0.5f, 1.5f) * every;
            if (doing == null) return;
            Start(b, doing, doingSit, Random.Range(0, 256), true);
            b.BirdDid(Run.Seconds, false);
        }

        /// <summary>
        /// Refreshes the character, quirk and level-based strength at most once a second.
        /// </summary>
        private void Who(ISitBird b)
        {
            if (Time.time < _whoAt) return;
            _whoAt = Time.time + 1f;
            _munin = b.BirdMunin;
            _char = Norov.OnPlayer(b.BirdOwner, b.BirdMunin);
            _charId = _char != null ? _char.Id : "";
            _quirkId = b.BirdQuirk ?? "";
            _shows = Norov.Shows(b.BirdLevel);
        }

        /// <summary>
        /// Templates with Need are allowed only when a Suits entry equals the non-empty character
        /// id or quirk.
        /// </summary>
        private bool Mine(SitTemplate t)
        {
            if (!t.Need) return true;
            foreach (string s in t.Suits)
                if (s == _charId && _charId.Length > 0 || s == _quirkId && _quirkId.Length > 0) return true;
            return false;
        }

        /// <summary>
        /// Each matching Suits entry multiplies the base weight: a character match by Norov.Mul(2,
        /// _shows), a quirk match by 3.
        /// </summary>
        private float Weight(SitTemplate t)
        {
            float w = t.WeightFor(_munin);
            foreach (string s in t.Suits)
            {
                if (s == _charId && _charId.Length > 0) w *= Norov.Mul(2f, _shows);
                else if (s == _quirkId && _quirkId.Length > 0) w *= 3f;
            }
            return w;
        }

        private static bool PartnerFree(ISitBird b)
        {
            var p = b.BirdPartner;
            return p != null && !p.BirdDir.Playing && p.BirdDir.HoldU < 0f && p.BirdDir.Mood != 3;
        }

        /// <summary>
        /// Ignored when t is null, the director is held, or the pending choice has equal or higher
        /// priority; replies use sit 9.
        /// </summary>
        internal void Answer(SitTemplate t, float delay)
        {
            if (t == null || HoldU >= 0f || _pendingT != null && _pendingT.Prio >= t.Prio) return;
            _pendingT = t;
            _pendingSit = 9;
            _pendingAt = Time.time + delay;
            _answering = true;
        }

        private static bool ClipOk(SitTemplate t, ISitBird b)
        {
            // Negative Clip needs no clip; Clip 7 is checked as clip 1.
            if (t.Clip >= 0) return b.BirdHasClip((SitClip)(t.Clip == 7 ? 1 : t.Clip));
            return true;
        }

        private bool Rested(SitTemplate t, ISitBird b)
        {
            float at;
            if (!_played.TryGetValue(t, out at)) return true;
            // Example: Rest 30 on a Munin bird with nerves 1 needs 18 s; on the other bird, 39 s.
            return Time.time - at >= t.Rest * (b.BirdMunin ? 0.6f : 1.3f) / b.BirdNerves;
        }

        private void Start(ISitBird b, SitTemplate t, int sit, int seed, bool ask = true)
        {
            Begin(b, t, sit, seed, 0f);
            _played[t] = Time.time;
            // Template id is stored plus one so that 0 can mean nothing playing.
            _pubTpl = t.Id + 1;
            _pubSeed = seed;
            _pubSit = sit;
            _pubStart = SitNet.Now;
            // The partner is asked only when ask is set, the template names an answer, and the
            // roll falls within AnswerChance.
            if (!ask || t.Answer.Length == 0 || Random.value > t.AnswerChance) return;
            var partner = b.BirdPartner;
            if (partner != null)
                partner.BirdDir.Answer(SitTemplates.Find(t.Answer), Random.Range(t.AnswerMin, Mathf.Max(t.AnswerMin, t.AnswerMax)));
        }

        private void Publish(ISitBird b)
        {
            long v = SitNet.Pack(Playing ? _pubTpl : 0, _pubSeed, _pubStart, Mood, _pubSit, LookOn, LookYaw, LookPitch);
            // Unchanged packets are not rewritten; with no ZDO, _written stays put and the next
            // tick tries again.
            if (v == _written) return;
            var zdo = b.BirdZdo(true);
            if (zdo == null) return;
            zdo.Set(b.BirdKey, v);
            _written = v;
        }

        private void Follow(ISitBird b)
        {
            var zdo = b.BirdZdo(false);
            if (zdo == null) return;
            long v = zdo.GetLong(b.BirdKey, 0L);
            if (v == _read) return;
            long was = _read;
            _read = v;
            // Mood and look follow every changed packet, even when no new performance starts.
            Mood = SitNet.Mood(v);
            LookOn = SitNet.Look(v);
            LookYaw = SitNet.Yaw(v);
            LookPitch = SitNet.Pitch(v);
            int tpl = SitNet.Tpl(v);
            // A new template, seed or start means a new performance; look or mood changes alone do
            // not restart it.
            bool fresh = was == long.MinValue || SitNet.Tpl(was) != tpl || SitNet.Seed(was) != SitNet.Seed(v)
                || SitNet.Start(was) != SitNet.Start(v);
            // Template 0 starts nothing; the current run ends by its own length in Tick.
            if (!fresh || tpl == 0) return;
            int sit = Mathf.Clamp(SitNet.Sit(v), 0, 9);
            int seed = SitNet.Seed(v);
            var t = SitTemplates.FindId(tpl - 1);
            // If the id is unknown here, the seed picks a template, so such peers agree with each
            // other.
            if (t == null) t = SitTemplates.Pick(sit, Mood, b.BirdMunin, null, (seed + 0.5f) / 256f);
            if (t == null) return;
            float age = SitNet.Age(SitNet.Start(v));
            var probe = SitRun.Make(t, seed, sit, b.BirdMunin, b);
            // Joins mid-piece at the shared age, unless the piece has already finished.
            if (age < probe.Seconds) Begin(b, t, sit, seed, age);
        }

        private void Begin(ISitBird b, SitTemplate t, int sit, int seed, float age)
        {
            Run = SitRun.Make(t, seed, sit, b.BirdMunin, b);
            // Backdating by age keeps ActT in step with the publishing peer.
            _actAt = Time.time - age;
            // Fade-in is timed locally from this moment, not from the shared start.
            _shownAt = Time.time;
            b.BirdPlay(Run, age);
        }

        /// <summary>
        /// The deciding peer sends these on its next Publish; a following peer's values are
        /// overwritten by the next changed packet.
        /// </summary>
        internal void SetLook(bool on, float yaw, float pitch)
        {
            LookOn = on;
            LookYaw = yaw;
            LookPitch = pitch;
        }
    }
}
