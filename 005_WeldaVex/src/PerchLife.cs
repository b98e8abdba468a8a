/*
 * Animates a raven sitting at one seat of a perch. Update scans at most twice a second for nearby
 * players and hostile monsters, and from them decides whether the bird is active, asleep,
 * greeting, watching a stranger or alert. When a skeleton is available, it also ticks the
 * SitDirector, which reads the bird through the ISitBird members and calls back BirdPlay and
 * BirdDid. Apply, run each frame with a side axis, eases the sit, turn, walk and sleep weights
 * into Pose and multiplies procedural offsets onto the spine, wing, neck and jaw bones. Because
 * those offsets are multiplied onto the current rotations, the bones must be restored before each
 * Apply, either by ResetBones or by the animator.
 */
using UnityEngine;

namespace WeldaVex;

/// <summary>Life of the raven sitting on a perch.</summary>
internal class PerchLife : MonoBehaviour, ISitBird
{
    // Per-seat keys for the shared sit state.
    private static readonly int[] SeatKeys = new[]
    {
        "RavenWatch_SitP0".GetStableHashCode(), "RavenWatch_SitP1".GetStableHashCode(),
        "RavenWatch_SitP2".GetStableHashCode(), "RavenWatch_SitP3".GetStableHashCode()
    };

    // Range, m.
    internal static float Near = 30f;
    /// <summary>
    /// Distances in metres: the owner within OwnerNear is greeted, other players within
    /// StrangerNear count as strangers, and monsters within FoeNear count as a foe.
    /// </summary>
    internal static float OwnerNear = 8f;
    internal static float StrangerNear = 6f;
    internal static float FoeNear = 15f;

    // Rest between actions, s. Divided by nerves.
    internal static float RestHugin = 14f;
    /// <summary>
    /// BirdMayDo divides the chosen rest by Nerves, so a level 1 Munin bird (nerves 1.35) waits 6 /
    /// 1.35 ≈ 4.4 s between sit actions.
    /// </summary>
    internal static float RestMunin = 6f;

    // Head easing time constant while asleep, s.
    internal static float HeadEaseHugin = 0.28f;
    /// <summary>
    /// Used only while asleep: Apply divides the chosen constant by Nerves and turns it into a
    /// per-frame blend factor of 1 - exp(-dt/tau), so a smaller value eases faster.
    /// </summary>
    internal static float HeadEaseMunin = 0.05f;
    /// <summary>
    /// Wing spread in degrees added while a foe is present.
    /// </summary>
    internal static float AlertWing = 25f;
    /// <summary>
    /// Head pitch in degrees at full sleep weight; SleepHunch is extra spine lean while asleep.
    /// </summary>
    internal static float SleepHead = 35f;
    internal static float SleepHunch = 15f;
    /// <summary>
    /// WalkStride sets how many steps a move takes, each lasting WalkStepSeconds; WalkLift scales
    /// the raised foot and WalkRoll the body roll.
    /// </summary>
    internal static float WalkStride = 0.012f;
    internal static float WalkStepSeconds = 0.32f;
    internal static float WalkLift = 0.7f;
    internal static float WalkRoll = 4f;
    /// <summary>
    /// Scales applied by sleep weight: a crouch floor, spine puff, and head yaw in degrees toward
    /// _sleepSide.
    /// </summary>
    internal static float SleepCrouch = 0.35f;
    internal static float SleepPuff = 0.7f;
    internal static float SleepYaw = 28f;
    /// <summary>
    /// Random ranges in seconds: between sleeping peeks, how long a wake event keeps the bird
    /// awake, and how long it stands after landing.
    /// </summary>
    internal static float PeekMin = 25f, PeekMax = 50f;
    internal static float WakeMin = 15f, WakeMax = 30f;
    internal static float StandAfterLandMin = 1.5f, StandAfterLandMax = 3.5f;
    /// <summary>
    /// Base rest before a spontaneous stand-up (kind 5 in _last); StandMin and StandMax bound how
    /// long that stand lasts.
    /// </summary>
    internal static float StandRest = 90f;
    internal static float StandMin = 8f, StandMax = 25f;
    /// <summary>
    /// Seconds for Pose.Sit to travel the full 0..1 range.
    /// </summary>
    internal static float SitSeconds = 0.8f;
    /// <summary>
    /// FaceCheck runs once, FaceCheckAfter seconds after landing, and only with the owner within
    /// FaceNear metres.
    /// </summary>
    internal static float FaceCheckAfter = 1.2f;
    internal static float FaceEvery = 30f;
    internal static float FaceNear = 12f;

    /// <summary>
    /// SitDirector picks sit clips through ISitBird; SitPoser layers their pose onto the transform
    /// at the end of Apply.
    /// </summary>
    private readonly SitDirector _sitDir = new SitDirector();
    private readonly SitPoser _poser = new SitPoser();
    /// <summary>
    /// Built lazily by Composes; _skelLooked ensures the lookup happens only once, so a failed
    /// lookup is not retried.
    /// </summary>
    private RavenSkeleton _skel;
    private bool _skelLooked;
    /// <summary>
    /// New sit actions are blocked until this time; BirdDid sets it.
    /// </summary>
    private float _sitBusyUntil;
    /// <summary>
    /// Cached owner, refreshed at most once a second by BirdOwner.
    /// </summary>
    private Player _ownerNow;
    private float _ownerAt = -1f;
    /// <summary>
    /// Level drives Nerves; VoiceCode is passed through to the caw sound.
    /// </summary>
    internal int Level = 1;
    internal int VoiceCode = -1;

    /// <summary>
    /// _lastAny is when the last sit action started, and _last holds one time per action kind read
    /// by May. The -999 start makes every kind available at once.
    /// </summary>
    private float _lastAny = -999f;
    private readonly float[] _last = new float[6] { -999f, -999f, -999f, -999f, -999f, -999f };
    /// <summary>
    /// Hop count of the current walk, recomputed for each Step run within 2..4.
    /// </summary>
    private int _walkSteps = 2;
    /// <summary>
    /// Side of the sleeping head yaw, and when the next peek starts and the current one ends; -1
    /// means not scheduled.
    /// </summary>
    private float _sleepSide = 1f;
    private float _peekAt = -1f;
    private float _peekUntil = -1f;

    // Head saccades while awake.
    private readonly Saccade _sac = new Saccade();
    /// <summary>
    /// Seconds of one beak opening for a caw; chatter openings use half to all of it.
    /// </summary>
    private float _jawLen = 0.3f;

    /// <summary>
    /// Munin selects between two temperaments: rests, lean, glance rate and alarm caws.
    /// </summary>
    internal bool Munin;
    /// <summary>
    /// Owner is compared with GetPlayerID and resolved through PerchView.PlayerOf.
    /// </summary>
    internal long Owner;
    internal PerchView View;
    internal int Seat;
    /// <summary>
    /// Receives the sit, crouch, yaw, lift, step and roll values computed here; it may be null, and
    /// the writes check for that.
    /// </summary>
    internal PerchPose Pose;
    /// <summary>
    /// Display copy: Update keeps it active with a fixed glance and skips scanning, and Composes
    /// returns false for it.
    /// </summary>
    internal bool Stage;

    /// <summary>
    /// Bones are found by name in Find; any of them stays null when the model lacks it.
    /// </summary>
    private Bone _neck, _jaw, _spine, _wingL, _wingR, _handL, _handR;
    private bool _found;
    private Bone[] _all;
    /// <summary>
    /// Current procedural action, with its start time and length; Update clears it once _actLen has
    /// passed.
    /// </summary>
    private Act _act = Act.None;
    private float _actAt, _actLen;
    /// <summary>
    /// Offset along the perch, added to the position in Apply; a Step action walks it from
    /// _stepFrom to _stepWant, within ±0.05.
    /// </summary>
    private float _stepX;
    private float _stepWant, _stepFrom;
    /// <summary>
    /// Blend toward sleeping, from 0 to 1, eased in SitStep.
    /// </summary>
    private float _sleepW;
    /// <summary>
    /// Time of the next scan; Speak zeroes it to force a rescan.
    /// </summary>
    private float _nextScan;
    /// <summary>
    /// True while any player is within Near; Apply skips all bone work when it is false.
    /// </summary>
    private bool _active;
    private bool _asleep;
    /// <summary>
    /// Owner nearness at the previous scan, so a greeting fires only on arrival; JustLanded sets it
    /// to suppress a greeting right after landing.
    /// </summary>
    private bool _ownerWasNear;
    /// <summary>
    /// Gaze target, plus a random local glance point used when there is none.
    /// </summary>
    private Transform _look;
    private Vector3 _glance;
    private float _nextGlance;
    private float _lookUntil;
    /// <summary>
    /// Nearest visible hostile monster and nearest visible stranger from the last scan.
    /// </summary>
    private Character _foe;
    private Player _stranger;
    /// <summary>
    /// Head angles applied to the neck; the Mid values are the first of two easing stages used
    /// while asleep.
    /// </summary>
    private float _yaw, _pitch, _yawMid, _pitchMid;
    private float _jawUntil, _nextFoeCaw;
    private float _puff;
    /// <summary>
    /// Height above the look target's origin: 1.4 for characters and 0.1 otherwise.
    /// </summary>
    private float _lookUp;
    private Transform _lookWas;
    /// <summary>
    /// Scans cannot put the bird to sleep before this time.
    /// </summary>
    private float _wakeUntil;
    private Player _strangerWas;
    /// <summary>
    /// _sitWant is 1 to sit or 0 to stand; _standUntil ends a stand and is -1 when there is none.
    /// </summary>
    private float _sitWant = 1f, _standUntil = -1f;
    /// <summary>
    /// Set to 1 by Crouch and not lowered in this class; it raises Pose.Crouch and blocks turns and
    /// face checks.
    /// </summary>
    private float _crouchWant;
    /// <summary>
    /// _turnAt is when the current turn began, or -1; _turnSign picks its direction; _turnWings and
    /// _turnHead are per-frame extras from TurnStep.
    /// </summary>
    private float _turnAt = -1f, _turnSign = 1f;
    private float _turnWings, _turnHead;
    /// <summary>
    /// A preview turn plays without reparenting and may run at PerchTurn.Speed or hold a phase.
    /// </summary>
    private bool _preview;
    private float _faceCheckAt = -1f;

    /// <summary>The puppeteer may take over at a perch.</summary>
    internal bool Composes
    {
        // The animator lookup happens only on the first query that passes the stage and pose
        // checks. After that, the answer depends only on whether _skel was built.
        get
        {
            if (Stage || Pose == null || Pose.Neutral) return false;
            if (!_skelLooked)
            {
                _skelLooked = true;
                var a = GetComponentInChildren<Animator>(true);
                // A missing animator or unready clips leave _skel null, so this bird never
                // composes.
                if (a == null || !SitClips.Ready(a)) return false;
                _skel = new RavenSkeleton(a, Munin);
                _skel.Begin();
            }
            return _skel != null;
        }
    }

    /// <summary>One step of the skeleton.</summary>
    internal void ComposeStep()
    {
        // Needs Composes to have returned true first, since _skel and Pose are used here
        // unchecked.
        _skel.Step(Time.deltaTime, Pose.Rate * _sitDir.RateMul, true);
    }

    internal SitDirector SitDirectorNow => _sitDir;

    /// <summary>
    /// Weight of the current sit clip; zero when this bird cannot compose.
    /// </summary>
    private float SitW => Composes ? _sitDir.ActW : 0f;

    /// <summary>
    /// Samples the x channel of one bone row of the running clip at the director's time, scaled by
    /// SitW. Apply reads row 10 for the beak and TurnStep reads row 11 for the crouch.
    /// </summary>
    private float SitRow(int bone)
    {
        var r = _sitDir.Run;
        var w = SitW;
        return r == null || w <= 0f ? 0f : r.Pose(_sitDir.ActT, bone).x * w;
    }

    // ISitBird.
    bool ISitBird.BirdMunin => Munin;
    int ISitBird.BirdLevel => Level;
    float ISitBird.BirdNerves => Nerves;
    bool ISitBird.BirdAsleep => _asleep;
    /// <summary>
    /// Droopy while asleep, alert, turning or crouching.
    /// </summary>
    bool ISitBird.BirdDroopy => _asleep || _foe != null || _turnAt >= 0f || _crouchWant > 0f;
    float ISitBird.BirdSpeed => 0f;
    bool ISitBird.BirdOnPerch => true;

    Player ISitBird.BirdOwner
    {
        get
        {
            if (Time.time >= _ownerAt) { _ownerAt = Time.time + 1f; _ownerNow = PerchView.PlayerOf(Owner); }
            return _ownerNow;
        }
    }

    bool ISitBird.BirdDecides => View != null && View.Owner;
    bool ISitBird.BirdHears => false;
    string ISitBird.BirdQuirk => "";

    /// <summary>
    /// A write request from a peer that does not own the view gets null, so only the owner writes
    /// shared sit state.
    /// </summary>
    ZDO ISitBird.BirdZdo(bool write)
    {
        if (View == null) return null;
        if (write && !View.Owner) return null;
        return View.Zdo;
    }

    /// <summary>
    /// Seat is clamped into 0..3, so seat 5 would share key 3.
    /// </summary>
    int ISitBird.BirdKey => SeatKeys[Mathf.Clamp(Seat, 0, SeatKeys.Length - 1)];

    ISitBird ISitBird.BirdPartner
    {
        get
        {
            // The neighbour is a partner only if it can compose, is awake and has no foe.
            var n = View != null ? View.Neighbour(Seat) : null;
            var b = n != null ? n.GetComponent<PerchLife>() : null;
            if (b == null || !b.Composes || b._asleep || b._foe != null) return null;
            return b;
        }
    }

    SitDirector ISitBird.BirdDir => _sitDir;

    internal bool Active => _active;
    internal bool Asleep => _asleep;

    /// <summary>
    /// Status label, checked in priority order: empty when inactive, then alert, asleep, the
    /// playing clip's lowercased name, standing when Pose.Sit is below 0.5, and sitting otherwise.
    /// </summary>
    internal string State()
    {
        if (!_active) return "";
        if (_foe != null) return "насторожі";
        if (_asleep) return "дрімає";
        if (Composes && _sitDir.Playing) return _sitDir.Run.T.Name.ToLowerInvariant();
        if (Pose != null && Pose.Sit < .5f) return "стоїть";
        return "сидить";
    }

    bool ISitBird.BirdHasClip(SitClip k) => _skel != null && _skel.Has(k);

    float ISitBird.BirdClipLength(int clip)
    {
        // A negative clip index or a missing skeleton gives length 0.
        return _skel == null || clip < 0 ? 0f : _skel.Length((SitClip)clip);
    }

    /// <summary>
    /// A new action needs the type's rest, divided by Nerves, since the last one, and the previous
    /// action's busy time must have ended.
    /// </summary>
    bool ISitBird.BirdMayDo() => Time.time - _lastAny >= (Munin ? RestMunin : RestHugin) / Nerves && Time.time >= _sitBusyUntil;

    void ISitBird.BirdDid(float seconds, bool reaction)
    {
        _lastAny = Time.time;
        _sitBusyUntil = Time.time + seconds;
    }

    void ISitBird.BirdMood(out bool alert, out bool drowsy)
    {
        alert = _foe != null;
        drowsy = _asleep;
    }

    /// <summary>
    /// Spontaneous stand-up, tried each scan. It only happens while fully sitting and calm, at most
    /// once per StandRest scaled by May, and then with an 8% chance per try.
    /// </summary>
    private void StandUp()
    {
        if (_sitWant < 1f || _standUntil >= 0f || _asleep || _foe != null || _turnAt >= 0f) return;
        if (!May(5, StandRest) || Random.value > .08f) return;
        _last[5] = Time.time;
        _sitWant = 0f;
        // SitStep sets _sitWant back to 1 once this time passes.
        _standUntil = Time.time + Random.Range(StandMin, StandMax);
    }

    /// <summary>
    /// age is how long ago the run began, so clip fades and action timers start that far in.
    /// </summary>
    void ISitBird.BirdPlay(SitRun r, float age)
    {
        if (_skel != null && r.Clip >= 0) _skel.Play((SitClip)r.Clip, SitSystem.FadeIn, age);
        // The shake lasts 0.45 s and is driven procedurally in Apply.
        if (r.T.Shake) { _act = Act.Shake; _actAt = Time.time - age; _actLen = .45f; }
        else if (r.T.Step)
        {
            _act = Act.Step; _actAt = Time.time - age;
            _stepFrom = _stepX;
            // Even seeds step one way and odd seeds the other, by 0.03 × Amp, clamped to ±0.05.
            // For example, from 0.04 with an odd seed and Amp 1 the goal is 0.05.
            _stepWant = Mathf.Clamp(_stepX + (r.Seed % 2 == 0 ? -1f : 1f) * .03f * r.Amp, -.05f, .05f);
            // Hops are the distance over WalkStride rounded up, held to 2..4: a 0.03 move gives
            // 2.5, so 3 hops lasting 0.96 s.
            _walkSteps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(_stepWant - _stepFrom) / WalkStride), 2, 4);
            _actLen = _walkSteps * WalkStepSeconds;
        }
        // Caws only if the run began under 0.25 s ago, so joining a run late stays silent.
        if (r.Caw && age < .25f) Caw(r.CawPitch, r.T.CawVolume);
    }

    /// <summary>
    /// Level 1 gives 1.35, level 7 and above 0.8, linear between (level 4 gives 1.075). Rests are
    /// divided by it, so higher levels rest longer.
    /// </summary>
    private float Nerves => Mathf.Lerp(1.35f, .8f, Mathf.Clamp01((Level - 1) / 6f));

    /// <summary>
    /// Schedules the landing remark and the face check, stands for 1.5–3.5 s, and marks the owner
    /// as near so the next scan does not greet.
    /// </summary>
    internal void JustLanded()
    {
        _landSayAt = Time.time + Random.Range(2f, 3.5f);
        _ownerWasNear = true;
        _faceCheckAt = Time.time + FaceCheckAfter;
        if (Pose != null) Pose.Sit = 0f;
        _sitWant = 0f;
        _standUntil = Time.time + Random.Range(StandAfterLandMin, StandAfterLandMax);
        Settle();
    }

    internal void Crouch() => _crouchWant = 1f;

    private void Settle()
    {
        // Plays the settling clip with the chance ShoulderLife.SettleChance.
        if (!Composes || Random.value >= ShoulderLife.SettleChance) return;
        _sitDir.Want("Вмощується", .3f, 6f);
    }

    internal bool CanTurn => !_asleep && _foe == null && _turnAt < 0f && _crouchWant <= 0f;

    /// <summary>
    /// Reparents while keeping the world position, then mirrors the step offset and the glance's x
    /// and z. This matches the ±180° yaw the turn starts from, which TurnStep then unwinds.
    /// </summary>
    internal void TurnTo(Transform face)
    {
        transform.SetParent(face, true);
        _stepX = -_stepX; _stepWant = -_stepWant;
        _glance.x = -_glance.x; _glance.z = -_glance.z;
        _turnSign = Random.value < .5f ? 1f : -1f;
        _preview = false;
        _turnAt = Time.time;
        if (Pose != null) Pose.Yaw = _turnSign * 180f;
    }

    /// <summary>
    /// Plays only the turn motion, with no reparenting; it is cleared like a real turn when it
    /// finishes.
    /// </summary>
    internal void StartPreview(bool left)
    {
        _turnSign = left ? -1f : 1f;
        _preview = true;
        _turnAt = Time.time;
    }

    /// <summary>
    /// Starts a preview turn on the PerchLife nearest the local player within 30 m and returns a
    /// status message.
    /// </summary>
    internal static string Preview(bool left)
    {
        var p = Player.m_localPlayer;
        if (p == null) return "";
        PerchLife best = null;
        var ds = 30f;
        foreach (var b in Object.FindObjectsByType<PerchLife>(FindObjectsSortMode.None))
        {
            var d = Vector3.Distance(b.transform.position, p.transform.position);
            if (d < ds) { ds = d; best = b; }
        }
        if (best == null) return "Нема ворона на жердині ближче 30 м.";
        best.StartPreview(left);
        return "Розворот: " + (best.Munin ? "Мунін" : "Хугін") + ", " + Mathf.RoundToInt(ds) + " м.";
    }

    /// <summary>
    /// When not turning, the crouch follows _crouchWant at 4 units/s, but never below the clip's
    /// crouch row or the sleep crouch. While turning, PerchTurn samples drive the yaw, lift, lean,
    /// foot steps and extras.
    /// </summary>
    private void TurnStep(float dt)
    {
        if (Pose == null) return;
        var cr = Mathf.MoveTowards(Pose.Crouch, _crouchWant, dt / .25f);
        _turnWings = 0f; _turnHead = 0f;
        if (_turnAt < 0f)
        {
            Pose.Crouch = Mathf.Max(Mathf.Max(cr, Mathf.Clamp01(SitRow(11))), _sleepW * SleepCrouch);
            Pose.LeanAdd = 0f;
            return;
        }
        // A stage preview can freeze at PerchTurn.Hold.
        var hold = _preview && Stage && PerchTurn.Hold >= 0f;
        // Phase 0..1 is elapsed time over PerchTurn.Seconds (at least 0.05); only previews are
        // sped up by PerchTurn.Speed.
        var ph = hold ? PerchTurn.Hold : Mathf.Clamp01((Time.time - _turnAt) * (_preview ? PerchTurn.Speed : 1f) / Mathf.Max(.05f, PerchTurn.Seconds));
        // Yaw follows the stepped stance phase while the other channels follow the raw phase; part
        // selects the moving foot and swing its lift.
        var stance = PerchTurn.Steps(ph, out var part, out var swing);
        var yaw = PerchTurn.Sample(stance).Yaw;
        var p = PerchTurn.Sample(ph);
        Pose.Yaw = _turnSign * yaw;
        Pose.Lift = p.Lift / 100f;
        Pose.Crouch = Mathf.Max(cr, p.Crouch / 100f + PerchTurn.StepDip * swing);
        Pose.LeanAdd = p.Lean;
        // A negative part × turn sign lifts the left foot; otherwise the right one lifts.
        var wl = part * _turnSign < 0f;
        Pose.StepL = part != 0 && wl ? swing * PerchTurn.StepLift : 0f;
        Pose.StepR = part != 0 && !wl ? swing * PerchTurn.StepLift : 0f;
        Pose.Roll = PerchTurn.StepRoll * swing;
        _turnWings = p.Wings + PerchTurn.StepWings * swing;
        // The head counter-rotates against the turn direction.
        _turnHead = _turnSign * -p.Head;
        // Finishing clears every turn channel; a held preview does not finish here.
        if (ph >= 1f && !hold)
        {
            _turnAt = -1f; _preview = false;
            Pose.Yaw = 0f; Pose.Lift = 0f;
            Pose.LeanAdd = 0f; Pose.StepL = 0f; Pose.StepR = 0f; Pose.Roll = 0f;
        }
    }

    /// <summary>
    /// Runs once after landing. It asks for a turn when the local owner is within FaceNear, the
    /// bird is calm, and the owner stands behind the face, meaning a flat dot product of -0.2 or
    /// less. It skips the turn if a wall lies ahead in the opposite flip.
    /// </summary>
    private void FaceCheck()
    {
        if (_faceCheckAt < 0f || Time.time < _faceCheckAt) return;
        // Cleared first, so the check runs once per landing even when it bails out.
        _faceCheckAt = -1f;
        var pl = Player.m_localPlayer;
        if (pl == null || pl.GetPlayerID() != Owner || View == null) return;
        if (_foe != null || _asleep || _turnAt >= 0f || _crouchWant > 0f) return;
        if (Vector3.Distance(pl.transform.position, transform.position) > FaceNear) return;
        var face = transform.parent;
        if (face == null) return;
        var to = pl.transform.position - face.position;
        var fwd = face.forward;
        to.y = 0f; fwd.y = 0f;
        if (to.sqrMagnitude < .01f || Vector3.Dot(to.normalized, fwd.normalized) > -.2f) return;
        var o = View.At(Seat);
        if (o == null || Perches.WallAhead(View, Seat, !o.Flip)) return;
        Perches.RequestTurn(View, Seat);
    }

    /// <summary>
    /// Eases the animation rate (to 0 asleep), the sleep weight (3 s in, 0.8 s out) and Pose.Sit;
    /// sleep forcing a sit is applied after a foe forcing a stand.
    /// </summary>
    private void SitStep(float dt)
    {
        if (Pose != null) Pose.Rate = Mathf.MoveTowards(Pose.Rate, _asleep ? 0f : 1f, dt * .7f);
        var wasSleeping = _sleepW;
        _sleepW = Mathf.MoveTowards(_sleepW, _asleep ? 1f : 0f, dt / (_asleep ? 3f : .8f));
        if (wasSleeping <= 0f && _sleepW > 0f)
        {
            // Parity of owner ID, seat and game day sets the side, so it holds for a day and
            // differs between adjacent seats.
            _sleepSide = ((Owner + Seat + (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0)) & 1L) == 0L ? -1f : 1f;
            _peekAt = Time.time + Random.Range(PeekMin, PeekMax);
        }
        // Each peek lasts 1.2–2.5 s, and the next is scheduled 25–50 s later.
        if (_asleep && _peekAt > 0f && Time.time >= _peekAt)
        {
            _peekUntil = Time.time + Random.Range(1.2f, 2.5f);
            _peekAt = Time.time + Random.Range(PeekMin, PeekMax);
        }
        var want = _sitWant;
        if (_standUntil >= 0f && Time.time >= _standUntil) { _standUntil = -1f; _sitWant = want = 1f; }
        if (_foe != null) want = 0f;
        if (_asleep) want = 1f;
        if (Pose != null) Pose.Sit = Mathf.MoveTowards(Pose.Sit, want, dt / Mathf.Max(.05f, SitSeconds));
    }

    private sealed class Bone
    {
        public Transform T;
        public Quaternion Rest;
    }

    private enum Act { None, Shake, Step }

    /// <summary>
    /// Takes the first match for each bone: case-insensitive for head and wing names, exact for
    /// Neck, Jaw and Spine1. A transform taken as the neck is not tested for other bones.
    /// </summary>
    private void Find()
    {
        _found = true;
        foreach (var t in GetComponentsInChildren<Transform>(true))
        {
            var n = t.name;
            if (_neck == null && (n == "Neck" || n.ToLowerInvariant() == "head")) { _neck = Make(t); continue; }
            if (_jaw == null && n == "Jaw") _jaw = Make(t);
            else if (_spine == null && n == "Spine1") _spine = Make(t);
            else if (_wingL == null && n.ToLowerInvariant() == "wing1.l") _wingL = Make(t);
            else if (_wingR == null && n.ToLowerInvariant() == "wing1.r") _wingR = Make(t);
            else if (_handL == null && n.ToLowerInvariant() == "wing3.l") _handL = Make(t);
            else if (_handR == null && n.ToLowerInvariant() == "wing3.r") _handR = Make(t);
        }
    }

    /// <summary>
    /// The rotation at lookup time becomes the rest pose.
    /// </summary>
    private static Bone Make(Transform t) => new() { T = t, Rest = t.localRotation };

    /// <summary>
    /// Restores recorded rotations only; _all is built on the first call, after Find.
    /// </summary>
    internal void ResetBones()
    {
        if (!_found) Find();
        _all ??= new[] { _neck, _jaw, _spine, _wingL, _wingR, _handL, _handR };
        foreach (var b in _all) if (b != null) b.T.localRotation = b.Rest;
    }

    internal bool Turning => _turnAt >= 0f;

    internal bool Calm => !_asleep && _foe == null && _turnAt < 0f && _crouchWant <= 0f;

    private float _speakUntil = -1f, _landSayAt = -1f;

    /// <summary>
    /// Keeps the beak chattering for 1–8 s and forces a rescan on the next Update.
    /// </summary>
    internal void Speak(float seconds)
    {
        _speakUntil = Time.time + Mathf.Clamp(seconds, 1f, 8f);
        _nextScan = 0f;
    }

    /// <summary>
    /// Watches the speaker for 1–8 s unless asleep; a foe overrides this at once, and scans replace
    /// it once the time runs out.
    /// </summary>
    internal void Listen(Transform speaker, float seconds)
    {
        if (speaker == null || _asleep) return;
        _look = speaker;
        _lookUntil = Time.time + Mathf.Clamp(seconds, 1f, 8f);
    }

    /// <summary>
    /// Speaks once at the time JustLanded chose: the cold line when the environment multiplier is
    /// below 1, the cosy line with food at 6 or more, and the plain line otherwise.
    /// </summary>
    private void LandSay()
    {
        if (_landSayAt < 0f || Time.time < _landSayAt || View == null) return;
        _landSayAt = -1f;
        View.Env(out var cold, out var food);
        var mul = Perches.Mul(cold, food);
        View.Say(Seat, mul < 1f ? "perch_cold" : food >= 6 ? "perch_cozy" : "perch_land", null, .75f);
    }

    private void Update()
    {
        if (Stage)
        {
            _active = true;
            _glance = new Vector3(0, 0.2f, 3);
            return;
        }
        LandSay();
        // Failsafe: end a turn that has overrun.
        if (_turnAt >= 0f && !_preview && Time.time - _turnAt > PerchTurn.Seconds + .5f && Pose != null)
        {
            // Applies to real turns only, once they run 0.5 s past PerchTurn.Seconds; it clears
            // the same channels as TurnStep's finish.
            _turnAt = -1f; Pose.Yaw = 0f; Pose.Lift = 0f; Pose.LeanAdd = 0f; Pose.StepL = 0f; Pose.StepR = 0f; Pose.Roll = 0f;
        }
        // Scans and action logic run at most twice a second.
        if (Time.time < _nextScan) return;
        _nextScan = Time.time + 0.5f;
        _active = false;
        // Active when any player is within Near; squared distances avoid a square root.
        foreach (var pl in Player.GetAllPlayers())
            if (pl != null && (pl.transform.position - transform.position).sqrMagnitude < Near * Near) { _active = true; break; }
        // With nobody near, the action is dropped and nothing else updates.
        if (!_active) { _act = Act.None; return; }
        Scan();
        if (_act != Act.None && Time.time - _actAt >= _actLen) _act = Act.None;
        // Only birds with a skeleton run the director and spontaneous standing.
        if (Composes)
        {
            _sitDir.Tick(this);
            StandUp();
        }
    }

    private float _wallCheckAt;
    private bool _wallFront;
    private Transform _wallFace;

    /// <summary>
    /// True when a wall stands in front of the face and the position lies ahead of it, in the
    /// horizontal plane. The wall test is cached for 10 s or until the face changes.
    /// </summary>
    private bool Unseen(Vector3 pos)
    {
        var face = transform.parent;
        if (face == null || View == null) return false;
        if (face != _wallFace || Time.time >= _wallCheckAt)
        {
            _wallFace = face;
            _wallCheckAt = Time.time + 10f;
            var o = View.At(Seat);
            _wallFront = o != null && Perches.WallAhead(View, Seat, o.Flip);
        }
        if (!_wallFront) return false;
        var to = pos - face.position;
        var fwd = face.forward;
        return to.x * fwd.x + to.z * fwd.z > 0f;
    }

    private void Scan()
    {
        var me = transform.position;
        var prevFoe = _foe;
        _foe = null;
        var best = FoeNear;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null) continue;
            var dd = (c.transform.position - me).sqrMagnitude;
            // `best` shrinks to each closer match, so the last assigned foe is the nearest.
            if (dd >= best * best || c.IsPlayer() || c.GetBaseAI() is not MonsterAI || c.IsDead() || c.IsTamed()) continue;
            if (Unseen(c.transform.position)) continue;
            best = Mathf.Sqrt(dd);
            _foe = c;
        }
        var owner = PerchView.PlayerOf(Owner);
        // The owner counts as near only within OwnerNear and when not hidden behind a wall.
        var ownerNear = owner != null && Vector3.Distance(owner.transform.position, me) < OwnerNear && !Unseen(owner.transform.position);
        // Greets on arrival only, never with a foe present, and keeps the bird awake for 15–30 s.
        if (ownerNear && !_ownerWasNear && _foe == null)
        {
            Greet(owner);
            _wakeUntil = Time.time + Random.Range(WakeMin, WakeMax);
        }
        if (_foe != null && prevFoe == null && View != null) View.Say(Seat, "perch_foe", null, .6f);
        _ownerWasNear = ownerNear;

        _stranger = null;
        var lim = StrangerNear;
        foreach (var pl in Player.GetAllPlayers())
        {
            // Excludes the owner both by reference and by ID.
            if (pl == null || pl == owner || pl.GetPlayerID() == Owner) continue;
            var d = Vector3.Distance(pl.transform.position, me);
            if (d >= lim || Unseen(pl.transform.position)) continue;
            lim = d;
            _stranger = pl;
        }
        // A new nearest stranger extends wakefulness by at least 15–30 s and triggers a remark
        // naming the stranger.
        if (_stranger != null && _stranger != _strangerWas)
        {
            _wakeUntil = Mathf.Max(_wakeUntil, Time.time + Random.Range(WakeMin, WakeMax));
            if (View != null) View.Say(Seat, "perch_stranger", new() { ["stranger"] = _stranger.GetPlayerName() }, .5f);
        }
        _strangerWas = _stranger;

        var night = EnvMan.instance != null && EnvMan.IsNight();
        // A foe pushes the wake time forward each scan, so sleep can only resume WakeMin seconds
        // after it leaves.
        if (_foe != null) _wakeUntil = Time.time + WakeMin;
        var was = _asleep;
        _asleep = night && _foe == null && Time.time >= _wakeUntil;
        // Waking up grants a fresh 15–30 s awake window.
        if (was && !_asleep) _wakeUntil = Mathf.Max(_wakeUntil, Time.time + Random.Range(WakeMin, WakeMax));
        // Only Munin puffs, and only at a stranger, by 0.5 per scan, so filling takes two scans.
        _puff = Mathf.MoveTowards(_puff, Munin && _stranger != null ? 1f : 0f, .5f);

        // Gaze priority: none while asleep, then the foe. Once a look expires, the bird picks a
        // stranger (60%), else the owner if near (35%), else the neighbour (15%), else nothing.
        if (_asleep)
        {
            _look = null; _lookUntil = 0f;
        }
        else if (_foe != null) _look = _foe.transform;
        else if (Time.time >= _lookUntil || _look == null)
        {
            if (_stranger != null && Random.value < .6f)
            {
                _look = _stranger.transform;
                _lookUntil = Time.time + Random.Range(2f, 5f);
            }
            else if (ownerNear && Random.value < .35f)
            {
                _look = owner.transform;
                _lookUntil = Time.time + Random.Range(2f, 4f);
            }
            else
            {
                var nb = View != null ? View.Neighbour(Seat) : null;
                if (nb != null && Random.value < .15f) { _look = nb; _lookUntil = Time.time + Random.Range(1.5f, 3f); }
                else if (Time.time >= _lookUntil) _look = null;
            }
        }

        // With no target, the bird glances at a new random point in front of the face every 2–6 s;
        // Munin scales this by 0.6 and the other by 1.2.
        if (_look == null && !_asleep && Time.time >= _nextGlance)
        {
            _nextGlance = Time.time + Random.Range(2f, 6f) * (Munin ? .6f : 1.2f);
            _glance = new Vector3(Random.Range(-1f, 1f), Random.Range(-.3f, .25f), Random.Range(.2f, 1f)) * 3f;
        }

        // Only Munin caws at a foe, every 4–8 s.
        if (_foe != null && Munin && Time.time >= _nextFoeCaw)
        {
            _nextFoeCaw = Time.time + Random.Range(4f, 8f);
            Caw(.8f, .55f);
        }
    }

    /// <summary>
    /// _asleep still holds the previous scan's value here, since Scan updates it afterwards; that
    /// value picks the wake or greet line.
    /// </summary>
    private void Greet(Player owner)
    {
        _look = owner.transform;
        _lookUntil = Time.time + Random.Range(2.5f, 4f);
        Caw(Munin ? .85f : 1.15f, .5f);
        if (View != null) View.Say(Seat, _asleep ? "perch_wake" : "perch_greet", null, .6f);
    }

    /// <summary>
    /// Opens the beak for _jawLen and plays the caw at the neck, or 0.2 m above the origin when
    /// there is no neck bone.
    /// </summary>
    private void Caw(float pitch, float volume)
    {
        _jawUntil = Time.time + _jawLen;
        var at = _neck != null ? _neck.T.position : transform.position + Vector3.up * .2f;
        ScreamFx.CawAt(transform, at, pitch, volume, true, VoiceCode);
    }

    // Rest per kind of action, scaled by nerves.
    private bool May(int kind, float sameRest)
    {
        // Munin waits 0.6× and the other 1.3× the base rest, divided by Nerves; StandRest 90 at
        // level 1 gives 40 s and about 87 s.
        float m = (Munin ? .6f : 1.3f) / Nerves;
        return Time.time - _last[kind] >= sameRest * m;
    }

    /// <summary>
    /// Walks the offset in _walkSteps hops, alternating feet starting with the one on the side of
    /// travel, and lifts each foot by a sine of the hop phase.
    /// </summary>
    private void Walk(Vector3 along)
    {
        var p = Mathf.Clamp01((Time.time - _actAt) / Mathf.Max(.05f, _actLen));
        var q = p * _walkSteps;
        // Clamped so that p = 1 stays in the last hop.
        var i = Mathf.Min(_walkSteps - 1, (int)q);
        var t = Mathf.Clamp01(q - i);
        var swing = Mathf.Sin(t * Mathf.PI);
        var step = t * t * (3f - 2f * t);
        // Mixes 25% linear and 75% smoothstep progress within a hop; halfway through hop 1 of 3
        // gives (1 + 0.5) / 3 = 0.5.
        _stepX = Mathf.Lerp(_stepFrom, _stepWant, (i + Mathf.Lerp(t, step, 0.75f)) / _walkSteps);
        if (p >= 1f) _stepX = _stepWant;
        if (Pose == null) return;
        var unit = along * Mathf.Sign(_stepWant - _stepFrom);
        var leftToward = Pose.LeftFootToward(unit);
        var left = i % 2 == 0 ? leftToward : !leftToward;
        var lift = p < 1f ? swing * WalkLift : 0f;
        Pose.StepL = left ? lift : 0f;
        Pose.StepR = left ? 0f : lift;
        Pose.Roll = WalkRoll * (p >= 1f ? 0f : swing);
    }

    /// <summary>
    /// Half-sine envelope over len seconds: 0 at both ends and 1 in the middle.
    /// </summary>
    private float Env(float len)
    {
        var t = Mathf.Clamp01((Time.time - _actAt) / Mathf.Max(.05f, len));
        return Mathf.Sin(t * Mathf.PI);
    }

    /// <summary>
    /// Forward is side × up, falling back to world forward when side is vertical.
    /// </summary>
    internal void Apply(Vector3 side)
    {
        if (!_found) Find();
        var face = transform.parent;
        var up = Vector3.up;
        var fwd = Vector3.Cross(side, up).normalized;
        if (fwd.sqrMagnitude < .01f) fwd = Vector3.forward;
        var dt = Time.deltaTime;

        // Weights and the turn advance before any bone is posed, so this frame's values are used.
        SitStep(dt);
        TurnStep(dt);
        FaceCheck();
        var along = face != null ? face.right : side;
        if (_act == Act.Step) Walk(along);
        else if (_turnAt < 0f && Pose != null && (Pose.StepL > 0f || Pose.StepR > 0f || Pose.Roll > 0f))
        {
            // Clears foot lifts left over from an ended walk when no turn owns them.
            Pose.StepL = 0f; Pose.StepR = 0f; Pose.Roll = 0f;
        }
        var move = along * _stepX;
        // Reach toward the neighbour during a shared sit clip.
        var near = Composes && _sitDir.Run != null ? _sitDir.Run.T.Reach * SitW : 0f;
        // The bird moves toward the neighbour in the horizontal plane, by the clip's Reach times
        // its weight.
        if (near > 0.0001f)
        {
            var n = View != null ? View.Neighbour(Seat) : null;
            var d = n != null ? Vector3.ProjectOnPlane(n.position - transform.position, up) : Vector3.zero;
            if (d.sqrMagnitude > 0.0001f) move += d.normalized * near;
        }
        // Moves even when inactive; the bone work below requires an active bird.
        transform.position += move;

        if (!_active) return;

        // Spine: lean, sway, shake and puff.
        if (_spine != null)
        {
            // Lean in degrees about the side axis: 8 for Munin or -4 otherwise, plus 15 asleep, 6
            // with a foe and up to 4 when puffed. A sine sway adds 1.2° at 0.32 Hz awake or 2° at
            // 0.18 Hz asleep.
            var sway = _asleep ? .18f : .32f;
            var swayAmp = _asleep ? 2f : 1.2f;
            var lean = (Munin ? 8f : -4f) + (_asleep ? SleepHunch : 0f) + (_foe != null ? 6f : 0f) + _puff * 4f;
            lean += Mathf.Sin(Time.time * sway * Mathf.PI * 2f) * swayAmp;
            _spine.T.rotation = Quaternion.AngleAxis(lean, side) * _spine.T.rotation;
            if (_act == Act.Shake)
            {
                // A 5 Hz roll of up to 7°, faded by Env.
                var s = Mathf.Sin((Time.time - _actAt) * 5f * Mathf.PI * 2f) * 7f * Env(_actLen);
                _spine.T.rotation = Quaternion.AngleAxis(s, fwd) * _spine.T.rotation;
            }
            var puff = Mathf.Max(_puff, _sleepW * SleepPuff);
            // Grows by at most 6%; ResetBones leaves scale alone, so it is reset to one here.
            if (puff > .01f) _spine.T.localScale = Vector3.one * (1f + puff * .06f);
            else if (_spine.T.localScale != Vector3.one) _spine.T.localScale = Vector3.one;
        }

        // Alarm spread plus any turn flap; Wing ignores anything below 0.1°.
        var deg = (_foe != null ? AlertWing : 0f) + _turnWings;
        Wing(_wingL, _handL, deg, up, fwd, 1f);
        Wing(_wingR, _handR, deg, up, fwd, -1f);

        // Neck follows the target within a comfortable range. Beak: caw and chatter.
        var yawGoal = 0f; var pitchGoal = 0f;
        Vector3 target;
        bool watching = false;
        if (_look != null)
        {
            if (_look != _lookWas) { _lookWas = _look; _lookUp = _look.GetComponent<Character>() != null ? 1.4f : 0.1f; }
            target = _look.position + Vector3.up * _lookUp;
            watching = true;
        }
        else target = face != null ? face.TransformPoint(_glance) : transform.position + fwd;

        // A sit clip weighted over 0.3 can set the gaze: Look 1 at the owner's head, 2 at a point
        // ahead of the owner, 3 at the neighbour, and 4 at the neighbour mirrored through the
        // neck.
        var sr = Composes ? _sitDir.Run : null;
        if (sr != null && SitW > .3f && sr.T.Look > 0 && _neck != null)
        {
            var nb = View != null ? View.Neighbour(Seat) : null;
            var me = ((ISitBird)this).BirdOwner;
            if (sr.T.Look >= 3 && nb != null)
            {
                var beam = nb.position + up * 0.2f;
                target = sr.T.Look == 4 ? _neck.T.position * 2f - beam : beam;
                watching = true;
            }
            else if (sr.T.Look == 1 && me != null && Vector3.Distance(me.transform.position, transform.position) < Near)
            {
                target = me.GetHeadPoint();
                watching = true;
            }
            else if (sr.T.Look == 2 && me != null && Vector3.Distance(me.transform.position, transform.position) < Near)
            {
                target = me.transform.position + me.transform.forward * 0.55f + up * 0.95f;
                watching = true;
            }
        }
        // Asleep with no clip gaze, the head tucks toward _sleepSide and dips, or looks straight
        // ahead at 8° pitch during a peek.
        if (_asleep && !watching)
        {
            var peek = Time.time < _peekUntil;
            yawGoal = peek ? 0f : _sleepSide * SleepYaw * _sleepW;
            pitchGoal = peek ? 8f : Mathf.Lerp(0f, SleepHead, _sleepW);
        }
        else if (_neck != null)
        {
            var dir = target - _neck.T.position;
            var flat = Vector3.ProjectOnPlane(dir, up);
            if (flat.sqrMagnitude > .0001f)
            {
                // Yaw is limited to ±110° and pitch to -40..50°, with positive pitch looking down.
                yawGoal = Mathf.Clamp(Vector3.SignedAngle(fwd, flat, up), -110f, 110f);
                pitchGoal = Mathf.Clamp(-Mathf.Atan2(dir.y, flat.magnitude) * Mathf.Rad2Deg, -40f, 50f);
            }
        }
        if (_asleep)
        {
            // Two chained exponential stages give a softer start. For Munin at level 1, tau ≈
            // 0.037 s, so at 60 fps each stage blends ≈ 0.36.
            var tau = (Munin ? HeadEaseMunin : HeadEaseHugin) / Nerves;
            var a = 1f - Mathf.Exp(-dt / Mathf.Max(.01f, tau));
            _yawMid = Mathf.Lerp(_yawMid, yawGoal, a);
            _pitchMid = Mathf.Lerp(_pitchMid, pitchGoal, a);
            _yaw = Mathf.Lerp(_yaw, _yawMid, a);
            _pitch = Mathf.Lerp(_pitch, _pitchMid, a);
            // The saccade follows the eased angles, so waking continues without a jump.
            _sac.Reset(Saccade.FromAngles(_yaw, _pitch));
        }
        else
        {
            // The Mid values copy the saccade result, so falling asleep eases from the current
            // pose.
            Saccade.ToAngles(_sac.Step(Saccade.FromAngles(yawGoal, pitchGoal), dt, Munin, Nerves, 1f), out _yaw, out _pitch);
            _yawMid = _yaw; _pitchMid = _pitch;
        }
        if (_neck != null)
        {
            // Applies yaw about up, then pitch about the side axis turned by that yaw, on top of
            // the current neck rotation.
            var y = _yaw + _turnHead;
            var right = Quaternion.AngleAxis(y, up) * side;
            _neck.T.rotation = Quaternion.AngleAxis(_pitch, right) * Quaternion.AngleAxis(y, up) * _neck.T.rotation;
        }
        // While speaking, a new short opening starts with a chance of dt × 7 per idle frame.
        if (_jaw != null && Time.time < _speakUntil && Time.time >= _jawUntil && Random.value < dt * 7f)
            _jawUntil = Time.time + _jawLen * Random.Range(.5f, 1f);
        if (_jaw != null && Time.time < _jawUntil)
        {
            // Opens along a half sine that peaks at ShoulderLife.ClackOpen.
            var t = (_jawUntil - Time.time) / _jawLen;
            var o = Mathf.Sin(Mathf.Clamp01(1f - t) * Mathf.PI) * ShoulderLife.ClackOpen;
            _jaw.T.rotation = Quaternion.AngleAxis(o, side) * _jaw.T.rotation;
        }
        else if (_jaw != null && sr != null)
        {
            // Otherwise the clip's beak row opens the jaw, chattering between 10% and 100% at
            // BeakHz when that rate is positive.
            var open = Mathf.Max(0f, SitRow(10));
            var hz = sr.T.BeakHz;
            if (open > .01f)
            {
                var chatter = hz > 0f ? .55f + .45f * Mathf.Sin(Time.time * hz * Mathf.PI * 2f) : 1f;
                _jaw.T.rotation = Quaternion.AngleAxis(open * chatter, side) * _jaw.T.rotation;
            }
        }
        // The clip pose goes last, on top of every procedural offset.
        if (sr != null && SitW > .001f)
            _poser.Apply(transform, sr, _sitDir.ActT, SitW, Quaternion.LookRotation(fwd, up), sr.Sign > 0f, !_asleep);
    }

    /// <summary>
    /// Swings the wing about up by deg (mirrored by sign) and tips it by 35% of deg about forward;
    /// the hand bends back by 1.2 × WristBend of deg.
    /// </summary>
    private static void Wing(Bone w, Bone hand, float deg, Vector3 up, Vector3 fwd, float sign)
    {
        if (w == null || deg < .1f) return;
        w.T.rotation = Quaternion.AngleAxis(deg * .35f * sign, fwd) * Quaternion.AngleAxis(deg * sign, up) * w.T.rotation;
        if (hand != null) hand.T.rotation = Quaternion.AngleAxis(-deg * ShoulderLife.WristBend * 1.2f * sign, up) * hand.T.rotation;
    }

    private void OnDestroy()
    {
        if (_spine != null && _spine.T != null) _spine.T.localScale = Vector3.one;
    }
}
