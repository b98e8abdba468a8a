/*
 * Attaches to every spawned NPC body and ties its networked object, its template definition, its
 * looks, its gear and its mind together. Awake reads the template id from the ZDO, registers the
 * RPCs and applies the definition. Update runs on every game: each half second it rebinds if the
 * stored id or traits have changed. On the owning game only, it also prepares, dresses and starts
 * the mind, runs the habits and tick hooks, and publishes the status string to the ZDO. Spoken
 * lines go out to everybody, while orders and acts go to the owner; they wait briefly when there
 * is no owner and are passed on once, with a marker, when they reach a game that does not run the
 * body. Static hook lists let other parts veto, extend or replace behaviour, and a static ledger
 * returns an item paid for an act when the owner reports the act not done or never answers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace WeldaVex
{
    // the npc's body: a human in every mod that knows about humans, and only then.
    // it knows how it looks, what it wears, and what it knows of the world, and says it
    // by the words written down for it. A creature is not this and does not get it.
    internal sealed class NpcActor : MonoBehaviour, Hoverable, Interactable
    {
        // every npc in the world, from the moment its body wakes up — so a mind that
        // wants one of its own (a body's "useful" support, a worker's hand) finds it
        // wherever it stands, without staying on its HEAD to do so.
        internal static readonly List<NpcActor> Live = new List<NpcActor>();
        /// <summary>
        /// Maps the Humanoid to its actor so the static entry points (Of, Immortal, Armoured, Hit)
        /// can go from a Character to the actor; filled in Awake only when a Humanoid is present,
        /// and cleared in OnDestroy.
        /// </summary>
        private static readonly Dictionary<Character, NpcActor> ByBody = new Dictionary<Character, NpcActor>();
        /// <summary>
        /// Hashed with GetStableHashCode so every game computes the same ZDO key; the owner keeps
        /// the mind's Describe() text here for the other games to read.
        /// </summary>
        internal static readonly int KStatus = "RavenWatch_npcStatus".GetStableHashCode();
        /// <summary>
        /// Rounded armor total written by Dress; it starts at -1 when absent, so the first Dress
        /// always writes it.
        /// </summary>
        internal static readonly int KArmor = "RavenWatch_npcArmor".GetStableHashCode();

        /// <summary>
        /// One string broadcast to everybody; a line that starts with Mark is shown as weighty, and
        /// RPC_Say strips the Mark off again.
        /// </summary>
        private const string RpcSay = "RavenWatch_NpcSay";
        private const string RpcSpeak = "RavenWatch_NpcSpeak"; // a line with WHO it is said to: it
        // stands to that one. Everyone else hears it (there is no other way for the words to
        // cross from the owner's game to each of our games), and the one it is for also
        // learns WHO it was for — so a line for «the one killed around here» knows who
        // it means even though none of the words name him (a dialogue needs to).

        private const string RpcOrder = "RavenWatch_NpcOrder";
        /// <summary>
        /// Carries the ZDOID of the player who pressed use to the owning game, which then runs
        /// Talk.
        /// </summary>
        private const string RpcTalk = "RavenWatch_NpcTalk";
        /// <summary>
        /// Broadcast with a position so every game plays the vanish effect at the same spot.
        /// </summary>
        private const string RpcAppear = "RavenWatch_NpcAppear";
        /// <summary>
        /// Internal so ActTo can route an act by ZDO uid without holding an actor.
        /// </summary>
        internal const string RpcAct = "RavenWatch_NpcAct";
        /// <summary>
        /// Each entry must return true before the owner dresses the body; Prepare stops at the
        /// first false or exception, and because _prepared stays false it asks again on the next
        /// frame.
        /// </summary>
        internal static readonly List<Func<NpcActor, bool>> BeforeDressed = new List<Func<NpcActor, bool>>();
        // Half a minute of leaving a part alone, for this body, when it raised —
        // a broken part is logged and left alone, not raised again on the next
        // pass of that same loop.
        private const float HookPause = 30f;
        /// <summary>
        /// Run on the owning game inside Remove, after ownership is claimed and before the puff and
        /// the network destroy.
        /// </summary>
        internal static readonly List<Action<NpcActor>> Removed = new List<Action<NpcActor>>();
        /// <summary>
        /// Run in OnDestroy on every game, whether the body was removed or only unloaded out of
        /// range.
        /// </summary>
        internal static readonly List<Action<NpcActor>> Unloaded = new List<Action<NpcActor>>();
        /// <summary>
        /// Per body, it maps a failed hook delegate to the Time.time until which Run, Prepare and
        /// HookOff skip it; it is created on the first failure.
        /// </summary>
        private Dictionary<Delegate, float> _hookOff;

        /// <summary>
        /// Each entry returns a hearing distance; RPC_Say takes the largest of these and 25 m.
        /// </summary>
        internal static readonly List<Func<NpcActor, float>> HeardFrom = new List<Func<NpcActor, float>>();
        private const string Mark = "\u200B";     // a sign at the start of what is heard
        // whom the reply is to tells the two of them apart without a new piece of
        // data: «^» at the start of the text means it was already sent on once.
        private const string SentOn = "^";
        /// <summary>
        /// Both are filled only by Dress, which runs on the owner; on a game that never dressed
        /// this body they stay at zero and default, and Armoured applies whatever is here.
        /// </summary>
        private float _armor;
        private HitData.DamageModifiers _armorMods; // the resistances of what it wears
        /// <summary>
        /// Run every frame, but only on the owning game and only when a mind is present.
        /// </summary>
        internal static readonly List<Action<NpcActor>> Ticks = new List<Action<NpcActor>>();
        /// <summary>
        /// Run every frame on every game, for any body that has a Humanoid and a known definition.
        /// </summary>
        internal static readonly List<Action<NpcActor>> Everywhere = new List<Action<NpcActor>>();

        /// <summary>
        /// Keyed by the first word of an act string; the handler receives all the split words,
        /// including that first one.
        /// </summary>
        internal static readonly Dictionary<string, Action<NpcActor, string[]>> Acts =
            new Dictionary<string, Action<NpcActor, string[]>>();

        /// <summary>
        /// Immortal consults Unhurt first (any true makes the body unhurtable); Hurtable is asked
        /// only for a non-mortal definition (any true makes it hurtable).
        /// </summary>
        internal static readonly List<Func<NpcActor, bool>> Unhurt = new List<Func<NpcActor, bool>>();
        internal static readonly List<Func<NpcActor, bool>> Hurtable = new List<Func<NpcActor, bool>>();
        /// <summary>
        /// Seconds the Animator is advanced in Start, so the body skips its wake-up animation.
        /// </summary>
        internal static float WakeSkip = 2f;

        private static readonly int PerfActor = NpcPerf.Id("actor (кадр)");
        private static readonly int PerfHabits = NpcPerf.Id("habits (звички, день мешканця)");

        /// <summary>
        /// WeightyColor wraps the bubble text of a weighty line; WeightyFar multiplies its hearing
        /// distance, so 25 m becomes 40 m.
        /// </summary>
        internal static string WeightyColor = "#FFB75E";
        internal static float WeightyFar = 1.6f;
        /// <summary>
        /// Another speaker whose held floor lies within FloorRadius blocks a line; FloorGap is the
        /// pause added after each line's reading time.
        /// </summary>
        internal static float FloorRadius = 8f;
        internal static float FloorGap = 0.8f;
        /// <summary>
        /// How long a blocked Event line may wait for the floor before SayWaiting drops it.
        /// </summary>
        internal static float WaitMost = 15f;
        /// <summary>
        /// Shared by all actors, one entry per speaker; Hold trims the oldest entry once the list
        /// holds more than 64, so it never grows past 65.
        /// </summary>
        private static readonly List<Floor> Floors = new List<Floor>();
        /// <summary>
        /// WaitFor is how long a queued order or act waits for an owner, and it also widens the
        /// window in FromOwner to WaitFor + 10 s; WaitStep is the retry interval of SendWaiting.
        /// </summary>
        internal static float WaitFor = 10f;
        internal static float WaitStep = 0.5f;

        /// <summary>
        /// The first HoverInstead result that is not null replaces the whole hover text; marks and
        /// then lines are appended after the name in list order.
        /// </summary>
        internal static readonly List<Func<NpcActor, string>> HoverInstead = new List<Func<NpcActor, string>>();
        internal static readonly List<Func<NpcActor, string>> HoverMarks = new List<Func<NpcActor, string>>();
        internal static readonly List<Func<NpcActor, string>> HoverLines = new List<Func<NpcActor, string>>();
        /// <summary>
        /// The first entry that returns a value ends Interact with that value; null passes the use
        /// on to the next entry and then to the normal talk.
        /// </summary>
        internal static readonly List<Func<NpcActor, Player, bool?>> UseInstead = new List<Func<NpcActor, Player, bool?>>();

        /// <summary>
        /// Seconds the paying game waits for the owner's answer before GiveBack returns the item.
        /// </summary>
        internal static float PaidWait = 25f;
        /// <summary>
        /// Static and kept on the paying game: one entry per item taken in Pay, matched to the
        /// owner's answer by N.
        /// </summary>
        private static readonly List<Paid> _paid = new List<Paid>();
        private static int _paidN;
        /// <summary>
        /// Set by NotDone, or by DoAct when an act cannot run; RunPaid clears it before and after
        /// the paid act to learn whether that act did anything.
        /// </summary>
        private static bool _notDone;
        /// <summary>
        /// Records which ZRoutedRpc instance RpcPaid was registered on, so a new instance gets its
        /// own registration.
        /// </summary>
        private static ZRoutedRpc _paidRpcOn;
        /// <summary>
        /// Session id of the game an act came from, valid only while RPC_Act runs DoAct; it is 0
        /// when the act started on this game.
        /// </summary>
        private static long _actFrom;

        private const int WordsMost = 16; // most sent-on lines one owner keeps; a game
        // that never comes back must not let them pile up here forever.
        private const string PaidWord = "paid";
        /// <summary>
        /// Routed back to the paying game with the ledger number and whether the act was done.
        /// </summary>
        private const string RpcPaid = "RavenWatch_NpcPaid";
        private ZNetView _nv;
        private Humanoid _body;
        private NpcMind _mind;
        private NpcDef _def;
        /// <summary>
        /// Cleared by OwnerChanged, Rebind and Redress; Update0 then dresses again on the next
        /// frame once the body is owned and prepared.
        /// </summary>
        private bool _dressed;
        /// <summary>
        /// Once the mind's Default returns true it is not called again, until this flag is cleared.
        /// </summary>
        private bool _minded;   // the mind's own part stood up for this body
        private bool _wasOwned; // held, last slow pass: a change of hands gives its look and gait back
        /// <summary>
        /// Interact sets this 1.5 s ahead on each accepted press, so repeated presses within that
        /// time are ignored.
        /// </summary>
        private float _nextSay;
        private float _nextRules;
        /// <summary>
        /// Hit fires the "hit" rule at most once every 3 s.
        /// </summary>
        private float _nextHitRule;
        /// <summary>
        /// Staggered per body in Awake and then advanced by 0.5 s after each rebind check.
        /// </summary>
        private float _nextBind;
        private float _nextStatus;
        private float _nextHeal;
        /// <summary>
        /// Becomes true only when every BeforeDressed hook passes; after that it is never reset.
        /// </summary>
        private bool _prepared;

        internal int Stared;

        internal HashSet<string> StoryFacts;
        internal string StoryFactsOf;

        internal bool EyesOn;
        internal float EyesLook;
        internal float EyesFar;
        internal float NextRemark;
        internal float NextLook;
        internal float StareAgain;
        /// <summary>
        /// These caches are filled the first time their property is read; a destroyed component
        /// compares equal to null in Unity, so it is looked up again.
        /// </summary>
        private NpcSpeech _speechL;
        private NpcBody _bodyL;

        // resident life (worldgen settlers + shelter authorship).
        private NpcResident _resident;

        private NpcVitals _vitalsL;
        private NpcGear _gearL;
        private NpcHunger _hungerL;
        private NpcWorker _workerL;

        internal NpcSettlers.Look LookKept;
        internal BodyGait.Style GaitKept;
        internal NpcPersona GaitFor; // which persona the gait was copied for
        internal int GaitVer;

        internal NpcPersona PersonaKept;
        internal NpcDef     PersonaFor;
        internal uint       PersonaSeed;
        internal string     PersonaWritten;
        internal string     PersonaLookRaw;
        internal string     PersonaTraitsRaw;

        internal string LookRaw = "";
        internal string GaitForced = "";
        internal string PersonaStory = "";
        /// <summary>
        /// The id and traits string that Rebind last read; Update0 compares them with the ZDO every
        /// half second and rebinds on any change.
        /// </summary>
        private string _seenId = "";
        private string _seenTraits = "";

        // what the trait changes on this body are measured AGAINST: what the def had,
        // and was GIVEN here — kept that way so no totals doubles
        float _walk0, _speed0, _run0;
        /// <summary>
        /// Becomes true once NpcKit.Heal returns true; until then the owner calls it again every 5
        /// s.
        /// </summary>
        bool _healed;

        /// <summary>
        /// A single Event line held back by a taken floor; a newer one replaces it, and SayWaiting
        /// says it as weighty once the floor is free.
        /// </summary>
        string _waitText;           // what the body wants to SAY and could not, because the floor was taken
        Player _waitTo;
        float _waitUntil;
        /// <summary>
        /// Next time SendWaiting may try the queue, WaitStep apart.
        /// </summary>
        float _nextWaiting;
        // the owner THIS game had seen before the current one, and when — a sent-on
        // act is taken from it only while that is recent
        long _ownerNow, _ownerBefore;
        /// <summary>
        /// Time of the last owner change; FromOwner trusts _ownerBefore only within WaitFor + 10 s
        /// of it.
        /// </summary>
        float _ownerAt;
        /// <summary>
        /// Orders and acts kept for an owner while the ZDO has none; ToOwner caps this at
        /// WordsMost, and each entry expires after WaitFor.
        /// </summary>
        private readonly List<Waiting> _waiting = new List<Waiting>();

        /// <summary>
        /// The owner reads its mind live; every other game reads the text the owner last published,
        /// which is refreshed at most every 3 s times NpcClock.Slow.
        /// </summary>
        internal string StatusNow { get { return Owned && _mind != null ? _mind.Describe() : Zdo != null ? Zdo.GetString(KStatus, "") : ""; } }
        /// <summary>
        /// Splits the status at the first ": " into a name and the rest, and translates the name
        /// and the part of the rest before " (" while keeping the parenthesis as it is. For
        /// example, if WithoutLayer leaves "guard: patrol (north)", the result is T("guard") + ": "
        /// + T("patrol") + " (north)", which Form then resolves. A colon at index 0 counts as no
        /// name.
        /// </summary>
        internal string StatusText
        {
            get
            {
                string status = StatusNow;
                if (string.IsNullOrEmpty(status)) return status;
                status = NpcMind.WithoutLayer(status);
                int colon = status.IndexOf(": ", StringComparison.Ordinal);
                string name = colon > 0 ? Lang.T(status.Substring(0, colon)) + ": " : "";
                string rest = colon > 0 ? status.Substring(colon + 2) : status;
                int paren = rest.IndexOf(" (", StringComparison.Ordinal);
                return Form(name + (paren > 0 ? Lang.T(rest.Substring(0, paren)) + rest.Substring(paren) : Lang.T(rest)));
            }
        }
        // the id of the template whose look and def are on this body now. The owner's
        // game creates a body and NAMES it before any mod here gets to read or change
        // it, so the look and the defaults are made for what it was named when it
        // appeared (Npcs.Spawn already passes them); when the name is changed after
        // that — by the host's command, by a mod's part — they are decided over for
        // THAT name (Rebind), once, when the name stands.
        internal string Id { get { return _def != null ? _def.Id : ""; } }
        internal string Tag { get { return Zdo != null ? Zdo.GetString(Npcs.KTag, "") : ""; } }
        /// <summary>
        /// Null whenever the view is missing or no longer valid; every caller in this class checks
        /// for that.
        /// </summary>
        internal ZDO Zdo
        {
            get { return _nv != null && _nv.IsValid() ? _nv.GetZDO() : null; }
        }

        /// <summary>
        /// Returns null for a null Character or one that is not a registered NPC body.
        /// </summary>
        internal static NpcActor Of(Character c)
        {
            NpcActor a;
            return c != null && ByBody.TryGetValue(c, out a) ? a : null;
        }

        // ONE place that says a body is not takeable: making people immortal from
        // outside (Realism's one bit) must not let an npc be the thing they go for.
        // ask the ROLE, not this one body: «found by the role we search on»
        // is written to hold for every one of a role, present already or not.
        internal static bool Immortal(Character c)
        {
            // A null or unknown Character is not made immortal here. Otherwise, any Unhurt hook
            // returning true wins first; a body with no definition is immortal; a mortal
            // definition is hurtable; otherwise it is hurtable only if some Hurtable hook says so.
            NpcActor a;
            if (c == null || !ByBody.TryGetValue(c, out a) || a == null) return false;
            for (int i = 0; i < Unhurt.Count; i++) if (Unhurt[i](a)) return true;
            if (a._def == null) return true;
            if (a._def.Mortal) return false;
            for (int i = 0; i < Hurtable.Count; i++) if (Hurtable[i](a)) return false;
            return true;
        }

        internal NpcDef Def { get { return _def; } }
        internal NpcMind Mind { get { return _mind; } }
        internal NpcBody Body { get { return _bodyL != null ? _bodyL : (_bodyL = GetComponent<NpcBody>()); } }
        internal NpcSpeech Speech { get { return _speechL != null ? _speechL : (_speechL = GetComponent<NpcSpeech>()); } }
        internal NpcVitals Vitals { get { return _vitalsL != null ? _vitalsL : (_vitalsL = GetComponent<NpcVitals>()); } }
        internal NpcGear Gear     { get { return _gearL   != null ? _gearL   : (_gearL   = GetComponent<NpcGear>()); } }
        internal NpcHunger Hunger { get { return _hungerL != null ? _hungerL : (_hungerL = GetComponent<NpcHunger>()); } }
        internal NpcWorker Worker { get { return _workerL != null ? _workerL : (_workerL = GetComponent<NpcWorker>()); } }
        /// <summary>
        /// True only on the game that owns the ZDO; most of the behaviour in Update0 is gated on
        /// it.
        /// </summary>
        internal bool Owned { get { return _nv != null && _nv.IsValid() && _nv.IsOwner(); } }
        internal NpcResident Resident => _resident;
        /// <summary>
        /// Uses the settlers' name when it is not empty, otherwise the definition's name, otherwise
        /// the Id.
        /// </summary>
        internal string Key { get { string key = NpcSettlers.NameOf(this); return key.Length > 0 ? key : (_def != null ? _def.Name : Id); } } // «a nickname» or —
        /// <summary>
        /// A key equal to the Id is shown raw; any other key goes through Lang.T.
        /// </summary>
        internal string Name { get { string key = Key; return key == Id ? key : Lang.T(key); } }
        internal static string Shown(string key) { return string.IsNullOrEmpty(key) ? "" : Lang.T(key); }
        /// <summary>
        /// For an Id "guard" with a key "Old", this gives guard «Old»; when the key is the Id, only
        /// the Id is shown.
        /// </summary>
        internal string Who { get { string key = Key; return key == Id ? Id : Id + " «" + key + "»"; } }
        /// <summary>
        /// Model 1 counts as female; the settlers' look, when present, overrides the definition.
        /// </summary>
        internal bool Female
        {
            get
            {
                NpcSettlers.Look look = NpcSettlers.Of(this);
                return look != null ? look.Model == 1 : _def != null && _def.Model == 1;
            }
        }

        // «he|she»: the one in the vocabulary by who this body is.
        static readonly System.Text.RegularExpressions.Regex Forms = new System.Text.RegularExpressions.Regex(@"(\S+)\|(\S+)");

        /// <summary>
        /// Returns at once when there is no pipe; Female is read once and then applied to every
        /// match.
        /// </summary>
        internal string Form(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('|') < 0) return s;
            bool f = Female;
            return Forms.Replace(s, m => PickForm(m.Value, m.Groups[1].Value, m.Groups[2].Value, f));
        }

        /// <summary>
        /// Alternatives that contain a brace are left alone, so a {placeholder} is not split.
        /// Leading punctuation of the first form and trailing punctuation of the second are shared:
        /// "(he|she)" matches "(he" and "she)", so hs = 1 and se = 3. Female gives "(" + "she)" =
        /// "(she)"; male gives "(he" + ")" = "(he)". A plain "he|she" gives "she" or "he".
        /// </summary>
        static string PickForm(string all, string he, string she, bool female)
        {
            if (all.IndexOf('{') >= 0 || all.IndexOf('}') >= 0) return all;
            int hs = 0;
            while (hs < he.Length && !char.IsLetterOrDigit(he[hs])) hs++;
            int se = she.Length;
            while (se > 0 && !char.IsLetterOrDigit(she[se - 1])) se--;
            if (female) return (she.Length > 0 && char.IsLetterOrDigit(she[0]) ? he.Substring(0, hs) : "") + she;
            return he + (he.Length > 0 && char.IsLetterOrDigit(he[he.Length - 1]) ? she.Substring(se) : "");
        }

        /// <summary>
        /// One entry per speaking actor: where it spoke and until when others near it must keep
        /// quiet.
        /// </summary>
        private sealed class Floor
        {
            public NpcActor Who;
            public Vector3 At;
            /// <summary>
            /// Rpc and Payload are sent as they are once an owner exists; Until is the time after
            /// which the entry is dropped.
            /// </summary>
            public float Until; // told NOT to use the floor until (includes the long hold)
        }

        private sealed class Waiting
        {
            public string Rpc;
            public string Payload;
            public float Until;
        }

        /// <summary>
        /// N matches the number inside "paid N act"; Thing is a one-item clone kept for GiveBack;
        /// Whom is the Id used in log lines.
        /// </summary>
        private sealed class Paid
        {
            public int N;
            public ItemDrop.ItemData Thing;
            public float Until;
            public string Act;
            public string Whom;
        }

        /// <summary>
        /// Over ignores the floor; Event waits up to WaitMost for it and is weighty; Unasked is
        /// simply dropped when the floor is taken.
        /// </summary>
        internal enum Voice
        {
            Over = 0,
            Event = 1,
            Unasked = 2,
        }

        /// <summary>
        /// Skipped for a definition marked Odin; otherwise the wake-up flag is turned off and the
        /// animator is advanced by WakeSkip seconds at once.
        /// </summary>
        void Start()
        {
            if (_def != null && _def.Odin) return;

            var anim = GetComponentInChildren<Animator>();
            if (anim == null) return;
            anim.SetBool("wakeup", false);
            anim.Update(WakeSkip);
        }

        /// <summary>
        /// Played by Puff at a given position; an empty list plays nothing.
        /// </summary>
        public EffectList m_vanish = new EffectList();
        internal string LastRemark = "";
        /// <summary>
        /// Starts at -1 so the first Habits pass always fires a "day" or "night" rule for a body
        /// that is not a resident.
        /// </summary>
        int _daySeen = -1;
        /// <summary>
        /// Players already greeted by the "near" rule; an id leaves only once that player is more
        /// than 4 m past the rule's range, so someone standing at the edge is not greeted again and
        /// again.
        /// </summary>
        readonly List<ZDOID> _near = new List<ZDOID>();

        void Awake()
        {
            // A body whose ZDO is not valid here returns below before any RPC is registered and
            // before it joins Live or ByBody.
            _nv = GetComponent<ZNetView>();
            _body = GetComponent<Humanoid>();
            _mind = GetComponent<NpcMind>();
            _resident = GetComponent<NpcResident>();

            ZDO z = Zdo;
            if (z == null) return;
            string id = z.GetString(Npcs.KId, "");
            if (id.Length == 0 && Npcs.NextId.Length > 0)
            {
                // came from our own spawn: the name and the starting home travel in the
                // same breath, because the look and the defaults are decided after
                // this and have to know which name the body has
                id = Npcs.NextId;
                z.Set(Npcs.KId, id);
            }
            // An id with no definition leaves _def null, and most of Update0 and Interact then do
            // nothing for this body.
            _def = NpcDefs.Find(id);
            NpcKit.Born(z, _def);
            if (_def == null) Npcs.Log("an npc «" + id + "» with no template here (another version?): it stands still");

            // Registered on the view itself, so the handlers run on whichever game receives the
            // call, owner or not.
            _nv.Register<string>(RpcSay, RPC_Say);
            _nv.Register<string, ZDOID>(RpcSpeak, RPC_Speak);
            _nv.Register<string>(RpcOrder, RPC_Order);
            _nv.Register<ZDOID>(RpcTalk, RPC_Talk);
            _nv.Register<string>(RpcAct, RPC_Act);
            _nv.Register<Vector3>(RpcAppear, RPC_Appear);
            // the puff of leaving, made FOR everybody around — a body taken away must
            // not simply be one that is no longer standing where people remember it

            if (_body != null)
            {
                ByBody[_body] = this;
                // The prefab speeds are captured before ApplyDef, which always multiplies from
                // these bases, so calling it again does not compound.
                _walk0 = _body.m_walkSpeed;
                _speed0 = _body.m_speed;
                _run0 = _body.m_runSpeed;
                ApplyDef();
            }
            _seenId = id;
            _seenTraits = NpcLevers.Traits(this);
            // Staggers the bodies so they do not all check on the same frame: a phase of 0.4 puts
            // the first bind and rules check 0.2 s ahead and the first status write 1.2 s ahead.
            float phase = NpcClock.Phase(this);
            _nextBind = Time.time + phase * 0.5f;
            _nextRules = Time.time + phase * 0.5f;
            _nextStatus = Time.time + phase * 3.0f;
            Live.Add(this);
        }

        /// <summary>
        /// Walking uses the persona walk times the current pace, and the base speed uses half of
        /// that plus one half. With a persona walk of 1.2, a pace of 1 and definition factors of 1,
        /// walking is 1.2 times the base and m_speed is 1.1 times the base; running uses only the
        /// definition factors.
        /// </summary>
        internal void ApplyDef()
        {
            if (_body == null || _def == null) return;
            _body.m_name = Name;
            _body.m_health = _def.Health;
            float p = NpcPersona.Of(this).Walk * _pace;
            _body.m_walkSpeed = _walk0 * _def.Speed * _def.Walk * p;
            _body.m_speed = _speed0 * _def.Speed * (0.5f + p * 0.5f);
            _body.m_runSpeed = _run0 * _def.Speed * _def.Run;
        }

        // A society's own gait (NpcBody.GaitLabel): a queue walks THE QUEUE's pace,
        // a pilgrim too — without being slower than a trot and without overtaking one
        // of his own, so mind and society set one number and overwrite it, instead of
        // each multiplying their own into the movement.
        private float _pace = 1f;

        /// <summary>
        /// Clamped to 0.5–1.4, so Pace(2) sets 1.4; a change under 0.01 is ignored, so calling it
        /// every frame does not re-apply the definition.
        /// </summary>
        internal void Pace(float mul)
        {
            mul = Mathf.Clamp(mul, 0.5f, 1.4f);
            if (Mathf.Abs(mul - _pace) < 0.01f) return;
            _pace = mul;
            ApplyDef();
        }

        /// <summary>
        /// The seen id and traits are updated even when the id has no definition, so Update0 does
        /// not retry every half second; an unknown id keeps the old definition. A changed
        /// definition on the owner forces a redress and a new fight setting at the Routine layer.
        /// </summary>
        internal void Rebind()
        {
            ZDO z = Zdo;
            if (z == null) return;
            string id = z.GetString(Npcs.KId, "");
            _seenId = id;
            _seenTraits = NpcLevers.Traits(this);
            NpcDef def = NpcDefs.Find(id);
            if (def == null) return;
            bool changed = def != _def;
            _def = def;
            ApplyDef();
            if (changed && Owned)
            {
                _dressed = false;
                if (_mind != null) _mind.Do("fight " + NpcNature.FightNow(this), NpcMind.Layer.Routine);
                Npcs.Log(Id + ": became " + id);
            }
        }

        /// <summary>
        /// Runs on every game when the component goes away; any orders or acts still queued for an
        /// owner are lost at that point.
        /// </summary>
        void OnDestroy()
        {
            Live.Remove(this);
            if (_waiting.Count > 0)
                Npcs.Log(Id + ": gone from this game with " + _waiting.Count + " words still waiting for its owner — dropped");
            Run(Unloaded);
            if (_body != null) ByBody.Remove(_body);
        }

        /// <summary>
        /// Returns false on the first hook that is paused, returns false or throws; a throwing hook
        /// is paused for HookPause seconds for this body.
        /// </summary>
        private bool Prepare()
        {
            for (int i = 0; i < BeforeDressed.Count; i++)
            {
                Func<NpcActor, bool> part = BeforeDressed[i];
                if (HookOff(part)) return false;
                try
                {
                    if (!part(this)) return false;
                }
                catch (Exception e)
                {
                    HookFailed(part, e);
                    return false;
                }
            }
            return true;
        }

        private bool HookOff(Delegate d)
        {
            float until;
            return _hookOff != null && _hookOff.TryGetValue(d, out until) && Time.time < until;
        }

        /// <summary>
        /// The pause is per body and per delegate, so one broken hook does not stop the others, and
        /// it is logged only when it fails, not on each skipped pass.
        /// </summary>
        private void HookFailed(Delegate d, Exception e)
        {
            if (_hookOff == null) _hookOff = new Dictionary<Delegate, float>();
            _hookOff[d] = Time.time + HookPause;
            Npcs.Log(Id + ": part «" + d.Method.DeclaringType.Name + "." + d.Method.Name + "» failed, left alone " + HookPause + " s: " + e);
        }

        /// <summary>
        /// Every hook runs in list order; one that throws is paused and the rest still run on the
        /// same pass.
        /// </summary>
        private void Run(List<Action<NpcActor>> parts)
        {
            for (int i = 0; i < parts.Count; i++)
            {
                Action<NpcActor> part = parts[i];
                if (HookOff(part)) continue;
                try { part(this); }
                catch (Exception e) { HookFailed(part, e); }
            }
        }

        /// <summary>
        /// Wraps the whole frame in the NpcPerf timer for actors.
        /// </summary>
        void Update()
        {
            long t = NpcPerf.Now();
            Update0();
            NpcPerf.Add(PerfActor, t);
        }

        /// <summary>
        /// Queued speech, messages for the owner and the paid ledger are served before any
        /// definition check. Then come ownership tracking and the half-second rebind; with no
        /// definition the frame ends there. A body without a Humanoid only turns toward players.
        /// </summary>
        private void Update0()
        {
            if (_waitText != null && Owned) SayWaiting();
            if (_waiting.Count > 0) SendWaiting();
            if (_paid.Count > 0) PaidTick();

            ZDO z = Zdo;
            long owner = z != null ? z.GetOwner() : 0L;
            // _ownerBefore takes only a nonzero previous owner, so a gap with no owner between two
            // games still remembers the last real one.
            if (owner != _ownerNow)
            {
                if (_ownerNow != 0L) _ownerBefore = _ownerNow;
                _ownerNow = owner;
                _ownerAt = Time.time;
            }

            if (Time.time >= _nextBind)
            {
                _nextBind = Time.time + 0.5f;
                ZDO zb = Zdo;
                if (zb != null && (zb.GetString(Npcs.KId, "") != _seenId || NpcLevers.Traits(this) != _seenTraits))
                    Rebind();
                if (_body != null && _def != null && _body.m_name != Name) _body.m_name = Name;
                if (!_healed && Owned && Time.time >= _nextHeal)
                {
                    _nextHeal = Time.time + 5f;
                    _healed = NpcKit.Heal(this);
                }
            }
            if (_def == null) return;

            if (_body != null)
            {
                // Order matters: hooks must pass before Dress, and an ownership change clears
                // _dressed so the new owner dresses on this same frame.
                if (!_prepared && Owned) _prepared = Prepare();
                if (Owned != _wasOwned)
                {
                    _wasOwned = Owned;
                    OwnerChanged(Owned);
                }
                if (!_dressed && Owned && _prepared) Dress();
                if (!_minded && Owned && _mind != null)
                {
                    _minded = _mind.Default(NpcNature.Manner(this));
                    if (_minded) NpcNature.SyncFight(this);
                }
                // Only on the owner, only when the rules time has come and only when NpcClock.Take
                // returns true; a throw from Habits pauses them for HookPause seconds.
                if (Owned && Time.time >= _nextRules && NpcClock.Take())
                {
                    _nextRules = Time.time + 0.5f * NpcClock.Slow(this);
                    long t = NpcPerf.Now();
                    try
                    {
                        Habits();
                    }
                    catch (Exception e)
                    {
                        _nextRules = Time.time + HookPause;
                        Npcs.Log(Id + ": its habits failed, left alone " + HookPause + " s: " + e);
                    }
                    NpcPerf.Add(PerfHabits, t);
                }
                if (Owned && _mind != null) Run(Ticks);
                // Written only when the text differs, so an unchanged status does not touch the
                // ZDO.
                if (Owned && _mind != null && Time.time >= _nextStatus)
                {
                    _nextStatus = Time.time + 3f * NpcClock.Slow(this);
                    ZDO zs = Zdo;
                    string status = _mind.Describe();
                    if (zs != null && zs.GetString(KStatus, "") != status) zs.Set(KStatus, status);
                }
                Run(Everywhere);
            }
            else
            {
                // A body without a Humanoid turns toward the nearest player within HookPause
                // metres.
                Face();
            }
        }

        /// <summary>
        /// On gaining ownership, the body is marked for dressing again and NpcKit.Born runs again
        /// for the ZDO; any level other than 1 is reset to 1, and the mind and the body each hear
        /// of the change.
        /// </summary>
        private void OwnerChanged(bool here)
        {
            Npcs.Log(Id + " «" + Name + "»: run " + (here ? "here now" : "by another game now")
                + (Body != null && Body.Attached ? " (seated)" : "")
                + (_mind != null && _mind.Current != null ? ", doing " + _mind.Describe() : ""));
            if (here)
            {
                _dressed = false;
                NpcKit.Born(Zdo, _def);
            }
            if (here && _body != null && _body.GetLevel() != 1)
            {
                Npcs.Log(Id + " «" + Name + "»: had " + (_body.GetLevel() - 1) + " star(s) from another mod — a person has none");
                _body.SetLevel(1);
            }
            if (_mind != null) _mind.OwnerChanged(here);
            if (Body != null) Body.OwnerChanged(here);
        }

        /// <summary>
        /// _dressed is set first, so a throw inside the try is logged and not retried every frame.
        /// The look or the definition is written to the ZDO, all slots and the inventory are
        /// cleared, and the listed items are rebuilt, offered to NpcGear.Choose and equipped. Armor
        /// is then summed from the worn clothes.
        /// </summary>
        private void Dress()
        {
            _dressed = true;
            ZDO z = Zdo;
            if (z == null || _body == null) return;
            try
            {
                NpcSettlers.Look look = NpcSettlers.Of(this);
                int model = look != null ? look.Model : _def.Model;
                Vector3 skin = look != null ? look.Skin : _def.Skin;
                Vector3 hairColor = look != null ? look.HairColor : _def.HairColor;
                string hair = look != null ? look.Hair : _def.Hair;
                string beard = look != null ? look.Beard : _def.Beard;
                z.Set(ZDOVars.s_modelIndex, model, false);
                z.Set(ZDOVars.s_skinColor, skin);
                z.Set(ZDOVars.s_hairColor, hairColor);
                z.Set(ZDOVars.s_hairItem, Hash(hair), false);
                z.Set(ZDOVars.s_beardItem, Hash(beard), false);
                z.Set(ZDOVars.s_noHair, hair.Length == 0);
                z.Set(ZDOVars.s_noBeard, beard.Length == 0);

                int[] slots =
                {
                    ZDOVars.s_rightItem, ZDOVars.s_leftItem, ZDOVars.s_rightBackItem, ZDOVars.s_leftBackItem,
                    ZDOVars.s_chestItem, ZDOVars.s_legItem, ZDOVars.s_helmetItem, ZDOVars.s_shoulderItem, ZDOVars.s_utilityItem
                };
                // Only nonzero slots are written, which keeps unchanged ZDO fields as they are.
                for (int i = 0; i < slots.Length; i++)
                    if (z.GetInt(slots[i], 0) != 0) z.Set(slots[i], 0, false);
                _body.UnequipAllItems();
                _body.GetInventory().RemoveAll();

                var items = new List<ItemDrop.ItemData>();
                foreach (string name in look != null ? look.Gear : _def.Gear)
                {
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                        Npcs.Log(_def.Id + ": no item «" + name + "»");
                    else if (!NpcGear.Wearable(drop))
                        Npcs.Log(_def.Id + ": «" + name + "» is not a thing to wear (a creature's own, no icon): left off");
                    else
                    {
                        // A clone, so the prefab's shared item data is not equipped directly;
                        // setting m_dropPrefab ties the copy back to its prefab, which
                        // GiveBack-style code reads for its name.
                        ItemDrop.ItemData item = drop.m_itemData.Clone();
                        item.m_dropPrefab = prefab;
                        items.Add(item);
                    }
                }

                NpcGear gear = Gear;
                List<ItemDrop.ItemData> chosen = gear != null ? gear.Choose(items) : items;
                ItemDrop.ItemData near = null, far = null, shield = null;
                foreach (ItemDrop.ItemData item in chosen)
                {
                    // An item the inventory refuses is skipped entirely, neither equipped nor
                    // counted as a weapon.
                    if (!_body.GetInventory().AddItem(item)) continue;
                    ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
                    if (type == ItemDrop.ItemData.ItemType.Shield) shield = item;
                    // Ammunition stays in the inventory without being equipped; for weapons, the
                    // last ranged one becomes far and the last melee one becomes near.
                    if (type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable) continue;
                    if (item.IsWeapon())
                    {
                        if (NpcGear.Ranged(item)) far = item;
                        else near = item;
                    }
                    else _body.EquipItem(item, false);
                }
                if (gear != null)
                {
                    gear.Near = near;
                    gear.Far = far;
                    gear.Shield = shield;
                }

                // The melee weapon takes the hand when there is one, otherwise the ranged one; it
                // is sheathed again when NpcGear.InHand says it should not be held.
                ItemDrop.ItemData hand = near ?? far;
                if (hand != null) _body.EquipItem(hand, false);
                if (hand != null && !NpcGear.InHand(this)) NpcGear.Sheathe(_body, false);

                float armor = 0f;
                HitData.DamageModifiers mods = default(HitData.DamageModifiers);
                foreach (ItemDrop.ItemData worn in _body.GetInventory().GetEquippedItems())
                {
                    // Only items NpcGear.IsClothes accepts add armor and resistances, so an
                    // equipped weapon or shield adds nothing here.
                    if (!NpcGear.IsClothes(worn)) continue;
                    armor += worn.GetArmor();
                    if (worn.m_shared.m_damageModifiers != null) mods.Apply(worn.m_shared.m_damageModifiers);
                }
                _armor = armor;
                _armorMods = mods;

                // Published as a whole number: 17.6 armor is stored as 18.
                int shown = Mathf.RoundToInt(armor);
                if (z.GetInt(KArmor, -1) != shown) z.Set(KArmor, shown, false);
                Npcs.Log(Id + ": dressed — " + Wearing()
                    + (far != null ? "; far " + far.m_shared.m_name : "")
                    + (gear != null && gear.Cells != null ? "; its cells " + gear.Cells.NrOfItems() : ""));
            }
            catch (Exception e)
            {
                Npcs.Log(_def.Id + " dress: " + e.Message);
            }
        }

        /// <summary>
        /// Lists every inventory item, marking equipped ones with * and stacks as " xN", for
        /// example "helmet*, arrow x20".
        /// </summary>
        internal string Wearing()
        {
            if (_body == null) return "";
            var worn = new List<string>();
            foreach (ItemDrop.ItemData item in _body.GetInventory().GetAllItems())
                worn.Add(item.m_shared.m_name + (item.m_equipped ? "*" : "") + (item.m_stack > 1 ? " x" + item.m_stack : ""));
            return worn.Count > 0 ? string.Join(", ", worn.ToArray()) : "нічого";
        }

        /// <summary>
        /// 0 means no hair or beard. A name ObjectDB does not know is logged and also gives 0; when
        /// ObjectDB is not loaded yet, the name is hashed without a check.
        /// </summary>
        private int Hash(string item)
        {
            if (string.IsNullOrEmpty(item)) return 0;
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(item) == null)
            {
                Npcs.Log(_def.Id + ": no hair/beard «" + item + "»");
                return 0;
            }
            return item.GetStableHashCode();
        }

        /// <summary>
        /// Uses HookPause as a 30 m search radius; height is ignored and a player within 0.1 m is
        /// ignored, so LookRotation never gets a zero vector.
        /// </summary>
        private void Face()
        {
            Player p = Player.GetClosestPlayer(transform.position, HookPause);
            if (p == null) return;
            Vector3 to = p.transform.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude < 0.01f) return;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to), Time.deltaTime * 3f);
        }

        /// <summary>
        /// Resistances from the worn clothes are applied before the armor value, matching the two
        /// values Dress stored.
        /// </summary>
        internal static void Armoured(Character body, HitData hit)
        {
            NpcActor a;
            if (hit == null || body == null || !ByBody.TryGetValue(body, out a) || a == null) return;
            HitData.DamageModifier mod;
            hit.ApplyResistance(a._armorMods, out mod);
            hit.ApplyArmor(a._armor);
        }

        /// <summary>
        /// The mind and the "hit" rule react only on the owning game; the rule fires at most every
        /// 3 s, and the story event reports 1 when the attacker is a player.
        /// </summary>
        internal static void Hit(Character body, Character attacker)
        {
            NpcActor a;
            if (body == null || !ByBody.TryGetValue(body, out a) || a == null) return;
            if (a._mind != null && a.Owned) a._mind.HurtBy(attacker);
            if (a.Owned && Time.time >= a._nextHitRule)
            {
                a._nextHitRule = Time.time + 3f;
                NpcRules.Fire(a, "hit", attacker as Player);
            }
            if (a.Owned)
                StoryBus.Raise("npc_hit", a.Id, attacker != null && attacker.IsPlayer() ? 1 : 0, a.transform.position);
        }

        /// <summary>
        /// Broadcast with InvokeRPC to Everybody, so this game plays the puff through RPC_Appear as
        /// well; without a valid view it plays locally only.
        /// </summary>
        internal void Appear()
        {
            if (_nv != null && _nv.IsValid())
            {
                _nv.InvokeRPC(ZNetView.Everybody, RpcAppear, transform.position);
                return;
            }
            Puff(transform.position);
        }

        private void RPC_Appear(long sender, Vector3 at)
        {
            Puff(at);
        }

        private void Puff(Vector3 at)
        {
            if (m_vanish != null && m_vanish.HasEffects()) m_vanish.Create(at, transform.rotation);
        }

        /// <summary>
        /// Claims ownership first, because Update0 dresses only when the body is owned; the
        /// dressing itself happens on a later frame.
        /// </summary>
        internal void Redress()
        {
            if (_nv != null && _nv.IsValid() && !_nv.IsOwner()) _nv.ClaimOwnership();
            _dressed = false;
        }

        /// <summary>
        /// Without a valid view the object is only destroyed locally. Otherwise it claims
        /// ownership, runs the Removed hooks, plays the puff and then destroys the networked
        /// object.
        /// </summary>
        internal void Remove()
        {
            if (_nv == null || !_nv.IsValid())
            {
                Destroy(gameObject);
                return;
            }
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            Run(Removed);
            Appear();
            _nv.Destroy();
        }

        internal void Say(string text)
        {
            Say(text, (Player)null);
        }

        /// <summary>
        /// Prunes expired entries as it walks the list backward, so removing while looping does not
        /// skip any. Entries of me and with are ignored; with the default radius of 8, any other
        /// speaker closer than 8 m (compared squared against 64) blocks the floor.
        /// </summary>
        internal static bool FloorFree(Vector3 at, NpcActor me, NpcActor with = null)
        {
            float now = Time.time;
            float reach = FloorRadius * FloorRadius;
            for (int i = Floors.Count - 1; i >= 0; i--)
            {
                Floor floor = Floors[i];
                if (floor.Until < now || floor.Who == null)
                {
                    Floors.RemoveAt(i);
                    continue;
                }
                if (floor.Who == me || floor.Who == with) continue;
                if ((floor.At - at).sqrMagnitude < reach) return false;
            }
            return true;
        }

        /// <summary>
        /// Holds the floor for the line's bubble time plus FloorGap; the same entry is reused for
        /// this actor, so a new line moves and extends it.
        /// </summary>
        private void Hold(string text)
        {
            Floor floor = Floors.Find(x => x.Who == this);
            if (floor == null)
            {
                if (Floors.Count > 64) Floors.RemoveAt(0);
                floor = new Floor { Who = this };
                Floors.Add(floor);
            }
            floor.At = transform.position;
            floor.Until = Time.time + RavenSpeech.Seconds(text, RavenSpeech.Pace.Bubble) + FloorGap;
        }

        /// <summary>
        /// A line older than WaitMost is dropped without being said; otherwise it waits until the
        /// floor is free and is then said as weighty.
        /// </summary>
        private void SayWaiting()
        {
            if (_waitText == null) return;
            if (Time.time > _waitUntil)
            {
                _waitText = null;
                return;
            }
            if (!FloorFree(transform.position, this)) return;
            string text = _waitText;
            _waitText = null;
            SayLine(text, _waitTo, true);
        }

        /// <summary>
        /// Event lines always count as weighty; only an Event line with text is kept for later, and
        /// any other blocked line is lost.
        /// </summary>
        internal void Say(string text, Player to, Voice how, bool weighty = false)
        {
            if (how != Voice.Over && !FloorFree(transform.position, this))
            {
                if (how == Voice.Event && !string.IsNullOrEmpty(text))
                {
                    _waitText = text;
                    _waitTo = to;
                    _waitUntil = Time.time + WaitMost;
                }
                return;
            }
            SayLine(text, to, weighty || how == Voice.Event);
        }

        internal void Say(string text, Player to)
        {
            SayLine(text, to, false);
        }

        /// <summary>
        /// The text is filtered through NpcBody.Spoken first, and an empty result says nothing and
        /// returns null. The target falls back to the nearest player within 20 m and then to the
        /// local player; the text is translated, {name} is filled and Grammar.Fix is applied. The
        /// final text is returned after the floor is held and the line is broadcast.
        /// </summary>
        internal string SayLine(string text, Player to = null, bool weighty = false)
        {
            if (_nv == null || !_nv.IsValid() || string.IsNullOrEmpty(text)) return null;
            text = NpcBody.Spoken(this, text);
            if (text.Length == 0) return null;
            Player p = to ?? Player.GetClosestPlayer(transform.position, 20f) ?? Player.m_localPlayer;
            text = Lang.T(text).Replace("{name}", p != null ? p.GetPlayerName() : "");
            if (p != null) text = Grammar.Fix(text, p);
            Hold(text);
            _nv.InvokeRPC(ZNetView.Everybody, RpcSay, weighty ? Mark + text : text);
            return text;
        }

        /// <summary>
        /// Needs a target; the line goes to everybody with the target's ZDOID and is not filtered,
        /// translated or floor-held here.
        /// </summary>
        internal void Speak(string text, Player to)
        {
            if (_nv == null || !_nv.IsValid() || string.IsNullOrEmpty(text) || to == null) return;
            _nv.InvokeRPC(ZNetView.Everybody, RpcSpeak, text, to.GetZDOID());
        }

        /// <summary>
        /// If the target is not loaded on this game, NpcSpeech.Said receives null for it.
        /// </summary>
        private void RPC_Speak(long sender, string text, ZDOID to)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(to) : null;
            NpcSpeech.Said(this, text, go != null ? go.GetComponent<Character>() : null);
        }

        /// <summary>
        /// Runs on every game, including the sender's: it strips the Mark, holds the floor locally
        /// and shows the bubble. The default hearing distance is 25 m, or 40 m for a weighty line
        /// with WeightyFar at 1.6; the bubble sits 2.1 m up on a humanoid and 2.6 m on anything
        /// else.
        /// </summary>
        private void RPC_Say(long sender, string text)
        {
            bool weighty = text.StartsWith(Mark, StringComparison.Ordinal);
            if (weighty) text = text.Substring(Mark.Length);
            Hold(text);
            NpcSpeech.Said(this, text);
            if (Chat.instance == null) return;
            float far = 25f;
            for (int i = 0; i < HeardFrom.Count; i++) far = Mathf.Max(far, HeardFrom[i](this));
            Chat.instance.SetNpcText(gameObject, Vector3.up * (_body != null ? 2.1f : 2.6f), weighty ? far * WeightyFar : far,
                RavenSpeech.Seconds(text, RavenSpeech.Pace.Bubble), "", weighty ? "<color=" + WeightyColor + ">" + text + "</color>" : text, false);
        }

        internal void Order(string order)
        {
            Order(order, NpcMind.Layer.Order);
        }

        internal void Order(string order, NpcMind.Layer layer)
        {
            Order(order, layer, null);
        }

        /// <summary>
        /// The owner runs the order on its mind directly. Otherwise the order is packed as "layer
        /// whose order", so layer 2 with no whose and "follow x" becomes "2 - follow x"; whose must
        /// be one word, since RPC_Order splits on the first two spaces.
        /// </summary>
        internal void Order(string order, NpcMind.Layer layer, string whose)
        {
            if (_nv == null || !_nv.IsValid() || _mind == null) return;
            if (_nv.IsOwner())
            {
                _mind.Do(order, layer, whose);
                return;
            }
            ToOwner(RpcOrder, (int)layer + " " + (string.IsNullOrEmpty(whose) ? "-" : whose) + " " + order);
        }

        /// <summary>
        /// Accepts the current owner, or the one before it within WaitFor + 10 s (20 s by default)
        /// of the change, so an act passed on during a handover is not refused.
        /// </summary>
        private bool FromOwner(long sender)
        {
            return sender != 0L && (sender == _ownerNow || sender == _ownerBefore && Time.time - _ownerAt <= WaitFor + 10f);
        }

        /// <summary>
        /// Routes only when some other game owns the ZDO; when nobody or this game owns it, the act
        /// is logged and the caller has to handle it.
        /// </summary>
        internal static void ActTo(ZDO z, string act)
        {
            long owner = z != null ? z.GetOwner() : 0L;
            if (owner == 0L || owner == ZDOMan.GetSessionID() || ZRoutedRpc.instance == null)
            {
                Npcs.Log("an act for a person nobody else runs — the caller keeps it: " + act);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, z.m_uid, RpcAct, act);
        }

        /// <summary>
        /// Sends straight to the owner when there is one; with no owner it queues up to WordsMost
        /// messages, each for WaitFor seconds, and drops anything beyond that.
        /// </summary>
        private void ToOwner(string rpc, string payload)
        {
            long owner = _nv.GetZDO().GetOwner();
            if (owner != 0L)
            {
                _nv.InvokeRPC(owner, rpc, payload);
                return;
            }
            if (_waiting.Count >= WordsMost)
            {
                Npcs.Log(Id + ": nobody runs it and " + WordsMost + " words already wait — dropped: " + payload);
                return;
            }
            _waiting.Add(new Waiting { Rpc = rpc, Payload = payload, Until = Time.time + WaitFor });
            Npcs.Log(Id + ": nobody runs it this moment (its owner changes) — waits for one: " + payload);
        }

        /// <summary>
        /// Runs every WaitStep seconds. Once an owner exists, every queued message is sent, newest
        /// first because the loop runs backward; without one, only expired messages are dropped.
        /// </summary>
        private void SendWaiting()
        {
            if (Time.time < _nextWaiting || _nv == null || !_nv.IsValid()) return;
            _nextWaiting = Time.time + WaitStep;
            long owner = _nv.GetZDO().GetOwner();
            for (int i = _waiting.Count - 1; i >= 0; i--)
            {
                Waiting w = _waiting[i];
                if (owner != 0L)
                {
                    _waiting.RemoveAt(i);
                    _nv.InvokeRPC(owner, w.Rpc, w.Payload);
                }
                else if (Time.time >= w.Until)
                {
                    _waiting.RemoveAt(i);
                    Npcs.Log(Id + ": nobody took it over in " + WaitFor + " s — dropped: " + w.Payload);
                }
            }
        }

        /// <summary>
        /// A game that does not run the body passes a fresh order on once, marked with SentOn; the
        /// owner accepts only layers 0 to 6 and turns "-" back into no whose.
        /// </summary>
        private void RPC_Order(long sender, string sent)
        {
            if (_nv == null || !_nv.IsValid() || _mind == null) return;
            bool again = sent.StartsWith(SentOn, StringComparison.Ordinal);
            if (again) sent = sent.Substring(SentOn.Length);
            if (!_nv.IsOwner())
            {
                if (!again)
                {
                    ToOwner(RpcOrder, SentOn + sent);
                    return;
                }
                Npcs.Log(Id + ": an order sent on once came to a game that does not run it again — dropped: " + sent);
                return;
            }
            string[] parts = sent.Split(new[] { ' ' }, 3);
            int layer;
            if (parts.Length == 3 && int.TryParse(parts[0], out layer) && layer >= 0 && layer <= 6)
                _mind.Do(parts[2], (NpcMind.Layer)layer, parts[1] == "-" ? null : parts[1]);
        }

        /// <summary>
        /// Empty until a definition is known, so a body without one shows no name.
        /// </summary>
        public string GetHoverName()
        {
            return _def != null ? Name : "";
        }

        /// <summary>
        /// Empty while the menu is open. The menu key line is added only when the player may give
        /// orders; "—" stands for no menu. All of it goes through Localization, when it exists, to
        /// resolve $KEY_Use.
        /// </summary>
        public string GetHoverText()
        {
            if (_def == null || NpcMenu.IsOpen) return "";
            string menuKey = _mind != null && NpcMenu.MayOrder(this) ? RavenKeys.LabelOf("gifts") : "—";
            for (int i = 0; i < HoverInstead.Count; i++)
            {
                string instead = HoverInstead[i](this);
                if (instead != null) return Localization.instance == null ? instead : Localization.instance.Localize(instead);
            }
            var sb = new StringBuilder(Name);
            for (int i = 0; i < HoverMarks.Count; i++) sb.Append(HoverMarks[i](this));
            for (int i = 0; i < HoverLines.Count; i++) sb.Append(HoverLines[i](this));
            string text = sb.ToString() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("Говорити")
                + (menuKey != "—" ? "\n[<color=yellow><b>" + menuKey + "</b></color>] " + Lang.T("Дії") : "");
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        /// <summary>
        /// The 1.5 s throttle is set before the user is checked, so even a rejected press starts
        /// it. UseInstead hooks go first, then the local talk window; otherwise the owner runs
        /// Talk, and any other game asks the owner by RPC.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || _def == null || Time.time < _nextSay) return false;
            _nextSay = Time.time + 1.5f;
            if (user == null) return false;
            Player player = user as Player;
            for (int i = 0; i < UseInstead.Count; i++)
            {
                bool? done = UseInstead[i](this, player);
                if (done.HasValue) return done.Value;
            }
            if (user == Player.m_localPlayer && NpcTalk.Open(this, Player.m_localPlayer)) return true;
            if (Owned) Talk(user.GetZDOID());
            else _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcTalk, user.GetZDOID());
            return true;
        }

        /// <summary>
        /// Ignored when ownership has moved away since the request was sent.
        /// </summary>
        private void RPC_Talk(long sender, ZDOID who)
        {
            if (Owned) Talk(who);
        }

        /// <summary>
        /// Same routing as Order: the owner runs the act at once; any other game sends it to the
        /// owner, or queues it when there is none.
        /// </summary>
        internal void Act(string act)
        {
            if (_nv == null || !_nv.IsValid()) return;
            if (_nv.IsOwner())
            {
                DoAct(act);
                return;
            }
            ToOwner(RpcAct, act);
        }

        /// <summary>
        /// For act handlers to call when they ran but had nothing to do, so that a paid act sends
        /// its item back.
        /// </summary>
        internal static void NotDone()
        {
            _notDone = true;
        }

        /// <summary>
        /// One item is removed from the player at once and a one-item clone is remembered under a
        /// new number. With _paidN at 4, the act "trade x" is sent as "paid 5 trade x", and the
        /// answer or the PaidWait timeout settles entry 5.
        /// </summary>
        internal void Pay(Player p, ItemDrop.ItemData thing, string act)
        {
            if (p == null || thing == null || _nv == null || !_nv.IsValid()) return;
            PaidRpcs();
            ItemDrop.ItemData one = thing.Clone();
            one.m_stack = 1;
            p.GetInventory().RemoveItem(thing, 1);
            var paid = new Paid { N = ++_paidN, Thing = one, Until = Time.time + PaidWait, Act = act, Whom = Id };
            _paid.Add(paid);
            Act(PaidWord + " " + paid.N.ToString(CultureInfo.InvariantCulture) + " " + act);
        }

        /// <summary>
        /// Registers RpcPaid once for each ZRoutedRpc instance; a new instance also clears the
        /// ledger, so older numbers cannot match.
        /// </summary>
        private static void PaidRpcs()
        {
            if (ZRoutedRpc.instance == null || _paidRpcOn == ZRoutedRpc.instance) return;
            _paidRpcOn = ZRoutedRpc.instance;
            _paid.Clear();
            ZRoutedRpc.instance.Register<int, bool>(RpcPaid, (sender, n, done) => PaidAnswer(n, done));
        }

        /// <summary>
        /// Strips "paid N " from the act: for "paid 5 open gate" it cuts 4 + 1 + 1 + 1 = 7
        /// characters and runs "open gate". The answer goes to the game the act came from, or is
        /// handled here when the act started on this game (from is 0).
        /// </summary>
        private void RunPaid(string act, string[] words)
        {
            long from = _actFrom;
            int n;
            if (words.Length < 3 || !int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                Npcs.Log(Id + ": a paid act it cannot read — dropped: " + act);
                return;
            }
            _notDone = false;
            DoAct(act.Substring(PaidWord.Length + 1 + words[1].Length + 1));
            bool done = !_notDone;
            _notDone = false;
            if (!done) Npcs.Log(Id + ": a thing given for «" + words[2] + "» did nothing here — it goes back");
            if (from == 0L || ZRoutedRpc.instance == null)
            {
                PaidAnswer(n, done);
                return;
            }
            PaidRpcs();
            ZRoutedRpc.instance.InvokeRoutedRPC(from, RpcPaid, n, done);
        }

        /// <summary>
        /// An unknown number is ignored, for example one that already timed out. A done act just
        /// closes its entry; an act that was not done returns the item.
        /// </summary>
        private static void PaidAnswer(int n, bool done)
        {
            for (int i = 0; i < _paid.Count; i++)
            {
                if (_paid[i].N != n) continue;
                Paid paid = _paid[i];
                _paid.RemoveAt(i);
                if (!done) GiveBack(paid, "its act was not done");
                return;
            }
        }

        /// <summary>
        /// Checked backward so removal is fine; each entry past its Until time is given back with a
        /// timeout reason.
        /// </summary>
        private static void PaidTick()
        {
            for (int i = _paid.Count - 1; i >= 0; i--)
            {
                if (Time.time < _paid[i].Until) continue;
                Paid paid = _paid[i];
                _paid.RemoveAt(i);
                GiveBack(paid, "no answer in " + PaidWait + " s");
            }
        }

        /// <summary>
        /// Runs on the paying game, so the item goes to the local player; if the inventory refuses
        /// it, it is dropped 0.8 m in front of the player and 0.5 m up. With no local player it is
        /// only logged.
        /// </summary>
        private static void GiveBack(Paid paid, string why)
        {
            Player p = Player.m_localPlayer;
            string thing = paid.Thing.m_dropPrefab != null ? paid.Thing.m_dropPrefab.name : paid.Thing.m_shared.m_name;
            if (p == null)
            {
                Npcs.Log(paid.Whom + ": " + thing + " given for «" + paid.Act + "» — " + why + ", and no player here to give it back to");
                return;
            }
            if (!p.GetInventory().AddItem(paid.Thing))
                ItemDrop.DropItem(paid.Thing, 1, p.transform.position + p.transform.forward * 0.8f + Vector3.up * 0.5f, Quaternion.identity);
            p.Message(MessageHud.MessageType.Center, Lang.T("Не вийшло. Річ знову в тебе."), 0, null, false);
            Npcs.Log(paid.Whom + ": " + thing + " given for «" + paid.Act + "» — " + why + ": given back");
        }

        /// <summary>
        /// A passed-on act reads "^&lt;session&gt; &lt;act&gt;": "^123 paid 5 x" gives from = 123
        /// and the act "paid 5 x". It is accepted only from the current or a recent owner, and the
        /// original session then replaces the forwarder as sender. A game that does not run the
        /// body passes a fresh act on once, with the sender's session.
        /// </summary>
        private void RPC_Act(long sender, string act)
        {
            bool again = act.StartsWith(SentOn, StringComparison.Ordinal);
            if (again)
            {
                int space = act.IndexOf(' ');
                long from;
                if (space < 0 || !long.TryParse(act.Substring(SentOn.Length, space - SentOn.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out from))
                {
                    Npcs.Log(Id + ": a sent-on act it cannot read — dropped: " + act);
                    return;
                }
                if (!FromOwner(sender))
                {
                    Npcs.Log(Id + ": an act «sent on» by a game that did not run it (" + sender + ") — dropped: " + act);
                    return;
                }
                sender = from;
                act = act.Substring(space + 1);
            }
            if (!Owned)
            {
                if (!again)
                {
                    ToOwner(RpcAct, SentOn + sender.ToString(CultureInfo.InvariantCulture) + " " + act);
                    return;
                }
                Npcs.Log(Id + ": an act sent on once came to a game that does not run it again — dropped: " + act);
                return;
            }
            _actFrom = sender;
            try
            {
                DoAct(act);
            }
            finally
            {
                // Cleared in finally, so an exception in DoAct cannot leave a stale sender for the
                // next act.
                _actFrom = 0L;
            }
        }

        internal static long ActFrom { get { return _actFrom; } }

        /// <summary>
        /// True for an act that started on this game. It is false only when a loaded Player with
        /// that id belongs to a session other than the act's source; a player who is not loaded
        /// here passes.
        /// </summary>
        internal static bool SentBy(long player)
        {
            if (_actFrom == 0L) return true;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == player && p.GetOwner() != _actFrom)
                {
                    Npcs.Log("an act in the name of " + player + " came from another game (" + _actFrom + "): not done");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Without a ZDO the act counts as not done. "paid", "unhold" and "hold" are handled here;
        /// any other first word is looked up in Acts, and an unknown word or a handler that throws
        /// marks the act as not done.
        /// </summary>
        private void DoAct(string act)
        {
            ZDO z = Zdo;
            if (z == null)
            {
                _notDone = true;
                return;
            }
            string[] words = act.Split(' ');
            if (words[0] == PaidWord)
            {
                RunPaid(act, words);
                return;
            }
            if (words[0] == "unhold")
            {
                if (words.Length > 1 && _mind != null) _mind.Unhold(NpcKit.Parse(words[1]));
                return;
            }
            if (words[0] == "hold")
            {
                if (words.Length > 1 && _mind != null) _mind.Hold(NpcKit.Parse(words[1]));
                return;
            }
            Action<NpcActor, string[]> run;
            if (Acts.TryGetValue(words[0], out run))
            {
                try
                {
                    run(this, words);
                }
                catch (Exception e)
                {
                    _notDone = true;
                    Npcs.Log(Id + ": act «" + act + "» failed: " + e);
                }
            }
            else
            {
                _notDone = true;
                Npcs.Log(Id + ": no such act «" + words[0] + "»");
            }
        }

        /// <summary>
        /// Turns the mind toward the speaker, then lets the "talk" rules answer; only when no rule
        /// fires does it pick a random greeting, expand inline phrases, and fill {name} and grammar
        /// for a known player.
        /// </summary>
        private void Talk(ZDOID who)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(who) : null;
            Player p = go != null ? go.GetComponent<Player>() : null;
            if (_mind != null) Order("look " + NpcKit.Ref(who));
            if (!NpcRules.Fire(this, "talk", p) && _def.Greet.Count > 0)
            {
                string line = _def.Greet[UnityEngine.Random.Range(0, _def.Greet.Count)];
                if (line.Contains("{@")) line = Form(NpcPhrases.Inline(this, line, p));
                if (p != null) line = Grammar.Fix(Lang.T(line).Replace("{name}", p.GetPlayerName()), p);
                Say(line);
            }
            StoryBus.Raise("npc_talk", _def.Id, 0, transform.position);
        }

        /// <summary>
        /// Fires "spawn" once for each ZDO, kept by the KBorn flag. Residents tick and skip the day
        /// and night rules. The variable day holds 1 at night and 0 otherwise, and a change fires
        /// "night" or "day".
        /// </summary>
        private void Habits()
        {
            ZDO z = Zdo;
            if (z == null) return;
            if (!z.GetBool(NpcRules.KBorn, false))
            {
                z.Set(NpcRules.KBorn, true);
                NpcRules.Fire(this, "spawn", null);
            }
            bool busy = _mind != null && (_mind.NowLayer == NpcMind.Layer.Fight || _mind.Asleep);
            bool resident = _resident != null && NpcResident.Is(this);
            if (resident) _resident.Tick();

            int day = EnvMan.instance != null && EnvMan.IsNight() ? 1 : 0;
            if (day != _daySeen)
            {
                _daySeen = day;
                if (!resident) NpcRules.Fire(this, day == 1 ? "night" : "day", null);
            }

            // Only the first rule whose When is "near" is used, because of the break. A player
            // entering its range is recorded once and greeted with the persona's Greets chance;
            // while the body is fighting or asleep, that player is still recorded but not greeted
            // until they leave and come back.
            foreach (NpcRule rule in _def.Rules)
            {
                if (rule.When != "near") continue;
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null) continue;
                    ZDOID id = p.GetZDOID();
                    float dist = Vector3.Distance(p.transform.position, transform.position);
                    if (dist <= rule.Arg && !_near.Contains(id))
                    {
                        _near.Add(id);
                        if (!busy && UnityEngine.Random.value < NpcPersona.Of(this).Greets) NpcRules.Run(this, rule.Do, p);
                    }
                    else if (dist > rule.Arg + 4f)
                    {
                        _near.Remove(id);
                    }
                }
                break;
            }
        }

        internal void FireRule(string when)
        {
            NpcRules.Fire(this, when, null);
        }

        /// <summary>
        /// Habits are given at the Routine layer, below the Order layer used by Order(string).
        /// </summary>
        internal void Habit(string order)
        {
            Order(order, NpcMind.Layer.Routine);
        }

        public float GetHoverOffset() { return 0f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>
        /// Builds one status line, for example id «tag» · 12 m · owner mark · mind status, adding
        /// the mortal, resident and worker parts only when they apply.
        /// </summary>
        internal string Describe(Player p)
        {
            float dist = p != null ? Vector3.Distance(p.transform.position, transform.position) : 0f;
            return Id + (Tag.Length > 0 ? " «" + Tag + "»" : "") + " · " + Mathf.RoundToInt(dist) + " м"
                + (Owned ? " · мій" : " · чужий")
                + (_mind != null ? " · " + _mind.Describe() : "")
                + (_def != null && _def.Mortal ? " · смертний" : "")
                + (_resident != null && NpcResident.Is(this) ? " · " + _resident.Describe() : "")
                + (Worker != null && Worker.Works ? " · " + Worker.Describe() : "");
        }
    }
}
