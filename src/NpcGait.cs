/*
 * Gives each settler a walking style that is picked once and cached on the actor, then bends it
 * every frame by short-term wishes. Pose is the entry point: it first decides whether something
 * else is driving the body. State then rebuilds the wishes at most once a second, from Own and
 * every registered Moods source, or from a console show that replaces them. It sums those wishes
 * into _want and sets the actor's pace. Ease moves _now towards _want at a fixed rate for each
 * channel, and BodyGait.Pose applies the result. The static Shows and Shown tables track console
 * demos per actor, and Failed makes each failing mood source log only once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // How a settler walks: a manner picked once per character and kept, bent by what he wants right now
    // (tired, cold, hungry, glad...). Wishes are gathered once a second and the pose eases towards them.
    internal sealed class NpcGait : MonoBehaviour
    {
        // Other parts add their own wishes here; each one is asked on every state refresh.
        internal static readonly List<Action<NpcActor, Dictionary<string, float>>> Moods = new List<Action<NpcActor, Dictionary<string, float>>>();
        /// <summary>
        /// Seconds each show wish is held; with six wishes, a whole show lasts 36 seconds.
        /// </summary>
        internal static float ShowFor = 6f;
        /// <summary>
        /// Lower bound on the pace multiplier, applied both to actor.Pace and to the pace handed to
        /// the pose.
        /// </summary>
        internal static float SlowestPace = 0.7f;
        /// <summary>
        /// Seconds between warmth checks for one settler.
        /// </summary>
        internal static float RoofEvery = 5f;
        /// <summary>
        /// The warmth check runs only while the local player is within this many metres of the
        /// settler.
        /// </summary>
        internal static float RoofNear = 40f;

        /// <summary>
        /// Shared default style, returned for actors that lack a Def or a Zdo.
        /// </summary>
        static readonly BodyGait.Style Plain = new BodyGait.Style();
        /// <summary>
        /// Indices into Moods whose source has thrown, so each index logs only its first failure.
        /// </summary>
        static readonly HashSet<int> Failed = new HashSet<int>();
        static readonly string[] ShowWishes = new string[] { "cold", "fright", "grief", "joy", "awe", "tired" };
        /// <summary>
        /// Time each actor's show started; an entry is removed once all show steps have passed.
        /// </summary>
        static readonly Dictionary<NpcActor, float> Shows = new Dictionary<NpcActor, float>();
        /// <summary>
        /// Last show step announced per actor, so each step is spoken only once.
        /// </summary>
        static readonly Dictionary<NpcActor, int> Shown = new Dictionary<NpcActor, int>();

        /// <summary>
        /// Wish name to strength, rebuilt on every state refresh.
        /// </summary>
        readonly Dictionary<string, float> _wishes = new Dictionary<string, float>();
        /// <summary>
        /// Target mix, recomputed on each refresh; _now eases towards it every frame.
        /// </summary>
        readonly BodyGait.Mix _want = new BodyGait.Mix();
        readonly BodyGait.Mix _now = new BodyGait.Mix();

        float _nextState;
        float _nextRoof;
        /// <summary>
        /// Result of the last heat or roof check; it keeps its old value while no new check runs.
        /// </summary>
        bool _warm;
        NpcActor _actor;
        Character _character;
        NpcFall _fall;
        NpcBody _body;
        BodyGait _gait;

        // The walking style of a settler, made once and remembered until his persona or the gait tables change.
        internal static BodyGait.Style Of(NpcActor actor)
        {
            if (actor == null || actor.Def == null || actor.Zdo == null) return Plain;
            NpcPersona persona = NpcPersona.Of(actor);
            // Look runs before Ver is compared, so the check uses whatever version Look leaves
            // behind.
            BodyGait.Look();
            // The object casts make this a reference comparison: a new persona instance rebuilds
            // the style even if its values are equal.
            if (actor.GaitKept != null && (object)actor.GaitFor == (object)persona && actor.GaitVer == BodyGait.Ver)
                return actor.GaitKept;
            actor.GaitKept = Make(actor, persona);
            actor.GaitFor = persona;
            actor.GaitVer = BodyGait.Ver;
            return actor.GaitKept;
        }

        static BodyGait.Style Make(NpcActor actor, NpcPersona persona)
        {
            // Derives the roll stream from the actor's Zdo seed and two fixed constants; a zero
            // seed becomes 1 because the xorshift in Roll never leaves zero.
            uint seed = NpcKit.Seed(actor.Zdo) * 2246822519u ^ 1540483477u;
            if (seed == 0u) seed = 1u;
            // Pick uses one or two rolls depending on its branch, so rest, tilt and breath also
            // depend on which branch was taken.
            string kind = Pick(actor, persona, ref seed);
            float rest = Roll(ref seed);
            float tilt = Roll(ref seed);
            float breath = Roll(ref seed);
            // The grain comes from the raw seed, not from the roll stream.
            uint grain = NpcKit.Seed(actor.Zdo);
            if (grain == 0u) grain = 1u;
            return BodyGait.Made(kind, rest, tilt, persona.Stoop * 0.6f, breath, grain);
        }

        static string Pick(NpcActor actor, NpcPersona persona, ref uint seed)
        {
            // A forced gait wins over the Def's gait, then the backstory fact, and only then the
            // random choice.
            if (BodyGait.Known(actor.GaitForced)) return actor.GaitForced;
            if (BodyGait.Known(actor.Def.Gait)) return actor.Def.Gait;
            if (NpcBackstory.Fact(actor, "кульгає")) return "limp";
            NpcSettlers.Look look = NpcSettlers.Of(actor);
            float roll = Roll(ref seed);
            // For Age 2, a roll below 0.7 gives elder, 0.7 to 0.85 gives meek, and the rest give
            // plain.
            if (look != null && look.Age == 2)
            {
                if (roll < 0.7f) return "elder";
                if (roll < 0.85f) return "meek";
                return "plain";
            }
            // One roll is shared by the checks down to the fighter branch. For example, a roll of
            // 0.62 takes a nature gait if there is one; if not, it fails the 0.6 waddle test and
            // moves on.
            if (persona.Nature != null && persona.Nature.Gait.Length > 0 && roll < 0.65f) return persona.Nature.Gait;
            if (persona.Build >= 0.45f && roll < 0.6f) return "waddle";
            if (persona.Height >= 1.09f && persona.Build <= -0.25f && roll < 0.5f) return "spry";
            if (look != null && look.Age == 0 && roll < 0.55f) return "spry";
            // Fighters always stop here: 70% soldier and 30% plain.
            if (actor.Def.Fight == "defend" || actor.Def.Fight == "hunt")
                return roll < 0.7f ? "soldier" : "plain";
            if (persona.Bravery < 0.35f && persona.Chatty < 0.45f && roll < 0.6f) return "meek";
            // A fresh roll for the fallback: 40% plain, 20% waddle, 15% soldier, 15% meek and 10%
            // spry.
            roll = Roll(ref seed);
            if (roll < 0.4f) return "plain";
            if (roll < 0.6f) return "waddle";
            if (roll < 0.75f) return "soldier";
            if (roll < 0.9f) return "meek";
            return "spry";
        }

        // Console: "show" plays every wish in turn, a known gait name forces it, anything else prints the state.
        internal static string Force(NpcActor actor, string word)
        {
            // This is an exact, case-sensitive match, tested before the gait names.
            if (word == "show")
            {
                Shows[actor] = Time.time;
                Shown.Remove(actor);
                return actor.Name + ": показує бажання по черзі, по " + ShowFor.ToString("0") + " с: " + string.Join(", ", ShowWishes);
            }
            if (!BodyGait.Known(word))
            {
                NpcGait gait = actor.GetComponent<NpcGait>();
                string text = (gait != null ? gait.Describe(actor) : actor.Name + ": " + Of(actor).Kind) + "\nraven npc gait <хто> show | " + BodyGait.Kinds;
                Npcs.Log(text);
                return text;
            }
            // Known is tested on the raw word, but the word is stored trimmed and lowercased.
            actor.GaitForced = word.Trim().ToLowerInvariant();
            // Clearing the cache forces Make on the next Of, even though the persona and version
            // are unchanged.
            actor.GaitKept = null;
            return actor.Name + ": " + Of(actor).Kind;
        }

        /// <summary>
        /// A 32-bit xorshift with shifts 13, 17 and 5, mapped to [0, 1) in steps of 0.0001.
        /// </summary>
        static float Roll(ref uint seed)
        {
            seed ^= seed << 13;
            seed ^= seed >> 17;
            seed ^= seed << 5;
            return (float)(seed % 10000u) / 10000f;
        }

        internal static string Word(NpcActor actor)
        {
            switch (Of(actor).Kind)
            {
                case "elder": return Lang.T("ходить по-старечому, руки за спиною");
                case "soldier": return Lang.T("ступає, як вояк");
                case "spry": return Lang.T("ходить пружно");
                case "waddle": return Lang.T("ходить перевальцем");
                case "limp": return Lang.T("накульгує");
                case "meek": return Lang.T("ходить тихо, похнюпившись");
            }
            // Plain and unlisted kinds have no description.
            return "";
        }

        /// <summary>
        /// Values of zero or below are ignored. A first entry is capped at 1, and a repeated name
        /// keeps the larger value: cold 0.3 then 0.8 gives 0.8.
        /// </summary>
        internal static void Wish(Dictionary<string, float> into, string name, float strength)
        {
            if (strength <= 0f) return;
            float had;
            into[name] = into.TryGetValue(name, out had) ? Mathf.Max(had, strength) : Mathf.Min(1f, strength);
        }

        /// <summary>
        /// Reads the wishes from the last refresh and gives 0 for names that are absent.
        /// </summary>
        internal float Wished(string name)
        {
            float strength;
            return _wishes.TryGetValue(name, out strength) ? strength : 0f;
        }

        internal string Describe(NpcActor actor)
        {
            BodyGait.Style style = Of(actor);
            StringBuilder sb = new StringBuilder(actor.Name).Append(": хода ").Append(style.Kind);
            sb.Append(string.Format(CultureInfo.InvariantCulture, " · манера: вага на ногу {0:0.0}°, голова набік {1:0.0}°, дихання {2:0.0}°, зерно {3}", style.Rest, style.Tilt, style.Breath, style.Seed));
            sb.Append("\nмотор: ").Append(_gait != null ? _gait.Now(style, _now) : "-");
            sb.Append("\nсуглоби:").Append(_gait != null ? _gait.Joints() : "-")
              .Append(_body != null ? " · сидить: " + _body.SeatsNow + " (" + _body.AttachedSeen + ") · поза: " + _body.InPose : "");
            sb.Append("\nбажання:");
            if (_wishes.Count == 0) sb.Append(" немає");
            foreach (KeyValuePair<string, float> wish in _wishes)
            {
                // Wishes with no mood row are flagged in the text.
                sb.Append(' ').Append(wish.Key).Append(' ')
                  .Append(wish.Value.ToString("0.00", CultureInfo.InvariantCulture))
                  .Append(BodyGait.Mood(wish.Key) == null ? " (нема рядка mood_" + wish.Key + ")" : "");
            }
            sb.Append(string.Format(CultureInfo.InvariantCulture, "\nзараз: плечі вгору {0:0.0}°, руки {1:0.0}°, спина {2:0.00}, голова {3:0.0}°, темп ×{4:0.00}", _now.Shrug, _now.Out, _now.Stoop, _now.Head, _now.Speed));
            return sb.ToString();
        }

        void State(NpcActor actor, bool off)
        {
            // Throttles the refresh to once per second; the pose still eases every frame.
            if (Time.time < _nextState) return;
            _nextState = Time.time + 1f;
            // Cleared first so that wishes from the previous second do not linger.
            _wishes.Clear();
            Own(actor, off);
            for (int i = 0; i < Moods.Count; i++)
            {
                try
                {
                    // Each source adds through the shared dictionary; the catch keeps one failing
                    // source from stopping the rest.
                    Moods[i].Invoke(actor, _wishes);
                }
                catch (Exception e)
                {
                    if (Failed.Add(i)) Npcs.Log("gait wishes: source " + i + " failed — " + e);
                }
            }
            float since;
            if (Shows.TryGetValue(actor, out since))
            {
                // The step is the elapsed time divided by ShowFor: 13 s into a show gives step 2,
                // which is grief.
                int step = (int)((Time.time - since) / ShowFor);
                if (step >= ShowWishes.Length)
                {
                    Shows.Remove(actor);
                    Shown.Remove(actor);
                }
                else
                {
                    // During a show, everything gathered is replaced by the single show wish at
                    // full strength.
                    _wishes.Clear();
                    Wish(_wishes, ShowWishes[step], 1f);
                    int said;
                    if (!Shown.TryGetValue(actor, out said) || said != step)
                    {
                        Shown[actor] = step;
                        actor.Say(ShowWishes[step]);
                    }
                }
            }
            _want.Clear();
            foreach (KeyValuePair<string, float> wish in _wishes)
                _want.Add(BodyGait.Mood(wish.Key), wish.Value);
            // The clamp applies to the summed mix, after all wishes are added.
            _want.Clamp();
            if (actor.Owned)
                actor.Pace(Mathf.Max(SlowestPace, Of(actor).Speed * _want.Speed));
        }

        // The settler's own wishes: tiredness, hunger and mood for residents, and cold unless he stands warm or under a roof.
        void Own(NpcActor actor, bool off)
        {
            // Maps Tired from 40..100 to 0..1; a Tired of 70 gives 0.5.
            Wish(_wishes, "tired", Mathf.Clamp01((NpcToil.Tired(actor) / 100f - 0.4f) / 0.6f));
            if (NpcResident.Is(actor) && actor.Def.Settler)
            {
                float mood = NpcToil.Mood(actor) / 100f;
                Wish(_wishes, "hungry", NpcHunger.Full(actor) < 35f ? 1f : 0f);
                // Low runs from 0 at mood 0.3 to 1 at 0.15, so mood 0.2 gives about 0.67. Glad
                // runs from 0 at 0.75 to 1 at 0.85.
                Wish(_wishes, "low", Mathf.Clamp01((0.3f - mood) / 0.15f));
                Wish(_wishes, "glad", Mathf.Clamp01((mood - 0.75f) / 0.1f));
            }
            float cold = NpcPlaces.Cold();
            if (cold > 0f)
            {
                Player player = Player.m_localPlayer;
                // The check is skipped when the body is off, when it is throttled, when there is
                // no local player, or when the player is out of range; _warm then keeps its last
                // value.
                if (!off && Time.time >= _nextRoof && player != null)
                {
                    if ((player.transform.position - actor.transform.position).sqrMagnitude < RoofNear * RoofNear)
                    {
                        _nextRoof = Time.time + RoofEvery;
                        Vector3 at = actor.transform.position;
                        // Warm means inside a heat area within 0.5 m, or under a roof tested 1.6 m
                        // above the feet.
                        _warm = EffectArea.IsPointInsideArea(at, EffectArea.Type.Heat, 0.5f) != null || NpcToil.Roof(at + Vector3.up * 1.6f);
                    }
                }
                if (_warm) cold = 0f;
            }
            Wish(_wishes, "cold", cold);
        }

        void Ease(float dt)
        {
            // Every channel moves at dt·0.5 times its own factor, for example Head at 7 and Speed
            // at 0.25 per second.
            float step = dt * 0.5f;
            _now.Speed = Mathf.MoveTowards(_now.Speed, _want.Speed, step * 0.5f);
            _now.Stoop = Mathf.MoveTowards(_now.Stoop, _want.Stoop, step * 0.6f);
            _now.Head = Mathf.MoveTowards(_now.Head, _want.Head, step * 14f);
            _now.Swing = Mathf.MoveTowards(_now.Swing, _want.Swing, step);
            _now.Bob = Mathf.MoveTowards(_now.Bob, _want.Bob, step * 0.02f);
            _now.Shrug = Mathf.MoveTowards(_now.Shrug, _want.Shrug, step * 24f);
            _now.Out = Mathf.MoveTowards(_now.Out, _want.Out, step * 20f);
            _now.Shoulders = Mathf.MoveTowards(_now.Shoulders, _want.Shoulders, step * 14f);
            _now.Rest = Mathf.MoveTowards(_now.Rest, _want.Rest, step * 4f);
            _now.Breath = Mathf.MoveTowards(_now.Breath, _want.Breath, step * 2f);
        }

        void Awake()
        {
            _actor = GetComponent<NpcActor>();
            _character = GetComponent<Character>();
            _body = GetComponent<NpcBody>();
            // Without a Character there is no gait, and Pose returns at once.
            if (_character != null) _gait = new BodyGait(this, _character);
        }

        internal static bool Stale(Transform hips, Animator anim)
        {
            return BodyGait.Stale(hips, anim);
        }

        bool Falling()
        {
            // The component is cached once found; while it is missing, the lookup repeats on every
            // call.
            if (_fall == null) _fall = GetComponent<NpcFall>();
            return _fall != null && _fall.Busy;
        }

        internal void Pose()
        {
            if (_actor == null || _character == null || _gait == null || _actor.Def == null || _actor.Zdo == null || !_gait.Ready()) return;
            BodyGait.Style style = Of(_actor);
            bool seated = _body != null && _body.SeatsNow;
            bool inPose = _body != null && _body.InPose;
            // off: something else drives the body (attached, a clip, an attack, a fall, an emote, death)
            bool off = _body != null && (_body.AttachedSeen.Length > 0 && !seated || _body.ClipBusy && !inPose)
                || _character.InAttack() || NpcVitals.IsDown(_actor)
                || Falling()
                || _actor.Zdo.GetString(ZDOVars.s_emote, "").Length > 0 && !seated
                || _character.IsDead();
            State(_actor, off);
            Ease(Time.deltaTime);
            // The pose uses the eased _now.Speed, while actor.Pace in State uses the target
            // _want.Speed.
            _gait.Pose(style, NpcPersona.Of(_actor).Walk * Mathf.Max(SlowestPace, style.Speed * _now.Speed), _now, off, seated || inPose, inPose);
        }

        internal string Trace()
        {
            return _gait == null ? "" : _gait.Trace();
        }

        internal float HeadDown
        {
            // Reads 0 when no gait was created.
            get { return _gait == null ? 0f : _gait.HeadDown; }
        }
    }
}
