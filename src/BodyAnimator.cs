using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex {
  // Keyframe clips played on a whole body by bone rotations, laid over the pose the game's
  // animator gave it, in layers that fade in and out.
  [DefaultExecutionOrder(-1000)]
  internal class BodyAnimator : MonoBehaviour {
    /// <summary>
    /// Six slots; rules only ever drive slots 0 to 4, so slot 5 is reached only by Play from code
    /// or synced text.
    /// </summary>
    private readonly Layer[] _layers = new Layer[6];
    private readonly Run _scratch = new Run();
    private readonly Dictionary<string, BodyAnimator.Bone> _bones = new Dictionary<string, BodyAnimator.Bone>();
    private readonly HashSet<string> _missing = new HashSet<string>();
    private bool _resting = true;

    // Who asks for the animator to update every frame.
    internal const int WantClips = 1;
    internal const int WantGait = 2;

    // Slots of the measured values.
    private const int Ground = 5;
    private const int Water = 6;
    private const int Air = 7;
    private const int Height = 8;
    private const int Attack = 9;
    private const int Accel = 10;
    private const int Aim = 11;
    private const int Armed = 12;

    private Humanoid _body;
    private Player _p;
    internal bool Driven;      // stepped from outside, not from LateUpdate
    private Transform _visual;
    private Animator _anim;
    private Vector3 _visualPos;
    private Quaternion _visualRot;
    private bool _visualMoved;

    private Vector3 _lastPos;
    private float _lastFwd;
    private float _pull;
    private float _leanV;
    private float _lastYaw;
    private float _nextHeight;
    private float _nextTags;
    private bool _measured;
    private int _everyFrame;
    private AnimatorUpdateMode _modeWas;
    private GameObject _propLook;
    private PAnimClip _propShown;
    private VisEquipment _vis;
    private float _sink;
    private bool _propOn;
    private Vector3 _propRestAt;

    private static readonly Dictionary<Character, BodyAnimator> All = new Dictionary<Character, BodyAnimator>();

    internal static float LeanSpring = 5f;
    internal static float LeanDamp = 0.5f;
    internal static float PropFrom = 0.3f;
    internal static float HandVary = 0.07f;
    internal static float LookVary = 0.5f;
    internal static float BendVary = 5f;
    internal static float TurnVary = 7f;
    internal static float SpeedVary = 0.15f;
    internal static float FootVary = 0.05f;
    internal static float FootStep = 0.06f;
    internal static float GroundLook = 0.2f;
    internal static float GroundEase = 0.8f;
    internal static float GroundMost = 0.4f;
    internal static float InertiaHz = 2f;
    internal static float InertiaDamp = 0.65f;
    internal static float DriftM = 0.0064f;
    internal static float DriftS = 4f;
    internal static float FollowFrom = 0.9f;

    private static readonly int GroundHash = Animator.StringToHash("onGround");
    private static readonly int WaterHash = Animator.StringToHash("inWater");
    private static readonly FieldInfo VisRight = typeof(VisEquipment).GetField("m_currentRightItemHash", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo VisLeft = typeof(VisEquipment).GetField("m_currentLeftItemHash", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly Dictionary<int, ItemDrop.ItemData.SharedData> HeldByHash = new Dictionary<int, ItemDrop.ItemData.SharedData>();

    // Beyond this distance from the camera, other players' rules are not run.
    internal static float FarFromCamera = 80f;
    internal static BodyAnimator Of(Character c) {
      BodyAnimator a;
      return (c != null && All.TryGetValue(c, out a) && a != null) ? a : null;
    }

    internal static BodyAnimator For(Humanoid h) {
      if (h == null) return null;
      var a = Of(h);
      if (a != null) return a;
      a = h.gameObject.GetComponent<BodyAnimator>();
      if (a == null) a = h.gameObject.AddComponent<BodyAnimator>();
      a._body = h;
      a._p = h as Player;
      a.Driven = a._p == null;
      All[h] = a;
      return a;
    }

    private void Awake() {
      for (var i = 0; i < _layers.Length; i++) _layers[i] = new Layer();
    }

    // Keeps the animator updating every frame while anyone asks for it.
    internal void EveryFrame(int who, bool on) {
      if (_p == null) return; // a monster keeps the mode the game gave it
      var v = on ? (_everyFrame | who) : (_everyFrame & ~who);
      if (v == _everyFrame) return;
      if (_anim == null) _anim = _body.GetComponentInChildren<Animator>();
      if (_anim == null) return;
      var was = _everyFrame != 0;
      _everyFrame = v;
      if (!was) _modeWas = _anim.updateMode;
      if (was != (v != 0)) _anim.updateMode = v != 0 ? AnimatorUpdateMode.Normal : _modeWas;
    }

    // The heaviest clip that has a thing to hold shows it in the character's hand.
    private void PropStep() {
      PAnimClip now = null;
      var min = PropFrom;
      for (var i = 0; i < _layers.Length; i++) {
        var r = _layers[i].Now;
        if (r.C != null && r.C.Prop.Length > 0 && r.Weight >= min) { min = r.Weight; now = r.C; }
      }
      if (ReferenceEquals(now, _propShown)) return;
      if (_propLook != null && now != null && _propShown != null
          && now.Prop == _propShown.Prop && now.PropHand == _propShown.PropHand && now.PropScale == _propShown.PropScale) {
        _propShown = now; // the same thing in hand: keep it
        return;
      }
      _propShown = now;
      if (_propLook != null) { Destroy(_propLook); _propLook = null; }
      if (now == null) return;
      var vis = _body != null ? _body.GetComponent<VisEquipment>() : null;
      var hand = vis != null ? (now.PropHand == "l" ? vis.m_leftHand : vis.m_rightHand) : null;
      if (hand == null) return;
      _propLook = HandLook.Make(now.Prop, 0f);
      if (_propLook == null) { Plugin.Instance.Log("clip thing: no look for " + now.Prop); return; }
      _propLook.transform.SetParent(hand, false);
      _propLook.transform.localPosition = Vector3.zero;
      _propLook.transform.localRotation = Quaternion.identity;
      if (now.PropScale != 1f) _propLook.transform.localScale = Vector3.one * now.PropScale;
    }

    private void OnDestroy() {
      if (_propLook != null) Destroy(_propLook);
      if (_everyFrame != 0 && _anim != null) _anim.updateMode = _modeWas;
      Rest();
      if (_body != null) All.Remove(_body);
    }

    internal void Play(int slot, string clip, double start, float speed, float fade, Source from) {
      if (slot < 0 || slot >= _layers.Length || clip == null) return;
      var lay = _layers[slot];
      var n = lay.Now;
      if (!BodyClips.SameClip(n.Clip, clip)) {
        // A clip's own fade in is the shortest it gets.
        var c = BodyClips.Find(clip);
        if (c != null) fade = Mathf.Max(fade, c.FadeIn);
      }
      // The clip this layer was fading out of is coming back: swap it in where it was
      // instead of starting it over.
      if (n.Clip != clip && lay.Was.Clip == clip && lay.Was.Weight > 0.001f) {
        // The scratch run is a three-way swap buffer; From swaps dictionaries, so the scratch must
        // be cleared afterwards to drop what it now holds.
        _scratch.From(lay.Was);
        lay.Was.From(n);
        n.From(_scratch);
        _scratch.Clear();
        if (lay.Was.Weight <= 0.001f) lay.Was.Clear();
        lay.Target = 1f; lay.FadeSeconds = Mathf.Max(0.01f, fade); lay.Hold = -1f;
        lay.From = from; if (from == Source.Code) lay.Rule = null;
        return;
      }
      if (n.Clip != clip) {
        // What this layer played fades out on its own.
        if (n.Clip != null && n.Weight > 0.001f && n.Weight >= lay.Was.Weight) lay.Was.From(n);
        n.Clear();
        // A new clip takes its rest pose fresh on the next Bones call.
        n.NeedFreeze = true;
      } else if (n.Weight < 0.05f) {
        // The same clip, faded out, coming back: take its rest pose again.
        n.NeedFreeze = true;
        n.FrozenPose.Clear();
        n.LastMoment = -1f;
      }
      n.Clip = clip; n.Start = start; n.Speed = speed;
      Vary(n);
      lay.Target = 1f; lay.FadeSeconds = Mathf.Max(0.01f, fade); lay.Hold = -1f;
      lay.From = from; if (from == Source.Code) lay.Rule = null;
    }

    // Small variations of this play, drawn from the clip and its start so every peer draws the same.
    private static void Vary(Run r) {
      r.VSpeed = 1f; r.VBend = r.VTurn = 0f; r.VLeft = r.VRight = r.VLook = r.VLeftFoot = r.VRightFoot = Vector3.zero;
      var c = r.Clip != null ? BodyClips.Find(r.Clip) : null;
      var k = c != null ? c.Vary : 0f;
      if (k <= 0f) return;
      // The seed mixes the clip name's stable hash with the start time in milliseconds, so every
      // peer playing the same clip from the same synced start draws the same variations; a zero
      // seed would keep xorshift at zero forever, so it is bumped to 1.
      var s = (uint)r.Clip.GetStableHashCode() ^ (uint)(long)(r.Start * 1000.0) * 2654435761u;
      if (s == 0) s = 1;
      r.VRight     = new Vector3(Rand(ref s), Rand(ref s) * 0.7f, Rand(ref s)) * HandVary * k;
      r.VLeft      = new Vector3(Rand(ref s), Rand(ref s) * 0.7f, Rand(ref s)) * HandVary * k;
      r.VLook      = new Vector3(Rand(ref s), Rand(ref s) * 0.5f, 0f) * LookVary * k;
      r.VBend      = Rand(ref s) * BendVary * k;
      r.VTurn      = Rand(ref s) * TurnVary * k;
      r.VSpeed     = 1f + Rand(ref s) * SpeedVary * k;
      r.VLeftFoot  = new Vector3(Rand(ref s), 0f, Rand(ref s)) * FootVary * k;
      r.VRightFoot = new Vector3(Rand(ref s), 0f, Rand(ref s)) * FootVary * k;
    }

    private static float Rand(ref uint s) {
      // Xorshift step; it returns a value in -1..1 in steps of 0.0001, e.g. s % 20001 = 15000
      // gives 0.5.
      s ^= s << 13; s ^= s >> 17; s ^= s << 5;
      return (s % 20001u) / 10000f - 1f;
    }

    internal void Stop(int slot, float fade, Source from) {
      if (slot < 0 || slot >= _layers.Length) return;
      var lay = _layers[slot];
      // Code cannot stop a rule's layer nor a rule stop code's, unless the layer is already empty.
      if (lay.From != from && lay.Clip != null) return; // held by the other source
      lay.Target = 0f;
      // The longer of the asked fade and the clip's own fade out.
      var down = BodyClips.Find(lay.Clip);
      lay.FadeSeconds = Mathf.Max(Mathf.Max(0.01f, fade), down != null ? down.FadeOut : 0f);
      lay.Hold = -1f;
    }

    // Takes the rest pose of a layer's clip again on the next frame.
    internal void Refreeze(int slot) {
      if (slot >= 0 && slot < _layers.Length) {
        _layers[slot].Now.NeedFreeze = true;
        _layers[slot].Now.FrozenPose.Clear();
      }
    }

    internal void Hold(int slot, float seconds) { if (slot >= 0 && slot < _layers.Length) _layers[slot].Hold = seconds; }
    internal float TimeIn(int slot) {
      var lay = _layers[slot];
      return MomentOf(lay.Now, lay.Hold);
    }

    // The moment a run's clip is at: fixed under hold, carried on its own clock otherwise,
    // and driven by its own value when it has one.
    private float MomentOf(Run r, float hold) {
      var c = r.C ?? BodyClips.Find(r.Clip);
      if (c == null) return 0f;
      if (hold >= 0f) return hold;
      return c.MomentFor((float)(BodyClips.Now - r.Start) * r.Speed * r.VSpeed,
                         c.Drive != null ? ValueOf(c.Drive) : 0f, c.Drive != null);
    }
    internal bool Playing(int slot) { return slot >= 0 && slot < _layers.Length && _layers[slot].Busy; }
    internal bool Holding(int slot, string clip) { return slot >= 0 && slot < _layers.Length && _layers[slot].Clip == clip && _layers[slot].Target > 0f; }
    internal string ClipIn(int slot) { return slot < 0 || slot >= _layers.Length ? null : _layers[slot].Clip; }
    internal float WeightIn(int slot) { return slot < 0 || slot >= _layers.Length ? 0f : _layers[slot].Now.Weight; }
    internal string RuleIn(int slot) { return slot < 0 || slot >= _layers.Length || _layers[slot].Rule == null || _layers[slot].Clip == null ? null : _layers[slot].Rule.Name; }
    internal bool Missing(string bone) { return _missing.Contains(bone); }

    // How the body is moving through the world, measured each frame for the clips and rules to read.
    private readonly float[] _values = new float[BodyClips.Values.Length];
    internal float ValueOf(string name) { return ValueAt(Array.IndexOf(BodyClips.Values, name)); }
    internal float ValueAt(int i) { return i >= 0 && i < _values.Length ? _values[i] : 0f; }
    private float _airSince = -1f;

    // The tags on the player's ZDO.
    private string _tagsRaw = "";
    private readonly HashSet<string> _tags = new HashSet<string>();
    internal bool HasTag(string tag) { return _tags.Contains(tag); }

    // The code's own layers as text: slot, clip, start, speed and fade, one layer per part.
    internal string Code() {
      var s = new StringBuilder();
      for (var i = 0; i < _layers.Length; i++) {
        var lay = _layers[i];
        if (lay.Clip == null || lay.Target <= 0f || lay.From != Source.Code) continue;
        if (s.Length > 0) s.Append(';');
        s.Append(i).Append(',').Append(lay.Clip).Append(',')
          .Append(lay.Now.Start.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
          .Append(BodyClips.N(lay.Now.Speed)).Append(',').Append(BodyClips.N(lay.FadeSeconds));
      }
      return s.ToString();
    }

    // Plays what a Code() text says and stops the code's layers it no longer names.
    internal void Take(string code) {
      var seen = new bool[_layers.Length];
      foreach (var part in code.Split(new[] { ';' })) {
        var f = part.Split(new[] { ',' });
        int slot;
        double start;
        if (f.Length < 5 || !int.TryParse(f[0], out slot) || slot < 0 || slot >= _layers.Length || f[1].Length == 0
            || !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out start)) continue;
        float speed, fade;
        if (!float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out speed)) speed = 1f;
        if (!float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out fade)) fade = 0.25f;
        seen[slot] = true;
        // An unknown clip is requested but still played; Lay skips it until Find returns it.
        if (BodyClips.Find(f[1]) == null) BodyClips.Ask(_body, f[1]);
        var lay = _layers[slot];
        // Replays only when clip, start, target or source differ; the start is compared within 10
        // ms so the three-decimal text round trip does not restart the clip each time.
        if (lay.Clip != f[1] || !(Math.Abs(lay.Now.Start - start) < 0.01) || !(lay.Target > 0f) || lay.From != Source.Code)
          Play(slot, f[1], start, Mathf.Clamp(speed, 0.05f, 10f), fade, Source.Code);
      }
      // Code layers not named in the text fade out with their current fade time.
      for (var i = 0; i < seen.Length; i++) {
        if (!seen[i] && _layers[i].Target > 0f && _layers[i].From == Source.Code)
          Stop(i, _layers[i].FadeSeconds, Source.Code);
      }
    }

    private BodyAnimator.Bone BoneOf(string name) {
      BodyAnimator.Bone b;
      if (_bones.TryGetValue(name, out b)) {
        if (b.T != null) return b;
        _bones.Remove(name);
      }
      if (_missing.Contains(name) || _visual == null) return null;
      var t = BodyClips.SkeletonBone(_body, _visual, name);
      if (t == null) { _missing.Add(name); return null; }
      b = new BodyAnimator.Bone { T = t };
      _bones[name] = b;
      return b;
    }

    // Whether the body is drawing a bow: the local player asks the game, others read the animator.
    private bool Drawing(ItemDrop.ItemData.SharedData held) {
      if (_body.InMinorAction()) return true;
      if (_p != null && _p == Player.m_localPlayer) return _p.IsDrawingBow();
      var state = held != null && held.m_attack != null && held.m_attack.m_bowDraw ? held.m_attack.m_drawAnimationState : null;
      return !string.IsNullOrEmpty(state) && _anim != null && _anim.GetBool(state);
    }

    // What is in the hand: the local player's weapon, or what others show in their hands.
    private ItemDrop.ItemData.SharedData InHand() {
      if (_p != null && _p == Player.m_localPlayer) {
        var weapon = _p.GetCurrentWeapon();
        return weapon != null ? weapon.m_shared : null;
      }
      if (_vis == null) _vis = _body.GetComponent<VisEquipment>();
      if (_vis == null || VisRight == null || VisLeft == null) return null;
      return ByHash((int)VisRight.GetValue(_vis)) ?? ByHash((int)VisLeft.GetValue(_vis));
    }

    private static ItemDrop.ItemData.SharedData ByHash(int hash) {
      if (hash == 0 || ObjectDB.instance == null) return null;
      ItemDrop.ItemData.SharedData shared;
      if (HeldByHash.TryGetValue(hash, out shared)) return shared;
      var prefab = ObjectDB.instance.GetItemPrefab(hash);
      var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
      shared = drop != null ? drop.m_itemData.m_shared : null;
      HeldByHash[hash] = shared;
      return shared;
    }

    // Speed, turn, lean, ground, water, air, attack, aim and height of the body, smoothed.
    private void Measure(float dt) {
      var pos = transform.position;
      var yaw = transform.eulerAngles.y;
      if (!_measured || dt <= 0f) {
        _lastPos = pos;
        _lastYaw = yaw;
        _measured = true;
        _airSince = -1f;
        return;
      }
      var vel = (pos - _lastPos) / dt;
      // A speed over 50 m/s (sqrMagnitude 2500) is taken as a jump in position and treated as
      // standing still.
      if (vel.sqrMagnitude > 2500f) vel = Vector3.zero; // a teleport, not a motion
      var turn = Mathf.DeltaAngle(_lastYaw, yaw) / dt;
      _lastPos = pos;
      _lastYaw = yaw;
      var flat = new Vector3(vel.x, 0f, vel.z);
      // Frame-rate independent smoothing: at 60 fps k is about 0.15, so a value covers 15% of the
      // gap each frame.
      var k = 1f - Mathf.Exp(-10f * dt);
      Smooth(0, flat.magnitude, k);
      Smooth(1, Vector3.Dot(flat, transform.forward), k);
      Smooth(2, Vector3.Dot(flat, transform.right), k);
      Smooth(3, vel.y, k);
      Smooth(4, Mathf.Clamp(turn, -720f, 720f), 1f - Mathf.Exp(-6f * dt));

      // The lean: forward acceleration on a damped spring.
      var accel = (_values[1] - _lastFwd) / dt;
      _lastFwd = _values[1];
      _pull = Mathf.Lerp(_pull, Mathf.Clamp(accel, -20f, 20f), 1f - Mathf.Exp(-(_p == Player.m_localPlayer ? 8f : 3f) * dt));
      // The spring step is capped at 50 ms so a long frame cannot make it blow up.
      var step = Mathf.Min(dt, 0.05f);
      _leanV += ((_pull - _values[Accel]) * LeanSpring * LeanSpring - 2f * LeanDamp * LeanSpring * _leanV) * step;
      _values[Accel] = Mathf.Clamp(_values[Accel] + _leanV * step, -20f, 20f);

      var local = _p == Player.m_localPlayer;
      // Only the local player can ask the body directly; other players' state arrives through
      // their animator's synced bools.
      var onGround = local || _anim == null ? _body.IsOnGround() : _anim.GetBool(GroundHash);
      var inWater = local || _anim == null ? _body.InWater() : _anim.GetBool(WaterHash);
      _values[Ground] = onGround ? 1f : 0f;
      _values[Water] = inWater ? 1f : 0f;
      if (onGround || inWater) _airSince = -1f;
      else if (_airSince < 0f) _airSince = Time.time;
      _values[Air] = _airSince < 0f ? 0f : Time.time - _airSince;
      _values[Attack] = _body.InAttack() ? 1f : 0f;
      var held = InHand();
      _values[Aim] = Drawing(held) ? 1f : 0f;
      _values[Armed] = BodyClips.Ranged(held) ? 1f : 0f;
      if (onGround) {
        _values[Height] = 0f;
      } else if (Time.time >= _nextHeight && BodyClips.NeedsHeight) {
        _nextHeight = Time.time + 0.1f;
        RaycastHit hit;
        // The ray starts 0.2 m up so it does not begin inside the ground, and that 0.2 m is taken
        // back off the distance.
        _values[Height] = Physics.Raycast(pos + Vector3.up * 0.2f, Vector3.down, out hit, 200f, RavenMotor.Mask)
          ? Mathf.Max(0f, hit.distance - 0.2f) : 200f;
      }
      ReadTags();
    }

    private void ReadTags() {
      if (Time.time < _nextTags) return;
      _nextTags = Time.time + 0.2f;
      var zdo = _p != null ? NetFlag.Zdo(_p, false) : null;
      var raw = zdo != null ? zdo.GetString("RavenWatch_PAnimTags", "") : "";
      // The tag set is rebuilt only when the raw text changes; it is read at most five times a
      // second.
      if (raw == _tagsRaw) return;
      _tagsRaw = raw;
      _tags.Clear();
      foreach (var t in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) _tags.Add(t);
    }

    private void Smooth(int i, float v, float k) {
      _values[i] = Mathf.Lerp(_values[i], v, k);
    }

    // The first rule that holds plays its clip on its slot; a layer the code plays is left alone.
    private void RunRules() {
      var any = BodyClips.Rules.Count > 0;
      // Slot 5 is never given to rules.
      for (var slot = 0; slot < 5; slot++) {
        var lay = _layers[slot];
        // A layer held by code is skipped, so rules never override the player's code.
        if (lay.From == Source.Code && lay.Busy) continue;
        PAnimRule now = null;
        if (any) {
          foreach (var r in BodyClips.Rules) {
            if (r.On && r.Slot == slot && BodyClips.Find(r.Clip) != null && r.Holds(this)) {
              now = r;
              break;
            }
          }
        }
        // A rule's clip plays at least MinHold before another rule takes the slot.
        if (lay.From == Source.Rule && lay.Rule != null && !ReferenceEquals(lay.Rule, now) && lay.Target > 0f
            && Time.time - lay.RuleSince < BodyClips.MinHold) continue;
        if (now != null) {
          // The same clip already playing is kept and only its rule is noted, so it is not
          // restarted.
          if (lay.Clip == now.Clip && lay.Target > 0f) { lay.Rule = now; continue; }
          Note(Lang.F("шар {0}: {1}«{2}»", new object[] { slot, lay.Rule != null && lay.Clip != null ? "«" + lay.Rule.Name + "» → " : "", now.Name }));
          Play(slot, now.Clip, BodyClips.Now, now.Speed, now.FadeIn, Source.Rule);
          lay.Rule = now;
          lay.RuleSince = Time.time;
        } else if (lay.From == Source.Rule && lay.Clip != null && lay.Target > 0f) {
          Note(Lang.F("шар {0}: «{1}» згасає (жодне правило)", new object[] { slot, lay.Rule != null ? lay.Rule.Name : lay.Clip }));
          lay.Target = 0f;
          lay.FadeSeconds = lay.Rule != null ? Mathf.Max(0.01f, lay.Rule.FadeOut) : 0.3f;
        }
      }
    }

    private bool AnyCode() {
      foreach (var r in _layers) if (r.From == Source.Code && r.Busy) return true;
      return false;
    }

    // How far the code's clips have taken the head, eased in and out.
    internal float HeadFree;
    internal static float HeadFreeRate = 2.5f;

    // Whether the game's shoulder offsets are put in place before the clips are laid.
    internal static bool ShouldersFirst = true;

    // Each touched bone's rotation last frame, for the log's jump check.
    private readonly Dictionary<string, Quaternion> _prevBone = new Dictionary<string, Quaternion>();

    // The bones the clips write to this frame, filled and reused.
    private static readonly HashSet<string> Touched = new HashSet<string>();

    private void HeadStep(float dt) {
      bool want = false;
      for (var i = 0; i < _layers.Length; i++) {
        var lay = _layers[i];
        var c = lay.Now.C;
        if (lay.From == Source.Code && lay.Target > 0f && lay.Now.Weight > 0.3f && c != null
            && (c.Bones.Contains("Head") || c.Bones.Contains("Neck") || c.Bones.Contains("@Look"))) {
          want = true;
          break;
        }
      }
      HeadFree = Mathf.MoveTowards(HeadFree, want ? 1f : 0f, dt * HeadFreeRate);
    }

    private void LateUpdate() {
      if (!Driven) Step();
    }

    internal void Step() {
      var started = Perf.On ? Perf.Now : 0L;
      Lay();
      PropStep();
      if (Perf.On) Perf.Add(started, 3);
    }

    internal bool CodeBusy { get { return AnyCode(); } }

    internal bool ClothOff {
      get {
        foreach (var lay in _layers)
          if (lay.From == Source.Code && lay.Target > 0f && lay.Now.C != null && lay.Now.C.ClothOff) return true;
        return false;
      }
    }

    internal bool HoldsLegs {
      get {
        foreach (var lay in _layers)
          if (lay.From == Source.Code && lay.Now.C != null && lay.Target > 0f && lay.Now.C.MovesLegs) return true;
        return false;
      }
    }

    // The top code clip that is playing, and where in it.
    internal PAnimClip CodeClip(out float moment) {
      moment = 0f;
      for (var i = _layers.Length - 1; i >= 0; i--) {
        var lay = _layers[i];
        if (lay.From == Source.Code && lay.Target > 0f && lay.Now.C != null) {
          moment = lay.Now.Moment;
          return lay.Now.C;
        }
      }
      return null;
    }

    // Stops the code's clips that hold the walk and says how long they still take to fade.
    internal float LetGoForWalk() {
      var letGo = 0f;
      for (var slot = 0; slot < _layers.Length; slot++) {
        var lay = _layers[slot];
        if (lay.From != Source.Code) continue;
        var runClip = lay.Now.Clip != null ? (lay.Now.C ?? BodyClips.Find(lay.Now.Clip)) : null;
        var doneClip = lay.Was.Clip != null ? (lay.Was.C ?? BodyClips.Find(lay.Was.Clip)) : null;
        var runWalks = runClip != null && runClip.HoldsWalk;
        if (runWalks && lay.Target > 0f) Stop(slot, runClip.FadeOut, Source.Code);
        if (runWalks) letGo = Mathf.Max(letGo, lay.Now.Weight * lay.FadeSeconds);
        if (doneClip != null && doneClip.HoldsWalk && lay.Was.Weight > 0.001f) letGo = Mathf.Max(letGo, lay.Was.Weight * lay.FadeSeconds);
      }
      return letGo;
    }

    // The code's clip that holds the walk, if one is playing.
    internal PAnimClip HoldsWalk() {
      for (var slot = 0; slot < _layers.Length; slot++) {
        var lay = _layers[slot];
        if (lay.From != Source.Code || lay.Target <= 0f || lay.Now.Clip == null) continue;
        var c = lay.Now.C ?? BodyClips.Find(lay.Now.Clip);
        if (c != null && c.HoldsWalk) return c;
      }
      return null;
    }

    // Whether any of the code's clips is playing.
    internal bool ClipHolds {
      get {
        for (var i = 0; i < _layers.Length; i++) {
          var r = _layers[i];
          if (r.From == Source.Code && r.Now.Clip != null && r.Target > 0f) return true;
        }
        return false;
      }
    }

    // The game's shoulder offsets, put in place before the clips are laid.
    private CharacterAnimEvent _game;
    private VisEquipment _gameVis;
    private bool _gameSought;
    private Vector3 _prevBody;
    private bool _hadBody;
    private void Shoulders() {
      if (!ShouldersFirst) return;
      if (!_gameSought) { _gameSought = true; _game = _body.GetComponentInChildren<CharacterAnimEvent>(); _gameVis = _body.GetComponent<VisEquipment>(); }
      if (_game == null || !_game.m_femaleHack || _game.m_leftShoulder == null || _game.m_rightShoulder == null) return;
      var off = _gameVis != null && _gameVis.GetModelIndex() == 1 ? _game.m_femaleOffset : _game.m_maleOffset;
      var lp = _game.m_leftShoulder.localPosition;
      var rp = _game.m_rightShoulder.localPosition;
      if (lp.x != -off) { lp.x = -off; _game.m_leftShoulder.localPosition = lp; }
      if (rp.x != off) { rp.x = off; _game.m_rightShoulder.localPosition = rp; }
    }

    // One frame: fade the layers, move the whole body, lay the bones, reach the limbs.
    private void Lay() {
      if (_body == null) { Destroy(this); return; }
      HeadStep(Time.deltaTime);
      var rules = _p != null && BodyClips.Rules.Count > 0;
      // Other players far from the camera skip rules unless code is playing, to save the work.
      if (rules && _p != Player.m_localPlayer && !AnyCode()) {
        var cam = Utils.GetMainCamera();
        if (cam != null && (cam.transform.position - transform.position).sqrMagnitude > FarFromCamera * FarFromCamera) rules = false;
      }
      if (rules && BodyClips.AllNeedTag) {
        ReadTags();
        // When every rule needs a tag, a body with no tags and nothing playing skips them.
        if (_tags.Count == 0 && !AnyBusy()) rules = false;
      }
      var busy = AnyBusy();
      // The animator is kept updating every frame while a clip plays, so bones are posed even off
      // screen and then overwritten here.
      EveryFrame(WantClips, busy);
      if (!rules && !busy) {
        if (!_resting) Rest();
        return;
      }
      _resting = false;
      var dt = Time.deltaTime;
      // The visual is looked up again if it went away; missing bones are forgotten since a new
      // skeleton may have them.
      if (_visual == null) {
        _anim = _body.GetComponentInChildren<Animator>();
        _visual = _anim != null ? _anim.transform : null;
        if (_visual == null) return;
        _missing.Clear();
      }
      // The shoulder offsets go in before our writes, so Begin sees them as part of the game's
      // pose.
      Shoulders();
      Measure(dt);
      if (rules) RunRules(); else StopRules();

      var any = false;
      foreach (var lay in _layers) {
        var now = lay.Now;
        var was = lay.Was;
        if (was.Clip != null) {
          was.C = BodyClips.Find(was.Clip);
          // Fade rate is one full weight per FadeSeconds, e.g. 0.25 s at 60 fps moves 0.067 per
          // frame.
          was.Weight = Mathf.MoveTowards(was.Weight, 0f, dt / lay.FadeSeconds);
          if (was.Weight <= 0.001f || was.C == null) was.Clear();
          else any = true;
        }
        if (now.Clip != null) {
          now.C = BodyClips.Find(now.Clip);
          now.Weight = Mathf.MoveTowards(now.Weight, lay.Target, dt / lay.FadeSeconds);
          var c = now.C;
          // A clip that plays once fades out at its end.
          if (c != null && !c.Loop && !c.Stays && c.Drive == null && lay.Hold < 0f && lay.Target > 0f
              && (BodyClips.Now - now.Start) * now.Speed * now.VSpeed >= c.Length) {
            lay.Target = 0f;
            lay.FadeSeconds = Mathf.Max(Mathf.Max(lay.FadeSeconds, BodyClips.EndFade), c.FadeOut);
          }
          if (now.Weight <= 0.001f && lay.Target <= 0f) {
            now.Clear();
            lay.Rule = null;
          } else if (c != null) {
            any = true;
          }
        }
      }
      if (!any) { Release(); return; }

      Touched.Clear();
      foreach (var lay in _layers) { Mark(lay.Was); Mark(lay.Now); }
      // Bones no clip touches this frame are given back to the game first.
      foreach (var kv in _bones) if (!Touched.Contains(kv.Key)) kv.Value.Release();
      foreach (var name in Touched) {
        var b = BoneOf(name);
        if (b != null) b.Begin();
      }
      // The head's facing axis is measured once, the first time a clip touches the head.
      if (_lookAxis == Vector3.zero && Touched.Contains("Head")) {
        var head = BoneOf("Head");
        if (head != null) _lookAxis = BodyClips.RestFace(_body, head.T);
      }

      var body = Quaternion.identity;
      var move = Vector3.zero;
      var pivot = 1.1f;
      var pivotW = 0f;
      foreach (var lay in _layers) {
        Whole(lay.Was, -1f, ref body, ref move, ref pivot, ref pivotW);
        Whole(lay.Now, lay.Hold, ref body, ref move, ref pivot, ref pivotW);
      }
      move.y += GroundSink(dt);
      var turned = body.eulerAngles;
      // The visual's own pose is saved only the first frame it is moved and put back when no turn
      // or move is wanted.
      if (Quaternion.Angle(body, Quaternion.identity) > 0.01f || move.sqrMagnitude > 1e-06f) {
        if (!_visualMoved) {
          _visualPos = _visual.localPosition;
          _visualRot = _visual.localRotation;
          _visualMoved = true;
        }
        // Turned about the pivot's height, then moved.
        var up = Vector3.up * pivot;
        // Turning about a point pivot metres up: offsetting by up - body * up keeps that point
        // still, e.g. a 90° pitch at 1.1 m does not swing the feet.
        _visual.localRotation = _visualRot * body;
        _visual.localPosition = _visualPos + (up - body * up) + move;
      } else {
        RestoreVisual();
      }

      var frame = _visual.rotation;
      foreach (var lay in _layers) {
        Bones(lay.Was, frame, false, lay);
        Bones(lay.Now, frame, true, lay);
      }
      // Smoothing is off while a layer is held, so a held pose shows at once.
      var ease = BodyClips.Smoothing > 0.001f && !Held() ? 1f - Mathf.Exp(-dt / BodyClips.Smoothing) : 1f;
      BodyAnimator.Bone bone;
      foreach (var name in Touched) {
        if (_bones.TryGetValue(name, out bone) && bone.T != null) bone.Ease(ease);
      }
      // Targets run after easing, so limb solving works on the smoothed pose and is not smoothed
      // itself.
      Targets();
      foreach (var name in Touched) {
        if (_bones.TryGetValue(name, out bone) && bone.T != null) bone.Commit();
      }
      if (PAnimLog.On && _p == Player.m_localPlayer) Record(turned, dt);
    }

    private void Note(string text) {
      if (PAnimLog.On && _p == Player.m_localPlayer)
        PAnimLog.Event(text + "  [speed " + PAnimLog.N(_values[0]) + " vy " + PAnimLog.N(_values[3]) + " turn " + PAnimLog.N(_values[4]) + "]");
    }

    // One log line per frame for the local player: the values, each layer, the body's turn, the
    // fastest bone of ours and of the game's; jumps past the log's limits are noted as glitches.
    private readonly StringBuilder _line = new StringBuilder();
    private void Record(Vector3 body, float dt) {
      // Angles are scaled to what they would be at 60 fps, never scaled up, e.g. at 30 fps a 10°
      // step counts as 5°.
      var perFrame = dt > 0.0001f ? Mathf.Min(1f, (1f / 60f) / dt) : 1f;
      var jumpBone = "-";
      var gameBone = "-";
      var jump = 0f;
      var gameMove = 0f;
      foreach (var name in Touched) {
        BodyAnimator.Bone b;
        if (!_bones.TryGetValue(name, out b) || b.T == null) continue;
        if (b.GameMove * perFrame > gameMove) { gameMove = b.GameMove * perFrame; gameBone = name; }
        var rot = b.T.localRotation;
        Quaternion prev;
        if (_prevBone.TryGetValue(name, out prev)) {
          var d = Quaternion.Angle(prev, rot) * perFrame;
          if (d > jump) { jump = d; jumpBone = name; }
        }
        _prevBone[name] = rot;
      }
      var bodyJump = _hadBody ? Quaternion.Angle(Quaternion.Euler(_prevBody), Quaternion.Euler(body)) * perFrame : 0f;
      _prevBody = body;
      _hadBody = true;
      _line.Length = 0;
      _line.Append(OdinWings.PhaseName()).Append(" | ")
        .Append(PAnimLog.N(_values[0])).Append(' ').Append(PAnimLog.N(_values[1])).Append(' ')
        .Append(PAnimLog.N(_values[3])).Append(' ').Append(PAnimLog.N(_values[4])).Append(' ')
        .Append(PAnimLog.N(_values[Air])).Append(' ').Append(PAnimLog.N(_values[Height]))
        .Append(" a").Append(PAnimLog.N(_values[Attack])).Append(" |");
      for (var i = 0; i < _layers.Length; i++) {
        var lay = _layers[i];
        if (lay.Now.Clip == null && lay.Was.Clip == null) continue;
        _line.Append(' ').Append(i).Append('=').Append(lay.Now.Clip ?? "-").Append(':').Append(PAnimLog.N(lay.Now.Weight * 100f));
        if (lay.Was.Clip != null) _line.Append("(<-").Append(lay.Was.Clip).Append(':').Append(PAnimLog.N(lay.Was.Weight * 100f)).Append(')');
      }
      _line.Append(" | ").Append(PAnimLog.N(body.x)).Append('/').Append(PAnimLog.N(body.y)).Append('/').Append(PAnimLog.N(body.z))
        .Append(" | ").Append(jumpBone).Append(' ').Append(PAnimLog.N(jump)).Append('°')
        .Append(Lang.T(" | гра: ")).Append(gameBone).Append(' ').Append(PAnimLog.N(gameMove)).Append('°');
      PAnimLog.Frame(_line.ToString());
      if (jump > PAnimLog.BoneJump) PAnimLog.Glitch(Lang.F("{0} на {1}° за кадр", new object[] { jumpBone, PAnimLog.N(jump) }));
      if (bodyJump > PAnimLog.BodyJump) PAnimLog.Glitch(Lang.F("тіло на {0}° за кадр", new object[] { PAnimLog.N(bodyJump) }));
    }

    private bool AnyBusy() {
      foreach (var lay in _layers) if (lay.Busy || lay.Was.Clip != null) return true;
      return false;
    }

    private bool Held() {
      foreach (var lay in _layers) if (lay.Hold >= 0f && lay.Clip != null) return true;
      return false;
    }

    private void StopRules() {
      foreach (var lay in _layers) {
        if (lay.From == Source.Rule && lay.Clip != null && lay.Target > 0f) {
          lay.Target = 0f;
          lay.FadeSeconds = lay.Rule != null ? Mathf.Max(0.01f, lay.Rule.FadeOut) : 0.3f;
        }
      }
    }

    private static void Mark(Run r) {
      if (r.C == null || r.Weight <= 0.001f) return;
      foreach (var b in r.C.Bones) {
        if (b == "body" || b == "move") continue;
        if (!BodyClips.IsTarget(b)) { Touched.Add(b); continue; }
        // A look moves the neck and the head.
        if (b == "@Look") { Touched.Add("Neck"); Touched.Add("Head"); continue; }
        // A limb's target and its channels move the limb's three bones.
        foreach (var m in BodyClips.Limbs) {
          if (b.StartsWith(m.Name, StringComparison.Ordinal)) { Touched.Add(m.Upper); Touched.Add(m.Lower); Touched.Add(m.End); }
        }
      }
    }

    // The turn and move of the whole body each clip wants, weighted by how much of it shows.
    private void Whole(Run r, float hold, ref Quaternion body, ref Vector3 move, ref float pivot, ref float pivotW) {
      var c = r.C;
      if (c == null || r.Weight <= 0.001f) return;
      r.Moment = MomentOf(r, hold);
      // Shown eases the weight, e.g. 0.5 gives 0.5 and 0.25 gives about 0.16.
      var w = r.Shown;
      if (c.Bones.Contains("body")) {
        body = body * Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(c.Value("body", r.Moment)), w);
        // The pivot is that of the heaviest clip turning the body.
        if (w > pivotW) { pivot = c.Pivot; pivotW = w; }
      }
      if (c.Bones.Contains("move")) move = move + c.Value("move", r.Moment) * w;
    }

    // How far each limb fell short of its target last frame, and where its end was.
    private readonly Dictionary<string, float> _missed = new Dictionary<string, float>();
    private readonly Dictionary<string, Vector3> _solved = new Dictionary<string, Vector3>();
    internal bool Missed(string limb, out float metres) { return _missed.TryGetValue(limb, out metres); }
    internal bool SolvedAt(string limb, out Vector3 local) { return _solved.TryGetValue(limb, out local); }
    internal bool ChannelNow(string name, out Vector3 v, out float w) { return Channel(name, out v, out w); }

    // The stack in one line: which clip and where in it each layer is, what it fades from,
    // and how far the head is ours.
    internal string LayersSaid() {
      var s = new StringBuilder();
      for (var i = 0; i < _layers.Length; i++) {
        var lay = _layers[i];
        var was = lay.Was.Clip != null && lay.Was.Weight > 0.001f;
        if (!lay.Busy && !was) continue;
        if (s.Length > 0) s.Append(" · ");
        s.Append(i).Append(": ").Append(lay.Now.Clip ?? "-");
        if (lay.From == Source.Rule && lay.Rule != null) s.Append(" (rule ").Append(lay.Rule.Name).Append(')');
        s.Append(" w ").Append(lay.Now.Shown.ToString("0.00", CultureInfo.InvariantCulture)).Append(" at ").Append(lay.Now.Moment.ToString("0.00", CultureInfo.InvariantCulture)).Append(" s");
        if (lay.Target <= 0f) s.Append(" going");
        if (was) s.Append(", from ").Append(lay.Was.Clip).Append(" w ").Append(lay.Was.Shown.ToString("0.00", CultureInfo.InvariantCulture));
      }
      return (s.Length > 0 ? s.ToString() : "none of ours") + "; head ours " + HeadFree.ToString("0.00", CultureInfo.InvariantCulture);
    }

    // The point the clips have put the look at, if any.
    internal bool LookNow(out Vector3 world, out float w) { Vector3 v; var on = Channel("@Look", out v, out w); world = on ? _body.transform.TransformPoint(v) : Vector3.zero; return on; }

    // Each limb to the target its clips say, then the look.
    private void Targets() {
      var root = _body.transform;
      var done = InertiaShare();
      foreach (var m in BodyClips.Limbs) {
        _missed.Remove(m.Name);
        _solved.Remove(m.Name);
        Vector3 v;
        float w;
        var on = Channel(m.Name, out v, out w);

        // A limb that holds the prop: its .on channel is a point in the prop's own space.
        Vector3 own;
        float ownW = 0f;
        if (_propOn && Channel(m.Name + ".on", out own, out ownW)) {
          Vector3 ptIn; Quaternion turnIn;
          PropAt(out ptIn, out turnIn);
          var world = ptIn + turnIn * own;
          var at = root.InverseTransformPoint(world);
          v = on ? Vector3.Lerp(v, at, ownW) : at;
          if (!on) { w = ownW; on = true; }
        }
        var plantFoot = m.Name == "@LeftFoot" ? 0 : m.Name == "@RightFoot" ? 1 : -1;
        if (!on) {
          if (plantFoot >= 0) _planted[plantFoot] = false;
          continue;
        }
        BodyAnimator.Bone upper = BoneOf(m.Upper), lower = BoneOf(m.Lower), end = BoneOf(m.End);
        if (upper == null || lower == null || end == null) continue;
        var endPos = end.T.position;

        // The foot's pole starts from the leg's present bend: the knee's offset from the
        // hip-to-foot line.
        if (plantFoot >= 0) v = Planted(plantFoot, v, root.InverseTransformPoint(endPos),
          root.InverseTransformDirection(lower.T.position - upper.T.position - (endPos - upper.T.position).normalized
            * Vector3.Dot(lower.T.position - upper.T.position, (endPos - upper.T.position).normalized)),
          LegSaid(m));
        var rode = Ride(m.Name, root, w, ref v);
        // Feet get no inertia, and a hand holding the prop gets none either.
        if (plantFoot < 0) v = Inertia(m.Name, v, w, ownW > 0.001f ? 0f : done);
        Vector3 pv; float pw; var below = Channel(m.Name + ".p", out pv, out pw);
        var pole = below && pv.sqrMagnitude > 0.0001f ? Vector3.Lerp(m.Pole, pv, pw) : m.Pole;
        var target = root.TransformPoint(v);
        // Planted feet are raised or lowered by the ground under them.
        if (plantFoot >= 0) target.y += GroundUnder(plantFoot, target);
        var wantedPole = root.TransformDirection(pole).normalized;
        if (plantFoot >= 0 && _poleK[plantFoot] > 0f && _poleFrom[plantFoot].sqrMagnitude > 0f)
          wantedPole = Vector3.Slerp(wantedPole, root.TransformDirection(_poleFrom[plantFoot]), _poleK[plantFoot]);
        // A limb already bent keeps bending its own way, less so the more the clip holds it.
        var lineFrom = (endPos - upper.T.position).normalized;
        var thigh = lower.T.position - upper.T.position;
        thigh -= lineFrom * Vector3.Dot(thigh, lineFrom);
        // An already bent limb keeps its bend direction, blended to the clip's pole by the clip's
        // weight.
        if (thigh.magnitude > BodyClips.BentEnough)
          wantedPole = Vector3.Slerp(thigh.normalized, wantedPole, w);
        // The target is reached only as far as the weight, so at weight 0.5 the end goes halfway.
        var pointAt = Vector3.Lerp(endPos, target, w);
        Solve(upper.T, lower.T, end.T, pointAt, wantedPole);
        if (w >= BodyClips.MissFrom) {
          _missed[m.Name] = Vector3.Distance(end.T.position, pointAt);
          _solved[m.Name] = root.InverseTransformPoint(end.T.position);
        }

        // The hand turned to grip the prop, or to face the way the clip says.
        if (ownW > 0.001f) {
          Grip(m, end.T, ownW);
        } else {
          Facing(m, end.T, w, root, rode);
        }
      }
      Vector3 look; float lw;
      if (Channel("@Look", out look, out lw))
        LookTo(root.TransformPoint(look), lw);
    }

    // Whether any clip playing this leg says its leg is its own.
    private bool LegSaid(BodyClips.Limb m) {
      for (var i = 0; i < _layers.Length; i++) {
        for (var t = 0; t < 2; t++) {
          var r = t == 0 ? _layers[i].Was : _layers[i].Now;
          if (r.C != null && r.Weight > 0.001f && r.C.Bones.Contains(m.Name) && r.C.LegSaid(m)) return true;
        }
      }
      return false;
    }

    // A foot kept where it stood when its clip took it, let go as the clip's target moves away
    // from where it started; its pole is kept the same way.
    private Vector3 Planted(int foot, Vector3 at, Vector3 under, Vector3 bent, bool legSaid) {
      if (!_planted[foot]) {
        _planted[foot] = true;
        _plantFrom[foot] = at;
        _plantK[foot] = 1f;
        _poleK[foot] = 1f;
        _plantAt[foot] = Time.time;
        _poleFrom[foot] = bent.magnitude > BodyClips.BentEnough ? bent.normalized : Vector3.zero;
        // How far the foot stands from the clip's first key, on the ground plane.
        var p = under - at; p.y = 0f;
        // A foot more than PlantMost off the clip's first key is not carried; it moves to the key
        // as the clip fades in.
        _plant[foot] = p.magnitude <= BodyClips.PlantMost ? p : Vector3.zero;
        if (p.magnitude > BodyClips.PlantMost && Plugin.Instance != null
            && (_p == Player.m_localPlayer || _p == null))
          Plugin.Instance.Log("Player animations: " + _body.m_name + " " + (foot == 0 ? "left" : "right")
            + " foot " + p.magnitude.ToString("0.00") + " m off its clip's first key (more than PlantMost "
            + BodyClips.PlantMost.ToString("0.00")
            + "): not carried, it goes to the key over the clip's way in");
      }
      // The carry only ever shrinks while planted, reaching zero once the target has moved
      // PlantAway from where it began.
      _plantK[foot] = Mathf.Min(_plantK[foot],
        1f - Mathf.SmoothStep(0f, 1f, Vector3.Distance(at, _plantFrom[foot]) / BodyClips.PlantAway));
      // While the clip says the leg, the kept pole also lets go over PoleFor seconds.
      if (!legSaid) _plantAt[foot] = Time.time;
      _poleK[foot] = Mathf.Min(_poleK[foot],
        1f - Mathf.SmoothStep(0f, 1f, Mathf.Max(Vector3.Distance(at, _plantFrom[foot]) / BodyClips.PoleAway,
          legSaid ? (Time.time - _plantAt[foot]) / BodyClips.PoleFor : 0f)));
      return at + _plant[foot] * _plantK[foot];
    }

    // A limb's target on a damped spring, so it overshoots and settles.
    private readonly Dictionary<string, Vector3> _inX = new Dictionary<string, Vector3>();
    private readonly Dictionary<string, Vector3> _inV = new Dictionary<string, Vector3>();
    private readonly Dictionary<string, float> _inAt = new Dictionary<string, float>();
    private Vector3 Inertia(string limb, Vector3 at, float w, float k) {
      Vector3 at2; float lastAt;
      // A limb not updated within 0.1 s starts its spring over at the target.
      var kept = _inAt.TryGetValue(limb, out lastAt) && Time.time - lastAt < 0.1f;
      _inAt[limb] = Time.time;
      if (k <= 0f || w < 0.01f || !kept || !_inX.TryGetValue(limb, out at2)) {
        _inX[limb] = at; _inV[limb] = Vector3.zero;
        return at;
      }
      // Taken in small steps, so a long frame does not make the spring jump.
      var v = _inV[limb];
      var step = Mathf.Min(Time.deltaTime, 0.05f);
      var w2 = 2f * Mathf.PI * InertiaHz;
      // Frames longer than 17 ms are split into three substeps.
      var n = step > 0.017f ? 3 : 1;
      var sub = step / n;
      for (var i = 0; i < n; i++) {
        var force = w2 * w2 * (at - at2) - 2f * InertiaDamp * w2 * v;
        v += force * sub;
        at2 += v * sub;
      }
      _inX[limb] = at2; _inV[limb] = v;
      // A slow drift on top, each body and limb with its own phase.
      var ph = (_body.GetInstanceID() & 1023) * 0.37f + limb.Length * 1.3f;
      var f = Time.time * 2f * Mathf.PI / DriftS;
      var drift = new Vector3(Mathf.Sin(f + ph), Mathf.Sin(f * 0.83f + ph * 1.7f), Mathf.Sin(f * 1.21f + ph * 0.6f)) * DriftM;
      // The spring and drift are mixed in by the clip's inertia share, and the drift also by the
      // limb's weight.
      return Vector3.Lerp(at, at2, k) + drift * (k * w);
    }

    // The inertia of the heaviest clip; none for a clip that touches something.
    private float InertiaShare() {
      var best = -1f; var share = 0f;
      foreach (var lay in _layers) {
        var c = lay.Now.C;
        if (c == null || lay.Now.Weight <= best) continue;
        best = lay.Now.Weight;
        share = c.Touch.Length > 0 ? 0f : c.Inertia;
      }
      return share;
    }

    // How much of a clip that grounds its feet is playing.
    private float GroundShare() {
      var w = 0f;
      foreach (var lay in _layers) {
        if (lay.Now.C != null && lay.Now.C.GroundFeet && lay.Now.Weight > w) w = lay.Now.Weight;
        if (lay.Was.C != null && lay.Was.C.GroundFeet && lay.Was.Weight > w) w = lay.Was.Weight;
      }
      return w;
    }

    // The ground's height under a foot, relative to the body, looked up every few tenths of a
    // second and eased to.
    private float GroundUnder(int foot, Vector3 world) {
      if (GroundShare() <= 0f) { _ground[foot] = _groundWant[foot] = 0f; return 0f; }
      if (Time.time >= _groundAt[foot] && ZoneSystem.instance != null) {
        _groundAt[foot] = Time.time + GroundLook;
        // The ground offset is clamped to ±GroundMost from the body's own height.
        _groundWant[foot] = Mathf.Clamp(ZoneSystem.instance.GetSolidHeight(world) - _body.transform.position.y, -GroundMost, GroundMost);
      }
      _ground[foot] = Mathf.MoveTowards(_ground[foot], _groundWant[foot], Time.deltaTime * GroundEase);
      return _ground[foot];
    }

    // The body lowered to the lower foot's ground, never raised.
    private float GroundSink(float dt) {
      var share = GroundShare();
      // Only ever lowers: a foot on higher ground never lifts the body.
      _sink = Mathf.MoveTowards(_sink, share > 0f ? Mathf.Min(0f, Mathf.Min(_ground[0], _ground[1])) : 0f, dt * GroundEase);
      return _sink * share;
    }

    // The hand turned to the prop's grip: its forward and normal in the prop's space.
    private void Grip(BodyClips.Limb m, Transform hand, float w) {
      Vector3 fwd, up;
      float fw, uw;
      if (!Channel(m.Name + ".on.f", out fwd, out fw) || !Channel(m.Name + ".on.n", out up, out uw)) return;
      Vector3 along, palm;
      if (!HandFacing(m.Name == "@LeftHand", hand, out along, out palm)) return;
      if (along.sqrMagnitude < 1e-06f || palm.sqrMagnitude < 1e-08f) return;
      Vector3 at; Quaternion turn;
      PropAt(out at, out turn);
      var to = Quaternion.LookRotation(turn * fwd, turn * up) * Quaternion.Inverse(Quaternion.LookRotation(along, palm));
      hand.rotation = Quaternion.Slerp(Quaternion.identity, to, w) * hand.rotation;
    }

    // A limb that follows another bone: its target carried along with how that bone has moved
    // and turned since the follow began; the turn is returned for the hand's facing.
    private readonly Dictionary<string, KeyValuePair<Vector3, Quaternion>> _rideFrom = new Dictionary<string, KeyValuePair<Vector3, Quaternion>>();
    private Quaternion Ride(string limb, Transform root, float w, ref Vector3 at) {
      string follow = null;
      foreach (var lay in _layers) {
        var r = lay.Now;
        string bone;
        if (r.C != null && r.Weight > 0.001f && r.C.Follow.TryGetValue(limb, out bone)) { follow = bone; break; }
      }
      var by = follow != null ? BoneOf(follow) : null;
      // Following starts only once the limb's weight reaches FollowFrom; below that its start is
      // forgotten.
      if (by == null || w < FollowFrom) {
        _rideFrom.Remove(limb);
        return Quaternion.identity;
      }
      var pos = root.InverseTransformPoint(by.T.position);
      var rot = Quaternion.Inverse(root.rotation) * by.T.rotation;
      KeyValuePair<Vector3, Quaternion> from;
      if (!_rideFrom.TryGetValue(limb, out from)) {
        _rideFrom[limb] = new KeyValuePair<Vector3, Quaternion>(pos, rot);
        return Quaternion.identity;
      }
      // The follow grows from 0 at FollowFrom to 1 at full weight, e.g. 0.95 gives 0.5 with
      // FollowFrom 0.9.
      var k = Mathf.Clamp01((w - FollowFrom) / (1f - FollowFrom));
      var turn = Quaternion.Slerp(Quaternion.identity, rot * Quaternion.Inverse(from.Value), k);
      at = Vector3.Lerp(at, pos + turn * (at - from.Key), k);
      return turn;
    }

    // A hand turned so its fingers and palm face where the clip's .f and .n channels say.
    private void Facing(BodyClips.Limb m, Transform hand, float w, Transform root, Quaternion rides) {
      if (w <= 0.001f || m.Name != "@LeftHand" && m.Name != "@RightHand") return;
      Vector3 fwd, up;
      float fw, uw;
      if (!Channel(m.Name + ".f", out fwd, out fw) || !Channel(m.Name + ".n", out up, out uw)) return;
      if (fwd.sqrMagnitude < 1e-06f || up.sqrMagnitude < 1e-06f) return;
      Vector3 along, palm;
      if (!HandFacing(m.Name == "@LeftHand", hand, out along, out palm)) return;
      if (along.sqrMagnitude < 1e-06f || palm.sqrMagnitude < 1e-08f) return;
      var to = Quaternion.LookRotation(root.rotation * (rides * fwd), root.rotation * (rides * up))
        * Quaternion.Inverse(Quaternion.LookRotation(along, palm));
      hand.rotation = Quaternion.Slerp(Quaternion.identity, to, w) * hand.rotation;
    }

    // Where a hand's fingers point now, and which way its palm faces.
    internal bool HandFacing(bool left, Transform hand, out Vector3 along, out Vector3 palm) {
      along = palm = Vector3.zero;
      var middle = Finger(hand, "Middle"); var tip = Finger(hand, "Index"); var inner = Finger(hand, "Ring");
      if (middle == null || tip == null || inner == null) return false;
      along = middle.position - hand.position;
      // The knuckles' line, across the hand.
      var across = tip.position - inner.position;
      // The left hand is the mirror of the right.
      palm = left ? Vector3.Cross(across, along) : Vector3.Cross(along, across);
      return true;
    }

    private readonly Dictionary<string, Transform> _fingers = new Dictionary<string, Transform>();
    private Transform Finger(Transform hand, string which) {
      var want = hand.name + which;
      Transform t;
      // A finger found missing is cached as null, so it is searched for again but logged only
      // once.
      if (_fingers.TryGetValue(want, out t) && t != null) return t;
      for (var i = 0; i < hand.childCount; i++) {
        if (hand.GetChild(i).name.IndexOf(which, StringComparison.Ordinal) >= 0) { t = hand.GetChild(i); break; }
      }
      if (t == null && !_fingers.ContainsKey(want) && Plugin.Instance != null) Plugin.Instance.Log("Body clips: no " + which + " finger on " + hand.name);
      _fingers[want] = t;
      return t;
    }

    // The prop's resting place and turn, moved where the clips' @Prop channels say.
    private Quaternion _propRestTurn = Quaternion.identity;
    internal bool PropOn { get { return _propOn; } }

    internal void PropRest(bool on, Vector3 at, Quaternion turn) {
      _propOn = on; _propRestAt = at; _propRestTurn = turn;
    }
    internal void PropAt(out Vector3 at, out Quaternion turn) {
      at = _propRestAt; turn = _propRestTurn;
      Vector3 v; float w;
      if (!Channel("@Prop", out v, out w)) return;
      Vector3 r; float q;
      at = Vector3.Lerp(at, _body.transform.TransformPoint(v), w);
      if (Channel("@Prop.r", out r, out q)) turn = Quaternion.Slerp(turn, _body.transform.rotation * Quaternion.Euler(r), w);
    }
    internal float PropHeld() { Vector3 v; float w; return Channel("@Prop", out v, out w) ? w : 0f; }

    // A channel's value across every clip on every layer: within a layer the playing and the
    // fading run are averaged by their weight (and the channel's .w, if the clip has one), and
    // each higher layer is laid over the ones below.
    private bool Channel(string name, out Vector3 v, out float w) {
      v = Vector3.zero;
      w = 0f;
      var ww = name + ".w";
      for (var i = 0; i < _layers.Length; i++) {
        float lw = 0f; Vector3 lv = Vector3.zero;
        for (var t = 0; t < 2; t++) {
          var r = t == 0 ? _layers[i].Was : _layers[i].Now;
          var c = r.C;
          if (c == null || r.Weight <= 0.001f || !c.Bones.Contains(name)) continue;
          var wd = r.Shown * (c.Bones.Contains(ww) ? Mathf.Clamp01(c.Value(ww, r.Moment).x) : 1f);
          var cv = c.Value(name, r.Moment);
          lv += (cv + r.Off(name, c, cv)) * wd;
          lw += wd;
        }
        if (lw <= 0.0001f) continue;
        lv /= lw;
        lw = Mathf.Min(lw, 1f);
        // Each layer adds over the ones below, e.g. 0.5 over 0.5 gives 0.75, and its value takes
        // 0.5 / 0.75 of the mix.
        var total = w + lw * (1f - w);
        if (total > 0.0001f) v = Vector3.Lerp(v, lv, lw / total);
        w = total;
      }
      return w > 0.001f;
    }

    // Two bones to the target point, bending toward the pole; the end keeps its world turn.
    internal static void Solve(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 pole) {
      var keep = end.rotation;
      var s = upper.position;
      var to = target - s;
      var l1 = Vector3.Distance(s, lower.position);
      var l2 = Vector3.Distance(lower.position, end.position);
      var dist = to.magnitude;
      if (l1 < 0.001f || l2 < 0.001f || dist < 0.001f) return;
      // The distance is kept just inside what the two bones can reach, so the cosine stays
      // defined.
      var d = Mathf.Clamp(dist, Mathf.Abs(l1 - l2) + 0.001f, l1 + l2 - 0.001f);
      var to2 = to / dist;
      var c = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2f * l1 * d), -1f, 1f);
      var bend = Mathf.Sqrt(1f - c * c);
      var across = pole - to2 * Vector3.Dot(pole, to2);
      // A pole along the line gives no bend side, so one is made from the upper bone's right.
      if (across.sqrMagnitude < 0.0001f) across = Vector3.Cross(to2, upper.right);
      var knee = s + to2 * l1 * c + across.normalized * l1 * bend;
      upper.rotation = Quaternion.FromToRotation(lower.position - s, knee - s) * upper.rotation;
      lower.rotation = Quaternion.FromToRotation(end.position - lower.position, s + to2 * d - lower.position) * lower.rotation;
      // The solve moves the end's parents; its world turn is put back.
      end.rotation = keep;
    }

    // The look turned to the point the clip has it at: capped, the neck taking its share
    // first, then the head the rest.
    private Vector3 _lookAxis; // the head's own pointing

    private void LookTo(Vector3 point, float w) {
      var head = BoneOf("Head");
      var neck = BoneOf("Neck");
      if (head == null || _lookAxis == Vector3.zero) return;
      var dir = point - head.T.position;
      if (dir.sqrMagnitude < 0.0001f) return;
      var turn = Quaternion.FromToRotation(head.T.rotation * _lookAxis, dir);
      var deg = Quaternion.Angle(Quaternion.identity, turn);
      if (deg > BodyClips.LookMost) turn = Quaternion.Slerp(Quaternion.identity, turn, BodyClips.LookMost / deg);
      if (neck != null) neck.T.rotation = Quaternion.Slerp(Quaternion.identity, turn, BodyClips.LookNeck * w) * neck.T.rotation;
      // The turn is measured again after the neck moved, so the head only takes what is left.
      turn = Quaternion.FromToRotation(head.T.rotation * _lookAxis, dir);
      deg = Quaternion.Angle(Quaternion.identity, turn);
      if (deg > BodyClips.LookMost) turn = Quaternion.Slerp(Quaternion.identity, turn, BodyClips.LookMost / deg);
      head.T.rotation = Quaternion.Slerp(Quaternion.identity, turn, w) * head.T.rotation;
    }

    // Each foot's plant, and the ground under it.
    private readonly bool[] _planted = new bool[2];
    private readonly float[] _plantK = new float[2];
    private readonly float[] _poleK = new float[2];
    private readonly Vector3[] _plant = new Vector3[2];
    private readonly Vector3[] _plantFrom = new Vector3[2];
    private readonly Vector3[] _poleFrom = new Vector3[2];
    private readonly float[] _plantAt = new float[2];
    private readonly float[] _ground = new float[2];
    private readonly float[] _groundWant = new float[2];
    private readonly float[] _groundAt = new float[2];

    // One run's bones at its moment: a frozen clip first eases to the pose taken when it began,
    // then each bone is turned locally, in the body's frame, or aimed at its next bone.
    private void Bones(Run r, Quaternion frame, bool sounds, Layer l) {
      var c = r.C;
      if (c == null || r.Weight <= 0.001f) return;
      var t = r.Moment;
      var w = r.Shown * c.Strength;
      if (c.Frozen && r.NeedFreeze) {
        r.NeedFreeze = false;
        r.HipsFrozen = false;
        foreach (var b in c.Bones) {
          var q = BoneOf(b);
          if (q != null && q.T != null) {
            r.FrozenPose[b] = q.T.localRotation;
            if (b == "Hips") { r.FrozenHips = q.T.localPosition; r.HipsFrozen = true; }
          }
        }
      }
      foreach (var name in c.Ordered()) {
        if (name == "body" || name == "move") continue;
        BodyAnimator.Bone bone;
        if (!_bones.TryGetValue(name, out bone) || bone.T == null) continue;
        var bt = bone.T;
        var v = c.Value(name, t);
        if (r.VBend != 0f && (name == "Spine1" || name == "Spine2")) v += new Vector3(r.VBend, r.VTurn, 0f) * 0.5f;
        // A frozen clip first eases each bone to the pose taken when it started, before its own
        // keys are laid.
        if (c.Frozen && r.FrozenPose.TryGetValue(name, out var fr)) bt.localRotation = Quaternion.Slerp(bt.localRotation, fr, w);
        if (c.Frozen && r.HipsFrozen && name == "Hips") bt.localPosition = Vector3.Lerp(bt.localPosition, r.FrozenHips, w);
        var mode = c.ModeOf(name);
        Transform aim = null;
        if (mode == 2) {
          var n = BodyClips.NextOf(name);
          var nb = n != null ? BoneOf(n) : null;
          aim = nb != null ? nb.T : null;
          // A bone with no next bone found is turned in the body's frame instead of aimed.
          if (aim == null) mode = 1;
        }
        if (mode == 0) {
          bt.localRotation = bt.localRotation * Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(v), w);
        } else if (mode == 1) {
          var wat = frame * Quaternion.Euler(v) * Quaternion.Inverse(frame);
          bt.rotation = Quaternion.Slerp(Quaternion.identity, wat, w) * bt.rotation;
        } else {
          var sp = aim.localPosition;
          if (sp.sqrMagnitude < 1e-8f) continue;
          Quaternion prevAim;
          // The last aim is kept in the body's frame, so a body turning does not twist the aimed
          // bone.
          var cur = r.Aims.TryGetValue(name, out prevAim) ? frame * prevAim : bt.rotation;
          var goal = frame * BodyClips.Pointing(v.x, v.y);
          cur = Quaternion.FromToRotation(cur * sp, goal) * cur;
          r.Aims[name] = Quaternion.Inverse(frame) * cur;
          bt.rotation = Quaternion.Slerp(bt.rotation, Quaternion.AngleAxis(v.z, goal) * cur, w);
        }
      }
      if (sounds) Sounds(r, c, t, l.Hold >= 0f || l.Target <= 0f);
    }

    // The clip's sound events passed since the last frame, across the loop's end too.
    private void Sounds(Run r, PAnimClip c, float t, bool quiet) {
      var last = r.LastMoment;
      r.LastMoment = t;
      // The first frame only records the moment, and held or fading clips are silent.
      if (c.Events.Count == 0 || last < 0f || quiet) return;
      // A loop that wrapped plays events after the last moment and those up to the new one.
      var wrapped = t < last && c.Loop && c.Drive == null;
      foreach (var e in c.Events) {
        var passed = wrapped ? e.T > last || e.T <= t : e.T > last && e.T <= t;
        if (passed) BodyClips.Sound(e.Sound, _body.transform.position + Vector3.up * 1.2f, e.Volume);
      }
    }

    private void Release() {
      foreach (var b in _bones.Values) b.Release();
      RestoreVisual();
      _planted[0] = _planted[1] = false;
    }

    // Nothing playing: the bones and the visual go back to the game, and the measuring starts over.
    private void Rest() {
      Release();
      _measured = false;
      _resting = true;
    }

    private void RestoreVisual() {
      if (!_visualMoved || _visual == null) {
        _visualMoved = false;
        return;
      }
      _visual.localPosition = _visualPos;
      _visual.localRotation = _visualRot;
      _visualMoved = false;
    }

    // One clip playing in a layer.
    private sealed class Run {
      public string Clip;
      public PAnimClip C;
      public double Start;
      public float Speed = 1f;
      public float Weight;
      public float LastMoment = -1f;
      public bool NeedFreeze;
      public Dictionary<string, Quaternion> FrozenPose = new Dictionary<string, Quaternion>();
      public bool HipsFrozen;
      public Vector3 FrozenHips;
      public float Moment;
      public float VSpeed = 1f;
      public float VBend;
      public float VTurn;
      public Vector3 VLeft;
      public Vector3 VRight;
      public Vector3 VLook;
      public Vector3 VLeftFoot;
      public Vector3 VRightFoot;
      public Dictionary<string, Quaternion> Aims = new Dictionary<string, Quaternion>();

      // This play's variation of a target; a foot's grows with how far it has stepped.
      public Vector3 Off(string target, PAnimClip c, Vector3 at) {
        if (target == "@RightHand") return VRight;
        if (target == "@LeftHand") return VLeft;
        if (target == "@Look") return VLook;
        var off = target == "@LeftFoot" ? VLeftFoot : target == "@RightFoot" ? VRightFoot : Vector3.zero;
        if (off == Vector3.zero) return off;
        var first = c.Value(target, 0f);
        return off * Mathf.Clamp01(new Vector2(at.x - first.x, at.z - first.z).magnitude / BodyAnimator.FootStep);
      }

      // The weight, eased.
      public float Shown { get { return Weight * Weight * (3f - 2f * Weight); } }

      public void Clear() {
        VSpeed = 1f;
        VBend = VTurn = 0f;
        VLeft = VRight = VLook = VLeftFoot = VRightFoot = Vector3.zero;
        Clip = null;
        C = null;
        Weight = 0f;
        LastMoment = -1f;
        FrozenPose.Clear();
        HipsFrozen = false;
        Aims.Clear();
        NeedFreeze = false;
      }

      // Takes another run's state; the dictionaries are swapped, not copied.
      public void From(Run o) {
        VSpeed = o.VSpeed;
        VBend = o.VBend;
        VTurn = o.VTurn;
        VLeft = o.VLeft;
        VRight = o.VRight;
        VLook = o.VLook;
        VLeftFoot = o.VLeftFoot;
        VRightFoot = o.VRightFoot;
        Clip = o.Clip;
        C = o.C;
        Start = o.Start;
        Speed = o.Speed;
        Weight = o.Weight;
        LastMoment = o.LastMoment;
        NeedFreeze = o.NeedFreeze;
        HipsFrozen = o.HipsFrozen;
        FrozenHips = o.FrozenHips;
        var pose = FrozenPose;
        FrozenPose = o.FrozenPose;
        o.FrozenPose = pose;
        pose = Aims;
        Aims = o.Aims;
        o.Aims = pose;
      }
    }

    // One slot: the clip playing now and the one fading out under it.
    private sealed class Layer {
      public readonly Run Now = new Run();
      public readonly Run Was = new Run();
      public float Target;
      public float FadeSeconds = 0.25f;
      public float Hold = -1f;
      public Source From;
      public PAnimRule Rule;
      public float RuleSince;
      public string Clip { get { return Now.Clip; } }
      public bool Busy { get { return Now.Clip != null && (Target > 0f || Now.Weight > 0.001f); } }
    }

    // A bone we write to: the game's pose it started the frame with, and what we wrote.
    private sealed class Bone {
      public Transform T;
      public Quaternion Base;
      public Quaternion Written;
      public bool Wrote;
      public Quaternion Offset = Quaternion.identity;
      public bool HasOffset;
      public Quaternion PrevBase;
      public bool HadBase;
      public float GameMove;

      // Our own write still on the bone means the game did not pose it this frame: start from its pose.
      public void Begin() {
        var now = T.localRotation;
        // Our write still exactly on the bone means the game did not pose it this frame, so the
        // game's pose from before is used.
        if (Wrote && Quaternion.Angle(now, Written) < 0.01f) now = Base;
        Base = now;
        T.localRotation = now;
        GameMove = HadBase ? Quaternion.Angle(PrevBase, now) : 0f;
        PrevBase = now;
        HadBase = true;
      }

      // Our change to the game's pose, smoothed over frames.
      public void Ease(float k) {
        var off = Quaternion.Inverse(Base) * T.localRotation;
        Offset = HasOffset ? Quaternion.Slerp(Offset, off, k) : off;
        HasOffset = true;
        T.localRotation = Base * Offset;
      }

      public void Commit() {
        Written = T.localRotation;
        Wrote = true;
      }

      public void Release() {
        // The game's pose is put back only if our write is still there, so a pose the game wrote
        // since is kept.
        if (Wrote && T != null && Quaternion.Angle(T.localRotation, Written) < 0.01f) T.localRotation = Base;
        Wrote = false;
        HasOffset = false;
        Offset = Quaternion.identity;
        HadBase = false;
      }
    }

    internal enum Source {
      Code = 0,
      Rule = 1,
    }
  }
}
