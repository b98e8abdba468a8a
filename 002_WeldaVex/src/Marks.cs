/*
 * Applies raven strike marks across the network and runs their timers. Put picks a duration and
 * sends a routed RPC. On each peer, OnMark records blindness in Blinded, adding Firm for
 * unbreakable blinds, and shows the look; only the creature's owner clears the AI target or adds
 * the slow. Blindness ends by expiry, checked in IsBlind and swept each second in Tick, or early
 * through Unblind unless firm. StartBleed queues per-attacker bleeds that Tick turns into one
 * slash hit per second, capped for bosses by a shared budget.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex;

/// Two raven strikes. Hugin's blinds a monster for a few seconds so that it
/// loses its target. Munin's leaves a wound that slows the target and bleeds.

static class Marks
{
  internal static float BlindSeconds = 5f;
  internal static float BlindBossSeconds = 1.5f;
  internal static float WoundSeconds = 5f;
  internal static float WoundBossSeconds = 2.5f;
  internal static float BleedShare = 0.4f;
  internal static float Slow = 0.25f;

  /// <summary>
  /// Blind creatures that a hit does not unblind; entries leave together with their Blinded entry.
  /// </summary>
  static readonly HashSet<Transform> Firm = new HashSet<Transform>();
  /// <summary>
  /// Blind creature mapped to the Time.time at which its blindness ends.
  /// </summary>
  static readonly Dictionary<Transform, float> Blinded = new Dictionary<Transform, float>();
  /// <summary>
  /// Private AI members reached by reflection; a null lookup makes LoseTarget skip that field.
  /// </summary>
  static readonly System.Reflection.FieldInfo TargetField =
    HarmonyLib.AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
  static readonly System.Reflection.FieldInfo StaticField =
    HarmonyLib.AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
  static readonly System.Reflection.MethodInfo SetAlerted =
    HarmonyLib.AccessTools.Method(typeof(BaseAI), "SetAlerted");
  static readonly List<Bleed> Bleeds = new List<Bleed>();

  /// <summary>
  /// One attacker's bleed on one creature: Per damage each tick, Left ticks remaining, Next tick
  /// time, CapLeft the caller's boss damage budget, Count told of each amount dealt.
  /// </summary>
  sealed class Bleed
  {
    public Player From;
    public Character Target;
    public float Per;
    public int Left;
    public float Next;
    public Dictionary<Character, float> CapLeft;
    public Action<Character, float> Count;
  }
  const string Rpc = "RavenWatch_Mark";
  /// <summary>
  /// Mark kinds carried in the RPC byte; BlindFirm is a blind that Unblind leaves alone.
  /// </summary>
  const byte Blind = 1, Wound = 2, BlindFirm = 3;
  const string LimpName = "RavenWatch_Wound";
  static SE_Stats _limp;
  /// <summary>
  /// Lets Tick scan Blinded at most once a second.
  /// </summary>
  static float _nextSweep;

  internal static bool AnyBlind { get { return Blinded.Count > 0; } }

  internal static void Register()
  {
    ZRoutedRpc.instance.Register<ZPackage>(Rpc, OnMark);
  }

  internal static void Reset()
  {
    // Clears runtime state only; the cached limp template and the RPC registration stay.
    Blinded.Clear(); Bleeds.Clear(); Firm.Clear();
  }

  /// Sends the mark for the creature just hit to every peer; the one that
  /// owns the creature applies it to its AI.
  internal static void Put(Character c, bool munin)
  {
    if (c == null || c.IsDead() || ZRoutedRpc.instance == null) return;
    float s = munin ? (c.IsBoss() ? WoundBossSeconds : WoundSeconds)
                    : (c.IsBoss() ? BlindBossSeconds : BlindSeconds);
    // Zero or negative configured seconds turn that mark off.
    if (s <= 0f) return;
    // With the hstrike facet Hugin's blind lasts twice as long and a hit does not end it.
    bool strike = !munin && Facets.On("hstrike");
    if (strike) s *= 2f;
    var pkg = new ZPackage();
    pkg.Write(c.GetZDOID());
    pkg.Write(munin ? Wound : strike ? BlindFirm : Blind);
    pkg.Write(s);
    // Target 0 addresses every peer.
    ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
  }

  static void OnMark(long sender, ZPackage pkg)
  {
    try
    {
      ZDOID id = pkg.ReadZDOID();
      byte kind = pkg.ReadByte();
      float secs = pkg.ReadSingle();
      var obj = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
      var c = obj != null ? obj.GetComponent<Character>() : null;
      // A peer without the creature loaded, or with it dead, does nothing.
      if (c == null || c.IsDead()) return;
      var zv = c.GetComponent<ZNetView>();
      bool owner = zv != null && zv.IsValid() && zv.IsOwner();
      if (kind == Blind || kind == BlindFirm)
      {
        // A plain blind clears an earlier firm flag, so the latest mark decides whether hits break
        // it.
        if (kind == BlindFirm) Firm.Add(c.transform); else Firm.Remove(c.transform);
        // A new mark replaces the expiry rather than adding to it.
        Blinded[c.transform] = Time.time + secs;
        // Only the owner's AI drops its target.
        if (owner) LoseTarget(c);
        if (owner && Plugin.Instance != null)
          Plugin.Instance.Log("Blind: " + Utils.GetPrefabName(c.gameObject) + " for " + secs.ToString("0.#") + " s (run here)");
        MarkLook.Show(c, false, secs);
      }
      else if (kind == Wound)
      {
        if (owner) Limp(c, secs);
        MarkLook.Show(c, true, secs);
      }
    }
    catch (Exception e)
    {
      if (Plugin.Instance != null) Plugin.Instance.Log("Raven mark unreadable: " + e.Message + " @ " + (e.StackTrace ?? "").Split('\n')[0].Trim());
    }
  }

  internal static void Unblind(Transform t, HitData hit)
  {
    // Firm blinds and creatures not in Blinded return here, so the log below is written only when
    // a blind really ends early.
    if (t == null || Firm.Contains(t) || !Blinded.Remove(t)) return;
    MarkLook.Hide(t, false);
    if (Plugin.Instance == null) return;
    var by = hit != null ? hit.GetAttacker() : null;
    Plugin.Instance.Log("Blind over early: " + Utils.GetPrefabName(t.gameObject)
      + " hit by " + (by != null ? by.GetHoverName() : "?")
      + " (" + (hit != null ? hit.m_hitType.ToString() : "?")
      + ", " + (hit != null ? hit.GetTotalDamage().ToString("0") : "?") + ")");
  }

  /// <summary>
  /// False for environmental damage (fall, drowning, fire, frost, poison, water, smoke); any other
  /// hit type counts as a blow.
  /// </summary>
  internal static bool RealBlow(HitData hit)
  {
    switch (hit.m_hitType)
    {
      case HitData.HitType.Fall:
      case HitData.HitType.Drowning:
      case HitData.HitType.Burning:
      case HitData.HitType.Freezing:
      case HitData.HitType.Poisoned:
      case HitData.HitType.Water:
      case HitData.HitType.Smoke:
        return false;
    }
    return true;
  }

  internal static bool Bleeding(Player p, List<Character> on)
  {
    foreach (var b in Bleeds)
      if (b.From == p && b.Left > 0 && b.Target != null && !b.Target.IsDead() && on.Contains(b.Target)) return true;
    return false;
  }

  internal static bool IsBlind(Transform t)
  {
    float until;
    if (t == null || !Blinded.TryGetValue(t, out until)) return false;
    // Expired entries are removed on lookup, without waiting for the sweep in Tick.
    if (Time.time < until) return true;
    Blinded.Remove(t); Firm.Remove(t);
    return false;
  }

  internal static void LoseTarget(Character c)
  {
    var ai = c != null ? c.GetComponent<MonsterAI>() : null;
    if (ai == null) return;
    if (TargetField != null) TargetField.SetValue(ai, null);
    if (StaticField != null) StaticField.SetValue(ai, null);
  }

  // The wound slows the creature through a status effect.
  static void Limp(Character c, float secs)
  {
    var se = RavenFx.Template<SE_Stats>(ref _limp, LimpName);
    se.m_name = Lang.W("Рвана рана");
    se.m_ttl = secs;
    // Slow is clamped to 0..1 and negated: the default 0.25 gives a speed modifier of -0.25.
    se.m_speedModifier = -Mathf.Clamp01(Slow);
    se.m_icon = AbilityIcons.ForEffect("mstrike", true);
    c.GetSEMan().AddStatusEffect(se, true);
  }

  internal static void StartBleed(Player p, Character c, float blow, Dictionary<Character, float> capLeft, Action<Character, float> count)
  {
    float total = c.IsBoss() ? WoundBossSeconds : WoundSeconds;
    // One tick per second, at least one; Mathf.RoundToInt turns a boss's 2.5 s into 2 ticks.
    int ticks = Mathf.Max(1, Mathf.RoundToInt(total));
    // Scaled by the target's duration over WoundSeconds and doubled by the mstrike facet. For a
    // blow of 50 on a normal monster: 50 × 0.4 × (5/5) = 20, which is 4 per tick over 5 ticks. On
    // a boss: 50 × 0.4 × (2.5/5) = 10, which is 5 per tick over 2 ticks.
    float dealt = blow * Mathf.Max(0f, BleedShare) * (total / Mathf.Max(0.1f, WoundSeconds)) * (Facets.On("mstrike") ? 2f : 1f);
    if (dealt <= 0.5f) return;
    // One wound at a time: a fresh strike on the same monster restarts it.
    foreach (var b in Bleeds)
      if (b.Target == c && b.From == p)
      {
        // Restarting keeps the existing Next, so the tick rhythm continues.
        b.Left = ticks; b.Per = dealt / ticks; b.CapLeft = capLeft; b.Count = count; return;
      }
    Bleeds.Add(new Bleed { From = p, Target = c, Per = dealt / ticks, Left = ticks, Next = Time.time + 1f, CapLeft = capLeft, Count = count });
  }

  internal static void Tick()
  {
    if (Blinded.Count > 0 && Time.time >= _nextSweep)
    {
      _nextSweep = Time.time + 1f;
      List<Transform> dead = null;
      foreach (var kv in Blinded)
        if (kv.Key == null || Time.time >= kv.Value) { if (dead == null) dead = new List<Transform>(); dead.Add(kv.Key); }
      if (dead != null)
        foreach (var t in dead) { Blinded.Remove(t); Firm.Remove(t); }
    }
    // Walks backwards so RemoveAt does not skip an entry.
    for (int i = Bleeds.Count - 1; i >= 0; i--)
    {
      var b = Bleeds[i];
      if (b.Target == null || b.Target.IsDead() || b.From == null || b.Left <= 0) { Bleeds.RemoveAt(i); continue; }
      if (Time.time < b.Next) continue;
      b.Next = Time.time + 1f;
      b.Left--;
      float dealt = b.Per;
      if (b.Target.IsBoss() && b.CapLeft != null)
      {
        float left;
        // A boss seen first starts with max health times Strike.BossCapMunin. The budget lives in
        // the caller's dictionary, so bleeds sharing it draw from one pool.
        if (!b.CapLeft.TryGetValue(b.Target, out left)) left = b.Target.GetMaxHealth() * Strike.BossCapMunin;
        dealt = Mathf.Min(dealt, left);
        b.CapLeft[b.Target] = left - dealt;
      }
      // Amounts of 0.5 or less, including those cut by a spent budget, deal nothing but still use
      // up the tick.
      if (dealt <= 0.5f) continue;
      var hit = new HitData();
      // A pure slash hit at the body centre with no push, stagger, block or dodge, credited to the
      // bleeding player.
      hit.m_damage.m_slash = dealt;
      hit.m_point = Body.Center(b.Target);
      hit.m_dir = Vector3.down;
      hit.m_pushForce = 0f;
      hit.m_staggerMultiplier = 0f;
      hit.m_backstabBonus = 1f;
      hit.m_blockable = false;
      hit.m_dodgeable = false;
      hit.m_ranged = true;
      hit.m_skill = Skills.SkillType.None;
      hit.m_skillRaiseAmount = -1f - dealt;
      hit.SetAttacker(b.From);
      b.Target.Damage(hit);
      // The callback receives the amount after the boss cap.
      if (b.Count != null) b.Count(b.Target, dealt);
    }
  }
}
