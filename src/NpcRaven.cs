/*
 * Gives NPCs whose template has a "raven:" keep line a companion raven, split into an owner-side
 * decision pass and a display pass. OwnerTick runs Decide, which picks shoulder, circle, perch
 * (with coordinates) or leave and stores it as a space-separated string in the NPC's ZDO under
 * KState, bumping KSeq on every change. ShowTick, hooked into NpcActor.Everywhere, reads that
 * string about four times a second, and Apply turns it into a StoryBird that sits, lands, circles
 * or flies off; LateUpdate then eases the shoulder seat each frame. Story verbs and NPC acts write
 * the same state directly and set KHeldUntil, which keeps Decide out until the hold expires or
 * "free". Wire must run once to hook the ticks, and the static _all list lets perch searches skip
 * seats that other NPCs' ravens already hold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Ворон ЛЮДИНИ: той сам, що в історіях, тільки він живе поруч зі звичайним
    // NPC. Ворон сидить у NPC на плечі, сідає на вільне місце поруч або кружляє;
    // сюжет може тримати його своїм словом HoldSeconds секунд або до free.
    [DefaultExecutionOrder(20000)]
    internal sealed class NpcRaven : MonoBehaviour
    {
        // === настройки (WeldaVex.cfg, [npc-raven]) ========================
        internal static bool Trace                  = false;
        /// <summary>
        /// Once a bird exists, Show uses DrawFar + 5 instead, so the bird appears under 45 m but is
        /// hidden only beyond 50 m.
        /// </summary>
        internal static float DrawFar               = 45f;  // далі ворона не малюємо
        /// <summary>
        /// The radius is measured from the NPC's own position to each perch's transform, not to its
        /// seats.
        /// </summary>
        internal static float PerchNear             = 15f;  // шукає вільне місце лише в цьому радіусі
        /// <summary>
        /// Also used by Situation: a Go task whose target is farther than this counts as
        /// travelling.
        /// </summary>
        internal static float PerchLeave            = 25f;  // стільки від місця відлітає — людина пішла
        internal static float HoldSeconds           = 180f; // сюжет тримає ворона без подачок стільки
        /// <summary>
        /// Horizontal spawn distance, in a random direction and 12 m up, used only when the raven
        /// comes back after "leave".
        /// </summary>
        internal static float ComeFrom              = 35f;  // звідки ворон прилітає
        /// <summary>
        /// Decide waits Random.Range(StayMin, StayMax) before re-rolling, times 1.5 for a perch; a
        /// fight re-rolls after StayMin flat.
        /// </summary>
        internal static float StayMin               = 12f;  // як довго тримається, коли творить сам
        internal static float StayMax               = 35f;
        /// <summary>
        /// Written into the circle state as text; Apply falls back to these values when the state
        /// lacks them.
        /// </summary>
        internal static float CircleR               = 4.5f; // коло біля людини
        internal static float CircleUp              = 3.5f;
        internal static float FightR                = 7f;   // коло навколо людини, коли б'ється
        internal static float FightUp               = 6f;
        /// <summary>
        /// Read only when Apply creates a bird, through Shoulder.SizeFor, so a change affects only
        /// birds spawned afterwards.
        /// </summary>
        internal static int   Level                 = 4;    // розмір ворона
        /// <summary>
        /// The x component is mirrored for Munin, rotated by the NPC's flattened yaw and scaled by
        /// localScale.x in ShoulderPose.
        /// </summary>
        internal static Vector3 ShoulderOff         = new Vector3(0.14f, 0.12f, 0f); // зсув від кістки плеча

        // === дані (на NPC) ========================================================
        private static readonly int KState     = "RavenWatch_npcRaven".GetStableHashCode();       // shoulder|perch x y z yaw|circle r up|leave
        /// <summary>
        /// Increased only by Write, and only when the state text actually changes. Show compares it
        /// with _seqSeen to skip re-applying an unchanged state.
        /// </summary>
        private static readonly int KSeq       = "RavenWatch_npcRavenSeq".GetStableHashCode();    // росте з кожною подачею
        /// <summary>
        /// Show reads it with a default of -1. A negative value means the spec's Dim applies, so
        /// only an explicit write overrides the template.
        /// </summary>
        private static readonly int KDim       = "RavenWatch_npcRavenDim".GetStableHashCode();    // 0..1, якщо сюжет погасив
        /// <summary>
        /// Compared against NpcRescue.Now. Act writes Now + HoldSeconds for story moves and 0 for
        /// free.
        /// </summary>
        internal static readonly int KHeldUntil = "RavenWatch_npcRavenHeld".GetStableHashCode();  // сюжет тримає до (NpcRescue.Now+сек)
        /// <summary>
        /// Both OwnerTick and ShowTick time their work under this one id.
        /// </summary>
        private static readonly int Perf       = NpcPerf.Id("raven (ворон людини)");
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // спека ворона == рядки raven… у keep: на шаблоні. Dim — наскільки пригашений вигляд.
        internal sealed class Spec
        {
            /// <summary>
            /// Set when the raven: value starts with "munin". It selects the left shoulder, the
            /// pet_l clip, the bird's name and the turn-follow rate; otherwise the raven is Hugin
            /// on the right.
            /// </summary>
            public bool Munin;
            public string Look  = "game";
            public float Dim;
            public float PetEvery;                            // раз на стільки сек гладить/дивиться, 0 — ні
            /// <summary>
            /// Index 0 is perch, 1 is circle and 2 is shoulder. Decide uses Inside when
            /// Perches.Measure reports the NPC is indoors.
            /// </summary>
            public float[] Inside  = { 70f, 10f, 20f };       // ваги perch / circle / shoulder
            public float[] Outside = { 20f, 50f, 30f };
        }
        /// <summary>
        /// Keyed by NpcDef. NoRaven is stored for definitions without a raven, so those are not
        /// rescanned on every tick.
        /// </summary>
        private static readonly Dictionary<NpcDef, Spec> _specs = new Dictionary<NpcDef, Spec>();
        private static readonly Spec NoRaven = new Spec();

        // ключі спеки:
        internal static readonly string[] Words = { "raven", "raven_look", "raven_dim", "raven_pet", "raven_inside", "raven_outside" };

        // усі компоненти ворона
        private static readonly List<NpcRaven> _all = new List<NpcRaven>();

        /// <summary>
        /// Parses the keep lines of the form key:value, case-insensitively, and reads only keys
        /// starting with "raven". For example, "Raven: Munin" plus "raven_dim: 0.3" gives Munin =
        /// true and Dim = 0.3. A template with only "raven_look: ash" yields null and is cached as
        /// NoRaven.
        /// </summary>
        internal static Spec Of(NpcDef d)
        {
            if (d == null) return null;
            if (_specs.TryGetValue(d, out Spec cached)) return cached == NoRaven ? null : cached;
            // Past 64 definitions the whole cache is dropped, and later lookups re-parse from the
            // keep lines.
            if (_specs.Count > 64) _specs.Clear();
            Spec s = null;
            foreach (string line in d.Keep)
            {
                int i = line.IndexOf(':');
                // Skips lines with no colon and lines whose colon comes first, since those have an
                // empty key.
                if (i <= 0) continue;
                // Both sides are lowercased, so look names and weight words are always compared in
                // lowercase.
                string k = line.Substring(0, i).Trim().ToLowerInvariant(), v = line.Substring(i + 1).Trim().ToLowerInvariant();
                if (!k.StartsWith("raven")) continue;
                if (s == null) s = new Spec();
                switch (k)
                {
                    case "raven":        s.Munin   = v.StartsWith("munin"); break;
                    case "raven_look":   s.Look    = v; break;
                    case "raven_dim":    s.Dim     = Mathf.Clamp01(Errands.F(v, 0f)); break;
                    case "raven_pet":    s.PetEvery = Mathf.Max(0f, Errands.F(v, 0f)); break;
                    case "raven_inside": Weights(v, s.Inside); break;
                    case "raven_outside":Weights(v, s.Outside); break;
                }
            }
            // A raven spec counts only if some trimmed line begins with "raven:"; raven_ keys on
            // their own give no raven.
            if (s != null && !HasLine(d)) s = null;     // самі ворони без raven: — ні
            _specs[d] = s ?? NoRaven;
            return s;
        }
        private static bool HasLine(NpcDef d)
        {
            foreach (string line in d.Keep) if (line.Trim().ToLowerInvariant().StartsWith("raven:")) return true;
            return false;
        }
        /// <summary>
        /// Reads name/value pairs separated by commas or spaces, skipping unknown names and
        /// ignoring a trailing odd token. Negative values are clamped to 0, and the current weight
        /// is passed as Errands.F's fallback. For example, "perch 0, circle 5" turns Inside
        /// {70,10,20} into {0,5,20}.
        /// </summary>
        private static void Weights(string v, float[] w)
        {
            string[] p = v.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + 1 < p.Length; i += 2)
            {
                int j = p[i] == "perch" ? 0 : p[i] == "circle" ? 1 : p[i] == "shoulder" ? 2 : -1;
                if (j >= 0) w[j] = Mathf.Max(0f, Errands.F(p[i + 1], w[j]));
            }
        }
        /// <summary>
        /// The cache id is "npc_" + look + "_" + round(dim·20); look "ash" with dim 0.3 gives
        /// "npc_ash_6".
        /// </summary>
        private static string LookText(string look, float dim, out string id)
        {
            id = "npc_" + look + "_" + Mathf.RoundToInt(dim * 20f);
            var L = StoryLooks.Get(look);
            // A null result with no dimming leaves the bird with its game look.
            if (L == null && dim <= 0f) return null;    // game без dim — вигляд як у грі
            if (L == null) L = StoryLooks.Get("plain"); // невідомий вигляд — plain
            if (L == null) return null;
            // Never dims less than the look itself asks for. If the result is still 0, the look's
            // own id and text are used undimmed.
            dim = Mathf.Max(dim, L.Dim);
            if (dim <= 0f) { id = L.Id; return L.Text; }
            return StoryLooks.Dimmed(L, id, dim);
        }

        // === тіло (NpcActor) ======================================================
        private NpcActor _a;
        private Character _body;
        private Spec _spec;

        /// <summary>
        /// Call once at start-up. Unloaded and Removed both route to Drop, which only hides the
        /// local bird and leaves the ZDO state alone.
        /// </summary>
        internal static void Wire()
        {
            NpcActor.Ticks.Add(OwnerTick);
            NpcActor.Everywhere.Add(ShowTick);
            NpcActor.Unloaded.Add(Drop);
            NpcActor.Removed.Add(Drop);
            // Act receives the split act string, so w[0] is "raven" and w[1] is the verb.
            NpcActor.Acts["raven"] = Act;
        }

        // === дії сюжету І гравця ==================================================
        // npcraven <хто> shoulder|circle|perch <що>|leave|free|dim <0..1>
        internal static void Actions()
        {
            // In the story words, w[1] names the NPC, w[2] is the verb and w[3] is the argument
            // for dim and perch. Dim is clamped to 0..1 before it is sent.
            StoryActions.Register("npcraven", new StoryActions.Kind
            {
                Dry    = "none", Min = 2, VerbAt = 2,
                Usage  = "npcraven <хто> shoulder|circle|perch <місце>|leave|free|dim <0..1>   (ворон людини; сюжет тримає це "
                       + HoldSeconds.ToString("0") + " с або до free)",
                Verbs  = new Dictionary<string, StoryActions.Kind>
                {
                    ["shoulder"] = new StoryActions.Kind{ Do = Word((wo, w) => wo.Act("raven shoulder")) },
                    ["circle"]   = new StoryActions.Kind{ Do = Word((wo, w) => wo.Act("raven circle")) },
                    ["leave"]    = new StoryActions.Kind{ Do = Word((wo, w) => wo.Act("raven leave")) },
                    ["free"]     = new StoryActions.Kind{ Do = Word((wo, w) => wo.Act("raven free")) },
                    ["dim"]      = new StoryActions.Kind{ Min = 1, Usage = "npcraven <хто> dim <0..1>",
                                    Do = Word((wo, w) => wo.Act("raven dim " + F(Mathf.Clamp01(Errands.F(w[3], 0f))))) },
                    ["perch"]    = new StoryActions.Kind{ Min = 1, Usage = "npcraven <хто> perch <місце>",
                                    Do = Word((wo, w) => {
                                        // The place becomes a concrete seat here, so Act always
                                        // receives four numbers.
                                        if (!SeatNear(w[3], out Vector3 at, out float y)) { StoryQuests.Note("npcraven: нема місця «" + w[3] + "»"); return; }
                                        wo.Act("raven perch " + F(at.x) + " " + F(at.y) + " " + F(at.z) + " " + F(y));
                                    }) },
                },
            });
        }
        /// <summary>
        /// Finds the named actor near the player and refuses, with a quest note, when there is no
        /// actor, no raven spec or another player's scene holds it. Null is returned on every path.
        /// </summary>
        private static Func<Player, StoryQuests.QuestDef, string[], string, string> Word(Action<NpcActor, string[]> say)
        {
            return (p, q, w, rest) =>
            {
                var who = StoryScenes.Actor(w[1], p.transform.position);
                if (who == null) { StoryQuests.Note("npcraven: нема «" + w[1] + "» поруч"); return null; }
                if (Of(who.Def) == null) { StoryQuests.Note("npcraven: у «" + w[1] + "» нема ворона (raven: у шаблоні)"); return null; }
                if (StoryScenes.HeldByOther(who)) { StoryQuests.Note("npcraven: «" + w[1] + "» зараз у сцені іншого гравця — не чіпаю"); return null; }
                say(who, w);
                return null;
            };
        }
        // вільне сидіння біля названого місця; нема — саме місце
        private static bool SeatNear(string place, out Vector3 at, out float yaw)
        {
            yaw = 0f;
            if (StoryWhere.Find(place, out Vector3 pos))
            {
                // With me = null, every NPC's raven, including this actor's own, counts as taking
                // a seat.
                if (FreeSeat(pos, 4f, null, out PerchView adv, out int aseat))
                { at = adv.SeatT(aseat).position; yaw = adv.SeatT(aseat).eulerAngles.y; return true; }
                return StoryWhere.Top(place, out at);
            }
            at = Vector3.zero; return false;
        }
        /// <summary>
        /// Invariant culture with at most three decimals, so state strings parse the same on every
        /// locale; 1.23456 becomes "1.235".
        /// </summary>
        private static string F(float v) => v.ToString("0.###", Inv);

        /// <summary>
        /// Adds the component lazily on the first tick. AddComponent runs Awake at once, so the
        /// component is in _all before _a is set.
        /// </summary>
        private static NpcRaven Get(NpcActor a)
        {
            var r = a.GetComponent<NpcRaven>();
            if (r == null) { r = a.gameObject.AddComponent<NpcRaven>(); r._a = a; r._body = a.GetComponent<Character>(); }
            return r;
        }

        // === розум: місце й погляд ===============================================
        private static void OwnerTick(NpcActor a)
        {
            // NPCs without a spec never get the component from this tick.
            var s = Of(a.Def);
            if (s == null) return;
            long t0 = NpcPerf.Now();
            Get(a).Decide(s);
            NpcPerf.Add(Perf, t0);
        }
        private float _nextLook;
        private float _nextDecide;
        private PerchView _perch;
        private int _perchSeat = -1;
        private float _nextMind;
        private float _modeSince;
        private string _modeWas = "";
        private float _lookOff;

        internal static float SettleFor  = 6f;    // стільки після зміни місця не гладить і не дивиться
        internal static float LookFor    = 3f;    // стільки тримає погляд
        internal static float LookNear   = 12f;   // дивиться на сідало лише ближче за це
        internal static float SeatEase   = 10f;   // кіготь підтягується по плечу, не зривається (1/с, 0=лишити що було)
        /// <summary>
        /// Remembers the situation of the last re-roll, so Decide can tell when a fight starts or
        /// ends. It starts at -1 to match none.
        /// </summary>
        private int _situation = -1;              // 0 = нема, 1 = в дорозі, 2 = бій
        /// <summary>
        /// Checked in priority order: the fight layer gives 2, then Follow, Travel or Flee gives 1,
        /// then a far Go target gives 1.
        /// </summary>
        private int Situation()
        {
            NpcMind m = _a.Mind;
            if (m == null) return 0;
            NpcMind.Layer lay = m.NowLayer;
            if (lay == NpcMind.Layer.Fight) return 2;
            NpcMind.Task now = m.Now;
            if (now == NpcMind.Task.Follow || now == NpcMind.Task.Travel || now == NpcMind.Task.Flee) return 1;
            // Go далеко від поточного місця — теж у дорозі
            if (now == NpcMind.Task.Go && m.Current != null
                && Vector3.Distance(m.Current.To, _a.transform.position) > PerchLeave) return 1;
            return 0;
        }
        /// <summary>
        /// Runs at most once a second through _nextLook. It clears an expired look, honours a story
        /// hold, then reads the situation and current mode, lets MindItsRaven act and finally
        /// decides whether to re-roll.
        /// </summary>
        private void Decide(Spec s)
        {
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + 1f;
            ZDO z = _a.Zdo;
            if (z == null || _body == null) return;
            // Handled before the hold check, so an expired lookat is cleared even while a story
            // holds the raven.
            if (_lookOff > 0f && Time.time >= _lookOff)
            {
                _lookOff = 0f;                   // погляд відбувся — зняти
                if (_a.Mind != null && _a.Mind.NowLayer != NpcMind.Layer.Scene) _a.Habit("look none");
            }
            // Returning here also skips MindItsRaven, so a held raven gets no petting and no
            // looks.
            if (NpcRescue.Now < NpcLocker.Long(z, KHeldUntil, 0L)) return;   // сюжет тримає
            int sit = Situation();
            string cur = Mode(z);
            MindItsRaven(s, cur, sit);
            // When _perch is null, for example after Act perch or on a fresh component, a perch
            // state always counts as lost and is re-rolled. A seat becomes lost once a bird
            // occupies it, it turns busy, it falls beyond PerchLeave or the NPC travels.
            bool lost = cur == "perch" && (_perch == null || !_perch.Valid || _perch.At(_perchSeat) != null
                || _perch.Busy(_perchSeat)
                || Vector3.Distance(_perch.SeatT(_perchSeat).position, _a.transform.position) > PerchLeave
                || sit == 1);                // людина в дорозі — злетіти з місця
            // True on the tick a fight begins or ends; the first fight after start also triggers
            // it, since -1 differs from 2.
            bool tense = (sit == 2) != (_situation == 2);
            // cur.Length > 0 makes the very first tick decide at once.
            if (!lost && !tense && Time.time < _nextDecide && cur.Length > 0) return;   // сіло куди треба — не рвати
            _situation = sit;
            _perch = null; _perchSeat = -1;
            if (sit == 2)                        // бій — коло високо над людиною
            {
                Write(z, "circle " + F(FightR) + " " + F(FightUp));
                _nextDecide = Time.time + StayMin; return;
            }
            // Measured 1.5 m above the NPC's root. Only the indoor flag is used, and it selects
            // the weight table.
            Perches.Measure(_a.transform.position + Vector3.up * 1.5f, out bool inside, out int _);
            float[] W = inside ? s.Inside : s.Outside;
            // A perch can be rolled only when the NPC is neither travelling nor fighting.
            float wp = sit == 0 ? W[0] : 0f, wc = W[1], ws = W[2];
            // With Inside {70,10,20} the total is 100: a roll of 65 gives perch, 75 gives circle
            // and 85 gives shoulder. The 0.001 floor keeps the range positive, so all-zero weights
            // always end in shoulder.
            float roll = UnityEngine.Random.value * Mathf.Max(0.001f, wp + wc + ws);
            string pick = roll < wp ? "perch" : roll < wp + wc ? "circle" : "shoulder";
            // When no free seat exists, circle wins only if its weight beats shoulder's, so a tie
            // goes to shoulder.
            if (pick == "perch")                 // вільне місце — будь-де, не лише своє
            {
                if (FreeSeat(_a.transform.position, PerchNear, this, out PerchView spot, out int seat))
                {
                    var sv = spot.SeatT(seat);
                    _perch = spot; _perchSeat = seat;
                    Write(z, "perch " + F(sv.position.x) + " " + F(sv.position.y) + " " + F(sv.position.z) + " " + F(sv.eulerAngles.y));
                }
                else pick = wc > ws ? "circle" : "shoulder";
            }
            if (pick == "circle") Write(z, "circle " + F(CircleR) + " " + F(CircleUp));
            else if (pick == "shoulder") Write(z, "shoulder");
            // A draw of 20 s becomes 30 s for a perch.
            _nextDecide = Time.time + UnityEngine.Random.Range(StayMin, StayMax)
                        * (pick == "perch" ? 1.5f : 1f);
        }

        // === людина й ворон: погладити на плечі або глянути на сідало ===
        private void MindItsRaven(Spec s, string mode, int sit)
        {
            // Tracks when the mode last changed, then occasionally has the NPC pet a shoulder
            // raven or look at a perch within LookNear while idle. The first action comes after
            // 0.3–1.0 × PetEvery and later ones after 0.6–1.4 × PetEvery; PetEvery 60 gives 36–84
            // s. When nothing is done, the timer stays as it was, so the next Decide, a second
            // later, tries again.
            float now = Time.time;
            // Runs before the PetEvery check, so SettleFor always counts from the real mode
            // change.
            if (mode != _modeWas) { _modeWas = mode; _modeSince = now; }
            NpcMind m = _a.Mind;
            if (s.PetEvery <= 0f || m == null) return;
            if (_nextMind <= 0f) _nextMind = now + UnityEngine.Random.Range(0.3f, 1f) * s.PetEvery;
            if (now < _nextMind || now - _modeSince < SettleFor) return;           // перелітає — не чіпати
            NpcBody b = _a.Body;
            // The NPC must be idle-level (no travel or fight, a free clip slot, layer no higher
            // than WalkAround, not at a table) and moving under 0.3 m/s.
            if (sit != 0 || b == null || !b.ClipFree || m.NowLayer > NpcMind.Layer.WalkAround || m.AtTable || _body.GetVelocity().magnitude > 0.3f) return;   // людина зайнята
            if (mode == "shoulder") _a.Habit("clip pet_" + (s.Munin ? "l" : "r"));
            else if (ParsePerch(_a.Zdo.GetString(KState, ""), out Vector3 p, out float _) && Vector3.Distance(p, _a.transform.position) < LookNear
                     && m.Now == NpcMind.Task.Idle)
            {
                // _lookOff makes Decide send "look none" once LookFor seconds pass.
                _a.Habit("lookat " + F(p.x) + " " + F(p.y) + " " + F(p.z)); _lookOff = now + LookFor;
            }
            else return;
            _nextMind = now + UnityEngine.Random.Range(0.6f, 1.4f) * s.PetEvery;
        }
        /// <summary>
        /// Returns the empty string when no state has been written.
        /// </summary>
        private static string Mode(ZDO z)
        {
            string st = z.GetString(KState, "");
            int sp = st.IndexOf(' ');
            return sp < 0 ? st : st.Substring(0, sp);
        }
        /// <summary>
        /// Writing identical text is skipped, so KSeq rises only on a real change and clients do
        /// not re-land the bird.
        /// </summary>
        private static void Write(ZDO z, string state)
        {
            if (z.GetString(KState, "") == state) return;
            z.Set(KState, state);
            z.Set(KSeq, z.GetInt(KSeq, 0) + 1, false);
        }
        // випадкове вільне сидіння в радіусі, де не сидить ворон іншої людини
        private static bool FreeSeat(Vector3 from, float r, NpcRaven me, out PerchView best, out int seat)
        {
            // Gathers every seat of valid perches (not spots or nests) within r that has no bird,
            // is not Busy and is not claimed by another NPC's raven, then picks one uniformly. The
            // choice is weighted by seat, so a perch with four seats is four times as likely as
            // one with one.
            best = null; seat = -1;
            var cand = new List<KeyValuePair<PerchView, int>>();
            foreach (PerchView pv in PerchView.All)
            {
                if (pv == null || !pv.Valid || pv.IsSpot || pv.IsNest || Vector3.Distance(pv.transform.position, from) > r) continue;
                for (int i = 0; i < pv.Count; i++)
                    if (pv.At(i) == null && !pv.Busy(i) && !TakenByPeople(pv.SeatT(i).position, me))
                        cand.Add(new KeyValuePair<PerchView, int>(pv, i));
            }
            if (cand.Count == 0) return false;
            var pick = cand[UnityEngine.Random.Range(0, cand.Count)];
            best = pick.Key; seat = pick.Value;
            return true;
        }
        // на цьому місці вже сидить ворон іншої людини
        private static bool TakenByPeople(Vector3 seat, NpcRaven me)
        {
            // Compares the seat with the perch coordinates stored in other NPCs' states, within
            // 0.3 m. Passing me excludes this raven, so its own current seat stays free to it.
            foreach (NpcRaven nr in _all)
            {
                if (nr == null || nr == me || nr._a == null) continue;
                ZDO z2 = nr._a.Zdo;
                if (z2 == null || !ParsePerch(z2.GetString(KState, ""), out Vector3 p, out float _)) continue;
                if (Vector3.Distance(p, seat) < 0.3f) return true;
            }
            return false;
        }
        /// <summary>
        /// Needs at least five tokens starting with "perch", and unparsable numbers fall back to 0.
        /// For example, "perch 1.5 2 -3 90" gives (1.5, 2, -3) with yaw 90.
        /// </summary>
        private static bool ParsePerch(string st, out Vector3 at, out float yaw)
        {
            at = Vector3.zero; yaw = 0f;
            string[] p = st.Split(' ');
            if (p.Length < 5 || p[0] != "perch") return false;
            at = new Vector3(Errands.F(p[1], 0f), Errands.F(p[2], 0f), Errands.F(p[3], 0f));
            yaw = Errands.F(p[4], 0f);
            return true;
        }

        /// <summary>
        /// Both dim and free change no pose, and neither starts a hold. The four pose verbs write
        /// state and then hold the raven for HoldSeconds. Perch copies its four words into the
        /// state verbatim, so they must already be numbers.
        /// </summary>
        private static void Act(NpcActor a, string[] w)
        {
            if (w.Length < 2 || Of(a.Def) == null) return;
            ZDO z = a.Zdo;
            if (z == null) return;
            NpcRaven me = Get(a);
            switch (w[1])
            {
                case "free":  NpcLocker.Put(z, KHeldUntil, 0L); me._nextDecide = 0f; me._nextLook = 0f; return; // розум відновлено → перерішити зараз
                case "dim":   z.Set(KDim, w.Length > 2 ? Mathf.Clamp01(Errands.F(w[2], 0f)) : 0f); return;   // 0 = знято
                case "shoulder": Write(z, "shoulder"); break;
                case "circle": Write(z, "circle " + F(CircleR) + " " + F(CircleUp)); break;
                case "leave":  Write(z, "leave"); break;
                case "perch":
                    if (w.Length < 6) return;
                    Write(z, "perch " + w[2] + " " + w[3] + " " + w[4] + " " + w[5]);
                    me._perch = null; me._perchSeat = -1;   // своє сидіння не рахують заняттям
                    break;
                default: return;
            }
            NpcLocker.Put(z, KHeldUntil, (long)(NpcRescue.Now + HoldSeconds));   // сюжет тримає HoldSeconds або до free
        }

        /// <summary>
        /// Registering here means _all holds the component even before Get fills in _a.
        /// </summary>
        private void Awake() { _all.Add(this); }
        /// <summary>
        /// Destroying the component also destroys the locally shown bird.
        /// </summary>
        private void OnDestroy() { _all.Remove(this); Hide(); }

        // === показ у кожного клієнта ===
        private StoryBird _bird;
        private Transform _bone;                 // кістка плеча
        private Animator _anim;
        /// <summary>
        /// The eased shoulder seat in the NPC's local space. _seatSet false makes the next
        /// LateUpdate snap instead of sliding.
        /// </summary>
        private Vector3 _seatLocal;
        private float _seatYaw;
        private bool _seatSet;
        private static void ShowTick(NpcActor a)
        {
            var s = Of(a.Def);
            if (s == null) return;
            long t0 = NpcPerf.Now();
            Get(a).Show(s);
            NpcPerf.Add(Perf, t0);
        }
        /// <summary>
        /// Starting at -1 forces the first Show to run Apply.
        /// </summary>
        private int _seqSeen = -1;
        private float _dimShown = -1f;
        private float _nextRead;
        private bool _onShoulder;
        private bool _left;                       // відлетів (зник з NPC)
        /// <summary>
        /// The visibility gate runs every tick and hides the bird at once when the local player is
        /// missing, the NPC is dead, an echo or down, or it is out of range. State reads are
        /// throttled to every 0.25 s. A dim change repaints the bird without needing a new KSeq.
        /// </summary>
        private void Show(Spec s)
        {
            _spec = s;
            Player p = Player.m_localPlayer;
            ZDO z = _a.Zdo;
            float far = _bird != null ? DrawFar + 5f : DrawFar;   // запас, щоб не мигав на межі
            bool show = p != null && z != null && _body != null && !_body.IsDead() && _a.Def.Echo <= 0f
                        && !NpcVitals.IsDown(_a) && Vector3.Distance(p.transform.position, _a.transform.position) < far;
            if (!show) { Hide(); return; }
            if (Time.time < _nextRead) return;               // ~4 рази на с
            _nextRead = Time.time + 0.25f;
            float dim = z.GetFloat(KDim, -1f);
            if (dim < 0f) dim = s.Dim;
            int seq = z.GetInt(KSeq, 0);
            if (_bird != null && Mathf.Abs(dim - _dimShown) > 0.01f) { _bird.Repaint(LookText(s.Look, dim, out string did), did); _dimShown = dim; }
            if (_bird != null && seq == _seqSeen) return;    // без змін
            // After leave, the bird stays gone until a new KSeq arrives.
            if (_bird == null && _left && seq == _seqSeen) return;   // відлетів — не повертати, поки не подадуть знов
            _seqSeen = seq;
            Apply(s, z.GetString(KState, ""), dim);
        }
        /// <summary>
        /// An empty state is shown as shoulder, and leave flies the bird 10 m ahead of the NPC.
        /// When a bird returns after leaving, it spawns ComeFrom away and 12 m up, then lands;
        /// otherwise it is created directly at its spot. An existing bird lands at its new spot
        /// except in circle mode.
        /// </summary>
        private void Apply(Spec s, string st, float dim)
        {
            string[] p = st.Split(' ');
            string mode = st.Length > 0 ? p[0] : "shoulder";
            if (mode == "leave")
            {
                _onShoulder = false;
                _left = true;
                // The reference is dropped after Leave, so Hide will not destroy that bird.
                if (_bird != null) { _bird.Leave(_bird.transform.position + _a.transform.forward * 10f); _bird = null; }
                return;
            }
            // True only on the first Apply after a leave, which is what makes the bird fly in
            // rather than pop into place.
            bool appear = _left;
            _left = false;
            bool hasAt = ParsePerch(st, out Vector3 at, out float yaw);
            // Shoulder, circle and any perch state that fails to parse take the shoulder pose,
            // which is also where a circling bird spawns.
            if (!hasAt) ShoulderPose(out at, out yaw);   // shoulder: позиція з кістки плеча
            if (_bird == null)
            {
                string txt = LookText(s.Look, dim, out string id);
                Vector3 from = appear ? at + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * ComeFrom
                                         + Vector3.up * 12f : at;
                _bird = StoryBird.Sit(from, yaw, s.Munin, Shoulder.Scale * Shoulder.SizeFor(Level), txt, id);
                _dimShown = dim;
                // _seqSeen was already updated, so a failed Sit is tried again only after KSeq
                // changes or Hide resets it.
                if (_bird == null) return;
                _bird.name = (s.Munin ? "Munin" : "Hugin") + " of " + _a.Id;
                if (appear && mode != "circle") _bird.Land(at, yaw);             // з неба на місце
            }
            else if (mode != "circle") _bird.Land(at, yaw);
            // Any state that is not leave, circle or a parsable perch is treated as the shoulder,
            // so LateUpdate drives the seat.
            _onShoulder = mode == "shoulder" || (!hasAt && mode != "circle");
            if (mode == "circle")
                _bird.Circle(_body, p.Length > 1 ? Errands.F(p[1], CircleR) : CircleR, p.Length > 2 ? Errands.F(p[2], CircleUp) : CircleUp);
        }

        // позиція й поворот на плечі NPC
        private void ShoulderPose(out Vector3 at, out float yaw)
        {
            // Finds the Animator and the shoulder bone again when either is missing or stale, but
            // only once a spec is known. Without a bone, the pose sits 1.5 m above the NPC's root.
            if (_bone == null || _anim == null || NpcGait.Stale(_bone, _anim))   // кістку шукати заново
                if (_spec != null)
                {
                    _anim = _a.GetComponentInChildren<Animator>();
                    _bone = _anim != null
                        ? BodyClips.SkeletonBone(this, _anim.transform, _spec.Munin ? "LeftShoulder" : "RightShoulder")
                        : null;
                }
            Vector3 fwd = Vector3.ProjectOnPlane(_a.transform.forward, Vector3.up);
            // Falls back to world forward when the NPC faces straight up or down, since
            // LookRotation needs a horizontal direction.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            Quaternion rot = Quaternion.LookRotation(fwd.normalized, Vector3.up);
            yaw = rot.eulerAngles.y;
            Vector3 off = _spec != null && _spec.Munin ? new Vector3(-ShoulderOff.x, ShoulderOff.y, ShoulderOff.z) : ShoulderOff;
            at = (_bone != null ? _bone.position : _a.transform.position + Vector3.up * 1.5f) + rot * (off * _a.transform.localScale.x);
        }
        /// <summary>
        /// DefaultExecutionOrder(20000) makes this run after lower-ordered scripts. Each frame it
        /// converts the shoulder target into NPC space and eases toward it by 1 −
        /// exp(−SeatEase·dt). With SeatEase 10 at 60 fps, that closes about 15% of the gap per
        /// frame, and SeatEase 0 never moves the seat.
        /// </summary>
        private void LateUpdate()
        {
            // The bird is removed once the actor is gone or its definition no longer has a raven.
            if (_bird != null && (_a == null || Of(_a.Def) == null)) { Hide(); return; }
            // Leaving the shoulder clears _seatSet, so the next landing snaps instead of sliding
            // from an old pose.
            if (!_onShoulder || _bird == null || _bird.Seat == null) { _seatSet = false; return; }
            ShoulderPose(out Vector3 wpos, out float wyaw);
            Transform t = _a.transform;
            Vector3 want = t.InverseTransformPoint(wpos);
            float dt = Time.deltaTime;
            if (!_seatSet) { _seatLocal = want; _seatYaw = wyaw; _seatSet = true; }
            else
            {
                _seatLocal = Vector3.Lerp(_seatLocal, want, 1f - Mathf.Exp(-SeatEase * dt));
                _seatYaw = Mathf.LerpAngle(_seatYaw, wyaw, Mathf.Clamp01(dt * (_spec != null && _spec.Munin ? Shoulder.TurnFollowMunin : Shoulder.TurnFollowHugin)));
            }
            // The seat is converted back to world space every frame, so it follows the NPC rigidly
            // and only bone-relative motion is smoothed.
            _bird.Seat.SetPositionAndRotation(t.TransformPoint(_seatLocal), Quaternion.Euler(0f, _seatYaw, 0f));  // у просторі NPC, плавно
        }

        /// <summary>
        /// Resets _left as well, so a bird that comes back into range is shown in place without
        /// flying in.
        /// </summary>
        private void Hide()
        {
            _onShoulder = false;
            if (_bird != null) Destroy(_bird.gameObject);
            _bird = null;
            _seqSeen = -1;       // наступний показ перечитає стан
            _left = false;
        }
        private static void Drop(NpcActor a)
        {
            NpcRaven r = a != null ? a.GetComponent<NpcRaven>() : null;
            if (r != null) r.Hide();
        }

        // звіт: у кого ворон, у якому стані й чи тримає його сюжет
        internal static string Describe()
        {
            // The header count includes entries skipped below because they are null or have no
            // actor yet.
            if (_all.Count == 0) return "Воронів у людей поруч нема.";
            var b = new StringBuilder("Ворони людей (" + _all.Count + "):");
            foreach (NpcRaven r in _all)
            {
                if (r == null || r._a == null) continue;
                ZDO z = r._a.Zdo;
                long until = NpcLocker.Long(z, KHeldUntil, 0L);
                b.Append("\n  ").Append(r._a.Id).Append(": ").Append(z != null ? z.GetString(KState, "—") : "—")
                 .Append(until > NpcRescue.Now ? " (сюжет тримає ще " + Mathf.RoundToInt((float)(until - NpcRescue.Now)) + " с)" : "")
                 .Append(r._bird != null ? ", " + r._bird.Describe() : ", не видно тут");
            }
            return b.ToString();
        }
    }
}
