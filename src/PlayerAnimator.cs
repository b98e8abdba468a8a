/*
 * Layers procedural animation over the game's own animation for each player, blending clips on
 * four layer slots and writing body and bone rotations after the game's Animator has posed the
 * model. Each LateUpdate measures motion values, lets rules pick clips for slots 0–2 wherever code
 * is not playing, and advances the fade weights. It then rebases the touched bones on the game's
 * pose and bends the visual around a pivot. Clips are applied bone by bone, and the result is
 * eased and committed. Code-started clips can be written out with Code and replayed on another
 * instance with Take. When nothing is visible, bones and the visual transform are handed back to
 * the game unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using static System.Single;

namespace WeldaVex
{
    // Програвач анімацій гравця. Тіло згинається навколо точки опори, кістки доганяють
    // згладжено. Шари — стек, кожен зі своїм кліпом, вагою і швидкістю.
    // Код запускає кліп через Play; RunRules запускає правила у слотах, де код не грає.
    [DefaultExecutionOrder(-1000)]
    internal class PlayerAnimator : MonoBehaviour
    {
        /// <summary>
        /// Indices into _values that Measure writes directly; slots 0–4 hold the smoothed speed,
        /// forward, sideways, vertical and turn values.
        /// </summary>
        private const int Ground = 5, Water = 6, Air = 7, Height = 8, Attack = 9;

        /// <summary>
        /// Camera distance in world units beyond which a non-local player with no code-driven layer
        /// ignores rules; LateUpdate compares it squared.
        /// </summary>
        internal static float FarFromCamera = 80f;

        private Player _p;
        private Transform _visual;
        private Animator _anim;
        /// <summary>
        /// Filled by For and emptied by OnDestroy; Of uses Unity's null check, so a destroyed
        /// component counts as absent.
        /// </summary>
        private static readonly Dictionary<Player, PlayerAnimator> All = new Dictionary<Player, PlayerAnimator>();
        private static readonly int GroundHash = Animator.StringToHash("onGround");
        private static readonly int WaterHash = Animator.StringToHash("inWater");

        // кістки, які кліпи пишуть цього кадру (крім body і move) — решта повертається до гри
        private static readonly HashSet<string> Touched = new HashSet<string>();

        // вихідна поза візуала, поки тіло зсунуте
        private Vector3 _visualPos;
        /// <summary>
        /// Saved once when the body first moves and written back by RestoreVisual.
        /// </summary>
        private Quaternion _visualRot;
        private bool _visualMoved;

        /// <summary>
        /// Previous position and yaw, used by Measure to derive velocity and turn rate per second.
        /// </summary>
        private Vector3 _lastPos;
        private float _lastYaw;

        // висота над землею і прапорці оновлюються не кожен кадр
        private float _nextHeight, _nextTags;

        private bool _measured; // швидкість ще не виміряна — перший запис без промаху

        // для звіту про глюки
        private Vector3 _prevBody;
        private bool _hadBody;

        /// <summary>
        /// Temporary run used by Play to swap Now and Was through a third slot.
        /// </summary>
        private readonly Run _scratch = new Run();
        /// <summary>
        /// RunRules only looks at slots 0–2, so slot 3 can only be driven from code or Take.
        /// </summary>
        private readonly Layer[] _layers = new Layer[4];
        /// <summary>
        /// Bone cache by name; an entry whose transform was destroyed is dropped and searched for
        /// again in BoneOf.
        /// </summary>
        private readonly Dictionary<string, Bone> _bones = new Dictionary<string, Bone>();
        /// <summary>
        /// Names not found under the current visual; cleared when the visual is looked up again, so
        /// they get retried.
        /// </summary>
        private readonly HashSet<string> _missing = new HashSet<string>();
        /// <summary>
        /// Starts true, so idle frames before any playback do not call Rest.
        /// </summary>
        private bool _resting = true;
        /// <summary>
        /// One value per entry of PlayerAnims.Values, read by name through ValueOf.
        /// </summary>
        private readonly float[] _values = new float[PlayerAnims.Values.Length];
        /// <summary>
        /// Time.time when the player left both ground and water; -1 while on either.
        /// </summary>
        private float _airSince = -1f;
        /// <summary>
        /// Last logged local rotation per bone, used by Record to find the biggest per-frame jump.
        /// </summary>
        private readonly Dictionary<string, Quaternion> _prevBone = new Dictionary<string, Quaternion>();
        /// <summary>
        /// Reused builder for the per-frame log line.
        /// </summary>
        private readonly StringBuilder _line = new StringBuilder();

        /// <summary>
        /// One playing instance of a clip: its name, the clip resolved again each frame, its start
        /// on the PlayerAnims.Now clock, speed and blend weight.
        /// </summary>
        private sealed class Run
        {
            public string Clip;
            public PAnimClip C;
            public double Start;
            public float Speed = 1f;
            public float Weight;
            /// <summary>
            /// -1 means no previous moment yet, so Sounds fires nothing on the first frame.
            /// </summary>
            public float LastMoment = -1f;
            public bool NeedFreeze;
            /// <summary>
            /// Set by Whole each frame and read afterwards by Bones; it is not copied by From.
            /// </summary>
            public float Moment;
            public Dictionary<string, Quaternion> FrozenPose = new Dictionary<string, Quaternion>();
            public Dictionary<string, Quaternion> Aims = new Dictionary<string, Quaternion>();

            /// <summary>
            /// Start and Speed are left as they are; Play overwrites them right after clearing.
            /// </summary>
            public void Clear()
            {
                Clip = null; C = null; Weight = 0f; LastMoment = -1f; FrozenPose.Clear(); Aims.Clear();
                NeedFreeze = false;
            }

            /// <summary>
            /// Scalars are copied, but the two dictionaries are swapped instead of copied, so the
            /// source ends up holding this run's old dictionaries. That is why Play clears _scratch
            /// after a swap.
            /// </summary>
            public void From(Run o)
            {
                Clip = o.Clip; C = o.C; Start = o.Start; Speed = o.Speed;
                Weight = o.Weight; LastMoment = o.LastMoment; NeedFreeze = o.NeedFreeze;
                var t = FrozenPose; FrozenPose = o.FrozenPose; o.FrozenPose = t;
                t = Aims; Aims = o.Aims; o.Aims = t;
            }
        }

        internal enum Source
        {
            Code, // запустив код, анімація його
            Rule  // запустило правило, воно за це відповідає
        }

        /// <summary>
        /// A slot: Now fades toward Target (1 or 0) and Was fades to zero, both at 1/FadeSeconds
        /// weight per second. Hold &gt;= 0 pins the clip moment to that many seconds.
        /// </summary>
        private sealed class Layer
        {
            public readonly Run Now = new Run(), Was = new Run();
            public float Target, FadeSeconds = 0.25f, Hold = -1f;
            public Source From;
            public PAnimRule Rule; // яке правило зараз грає (у слоті їх може бути кілька)
            public float RuleSince; // коли воно запустило — щоб сусіднє не відбило за кадр

            public string Clip => Now.Clip;
            /// <summary>
            /// Busy while a clip is present and either aimed at full weight or still visible above
            /// 0.001.
            /// </summary>
            public bool Busy => Now.Clip != null && (Target > 0f || Now.Weight > 0.001f);
        }

        /// <summary>
        /// Tracks the pose the game gave a bone (Base) apart from the pose this component wrote
        /// (Written), so clip offsets never pile onto the component's own output.
        /// </summary>
        private sealed class Bone
        {
            public Transform T;
            public Quaternion Base = Quaternion.identity, Written = Quaternion.identity;
            public bool Wrote, HasOffset;
            public Quaternion Offset = Quaternion.identity;
            public Quaternion PrevBase = Quaternion.identity;
            public bool HadBase;
            public float GameMove; // на скільки кістку зрушила гра за кадр — для звіту

            // якщо гра не переписала кістку після нас, її база лишається тією ж
            public void Begin()
            {
                // If the rotation still matches what was written last frame (within 0.01°), the
                // game did not touch the bone, so the stored base is reused. Taking our own output
                // as the base would add the offset again every frame.
                Quaternion now = T.localRotation;
                if (Wrote && (now == Written || Quaternion.Angle(now, Written) < 0.01f)) now = Base;
                Base = now;
                // Resetting to the base makes this frame's clips start from the game pose.
                T.localRotation = now;
                GameMove = HadBase ? Quaternion.Angle(PrevBase, now) : 0f;
                PrevBase = now;
                HadBase = true;
            }

            // зміщення від бази, згладжене: нова анімація вмикається, а не рубає
            public void Ease(float k)
            {
                // d is the offset the clips produced this frame relative to the base. k = 1
                // applies it at once; the first call takes it without easing.
                Quaternion d = Quaternion.Inverse(Base) * T.localRotation;
                Offset = HasOffset ? Quaternion.Slerp(Offset, d, k) : d;
                HasOffset = true;
                T.localRotation = Base * Offset;
            }

            public void Commit()
            {
                // Begin and Release compare against this to tell whether the game rewrote the bone
                // since.
                Written = T.localRotation;
                Wrote = true;
            }

            // виходимо з кадру: не стерти чуже. Якщо між кадрами кістку змінили, зіграла гра.
            public void Release()
            {
                // Clearing HadBase makes the next Begin report zero game movement, and offset
                // easing restarts from nothing.
                if (Wrote && T != null && Quaternion.Angle(T.localRotation, Written) < 0.01f) T.localRotation = Base;
                Wrote = false;
                HasOffset = false;
                Offset = Quaternion.identity;
                HadBase = false;
            }
        }

        /// <summary>
        /// Returns null for a null player, an unregistered one or a destroyed component.
        /// </summary>
        internal static PlayerAnimator Of(Player p) => p != null && All.TryGetValue(p, out var a) && a != null ? a : null;

        /// <summary>
        /// Reuses an existing component on the player object before adding one, and always binds
        /// and registers it.
        /// </summary>
        internal static PlayerAnimator For(Player p)
        {
            if (p == null) return null;
            var a = Of(p);
            if (a != null) return a;
            a = p.gameObject.GetComponent<PlayerAnimator>();
            if (a == null) a = p.gameObject.AddComponent<PlayerAnimator>();
            a._p = p;
            All[p] = a;
            return a;
        }

        private void Awake()
        {
            // AddComponent runs Awake at once, so the layers exist before For returns and before
            // any Play.
            for (int i = 0; i < _layers.Length; i++) _layers[i] = new Layer();
        }

        private void OnDestroy()
        {
            // Rest hands bones and the visual back to the game before the registry entry goes
            // away.
            Rest();
            if (_p != null) All.Remove(_p);
        }

        // ---- код ----

        internal void Play(int slot, string clip, double start, float speed, float fade, Source from)
        {
            // Out-of-range slots and null clips are ignored.
            if (slot < 0 || slot >= _layers.Length || clip == null) return;
            var l = _layers[slot];
            var n = l.Now;
            // Той самий кліп ще згасає у Was — міняємо місцями, щоб він продовжив зі свого моменту.
            if (n.Clip != clip && l.Was.Clip == clip && l.Was.Weight > 0.001f)
            {
                // After this three-way swap _scratch holds swapped dictionaries, which Clear
                // empties. The returning run keeps its own Start, so it resumes where it was.
                _scratch.From(l.Was);
                l.Was.From(n);
                n.From(_scratch);
                _scratch.Clear();
                // If the run moved to Was was invisible, it is dropped.
                if (l.Was.Weight <= 0.001f) l.Was.Clear();
                l.Target = 1f;
                l.FadeSeconds = Mathf.Max(0.01f, fade);
                l.Hold = -1f;
                l.From = from;
                if (from == Source.Code) l.Rule = null;
                return;
            }
            // Example: Now "a" at weight 0.6 and Was "b" at 0.3 moves "a" into Was and cuts "b".
            // With "a" at 0.2, "b" keeps fading and "a" vanishes at once.
            if (n.Clip != clip)
            {
                // у Was лише те, що видно сильніше за те, що там уже згасає
                if (n.Clip != null && n.Weight > 0.001f && n.Weight >= l.Was.Weight) l.Was.From(n);
                // NeedFreeze makes a frozen clip capture the current pose on its first applied
                // frame.
                n.Clear();
                n.NeedFreeze = true;
            }
            else if (n.Weight < 0.05f)
            {
                // кліп майже згас: починаємо знову зі свіжою позою
                n.NeedFreeze = true;
                n.FrozenPose.Clear();
                n.LastMoment = -1f;
            }
            // Start is rewritten even for the same clip, so replaying a playing clip restarts its
            // timing.
            n.Clip = clip;
            n.Start = start;
            n.Speed = speed;
            l.Target = 1f;
            l.FadeSeconds = Mathf.Max(0.01f, fade);
            l.Hold = -1f;
            l.From = from;
            if (from == Source.Code) l.Rule = null;
        }

        internal void Stop(int slot, float fade, Source from)
        {
            if (slot < 0 || slot >= _layers.Length) return;
            var l = _layers[slot];
            // A layer with no clip can be stopped by either source.
            if (l.From != from && l.Clip != null) return; // шар запустив інший — чуже не душимо
            // This only sets the target; LateUpdate clears the run once its weight falls to 0.001.
            l.Target = 0f;
            l.FadeSeconds = Mathf.Max(0.01f, fade);
            l.Hold = -1f;
        }

        internal void Refreeze(int slot)
        {
            if (slot < 0 || slot >= _layers.Length) return;
            // Bones recaptures the frozen pose the next time this run is applied.
            _layers[slot].Now.NeedFreeze = true;
            _layers[slot].Now.FrozenPose.Clear();
        }

        internal void Hold(int slot, float seconds)
        {
            // Play and Stop reset Hold to -1, so a hold lasts until the next one of them or a
            // negative value here.
            if (slot >= 0 && slot < _layers.Length) _layers[slot].Hold = seconds;
        }

        // момент шару
        internal float TimeIn(int slot) { var l = _layers[slot]; return MomentOf(l.Now, l.Hold); }

        private float MomentOf(Run r, float hold)
        {
            // Falls back to a lookup when the run was not yet resolved this frame; an unknown clip
            // yields 0.
            var c = r.C ?? PlayerAnims.Find(r.Clip);
            if (c == null) return 0f;
            if (hold >= 0f) return hold;
            // Example: started at 10, now 12.5, speed 2 gives 5 seconds into the clip for
            // MomentFor. A clip with a Drive also passes that value's current reading.
            return c.MomentFor((float)(PlayerAnims.Now - r.Start) * r.Speed, c.Drive != null ? ValueOf(c.Drive) : 0f, c.Drive != null);
        }

        /// <summary>
        /// Out-of-range slots read as not playing, no clip and zero weight.
        /// </summary>
        internal bool Playing(int slot) => slot >= 0 && slot < _layers.Length && _layers[slot].Busy;
        internal string ClipIn(int slot) => slot >= 0 && slot < _layers.Length ? _layers[slot].Clip : null;
        internal float WeightIn(int slot) => slot >= 0 && slot < _layers.Length ? _layers[slot].Now.Weight : 0f;

        internal string RuleIn(int slot)
        {
            // Reports the rule name only while a clip is present.
            return slot >= 0 && slot < _layers.Length && _layers[slot].Rule != null && _layers[slot].Clip != null
                ? _layers[slot].Rule.Name : null;
        }

        // ---- спільний стан ----

        internal bool Missing(string bone) => _missing.Contains(bone);
        /// <summary>
        /// An unknown name gives -1 from IndexOf, which ValueAt turns into 0.
        /// </summary>
        internal float ValueOf(string name) => ValueAt(Array.IndexOf(PlayerAnims.Values, name));

        internal float ValueAt(int i)
        {
            return i >= 0 && i < _values.Length ? _values[i] : 0f;
        }

        /// <summary>
        /// Tags are refreshed by ReadTags at most every 0.2 s.
        /// </summary>
        internal bool HasTag(string tag) => _tags.Contains(tag);

        // Знімок того, що грає від коду зараз: шар, кліп, старт, темп і плавність, — таким його
        // зведуть на тому боці.
        internal string Code()
        {
            // Entries are joined by ';' as "slot,clip,start,speed,fade". Start keeps up to three
            // decimals in invariant culture, so it lies within Take's 0.01 match tolerance.
            var s = new StringBuilder();
            for (int i = 0; i < _layers.Length; i++)
            {
                var l = _layers[i];
                // Empty, fading-out or rule-driven layers are left out.
                if (l.Clip == null || l.Target <= 0f || l.From != Source.Code) continue;
                if (s.Length > 0) s.Append(';');
                s.Append(i).Append(',').Append(l.Clip).Append(',').Append(l.Now.Start.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
                    .Append(PlayerAnims.N(l.Now.Speed)).Append(',').Append(PlayerAnims.N(l.FadeSeconds));
            }
            return s.ToString();
        }

        // Застосовує знімок з Code() іншого боку: що там грає, граємо й тут; чого там нема — гасимо.
        internal void Take(string code)
        {
            // Slots named in the snapshot; every other code layer gets stopped below.
            var seen = new bool[_layers.Length];
            // An empty snapshot splits into one empty entry that fails the checks, so all code
            // layers fade out.
            foreach (var part in code.Split(';'))
            {
                var f = part.Split(',');
                // A malformed entry is skipped and its slot is not marked seen, so a code layer
                // there is stopped.
                if (f.Length < 5 || !int.TryParse(f[0], out int slot) || slot < 0 || slot >= _layers.Length || f[1].Length == 0
                    || !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double start)) continue;
                if (!float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float speed)) speed = 1f;
                if (!float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float fade)) fade = 0.25f;
                seen[slot] = true;
                // A clip not loaded yet is requested, but Play still records it; LateUpdate looks
                // it up again each frame.
                if (PlayerAnims.Find(f[1]) == null) PlayerAnims.Ask(_p, f[1]);
                var l = _layers[slot];
                // той самий кліп з тим самим стартом уже грає — не перезапускаємо
                if (l.Clip == f[1] && Math.Abs(l.Now.Start - start) < 0.01 && l.Target > 0f && l.From == Source.Code) continue;
                // Speed is clamped to 0.05–10; fade falls back to 0.25 s when unreadable.
                Play(slot, f[1], start, Mathf.Clamp(speed, 0.05f, 10f), fade, Source.Code);
            }

            // Each stopped layer fades with its own last fade time.
            for (int i = 0; i < seen.Length; i++) if (!seen[i] && _layers[i].Target > 0f && _layers[i].From == Source.Code) Stop(i, _layers[i].FadeSeconds, Source.Code);
        }

        // ---- кістки ----

        private Bone BoneOf(string name)
        {
            // The cached bone is returned while its transform is alive.
            if (_bones.TryGetValue(name, out var b))
            {
                if (b.T != null) return b;
                _bones.Remove(name);
            }
            // Names already known to be missing are not searched again until the visual is looked
            // up afresh.
            if (_missing.Contains(name) || _visual == null) return null;
            var t = Utils.FindChild(_visual, name, Utils.IterativeSearchType.DepthFirst);
            if (t == null)
            {
                _missing.Add(name);
                return null;
            }
            b = new Bone { T = t };
            _bones[name] = b;
            return b;
        }

        private void Measure(float dt)
        {
            var p = transform.position;
            float yaw = transform.eulerAngles.y;
            // The first call after Rest, or a zero dt, only records a baseline; no velocity can be
            // derived yet.
            if (!_measured || dt <= 0f)
            {
                _lastPos = p;
                _lastYaw = yaw;
                _measured = true;
                _airSince = -1f;
                return;
            }

            var v = (p - _lastPos) / dt;
            // Anything faster than 50 units/s is treated as a teleport, and the velocity is
            // zeroed.
            if (v.sqrMagnitude > 50f * 50f) v = Vector3.zero; // телепорт ≠ рух
            // Signed turn rate in degrees per second; DeltaAngle keeps a 359°→1° step at 2°.
            float turn = Mathf.DeltaAngle(_lastYaw, yaw) / dt;
            _lastPos = p;
            _lastYaw = yaw;

            var flat = new Vector3(v.x, 0f, v.z);
            // Frame-rate independent smoothing: at 60 fps k ≈ 0.154. The turn value uses rate 6,
            // which gives k ≈ 0.095.
            float k = 1f - Mathf.Exp(-10f * dt);
            Smooth(0, flat.magnitude, k);
            Smooth(1, Vector3.Dot(flat, transform.forward), k);
            Smooth(2, Vector3.Dot(flat, transform.right), k);
            Smooth(3, v.y, k);
            Smooth(4, Mathf.Clamp(turn, -720f, 720f), 1f - Mathf.Exp(-6f * dt));

            // свій гравець — прямо з гри, чужий — з його аніматора
            bool mine = ReferenceEquals(_p, Player.m_localPlayer);
            // The animator bools are read only for other players when an Animator was found.
            float ground = mine || _anim == null ? (_p.IsOnGround() ? 1f : 0f) : (_anim.GetBool(GroundHash) ? 1f : 0f);
            float water = mine || _anim == null ? (_p.InWater() ? 1f : 0f) : (_anim.GetBool(WaterHash) ? 1f : 0f);
            _values[Ground] = ground;
            _values[Water] = water;

            // час у повітрі — скільки секунд ні на землі, ні у воді
            if (ground > 0f || water > 0f) _airSince = -1f;
            else if (_airSince < 0f) _airSince = Time.time;
            // Example: left the ground at 3.0 s, now 3.4 s gives Air = 0.4.
            _values[Air] = _airSince < 0f ? 0f : Time.time - _airSince;
            _values[Attack] = _p.InAttack() ? 1f : 0f;

            // Height is 0 on the ground. Otherwise it is raycast at most every 0.1 s, and only
            // when PlayerAnims.NeedsHeight, from 0.2 above the player minus that 0.2; no hit
            // within 200 reads as 200.
            if (ground > 0f) _values[Height] = 0f;
            else if (Time.time >= _nextHeight && PlayerAnims.NeedsHeight)
            {
                _nextHeight = Time.time + 0.1f;
                _values[Height] = Physics.Raycast(p + Vector3.up * 0.2f, Vector3.down, out var h, 200f, RavenMotor.Mask)
                    ? Mathf.Max(0f, h.distance - 0.2f)
                    : 200f;
            }

            ReadTags();
        }

        /// <summary>
        /// Last raw tag string, so the set is rebuilt only when it changes.
        /// </summary>
        private string _tagsRaw = "";
        private readonly HashSet<string> _tags = new HashSet<string>();

        private void ReadTags()
        {
            if (Time.time < _nextTags) return;
            _nextTags = Time.time + 0.2f;
            // No object or value gives an empty string and therefore an empty tag set.
            var z = NetFlag.Zdo(_p, false);
            string raw = z?.GetString("RavenWatch_PAnimTags", "") ?? "";
            if (raw == _tagsRaw) return;
            _tagsRaw = raw;
            _tags.Clear();
            foreach (var t in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                _tags.Add(t);
        }

        /// <summary>
        /// Moves a value part of the way toward the new reading; k comes from Measure.
        /// </summary>
        private void Smooth(int i, float v, float k)
        {
            _values[i] = Mathf.Lerp(_values[i], v, k);
        }

        // правила працюють лише у слотах, де зараз не грає код
        private void RunRules()
        {
            // Rules only cover slots 0–2; a slot busy with code is skipped.
            bool any = PlayerAnims.Rules.Count > 0;
            for (int slot = 0; slot < 3; slot++)
            {
                var l = _layers[slot];
                if (l.From == Source.Code && l.Busy) continue;
                // The first rule in list order that is on, targets this slot, has a loaded clip
                // and holds wins.
                PAnimRule pick = null;
                if (any)
                {
                    foreach (var r in PlayerAnims.Rules)
                        if (r.On && r.Slot == slot && PlayerAnims.Find(r.Clip) != null && r.Holds(this)) { pick = r; break; }
                }

                // правило, що щойно запустилось, тримається мінімальний час:
                // інакше «ходьба згасла → ходьба знов» дала б помітний пропуск на кожному кроці
                if (l.From == Source.Rule && l.Rule != null && pick != l.Rule && l.Target > 0f && Time.time - l.RuleSince < PlayerAnims.MinHold)
                    continue;

                // With no matching rule, only rule-driven layers fade out, using the rule's
                // FadeOut or 0.3 s. A code-owned idle slot is left alone.
                if (pick == null)
                {
                    if (l.From == Source.Rule && l.Clip != null && l.Target > 0f)
                    {
                        Note(Lang.F("шар {0}: «{1}» згасає (жодне правило)", slot, l.Rule != null ? l.Rule.Name : l.Clip));
                        l.Target = 0f;
                        l.FadeSeconds = l.Rule != null ? Mathf.Max(0.01f, l.Rule.FadeOut) : 0.3f;
                    }
                    continue;
                }

                // The same clip already rising or playing is not restarted.
                if (l.Clip == pick.Clip && l.Target > 0f)
                {
                    // той самий кліп уже йде — лише запам'ятовуємо, яке правило його тримає
                    l.Rule = pick;
                    continue;
                }

                // Text for the event log only.
                string from = l.Rule != null && l.Clip != null ? "«" + l.Rule.Name + "» → " : "";
                Note(Lang.F("шар {0}: {1}«{2}»", slot, from, pick.Name));
                // Starting at PlayerAnims.Now plays the clip from its beginning. RuleSince starts
                // the minimum-hold window checked above.
                Play(slot, pick.Clip, PlayerAnims.Now, pick.Speed, pick.FadeIn, Source.Rule);
                l.Rule = pick;
                l.RuleSince = Time.time;
            }
        }

        private bool AnyCode()
        {
            // Only code layers that are busy count; a faded code layer does not keep rules off.
            foreach (var l in _layers) if (l.From == Source.Code && l.Busy) return true;
            return false;
        }

        private void LateUpdate()
        {
            // The player was destroyed, so this component removes itself; OnDestroy then restores
            // and unregisters.
            if (!_p)
            {
                Destroy(this);
                return;
            }

            bool any = PlayerAnims.Rules.Count > 0;
            // далекий чужий гравець без коду правил не слухає
            if (any && !ReferenceEquals(_p, Player.m_localPlayer) && !AnyCode())
            {
                // Rules are switched off for a distant remote player; code layers still play.
                var cam = Utils.GetMainCamera();
                if (cam != null && (cam.transform.position - transform.position).sqrMagnitude > FarFromCamera * FarFromCamera) any = false;
            }

            // правило без тегу не може сповнитись: прапорці читаємо, лише коли є з чого
            if (any && PlayerAnims.AllNeedTag)
            {
                // If every rule needs a tag and there are none, rules cannot match, so they are
                // skipped unless something is still playing.
                ReadTags();
                if (_tags.Count == 0 && !AnyBusy()) any = false;
            }

            // нічого не грає — кістки віддаємо грі
            if (!any && !AnyBusy())
            {
                // Rest runs once per idle stretch, not every frame.
                if (!_resting) Rest();
                return;
            }
            _resting = false;

            float dt = Time.deltaTime;
            // The visual is the transform of the first Animator under the player. The missing list
            // is reset because its names were looked up under the old visual.
            if (_visual == null)
            {
                _anim = _p.GetComponentInChildren<Animator>();
                _visual = _anim != null ? _anim.transform : null;
                if (_visual == null) return;
                _missing.Clear();
            }

            // After Rest, _measured is false, so this first active frame only re-baselines
            // velocity.
            Measure(dt);

            // Rules that are off for this frame still fade out their own layers.
            if (any) RunRules();
            else StopRules();

            // Example: FadeSeconds 0.25 takes weight from 0 to 1 in 0.25 s, about 0.067 per frame
            // at 60 fps.
            bool live = false;
            foreach (var l in _layers)
            {
                var now = l.Now;
                var was = l.Was;
                if (was.Clip != null)
                {
                    // Was is dropped once faded or when its clip can no longer be found.
                    was.C = PlayerAnims.Find(was.Clip);
                    was.Weight = Mathf.MoveTowards(was.Weight, 0f, dt / l.FadeSeconds);
                    if (was.Weight <= 0.001f || was.C == null) was.Clear();
                    else live = true;
                }
                if (now.Clip != null)
                {
                    now.C = PlayerAnims.Find(now.Clip);
                    now.Weight = Mathf.MoveTowards(now.Weight, l.Target, dt / l.FadeSeconds);
                    var c = now.C;
                    // кліп без петлі дограв до кінця — згасає сам
                    if (c != null && !c.Loop && c.Drive == null && l.Hold < 0f && l.Target > 0f && (PlayerAnims.Now - now.Start) * now.Speed >= c.Length)
                    {
                        // A finished non-looping, undriven, unheld clip fades out over at least
                        // EndFade.
                        l.Target = 0f;
                        l.FadeSeconds = Mathf.Max(l.FadeSeconds, PlayerAnims.EndFade);
                    }
                    if (now.Weight <= 0.001f && l.Target <= 0f)
                    {
                        // A fully faded run is cleared, and the slot forgets its rule.
                        now.Clear();
                        l.Rule = null;
                    }
                    else if (c != null) live = true;
                }
            }
            if (!live)
            {
                // Nothing visible: bones and the visual return to the game. Unlike Rest,
                // measurement state is kept.
                Release();
                return;
            }

            // Touched collects every bone written by any visible run this frame.
            Touched.Clear();
            foreach (var l in _layers)
            {
                Mark(l.Was);
                Mark(l.Now);
            }
            // Bones no longer animated are released before touched ones begin; BoneOf creates
            // entries for newly touched names.
            foreach (var kv in _bones)
                if (!Touched.Contains(kv.Key)) kv.Value.Release();
            foreach (var name in Touched) BoneOf(name)?.Begin();

            var body = Quaternion.identity;
            var move = Vector3.zero;
            // Without a body-animating run the pivot stays at 1.1; otherwise the heaviest such run
            // sets it.
            float pivot = 1.1f, pivotW = 0f;
            foreach (var l in _layers)
            {
                Whole(l.Was, -1f, ref body, ref move, ref pivot, ref pivotW);
                Whole(l.Now, l.Hold, ref body, ref move, ref pivot, ref pivotW);
            }
            // Euler angles are kept for the log before the rotation is applied.
            var euler = body.eulerAngles;

            if (Quaternion.Angle(body, Quaternion.identity) > 0.01f || move.sqrMagnitude > 1e-06f)
            {
                if (!_visualMoved)
                {
                    _visualPos = _visual.localPosition;
                    _visualRot = _visual.localRotation;
                    _visualMoved = true;
                }
                // тіло повертається навколо точки опори на висоті pivot
                var up = Vector3.up * pivot;
                _visual.localRotation = _visualRot * body;
                // Rotating about a point pivot units up: with body 90° about x, body*up is
                // (0,0,1.1), so the visual shifts by (0,1.1,−1.1) plus move.
                _visual.localPosition = _visualPos + (up - body * up) + move;
            }
            else RestoreVisual();

            // World rotation after the body bend, so frame-relative bone modes follow the bent
            // body.
            var frame = _visual.rotation;
            foreach (var l in _layers)
            {
                // Was is applied before Now in each slot, slots in index order; only Now can
                // trigger sounds.
                Bones(l.Was, frame, false, l);
                Bones(l.Now, frame, true, l);
            }

            // Easing is skipped (ease = 1) when smoothing is off or any layer is held, so held
            // poses show exactly.
            float ease = PlayerAnims.Smoothing > 0.001f && !Held() ? 1f - Mathf.Exp(-dt / PlayerAnims.Smoothing) : 1f;
            foreach (var name in Touched)
            {
                if (_bones.TryGetValue(name, out var b) && b.T != null)
                {
                    b.Ease(ease);
                    b.Commit();
                }
            }

            // Logging only happens for the local player.
            if (PAnimLog.On && ReferenceEquals(_p, Player.m_localPlayer)) Record(euler, dt);
        }

        private void Note(string text)
        {
            // Appends the smoothed speed, vertical speed and turn rate to each event.
            if (PAnimLog.On && ReferenceEquals(_p, Player.m_localPlayer))
                PAnimLog.Event(text + "  [speed " + PAnimLog.N(_values[0]) + " vy " + PAnimLog.N(_values[3]) + " turn " + PAnimLog.N(_values[4]) + "]");
        }

        // рядок звіту за кадр і глюки: найбільший стрибок кістки і тіла, зведений до 60 к/с
        private void Record(Vector3 body, float dt)
        {
            // Scales per-frame angles down to 60 fps for slow frames only: at 30 fps scale is 0.5,
            // at 120 fps it stays 1.
            float scale = dt > 0.0001f ? Mathf.Min(1f, (1f / 60f) / dt) : 1f;
            string jumpBone = "-", gameBone = "-";
            float jump = 0f, game = 0f;
            foreach (var name in Touched)
            {
                if (!_bones.TryGetValue(name, out var b) || b.T == null) continue;
                // GameMove comes from Begin: how far the game moved the bone between frames.
                if (b.GameMove * scale > game)
                {
                    game = b.GameMove * scale;
                    gameBone = name;
                }
                var rot = b.T.localRotation;
                if (_prevBone.TryGetValue(name, out var prev))
                {
                    float d = Quaternion.Angle(prev, rot) * scale;
                    if (d > jump)
                    {
                        jump = d;
                        jumpBone = name;
                    }
                }
                // Stored after comparison, so a bone's first logged frame never counts as a jump.
                _prevBone[name] = rot;
            }

            // The body jump compares this frame's logged euler angles with the previous one's.
            float bodyJump = _hadBody ? Quaternion.Angle(Quaternion.Euler(_prevBody), Quaternion.Euler(body)) * scale : 0f;
            _prevBody = body;
            _hadBody = true;

            _line.Length = 0;
            _line.Append(OdinWings.PhaseName()).Append(" | ").Append(PAnimLog.N(_values[0])).Append(' ').Append(PAnimLog.N(_values[1]))
                .Append(' ').Append(PAnimLog.N(_values[3])).Append(' ').Append(PAnimLog.N(_values[4])).Append(' ').Append(PAnimLog.N(_values[Air]))
                .Append(' ').Append(PAnimLog.N(_values[Height])).Append(" a").Append(PAnimLog.N(_values[Attack])).Append(" |");
            for (int i = 0; i < _layers.Length; i++)
            {
                var l = _layers[i];
                if (l.Now.Clip == null && l.Was.Clip == null) continue;
                // Weights are logged in percent; the fading run appears in brackets after the
                // current one.
                _line.Append(' ').Append(i).Append('=').Append(l.Now.Clip ?? "-").Append(':').Append(PAnimLog.N(l.Now.Weight * 100f));
                if (l.Was.Clip != null)
                    _line.Append("(<-").Append(l.Was.Clip).Append(':').Append(PAnimLog.N(l.Was.Weight * 100f)).Append(')');
            }
            _line.Append(" | ").Append(PAnimLog.N(body.x)).Append('/').Append(PAnimLog.N(body.y)).Append('/').Append(PAnimLog.N(body.z))
                .Append(" | ").Append(jumpBone).Append(' ').Append(PAnimLog.N(jump)).Append('°')
                .Append(Lang.T(" | гра: ")).Append(gameBone).Append(' ').Append(PAnimLog.N(game)).Append('°');
            PAnimLog.Frame(_line.ToString());

            // Glitches are reported only above the PAnimLog thresholds.
            if (jump > PAnimLog.BoneJump) PAnimLog.Glitch(Lang.F("{0} на {1}° за кадр", jumpBone, PAnimLog.N(jump)));
            if (bodyJump > PAnimLog.BodyJump) PAnimLog.Glitch(Lang.F("тіло на {0}° за кадр", PAnimLog.N(bodyJump)));
        }

        private bool AnyBusy()
        {
            // A fading Was also counts, so LateUpdate keeps running until every run is gone.
            foreach (var l in _layers) if (l.Busy || l.Was.Clip != null) return true;
            return false;
        }

        private bool Held()
        {
            // A hold only counts while the slot has a clip.
            foreach (var l in _layers) if (l.Hold >= 0f && l.Clip != null) return true;
            return false;
        }

        private void StopRules()
        {
            foreach (var l in _layers)
            {
                // Only rule layers still aimed at full weight are faded; code layers are
                // untouched.
                if (l.From == Source.Rule && l.Clip != null && l.Target > 0f)
                {
                    l.Target = 0f;
                    l.FadeSeconds = l.Rule != null ? Mathf.Max(0.01f, l.Rule.FadeOut) : 0.3f;
                }
            }
        }

        private static void Mark(Run r)
        {
            // body and move drive the visual transform, not bones, so they are never marked.
            if (r.C == null || r.Weight <= 0.001f) return;
            foreach (var name in r.C.Bones)
                if (name != "body" && name != "move") Touched.Add(name);
        }

        // поворот і зсув тіла від кліпу; точку опори бере найважчий шар
        private void Whole(Run r, float hold, ref Quaternion body, ref Vector3 move, ref float pivot, ref float pivotW)
        {
            var c = r.C;
            if (c == null || r.Weight <= 0.001f) return;
            // Moment is stored here and reused by Bones and Sounds, so Whole must run first each
            // frame.
            r.Moment = MomentOf(r, hold);
            float w = r.Weight;
            if (c.Bones.Contains("body"))
            {
                // Each run's body angles are scaled by weight via slerp and composed in layer
                // order, so order changes the result when runs bend on different axes.
                body = body * Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(c.Value("body", r.Moment)), w);
                if (w > pivotW)
                {
                    pivot = c.Pivot;
                    pivotW = w;
                }
            }
            // Offsets add as a weighted sum.
            if (c.Bones.Contains("move")) move = move + c.Value("move", r.Moment) * w;
        }

        private void Bones(Run r, Quaternion frame, bool sounds, Layer l)
        {
            var c = r.C;
            if (c == null || r.Weight <= 0.001f) return;
            // Moment comes from Whole earlier this frame.
            float t = r.Moment;
            float w = r.Weight;
            // застиглий кліп: запам'ятовуємо позу на старті, поверх неї — кліп
            if (c.Frozen && r.NeedFreeze)
            {
                // Captures the pose once after NeedFreeze; only bones already cached are recorded.
                r.NeedFreeze = false;
                foreach (var name in c.Bones)
                    if (_bones.TryGetValue(name, out var b) && b.T != null) r.FrozenPose[name] = b.T.localRotation;
            }

            foreach (var name in c.Ordered())
            {
                if (name == "body" || name == "move" || !_bones.TryGetValue(name, out var bone) || bone.T == null) continue;
                var tr = bone.T;
                var v = c.Value(name, t);
                // A frozen clip first pulls the bone toward the captured pose by the run's weight,
                // then adds its own value on top.
                if (c.Frozen && r.FrozenPose.TryGetValue(name, out var pose)) tr.localRotation = Quaternion.Slerp(tr.localRotation, pose, w);

                // Mode 0 is local, mode 1 is in the body frame, mode 2 aims toward a direction;
                // aiming falls back to mode 1 when the following bone is missing.
                int mode = c.ModeOf(name);
                Transform next = null;
                if (mode == 2)
                {
                    string nextName = PlayerAnims.NextOf(name);
                    var nb = nextName != null ? BoneOf(nextName) : null;
                    next = nb != null ? nb.T : null;
                    if (next == null) mode = 1;
                }

                if (mode == 0)
                {
                    // локальний поворот кістки
                    tr.localRotation = tr.localRotation * Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(v), w);
                }
                else if (mode == 1)
                {
                    // поворот у рамці тіла
                    var q = frame * Quaternion.Euler(v) * Quaternion.Inverse(frame);
                    // The euler value is turned into a world rotation about the body frame's axes
                    // and applied by weight on top of the current rotation.
                    tr.rotation = Quaternion.Slerp(Quaternion.identity, q, w) * tr.rotation;
                }
                else
                {
                    // кістка дивиться в напрям: наступна кістка лягає на нього, z — скрут
                    var dir = next.localPosition;
                    // A next bone at this bone's origin gives no direction, so the bone is
                    // skipped.
                    if (dir.sqrMagnitude < 1e-08f) continue;
                    // The last aim, kept relative to the frame, is the starting point, so aiming
                    // continues from its previous result instead of the game pose.
                    var rot = r.Aims.TryGetValue(name, out var aim) ? frame * aim : tr.rotation;
                    var to = frame * PlayerAnims.Pointing(v.x, v.y);
                    // The smallest rotation that lays the direction to the next bone onto the
                    // target.
                    rot = Quaternion.FromToRotation(rot * dir, to) * rot;
                    r.Aims[name] = Quaternion.Inverse(frame) * rot;
                    // Twist by v.z about the target direction, then blend from the current
                    // rotation by weight.
                    tr.rotation = Quaternion.Slerp(tr.rotation, Quaternion.AngleAxis(v.z, to) * rot, w);
                }
            }

            // Sounds stay silent while held or fading out, but the moment is still recorded.
            if (sounds) Sounds(r, c, t, l.Hold >= 0f || l.Target <= 0f);
        }

        private void Sounds(Run r, PAnimClip c, float t, bool quiet)
        {
            float last = r.LastMoment;
            r.LastMoment = t;
            // Only records on the first frame or when the clip has no events.
            if (c.Events.Count == 0 || last < 0f || quiet) return;
            // петля перескочила через кінець — звуки з хвоста і з початку
            bool wrapped = t < last && c.Loop && c.Drive == null;
            foreach (var e in c.Events)
            {
                // Example: a loop at moment 0.1 with the last at 0.9 fires events after 0.9 and at
                // or before 0.1. Otherwise only events in (last, t] fire, and a backward step
                // fires none.
                bool hit = wrapped ? e.T > last || e.T <= t : e.T > last && e.T <= t;
                // Sounds play 1.2 units above the player's position.
                if (hit) PlayerAnims.Sound(e.Sound, _p.transform.position + Vector3.up * 1.2f, e.Volume);
            }
        }

        private void Release()
        {
            // Each bone restores its base only if the written rotation is still in place.
            foreach (var b in _bones.Values) b.Release();
            RestoreVisual();
        }

        private void Rest()
        {
            Release();
            // Velocity is re-baselined on the next active frame, and _resting stops repeated Rest
            // calls.
            _measured = false;
            _resting = true;
        }

        private void RestoreVisual()
        {
            // Nothing to restore; the flag is reset anyway.
            if (!_visualMoved || _visual == null)
            {
                _visualMoved = false;
                return;
            }
            _visual.localPosition = _visualPos;
            _visual.localRotation = _visualRot;
            _visualMoved = false;
        }
    }
}
