using System;
using UnityEngine;

namespace WeldaVex {
// A tamed beast and a raven play tag. The beast holds still, then chases the raven, then runs from it,
// and at the end it either gets away or is caught. Which ending it gets is rolled when the game
// begins, from the raven's character and the kind of beast. A full game counts towards the beast's
// feeding. Fights, ships, riding and any other order take precedence.
internal static class BeastPlay {
  internal const string PlayKey = "RavenWatch_BeastA"; // packed start and seed - see ShipPlay.Pack
  internal const string BeastKey = "RavenWatch_BeastZ"; // "user:id" of the ZDO
  internal const string CenterKey = "RavenWatch_BeastC";

  // The four phases of a game, in seconds.
  internal static float Tease = 4f, Run = 14f, Hunt = 13f, Final = 5f;
  internal static float Seconds { get { return Tease + Run + Hunt + Final; } }

  internal static float CheckEvery = 60f, Chance = 0.35f, PauseMin = 25f, PauseMax = 35f;
  internal static float Near = 15f, OrderNear = 25f;
  // A full game counts as a feeding with this share of its duration still left.
  internal static float FedShare = 0.5f;
  // How far past the raven the lure leads the beast, how far ahead of the beast the lure runs while
  // it flees, and how far from where the game began it may get.
  internal static float LureAhead = 8f, LureAway = 12f, Roam = 18f;

  sealed class Game {
    public bool Munin;
    public bool Ordered;
    public Character Beast;
    public MonsterAI Ai;
    public GameObject Prev;
    public float Start, TeaseAt;
    public int Seed;
    public string Name, Kind;
    public int Phase = -1;
  }
  static readonly Game[] Games = new Game[2];
  static readonly GameObject[] Lures = new GameObject[2];
  static float _allowedAt = -1f, _nextCheck;

  // The cast is decided when the game begins, on whichever client asked for it, so every client has
  // to read it back rather than roll its own
  internal static int Phase(float t) {
    // With the default phases of 4, 14, 13 and 5 seconds the game lasts 36 s. t=3 is phase 0, t=10
    // is phase 1, t=25 is phase 2, and t=33 or later is phase 3. Steer ends the game once t passes
    // Seconds.
    return t < Tease ? 0 : t < Tease + Run ? 1 : t < Tease + Run + Hunt ? 2 : 3;
  }
  internal static bool Wins(int seed) { return (seed & 2) != 0; }

  internal static bool Rec(Player p, bool munin, out float start, out int seed, out string beast,
      out Vector3 center) {
    start = 0; seed = 0; beast = null; center = Vector3.zero;
    var z = p != null ? NetFlag.Zdo(p, false) : null;
    if (z == null) return false;
    string s = munin ? "M" : "H";
    long t = z.GetLong(PlayKey + s, -1);
    if (t < 0) return false;
    ShipPlay.Unpack(t, out start, out seed, out _);
    beast = z.GetString(BeastKey + s, "");
    // If no centre was written, the player's own position is used.
    center = z.GetVec3(CenterKey + s, p.transform.position);
    // A record without a beast id counts as no game.
    return beast.Length > 0;
  }

  internal static Character Find(string id) {
    if (string.IsNullOrEmpty(id) || ZNetScene.instance == null) return null;
    var a = id.Split(':');
    // The id must be exactly "user:id", with both parts numeric. Anything else returns null.
    if (a.Length != 2 || !long.TryParse(a[0], out long u) || !uint.TryParse(a[1], out uint i))
      return null;
    var o = ZNetScene.instance.FindInstance(new ZDOID(u, i));
    return o != null ? o.GetComponent<Character>() : null;
  }

  // How far above the beast's feet to aim, capped so a wolf's head is not ten feet up the sky
  internal static float BackHeight(Character c) {
    if (c == null) return 1f;
    // The aim height is clamped to between 0.3 and 4 m, then scaled. A top 2 m up gives 2·0.85+0.1
    // = 1.8 m. A top 10 m up is clamped to 4 and gives 3.5 m.
    return Mathf.Clamp(c.GetTopPoint().y - c.transform.position.y, 0.3f, 4f) * 0.85f + 0.1f;
  }

  // Why this beast cannot be played with, or null. The same animal in a sadle or fighting says so.
  internal static string WhyNot(Player p, Character beast) {
    if (beast == null || beast.IsDead() || !beast.IsTamed()) return Lang.T("це не приручений звір");
    if (Vector3.Distance(beast.transform.position, p.transform.position) > OrderNear)
      return Lang.T("звір задалеко");
    var sa = beast.GetComponentInChildren<Sadle>();
    if (sa != null && sa.HaveValidUser()) return Lang.T("на ньому хтось їде");
    var ai = beast.GetBaseAI() as MonsterAI;
    if (ai == null) return Lang.T("цей звір не грається");
    if (ai.GetTargetCreature() != null || ai.IsAlerted()) return Lang.T("звірові зараз не до ігор");
    foreach (var g in Games)
      if (g != null && g.Beast == beast) return Lang.T("уже грається");
    return null;
  }

  // Same validation as the roll, so a disagreement says why. 17 is the wire id of "beasts, play".
  internal static bool Order(Player p, bool munin, Character beast) {
    if (p == null) return false;
    string why = WhyNot(p, beast) ?? Orders.Why(p, munin, 17);
    if (why != null) {
      p.Message(MessageHud.MessageType.TopLeft,
          Lang.F("{0}: гратися — {1}", Plugin.RavenName(munin), why),
          0, RavenItem.Icon(munin));
      return false;
    }
    var g = Begin(p, munin, beast, true);
    if (g == null) return false;
    if (!Orders.GiveFor(p, munin, 17, Seconds + 1f)) {
      // The order was refused, so the record and the slot written by Begin are undone. Otherwise
      // other clients would keep playing a game that never started.
      Clear(p, munin);
      Games[munin ? 1 : 0] = null;
      return false;
    }
    return true;
  }

  // The tamed beast being looked at, if any
  internal static Character Aimed(Player p, bool munin) {
    var t = p != null ? SitHere.Look(p, munin) : null;
    return t != null && t.Animal != null && t.Animal.IsTamed() ? t.Animal : null;
  }

  // One gesture, three answers: with the raven off its perch and a tamed beast in view it is a game;
  // while wading it is a wash; otherwise it is a perch.
  internal static void PerchOrPlay(Player p, bool munin) {
    var c = RavenSeat.On(p, munin);
    var beast = c != null && !Perches.On(c) ? Aimed(p, munin) : null;
    if (beast != null) {
      Order(p, munin, beast);
      return;
    }
    // Thigh-deep in clean water the same gesture is a rinse instead of a perch
    if (c != null && !Perches.On(c) && Bath.Wading(p)) {
      string wash = WorldVisit.HandWash(p, munin);
      if (wash != null) { RavenMsg.Center(p, wash, 1); return; }
    } else
      Perches.Order(p, munin);
  }

  static Game Begin(Player p, bool munin, Character beast, bool ordered) {
    // Whoever asks owns the beast's ZDO while the game runs. The owner is the only one whose
    // position goes out to the other clients, so ownership has to come before the first Lure or
    // every client but theirs watches the beast sit still while the raven chases it.
    var z = NetFlag.Zdo(p, true);
    var beast_nv = beast.GetComponent<ZNetView>();
    var ai = beast.GetBaseAI() as MonsterAI;
    if (z == null || beast_nv == null || !beast_nv.IsValid() || ai == null) return null;
    // Ownership is claimed before any lure moves the beast.
    if (!beast_nv.IsOwner()) beast_nv.ClaimOwnership();
    string kind = KindOf(beast);
    float chance = WinChance(RavenSeat.On(p, munin), kind);
    bool wins = UnityEngine.Random.value < chance;
    // Bit 1 (value 2) of the seed carries the ending and the other seven bits stay random. A roll
    // of 7 that wins stays 7; a roll of 7 that loses becomes 5. Bit 0 separately sets which way
    // the raven circles in BeastPlan.
    int seed = UnityEngine.Random.Range(0, 256) & ~2 | (wins ? 2 : 0);
    // This half second matches the 0.5 s added to Start below, so the local and remote clocks
    // begin the game together.
    float origin = ShipPlay.Fold(ShipPlay.NetNow + 0.5); // the time the command takes to reach the others
    string s = munin ? "M" : "H";
    var uid = beast_nv.GetZDO().m_uid;
    z.Set(PlayKey + s, ShipPlay.Pack(origin, seed, false));
    z.Set(BeastKey + s, uid.UserID + ":" + uid.ID);
    z.Set(CenterKey + s, beast.transform.position);
    var g = new Game {
      Munin = munin, Ordered = ordered, Beast = beast, Ai = ai, Prev = ai.GetFollowTarget(),
      Start = Time.time + 0.5f, Seed = seed, Name = SitOn.NameOf(beast), Kind = kind };
    g.TeaseAt = g.Start + Tease + UnityEngine.Random.Range(4f, 8f);
    Games[munin ? 1 : 0] = g;
    // PauseMin and PauseMax are in minutes. The defaults give 25 to 35 minutes before a game may
    // start on its own, and an ordered game resets this pause too.
    _allowedAt = Time.time + UnityEngine.Random.Range(PauseMin, PauseMax) * 60f;
    Outing.LastAt = Time.time;
    Errands.Log("beast play: " + Plugin.RavenName(munin) + " with " + Utils.GetPrefabName(beast.gameObject)
      + (ordered ? " (ordered)" : " (by itself)") + (wins ? ", wins" : ", caught"));
    return g;
  }

  static void Clear(Player p, bool munin) {
    var z = p != null ? NetFlag.Zdo(p, true) : null;
    // -1 marks that there is no game, and Rec treats any negative value as none.
    if (z != null) z.Set(PlayKey + (munin ? "M" : "H"), -1L);
  }

  static string KindOf(Character c) {
    string n = Utils.GetPrefabName(c.gameObject).ToLowerInvariant();
    if (n.Contains("wolf")) return "wolf";
    if (n.Contains("boar")) return "boar";
    if (n.Contains("lox")) return "lox";
    if (n.Contains("asksvin")) return "asksvin";
    if (n.Contains("hen") || n.Contains("chicken")) return "hen";
    return "";
  }

  static float WinChance(ItemDrop.ItemData raven, string kind) {
    var c = Norov.CharOf(raven);
    string id = c == null ? "" : c.Id;
    // Example: a bold raven with a wolf has 0.7−0.15 = 0.55, and with a hen 0.95. The clamp keeps
    // the result within 0..1.
    float ch = id == "bold" || id == "huntsman" ? 0.7f : id == "fidget" ? 0.6f : id == "curious" ? 0.55f
      : id == "calm" || id == "tender" ? 0.4f : 0.5f;
    if (kind == "lox" || kind == "hen") ch += 0.25f; // it did not want to fight
    else if (kind == "wolf") ch -= 0.15f; // but it can
    return Mathf.Clamp01(ch);
  }

  // =============== the game ===============
  internal static void Tick(Player p) {
    if (p == null) return;
    // The first self-started game can come 5 to 15 minutes after the first tick.
    if (_allowedAt < 0f) _allowedAt = Time.time + UnityEngine.Random.Range(5f, 15f) * 60f;
    for (int k = 0; k < 2; k++) if (Games[k] != null) Steer(p, k);
    if (Time.time < _nextCheck) return;
    _nextCheck = Time.time + CheckEvery;
    // This comes before the pause and chance checks, so a running game does not use up a roll.
    if (Games[0] != null || Games[1] != null) return; // one game at a time
    if (Time.time < _allowedAt) return;
    if (p.IsDead() || Senses.Fight || Senses.OnShip || p.IsRiding() || !Outing.CanGo(p)) return;
    if (UnityEngine.Random.value >= Chance) return;
    Character beast = NearBeast(p);
    if (beast == null) return;
    bool a = Ready(p, false), b = Ready(p, true);
    if (!a && !b) return;
    float pa = a ? Playful(RavenSeat.On(p, false)) : 0f, pb = b ? Playful(RavenSeat.On(p, true)) : 0f;
    // This is a weighted pick when both ravens are ready. With pa 1.5 and pb 0.6, Munin is picked
    // 0.6/2.1, about 29% of the time.
    bool into = a && b ? UnityEngine.Random.value * (pa + pb) < pb : b;
    var g = Begin(p, into, beast, false);
    if (g == null) return;
    Satiety.Flew(into, Orders.HungerOf(17));
    Orders.StartBeast(p, into, Seconds + 1f);
  }

  static bool Ready(Player p, bool munin) {
    var c = RavenSeat.On(p, munin);
    return c != null && Trust.Active(c) && !Trust.Stranger(c, p) && !Trust.Away(c) && Satiety.Zone(c) > 1
      && Orders.Of(p, munin) == 0 && Outing.ReadyRaven(p, munin);
  }

  static float Playful(ItemDrop.ItemData item) {
    var c = Norov.CharOf(item);
    string id = c == null ? "" : c.Id;
    return id == "fidget" || id == "bold" ? 1.5f : id == "curious" || id == "huntsman" ? 1.3f
      : id == "tender" ? 1.2f : id == "calm" || id == "grumpy" ? 0.6f : id == "proud" ? 0.4f : 1f;
  }

  // The nearest tamed beast that is free to play
  static Character NearBeast(Player p) {
    Character best = null;
    // Squared distances are compared, so there is no square root for each character. Each closer
    // hit shrinks the bound.
    float bd = Near * Near;
    foreach (var c in Character.GetAllCharacters()) {
      if (c == null || c.IsPlayer() || !c.IsTamed()) continue;
      float d = (c.transform.position - p.transform.position).sqrMagnitude;
      // Near (15) is checked before WhyNot, whose own distance limit is the larger OrderNear (25).
      if (d >= bd || WhyNot(p, c) != null) continue;
      bd = d; best = c;
    }
    return best;
  }

  // =============== per frame ===============
  static void Steer(Player p, int k) {
    var g = Games[k];
    bool munin = k == 1;
    float t = Time.time - g.Start;
    bool gone = g.Beast == null || g.Beast.IsDead() || g.Ai == null;
    // The first second is spared the order check because the order is given after Begin returns.
    // After that, any other order ends the game.
    if (gone || t > Seconds || p.IsDead() || (t > 1f && Orders.Of(p, munin) != 17)) {
      // The game counts as played through only if it reached the last two seconds with the beast
      // and the player alive.
      End(p, g, !gone && !p.IsDead() && t > Seconds - 2f);
      Games[k] = null;
      return;
    }
    // Start is half a second after Begin, so t is negative at first.
    if (t < 0f) return; // Begin lets the raven off the shoulder before the game starts
    int ph = Phase(t);
    if (ph != g.Phase) { g.Phase = ph; Turn(p, g, ph); }
    var body = Shoulder.ModelOf(p, munin);
    Vector3 self = g.Beast.transform.position;
    Vector3 rm = body != null ? body.transform.position : self;
    if (!Rec(p, munin, out _, out _, out _, out var post)) post = self;
    switch (ph) {
    case 0: // standing still; the game has not started
      g.Ai.SetFollowTarget(null);
      break;
    case 1: { // tease: the lure sits past the raven, so the beast comes at it
      var away = Flat(rm - self);
      Lure(k, rm + away * LureAhead, g.Ai);
      if (Time.time >= g.TeaseAt) { g.TeaseAt = float.MaxValue; Say(p, g, "beast_play_tease", 0.7f); }
      break; }
    case 2: { // the beast runs from the raven with a waver, but not far from the post
      // The flight direction swings up to ±50° either way over time. Adding the seed makes each
      // game sway differently.
      var away = Quaternion.Euler(0, Mathf.Sin(t * 0.8f + g.Seed) * 50f, 0) * Flat(self - rm);
      // Past Roam from the post, the flight direction is bent 70% back towards the post, so the
      // beast never runs off for good.
      if (Vector3.Distance(self, post) > Roam) away = Flat(Vector3.Lerp(away, Flat(post - self), 0.7f));
      Lure(k, self + away * LureAway, g.Ai);
      break; }
    default:
      if (Wins(g.Seed)) g.Ai.SetFollowTarget(null); else Lure(k, rm, g.Ai); // it goes back on its own
      break;
    }
  }

  static Vector3 Flat(Vector3 v) {
    v.y = 0;
    // If the two points coincide, the direction falls back to forward instead of normalising a
    // zero vector.
    return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
  }

  static void Lure(int k, Vector3 at, MonsterAI ai) {
    if (Lures[k] == null) {
      Lures[k] = new GameObject("RavenWatch_BeastLure" + k);
      // The lure survives scene loads and is reused for each game, one per raven slot.
      UnityEngine.Object.DontDestroyOnLoad(Lures[k]);
    }
    // The lure is put on the ground so the beast does not try to reach a point in the air.
    if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
    Lures[k].transform.position = at;
    // The follow target is set only when it changes, not every frame.
    if (ai.GetFollowTarget() != Lures[k]) ai.SetFollowTarget(Lures[k]);
  }

  // What the raven says as the cast turns over. The start, the swap and the ending have lines of
  // their own, because that is most of what there is to watch.
  static void Turn(Player p, Game g, int ph) {
    if (ph == 0) {
      // Each kind may have a line of its own; if the locale has none, the generic one goes instead
      if (!Say(p, g, "beast_play_start_" + g.Kind, 1f)) Say(p, g, "beast_play_start", 1f);
    }
    else if (ph == 2) Say(p, g, "beast_play_swap", 0.8f);
    else if (ph == 3) Say(p, g, Wins(g.Seed) ? "beast_play_win" : "beast_play_caught", 1f);
  }

  static void End(Player p, Game g, bool through) {
    // The beast goes back to whatever it was following before the game.
    if (g.Ai != null) g.Ai.SetFollowTarget(g.Prev);
    Clear(p, g.Munin);
    if (through && g.Beast != null) {
      Trust.Played(g.Munin, Lang.T("гра зі звіром"));
      Nicks.OnBeastPlay(p, g.Munin);
      var tame = g.Beast.GetComponent<Tameable>();
      var nv = g.Beast.GetComponent<ZNetView>();
      if (tame != null && nv != null && nv.IsValid() && nv.IsOwner() && ZNet.instance != null) {
        // The bar goes up while something is eating. Half of one feeding's worth back for a full game.
        long now = ZNet.instance.GetTime().Ticks;
        long last = nv.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        // Backdates the last feeding so the beast looks part-fed. There are 10,000,000 ticks in a
        // second. With m_fedDuration 600 s and FedShare 0.5 the feeding is set 300 s ago, so 300 s
        // of it remains.
        long fake = now - (long)(tame.m_fedDuration * (1f - FedShare) * 10000000f);
        // The time only moves forward, so a game never cuts short a real feeding that has more
        // time left.
        if (fake > last) nv.GetZDO().Set(ZDOVars.s_tameLastFeeding, fake);
      }
    }
  }

  static bool Say(Player p, Game g, string tag, float chance) {
    if (UnityEngine.Random.value >= chance || RavenSkills.Hushed(p)) return false;
    string raw = Satiety.Say(p, g.Munin, tag, "beast", g.Name ?? "");
    if (string.IsNullOrEmpty(raw)) return false;
    RavenSkills.SayFromShoulder(p, g.Munin, raw);
    return true;
  }

  internal static void Reset() {
    for (int k = 0; k < 2; k++) {
      var g = Games[k];
      // Reset puts back each beast's previous follow target but does not clear the ZDO record.
      if (g != null && g.Ai != null) g.Ai.SetFollowTarget(g.Prev);
      Games[k] = null;
    }
    _allowedAt = -1f; _nextCheck = 0f;
  }

  internal static string Cmd(Player p, string[] a) {
    bool munin = a.Length > 1 && (a[1] == "m" || a[1] == "munin");
    if (p == null) return "no player";
    if (!Ready(p, munin))
      return Plugin.RavenName(munin) + " не готовий (не на плечі, спить, голодний, зайнятий).";
    var beast = NearBeast(p);
    if (beast == null)
      return "Нема приручених звірів поруч (" + Mathf.RoundToInt(Near) + " м), вільних для гри.";
    var g = Begin(p, munin, beast, false);
    if (g == null) return "Не вийшло.";
    Orders.StartBeast(p, munin, Seconds + 1f);
    return Plugin.RavenName(munin) + " грається з: " + SitOn.NameOf(beast);
  }
}

/// The raven's side of an outing: where its body goes each fixed step.
internal abstract class FlightPlan {
  internal abstract string Name { get; }
  /// Steers the body for this step.
  internal abstract void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt);
  // How often, and how likely, a flying raven plays a flourish.
  internal static float PlayEvery = 14f, PlayChanceH = .25f, PlayChanceM = .4f;

  internal virtual void Begin() { }
  /// Where the raven aims when it takes off: ahead of and above the player.
  internal virtual Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing) {
    return pin.Player.transform.position + facing * (Vector3.forward * 5 + Vector3.up * 4);
  }
  /// <summary>
  /// Smoothstep on x clamped to 0..1: 0.5 gives 0.5 and 0.25 gives 0.15625.
  /// </summary>
  protected static float S(float x) { x = Mathf.Clamp01(x); return x * x * (3 - 2 * x); }

  /// Repeatable randomness for one flight, from the player, the raven and a slot, so that each
  /// raven's plays come out the same on every machine.
  protected static float Dice(ShoulderPin pin, int what, long slot) {
    // This hash of the player id, the raven, "what" and the slot gives the same number on every
    // client. The result is in [0, 0.9999].
    long id = pin.Player != null ? pin.Player.GetPlayerID() : 0;
    ulong x = (ulong)(id * 73856093L ^ (pin.Munin ? 19349663L : 83492791L))
              ^ ((ulong)what * 2654435761UL) ^ (ulong)(slot * 40503L);
    x ^= x >> 33; x *= 0xff51afd7ed558ccdUL; x ^= x >> 33;
    return (float)(x % 10000UL) / 10000f;
  }
  protected static double Net { get { return SitNet.Seconds; } }

  /// Now and then a fast raven well away from the player plays a flourish, at a moment every
  /// client agrees on
  protected static void MaybePlay(RavenMotor m, ShoulderPin pin) {
    if (m.Body == null || m.Body.Final || m.Body.Speed < 4f) return;
    if (pin.Player != null && (pin.transform.position - pin.Player.transform.position).sqrMagnitude < 25f)
      return; // not close to the player
    long chance = (long)(Net / PlayEvery);
    // Each 14 s slot gets one moment, offset 0 to 12 s into the slot. The flourish may fire only
    // within half a second of it.
    float at = chance * PlayEvery + Dice(pin, 7, chance) * (PlayEvery - 2f);
    if (Net < at || Net > at + .5f) return;
    float was = pin.Munin ? PlayChanceM : PlayChanceH;
    // Honoured with probability 0.25 for Hugin and 0.4 for Munin, decided by the same slot so that
    // all clients agree.
    if (Dice(pin, 8, chance) > was) return;
    // About 65% of the time this plays flourish 1, otherwise flourish 2.
    m.Body.Play(Dice(pin, 9, chance) < .65f ? 1 : 2);
  }

  /// Where to put a scripted flight's aimpoint on the ground: the ground or the water,
  /// whichever is higher, because a routine aimed at the sea's floor is a raven diving to drown
  protected static float Ground(Vector3 at) {
    // If there is no zone system or the lookup throws, the aim falls 20 m below the given point.
    float g = at.y - 20f;
    try {
      if (ZoneSystem.instance != null)
        g = Mathf.Max(ZoneSystem.instance.GetGroundHeight(at), ZoneSystem.instance.m_waterLevel);
    } catch { }
    return g;
  }
}

/// The raven's side of a beast game. Everything here is worked out the same way on every client
/// from the record the asker wrote: when the game began, its seed, the beast and where it began.
internal sealed class BeastPlan : FlightPlan {
  string _id;
  Character _beast;
  float _lookAt;

  internal override string Name { get { return Orders.Plans[17]; } }

  // Forget the last beast, so it is looked up afresh
  internal override void Begin() { _id = null; _beast = null; }

  // Up over where the game began.
  internal override Vector3 TakeoffAim(ShoulderPin pin, Quaternion facing) {
    float start; int seed; string id; Vector3 home;
    if (!BeastPlay.Rec(pin.Player, pin.Munin, out start, out seed, out id, out home))
      return base.TakeoffAim(pin, facing);
    return home + Vector3.up * 2f;
  }

  internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt) {
    float Cruise = m.Body != null ? m.Body.Style.Cruise : 9f;
    float Top = m.Body != null ? m.Body.Style.Top : 13f;
    float start; int seed; string id; Vector3 home;
    if (!BeastPlay.Rec(pin.Player, pin.Munin, out start, out seed, out id, out home)) {
      m.Steer(pin.Player.transform.position + Vector3.up * 5f, Cruise, false, 0, dt, carry);
      m.Finish(dt, 0);
      return;
    }
    // A beast that cannot be found is looked up again at most once a second, or at once if the id
    // changes.
    if (id != _id || (_beast == null && Time.time >= _lookAt)) {
      _id = id; _beast = BeastPlay.Find(id); _lookAt = Time.time + 1f;
    }
    // Clamped because the start is half a second in the future when the record is first read.
    float t = Mathf.Max(0f, ShipPlay.Since(start));
    Vector3 at = _beast != null ? _beast.transform.position : home;
    Vector3 go; float speed; float dive = 0; bool swoop = false, keep = false;
    switch (BeastPlay.Phase(t)) {
    case 0: // up to the beast first: hovers just behind it
      // With no beast found, the raven hovers on the world back side of where the game began.
      var back = _beast != null ? -_beast.transform.forward : Vector3.back;
      go = at + back * .9f + Vector3.up * (.7f + .25f * Mathf.Sin(t * 9f));
      speed = Cruise * .6f; dive = .4f; keep = true;
      break;
    case 1: { // the tease: circles low round where the game began
      float k = t - BeastPlay.Tease;
      // The circling direction comes from bit 0, which is rolled independently of the win bit.
      float w = (seed & 1) == 0 ? 1 : -1;
      float ang = seed * 0.1f + w * k * 0.6f;
      float d = 7f + 2.5f * Mathf.Sin(k * 0.9f + seed);
      var c = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
      var p = home + c * d; p.y = FlightPlan.Ground(p) + 1.3f + .6f * Mathf.Abs(Mathf.Sin(k * 2.1f));
      go = p;
      speed = Cruise * .8f;
      break; }
    case 2: { // the hunt: it swoops on the beast wherever it is
      float k = t - BeastPlay.Tease - BeastPlay.Run;
      go = at + Vector3.up * (1f + 1.8f * Mathf.Abs(Mathf.Sin(k * 1.4f)));
      speed = Top; swoop = true;
      break; }
    default: // caught, or it got away
      if (BeastPlay.Wins(seed)) { // the beast got away: settle on its back
        go = at + Vector3.up * BeastPlay.BackHeight(_beast);
        speed = Cruise * .5f; dive = .6f; keep = true;
      } else { // caught: down on the ground in front of the beast
        var fwd = _beast != null ? _beast.transform.forward : Vector3.forward;
        var q = at + fwd * 1.2f; q.y = FlightPlan.Ground(q) + .3f;
        go = q;
        speed = 3f;
        keep = true;
        dive = .7f;
      }
      break;
    }
    m.Steer(go, speed, keep, 0, dt, Vector3.zero, 1f, swoop);
    m.Finish(dt, dive);
  }
}

/// When a big raven leaves the shoulder in the open, a copy of its visual flies off from its spot
/// while the real one's renderers are hidden for a moment.
internal static class BigRavenLeave {
  static readonly System.Reflection.MethodInfo UnderRoof = HarmonyLib.AccessTools.Method(typeof(Raven), "IsUnderRoof");
  internal static float Seconds = 3f;
  internal static void Go(Raven r, bool forceTeleport) {
    // A forced teleport gets no flying copy and the renderers are not hidden.
    if (r == null || r.m_visual == null || forceTeleport) return;
    // A second leave while one is still hidden does not spawn another copy.
    if (r.GetComponent<BigRavenHidden>() != null) return; // already hidden
    if (!Plugin.SaidItsPiece(r)) return; // the small one does all its own
    if (UnderRoof != null && (bool)UnderRoof.Invoke(r, null)) return; // under a roof, not the air
    var t = r.m_visual.transform;
    var g = UnityEngine.Object.Instantiate(r.m_visual, t.position, t.rotation);
    g.transform.localScale = t.lossyScale; g.SetActive(true);
    // The copy is silenced, has no colliders and no exclamation mark, and is posed as if perched.
    AppearMute.Quiet(g);
    foreach (var col in g.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col);
    Shared.RemoveExclamation(r, g);
    Shoulder.Perch(g.GetComponentInChildren<Animator>());
    // Then it flies off from the raven's own spot.
    var s = Perches.FlyAway(g, r.m_isMunin, 1, Player.m_localPlayer, r.transform);
    // The copy's flight is given the same length as Seconds.
    if (s != null) s.Flight = Seconds;
    var h = r.gameObject.AddComponent<BigRavenHidden>();
    h.Raven = r;
  }
}

/// Hides the real raven's renderers until it is away or a few seconds have passed, then restores
/// them.
internal class BigRavenHidden : MonoBehaviour {
  internal Raven Raven;
  Renderer[] _hidden;
  float _until;
  void Start() {
    // This is a fallback in case the raven never reports being away. Normally Update ends the
    // hiding sooner.
    _until = Time.time + 10f; // a beat is a few seconds; the guard is for a raven that never goes away
    // If there is no raven or visual there is nothing to hide, and OnDestroy restores nothing.
    var all = Raven != null && Raven.m_visual != null ? Raven.m_visual.GetComponentsInChildren<Renderer>(false) : new Renderer[0];
    // Only renderers that were enabled are hidden, so restoring them never turns on one that was
    // off.
    _hidden = Array.FindAll(all, x => x.enabled);
    foreach (var x in _hidden) x.enabled = false;
  }
  void Update() { if (Raven == null || Raven.IsAway() || Time.time >= _until) Destroy(this); }
  void OnDestroy() { if (_hidden == null) return; foreach (var x in _hidden) if (x != null) x.enabled = true; }
}

/// One piece a player is wearing: its kind and what it is.
internal sealed class BindPart {
  public WearKind Kind;
  public string Wear = "";
  internal Element El { get { return Elements.Of(Kind, Wear); } }
}

}
