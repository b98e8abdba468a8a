/*
 * Runs one bird through the stages of a story on a seat object it owns, as a single component
 * whose State field chooses what each frame does. Come and Sit build a seat object and a perched
 * picture on it, and Land, Circle, Leave and Face change the goal. Leaving the perch, TakeOff
 * swaps in the flying body, a ShoulderLife and a RavenMotor, which LateUpdate steers every frame,
 * while Landing lets LandStep blend the bird onto the seat and SitDown turns it back into a
 * perched picture. Paint runs after each body swap, with parsed looks cached by id in a static
 * table, and the static Live list holds birds from Come until they are destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{

/// <summary>
/// One story's bird. It flies in from where it starts and lands on its seat, hangs in the
/// air over the seat, or circles around a character until the story is done, then flies off.
/// While flying it is driven by the raven flight; sitting, it is a perched picture of a raven.
/// A seat it cannot reach in time leaves it hanging in the air where it got to, or, for a
/// person's raven, it goes in a puff.
/// </summary>
internal class StoryBird : MonoBehaviour, IRavenUser
{
    /// <summary>
    /// Label handed to AnimDirector.Take and to the motor's takeoff and launch calls, so they can
    /// tell who asked.
    /// </summary>
    private const string Name = "у сюжеті";

    /// <summary>
    /// The values State can hold; StateName puts each into words and prints any other value as its
    /// number.
    /// </summary>
    private const int Sits = 0;
    private const int Flies = 2;
    private const int Final = 3;
    private const int Landing = 4;
    private const int Away = 5;
    private const int Hover = 6;
    private const int Circles = 7;

    /// <summary>
    /// Starts at -1, which is no state, so the first LateUpdate always logs where the bird begins.
    /// </summary>
    private int _wasState = -1;
    // how big the circle is, and how high above the target's head.
    private float _ringR = 4.5f;
    private float _ringUp = 3.5f;

    /// <summary>
    /// Shared size level for story birds, used by Size and passed to ShoulderLife.Init at takeoff.
    /// </summary>
    internal static int Level = 4;
    internal static bool PaintOn = true;
    /// <summary>
    /// Come adds to this list and OnDestroy removes from it; birds made by Sit are never added.
    /// </summary>
    internal static readonly List<StoryBird> Live = new List<StoryBird>();

    /// <summary>
    /// Seconds from _since that a bird flying to its seat may take before it hangs in the air or
    /// goes in a puff.
    /// </summary>
    internal static float GiveUp = 25f;
    /// <summary>
    /// An Away bird is destroyed once it is LeaveGone metres from its old seat or LeaveSeconds into
    /// the leg, whichever comes first.
    /// </summary>
    internal static float LeaveGone = 50f;
    internal static float LeaveSeconds = 14f;
    /// <summary>
    /// Circling speed runs from 0.65 of cruise at a gap of RingNear or less up to full cruise at
    /// RingFar; a gap of 17.5 m gives InverseLerp 0.5 and so 0.825 of cruise.
    /// </summary>
    internal static float RingNear = 10f;
    internal static float RingFar = 25f;
    /// <summary>
    /// Trail settings, read only by Streak when a trail is made.
    /// </summary>
    internal static float TrailSeconds = 1.6f;
    internal static float TrailWidth = 0.1f;
    internal static float TrailPeak = 0.6f;
    internal static float TrailRise = 0.14f;
    internal static Color TrailHead = new Color(0.92f, 0.97f, 1f, 1f);
    internal static Color TrailTail = new Color(0.35f, 0.6f, 1f, 0f);
    /// <summary>
    /// Unowned sends a free bird off once it has been free FreeSeconds, or the local player is more
    /// than FreeNear metres away.
    /// </summary>
    internal static float FreeSeconds = 60f;
    internal static float FreeNear = 60f;
    private bool _munin = true;
    /// <summary>
    /// -1 means no size of its own, so MySize falls back to the shared Size.
    /// </summary>
    private float _size = -1f;
    private string _lookId = "";
    /// <summary>
    /// Parsed looks for every bird, keyed by look id alone, so each id's text is parsed once until
    /// ForgetLooks clears the table.
    /// </summary>
    private static readonly Dictionary<string, Look> _looks = new Dictionary<string, Look>();

    /// <summary>
    /// Whole-metre text for logs; Mathf.RoundToInt sends halves to even, so (1.6, -0.4, 2.5) gives
    /// "2,0,2".
    /// </summary>
    private static string Where(Vector3 v)
    {
        return Mathf.RoundToInt(v.x) + "," + Mathf.RoundToInt(v.y) + "," + Mathf.RoundToInt(v.z);
    }

    private static void Log(string s) { Story.Log("bird: " + s); }

    /// <summary>
    /// For a person's raven (_npc) it logs only when NpcRaven.Trace is on, and then puts the
    /// object's name in front.
    /// </summary>
    private void Note(string s)
    {
        if (_npc && !NpcRaven.Trace) return;
        Log((_npc ? "(" + name + ") " : "") + s);
    }

    internal static void ForgetLooks() { _looks.Clear(); }

    internal bool Munin { get { return _munin; } }

    internal bool Sitting { get { return State == Sits; } }

    /// <summary>
    /// True when sitting, or when hanging in the air within 1.5 m of the seat; &amp;&amp; binds
    /// tighter than ||, so the seat checks apply only to Hover.
    /// </summary>
    internal bool Settled
    {
        get
        {
            return State == Sits
                   || State == Hover && Seat != null && Vector3.Distance(transform.position, Seat.position) < 1.5f;
        }
    }

    private Transform _trail;
    private Character _around;
    /// <summary>
    /// Random offset from 0 to 10 added to the clock, so the rings and bobbing of different birds
    /// are not in step.
    /// </summary>
    private float _ringPhase;
    private bool _npc;
    private string _lookText;

    /// <summary>
    /// A transform this component creates for itself. The bird hangs under it while perched,
    /// LateUpdate destroys the bird if it goes, and Land and OnDestroy destroy the old one.
    /// </summary>
    internal Transform Seat;
    internal int State;
    /// <summary>
    /// Set when the bird should hang over the seat and not land; the hover branch of LateUpdate
    /// then takes over from Flies and Final.
    /// </summary>
    private bool _hover;
    /// <summary>
    /// Vector3.zero means no point given, and the hovering bird faces the way the seat faces.
    /// </summary>
    private Vector3 _faceAt;
    /// <summary>
    /// _life and _motor exist only between TakeOff and SitDown; SitDown sets both to null.
    /// </summary>
    private ShoulderLife _life;
    private RavenMotor _motor;
    private RavenLooks.Painted _paint;
    /// <summary>
    /// When the current leg began; GiveUp and LeaveSeconds are measured from it.
    /// </summary>
    private float _since;
    private float _settle;

    /// <summary>
    /// 0 means owned by nobody; a non-zero owner that PerchView.PlayerOf can no longer find gets
    /// the bird released.
    /// </summary>
    internal long Owner;
    private bool _free;
    private float _freeAt;
    private float _nextFree;
    /// <summary>
    /// While set, LateUpdate moves Seat to this point each frame and turns it to _seatBody's yaw.
    /// </summary>
    private Func<Vector3> _seatAt;
    private Transform _seatBody;

    /// <summary>
    /// Someone else takes this body over: only the component goes, and the animation is
    /// left to them.
    /// </summary>
    public void Yield()
    {
        // The flag stops OnDestroy from releasing an animation that now belongs to the new user.
        // The bird is taken off the seat first because OnDestroy destroys the seat object and
        // would take its children with it.
        _yielded = true;
        if (Seat != null && transform.parent == Seat) transform.SetParent(null, true);
        UnityEngine.Object.Destroy(this);
    }

    /// <summary>
    /// This bird is nobody's any more: from now on it may leave. Idempotent.
    /// </summary>
    internal void Release()
    {
        // A second call keeps the first _freeAt, so FreeSeconds counts from the first release.
        if (_free) return;
        _free = true;
        _freeAt = Time.time;
    }

    /// <summary>
    /// Once a second: a bird whose owner is no longer here is freed, and a free bird that
    /// sits, hangs or circles flies off when you are far from it or it has been free too long.
    /// </summary>
    private void Unowned()
    {
        // Checked at most once a second, not every frame.
        if (Time.time < _nextFree) return;
        _nextFree = Time.time + 1f;

        if (!_free && Owner != 0 && PerchView.PlayerOf(Owner) == null) Release();
        // Only a bird at rest on its seat, hanging or circling is sent away; flying, landing and
        // leaving birds are left alone.
        if (!_free || State != Sits && State != Hover && State != Circles) return;

        Player me = Player.m_localPlayer;
        // True when there is no local player or the player is more than FreeNear metres off.
        bool nearByMe = me == null || Vector3.Distance(me.transform.position, transform.position) > FreeNear;
        bool outTooLong = Time.time - _freeAt > FreeSeconds;
        if (!nearByMe && !outTooLong) return;

        // Leave turns this point ahead of the bird into a far target 80 m out along that line and
        // 30 m up.
        Leave(transform.position + transform.forward * 10f);
    }

    private static float Size { get { return Shoulder.Scale * Shoulder.SizeFor(Level); } }

    private float MySize { get { return _size > 0f ? _size : Size; } }

    /// <summary>
    /// One story bird coming in from <paramref name="from"/> and settling on its seat, or
    /// hanging in the air over it.
    /// </summary>
    internal static StoryBird Come(Vector3 from, Vector3 seat, float yaw, bool hover, int own = -1, string look = "")
    {
        // The first seat is put at the starting point, so the picture begins perched there; Land
        // below makes the real seat, takes off and destroys this one.
        Transform mount = NewSeat(from, yaw);
        // own of 0 or more makes a person's raven at the level-0 size, own 1 picking munin. The
        // default -1 makes a story bird, which Sitter also gets as munin (own != 0).
        float dimension = own >= 0 ? Shoulder.Scale * Shoulder.SizeFor(0) : Size;
        GameObject bird = Perches.Sitter(mount, own != 0, dimension);
        if (bird == null)
        {
            UnityEngine.Object.Destroy(mount.gameObject);
            Log("no picture made (Perches.Sitter)");
            return null;
        }

        Log("comes from " + Where(from) + " to " + Where(seat) + (hover ? " (in the air)" : " (to sit)"));

        StoryBird fw = bird.AddComponent<StoryBird>();
        fw.Seat = mount;
        fw._hover = hover;
        // Only story birds get a look; with own of 0 or more _lookText stays null and Paint does
        // nothing.
        var l = own < 0 ? StoryLooks.Get(look) ?? StoryLooks.Default : null;
        if (own >= 0) { fw._munin = own == 1; fw._size = dimension; }
        if (l != null) { fw._lookText = l.Text; fw._lookId = l.Id; }
        // Painted once on the perched picture, and again inside TakeOff after the flying body is
        // swapped in.
        fw.Paint();
        fw.Land(seat, yaw);
        // Made after Land so TailPoint measures the renderers of whatever body Land left in place.
        if (l != null && l.Streak) fw.Streak();

        fw._ringPhase = UnityEngine.Random.Range(0f, 10f);
        Live.Add(fw);
        return fw;
    }

    /// <summary>A person's raven, already sitting on its seat with its own look.</summary>
    internal static StoryBird Sit(Vector3 seat, float yaw, bool munin, float size, string lookText, string lookId)
    {
        // Stays perched at State Sits with no Land call, is marked _npc and is not put into Live.
        Transform mount = NewSeat(seat, yaw);
        GameObject bird = Perches.Sitter(mount, munin, size);
        if (bird == null)
        {
            UnityEngine.Object.Destroy(mount.gameObject);
            return null;
        }

        StoryBird fw = bird.AddComponent<StoryBird>();
        fw._npc = true;
        fw._munin = munin;
        fw._size = size;
        fw._lookText = lookText;
        fw._lookId = lookId ?? "";
        fw.Seat = mount;
        fw._ringPhase = UnityEngine.Random.Range(0f, 10f);

        fw.Paint();
        return fw;
    }

    /// <summary>
    /// New colours on the same raven: the old look is taken off and the new one put on,
    /// so what you see is the change and not a bird gone and a bird there.
    /// </summary>
    internal void Repaint(string lookText, string lookId)
    {
        // Same id and same text: nothing to do.
        if (_lookId == (lookId ?? "") && _lookText == lookText) return;

        // Each material is turned back into its original through EyeGlow.Original and OwnOf. This
        // must come before Drop and before _paint goes null, since OwnOf finds originals only
        // through the old paint.
        foreach (Renderer rr in GetComponentsInChildren<Renderer>(true))
        {
            if (rr == null || rr is ParticleSystemRenderer) continue;
            Material[] m = rr.sharedMaterials;
            for (int i = 0; i < m.Length; i++) m[i] = OwnOf(EyeGlow.Original(m[i]));
            rr.sharedMaterials = m;
        }
        RavenLooks.Drop(_paint);
        _paint = null;

        _lookText = lookText;
        _lookId = lookId ?? "";
        Paint();

        ShoulderLife sl = GetComponent<ShoulderLife>();
        // The eyes are set up again over the new materials.
        if (sl != null) sl.EyesAgain();
    }

    private static Transform NewSeat(Vector3 at, float yaw)
    {
        var go = new GameObject("RavenWatch_StorySeat");
        go.transform.position = at;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        return go.transform;
    }

    // The seat follows a point given by the caller, turned the way the body is turned.
    internal void FollowSeat(Func<Vector3> at, Transform body)
    {
        _seatAt = at;
        _seatBody = body;
    }

    /// <summary>
    /// Moves to a new seat and flies there. The component and the look stay; only the
    /// seat changes. Whatever this bird is doing now, it is done with that and comes to
    /// the new one.
    /// </summary>
    internal void Land(Vector3 seat, float yaw)
    {
        // Any following of a body ends here; the new seat stays where it is put.
        _seatAt = null;
        Transform was = Seat;
        Transform mark = NewSeat(seat, yaw);
        // A landing bird first finishes onto the old seat, so TakeOff below starts from a plain
        // perch.
        if (State == Landing) SitDown();
        if (State == Hover) { _hover = false; State = Flies; }
        Seat = mark;

        // A perched bird takes off aiming 2 m above the new seat. One already in the air starts a
        // new leg, and the reset _since gives it a fresh GiveUp window.
        if (State == Sits) TakeOff(seat + Vector3.up * 2f);
        else
        {
            if (_motor != null && _motor.Body != null) _motor.Body.NewLeg();
            State = Flies; _since = Time.time;
        }
        // With no motor, because there is no local player or RavenMotor.Of gave nothing, the bird
        // is put straight onto the new seat.
        if (_motor == null) SitDown();
        // The old seat goes last, after TakeOff or SitDown has taken the bird off it.
        if (was != null) UnityEngine.Object.Destroy(was.gameObject);
    }

    /// <summary>
    /// A new direction to look, not a new place. Sitting, it turns on its seat towards
    /// that point; in the air it faces it while hanging over the seat.
    /// </summary>
    internal void Face(Vector3 point)
    {
        // In the air the point is only stored for the hover branch. On the seat the whole seat is
        // turned, at 120 degrees a second in LateUpdate, and a point under 0.1 m away on the flat
        // is ignored.
        if (State == Hover || _hover) { _faceAt = point; return; }
        _faceAt = point;
        Vector3 d = point - transform.position;
        d.y = 0f;
        if (d.sqrMagnitude < 0.01f || Seat == null) return;
        _faceTo = Quaternion.LookRotation(d.normalized, Vector3.up);
        _turning = true;
    }

    /// <summary>Shows the words over the bird and lets it caw.</summary>
    internal void Say(string text)
    {
        if (Chat.instance == null || string.IsNullOrEmpty(text)) return;
        // The text stays up as long as RavenSpeech gives for it at bird pace, 0.55 above the bird.
        Chat.instance.SetNpcText(gameObject, Vector3.up * 0.55f, 40f, RavenSpeech.Seconds(text, RavenSpeech.Pace.Bird), "", text, false);
        ScreamFx.CawAt(transform, transform.position, 0.55f, 0.8f, false);
    }

    /// <summary>
    /// Time is up: flies off away from <paramref name="toward"/>'s side, far and high,
    /// and is gone after a while.
    /// </summary>
    internal void Leave(Vector3 toward)
    {
        // Works on the flat only; with toward within 1 m the bird uses its own forward. From
        // (0,0,0) toward (10,5,0) the target is (80,30,0).
        Vector3 d = toward - transform.position;
        d.y = 0f;
        if (d.sqrMagnitude < 1f) d = transform.forward;
        _away = transform.position + d.normalized * 80f + Vector3.up * 30f;

        // A landing bird is set down first so TakeOff can lift it from a plain perch.
        if (State == Landing) SitDown();
        if (State == Sits) TakeOff(_away);
        _hover = false;

        // No motor means it cannot fly, so it goes in a puff.
        if (_motor == null) { Gone(); return; }
        if (_motor.Body != null) _motor.Body.NewLeg();
        State = Away;
        _since = Time.time;
    }

    /// <summary>Goes in a puff where it is.</summary>
    internal void Gone()
    {
        Perches.Puff(gameObject, _munin, "a story bird gone");
    }

    internal void Vanish()
    {
        UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>
    /// Flies in rings around a character's head, <paramref name="up"/> above it, until it
    /// is told otherwise.
    /// </summary>
    internal void Circle(Character around, float r, float up)
    {
        // A null character is ignored. With no motor after TakeOff the bird keeps its current
        // state and never starts circling.
        if (around == null) return;
        _around = around;
        _ringR = r;
        _ringUp = up;
        _hover = false;

        if (State == Landing) SitDown();
        if (State == Sits) TakeOff(around.GetHeadPoint() + Vector3.up * up);
        if (_motor == null) return;
        if (_motor.Body != null) _motor.Body.NewLeg();
        State = Circles;
        _since = Time.time;
    }

    /// <summary>
    /// The trail is a separate object, not a child, so it lives on after the bird and fades.
    /// TrailFollow keeps it at the tail each frame, and any failure here is only logged.
    /// </summary>
    private void Streak()
    {
        try
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return;

            var trail = new GameObject("RavenWatch_StoryBirdTrail");
            trail.transform.position = transform.position;
            var follow = trail.AddComponent<TrailFollow>();
            follow.Target = transform;
            follow.At = TailPoint();

            var tr = trail.AddComponent<TrailRenderer>();
            var mat = new Material(shader);
            mat.name = "RavenWatch story trail";
            mat.hideFlags = HideFlags.HideAndDontSave;
            tr.sharedMaterial = mat;
            tr.time = TrailSeconds;
            tr.minVertexDistance = 0.15f;
            // Width starts at 0.3, is full at TrailRise (0.14 of the length) and narrows to 0.
            // With TrailWidth 0.1 the widest part is 0.1 m.
            tr.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.3f),
                new Keyframe(TrailRise, 1f),
                new Keyframe(1f, 0f));
            tr.widthMultiplier = TrailWidth;

            var gradient = new Gradient();
            // Alpha is 0 at the head, TrailPeak 0.6 at TrailRise, 0.36 at 0.4 and 0 at the end, so
            // the trail shows a little behind the bird and not on it.
            gradient.SetKeys(
                new[] {
                    new GradientColorKey(TrailHead, 0f),
                    new GradientColorKey(new Color(0.6f, 0.8f, 1f), 0.4f),
                    new GradientColorKey(TrailTail, 1f) },
                new[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(TrailPeak, TrailRise),
                    new GradientAlphaKey(TrailPeak * 0.6f, 0.4f),
                    new GradientAlphaKey(0f, 1f) });
            tr.colorGradient = gradient;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            _trail = trail.transform;
        }
        catch (Exception ex) { Log("trail: " + ex.Message); }
    }

    /// <summary>
    /// A point in the bird's own space near the back of its drawn bounds: centred on x, at the
    /// bounds' height, 85% of the half-depth behind the centre. With local centre (0,0.3,0.1) and
    /// half-depth 0.4 it gives (0,0.3,-0.24).
    /// </summary>
    private Vector3 TailPoint()
    {
        Bounds b = new Bounds();
        bool any = false;
        foreach (Renderer r in GetComponentsInChildren<Renderer>())
        {
            if (r == null || r is ParticleSystemRenderer || r is TrailRenderer) continue;
            if (!any) { b = r.bounds; any = true; }
            else b.Encapsulate(r.bounds);
        }
        if (!any) return new Vector3(0f, 0.2f, -0.25f);
        Vector3 c = transform.InverseTransformPoint(b.center);
        // The bounds are world-aligned, so this local extent is approximate, and its signs can
        // flip with rotation, hence the Abs.
        Vector3 e = transform.InverseTransformVector(b.extents);
        e = new Vector3(Mathf.Abs(e.x), Mathf.Abs(e.y), Mathf.Abs(e.z));
        return new Vector3(0f, c.y, c.z - e.z * 0.85f);
    }

    /// <summary>
    /// Needs a local player, since ShoulderLife.Init takes one; without one nothing changes and the
    /// bird stays perched. Order matters: pose removed, flying body swapped in, bird unparented,
    /// life and animation taken, motor got, then painted and launched.
    /// </summary>
    private void TakeOff(Vector3 aim)
    {
        Player me = Player.m_localPlayer;
        if (me == null) return;

        // Destroyed within this call rather than at the end of the frame, before the body is
        // swapped.
        foreach (PerchPose p in GetComponents<PerchPose>()) DestroyImmediate(p);

        Raven t = Shoulder.Template(_munin);
        if (t != null && t.m_visual != null)
        {
            Perches.ToTemplate(gameObject, t.m_visual);
            Perches.Reveal(gameObject, false);
        }
        transform.SetParent(null, true);

        _life = gameObject.AddComponent<ShoulderLife>();
        _life.Init(me, _munin, Level);
        _life.Still = true;
        AnimDirector.Take(gameObject, RavenAct.Outing, this, Name);
        _motor = RavenMotor.Of(gameObject, _munin);
        Paint();
        if (_motor == null) return;

        _motor.Launch(_motor.TakeoffVelocity(aim, Vector3.zero, Name), Name, 1f);
        State = Flies;
        _since = Time.time;
    }

    // Where the seat is relative to this bird, in words: what is over the seat, and
    // whether something lies between the bird and it.
    private string Blocked()
    {
        // Text for the log when a bird gives up; empty when there is no seat.
        if (Seat == null) return "";
        Vector3 there = Seat.position;

        Vector3 d = there - transform.position;
        RaycastHit hear;
        string roof;
        string which;
        // The ray starts 0.3 m above the seat, so 0.3 is added back; a hit 2.0 m along reads as
        // 2.3 m over the seat.
        if (Physics.Raycast(there + Vector3.up * 0.3f, Vector3.up, out hear, 6f, RavenMotor.Mask))
            roof = "a roof " + (hear.distance + 0.3f).ToString("0.0") + " m over the seat (" + hear.collider.name + ")";
        else roof = "open sky over the seat";

        // Stops 0.3 m short of the seat, so the surface it sits on does not count as something in
        // between.
        if (Physics.Raycast(transform.position, d.normalized, out hear, d.magnitude - 0.3f, RavenMotor.Mask))
            which = hear.collider.name + " between, " + hear.distance.ToString("0.0") + " m from the bird";
        else which = "a clear line to it";

        return " — " + roof + ", " + which + ", " + d.magnitude.ToString("0.0") + " m off";
    }

    /// <summary>
    /// Flat unit direction; a vertical or zero vector gives world forward.
    /// </summary>
    private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward; }

    private void LateUpdate()
    {
        // A seat that follows a body stops following once the body is gone.
        if (_seatAt != null && _seatBody == null) _seatAt = null;
        // Position comes from the caller's point and only the yaw comes from the body, so the seat
        // stays upright.
        if (_seatAt != null && Seat != null)
        {
            Seat.position = _seatAt();
            Seat.rotation = Quaternion.Euler(0f, _seatBody.eulerAngles.y, 0f);
        }
        // A bird whose seat has gone destroys itself.
        if (Seat == null) { UnityEngine.Object.Destroy(gameObject); return; }
        Unowned();
        if (State != _wasState)
        {
            _wasState = State;
            Note(StateName(State)
                + " at " + Where(transform.position)
                + ", seat " + Where(Seat.position)
                + (Player.m_localPlayer != null
                    ? ", " + Mathf.RoundToInt(Vector3.Distance(transform.position, Player.m_localPlayer.transform.position)) + " m from you"
                    : ""));
        }
        float dt = Time.deltaTime;

        // Sitting, only the seat's turn from Face runs; there is no motor or life to drive.
        if (State == Sits)
        {
            if (_turning)
            {
                Seat.rotation = Quaternion.RotateTowards(Seat.rotation, _faceTo, 120f * dt);
                _turning = Quaternion.Angle(Seat.rotation, _faceTo) > 1f;
            }
            return;
        }
        // The flying states need both motor and life, and without them the frame does nothing.
        if (_motor == null || _life == null) return;

        if (State == Away)
        {
            // Steers at the body's cruise speed, or 5 if there is no flight body.
            _motor.Steer(_away, _motor.Body != null ? _motor.Body.Style.Cruise : 5f, false, 0f, dt);
            _motor.Finish(dt, 0f);
            if (Vector3.Distance(transform.position, Seat.position) > LeaveGone || Time.time - _since > LeaveSeconds)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
        }
        else if (State == Circles)
        {
            // A lost target or flight body sends the bird off.
            if (_around == null || _motor.Body == null) { Leave(transform.position + transform.forward * 10f); return; }
            float t = Time.time + _ringPhase;
            // The mark bobs 0.5 m up and down above the head; sin(t*0.5) repeats every 4π, about
            // 12.6 s.
            Vector3 mark = _around.GetHeadPoint() + Vector3.up * (_ringUp + Mathf.Sin(t * 0.5f) * 0.5f);
            Vector3 aim = CirclePlan.Ring(
                transform.position, mark,
                Mathf.Lerp(_ringR * 0.85f, _ringR * 1.15f, Mathf.PerlinNoise(t * 0.12f, _ringPhase)),
                34f, 1f);
            float gap = Vector3.Distance(transform.position, mark);
            _motor.Steer(aim, _motor.Body.Style.Cruise
                * Mathf.Lerp(0.65f, 1f, Mathf.InverseLerp(RingNear, RingFar, gap)), false, 0f, dt);
            _motor.Finish(dt, 0f);
        }
        else if (State == Hover || (_hover && (State == Flies || State == Final)))
        {
            if (_motor.Body == null) { Perches.Puff(gameObject, _munin, "a story bird lost its wings"); return; }
            Vector3 aim = Seat.position;
            Vector3 look = (_faceAt != Vector3.zero ? _faceAt : aim + Seat.forward) - transform.position;
            look.y = 0f;
            float gap = Vector3.Distance(transform.position, aim);
            // In Hover the weight is always 1. Still flying in, it is 1 - gap/8, so at 2 m it is
            // 0.75.
            if (gap < 8f && look.sqrMagnitude > 0.01f)
                _motor.Body.FaceHint(look.normalized, 1f - gap / 8f * (State == Hover ? 0f : 1f));
            // Full cruise beyond 15 m and 0.7 of it closer; the other arguments change at 4 m and
            // 6 m.
            float s = _motor.Steer(aim, gap > 15f ? _motor.Body.Style.Cruise : _motor.Body.Style.Cruise * 0.7f,
                true, gap < 4f ? 1f : 0f, dt, Vector3.zero, gap < 6f ? 0.3f : 1f);
            // Rises from 0 at 3 m to 0.5 on the seat; at 1.5 m it is 0.25.
            _motor.Finish(dt, gap < 3f ? Mathf.Clamp01(1f - gap / 3f) * 0.5f : 0f);
            // Once Steer returns less than 1.2 the bird counts as hanging, and the GiveUp check
            // below stops.
            if (State != Hover && s < 1.2f) State = Hover;

            if (State != Hover && Time.time - _since > GiveUp)
            {
                Perches.Puff(gameObject, _munin, "a story bird never got there");
                return;
            }
        }
        else if (State == Flies || State == Final)
        {
            if (_motor.Body == null) { Perches.Puff(gameObject, _munin, "a story bird lost its wings"); return; }

            // A story bird that is late does not vanish. Its seat is moved to where it is, so from
            // then on it hangs there and soon counts as Settled.
            if (Time.time - _since > GiveUp)
            {
                if (_npc)
                {
                    // A person's raven that cannot reach its seat does not hang in the air.
                    Perches.Puff(gameObject, _munin, "a person's raven never got to its seat");
                    return;
                }
                Note("its seat out of reach: it hangs in the air where it got to" + Blocked());
                Seat.position = transform.position;
                _hover = true;
                State = Hover;
                _since = Time.time;
                return;
            }

            Vector3 pad = Seat.position;
            Vector3 face = Flat(Seat.forward);

            if (State == Flies)
            {
                // First a mark in front of and above the seat, then the final way in from there.
                Vector3 mark = pad - face * 1.6f + Vector3.up * 1.2f;
                _motor.Steer(mark, _motor.Body.Style.Cruise, true, 0f, dt);
                _motor.Finish(dt, 0f);
                if (Vector3.Distance(transform.position, mark) < 1.2f || Vector3.Distance(transform.position, pad) < 2f)
                {
                    _motor.Body.MarkFinal();
                    State = Final;
                }
            }
            else
            {
                // The last approach to the landing mark above and behind the seat, turning
                // to face the way the seat faces as it gets close.
                Vector3 mark = pad + Vector3.up * FlightBody.LandAbove - face * FlightBody.LandBehind;
                float gap = Vector3.Distance(transform.position, mark);
                // Facing weight is 0 at TurnFrom or farther and grows to 1 at the mark.
                _motor.Body.FaceHint(face, 1f - Mathf.Min(gap, RavenFlight.TurnFrom) / RavenFlight.TurnFrom);
                float s = _motor.Steer(mark,
                    _motor.Body.HomeSpeed(5f, Vector3.zero), true, gap < 4f ? 2f : 0f, dt);
                // The flare is kept at 0.5 or more, so a tiny flare cannot blow up the division.
                _motor.Finish(dt, Mathf.Clamp01(1f - gap / Mathf.Max(0.5f, _motor.Landing().Flare)));

                if (_motor.Body.CanLand(s, Vector3.zero))
                {
                    // NextLand is set before BeginLand, which asks the life for its landing.
                    _life.NextLand = _motor.Landing();
                    BeginLand();
                }
            }
        }
        else if (State == Landing)
        {
            LandStep();
            return;
        }

        // Runs after steering in every airborne state; Landing skips it because LandStep places
        // the bird itself.
        if (this != null && _life != null && State != Landing) _life.Apply();
    }

    private void BeginLand()
    {
        State = Landing;
        _motor.Grounded();
        _life.VanillaFly = false;
        _life.Still = false;

        // Offset and rotation are stored in the seat's own frame, Shoulder.Rotation included, so
        // LandStep still lands right if the seat moves or turns meanwhile.
        Quaternion now0 = Seat.rotation * Quaternion.Euler(Shoulder.Rotation);
        _landOff = Quaternion.Inverse(now0) * (transform.position - Seat.position);
        _landFromRot = Quaternion.Inverse(now0) * transform.rotation;
        // True when the life plays a landing clip; LandStep then takes its progress from that
        // clip.
        _clip = _life.BeginLand();
        _settle = Time.time;
    }

    private Vector3 _landOff;
    /// <summary>
    /// The far point Leave chose; Away steers to it.
    /// </summary>
    private Vector3 _away;
    private Quaternion _landFromRot;
    /// <summary>
    /// Goal rotation of the seat while _turning is set.
    /// </summary>
    private Quaternion _faceTo;
    private bool _clip;
    private bool _yielded;
    private bool _turning;

    private void LandStep()
    {
        Quaternion now = Seat.rotation * Quaternion.Euler(Shoulder.Rotation);
        float t;
        bool run;
        if (_clip)
        {
            run = _life.StepLand(out t);
        }
        else
        {
            // No clip: the bird is lowered straight onto the seat over a moment.
            t = Mathf.Clamp01((Time.time - _settle) / 0.35f);
            run = t < 1f;
            t = t * t * (3f - 2f * t);
        }

        // The stored offset shrinks to zero as t reaches 1, bringing the bird onto the seat.
        transform.position = Seat.position + now * (_landOff * (1f - t));
        // The turn runs LandTurnRate times faster than the move and is held at 1 once done.
        transform.rotation = Quaternion.Slerp(now * _landFromRot, now, Mathf.Clamp01(t * ShoulderPin.LandTurnRate));

        // Sits when the clip or the blend ends, and after 4 s in any case.
        if (!run || Time.time - _settle > 4f) SitDown();
    }

    /// <summary>
    /// Gives back the animation and hands the body to Perches.Seat at this bird's size. The
    /// references to life and motor are dropped, and it is painted again since the perched picture
    /// has its own renderers.
    /// </summary>
    private void SitDown()
    {
        AnimDirector.Release(gameObject, this);
        Perches.Seat(gameObject, Seat, _munin, MySize);
        _life = null;
        _motor = null;
        State = Sits;
        Paint();
    }

    private void Paint()
    {
        try
        {
            // Nothing happens when painting is off or the bird has no look text.
            if (!PaintOn) return;
            Look l;
            if (_lookText == null) return;
            if (!_looks.TryGetValue(_lookId, out l))
            {
                l = Look.Parse(_lookText, _lookId);
                _looks[_lookId] = l;
            }

            // The paint is made once and kept until Repaint or OnDestroy drops it.
            if (_paint == null) _paint = RavenLooks.Use(l, _munin);
            if (_paint == null) { Note("look not painted: " + RavenLooks.Problem); return; }
            bool any = false;

            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                // Renderers under an FxOn are left as they are.
                if (r.GetComponentInParent<FxOn>() != null) continue;
                Material[] m = r.sharedMaterials;
                Material[] d = new Material[m.Length];
                bool body = false;
                for (int i = 0; i < m.Length; i++)
                {
                    // Materials are first turned back into their originals, so a renderer painted
                    // before is not painted over its painted materials.
                    d[i] = OwnOf(EyeGlow.Original(m[i]));
                    body = body || RavenLooks.IsBody(d[i]);
                }
                // Only renderers holding at least one body material are dressed.
                if (!body) continue;

                r.sharedMaterials = RavenLooks.Dress(_paint, d);
                any = true;
            }
            ShoulderLife sl = GetComponent<ShoulderLife>();
            if (sl != null) sl.EyesAgain();

            if (!any) Note("look: no body renderer found");
        }
        catch (Exception ex)
        {
            // A failed look is logged and never thrown, so the bird still appears unpainted.
            if (Plugin.Instance != null) Plugin.Instance.LogError("Story bird look: " + ex.Message);
        }
    }

    /// <summary>
    /// Reverse lookup in the paint's table, whose values are painted materials and keys their
    /// originals. A painted material gives back its original; anything else comes back unchanged.
    /// </summary>
    private Material OwnOf(Material m)
    {
        if (m == null || _paint == null) return m;
        foreach (var kv in _paint.Mats)
            if (kv.Value == m) return kv.Key;
        return m;
    }

    internal static string StateName(int s)
    {
        switch (s)
        {
            case Sits: return "sits";
            case Flies: return "flies in";
            case Final: return "final way in";
            case Landing: return "landing";
            case Away: return "away";
            case Hover: return "hangs in the air";
            case Circles: return "circles";
        }
        return s.ToString();
    }

    /// <summary>
    /// Log text: state, place, distance from you, seat, renderers drawn out of all of them, whether
    /// it is painted, and each material with its shader and alpha.
    /// </summary>
    internal string Describe()
    {
        Player me = Player.m_localPlayer;
        int shown = 0, total = 0;
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            total++;
            if (r.enabled && r.gameObject.activeInHierarchy) shown++;
        }
        string shaders = "";
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r is ParticleSystemRenderer) continue;
            foreach (Material m in r.sharedMaterials)
                if (m != null)
                    shaders += " [" + r.name + ": " + m.name + " / " + (m.shader != null ? m.shader.name : "-")
                        + (m.HasProperty("_Color") ? " a=" + m.color.a.ToString("0.00") : "") + "]";
        }
        return StateName(State)
            + " at " + Where(transform.position)
            + (me != null ? ", " + Mathf.RoundToInt(Vector3.Distance(transform.position, me.transform.position)) + " m from you" : "")
            + ", seat " + (Seat != null ? Where(Seat.position) : "-")
            + ", renderers " + shown + "/" + total
            + ", painted " + (_paint != null)
            + shaders;
    }

    private void OnDestroy()
    {
        // Setting Target to null stops the trail following. It is destroyed TrailSeconds plus 0.2
        // s later, so its last points have time to run out.
        Live.Remove(this);
        if (_trail != null)
        {
            var b = _trail.GetComponent<TrailFollow>();
            if (b != null) b.Target = null;
            UnityEngine.Object.Destroy(_trail.gameObject, TrailSeconds + 0.2f);
        }
        Note("gone at " + Where(transform.position) + " (" + StateName(State) + ")");
        // Skipped after Yield, since the animation then belongs to someone else.
        if (!_yielded) AnimDirector.Release(gameObject, this);
        RavenLooks.Drop(_paint);
        _paint = null;
        // The seat belongs to this bird and goes with it.
        if (Seat != null) UnityEngine.Object.Destroy(Seat.gameObject);
    }

    /// <summary>Keeps the trail at the bird's tail; once the bird is gone the trail fades out.</summary>
    internal sealed class TrailFollow : MonoBehaviour
    {
        internal Transform Target;
        internal Vector3 At;

        private void LateUpdate()
        {
            if (Target != null)
            {
                transform.position = Target.TransformPoint(At);
                return;
            }
            // Target became null because the bird was destroyed, not because it was set to null,
            // so the trail gets its own 2 s to fade. Afterwards Target is a true null and this
            // runs only once.
            if (!ReferenceEquals(Target, null))
            {
                Target = null;
                UnityEngine.Object.Destroy(gameObject, 2f);
            }
        }
    }
}
}
