using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// How a resident's day weighs: tiredness, mood drift, payday.
    ///
    /// Tiredness climbs while someone works, faster for the heavy jobs, and empties while
    /// they sleep or sit. A worn-out one picks a chair by the fire to rest. Mood aims at a number
    /// made from what shows: a bed under a roof, food and its variety, a fire, being out in the rain,
    /// pay missed or paid. It drifts there slowly, and a mood near the floor for days on end
    /// ends with them leaving.
    ///
    /// Pay comes every few days. When it is due, in daylight, each one walks to the heart's box
    /// and takes their wage. If the box is short, the unpaid count grows and the mood sinks.
    /// </summary>
    internal sealed class NpcToil : MonoBehaviour
    {
        internal static float LetRestFrom = 40f;                                     // tired enough to be let go for a rest
        internal const float PayDays = 5f;                                           // pay every five days
        internal static readonly int KTired = "RavenWatch_npcTired".GetStableHashCode();
        internal static readonly int KMood = "RavenWatch_npcMood".GetStableHashCode();
        internal static readonly int KLow = "RavenWatch_npcMoodLow".GetStableHashCode();
        internal static readonly int KWhy = "RavenWatch_npcMoodWhy".GetStableHashCode();
        internal static readonly int KPayNext = "RavenWatch_npcPayNext".GetStableHashCode();
        internal static readonly int KUnpaid = "RavenWatch_npcUnpaid".GetStableHashCode();
        internal static readonly int KCraft = "RavenWatch_npcCraft".GetStableHashCode();
        internal static readonly int KMoodParts = "RavenWatch_npcMoodParts".GetStableHashCode();

        // What a mood is made of. The card names each part.
        internal enum Why
        {
            None, NoBed, BedOpen, Hungry, Starving, SameFood, Tired, Wet, Unpaid, NoFire,
            Bed, BedRoof, Fire, Fed, Varied, Paid, Wish, Pining, Woken,
        }

        internal sealed class Share
        {
            public Func<NpcActor, float> By;
            public Why Up, Down;
        }

        internal static readonly List<Share> MoodFrom = new List<Share>();
        internal const float MoodLow = 15f;
        internal const float MoodPoor = 30f;
        internal static float LeaveWarnDays = 1f;

        private const float Tick = 5f;
        private const float KeepEvery = 120f;                                        // saved at most every two minutes
        private const float Newcomer = 0.6f;                                         // new hands do a job at six tenths
        private const float Learn = 0.1f;                                            // each payday earns 10%
        private const float LeaveDays = 3f;                                          // three days near the floor
        private const float PayStep = 0.25f;                                         // a closer look while on the way to pay
        private const float PayReach = 6f;

        private NpcActor _a;
        private bool _read;
        private float _tired, _mood = 60, _target = 60, _low;
        private float _keptTired, _keptMood, _keptLow;
        private float _next, _nextKeep, _nextMood;
        private NpcMind.Plan _rest, _pay;
        private float _paySince;
        private bool _payNow;
        private float _payHand;
        private float _lastTick;
        private string _payWait = "";
        private readonly List<string> _ate = new List<string>();                     // last few meals; one food over and over sours the mood

        private void Awake() => _a = GetComponent<NpcActor>();

        // Heavier work: more food to keep up, faster fatigue, more pay. Other jobs count in between.
        private static float Load(string job)
        {
            switch (job)
            {
                case "lumber": case "miner": case "guard": return 3f;
                case "cleaner": case "servant": return 1.3f;
                case "": return 1f;
                default: return 1.5f;
            }
        }

        // Actually working right now: in a job, not idle, and the job is what they are doing.
        internal static bool Working(NpcActor a)
            => a != null && a.Worker != null && a.Worker.Works && !a.Worker.Idle
            && a.Mind != null && a.Mind.NowLayer == NpcMind.Layer.Job;

        internal static float HungerLoad(NpcActor a) => Working(a) ? Load(a.Worker.JobId) : 1f;
        internal static float WorkLoad(NpcActor a)
            => a != null && a.Worker != null && a.Worker.Works ? Load(a.Worker.JobId) : 1f;

        // How fast they work: mood colours it, and the craft they have learned.
        internal static float Pace(NpcActor a)
        {
            if (a == null) return 1f;
            float m = Mood(a);
            float by = m < 50f ? 0.7f + 0.3f * m / 50f : 1f + 0.2f * (m - 50f) / 50f;
            return by * Craft(a, a.Worker != null ? a.Worker.JobId : "");
        }

        internal static float Tired(NpcActor a) { var z = a != null ? a.Zdo : null; return z == null ? 0f : NpcLocker.Num(z, KTired, 0f); }
        internal static float Mood(NpcActor a) { var z = a != null ? a.Zdo : null; return z == null ? 60f : NpcLocker.Num(z, KMood, 60f); }
        // -1: nobody has asked yet; 0: paid; 1 or more: missed that many paydays.
        internal static int Unpaid(NpcActor a) { var z = a != null ? a.Zdo : null; return z == null ? -1 : NpcLocker.Int(z, KUnpaid, -1); }

        internal static float Craft(NpcActor a, string job)
        {
            if (a == null || string.IsNullOrEmpty(job)) return 1f;
            if (a.Def != null && !a.Def.Generated) return 1f;                        // hands that were not generated work at full pace
            var raw = NpcLocker.Get(a, KCraft);
            if (raw == null) return Newcomer;
            foreach (var part in raw.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && part.Substring(0, eq) == job)
                    return Mathf.Clamp(Errands.F(part.Substring(eq + 1), Newcomer), Newcomer, 1f);
            }
            return Newcomer;
        }

        internal static void Learned(NpcActor a, string job)
        {
            float to = Mathf.Min(1f, Craft(a, job) + Learn);
            var raw = NpcLocker.Get(a, KCraft) ?? "";
            var kept = new StringBuilder();
            foreach (var part in raw.Split(';'))
                if (part.Length > 0 && !part.StartsWith(job + "=", StringComparison.Ordinal)) kept.Append(part).Append(';');
            kept.Append(job).Append('=').Append(to.ToString("0.##", CultureInfo.InvariantCulture));
            NpcLocker.Set(a, KCraft, kept.ToString());
        }

        // Why the mood is where it is: what the card shows under the number.
        internal static string WhyWord(NpcActor a) { var z = a != null ? a.Zdo : null; return WhyWord((Why)(z != null ? NpcLocker.Int(z, KWhy, 0) : 0)); }
        private static string WhyWord(Why w)
        {
            switch (w)
            {
                case Why.NoBed: return Lang.T("нема свого ліжка");
                case Why.BedOpen: return Lang.T("ліжко не під дахом");
                case Why.Hungry: return Lang.T("голодно");
                case Why.Starving: return Lang.T("дуже голодно");
                case Why.SameFood: return Lang.T("все та сама їжа");
                case Why.Tired: return Lang.T("втома");
                case Why.Wet: return Lang.T("мокне під дощем");
                case Why.Unpaid: return Lang.T("не платять");
                case Why.NoFire: return Lang.T("на базі не горить вогонь");
                case Why.Bed: return Lang.T("має своє ліжко");
                case Why.BedRoof: return Lang.T("ліжко під дахом");
                case Why.Fire: return Lang.T("тепло біля вогню");
                case Why.Fed: return Lang.T("ситно");
                case Why.Varied: return Lang.T("їжа різна");
                case Why.Paid: return Lang.T("платять вчасно");
                case Why.Wish: return Lang.T("збулося те, про що мріяв|мріяла");
                case Why.Pining: return Lang.T("довго чекає на те, про що мріє");
                case Why.Woken: return Lang.T("розбудили серед сну");
                default: return "";
            }
        }

        internal static string MoodWord(NpcActor a)
        {
            float m = Mood(a);
            return a.Form(m < MoodLow ? Lang.T("на межі") : m < MoodPoor ? Lang.T("пригнічений|пригнічена")
                : m < 45f ? Lang.T("похмурий|похмура") : m < 70f ? Lang.T("спокійний|спокійна") : Lang.T("веселий|весела"));
        }

        // What their mood is made of on the card, the biggest parts first.
        // Stored as "why=points;…".
        internal static string MoodTip(NpcActor a)
        {
            var parts = new List<KeyValuePair<float, Why>>();
            foreach (var raw in (NpcLocker.Get(a, KMoodParts) ?? "").Split(';'))
            {
                int eq = raw.IndexOf('=');
                if (eq <= 0) continue;
                int w; float v;
                if (int.TryParse(raw.Substring(0, eq), NumberStyles.Integer, CultureInfo.InvariantCulture, out w)
                    && float.TryParse(raw.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    parts.Add(new KeyValuePair<float, Why>(v, (Why)w));
            }
            parts.Sort((x, y) => Mathf.Abs(y.Key).CompareTo(Mathf.Abs(x.Key)));
            var sb = new StringBuilder();
            foreach (var p in parts)
            {
                string why = WhyWord(p.Value);
                if (why.Length > 0)
                    sb.Append(sb.Length > 0 ? "\n" : "").Append(p.Key > 0 ? "+ " : "− ").Append(why);
            }
            return a.Form(sb.ToString());
        }

        internal static string RestWord(NpcActor a, out int tone)
        {
            float f = Tired(a);
            tone = f >= 90f ? 3 : f >= 60f ? 2 : 0;
            return a.Form(f >= 90f ? Lang.T("знесилений|знесилена") : f >= 60f ? Lang.T("втомлений|втомлена") : Lang.T("бадьорий|бадьора"));
        }

        internal static string CraftWord(NpcActor a)
        {
            float f = Craft(a, a.Worker != null ? a.Worker.JobId : "");
            return f >= 0.99f ? Lang.T("майстер|майстриня") : f >= 0.8f ? Lang.T("вправний|вправна") : Lang.T("ще вчиться");
        }

        internal static string CraftTip(NpcActor a)
        {
            float f = Craft(a, a.Worker != null ? a.Worker.JobId : "");
            string now = f >= 0.99f ? Lang.T("Знає цю роботу досконало й робить її на повну швидкість.")
                : f >= 0.8f ? Lang.T("Робить цю роботу майже як майстер, ще трохи навчиться.")
                : Lang.T("Поки робить цю роботу помітно повільніше за майстра.");
            return Lang.T("Наскільки добре знає свою роботу. Новачок працює повільніше й вчиться з кожною отриманою платнею, аж доки стане майстром. Нова робота — вчитися знову.") + "\n" + now;
        }

        // What the heart owes ahead: total wages, whose payday comes first, and the first one the box falls short for.
        internal sealed class PayLook
        {
            public int Sum, Short;
            public int Workers;
            public long NextIn = -1;                                                 // time until the first payday
            public string Next = "";
            public string FirstShort = "";
            public long ShortIn = -1;                                                 // time until the first payday the box can't cover
        }

        internal static PayLook PayAhead(List<NpcActor> who, int coins)
        {
            var look = new PayLook();
            long now = (long)NpcRescue.Now;
            var due = new List<KeyValuePair<long, NpcActor>>();
            foreach (NpcActor a in who)
            {
                if (a == null || a.Zdo == null || a.Worker == null || !a.Worker.Works) continue;
                long at = NpcLocker.Long(a.Zdo, KPayNext, 0L);
                due.Add(new KeyValuePair<long, NpcActor>(at > 0 ? at : now + (long)(DayLength * PayDays), a));
                look.Sum += Wage(a);
                look.Workers++;
            }
            due.Sort((x, y) => x.Key.CompareTo(y.Key));
            int pot = coins;
            foreach (var e in due)
            {
                if (look.NextIn < 0) { look.NextIn = Math.Max(0, e.Key - now); look.Next = e.Value.Name; }
                int w = Wage(e.Value);
                if (pot >= w) pot -= w;
                else
                {
                    look.Short += w - pot;
                    pot = 0;
                    if (look.ShortIn < 0) { look.ShortIn = Math.Max(0, e.Key - now); look.FirstShort = e.Value.Name; }
                }
            }
            return look;
        }

        internal void Ate(string food)
        {
            if (string.IsNullOrEmpty(food)) return;
            _ate.Add(food);
            if (_ate.Count > 5) _ate.RemoveAt(0);
        }

        // How many of the recent meals were this one food.
        internal static int AteOf(NpcActor a, string food)
        {
            var t = a != null && a.Owned ? a.GetComponent<NpcToil>() : null;
            if (t == null || string.IsNullOrEmpty(food)) return 0;
            int n = 0;
            foreach (var f in t._ate) if (string.Equals(f, food, StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }

        private static float DayLength
        {
            get { return EnvMan.instance != null ? Mathf.Max(60f, EnvMan.instance.m_dayLengthSec) : 1800f; }
        }
        private static float Hour { get { return DayLength / 24f; } }

        private void Update()
        {
            if (_a == null || !_a.Owned) { _read = false; return; }
            ZDO z = _a.Zdo;
            if (z == null || Time.time < _next) return;
            // Only the time since the last look counts, and never more than half a minute of it.
            float dt = _read ? Time.time - _lastTick : 0f;
            _lastTick = Time.time;
            _next = Time.time + (_pay != null ? PayStep : Tick);

            if (!_read)
            {
                if (!NpcLocker.Ready(_a)) return;
                _read = true;
                _tired = _keptTired = NpcLocker.Num(z, KTired, 0f);
                _mood = _keptMood = NpcLocker.Num(z, KMood, 60f);
                _low = _keptLow = NpcLocker.Num(z, KLow, 0f);
                _target = _mood;
                return;
            }

            if (!NpcResident.Is(_a) || !_a.Def.Settler || (_a.Vitals != null && _a.Vitals.Down)) return;

            dt = Mathf.Clamp(dt, 0f, MoodPoor);
            Tiredness(dt);
            Moods(dt);
            Payday();

            if (Time.time >= _nextKeep && (Mathf.Abs(_tired - _keptTired) > 2f || Mathf.Abs(_mood - _keptMood) > 2f || Mathf.Abs(_low - _keptLow) > 60f))
                Keep();
        }

        // Saved at most every two minutes, and only once something moved enough to matter.
        private void Keep()
        {
            ZDO z = _a.Zdo;
            _nextKeep = Time.time + KeepEvery;
            _keptTired = _tired; _keptMood = _mood; _keptLow = _low;
            NpcLocker.Put(z, KTired, _tired);
            NpcLocker.Put(z, KMood, _mood);
            NpcLocker.Put(z, KLow, _low);
        }

        private void Tiredness(float dt)
        {
            var mind = _a.Mind;
            bool working = Working(_a);
            if (working)
                _tired = Mathf.Min(100f, _tired + (100f / (12f / Load(_a.Worker.JobId))) * dt / Hour);
            else
            {
                float rest = mind != null && mind.Asleep ? 2f : mind != null && mind.SeatedNow ? (Comfy() ? 1.5f : 3f) : 5f;
                _tired = Mathf.Max(0f, _tired - (100f / rest) * dt / Hour);
            }

            if (mind == null) return;
            // A rest is over once something else took its place, or once they are rested enough.
            if (_rest != null && mind.Of(NpcMind.Layer.Whim) != _rest) _rest = null;
            if (_rest != null && _tired < 15f) { mind.EndWhim("rest"); _rest = null; return; }
            if (_tired >= 100f && SitToRest(true))
                Npcs.Log(_a.Id + ": worn out — sits down to rest");
        }

        // A place by the fire when there is one, else any seat, else right where they are.
        private bool SitToRest(bool says, bool asked = false)
        {
            var mind = _a.Mind;
            if (mind == null || _rest != null || mind.Asleep || !mind.WhimFree("rest")) return false;
            // Unasked, only someone at work (or briefly pulled off it) sits down; when asked, only at leisure and not at bedtime.
            bool meal = mind.NowLayer == NpcMind.Layer.Job
                || (mind.NowLayer == NpcMind.Layer.Whim && mind.Of(NpcMind.Layer.Job) != null);
            if (!meal && (!asked || !mind.AtLeisure || (mind.Of(NpcMind.Layer.Routine) != null && mind.Of(NpcMind.Layer.Routine).Kind == NpcMind.Task.Sleep)))
                return false;
            _rest = NpcPlaces.Best(_a, "fire") ?? NpcPlaces.Best(_a, "seat") ?? NpcPlaces.RestHere(_a);
            _rest.Kind = NpcMind.Task.Sit;
            mind.TakeWhim(_rest, 1200f, "rest", false);
            if (says)
                NpcPhrases.SayOr(_a, "rest", _a.Form(Lang.T("Ух… втомився|втомилась. Посиджу трохи.")), voice: NpcActor.Voice.Unasked);
            return true;
        }

        // Told to rest: a body tired enough sits down, unless something it must do comes first.
        internal static void LetRest(NpcActor a)
        {
            var t = a != null ? a.GetComponent<NpcToil>() : null;
            if (t == null || !t._read || t._tired < LetRestFrom) return;
            if (t.SitToRest(false, true))
                Npcs.Log(a.Id + ": let off to rest (" + Mathf.RoundToInt(t._tired) + ")");
            else
                Npcs.Log(a.Id + ": told to rest, but something it must do comes first");
        }

        // A seat close by, or a warming fire they are near: what "resting comfortably" means.
        private bool Comfy()
        {
            Vector3 at = transform.position;
            if (NpcMind.SeatNear(at, 1.3f)) return true;
            NpcBase b = NpcBase.Covering(at);
            if (b == null) return NpcKit.Nearest<Fireplace>(at, 4f, f => f.IsBurning() && NpcKit.Warms(f)) != null;
            foreach (var c in b.Round(typeof(Fireplace)))
            {
                var f = c as Fireplace;
                if (f != null && Vector3.Distance(f.transform.position, at) < 4f && f.IsBurning() && NpcKit.Warms(f)) return true;
            }
            return false;
        }

        private void Moods(float dt)
        {
            // The target is worked out once a minute; the mood walks to it every time.
            if (Time.time >= _nextMood) { _nextMood = Time.time + 60f; Weigh(); }
            float down = 10f * dt / Hour;                                            // ten points an hour
            _mood = Mathf.MoveTowards(_mood, _target, down);
            if (_mood < MoodLow) _low += dt; else _low = Mathf.Max(0f, _low - dt);

            if (_low > 3f * DayLength && !NpcLevers.IsProtected(_a)) Leave();
        }

        // Whether a point is under a roof.
        internal static bool Roof(Vector3 p)
        {
            float _;
            bool covered;
            Cover.GetCoverForPoint(p, out _, out covered, 0.5f);
            return covered;
        }

        private void Weigh()
        {
            var sb = new StringBuilder();
            float t = 50f;
            Why worst = Why.None;
            float worstV = 0f;
            Action<float, Why> add = delegate(float v, Why w)
            {
                if (v == 0f) return;
                t += v;
                if (v < worstV) { worstV = v; worst = w; }                       // the single thing they would name
                sb.Append((int)w).Append('=').Append(v.ToString("0", CultureInfo.InvariantCulture)).Append(';');
            };
            ZDOID bed = NpcLocker.Ref(_a.Zdo, NpcResident.KBed);
            if (bed.IsNone()) add(-15f, Why.NoBed);
            else
            {
                add(10f, Why.Bed);
                var b = NpcKit.Find(bed);
                if (b != null) { if (Roof(b.transform.position + Vector3.up * 0.5f)) add(5f, Why.BedRoof); else add(-10f, Why.BedOpen); }
            }
            if (NpcPlaces.AnyFire(_a)) add(5f, Why.Fire); else add(-5f, Why.NoFire);
            float full = NpcHunger.Full(_a);
            if (NpcHunger.IsStarving(_a)) add(-25f, Why.Starving);
            else if (NpcHunger.IsHungry(_a)) add(-10f, Why.Hungry);
            else if (full >= 60f) add(10f, Why.Fed);

            if (_ate.Count >= 3) { var seen = new HashSet<string>(_ate); if (seen.Count <= 1) add(-8f, Why.SameFood); else if (seen.Count >= 3) add(seen.Count == 3 ? 5f : 10f, Why.Varied); }

            if (_tired >= 90f) add(-10f, Why.Tired);
            if (EnvMan.instance != null && EnvMan.IsWet() && !Roof(transform.position + Vector3.up * 1.6f)) add(-10f, Why.Wet);
            if (_a.Worker != null && _a.Worker.Works)
            {
                int unpaid = NpcLocker.Int(_a.Zdo, KUnpaid, -1);
                if (unpaid == 0) add(MoodLow, Why.Paid);
                else if (unpaid == 1) add(-15f, Why.Unpaid);
                else if (unpaid >= 2) add(-25f, Why.Unpaid);
            }
            // Other parts of the game add their own shares, each with its own reasons.
            foreach (Share share in MoodFrom)
            {
                float v = share.By(_a);
                add(v, v > 0 ? share.Up : share.Down);
            }

            _target = Mathf.Clamp(t, 0f, 100f);
            if (NpcLocker.Int(_a.Zdo, KWhy, 0) != (int)worst) NpcLocker.Put(_a.Zdo, KWhy, (int)worst);
            NpcLocker.Put(_a.Zdo, KMoodParts, sb.ToString());
        }

        internal static bool Leaving(NpcActor a) => a != null && a.Zdo != null && NpcResident.Is(a) && NpcLocker.Num(a.Zdo, KLow, 0f) > LeaveWarnDays * DayLength;

        // Talked round: the time spent near the floor starts over.
        internal static void Stay(NpcActor a)
        {
            var t = a != null ? a.GetComponent<NpcToil>() : null;
            if (t == null || !t._read) return;
            t._low = 0f;
            t.Keep();
            Npcs.Log(a.Id + ": talked round — stays");
        }

        private void Leave()
        {
            NpcPhrases.SayOr(_a, "leave_unhappy", _a.Form(Lang.T("Досить з мене. Піду до Дому воронів.")), voice: NpcActor.Voice.Event);
            Npcs.Log(_a.Id + ": unhappy too long — leaves the base");
            StoryBus.Raise("npc_left_unhappy", _a.Id, 0, transform.position);
            // They leave with a middling mood, so the next place starts afresh.
            _mood = _target = 50f; _low = 0;
            Keep();
            _a.Act("unhire");
            _a.Order("travel " + Npcs.V(NpcTravel.Refuge) + " hall");
        }

        // --- Pay ----------------------------------------------------------------------------------------

        internal static int Wage(NpcActor a)
        {
            // Heavier work pays more, and the world's tier raises every wage.
            string job = a.Worker != null ? a.Worker.JobId : "";
            float load = Load(job);
            int baseW = load >= 3f ? 7 : load >= 1.5f ? 5 : 3;
            return Mathf.RoundToInt(baseW * (1f + NpcRequests.Tier() * 0.5f));
        }

        private static float Day { get { return DayLength; } }

        // When pay is due, in daylight, they walk to the heart's box and take their wage.
        private void Payday()
        {
            ZDO z = _a.Zdo;
            var mind = _a.Mind;
            if (_a.Worker == null || !_a.Worker.Works || mind == null) { _payWait = "не працює"; return; }

            long now = (long)NpcRescue.Now;
            long next = NpcLocker.Long(z, KPayNext, 0L);
            if (next == 0)
            {
                // No date yet: a first one somewhere within the next cycle.
                NpcLocker.Put(z, KPayNext, now + (long)(Day * PayDays * UnityEngine.Random.Range(Newcomer, 1f)));
                return;
            }

            if (_pay != null)
            {
                var heart = Heart();
                if (mind.Of(NpcMind.Layer.Whim) != _pay || heart == null || Time.time - _paySince > 180f)
                { _pay = null; NpcLocker.Put(z, KPayNext, now + (long)(Hour * 3f)); return; }
                if (mind.NowLayer != NpcMind.Layer.Whim) return;                     // something else has them for now; the trip waits
                if (_pay.Kind != NpcMind.Task.Go && Utils.DistanceXZ(transform.position, heart.transform.position) > PayReach) return;
                if (heart.Box != null && !mind.Reach(heart.Box, ref _payHand)) return;   // still on the way
                mind.EndWhim("pay");
                _pay = null;
                TakePay(heart);
                if (heart.Box != null) NpcLid.Close(heart.Box);
                return;
            }

            if (now < next) { _payWait = "ще не час"; return; }
            if (!mind.WhimFree("pay")) { _payWait = "зайнятий: " + mind.Describe(); return; }

            float hour = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() * 24f : 12f;
            if (!_payNow && (hour < 7f || hour > 19f)) { _payWait = "не день (" + hour.ToString("0.0", CultureInfo.InvariantCulture) + " год)"; return; }

            NpcHeart h = Heart();
            if (h == null) { _payWait = "серця нема поруч"; NpcLocker.Put(z, KPayNext, now + (long)(Hour * 3f)); return; }
            _payWait = "іде";
            _payNow = false;
            Vector3 at = h.Box != null ? h.Box.transform.position : h.transform.position + h.transform.forward * -3f;
            _pay = new NpcMind.Plan { Kind = NpcMind.Task.Go, To = at, Near = 1f };
            _payHand = 0f;
            _paySince = Time.time;
            mind.TakeWhim(_pay, 200f, "pay", false);
            Npcs.Log(_a.Id + ": goes for its pay");
        }

        private NpcHeart Heart()
        {
            var go = NpcKit.Find(NpcKit.GetRef(_a.Zdo, NpcResident.KHeart));
            return go != null ? go.GetComponent<NpcHeart>() : null;
        }

        // Sends them for their pay now, whatever the hour.
        internal string ForcePay()
        {
            if (!_a.Owned) return "Його веде інша гра.";
            NpcLocker.Put(_a.Zdo, KPayNext, 1L);       // in the past, so the next look sends them
            _pay = null; _payNow = true; _payWait = "";
            return "Іде по платню (" + Wage(_a) + ").";
        }

        private void TakePay(NpcHeart h)
        {
            ZDO z = _a.Zdo;
            int wage = Wage(_a);
            long now = (long)NpcRescue.Now;
            int got = h.TakeCoins(wage);
            if (got < 0) { NpcLocker.Put(z, KPayNext, now + (long)Hour); return; }     // the chest is not reachable yet — try again soon
            NpcLocker.Put(z, KPayNext, now + (long)(Day * PayDays));
            if (got >= wage)
            {
                NpcLocker.Put(z, KUnpaid, 0);
                string job = _a.Worker.JobId;
                bool first = Craft(_a, job) < 1f;
                if (first) Learned(_a, job);     // each full pay teaches a little more of the craft
                Player near = Player.GetClosestPlayer(transform.position, 20f);
                string wageTxt = Lang.N(wage, "");
                string line = NpcPhrases.Compose(_a, "paid", near, new Dictionary<string, string> { { "wage", wageTxt } })
                    ?? _a.Form(Lang.F("Платня — {0}. Дякую.", wageTxt));
                if (first) line = line + " " + (NpcPhrases.Compose(_a, "learned", near) ?? _a.Form(Lang.T("Руки вже звикають до роботи.")));
                _a.Say(line);
                Npcs.Log(_a.Id + ": took its pay (" + wage + ")" + (first ? ", its craft now " + Craft(_a, job).ToString("0.0", CultureInfo.InvariantCulture) : ""));
                StoryBus.Raise("npc_paid", _a.Id, wage, transform.position);
            }
            else
            {
                NpcLocker.Put(z, KUnpaid, Mathf.Max(0, NpcLocker.Int(z, KUnpaid, -1)) + 1);
                NpcMemory.Remember(_a, "unpaid", 0, "");
                NpcPhrases.SayOr(_a, "unpaid", _a.Form(Lang.T("Скарбничка порожня… Знову без платні.")), voice: NpcActor.Voice.Event);
                Npcs.Log(_a.Id + ": no pay in the box");
                // An unpaid hand may pick a quarrel with one paid worker of the same heart, at most one each time.
                ZDO zh = z;
                foreach (NpcActor o in NpcHeart.Residents(NpcKit.GetRef(zh, NpcResident.KHeart)))
                {
                    if (o != null && o != _a && o.Worker != null && o.Worker.Works && Unpaid(o) == 0 && UnityEngine.Random.value < 0.5f)
                    { NpcAttitude.Quarrel(_a, o, "pay"); break; }
                }
            }
            _nextMood = 0f;
        }

        internal string Describe()
        {
            string job = _a.Worker != null ? _a.Worker.JobId : "";
            return (_payWait.Length > 0 ? "платня: " + _payWait + " · " : "")
                + "втома " + Mathf.RoundToInt(_read ? _tired : Tired(_a))
                + ", настрій " + Mathf.RoundToInt(_read ? _mood : Mood(_a)) + " (до " + Mathf.RoundToInt(_target) + ", "
                + WhyWord(_a) + ")"
                + (string.IsNullOrEmpty(job) ? "" : ", ремесло " + Mathf.RoundToInt(Craft(_a, job) * 100f)
                    + "%, платня " + Wage(_a) + " (пропущено: " + Unpaid(_a) + ")");
        }
    }
}
